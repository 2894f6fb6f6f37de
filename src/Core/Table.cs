/*
 * Adds a weighted random pick to a PlayMaker state as two actions, a Do and then a
 * SendRandomEventV4 picker. On each entry the Do action re-reads every option's weight, switches
 * off options weighted 0 and, when SharedCounts is given, forces the option whose move is most
 * overdue by zeroing all the others. SharedCounts keeps skip counts by move name across every
 * table that shares it. Callers must call Began when a move actually starts, or its count keeps
 * growing.
 */
using System;
using System.Collections.Generic;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;

// Table: a weighted random choice added to an FSM state. Before each pick the weights are read afresh from the
// settings (an option weighted 0 is off), and with shared counts a move passed over too long is forced.
namespace ThirdAcolyte.Core
{
    internal readonly struct Option
    {
        public readonly string Event;
        public readonly Func<float> Weight;      // read each time the state is entered, so a settings edit lands on the next pick
        public readonly int MaxInARow;           // vanilla's eventMax: the longest the event may win in a row
        public readonly int ForcedAfter;         // vanilla's MissedInARow limit, measured in pick rounds
        public readonly string Move;             // the BOSS MOVE this option is - shared across tables

        public Option(string evt, Func<float> weight, int maxInARow = 99, int forcedAfter = 99, string move = null)
        {
            Event = evt;
            Weight = weight;
            MaxInARow = maxInARow;
            ForcedAfter = forcedAfter;
            Move = move;
        }
    }

    // Shared pick state across tables: every round counts each listed move as skipped, and the count resets when the
    // move begins. A move whose count has reached its limit is forced on the next round that carries it.
    internal sealed class SharedCounts
    {
        public Action<string, int> Forced;       // fires when a move wins by its count, so the table's HUD can log it

        /// <summary>
        /// An unseen move counts from 0, so its first skip makes 1.
        /// </summary>
        public void Skipped(string move) => missed[move] = Missed(move) + 1;
        public void Began(string move) => missed[move] = 0;
        public int Missed(string move) => missed.TryGetValue(move, out int n) ? n : 0;
        private readonly Dictionary<string, int> missed = new Dictionary<string, int>();

        // How many skipped rounds a move may wait before it is forced - by default its option's own limit.
        public Func<string, int, int> ForcedAfter = (_, fallback) => fallback;   // the table's own limit
    }

    internal static class Table
    {
        /// <summary>
        /// The short overloads keep the streak caps and use no shared counts.
        /// </summary>
        public static SendRandomEventV4 Add(FsmState state, params Option[] options) =>
            Add(state, false, options);

        // capsInWeights: the options' streak caps are left off the picker (eventMax unlimited).
        public static SendRandomEventV4 Add(FsmState state, bool capsInWeights, params Option[] options) =>
            Add(state, capsInWeights, null, options);

        public static SendRandomEventV4 Add(FsmState state, bool capsInWeights, SharedCounts shared, params Option[] options)
        {
            SendRandomEventV4 picker = new SendRandomEventV4();
            picker.Reset();
            // The four picker arrays hold one slot per option, in the order the options were
            // given.
            int n = options.Length;
            picker.events = new FsmEvent[n];
            picker.weights = new FsmFloat[n];
            picker.eventMax = new FsmInt[n];
            picker.missedMax = new FsmInt[n];
            for (int i = 0; i < n; i++)
            {
                picker.events[i] = FsmEvent.GetFsmEvent(options[i].Event);
                // These starting weights are overwritten on every entry by the Do action.
                picker.weights[i] = new FsmFloat { Value = options[i].Weight() };
                picker.eventMax[i] = new FsmInt { Value = capsInWeights ? int.MaxValue : options[i].MaxInARow };
                picker.missedMax[i] = new FsmInt { Value = options[i].ForcedAfter };
            }
            picker.activeBool = new FsmBool { UseVariable = true };
            Do zeroWhenOff = new Do
            {
                What = "reads this table's weights from the settings; an option weighted 0 is off and can't be forced",
                Enter = () =>
                {
                    // Shared: which OPTION of this table carries the longest-overdue boss move (the count it won by, or -1).
                    int forcedIndex = -1;
                    // Any overdue option (over 0 or more) beats the start value, and a later one
                    // replaces it only when strictly more overdue, so ties go to the earlier
                    // option.
                    int forcedBy = int.MinValue;
                    for (int i = 0; i < n; i++)
                    {
                        // Negative weights are clamped to 0, which counts as off.
                        float w = Math.Max(0f, options[i].Weight());
                        picker.weights[i].Value = w;
                        // The picker's own forcing stands down when the shared counts decide, and for an option that is off.
                        picker.missedMax[i].Value = shared != null || w <= 0 ? int.MaxValue : options[i].ForcedAfter;

                        string move = options[i].Move;
                        if (shared != null && move != null && w > 0)
                        {
                            // Worked: a move skipped 5 rounds with a limit of 4 is over by 1 and
                            // beats one skipped 3 with a limit of 3 (over by 0); skipped 4 with a
                            // limit of 5 gives -1, so it is not forced.
                            int over = shared.Missed(move) - shared.ForcedAfter(move, options[i].ForcedAfter);
                            if (over >= 0 && over > forcedBy) { forcedBy = over; forcedIndex = i; }
                        }
                    }
                    // The overdue move is forced by zeroing every other option this round.
                    if (forcedIndex >= 0)
                    {
                        for (int i = 0; i < n; i++) { if (i != forcedIndex) picker.weights[i].Value = 0; }
                        // Forced receives the winning option's event and that move's count before
                        // this round is added.
                        shared.Forced?.Invoke(options[forcedIndex].Event, shared.Missed(options[forcedIndex].Move));
                    }

                    // Every listed move counts this round as skipped; the one that runs resets its count when it begins.
                    if (shared != null) foreach (Option o in options) if (o.Move != null) shared.Skipped(o.Move);
                },
            };
            // The Do action sits ahead of the picker, so the weights are set before the picker
            // runs in the same entry.
            state.Actions = [.. state.Actions, zeroWhenOff, picker];
            return picker;
        }
    }
}
