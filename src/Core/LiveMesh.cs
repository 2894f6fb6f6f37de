/*
 * Copies a renderer's mesh into another mesh: once, or every late frame while Live, so a copy
 * follows an animated sprite. Colour is written into every copied vertex.
 */
using UnityEngine;

namespace ThirdAcolyte.Core
{
    internal sealed class LiveMesh : MonoBehaviour
    {
        public MeshFilter From;
        public Mesh Into;
        public bool Live;
        public Color32 Colour = new Color32(255, 255, 255, 255);
        private bool copied;

        private void LateUpdate()
        {
            if (copied && !Live) return;
            Mesh from = From != null ? From.sharedMesh : null;
            if (from == null || Into == null) return;
            Into.Clear();
            Into.vertices = from.vertices;
            Into.uv = from.uv;
            Into.triangles = from.triangles;
            var colours = new Color32[from.vertexCount];
            for (int i = 0; i < colours.Length; i++) colours[i] = Colour;
            Into.colors32 = colours;
            Into.bounds = from.bounds;
            copied = true;
        }
    }
}
