/*
 * Practice controls for testing the fight. Config entries hold a spammed move, a phase lock, two
 * health locks and a recipe to replay, all shared as static fields. The decision code reads them
 * through Pick, Rune and PhaseLock. Build adds a Driver to him, which handles the keys, enforces
 * the locks and writes the status line each frame.
 */
namespace ThirdAcolyte.Boss;

using System.Collections.Generic;
using BepInEx.Configuration;
using ThirdAcolyte.Boss.Moves;
using ThirdAcolyte.Core;
using UnityEngine;

/// <summary>
/// Controls for testing. F7 spams the next move; F8 holds him in a phase with his health
/// snapped back inside its band each frame (his health is the true one, the boss healthbar
/// is yours); F9 turns both health locks on or off. A line at the top of the screen says
/// which are on. Turn them off before you judge a pattern.
/// </summary>
internal sealed class Practice : Part
{
    public override string Name => "Practice";

    /// <summary>
    /// The order matters, because the next-move key steps through these in declared order and wraps
    /// from WingEvade back to Off. Off must stay 0, since the wrap assigns 0.
    /// </summary>
    internal enum Move
    {
        Off,
        ReachSlash,
        SungBlade,
        SilkDome,
        Guard,
        StoopDive,
        RuneStoop,
        SungVanish,
        ChoirBurst,
        WingEvade,
    }

    private static ConfigEntry<Move> spam;
    private static ConfigEntry<int> lockPhase;
    private static ConfigEntry<bool> lockHornet, lockBoss, status;
    private static ConfigEntry<KeyboardShortcut> nextMove, nextPhase, locks;
    private static ConfigEntry<string> playRecipe;
    private static ConfigEntry<float> recipeEvery;

    public override void Bind(ConfigFile config)
    {
        spam = config.Bind("0. Practice", "SpamMove", Move.Off,
            "Every decision picks this move, wherever you stand (for testing). Off: the fight as designed.");
        lockPhase = config.Bind("0. Practice", "LockPhase", 0,
            new ConfigDescription("Hold him in this phase (1-3; no roars) with his health kept inside its band. 0: off.",
                new AcceptableValueRange<int>(0, 3)));
        lockHornet = config.Bind("0. Practice", "LockYourHealth", false,
            "Your health is refilled to full every frame.");
        lockBoss = config.Bind("0. Practice", "LockHisHealth", false,
            "His health is held where it was when you turned this on (never below 100).");
        status = config.Bind("0. Practice", "ShowStatus", true,
            "While any practice option is on, a line at the top of the screen says which.");
        nextMove = config.Bind("0. Practice", "NextMoveKey", new KeyboardShortcut(KeyCode.F7),
            "Spam the next move in the list (after the last: Off).");
        nextPhase = config.Bind("0. Practice", "NextPhaseKey", new KeyboardShortcut(KeyCode.F8),
            "Lock the next phase (off, 1, 2, 3, off...).");
        locks = config.Bind("0. Practice", "HealthLocksKey", new KeyboardShortcut(KeyCode.F9),
            "Turn both health locks on or off together.");
        playRecipe = config.Bind("0. Practice", "PlayRecipe", "",
            "For building effects: plays this recipe (recipes\\<name>.json) on him every RecipeEvery seconds. Empty: off.");
        recipeEvery = config.Bind("0. Practice", "RecipeEvery", 3f,
            "Seconds between PlayRecipe plays.");
    }

    /// <summary>The spammed move's tag to choose, or null if it is not ready now.</summary>
    internal static string Pick()
    {
        // While orbs or a ripple from an earlier cast are live, a spammed ChoirBurst or RuneStoop
        // is held back, and null tells the caller to wait.
        var busy = ChoirBurst.OrbsLive() || RuneLanding.RippleLive();
        if (spam.Value is Move.ChoirBurst or Move.RuneStoop && busy) return null;

        if (spam.Value == Move.WingEvade && !Moves.WingEvade.CanNow()) return null;

        // Event gives null for Off, so Pick is also null when nothing is spammed.
        return Event();
    }

    /// <summary>
    /// These are the same tags the phase roars queue, such as NUKE for phase 2 and BURST for phase
    /// 3.
    /// </summary>
    private static string Event() => spam.Value switch
    {
        Move.ReachSlash => "SLASH",
        Move.SungBlade => "CUT",
        Move.SilkDome => "DOME",
        Move.Guard => "GUARD",
        Move.StoopDive => "STOOP",
        Move.RuneStoop => "NUKE",
        Move.SungVanish => "VANISH",
        Move.ChoirBurst => "BURST",
        Move.WingEvade => "EVADE",
        _ => null,
    };

    /// <summary>Whether the spammed stoop is the rune one, or null when neither stoop is spammed.</summary>
    internal static bool? Rune() => spam.Value switch
    {
        Move.StoopDive => false,
        Move.RuneStoop => true,
        _ => null,
    };

    internal static int PhaseLock => lockPhase.Value;

    public override void Build(Kit k) => k.Self.AddComponent<Driver>().Kit = k;

    private sealed class Driver : MonoBehaviour
    {
        public Kit Kit;

        /// <summary>
        /// heldHp of -1 means no health is being held.
        /// </summary>
        private int maxHp, heldHp = -1;
        private float recipeT;
        private string line = "";
        private GUIStyle style;

        /// <summary>
        /// Full health is taken on his first frame, with a floor of 1 like the phase gates.
        /// </summary>
        private void Start() => maxHp = Mathf.Max(1, Kit.Health.hp);

        private void Update()
        {
            // One step per key press, for example Guard to StoopDive, and WingEvade to Off.
            if (nextMove.Value.IsDown()) spam.Value = spam.Value == Move.WingEvade ? 0 : spam.Value + 1;
            // Cycles 0, 1, 2, 3, then back to 0.
            if (nextPhase.Value.IsDown()) lockPhase.Value = (lockPhase.Value + 1) % 4;
            // If both locks are on, both turn off; otherwise both turn on, even when only one was
            // on.
            if (locks.Value.IsDown()) lockHornet.Value = lockBoss.Value = !(lockHornet.Value && lockBoss.Value);

            // The timer only runs while he has health, and it keeps its count across frames until
            // a play resets it.
            if (!string.IsNullOrEmpty(playRecipe.Value)
                && Kit.Health != null && Kit.Health.hp > 0)
            {
                recipeT += Time.deltaTime;
                if (recipeT >= recipeEvery.Value)
                {
                    recipeT = 0;
                    // The last argument is true when he faces the flipped way, matching his
                    // negative x scale.
                    Recipe.Play(playRecipe.Value, Kit.Self.transform,
                        Kit.Self.transform.localScale.x < 0);
                    ThirdAcolyte.Lab.LabBridge.Note(Kit.Self,
                        "practice: recipe " + playRecipe.Value + " played");
                }
            }

            var h = Kit.Health;
            if (h != null && h.hp > 0)
            {
                if (lockPhase.Value > 0)
                {
                    var p = lockPhase.Value;
                    // Notes only when the phase actually changes, not on every frame.
                    if (Kit.Phase != p) ThirdAcolyte.Lab.LabBridge.Note(Kit.Self, "phase " + p + " (practice lock)");
                    Kit.Phase = p;
                    // Bands keep his health clear of the gates that PhaseDue checks. With maxHp
                    // 200 and shares .75 and .4, phase 1 holds 151 to 200, phase 2 holds 81 to 150
                    // and phase 3 holds 1 to 80. As a result, no roar fires while the lock is on.
                    var top = p == 1 ? maxHp : Mathf.RoundToInt(maxHp * (p == 2 ? Phases.P2 : Phases.P3));
                    var low = p == 1 ? Mathf.RoundToInt(maxHp * Phases.P2) + 1 : p == 2 ? Mathf.RoundToInt(maxHp * Phases.P3) + 1 : 1;
                    h.hp = Mathf.Clamp(h.hp, low, top);
                }
                if (lockBoss.Value)
                {
                    // The held value is captured once, on the first frame the lock is on, and
                    // raised to at least 100. At 60 health it holds 100, so the next line lifts
                    // him to 100. Health is only ever raised here, never lowered.
                    if (heldHp < 0) heldHp = Mathf.Max(100, h.hp);
                    if (h.hp < heldHp) h.hp = heldHp;
                }
                else heldHp = -1;
            }
            // Refills only when she is below max, not every frame.
            if (lockHornet.Value && HeroController.instance != null
                && PlayerData.HasInstance && PlayerData.instance.health < PlayerData.instance.CurrentMaxHealth)
                HeroController.instance.RefillHealthToMax();

            var parts = new List<string>();
            if (spam.Value != Move.Off) parts.Add("spam " + spam.Value);
            if (lockPhase.Value > 0) parts.Add("phase " + lockPhase.Value + " locked");
            if (lockHornet.Value) parts.Add("your health locked");
            if (lockBoss.Value) parts.Add("his health locked");
            // An empty line tells OnGUI to draw nothing.
            line = parts.Count > 0
                ? "PRACTICE: " + string.Join(" · ", parts) + "    (F7 move, F8 phase, F9 health locks; F1 menu)"
                : "";
        }

        private void OnGUI()
        {
            if (!status.Value || line.Length == 0) return;
            // Built lazily inside OnGUI, because Unity only lets GUI.skin be read there. The font
            // grows with the screen, for example 21 at 1080 rows.
            style ??= new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.Max(14, Screen.height / 50),
                normal = { textColor = new(.95f, .88f, .7f) },
            };
            // The label starts a quarter of the way across and is 70% of the screen wide.
            GUI.Label(new(Screen.width * .25f, 8, Screen.width * .7f, 40), line, style);
        }
    }
}
