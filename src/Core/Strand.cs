/*
 * Draws a sprite clip stretched between two points, using a TkFx pool of copies. The constructor
 * measures every frame at unit scale and keeps the widest one's axis, its two ends along that axis
 * and its centre across it. Play fires a one-shot copy. Hold keeps a restarting copy that Stretch
 * re-places whenever the points move, until Release lets it go. All of these share the same pool,
 * and Quiet hides the whole pool at once.
 */
using UnityEngine;

// Strand: one clip that gets drawn BETWEEN two points, stretched along its length to span them.
//
// The clip's extent is measured from its widest frame: whether it runs upright or across, where it starts and ends
// along that axis, and where its middle sits across it. Orientation is MEASURED, not assumed.
namespace ThirdAcolyte.Core
{
    internal sealed class Strand
    {
        private readonly TkFx fx;
        private readonly tk2dSpriteAnimationClip clip;
        private readonly bool upright;
        private readonly float lo;
        private readonly float hi;
        private readonly float mid;
        private readonly bool nearHigh;    // the clip's HIGH end is placed at the start point (mirrored along its length)

        /// <summary>
        /// A span of over 0.1 units is required, so the divisions by hi - lo in Play and Stretch
        /// never use a near-zero length.
        /// </summary>
        public bool Ready => clip != null && hi - lo > 0.1f;
        /// <summary>
        /// One run of the clip, with fps floored at 1; for example 12 frames at 24 fps gives 0.5
        /// seconds.
        /// </summary>
        public float Seconds => clip == null ? 0f : clip.frames.Length / Mathf.Max(1f, clip.fps);

        /// <summary>
        /// Uses the hero's "Bind Effects/Bind Silk" child as the template; with no hero or no such
        /// child the pool is empty and Ready is false.
        /// </summary>
        public Strand(string clipName, Transform parent, int count, string name, bool nearHigh = false) :
            this(HeroController.instance != null ? HeroController.instance.transform.Find("Bind Effects/Bind Silk")?.gameObject : null, clipName, parent, count, name, nearHigh) { }

        public Strand(GameObject template, string clipName, Transform parent, int count, string name, bool nearHigh = false)
        {
            this.nearHigh = nearHigh;
            fx = new TkFx(template, parent, count, name);
            clip = string.IsNullOrEmpty(clipName) ? null : fx.Clip(clipName);
            if (clip == null) return;

            // Only a frame strictly wider than every earlier one replaces the stored axis and
            // ends, so ties keep the first; a frame is upright when it is taller than it is wide.
            float span = 0f;
            for (int i = 0; i < clip.frames.Length; i++)
            {
                Bounds b = fx.Measure(clip, i, Vector2.one);
                float across = Mathf.Max(b.size.x, b.size.y);
                if (across <= span) continue;
                span = across;
                upright = b.size.y > b.size.x;
                lo = upright ? b.min.y : b.min.x;
                hi = upright ? b.max.y : b.max.x;
                mid = upright ? b.center.x : b.center.y;
            }
        }

        public string Describe() => Ready
            ? $"{clip.name}, {(upright ? "upright" : "across")} {lo:0.00} to {hi:0.00} u"
            : "none";

        public void Play(Vector3 from, Vector3 to, float width = 1f, float alpha = 1f)
        {
            Vector3 d = to - from;
            float length = new Vector2(d.x, d.y).magnitude;
            // Spans under 1 unit are not drawn.
            if (!Ready || length < 1f) return;
            // An upright clip runs along its local y, so 90 degrees is taken off to turn that axis
            // toward the end point; from (0,0) to (0,5) gives atan2 90 and angle 0.
            float angle = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg - (upright ? 90 : 0);

            // Worked: lo -1, hi 3, length 8 gives stretch 2 and offset -2, so image point -1 lands
            // on the start point and point 3 lands 8 units on at the end point; with nearHigh the
            // stretch is -2 and the offset is -6, so point 3 sits at the start.
            float stretch = (nearHigh ? -1f : 1f) * length / (hi - lo);
            float atStart = nearHigh ? hi : lo;                     // the image point that sits at the start point
            Vector2 scale = upright ? new Vector2(width, stretch) : new Vector2(stretch, width);
            Vector3 offset = upright ? new Vector3(mid * width, atStart * stretch, 0) : new Vector3(atStart * stretch, mid * width, 0);

            Vector3 at = from - Quaternion.Euler(0, 0, angle) * offset;
            tk2dSpriteAnimator a = fx.Play(clip, at + new Vector3(0, 0, -0.02f), scale, false, angle);
            // fx.Play returns null when the pool has no copies.
            if (a != null)
            {
                tk2dBaseSprite sprite = a.GetComponent<tk2dBaseSprite>();
                if (sprite != null) sprite.color = new Color(1, 1, 1, alpha);
            }
        }

        // One strand that stays between the two points: the copy restarts its clip from frame 0 each time it plays out,
        // until Release lets it go. Stretch moves it when the points move.
        public tk2dSpriteAnimator Hold(Vector3 from, Vector3 to, float width = 1f, float alpha = 1f)
        {
            Vector3 d0 = to - from;
            // Hold refuses spans under 0.2, the same floor Stretch clamps to, so a held strand
            // never gets a zero scale.
            if (!Ready || new Vector2(d0.x, d0.y).magnitude < 0.2f) return null;
            tk2dSpriteAnimator a = fx.Play(clip, from, Vector2.one, false);
            if (a == null) return null;
            // This replaces the pool's hide-on-complete handler with a restart, so the copy loops
            // until Release.
            a.AnimationCompleted = (an, _) => { an.PlayFromFrame(0); };
            tk2dBaseSprite sprite = a.GetComponent<tk2dBaseSprite>();
            if (sprite != null) sprite.color = new Color(1, 1, 1, alpha);
            // The copy is started at unit scale, and Stretch then sets its real position, rotation
            // and scale.
            Stretch(a, from, to, width);
            return a;
        }

        public void Stretch(tk2dSpriteAnimator a, Vector3 from, Vector3 to, float width = 1f)
        {
            // A copy that is hidden, such as one already released, is left alone.
            if (a == null || !a.gameObject.activeSelf || !Ready) return;
            Vector3 d = to - from;
            float length = Mathf.Max(0.2f, new Vector2(d.x, d.y).magnitude);
            float angle = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg - (upright ? 90 : 0);
            float stretch = (nearHigh ? -1f : 1f) * length / (hi - lo);
            float atStart = nearHigh ? hi : lo;                     // the image point that sits at the start point
            Vector2 scale = upright ? new Vector2(width, stretch) : new Vector2(stretch, width);
            Vector3 offset = upright ? new Vector3(mid * width, atStart * stretch, 0) : new Vector3(atStart * stretch, mid * width, 0);
            Quaternion rot = Quaternion.Euler(0, 0, angle);
            a.transform.position = from - rot * offset + new Vector3(0, 0, -0.02f);
            a.transform.rotation = rot;
            a.transform.localScale = new Vector3(scale.x, scale.y, 1);
        }

        // One held strand let go: it stops restarting, hides itself when its run completes, and is hidden at once if active.
        public static void Release(tk2dSpriteAnimator a)
        {
            if (a == null) return;
            // The handler set here matches the one TkFx gives every copy, so the copy goes back to
            // plain one-shot use in the pool.
            a.AnimationCompleted = (an, _) => an.gameObject.SetActive(false);
            if (a.gameObject.activeSelf) a.gameObject.SetActive(false);
        }

        /// <summary>
        /// Held strands are hidden along with every other copy in the pool.
        /// </summary>
        public void Quiet() => fx.Quiet();
    }
}
