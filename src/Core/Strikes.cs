/*
 * Keeps a fixed ring of inactive copies of a slam impact effect. Each Play reuses the next copy in
 * turn, placing, leaning, sizing and mirroring it, then starting the named clip from its first
 * frame. A copy can be handed to a carrier so it moves with that object.
 */
using System.Collections.Generic;
using UnityEngine;

// Strikes: a pool of copies of the slam's impact effect, each played with a named clip at a chosen point,
// lean, size and facing.
namespace ThirdAcolyte.Core
{
    internal sealed class Strikes
    {
        private readonly Transform parent;
        private readonly GameObject source;
        private readonly List<GameObject> pool = new List<GameObject>();
        private int next;

        public bool Ready => source != null;

        // size is how many can be in the air at once.
        public Strikes(GameObject slamEffect, Transform parent, int size = 6)
        {
            this.parent = parent;
            source = slamEffect;
            if (source == null) return;

            // The copies are instantiated under an inactive holder so they don't wake up before
            // being switched off; the holder is destroyed once they are moved to the parent.
            GameObject building = new GameObject("Strikes (building)");
            building.SetActive(false);
            for (int i = 0; i < size; i++)
            {
                GameObject copy = Object.Instantiate(source, building.transform);
                copy.name = "Strike (ours)";
                copy.SetActive(false);
                copy.transform.SetParent(parent, false);
                pool.Add(copy);
            }
            Object.Destroy(building);
        }

        // angle leans it.
        public GameObject Play(string clip, Vector3 at, float angle = 0f, float scale = 1f, bool flip = false, Transform carry = null)
        {
            if (pool.Count == 0) return null;
            // Round robin: with size 6, the seventh Play restarts the first copy even if it is
            // still showing.
            GameObject g = pool[next++ % pool.Count];
            // Turning it off and on restarts the object, and reparenting to the pool's parent
            // undoes an earlier carry.
            g.SetActive(false);
            g.transform.SetParent(parent, false);
            g.transform.position = at;
            g.transform.rotation = Quaternion.Euler(0, 0, angle);
            g.transform.localScale = new Vector3(flip ? -scale : scale, scale, 1);
            g.SetActive(true);

            tk2dSpriteAnimator a = g.GetComponent<tk2dSpriteAnimator>();
            // A copy with no animator or no clip of that name is hidden again and null is
            // returned.
            if (a == null || a.GetClipByName(clip) == null) { g.SetActive(false); return null; }
            a.Play(clip);
            // Playing from frame 0 restarts the clip even when it was already the current one.
            a.PlayFromFrame(0);

            // With a carrier given, the effect is parented to it (keeping its world position) so it moves with it.
            if (carry != null) g.transform.SetParent(carry, true);
            return g;
        }
    }
}
