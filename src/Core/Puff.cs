/*
 * A pool of copies of a particle effect (a burst of dust or a flick), played in turn at a place
 * and scale. Find takes the effect from a named object of the loaded scenes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ThirdAcolyte.Core
{
    internal sealed class Puff
    {
        private readonly List<GameObject> copies = new List<GameObject>();
        private int next;

        public bool Ready => copies.Count > 0;

        /// <summary>With no template the pool stays empty: Ready is false and Play does nothing.</summary>
        public Puff(GameObject template, Transform parent, int count, string name, string material = null)
        {
            if (template == null) return;
            Material swap = material != null ? Spray.FindMaterial(material) : null;
            for (int i = 0; i < count; i++)
            {
                GameObject g = Object.Instantiate(template, parent);
                g.name = name;
                if (swap != null)
                    foreach (var r in g.GetComponentsInChildren<ParticleSystemRenderer>(true)) r.sharedMaterial = swap;
                g.SetActive(false);
                copies.Add(g);
            }
        }

        /// <summary>The child of the first object of that name in the loaded scenes, or null.</summary>
        public static GameObject Find(string objectName, string child)
        {
            foreach (GameObject g in Resources.FindObjectsOfTypeAll<GameObject>())
                if (g != null && g.name == objectName && g.transform.Find(child) is { } t) return t.gameObject;
            return null;
        }

        public void Play(Vector3 at, float scale, float angle = 0f)
        {
            if (!Ready) return;
            GameObject g = copies[next];
            next = (next + 1) % copies.Count;
            g.transform.position = at;
            g.transform.rotation = Quaternion.Euler(0f, 0f, angle);
            g.transform.localScale = new Vector3(scale, scale, 1f);
            g.SetActive(true);
            foreach (var p in g.GetComponentsInChildren<ParticleSystem>(true)) { p.Clear(); p.Play(); }
        }

        public void Quiet()
        {
            foreach (GameObject g in copies) if (g != null) g.SetActive(false);
        }
    }
}
