/*
 * The stretch that a recipe layer's keys give at time t: each key may set "sx" and "sy", eased
 * linearly from one key to the next; left out, the value before stands, and the last key holds.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ThirdAcolyte.Core
{
    internal static class Keys
    {
        public static Vector2 Axis(JArray keys, float t)
        {
            JObject now = null, next = null;
            foreach (var k in keys.OfType<JObject>())
            {
                if (((float?)k["t"] ?? 0f) <= t) now = k; else { next = k; break; }
            }
            now ??= next;
            if (now == null) return Vector2.one;
            var from = new Vector2((float?)now["sx"] ?? 1f, (float?)now["sy"] ?? 1f);
            if (next == null || next == now) return from;
            var to = new Vector2((float?)next["sx"] ?? from.x, (float?)next["sy"] ?? from.y);
            float p = Mathf.InverseLerp((float?)now["t"] ?? 0f, (float?)next["t"] ?? 0f, t);
            return Vector2.Lerp(from, to, p);
        }
    }
}
