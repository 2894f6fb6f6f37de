/*
 * Reaches the other boss mod only through reflection. Look finds its plugin in the BepInEx
 * chainloader by id and takes, from the plugin's type, one static field read by Sweeping and two
 * static methods that Note and Moves call. Every public member calls Look first. Any member that
 * is not found stays null, and the call that needs it then does nothing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace ThirdAcolyte.Lab;

/// <summary>
/// The link to Boss Lab, for what only means anything while it is loaded. Looked up by reflection rather than referenced, because Boss Lab
/// is a mod of its own and may not be there; everything here does nothing when it is missing.
/// </summary>
internal static class LabBridge
{
    const string LabId = "zentenix.silksong.bosslab";

    static bool looked;
    static FieldInfo holdMods;
    static MethodInfo note;
    static MethodInfo moves;

    private static void Look()
    {
        if (looked) return;
        // Set before the search, so a failed lookup is not repeated on later calls.
        looked = true;
        if (!Chainloader.PluginInfos.TryGetValue(LabId, out PluginInfo plugin) || plugin.Instance == null) return;
        Type type = plugin.Instance.GetType();
        const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        holdMods = type.GetField("HoldMods", flags);
        note = type.GetMethod("Note", flags);
        moves = type.GetMethod("Moves", flags);
    }

    /// <summary>Whether Boss Lab is sweeping. False when Boss Lab is not there.</summary>
    public static bool Sweeping
    {
        // The field is cast straight to bool.
        get { Look(); return holdMods != null && (bool)holdMods.GetValue(null); }
    }

    /// <summary>Passes a note to Boss Lab; it goes to the log too while Boss Lab takes notes or the setting asks for it.</summary>
    public static void Note(GameObject who, string text)
    {
        Look();
        // The line is logged before the invoke, whether the invoke then succeeds or not.
        if (note != null || Settings.LogNotes.Value) ThirdAcolytePlugin.Log.LogInfo(text);
        if (note == null || who == null) return;
        // If the target throws, the method is dropped, and later notes only reach the log.
        try { note.Invoke(null, [ who, text ]); }
        catch (TargetInvocationException) { note = null; }
    }

    /// <summary>Tells Boss Lab which move each of a running copy's states belongs to.</summary>
    public static void Moves(GameObject body, Dictionary<string, string> stateToMove)
    {
        Look();
        if (moves == null || body == null) return;
        // As with Note, a throw inside the target disables later calls.
        try { moves.Invoke(null, [ body, stateToMove ]); }
        catch (TargetInvocationException) { moves = null; }
    }
}
