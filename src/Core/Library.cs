/*
 * Animation libraries by name: Ask notes one a recipe will want, and Get finds it among the loaded
 * libraries, keeping it once found.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ThirdAcolyte.Core
{
    internal static class Library
    {
        private static readonly Dictionary<string, tk2dSpriteAnimation> found = new Dictionary<string, tk2dSpriteAnimation>();

        public static void Ask(string name)
        {
            if (!string.IsNullOrEmpty(name) && !found.ContainsKey(name)) found[name] = null;
        }

        public static tk2dSpriteAnimation Get(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (found.TryGetValue(name, out var a) && a != null) return a;
            foreach (var l in Resources.FindObjectsOfTypeAll<tk2dSpriteAnimation>())
                if (l != null && l.name == name) return found[name] = l;
            return null;
        }
    }
}
