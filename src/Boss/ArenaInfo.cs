/*
 * Holds one arena's bounds, his placement and the saved camera limits on a component. Along turns
 * a share of the hall's width into a world x measured from the entry gate.
 */
using UnityEngine;

namespace ThirdAcolyte.Boss
{
    /// <summary>
    /// What the brain needs to know about the room it is standing in. Bounds are world x; Wave is the
    /// start_wave group's transform.
    /// </summary>
    internal sealed class ArenaInfo : MonoBehaviour
    {
        public BattleScene Battle;
        public Transform Wave;
        public float Left, Right, Floor;

        /// <summary>Half the width the game's own camera shows.</summary>
        public const float HalfScreen = 14.6f;

        /// <summary>Which end of the lock is the gate you came in by. False: the gate is on the left, so the hall is crossed rightwards.</summary>
        public bool FromRight;

        /// <summary>Where he stands (world x).</summary>
        public float PlaceX;
        public bool Started;

        /// <summary>The lock's own camera limits, saved before narrowing, so they can be restored.</summary>
        public float CameraMinX = float.NaN, CameraMaxX = float.NaN;

        public float Centre => (Left + Right) / 2f;

        /// <summary>World x this far across the hall from the gate you came in by (0 = that gate, 1 = the other).</summary>
        public float Along(float fraction)
        {
            // Clamped first, so 1.5 gives the far gate. Example: with Left 20 and Right 40, 0.7
            // gives 34, or 26 when FromRight is set.
            fraction = Mathf.Clamp01(fraction);
            return FromRight ? Right - (Right - Left) * fraction : Left + (Right - Left) * fraction;
        }
    }
}
