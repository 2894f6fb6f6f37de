/*
 * Plugin entry point: on Awake it stores the BepInEx logger in a static field, then registers the
 * hall, the boss war and the lab bridge, and logs one load line.
 */
using BepInEx;
using Silksong.FsmUtil;
using UnityEngine;

namespace ThirdAcolyte;

[BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
[BepInDependency("org.silksong-modding.fsmutil")]
[BepInDependency(Silksong.ModMenu.PluginInfo.PLUGIN_ID, BepInDependency.DependencyFlags.SoftDependency)]
public class ThirdAcolytePlugin : BaseUnityPlugin
{
    internal static new BepInEx.Logging.ManualLogSource Log;
    private void Awake()
    {
        // Assigned before any registration runs, so code that logs through the static Log during
        // registration finds it set.
        Log = Logger;
        Hall.Register();
        new Boss.War().Register();
        new Lab.LabBridge().Register();
        Log.LogInfo($"{MyPluginInfo.PLUGIN_GUID} {MyPluginInfo.PLUGIN_VERSION}: the chamber and the war are in place.");
    }
}
