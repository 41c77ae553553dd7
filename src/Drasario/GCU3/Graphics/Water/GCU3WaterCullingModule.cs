/*
 * Builds, on the GPU each frame, the list of visible water tiles and the indirect draw arguments
 * for infinite and rectangular water zones, then hands them downstream as a WaterCullingResult.
 * ExecuteInternal packs the registered materials, their waves and the zones that pass material and
 * layer checks into CPU arrays, records their uploads, and runs CullWater once for infinite zones
 * and once for rect zones. CullWater chains compute kernels through a three-slot counter buffer
 * and an indirect dispatch buffer: seed tiles per zone, subdivide them level by level between two
 * ping-pong buffers, frustum and optionally Hi-Z cull them, then derive draw sizes and LOD
 * transitions. Buffer capacities follow the water quality settings and are rebuilt when the
 * quality changes; CreateInternal must run before ExecuteInternal, and DestroyInternal releases
 * the buffers, kernels and marker.
 */
using Drasario.Common;
using Drasario.Common.Quality;
using Drasario.Graphics;
using Drasario.Graphics.Quality;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using static Drasario.Graphics.GraphicsHelper;
using CommandBufferData = Drasario.Graphics.CommandBufferData;

namespace Drasario.GCU3.Graphics.Water
{
    /// <summary>
    /// Graphics module with two optional inputs, a Hi-Z render texture and a command buffer, and
    /// one Custom output carrying a reused WaterCullingResult whose buffers stay owned by this
    /// module.
    /// </summary>
    public class GCU3WaterCullingModule : IGraphicsModule
    {
        public static readonly string Identifier = "GCU3/Water/Culling";

        /// <summary>
        /// Shader property IDs are resolved once through Shader.PropertyToID, so each frame's
        /// SetCompute calls pass ints instead of hashing strings.
        /// </summary>
        private static class Uniforms
        {
            public static readonly int ATileDataBufferProperty = Shader.PropertyToID("_ATileDataBuffer");
            public static readonly int BTileDataBufferProperty = Shader.PropertyToID("_BTileDataBuffer");
            public static readonly int FinalTileDataBufferProperty = Shader.PropertyToID("_FinalTileDataBuffer");
            public static readonly int TileCornersBufferProperty = Shader.PropertyToID("_TileCornersBuffer");
            public static readonly int WaterZoneDataBufferProperty = Shader.PropertyToID("_WaterZoneDataBuffer");
            public static readonly int WaterZoneCountProperty = Shader.PropertyToID("_WaterZoneCount");
            public static readonly int CounterBufferProperty = Shader.PropertyToID("_CounterBuffer");
            public static readonly int WaterMaterialBufferProperty = Shader.PropertyToID("_WaterMaterialBuffer");
            public static readonly int SubLevelProperty = Shader.PropertyToID("_SubLevel");

            /// <summary>
            /// InputCounter and OutputCounter hold slot indices (0, 1 or 2) into the counter
            /// buffer, not counts.
            /// </summary>
            public static readonly int InputCounterProperty = Shader.PropertyToID("_InputCounter");
            public static readonly int OutputCounterProperty = Shader.PropertyToID("_OutputCounter");
            public static readonly int IndirectDispatchBufferProperty = Shader.PropertyToID("_IndirectDispatchBuffer");
            public static readonly int IndirectDrawArgsBufferProperty = Shader.PropertyToID("_IndirectDrawArgsBuffer");
            public static readonly int FrustumPlanesProperty = Shader.PropertyToID("_FrustumPlanes");
            public static readonly int AbsFrustumPlanesProperty = Shader.PropertyToID("_AbsFrustumPlanes");
            public static readonly int HiZOcclusionTextureProperty = Shader.PropertyToID("_HiZOcclusionTexture");
            public static readonly int HiZOcclusionTextureSizeProperty = Shader.PropertyToID("_HiZOcclusionTextureSize");

            /// <summary>
            /// Bound to the per-level distance buffer that OnQualityChanged fills.
            /// </summary>
            public static readonly int SubdivideDistancesProperty = Shader.PropertyToID("_SubdivideDistances");

            public static readonly int MaxSubdivisionCountProperty = Shader.PropertyToID("_MaxSubdivision");
            public static readonly int MaxTileResolutionProperty = Shader.PropertyToID("_MaxTileResolution");
        }

        private static class GlobalKeywords
        {
            /// <summary>
            /// Enabled globally only while the infinite pass of ExecuteInternal is recorded, and
            /// disabled before the rect pass, so the rect kernels see it off.
            /// </summary>
            public static readonly GlobalKeyword DrasarioWaterInfinite = GlobalKeyword.Create("DRASARIO_WATER_INFINITE");
        }

        /// <summary>
        /// Never read or written on the CPU here; only its size is used, as the stride of the tile
        /// data buffers.
        /// </summary>
        private struct PackedTileData
        {
            public uint PackedInfo0;
            public uint PackedInfo1;
        }

        /// <summary>
        /// Per-tile corner record filled on the GPU; its size sets the stride of
        /// WaterTileMemory.tileCornersBuffer, so changing its fields changes the layout the shader
        /// reads.
        /// </summary>
        private struct TileCorners
        {
            public uint zoneId;
            public uint subdivideCount;
            public int2 topLeft;
            public int2 bottomRight;
        }

        /// <summary>
        /// Holds the six kernels and two local keywords taken from one compute shader; CullWater
        /// relies on them sharing that shader when it sets per-shader parameters through
        /// generateFirstTilesKernel.
        /// </summary>
        private struct WaterComputeKernels
        {
            public const string GenerateFirstTiles = "GenerateFirstTiles";
            public const string SubdivideOrValidate = "SubdivideOrValidateTiles";
            public const string CullWaterTiles = "CullWaterTiles";
            public const string ComputeIndirectDispatchSize = "ComputeIndirectDispatchSize";
            public const string ComputeIndirectDrawSize = "ComputeIndirectDrawSize";
            public const string FillLODTransition = "FillLODTransition";
            public const string DrasarioWaterUseOcclusionCullingKeywordName = "DRASARIO_WATER_USE_OCCLUSION_CULLING";
            public const string DrasarioWaterCollectDataDebug = "DRASARIO_WATER_COLLECT_DATA_DEBUG";


            public ComputeKernel generateFirstTilesKernel;
            public ComputeKernel computeIndirectDispatchSizeKernel;
            public ComputeKernel subdivideOrValidateKernel;
            public ComputeKernel cullWaterTilesKernel;
            public ComputeKernel fillLODTransitionKernel;
            public ComputeKernel computeIndirectDrawSizeKernel;

            public LocalKeyword drasarioWaterCollectDataDebug;
            public LocalKeyword drasarioWaterUseOcclusionCulling;

            /// <summary>
            /// Looks up each kernel by name with TryCreate; whether every lookup worked is checked
            /// later by IsValid, which the module's IsCreated calls.
            /// </summary>
            public static WaterComputeKernels Create(ComputeShader shader)
            {
                return new WaterComputeKernels()
                {
                    generateFirstTilesKernel = ComputeKernel.TryCreate(shader, GenerateFirstTiles),
                    computeIndirectDispatchSizeKernel = ComputeKernel.TryCreate(shader, ComputeIndirectDispatchSize),
                    computeIndirectDrawSizeKernel = ComputeKernel.TryCreate(shader, ComputeIndirectDrawSize),
                    subdivideOrValidateKernel = ComputeKernel.TryCreate(shader, SubdivideOrValidate),
                    cullWaterTilesKernel = ComputeKernel.TryCreate(shader, CullWaterTiles),
                    fillLODTransitionKernel = ComputeKernel.TryCreate(shader, FillLODTransition),

                    drasarioWaterCollectDataDebug = new LocalKeyword(shader, DrasarioWaterCollectDataDebug),
                    drasarioWaterUseOcclusionCulling = new LocalKeyword(shader, DrasarioWaterUseOcclusionCullingKeywordName),
                };
            }

            /// <summary>
            /// True only when all six kernels and both keywords are valid.
            /// </summary>
            public static bool IsValid(in WaterComputeKernels kernels)
            {
                return ComputeKernel.IsValid(in kernels.generateFirstTilesKernel) &&
                        ComputeKernel.IsValid(in kernels.computeIndirectDispatchSizeKernel) &&
                        ComputeKernel.IsValid(in kernels.computeIndirectDrawSizeKernel) &&
                        ComputeKernel.IsValid(in kernels.subdivideOrValidateKernel) &&
                        ComputeKernel.IsValid(in kernels.cullWaterTilesKernel) &&
                        ComputeKernel.IsValid(in kernels.fillLODTransitionKernel) &&
                        kernels.drasarioWaterCollectDataDebug.isValid &&
                        kernels.drasarioWaterUseOcclusionCulling.isValid;
            }

            /// <summary>
            /// Releases the kernels only; the LocalKeyword values are plain structs with nothing to
            /// release.
            /// </summary>
            public static void Dispose(ref WaterComputeKernels kernels)
            {
                ComputeKernel.Dispose(ref kernels.generateFirstTilesKernel);
                ComputeKernel.Dispose(ref kernels.computeIndirectDispatchSizeKernel);
                ComputeKernel.Dispose(ref kernels.computeIndirectDrawSizeKernel);
                ComputeKernel.Dispose(ref kernels.subdivideOrValidateKernel);
                ComputeKernel.Dispose(ref kernels.cullWaterTilesKernel);
                ComputeKernel.Dispose(ref kernels.fillLODTransitionKernel);
            }
        }

        /// <summary>
        /// Selects which per-type tile buffer of WaterTileMemory CullWater seeds and fills; the
        /// value written into WaterZoneData.zoneType comes from GCU3WaterZone.WaterType instead.
        /// </summary>
        private enum Type
        {
            Infinite,
            Rect
        }
    
        /// <summary>
        /// GPU material record, one per entry of GCU3WaterZone.InstancesMaterials at the same
        /// index; its field order and sizes form the structured-buffer layout, since SizeOf of this
        /// struct is the buffer stride.
        /// </summary>
        private struct WaterMaterial
        {
            public float4 transparencyColor; // xyz water color, c absorption distance
            public float outScatteringCoeff; // this is actually scattering coefficients
            public float maxRefractionDistance;
            public float4 scatteringColor;
            public float ambientScattering;
            public float heightScattering;
            public float displacementScattering;
            public float groundPlaneDistance;
            public float enableFoam; // bool really but that would not have the right size in a constant buffer
            public float foamTreshold;
            public float heightFoamDepth;
            public float foamTextureSpeed;
            public float foamTextureScale;
            public float minHeightTreshold;
            public float terrainDepthAttenuation;
            public float roughnessFactor;   
            public float roughnessMax;
            public float lowFrequencyTreshold;
            public float wavelengthAttenuationRatio;
            public float maxWaveHeight;
            /// <summary>
            /// Start offset of this material's waves in the shared wave buffer; waveCount entries
            /// follow it contiguously.
            /// </summary>
            public uint waveIndex;  // Should match the representation in water.hlsl (max wave count constant)
            public uint waveCount;  // Should match the representation in water.hlsl (max wave count constant)
        };

        /// <summary>
        /// Per-zone GPU record; rect and infinite zones use separate buffers of it, compacted by
        /// LoadWaterZones so accepted zones occupy the first entries.
        /// </summary>
        private struct WaterZoneData
        {
            public PackedTransform localToWorld; // tmp until precision fix on water ground
            /// <summary>
            /// (x, y, width, height) in the zone's local space; infinite zones get a square centred
            /// on the camera.
            /// </summary>
            public float4 bounds;
            public float2 tileDim;
            public uint zoneType; // Store type enum as uint to have better layout.
            /// <summary>
            /// Index into the material buffer as returned by GetWaterMaterialIndex.
            /// </summary>
            public uint materialId;
        };

        /// <summary>
        /// One wave entry; materials reference runs of these through waveIndex and waveCount.
        /// </summary>
        private struct WaveData
        {
            public float Amplitude;
            public float Frequency;
            public float Steepness;
            public float Speed;
            public float2 Direction;
        };

        /// <summary>
        /// Tile buffers shared by both culling passes, each sized to MaxTile; rect and infinite
        /// each own a final tile buffer, while the tmp, culling, corners and dispatch-args buffers
        /// are reused by whichever pass runs.
        /// </summary>
        private struct WaterTileMemory
        {
            public GraphicsBuffer rectTileDataBuffer;
            public GraphicsBuffer infiniteTileDataBuffer;
            public GraphicsBuffer tmpTileDataBuffer;
            public GraphicsBuffer cullingTileDataBuffer;
            public GraphicsBuffer tileCornersBuffer;
            public GraphicsBuffer indirectDispatchBuffer;
            
            /// <summary>
            /// Grows each buffer that is missing or smaller than count and leaves larger ones in
            /// place, so lowering MaxTile never shrinks memory; the indirect dispatch buffer always
            /// holds one IndirectDispatchArguments entry.
            /// </summary>
            public static void CreateOrResize(ref WaterTileMemory memory, int count)
            {
                CreateOrResize<PackedTileData>(ref memory.rectTileDataBuffer, count);
                CreateOrResize<PackedTileData>(ref memory.infiniteTileDataBuffer, count);
                CreateOrResize<PackedTileData>(ref memory.tmpTileDataBuffer, count);
                CreateOrResize<PackedTileData>(ref memory.cullingTileDataBuffer, count);
                CreateOrResize<TileCorners>(ref memory.tileCornersBuffer, count);
                CreateOrResize<IndirectDispatchArguments>(ref memory.indirectDispatchBuffer, 1, GraphicsBuffer.Target.IndirectArguments);
            }

            /// <summary>
            /// Used by the module's IsCreated; true only when all six buffers exist.
            /// </summary>
            public static bool IsCreated(in WaterTileMemory memory)
            {
                return memory.rectTileDataBuffer != null &&
                    memory.infiniteTileDataBuffer != null &&
                    memory.tmpTileDataBuffer != null &&
                    memory.cullingTileDataBuffer != null &&
                    memory.tileCornersBuffer != null &&
                    memory.indirectDispatchBuffer != null;
            }

            public static void Dispose(ref WaterTileMemory memory)
            {
                ReleaseGraphicsBuffer(ref memory.rectTileDataBuffer);
                ReleaseGraphicsBuffer(ref memory.infiniteTileDataBuffer);
                ReleaseGraphicsBuffer(ref memory.tmpTileDataBuffer);
                ReleaseGraphicsBuffer(ref memory.cullingTileDataBuffer);
                ReleaseGraphicsBuffer(ref memory.tileCornersBuffer);
                ReleaseGraphicsBuffer(ref memory.indirectDispatchBuffer);
            }


            /// <summary>
            /// A GraphicsBuffer has a fixed size, so growing means release and recreate without
            /// copying old contents. Example: a 1000-entry buffer asked for 1200 is replaced by a
            /// new 1200-entry one, while a request for 800 keeps it.
            /// </summary>
            private static void CreateOrResize<T>(ref GraphicsBuffer buffer, int count, GraphicsBuffer.Target target = GraphicsBuffer.Target.Structured) where T : unmanaged
            {
                if (buffer == null || buffer.count < count)
                {
                    if (buffer != null)
                    {
                        ReleaseGraphicsBuffer(ref buffer);
                    }

                    buffer = new GraphicsBuffer(target, count, UnsafeUtility.SizeOf<T>());
                    buffer.name = "WaterTileMemory";
                }
            }
        };

        /// <summary>
        /// Replaced by OnQualityChanged; buffer capacities, subdivision settings and the infinite
        /// far distance all come from it.
        /// </summary>
        private GCU3WaterQuality _quality;

        private WaterComputeKernels _kernels;

        /// <summary>
        /// CPU and GPU pairs filled each frame (zones, materials, waves) or on quality change
        /// (subdivision distances); the counter buffer's CPU side stays all zero and only serves to
        /// reset GPU counter slots.
        /// </summary>
        private WaterGPUBuffer<WaterZoneData> _rectWaterZoneBuffer;
        private WaterGPUBuffer<WaterZoneData> _infiniteWaterZoneBuffer;
        private WaterGPUBuffer<WaterMaterial> _waterMaterialBuffer;
        private WaterGPUBuffer<int> _counterBuffer;
        private WaterGPUBuffer<WaveData> _waveBuffer;
        private WaterGPUBuffer<float> _subdivideDistancesBuffer;

        /// <summary>
        /// One IndirectDrawIndexedArgs each, with indexCountPerInstance set in OnQualityChanged and
        /// the rest written on the GPU by CullWater's kernels; the AsyncIndirectBuffer wrappers
        /// around their gpu sides are what WaterCullingResult exposes.
        /// </summary>
        private WaterGPUBuffer<GraphicsBuffer.IndirectDrawIndexedArgs> _rectIndirectArgsBuffer;
        private WaterGPUBuffer<GraphicsBuffer.IndirectDrawIndexedArgs> _infiniteIndirectArgsBuffer;
        private AsyncIndirectBuffer _rectIndirectArgs;
        private AsyncIndirectBuffer _infiniteIndirectArgs;
        private WaterTileMemory _tileMemory;

        /// <summary>
        /// Allocated once in CreateInternal and reused every frame; the Vector4 arrays hold
        /// (normal, distance) and (absolute normal, 0) for the kernels.
        /// </summary>
        private Plane[] _frustumPlanes;
        private Vector4[] _frustumPlanesVector4;
        private Vector4[] _absFrustumPlanesVector4;
        private DrasarioSRPProfileMarker _marker;

        /// <summary>
        /// Allocated once; ExecuteInternal overwrites its data each frame and passes the same
        /// object as output.
        /// </summary>
        private WaterCullingResult _cullingResult;

        /// <summary>
        /// Compute shader that provides all six kernels and both local keywords.
        /// </summary>
        [SerializeField] private ComputeShader _generateTileDataComputeShader;
        /// <summary>
        /// Requests Hi-Z occlusion in the cull kernel; it takes effect only when input 0 provides a
        /// valid render texture.
        /// </summary>
        [SerializeField] private bool _useOcclusionCulling;

        const string GenerateTileDataShaderName = "GCU3WaterGenerateTiles";

        // Index of the graphics buffer we need to write to retrieve water culling results.
        // Done to allow using Graphic Buffer object in other modules down the pipeline.
        private const int SUBDIVISION_RESULT_INDEX_BUFFER = 2;
        /// <summary>
        /// Slot 0 also serves as a ping-pong counter during subdivision; CullWater clears it right
        /// before the cull kernel writes its visible-tile count there.
        /// </summary>
        private const int CULLING_RESULT_INDEX_BUFFER = 0;

        /// <summary>
        /// The arguments 2 and 1 equal the number of inputs and outputs declared in
        /// GetInputTypesInternal and GetOutputTypesInternal.
        /// </summary>
        private GCU3WaterCullingModule() : base(2, 1)
        {
        }

        /// <summary>
        /// Order matters: both indirect-args buffers must exist before OnQualityChanged writes
        /// their cpu[0], and OnQualityChanged is what creates the zone, material, wave and distance
        /// buffers and the tile memory. Returns true whatever happened; IsCreated reports real
        /// readiness.
        /// </summary>
        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            DrasarioSRPProfileMarker.Create(ref _marker, GCU3WaterDebugger.MarkerName);

            _rectIndirectArgsBuffer = WaterGPUBuffer<GraphicsBuffer.IndirectDrawIndexedArgs>.Create(1, GraphicsBuffer.Target.IndirectArguments);
            _rectIndirectArgs = AsyncIndirectBuffer.Create(_rectIndirectArgsBuffer.gpu);
            _infiniteIndirectArgsBuffer = WaterGPUBuffer<GraphicsBuffer.IndirectDrawIndexedArgs>.Create(1, GraphicsBuffer.Target.IndirectArguments);
            _infiniteIndirectArgs = AsyncIndirectBuffer.Create(_infiniteIndirectArgsBuffer.gpu);

            // Three counter slots (see SUBDIVISION_RESULT_INDEX_BUFFER and
            // CULLING_RESULT_INDEX_BUFFER); these zeros are the source CullWater uploads to clear
            // slots.
            _counterBuffer = WaterGPUBuffer<int>.Create(3, GraphicsBuffer.Target.Structured);
            _counterBuffer.cpu[0] = 0;
            _counterBuffer.cpu[1] = 0;
            _counterBuffer.cpu[2] = 0;

            _kernels = WaterComputeKernels.Create(_generateTileDataComputeShader);

            _frustumPlanes = new Plane[6];
            _frustumPlanesVector4 = new Vector4[6];
            _absFrustumPlanesVector4 = new Vector4[6];

            // Subscribed before the first call so later quality switches resize buffers and
            // recompute distances; DestroyInternal unsubscribes.
            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;

            OnQualityChanged();

            _cullingResult = new WaterCullingResult();
            
            return true;
        }

        /// <summary>
        /// Checks every resource that CreateInternal and OnQualityChanged build, including the
        /// kernel keywords, so a missing kernel makes the module report not created.
        /// </summary>
        public override bool IsCreated()
        {
            return WaterComputeKernels.IsValid(_kernels)
                    && WaterGPUBuffer<WaterZoneData>.IsCreated(_rectWaterZoneBuffer)
                    && WaterGPUBuffer<WaterZoneData>.IsCreated(_infiniteWaterZoneBuffer)
                    && WaterGPUBuffer<WaterMaterial>.IsCreated(_waterMaterialBuffer)
                    && WaterGPUBuffer<int>.IsCreated(_counterBuffer)
                    && WaterGPUBuffer<WaveData>.IsCreated(_waveBuffer)
                    && WaterGPUBuffer<float>.IsCreated(_subdivideDistancesBuffer)
                    && WaterGPUBuffer<GraphicsBuffer.IndirectDrawIndexedArgs>.IsCreated(_rectIndirectArgsBuffer)
                    && WaterGPUBuffer<GraphicsBuffer.IndirectDrawIndexedArgs>.IsCreated(_infiniteIndirectArgsBuffer)
                    && AsyncIndirectBuffer.IsValid(_rectIndirectArgs)
                    && AsyncIndirectBuffer.IsValid(_infiniteIndirectArgs)
                    && WaterTileMemory.IsCreated(_tileMemory)
                    && DrasarioSRPProfileMarker.IsValid(_marker)
                    && _cullingResult != null;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // Unsubscribes first, so a quality change during teardown cannot recreate buffers
            // through OnQualityChanged's Validate calls.
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;

            WaterComputeKernels.Dispose(ref _kernels);

            WaterGPUBuffer<WaterZoneData>.Dispose(ref _rectWaterZoneBuffer);
            WaterGPUBuffer<WaterZoneData>.Dispose(ref _infiniteWaterZoneBuffer);
            WaterGPUBuffer<WaterMaterial>.Dispose(ref _waterMaterialBuffer);
            WaterGPUBuffer<int>.Dispose(ref _counterBuffer);
            WaterGPUBuffer<WaveData>.Dispose(ref _waveBuffer);
            WaterGPUBuffer<float>.Dispose(ref _subdivideDistancesBuffer);
            WaterGPUBuffer<GraphicsBuffer.IndirectDrawIndexedArgs>.Dispose(ref _rectIndirectArgsBuffer);
            AsyncIndirectBuffer.Dispose(ref _rectIndirectArgs);
            WaterGPUBuffer<GraphicsBuffer.IndirectDrawIndexedArgs>.Dispose(ref _infiniteIndirectArgsBuffer);
            AsyncIndirectBuffer.Dispose(ref _infiniteIndirectArgs);

            WaterTileMemory.Dispose(ref _tileMemory);

            _frustumPlanes = null;
            _frustumPlanesVector4 = null;
            _absFrustumPlanesVector4 = null;

            DrasarioSRPProfileMarker.Destroy(ref _marker);

            _cullingResult = null;
        }

        /// <summary>
        /// Publishes an empty Custom output whose stride is the size of a GCHandle, the same output
        /// type GetOutputTypesInternal declares, before deferring to the base bypass;
        /// ExecuteInternal also ends here when no water zone is registered.
        /// </summary>
        protected override bool ByPassInternal(ref ScriptableRenderContext context, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            outputs[0] = new GraphicsData(GraphicsDataType.Custom)
                         {
                             stride = UnsafeUtility.SizeOf<GCHandle>()
                         };

            return base.ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
        }

        /// <summary>
        /// Per frame: fetch the command buffer, read the optional Hi-Z input, bail to the bypass
        /// when no zone exists, prepare frustum planes, upload materials and zones, then record the
        /// infinite and rect culling passes and publish the result. It returns false itself only
        /// when no command buffer is available.
        /// </summary>
        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            CommandBufferData commandBufferData = GetCommandBuffer(moduleParams, in inputs[1]);
            CommandBuffer cmdBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);

            if (cmdBuffer == null) { return false; }

            // Stays Invalid unless input 0 is connected, which keeps CullWater's occlusion branch
            // off.
            RenderTextureData renderTextureData = RenderTextureData.Invalid;

            const int hizInputIndex = 0;
            if (inputs[hizInputIndex].valid)
            {
                renderTextureData = GetData<RenderTextureData>(moduleParams, in inputs[hizInputIndex]);
            }

            // Both lists null or empty means nothing to cull; one non-empty list is enough to
            // continue.
            if((GCU3WaterZone.InstancesRect == null || GCU3WaterZone.InstancesRect.Count <= 0) &&
                (GCU3WaterZone.InstancesInfinite == null || GCU3WaterZone.InstancesInfinite.Count <= 0))
            {
                return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }

            UnityEngine.Camera camera = moduleParams.camera;

            // Fills the six reused planes from the camera.
            ExtractFrustumPlanes(camera, _frustumPlanes);

            // Packs each plane as (normal, distance) plus a second copy made of the absolute
            // normal components with w zero; both arrays go to the subdivide and cull kernels.
            for (int i = 0; i < 6; ++i)
            {
                _frustumPlanesVector4[i] = new Vector4(_frustumPlanes[i].normal.x, _frustumPlanes[i].normal.y, _frustumPlanes[i].normal.z, _frustumPlanes[i].distance);
                _absFrustumPlanesVector4[i] = new Vector4(Mathf.Abs(_frustumPlanes[i].normal.x), Mathf.Abs(_frustumPlanes[i].normal.y), Mathf.Abs(_frustumPlanes[i].normal.z), 0);
            }

            DrasarioSRPProfileMarker.Begin(ref _marker, cmdBuffer);

            // Material count is read before LoadWaterZones, which may append materials through
            // GetWaterMaterialIndex; entries appended there are uploaded on a later frame, when
            // the count is read again.
            int waterMaterialCount = GCU3WaterZone.InstancesMaterials.Count;
            // MaxWavesDisplayed caps the number of waves taken from each material.
            LoadWaterMaterials(cmdBuffer, ref _waterMaterialBuffer, waterMaterialCount, ref _waveBuffer, _quality.MaxWavesDisplayed);

            // Zone counts come back already reduced by the zones rejected for a missing material
            // or for the camera masks.
            LoadWaterZones(moduleParams.srpCamera,
                           cmdBuffer,
                           _quality.InfiniteFarDistance,
                           _frustumPlanesVector4,
                           _absFrustumPlanesVector4,
                           ref _rectWaterZoneBuffer,
                           ref _infiniteWaterZoneBuffer,
                           out int rectWaterZoneCount,
                           out int infiniteWaterZoneCount);


            // Infinite water
            cmdBuffer.EnableKeyword(in GlobalKeywords.DrasarioWaterInfinite);
            {
                // The global keyword set just above selects the infinite variant for this pass; an
                // empty zone list skips recording but the keyword is still toggled on and off.
                if (infiniteWaterZoneCount > 0)
                {
                    CullWater(cmdBuffer,
                              camera,
                              renderTextureData,
                              _kernels,
                              _tileMemory,
                              ref _counterBuffer,
                              _infiniteWaterZoneBuffer.gpu,
                              _waterMaterialBuffer.gpu,
                              _subdivideDistancesBuffer.gpu,
                              _infiniteIndirectArgsBuffer.gpu,
                              _frustumPlanesVector4,
                              _absFrustumPlanesVector4,
                              infiniteWaterZoneCount,
                              _quality.MaxSubdivision,
                              _quality.MaxTileResolution,
                              _useOcclusionCulling,
                              Type.Infinite);
                }
            }
            // Must be turned off before the rect pass below, which shares the same kernels.
            cmdBuffer.DisableKeyword(in GlobalKeywords.DrasarioWaterInfinite);

            // Rect water culling
            {
                // The rect pass reuses the scratch tile buffers and counter slots of the infinite
                // pass; it is recorded after it in the same command buffer, so the GPU runs them
                // in that order.
                if (rectWaterZoneCount > 0)
                {
                    CullWater(cmdBuffer,
                              camera,
                              renderTextureData,
                              _kernels,
                              _tileMemory,
                              ref _counterBuffer,
                              _rectWaterZoneBuffer.gpu,
                              _waterMaterialBuffer.gpu,
                              _subdivideDistancesBuffer.gpu,
                              _rectIndirectArgsBuffer.gpu,
                              _frustumPlanesVector4,
                              _absFrustumPlanesVector4,
                              rectWaterZoneCount,
                              _quality.MaxSubdivision,
                              _quality.MaxTileResolution,
                              _useOcclusionCulling,
                              Type.Rect);
                }
            }
            DrasarioSRPProfileMarker.End(ref _marker, cmdBuffer);
            
            // Counts are the CPU-side accepted-zone counts, not tile counts; tile data stays in
            // the per-type buffer CullWater filled, and all buffers remain owned by this module.
            _cullingResult.data = new WaterCullingResult.Data()
                                  {
                                      infinite = new WaterCullingResult.WaterCullingOutput()
                                                 {
                                                     waterZoneCount = (uint)infiniteWaterZoneCount,
                                                     indirectArgsBuffer = _infiniteIndirectArgs,
                                                     tileDataBuffer = _tileMemory.infiniteTileDataBuffer,
                                                     waterZoneBuffer = _infiniteWaterZoneBuffer.gpu
                                                 },
                                      rect = new WaterCullingResult.WaterCullingOutput()
                                             {
                                                 waterZoneCount = (uint)rectWaterZoneCount,
                                                 indirectArgsBuffer = _rectIndirectArgs,
                                                 tileDataBuffer = _tileMemory.rectTileDataBuffer,
                                                 waterZoneBuffer = _rectWaterZoneBuffer.gpu
                                             },
                                      waterMaterialBuffer = _waterMaterialBuffer.gpu,
                                      waveBuffer = _waveBuffer.gpu,
                                  };
            // Hands the reused result object to CreateData to fill output 0.
            outputs[0] = CreateData(moduleParams, _cullingResult);
            
            return true;
        }

        /// <summary>
        /// Both inputs are optional: index 0 is the Hi-Z texture and index 1 the command buffer,
        /// matching the indices ExecuteInternal reads.
        /// </summary>
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, isOptional: true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, isOptional: true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.Custom;
        }

        /// <summary>
        /// Runs from CreateInternal and on every quality change. Grows, never shrinks, the buffers
        /// to the new limits, recomputes subdivision distances, resets both draw-arg records with
        /// instanceCount 0 and grows tile memory; uploads here use immediate SetData rather than
        /// the command buffer.
        /// </summary>
        private void OnQualityChanged()
        {
            _quality = GraphicsQuality.GetQuality<GCU3WaterQuality>();

            WaterGPUBuffer<WaveData>.Validate(ref _waveBuffer, _quality.MaxWaves);
            WaterGPUBuffer<WaterMaterial>.Validate(ref _waterMaterialBuffer, _quality.MaxWaterMaterial);
            WaterGPUBuffer<WaterZoneData>.Validate(ref _rectWaterZoneBuffer, _quality.MaxWaterZone);
            WaterGPUBuffer<WaterZoneData>.Validate(ref _infiniteWaterZoneBuffer, _quality.MaxWaterZone);

            WaterGPUBuffer<float>.Validate(ref _subdivideDistancesBuffer, _quality.MaxSubdivision);
            // Ratio of minimum to maximum distance, base of the geometric ramp: min 10 and max
            // 1000 give 0.01.
            float percent = _quality.ResMinDistanceInMeters / _quality.ResMaxDistanceInMeters;
            _subdivideDistancesBuffer.cpu[0] = _quality.ResMinDistanceInMeters;
            // Each level blends a geometric ramp max·percent^factor with a linear ramp from max
            // toward min by ResLambda, which Mathf.Lerp clamps to [0,1]; factor falls to 0, so the
            // last level lands on max. Example with min 10, max 1000, MaxSubdivision 3, lambda
            // 0.5: i=1 gives factor 0.5, geometric 100, linear 505, distance 302.5; i=2 gives
            // factor 0 and 1000, so the buffer holds [10, 302.5, 1000]. With MaxSubdivision 1 only
            // index 0 is set.
            for (int i = 1; i < _quality.MaxSubdivision; i++)
            {
                float factor = (_quality.MaxSubdivision - 1 - i) / (float)(_quality.MaxSubdivision - 1);
                _subdivideDistancesBuffer.cpu[i] = Mathf.Lerp(
                    _quality.ResMaxDistanceInMeters * Mathf.Pow(percent, factor),
                    _quality.ResMaxDistanceInMeters
                + (_quality.ResMinDistanceInMeters - _quality.ResMaxDistanceInMeters) * factor,
                    _quality.ResLambda);
            }
            WaterGPUBuffer<float>.Upload(ref _subdivideDistancesBuffer);

            // Six indices per cell of a PatchResolution by PatchResolution grid; resolution 16
            // gives 16·16·6 = 1536.
            uint indexCountPerInstance = (uint)(_quality.PatchResolution * _quality.PatchResolution * 6);
            // instanceCount starts at 0 and is written on the GPU by CullWater's kernels; the same
            // per-instance index count serves rect and infinite draws.
            _rectIndirectArgsBuffer.cpu[0] = new GraphicsBuffer.IndirectDrawIndexedArgs()
            {
                indexCountPerInstance = indexCountPerInstance,
                instanceCount = 0,
                baseVertexIndex = 0,
                startIndex = 0,
                startInstance = 0
            };
            WaterGPUBuffer<GraphicsBuffer.IndirectDrawIndexedArgs>.Upload(ref _rectIndirectArgsBuffer);

            _infiniteIndirectArgsBuffer.cpu[0] = new GraphicsBuffer.IndirectDrawIndexedArgs()
            {
                indexCountPerInstance = indexCountPerInstance,
                instanceCount = 0,
                baseVertexIndex = 0,
                startIndex = 0,
                startInstance = 0
            };
            WaterGPUBuffer<GraphicsBuffer.IndirectDrawIndexedArgs>.Upload(ref _infiniteIndirectArgsBuffer);

            // Every tile buffer holds MaxTile entries, shared by both passes.
            WaterTileMemory.CreateOrResize(ref _tileMemory, _quality.MaxTile);
        }

        /// <summary>
        /// Records the whole tile pipeline for one zone type into cmdBuffer: seed tiles, subdivide
        /// maxSubdivision times, cull, then build draw sizes and LOD transitions. The subdivide,
        /// cull and LOD kernels are dispatched indirectly from counts the GPU wrote, with small
        /// single-group kernels turning counters into dispatch and draw arguments, so the CPU never
        /// reads tile counts back.
        /// </summary>
        private static void CullWater(CommandBuffer cmdBuffer,
                                      UnityEngine.Camera camera,
                                      in RenderTextureData hizRenderTexture,
                                      in WaterComputeKernels kernels,
                                      in WaterTileMemory tileMemory,
                                      ref WaterGPUBuffer<int> counterBuffer,
                                      GraphicsBuffer waterZoneBuffer,
                                      GraphicsBuffer waterMaterialBuffer,
                                      GraphicsBuffer subdivideDistancesBuffer,
                                      GraphicsBuffer indirectArgsBuffer,
                                      Vector4[] frustumPlanesVector4,
                                      Vector4[] absFrustumPlanesVector4,
                                      int waterZoneCount,
                                      int maxSubdivision,
                                      int maxTileResolution,
                                      bool useOcclusionCulling,
                                      Type type)
        {
            // All kernels come from this one shader (see WaterComputeKernels.Create), so
            // parameters set on it are seen by every kernel.
            ComputeShader shader = kernels.generateFirstTilesKernel.ComputeShader;

            cmdBuffer.SetComputeIntParam(shader, Uniforms.MaxSubdivisionCountProperty, maxSubdivision);
            cmdBuffer.SetComputeIntParam(shader, Uniforms.MaxTileResolutionProperty, maxTileResolution);

            // Per-type buffer: seeded with the first tiles and, after culling, holding the visible
            // tiles that WaterCullingResult exposes.
            GraphicsBuffer tileDataBuffer = (type == Type.Infinite) ? tileMemory.infiniteTileDataBuffer : tileMemory.rectTileDataBuffer;

            // Generate first tiles based on water zones
            cmdBuffer.BeginSample("Generate Water Tiles");
            {
                ComputeKernel computeKernel = kernels.generateFirstTilesKernel;

                // Uploads all three zeroed CPU counter slots, clearing every GPU counter before
                // seeding.
                WaterGPUBuffer<int>.Upload(ref counterBuffer, cmdBuffer);
                computeKernel.SetComputeBufferParam(cmdBuffer, Uniforms.CounterBufferProperty, counterBuffer.gpu);
                computeKernel.SetComputeBufferParam(cmdBuffer, Uniforms.WaterMaterialBufferProperty, waterMaterialBuffer);
                computeKernel.SetComputeBufferParam(cmdBuffer, Uniforms.WaterZoneDataBufferProperty, waterZoneBuffer);
                computeKernel.SetComputeBufferParam(cmdBuffer, Uniforms.ATileDataBufferProperty, tileDataBuffer);
                cmdBuffer.SetComputeIntParam(computeKernel.ComputeShader, Uniforms.WaterZoneCountProperty, waterZoneCount);

                // Sized from waterZoneCount along x; only the zone count is known on the CPU, so
                // later stages size themselves from GPU counters.
                computeKernel.CeilDispatch(cmdBuffer, waterZoneCount, 1, 1);
            }
            cmdBuffer.EndSample("Generate Water Tiles");

            // Subdivide tiles
            cmdBuffer.BeginSample("Subdivide");
            {
                // Ping-pong pair: each level reads currentTileDataBuffer and writes
                // cTileDataBuffer, then the two swap; tileDataBuffer starts as input, so the
                // seeded tiles feed level 0.
                GraphicsBuffer currentTileDataBuffer = tileDataBuffer;
                GraphicsBuffer cTileDataBuffer = tileMemory.tmpTileDataBuffer;

                // Counter slots alternate with the level: level 0 reads slot 0 and writes slot 1,
                // level 1 reads 1 and writes 0, so with maxSubdivision 3 the inputs are 0, 1, 0.
                // The kernel is also bound to cullingTileDataBuffer as its final output, whose
                // count the constants place in slot 2.
                for (int subLevel = 0; subLevel < maxSubdivision; subLevel++)
                {
                    // Copies CPU slot 0, always zero, into this level's output slot, clearing it
                    // before the kernel writes it.
                    WaterGPUBuffer<int>.Upload(ref counterBuffer, cmdBuffer, 0, (uint)(subLevel + 1) % 2, 1);

                    // Turns the input slot's count into the indirect dispatch arguments used
                    // below.
                    DispatchFillDispatchBuffer(cmdBuffer,
                                               kernels.computeIndirectDispatchSizeKernel,
                                               tileMemory.indirectDispatchBuffer,
                                               counterBuffer.gpu,
                                               subLevel % 2);

                    cmdBuffer.BeginSample("Subdivision");
                    {
                        ComputeKernel computeKernel = kernels.subdivideOrValidateKernel;
                        // Set on the shared shader; these overwrite the InputCounter that
                        // DispatchFillDispatchBuffer set just before.
                        cmdBuffer.SetComputeIntParam(computeKernel.ComputeShader, Uniforms.InputCounterProperty, subLevel % 2);
                        cmdBuffer.SetComputeIntParam(computeKernel.ComputeShader, Uniforms.OutputCounterProperty, (subLevel + 1) % 2);
                        cmdBuffer.SetComputeIntParam(computeKernel.ComputeShader, Uniforms.SubLevelProperty, subLevel);


                        // Input/Output buffers
                        computeKernel.SetComputeBufferParam(cmdBuffer, Uniforms.WaterMaterialBufferProperty, waterMaterialBuffer);
                        computeKernel.SetComputeBufferParam(cmdBuffer, Uniforms.WaterZoneDataBufferProperty, waterZoneBuffer);
                        computeKernel.SetComputeBufferParam(cmdBuffer, Uniforms.SubdivideDistancesProperty, subdivideDistancesBuffer);

                        computeKernel.SetComputeBufferParam(cmdBuffer, Uniforms.ATileDataBufferProperty, currentTileDataBuffer);
                        computeKernel.SetComputeBufferParam(cmdBuffer, Uniforms.BTileDataBufferProperty, cTileDataBuffer);
                        computeKernel.SetComputeBufferParam(cmdBuffer, Uniforms.FinalTileDataBufferProperty, tileMemory.cullingTileDataBuffer);
                        computeKernel.SetComputeBufferParam(cmdBuffer, Uniforms.CounterBufferProperty, counterBuffer.gpu);
                        cmdBuffer.SetComputeVectorArrayParam(computeKernel.ComputeShader, Uniforms.FrustumPlanesProperty, frustumPlanesVector4);
                        cmdBuffer.SetComputeVectorArrayParam(computeKernel.ComputeShader, Uniforms.AbsFrustumPlanesProperty, absFrustumPlanesVector4);

                        // Group count comes from indirectDispatchBuffer as written by the args
                        // kernel above.
                        computeKernel.DispatchIndirect(cmdBuffer, tileMemory.indirectDispatchBuffer, 0);
                    }
                    cmdBuffer.EndSample("Subdivision");

                    // Swap buffers
                    (currentTileDataBuffer, cTileDataBuffer) = (cTileDataBuffer, currentTileDataBuffer);
                }
            }
            cmdBuffer.EndSample("Subdivide");

            // Cull water tiles
            DispatchFillDispatchBuffer(cmdBuffer,
                                       kernels.computeIndirectDispatchSizeKernel,
                                       tileMemory.indirectDispatchBuffer,
                                       counterBuffer.gpu,
                                       SUBDIVISION_RESULT_INDEX_BUFFER);

            // Cull pass: the dispatch args were just built from slot 2, the tiles collected in
            // cullingTileDataBuffer during subdivision; survivors go back into tileDataBuffer with
            // their count in slot 0.
            cmdBuffer.BeginSample("Cull Water Tiles");
            {
                ComputeKernel computeKernel = kernels.cullWaterTilesKernel;

                //Buffers
                cmdBuffer.SetComputeIntParam(computeKernel.ComputeShader, Uniforms.InputCounterProperty, SUBDIVISION_RESULT_INDEX_BUFFER);
                cmdBuffer.SetComputeIntParam(computeKernel.ComputeShader, Uniforms.OutputCounterProperty, CULLING_RESULT_INDEX_BUFFER);
                cmdBuffer.SetComputeVectorArrayParam(computeKernel.ComputeShader, Uniforms.FrustumPlanesProperty, frustumPlanesVector4);
                cmdBuffer.SetComputeVectorArrayParam(computeKernel.ComputeShader, Uniforms.AbsFrustumPlanesProperty, absFrustumPlanesVector4);

                // Hi-Z occlusion runs only when input 0 gave a valid texture and
                // _useOcclusionCulling is set; the local keyword selects the occlusion variant and
                // is turned off again after the dispatch.
                if (hizRenderTexture.IsValid & useOcclusionCulling)
                {
                    cmdBuffer.EnableKeyword(computeKernel.ComputeShader, in kernels.drasarioWaterUseOcclusionCulling);
                    computeKernel.SetComputeTextureParam(cmdBuffer, Uniforms.HiZOcclusionTextureProperty, hizRenderTexture.RenderTargetID);

                    // Packs (1/width, 1/height, width, height); a 1024 by 512 texture gives
                    // (0.0009765625, 0.001953125, 1024, 512).
                    cmdBuffer.SetComputeVectorParam(computeKernel.ComputeShader,
                                                    Uniforms.HiZOcclusionTextureSizeProperty,
                                                    new Vector4(1f / hizRenderTexture.Descriptor.width,
                                                                1f / hizRenderTexture.Descriptor.height,
                                                                hizRenderTexture.Descriptor.width,
                                                                hizRenderTexture.Descriptor.height));
                }


                // Slot 0 is cleared only now, after the slot-2 args were built, since it served as
                // a subdivision counter until the loop ended.
                WaterGPUBuffer<int>.Upload(ref counterBuffer, cmdBuffer, 0, 0, 1);
                computeKernel.SetComputeBufferParam(cmdBuffer, Uniforms.TileCornersBufferProperty, tileMemory.tileCornersBuffer);
                computeKernel.SetComputeBufferParam(cmdBuffer, Uniforms.IndirectDrawArgsBufferProperty, indirectArgsBuffer);
                // Reads the subdivided tiles and writes visible ones into tileDataBuffer,
                // overwriting the tiles the subdivision loop left there.
                computeKernel.SetComputeBufferParam(cmdBuffer, Uniforms.ATileDataBufferProperty, tileMemory.cullingTileDataBuffer);
                computeKernel.SetComputeBufferParam(cmdBuffer, Uniforms.FinalTileDataBufferProperty, tileDataBuffer);
                computeKernel.SetComputeBufferParam(cmdBuffer, Uniforms.CounterBufferProperty, counterBuffer.gpu);
                computeKernel.SetComputeBufferParam(cmdBuffer, Uniforms.WaterZoneDataBufferProperty, waterZoneBuffer);
                computeKernel.SetComputeBufferParam(cmdBuffer, Uniforms.WaterMaterialBufferProperty, waterMaterialBuffer);

                computeKernel.DispatchIndirect(cmdBuffer, tileMemory.indirectDispatchBuffer, 0);

                // Mirrors the enable above so the keyword does not carry into the next CullWater
                // call.
                if (hizRenderTexture.IsValid & useOcclusionCulling)
                {
                    cmdBuffer.DisableKeyword(computeKernel.ComputeShader, in kernels.drasarioWaterUseOcclusionCulling);
                }
            }
            cmdBuffer.EndSample("Cull Water Tiles");

            // Generate indirectDispatchArg buffer
            cmdBuffer.SetComputeIntParam(shader, Uniforms.InputCounterProperty, 0);
            // Rebuilds the dispatch args from slot 0, the visible-tile count, for the LOD
            // transition kernel.
            DispatchFillDispatchBuffer(cmdBuffer,
                                       kernels.computeIndirectDispatchSizeKernel,
                                       tileMemory.indirectDispatchBuffer,
                                       counterBuffer.gpu,
                                       CULLING_RESULT_INDEX_BUFFER);

            // Single-group kernel given only the draw args and the counter buffer, so the draw
            // arguments are derived on the GPU from the counters with no CPU readback here.
            cmdBuffer.BeginSample("Compute Indirect Draw Size");
            {
                ComputeKernel computeKernel = kernels.computeIndirectDrawSizeKernel;

                computeKernel.SetComputeBufferParam(cmdBuffer, Uniforms.IndirectDrawArgsBufferProperty, indirectArgsBuffer);
                computeKernel.SetComputeBufferParam(cmdBuffer, Uniforms.CounterBufferProperty, counterBuffer.gpu);

                computeKernel.Dispatch(cmdBuffer, 1, 1, 1);
            }
            cmdBuffer.EndSample("Compute Indirect Draw Size");

            cmdBuffer.BeginSample("Fill LOD Transition");
            {
                // Dispatched with the slot-0 args built above, over the visible tiles in
                // tileDataBuffer, with zone data and the tile corners buffer bound.
                ComputeKernel computeKernel = kernels.fillLODTransitionKernel;

                computeKernel.SetComputeBufferParam(cmdBuffer, Uniforms.FinalTileDataBufferProperty, tileDataBuffer);
                computeKernel.SetComputeBufferParam(cmdBuffer, Uniforms.CounterBufferProperty, counterBuffer.gpu);

                computeKernel.SetComputeBufferParam(cmdBuffer, Uniforms.WaterZoneDataBufferProperty, waterZoneBuffer);

                computeKernel.SetComputeBufferParam(cmdBuffer, Uniforms.TileCornersBufferProperty, tileMemory.tileCornersBuffer);
                computeKernel.DispatchIndirect(cmdBuffer, tileMemory.indirectDispatchBuffer, 0);
            } 

            cmdBuffer.EndSample("Fill LOD Transition");
        }

        /// <summary>
        /// Dispatches the single-group args kernel that reads counter slot inputCounter and writes
        /// indirectDispatchBuffer. InputCounter is set on the shared shader, so the caller's next
        /// kernel sees this value unless it sets its own.
        /// </summary>
        private static void DispatchFillDispatchBuffer(
            CommandBuffer cmdBuffer,
            ComputeKernel kernel,
            GraphicsBuffer indirectDispatchBuffer,
            GraphicsBuffer counterBuffer,
            int inputCounter)
        {
            cmdBuffer.BeginSample("Compute dispatch args");

            cmdBuffer.SetComputeIntParam(kernel.ComputeShader, Uniforms.InputCounterProperty, inputCounter);
            kernel.SetComputeBufferParam(cmdBuffer, Uniforms.IndirectDispatchBufferProperty, indirectDispatchBuffer);
            kernel.SetComputeBufferParam(cmdBuffer, Uniforms.CounterBufferProperty, counterBuffer);
            kernel.Dispatch(cmdBuffer, 1, 1, 1);

            cmdBuffer.EndSample("Compute dispatch args");
        }

        /// <summary>
        /// Packs each non-null registered material into waterMaterialDatas at its list index and
        /// lays out their waves back to back in waveDatas, recording each material's start and
        /// count; both arrays are then uploaded through the command buffer.
        /// </summary>
        private static void LoadWaterMaterials(
            CommandBuffer cmdBuffer,
            ref WaterGPUBuffer<WaterMaterial> waterMaterialDatas,
            int materialCount,
            ref WaterGPUBuffer<WaveData> waveDatas,
            int maxWavesDisplayed)
        {
            // Grows with 5% headroom only when the GPU side is too small.
            WaterGPUBuffer<WaterMaterial>.ResizeIfNeeded(ref waterMaterialDatas, materialCount);

            // Running offset into the shared wave buffer; null materials take no range.
            int currentWaveIndex = 0;
            for (int i = 0; i < materialCount; ++i)
            {
                // Null entries leave their material slot unwritten this frame.
                if (GCU3WaterZone.InstancesMaterials[i] == null)
                    continue;
                
                GCU3WaterMaterial material = GCU3WaterZone.InstancesMaterials[i];

                // A material with 6 waves and a cap of 4 uploads only its first 4.
                int waveCount = math.min(material.Waves.Length, maxWavesDisplayed);

                // Color.linear converts the gamma-space colours to linear before they reach the
                // shader.
                Color waterColor = material.TransparencyColor.linear;
                Color scatteringColor = material.ScatteringColor.linear;

                // outScatteringCoeff is -log2(0.02)/AbsorptionDistance, about 5.644/distance, so
                // that 2^(-coeff·AbsorptionDistance) equals 0.02; a distance of 10 gives about
                // 0.5644. Other fields are stored transformed: 1 - MaxAttenuation, 1 /
                // WavelengthAttenuationRatio and RoughnessFactor / RougnessDividor.
                waterMaterialDatas.cpu[i] = new WaterMaterial()
                {
                    transparencyColor = new float4(waterColor.r,
                                                   waterColor.g,
                                                   waterColor.b,
                                                   waterColor.a),
                    outScatteringCoeff = -Mathf.Log(0.02f, 2) / material.AbsorptionDistance,
                    maxRefractionDistance = material.MaxRefractionDistance,
                    scatteringColor = new float4(scatteringColor.r,
                                                 scatteringColor.g,
                                                 scatteringColor.b,
                                                 scatteringColor.a),
                    ambientScattering = material.AmbientScattering,
                    heightScattering = material.HeightScattering,
                    displacementScattering = material.DisplacementScattering,
                    groundPlaneDistance = material.GroundPlaneDistance,
                    enableFoam = material.EnableFoam ? 1f : 0.0f,
                    foamTreshold = material.FoamTreshold,
                    heightFoamDepth = material.HeightFoamDepth,
                    foamTextureScale = material.FoamTextureScale,
                    foamTextureSpeed = material.FoamTextureSpeed,
                    minHeightTreshold = 1 - material.MaxAttenuation,
                    terrainDepthAttenuation = material.TerrainDepthAttenuation,
                    maxWaveHeight = material.MaxWaveHeight,
                    roughnessFactor = material.RoughnessFactor / material.RougnessDividor,
                    roughnessMax = material.RoughnessMax,
                    lowFrequencyTreshold = material.LowFrequencyNormalTreshold,
                    wavelengthAttenuationRatio = 1.0f / material.WavelengthAttenuationRatio,
                    waveIndex = (uint)currentWaveIndex,
                    waveCount = (uint)waveCount
                };

                // Wave entries needed up to and including this material; the buffer grows to hold
                // them before the writes below.
                int oldWaveSize = currentWaveIndex + waveCount;
                WaterGPUBuffer<WaveData>.ResizeIfNeeded(ref waveDatas, oldWaveSize);
                for (int j = 0; j < waveCount; ++j)
                {
                    // StopWaves keeps amplitude, frequency and direction but multiplies speed by
                    // 0.
                    waveDatas.cpu[currentWaveIndex + j] = new WaveData()
                                                          {
                                                              Amplitude = material.Waves[j].Amplitude,
                                                              Frequency = material.Waves[j].Frequency,
                                                              Steepness = material.Waves[j].Steepness,
                                                              Speed = (material.StopWaves ? 0 : 1) * material.Waves[j].Speed,
                                                              Direction = material.Waves[j].Direction
                                                          };
                }

                currentWaveIndex += waveCount;
            }

            // Uploads the whole CPU arrays, including slots past the used count.
            WaterGPUBuffer<WaterMaterial>.Upload(ref waterMaterialDatas, cmdBuffer);
            WaterGPUBuffer<WaveData>.Upload(ref waveDatas, cmdBuffer);
        }

        /// <summary>
        /// Fills the rect and infinite zone arrays for this camera, dropping zones without a
        /// material or outside the camera's rendering-layer or culling masks, and compacts
        /// survivors to the front. Example: four rect zones where zone 1 is rejected give zones 0,
        /// 2, 3 at indices 0, 1, 2 and a count of 3.
        /// </summary>
        private static void LoadWaterZones(DrasarioSRPCamera srpCamera,
                                           CommandBuffer cmdBuffer,
                                           float infiniteFarDistance,
                                           Vector4[] frustumPlanesVector4,
                                           Vector4[] absFrustumPlanesVector4,
                                           ref WaterGPUBuffer<WaterZoneData> rectWaterZoneDatas,
                                           ref WaterGPUBuffer<WaterZoneData> infiniteWaterZoneDatas,
                                           out int rectWaterZoneCount,
                                           out int infiniteWaterZoneCount)
        {
            // Capacity is sized for the full lists; the counts are reduced by the rejections at
            // the end.
            rectWaterZoneCount = GCU3WaterZone.InstancesRect.Count;
            infiniteWaterZoneCount = GCU3WaterZone.InstancesInfinite.Count;

            WaterGPUBuffer<WaterZoneData>.ResizeIfNeeded(ref rectWaterZoneDatas, rectWaterZoneCount);
            WaterGPUBuffer<WaterZoneData>.ResizeIfNeeded(ref infiniteWaterZoneDatas, infiniteWaterZoneCount);

            int rejectedRectWaterZone = 0;
            int rejectedInfiniteWaterZone = 0;

            for (int id = 0; id < rectWaterZoneCount; ++id)
            {
                GCU3WaterZone waterZone = GCU3WaterZone.InstancesRect[id];

                if (waterZone.WaterMaterial == null)
                {
                    rectWaterZoneDatas.cpu[id] = default;
                    rejectedRectWaterZone++;
                    continue;
                }

                // Bypass zone that do not passed culling rendering layer mask.
                if ((((int) waterZone.RenderingLayer) & srpCamera.RenderingLayerMask) == 0 ||
                    srpCamera.Camera.cullingMask >= 0 && ((1 << waterZone.gameObject.layer) & srpCamera.Camera.cullingMask) == 0)
                {
                    // Rejected when RenderingLayer shares no bit with the camera's
                    // RenderingLayerMask, or when the camera cullingMask excludes the GameObject
                    // layer; a negative cullingMask, such as -1 for every layer, skips the layer
                    // test.
                    rejectedRectWaterZone++;
                    continue;
                }

                // May append the zone's material to InstancesMaterials.
                int materialId = GetWaterMaterialIndex(waterZone);

                // Packs Bounds as (x, y, size.x, size.y).
                float4 localBounds = new float4(waterZone.Bounds.x,
                                                waterZone.Bounds.y,
                                                waterZone.Bounds.size.x,
                                                waterZone.Bounds.size.y);

                // Writes at id minus rejections so accepted zones stay contiguous; scale is fixed
                // at one, so the transform's scale never reaches the GPU record.
                rectWaterZoneDatas.cpu[id - rejectedRectWaterZone] = new WaterZoneData()
                {
                    localToWorld = PackedTransform.Create(waterZone.transform.position,
                                                          waterZone.transform.rotation,
                                                          Vector3.one),
                    bounds = localBounds,
                    materialId = (uint)materialId,
                    zoneType = (uint)GCU3WaterZone.WaterType.Rect
                };
            }

            for (int id = 0; id < infiniteWaterZoneCount; ++id)
            {
                GCU3WaterZone waterZone = GCU3WaterZone.InstancesInfinite[id];

                if (waterZone.WaterMaterial == null)
                {
                    infiniteWaterZoneDatas.cpu[id] = default;
                    rejectedInfiniteWaterZone++;
                    continue;
                }

                // Bypass zone that do not passed culling rendering layer mask.
                if ((((int)waterZone.RenderingLayer) & srpCamera.RenderingLayerMask) == 0 ||
                    srpCamera.Camera.cullingMask >= 0 && ((1 << waterZone.gameObject.layer) & srpCamera.Camera.cullingMask) == 0)
                {
                    // Same mask test as for rect zones.
                    rejectedInfiniteWaterZone++;
                    continue;
                }

                int materialId = GetWaterMaterialIndex(waterZone);

                // Infinite water follows the camera in x and z but keeps the zone's height, with
                // no rotation.
                Vector3 infinitePosition = new Vector3(srpCamera.transform.position.x,
                                                       waterZone.transform.position.y,
                                                       srpCamera.transform.position.z);
                Quaternion infiniteRotation = Quaternion.identity;

                // Square from -far to +far around that position; an InfiniteFarDistance of 5000
                // gives (-5000, -5000, 10000, 10000).
                float4 infiniteBounds = new float4(-infiniteFarDistance,
                                                   -infiniteFarDistance,
                                                   infiniteFarDistance * 2,
                                                   infiniteFarDistance * 2);

                infiniteWaterZoneDatas.cpu[id - rejectedInfiniteWaterZone] = new WaterZoneData()
                {
                    localToWorld = PackedTransform.Create(infinitePosition,
                                                          infiniteRotation,
                                                          Vector3.one),
                    bounds = infiniteBounds,
                    materialId = (uint)materialId,
                    zoneType = (uint)GCU3WaterZone.WaterType.Infinite
                };
            }

            // Final counts are the accepted zones, the number of valid leading entries in each
            // array.
            rectWaterZoneCount = rectWaterZoneCount - rejectedRectWaterZone;
            infiniteWaterZoneCount = infiniteWaterZoneCount - rejectedInfiniteWaterZone;
            
            WaterGPUBuffer<WaterZoneData>.Upload(ref rectWaterZoneDatas, cmdBuffer);
            WaterGPUBuffer<WaterZoneData>.Upload(ref infiniteWaterZoneDatas, cmdBuffer);

        }

        /// <summary>
        /// Returns the material's position in InstancesMaterials, appending it when absent; the
        /// lookup is a linear IndexOf, so its cost grows with the material count.
        /// </summary>
        private static int GetWaterMaterialIndex(GCU3WaterZone waterZone)
        {
            int materialId = GCU3WaterZone.InstancesMaterials.IndexOf(waterZone.WaterMaterial);
            if (materialId == -1)
            {
                GCU3WaterZone.InstancesMaterials.Add(waterZone.WaterMaterial);
                materialId = GCU3WaterZone.InstancesMaterials.Count - 1;
            }

            return materialId;
        }

        /// <summary>
        /// Pairs a persistent NativeArray staging copy with a GraphicsBuffer of the same element
        /// size; callers write cpu, then push it with one of the Upload overloads.
        /// </summary>
        private struct WaterGPUBuffer<T> where T : unmanaged
        {
            /// <summary>
            /// Headroom factor applied by ResizeIfNeeded.
            /// </summary>
            public const float BufferSizeMultiplier = 1.05f;

            public NativeArray<T> cpu;
            public GraphicsBuffer gpu;

            /// <summary>
            /// Both sides start with count elements; the NativeArray is zero-filled by default.
            /// </summary>
            public static WaterGPUBuffer<T> Create(uint count, GraphicsBuffer.Target target, Allocator allocator = Allocator.Persistent)
            {
                var buffer = new WaterGPUBuffer<T>()
                {
                    cpu = new NativeArray<T>((int)count, allocator),
                    gpu = new GraphicsBuffer(target, (int)count, UnsafeUtility.SizeOf<T>())
                };
                buffer.gpu.name = "WaterGPUBuffer";
                return buffer;
            }

            public static bool IsCreated(in WaterGPUBuffer<T> buffer)
            {
                return buffer.gpu != null && buffer.cpu.IsCreated;
            }

            /// <summary>
            /// Accepts a buffer with either half missing and clears both references afterwards.
            /// </summary>
            public static void Dispose(ref WaterGPUBuffer<T> buffer)
            {
                if (buffer.cpu.IsCreated)
                {
                    buffer.cpu.Dispose();
                }

                buffer.cpu = default;

                if (buffer.gpu != null)
                {
                    buffer.gpu.Dispose();
                    buffer.gpu = null;
                }
            }

            /// <summary>
            /// Immediate upload, used outside frame recording by OnQualityChanged.
            /// </summary>
            public static void Upload(ref WaterGPUBuffer<T> buffer)
            {
                buffer.gpu.SetData(buffer.cpu);
            }

            /// <summary>
            /// Recorded upload, ordered with the dispatches in the same command buffer.
            /// </summary>
            public static void Upload(ref WaterGPUBuffer<T> buffer, CommandBuffer cmdBuffer)
            {
                cmdBuffer.SetBufferData(buffer.gpu, buffer.cpu);
            }

            /// <summary>
            /// Copies count elements from cpu[srcFirstIndex] to gpu[dstFirstIndex]; CullWater uses
            /// it with count 1 to zero a single counter slot.
            /// </summary>
            public static void Upload(ref WaterGPUBuffer<T> buffer, CommandBuffer cmdBuffer, uint srcFirstIndex, uint dstFirstIndex, uint count)
            {
                cmdBuffer.SetBufferData(buffer.gpu, buffer.cpu, (int)srcFirstIndex, (int)dstFirstIndex, (int)count);
            }

            /// <summary>
            /// Grows the GPU and CPU sides independently to at least count and never shrinks them;
            /// a grown side is newly allocated, so neither previous GPU data nor CPU contents are
            /// kept.
            /// </summary>
            public static void Validate(ref WaterGPUBuffer<T> buffer, int count, GraphicsBuffer.Target target = GraphicsBuffer.Target.Structured)
            {
                if (buffer.gpu == null || buffer.gpu.count < count)
                {
                    if (buffer.gpu != null)
                    {
                        ReleaseGraphicsBuffer(ref buffer.gpu);
                    }

                    buffer.gpu = new GraphicsBuffer(target, count, UnsafeUtility.SizeOf<T>());
                    buffer.gpu.name = "WaterGPUBufferValidate";
                }

                if (buffer.cpu.IsCreated == false || buffer.cpu.Length < count)
                {
                    if (buffer.cpu.IsCreated)
                    {
                        buffer.cpu.Dispose();
                    }

                    buffer.cpu = new NativeArray<T>(count, Allocator.Persistent);
                }
            }

            /// <summary>
            /// Grows only when the GPU side is short, then to ceil(count·1.05) with the buffer's
            /// own target: count 100 on a 64-entry buffer gives 105.
            /// </summary>
            public static void ResizeIfNeeded(ref WaterGPUBuffer<T> buffer, int count)
            {
                if (buffer.gpu.count < count)
                {
                    var size = Mathf.CeilToInt(count * BufferSizeMultiplier);
                    Validate(ref buffer, size, buffer.gpu.target);
                }
            }
        }
    }
}
