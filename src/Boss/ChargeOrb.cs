/*
 * Draws a spell's charge point: a copied white glow sprite that grows, pulses and flashes, a haze
 * disc behind it, and passes of the hero's bind silk clip placed so their last frames land on it.
 * The constructor builds it under a parent and leaves it inactive. A move then calls Begin, calls
 * Tick each frame with position, size and urgency, calls Flare at the cast and Off at the end.
 * Tick sets the point's scale and alpha and computes the haze alpha. A Follower's late update
 * reapplies position from Where to the orb, its passes and the haze, and switches the haze on. If
 * no glow source is found, root stays null, Ready is false, and Begin and Tick return at once.
 */
using System.Collections.Generic;
using ThirdAcolyte.Core;
using UnityEngine;

namespace ThirdAcolyte.Boss;

/// <summary>
/// The glow called down to a point while a move draws power: a white point that grows, pulses
/// faster with urgency, flashes at the cast (<see cref="Flare"/>) and eases back, with a soft haze
/// behind it. While it charges, passes of gathering silk (the hero's bind silk clip) converge on it.
/// One instance per move, made up front and kept disabled.
/// </summary>
internal sealed class ChargeOrb
{
    /// <summary>
    /// Null when the constructor found no glow to copy; Ready and the guards in Follow, Begin, Tick
    /// and Off test it.
    /// </summary>
    private readonly GameObject root;
    private readonly SpriteRenderer heart; // the point at its centre
    private readonly TkFx silk;            // the converging-silk player
    private readonly tk2dSpriteAnimationClip gatherClip; // the gathering silk clip
    private readonly Vector2 meet;         // where the gathered silk meets, in the clip's own drawing units
    /// <summary>
    /// Seconds since Begin, advanced by Tick's dt; Flare records it as flareAt.
    /// </summary>
    private float t;
    private float passT;                   // time since the last pass of gathering silk
    private const string GatherClip = "Bind Silk Quick";

    /// <summary>The live place to be, supplied by the move. While it is set, the orb follows it every
    /// frame after the move has had its update.</summary>
    public System.Func<Vector3> Where;
    private readonly Aura haze;            // the soft round glow behind the point, growing and easing out with it
    /// <summary>
    /// Computed by Tick each frame and applied to the haze's colour by Follow.
    /// </summary>
    private float hazeAlpha;

    /// <summary>Whether passes of gathering silk converge on the point while it charges.</summary>
    public bool Passes = true;
    /// <summary>Peak alpha of the haze behind the point; <see cref="HazeScale"/> multiplies its disc.</summary>
    public float HazeAlpha = 0.45f;
    /// <summary>Scale on the haze disc, times the orb's own size.</summary>
    public float HazeScale = 1f;
    public bool Ready => root != null;

    /// <summary>The passes of gathering silk still playing.</summary>
    private readonly List<tk2dSpriteAnimator> passes = new();
    /// <summary>The point's own width in its sprite's units, so sizes can be given as diameters.</summary>
    private readonly float glowWidth = 1f;
    private float flareAt = -1f; // the time of the cast moment (-1 = not yet)
    /// <summary>How long the glow takes to grow to full size (seconds)</summary>
    public float GrowSeconds = 1f;
    /// <summary>Pauses between passes of silk, at no urgency and at full urgency</summary>
    public float PassSlow = 0.8f, PassFast = 0.4f;
    /// <summary>How long the point's flash at the cast moment takes to ease back.</summary>
    public float FlareSeconds = 0.18f;
    /// <summary>
    /// The size last passed to Tick; Follow uses it to scale the silk offset and the haze between
    /// ticks.
    /// </summary>
    private float lastSize = 1f; // the drawn size, for the gathered silk and the haze to scale with

    public ChargeOrb(Transform blast, Transform parent, string name = "Rune Stoop")
    {
        Transform pointLight = blast != null ? blast.Find("white_glow") : null;
        if (pointLight == null) // no Rune Blast to charge with in this build
        {
            return;
        }

        root = new GameObject(name + " Charge");
        root.transform.SetParent(parent, false);

        // The copy starts at zero scale, so nothing shows until Tick fits it.
        heart = Copy(pointLight.gameObject, "Charge Point");
        glowWidth = Width(heart);
        // Silk swarms toward the spot as it charges, drawn with the hero's bind silk clips.
        GameObject hornetSilk = HeroController.instance != null
            ? HeroController.instance.transform.Find("Bind Effects/Bind Silk")?.gameObject
            : null;
        silk = new TkFx(hornetSilk, parent, 4, name + " Silk");
        // The gathered silk meets off the clip's own origin: its last quarter of drawings is
        // measured, so passes spawn with their final frames on the orb.
        gatherClip = silk.Ready ? silk.Clip(GatherClip, 0, -1) : null;
        // Averages the bounds centres of the clip's last quarter of frames. With 12 frames the
        // loop starts at 12 - 3 = 9 and measures frames 9 to 11. With 3 frames, 3 / 4 is 0, so the
        // loop starts at 3, measures nothing, and meet stays zero.
        if (gatherClip != null)
        {
            int frames = gatherClip.frames.Length;
            Vector3 mass = Vector3.zero;
            int measured = 0;
            for (int frame = Mathf.Max(0, frames - frames / 4); frame < frames; frame++)
            {
                Bounds b = silk.Measure(gatherClip, frame, Vector2.one);
                // Empty frames have zero-size bounds and are left out, so they do not pull the
                // average toward the origin.
                if (b.size.sqrMagnitude > 0f)
                {
                    mass += b.center;
                    measured++;
                }
            }
            // With nothing measured, meet is zero and passes spawn with their origin on the point.
            meet = measured > 0 ? (Vector2)(mass / measured) : Vector2.zero;
        }

        ThirdAcolytePlugin.Log.LogInfo($"{name.ToLowerInvariant()}: charge silk {(gatherClip != null ? $"'{GatherClip}' ({gatherClip.frames.Length} drawings at {gatherClip.fps} fps), meeting {meet.x:0.00},{meet.y:0.00} u from its origin" : "MISSING: the point of light only")}");

        haze = Aura.Make(parent, name + " Haze", null, heart); // the soft glow behind the point

        // The whole orb follows its point every frame, after the owning move has placed it (see Follow).
        root.AddComponent<Follower>().Owner = this;
        // Kept inactive until Begin; Follow and Tick both return while it is off.
        root.SetActive(false);
    }

    /// <summary>Puts the orb, its passes and its haze at <see cref="Where"/>, after the move's own
    /// code has had its frame.</summary>
    private void Follow()
    {
        // Acts only while the orb is active and a move has supplied Where.
        if (root == null || !root.activeSelf || Where == null)
        {
            return;
        }
        Vector3 at = Where();
        // Depth offsets relative to at.z = 0: root at -0.3, so the point sits at -0.45 with its
        // local -0.15; the haze is at -0.35 and the silk at -0.25.
        root.transform.position = new Vector3(at.x, at.y, at.z - 0.3f);
        // Passes are placed by their origin, shifted back by meet scaled to lastSize, so their
        // averaged meeting point lands on the point. For example, meet (0.5, -0.2) at size 2 puts
        // the origin at at minus (1, -0.4).
        Vector3 passAt = new(at.x - meet.x * lastSize, at.y - meet.y * lastSize, at.z - 0.25f);
        foreach (tk2dSpriteAnimator pass in passes)
        {
            if (pass != null && pass.gameObject.activeSelf)
            {
                pass.transform.position = passAt;
            }
        }
        if (haze != null)
        {
            haze.transform.position = new(at.x, at.y, at.z - 0.35f);
            haze.transform.localScale = new(HazeScale * lastSize, HazeScale * lastSize, 1f);
            haze.Renderer.color = new Color(Tint.r, Tint.g, Tint.b, hazeAlpha);
            // The haze is switched on here once its alpha exceeds 0.005, and is switched off only
            // in Off.
            if (hazeAlpha > 0.005f && !haze.gameObject.activeSelf)
            {
                haze.gameObject.SetActive(true);
            }
        }
    }

    /// <summary>A still copy of a sprite object under the orb: its behaviours off, its children gone,
    /// its scale zero until <see cref="Fit"/> sizes it.</summary>
    private SpriteRenderer Copy(GameObject source, string name)
    {
        GameObject copy = Object.Instantiate(source, root.transform);
        copy.name = name;
        copy.transform.localPosition = Vector3.zero;
        copy.transform.localRotation = Quaternion.identity;
        copy.transform.localScale = Vector3.zero;
        // Behaviours are disabled so the copy stays still. SpriteRenderer derives from Renderer,
        // not Behaviour, so it keeps drawing.
        foreach (Behaviour behaviour in copy.GetComponents<Behaviour>())
        {
            behaviour.enabled = false;
        }
        foreach (Transform child in copy.transform)
        {
            // Object.Destroy takes effect at the end of the frame, so destroying children while
            // iterating them does not disturb the loop.
            Object.Destroy(child.gameObject);
        }
        // Activated in case the source object was inactive.
        copy.SetActive(true);
        return copy.GetComponent<SpriteRenderer>();
    }

    /// <summary>The sprite's own width, 1 when there is none.</summary>
    private static float Width(SpriteRenderer sr)
    {
        if (sr == null || sr.sprite == null)
        {
            return 1f;
        }
        // Floored at 0.01 so Fit's division by it stays finite.
        return Mathf.Max(0.01f, sr.sprite.bounds.size.x);
    }

    /// <summary>Scales a sprite to a diameter and tints it at an alpha.</summary>
    private static void Fit(SpriteRenderer sr, float spriteWidth, float diameter, float alpha, float z)
    {
        if (sr == null)
        {
            return;
        }
        // Scale is the diameter over the sprite's own width: a 0.8 diameter on a 2-unit-wide
        // sprite gives scale 0.4.
        float scale = Mathf.Max(0f, diameter / spriteWidth);
        sr.transform.localScale = new Vector3(scale, scale, 1f);
        sr.transform.localPosition = new Vector3(0f, 0f, z);
        sr.color = new Color(Tint.r, Tint.g, Tint.b, Mathf.Clamp01(alpha));
    }

    /// <summary>Starts a charge: the point grows from nothing and the first pass of silk comes at once.</summary>
    public void Begin()
    {
        if (root == null)
        {
            return;
        }
        t = 0f;
        flareAt = -1f;
        // Starting far above any pause makes the first Tick spawn a pass at once.
        passT = 99f;
        // Passes from an earlier charge are only forgotten here, not stopped.
        passes.Clear();
        root.SetActive(true);
    }

    /// <summary>The light's colour.</summary>
    private static readonly Color Tint = new(0.86f, 0.93f, 1f);

    /// <summary>Grows and pulses the point at <paramref name="at"/>. <paramref name="urgency"/> (0..1)
    /// quickens the pulse and the passes of silk; <paramref name="size"/> scales the whole orb.</summary>
    public void Tick(Vector3 at, float dt, float size, float urgency)
    {
        if (root == null || !root.activeSelf)
        {
            return;
        }
        t += dt;
        // Set here as well as in Follow, so a move that never sets Where still moves the orb.
        root.transform.position = new Vector3(at.x, at.y, at.z - 0.3f);

        // Eases from 0 to 1 over GrowSeconds, floored at 0.05 s. At t = 0.5 with 1 s it is
        // SmoothStep of 0.5, which is 0.5.
        float grow = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / Mathf.Max(0.05f, GrowSeconds)));
        // Swings the size by 10% either way at 2 Hz with no urgency, up to 7 Hz at full urgency;
        // urgency 0.5 gives 4.5 Hz.
        float pulse = 1f + 0.1f * Mathf.Sin(t * Mathf.PI * 2f * Mathf.Lerp(2f, 7f, urgency));
        // Falls from 1 to 0 over FlareSeconds after Flare. At 0.09 s past the cast with 0.18 s it
        // is 0.5.
        float flash = flareAt >= 0f ? Mathf.Clamp01(1f - (t - flareAt) / Mathf.Max(0.02f, FlareSeconds)) : 0f;
        // Diameter is 0.8 times size, grow and pulse, enlarged up to 2.2 times by the flash. With
        // size 1, full grow, pulse 1 and flash 0.5, that is 0.8 times 1.6 = 1.28, at alpha 0.85 +
        // 0.075 = 0.925.
        Fit(heart, glowWidth, 0.8f * size * grow * pulse * (1f + 1.2f * flash), 0.85f * grow + 0.15f * flash, -0.15f);
        lastSize = size;
        // The haze grows with the point while it charges and jumps out brightly at the cast moment,
        // then fades.
        hazeAlpha = flareAt >= 0f
            ? HazeAlpha * 1.6f * Mathf.Clamp01(1f - (t - flareAt) / Mathf.Max(0.03f, FlareSeconds * 1.4f))
            : HazeAlpha * grow * (0.9f + 0.1f * pulse);

        // Silk streaming in to the point while it charges: finished passes are dropped, the rest
        // are kept where they meet the point.
        Vector3 passAt = new Vector3(at.x - meet.x * size, at.y - meet.y * size, at.z - 0.25f);
        // Walks backwards so RemoveAt does not skip the entry after a removed one.
        for (int i = passes.Count - 1; i >= 0; i--)
        {
            tk2dSpriteAnimator pass = passes[i];
            if (pass == null || !pass.gameObject.activeSelf || !pass.Playing)
            {
                passes.RemoveAt(i);
                continue;
            }
            pass.transform.position = passAt;
        }
        if (flareAt >= 0f || !Passes || silk == null || gatherClip == null)
        {
            return; // flaring, or no silk to gather
        }

        // A new pass begins each time the pause, shorter with urgency, has run.
        passT += dt;
        // The pause moves from PassSlow toward PassFast with urgency; with the defaults, urgency
        // 0.5 waits 0.6 s.
        if (passT < Mathf.Lerp(PassSlow, PassFast, urgency))
        {
            return;
        }
        passT = 0f;
        // Each pass is scaled by size, matching the size used for the offset in passAt.
        tk2dSpriteAnimator drawn = silk.Play(gatherClip, passAt, new Vector2(size, size));
        if (drawn != null)
        {
            passes.Add(drawn);
        }
    }

    /// <summary>The cast moment: the point flashes up and eases back (<see cref="Tick"/> reads the
    /// flash level), and no new passes of silk begin.</summary>
    public void Flare()
    {
        // Storing the time instead of a flag lets Tick measure how long ago the cast was; calling
        // Flare again restarts the flash.
        flareAt = t;
    }

    /// <summary>Ends the cast: silk stood down, passes forgotten, haze and orb off.</summary>
    public void Off()
    {
        silk?.Quiet();
        passes.Clear();
        hazeAlpha = 0f;
        if (haze != null)
        {
            haze.gameObject.SetActive(false);
        }
        if (root != null)
        {
            root.SetActive(false);
        }
    }

    /// <summary>Moves its orb to the orb's <see cref="Where"/> every frame.</summary>
    [DefaultExecutionOrder(32000)] // after the owning move's Update has chosen where the charging orb should be
    private sealed class Follower : MonoBehaviour
    {
        /// <summary>
        /// Set by the constructor right after AddComponent.
        /// </summary>
        public ChargeOrb Owner;
        /// <summary>
        /// DefaultExecutionOrder 32000 runs this LateUpdate after scripts with the default order.
        /// </summary>
        private void LateUpdate()
        {
            Owner.Follow();
        }
    }
}
