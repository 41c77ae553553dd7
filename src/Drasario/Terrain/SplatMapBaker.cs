/*
 * Records a dispatch of the BakeSplatMap compute kernel that works on the shared terrain bake
 * targets, using the splat map array and the detail material arrays. The constructor looks up the
 * kernel once. BakeSplatMapRuntime then sets the hex tiling keyword, the height blend scalars and
 * the area rectangle. It binds the terrain albedo, normal, MRAO and height targets, the decal
 * height target and the material resources, and dispatches over an rtSideSize by rtSideSize grid.
 */
using Drasario.Graphics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Terrain
{
    public class SplatMapBaker
    {
        private ComputeShader _computeShader;

        /// <summary>
        /// The kernel handle addresses the compute shader for parameters and also binds resources
        /// and dispatches.
        /// </summary>
        private ComputeKernel _bakeKernel;

        public SplatMapBaker(ComputeShader shader, bool forCooking)
        {
            _computeShader = shader;
            _bakeKernel = ComputeKernel.TryCreate(_computeShader, "BakeSplatMap");
        }

        /// <summary>
        /// Returns without recording anything if the detail albedo texture array or the detail
        /// material parameter buffer is missing. Scalars and the area vector are set on the shader
        /// as a whole, while textures and the buffer are bound to this kernel only.
        /// </summary>
        public void BakeSplatMapRuntime(CommandBuffer cmd, TerrainBigFile terrainBigFile, int rtSideSize, Rect areaToRender, uint mip)
        {
            if (terrainBigFile?.DetailMaterialBigFile?.AlbedoTextureArray != null)
            {
                if (terrainBigFile?.DetailMaterialBigFile?.GPUMaterialsParameters != null)
                {
                    cmd.BeginSample("BakeSplatMapRuntime");

                    bool decalHexTiling = false;
                    // Hex tiling comes from the quality setting's DetailHexTiling flag and stays
                    // off when there is no TerrainQuality.
                    TerrainQuality terrainQuality = TrueSingleton<TerrainGlobals>.Instance.TerrainQuality;
                    if (terrainQuality != null)
                    {
                        decalHexTiling = terrainQuality.DetailHexTiling;
                    }
                    cmd.SetKeyword(ref TerrainGlobals.Keywords.DrasarioTerrainHextilingEnabledKeyword, decalHexTiling);

                    cmd.SetComputeIntParam(_bakeKernel.ComputeShader, Uniforms.RtSideSizeProperty, rtSideSize);
                    // Uses the width of the splat texture array, or 1.0 when there is none, so the
                    // value is never zero.
                    cmd.SetComputeFloatParam(_bakeKernel.ComputeShader, Uniforms.SplatSideSizeProperty, terrainBigFile.TerrainLoader.SplatTextureArray != null ? terrainBigFile.TerrainLoader.SplatTextureArray.TextureArray.width : 1.0f);
                    cmd.SetComputeFloatParam(_bakeKernel.ComputeShader, Uniforms.MinMatAdditionalHeightProperty, terrainBigFile.HeightBlendMinMatAdditionalHeight);
                    // Sent as one minus the stored ratio, so a stored 0.25 reaches the shader as
                    // 0.75.
                    cmd.SetComputeFloatParam(_bakeKernel.ComputeShader, Uniforms.RatioToStartDecreaseAdditionalHeightProperty, 1 - terrainBigFile.HeightBlendRatioToStartDecreaseAdditionalHeight);
                    cmd.SetComputeFloatParam(_bakeKernel.ComputeShader, Uniforms.HeightBlendSmoothTransitionZoneThicknessProperty, terrainBigFile.HeightBlendSmoothTransitionZoneThickness);
                    cmd.SetComputeVectorParam(_bakeKernel.ComputeShader, Uniforms.ZoneToRenderProperty, new Vector4(areaToRender.min.x, areaToRender.min.y, areaToRender.width, areaToRender.height));

                    // Each shared target is bound under the same BakingCommon id it is registered
                    // with, so the kernel works on the same temporary targets the decal baker
                    // uses, including the decal height target.
                    _bakeKernel.SetComputeTextureParam(cmd, BakingCommon.Uniforms.TerrainAlbedoRTProperty, BakingCommon.Uniforms.TerrainAlbedoRTProperty);
                    _bakeKernel.SetComputeTextureParam(cmd, BakingCommon.Uniforms.TerrainNormalRTProperty, BakingCommon.Uniforms.TerrainNormalRTProperty);
                    _bakeKernel.SetComputeTextureParam(cmd, BakingCommon.Uniforms.TerrainMRAORTProperty, BakingCommon.Uniforms.TerrainMRAORTProperty);
                    _bakeKernel.SetComputeTextureParam(cmd, BakingCommon.Uniforms.TerrainHeightRTProperty, BakingCommon.Uniforms.TerrainHeightRTProperty);
                    _bakeKernel.SetComputeTextureParam(cmd, BakingCommon.Uniforms.TerrainDecalsHeightRTProperty, BakingCommon.Uniforms.TerrainDecalsHeightRTProperty);
                    _bakeKernel.SetComputeTextureParam(cmd, Uniforms.DetailAlbedoMapsProperty, terrainBigFile.DetailMaterialBigFile.AlbedoTextureArray.TextureArray);
                    _bakeKernel.SetComputeTextureParam(cmd, Uniforms.DetailNormalMapsProperty, terrainBigFile.DetailMaterialBigFile.NormalTextureArray.TextureArray);
                    _bakeKernel.SetComputeTextureParam(cmd, Uniforms.DetailMRAOHMapsProperty, terrainBigFile.DetailMaterialBigFile.MRAOHTextureArray.TextureArray);
                    _bakeKernel.SetComputeTextureParam(cmd, Uniforms.SplatMapsProperty, terrainBigFile.TerrainLoader.SplatTextureArray?.TextureArray);
                    _bakeKernel.SetComputeBufferParam(cmd, Uniforms.MaterialsParametersProperty, terrainBigFile.DetailMaterialBigFile.GPUMaterialsParameters);

                    // The dispatch is sized from rtSideSize in x and y and from 1 in z.
                    _bakeKernel.CeilDispatch(cmd, rtSideSize, rtSideSize, 1);

                    cmd.EndSample("BakeSplatMapRuntime");
                }
            }
        }

        /// <summary>
        /// Shader property ids are resolved once and shared by all bakes.
        /// </summary>
        private static class Uniforms
        {
            public static readonly int MaterialsParametersProperty = Shader.PropertyToID("_MaterialsParameters");
            public static readonly int SplatMapsProperty = Shader.PropertyToID("_SplatMaps");
            public static readonly int SplatSideSizeProperty = Shader.PropertyToID("_SplatSideSize");
            public static readonly int RtSideSizeProperty = Shader.PropertyToID("_RtSideSize");
            public static readonly int ZoneToRenderProperty = Shader.PropertyToID("_ZoneToRender");
            public static readonly int TileLODSizeProperty = Shader.PropertyToID("_TileLODSize");
            public static readonly int MinMatAdditionalHeightProperty = Shader.PropertyToID("_MinMatAdditionalHeight");
            public static readonly int RatioToStartDecreaseAdditionalHeightProperty = Shader.PropertyToID("_RatioToStartDecreaseAdditionalHeight");

            public static readonly int HeightBlendSmoothTransitionZoneThicknessProperty = Shader.PropertyToID("_HeightBlendSmoothTransitionZoneThickness");

            public static readonly int DetailAlbedoMapsProperty = Shader.PropertyToID("_DetailAlbedoMaps");
            public static readonly int DetailNormalMapsProperty = Shader.PropertyToID("_DetailNormalMaps");
            public static readonly int DetailMRAOHMapsProperty = Shader.PropertyToID("_DetailMRAOHMaps");
        }
    }
}
