/*
 * Binds the mod's settings to BepInEx config entries and, when the plugin wakes, sets up its log,
 * settings, effect recipes and Harmony patches. Awake binds Settings before anything else is set
 * up, so the static entries are filled before the patches and initialisers that follow. Each
 * frame, Update passes control to Recipe.Tick, and OnDestroy removes every patch made under the
 * plugin's Id.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.IO;
using ThirdAcolyte.Boss;
using ThirdAcolyte.Core;
using ThirdAcolyte.World;

namespace ThirdAcolyte
{
    /// <summary>
    /// Static holders for the config entries. Each stays null until Bind runs, so reading one
    /// earlier throws a NullReferenceException.
    /// </summary>
    internal static class Settings
    {
        public static ConfigEntry<bool> Enabled, Rematch, AfterBattleLook, TightCamera, LogHitches, LogNotes, LiveRecipes;
        public static ConfigEntry<float> PlaceAt, GateLock, CameraWallMargin;
        public static ConfigEntry<int> Health;
        public static ConfigEntry<string> NeedleScale;

        public static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("1. General", "Enabled", true,
                "The Third Acolyte takes the High Halls gauntlet's place (and, late in the game, the hall's " +
                "black-thread fight's); beating him wins the room. Off = the game as shipped (takes effect on the " +
                "next room load).");
            Rematch = config.Bind("2. Arena", "Rematch", true,
                "Fight him again on every visit once the room is won. The room is only made to look unbeaten while " +
                "you are in it; your save keeps saying won. Off = once won, the room stays as your save has it.");
            // AcceptableValueRange keeps the saved value between 0.30 and 0.90. It is a share of
            // the way across the hall from the entry gate, the same measure ArenaInfo.Along turns
            // into a world x.
            PlaceAt = config.Bind("2. Arena", "PlaceAt", 0.70f,
                new ConfigDescription("Where he stands, as a share of the way across the hall from the gate you came in by.",
                    new AcceptableValueRange<float>(0.30f, 0.90f)));
            // Also a share from the entry gate, limited to 0.10-0.80. With both defaults, the
            // gates shut at 0.45 of the way across, short of the 0.70 where he stands.
            GateLock = config.Bind("2. Arena", "GateLock", 0.45f,
                new ConfigDescription("How far across the hall, from the gate you came in by, you walk before the " +
                    "gates shut and the fight starts.",
                    new AcceptableValueRange<float>(0.10f, 0.80f)));
            AfterBattleLook = config.Bind("2. Arena", "AfterBattleLook", true,
                "The hall as it is once its gauntlet is beaten: the great lamp already fallen, the light down. Off = " +
                "the lamp hangs lit and falls when he dies.");
            TightCamera = config.Bind("2. Arena", "TightCamera", true,
                "Narrow the battle camera's slide so it only ever goes far enough to show each gate (x 28.6-34.4 in this hall, " +
                "before CameraWallMargin), so less of the floor is ever off screen. Off = the room's own 27.1-36.2.");
            CameraWallMargin = config.Bind("2. Arena", "CameraWallMargin", 2.5f,
                "How far past the gate's inner face the camera may slide (never past the room's own lock): with " +
                "none, Hornet at a wall stood at the very edge of the screen, her light there and the far side " +
                "dark. 2.5 = the room's own lock in this hall (27.1-36.2).");
            // BepInEx clamps a value outside 100-3000 into that range.
            Health = config.Bind("3. Boss", "Health", 935,
                new ConfigDescription("His health. With NeedleDamageScale's default, 85 needle hits kill him at " +
                    "needle 13, 17 and 21 (11 each); 94 at needle 9, 134 at 5. Second Sentinel takes 73 / 67 / 58, " +
                    "First Sinner 93 / 77 / 62. Phase thresholds are shares of this.",
                    new AcceptableValueRange<int>(100, 3000)));
            // Kept as text: five comma-separated factors, one per needle level, in the order 5, 9,
            // 13, 17 and 21 damage.
            NeedleScale = config.Bind("3. Boss", "NeedleDamageScale", "1.40, 1.10, 0.85, 0.65, 0.53",
                "How much of a needle hit he takes at each needle level (5 / 9 / 13 / 17 / 21 damage), as every " +
                "boss's health manager scales it. The first three are Second Sentinel's (his Citadel sibling); the " +
                "last two flattened so needle 13, 17 and 21 all hit for 11 (the owner: the highest three needles " +
                "need the same hits). Second Sentinel 1.40, 1.10, 0.85, 0.70, 0.65; Last Judge 1.20, 1.00, 0.85, " +
                "0.75, 0.70. All 1 from the third: the common Grand Reed's (until 2026-10-19).");
            LogHitches = config.Bind("9. Development", "LogHitches", false,
                "Log every frame longer than 50 ms and every slow section of the mod's own work (for finding stutters).");
            // Applied once here from the value already in the file. The handler below fires only
            // on later changes, so without this line a saved true would not turn logging on until
            // the setting changed.
            Clock.On = LogHitches.Value;
            LogNotes = config.Bind("9. Development", "LogNotes", false,
                "Write the fight's notes (every decision and beat) into the log even without BossLab installed.");
            LogHitches.SettingChanged += (_, _) => Clock.On = LogHitches.Value;
            LiveRecipes = config.Bind("9. Development", "LiveRecipes", false, "Testing only: read the effect recipes from the plugin folder's recipes\\ again whenever a file there changes, or on F10, to tune effects in the running game (takes effect on the next start). Off: the built-in recipes, with any file in recipes\\ read once at start.");
        }
    }

    [BepInPlugin(Id, "ThirdAcolyte", "1.0.0")]
    [BepInDependency("org.silksong-modding.fsmutil", BepInDependency.DependencyFlags.HardDependency)]
    public class ThirdAcolytePlugin : BaseUnityPlugin
    {
        public const string Id = "io.github.garlero.thirdacolyte";

        public static string Name => "ThirdAcolyte";
        public static string Version => "1.0.0";

        internal static BepInEx.Logging.ManualLogSource Log;
        private Harmony _harmony;

        private void Awake()
        {
            // Set first, so everything called below, Borrow's log lines included, can write
            // through this static log source.
            Log = Logger;
            Settings.Bind(Config);
            Brain.Bind(Config);
            Marks.Bind(Config);
            // Info.Location is the plugin's own assembly path. If no folder can be taken from it,
            // the BepInEx plugins folder is used instead.
            Recipe.Load(Path.GetDirectoryName(Info.Location) ?? Paths.PluginPath);

            // Patches are made under the plugin's Id, which lets UnpatchSelf in OnDestroy remove
            // only this mod's patches.
            _harmony = new Harmony(Id);
            _harmony.PatchAll(typeof(Hooks));
            _harmony.PatchAll(typeof(StunCounter));
            _harmony.PatchAll(typeof(Title));
            Lent.Init(_harmony);
            HighHalls.Init(_harmony);
            Shelf.Init();
            // Added to the plugin's own game object, so the component lives as long as the plugin
            // does.
            gameObject.AddComponent<Clock.Hitches>();

            Log.LogInfo($"{Name} {Version} loaded");
        }

        /// <summary>
        /// Runs every frame, so Recipe.Tick is polled once per frame for the whole session.
        /// </summary>
        private void Update() => Recipe.Tick();

        private void OnDestroy()
        {
            _harmony.UnpatchSelf();
        }
    }
}
