/*
 * Gives him soul steam and an edge glow whose strength follows the fight. Build makes a Live
 * object under the arena and keeps it in a static field, so the static Charging and Flare can
 * reach it from the attacks. Each frame, Live eases a single level toward a target: the rest level
 * for his phase, full while charging and 0 once he is dead. A flare briefly multiplies the glow.
 * The recipe's numbers are read once, in Init.
 */
namespace ThirdAcolyte.Boss;

using System.Collections.Generic;
using BepInEx.Configuration;
using Newtonsoft.Json.Linq;
using ThirdAcolyte.Core;
using UnityEngine;

/// <summary>
/// His soul, made double: thin steam off him and a glow running the shape of him, at a rest
/// level set for phase 2 and phase 3; full while he charges the big attacks, with a short
/// flare on demand (recipe soul.body). Nothing stays with him when he dies.
/// </summary>
internal sealed class SoulBody : Part
{
    public override string Name => "Soul Body";

    private const string RecipeName = "soul.body";

    private static ConfigEntry<float> p2, p3;

    /// <summary>
    /// Replaced on each Build; Charging and Flare do nothing while it is null.
    /// </summary>
    private static Live live;

    public override void Bind(ConfigFile config)
    {
        p2 = config.Bind("6. Phases", "SoulBodyP2", 0f,
            new ConfigDescription("His soul steam and edge glow at rest in phase 2 (1: as his big attacks show it while they charge; 0: none, the owner's call).", new AcceptableValueRange<float>(0, 1)));
        p3 = config.Bind("6. Phases", "SoulBodyP3", 1f,
            new ConfigDescription("His soul steam and edge glow at rest in phase 3 (the owner: \"phase 3 gives him the full version\").", new AcceptableValueRange<float>(0, 1)));
    }

    public override void Build(Kit k)
    {
        // Drops any previous fight's instance before the new one is made.
        live = null;
        var body = k.Self.GetComponent<MeshRenderer>();
        var go = new GameObject("Soul Body");
        // Placed under the arena, not under him, which is why LateUpdate checks whether he is
        // gone.
        go.transform.SetParent(k.Arena.transform, false);
        var l = go.AddComponent<Live>();
        l.Init(k, body);
        live = l;
        // Dead drives the target level to 0, so the glow and steam fade out instead of cutting
        // off.
        k.Health.OnDeath += () => l.Dead = true;
    }

    /// <summary>The big attacks' charge-up: while on, the steam and glow rise to full.</summary>
    public static void Charging(bool on) { if (live != null) live.Charging = on; }

    public static void Flare() => live?.FlareNow();

    /// <summary>
    /// A high execution order runs this after most other scripts in each frame.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    private sealed class Live : MonoBehaviour
    {
        public bool Charging, Dead;

        private Kit k;
        private MeshRenderer his;
        private FormGlow glow;

        private Spray steam;
        private float rise = .25f, fall = .3f, flare = 1.6f, flareSeconds = .15f;
        private float level, flareT = -1;

        /// <summary>The "soul.body" recipe's numbers with their defaults.</summary>
        private static float Number(JObject recipe, string key, float fallback) => (float?)recipe?[key] ?? fallback;

        public void Init(Kit kit, MeshRenderer body)
        {
            k = kit; his = body;

            var recipe = Recipe.Get(RecipeName);
            rise = Number(recipe, "rise", .25f);
            fall = Number(recipe, "fall", .3f);
            flare = Number(recipe, "flare", 1.6f);
            flareSeconds = Number(recipe, "flareSeconds", .15f);
            // The tint needs at least three numbers, or the default is used.
            Color tint = recipe?["tint"] is JArray tc && tc.Count >= 3
                ? new((float)tc[0], (float)tc[1], (float)tc[2]) : new(.86f, .94f, 1f);
            var rings = new List<(float scale, float alpha)>();
            if (recipe?["rings"] is JArray rg)
                foreach (var l in rg)
                    if (l is JArray ln && ln.Count >= 2)
                        rings.Add(((float)ln[0], (float)ln[1]));
            // Falls back to two rings when the recipe gives no usable pair.
            if (rings.Count == 0) { rings.Add((1.03f, .34f)); rings.Add((1.07f, .17f)); }
            glow = new(k.Self, "Soul Body Glow", tint, rings.ToArray());

            // Steam is made only when the recipe has a steam spec and he has a renderer. It is
            // drawn one sorting step above him and starts off until LateUpdate turns it on.
            if (Recipe.Spec(RecipeName, "steam") is { } spec && his != null)
            {
                var go = new GameObject("Soul Body Steam");
                go.transform.SetParent(transform, false);
                steam = Spray.Make(go, spec, Facing(), his.sortingLayerID, his.sortingOrder + 1, his);
                if (steam != null) steam.Emitting = false;
            }

            ThirdAcolytePlugin.Log.LogInfo($"soul body: steam {(steam != null ? "ready" : "MISSING")}, edge glow {(glow.Ready ? "ready" : "MISSING")}; at rest {p2.Value:0.00} in phase 2, {p3.Value:0.00} in phase 3");
        }

        public void FlareNow() => flareT = 0;

        /// <summary>
        /// Returns 1 when his x scale is negative and -1 otherwise, the same facing used when the
        /// steam is made.
        /// </summary>
        private float Facing() => k.Self.transform.localScale.x < 0 ? 1 : -1;

        private void LateUpdate() // after his animator has written the frame: the edge has to be his own shape
        {
            if (k.Self == null)
            {
                glow?.Set(0);
                if (steam != null) steam.Emitting = false;
                enabled = false;
                return;
            }
            var dt = Time.deltaTime;

            // In phase 2 with SoulBodyP2 at 0, the target is 0, but charging raises it to 1. A
            // rise of .25 climbs from 0 to 1 in a quarter second, and a fall of .3 takes .3 s back
            // down. The .02 floor guards against dividing by zero.
            var to = Dead ? 0f : k.Phase >= 3 ? p3.Value : k.Phase == 2 ? p2.Value : 0f;
            var want = Dead ? 0f : Mathf.Max(to, Charging ? 1f : 0f);
            level = level < want
                ? Mathf.Min(want, level + dt / Mathf.Max(.02f, rise))
                : Mathf.Max(want, level - dt / Mathf.Max(.02f, fall));

            var flareBoost = 1f;
            if (flareT >= 0)
            {
                flareT += dt;
                // The multiplier starts at the flare value and falls linearly to 1. With the
                // defaults, it is 1.3 halfway through the .15 s, and a flareT of -1 means no flare
                // is running.
                flareBoost = Mathf.Lerp(flare, 1f, Mathf.Clamp01(flareT / Mathf.Max(.02f, flareSeconds)));
                if (flareT >= flareSeconds) flareT = -1;
            }
            // The glow hides whenever his own renderer is off, even while the level stays up.
            var show = his != null && his.enabled;
            glow?.Set(show ? level * flareBoost : 0);

            if (steam == null) return;
            steam.transform.position = k.Self.transform.position;
            steam.Face(Facing());
            steam.Strength = level;
            // Steam runs only above a trace level, and Emitting is written only when it changes.
            var on = show && level > .02f;
            if (steam.Emitting != on) steam.Emitting = on;
        }
    }
}
