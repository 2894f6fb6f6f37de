/*
 * Single pictures from loaded sprites: Make puts one on a child of a new root, offset so the root
 * sits at the pivot ("centre", "left", "right", or "start:f" for a share f of its width), and Root
 * hands back that root to place and scale.
 */
using System.Globalization;
using UnityEngine;

namespace ThirdAcolyte.Core
{
    internal static class Pictures
    {
        /// <summary>Null, with why set, when the sprite or the material is not loaded.</summary>
        public static SpriteRenderer Make(string sprite, string material, string pivot, out string why)
        {
            why = null;
            Sprite picture = null;
            foreach (Sprite s in Resources.FindObjectsOfTypeAll<Sprite>())
                if (s != null && s.name == sprite) { picture = s; break; }
            if (picture == null) { why = "no sprite " + sprite; return null; }
            Material look = material != null ? Spray.FindMaterial(material) : null;
            if (material != null && look == null) { why = "no material " + material; return null; }

            var root = new GameObject("Picture " + sprite);
            var child = new GameObject(sprite);
            child.transform.SetParent(root.transform, false);
            var drawn = child.AddComponent<SpriteRenderer>();
            drawn.sprite = picture;
            if (look != null) drawn.sharedMaterial = look;
            Bounds b = picture.bounds;
            float share = 0.5f;
            if (pivot == "left") share = 0f;
            else if (pivot == "right") share = 1f;
            else if (pivot != null && pivot.StartsWith("start:"))
                float.TryParse(pivot.Substring(6), NumberStyles.Float, CultureInfo.InvariantCulture, out share);
            child.transform.localPosition = new Vector3(-(b.min.x + b.size.x * share), -b.center.y, 0f);
            return drawn;
        }

        public static GameObject Root(SpriteRenderer picture) => picture.transform.parent.gameObject;
    }
}
