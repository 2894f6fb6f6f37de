/*
 * The game's pooled effects by name: Find the original, Spawn a copy of it at a point.
 */
using UnityEngine;

namespace ThirdAcolyte.Core
{
    internal static class Pool
    {
        public static GameObject Find(string name)
        {
            foreach (GameObject g in Resources.FindObjectsOfTypeAll<GameObject>())
                if (g != null && g.name == name) return g;
            return null;
        }

        /// <summary>Null when no effect of that name is loaded.</summary>
        public static GameObject Spawn(string name, Vector3 at)
        {
            GameObject original = Find(name);
            return original != null ? ObjectPool.Spawn(original, at) : null;
        }
    }
}
