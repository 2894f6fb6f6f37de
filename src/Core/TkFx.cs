/*
 * Builds a pool of stripped animated-sprite copies from a template, either a child of the hero or
 * one made from a loaded library, and plays clips on them in turn at a chosen place, angle and
 * scale. Clip hands out library clips cut to a frame range and set to play once, cached by name
 * and range. Measure shows one frame on the first copy to read its renderer bounds, which Largest
 * and Strand use to size effects. Every copy shares the template's library, and Quiet hides them
 * all.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// TkFx: a pool of tk2d effect copies - Hornet's own sprites or a loaded library's - and her clips cut down to the
// frames each one needs.
//
// Copies are stripped down to the animating core: their children and every behaviour but the sprite and its
// animator are removed. Each copy hides itself when its clip completes.
namespace ThirdAcolyte.Core
{
    internal sealed class TkFx
    {
        /// <summary>
        /// Pool order, with next as the round-robin index.
        /// </summary>
        private readonly List<tk2dSpriteAnimator> copies = new List<tk2dSpriteAnimator>();
        /// <summary>
        /// Keyed "name|from|to", so each range is built once.
        /// </summary>
        private readonly Dictionary<string, tk2dSpriteAnimationClip> cut = new Dictionary<string, tk2dSpriteAnimationClip>();
        private int next;

        // Shared by every copy: the template's own animation library.
        public tk2dSpriteAnimation Library { get; }

        public bool Ready => copies.Count > 0;

        public TkFx(GameObject template, Transform parent, int count, string name)
        {
            tk2dSpriteAnimator source = template != null ? template.GetComponent<tk2dSpriteAnimator>() : null;
            // With no animator or library the pool stays empty: Ready is false, Play returns null
            // and Measure returns default bounds.
            if (source == null || source.Library == null) return;
            Library = source.Library;

            // The copies are built under an inactive holder so they don't wake up before being
            // stripped.
            GameObject building = new GameObject(name + " (building)");
            building.SetActive(false);
            for (int i = 0; i < count; i++)
            {
                GameObject g = UnityEngine.Object.Instantiate(template, building.transform);
                g.name = name;

                // The renderer is a Component, not a Behaviour, so it survives this stripping, and
                // Measure relies on it.
                foreach (Transform child in g.transform)
                    UnityEngine.Object.Destroy(child.gameObject);
                foreach (Behaviour c in g.GetComponents<Behaviour>())
                    if (!(c is tk2dSpriteAnimator) && !(c is tk2dBaseSprite))
                        UnityEngine.Object.Destroy(c);

                g.SetActive(false);
                g.transform.SetParent(parent, false);
                tk2dSpriteAnimator a = g.GetComponent<tk2dSpriteAnimator>();
                a.Library = Library;
                a.playAutomatically = false;
                // Strand.Hold and Strand.Release swap this handler per copy.
                a.AnimationCompleted = (an, _) => an.gameObject.SetActive(false);
                copies.Add(a);
            }
            // The holder is destroyed only after every copy has been moved to the parent.
            UnityEngine.Object.Destroy(building);
        }

        // Copies of one of Hornet's objects by path (path relative to her root, e.g. "Bind Effects/Bind Fx").
        public static TkFx FromHornet(string path, Transform parent, int count, string name)
        {
            HeroController hero = HeroController.instance;
            // A missing hero or path gives a null template and so an empty pool.
            Transform src = hero != null ? hero.transform.Find(path) : null;
            return new TkFx(src != null ? src.gameObject : null, parent, count, name);
        }

        // Copies built from scratch around a loaded library, sorted just above the given renderer.
        public static TkFx FromLibrary(string library, Transform parent, int count, string name, Renderer like = null)
        {
            tk2dSpriteAnimation lib = Core.Library.Get(library);
            // The first clip with frames supplies the collection and sprite id that the template's
            // sprite starts on.
            tk2dSpriteAnimationClip probe = lib != null ? Array.Find(lib.clips, c => c != null && c.frames != null && c.frames.Length > 0) : null;
            if (lib == null || probe == null)
            {
                ThirdAcolytePlugin.Log.LogWarning($"tkfx: library {library} not loaded; {name} is left out");
                // A zero-count pool keeps callers working, with Ready false.
                return new TkFx(null, parent, 0, name);
            }
            GameObject t = new GameObject(name + " (template)");
            // The template stays inactive and is destroyed once the pool has copied it.
            t.SetActive(false);
            tk2dBaseSprite.AddComponent<tk2dSprite>(t, probe.frames[0].spriteCollection, probe.frames[0].spriteId);
            t.AddComponent<tk2dSpriteAnimator>().Library = lib;
            MeshRenderer mr = t.GetComponent<MeshRenderer>();
            if (mr != null && like != null)
            {
                mr.sortingLayerID = like.sortingLayerID;
                // Sorted one order above the given renderer on its layer.
                mr.sortingOrder = like.sortingOrder + 1;
            }
            TkFx fx = new TkFx(t, parent, count, name);
            UnityEngine.Object.Destroy(t);
            return fx;
        }

        // The largest bounds any frame of a clip claims.
        public Vector2 Largest(tk2dSpriteAnimationClip clip)
        {
            Vector2 best = Vector2.zero;
            if (clip == null) return best;
            for (int i = 0; i < clip.frames.Length; i++)
            {
                Bounds b = Measure(clip, i, Vector2.one);
                // Each axis takes its own maximum, so frames of 2x1 and 1x3 give 2x3.
                best = Vector2.Max(best, new Vector2(b.size.x, b.size.y));
            }
            return best;
        }

        // A clip from the library, cut to the frames asked for (from..to, either direction) and played once.
        public tk2dSpriteAnimationClip Clip(string name, int from = 0, int to = -1)
        {
            tk2dSpriteAnimationClip src = Library != null ? Library.GetClipByName(name) : null;
            // A missing clip or one with no frames gives null.
            if (src == null || src.frames == null || src.frames.Length == 0) return null;

            int last = src.frames.Length - 1;
            from = Mathf.Clamp(from, 0, last);
            // A to of -1 means the last frame, and other values are clamped; with 10 frames, (7,
            // 2) gives frames 7 down to 2.
            to = to < 0 ? last : Mathf.Clamp(to, 0, last);
            // A whole clip that already plays once is returned as it is, with no copy.
            if (from == 0 && to == last && src.wrapMode == tk2dSpriteAnimationClip.WrapMode.Once) return src;

            string key = $"{name}|{from}|{to}";
            if (cut.TryGetValue(key, out tk2dSpriteAnimationClip reduced)) return reduced;

            int step = to >= from ? 1 : -1;
            List<tk2dSpriteAnimationFrame> frames = new List<tk2dSpriteAnimationFrame>();
            // Walks from one end to the other inclusive, breaking after adding the end frame, so
            // from == to yields one frame.
            for (int i = from; ; i += step)
            {
                tk2dSpriteAnimationFrame f = new tk2dSpriteAnimationFrame();
                // New frame objects are used, so the library's own clip is left unchanged.
                f.CopyFrom(src.frames[i], false);
                frames.Add(f);
                if (i == to) break;
            }
            reduced = new tk2dSpriteAnimationClip
            {
                name = $"{name} {from}-{to}",
                fps = src.fps,
                frames = frames.ToArray(),
                wrapMode = tk2dSpriteAnimationClip.WrapMode.Once,
            };
            // Cached, so later calls for the same range get the same clip object.
            return cut[key] = reduced;
        }

        // `on` replays a given copy of this pool rather than taking the next one.
        public tk2dSpriteAnimator Play(tk2dSpriteAnimationClip clip, Vector3 at, Vector2 scale,
            bool mirror = false, float angle = 0f, tk2dSpriteAnimator on = null)
        {
            if (clip == null || copies.Count == 0) return null;

            tk2dSpriteAnimator a;
            // A given copy is used only if it belongs to this pool; otherwise the next one in turn
            // is taken.
            if (on != null && copies.Contains(on)) a = on;
            else a = copies[next++ % copies.Count];

            GameObject g = a.gameObject;
            // Turning the object off and on restarts it, and the renderer is enabled again in case
            // something turned it off.
            g.SetActive(false);
            g.transform.position = at;
            g.transform.rotation = Quaternion.Euler(0f, 0f, angle);
            g.transform.localScale = new Vector3(mirror ? -scale.x : scale.x, scale.y, 1f);
            g.SetActive(true);
            MeshRenderer mr = g.GetComponent<MeshRenderer>();
            if (mr != null) mr.enabled = true;

            a.Play(clip);
            // Playing from frame 0 restarts the clip even when it was already the current one.
            a.PlayFromFrame(0);
            return a;
        }

        // The bounds one frame of a clip gives its sprite at a given scale, measured on the pool's first copy.
        public Bounds Measure(tk2dSpriteAnimationClip clip, int frame, Vector2 scale)
        {
            if (clip == null || copies.Count == 0) return default;

            // Measuring borrows copy 0 and leaves it hidden, stopped and at the measured scale, so
            // a showing effect on it disappears; Play resets the scale on its next use.
            tk2dSpriteAnimator a = copies[0];
            GameObject g = a.gameObject;
            Vector3 keep = g.transform.position;
            // Placed at the origin, so the bounds are offsets from the sprite's pivot, which is
            // what Strand's ends are.
            g.transform.position = Vector3.zero;
            g.transform.localScale = new Vector3(scale.x, scale.y, 1f);
            g.SetActive(true);
            a.Play(clip);
            a.PlayFromFrame(Mathf.Clamp(frame, 0, clip.frames.Length - 1));
            a.Pause();

            // The renderer is read after the frame is shown and paused.
            Renderer mr = g.GetComponent<Renderer>();
            Bounds b = mr != null ? mr.bounds : default;
            a.Resume();
            a.Stop();                    // park it in its stopped pool state, not a stale half-play
            g.SetActive(false);
            g.transform.position = keep;
            return b;
        }

        // Every copy of this pool put away at once.
        public void Quiet()
        {
            // Copies already destroyed are skipped.
            foreach (tk2dSpriteAnimator a in copies)
                if (a != null) a.gameObject.SetActive(false);
        }
    }
}
