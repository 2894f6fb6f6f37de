/*
 * Swaps the Battle Scene of Hang_04 for a one-wave boss duel and lends the room's won flag in
 * memory so that saves still write its real value. On a transition, Travelling decides whether the
 * flag is lent as unbeaten. The loader postfix then forces the duel's scene, and the BattleScene
 * Awake prefix builds the new wave, ArenaInfo, camera bounds and start box before the game's own
 * Awake runs. LockInBattle and WaveStarted pass the fight's progress to the boss and to
 * LateBattleWatch. Lent keeps each loan keyed on a PlayerData object and puts a wrapping value
 * provider on the Json entry, while a SetBool postfix records the game's own writes during the
 * visit.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using HutongGames.PlayMaker;
using ThirdAcolyte.Boss;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ThirdAcolyte.World
{
    /// <summary>
    /// The duel in Hang_04, replacing the gauntlet the room's Battle Scene runs.
    /// </summary>
    internal static class HighHalls
    {
        /// <summary>
        /// Compared with the transition's destination in Travelling and with the scene that holds
        /// the later battle in StandDownLateBattle.
        /// </summary>
        public const string Room = "Hang_04";
        /// <summary>
        /// The additive scene holding the Battle Scene that is taken over; ForceLoad and TakeOver
        /// both match on this exact name.
        /// </summary>
        public const string BattleSceneName = "Hang_04_boss";

        /// <summary>The won flag the room's Battle Scene sets when its gauntlet is beaten.</summary>
        public const string BeatenFlag = "hang04Battle";

        /// <summary>The box under the Battle Scene whose crossing starts its fight.</summary>
        private const string StartTrigger = "Start Range";

        /// <summary>The later battle in the room, stood down while the duel is on.</summary>
        private const string LateBattle = "Battle Scene Act3";

        /// <summary>
        /// Names of direct children of the Battle Scene that are switched off only after the boss
        /// has spawned; a missing one is logged and skipped.
        /// </summary>
        private static readonly string[] StandDown = new string[] { "Garmond Fighter", "Shakra Fighter", "Call Ally" };

        /// <summary>
        /// Whether this fight is staged: the duel is live, and the save has not won the room or
        /// its won flag is lent out as unbeaten for this visit.
        /// </summary>
        private static bool Staged => Live && PlayerData.instance != null && (Lent.IsLent(BeatenFlag) || !PlayerData.instance.GetBool(BeatenFlag));

        /// <summary>
        /// Whether the duel is this load's business: the patches hold, the mod is on, its
        /// shelf is whole and no lab sweep is running.
        /// </summary>
        private static bool Live => working && Settings.Enabled.Value && Shelf.Ready && !ThirdAcolyte.Lab.LabBridge.Sweeping;

        /// <summary>Set when the room's patches were applied.</summary>
        private static bool working;

        /// <summary>
        /// Sets up the room's patches. If they will not hold, the room is left with its own gauntlet.
        /// </summary>
        public static void Init(Harmony harmony)
        {
            // working is set only once PatchAll returns, so any exception leaves Live false, and
            // ForceLoad, TakeOver and the lending in Travelling all do nothing.
            try
            {
                harmony.PatchAll(typeof(HighHallsPatches));
                working = true;
            }
            catch (Exception e)
            {
                ThirdAcolytePlugin.Log.LogError("high halls: the game's room code is not as expected, so the hall keeps its gauntlet: " + e.Message);
            }
        }

        /// <summary>
        /// Deactivates the room's later battle while it is active in this room.
        /// </summary>
        private static void StandDownLateBattle()
        {
            // FindObjectsInactive.Include searches every loaded scene, inactive objects too, so
            // the name, scene and active checks below do all of the filtering.
            foreach (BattleScene battle in Object.FindObjectsByType<BattleScene>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (battle == null || battle.name != LateBattle)
                {
                    continue;
                }

                // Objects that are already inactive are skipped, so the log line is written only
                // when something was actually switched off.
                if (battle.gameObject.scene.name != Room || !battle.gameObject.activeInHierarchy)
                {
                    continue;
                }

                // LateBattleWatch calls this every frame, so if the game turns the battle back on,
                // it is switched off again on the next Update.
                battle.gameObject.SetActive(false);
                ThirdAcolytePlugin.Log.LogInfo("high halls: the hall's black-thread battle stands down for this visit (its record untouched)");
            }
        }

        /// <summary>
        /// Decides the room's record for this visit: entering with the room won and rematches on,
        /// the won flag is lent as unbeaten; leaving, any loan is returned to the save.
        /// </summary>
        public static void Travelling(string destination)
        {
            // When the duel is not Live, or the destination is another scene, control falls to the
            // else branch, so any loan is returned even on a transition into this room while the
            // mod is off.
            if (destination == Room && Live)
            {
                // A loan already held for this save is kept as it is, and its Real value is not
                // read again.
                if (Lent.IsLent(BeatenFlag))
                {
                    return;
                }

                // On an unbeaten save nothing is lent: Staged is already true from the real flag,
                // and winning writes the real flag.
                if (!PlayerData.instance.GetBool(BeatenFlag))
                {
                    ThirdAcolytePlugin.Log.LogInfo("high halls: Hang_04's gauntlet isn't won on this save; he takes its place, and beating him wins the room");
                    return;
                }

                // When Rematch is off, or Lend fails its proof, no loan is made; the flag stays
                // true, Staged is false, and the room runs as the game has it.
                if (Settings.Rematch.Value && Lent.Lend(BeatenFlag, false))
                {
                    ThirdAcolytePlugin.Log.LogInfo("high halls: Hang_04 counts as unbeaten for this visit; the save keeps it beaten");
                    return;
                }
            }
            else if (Lent.IsLent(BeatenFlag))
            {
                // Return writes back Real, which GameWrote keeps up to date, so a change the game
                // made to the flag during the visit is what the save keeps.
                Lent.Return(BeatenFlag);
                // Read after Return, so this logs the restored value and not the lent one.
                ThirdAcolytePlugin.Log.LogInfo("high halls: left Hang_04; its record is back to " + (PlayerData.instance.GetBool(BeatenFlag) ? "beaten" : "unbeaten"));
            }
        }

        /// <summary>
        /// Whether the given scene must be loaded regardless of the loader's own test: only the
        /// duel's scene, and only while the duel is staged.
        /// </summary>
        public static bool ForceLoad(string scene) => scene == BattleSceneName && Staged;

        /// <summary>
        /// Replaces this room's gauntlet with the acolyte's duel, and keeps the game's run of the
        /// room when the duel cannot be set up.
        /// </summary>
        public static void TakeOver(BattleScene battle)
        {
            // The Awake prefix fires for every BattleScene, so the scene-name check limits the
            // takeover to the duel's scene, and Staged reads the loan that Travelling made
            // earlier.
            if (battle == null || battle.gameObject.scene.name != BattleSceneName || !Staged)
            {
                return;
            }

            // Both lists are dereferenced below: gates for the hall's bounds and waves for
            // switching off the game's fighters.
            if (battle.waves == null || battle.gates == null)
            {
                ThirdAcolytePlugin.Log.LogWarning("high halls: the Battle Scene is not built as expected; left alone");
                return;
            }

            // A mismatch is only logged; the takeover goes on with the room's own setPDBoolOnEnd.
            if (battle.setPDBoolOnEnd != BeatenFlag)
            {
                ThirdAcolytePlugin.Log.LogWarning("high halls: the Battle Scene marks \"" + battle.setPDBoolOnEnd + "\" when won, not \"" + BeatenFlag + "\"");
            }

            // left and right start at opposite extremes so that the first gate sets both; top
            // starts at the battle's own y.
            float left = float.MaxValue, right = float.MinValue, top = battle.transform.position.y;
            foreach (Transform gate in battle.gates.transform)
            {
                left = Mathf.Min(left, gate.position.x);
                right = Mathf.Max(right, gate.position.x);
                // top is overwritten on every gate, so the y of the last gate child is the one
                // used.
                top = gate.position.y;
            }

            // With no gates, left is still MaxValue and right is MinValue, so both collapse onto
            // the battle's x and the hall has zero width.
            if (left > right)
            {
                left = right = battle.transform.position.x;
            }

            // Standing floor under the hall's centre, found from above.
            RaycastHit2D ground = Physics2D.Raycast(new Vector2((left + right) / 2f, top + 2f), Vector2.down, 30f, LayerMask.GetMask("Terrain"));

            // Parented under the battle so that its transform's parent carries the ArenaInfo that
            // WaveStarted looks for; the spawn must put a HealthManager under it, as checked after
            // the spawn.
            GameObject waveObject = new GameObject("Wave Third Acolyte");
            waveObject.transform.SetParent(battle.transform, false);
            BattleWave wave = waveObject.AddComponent<BattleWave>();
            wave.startDelay = 0f;
            wave.remainingEnemyToEnd = 0;
            wave.activateEnemiesOnStart = true;

            // The ArenaInfo on the battle object is how GatesClosed, WaveStarted and
            // LateBattleWatch find the duel's data, and which battles they ignore.
            ArenaInfo arena = battle.gameObject.AddComponent<ArenaInfo>();
            arena.Battle = battle;
            arena.Wave = wave.transform;
            arena.Left = left;
            arena.Right = right;
            // The ray starts 2 units above top and reaches 30 down; on a miss the floor is taken
            // as top − 3, so with top 20 the floor is 17.
            arena.Floor = ground.collider != null ? ground.point.y : top - 3f;

            // The room's own camera stops, read off the CameraLockArea boxes under the Battle Scene.
            foreach (CameraLockArea lockArea in battle.GetComponentsInChildren<CameraLockArea>(true))
            {
                // A lock area with a negative bound is skipped completely: it is not logged, not
                // narrowed and not added to the arena's camera range.
                if (lockArea.cameraXMin < 0f || lockArea.cameraXMax < 0f)
                {
                    continue;
                }

                ThirdAcolytePlugin.Log.LogInfo($"high halls: the room's camera lock {lockArea.name}: x {lockArea.cameraXMin:0.0} to {lockArea.cameraXMax:0.0}");

                if (Settings.TightCamera.Value)
                {
                    float margin = Settings.CameraWallMargin.Value;
                    // The bounds only get tighter, never wider. With left 10, right 60 and margin
                    // 2, min becomes at least 10 + 0.7 + 14.6 − 2 = 23.3 and max at most 60 − 0.7
                    // − 14.6 + 2 = 46.7.
                    lockArea.cameraXMin = Mathf.Max(lockArea.cameraXMin, left + 0.7f + ArenaInfo.HalfScreen - margin);
                    lockArea.cameraXMax = Mathf.Min(lockArea.cameraXMax, right - 0.7f - ArenaInfo.HalfScreen + margin);
                    // If the hall is too narrow, for example left 10, right 35 and margin 0, min
                    // 25.3 passes max 19.7, and both are pinned to the centre 22.5.
                    if (lockArea.cameraXMin > lockArea.cameraXMax)
                    {
                        lockArea.cameraXMin = lockArea.cameraXMax = (left + right) / 2f;
                    }
                }

                // A NaN bound takes the first kept area's value; after that Min and Max widen the
                // arena's range to cover every kept area.
                arena.CameraMinX = float.IsNaN(arena.CameraMinX) ? lockArea.cameraXMin : Mathf.Min(arena.CameraMinX, lockArea.cameraXMin);
                arena.CameraMaxX = float.IsNaN(arena.CameraMaxX) ? lockArea.cameraXMax : Mathf.Max(arena.CameraMaxX, lockArea.cameraXMax);
            }

            GameManager game = GameManager.instance;
            // A missing game or gate name becomes "", which matches neither prefix, so the side is
            // then judged from the hero's position.
            string entry = (game != null && game.entryGateName != null) ? game.entryGateName : "";
            HeroController hero = HeroController.instance;
            // The gate name's prefix decides first. Failing that, the hero's x against Centre
            // decides, and with no hero the player counts as coming from the right. For example,
            // entry "door1" with the hero at x 40 and Centre 35 gives FromRight true.
            arena.FromRight = entry.StartsWith("right", StringComparison.Ordinal) || (!entry.StartsWith("left", StringComparison.Ordinal) && (hero == null || hero.transform.position.x > arena.Centre));
            arena.PlaceX = arena.Along(Settings.PlaceAt.Value);

            // If Spawn throws or leaves nothing with a HealthManager, the new wave object and
            // ArenaInfo are destroyed and battle.waves is never changed, so the game's Awake sees
            // its own gauntlet.
            try
            {
                Acolyte.Spawn(arena);
                // The check includes inactive children, so a boss spawned inactive still counts.
                if (waveObject.GetComponentInChildren<HealthManager>(true) == null)
                {
                    throw new InvalidOperationException("nothing to fight was put in the hall");
                }
            }
            catch (Exception e)
            {
                Object.Destroy(waveObject);
                Object.Destroy(arena);
                ThirdAcolytePlugin.Log.LogError($"high halls: the duel could not be set up, so the hall keeps its gauntlet: {e}");
                return;
            }

            // Only now does the game lose its waves, so a failed setup leaves the gauntlet whole.
            foreach (BattleWave vanilla in battle.waves)
            {
                // Null entries in the room's wave list are passed over.
                if (vanilla != null)
                {
                    vanilla.gameObject.SetActive(false);
                }
            }

            // Done after the spawn has succeeded, for the same reason as the waves: a failed setup
            // returns before anything is switched off.
            foreach (string name in StandDown)
            {
                Transform stander = battle.transform.Find(name);
                if (stander != null)
                {
                    stander.gameObject.SetActive(false);
                }
                else
                {
                    ThirdAcolytePlugin.Log.LogWarning("high halls: expected \"" + name + "\" under the Battle Scene, to stand it down; not found");
                }
            }

            // The list now holds only the new wave; the old waves stay in the hierarchy, inactive.
            battle.waves = new List<BattleWave> { wave };

            battle.noEndSlomo = true;
            // Called after the arena is fully filled in, because MoveStart reads Left, Right and
            // FromRight from it.
            MoveStart(battle, arena);
            Music.Stage(battle);

            // Added only on a rematch visit, where the flag is lent and the real save has the room
            // won.
            if (Settings.AfterBattleLook.Value && Lent.IsLent(BeatenFlag))
            {
                arena.gameObject.AddComponent<AfterBattleLook>();
            }

            // Put on the battle object so that its GetComponent<ArenaInfo> finds this arena.
            battle.gameObject.AddComponent<LateBattleWatch>();

            ThirdAcolytePlugin.Log.LogInfo($"high halls: the Third Acolyte replaces the gauntlet: hall x {arena.Left:0.0} to {arena.Right:0.0}, floor {arena.Floor:0.0}, camera x {arena.CameraMinX:0.0} to {arena.CameraMaxX:0.0}, player from the {(arena.FromRight ? "right" : "left")}, boss at x {arena.PlaceX:0.0}");

            ThirdAcolytePlugin.Log.LogInfo($"high halls: the room's own start: silent snapshot {(battle.snapshotSilent != null ? battle.snapshotSilent.name : "none")} (no start silence: {battle.noStartSilence}), pause {battle.battleStartPause:0.00} s, start clip {(battle.battleStartClip != null ? battle.battleStartClip.name : "none")} then {battle.battleStartClipPause:0.00} s, music {(battle.musicCueStart != null ? battle.musicCueStart.name : "none")}, snapshot {(battle.snapshotStart != null ? battle.snapshotStart.name : "none")} over {battle.snapshotStartTime:0.00} s; end music {(battle.musicCueEnd != null ? battle.musicCueEnd.name : "none")}");
        }

        /// <summary>
        /// Tells the acolyte's control machine that the room's gates have closed on the fight.
        /// </summary>
        public static void GatesClosed(BattleScene battle)
        {
            // LockInBattle fires for every Battle Scene; one without an ArenaInfo is not a
            // taken-over battle and is ignored here.
            ArenaInfo arena = battle.GetComponent<ArenaInfo>();
            if (arena == null || arena.Wave == null)
            {
                return;
            }

            // Inactive children are included, and every Acolyte under the wave gets the event.
            foreach (Acolyte acolyte in arena.Wave.GetComponentsInChildren<Acolyte>(true))
            {
                // An acolyte with no "Control" machine is skipped without a warning.
                PlayMakerFSM fsm = PlayMakerFSM.FindFsmOnGameObject(acolyte.gameObject, "Control");
                if (fsm != null)
                {
                    fsm.SendEvent(Acolyte.GatesClosed);
                }
            }
        }

        /// <summary>
        /// Stretches the room's start box so the battle starts when the player crosses the
        /// configured point of the hall.
        /// </summary>
        private static void MoveStart(BattleScene battle, ArenaInfo arena)
        {
            // Transform.Find with a plain name searches only the direct children of the battle.
            Transform trigger = battle.transform.Find(StartTrigger);
            BoxCollider2D box = trigger != null ? trigger.GetComponent<BoxCollider2D>() : null;
            if (trigger == null || box == null)
            {
                ThirdAcolytePlugin.Log.LogWarning("high halls: no \"Start Range\" box under the Battle Scene, so the battle starts where the room has it");
                return;
            }

            // The box runs from the configured point to 2 units past the wall opposite the
            // player's entry. For example, coming from the right with Left 10 and start 40, end is
            // 8, so from 8 and to 40.
            float start = arena.Along(Settings.GateLock.Value);
            float end = arena.FromRight ? arena.Left - 2f : arena.Right + 2f;
            float from = Mathf.Min(start, end), to = Mathf.Max(start, end);
            // A near-zero scale is treated as 1 to avoid dividing by it; the offset keeps the
            // scale's sign, while the size uses its magnitude.
            float scale = Mathf.Abs(trigger.lossyScale.x) > 0.001f ? trigger.lossyScale.x : 1f;
            // Local units are world units divided by scale. With from 8, to 40, trigger x 20 and
            // scale 2, the offset x is (24 − 20) / 2 = 2 and the size is 32 / 2 = 16, which spans
            // 8 to 40 in the world.
            box.offset = new Vector2(((from + to) / 2f - trigger.position.x) / scale, box.offset.y);
            box.size = new Vector2((to - from) / Mathf.Abs(scale), box.size.y);
            ThirdAcolytePlugin.Log.LogInfo($"high halls: the battle starts when the player crosses x {start:0.0}");
        }

        /// <summary>
        /// Keeps the room's later battle stood down until the duel has started and at least
        /// five seconds have passed.
        /// </summary>
        private sealed class LateBattleWatch : MonoBehaviour
        {
            /// <summary>
            /// Counts unscaled time, so a time scale of zero still lets the five seconds pass.
            /// </summary>
            private float watched;

            private void Update()
            {
                // Runs before the time check on every frame, so anything switched back on is stood
                // down again.
                HighHalls.StandDownLateBattle();

                watched += Time.unscaledDeltaTime;
                ArenaInfo arena = GetComponent<ArenaInfo>();
                // Stops only when both hold: more than 5 s have passed, and the arena has started
                // or is gone. If the duel never starts, this keeps running every frame.
                if (watched > 5f && (arena == null || arena.Started))
                {
                    enabled = false;
                }
            }
        }

        /// <summary>
        /// Shows the hall as after its battle: the drop lamp is brought down, and its machine's
        /// battle-end event is pointed at its final state.
        /// </summary>
        private sealed class AfterBattleLook : MonoBehaviour
        {
            /// <summary>
            /// Runs as a coroutine from Start, checking the lamp once a frame for at most 5 s of
            /// unscaled time.
            /// </summary>
            private System.Collections.IEnumerator Start()
            {
                // waited grows by one frame's unscaled time after each yield below.
                for (float waited = 0; waited < 5f; waited += Time.unscaledDeltaTime)
                {
                    GameObject lamp = GameObject.Find("Hang Battle Drop Lamp");
                    PlayMakerFSM fsm = lamp != null ? PlayMakerFSM.FindFsmOnGameObject(lamp, "Drop Control") : null;
                    string state = fsm != null ? fsm.ActiveStateName : "";
                    // A missing lamp or machine gives an empty state, and any state other than
                    // these two keeps the loop polling.
                    if (state == "Idle" || state == "Already Broken")
                    {
                        FsmState shown = fsm.Fsm.GetState("Already Broken");
                        FsmState end = fsm.Fsm.GetState("End Arena");
                        if (shown == null || end == null)
                        {
                            ThirdAcolytePlugin.Log.LogWarning("high halls: the lamp's machine has no \"Already Broken\" or \"End Arena\"; the hall keeps its lamp");
                            yield break;
                        }
                        int took = 0;
                        // Every global transition on the "FORUM BATTLE END" event is redirected to
                        // End Arena; took counts them, and a count of 0 still goes ahead.
                        foreach (FsmTransition transition in fsm.Fsm.GlobalTransitions)
                        {
                            if (transition.EventName == "FORUM BATTLE END")
                            {
                                transition.ToState = end.Name;
                                // The name and the state reference are both set so that the two
                                // stay matched.
                                transition.ToFsmState = end;
                                took++;
                            }
                        }
                        // Only an Idle lamp is forced down; one already in Already Broken is left
                        // where it is.
                        if (state == "Idle")
                        {
                            fsm.SetState(shown.Name);
                        }
                        ThirdAcolytePlugin.Log.LogInfo($"high halls: the hall as after its battle (lamp {(state == "Idle" ? "brought down" : "already down")}; {took} battle's-end pointed at End Arena)");
                        yield break;
                    }
                    yield return null;
                }

                // Reached only when 5 s pass without the lamp reaching either state.
                ThirdAcolytePlugin.Log.LogWarning("high halls: the lamp did not settle within 5 s; the hall keeps its lamp");
            }
        }
    }

    /// <summary>
    /// The game hooks the duel in this room rides on.
    /// </summary>
    internal static class HighHallsPatches
    {
        /// <summary>
        /// Decides the visit's record ahead of the scene transition.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(GameManager), nameof(GameManager.BeginSceneTransition))]
        private static void BeginSceneTransition(GameManager.SceneLoadInfo info)
        {
            // As a prefix this runs before the game starts its transition, so the loan is in place
            // before the destination loads; errors are logged and never reach the game.
            try
            {
                if (info != null)
                {
                    HighHalls.Travelling(info.SceneName);
                }
            }
            catch (Exception e)
            {
                ThirdAcolytePlugin.Log.LogError($"high halls: travelling: {e}");
            }
        }

        /// <summary>
        /// Forces the staged duel's scene to load, and to load without its alternative.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(SceneAdditiveLoadConditional), "TryTestLoad")]
        private static void TryTestLoad(SceneAdditiveLoadConditional __instance, ref bool __result)
        {
            try
            {
                // If the game already loads the main scene, there is nothing to change. Otherwise,
                // whether it loads nothing or loads the alternative, ForceLoad decides.
                if (__result && !__instance.loadAlt)
                {
                    return;
                }

                if (!HighHalls.ForceLoad(__instance.sceneNameToLoad))
                {
                    return;
                }

                // Both are set: loadAlt false picks the main scene, and a true result makes the
                // loader load it.
                __instance.loadAlt = false;
                __result = true;
            }
            catch (Exception e)
            {
                ThirdAcolytePlugin.Log.LogError($"high halls: loader: {e}");
            }
        }

        /// <summary>
        /// Replaces the game's own fight in the room with the acolyte's duel, before the
        /// battle scene's own code runs.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(BattleScene), "Awake")]
        private static void BattleSceneAwake(BattleScene __instance)
        {
            // An exception is logged and swallowed, so the game's Awake still runs on whatever
            // state TakeOver left.
            try
            {
                HighHalls.TakeOver(__instance);
            }
            catch (Exception e)
            {
                ThirdAcolytePlugin.Log.LogError($"high halls: taking over the battle: {e}");
            }
        }

        /// <summary>
        /// Passes the room's closed gates on to the acolyte.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(BattleScene), "LockInBattle")]
        private static void LockInBattle(BattleScene __instance)
        {
            try
            {
                // As a postfix this runs after the game's own lock-in, so the event reaches the
                // acolyte once the gates have closed.
                HighHalls.GatesClosed(__instance);
            }
            catch (Exception e)
            {
                ThirdAcolytePlugin.Log.LogError($"high halls: gates closed: {e}");
            }
        }

        /// <summary>
        /// Marks the duel started when its wave starts, and shows the boss title.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(BattleWave), "WaveStarted")]
        private static void WaveStarted(BattleWave __instance)
        {
            // Any wave whose parent carries ArenaInfo counts, which in practice is the new wave,
            // since the old ones are inactive.
            Transform parent = __instance.transform.parent;
            ArenaInfo arena = parent != null ? parent.GetComponent<ArenaInfo>() : null;
            // Started guards this so that the title shows only once per arena.
            if (arena == null || arena.Started)
            {
                return;
            }

            // LateBattleWatch waits for this flag before it stops.
            arena.Started = true;
            Title.Show(false);
        }
    }

    /// <summary>
    /// Save flags lent in memory: the game sees the lent value, while saves keep the real one.
    /// </summary>
    internal static class Lent
    {
        /// <summary>
        /// Writers build a new array under gate and swap the reference; Find, ForSave and IsLent
        /// read whichever array is current, without locking.
        /// </summary>
        private static volatile Loan[] loans = Array.Empty<Loan>();

        /// <summary>One field of one record, lent, with the value the game keeps under it.</summary>
        private sealed class Loan
        {
            public PlayerData Record = null!;

            public string Field = "";

            /// <summary>The game's own value under the loan, as the game last left it.</summary>
            public bool Real;
        }

        /// <summary>Set while this class writes a field itself.</summary>
        private static bool writing;
        /// <summary>
        /// Guard refuses every field while this is false.
        /// </summary>
        private static bool patched;
        /// <summary>
        /// Guards the changes to loans, the guarded cache and the walk in Rehook.
        /// </summary>
        private static readonly object gate = new();

        /// <summary>Whether each field was proven safe to lend, decided once per field.</summary>
        private static readonly Dictionary<string, bool> guarded = new();

        /// <summary>
        /// Sets up the save patches. If they will not hold, no flag is lent.
        /// </summary>
        public static void Init(Harmony harmony)
        {
            try
            {
                harmony.PatchAll(typeof(LentPatches));
                patched = true;
            }
            catch (Exception e)
            {
                ThirdAcolytePlugin.Log.LogError($"lent: the game's save code is not as expected, so no room state will be lent: {e.Message}");
            }
        }

        /// <summary>Whether a given field of the current save is lent out at the moment.</summary>
        public static bool IsLent(string field) => PlayerData.HasInstance && Find(PlayerData.instance, field) != null;

        /// <summary>
        /// Lends a field of the current save to the given value.
        /// </summary>
        /// <returns>Whether the field is now lent; false when it could not be proven safe to lend.</returns>
        public static bool Lend(string field, bool value)
        {
            // The first call for a field runs the proof; after that its cached answer is returned.
            if (!Guard(field))
            {
                return false;
            }

            // Loans are tied to this PlayerData object by reference, so a different PlayerData
            // object sees no loan.
            PlayerData record = PlayerData.instance;
            lock (gate)
            {
                if (Find(record, field) == null)
                {
                    // Only loans on this record are copied over, so making a loan drops loans held
                    // on any other PlayerData object.
                    List<Loan> taken = new List<Loan>();
                    foreach (Loan held in loans)
                    {
                        if (ReferenceEquals(held.Record, record))
                        {
                            taken.Add(held);
                        }
                    }
                    // Real is read from the live field before Write puts the lent value in below.
                    taken.Add(new Loan { Record = record, Field = field, Real = record.GetBool(field) });
                    loans = taken.ToArray();
                }
            }

            // Written outside the lock, and also when the field was already lent, in which case it
            // writes the lent value over the live one again.
            Write(record, field, value);
            return true;
        }

        /// <summary>
        /// Ends a loan: the field gets back the real value the game last wrote under it.
        /// </summary>
        public static void Return(string field)
        {
            if (!PlayerData.HasInstance)
            {
                return;
            }

            PlayerData record = PlayerData.instance;
            Loan taken;
            lock (gate)
            {
                taken = Find(record, field);
                if (taken == null)
                {
                    return;
                }

                // Removed from a copy that then replaces the array, so readers holding the old
                // array are not disturbed.
                List<Loan> held = new List<Loan>(loans);
                held.Remove(taken);
                loans = held.ToArray();
            }

            // The loan is gone before the write, so from then on ForSave passes the live value
            // through.
            Write(record, field, taken.Real);
        }

        /// <summary>The live loan on a record and field, if there is one.</summary>
        private static Loan? Find(PlayerData record, string field)
        {
            // Walks the array reference that is current when the loop starts.
            foreach (Loan loan in loans)
            {
                if (ReferenceEquals(loan.Record, record) && loan.Field == field)
                {
                    return loan;
                }
            }
            return null;
        }

        /// <summary>Sets a field without it being taken for a write by the game.</summary>
        private static void Write(PlayerData record, string field, bool value)
        {
            // While this is set, the SetBool postfix returns at once, so a lend write is never
            // taken for the game's own value.
            writing = true;
            try
            {
                record.SetBool(field, value);
            }
            finally
            {
                writing = false;
            }
        }

        /// <summary>
        /// Records the game's own write of a lent field as the real value under the loan.
        /// </summary>
        internal static void GameWrote(PlayerData record, string field, bool value)
        {
            // Writes made through Write, including those to the throwaway record, are ignored.
            if (writing)
            {
                return;
            }

            Loan? loan = Find(record, field);
            // Only lent fields are tracked, and a write of the same value changes nothing and is
            // not logged.
            if (loan == null || loan.Real == value)
            {
                return;
            }

            loan.Real = value;
            ThirdAcolytePlugin.Log.LogInfo($"lent: the game set {field} to {value} during the visit; that is kept");
        }

        /// <summary>The value a save must carry in place of the live one.</summary>
        internal static bool ForSave(object record, string field, bool live)
        {
            // record arrives as object because the value provider passes its target; the match is
            // by reference, as in Find.
            foreach (Loan loan in loans)
            {
                if (ReferenceEquals(loan.Record, record) && loan.Field == field)
                {
                    return loan.Real;
                }
            }
            // With no loan, the live value goes into the save unchanged.
            return live;
        }

        /// <summary>
        /// Whether a field can be lent: its save entry is hooked and a throwaway record proves
        /// that a save carries the real value under a loan and the live one without it.
        /// Decided once per field and reported once.
        /// </summary>
        private static bool Guard(string field)
        {
            // The proof runs under gate, so concurrent first calls for a field wait, and only one
            // of them runs it.
            lock (gate)
            {
            if (guarded.TryGetValue(field, out bool known))
            {
                return known;
            }

            // clean stays false on any exception, and that false is cached below, so a failed
            // field is never tried again.
            bool clean = false;
            try
            {
                if (!patched)
                {
                    throw new InvalidOperationException("save code not patched");
                }
                // Serializer() invokes CreateJsonObjects, whose postfix also runs Rehook, and then
                // the entry is hooked on the serializer it returns.
                Newtonsoft.Json.JsonSerializer serializer = LentPatches.Serializer();
                // Fails when the PlayerData contract has no entry for the field, the entry has no
                // value provider, or its type is not bool.
                if (!Hook(serializer, field))
                {
                    throw new InvalidOperationException("the save writer has no entry called " + field);
                }

                // The probe's live value is false, and a temporary loan claims the real value is
                // true, so a working hook must write true under the loan and false without it.
                PlayerData probe = new PlayerData();
                Write(probe, field, false);
                // held keeps the real array, and the finally block puts it back even if
                // serialising throws.
                Loan[] held = loans;
                List<Loan> taken = new List<Loan>(held) { new Loan { Record = probe, Field = field, Real = true } };
                loans = taken.ToArray();
                string shown;
                try
                {
                    shown = SaveDataUtility.SerializeSaveData<PlayerData>(probe, null);
                }
                finally
                {
                    loans = held;
                }

                string live = SaveDataUtility.SerializeSaveData<PlayerData>(probe, null);
                // A plain text match, as in "hang04Battle":true and "hang04Battle":false for the
                // room's flag.
                clean = shown.Contains($"\"{field}\":true") && live.Contains($"\"{field}\":false");
                if (!clean)
                {
                    throw new InvalidOperationException("the proof on a throwaway record failed");
                }
                ThirdAcolytePlugin.Log.LogInfo($"lent: {field} can be lent; proven that saves keep its real value");
            }
            catch (Exception e)
            {
                ThirdAcolytePlugin.Log.LogError($"lent: {field} will not be lent, because the save could not be kept clean: {e.Message}");
            }

            // Both outcomes are cached for the rest of the session.
            guarded[field] = clean;
            return clean;
            }
        }

        /// <summary>
        /// Puts this field's save entry on its own value provider if it is not there already.
        /// </summary>
        private static bool Hook(Newtonsoft.Json.JsonSerializer serializer, string field)
        {
            // Newtonsoft's GetClosestMatchProperty tries an exact name and then an ignore-case
            // match, and any null along the chain gives a null entry.
            Newtonsoft.Json.Serialization.JsonProperty? entry = (serializer?.ContractResolver.ResolveContract(typeof(PlayerData)) as Newtonsoft.Json.Serialization.JsonObjectContract)?.Properties.GetClosestMatchProperty(field);
            if (entry == null || entry.ValueProvider == null || entry.PropertyType != typeof(bool))
            {
                return false;
            }

            // An entry already wrapped is left alone, so repeated hooks never stack providers.
            if (entry.ValueProvider is not Provider)
            {
                entry.ValueProvider = new Provider(entry.ValueProvider, field);
            }
            return true;
        }

        /// <summary>Puts every proven field's entry back on its hook after the serialiser is rebuilt.</summary>
        internal static void Rehook(Newtonsoft.Json.JsonSerializer serializer)
        {
            // Only fields that passed the proof are re-hooked; an error on one is logged, and the
            // loop goes on to the rest.
            lock (gate)
            {
            foreach (KeyValuePair<string, bool> certified in guarded)
            {
                if (!certified.Value)
                {
                    continue;
                }

                try
                {
                    Hook(serializer, certified.Key);
                }
                catch (Exception e)
                {
                    ThirdAcolytePlugin.Log.LogError($"lent: re-guarding {certified.Key}: {e.Message}");
                }
            }
            }
        }

        /// <summary>
        /// A save entry's value provider that gives the real value of a lent field.
        /// </summary>
        private sealed class Provider : Newtonsoft.Json.Serialization.IValueProvider
        {
            private readonly Newtonsoft.Json.Serialization.IValueProvider inner;
            private readonly string field;

            public Provider(Newtonsoft.Json.Serialization.IValueProvider inner, string field)
            {
                this.inner = inner;
                this.field = field;
            }

            public object? GetValue(object target)
            {
                // Non-bool values pass through as they are; a bool goes through ForSave, which
                // swaps in Real for a lent record.
                object? value = inner.GetValue(target);
                if (value is not bool live)
                {
                    return value;
                }

                return Lent.ForSave(target, field, live);
            }

            /// <summary>
            /// Loading goes straight to the inner provider, so a loan affects only what is written.
            /// </summary>
            public void SetValue(object target, object? value) => inner.SetValue(target, value);
        }
    }

    /// <summary>The save hooks the loans rely on.</summary>
    internal static class LentPatches
    {
        /// <summary>
        /// A reference to SaveDataUtility's private static _serializer, resolved once when this
        /// class is initialised.
        /// </summary>
        private static readonly AccessTools.FieldRef<Newtonsoft.Json.JsonSerializer> serializer = AccessTools.StaticFieldRefAccess<Newtonsoft.Json.JsonSerializer>(AccessTools.Field(typeof(SaveDataUtility), "_serializer"));

        /// <summary>
        /// The reflected CreateJsonObjects method; Harmony patches the method itself, so this call
        /// also runs the postfix below.
        /// </summary>
        private static readonly System.Reflection.MethodInfo create = AccessTools.Method(typeof(SaveDataUtility), "CreateJsonObjects")!;

        internal static Newtonsoft.Json.JsonSerializer Serializer()
        {
            // Builds the serializer first, so the field read next holds the instance that saves
            // will use.
            create.Invoke(null, null);
            return serializer();
        }

        /// <summary>
        /// Re-hooks the lent entries whenever the game rebuilds its serialiser.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(SaveDataUtility), "CreateJsonObjects")]
        private static void CreateJsonObjects() => Lent.Rehook(serializer());

        /// <summary>
        /// Fires after every SetBool on any PlayerData, and GameWrote filters out this class's own
        /// writes and fields that are not lent.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlayerData), nameof(PlayerData.SetBool))]
        private static void SetBool(PlayerData __instance, string boolName, bool value) => Lent.GameWrote(__instance, boolName, value);
    }

    /// <summary>
    /// Hosts coroutines on one hidden GameObject, made on first use and kept across scene loads.
    /// </summary>
    internal sealed class Runner : MonoBehaviour
    {
        private static Runner? instance;

        public static Coroutine Run(System.Collections.IEnumerator routine)
        {
            // Unity's == also treats a destroyed holder as null, so a lost holder is made again on
            // the next call.
            if (instance == null)
            {
                GameObject holder = new GameObject("ThirdAcolyte Runner") { hideFlags = HideFlags.HideAndDontSave };
                DontDestroyOnLoad(holder);
                instance = holder.AddComponent<Runner>();
            }

            // Every routine runs on the single shared instance.
            return instance.StartCoroutine(routine);
        }
    }
}
