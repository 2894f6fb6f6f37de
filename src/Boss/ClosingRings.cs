/*
 * Draws rings that each shrink from a wide radius to a small point over a short life, spawned one
 * after another while running. Use must supply a sprite object first. Take then clones that object
 * into stripped copies kept in a pool, and a ring goes back to the pool when it is deactivated.
 * Begin and Stop switch spawning on and off. Each frame, LateUpdate spawns at the set interval,
 * then ages, places, scales and fades every live ring around the point from Where. Clear hides all
 * live rings at once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ThirdAcolyte.Boss
{
    // A cluster of pale rings that close in, one after another, to a point on a spot.
    // It is its own renderer: each ring is a stripped copy of a source sprite, pooled
    // and scaled down over its short life.
    [DefaultExecutionOrder(32001)]
    internal sealed class ClosingRings : MonoBehaviour
    {
        /// <summary>
        /// Starting radius in world units; each ring shrinks from this to 0.15.
        /// </summary>
        public float From = 3.2f;
        /// <summary>
        /// Lifetime of one ring in seconds; a ring's age divided by this gives its progress t, from
        /// 0 to 1.
        /// </summary>
        public float Close = 0.2f;
        /// <summary>
        /// Seconds between new rings while running.
        /// </summary>
        public float Every = 0.11f;
        /// <summary>
        /// Peak alpha, held between 15% and 80% of a ring's life.
        /// </summary>
        public float Alpha = 0.85f;
        // The tint is multiplied into the sprite's own colour, with the fade as alpha.
        public Color Tint = new Color(0.86f, 0.93f, 1f);

        /// <summary>
        /// Live rings with their ages; a pooled ring not in this list is inactive and free for
        /// reuse.
        /// </summary>
        private readonly List<(SpriteRenderer Ring, float Age)> rings = new List<(SpriteRenderer, float)>();
        private readonly List<SpriteRenderer> pool = new List<SpriteRenderer>();
        private GameObject source;
        private float next;
        /// <summary>
        /// Counts the sample log lines, so at most three are written.
        /// </summary>
        private int told;
        /// <summary>
        /// The source sprite's width at scale 1, used to turn a radius into a scale; kept at 0.01
        /// or more so the division stays finite.
        /// </summary>
        private float width = 1;
        /// <summary>
        /// Below zero means not spawning; Begin sets it to zero and LateUpdate counts it up.
        /// </summary>
        private float running = -1;

        // Where they close on. Unset, they close on this object.
        public Func<Vector3> Where;

        // The sorting layer and order for the rings, or the copied renderer's own.
        public int? SortLayer;
        public int SortOrder;

        /// <summary>
        /// Without a source, Take returns null and no rings appear, so this must be called before
        /// Begin has any effect.
        /// </summary>
        public void Use(GameObject ring)
        {
            source = ring;
            if (ring != null)
            {
                var sr = ring.GetComponent<SpriteRenderer>();
                if (sr != null && sr.sprite != null)
                {
                    width = Mathf.Max(0.01f, sr.sprite.bounds.size.x);
                }
            }
        }

        /// <summary>
        /// Setting next to zero makes the first ring appear on the next LateUpdate.
        /// </summary>
        public void Begin() { running = 0; next = 0; }
        /// <summary>
        /// Live rings keep closing to the end of their lives; only Clear hides them at once.
        /// </summary>
        public void Stop() { running = -1; }

        public void Clear()
        {
            running = -1;
            foreach (var r in rings)
            {
                if (r.Ring != null) r.Ring.gameObject.SetActive(false);
            }
            rings.Clear();
        }

        private SpriteRenderer Take()
        {
            // The first inactive pooled copy is reused before any new one is made.
            foreach (var pooled in pool)
            {
                if (pooled != null && !pooled.gameObject.activeSelf)
                {
                    return pooled;
                }
            }

            if (source == null) return null;

            // Strip the source: its behaviours are switched off and its children removed,
            // so only the sprite is left.
            GameObject copy = Instantiate(source, transform);
            copy.name = "Closing Ring";
            foreach (var behaviour in copy.GetComponents<Behaviour>())
            {
                behaviour.enabled = false;
            }
            // Destroy takes effect at the end of the frame, so removing children while walking
            // them does not disturb this loop.
            foreach (Transform child in copy.transform)
            {
                Destroy(child.gameObject);
            }

            var renderer = copy.GetComponent<SpriteRenderer>();
            // A source with no sprite renderer gives no ring: the copy is discarded and null is
            // returned, and LateUpdate tries again the next frame.
            if (renderer == null)
            {
                Destroy(copy);
                return null;
            }
            renderer.enabled = true;
            if (SortLayer.HasValue)
            {
                renderer.sortingLayerID = SortLayer.Value;
                renderer.sortingOrder = SortOrder;
            }
            copy.transform.localRotation = Quaternion.identity;

            // Logged for the first copy only.
            if (pool.Count == 0)
            {
                ThirdAcolytePlugin.Log.LogInfo($"closing rings: {source.name} drawn on {SortingLayer.IDToName(renderer.sortingLayerID)} {renderer.sortingOrder}, material {(renderer.sharedMaterial != null ? renderer.sharedMaterial.name : "?")}, {width:0.00} u across at scale 1");
            }
            pool.Add(renderer);
            return renderer;
        }

        /// <summary>
        /// The late execution order lets Where read positions after most other scripts have moved
        /// things this frame.
        /// </summary>
        private void LateUpdate()
        {
            float dt = Time.deltaTime;

            if (running >= 0)
            {
                running += dt;
                next -= dt;
                // At most one ring per frame. If Take fails, next stays at or below zero and the
                // next frame tries again.
                if (next <= 0)
                {
                    SpriteRenderer renderer = Take();
                    if (renderer != null)
                    {
                        next = Every;
                        renderer.gameObject.SetActive(true);
                        // Added before the loop below, so a new ring is aged, placed and drawn in
                        // the same frame.
                        rings.Add((renderer, 0));
                    }
                }
            }

            Vector3 p = Where != null ? Where() : transform.position;
            // Walked backwards so that RemoveAt does not skip the next entry.
            for (int i = rings.Count - 1; i >= 0; i--)
            {
                (SpriteRenderer ring, float age) = rings[i];
                age += dt;
                if (ring == null || age >= Close)
                {
                    if (ring != null) ring.gameObject.SetActive(false);
                    rings.RemoveAt(i);
                    continue;
                }
                rings[i] = (ring, age);

                float t = age / Close;
                // Closing fast at first and slowing as it nears the point.
                float radius = Mathf.Lerp(From, 0.15f, 1 - (1 - t) * (1 - t));
                ring.transform.position = new Vector3(p.x, p.y, p.z - 0.31f);
                // A sprite 2 units wide at that radius gets a scale of about 0.46, so its drawn
                // width equals the radius.
                float scale = radius / width;
                ring.transform.localScale = new Vector3(scale, scale, 1);

                // Fades in over the first 15% of life and out over the last 20%; at t 0.05 the
                // alpha is 0.85 × 1/3 ≈ 0.28.
                float fade = Alpha * Mathf.Clamp01(t / 0.15f) * Mathf.Clamp01((1 - t) / 0.2f);
                // The tint's own alpha is not used.
                ring.color = new Color(Tint.r, Tint.g, Tint.b, fade);

                // Samples the first three rings to pass 40% of their life.
                if (told < 3 && t > 0.4f)
                {
                    told++;
                    ThirdAcolytePlugin.Log.LogInfo($"closing rings: a ring at {ring.transform.position.x:0.00},{ring.transform.position.y:0.00},{ring.transform.position.z:0.00} scale {ring.transform.lossyScale.x:0.000} alpha {fade:0.00} active {ring.gameObject.activeInHierarchy} drawn {ring.enabled} visible {ring.isVisible} sprite {(ring.sprite != null ? ring.sprite.name : "none")} layer {SortingLayer.IDToName(ring.sortingLayerID)}/{ring.sortingOrder}");
                }
            }
        }
    }
}
