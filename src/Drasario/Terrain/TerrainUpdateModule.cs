/*
 * Records the GPU work that picks, culls and optionally subdivides terrain for a camera, and
 * repeats the culling for shadow views. ExecuteInternal binds the terrain constants and fills the
 * shared frustum plane arrays from the camera. When streaming is on, it rebuilds a quadtree node
 * list one level at a time and writes it into a LOD map, then calls TerrainCulling. TerrainCulling
 * runs tile culling, then patch culling into far and near draw lists, then optional displacement
 * subdivision and stitching; each stage is sized on the GPU through indirect args that the init
 * kernel before it writes. DrawShadow refills the same plane arrays from a light's matrices and
 * reuses TerrainCulling without HiZ. All buffers and textures belong to the terrain loader, while
 * this class owns only the kernels and the keyword.
 */
using System;
using Drasario.Graphics;
using Drasario.Graphics.Shadow;
using Unity.Collections;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;

namespace Drasario.Terrain
{
    /// <summary>
    /// Culling and Level of Detail pack
    /// </summary>
    public class TerrainUpdateModule : IGraphicsModule, IModuleShadowRenderer
    {
        /// <summary>
        /// Shader property IDs resolved once through Shader.PropertyToID, so every bind below
        /// passes an int rather than hashing a string each frame. The same IDs are shared by all
        /// four compute shaders.
        /// </summary>
        public static class Uniforms
        {
            /// <summary>
            /// The quadtree level that the current init or propagate pass handles. It counts down
            /// from the coarsest level to 0.
            /// </summary>
            public static readonly int CurLODProperty = Shader.PropertyToID("_CurLOD");
            public static readonly int TileLODSizeProperty = Shader.PropertyToID("_TileLODSize");
            public static readonly int TerrainLODWidthInTilesProperty = Shader.PropertyToID("_TerrainLODWidthInTiles");
            public static readonly int TerrainLODHeightInTilesProperty = Shader.PropertyToID("_TerrainLODHeightInTiles");
            /// <summary>
            /// Side length, in nodes, of the square node grid at the current level. It is
            /// recomputed for each level as QuadTreeLOD0SideSize shifted right by the level and
            /// clamped to 1.
            /// </summary>
            public static readonly int TerrainLODSquaredPowOf2SideInTiles = Shader.PropertyToID("_TerrainLODSquaredPowOf2SideInTiles");
            /// <summary>
            /// Distance threshold taken from the quality array at index level - 1. It is 0 at level
            /// 0 and for any level beyond the array.
            /// </summary>
            public static readonly int UpperLODDistThresholdProperty = Shader.PropertyToID("_UpperLODDistThreshold");
            
            /// <summary>
            /// The A pair is the input of a propagate pass and the B pair is its output. The locals
            /// bound to these slots are swapped before every pass.
            /// </summary>
            public static readonly int TempBuffDataAProperty = Shader.PropertyToID("_TempBuffDataA");
            public static readonly int TempBuffCountAProperty = Shader.PropertyToID("_TempBuffCountA");
            
            public static readonly int TempBuffDataBProperty = Shader.PropertyToID("_TempBuffDataB");
            public static readonly int TempBuffCountBProperty = Shader.PropertyToID("_TempBuffCountB");
            
            /// <summary>
            /// Node list built by the propagate passes. The LOD map build and tile culling both
            /// read it.
            /// </summary>
            public static readonly int BuildNodeListResultDataProperty = Shader.PropertyToID("_BuildNodeListResultData");
            public static readonly int BuildNodeListResultCountProperty = Shader.PropertyToID("_BuildNodeListResultCount");
            
            /// <summary>
            /// Rendering-layer bits handed to the node list propagate kernel, computed per camera
            /// type in ExecuteInternal.
            /// </summary>
            public static readonly int CameraRenderingLayerMaskProperty = Shader.PropertyToID("_CameraRenderingLayerMask");
            public static readonly int LODMapProperty = Shader.PropertyToID("_LODMap");
            
            /// <summary>
            /// Per-tile corner data from the loader, bound to both LOD map kernels.
            /// </summary>
            public static readonly int NodeListTileCornersProperty = Shader.PropertyToID("_NodeListTileCorners");
            /// <summary>
            /// Tiles that survive tile culling. Patch culling reads them and expands each one into
            /// patches.
            /// </summary>
            public static readonly int TilesCullingResultDataProperty = Shader.PropertyToID("_TilesCullingResultData");
            public static readonly int TilesCullingResultCountProperty = Shader.PropertyToID("_TilesCullingResultCount");
            
            /// <summary>
            /// Output draw lists for far and near patches. Their buffer counts are also passed as
            /// capacities.
            /// </summary>
            public static readonly int PatchesToDrawFarProperty = Shader.PropertyToID("_PatchesToDrawFar");
            public static readonly int PatchesToDrawNearProperty = Shader.PropertyToID("_PatchesToDrawNear");
            
            /// <summary>
            /// Bound through AsyncIndirectBuffer.GetProducerBuffer in every stage that writes draw
            /// arguments.
            /// </summary>
            public static readonly int IndirectDrawArgsFarAndNearProperty = Shader.PropertyToID("_IndirectDrawArgsFarAndNear");
            /// <summary>
            /// The one indirect compute args buffer for all stages. Each init kernel writes it and
            /// the following DispatchIndirect reads it at offset 0, so an init kernel and its
            /// consumer must stay adjacent.
            /// </summary>
            public static readonly int IndirectComputeArgsProperty = Shader.PropertyToID("_IndirectComputeArgs");

            /// <summary>
            /// Plane equations and their absolute normals, filled from the shared arrays just
            /// before the shaders need them.
            /// </summary>
            public static readonly int FrustumPlanesProperty = Shader.PropertyToID("_FrustumPlanes");
            public static readonly int AbsFrustumPlanesProperty = Shader.PropertyToID("_AbsFrustumPlanes");
            public static readonly int PatchesPerTileProperty = Shader.PropertyToID("_PatchesPerTile");
            public static readonly int PatchesPerTileSideProperty = Shader.PropertyToID("_PatchesPerTileSide");
            /// <summary>
            /// Capacities of the far and near draw lists, set from the loader's buffer counts.
            /// </summary>
            public static readonly int MaxResultPatchCountFarProperty = Shader.PropertyToID("_MaxResultPatchCountFar");
            public static readonly int MaxResultPatchCountNearProperty = Shader.PropertyToID("_MaxResultPatchCountNear");
            /// <summary>
            /// Passed as the configured subdivision depth; the loop's current level is not sent.
            /// </summary>
            public static readonly int MaxSubdivisionLevelProperty = Shader.PropertyToID("_MaxSubdivisionLevel");
            
            /// <summary>
            /// HiZ texture and its size vector. They are bound only when occlusion culling is
            /// active.
            /// </summary>
            public static readonly int HiZOcclusionTextureProperty = Shader.PropertyToID("_HiZOcclusionTexture");
            public static readonly int HiZOcclusionTextureSizeProperty = Shader.PropertyToID("_HiZOcclusionTextureSize");
            
            /// <summary>
            /// Patches queued for stitching during subdivision, with a count that the displacement
            /// init kernel clears.
            /// </summary>
            public static readonly int PatchesToStitchProperty = Shader.PropertyToID("_PatchesToStitch");
            public static readonly int PatchesToStitchCountProperty = Shader.PropertyToID("_PatchesToStitchCount");
        }
        
        private static readonly string Identifier = "Terrain/Update";
        private static ProfilerMarker _profileMarker = new ProfilerMarker("TerrainUpdateModule.ExecuteInternal");

        /// <summary>
        /// The four compute shaders assigned in serialized data. UpdateInternals builds every
        /// kernel from one of these.
        /// </summary>
        [SerializeField]
        private ComputeShader _buildNodeListShader;
        
        [SerializeField]
        private ComputeShader _buildLODMapShader;

        [SerializeField]
        private ComputeShader _cullShader;

        [SerializeField]
        private ComputeShader _displacementShader;

        /// <summary>
        /// Master displacement switch. It is ANDed with the per-camera quality flag and never
        /// overrides it to true.
        /// </summary>
        [SerializeField]
        private bool _doDisplacement = true;
        
        /// <summary>
        /// When set, ExecuteInternal skips the node list and LOD map rebuild and culls against what
        /// the loader already holds.
        /// </summary>
        [SerializeField]
        private bool _onlyCulling;

        /// <summary>
        /// Occlusion culling also needs a valid HiZ input, so this flag alone does not enable it.
        /// </summary>
        [SerializeField]
        private bool _useOcclusionCulling;

        // Compute kernels
        private ComputeKernel _buildNodeListInitKernel;
        /// <summary>
        /// Propagate-init writes the indirect args for one level from the current count, and
        /// propagate then refines that level's nodes.
        /// </summary>
        private ComputeKernel _buildNodeListPropagateInitKernel;
        private ComputeKernel _buildNodeListPropagateKernel;

        /// <summary>
        /// The init kernel runs once per quadtree node, and the main kernel runs once per LOD map
        /// texel.
        /// </summary>
        private ComputeKernel _buildLODMapInitKernel;
        private ComputeKernel _buildLODMapKernel;

        /// <summary>
        /// The init kernel prepares counts and indirect args, and the main kernel culls each node
        /// of the node list.
        /// </summary>
        private ComputeKernel _tileCullInitKernel;
        private ComputeKernel _tileCullKernel;

        /// <summary>
        /// The init kernel also sets up the draw args and the B count that seeds subdivision.
        /// </summary>
        private ComputeKernel _patchCullInitKernel;
        private ComputeKernel _patchCullKernel;
        
        /// <summary>
        /// The init kernel clears the stitch count, and the propagate pair runs once per
        /// subdivision level.
        /// </summary>
        private ComputeKernel _buildDisplacementSubPatchesInitKernel;
        private ComputeKernel _buildDisplacementSubPatchesPropagateInitKernel;
        private ComputeKernel _buildDisplacementSubPatchesPropagateKernel;

        /// <summary>
        /// The init kernel sizes the stitch dispatch from the final stitch count, and the run
        /// kernel stitches each queued patch.
        /// </summary>
        private ComputeKernel _stitchDisplacementSubPatchesInitKernel;
        private ComputeKernel _stitchDisplacementSubPatchesRunKernel;
        
        /// <summary>
        /// Built from _cullShader in UpdateInternals, and set on the tile and patch cull shaders
        /// before each dispatch.
        /// </summary>
        private LocalKeyword _terrainUseOcclusionCulling;

        /// <summary>
        /// Six planes for a frustum, used to size the three plane arrays and their loops.
        /// </summary>
        private const uint FRUSTUM_PLANES_COUNT = 6;

        /// <summary>
        /// Plane storage shared by ExecuteInternal and DrawShadow and reused across calls to avoid
        /// allocation. TerrainCulling binds whatever was written last, so the arrays must be filled
        /// just before each call to it.
        /// </summary>
        private readonly Plane[] _frustumPlanes = new Plane[FRUSTUM_PLANES_COUNT];
        private readonly Vector4[] _frustumPlanesVector4 = new Vector4[FRUSTUM_PLANES_COUNT];
        private readonly Vector4[] _absFrustumPlanesVector4 = new Vector4[FRUSTUM_PLANES_COUNT];
        
        /// <summary>
        /// Subdivision depth that DrawShadow uses when no quality settings exist. ExecuteInternal
        /// always replaces it with a quality value.
        /// </summary>
        private const uint DEFAULT_DISPLACEMENT_SUBDIVISION_MAX_LEVELS = 8;

        /// <summary>
        /// Must declare the same three inputs that GetInputTypesInternal lists; there are no
        /// outputs.
        /// </summary>
        private TerrainUpdateModule() : base(inputCount: 3, outputCount: 0)
        {
        }

        /// <summary>
        /// Reports true whether or not the kernels could be built.
        /// </summary>
        public override bool IsCreated() => true;
        
        /// <summary>
        /// Builds the kernels and reports success even if some shaders were missing.
        /// </summary>
        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            UpdateInternals();

            return true;
        }

        /// <summary>
        /// Frees every kernel that UpdateInternals can create.
        /// </summary>
        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            ReleaseInternals();
        }
        
        /// <summary>
        /// Records this module's compute work for one camera. It returns false only when input 0
        /// yields no command buffer. Bypass returns its own result, and every other path returns
        /// true, even when the terrain is skipped.
        /// </summary>
        protected override bool ExecuteInternal(
            ref ScriptableRenderContext context,
            ref GraphicsCullingParams cullingParams,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs,
            ref GraphicsData[] outputs)
        {
            // Without quality settings, the module passes its inputs straight through and
            // dispatches nothing.
            TerrainQuality terrainQuality = TrueSingleton<TerrainGlobals>.Instance.TerrainQuality;
            if (terrainQuality == null)
            {
                return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }

            // Starting as Invalid means a missing input 1 turns off occlusion culling further
            // down, because TerrainCulling checks IsValid.
            RenderTextureData hizRenderTexture = RenderTextureData.Invalid;
            if (inputs[1].valid)
            {
                // GetData reads the texture description from the module parameters for this input
                // slot.
                hizRenderTexture = GetData<RenderTextureData>(in moduleParams, in inputs[1]);
            }

            Vector4 hizRenderTextureSize = Vector4.one;
            // The HiZ size is used only when the texture is valid. It comes from input 2 if that
            // input is supplied; otherwise it is derived as (1/width, 1/height, width, height).
            // For example, a 512x256 texture gives (0.00195, 0.0039, 512, 256).
            if (hizRenderTexture.IsValid)
            {
                if (inputs[2].valid)
                {
                    hizRenderTextureSize = GetData<Vector4>(in moduleParams, in inputs[2]);
                }
                else
                {
                    hizRenderTextureSize = new Vector4(
                        1.0f / hizRenderTexture.Descriptor.width,
                        1.0f / hizRenderTexture.Descriptor.height,
                        hizRenderTexture.Descriptor.width,
                        hizRenderTexture.Descriptor.height);
                }
            }

            // Input 0 identifies the command buffer, and the pool turns that description into the
            // actual CommandBuffer.
            var cmdBufferData = GetCommandBuffer(in moduleParams, in inputs[0]);
            var cmdBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in cmdBufferData);
            // With no command buffer nothing can be recorded, so the method reports failure.
            if (cmdBuffer == null)
                return false;
            
            // The loader is always looked up at the world origin, both here and in DrawShadow.
            var terrainLoader = TrueSingleton<TerrainLoaderSingleton>.Instance.GetTerrainLoaderByPosition(Vector3.zero);

            // On an async compute queue, the terrain constants are also bound directly to each
            // compute shader used here. The last argument to BindToShaders is false only in this
            // case.
            if (cmdBufferData.executionFlags == CommandBufferExecutionFlags.AsyncCompute)
            {
                // TerrainBigFile is passed as null when no loader was found, so the binding still
                // happens before the loader checks that follow.
                TrueSingleton<TerrainGlobals>.Instance.BindToShaders(
                    cmdBuffer,
                    terrainLoader?.TerrainBigFile,
                    moduleParams.camera,
                    false);
                // The constants are bound to each of the four shaders dispatched by this module:
                // node list, cull, displacement and LOD map.
                TrueSingleton<TerrainGlobals>.Instance.BindConstantToComputeShader(cmdBuffer, _buildNodeListShader);
                TrueSingleton<TerrainGlobals>.Instance.BindConstantToComputeShader(cmdBuffer, _cullShader);
                TrueSingleton<TerrainGlobals>.Instance.BindConstantToComputeShader(cmdBuffer, _displacementShader);
                TrueSingleton<TerrainGlobals>.Instance.BindConstantToComputeShader(cmdBuffer, _buildLODMapShader);
            }
            else
            {
                // On other queues only BindToShaders runs, with its last argument true.
                TrueSingleton<TerrainGlobals>.Instance.BindToShaders(
                    cmdBuffer,
                    terrainLoader?.TerrainBigFile,
                    moduleParams.camera,
                    true);
            }

            // Terrain work runs only when the loader exists, is valid, and sits on a layer
            // included in the camera's culling mask. In every other case the method still returns
            // true after the bindings above.
            if (terrainLoader != null && terrainLoader.IsValid() && (moduleParams.camera.cullingMask & (1 << terrainLoader.gameObject.layer)) != 0)
            {
                // Registers this module for the shadow views of the current frame, so DrawShadow
                // will repeat the culling with the light's frustum.
                if (terrainQuality.ShadowsEnabled)
                {
                    ShadowUtility.AddModuleShadowRenderer(this);
                }

                // Kept for the reflection-camera check that picks the displacement settings after
                // the rebuild.
                Camera currentCamera = moduleParams.camera;

                // Fills _frustumPlanes from the camera, overwriting any light planes that
                // DrawShadow left behind.
                GraphicsHelper.ExtractFrustumPlanes(currentCamera, _frustumPlanes);

                // Each plane is packed as (normal, distance) for the shader. A second array holds
                // the component-wise absolute normal with w = 0, which is the form used for
                // box-versus-plane extent tests.
                for (int i = 0; i < FRUSTUM_PLANES_COUNT; ++i)
                {
                    _frustumPlanesVector4[i] = new Vector4(
                        _frustumPlanes[i].normal.x,
                        _frustumPlanes[i].normal.y,
                        _frustumPlanes[i].normal.z,
                        _frustumPlanes[i].distance);

                    _absFrustumPlanesVector4[i] = new Vector4(
                        Mathf.Abs(_frustumPlanes[i].normal.x),
                        Mathf.Abs(_frustumPlanes[i].normal.y),
                        Mathf.Abs(_frustumPlanes[i].normal.z), 0);
                }

                // The node list and LOD map are rebuilt only when streaming is on and _onlyCulling
                // is off. Otherwise culling below reads whatever node list and LOD map the loader
                // already holds.
                if (!_onlyCulling && terrainLoader.StreamingEnabled)
                {
                    // We have it now, because we don't cancel last asyncQuadtreeProcessed when terrainLoader moved out of tile
                    terrainLoader.QuadtreeNodesUpdateWasRun = true;

                    // The Begin/End sample pair labels the node list passes in GPU captures.
                    cmdBuffer.BeginSample("Terrain build node list");
                    // Local aliases for the ping-pong buffers. Swapping the locals only changes
                    // which buffer is bound to which slot; the loader's own fields are untouched.
                    var tempBuffDataA = terrainLoader.TempBuffBuildNodeListDataA;
                    var tempBuffCountA = terrainLoader.TempBuffCountA;
                    var tempBuffDataB = terrainLoader.TempBuffBuildNodeListDataB;
                    var tempBuffCountB = terrainLoader.TempBuffCountB;

                    // The init kernel gets count A, the B pair and the result buffers, but no A
                    // data. It writes the seed level that the first swap turns into the A input.
                    _buildNodeListInitKernel.SetComputeBufferParam(
                        cmdBuffer,
                        Uniforms.TempBuffCountAProperty,
                        tempBuffCountA);

                    _buildNodeListInitKernel.SetComputeBufferParam(
                        cmdBuffer,
                        Uniforms.TempBuffDataBProperty,
                        tempBuffDataB);

                    _buildNodeListInitKernel.SetComputeBufferParam(
                        cmdBuffer,
                        Uniforms.TempBuffCountBProperty,
                        tempBuffCountB);

                    _buildNodeListInitKernel.SetComputeBufferParam(
                        cmdBuffer,
                        Uniforms.BuildNodeListResultDataProperty,
                        terrainLoader.BuildNodeListResultData);

                    _buildNodeListInitKernel.SetComputeBufferParam(
                        cmdBuffer,
                        Uniforms.BuildNodeListResultCountProperty,
                        terrainLoader.BuildNodeListResultCount);

                    // Both the starting LOD and the loop counter begin at the coarsest level,
                    // LODCount - 1. This assumes LODCount is at least 1.
                    int curLOD = terrainLoader.TerrainBigFile.LODCount - 1;
                    // The same counter later drives the propagate loop, so the init dispatch and
                    // the first propagate pass use the same level.
                    int i = curLOD;

                    // Set on the init kernel's shader, which is the same node list shader the
                    // propagate kernel uses.
                    cmdBuffer.SetComputeIntParam(_buildNodeListInitKernel.ComputeShader,
                        Uniforms.CurLODProperty, i);

                    // Side of the node grid at this LOD in tiles, clamped to at least 1. For
                    // example, QuadTreeLOD0SideSize = 256 at LOD 3 gives 32, and at LOD 10 the
                    // shift gives 0, which clamps to 1.
                    cmdBuffer.SetComputeIntParam(_buildNodeListInitKernel.ComputeShader, 
                        Uniforms.TerrainLODSquaredPowOf2SideInTiles, (int)Math.Max(terrainLoader.TerrainBigFile.QuadTreeLOD0SideSize >> i, 1));
                    
                    // Seeds the traversal with every node of the coarsest level, one thread per
                    // grid cell (side x side), before the per-level propagation.
                    _buildNodeListInitKernel.CeilDispatch(
                        cmdBuffer,
                        (int)Math.Max(terrainLoader.TerrainBigFile.QuadTreeLOD0SideSize >> curLOD, 1),
                        (int)Math.Max(terrainLoader.TerrainBigFile.QuadTreeLOD0SideSize >> curLOD, 1),
                        1);

                    // The planes and absolute planes are bound once before the loop, since they do
                    // not change between levels.
                    cmdBuffer.SetComputeVectorArrayParam(
                        _buildNodeListPropagateKernel.ComputeShader,
                        Uniforms.FrustumPlanesProperty,
                        _frustumPlanesVector4);

                    cmdBuffer.SetComputeVectorArrayParam(
                        _buildNodeListPropagateKernel.ComputeShader,
                        Uniforms.AbsFrustumPlanesProperty,
                        _absFrustumPlanesVector4);

                    // Operator precedence makes this RenderingLayerMask & (0xFE << 16): only bits
                    // 17..23 of the camera's layer mask pass, so bit 16 is never set for game
                    // cameras. Every other camera type gets exactly bit 16 (0x10000), so the two
                    // cases never share that bit.
                    int cameraRenderingLayerMask = moduleParams.camera.cameraType == CameraType.Game ? moduleParams.srpCamera.RenderingLayerMask & 0xFE << 16 : 0x10000;
                    // Set on the propagate kernel's shader just once, because the value depends
                    // only on the camera.
                    cmdBuffer.SetComputeIntParam(_buildNodeListPropagateKernel.ComputeShader,
                        Uniforms.CameraRenderingLayerMaskProperty, cameraRenderingLayerMask);
                    
                    // The result buffers stay bound across every level, so each pass can add to
                    // the same final list.
                    _buildNodeListPropagateKernel.SetComputeBufferParam(
                        cmdBuffer,
                        Uniforms.BuildNodeListResultDataProperty,
                        terrainLoader.BuildNodeListResultData);

                    _buildNodeListPropagateKernel.SetComputeBufferParam(
                        cmdBuffer,
                        Uniforms.BuildNodeListResultCountProperty,
                        terrainLoader.BuildNodeListResultCount);

                    // Walks from the coarsest LOD down to LOD 0 inclusive. Each pass swaps the A/B
                    // buffers first, so the output of one level becomes the input of the next.
                    // With LODCount = 5 the passes run for LOD 4, 3, 2, 1, 0.
                    for (; i >= 0; --i)
                    {
                        (tempBuffDataA, tempBuffDataB) = (tempBuffDataB, tempBuffDataA);
                        (tempBuffCountA, tempBuffCountB) = (tempBuffCountB, tempBuffCountA);

                        // Runs before every level. It turns the current counts into
                        // IndirectComputeArgs for the propagate dispatch right after it.
                        _buildNodeListPropagateInitKernel.SetComputeBufferParam(
                            cmdBuffer,
                            Uniforms.IndirectComputeArgsProperty,
                            terrainLoader.IndirectComputeArgs);

                        _buildNodeListPropagateInitKernel.SetComputeBufferParam(
                            cmdBuffer,
                            Uniforms.TempBuffCountAProperty,
                            tempBuffCountA);

                        _buildNodeListPropagateInitKernel.SetComputeBufferParam(
                            cmdBuffer,
                            Uniforms.TempBuffCountBProperty,
                            tempBuffCountB);

                        // One thread group is enough, because it only writes counts and args.
                        _buildNodeListPropagateInitKernel.CeilDispatch(
                            cmdBuffer,
                            1,
                            1,
                            1);

                        // The data and count buffers are rebound every level, because the swap
                        // above changed which buffer plays A and which plays B.
                        _buildNodeListPropagateKernel.SetComputeBufferParam(
                            cmdBuffer,
                            Uniforms.TempBuffDataAProperty,
                            tempBuffDataA);

                        _buildNodeListPropagateKernel.SetComputeBufferParam(
                            cmdBuffer,
                            Uniforms.TempBuffCountAProperty,
                            tempBuffCountA);

                        _buildNodeListPropagateKernel.SetComputeBufferParam(
                            cmdBuffer,
                            Uniforms.TempBuffDataBProperty,
                            tempBuffDataB);

                        _buildNodeListPropagateKernel.SetComputeBufferParam(
                            cmdBuffer,
                            Uniforms.TempBuffCountBProperty,
                            tempBuffCountB);

                        // The level for this pass. At i = 0 the finest level is processed.
                        cmdBuffer.SetComputeIntParam(
                            _buildNodeListPropagateKernel.ComputeShader,
                            Uniforms.CurLODProperty,
                            i);

                        // Bounds-checked lookup. With an array of length 4, i = 3 reads element 2,
                        // while i = 0 or i = 5 gives 0 and never reads outside the array.
                        cmdBuffer.SetComputeFloatParam(
                            _buildNodeListPropagateKernel.ComputeShader,
                            Uniforms.UpperLODDistThresholdProperty,
                            i > 0 && i <= terrainQuality.TerrainLODDistThreshold.Length ? terrainQuality.TerrainLODDistThreshold[i - 1] : 0);

                        // World size of one tile at this LOD doubles per level. For example,
                        // TileSizeInMeters = 64 at i = 3 gives 64 * 8 = 512.
                        float tileLODSize = terrainLoader.TerrainBigFile.TileSizeInMeters * (1 << i);
                        // The shader receives the tile size for the level being processed.
                        cmdBuffer.SetComputeFloatParam(
                            _buildNodeListPropagateKernel.ComputeShader,
                            Uniforms.TileLODSizeProperty,
                            tileLODSize);

                        // Recomputed per level. For example, a side of 256 gives 256 at level 0
                        // and 128 at level 1.
                        cmdBuffer.SetComputeIntParam(_buildNodeListPropagateKernel.ComputeShader, 
                            Uniforms.TerrainLODSquaredPowOf2SideInTiles, (int)Math.Max(terrainLoader.TerrainBigFile.QuadTreeLOD0SideSize >> i, 1));

                        // The group count comes from args written by the propagate-init dispatch
                        // just before, so it follows the number of nodes found by the previous
                        // level.
                        _buildNodeListPropagateKernel.DispatchIndirect(
                            cmdBuffer,
                            terrainLoader.IndirectComputeArgs,
                            0);
                    }
                    // Closes the node list sample after the finest level.
                    cmdBuffer.EndSample("Terrain build node list");

                    // The LOD map is built from the finished node list, so it must come after the
                    // propagate loop.
                    cmdBuffer.BeginSample("Terrain build LOD map");
                    // The init kernel gets tile corners and the node list result.
                    _buildLODMapInitKernel.SetComputeBufferParam(
                        cmdBuffer,
                        Uniforms.NodeListTileCornersProperty,
                        terrainLoader.TilesCorners);
                    
                    _buildLODMapInitKernel.SetComputeBufferParam(
                        cmdBuffer,
                        Uniforms.BuildNodeListResultDataProperty,
                        terrainLoader.BuildNodeListResultData);

                    _buildLODMapInitKernel.SetComputeBufferParam(
                        cmdBuffer,
                        Uniforms.BuildNodeListResultCountProperty,
                        terrainLoader.BuildNodeListResultCount);

                    // Sized by QuadTreeNodeCount along x, which covers every node of the quadtree.
                    _buildLODMapInitKernel.CeilDispatch(cmdBuffer, terrainLoader.TerrainBigFile.QuadTreeNodeCount, 1, 1);
                    
                    // The main kernel gets the same inputs plus the LOD map texture it writes.
                    _buildLODMapKernel.SetComputeBufferParam(
                        cmdBuffer,
                        Uniforms.NodeListTileCornersProperty,
                        terrainLoader.TilesCorners);
                    
                    _buildLODMapKernel.SetComputeBufferParam(
                        cmdBuffer,
                        Uniforms.BuildNodeListResultDataProperty,
                        terrainLoader.BuildNodeListResultData);

                    _buildLODMapKernel.SetComputeBufferParam(
                        cmdBuffer,
                        Uniforms.BuildNodeListResultCountProperty,
                        terrainLoader.BuildNodeListResultCount);

                    // Patch culling later binds this same LodMap as an input.
                    _buildLODMapKernel.SetComputeTextureParam(
                        cmdBuffer,
                        Uniforms.LODMapProperty,
                        terrainLoader.LodMap);
                    
                    // Sized by the LOD map's width and height, which covers each texel.
                    _buildLODMapKernel.CeilDispatch(
                        cmdBuffer,
                        terrainLoader.LodMap.width,
                        terrainLoader.LodMap.height, 1);
                    cmdBuffer.EndSample("Terrain build LOD map");
                }
                
                // Copied into a local so the serialized field is never changed by the per-camera
                // combination below.
                bool doDisplacement = _doDisplacement;
                // The default is overwritten in both branches below.
                uint displacementMaxSubdivisions = DEFAULT_DISPLACEMENT_SUBDIVISION_MAX_LEVELS;
                // Reflection cameras take the reflection displacement settings. All other camera
                // types take the normal displacement settings. In both cases the serialized
                // _doDisplacement toggle must also be true.
                if (currentCamera.cameraType == CameraType.Reflection)
                {
                    // Reflection cameras need both the master toggle and the reflection quality
                    // flag.
                    doDisplacement &= terrainQuality.DoReflectionsDisplacement;
                    displacementMaxSubdivisions = terrainQuality.ReflectionDisplacementMaxSubdivisions;
                }
                else
                {
                    // Game, scene view and other non-reflection cameras use the main displacement
                    // settings.
                    doDisplacement &= terrainQuality.DoDisplacement;
                    displacementMaxSubdivisions = terrainQuality.DisplacementMaxSubdivisions;
                }

                // The HiZ texture and size prepared at the top are forwarded. They are invalid
                // when input 1 was not supplied.
                TerrainCulling(cmdBuffer, terrainLoader, doDisplacement, displacementMaxSubdivisions, hizRenderTexture, hizRenderTextureSize);
            }

            // Reached both when terrain work ran and when it was skipped.
            return true;
        }

        /// <summary>
        /// Records tile culling, patch culling into far and near draw lists, and, when requested,
        /// displacement subdivision and stitching. Every stage sizes its dispatch through
        /// IndirectComputeArgs written by the init kernel just before it, so the kernel order here
        /// must be kept.
        /// </summary>
        private void TerrainCulling(
            CommandBuffer cmdBuffer,
            TerrainLoader terrainLoader,
            bool doDisplacement,
            uint displacementMaxSubdivisions,
            in RenderTextureData hizRenderTexture,
            in Vector4 hizRenderTextureSize)
        {
            // The displacement keyword is turned off only for this pass. The block at the end
            // restores it from the quality setting.
            if (!doDisplacement)
            {
                // This is the global keyword set on the command buffer, not the local occlusion
                // keyword.
                cmdBuffer.SetKeyword(ref TerrainGlobals.Keywords.DrasarioTerrainDisplacementEnabledKeyword, false);
            }

            // Read again here because DrawShadow calls this method directly.
            TerrainQuality terrainQuality = TrueSingleton<TerrainGlobals>.Instance.TerrainQuality;
            
            // The sample covers both tile and patch culling.
            cmdBuffer.BeginSample("Terrain culling");
            
            // The init kernel reads the node list count and writes the tile result count and the
            // indirect args.
            _tileCullInitKernel.SetComputeBufferParam(
                cmdBuffer,
                Uniforms.TilesCullingResultCountProperty,
                terrainLoader.TilesCullingResultCount);

            _tileCullInitKernel.SetComputeBufferParam(
                cmdBuffer,
                Uniforms.IndirectComputeArgsProperty,
                terrainLoader.IndirectComputeArgs);

            _tileCullInitKernel.SetComputeBufferParam(
                cmdBuffer,
                Uniforms.BuildNodeListResultCountProperty,
                terrainLoader.BuildNodeListResultCount);

            // Must run before the tile culling dispatch: it resets the tile result count and
            // writes the indirect args from the node list count.
            _tileCullInitKernel.Dispatch(
                cmdBuffer,
                1,
                1,
                1);

            // The main kernel reads the node list and writes the surviving tiles and their count.
            _tileCullKernel.SetComputeBufferParam(
                cmdBuffer,
                Uniforms.TilesCullingResultCountProperty,
                terrainLoader.TilesCullingResultCount);

            _tileCullKernel.SetComputeBufferParam(
                cmdBuffer,
                Uniforms.TilesCullingResultDataProperty,
                terrainLoader.TilesCullingResultData);

            _tileCullKernel.SetComputeBufferParam(
                cmdBuffer,
                Uniforms.IndirectComputeArgsProperty,
                terrainLoader.IndirectComputeArgs);

            _tileCullKernel.SetComputeBufferParam(
                cmdBuffer,
                Uniforms.BuildNodeListResultDataProperty,
                terrainLoader.BuildNodeListResultData);

            _tileCullKernel.SetComputeBufferParam(
                cmdBuffer,
                Uniforms.BuildNodeListResultCountProperty,
                terrainLoader.BuildNodeListResultCount);

            // These are the arrays written last, by ExecuteInternal for a camera or by DrawShadow
            // for a light.
            cmdBuffer.SetComputeVectorArrayParam(
                _tileCullKernel.ComputeShader,
                Uniforms.FrustumPlanesProperty,
                _frustumPlanesVector4);
            
            cmdBuffer.SetComputeVectorArrayParam(
                _tileCullKernel.ComputeShader,
                Uniforms.AbsFrustumPlanesProperty,
                _absFrustumPlanesVector4);

            // Occlusion culling needs both a valid HiZ texture and the serialized toggle. The
            // keyword is set explicitly either way, so a previous state on the shader never
            // carries over. Shadow passes always pass Invalid here, so they never use it.
            if (hizRenderTexture.IsValid && _useOcclusionCulling)
            {
                // The same LocalKeyword, created from _cullShader, is used for both the tile and
                // the patch kernel.
                cmdBuffer.SetKeyword(
                    _tileCullKernel.ComputeShader,
                    ref _terrainUseOcclusionCulling,
                    true);

                // RenderTargetID identifies the HiZ texture for the binding.
                _tileCullKernel.SetComputeTextureParam(
                    cmdBuffer,
                    Uniforms.HiZOcclusionTextureProperty,
                    hizRenderTexture.RenderTargetID);
                cmdBuffer.SetComputeVectorParam(
                    _tileCullKernel.ComputeShader,
                    Uniforms.HiZOcclusionTextureSizeProperty,
                    hizRenderTextureSize);
            }
            else
            {
                cmdBuffer.SetKeyword(
                    _tileCullKernel.ComputeShader,
                    ref _terrainUseOcclusionCulling,
                    false);
            }

            // The number of groups comes from the args the tile cull init kernel wrote from the
            // node list count.
            _tileCullKernel.DispatchIndirect(
                cmdBuffer,
                terrainLoader.IndirectComputeArgs,
                0);

            // Draw args are always bound through GetProducerBuffer, here and in the patch cull and
            // stitch kernels.
            _patchCullInitKernel.SetComputeBufferParam(
                cmdBuffer,
                Uniforms.IndirectDrawArgsFarAndNearProperty,
                AsyncIndirectBuffer.GetProducerBuffer(terrainLoader.IndirectDrawArgsFarAndNear));

            _patchCullInitKernel.SetComputeBufferParam(
                cmdBuffer,
                Uniforms.IndirectComputeArgsProperty,
                terrainLoader.IndirectComputeArgs);

            // The tile culling count tells the init kernel how many tiles patch culling must
            // cover.
            _patchCullInitKernel.SetComputeBufferParam(
                cmdBuffer,
                Uniforms.TilesCullingResultCountProperty,
                terrainLoader.TilesCullingResultCount);

            // The patch cull init kernel is also given the B temp count, which the patch culling
            // kernel then fills through the displacement B data buffer. This is the starting set
            // for the subdivision loop.
            _patchCullInitKernel.SetComputeBufferParam(
                cmdBuffer,
                Uniforms.TempBuffCountBProperty,
                terrainLoader.TempBuffCountB);

            // The patch count per tile is passed to the init kernel as well as to the main kernel.
            cmdBuffer.SetComputeIntParam(
                _patchCullInitKernel.ComputeShader,
                Uniforms.PatchesPerTileProperty,
                (int)terrainQuality.PatchesPerTile);

            // Patches per tile is expected to be a perfect square, so its rounded root is the side
            // length. For example, 16 gives 4.
            cmdBuffer.SetComputeIntParam(
                _patchCullInitKernel.ComputeShader,
                Uniforms.PatchesPerTileSideProperty,
                Mathf.RoundToInt (Mathf.Sqrt((float)terrainQuality.PatchesPerTile)));

            // A single group that writes the indirect args sized from the surviving tiles.
            _patchCullInitKernel.Dispatch(cmdBuffer, 1, 1, 1);

            // The main kernel reads surviving tiles and writes the far and near lists, the draw
            // args and the subdivision seed.
            _patchCullKernel.SetComputeBufferParam(
                cmdBuffer,
                Uniforms.TilesCullingResultDataProperty,
                terrainLoader.TilesCullingResultData);
            
            _patchCullKernel.SetComputeBufferParam(
                cmdBuffer,
                Uniforms.PatchesToDrawFarProperty,
                terrainLoader.PatchesToDrawFar);

            _patchCullKernel.SetComputeBufferParam(
                cmdBuffer,
                Uniforms.PatchesToDrawNearProperty,
                terrainLoader.PatchesToDrawNear);

            _patchCullKernel.SetComputeBufferParam(
                cmdBuffer,
                Uniforms.IndirectDrawArgsFarAndNearProperty,
                AsyncIndirectBuffer.GetProducerBuffer(terrainLoader.IndirectDrawArgsFarAndNear));

            _patchCullKernel.SetComputeBufferParam(
                cmdBuffer,
                Uniforms.IndirectComputeArgsProperty,
                terrainLoader.IndirectComputeArgs);

            _patchCullKernel.SetComputeBufferParam(
                cmdBuffer,
                Uniforms.TilesCullingResultDataProperty,
                terrainLoader.TilesCullingResultData);

            _patchCullKernel.SetComputeBufferParam(
                cmdBuffer,
                Uniforms.TilesCullingResultCountProperty,
                terrainLoader.TilesCullingResultCount);

            // This is the displacement B data buffer, not the node list one. The count buffers,
            // however, are shared with the node list build.
            _patchCullKernel.SetComputeBufferParam(
                cmdBuffer,
                Uniforms.TempBuffDataBProperty,
                terrainLoader.TempBuffBuildDisplacementSubPatchesDataB);
                
            _patchCullKernel.SetComputeBufferParam(
                cmdBuffer,
                Uniforms.TempBuffCountBProperty,
                terrainLoader.TempBuffCountB);

            // Read here so each patch can use the per-texel level that the LOD map build wrote.
            _patchCullKernel.SetComputeTextureParam(
                cmdBuffer,
                Uniforms.LODMapProperty,
                terrainLoader.LodMap);

            cmdBuffer.SetComputeVectorArrayParam(
                _patchCullKernel.ComputeShader,
                Uniforms.FrustumPlanesProperty,
                _frustumPlanesVector4);

            cmdBuffer.SetComputeVectorArrayParam(
                _patchCullKernel.ComputeShader,
                Uniforms.AbsFrustumPlanesProperty,
                _absFrustumPlanesVector4);

            // The same values as the init kernel, set again for this kernel.
            cmdBuffer.SetComputeIntParam(
                _patchCullKernel.ComputeShader,
                Uniforms.PatchesPerTileProperty,
                (int)terrainQuality.PatchesPerTile);
                
            cmdBuffer.SetComputeIntParam(
                _patchCullKernel.ComputeShader,
                Uniforms.PatchesPerTileSideProperty,
                Mathf.RoundToInt (Mathf.Sqrt((float)terrainQuality.PatchesPerTile)));

            // The capacities of the far and near draw lists are passed in so the kernels can bound
            // what they write to these buffers.
            cmdBuffer.SetComputeIntParam(
                _patchCullKernel.ComputeShader,
                Uniforms.MaxResultPatchCountFarProperty,
                terrainLoader.PatchesToDrawFar.count);
            
            // The near list's count is the bound for near patches. Both this and stitching read
            // it.
            cmdBuffer.SetComputeIntParam(
                _patchCullKernel.ComputeShader,
                Uniforms.MaxResultPatchCountNearProperty,
                terrainLoader.PatchesToDrawNear.count);

            // The same condition as for tile culling. The keyword is set again for this kernel's
            // dispatch.
            if (hizRenderTexture.IsValid && _useOcclusionCulling)
            {
                cmdBuffer.SetKeyword(
                    _patchCullKernel.ComputeShader,
                    ref _terrainUseOcclusionCulling,
                    true);

                _patchCullKernel.SetComputeTextureParam(
                    cmdBuffer,
                    Uniforms.HiZOcclusionTextureProperty,
                    hizRenderTexture.RenderTargetID);
                cmdBuffer.SetComputeVectorParam(
                    _patchCullKernel.ComputeShader,
                    Uniforms.HiZOcclusionTextureSizeProperty,
                    hizRenderTextureSize);
            }
            else
            {
                cmdBuffer.SetKeyword(
                    _patchCullKernel.ComputeShader,
                    ref _terrainUseOcclusionCulling,
                    false);
            }

            // The args come from the patch cull init dispatch above.
            _patchCullKernel.DispatchIndirect(
                cmdBuffer,
                terrainLoader.IndirectComputeArgs,
                0);
            
            // Ends the culling sample. What follows runs only with displacement.
            cmdBuffer.EndSample("Terrain culling");
            
            if (doDisplacement)
            {
                // The subdivision sample covers the stitch reset and every level.
                cmdBuffer.BeginSample("Displacement patch subdiv");
                // The stitch count must be cleared before subdivision, because the propagate
                // kernel appends patches to stitch.
                _buildDisplacementSubPatchesInitKernel.SetComputeBufferParam(
                    cmdBuffer,
                    Uniforms.PatchesToStitchCountProperty,
                    terrainLoader.PatchesToStitchCount);
                // One group, because it only clears the stitch count.
                _buildDisplacementSubPatchesInitKernel.Dispatch(
                    cmdBuffer,
                    1,
                    1,
                    1);

                // These temp count buffers are the same ones the node list build uses. Reusing
                // them is only correct because the stages are recorded one after another on the
                // same command buffer.
                var tempBuffDataA = terrainLoader.TempBuffBuildDisplacementSubPatchesDataA;
                // Locals again, so the swaps do not change the loader's buffers.
                var tempBuffCountA = terrainLoader.TempBuffCountA;
                var tempBuffDataB = terrainLoader.TempBuffBuildDisplacementSubPatchesDataB;
                var tempBuffCountB = terrainLoader.TempBuffCountB;
                // Runs displacementMaxSubdivisions levels, counting down to 1. A value of 0 skips
                // subdivision entirely but still runs stitching. The swap at the top turns the B
                // set written by patch culling into this pass's A input.
                for (var level = displacementMaxSubdivisions; level > 0; --level)
                {
                    (tempBuffDataA, tempBuffDataB) = (tempBuffDataB, tempBuffDataA);
                    (tempBuffCountA, tempBuffCountB) = (tempBuffCountB, tempBuffCountA);
                    
                    // The init kernel turns the current counts into args for this level's
                    // propagate dispatch.
                    _buildDisplacementSubPatchesPropagateInitKernel.SetComputeBufferParam(
                        cmdBuffer,
                        Uniforms.IndirectComputeArgsProperty,
                        terrainLoader.IndirectComputeArgs);

                    _buildDisplacementSubPatchesPropagateInitKernel.SetComputeBufferParam(
                        cmdBuffer,
                        Uniforms.TempBuffCountAProperty,
                        tempBuffCountA);

                    _buildDisplacementSubPatchesPropagateInitKernel.SetComputeBufferParam(
                        cmdBuffer,
                        Uniforms.TempBuffCountBProperty,
                        tempBuffCountB);

                    // Must come before the propagate dispatch, which reads the args it writes.
                    _buildDisplacementSubPatchesPropagateInitKernel.Dispatch(
                        cmdBuffer,
                        1,
                        1,
                        1);
                    
                    // Capacities and depth are rebound each level with unchanged values.
                    cmdBuffer.SetComputeIntParam(
                        _buildDisplacementSubPatchesPropagateKernel.ComputeShader,
                        Uniforms.MaxResultPatchCountFarProperty,
                        terrainLoader.PatchesToDrawFar.count);
                    
                    cmdBuffer.SetComputeIntParam(
                        _buildDisplacementSubPatchesPropagateKernel.ComputeShader,
                        Uniforms.MaxResultPatchCountNearProperty,
                        terrainLoader.PatchesToDrawNear.count);
                    
                    // Always the configured maximum, the same for every iteration.
                    cmdBuffer.SetComputeIntParam(
                        _buildDisplacementSubPatchesPropagateKernel.ComputeShader,
                        Uniforms.MaxSubdivisionLevelProperty,
                        (int)displacementMaxSubdivisions);

                    // Stitch buffers stay bound across levels so the queue builds up over all of
                    // them.
                    _buildDisplacementSubPatchesPropagateKernel.SetComputeBufferParam(
                        cmdBuffer,
                        Uniforms.PatchesToStitchProperty,
                        terrainLoader.PatchesToStitch);

                    _buildDisplacementSubPatchesPropagateKernel.SetComputeBufferParam(
                        cmdBuffer,
                        Uniforms.PatchesToStitchCountProperty,
                        terrainLoader.PatchesToStitchCount);

                    // Rebound each level to follow the swap.
                    _buildDisplacementSubPatchesPropagateKernel.SetComputeBufferParam(
                        cmdBuffer,
                        Uniforms.TempBuffDataAProperty,
                        tempBuffDataA);
                    
                    _buildDisplacementSubPatchesPropagateKernel.SetComputeBufferParam(
                        cmdBuffer,
                        Uniforms.TempBuffCountAProperty,
                        tempBuffCountA);
                    
                    _buildDisplacementSubPatchesPropagateKernel.SetComputeBufferParam(
                        cmdBuffer,
                        Uniforms.TempBuffDataBProperty,
                        tempBuffDataB);
                    
                    _buildDisplacementSubPatchesPropagateKernel.SetComputeBufferParam(
                        cmdBuffer,
                        Uniforms.TempBuffCountBProperty,
                        tempBuffCountB);
                    
                    // Its size comes from the count of the previous level's output.
                    _buildDisplacementSubPatchesPropagateKernel.DispatchIndirect(
                        cmdBuffer,
                        terrainLoader.IndirectComputeArgs,
                        0);
                }
                // Ends subdivision before stitching, which needs the complete stitch list.
                cmdBuffer.EndSample("Displacement patch subdiv");
                
                cmdBuffer.BeginSample("Displacement patch stitching");
                // Stitching runs after all subdivision levels, with its indirect size taken from
                // the final stitch count.
                _stitchDisplacementSubPatchesInitKernel.SetComputeBufferParam(
                    cmdBuffer,
                    Uniforms.IndirectComputeArgsProperty,
                    terrainLoader.IndirectComputeArgs);

                // The init kernel reads the final stitch count.
                _stitchDisplacementSubPatchesInitKernel.SetComputeBufferParam(
                    cmdBuffer,
                    Uniforms.PatchesToStitchCountProperty,
                    terrainLoader.PatchesToStitchCount);

                // One group that writes the args for the stitch run.
                _stitchDisplacementSubPatchesInitKernel.Dispatch(
                    cmdBuffer,
                    1,
                    1,
                    1);

                // Stitching writes only into the near list, so only its capacity is passed.
                cmdBuffer.SetComputeIntParam(
                    _stitchDisplacementSubPatchesRunKernel.ComputeShader,
                    Uniforms.MaxResultPatchCountNearProperty,
                    terrainLoader.PatchesToDrawNear.count);

                // It writes the draw args and the near list through the producer buffer.
                _stitchDisplacementSubPatchesRunKernel.SetComputeBufferParam(
                    cmdBuffer,
                    Uniforms.IndirectDrawArgsFarAndNearProperty,
                    AsyncIndirectBuffer.GetProducerBuffer(terrainLoader.IndirectDrawArgsFarAndNear));

                _stitchDisplacementSubPatchesRunKernel.SetComputeBufferParam(
                    cmdBuffer,
                    Uniforms.PatchesToStitchProperty,
                    terrainLoader.PatchesToStitch);

                _stitchDisplacementSubPatchesRunKernel.SetComputeBufferParam(
                    cmdBuffer,
                    Uniforms.PatchesToStitchCountProperty,
                    terrainLoader.PatchesToStitchCount);

                _stitchDisplacementSubPatchesRunKernel.SetComputeBufferParam(
                    cmdBuffer,
                    Uniforms.PatchesToDrawNearProperty,
                    terrainLoader.PatchesToDrawNear);

                // One thread per queued patch, as sized by the init kernel.
                _stitchDisplacementSubPatchesRunKernel.DispatchIndirect(
                    cmdBuffer,
                    terrainLoader.IndirectComputeArgs,
                    0);
                // Ends the stitching sample.
                cmdBuffer.EndSample("Displacement patch stitching");
            }

            // Restores the displacement keyword to the quality default after a pass that disabled
            // it. A pass that ran with displacement leaves the keyword untouched.
            if (!doDisplacement)
            {
                // Resets to the quality flag, not to the value from before this call.
                cmdBuffer.SetKeyword(ref TerrainGlobals.Keywords.DrasarioTerrainDisplacementEnabledKeyword, terrainQuality.DoDisplacement);
            }
        }

        /// <summary>
        /// Repeats terrain culling for one shadow view into the given command buffer. It uses the
        /// light's matrices, no HiZ and the shadow displacement settings, with the same loader
        /// buffers as the camera pass.
        /// </summary>
        public void DrawShadow(CommandBuffer cmdBuffer, ShadowRenderParameters parameters)
        {
            // Terrain is never drawn into dynamic-only shadow passes.
            if (parameters.objectFilter == UnityEngine.ShadowObjectsFilter.DynamicOnly)
            {
                // Returns before touching the plane arrays, so they keep the camera planes.
                return;
            }
            
            // The loader is looked up at the world origin, as in ExecuteInternal. No layer check
            // is made here.
            var terrainLoader = TrueSingleton<TerrainLoaderSingleton>.Instance.GetTerrainLoaderByPosition(Vector3.zero);
            // Without a valid loader the shadow pass records nothing.
            if (terrainLoader != null && terrainLoader.IsValid())
            {
                // The frustum is rebuilt from the light's projection times view, overwriting the
                // camera planes held in the shared arrays.
                GraphicsHelper.ExtractFrustumPlanes(parameters.projectionMatrix * parameters.viewMatrix, _frustumPlanes);
                // The same packing as ExecuteInternal: normal and distance, plus the absolute
                // normal with w = 0.
                for (int i = 0; i < FRUSTUM_PLANES_COUNT; ++i)
                {
                    _frustumPlanesVector4[i] = new Vector4(
                        _frustumPlanes[i].normal.x,
                        _frustumPlanes[i].normal.y,
                        _frustumPlanes[i].normal.z,
                        _frustumPlanes[i].distance);

                    _absFrustumPlanesVector4[i] = new Vector4(
                        Mathf.Abs(_frustumPlanes[i].normal.x),
                        Mathf.Abs(_frustumPlanes[i].normal.y),
                        Mathf.Abs(_frustumPlanes[i].normal.z), 0);
                }
                
                // With no quality settings, shadows get no displacement and the default
                // subdivision depth.
                bool doDisplacement = false;
                // Used only when no quality settings exist.
                var displacementMaxSubdivisions = DEFAULT_DISPLACEMENT_SUBDIVISION_MAX_LEVELS;
                var terrainQuality = TrueSingleton<TerrainGlobals>.Instance.TerrainQuality;
                if (terrainQuality != null)
                {
                    // Shadow passes use only the shadow quality flag, without the serialized
                    // _doDisplacement toggle.
                    doDisplacement = terrainQuality.DoShadowsDisplacement;
                    displacementMaxSubdivisions = terrainQuality.ShadowDisplacementMaxSubdivisions;
                }
                
                // Passing Invalid makes IsValid false, so both cull kernels get the occlusion
                // keyword turned off and the zero size is never bound.
                TerrainCulling(cmdBuffer, terrainLoader, doDisplacement, displacementMaxSubdivisions, RenderTextureData.Invalid, Vector4.zero);
            }
        }

        /// <summary>
        /// Creates only the kernels that are missing, so calling this again is harmless. TryCreate
        /// is used, so a missing shader leaves that kernel unset rather than stopping the others.
        /// </summary>
        private void UpdateInternals()
        {
            // The LOD map kernels come from _buildLODMapShader.
            if (!ComputeKernel.IsValid(in _buildLODMapInitKernel))
            {
                _buildLODMapInitKernel = ComputeKernel.TryCreate(_buildLODMapShader, "BuildLODMapInit");
            }

            if (!ComputeKernel.IsValid(in _buildLODMapKernel))
            {
                _buildLODMapKernel = ComputeKernel.TryCreate(_buildLODMapShader, "BuildLODMap");
            }
            
            // The node list kernels come from _buildNodeListShader.
            if (!ComputeKernel.IsValid(in _buildNodeListInitKernel))
            {
                _buildNodeListInitKernel = ComputeKernel.TryCreate(_buildNodeListShader, "BuildNodeListInit");
            }

            if (!ComputeKernel.IsValid(in _buildNodeListPropagateInitKernel))
            {
                _buildNodeListPropagateInitKernel = ComputeKernel.TryCreate(_buildNodeListShader, "BuildNodeListPropagateInit");
            }

            if (!ComputeKernel.IsValid(in _buildNodeListPropagateKernel))
            {
                _buildNodeListPropagateKernel = ComputeKernel.TryCreate(_buildNodeListShader, "BuildNodeListPropagate");
            }

            // The tile and patch cull kernels come from _cullShader.
            if (!ComputeKernel.IsValid(in _tileCullInitKernel))
            {
                _tileCullInitKernel = ComputeKernel.TryCreate(_cullShader, "TileCullingInit");
            }

            if (!ComputeKernel.IsValid(in _tileCullKernel))
            {
                _tileCullKernel = ComputeKernel.TryCreate(_cullShader, "TileCulling");
            }

            if (!ComputeKernel.IsValid(in _patchCullInitKernel))
            {
                _patchCullInitKernel = ComputeKernel.TryCreate(_cullShader, "PatchCullingInit");
            }

            if (!ComputeKernel.IsValid(in _patchCullKernel))
            {
                _patchCullKernel = ComputeKernel.TryCreate(_cullShader, "PatchCulling");
            }
            
            // The subdivision and stitch kernels come from _displacementShader.
            if (!ComputeKernel.IsValid(in _buildDisplacementSubPatchesInitKernel))
            {
                _buildDisplacementSubPatchesInitKernel = ComputeKernel.TryCreate(_displacementShader, "BuildDisplacementSubPatchesInit");
            }

            if (!ComputeKernel.IsValid(in _buildDisplacementSubPatchesPropagateInitKernel))
            {
                _buildDisplacementSubPatchesPropagateInitKernel = ComputeKernel.TryCreate(_displacementShader, "BuildDisplacementSubPatchesPropagateInit");
            }
            if (!ComputeKernel.IsValid(in _buildDisplacementSubPatchesPropagateKernel))
            {
                _buildDisplacementSubPatchesPropagateKernel = ComputeKernel.TryCreate(_displacementShader, "BuildDisplacementSubPatchesPropagate");
            }
            
            if (!ComputeKernel.IsValid(in _stitchDisplacementSubPatchesInitKernel))
            {
                _stitchDisplacementSubPatchesInitKernel = ComputeKernel.TryCreate(_displacementShader, "StitchDisplacementSubPatchesInit");
            }
            if (!ComputeKernel.IsValid(in _stitchDisplacementSubPatchesRunKernel))
            {
                _stitchDisplacementSubPatchesRunKernel = ComputeKernel.TryCreate(_displacementShader, "StitchDisplacementSubPatchesRun");
            }

            // The occlusion keyword is looked up on the cull shader only. Both the tile and patch
            // cull kernels come from that shader.
            if (_cullShader != null)
            {
                // Built again on every call where _cullShader exists.
                _terrainUseOcclusionCulling = new LocalKeyword(_cullShader, "DRASARIO_TERRAIN_USE_OCCLUSION_CULLING");
            }
        }

        /// <summary>
        /// Disposes all fourteen kernels that UpdateInternals creates. The keyword is left alone.
        /// </summary>
        private void ReleaseInternals()
        {
            // Passed by ref so each field can be reset by ComputeKernel.Dispose.
            ComputeKernel.Dispose(ref _buildNodeListInitKernel);
            ComputeKernel.Dispose(ref _buildNodeListPropagateInitKernel);
            ComputeKernel.Dispose(ref _buildNodeListPropagateKernel);

            ComputeKernel.Dispose(ref _buildLODMapInitKernel);
            ComputeKernel.Dispose(ref _buildLODMapKernel);
            
            ComputeKernel.Dispose(ref _tileCullInitKernel);
            ComputeKernel.Dispose(ref _tileCullKernel);
            
            ComputeKernel.Dispose(ref _patchCullInitKernel);
            ComputeKernel.Dispose(ref _patchCullKernel);

            ComputeKernel.Dispose(ref _buildDisplacementSubPatchesInitKernel);
            ComputeKernel.Dispose(ref _buildDisplacementSubPatchesPropagateInitKernel);
            ComputeKernel.Dispose(ref _buildDisplacementSubPatchesPropagateKernel);
            
            ComputeKernel.Dispose(ref _stitchDisplacementSubPatchesInitKernel);
            ComputeKernel.Dispose(ref _stitchDisplacementSubPatchesRunKernel);
        }

        /// <summary>
        /// All three inputs are optional. A missing HiZ input turns off occlusion culling, and a
        /// missing size input is computed from the texture.
        /// </summary>
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            // Inputs, in order: 0 the command buffer, 1 the HiZ texture, 2 its size vector.
            // ExecuteInternal reads them by these indexes, so this order must be kept.
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, isOptional: true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, isOptional: true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.Vector4, isOptional: true);
        }
        
        /// <summary>
        /// Adds no outputs, which matches an outputCount of 0 in the constructor.
        /// </summary>
        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
        }
    }
}
