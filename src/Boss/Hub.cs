/*
 * Runs the boss's decision loop as PlayMaker states: an idle, then a Decide state, then one of
 * three weighted menus chosen by horizontal distance to the player. The flow is Idle → Decide → a
 * menu or a direct route, with moves returning through Move End to Idle and hops returning
 * straight to Decide. Kit carries the shared per-fight state that the menus and gates read: phase,
 * last move and its streak, hop count and a forced next pick. The Ready/Due delegates default to
 * "not ready" until other parts replace them. Wire must run after every part has filled Kit.Entry,
 * because it builds the choice states' exits from that map.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HutongGames.PlayMaker;
using Silksong.FsmUtil;
using ThirdAcolyte.Boss.Moves;
using ThirdAcolyte.Core;
using ThirdAcolyte.Lab;
using UnityEngine;

namespace ThirdAcolyte.Boss;

/// <summary>
/// The designed boss's own brain: the idle, the decision by distance and its three menus.
/// </summary>
internal sealed class Hub : Part
{
    public override string Name => "Hub";

    static ConfigEntry<float> idle1, idle2, idle3, closeUnder, farFrom, cameraMargin;
    static ConfigEntry<int> maxHops;
    static ConfigEntry<float> wCloseGuard, wCloseDome, wCloseSlash, wCloseVanish, wCloseEvade,
        wMidSlash, wMidDome, wMidVanish, wMidGuard, wFarStoop, wFarHop, wFarVanish, wFarCut, wFarEvade;
    static ConfigEntry<bool> logDecisions, vanishMenus;
    static ConfigEntry<float> wMidCut, wMidRune, wMidEvade;
    static ConfigEntry<string> forcedAfter;
    /// <summary>
    /// Cache of the last ForcedAfter text that was parsed; when it differs from the config value,
    /// the dictionary is rebuilt.
    /// </summary>
    static string forcedRead = "";
    /// <summary>
    /// Move name → skip count parsed from ForcedAfter, compared ordinally so names must match case
    /// exactly.
    /// </summary>
    static readonly Dictionary<string, int> forced = new(StringComparer.Ordinal);
    public const string NukeMove = "Rune Stoop";  // the menus write through it
    /// <summary>
    /// The repeat check for the slash option follows whichever name this returns, so a fast blade
    /// and a plain slash keep separate streaks.
    /// </summary>
    static string SlashMove(Kit k) => SungBlade.FastNow(k) ? "Sung Blade" : "Reach Slash";
    static ConfigEntry<int> vanishFrom;

    /// <summary>
    /// Gates for the menus; each stays false (or 0 for PhaseDue) until another part assigns it, so
    /// an unassigned gate removes its option.
    /// </summary>
    public static Func<Kit, bool> DomeReady = _ => false;
    public static Func<Kit, bool> GuardReady = _ => false;
    public static Func<Kit, bool> StoopReady = _ => false;
    public static Func<Kit, bool> RuneReady = _ => false;
    public static Func<Kit, bool> VanishReady = _ => false;
    public static Func<Kit, bool> CutReady = _ => false;
    public static Func<Kit, int> PhaseDue = _ => 0;
    public static Func<Kit, bool> BurstDue = _ => false;

    /// <summary>
    /// Parses entries of the form "name count" split on commas. The last space separates the count,
    /// so "Reach Slash 5" gives key "Reach Slash" and 5. A count below 1 is raised to 1. An entry
    /// with no number or no name is skipped. A later duplicate replaces an earlier one. Any move
    /// the text does not name gets the caller's fallback.
    /// </summary>
    static int ForcedAfter(string move, int fallback)
    {
        if (forcedRead != forcedAfter.Value)
        {
            forcedRead = forcedAfter.Value;
            forced.Clear();
            foreach (var item in forcedRead.Split(','))
            {
                var entry = item.Trim();
                int space = entry.LastIndexOf(' ');
                // space > 0 rejects an entry that starts with its number or has no space at all.
                if (space > 0 && int.TryParse(entry.Substring(space + 1), out int count))
                    forced[entry.Substring(0, space).Trim()] = Mathf.Max(1, count);
            }
        }
        return forced.TryGetValue(move, out int after) ? after : fallback;
    }

    /// <summary>
    /// Only binds entries; values are read live at each decision, so edits take effect on the next
    /// idle or pick.
    /// </summary>
    public override void Bind(ConfigFile config)
    {
        idle1 = config.Bind("5. Brain", "IdleP1", 0.4f, ""
            + "Hub idle in phase 1, seconds (Second Sentinel's and Last Judge's own 0.4; Team Cherry's "
            + "duelists 0.3-0.75). A hit doesn't end it.");
        idle2 = config.Bind("5. Brain", "IdleSecondsP2", 0.2f, ""
            + "Hub idle in phase 2, seconds (phase 1's halved: Team Cherry cuts 30-60 % per phase band; "
            + "First Sinner's and Karmelita's later phases 0.25, Signis 0.1).");
        idle3 = config.Bind("5. Brain", "IdleSecondsP3", 0.2f, ""
            + "Hub idle in phase 3, seconds (the same as phase 2: the idle is cut once, at phase 2).");
        // the line his own attacks cross, and how much of the field he waits out on hops
        closeUnder = config.Bind("5. Brain", "CloseUnder", 5f, ""
            + "Hornet nearer than this (u) → the CLOSE menu (guard, dome, slash). The game's "
            + "duelists split at 5-6 u.");
        farFrom = config.Bind("5. Brain", "FarFrom", 9f, ""
            + "Hornet this far or farther (u) → the FAR menu (stoop, close in). 9 u is his blade's "
            + "full reach.");
        cameraMargin = config.Bind("5. Brain", "CameraMargin", 4f, ""
            + "No attack starts unless he is at least this far inside the camera's view (u); "
            + "otherwise he hops in.");
        maxHops = config.Bind("5. Brain", "MaxHops", 2, ""
            + "Hops in a row before a fresh decision.");
        // three tables, nothing hard-coded: each menu's weights, here. A gate that fails
        // removes the option and its weight; the line — reach, range — is theirs.
        wCloseGuard = config.Bind("5. Brain", "CloseGuard", 0.21f, ""
            + "CLOSE menu weight: Guard (his parry stance).");
        wCloseDome = config.Bind("5. Brain", "CloseDome", 0.30f, ""
            + "CLOSE menu weight: Silk Dome.");
        wCloseSlash = config.Bind("5. Brain", "CloseSlash", 0.30f, ""
            + "CLOSE menu weight: Reach Slash.");
        wCloseVanish = config.Bind("5. Brain", "CloseVanish", 0.20f, ""
            + "CLOSE menu weight from phase 2: Sung Vanish.");
        wCloseEvade = config.Bind("5. Brain", "CloseEvade", 0.25f, ""
            + "CLOSE menu weight: Wing Evade (he leaps back on his wings; the silk his wings "
            + "leave pops in a flash and a spear appears in it).");
        wMidSlash = config.Bind("5. Brain", "MidSlash", 0.70f, ""
            + "MID menu weight: Reach Slash.");
        wMidDome = config.Bind("5. Brain", "MidDome", 0.20f, ""
            + "MID menu weight: Silk Dome (only within 7 u, with room to escape).");
        wMidVanish = config.Bind("5. Brain", "MidVanish", 0.30f, ""
            + "MID menu weight from phase 2: Sung Vanish.");
        wMidGuard = config.Bind("5. Brain", "MidGuard", 0.056f, ""
            + "MID menu weight: Guard (he holds his stance and dares her; keeps the menu live "
            + "when she's cornered and the dome has no room).");
        wFarStoop = config.Bind("5. Brain", "FarStoop", 0.60f, ""
            + "FAR menu weight: Stoop Dive.");
        wFarHop = config.Bind("5. Brain", "FarHop", 0.40f, ""
            + "FAR menu weight: hop in, then decide again.");
        wFarVanish = config.Bind("5. Brain", "FarVanish", 0.35f, ""
            + "FAR menu weight from phase 2: Sung Vanish.");
        wFarCut = config.Bind("5. Brain", "FarBlade", 0.30f, ""
            + "FAR menu weight from its phase (Move: Sung Blade): the Sung Blade, "
            + "a charged slash that throws a blade across the hall.");
        logDecisions = config.Bind("5. Brain", "LogDecisions", true, ""
            + "Write each decision into the log and the BossLab recording (for "
            + "tools/spec_check.py and tuning).");
        vanishMenus = config.Bind("5. Brain", "TeleportInMenus", true, ""
            + "The menus offer the Sung Vanish (one teleport and its strike; Move: Sung Vanish / MaxLinks) "
            + "from TeleportFromPhase. Off: the teleport only answers a parried hit.");
        // The range keeps the phase gate between 1 and 3; with 1 the teleport is offered from the
        // fight's start.
        vanishFrom = config.Bind("5. Brain", "TeleportFromPhase", 1,
            new ConfigDescription("The phase from which the menus offer the Sung Vanish.",
                new AcceptableValueRange<int>(1, 3)));
        wMidCut = config.Bind("5. Brain", "MidBlade", 0.25f, ""
            + "MID menu weight from its phase (Move: Sung Blade / OfferedFromPhase"
            + "): the Sung Blade (at far range alone it was 1-3 % of his moves, too rare for phase 2's headline verb).");
        // The default text is built from NukeMove, so renaming that constant keeps the forced
        // count tied to the same move.
        forcedAfter = config.Bind("5. Brain", "ForcedAfter",
            "Reach Slash 5, Guard 12, Silk Dome 6, Sung Vanish 6, Wing Evade 5, Sung Blade 6, Stoop Dive 6, " + NukeMove + " 4", ""
            + "Each move is forced once it has been skipped this many menu picks (counted across the "
            + "CLOSE, MID and FAR menus, restarting whenever it begins by any route; forced only when on "
            + "offer where she stands). Team Cherry's: about a table's option count plus one (Lace 1 4, "
            + "Lace 2 5, Second Sentinel 6-7, Lost Lace 8), Lace 1's counters shared between her close "
            + "and far tables.");
        wMidRune = config.Bind("5. Brain", "MidRune", 0.25f, ""
            + "MID menu weight from its phase (Move: Stoop Dive / Rune Landing, "
            + "RuneFromPhase), only when the nuke can be (nothing lingering): the Rune Stoop, always the "
            + "nuke since 2026-10-19 (until then its take-off rolled the nuke or the plain dive). 0: far "
            + "range only.");
        wMidEvade = config.Bind("5. Brain", "MidEvade", 0.25f, ""
            + "MID menu weight: the Wing Evade as a projectile (its soul wisp, thrown even with others out), "
            + "weighted as his charged slash (MidBlade); owed after 5 and never twice running, as at every "
            + "range. Needs room behind him (Move: Wing Evade / MinRoom). 0: close range only.");
        wFarEvade = config.Bind("5. Brain", "FarEvade", 0.30f, ""
            + "FAR menu weight: the Wing Evade as a projectile (its soul wisp, thrown even with others out), "
            + "weighted as his charged slash (FarBlade); owed after 5 and never twice running, as at every "
            + "range. Needs room behind him. 0: close range only.");
    }

    /// <summary>
    /// Builds the states, menus and the hop route. Transitions to states that other parts own are
    /// added later by Wire from k.Entry.
    /// </summary>
    public override void Build(Kit k)
    {
        // Idle: rest, then choose
        var idle = k.Adopt(Name, "Idle");
        // The stock idle's actions and exits are emptied so only the wait below can finish it and
        // only the Decide route leaves it.
        idle.Actions = new FsmStateAction[0];
        idle.Transitions = new FsmTransition[0];                            // the decision alone owns the exit
        // The 0.6 s here is overwritten on every entry by the phase's configured idle.
        var wait = Steps.Wait(0.6f);
        idle.AddAction(new Do
        {
            What = "faces Hornet and plays Idle; waits IdleP1/2/3 by phase",
            Enter = () =>
            {
                k.FaceHero();
                k.Play("Idle");
                // Only horizontal speed is zeroed, so a boss that lands in the idle still falls.
                if (k.Body != null) k.Body.linearVelocity = new Vector2(0f, k.Body.linearVelocity.y);
                // Phase 3 or higher uses idle3, phase 2 uses idle2, anything else uses idle1; with
                // the defaults that is 0.4 s, then 0.2 s.
                wait.time.Value = k.Phase >= 3 ? idle3.Value : k.Phase == 2 ? idle2.Value : idle1.Value;
            },
        });
        idle.AddAction(wait);
        // Runs on exit, so the guard drops whether the wait finished or something else pulled the
        // state away.
        idle.AddAction(new Do { What = "his guard, if a blocked swing raised it, never outlives the idle",
            Exit = () => Guard.Lower(k) });

        // Moves end by reaching this state; its FINISHED always goes back to the idle.
        k.MoveEnd = k.New(Name, "Move End");
        k.MoveEnd.AddAction(new Do { What = "a move has ended" });
        k.MoveEnd.AddTransition("FINISHED", "Idle");

        // — the decision —

        k.Decide = k.New(Name, "Decide");
        var closeChoice = k.New(Name, "Close Choice");
        var midChoice = k.New(Name, "Mid Choice");
        var farChoice = k.New(Name, "Far Choice");

        // Idle has no other exit, so every pick passes through one idle wait first.
        idle.AddTransition("FINISHED", k.Decide.Name);                     // the normal way out of the idle
        k.Decide.AddAction(new Do
        {
            What = "chooses: a phase gate → its roar; a forced opener; the Choir Burst's turn; "
                + "Hornet above him → dome; off camera → hop in; else the menu by distance (CLOSE / MID / FAR)",
            Enter = () =>
            {
                // Horizontal distance only; when there is no player DX is 0, which falls into the
                // CLOSE menu.
                float d = Mathf.Abs(k.DX);
                k.Decisions++;
                // Cross-ups are counted per decision and restart here.
                k.CrossUps = 0;
                string picked;
                int due = PhaseDue(k);
                string requested = Practice.Pick();
                // Picks go in priority order: a practice request, a due phase roar unless practice
                // locks the phase, the forced next pick, a due burst, anti-air, a hop back on
                // camera, then the distance menus. Each named route needs a k.Entry key, except
                // ANTI AIR and the menus.
                if (requested != null && k.Entry.ContainsKey(requested))
                    picked = requested;
                else if (due >= 2 && Practice.PhaseLock == 0 && k.Entry.ContainsKey("ROAR P" + due))
                    picked = "ROAR P" + due;
                else if (k.ForcedNext != null && k.Entry.ContainsKey(k.ForcedNext))
                    picked = k.ForcedNext;
                else if (BurstDue(k) && k.Entry.ContainsKey("BURST"))
                    picked = "BURST";
                else if (k.HeroAbove() && k.LastMove != "Silk Dome" && DomeReady(k))
                    picked = "ANTI AIR";
                else if (!k.OnCamera(cameraMargin.Value) && k.Hops < maxHops.Value && d >= 7f)
                    picked = "HOP";
                else if (d < closeUnder.Value) picked = "CLOSE";
                else if (d < farFrom.Value || k.Hops >= maxHops.Value) picked = "MID";
                else picked = "FAR";
                // ForcedNext is cleared whenever the chosen event equals it, whichever branch
                // chose it.
                if (picked == k.ForcedNext) k.ForcedNext = null;
                if (logDecisions.Value)
                    LabBridge.Note(k.Self, $"decide: P{k.Phase} distance {d:0.0}, above {k.HeroAbove()}, " +
                        $"last {k.LastMove}, hops {k.Hops} → {picked}");
                // Decide has exits only for CLOSE, MID and FAR here; every other event needs the
                // transitions that Wire adds, or nothing matches.
                k.Fsm.SendEvent(picked);
            },
        });
        k.Decide.AddTransition("CLOSE", closeChoice.Name);
        k.Decide.AddTransition("MID", midChoice.Name);
        k.Decide.AddTransition("FAR", farChoice.Name);

        // The shared skip counter reads its thresholds through the parsed config; its own fallback
        // covers moves the text leaves out.
        k.Owed.ForcedAfter = (move, fallback) => ForcedAfter(move, fallback);
        // Called when the shared counter forces a move; n is the number of picks it was skipped.
        k.Owed.Forced = (evt, n) =>
        {
            if (logDecisions.Value)
                LabBridge.Note(k.Self, $"decide: {evt} forced, skipped {n} picks");
        };

        // — the three menus —

        Table.Add(closeChoice, capsInWeights: true, k.Owed,
            new Option("SLASH", () => WeightIf(k.Allows(SlashMove(k), 2), wCloseSlash.Value), maxInARow: 2, forcedAfter: 5, "Reach Slash"),
            new Option("GUARD", () => WeightIf(GuardReady(k) && k.Allows("Guard", 1), wCloseGuard.Value), maxInARow: 1, forcedAfter: 7, "Guard"),
            new Option("DOME", () => WeightIf(DomeReady(k) && k.Allows("Silk Dome", 1), wCloseDome.Value), maxInARow: 1, forcedAfter: 6, "Silk Dome"),
            new Option("VANISH", () => WeightIf(vanishMenus.Value && k.Phase >= vanishFrom.Value && VanishReady(k) && k.Allows("Sung Vanish", 1), wCloseVanish.Value), maxInARow: 1, forcedAfter: 6, "Sung Vanish"),
            new Option("EVADE", () => WeightIf(WingEvade.Ready(k) && k.Allows("Wing Evade", 1), wCloseEvade.Value), maxInARow: 1, forcedAfter: 5, "Wing Evade"));

        Table.Add(midChoice, capsInWeights: true, k.Owed,
            new Option("SLASH", () => WeightIf(k.Allows(SlashMove(k), 2), wMidSlash.Value), maxInARow: 2, forcedAfter: 5, "Reach Slash"),
            new Option("DOME", () => WeightIf(DomeReady(k) && k.Allows("Silk Dome", 1), wMidDome.Value), maxInARow: 1, forcedAfter: 6, "Silk Dome"),
            new Option("VANISH", () => WeightIf(vanishMenus.Value && k.Phase >= vanishFrom.Value && VanishReady(k) && k.Allows("Sung Vanish", 1), wMidVanish.Value), maxInARow: 1, forcedAfter: 6, "Sung Vanish"),
            new Option("CUT", () => WeightIf(CutReady(k) && k.Allows("Sung Blade", 1), wMidCut.Value), maxInARow: 1, forcedAfter: 6, "Sung Blade"),
            new Option("NUKE", () => WeightIf(RuneReady(k) && StoopReady(k) && k.Allows("Stoop Dive", 1), wMidRune.Value), maxInARow: 1, forcedAfter: 4, NukeMove),
            new Option("EVADE", () => WeightIf(WingEvade.Ready(k) && k.Allows("Wing Evade", 1), wMidEvade.Value), maxInARow: 1, forcedAfter: 5, "Wing Evade"),
            new Option("GUARD", () => WeightIf(GuardReady(k) && k.Allows("Guard", 1), wMidGuard.Value), maxInARow: 1, forcedAfter: 7, "Guard"),   // keeps the menu live in the corner
            new Option("STEP", () => WeightIf(k.Hops < maxHops.Value && Mathf.Abs(k.DX) >= 5f, 0.10f), maxInARow: 1, forcedAfter: 99, null));  // a sliver

        // HOP is likewise untracked; once the hop limit is reached its weight drops to 0.
        Table.Add(farChoice, capsInWeights: true, k.Owed,
            new Option("HOP", () => WeightIf(k.Hops < maxHops.Value, wFarHop.Value), maxInARow: 2, forcedAfter: 99, null),
            // the stoop's weight is shared with the nuke while the nuke is ready
            new Option("STOOP", () => WeightIf(StoopReady(k) && k.Allows("Stoop Dive", 1), wFarStoop.Value * (RuneReady(k) ? 1f - RuneLanding.FarShare : 1f)), maxInARow: 1, forcedAfter: 6, "Stoop Dive"),
            new Option("NUKE", () => WeightIf(RuneReady(k) && StoopReady(k) && k.Allows("Stoop Dive", 1), wFarStoop.Value * RuneLanding.FarShare), maxInARow: 1, forcedAfter: 4, NukeMove),
            new Option("VANISH", () => WeightIf(vanishMenus.Value && k.Phase >= vanishFrom.Value && VanishReady(k) && k.Allows("Sung Vanish", 1), wFarVanish.Value), maxInARow: 1, forcedAfter: 6, "Sung Vanish"),
            new Option("CUT", () => WeightIf(CutReady(k) && k.Allows("Sung Blade", 1), wFarCut.Value), maxInARow: 1, forcedAfter: 6, "Sung Blade"),
            new Option("EVADE", () => WeightIf(WingEvade.Ready(k) && k.Allows("Wing Evade", 1), wFarEvade.Value), maxInARow: 1, forcedAfter: 5, "Wing Evade"));

        // — the hop, made his own: he faces her before every hop, and the count is his —

        k.Adopt(Name, "Hop").InsertAction(0, new Do
        {
            What = "faces Hornet and counts the hop",
            Enter = () => { k.FaceHero(); k.Hops++; },
        });
        // the end of the hop goes straight back to the decision
        k.Fsm.ChangeTransition("Hop", "FINISHED", k.Decide.Name);
        // STEP uses the same hop state, so it also counts toward the hop limit and returns to
        // Decide.
        k.Entry["HOP"] = "Hop";
        k.Entry["STEP"] = "Hop";
    }

    /// <summary>
    /// Call after every part has registered its k.Entry routes. For each chooser state, any Entry
    /// event without an exit gets one to its route state. Existing transitions, such as Decide's
    /// three menus, are left as they are.
    /// </summary>
    public static void Wire(Kit k)
    {
        // the choose-states' own exits: a silent event matches no transition and freezes the fight
        var choosers = new[] { k.Decide, k.Fsm.MustGetState("Close Choice"), k.Fsm.MustGetState("Mid Choice"), k.Fsm.MustGetState("Far Choice") };
        foreach (var s in choosers)
            foreach (var entry in k.Entry)
                if (s.GetTransition(entry.Key) == null) s.AddTransition(entry.Key, entry.Value);
    }

    // shared helpers for the menus

    internal static float WeightIf(bool on, float w)
    {
        return on ? w : 0f;
    }
}

/// <summary>The Hub's shared context: the fight's objects and named handles.</summary>
internal sealed class Kit
{
    public readonly PlayMakerFSM Fsm;
    public readonly GameObject Self;
    public readonly Acolyte Boss;                 // its per-fight state (Acolyte.cs)
    public readonly HealthManager Health;
    public readonly Rigidbody2D Body;
    public readonly tk2dSpriteAnimator Anim;
    public readonly DamageHero Touch;

    public FsmState MoveEnd;
    public FsmState Decide;

    /// <summary>
    /// State name → the move that owns it, filled by New, Adopt and Copy.
    /// </summary>
    public readonly Dictionary<string, string> MoveOf = new();
    /// <summary>
    /// The source that Wire turns into exits from Decide and the three choice states.
    /// </summary>
    public readonly Dictionary<string, string> Entry = new();   // menu / strike-point event -> route state
    public int Phase = 1;
    public string LastMove = "";
    /// <summary>
    /// How many times LastMove has begun in a row, read by Allows.
    /// </summary>
    public int Streak;
    /// <summary>
    /// Hops since the last move began; the hop state increments it and Began resets it.
    /// </summary>
    public int Hops;
    public int CrossUps;
    public readonly SharedCounts Owed = new();
    public string ForcedNext;
    public RandomAudioClipTable Chant;
    public int Decisions;

    /// <summary>
    /// Clean-ups registered by moves; Interrupt runs all of them in the order they were added.
    /// </summary>
    private readonly List<Action> interrupts = new();   // his active moves' clean-ups (statics outlive the fight, and the boss is pooled)

    public Kit(PlayMakerFSM fsm)
    {
        Fsm = fsm;
        Self = fsm.gameObject;
        // The Acolyte component is the only required one; the others may be null and are checked
        // where they are used.
        Boss = Self.GetComponent<Acolyte>() ?? throw new InvalidOperationException("no Acolyte component");
        Health = Self.GetComponent<HealthManager>();
        Body = Self.GetComponent<Rigidbody2D>();
        Anim = Self.GetComponent<tk2dSpriteAnimator>();
        Touch = Self.GetComponent<DamageHero>();
    }

    /// <summary>His box while this boss fight is on (ArenaInfo.cs): set when the FSM comes alive.</summary>
    public ArenaInfo Arena => Boss.Arena;

    // — FSM construction —

    public FsmState New(string move, string name)
    {
        // Adds a fresh state and records which move owns it.
        var s = Fsm.AddState(name);
        MoveOf[name] = move;
        return s;
    }

    /// <summary>
    /// Looks up an existing stock state and claims it for a move.
    /// </summary>
    public FsmState Adopt(string move, string stock)
    {
        var s = Fsm.MustGetState(stock);
        MoveOf[stock] = move;
        return s;
    }

    public FsmState Copy(string move, string stock, string name)
    {
        var s = Fsm.CopyState(stock, name);
        MoveOf[name] = move;
        return s;
    }

    public void Global(string evt, FsmState to)
    {
        // The global transitions are an array, so a new one is added by writing back a copy with
        // it appended.
        Fsm.Fsm.GlobalTransitions =
        [
            .. Fsm.Fsm.GlobalTransitions,
            new FsmTransition { FsmEvent = FsmEvent.GetFsmEvent(evt), ToState = to.Name, ToFsmState = to },
        ];
    }

    // — move bookkeeping (an immediate repeat only via hop/step) —

    public void Began(string move)
    {
        // Example: Guard begins after Guard → Streak 2; a different move resets it to 1. The hop
        // action in this class only counts Hops and does not call Began.
        Streak = move == LastMove ? Streak + 1 : 1;
        LastMove = move;
        Hops = 0;
        Owed.Began(move);
    }

    public bool Allows(string move, int maxInARow)
    {
        // Example with maxInARow 2: after one slash Streak is 1 < 2, so it is allowed; after two
        // it is blocked until another move begins.
        return LastMove != move || Streak < maxInARow;      // counts consecutive uses, not gaps; hops excluded
    }

    public void BodyHurts()
    {
        // a weapon can deal 0; the body never should
        if (Touch != null && Touch.damageDealt < 1) Touch.damageDealt = 1;
    }

    public void OnInterrupt(Action stop)
    {
        interrupts.Add(stop);
    }

    public void Interrupt()
    {
        // mid-move: each active move's clean-up runs
        foreach (var stop in interrupts)
        {
            // Each clean-up runs in its own try, so one failure is logged and the rest still run.
            try { stop(); }
            catch (Exception e) { ThirdAcolytePlugin.Log.LogError($"acolyte: interrupt clean-up failed: {e}"); }
        }
    }

    // — animation and voice —

    public void Play(string clip)
    {
        if (Anim != null && Anim.GetClipByName(clip) is not null)
        {
            // Resume comes first because Hold leaves the animator paused, and Play alone would not
            // restart it.
            Anim.Resume();
            Anim.Play(clip);
        }
        else ThirdAcolytePlugin.Log.LogWarning($"acolyte: no clip called {clip}");
    }

    public void PlayFrom(string clip, int frame)
    {
        var animClip = Anim != null ? Anim.GetClipByName(clip) : null;
        // A missing clip falls back to Play, which logs the warning.
        if (animClip is null) { Play(clip); return; }
        Anim.Resume();
        // The frame is clamped to the clip, so out-of-range frames start at the first or last
        // frame.
        Anim.PlayFromFrame(animClip, Mathf.Clamp(frame, 0, animClip.frames.Length - 1));
    }

    /// <summary>Play a clip from a frame and freeze there.</summary>
    public void Hold(string clip, int frame)
    {
        var whole = Anim != null ? Anim.GetClipByName(clip) : null;
        // An empty clip would have no frame to clamp to, so it goes to Play instead.
        if (whole is null || whole.frames.Length == 0) { Play(clip); return; }
        var at = whole.frames[Mathf.Clamp(frame, 0, whole.frames.Length - 1)];
        Anim.PlayFromFrame(whole, Mathf.Clamp(frame, 0, whole.frames.Length - 1));
        Anim.Pause();
        // After the pause, the sprite is set directly to that frame so the held pose shows at
        // once.
        if (Anim.Sprite != null) Anim.Sprite.SetSprite(at.spriteCollection, at.spriteId);
    }

    public AudioSource Voice()
    {
        // The voice source comes from the FSM's "Audio Loop Voice" object; null if the variable or
        // its object is missing.
        var loop = Fsm.FsmVariables.FindFsmGameObject("Audio Loop Voice");
        return loop != null && loop.Value != null ? loop.Value.GetComponent<AudioSource>() : null;
    }

    public void Say(RandomAudioClipTable table, float volumeScale = 1f)
    {
        var mouth = Voice();
        var whole = table != null ? table.SelectClip(true) : null;
        if (mouth == null || whole == null) return;
        mouth.pitch = table.SelectPitch();
        mouth.volume = table.SelectVolume() * volumeScale;
        // PlayOneShot layers the line over whatever the source is already playing without
        // replacing its clip.
        mouth.PlayOneShot(whole);
    }

    // — the Choir's phrase: the chant through his own mouth, ended on its own clock via SetScheduledEndTime —

    public void SingPhrase(float from, float to)
    {
        var mouth = Voice();
        var whole = Chant != null ? Chant.SelectClip(true) : null;
        if (mouth == null || whole == null || to <= from) return;
        mouth.Stop();
        mouth.loop = false;
        mouth.clip = whole;
        mouth.pitch = Voices.VoicePitch;
        // The start is kept just inside the clip so setting time cannot fall past its end.
        mouth.time = Mathf.Clamp(from, 0f, whole.length - 0.01f);
        mouth.Play();
        // At pitch 0.82 the clip plays slower, so the span lasts (to−from)/0.82 s of DSP time: a
        // span from 1 s to 3 s ends about 2.44 s after it starts.
        mouth.SetScheduledEndTime(AudioSettings.dspTime + (to - from) / Voices.VoicePitch);
    }

    // — geometry and the table —

    public GameObject Child(string path)
    {
        // Path is relative to the boss's transform; null if no child matches.
        var t = Self.transform.Find(path);
        return t != null ? t.gameObject : null;
    }

    public void FaceHero()
    {
        var hero = HeroController.instance;
        if (hero == null) return;
        var s = Self.transform.localScale;
        float ax = Mathf.Abs(s.x);
        // Keeps the scale's size and sets its sign: negative x when the player is to the right,
        // positive otherwise, including when exactly level.
        Self.transform.localScale = new Vector3(hero.transform.position.x > Self.transform.position.x ? -ax : ax, s.y, s.z);
    }

    public float DX
    {
        get
        {
            // Signed: positive when the player is to the right; 0 when there is no player.
            if (HeroController.instance == null) return 0f;
            return HeroController.instance.transform.position.x - Self.transform.position.x;
        }
    }

    public bool HeroAbove()
    {
        // True only if the "Above Range" alert exists and reports the player inside it.
        var above = AlertRange.Find(Self, "Above Range");
        return above != null && above.IsHeroInRange();
    }

    public float RoomToward(float side)
    {
        float x = Self.transform.position.x;
        // Distance to the arena wall on that side, less 0.7 u: with Right at 20 and x at 15, room
        // to the right is 4.3. It can be negative.
        return side >= 0f ? Arena.Right - 0.7f - x : x - (Arena.Left + 0.7f);
    }

    public bool OnCamera(float margin)
    {
        var cam = GameCameras.instance != null ? GameCameras.instance.mainCamera : Camera.main;
        if (cam == null) return true;
        // Horizontal only: with the default margin of 4 he counts as on camera within 10.6 u of
        // the camera's x. With no camera found he always counts as on camera.
        return Mathf.Abs(Self.transform.position.x - cam.transform.position.x) <= ArenaInfo.HalfScreen - margin;
    }

}
