/*
 * Turns a copied Stomp chain into a tracked dive. The jump antic, jump and hover lead to a wind-up
 * that follows Hornet's x for TrackSeconds and then locks a target on the arena floor. The dive
 * then flies at a constant velocity toward that target, its angle clamped to a range, and the
 * landing leads to a new recover state. The target, the lock flag and the clocks are captured
 * locals shared between the wind-up and the dive callbacks. During the dive his touch damage is
 * raised to DiveDamage and set back to 1 on the dive's exit or on interrupt.
 */
using BepInEx.Configuration;
using HutongGames.PlayMaker.Actions;
using Silksong.FsmUtil;
using ThirdAcolyte.Core;
using ThirdAcolyte.Lab;
using ThirdAcolyte.World;
using UnityEngine;

namespace ThirdAcolyte.Boss.Moves;

/// <summary>
/// The Stoop Dive: his aerial attack as a move of his own, built from the stock Stomp:
/// after his wind-up he follows Hornet for a beat and locks the point on the floor below her,
/// then he dives straight at it; his body hurts more until he lands (up to two masks),
/// then he stands up - the punish window.
/// </summary>
internal sealed class StoopDive : Part
{
    /// <summary>
    /// All settings are read when a state is entered or on each frame, so changes apply on the next
    /// dive.
    /// </summary>
    private static ConfigEntry<float> windup;
    private static ConfigEntry<float> track;
    private static ConfigEntry<float> speed;
    private static ConfigEntry<float> minAngle;
    private static ConfigEntry<float> maxAngle;
    private static ConfigEntry<float> recover;
    private static ConfigEntry<float> hoverMin;
    private static ConfigEntry<int> diveDamage;
    /// <summary>
    /// The key under which the clip is requested in Bind and fetched again at the landing.
    /// </summary>
    private const string LandSound = "widow_insectoid_diagonal_sword_attack_land";
    /// <summary>
    /// The rise clip has four drawings at 12 fps, so played in full it lasts 4 / 12 ≈ 0.333 s.
    /// </summary>
    private const int RiseDrawings = 4;
    private const float RiseFps = 12f;

    public override string Name => "Stoop Dive";

    public override void Bind(ConfigFile config)
    {
        windup = config.Bind("Move: " + Name, "WindupSeconds", 0.5f,
            "The wind-up in the air before the dive (stock 0.5 s); the cue, his sound, comes at its start.");
        track = config.Bind("Move: " + Name, "TrackSeconds", 0.15f,
            "In the wind-up, how long he follows Hornet before locking the point he dives at.");
        speed = config.Bind("Move: " + Name, "DiveSpeed", 72f, "Dive speed, u/s (stock 72).");
        minAngle = config.Bind("Move: " + Name, "MinAngle", 48f, "Shallowest dive, degrees below horizontal (his Stomp drawing points 56° down; keep within about 8° of it).");
        maxAngle = config.Bind("Move: " + Name, "MaxAngle", 66f, "Steepest dive, degrees below horizontal (his Stomp drawing points 56° down; keep within about 10° of it).");
        recover = config.Bind("Move: " + Name, "RecoverSeconds", 0.25f,
            "Standing up after the landing: the punish window.");
        hoverMin = config.Bind("Move: " + Name, "HoverSeconds", 0.25f,
            "The least time he drifts toward his stoop's place before the wind-up (the stock 0.5 s until 2026-10-19). " +
            "He also waits until within 4 u of Hornet, as stock.");
        // Only asks for the clip here; the landing fetches it with Borrow.Get each time it plays.
        Borrow.Ask<AudioClip>(LandSound, "sfxstatic_assets_areabell_");
        // Kept within 1 to 2 by the acceptable range. The dive writes it to the touch damage, and
        // the dive's exit and the interrupt set it back to 1.
        diveDamage = config.Bind("Move: " + Name, "DiveDamage", 2,
            new ConfigDescription("Masks his body takes during the dive (a long-tell committed attack: law 13). The landing shock stays 1.", new AcceptableValueRange<int>(1, 2)));
    }

    public override void Prepare(Kit k)
    {
        k.Copy(Name, "Jump Antic", "Dive Jump Antic");
        k.Copy(Name, "Jump", "Dive Jump");
        k.Copy(Name, "Fly", "Dive Hover");
        k.Copy(Name, "Stomp Antic", "Dive Antic");
        k.Copy(Name, "Stomp", "Dive");
        k.Copy(Name, "Stomp Land", "Dive Land");
    }

    public override void Build(Kit k)
    {
        // the standing-up clip, from his own frames
        Clips.Add(k.Self, new Clips.Spec("Dive Rise", RiseFps, "into_crawl0000", "antic0001", "antic0000", "attack_slash0007"));

        var jumpAntic = k.Fsm.MustGetState("Dive Jump Antic");
        var jump = k.Fsm.MustGetState("Dive Jump");
        var hover = k.Fsm.MustGetState("Dive Hover");
        var antic = k.Fsm.MustGetState("Dive Antic");
        var dive = k.Fsm.MustGetState("Dive");
        var land = k.Fsm.MustGetState("Dive Land");
        var recoverState = k.New(Name, "Dive Recover");

        // The move's beginning is recorded here, at the first state of the chain.
        jumpAntic.InsertAction(0, new Do { What = "the Stoop Dive begins", Enter = () => { k.Began(Name); k.FaceHero(); } });
        jumpAntic.ChangeTransition("FINISHED", jump.Name);
        jump.ChangeTransition("FINISHED", hover.Name);
        // The hover's attack event now leads to the copied wind-up instead of the stock Stomp
        // Antic.
        hover.ChangeTransition("JUMP ATTACK", antic.Name);

        // the hover's least time, the setting
        var ready = hover.GetFirstActionOfType<SetBoolValueAtTime>();
        // The hover's timer is overwritten on each entry; without it the stock timing stays and a
        // warning is logged.
        if (ready != null)
            hover.InsertAction(0, new Do {
                What = "the hover's least time from the settings (HoverSeconds)",
                Enter = () => ready.Time.Value = hoverMin.Value });
        else ThirdAcolytePlugin.Log.LogWarning("stoop dive: the hover's timer (SetBoolValueAtTime) not found; it keeps the stock 0.5 s");

        // the wind-up: he tracks Hornet for TrackSeconds, then stops drifting and locks the point;
        // the animation's complete events are off, the wind-up's own clock ends it
        var target = Vector2.zero;
        // The lock flag and the clock are reset on each entry of the wind-up, so an earlier dive's
        // lock never carries over.
        var locked = false;
        var t = 0f;
        // May be null; the ?. call at the lock then does nothing.
        var drift = antic.GetFirstActionOfType<DistanceFlyHorizontal>();
        // With the complete events cleared, the animation ending no longer ends the state; only
        // the WindupSeconds check below does.
        foreach (var play in antic.GetActionsOfType<Tk2dPlayAnimationWithEvents>())
            play.animationCompleteEvent = null;
        antic.InsertAction(0, new Do {
            What = "the wind-up (WindupSeconds): follows Hornet for TrackSeconds, then locks the point he will dive at",
            Enter = () => {
                t = 0f; locked = false;
                // Covers a wind-up entered when the last recorded move isn't this one, so the
                // move's beginning is still recorded.
                if (k.LastMove != Name) k.Began(Name);
            },
            Update = () => {
                t += Time.deltaTime;
                if (t >= windup.Value) k.Fsm.SendEvent("FINISHED");
                var hero = HeroController.instance;
                if (hero != null && !locked)
                    target = new Vector2(hero.transform.position.x, k.Arena.Floor);
                if (!locked && t >= track.Value) {
                    locked = true;
                    drift?.Finish(); // stop closing distance on the lock
                    LabBridge.Note(k.Self, $"stoop: locked on x {target.x:0.0}");
                }
            },
        });
        antic.ChangeTransition("FINISHED", dive.Name);

        // the dive: the stock velocity off, then a constant velocity straight at the target
        foreach (var feed in dive.GetActionsOfType<SetVelocityByScale>())
            feed.Enabled = false;
        var velocity = Vector2.zero;
        var airborne = 0f;
        dive.InsertAction(0, new Do {
            What = "the dive: straight at the locked point (MinAngle-MaxAngle down, about his drawing's 56°); his body takes DiveDamage until he lands",
            Enter = () => {
                airborne = 0;
                var from = (Vector2)k.Self.transform.position;
                var dx = target.x - from.x;
                // The angle is measured below horizontal. From 10 u above a target 8 u across,
                // atan2(10, 8) ≈ 51° is kept. From 20 u across, about 27° is clamped up to 48°, so
                // he reaches the floor about 10 / tan 48° ≈ 9 u across, short of the point.
                var angle = Mathf.Atan2(-(target.y - from.y), Mathf.Abs(dx)) * Mathf.Rad2Deg;
                angle = Mathf.Clamp(angle, minAngle.Value, maxAngle.Value) * Mathf.Deg2Rad;
                var sign = dx >= 0 ? 1f : -1f;
                // Unit direction times DiveSpeed, so the speed is the same at every angle.
                velocity = new Vector2(sign * Mathf.Cos(angle), -Mathf.Sin(angle)) * speed.Value;
                LabBridge.Note(k.Self, $"stoop: dives {angle * Mathf.Rad2Deg:0}° down from {Mathf.Abs(dx):0.0} u across");
                var scale = k.Self.transform.localScale;
                // Diving right sets a negative x scale and diving left a positive one, turning his
                // drawing to face the dive.
                k.Self.transform.localScale = new Vector3(sign > 0 ? -Mathf.Abs(scale.x) : Mathf.Abs(scale.x), scale.y, scale.z);
                if (k.Touch != null) k.Touch.damageDealt = diveDamage.Value;
            },
            Update = () => { // until he lands, or 1 s in the air as a backstop
                // The velocity is set again every frame so that nothing else changes the straight
                // line.
                if (k.Body != null) k.Body.linearVelocity = velocity;
                airborne += Time.deltaTime;
                // At the default 72 u/s, one second covers 72 u. Past that he is sent LAND even
                // without touching the floor.
                if (airborne > 1f) k.Fsm.SendEvent("LAND");
            },
            Exit = () => { if (k.Touch != null) k.Touch.damageDealt = 1; },
        });
        // Sending LAND from the dive moves him to the copied landing state.
        dive.ChangeTransition("LAND", land.Name);

        // the landing: camera shake off, the landing sound played
        foreach (var shake in land.GetActionsOfType<DoCameraShake>())
            shake.Enabled = false;
        // Plays the borrowed clip at his position as the landing is entered, in place of the
        // camera shake disabled above.
        land.InsertAction(0, new Do {
            What = "the landing's sound (Second Sentinel's dive landing)",
            Enter = () => Sound.Play(Borrow.Get<AudioClip>(LandSound), k.Self.transform.position, 1f, 1f) });
        // The landing hands over to the new recover state.
        land.ChangeTransition("FINISHED", recoverState.Name);

        // he stands up: the clip starts late enough to end with the recovery
        recoverState.AddAction(new Do { What = "he stands up: the punish window (Dive Rise, from the drawing that lets it end with the recovery)",
            Enter = () => k.PlayFrom("Dive Rise", Mathf.Max(0, RiseDrawings - Mathf.RoundToInt(recover.Value * RiseFps))) });
        // The Do added before the wait sets its time from RecoverSeconds. The rise clip starts at
        // frame 4 − round(recover × 12); for 0.25 s that is 4 − 3 = frame 1, leaving three
        // drawings, or 0.25 s. From 0.334 s up, it starts at frame 0.
        var recoverWait = Steps.Wait(0.25f);
        recoverState.AddAction(new Do { What = "recover length from the settings", Enter = () => recoverWait.time.Value = recover.Value } );
        recoverState.AddAction(recoverWait);
        // The recover ends the move through the kit's shared end state.
        recoverState.AddTransition("FINISHED", k.MoveEnd.Name);

        k.OnInterrupt(() => {
            // Damage is only lowered, never raised, so an interrupt outside the dive leaves the
            // usual 1.
            if (k.Touch != null && k.Touch.damageDealt > 1) k.Touch.damageDealt = 1; // an interrupted dive also ends the long hurt
            // The fly loop's AudioSource is stopped, when one is found, so its sound doesn't
            // continue past an interrupt.
            var loop = k.Child("Fly Loop"); var src = loop != null ? loop.GetComponent<AudioSource>() : null; if (src != null) src.Stop();
        });

        // Hub.StoopReady is set to kit.OnCamera with a 4 u argument.
        Hub.StoopReady = kit => kit.OnCamera(4f);
        // STOOP enters at the jump antic, so every dive starts from the ground.
        k.Entry["STOOP"] = jumpAntic.Name;
    }
}
