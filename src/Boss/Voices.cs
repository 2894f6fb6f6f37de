/*
 * Replaces a boss's stock voice with lines drawn from a separate pool for each state. Bind
 * registers the on/off and volume settings and requests every clip. Build must run after Bind. For
 * each listed state it disables the stock voice actions and puts an action at the state's start
 * that calls Say with that row's pool. Say picks an index other than the previous one and stops
 * whatever is sounding. Ordinary lines play as a one-shot on the voice source. An impact line
 * plays on a child source made by Late, starting from past the clip's breath.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HutongGames.PlayMaker.Actions;
using Silksong.FsmUtil;
using ThirdAcolyte.Core;
using ThirdAcolyte.World;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ThirdAcolyte.Boss;

/// <summary>
/// HIS VOICE, MOVE BY MOVE: Last Judge's lines, from the same asset bundle as his
/// sounds, played on his voice source at pitch 0.82 and at the stock voices' 0.65
/// volume. On each listed state the stock voice actions are disabled and our line is
/// placed at the state's start, picked as the stock actions pick: no clip repeats
/// the one before it.
/// A dive's grunt is what lands: the landing line plays on a second source, started
/// past the clip's breath, so it sounds on the impact.
/// </summary>
internal sealed class Voices : Part
{
    public override string Name => "Voice";

    private const float Pitch = 0.82f;
    const string ClipPrefix = "Last_Judge_";
    public const string WispLine = "Last_Judge_mid_grunt_09";
    /// <summary>
    /// This name is the lookup key: Late looks for an existing child with this name before it
    /// creates one.
    /// </summary>
    const string LateName = "Voice (from a line's middle)";

    /// <summary>"Last_Judge_short_grunt_{n}", and likewise the mid, large and stun clips</summary>
    static string[] Short(params int[] n) => Array.ConvertAll(n, i => $"{ClipPrefix}short_grunt_{i:00}");
    /// <summary>
    /// The :00 format pads to two digits, so Mid(1, 2, 8) gives Last_Judge_mid_grunt_01, _02 and
    /// _08, the exact keys that Breath is read by.
    /// </summary>
    static string[] Mid(params int[] n) => Array.ConvertAll(n, i => $"{ClipPrefix}mid_grunt_{i:00}");
    static string[] Large(params int[] n) => Array.ConvertAll(n, i => $"{ClipPrefix}large_grunt_{i:00}");
    static string[] Stun(params int[] n) => Array.ConvertAll(n, i => $"{ClipPrefix}stun_hit_{i:00}");

    /// <summary>his lines, row after row: the state, what the line voices, and the
    /// clips; each row is its OWN pool.</summary>
    static readonly (string Key, string What, string[] Clips)[] Plan = {
        ("Slash Antic", "Reach Slash's wind-up: a lunge's start (Last Judge's Dash Antic)", Short(1, 4, 5, 9, 10)),
        ("Dive Jump Antic", "the stoop's take-off (his Stomp Jump Antic)", Short(2, 3, 12)),
        ("Dive Antic", "silent: the descent voices it (the stock Stomp Antic's grunt off)", new string[0]),
        // his drop silent, the Land is its landing (on the impact)
        ("Dive", "silent: the landing voices it, on the impact", new string[0]),
        ("Dive Land", "the dive's landing (his Land: the owner's pick, mid grunts), past its breath so it sounds on the impact", Mid(1, 2, 8)),
        ("Rune Charge", "silent: the Rune Stoop's charge-up (the owner: \"mid grunts when diving\"; its dive speaks)", new string[0]),
        ("Blade Draw", "the Sung Blade's draw (his Throw Antic)", Short(6, 7, 13)),
        ("Blade Slash", "the cut let go (his Throw Rise: the throw's release)", Large(7, 8)),
        ("Dome Antic", "the Silk Dome's spin wind-up (his Spin Antic; the owner's pick, mid grunts)", Mid(1, 2, 8)),
        ("Dome Recover", "the spin's end (his Spin End)", Short(2, 9)),
        ("Vanish Antic", "the teleport's start-up (the owner's line)", Mid(3)),
        ("Counter Vanish", "the parry's teleport start-up (the owner's line)", Mid(3)),
        ("Evade Antic", "the Wing Evade (the owner's line)", Mid(5)),
        ("Burst Antic", "the soul focus (the owner's line)", Mid(7)),
        ("Guard Antic", "the parry stance's wind-up (his Evade Antic: a defensive step)", Short(8, 11)),
        ("Guard Hit", "the parry's clash (Lace and Second Sentinel voice it)", Short(8, 11)),
        // the stagger voiced from his own stun clips
        ("Stun Start", "the stagger (his Stun Start)", Stun(1, 2)),
        ("Stun Damage", "each hit while he is down (his Stun Damage)", Stun(3, 4, 5, 6, 7, 8, 9)),
        ("Roar?", "the wake roar that stuns her at the start (the owner's pick, 2026-10-19)", Large(6)),
        ("Roar P2", "the phase 2 scream (the owner's pick, 2026-10-19)", Large(3)),
        ("Roar P3", "the phase 3 scream, as phase 2's (the owner's pick, 2026-10-19)", Large(3)),
    };
    /// <summary>
    /// Only keys in this set take the late-start path in Say. Their clips also need Breath entries,
    /// or Say falls back to a one-shot from the clip's start.
    /// </summary>
    static readonly HashSet<string> OnImpact = new() { "Dive Land" };

    /// <summary>
    /// Bind is the only method that sets these, and Build, Speak, On and Say read them, so Bind
    /// must run first.
    /// </summary>
    static ConfigEntry<bool> on;
    static ConfigEntry<float> volume;

    /// <summary>the breath at each mid grunt's head, in seconds: an impact line
    /// starts past it.</summary>
    static readonly Dictionary<string, float> Breath = new() {
        ["Last_Judge_mid_grunt_01"] = 0.153f, ["Last_Judge_mid_grunt_02"] = 0.187f,
        ["Last_Judge_mid_grunt_03"] = 0.099f, ["Last_Judge_mid_grunt_04"] = 0.151f,
        ["Last_Judge_mid_grunt_05"] = 0.121f, ["Last_Judge_mid_grunt_06"] = 0.071f,
        ["Last_Judge_mid_grunt_07"] = 0.119f, ["Last_Judge_mid_grunt_08"] = 0.094f,
        ["Last_Judge_mid_grunt_09"] = 0.058f,
    };

    public override void Bind(ConfigFile config)
    {
        on = config.Bind("Voice", "On", true,
            "His voice, move by move: Last Judge's lines at his pitch 0.82, allocated as Last Judge allocates his own (Boss/Voices). Off: the stock voice actions play as they were.");
        volume = config.Bind("Voice", "Volume", 0.65f,
            new ConfigDescription("Loudness of each line (his stock tables play at 0.65).", new AcceptableValueRange<float>(0f, 1f)));
        // borrow Last Judge's voice clips: his own sfx assets
        foreach (var (_, _, clips) in Plan) foreach (var c in clips)
            Borrow.Ask<AudioClip>(c, "sfxstatic_assets_areacoral_");
        // WispLine is in no Plan row, so the loop above does not request it.
        Borrow.Ask<AudioClip>(WispLine, "sfxstatic_assets_areacoral_");
    }

    public override void Build(Kit k)
    {
        // When the option is off, nothing is disabled or inserted, and the stock voice actions
        // stay as they are.
        if (!on.Value) return;
        int placed = 0, missing = 0;
        foreach (var (key, what, clips) in Plan)
        {
            var state = k.Fsm.GetState(key);
            if (state == null)
            {
                missing++;
                ThirdAcolytePlugin.Log.LogWarning($"voice: no state {key} ({what})");
                continue;
            }
            // The stock actions are disabled before the empty-pool check. That is why the clipless
            // rows (Dive Antic, Dive, Rune Charge) go silent instead of keeping the stock voice.
            foreach (var a in state.GetActionsOfType<AudioPlayRandomVoiceFromTable>()) a.Enabled = false;
            foreach (var a in state.GetActionsOfType<AudioPlayRandomVoiceFromTableV2>()) a.Enabled = false;
            if (clips.Length == 0) continue;
            // Each row gets its own variable, which the lambda captures and overwrites with Say's
            // result. Each state therefore remembers only its own last pick, even when two rows
            // list the same clips.
            var last = -1;
            var impact = OnImpact.Contains(key);
            state.InsertAction(0, new Do { What = "his voice: " + what, Enter = () => last = Say(k, clips, last, impact) });
            placed++;
        }
        ThirdAcolytePlugin.Log.LogInfo($"voice: {placed} lines placed, {missing} states missing");
    }

    /// <summary>one line outside the plan, on his voice source.</summary>
    public static void Speak(Kit k, string clip)
    {
        if (!on.Value) return;
        // A last of -1 draws from the whole array. The returned index is discarded, so nothing is
        // remembered between calls.
        Say(k, new[] { clip }, -1);
    }

    public static float VoicePitch => Pitch;
    public static bool On => on.Value;

    static int Say(Kit k, string[] clips, int last, bool onImpact = false)
    {
        var src = k.Voice();
        // On a missing source, an empty pool or a failed clip lookup, the incoming last is
        // returned unchanged, so the row's no-repeat memory survives the skipped line.
        if (src == null || clips.Length == 0) return last;
        int i;
        if (clips.Length == 1 || last < 0) i = Random.Range(0, clips.Length);
        else                               // the stock actions: no repeat
        {
            // This draws from one fewer slot and steps past the previous index. With three clips
            // and last = 1, a draw of 0 stays 0 and a draw of 1 becomes 2, so only 0 and 2 can
            // come up, each equally likely.
            i = Random.Range(0, clips.Length - 1);
            if (i >= last) i++;
        }
        var clip = Sound.Pick(clips[i], null);
        if (clip == null) return last;
        // Both sources are stopped before anything plays, so a new line cuts off an earlier line
        // on either source.
        src.Stop();                                        // a line moves on
        var late = Late(src);
        late.Stop();
        src.loop = false;
        src.pitch = Pitch;
        src.volume = volume.Value;
        // IMPACT LINES: the clip starts past its breath, so the vocalisation reads on the impact
        if (onImpact && Breath.TryGetValue(clips[i], out var head) && head < clip.length)
        {
            late.clip = clip;
            late.pitch = Pitch;
            late.volume = volume.Value;
            // The seek skips the breath. For mid_grunt_02 that is 0.187 s of clip, which at pitch
            // 0.82 would take about 0.228 s. The head < clip.length test keeps the seek inside the
            // clip.
            late.time = head;
            late.Play();
        }
        else src.PlayOneShot(clip);
        return i;
    }

    /// <summary>the late source: a child of his voice source, set up like it, for
    /// lines that start from a clip's middle.</summary>
    static AudioSource Late(AudioSource voice)
    {
        // The child is found by name and reused, so repeated lines share one late source instead
        // of adding a child each time.
        var t = voice.transform.Find(LateName);
        if (t != null && t.GetComponent<AudioSource>() is { } s) return s;
        var go = new GameObject(LateName);
        // Passing false keeps the new object's zero local position, so the child sits on the voice
        // source.
        go.transform.SetParent(voice.transform, false);
        var source = go.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = false;
        // Copying the mixer group and 3D settings makes the late source sound from the same place,
        // through the same mix, as the voice source.
        source.outputAudioMixerGroup = voice.outputAudioMixerGroup;
        source.spatialBlend = voice.spatialBlend;
        source.rolloffMode = voice.rolloffMode;
        source.minDistance = voice.minDistance;
        source.maxDistance = voice.maxDistance;
        source.dopplerLevel = voice.dopplerLevel;
        source.spread = voice.spread;
        source.priority = voice.priority;
        source.bypassReverbZones = voice.bypassReverbZones;
        if (voice.rolloffMode == AudioRolloffMode.Custom)
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff,
                voice.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
        return source;
    }
}
