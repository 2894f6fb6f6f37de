// Stand-in for PlayMaker, the game's state machine runtime: an FSM of states, each a list of
// actions, that enters a state, runs its actions each frame, and follows events along the
// state's own or the global transitions. Only the members this plug-in and the stand-in world call.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HutongGames.PlayMaker
{
    public class FsmEvent
    {
        static readonly Dictionary<string, FsmEvent> all = new();
        public FsmEvent(string name) => Name = name;
        public string Name { get; }
        public static FsmEvent Finished { get; } = GetFsmEvent("FINISHED");
        public static FsmEvent GetFsmEvent(string name)
        {
            if (name == null) return null;
            if (!all.TryGetValue(name, out FsmEvent e)) all[name] = e = new FsmEvent(name);
            return e;
        }
    }

    public class FsmTransition
    {
        public FsmEvent FsmEvent { get; set; }
        public string EventName => FsmEvent?.Name ?? "";
        public string ToState { get; set; }
        public FsmState ToFsmState { get; set; }
    }

    public abstract class NamedVariable
    {
        public string Name { get; set; } = "";
        public bool UseVariable { get; set; }
    }

    public class FsmVar<T> : NamedVariable { public T Value { get; set; } }
    public class FsmFloat : FsmVar<float> { public static implicit operator FsmFloat(float v) => new() { Value = v }; }
    public class FsmInt : FsmVar<int> { public static implicit operator FsmInt(int v) => new() { Value = v }; }
    public class FsmBool : FsmVar<bool> { public static implicit operator FsmBool(bool v) => new() { Value = v }; }
    public class FsmString : FsmVar<string> { public static implicit operator FsmString(string v) => new() { Value = v }; }
    public class FsmVector2 : FsmVar<Vector2> { public static implicit operator FsmVector2(Vector2 v) => new() { Value = v }; }
    public class FsmVector3 : FsmVar<Vector3> { public static implicit operator FsmVector3(Vector3 v) => new() { Value = v }; }
    public class FsmGameObject : FsmVar<GameObject> { public static implicit operator FsmGameObject(GameObject v) => new() { Value = v }; }
    public class FsmObject : FsmVar<UnityEngine.Object> { }

    public enum OwnerDefaultOption { UseOwner, SpecifyGameObject }

    public class FsmOwnerDefault
    {
        public OwnerDefaultOption OwnerOption { get; set; }
        public FsmGameObject GameObject { get; set; }
    }

    public class FsmVariables
    {
        public List<NamedVariable> All { get; } = new();
        T Find<T>(string name) where T : NamedVariable => All.OfType<T>().FirstOrDefault(v => v.Name == name);
        public FsmBool FindFsmBool(string name) => Find<FsmBool>(name);
        public FsmBool GetFsmBool(string name) => Find<FsmBool>(name) ?? new FsmBool { Name = name };
        public FsmFloat FindFsmFloat(string name) => Find<FsmFloat>(name);
        public FsmInt FindFsmInt(string name) => Find<FsmInt>(name);
        public FsmString FindFsmString(string name) => Find<FsmString>(name);
        public FsmGameObject FindFsmGameObject(string name) => Find<FsmGameObject>(name);
    }

    public class FsmState
    {
        public FsmState(Fsm fsm) => Fsm = fsm;
        public FsmState(FsmState source)
        {
            Fsm = source.Fsm;
            Name = source.Name;
            Transitions = source.Transitions.Select(t => new FsmTransition { FsmEvent = t.FsmEvent, ToState = t.ToState, ToFsmState = t.ToFsmState }).ToArray();
            Actions = source.Actions.Select(a => a.Copy()).ToArray();
        }
        public Fsm Fsm { get; set; }
        public string Name { get; set; } = "";
        public FsmStateAction[] Actions { get; set; } = new FsmStateAction[0];
        public FsmTransition[] Transitions { get; set; } = new FsmTransition[0];
        public bool Active => Fsm?.ActiveState == this;
    }

    public abstract class FsmStateAction
    {
        public Fsm Fsm => State?.Fsm;
        public FsmState State { get; internal set; }
        public GameObject Owner => Fsm?.GameObject;
        public bool Enabled { get; set; } = true;
        public bool Finished { get; internal set; }

        public virtual void Reset() { }
        public virtual void OnEnter() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnExit() { }
        public void Finish() => Finished = true;

        internal FsmStateAction Copy() => (FsmStateAction)MemberwiseClone();
    }

    /// <summary>The machine: enters its start state on Start and runs the active state's actions.</summary>
    public class Fsm
    {
        int hops;

        public string Name { get; set; } = "FSM";
        public PlayMakerFSM Owner { get; internal set; }
        public GameObject GameObject => Owner != null ? Owner.gameObject : null;
        public FsmState[] States { get; set; } = new FsmState[0];
        public string StartState { get; set; }
        public FsmTransition[] GlobalTransitions { get; set; } = new FsmTransition[0];
        public FsmVariables Variables { get; set; } = new();
        public FsmState ActiveState { get; private set; }
        public string ActiveStateName => ActiveState?.Name ?? "";
        public FsmTransition LastTransition { get; private set; }
        public bool HandleFixedUpdate { get; set; }
        public bool Started { get; private set; }

        public FsmState GetState(string name) => States.FirstOrDefault(s => s.Name == name);

        public void Start()
        {
            if (Started) return;
            Started = true;
            if (GetState(StartState) is { } start) SwitchTo(start, null);
        }

        public void Event(string name) => Event(FsmEvent.GetFsmEvent(name));

        public void Event(FsmEvent e)
        {
            if (e == null || ActiveState == null) return;
            FsmTransition t = ActiveState.Transitions.FirstOrDefault(x => x.FsmEvent?.Name == e.Name)
                ?? GlobalTransitions.FirstOrDefault(x => x.FsmEvent?.Name == e.Name);
            if (t == null) return;
            FsmState to = GetState(t.ToState) ?? t.ToFsmState;
            if (to != null) SwitchTo(to, t);
        }

        public void SetState(string name) { if (GetState(name) is { } s) SwitchTo(s, null); }

        void SwitchTo(FsmState to, FsmTransition via)
        {
            if (++hops > 1000) throw new InvalidOperationException($"{Name}: loop of over 1000 state changes in a frame, at {to?.Name}");
            if (ActiveState != null)
                foreach (FsmStateAction a in ActiveState.Actions.Where(a => a.Enabled)) a.OnExit();
            LastTransition = via;
            ActiveState = to;
            HandleFixedUpdate = false;
            foreach (FsmStateAction a in to.Actions)
            {
                a.State = to;
                a.Finished = false;
                if (!a.Enabled) { a.Finished = true; continue; }
                a.OnEnter();
                if (ActiveState != to) return;
            }
            CheckFinished(to);
        }

        void CheckFinished(FsmState state)
        {
            if (ActiveState == state && state.Actions.All(a => a.Finished)) Event(FsmEvent.Finished);
        }

        public void Update()
        {
            hops = 0;
            FsmState state = ActiveState;
            if (state == null) return;
            foreach (FsmStateAction a in state.Actions)
            {
                if (a.Finished || !a.Enabled) continue;
                a.OnUpdate();
                if (ActiveState != state) return;
            }
            CheckFinished(state);
        }

        public void FixedUpdate()
        {
            FsmState state = ActiveState;
            // Actions' OnFixedUpdate runs here only while HandleFixedUpdate is true, and SwitchTo
            // clears the flag on every state change. This stub has no OnPreprocess step, which is
            // where PlayMaker's own physics actions set Fsm.HandleFixedUpdate to true, so here
            // some other code must set the flag after the state is entered.
            if (state == null || !HandleFixedUpdate) return;
            foreach (FsmStateAction a in state.Actions)
            {
                if (a.Finished || !a.Enabled) continue;
                a.OnFixedUpdate();
                if (ActiveState != state) return;
            }
        }
    }
}

/// <summary>The component that carries an Fsm on a game object.</summary>
public class PlayMakerFSM : MonoBehaviour
{
    HutongGames.PlayMaker.Fsm fsm = new();

    public HutongGames.PlayMaker.Fsm Fsm { get { fsm.Owner = this; return fsm; } set { fsm = value; } }
    public string FsmName { get => fsm.Name; set => fsm.Name = value; }
    public string ActiveStateName => fsm.ActiveStateName;
    public HutongGames.PlayMaker.FsmVariables FsmVariables => fsm.Variables;
    public HutongGames.PlayMaker.FsmState[] FsmStates => fsm.States;

    public static PlayMakerFSM FindFsmOnGameObject(GameObject go, string fsmName) =>
        go == null ? null : go.GetComponents<PlayMakerFSM>().FirstOrDefault(f => f.FsmName == fsmName);

    void Start() => Fsm.Start();
    void Update() => Fsm.Update();
    void FixedUpdate() => Fsm.FixedUpdate();
    public void SendEvent(string eventName) => Fsm.Event(eventName);
    public void SetState(string stateName) => Fsm.SetState(stateName);
}
