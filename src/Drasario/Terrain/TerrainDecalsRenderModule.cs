/*
 * Records terrain decal draws into the command buffer it receives as input, only when the terrain
 * quality setting exists and does not use RVT. For every LOD0 tile loaded by the terrain loader
 * found at the origin, it draws mesh and quad decals per material index in ascending order, then
 * spline decals. _renderOpaque picks the opaque or transparent material set and which decals each
 * pass draws: the opaque pass draws only mesh decals of material 0, while the transparent pass
 * draws the other mesh materials, the quads and the transparent splines. Shared textures and
 * parameter buffers are bound as global shader properties before the draws that read them.
 */
using Drasario.Graphics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using Drasario.Common;
using static UnityEngine.Rendering.RendererList;
using System.Linq;

namespace Drasario.Terrain
{
    public class TerrainDecalsRenderModule : IGraphicsModule
    {
        #region Runtime
        private static readonly string Identifier = "Terrain/RenderDecals";
        private static ProfilerMarker _profileMarker = new ProfilerMarker("TerrainDecalsRenderModule.ExecuteInternal");

        /// <summary>
        /// Chooses the material set and the decal subset; run the module once with true and once
        /// with false to draw all decals.
        /// </summary>
        [SerializeField]
        private bool _renderOpaque = true;
        /// <summary>
        /// Looked up on each material with FindPass; when a material lacks this pass, -1 turns off
        /// that kind of draw.
        /// </summary>
        [SerializeField]
        private string _passName = "ForwardBase";

        public static class Uniforms
        {
            public static readonly int MaterialsParametersProperty = Shader.PropertyToID("_MaterialsParameters");

            public static readonly int DecalAlbedoMapsProperty = Shader.PropertyToID("_DecalAlbedoMaps");
            public static readonly int DecalNormalMapsProperty = Shader.PropertyToID("_DecalNormalMaps");
            public static readonly int DecalMRAOHMapsProperty = Shader.PropertyToID("_DecalMRAOHMaps");
            public static readonly int TileLOD0IndexProperty = Shader.PropertyToID("_TileLOD0Index");
            public static readonly int MaterialIndexProperty = Shader.PropertyToID("_MaterialIndex");
            public static readonly int UvTypeProperty = Shader.PropertyToID("_UvType");


            public static readonly int QuadsDataProperty = Shader.PropertyToID("_QuadsData");
            public static readonly int SplinesDataProperty = Shader.PropertyToID("_SplinesData");

            public static readonly int InstanceOffsetProperty = Shader.PropertyToID("_InstanceOffset");

            public static readonly int BaseColorRTProperty = Shader.PropertyToID("_BaseColorRT");
            public static readonly int NormalRTProperty = Shader.PropertyToID("_NormalRT");
            public static readonly int MaterialRTProperty = Shader.PropertyToID("_MaterialRT");
        }


        /// <summary>
        /// Declares one input and no outputs, matching GetInputTypesInternal and
        /// GetOutputTypesInternal.
        /// </summary>
        private TerrainDecalsRenderModule()
            : base(inputCount: 1, outputCount: 0)
        {
        }

        #endregion

        #region IGraphicsModule methods

        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            // The only input is the command buffer that all draws are recorded into.
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }
        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
        }
        public override bool IsCreated()
        {
            return true;
        }
        /// <summary>
        /// Nothing is allocated, so creation always succeeds and IsCreated always reports true.
        /// </summary>
        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            return true;
        }
        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
        }
        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // A missing command buffer is the only case in which the module reports failure.
            CommandBufferData commandBufferData = GetCommandBuffer(in moduleParams, in inputs[0]);
            CommandBuffer cmdBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);
            if(cmdBuffer == null)
            {
                return false;
            }
            
            // Defaults to skipping: without a quality setting, nothing is drawn.
            bool isQuad = true;
            var terrainQuality = TrueSingleton<TerrainGlobals>.Instance.TerrainQuality;
            if(terrainQuality != null)
            {
                isQuad = terrainQuality.UseRVT;
            }

            if (isQuad)
                return true;


            // Only the terrain loader covering the world origin is used.
            TerrainLoader terrainLoader = TrueSingleton<TerrainLoaderSingleton>.Instance.GetTerrainLoaderByPosition(Vector3.zero);

            UnsafeHashSet<int> loadedNodes;
            loadedNodes = new UnsafeHashSet<int>();

            if (terrainLoader)
            {
                loadedNodes = terrainLoader.Lod0LoadedNodes;
            }
            // No loader or no loaded LOD0 tiles ends the pass early, still reporting success.
            if (loadedNodes.IsEmpty)
            {
                return true;
            }

            if (terrainLoader && terrainLoader.IsValid())
            {
                var terrainBigFile = terrainLoader.TerrainBigFile;

                // Both the decal material file and its materials list must exist before anything
                // is drawn.
                if (terrainBigFile.DecalMaterialBigFile != null)
                {
                    if (terrainBigFile.DecalMaterialBigFile.Materials != null)
                    {
                        cmdBuffer.BeginSample("Terrain mesh and quad decal render");

                        Material meshRenderMaterial;
                        Material quadRenderMaterial;
                        if (_renderOpaque)
                        {
                            meshRenderMaterial = terrainBigFile.DirectDrawMeshDecalsOpaqueMaterial;
                            quadRenderMaterial = terrainBigFile.DirectDrawQuadDecalsOpaqueMaterial;
                        }
                        else
                        {
                            meshRenderMaterial = terrainBigFile.DirectDrawMeshDecalsTransparentMaterial;
                            quadRenderMaterial = terrainBigFile.DirectDrawQuadDecalsTransparentMaterial;
                        }

                        // A -1 here disables mesh or quad drawing for every tile below.
                        int meshPassIndex = meshRenderMaterial.FindPass(_passName);
                        int quadPassIndex = quadRenderMaterial.FindPass(_passName);

                        // Material.SetInt changes the material itself at once rather than through
                        // the command buffer; decals test depth with LessEqual and set ZWrite to
                        // 0.
                        meshRenderMaterial.SetInt(TerrainRenderModule.Uniforms.ZTestProperty, (int)CompareFunction.LessEqual);
                        meshRenderMaterial.SetInt(TerrainRenderModule.Uniforms.ZWriteProperty, 0);

                        quadRenderMaterial.SetInt(TerrainRenderModule.Uniforms.ZTestProperty, (int)CompareFunction.LessEqual);
                        quadRenderMaterial.SetInt(TerrainRenderModule.Uniforms.ZWriteProperty, 0);

                        // Missing texture arrays bind null through the ?. chains.
                        cmdBuffer.SetGlobalBuffer(Uniforms.MaterialsParametersProperty, terrainBigFile.DecalMaterialBigFile.GPUMaterialsParameters);
                        cmdBuffer.SetGlobalTexture(Uniforms.DecalAlbedoMapsProperty, terrainBigFile.DecalMaterialBigFile.AlbedoTextureArray?.TextureArray);
                        cmdBuffer.SetGlobalTexture(Uniforms.DecalNormalMapsProperty, terrainBigFile.DecalMaterialBigFile.NormalTextureArray?.TextureArray);
                        cmdBuffer.SetGlobalTexture(Uniforms.DecalMRAOHMapsProperty, terrainBigFile.DecalMaterialBigFile.MRAOHTextureArray?.TextureArray);

                        foreach (int tileLOD0Index in loadedNodes)
                        {
                            // NodesLinearDirectAccess is indexed directly by the LOD0 tile index
                            // from the loaded set.
                            TerrainMeshDecalsBigFileData decalMeshesData = terrainBigFile.NodesLinearDirectAccess[tileLOD0Index].MeshDecalsData;
                            TerrainQuadDecalsBigFileData decalsQuadData = terrainBigFile.NodesLinearDirectAccess[tileLOD0Index].QuadDecalsData;
                            bool meshPass = (meshPassIndex != -1) && (decalMeshesData != null ? (decalMeshesData.MeshDecals != null ? decalMeshesData.MeshDecals.Count > 0 : false) : false);
                            // Quad decals are drawn only by the transparent pass.
                            bool quadPass = (quadPassIndex != -1) && (decalsQuadData != null ? (decalsQuadData.QuadDecals != null ? decalsQuadData.QuadDecals.Count > 0 && !_renderOpaque : false) : false);
                            // The highest material key bounds the loop below; with mesh keys {0,
                            // 3}, meshPass turns false from index 4 on.
                            int maxMeshPassIndex = meshPass ? decalMeshesData.MeshDecals.Keys.Max() : -1;
                            int maxQuadPassIndex = quadPass ? decalsQuadData.QuadDecals.Keys.Max() : -1;
                            if (meshPass || quadPass)
                            {
                                cmdBuffer.SetGlobalInt(Uniforms.TileLOD0IndexProperty, tileLOD0Index);
                                // Covers every byte value 0..255, so the (byte) casts below never
                                // wrap.
                                for (uint materialIndex = 0; materialIndex <= byte.MaxValue; ++materialIndex)
                                {
                                    // Once a flag turns false it stays false for the rest of this
                                    // tile.
                                    meshPass = meshPass && !(materialIndex > maxMeshPassIndex);
                                    quadPass = quadPass && !(materialIndex > maxQuadPassIndex);

                                    // The transparent pass skips mesh decals of material 0,
                                    // which the opaque pass already drew; its quad decals still
                                    // draw below.
                                    if (meshPass && decalMeshesData.MeshDecals.ContainsKey((byte)materialIndex) && !(materialIndex == 0 && !_renderOpaque))
                                    {
                                        // Render transparent first (without mask and normal) and then mask and normal (the others pass will be discarded)
                                        if(materialIndex > 0 && _renderOpaque)
                                        {
                                            // Ends the material loop for this tile, so the opaque
                                            // pass never reaches mesh materials above 0.
                                            break;
                                        }

                                        var cur = decalMeshesData.MeshDecals[(byte)materialIndex];
                                        for (int curMeshIndex = 0; curMeshIndex < cur.Count; ++curMeshIndex)
                                        {
                                            // Bit 0 of the bitfield turns on vertex colour; the
                                            // keyword is set through the command buffer for each mesh.
                                            bool useVertexColor = (cur[curMeshIndex].bitfield & 0x01) != 0;
                                            // The keyword is set on the command buffer per mesh,
                                            // so each draw sees its own vertex colour setting.
                                            LocalKeyword vertexColorKeyword = new LocalKeyword(meshRenderMaterial.shader, "DRASARIO_TERRAIN_USE_VERTEX_COLOR");
                                            cmdBuffer.SetKeyword(meshRenderMaterial, vertexColorKeyword, useVertexColor);

                                            cmdBuffer.SetGlobalInt(Uniforms.MaterialIndexProperty, (int)cur[curMeshIndex].materialIndex);
                                            // Only the first entry of uvChannelType is passed to
                                            // the shader.
                                            cmdBuffer.SetGlobalInt(Uniforms.UvTypeProperty, (int)cur[curMeshIndex].uvChannelType[0]);
                                            // One instance of submesh 0 per decal mesh.
                                            cmdBuffer.DrawMeshInstancedProcedural(cur[curMeshIndex].mesh, 0, meshRenderMaterial, meshPassIndex, 1);
                                        }
                                    }

                                    if (quadPass && decalsQuadData.QuadDecals.ContainsKey((byte)materialIndex))
                                    {
                                        TerrainQuadDecalsBigFileData.QuadDecalsToRender toRender = decalsQuadData.QuadDecals[(byte)materialIndex];
                                        cmdBuffer.SetGlobalBuffer(Uniforms.QuadsDataProperty, toRender.QuadDecalsGPUBuffer);
                                        // Quad instances of a material always start at 0 within
                                        // their own GPU buffer.
                                        int instanceOffset = 0;
                                        int instanceCount = toRender.QuadsCount;
                                        if (instanceCount > 0)
                                        {
                                            cmdBuffer.SetGlobalInt(Uniforms.InstanceOffsetProperty, instanceOffset);
                                            cmdBuffer.DrawMeshInstancedProcedural(decalsQuadData.QuadMeshOverTesselated, 0, quadRenderMaterial, quadPassIndex, instanceCount);
                                        }
                                    }

                                    // Stops once both kinds are past their highest key; for
                                    // example mesh max 3 and quad max 5 stop the loop at index 6.
                                    if (! meshPass && ! quadPass)
                                    {
                                        break;
                                    }
                                }
                            }
                        }

                        cmdBuffer.EndSample("Terrain mesh and quad decal render");



                        // Terrain Spline render ====================================================

                        cmdBuffer.BeginSample("Terrain spline decal render");

                        // Spline drawing has no RVT or per-material split; it only picks the
                        // opaque or transparent material.
                        Material splinesMaterial;
                        if (_renderOpaque)
                        {
                            splinesMaterial = terrainBigFile.DirectDrawSplineDecalsOpaqueMaterial;
                        }
                        else
                        {
                            splinesMaterial = terrainBigFile.DirectDrawSplineDecalsTransparentMaterial;
                        }

                        // Same depth state as the mesh and quad decals.
                        splinesMaterial.SetInt(TerrainRenderModule.Uniforms.ZTestProperty, (int)CompareFunction.LessEqual);
                        splinesMaterial.SetInt(TerrainRenderModule.Uniforms.ZWriteProperty, 0);

                        // The same globals are bound again right before the spline draws that read
                        // them.
                        cmdBuffer.SetGlobalBuffer(Uniforms.MaterialsParametersProperty, terrainBigFile.DecalMaterialBigFile.GPUMaterialsParameters);
                        cmdBuffer.SetGlobalTexture(Uniforms.DecalAlbedoMapsProperty, terrainBigFile.DecalMaterialBigFile.AlbedoTextureArray?.TextureArray);
                        cmdBuffer.SetGlobalTexture(Uniforms.DecalNormalMapsProperty, terrainBigFile.DecalMaterialBigFile.NormalTextureArray?.TextureArray);
                        cmdBuffer.SetGlobalTexture(Uniforms.DecalMRAOHMapsProperty, terrainBigFile.DecalMaterialBigFile.MRAOHTextureArray?.TextureArray);
                        
                        foreach (int tileLOD0Index in loadedNodes)
                        {
                            TerrainSplineDecalsBigFileData decalsSplinesData = terrainBigFile.NodesLinearDirectAccess[tileLOD0Index].SplineDecalsData;
                            if (decalsSplinesData != null && decalsSplinesData.HasSplines())
                            {
                                cmdBuffer.SetGlobalBuffer(Uniforms.SplinesDataProperty, decalsSplinesData.SplinesGPUBuffer);
                                // Looked up per tile; -1 skips spline drawing for that tile.
                                int passIndex = splinesMaterial.FindPass(_passName);
                                if (passIndex != -1)
                                {
                                    // The transparent pass starts reading after the opaque
                                    // splines; with 10 opaque and 4 transparent it draws 4
                                    // instances from offset 10.
                                    int splineInstanceOffset = _renderOpaque ? 0 : decalsSplinesData.OpaqueSplinesCount;
                                    int splinesCount = _renderOpaque ? decalsSplinesData.OpaqueSplinesCount : decalsSplinesData.TransparentSplinesCount;
                                    if (splinesCount > 0)
                                    {
                                        cmdBuffer.SetGlobalInt(Uniforms.InstanceOffsetProperty, splineInstanceOffset);
                                        // One grid mesh instance per spline in the selected range.
                                        cmdBuffer.DrawMeshInstancedProcedural(decalsSplinesData.GridMesh, 0, splinesMaterial, passIndex, splinesCount);
                                    }
                                }
                            }
                        }

                        cmdBuffer.EndSample("Terrain spline decal render");
                    }
                }
            }


            // Reports success whether or not anything was drawn.
            return true;
        }
        #endregion
    }
}
