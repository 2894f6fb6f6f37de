/*
 * Maps the current tk2d sprite name on his body to a chest offset in unscaled sprite space and
 * turns it into a world point. Where stores the last matched offset and the last world point in
 * static fields, so a null body or a sprite with no row reuses them. Known reports whether the
 * current sprite has a row. Follow is a small component that sets its object's position from a
 * supplied function late in each frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ThirdAcolyte.Boss;

/// <summary>
/// Where his chest sits on his body sprite, in unscaled sprite space, keyed by the current sprite's
/// name. A move can put a charging orb at this point.
/// </summary>
internal static class Chest
{
    /// <summary>The chest's current spot in the world, from his body sprite's current sprite; on a
    /// sprite this table has no row for, the last known spot is kept.</summary>
    public static Vector3 Where(GameObject self)
    {
        if (self == null)
        {
            return lastWorld; // no body: the last world point holds
        }
        tk2dBaseSprite body = self.GetComponent<tk2dBaseSprite>();
        // Only a matched sprite name updates last. An unmatched one keeps the previous offset,
        // which is still placed with the body's current transform and scale.
        if (body != null && body.CurrentSprite != null && Offsets.TryGetValue(body.CurrentSprite.name, out Vector2 at))
        {
            last = at;
        }
        // The offset is scaled by the sprite's scale before TransformPoint, so a scale of (-1, 1,
        // 1) mirrors x: (0.52, -0.83) becomes (-0.52, -0.83) locally.
        Vector3 scale = body != null ? body.scale : Vector3.one;
        lastWorld = self.transform.TransformPoint(Vector3.Scale(new Vector3(last.x, last.y, 0f), scale));
        return lastWorld;
    }

    public static bool Known(GameObject self)
    {
        tk2dBaseSprite body = self.GetComponent<tk2dBaseSprite>();
        return body != null && body.CurrentSprite != null && Offsets.ContainsKey(body.CurrentSprite.name);
    }

    /// <summary>
    /// Static, so every caller shares it, and a point found for one body is what another null-body
    /// call returns.
    /// </summary>
    private static Vector3 lastWorld; // the chest's last known world point

    private static readonly Dictionary<string, Vector2> Offsets = new()
    {
        { "antic0000", new Vector2(-0.05f, 0.05f) },
        { "antic0001", new Vector2(0.52f, -0.83f) },
        { "antic0002", new Vector2(0.46f, -0.88f) },
        { "antic0003", new Vector2(0.45f, -0.88f) },
        { "jump_attack0000", new Vector2(-0.45f, 0.10f) },
        { "jump_attack0001", new Vector2(-0.35f, 0.26f) },
        { "jump_attack0002", new Vector2(-0.41f, 0.26f) },
        { "jump_attack0003", new Vector2(-0.48f, 0.26f) },
        { "jump_attack0004", new Vector2(-0.45f, 0.23f) },
        { "sing_roar0000", new Vector2(-0.35f, 1.32f) },
        { "sing_roar0001", new Vector2(-0.36f, 1.37f) },
        { "sing_roar0002", new Vector2(-0.38f, 1.37f) },
    };
    private static Vector2 last = new(-0.05f, 0.05f); // the first antic drawing's chest point
}

/// <summary>
/// Keeps a plain object on a point every frame, after the owning move has put that point where it
/// wants it.
/// </summary>
[DefaultExecutionOrder(32000)]
internal sealed class Follow : MonoBehaviour
{
    /// <summary>
    /// While Where is null, the object stays wherever it is.
    /// </summary>
    public System.Func<Vector3> Where;
    private void LateUpdate()
    {
        if (Where != null)
        {
            transform.position = Where();
        }
    }
}
