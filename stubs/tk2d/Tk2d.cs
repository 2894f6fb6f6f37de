// Stand-in for tk2d (2D Toolkit), the sprite and flip-book animation kit the game draws with:
// sprite collections, sprites that keep their current drawing's quad on a MeshFilter, and an
// animator that steps a clip's frames at its fps. Nothing is drawn; only the members this plug-in
// calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class tk2dSpriteDefinition
{
    public string name;
    public Material material;
    public Vector3[] positions = new Vector3[0];
    public Vector2[] uvs = new Vector2[0];
}

public class tk2dSpriteCollectionData : MonoBehaviour
{
    public tk2dSpriteDefinition[] spriteDefinitions = new tk2dSpriteDefinition[0];
    public Material[] materials = new Material[0];
    public Texture[] textures = new Texture[0];
    public int GetSpriteIdByName(string name) => Array.FindIndex(spriteDefinitions, d => d.name == name);
}

public class tk2dBaseSprite : MonoBehaviour
{
    public tk2dSpriteCollectionData Collection { get; set; }
    public int spriteId { get; set; }
    /// <summary>
    /// Color, scale and FlipX are only stored and never reach the mesh, while tk2d updates the
    /// sprite's vertices or colours when they are set.
    /// </summary>
    public Color color { get; set; } = Color.white;
    public Vector3 scale { get; set; } = Vector3.one;
    public bool FlipX { get; set; }
    public tk2dSpriteDefinition CurrentSprite =>
        Collection != null && spriteId >= 0 && spriteId < Collection.spriteDefinitions.Length ? Collection.spriteDefinitions[spriteId] : null;
    public void SetSprite(tk2dSpriteCollectionData collection, int id) { bool moved = collection != Collection; Collection = collection; spriteId = id; Build(moved); }
    public void SetSprite(int id) { spriteId = id; Build(false); }

    /// <summary>A mesh of its own, as a copy starts out sharing its original's.</summary>
    void Awake() { Filter().sharedMesh = new Mesh(); Build(false); }

    MeshFilter Filter() => GetComponent<MeshFilter>() ?? gameObject.AddComponent<MeshFilter>();

    /// <summary>The current sprite's quad, written into the sprite's mesh; on a new collection the renderer takes its material.</summary>
    void Build(bool newCollection)
    {
        var sprite = CurrentSprite;
        var drawn = GetComponent<MeshRenderer>() ?? gameObject.AddComponent<MeshRenderer>();
        if (newCollection && sprite?.material != null) drawn.sharedMaterial = sprite.material;
        Mesh mesh = Filter().sharedMesh ??= new Mesh();
        mesh.Clear();
        mesh.vertices = sprite?.positions ?? new Vector3[0];
        mesh.uv = sprite?.uvs ?? new Vector2[0];
        // Every sprite gets the same two triangles over its first four positions, where tk2d takes
        // the triangles from the sprite definition.
        mesh.triangles = sprite != null ? new[] { 0, 2, 1, 2, 3, 1 } : new int[0];
    }
    /// <summary>
    /// This is empty because SetSprite already rewrites the mesh; in tk2d it rebuilds the sprite.
    /// </summary>
    public void ForceBuild() { }

    public static T AddComponent<T>(GameObject go, tk2dSpriteCollectionData collection, int spriteId) where T : tk2dBaseSprite
    {
        T sprite = go.AddComponent<T>();
        sprite.SetSprite(collection, spriteId);
        return sprite;
    }
}

public class tk2dSprite : tk2dBaseSprite { }

public class tk2dSpriteAnimationFrame
{
    public tk2dSpriteCollectionData spriteCollection;
    public int spriteId;
    public bool triggerEvent;
    public string eventInfo = "";
    public int eventInt;
    public float eventFloat;
    public void CopyFrom(tk2dSpriteAnimationFrame source, bool full)
    {
        spriteCollection = source.spriteCollection;
        spriteId = source.spriteId;
        if (!full) return;
        triggerEvent = source.triggerEvent; eventInfo = source.eventInfo; eventInt = source.eventInt; eventFloat = source.eventFloat;
    }
}

public class tk2dSpriteAnimationClip
{
    public enum WrapMode { Loop, LoopSection, Once, PingPong, RandomFrame, RandomLoop, Single }
    public string name = "";
    public tk2dSpriteAnimationFrame[] frames = new tk2dSpriteAnimationFrame[0];
    public float fps = 30f;
    public int loopStart;
    public WrapMode wrapMode = WrapMode.Once;
    public float Duration => frames.Length / fps;
    public bool Empty => name.Length == 0 || frames.Length == 0;
}

/// <summary>A library of clips, held as a component as in the game.</summary>
public class tk2dSpriteAnimation : MonoBehaviour
{
    public tk2dSpriteAnimationClip[] clips = new tk2dSpriteAnimationClip[0];
    bool isValid;
    Dictionary<string, int> lookup;
    /// <summary>Builds the name lookup once; it is rebuilt only after isValid is cleared.</summary>
    public void ValidateLookup()
    {
        if (isValid) return;
        lookup = new Dictionary<string, int>();
        for (int i = 0; i < clips.Length; i++) if (clips[i] != null) lookup.TryAdd(clips[i].name, i);
        isValid = true;
    }
    public tk2dSpriteAnimationClip GetClipByName(string name) { int i = GetClipIdByName(name); return i >= 0 && i < clips.Length ? clips[i] : null; }
    public int GetClipIdByName(string name) { ValidateLookup(); return lookup.TryGetValue(name, out int i) ? i : -1; }
}

/// <summary>Steps the current clip's frames at its fps, showing each frame's sprite on the tk2dBaseSprite beside it.</summary>
public class tk2dSpriteAnimator : MonoBehaviour
{
    float clock;

    public tk2dSpriteAnimation Library { get; set; }
    public tk2dSpriteAnimationClip DefaultClip { get; set; }
    public tk2dSpriteAnimationClip CurrentClip { get; private set; }
    public int CurrentFrame { get; private set; }
    public float ClipFps { get; set; }
    public bool Playing { get; private set; }
    public bool Paused { get; private set; }
    public tk2dBaseSprite Sprite => GetComponent<tk2dBaseSprite>();
    public Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip> AnimationCompleted;
    public Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip, int> AnimationEventTriggered;

    public tk2dSpriteAnimationClip GetClipByName(string name) => Library != null ? Library.GetClipByName(name) : null;
    public bool IsPlaying(string name) => Playing && CurrentClip?.name == name;
    public bool IsPlaying(tk2dSpriteAnimationClip clip) => Playing && CurrentClip == clip;

    public void Play() => Play(CurrentClip ?? DefaultClip);
    public void Play(string name) => Play(GetClipByName(name));
    /// <summary>
    /// Nothing here reads this, while in tk2d setting it true starts DefaultClip when the animator
    /// starts.
    /// </summary>
    public bool playAutomatically;
    public void Play(tk2dSpriteAnimationClip clip) => PlayFromFrame(clip, 0);
    public void Play(tk2dSpriteAnimationClip clip, float clipStartTime, float overrideFps)
    {
        PlayFromFrame(clip, clip == null || clip.frames.Length == 0 ? 0 : Math.Min((int)(clipStartTime * clip.fps), clip.frames.Length - 1));
        if (clip != null) ClipFps = overrideFps;
    }
    public void PlayFromFrame(int frame) => PlayFromFrame(CurrentClip ?? DefaultClip, frame);
    public void PlayFromFrame(tk2dSpriteAnimationClip clip, int frame)
    {
        if (clip == null) return;
        CurrentClip = clip;
        ClipFps = clip.fps;
        Playing = true;
        Paused = false;
        clock = 0f;
        Show(frame);
    }
    public void Stop() => Playing = false;
    public void Pause() => Paused = true;
    public void Resume() => Paused = false;

    void Show(int frame)
    {
        CurrentFrame = frame;
        var f = CurrentClip.frames.Length > frame ? CurrentClip.frames[frame] : null;
        if (f != null && Sprite != null) Sprite.SetSprite(f.spriteCollection, f.spriteId);
        if (f != null && f.triggerEvent) AnimationEventTriggered?.Invoke(this, CurrentClip, frame);
    }

    void Update()
    {
        if (!Playing || Paused || CurrentClip == null || ClipFps <= 0f) return;
        clock += Time.deltaTime;
        float step = 1f / ClipFps;
        while (Playing && clock >= step)
        {
            clock -= step;
            int next = CurrentFrame + 1;
            if (next < CurrentClip.frames.Length) { Show(next); continue; }
            // Only Loop and LoopSection wrap here. PingPong, the random modes, Single and Once all
            // stop at the last frame and raise AnimationCompleted.
            if (CurrentClip.wrapMode == tk2dSpriteAnimationClip.WrapMode.Loop) Show(0);
            else if (CurrentClip.wrapMode == tk2dSpriteAnimationClip.WrapMode.LoopSection) Show(CurrentClip.loopStart);
            else { Playing = false; AnimationCompleted?.Invoke(this, CurrentClip); }
        }
    }
}
