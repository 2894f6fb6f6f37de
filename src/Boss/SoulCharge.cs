/*
 * Drives a boss's spear charge-up as a timed effect layered on the boss. Begin starts a clock that
 * Tick advances each frame, ramping the particle layers and computing the beam's length, thickness
 * and opacity plus a glow level. The After hook's late pass reads the spear again, moves every
 * layer onto it and applies those values. Charge fires the ring bursts and queues a one-shot tip
 * callback, and Release or Stop ends the effect. SteamEarly may start the draw layer before Begin.
 */
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;
using ThirdAcolyte.Core;
using UnityEngine;

namespace ThirdAcolyte.Boss;

// The charge of the spear move: particle layers gather along the spear while the boss
// draws it, a sprite beam fills along it, and at full charge the ring layers burst from
// the grip to the tip.
//
//   steam          the draw layer, parked at the grip (SteamEarly may start it first)
//   silk           at the middle of the boss's body
//   strands        at the grip
//   flow           a stream laid from the grip to the tip
//   fill           a sprite beam along the spear (blade.charge's own "fill" entry)
//   ring/ringsilk  the flare: bursts along the spear at full charge
internal sealed class SoulCharge
{
    private const string RecipeName = "blade.charge";

    private readonly Kit k;
    /// <summary>
    /// Returns grip and tip as offsets in the boss's facing plane, which World turns into scene
    /// points; it is read again in every late pass, so the layers follow the spear as it moves.
    /// </summary>
    private readonly Func<(Vector2 grip, Vector2 tip)> spear;
    private readonly Spray draw, silk, strands, flow, ring, ringSilk;
    /// <summary>
    /// Burst sizes taken from the recipe by MakeSpray and fired only by Charge.
    /// </summary>
    private readonly int ringCount, ringSilkCount;

    // The "fill" entry: a picture along the needle, its own life cycle.
    private readonly SpriteRenderer fill;
    private readonly GameObject     fillRoot;
    private readonly float          fillSpan = 7.1f, fillThick = 0.3f;   // sprite x span (m), nominal thickness (m)

    // ── charge animation ────────────────────────────────────
    private readonly MeshRenderer his;     // sorting, and the silk's position
    private float t = -1f;                 // seconds in; -1 = not charging
    private float charge = 0.85f;
    private float hold   = 0.30f;
    private float fade   = -1f;            // seconds since the release (glow down)
    private bool  charged, released;
    /// <summary>
    /// Kept so that Charge, which runs outside the late pass, can place the rings at the last posed
    /// spear.
    /// </summary>
    private Vector2 lastGrip, lastTip;
    // The picture's own size — set in Tick, applied in the late pass.
    private float fillAlpha;
    /// <summary>
    /// Begin also resets these starting values: a sliver 5% of the spear's length at base
    /// thickness.
    /// </summary>
    private float fillSx = 0.05f, fillSy = 1f;

    /// <summary>
    /// True only when the beam sprite was built.
    /// </summary>
    public bool Ready => fill != null;

    public SoulCharge(Kit k, MeshRenderer his, Func<(Vector2, Vector2)> spear)
    {
        this.k     = k;
        this.his   = his;
        this.spear = spear;

        var part = k.Arena.transform;
        var host = new GameObject("Soul Charge (after his drawing)");
        host.transform.SetParent(part, false);
        // The hook object lives under the arena, and its LateUpdate runs this instance's Late
        // every frame.
        host.AddComponent<After>().Late = Late;
        // Without a boss renderer, everything sorts on layer 0, order 0.
        int layer = his != null ? his.sortingLayerID : 0;
        int order = his != null ? his.sortingOrder   : 0;
        // The last number raises the sort order above the boss: by 1 for the steady layers and by
        // 2 for the ring bursts.
        draw    = MakeSpray("steam",    1, out _, part, layer, order, his);
        silk    = MakeSpray("silk",     1, out _, part, layer, order, his);
        strands = MakeSpray("strands",  1, out _, part, layer, order, his);
        flow    = MakeSpray("flow",     1, out _, part, layer, order, his);
        ring    = MakeSpray("ring",     2, out ringCount,    part, layer, order, his);
        ringSilk= MakeSpray("ringsilk", 2, out ringSilkCount, part, layer, order, his);

        // The FILL entry: a sprite laid along the needle, brightening over the charge.
        aura = null;
        var fillSpec = Recipe.Spec(RecipeName, "fill");
        if (fillSpec != null)
        {
            float start = 0.285f, end = 0.768f;
            // "fit" holds the start and end fractions of the sprite's width that the beam really
            // covers.
            if (fillSpec["fit"] is JArray fit && fit.Count >= 2) { start = (float)fit[0]; end = (float)fit[1]; }
            fill = Pictures.Make((string)fillSpec["sprite"], (string)fillSpec["material"],
                                 "start:" + start.ToString(CultureInfo.InvariantCulture),
                                 out string whyFill);
            if (fill == null) ThirdAcolytePlugin.Log.LogWarning("soul charge: " + whyFill);
            else
            {
                fillRoot = Pictures.Root(fill);
                fillRoot.name = "Soul Charge Fill";
                // Keeps its world placement when reparented; Place sets position, rotation and
                // scale every frame anyway.
                fillRoot.transform.SetParent(part, true);
                fill.sortingLayerID = layer;
                fill.sortingOrder   = order + 1;
                // The visible span in metres, kept at least 0.1 so the length scale in Place never
                // divides by zero. For example, a fit of 0.285–0.768 on a sprite 10 units wide
                // gives 4.83.
                fillSpan = Mathf.Max(0.1f, (end - start) * fill.sprite.bounds.size.x);
                if (fillSpec["scale"] is JArray fillScale && fillScale.Count >= 2) fillThick = (float)fillScale[1];
                // Hidden until Place first receives an opacity above 0.001.
                fillRoot.SetActive(false);
            }
        }

        ThirdAcolytePlugin.Log.LogInfo(
            "soul charge: the body's steam and glow are the soul body's, silk on the body " +
            (silk != null ? "on" : "off") + ", flow " + (flow != null ? "ready" : "MISSING") +
            ", fill " + (fill != null ? fill.sprite.name : "MISSING") +
            ", ring " + (ring != null ? "ready" : "MISSING"));
    }

    // The boss's own glow; not created here, every use is null-safe.
    private readonly FormGlow aura;

    // Facing: a negative x scale on the boss mirrors every offset.
    private bool Right() => k.Self.transform.localScale.x < 0f;

    // A point in His fight space: `off` is (metres out along His own facing, metres up) —
    // the same plane the spear endpoints are in.
    private Vector3 World(Vector2 off, float z = -0.3f)
    {
        var p = k.Self.transform.position;
        // When facing right (negative x scale) the offset's x is used as is; otherwise it is
        // mirrored.
        return new Vector3(p.x + (Right() ? off.x : -off.x), p.y + off.y, p.z + z);
    }

    // His MIDDLE: the centre of His renderer's bounds, just in front of Him; one metre
    // up from Him when there is no renderer.
    private Vector3 Middle()
    {
        if (his != null)
        {
            var c = his.bounds.center;
            return new Vector3(c.x, c.y, k.Self.transform.position.z - 0.3f);
        }
        return World(Vector2.up);
    }

    // The glow level: swells with the charge, flares at full charge, settles back.
    private float glow;

    // Called once from the late pass, with the tip's world point, after Charge.
    private System.Action<Vector3> tipCue;

    // Set by SteamEarly until Release: Begin must not stop the draw layer while it runs.
    private bool steaming;

    // Starts the draw layer ahead of the charge itself.
    public void SteamEarly()
    {
        SoulBody.Charging(true);          // His own charge-up swell
        if (draw == null) return;
        draw.Face(Right() ? 1f : -1f);
        draw.Strength = 0.5f;
        draw.Emitting = true;
        steaming      = true;             // Begin must not stop it (until Release)
    }

    // `chargeSeconds` — the draw's own needle animation, as long as the pose stands;
    // `holdSeconds` — how long the spear holds after the charge.
    public void Begin(float chargeSeconds, float holdSeconds)
    {
        // At least 0.3 s, which keeps the fill's growth divisor in Tick positive (0.3 − 0.02 −
        // 0.15·0.3/0.85 ≈ 0.23).
        charge = Mathf.Max(0.3f, chargeSeconds);
        hold   = Mathf.Max(0f,   holdSeconds);
        SoulBody.Charging(true);          // His own charge-up swell (SoulBody)
        t      = 0f;
        fade   = -1f;
        charged = released = false;
        var (grip, tip) = spear();
        lastGrip = grip;   // the spear's own points — every layer follows them (below)
        lastTip  = tip;
        fillAlpha = 0f;
        fillSx = 0.05f;
        fillSy = 1f;
        glow = 0f;
        float facing = Right() ? 1f : -1f;
        // Every layer faces the boss's side.
        foreach (var s in new[] { draw, silk, strands, flow, ring, ringSilk })
            s?.Face(facing);
        foreach (var s in new[] { draw, silk, strands, flow })
            if (s != null) { if (s == draw && steaming) continue; s.Strength = 0.4f; s.Emitting = false; }
        Aim(grip, tip);
        if (fillRoot != null) fillRoot.SetActive(false);
        // The opacity defaults to 0, so this only poses the hidden beam.
        Place(grip, tip, fillSx, fillSy);
    }

    private void Aim(Vector2 grip, Vector2 tip)
    {
        var gripWorld = World(grip);
        if (draw    != null) draw.transform.position    = gripWorld;
        if (strands != null) strands.transform.position = gripWorld;
        if (silk    != null) silk.transform.position    = Middle();
        if (flow    != null)
        {
            flow.transform.position = gripWorld;
            // The stream is laid in the spray's local space, from its origin at the grip to the
            // tip.
            flow.SetPoints(new[] { Vector2.zero, tip - grip });
        }
    }

    // The charge curve: every layer's strength ramps from 40% to full, each layer starts
    // at its share of the charge (steam and silk at 10%, strands and flow at 20%), and
    // the glow and the fill's size follow their own curves.
    public void Tick()
    {
        // Does nothing before Begin and after Release. After Charge it keeps running, so strength
        // and the beam's post-charge curve still advance.
        if (t < 0f || released) return;
        t += Time.deltaTime;
        // With the default 0.85 s charge, len is 1 s, so steam and silk start at 0.1 s, strands
        // and flow at 0.2 s, and the ramp f reaches 1 at 0.7225 s.
        float len = charge / 0.85f;
        float f   = Mathf.Clamp01(t / (charge * 0.85f));
        // One ramp for every layer: starts at 40% and reaches 100% at 85% of the charge.
        float s   = Mathf.Lerp(0.4f, 1f, f);
        float[] startShares = { 0.1f, 0.1f, 0.2f, 0.2f };
        var sprays = new[] { draw, silk, strands, flow };
        for (int i = 0; i < 4; i++)
            if (sprays[i] != null)
            {
                sprays[i].Strength = i < 2 ? s : Mathf.Lerp(0.4f, 1f, f);
                // The charged flag keeps Tick from restarting the layers that Charge stopped.
                if (!charged && t >= startShares[i] * len && !sprays[i].Emitting) sprays[i].Emitting = true;
            }
        // The glow: swells with the charge, flares at full charge, settles back.
        glow = t < charge ? 0.8f * Mathf.Clamp01(t / charge)
                          : Mathf.Lerp(1.6f, 1f, Mathf.Clamp01((t - charge) / 0.15f));
        // The fill: hidden until its start, then grows along the spear and brightens,
        // full across at the charge, then thicker and settling after it. Applied in the
        // late pass, after the spear has been posed for this frame.
        float fillStart = 0.15f * len;
        if (t < fillStart) { fillAlpha = 0f; fillSx = 0.05f; fillSy = 1f; }
        else if (t < charge)
        {
            float g = Mathf.Clamp01((t - fillStart) / (charge - 0.02f - fillStart));
            fillAlpha = Mathf.Lerp(0.3f, 0.55f, g);
            fillSx    = Mathf.Lerp(0.05f, 1f, g);
            fillSy    = 1f;
        }
        else
        {
            float g = Mathf.Clamp01((t - charge) / 0.1f);
            // After the charge, opacity snaps to 1 and eases to 0.95 between 0.1 s and 0.3 s past
            // it, while thickness shrinks from 1.6× to 1.15× over the first 0.1 s.
            fillAlpha = 1f - 0.05f * Mathf.Clamp01((t - charge - 0.1f) / 0.2f);
            fillSx    = 1f;                                      // full across
            fillSy    = Mathf.Lerp(1.6f, 1.15f, g);              // fat beyond the charge
        }
    }

    // Run from the After hook, so the spear is read after this frame's Update has posed it.
    private void Late()
    {
        // After the release: the glow fades out over 0.2 s.
        if (fade >= 0f)
        {
            fade += Time.deltaTime;
            // Fades from the last glow level reached, because Tick stopped updating glow at the
            // release.
            aura?.Set(glow * Mathf.Clamp01(1f - fade / 0.2f));
            if (fade >= 0.2f) { fade = -1f; aura?.Set(0f); }
            return;
        }
        if (t < 0f || released) return;
        var (grip, tip) = spear();
        lastGrip = grip;
        lastTip  = tip;
        Aim(grip, tip);
        Place(grip, tip, fillSx, fillSy, fillAlpha);
        aura?.Set(glow);
        // The cue from Charge, once, at the spear's tip.
        if (tipCue != null) { var cue = tipCue; tipCue = null; cue(World(tip, -0.4f)); }
    }

    // Lays the fill along the spear from the grip: `sx` scales its length, `sy` its
    // thickness (`fillThick`), `alpha` its opacity.
    private void Place(Vector2 grip, Vector2 tip, float sx, float sy, float alpha = 0f)
    {
        if (fillRoot == null || fill == null) return;
        bool r = Right();
        Vector2 d = tip - grip;
        float length = d.magnitude;
        // Rotation: the picture's +x is the spear's own forward axis.
        float angle = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
        if (alpha > 0.001f && !fillRoot.activeSelf) fillRoot.SetActive(true);
        var h = World(grip, -0.32f);
        fillRoot.transform.position   = h;
        // Mirrored facing negates both the angle and, below, the x scale, so the beam still runs
        // from grip to tip.
        fillRoot.transform.rotation   = Quaternion.Euler(0f, 0f, r ? angle : -angle);
        // For example, a spear 3.55 m long with fillSpan 7.1 gives an x scale of 0.5·sx.
        fillRoot.transform.localScale = new Vector3(length / fillSpan * sx * (r ? 1f : -1f),
                                                    fillThick * sy, 1f);
        fill.color = new Color(1f, 1f, 1f, alpha);
    }

    // The flare: silk, strands and flow stop, and the ring layers burst along the spear.
    // `atTip` is called once, from the next late pass, with the tip's world point.
    public void Charge(Action<Vector3> atTip = null)
    {
        if (t < 0f) return;
        // Reaching this line requires a Begin with no Release since; the released case also
        // returns above because Release sets t to −1.
        charged = true;
        tipCue  = atTip;
        SoulBody.Flare();            // His own flare at full charge (SoulBody)
        foreach (var s in new[] { silk, strands, flow }) if (s != null) s.Emitting = false;
        var grip = World(lastGrip);
        // Both ring layers are laid from the grip to the tip in local space and burst all at once.
        foreach (var (sp, n) in new[] { (ring, ringCount), (ringSilk, ringSilkCount) })
        {
            if (sp == null) continue;
            sp.Face(Right() ? 1f : -1f);
            sp.transform.position = grip;
            sp.SetPoints(new[] { Vector2.zero, lastTip - lastGrip });
            sp.Emit(n);
        }
    }

    // The release: the charge runs out or the attack fires.
    public void Release()
    {
        steaming = false;
        SoulBody.Charging(false);         // His charge-up unwinds
        // Here only the draw layer can be running, so it is stopped and no fade starts.
        if (t < 0f)                       // also covers "never began" (SteamEarly only)
        { if (draw != null) draw.Emitting = false; return; }
        released = true;
        t        = -1f;
        fade     = 0f;                    // the late hook finishes the fade
        foreach (var s in new[] { draw, silk, strands, flow })
            if (s != null) s.Emitting = false;
        // The beam hides at once; only the glow fades, in Late.
        if (fillRoot != null) fillRoot.SetActive(false);
    }

    /// <summary>
    /// Ends without the 0.2 s fade: the glow is cut to zero at once.
    /// </summary>
    public void Stop() { Release(); fade = -1f; aura?.Set(0f); }

    // ── spray building ──────────────────────────────────────
    // One entry from the recipe: its burst count is handed back for Charge and zeroed in
    // the config, and the spray starts off. Null when the recipe lacks the entry.
    private static Spray MakeSpray(string id, int above, out int burst,
                                   Transform parent, int layer, int order, MeshRenderer his)
    {
        burst = 0;
        var spec = Recipe.Spec(RecipeName, id);
        if (spec == null) return null;
        // Burst is emitted by the controller on its own schedule (Charge), not at birth.
        var c = (JObject)spec.DeepClone();
        burst = (int?)c["burst"] ?? 0;
        c["burst"] = 0;
        var child = new GameObject("Soul Charge " + id);
        child.transform.SetParent(parent, false);
        var sp = Spray.Make(child, c, 1f, layer, order + above, his);
        // Every spray starts silent; Begin, Tick, SteamEarly or Charge decide when it emits.
        if (sp != null) sp.Emitting = false;
        return sp;
    }

    // Drives the late pass — see Late.
    [DefaultExecutionOrder(32000)] // after other scripts' LateUpdate
    private sealed class After : MonoBehaviour
    { public Action Late; private void LateUpdate() => Late?.Invoke(); }
}
