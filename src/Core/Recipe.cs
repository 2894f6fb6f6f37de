/*
 * Loads flourish recipes as JSON objects into a book keyed by name. Those embedded in the assembly
 * are read first, then loose *.json files from the plugin's recipes folder, so a loose file with
 * the same name replaces a built-in. If live recipes are enabled, the folder is also watched so
 * that Tick can reread everything on the main thread. Play attaches a new Player, and Begin parses
 * every layer's timing, offset, scale, spin, tint and keys once and works out when the run ends.
 * Each frame Update makes the layers whose start has come, then moves, fades, grows and recolours
 * them until their end, and LateUpdate takes ghost copies of what is drawn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using ThirdAcolyte.World;
using UnityEngine;

namespace ThirdAcolyte.Core
{
    /// <summary>
    /// A description of a flourish, written down rather than written into code. A recipe
    /// is JSON: a list of layers, each starting at its own time — a clip from a sprite
    /// library, a prefab, a glow, an outline, a sprite, a silhouette, particles, a sound
    /// or a camera shake — recoloured, moved, faded and grown by keys.
    /// </summary>
    internal static class Recipe
    {
        /// <summary>
        /// Recipes keyed by their "name" field or, lacking one, by their resource or file name; a
        /// name holds one recipe, and a later read under the same name replaces the earlier one.
        /// </summary>
        private static readonly Dictionary<string, JObject> book = new Dictionary<string, JObject>();
        /// <summary>
        /// Stays null unless live recipes are enabled and the watcher was built; while it is null,
        /// Tick returns at once, so the F10 reread does nothing either.
        /// </summary>
        private static FileSystemWatcher watch;
        /// <summary>
        /// Volatile because watcher events raise it on a thread-pool thread, while Tick reads and
        /// clears it on the main thread.
        /// </summary>
        private static volatile bool dirty;
        /// <summary>
        /// Empty until Load sets it; Read only looks for loose files once this names an existing
        /// folder.
        /// </summary>
        private static string dir = "";

        // The recipes that ship inside the DLL, so a fresh install needs no loose files.
        private const string Embedded = "ThirdAcolyte.recipes.";

        /// <summary>
        /// Must run before Tick or Play. It reads all recipes first, because the art requests below
        /// walk the book that Read fills, and only then may it start the watcher.
        /// </summary>
        public static void Load(string pluginDir)
        {
            dir = Path.Combine(pluginDir, "recipes");
            // Routes Spray's logging into the plugin's info log before any recipe can build
            // particles.
            Spray.Log = s => ThirdAcolytePlugin.Log.LogInfo(s);
            Read();

            // Library and prefab references are asked for up front so the art is loaded
            // by the time a recipe first plays.
            foreach (var r in book.Values)
                foreach (var L in (r["layers"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    // Only clip layers that name a library are requested here; a clip layer
                    // without one is later looked up in Make under an empty library name.
                    if (((string)L["kind"] ?? "clip") == "clip" && L["library"] != null)
                        Library.Ask((string)L["library"]);

                    // A prefab layer without a bundle is not requested; Make then falls back to
                    // finding it by name in Pool.
                    if ((string)L["kind"] == "prefab" && L["bundle"] != null)
                        Borrow.Ask<GameObject>((string)L["name"], (string)L["bundle"]);
                }

            // The art requests above happen only at Load, so layers that appear in recipes reread
            // later by Tick are not requested up front.
            if (!Settings.LiveRecipes.Value) return;
            try
            {
                // Creates the folder so that the watcher has something to watch on a fresh
                // install; FileSystemWatcher throws for a directory that does not exist.
                Directory.CreateDirectory(dir);
                watch = new FileSystemWatcher(dir, "*.json")
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                    EnableRaisingEvents = true
                };
                // Deletions are not subscribed to, so removing a file alone triggers no reread;
                // the recipe stays loaded until another change or F10.
                watch.Changed += (_, _) => dirty = true;
                watch.Created += (_, _) => dirty = true;
                watch.Renamed += (_, _) => dirty = true;
            }
            catch (Exception e)
            {
                // On failure the watcher stays null, which leaves Tick and the F10 backstop inert
                // for the rest of the session.
                ThirdAcolytePlugin.Log.LogWarning("recipe: not watching " + dir + " (" + e.Message + ")");
            }
        }

        /// <summary>
        /// Rebuilds the book from scratch each time. Built-ins go in before loose files, so a loose
        /// file can replace a built-in by name. A resource or file that fails to parse is logged
        /// and skipped, and the rest still load.
        /// </summary>
        private static void Read()
        {
            book.Clear();
            int builtIn = 0, added = 0;
            var asm = typeof(Recipe).Assembly;
            foreach (var name in asm.GetManifestResourceNames())
            {
                // Ordinal prefix and suffix checks keep only recipe resources and ignore anything
                // else embedded in the assembly.
                if (!name.StartsWith(Embedded, StringComparison.Ordinal)
                    || !name.EndsWith(".json", StringComparison.Ordinal)) continue;
                try
                {
                    using var s = asm.GetManifestResourceStream(name);
                    if (s == null) continue;
                    using var rd = new StreamReader(s);
                    // The fallback name is the resource name with the prefix and the ".json"
                    // suffix cut off; for example, "ThirdAcolyte.recipes.burst.json" gives
                    // "burst".
                    Add(JObject.Parse(rd.ReadToEnd()),
                        name.Substring(Embedded.Length, name.Length - Embedded.Length - ".json".Length));
                    // Counted only after Add succeeds, so unreadable resources are not included in
                    // the logged total.
                    builtIn++;
                }
                catch (Exception e)
                {
                    ThirdAcolytePlugin.Log.LogWarning($"recipe: built-in {name} unreadable: {e.Message}");
                }
            }
            // Without the folder, only the built-ins are loaded.
            if (Directory.Exists(dir))
                foreach (var file in Directory.GetFiles(dir, "*.json"))
                    try
                    {
                        Add(JObject.Parse(File.ReadAllText(file)), Path.GetFileNameWithoutExtension(file));
                        added++;
                    }
                    catch (Exception e)
                    {
                        ThirdAcolytePlugin.Log.LogWarning($"recipe: {Path.GetFileName(file)} unreadable: {e.Message}");
                    }
            // The counts are of sources read, so two sources sharing one name add two to the
            // counts but only one to book.Count.
            ThirdAcolytePlugin.Log.LogInfo(
                $"recipe: {book.Count} recipe(s): {builtIn} built in{(added > 0 ? $", {added} from {dir}" : "")}");
        }

        /// <summary>
        /// A "name" field inside the JSON wins over the file or resource name; a duplicate name
        /// overwrites silently.
        /// </summary>
        private static void Add(JObject r, string fallbackName) =>
            book[(string)r["name"] ?? fallbackName] = r;

        /// The watcher sets the flag from another thread; the recipes are reread here,
        /// on the main thread.
        public static void Tick()
        {
            // Without a watcher there is nothing to reread, and F10 is not checked either.
            if (watch == null) return;
            // Backstop for a change that slips past the watcher: F10 rereads them.
            if (UnityEngine.Input.GetKeyDown(KeyCode.F10)) dirty = true;
            if (!dirty) return;
            // The flag is cleared before rereading, so a change that arrives during Read raises it
            // again and is picked up on a later Tick.
            dirty = false;
            Read();
        }

        public static bool Has(string name) => book.ContainsKey(name);

        /// A recipe by name, as the loaded JSON.
        public static JObject Get(string name) => book.TryGetValue(name, out var r) ? r : null;
        /// One layer of a recipe by its id.
        public static JObject Spec(string name, string id) =>
            book.TryGetValue(name, out var r)
                ? (r["layers"] as JArray ?? new JArray()).OfType<JObject>().FirstOrDefault(l => (string)l["id"] == id)
                : null;

        /// <summary>Start a named recipe on the rider. Null when it is unknown.</summary>
        public static Player Play(string name, Transform anchor, bool facingRight)
        {
            // An unknown name is logged and returns null, and no Player object is created.
            if (!book.TryGetValue(name, out var r))
            {
                ThirdAcolytePlugin.Log.LogWarning("recipe: no recipe " + name);
                return null;
            }
            // The Player's object is not parented to the anchor; it follows the rider by reading
            // the anchor's position every frame, and its layer objects are not made its children
            // either.
            var p = new GameObject("Recipe " + name).AddComponent<Player>();
            p.Begin(r, anchor, facingRight);
            return p;
        }

        /// <summary>
        /// A very high execution order runs this Update and LateUpdate after scripts with lower
        /// orders, so the positions set here come after those scripts have moved the rider that
        /// frame.
        /// </summary>
        [DefaultExecutionOrder(32000)]
        internal sealed class Player : MonoBehaviour
        {
            /// <summary>
            /// Per-layer runtime state built once in Begin. T is the start time and Until is the
            /// end time, where 999 stands for no set end. Fixed is the rider's position when the
            /// layer started, and Point, when set, overrides both following and Fixed.
            /// </summary>
            private sealed class Layer
            {
                public JObject Spec;
                public float T;
                public float Until;
                public GameObject Go;
                public tk2dBaseSprite Sprite;
                public SpriteRenderer Glow;
                public Vector2 At;
                public Vector2 Scale = Vector2.one;
                public Vector2 Vel;
                public float Rot;
                public float Spin;
                public JArray Keys;
                public Color Tint = Color.white;
                public float Flash = 1f;
                public bool Follow;
                /// <summary>
                /// Set once when the layer is made, or by Release, so Make runs at most once per
                /// layer.
                /// </summary>
                public bool Started;
                public bool Live;
                public Vector3 Fixed;
                public Mesh Mesh;
                public MeshRenderer Drawn;
                public MaterialPropertyBlock Block;
                public Spray Spray;
                public FormGlow Form;
                public LiveMesh Copier;
                public string FollowId;
                public Color? Whiten;
                public JObject Echo;
                public float EchoAt = -1f;
                public Vector3? Point;
            }

            /// <summary>
            /// Property IDs are looked up once and reused for whitened layers, silhouettes and
            /// echoes.
            /// </summary>
            private static readonly int FlashAmount = Shader.PropertyToID("_FlashAmount");
            private static readonly int FlashColor = Shader.PropertyToID("_FlashColor");

            /// <summary>
            /// Move one layer mid-play, by its id in the recipe. A layer normally stays
            /// where the rider was when it turned on; a placed layer holds the given
            /// world position instead, without touching its timing or the rest.
            /// </summary>
            public void Place(string id, Vector3 world)
            {
                // Every layer with a matching id gets the point, and an id that matches none
                // changes nothing. It can be set before a layer starts and takes effect once that
                // layer has an object, but a layer that follows another layer's id still has its
                // position overwritten afterwards.
                foreach (var L in layers)
                    if ((string)L.Spec["id"] == id) L.Point = world;
            }

            private readonly List<Layer> layers = new List<Layer>();
            private Transform anchor;
            /// <summary>
            /// t is seconds since Begin, end is when the run destroys itself, and face is +1 for
            /// right and -1 for left, used to mirror x offsets, rotation and scale.
            /// </summary>
            private float t, end, face;
            /// <summary>
            /// The anchor's own renderer, which may be null; without it, sorting against the body
            /// is skipped everywhere.
            /// </summary>
            private Renderer body;
            private bool released;

            /// <summary>
            /// Called once, straight after the component is added and before its first Update. It
            /// only parses; no art is made here, because each layer waits for its start time in
            /// Update.
            /// </summary>
            public void Begin(JObject r, Transform at, bool right)
            {
                anchor = at;
                face = right ? 1f : -1f;
                body = at.GetComponent<Renderer>();

                foreach (var spec in (r["layers"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    // A layer with no "t" starts at 0, and one with no "until" gets 999, which
                    // later means it has no set end.
                    var L = new Layer
                    {
                        Spec = spec, T = (float?)spec["t"] ?? 0f, Until = (float?)spec["until"] ?? 999f,
                        Keys = spec["keys"] as JArray,
                        Follow = spec["follow"] is { Type: JTokenType.String } ? false : (bool?)spec["follow"] ?? false,
                    };
                    // "follow" may be a boolean, which means track the rider, or a string, which
                    // names another layer's id to track; a string forces Follow to false and
                    // stores the id instead.
                    if (spec["follow"] is { Type: JTokenType.String }) L.FollowId = (string)spec["follow"];
                    // "whiten" needs at least three numbers, and "flash" is read here only
                    // alongside it; silhouettes read "flash" directly from the spec when tinting.
                    if (spec["whiten"] is JArray wh && wh.Count >= 3)
                    {
                        L.Whiten = new Color((float)wh[0], (float)wh[1], (float)wh[2]);
                        L.Flash = (float?)spec["flash"] ?? 1f;
                    }
                    if (spec["echo"] is JObject e) L.Echo = e;
                    if (spec["at"] is JArray a && a.Count >= 2) L.At = new Vector2((float)a[0], (float)a[1]);
                    if (spec["vel"] is JArray v && v.Count >= 2) L.Vel = new Vector2((float)v[0], (float)v[1]);
                    // Scale accepts [x], [x, y] or a bare number; for example, [2] gives (2, 2),
                    // [2, 0.5] gives (2, 0.5), and 1.5 gives (1.5, 1.5).
                    if (spec["scale"] is JArray s && s.Count >= 1)
                        L.Scale = new Vector2((float)s[0], s.Count > 1 ? (float)s[1] : (float)s[0]);
                    else if (spec["scale"] != null) L.Scale = Vector2.one * (float)spec["scale"];
                    L.Rot = (float?)spec["rot"] ?? 0f;
                    L.Spin = (float?)spec["spin"] ?? 0f;
                    // Tint takes three or four numbers, with alpha defaulting to 1 when only three
                    // are given.
                    if (spec["tint"] is JArray ti && ti.Count >= 3)
                        L.Tint = new Color((float)ti[0], (float)ti[1], (float)ti[2],
                            ti.Count > 3 ? (float)ti[3] : 1f);
                    layers.Add(L);
                }

                // The run lasts at least "seconds" and is stretched to cover every layer.
                end = (float?)r["seconds"] ?? 0f;
                foreach (var L in layers)
                {
                    // Only particle layers add their particle life, using the upper bound when
                    // life is a [min, max] pair and 0.8 when it is absent.
                    float life = (string)L.Spec["kind"] == "particles"
                        ? (L.Spec["life"] is JArray pl && pl.Count >= 2 ? (float)pl[1] : (float?)L.Spec["life"] ?? 0.8f)
                        : 0f;
                    // A layer with a set end counts until that end, and one without counts 1.5
                    // seconds past its start. For example, t 0.2, until 0.8 and life [0.3, 0.6]
                    // give 0.2 + 0.6 + 0.6 = 1.4, while t 0.5 with no until and no particles gives
                    // 2.0.
                    end = Mathf.Max(end, L.T + (L.Until < 900f ? L.Until - L.T : 1.5f) + life);
                }
            }

            /// <summary>
            /// Let go, without leaving art standing. Particles are only stopped from
            /// emitting and retired once the live ones have died; everything else is
            /// hidden at once.
            /// </summary>
            public void Release()
            {
                // Safe to call repeatedly; only the first call takes effect.
                if (released) return;
                released = true;
                float trailing = 0f;
                foreach (var L in layers)
                {
                    // Marking every layer started keeps Update from making late layers after the
                    // release.
                    L.Started = true; // a layer that never started has nothing to end
                    // Form glows fade to nothing here but are only destroyed in Stop.
                    L.Form?.Set(0f);
                    if (L.Spray != null)
                    {
                        L.Spray.Emitting = false;
                        // The run waits for the longest particle life; for example, lives of 0.8
                        // and [0.2, 1.2] give 1.2, so the run ends 1.25 seconds after the release.
                        trailing = Mathf.Max(trailing,
                            L.Spec["life"] is JArray pl && pl.Count >= 2 ? (float)pl[1] : (float?)L.Spec["life"] ?? 0.8f);
                    }
                    else if (L.Go != null)
                        L.Go.SetActive(false);
                }
                // This replaces the planned end, whether it was sooner or later than that.
                end = t + trailing + 0.05f;
            }

            /// <summary>
            /// Reached either from outside or from Update once t passes end. It tears down layer
            /// objects, form glows and ghost copies, then the Player itself.
            /// </summary>
            public void Stop()
            {
                foreach (var L in layers)
                    if (L.Go) Destroy(L.Go);
                foreach (var L in layers) L.Form?.Destroy();
                foreach (var e in echoes)
                {
                    if (e.Go) Destroy(e.Go);
                    Destroy(e.Mesh);
                }
                echoes.Clear();
                Destroy(gameObject);
            }

            /// <summary>
            /// Falls back to the Player's own transform once the anchor has been destroyed.
            /// </summary>
            private Vector3 Origin() => anchor ? anchor.position : transform.position;
            private readonly List<EchoCopy> echoes = new List<EchoCopy>();

            private void Update()
            {
                t += Time.deltaTime;
                foreach (var L in layers)
                {
                    // Once released, no layer is started, moved or faded any more; only ghost
                    // ageing and the end check still run below.
                    if (released) break;
                    if (!L.Started && t >= L.T)
                    {
                        L.Started = true;
                        Make(L);
                        // Captured after Make, so non-following layers stay at the rider's
                        // position from the frame they appeared.
                        L.Fixed = Origin(); // where the rider was when it began, for those told not to follow
                        // Passes the layer's id, or its kind when it has no id, together with its
                        // mirrored start position.
                        Marks.Show("recipe " + ((string)L.Spec["id"] ?? (string)L.Spec["kind"]), L.Fixed + new Vector3(L.At.x * face, L.At.y, 0));
                    }
                    // Form glows only fade: key alpha times tint alpha, dropping to zero once past
                    // the layer's end. They skip all positioning below.
                    if (L.Form != null)
                    {
                        float fa = 1f, fs = 1f;
                        if (L.Keys != null) Keyed(L.Keys, t - L.T, ref fa, ref fs);
                        L.Form.Set(t >= L.Until ? 0f : fa * L.Tint.a);
                        continue;
                    }
                    // Layers with no object are skipped, such as sounds, shakes or a layer whose
                    // Make failed.
                    if (L.Go == null) continue;

                    float age = t - L.T;
                    // Past its end, a particle layer only stops emitting and keeps its object so
                    // that live particles finish, while any other layer is hidden once.
                    if (t >= L.Until)
                    {
                        if (L.Spray != null) { L.Spray.Emitting = false; continue; }
                        if (L.Go.activeSelf) L.Go.SetActive(false);
                        continue;
                    }

                    // Fade and grow follow the same keys as movement.
                    float alpha = 1f, scale = 1f;
                    var off = Vector2.zero;
                    var axis = Vector2.one;
                    // Without keys, alpha and scale stay at 1, there is no keyed offset, and the
                    // axis stretch is (1, 1).
                    if (L.Keys != null)
                    {
                        Keyed(L.Keys, age, ref alpha, ref scale);
                        off = KeyedShift(L.Keys, age);
                        axis = Keys.Axis(L.Keys, age);
                    }

                    // A placed point always wins; otherwise a following layer tracks the rider's
                    // current position, and any other layer keeps the position captured at its
                    // start.
                    var hold = L.Follow
                        ? (L.Point ?? Origin())
                        : (L.Point ?? L.Fixed);
                    // The offset is the fixed position plus drift plus the keyed shift, with x
                    // mirrored by facing; for example, At (1, 0), Vel (2, 0) at age 0.5 facing
                    // left gives x = -2.
                    var p = L.At + L.Vel * age + off;
                    L.Go.transform.position = hold + new Vector3(p.x * face, p.y, -0.05f);
                    // A layer that follows another layer's id sits at that layer's object plus its
                    // own mirrored At, dropping its drift and keyed shift; if that layer has no
                    // object, the position above stands.
                    if (L.FollowId != null)
                    {
                        var parent = layers.Find(x => (string)x.Spec["id"] == L.FollowId);
                        if (parent != null && parent.Go != null)
                            L.Go.transform.position = parent.Go.transform.position + new Vector3(L.At.x * face, L.At.y, -0.01f);
                    }
                    // Facing left negates the angle, so rotation and spin mirror with the art.
                    L.Go.transform.rotation = Quaternion.Euler(0f, 0f, (L.Rot + L.Spin * age) * face);

                    var col = new Color(L.Tint.r, L.Tint.g, L.Tint.b, L.Tint.a * alpha);
                    // Only silhouettes have a Mesh, and they take the anchor's local scale, which
                    // already carries its facing, instead of mirroring by face.
                    if (L.Mesh != null)
                    {
                        var body = anchor ? anchor.localScale : Vector3.one;
                        L.Go.transform.localScale = new Vector3(body.x * L.Scale.x * scale * axis.x, body.y * L.Scale.y * scale * axis.y, 1f);
                        // Sizes about its own middle rather than hanging off its end: hold the
                        // scaled middle still against the rider.
                        if ((string)L.Spec["about"] == "centre")
                        {
                            // Holds the scaled middle in place. For example, with a middle x of
                            // 0.5, body scale 1 and stretch 2, the middle would move to 1.0, and a
                            // shift of 0.5 × (1 − 2) = −0.5 brings it back.
                            var mid = L.Mesh.bounds.center;
                            float sx = L.Scale.x * scale * axis.x, sy = L.Scale.y * scale * axis.y;
                            L.Go.transform.position += new Vector3(mid.x * body.x * (1f - sx), mid.y * body.y * (1f - sy), 0f);
                        }
                        Tint(L, col);
                    }
                    else
                    {
                        // Non-mesh art mirrors through x scale: negative when facing right (face
                        // 1) and positive when facing left.
                        L.Go.transform.localScale = new Vector3(L.Scale.x * scale * axis.x * -face, L.Scale.y * scale * axis.y, 1f);
                        if (L.Sprite != null) L.Sprite.color = col;
                        if (L.Glow != null) L.Glow.color = col;
                        if (L.Spray != null)
                        {
                            L.Spray.Colour = col;
                            L.Spray.Strength = alpha; // the keys that fade the art fade the dust too
                        }
                        // The flash properties are reapplied every frame on the layer's own
                        // MeshRenderer, reading the block first so that properties already on it
                        // are kept.
                        if (L.Whiten.HasValue && L.Go.GetComponent<MeshRenderer>() is { } bodyR)
                        {
                            L.Block ??= new MaterialPropertyBlock();
                            bodyR.GetPropertyBlock(L.Block);
                            L.Block.SetFloat(FlashAmount, L.Flash);
                            L.Block.SetColor(FlashColor, L.Whiten.Value);
                            bodyR.SetPropertyBlock(L.Block);
                        }
                    }
                }
                // Ghosts age even after a release, and the Player destroys itself on the first
                // frame t reaches end.
                AgeEchoes();
                if (t >= end) Stop();
            }

            // The ghosts are read from what is actually drawn this frame.
            private void LateUpdate()
            {
                // Runs after Update has placed every layer this frame, so each ghost matches the
                // final pose.
                foreach (var L in layers)
                {
                    if (L.Echo == null || L.Go == null || !L.Go.activeInHierarchy || t >= L.Until) continue;
                    // Ghosts default to every 0.05 seconds, and the 0.001 slack stops frame jitter
                    // from skipping one; with the last ghost at 1.000, a frame at 1.0495 still
                    // takes the next.
                    float every = (float?)L.Echo["every"] ?? 0.05f;
                    // Compares what has passed since the last ghost was taken.
                    if (L.EchoAt >= 0f && t - L.EchoAt < every - 0.001f) continue;
                    L.EchoAt = t;

                    var filter = L.Go.GetComponent<MeshFilter>();
                    var drawn = L.Go.GetComponent<MeshRenderer>();
                    // Only layers drawn through a MeshFilter and MeshRenderer leave ghosts;
                    // sprites drawn by a SpriteRenderer are passed over.
                    if (filter == null || filter.sharedMesh == null || drawn == null) continue;

                    var ghost = new GameObject("Recipe Echo");
                    // Set slightly back in z and one sorting step behind, so the ghost sits under
                    // the live art.
                    ghost.transform.position = L.Go.transform.position + new Vector3(0f, 0f, 0.01f);
                    ghost.transform.rotation = L.Go.transform.rotation;
                    // Lossy scale goes into the local scale because the ghost has no parent, so it
                    // matches the art's world size, mirroring included.
                    ghost.transform.localScale = L.Go.transform.lossyScale;
                    // A separate mesh freezes the current frame's vertices, so later animation of
                    // the source does not move the ghost.
                    var mesh = new Mesh { vertices = filter.sharedMesh.vertices, uv = filter.sharedMesh.uv, triangles = filter.sharedMesh.triangles };
                    ghost.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var r = ghost.AddComponent<MeshRenderer>();
                    // Shares the source's materials; the ghost is faded by vertex colours and
                    // recoloured through its own property block.
                    r.sharedMaterials = drawn.sharedMaterials;
                    r.sortingLayerID = drawn.sortingLayerID;
                    r.sortingOrder = drawn.sortingOrder - 1;

                    // By default a ghost lives 0.25 seconds, starts at alpha 0.5, and takes the
                    // whiten colour or white.
                    echoes.Add(new EchoCopy
                    {
                        Go = ghost, Mesh = mesh, Drawn = r, Born = t,
                        Life = (float?)L.Echo["life"] ?? 0.25f,
                        Alpha = (float?)L.Echo["alpha"] ?? 0.5f,
                        Tint = L.Whiten ?? Color.white
                    });
                }
            }

            private void AgeEchoes()
            {
                // Walks backwards so that RemoveAt does not skip the next entry.
                for (int i = echoes.Count - 1; i >= 0; i--)
                {
                    var e = echoes[i];
                    // Age is a fraction of the ghost's life, with life floored at 0.01 seconds to
                    // avoid dividing by zero.
                    float age = (t - e.Born) / Mathf.Max(0.01f, e.Life);
                    if (age >= 1f || e.Go == null)
                    {
                        if (e.Go) Destroy(e.Go);
                        Destroy(e.Mesh);
                        echoes.RemoveAt(i);
                        continue;
                    }
                    var colours = new Color32[e.Mesh.vertexCount];
                    // Alpha falls linearly to zero; for example, a starting alpha of 0.5 at age
                    // fraction 0.2 gives 0.5 × 0.8 × 255 = 102.
                    var tint = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(e.Alpha * (1f - age) * 255f));
                    for (int j = 0; j < colours.Length; j++) colours[j] = tint;
                    e.Mesh.colors32 = colours; // per vertex: the ghost is not one solid sprite to tint
                    e.Drawn.GetPropertyBlock(e.Block);
                    // Every frame sets flash amount to 1 and flash colour to the ghost's tint.
                    e.Block.SetFloat(FlashAmount, 1f);
                    e.Block.SetColor(FlashColor, e.Tint);
                    e.Drawn.SetPropertyBlock(e.Block);
                }
            }
            /// <summary>
            /// One ghost copy. Each has its own property block, so ghosts do not share flash
            /// settings.
            /// </summary>
            private sealed class EchoCopy
            {
                public GameObject Go;
                public Mesh Mesh;
                public MeshRenderer Drawn;
                public MaterialPropertyBlock Block = new MaterialPropertyBlock();
                public float Born, Life, Alpha;
                public Color Tint;
            }

            /// The movement the keys describe at time t: every key names a place, and the
            /// run eases from one key's place to the next one's; the last key holds.
            private static Vector2 KeyedShift(JArray keys, float t)
            {
                JObject now = null, next = null;
                foreach (var k in keys.OfType<JObject>())
                {
                    // Assumes keys are in time order: the scan stops at the first key later than
                    // t, so now is the last key at or before t.
                    if (((float?)k["t"] ?? 0f) <= t) now = k; else { next = k; break; }
                }
                // Before the first key, now and next are the same key, so its place holds until
                // its time comes.
                now ??= next;
                // Absent settings carry on from the key before, so a shake that only
                // shifts along x keeps its height.
                if (now == null) return Vector2.zero;
                var from = new Vector2((float?)now["dx"] ?? 0f, (float?)now["dy"] ?? 0f);
                if (next == null || next == now) return from; // the last key holds
                var to = new Vector2((float?)next["dx"] ?? from.x, (float?)next["dy"] ?? from.y);
                // Eases with SmoothStep between the two keys; for example, dx 0 at t 0 and dx 2 at
                // t 1 give dx 1 at t 0.5.
                float p = Mathf.InverseLerp((float?)now["t"] ?? 0f, (float?)next["t"] ?? 0f, t);
                return Vector2.Lerp(from, to, Mathf.SmoothStep(0f, 1f, p));
            }

            private static void Keyed(JArray keys, float t, ref float alpha, ref float scale)
            {
                // Same key search as KeyedShift, but alpha and scale blend linearly, and the
                // incoming values stand wherever a key leaves them out.
                JObject now = null, next = null;
                foreach (var k in keys.OfType<JObject>())
                {
                    if (((float?)k["t"] ?? 0f) <= t) now = k; else { next = k; break; }
                }
                now ??= next;
                if (now == null) return;
                float a = (float?)now["alpha"] ?? alpha, s = (float?)now["scale"] ?? scale;
                if (next == null || next == now) { alpha = a; scale = s; return; } // the last key holds
                // For example, alpha 1 at t 0 and alpha 0 at t 1 give 0.75 at t 0.25.
                float p = Mathf.InverseLerp((float?)now["t"] ?? 0f, (float?)next["t"] ?? 0f, t);
                alpha = Mathf.Lerp(a, (float?)next["alpha"] ?? a, p);
                scale = Mathf.Lerp(s, (float?)next["scale"] ?? s, p);
            }

            // Copied art sorts like the body, a step behind or in front.
            private void Sort(GameObject go, bool behind)
            {
                // With no body renderer, the copy keeps its own sorting. Inactive children are
                // included so that renderers turned on later are already sorted.
                if (body == null) return;
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                {
                    r.sortingLayerID = body.sortingLayerID;
                    r.sortingOrder = body.sortingOrder + (behind ? -1 : 1);
                }
            }

            private void Make(Layer L)
            {
                // A layer without "kind" is treated as a clip. Any exception inside is logged, and
                // the layer is left without an object for Update to skip.
                string kind = (string)L.Spec["kind"] ?? "clip";
                bool behind = (bool?)L.Spec["behind"] ?? false;
                try
                {
                    switch (kind)
                    {
                        case "clip":
                        {
                            // A missing "library" or "clip" is looked up as an empty name, which
                            // ends in the warning below.
                            var animation = Library.Get((string)L.Spec["library"] ?? "");
                            var clip = animation ? animation.GetClipByName((string)L.Spec["clip"] ?? "") : null;
                            if (clip == null || clip.frames.Length == 0)
                            {
                                ThirdAcolytePlugin.Log.LogWarning($"recipe: no clip {(string)L.Spec["clip"]} in {(string)L.Spec["library"]}");
                                return;
                            }
                            var go = new GameObject("Recipe " + clip.name);
                            var sprite = tk2dBaseSprite.AddComponent<tk2dSprite>(
                                go, clip.frames[0].spriteCollection, clip.frames[0].spriteId);
                            var a = go.AddComponent<tk2dSpriteAnimator>();
                            a.Library = animation;
                            float speed = (float?)L.Spec["speed"] ?? 1f;
                            bool loop = (bool?)L.Spec["loop"] ?? false;
                            var played = clip;
                            // Looping a play-once clip builds a new clip with the same frames and
                            // Loop wrap, leaving the library's own clip unchanged.
                            if (loop && clip.wrapMode == tk2dSpriteAnimationClip.WrapMode.Once)
                                played = new tk2dSpriteAnimationClip
                                {
                                    name = clip.name + " (loop)", fps = clip.fps,
                                    wrapMode = tk2dSpriteAnimationClip.WrapMode.Loop, frames = clip.frames
                                };
                            // "from" is passed as the clip start time, and the frame rate is the
                            // clip's rate times "speed".
                            a.Play(played, (float?)L.Spec["from"] ?? 0f, played.fps * speed);
                            // A one-shot that is not held hides itself on completion; Update never
                            // reactivates it, so it stays hidden for the rest of the run.
                            if (!loop && !((bool?)L.Spec["hold"] ?? false))
                                a.AnimationCompleted = (x, _) => x.gameObject.SetActive(false);
                            L.Go = go;
                            L.Sprite = sprite;
                            Sort(go, behind);
                            break;
                        }
                        case "prefab":
                        {
                            var name = (string)L.Spec["name"] ?? "";
                            // The bundle copy is tried first, then the game's pool by name.
                            var original = Borrow.Get<GameObject>(name) ?? Pool.Find(name);
                            if (original == null)
                            {
                                ThirdAcolytePlugin.Log.LogWarning($"recipe: no prefab {name}");
                                return;
                            }
                            var go = Instantiate(original);
                            // The copy is activated because the original may be stored inactive.
                            go.SetActive(true);
                            if (!((bool?)L.Spec["keepMachines"] ?? false))
                                foreach (var fsm in go.GetComponentsInChildren<PlayMakerFSM>(true))
                                    fsm.enabled = false; // its own flash and timing are for another time
                            // "particleScale" multiplies both start size and start speed of every
                            // particle system, including children, which are then restarted.
                            float scale = (float?)L.Spec["particleScale"] ?? 1f;
                            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                            {
                                var main = ps.main;
                                main.startSizeMultiplier *= scale;
                                main.startSpeedMultiplier *= scale;
                                ps.Play(true);
                            }
                            L.Go = go;
                            L.Sprite = go.GetComponent<tk2dBaseSprite>();
                            break;
                        }
                        case "glow":
                        {
                            // A copy of the body's own drawing recoloured, held for as long
                            // as the layer runs.
                            var glow = Aura.Make(transform, "Recipe Glow", (string)L.Spec["material"], body);
                            if (glow == null) return;
                            if (behind && body != null) glow.Renderer.sortingOrder = body.sortingOrder - 1;
                            glow.enabled = false; // a glow of the moment, not left running past the hold
                            glow.gameObject.SetActive(true);
                            L.Go = glow.gameObject;
                            L.Glow = glow.Renderer;
                            break;
                        }
                        case "formglow":
                        {
                            // The whole model, wearing an outline for as long as the
                            // layer runs.
                            if (anchor == null) return; // nothing to copy
                            var rings = new List<(float, float)>();
                            if (L.Spec["rings"] is JArray rs)
                                foreach (var q in rs)
                                    if (q is JArray p && p.Count >= 2) rings.Add(((float)p[0], (float)p[1]));
                            // Each ring is a pair of numbers; with none given, two default rings
                            // are used.
                            if (rings.Count == 0) { rings.Add((1.03f, 0.32f)); rings.Add((1.07f, 0.16f)); }
                            // The outline takes the tint without its alpha; alpha is applied
                            // through Set each frame in Update.
                            L.Form = new FormGlow(anchor.gameObject, "Recipe Form Glow",
                                new Color(L.Tint.r, L.Tint.g, L.Tint.b), rings.ToArray());
                            break;
                        }
                        case "sprite":
                        {
                            var pic = Pictures.Make((string)L.Spec["sprite"], (string)L.Spec["material"],
                                (string)L.Spec["pivot"], out string why);
                            // When the picture cannot be built, the reason comes back through why
                            // and is logged.
                            if (pic == null) { ThirdAcolytePlugin.Log.LogWarning("recipe: " + why); return; }
                            if (body != null)
                            {
                                pic.sortingLayerID = body.sortingLayerID;
                                pic.sortingOrder = body.sortingOrder + (behind ? -1 : 1);
                            }
                            L.Go = Pictures.Root(pic);
                            L.Glow = pic; // recolour, fade and grow land on it
                            break;
                        }
                        case "silhouette":
                        {
                            // A copy of what the anchor's mesh is drawing, kept in a mesh of
                            // its own with the anchor's materials.
                            if (anchor == null || anchor.GetComponent<MeshFilter>() == null)
                            {
                                ThirdAcolytePlugin.Log.LogWarning("recipe: a silhouette needs an anchor with a drawing");
                                return;
                            }
                            var go = new GameObject("Recipe Silhouette");
                            L.Mesh = new Mesh();
                            go.AddComponent<MeshFilter>().sharedMesh = L.Mesh;
                            L.Drawn = go.AddComponent<MeshRenderer>();
                            L.Drawn.sharedMaterials = anchor.GetComponent<MeshRenderer>().sharedMaterials;
                            L.Block = new MaterialPropertyBlock();
                            L.Live = (bool?)L.Spec["live"] ?? false;
                            // The copier is handed the anchor's filter, the new mesh and the live
                            // flag; Tint later sets its vertex colour.
                            L.Copier = go.AddComponent<LiveMesh>();
                            L.Copier.From = anchor.GetComponent<MeshFilter>();
                            L.Copier.Into = L.Mesh;
                            L.Copier.Live = L.Live;
                            L.Go = go;
                            Sort(go, behind);
                            break;
                        }
                        case "particles":
                        {
                            var go = new GameObject("Recipe Particles");
                            var origin = Origin();
                            // Placed once here at creation; from then on Update moves the object
                            // like any other layer.
                            go.transform.position = origin + new Vector3(L.At.x * face, L.At.y, -0.05f);
                            int layer = body != null ? body.sortingLayerID : 0;
                            int order = body != null ? body.sortingOrder + (behind ? -1 : 1) : 0;
                            Renderer rider = body;
                            // "on" can make another already-made layer's renderer the particles'
                            // rider; a layer that has not started yet has no object, so the body
                            // stays the rider.
                            var on = (string)L.Spec["on"];
                            if (on != null)
                            {
                                var host = layers.Find(x => (string)x.Spec["id"] == on);
                                if (host != null && host.Go != null)
                                    rider = host.Go.GetComponent<Renderer>();
                            }
                            L.Spray = Spray.Make(go, L.Spec, face, layer, order, rider);
                            // A failed spray removes the empty object, so Update skips this layer.
                            if (L.Spray == null) { Destroy(go); return; }
                            L.Go = go;
                            break;
                        }
                        case "sound":
                        {
                            // A sound plays once at the rider's current position and leaves no
                            // object behind.
                            var clip = Sound.Loaded((string)L.Spec["name"] ?? "");
                            Sound.Play(clip, Origin(), (float?)L.Spec["pitch"] ?? 1f, (float?)L.Spec["volume"] ?? 1f);
                            break;
                        }
                        case "shake":
                        {
                            // One of the game's own camera shakes, named by its GlobalSettings.Camera
                            // field, so a recipe only chooses one.
                            var field = typeof(GlobalSettings.Camera).GetField(
                                (string)L.Spec["profile"] ?? "TinyShake");
                            if (field?.GetValue(null) is CameraShakeProfile shake) Shake.Do(shake, this);
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    // The layer keeps whatever fields were set before the throw; without an
                    // object, Update skips it.
                    ThirdAcolytePlugin.Log.LogWarning($"recipe: layer {kind} failed: {e.Message}");
                }
            }

            private static void Tint(Layer L, Color c)
            {
                // Only silhouettes have all three, so this does nothing for other layers.
                if (L.Mesh == null || L.Drawn == null || L.Block == null) return;
                if (L.Copier != null)
                    L.Copier.Colour = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(c.a) * 255f));
                L.Drawn.GetPropertyBlock(L.Block);
                L.Block.SetFloat(FlashAmount, (float?)L.Spec["flash"] ?? 1f);
                L.Block.SetColor(FlashColor, new Color(c.r, c.g, c.b, 1f));
                L.Drawn.SetPropertyBlock(L.Block);
            }

            private void OnDestroy()
            {
                // Runs however the Player is destroyed, including through Stop, and removes the
                // layer objects that were created separately and the silhouettes' meshes.
                foreach (var L in layers)
                {
                    if (L.Go) Destroy(L.Go);
                    if (L.Mesh) Destroy(L.Mesh);
                }
            }
        }
    }
}
