/*
 * Carbon paint mode. After the base class enables the carbon keyword, it writes a serialized
 * carbon colour. When the material has a _CarbonTex slot, it also sets that texture's scale and
 * offset from a packed tiling vector. Its carbon handling parallels PaintRimPrimarySettings but
 * writes no _useCarbon value.
 */
using System;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    public class PaintSettingsModeCarbon : IPaintSettingsMode
    {
        [DtdSerializeField]
        private string _carbonTextureBundlePath = String.Empty;

        [DtdSerializeField]
        private string _carbonTextureName = String.Empty;

        [DtdSerializeField]
        private Color _carbonColor = Color.white;
        
        /// <summary>
        /// The default Vector4.one yields a scale of (1, 1) and an offset of (1, 1).
        /// </summary>
        [DtdSerializeField]
        private Vector4 _textureTiling = Vector4.one;

        public string CarbonTextureBundlePath => _carbonTextureBundlePath;
        public string CarbonTextureName => _carbonTextureName;
        public Color CarbonColor => _carbonColor;
        public Vector4 TextureTiling => _textureTiling;

        public override PaintMode GetMode()
        {
            return PaintMode.Carbon;
        }
        
        public override void ApplySettings(ref Material material)
        {
            // The base call enables _MODE_CARBON and disables _MODE_BRIGHT and _MODE_MATTE before
            // any carbon value is written.
            base.ApplySettings(ref material);

            if (material.HasProperty("_carbonColor"))
            {
                material.SetColor("_carbonColor", _carbonColor);
            }
            
            if (material.HasProperty("_CarbonTex"))
            {
                Texture loadedCarbonTexture = null;
                Common.Logger.LogWarning(nameof(PaintSettingsModeCarbon), $"The load of resources from the AsyncResourceManager is not supported for now.");

                if (loadedCarbonTexture != null)
                {
                    material.SetTexture("_CarbonTex", loadedCarbonTexture);
                }
                else
                {
                    Common.Logger.LogError(nameof(PaintSettingsModeCarbon), "Failed to load asset bundle: " + _carbonTextureBundlePath);
                }

                // x and y become the scale and z and w the offset; for example (4, 1, 0, 0.25)
                // repeats the texture four times horizontally and shifts it a quarter tile
                // vertically.
                Vector2 textureScale = new Vector2(_textureTiling.x, _textureTiling.y);
                Vector2 textureOffset = new Vector2(_textureTiling.z, _textureTiling.w);
                material.SetTextureScale("_CarbonTex", textureScale);
                material.SetTextureOffset("_CarbonTex", textureOffset);
            }
        }
    }
}
