/*
 * Gives a body's tk2dSpriteAnimator extra clips built from sprite frames it already uses.
 * OwnLibrary swaps the animator's library for a private copy of the clip array, held on an
 * inactive child. Add calls OwnLibrary, indexes every drawing name found in the existing clips,
 * builds each new clip from that index, and rebuilds the lookup through Relist. DrawingName reads
 * back which drawing a clip shows at a given frame. FormGlow surrounds a mesh-drawn body with
 * enlarged, tinted rings; each Ring is a child whose mesh is fed by a LiveMesh from the body's
 * mesh, and the Ring re-centres, fades and flash-tints it in LateUpdate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace ThirdAcolyte.Core;

/// <summary>
/// Extending an animator without touching the game's asset. A tk2dSpriteAnimation is asset data and changing its clip list in place would
/// change it for everything that shares it; so the library a character plays is copied onto a component of its own, the copy gets the new
/// clips, and the animator is handed that copy. The copy's lookup is rebuilt by hand, because ValidateLookup does not rebuild it on its own
/// once it counts as valid, which would leave the new names invisible to GetClipIdByName.
/// </summary>
internal static class Clips
{
    /// <summary>A clip made from drawings the character already has.</summary>
    internal sealed class Spec
    {
        public readonly string Name;
        public readonly float Fps;
        /// <summary>
        /// Unset means the clip plays once.
        /// </summary>
        public bool Loops { get; set; }
        /// <summary>
        /// Names of sprite definitions, matched exactly against the drawings the existing clips
        /// use.
        /// </summary>
        public readonly string[] Drawings;
        public Spec(string name, float fps, params string[] drawings) { Name = name; Fps = fps; Drawings = drawings; }
    }

    /// <summary>The body's library as this code's own copy of it, made the first time asked for. The copy carries the library's name plus
    /// " (Third Acolyte)" and lives on a child of its own, so the asset it was made from is left as it was.</summary>
    public static tk2dSpriteAnimation OwnLibrary(GameObject body)
    {
        tk2dSpriteAnimator animator = body.GetComponent<tk2dSpriteAnimator>();
        if (animator == null || animator.Library == null) return null;
        // The suffix marks the library as already copied, so repeated calls reuse the copy instead
        // of nesting copies.
        if (animator.Library.name.EndsWith(" (Third Acolyte)", StringComparison.Ordinal)) return animator.Library;

        GameObject holder = new GameObject(animator.Library.name + " (Third Acolyte)");
        holder.transform.SetParent(body.transform, false);
        holder.SetActive(false); // kept inactive so the copy's Awake does not run
        var own = holder.AddComponent<tk2dSpriteAnimation>();
        own.name = holder.name;
        // Array.Clone is shallow: the list is new, but the existing clip objects are still the
        // asset's own, so editing one in place would still change the asset.
        own.clips = (tk2dSpriteAnimationClip[])animator.Library.clips.Clone();
        Relist(own);
        // From here on, the animator reads the copy instead of the shared asset.
        animator.Library = own;
        return own;
    }

    /// <summary>Adds each spec not already in the body's own library, and returns how many were added.</summary>
    public static int Add(GameObject body, params Spec[] specs)
    {
        tk2dSpriteAnimation own = OwnLibrary(body);
        if (own == null) return 0;

        // each drawing the new clips need is found in the clips that are already there
        var drawings = new Dictionary<string, tk2dSpriteAnimationFrame>();
        foreach (tk2dSpriteAnimationClip c in own.clips)
            if (c?.frames == null) continue;
            else foreach (tk2dSpriteAnimationFrame f in c.frames)
                if (f?.spriteCollection == null) continue;
                else
                {
                    var defs = f.spriteCollection.spriteDefinitions;
                    // A name seen in several frames keeps the last frame found; only the
                    // collection and sprite id are taken from it.
                    if (f.spriteId >= 0 && f.spriteId < defs.Length) drawings[defs[f.spriteId].name] = f;
                }

        var list = new List<tk2dSpriteAnimationClip>(own.clips);
        int added = 0;
        foreach (Spec spec in specs)
        {
            // Names already in the list are skipped, so calling Add again adds nothing, and of two
            // specs with the same name only the first is used.
            if (list.Exists(c => c?.name == spec.Name)) continue;
            var frames = new List<tk2dSpriteAnimationFrame>();
            string missing = null;
            foreach (string drawing in spec.Drawings)
            {
                // One missing drawing drops the whole clip instead of making it with gaps.
                if (!drawings.TryGetValue(drawing, out tk2dSpriteAnimationFrame f)) { missing = drawing; break; }
                // New frame objects carry only the collection and sprite id; the frame's other
                // fields keep their defaults.
                frames.Add(new tk2dSpriteAnimationFrame { spriteCollection = f.spriteCollection, spriteId = f.spriteId });
            }
            if (missing != null) { ThirdAcolytePlugin.Log.LogWarning($"clips: {spec.Name} not made; {body.name} has no drawing called {missing}"); continue; }
            list.Add(new tk2dSpriteAnimationClip
            {
                name = spec.Name, fps = spec.Fps, loopStart = 0, frames = frames.ToArray(),
                wrapMode = spec.Loops ? tk2dSpriteAnimationClip.WrapMode.Loop : tk2dSpriteAnimationClip.WrapMode.Once,
            });
            added++;
        }
        // The whole array is replaced, then Relist makes the added names findable by name.
        own.clips = list.ToArray();
        Relist(own);
        return added;
    }

    /// <summary>The name of the drawing a clip shows at a frame, or null where there is none or the frame's sprite is not in its
    /// collection.</summary>
    public static string DrawingName(GameObject body, string clip, int index)
    {
        tk2dSpriteAnimator animator = body.GetComponent<tk2dSpriteAnimator>();
        tk2dSpriteAnimationClip c = animator != null ? animator.GetClipByName(clip) : null;
        // Null is also returned for an unknown clip or an index outside its frames.
        if (c == null || index < 0 || index >= c.frames.Length) return null;
        tk2dSpriteAnimationFrame f = c.frames[index];
        var defs = f.spriteCollection != null ? f.spriteCollection.spriteDefinitions : null;
        return defs != null && f.spriteId >= 0 && f.spriteId < defs.Length ? defs[f.spriteId].name : null;
    }

    /// <summary>Rebuilds the lookup from the now-new clip list. Clearing the flag first forces ValidateLookup to rebuild.</summary>
    private static void Relist(tk2dSpriteAnimation library)
    {
        // isValid is private, so it is set through Harmony's Traverse.
        Traverse.Create(library).Field("isValid").SetValue(false);
        library.ValidateLookup();
    }
}

/// <summary>
/// A glow around a mesh-drawn body, made of widened, flat-coloured copies of its current mesh.
/// </summary>
internal sealed class FormGlow
{
    private readonly Ring[] rings;

    /// <summary>One ring per entry of <paramref name="spec"/>, each a child of the body at its own scale and alpha, copying the body's
    /// mesh as it is drawn and flashed to the tint. None are made where the body has no mesh.</summary>
    public FormGlow(GameObject body, string name, Color tint, params (float Scale, float Alpha)[] spec)
    {
        MeshFilter fromMesh = body.GetComponent<MeshFilter>();
        MeshRenderer fromRenderer = body.GetComponent<MeshRenderer>();
        // With no mesh filter or renderer the array is empty, and Ready, Set, Colour and Destroy
        // then do nothing.
        rings = fromMesh != null && fromRenderer != null ? new Ring[spec.Length] : Array.Empty<Ring>();
        for (int i = 0; i < rings.Length; i++)
        {
            GameObject child = new GameObject($"{name} {i}");
            child.transform.SetParent(body.transform, false);
            Mesh mesh = new Mesh();
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer drawn = child.AddComponent<MeshRenderer>();
            // Each ring uses the body's materials and sorting, and starts disabled until a
            // strength is set.
            drawn.sharedMaterials = fromRenderer.sharedMaterials;
            drawn.sortingLayerID = fromRenderer.sortingLayerID;
            drawn.sortingOrder = fromRenderer.sortingOrder;
            drawn.enabled = false;
            LiveMesh copier = child.AddComponent<LiveMesh>();
            copier.From = fromMesh;
            copier.Into = mesh;
            copier.Live = true;
            var ring = child.AddComponent<Ring>();
            ring.Mesh = mesh;
            ring.Drawn = drawn;
            ring.Copier = copier;
            ring.Scale = spec[i].Scale;
            ring.Alpha = spec[i].Alpha;
            ring.Tint = tint;
            // Rings start at zero strength, so they stay off until Set is called.
            ring.Strength = 0f;
            rings[i] = ring;
        }
    }

    /// <summary>False where the body has no mesh: there is nothing to draw.</summary>
    public bool Ready => rings.Length != 0;

    /// <summary>How strongly, as a factor on each ring's alpha; zero is off.</summary>
    public void Set(float strength)
    {
        // A negative strength is clamped to zero, which hides the rings.
        foreach (Ring r in rings) if (r != null) r.Strength = Mathf.Max(0f, strength);
    }

    /// <summary>Recolours every ring live.</summary>
    public void Colour(Color tint)
    {
        foreach (Ring r in rings) if (r != null) r.Tint = tint;
    }

    /// <summary>Useful when a whole form has to be retired.</summary>
    public void Destroy()
    {
        // Destroyed rings compare equal to null under Unity's equality, so later calls skip them.
        foreach (Ring r in rings) if (r != null) UnityEngine.Object.Destroy(r.gameObject);
    }

    /// <summary>
    /// Runs late in the frame, so the mesh it is scaled around is this frame's.
    /// </summary>
    [DefaultExecutionOrder(32001)]
    private sealed class Ring : MonoBehaviour
    {
        private static readonly int FlashAmount = Shader.PropertyToID("_FlashAmount");
        private static readonly int FlashColor = Shader.PropertyToID("_FlashColor");

        public Mesh Mesh;
        public MeshRenderer Drawn;
        public LiveMesh Copier;
        public float Scale = 1.05f;
        public float Alpha = 0.3f;
        public Color Tint = Color.white;
        public float Strength;
        private MaterialPropertyBlock block;

        private void LateUpdate()
        {
            // scaled about the mesh's centre rather than the body's origin
            Vector3 c = Mesh.bounds.center;
            transform.localScale = new Vector3(Scale, Scale, 1f);
            // With Scale 1.1 and a mesh centre at (2, 1), scaling moves the centre to (2.2, 1.1),
            // and the offset (−0.2, −0.1) brings it back; larger rings also get a slightly larger
            // z.
            transform.localPosition = new Vector3(c.x * (1f - Scale), c.y * (1f - Scale), 0.01f + 0.002f * Scale);
            // The ring's fade goes through the copier's vertex colour; for example, Alpha 0.3 at
            // Strength 2 gives 0.6, which is 153.
            Copier.Colour = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(Alpha * Strength) * 255));
            block ??= new MaterialPropertyBlock();
            // Reading the block first keeps any other properties already set on the renderer.
            Drawn.GetPropertyBlock(block);
            block.SetFloat(FlashAmount, 1f);
            block.SetColor(FlashColor, new Color(Tint.r, Tint.g, Tint.b, 1f));
            Drawn.SetPropertyBlock(block);
            // The ring is drawn only above a near-zero strength.
            Drawn.enabled = Strength > 1e-3f;
        }
    }
}
