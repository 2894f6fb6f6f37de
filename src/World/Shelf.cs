/*
 * Keeps one hidden copy of the enemy named Song Reed Grand that survives scene changes, so that
 * Copy can hand out clones of it. OnSceneLoaded, hooked by Init, takes that copy from whichever
 * listed room loads first, as long as none is held and a copy is wanted. At Menu_Title it instead
 * starts Preload, which loads Room additively, lets OnSceneLoaded take the copy and disable that
 * scene's roots, and then unloads it. Hold keeps a room's asset bundles loaded after the room
 * itself goes. The flags preloading and borrowing and the set held are shared between the scene
 * callback and these coroutines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;

namespace ThirdAcolyte.World;

/// <summary>
/// Where the Song Reed Grand the Third Acolyte is made from comes from. A dormant copy is taken from the first of its rooms that loads;
/// failing that, Hang_07 is loaded for a moment while the title screen stands, copied from, and let go.
/// </summary>
internal static class Shelf
{
    const string Room = "Hang_07";
    /// <summary>
    /// OnSceneLoaded takes copies only from these scenes, so Room must be listed here for Preload's
    /// borrowed load to yield anything.
    /// </summary>
    static readonly string[] Rooms = ["Hang_07", "Song_25"];
    const string EnemyName = "Song Reed Grand";

    /// <summary>
    /// Created on first use by ShelfRoot.
    /// </summary>
    static GameObject shelf;
    /// <summary>
    /// Rooms whose dependencies are requested or held; a room is removed again when holding fails,
    /// so a later visit can retry.
    /// </summary>
    static readonly HashSet<string> held = [];
    /// <summary>
    /// True from the start of Preload to its end, so that a second title-screen load does not start
    /// another Preload.
    /// </summary>
    static bool preloading;
    /// <summary>
    /// The scene Preload has loaded, or null; while it is set, that scene's roots are disabled as
    /// it arrives.
    /// </summary>
    static string borrowing;

    /// <summary>A dormant copy that is not placed anywhere.</summary>
    public static GameObject GrandReed { get; private set; }
    public static bool Ready => GrandReed != null;

    /// <summary>
    /// Must run before the title screen or a listed room loads, or that load's chance to take the
    /// copy is lost.
    /// </summary>
    public static void Init()
    {
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    /// <summary>A parent that keeps a copy hidden until it is placed and enabled.</summary>
    static Transform ShelfRoot
    {
        get
        {
            // Because the root is inactive, clones placed under it stay inactive in the hierarchy,
            // and their scripts wait until the clones are moved under an active parent.
            if (shelf == null)
            {
                shelf = new GameObject("ThirdAcolyte Shelf");
                shelf.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(shelf);
            }
            return shelf.transform;
        }
    }

    /// <summary>Another copy of the shelved one, under the given name.</summary>
    public static GameObject Copy(string name)
    {
        if (GrandReed == null) throw new InvalidOperationException("no Grand Reed on the shelf");
        // The clone starts on the inactive shelf, and the caller places and activates it.
        GameObject g = UnityEngine.Object.Instantiate(GrandReed, ShelfRoot);
        g.name = name;
        return g;
    }

    /// <summary>Whether a copy is wanted at all: the mod is enabled and Boss Lab is not sweeping.</summary>
    static bool Wanted => Settings.Enabled.Value && !ThirdAcolyte.Lab.LabBridge.Sweeping;

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        try
        {
            if (scene.name == "Menu_Title" && !Ready && !preloading && Wanted) Runner.Run(Preload());
            // A failed Take leaves Ready false, so the next listed room to load gets another try.
            if (!Ready && Wanted && Array.IndexOf(Rooms, scene.name) >= 0)
            {
                Take(scene);
                // A room the player visits gets its bundles held here, so that leaving it does not
                // unload what the copy draws with; for the borrowed room, Preload has already run
                // Hold.
                if (Ready && borrowing != scene.name) Runner.Run(Hold(scene.name));
            }
            // Runs after Take, so the copy keeps the original's active states; the borrowed scene
            // is then switched off for its brief stay.
            if (borrowing == scene.name)
                foreach (GameObject o in scene.GetRootGameObjects()) o.SetActive(false);
        }
        catch (Exception e)
        {
            // A failure is logged here instead of escaping the scene-load callback.
            ThirdAcolytePlugin.Log.LogError($"shelf: scene {scene.name}: {e}");
        }
    }

    private static void Take(Scene scene)
    {
        // Inactive children are searched too, and only the first HealthManager object with exactly
        // this name is copied.
        foreach (GameObject root in scene.GetRootGameObjects())
            foreach (HealthManager h in root.GetComponentsInChildren<HealthManager>(true))
                if (h.gameObject.name == EnemyName)
                {
                    GrandReed = UnityEngine.Object.Instantiate(h.gameObject, ShelfRoot);
                    // Renamed because Instantiate appends "(Clone)" to the name.
                    GrandReed.name = EnemyName;
                    ThirdAcolytePlugin.Log.LogInfo($"shelf: kept a dormant copy of Song Reed Grand from {scene.name}");
                    return;
                }
        ThirdAcolytePlugin.Log.LogWarning($"shelf: {scene.name} was expected to hold a Song Reed Grand, but none was found");
    }

    /// <summary>Loads the boss room additively for a moment at the title screen, copies from it as it loads, and unloads it again. If
    /// nothing could be copied, the rooms themselves are the next chance.</summary>
    private static IEnumerator Preload()
    {
        preloading = true;
        yield return new WaitForSecondsRealtime(1.5f);

        borrowing = Room;
        ThirdAcolytePlugin.Log.LogInfo($"shelf: at the title screen, loading {Room} for a moment to copy the Grand Reed");
        // Hold finishes before the load begins, so the room's bundles are already held when the
        // scene is unloaded again.
        yield return Hold(Room);
        AsyncOperationHandle<SceneInstance> load = default;
        bool loaded = true;
        // C# forbids yield inside a try that has a catch, so a load that throws is recorded in the
        // flag and handled outside.
        try { load = Addressables.LoadSceneAsync($"Scenes/{Room}", LoadSceneMode.Additive); }
        catch (Exception e) { loaded = false; ThirdAcolytePlugin.Log.LogWarning($"shelf: could not load {Room}: {e.Message}"); }
        if (loaded)
        {
            yield return load;
            if (load.IsValid() && load.Status == AsyncOperationStatus.Succeeded)
            {
                // the copy is taken as the scene loads; wait a frame before the scene goes
                yield return null;
                // Passing true releases the load handle together with the scene.
                yield return Addressables.UnloadSceneAsync(load, true);
            }
            else ThirdAcolytePlugin.Log.LogWarning($"shelf: loading {Room} failed");
        }
        // Reached whether the load worked or not, so both flags are always cleared here.
        borrowing = null;
        preloading = false;
        if (!Ready) ThirdAcolytePlugin.Log.LogWarning("shelf: no Grand Reed could be copied; the Third Acolyte is unavailable until you visit "
                                    + string.Join(" or ", Rooms) + " this session");
    }

    /// <summary>Loads the files an addressable scene depends on and keeps them, so that dropping the scene does not drop them with it and
    /// the held copy keeps its effect animations. Added once per room.</summary>
    private static IEnumerator Hold(string room)
    {
        if (!held.Add(room)) yield break;
        // Only the first location found, and that location's dependencies, are used.
        AsyncOperationHandle<IList<IResourceLocation>> find = Addressables.LoadResourceLocationsAsync($"Scenes/{room}");
        yield return find;
        if (find.Status != AsyncOperationStatus.Succeeded || find.Result == null || find.Result.Count == 0
            || !find.Result[0].HasDependencies)
        {
            held.Remove(room);
            ThirdAcolytePlugin.Log.LogWarning($"shelf: could not find what {room} depends on; the copy may lose its effect animations");
            yield break;
        }
        // The returned handle is never released here, so the bundles keep a reference after the
        // scene releases its own.
        AsyncOperationHandle<IList<IAssetBundleResource>> files = Addressables.ResourceManager.ProvideResources<IAssetBundleResource>(find.Result[0].Dependencies);
        yield return files;
        if (files.Status == AsyncOperationStatus.Succeeded) ThirdAcolytePlugin.Log.LogInfo($"shelf: holding open the {files.Result.Count} files {room} draws on");
        else { held.Remove(room); ThirdAcolytePlugin.Log.LogWarning($"shelf: could not hold {room}'s files open; the copy may lose its effect animations"); }
    }
}
