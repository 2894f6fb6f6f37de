/*
 * Recolours the boss by swapping each of his stock sheet materials on his renderers for a copy
 * with desaturation switched on, then tinting every tracked renderer through a property block.
 * Choosing Stock puts the stock materials back. The static Bind must run before any instance
 * updates, since every other method reads its config entries. With PureVessel and BlackGlyph on,
 * each sheet texture is copied to the CPU once, and its glyph is found and inked, with a mip chain
 * built, off the main thread where possible. LateUpdate puts the finished sheet on the copy once
 * Finish has built it on the main thread; until then, or after any failure, the copy shows the
 * stock texture.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

namespace ThirdAcolyte.Boss;

// His look.
//
// Stock: as the game draws a Grand Reed.
// PureVessel: an homage to Hollow Knight's Pure Vessel: pale shell, dark body, and the symbol on
// his mask drawn in black on a copy of his sheet (the sheet itself is never edited).
internal sealed class Look : MonoBehaviour
{
    /// <summary>
    /// One block reused for every renderer, read and written back each frame.
    /// </summary>
    private MaterialPropertyBlock block;
    private Shader shader;
    /// <summary>
    /// Unscaled time after which the next renderer search runs.
    /// </summary>
    private float nextSearch;
    /// <summary>
    /// Until this unscaled time, renderers are searched every frame; OnDeath sets it two seconds
    /// ahead.
    /// </summary>
    private float watchUntil;

    /// <summary>
    /// Renderers recoloured each frame; destroyed ones compare equal to null and are skipped.
    /// </summary>
    private readonly List<Renderer> renderers = [];
    /// <summary>
    /// Only stock materials, never their copies, because AddStock maps a copy back to its stock
    /// first.
    /// </summary>
    private readonly HashSet<Material> stocks = [];
    /// <summary>
    /// Materials already logged as left alone, so each is logged once.
    /// </summary>
    private readonly HashSet<Material> told = [];

    private static ConfigEntry<LookChoice> choice;
    private static ConfigEntry<float> desaturation;
    private static ConfigEntry<float> lift;
    private static ConfigEntry<bool> blackGlyph;
    private static ConfigEntry<bool> dumpGlyph;
    private static ConfigEntry<bool> glyphMips;
    private static ConfigEntry<float> glyphMipBias;

    private static readonly int CanDesaturate = Shader.PropertyToID("_CanDesaturate");
    private static readonly int Desaturation = Shader.PropertyToID("_Desaturation");
    private static readonly int ColorId = Shader.PropertyToID("_Color");

    /// <summary>
    /// Static and filled in both directions, so the copies are shared by every instance, and a
    /// renderer already carrying a copy can be recognised and switched back.
    /// </summary>
    private static readonly Dictionary<Material, Material> vesselOf = [];
    private static readonly Dictionary<Material, Material> stockOf = [];

    /// <summary>
    /// Desaturation is kept in 0..1, Brightness in 0.5..2 and SmoothSheetBias in -2..1 by their
    /// acceptable ranges.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        choice = config.Bind("8. Look", "Look", LookChoice.PureVessel,
            "His colours. Stock = as the game draws a Grand Reed. PureVessel = pale shell, dark body (an homage to Hollow Knight's Pure Vessel, whose Focus is his super). Changes at once, also mid-fight. Ordinary Grand Reeds are never recoloured.");
        desaturation = config.Bind("8. Look", "Desaturation", 1f, new ConfigDescription(
            "PureVessel: how much colour is taken out (1 = none left: the glyph on his mask turns grey).",
            new AcceptableValueRange<float>(0f, 1f)));
        lift = config.Bind("8. Look", "Brightness", 1f, new ConfigDescription(
            "PureVessel: brightness multiplier on top (above about 1.15 the mask clips to flat white and the glyph vanishes).",
            new AcceptableValueRange<float>(0.5f, 2f)));
        blackGlyph = config.Bind("8. Look", "BlackGlyph", true,
            "PureVessel: the symbol on his mask drawn in black (Pure Vessel's mask is white with black marks).");
        dumpGlyph = config.Bind("9. Development", "DumpGlyphCoverage", false,
            "Write the glyph coverage found in game to BepInEx/ThirdAcolyte-glyph-coverage.png (to check it against tools/glyph_mask.py).");
        glyphMips = config.Bind("8. Look", "SmoothSheet", true,
            "PureVessel: his recoloured sheet is mipmapped and filtered trilinear, so the black glyph's thin line doesn't break up and crawl as he moves (the owner, M5f: \"still jagged, especially in motion\"). Off: sampled as the stock sheet is.");
        glyphMipBias = config.Bind("8. Look", "SmoothSheetBias", -0.5f, new ConfigDescription(
            "Mip bias for the smooth sheet: below 0 keeps his line work sharper (more like the stock sheet), above 0 softer.",
            new AcceptableValueRange<float>(-2f, 1f)));
    }

    private void Awake()
    {
        block = new MaterialPropertyBlock();
        var mesh = GetComponent<MeshRenderer>();
        var sprite = GetComponent<tk2dBaseSprite>();
        // every material of his sprite collection is one of his sheets
        if (sprite != null && sprite.Collection != null && sprite.Collection.materials != null)
        {
            foreach (var m in sprite.Collection.materials)
            {
                if (m != null) AddStock(m);
            }
        }
        if (mesh != null && mesh.sharedMaterial != null)
        {
            AddStock(mesh.sharedMaterial);
        }
        if (stocks.Count == 0)
        {
            ThirdAcolytePlugin.Log.LogWarning("look: his sheet was not found; he keeps his stock colours");
        }
        else
        {
            // His own renderer is tracked from the start; others carrying his sheets are found by
            // the search in LateUpdate.
            renderers.Add(mesh);
        }
        // at his death, keep searching his renderers every frame for two seconds
        var health = GetComponent<HealthManager>();
        if (health is not null)
        {
            // The lambda keeps this instance alive through the event.
            health.OnDeath += () => { watchUntil = Time.unscaledTime + 2f; };
        }
    }

    /// <summary>
    /// If m is already a copy, stockOf resolves it to its stock, so one stock gets one copy however
    /// many instances or renderers meet it.
    /// </summary>
    private void AddStock(Material m)
    {
        var stock = stockOf.TryGetValue(m, out var baseStock) ? baseStock : m;
        if (stocks.Add(stock))
        {
            ThirdAcolytePlugin.Log.LogInfo("look: his sheet " + stock.name + " (" +
                                           (stock.shader != null ? stock.shader.name : "?") + ", " +
                                           (stock.mainTexture != null ? stock.mainTexture.name : "no texture") + ") recoloured");
        }
        // The first stock's shader becomes the rule LateUpdate uses to accept materials found
        // later.
        if (shader is null)
        {
            shader = stock.shader;
        }

        // A copy made for an earlier instance is reused, not made again.
        if (vesselOf.ContainsKey(stock)) return;
        // his Pure Vessel copy of the stock material
        var v = new Material(stock) { name = stock.name + " (Pure Vessel)" };
        v.EnableKeyword("CAN_DESATURATE");
        vesselOf[stock] = v;
        stockOf[v] = stock;
    }

    private void LateUpdate()
    {
        if (stocks.Count == 0) return;
        // renderers carrying one of his sheets are picked up every half second (every frame while watching)
        var tick = Time.unscaledTime >= nextSearch || Time.unscaledTime < watchUntil;
        if (tick)
        {
            nextSearch = Time.unscaledTime + 0.5f;
            // Inactive children are included, so renderers are tracked before they are shown.
            foreach (var mr in GetComponentsInChildren<MeshRenderer>(true))
            {
                var m = mr.sharedMaterial;
                if (m == null) continue;
                // Renderers with either a stock or a copy are kept, so they can be switched in
                // both directions.
                if (!stocks.Contains(m) && !stockOf.ContainsKey(m)) continue;
                if (!renderers.Contains(mr)) renderers.Add(mr);
            }
        }

        var purify = choice.Value == LookChoice.PureVessel;
        var brightness = lift.Value;
        var inkGlyph = purify && blackGlyph.Value;
        // Runs in both looks; in Stock, inkGlyph is false and each copy gets its plain stock texture
        // back.
        foreach (var k in stocks)
        {
            var vessel = vesselOf[k];
            var src = k.mainTexture;
            if (src == null) continue;
            // Null until the inked sheet is ready, and for good if inking failed, so the stock
            // texture shows meanwhile.
            var ink = inkGlyph ? InkedSheet(src) : null;
            var tex = ink != null ? (Texture)ink : src;
            // Assigned only on change, so an unchanged texture is not written again every frame.
            if (vessel.mainTexture != tex) vessel.mainTexture = tex;
        }

        foreach (var mr in renderers)
        {
            if (mr == null) continue;
            var cur = mr.sharedMaterial;
            // a material found later on one of his renderers: taken in if it is on his shader or a
            // textured sprite shader, otherwise left as it is and logged once
            if (cur != null && purify && !stocks.Contains(cur) && !stockOf.ContainsKey(cur))
            {
                if (cur.shader == shader || (cur.mainTexture != null && cur.shader != null && cur.shader.name.StartsWith("Sprites")))
                    AddStock(cur);
                else if (told.Add(cur))
                    ThirdAcolytePlugin.Log.LogInfo("look: a drawing of his on another material left as it is: " + cur.name + " (" + (cur.shader != null ? cur.shader.name : "no shader") + ")");
            }
            // A material taken in just above is already in stocks, so it is swapped in this same
            // frame.
            if (cur != null && purify && stocks.Contains(cur)) mr.sharedMaterial = vesselOf[cur];
            else if (cur != null && !purify && stockOf.TryGetValue(cur, out var back)) mr.sharedMaterial = back;
            // Reading the block first keeps any values other code set on this renderer.
            mr.GetPropertyBlock(block);
            block.SetFloat(CanDesaturate, purify ? 1f : 0f);
            block.SetFloat(Desaturation, purify ? desaturation.Value : 0f);
            // Example: Brightness 1 gives (1, 1, 1.04); Brightness 0.8 gives (0.8, 0.8, 0.832),
            // blue scaled 4% over red and green.
            block.SetColor(ColorId, purify ? new Color(brightness, brightness, brightness * 1.04f, 1f) : Color.white);
            mr.SetPropertyBlock(block);
        }
    }

    // The glyph is inked on a copy of his sheet, never on the sheet itself. Per-texture cache:
    // the copy is read back, worked off the main thread where possible, and built once ready.
    private static readonly Dictionary<Texture, Inking> inkings = [];

    // the colour the glyph is inked in
    private static readonly Color32 Ink32 = new(10, 10, 15, 255);

    /// <summary>
    /// One job per source texture: Begin fills Px, Work fills Levels, Coverage, Total and Touched
    /// and sets Worked last, and Finish turns Levels into Sheet on the main thread.
    /// </summary>
    private sealed class Inking
    {
        public int W;
        public int H;
        public int Id;
        public Color32[] Px;
        public Color32[][] Levels;
        public byte[] Coverage;
        public float Total;
        public int Touched;
        /// <summary>
        /// Worked and Failed are volatile because a pool thread writes them while the main thread
        /// polls them each frame.
        /// </summary>
        public volatile bool Worked;
        public volatile bool Failed;
        public Texture2D Sheet;
        /// <summary>
        /// Started when the job is made, to log how long the sheet took.
        /// </summary>
        public Stopwatch Clock = Stopwatch.StartNew();
    }

    /// <summary>
    /// The first call for a texture starts its job and usually returns null; later calls poll it
    /// until Finish has made the sheet, which is then returned on every call.
    /// </summary>
    private static Texture2D InkedSheet(Texture source)
    {
        if (!inkings.TryGetValue(source, out var job))
        {
            job = new Inking { W = source.width, H = source.height, Id = source.GetInstanceID() };
            inkings[source] = job;
            Begin(source, job);
        }
        if (job.Sheet != null) return job.Sheet;
        // Failed after Worked leaves Sheet null, so the stock texture is used from then on without
        // a retry.
        if (job.Worked && !job.Failed) Finish(source, job);
        return job.Sheet;
    }

    private static void Begin(Texture source, Inking job)
    {
        try
        {
            // Blitting into a temporary render texture gives a copy that can be read whatever the
            // source's own read settings.
            var rt = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            Graphics.Blit(source, rt);
            // Without async readback the copy is read back and worked on the main thread, blocking
            // this frame.
            if (!SystemInfo.supportsAsyncGPUReadback)
            {
                var previous = RenderTexture.active;
                RenderTexture.active = rt;
                var read = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false, false);
                read.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0, false);
                // The previously active render texture is restored before the temporary one is
                // released.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(rt);
                job.Px = read.GetPixels32();
                Destroy(read);
                Work(job);
                return;
            }
            // The callback releases the render texture on every path, then copies the data out of
            // the request and hands the heavy work to the thread pool.
            AsyncGPUReadback.Request(rt, 0, TextureFormat.RGBA32, req =>
            {
                RenderTexture.ReleaseTemporary(rt);
                if (req.hasError)
                {
                    job.Worked = job.Failed = true;
                    ThirdAcolytePlugin.Log.LogWarning("look: his sheet could not be read back; the glyph stays grey");
                    return;
                }
                // W*H entries: one Color32 per pixel of level 0 in RGBA32.
                var px = new Color32[job.W * job.H];
                req.GetData<Color32>(0).CopyTo(px);
                job.Px = px;
                ThreadPool.QueueUserWorkItem(_ => Work(job));
            });
        }
        catch (Exception e)
        {
            job.Worked = job.Failed = true;
            ThirdAcolytePlugin.Log.LogWarning("look: his sheet could not be copied (" + e.Message + "); the glyph stays grey");
        }
    }

    /// <summary>
    /// Runs on a pool thread or, without async readback, on the main thread; only touches the job's
    /// arrays plus the config values it reads.
    /// </summary>
    private static void Work(Inking job)
    {
        try
        {
            var px = job.Px;
            var w = job.W;
            var h = job.H;
            // Called before the inking loop below, which then overwrites the same array in place.
            SheetAlpha.Set(job.Id, px, w, h);
            var cov = GlyphCoverage(px, w, h, out var total);
            var touched = 0;
            for (var i = 0; i < px.Length; i++)
            {
                var k = cov[i];
                if (k == 0) continue;
                var p = px[i];
                // Example: coverage 255 gives t = 1 and the pixel becomes Ink32; coverage 128
                // moves it about halfway; alpha is left unchanged.
                var t = k / 255f;
                px[i] = new Color32((byte)(p.r + (Ink32.r - p.r) * t), (byte)(p.g + (Ink32.g - p.g) * t),
                    (byte)(p.b + (Ink32.b - p.b) * t), p.a);
                touched++;
            }
            // Level 0 is the inked sheet itself; with SmoothSheet off it is the only level.
            var levels = new List<Color32[]> { px };
            if (glyphMips.Value)
            {
                // box-filtered mip chain down to 1x1
                int lw = w, lh = h;
                var prev = px;
                // Example: 2048x1024 halves to 1024x512 and on to 2x1 and 1x1, 12 levels in all.
                while (lw > 1 || lh > 1)
                {
                    var nw = Math.Max(1, lw / 2);
                    var nh = Math.Max(1, lh / 2);
                    var next = new Color32[nw * nh];
                    for (var y = 0; y < nh; y++)
                    {
                        // The Min clamps repeat the last row or column when a side is already 1,
                        // as in 1x2 going to 1x1.
                        var y0 = Math.Min(lh - 1, y * 2);
                        var y1 = Math.Min(lh - 1, y * 2 + 1);
                        for (var x = 0; x < nw; x++)
                        {
                            var x0 = Math.Min(lw - 1, x * 2);
                            var x1 = Math.Min(lw - 1, x * 2 + 1);
                            var a = prev[y0 * lw + x0];
                            var b = prev[y0 * lw + x1];
                            var c = prev[y1 * lw + x0];
                            var d = prev[y1 * lw + x1];
                            // Adding 2 before dividing by 4 rounds the average to the nearest
                            // value.
                            next[y * nw + x] = new Color32((byte)((a.r + b.r + c.r + d.r + 2) / 4),
                                (byte)((a.g + b.g + c.g + d.g + 2) / 4),
                                (byte)((a.b + b.b + c.b + d.b + 2) / 4),
                                (byte)((a.a + b.a + c.a + d.a + 2) / 4));
                        }
                    }
                    levels.Add(next);
                    prev = next;
                    lw = nw;
                    lh = nh;
                }
            }
            // Results are stored before Worked is set below, so the main thread sees them
            // complete.
            job.Levels = levels.ToArray();
            job.Coverage = dumpGlyph.Value ? cov : null;
            job.Total = total;
            job.Touched = touched;
        }
        catch (Exception e)
        {
            job.Failed = true;
            ThirdAcolytePlugin.Log.LogWarning("look: his sheet could not be inked (" + e.Message + "); the glyph stays grey");
        }
        // Set even after a failure so InkedSheet stops waiting; Failed is set first and so is
        // already visible when Worked is.
        job.Worked = true;
    }

    /// <summary>
    /// Must run on the main thread, as it creates textures; it runs once per job, since afterwards
    /// Sheet is set or Failed is true.
    /// </summary>
    private static void Finish(Texture source, Inking job)
    {
        Texture2D dump = null;
        try
        {
            // More than one level exists only when Work built the mip chain.
            var mips = job.Levels.Length > 1;
            var sheet = new Texture2D(job.W, job.H, TextureFormat.RGBA32, mips, false)
            {
                name = source.name + " (Third Acolyte, glyph inked)"
            };
            sheet.filterMode = mips ? FilterMode.Trilinear : source.filterMode;
            sheet.wrapMode = source.wrapMode;
            sheet.anisoLevel = source.anisoLevel;
            sheet.mipMapBias = mips ? glyphMipBias.Value : 0f;
            // The halving chain down to 1x1 gives the same count as the texture's own mip levels,
            // so every built level is uploaded.
            for (var level = 0; level < job.Levels.Length && level < sheet.mipmapCount; level++)
            {
                sheet.SetPixelData(job.Levels[level], level);
            }
            // No mipmaps are generated, which keeps the levels uploaded above; the CPU copy is
            // released and the sheet becomes unreadable.
            sheet.Apply(false, true);
            job.Sheet = sheet;
            if (job.Coverage != null)
            {
                dump = DumpCoverage(job.Coverage, job.W, job.H);
            }
            ThirdAcolytePlugin.Log.LogInfo($"look: the glyph found and inked in his own copy of his sheet {job.W}x{job.H} (coverage {job.Total:0} px, {job.Touched} pixels touched, ready {job.Clock.ElapsedMilliseconds} ms after he appeared, worked off the main thread)");
        }
        catch (Exception e)
        {
            job.Failed = true;
            ThirdAcolytePlugin.Log.LogWarning("look: his inked sheet could not be made (" + e.Message + "); the glyph stays grey");
        }
        finally
        {
            // The big arrays are dropped whether or not the sheet was made; the dump texture is
            // only needed for its PNG.
            job.Px = null;
            job.Levels = null;
            job.Coverage = null;
            if (dump != null) Destroy(dump);
        }
    }

    /// <summary>
    /// With lo above hi the ramp falls: Ramp(63, 66, 60) = 0.5, and any hue of 60 or less gives 1.
    /// </summary>
    private static float Ramp(float x, float lo, float hi) => Mathf.Clamp01((x - lo) / (hi - lo));

    // The glyph's coverage, measured on the pixels: gold-hued pixels within six pixels of a pale,
    // unsaturated, opaque one, weighted by saturation, hue, brightness and alpha, then softened.
    private static byte[] GlyphCoverage(Color32[] px, int w, int h, out float total)
    {
        var n = w * h;
        var ink = new bool[n];
        var cov = new byte[n];
        // 1 << 18 is 262144 entries reserved up front.
        var active = new List<int>(1 << 18);
        var weights = new List<float>(1 << 18);
        for (var i = 0; i < n; i++)
        {
            var c = px[i];
            // Pixels with alpha below 26 of 255 count neither as pale nor as candidates.
            if (c.a < 26) continue;
            var r = c.r / 255f;
            var g = c.g / 255f;
            var b = c.b / 255f;
            var a = c.a / 255f;
            var mx = Mathf.Max(r, Mathf.Max(g, b));
            var mn = Mathf.Min(r, Mathf.Min(g, b));
            var sat = (mx - mn) / (mx + 1e-6f);
            // The ink array marks pale pixels, the ones a candidate must be near, not the inked
            // ones.
            if (mx > 0.4f && sat < 0.18f && a > 0.5f) ink[i] = true;
            if (sat <= 0.1f || mx <= 0.3f) continue;
            var df = mx - mn + 1e-6f;
            // Standard hue in degrees; the red branch is wrapped into 0..360 since (g - b) can be
            // negative.
            var hue = mx == r ? (60f * ((g - b) / df) % 360f + 360f) % 360f : mx == g ? 60f * ((b - r) / df) + 120f : 60f * ((r - g) / df) + 240f;
            // Example: saturation 0.3, hue 45 and brightness 0.6 give 0.5 * 1 * 1 * 1 = 0.5.
            var weight = Ramp(sat, 0.1f, 0.5f) * Ramp(hue, 26f, 32f) * Ramp(hue, 66f, 60f) * Ramp(mx, 0.3f, 0.45f);
            // Candidates whose weight times alpha is 0.1 or less are dropped here.
            if (weight * a <= 0.1f) continue;
            active.Add(i);
            weights.Add(weight * a);
        }

        total = 0f;
        for (var k = 0; k < active.Count; k++)
        {
            int i = active[k];
            int x = i % w, y = i / w;
            var near = false;
            // Searches a window of up to 13x13 clamped to the sheet, stopping at the first pale
            // pixel found.
            for (var yy = Mathf.Max(0, y - 6); yy <= Mathf.Min(h - 1, y + 6) && !near; yy++)
            {
                var row = yy * w;
                for (var xx = Mathf.Max(0, x - 6); xx <= Mathf.Min(w - 1, x + 6); xx++)
                {
                    if (!ink[row + xx]) continue;
                    near = true;
                    break;
                }
            }
            if (!near) continue;
            // Example: 0.5 or more maps to 255; 0.25 gives (0.25 - 0.06) / 0.44 = 0.43, stored as
            // 110.
            var v = Ramp(weights[k], 0.06f, 0.5f);
            cov[i] = (byte)(v * 255f + 0.5f);
            // The total is summed before softening, so it counts the raw coverage.
            total += v;
        }
        Soften(cov, w, h);
        return cov;
    }

    // A 1-2-1 blur along the rows, then along the columns, skipping empty lines.
    private static void Soften(byte[] cov, int w, int h)
    {
        // One buffer sized for the longer side serves both the row pass and the column pass.
        var tmp = new int[Mathf.Max(w, h)];
        var any = new bool[h];
        for (var y = 0; y < h; y++)
        {
            var row = y * w;
            // An all-zero row stays zero under the blur, so it can be skipped.
            for (var x = 0; x < w; x++) if (cov[row + x] != 0) { any[y] = true; break; }
        }
        for (var y = 0; y < h; y++)
        {
            if (!any[y]) continue;
            var row = y * w;
            for (var x = 0; x < w; x++) tmp[x] = cov[row + x];
            for (var x = 0; x < w; x++)
            {
                int l = tmp[Mathf.Max(0, x - 1)], m = tmp[x], r = tmp[Mathf.Min(w - 1, x + 1)];
                // Edges repeat the end sample; example: 0, 255, 0 becomes 64, 128, 64.
                cov[row + x] = (byte)((l + 2 * m + r + 2) / 4);
            }
        }
        for (var x = 0; x < w; x++)
        {
            var anyInColumn = false;
            // Checked after the row pass, as that pass may have spread coverage into this column.
            for (var y = 0; y < h; y++) { tmp[y] = cov[y * w + x]; anyInColumn |= tmp[y] != 0; }
            if (!anyInColumn) continue;
            for (var y = 0; y < h; y++)
            {
                int l = tmp[Mathf.Max(0, y - 1)], m = tmp[y], r = tmp[Mathf.Min(h - 1, y + 1)];
                cov[y * w + x] = (byte)((l + 2 * m + r + 2) / 4);
            }
        }
    }

    // the dump writer
    private static Texture2D DumpCoverage(byte[] cov, int w, int h)
    {
        // R8 stores one byte per pixel, so the coverage array fits it as it is; Finish destroys
        // the returned texture.
        var dump = new Texture2D(w, h, TextureFormat.R8, false);
        dump.SetPixelData(cov, 0);
        dump.Apply(false);
        var path = Path.Combine(BepInEx.Paths.BepInExRootPath, "ThirdAcolyte-glyph-coverage.png");
        File.WriteAllBytes(path, dump.EncodeToPNG());
        ThirdAcolytePlugin.Log.LogInfo("look: glyph coverage written to " + path);
        return dump;
    }
}
