/*
 * Binds the Reach Slash settings and hooks them into the boss's slash states. A router sends each
 * slash either to his charged slash or to this wind-up. The wind-up sets its length and the
 * blade's damage, the blade starts a dust cloud and sets his body-contact damage, and the recovery
 * stops the dust and restores contact damage on exit. A check state after the recovery either
 * loops once back into the wind-up when Hornet is behind him or ends the move. The Do lambdas read
 * the static config entries when their states are entered, so Bind must have run by then.
 */
using BepInEx.Configuration;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Silksong.FsmUtil;
using ThirdAcolyte.Core;
using UnityEngine;

namespace ThirdAcolyte.Boss.Moves;

/// <summary>The opener's standing forward blade.</summary>
internal sealed class ReachSlash : Part
{
    /// <summary>
    /// Static, so every instance and every lambda built in Build reads the same entries; they stay
    /// null until Bind runs.
    /// </summary>
    private static ConfigEntry<float> antic, crossUpReach;
    private static ConfigEntry<int> damage;
    private static ConfigEntry<bool> bodySafe, crossUp;
    /// <summary>The wind-up for the next slash only; <c>-1</c> = the configured one. Set back on Antic Enter.</summary>
    public static float NextAntic = -1f;

    public override string Name => "Reach Slash";
    public override void Bind(ConfigFile config)
    {
        // BepInEx holds this within 0.5 to 1.2 s, while a positive NextAntic bypasses that range.
        antic = config.Bind("Move: Reach Slash", "AnticSeconds", 0.6f,
                            new ConfigDescription("Wind-up before the blade (his stock 0.7 s until 2026-10-19; "
                                + "Team Cherry's duelist openers run 0.58-0.82 s, the late duelists' lunges "
                                + "0.42-0.58 s).", new AcceptableValueRange<float>(0.5f, 1.2f)));
        // Kept within 1 to 2 masks, and written onto the blade collider on every wind-up.
        damage = config.Bind("Move: Reach Slash", "Damage", 2,
                             new ConfigDescription("Masks the blade takes (stock 2, as the common Grand Reed's). "
                                 + "Law 13: 2 for a committed attack on a long tell.",
                                 new AcceptableValueRange<int>(1, 2)));
        crossUp = config.Bind("Move: Reach Slash", "AnswerCrossUp", true,
                              "If Hornet gets behind him during the slash (jumps over to his back), he turns "
                              + "into another slash at once, its full wind-up, once a string "
                              + "(design/flow-study.md REC 2). Off: he ends his move and idles, as before.");
        // Compared against the absolute dx in the check, with no range enforced.
        crossUpReach = config.Bind("Move: Reach Slash", "CrossUpReach", 12f,
                                   "How far behind him she may be for him to turn and slash again (u).");
        bodySafe = config.Bind("Move: Reach Slash", "BodyHarmlessInSwing", false,
                               "His body doesn't hurt from the blade to the end of the recovery (M5i-M5o's "
                               + "rule, from the owner's M5h fights; the owner, M5o: generally wrong). Off: his body hurts throughout, as stock.");
    }

    public override void Build(Kit k)
    {
        FsmState anticState = k.Adopt(Name, "Slash Antic");
        k.Adopt(Name, "Slash 1");
        k.Adopt(Name, "Slash 2");
        k.Adopt(Name, "Slash Recover");

        // The wind-up, and the blade collider's damage, both from the settings.
        anticState.InsertAction(0, new Do
        {
            What = "the Reach Slash begins; wind-up length and blade damage from the settings",
            Enter = () =>
            {
                k.Began(Name);
                Wait wait = anticState.GetFirstActionOfType<Wait>();
                // A positive NextAntic wins once. For example, NextAntic 0.45 with AnticSeconds
                // 0.6 gives a 0.45 s wait, and the reset below makes the next wind-up 0.6 s again.
                if (wait != null) wait.time.Value = NextAntic > 0f ? NextAntic : antic.Value;
                // Reset even when no Wait action exists, so a one-shot value never lingers into
                // later slashes.
                NextAntic = -1f;
                GameObject bladeCollider = k.Child("Slash Collider 2");
                var bladeDamage = bladeCollider != null ? bladeCollider.GetComponent<DamageHero>() : null;
                // A missing collider object or DamageHero component leaves the blade's damage as
                // it was.
                if (bladeDamage != null) bladeDamage.damageDealt = damage.Value;
            }
        });
        // Added after the existing actions and run on Exit, so the guard lowers however the
        // wind-up state is left.
        anticState.AddAction(new Do { What = "his guard, if a blocked swing raised it, never outlives the wind-up", Exit = () => Guard.Lower(k) });

        // The lunge raises a cloud under him (his ChargeDust). Played from the blade's start, stopped at the
        // recovery (the motion left behind, still falling below it, would read as him dusting again).
        GameObject dustObj = k.Child("Pt ChargeDust");
        var dust = dustObj != null ? dustObj.GetComponent<ParticleSystem>() : null;
        // Every later use checks dust for null, so the move still works without the cloud.
        if (dust == null) ThirdAcolytePlugin.Log.LogWarning("reach slash: his Pt ChargeDust was not found; the lunge raises no dust");

        FsmState blade = k.Fsm.MustGetState("Slash 1");
        blade.InsertAction(0, new Do
        {
            What = "the blade: his body hurts throughout (BodyHarmlessInSwing off since M5o); the lunge's dust starts",
            Enter = () =>
            {
                // With BodyHarmlessInSwing on, contact damage drops to zero until BodyHurts
                // restores it on recovery exit or on interrupt. If Touch is null, it falls back to
                // BodyHurts.
                if (bodySafe.Value && k.Touch != null) k.Touch.damageDealt = 0; else k.BodyHurts();
                if (dust != null) dust.Play(true);
            }
        });
        FsmState recover = k.Fsm.MustGetState("Slash Recover");
        // Inserted at index 0, so the dust stops before the recovery's own actions run.
        recover.InsertAction(0, new Do
        {
            What = "the lunge's dust stops; his body hurts again as he leaves the recovery",
            Enter = () => { if (dust != null) dust.Stop(true, ParticleSystemStopBehavior.StopEmitting); },
            Exit = k.BodyHurts
        });

        // After the second swing: into the recovery. Then the cross-up check: if she crossed behind him, he
        // answers with a slash of his own, the string built real; else his move is over.
        k.Fsm.ChangeTransition("Slash 2", "FINISHED", "Slash Recover");
        FsmState check = k.New(Name, "Slash Check");
        check.AddAction(new Do
        {
            What = "the cross-up answer: Hornet on his back side within CrossUpReach, and the slash "
                 + "not yet repeated → he turns into another slash (its full wind-up); else his move ends",
            Enter = () =>
            {
                float dx = k.DX;
                // Facing is read from the sign of localScale.x. With x negative, behind means dx
                // below -0.3, otherwise dx above 0.3. A dx within 0.3 u either way never counts.
                // For example, scale.x 1, dx 5 and CrossUpReach 12 counts as behind.
                bool behind = k.Self.transform.localScale.x < 0f ? dx < -0.3f : dx > 0.3f;
                // The answer happens only while k.CrossUps is 0. The increment below makes any
                // later check fail until that counter is cleared.
                if (crossUp.Value && behind && Mathf.Abs(dx) <= crossUpReach.Value && k.Allows(Name, 2) && k.CrossUps == 0)
                {
                    k.CrossUps++;
                    Lab.LabBridge.Note(k.Self, $"reach slash: she crossed him ({dx:0.0} u behind): he turns into another slash");
                    // CROSSUP leads to Slash Antic, whose Enter has already reset NextAntic, so
                    // the answer uses the configured wind-up.
                    k.Fsm.SendEvent("CROSSUP");
                }
                else k.Fsm.SendEvent("FINISHED");
            }
        });
        check.AddTransition("CROSSUP", "Slash Antic");
        check.AddTransition("FINISHED", k.MoveEnd.Name);
        // Every recovery now passes through the check instead of finishing the move directly.
        k.Fsm.ChangeTransition("Slash Recover", "FINISHED", check.Name);
        // Undoes what a move cut off mid-state could leave behind: a live blade collider, running
        // dust and zeroed contact damage.
        k.OnInterrupt(() =>
        {
            GameObject c = k.Child("Slash Collider 2");
            if (c != null) c.SetActive(false);
            if (dust != null) dust.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            k.BodyHurts();
        });

        // The blade, routed: his charged slash once his fury is up, else this one.
        FsmState route = k.New(Name, "Slash Router");
        route.AddAction(new Do
        {
            What = "a slash: from the fast Sung Blade's phase his charged slash (its wind-up as long as this "
                 + "slash's), else the Reach Slash",
            Enter = () =>
            {
                if (SungBlade.FastNow(k))
                {
                    // The string's clock runs on through the charged blade.
                    k.Owed.Began(Name);
                    k.Fsm.SendEvent("BLADE");
                }
                else k.Fsm.SendEvent("FINISHED");
            }
        });
        // The normal case enters this move's wind-up.
        route.AddTransition("FINISHED", anticState.Name);
        // Anything entering through the SLASH key reaches the router first, never the wind-up
        // directly.
        k.Entry["SLASH"] = route.Name;
    }
}
