/*
 * Swaps his fight's starting music for a cue borrowed from the game and changes the music mixer's
 * snapshot as his phases change. Bind registers the settings and asks for the cue and its layer
 * clip; Stage then gives the battle that cue with the phase 1 mix. Build puts an action at the
 * start of his phase 2 and phase 3 roar states that calls Phase, which fades to that phase's mix
 * only while his cue is the current one. Mixes are looked up by name in the game's music mixer,
 * and a missing one is logged and skipped.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Silksong.FsmUtil;
using ThirdAcolyte.Core;
using UnityEngine;
using UnityEngine.Audio;

namespace ThirdAcolyte.Boss;

// His music: the game's Enemy Battle Grind in place of the hall's own, its mixes brought in
// phase by phase at his roars.
internal sealed class Music : Part
{
    private static ConfigEntry<bool> on;
    private static ConfigEntry<string> phase1, phase2, phase3;
    private static ConfigEntry<float> fade;

    /// <summary>
    /// Phase compares the playing cue's name against this.
    /// </summary>
    private const string Cue = "Enemy Battle Grind";
    private const string Layer = "Grind Main Layer";

    public override string Name => "Music";

    /// <summary>
    /// Fade is kept between 0 and 5 seconds by its acceptable range.
    /// </summary>
    public override void Bind(ConfigFile config)
    {
        on = config.Bind("Music", "CutThrough", true,
            "His fight plays \"Cut Through\" (the game's Enemy Battle Grind: Groal's) in place of the hall's choir track, its layers brought in phase by phase on the beat (the owner's mix from the first build). Off: the hall's own music.");
        phase1 = config.Bind("Music", "Phase1", "Sub Area",
            "The mix in phase 1 (the owner's: the percussion alone). The game's mixes: Main Only (the main layer), Normal (main and percussion), Main and Action (main and the big layer: the Broodmother's), Action (all three: Groal's), Action Only, Action and Sub, Sub Area (percussion only).");
        phase2 = config.Bind("Music", "Phase2", "Normal",
            "The mix from his phase 2 roar (the owner's: main and percussion). The game's mixes: Main Only (the main layer), Normal (main and percussion), Main and Action (main and the big layer: the Broodmother's), Action (all three: Groal's), Action Only, Action and Sub, Sub Area (percussion only).");
        phase3 = config.Bind("Music", "Phase3", "Action",
            "The mix from his phase 3 roar (the owner's: all three). The game's mixes: Main Only (the main layer), Normal (main and percussion), Main and Action (main and the big layer: the Broodmother's), Action (all three: Groal's), Action Only, Action and Sub, Sub Area (percussion only).");
        fade = config.Bind("Music", "Fade", 2f, new ConfigDescription(
            "Seconds a phase's layers take to come in.",
            new AcceptableValueRange<float>(0f, 5f)));
        World.Borrow.Ask<AudioClip>(Layer, "audiocuesstatic_assets_battle_");
        World.Borrow.Ask<MusicCue>(Cue, "audiocuesdynamic_assets_battle_", "audiocuesstatic_assets_battle_");
    }

    public override void Build(Kit k)
    {
        // the phase's mix comes in with his roar
        foreach (var (state, phase) in new[] { ("Roar P2", 2), ("Roar P3", 3) })
        {
            // A roar state that is missing is skipped, so that phase keeps the mix it already has.
            var s = k.Fsm.GetState(state);
            if (s == null) continue;
            // Index 0 makes the mix change the first thing done on entering the roar.
            s.InsertAction(0, new Do
            {
                What = $"his music: the phase {phase} mix comes in over Music / Fade",
                Enter = () => Phase(phase)
            });
        }
    }

    /// <summary>
    /// Example: phase 3 or above uses Phase3, phase 2 uses Phase2, and 1 or less uses Phase1.
    /// </summary>
    private static string MixFor(int phase) => phase >= 3 ? phase3.Value : phase >= 2 ? phase2.Value : phase1.Value;

    // A snapshot of the game's music mixer, by its name.
    private static AudioMixerSnapshot Snapshot(string name)
    {
        // Returns null when the game manager, its audio manager or the mixer is missing, as well
        // as when the name is not found, and only that last case is logged.
        var am = GameManager.instance != null ? GameManager.instance.AudioManager : null;
        var mixer = am != null ? MusicMixer(am) : null;
        var s = mixer != null ? mixer.FindSnapshot(name) : null;
        if (s == null) ThirdAcolytePlugin.Log.LogWarning($"music: the game's music mixer has no mix called \"{name}\"");
        return s;
    }

    // His music in place of the hall's: the battle starts the borrowed cue with the phase 1 mix.
    public static void Stage(BattleScene battle)
    {
        // With CutThrough off the battle is left untouched and keeps the hall's own music.
        if (battle == null || !on.Value) return;
        var cut = World.Borrow.Get<MusicCue>(Cue);
        if (cut == null)
        {
            ThirdAcolytePlugin.Log.LogWarning("music: Cut Through (Enemy Battle Grind) was not loaded; the hall keeps its own music");
            return;
        }
        battle.musicCueStart = cut;
        var mix = Snapshot(MixFor(1));
        // Without that snapshot the cue still starts, with whatever start snapshot the battle
        // already has.
        if (mix != null) battle.snapshotStart = mix;
        ThirdAcolytePlugin.Log.LogInfo($"music: the battle will start {cut.name} with the mix \"{MixFor(1)}\"");
    }

    // The phase's mix over the fade, only while his cue is playing.
    public static void Phase(int phase)
    {
        if (!on.Value) return;
        var am = GameManager.instance != null ? GameManager.instance.AudioManager : null;
        // Does nothing unless his cue is the one playing, so a roar while other music plays
        // changes nothing.
        if (am == null || am.CurrentMusicCue == null || am.CurrentMusicCue.name != Cue) return;
        var mix = Snapshot(MixFor(phase));
        if (mix == null) return;
        // The fade is clamped to at least zero before use.
        am.ApplyMusicSnapshot(mix, 0f, Mathf.Max(0f, fade.Value));
        ThirdAcolytePlugin.Log.LogInfo($"music: phase {phase}, mix \"{MixFor(phase)}\" over {fade.Value:0.##}s");
    }

    /// <summary>
    /// Reads the audio manager's private musicMixer field through a Harmony field reference.
    /// </summary>
    private static readonly AccessTools.FieldRef<AudioManager, AudioMixer> MusicMixer =
        AccessTools.FieldRefAccess<AudioManager, AudioMixer>("musicMixer");
}
