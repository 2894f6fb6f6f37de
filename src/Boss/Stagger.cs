/*
 * Drives the boss's stagger from hit to recovery, and shows his title card. Bind must run first,
 * since every config entry stays null until then. StunCounter adds up the stun damage each "Third
 * Acolyte" object takes and, once the total passes HitMax, sends STUN to his Control machine.
 * Build wires that global STUN into four states, Stun Start, Stunned, Stun Damage and Stun
 * Recover, and those states share the locals captured in Build (left, knockLeft, fell, landed,
 * dazed). Title patches Language.Get so the THIRD_ACOLYTE keys answer with his name, then drives
 * the area title machine to show them.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using ThirdAcolyte.Core;
using HarmonyLib;
using ThirdAcolyte.Lab;
using Silksong.FsmUtil;
using UnityEngine;
using ThirdAcolyte.World;

namespace ThirdAcolyte.Boss
{
    /// <summary>
    /// The fight's rest: hit enough and he goes down for a while; each hit while he lies there cuts it short.
    /// His body still hurts (1 mask) while he is down unless BodyHurtsWhileDown is off. His landing is either a warrior's
    /// standing land (hornet_ground_land) or his corpse's landing beat. The game's boss stun sting releases him.
    /// </summary>
    internal sealed class Stagger : Part
    {
        /// <summary>
        /// Read by StunCounter on each hit; when off, the counter still adds up but never sends
        /// STUN.
        /// </summary>
        public static bool On => on.Value;
        public static int HitMax => hitMax.Value;

        /// <summary>
        /// Assigned only in Bind; reading Value before Bind runs throws a NullReferenceException.
        /// </summary>
        static ConfigEntry<bool> on = null!, bodyDown = null!;
        static ConfigEntry<int> hitMax = null!;
        static ConfigEntry<float> time = null!, cut = null!,
            knockBack = null!, knockUp = null!;
        static ConfigEntry<bool> standingLand = null!;

        public override string Name => "Stagger";

        public override void Bind(ConfigFile config)
        {
            on = config.Bind("4. Stagger", "On", true,
                "He staggers after enough hits: the fight's built-in rest, long enough for a heal.");
            // StunCounter compares Total > HitMax, so at 20, with 1 per hit, hits 1 to 20 bring
            // the total to 20 and the 21st makes it 21, which triggers the stagger.
            hitMax = config.Bind("4. Stagger", "HitMax", 20,
                new ConfigDescription("Stun Hit Max: he staggers on the hit after this many (20 = the 21st: Crust King Khann's and the " +
                    "Watcher at the Edge's, the game's highest; Act 2 duelists 14-15).", new AcceptableValueRange<int>(5, 40)));
            time = config.Bind("4. Stagger", "Seconds", 1.5f,
                new ConfigDescription("How long he stays down if not hit: Phantom's 1.5 s, the game's shortest (every other boss 2.0). A heal (1.37 s) still fits.",
                new AcceptableValueRange<float>(0.5f, 5f)));
            cut = config.Bind("4. Stagger", "CutPerHit", 0.75f,
                new ConfigDescription("Each hit while he is down shortens it by this much: Seth's second stun's 0.75 s (the game's standard 0.25). At " +
                    "a swing every 0.41 s, 2 hits end it.", new AcceptableValueRange<float>(0f, 1f)));
            knockBack = config.Bind("4. Stagger", "KnockBack", 8f, "The blow throws him back this fast (u/s) while he's in the air (he stops dead on landing).");
            // The throw lasts 2 * KnockUp / 60 seconds: at 11 that is about 0.37 s, and at 0 the
            // timer never starts.
            knockUp = config.Bind("4. Stagger", "KnockUp", 11f, "…and up this fast (u/s): a short hop (0.37 s), landing as he buckles (0 = no hop, no throw).");
            bodyDown = config.Bind("4. Stagger", "BodyHurtsWhileDown", true, "His body still hurts (1 mask) while he is staggered. Off: harmless while down (the bible's law 13 'stunned 0').");
            // The release sting requested here is the clip that World.Borrow.Get fetches when he
            // rises.
            Borrow.Ask<AudioClip>("boss_stun_ss_release", "sfxstatic_assets_shared");
            standingLand = config.Bind("4. Stagger", "StandingLand", true,
                "His stagger's landing is a warrior's standing stun land (hornet_ground_land, as Lace's and Phantom's). Off: his corpse's " +
                "body-on-the-floor composite (slam, big_enemy_corpse_ground_land, Enemy Kill shake).");
            // FeetLand is the clip that Land picks through Sound.Pick when StandingLand is on.
            Borrow.Ask<AudioClip>(FeetLand, "herosfxstatic_assets_all");
        }

        // hornet_ground_land: the hero's feet-on-the-ground land.
        const string FeetLand = "hornet_ground_land";
        // DazedEffect Marker's place in his own frame.
        static readonly Vector3 DazedAt = new Vector3(0.25f, 1.9f, -0.1f);

        /// <summary>
        /// Builds the three Stagger clips first, then the four stun states, and ends by binding
        /// them to the global STUN event.
        /// </summary>
        public override void Build(Kit k)
        {
            // His winded pose: two Rest 2 frames, up again by three Wake 2 frames, struck in Block Hit's two frames.
            // Without them: the old slump (antic, into_crawl, crawl_idle).
            string rest1 = Clips.DrawingName(k.Self, "Rest 2", 2);
            // DrawingName yields null for a missing frame; the null checks below pick the pose set
            // from that.
            string rest2 = Clips.DrawingName(k.Self, "Rest 2", 3);
            string wake1 = Clips.DrawingName(k.Self, "Wake 2", 1);
            string wake2 = Clips.DrawingName(k.Self, "Wake 2", 2);
            string wake3 = Clips.DrawingName(k.Self, "Wake 2", 3);
            string struck1 = Clips.DrawingName(k.Self, "Block Hit", 0);
            string struck2 = Clips.DrawingName(k.Self, "Block Hit", 1);
            // The winded set needs all five Rest 2 and Wake 2 frames; the Block Hit frames matter
            // only inside it.
            bool winded = rest1 != null && rest2 != null && wake1 != null && wake2 != null && wake3 != null;
            bool struck = struck1 != null && struck2 != null;
            ThirdAcolytePlugin.Log.LogInfo("stagger: winded pose " +
                (winded ? rest1 + "/" + rest2 + ", up by " + wake1 + ", " + wake2 + ", " + wake3 : "MISSING: the old slump instead") +
                "; struck " + (struck ? struck1 + "/" + struck2 : "MISSING: his crouch instead"));
            if (winded)
            {
                // At 12 fps the struck Down clip's six frames last 0.5 s, and the fallback's four
                // about 0.33 s. Rise's four frames also take about 0.33 s, matching the rise
                // state's Wait.
                Clips.Add(k.Self, new Clips.Spec[]
                {
                    struck
                        ? new Clips.Spec("Stagger Down", 12f, new[] { struck1, struck2, struck2, struck2, rest1, rest2 })
                        : new Clips.Spec("Stagger Down", 12f, new[] { "antic0001", "antic0002", rest1, rest2 }),
                    new Clips.Spec("Stagger Dazed", 6f, new[] { rest1, rest2 }) { Loops = true },
                    new Clips.Spec("Stagger Rise", 12f, new[] { rest1, wake1, wake2, wake3 }),
                });
            }
            else
            {
                // Without the winded frames, fixed frame names from his own library are used.
                Clips.Add(k.Self, new Clips.Spec[]
                {
                    new Clips.Spec("Stagger Down", 12f, new[] { "antic0001", "antic0002", "antic0003", "into_crawl0000", "into_crawl0001" }),
                    new Clips.Spec("Stagger Dazed", 6f, new[] { "crawl_idle0000", "crawl_idle0001", "crawl_idle0002", "crawl_idle0003" }) { Loops = true },
                    new Clips.Spec("Stagger Rise", 12f, new[] { "into_crawl0000", "antic0001", "antic0000", "attack_slash0007" }),
                });
            }

            // left is the remaining down time and knockLeft the remaining throw time; both persist
            // across the state closures.
            float left = 0, knockLeft = 0;
            int bodyDamage = k.Touch != null ? k.Touch.damageDealt : 1;
            GameObject dazed = null;
            // A child of his body, so its world position follows him and sets where the daze
            // spawns.
            Transform marker = new GameObject("DazedEffect Marker").transform;
            marker.SetParent(k.Self.transform, false);
            marker.localPosition = DazedAt;

            // The daze is stopped with its own end event and its sound silenced, not left to spin over him.
            void KillDazed()
            {
                if (dazed != null)
                {
                    if (dazed.activeInHierarchy)
                    {
                        var appear = PlayMakerFSM.FindFsmOnGameObject(dazed, "Appear");
                        if (appear != null) appear.SendEvent("STUN EFFECT END");
                        var s = dazed.GetComponent<AudioSource>();
                        if (s != null) s.Stop();
                    }
                    dazed = null;
                }
            }
            // Handed to k.OnInterrupt as well as called on rising, so the daze can also be ended
            // from outside these states.
            k.OnInterrupt(KillDazed);

            // The flow is start to down, down to take and back on each hit, then down to rise and
            // on to MoveEnd.
            var start = k.New(Name, "Stun Start");
            var down = k.New(Name, "Stunned");
            var take = k.New(Name, "Stun Damage");
            var rise = k.New(Name, "Stun Recover");
            // His corpse's landing beat, for when StandingLand is off.
            var landFx = new LandFx(k);

            // Land uses these to spot one landing per stagger, so they are cleared on every entry.
            bool fell = false, landed = false;
            start.AddAction(new Do
            {
                What = "the stagger lands: every move he was in is cut off; he stops; his body stays 1 mask (BodyHurtsWhileDown); a short hit-stop",
                Enter = () =>
                {
                    fell = landed = false;
                    k.Interrupt();
                    if (k.Body != null)
                    {
                        // He is thrown against the sign of k.DX; a DX of 0 counts as positive, so
                        // he goes toward negative x.
                        float d = k.DX >= 0f ? -1f : 1f;
                        // Gravity scale 1 makes the hop come back down.
                        k.Body.gravityScale = 1f;
                        k.Body.linearVelocity = new Vector2(d * knockBack.Value, knockUp.Value);
                        knockLeft = 2f * knockUp.Value / 60f;   // until the hop's apex
                    }
                    if (k.Touch != null)
                    {
                        bodyDamage = Mathf.Max(bodyDamage, k.Touch.damageDealt);
                        // Stun Recover's Exit sets this back to his body's own damage.
                        k.Touch.damageDealt = bodyDown.Value ? 1 : 0;
                    }
                    // Each stagger starts from the full Seconds value, not from any time left
                    // over.
                    left = time.Value;
                    k.Play("Stagger Down");
                    // The game's own stun impact and dazed effect from its pools; without the impact, a hit-stop instead.
                    // The daze rides a child of the body, at the marker.
                    var burst = Pool.Find("Stun Effect");
                    // The heavy hit-stop happens only when the pool has no Stun Effect.
                    if (burst != null) ObjectPool.Spawn(burst, k.Self.transform.position);
                    else if (GameManager.instance != null) GameManager.instance.FreezeMoment(GlobalEnums.FreezeMomentTypes.Heavy, null);
                    var daze = Pool.Find("Dazed Effect");
                    if (daze != null)
                    {
                        // Spawned at the marker's world position and scale, then parented keeping
                        // that pose, so it rides on him.
                        dazed = ObjectPool.Spawn(daze, marker.position);
                        dazed.transform.localScale = marker.lossyScale;
                        dazed.transform.SetParent(k.Self.transform, true);
                    }
                    LabBridge.Note(k.Self, $"stagger (effects: burst {burst != null}, daze {daze != null})");
                },
            });
            // 0.2 s for the blow to land.
            const float feetOnFloor = 0.2f;
            // Counts up to feetOnFloor. The throw timer and Land keep running in the down state,
            // since a 0.37 s throw outlasts these 0.2 s.
            float landing = 0;
            start.AddAction(new Do
            {
                What = "0.2 s for the blow to land; the throw ends when he does; his corpse's landing beat when he comes down",
                Enter = () => landing = 0,
                Update = () =>
                {
                    if (knockLeft > 0) { knockLeft -= Time.deltaTime; if (knockLeft <= 0 && k.Body != null) k.Body.linearVelocity = new Vector2(0f, k.Body.linearVelocity.y); }
                    Land();
                    landing += Time.deltaTime;
                    // Leaves after 0.2 s whether or not he has landed; down keeps watching for the
                    // landing.
                    if (landing >= feetOnFloor) k.Fsm.SendEvent("FINISHED");
                },
            });
            start.AddTransition("FINISHED", down.Name);

            // Detects the landing in two phases. Falling faster than 1 u/s marks the fall. Once
            // vertical speed rises above -0.1 after that, he has landed. With KnockUp 11 the hop
            // rises, passes -1 on the way down, then stops near 0 on the floor, which plays the
            // landing once.
            void Land()
            {
                if (landed || k.Body == null) return;
                float vy = k.Body.linearVelocity.y;
                if (vy < -1f) { fell = true; return; }   // the hop has fallen
                if (!fell || vy <= -0.1f) return;
                landed = true;
                // StandingLand picks the feet-land clip; otherwise the corpse landing composite
                // plays.
                if (standingLand.Value)
                    Sound.Play(Sound.Pick(FeetLand), k.Self.transform.position);
                else landFx.Play();
            }

            down.AddAction(new Do
            {
                What = "down: the timer runs; each hit takes CutPerHit off it (and the landing beat, if he hasn't come down yet)",
                Update = () =>
                {
                    if (knockLeft > 0) { knockLeft -= Time.deltaTime; if (knockLeft <= 0 && k.Body != null) k.Body.linearVelocity = new Vector2(0f, k.Body.linearVelocity.y); }
                    Land();
                    // Switches to the Dazed loop once Down has finished; checking the current clip
                    // avoids restarting the loop every frame.
                    if (!k.Anim.IsPlaying("Stagger Down") && (k.Anim.CurrentClip == null || k.Anim.CurrentClip.name != "Stagger Dazed"))
                        k.Play("Stagger Dazed");
                    left -= Time.deltaTime;
                    // left can also reach zero early through hits in the take state.
                    if (left <= 0) k.Fsm.SendEvent("FINISHED");
                },
            });
            down.AddTransition("FINISHED", rise.Name);
            // Each hit while he is down passes through take, which shortens the stagger and
            // returns here.
            down.AddTransition("TOOK DAMAGE", take.Name);

            // With 1.5 s and 0.75 per hit, two hits bring left to 0, and down's next update sends
            // FINISHED. At CutPerHit 0, hits don't shorten it.
            take.AddAction(new Do
            {
                What = "a hit while down shortens the stagger",
                Enter = () => left -= cut.Value,
            });
            take.AddTransition("FINISHED", down.Name);

            rise.AddAction(new Do
            {
                What = "he rises (the daze ends with the game's release sting); his body hurts again",
                Enter = () =>
                {
                    k.Play("Stagger Rise");
                    KillDazed();
                    // Plays the clip requested in Bind through Borrow.Ask.
                    Sound.Play(Borrow.Get<AudioClip>("boss_stun_ss_release"), k.Self.transform.position);
                },
                Exit = () => { if (k.Touch != null) k.Touch.damageDealt = bodyDamage; },
            });
            // 0.33 s lets the four-frame Rise clip finish at 12 fps.
            rise.AddAction(Steps.Wait(0.33f));
            rise.AddTransition("FINISHED", k.MoveEnd.Name);   // move idle -> his cycle resumes

            // STUN is the event StunCounter sends to his Control machine.
            k.Global("STUN", start);
        }

        /// <summary>His corpse's Land Effects, copied into the arena and played on the floor under him.</summary>
        sealed class LandFx
        {
            const float SlamAboveFloor = 1.125f;
            /// <summary>
            /// Subtracting the slam's offset from the target point sets the copy's root so its slam
            /// lands 1.125 above the floor under him. For example, at x 10 with the floor at 0, the
            /// root goes to 9.35, 4.055.
            /// </summary>
            static readonly Vector3 SlamInComposite = new Vector3(0.65f, -2.93f, 0f);

            readonly Kit k;
            readonly GameObject copy;
            readonly GameObject slam;

            public LandFx(Kit k)
            {
                this.k = k;
                // If the source is not found, copy stays null and Play does nothing.
                GameObject source = k.Child("Corpse Song Grand Reed(Clone)/Land Effects");
                if (source == null)
                {
                    ThirdAcolytePlugin.Log.LogWarning("stagger: his corpse's Land Effects were not found; the stagger lands without its beat");
                    return;
                }
                // The copy belongs to the arena, not to him, and stays inactive until the first
                // landing.
                copy = Object.Instantiate(source, k.Arena.transform);
                copy.name = "Stagger Land Effects";
                copy.SetActive(false);
                Transform slamAt = copy.transform.Find("Slam Effect");
                slam = slamAt != null ? slamAt.gameObject : null;
            }

            public void Play()
            {
                if (copy == null) return;
                Vector3 at = k.Self.transform.position;
                // Turning it off before placing it and on again restarts its effects at each
                // landing.
                copy.SetActive(false);
                copy.transform.position = new Vector3(at.x, k.Arena.Floor + SlamAboveFloor, at.z) - SlamInComposite;
                if (slam != null) slam.SetActive(true);
                copy.SetActive(true);
                LabBridge.Note(k.Self, string.Format("stagger: landed at {0:0.0},{1:0.0} (his corpse's landing beat)", at.x, at.y));
            }
        }
    }

    /// <summary>Counts the stun damage he takes, per boss: past HitMax the count resets and his Control machine gets STUN.
    /// While the count is stopped it still adds up, but sends nothing.</summary>
    [HarmonyPatch]
    internal static class StunCounter
    {
        /// <summary>On: a hit that carries no stun damage counts as 1. Off: such hits don't count.</summary>
        public static ConfigEntry<bool> AnyHitStuns = null!;

        // Per boss.
        static readonly Dictionary<int, Count> counts = new Dictionary<int, Count>();
        /// <summary>
        /// Total can pass HitMax while Stopped is set; nothing is sent while it is.
        /// </summary>
        sealed class Count { public float Total; public bool Stopped; }
        /// <summary>
        /// Counts are keyed by instance ID and created on first use; none are ever removed.
        /// </summary>
        static Count Of(GameObject boss)
        {
            int id = boss.GetInstanceID();
            if (!counts.TryGetValue(id, out var c)) counts[id] = c = new Count();
            return c;
        }
        public static void Stop(GameObject boss) { Of(boss).Stopped = true; }
        public static void Start(GameObject boss) { Of(boss).Stopped = false; }
        public static void Reset(GameObject boss) { Of(boss).Total = 0f; }

        public static float Total(GameObject boss) { return Of(boss).Total; }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(HealthManager), "ApplyStunDamage")]
        static void ApplyStunDamage(HealthManager __instance, float stunDamage)
        {
            // Only an object named exactly "Third Acolyte" is counted.
            if (__instance.gameObject.name != Acolyte.ObjectName) return;
            // A hit with no stun damage counts as 1 only when AnyHitStuns is bound and on;
            // otherwise it adds nothing and returns.
            float added = stunDamage <= Mathf.Epsilon && AnyHitStuns != null && AnyHitStuns.Value ? 1f : stunDamage;
            if (added <= Mathf.Epsilon) return;
            var count = Of(__instance.gameObject);
            // had is true when the total was already past HitMax before this hit, for instance
            // after climbing while stopped. The first hit after Start then staggers him at once.
            bool had = count.Total > Stagger.HitMax;
            count.Total += added;
            // While stopped or with Stagger off, the total keeps growing and is not reset.
            if (count.Stopped || !Stagger.On) return;
            if (count.Total > Stagger.HitMax || had)
            {
                // Reset before sending, so his next count starts from zero.
                count.Total = 0f;
                var fsm = PlayMakerFSM.FindFsmOnGameObject(__instance.gameObject, "Control");
                if (fsm != null) fsm.SendEvent("STUN");
            }
        }
    }

    /// <summary>His title card: the localization keys answer with his name, and the game's area title machine shows it.</summary>
    [HarmonyPatch]
    internal static class Title
    {
        public const string Key = "THIRD_ACOLYTE";
        [HarmonyPostfix]
        [HarmonyPatch(typeof(TeamCherry.Localization.Language), nameof(TeamCherry.Localization.Language.Get), new[] { typeof(string), typeof(string) })]
        static void Get(string key, ref string __result)
        {
            // An ordinal prefix check leaves every other key's result untouched.
            if (key == null || !key.StartsWith(Key, System.StringComparison.Ordinal)) return;
            // _SUPER gives "Third" and _MAIN gives "Acolyte"; any other key with this prefix, the
            // bare key included, gives an empty string.
            __result = key == Key + "_SUPER" ? "Third" : key == Key + "_MAIN" ? "Acolyte" : "";
        }

        /// <summary>
        /// right sets the machine's Display Right flag. Any failure in finding the manager or its
        /// variables is logged rather than thrown.
        /// </summary>
        public static void Show(bool right = false)
        {
            try
            {
                var title = ManagerSingleton<AreaTitle>.Instance.gameObject;
                // Falls back to the first PlayMakerFSM on the object when none is named "Area
                // Title Control".
                var fsm = PlayMakerFSM.FindFsmOnGameObject(title, "Area Title Control") ?? title.GetComponent<PlayMakerFSM>();
                if (fsm == null || fsm.FsmVariables.FindFsmString("Area Event") == null)
                {
                    ThirdAcolytePlugin.Log.LogWarning($"title: the area title's machine was not found ({(fsm != null ? fsm.FsmName : "none")}); no title card");
                    return;
                }
                ThirdAcolytePlugin.Log.LogInfo($"title: shown through \"{fsm.FsmName}\"");
                // The variables are written while the title object is inactive, and it is turned
                // back on once they are all set.
                title.SetActive(false);
                fsm.FsmVariables.FindFsmBool("Visited").Value = true;
                fsm.FsmVariables.FindFsmBool("Display Right").Value = right;
                // Area Event gets the key whose _SUPER and _MAIN forms are answered by Get.
                fsm.FsmVariables.FindFsmString("Area Event").Value = Key;
                fsm.FsmVariables.FindFsmBool("NPC Title").Value = false;
                title.SetActive(true);
            }
            catch (System.Exception e)
            {
                ThirdAcolytePlugin.Log.LogWarning($"title: the card could not be shown ({e.Message})");
            }
        }
    }
}
