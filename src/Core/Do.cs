/*
 * Lets code attach behaviour to a PlayMaker state without a dedicated action class: each delegate
 * set on a Do is called from the matching FsmStateAction override.
 */
using System;
using HutongGames.PlayMaker;

namespace ThirdAcolyte.Core;

/// <summary>
/// An FSM state action built from delegates: Enter runs when the FSM arrives, Update and FixedUpdate while it stays, Exit when it leaves.
/// With neither update given, the action finishes right after Enter.
/// </summary>
internal sealed class Do : FsmStateAction
{
    public Action Enter { get; set; }
    public Action Exit { get; set; }
    public Action Update { get; set; }
    public Action FixedUpdate { get; set; }

    public string What = "";

    public override void Reset() { What = ""; Enter = Exit = Update = FixedUpdate = null; }

    public override void OnEnter()
    {
        // The flag is set before Enter runs, so the FSM sends fixed updates to this action.
        if (FixedUpdate != null) Fsm.HandleFixedUpdate = true;
        Enter?.Invoke();
        // With no update delegate, finishing at once keeps this action from holding up the state;
        // with one, the action runs until the state exits.
        if (Update == null && FixedUpdate == null) Finish();
    }

    public override void OnUpdate() => Update?.Invoke();
    public override void OnFixedUpdate() => FixedUpdate?.Invoke();

    public override void OnExit() => Exit?.Invoke();
}
