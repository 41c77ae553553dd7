/*
 * Publishes shadow-probe data as global shader state. Enable stores the texture, matrix, region
 * layout, bias and fade length in static fields, then Apply sets the global texture, size, bias,
 * fade, region remap, matrix and mip distance factor. Apply also sets a type value and turns on
 * exactly one of two keywords. Disable binds a white texture, sets the type to 0 and turns off
 * both keywords, and it leaves the other globals as they were.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;

namespace Drasario.Graphics
{
	public static class ShadowProbeShaderUtil
	{
        static class Uniforms
        {
            public static readonly int TypeProp = Shader.PropertyToID("drasario_GlobalShadowProbe_Type");
            public static readonly int Texture = Shader.PropertyToID("drasario_GlobalShadowProbe_Tex");
            public static readonly int TextureSize = Shader.PropertyToID("drasario_GlobalShadowProbe_TexSize");
            public static readonly int NormalBias = Shader.PropertyToID("drasario_GlobalShadowProbe_NormalBias");
            public static readonly int FadeLength = Shader.PropertyToID("drasario_GlobalShadowProbe_FadeLength");
            public static readonly int RegionRemapParam = Shader.PropertyToID("drasario_GlobalShadowProbe_RegionRemapParam");
            public static readonly int TransformationMatrix = Shader.PropertyToID("drasario_GlobalShadowProbe_TransformationMatrix");
            public static readonly int MipDistanceFactor = Shader.PropertyToID("drasario_GlobalShadowProbe_MipDistanceFactor");
        }

        public static class Keywords
        {
            public static readonly GlobalKeyword Enabled = GlobalKeyword.Create("DRASARIO_SHADOW_PROBES_ENABLED");
            public static readonly GlobalKeyword MultiEnabled = GlobalKeyword.Create("DRASARIO_SHADOW_PROBES_MULTI_ENABLED");
        }

        static Texture3D _texture = null;
        static Matrix4x4 _transformation = Matrix4x4.identity;
        static uint _regionCount = 0;
        static Vector3Int _regionResolution = Vector3Int.zero;

        static float _normalBias = 0;
        static float _fadeLength = 1;

        /// <summary>
        /// The texture must not be null, because Apply reads its size without a check. The values
        /// stay in static fields until the next Enable.
        /// </summary>
        public static void Enable(Texture3D texture, Matrix4x4 transformation, uint regionCount, Vector3Int regionResolution, float normalBias, float fadeLength)
        {
            _texture = texture;
            _transformation = transformation;
            _regionCount = regionCount;
            _regionResolution = regionResolution;

            _normalBias = normalBias;
            _fadeLength = fadeLength;

            Apply();
        }

        public static void Disable()
        {
            _texture = null;
            // The white texture keeps the texture slot filled with a real texture after disabling,
            // rather than leaving it null.
            Shader.SetGlobalTexture(Uniforms.Texture, Texture2D.whiteTexture);
            Shader.SetGlobalInteger(Uniforms.TypeProp, 0);

            Shader.SetKeyword(Keywords.Enabled, false);
            Shader.SetKeyword(Keywords.MultiEnabled, false);
        }

        static void Apply()
        {
            Shader.SetGlobalTexture(Uniforms.Texture, _texture);

            // Prepare texture metrics
            Shader.SetGlobalVector(Uniforms.TextureSize, new Vector3(_texture.width, _texture.height, _texture.depth));
            Shader.SetGlobalFloat(Uniforms.NormalBias, _normalBias);
            Shader.SetGlobalFloat(Uniforms.FadeLength, _fadeLength);

            // In the remap, x and y hold the reciprocal region count per axis and z and w hold the
            // counts themselves. For example, 4 by 2 regions give (0.25, 0.5, 4, 2).
            var regionPerAxis = IrradianceProbeShaderUtils.GetTextureRegionCountPerAxis(_regionResolution, _regionCount);
            var remapParam = new Vector4()
            {
                x = Unity.Mathematics.math.rcp(regionPerAxis.x),
                y = Unity.Mathematics.math.rcp(regionPerAxis.y),
                z = regionPerAxis.x,
                w = regionPerAxis.y
            };
            Shader.SetGlobalVector(Uniforms.RegionRemapParam, remapParam);

            Shader.SetGlobalMatrix(Uniforms.TransformationMatrix, _transformation);

            // A count of 0 or 1 selects the single keyword and type 1. Any larger count selects
            // the multi keyword and type 2, so exactly one keyword is ever on after Apply.
            Shader.SetKeyword(Keywords.Enabled, _regionCount <= 1);
            Shader.SetKeyword(Keywords.MultiEnabled, _regionCount > 1);
            Shader.SetGlobalInteger(Uniforms.TypeProp, _regionCount > 1 ? 2 : 1);

            // Choosen using this method to avoid bias form cascaded shadow map that use max spheres method
            // For example, if x~0.001, we dont want to sample the 8x8 cubemap but rather the 4x4 one to get better performance
            // Any potential bias from not using max spheres method will be handled by the normal bias setting
            var shadowProbeScale = new Vector3(
                _transformation.GetColumn(0).magnitude,
                _transformation.GetColumn(1).magnitude,
                _transformation.GetColumn(2).magnitude);

            // Each reciprocal is the inverse of the length of that axis column in the
            // transformation.
            var shadowProbeRcp = new Vector3(
                1.0f / shadowProbeScale.x,
                1.0f / shadowProbeScale.y,
                1.0f / shadowProbeScale.z);

            // Dividing the texel count by the reciprocal equals texels times column length. For
            // example, a 32x32x16 texture with column lengths 0.5, 0.5 and 2 gives max(16, 16, 32)
            // = 32, and a factor of 1/32.
            var distMax = Mathf.Max(_texture.width / shadowProbeRcp.x, Mathf.Max(_texture.height / shadowProbeRcp.y, _texture.depth / shadowProbeRcp.z));
            var distmaxRcp = 1.0f / distMax;
            Shader.SetGlobalFloat(Uniforms.MipDistanceFactor, distmaxRcp);
        }
    }
}
