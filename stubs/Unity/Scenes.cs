// Stand-in for UnityEngine.SceneManagement and the Addressables / ResourceManager packages. A scene
// is a list of root objects; its contents come from a builder registered by the stand-in game
// (Game/World.cs), since no scene files exist. Loading a scene builds it, wakes its objects and
// raises SceneManager.sceneLoaded. Addressable scenes are "Scenes/<name>"; their asset bundles
// are plain named lists of objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    internal sealed class SceneData
    {
        public string name;
        public bool loaded = true;
        public readonly List<GameObject> roots = new();
    }

    public struct Scene
    {
        internal readonly SceneData data;
        internal Scene(SceneData data) => this.data = data;
        public string name => data?.name;
        public bool isLoaded => data != null && data.loaded;
        public bool IsValid() => data != null;
        public int rootCount => data?.roots.Count ?? 0;
        public GameObject[] GetRootGameObjects() => data?.roots.ToArray() ?? new GameObject[0];
    }

    public static class SceneManager
    {
        internal static readonly SceneData Persistent = new() { name = "DontDestroyOnLoad" };
        internal static SceneData Active = new() { name = "Init" };
        internal static SceneData Building;
        internal static readonly List<SceneData> Loaded = new() { Active, Persistent };
        static readonly Dictionary<string, Action> builders = new();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        /// <summary>The stand-in game's way to say what a scene holds: the builder creates its objects.</summary>
        public static void Register(string name, Action build) => builders[name] = build;

        public static Scene GetActiveScene() => new Scene(Active);
        public static Scene GetSceneByName(string name) => new Scene(Loaded.FirstOrDefault(s => s.name == name));
        public static int sceneCount => Loaded.Count - 1;

        /// <summary>
        /// Here the new scene is built, woken and announced inside this call, while in Unity a
        /// LoadScene takes effect only on the next frame.
        /// </summary>
        public static void LoadScene(string name, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (mode == LoadSceneMode.Single)
                foreach (SceneData old in Loaded.Where(s => s != Persistent).ToList()) Unload(old);
            SceneData scene = new() { name = name };
            Loaded.Add(scene);
            if (mode == LoadSceneMode.Single) Active = scene;
            Building = scene;
            try { if (builders.TryGetValue(name, out Action build)) build(); }
            finally { Building = null; }
            Engine.WakeScene(scene);
            sceneLoaded?.Invoke(new Scene(scene), mode);
        }

        /// <summary>
        /// Loads at once through LoadScene and returns an operation that is already done, so a
        /// coroutine that yields on it goes straight on; Unity spreads the load over frames.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string name, LoadSceneMode mode = LoadSceneMode.Single)
        {
            LoadScene(name, mode);
            return new AsyncOperation();
        }

        public static AsyncOperation UnloadSceneAsync(string name)
        {
            SceneData scene = Loaded.FirstOrDefault(s => s.name == name);
            if (scene != null) Unload(scene);
            return new AsyncOperation();
        }

        internal static void Unload(SceneData scene)
        {
            foreach (GameObject root in scene.roots.ToList()) Engine.DestroyNow(root);
            scene.loaded = false;
            Loaded.Remove(scene);
            if (Active == scene) Active = Loaded.FirstOrDefault(s => s != Persistent) ?? Persistent;
            sceneUnloaded?.Invoke(new Scene(scene));
        }
    }
}

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;
        public float progress => isDone ? 1f : 0f;
        /// <summary>
        /// This is only stored: setting it to false holds nothing back, whereas in Unity a scene
        /// load with it false waits at progress 0.9 until it turns true.
        /// </summary>
        public bool allowSceneActivation { get; set; } = true;
    }

    /// <summary>An asset bundle: a named list of assets, each under a lower-case path.</summary>
    public class AssetBundle : Object
    {
        internal static readonly List<AssetBundle> Open = new();
        internal readonly Dictionary<string, Object> assets = new();
        public bool isStreamedSceneAssetBundle { get; set; }

        /// <summary>The stand-in game's way to ship a bundle's contents.</summary>
        public void Put(string path, Object asset) => assets[path.ToLowerInvariant()] = asset;

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => Open.Where(b => b != null).ToList();
        public string[] GetAllAssetNames() => assets.Keys.ToArray();
        public Object LoadAsset(string name, Type kind)
        {
            string key = name.ToLowerInvariant();
            if (assets.TryGetValue(key, out Object o) && kind.IsInstanceOfType(o)) return o;
            return assets.Values.FirstOrDefault(a => a.name == name && kind.IsInstanceOfType(a));
        }
        public Object[] LoadAllAssets(Type kind) => assets.Values.Where(kind.IsInstanceOfType).ToArray();
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string InternalId { get; }
        string PrimaryKey { get; }
        bool HasDependencies { get; }
        IList<IResourceLocation> Dependencies { get; }
        Type ResourceType { get; }
    }

    /// <summary>A place in the catalogue: a scene, an asset or a bundle file.</summary>
    public sealed class ResourceLocation : IResourceLocation
    {
        public string InternalId { get; set; }
        public string PrimaryKey { get; set; }
        public IList<IResourceLocation> Dependencies { get; set; } = new List<IResourceLocation>();
        public bool HasDependencies => Dependencies.Count > 0;
        public Type ResourceType { get; set; }
        /// <summary>What loading this place gives: the asset, the bundle, or the scene's name.</summary>
        public object Data;
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    public interface IAssetBundleResource { AssetBundle GetAssetBundle(); }

    public struct SceneInstance
    {
        public SceneManagement.Scene Scene { get; internal set; }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    /// <summary>An addressable operation; the stand-in finishes every one at once.</summary>
    public struct AsyncOperationHandle<T> : IEnumerator
    {
        readonly bool valid;
        public AsyncOperationHandle(T result, AsyncOperationStatus status) { Result = result; Status = status; valid = true; }
        public T Result { get; }
        public AsyncOperationStatus Status { get; }
        public bool IsDone => true;
        public bool IsValid() => valid;
        public object Current => null;
        public bool MoveNext() => false;
        public void Reset() { }
        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<T> h) => new AsyncOperationHandle(h.Result, h.Status);
    }

    public struct AsyncOperationHandle : IEnumerator
    {
        public AsyncOperationHandle(object result, AsyncOperationStatus status) { Result = result; Status = status; }
        public object Result { get; }
        public AsyncOperationStatus Status { get; }
        public bool IsDone => true;
        public object Current => null;
        public bool MoveNext() => false;
        public void Reset() { }
    }
}

namespace UnityEngine.ResourceManagement
{
    public sealed class ResourceManager
    {
        public AsyncOperationHandle<IList<T>> ProvideResources<T>(IList<IResourceLocation> locations)
        {
            List<T> got = new();
            foreach (IResourceLocation l in locations)
                if (l is ResourceLocation r && r.Data is T t)
                {
                    if (t is IAssetBundleResource b && !AssetBundle.Open.Contains(b.GetAssetBundle())) AssetBundle.Open.Add(b.GetAssetBundle());
                    got.Add(t);
                }
                else return new AsyncOperationHandle<IList<T>>(null, AsyncOperationStatus.Failed);
            return new AsyncOperationHandle<IList<T>>(got, AsyncOperationStatus.Succeeded);
        }
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        IEnumerable<object> Keys { get; }
        bool Locate(object key, Type type, out IList<IResourceLocation> locations);
    }

    /// <summary>The game's catalogue: keys and the places they name.</summary>
    public sealed class ResourceLocationMap : IResourceLocator
    {
        readonly Dictionary<object, List<IResourceLocation>> places = new();
        public void Add(object key, IResourceLocation place) { if (!places.TryGetValue(key, out var l)) places[key] = l = new(); l.Add(place); }
        public IEnumerable<object> Keys => places.Keys;
        public bool Locate(object key, Type type, out IList<IResourceLocation> locations)
        {
            locations = places.TryGetValue(key, out var l) ? l.Where(p => type == null || p.ResourceType == null || type.IsAssignableFrom(p.ResourceType)).ToList() : null;
            return locations != null && locations.Count > 0;
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.AddressableAssets.ResourceLocators;
    using UnityEngine.SceneManagement;

    public static class Addressables
    {
        public static readonly List<IResourceLocator> ResourceLocators = new();
        public static ResourceManagement.ResourceManager ResourceManager { get; } = new();

        static IList<IResourceLocation> Find(object key, Type type)
        {
            foreach (IResourceLocator l in ResourceLocators) if (l.Locate(key, type, out var found)) return found;
            return null;
        }

        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(object key, Type type = null)
        {
            var found = Find(key, type);
            return new AsyncOperationHandle<IList<IResourceLocation>>(found ?? new List<IResourceLocation>(), AsyncOperationStatus.Succeeded);
        }

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(IResourceLocation location) =>
            location is ResourceLocation r && r.Data is T t ? new AsyncOperationHandle<T>(t, AsyncOperationStatus.Succeeded) : new AsyncOperationHandle<T>(default, AsyncOperationStatus.Failed);

        public static AsyncOperationHandle<SceneInstance> LoadSceneAsync(object key, LoadSceneMode mode = LoadSceneMode.Single)
        {
            // An address with no scene throws here at once; the Addressables package instead
            // returns a failed handle.
            if (Find(key, null)?.FirstOrDefault() is not ResourceLocation r || r.Data is not string scene)
                throw new InvalidOperationException($"no scene at the address {key}");
            SceneManager.LoadScene(scene, mode);
            return new AsyncOperationHandle<SceneInstance>(new SceneInstance { Scene = SceneManager.GetSceneByName(scene) }, AsyncOperationStatus.Succeeded);
        }

        // The stand-in keeps nothing for an operation, so there is nothing to let go.
        public static void Release<T>(AsyncOperationHandle<T> handle) { }

        /// <summary>
        /// The unload is finished within this call, and autoReleaseHandle is ignored because
        /// Release keeps nothing; in the package, true releases the handle when the unload
        /// completes.
        /// </summary>
        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(AsyncOperationHandle<SceneInstance> handle, bool autoReleaseHandle = true)
        {
            if (handle.Result.Scene.IsValid()) SceneManager.Unload(handle.Result.Scene.data);
            return new AsyncOperationHandle<SceneInstance>(handle.Result, AsyncOperationStatus.Succeeded);
        }
    }
}
