/*
 * Adds a ground dome attack by copying four of his stock states and chaining them. The chain runs
 * from an approach that hops in unless Hornet is within 7 u, to an antic timed by the settings, to
 * a gather that holds for the sphere's 0.734 s build-up while a copied floor sprite fades in, then
 * to a new burst state timed by the settings, and finally to his recover, which hands over to the
 * move's end. Build looks the copies up by the names Prepare gives them, so Prepare has to have
 * run first. The footprint object is shared by the gather, the burst and the interrupt handler,
 * which each show or hide it.
 */
using BepInEx.Configuration;
using HutongGames.PlayMaker.Actions;
using Silksong.FsmUtil;
using ThirdAcolyte.Core;
using UnityEngine;

namespace ThirdAcolyte.Boss.Moves;

/// <summary>
/// Silk Dome: a radial blast of silk around him, after his own antic:
/// CAST ANTIC -> DOME GATHER -> DOME BURST -> his recover.
///
/// The telegraph is a copy of the sphere's own floor burst, shown during the gather and faded in
/// from 0.15 to 0.7 alpha over the gather (0.734 s), then hidden when the burst starts.
/// </summary>
internal sealed class SilkDome : Part
{
    /// <summary>
    /// The settings are bound once in Bind and read inside state Enter callbacks, so a changed
    /// value applies the next time that state is entered.
    /// </summary>
    private static ConfigEntry<float> antic;
    private static ConfigEntry<float> burst;
    private static ConfigEntry<float> room;

    public override string Name => "Silk Dome";

    public override void Bind(ConfigFile config)
    {
        antic = config.Bind("Move: " + Name, "AnticSeconds", 0.1f,
            "Cast pose before the sphere starts (his stock Cast Antic: 0.1 s). " +
            "The sphere's own build-up (0.734 s) follows, so the tell is 0.83 s, his stock one.");
        burst = config.Bind("Move: " + Name, "BurstSeconds", 0.6f,
            "How long the dome can hurt (0.734-1.334 s of its track).");
        // Compared against the floor room in Hub.DomeReady below, so raising it makes the dome
        // offered less often.
        room = config.Bind("Move: " + Name, "RoomToEscape", 8.2f,
            "Offered on the ground only if Hornet has this much floor (u) from him on her side: " +
            "the dome's reach along the floor (7.2 u) plus 1.");
    }

    /// <summary>the sphere's own build-up: the gather lasts this long</summary>
    private const float TrackGather = 0.734f;

    /// <summary>his dome's reach around himself</summary>
    private const float Radius = 8.9f;

    public override void Prepare(Kit k)
    {
        // Each copy gets a new name, so the stock states stay untouched for his other moves.
        k.Copy(Name, "Cast Antic", "Dome Antic");
        k.Copy(Name, "Cast", "Dome Gather");
        k.Copy(Name, "Cast Recover", "Dome Recover");
        k.Copy(Name, "Hop", "Dome Approach");
    }

    public override void Build(Kit k)
    {
        // The sphere may be missing: MakeFootprint then returns null, and every use of footprint
        // and sphere below checks for null.
        var sphere = k.Child("grand_reed_spell_sphere");
        var footprint = MakeFootprint(k, sphere);

        var anticState = k.Fsm.MustGetState("Dome Antic");
        var gather = k.Fsm.MustGetState("Dome Gather");
        var burstState = k.New(Name, "Dome Burst");
        var recover = k.Fsm.MustGetState("Dome Recover");
        var approach = k.Fsm.MustGetState("Dome Approach");

        // a dome chosen past its reach waits for him to hop in; within reach, straight to the antic
        approach.InsertAction(0, new Do {
            What = "the dome was chosen past its reach (7 u): he hops in first; within reach, straight to the antic",
            Enter = () => { k.FaceHero(); if (Mathf.Abs(k.DX) <= 7f) k.Fsm.SendEvent("FINISHED"); },
        });
        // The inserted action sends FINISHED on entry when |DX| <= 7. For example, DX = -5 goes
        // straight to the antic, while DX = 9 lets the hop run and reaches the antic when the hop
        // finishes.
        approach.ChangeTransition("FINISHED", anticState.Name);

        // the gather: no voice cue for the dome
        foreach (var voice in gather.GetActionsOfType<AudioPlayRandomVoiceFromTable>())
            voice.Enabled = false;

        // the antic: the cast pose in place before the sphere, its length from the settings;
        // the move's own beginning
        anticState.InsertAction(0, new Do {
            What = "the Silk Dome begins: faces Hornet; antic length from the settings", Enter = () => {
            k.Began(Name); k.FaceHero();
            // Only the horizontal speed is zeroed; the vertical speed is kept, so an entry through
            // ANTI AIR while airborne still falls normally.
            if (k.Body != null) k.Body.linearVelocity = new Vector2(0, k.Body.linearVelocity.y);
            var wait = anticState.GetFirstActionOfType<Wait>();
            // The antic's Wait is looked up on every entry and its time overwritten. Without a
            // Wait, the stock antic length stands.
            if (wait != null) wait.time.Value = antic.Value; } });
        anticState.ChangeTransition("FINISHED", gather.Name);

        // the footprint shows from the sphere's start, fading in over the gather
        var t = 0f;
        gather.InsertAction(0, new Do {
            What = "the gather: the sphere builds at its own speed (0.734 s); its floor sprite fades in at the dome's reach (the drawn footprint)",
            Enter = () => {
                // Resetting t on entry makes a repeated dome fade in from 0.15 again rather than
                // starting at the last alpha.
                t = 0f;
                var wait = gather.GetFirstActionOfType<Wait>();
                if (wait != null) wait.time.Value = TrackGather;
                if (footprint != null) { footprint.SetActive(true); SetAlpha(footprint, 0.15f); }
            },
            Update = () => {
                t += Time.deltaTime;
                // Linear fade: at t = 0.367 the alpha is 0.15 + 0.55 × 0.5 = 0.425. The clamp
                // holds it at 0.7 if the gather outlasts 0.734 s.
                if (footprint != null) SetAlpha(footprint, Mathf.Lerp(0.15f, 0.7f,
                    Mathf.Clamp01(t / TrackGather)));
            },
        });
        // The gather now ends in the new burst state instead of the stock follow-up.
        gather.ChangeTransition("FINISHED", burstState.Name);

        // the burst: the dome can hurt, the footprint gives way to the sphere's own
        burstState.AddAction(new Do {
            What = "the burst: the dome can hurt; the footprint gives way to the sphere's own",
            Enter = () => { if (footprint != null) footprint.SetActive(false); } });
        // The 0.6 is only a default. The Do added just before the wait sets its time from
        // BurstSeconds on entry, and that order is needed for the setting to take effect.
        var burstWait = Steps.Wait(0.6f);
        burstState.AddAction(new Do {
            What = "burst length from the settings", Enter = () => burstWait.time.Value = burst.Value } );
        burstState.AddAction(burstWait);
        burstState.AddTransition("FINISHED", recover.Name);

        // The recover no longer returns to the stock flow; it ends the move through the kit's
        // shared end state.
        recover.ChangeTransition("FINISHED", k.MoveEnd.Name);

        // An interrupt can land mid-gather or mid-burst, so both the footprint and the sphere are
        // hidden here; otherwise they would stay visible.
        k.OnInterrupt(() => {
            if (footprint != null) footprint.SetActive(false);
            if (sphere != null && sphere.activeSelf) sphere.SetActive(false);
        });

        // With Hornet above him, the roomier side counts; otherwise only the side she is on
        // counts. For example, with DX = 3 and the default setting, RoomToward(1) must be at least
        // 8.2.
        Hub.DomeReady = kit =>
            (kit.HeroAbove()
                ? Mathf.Max(kit.RoomToward(1f), kit.RoomToward(-1f))
                : kit.RoomToward(kit.DX >= 0 ? 1f : -1f))
            >= room.Value;
        // DOME enters at the approach, so the hop-in check runs first.
        k.Entry["DOME"] = approach.Name;
        // ANTI AIR skips the approach and starts at the antic directly.
        k.Entry["ANTI AIR"] = anticState.Name;
    }

    /// <summary>
    /// A copy of the sphere's own floor burst (sphere_ground_blast) under him, at the blast's world
    /// position and world scale, with its behaviours off; left inactive until the gather.
    /// </summary>
    private static GameObject MakeFootprint(Kit k, GameObject sphere)
    {
        var blast = sphere != null ? sphere.transform.Find("sphere_ground_blast") : null;
        // A missing blast only loses the telegraph; the move still runs without it.
        if (blast == null) { ThirdAcolytePlugin.Log.LogWarning("silk dome: no sphere_ground_blast; the dome's footprint won't be drawn"); return null; }
        // Parented under him, so the copy moves with him while it is shown.
        var copy = UnityEngine.Object.Instantiate(blast.gameObject, k.Self.transform);
        copy.name = "Dome Footprint";
        copy.transform.position = blast.position;
        // Dividing the blast's world scale by his world scale makes the copy's world size match
        // the blast's under him. The x uses the absolute value because his facing flips the sign
        // of x.
        copy.transform.localScale = Vector3.Scale(blast.lossyScale,
            new Vector3(1 / Mathf.Abs(k.Self.transform.lossyScale.x), 1 / k.Self.transform.lossyScale.y, 1));
        // Every Behaviour on the copy is disabled, so it only draws its sprite and runs none of
        // the blast's own logic.
        foreach (var b in copy.GetComponents<Behaviour>()) b.enabled = false;
        copy.SetActive(false);
        return copy;
    }

    private static void SetAlpha(GameObject go, float alpha)
    {
        var sr = go.GetComponent<SpriteRenderer>();
        // Objects without a SpriteRenderer are left as they are.
        if (sr == null) return;
        var c = sr.color;
        sr.color = new Color(c.r, c.g, c.b, alpha);
    }

    /// <summary>
    /// Caps the width of the sphere's haze at the dome's reach.
    /// </summary>
    private static void CapHaze(GameObject sphere)
    {
        var haze = sphere != null ? sphere.transform.Find("haze2") : null;
        if (haze == null) return;
        // The cap is the dome's full width: 2 × 8.9 = 17.8 u.
        haze.gameObject.AddComponent<CapSize>().MaxWidth = 2 * Radius;
    }
}
