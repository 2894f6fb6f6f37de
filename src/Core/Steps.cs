/*
 * Builds a PlayMaker Wait action that runs for the given seconds and then sends the Finished
 * event.
 */
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;

// Steps: small factories for the PlayMaker actions the boss code uses constantly -
// a Wait with the word "Finished" in it.
namespace ThirdAcolyte.Core
{
    internal static class Steps
    {
        public static Wait Wait(float seconds)
        {
            Wait result = new Wait();
            // Reset comes first so every field left unset holds its default.
            result.Reset();
            result.time = seconds;
            result.finishEvent = FsmEvent.Finished;
            return result;
        }
    }
}
