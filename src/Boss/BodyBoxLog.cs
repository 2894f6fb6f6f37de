/*
 * A testing aid. Bind registers its switch and StunCounter's any-hit setting. Init stores the
 * floor height and finds the Control FSM. Each frame, the first time a state name becomes active,
 * the body collider's bounds relative to the floor are sent to LabBridge.Note.
 */
using ThirdAcolyte.Lab;
using UnityEngine;

// BodyBoxLog: testing. Notes his body box once per Control FSM state, measured against the arena floor.
namespace ThirdAcolyte.Boss
{
    internal sealed class BodyBoxLog : MonoBehaviour
    {
        public static BepInEx.Configuration.ConfigEntry<bool> On;

        public static void Bind(BepInEx.Configuration.ConfigFile config)
        {
            On = config.Bind("9. Development", "LogBodyBoxes", false, "Testing only: log his body box per state, once each (to measure the poses the captured data lacks).");
            StunCounter.AnyHitStuns = config.Bind("9. Development", "AnyHitStuns", false, "Testing only: count every hit on him as 1 stun, so scripted test hits (which carry none) can trigger the stagger. Leave off.");
        }

        private PlayMakerFSM control;
        private Collider2D box;
        private float floor;

        public void Init(float floorY)
        {
            floor = floorY;
            foreach (PlayMakerFSM f in GetComponents<PlayMakerFSM>())
                if (f.FsmName == "Control") control = f;
        }

        private string last = "";
        private readonly System.Collections.Generic.HashSet<string> seen = new System.Collections.Generic.HashSet<string>();

        private void Update()
        {
            // The collider is looked up each frame until one is found.
            if (box == null) box = GetComponent<Collider2D>();
            if (!On.Value || control == null || box == null) return;
            string state = control.ActiveStateName;
            // Only a change of state is examined; last starts empty, so the first state counts as
            // a change.
            if (state == last) return;
            last = state;
            if (!seen.Add(state)) return;          // once per state, not per entry

            Bounds b = box.bounds;
            LabBridge.Note(gameObject, $"body box in {state}: {b.min.y - floor:0.00}..{b.max.y - floor:0.00} above the floor, {b.size.x:0.00} wide, enabled {box.enabled}");
        }
    }
}
