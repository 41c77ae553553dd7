/*
 * Records terrain draws into a command buffer that arrives as a graphics input, and can also draw
 * the terrain into shadow-caster passes. ExecuteInternal takes its command buffer from the first
 * input and looks up the terrain loader at the world origin. It draws only when that loader is
 * valid and visible to the camera. It pushes shared terrain constants, detail texture arrays and
 * material parameters as globals, then issues two indirect instanced draws of one patch mesh, for
 * near and far patches, from a single argument buffer. When terrain shadows are enabled it
 * registers itself through ShadowUtility, and DrawShadow repeats the same global setup before
 * drawing both patch sets with the ShadowCaster pass.
 */
using Drasario.Graphics;
using Drasario.Graphics.Shadow;
using Unity.Collections;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Terrain
{
    public class TerrainRenderModule : IGraphicsModule, IModuleShadowRenderer
    {
        /// <summary>
        /// Default for _passName, so the main draws use the pass with this name unless the
        /// serialized field is changed.
        /// </summary>
        private static readonly string ForwardBasePassName = "ForwardBase";

        private static readonly string Identifier = "Terrain/Render";
        private static ProfilerMarker _profileMarker = new ProfilerMarker($"TerrainRenderModule.ExecuteInternal");
        
        /// <summary>
        /// Source shaders for far patches and for near patches without and with runtime virtual
        /// texturing; CreateInternal builds one material from each, and an unset shader leaves its
        /// material null.
        /// </summary>
        [SerializeField] private Shader _terrainFarRuntimeShader;
        [SerializeField] private Shader _terrainNearNoRVTRuntimeShader;
        [SerializeField] private Shader _terrainNearRVTRuntimeShader;

        /// <summary>
        /// Looked up by name on both materials in ExecuteInternal; a material without it gives -1
        /// from FindPass and that draw is skipped. DrawShadow ignores this field and uses
        /// ShadowCaster.
        /// </summary>
        [SerializeField] private string _passName = ForwardBasePassName;
        /// <summary>
        /// True assumes a prepass already wrote terrain depth, so the main draws test for equal
        /// depth and write none; false makes them test LessEqual and write depth themselves.
        /// </summary>
        [SerializeField] private bool _hasDepthPrepass = true;

        /// <summary>
        /// Instances owned by this module; both ExecuteInternal and DrawShadow set _ZTest and
        /// _ZWrite on them directly, so each path sets the depth state it needs right before
        /// drawing instead of relying on what the other left.
        /// </summary>
        private Material _terrainFarRuntimeMaterial;
        private Material _terrainNearNoRVTRuntimeMaterial;
        private Material _terrainNearRVTRuntimeMaterial;

        /// <summary>
        /// Property IDs resolved once so per-frame Set calls avoid string lookups; each name must
        /// match the property the terrain shaders read.
        /// </summary>
        public static class Uniforms
        {
            public static readonly int PatchesToDrawProperty =
                Shader.PropertyToID("_PatchesToDraw");

            public static readonly int VertsPerPatchSideProperty =
                Shader.PropertyToID("_VertsPerPatchSide");

            public static readonly int VertsPerPatchProperty =
                Shader.PropertyToID("_VertsPerPatch");

            public static readonly int ZTestProperty =
                Shader.PropertyToID("_ZTest");

            public static readonly int ZWriteProperty =
                Shader.PropertyToID("_ZWrite");

            public static readonly int ElevationMinProperty =
                Shader.PropertyToID("_ElevationMin");

            public static readonly int ElevationMaxProperty =
                Shader.PropertyToID("_ElevationMax");

            public static readonly int ColorGradientLUTProperty =
                Shader.PropertyToID("_ColorGradientLUT");

            public static readonly int SplatSideSizeProperty =
                Shader.PropertyToID("_SplatSideSize");

            public static readonly int DetailAlbedoMapsProperty =
                Shader.PropertyToID("_DetailAlbedoMaps");

            public static readonly int DetailNormalMapsProperty =
                Shader.PropertyToID("_DetailNormalMaps");
            
            public static readonly int DetailMRAOHMapsProperty =
                Shader.PropertyToID("_DetailMRAOHMaps");

            public static readonly int MaterialsParametersProperty =
                Shader.PropertyToID("_MaterialsParameters");

            public static readonly int MinMatAdditionalHeightProperty =
                Shader.PropertyToID("_MinMatAdditionalHeight");

            public static readonly int RatioToStartDecreaseAdditionalHeightProperty =
                Shader.PropertyToID("_RatioToStartDecreaseAdditionalHeight");
            
            public static readonly int HeightBlendSmoothTransitionZoneThicknessProperty =
                Shader.PropertyToID("_HeightBlendSmoothTransitionZoneThickness");
        }

        private TerrainRenderModule()
            : base(1, 0)
        {
        }

        /// <summary>
        /// Declares the one input this module reads, a command buffer; ExecuteInternal reads it as
        /// inputs[0], so this count and order must stay in step with that index.
        /// </summary>
        protected override void GetInputTypesInternal(
            ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions,
            ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        /// <summary>
        /// Adds nothing, since the module only records into the input command buffer and hands back
        /// no graphics data of its own.
        /// </summary>
        protected override void GetOutputTypesInternal(
            ref NativeArray<GraphicsDataType> graphicsDataTypes,
            ref int count)
        {
        }

        /// <summary>
        /// Reports creation only when all three materials exist, so any unset shader makes the
        /// module count as not created even though CreateInternal returned true.
        /// </summary>
        public override bool IsCreated()
        {
            //if no material, the shader is prob disabled, cant create this module
            if (_terrainFarRuntimeMaterial == null || 
                _terrainNearNoRVTRuntimeMaterial == null || 
                _terrainNearRVTRuntimeMaterial == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds a material per assigned shader and leaves the others null; it returns true in
        /// every case and leaves the completeness check to IsCreated.
        /// </summary>
        protected override bool CreateInternal(
            ref CommandBufferDataPool commandBufferDataPool)
        {
            _terrainFarRuntimeMaterial = _terrainFarRuntimeShader != null ? new Material(_terrainFarRuntimeShader) : null;
            _terrainNearNoRVTRuntimeMaterial = _terrainNearNoRVTRuntimeShader != null ? new Material(_terrainNearNoRVTRuntimeShader) : null;
            _terrainNearRVTRuntimeMaterial = _terrainNearRVTRuntimeShader != null ? new Material(_terrainNearRVTRuntimeShader) : null;
            return true;
        }

        protected override void DestroyInternal(
            ref CommandBufferDataPool commandBufferDataPool)
        {
        }

        protected override bool ExecuteInternal(
            ref ScriptableRenderContext context,
            ref GraphicsCullingParams cullingParams,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs,
            ref GraphicsData[] outputs)
        {
            //fetch the terrain to render from the scene
            //for now if null -> ciao bye bye
            CommandBufferData commandBufferData = GetCommandBuffer(in moduleParams, in inputs[0]);
            // A null command buffer ends the call with false before any terrain state is touched.
            CommandBuffer cmdBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);
            
            if (cmdBuffer == null)
                return false;
            
            // Lookup at the world origin, so only the terrain loader covering that point is drawn.
            var terrainLoader = TrueSingleton<TerrainLoaderSingleton>.Instance.GetTerrainLoaderByPosition(Vector3.zero);
            
            // Drawing needs the camera's rendering layer mask to share a bit with the loader's
            // rendering layer and the culling mask to contain the loader's GameObject layer; for
            // layer 8, bit 1 << 8 = 256 must be set. Otherwise nothing is recorded and the method
            // still returns true.
            if (terrainLoader != null &&
                terrainLoader.IsValid() &&
                (moduleParams.srpCamera.RenderingLayerMask & terrainLoader.RenderingLayer) != 0 &&
                (moduleParams.camera.cullingMask & (1 << terrainLoader.gameObject.layer)) != 0)
            {
                TerrainQuality terrainQuality = TrueSingleton<TerrainGlobals>.Instance.TerrainQuality;

                // Registration sits inside the visibility test, so shadows are requested only in
                // frames where the terrain passes the camera checks and the quality settings
                // enable them.
                if (terrainQuality != null && terrainQuality.ShadowsEnabled)
                {
                    ShadowUtility.AddModuleShadowRenderer(this);
                }
                
                cmdBuffer.BeginSample("Terrain render");
                
                // Without quality settings the RVT path is the default.
                bool useRVT = terrainQuality != null ? terrainQuality.UseRVT : true;
                var materialsBigfile = terrainLoader.TerrainBigFile.DetailMaterialBigFile;

                //Ctes pour le terrain
                cmdBuffer.SetGlobalInt(Uniforms.VertsPerPatchSideProperty, terrainLoader.QuadsPerPatchSide + 1);
                // A patch side of N quads has N + 1 vertices; with 16 quads that is 17 per side
                // and 17 * 17 = 289 per patch.
                cmdBuffer.SetGlobalInt(Uniforms.VertsPerPatchProperty, 
                    (terrainLoader.QuadsPerPatchSide + 1) * (terrainLoader.QuadsPerPatchSide + 1));

                //cte pour le splat (DEPRECATED)
                cmdBuffer.SetGlobalFloat(Uniforms.SplatSideSizeProperty, (float)terrainLoader.SplatTextureArray?.TextureArray.width);

                //Cte pour le height blendling
                cmdBuffer.SetGlobalFloat(Uniforms.MinMatAdditionalHeightProperty, terrainLoader.TerrainBigFile.HeightBlendMinMatAdditionalHeight);
                // The shader receives the complement of the stored ratio, so a stored 0.25 arrives
                // as 0.75.
                cmdBuffer.SetGlobalFloat(Uniforms.RatioToStartDecreaseAdditionalHeightProperty, 1 - terrainLoader.TerrainBigFile.HeightBlendRatioToStartDecreaseAdditionalHeight);
                cmdBuffer.SetGlobalFloat(Uniforms.HeightBlendSmoothTransitionZoneThicknessProperty, terrainLoader.TerrainBigFile.HeightBlendSmoothTransitionZoneThickness);
                
                //Textures d'albedo/normal/mraoh
                cmdBuffer.SetGlobalTexture(Uniforms.DetailAlbedoMapsProperty, materialsBigfile?.AlbedoTextureArray?.TextureArray);
                cmdBuffer.SetGlobalTexture(Uniforms.DetailNormalMapsProperty, materialsBigfile?.NormalTextureArray?.TextureArray);
                cmdBuffer.SetGlobalTexture(Uniforms.DetailMRAOHMapsProperty, materialsBigfile?.MRAOHTextureArray?.TextureArray);
                // The null-conditional chains pass null when the detail material file or one of
                // its parts is absent, rather than throwing at this point.
                cmdBuffer.SetGlobalBuffer(Uniforms.MaterialsParametersProperty, materialsBigfile?.GPUMaterialsParameters);

                Material farRuntimeMaterial = _terrainFarRuntimeMaterial;
                // Far always uses one material while near switches between the RVT and non-RVT
                // variants; both must exist or nothing is recorded between the outer profiler
                // samples.
                Material nearRuntimeMaterial = useRVT ? _terrainNearRVTRuntimeMaterial : _terrainNearNoRVTRuntimeMaterial;

                if (farRuntimeMaterial != null && nearRuntimeMaterial != null)
                {
                    AsyncIndirectBuffer indirectDrawArgs = terrainLoader.IndirectDrawArgsFarAndNear;
                    // Prepared once before either draw, because both draws read this same argument
                    // buffer.
                    AsyncIndirectBuffer.PrepareForDraw(in indirectDrawArgs, cmdBuffer);

                    if (_hasDepthPrepass)
                    {
                        // Equal with no depth writes shades only fragments whose depth matches
                        // what the prepass wrote, so hidden terrain fragments are not shaded
                        // twice.
                        farRuntimeMaterial.SetInt(Uniforms.ZTestProperty, (int)CompareFunction.Equal);
                        farRuntimeMaterial.SetInt(Uniforms.ZWriteProperty, 0);

                        nearRuntimeMaterial.SetInt(Uniforms.ZTestProperty, (int)CompareFunction.Equal);
                        nearRuntimeMaterial.SetInt(Uniforms.ZWriteProperty, 0);
                    }
                    else
                    {
                        farRuntimeMaterial.SetInt(Uniforms.ZTestProperty, (int)CompareFunction.LessEqual);
                        farRuntimeMaterial.SetInt(Uniforms.ZWriteProperty, 1);

                        nearRuntimeMaterial.SetInt(Uniforms.ZTestProperty, (int)CompareFunction.LessEqual);
                        nearRuntimeMaterial.SetInt(Uniforms.ZWriteProperty, 1);
                    }

                    // May return null for this camera, which the flag below and the keyword after
                    // it both depend on.
                    TerrainRuntimeVirtualTexture terrainRvt = terrainLoader.GetViewRVT(moduleParams.camera, useRVT);
                    bool hasTerrainRVT = terrainRvt != null;

                    if (hasTerrainRVT && useRVT)
                    {
                        // Binds the RVT's page-needed flags as random write target 4 for the near
                        // draw only, so the near shader can mark pages this view needs; it is
                        // cleared before the far draw.
                        cmdBuffer.SetRandomWriteTarget(4, terrainRvt.RvtVirtualPageNeededFlagsData);
                    }
                    
                    //Draw near
                    cmdBuffer.BeginSample("Draw near");

                    bool hexTilingEnabled = false;

                    if (terrainQuality != null)
                    {
                        hexTilingEnabled = terrainQuality.DetailHexTiling;
                    }

                    cmdBuffer.SetKeyword(ref TerrainGlobals.Keywords.DrasarioTerrainHextilingEnabledKeyword, hexTilingEnabled);
                    // Turns the force-far-baking keyword on only when RVT is wanted but this view
                    // has no RVT.
                    cmdBuffer.SetKeyword(ref TerrainGlobals.Keywords.DrasarioTerrainForceUseFarBakingKeyword, useRVT && !hasTerrainRVT);
                    // _PatchesToDraw is a single global slot shared by both draws, so it holds the
                    // near list here and is rebound to the far list before the far draw.
                    cmdBuffer.SetGlobalBuffer(Uniforms.PatchesToDrawProperty, terrainLoader.PatchesToDrawNear);

                    int passNear = nearRuntimeMaterial.FindPass(_passName);

                    // The draw is skipped when the pass is missing or no terrain nodes are loaded.
                    if (passNear != -1 && terrainLoader.NbNodesLoaded > 0)
                    {
                        indirectDrawArgs = terrainLoader.IndirectDrawArgsFarAndNear;
                        // Unity indirect arguments are five uints, 20 bytes, per draw, so offset
                        // 20 selects the second set in the shared buffer for near patches while
                        // the far draw reads offset 0.
                        cmdBuffer.DrawMeshInstancedIndirect(terrainLoader.PatchMesh, 0, nearRuntimeMaterial, passNear, 
                                                            AsyncIndirectBuffer.GetConsumerBuffer(in indirectDrawArgs), 
                                                            20);
                    }

                    cmdBuffer.EndSample("Draw near");
                    
                    if (hasTerrainRVT && useRVT)
                    {
                        // Unbinds the flag buffer so the far draw and any later draws in this
                        // command buffer do not write to it.
                        cmdBuffer.ClearRandomWriteTargets();
                    }
                    
                    //Draw far
                    cmdBuffer.BeginSample("Draw far");
                    cmdBuffer.SetGlobalBuffer(Uniforms.PatchesToDrawProperty, terrainLoader.PatchesToDrawFar);

                    int passFar = farRuntimeMaterial.FindPass(_passName);

                    if (passFar != -1 && terrainLoader.NbNodesLoaded > 0)
                    {
                        indirectDrawArgs = terrainLoader.IndirectDrawArgsFarAndNear;
                        // No offset is passed, so the far draw uses the first argument set at byte
                        // 0.
                        cmdBuffer.DrawMeshInstancedIndirect(terrainLoader.PatchMesh, 0, farRuntimeMaterial, passFar, AsyncIndirectBuffer.GetConsumerBuffer(in indirectDrawArgs));
                    }
                    
                    cmdBuffer.EndSample("Draw far");
                }

                // Closes the sample opened before the material check, so begin and end stay paired
                // even when the materials are missing.
                cmdBuffer.EndSample("Terrain render");
            }
            
            // True whether or not terrain was drawn; only a missing command buffer yields false.
            return true;
        }

        public void DrawShadow(CommandBuffer cmdBuffer, ShadowRenderParameters parameters)
        {
            // Terrain is left out of shadow passes that want only dynamic objects.
            if (parameters.objectFilter == ShadowObjectsFilter.DynamicOnly)
                return;
            
            //fetch the terrain to render from the scene
            //for now if null -> ciao bye bye
            var terrainLoader = TrueSingleton<TerrainLoaderSingleton>.Instance.GetTerrainLoaderByPosition(Vector3.zero);
            
            // Unlike the main path, only the culling mask is checked here; the rendering layer
            // mask is not.
            if (terrainLoader != null &&
                terrainLoader.IsValid() &&
                (parameters.camera.cullingMask & (1 << terrainLoader.gameObject.layer)) != 0)
            {
                cmdBuffer.BeginSample("Terrain render");
                
                //Ctes pour le terrain
                cmdBuffer.SetGlobalInt(Uniforms.VertsPerPatchSideProperty, terrainLoader.QuadsPerPatchSide + 1);
                cmdBuffer.SetGlobalInt(Uniforms.VertsPerPatchProperty, 
                    (terrainLoader.QuadsPerPatchSide + 1) * (terrainLoader.QuadsPerPatchSide + 1));

                //cte pour le splat (DEPRECATED)
                cmdBuffer.SetGlobalFloat(Uniforms.SplatSideSizeProperty, (float)terrainLoader.SplatTextureArray?.TextureArray.width);

                // Same constants and detail resources as the main path, since the ShadowCaster
                // passes of these materials read the same globals.
                var materialsBigfile = terrainLoader.TerrainBigFile.DetailMaterialBigFile;

                cmdBuffer.SetGlobalFloat(Uniforms.MinMatAdditionalHeightProperty, terrainLoader.TerrainBigFile.HeightBlendMinMatAdditionalHeight);
                cmdBuffer.SetGlobalFloat(Uniforms.RatioToStartDecreaseAdditionalHeightProperty, 1 - terrainLoader.TerrainBigFile.HeightBlendRatioToStartDecreaseAdditionalHeight);
                cmdBuffer.SetGlobalFloat(Uniforms.HeightBlendSmoothTransitionZoneThicknessProperty, terrainLoader.TerrainBigFile.HeightBlendSmoothTransitionZoneThickness);
                
                //Textures d'albedo/normal/mraoh
                cmdBuffer.SetGlobalTexture(Uniforms.DetailAlbedoMapsProperty, materialsBigfile?.AlbedoTextureArray?.TextureArray);
                cmdBuffer.SetGlobalTexture(Uniforms.DetailNormalMapsProperty, materialsBigfile?.NormalTextureArray?.TextureArray);
                cmdBuffer.SetGlobalTexture(Uniforms.DetailMRAOHMapsProperty, materialsBigfile?.MRAOHTextureArray?.TextureArray);
                cmdBuffer.SetGlobalBuffer(Uniforms.MaterialsParametersProperty, materialsBigfile?.GPUMaterialsParameters);

                // Here far is drawn before near, the reverse of the main path, and each draw binds
                // _PatchesToDraw itself just before drawing.
                Material farRuntimeMaterial = _terrainFarRuntimeMaterial;
                AsyncIndirectBuffer indirectDrawArgs;
                
                if (farRuntimeMaterial != null)
                {
                    indirectDrawArgs = terrainLoader.IndirectDrawArgsFarAndNear;
                    AsyncIndirectBuffer.PrepareForDraw(in indirectDrawArgs, cmdBuffer);
                    // Shadow maps need depth written, so the far material is set to LessEqual with
                    // writes whatever _hasDepthPrepass says, overwriting state the main path may
                    // have left.
                    farRuntimeMaterial.SetInt(Uniforms.ZTestProperty, (int)CompareFunction.LessEqual);
                    farRuntimeMaterial.SetInt(Uniforms.ZWriteProperty, 1);
                    // Uses the fixed ShadowCaster pass name rather than _passName.
                    int passFar = farRuntimeMaterial.FindPass("ShadowCaster");

                    if (passFar != -1 && terrainLoader.NbNodesLoaded > 0)
                    {
                        cmdBuffer.SetGlobalBuffer(Uniforms.PatchesToDrawProperty, terrainLoader.PatchesToDrawFar);
                        indirectDrawArgs = terrainLoader.IndirectDrawArgsFarAndNear;
                        // Offset 0 again, the far argument set.
                        cmdBuffer.DrawMeshInstancedIndirect(terrainLoader.PatchMesh, 0, farRuntimeMaterial, passFar, AsyncIndirectBuffer.GetConsumerBuffer(in indirectDrawArgs));
                    }
                }
                
                //Draw near
                Material nearRuntimeMaterial = (TrueSingleton<TerrainGlobals>.Instance.TerrainQuality != null ?
                                               TrueSingleton<TerrainGlobals>.Instance.TerrainQuality.UseRVT : true) ?
                    _terrainNearRVTRuntimeMaterial : _terrainNearNoRVTRuntimeMaterial;

                // The near variant is chosen as in the main path, defaulting to RVT when quality
                // settings are absent; no RVT flags buffer or keywords are set for shadows.
                if (nearRuntimeMaterial != null)
                {
                    // Same LessEqual with depth writes as the far material above, so the near
                    // patches also write into the shadow map.
                    nearRuntimeMaterial.SetInt(Uniforms.ZTestProperty, (int)CompareFunction.LessEqual);
                        nearRuntimeMaterial.SetInt(Uniforms.ZWriteProperty, 1);
                    
                    int passNear = nearRuntimeMaterial.FindPass("ShadowCaster");

                    // As in the main path, the near draw needs both the ShadowCaster pass and at
                    // least one loaded node.
                    if (passNear != -1 && terrainLoader.NbNodesLoaded > 0)
                    {
                        cmdBuffer.SetGlobalBuffer(Uniforms.PatchesToDrawProperty, terrainLoader.PatchesToDrawNear);
                        indirectDrawArgs = terrainLoader.IndirectDrawArgsFarAndNear;
                        // Offset 20 skips the far argument set of five uints, as in the main near
                        // draw.
                        cmdBuffer.DrawMeshInstancedIndirect(terrainLoader.PatchMesh, 0, nearRuntimeMaterial, passNear, 
                                                            AsyncIndirectBuffer.GetConsumerBuffer(in indirectDrawArgs), 
                                                            20);
                    }
                }

                // Closes the shadow sample on every path through this block, including when both
                // materials are null.
                cmdBuffer.EndSample("Terrain render");
            }
        }
    }
}
