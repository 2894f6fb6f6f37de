/*
 * Spawn takes a copy from Shelf and adds this component holding the arena. It stands the copy on
 * the arena floor at the arena's placing x and sets its health and per-level needle damage from
 * settings. It then strips state carried over from the original, widens its hunt range, and
 * parents it under the arena's wave.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using ThirdAcolyte.World;
using UnityEngine;

// Acolyte.cs: the body. A MonoBehaviour on a copy of Grand Reed, placed in the arena by Spawn.
namespace ThirdAcolyte.Boss
{
    internal sealed class Acolyte : MonoBehaviour
    {
        public const string ObjectName = "Third Acolyte";
        public const string GatesClosed = "GATES CLOSED";

        public ArenaInfo Arena;

        public static void Spawn(ArenaInfo arena)
        {
            GameObject g = Shelf.Copy(ObjectName);
            g.AddComponent<Acolyte>().Arena = arena;

            BoxCollider2D box = g.GetComponent<BoxCollider2D>();
            // The origin's height above the box bottom is size/2 minus offset; for size 5 and
            // offset 0.5 that gives 2.0, so the box bottom sits 0.05 above the floor. Without a
            // box a fixed fallback is used.
            float halfBody = box != null ? box.size.y / 2f - box.offset.y : 2.94f;
            g.transform.position = new Vector3(arena.PlaceX, arena.Floor + halfBody + 0.05f, Shelf.GrandReed.transform.position.z);

            // A copy without a health manager stops the spawn with an exception.
            HealthManager hm = g.GetComponent<HealthManager>() ?? throw new System.InvalidOperationException("the copied Grand Reed has no health manager");
            // Health is at least 1, even when the setting is 0 or negative.
            hm.hp = Mathf.Max(1, Settings.Health.Value);
            NeedleScale(hm);
            Hygiene(g);

            // The copied shape's hunt range (Battle Range) is centred on him and widened to cover the arena,
            // so he keeps the chase wherever the hero goes.
            Transform band = g.transform.Find("Battle Range");
            BoxCollider2D reach = band != null ? band.GetComponent<BoxCollider2D>() : null;
            if (reach != null)
            {
                reach.offset = Vector2.zero;
                // Centred on him at 120 by 70 units.
                reach.size = new Vector2(120f, 70f);
            }
            else ThirdAcolytePlugin.Log.LogWarning("acolyte: no \"Battle Range\" on the copied Grand Reed; he may give up the chase");

            // World position is kept, so the placement above holds under the new parent.
            g.transform.SetParent(arena.Wave, true);

            ThirdAcolytePlugin.Log.LogInfo($"acolyte: placed at x {arena.PlaceX:0.0}, health {hm.hp}");
        }

        // The needle damage he takes at each game level (HealthManager.damageScaling, Level1Mult..Level5Mult), written
        // from the comma-separated setting; each value is clamped to 0.1..3 and a missing or unreadable one is left as copied.
        private static void NeedleScale(HealthManager hm)
        {
            FieldInfo scaling = AccessTools.Field(typeof(HealthManager), "damageScaling");
            if (scaling == null)
            {
                ThirdAcolytePlugin.Log.LogWarning("acolyte: no damageScaling on the health manager; he takes every needle hit whole");
                return;
            }

            // When the copy holds no scaling value, a fresh one of the field's type is filled
            // instead.
            object levels = scaling.GetValue(hm) ?? System.Activator.CreateInstance(scaling.FieldType);
            string[] names = { "Level1Mult", "Level2Mult", "Level3Mult", "Level4Mult", "Level5Mult" };
            // Worked: "1, 0.8, abc" sets level 1 to 1.0 and level 2 to 0.8, leaves level 3
            // (unreadable) and levels 4 and 5 (missing) as copied; a 5 would clamp to 3.
            string[] wanted = Settings.NeedleScale.Value.Split(',');
            List<string> had = new List<string>();
            for (int i = 0; i < names.Length; i++)
            {
                FieldInfo level = scaling.FieldType.GetField(names[i]);
                if (level == null) continue;
                // The copied values are recorded before any change, for the log line.
                had.Add(((float)level.GetValue(levels)).ToString("0.00", CultureInfo.InvariantCulture));
                if (i < wanted.Length && float.TryParse(wanted[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float mult))
                    level.SetValue(levels, Mathf.Clamp(mult, 0.1f, 3f));
            }
            // The value is written back to the field so the edits land whether its type is a
            // struct or a class.
            scaling.SetValue(hm, levels);
            ThirdAcolytePlugin.Log.LogInfo($"acolyte: needle damage by level {Settings.NeedleScale.Value} (the copy had {string.Join(", ", had)})");
        }

        // Strips what the copy would carry over from the original: saved state, the handmaiden call, black-thread state,
        // event registrations and its journal entry.
        private static void Hygiene(GameObject boss)
        {
            // DestroyImmediate removes these at once, before the copy runs any further.
            foreach (PersistentBoolItem item in boss.GetComponentsInChildren<PersistentBoolItem>(true))
                DestroyImmediate(item);
            foreach (PlayMakerFSM fsm in boss.GetComponents<PlayMakerFSM>())
                if (fsm.FsmName == "call_handmaiden") DestroyImmediate(fsm);
            foreach (BlackThreadState thread in boss.GetComponentsInChildren<BlackThreadState>(true))
                DestroyImmediate(thread);
            foreach (EventRegister register in boss.GetComponentsInChildren<EventRegister>(true))
                DestroyImmediate(register);
            foreach (EnemyDeathEffects death in boss.GetComponentsInChildren<EnemyDeathEffects>(true))
                AccessTools.Field(typeof(EnemyDeathEffects), "journalRecord")?.SetValue(death, null);
        }
    }
}
