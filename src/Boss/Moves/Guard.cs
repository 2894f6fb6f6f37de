/*
 * Adds a parry move to the boss's PlayMaker state machine, plus a chance-based block of nail
 * swings outside that move. Prepare copies stock block and slash states under new names. Build
 * looks those copies up, rewires their transitions, times them from the settings, and adds the
 * antic, the answer fork and the plain block. Wire runs once every kit is built and links the fork
 * and the block answer to other moves' entry states. Roll is called on a hit and, through the
 * shared static raised flag and Raise/Lower, switches directional invincibility on the boss's
 * HealthManager.
 */
using System;
using BepInEx.Configuration;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Silksong.FsmUtil;
using UnityEngine;
using ThirdAcolyte.Core;

namespace ThirdAcolyte.Boss.Moves
{
    // Guard: his parry stance. He faces Hornet, raises his blade with the parry
    // cue (the prepare sound, the focus flash and the Parry Stance Flash along his
    // spear) and holds the stock block. A hit on the stance is answered with the
    // parry ding, the Parry Clash Effect and a hit-stop, then by his stock double
    // slash, or from TeleportFromPhase by the teleport strike.
    // Outside the stance, a swing in his idle or his slash's wind-up may simply be blocked.
    internal sealed class Guard : Part
    {
        /// <summary>
        /// The owner name passed to k.Copy, k.New and k.Began for the stance states. The riposte
        /// states use RebukeMove instead.
        /// </summary>
        public override string Name => "Guard";

        // The riposte: its wind-up (his stock Slash Antic), the blade, and the window after.
        private const string RebukeMove = "Rebuke";

        // The counter's cue, loaded from the game.
        private const string ParrySound = "hornet_parry";

        // The stock block's clang.
        private const string BlockStance = "song_reed_grand_defence_block_stance";

        /// <summary>
        /// Together with BlockEndSeconds, the plain block lasts 0.16666667 + 0.41666666 ≈ 0.583 s
        /// before Block Answer runs.
        /// </summary>
        private const float BlockHitSeconds = 0.16666667f; // Block Hit: 2 drawings at 12 fps
        private const float BlockEndSeconds = 0.41666666f; // Block End: 5 drawings at 12 fps

        /// <summary>
        /// Shared by Roll, Raise and Lower. It is true while the stance or a plain block holds his
        /// invincibility. Roll refuses to start while it is set, and Lower does nothing while it is
        /// clear.
        /// </summary>
        private static bool raised;
        private static float nextBlock; // no swing is blocked before this time (BlockCooldown)

        private static Kit kit; // the kit Roll reads

        /// <summary>
        /// Scale of the Spark Hit that is played only when the Parry Stance Flash clip is missing.
        /// </summary>
        private const float GlintScale = 1.8f;
        /// <summary>
        /// Rotation of the stance flash when he faces one way. The mirrored facing uses 180 − 54 =
        /// 126.
        /// </summary>
        private const float SpearAngle = 54f;

        /// <summary>
        /// Local offset of the fallback spark. TransformPoint turns it into world space, so the
        /// spark mirrors with his scale.
        /// </summary>
        private static readonly Vector3 SpearHead = new Vector3(0.6f, 2.4f, 0f);
        /// <summary>
        /// Local offset of the stance flash, converted through TransformPoint like SpearHead.
        /// </summary>
        private static readonly Vector3 StanceFlashAt = new Vector3(-0.6f, 0.8f, 0f);
        
        // Hornet's parry stance flash along his spear and the parry clash, drawn at these scales.
        private const float StanceFlashScale = 1.7f;
        private const float ClashScale = 1.9f;
        /// <summary>
        /// Local offset of the clash effect, placed in front of him through TransformPoint.
        /// </summary>
        private static readonly Vector3 ClashAt = new Vector3(-1.2f, 1f, 0f);

        /// <summary>
        /// The settings below are read through .Value when a state is entered, not when Build runs,
        /// so a changed value applies on the next use of the move.
        /// </summary>
        private static ConfigEntry<float> antic;
        private static ConfigEntry<float> hold;
        private static ConfigEntry<float> rebukeAntic;
        private static ConfigEntry<float> rebukeRecover;
        private static ConfigEntry<float> stanceEnd;
        private static ConfigEntry<int> rebukeDamage;
        private static ConfigEntry<int> teleportFrom;
        private static ConfigEntry<bool> counterTeleport;
        private static ConfigEntry<float> blockChance;
        private static ConfigEntry<float> blockCooldown;

        /// <summary>
        /// Registers every setting under the "Move: Guard" section and asks World.Borrow for the
        /// two parry clips. The clips are fetched later with Get when the stance opens and when it
        /// is hit.
        /// </summary>
        public override void Bind(ConfigFile config)
        {
            antic = config.Bind("Move: Guard", "AnticSeconds", 0.1f,
                                "Before the stance blocks (hittable). The cue plays at its start. Team Cherry's counters: 0.067-0.20 s.");
            hold = config.Bind("Move: Guard", "StanceSeconds", 0.6f,
                               "How long the stance blocks. Team Cherry's counters: 0.5-0.75 s.");
            stanceEnd = config.Bind("Move: Guard", "StanceEndSeconds", 0.17f,
                                    "After an unhit stance, before he acts again: his Block End's last two drawings (all five, 0.42 s, until 2026-10-19; Team Cherry's stances end in 0.13-0.2 s).");
            rebukeAntic = config.Bind("Move: Guard", "RebukeAnticSeconds", 0.25f,
                                      new ConfigDescription("The Rebuke's wind-up after the counter's flinch (0.17 s): his swing-back and backstep (4 drawings at 12 fps = 0.333 s, the default until 2026-10-19). The blade then comes 0.42 s after the clang, as Lace 1's and Phantom's ripostes (0.417 s; Second Sentinel 0.483).",
                                                            new AcceptableValueRange<float>(0.25f, 0.7f)));
            rebukeRecover = config.Bind("Move: Guard", "RebukeRecoverSeconds", 0.30f,
                                        "After the Rebuke's blade, before he can act again: its punish window (design 0.2-0.4 s).");
            rebukeDamage = config.Bind("Move: Guard", "RebukeDamage", 2,
                                       new ConfigDescription("Masks the Rebuke takes (a riposte: Team Cherry's are 1+1 = 2).",
                                                            new AcceptableValueRange<int>(1, 2)));
            World.Borrow.Ask<AudioClip>("hornet_parry_prepare", "sfxstatic_assets_shared");
            World.Borrow.Ask<AudioClip>(ParrySound, "sfxstatic_assets_laceboss");
            blockChance = config.Bind("Move: Guard", "BlockChancePerHit", 0.30f,
                                      new ConfigDescription("The chance a swing of her needle that lands in his idle or his slash's wind-up, from the front or above, is simply blocked (the game's own block: the tink, the needle thrown back). One swing only: his guard is down again at once. 0: never.",
                                                            new AcceptableValueRange<float>(0f, 1f)));
            blockCooldown = config.Bind("Move: Guard", "BlockCooldown", 3f,
                                        "After a block, no swing is blocked for this long (s).");
            counterTeleport = config.Bind("Move: Guard", "CounterTeleport", true,
                                          "A hit on his parry stance is answered by a one-off teleport strike from TeleportFromPhase (his Sung Vanish without its sung wind-up: the silk knot, the flash, he appears beside you and strikes once). Off: always his stock double slash.");
            teleportFrom = config.Bind("Move: Guard", "TeleportFromPhase", 2,
                                       new ConfigDescription("The phase from which a parried hit is answered by the teleport strike; before it, by his stock double slash (the owner, M5o: \"Phase 1 parry becomes his stock double slash. Phase 2/3 parries become teleports\").",
                                                            new AcceptableValueRange<int>(1, 4)));
        }

        /// <summary>
        /// Read by the fork together with the phase. When it is off, every parry is answered by the
        /// double slash.
        /// </summary>
        public static bool CounterTeleport => counterTeleport.Value;

        // On a hit: a nail swing in his idle or his slash's wind-up, from a blocking
        // direction, is blocked by chance (BlockChancePerHit), then not again for BlockCooldown.
        public static void Roll(HealthManager hm, HitInstance hit)
        {
            // Reads the static kit once. Before Build has run, kit is null and no swing is
            // blocked.
            Kit k = kit;
            // Ignores hits on another HealthManager, hits during the stance or a pending block
            // (raised), and hits while he is already invincible for another reason.
            if (k is null || hm != k.Health || raised || hm.IsInvincible) return;
            // Only nail swings that deal damage count, and only once the cooldown has run out.
            if (hit.AttackType != AttackTypes.Nail || hit.DamageDealt <= 0 || Time.time < nextBlock) return;
            string state = k.Fsm.ActiveStateName;
            // Matches the two states that get a BLOCKED HIT transition to Plain Block at the end
            // of Build.
            if (state != "Idle" && state != "Slash Antic") return;

            int dir = DirectionUtils.GetCardinalDirection(hit.GetActualDirection(hm.transform));
            // Raised before the roll. On success the guard stays up until Plain Block lowers it.
            // On failure Lower clears it at once, so he is not left invincible.
            Raise(k);
            if (hm.IsBlockingByDirection(dir, hit.AttackType, hit.SpecialType)
                && UnityEngine.Random.value < blockChance.Value)
            {
                // With the default cooldown of 3 and Time.time at 10, no swing can be blocked
                // before 13. A negative setting is clamped to 0.
                nextBlock = Time.time + Mathf.Max(0f, blockCooldown.Value);
                Lab.LabBridge.Note(k.Self, "guard: a swing blocked in " + state);
            }
            else Lower(k);
        }

        // Invincible from the side he faces.
        private static void Raise(Kit k)
        {
            // Without a HealthManager nothing is raised, so raised stays false and Lower has
            // nothing to undo.
            if (k.Health is null) return;
            raised = true;
            k.Health.IsInvincible = true;
            // The direction value is chosen by the sign of his x scale, so the invincible side
            // follows the way he faces.
            k.Health.InvincibleFromDirection = k.Self.transform.localScale.x > 0 ? 8 : 9;
        }

        public static void Lower(Kit k)
        {
            // Safe to call repeatedly. Only the first call after a Raise clears the flags.
            if (!raised || k.Health is null) return;
            raised = false;
            k.Health.IsInvincible = false;
            k.Health.InvincibleFromDirection = 0;
        }

        /// <summary>
        /// Runs before Build. Build fetches these copies with MustGetState, so any rename here must
        /// be matched there.
        /// </summary>
        public override void Prepare(Kit k)
        {
            k.Copy(Name, "Block", "Guard"); // the stance
            k.Copy(Name, "Block End", "Guard End"); // the close; its transition goes to MoveEnd
            k.Copy(RebukeMove, "Block Hit", "Guard Hit"); // the counter's flinch
            k.Copy(RebukeMove, "Slash Antic", "Rebuke Antic");
            // The riposte's final blade is the copied High Slash 1, named after the move itself.
            k.Copy(RebukeMove, "High Slash 1", RebukeMove);
            k.Copy(RebukeMove, "High Slash 2", "Rebuke Recover");
            k.Copy(RebukeMove, "Slash 1", "Riposte Slash 1");
            k.Copy(RebukeMove, "Slash 2", "Riposte Slash 2");
            k.Copy(RebukeMove, "High Slash Antic", "Riposte High Antic");
        }

        public override void Build(Kit k)
        {
            // Stored for Roll. Resetting raised and nextBlock means a fresh build starts with the
            // guard down and no cooldown.
            kit = k;
            raised = false;
            nextBlock = 0f;
            FsmState guard = k.Fsm.MustGetState("Guard");
            FsmState end = k.Fsm.MustGetState("Guard End");
            FsmState hit = k.Fsm.MustGetState("Guard Hit");
            FsmState rebukeAnticState = k.Fsm.MustGetState("Rebuke Antic");
            FsmState rebuke = k.Fsm.MustGetState(RebukeMove);
            FsmState rebukeRecoverState = k.Fsm.MustGetState("Rebuke Recover");

            // The antic: the cue and a hittable wind-up, then the stance.
            FsmState anticState = k.New(Name, "Guard Antic");
            // The branch point after a parried hit. It is owned by the riposte move, not the
            // stance.
            FsmState fork = k.New(RebukeMove, "Guard Fork");
            // The stock stance: no random events, no stock animation or sound, no evade out of it.
            foreach (SendRandomEventV4 random in guard.GetActionsOfType<SendRandomEventV4>()) random.Enabled = false;
            foreach (Tk2dPlayAnimation play in guard.GetActionsOfType<Tk2dPlayAnimation>()) play.Enabled = false;
            foreach (PlayAudioEvent sound in guard.GetActionsOfType<PlayAudioEvent>()) sound.Enabled = false;
            guard.RemoveTransition("EVADE");
            anticState.AddAction(new Do
            {
                What = "the Guard begins: he faces Hornet and raises his blade (Block from frame 3); his grunt (Boss/Voices)",
                Enter = () =>
                {
                    // Marks the move as begun, faces the hero and stops horizontal motion, keeping
                    // vertical velocity. The animation then starts at frame index 2 of Block.
                    k.Began(Name);
                    k.FaceHero();
                    if (k.Body != null) k.Body.linearVelocity = new Vector2(0f, k.Body.linearVelocity.y);
                    k.PlayFrom("Block", 2);
                }
            });
            // The initial value is overwritten on every entry by the Do just before it, which runs
            // first because it was added first.
            var guardWait = Steps.Wait(antic.Value); // hittable until the stance
            anticState.AddAction(new Do
            {
                What = "antic length from the settings",
                Enter = () =>
                {
                    guardWait.time.Value = antic.Value;
                }
            });
            anticState.AddAction(guardWait);
            anticState.AddTransition("FINISHED", guard.Name);
            // The stance flash along his spear and the clash, drawn in his arena;
            // without the stance flash, the Spark Hit stands in.
            Transform arena = k.Arena.transform;
            // Both effects are taken from the hero's own parry effects and parented to the arena.
            var stanceFlash = TkFx.FromHornet("Special Attacks/Parry Stance Flash", arena, 2, "Guard Stance Flash");
            var clash = TkFx.FromHornet("Special Attacks/Parry Clash Effect", arena, 2, "Guard Clash");
            tk2dSpriteAnimationClip stanceClip = stanceFlash.Clip("Parry Stance Flash");
            tk2dSpriteAnimationClip clashClip = clash.Clip("Parry Clash Effect");
            // Strikes exists only when the stance flash clip is missing. The cue code therefore
            // calls it with ?. and takes the spark branch only in that case.
            Strikes strikes = stanceClip is null ? new Strikes(k.Child("Slam Effect"), arena, 2) : null; // fallback: the Spark Hit, alone
            // The largest frame sizes at scale 1. They are used only in the log line below.
            Vector2 stanceScale = stanceFlash.Largest(stanceClip);
            Vector2 clangScale = clash.Largest(clashClip);
            ThirdAcolytePlugin.Log.LogInfo("guard: Hornet's parry layers (stance flash "
                               + (stanceClip is not null ? $"{stanceScale.x:0.0}x{stanceScale.y:0.0} u at scale 1, drawn {StanceFlashScale}x" : "not found: the Spark Hit instead")
                               + "; clash "
                               + (clashClip is not null ? $"{clangScale.x:0.0}x{clangScale.y:0.0} u at scale 1, drawn {ClashScale}x" : "not found")
                               + ")");
            // The parry cue as the stance opens.
            guard.InsertAction(0, new Do
            {
                What = "the stance: blocks from the front and above (stock); as it opens, Team Cherry's parry cue: hornet_parry_prepare, the white focus flash and Hornet's Parry Stance Flash along his spear, once; its length from the settings",
                Enter = () =>
                {
                    // Inserted at index 0 so it runs before the stock Wait, which then counts the
                    // configured hold instead of its own time.
                    if (guard.GetFirstActionOfType<Wait>() is Wait w) w.time.Value = hold.Value;
                    Transform self = k.Self.transform;
                    Sound.Play(World.Borrow.Get<AudioClip>("hornet_parry_prepare"), self.position);
                    k.Self.GetComponent<SpriteFlash>()?.flashFocusHeal();
                    // The layers face his facing.
                    bool facing = self.localScale.x < 0;
                    if (stanceClip is not null)
                    {
                        Vector3 p = self.TransformPoint(StanceFlashAt);
                        // Placed 0.3 off his z so the layer sorts apart from his sprite.
                        stanceFlash.Play(stanceClip, new Vector3(p.x, p.y, self.position.z - 0.3f),
                                         new Vector2(StanceFlashScale, StanceFlashScale), facing, facing ? 126f : SpearAngle);
                    }
                    else
                    {
                        Vector3 head = self.TransformPoint(SpearHead);
                        strikes?.Play("Spark Hit",
                                      new Vector3(head.x, head.y, self.position.z - 0.3f),
                                      facing ? 120f : 60f, GlintScale);
                    }
                }
            });
            // A hit on the stance goes to the counter; no hit, to the close.
            guard.ChangeTransition("BLOCKED HIT", hit.Name);
            // An unhit stance goes to Guard End, and Guard End goes to the kit's common MoveEnd.
            guard.ChangeTransition("FINISHED", end.Name);
            end.ChangeTransition("FINISHED", k.MoveEnd.Name);
            // Guard End's stock animations are disabled. The inserted action plays Block End from
            // frame index 3 instead, and Timed ends it after StanceEndSeconds.
            foreach (Tk2dPlayAnimationWithEvents action in end.GetActionsOfType<Tk2dPlayAnimationWithEvents>()) action.Enabled = false;
            foreach (Tk2dPlayAnimation play in end.GetActionsOfType<Tk2dPlayAnimation>()) play.Enabled = false;
            end.InsertAction(0, new Do
            {
                What = "the stance ends: Block End's last two drawings",
                Enter = () => k.PlayFrom("Block End", 3)
            });
            Timed(end, () => stanceEnd.Value, "the stance's end");
            // The flinch is fixed. With the default wind-up of 0.25 s, the first riposte slash
            // state begins 0.17 + 0.25 = 0.42 s after the clang.
            Timed(hit, () => 0.17f, "the counter's flinch (the block-hit drawing)");
            // The voice action is matched by its type name and disabled, so the riposte's wind-up
            // plays silently.
            foreach (FsmStateAction act in rebukeAnticState.Actions)
                if (act.GetType().Name == "AudioPlayRandomVoiceFromTable") act.Enabled = false;
            Timed(rebukeAnticState, () => rebukeAntic.Value, "the Rebuke's wind-up (his Slash Antic: swing-back and backstep)");
            // The counter: the guard down, the parry ding, the clash and the hit-stop.
            hit.InsertAction(0, new Do
            {
                What = "a hit on the stance: Hornet's parry ding and Parry Clash Effect in front of him; the counter's hit-stop (BossStun, 0.25 s)",
                Enter = () =>
                {
                    Transform self = k.Self.transform;
                    if (k.Body != null) k.Body.linearVelocity = new Vector2(0f, k.Body.linearVelocity.y);
                    // The guard is dropped as soon as the stance is hit, so he can be damaged
                    // during the counter.
                    Lower(k);
                    Sound.Play(World.Borrow.Get<AudioClip>(ParrySound), self.position);
                    if (clashClip is not null)
                    {
                        Vector3 clip = self.TransformPoint(ClashAt);
                        // Placed 0.31 off his z, different from the stance flash's 0.3, so the two
                        // layers do not share a depth.
                        clash.Play(clashClip, new Vector3(clip.x, clip.y, self.position.z - 0.31f),
                                   new Vector2(ClashScale, ClashScale), self.localScale.x > 0);
                    }
                    // The hit-stop is skipped when no GameManager exists.
                    if (GameManager.instance != null)
                        GameManager.instance.FreezeMoment(GlobalEnums.FreezeMomentTypes.BossStun, null);
                }
            });
            // Guard Hit hands over to the fork. With its stock animations handled by Timed, only
            // the 0.17 s timer decides when.
            hit.ChangeTransition("FINISHED", fork.Name);
            fork.AddAction(new Do
            {
                What = "the parry's answer by phase: from TeleportFromPhase the teleport strike (it arrives as his stoop when she is in the air); before it his stock double slash",
                Enter = () =>
                {
                    // With TeleportFromPhase at 2, a parry in phase 1 sends FINISHED into the
                    // double slash, and a parry in phase 2 or later sends TELEPORT. Both cases
                    // require CounterTeleport.
                    if (CounterTeleport && k.Phase >= teleportFrom.Value) k.Fsm.SendEvent("TELEPORT");
                    else k.Fsm.SendEvent("FINISHED");
                }
            });
            fork.AddTransition("FINISHED", rebukeAnticState.Name);
            // His stock double slash, its voice dropped, both blades' damage from the settings.
            rebukeAnticState.InsertAction(0, new Do
            {
                What = "the riposte begins (his stock double slash: low, then high); both blades' damage from the settings",
                Enter = () =>
                {
                    // Sets both slash colliders' damage on every entry, so a changed RebukeDamage
                    // applies to the next riposte.
                    k.Began(RebukeMove);
                    foreach (string path in new[] { "Slash Collider 1", "Slash Collider 2" })
                        if (k.Child(path) is GameObject slh && slh.GetComponent<DamageHero>() is DamageHero slhm) slhm.damageDealt = rebukeDamage.Value;
                }
            });
            FsmState riposte1 = k.Fsm.MustGetState("Riposte Slash 1");
            FsmState riposte2 = k.Fsm.MustGetState("Riposte Slash 2");
            FsmState highAntic = k.Fsm.MustGetState("Riposte High Antic");
            // The riposte chain runs Rebuke Antic, Riposte Slash 1, Riposte Slash 2, Riposte High
            // Antic, Rebuke, then Rebuke Recover, then MoveEnd.
            rebukeAnticState.ChangeTransition("FINISHED", riposte1.Name);
            riposte1.ChangeTransition("FINISHED", riposte2.Name);
            riposte2.ChangeTransition("FINISHED", highAntic.Name);
            highAntic.ChangeTransition("FINISHED", rebuke.Name);
            rebuke.ChangeTransition("FINISHED", rebukeRecoverState.Name);
            // The recovery's animation-event watchers are disabled, so only the wait added below
            // ends the state.
            foreach (Tk2dWatchAnimationEvents action in rebukeRecoverState.GetActionsOfType<Tk2dWatchAnimationEvents>()) action.Enabled = false;
            // As with the antic, the Do added next resets this wait's time on each entry before
            // the wait runs.
            var waitRebuke = Steps.Wait(rebukeRecover.Value);
            rebukeRecoverState.AddAction(new Do
            {
                What = "after the Rebuke: his slash recovery, held (the punish window)",
                Enter = () =>
                {
                    k.Play("Slash Recover");
                    waitRebuke.time.Value = rebukeRecover.Value;
                }
            });
            rebukeRecoverState.AddAction(waitRebuke);
            rebukeRecoverState.ChangeTransition("FINISHED", k.MoveEnd.Name);
            // Interrupted: the blades off, the layers quiet.
            k.OnInterrupt(() =>
            {
                // An interrupt can land mid-slash, so both colliders are switched off and the
                // parry effects are stopped.
                if (k.Child("Slash Collider 1") is GameObject s1) s1.SetActive(false);
                if (k.Child("Slash Collider 2") is GameObject s2) s2.SetActive(false);
                stanceFlash.Quiet();
                clash.Quiet();
            });
            // Reports the guard as available at any time.
            Hub.GuardReady = _ => true;
            // Registers the antic as this move's entry. Other code reaches it by the GUARD key,
            // and Wire reads the same Entry table.
            k.Entry["GUARD"] = anticState.Name;

            // The plain block: a swing blocked in his idle or his slash's wind-up
            // (Roll) plays his stock Block Hit and Block End, then he answers.
            FsmState plain = k.New(Name, "Plain Block");
            // Locals captured by Plain Block's Enter and Update. Both are reset on each Enter, so
            // a repeated block starts its timing from zero.
            float elapsed = 0f;
            bool ending = false;
            FsmState blocked = k.New(Name, "Block Answer");
            blocked.AddAction(new Do
            {
                What = "his stock block response: Hornet above him and his evade ready → the Wing Evade; else he decides",
                Enter = () => k.Fsm.SendEvent(
                    k.HeroAbove() && WingEvade.Ready(k) && k.Allows("Wing Evade", 1) ? "EVADE" : "FINISHED")
            });
            blocked.AddTransition("FINISHED", k.Decide.Name);
            plain.AddAction(new Do
            {
                What = "a blocked swing, in his idle or his slash's wind-up: his guard down at once (one swing negated), his stock Block Hit (2 drawings), then his stock Block End (5 drawings), then he decides",
                Enter = () =>
                {
                    elapsed = 0f;
                    ending = false;
                    // Roll left the guard raised to negate this swing. It is lowered here on
                    // entry, and again on Exit in case the state is left early.
                    Lower(k); // the negation is one swing only
                    k.FaceHero();
                    if (k.Body != null) k.Body.linearVelocity = new Vector2(0f, k.Body.linearVelocity.y);
                    k.Play("Block Hit");
                    Sound.Play(Sound.Loaded(BlockStance), k.Self.transform.position, 1f, 1f);
                },
                Update = () =>
                {
                    // Timing runs on deltaTime. Block End starts on the first frame at or past
                    // 0.1667 s, and the state finishes on the first frame at or past about 0.583
                    // s.
                    elapsed += Time.deltaTime;
                    if (!ending && elapsed >= BlockHitSeconds)
                    {
                        ending = true;
                        k.Play("Block End");
                    }
                    if (elapsed >= BlockHitSeconds + BlockEndSeconds) k.Fsm.SendEvent("FINISHED");
                },
                Exit = () => Lower(k)
            });
            plain.AddTransition("FINISHED", blocked.Name);
            // Gives Roll's two accepted states an exit to the plain block. Slash Antic gets one
            // only if the kit has that state.
            k.Fsm.MustGetState("Idle").AddTransition("BLOCKED HIT", plain.Name);
            FsmState slashAntic = k.Fsm.GetState("Slash Antic");
            if (slashAntic != null) slashAntic.AddTransition("BLOCKED HIT", plain.Name);
            // A second interrupt handler, so an interrupted stance or plain block never leaves him
            // invincible.
            k.OnInterrupt(() => // interrupted: the guard down
            {
                Lower(k);
            });
        }

        // Ends a state after a set time instead of on its animation's events or waits.
        private static void Timed(FsmState state, Func<float> seconds, string what)
        {
            // The state's animations no longer fire completion events, and its watchers and waits
            // are disabled. Only the added timer sends FINISHED.
            foreach (Tk2dPlayAnimationWithEvents play in state.GetActionsOfType<Tk2dPlayAnimationWithEvents>()) play.animationCompleteEvent = null;
            foreach (Tk2dWatchAnimationEvents watch in state.GetActionsOfType<Tk2dWatchAnimationEvents>()) watch.Enabled = false;
            foreach (Wait wait in state.GetActionsOfType<Wait>()) wait.Enabled = false;
            float t = 0f;
            float length = 0f;
            state.AddAction(new Do
            {
                What = what + ", timed",
                Enter = () =>
                {
                    t = 0f;
                    // The length is read through the delegate on each entry. At 60 fps a 0.17 s
                    // length ends on the eleventh frame (11 × 0.0167 ≈ 0.183).
                    length = seconds();
                },
                Update = () =>
                {
                    t += Time.deltaTime;
                    if (t >= length) state.Fsm.Event("FINISHED");
                }
            });
        }

        // Hooked up once every kit is built: the fork's ABOVE answer and the block answer's evade.
        public static void Wire(Kit k)
        {
            // Each link is added only when the other move registered its entry. Without ANTI AIR
            // the fork has no ABOVE exit, and without EVADE Block Answer has no EVADE exit.
            if (k.Entry.TryGetValue("ANTI AIR", out string launch))
            {
                k.Fsm.MustGetState("Guard Fork").AddTransition("ABOVE", launch);
            }
            if (k.Entry.TryGetValue("EVADE", out string air))
            {
                FsmState plain = k.Fsm.GetState("Block Answer");
                // Return ends Wire here. Nothing else remains to wire after this step.
                if (plain == null) return;
                plain.AddTransition("EVADE", air);
            }
        }
    }
}
