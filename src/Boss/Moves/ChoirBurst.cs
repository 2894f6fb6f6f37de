/*
 * Builds a boss move out of three PlayMaker states (cast, release, recover) and a pool of orbs
 * that keeps running on its own clock after the boss has moved on. On entering the cast, spots are
 * chosen either around the player and behind the boss, or in lanes across the arena. Each spot is
 * a position, a radius and a delay, listed in burst order; Choir.Summon shows them one by one. The
 * release calls Choir.Arm, which gives each blooming orb its burst time and pitch. After that a
 * Driver component calls Choir.Step every frame, moving each orb through Bloom, Wait, Burst, Fade
 * and back to Off, and switches itself off once no orb is busy. Bind must run before Build, and
 * every setting is read again at each use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using Silksong.FsmUtil;
using ThirdAcolyte.Core;
using ThirdAcolyte.Lab;
using ThirdAcolyte.World;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace ThirdAcolyte.Boss.Moves;

// Static orbs around Hornet that count down and burst one after another. The intent
// is not position chasing: the arena gets a readable safe lane, then the orbs burst in turn.
internal sealed class ChoirBurst : Part
{
    /// <summary>
    /// Shared by every instance. These stay null until Bind runs, and their values are read at the
    /// moment of use, so edited settings take effect at the next cast or frame.
    /// </summary>
    private static ConfigEntry<float> antic = null!, release = null!, recover = null!, firstFuse = null!, voiceActive = null!, appearGap = null!, reach = null!, pocket = null!, step = null!, jitter = null!, shuffle = null!, bias = null!;
    private static ConfigEntry<bool> rage = null!;
    private static ConfigEntry<int> lanes = null!, perLane = null!;
    private static ConfigEntry<float> laneWait = null!, laneJitter = null!;
    private static ConfigEntry<int> voiceDamage = null!;
    private static ConfigEntry<int> around = null!, behind = null!;
    private static ConfigEntry<string> cadence = null!;
    /// <summary>
    /// Starts out false. Build replaces it with a live check of that instance's pool, so other code
    /// can ask whether any orb is still blooming, waiting or bursting.
    /// </summary>
    internal static Func<bool> OrbsLive = () => false; // set in Build
    private static ConfigEntry<string> notes = null!;
    private static ConfigEntry<float> lowestNote = null!;
    private static ConfigEntry<float> fuse = null!;
    private static ConfigEntry<float> fuseVolume = null!;
    private static ConfigEntry<float> warnVolume = null!;
    /// <summary>
    /// lastAt holds the decision count at the latest cast. turn counts casts and picks the next
    /// cadence gap through Gaps()[turn % length].
    /// </summary>
    private int lastAt, turn;
    /// <summary>
    /// Static, so the low/high alternation of lane casts carries across instances and across Build
    /// calls.
    /// </summary>
    private static bool lowCast;

    // The orbs' heights above the floor: knee height and chase height.
    const float Low = 1.3f, High = 5.6f;
    /// <summary>
    /// Also the default for RecoverSeconds and the initial time of the recover wait.
    /// </summary>
    const float Charge = 0.35f;      // his recovery after the release
    /// <summary>
    /// Equip divides an orb's radius by this to scale the blast prefab. A 2.2 u reach gives 2.2 /
    /// 9.9 ≈ 0.222.
    /// </summary>
    const float BlastReach = 9.9f;   // a Focus Blast's reach at its own scale
    /// <summary>
    /// StartBlast starts the blast clip this long before the burst, and Arm keeps every fuse at
    /// least 0.3 s longer than this.
    /// </summary>
    const float ClipBlastAt = 0.904f; // the clip time the game explodes at: everything after it is lit particles
    const string OrbAppear = "gg_pure_vessel_big_orb_appear"; // the cast
    const string SmallOrb = "gg_pure_vessel_small_orb_appear_and_burst";
    const string BigOrbExplode = "gg_pure_vessel_big_orb_explode"; // the big punch as each orb bursts
    const string FuseSound = "coral_yellow_things_about_to_pop"; // each orb's fuse: the game's own, swelling over the last beats
    /// <summary>
    /// The fuse sound starts FuseSoundEnd / pitch before the burst, so its loudest point lands on
    /// the burst. At pitch 1.2 it starts about 0.79 s ahead.
    /// </summary>
    const float FuseSoundEnd = 0.95f; // that sound's loudest point, in unpitched seconds
    /// <summary>
    /// Also the default length of the release state.
    /// </summary>
    const float Strobe = 0.25f; // the final strobe across an orb's core, opening this long before the burst (s)
    const string WarnSound = "memory_orb_small_burst_into_place"; // the final warning as that strobe begins

    // Where the orbs stand: round her and behind him, or First Sinner's lanes.
    static List<(Vector3 at, float radius, float after)> Positions(Kit k)
    {
        // The RuneRage setting picks the layout on every call, so toggling it takes effect at the
        // next cast.
        if (rage.Value) return Rage(k);
        return Positions(k, around.Value, behind.Value);
    }

    // First Sinner's Rune Rage: lanes evenly across the hall, each nudged a little and waiting its own
    // random time, the cast low or high in turn, nothing aimed at Hornet.
    static List<(Vector3 at, float radius, float after)> Rage(Kit k)
    {
        // Lanes stay 1.5 u inside each wall, and every x below is clamped to this span.
        float left = k.Arena.Left + 1.5f, right = k.Arena.Right - 1.5f, floor = k.Arena.Floor;
        float width = right - left;
        // Flips on every call, so consecutive lane casts alternate between low and high.
        lowCast = !lowCast;
        bool low = lowCast;
        // Example: 4 lanes in a 30 u span put lane centres 3.75, 11.25, 18.75 and 26.25 u from the
        // left edge, before the jitter is added.
        int count = Mathf.Clamp(lanes.Value, 1, 6), size = Mathf.Clamp(perLane.Value, 1, 2);
        float f = reach.Value;
        var lane = new List<(Vector2 at, float radius, float after)>();
        for (int i = 0; i < count; i++)
        {
            // Each lane centre is shifted by up to ±LaneJitter, then clamped back into the span.
            float x = Mathf.Clamp(left + width * (i + 0.5f) / count + Random.Range(-laneJitter.Value, laneJitter.Value), left, right);
            float wait = Random.Range(0f, laneWait.Value);
            // One side is drawn per lane, so a second orb falls to the same side of the first one.
            float side = Random.value < 0.5f ? -1f : 1f; // the partner, nearer the lane's other edge
            for (int j = 0; j < size; j++)
            {
                // The first orb sits on the lane centre. The second is 2–3 u to the chosen side,
                // clamped to the span on the next line.
                float dx = j == 0 ? 0f : side * Random.Range(2f, 3f);
                // Heights are 1.3 (low) or 5.2 (high) above the floor, plus or minus 0.3.
                float height = (low ? Low : 5.2f) + Random.Range(-0.3f, 0.3f);
                // The radius is 85–105% of OrbReach. The delay is the lane's wait, plus 0.2–0.3 s
                // for the second orb.
                lane.Add((new Vector2(Mathf.Clamp(x + dx, left, right), height), f * Random.Range(0.85f, 1.05f), wait + j * Random.Range(0.2f, 0.3f)));
            }
        }
        // Sorted by delay, so a list index equals burst rank. Arm hands out notes by pool index,
        // which Summon takes from this index.
        lane.Sort((p, q) => p.after.CompareTo(q.after));
        // The first orb's delay is subtracted from every delay. Delays 0.31, 0.52 and 0.74 become
        // 0, 0.21 and 0.43. Both counts are clamped to at least 1, so the list has at least one
        // entry.
        float first = lane.Count > 0 ? lane[0].after : 0f;
        var spots = new List<(Vector3, float, float)>();
        foreach (var l in lane) spots.Add((new Vector3(l.at.x, floor + l.at.y, 0f), l.radius, l.after - first));
        // Logs the orb count, lane count, whether the cast is low or high, and the span from the
        // first burst to the last.
        ThirdAcolytePlugin.Log.LogInfo($"choir burst: {spots.Count} orbs in {count} lanes, cast {(low ? "low" : "high")}, bursting over {(lane.Count > 0 ? lane[lane.Count - 1].after - first : 0f):0.00} s");
        return spots;
    }

    /// <summary>
    /// Returns her orb first with delay 0, then the others with rising delays. Heights are measured
    /// from the arena floor, and x is clamped 1 u inside each wall.
    /// </summary>
    static List<(Vector3 at, float radius, float after)> Positions(Kit k, int orbs, int behindHim)
    {
        // A low height between 1.3 and 1.6.
        Vector2 LowAhead() => new Vector2(0f, Low + Random.Range(0f, 0.3f));
        float left = k.Arena.Left + 1f, right = k.Arena.Right - 1f, floor = k.Arena.Floor;
        var hero = HeroController.instance;
        // With no HeroController the boss's own position stands in for hers.
        Vector3 hornet = hero != null ? hero.transform.position : k.Self.transform.position;
        // Her height above the floor is clamped to the Low..High range, so her own orb never sits
        // below knee height or above chase height.
        float her = Mathf.Clamp(hornet.x, left, right), hy = Mathf.Clamp(hornet.y - floor, Low, High);
        // Where he stands, and which way she is from him.
        float target = Mathf.Clamp(k.Self.transform.position.x, left, right), run = Mathf.Abs(her - target) > 0.5f ? Mathf.Sign(her - target) : Random.value < 0.5f ? -1f : 1f;
        // Arenas have sides, not a middle: the line points on past her when there are 6 u to give,
        // back toward him when not.
        float ahead = (run > 0f ? right - her : her - left) >= 6f ? run : -run; // the line's -1/+1 direction
        // f is the reach used for every spacing check. gap is the free floor that must stay
        // between two low orbs.
        float f = reach.Value, gap = pocket.Value;
        // At most five orbs around her. The pool Summon fills is larger, so none are cut there.
        int aroundHer = Mathf.Clamp(orbs, 1, 5);
        // Her horizontal speed drives the heading bias. It reads 0 when there is no player or no
        // Rigidbody2D.
        var heroBody = hero != null ? hero.GetComponent<Rigidbody2D>() : null;
        float vel = heroBody != null ? heroBody.linearVelocity.x : 0f;
        // Every orb is chosen in turn against both checks, so growing the set cannot open a safe
        // floor thinner than two reaches' least overlap.
        var chosen = new List<Vector2> { new Vector2(Mathf.Clamp(her + Random.Range(-0.3f, 0.3f), left, right), hy) };
        // Rejects a candidate that lies closer than two reaches plus the pocket to an orb already
        // chosen. With reach 2.2 and pocket 1.6, two low orbs must be at least 6.0 u apart and any
        // other pair at least 5.2 u.
        bool Fits(Vector2 candidate)
        {
            foreach (Vector2 other in chosen)
            {
                // Low-low overlaps are safe only to a point: Hornet needs floor to stand in, so the gap left
                // between two low orbs' reaches is the smallest her space allows.
                bool bothLow = candidate.y < 2.5f && other.y < 2.5f;
                // The pocket is halved unless both orbs are low, since only low pairs squeeze the
                // floor she stands on.
                if (Vector2.Distance(candidate, other) < 2f * f + (bothLow ? gap : gap * 0.5f)) return false;
            }
            return true;
        }

        // Pattern variety: give directly ahead, higher flankers and the side she runs to separate chances.
        bool aheadTaken = false, hi = false;
        // Each orb after hers: 40 samples a tier, the nearest tier first; the first tier with any fit
        // gives the best-scored one, and when none fits the set stays short.
        var tiers = new (float near, float far, float hi)[] { (3.5f, 10f, 0.45f), (3f, 12f, 0.75f), (2.5f, 14f, 1f) };
        // Index 0 is her own orb, so this loop adds up to aroundHer − 1 more.
        for (int q = 1; q < aroundHer; q++)
        {
            // float.MinValue marks "nothing fitted yet". Any real score is at least 0.
            var best = default(Vector2); var bestScore = float.MinValue;
            // Each later tier comes closer to her, reaches farther out and raises the chance of a
            // high orb.
            for (int tier = 0; tier < tiers.Length; tier++)
            {
                for (int a = 0; a < 40; a++)
                {
                    // The horizontal offset goes left or right of her with equal odds.
                    float dx = Random.Range(tiers[tier].near, tiers[tier].far) * (Random.value < 0.5f ? -1f : 1f);
                    // The high chance is 45%, 75% or 100% by tier. High orbs sit 3.7–5.6 u up.
                    bool lofty = Random.value < tiers[tier].hi;
                    var c = new Vector2(Mathf.Clamp(her + dx, left, right), lofty ? Random.Range(3.7f, High) : LowAhead().y);
                    if (!Fits(c)) continue;
                    // The base score is random in 0..1, so each bonus below mostly decides the
                    // pick, and among equals the choice stays random.
                    float s = Random.value;
                    // +1 until some orb lies on the line's ahead side, so the first pick tends to
                    // go there.
                    if (!aheadTaken && (c.x - her) * ahead > 0f) s += 1f;
                    // Candidates on the side she is running toward get HeadingBias added when she
                    // moves faster than 0.5 u/s.
                    if (Mathf.Abs(vel) > 0.5f && (c.x - her) * vel > 0f) s += bias.Value; // running on into it
                    // +0.6 until one high orb has been chosen.
                    if (!hi && c.y > 2.5f) s += 0.6f;
                    if (s > bestScore) { bestScore = s; best = c; }
                }
                // The first tier that yields any fitting candidate ends the search, so the wider
                // tiers are used only when the nearer ones are full.
                if (bestScore > float.MinValue) break;
            }
            // If no tier yields a fit, the set stays short and later orbs are not attempted.
            if (bestScore == float.MinValue) break;
            chosen.Add(best);
            // These flags switch off the ahead and high bonuses once each has been met.
            aheadTaken |= (best.x - her) * ahead > 0f;
            hi |= best.y > 2.5f;
        }
        // The count before any orbs are added behind him, kept for the log.
        int placedAroundHer = chosen.Count;

        // Orbs on his far side from her: a low one first where the wall leaves room, then ones over
        // him; those already standing there count, and one that fits nowhere is dropped.
        float side = -run, depth = side > 0f ? right - target : target - left;
        // Orbs already more than 1 u past him on the far side count toward OrbsBehindHim. Index 0,
        // hers, is skipped.
        int goneBehind = 0;
        for (int q = 1; q < chosen.Count; q++)
            if ((chosen[q].x - target) * side > 1f) goneBehind++;
        // Starting at goneBehind lets existing far-side orbs reduce how many are added. With
        // OrbsBehindHim at 0 the loop never runs.
        for (int q = goneBehind; q < behindHim; q++)
        {
            // The first added orb goes low and far only if the wall leaves at least 3 u behind
            // him.
            bool far = q == 0 && depth >= 3f;
            Vector2? pick = null;
            for (int order = 0; order < 3 && !pick.HasValue; order++)
            {
                // Pass 0 tries low and far when far holds. Pass 1 tries low and far for a later
                // orb when there is room. Every other pass, and pass 2 always, places the orb high
                // over his shoulder or over him.
                bool want = order == 0 ? far : order == 1 && !far && depth >= 3f; // his back wall: over him
                for (int a = 0; a < 40 && !pick.HasValue; a++)
                {
                    // Low orbs sit 3 to min(10, depth) u out. Shoulder orbs sit 1 u (−0.5 u when
                    // cramped) to min(depth, 4) u out. Pass 2 stays within ±1 u of him.
                    float dx = want ? Random.Range(3f, Mathf.Min(10f, depth)) : order == 2 ? Random.Range(-1f, 1f) : Random.Range(depth >= 3f ? 1f : -0.5f, Mathf.Clamp(depth, 0.5f, 4f));
                    var c = new Vector2(Mathf.Clamp(target + side * dx, left, right), want ? LowAhead().y : Random.Range(4.6f, High));
                    if (Fits(c)) pick = c;
                }
            }
            // An orb that fits nowhere in 120 tries is left out.
            if (pick.HasValue) chosen.Add(pick.Value); // else: the wall has the room
        }
        // Logs how many orbs were placed around her out of those asked for, how many went behind
        // him out of those still wanted, and the room behind him.
        ThirdAcolytePlugin.Log.LogInfo($"choir burst: {placedAroundHer} orbs round her (of {aroundHer}), {chosen.Count - placedAroundHer} more behind him (of {Mathf.Max(0, behindHim - goneBehind)} wanted; {depth:0.0} u behind him)");
        // Burst order: hers first, then nearest her first, shuffled a little and sooner on the side
        // she is running to; each later orb a little smaller.
        var burst = new List<(Vector2 at, float key)>();
        // Each later orb's key is its distance from her plus up to ±OrderShuffle, so with 3 u,
        // orbs up to 6 u apart can swap places.
        for (int q = 1; q < chosen.Count; q++)
        {
            float d = Mathf.Abs(chosen[q].x - her) + Random.Range(-shuffle.Value, shuffle.Value);
            // Orbs on her running side get 2 × HeadingBias subtracted, 1.2 u at the default, so
            // they burst sooner.
            if (Mathf.Abs(vel) > 0.5f && (chosen[q].x - her) * vel > 0f) d -= 2f * bias.Value;
            burst.Add((chosen[q], d));
        }
        // Ascending key is burst order.
        burst.Sort((p, q) => p.key.CompareTo(q.key));
        var sequence = new List<(Vector3, float, float)>();
        // Her orb bursts first, with the full reach and no delay.
        sequence.Add((new Vector3(chosen[0].x, floor + chosen[0].y, 0), reach.Value, 0f));
        float t = 0f;
        // Each step adds OrbStepSeconds × (1 ± OrderJitter): 0.55 × 0.7..1.3 gives 0.385–0.715 s.
        // Reach shrinks 4% for each orb already listed, so the second orb gets 96% and the third
        // 92%.
        foreach (var b in burst) { t += step.Value * Random.Range(1f - jitter.Value, 1f + jitter.Value); sequence.Add((new Vector3(b.at.x, floor + b.at.y, 0), reach.Value * (1f - 0.04f * sequence.Count), t)); }
        return sequence;
    }

    /// <summary>
    /// Parses the cadence list, keeping positive integers only. "5,4,6" gives [5,4,6]; "5,x,0"
    /// gives [5]; a list with no valid entry falls back to [4].
    /// </summary>
    static int[] Gaps()
    {
        var parsed = new List<int>();
        foreach (var part in cadence.Value.Split(','))
            if (int.TryParse(part.Trim(), out int gap) && gap > 0) parsed.Add(gap);
        return parsed.Count > 0 ? parsed.ToArray() : new[] { 4 };
    }

    /// <summary>
    /// Used as the state group name and passed to k.Began.
    /// </summary>
    public override string Name => "Choir Burst";

    /// <summary>
    /// Binds every setting under one section. It also requests five audio clips by name and asset
    /// group, which later Borrow.Get calls fetch.
    /// </summary>
    public override void Bind(ConfigFile config)
    {
        antic = config.Bind("Move: Choir Burst", "AnticSeconds", 0.5f, "The cast, as the orbs appear where they will burst (nothing hurts yet: the orbs burst later).");
        // Defaults to the strobe length.
        release = config.Bind("Move: Choir Burst", "ReleaseSeconds", Strobe, "The release: his flare arms every orb at once.");
        recover = config.Bind("Move: Choir Burst", "RecoverSeconds", Charge, "After the release, before he acts again (he fights on while the orbs count down).");
        firstFuse = config.Bind("Move: Choir Burst", "FirstFuseSeconds", 1.0f, "The first orb bursts this long after the release arms it (First Sinner's runes 1.0 s).");
        voiceActive = config.Bind("Move: Choir Burst", "VoiceActiveSeconds", 0.2f, "How long each orb's burst can hurt.");
        // Limited to 1 or 2 masks.
        voiceDamage = config.Bind("Move: Choir Burst", "VoiceDamage", 2, new ConfigDescription("Masks an orb's burst takes (a committed attack: 2, as Team Cherry's).", new AcceptableValueRange<int>(1, 2)));
        // A round of decision counts used in turn, not a random draw. See Hub.BurstDue in Build.
        cadence = config.Bind("Move: Choir Burst", "EveryDecisions", "5,4,6", "After the opener, decisions between bursts, in turn (about one burst per 10-12 s; a fixed round, not dice).");
        around = config.Bind("Move: Choir Burst", "OrbsAroundHer", 4, new ConfigDescription("Orbs round Hornet per cast, hers included: the rest sampled 3.5-10 u off her (high ones where the floor is full, as in a corner).", new AcceptableValueRange<int>(1, 5)));
        // Limited to 0..0.6, which keeps every step positive.
        jitter = config.Bind("Move: Choir Burst", "OrderJitter", 0.30f, new ConfigDescription("Each burst after hers comes OrbStepSeconds × (1 ± this) after the last (0.3: 0.39-0.72 s), not on a metronome.", new AcceptableValueRange<float>(0f, 0.6f)));
        shuffle = config.Bind("Move: Choir Burst", "OrderShuffle", 3.0f, "How far (u) the burst order may stray from nearest-first: each orb's distance from her is spread by up to this either way.");
        bias = config.Bind("Move: Choir Burst", "HeadingBias", 0.6f, "How strongly the field leans to the side Hornet is running to (placement score, and twice this in u off its burst rank: sooner there).");
        behind = config.Bind("Move: Choir Burst", "OrbsBehindHim", 0, new ConfigDescription("Orbs on his far side from her, closing the way round him (one low, one high over his shoulder; with a wall close behind him, over him, or fewer). They burst last.", new AcceptableValueRange<int>(0, 2)));
        reach = config.Bind("Move: Choir Burst", "OrbReach", 2.2f, "Each orb's reach (u).");
        rage = config.Bind("Move: Choir Burst", "RuneRage", false, "The orbs as First Sinner's Rune Rage lays her runes: OrbLanes lanes across the hall, each waiting its own random time, the cast low or high in turn, nothing aimed at Hornet. Off: round her and behind him (OrbsAroundHer, OrbsBehindHim), hers first.");
        lanes = config.Bind("Move: Choir Burst", "OrbLanes", 4, new ConfigDescription("Lanes across the hall, evenly spaced (First Sinner's four emitters, 7.2-7.5 u apart).", new AcceptableValueRange<int>(1, 6)));
        perLane = config.Bind("Move: Choir Burst", "OrbsPerLane", 2, new ConfigDescription("Orbs per lane: the first on it, the second 2-3 u to one side, 0.2-0.3 s later (the pool holds 8).", new AcceptableValueRange<int>(1, 2)));
        laneWait = config.Bind("Move: Choir Burst", "LaneWaitMax", 0.65f, "Each lane waits a random 0 to this long before its first orb (s; First Sinner's 0-0.65).");
        laneJitter = config.Bind("Move: Choir Burst", "LaneJitter", 1.5f, "Each lane's place nudged up to this either way (u; First Sinner's ±1.5).");
        pocket = config.Bind("Move: Choir Burst", "OrbPocket", 1.6f, "The least free floor left between two low orbs' reaches (u): somewhere to stand.");
        step = config.Bind("Move: Choir Burst", "OrbStepSeconds", 0.55f, "After hers, each orb bursts this much later than the last, nearest to her first.");
        appearGap = config.Bind("Move: Choir Burst", "OrbAppearGapSeconds", 0.1f, "During the cast the orbs appear one by one, this far apart, in random order (Pure Vessel's).");
        notes = config.Bind("Move: Choir Burst", "OrbNotes", "0,3,7,10,12,15", "Each orb's burst sounds this many semitones above the lowest, in the order they burst (default: a rising minor-seventh arpeggio).");
        lowestNote = config.Bind("Move: Choir Burst", "OrbLowestPitch", 0.75f, "Pitch of the first orb's burst sound (1 = as the game plays it).");
        fuse = config.Bind("Move: Choir Burst", "FuseSeconds", 0.45f, "Each orb's last call before it bursts (s): its idle stops, its light draws in and brightens, its reach flashes on the last beat (the game's bombs: idle out, antic drawing, antic sound, then the blast).");
        fuseVolume = config.Bind("Move: Choir Burst", "FuseVolume", 0.6f, new ConfigDescription("Loudness of each orb's fuse, the game's own 'about to pop' swell rising into its burst (0: none).", new AcceptableValueRange<float>(0f, 1f)));
        // Requested right after its volume setting. Live plays it only when that volume is above
        // 0.
        Borrow.Ask<AudioClip>(FuseSound, "sfxstatic_assets_areacoral");
        warnVolume = config.Bind("Move: Choir Burst", "WarnVolume", 0.8f, new ConfigDescription("Loudness of each orb's final warning as its strobe begins, a quarter second before it bursts (0: none).", new AcceptableValueRange<float>(0f, 1f)));
        Borrow.Ask<AudioClip>(WarnSound, "sfxstatic_assets_areamemory_");
        Borrow.Ask<AudioClip>(OrbAppear, "sfxstatic_assets_shared");
        Borrow.Ask<AudioClip>(SmallOrb, "sfxstatic_assets_shared");
        Borrow.Ask<AudioClip>(BigOrbExplode, "sfxstatic_assets_areaslab");
    }

    /// <summary>
    /// Builds the three states and the orb pool, hooks death and interrupt, and registers the
    /// move's trigger condition. The entry is added only if the pool came out ready.
    /// </summary>
    public override void Build(Kit k)
    {
        // One orb pool of 8, each orb's damager copied from his own slam hitbox.
        var blast = k.Self.transform.Find("Focus Blast")?.gameObject;
        // Eight orbs are built here. Each orb's damager is copied from the boss's slam hitbox and
        // its visuals from his Focus Blast child.
        var choir = new Choir(k, blast, 8);
        var flash = k.Self.GetComponent<SpriteFlash>();
        // lit records whether this move started the white flash, so Spark cancels only that flash.
        bool lit = false;
        ThirdAcolytePlugin.Log.LogInfo($"choir burst: orbs {(choir.Ready ? "ready" : "MISSING")}, flash {(flash != null ? "ready" : "MISSING")}");
        // Cancels a flash this move started and clears the flag. It runs before every new flash
        // and on interrupt.
        void Spark() { if (lit && flash != null) flash.CancelFlash(); lit = false; }
        // The three states run in order: cast, then release, then recover, which ends at the
        // shared move end.
        var anticState = k.New(Name, "Burst Antic");
        var releaseState = k.New(Name, "Burst");
        var recoverState = k.New(Name, "Burst Recover");
        // The cast's own timer. It is reset on every entry and advanced in Update.
        float t = 0f;
        // The cast: the orbs appear where they will burst, decided now from where she is, and all
        // decisions count from now.
        anticState.AddAction(new Do
        {
            What = "the cast: Cast pose, his body flickering white, Pure Vessel's big orb sound, his wake cry; the orbs appear where they will burst (decided now, from where she is), one by one in random order; the stagger stops",
            Enter = () =>
            {
                // Stamping lastAt here makes the cadence count from the cast. Incrementing turn
                // moves the cadence to its next entry.
                t = 0f;
                lastAt = k.Decisions;
                turn++;
                k.Began(Name);
                // Horizontal speed is zeroed and vertical speed kept, so a cast started in the air
                // still falls.
                k.FaceHero(); if (k.Body != null) k.Body.linearVelocity = new Vector2(0, k.Body.linearVelocity.y);
                // Stagger counting is paused for the cast. Recover or an interrupt starts it
                // again.
                StunCounter.Stop(k.Self);
                k.Play("Cast");
                Sound.Play(Borrow.Get<AudioClip>(OrbAppear), k.Self.transform.position, 1f, 1f);
                Spark();
                if (flash != null) { flash.FlashingWhite(); lit = true; }
                // Positions are chosen at this moment. The cast time is held to at least 0.05 s so
                // the appear spacing in Summon has room.
                choir.Summon(Positions(k), Mathf.Max(0.05f, antic.Value), k.Self.transform);
                LabBridge.Note(k.Self, "choir burst");
            },
            Update = () =>
            {
                t += Time.deltaTime;
                // antic.Value is read every frame, so the cast ends as soon as its elapsed time
                // reaches the current setting.
                if (t >= antic.Value) k.Fsm.SendEvent("FINISHED");
            },
        });
        anticState.AddTransition("FINISHED", releaseState.Name);

        // The release: a white flare off him and a shake; every orb is armed at once.
        var releaseWait = Steps.Wait(Strobe);
        releaseState.AddAction(new Do
        {
            What = "the release: a white flare off him and a shake; every orb is armed at once (its reach snaps out, its timer starts)",
            Enter = () =>
            {
                // The wait is built with Strobe but takes the configured release time on each
                // entry.
                releaseWait.time.Value = release.Value;
                Spark();
                flash?.flashWhiteQuick();
                Shake.Do(GlobalSettings.Camera.SmallShake, k.Self);
                // Every blooming orb starts its countdown here. From now on the orbs burst on
                // Time.time, whatever the boss does next.
                choir.Arm();
            },
        });
        // The wait is added after the Do action, so the state's FINISHED comes from the wait.
        releaseState.AddAction(releaseWait);
        releaseState.AddTransition("FINISHED", recoverState.Name);

        // Built with Charge. Its time is overwritten from the setting on entry.
        var recoverWait = Steps.Wait(Charge);
        recoverState.AddAction(new Do
        {
            What = "a short recovery; then he fights on while the orbs count down; the stagger counts again",
            Enter = () =>
            {
                // Stagger counting resumes here, after being stopped at the cast.
                StunCounter.Start(k.Self);
                k.Play("Recover");
                recoverWait.time.Value = recover.Value;
            },
        });
        recoverState.AddAction(recoverWait);
        // Recovery hands control back to the shared move end.
        recoverState.AddTransition("FINISHED", k.MoveEnd.Name);

        // His death takes every orb away with him and ends his flash.
        k.Health.OnDeath += choir.Stop;
        // On death, a flash this move started is cancelled, just as Spark does.
        k.Health.OnDeath += () => { if (lit && flash != null) flash.CancelFlash(); lit = false; };
        // An interrupt removes only the orbs still blooming; armed ones burst on. Stagger counting
        // restarts because the cast stopped it.
        k.OnInterrupt(() => { Spark(); choir.Drop(); StunCounter.Start(k.Self); });
        // Reports whether this instance's pool has any orb alive.
        OrbsLive = () => choir.Active;
        // Due only in phase 3 or later, with a ready pool and no orb alive. The first cast depends
        // on Practice.PhaseLock being non-zero. After that, the decisions since the last cast must
        // reach the next gap: with "5,4,6", turn 1 needs 4, turn 2 needs 6, and turn 3 needs 5.
        Hub.BurstDue = kit => kit.Phase >= 3 && choir.Ready && !choir.Active &&
            (turn == 0 ? Practice.PhaseLock != 0 : kit.Decisions - lastAt >= Gaps()[turn % Gaps().Length]);

        // The BURST entry is registered only when the pool was built.
        if (choir.Ready) k.Entry["BURST"] = anticState.Name; // phase 3 only (Hub)
    }

    // A pool of orbs: each appears during the cast, arms at the release, idles bright and growing
    // with no contact, then bursts with a Focus Blast and fades.
    internal sealed class Choir
    {
        /// <summary>
        /// The default pool size when a caller gives none. Build asks for 8.
        /// </summary>
        public const int Size = 6;
        /// <summary>
        /// Filled once by the constructor. It stays empty if the needed parts were missing.
        /// </summary>
        private readonly List<Orb> pool = new List<Orb>();
        /// <summary>
        /// Stays null when construction bailed out, which keeps Ready false.
        /// </summary>
        private readonly Driver driver;
        /// <summary>
        /// −1 means "not measured yet". Step measures it on its first call.
        /// </summary>
        private float orbOffset = -1f; // the orbs' burst sound's peak (measured once)
        private Strikes strikes;
        /// <summary>
        /// Null when built without throws. Every use goes through ?. so it is then skipped.
        /// </summary>
        private Strand throws; // the thread thrown to each orb as it appears
        // Hornet's own harpoon throw effect, played where each thread starts.
        private Puff flick;
        private Transform caster; // him, for where each thread starts
        /// <summary>
        /// The x offset is mirrored by his facing in Step.
        /// </summary>
        private static readonly Vector2 Hand = new Vector2(1.8f, 1.1f); // his hand, off his middle
        private const float ThrowLead = 0.07f; // each thread is thrown this long before its orb shows
        private const float FirstAppear = 0.2f; // the cast's first appearance
        /// <summary>
        /// Each defaults to 1 so Fit still divides safely when a sprite is missing.
        /// </summary>
        private float ringWidth = 1f, runeWidth = 1f, glowWidth = 1f; // sprite spans: reach, mark, glow
        /// <summary>
        /// Divided by the punch pitch, so a faster-played punch starts nearer the burst.
        /// </summary>
        private const float PunchAt = 0.06f; // the big punch plays this long before the burst
        private static readonly Color Tint = new Color(0.86f, 0.93f, 1f); // cool cyan-white
        /// <summary>
        /// The source blast's world scale with signs dropped. Equip multiplies it by the orb's own
        /// scale.
        /// </summary>
        private Vector3 blastScale = Vector3.one; // the blast prefab's own scale

        /// <summary>
        /// Holds one pooled orb's objects, its timing (Shown, Land, Boom, After) and one-shot
        /// flags. Reset clears the flags and Hide returns the orb to Off.
        /// </summary>
        private sealed class Orb
        {
            public GameObject Root, Ring, Timer, Rune, Hit, Blast;
            public SpriteRenderer Halo, Heart;
            public Stage Stage;
            public float Shown;    // when it appears
            public float Land;     // when it was armed (the fuse clock)
            public float Boom;     // when it bursts
            public float After;    // its delay behind the first orb (0 for an erupted one)
            public float Radius;   // this orb's blast radius
            public float Seed;     // per-orb idle phase and rune turn
            public float Beat;     // the heartbeat's own clock (speeds into the burst)
            public Vector3 To;     // where it stands
            public int Order;      // its place in appear order
            public bool Thrown;    // its thread has been thrown
            public bool Puffed;    // its appear puff has played
            public bool Sounded;      // its burst sound has played
            public bool Punched;      // the big punch has played
            public bool Hurting;      // its blast's damager is live
            public bool Clip;         // the blast clip has started
            public bool Fused;        // its fuse sound has played
            public bool Warned;       // its strobe's final warning has played
            /// <summary>
            /// NaN means "not held". Live stores the bob once when the last call begins, and Reset
            /// sets it back to NaN.
            /// </summary>
            public float Held;        // the idle bob, held through the last call (NaN: not held)
            public float Pitch = 1;   // its burst sound's pitch multiplier (its note, when played in order)
            public float PunchVolume = 0.6f; // loudness of the big punch
            public int Damage;        // masks its burst takes
            public float Active;      // how long the burst can hurt
            public bool Erupting;     // placed by Erupt rather than summoned by the cast
            public CameraShakeProfile ShakeProfile;
            public readonly List<(ParticleSystem ps, float size, float speed, float gravity)> Sparks = new List<(ParticleSystem, float, float, float)>();
        }

        /// <summary>
        /// Cast orbs run Bloom → Wait → Burst → Fade → Off. Erupt skips Bloom and starts in Wait.
        /// </summary>
        private enum Stage { Off, Bloom, Wait, Burst, Fade }

        /// <summary>
        /// False if construction bailed out. Summon, Arm and Erupt do nothing when it is false.
        /// </summary>
        public bool Ready => pool.Count > 0 && driver != null;

        // Whether any orb is alive right now.
        public bool Active { get { foreach (var o in pool) if (o.Stage == Stage.Bloom || o.Stage == Stage.Wait || o.Stage == Stage.Burst) return true; return false; } }

        /// <summary>
        /// Finds the ring, rune and glow under the blast and the damager under the slam, then
        /// builds size orbs from copies of them. It also builds the thread, flick and strike
        /// helpers and a disabled Driver.
        /// </summary>
        public Choir(Kit k, GameObject blast, int size = Size, bool withThrows = true, string hitName = "Choir Voice")
        {
            var ring = blast != null ? blast.transform.Find("focus_ring _thin") : null;
            var rune = blast != null ? blast.transform.Find("focus_rune") : null;
            var slam = k.Child("down_slam_generic");
            var damager = slam != null ? slam.transform.Find("hero damager") : null;
            // If any part is missing it returns early: the pool stays empty and driver stays null.
            // Drop and Stop then simply walk an empty pool.
            if (blast == null || ring == null || rune == null || damager == null)
            {
                ThirdAcolytePlugin.Log.LogWarning("choir burst: no Focus Blast ring or rune, or no slam hitbox on him; the choir is left out");
                return;
            }
            // Sprite widths let Fit turn a wanted diameter into a local scale.
            ringWidth = Width(ring.gameObject);
            var glow = blast.transform.Find("white_glow");
            if (glow != null) glowWidth = Width(glow.gameObject);
            var lossy = blast.transform.lossyScale;
            blastScale = new Vector3(Mathf.Abs(lossy.x), Mathf.Abs(lossy.y), Mathf.Abs(lossy.z));
            runeWidth = Width(rune.gameObject);
            var slash = k.Child("Slash Collider 2");
            // The hit layer is taken from the slash collider when it exists, and from the slam
            // damager otherwise.
            int layer = slash != null ? slash.layer : damager.gameObject.layer;
            // Counts the switch-off timers disabled across all orbs, for the log.
            int timers = 0;
            var arena = k.Arena.transform;
            // Built under an inactive parent so nothing copied wakes up before it is tamed.
            var building = new GameObject("Choir (building)");
            // Copies made under an inactive parent do not run OnEnable or Start while they are
            // being altered.
            building.SetActive(false);
            // Each orb is a root with halo, heart, ring, timer, rune, blast and hit children.
            // Every child starts inactive and at zero scale.
            for (int p = 0; p < size; p++)
            {
                var o = new Orb { Root = new GameObject("Choir Orb") };
                o.Root.transform.SetParent(building.transform, false);
                // Without a white_glow child, the halo and heart are made from the ring sprite.
                var glowSource = glow != null ? glow.gameObject : ring.gameObject;
                o.Halo = Part(glowSource, o.Root.transform, "Orb Halo").GetComponent<SpriteRenderer>();
                o.Heart = Part(glowSource, o.Root.transform, "Orb Heart").GetComponent<SpriteRenderer>();
                o.Ring = Part(ring.gameObject, o.Root.transform, "Orb Reach");
                o.Timer = Part(ring.gameObject, o.Root.transform, "Orb Timer");
                o.Rune = Part(rune.gameObject, o.Root.transform, "Orb Rune");
                // The blast copy is kept inactive at zero scale until StartBlast. Equip sets its
                // real scale.
                o.Blast = Object.Instantiate(blast, o.Root.transform);
                o.Blast.name = "Orb Blast";
                o.Blast.transform.localScale = Vector3.zero;
                o.Blast.SetActive(false);
                // The copy's own Damager child is removed. Damage comes only from o.Hit, which
                // Equip sizes and Burst switches on.
                var own = o.Blast.transform.Find("Damager");
                if (own != null) Object.DestroyImmediate(own.gameObject);
                // Matched by type name. Disabling these stops a timer from switching off a copy
                // that the pool manages itself.
                foreach (var b in o.Blast.GetComponentsInChildren<Behaviour>(true))
                    if (b.GetType().Name == "DeactivateAfterDelay") { b.enabled = false; timers++; }
                // The clip's camera events are turned off. Burst applies the camera shake itself.
                foreach (var cam in o.Blast.GetComponentsInChildren<CameraControlAnimationEvents>(true)) cam.IsActive = false;
                var blastGlow = o.Blast.transform.Find("white_glow");
                if (blastGlow != null) blastGlow.localScale *= 0.5f;
                // The original multipliers are stored so Equip scales from them each time instead
                // of compounding earlier scales.
                foreach (var ps in o.Blast.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = ps.main;
                    o.Sparks.Add((ps, main.startSizeMultiplier, main.startSpeedMultiplier, main.gravityModifierMultiplier));
                    // Particle systems with "rock" in their name are silenced entirely. All others
                    // get a fade-out tail.
                    if (ps.name.IndexOf("rock", StringComparison.OrdinalIgnoreCase) < 0) FadeOut(ps);
                    else
                    {
                        // no rocks out of a song
                        main.maxParticles = 0;
                        var emission = ps.emission;
                        emission.enabled = false;
                        var r = ps.GetComponent<Renderer>();
                        if (r != null) r.enabled = false;
                    }
                }
                o.Hit = Object.Instantiate(damager.gameObject, o.Root.transform);
                o.Hit.name = hitName;
                o.Hit.layer = layer;
                // The copied damager keeps its hurting components but loses every particle and
                // renderer, so it is invisible.
                foreach (var ps in o.Hit.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    var emission = ps.emission;
                    emission.enabled = false;
                    var r = ps.GetComponent<Renderer>();
                    if (r != null) r.enabled = false;
                }
                foreach (var r in o.Hit.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                // Its colliders are replaced by a single trigger circle, whose radius Equip sets
                // to the orb's reach.
                foreach (var c in o.Hit.GetComponents<Collider2D>()) Object.DestroyImmediate(c);
                o.Hit.AddComponent<CircleCollider2D>().isTrigger = true;
                // A kinematic body with full kinematic contacts and no gravity lets the trigger
                // register contacts without being moved by physics.
                var body = o.Hit.GetComponent<Rigidbody2D>() ?? o.Hit.AddComponent<Rigidbody2D>();
                body.bodyType = RigidbodyType2D.Kinematic;
                body.useFullKinematicContacts = true;
                body.gravityScale = 0f;
                o.Hit.SetActive(false);
                o.Root.SetActive(false);
                // Each orb is moved under the arena before the building parent is destroyed, so
                // the orbs survive it and follow the arena.
                o.Root.transform.SetParent(arena, false);
                pool.Add(o);
            }
            Object.Destroy(building);
            ThirdAcolytePlugin.Log.LogInfo($"choir ({hitName}): {timers} switch-off timer(s) on its blasts disabled");
            // An empty object under the arena carries the Driver that ticks the pool.
            var host = new GameObject("Choir");
            host.transform.SetParent(arena, false);
            // Slam effects are used for the small puff as each orb appears.
            strikes = new Strikes(k.Child("Slam Effect"), arena, 8);
            if (withThrows)
            {
                throws = new Strand("Harpoon Thread", arena, size, "Choir Throw", false);
                if (!throws.Ready) ThirdAcolytePlugin.Log.LogWarning("choir burst: Hornet's clawline thread was not found; the orbs appear without his throws");
                var hero = HeroController.instance;
                // The flick effect is taken from the player at construction. If it is absent, Puff
                // gets null.
                var hand = hero != null ? hero.transform.Find("Effects/Hornet_harpoon_throw_effect") : null;
                flick = new Puff(hand != null ? hand.gameObject : null, arena, size, "Choir Throw Flick");
            }
            // The driver stays off until Summon, Arm or Erupt turns it on, and Step turns it back
            // off when the pool is idle.
            driver = host.AddComponent<Driver>();
            driver.Owner = this;
            driver.enabled = false;
        }

        /// <summary>
        /// Copies a child onto an orb centred, unrotated, at zero scale and inactive, so it shows
        /// only once Fit and SetActive are applied.
        /// </summary>
        static GameObject Part(GameObject source, Transform parent, string name)
        {
            var copy = Object.Instantiate(source, parent);
            copy.name = name;
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            copy.transform.localScale = Vector3.zero;
            copy.SetActive(false);
            return copy;
        }

        /// <summary>
        /// The result is at least 0.01 so Fit never divides by zero. A missing sprite counts as
        /// width 1.
        /// </summary>
        static float Width(GameObject go)
        {
            var sr = go.GetComponent<SpriteRenderer>();
            if (sr == null || sr.sprite == null) return 1f;
            return Mathf.Max(0.01f, sr.sprite.bounds.size.x);
        }

        // The cast: the orbs bloom where they will burst, one by one in random order, each with a thread thrown to it.
        public void Summon(List<(Vector3 at, float radius, float after)> spots, float castSeconds, Transform him)
        {
            // Does nothing if the pool was never built.
            if (!Ready) return;
            // Removes orbs still blooming from a previous cast. Every slot is then rewritten: the
            // first count take spots and the rest are hidden.
            Drop();
            caster = him;
            float now = Time.time;
            // Extra spots beyond the pool size are dropped.
            int count = Mathf.Min(spots.Count, pool.Count);
            var order = new List<int>();
            // Inserting each index at a random place gives a random order. order.IndexOf(i) is
            // then orb i's appear rank.
            for (int i = 0; i < count; i++) order.Insert(Random.Range(0, order.Count + 1), i);
            // Appearances are spread across the cast, at most OrbAppearGapSeconds apart. With a
            // 0.5 s cast and 5 orbs: (0.5 − 0.2 − 0.05) / 4 = 0.0625 s, so the last appears at
            // 0.45 s. A single orb gets no gap.
            float gap = count > 1 ? Mathf.Min(appearGap.Value, Mathf.Max(0f, castSeconds - FirstAppear - 0.05f) / (count - 1)) : 0f;
            for (int i = 0; i < pool.Count; i++)
            {
                var o = pool[i];
                if (i >= count) { Hide(o); continue; }
                Reset(o);
                o.Stage = Stage.Bloom;
                // Slot i takes spot i, so the pool index follows burst rank.
                o.To = spots[i].at;
                o.Radius = spots[i].radius;
                o.After = spots[i].after;
                o.Order = order.IndexOf(i);
                o.Shown = now + FirstAppear + o.Order * gap;
                o.Thrown = o.Puffed = false;
                o.Seed = Random.value * 10f;
                o.Beat = 0f;
                // The root sits 0.3 in front in z. Live re-applies this offset every frame.
                o.Root.transform.position = o.To + new Vector3(0, 0, -0.3f);
                // Zero light keeps the halo and heart invisible until Step reaches the orb's Shown
                // time.
                Light(o, 0f);
                o.Halo.gameObject.SetActive(true); o.Heart.gameObject.SetActive(true);
                o.Root.SetActive(true);
            }
            driver.enabled = true;
        }

        // The release: every blooming orb is armed, its fuse and its note set.
        public void Arm()
        {
            if (!Ready) return;
            float now = Time.time;
            // Notes are parsed once per release. Pool index i, which is burst rank, picks the
            // note, and the list wraps when there are more orbs than notes.
            float[] scale = Notes();
            for (int i = 0; i < pool.Count; i++)
            {
                var o = pool[i];
                // Hidden, armed or fading orbs are left alone.
                if (o.Stage != Stage.Bloom) continue;
                o.Stage = Stage.Wait;
                o.Land = now;
                Landed(o);
                // The burst comes at FirstFuse + After, but never sooner than 1.204 s (ClipBlastAt
                // + 0.3). With FirstFuse 1.0: After 0 gives 1.204 s; After 0.55 gives 1.55 s.
                o.Boom = Mathf.Max(now + firstFuse.Value + o.After, now + ClipBlastAt + 0.3f);
                // Example: lowest 0.75 with note 3 gives 0.75 × 2^(3/12) ≈ 0.89; note 12 gives
                // 1.5. The result is clamped to 0.3–3.
                o.Pitch = Mathf.Clamp(lowestNote.Value * Mathf.Pow(2f, scale[i % scale.Length] / 12f), 0.3f, 3f);
                Equip(o, voiceDamage.Value);
            }
            driver.enabled = true;
        }

        /// <summary>
        /// Scales the blast and its particles by radius / BlastReach and sizes the trigger to the
        /// radius, then sets the damage. Erupt and Arm both call it.
        /// </summary>
        void Equip(Orb o, int damage)
        {
            // Example: radius 2.11 gives s ≈ 0.213, applied to the blast's scale and to particle
            // size, speed and gravity.
            float s = o.Radius / BlastReach;
            o.Blast.transform.localPosition = Vector3.zero;
            o.Blast.transform.localScale = Vector3.Scale(blastScale, new Vector3(s, s, 1f));
            foreach (var spark in o.Sparks)
            {
                var main = spark.ps.main;
                main.startSizeMultiplier = spark.size * s;
                main.startSpeedMultiplier = spark.speed * s;
                main.gravityModifierMultiplier = spark.gravity * s;
            }
            // The hit is kept at unit scale (Reset never zeroes it), so the circle radius works
            // out directly in units.
            o.Hit.GetComponent<CircleCollider2D>().radius = o.Radius;
            o.Hit.transform.localPosition = Vector3.zero;
            o.Hit.transform.localScale = Vector3.one;
            // An orb without a DamageHero component still triggers but sets no damage.
            var hurt = o.Hit.GetComponent<DamageHero>();
            if (hurt != null)
            {
                hurt.enabled = true;
                hurt.damageDealt = damage;
            }
        }

        // One orb set down at once and armed, for other moves: no cast, no thread.
        public bool Erupt(Vector3 at, float radius, float fuse, float pitch, int damage, float active, CameraShakeProfile shake, float punchVolume)
        {
            if (!Ready) return false;
            var o = pool.Find(x => x.Stage == Stage.Off) ?? pool.Find(x => x.Stage == Stage.Fade);
            if (o == null) return false;
            // Hidden first, so a fading orb loses its leftover sparks before being reused.
            Hide(o);
            float now = Time.time;
            Reset(o);

            o.Erupting = true;
            o.Damage = damage;
            o.Active = active;
            o.ShakeProfile = shake;
            o.PunchVolume = punchVolume;
            o.To = at;
            o.Radius = radius;
            o.After = 0f;
            o.Order = 0;
            // Marked thrown and puffed, so Step never runs the cast's thread and puff for it.
            o.Thrown = o.Puffed = true;

            o.Seed = Random.value * 10f;
            o.Beat = 0f;

            o.Root.transform.position = at + new Vector3(0, 0, -0.3f);
            o.Halo.gameObject.SetActive(true); o.Heart.gameObject.SetActive(true);
            o.Root.SetActive(true);
            o.Stage = Stage.Wait;
            o.Land = now; Landed(o);
            // The fuse is held to at least 0.05 s. A fuse shorter than ClipBlastAt makes
            // StartBlast jump into the clip on the first frame.
            o.Boom = now + Mathf.Max(0.05f, fuse);
            o.Pitch = Mathf.Clamp(pitch, 0.3f, 3f);
            // Marked as already sounded, so only the punch plays for it.
            o.Sounded = true; // an erupted orb plays no note of its own

            Equip(o, damage);
            driver.enabled = true;
            return true;
        }

        /// <summary>
        /// "0,3,7,10" gives [0,3,7,10]. Invariant culture parses "1.5" the same in any locale. With
        /// no valid entry the list is [0], so every orb gets the lowest pitch.
        /// </summary>
        static float[] Notes()
        {
            var parsed = new List<float>();
            foreach (var part in notes.Value.Split(','))
                if (float.TryParse(part.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) parsed.Add(v);
            return parsed.Count > 0 ? parsed.ToArray() : new float[] { 0f };
        }

        // Takes away the orbs still blooming (an interrupted cast); armed ones burst on.
        public void Drop()
        {
            // Only Bloom orbs are hidden. Orbs already in Wait, Burst or Fade are left.
            bool any = false;
            foreach (var o in pool)
                if (o.Stage == Stage.Bloom) { Hide(o); any = true; }
            // The threads are quieted only when something was dropped.
            if (any) throws?.Quiet();
        }

        /// <summary>
        /// Hides every orb at once, armed ones included, and stops the driver. Death calls it.
        /// </summary>
        public void Stop()
        {
            foreach (var o in pool) Hide(o);
            if (driver != null) driver.enabled = false;
        }

        /// <summary>
        /// Clears the one-shot flags and per-use settings and shrinks every visual back to zero.
        /// Stage is left to the caller.
        /// </summary>
        static void Reset(Orb o)
        {
            o.Sounded = o.Punched = o.Hurting = o.Fused = o.Warned = false;
            o.Held = float.NaN;
            o.Erupting = false;
            o.ShakeProfile = null;
            o.PunchVolume = 0.6f;
            o.Clip = false;
            o.Blast.SetActive(false);
            foreach (var part in new[] { o.Ring, o.Timer, o.Rune, o.Hit, o.Halo.gameObject, o.Heart.gameObject })
            {
                part.SetActive(false);
                // The hit keeps its unit scale. Only visuals are zeroed.
                if (part != o.Hit) part.transform.localScale = Vector3.zero;
            }
            // Removes any bob left from a previous use.
            o.Halo.transform.localPosition = o.Heart.transform.localPosition = Vector3.zero;
        }

        // Lets a spark fade to nothing over its last third instead of popping out.
        static void FadeOut(ParticleSystem ps)
        {
            // Keeps the existing colours and the alpha at 0, 0.3 and 0.65 of each particle's life,
            // then forces alpha to 0 at the end. Without a gradient, white at full alpha stands
            // in.
            var col = ps.colorOverLifetime;
            Gradient had = col.enabled && col.color.mode == ParticleSystemGradientMode.Gradient ? col.color.gradient : null;
            float A(float t) => had == null ? 1f : had.Evaluate(t).a;
            var fade = new Gradient();
            var colors = had != null ? had.colorKeys : new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
            fade.SetKeys(colors, new[] { new GradientAlphaKey(A(0f), 0f), new GradientAlphaKey(A(0.3f), 0.3f), new GradientAlphaKey(A(0.65f), 0.65f), new GradientAlphaKey(0f, 1f) });
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(fade);
        }

        /// <summary>
        /// True while any of the orb's recorded particle systems is active and still has particles.
        /// </summary>
        static bool Sparkling(Orb o)
        {
            foreach (var spark in o.Sparks)
                if (spark.ps != null && spark.ps.gameObject.activeInHierarchy && spark.ps.particleCount > 0) return true;
            return false;
        }

        /// <summary>
        /// Only sets the stage and deactivates the root. Reset does the rest on reuse.
        /// </summary>
        static void Hide(Orb o)
        {
            o.Stage = Stage.Off;
            if (o.Root != null) o.Root.SetActive(false);
        }

        /// <summary>
        /// Advances every orb one frame and records whether any is still busy, so the driver can
        /// switch off when all are Off.
        /// </summary>
        void Step(float dt)
        {
            float now = Time.time;
            bool busy = false;
            // Measured on the first frame after construction. A missing clip gives 0.69, and it is
            // never measured again.
            if (orbOffset < 0f) orbOffset = Transient(Borrow.Get<AudioClip>(SmallOrb));
            for (int i = 0; i < pool.Count; i++)
            {
                var o = pool[i];
                switch (o.Stage)
                {
                    case Stage.Off:
                        continue;
                    case Stage.Bloom:
                        busy = true;
                        // The thread is thrown ThrowLead seconds before the orb shows, so it
                        // arrives as the orb appears.
                        if (!o.Thrown && now >= o.Shown - ThrowLead)
                        {
                            o.Thrown = true;
                            // A negative x scale on him means facing +1, and the hand offset is
                            // mirrored to match.
                            float facing = caster != null && caster.lossyScale.x < 0f ? 1f : -1f;
                            Vector3 from = caster != null ? caster.position + new Vector3(facing * Hand.x, Hand.y, -0.2f) : o.To;
                            throws?.Play(from, o.To, 1f, 0.9f);
                            flick?.Play(from, 1.4f, 0f);
                            // The thread sound cycles through six numbered clips by appear rank,
                            // and its pitch rises 4% per rank.
                            Sound.Play(Sound.Loaded($"silk_thread_fly_in_singular_{1 + o.Order % 6}"), from, 1f + 0.04f * o.Order, 0.8f);
                        }
                        // Until its Shown time an orb stays unlit.
                        if (now < o.Shown) { Light(o, 0f); continue; }
                        if (!o.Puffed)
                        {
                            o.Puffed = true;
                            // A small burst puff plays once as the orb appears.
                            strikes?.Play("Burst Effect Small", o.To + new Vector3(0, 0, -0.2f), 0f, 0.35f, false, null);
                        }
                        // It grows over 0.22 s. The pop overshoot peaks near grow 0.5 at 1 + 0.35
                        // × 0.5 = 1.175.
                        float grow = Mathf.Clamp01((now - o.Shown) / 0.22f);
                        float pop = 1f + 0.35f * Mathf.Sin(Mathf.PI * grow) * (1f - grow);
                        // A 1.5 Hz heartbeat pulses the bloom by ±6%.
                        o.Beat += dt * Mathf.PI * 2f * 1.5f;
                        Light(o, 0.8f * grow, pop * (1f + 0.06f * Mathf.Sin(o.Beat)));
                        continue;
                    case Stage.Wait:
                    case Stage.Burst:
                        busy = true;
                        Live(o, now, dt);
                        continue;
                    case Stage.Fade:
                        busy = true;
                        // Fade ends when the sparks have died or 6.4 s after the burst, whichever
                        // comes first.
                        if (!Sparkling(o) || now - o.Boom >= 6.4f)
                        {
                            // Only the first slot reports, to avoid one note per orb.
                            if (o == pool[0]) LabBridge.Note(o.Root, $"choir: an orb's last sparkle faded {now - o.Boom:0.00} s after its burst");
                            Hide(o);
                        }
                        continue;
                }
            }
            // Summon, Arm and Erupt each turn the driver back on.
            if (!busy && driver != null) driver.enabled = false;
        }

        /// <summary>
        /// Switches on ring, timer and rune at zero size, turning the rune by the orb's seed
        /// (0–360°). Live then grows them from the arming time.
        /// </summary>
        void Landed(Orb o)
        {
            Fit(o.Ring, ringWidth, 0f);
            Fit(o.Timer, ringWidth, 0f);
            Fit(o.Rune, runeWidth, 0f);
            o.Rune.transform.localRotation = Quaternion.Euler(0f, 0f, o.Seed * 36f);
            o.Ring.SetActive(true);
            o.Timer.SetActive(true);
            o.Rune.SetActive(true);
        }

        // An armed orb: its reach opens, its timer closes in, its last call strobes, then it bursts and hurts for a moment.
        void Live(Orb o, float now, float dt)
        {
            // Runs for orbs in Wait or Burst. It drives the visuals and sounds up to the burst and
            // the damage window after it.
            float toBoom = o.Boom - now;
            float since = now - o.Land;
            // Ripeness runs from arming to the clip's start. Example: a burst 1.55 s after arming
            // gives span 0.646 s.
            float span = Mathf.Max(0.05f, o.Boom - ClipBlastAt - o.Land);
            float ripe = Mathf.Clamp01(since / span);
            float size = 2f * o.Radius;
            if (o.Stage == Stage.Wait)
            {
                o.Root.transform.position = o.To + new Vector3(0, 0, -0.3f);
                // The reach opens over the first 0.16 s after arming.
                float open = Mathf.Clamp01(since / 0.16f);
                // Once the clip has started, the ring, timer and (for erupted orbs) the rune fade
                // over the next 0.2 s, measured as ClipBlastAt − toBoom.
                float dim = o.Clip ? 1f - Mathf.Clamp01((ClipBlastAt - toBoom) / 0.2f) : 1f;
                // The ring opens from 55% to 100% of the orb's diameter, with up to 6% overshoot
                // midway.
                Fit(o.Ring, ringWidth, size * (0.55f + 0.45f * open) * (1f + 0.06f * Mathf.Sin(Mathf.PI * open)));
                Alpha(o.Ring, Mathf.Lerp(0.6f, 0.95f, ripe) * open * dim);
                // draw covers the first 40% of the last call. With FuseSeconds 0.45 it reaches 1
                // at toBoom 0.27, then the rune is gone. Erupted orbs never draw.
                float draw = Mathf.Clamp01((o.Erupting ? 0f : Mathf.Clamp01(1f - toBoom / Mathf.Max(0.05f, fuse.Value))) / 0.4f);
                // Squared, so the rune collapses faster near the end.
                Fit(o.Rune, runeWidth, 0.95f * size * (0.55f + 0.45f * open) * (1f - draw) * (1f - draw));
                // The rune spins at 30°/s, rising to 930°/s as it draws in.
                o.Rune.transform.localRotation *= Quaternion.Euler(0f, 0f, (30f + 900f * draw) * dt);
                float runeAlpha = o.Erupting ? Mathf.Lerp(0.15f, 0.35f, ripe) * open * dim : Mathf.Lerp(0.2f, 0.45f, ripe) * open;
                Alpha(o.Rune, draw > 0f ? Mathf.Lerp(runeAlpha, 0.9f, draw) * (1f - draw * draw) : runeAlpha);
                // The timer ring grows from 20% to 100% of the diameter across the ripening.
                Fit(o.Timer, ringWidth, size * Mathf.Lerp(0.2f, 1f, ripe));
                Alpha(o.Timer, Mathf.Lerp(0.3f, 0.75f, ripe) * open * dim);
                // Zero before the last-call window, rising to 1 at the burst. It is always 0 for
                // erupted orbs.
                float last = o.Erupting ? 0f : Mathf.Clamp01(1f - toBoom / Mathf.Max(0.05f, fuse.Value));
                // The heartbeat speeds from 1.5 to 7 Hz as ripeness grows, and stops advancing in
                // the last call.
                if (last <= 0f) o.Beat += dt * Mathf.PI * 2f * Mathf.Lerp(1.5f, 7f, ripe * ripe);
                float bob = 0.1f * Mathf.Sin(now * Mathf.PI * 2.4f + o.Seed);
                if (last > 0f)
                {
                    // The bob is frozen at its value on the first last-call frame and held until
                    // the burst.
                    if (float.IsNaN(o.Held)) o.Held = bob;
                    bob = o.Held;
                }
                o.Halo.transform.localPosition = new Vector3(0f, bob, -0.1f);
                o.Heart.transform.localPosition = new Vector3(0f, bob, -0.15f);
                // The glow shrinks and brightens over the final 0.35 s.
                float close = Mathf.Clamp01((0.35f - toBoom) / 0.35f);
                float pulse = last > 0f ? 0f : 0.12f * Mathf.Sin(o.Beat);
                float shrink = Mathf.Max(0.35f * close, 0.5f * last * last);
                // Light resets the halo and heart colours each frame. The strobe below then
                // overrides their alpha on this frame.
                Light(o, 1f, (1f + pulse) * (1f - shrink), 1f + Mathf.Max(0.5f * close, 0.9f * last));
                if (last > 0f && toBoom <= Strobe)
                {
                    // Flips 30 times a second, a 15 Hz flicker across the final quarter second.
                    bool on = Mathf.FloorToInt(now * 30f) % 2 == 0;
                    o.Heart.color = new Color(Tint.r, Tint.g, Tint.b, on ? 1f : 0.25f);
                    o.Halo.color = new Color(Tint.r, Tint.g, Tint.b, on ? 0.75f : 0.2f);
                }
                // In the last 0.1 s the ring flashes fully opaque and slightly oversized.
                if (last > 0f && toBoom <= 0.1f)
                {
                    Alpha(o.Ring, 1f);
                    Fit(o.Ring, ringWidth, size * 1.04f);
                }
                if (!o.Fused && !o.Erupting && fuseVolume.Value > 0f)
                {
                    // The pitch is clamped to 0.8–1.35 for the fuse, and the start time is divided
                    // by it. At pitch 1 the fuse starts 0.95 s before the burst.
                    float pitch = Mathf.Clamp(o.Pitch, 0.8f, 1.35f);
                    if (toBoom <= FuseSoundEnd / pitch)
                    {
                        o.Fused = true;
                        Sound.Play(Borrow.Get<AudioClip>(FuseSound), o.Root.transform.position, pitch, fuseVolume.Value);
                    }
                }
                // Plays once as the strobe begins. Erupted orbs skip both the fuse and the
                // warning.
                if (!o.Warned && !o.Erupting && warnVolume.Value > 0f && toBoom <= Strobe)
                {
                    o.Warned = true;
                    Sound.Play(Sound.Pick(WarnSound, null), o.Root.transform.position, Mathf.Clamp(o.Pitch, 0.8f, 1.35f), warnVolume.Value);
                }
                // Checked before Burst, so a late start still enters the clip at the right offset.
                if (!o.Clip && toBoom <= ClipBlastAt) StartBlast(o, toBoom);
                // Wait becomes Burst on the first frame at or past Boom.
                if (toBoom <= 0f) Burst(o);
            }
            else
            {
                float past = -toBoom;
                // The hit stays live for VoiceActiveSeconds after the burst, or for the orb's own
                // time when erupted.
                if (o.Hurting && past >= (o.Erupting ? o.Active : voiceActive.Value)) o.Hit.SetActive(false);
                // 1.4 s after the burst, sparks stop emitting and the orb moves to Fade, where
                // Step waits for them to die.
                if (past >= 1.4f)
                {
                    o.Stage = Stage.Fade;
                    o.Hit.SetActive(false);
                    foreach (var spark in o.Sparks) spark.ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                    var animator = o.Blast.GetComponent<Animator>();
                    if (animator != null) animator.enabled = false;
                }
            }
            // Runs in both Wait and Burst. The note starts orbOffset / pitch early, so its peak
            // lands on the burst. Example: 0.69 at pitch 0.75 starts 0.92 s ahead. When less time
            // is left, it plays at once.
            if (!o.Sounded && toBoom <= orbOffset / o.Pitch)
            {
                o.Sounded = true;
                Sound.Play(Borrow.Get<AudioClip>(SmallOrb), o.Root.transform.position, o.Pitch, 1f);
            }
            // The punch plays at 1.3 × pitch, clamped to 0.9–1.8. At pitch 1 it starts 0.06 / 1.3
            // ≈ 0.046 s before the burst.
            float punch = Mathf.Clamp(o.Pitch * 1.3f, 0.9f, 1.8f);
            if (!o.Punched && toBoom <= PunchAt / punch)
            {
                o.Punched = true;
                if (o.PunchVolume > 0f) Sound.Play(Borrow.Get<AudioClip>(BigOrbExplode), o.Root.transform.position, punch, o.PunchVolume);
            }
        }

        // Starts the blast clip so that its explosion lands on the burst.
        static void StartBlast(Orb o, float toBoom)
        {
            // Enables the blast copy and its animator once. Burst shows the orb's damage
            // separately.
            o.Clip = true;
            o.Blast.SetActive(true);
            var animator = o.Blast.GetComponent<Animator>();
            if (animator != null) animator.enabled = true;
            // elapsed is how late the clip is starting. At toBoom 0.904 it is 0; at toBoom 0.5 the
            // clip jumps 0.404 s in.
            float elapsed = ClipBlastAt - Mathf.Max(0f, toBoom);
            if (animator != null && elapsed > 0.01f)
            {
                // A zero-length update lets the animator report its current state before Play
                // seeks.
                animator.Update(0f);
                var info = animator.GetCurrentAnimatorStateInfo(0);
                // Seeks by normalized time: elapsed over the state's length.
                if (info.length > 0f) animator.Play(info.fullPathHash, 0, elapsed / info.length);
            }
        }

        /// <summary>
        /// Hides the orb's visuals, turns on the hit at the orb's position, and shakes the camera.
        /// </summary>
        void Burst(Orb o)
        {
            o.Stage = Stage.Burst;
            o.Ring.SetActive(false);
            o.Timer.SetActive(false);
            o.Rune.SetActive(false);
            o.Halo.gameObject.SetActive(false);
            o.Heart.gameObject.SetActive(false);
            var at = o.Root.transform.position;
            o.Hurting = true;
            o.Hit.SetActive(true);
            var body = o.Hit.GetComponent<Rigidbody2D>();
            // The hit's body is placed at the root, so the trigger is where the orb is on this
            // frame.
            if (body != null) body.position = at;
            // Erupted orbs shake only if given a profile. Cast orbs use a small shake for slot 0,
            // her orb, and a tiny one for the rest.
            if (o.Erupting)
            {
                if (o.ShakeProfile != null) Shake.Do(o.ShakeProfile, o.Root);
            }
            else Shake.Do(pool.IndexOf(o) == 0 ? GlobalSettings.Camera.SmallShake : GlobalSettings.Camera.TinyShake, o.Root);
        }

        /// <summary>
        /// The halo spans 3 × amount × scale and the heart 1.3 ×, both in units. Brightness
        /// multiplies alpha, which Alpha clamps to 1.
        /// </summary>
        void Light(Orb o, float amount, float scale = 1f, float bright = 1f)
        {
            Fit(o.Halo.gameObject, glowWidth, 3f * amount * scale);
            Alpha(o.Halo.gameObject, 0.55f * amount * bright);
            Fit(o.Heart.gameObject, glowWidth, 1.3f * amount * scale);
            Alpha(o.Heart.gameObject, amount * bright);
        }

        /// <summary>
        /// Sets a uniform scale so the sprite spans the given diameter. A negative diameter becomes
        /// 0.
        /// </summary>
        static void Fit(GameObject go, float spriteWidth, float diameter)
        {
            float s = Mathf.Max(0f, diameter / spriteWidth);
            go.transform.localScale = new Vector3(s, s, 1f);
        }

        /// <summary>
        /// Writes the tint with the new alpha. Objects without a SpriteRenderer are skipped.
        /// </summary>
        static void Alpha(GameObject go, float a)
        {
            var sr = go.GetComponent<SpriteRenderer>();
            if (sr == null) return;
            sr.color = new Color(Tint.r, Tint.g, Tint.b, Mathf.Clamp01(a));
        }

        // The time of a clip's loudest sample (s), or 0.69 when it cannot be read.
        static float Transient(AudioClip clip)
        {
            // 0.69 is used whenever the clip is missing or unreadable.
            if (clip == null) return 0.69f;
            try
            {
                // Samples are interleaved by channel, so the array holds samples × channels
                // values.
                var data = new float[clip.samples * clip.channels];
                if (!clip.GetData(data, 0)) return 0.69f;
                int peakAt = 0;
                float peak = 0f;
                for (int i = 0; i < data.Length; i++)
                {
                    float v = Mathf.Abs(data[i]);
                    if (v > peak) { peak = v; peakAt = i; }
                }
                // Dividing the sample index by the channel count gives the frame. Example: index
                // 66150 in a stereo 44100 Hz clip is frame 33075, 0.75 s.
                return (float)(peakAt / clip.channels) / clip.frequency;
            }
            catch (Exception)
            {
                return 0.69f;
            }
        }

        /// <summary>
        /// Lives on the Choir host object. Enabling or disabling it starts or stops the per-frame
        /// Step calls.
        /// </summary>
        sealed class Driver : MonoBehaviour
        {
            public Choir Owner;
            /// <summary>
            /// Passes the frame time. Step reads Time.time itself for the timings.
            /// </summary>
            void Update() => Owner?.Step(Time.deltaTime);
        }
    }
}
