// Stand-in for UnityEngine's rendering, audio and particle components and assets. They keep the
// values set on them and nothing is drawn or heard; a playing AudioSource counts its clip down in
// game time, and a particle system only tracks whether it emits.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] mats = { new Material((Shader)null) };
        MaterialPropertyBlock block;
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Unity reports whether any camera sees the renderer; this stub only checks that it is
        /// enabled and its object is active.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get => SortingLayer.IDToName(sortingLayerID); set => sortingLayerID = SortingLayer.NameToID(value); }
        public int sortingOrder { get; set; }
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set => mats = new[] { value }; }
        /// <summary>
        /// Unity's getter gives this renderer its own copy of the material, so edits do not reach
        /// other renderers; this stub returns the shared material itself.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => mats; set => mats = value; }
        public Material[] materials { get => mats; set => mats = value; }
        /// <summary>
        /// Box centred on the transform's position, sized by the local size times lossy scale; it
        /// ignores rotation and any off-centre sprite or mesh bounds, which Unity's world bounds
        /// include.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.Scale(LocalSize, transform.lossyScale));
        protected virtual Vector3 LocalSize => Vector3.one;
        public void SetPropertyBlock(MaterialPropertyBlock b) => block = b == null ? null : b.Copy();
        public void GetPropertyBlock(MaterialPropertyBlock b) { b.Clear(); if (block != null) b.From(block); }
    }

    public enum SpriteDrawMode { Simple, Sliced, Tiled }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public Vector2 size { get; set; } = Vector2.one;
        protected override Vector3 LocalSize => sprite != null ? (Vector3)sprite.bounds.size : Vector3.zero;
    }

    public class MeshRenderer : Renderer
    {
        protected override Vector3 LocalSize => GetComponent<MeshFilter>()?.sharedMesh?.bounds.size ?? Vector3.zero;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh ??= new Mesh(); set => sharedMesh = value; }
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        /// <summary>
        /// Unity's getter returns a copy of the vertex array; this stub hands out the stored array.
        /// </summary>
        public Vector3[] vertices { get => verts; set { verts = value ?? new Vector3[0]; RecalculateBounds(); } }
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public Color[] colors { get; set; } = new Color[0];
        public Color32[] colors32 { get => colors.Select(c => (Color32)c).ToArray(); set => colors = value.Select(c => (Color)c).ToArray(); }
        public int vertexCount => verts.Length;
        public Bounds bounds { get; set; }
        public void Clear() { verts = new Vector3[0]; uv = new Vector2[0]; triangles = new int[0]; colors = new Color[0]; bounds = default; }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        /// <summary>
        /// The channel is ignored here, and every call overwrites the one uv array; Unity keeps a
        /// separate set per channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> v) => uv = v.ToArray();
        /// <summary>
        /// The submesh index is ignored, so each call replaces all triangles; Unity keeps triangles
        /// per submesh.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        public void SetColors(List<Color> c) => colors = c.ToArray();
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Bounds b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts) b.Encapsulate(v);
            bounds = b;
        }
        public void MarkDynamic() { }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new();
        public static int PropertyToID(string name) { lock (ids) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; } }
        /// <summary>
        /// Unity returns null for a shader name it cannot find; this stub makes a new shader for
        /// any name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    /// <summary>A material: its shader and the named values set on it.</summary>
    public class Material : Object
    {
        readonly Dictionary<int, object> values = new();
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : "Default-Material"; }
        public Material(Material source) { shader = source.shader; name = source.name; foreach (var v in source.values) values[v.Key] = v.Value; renderQueue = source.renderQueue; }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 3000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// Unity answers whether the shader declares the property; this stub only knows properties
        /// that have been given a value.
        /// </summary>
        public bool HasProperty(string n) => values.ContainsKey(Shader.PropertyToID(n));
        public bool HasProperty(int id) => values.ContainsKey(id);
        public void SetColor(string n, Color c) => values[Shader.PropertyToID(n)] = c;
        public void SetColor(int id, Color c) => values[id] = c;
        public Color GetColor(string n) => GetColor(Shader.PropertyToID(n));
        public Color GetColor(int id) => values.TryGetValue(id, out object v) && v is Color c ? c : Color.white;
        public void SetFloat(string n, float f) => values[Shader.PropertyToID(n)] = f;
        public void SetFloat(int id, float f) => values[id] = f;
        public float GetFloat(string n) => GetFloat(Shader.PropertyToID(n));
        public float GetFloat(int id) => values.TryGetValue(id, out object v) && v is float f ? f : 0f;
        public void SetInt(string n, int i) => values[Shader.PropertyToID(n)] = (float)i;
        public void SetTexture(string n, Texture t) => values[Shader.PropertyToID(n)] = t;
        public void SetTexture(int id, Texture t) => values[id] = t;
        public Texture GetTexture(string n) => values.TryGetValue(Shader.PropertyToID(n), out object v) ? v as Texture : null;
        public void SetVector(string n, Vector4 v) => values[Shader.PropertyToID(n)] = v;
        /// <summary>
        /// Keywords are not recorded in this stub.
        /// </summary>
        public void EnableKeyword(string k) { }
        public void DisableKeyword(string k) { }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> values = new();
        public void Clear() => values.Clear();
        public bool isEmpty => values.Count == 0;
        public void SetColor(string n, Color c) => values[Shader.PropertyToID(n)] = c;
        public void SetColor(int id, Color c) => values[id] = c;
        public Color GetColor(int id) => values.TryGetValue(id, out object v) && v is Color c ? c : default;
        public Color GetColor(string n) => GetColor(Shader.PropertyToID(n));
        public void SetFloat(string n, float f) => values[Shader.PropertyToID(n)] = f;
        public void SetFloat(int id, float f) => values[id] = f;
        public float GetFloat(int id) => values.TryGetValue(id, out object v) && v is float f ? f : 0f;
        public float GetFloat(string n) => GetFloat(Shader.PropertyToID(n));
        public void SetTexture(string n, Texture t) => values[Shader.PropertyToID(n)] = t;
        public void SetTexture(int id, Texture t) => values[id] = t;
        public void SetVector(int id, Vector4 v) => values[id] = v;
        public void SetVector(string n, Vector4 v) => values[Shader.PropertyToID(n)] = v;
        internal MaterialPropertyBlock Copy() { var b = new MaterialPropertyBlock(); b.From(this); return b; }
        internal void From(MaterialPropertyBlock o) { foreach (var v in o.values) values[v.Key] = v.Value; }
    }

    public static class SortingLayer
    {
        static readonly List<string> names = new() { "Default" };
        public static string IDToName(int id) => id >= 0 && id < names.Count ? names[id] : "";
        /// <summary>
        /// An unknown name is added as a new layer with the next index; in Unity, sorting layers
        /// come only from the project settings.
        /// </summary>
        public static int NameToID(string name) { int i = names.IndexOf(name); if (i < 0) { names.Add(name); i = names.Count - 1; } return i; }
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, R8 = 63 }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        internal Color[] pixels;
    }

    /// <summary>A texture whose pixels are kept in memory.</summary>
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear = false)
        {
            this.width = width; this.height = height; pixels = new Color[width * height];
            mipmapCount = mipChain ? (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) + 1 : 1;
        }
        public int mipmapCount { get; }
        /// <summary>Level 0 of Color32 or one-byte (R8) data is kept; other levels are not.</summary>
        public void SetPixelData<T>(T[] data, int mipLevel)
        {
            if (mipLevel != 0) return;
            for (int i = 0; i < pixels.Length && i < data.Length; i++)
                pixels[i] = data[i] switch { Color32 c => c, byte b => new Color(b / 255f, 0f, 0f, 1f), _ => pixels[i] };
        }
        public Color32[] GetPixels32() => pixels.Select(c => (Color32)c).ToArray();
        /// <summary>Copies from the active render texture, which holds what was blitted into it.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var from = RenderTexture.active;
            if (from == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, from.pixels[Mathf.Clamp((int)source.y + y, 0, from.height - 1) * from.width + Mathf.Clamp((int)source.x + x, 0, from.width - 1)]);
        }
        /// <summary>Writes a real 8-bit RGBA PNG of the pixels.</summary>
        public byte[] EncodeToPNG()
        {
            var raw = new System.IO.MemoryStream();
            using (var z = new System.IO.Compression.ZLibStream(raw, System.IO.Compression.CompressionLevel.Optimal, true))
                for (int y = height - 1; y >= 0; y--)
                {
                    z.WriteByte(0);
                    for (int x = 0; x < width; x++) { Color32 c = pixels[y * width + x]; z.Write(new[] { c.r, c.g, c.b, c.a }); }
                }
            var png = new System.IO.MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            byte[] header = new byte[13];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
            header[8] = 8; header[9] = 6;
            Chunk(png, "IHDR", header); Chunk(png, "IDAT", raw.ToArray()); Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }
        static void Chunk(System.IO.Stream s, string type, byte[] data)
        {
            byte[] body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray(), n = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(n, data.Length); s.Write(n);
            s.Write(body);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in body) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1; }
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(n, ~crc); s.Write(n);
        }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixels(Color[] c) => pixels = (Color[])c.Clone();
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        /// <summary>Reads the size of a PNG from its header; the pixels are left blank.</summary>
        public bool LoadImage(byte[] data)
        {
            // Only PNG headers are accepted here, so JPG data gives false; Unity decodes both
            // formats.
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            pixels = new Color[width * height];
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Unity hands out pooled textures; this stub builds a new one on each call, and
        /// ReleaseTemporary does nothing.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) { }
        public bool Create() => true;
        public void Release() { }
    }

    public static class Graphics
    {
        /// <summary>Copies a texture's pixels, scaled to the nearest, into the render texture.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source?.pixels == null) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
        /// <summary>
        /// Unity renders the source through the material; this overload leaves the destination
        /// untouched.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Bounds bounds => new Bounds(new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }

    public enum SpriteMeshType { FullRect, Tight }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data) => tex.LoadImage(data);
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Unity finds the enabled camera tagged MainCamera; this stub returns whatever was last
        /// assigned, null until then.
        /// </summary>
        public static Camera main { get; set; }
        public float orthographicSize { get; set; } = 8.4f;
        public float aspect { get; set; } = 16f / 9f;
        public bool orthographic { get; set; } = true;
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        /// <summary>
        /// Always orthographic math about the camera position; the orthographic flag and camera
        /// rotation are ignored, unlike Unity.
        /// </summary>
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 d = p - transform.position;
            return new Vector3(0.5f + d.x / (2f * orthographicSize * aspect), 0.5f + d.y / (2f * orthographicSize), d.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 v) => transform.position + new Vector3((v.x - 0.5f) * 2f * orthographicSize * aspect, (v.y - 0.5f) * 2f * orthographicSize, v.z);
    }

    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
        /// <summary>
        /// Both Play overloads do nothing in this stub.
        /// </summary>
        public void Play(string state, int layer = -1, float normalizedTime = 0f) { }
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = 0f) { }
        public void Rebind() { }
        public void Update(float dt) { }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo();
    }
    /// <summary>No state runs, so the length is 0.</summary>
    public struct AnimatorStateInfo
    {
        public int fullPathHash => 0;
        public float length => 0f;
    }

    public static class Screen
    {
        /// <summary>
        /// Unity reports the real window size; this stub always reports 1920 by 1080.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class SystemInfo
    {
        public static string graphicsDeviceName => "none";
        public static bool SupportsRenderTextureFormat(RenderTextureFormat f) => true;
        public static bool supportsAsyncGPUReadback => false;
    }
    public enum RenderTextureFormat { ARGB32, Default }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Unlike Unity's copy constructor, wordWrap is not copied, and normal is shared with the
        /// source rather than duplicated.
        /// </summary>
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; richText = other.richText; normal = other.normal; alignment = other.alignment; }
        public int fontSize { get; set; } = 12;
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }
    public class GUIStyleState { public Color textColor { get; set; } = Color.white; }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public sealed class GUISkin { public GUIStyle label { get; } = new GUIStyle(); public GUIStyle box { get; } = new GUIStyle(); }
    /// <summary>Immediate-mode labels: nothing is drawn; the last text each frame is kept for a host to read.</summary>
    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static string LastLabel { get; internal set; }
        public static void Label(Rect r, string text) => LastLabel = text;
        public static void Label(Rect r, string text, GUIStyle style) => LastLabel = text;
        public static void Box(Rect r, string text) => LastLabel = text;
    }

    // — particles —

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color c, float t) { color = c; time = t; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float a, float t) { alpha = a; time = t; } }
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
        public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a) { colorKeys = c; alphaKeys = a; }
        public Color Evaluate(float t)
        {
            Color c = Blend(colorKeys.Select(k => (k.time, k.color)).ToArray(), t);
            c.a = Blend(alphaKeys.Select(k => (k.time, new Color(k.alpha, 0, 0))).ToArray(), t).r;
            return c;
        }
        static Color Blend((float time, Color v)[] keys, float t)
        {
            if (t <= keys[0].time) return keys[0].v;
            for (int i = 1; i < keys.Length; i++)
                if (t <= keys[i].time) return Color.Lerp(keys[i - 1].v, keys[i].v, (t - keys[i - 1].time) / Math.Max(1e-6f, keys[i].time - keys[i - 1].time));
            return keys[keys.Length - 1].v;
        }
    }

    public class AnimationCurve { }

    public class ParticleSystem : Component
    {
        /// <summary>
        /// A system counts as playing from creation, whatever playOnAwake-style settings say, and
        /// particleCount is just 1 while playing.
        /// </summary>
        bool playing = true;
        public bool isPlaying => playing;
        public bool isEmitting => playing;
        public int particleCount => playing ? 1 : 0;
        /// <summary>
        /// Unity's Play() also plays child systems; this overload affects only this one.
        /// </summary>
        public void Play() => playing = true;
        public void Play(bool withChildren) => Each(withChildren, p => p.playing = true);
        /// <summary>
        /// Unity's Stop() also stops child systems and stops emitting by default; this overload
        /// affects only this one. The stop behaviour argument below is ignored, so nothing is
        /// cleared.
        /// </summary>
        public void Stop() => playing = false;
        public void Stop(bool withChildren, ParticleSystemStopBehavior how = ParticleSystemStopBehavior.StopEmitting) => Each(withChildren, p => p.playing = false);
        public void Clear(bool withChildren = true) { }
        public void Simulate(float t) { }
        public void Emit(int count) { }
        void Each(bool withChildren, Action<ParticleSystem> a) { if (withChildren) foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) a(p); else a(this); }

        readonly MainData main0 = new(); readonly EmissionData emission0 = new(); readonly ColourData colour0 = new();
        readonly ShapeData shape0 = new(); readonly SizeData size0 = new();
        public MainModule main => new MainModule(main0);
        public EmissionModule emission => new EmissionModule(emission0);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(colour0);
        public ShapeModule shape => new ShapeModule(shape0);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(size0);

        internal sealed class MainData { public MinMaxCurve startSize = 1, startSpeed = 1, startLifetime = 1, gravityModifier = 0; public MinMaxGradient startColor = Color.white; public float duration = 5, simulationSpeed = 1; public bool loop = true; public ParticleSystemSimulationSpace space; public int maxParticles = 1000; }
        internal sealed class EmissionData { public bool enabled = true; public MinMaxCurve rate = 10; }
        internal sealed class ColourData { public bool enabled; public MinMaxGradient color = Color.white; }
        internal sealed class ShapeData { public bool enabled = true; public float radius = 1, angle; public Vector3 scale = Vector3.one; }
        internal sealed class SizeData { public bool enabled; public MinMaxCurve size = 1; }

        public struct MainModule
        {
            readonly MainData d; internal MainModule(MainData d) => this.d = d;
            public MinMaxCurve startSize { get => d.startSize; set => d.startSize = value; }
            /// <summary>
            /// In Unity the multiplier scales the curve and keeps its mode; in this stub, setting
            /// it replaces the curve with a constant, and reading it returns that constant. The
            /// other multipliers work the same way.
            /// </summary>
            public float startSizeMultiplier { get => d.startSize.constant; set => d.startSize = value; }
            public MinMaxCurve startSpeed { get => d.startSpeed; set => d.startSpeed = value; }
            public float startSpeedMultiplier { get => d.startSpeed.constant; set => d.startSpeed = value; }
            public MinMaxCurve startLifetime { get => d.startLifetime; set => d.startLifetime = value; }
            public float startLifetimeMultiplier { get => d.startLifetime.constant; set => d.startLifetime = value; }
            public MinMaxCurve gravityModifier { get => d.gravityModifier; set => d.gravityModifier = value; }
            public float gravityModifierMultiplier { get => d.gravityModifier.constant; set => d.gravityModifier = value; }
            public MinMaxGradient startColor { get => d.startColor; set => d.startColor = value; }
            public float duration { get => d.duration; set => d.duration = value; }
            public float simulationSpeed { get => d.simulationSpeed; set => d.simulationSpeed = value; }
            public bool loop { get => d.loop; set => d.loop = value; }
            public int maxParticles { get => d.maxParticles; set => d.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => d.space; set => d.space = value; }
        }
        public struct EmissionModule
        {
            readonly EmissionData d; internal EmissionModule(EmissionData d) => this.d = d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve rateOverTime { get => d.rate; set => d.rate = value; }
            public float rateOverTimeMultiplier { get => d.rate.constant; set => d.rate = value; }
        }
        public struct ColorOverLifetimeModule
        {
            readonly ColourData d; internal ColorOverLifetimeModule(ColourData d) => this.d = d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxGradient color { get => d.color; set => d.color = value; }
        }
        public struct ShapeModule
        {
            readonly ShapeData d; internal ShapeModule(ShapeData d) => this.d = d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public float radius { get => d.radius; set => d.radius = value; }
            public float angle { get => d.angle; set => d.angle = value; }
            public Vector3 scale { get => d.scale; set => d.scale = value; }
        }
        public struct SizeOverLifetimeModule
        {
            readonly SizeData d; internal SizeOverLifetimeModule(SizeData d) => this.d = d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve size { get => d.size; set => d.size = value; }
        }
        public struct MinMaxCurve
        {
            public MinMaxCurve(float c) { constant = c; constantMin = constantMax = c; mode = ParticleSystemCurveMode.Constant; }
            public MinMaxCurve(float min, float max) { constant = max; constantMin = min; constantMax = max; mode = ParticleSystemCurveMode.TwoConstants; }
            public float constant, constantMin, constantMax;
            public ParticleSystemCurveMode mode;
            public static implicit operator MinMaxCurve(float c) => new MinMaxCurve(c);
        }
        public struct MinMaxGradient
        {
            public MinMaxGradient(Color c) { color = c; gradient = null; mode = ParticleSystemGradientMode.Color; colorMin = colorMax = c; }
            public MinMaxGradient(Gradient g) { gradient = g; color = Color.white; mode = ParticleSystemGradientMode.Gradient; colorMin = colorMax = Color.white; }
            public Color color, colorMin, colorMax;
            public Gradient gradient;
            public ParticleSystemGradientMode mode;
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
        }
    }

    public class ParticleSystemRenderer : Renderer { }

    // — audio —

    /// <summary>A sound's length and name; no samples are held.</summary>
    public class AudioClip : Object
    {
        public float length { get; set; } = 1f;
        public int frequency => 44100;
        public int samples => (int)(length * frequency);
        public int channels => 1;
        /// <summary>No samples are held: the data reads as silence.</summary>
        public bool GetData(float[] data, int offsetSamples) { Array.Clear(data); return true; }
        public static AudioClip Create(string name, float length) => new AudioClip { name = name, length = length };
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }

    public static class AudioSettings
    {
        /// <summary>
        /// Unity takes this from the audio hardware clock; here it is the unscaled game time.
        /// </summary>
        public static double dspTime => Time.unscaledTime;
    }

    /// <summary>Plays nothing aloud: it keeps its clip, time and loop, and stops when a clip's length has passed.</summary>
    public class AudioSource : Behaviour
    {
        double playedAt, endAt = double.MaxValue;
        bool on;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; }
        public bool mute { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public int priority { get; set; } = 128;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        /// <summary>
        /// Unity advances time while a clip plays; this stub only changes it when it is set or on
        /// Stop.
        /// </summary>
        public float time { get; set; }
        public int timeSamples { get => clip == null ? 0 : (int)(time * clip.frequency); set => time = clip == null ? 0 : (float)value / clip.frequency; }
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public bool bypassReverbZones { get; set; }
        readonly Dictionary<AudioSourceCurveType, AnimationCurve> curves = new();
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => curves[type] = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => curves.TryGetValue(type, out var c) ? c : new AnimationCurve();
        public bool isPlaying => on && (loop || clip == null || AudioSettings.dspTime - playedAt < (clip.length - time) / Math.Max(0.01f, Math.Abs(pitch))) && AudioSettings.dspTime < endAt;
        public void Play() { on = clip != null; playedAt = AudioSettings.dspTime; endAt = double.MaxValue; }
        /// <summary>
        /// The delay and scheduled start are ignored: playback begins at once, unlike Unity.
        /// </summary>
        public void PlayDelayed(float d) => Play();
        public void PlayScheduled(double at) => Play();
        public void Stop() { on = false; time = 0; }
        public void Pause() => on = false;
        public void UnPause() => on = clip != null;
        /// <summary>
        /// One-shots make no sound and leave isPlaying unchanged.
        /// </summary>
        public void PlayOneShot(AudioClip c) { }
        public void PlayOneShot(AudioClip c, float volumeScale) { }
        public void SetScheduledEndTime(double at) => endAt = at;
    }

    // — physics —

    public enum RigidbodyType2D { Dynamic, Kinematic, Static }
    [Flags] public enum RigidbodyConstraints2D { None = 0, FreezePositionX = 1, FreezePositionY = 2, FreezeRotation = 4, FreezePosition = 3, FreezeAll = 7 }

    public struct LayerMask
    {
        static readonly List<string> names = new() { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Terrain", "Player", "TransitionGates", "Enemies", "Projectiles", "Hero Detector", "Terrain Detector", "Enemy Detector", "Tinker", "Attack", "Particle", "Interactive Object", "Hero Box", "Grass", "Enemy Attack", "Damage All", "Bouncer", "Soft Terrain", "Corpse", "uGUI", "Hero Only", "ActiveRegion", "Map Pin", "Orbit Shield" };
        public int value;
        public static int NameToLayer(string name) => names.IndexOf(name);
        public static string LayerToName(int layer) => layer >= 0 && layer < names.Count ? names[layer] : "";
        public static int GetMask(params string[] layers) { int m = 0; foreach (string l in layers) { int i = NameToLayer(l); if (i >= 0) m |= 1 << i; } return m; }
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
    }

    public class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        /// <summary>
        /// Tests against the bounding box, so circles and polygons answer by their box rather than
        /// their true shape as in Unity.
        /// </summary>
        public bool OverlapPoint(Vector2 p) { Bounds b = bounds; return p.x >= b.min.x && p.x <= b.max.x && p.y >= b.min.y && p.y <= b.max.y; }
        public bool IsTouching(Collider2D other) { Bounds a = bounds, b = other.bounds; return a.min.x <= b.max.x && b.min.x <= a.max.x && a.min.y <= b.max.y && b.min.y <= a.max.y; }
        protected Vector3 Centre => transform.TransformPoint(offset);
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        public override Bounds bounds { get { Vector3 s = transform.lossyScale; return new Bounds(Centre, new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y))); } }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;
        public override Bounds bounds { get { float r = radius * Math.Abs(transform.lossyScale.x); return new Bounds(Centre, new Vector3(r * 2, r * 2)); } }
    }

    public class PolygonCollider2D : Collider2D
    {
        public Vector2[] points { get; set; } = new Vector2[0];
        public int pathCount => 1;
        /// <summary>
        /// Only one path is kept; the index is ignored.
        /// </summary>
        public Vector2[] GetPath(int i) => points;
        public void SetPath(int i, Vector2[] p) => points = p;
        public override Bounds bounds
        {
            get
            {
                if (points.Length == 0) return new Bounds(Centre, Vector3.zero);
                Bounds b = new Bounds(transform.TransformPoint(points[0] + offset), Vector3.zero);
                foreach (Vector2 p in points) b.Encapsulate(transform.TransformPoint(p + offset));
                return b;
            }
        }
    }

    public class Rigidbody2D : Component
    {
        public Vector2 linearVelocity { get; set; }
        public Vector2 velocity { get => linearVelocity; set => linearVelocity = value; }
        public float linearVelocityX { get => linearVelocity.x; set => linearVelocity = new Vector2(value, linearVelocity.y); }
        public float linearVelocityY { get => linearVelocity.y; set => linearVelocity = new Vector2(linearVelocity.x, value); }
        public float gravityScale { get; set; } = 1f;
        public float angularVelocity { get; set; }
        public RigidbodyType2D bodyType { get; set; }
        public bool isKinematic { get => bodyType == RigidbodyType2D.Kinematic; set => bodyType = value ? RigidbodyType2D.Kinematic : RigidbodyType2D.Dynamic; }
        public bool simulated { get; set; } = true;
        public bool useFullKinematicContacts { get; set; }
        public RigidbodyConstraints2D constraints { get; set; }
        public Vector2 position { get => transform.position; set => transform.position = new Vector3(value.x, value.y, transform.position.z); }
        /// <summary>
        /// Moves the transform at once; Unity moves the body during the next physics step.
        /// </summary>
        public void MovePosition(Vector2 p) => position = p;
        /// <summary>
        /// Mass is not taken into account, so the force acts as on a body of mass 1 over one fixed
        /// step.
        /// </summary>
        public void AddForce(Vector2 f) => linearVelocity += f * Time.fixedDeltaTime;
        public void Sleep() { }
        public void WakeUp() { }
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
        public Vector2 point { get; internal set; }
        public Vector2 normal { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
        public static implicit operator bool(RaycastHit2D h) => h.collider != null;
    }

    /// <summary>Axis-aligned boxes only: rays hit the boxes of the layers asked for, and dynamic bodies fall under gravity, stand on Terrain and stop at its sides.</summary>
    public static class Physics2D
    {
        public static Vector2 gravity { get; set; } = new Vector2(0, -9.81f);

        static IEnumerable<Collider2D> Solid(int mask) =>
            Engine.SceneObjects().Where(g => g.activeInHierarchy && (mask & (1 << g.layer)) != 0).SelectMany(g => g.GetComponents<Collider2D>()).Where(c => c.enabled);

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = -5)
        {
            Vector2 d = direction.normalized;
            RaycastHit2D best = default;
            float bestT = distance;
            foreach (Collider2D c in Solid(layerMask))
            {
                Bounds b = c.bounds;
                float tMin = 0f, tMax = bestT;
                for (int axis = 0; axis < 2; axis++)
                {
                    float o = origin[axis], v = d[axis], lo = b.min[axis], hi = b.max[axis];
                    if (Math.Abs(v) < 1e-8f) { if (o < lo || o > hi) { tMin = float.MaxValue; break; } continue; }
                    float t1 = (lo - o) / v, t2 = (hi - o) / v;
                    tMin = Math.Max(tMin, Math.Min(t1, t2)); tMax = Math.Min(tMax, Math.Max(t1, t2));
                }
                if (tMin <= tMax && tMin <= bestT)
                {
                    bestT = tMin;
                    // The normal is the reverse of the ray direction rather than the surface
                    // normal Unity reports.
                    best = new RaycastHit2D { collider = c, point = origin + d * tMin, distance = tMin, normal = -d };
                }
            }
            return best;
        }

        public static Collider2D OverlapPoint(Vector2 p, int layerMask = -5) => Solid(layerMask).FirstOrDefault(c => c.OverlapPoint(p));

        /// <summary>
        /// Unlike Unity's contact solver, only Terrain colliders block, and only sideways or
        /// falling motion; bodies moving up pass through, and kinematic bodies just move by their
        /// velocity.
        /// </summary>
        internal static void Simulate(float dt)
        {
            int terrain = LayerMask.GetMask("Terrain");
            foreach (Rigidbody2D body in Engine.SceneObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<Rigidbody2D>()).ToList())
            {
                if (!body.simulated || body.bodyType == RigidbodyType2D.Static) continue;
                Vector2 v = body.linearVelocity;
                if (body.bodyType == RigidbodyType2D.Dynamic) v += gravity * body.gravityScale * dt;
                Vector3 p = body.transform.position;
                Vector3 next = p + (Vector3)(v * dt);
                Collider2D own = body.GetComponent<Collider2D>();
                bool solid = body.bodyType == RigidbodyType2D.Dynamic && own != null && !own.isTrigger;
                if (solid && v.x != 0)
                {
                    Bounds b = own.bounds;
                    float edge = (v.x > 0 ? b.max.x : b.min.x) - p.x, dir = Math.Sign(v.x);
                    RaycastHit2D wall = Raycast(new Vector2(p.x + edge - dir * 0.01f, b.center.y), new Vector2(dir, 0), Math.Abs(v.x) * dt + 0.01f, terrain);
                    if (wall.collider != null && wall.collider != own) { next.x = wall.point.x - edge; v.x = 0; }
                }
                if (solid && v.y < 0)
                {
                    float feet = own.bounds.min.y - p.y;
                    RaycastHit2D floor = Raycast(new Vector2(next.x, p.y + feet + 0.01f), Vector2.down, -v.y * dt + 0.01f, terrain);
                    if (floor.collider != null && floor.collider != own) { next.y = floor.point.y - feet; v.y = 0; }
                }
                if ((body.constraints & RigidbodyConstraints2D.FreezePositionX) != 0) { next.x = p.x; v.x = 0; }
                if ((body.constraints & RigidbodyConstraints2D.FreezePositionY) != 0) { next.y = p.y; v.y = 0; }
                body.transform.position = next;
                body.linearVelocity = v;
            }
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> floats = new();
        /// <summary>
        /// Unity returns null for a snapshot name it cannot find; this stub makes one for any name.
        /// </summary>
        public AudioMixerSnapshot FindSnapshot(string name) => new AudioMixerSnapshot { name = name };
        public AudioMixerGroup[] FindMatchingGroups(string path) => new[] { new AudioMixerGroup { name = path, audioMixer = this } };
        /// <summary>
        /// Unity returns false for a parameter that is not exposed; this stub stores any name and
        /// reports success.
        /// </summary>
        public bool SetFloat(string n, float v) { floats[n] = v; return true; }
        public bool GetFloat(string n, out float v) => floats.TryGetValue(n, out v);
        public void TransitionToSnapshots(AudioMixerSnapshot[] s, float[] w, float t) { }
    }
    public class AudioMixerGroup : Object { public AudioMixer audioMixer { get; set; } }
    public class AudioMixerSnapshot : Object { public void TransitionTo(float seconds) { } }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public class SortingGroup : Behaviour { public int sortingOrder { get; set; } public int sortingLayerID { get; set; } }
}

namespace Unity.Collections
{
    public struct NativeArray<T>
    {
        readonly T[] items;
        public NativeArray(T[] items) { this.items = items; }
        public void CopyTo(T[] array) => items.CopyTo(array, 0);
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>No GPU is there to read from: every request reports an error.</summary>
    public struct AsyncGPUReadbackRequest
    {
        public bool hasError => true;
        public Unity.Collections.NativeArray<T> GetData<T>(int layer = 0) => new(new T[0]);
    }
    public static class AsyncGPUReadback
    {
        /// <summary>
        /// The callback runs straight away inside Request; Unity invokes it on a later frame.
        /// </summary>
        public static void Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback) => callback(new AsyncGPUReadbackRequest());
    }
}
