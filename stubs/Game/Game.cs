// Stand-in for the game's own classes that this plug-in calls: plain versions with the
// members its code uses, so the plug-in runs without the game. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public class HeroController : MonoBehaviour
{
    public static HeroController instance;
    void Awake() => instance = this;
}
public class HealthManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hit(HitInstance hit) { }
}
public struct HitInstance { }
public enum AttackTypes { Nail, Generic, Spell }
public class PlayerData
{
    public static PlayerData instance;
    public static bool HasInstance => instance != null;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBool(string boolName, bool value) { }
}
public class BattleScene : MonoBehaviour { }
public class BattleWave : MonoBehaviour { }
public class CameraLockArea : MonoBehaviour { }
public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public class SceneLoadInfo { public string SceneName; public string EntryGateName; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginSceneTransition(SceneLoadInfo info) { }
}
public class AudioManager { }
public static class SaveDataUtility { }
public class SceneAdditiveLoadConditional : MonoBehaviour { }
public class GameCameras : MonoBehaviour { public static GameCameras instance; }
public class DamageHero : MonoBehaviour { }
public class SpriteFlash : MonoBehaviour { }
public class EnemyDeathEffects : MonoBehaviour { }
public class EnemyDeathEffectsRegular : EnemyDeathEffects { }
public class EnemyDeathEffectsProfile : ScriptableObject { }
public class CorpseRegular : MonoBehaviour { }
public class CorpseRegularEffectsProfile : ScriptableObject { }
public class PersistentBoolItem : MonoBehaviour { }
public class BlackThreadState : MonoBehaviour { }
public class EventRegister : MonoBehaviour { }
public class AlertRange : MonoBehaviour { }
public class RandomAudioClipTable : ScriptableObject { }
public class CameraShakeProfile : ScriptableObject { }
public static class ObjectPool { }
namespace GlobalEnums { public enum FreezeMomentTypes { Heavy, BossStun, BossDeathSlowMotion } }
namespace GlobalSettings { public static class Camera { } }
namespace TeamCherry.Localization
{
    public static class Language
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Get(string key, string sheetTitle) => key;
    }
}
