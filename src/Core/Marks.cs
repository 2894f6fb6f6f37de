/*
 * Development marks: with ShowMarks on, each point that a move or recipe aims at is logged and
 * left as a small named object in the scene for a second.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ThirdAcolyte.Core
{
    internal static class Marks
    {
        private static ConfigEntry<bool> show;

        public static void Bind(ConfigFile config)
        {
            show = config.Bind("9. Development", "ShowMarks", false,
                "Log and mark the points the moves and effect recipes aim at (spear points, cut points, recipe layers).");
        }

        public static void Show(string label, Vector3 at)
        {
            if (show == null || !show.Value) return;
            ThirdAcolytePlugin.Log.LogInfo($"mark {label} at {at.x:0.00},{at.y:0.00}");
            var go = new GameObject("Mark " + label);
            go.transform.position = at;
            Object.Destroy(go, 1f);
        }
    }
}
