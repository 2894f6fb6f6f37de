/*
 * Runs the boss's teleport move as a chain of PlayMaker states: a wind-up, a weighted strike pick,
 * the out, a hidden pause, the arrival, and then a hand-off to the chosen strike's own states.
 * After the strike comes a chain choice that loops back to the wind-up or goes to Idle. Instance
 * fields carry the choice from one state to the next: Vanish Out fixes the destination and the
 * stoop, spin and nuke flags, and later states and ArrivalStrike read them, so the states must run
 * in this order. Bind must run before Build, because Build and VanishFx read the static config
 * entries. VanishFx draws every effect layer, and BoxOff holds the body collider off while he is
 * hidden.
 */
using BepInEx.Configuration;
using ThirdAcolyte.Core;
using ThirdAcolyte.Lab;
using ThirdAcolyte.World;
using Silksong.FsmUtil;
using UnityEngine;

namespace ThirdAcolyte.Boss.Moves;

/// <summary>
/// The vanish: he faces Hornet and winds up singing while Hornet's bind silk spins round him
/// and he whitens; one beat after the wind-up the silk closes to a knot, and he vanishes in
/// First Sinner's column of light, the bind's burst and a puff of silk dust, a fine thread
/// drawn towards where he will appear. He appears beside her, untouchable while hidden, the
/// bind silk untying about him, and after ArriveSeconds the chosen strike's own wind-up starts.
/// After the strike the chain may go on with another vanish.
/// </summary>
internal sealed class SungVanish : Part
{
    public override string Name => "Sung Vanish";

    private const float Feet = 2.94f;
    private const float GateRoom = 2f;
    /// <summary>
    /// OutSound and SingStep are requested through Borrow.Ask in Bind and later fetched with
    /// Borrow.Get; the other three sounds go through Sound.Loaded instead.
    /// </summary>
    private const string OutSound = "first_sinner_teleport_pt_1";
    private const string SingStep = "song_reed_grand_jump";
    private const string BindHold = "hornet_bind_pt_1";
    private const string BindRelease = "hornet_bind_pt_2";
    private const string Tighten = "silk_threads_tighten";
    /// <summary>
    /// The base pitch for the bind sounds; each play multiplies it by LinkLift, so later links
    /// sound higher.
    /// </summary>
    private const float BindPitch = 0.8f;

    /// <summary>
    /// Set when a vanish or a counter vanish starts, and cleared at the chain choice or on
    /// interrupt; MoveEnd sends CHAIN CHECK only while it is true.
    /// </summary>
    private bool chaining;
    /// <summary>
    /// The link number: 1 on a fresh vanish or counter, plus 1 on each re-entry through CHAIN. It
    /// picks the chant phrase, raises the pitch and gates the chain weights.
    /// </summary>
    private int links;
    /// <summary>
    /// toStoop, toNuke and toSpin are decided in Vanish Out and read by Arrive and ArrivalStrike,
    /// so they describe only the vanish in progress.
    /// </summary>
    private bool toStoop;
    private bool toNuke;
    private bool toSpin;
    /// <summary>
    /// Only x and y are chosen; z is always kept from his current position when he is moved.
    /// </summary>
    private Vector2 destination;
    /// <summary>
    /// His position at Vanish Out; Vanish Gone centres the burst and column there.
    /// </summary>
    private Vector3 leftFrom;
    /// <summary>
    /// True from Hide until Show; the interrupt handler reads it to restore his body.
    /// </summary>
    private bool hidden;

    /// <summary>
    /// Static entries, set once in Bind; every closure built in Build reads .Value when it runs, so
    /// edited config applies at the next use.
    /// </summary>
    private static ConfigEntry<float> openAntic, chainAntic, swap, hiddenTime, arrive;
    private static ConfigEntry<float> silkScale, silkHeight, hazePeak, hazeSize;
    private static ConfigEntry<float> flashWidth, burstScale, dustScale;
    private static ConfigEntry<float> threadWidth, threadAlpha;
    private static ConfigEntry<string> threadClip;
    private static ConfigEntry<ThreadSource> threadSource;

    /// <summary>
    /// Read only in the VanishFx constructor, so a change takes effect at the next Build.
    /// </summary>
    private enum ThreadSource { Handmaiden, Hornet }
    private static ConfigEntry<float> slashBeside, stoopBeside, hoverHeight, nukeHeight,
        minFromHero, cameraMargin, minTravel;
    /// <summary>
    /// The first five weights feed the Strike Choice table; wChain and wEnd feed the chain choice.
    /// </summary>
    private static ConfigEntry<float> wSlash, wStoop, wStoopAirborne, wSpin, wNuke, wChain, wEnd;
    private static ConfigEntry<float> strikeAntic;
    /// <summary>
    /// All five are bounded to 1..4 by their AcceptableValueRange in Bind.
    /// </summary>
    private static ConfigEntry<int> maxLinks, minLinksP2, minLinksP3, maxLinksP2, maxLinksP3;
    private static ConfigEntry<bool> endlessP3, singsWindUp, whiten;

    /// <summary>
    /// One span of the chant per link; the index is clamped, so link 1 gets the first span, link 2
    /// the second, and link 3 and later links repeat the third.
    /// </summary>
    private static readonly (float from, float to)[] Phrases = { (0.25f, 0.5f), (0.5f, 1f), (1.6f, 2.1f) };

    /// <summary>
    /// Phase 1 always needs just one link; phase 2 and phase 3 read their own minimums.
    /// </summary>
    private static int MinLinks(Kit k) => k.Phase >= 3 ? minLinksP3.Value
        : k.Phase == 2 ? minLinksP2.Value : 1;
    /// <summary>
    /// MaxLinks is never below MinLinks. For example, phase 2 with MinLinksP2 = 4 and MaxLinksP2 =
    /// 3 gives 4. Phase 3 with EndlessChainsP3 on returns int.MaxValue, so CHAIN never drops to
    /// weight 0 there.
    /// </summary>
    private static int MaxLinks(Kit k) => (k.Phase >= 3 && endlessP3.Value)
        ? int.MaxValue
        : Mathf.Max(MinLinks(k), k.Phase >= 3 ? maxLinksP3.Value
            : k.Phase == 2 ? maxLinksP2.Value : maxLinks.Value);

    /// <summary>Where the silk's knot closes: BindHeight above an origin.</summary>
    internal static Vector3 Chest(Vector3 origin) => origin + new Vector3(0f, silkHeight.Value, 0f);

    /// <summary>
    /// Example: link 3 gives 1 + 0.06 × 2 = 1.12, and links 1 and 0 both give 1.
    /// </summary>
    private float LinkLift() => 1f + 0.06f * Mathf.Max(0, links - 1); // each link carries the sting higher

    /// <summary>
    /// Registers every setting under one section and asks for three borrowed assets, which VanishFx
    /// and the states fetch later.
    /// </summary>
    public override void Bind(ConfigFile config)
    {
        const string s = "Move: Sung Vanish";
        openAntic = config.Bind(s, "OpenAnticSeconds", 0.3f,
            "The sung wind-up of a chain's first vanish (hittable): the pose, the bind silk spinning round him from the start of its spin, the glow and haze rising.");
        chainAntic = config.Bind(s, "ChainAnticSeconds", 0.2f,
            "A chain's next link winds up this long instead: the song carries on.");
        swap = config.Bind(s, "SwapSeconds", 0.17f,
            "Vanish Out: the silk closes in to a knot this long, then the flash and he is gone (one beat after the wind-up; the owner, M5e).");
        hiddenTime = config.Bind(s, "HiddenSeconds", 0f,
            "Hidden between the flash and his appearing (0: one frame).");
        arrive = config.Bind(s, "ArriveSeconds", 0.1f,
            "Visible and harmless before the strike's own wind-up starts.");
        // Bounded to 0.5..1.2 s; ArrivalStrike hands it to ReachSlash.NextAntic just before it
        // returns V SLASH.
        strikeAntic = config.Bind(s, "StrikeAnticSeconds", 0.55f, new ConfigDescription(
            "Phase 1's slash strike after a teleport winds up this long instead of the Reach Slash's own (NKG's slash after his teleport 0.5 s, First Sinner's 0.6; law 6 keeps at least 0.5 s on arrival). 2026-10-19, the timing review.",
            new AcceptableValueRange<float>(0.5f, 1.2f)));
        silkScale = config.Bind(s, "BindSilkScale", 2.0f,
            "Size of the bind silk round him (Hornet wears it at 1.36, First Sinner at 1.8, the Widow at 2.6 wide; its loops reach about 3x Hornet's height, 2x First Sinner's).");
        silkHeight = config.Bind(s, "BindHeight", 1.2f,
            "Where the silk's knot closes, above his origin (his chest); the light and the burst are centred there too.");
        hazePeak = config.Bind(s, "HazePeak", 0.5f,
            "How bright the haze over him grows by the flash (0-1): the game's glow sprite, screen-blended, as Team Cherry lay a haze over a burst.");
        hazeSize = config.Bind(s, "HazeSize", 2.4f,
            "The haze's size at the flash (times the game's glow sprite, about 6 u).");
        threadClip = config.Bind(s, "LongSilkClip", "Super Jump Thread",
            "With LongSilkSource = Hornet: the long silk flung from where he leaves towards where he will appear (a clip of Hornet's own library: Super Jump Thread, Harpoon Thread; empty: none).");
        threadSource = config.Bind(s, "LongSilkSource", ThreadSource.Handmaiden,
            "Whose silk the long silk is. Handmaiden: her silk-pull threads, the Citadel's (four strands, drawn at her scale; the owner, M5f: Hornet's thin thread \"does not mesh well with his larger model\"). Hornet: LongSilkClip from her library.");
        threadWidth = config.Bind(s, "LongSilkWidth", 1.0f,
            "The long silk's thickness (its length always reaches the destination).");
        threadAlpha = config.Bind(s, "LongSilkAlpha", 0.6f,
            "How strong the long silk is drawn (the owner: \"something very subtle\").");
        flashWidth = config.Bind(s, "FlashWidth", 1.4f,
            "First Sinner's column of light, this much wider for his bigger body (its height already fills the screen).");
        burstScale = config.Bind(s, "BurstScale", 2.4f,
            "The bind's burst flash at the swap (the Widow's 2.0, First Sinner's 2.3-2.8).");
        whiten = config.Bind(s, "WhitenBody", true,
            "The glow on his body: whitening through the wind-up and fading as he appears (First Sinner's whitening is drawn into her frames; his sheet has none, so this is a body-flash preset no shipped enemy uses). Off: only the light behind him glows.");
        dustScale = config.Bind(s, "LeftoverDustScale", 1.0f,
            "The silk dust left where he stood (the Song Handmaiden's at 1).");
        slashBeside = config.Bind(s, "SlashBeside", 6.5f,
            "A slash arrival: this far beside Hornet, on the floor.");
        stoopBeside = config.Bind(s, "StoopBeside", 4.5f,
            "A stoop arrival: this far beside Hornet, at the hover height (the stock hover's offset).");
        hoverHeight = config.Bind(s, "HoverHeight", 9.5f,
            "A stoop arrival: his origin this high above the floor (the stock dive wind-up's height).");
        nukeHeight = config.Bind(s, "NukeHoverHeight", 6.5f,
            "A stoop arrival that will be the Rune Stoop (from its phase): his origin this high above the floor, where the Rune Stoop's own leap charges, so its orb stays on screen.");
        minFromHero = config.Bind(s, "MinFromHero", 6.0f,
            "Never arrives nearer Hornet than this (u, origin to origin).");
        minTravel = config.Bind(s, "MinTravel", 5f,
            "A vanish carries him at least this far (u, origin to origin): a spot nearer where he stands is taken only if no other is left. He then crosses to Hornet's other side, which also reads as travel.");
        cameraMargin = config.Bind(s, "CameraMargin", 4.0f,
            "Arrives at least this far inside the camera's view.");
        wSlash = config.Bind(s, "StrikeSlash", 0.55f,
            "Strike after arriving: phase 1 the Reach Slash; from the Sung Blade's phase his charged slash (Sung Blade).");
        wStoop = config.Bind(s, "StrikeStoop", 0.45f,
            "Strike after arriving: the plain Stoop Dive (every phase).");
        wSpin = config.Bind(s, "StrikeSpin", 0.35f,
            "Strike after arriving, phase 1: the Silk Dome (only with room for her to escape it).");
        wNuke = config.Bind(s, "StrikeNuke", 0.4f,
            "Strike after arriving, from the Rune Stoop's phase: the Rune Stoop (only when it can be: no ripple running, no orbs out).");
        wStoopAirborne = config.Bind(s, "StrikeStoopAirborne", 0.15f,
            "The stoop's weight when Hornet is in the air at the pick (she's already where the dive would have to come from).");
        wChain = config.Bind(s, "ChainWeight", 0.6f,
            "After the strike: vanish again.");
        wEnd = config.Bind(s, "EndWeight", 0.4f,
            "After the strike: back to the hub.");
        maxLinks = config.Bind(s, "MaxLinks", 1, new ConfigDescription(
            "Most vanishes in one chain in phase 1 (1: one teleport and its strike, no chain; phases 2-3: MaxLinksP2 / MaxLinksP3).",
            new AcceptableValueRange<int>(1, 4)));
        minLinksP2 = config.Bind(s, "MinLinksP2", 1, new ConfigDescription(
            "In phase 2 a vanish chains at least this many teleports, each with its strike (the parry's teleport strike too). 2 until 2026-10-19 round 10.",
            new AcceptableValueRange<int>(1, 4)));
        minLinksP3 = config.Bind(s, "MinLinksP3", 1, new ConfigDescription(
            "In phase 3 a vanish chains at least this many teleports, each with its strike (the parry's teleport strike too). 3 until 2026-10-19 round 10.",
            new AcceptableValueRange<int>(1, 4)));
        maxLinksP2 = config.Bind(s, "MaxLinksP2", 3, new ConfigDescription(
            "In phase 2 a vanish chains at most this many teleports.",
            new AcceptableValueRange<int>(1, 4)));
        maxLinksP3 = config.Bind(s, "MaxLinksP3", 3, new ConfigDescription(
            "In phase 3 a vanish chains at most this many teleports (when EndlessChainsP3 is off).",
            new AcceptableValueRange<int>(1, 4)));
        // With 0.6 against 0.4, each link past the minimum goes on 60 % of the time. The average
        // of 2.5 links in the text is 1/0.4.
        endlessP3 = config.Bind(s, "EndlessChainsP3", true,
            "Phase 3: no cap on a chain; each link goes on at ChainWeight against EndWeight (0.6 to 0.4: 40 % end at one teleport, 24 % at two, 14 % at three, 9 % at four, 2.5 on average). Off: MaxLinksP3.");
        singsWindUp = config.Bind(s, "SingsWindUp", false,
            "The wind-up also sings a phrase of his chant (until M5o's voice design; now the start-up is his grunt, Boss/Voices).");
        // Borrow.Get may still return null later; Burst falls back to a camera shake when the
        // column prefab is missing.
        Borrow.Ask<AudioClip>(OutSound, "sfxstatic_assets_areaslab");
        Borrow.Ask<AudioClip>(SingStep, "sfxstatic_assets_areasong");
        Borrow.Ask<GameObject>("first_weaver_tele_flash", "localpoolprefabs_assets_areaslab"); // the column of light
    }

    /// <summary>
    /// Creates the move's states, wires their transitions to the shared hub states, and registers
    /// VANISH as the entry. It also adds a parry path through the Guard Fork state when that state
    /// exists.
    /// </summary>
    public override void Build(Kit k)
    {
        var antic = k.New(Name, "Vanish Antic");
        var choice = k.New(Name, "Strike Choice");
        var outState = k.New(Name, "Vanish Out");
        var gone = k.New(Name, "Vanish Gone");
        var arrival = k.New(Name, "Arrive");
        var chain = k.New(Name, "Chain Choice");

        // Built once per Build. Its constructor searches Hornet's children and the loaded
        // animators, so what it finds depends on what is loaded at this moment.
        var fx = new VanishFx(k);
        var mesh = k.Self.GetComponent<MeshRenderer>();
        var flash = k.Self.GetComponent<SpriteFlash>();
        // Filled lazily by Box(), so the collider is looked up at the first Hide or Show, not at
        // Build.
        Collider2D box = null;
        // An existing BoxOff is reused, so a repeated Build does not stack keepers on the same
        // object.
        BoxOff keeper = k.Self.GetComponent<BoxOff>() ?? k.Self.AddComponent<BoxOff>();
        // The 0.35 s is only a starting value; the wind-up's Enter overwrites it on every entry.
        var wind = Steps.Wait(0.35f);
        Collider2D Box()
        {
            // Unity's null check also catches a destroyed collider, so it is fetched again in that
            // case.
            if (box == null) box = k.Self.GetComponent<Collider2D>();
            return box;
        }
        // Makes him intangible: his contact damage is zeroed and the collider is disabled and
        // handed to BoxOff to keep disabled. Gravity and velocity are cleared so he hangs where he
        // is. The mesh stays visible here; Vanish Gone hides it.
        void Hide()
        {
            hidden = true;
            if (k.Touch != null) k.Touch.damageDealt = 0;
            var c = Box();
            keeper.Box = c;
            keeper.On = true;
            if (c != null) c.enabled = false;
            if (k.Body != null) { k.Body.gravityScale = 0f; k.Body.linearVelocity = Vector2.zero; }
        }
        // BoxOff is switched off before the collider is re-enabled; in the other order its next
        // Update or LateUpdate would disable the collider again. gravityScale stays 0 for an
        // airborne stoop arrival and goes back to 1 for a floor arrival.
        void Show(bool airborne)
        {
            hidden = false;
            keeper.On = false;
            k.BodyHurts();
            if (mesh != null) mesh.enabled = true;
            if (k.Anim != null && k.Anim.Paused) k.Anim.Resume();
            var c = Box();
            if (c != null) c.enabled = true;
            if (k.Body != null) { k.Body.gravityScale = airborne ? 0f : 1f; k.Body.linearVelocity = Vector2.zero; }
        }
        // A negative x scale counts as mirrored; this is passed to the silk so it spins the
        // matching way.
        bool Mirror() => k.Self.transform.localScale.x < 0f;

        // the start-up: he faces her and sings, the bind silk spinning round him through the
        // wind-up; one beat after it ends (law 12) the teleport takes him
        antic.AddAction(new Do
        {
            What = "the Sung Vanish (or its next link) begins: he faces her and strikes the Sing pose, singing the next phrase of his chant; the bind silk starts spinning round him and the glow rises (his body whitening, a light growing behind him)",
            Enter = () =>
            {
                // A link is chained only when the state was entered through CHAIN; arriving
                // through VANISH or any other event starts a fresh count at 1.
                bool chained = k.Fsm.Fsm.LastTransition != null && k.Fsm.Fsm.LastTransition.EventName == "CHAIN";
                links = chained ? links + 1 : 1;
                // Each extra link counts as one more decision on the Kit; the first vanish does
                // not add one here.
                if (chained) k.Decisions++; // a link of the chain is one of its choices
                chaining = true;
                k.Began(Name);
                k.FaceHero();
                if (k.Body != null) k.Body.linearVelocity = new Vector2(0f, k.Body.linearVelocity.y);
                k.PlayFrom("Sing", 2); // the Sing pose
                var phrase = Phrases[Mathf.Clamp(links - 1, 0, Phrases.Length - 1)]; // one chant each link
                if (singsWindUp.Value) k.SingPhrase(phrase.from, phrase.to);
                // The wait runs ChainAnticSeconds on a chained link and OpenAnticSeconds
                // otherwise.
                wind.time.Value = chained ? chainAntic.Value : openAntic.Value;
                // The silk is timed to reach its knot at the end of Vanish Out, not of the
                // wind-up. With the defaults that is 0.3 + 0.17 = 0.47 s on a first link and 0.2 +
                // 0.17 = 0.37 s on a chained one.
                float spinSeconds = wind.time.Value + swap.Value; // the spin reaches the knot as the vanish begins
                Vector3 knot = k.Self.transform.position;
                fx.Spin(knot + new Vector3(0f, silkHeight.Value, 0f), spinSeconds, Mirror());
                fx.Glow(knot + new Vector3(0f, silkHeight.Value, 0f), spinSeconds);
                // The white body flash starts here; Arrive calls flashFocusGet, and an interrupt
                // cancels it only while the haze is still lit.
                if (flash != null && whiten.Value) flash.FlashingGhostWounded(); // his white glow with his body; ends only at CancelSingleFlash
                // Hornet's bind grunt, pitched low; one beat after (law 12) the teleport takes him
                Sound.Play(Sound.Loaded(BindHold), knot, BindPitch * LinkLift(), BindPitch);
                // Resets her CrossUps count at his wind-up.
                k.CrossUps = 0; // her count stands from her own last Upside, not from his wind-up
                LabBridge.Note(k.Self, $"vanish: link {links}");
            },
        });
        // The wait comes after the Do, so FINISHED fires only once the wind-up time has run.
        antic.AddAction(wind);
        antic.AddTransition("FINISHED", choice.Name);
        // the strike after a vanish, by weight
        Table.Add(choice, new Option[]
        {
            new Option("V SLASH", () => wSlash.Value, 2),
            new Option("V STOOP", () => HeroAirborne() ? wStoopAirborne.Value : wStoop.Value),
            new Option("V SPIN", () => k.Phase <= 1 && Hub.DomeReady(k) ? wSpin.Value : 0f),
            new Option("V NUKE", () => Hub.RuneReady(k) ? wNuke.Value : 0f, 1),
        });
        // All four strike events lead to the same Vanish Out state; that state reads the event
        // name back from LastTransition to know which strike was picked.
        foreach (string e in new string[] { "V SLASH", "V STOOP", "V SPIN", "V NUKE" })
            choice.AddTransition(e, outState.Name);

        // As with wind, 0.17 is only a starting value; Vanish Out sets it to SwapSeconds.
        var outWait = Steps.Wait(0.17f);
        outState.AddAction(new Do
        {
            What = "the silk closes in to a knot round him, and a twin knot ties where he will be; First Sinner's teleport sound and the silk tightening; he sings on; he can't be touched",
            Enter = () =>
            {
                // With no last transition the pick counts as a slash.
                string pick = k.Fsm.Fsm.LastTransition != null ? k.Fsm.Fsm.LastTransition.EventName : "V SLASH";
                // Rune readiness is checked again here, because it may have changed since the
                // choice was weighed.
                bool blowUp = pick == "V NUKE" && Hub.RuneReady(k);
                toStoop = pick == "V STOOP" || blowUp;
                toSpin = pick == "V SPIN";
                // A nuke pick asks for the lower NukeHoverHeight; the other stoops use
                // HoverHeight.
                destination = Destination(k, toStoop, nuke: blowUp);
                Vector3 home = k.Self.transform.position;
                // a grounded arrival that can't carry him MinTravel arrives as the stoop, if that can
                if (!toStoop && Vector2.Distance(destination, home) < minTravel.Value)
                {
                    // The fallback stoop spot is asked for without the nuke flag, so it sits at
                    // HoverHeight. Example with MinTravel 5: a floor spot 3 u away is dropped only
                    // if the hover spot is at least 5 u away; otherwise the short floor arrival
                    // stands.
                    var other = Destination(k, stoop: true);
                    if (Vector2.Distance(other, home) >= minTravel.Value)
                    {
                        // Taking the stoop also drops spin and nuke, so the fallback always
                        // arrives as a plain stoop.
                        toStoop = true; toSpin = false; blowUp = false; destination = other;
                        LabBridge.Note(k.Self, "vanish: no ground spot carries him MinTravel (cornered): he arrives as the stoop");
                    }
                }
                // Worked out after the fallback, so a cornered nuke that became a plain stoop does
                // not stay a nuke.
                toNuke = toStoop && blowUp;
                leftFrom = home;
                Vector3 where = new Vector3(destination.x, destination.y, home.z);
                // the fine thread drawn from where he leaves to where he will appear (LongSilkSource:
                // the Song Handmaiden's silk-pull threads, or Hornet's clip)
                fx.Thread(home + new Vector3(0f, silkHeight.Value, 0f), where + new Vector3(0f, silkHeight.Value, 0f));
                Sound.Play(Borrow.Get<AudioClip>(OutSound), home, 1f * LinkLift(), 1f); // her teleport
                Sound.Play(Sound.Loaded(Tighten), home, 1f * LinkLift(), BindPitch);     // the bind tightening
                // He turns intangible at the start of the swap while still drawn; the silk closes
                // on a body that can no longer be hit.
                Hide();
                outWait.time.Value = swap.Value; // one beat after the sting (law 12)
                LabBridge.Note(k.Self, $"vanish: to {(toStoop ? "stoop" : "slash")} at {destination.x:0.0},{destination.y:0.0}");
            },
        });
        outState.AddAction(outWait);                      // the sting, then the flash; silk still
        outState.AddTransition("FINISHED", gone.Name);

        // the flash where he was: the bind silk's burst, First Sinner's column of light, a puff
        // of silk dust; then he is moved to where he will appear
        var goneWait = Steps.Wait(0f);
        gone.AddAction(new Do
        {
            What = "the flash where he was (First Sinner's column of light, the bind's burst, silk dust left behind); hidden; moved to the twin knot",
            Enter = () =>
            {
                // The burst plays at the spot he left before he is moved, so the flash marks where
                // he vanished.
                fx.Burst(leftFrom + new Vector3(0f, silkHeight.Value, 0f), leftFrom);
                // The mesh is hidden here, after the burst, not in Hide.
                if (mesh != null) mesh.enabled = false;
                Vector3 home = k.Self.transform.position;
                Vector3 where = new Vector3(destination.x, destination.y, home.z);
                // Both the transform and the rigidbody are set, so the next physics step does not
                // pull him back to the old spot.
                k.Self.transform.position = where;
                if (k.Body != null) k.Body.position = where;
                // HiddenSeconds sets how long he stays hidden before Arrive.
                goneWait.time.Value = hiddenTime.Value;
            },
            Update = () => { if (k.Body != null) k.Body.linearVelocity = Vector2.zero; },
        });
        gone.AddAction(goneWait);
        gone.AddTransition("FINISHED", arrival.Name);

        // the appearing: the second bind knot unties round him; he faces her and poses, and
        // until his first hitbox he is harmless; then the strike's own wind-up starts
        float hover = 0f;
        arrival.AddAction(new Do
        {
            What = "he appears inside the twin knot, which unties round him; his whiteness fades; facing her, in Sing End (or Fly), with his sing-step and the bind's release; harmless until the strike's first hitbox; after ArriveSeconds, the strike's wind-up",
            Enter = () => {
                hover = 0f;
                k.FaceHero();
                // Read after Vanish Gone moved him, so the untie and the sounds play at the
                // arrival spot.
                Vector3 home = k.Self.transform.position;
                // A stoop arrival keeps gravity off, so he hovers until the dive's own states take
                // over.
                Show(airborne: toStoop);
                k.Play(toStoop ? "Fly" : "Sing End"); // End Wither's phrase into the strike, or a bare fly-sing
                fx.Untie(home + new Vector3(0f, silkHeight.Value, 0f), Mirror()); // the second knot unwinds
                if (flash != null && whiten.Value) flash.flashFocusGet();
                Sound.Play(Borrow.Get<AudioClip>(SingStep), home, 1.1f * LinkLift(), 0.7f); // his sing-step as the body is back
                Sound.Play(Sound.Loaded(BindRelease), home, BindPitch * LinkLift(), 0.7f);   // the bind lets go, as the step lands
            },
            Update = () =>
            {
                hover += Time.deltaTime;
                if (k.Body != null && toStoop) k.Body.linearVelocity = Vector2.zero;
                // Once ArriveSeconds have passed, the strike event is sent. ArrivalStrike checks
                // readiness again at this moment, so the strike played can differ from the one
                // picked at Strike Choice.
                if (hover >= arrive.Value) k.Fsm.SendEvent(ArrivalStrike(k));
            },
        });
        arrival.AddTransition("V SLASH", "Slash Router");
        arrival.AddTransition("V STOOP", "Dive Antic");
        // V SPIN is wired only when the Kit has an ANTI AIR entry, which matches the check in
        // ArrivalStrike.
        if (k.Entry.TryGetValue("ANTI AIR", out string antiAir))
            arrival.AddTransition("V SPIN", antiAir);

        // after a teleport strike, a chain choice: another vanish, or back
        k.MoveEnd.InsertAction(0, new Do
        {
            What = "a strike that followed a Sung Vanish: to the chain choice",
            Enter = () => { if (chaining) k.Fsm.SendEvent("CHAIN CHECK"); },
        });
        // The Do inserted at index 0 of MoveEnd runs ahead of that state's own actions; it routes
        // here only while chaining is set, so strikes outside a vanish end as usual.
        k.MoveEnd.AddTransition("CHAIN CHECK", chain.Name);
        chain.AddAction(new Do
        {
            What = "the chain choice: a phase gate due → decide now; else another link or the end",
            Enter = () =>
            {
                // Cleared first, so a later MoveEnd reached by any other path will not re-enter
                // the chain.
                chaining = false;
                // A phase gate of 2 or more overrides the chain; DECIDE NOW goes to the Kit's
                // Decide state instead.
                if (Hub.PhaseDue(k) >= 2) k.Fsm.SendEvent("DECIDE NOW");
            },
        });
        // Below the phase's MinLinks, END weighs 0 and CHAIN weighs 1, so the chain must go on.
        // After that CHAIN weighs ChainWeight until MaxLinks is reached, then 0. Example in phase
        // 2 with a max of 3: links 1 and 2 may chain, and link 3 always ends.
        Table.Add(chain, true, new Option[]
        {
            new Option("END", () => links < MinLinks(k) ? 0f : wEnd.Value, 99, 99),
            new Option("CHAIN", () => links < MinLinks(k) ? 1f : links < MaxLinks(k) ? wChain.Value : 0f, 2),
        });
        chain.AddTransition("DECIDE NOW", k.Decide.Name);
        chain.AddTransition("END", "Idle");
        chain.AddTransition("CHAIN", antic.Name);
        // Clears the move's leftovers when it is interrupted.
        k.OnInterrupt(() =>
        {
            chaining = false;
            fx.Quiet(); // no frame of the bind silk, no orphaned haze, no dust left mid-puff (law 10)
            // Glowing is true only between Glow and Burst, so the body flash is cancelled only
            // when the interrupt comes before the burst.
            if (flash != null && fx.Glowing) flash.CancelSingleFlash(); // and the whitened body comes with them
            // A hidden boss is restored on the floor setting, with gravity 1 and the collider
            // back.
            if (hidden) Show(airborne: false); // no dropping down from where he is hidden (law 10)
        });

        // the parry's teleport strike: the same teleport without the sung wind-up (he is
        // countering, not starting); the silk closes to its knot over the out, then its strike
        // and the chain
        var counter = k.New(Name, "Counter Vanish");
        counter.AddAction(new Do
        {
            What = "the parry's answer: no sung wind-up; the silk closes to its knot over the out; its strike, then the chain to the phase's MinLinks",
            Enter = () =>
            {
                links = 1;
                chaining = true;
                k.Began("Counter Vanish");
                k.FaceHero();
                Vector3 home = k.Self.transform.position;
                // The spin is timed to reach its knot after SwapSeconds alone, because there is no
                // wind-up before Vanish Out.
                fx.Spin(home + new Vector3(0f, silkHeight.Value, 0f), swap.Value, Mirror());
                LabBridge.Note(k.Self, "vanish: the parry's teleport strike");
                // FINISHED is sent from Enter, so this state passes straight on to Strike Choice.
                k.Fsm.SendEvent("FINISHED");
            },
        });
        counter.AddTransition("FINISHED", choice.Name); // the choice's V-events
        // The Guard Fork state is optional; without it there is no TELEPORT route to the counter
        // vanish.
        var guard = Silksong.FsmUtil.FsmUtil.GetState(k.Fsm, "Guard Fork");
        if (guard != null) guard.AddTransition("TELEPORT", counter.Name);
        // The hub's vanish gate is set to always answer true.
        Hub.VanishReady = _ => true;
        k.Entry["VANISH"] = antic.Name;
    }

    /// <summary>
    /// Picks the event that starts the strike, in a fixed order: a stoop arrival gives nuke or
    /// stoop, then spin, then the phase's blade, and otherwise the slash. Every branch except the
    /// stoop checks its hub readiness and its entry again.
    /// </summary>
    private string ArrivalStrike(Kit k)
    {
        if (toStoop)
            return toNuke && Hub.RuneReady(k) ? "V NUKE" : "V STOOP";
        if (toSpin && Hub.DomeReady(k) && k.Entry.ContainsKey("ANTI AIR"))
            return "V SPIN";
        if (Hub.CutReady(k) && k.Entry.ContainsKey("CUT")) return "V BLADE"; // the phase's ranged strike
        // Only the slash path sets the shorter wind-up on ReachSlash; the other strikes keep their
        // own.
        ReachSlash.NextAntic = strikeAntic.Value;
        return "V SLASH";
    }

    /// <summary>
    /// With no hero controller this counts as grounded, so the plain stoop weight applies.
    /// </summary>
    private static bool HeroAirborne()
    {
        var hero = HeroController.instance;
        return hero != null && !hero.cState.onGround;
    }

    /// <summary>
    /// Tries the two spots beside Hornet, left and right, at the arrival height and inside the
    /// camera's x window and the arena's inner edges. It returns the one with the lower cost.
    /// </summary>
    private static Vector2 Destination(Kit k, bool stoop, bool nuke = false)
    {
        // beside her, within the camera's view and the arena
        var hero = HeroController.instance;
        // With no hero the boss's own position stands in for hers, so the spots are measured from
        // him.
        var heroAt = hero != null ? (Vector2)hero.transform.position : (Vector2)k.Self.transform.position;
        var here = (Vector2)k.Self.transform.position;
        var view = GameCameras.instance != null ? GameCameras.instance.mainCamera : Camera.main; // arrive on camera
        float cam = view != null ? view.transform.position.x : heroAt.x;
        // The half screen less CameraMargin is the half-width of the x window around the camera.
        float half = ArenaInfo.HalfScreen - cameraMargin.Value;
        // Example: arena from 0 to 60, camera at 30, CameraMargin 4. Then half = 10.6, lo = max(2,
        // 19.4) = 19.4 and hi = min(58, 40.6) = 40.6.
        float lo = Mathf.Max(k.Arena.Left + 2f, cam - half), hi = Mathf.Min(k.Arena.Right - 2f, cam + half);
        // If the camera window and the arena's inner edges do not overlap, both candidates
        // collapse to one clamped x.
        if (lo > hi) lo = hi = Mathf.Clamp(cam, k.Arena.Left + 2f, k.Arena.Right - 2f);
        // The y is the arena floor plus a fixed 2.99 for floor arrivals, or plus the hover height
        // for stoops.
        float floor = k.Arena.Floor + (stoop ? (nuke ? nukeHeight.Value : hoverHeight.Value) : 2.99f);
        float beside = stoop ? stoopBeside.Value : slashBeside.Value;
        Vector2 best = default;
        float bestCost = float.MaxValue;
        foreach (float sgn in new[] { -1f, 1f })
        {
            // Example, carrying on from above with Hornet at 36 and SlashBeside 6.5: the spots are
            // 29.5 and 42.5 clamped to 40.6, with base costs 0.5 and 10.6.
            float x = Mathf.Clamp(heroAt.x + sgn * beside, lo, hi);
            var pos = new Vector2(x, floor);
            float cost = Mathf.Abs(x - cam); // nearer the camera's centre costs less
            // A spot too near Hornet costs 100 plus ten per unit short, which outweighs the
            // MinTravel penalty, so staying clear of her wins over travelling.
            if (Vector2.Distance(pos, heroAt) < minFromHero.Value) cost += 100f + (minFromHero.Value - Vector2.Distance(pos, heroAt)) * 10f;
            float d = Vector2.Distance(pos, here);
            // A spot too near his current place costs 50 plus five per unit short; any spot with
            // both penalties is the last choice.
            if (d < minTravel.Value) cost += 50f + (minTravel.Value - d) * 5f; // prefer the farther side (MinTravel)
            // The comparison is strict, so on equal cost the left spot, tried first, is kept.
            if (cost < bestCost) { bestCost = cost; best = pos; }
        }
        return best;
    }

    /// <summary>
    /// Her side of the vanish: the bind silk spinning about his origin, the silk dust, the haze,
    /// and the long silk towards the destination.
    /// </summary>
    private sealed class VanishFx
    {
        /// <summary>
        /// Each layer may come up empty when its source is not found; the Ready checks and null
        /// checks below keep the move running without it.
        /// </summary>
        private readonly TkFx silk;
        private readonly Strand thread;
        private readonly Aura haze;
        private readonly Puff dust;
        /// <summary>
        /// 1.5 when the Handmaiden's threads were found, otherwise 1; it multiplies LongSilkWidth.
        /// </summary>
        private readonly float threadThick; // the Handmaiden's threads are drawn thicker
        /// <summary>
        /// Set by Glow and cleared by Burst and Quiet.
        /// </summary>
        public bool Glowing { get; private set; } // the haze is lit (so its end flash follows)

        /// <summary>First Sinner's column of light (borrowed).</summary>
        public const string Column = "first_weaver_tele_flash";

        // the vanish's silk: the bind effect's spin and burst; the spin clip reaches its knot at
        // frame Knot, so the vanish runs up to it and the untie runs on from it
        private const string SpinClip = "Bind Silk FirstWeaver";
        private const string BurstClip = "Bind Flash";
        /// <summary>
        /// Frame numbers of the spin clip: Spin aims to reach Knot, and Untie plays from it; Fling
        /// is used only to measure the clip for the log.
        /// </summary>
        private const int Fling = 28, Knot = 32, Unwound = 25;

        /// <summary>
        /// Builds every layer under the arena's transform, then logs which sources were found and
        /// the silk's measured size.
        /// </summary>
        public VanishFx(Kit k)
        {
            var room = k.Arena.transform;
            var hero = HeroController.instance;
            // The silk is taken from Hornet's Bind Effects child; with no hero the silk layer is
            // built from null and stays not ready.
            var bind = hero != null ? hero.transform.Find("Bind Effects/Bind Silk") : null; // the Bind Effect owns the silk
            silk = new TkFx(bind != null ? bind.gameObject : null, room, 4, "Vanish Silk");
            // With Handmaiden as the source but no Silk Suck Threads loaded, the Hornet clip named
            // by LongSilkClip is used instead.
            var threads = threadSource.Value == ThreadSource.Handmaiden ? SuckThreads() : null;
            thread = threads != null
                ? new Strand(threads, threads.GetComponent<tk2dSpriteAnimator>().DefaultClip.name,
                             room, 2, "Vanish Long Silk", false)
                : new Strand(threadClip.Value, room, 2, "Vanish Long Silk", false);
            // SuckThreads is searched a second time here, so the thickness follows what is found
            // at this moment.
            threadThick = threadSource.Value == ThreadSource.Handmaiden && SuckThreads() != null ? 1.5f : 1f;
            haze = Aura.Make(room, "Vanish Haze", "Sprites-Screen",
                k.Self.GetComponent<MeshRenderer>());
            dust = new Puff(
                Puff.Find("Song Handmaiden", "Pt Break"),
                room, 2, "Vanish Silk Dust", "Wispy");

            if (!silk.Ready) ThirdAcolytePlugin.Log.LogWarning("sung vanish: Hornet's bind silk was not found; the vanish is drawn without its silk");
            if (!dust.Ready) ThirdAcolytePlugin.Log.LogWarning("sung vanish: the Song Handmaiden's silk dust was not found in his room; no dust is left behind");
            // The two measures serve only the log line below.
            var flung = silk.Measure(silk.Clip(SpinClip, 0, -1), Fling, Vector2.one);
            var knot = silk.Measure(silk.Clip(SpinClip, 0, -1), Knot, Vector2.one);
            ThirdAcolytePlugin.Log.LogInfo($"sung vanish: layers ready (silk {(silk.Ready ? "yes" : "no")}: at scale 1 its flung loop {flung.size.x:0.0}x{flung.size.y:0.0} u, its knot centred {knot.center.x:0.00},{knot.center.y:0.00} from its origin; haze {(haze != null ? "yes" : "no")}; dust {(dust.Ready ? "yes" : "no")}; column {(Borrow.Get<GameObject>(Column) != null ? "yes" : "no")}; long silk {thread.Describe()})");
        }

        /// <summary>
        /// The silk is scaled evenly by BindSilkScale.
        /// </summary>
        private static Vector2 Size => new Vector2(silkScale.Value, silkScale.Value);
        /// <summary>
        /// Small negative z offsets order the layers: silk at -0.01, burst at -0.02, column at
        /// -0.03 and haze at -0.05.
        /// </summary>
        private static Vector3 Origin(Vector3 knotAt, bool mirror)
            => knotAt + new Vector3(0f, 0f, -0.01f);

        /// <summary>Starts the spin so the silk reaches its knot in untilKnot seconds.</summary>
        public void Spin(Vector3 at, float untilKnot, bool mirror)
        {
            var spin = silk.Clip(SpinClip, 0, -1);
            if (spin == null) return;
            // The spin starts part-way into the clip so that it lands on Knot after untilKnot
            // seconds. Example at 30 fps with 0.47 s: floor(14.1) = 14, so it starts at frame 18.
            // A long lead is clamped to frame 0.
            int frame = Mathf.Max(0, Knot - Mathf.FloorToInt(untilKnot * spin.fps));
            silk.Play(silk.Clip(SpinClip, frame, -1), Origin(at, mirror), Size, mirror);
        }

        /// <summary>The haze over him, building to its peak at the flash.</summary>
        public void Glow(Vector3 at, float untilFlash)
        {
            // Four keys with the defaults (peak 0.5, size 2.4) and untilFlash 0.47: 0 and 1.2 at 0
            // s, 0.175 and 1.8 at 0.282 s, 0.5 and 2.4 at 0.47 s, held for one more second.
            Glowing = true;
            haze?.Run(new Vector3(at.x, at.y, at.z - 0.05f), Color.white,
                      new Aura.Key(0f, 0f, hazeSize.Value * 0.5f),
                      new Aura.Key(untilFlash * 0.6f, hazePeak.Value * 0.35f, hazeSize.Value * 0.75f),
                      new Aura.Key(untilFlash, hazePeak.Value, hazeSize.Value),
                      new Aura.Key(untilFlash + 1f, hazePeak.Value, hazeSize.Value)); // held to the flash
        }

        /// <summary>A fine thread drawn from where he leaves to where he will appear, for the whole unseen (very low fill-alpha).</summary>
        public void Thread(Vector3 from, Vector3 to)
            => thread.Play(from, to, threadWidth.Value * threadThick, threadAlpha.Value);

        /// <summary>The Song Handmaiden's silk-pull threads, found among the loaded animators (display only).</summary>
        private static GameObject SuckThreads()
        {
            // Takes the first loaded animator on an object named Silk Suck Threads in a valid
            // scene with a library and a default clip; if none is found, it returns null.
            foreach (var found in Resources.FindObjectsOfTypeAll<tk2dSpriteAnimator>())
                if (found && found.gameObject.name == "Silk Suck Threads" && found.gameObject.scene.IsValid()
                    && found.Library != null && found.DefaultClip != null)
                    return found.gameObject;
            return null;
        }

        /// <summary>The flash where he was: the bind silk's burst, the column of light, a puff of silk dust.</summary>
        public void Burst(Vector3 chest, Vector3 origin)
        {
            // The haze stops at the burst, so from here on the interrupt handler no longer cancels
            // the body flash.
            Glowing = false;
            haze?.Stop();
            silk.Play(silk.Clip(BurstClip, 0, -1), chest + new Vector3(0f, 0f, -0.02f),
                      new Vector2(burstScale.Value, burstScale.Value), false);
            var bolt = Borrow.Get<GameObject>(Column);
            if (bolt != null)
            {
                // The column comes from the object pool; only its x scale is widened, by
                // FlashWidth.
                var col = ObjectPool.Spawn(bolt, origin + new Vector3(0f, 0f, -0.03f));
                var scale = bolt.transform.localScale; // wider for his body
                col.transform.localScale = new Vector3(scale.x * flashWidth.Value, scale.y, scale.z);
            }
            else
                // no column: a small shake instead
                Shake.Do(GlobalSettings.Camera.SmallShake, silk.Library);
            // The dust is played at chest height, not at his feet.
            dust.Play(chest, dustScale.Value);
        }

        /// <summary>The knot unwinds about him.</summary>
        public void Untie(Vector3 at, bool mirror)
        {
            // Played with the spin clip's Knot and Unwound frames and a final 0 argument, which
            // Spin does not pass.
            silk.Play(silk.Clip(SpinClip, Knot, Unwound), Origin(at, mirror), Size, mirror, 0f);
        }

        /// <summary>Stops every layer at once.</summary>
        public void Quiet()
        {
            Glowing = false;
            silk.Quiet();
            thread.Quiet();
            haze?.Stop();
            dust.Quiet();
        }
    }

    /// <summary>
    /// Keeps his body box off while he is intangible, checked every physics step and frame, late
    /// in the execution order; logs how many physics steps the box was found on.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    private sealed class BoxOff : MonoBehaviour
    {
        /// <summary>
        /// Set by Hide each time it switches the keeper on.
        /// </summary>
        public Collider2D Box;
        private bool on;
        private int leaks;

        /// <summary>
        /// Any change of On resets the leak count; turning it off first logs how many physics steps
        /// the box was found on.
        /// </summary>
        public bool On
        {
            get => on;
            set
            {
                if (on && !value && leaks > 0)
                    ThirdAcolytePlugin.Log.LogWarning($"sung vanish: his body box was on for {leaks} physics step(s) while he was intangible");
                on = value;
                leaks = 0;
            }
        }

        /// <summary>
        /// A leak is counted only in FixedUpdate and before Hold, so it counts physics steps in
        /// which something had enabled the box again.
        /// </summary>
        void FixedUpdate() { if (on && Box != null && Box.enabled) leaks++; Hold(); }
        void Update() => Hold();
        void LateUpdate() => Hold();

        private void Hold()
        {
            // Does nothing while On is false, which is why Show turns On off before it enables the
            // collider.
            if (on && Box != null && Box.enabled) Box.enabled = false;
        }
    }

}
