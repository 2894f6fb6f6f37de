/*
 * Builds a soul-coloured copy of a borrowed wisp fireball and runs each thrown copy through its
 * life. Bind declares the config entries and asks Borrow for the fireball, the silkfly and the
 * sound clips. Build resets the shared state, bakes inactive templates from what was borrowed and
 * hooks EndAll to the Kit's death event. Throw clones the template, chooses a body and launches
 * it. Edit, when given a copy's Control FSM, routes its attack requests through the static
 * nextTurn gate and retunes its sounds, chase and hover. A Look on each shot follows the FSM's
 * active state to play recipes, ring its loop, animate the moth and end the shot.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Silksong.FsmUtil;
using ThirdAcolyte.Core;
using ThirdAcolyte.Lab;
using ThirdAcolyte.World;
using UnityEngine;
using Object = UnityEngine.Object;
using Player = ThirdAcolyte.Core.Recipe.Player;

namespace ThirdAcolyte.Boss;

/// <summary>
/// A wisp she throws, built on the game's own Wisp Fireball: its fire recoloured to soul,
/// its sounds swapped for the memory orb's, its hover and chase retuned, and its burst's
/// damage circle widened. It may wear the disc, the disc with a rim, the butterfly drawing,
/// or a silk moth.
/// </summary>
internal sealed class SoulWisp : Part
{
    /// <summary>
    /// Name given to every thrown copy; the burst children carry BurstName, set in MakeTemplate.
    /// </summary>
    public const string CopyName = "Soul Wisp";
    public const string BurstName = "Soul Wisp Burst";

    /// <summary>
    /// Key for Borrow.Ask in Bind and Borrow.Get in MakeTemplate; both use the same name, so a
    /// change has to stay in step.
    /// </summary>
    private const string Prefab = "Wisp Fireball";
    private const string PrefabFile = "localpoolprefabs_assets_areawisp";

    /// <summary>
    /// Prefixes of the audio bundles handed to Borrow.Ask with each clip name; only the memory and
    /// shared ones are used here.
    /// </summary>
    private const string Swamp = "sfxstatic_assets_areaswamp_";
    private const string Memory = "sfxstatic_assets_areamemory_";
    private const string Shared = "sfxstatic_assets_shared_";
    private const string BornClip = "memory_orb_main_appear";
    private const string DartClip = "hero_fireball";
    private const string BurstClip = "Shaman_Bind_cancel_burst";
    private const string FizzleClip = "memory_orb_dissipate";
    private const string LoopClip = "memory_orb_idle";

    /// <summary>
    /// Read each time a value is needed rather than cached, so an edited config reaches the next
    /// template, throw, Edit call or frame.
    /// </summary>
    private static ConfigEntry<int> masks;
    private static ConfigEntry<int> maxAlive;
    /// <summary>
    /// Seconds added to nextTurn when a dart is approved; negative values are treated as 0 in the
    /// turn-keeper.
    /// </summary>
    private static ConfigEntry<float> turnGap;

    /// <summary>The wisps thrown and not yet ended.</summary>
    private static readonly List<Look> live = new List<Look>();

    /// <summary>The turn-keeper: no dart is approved before this time.</summary>
    private static float nextTurn;
    /// <summary>
    /// Throw angles in degrees and the launch speed in units per second, read by Throw when a shot
    /// is launched.
    /// </summary>
    private static ConfigEntry<float> throwMin;
    private static ConfigEntry<float> throwMax;
    private static ConfigEntry<float> throwSpeed;
    private static ConfigEntry<float> chaseForce;
    private static ConfigEntry<float> chaseMax;
    private static ConfigEntry<float> loopGain;
    /// <summary>
    /// Read at each Throw and by the Moth property, so Edit and Look branch on the value current at
    /// that moment.
    /// </summary>
    private static ConfigEntry<WispBody> body;
    private static ConfigEntry<bool> heartUnder;
    private static ConfigEntry<float> drawingAlpha;
    /// <summary>
    /// True once Build has made a template, which needs the borrowed Wisp Fireball.
    /// </summary>
    public static bool Loaded => template != null;
    public static int Alive
    {
        get
        {
            // Prunes destroyed shots (Unity null) and ended ones before counting, so the count
            // covers only wisps still flying.
            live.RemoveAll(l => l == null || l.Done);
            return live.Count;
        }
    }
    public override string Name => CopyName;

    private static GameObject template;
    /// <summary>
    /// Hall bounds read by Look.KeepInHall. Until Build sets them, the defaults are so wide that no
    /// clamp ever happens; there is no lower bound at all.
    /// </summary>
    private static float hallLeft = float.MinValue, hallRight = float.MaxValue, hallTop = float.MaxValue;

    public override void Bind(ConfigFile config)
    {
        // Every DamageHero on the template gets this as damageDealt; values under 1 are raised to
        // 1 in MakeTemplate.
        masks = config.Bind(
            "Projectile: Soul Wisp", "Masks", 2,
            "Masks its body and its burst take (Team Cherry's wisp deals 2: its fire forced it).");
        // Still read by CanThrow as the cap on live wisps, with anything under 1 treated as 1.
        maxAlive = config.Bind(
            "Projectile: Soul Wisp", "MaxAlive", 2,
            "No longer holds the Wing Evade back: it throws a wisp every time (the owner, " +
            "2026-10-19: \"remove any checks for 'if wisp is already out'\"). Kept for reading.");
        turnGap = config.Bind(
            "Projectile: Soul Wisp", "TurnGap", 1.0f,
            "After one wisp starts its dart, the others are refused this long (s; the " +
            "Thicket's turn-keeper: 1). 0: all at once.");
        throwMin = config.Bind(
            "Projectile: Soul Wisp", "ThrowAngleMin", 60f,
            "It leaves its birth thrown between these angles (degrees, 90 straight up; the " +
            "wisp bugs' cast: 60-120).");
        throwMax = config.Bind(
            "Projectile: Soul Wisp", "ThrowAngleMax", 120f,
            "See ThrowAngleMin.");
        throwSpeed = config.Bind(
            "Projectile: Soul Wisp", "ThrowSpeed", 6f,
            "How fast it is thrown out of its birth (u/s; the wisp bugs: 6).");
        chaseForce = config.Bind(
            "Projectile: Soul Wisp", "ChaseForce", 38f,
            "How hard it turns onto her in its dart (u/s²; Team Cherry's 32, Hornet's lantern " +
            "45). It never brakes: the lever for a gentler wisp.");
        // The hover ranges are written into the Fly Start state's RandomFloat actions by Edit; a
        // max below its min is raised to the min there.
        hoverNear = config.Bind(
            "Projectile: Soul Wisp", "HoverDistanceMin", 5.5f,
            "Between darts it hovers this far from her at the least (u; Team Cherry's wisp 8-10, " +
            "which left it off screen beside her).");
        hoverFar = config.Bind(
            "Projectile: Soul Wisp", "HoverDistanceMax", 7f,
            "…and this far at the most (u).");
        hoverLow = config.Bind(
            "Projectile: Soul Wisp", "HoverHeightMin", 3f,
            "Its hover's height above her, the least (u; Team Cherry's 4-6).");
        hoverHigh = config.Bind(
            "Projectile: Soul Wisp", "HoverHeightMax", 5f,
            "…and the most (u).");
        hoverSpeed = config.Bind(
            "Projectile: Soul Wisp", "HoverSpeed", 12f,
            "How fast it keeps up with her while hovering (u/s; Team Cherry's 9).");
        hoverAccel = config.Bind(
            "Projectile: Soul Wisp", "HoverAcceleration", 0.6f,
            "How quickly it closes on its hover point (Team Cherry's 0.4).");
        chaseMax = config.Bind(
            "Projectile: Soul Wisp", "ChaseMax", 33f,
            "Its dart's top speed (u/s; Team Cherry's 33).");
        // Bounded to 0..2 by the config range; StartLoop and FadeLoop clamp it again before
        // splitting it across one or two players.
        loopGain = config.Bind(
            "Projectile: Soul Wisp", "LoopGain", 2f,
            new ConfigDescription(
                "How loud its loop is while it is out (the memory orb's ringing, in place of the " +
                "fire's crackle): 1, the clip at full volume; up to 2, a second player in step " +
                "adding the rest (+6 dB at 2: at full volume the ringing is 8 dB under the wisp's " +
                "fire loop). 0: silent.",
                new AcceptableValueRange<float>(0f, 2f)));
        // Silkfly falls back to Disc in Throw when the silkfly template could not be built.
        body = config.Bind(
            "Projectile: Soul Wisp", "Body", WispBody.Silkfly,
            "What it looks like (its behaviour is the same): Disc (a disc of soul), Outline " +
            "(the disc with a soft ring of cool soul), Butterfly (the Thicket's own wisp " +
            "drawing, a butterfly of flame, recoloured to soul), Silkfly (the Mist's silk " +
            "moth carrying it). Takes effect on the next throw.");
        heartUnder = config.Bind(
            "Projectile: Soul Wisp", "HeartUnder", false,
            "Butterfly and Silkfly: a small heart of soul under the drawing (his soul in it; " +
            "on the workbench it made the silkfly a glob again).");
        drawingAlpha = config.Bind(
            "Projectile: Soul Wisp", "DrawingAlpha", 0.7f,
            new ConfigDescription(
                "Butterfly: how solid its recoloured drawing is over the heart (1: as drawn; " +
                "less softens its tips).",
                new AcceptableValueRange<float>(0.2f, 1f)));
        // Applied once, in MakeTemplate, as a multiplier on the burst colliders; at 1.5 a circle
        // of radius 1.8 becomes 2.7. Later edits need a new Build.
        blastScale = config.Bind(
            "Projectile: Soul Wisp", "BlastScale", 1.5f,
            new ConfigDescription(
                "How much bigger its burst's damage circle is than Team Cherry's wisp's (r 1.8 u; " +
                "the owner, round 5: \"when it crashes the area of effect should be bigger\"). 1.5: " +
                "r 2.7 u. Its drawn burst (recipe soulwisp.blast) is sized for 1.5.",
                new AcceptableValueRange<float>(1f, 2.5f)));
        // Asks come before Build's Gets; the silkfly request also names its animation bundle.
        Borrow.Ask<GameObject>(Silkfly, SilkflyFile, SilkflyAnims);
        Borrow.Ask<GameObject>(Prefab, PrefabFile);
        Borrow.Ask<AudioClip>(BornClip, Memory);
        Borrow.Ask<AudioClip>(DartClip, "herosfxstatic_assets_all");
        Borrow.Ask<AudioClip>(BurstClip, Shared);
        Borrow.Ask<AudioClip>(FizzleClip, Memory);
        Borrow.Ask<AudioClip>(LoopClip, Memory);
        // The silkfly's wind-up sound, played as it folds its wings.
        Borrow.Ask<AudioClip>(MothAnticClip, Cradle);
        // The silkfly's own burst when it crashes.
        Borrow.Ask<AudioClip>(MothCrashClip, Shared);
    }
    /// <summary>
    /// The silkfly's wind-up, dart and crash clips. The dart clip name is also the clip the
    /// fireball's Control FSM already plays, which Edit matches on.
    /// </summary>
    private const string MothAnticClip = "silk_threads_tighten";
    private const string Cradle = "sfxstatic_assets_areacradle_";
    private const string MothDartClip = "wisp_fireball_shoot";
    private const string MothCrashClip = "Flower_queen_pollen_explode";

    private const string Silkfly = "Silkfly Buddy";
    private const string SilkflyFile = "localpoolprefabs_assets_areadustmaze";
    private const string SilkflyAnims = "animations_assets_silkshared";
    /// <summary>
    /// Built by MakeSilkfly; null when the silkfly was not borrowed, which turns Silkfly picks into
    /// Disc.
    /// </summary>
    private static GameObject silkflyTemplate;

    /// <summary>
    /// Moth scale at hover and at full dart, and the frame rates for the beat, the dart's quicker
    /// beat and the fold.
    /// </summary>
    private const float MothScale = 1.9f, MothDartScale = 2.7f, BeatFps = 14f, DartFps = 28f, FoldFps = 12f;
    /// <summary>
    /// Sprite names, looked up in mothSprites. Beat loops; Fold plays once and then Folded loops
    /// for as long as the wings stay folded.
    /// </summary>
    private static readonly string[] Beat = { "Silk_fly0001", "Silk_fly0000", "Silk_fly0002", "Silk_fly0000" };
    private static readonly string[] Fold = { "Silk_fly_scared0000", "Silk_fly_scared0001", "Silk_fly_scared0002" };
    private static readonly string[] Folded = { "Silk_fly_scared0001", "Silk_fly_scared0002" };

    /// <summary>
    /// What it looks like, beside its behaviour: the disc, the disc with its rim lit while it
    /// hovers and winds up, the butterfly drawing, or the silk moth. Read when a throw is made.
    /// </summary>
    internal enum WispBody { Disc, Outline, Butterfly, Silkfly }

    /// <summary>The silkfly's own drawings under their names, for its beat and its fold.</summary>
    private static readonly Dictionary<string, Sprite> mothSprites = new();
    /// <summary>
    /// Tint for the Butterfly's Recolour, and the moth colour whose alpha the fades scale down.
    /// </summary>
    private static readonly Color Ink = new(0.82f, 0.90f, 1f, 1f);
    private static readonly Color MothColour = new(0.88f, 0.94f, 1f, 0.95f);

    /// <summary>
    /// Sorting layer and order of the boss's renderer, read in Build; the moth draws 3 or 4 above
    /// this order.
    /// </summary>
    private static int bodyLayer, bodyOrder;
    /// <summary>
    /// The template's AudioSource, with its clip cleared; StartLoop copies its mixer group, spatial
    /// and rolloff settings onto each loop player.
    /// </summary>
    private static AudioSource loopSettings;

    private static bool Moth => body.Value == WispBody.Silkfly && silkflyTemplate != null;

    public override void Build(Kit k)
    {
        // Clears wisps left from before and opens the turn-keeper at once, since any Time.time is
        // at least 0.
        live.Clear();
        nextTurn = 0f;
        // Keeps the hover one unit inside each arena wall and no higher than 10.5 units above the
        // floor.
        hallLeft = k.Arena.Left + 1f;
        hallRight = k.Arena.Right - 1f;
        hallTop = k.Arena.Floor + 10.5f;
        Renderer self = k.Self.GetComponent<Renderer>();
        if (self != null)
        {
            bodyLayer = self.sortingLayerID;
            bodyOrder = self.sortingOrder;
        }
        // Templates are rebuilt each time Build runs, and the moth sprites are read only when the
        // silkfly exists, because they come from its loaded animations.
        template = MakeTemplate();
        silkflyTemplate = MakeSilkfly();
        if (silkflyTemplate != null) ReadMothSprites();
        // One log line reporting which borrowed pieces and recipes resolved, so a missing one
        // shows up here rather than as a silent fallback.
        ThirdAcolytePlugin.Log.LogInfo(string.Format(
            "soul wisp: {0}; sounds born {1}, dart {2}, burst {3}, fizzle {4}, loop {5}, the butterfly's draw-back {6}, dart {7}, crash {8}; recipes {9}; body {10}, silkfly {11}",
            template != null ? "ready" : "MISSING (the Thicket's Wisp Fireball was not borrowed)",
            Has(BornClip), Has(DartClip), Has(BurstClip), Has(FizzleClip), Has(LoopClip),
            Has(MothAnticClip), Has(MothDartClip), Has(MothCrashClip),
            Recipe.Has("soulwisp.disc") && Recipe.Has("soulwisp.blast") ? "ready" : "MISSING",
            body.Value,
            silkflyTemplate != null ? "ready" : "MISSING"));
        // On the Kit's death event, every wisp still out is told to end.
        k.Health.OnDeath += EndAll;
    }

    /// <summary>
    /// Reports whether a clip resolves by name, for the log line in Build.
    /// </summary>
    private static string Has(string clip) => Clip(clip) != null ? "yes" : "no";

    /// <summary>
    /// Every clip this file plays goes through Sound.Pick by name.
    /// </summary>
    private static AudioClip Clip(string name) => Sound.Pick(name, null);

    /// <summary>
    /// Prunes like Alive, then allows a throw only when the template exists and fewer than max(1,
    /// MaxAlive) wisps are out.
    /// </summary>
    public static bool CanThrow()
    {
        live.RemoveAll(l => l == null || l.Done);
        return template != null && live.Count < Mathf.Max(1, maxAlive.Value);
    }

    /// <summary>
    /// One wisp leaving her: thrown out at an angle between ThrowAngleMin and ThrowAngleMax,
    /// at ThrowSpeed.
    /// </summary>
    public static GameObject Throw(Vector3 at)
    {
        // Without a template no shot is made; callers get null.
        if (!template) return null;
        // The template sits inside an inactive holder, so the clone has to be switched on
        // explicitly.
        GameObject shot = Object.Instantiate(template, at, Quaternion.identity);
        shot.name = CopyName;
        shot.SetActive(true);
        // Its body, one of four; the silkfly falls back to the disc when it was not borrowed.
        WispBody pick = body.Value == WispBody.Silkfly && silkflyTemplate == null
            ? WispBody.Disc : body.Value;
        tk2dSprite sprite = shot.GetComponent<tk2dSprite>();
        if (sprite != null)
        {
            // The fireball's own sprite is hidden (alpha 0) for every body except Butterfly, which
            // shows it at DrawingAlpha, desaturated and tinted Ink.
            sprite.color = new Color(1f, 1f, 1f, pick == WispBody.Butterfly ? drawingAlpha.Value : 0f);
            if (pick == WispBody.Butterfly)
            {
                Recolour tint = shot.AddComponent<Recolour>();
                tint.Desaturation = 1f;
                tint.Colour = Ink;
            }
        }
        // If several FSMs are named Control, the last one found is used; a shot with none is
        // destroyed and null is returned.
        PlayMakerFSM fsm = null;
        foreach (PlayMakerFSM f in shot.GetComponents<PlayMakerFSM>())
            if (f.FsmName == "Control") fsm = f;
        if (!fsm) { Object.Destroy(shot); return null; }
        // The same bool that Edit sets on the FSM, set here on each copy too.
        fsm.FsmVariables.GetFsmBool("Flame In").Value = true;
        // The Look carries the chosen body and the heart flag, so later config changes do not
        // alter a wisp already in the air.
        var look = shot.AddComponent<Look>();
        look.Fsm = fsm;
        look.Body = pick;
        look.Heart = heartUnder.Value;
        if (pick == WispBody.Silkfly && silkflyTemplate != null)
        {
            look.Moth = Object.Instantiate(silkflyTemplate, at, Quaternion.identity);
            look.Moth.name = "Soul Wisp Silkfly";
            look.Moth.SetActive(true);
            // Behaviour goes, the drawings stay.
            foreach (Behaviour b in look.Moth.GetComponentsInChildren<Behaviour>(true))
                if (!(b is Animator)) b.enabled = false;
            SpriteRenderer still = look.Moth.GetComponent<SpriteRenderer>();
            if (still != null)
            {
                still.enabled = true;
                var rider = look.Moth.AddComponent<Recolour>();
                rider.Colour = MothColour;
                look.MothDrawing = still;
                // When every wanted sprite was found, Look sets the frames by hand and the
                // Animator is switched off so it cannot overwrite them.
                if (mothSprites.Count > 0)
                {
                    Animator idle = look.Moth.GetComponentInChildren<Animator>();
                    if (idle != null) idle.enabled = false;
                }
            }
            // The moth's separate scared sprite is hidden; the fold frames are drawn on the main
            // drawing instead.
            Transform scared = look.Moth.transform.Find("Scared Sprite");
            if (scared != null)
                foreach (Renderer r in scared.GetComponents<Renderer>()) r.enabled = false;
            // On top of the shot, with the drawing last.
            foreach (Renderer r in look.Moth.GetComponentsInChildren<Renderer>(true))
            {
                r.sortingLayerID = bodyLayer;
                // Every moth renderer sits on the boss's layer, 3 above its order, and the main
                // drawing is 4 above, so it tops the rest.
                r.sortingOrder = bodyOrder + (r == look.MothDrawing ? 4 : 3);
            }
        }
        // Added before launch, so CanThrow and Alive count it at once.
        live.Add(look);
        // The angle runs counter-clockwise from +x. At 60° and speed 6 the velocity is (3, 5.2);
        // at 120° it is (-3, 5.2).
        float angle = Random.Range(throwMin.Value, throwMax.Value) * Mathf.Deg2Rad;
        var rb = shot.GetComponent<Rigidbody2D>();
        if (rb) rb.linearVelocity = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * throwSpeed.Value;
        LabBridge.Note(shot, $"soul wisp: thrown at {at.x:0.0},{at.y:0.0}");
        return shot;
    }

    /// <summary>
    /// Collects the silkfly's loaded drawings by name. When any wanted frame is missing,
    /// none are kept and its Animator plays it instead.
    /// </summary>
    private static bool ReadMothSprites()
    {
        // Scans every loaded Sprite, keeping the first one found for each name that starts with
        // Silk_fly.
        mothSprites.Clear();
        foreach (Sprite s in Resources.FindObjectsOfTypeAll<Sprite>())
            if (s != null && s.name.StartsWith("Silk_fly") && !mothSprites.ContainsKey(s.name))
                mothSprites[s.name] = s;
        // Counts each wanted entry, repeats included. Beat, Fold and Folded make 9 entries, so a
        // missing Silk_fly0000 costs 2.
        int found = 0, wanted = 0;
        foreach (string[] set in new[] { Beat, Fold, Folded })
            foreach (string name in set)
            {
                wanted++;
                if (mothSprites.ContainsKey(name)) found++;
            }
        ThirdAcolytePlugin.Log.LogInfo(string.Format(
            "soul wisp: the silkfly's drawings found: {0} ({1} of {2} wanted{3})",
            string.Join(", ", mothSprites.Keys), found, wanted,
            found < wanted ? "; its Animator plays it" : ""));
        // All or nothing: a partial set is dropped, so Drawing and Trail fall silent and Anim
        // hands the moth to its Animator.
        if (found < wanted) mothSprites.Clear();
        return found == wanted;
    }

    /// <summary>Ends every wisp still out.</summary>
    public static void EndAll()
    {
        // Sends the event only to wisps that are not Done and still have an FSM; what follows
        // depends on which states that FSM moves into, which Look follows.
        foreach (Look l in live)
            if (l != null && !l.Done && l.Fsm != null)
                l.Fsm.SendEvent("WISPS END");
    }

    /// <summary>
    /// The inactive template: the Wisp Fireball's own particles and sprites off, its loop's
    /// clip cleared (its settings kept for ours), its damage set to Masks and its burst's
    /// colliders widened by BlastScale.
    /// </summary>
    private static GameObject MakeTemplate()
    {
        GameObject source = Borrow.Get<GameObject>(Prefab);
        if (source == null) return null;
        // Instantiating under an inactive holder leaves the copy inactive in the hierarchy, so it
        // never runs and serves only as something to clone.
        var holder = new GameObject("Soul Wisp Template Holder");
        holder.SetActive(false);
        GameObject copy = Object.Instantiate(source, holder.transform);
        copy.name = "Soul Wisp Template";
        // The fire's particles stop both emitting and drawing; the soul look comes from recipes
        // played by Look.
        foreach (ParticleSystem ps in copy.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = false;
            ParticleSystemRenderer pr = ps.GetComponent<ParticleSystemRenderer>();
            if (pr != null) pr.enabled = false;
        }
        foreach (SpriteRenderer sr in copy.GetComponentsInChildren<SpriteRenderer>(true))
            sr.enabled = false;
        AudioSource voice = copy.GetComponent<AudioSource>();
        if (voice != null)
        {
            // The fire loop's clip is cleared so the copy makes no sound of its own; StartLoop
            // adds the ringing loop instead.
            voice.clip = null;
            loopSettings = voice;
        }
        // Never shrinks: a BlastScale below 1 still gives a factor of 1.
        float grow = Mathf.Max(1f, blastScale.Value);
        foreach (DamageHero hit in copy.GetComponentsInChildren<DamageHero>(true))
        {
            // Damage flags are reset to their default for every hit area, the body's included.
            hit.damagePropertyFlags = default;
            hit.damageDealt = Mathf.Max(1, masks.Value);
            // The DamageHero on the root is the wisp's body; it keeps its size, and only child hit
            // areas are treated as the burst.
            if (hit.gameObject == copy) continue;
            hit.gameObject.name = BurstName;
            foreach (Collider2D c in hit.GetComponents<Collider2D>())
            {
                // Each collider shape is scaled about its object's origin, and the offset is
                // scaled as well, so a box of 2×2 with offset (0, 0.5) becomes 3×3 at (0, 0.75) at
                // a factor of 1.5.
                if (c is CircleCollider2D circle) circle.radius *= grow;
                else if (c is BoxCollider2D box) box.size *= grow;
                else if (c is PolygonCollider2D poly)
                {
                    for (int p = 0; p < poly.pathCount; p++)
                    {
                        Vector2[] path = poly.GetPath(p);
                        for (int i = 0; i < path.Length; i++) path[i] *= grow;
                        poly.SetPath(p, path);
                    }
                }
                c.offset *= grow;
            }
            // Only burst objects with a circle collider get the growing hit circle.
            if (hit.GetComponent<CircleCollider2D>() != null)
                hit.gameObject.AddComponent<BlastGrow>();
        }
        return copy;
    }

    /// <summary>The inactive silkfly: no bodies, its colliders off.</summary>
    private static GameObject MakeSilkfly()
    {
        GameObject source = Borrow.Get<GameObject>(Silkfly);
        if (source == null) return null;
        // Made under an inactive holder, like the wisp template. Its rigidbodies are removed and
        // its colliders switched off, so the moth clone is only a drawing moved by Look.
        var holder = new GameObject("Soul Wisp Silkfly Holder");
        holder.SetActive(false);
        GameObject copy = Object.Instantiate(source, holder.transform);
        copy.name = "Soul Wisp Silkfly Template";
        foreach (Rigidbody2D rb in copy.GetComponentsInChildren<Rigidbody2D>(true))
            Object.Destroy(rb);
        foreach (Collider2D c in copy.GetComponentsInChildren<Collider2D>(true))
            c.enabled = false;
        return copy;
    }

    /// <summary>
    /// Retunes a wisp's Control FSM: its attack request answered by our turn-keeper, its
    /// sounds swapped, its chase and hover set from the config.
    /// </summary>
    internal static void Edit(PlayMakerFSM f)
    {
        // Returns early when the state is missing or already holds an action of the type added
        // below, so calling Edit twice on one FSM adds no second gate.
        FsmState request = f.GetState("Request Attack");
        if (request == null || request.GetFirstActionOfType<Do>() != null) return;
        f.FsmVariables.GetFsmBool("Flame In").Value = true;
        // The state's own event senders are disabled, leaving the added action as the only thing
        // that answers APPROVED or DENIED.
        foreach (SendEventByName send in request.GetActionsOfType<SendEventByName>())
            send.Enabled = false;
        foreach (SendEvent send in request.GetActionsOfType<SendEvent>())
            send.Enabled = false;
        request.AddAction(new Do
        {
            What = "soul wisp: asks the turn-keeper (ours): approved if no wisp has started a dart within TurnGap, else denied",
            Enter = () =>
            {
                // Acts only while the FSM is still in Request Attack, so a late call cannot push a
                // state that has already moved on.
                if (f.ActiveStateName != "Request Attack") return;
                // nextTurn is static, so every wisp shares one gate. With TurnGap 1, approving at
                // time 10 sets nextTurn to 11, and a second wisp asking at 10.5 is denied.
                if (Time.time >= nextTurn)
                {
                    nextTurn = Time.time + Mathf.Max(0f, turnGap.Value);
                    f.SendEvent("APPROVED");
                    return;
                }
                f.SendEvent("DENIED");
            },
        });

        foreach (FsmState state in f.FsmStates)
        {
            foreach (PlayAudioEvent play in state.GetActionsOfType<PlayAudioEvent>())
            {
                // Existing PlayAudioEvent actions are matched by their current clip's name, and an
                // empty name for no clip matches nothing.
                string was = (play.audioClip?.Value as AudioClip)?.name ?? "";
                // With the silkfly body, the fireball's sound in Dissipate is silenced; Look plays
                // the fizzle clip itself for the moth.
                if (Moth && was == "farmer_wisp_generate_fireball" && state.Name == "Dissipate")
                {
                    play.Enabled = false;
                    continue;
                }
                (string clip, float pitchMin, float pitchMax, float volume) swap = was switch
                {
                    "farmer_wisp_generate_fireball" when state.Name == "Dissipate" => (FizzleClip, 0.95f, 1.05f, 0.8f),
                    "farmer_wisp_generate_fireball" => (BornClip, 1.05f, 1.15f, 0.8f),
                    MothDartClip when Moth => (MothDartClip, 0.95f, 1.05f, 1f),
                    MothDartClip => (DartClip, 0.95f, 1.08f, 0.85f),
                    "wisp_fireball_explode" when Moth => (MothCrashClip, 1.05f, 1.15f, 0.75f),
                    "wisp_fireball_explode" => (BurstClip, 0.9f, 1f, 0.85f),
                    _ => (null, 0f, 0f, 0f),
                };
                if (swap.clip == null)
                {
                    // Unmatched clips keep playing, except those with steam in their name, which
                    // are muted.
                    if (was.Contains("steam")) play.Enabled = false;
                    continue;
                }
                // When the replacement is the same name as the current clip (the silkfly keeping
                // its dart sound), the existing clip is reused rather than looked up again.
                AudioClip clip = swap.clip == was ? play.audioClip?.Value as AudioClip : Clip(swap.clip);
                if (clip == null)
                {
                    // A replacement that cannot be found is muted rather than left on the fire's
                    // sound.
                    play.Enabled = false;
                    continue;
                }
                play.audioClip = new FsmObject { Value = clip };
                play.pitchMin = swap.pitchMin;
                play.pitchMax = swap.pitchMax;
                play.volume = swap.volume;
            }
        }

        FsmState fire = f.GetState("Fire");
        // A missing Fire state gives an empty list, so the loop simply does nothing.
        ChaseObjectWisp[] chases = fire?.GetActionsOfType<ChaseObjectWisp>() ?? new ChaseObjectWisp[0];
        foreach (ChaseObjectWisp chase in chases)
        {
            chase.accelerationForce = chaseForce.Value;
            chase.speedMax = chaseMax.Value;
        }

        FsmState flyStart = f.GetState("Fly Start");
        // The Fly Start rolls are told apart by the FSM variable they store into, Distance or
        // Height.
        RandomFloat[] rolls = flyStart?.GetActionsOfType<RandomFloat>() ?? new RandomFloat[0];
        foreach (RandomFloat roll in rolls)
        {
            string into = roll.storeResult?.Name;
            if (into == "Distance")
            {
                roll.min = hoverNear.Value;
                roll.max = Mathf.Max(hoverNear.Value, hoverFar.Value);
            }
            else if (into == "Height")
            {
                roll.min = hoverLow.Value;
                roll.max = Mathf.Max(hoverLow.Value, hoverHigh.Value);
            }
        }

        // The hover's top speed and acceleration are set in both hover states.
        foreach (string name in new[] { "Fly Start", "Follow Hero" })
        {
            FsmState state = f.GetState(name);
            DistanceFlyV2[] flies = state?.GetActionsOfType<DistanceFlyV2>() ?? new DistanceFlyV2[0];
            foreach (DistanceFlyV2 fly in flies)
            {
                fly.speedMax = hoverSpeed.Value;
                fly.acceleration = hoverAccel.Value;
            }
        }
    }

    /// <summary>A little silk fly trailing the silkfly, shrinking and fading as it drifts.</summary>
    internal sealed class LittleMoth : MonoBehaviour
    {
        public SpriteRenderer Drawing;
        public float Size = 0.8f, Phase, Life = 0.45f;
        public Vector2 Drift;
        private float t;
        private void LateUpdate()
        {
            t += Time.deltaTime;
            if (!Drawing || t >= Life) { Destroy(gameObject); return; }
            // k runs 0..1 over Life; the scale eases from Size to 70% of Size.
            float k = t / Life;
            transform.position += (Vector3)(Drift * Time.deltaTime);
            float s = Size * Mathf.Lerp(1f, 0.7f, k);
            transform.localScale = new Vector3(s, s, 1f);
            // Beats 1.3 times faster than the moth, offset by Phase so neighbouring sprites are
            // out of step.
            string frame = Beat[(int)((t + Phase) * BeatFps * 1.3f) % Beat.Length];
            if (mothSprites.TryGetValue(frame, out Sprite art)) Drawing.sprite = art;
            // Alpha fades in over the first tenth of its life, then falls to 0. With Life 0.45 and
            // t 0.045, k is 0.1 and alpha is 0.85 × 0.9 = 0.765.
            Drawing.color = new Color(MothColour.r, MothColour.g, MothColour.b,
                0.85f * Mathf.Clamp01(k / 0.1f) * (1f - k));
        }
    }

    /// <summary>The silkfly's leaving: swell and fade over a tenth of a second.</summary>
    internal sealed class Fade : MonoBehaviour
    {
        public SpriteRenderer Drawing;
        private float t;
        private Vector3 size;
        private void Start()
        {
            size = transform.localScale;
            var recolour = GetComponent<Recolour>();
            // The moth's Recolour is switched off so the colour set here is not overridden.
            if (recolour) recolour.enabled = false;
        }
        private void LateUpdate()
        {
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / 0.1f);
            transform.localScale = size * Mathf.Lerp(1f, 1.5f, k);
            if (Drawing) Drawing.color = new Color(MothColour.r, MothColour.g, MothColour.b,
                MothColour.a * (1f - k));
            if (k >= 1f) Destroy(gameObject);
        }
    }

    /// <summary>The burst's hit circle grows from under half its radius to full over 0.15 s.</summary>
    internal sealed class BlastGrow : MonoBehaviour
    {
        private CircleCollider2D circle;
        private float full, t;
        private void Awake()
        {
            circle = GetComponent<CircleCollider2D>();
            full = circle ? circle.radius : 0f;
        }
        /// <summary>
        /// Each time the burst object is enabled, the circle drops back to 45% of full.
        /// </summary>
        private void OnEnable()
        {
            t = 0f;
            if (circle) circle.radius = full * 0.45f;
        }
        private void Update()
        {
            if (!circle || t >= 0.15f) return;
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / 0.15f);
            // Eases out: at t 0.075 s, k is 0.5, the eased value 0.75, and the radius 0.8625 of
            // full.
            circle.radius = full * Mathf.Lerp(0.45f, 1f, 1f - (1f - k) * (1f - k));
        }
    }

    /// <summary>
    /// Start offsets into the loop clip in seconds, wrapped by its length; for a 4 s clip, 5.75
    /// becomes 1.75.
    /// </summary>
    private static readonly float[] LoopStarts = { 0.75f, 3.55f, 5.75f };

    /// <summary>A wisp's looks and sounds, following its Control FSM's states.</summary>
    [DefaultExecutionOrder(32000)]
    internal sealed class Look : MonoBehaviour
    {
        public PlayMakerFSM Fsm;
        /// <summary>
        /// Done is set on any ending and stops the state handling and the hall clamp; Throw
        /// overwrites Heart.
        /// </summary>
        public bool Done, Heart = true;
        public WispBody Body;
        public GameObject Moth;
        public SpriteRenderer MothDrawing;
        private string last = "";
        /// <summary>
        /// Recipe players in held last until the wisp ends; those in watching are hover-only and
        /// are released at the wind-up.
        /// </summary>
        private readonly List<Player> held = new List<Player>(), watching = new List<Player>();
        private bool darting;
        /// <summary>
        /// The age at which the dart began, used to grow the moth over 0.08 s.
        /// </summary>
        private float dartAt = -1f;
        private float age;
        private Rigidbody2D rb;
        private float trailT;
        private readonly List<AudioSource> loop = new();
        /// <summary>
        /// Below 0, no fade is under way; End sets it to 0, and FadeLoop then counts it up.
        /// </summary>
        private float loopFade = -1f;

        /// <summary>
        /// Its ringing loop: one or two players in step on the same clip, scheduled on one DSP
        /// time from one of the LoopStarts.
        /// </summary>
        private void StartLoop()
        {
            // Starts once per wisp; later hover states find the players already made.
            if (loop.Count > 0 || loopGain.Value <= 0f) return;
            AudioClip clip = Clip(LoopClip);
            if (!clip) return;
            // 1, the clip at full volume; up to 2, a second player in step adding the rest.
            float gain = Mathf.Clamp(loopGain.Value, 0f, 2f);
            // Not always struck at the very beginning of the clip.
            float start = LoopStarts[Random.Range(0, LoopStarts.Length)] % clip.length;
            // Both players are scheduled on the same DSP time slightly ahead, so they begin
            // sample-aligned and sum cleanly.
            double when = AudioSettings.dspTime + 0.03;
            var holder = new GameObject("Soul Wisp Loop");
            holder.transform.SetParent(transform, false);
            // Gain 1.5 gives a player at volume 1 and one at 0.5; gain 1 gives one player, since 1
            // − 1 is not above 0; gain 0.6 gives one at 0.6.
            for (int i = 0; i < 2 && gain - i > 0f; i++)
            {
                AudioSource player = holder.AddComponent<AudioSource>();
                // The wisp's own loop settings.
                if (loopSettings)
                {
                    player.outputAudioMixerGroup = loopSettings.outputAudioMixerGroup;
                    player.spatialBlend = loopSettings.spatialBlend;
                    player.rolloffMode = loopSettings.rolloffMode;
                    player.minDistance = loopSettings.minDistance;
                    player.maxDistance = loopSettings.maxDistance;
                    player.dopplerLevel = loopSettings.dopplerLevel;
                    player.spread = loopSettings.spread;
                    player.priority = loopSettings.priority;
                    if (loopSettings.rolloffMode == AudioRolloffMode.Custom)
                        player.SetCustomCurve(AudioSourceCurveType.CustomRolloff,
                            loopSettings.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
                }
                player.playOnAwake = false;
                player.loop = true;
                player.clip = clip;
                // The silkfly's loop is pitched 15% higher.
                player.pitch = Body == WispBody.Silkfly ? 1.15f : 1f;
                player.volume = Mathf.Min(1f, gain - i);
                // Converts the start time into samples and clamps it inside the clip.
                player.timeSamples = Mathf.Clamp((int)(start * clip.frequency), 0, clip.samples - 1);
                player.PlayScheduled(when);
                loop.Add(player);
            }
        }

        /// <summary>Its loop's fall once it ends: to silence over 0.12 s, then stopped.</summary>
        private void FadeLoop()
        {
            // Runs every frame but acts only after End. At gain 2 and 0.06 s into the fade, each
            // player is at volume 0.5.
            if (loopFade < 0f || loop.Count == 0) return;
            loopFade += Time.deltaTime;
            float fade = 1f - Mathf.Clamp01(loopFade / 0.12f);
            float gain = Mathf.Clamp(loopGain.Value, 0f, 2f);
            for (int i = 0; i < loop.Count; i++)
                if (loop[i])
                {
                    loop[i].volume = Mathf.Min(1f, gain - i) * fade;
                    if (fade <= 0f) loop[i].Stop();
                }
            // After the last step the players are stopped and the list is emptied, so further
            // calls return at once.
            if (fade <= 0f) loop.Clear();
        }

        private void Play(string recipe, List<Player> into)
        {
            // The player is kept only when Recipe.Play returns one.
            Player p = Recipe.Play(recipe, transform, true);
            if (p) into.Add(p);
        }

        private Wings wings;
        private float wingsT;
        private enum Wings { Beat, Fold, Dart }

        /// <summary>Its wings: the silk moth's beat, fold, or dart.</summary>
        private void Anim(Wings w)
        {
            // Resetting wingsT restarts the frame sequence, so a fold always begins at its first
            // frame.
            wings = w;
            wingsT = 0f;
            // Without hand-picked sprites, the moth's own Animator plays the fold or the beat
            // instead; dart uses the beat.
            if (mothSprites.Count == 0 && Moth)
            {
                var anim = Moth.GetComponentInChildren<Animator>();
                if (anim) anim.Play(w == Wings.Fold ? "silk_fly_scared" : "silk_fly", 0, 0f);
            }
        }

        /// <summary>Holds the wisp inside the hall, stopping its motion against the walls and ceiling.</summary>
        private void KeepInHall()
        {
            Vector3 at = transform.position;
            // Clamps x between the walls and y under the ceiling only; the floor is not checked.
            // When nothing changed, the rigidbody is left alone.
            float x = Mathf.Clamp(at.x, hallLeft, hallRight);
            float y = Mathf.Min(at.y, hallTop);
            if (Mathf.Approximately(x, at.x) && Mathf.Approximately(y, at.y)) return;
            if (rb is null) rb = GetComponent<Rigidbody2D>();
            transform.position = new Vector3(x, y, at.z);
            if (rb == null) return;
            rb.position = new Vector2(x, y);
            Vector2 v = rb.linearVelocity;
            // Hitting a wall stops sideways motion, and hitting the ceiling removes upward speed
            // but keeps any fall.
            if (!Mathf.Approximately(x, at.x)) v.x = 0f;
            if (!Mathf.Approximately(y, at.y)) v.y = Mathf.Min(0f, v.y);
            rb.linearVelocity = v;
        }

        private void LateUpdate()
        {
            age += Time.deltaTime;
            wingsT += Time.deltaTime;
            // The clamp stops once the wisp has ended, so the burst plays where it was.
            if (!Done) KeepInHall();
            if (Moth)
            {
                // The moth follows the shot every frame, just in front of it.
                Moth.transform.position = new Vector3(transform.position.x, transform.position.y,
                    transform.position.z - 0.01f);
                float grew = darting
                    ? Mathf.Lerp(MothScale, MothDartScale, Mathf.SmoothStep(0f, 1f, (age - dartAt) / 0.08f))
                    : MothScale;
                // A birth pop: the scale starts at 1.35 times and settles to 1 over 0.12 s. The
                // dart growth from 1.9 to 2.7 is multiplied on top.
                grew *= Mathf.Lerp(1.35f, 1f, Mathf.SmoothStep(0f, 1f, age / 0.12f));
                Moth.transform.localScale = new Vector3(grew, grew, 1f);
                Drawing();
                Trail();
            }
            FadeLoop();
            if (!Fsm || Done) return;
            string state = Fsm.ActiveStateName;
            // Each branch runs only when the active state's name changes, so it reacts once per
            // new state.
            if (state == last) return;
            last = state;
            bool disc = Body == WispBody.Disc || Body == WispBody.Outline;
            bool heart = !disc && Heart;
            bool moth = Body == WispBody.Silkfly;
            switch (state)
            {
                case "Fly Start":
                case "Follow Hero":
                case "Request Attack":
                    // The loop and the body, kept from its load until it casts.
                    StartLoop();
                    // The body effects start only once; moving between the three hover states does
                    // not replay them.
                    if (held.Count > 0) break;
                    Play(moth ? "soulwisp.moth-specks" : "soulwisp.specks", held);
                    if (disc) Play("soulwisp.disc", held);
                    if (heart) Play("soulwisp.heart", held);
                    if (Body == WispBody.Outline) Play("soulwisp.rim", watching);
                    Play(moth ? "soulwisp.dust" : "soulwisp.hover", watching);
                    Anim(Wings.Beat);
                    break;
                case "Fire Antic":
                    // The wind-up: the hover's effects are released, the tell and the chase's
                    // effects begin.
                    if (held.Count == 0)
                    {
                        Play(moth ? "soulwisp.moth-specks" : "soulwisp.specks", held);
                        if (disc) Play("soulwisp.disc", held);
                        if (heart) Play("soulwisp.heart", held);
                    }
                    // The hover-only effects are released here, while held ones carry on into the
                    // dart.
                    foreach (Player p in watching) if (p) p.Release();
                    watching.Clear();
                    Play("soulwisp.tell", held);
                    if (disc)
                        Play("soulwisp.disc-chase", held);
                    if (Body == WispBody.Outline) Play("soulwisp.rim-chase", held);
                    if (heart)
                        Play("soulwisp.heart-chase", held);

                    // The wings fold for the wind-up and beat out again with the dart.
                    Anim(Wings.Fold);
                    if (moth)
                        Sound.Play(Clip(MothAnticClip), transform.position, 1.2f, 2f);
                    break;
                case "Fire Start":
                case "Fire":
                    // Fire Start then Fire count as one dart, marked once with its start age.
                    if (darting) break;
                    darting = true;
                    dartAt = age;
                    Play(moth ? "soulwisp.moth-chase" : "soulwisp.chase", held);
                    Anim(Wings.Dart);
                    break;
                case "Exploding":
                case "Min Explode":
                case "Explode":
                case "Water":
                    // The explosion states and Water all end with the blast; the later states end
                    // with the fizzle.
                    End("soulwisp.blast");
                    break;
                case "Dissipate":
                    End("soulwisp.fizzle");
                    if (moth)
                        Sound.Play(Clip(FizzleClip), transform.position,
                            Random.Range(0.95f, 1.05f), 2f);
                    break;
                case "Recycle":
                    End("soulwisp.fizzle"); break;
                case "End": // timed out
                    End("soulwisp.fizzle"); break;
            }
        }

        /// <summary>The silkfly's drawing for its wings' current pose.</summary>
        private void Drawing()
        {
            if (!MothDrawing || mothSprites.Count == 0) return;
            // The fold plays its three frames at 12 fps (0.25 s) and then alternates the two
            // Folded frames; the dart beats at twice the hover rate.
            int frame = (int)(wingsT * FoldFps);
            string name = wings switch
            {
                Wings.Fold => frame < Fold.Length ? Fold[frame]
                    : Folded[(frame - Fold.Length) % Folded.Length],
                Wings.Dart => Beat[(int)(wingsT * DartFps) % Beat.Length],
                _ => Beat[(int)(wingsT * BeatFps) % Beat.Length],
            };
            // The sprite is reassigned only when the frame changed.
            if (mothSprites.TryGetValue(name, out Sprite art) && MothDrawing.sprite != art)
                MothDrawing.sprite = art;
        }

        /// <summary>
        /// The trail behind the drawing: a little silk fly budding off it, quicker while it is
        /// darting, each drifting and fading on its own.
        /// </summary>
        private void Trail()
        {
            if (!MothDrawing || mothSprites.Count == 0) return;
            // A countdown: one trail sprite every 0.11 s while hovering, every 0.05 s while
            // darting.
            trailT -= Time.deltaTime;
            if (trailT > 0f) return;
            trailT = darting ? 0.05f : 0.11f;
            // Each trail sprite is a separate object, so it keeps drifting and fading after the
            // wisp is gone.
            var seed = new GameObject("Soul Wisp Little Moth")
            {
                transform = { position = transform.position
                    + new Vector3(Random.Range(-0.25f, 0.25f), Random.Range(-0.2f, 0.2f), 0.02f) },
            };
            SpriteRenderer r = seed.AddComponent<SpriteRenderer>();
            r.sharedMaterial = MothDrawing.sharedMaterial;
            r.sortingLayerID = MothDrawing.sortingLayerID;
            r.sortingOrder = MothDrawing.sortingOrder - 1; // behind its own drawing
            var flit = seed.AddComponent<LittleMoth>();
            flit.Drawing = r;
            flit.Size = (darting ? MothDartScale : MothScale) * Random.Range(0.32f, 0.5f);
            flit.Life = darting ? 0.3f : 0.45f;
            flit.Phase = Random.Range(0f, 1f);
            // Drifts mostly upward, with a small random sideways slide.
            flit.Drift = new Vector2(Random.Range(-0.35f, 0.35f), Random.Range(0.3f, 0.7f));
        }

        /// <summary>
        /// Releases every recipe player this wisp holds; this runs from End and from OnDestroy.
        /// </summary>
        private void ReleaseAll()
        {
            foreach (Player p in held) if (p) p.Release();
            foreach (Player p in watching) if (p) p.Release();
            held.Clear();
            watching.Clear();
        }

        private void End(string recipe)
        {
            // Done is set first so that Alive and CanThrow prune this wisp and LateUpdate stops
            // following states.
            Done = true;
            ReleaseAll();
            loopFade = 0f;
            // The shot goes dark; the burst plays where it stood.
            var look = GetComponent<tk2dSprite>();
            if (look) look.color = new Color(1f, 1f, 1f, 0f);
            if (Moth)
            {
                // The moth gets its own fade and the reference is dropped, so LateUpdate stops
                // moving it and OnDestroy leaves it for the Fade to remove.
                Moth.AddComponent<Fade>().Drawing = MothDrawing;
                Moth = null;
            }
            // The ending recipe plays on a separate object left at the wisp's last position, which
            // is destroyed after 3 s.
            var holder = new GameObject("Soul Wisp " + recipe);
            holder.transform.position = transform.position;
            Destroy(holder, 3f);
            Recipe.Play(recipe, holder.transform, true);
            // The blast gets the fizzle's clip pitched up over it, to tell it from a fizzle.
            if (recipe == "soulwisp.blast" && Body != WispBody.Silkfly)
                Sound.Play(Clip(FizzleClip), holder.transform.position, 1.15f, 0.55f);
            LabBridge.Note(gameObject, $"soul wisp: {recipe} at {transform.position.x:0.0},{transform.position.y:0.0}");
        }

        private void OnDestroy()
        {
            // Covers a wisp destroyed without reaching an ending state: its players are released
            // and its moth is removed.
            Done = true;
            ReleaseAll();
            if (Moth) Destroy(Moth);
        }
    }

    /// <summary>
    /// Hover and blast config entries, declared down here but bound in Bind like the rest.
    /// </summary>
    private static ConfigEntry<float> hoverNear, hoverFar, hoverLow, hoverHigh, hoverSpeed, hoverAccel;
    private static ConfigEntry<float> blastScale;
}
