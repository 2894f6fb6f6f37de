// Stand-in for the Boss Lab mod ("zentenix.silksong.bosslab"), another plug-in that this one reaches
// only by reflection: its HoldMods flag (true while it sweeps and other mods hold still) and the
// notes and state-to-move maps it is handed, which it prints.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

[BepInPlugin("zentenix.silksong.bosslab", "Boss Lab", "1.0.0")]
public class BossLab : BaseUnityPlugin
{
    public static bool HoldMods;

    public static void Note(GameObject who, string text) => Engine.Print($"boss lab: note from {who.name}: {text}");

    public static void Moves(GameObject body, Dictionary<string, string> stateToMove) =>
        Engine.Print($"boss lab: {body.name}'s {stateToMove.Count} states by move: " +
            string.Join("; ", stateToMove.GroupBy(p => p.Value).Select(g => g.Key + ": " + string.Join(", ", g.Select(p => p.Key)))));
}
