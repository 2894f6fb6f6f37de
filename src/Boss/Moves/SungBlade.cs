/*
 * Adds a charged spear attack to a boss state machine and builds the flying cut it throws. Bind
 * reads the settings and asks for sounds. Prepare copies four stock states under new names, and
 * Build fetches those copies, adds a charge state and a cross-up check, and chains them: Blade
 * Draw, Blade Charge, Blade Slash, Blade Brake, Blade Recover, Blade Check. A shared Run object
 * keeps the timers, facing and the two pooled SungCut objects that the state callbacks drive. Each
 * SungCut moves on its own until it reaches the arena's edge or its time cap, then fades out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Newtonsoft.Json.Linq;
using Silksong.FsmUtil;
using ThirdAcolyte.Core;
using ThirdAcolyte.Lab;
using UnityEngine;

namespace ThirdAcolyte.Boss.Moves;

/// <summary>
/// The Sung Blade: from his Reach Slash's wind-up he charges his spear (the charge
/// whine, then the ding and one white flash), holds a beat and sweeps; a white cut
/// leaves the spear and flies along the floor until it meets the arena's edge.
/// From FastFromPhase the charge and the beat tighten to his stock slash's timing.
/// After the recovery, Hornet on his back within reach turns him into another slash.
/// </summary>
internal sealed class SungBlade : Part
{
    /// <summary>
    /// The move's key for k.Copy, k.New and k.Began. CheckCrossUp also passes it as the slash to
    /// repeat once the fast phase is reached.
    /// </summary>
    public override string Name => "Sung Blade";

    static ConfigEntry<bool> enabled = null!;
    static ConfigEntry<int> fromPhase = null!, damage = null!, bladeDamage = null!;
    static ConfigEntry<float> charge = null!, releaseDelay = null!, bladeSpeed = null!, recover = null!;
    static ConfigEntry<int> fastFrom = null!;
    static ConfigEntry<float> fastCharge = null!, fastRelease = null!, crossUpReach = null!;
    static ConfigEntry<bool> crossUp = null!;
    /// <summary>
    /// Returns false until Build replaces it with run.FastReady, so FastNow(k) stays false for a
    /// kit that was never built.
    /// </summary>
    static Func<Kit, bool> fastNow = _ => false;
    static ConfigEntry<bool> releaseBurst = null!;
    const string ProjectileName = "Song Knight Projectile";
    /// <summary>
    /// Clip key for the wall impact. Bind asks for it, and OnCutBurst fetches it with
    /// World.Borrow.Get.
    /// </summary>
    const string Impact = "song_knight_white_projectile_impact";
    const string Whine = "hero_nail_art_charge_initiate", Ding = "hero_nail_art_charge_complete";
    const string WhineAmp = "hero_nail_art_charge_initiate_amplified", DingAmp = "hero_nail_art_charge_complete_amplified";
    const string ReleaseBurst = "hornet_needle_art_release_burst";
    // his high slash's swing sound
    const string SwingPick = "dock_guard_slasher_sword_attack_1";
    const string ProjectileCast = "song_knight_white_projectile_cast";
    const float DrawSeconds = 0.25f;      // through the spear's own backstep, as the Reach Slash

    // The spear's tip and his grip for each of his three Slash Antic drawings,
    // relative to him (up, facing +x).
    static readonly Vector2[] Tip = { new(3.89f, 1.63f), new(4.00f, 1.28f), new(4.19f, 0.84f) };
    /// <summary>
    /// Rows line up with Tip: index d is the spear drawing that Run.Drawing returns (0..2), and
    /// Spear returns Grip[d] and Tip[d] as a pair.
    /// </summary>
    static readonly Vector2[] Grip = { new(1.00f, 0.33f), new(1.00f, 0.17f), new(1.00f, 0.03f) };

    // The flying cut's hit outline, in its own coordinates.
    static readonly Vector2[] TrailShape =
    {
        new(-9.15f, 0.1f), new(-8.5f, 0.72f), new(-7.5f, 0.76f), new(-6.5f, 0.72f),
        new(-5.5f, 0.62f), new(-4.6f, 0.47f), new(-4.3f, -0.9f), new(-3.7f, -1.13f),
        new(-3.7f, -1.57f), new(-4.5f, -1.44f), new(-5.5f, -1.3f), new(-6.5f, -1.12f),
        new(-7.5f, -0.92f), new(-8.5f, -0.6f), new(-9.1f, -0.32f)
    };

    /// <summary>
    /// Static entry so code holding only a Kit can ask whether the fast form is active. It forwards
    /// to whatever delegate Build installed.
    /// </summary>
    public static bool FastNow(Kit k) => fastNow(k);
    /// <summary>
    /// Creates every config entry and queues the clip requests. Must run before Build, because the
    /// Run callbacks read these entries' Value on each use.
    /// </summary>
    public override void Bind(ConfigFile config)
    {
        enabled = config.Bind("Move: Sung Blade", "Enabled", true,
            "The Sung Blade: at far range he charges his spear with soul and silk (a " +
            "ding when charged) and sweeps: his sweep's white trail flies on along the floor " +
            "at hip height. Jump it. Off: never.");
        fromPhase = config.Bind("Move: Sung Blade", "OfferedFromPhase", 2,
            new ConfigDescription(
                "The phase from which the MID and FAR menus offer it (the phase 2 roar shows it).",
                new AcceptableValueRange<int>(1, 3)));
        charge = config.Bind("Move: Sung Blade", "ChargeSeconds", 0.45f,
            "From drawing back to charged (s): soul gathers into him and fills the spear, " +
            "silk winds onto it, the whine rises.");
        releaseDelay = config.Bind("Move: Sung Blade", "ReleaseDelay", 0.2f,
            "From charged (the ding) to the slash (s): the beat that says 'now'.");
        bladeSpeed = config.Bind("Move: Sung Blade", "BladeSpeed", 28f, "The flying cut's speed (u/s).");
        bladeDamage = config.Bind("Move: Sung Blade", "BladeDamage", 2,
            new ConfigDescription("Masks the flying cut takes.",
                new AcceptableValueRange<int>(1, 2)));
        damage = config.Bind("Move: Sung Blade", "SlashDamage", 2,
            new ConfigDescription("Masks his close slash takes.",
                new AcceptableValueRange<int>(1, 2)));
        recover = config.Bind("Move: Sung Blade", "RecoverSeconds", 0.45f,
            "After the slash, before his next move (s): the punish window.");
        // Each Ask pairs a clip key with a lookup string. The matching World.Borrow.Get calls in
        // OnCutBurst and SlashEnter use the same keys.
        World.Borrow.Ask<AudioClip>(Impact, "sfxstatic_assets_areahangareasong");
        // the sweep's swing and cast sounds
        World.Borrow.Ask<AudioClip>(SwingPick, "sfxstatic_assets_areadocks_");
        World.Borrow.Ask<AudioClip>(ProjectileCast, "sfxstatic_assets_areahangareasong");
        // Phases reach 3 (the fromPhase range), so a value of 4 never satisfies k.Phase >=
        // fastFrom. With the defaults, the fast wind-up is 0.25 + 0.3 + 0.15 = 0.7 s, against 0.25
        // + 0.45 + 0.2 = 0.9 s for the normal one.
        fastFrom = config.Bind("Move: Sung Blade", "FastFromPhase", 3,
            new ConfigDescription(
                "From this phase it is his slash (every slash he decides on goes through " +
                "it, menus and vanish strikes alike), its wind-up as long as his stock " +
                "slash's: DrawSeconds 0.25 + FastChargeSeconds + FastReleaseDelay = 0.7 s. 4: never.",
                new AcceptableValueRange<int>(1, 4)));
        fastCharge = config.Bind("Move: Sung Blade", "FastChargeSeconds", 0.3f,
            new ConfigDescription("The fast charge, from drawing back to charged (s).",
                new AcceptableValueRange<float>(0.3f, 1.5f)));
        fastRelease = config.Bind("Move: Sung Blade", "FastReleaseDelay", 0.15f,
            new ConfigDescription("The fast charge's beat from charged to the slash (s).",
                new AcceptableValueRange<float>(0.05f, 0.6f)));
        crossUp = config.Bind("Move: Sung Blade", "AnswerCrossUp", true,
            "If Hornet gets behind him during it (jumps over to his back), he turns into another slash at once, " +
            "as his Reach Slash does, once a string.");
        // Compared with the absolute horizontal offset in CheckCrossUp. Offsets within 0.3 u of
        // him never count as behind, whatever this is set to.
        crossUpReach = config.Bind("Move: Sung Blade", "CrossUpReach", 12f,
            "How far behind him she may be for him to turn and slash again (u).");
        releaseBurst = config.Bind("Move: Sung Blade", "ReleaseBurst", false,
            "Also play Hornet's needle-art release burst as the cut leaves (M5n's layer; off since the owner's round-3 pick: his slash and Second Sentinel's projectile cast).");
        // the amplified charge whine and ding
        World.Borrow.Ask<AudioClip>(WhineAmp, "herosfxstatic_assets_all");
        World.Borrow.Ask<AudioClip>(DingAmp, "herosfxstatic_assets_all");
    }
    /// <summary>
    /// Build fetches these copies with MustGetState, so Prepare must run first. The originals are
    /// left untouched for his other moves.
    /// </summary>
    public override void Prepare(Kit k)
    {
        k.Copy(Name, "Slash Antic", "Blade Draw");
        k.Copy(Name, "High Slash 1", "Blade Slash");
        k.Copy(Name, "High Slash 2", "Blade Brake");
        k.Copy(Name, "Slash Recover", "Blade Recover");
    }

    // How far the cut's leading edge lies from its origin (u).
    const float TrailTip = 9.15f;

    /// <summary>
    /// Loads the cut's drawings from resources embedded in the assembly: one JSON holding
    /// per-drawing pivot and pixelsPerUnit, plus one PNG per key. Anything missing is skipped, and
    /// an exception is logged and ends the loading; either way it returns whatever loaded so far,
    /// possibly an empty array.
    /// </summary>
    static Sprite[] LoadCut()
    {
        var drawings = new List<Sprite>();
        try
        {
            Assembly asm = typeof(SungBlade).Assembly;
            JObject json;
            using (Stream? jsonStream = asm.GetManifestResourceStream(
                "ThirdAcolyte.cut.json"))
            {
                // Without the JSON there is no pivot or scale data, so no drawing can be built at
                // all.
                if (jsonStream == null) return drawings.ToArray();
                using var reader = new StreamReader(jsonStream);
                json = JObject.Parse(reader.ReadToEnd());
            }
            foreach (string key in new[] { "cut-0", "cut-1" })
            {
                using Stream? s = asm.GetManifestResourceStream(
                    "ThirdAcolyte." + key + ".png");
                // A key needs both its PNG and a JSON object. If either is absent, only that
                // drawing is dropped.
                if (s == null || json[key] is not JObject draw) continue;
                var data = new byte[s.Length];
                // Stream.Read may return fewer bytes than asked for, so it loops until the buffer
                // is full or the stream ends.
                for (int n = 0; n < data.Length;)
                {
                    int r = s.Read(data, n, data.Length - n);
                    if (r <= 0) break;
                    n += r;
                }
                // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded
                // image. Clamp keeps the edges from wrapping when the sprite is sampled
                // bilinearly.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    name = "Sung Cut " + key, wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
                // Data that fails to decode leaves that drawing out rather than adding a blank
                // sprite.
                if (!ImageConversion.LoadImage(tex, data)) continue;
                // The pivot is read as two floats in the sprite's 0..1 rect space. For example,
                // [0.5, 0.5] centres the drawing on the cut object's origin.
                float[] pivot = draw["pivot"]!.ToObject<float[]>()!;
                drawings.Add(Sprite.Create(tex,
                    new Rect(0, 0, tex.width, tex.height),
                    new Vector2(pivot[0], pivot[1]), (float)draw["pixelsPerUnit"]!,
                    0, SpriteMeshType.FullRect));
            }
        }
        catch (Exception e)
        {
            ThirdAcolytePlugin.Log.LogWarning(
                $"sung blade: his cut could not be loaded: {e.Message}");
        }
        return drawings.ToArray();
    }

    /// <summary>
    /// Wires the move into the boss state machine and builds the cut pool. Everything the callbacks
    /// need is stored on one Run, so each state's Do action and the Hub or kit hooks share the same
    /// timers and cuts.
    /// </summary>
    public override void Build(Kit k)
    {
        var run = new Run { k = k, owner = this };
        run.draw = FsmUtil.MustGetState(k.Fsm, "Blade Draw");
        FsmState chargeState = k.New(Name, "Blade Charge");
        FsmState slash = FsmUtil.MustGetState(k.Fsm, "Blade Slash");
        FsmState brake = FsmUtil.MustGetState(k.Fsm, "Blade Brake");
        FsmState recoverState = FsmUtil.MustGetState(k.Fsm, "Blade Recover");
        run.blade = k.Child("Slash Collider 1");
        run.flash = k.Self.GetComponent<SpriteFlash>();
        // The burst effects played when a cut hits a wall are drawn from copies of his Slam
        // Effect, parented to the arena.
        run.strikes = new Strikes(k.Child("Slam Effect"), k.Arena.transform, 3);

        // the draw is timed by DrawSeconds, voiced by the whine
        foreach (Wait wait in FsmUtil.GetActionsOfType<Wait>(run.draw)) wait.Enabled = false;
        // His stock wait, sound and voice on the draw are disabled. Only DrawUpdate's DrawSeconds
        // timer ends the state, and only DrawEnter's whine sounds.
        foreach (PlayAudioEvent audio in FsmUtil.GetActionsOfType<PlayAudioEvent>(run.draw)) audio.Enabled = false;
        foreach (AudioPlayRandomVoiceFromTable voice in FsmUtil.GetActionsOfType<AudioPlayRandomVoiceFromTable>(run.draw))
            voice.Enabled = false;
        // Set here and never cleared in this code, so ChargeEnter's own Slash Antic play is
        // skipped and the draw's animation carries on through the charge.
        run.held = true;

        // the flying cuts: his cut's drawings, a glow coat, a trail, a kinematic body
        // and a copy of his slash collider shaped to the cut
        run.cuts = new List<SungCut>();
        // With no drawings, or no Slash Collider 1, no cut is built. cuts stays empty and CutReady
        // and FastReady then both return false.
        Sprite[] drawings = LoadCut();
        MeshRenderer body = k.Self.GetComponent<MeshRenderer>();
        Shader shader = Shader.Find("Sprites/Default");
        Material? cutMaterial = shader != null ? new Material(shader) { name = "Sung Cut" } : null;
        Material? glowMaterial = Spray.FindMaterial("Particle_WhiteOrb");
        JObject? glowSpec = Recipe.Spec("blade.charge", "glow");
        JObject? trailSpec = Recipe.Spec("blade.charge", "trail");
        run.releaseHaze = Aura.Make(k.Arena.transform, "Sung Blade Release Haze", null, body);
        run.wallHaze = Aura.Make(k.Arena.transform, "Sung Blade Wall Haze", null, body);
        run.hazeTint = new Color(0.86f, 0.94f, 1f);
        if (drawings.Length != 0 && run.blade != null)
        {
            // Two cuts are pooled, so a second sweep can throw while the first is still flying or
            // fading. A third throw reuses cuts[0] (see ThrowCut).
            for (int n = 0; n < 2; n++)
            {
                var cutObject = new GameObject("Sung Cut");
                cutObject.SetActive(false);
                var frames = new SpriteRenderer[drawings.Length];
                for (int d = 0; d < drawings.Length; d++)
                {
                    var drawing = new GameObject("Sung Cut Drawing " + d);
                    drawing.transform.SetParent(cutObject.transform, false);
                    SpriteRenderer frame = drawing.AddComponent<SpriteRenderer>();
                    frame.sprite = drawings[d];
                    if (cutMaterial != null) frame.sharedMaterial = cutMaterial;
                    if (body != null)
                    {
                        frame.sortingLayerID = body.sortingLayerID;
                        // One order above his body so each drawing sorts in front of him. The glow
                        // uses +2 to sit in front of the drawings.
                        frame.sortingOrder = body.sortingOrder + 1;
                    }
                    frames[d] = frame;
                }

                SpriteRenderer? glow = null;
                if (glowMaterial != null)
                {
                    var glowObject = new GameObject("Sung Cut Glow");
                    glowObject.transform.SetParent(cutObject.transform, false);
                    glow = glowObject.AddComponent<SpriteRenderer>();
                    glow.sprite = drawings[0];
                    glow.sharedMaterial = glowMaterial;
                    float scale = (float?)glowSpec?["scale"] ?? 1.06f;
                    Vector3 center = drawings[0].bounds.center;
                    glowObject.transform.localScale = new Vector3(scale, scale, 1f);
                    // Offsetting by center * (1 - scale) keeps the scaled copy centred on the
                    // drawing's centre. At scale 1.06 and a centre x of 2, it moves by -0.12 u.
                    // The -0.01 z puts the glow slightly nearer the camera.
                    glowObject.transform.localPosition = center * (1f - scale) + new Vector3(0f, 0f, -0.01f);
                    if (body != null)
                    {
                        glow.sortingLayerID = body.sortingLayerID;
                        glow.sortingOrder = body.sortingOrder + 2;
                    }
                }

                Spray? trail = null;
                if (trailSpec != null)
                {
                    var trailObject = new GameObject("Sung Cut Trail");
                    trailObject.transform.SetParent(cutObject.transform, false);
                    trailObject.transform.localPosition = new Vector3(
                        drawings[0].bounds.center.x, drawings[0].bounds.center.y, 0f);
                    trail = Spray.Make(trailObject, trailSpec, 1f,
                        body != null ? body.sortingLayerID : 0,
                        (body != null ? body.sortingOrder : 0) + 1, null);
                    // The trail is built idle; Fly turns it on and the cut's stop turns it off.
                    if (trail != null) trail.Emitting = false;
                }

                // Kinematic with gravity off: the body moves only at the velocity Fly sets. Full
                // kinematic contacts let its trigger register against other kinematic and static
                // bodies.
                Rigidbody2D rigid = cutObject.AddComponent<Rigidbody2D>();
                rigid.bodyType = RigidbodyType2D.Kinematic;
                rigid.useFullKinematicContacts = true;
                rigid.gravityScale = 0f;

                // Cloning his slash collider brings its hit components (including DamageHero) onto
                // the cut. Its transform is then reset so the outline sits at the cut's origin.
                GameObject hit = UnityEngine.Object.Instantiate(run.blade, cutObject.transform);
                hit.name = "Sung Cut";
                hit.transform.localPosition = Vector3.zero;
                hit.transform.localRotation = Quaternion.identity;
                hit.transform.localScale = Vector3.one;
                // Destroy is deferred to the end of the frame, so removing children inside this
                // loop does not disturb the iteration.
                foreach (Transform child in hit.transform) UnityEngine.Object.Destroy(child.gameObject);
                // DestroyImmediate clears his slash's own shapes before the new outline is added,
                // so the cut hits only with TrailShape from the first frame.
                foreach (Collider2D collider in hit.GetComponents<Collider2D>()) UnityEngine.Object.DestroyImmediate(collider);
                PolygonCollider2D outline = hit.AddComponent<PolygonCollider2D>();
                outline.isTrigger = true;
                outline.points = TrailShape;
                DamageHero? hurt = hit.GetComponent<DamageHero>();
                if (hurt != null) hurt.damageDealt = bladeDamage.Value;
                // The hitbox stays off while the cut rests. Fly enables it, and the cut turns it
                // off again when it stops.
                hit.SetActive(false);

                SungCut cut = cutObject.AddComponent<SungCut>();
                cut.Frames = frames;
                cut.Glow = glow;
                if (glowSpec?["tint"] is JArray tint && tint.Count >= 4)
                    cut.GlowTint = new Color((float)tint[0], (float)tint[1], (float)tint[2], (float)tint[3]);
                cut.Trail = trail;
                cut.Body = rigid;
                cut.Hit = hit;
                // The cut reports where it reached the wall, and Run plays the burst, haze, sound
                // and shake there.
                cut.Burst = run.OnCutBurst;
                run.cuts.Add(cut);
            }
        }
        ThirdAcolytePlugin.Log.LogInfo("sung blade: his cut " +
            (drawings.Length != 0 ? $"{drawings.Length} drawings extracted from his sweep" : "MISSING") +
            ", glow " + (glowMaterial != null ? "ready" : "MISSING") +
            ", trail " + (trailSpec != null ? "ready" : "MISSING") +
            ", charge recipe " + (Recipe.Has("blade.charge") ? "ready" : "MISSING"));

        run.side = 1f;
        run.t = 0f;
        run.drawAt = 0f;
        run.charged = false;

        // his Slash Antic drawings 2..4 are the spear's three drawings
        run.drawingOf = new Dictionary<int, int>();
        // Spear drawings are found by sprite id. Slash Antic frames 2, 3 and 4 (counting from 0)
        // map to drawings 0, 1 and 2. A short clip maps fewer, and the loop stops at the clip's
        // end.
        tk2dSpriteAnimationClip? antic = k.Anim != null && k.Anim.Library != null
            ? k.Anim.Library.GetClipByName("Slash Antic") : null;
        if (antic != null)
        {
            for (int d = 0; d < 3 && d + 2 < antic.frames.Length; d++)
                run.drawingOf[antic.frames[d + 2].spriteId] = d;
        }
        run.shown = k.Self.GetComponent<tk2dBaseSprite>();
        // The middle drawing is the fallback until a mapped sprite is seen.
        run.lastDrawing = 1;
        if (run.drawingOf.Count < 3)
            ThirdAcolytePlugin.Log.LogWarning(
                $"sung blade: his Slash Antic drawings were not all found ({run.drawingOf.Count} of 3); the charge's spear layers keep his middle drawing");
        // SoulCharge is given run.Spear, so it can ask for the spear's grip and tip as the
        // animation changes drawing.
        run.soulCharge = new SoulCharge(k, body, run.Spear);
        run.fast = false;
        run.thrown = 0;
        run.whine = null;

        FsmUtil.InsertAction(run.draw, 0, new Do
        {
            What = "the Sung Blade begins: his Reach Slash's wind-up (the backstep, the spear drawn back, his grunt) with the charge whine; DrawSeconds later the charge holds",
            Update = run.DrawUpdate,
            Enter = run.DrawEnter
        });
        // The draw's FINISHED now leads into the charge state instead of where the stock wind-up
        // went. The following transition changes chain the rest of the move in order.
        FsmUtil.ChangeTransition(run.draw, "FINISHED", chargeState.Name);
        FsmUtil.AddAction(chargeState, new Do
        {
            What = "the charge: his wind-up's own held loop goes on (the spear drawn back); his own charging state (SoulCharge: soul gathers into his body and fills the spear from the grip, the Handmaiden's silk winds onto it, a body haze rises); at ChargeSeconds charged (the soul rings out from his body, the spear's edge flares, his kind's glint at the tip, the ding, one white flash); held ReleaseDelay, then the sweep",
            Enter = run.ChargeEnter,
            Update = run.ChargeUpdate,
            Exit = run.ChargeExit
        });
        FsmUtil.AddTransition(chargeState, "FINISHED", slash.Name);
        FsmUtil.InsertAction(slash, 0, new Do
        {
            What = "the sweep: his high Slash (Slash Collider 1 close; his own stab sound); on its first drawing his trail leaves the spear and flies on at BladeSpeed; the charged release's burst (his grunt is the draw's, as Second Sentinel voices its antic, not its release); Small Shake",
            Enter = run.SlashEnter
        });
        // His stock slash sounds are disabled because SlashEnter plays the swing and cast sounds
        // itself.
        foreach (PlayAudioEvent audio in FsmUtil.GetActionsOfType<PlayAudioEvent>(slash)) audio.Enabled = false;
        FsmUtil.ChangeTransition(slash, "FINISHED", brake.Name);
        FsmUtil.ChangeTransition(brake, "FINISHED", recoverState.Name);
        // Clearing the completion event keeps the recover animation from ending the state early.
        // Only RecoverUpdate's RecoverSeconds timer finishes it.
        foreach (Tk2dPlayAnimationWithEvents play in FsmUtil.GetActionsOfType<Tk2dPlayAnimationWithEvents>(recoverState))
            play.animationCompleteEvent = null;
        run.recoverT = 0f;
        FsmUtil.InsertAction(recoverState, 0, new Do
        {
            What = "he recovers (Slash Recover, held to RecoverSeconds): the punish window",
            Enter = run.RecoverEnter,
            Update = run.RecoverUpdate
        });
        FsmState check = k.New(Name, "Blade Check");
        FsmUtil.AddAction(check, new Do
        {
            What = "the cross-up answer: Hornet on his back side within CrossUpReach, and no slash repeated yet → he turns into another slash at once; else his move ends",
            Enter = run.CheckCrossUp
        });
        // On CROSSUP, control goes back to Slash Router, which picks the next slash. Through the
        // BLADE transition added below, that can re-enter this move's draw.
        FsmUtil.AddTransition(check, "CROSSUP", "Slash Router");
        FsmUtil.AddTransition(check, "FINISHED", k.MoveEnd.Name);
        FsmUtil.ChangeTransition(recoverState, "FINISHED", check.Name);

        // Interrupts and death stop the charge effects. Only Died also takes the flying cuts down.
        k.OnInterrupt(run.Interrupted);
        k.Health.OnDeath += run.Died;
        // Hub reads CutReady to decide whether to offer the move. fastNow makes the static FastNow
        // report the fast phase from now on.
        Hub.CutReady = run.CutReady;
        fastNow = run.FastReady;

        FsmState? router = FsmUtil.GetState(k.Fsm, "Slash Router");
        if (router != null) FsmUtil.AddTransition(router, "BLADE", run.draw.Name);
        // Three ways in: the router's BLADE event, the kit's CUT entry, and Arrive's V BLADE
        // event. The last is skipped when the machine has no Arrive state.
        k.Entry["CUT"] = run.draw.Name;
        FsmState? arrive = FsmUtil.GetState(k.Fsm, "Arrive");
        if (arrive == null) return;
        FsmUtil.AddTransition(arrive, "V BLADE", run.draw.Name);
    }

    // The move's state and its FSM callbacks.
    sealed class Run
    {
        public Strikes strikes = null!;
        public Aura wallHaze = null!;
        public Color hazeTint;
        public Kit k = null!;
        public tk2dBaseSprite shown = null!;
        public Dictionary<int, int> drawingOf = null!;
        public int lastDrawing;
        /// <summary>
        /// Decided once per string in DrawEnter. It fixes both the charge and release times for the
        /// whole wind-up.
        /// </summary>
        public bool fast;
        public SoulCharge soulCharge = null!;
        public List<SungCut> cuts = null!;
        public int thrown;
        /// <summary>
        /// +1 when he faced right at the draw, -1 when left. The cut's direction is fixed at the
        /// draw even if he turns later.
        /// </summary>
        public float side;
        public Aura releaseHaze = null!;
        public FsmState draw = null!;
        public float drawAt;
        public SungBlade owner = null!;
        public Sound.Playing? whine;
        public float t;
        public bool charged;
        public bool held;
        public SpriteFlash flash = null!;
        public GameObject blade = null!;
        public float recoverT;

        // the cut meets the arena's edge: a small burst, a haze on the wall, its impact sound
        public void OnCutBurst(Vector3 at)
        {
            strikes.Play("Burst Effect Small", at, 0, 0.9f);
            wallHaze?.Pulse(at, hazeTint, 0.35f, 1.6f, 0.15f);
            Sound.Play(World.Borrow.Get<AudioClip>(Impact), at, UnityEngine.Random.Range(0.9f, 1.05f), 0.7f);
            Shake.Do(GlobalSettings.Camera.TinyShake, k.Self);
        }

        /// <summary>
        /// His sprite faces left unmirrored, so a negative x scale means he faces right.
        /// </summary>
        bool FacesRight() => k.Self.transform.localScale.x < 0;
        /// <summary>
        /// Returns the spear drawing (0..2) of the sprite now shown. On an unmapped sprite it keeps
        /// the last known drawing, so a frame outside the antic never throws the spear points back
        /// to a default.
        /// </summary>
        int Drawing()
        {
            if (shown != null && drawingOf.TryGetValue(shown.spriteId, out int d)) lastDrawing = d;
            return lastDrawing;
        }
        Vector3 Point(Vector2 off, string mark)
        {
            Vector3 p = k.Self.transform.position;
            // Mirrors the offset's x when he faces left. For example, the tip (3.89, 1.63) lands
            // 3.89 u to his left. The -0.3 z brings the point toward the camera.
            var v = new Vector3(p.x + (FacesRight() ? off.x : -off.x), p.y + off.y, p.z - 0.3f);
            Marks.Show(mark, v);
            return v;
        }
        /// <summary>
        /// Also passes the grip and tip positions to Marks.Show each call. It returns the
        /// unmirrored offsets for the current drawing.
        /// </summary>
        public (Vector2, Vector2) Spear()
        {
            int d = Drawing();
            Point(Grip[d], "blade grip");
            Point(Tip[d], "blade tip");
            return (Grip[d], Tip[d]);
        }
        public float ChargeSeconds() => fast ? fastCharge.Value : charge.Value;
        public float ReleaseSeconds() => fast ? fastRelease.Value : releaseDelay.Value;

        public void BeginCharge() { soulCharge.Begin(ChargeSeconds(), ReleaseSeconds()); }

        public void TickCharge() { soulCharge.Tick(); }

        // the sweep's cut: a resting cut (else the first) flies from him, facing his way
        public void ThrowCut()
        {
            // Prefers a resting cut. If both are active, cuts[0] is restarted mid-flight, and a
            // null result means the pool was never built.
            SungCut? cut = cuts.Find(c => !c.gameObject.activeSelf) ?? (cuts.Count > 0 ? cuts[0] : null);
            if (cut == null)
            {
                ThirdAcolytePlugin.Log.LogWarning(
                    "sung blade: no cut to release (his cut's drawings were not loaded)");
                return;
            }
            Vector3 from = k.Self.transform.position;
            thrown++;
            // Starts the cut at his position, just nearer the camera. It copies his scale so the
            // drawing mirrors with him, and hands it the arena's edges as its stop line.
            cut.Fly(new Vector3(from.x, from.y, from.z - 0.01f), k.Self.transform.localScale, side,
                bladeSpeed.Value, k.Arena.Left, k.Arena.Right);
            // The haze appears 6 u ahead of him at his facing, about where the cut leaves the
            // spear.
            releaseHaze?.Pulse(Point(new Vector2(6, -0.3f), "blade release"), hazeTint,
                0.35f, 2.2f, 0.15f);
            LabBridge.Note(k.Self, $"sung blade: his cut released at {bladeSpeed.Value:0} u/s");
        }
        /// <summary>
        /// The state-name check keeps FINISHED from being sent to some other state if this update
        /// runs after the draw has ended. With the default 0.25 s, the draw ends on the first
        /// update at least 0.25 s after DrawEnter.
        /// </summary>
        public void DrawUpdate() { if (k.Fsm.ActiveStateName == draw.Name && Time.time - drawAt >= DrawSeconds) k.Fsm.SendEvent("FINISHED"); }

        public void DrawEnter()
        {
            drawAt = Time.time;
            thrown = 0;
            // Read at the draw, so a phase change in mid-move does not change this wind-up's
            // timing.
            fast = k.Phase >= fastFrom.Value;
            k.Began(owner.Name);
            k.FaceHero();
            // He turns to the hero first, so side records the new facing.
            side = FacesRight() ? 1 : -1;
            // Horizontal velocity is zeroed but vertical is kept, so he stops sliding without
            // hanging in the air.
            if (k.Body != null) k.Body.linearVelocity = new Vector2(0, k.Body.linearVelocity.y);
            // Any whine still sounding from an earlier draw (such as a cross-up repeat) is stopped
            // before the new one starts.
            whine?.Stop();
            whine = Sound.Start(Sound.Pick(WhineAmp, Whine), k.Self.transform.position, 1f, 1f, 0f);
            soulCharge.SteamEarly();
        }
        public void ChargeEnter()
        {
            t = 0;
            charged = false;
            if (!held) k.Play("Slash Antic");
            if (k.Body != null) k.Body.linearVelocity = new Vector2(0, k.Body.linearVelocity.y);
            // Charge and release times are passed in together, so SoulCharge knows both the ding
            // time and the sweep time.
            BeginCharge();
        }

        // through the charge the whine sounds; at ChargeSeconds the ding and a white
        // flash; ReleaseDelay later the sweep
        public void ChargeUpdate()
        {
            // t counts from ChargeEnter. With defaults, the ding falls at 0.45 s and FINISHED at
            // 0.45 + 0.2 = 0.65 s. In the fast form they fall at 0.3 s and 0.45 s.
            t += Time.deltaTime;
            TickCharge();
            // The charged flag makes the ding, flash and SoulCharge.Charge happen once, even
            // though t stays past the threshold for later frames.
            if (!charged && t >= ChargeSeconds())
            {
                charged = true;
                soulCharge.Charge();
                LabBridge.Note(k.Self, "sung blade: the ding (whine " + (whine?.Player != null ? "cut" : "already over") + ")");
                whine?.Stop();
                Sound.Play(Sound.Pick(DingAmp, Ding), k.Self.transform.position, 1f, 1f);
                flash?.flashWhiteQuick();
                LabBridge.Note(k.Self, "sung blade: charged");
            }
            // Only after the ding; both times come from the same fast flag, so the sweep always
            // follows the ding by ReleaseSeconds.
            if (charged && t >= ChargeSeconds() + ReleaseSeconds())
            {
                k.Fsm.SendEvent("FINISHED");
            }
        }

        /// <summary>
        /// Exit runs however the state is left, so the whine and the charge effects end even when
        /// the sweep never comes.
        /// </summary>
        public void ChargeExit()
        {
            whine?.Stop();
            soulCharge.Release();
        }

        // the sweep: his close slash's damage, the cut thrown, the swing and cast
        // sounds (and the release burst if asked for), a small shake
        public void SlashEnter()
        {
            k.Anim?.Resume();
            var bladeDamage = blade != null ? blade.GetComponent<DamageHero>() : null;
            // The shared slash collider's damage is set at each sweep, overriding whatever another
            // move left there.
            if (bladeDamage != null) bladeDamage.damageDealt = damage.Value;
            ThrowCut();
            Vector3 at = k.Self.transform.position;
            Sound.Play(Sound.Pick(SwingPick), at, 1f, 1f);
            Sound.Play(World.Borrow.Get<AudioClip>(ProjectileCast), at, 1f, 1f);
            if (releaseBurst.Value) Sound.Play(Sound.Loaded(ReleaseBurst), at, 1f, 1f);
            Shake.Do(GlobalSettings.Camera.SmallShake, k.Self);
        }
        public void RecoverEnter() { recoverT = 0; }
        /// <summary>
        /// recoverT is reset on entry, so each recovery lasts RecoverSeconds from its own start (0.45
        /// s by default).
        /// </summary>
        public void RecoverUpdate() { recoverT += Time.deltaTime; if (recoverT >= recover.Value) k.Fsm.SendEvent("FINISHED"); }

        // Hornet behind him within reach → he turns into another slash at once,
        // once a string — else his move ends
        public void CheckCrossUp()
        {
            float dx = k.DX;
            // A 0.3 u dead zone: a hero standing almost on top of him never counts as behind. A
            // negative DX counts as behind when he faces right, and a positive one when he faces
            // left.
            bool behind = FacesRight() ? dx < -0.3f : dx > 0.3f;
            // Before the fast phase, the repeat is checked as a Reach Slash. From the fast phase
            // on, it is this move, which by then is his slash.
            string redo = FastNow(k) ? owner.Name : "Reach Slash";
            if (crossUp.Value && behind
                && Mathf.Abs(dx) <= crossUpReach.Value && k.Allows(redo, 2) && k.CrossUps == 0)
            {
                // The answer fires only while k.CrossUps is 0 and raises it, so a second crossing
                // in the same string ends the move instead.
                k.CrossUps++;
                LabBridge.Note(k.Self, $"sung blade: she crossed him ({dx:0.0} u behind): he turns into another slash");
                k.Fsm.SendEvent("CROSSUP");
            }
            else k.Fsm.SendEvent("FINISHED");
        }

        /// <summary>
        /// Stops the sound and charge effects, resumes any paused animation and turns his close
        /// hitbox off. Cuts already flying keep going.
        /// </summary>
        public void Interrupted()
        {
            whine?.Stop();
            soulCharge.Stop();
            k.Anim?.Resume();
            if (blade != null) blade.SetActive(false);
        }
        /// <summary>
        /// Turns every pooled cut off at once, skipping any entry whose object has been destroyed.
        /// </summary>
        public void Died()
        {
            whine?.Stop();
            soulCharge.Stop();
            foreach (SungCut c in cuts) if (c != null) c.Off();
        }

        // Offers (Hub): from its phase on, in camera, and the cuts built.
        public bool CutReady(Kit kit) => enabled.Value && kit.Phase >= fromPhase.Value && kit.OnCamera(4) && cuts.Count > 0;
        /// <summary>
        /// The same tests as CutReady but against FastFromPhase. These decide whether every slash
        /// he picks becomes this move.
        /// </summary>
        public bool FastReady(Kit kit) => enabled.Value && kit.Phase >= fastFrom.Value && kit.OnCamera(4) && cuts.Count > 0;
    }

    // The flying cut: it flies at a fixed speed until its leading edge meets the
    // arena's edge (or 1.6 s pass), then stops hurting and fades out in 0.15 s.
    sealed class SungCut : MonoBehaviour
    {
        public SpriteRenderer[] Frames = Array.Empty<SpriteRenderer>();
        public SpriteRenderer? Glow;
        public Color GlowTint = new Color(0.8f, 0.9f, 1f, 0.55f);
        /// <summary>
        /// side, left and right are set by Fly. t counts flight time and drives both the 1.6 s cap
        /// and the glow's beat.
        /// </summary>
        float side, left, right, t;
        /// <summary>
        /// Negative while flying and hurting. From 0 it counts fade time up to 0.15 s.
        /// </summary>
        float fade = -1;
        public Rigidbody2D? Body;
        public GameObject? Hit;
        public Spray? Trail;
        public Action<Vector3>? Burst;

        /// <summary>
        /// True only while the cut is active and not yet fading.
        /// </summary>
        public bool Live => gameObject.activeSelf && fade < 0;

        public void Fly(Vector3 at, Vector3 scale, float dir, float speed, float leftEdge, float rightEdge)
        {
            side = dir;
            left = leftEdge;
            right = rightEdge;
            t = 0;
            fade = -1;
            transform.position = at;
            // A negative x scale, copied from him facing right, mirrors the drawings and the
            // collider outline the same way he is mirrored.
            transform.localScale = scale;
            gameObject.SetActive(true);
            Show(1);
            if (Hit != null) Hit.SetActive(true);
            if (Body != null)
            {
                // The rigidbody's position is set as well as the transform's, so physics starts
                // the cut at the new place instead of its old one.
                Body.position = at;
                Body.linearVelocity = new Vector2(dir * speed, 0);
            }
            // The trail is turned to the flight direction before it starts emitting.
            if (Trail != null) { Trail.Face(dir); Trail.Emitting = true; }
        }
        /// <summary>
        /// Shows only Frames[0] and sets every frame's alpha. The glow follows the same sprite with
        /// its tint alpha scaled by alpha and the beat.
        /// </summary>
        void Show(float alpha)
        {
            for (int i = 0; i < Frames.Length; i++)
            {
                Frames[i].enabled = i == 0;
                Frames[i].color = new Color(1, 1, 1, alpha);
            }
            if (Glow != null)
            {
                if (Frames.Length > 0) Glow.sprite = Frames[0].sprite;
                // the glow beats while the cut flies
                float beat = 0.75f + 0.25f * Mathf.Abs(Mathf.Sin(t * Mathf.PI * 7.5f));
                // The beat is 0.75 + 0.25·|sin(7.5πt)|, so the glow's alpha swings between 75% and
                // 100% of GlowTint.a with a period of 1/7.5 ≈ 0.13 s.
                Glow.color = new Color(GlowTint.r, GlowTint.g, GlowTint.b,
                    GlowTint.a * alpha * beat);
            }
        }
        /// <summary>
        /// Deactivating the object stops its Update and hides it until the next Fly.
        /// </summary>
        public void Off()
        {
            if (Trail != null) Trail.Emitting = false;
            gameObject.SetActive(false);
        }

        void Update()
        {
            t += Time.deltaTime;
            if (fade < 0)
            {
                Show(1);
                // The cut's leading edge is its position plus TrailTip in the flight direction.
                // Flying right from x = 10, the tip reaches a right edge at 20 when x = 10.85.
                float tip = transform.position.x + side * TrailTip;
                bool edge = side > 0 ? tip >= right : tip <= left;
                // The cap bounds the flight even if the edge test never passes. At the default 28
                // u/s, it allows 44.8 u of travel.
                bool cap = t >= 1.6f;
                if (!(edge || cap))
                {
                    return;
                }
                // Fading starts on the same frame the cut stops, so the hitbox, motion and trail
                // end together.
                fade = 0;
                if (Hit != null) Hit.SetActive(false);
                if (Body != null) Body.linearVelocity = Vector2.zero;
                if (Trail != null) Trail.Emitting = false;
                // The burst plays only when the cut reached the edge, not when it timed out. It is
                // placed on the wall line, 0.3 u below the cut and 0.1 u toward the camera.
                if (edge) Burst?.Invoke(new Vector3(side > 0 ? right : left,
                    transform.position.y - 0.3f, transform.position.z - 0.1f));
                return;
            }
            fade += Time.deltaTime;
            // Alpha falls linearly: halfway at 0.075 s, 0 at 0.15 s, when the cut turns itself
            // off.
            Show(Mathf.Clamp01(1 - fade / 0.15f));
            if (fade >= 0.15f) Off();
        }
    }
}
