/*
 * Registers requests for named game assets, hunts for them and keeps each result on its request.
 * The first Ask hooks SceneManager.sceneLoaded. Each scene load bumps a counter, and a Menu_Title
 * load starts LoadAll when the mod is enabled, no hunt is running and some request is still
 * untried. LoadAll searches loaded objects and bundle file lists, then opens the named bundles
 * through the Addressables catalog and searches again, and last tries catalog addresses. Name
 * indexes are dropped whenever the scene counter moves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ThirdAcolyte.Core;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace ThirdAcolyte.World
{
    /// <summary>
    /// Things the game ships but the mod's own files do not. Some appear once a scene is loaded; others are in
    /// an addressable bundle that nothing loaded, so the bundles opened here are the only place they are in the
    /// process. The hunt runs at the title screen and says in the log what it found and what it did not, and
    /// where.
    /// </summary>
    internal static class Borrow
    {
        /// <summary>
        /// One request. Got holds the asset once found. Tried marks that LoadAll has handled it, so
        /// no later title load hunts it again. LookedIn is the scene count at which Get last
        /// searched, or -1 for never.
        /// </summary>
        private sealed class Want
        {
            public string Name = "", Bundle = "";
            public string[] Also = new string[0];
            public Type Kind = typeof(UnityEngine.Object);
            public UnityEngine.Object Got;
            public bool Tried;
            public int LookedIn = -1;
        }

        private static readonly List<Want> wants = new List<Want>();
        private static readonly List<AssetBundle> opened = new List<AssetBundle>();
        /// <summary>
        /// Every bundle name passed to Open, so each is opened at most once per session, even when
        /// several requests name it.
        /// </summary>
        private static readonly HashSet<string> openedNames = new HashSet<string>();

        // One index of what the game process holds, covering however many scene loads have happened.
        private static int indexedIn = -1;
        /// <summary>
        /// Maps each kind's object names to the first object of that name. Loaded fills it lazily
        /// and Fresh clears it.
        /// </summary>
        private static readonly Dictionary<Type, Dictionary<string, UnityEngine.Object>> loadedByKind = new Dictionary<Type, Dictionary<string, UnityEngine.Object>>();
        /// <summary>
        /// Maps a file name without folder or ending to every bundle and full path holding it. Case
        /// is ignored, so a mixed-case request matches the lower-case paths bundles report.
        /// </summary>
        private static readonly Dictionary<string, List<(AssetBundle bundle, string asset)>> inFiles = new Dictionary<string, List<(AssetBundle, string)>>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<AssetBundle> indexedFiles = new HashSet<AssetBundle>();
        private static readonly Dictionary<Type, string[]> endings = new Dictionary<Type, string[]>
        {
            { typeof(AudioClip), new[] { ".wav", ".ogg", ".mp3", ".aif", ".aiff" } },
            // A single prefab keeps every component it names; a sprite's file also lists a Texture2D and a Material.
            { typeof(GameObject), new[] { ".prefab" } },
        };

        /// <summary>
        /// A second Ask with the same name and kind is ignored, so the first call's bundle and
        /// extra files stand. The scene hook is added on the first call only, and requests made
        /// during or after a hunt wait for the next Menu_Title load.
        /// </summary>
        public static void Ask<T>(string name, string bundle, params string[] alsoOpen) where T : UnityEngine.Object
        {
            if (wants.Exists(w => w.Name == name && w.Kind == typeof(T))) return;
            wants.Add(new Want { Name = name, Bundle = bundle, Kind = typeof(T), Also = alsoOpen ?? new string[0] });
            if (hooked) return;
            hooked = true;
            SceneManager.sceneLoaded += (scene, _) =>
            {
                // Counts every scene load. Fresh and Get compare against it to know the process
                // may now hold new objects.
                Scenes++;
                if (scene.name == "Menu_Title" && !running && Settings.Enabled.Value &&
                    wants.Exists(w => w.Got == null && !w.Tried))
                    Runner.Run(LoadAll());
            };
        }

        public static T Get<T>(string name) where T : UnityEngine.Object
        {
            // Matches by name alone: the first request with this name answers, and the as cast
            // gives null if its kind is not T.
            foreach (var w in wants) if (w.Name == name)
            {
                // After a scene load a loaded one may appear too.
                if (w.Got == null && w.LookedIn != Scenes)
                {
                    w.LookedIn = Scenes;
                    w.Got = FindLoaded(w);
                }
                return w.Got as T;
            }
            return null;
        }

        /// <summary>What the game process already holds: every scene loaded to date contributes. Built once per scene count.</summary>
        private static Dictionary<string, UnityEngine.Object> Loaded(Type kind)
        {
            Fresh();
            if (loadedByKind.TryGetValue(kind, out var done)) return done;
            var index = new Dictionary<string, UnityEngine.Object>();
            using (Clock.Time($"borrow: indexed what is loaded of {kind.Name}"))
                foreach (var o in Resources.FindObjectsOfTypeAll(kind))
                    if (o != null && !index.ContainsKey(o.name)) index[o.name] = o;
            loadedByKind[kind] = index;
            return index;
        }

        /// <summary>Drop the indexes when the count of scene loads has moved on.</summary>
        private static void Fresh()
        {
            if (indexedIn == Scenes) return;
            indexedIn = Scenes;
            loadedByKind.Clear();
            inFiles.Clear();
            indexedFiles.Clear();
        }

        /// <summary>
        /// Every asset in every bundle, loaded or not: the bundles opened here and whatever the game opened by
        /// itself for a scene. Each bundle is indexed once per scene count.
        /// </summary>
        private static void IndexFiles()
        {
            Fresh();
            // Opened bundles come first. A bundle that is also among the loaded ones is skipped
            // the second time, because the set's Add fails.
            var files = new List<AssetBundle>(opened);
            files.AddRange(AssetBundle.GetAllLoadedAssetBundles());
            foreach (var b in files)
            {
                // Streamed scene bundles carry scenes, not assets loadable by name, so they are
                // left out.
                if (b == null || b.isStreamedSceneAssetBundle || !indexedFiles.Add(b)) continue;
                foreach (var p in b.GetAllAssetNames())
                {
                    // Example: assets/sound/hit.wav gives the file hit.wav, dot 3 and the name
                    // hit. A file with no dot, or only a leading one, is skipped.
                    var file = p.Substring(p.LastIndexOf('/') + 1);
                    var dot = file.LastIndexOf('.');
                    if (dot <= 0) continue;
                    var name = file.Substring(0, dot);
                    if (!inFiles.TryGetValue(name, out var list)) inFiles[name] = list = new List<(AssetBundle, string)>();
                    list.Add((b, p));
                }
            }
        }

        private static UnityEngine.Object FindLoaded(Want w)
        {
            // 1) The game process: whatever is loaded, by its name.
            if (Loaded(w.Kind).TryGetValue(w.Name, out var done) && done != null) return done;

            // The kind's ending, so a file is loaded as what it says it is: a prefab's name may also be a
            // Texture2D's, a Sprite's and a Material's. Where no ending is known for the kind, nothing is filtered.
            endings.TryGetValue(w.Kind, out var kindEnds);

            // 2) The bundles, by the file a name sits in. This reads the headers only.
            IndexFiles();
            if (inFiles.TryGetValue(w.Name, out var named))
                foreach (var (bundle, path) in named)
                {
                    if (bundle == null) continue;
                    var file = path.Substring(path.LastIndexOf('/') + 1);
                    var dot = file.LastIndexOf('.');
                    // Every indexed file has a dot, so Substring(dot) is its ending. For an
                    // AudioClip request, hit.wav is tried and hit.png is passed over.
                    if (kindEnds != null && Array.IndexOf(kindEnds, file.Substring(dot).ToLowerInvariant()) < 0) continue;
                    var asset = bundle.LoadAsset(path, w.Kind);
                    if (asset != null) return asset;

                    ThirdAcolytePlugin.Log.LogWarning($"borrow: {bundle.name} names {path} but loading it as {w.Kind.Name} gave nothing");
                }

            // 3) The opened bundles, by the asset's own name.
            foreach (var bundle in opened)
            {
                if (bundle == null || bundle.isStreamedSceneAssetBundle) continue;

                var asset = bundle.LoadAsset(w.Name, w.Kind);
                if (asset != null) return asset;

                // A game object may sit in a file of another name: every one in the bundle is looked at by its own name.
                if (w.Kind == typeof(GameObject))
                    foreach (var other in bundle.LoadAllAssets(w.Kind))
                        if (other != null && other.name == w.Name) return other;
            }
            return null;
        }

        /// <summary>
        /// The game's own shelf by address, for what no bundle names by that name. The shelf's keys are read
        /// once and only those whose names are being asked for are resolved.
        /// </summary>
        private static readonly List<AsyncOperationHandle> held = new List<AsyncOperationHandle>();

        /// <summary>
        /// byName is built once per session, and Fresh does not clear it. Each matching key is
        /// located for the requested kind and loaded in turn; the first success sets Got and stops.
        /// Its handle stays in held, which nothing here releases, so Addressables keeps the asset
        /// loaded.
        /// </summary>
        private static IEnumerator ByAddress(Want w)
        {
            if (byName == null)
            {
                byName = new Dictionary<string, List<string>>();
                // Only keys with a file ending, by their file name; at most six addresses per name.
                foreach (var locator in Addressables.ResourceLocators)
                {
                    foreach (var k in locator.Keys)
                    {
                        if (!(k is string key) || key.IndexOf('.') < 0) continue;
                        // Example: Sounds\Hit.WAV becomes Sounds/Hit.WAV and then the name hit.
                        // Keys without a dot were already skipped above.
                        var name = Path.GetFileNameWithoutExtension(key.Replace('\\', '/')).ToLowerInvariant();
                        if (name.Length == 0) continue;
                        if (!byName.TryGetValue(name, out var list)) byName[name] = list = new List<string>();
                        // A key reported by two locators is kept once, and a name stops gaining
                        // keys after six.
                        if (list.Count < 6 && !list.Contains(key)) list.Add(key);
                    }
                }
            }
            // No key of this name, so the coroutine ends with Got unchanged.
            if (!byName.TryGetValue(w.Name.ToLowerInvariant(), out var keys)) yield break;

            foreach (var k in keys)
            {
                IResourceLocation loc = null;
                foreach (var shelf in Addressables.ResourceLocators)
                    if (shelf.Locate(k, w.Kind, out var found) && found != null && found.Count > 0)
                    {
                        loc = found[0];
                        break;
                    }
                if (loc == null) continue;
                var op = Addressables.LoadAssetAsync<UnityEngine.Object>(loc);
                yield return op;
                // A failed or empty load moves on to the next key, and its handle is released.
                if (op.Status == AsyncOperationStatus.Succeeded && op.Result != null)
                {
                    held.Add(op);
                    w.Got = op.Result;
                    ThirdAcolytePlugin.Log.LogInfo($"borrow: {w.Name} loaded by its address {k}");
                    yield break;
                }
                Addressables.Release(op);
            }
        }

        private static IEnumerator Open(string bundle)
        {
            // The bundle files the game's catalogue knows by the name the mod is given: a name ending in "_"
            // asks for exactly that file, any other for every file whose key holds it. A name the catalogue
            // does not know says so in the log.
            var found = new List<IResourceLocation>();
            // Every string key of every locator, listed once per session and reused by each later
            // Open.
            if (catalogKeys == null)
            {
                catalogKeys = new List<(IResourceLocator, string)>();
                using (Clock.Time("borrow: listed the catalog's keys"))
                    foreach (var locator in Addressables.ResourceLocators)
                        foreach (var k in locator.Keys)
                            if (k is string s) catalogKeys.Add((locator, s));
            }
            // Example: abc_ gives the exact name abc.bundle and the pattern abc. Keys holding abc
            // are located, but only places whose file name is abc.bundle are kept. Plain abc keeps
            // every bundle place any such key has. TrimEnd removes all trailing underscores.
            var exact = bundle.EndsWith("_") ? bundle.TrimEnd('_') + ".bundle" : null;
            var pattern = exact != null ? bundle.TrimEnd('_') : bundle;
            foreach (var (locator, key) in catalogKeys)
                if (key.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0 &&
                    locator.Locate(key, typeof(IAssetBundleResource), out var places) && places != null)
                    foreach (var loc in places)
                        // Exact wins: a pattern may name a file that has an exact neighbour of the same name.
                        if (!found.Contains(loc) && (exact == null ||
                            string.Equals(Path.GetFileName(loc.InternalId.Replace('\\', '/')), exact, StringComparison.OrdinalIgnoreCase)))
                            found.Add(loc);

            if (found.Count == 0)
            {
                ThirdAcolytePlugin.Log.LogWarning($"borrow: the game's catalog has no file called {bundle}");
                yield break;
            }

            // ProvideResources accepts every location found and opens them together.
            var op = Addressables.ResourceManager.ProvideResources<IAssetBundleResource>(found);
            yield return op;
            // A failed open ends here with no log line, its handle released, and the name stays in
            // openedNames, so it is not tried again.
            if (op.Status != AsyncOperationStatus.Succeeded || op.Result == null)
            {
                Addressables.Release(op);
                yield break;
            }
            var n = 0;
            foreach (var bundleRes in op.Result)
            {
                // n counts only the bundles actually returned, so the log can show fewer opened
                // than found.
                var b = bundleRes?.GetAssetBundle();
                if (b != null) { opened.Add(b); n++; }
            }
            var names = new List<string>();
            foreach (var loc in found) names.Add(Path.GetFileName(loc.InternalId.Replace('\\', '/')));
            ThirdAcolytePlugin.Log.LogInfo($"borrow: opened {n} of {found.Count} file(s) for {bundle}: {string.Join(", ", names)}");
        }

        private static bool hooked;
        /// <summary>
        /// True while LoadAll runs, so a title load during a hunt does not start a second one.
        /// </summary>
        private static bool running;
        private static int Scenes;
        private static Dictionary<string, List<string>> byName;
        private static List<(IResourceLocator, string)> catalogKeys;

        private static IEnumerator LoadAll()
        {
            running = true;
            // A moment's wait before the hunt starts.
            yield return new WaitForSecondsRealtime(1f);
            var started = 0;
            foreach (var w in wants.ToArray())
            {
                if (w.Got != null || w.Tried) continue;
                // Pre-increment: the fourth, eighth and every later fourth request waits one frame
                // before its search.
                if (++started % 4 == 0) yield return null;   // so the game keeps up

                // Marked before searching, so a request that fails is never hunted again at later
                // title loads. Get can still find it later, once a loaded scene holds it.
                w.Tried = true;
                using (Clock.Time($"borrow: looked for {w.Name}")) w.Got = FindLoaded(w);
                if (w.Got == null)
                {
                    // Extra bundles are opened first, then the request's own. IndexFiles keeps its
                    // index for the scene count but adds these newly opened bundles, because they
                    // are not yet in indexedFiles.
                    foreach (var also in w.Also)
                        if (openedNames.Add(also)) yield return Open(also);
                    if (openedNames.Add(w.Bundle)) yield return Open(w.Bundle);
                    using (Clock.Time($"borrow: looked again for {w.Name}")) w.Got = FindLoaded(w);
                }
                if (w.Got == null) yield return ByAddress(w);

                if (w.Got == null)
                {
                    ThirdAcolytePlugin.Log.LogWarning($"borrow: {w.Name} not found (file {w.Bundle}); unavailable this session");
                    // What the opened bundles do carry with this name, so a second attempt is a different spelling.
                    var stem = w.Name.ToLowerInvariant().Split(' ')[0];
                    foreach (var b in opened) if (b != null && !b.isStreamedSceneAssetBundle)
                    {
                        var inHere = b.GetAllAssetNames();
                        ThirdAcolytePlugin.Log.LogInfo($"borrow:   {b.name}: {inHere.Length} named asset(s)");
                        var n = 0;
                        foreach (var p in inHere)
                            if (p.IndexOf(stem, StringComparison.OrdinalIgnoreCase) >= 0 && n++ < 6)
                                ThirdAcolytePlugin.Log.LogInfo($"borrow:   {b.name} holds {p}");
                    }
                    // Skips the hide flag and the ready line, leaving Got null.
                    continue;
                }
                // Kept through the game's unloading of unused assets.
                w.Got.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                ThirdAcolytePlugin.Log.LogInfo($"borrow: {w.Name} ({w.Kind.Name}) ready");
            }
            running = false;
        }
    }
}
