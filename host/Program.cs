// The host example: does BepInEx's part and the game's and no more. It puts the built plug-in in
// BepInEx's plugins folder under --root (by default BepInEx beside this program), finds its
// [BepInPlugin] class there (and, with --bosslab, the Boss Lab stand-in's beside it), gives each a
// game object, loads the title screen and then the High Halls, walks the hero into the hall so
// its battle begins, and hits whatever has health in the battle on a timer. --won starts from a
// save where the hall is already won. Key names typed on standard input (F7, F8, F9, F10) are
// pressed one a frame, in the order typed. The plug-in's log is printed, and the text drawn on
// the screen each time it changes.
//   dotnet run --project host [-- --root DIR] [--bosslab] [--won] [--seconds N]
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx;
using UnityEngine;

public static class Host
{
    public static int Main(string[] args)
    {
        float seconds = args.SkipWhile(a => a != "--seconds").Skip(1).Select(float.Parse).FirstOrDefault(240f);
        var keys = new ConcurrentQueue<KeyCode>();
        var reader = new System.Threading.Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;)
                if (Enum.TryParse(line.Trim(), true, out KeyCode key)) keys.Enqueue(key);
        }) { IsBackground = true };
        reader.Start();

        string root = args.SkipWhile(a => a != "--root").Skip(1).FirstOrDefault() ?? Path.Combine(AppContext.BaseDirectory, "BepInEx");
        Start(root, args.Contains("--bosslab"));
        PlayerData.instance.hang04Battle = args.Contains("--won");
        Walk();
        string shown = null;
        for (float t = 0f, next = 0f; t < seconds && !Won(); t += 1f / 60f)
        {
            if (keys.TryDequeue(out KeyCode key)) Input.Press(key);
            if (t >= next) { Hit(); next = t + 0.5f; }
            Engine.Step();
            if (GUI.LastLabel != shown && (shown = GUI.LastLabel) != null) Console.WriteLine("screen: " + shown);
        }
        Engine.Run(6f);
        Console.WriteLine(Won() ? "host: the hall's battle is won" : "host: the hall's battle is not won");
        return 0;
    }

    /// <summary>BepInEx's part: the plug-ins' game object; then the game starts at its title screen.</summary>
    public static void Start(string root, bool bossLab)
    {
        Paths.BepInExRootPath = root;
        Paths.ConfigPath = Path.Combine(root, "config");
        Paths.PluginPath = Path.Combine(root, "plugins");
        string folder = Directory.CreateDirectory(Path.Combine(Paths.PluginPath, "ThirdAcolyte")).FullName;
        File.Copy(Path.Combine(AppContext.BaseDirectory, "ThirdAcolyte.dll"), Path.Combine(folder, "ThirdAcolyte.dll"), true);
        World.Build();
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        var plugins = new AssemblyLoadContext("plugins").LoadFromAssemblyPath(Path.Combine(folder, "ThirdAcolyte.dll")).GetTypes();
        if (bossLab) plugins = typeof(World).Assembly.GetTypes().Concat(plugins).ToArray();
        foreach (Type plugin in plugins)
            if (plugin.GetCustomAttribute<BepInPlugin>() != null) manager.AddComponent(plugin);
        UnityEngine.SceneManagement.SceneManager.LoadScene("Menu_Title");
        Engine.Run(3f);
    }

    /// <summary>The player's part: travels to the High Halls and walks in until the gates shut.</summary>
    public static void Walk()
    {
        GameManager.instance.BeginSceneTransition(new GameManager.SceneLoadInfo { SceneName = "Hang_04", EntryGateName = "left1" });
        Engine.Run(1f);
        Transform hero = HeroController.instance.transform;
        for (int frame = 0; frame < 60 * 20 && Battle() is not { started: true }; frame++)
        {
            hero.position += new Vector3(0.15f, 0f, 0f);
            Engine.Step();
        }
    }

    public static BattleScene Battle() => UnityEngine.Object.FindFirstObjectByType<BattleScene>();

    public static bool Won() => Battle() is { completed: true };

    /// <summary>A needle hit of 13 on whatever fights in the battle's current wave, from the side the hero stands on.</summary>
    public static void Hit()
    {
        foreach (HealthManager target in Battle()?.GetComponentsInChildren<HealthManager>() ?? [])
        {
            if (target.isDead) continue;
            bool fromLeft = HeroController.instance.transform.position.x < target.transform.position.x;
            target.Hit(new HitInstance { Source = HeroController.instance.gameObject, AttackType = AttackTypes.Nail, DamageDealt = 13, Direction = fromLeft ? 0f : 180f });
            return;
        }
    }
}
