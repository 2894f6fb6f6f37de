/*
 * Recolours a renderer every late frame: takes out Desaturation of its colour and tints it Colour,
 * through its property block, so its shared material is left as it is.
 */
using UnityEngine;

namespace ThirdAcolyte.Core
{
    internal sealed class Recolour : MonoBehaviour
    {
        private static readonly int DesaturationId = Shader.PropertyToID("_Desaturation");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        public float Desaturation;
        public Color Colour = Color.white;
        private MaterialPropertyBlock block;

        private void LateUpdate()
        {
            var drawn = GetComponent<Renderer>();
            if (drawn == null) return;
            block ??= new MaterialPropertyBlock();
            drawn.GetPropertyBlock(block);
            block.SetFloat(DesaturationId, Desaturation);
            block.SetColor(ColorId, Colour);
            drawn.SetPropertyBlock(block);
        }
    }
}
