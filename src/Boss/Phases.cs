/*
 * Splits the fight into three phases by his health share and runs a roar at each phase change.
 * Bind reads the two gate shares and the roar length, and Prepare copies the "Roar?" state twice.
 * Build then installs the check on Hub.PhaseDue and rewires each copy, so Prepare must run before
 * Build or MustGetState finds no state. Entering a copy sets the phase, pauses the stagger
 * counter, sets the roar's wait and queues the phase's opener tag as ForcedNext. When the roar
 * finishes, the decision state picks that tag up.
 */
namespace ThirdAcolyte.Boss;

using BepInEx.Configuration;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Silksong.FsmUtil;
using ThirdAcolyte.Core;
using UnityEngine;

/// <summary>
/// Phases, and the third <i>Sung Roar</i> companion. He roars again when his health passes
/// two gates (defaults 0.75 and 0.4 of his full); the game's own roar runs, with the phase's
/// opening verb queued after it: to 2 the Nuke, to 3 the Choir Burst. Phase shows where the fight is.
/// </summary>
internal sealed class Phases : Part
{
    public override string Name => "Sung Roar";

    /// <summary>
    /// Static because Practice reads the gates through P2 and P3 to build its locked health bands.
    /// </summary>
    private static ConfigEntry<float> p2, p3, roarSeconds;

    private int maxHp;

    internal static float P2 => p2.Value;

    internal static float P3 => p3.Value;

    public override void Bind(ConfigFile config)
    {
        p2 = config.Bind("6. Phases", "Phase2At", .75f, "Phase 2 begins at this share of his health (Team Cherry's standard first gate for a character duel).");
        p3 = config.Bind("6. Phases", "Phase3At", .4f, "Phase 3 begins at this share (the standard last gate; the final band is the largest).");
        roarSeconds = config.Bind("6. Phases", "ScreamSeconds", .6f, "The scream at each phase change (unlocked: Hornet is free, he can be hit), then the phase's opening attack. 1.5 until 2026-10-19 (the game's median roar, about 1.55 s).");
    }

    public override void Prepare(Kit k)
    {
        k.Copy(Name, "Roar?", "Roar P2");
        k.Copy(Name, "Roar?", "Roar P3");
    }

    public override void Build(Kit k)
    {
        // The health at build time counts as full, with a floor of 1 so the gates stay above zero
        // when he has none.
        maxHp = Mathf.Max(1, k.Health.hp);
        // P3 first: one hit could cross both gates
        Hub.PhaseDue = kit =>
        {
            var hp = kit.Health.hp;
            // With maxHp 200 the gates are 80 and 150, so a hit from 160 to 70 returns 3 and the
            // phase 2 roar never plays. The Phase checks keep a roar from repeating, and 0 means
            // no change is due.
            if (kit.Phase < 3 && hp <= Mathf.RoundToInt(maxHp * p3.Value)) return 3;
            if (kit.Phase < 2 && hp <= Mathf.RoundToInt(maxHp * p2.Value)) return 2;
            return 0;
        };
        BuildRoar(k, k.Fsm.MustGetState("Roar P2"), 2, "NUKE");
        BuildRoar(k, k.Fsm.MustGetState("Roar P3"), 3, "BURST");

        // Maps the events to the copied states so the copies can be entered by name.
        k.Entry["ROAR P2"] = "Roar P2";
        k.Entry["ROAR P3"] = "Roar P3";
    }

    private static void BuildRoar(Kit k, FsmState roar, int phase, string opener)
    {
        // The copy's bool tests and bool writes are switched off, so it reads and sets no flags on
        // its way through.
        foreach (var t in roar.GetActionsOfType<BoolTest>()) t.Enabled = false;
        foreach (var s in roar.GetActionsOfType<SetBoolValue>()) s.Enabled = false;
        foreach (var e in roar.GetActionsOfType<StartRoarEmitter>())
        {
            Brain.RoarFromHim(e);
            e.stunHero = new FsmBool { Value = false };
            e.roarBurst = new FsmBool { Value = true };
            e.stopOnExit = true;
        }
        // Inserted first so it runs before the copy's other actions, including the Wait whose
        // length it sets.
        roar.InsertAction(0, new Do
        {
            What = $"phase {phase}: the Sung Roar (unlocked; the stagger is stopped through it); then the phase's new verb",
            Enter = () =>
            {
                k.Phase = phase;
                k.Began("Sung Roar");
                k.Interrupt();
                if (k.Body) k.Body.linearVelocity = new(0, k.Body.linearVelocity.y);
                k.FaceHero();
                StunCounter.Stop(k.Self);
                // Set on each entry, so a changed ScreamSeconds applies from the next roar.
                if (roar.GetFirstActionOfType<Wait>() is { } w) w.time.Value = roarSeconds.Value;
                k.ForcedNext = opener;
                ThirdAcolyte.Lab.LabBridge.Note(k.Self, $"phase {phase}");
            },
            Exit = () => { StunCounter.Start(k.Self); },
        });
        // The decision state then finds ForcedNext and opens with the phase's verb.
        roar.ChangeTransition("FINISHED", k.Decide.Name);
    }
}
