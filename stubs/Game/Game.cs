// Stand-in for the game's own classes that this plug-in calls: plain versions with the
// members its code uses, so the plug-in runs without the game. Nothing is drawn or heard.
// Health takes hits, a battle scene runs its waves, a conditional loader loads its scene, the
// save data is written with Newtonsoft.Json; the scenes themselves are built in World.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using GlobalEnums;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

public class HeroControllerStates { public bool onGround = true; }

public class HeroController : MonoBehaviour
{
    public static HeroController instance;
    public HeroControllerStates cState = new HeroControllerStates();
    public bool acceptingInput = true;
    public bool controlReqlinquished;
    void Awake() => instance = this;
    public void RefillHealthToMax() => PlayerData.instance.health = PlayerData.instance.CurrentMaxHealth;
}

public enum AttackTypes { Nail, Generic, Spell }
public enum SpecialTypes { None }

public struct HitInstance
{
    public GameObject Source;
    public AttackTypes AttackType;
    public SpecialTypes SpecialType;
    public int DamageDealt;
    /// <summary>Degrees: 0 is a hit moving right, 180 one moving left.</summary>
    public float Direction;
    public float GetActualDirection(Transform target) => Direction;
}

public static class DirectionUtils
{
    /// <summary>0 right, 1 up, 2 left, 3 down.</summary>
    public static int GetCardinalDirection(float degrees) => (int)Mathf.Repeat(Mathf.Round(degrees / 90f), 4f);
}

public class HealthManager : MonoBehaviour
{
    /// <summary>The needle damage multiplier at each needle level (5, 9, 13, 17 and 21 damage).</summary>
    public class DamageScalingConfig { public float Level1Mult = 1f, Level2Mult = 1f, Level3Mult = 1f, Level4Mult = 1f, Level5Mult = 1f; }

    public int hp = 100;
    public bool isDead;
    public bool IsInvincible;
    /// <summary>0: every side; 8: hits moving right (from his left); 9: hits moving left.</summary>
    public int InvincibleFromDirection;
    private DamageScalingConfig damageScaling = new DamageScalingConfig();
    public event Action OnDeath;

    public bool IsBlockingByDirection(int cardinalDirection, AttackTypes attackType, SpecialTypes specialType = SpecialTypes.None) =>
        IsInvincible && (InvincibleFromDirection == 0 || (InvincibleFromDirection == 8 && cardinalDirection == 0) || (InvincibleFromDirection == 9 && cardinalDirection == 2));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hit(HitInstance hitInstance)
    {
        if (isDead) return;
        if (IsBlockingByDirection(DirectionUtils.GetCardinalDirection(hitInstance.Direction), hitInstance.AttackType, hitInstance.SpecialType))
        {
            foreach (PlayMakerFSM fsm in GetComponents<PlayMakerFSM>()) fsm.SendEvent("BLOCKED HIT");
            return;
        }
        float mult = 1f;
        if (hitInstance.AttackType == AttackTypes.Nail)
        {
            int level = Mathf.Clamp((hitInstance.DamageDealt - 5) / 4, 0, 4);
            mult = new[] { damageScaling.Level1Mult, damageScaling.Level2Mult, damageScaling.Level3Mult, damageScaling.Level4Mult, damageScaling.Level5Mult }[level];
        }
        hp -= Mathf.RoundToInt(hitInstance.DamageDealt * mult);
        ApplyStunDamage(hitInstance.AttackType == AttackTypes.Nail ? 1f : 0f);
        if (hp <= 0) Die();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyStunDamage(float stunDamage) { }

    private void Die()
    {
        hp = 0;
        isDead = true;
        OnDeath?.Invoke();
        var effects = GetComponent<EnemyDeathEffects>();
        if (effects != null) effects.ReceiveDeathEvent();
        gameObject.SetActive(false);
    }
}

public class PlayerData
{
    public static PlayerData instance;
    public static bool HasInstance => instance != null;
    public int health = 5;
    public int maxHealth = 5;
    public bool hang04Battle;
    [JsonIgnore] public int CurrentMaxHealth => maxHealth;
    public bool GetBool(string boolName) => GetType().GetField(boolName)?.GetValue(this) is bool b && b;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBool(string boolName, bool value) => GetType().GetField(boolName)?.SetValue(this, value);
}

public static class SaveDataUtility
{
    private static JsonSerializer _serializer;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void CreateJsonObjects() => _serializer = JsonSerializer.Create(new JsonSerializerSettings());
    public static string SerializeSaveData<T>(T obj, JsonSerializerSettings settings)
    {
        if (_serializer == null) CreateJsonObjects();
        var text = new StringWriter();
        _serializer.Serialize(text, obj, typeof(T));
        return text.ToString();
    }
}

/// <summary>Holds the fight's gauntlet: when the hero enters its start box the gates close and its waves run in turn.</summary>
public class BattleScene : MonoBehaviour
{
    public List<BattleWave> waves = new List<BattleWave>();
    public GameObject gates;
    public string setPDBoolOnEnd;
    public AudioMixerSnapshot snapshotStart, snapshotSilent;
    public float snapshotStartTime, battleStartPause, battleStartClipPause;
    public MusicCue musicCueStart, musicCueEnd;
    public AudioClip battleStartClip;
    public bool noStartSilence, noEndSlomo;
    public bool started, completed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    /// <summary>The hero crossed the start box: the gates close and the waves begin.</summary>
    public void StartBattle()
    {
        if (started) return;
        started = true;
        LockInBattle();
        StartCoroutine(Run());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LockInBattle() { if (gates != null) gates.SetActive(true); }

    private IEnumerator Run()
    {
        if (musicCueStart != null && GameManager.instance != null) GameManager.instance.AudioManager.CurrentMusicCue = musicCueStart;
        foreach (BattleWave wave in new List<BattleWave>(waves))
        {
            if (wave == null || !wave.gameObject.activeSelf) continue;
            yield return new WaitForSeconds(wave.startDelay);
            wave.WaveStarted();
            while (wave.Remaining() > wave.remainingEnemyToEnd) yield return null;
        }
        completed = true;
        if (gates != null) gates.SetActive(false);
        if (!string.IsNullOrEmpty(setPDBoolOnEnd)) PlayerData.instance.SetBool(setPDBoolOnEnd, true);
        if (musicCueEnd != null && GameManager.instance != null) GameManager.instance.AudioManager.CurrentMusicCue = musicCueEnd;
        Debug.Log($"battle scene {name}: won");
    }
}

public class BattleWave : MonoBehaviour
{
    public float startDelay;
    public int remainingEnemyToEnd;
    public bool activateEnemiesOnStart;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WaveStarted()
    {
        if (!activateEnemiesOnStart) return;
        foreach (Transform enemy in transform) enemy.gameObject.SetActive(true);
    }

    public int Remaining()
    {
        int n = 0;
        foreach (HealthManager enemy in GetComponentsInChildren<HealthManager>(true)) if (!enemy.isDead) n++;
        return n;
    }
}

public class CameraLockArea : MonoBehaviour { public float cameraXMin = -1f, cameraXMax = -1f; }

/// <summary>Loads its scene additively when its test passes: here, while a save flag is unset.</summary>
public class SceneAdditiveLoadConditional : MonoBehaviour
{
    public string sceneNameToLoad, altSceneNameToLoad;
    public bool loadAlt;
    public string unsetBool;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryTestLoad() => PlayerData.instance == null || !PlayerData.instance.GetBool(unsetBool);

    private void Start()
    {
        if (TryTestLoad()) SceneManager.LoadScene(loadAlt ? altSceneNameToLoad : sceneNameToLoad, LoadSceneMode.Additive);
    }
}

public class MusicCue : ScriptableObject { }

public class AudioManager
{
    private AudioMixer musicMixer;
    public MusicCue CurrentMusicCue;
    public AudioManager(AudioMixer music) { musicMixer = music; }
    public void ApplyMusicSnapshot(AudioMixerSnapshot snapshot, float delayTime, float transitionTime) =>
        Debug.Log($"music: snapshot {snapshot.name} over {transitionTime:0.##} s");
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public class SceneLoadInfo { public string SceneName; public string EntryGateName; }
    public string entryGateName;
    public AudioManager AudioManager;
    void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginSceneTransition(SceneLoadInfo info)
    {
        entryGateName = info.EntryGateName;
        SceneManager.LoadScene(info.SceneName);
    }

    /// <summary>
    /// In this stub the freeze moment only logs and then runs onFinish at once, with no pause,
    /// whereas the game holds or slows game time for a while before it calls onFinish.
    /// </summary>
    public void FreezeMoment(FreezeMomentTypes type, Action onFinish = null)
    {
        Debug.Log($"freeze moment {type}");
        onFinish?.Invoke();
    }
}

public class GameCameras : MonoBehaviour
{
    public static GameCameras instance;
    public Camera mainCamera;
    void Awake() => instance = this;
    // The view follows the hero.
    void LateUpdate()
    {
        if (HeroController.instance != null) mainCamera.transform.position = HeroController.instance.transform.position + new Vector3(0f, 0f, -10f);
    }
}

public enum DamagePropertyFlags { None }
public class DamageHero : MonoBehaviour { public int damageDealt = 1; public DamagePropertyFlags damagePropertyFlags; }

/// <summary>The body's flashes; the stand-in only remembers which one is on.</summary>
public class SpriteFlash : MonoBehaviour
{
    public string Flashing;
    public void flashWhiteQuick() => Flashing = null;
    public void flashFocusHeal() => Flashing = null;
    public void flashFocusGet() => Flashing = null;
    public void FlashingWhite() => Flashing = "white";
    public void FlashingGhostWounded() => Flashing = "ghost wounded";
    public void FlashBossFinalHit() => Flashing = "boss final hit";
    public void CancelFlash() => Flashing = null;
    public void CancelSingleFlash() => Flashing = null;
    public void CancelRepeatingFlash() => Flashing = null;
}

public struct AudioEvent { public AudioClip Clip; }

/// <summary>On death: leaves its corpse where the enemy was.</summary>
public class EnemyDeathEffects : MonoBehaviour
{
    public GameObject corpsePrefab;
    private CameraShakeProfile deathCameraShake;
    public event Action<GameObject> CorpseEmitted;
    public void ReceiveDeathEvent()
    {
        if (corpsePrefab == null) return;
        GameObject corpse = Instantiate(corpsePrefab, transform.position, Quaternion.identity);
        corpse.SetActive(true);
        CorpseEmitted?.Invoke(corpse);
    }
}
public class EnemyDeathEffectsRegular : EnemyDeathEffects { public EnemyDeathEffectsProfile Profile; }
public class EnemyDeathEffectsProfile : ScriptableObject
{
    private GameObject[] spawnEffectPrefabs = new GameObject[0];
    private AudioEvent[] deathSounds = new AudioEvent[0];
}
public class CorpseRegular : MonoBehaviour { internal CorpseRegularEffectsProfile profile; }
public class CorpseRegularEffectsProfile : ScriptableObject { private float stunTime = 1f; }
public class PersistentBoolItem : MonoBehaviour { }
public class BlackThreadState : MonoBehaviour { }
public class EventRegister : MonoBehaviour { }
public class CameraControlAnimationEvents : MonoBehaviour { public bool IsActive = true; }

/// <summary>A box that says whether the hero stands in it.</summary>
public class AlertRange : MonoBehaviour
{
    public static AlertRange Find(GameObject root, string childName)
    {
        foreach (AlertRange range in root.GetComponentsInChildren<AlertRange>(true))
            if (range.name == childName) return range;
        return null;
    }
    public bool IsHeroInRange()
    {
        var box = GetComponent<Collider2D>();
        return box != null && HeroController.instance != null && box.OverlapPoint(HeroController.instance.transform.position);
    }
}

public class RandomAudioClipTable : ScriptableObject
{
    public AudioClip[] clips = new AudioClip[0];
    public float pitchMin = 1f, pitchMax = 1f, volume = 1f;
    public AudioClip SelectClip(bool forceSelect = false) => clips.Length > 0 ? clips[UnityEngine.Random.Range(0, clips.Length)] : null;
    public float SelectPitch() => UnityEngine.Random.Range(pitchMin, pitchMax);
    public float SelectVolume() => volume;
}

public class CameraShakeProfile : ScriptableObject { }

/// <summary>The area title card: shown when switched on, reading its machine's Area Event.</summary>
public class AreaTitle : MonoBehaviour
{
    void OnEnable()
    {
        string area = GetComponent<PlayMakerFSM>()?.FsmVariables.FindFsmString("Area Event")?.Value;
        if (!string.IsNullOrEmpty(area))
            Debug.Log($"area title: {TeamCherry.Localization.Language.Get(area + "_SUPER", "Titles")} / {TeamCherry.Localization.Language.Get(area + "_MAIN", "Titles")}");
    }
}
public class ManagerSingleton<T> where T : Component
{
    public static T Instance => UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault();
}

public static class ObjectPool
{
    public static GameObject Spawn(GameObject prefab, Vector3 position)
    {
        GameObject copy = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
        copy.SetActive(true);
        return copy;
    }
}

namespace GlobalEnums { public enum FreezeMomentTypes { Heavy, BossStun, BossDeathSlowMotion } }
namespace GlobalSettings
{
    public static class Camera
    {
        public static CameraShakeProfile SmallRumble = Make(nameof(SmallRumble)), SmallShake = Make(nameof(SmallShake)),
            TinyShake = Make(nameof(TinyShake)), MedRumble = Make(nameof(MedRumble)), BigShake = Make(nameof(BigShake)),
            EnemyKillShake = Make(nameof(EnemyKillShake));
        static CameraShakeProfile Make(string name) { var p = ScriptableObject.CreateInstance<CameraShakeProfile>(); p.name = name; return p; }
    }
}
namespace TeamCherry.Localization
{
    public static class Language
    {
        /// <summary>
        /// In this stub Get returns the key unchanged, whatever sheet is named, so an area title
        /// prints as its keys, the area name with "_SUPER" or "_MAIN" added; the game's
        /// localization instead returns the text its sheet holds for that key.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Get(string key, string sheetTitle) => key;
    }
}
