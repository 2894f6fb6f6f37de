/*
 * Camera shakes by profile: Do starts one (a rumble lasts until Stop), and each is logged once per
 * start with what asked for it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ThirdAcolyte.Core
{
    internal static class Shake
    {
        /// <summary>The profiles started and not yet stopped.</summary>
        public static readonly HashSet<CameraShakeProfile> Running = new HashSet<CameraShakeProfile>();

        public static void Do(CameraShakeProfile profile, Object from)
        {
            if (profile == null) return;
            Running.Add(profile);
            ThirdAcolytePlugin.Log.LogDebug($"shake {profile.name} from {(from != null ? from.name : "nothing")}");
        }

        public static void Stop(CameraShakeProfile profile)
        {
            if (profile != null) Running.Remove(profile);
        }
    }
}
