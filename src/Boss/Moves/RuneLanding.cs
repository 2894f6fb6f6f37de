/*
 * Turns the boss's stoop dive into a charged slam when it is picked. Bind registers the settings
 * and borrows clips. Build splices a gate, a leap and an air-charge state into the dive's state
 * machine, and hooks the stock wind-up, dive and landing with actions whose Rune parts run only
 * while the local flag rune is set. The landing erupts one burst where he lands, then hands off to
 * a Ripple component that schedules paired floor orbs outward and drives the wave effects, sounds
 * and bursts frame by frame in its Update. The static config entries, the pooled strike effects
 * and phaseNow are shared across methods, so Bind must run before Build. Readiness is exported
 * through Hub delegates and RippleLive, so other moves wait while the ripple or its orbs are live.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using Newtonsoft.Json.Linq;
using Silksong.FsmUtil;
using ThirdAcolyte.Core;
using ThirdAcolyte.Lab;
using ThirdAcolyte.World;
using UnityEngine;

namespace ThirdAcolyte.Boss.Moves;

/// <summary>
/// The Rune Stoop: his plain stoop until RuneFromPhase, after which the NUKE pick is his
/// stoop as the nuke (one of his orbs gathered on his spear, driven into the floor where he
/// lands, then his orbs erupting in pairs outward both ways).
/// </summary>
internal sealed class RuneLanding : Part
{
    public override string Name => "Rune Stoop";

    /// <summary>
    /// Reports whether the ripple or the floor orbs are still live. It answers false until Build
    /// replaces it with a closure over that build's ripple and choir.
    /// </summary>
    internal static Func<bool> RippleLive = () => false;

    private static ConfigEntry<bool> enabled;
    private static ConfigEntry<bool> bombShake;
    private static ConfigEntry<int> fromPhase;
    private static ConfigEntry<int> pairs;
    private static ConfigEntry<int> damage;
    private static ConfigEntry<float> chargeAlong, spacing, pause, orbSize;
    private static ConfigEntry<float>
        rippleReach, rippleHeight, rippleFuse, landReach;
    private static ConfigEntry<string> notes;
    private static ConfigEntry<float> lowest;
    private static ConfigEntry<float> strikeVolume;   // the silk multi-strike under each burst

    private const string Whine = "hero_nail_art_charge_initiate";
    private const string Ding = "hero_nail_art_charge_complete";
    private static Strikes strikes;               // the strike effects' pool
    private const string ChargeSound = "song_heavy_sentry_summon_silk_energy";
    private const string StabAntic = "song_reed_grand_stab_attack_antic";  // his wind-up cue
    private const string AnticClip = "Stomp Antic";
    private const string BraceClip = "Rune Brace";                         // his Stomp Antic frames 2 and 3, looping in the air
    private const string Strike = "spinner_silk_multi_strike";             // the bell's strike
    private const float StrikePeak = 0.12f;                                // the clip's hard part, from 0
    private const string DescentClip = "unravelled_boss_dive";             // the descent, on the dive's wind-up
    private const string StockDive = "song_reed_grand_dive_attack";        // his dive's whoosh
    private const string DescentPick = "brkn_wand_down_stab_dash";         // the dive's whoosh pick
    private const string WhineAmp = "hero_nail_art_charge_initiate_amplified";  // the charge's whine
    private const string DingAmp = "hero_nail_art_charge_complete_amplified";   // ...and its ding
    private const string Rumble = "misc_rumble_impact";                    // the floor's
    private static ConfigEntry<float> runeCharge, rippleDelay;
    private static ConfigEntry<float> leapTime, leapReach, leapSpeed;
    private static ConfigEntry<float> hazeAlpha, hazeScale;                // the haze round the orb on his spear
    private static ConfigEntry<int> fastFrom;
    private static ConfigEntry<float> fastCharge, fastLeap, fastLeapSpeed;
    private static ConfigEntry<float> runeShare;   // the share of the far (FarStoop) dives that are a Rune Stoop from fromPhase on
    private static ConfigEntry<bool> orbsTouch;
    private static ConfigEntry<bool> toWalls;
    private static ConfigEntry<bool> descent;
    private static ConfigEntry<float> chargedHold;
    public static float FarShare => runeShare.Value;   // FarStoop's pick defaults to this
    /// <summary>
    /// Stays 1 until Build points it at the kit's phase, so Fast() before Build compares phase 1
    /// against FastFromPhase.
    /// </summary>
    private static Func<int> phaseNow = () => 1;   // Build reads kit.Phase
    private static bool Fast() => phaseNow() >= fastFrom.Value;  // from FastFromPhase: the nuke's charge and its leap as long as his plain stoop's
    /// <summary>
    /// The charge length for the current phase: FastChargeSeconds once Fast() holds, else
    /// RuneChargeSeconds. It is read every frame of the charge, so a phase change mid-charge moves
    /// its end.
    /// </summary>
    private static float RuneCharge() => Fast() ? fastCharge.Value : runeCharge.Value;

    // His spear, off his position (x toward his facing, y above his feet).
    private static readonly Vector2 CrouchTip = new Vector2(0.5f, 4.6f);
    private static readonly Vector2 CrouchButt = new Vector2(0.2f, 1.4f);  // the shaft's foot
    /// <summary>
    /// Indexed by Stomp Antic frame number. The brace reads indices 2 and 3, the swing reads
    /// whatever frame the clip is on (clamped to 0..5), and the wind-up's glint reads index 0.
    /// </summary>
    private static readonly Vector2[] SpearTip =
    {
        new Vector2(0.18f, 6.4f),   // one per Stomp Antic frame
        new Vector2(1.50f, 5.95f),
        new Vector2(1.56f, 5.4f),
        new Vector2(1.60f, 5.40f),
        new Vector2(0.12f, 6.30f),
        new Vector2(0.12f, 6.30f),
    };
    /// <summary>
    /// The shaft's foot for each frame, paired index for index with SpearTip. OnSpear lerps from
    /// this point toward the tip by RuneChargeAlongSpear.
    /// </summary>
    private static readonly Vector2[] SpearButt =
    {
        new Vector2(-0.73f, 3.20f),
        new Vector2(-0.30f, 3.20f),
        new Vector2(-0.23f, 3.40f),
        new Vector2(-0.22f, 3.20f),
        new Vector2(-0.50f, 3.30f),
        new Vector2(-0.50f, 3.30f),
    };
    private static readonly Vector2 HoverTip = new Vector2(0f, 6.2f);
    private static readonly Vector2 HoverButt = new Vector2(-0.3f, 3.2f);
    private static readonly Vector2 DivePoint = new Vector2(1.4f, -3f);    // the orb as he dives: low ahead of him

    /// <summary>
    /// Plays the Dazed End effect from the shared strike pool, 0.4 u lower on z. It does nothing
    /// until Build creates the pool. Passing a transform as carry hands it to the pool, as the
    /// dive's glint does with his own.
    /// </summary>
    private static void Glint(Vector3 at, Transform carry = null) =>
        strikes?.Play("Dazed End", at + new Vector3(0f, 0f, -0.4f), 0f, 1.1f, false, carry);

    /// <summary>
    /// Runs one ripple after a landing. Begin lays out a timed list of orb eruptions and key frames
    /// for each side. Update fires due eruptions, scheduled strikes and gout bursts, then redraws
    /// the wave through Lines until nothing is pending, and the component disables itself when
    /// Active goes false.
    /// </summary>
    private sealed class Ripple : MonoBehaviour
    {
        /// <summary>
        /// The choir that owns the floor orbs; Update calls Erupt on it for each due entry. A null
        /// choir skips the eruptions but still schedules their gouts.
        /// </summary>
        public ChoirBurst.Choir Choir;
        public float LineY;
        /// <summary>
        /// The floor light bands, one per side. Lines stretches each one from the landing point to
        /// where its side's front will be one step ahead.
        /// </summary>
        public SpriteRenderer BandL;
        public SpriteRenderer BandR;
        /// <summary>
        /// The floor height for the bands, which sit 0.7 u above it. The orbs, fronts and crests
        /// use y, the ripple line passed to Begin.
        /// </summary>
        public float Floor;
        /// <summary>
        /// His renderer. Soul draws the ripple's sprays one sorting order above it on its layer,
        /// and falls back to layer 0, order 0 when it is null.
        /// </summary>
        public Renderer Body;
        public AudioClip RumbleClip;
        public AudioClip StrikeClip;
        public float StrikeVolume;
        /// <summary>
        /// Seconds into StrikeClip where its peak sits at pitch 1. Update starts each strike that
        /// much earlier, divided by the strike's pitch.
        /// </summary>
        public float StrikeLead;

        /// <summary>
        /// Arms a ripple centred on x. Order matters: y and reach are stored before Soul builds the
        /// wave at (x, y) and sizes the gout circle from reach. Pair c puts an orb at x ± c·step,
        /// skipping any at or beyond left/right, due at delay + (c-1)·wait. E.g. x 10, step 4, left
        /// 0.5, delay 0.35, wait 0.15: orbs at 6 and 14 at 0.35 s, at 2 and 18 at 0.5 s, then only
        /// 22 at 0.65 s, since -2 is outside.
        /// </summary>
        public void Begin(
            float x, float floorY, float left, float right, int pairCount, float step,
            float wait, float delay, float[] pairPitches, float orbReach, float orbFuse,
            int masks, bool shakes)
        {
            y = floorY;
            origin = x;
            // A random offset into the Perlin noise, so each ripple's wobble differs.
            seed = UnityEngine.Random.Range(0f, 100f);
            reach = orbReach;
            fuse = orbFuse;
            this.masks = masks;
            // Null when per-orb shake is off; it is passed through to Erupt.
            shake = shakes ? GlobalSettings.Camera.TinyShake : null;
            // An empty pitch list falls back to one note at pitch 1, so Update's index stays
            // valid.
            pitches = pairPitches.Length > 0 ? pairPitches : new float[] { 1f };
            // The field step is a look-ahead time for the floor band, taken from the pause between
            // pairs (at least 0.05 s). The spatial parameter step is used only in the layout loop
            // below.
            this.step = Mathf.Max(0.05f, wait);
            due.Clear();
            gouts.Clear();
            // Hides the bands, heads and sprays, and stops any rumble still flagged from an
            // earlier ripple, before Soul rebuilds the wave.
            Lines(false);
            Soul(x);
            // Band scale is computed against the sprite's own size. Without a sprite the 1 u
            // defaults stand, and the 0.01 floor keeps the divisor above zero.
            if (BandL != null && BandL.sprite != null)
            {
                bandWidth = Mathf.Max(0.01f, BandL.sprite.bounds.size.x);
                bandHeight = Mathf.Max(0.01f, BandL.sprite.bounds.size.y);
            }

            // The rumble runs while the fronts travel. Lines stops it once both sides pass their
            // last key, and Lines(false) stops it on a reset.
            Shake.Do(GlobalSettings.Camera.SmallRumble, this);
            rumbling = true;

            float now = Time.time;
            keysL.Clear();
            keysR.Clear();
            // Both sides' key lists start at the landing point at the current time, so Front moves
            // from x toward the first orb across the delay.
            keysL.Add((now, x));
            keysR.Add((now, x));

            for (int c = 1; c <= pairCount; c++)
            {
                // Only the first orb placed in each pair is flagged boom: the left one, or the
                // right one when the left falls outside. Boom sets Erupt's last argument to 0.45
                // instead of 0 and adds a strike sound, so each pair sounds once.
                bool boom = true;
                foreach (float sign in new[] { -1f, +1f })
                {
                    float at = x + sign * c * step;
                    // Orbs past either wall are dropped without ending the loop, so the far side
                    // keeps running to its own wall.
                    if (at <= left || at >= right) continue;
                    due.Add((now + delay + (c - 1) * wait, at, c, boom));
                    (sign < 0f ? keysL : keysR).Add((now + delay + (c - 1) * wait, at));
                    boom = false;
                }
            }

            // How long the ripple stays Active with nothing due: the last pair's slot, plus its
            // fuse, plus 0.3 s. E.g. delay 0.35, 9 pairs at 0.15, fuse 0.3 gives 0.35 + 1.35 + 0.3
            // + 0.3 = 2.3 s. Lines fades the bands over its last 0.5 s.
            until = now + delay + pairCount * wait + orbFuse + 0.3f;
            rumbleAt = now + delay + orbFuse;   // the floor rumbles as the ripple bursts
            // base names the component's own enabled flag, not the outer class's static entry of
            // the same name. Update turns it off again once Active is false.
            base.enabled = true;
        }

        /// <summary>
        /// Cancels a ripple at once: pending orbs, gouts and strike sounds are dropped and until is
        /// zeroed, so Active is false and the next Update disables the component. Orbs the choir
        /// already erupted are left to it.
        /// </summary>
        public void Stop()
        {
            due.Clear();
            gouts.Clear();
            // This is the ripple's own timed strike list, not the outer static effect pool of the
            // same name.
            strikes.Clear();
            until = 0f;
            rumbleAt = -1f;
            Lines(false);
        }

        // The ripple's soul wave: per side a front and a crest from recipe rune.ripple, and
        // the gouts fired where each orb bursts.
        private void Soul(float x)
        {
            // Each call replaces the previous ripple's wave objects, so repeated landings don't
            // pile them up.
            foreach (var f in fronts) if (f != null) Destroy(f);
            foreach (var c in crests) if (c != null) Destroy(c);
            if (gout != null) Destroy(gout.gameObject);
            int rippleOrder = Body != null ? Body.sortingOrder + 1 : 0;  // just over his body
            int rippleLayer = Body != null ? Body.sortingLayerID : 0;
            Vector3 centre = new Vector3(x, y, 0.004f);
            for (int side = 0; side < 2; side++)   // both sides, together
            {
                float sign = side == 0 ? -1f : +1f;

                var front = new GameObject(side == 0 ? "Ripple Front L" : "Ripple Front R");
                front.transform.SetParent(transform, false);
                front.transform.position = centre;
                fronts[side] = front;
                // Each spray comes from recipe rune.ripple and stays null when its entry is
                // missing. It is passed sign: -1 for the left side, +1 for the right.
                seams[side] = Recipe.Spec("rune.ripple", "seam") is { } seamSpec
                    ? Spray.Make(front, seamSpec, sign, rippleLayer, rippleOrder)
                    : null;
                sparks[side] = Recipe.Spec("rune.ripple", "spark") is { } sparkSpec
                    ? Spray.Make(front, sparkSpec, sign, rippleLayer, rippleOrder + 1)
                    : null;
                heads[side] = null;
                if (Recipe.Spec("rune.ripple", "head") is { } headSpec)
                {
                    // The head glow starts disabled and hidden; Lines shows it only while its
                    // side's front is running.
                    var head = Aura.Make(front.transform, "Ripple Head", headSpec["material"]?.ToString(), Body);
                    if (head != null)
                    {
                        head.enabled = false;
                        head.gameObject.SetActive(false);
                        float scale = (float?)headSpec["scale"] ?? 0.55f;
                        head.transform.localScale = new Vector3(scale, scale, 1f);
                        // Without a tint array the glow takes the pale default; alpha defaults to
                        // 1 when the array holds three values.
                        float[] tint = (headSpec["tint"] as JArray)?.ToObject<float[]>() ?? new[] { 0.88f, 0.95f, 1f, 1f };
                        head.Renderer.color = new Color(tint[0], tint[1], tint[2], tint.Length > 3 ? tint[3] : 1f);
                        heads[side] = head;
                    }
                }

                var crest = new GameObject(side == 0 ? "Ripple Crest L" : "Ripple Crest R");
                crest.transform.SetParent(transform, false);
                crest.transform.position = centre;
                crests[side] = crest;
                crestSprays[side] = Recipe.Spec("rune.ripple", "crest") is { } crestSpec
                    ? Spray.Make(crest, crestSpec, sign, rippleLayer, rippleOrder)
                    : null;

                // All sprays start silent; Lines switches them on each frame as needed.
                foreach (var spray in new[] { seams[side], sparks[side], crestSprays[side] })
                    if (spray != null) spray.Emitting = false;
            }

            var goutSpec = Recipe.Spec("rune.ripple", "gout");
            if (goutSpec != null)
            {
                // The recipe's spec is shared, so a deep copy is edited. Its burst count is read
                // into goutCount (30 if absent) and zeroed so the spray emits nothing by itself. A
                // circle shape takes the orb's reach as its radius, so each gout spans one orb.
                var burstSpec = (JObject)goutSpec.DeepClone();   // shared, read-only
                goutCount = (int?)burstSpec["burst"] ?? 30;
                burstSpec["burst"] = 0;
                if (burstSpec["shape"]?.ToString() == "circle")
                    burstSpec["radius"] = reach;     // the spread: the orb's own reach
                var galaxy = new GameObject("Ripple Gouts");
                galaxy.transform.SetParent(transform, false);
                galaxy.transform.position = centre;
                gout = Spray.Make(galaxy, burstSpec, 1f, rippleLayer, rippleOrder);
                if (gout != null) gout.Emitting = false;   // fired per burst, below
            }

            // Fronts are always made, so the right side's missing seam is what triggers the
            // warning.
            if (fronts[1] != null && seams[1] == null)
                ThirdAcolytePlugin.Log.LogWarning("rune stoop: recipe rune.ripple not found; the ripple has no soul wave");
        }

        // Where the wave's front is along its keys at this time.
        private static float Front(List<(float t, float x)> keys, float now)
        {
            // With no keys it returns 0; Lines calls it only for sides with two or more.
            if (keys.Count == 0) return 0f;
            // Finds the first key later than now and interpolates from the one before it.
            // InverseLerp clamps, so before the second key's time the result stays between the
            // first two positions. E.g. keys (0 s, 10) and (0.35 s, 14): at 0.175 s it gives 12.
            for (int i = 1; i < keys.Count; i++)
                if (now < keys[i].t)
                    return Mathf.Lerp(keys[i - 1].x, keys[i].x, Mathf.InverseLerp(keys[i - 1].t, keys[i].t, now));
            // After the last key the front holds at its final orb.
            return keys[keys.Count - 1].x;
        }

        /// <summary>
        /// Vertical jitter for the fronts and crests: two Perlin octaves over x, centred on zero,
        /// within ±0.225 and ±0.1, so at most about ±0.33 u. The seed fixes it for each ripple.
        /// </summary>
        private float Wobble(float x) =>
            (Mathf.PerlinNoise(x * 0.45f + seed, 0.37f) - 0.5f) * 0.45f
            + (Mathf.PerlinNoise(x * 1.9f + seed, 2.11f) - 0.5f) * 0.2f;

        /// <summary>
        /// Redraws the wave each frame while on; called with false, it hides everything and ends
        /// the rumble.
        /// </summary>
        private void Lines(bool on)
        {
            if (!on)
            {
                if (BandL != null) BandL.gameObject.SetActive(false);
                if (BandR != null) BandR.gameObject.SetActive(false);
                for (int side = 0; side < 2; side++)
                {
                    foreach (var spray in new[] { seams[side], sparks[side], crestSprays[side] })
                        if (spray != null) spray.Emitting = false;
                    if (heads[side] != null) heads[side].gameObject.SetActive(false);
                }
                if (rumbling)
                {
                    Shake.Stop(GlobalSettings.Camera.SmallRumble);
                    rumbling = false;
                }
                return;
            }

            float now = Time.time;
            // Full strength until the last 0.5 s before until, then down to zero; the band's alpha
            // is 0.22 scaled by it.
            float fade = 0.85f * Mathf.Clamp01((until - now) / 0.5f);
            foreach (bool left in new[] { true, false })
            {
                int side = left ? 0 : 1;
                var keys = left ? keysL : keysR;
                var band = left ? BandL : BandR;
                // A side with no orbs placed keeps only its start key and shows no band or wave.
                if (keys.Count < 2)
                {
                    if (band != null) band.gameObject.SetActive(false);
                    continue;
                }

                // head is where the front is now. ahead is where it will be one step (the pair
                // pause) later, so the band leads the front slightly.
                float head = Front(keys, now);
                float ahead = Front(keys, now + step);
                bool running = now < keys[keys.Count - 1].t;
                if (band != null)
                {
                    // The band spans from the landing point to ahead, centred between them.
                    // Through the sprite's size it is 1.25 times that width and 2.2 u tall, and it
                    // hides under 0.3 u.
                    float width = Mathf.Abs(ahead - origin);
                    band.gameObject.SetActive(width > 0.3f);
                    band.transform.position = new Vector3((origin + ahead) * 0.5f, Floor + 0.7f, 0.006f);
                    band.transform.localScale = new Vector3(width * 1.25f / bandWidth, 2.2f / bandHeight, 1f);
                    band.color = new Color(0.86f, 0.93f, 1f, 0.22f * fade / 0.85f);
                }
                if (fronts[side] != null)
                    fronts[side].transform.position = new Vector3(head, y + Wobble(head), 0.003f);
                if (seams[side] != null) seams[side].Emitting = running;
                if (sparks[side] != null) sparks[side].Emitting = running;
                if (heads[side] != null) heads[side].gameObject.SetActive(running);

                // The crest follows the same path fuse seconds behind the front, so it sits where
                // orbs are bursting. It emits only while that delayed time lies within the keys.
                bool cresting = now - fuse >= keys[0].t && now - fuse < keys[keys.Count - 1].t;
                float crest = Front(keys, now - fuse);
                if (crests[side] != null)
                    crests[side].transform.position = new Vector3(crest, y + Wobble(crest), 0.003f);
                if (crestSprays[side] != null) crestSprays[side].Emitting = cresting;
            }

            // Stops the rumble once both fronts have reached their last orb. Begin gave both key
            // lists a start key, so the index is valid.
            if (rumbling && now >= keysR[keysR.Count - 1].t && now >= keysL[keysL.Count - 1].t)
            {
                Shake.Stop(GlobalSettings.Camera.SmallRumble);
                rumbling = false;
            }
        }

        /// <summary>
        /// Drives the ripple off Time.time: one rumble sound at the first pair's burst, then due
        /// eruptions, scheduled strikes and gouts. Each list is walked backward so RemoveAt doesn't
        /// skip entries.
        /// </summary>
        private void Update()
        {
            float now = Time.time;
            // rumbleAt of -1 means the rumble has already played or was cancelled.
            if (rumbleAt >= 0f && now >= rumbleAt)
            {
                rumbleAt = -1f;
                Sound.Play(RumbleClip, new Vector3(origin, y, 0f), 1f, RumbleVolume);
            }

            for (int i = due.Count - 1; i >= 0; i--)
            {
                if (due[i].at > now) continue;
                var (_, x, index, boom) = due[i];
                // Pair c takes note c-1, and pairs past the end of the list reuse its last note.
                // E.g. pair 11 with nine notes plays note 9.
                float pitch = pitches[Mathf.Min(index - 1, pitches.Length - 1)];
                Choir?.Erupt(new Vector3(x, y, 0.004f), reach, fuse, pitch, masks, 0.1f, shake, boom ? 0.45f : 0f);
                // This orb's gout is due when it bursts, fuse seconds after it appears.
                gouts.Add((now + fuse, x));
                if (boom && StrikeClip != null && StrikeVolume > 0f)
                {
                    // Strike pitch is clamped to 0.8–1.4. A faster clip reaches its peak sooner,
                    // so the start moves back by StrikeLead / pitch, e.g. 0.12 / 1.2 = 0.1 s
                    // before the burst, and the peak lands on it. A start time already past plays
                    // in this same Update.
                    float strikePitch = Mathf.Clamp(pitch, 0.8f, 1.4f);
                    strikes.Add((now + fuse - StrikeLead / strikePitch, x, strikePitch));
                }
                due.RemoveAt(i);
            }

            for (int i = strikes.Count - 1; i >= 0; i--)
            {
                if (strikes[i].at > now) continue;
                Sound.Play(StrikeClip, new Vector3(strikes[i].x, y, 0f), strikes[i].pitch, StrikeVolume);
                strikes.RemoveAt(i);
            }

            for (int i = gouts.Count - 1; i >= 0; i--)
            {
                if (gouts[i].at > now) continue;
                if (gout != null)
                {
                    gout.transform.position = new Vector3(gouts[i].x, y, 0.003f);
                    // One shared spray is moved to each burst point, then fires goutCount
                    // particles there.
                    gout.Emit(goutCount);
                }
                // Haze pulses rotate through the pool in turn, so up to that many bursts overlap
                // before one is reused.
                if (Pulses.Length > 0)
                    Pulses[pulseNext++ % Pulses.Length]?.Pulse(
                        new Vector3(gouts[i].x, y + 0.4f, 0.002f), PulseTint, 0.3f, 1.4f, 0.15f);
                gouts.RemoveAt(i);
            }

            // Lines draws the wave while Active and hides it on the frame the ripple ends, after
            // which the component disables itself.
            Lines(Active);
            if (!Active) base.enabled = false;
        }

        private readonly GameObject[] fronts = new GameObject[2];              // one per side
        private readonly GameObject[] crests = new GameObject[2];
        private readonly Spray[] seams = new Spray[2];
        private readonly Spray[] sparks = new Spray[2];
        private readonly Spray[] crestSprays = new Spray[2];
        private readonly Aura[] heads = new Aura[2];   // the head's glow, one per side
        private Spray gout;
        private int goutCount = 30;
        /// <summary>
        /// The pool of hazes for Update's bursts. Build fills it with six; left empty, no pulses
        /// play.
        /// </summary>
        public Aura[] Pulses = Array.Empty<Aura>();
        private int pulseNext;
        private readonly List<(float at, float x)> gouts = new List<(float, float)>();
        private float bandWidth = 1f;
        private float bandHeight = 1f;
        /// <summary>
        /// Seconds, not units: Begin sets it from the pause between pairs.
        /// </summary>
        private float step = 0.15f;
        /// <summary>
        /// Pending eruptions, each with its due time, position, pair number from 1, and whether it
        /// is its pair's sounding orb.
        /// </summary>
        private readonly List<(float at, float x, int index, bool boom)> due =
            new List<(float, float, int, bool)>();
        /// <summary>
        /// Each side's wave path: the landing point at its start time, then each placed orb at its
        /// due time, in time order.
        /// </summary>
        private readonly List<(float t, float x)> keysL = new List<(float, float)>();
        private readonly List<(float t, float x)> keysR = new List<(float, float)>();
        /// <summary>
        /// One pitch per pair, the first for the innermost pair.
        /// </summary>
        private float[] pitches = { 1f };
        public float RumbleVolume = 0.6f;   // the floor's rumble under the rising ripple
        private float rumbleAt = -1f;
        private readonly List<(float at, float x, float pitch)> strikes =
            new List<(float, float, float)>();   // the bell's strike on each pair's fuse, its clip's peak at the burst

        private static readonly Color PulseTint = new Color(0.86f, 0.94f, 1f);
        private bool rumbling;
        private float y;
        private float reach;
        private float origin;
        private float fuse;
        private int masks;
        private CameraShakeProfile shake;
        private float until;
        private float seed;

        /// <summary>
        /// True while orbs are due, gouts are pending or until hasn't passed. Build's readiness
        /// checks read it to hold off a new Rune Stoop and other moves.
        /// </summary>
        public bool Active => due.Count > 0 || gouts.Count > 0 || Time.time < until;
    }

    /// <summary>
    /// Registers every setting under one section and asks Borrow for the descent, amplified charge,
    /// whoosh-pick and strike clips. All the static entries here must be bound before Build or any
    /// readiness delegate reads them.
    /// </summary>
    public override void Bind(ConfigFile config)
    {
        enabled = config.Bind(
            "Move: Stoop Dive / Rune Landing", "Enabled", true,
            "The Rune Stoop: from RuneFromPhase on, a menu Stoop Dive gathers one of his orbs " +
            "on his spear, drives it into the floor, and the floor answers in his orbs rippling " +
            "out both ways (dodge the dive, then jump the ripple). Off: the plain stoop always.");
        // The phase floor for the nuke, 1 to 3. Hub.RuneReady and the jump state's check compare
        // the kit's phase to it.
        fromPhase = config.Bind(
            "Move: Stoop Dive / Rune Landing", "RuneFromPhase", 2,
            new ConfigDescription(
                "The phase from which a stoop can be a Rune Stoop (RuneShare of them).",
                new AcceptableValueRange<int>(1, 3)));
        // Read through FarShare; nothing in this file uses it directly.
        runeShare = config.Bind(
            "Move: Stoop Dive / Rune Landing", "RuneShare", 0.5f,
            new ConfigDescription(
                "From RuneFromPhase, the share of the far menu's dive (5. Brain / FarStoop) that is the Rune Stoop when it can be; the rest is the plain dive " +
                "(2026-10-19, the owner: \"keep the regular dive in phase 2-3\"). The mid menu offers the nuke alone (5. Brain / MidRune). 1: the far dive always the nuke.",
                new AcceptableValueRange<float>(0f, 1f)));
        // OnSpear lerps by this value from the shaft's foot (0) to its tip (1).
        chargeAlong = config.Bind(
            "Move: Stoop Dive / Rune Landing", "RuneChargeAlongSpear", 0.6f,
            new ConfigDescription(
                "Where on his spear the orb gathers, from where the shaft meets his head (0) to its tip (1). " +
                "At the tip it gathers above the top of the screen while he hovers.",
                new AcceptableValueRange<float>(0f, 1f)));
        orbSize = config.Bind(
            "Move: Stoop Dive / Rune Landing", "ChargeOrbSize", 1f,
            "The charge's size: the gathering silk (1: Hornet's own, at her scale) and its " +
            "point of light (0.8 u at 1).");
        spacing = config.Bind(
            "Move: Stoop Dive / Rune Landing", "RuneBombSpacing", 4.2f,
            "Between one pair of the ripple's orbs and the next (u; the Song Heavy Sentry's " +
            "Bomb Cast spacing, which the owner found right).");
        pause = config.Bind(
            "Move: Stoop Dive / Rune Landing", "RuneBombPause", 0.15f,
            "Between pairs (s).");
        // With RippleToWalls on this is only the minimum, and Begin still drops pairs past the
        // walls.
        pairs = config.Bind(
            "Move: Stoop Dive / Rune Landing", "RuneBombPairs", 9,
            new ConfigDescription(
                "Pairs after the landing burst, only those inside the hall (the owner, M5f: \"the amount felt good\").",
                new AcceptableValueRange<int>(1, 12)));
        // Used for both the landing burst and each ripple orb.
        damage = config.Bind(
            "Move: Stoop Dive / Rune Landing", "RuneBombDamage", 2,
            new ConfigDescription(
                "Masks each of the ripple's bursts takes, the landing's too (the owner, M5f: \"always 2 damage and then we might tone down\").",
                new AcceptableValueRange<int>(1, 2)));
        bombShake = config.Bind(
            "Move: Stoop Dive / Rune Landing", "RuneBombShake", false,
            "Each ripple orb's own Tiny Shake (off: the landing burst's Enemy Kill is the beat's one shake, law 10).");
        // Also sets the spacing when RippleOrbsTouch is on: the step becomes the lesser of
        // RuneBombSpacing and twice this.
        rippleReach = config.Bind(
            "Move: Stoop Dive / Rune Landing", "RippleReach", 2f,
            "Each ripple orb's reach (u). With RippleHeight it sets how high the ripple bites: " +
            "2.5 u, under a full jump.");
        rippleHeight = config.Bind(
            "Move: Stoop Dive / Rune Landing", "RippleHeight", 0.5f,
            "Each ripple orb's centre above the floor (u).");
        rippleFuse = config.Bind(
            "Move: Stoop Dive / Rune Landing", "RippleFuse", 0.3f,
            "From a ripple orb appearing to its burst (s): its reach shows that long (the Sentry's bombs: 0.3).");
        landReach = config.Bind(
            "Move: Stoop Dive / Rune Landing", "LandReach", 2.6f,
            "The landing burst's reach (u): the orb he drives into the floor.");
        // Pitches parses this at each landing. Entries that don't parse are skipped, and an empty
        // result gives every pair pitch 1.
        notes = config.Bind(
            "Move: Stoop Dive / Rune Landing", "RippleNotes", "3,5,7,10,12,14,15,17,19",
            "Each pair's burst sounds this many semitones above the landing's, " +
            "outward in turn (the choir's chord climbing, as the Choir Burst's orbs climb theirs).");
        lowest = config.Bind(
            "Move: Stoop Dive / Rune Landing", "RippleLowestPitch", 0.75f,
            "Pitch of the landing burst's sound (the Choir Burst's lowest note).");
        runeCharge = config.Bind(
            "Move: Stoop Dive / Rune Landing", "RuneChargeSeconds", 0.6f,
            "A Rune Stoop's charge, braced in the air at the top of his leap (wings flared, " +
            "spear raised, silk gathering into it) before the ding and his dive's wind-up (s).");
        // Fast() compares the current phase to this; a value of 4 keeps every phase below 4 on the
        // slow timings.
        fastFrom = config.Bind(
            "Move: Stoop Dive / Rune Landing", "FastFromPhase", 3,
            new ConfigDescription(
                "From this phase the nuke is fast, its leap and charge as long as his plain stoop's leap and hover " +
                "(FastLeapSeconds, FastChargeSeconds; the dive's wind-up is the same). 4: never.",
                new AcceptableValueRange<int>(1, 4)));
        fastCharge = config.Bind(
            "Move: Stoop Dive / Rune Landing", "FastChargeSeconds", 0.5f,
            new ConfigDescription("The fast nuke's charge in the air (s; his plain stoop's hover: 0.51).",
                new AcceptableValueRange<float>(0.2f, 1.5f)));
        fastLeap = config.Bind(
            "Move: Stoop Dive / Rune Landing", "FastLeapSeconds", 0.35f,
            new ConfigDescription("The fast nuke's leap (s; his plain stoop's jump: 0.35).",
                new AcceptableValueRange<float>(0.2f, 1f)));
        // Caps the fast leap's speed: the leap lasts the longer of FastLeapSeconds and its
        // distance over this speed, which is floored at 1 u/s.
        fastLeapSpeed = config.Bind(
            "Move: Stoop Dive / Rune Landing", "FastLeapTopSpeed", 24f,
            "The fast nuke's leap speed across, at most (u/s), so a long leap stays near FastLeapSeconds.");
        leapTime = config.Bind(
            "Move: Stoop Dive / Rune Landing", "RuneLeapSeconds", 0.55f,
            "The leap from the crouch to his stoop's place beside Hornet (s): one arc braking to a dead stop, where he charges.");
        // The first pair is due this long after Begin.
        rippleDelay = config.Bind(
            "Move: Stoop Dive / Rune Landing", "RippleDelay", 0.35f,
            "From his landing (the instant burst where he hits) to the ripple's first pair (s): " +
            "its own beat.");
        // E.g. RippleReach 2 and RuneBombSpacing 4.2 give step = min(4.2, 4.0) = 4.0. When off,
        // the step is RuneBombSpacing.
        orbsTouch = config.Bind(
            "Move: Stoop Dive / Rune Landing", "RippleOrbsTouch", true,
            "The ripple's circles touch: its step is twice an orb's reach (with RippleReach 2.0: " +
            "4.0 u, not RuneBombSpacing's 4.2).");
        // The pair count becomes the larger of RuneBombPairs and the distance to the farther wall
        // over the step, rounded up.
        toWalls = config.Bind(
            "Move: Stoop Dive / Rune Landing", "RippleToWalls", true,
            "The ripple runs to both walls, wherever he lands (RuneBombPairs is then the least " +
            "it makes).");
        descent = config.Bind(
            "Move: Stoop Dive / Rune Landing", "DescentSound", true,
            "His descent sounds the Unravelled's silk dive, started with his dive's wind-up " +
            "so it builds into the explosion (his stock dive whoosh is left out of a Rune Stoop).");
        leapReach = config.Bind(
            "Move: Stoop Dive / Rune Landing", "RuneLeapReach", 8f,
            "The leap carries him at most this far toward Hornet (u); the ripple runs wall to " +
            "wall, so he needn't brace beside her.");
        leapSpeed = config.Bind(
            "Move: Stoop Dive / Rune Landing", "RuneLeapTopSpeed", 16f,
            "The leap's mean speed across, at most (u/s): a longer leap takes longer than " +
            "RuneLeapSeconds.");
        hazeAlpha = config.Bind(
            "Move: Stoop Dive / Rune Landing", "OrbHazeAlpha", 0.45f,
            "The haze round the orb on his spear as it charges (Screen-blended; it peaks at 1.6x " +
            "as he launches, then goes in 0.25 s). 0: none.");
        hazeScale = config.Bind(
            "Move: Stoop Dive / Rune Landing", "OrbHazeScale", 1f,
            "The haze's size against the orb's (the haze picture at the glow sprite's size, " +
            "times the orb's size).");
        // Requests each borrowed clip by name from the given bundle; Descent() and the Borrow and
        // Sound calls in Build fetch them later.
        Borrow.Ask<AudioClip>(DescentClip, "sfxstatic_assets_areaward");   // the dive's clip
        Borrow.Ask<AudioClip>(WhineAmp, "herosfxstatic_assets_all");        // the charge's whine
        Borrow.Ask<AudioClip>(DingAmp, "herosfxstatic_assets_all");         // ...and its ding
        Borrow.Ask<AudioClip>(DescentPick, "sfxstatic_assets_areaantareaboneareacoralareamemoryareaslab");  // the dive's whoosh pick
        // Added to the charge length before the charge state finishes into the dive's wind-up.
        chargedHold = config.Bind(
            "Move: Stoop Dive / Rune Landing", "ChargedHoldSeconds", 0.02f,
            "After the charged ding, before the dive's wind-up (0.15 until M5o): the ding, " +
            "the wind-up and the dive now take about the descent sound's 0.66 s.");
        strikeVolume = config.Bind(
            "Move: Stoop Dive / Rune Landing", "StrikeVolume", 0.5f,
            new ConfigDescription(
                "Loudness of the silk multi-strike under the landing burst and each pair's burst, pitched with its note (0: none).",
                new AcceptableValueRange<float>(0f, 1f)));
        Borrow.Ask<AudioClip>(Strike, "sfxstatic_assets_areabell_");       // the bell's strike
    }

    /// <summary>
    /// The whoosh-pick clip when Sound.Pick finds it, else the borrowed descent clip. A null result
    /// leaves the stock whoosh on.
    /// </summary>
    private static AudioClip Descent() =>
        Sound.Pick(DescentPick) ?? Borrow.Get<AudioClip>(DescentClip);

    /// <summary>
    /// Wires the Rune Stoop into the boss's dive. It looks up the stock states by name (the hover
    /// lookup only checks that it exists), builds the orbs, effects and ripple once, then splices
    /// Rune Gate, Rune Leap and Rune Charge between the jump's start and the stock wind-up. The
    /// locals rune, runeOk, wantNuke, lit and the timers are shared by the state actions' closures,
    /// and rune carries the choice from the charge through to the landing.
    /// </summary>
    public override void Build(Kit k)
    {
        var jump = FsmUtil.MustGetState(k.Fsm, "Dive Jump Antic");
        FsmUtil.MustGetState(k.Fsm, "Dive Hover");
        var divingAntic = FsmUtil.MustGetState(k.Fsm, "Dive Antic");
        var diving = FsmUtil.MustGetState(k.Fsm, "Dive");
        var landing = FsmUtil.MustGetState(k.Fsm, "Dive Land");

        // His stock dive whoosh, left out when the silk descent plays instead.
        PlayAudioEvent stockDive = null;
        // Finds the stock whoosh by clip name so the dive state can switch it off for a Rune
        // Stoop; it stays null if the dive has none.
        foreach (var a in FsmUtil.GetActionsOfType<PlayAudioEvent>(diving))
            if (a.audioClip?.Value is AudioClip clip && clip.name == StockDive)
                stockDive = a;

        // His Focus Blast: the charge on his spear and the floor's orbs.
        var blast = k.Self.transform.Find("Focus Blast");
        // 32 pooled floor orbs for the landing and the ripple, made from his Focus Blast when it
        // is found. floor.Ready and charge.Ready gate the nuke.
        var floor = new ChoirBurst.Choir(k, blast != null ? blast.gameObject : null, 32, false, "Choir Ripple");
        var charge = new ChargeOrb(blast, k.Arena.transform, "Rune Stoop")
        {
            HazeAlpha = hazeAlpha.Value,
            HazeScale = hazeScale.Value,
        };

        // Four pooled strike effects under the arena, shared with Glint through the static field.
        strikes = new Strikes(k.Child("Slam Effect"), k.Arena.transform, 4);

        var rippleHost = new GameObject("Rune Stoop Ripple");
        rippleHost.transform.SetParent(k.Arena.transform, false);
        var ripple = rippleHost.AddComponent<Ripple>();
        ripple.Choir = floor;
        ripple.Body = k.Self.GetComponent<Renderer>();

        // The floor's light under each side of the ripple, off between uses.
        foreach (bool left in new[] { true, false })
        {
            // Each side's floor band starts with its renderer hidden; Lines shows it while its
            // front runs.
            var band = Aura.Make(rippleHost.transform, left ? "Ripple Floor Light L" : "Ripple Floor Light R", null, null);
            if (band == null) continue;
            band.enabled = false;
            band.gameObject.SetActive(true);
            band.Renderer.gameObject.SetActive(false);
            if (left) ripple.BandL = band.Renderer;
            else ripple.BandR = band.Renderer;
        }

        var pulses = new List<Aura>();
        // Six hazes for the ripple's bursts, used in turn by Ripple.Update.
        for (int p = 0; p < 6; p++)
            pulses.Add(Aura.Make(rippleHost.transform, "Ripple Burst Haze", null, k.Self.GetComponent<Renderer>()));
        ripple.Pulses = pulses.ToArray();
        var landPulse = Aura.Make(rippleHost.transform, "Rune Landing Haze", null, k.Self.GetComponent<Renderer>());
        ThirdAcolytePlugin.Log.LogInfo(
            "rune stoop: the ripple's soul wave from recipe rune.ripple " +
            (Recipe.Has("rune.ripple") ? "ready" : "MISSING") +
            ", the charge's soul from rune.brace " +
            (Recipe.Has("rune.brace") ? "ready" : "MISSING"));
        // Off until a landing calls Begin.
        ripple.enabled = false;

        var flash = k.Self.GetComponent<SpriteFlash>();
        // Computed once: without both orb sets the nuke never starts and the plain stoop runs.
        bool ready = floor.Ready && charge.Ready;
        ThirdAcolytePlugin.Log.LogInfo("rune stoop: " +
            (ready ? "his orbs ready (charge and floor)" : "his Focus Blast MISSING: the plain stoop always"));
        // Hub's readiness check for the NUKE pick: ready, no ripple running, enabled, phase at
        // least RuneFromPhase, and no choir orbs live.
        Hub.RuneReady = kit =>
            ready && !ripple.Active && enabled.Value && kit.Phase >= fromPhase.Value && !ChoirBurst.OrbsLive();
        phaseNow = () => k.Phase;
        // The NUKE pick enters at the jump state, so the pick can be read there from the last
        // transition's event name.
        k.Entry["NUKE"] = jump.Name;

        bool rune = false;
        bool runeOk = false;
        bool wantNuke = false;
        bool lit = false;
        float anticT = 0f;
        // Runs first in the jump state. It clears rune, notes whether this stoop came in through
        // NUKE, and decides whether the nuke is possible now; a non-null Practice.Rune() replaces
        // the config checks.
        FsmUtil.InsertAction(jump, 0, new Do
        {
            What = "whether this stoop is the nuke: picked as the nuke (the NUKE pick: a menu, its owed turn, the phase 2 opener) and still possible (RuneFromPhase, nothing lingering); else the plain dive",
            Enter = () =>
            {
                rune = false;
                wantNuke = k.Fsm.Fsm.LastTransition != null && k.Fsm.Fsm.LastTransition.EventName == "NUKE";
                runeOk = ready && !ripple.Active
                    && (Practice.Rune() ?? (enabled.Value && k.Phase >= fromPhase.Value && !ChoirBurst.OrbsLive()));
            },
        });

        var gate = k.New("Stoop Dive", "Rune Gate");
        var chargeState = k.New("Stoop Dive", "Rune Charge");
        var leap = k.New("Stoop Dive", "Rune Leap");
        // Reads the jump's original FINISHED target (Dive Jump when there is none) before
        // redirecting it to the gate, which falls back to it.
        string plain = jump.Transitions.Length == 0
            ? "Dive Jump"
            : FsmUtil.GetTransition(jump, "FINISHED")?.ToState ?? "Dive Jump";
        FsmUtil.ChangeTransition(jump, "FINISHED", gate.Name);
        // The gate goes to the leap only when the nuke is possible and chosen: chosen means
        // Practice.Rune() when it is set, else whether the pick was NUKE. Any other way into the
        // jump takes the plain dive.
        FsmUtil.AddAction(gate, new Do
        {
            What = "the nuke if it was picked and is still possible, else the plain dive",
            Enter = () => k.Fsm.SendEvent(runeOk && Practice.Rune().GetValueOrDefault(wantNuke) ? "RUNE" : "FINISHED"),
        });
        FsmUtil.AddTransition(gate, "FINISHED", plain);
        FsmUtil.AddTransition(gate, "RUNE", leap.Name);

        // The air brace: his Stomp Antic's frames 2 and 3, looping.
        string braceA = Clips.DrawingName(k.Self, AnticClip, 2);
        string braceB = Clips.DrawingName(k.Self, AnticClip, 3);
        if (braceA != null && braceB != null)
            Clips.Add(k.Self, new[] { new Clips.Spec(BraceClip, 8f, new[] { braceA, braceB }) { Loops = true } });
        bool braced = k.Anim != null && k.Anim.GetClipByName(BraceClip) != null;
        Recipe.Player swell = null;
        ThirdAcolytePlugin.Log.LogInfo("rune stoop: air brace " + (braced ? "ready" : "MISSING"));

        // His sprite faces right when its x scale is negative.
        bool FacingRight() => k.Self.transform.localScale.x < 0f;

        // Converts a spear point for one frame to world space: a point RuneChargeAlongSpear of the
        // way from butt to tip, with x mirrored for facing. E.g. frame 2 at 0.6 gives x = -0.23 +
        // 0.6 × 1.79 ≈ 0.84 and y = 3.4 + 0.6 × 2.0 = 4.6 above his feet.
        Vector3 OnSpear(Vector2 tip, Vector2 butt)
        {
            Vector2 along = Vector2.Lerp(butt, tip, chargeAlong.Value);
            Vector3 at = k.Self.transform.position;
            var point = new Vector3(at.x + (FacingRight() ? along.x : -along.x), at.y + along.y, at.z);
            Marks.Show("rune spear", point);
            return point;
        }

        // Cancels his sprite flash only when lit marks one as running, then clears the flag.
        void Unlight()
        {
            if (lit && flash != null) flash.CancelFlash();
            lit = false;
        }

        // The brace clip alternates drawings 2 and 3, so an odd frame means drawing 3; without the
        // clip it is always 2.
        int BraceFrame() => braced && k.Anim != null && k.Anim.CurrentFrame % 2 == 1 ? 3 : 2;

        Vector3 BracePoint() => OnSpear(SpearTip[BraceFrame()], SpearButt[BraceFrame()]);

        // Follows the swing frame by frame while Stomp Antic plays, clamped to the table's six
        // entries, and uses frame 0 otherwise.
        Vector3 SwingPoint()
        {
            int frame = k.Anim != null && k.Anim.CurrentClip != null && k.Anim.CurrentClip.name == AnticClip
                ? Mathf.Clamp(k.Anim.CurrentFrame, 0, SpearTip.Length - 1)
                : 0;
            return OnSpear(SpearTip[frame], SpearButt[frame]);
        }

        // The orb's dive position: 1.4 u ahead of and 3 u below his position, mirrored for facing.
        Vector3 DiveTip()
        {
            Vector3 at = k.Self.transform.position;
            return new Vector3(at.x + (FacingRight() ? DivePoint.x : -DivePoint.x), at.y + DivePoint.y, at.z);
        }

        // The leap: one arc from the crouch to his stoop's place, braking to a dead stop.
        Vector2 leapFrom = Vector2.zero;
        Vector2 leapTo = Vector2.zero;
        float leapT = 0f;
        float leapFor = 0.55f;
        // Computes the leap once, on entry. away is -1 when he is left of the hero. He aims 4.5 u
        // short of the hero on his own side, moves at most RuneLeapReach toward the hero and never
        // away, and stays 2 u inside the walls. E.g. him at 0 and the hero at 20: the target 15.5
        // is capped to 8, taking max(0.55, 8/16) = 0.55 s, or max(0.35, 8/24) = 0.35 s when fast.
        FsmUtil.AddAction(leap, new Do
        {
            What = "the leap: one arc from the crouch to his stoop's place, 4.5 u short of her but at most RuneLeapReach toward her, 6.4 u up, braking to a dead stop; RuneLeapSeconds, longer when the way is long (RuneLeapTopSpeed); his jump sound",
            Enter = () =>
            {
                leapT = 0f;
                k.FaceHero();
                leapFrom = k.Self.transform.position;
                float heroX = HeroController.instance != null ? HeroController.instance.transform.position.x : leapFrom.x;
                float away = leapFrom.x <= heroX ? -1f : 1f;
                float toX = heroX + away * 4.5f;
                // Starting closer than 4.5 u gives a negative distance, which is clamped to 0, so
                // he leaps straight up.
                float along = Mathf.Clamp((toX - leapFrom.x) * -away, 0f, leapReach.Value);
                toX = Mathf.Clamp(leapFrom.x - away * along, k.Arena.Left + 2f, k.Arena.Right - 2f);
                leapFor = Fast()
                    ? Mathf.Max(fastLeap.Value, Mathf.Abs(toX - leapFrom.x) / Mathf.Max(1f, fastLeapSpeed.Value))
                    : Mathf.Max(leapTime.Value, Mathf.Abs(toX - leapFrom.x) / Mathf.Max(1f, leapSpeed.Value));
                leapTo = new Vector2(toX, k.Arena.Floor + 6.4f);
                // Gravity is off here and again in the charge, so the eased path and the hover
                // aren't pulled down.
                if (k.Body != null) k.Body.gravityScale = 0f;
                k.Play("Jump");
                Sound.Play(Sound.Loaded("song_reed_grand_jump"), k.Self.transform.position, 1f, 1f);
            },
            Update = () =>
            {
                leapT += Time.deltaTime;
                float t = Mathf.Clamp01(leapT / Mathf.Max(0.1f, leapFor));
                // Ease-out cubic: fast at the start with zero speed at t = 1, so he brakes to a
                // dead stop. E.g. t = 0.5 covers 0.875 of the way.
                float eased = 1f - (1f - t) * (1f - t) * (1f - t);
                var at = new Vector2(Mathf.Lerp(leapFrom.x, leapTo.x, eased), Mathf.Lerp(leapFrom.y, leapTo.y, eased));
                if (k.Body != null)
                {
                    // Velocity is zeroed each frame so only MovePosition moves the body.
                    k.Body.linearVelocity = Vector2.zero;
                    k.Body.MovePosition(at);
                }
                // Finishes into the charge on the frame the eased time reaches 1.
                if (t >= 1f) k.Fsm.SendEvent("FINISHED");
            },
        });
        FsmUtil.AddTransition(leap, "FINISHED", chargeState.Name);

        // The charge, braced in the air.
        var ringFx = TkFx.FromHornet("Effects/NA Charge", k.Arena.transform, 1, "Rune Stoop Charged");
        var ringClip = ringFx.Clip("Quick Charged", 0, -1);
        float chargeT = 0f;
        bool chargedNow = false;
        Sound.Playing whine = null;
        Sound.Playing energy = null;
        // Entering the charge commits to the nuke: rune is set here, so the stock wind-up, dive
        // and landing actions run their Rune parts. The orb's intensity grows linearly to 0.8 over
        // RuneCharge(). At that time the ding, ring, glint and flare fire once, and after
        // ChargedHoldSeconds more the state finishes into the stock wind-up.
        FsmUtil.AddAction(chargeState, new Do
        {
            What = "the Rune Stoop's charge, braced in the air: a dead stop, wings beating, spear cocked high (Rune Brace, Stomp Antic 2 and 3 in turn); silk and soul drawn onto the orb on his spear with a haze round it, quickening; his body steams with a light kept tight on it (recipe rune.brace); Hornet's whine, his effort cry, a small rumble; then charged (the ding, the ring, a glint; no body flash since M5o)",
            Enter = () =>
            {
                chargeT = 0f;
                chargedNow = false;
                rune = true;
                k.Owed.Began("Rune Stoop");
                if (k.Body != null)
                {
                    k.Body.linearVelocity = Vector2.zero;
                    k.Body.gravityScale = 0f;
                }
                if (braced) k.Play(BraceClip);
                else k.Hold(AnticClip, 2);
                charge.Begin();
                charge.Where = BracePoint;
                // Stops any sounds left from an earlier charge before starting new ones.
                whine?.Stop();
                energy?.Stop();
                whine = Sound.Start(Sound.Pick(WhineAmp, Whine), k.Self.transform.position, 1f, 1f, 0f);
                energy = Sound.Start(Sound.Loaded(ChargeSound), k.Self.transform.position, 1f, 1f, 0f);
                Shake.Do(GlobalSettings.Camera.SmallRumble, k.Self);
                if (swell != null) swell.Stop();
                swell = Recipe.Play("rune.brace", k.Self.transform, FacingRight());
                SoulBody.Charging(true);
                swell?.Place("gather", BracePoint());
                LabBridge.Note(k.Self, "rune stoop: charging in the air");
            },
            Update = () =>
            {
                chargeT += Time.deltaTime;
                if (k.Body != null) k.Body.linearVelocity = Vector2.zero;
                // charge.Where points at BracePoint, so the orb follows the brace drawings as the
                // clip alternates.
                charge.Tick(BracePoint(), Time.deltaTime, orbSize.Value,
                    0.8f * Mathf.Clamp01(chargeT / Mathf.Max(0.1f, RuneCharge())));
                swell?.Place("gather", BracePoint());
                // chargedNow makes the charged effects fire once; RuneCharge() is re-read every
                // frame.
                if (!chargedNow && chargeT >= RuneCharge())
                {
                    chargedNow = true;
                    Shake.Stop(GlobalSettings.Camera.SmallRumble);
                    string sounds = "whine " + (whine?.Player != null ? "cut" : "already over") +
                        ", energy " + (energy?.Player != null ? "faded" : "already over");
                    whine?.Stop();
                    // The energy sound fades over 0.15 s while the whine is cut outright.
                    energy?.FadeOut(0.15f);
                    Sound.Play(Sound.Pick(DingAmp, Ding), k.Self.transform.position, 1f, 1f);
                    LabBridge.Note(k.Self, "rune stoop: the ding (" + sounds + ")");
                    Vector3 at = BracePoint();
                    ringFx.Play(ringClip, at + new Vector3(0f, 0f, -0.2f), new Vector2(2f, 2f), false, 0f, null);
                    Glint(at);
                    SoulBody.Flare();
                    LabBridge.Note(k.Self, "rune stoop: charged");
                }
                if (chargedNow && chargeT >= RuneCharge() + chargedHold.Value)
                    k.Fsm.SendEvent("FINISHED");
            },
            Exit = () =>
            {
                // On any exit the rumble stops and the animator resumes. Sounds are stopped only
                // when leaving before the charge finished, since after it the whine is already cut
                // and the energy is fading.
                Shake.Stop(GlobalSettings.Camera.SmallRumble);
                k.Anim?.Resume();
                if (!chargedNow)
                {
                    whine?.Stop();
                    energy?.Stop();
                }
            },
        });
        FsmUtil.AddTransition(chargeState, "FINISHED", divingAntic.Name);
        // An Arrive state, when present, can send V NUKE straight into the charge, skipping the
        // gate and the leap.
        var arrive = FsmUtil.GetState(k.Fsm, "Arrive");
        if (arrive != null)
            FsmUtil.AddTransition(arrive, "V NUKE", chargeState.Name);

        // Inserted first in the stock wind-up, which plain dives also use: the timer resets on
        // every entry, and everything else runs only for a Rune Stoop. The orb follows the swing
        // with its intensity rising from 0.6 to 1 over 0.5 s, and the descent sound starts here so
        // it runs into the landing.
        FsmUtil.InsertAction(divingAntic, 0, new Do
        {
            What = "a Rune Stoop's wind-up at the apex: the spear swing (his Stomp Antic) with the gathered light on it, quicker toward the launch; a glint as it starts; the stab antic is the dive's cue",
            Enter = () =>
            {
                anticT = 0f;
                if (!rune) return;
                Glint(OnSpear(SpearTip[0], SpearButt[0]));
                charge.Where = SwingPoint;
                if (descent.Value)
                    Sound.Play(Descent(), k.Self.transform.position, 1f, 1f);
            },
            Update = () =>
            {
                if (!rune) return;
                anticT += Time.deltaTime;
                charge.Tick(SwingPoint(), Time.deltaTime, orbSize.Value,
                    Mathf.Lerp(0.6f, 1f, Mathf.Clamp01(anticT / 0.5f)));
            },
        });

        // On each dive entry the stock whoosh is re-enabled unless this is a Rune Stoop with
        // DescentSound on and a descent clip found, so a plain dive after a nuke keeps its whoosh.
        FsmUtil.InsertAction(diving, 0, new Do
        {
            What = "a Rune Stoop's launch: his white flare, the orb flaring on his spear point as he dives (his stock dive whoosh left out: the silk descent began at the wind-up)",
            Enter = () =>
            {
                if (stockDive != null)
                    stockDive.Enabled = !rune || !descent.Value || Descent() == null;
                if (!rune) return;
                Unlight();
                charge.Flare();
                if (swell != null)
                {
                    swell.Stop();
                    swell = null;
                }
                SoulBody.Charging(false);
                // From the launch the orb rides at DiveTip, and the glint is carried with him.
                charge.Where = DiveTip;
                Glint(DiveTip(), k.Self.transform);
            },
            Update = () =>
            {
                if (!rune) return;
                charge.Tick(DiveTip(), Time.deltaTime, orbSize.Value, 1f);
            },
        });

        // Every landing turns the charge orb off, but only a Rune Stoop goes on, clearing rune so
        // the effects run once per nuke. It erupts the landing burst at the lowest pitch and the
        // configured damage with the kill shake, sounds the strike, then works out the spacing and
        // pair count and starts the ripple.
        FsmUtil.InsertAction(landing, 0, new Do
        {
            What = "a Rune Stoop's landing: the orb driven into the floor where he lands shows its reach, and bursts RuneLandDelay later (Enemy Kill, the beat's one shake); then his orbs erupt in pairs outward, each pair a note higher",
            Enter = () =>
            {
                charge.Off();
                if (!rune) return;
                rune = false;
                Vector3 at = k.Self.transform.position;
                float lineY = k.Arena.Floor + rippleHeight.Value;
                float[] pitches = Pitches();
                ripple.LineY = lineY;
                ripple.RumbleClip = Sound.Loaded(Rumble);
                ripple.StrikeClip = Sound.Pick(Strike);
                ripple.StrikeVolume = strikeVolume.Value;
                ripple.StrikeLead = StrikePeak;
                ripple.Floor = k.Arena.Floor;
                floor.Erupt(new Vector3(at.x, lineY, 0.004f), landReach.Value, 0.06f, lowest.Value,
                    damage.Value, 0.15f, GlobalSettings.Camera.EnemyKillShake, 0.9f);
                // Strike pitch is clamped to 0.8–1.4, like the ripple's.
                if (strikeVolume.Value > 0f)
                    Sound.Play(ripple.StrikeClip, at, Mathf.Clamp(lowest.Value, 0.8f, 1.4f), strikeVolume.Value);
                landPulse?.Pulse(new Vector3(at.x, lineY + 0.6f, 0.002f), new Color(0.86f, 0.94f, 1f), 0.4f, 2.6f, 0.2f);
                float left = k.Arena.Left + 0.5f;
                float right = k.Arena.Right - 0.5f;
                float step = orbsTouch.Value ? Mathf.Min(spacing.Value, 2f * rippleReach.Value) : spacing.Value;
                // E.g. an arena spanning 0–40 gives walls at 0.5 and 39.5. Landing at 2 with step
                // 4 gives ceil(37.5/4) = 10 pairs, more than the default 9; landing at 12 gives
                // ceil(27.5/4) = 7, so 9 are used.
                int count = toWalls.Value
                    ? Mathf.Max(pairs.Value, Mathf.CeilToInt(Mathf.Max(at.x - left, right - at.x) / Mathf.Max(0.5f, step)))
                    : pairs.Value;
                ripple.Begin(at.x, lineY, left, right, count, step, pause.Value, rippleDelay.Value,
                    pitches, rippleReach.Value, rippleFuse.Value, damage.Value, bombShake.Value);
            },
        });

        // Captures this build's ripple and choir. The old Hub delegates are captured before being
        // replaced, so each new one chains to the previous check rather than calling itself.
        RippleLive = () => ripple.Active || floor.Active;
        var dome = Hub.DomeReady;
        var burst = Hub.BurstDue;
        Hub.DomeReady = kit => !RippleLive() && dome(kit);
        Hub.BurstDue = kit => !RippleLive() && burst(kit);

        // An interrupt cancels the nuke mid-move. It clears rune so later stock states act plain,
        // removes the orb, the brace effects and the body's charging, and stops the ripple's
        // pending orbs.
        k.OnInterrupt(() =>
        {
            rune = false;
            charge.Off();
            Unlight();
            if (swell != null)
            {
                swell.Stop();
                swell = null;
            }
            SoulBody.Charging(false);
            ripple.Stop();
        });
        // On death the same teardown runs, plus floor.Clear on the choir's orbs.
        k.Health.OnDeath += () =>
        {
            charge.Off();
            Unlight();
            if (swell != null)
            {
                swell.Stop();
                swell = null;
            }
            ripple.Stop();
            floor.Stop();
        };
    }

    /// <summary>
    /// Each pair's pitch: RippleNotes' semitones above RippleLowestPitch.
    /// </summary>
    private static float[] Pitches()
    {
        // Each entry is a semitone count, turned into the pitch ratio 2^(s/12) times
        // RippleLowestPitch. E.g. 3 at 0.75 gives 0.75 × 1.189 ≈ 0.89, and 12 gives 1.5. The
        // invariant culture makes a decimal point parse the same everywhere, and entries that
        // don't parse are skipped.
        var sizes = new List<float>();
        foreach (var note in notes.Value.Split(','))
            if (float.TryParse(note.Trim(),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var semitones))
                sizes.Add(lowest.Value * Mathf.Pow(2f, semitones / 12f));
        return sizes.ToArray();
    }
}
