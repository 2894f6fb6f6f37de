/*
 * Patches two game methods with Harmony prefixes. When a PlayMaker machine starts, the boss's
 * control machine is rebuilt and the soul wisp's control machine is edited. When health takes a
 * hit, the boss's block roll runs first. Both prefixes return void, so the original method always
 * runs afterwards. Any exception they raise is caught and logged, so it never stops that original
 * call.
 */
using HarmonyLib;

namespace ThirdAcolyte.Boss
{
    // THE HOOKS. A machine's start builds his control machine (and edits his soul
    // wisp's); a hit on him goes through his block. Both look by object name and
    // leave every other object to the original.
    [HarmonyPatch]
    internal static class Hooks
    {
        /// <summary>
        /// Static and never reset, so the block's failure is logged only once per session.
        /// </summary>
        private static bool blockFailed;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayMakerFSM), "Start")]
        private static void OnFsmStart(PlayMakerFSM __instance)
        {
            // The soul wisp's control machine is edited before its first frame.
            if (__instance.gameObject.name == SoulWisp.CopyName)
            {
                try
                {
                    // Only the machine named Control is edited; the wisp's other machines pass
                    // through untouched.
                    if (__instance.FsmName == "Control")
                    {
                        SoulWisp.Edit(__instance);
                    }
                }
                catch (System.Exception exception)
                {
                    ThirdAcolytePlugin.Log.LogError($"soul wisp: editing its machine failed: {exception}");
                }
                // Returning here keeps the wisp out of the boss's branch below.
                return;
            }

            if (__instance.gameObject.name != Acolyte.ObjectName)
            {
                return;
            }

            // His logic lives in the control machine; his other machines are left as they are.
            try
            {
                if (__instance.FsmName == "Control")
                {
                    // Runs before the original Start, so the machine is rebuilt before it first
                    // runs.
                    Brain.Build(__instance);
                }
            }
            catch (System.Exception exception)
            {
                ThirdAcolytePlugin.Log.LogError($"acolyte: building his {__instance.FsmName} machine failed: {exception}");
            }
        }

        // THE BLOCK. Every hit he takes goes through his block's roll first; a failure
        // is logged once.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(HealthManager), nameof(HealthManager.Hit))]
        private static void OnHit(HealthManager __instance, HitInstance hitInstance)
        {
            // Name matching means any object named "Third Acolyte" is treated as him.
            if (__instance.gameObject.name != Acolyte.ObjectName)
            {
                return;
            }
            try
            {
                Moves.Guard.Roll(__instance, hitInstance);
            }
            catch (System.Exception exception)
            {
                if (!blockFailed)
                {
                    ThirdAcolytePlugin.Log.LogError($"acolyte: his block's roll failed: {exception}");
                }
                // Set after the check, so only the first failure is logged; later hits still call
                // Roll.
                blockFailed = true;
            }
        }

    }
}
