/*
 * A particle spray built from a recipe entry: rate, life, size, speed, spread, colour and material
 * are read from the entry, and "burst" particles are let out at birth. Emitting starts and stops
 * it; Strength scales its rate and alpha; Face mirrors it; SetPoints spreads it along a line.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ThirdAcolyte.Core
{
    internal sealed class Spray : MonoBehaviour
    {
        /// <summary>Where Make reports what it built or missed; silent until set.</summary>
        public static Action<string> Log = _ => { };

        private ParticleSystem system;
        private float rate;
        private Color colour = Color.white;
        private float strength = 1f;
        private Vector2[] points = { Vector2.zero };

        public string Name { get; private set; }

        public static Material FindMaterial(string name)
        {
            foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                if (m != null && m.name == name) return m;
            return null;
        }

        /// <summary>Null when there is no object or no entry to build from.</summary>
        public static Spray Make(GameObject go, JObject spec, float face, int layer, int order, Renderer rider = null)
        {
            if (go == null || spec == null) return null;
            var s = go.AddComponent<Spray>();
            s.Name = (string)spec["id"] ?? go.name;
            s.system = go.AddComponent<ParticleSystem>();
            var main = s.system.main;
            main.startLifetime = (float?)spec["life"] ?? 1f;
            main.startSize = (float?)spec["size"] ?? 0.2f;
            main.startSpeed = (float?)spec["speed"] ?? 1f;
            s.rate = (float?)spec["rate"] ?? 10f;
            if (spec["colour"] is JArray c && c.Count >= 3)
                s.colour = new Color((float)c[0], (float)c[1], (float)c[2], c.Count > 3 ? (float)c[3] : 1f);
            var shape = s.system.shape;
            shape.radius = (float?)spec["radius"] ?? 0.1f;
            shape.angle = (float?)spec["spread"] ?? 0f;
            var drawn = go.AddComponent<ParticleSystemRenderer>();
            var materialName = (string)spec["material"];
            var material = materialName != null ? FindMaterial(materialName) : null;
            if (materialName != null && material == null) Log($"spray {s.Name}: no material {materialName}, drawn with the default");
            if (material != null) drawn.sharedMaterial = material;
            drawn.sortingLayerID = rider != null ? rider.sortingLayerID : layer;
            drawn.sortingOrder = order;
            s.Face(face);
            s.Apply();
            int burst = (int?)spec["burst"] ?? 0;
            if (burst > 0) s.system.Emit(burst);
            Log($"spray {s.Name}: rate {s.rate:0.#}, burst {burst}");
            return s;
        }

        public bool Emitting
        {
            get => system.isEmitting;
            set { if (value) system.Play(); else system.Stop(); }
        }

        public Color Colour { get => colour; set { colour = value; Apply(); } }

        public float Strength { get => strength; set { strength = Mathf.Max(0f, value); Apply(); } }

        /// <summary>-1 mirrors the spray to the left, +1 to the right.</summary>
        public void Face(float sign)
        {
            var shape = system.shape;
            Vector3 s = shape.scale;
            shape.scale = new Vector3(Mathf.Abs(s.x) * (sign < 0 ? -1f : 1f), s.y, s.z);
        }

        /// <summary>Spreads the spray along the line through these local points.</summary>
        public void SetPoints(Vector2[] line)
        {
            if (line == null || line.Length == 0) return;
            points = line;
            Vector2 span = line[line.Length - 1] - line[0];
            var shape = system.shape;
            shape.scale = new Vector3(Mathf.Max(0.01f, span.magnitude), shape.scale.y, 1f);
            transform.localPosition = (Vector3)((line[0] + line[line.Length - 1]) * 0.5f);
        }

        public void Emit(int count) { if (count > 0) system.Emit(count); }

        private void Apply()
        {
            var emission = system.emission;
            emission.rateOverTime = rate * strength;
            var main = system.main;
            main.startColor = new Color(colour.r, colour.g, colour.b, colour.a * Mathf.Clamp01(strength));
        }
    }
}
