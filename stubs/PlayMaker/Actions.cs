// Stand-in for the PlayMaker actions the game's FSMs hold and this plug-in reads, rewires or
// builds. Each keeps the fields its callers touch; timers, tests, random picks and sends work,
// the drawing, sound and physics ones do the least that lets the FSM go on.
using System.Linq;
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    /// <summary>Waits time seconds, then sends finishEvent.</summary>
    public class Wait : FsmStateAction
    {
        public FsmFloat time;
        public FsmEvent finishEvent;
        public bool realTime;
        float timer;

        public override void Reset() { time = 1f; finishEvent = null; realTime = false; }
        public override void OnEnter()
        {
            timer = 0f;
            if (time.Value <= 0f) { Finish(); Fsm.Event(finishEvent); }
        }
        public override void OnUpdate()
        {
            timer += realTime ? Time.unscaledDeltaTime : Time.deltaTime;
            if (timer < time.Value) return;
            Finish();
            Fsm.Event(finishEvent);
        }
    }

    /// <summary>Sends one of its events by weight, an event at most eventMax times in a row, and
    /// one missed missedMax times in a row is sent for sure.</summary>
    public class SendRandomEventV4 : FsmStateAction
    {
        public FsmEvent[] events;
        public FsmFloat[] weights;
        public FsmInt[] eventMax;
        public FsmInt[] missedMax;
        public FsmBool activeBool;
        int[] inARow, missed;

        public override void Reset() { events = new FsmEvent[0]; weights = new FsmFloat[0]; eventMax = new FsmInt[0]; missedMax = new FsmInt[0]; activeBool = null; }

        public override void OnEnter()
        {
            Finish();
            int n = events.Length;
            if (inARow == null || inARow.Length != n) { inARow = new int[n]; missed = new int[n]; }
            int pick = -1;
            for (int i = 0; i < n && pick < 0; i++) if (missed[i] >= missedMax[i].Value) pick = i;
            if (pick < 0)
            {
                float total = 0f;
                for (int i = 0; i < n; i++) if (inARow[i] < eventMax[i].Value) total += Mathf.Max(0f, weights[i].Value);
                float roll = Random.Range(0f, total);
                for (int i = 0; i < n && total > 0f; i++)
                {
                    if (inARow[i] >= eventMax[i].Value || weights[i].Value <= 0f) continue;
                    pick = i;
                    if ((roll -= weights[i].Value) < 0f) break;
                }
            }
            if (pick < 0) return;
            for (int i = 0; i < n; i++)
            {
                inARow[i] = i == pick ? inARow[i] + 1 : 0;
                missed[i] = i == pick ? 0 : missed[i] + 1;
            }
            Fsm.Event(events[pick]);
        }
    }

    /// <summary>Sends trueEvent or falseEvent by the bool's value.</summary>
    public class BoolTest : FsmStateAction
    {
        public FsmBool boolVariable;
        public FsmEvent isTrue, isFalse;
        public bool everyFrame;
        public override void OnEnter() { Test(); if (!everyFrame) Finish(); }
        public override void OnUpdate() => Test();
        void Test() => Fsm.Event(boolVariable.Value ? isTrue : isFalse);
    }

    public class SetBoolValue : FsmStateAction
    {
        public FsmBool boolVariable, boolValue;
        public override void OnEnter() { boolVariable.Value = boolValue.Value; Finish(); }
    }

    /// <summary>Sets the bool once Time seconds have passed in the state.</summary>
    public class SetBoolValueAtTime : FsmStateAction
    {
        public FsmBool boolVariable, boolValue;
        public FsmFloat Time;
        float timer;
        public override void OnEnter() => timer = 0f;
        public override void OnUpdate()
        {
            timer += UnityEngine.Time.deltaTime;
            if (timer < Time.Value) return;
            boolVariable.Value = boolValue.Value;
            Finish();
        }
    }

    public class RandomFloat : FsmStateAction
    {
        public FsmFloat min, max, storeResult;
        public override void OnEnter() { storeResult.Value = Random.Range(min.Value, max.Value); Finish(); }
    }

    public class SendEvent : FsmStateAction
    {
        public FsmEvent sendEvent;
        public override void OnEnter() { Finish(); Fsm.Event(sendEvent); }
    }

    public class SendEventByName : FsmStateAction
    {
        public FsmString sendEvent;
        public override void OnEnter() { Finish(); Fsm.Event(sendEvent.Value); }
    }

    static class Target
    {
        internal static GameObject Of(FsmStateAction a, FsmOwnerDefault o) =>
            o == null || o.OwnerOption == OwnerDefaultOption.UseOwner ? a.Owner : o.GameObject?.Value;
    }

    /// <summary>Plays a clip on the tk2d animator.</summary>
    public class Tk2dPlayAnimation : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
        public FsmString clipName;
        public override void OnEnter() { Target.Of(this, gameObject)?.GetComponent<tk2dSpriteAnimator>()?.Play(clipName.Value); Finish(); }
    }

    /// <summary>Plays a clip and sends animationCompleteEvent when it has played through.</summary>
    public class Tk2dPlayAnimationWithEvents : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
        public FsmString clipName;
        public FsmEvent animationTriggerEvent, animationCompleteEvent;
        tk2dSpriteAnimator animator;
        public override void OnEnter()
        {
            animator = Target.Of(this, gameObject)?.GetComponent<tk2dSpriteAnimator>();
            animator?.Play(clipName.Value);
            if (animator == null || animationCompleteEvent == null) Finish();
        }
        public override void OnUpdate()
        {
            if (animator.Playing && animator.CurrentClip?.name == clipName.Value) return;
            Finish();
            Fsm.Event(animationCompleteEvent);
        }
    }

    /// <summary>Sends animationCompleteEvent when the animator's clip has played through.</summary>
    public class Tk2dWatchAnimationEvents : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
        public FsmEvent animationTriggerEvent, animationCompleteEvent;
        public override void OnUpdate()
        {
            var animator = Target.Of(this, gameObject)?.GetComponent<tk2dSpriteAnimator>();
            if (animator == null || animator.Playing) return;
            Finish();
            Fsm.Event(animationCompleteEvent);
        }
    }

    /// <summary>The roar's shock waves from spawnPoint. Nothing is drawn.</summary>
    public class StartRoarEmitter : FsmStateAction
    {
        public FsmOwnerDefault spawnPoint;
        public FsmFloat delay;
        public FsmBool stunHero, roarBurst, isSmall, noVisualEffect, forceThroughBind;
        public bool stopOnExit;
        public override void OnEnter() => Finish();
    }

    /// <summary>A voice line from a table, played on the owner.</summary>
    public class AudioPlayRandomVoiceFromTable : FsmStateAction
    {
        public FsmObject table;
        public override void OnEnter() => Finish();
    }

    public class AudioPlayRandomVoiceFromTableV2 : AudioPlayRandomVoiceFromTable { }

    /// <summary>The enemy's chant from singAudioTable while the state runs.</summary>
    public class EnemySingControl : FsmStateAction
    {
        public FsmObject singAudioTable;
    }


    public class DoCameraShake : FsmStateAction
    {
        public FsmObject profile;
        public override void OnEnter() => Finish();
    }

    /// <summary>Sets the body's velocity by its facing (x by the scale's sign).</summary>
    public class SetVelocityByScale : FsmStateAction
    {
        public FsmFloat speed, ySpeed;
        public bool everyFrame;
        public override void OnEnter() { Set(); if (!everyFrame) Finish(); }
        public override void OnUpdate() => Set();
        void Set()
        {
            var body = Owner.GetComponent<Rigidbody2D>();
            if (body != null) body.linearVelocity = new Vector2(speed.Value * Mathf.Sign(Owner.transform.localScale.x), ySpeed?.Value ?? body.linearVelocity.y);
        }
    }

    /// <summary>Sends landedEvent once the owner's box stands on or in Terrain.</summary>
    public class CheckLanded : FsmStateAction
    {
        public FsmEvent landedEvent;
        public override void OnUpdate()
        {
            Bounds box = Owner.GetComponent<Collider2D>().bounds;
            if (!Physics2D.Raycast(box.center, Vector2.down, box.extents.y + 0.05f, LayerMask.GetMask("Terrain"))) return;
            Finish();
            Fsm.Event(landedEvent);
        }
    }

    /// <summary>While its state runs, the owner's HealthManager blocks hits from the side he faces.</summary>
    public class BlockFromFront : FsmStateAction
    {
        public override void OnEnter() { Set(true); Finish(); }
        public override void OnExit() => Set(false);
        void Set(bool on)
        {
            var health = Owner.GetComponent<HealthManager>();
            health.IsInvincible = on;
            health.InvincibleFromDirection = on ? (Owner.transform.localScale.x > 0 ? 8 : 9) : 0;
        }
    }

    /// <summary>Flies the owner toward target, accelerating up to speedMax.</summary>
    public class ChaseObjectWisp : FsmStateAction
    {
        public FsmGameObject target;
        public FsmFloat accelerationForce, speedMax;
        public override void OnUpdate()
        {
            var body = Owner.GetComponent<Rigidbody2D>();
            if (body == null || target?.Value == null) return;
            Vector2 to = ((Vector2)(target.Value.transform.position - Owner.transform.position)).normalized;
            body.linearVelocity = Vector2.ClampMagnitude(body.linearVelocity + to * accelerationForce.Value * Time.deltaTime, speedMax.Value);
        }
    }

    /// <summary>Keeps the owner between distance and target, up to speedMax.</summary>
    public class DistanceFlyV2 : FsmStateAction
    {
        public FsmGameObject target;
        public FsmFloat distance, speedMax, acceleration;
        public override void OnUpdate()
        {
            var body = Owner.GetComponent<Rigidbody2D>();
            if (body == null || target?.Value == null) return;
            Vector2 off = Owner.transform.position - target.Value.transform.position;
            float sign = off.magnitude > (distance?.Value ?? 0f) ? -1f : 1f;
            body.linearVelocity = Vector2.ClampMagnitude(body.linearVelocity + off.normalized * sign * (acceleration?.Value ?? 1f), speedMax.Value);
        }
    }

    /// <summary>Keeps the owner at distance from target along x only, up to speedMax.</summary>
    public class DistanceFlyHorizontal : FsmStateAction
    {
        public FsmGameObject target;
        public FsmFloat distance, speedMax, acceleration;
        public override void OnUpdate()
        {
            var body = Owner.GetComponent<Rigidbody2D>();
            if (body == null || target?.Value == null) return;
            float off = Owner.transform.position.x - target.Value.transform.position.x;
            float sign = Mathf.Abs(off) > (distance?.Value ?? 0f) ? -1f : 1f;
            body.linearVelocity = new Vector2(Mathf.Clamp(body.linearVelocity.x + Mathf.Sign(off) * sign * (acceleration?.Value ?? 1f), -speedMax.Value, speedMax.Value), body.linearVelocity.y);
        }
    }
}

/// <summary>Plays audioClip at the owner (the game keeps this action outside the PlayMaker namespace).</summary>
public class PlayAudioEvent : HutongGames.PlayMaker.FsmStateAction
{
    public HutongGames.PlayMaker.FsmObject audioClip;
    public HutongGames.PlayMaker.FsmFloat pitchMin, pitchMax, volume;
    public override void OnEnter() => Finish();
}
