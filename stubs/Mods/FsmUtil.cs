// Stand-in for the Silksong.FsmUtil mod: extension helpers that find, add, copy and rewire
// PlayMaker states, transitions and actions. Only the helpers this plug-in calls.
using System;
using System.Linq;
using HutongGames.PlayMaker;

namespace Silksong.FsmUtil
{
    /// <summary>
    /// Extension helpers that find states by name (MustGetState throws ArgumentException when none
    /// matches) and add or rewire states, actions and transitions by assigning freshly built
    /// arrays, so any reference taken to an older array keeps its old contents.
    /// </summary>
    public static class FsmUtil
    {
        public static FsmState GetState(this PlayMakerFSM fsm, string stateName) => fsm.Fsm.GetState(stateName);

        public static FsmState MustGetState(this PlayMakerFSM fsm, string stateName) =>
            fsm.Fsm.GetState(stateName) ?? throw new ArgumentException($"FSM {fsm.FsmName} on {fsm.name} has no state {stateName}");

        public static FsmState AddState(this PlayMakerFSM fsm, string stateName)
        {
            var state = new FsmState(fsm.Fsm) { Name = stateName };
            fsm.Fsm.States = fsm.Fsm.States.Append(state).ToArray();
            return state;
        }

        public static FsmState CopyState(this PlayMakerFSM fsm, string fromState, string toState)
        {
            var state = new FsmState(fsm.MustGetState(fromState)) { Name = toState };
            fsm.Fsm.States = fsm.Fsm.States.Append(state).ToArray();
            return state;
        }

        public static void AddAction(this FsmState state, FsmStateAction action) =>
            state.Actions = state.Actions.Append(action).ToArray();

        public static void InsertAction(this FsmState state, int index, FsmStateAction action)
        {
            var list = state.Actions.ToList();
            list.Insert(index, action);
            state.Actions = list.ToArray();
        }

        public static FsmTransition GetTransition(this FsmState state, string eventName) =>
            state.Transitions.FirstOrDefault(t => t.EventName == eventName);

        public static void AddTransition(this FsmState state, string eventName, string toState) =>
            state.Transitions = state.Transitions.Append(new FsmTransition
            {
                FsmEvent = FsmEvent.GetFsmEvent(eventName), ToState = toState, ToFsmState = state.Fsm?.GetState(toState),
            }).ToArray();

        public static bool ChangeTransition(this FsmState state, string eventName, string toState)
        {
            FsmTransition t = state.GetTransition(eventName);
            if (t == null) return false;
            t.ToState = toState;
            t.ToFsmState = state.Fsm?.GetState(toState);
            return true;
        }

        public static bool ChangeTransition(this PlayMakerFSM fsm, string stateName, string eventName, string toState) =>
            fsm.MustGetState(stateName).ChangeTransition(eventName, toState);

        public static void RemoveTransition(this FsmState state, string eventName) =>
            state.Transitions = state.Transitions.Where(t => t.EventName != eventName).ToArray();

        public static T[] GetActionsOfType<T>(this FsmState state) where T : FsmStateAction => state.Actions.OfType<T>().ToArray();

        public static T GetFirstActionOfType<T>(this FsmState state) where T : FsmStateAction => state.Actions.OfType<T>().FirstOrDefault();
    }
}
