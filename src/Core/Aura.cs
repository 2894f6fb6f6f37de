/*
 * Draws short tinted glow pulses as sprite children of a body. UseHaze receives the spell sphere's
 * haze transform and stores the picture and material that every aura shares. Make then builds a
 * hidden host with a picture child and chooses its picture, material and sorting. Run or Pulse
 * shows the host at a position, and Update steps time through the keys, with Apply interpolating
 * alpha and scale until the last key's time passes and the host hides itself. CapSize is a
 * separate component that shrinks a renderer's transform in LateUpdate to keep its drawn width
 * under a limit.
 */
using UnityEngine;

namespace ThirdAcolyte.Core;

/// <summary>
/// A soft light laid on the body that draws it, for the pair's own effects. It is drawn with the haze from his spell sphere where that was
/// found, and with the hero's glow sprite otherwise, and it lives and dies with the body it is parented to.
/// </summary>
internal sealed class Aura : MonoBehaviour
{
    /// <summary>One point of a pulse: when, how bright and how wide.</summary>
    public readonly struct Key
    {
        /// <summary>
        /// Seconds since Run; Apply walks the keys in array order, so T should rise from key to
        /// key.
        /// </summary>
        public readonly float T;
        public readonly float Alpha;
        public readonly float Scale;
        public Key(float t, float alpha, float scale) { T = t; Alpha = alpha; Scale = scale; }
    }

    SpriteRenderer sr;
    /// <summary>The haze picture from his spell sphere and its material; null when it was not found and the hero's glow is drawn
    /// instead.</summary>
    static Sprite hazeSprite;
    /// <summary>
    /// Shared by every aura made after UseHaze has run.
    /// </summary>
    static Material hazeMaterial;

    /// <summary>Takes the picture and material of the haze found on his spell sphere, for hazes to be drawn with.</summary>
    public static void UseHaze(Transform haze)
    {
        SpriteRenderer r = haze != null ? haze.GetComponent<SpriteRenderer>() : null;
        hazeSprite = r != null ? r.sprite : null;
        hazeMaterial = r != null ? r.sharedMaterial : null;
        if (r != null && hazeSprite != null)
            ThirdAcolytePlugin.Log.LogInfo($"aura: Team Cherry's haze from his spell sphere: picture {hazeSprite.name} {hazeSprite.bounds.size.x:0.00}x{hazeSprite.bounds.size.y:0.00} u at scale 1, material {(hazeMaterial != null ? hazeMaterial.name : "?")} ({(hazeMaterial != null && hazeMaterial.shader != null ? hazeMaterial.shader.name : "?")}), colour {r.color}, drawn {haze.lossyScale.x:0.00}x scale");
        else ThirdAcolytePlugin.Log.LogWarning("aura: his spell sphere's haze2 was not found; hazes use the glow sprite, screen-blended");
    }

    /// <summary>The renderer that draws the picture.</summary>
    public SpriteRenderer Renderer => sr;

    /// <summary>A hidden child of the parent, or null where there is no picture or material to draw it with. A haze uses the spell
    /// sphere's picture and material where they were found; "light" uses the hero light's material; any other name is looked up among
    /// the loaded materials. Given a renderer to draw over, it sorts just above that one.</summary>
    public static Aura Make(Transform parent, string name, string material = null, Renderer over = null)
    {
        HeroController hero = HeroController.instance;
        // The hero's HeroLight child supplies the glow sprite, the "light" material and the
        // fallback sorting values.
        Transform heroLight = hero != null ? hero.transform.Find("HeroLight") : null;
        SpriteRenderer light = heroLight != null ? heroLight.GetComponent<SpriteRenderer>() : null;
        Sprite glow = light != null ? light.sprite : null;
        // A null material, "haze" and "Sprites-Screen" all count as a request for the haze.
        bool haze = material == null || material == "haze" || material == "Sprites-Screen";
        Sprite picture = (haze && hazeSprite != null) ? hazeSprite : glow;
        if (picture == null)
        {
            ThirdAcolytePlugin.Log.LogWarning($"aura: no glow picture found; {name} is left out");
            return null;
        }
        Material sm = null;
        // When the haze picture was not found, a haze request falls through to a search for a
        // loaded material named Sprites-Screen.
        if (haze && hazeSprite != null) sm = hazeMaterial;
        else if (material == "light") sm = light != null ? light.sharedMaterial : null;
        else
        {
            string wanted = haze ? "Sprites-Screen" : material;
            // FindObjectsOfTypeAll also returns assets that are in no scene, and the first match
            // by name is used.
            foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                if (m != null && m.name == wanted) { sm = m; break; }
        }
        if (sm == null)
        {
            ThirdAcolytePlugin.Log.LogWarning($"aura: no material for {material ?? "haze"}; {name} is left out");
            return null;
        }

        GameObject host = new GameObject(name);
        host.transform.SetParent(parent, false);
        // The host stays hidden until Run activates it.
        host.SetActive(false);
        GameObject picGo = new GameObject(name + " picture");
        picGo.transform.SetParent(host.transform, false);
        // a picture other than the glow is scaled to the glow's width, so both draw the same size
        float dim = (glow != null && picture != glow && picture.bounds.size.x > 0.01f)
            ? glow.bounds.size.x / picture.bounds.size.x : 1f;
        // This scale is set on the picture child, so the scale Apply sets on the host multiplies
        // on top of it.
        picGo.transform.localScale = new Vector3(dim, dim, 1f);
        SpriteRenderer r = picGo.AddComponent<SpriteRenderer>();
        r.sprite = picture;
        r.sharedMaterial = sm;
        // sorted two above the renderer it is drawn over, or at the hero light's values when there is none
        r.sortingLayerID = over != null ? over.sortingLayerID : (light != null ? light.sortingLayerID : 0);
        r.sortingOrder = over != null ? over.sortingOrder + 2 : (light != null ? light.sortingOrder : 0);
        Aura a = host.AddComponent<Aura>();
        a.sr = r;
        return a;
    }

    private Key[] keys = [];
    private Color tint = Color.white;

    private float t;

    /// <summary>Plays the keys at one place in the given tint. <paramref name="keys"/> may be empty and then nothing happens.</summary>
    public void Run(Vector3 at, Color tint, params Key[] keys)
    {
        // With no keys, the aura keeps whatever state it had before.
        if (keys.Length == 0) return;
        this.keys = keys;
        this.tint = tint;
        t = 0f;
        transform.position = at;
        gameObject.SetActive(true);
        Apply();
    }

    /// <summary>Lights at a place and burns out over a fraction of a second.</summary>
    public void Pulse(Vector3 at, Color tint, float alpha, float scale, float seconds = 0.15f)
        => Run(at, tint, new Key(0f, alpha, scale), new Key(seconds * 0.2f, alpha, scale * 1.05f), new Key(seconds, 0f, scale * 1.15f));

    /// <summary>Hides it.</summary>
    public void Stop() => gameObject.SetActive(false);

    private void Update()
    {
        if (keys.Length == 0) return;
        t += Time.deltaTime;
        // Once t passes the last key, the host deactivates, and Update stops running until the
        // next Run.
        if (t > keys[keys.Length - 1].T) { Stop(); return; }
        Apply();
    }

    /// <summary>Interpolates between the keys around the current time.</summary>
    private void Apply()
    {
        Key before = keys[0], after = keys[0];
        // before ends as the last key earlier than t, and after as the first key at or past t;
        // past the end, both are the last key.
        for (int i = 0; i < keys.Length; i++) { after = keys[i]; if (keys[i].T >= t) break; before = keys[i]; }
        // Pulse(alpha 0.8, scale 2, 0.15 s) gives keys at 0, 0.03 and 0.15; at t=0.09,
        // u=(0.09−0.03)/0.12=0.5, so alpha is 0.4 and scale is 2.2.
        float u = after.T > before.T ? Mathf.Clamp01((t - before.T) / (after.T - before.T)) : 1f;
        float alpha = Mathf.Lerp(before.Alpha, after.Alpha, u);
        float sc = Mathf.Lerp(before.Scale, after.Scale, u);
        // Only the tint's rgb is used; its own alpha is replaced by the key value.
        sr.color = new Color(tint.r, tint.g, tint.b, alpha);
        transform.localScale = new Vector3(sc, sc, 1f);
    }
}

/// <summary>
/// Keeps a renderer from drawing wider than a ceiling: after this frame's animation has been applied, the transform is scaled down until
/// the renderer's width fits.
/// </summary>
internal sealed class CapSize : MonoBehaviour
{
    /// <summary>The widest the renderer may draw, in world units.</summary>
    public float MaxWidth = 17.8f;

    private Renderer drawn;

    /// <summary>
    /// Looks for the renderer on the same object only.
    /// </summary>
    private void Awake() { drawn = GetComponent<Renderer>(); }

    private void LateUpdate()
    {
        if (drawn == null) return;
        float w = drawn.bounds.size.x;
        // A near-zero width is skipped so the ratio below cannot blow up.
        if (w <= MaxWidth || w <= 1e-4f) return;
        // For example, a width of 20 against the limit of 17.8 multiplies the scale by 0.89.
        transform.localScale *= MaxWidth / w;
    }
}
