/*
 * Primary paint settings for materials whose names contain Car_ow_, extended with carbon values: a
 * carbon colour, a texture reference, a packed tiling vector and a carbon toggle. ApplySettings
 * first runs the full primary pass, including the paint mode. It then writes the carbon colour.
 * When the shader has a _CarbonTex slot, it also writes the texture scale, the offset and the
 * _useCarbon value.
 */
using System;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    public class PaintRimPrimarySettings : PaintPrimarySettings
    {
        private static readonly string[] PAINTABLE_MATERIAL_NAMES = new[] { "Car_ow_" };

        [DtdSerializeField]
        private string _carbonTextureBundlePath = String.Empty;

        [DtdSerializeField]
        private string _carbonTextureName = String.Empty;

        [DtdSerializeField]
        private Color _carbonColor = Color.white;
        
        [DtdSerializeField]
        private Vector4 _textureTiling = Vector4.one;
        
        [DtdSerializeField]
        private float _useCarbon;
        
        public string CarbonTextureBundlePath => _carbonTextureBundlePath;
        public string CarbonTextureName => _carbonTextureName;
        public Color CarbonColor => _carbonColor;
        public Vector4 TextureTiling => _textureTiling;
        public float UseCarbon => _useCarbon;

        public override string[] GetPaintableMaterialNames()
        {
            return PAINTABLE_MATERIAL_NAMES;
        }
        
        public override void ApplySettings(ref Material material)
        {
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
                else if(!string.IsNullOrEmpty(_carbonTextureName))
                {
                    Common.Logger.LogError(nameof(PaintRimPrimarySettings), "Failed to load asset bundle: " + _carbonTextureBundlePath);
                }

                // Tiling is packed as scale in x and y and offset in z and w; for example (2, 2,
                // 0.5, 0) repeats the texture twice each way and shifts it half a tile
                // horizontally.
                Vector2 textureScale = new Vector2(_textureTiling.x, _textureTiling.y);
                Vector2 textureOffset = new Vector2(_textureTiling.z, _textureTiling.w);
                material.SetTextureScale("_CarbonTex", textureScale);
                material.SetTextureOffset("_CarbonTex", textureOffset);
                // _useCarbon is written whenever _CarbonTex exists, with no separate property
                // check of its own.
                material.SetFloat("_useCarbon", _useCarbon);

            }
        }
    }
}
