// Stand-in for the game's scenes and asset catalogue: the plainest Menu_Title, Hang_07 (the room the
// enemy Song Reed Grand is kept in), Hang_04 (the High Halls) and its additive battle scene
// Hang_04_boss, built in code with only the objects, names and machine states that the plug-in
// looks up. The addressable bundles hold blank sounds, sprites and prefabs under the names the
// game ships them by. Nothing is drawn or heard; no scene files exist.
using System.Collections.Generic;
using System.Linq;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.Audio;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

/// <summary>
/// Each scene is built here by a callback handed to SceneManager.Register instead of being read
/// from a scene file. Each bundle location carries its in-memory AssetBundle in its Data, so
/// nothing is downloaded or read from disk. Of all the bundles, only scenes_scenes_hang_07 and
/// sfxstatic_assets_areasong are listed as dependencies of the Hang_07 location. The enemies'
/// machines hold only the states, events and variables that are named in this code. Most of their
/// states just play a clip, wait and move on.
/// </summary>
public static class World
{
    /// <summary>The hall's floor top and its gates' x, as the High Halls have them.</summary>
    public const float Floor = 10f, LeftGate = 15.8f, RightGate = 47.2f;

    /// <summary>Assets the game holds in memory outside any scene.</summary>
    static readonly List<Object> Memory = new();

    sealed class Bundle : IAssetBundleResource { public AssetBundle Held; public AssetBundle GetAssetBundle() => Held; }

    /// <summary>Each bundle file and the sounds (plain names) and prefabs (after a "+") it ships.</summary>
    static readonly Dictionary<string, string[]> Files = new()
    {
        ["sfxstatic_assets_areaswamp"] = new[] { "Groal_pre_death_02", "Groal_death_explode_01" },
        ["sfxstatic_assets_shared"] = new[] { "boss_death_pt_1", "boss_stun_ss_release", "gg_pure_vessel_big_orb_appear", "gg_pure_vessel_small_orb_appear_and_burst", "hornet_parry_prepare" },
        ["sfxstatic_assets_shared_"] = new[] { "Shaman_Bind_cancel_burst", "Flower_queen_pollen_explode" },
        ["sfxstatic_assets_boss"] = new[] { "boss_death_pt_2", "boss_death_pt_3" },
        ["sharedeffects_assets_all"] = new[] { "+Boss Death FinalHit" },
        ["audiocuesstatic_assets_battle"] = new[] { "Grind Main Layer" },
        ["audiocuesdynamic_assets_battle"] = new[] { "*Enemy Battle Grind" },
        ["herosfxstatic_assets_all"] = new[] { "hornet_ground_land", "hero_nail_art_charge_initiate_amplified", "hero_nail_art_charge_complete_amplified", "hero_fireball" },
        ["sfxstatic_assets_areacoral"] = new[] { "coral_yellow_things_about_to_pop" }.Concat(Enumerable.Range(1, 13).SelectMany(n => new[] { "short", "mid", "large", "stun_hit" }.Select(k => $"Last_Judge_{k}{(k == "stun_hit" ? "" : "_grunt")}_{n:00}"))).ToArray(),
        ["sfxstatic_assets_areamemory"] = new[] { "memory_orb_small_burst_into_place", "memory_orb_main_appear", "memory_orb_dissipate", "memory_orb_idle" },
        ["sfxstatic_assets_areaslab"] = new[] { "gg_pure_vessel_big_orb_explode", "first_sinner_teleport_pt_1" },
        ["sfxstatic_assets_areaward"] = new[] { "unravelled_boss_dive" },
        ["sfxstatic_assets_areaantareaboneareacoralareamemoryareaslab"] = new[] { "brkn_wand_down_stab_dash" },
        ["sfxstatic_assets_areabell"] = new[] { "spinner_silk_multi_strike", "widow_insectoid_diagonal_sword_attack_land" },
        ["sfxstatic_assets_laceboss"] = new[] { "hornet_parry" },
        ["sfxstatic_assets_areahangareasong"] = new[] { "song_knight_white_projectile_impact", "song_knight_white_projectile_cast" },
        ["sfxstatic_assets_areadocks"] = new[] { "dock_guard_slasher_sword_attack_1" },
        ["sfxstatic_assets_areasong"] = new[] { "song_reed_grand_jump" },
        ["sfxstatic_assets_areacradle"] = new[] { "silk_threads_tighten", "wisp_fireball_shoot" },
        ["localpoolprefabs_assets_areaslab"] = new[] { "+first_weaver_tele_flash" },
        ["localpoolprefabs_assets_areawisp"] = new[] { "+Wisp Fireball" },
        ["localpoolprefabs_assets_areadustmaze"] = new[] { "+Silkfly Buddy" },
        ["animations_assets_silkshared"] = new[] { "Silk_fly0000", "Silk_fly0001", "Silk_fly0002", "Silk_fly_scared0000", "Silk_fly_scared0001", "Silk_fly_scared0002" },
        ["scenes_scenes_hang_07"] = new string[0],
    };

    /// <summary>Registers the scenes and the catalogue, and makes what the game keeps across scenes: its manager, camera, hero and save.</summary>
    public static void Build()
    {
        var catalogue = new ResourceLocationMap();
        var room = new ResourceLocation { InternalId = "Scenes/Hang_07", PrimaryKey = "Scenes/Hang_07", Data = "Hang_07" };
        foreach (var (file, assets) in Files)
        {
            var bundle = new AssetBundle { name = file };
            foreach (string a in assets) bundle.Put(a.TrimStart('+', '*'), Asset(a));
            var place = new ResourceLocation { InternalId = "bundles/" + file.TrimEnd('_') + ".bundle", PrimaryKey = file + ".bundle", ResourceType = typeof(IAssetBundleResource), Data = new Bundle { Held = bundle } };
            catalogue.Add(place.PrimaryKey, place);
            if (file == "scenes_scenes_hang_07" || file == "sfxstatic_assets_areasong") room.Dependencies.Add(place);
        }
        catalogue.Add(room.PrimaryKey, room);
        Addressables.ResourceLocators.Add(catalogue);
        SceneManager.Register("Hang_07", () => Enemy().transform.position = new Vector3(30f, Floor + 2.5f, 0.01f));
        SceneManager.Register("Hang_04", Hall);
        SceneManager.Register("Hang_04_boss", Battle);

        PlayerData.instance = new PlayerData();
        var game = Keep(new GameObject("_GameManager"));
        game.AddComponent<GameManager>().AudioManager = new AudioManager(new AudioMixer { name = "Music" });
        var cameras = Keep(new GameObject("_GameCameras"));
        var camera = new GameObject("tk2dCamera");
        camera.transform.SetParent(cameras.transform, false);
        cameras.AddComponent<GameCameras>().mainCamera = camera.AddComponent<Camera>();
        var hero = Keep(new GameObject("Hero_Hornet"));
        hero.AddComponent<HeroController>();
        hero.AddComponent<Rigidbody2D>();
        hero.AddComponent<BoxCollider2D>().size = new Vector2(0.5f, 1.2f);
        hero.AddComponent<tk2dSpriteAnimator>().Library = Clips("Hornet", "Idle", "Run");
        var light = new GameObject("HeroLight");
        light.transform.SetParent(hero.transform, false);
        light.AddComponent<SpriteRenderer>().sprite = Picture("hero light", 64, 64);
        Effect(hero, "Bind Effects/Bind Silk", Clips("Bind Effects", "Bind Silk Quick", "Bind Silk FirstWeaver", "Bind Flash", "Harpoon Thread", "Super Jump Thread"));
        foreach (string effect in new[] { "Parry Stance Flash", "Parry Clash Effect" }) Effect(hero, "Special Attacks/" + effect, Clips(effect, effect));
        Child(hero, "Effects/Hornet_harpoon_throw_effect").AddComponent<SpriteRenderer>();
        foreach (string effect in new[] { "Stun Effect", "Dazed Effect", "Soul Charge Beam" }) Prefab(effect);
        Keep(new GameObject("Soul Charge Beam Sheet")).AddComponent<SpriteRenderer>().sprite = Picture("Soul Charge Beam", 256, 32);
        Memory.Add(ScriptableObject.CreateInstance<EnemyDeathEffectsProfile>());
        Memory[0].name = "Regular Death Effect";
        Memory.Add(new Material((Shader)null) { name = "Particle_WhiteOrb" });
        var title = Keep(new GameObject("Area Title"));
        title.SetActive(false);
        title.AddComponent<AreaTitle>();
        var card = title.AddComponent<PlayMakerFSM>();
        card.FsmName = "Area Title Control";
        card.Fsm.Variables.All.AddRange(new NamedVariable[] { new FsmString { Name = "Area Event" }, new FsmBool { Name = "Visited" }, new FsmBool { Name = "Display Right" }, new FsmBool { Name = "NPC Title" } });
    }

    static GameObject Keep(GameObject g) { Object.DontDestroyOnLoad(g); return g; }

    /// <summary>The child at the path, made with any parents it lacks.</summary>
    static GameObject Child(GameObject g, string path)
    {
        foreach (string name in path.Split('/'))
        {
            Transform t = g.transform.Find(name);
            if (t == null) { t = new GameObject(name).transform; t.SetParent(g.transform, false); }
            g = t.gameObject;
        }
        return g;
    }

    /// <summary>A box of the enemy's that hurts the hero, switched off until a move uses it.</summary>
    static void Hurts(GameObject g, string path, bool on = false)
    {
        GameObject c = Child(g, path);
        c.AddComponent<BoxCollider2D>().isTrigger = true;
        c.AddComponent<DamageHero>();
        c.SetActive(on);
    }

    static Object Asset(string name) => name[0] switch
    {
        '+' => Prefab(name.Substring(1)),
        '*' => new MusicCue { name = name.Substring(1) },
        _ when name.StartsWith("Silk_fly") => Picture(name, 32, 32),
        _ => AudioClip.Create(name, 1.5f),
    };

    /// <summary>A blank picture of the given size.</summary>
    public static Sprite Picture(string name, int w, int h)
    {
        var s = Sprite.Create(new Texture2D(w, h) { name = name }, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 64f);
        s.name = name;
        return s;
    }

    /// <summary>One of the hero's effects: a sprite on the library's drawings, and its animator.</summary>
    static void Effect(GameObject hero, string path, tk2dSpriteAnimation library)
    {
        GameObject g = Child(hero, path);
        tk2dBaseSprite.AddComponent<tk2dSprite>(g, library.clips[0].frames[0].spriteCollection, 0);
        g.AddComponent<tk2dSpriteAnimator>().Library = library;
    }

    /// <summary>His sheet: a pale patch, his mask, with a gold stroke across it, its glyph.</summary>
    static Material Sheet()
    {
        var t = new Texture2D(64, 64) { name = "Song Reed Grand Sheet" };
        for (int y = 16; y < 48; y++)
            for (int x = 16; x < 48; x++) t.SetPixel(x, y, Mathf.Abs(x - y) < 2 ? new Color(0.85f, 0.65f, 0.2f) : new Color(0.9f, 0.9f, 0.88f));
        return new Material(Shader.Find("tk2d/BlendVertexColor")) { name = "Song Reed Grand Material", mainTexture = t };
    }

    /// <summary>An animation library whose clips each run through six blank drawings.</summary>
    static tk2dSpriteAnimation Clips(string owner, params string[] names)
    {
        var holder = Keep(new GameObject(owner + " Anim"));
        var sheet = holder.AddComponent<tk2dSpriteCollectionData>();
        sheet.spriteDefinitions = names.SelectMany(n => Enumerable.Range(0, 6).Select(i => new tk2dSpriteDefinition { name = $"{n} {i}", positions = new[] { new Vector3(-1, -2), new Vector3(1, -2), new Vector3(-1, 2), new Vector3(1, 2) }, uvs = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one } })).ToArray();
        var library = holder.AddComponent<tk2dSpriteAnimation>();
        library.clips = names.Select((n, c) => new tk2dSpriteAnimationClip
        {
            name = n, fps = 12f,
            frames = Enumerable.Range(0, 6).Select(i => new tk2dSpriteAnimationFrame { spriteCollection = sheet, spriteId = c * 6 + i, triggerEvent = i == 2 }).ToArray(),
        }).ToArray();
        return library;
    }

    static GameObject Prefab(string name)
    {
        var g = new GameObject(name);
        g.SetActive(false);
        Object.DontDestroyOnLoad(g);
        if (name == "Wisp Fireball") Wisp(g);
        if (name == "Silkfly Buddy") g.AddComponent<tk2dSpriteAnimator>().Library = Clips("Silkfly", "Fly", "Scared");
        g.AddComponent<SpriteRenderer>().sprite = Picture(name, 32, 32);
        return g;
    }

    // ── the machines ──────────────────────────────────────────────

    /// <summary>Adds a state with its actions; "to" pairs each event with the state it leads to.</summary>
    static FsmState State(Fsm fsm, string name, FsmStateAction[] actions, params string[] to)
    {
        var s = new FsmState(fsm) { Name = name, Actions = actions };
        foreach (FsmStateAction a in actions) a.State = s;
        s.Transitions = Enumerable.Range(0, to.Length / 2).Select(i => new FsmTransition { FsmEvent = FsmEvent.GetFsmEvent(to[2 * i]), ToState = to[2 * i + 1] }).ToArray();
        fsm.States = fsm.States.Append(s).ToArray();
        return s;
    }

    static FsmStateAction Wait(float t) => new Wait { time = t, finishEvent = FsmEvent.Finished };
    static FsmStateAction Play(string clip) => new Tk2dPlayAnimation { gameObject = new FsmOwnerDefault(), clipName = clip };
    static FsmStateAction PlayWith(string clip) => new Tk2dPlayAnimationWithEvents { gameObject = new FsmOwnerDefault(), clipName = clip };
    static FsmStateAction Sound(string clip) => new PlayAudioEvent { audioClip = new FsmObject { Value = AudioClip.Create(clip, 1f) }, pitchMin = 1f, pitchMax = 1f, volume = 1f };
    static FsmStateAction Voice() => new AudioPlayRandomVoiceFromTable { table = new FsmObject { Value = ScriptableObject.CreateInstance<RandomAudioClipTable>() } };

    /// <summary>A step of a move: its clip and a wait, then on to the next state.</summary>
    static void Step(Fsm fsm, string name, float t, string next, params FsmStateAction[] more) =>
        State(fsm, name, new[] { Play(name), Wait(t) }.Concat(more).ToArray(), "FINISHED", next);

    /// <summary>The room's Song Reed Grand: a body, his boxes, his voice, and the Control machine that his fight runs on.</summary>
    static GameObject Enemy()
    {
        var g = new GameObject("Song Reed Grand");
        g.transform.localScale = new Vector3(-1f, 1f, 1f);
        string[] clips = { "Idle", "Wake", "Sing", "Jump", "Jump Antic", "Fly", "Land", "Hop", "Evade Antic", "Evade", "Slash Antic", "Slash 1", "Slash 2", "Slash Recover",
            "High Slash Antic", "High Slash 1", "High Slash 2", "Block", "Block End", "Block Hit", "Cast Antic", "Cast", "Cast Recover", "Stomp Antic", "Stomp", "Stomp Land",
            "Roar", "Recover", "Rest 2", "Wake 2", "Stagger Dazed", "Stagger Down", "Stagger Rise", "Dive Rise", "Death", "Sing End" };
        var library = Clips("Song Reed Grand", clips);
        var sheet = library.clips[0].frames[0].spriteCollection;
        sheet.materials = new[] { Sheet() };
        foreach (var d in sheet.spriteDefinitions) d.material = sheet.materials[0];
        tk2dBaseSprite.AddComponent<tk2dSprite>(g, sheet, 0);
        g.AddComponent<Rigidbody2D>();
        var box = g.AddComponent<BoxCollider2D>();
        box.size = new Vector2(2f, 5f);
        box.offset = new Vector2(0f, 0.5f);
        g.AddComponent<HealthManager>().hp = 400;
        g.AddComponent<DamageHero>();
        g.AddComponent<SpriteFlash>();
        g.AddComponent<EnemyDeathEffectsRegular>().Profile = ScriptableObject.CreateInstance<EnemyDeathEffectsProfile>();
        g.GetComponent<EnemyDeathEffectsRegular>().Profile.name = "BigEnemy Death Effect";
        g.AddComponent<PersistentBoolItem>();
        g.AddComponent<tk2dSpriteAnimator>().Library = library;
        foreach (var (child, size, offset) in new[] { ("Battle Range", new Vector2(30f, 10f), Vector2.zero), ("Above Range", new Vector2(4f, 8f), new Vector2(0f, 6f)) })
        {
            var range = new GameObject(child);
            range.transform.SetParent(g.transform, false);
            var area = range.AddComponent<BoxCollider2D>();
            area.size = size;
            area.offset = offset;
            area.isTrigger = true;
            range.AddComponent<AlertRange>();
        }
        var sphere = new GameObject("grand_reed_spell_sphere");
        sphere.transform.SetParent(g.transform, false);
        new GameObject("haze2").transform.SetParent(sphere.transform, false);
        sphere.transform.Find("haze2").gameObject.AddComponent<SpriteRenderer>().sprite = Picture("haze", 128, 128);
        var voice = Child(g, "Audio Loop Voice");
        voice.AddComponent<AudioSource>();
        Child(g, "Fly Loop").AddComponent<AudioSource>();
        Child(sphere, "sphere_ground_blast").AddComponent<SpriteRenderer>().sprite = Picture("sphere_ground_blast", 256, 64);
        foreach (string part in new[] { "focus_ring _thin", "focus_rune", "white_glow" })
            Child(g, "Focus Blast/" + part).AddComponent<SpriteRenderer>().sprite = Picture(part, 128, 128);
        Hurts(g, "Focus Blast/Damager");
        Child(g, "Focus Blast").SetActive(false);
        Hurts(g, "down_slam_generic/hero damager", true);
        Hurts(g, "Slash Collider 1");
        Hurts(g, "Slash Collider 2");
        Child(g, "Slam Effect").AddComponent<SpriteRenderer>();
        Child(g, "Pt ChargeDust").AddComponent<ParticleSystem>();
        Child(g, "Corpse Song Grand Reed(Clone)/Land Effects/Slam Effect").AddComponent<SpriteRenderer>();
        Child(g, "Corpse Song Grand Reed(Clone)").SetActive(false);
        var corpse = Prefab("Corpse Song Grand Reed");
        corpse.AddComponent<CorpseRegular>().profile = ScriptableObject.CreateInstance<CorpseRegularEffectsProfile>();
        tk2dBaseSprite.AddComponent<tk2dSprite>(corpse, sheet, 0);
        g.GetComponent<EnemyDeathEffectsRegular>().corpsePrefab = corpse;

        var control = g.AddComponent<PlayMakerFSM>();
        control.FsmName = "Control";
        Fsm f = control.Fsm;
        var chant = ScriptableObject.CreateInstance<RandomAudioClipTable>();
        chant.clips = new[] { AudioClip.Create("song_reed_grand_sing", 4f) };
        f.Variables.All.AddRange(new NamedVariable[]
        {
            new FsmGameObject { Name = "Audio Loop Voice", Value = voice }, new FsmGameObject { Name = "Target" }, new FsmGameObject { Name = "Hero" },
            new FsmGameObject { Name = "Cobweb1" }, new FsmGameObject { Name = "Cobweb2" }, new FsmBool { Name = "Can Stomp" }, new FsmBool { Name = "Roared" },
        });
        f.StartState = "Init";
        State(f, "Init", new FsmStateAction[0], "FINISHED", "Set Rest Type");
        State(f, "Set Rest Type", new FsmStateAction[0], "FINISHED", "Rest");
        State(f, "Rest", new[] { Play("Idle") }, "BATTLE START", "Wake", "TOOK DAMAGE", "Wake");
        Step(f, "Wake", 0.5f, "Idle");
        State(f, "Sing", new FsmStateAction[] { Play("Sing"), new EnemySingControl { singAudioTable = new FsmObject { Value = chant } }, Wait(2f) }, "FINISHED", "Idle");
        State(f, "Roar?", new FsmStateAction[] { Play("Roar"), new BoolTest { boolVariable = f.Variables.GetFsmBool("Roared") }, new SetBoolValue { boolVariable = f.Variables.GetFsmBool("Roared"), boolValue = true },
            new StartRoarEmitter { delay = 0f }, Voice(), Wait(1f) }, "FINISHED", "Idle");
        State(f, "Idle", new[] { Play("Idle"), Wait(0.6f) }, "FINISHED", "Slash Antic");
        Step(f, "Hop", 0.5f, "Idle");
        Step(f, "Evade Antic", 0.3f, "Evade");
        Step(f, "Evade", 0.4f, "Idle");
        Step(f, "Slash Antic", 0.4f, "Slash 1");
        Step(f, "Slash 1", 0.2f, "Slash 2", Sound("song_reed_grand_slash"));
        Step(f, "Slash 2", 0.2f, "Slash Recover");
        State(f, "Slash Recover", new[] { PlayWith("Slash Recover"), Wait(0.4f) }, "FINISHED", "Idle");
        State(f, "Slash Router", new FsmStateAction[0], "FINISHED", "Slash Antic");
        Step(f, "High Slash Antic", 0.4f, "High Slash 1");
        Step(f, "High Slash 1", 0.2f, "High Slash 2", Sound("song_reed_grand_high_slash"));
        Step(f, "High Slash 2", 0.3f, "Slash Recover", new Tk2dWatchAnimationEvents { gameObject = new FsmOwnerDefault() });
        State(f, "Block", new FsmStateAction[] { Play("Block"), new SendRandomEventV4 { events = new[] { FsmEvent.Finished }, weights = new FsmFloat[] { 1f } }, Sound("song_reed_grand_defence_block_stance"), new BlockFromFront(), Wait(1f) }, "FINISHED", "Block End", "BLOCKED HIT", "Block Hit");
        State(f, "Block End", new[] { PlayWith("Block End"), Play("Block End"), Wait(0.3f) }, "FINISHED", "Idle");
        Step(f, "Block Hit", 0.3f, "Slash Antic");
        Step(f, "Cast Antic", 0.5f, "Cast");
        Step(f, "Cast", 1f, "Cast Recover", Voice());
        Step(f, "Cast Recover", 0.5f, "Idle");
        Step(f, "Jump Antic", 0.3f, "Jump");
        Step(f, "Jump", 0.4f, "Fly");
        State(f, "Fly", new[] { Play("Fly"), new SetBoolValue { boolVariable = f.Variables.GetFsmBool("Can Stomp"), boolValue = false },
            new SetBoolValueAtTime { boolVariable = f.Variables.GetFsmBool("Can Stomp"), boolValue = true, Time = 0.3f },
            new BoolTest { boolVariable = f.Variables.GetFsmBool("Can Stomp"), isTrue = FsmEvent.GetFsmEvent("JUMP ATTACK"), everyFrame = true } }, "JUMP ATTACK", "Stomp Antic");
        State(f, "Stomp Antic", new FsmStateAction[] { PlayWith("Stomp Antic"), new DistanceFlyHorizontal { target = f.Variables.FindFsmGameObject("Target"), distance = 0f, speedMax = 8f, acceleration = 0.5f }, Wait(0.4f) }, "FINISHED", "Stomp");
        State(f, "Stomp", new FsmStateAction[] { Play("Stomp"), new SetVelocityByScale { speed = 0f, ySpeed = -30f, everyFrame = true }, Sound("song_reed_grand_dive_attack"), new CheckLanded { landedEvent = FsmEvent.GetFsmEvent("LAND") } }, "LAND", "Stomp Land");
        State(f, "Stomp Land", new FsmStateAction[] { Play("Stomp Land"), new DoCameraShake { profile = new FsmObject { Value = GlobalSettings.Camera.SmallShake } }, Wait(0.4f) }, "FINISHED", "Idle");
        return g;
    }

    /// <summary>The Thicket's fireball wisp: flies out, follows the hero, asks for its turn, darts and bursts.</summary>
    static void Wisp(GameObject g)
    {
        g.AddComponent<Rigidbody2D>().gravityScale = 0f;
        g.AddComponent<BoxCollider2D>().isTrigger = true;
        g.AddComponent<DamageHero>();
        g.AddComponent<HealthManager>().hp = 1;
        var control = g.AddComponent<PlayMakerFSM>();
        control.FsmName = "Control";
        Fsm f = control.Fsm;
        f.Variables.All.AddRange(new NamedVariable[] { new FsmGameObject { Name = "Target" }, new FsmFloat { Name = "Distance" }, new FsmFloat { Name = "Height" }, new FsmBool { Name = "Flame In" } });
        f.StartState = "Init";
        State(f, "Init", new[] { Sound("farmer_wisp_generate_fireball") }, "FINISHED", "Fly Start");
        State(f, "Fly Start", new FsmStateAction[] { new RandomFloat { min = 3f, max = 5f, storeResult = f.Variables.FindFsmFloat("Distance") }, new RandomFloat { min = 2f, max = 3f, storeResult = f.Variables.FindFsmFloat("Height") },
            new DistanceFlyV2 { target = f.Variables.FindFsmGameObject("Target"), distance = 4f, speedMax = 6f, acceleration = 0.4f }, Wait(0.5f) }, "FINISHED", "Follow Hero");
        State(f, "Follow Hero", new FsmStateAction[] { new DistanceFlyV2 { target = f.Variables.FindFsmGameObject("Target"), distance = 4f, speedMax = 6f, acceleration = 0.4f }, Wait(1f) }, "FINISHED", "Request Attack");
        State(f, "Request Attack", new FsmStateAction[0], "APPROVED", "Fire", "DENIED", "Follow Hero");
        State(f, "Fire", new FsmStateAction[] { new ChaseObjectWisp { target = f.Variables.FindFsmGameObject("Target"), accelerationForce = 30f, speedMax = 14f }, Wait(1.2f) }, "FINISHED", "Exploding");
        State(f, "Exploding", new[] { Sound("wisp_fireball_explode"), Wait(0.3f) }, "FINISHED", "Recycle");
        State(f, "Dissipate", new[] { Sound("farmer_wisp_generate_fireball"), Wait(0.3f) }, "FINISHED", "Recycle");
        State(f, "Recycle", new FsmStateAction[0]);
    }

    // ── the rooms ──────────────────────────────────────────────

    static GameObject Box(string name, Vector2 at, Vector2 size, string layer = null)
    {
        var g = new GameObject(name);
        g.transform.position = at;
        if (layer != null) g.layer = LayerMask.NameToLayer(layer);
        g.AddComponent<BoxCollider2D>().size = size;
        return g;
    }

    /// <summary>The High Halls: a floor, the great lamp, the later black-thread battle, and the loader of the gauntlet's scene while it is not won.</summary>
    static void Hall()
    {
        Box("Chunk 0 0", new Vector2(31.5f, Floor - 1f), new Vector2(60f, 2f), "Terrain");
        var lamp = new GameObject("Hang Battle Drop Lamp");
        var drop = lamp.AddComponent<PlayMakerFSM>();
        drop.FsmName = "Drop Control";
        drop.Fsm.StartState = "Init";
        State(drop.Fsm, "Init", new FsmStateAction[0], "FINISHED", "Idle");
        State(drop.Fsm, "Idle", new FsmStateAction[0]);
        State(drop.Fsm, "Drop", new[] { Wait(1f) }, "FINISHED", "Already Broken");
        State(drop.Fsm, "Already Broken", new FsmStateAction[0]);
        State(drop.Fsm, "End Arena", new FsmStateAction[0], "FINISHED", "Drop");
        drop.Fsm.GlobalTransitions = new[] { new FsmTransition { FsmEvent = FsmEvent.GetFsmEvent("FORUM BATTLE END"), ToState = "Drop" } };
        Child(new GameObject("Song Handmaiden"), "Pt Break").AddComponent<ParticleSystem>();
        var late = new GameObject("Battle Scene Act3");
        late.SetActive(false);
        late.AddComponent<BattleScene>();
        var loader = new GameObject("Battle Loader");
        var load = loader.AddComponent<SceneAdditiveLoadConditional>();
        load.sceneNameToLoad = "Hang_04_boss";
        load.unsetBool = "hang04Battle";
        if (HeroController.instance != null) HeroController.instance.transform.position = new Vector3(LeftGate - 2f, Floor + 0.6f, 0f);
    }

    /// <summary>The gauntlet: its gates, start box, camera lock, two waves of fighters and its allies.</summary>
    static void Battle()
    {
        var root = new GameObject("Battle Scene");
        root.transform.position = new Vector3(31.5f, Floor + 2f, 0f);
        var battle = root.AddComponent<BattleScene>();
        battle.setPDBoolOnEnd = "hang04Battle";
        battle.musicCueStart = new MusicCue { name = "Battle Music" };
        battle.snapshotSilent = new AudioMixerSnapshot { name = "Silent" };
        battle.gates = new GameObject("Gates");
        battle.gates.transform.SetParent(root.transform, false);
        foreach (float x in new[] { LeftGate, RightGate })
        {
            var gate = Box("Battle Gate", new Vector2(x, Floor + 2f), new Vector2(1f, 6f), "Terrain");
            gate.transform.SetParent(battle.gates.transform, true);
        }
        battle.gates.SetActive(false);
        var start = Box("Start Range", new Vector2(31.5f, Floor + 2f), new Vector2(8f, 6f));
        start.transform.SetParent(root.transform, true);
        start.AddComponent<StartRange>();
        var camera = new GameObject("CameraLockArea");
        camera.transform.SetParent(root.transform, false);
        var area = camera.AddComponent<CameraLockArea>();
        area.cameraXMin = 27.1f;
        area.cameraXMax = 36.2f;
        for (int w = 1; w <= 2; w++)
        {
            var wave = new GameObject("Wave " + w);
            wave.transform.SetParent(root.transform, false);
            var bw = wave.AddComponent<BattleWave>();
            bw.activateEnemiesOnStart = true;
            battle.waves.Add(bw);
            for (int e = 0; e < 2; e++)
            {
                var fighter = new GameObject($"Song Pilgrim {w}.{e}");
                fighter.transform.SetParent(wave.transform, false);
                fighter.AddComponent<HealthManager>().hp = 30;
                fighter.SetActive(false);
            }
        }
        foreach (string ally in new[] { "Garmond Fighter", "Shakra Fighter", "Call Ally" })
            new GameObject(ally).transform.SetParent(root.transform, false);
    }

    /// <summary>The gauntlet's start box: the battle begins when the hero stands in it.</summary>
    sealed class StartRange : MonoBehaviour
    {
        void Update()
        {
            var box = GetComponent<BoxCollider2D>();
            var hero = HeroController.instance;
            if (hero != null && box.OverlapPoint(hero.transform.position)) GetComponentInParent<BattleScene>().StartBattle();
        }
    }
}
