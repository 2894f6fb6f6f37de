/*
 * Sets up and stages the boss's death. Bind registers the steam, pitch and volume settings and
 * asks for the clips and the burst prefab by name; Bind must run before any corpse appears,
 * because the handler and Sequence read those static entries. Build runs per boss. It swaps a
 * big-enemy death profile, takes his voice's mixer group, resets Quiet and subscribes to the death
 * effects' corpse event. For each corpse, that handler either destroys it (when Quiet) or switches
 * off its droppers, lengthens its stun through HoldFor, adds a Sequence timed by the same hold,
 * and adds Look to it and its matching sprite pieces. Sequence then plays the hit, steam and blow
 * from its coroutine Start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using GlobalEnums;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using ThirdAcolyte.Core;
using ThirdAcolyte.World;

namespace ThirdAcolyte.Boss
{
    // THE ENDING. His death profile is swapped for a lighter one, and the corpse he
    // leaves holds through the final hit, the steam and the blow, with Groal's scream
    // under the hold.
    internal sealed class Ending : Part
    {
        public override string Name => "Ending";

        /// <summary>
        /// Seconds of steam, added to HitSeconds to give the corpse's whole hold; null until Bind
        /// runs.
        /// </summary>
        private static ConfigEntry<float> steam;
        private static ConfigEntry<float> screamPitch;
        private static ConfigEntry<float> screamVolume;
        // Set by the final phase's end: the corpse his death emits is removed at once,
        // with no sequence and no sound.
        public static bool Quiet;
        /// <summary>
        /// Used twice: as the delay from the hit to the steam, and as part of the total hold. With
        /// the default steam, 0.2 + 3.25 gives 3.45 s.
        /// </summary>
        private const float HitSeconds = 0.2f;
        /// <summary>
        /// One name is used both as the pool key and as the borrowed prefab's name.
        /// </summary>
        private const string FinalHit = "Boss Death FinalHit";
        // Groal's death scream and the cry that ends it.
        private const string DeathScream = "Groal_pre_death_02";
        private const string BlowCry = "Groal_death_explode_01";

        // Private fields of the death effects, read for the log, and of the corpse,
        // whose profile's stun time sets how long the body holds.
        private static readonly FieldInfo SpawnsField =
            AccessTools.Field(typeof(EnemyDeathEffectsProfile), "spawnEffectPrefabs");
        /// <summary>
        /// Harmony's AccessTools.Field gives null when a field is not found, so every use below
        /// checks these before reading.
        /// </summary>
        private static readonly FieldInfo SoundsField =
            AccessTools.Field(typeof(EnemyDeathEffectsProfile), "deathSounds");
        private static readonly FieldInfo BloodField =
            AccessTools.Field(typeof(EnemyDeathEffectsProfile), "blood");
        private static readonly FieldInfo FlingsField =
            AccessTools.Field(typeof(EnemyDeathEffectsProfile), "spawnFlings");
        private static readonly FieldInfo ShakeField =
            AccessTools.Field(typeof(EnemyDeathEffects), "deathCameraShake");
        /// <summary>
        /// ProfileField and StunField are read and written only by HoldFor.
        /// </summary>
        private static readonly FieldInfo ProfileField =
            AccessTools.Field(typeof(CorpseRegular), "profile");
        private static readonly FieldInfo StunField =
            AccessTools.Field(typeof(CorpseRegularEffectsProfile), "stunTime");

        // A big enemy's stock death profile is swapped for the first of the named
        // profiles found in memory, or none.
        private static void BossProfile(EnemyDeathEffectsRegular death)
        {
            // Logged before any change, so the log shows the stock profile even when it is kept.
            EnemyDeathEffectsProfile p = death.Profile;
            ThirdAcolytePlugin.Log.LogInfo($"ending: his stock death profile: {Describe(p)}; death shake {DescribeShake(death)}");
            // Only the profile named "BigEnemy Death Effect" is replaced; any other profile, or
            // none, is left in place.
            if (p == null || p.name != "BigEnemy Death Effect") return;

            EnemyDeathEffectsProfile proto = null;
            // The names are tried in order, so the first is preferred. FindObjectsOfTypeAll also
            // returns loaded assets that are not in the scene.
            foreach (string name in new[] { "Pure Thread Death Effect", "Regular Death Effect" })
            {
                foreach (EnemyDeathEffectsProfile candidate in Resources.FindObjectsOfTypeAll<EnemyDeathEffectsProfile>())
                {
                    if (candidate != null && candidate.name == name) { proto = candidate; break; }
                }
                if (proto != null) break;
            }
            // When neither name is found, proto is null and the profile is cleared rather than
            // kept.
            death.Profile = proto;
            ThirdAcolytePlugin.Log.LogInfo($"ending: his death profile is now {(proto != null ? Describe(proto) : "none (no boss profile in memory)")}");
        }

        private static string Describe(EnemyDeathEffectsProfile p)
        {
            if (p == null) return "none";
            var spawns = new List<string>();
            // If the field is missing or holds no array, the list stays empty and prints as [].
            if (SpawnsField?.GetValue(p) is GameObject[] sp)
            {
                foreach (GameObject g in sp) spawns.Add(g != null ? g.name : "-");
            }
            var sounds = new List<string>();
            if (SoundsField?.GetValue(p) is AudioEvent[] sd)
            {
                foreach (AudioEvent s in sd) sounds.Add(s.Clip != null ? s.Clip.name : "-");
            }
            // -1 marks a field that is missing or not an array, as distinct from an empty one.
            int blood = BloodField?.GetValue(p) is Array ba ? ba.Length : -1;
            int flings = FlingsField?.GetValue(p) is Array fa ? fa.Length : -1;
            return $"{p.name} (spawns [{string.Join(", ", spawns)}], sounds [{string.Join(", ", sounds)}], blood {blood}, flings {flings})";
        }

        // The shake the death effects play: its profile and whether it freezes.
        private static string DescribeShake(EnemyDeathEffects death)
        {
            // The shake's type is not referenced here, so its fields are looked up on the runtime
            // type of the value read.
            object shake = ShakeField?.GetValue(death);
            if (shake == null) return "?";
            Type t = shake.GetType();
            object profile = AccessTools.Field(t, "profile")?.GetValue(shake);
            object freeze = AccessTools.Field(t, "doFreeze")?.GetValue(shake);
            return $"{(profile is UnityEngine.Object named && named != null ? named.name : "none")}, freeze {freeze}";
        }

        public override void Bind(ConfigFile config)
        {
            // SteamSeconds has no range, so a negative value is possible; Sequence clamps its
            // waits at zero, and the blow then comes right after the hit.
            steam = config.Bind("7. Ending", "SteamSeconds", 3.25f,
                "His body steams, held in its death pose, this long between the final hit and the blow "
                + "(Second Sentinel: 3.25 s after a 0.2 s final hit).");
            screamPitch = config.Bind("7. Ending", "DeathScreamPitch", 0.95f,
                new ConfigDescription("His death scream (Groal's long one) and its last cry at the blow play at this pitch: a touch under Groal's own 1.0.",
                    new AcceptableValueRange<float>(0.6f, 1.2f)));
            screamVolume = config.Bind("7. Ending", "DeathScreamVolume", 0.8f,
                new ConfigDescription("His death scream's loudness (his voice lines play at 0.65-0.7).",
                    new AcceptableValueRange<float>(0f, 1f)));
            // These names are the ones Sequence later fetches with Borrow.Get and Sound.Pick;
            // a name that is not found there gives a null that each step handles.
            Borrow.Ask<AudioClip>(DeathScream, "sfxstatic_assets_areaswamp_");
            Borrow.Ask<AudioClip>(BlowCry, "sfxstatic_assets_areaswamp_");
            Borrow.Ask<AudioClip>("boss_death_pt_1", "sfxstatic_assets_shared");
            Borrow.Ask<AudioClip>("boss_death_pt_2", "sfxstatic_assets_boss");
            Borrow.Ask<AudioClip>("boss_death_pt_3", "sfxstatic_assets_boss");
            Borrow.Ask<GameObject>(FinalHit, "sharedeffects_assets_all");
        }

        public override void Build(Kit k)
        {
            // Without death effects there is no corpse handler, so none of the staged ending
            // happens.
            var death = k.Self.GetComponent<EnemyDeathEffects>();
            if (death == null)
            {
                ThirdAcolytePlugin.Log.LogWarning("ending: no death effects on him; he dies as a common enemy");
                return;
            }
            // Only the regular death effects have their profile swapped; the corpse handler is
            // added for any kind.
            if (death is EnemyDeathEffectsRegular regular)
            {
                BossProfile(regular);
            }
            AudioSource voice = k.Voice();
            // With no voice the group is null, and Unity then routes the scream straight to the
            // listener, bypassing any mixer.
            AudioMixerGroup route = voice != null ? voice.outputAudioMixerGroup : null;
            // The corpse he leaves: its silk ration droppers are switched off, it holds
            // for the hit and the steam with the death sequence on it, and it and its
            // pieces take his colours. When quiet, it is removed at once.
            Quiet = false;
            // Each Build adds another subscriber to the same event; the lambda keeps the route
            // found above.
            death.CorpseEmitted += (GameObject corpse) =>
            {
                if (corpse == null) return;
                if (Quiet)
                {
                    // Cleared on use, so only one corpse is removed per setting of the flag.
                    Quiet = false;
                    UnityEngine.Object.Destroy(corpse);
                    ThirdAcolytePlugin.Log.LogInfo("ending: quiet (the final phase's end): no corpse, no boss death");
                    return;
                }

                int dropped = 0;
                // Includes inactive children; matching is by name prefix only.
                foreach (Transform t in corpse.GetComponentsInChildren<Transform>(true))
                {
                    if (t == null || !t.name.StartsWith("Silk Ration Dropper")) continue;
                    t.gameObject.SetActive(false);
                    dropped++;
                }

                // With the defaults, 0.2 + 3.25 = 3.45 s; the same number feeds the corpse's stun
                // and the Sequence.
                float seconds = HitSeconds + steam.Value;
                var carried = corpse.GetComponent<CorpseRegular>();
                // held is false when the corpse has no CorpseRegular or the reflection fails, but
                // the Sequence is still added with the same hold.
                bool held = carried != null && HoldFor(carried, seconds);
                var sequence = corpse.AddComponent<Sequence>();
                // Set right after AddComponent, before Unity calls the new component's Start, so
                // the coroutine reads these values.
                sequence.Hold = seconds;
                sequence.Route = route;
                ThirdAcolytePlugin.Log.LogInfo($"ending: his corpse holds {seconds:0.00} s{(held ? "" : " (its own stun could not be lengthened; the boss layers keep the time alone)")}; {dropped} silk ration dropper(s) switched off");

                if (corpse.GetComponent<Look>() == null) corpse.AddComponent<Look>();

                int repainted = 0;
                // Pieces must share the corpse's own sprite collection; if the root has no tk2d
                // sprite, every piece qualifies.
                tk2dSpriteCollectionData ownCollection = corpse.GetComponent<tk2dBaseSprite>()?.Collection;
                foreach (tk2dBaseSprite piece in corpse.GetComponentsInChildren<tk2dBaseSprite>(true))
                {
                    if (piece == null) continue;
                    // The root is handled above, and pieces that already carry Look are skipped,
                    // so none gets a second one.
                    if (piece.gameObject == corpse) continue;
                    if (piece.GetComponent<Look>() != null) continue;
                    if (ownCollection != null && piece.Collection != ownCollection) continue;
                    piece.gameObject.AddComponent<Look>();
                    repainted++;
                }
                if (repainted > 0)
                {
                    ThirdAcolytePlugin.Log.LogInfo($"ending: his colours on {repainted} piece(s) of his corpse");
                }
            };
        }

        // The corpse's stun is lengthened in a copy of its profile, so the shared asset
        // stays as it is.
        private static bool HoldFor(CorpseRegular corpse, float seconds)
        {
            // False when either field is missing or the corpse holds no profile of the expected
            // type; the corpse is then left unchanged.
            if (ProfileField == null || StunField == null) return false;
            if (!(ProfileField.GetValue(corpse) is CorpseRegularEffectsProfile p)) return false;
            CorpseRegularEffectsProfile copy = UnityEngine.Object.Instantiate(p);
            copy.name = p.name + " (Third Acolyte)";
            // The stun becomes the whole hold, so the body stays put until the blow.
            StunField.SetValue(copy, seconds);
            ProfileField.SetValue(corpse, copy);
            return true;
        }

        // The death on his corpse: the final hit with its burst and flash, the steam
        // with his death scream after the hit's time, and the blow with its cry once
        // the hold is out.
        private sealed class Sequence : MonoBehaviour
        {
            /// <summary>
            /// The default equals the hit plus the default steam; the corpse handler overwrites it.
            /// </summary>
            public float Hold = 3.45f;
            public AudioMixerGroup Route;
            // His death scream under the hold, replaced by the blow cry at the blow.
            private AudioSource chantSource;

            private void DeathScreamNow()
            {
                // With voices off there is no scream, chantSource stays null, and BlowNow
                // therefore plays no cry either.
                if (!Voices.On) return;
                AudioClip clip = Sound.Pick(DeathScream);
                if (clip == null)
                {
                    ThirdAcolytePlugin.Log.LogWarning("ending: Groal's death scream not found; the hold is silent");
                    return;
                }
                // Voice loops already on the corpse are stopped so they do not play over the
                // scream.
                foreach (AudioSource source in GetComponentsInChildren<AudioSource>(true))
                {
                    if (source != null && source.name.StartsWith("Audio Loop Voice")) source.Stop();
                }
                chantSource = gameObject.AddComponent<AudioSource>();
                chantSource.outputAudioMixerGroup = Route;
                chantSource.playOnAwake = false;
                // A spatial blend of zero plays the scream in 2D, at the same loudness wherever
                // the camera is.
                chantSource.spatialBlend = 0f;
                chantSource.clip = clip;
                chantSource.pitch = screamPitch.Value;
                chantSource.volume = screamVolume.Value;
                chantSource.Play();
                // The length shown is the clip length divided by the pitch: a 4 s clip at 0.95
                // lasts about 4.2 s.
                ThirdAcolytePlugin.Log.LogInfo($"ending: his death scream, Groal's ({clip.length / Mathf.Max(0.1f, screamPitch.Value):0.0} s at pitch {screamPitch.Value:0.00})");
            }

            // At the blow the scream is cut and the last cry plays in its place.
            private void BlowNow()
            {
                if (chantSource == null) return;
                AudioClip blow = Sound.Pick(BlowCry);
                // The scream is cut even when no cry is found, so the blow is never left with the
                // scream still playing.
                chantSource.Stop();
                if (blow == null)
                {
                    ThirdAcolytePlugin.Log.LogWarning("ending: Groal's blow cry not found; the scream is cut silent");
                    return;
                }
                chantSource.clip = blow;
                // Rewound so the cry starts at its beginning.
                chantSource.time = 0f;
                chantSource.Play();
                ThirdAcolytePlugin.Log.LogInfo($"ending: the scream cut by Groal's blow cry ({blow.length / Mathf.Max(0.1f, screamPitch.Value):0.00} s)");
            }

            /// <summary>
            /// Unity runs this as a coroutine. Frame 0 is the hit, after one frame the flash repeat
            /// is cut, the steam comes at about HitSeconds and the blow at about Hold. With Hold
            /// 3.45, those fall near 0.2 s and 3.45 s after the hit.
            /// </summary>
            private IEnumerator Start()
            {
                // THE HIT: a big shake and the final-hit burst, from the pool or from
                // the borrowed prefab. Without a burst the game's own freeze is called.
                Vector3 at = transform.position;
                Shake.Do(GlobalSettings.Camera.BigShake, this);
                GameObject burst = Pool.Spawn(FinalHit, at);
                if (burst == null)
                {
                    GameObject prefab = Borrow.Get<GameObject>(FinalHit);
                    if (prefab != null)
                    {
                        burst = Instantiate(prefab, at, Quaternion.identity);
                    }
                }
                // The game's slow-motion freeze is used only when no burst could be made at all.
                if (burst == null && GameManager.instance != null)
                {
                    GameManager.instance.FreezeMoment(FreezeMomentTypes.BossDeathSlowMotion);
                }
                ThirdAcolytePlugin.Log.LogInfo($"ending: the final hit {(burst != null ? $"'{burst.name}' (its own freeze)" : "not found: BossDeathSlow called")}");
                Sound.Play(Borrow.Get<AudioClip>("boss_death_pt_1"), at);
                // The sprite's final-hit flash, its repeat cancelled a frame later.
                SpriteFlash lightning = GetComponent<SpriteFlash>();
                if (lightning != null) lightning.FlashBossFinalHit();
                yield return null;
                // Waiting one frame lets the final-hit flash start before its repeat is cancelled.
                if (lightning != null) lightning.CancelRepeatingFlash();

                // THE STEAM: after the hit's time, the antic, a rumble and his scream.
                yield return new WaitForSeconds(Mathf.Max(0, HitSeconds - Time.deltaTime));
                // Re-read because the corpse may have moved since the hit.
                at = transform.position;
                ThirdAcolytePlugin.Log.LogInfo($"ending: the steam, corpse at {at.x:0.0},{at.y:0.0}");
                Pool.Spawn("Boss Death Antic", at);
                Shake.Do(GlobalSettings.Camera.MedRumble, this);
                Sound.Play(Borrow.Get<AudioClip>("boss_death_pt_2"), at);
                DeathScreamNow();

                // THE HOLD: the rest of the hold after the hit.
                yield return new WaitForSeconds(Mathf.Max(0, Hold - HitSeconds));

                // THE BLOW: the rumble stops, the explosion and its cry.
                Shake.Stop(GlobalSettings.Camera.MedRumble);
                at = transform.position;
                ThirdAcolytePlugin.Log.LogInfo($"ending: the blow, corpse at {at.x:0.0},{at.y:0.0}");
                Pool.Spawn("Boss Death Explosion", at);
                Sound.Play(Borrow.Get<AudioClip>("boss_death_pt_3"), at);
                BlowNow();
            }

            /// <summary>
            /// Called on destruction whether or not the rumble is still going.
            /// </summary>
            private void OnDestroy()
            {
                // A sequence removed mid-rumble must not leave the camera rumbling on.
                Shake.Stop(GlobalSettings.Camera.MedRumble);
            }
        }
    }
}
