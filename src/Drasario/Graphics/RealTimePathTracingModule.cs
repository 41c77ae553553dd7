/*
 * Records the GPU commands for one frame of ray-traced lighting over a G-buffer, writing the
 * result into a caller-supplied colour texture. ExecuteInternal first refreshes the per-pixel
 * reservoir slots and updates a hashed world-space radiance cache. It then takes one of two paths:
 * trace direct and indirect light, denoise each and recompose, or trace full lighting in one pass
 * while writing guide images for an upscaler. Three pieces of state carry over between frames: the
 * cache's two voxel buffers, which alternate by frame parity; a reservoir buffer with three
 * rotating slots per pixel; and the previous camera position. Every ray dispatch is preceded by a
 * full rebinding of sky, cache and G-buffer parameters on the shared ray tracing shader.
 * CreateInternal must run before ExecuteInternal, and DestroyInternal releases what it made.
 */
using System.Runtime.CompilerServices;
using Drasario.Common;
using Drasario.Graphics.AntiAliasing;
using Drasario.Graphics.Denoisers;
using Drasario.Graphics.Pathtracing;
using Drasario.Graphics.Quality;
using Drasario.Graphics.Streamline;
using Drasario.Serialization;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using Matrix4x4 = UnityEngine.Matrix4x4;

namespace Drasario.Graphics
{
    /// <summary>
    /// One instance owns the cache, reservoir, denoiser and profiling state across frames.
    /// CreateInternal builds this state and DestroyInternal releases it. All tracing helpers below
    /// are static and receive that state as arguments.
    /// </summary>
    public class RealTimePathTracingModule : IGraphicsModule
    {
        /// <summary>
        /// Every temporary render texture in this file is allocated and released under this owner
        /// name, so each GetTemporaryRT call pairs with a ReleaseTemporaryRT under the same key.
        /// </summary>
        private static readonly string Identifier = "RayTracing/Real Time Pathtracer";
        
        /// <summary>
        /// Holds every lighting ray-generation entry in RayGenerationName and travels as
        /// rtpt.shader. When shader execution reordering is available, it is also configured
        /// through NVAPIPlugin.
        /// </summary>
        [SerializeField]
        private RayTracingShader _raytracingShader;
        /// <summary>
        /// Supplies the FinalComposition kernel used by the denoiser path and the compute shader
        /// that _debugModeKeyword is built against.
        /// </summary>
        [SerializeField]
        private ComputeShader _computeShader;
        
        private static readonly string _DefaultRaytracingShaderName = "RealtimePathtracer";
        private static readonly string _DefaultComputeShaderName = "RealtimePathtracer";
        
        /// <summary>
        /// Passed to SetRayTracingShaderPass before every dispatch. It names the pass that hit
        /// materials must provide for the traced geometry to shade.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private string _shaderPass = "SurfaceData";
        
        /// <summary>
        /// Runs only the cache-update ray generation. It receives its own copy of the sky, G-buffer
        /// and cache bindings, separate from _raytracingShader.
        /// </summary>
        [SerializeField]
        private RayTracingShader _sharcRaytracingShader;
        
        /// <summary>
        /// The four cache kernels (clear, clear-before-update, resolve, hash copy) are looked up by
        /// name in this shader inside RadianceCache.Create.
        /// </summary>
        [SerializeField]
        private ComputeShader _sharcShader;
        
        private static readonly string _DefaultRadianceCacheRaytracingShaderName = "RadianceCacheUpdate";
        private static readonly string _DefaultRadianceCacheComputeShaderName = "SHaRC";
        /// <summary>
        /// The only keyword here is used in CreateInternal to build a LocalKeyword on
        /// _computeShader.
        /// </summary>
        private static class Keywords
        {
            public static readonly string DebugModeEnabled = "DRASARIO_RTPT_DEBUG_MODE_ENABLED";
        }

        /// <summary>
        /// IDs of the temporaries allocated through RenderTextureAllocator. In the denoiser path,
        /// OutputDiffuse and OutputSpecular hold direct lighting first and indirect lighting
        /// afterwards.
        /// </summary>
        private static class RenderTextures
        {
            public static readonly int OutputDiffuse = Shader.PropertyToID("_OutputDiffuse");
            public static readonly int OutputSpecular = Shader.PropertyToID("_OutputSpecular");
            public static readonly int OutputDenoisedDirectDiffuse = Shader.PropertyToID("_OutputDenoisedDirectDiffuse");
            public static readonly int OutputDenoisedDirectSpecular = Shader.PropertyToID("_OutputDenoisedDirectSpecular");
            public static readonly int OutputDenoisedDiffuseIrradiance = Shader.PropertyToID("_OutputDenoisedDiffuseIrradiance");
            public static readonly int OutputDenoisedSpecularIrradiance = Shader.PropertyToID("_OutputDenoisedSpecularIrradiance");
            
            public static readonly int RayReconstructionAlbedo = Shader.PropertyToID("_RayReconstructionAlbedo");
            public static readonly int RayReconstructionSpecularAlbedo = Shader.PropertyToID("_RayReconstructionSpecularAlbedo");
            public static readonly int RayReconstructionNormalRoughness = Shader.PropertyToID("_RayReconstructionNormalRoughness");
            public static readonly int RayReconstructionSpecularHitDistance = Shader.PropertyToID("_RayReconstructionSpecularHitDistance");
        }
        
        /// <summary>
        /// Entry names in _raytracingShader. The indirect pass dispatches a local constant that
        /// holds the same string as ComputeIndirectLighting, so a rename has to change both.
        /// </summary>
        public static class RayGenerationName
        {
            public const string ReSTIR_DI_GenerateInitialSamples = "ReSTIR_DI_GenerateInitialSamples";
            public const string ReSTIR_DI_TemporalResampling = "ReSTIR_DI_TemporalResampling";
            public const string ReSTIR_DI_SpatialResampling = "ReSTIR_DI_SpatialResampling";
            public const string ComputeDirectLighting = "ComputeDirectLighting";
            public const string ComputeIndirectLighting = "ComputeIndirectLighting";
            public const string DLSSRR_ComputeFullLighting = "DLSSRR_ComputeFullLighting";
        }

        /// <summary>
        /// Looked up in _computeShader by NVRealtimeDenoising.Create. A missing kernel makes
        /// NVRealtimeDenoising.IsValid, and so IsCreated, return false.
        /// </summary>
        private static readonly string _FinalCompositionKernelName = "FinalComposition";
        
        /// <summary>
        /// Property IDs shared between ray tracing and compute shaders. The cache IDs are bound
        /// both on the cache kernels and on the lighting shaders, so both read and write the same
        /// buffers under the same names.
        /// </summary>
        private static class Uniforms
        {
            public static int AccelerationStructureProperty = Shader.PropertyToID("_AccelerationStructure");
            public static int UseNVSERProperty = Shader.PropertyToID("_UseNVSER");
            
            public static int DebugModeProperty = Shader.PropertyToID("_DebugMode");
            public static int CameraInverseViewProperty = Shader.PropertyToID("_CameraInverseViewMatrix");
            public static int CameraRelativeViewProjectionMatrixProperty = Shader.PropertyToID("_CameraRelativeViewProjectionMatrix");
            
            public static int ViewportSizeProperty = Shader.PropertyToID("_ViewportSize");
            public static int RisInitialSampleCountProperty = Shader.PropertyToID("_RisInitialSampleCount");
            public static int EnableInitialVisibilityProperty = Shader.PropertyToID("_EnableInitialVisibility");
            public static int RisIndirectSampleCountProperty = Shader.PropertyToID("_RisIndirectSampleCount");
            public static int IndirectBounceCountProperty = Shader.PropertyToID("_IndirectBounceCount");
            public static int DepthBiasProperty = Shader.PropertyToID("_DepthBias");
            
            public static readonly int BaseColorRTProperty = Shader.PropertyToID("_BaseColorRT");
            public static readonly int NormalRTProperty = Shader.PropertyToID("_NormalRT");
            public static readonly int MaterialRTProperty = Shader.PropertyToID("_MaterialRT");
            public static readonly int CustomDataRTProperty = Shader.PropertyToID("_CustomDataRT");
            public static readonly int DepthRTProperty = Shader.PropertyToID("_DepthRT");
            
            /// <summary>
            /// Both history textures come from optional inputs and are bound only when valid, so
            /// the shader must cope with whatever texture was bound before.
            /// </summary>
            public static readonly int HistoryNormalRoughnessRTProperty = Shader.PropertyToID("_HistoryNormalRoughnessRT");
            public static readonly int HistoryDepthRTProperty = Shader.PropertyToID("_HistoryDepthRT");
            
            public static readonly int OutputDiffuseRTProperty = Shader.PropertyToID("_OutputDiffuseRT");
            public static readonly int OutputSpecularRTProperty = Shader.PropertyToID("_OutputSpecularRT");
            
            public static readonly int InputDirectDiffuseRTProperty = Shader.PropertyToID("_InputDirectDiffuseRT");
            public static readonly int InputDirectSpecularRTProperty = Shader.PropertyToID("_InputDirectSpecularRT");
            public static readonly int InputIndirectDiffuseRTProperty = Shader.PropertyToID("_InputIndirectDiffuseRT");
            public static readonly int InputIndirectSpecularRTProperty = Shader.PropertyToID("_InputIndirectSpecularRT");
            public static readonly int OutputRTProperty = Shader.PropertyToID("_OutputRT");
            
            public static readonly int RWColorRTProperty = Shader.PropertyToID("_RWColorRT");
            public static readonly int RWSpecularAlbedoRTProperty = Shader.PropertyToID("_RWSpecularAlbedoRT");
            public static readonly int RWDiffuseAlbedoRTProperty = Shader.PropertyToID("_RWDiffuseAlbedoRT");
            public static readonly int RWSpecularHitTProperty = Shader.PropertyToID("_RWSpecularHitT");
            public static readonly int RWNormalRoughnessProperty = Shader.PropertyToID("_RWNormalRoughness");
            
            // restirdi
            public static readonly int RestirDINeighbourOffsetCountProperty = Shader.PropertyToID("_RestirDINeighbourOffsetCount");
            public static readonly int RestirDINeighbourOffsetsBufferProperty = Shader.PropertyToID("_RestirDINeighbourOffsetsBuffer");
            public static readonly int RWHistoryRestirDIReservoirProperty = Shader.PropertyToID("_RWHistoryRestirDIReservoir");
            /// <summary>
            /// Each of these six indices receives a slot number in 0..2 from ReSTIR_DI.Refresh and
            /// is forwarded unchanged by SetRaytracingParam.
            /// </summary>
            public static readonly int InitialResamplingOutputIndexProperty = Shader.PropertyToID("_InitialResamplingOutputIndex");
            public static readonly int TemporalResamplingInputIndexProperty = Shader.PropertyToID("_TemporalResamplingInputIndex");
            public static readonly int TemporalResamplingOutputIndexProperty = Shader.PropertyToID("_TemporalResamplingOutputIndex");
            public static readonly int SpatialResamplingInputIndexProperty = Shader.PropertyToID("_SpatialResamplingInputIndex");
            public static readonly int SpatialResamplingOutputIndexProperty = Shader.PropertyToID("_SpatialResamplingOutputIndex");
            public static readonly int FinalResamplingInputIndexProperty = Shader.PropertyToID("_FinalResamplingInputIndex");
            
            // skybox
            public static readonly int SkyboxRotationProperty = Shader.PropertyToID("_SkyboxRotation");
            public static readonly int SkyboxIlluminanceProperty = Shader.PropertyToID("_SkyboxIlluminance");
            public static readonly int SkyboxTextureProperty = Shader.PropertyToID("_SkyboxTexture");
            
            /// <summary>
            /// These two positions go to the resolve kernel and to every lighting dispatch. On the
            /// first executed frame the previous position is the zero vector.
            /// </summary>
            public static readonly int CameraPositionProperty = Shader.PropertyToID("_SharcCameraPosition");
            public static readonly int PreviousCameraPositionProperty = Shader.PropertyToID("_SharcPreviousCameraPosition");
            public static readonly int EntriesCountProperty = Shader.PropertyToID("_SharcEntriesCount");
            public static readonly int UpdateResolutionFactorProperty = Shader.PropertyToID("_SharcUpdateResolutionFactor");
            public static readonly int AccumulationFrameNumProperty = Shader.PropertyToID("_SharcAccumulationFrameNumProperty");
            public static readonly int StaleFrameNumMaxProperty = Shader.PropertyToID("_SharcStaleFrameNumMax");
            public static readonly int SceneScaleProperty = Shader.PropertyToID("_SharcSceneScale");
            public static readonly int CopyOffsetBufferProperty = Shader.PropertyToID("_CopyOffsetBuffer");
            public static readonly int VoxelDataBufferProperty = Shader.PropertyToID("_VoxelDataBuffer");
            public static readonly int VoxelDataBufferPrevProperty = Shader.PropertyToID("_VoxelDataBufferPrev");
            /// <summary>
            /// Bound on the clear, resolve and hash-copy kernels and on every ray shader that reads
            /// the cache.
            /// </summary>
            public static readonly int HashEntriesBufferProperty = Shader.PropertyToID("_HashEntriesBuffer");
        }
        
        /// <summary>
        /// 2^23 = 8,388,608 entries. The hash, voxel and copy-offset buffers are all sized by this,
        /// and each 256-thread dispatch below covers it in 32,768 groups.
        /// </summary>
        private static readonly uint SHARC_ENTRIES_COUNT = 1 << 23;
        private static readonly int SHARC_UPDATE_RESOLUTION_FACTOR = 5;
        private static readonly float SHARC_SCENE_SCALE = 10.0f;
        private static readonly int SHARC_ACCUMULATED_FRAME_NUM_MIN = 1;
        private static readonly int SHARC_ACCUMULATED_FRAME_NUM_MAX = 64;
        private static readonly int SHARC_STALE_FRAME_NUM_MIN = 32;

        /// <summary>
        /// Cache-update entry in _sharcRaytracingShader. It is launched at the render size divided
        /// by the update resolution factor, not at full size.
        /// </summary>
        private static readonly string ShareUpdateRayGenName = "SHaRC_Update";
        /// <summary>
        /// Snapshots replaced by OnQualityChanged. ExecuteInternal reads them every frame to choose
        /// DLSS ray reconstruction and to fill the tracer, cache and denoiser settings.
        /// </summary>
        private AntiAliasingQuality _antiAliasingQuality;
        private RealTimePathTracingQuality _quality;

        /// <summary>
        /// Resolved against _sharcShader in RadianceCache.Create. Each one drives one step of
        /// UpdateRadianceCache.
        /// </summary>
        private static readonly string SHaRC_ClearKernelName = "SHaRC_Clear";
        private static readonly string SHaRC_ClearBeforeUpdateKernelName = "SHaRC_ClearBeforeUpdate";
        private static readonly string SHaRC_ResolveKernelName = "SHaRC_Resolve";
        private static readonly string SHaRC_HashCopyKernelName = "SHaRC_HashCopy";
        private static readonly string DebugRayGenName = "DebugRayGen";

        /// <summary>
        /// Every buffer holds SHARC_ENTRIES_COUNT elements. Hash entries take 8 bytes each (64
        /// MiB), each voxel buffer takes 16 bytes (128 MiB, twice over), and copy offsets take 4
        /// bytes (32 MiB), for 352 MiB of GPU memory in total.
        /// </summary>
        public struct RadianceCache
        {
            public ComputeKernel clearKernel;
            public ComputeKernel clearBeforeUpdateKernel;
            public ComputeKernel resolveKernel;
            public ComputeKernel hashCopyKernel;

            public GraphicsBuffer hashEntriesBuffer;
            public GraphicsBuffer voxelDataABuffer;
            public GraphicsBuffer voxelDataBBuffer;
            public GraphicsBuffer copyOffsetBuffer;
            
            /// <summary>
            /// Buffers are allocated even when a kernel lookup fails. A failure is reported only
            /// later, through IsValid.
            /// </summary>
            public static RadianceCache Create(ComputeShader shader)
            {
                return new RadianceCache()
                {
                    clearKernel = ComputeKernel.TryCreate(shader, SHaRC_ClearKernelName),
                    clearBeforeUpdateKernel = ComputeKernel.TryCreate(shader, SHaRC_ClearBeforeUpdateKernelName),
                    resolveKernel = ComputeKernel.TryCreate(shader, SHaRC_ResolveKernelName),
                    hashCopyKernel = ComputeKernel.TryCreate(shader, SHaRC_HashCopyKernelName),

                    hashEntriesBuffer = new(GraphicsBuffer.Target.Structured, (int)SHARC_ENTRIES_COUNT, sizeof(ulong)) { name = "SHaRC Hash Entries",},
                    
                    // These two are swapped each frame
                    voxelDataABuffer = new(GraphicsBuffer.Target.Structured, (int)SHARC_ENTRIES_COUNT, sizeof(uint) * 4) { name = "SHaRC Voxel Data A" },
                    voxelDataBBuffer = new(GraphicsBuffer.Target.Structured, (int)SHARC_ENTRIES_COUNT, sizeof(uint) * 4) { name = "SHaRC Voxel Data B" },
                    copyOffsetBuffer = new(GraphicsBuffer.Target.Structured, (int)SHARC_ENTRIES_COUNT, sizeof(uint)) { name = "SHaRC Copy Offset" },
                };
            }

            /// <summary>
            /// The shader is not checked directly. A missing kernel shows up as an invalid
            /// ComputeKernel.
            /// </summary>
            public static bool IsValid(in RadianceCache rc)
            {
                // All eight conditions must hold. A single missing kernel makes IsCreated fail
                // even though the buffers exist.
                return ComputeKernel.IsValid(in rc.clearKernel)
                       && ComputeKernel.IsValid(in rc.clearBeforeUpdateKernel)
                       && ComputeKernel.IsValid(in rc.resolveKernel)
                       && ComputeKernel.IsValid(in rc.hashCopyKernel)
                       && rc.hashEntriesBuffer != null
                       && rc.voxelDataABuffer != null
                       && rc.voxelDataBBuffer != null
                       && rc.copyOffsetBuffer != null;
            }
            
            /// <summary>
            /// Buffers are released before kernels. Each release takes a ref, so it can also clear
            /// the field.
            /// </summary>
            public static void Dispose(ref RadianceCache rc)
            {
                GraphicsHelper.ReleaseGraphicsBuffer(ref rc.hashEntriesBuffer);
                GraphicsHelper.ReleaseGraphicsBuffer(ref rc.voxelDataABuffer);
                GraphicsHelper.ReleaseGraphicsBuffer(ref rc.voxelDataBBuffer);
                GraphicsHelper.ReleaseGraphicsBuffer(ref rc.copyOffsetBuffer);
                
                ComputeKernel.Dispose(ref rc.clearKernel);
                ComputeKernel.Dispose(ref rc.clearBeforeUpdateKernel);
                ComputeKernel.Dispose(ref rc.resolveKernel);
                ComputeKernel.Dispose(ref rc.hashCopyKernel);
            }
            
            /// <summary>
            /// Built each frame from the quality settings. updateResolutionFactor divides the
            /// render size for the update launch, and staleFrameNumMax has already been clamped to
            /// at least 1 by the time it gets here.
            /// </summary>
            public struct Settings
            {
                public int updateResolutionFactor;
                public float sceneScale;
                public int accumulationFrameNum;
                public int staleFrameNumMax;
            }
            
            /// <summary>
            /// Bit flags combined in ExecuteInternal. Everything sets all bits, including unused
            /// ones.
            /// </summary>
            public enum UpdateFlags
            {                     
                None             = 0,
                /// <summary>
                /// Gates the clear-before-update dispatch and the update ray launch.
                /// </summary>
                EnableUpdate     = 1 << 0,
                /// <summary>
                /// Gates both the resolve dispatch and the compaction dispatch that follows it.
                /// </summary>
                EnableResolve    = 1 << 1,
                /// <summary>
                /// Gates the full clear of hash, copy-offset and both voxel buffers.
                /// ExecuteInternal sets it only until its first call has run.
                /// </summary>
                ShouldClear      = 1 << 2,
                Everything       = ~0,
            };
        }
        
        /// <summary>
        /// The reservoir buffer's stride is the size of this struct, so the shader's reservoir
        /// layout has to agree with it field for field. With every field 4-byte aligned, it comes
        /// to 24 bytes of sample plus 24 bytes of the remaining fields, 48 bytes in total.
        /// </summary>
        public struct RestirDI_Reservoir
        {
            public RestirDI_Sample sample;
            public float sampleWeight;
            public float weightSum;
            public float M;
            public uint2 spatialDistance;
            public uint age;
        };

        /// <summary>
        /// 24 bytes: two uints and two float2 values, nested at the start of each reservoir.
        /// </summary>
        public struct RestirDI_Sample
        {
            public uint lightIndex;
            public uint lightVisibility;
            public float2 lightUV;
            public float2 lightUV1;
        };
        
        /// <summary>
        /// A value type with a fixed life cycle: Create once, Refresh once per frame before any
        /// dispatch, and Dispose at teardown. The tracing helpers receive it by in, and copies
        /// share the same GraphicsBuffer references.
        /// </summary>
        public struct ReSTIR_DI
        {
            /// <summary>
            /// One slot per resampling stage, rotated modulo 3 in Refresh. The literal 3 in Refresh
            /// must match this.
            /// </summary>
            private static readonly int ReservoirBufferCount = 3;
            /// <summary>
            /// Counts float2 elements, not points. FillNeighborOffsetBuffer stores one point in two
            /// elements.
            /// </summary>
            private static readonly int NeighborOffsetCount = 8192;
            /// <summary>
            /// Refresh may replace the requested mode with None. The tracing paths branch on the
            /// resulting mode: None runs a single lighting pass, and the other modes add
            /// initial-sample, temporal and spatial passes as named.
            /// </summary>
            public enum ResamplingMode 
            { 
                None, 
                SpatialOnly, 
                TemporalOnly, 
                TemporalAndSpatial, 
                FusedSpatioTemporal 
            };

            /// <summary>
            /// SetRaytracingParam branches on this value. When true it binds reservoirs and slot
            /// indices, and when false it zeroes the RIS counts.
            /// </summary>
            public bool enable;
            /// <summary>
            /// False on any frame where the reservoir buffer was just created or grown. Refresh
            /// then forces the mode to None.
            /// </summary>
            public bool isTemporalValid;
            public ResamplingMode mode;
        
            /// <summary>
            /// The slot the final lighting pass reads this frame. Refresh copies it into
            /// lastFrameOutputReservoirIndex on the following frame.
            /// </summary>
            public uint currentFrameOutputReservoirIndex;
            public uint lastFrameOutputReservoirIndex;
            
            /// <summary>
            /// 8192 float2 elements (64 KiB), filled once in Create and kept until the struct is
            /// discarded.
            /// </summary>
            public GraphicsBuffer neighbourOffsetsBuffer;
            /// <summary>
            /// Sized to width × height × 3 reservoirs. It is created in the first Refresh and
            /// replaced only when the render size grows.
            /// </summary>
            public GraphicsBuffer reservoirBuffer;

            /// <summary>
            /// Slot indices in 0..2 into the three per-pixel reservoir groups, recomputed by every
            /// Refresh.
            /// </summary>
            public uint initialResamplingOutputIndex;
            public uint temporalResamplingInputIndex;
            public uint temporalResamplingOutputIndex;
            public uint spatialResamplingInputIndex;
            public uint spatialResamplingOutputIndex;
            public uint finalResamplingInputIndex;
            
            /// <summary>
            /// Allocates only the neighbour offsets. The reservoir buffer waits for Refresh,
            /// because it depends on the render size.
            /// </summary>
            public unsafe static ReSTIR_DI Create()
            {
                // Every index starts at 0 and the mode at None. The first Refresh then computes
                // its slots from a last-frame output of 0.
                ReSTIR_DI restir = new ReSTIR_DI()
                {
                    isTemporalValid = false,
                    reservoirBuffer = null,
                    enable = false,
                    lastFrameOutputReservoirIndex = 0,
                    currentFrameOutputReservoirIndex = 0,
                    initialResamplingOutputIndex = 0,
                    temporalResamplingInputIndex = 0,
                    temporalResamplingOutputIndex = 0,
                    spatialResamplingInputIndex = 0,
                    spatialResamplingOutputIndex = 0,
                    finalResamplingInputIndex = 0,
                    mode = ResamplingMode.None,
                    neighbourOffsetsBuffer = new(GraphicsBuffer.Target.Structured, NeighborOffsetCount, UnsafeUtility.SizeOf<float2>()),
                };
                
                // A Temp allocation is used because the data is needed only until SetData copies
                // it to the GPU. It is disposed right after.
                NativeArray<float2> neighborOffsets = new(NeighborOffsetCount, Allocator.Temp);
                // The fill writes through a raw pointer into the Temp array, which has exactly
                // NeighborOffsetCount elements, so the loop bound keeps it inside the allocation.
                FillNeighborOffsetBuffer((float2*)neighborOffsets.GetUnsafePtr(), (uint)neighborOffsets.Length);
                restir.neighbourOffsetsBuffer.SetData(neighborOffsets);
                neighborOffsets.Dispose();

                return restir;
            }

            /// <summary>
            /// Reports false until Refresh has run at least once, because the reservoir buffer is
            /// created lazily.
            /// </summary>
            public static bool IsValid(in ReSTIR_DI restir)
            {
                return restir.reservoirBuffer != null && restir.neighbourOffsetsBuffer != null;
            }

            /// <summary>
            /// Called once per frame before any dispatch. It resizes the reservoir storage and
            /// picks this frame's read and write slots for each resampling pass.
            /// </summary>
            public static void Refresh(
                ref ReSTIR_DI restir,
                Vector2Int size,
                ReSTIR_DI.ResamplingMode mode)
            {
                // Set on every refresh, so SetRaytracingParam always binds the ReSTIR parameters
                // for the main passes, even when the mode is None.
                restir.enable = true;
                // History is assumed usable until one of the allocation branches below finds that
                // the buffer is new.
                restir.isTemporalValid = true;
                
                // The first Refresh after Create or Dispose always takes this branch, so the first
                // frame never resamples across time.
                if (restir.reservoirBuffer == null)
                {
                    // Holds three reservoirs per pixel, one for each rotating slot. Example:
                    // 1920x1080 gives 6,220,800 reservoirs.
                    restir.reservoirBuffer = new(GraphicsBuffer.Target.Structured, size.x * size.y * ReservoirBufferCount, UnsafeUtility.SizeOf<RestirDI_Reservoir>());
                    restir.isTemporalValid = false;
                }
                else if(restir.reservoirBuffer.count < size.x * size.y * ReservoirBufferCount)
                {
                    // The old buffer is disposed before replacement. Its contents are lost, which
                    // is why isTemporalValid drops to false.
                    restir.reservoirBuffer.Dispose();
                    restir.reservoirBuffer = new(GraphicsBuffer.Target.Structured, size.x * size.y * ReservoirBufferCount, UnsafeUtility.SizeOf<RestirDI_Reservoir>());
                    restir.isTemporalValid = false;
                }
                
                // After the allocation branches the buffer is never null, so this check never
                // fires in the shown code.
                if(restir.reservoirBuffer == null)
                {
                    restir.isTemporalValid = false;
                }
                
                // Resampling is forced to None on any frame where the reservoir buffer was just
                // created or grown, because history contents are undefined then. Since enable is
                // set to true above, only isTemporalValid decides this.
                if (!restir.isTemporalValid || !restir.enable)
                {
                    restir.mode = ReSTIR_DI.ResamplingMode.None;
                }
                else
                {
                    restir.mode = mode;
                }

                // Copied before any slot is computed, because every branch below derives its slots
                // from last frame's output.
                restir.lastFrameOutputReservoirIndex = restir.currentFrameOutputReservoirIndex;
                
                // This branch does not touch temporalResamplingInputIndex or the spatial indices,
                // so they keep whatever the previous Refresh left in them. Example: last output 1
                // gives initial 2, temporal output 1 and final 2.
                if (restir.mode == ReSTIR_DI.ResamplingMode.FusedSpatioTemporal)
                {
                    // Three reservoir slots rotate: the initial samples go to the slot after last
                    // frame's output, so last frame's result stays readable this frame. Example:
                    // last output 2 gives (2 + 1) % 3 = 0.
                    restir.initialResamplingOutputIndex = (restir.lastFrameOutputReservoirIndex + 1) % 3;
                    // In fused mode the temporal output reuses last frame's slot, and the final
                    // input is the initial output slot, so currentFrameOutputReservoirIndex
                    // becomes the new initial slot.
                    restir.temporalResamplingOutputIndex = restir.lastFrameOutputReservoirIndex;
                    restir.finalResamplingInputIndex = restir.initialResamplingOutputIndex;
                }
                else
                {
                    // Both flags are false for None and FusedSpatioTemporal, SpatialOnly sets only
                    // the spatial flag, and TemporalAndSpatial sets both.
                    bool doTemporalResampling = restir.mode == ReSTIR_DI.ResamplingMode.TemporalOnly || restir.mode == ReSTIR_DI.ResamplingMode.TemporalAndSpatial;
                    bool doSpatialResampling = restir.mode == ReSTIR_DI.ResamplingMode.SpatialOnly || restir.mode == ReSTIR_DI.ResamplingMode.TemporalAndSpatial;
                    
                    // Starts one slot past last frame's output, so the initial pass never
                    // overwrites the history that temporal resampling reads.
                    restir.initialResamplingOutputIndex = (restir.lastFrameOutputReservoirIndex + 1) % 3;
                        
                    // Temporal resampling reads last frame's final reservoirs and writes to the
                    // next slot. Example: last output 1 gives input 1 and output 2.
                    restir.temporalResamplingInputIndex   = restir.lastFrameOutputReservoirIndex;
                    // Example: last output 2 gives temporal input 2 and output (2 + 1) % 3 = 0.
                    restir.temporalResamplingOutputIndex  = (restir.temporalResamplingInputIndex   + 1) % 3;
                    
                    // Spatial resampling chains onto the temporal result when temporal runs, and
                    // onto the initial samples otherwise.
                    restir.spatialResamplingInputIndex    = doTemporalResampling ? restir.temporalResamplingOutputIndex : restir.initialResamplingOutputIndex;
                    // The output slot is always one past the input modulo 3, so no pass writes the
                    // slot it reads. Example: input 2 gives output 0.
                    restir.spatialResamplingOutputIndex   = (restir.spatialResamplingInputIndex    + 1) % 3;
                    
                    // When spatial is off, the final input is the temporal output, even in None or
                    // SpatialOnly modes where that slot is not rewritten this frame.
                    restir.finalResamplingInputIndex      = doSpatialResampling ? restir.spatialResamplingOutputIndex : restir.temporalResamplingOutputIndex;
                }

                // This slot becomes next frame's history via lastFrameOutputReservoirIndex, so it
                // must be the slot the final pass reads.
                restir.currentFrameOutputReservoirIndex = restir.finalResamplingInputIndex;
            }

            /// <summary>
            /// Releases the reservoirs but not the neighbour offset buffer. The flags are cleared,
            /// so a later Refresh treats history as invalid.
            /// </summary>
            public static void Dispose(ref ReSTIR_DI restir)
            {
                GraphicsHelper.ReleaseGraphicsBuffer(ref restir.reservoirBuffer);
                
                restir.enable = false;
                restir.isTemporalValid = false;
            }

            /// <summary>
            /// Fills the buffer with points inside a disk of radius 0.5 centred at (0.5, 0.5),
            /// taken from a 2D additive recurrence with a start of 0.5. Points outside the disk are
            /// skipped. The values stay in [0, 1), so any centring happens in the shader.
            /// </summary>
            static unsafe void FillNeighborOffsetBuffer(float2* buffer, uint neighborOffsetCount)
            {
                // count is the next write position in buffer and also the loop's progress measure.
                // It advances only when a point is accepted.
                uint count = 0;
                // Both coordinates start at the disk centre and are advanced before use, so the
                // centre itself is never written.
                float u = 0.5f;
                float v = 0.5f;
                // Each accepted point writes two entries, so the loop needs room for two. With an
                // odd count the last entry stays unwritten.
                while (count + 1 < neighborOffsetCount)
                {
                    // Each step adds a fixed irrational-looking fraction and wraps it into [0, 1).
                    // This gives a low-discrepancy sequence without any random state.
                    u += 0.754877666f;
                    v += 0.569840296f;
                    if (u >= 1.0f) u -= 1.0f;
                    if (v >= 1.0f) v -= 1.0f;
                    // r is the squared distance from (0.5, 0.5). Example: (0.9, 0.5) gives 0.16
                    // and is kept, while (0.9, 0.9) gives 0.32 and is rejected.
                    float r = (u - 0.5f) * (u - 0.5f) + (v - 0.5f) * (v - 0.5f);
                    // 0.25 is the squared radius 0.5. Points in the square's corners are rejected
                    // to keep a circular neighbourhood.
                    if (r > 0.25f) continue;
                    // Writes u and v as separate float2 elements. With a count of 8192 this gives
                    // 4096 accepted points, each filling two slots, with both components set from
                    // the scalar.
                    buffer[count++] = u;
                    // After these two writes count has grown by two. The loop test then checks
                    // that the next pair still fits.
                    buffer[count++] = v;
                }
            }
        }
        
        /// <summary>
        /// Holds two separate denoiser instances, keyed by the Denoisers IDs, so direct and
        /// indirect lighting keep separate histories. The compute kernel blends their results back
        /// into the output.
        /// </summary>
        public struct NVRealtimeDenoising
        {
            public ComputeKernel finalCompositionKernel;
            
            public NRDDiffuseSpecularDenoiser directDenoiser;
            public NRDDiffuseSpecularDenoiser indirectDenoiser;
            
            /// <summary>
            /// The kernel is looked up in the given compute shader, and the two denoisers are built
            /// from the IDs in the Denoisers class.
            /// </summary>
            public static NVRealtimeDenoising Create(ComputeShader shader)
            {
                return new NVRealtimeDenoising()
                {
                    finalCompositionKernel = ComputeKernel.TryCreate(shader, _FinalCompositionKernelName),
                    directDenoiser = new(Denoisers.DirectLighting),
                    indirectDenoiser = new(Denoisers.IndirectLighting)
                };
            }

            /// <summary>
            /// True only when the composition kernel resolved and both denoisers exist. IsCreated
            /// depends on this.
            /// </summary>
            public static bool IsValid(in NVRealtimeDenoising nrd)
            {
                return ComputeKernel.IsValid(in nrd.finalCompositionKernel) && nrd.directDenoiser != null && nrd.indirectDenoiser != null;
            }
            
            /// <summary>
            /// Each denoiser is nulled after disposal, so calling this twice does not dispose a
            /// denoiser twice.
            /// </summary>
            public static void Dispose(ref NVRealtimeDenoising nrd)
            {
                if (nrd.directDenoiser != null)
                {
                    nrd.directDenoiser.Dispose();
                    nrd.directDenoiser = null;
                }

                if (nrd.indirectDenoiser != null)
                {
                    nrd.indirectDenoiser.Dispose();
                    nrd.indirectDenoiser = null;
                }

                ComputeKernel.Dispose(ref nrd.finalCompositionKernel);
            }
            
            /// <summary>
            /// Filled each frame in ExecuteInternal. Each enable flag needs both _enableDenoiser
            /// and a non-null RELAX settings object, so a missing RELAX asset falls back to plain
            /// copies.
            /// </summary>
            public struct Settings
            {
                public bool enableDirect;
                public RELAXDenoiserSettings relaxDirect;
                public REBLURDenoiserSettings reblurDirect;
                
                public bool enableIndirect;
                public RELAXDenoiserSettings relaxIndirect;
                public REBLURDenoiserSettings reblurIndirect;
            };
        }
        
        /// <summary>
        /// global brackets the whole frame. radianceCache brackets UpdateRadianceCache, and the
        /// other five bracket stages of PathTrace_NRD. The ray reconstruction path uses only
        /// directTrace.
        /// </summary>
        public struct ProfilingMarkers
        {
            public DrasarioSRPProfileMarker @global;
            public DrasarioSRPProfileMarker radianceCache;
            public DrasarioSRPProfileMarker directTrace;
            public DrasarioSRPProfileMarker directDenoise;
            public DrasarioSRPProfileMarker indirectTrace;
            public DrasarioSRPProfileMarker indirectDenoise;
            public DrasarioSRPProfileMarker recomposition;
            
            /// <summary>
            /// Each marker is created in place by reference, with its display name taken from
            /// RealTimePathTracingDebugger.
            /// </summary>
            public static ProfilingMarkers Create()
            {
                ProfilingMarkers markers = new ();
                DrasarioSRPProfileMarker.Create(ref markers.@global, RealTimePathTracingDebugger.MarkerName);
                DrasarioSRPProfileMarker.Create(ref markers.radianceCache, RealTimePathTracingDebugger.MarkerRadianceCacheName);
                DrasarioSRPProfileMarker.Create(ref markers.directTrace, RealTimePathTracingDebugger.MarkerDirectTraceName);
                DrasarioSRPProfileMarker.Create(ref markers.directDenoise, RealTimePathTracingDebugger.MarkerDirectDenoiseName);
                DrasarioSRPProfileMarker.Create(ref markers.indirectTrace, RealTimePathTracingDebugger.MarkerIndirectTraceName);
                DrasarioSRPProfileMarker.Create(ref markers.indirectDenoise, RealTimePathTracingDebugger.MarkerIndirectDenoiseName);
                DrasarioSRPProfileMarker.Create(ref markers.recomposition, RealTimePathTracingDebugger.MarkerRecompositionName);
                return markers;
            }
            
            public static void Dispose(ref ProfilingMarkers markers)
            {
                DrasarioSRPProfileMarker.Destroy(ref markers.@global);
                DrasarioSRPProfileMarker.Destroy(ref markers.radianceCache);
                DrasarioSRPProfileMarker.Destroy(ref markers.directTrace);
                DrasarioSRPProfileMarker.Destroy(ref markers.directDenoise);
                DrasarioSRPProfileMarker.Destroy(ref markers.indirectTrace);
                DrasarioSRPProfileMarker.Destroy(ref markers.indirectDenoise);
                DrasarioSRPProfileMarker.Destroy(ref markers.recomposition);
            }
            
            /// <summary>
            /// All seven markers must be valid for IsCreated to succeed.
            /// </summary>
            public static bool IsValid(ProfilingMarkers markers)
            {
                return DrasarioSRPProfileMarker.IsValid(markers.@global)
                       && DrasarioSRPProfileMarker.IsValid(markers.radianceCache)
                       && DrasarioSRPProfileMarker.IsValid(markers.directTrace)
                       && DrasarioSRPProfileMarker.IsValid(markers.directDenoise)
                       && DrasarioSRPProfileMarker.IsValid(markers.indirectTrace)
                       && DrasarioSRPProfileMarker.IsValid(markers.indirectDenoise)
                       && DrasarioSRPProfileMarker.IsValid(markers.recomposition);
            }
        }

        /// <summary>
        /// A per-frame snapshot built once in ExecuteInternal. The tracing helpers take it by in,
        /// and UpdateRadianceCache takes it by value.
        /// </summary>
        public struct RealTimePathTracerSettings
        {
            public RayTracingShader shader;
            public string shaderPass;
            
            public bool supportsNVSER;
            public int risInitialSampleCount;
            /// <summary>
            /// Stored as 1.0 or 0.0, because it is sent with SetRayTracingFloatParam rather than as
            /// an int or bool.
            /// </summary>
            public float enableInitialVisibility;
            public int risIndirectSampleCount;
            public int indirectBounceCount;
            public float depthBias;
            
            public GPUImageInfineLight imageInfiniteLight;
            public RayTracingAccelerationStructure rtas;
            
            public DrasarioSRPCamera camera;
            /// <summary>
            /// Last frame's camera position. It stays the zero vector until ExecuteInternal has
            /// completed once.
            /// </summary>
            public Vector3 previousCameraPosition;
            public Vector3 cameraPosition;
            /// <summary>
            /// The dynamic-resolution size. All ray launches, the cache update size and the
            /// composition dispatch are derived from it.
            /// </summary>
            public Vector2Int size;
            
            /// <summary>
            /// historyNormalRoughness and historyDepth may be RenderTextureData.Invalid. motion is
            /// read only by the denoisers.
            /// </summary>
            public struct InputTex
            {
                public RenderTextureData baseColor; 
                public RenderTextureData normal; 
                public RenderTextureData historyNormalRoughness;
                public RenderTextureData material; 
                public RenderTextureData customData; 
                public RenderTextureData depth;
                public RenderTextureData historyDepth;
                public RenderTextureData motion;
            }
            public InputTex inputTex;

            /// <summary>
            /// The colour target is written directly by the lighting or composition shaders, which
            /// is why ExecuteInternal requires random write on it.
            /// </summary>
            public struct OutputTex
            {
                public RenderTextureData color;
            }
            public OutputTex outputTex;
        };

        private LocalKeyword _debugModeKeyword;

        /// <summary>
        /// Each of these three is created in CreateInternal and disposed in DestroyInternal.
        /// _restirDI is also refreshed on every executed frame.
        /// </summary>
        private RadianceCache _radianceCache;
        private NVRealtimeDenoising _nrd;
        private ReSTIR_DI _restirDI;

        /// <summary>
        /// Written at the end of each successful ExecuteInternal and read into the next frame's
        /// settings as the previous position.
        /// </summary>
        private Vector3 _previousCameraPosition = Vector3.zero;
        
        /// <summary>
        /// The three cache switches are combined into UpdateFlags each frame. Only
        /// _sharcShouldClear changes in this file, turning false after the first executed frame.
        /// </summary>
        private bool _sharcEnableUpdate = true;
        private bool _sharcEnableResolve = true;
        private bool _sharcShouldClear = true;

        /// <summary>
        /// ANDed with the presence of RELAX settings. When false, both lighting terms are copied
        /// instead of denoised.
        /// </summary>
        private bool _enableDenoiser = true;

        /// <summary>
        /// Read once in CreateInternal. It decides both the NVAPI setup and the _UseNVSER flag on
        /// each frame.
        /// </summary>
        private bool _supportsNVSER;
        
        private ProfilingMarkers _profilingMarkers;
        
        /// <summary>
        /// The base arguments match the input and output lists below: 12 inputs and 4 outputs.
        /// </summary>
        public RealTimePathTracingModule() : base(12, 4)
        {
        }

        /// <summary>
        /// ReSTIR is left out here, because its reservoir buffer exists only after the first
        /// Refresh.
        /// </summary>
        public override bool IsCreated()
        {
            // A compute shader that lacks any cache or composition kernel makes this false, even
            // though CreateInternal returned true.
            return NVRealtimeDenoising.IsValid(in _nrd)
                && RadianceCache.IsValid(in _radianceCache)
                && ProfilingMarkers.IsValid(_profilingMarkers);
        }

        /// <summary>
        /// The quality handler is called once right away, so _quality and _antiAliasingQuality are
        /// set before the first ExecuteInternal.
        /// </summary>
        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // The parts are created independently, and this method returns true regardless. Any
            // failure shows up later through IsCreated.
            _nrd = NVRealtimeDenoising.Create(_computeShader);
            _radianceCache = RadianceCache.Create(_sharcShader);
            _restirDI = ReSTIR_DI.Create();
            // Queried once. A change in support after creation is not picked up until the module
            // is recreated.
            _supportsNVSER = NVAPIPlugin.IsShaderExecutionReorderingSupported;
            _debugModeKeyword = new LocalKeyword(_computeShader, Keywords.DebugModeEnabled);

            _profilingMarkers = ProfilingMarkers.Create();
            
            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
            // Called directly so the quality snapshots are filled before the first frame, not only
            // after the first change event.
            OnQualityChanged();
            
            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // Unsubscribing first prevents a quality change from running against disposed
            // resources.
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
            // The four teardowns do not depend on one another. Each one clears the references it
            // owns.
            NVRealtimeDenoising.Dispose(ref _nrd);
            ProfilingMarkers.Dispose(ref _profilingMarkers);
            RadianceCache.Dispose(ref _radianceCache);
            ReSTIR_DI.Dispose(ref _restirDI);
        }
        
        /// <summary>
        /// Both lookups pass the same arguments. ExecuteInternal reads the stored results every
        /// frame, so a change applies from the next executed frame.
        /// </summary>
        private void OnQualityChanged()
        {
            _antiAliasingQuality = GraphicsQuality.GetQuality<AntiAliasingQuality>(null, true);
            _quality = GraphicsQuality.GetQuality<RealTimePathTracingQuality>(null, true);
        }

        /// <summary>
        /// The step order matters: validate inputs, refresh reservoir slots, update the cache, set
        /// NVSER, then take one tracing path. All commands go into one command buffer. Early false
        /// returns leave outputs unassigned.
        /// </summary>
        protected override bool ExecuteInternal(
            ref ScriptableRenderContext context,
            ref GraphicsCullingParams cullingParams,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Without ray tracing or denoiser platform support, the inputs are passed through
            // unchanged.
            if (!GraphicsQuality.renderPipelineAsset.IsRayTracingEnabledAndSupported() || !NRDDenoiserPlugin.IsPlatformSupported())
            {
                // The bypass also avoids the cache, reservoir and denoiser work, so none of this
                // module's per-frame state advances on such frames.
                return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }
          
            // Input 11 is the optional command buffer slot declared last in GetInputTypesInternal.
            CommandBufferData commandBufferData = GetCommandBuffer(in moduleParams, in inputs[11]);
            // Resolves the command buffer through the pool. Without one nothing can be recorded,
            // so the frame fails before any state changes.
            CommandBuffer cmdBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);
            
            if (cmdBuffer is null)
            {
                return false;
            }

            // Input 0 is declared optional, but a missing acceleration structure still fails the
            // frame.
            RayTracingAccelerationStructure rtas = inputs[0].valid ? GetManagedData<RayTracingAccelerationStructure>(in moduleParams, in inputs[0]) : null;
            
            if (rtas is null)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "Ray Tracing Acceleration Structure is null!", null);
                return false;
            }

            // Ray reconstruction runs only when the anti-aliasing mode is DLSS and the plugin
            // accepts the configured preset. Otherwise the denoiser path runs.
            bool useRayReconstruction = _antiAliasingQuality.Mode == AntiAliasingQuality.AntiAliasingMode.DLSS
                                        && StreamlinePlugin.UseRayReconstruction(_antiAliasingQuality.DLSSQuality.preset);

            // Inputs 1 to 7 are required textures: base colour, normal, material, custom data,
            // depth, motion and the output colour.
            RenderTextureData baseColor = GetData<RenderTextureData>(in moduleParams, in inputs[1]);
            RenderTextureData normal = GetData<RenderTextureData>(in moduleParams, in inputs[2]);
            RenderTextureData material = GetData<RenderTextureData>(in moduleParams, in inputs[3]);
            RenderTextureData customData = GetData<RenderTextureData>(in moduleParams, in inputs[4]);
            RenderTextureData depth = GetData<RenderTextureData>(in moduleParams, in inputs[5]);
            RenderTextureData motion = GetData<RenderTextureData>(in moduleParams, in inputs[6]);
            RenderTextureData color = GetData<RenderTextureData>(in moduleParams, in inputs[7]);
            
            // History textures are optional. An invalid one is simply not bound in
            // SetRaytracingParam.
            RenderTextureData historyNormalRoughness = inputs[9].valid ? GetData<RenderTextureData>(in moduleParams, in inputs[9]) : RenderTextureData.Invalid;
            RenderTextureData historyDepth = inputs[10].valid ? GetData<RenderTextureData>(in moduleParams, in inputs[10]) : RenderTextureData.Invalid;

            // Any missing required texture fails the frame silently, with no log entry, before
            // profiling starts.
            if (!baseColor.IsValid || !normal.IsValid || !material.IsValid || !customData.IsValid || !depth.IsValid || !motion.IsValid || !color.IsValid)
            {
                return false;
            }

            // The shaders write the final color directly into this texture, so it must be a UAV.
            if (!color.Descriptor.enableRandomWrite)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "Output RT should have random read/write enabled!", null);
                return false;
            }

            DrasarioSRPProfileMarker.Begin(ref _profilingMarkers.@global, cmdBuffer);

            // All dispatches use the dynamic-resolution size, not the full texture size.
            Vector2Int drsSize = DynamicResolutionScaler.GetDRSSize(color.Descriptor.width, color.Descriptor.height, color.Descriptor.useDynamicScale);
            // Taken from the Unity camera transform. It is both this frame's cache position and
            // next frame's previous position.
            var cameraPosition = moduleParams.camera.transform.position;
            
            // Quality counts are cast to int because the shader setters used later take int
            // values.
            var rtpt = new RealTimePathTracerSettings
            {
                shader = _raytracingShader,
                depthBias = _quality.depthBias,
                enableInitialVisibility = _quality.enableInitialVisibility ? 1.0f : 0.0f,
                risInitialSampleCount = (int)_quality.risInitialSampleCount,
                indirectBounceCount = (int)_quality.indirectBounceCount,
                risIndirectSampleCount = (int)_quality.risIndirectSampleCount,
                imageInfiniteLight = GetData<GPUImageInfineLight>(in moduleParams, in inputs[8]),
                    
                rtas = rtas,
                supportsNVSER = _supportsNVSER,
                shaderPass = _shaderPass,
                previousCameraPosition = _previousCameraPosition,
                cameraPosition = cameraPosition,
                size = drsSize,
                camera = moduleParams.srpCamera,
                inputTex = new RealTimePathTracerSettings.InputTex
                {
                    baseColor = baseColor,
                    normal = normal,
                    historyNormalRoughness = historyNormalRoughness,
                    material = material,
                    customData = customData,
                    depth = depth,
                    historyDepth = historyDepth,
                    motion = motion,
                },
                outputTex = new RealTimePathTracerSettings.OutputTex
                {
                    color = color,
                }
            };
            
            // Only staleFrameNumMax is clamped here: a configured 0 becomes 1. The update
            // resolution factor is forwarded unchecked.
            var voxelUpdateInfo = new RadianceCache.Settings()
            {
                updateResolutionFactor = _quality.sharcUpdateResolutionFactor,
                sceneScale = _quality.sharcSceneScale,
                accumulationFrameNum = _quality.sharcAccumulationFrameNum,
                staleFrameNumMax = math.max(1, _quality.sharcStaleFrameNumMax),
            };
            
            // On the first frame with all switches on, the value is 4 | 1 | 2 = 7. From then on it
            // is 3.
            var voxelDebugFlag = RadianceCache.UpdateFlags.None;
            voxelDebugFlag |= _sharcShouldClear ? RadianceCache.UpdateFlags.ShouldClear : RadianceCache.UpdateFlags.None;
            voxelDebugFlag |= _sharcEnableUpdate ? RadianceCache.UpdateFlags.EnableUpdate : RadianceCache.UpdateFlags.None;
            voxelDebugFlag |= _sharcEnableResolve ? RadianceCache.UpdateFlags.EnableResolve : RadianceCache.UpdateFlags.None;
           
            // Any quality value not handled by the switch keeps the None default.
            ReSTIR_DI.ResamplingMode restirDIResamplingMode = ReSTIR_DI.ResamplingMode.None;
            switch(_quality.restirDiMode) {
                case RealTimePathTracingQuality.ReSTIR_DI_Mode.RISOnly:      restirDIResamplingMode = ReSTIR_DI.ResamplingMode.None;                 break;
                case RealTimePathTracingQuality.ReSTIR_DI_Mode.Split:       restirDIResamplingMode = ReSTIR_DI.ResamplingMode.TemporalAndSpatial;   break;
                // Fused is mapped to None here, so the fused-slot path in Refresh is not reached
                // from quality settings.
                case RealTimePathTracingQuality.ReSTIR_DI_Mode.Fused:       restirDIResamplingMode = ReSTIR_DI.ResamplingMode.None;                 break;
            }

            // Must run before any dispatch, because the tracing helpers read its mode and slot
            // indices. It may also downgrade the mode to None.
            ReSTIR_DI.Refresh(ref _restirDI, drsSize, restirDIResamplingMode);
            
            // Paired with the EndSample after both tracing paths, so the sample covers the cache
            // update and the chosen path.
            cmdBuffer.BeginSample("Real Time Path Tracing");
            
            // Runs before the lighting passes, so they read a cache that was resolved this frame.
            UpdateRadianceCache(moduleParams.camera, cmdBuffer, _radianceCache, voxelUpdateInfo, voxelDebugFlag, _sharcRaytracingShader, rtpt, ref _profilingMarkers);
            
            // Clearing happens only on the first executed frame after creation.
            _sharcShouldClear = false;

            // Configured only when support was detected at creation. Both ray tracing shaders get
            // the same setting.
            if (_supportsNVSER)
            {
                // Must be set before the dispatches recorded below.
                NVAPIPlugin.SetupNVAPI(_raytracingShader, 0x1);
                NVAPIPlugin.SetupNVAPI(_sharcRaytracingShader, 0x1);
            }
            
            // Set directly on the shader assets rather than recorded into the command buffer, and
            // set on both shaders whether or not support exists.
            _raytracingShader.SetBool(Uniforms.UseNVSERProperty, _supportsNVSER);
            _sharcRaytracingShader.SetBool(Uniforms.UseNVSERProperty, _supportsNVSER);

            if (useRayReconstruction)
            {
                // Allocated but not released or written in this path.
                RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, RenderTextures.OutputDiffuse, rtpt.outputTex.color.Descriptor, false, FilterMode.Bilinear);
                
                // This path produces the final colour and four guide images in one tracing pass.
                // It runs no denoiser or composition kernel.
                NVRayReconstructionResult result = PathTrace_RayReconstruction(
                    cmdBuffer, in rtpt, in _restirDI, in _radianceCache, in voxelUpdateInfo,
                    ref _profilingMarkers);
                
                // Guide images for the upscaler. They are temporaries that stay allocated past
                // this module.
                outputs[0] = CreateData(in moduleParams, result.albedo, commandBufferData);
                outputs[1] = CreateData(in moduleParams, result.specularAlbedo, commandBufferData);
                outputs[2] = CreateData(in moduleParams, result.normalRoughness, commandBufferData);
                outputs[3] = CreateData(in moduleParams, result.specularHitDistance, commandBufferData);
            }
            else
            {
                // The REBLUR fields are filled but only the RELAX fields are used downstream. Each
                // enable flag follows the RELAX asset for its term.
                var nrdSettings = new NVRealtimeDenoising.Settings()
                {
                    enableDirect = _enableDenoiser && _quality.relaxDirectSettings != null,
                    relaxDirect = _quality.relaxDirectSettings != null ? _quality.relaxDirectSettings.settings : null,
                    reblurDirect = _quality.reblurDirectSettings != null ? _quality.reblurDirectSettings.settings : null,
                    
                    enableIndirect = _enableDenoiser && _quality.relaxIndirectSettings != null,
                    relaxIndirect = _quality.relaxIndirectSettings != null ? _quality.relaxIndirectSettings.settings : null,
                    reblurIndirect = _quality.reblurIndirectSettings != null ? _quality.reblurIndirectSettings.settings : null,
                };
                
                // The denoiser path writes the final colour through the composition kernel at the
                // end of PathTrace_NRD.
                PathTrace_NRD(ref context, cmdBuffer, in rtpt, in _restirDI, in _radianceCache, in voxelUpdateInfo, in _nrd, nrdSettings, ref _profilingMarkers);
                
                // Placeholder outputs of the right type, because no guide images exist in the
                // denoiser path.
                outputs[0] = new GraphicsData(GraphicsDataType.RenderTexture);
                outputs[1] = new GraphicsData(GraphicsDataType.RenderTexture);
                outputs[2] = new GraphicsData(GraphicsDataType.RenderTexture);
                outputs[3] = new GraphicsData(GraphicsDataType.RenderTexture);
            }

            cmdBuffer.EndSample("Real Time Path Tracing");

            // Stored after the dispatches are recorded, so this frame's passes see the old
            // position as "previous".
            _previousCameraPosition = cameraPosition;

            // Ends the marker begun before the settings were built, so its span includes the cache
            // update and the chosen tracing path.
            DrasarioSRPProfileMarker.End(ref _profilingMarkers.@global, cmdBuffer);
            
            return true;
        }

        /// <summary>
        /// The handles of the four guide textures allocated by PathTrace_RayReconstruction.
        /// ExecuteInternal turns them into outputs 0 to 3 in field order.
        /// </summary>
        public struct NVRayReconstructionResult
        {
            public RenderTextureData albedo;
            public RenderTextureData specularAlbedo;
            public RenderTextureData normalRoughness;
            public RenderTextureData specularHitDistance;
        }

        /// <summary>
        /// Allocates the guide targets, then runs the reservoir passes the mode asks for. A final
        /// full-lighting pass writes colour and all four guides. Everything is timed under the
        /// directTrace marker.
        /// </summary>
        static NVRayReconstructionResult PathTrace_RayReconstruction(
            CommandBuffer cmdBuffer,
            in RealTimePathTracerSettings rtpt,
            in ReSTIR_DI restir,
            in RadianceCache sharc,
            in RadianceCache.Settings sharcSettings,
            
            ref ProfilingMarkers markers)
        {
            NVRayReconstructionResult result;
            
            // The guide images copy the output's size and flags and change only the format.
            RenderTextureDescriptor descriptorAlbedo = rtpt.outputTex.color.Descriptor;
            // Both albedo guides use 8 bits per channel. Normal-roughness uses four half-floats,
            // and hit distance uses a single half-float channel.
            descriptorAlbedo.colorFormat = RenderTextureFormat.ARGB32;
            
            RenderTextureDescriptor descriptorSpecularAlbedo = rtpt.outputTex.color.Descriptor;
            descriptorSpecularAlbedo.colorFormat = RenderTextureFormat.ARGB32;
            
            RenderTextureDescriptor descriptorNormalRoughness = rtpt.outputTex.color.Descriptor;
            descriptorNormalRoughness.colorFormat = RenderTextureFormat.ARGBHalf;
            
            RenderTextureDescriptor descriptorSpecularHitDistance = rtpt.outputTex.color.Descriptor;
            descriptorSpecularHitDistance.colorFormat = RenderTextureFormat.RHalf;
            
            // Each temporary is allocated under Identifier and wrapped in a RenderTextureData with
            // the matching descriptor. None are released here, because the caller hands them on as
            // outputs.
            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, RenderTextures.RayReconstructionAlbedo, descriptorAlbedo, false, FilterMode.Bilinear);
            result.albedo = new RenderTextureData(RenderTextures.RayReconstructionAlbedo, descriptorAlbedo, false);
            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, RenderTextures.RayReconstructionSpecularAlbedo, descriptorSpecularAlbedo, false, FilterMode.Bilinear);
            result.specularAlbedo = new RenderTextureData(RenderTextures.RayReconstructionSpecularAlbedo, descriptorSpecularAlbedo, false);
            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, RenderTextures.RayReconstructionNormalRoughness, descriptorNormalRoughness, false, FilterMode.Bilinear);
            result.normalRoughness = new RenderTextureData(RenderTextures.RayReconstructionNormalRoughness, descriptorNormalRoughness, false);
            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, RenderTextures.RayReconstructionSpecularHitDistance, descriptorSpecularHitDistance, false, FilterMode.Bilinear);
            result.specularHitDistance = new RenderTextureData(RenderTextures.RayReconstructionSpecularHitDistance, descriptorSpecularHitDistance, false);

            DrasarioSRPProfileMarker.Begin(ref markers.directTrace, cmdBuffer);
            
            // Each dispatch below re-binds all parameters, so every ray-generation stage sees the
            // same bindings.
            if (restir.mode == ReSTIR_DI.ResamplingMode.None)
            {
                // With no resampling, one dispatch does all the lighting. Its bindings match those
                // of the final pass in the resampling branch.
                SetRadianceCacheParam(cmdBuffer, rtpt.shader, in sharc, rtpt.cameraPosition, rtpt.previousCameraPosition, sharcSettings.sceneScale);
                SetSkyboxParam(cmdBuffer, rtpt.shader, in rtpt.imageInfiniteLight);
                SetRaytracingParam(cmdBuffer, rtpt.shader, in rtpt, in restir);
                
                cmdBuffer.SetRayTracingTextureParam(rtpt.shader, Uniforms.RWColorRTProperty, rtpt.outputTex.color.RenderTargetID);
                cmdBuffer.SetRayTracingTextureParam(rtpt.shader, Uniforms.RWDiffuseAlbedoRTProperty, result.albedo.RenderTargetID);
                cmdBuffer.SetRayTracingTextureParam(rtpt.shader, Uniforms.RWSpecularAlbedoRTProperty, result.specularAlbedo.RenderTargetID);
                cmdBuffer.SetRayTracingTextureParam(rtpt.shader, Uniforms.RWNormalRoughnessProperty, result.normalRoughness.RenderTargetID);
                cmdBuffer.SetRayTracingTextureParam(rtpt.shader, Uniforms.RWSpecularHitTProperty, result.specularHitDistance.RenderTargetID);
                
                // The launch covers the dynamic-resolution size with depth 1. The camera argument
                // lets the dispatch set up camera built-in shader variables.
                cmdBuffer.DispatchRays(rtpt.shader, RayGenerationName.DLSSRR_ComputeFullLighting, (uint)rtpt.size.x, (uint)rtpt.size.y, 1, rtpt.camera.Camera);
            }
            else
            {
                SetRadianceCacheParam(cmdBuffer, rtpt.shader, in sharc, rtpt.cameraPosition, rtpt.previousCameraPosition, sharcSettings.sceneScale);
                SetSkyboxParam(cmdBuffer, rtpt.shader, in rtpt.imageInfiniteLight);
                SetRaytracingParam(cmdBuffer, rtpt.shader, in rtpt, in restir);
                // Writes fresh samples into the initial output slot chosen by Refresh. Later
                // passes read from that slot.
                cmdBuffer.DispatchRays(rtpt.shader, RayGenerationName.ReSTIR_DI_GenerateInitialSamples, (uint)rtpt.size.x, (uint)rtpt.size.y, 1, rtpt.camera.Camera);

                // Reads last frame's reservoirs, so it runs only in modes that request temporal
                // reuse. Refresh has already forced None when history is invalid.
                if (restir.mode == ReSTIR_DI.ResamplingMode.TemporalOnly || restir.mode == ReSTIR_DI.ResamplingMode.TemporalAndSpatial)
                {
                    SetRadianceCacheParam(cmdBuffer, rtpt.shader, in sharc, rtpt.cameraPosition, rtpt.previousCameraPosition, sharcSettings.sceneScale);
                    SetSkyboxParam(cmdBuffer, rtpt.shader, in rtpt.imageInfiniteLight);
                    SetRaytracingParam(cmdBuffer, rtpt.shader, in rtpt, in restir);
                    cmdBuffer.DispatchRays(rtpt.shader, RayGenerationName.ReSTIR_DI_TemporalResampling, (uint)rtpt.size.x, (uint)rtpt.size.y, 1, rtpt.camera.Camera);
                }
                
                // Reads either the temporal output or the initial samples, whichever Refresh
                // selected as the spatial input slot.
                if (restir.mode == ReSTIR_DI.ResamplingMode.SpatialOnly || restir.mode == ReSTIR_DI.ResamplingMode.TemporalAndSpatial)
                {
                    SetRadianceCacheParam(cmdBuffer, rtpt.shader, in sharc, rtpt.cameraPosition, rtpt.previousCameraPosition, sharcSettings.sceneScale);
                    SetSkyboxParam(cmdBuffer, rtpt.shader, in rtpt.imageInfiniteLight);
                    SetRaytracingParam(cmdBuffer, rtpt.shader, in rtpt, in restir);
                    cmdBuffer.DispatchRays(rtpt.shader, RayGenerationName.ReSTIR_DI_SpatialResampling, (uint)rtpt.size.x, (uint)rtpt.size.y, 1, rtpt.camera.Camera);
                }
                
                // Bindings are set again for the final pass, which reads the final input slot and
                // writes the colour and guide images.
                SetRadianceCacheParam(cmdBuffer, rtpt.shader, in sharc, rtpt.cameraPosition, rtpt.previousCameraPosition, sharcSettings.sceneScale);
                SetSkyboxParam(cmdBuffer, rtpt.shader, in rtpt.imageInfiniteLight);
                SetRaytracingParam(cmdBuffer, rtpt.shader, in rtpt, in restir);
                
                cmdBuffer.SetRayTracingTextureParam(rtpt.shader, Uniforms.RWColorRTProperty, rtpt.outputTex.color.RenderTargetID);
                cmdBuffer.SetRayTracingTextureParam(rtpt.shader, Uniforms.RWDiffuseAlbedoRTProperty, result.albedo.RenderTargetID);
                cmdBuffer.SetRayTracingTextureParam(rtpt.shader, Uniforms.RWSpecularAlbedoRTProperty, result.specularAlbedo.RenderTargetID);
                cmdBuffer.SetRayTracingTextureParam(rtpt.shader, Uniforms.RWNormalRoughnessProperty, result.normalRoughness.RenderTargetID);
                cmdBuffer.SetRayTracingTextureParam(rtpt.shader, Uniforms.RWSpecularHitTProperty, result.specularHitDistance.RenderTargetID);
                
                // The same entry point as in the None branch, so both branches write the same five
                // targets.
                cmdBuffer.DispatchRays(rtpt.shader, RayGenerationName.DLSSRR_ComputeFullLighting, (uint)rtpt.size.x, (uint)rtpt.size.y, 1, rtpt.camera.Camera);
            }
            
            DrasarioSRPProfileMarker.End(ref markers.directTrace, cmdBuffer);
            
            return result;
        }
        
        /// <summary>
        /// Runs five stages in order: direct trace, direct denoise, indirect trace, indirect
        /// denoise, then composition into the output colour. Temporaries are released as soon as
        /// their last reader has been recorded.
        /// </summary>
        static void PathTrace_NRD(
            ref ScriptableRenderContext context,
            CommandBuffer cmdBuffer,
            in RealTimePathTracerSettings rtpt,
            in ReSTIR_DI restir,
            in RadianceCache sharc,
            in RadianceCache.Settings sharcSettings,
            
            in NVRealtimeDenoising nrd,
            NVRealtimeDenoising.Settings nrdSettings,
            
            ref ProfilingMarkers markers)
        {
            // These two temporaries use the output's full descriptor, while every launch covers
            // only the dynamic-resolution size. They hold direct lighting first and indirect
            // lighting later.
            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, RenderTextures.OutputDiffuse, rtpt.outputTex.color.Descriptor, false, FilterMode.Bilinear);
            RenderTextureData directLightingDiffuse = new RenderTextureData(RenderTextures.OutputDiffuse, rtpt.outputTex.color.Descriptor, false);
            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, RenderTextures.OutputSpecular, rtpt.outputTex.color.Descriptor, false, FilterMode.Bilinear);
            RenderTextureData directLightingSpecular = new RenderTextureData(RenderTextures.OutputSpecular, rtpt.outputTex.color.Descriptor, false);
            
            // Profiler samples nest: Direct Lighting contains ReSTIR DI and then Denoise.
            cmdBuffer.BeginSample("Direct Lighting");
            
            cmdBuffer.BeginSample("ReSTIR DI");
            
            DrasarioSRPProfileMarker.Begin(ref markers.directTrace, cmdBuffer);

            // Without resampling, direct lighting is computed in a single dispatch.
            if (restir.mode == ReSTIR_DI.ResamplingMode.None)
            {
                SetRadianceCacheParam(cmdBuffer, rtpt.shader, in sharc, rtpt.cameraPosition, rtpt.previousCameraPosition, sharcSettings.sceneScale);
                SetSkyboxParam(cmdBuffer, rtpt.shader, in rtpt.imageInfiniteLight);
                SetRaytracingParam(cmdBuffer, rtpt.shader, in rtpt, in restir); 
                
                cmdBuffer.SetRayTracingTextureParam(rtpt.shader, Uniforms.OutputDiffuseRTProperty, directLightingDiffuse.RenderTargetID);
                cmdBuffer.SetRayTracingTextureParam(rtpt.shader, Uniforms.OutputSpecularRTProperty, directLightingSpecular.RenderTargetID);
                
                // Writes noisy direct diffuse and specular into the two temporaries for the
                // denoise stage.
                cmdBuffer.DispatchRays(rtpt.shader, RayGenerationName.ComputeDirectLighting, (uint)rtpt.size.x, (uint)rtpt.size.y, 1, rtpt.camera.Camera);
            }
            else
            {
                SetRadianceCacheParam(cmdBuffer, rtpt.shader, in sharc, rtpt.cameraPosition, rtpt.previousCameraPosition, sharcSettings.sceneScale);
                SetSkyboxParam(cmdBuffer, rtpt.shader, in rtpt.imageInfiniteLight);
                SetRaytracingParam(cmdBuffer, rtpt.shader, in rtpt, in restir);
                // Writes the initial reservoir samples. No lighting targets are bound for this
                // pass.
                cmdBuffer.DispatchRays(rtpt.shader, RayGenerationName.ReSTIR_DI_GenerateInitialSamples, (uint)rtpt.size.x, (uint)rtpt.size.y, 1, rtpt.camera.Camera);

                if (restir.mode == ReSTIR_DI.ResamplingMode.TemporalOnly || restir.mode == ReSTIR_DI.ResamplingMode.TemporalAndSpatial)
                {
                    SetRadianceCacheParam(cmdBuffer, rtpt.shader, in sharc, rtpt.cameraPosition, rtpt.previousCameraPosition, sharcSettings.sceneScale);
                    SetSkyboxParam(cmdBuffer, rtpt.shader, in rtpt.imageInfiniteLight);
                    SetRaytracingParam(cmdBuffer, rtpt.shader, in rtpt, in restir);
                    // Runs only for temporal modes. It merges last frame's reservoir slot into
                    // this frame's candidates.
                    cmdBuffer.DispatchRays(rtpt.shader, RayGenerationName.ReSTIR_DI_TemporalResampling, (uint)rtpt.size.x, (uint)rtpt.size.y, 1, rtpt.camera.Camera);
                }
                
                if (restir.mode == ReSTIR_DI.ResamplingMode.SpatialOnly || restir.mode == ReSTIR_DI.ResamplingMode.TemporalAndSpatial)
                {
                    SetRadianceCacheParam(cmdBuffer, rtpt.shader, in sharc, rtpt.cameraPosition, rtpt.previousCameraPosition, sharcSettings.sceneScale);
                    SetSkyboxParam(cmdBuffer, rtpt.shader, in rtpt.imageInfiniteLight);
                    SetRaytracingParam(cmdBuffer, rtpt.shader, in rtpt, in restir);
                    // Runs only for spatial modes. Neighbour offsets come from the buffer filled
                    // in ReSTIR_DI.Create.
                    cmdBuffer.DispatchRays(rtpt.shader, RayGenerationName.ReSTIR_DI_SpatialResampling, (uint)rtpt.size.x, (uint)rtpt.size.y, 1, rtpt.camera.Camera);
                }
                
                SetRadianceCacheParam(cmdBuffer, rtpt.shader, in sharc, rtpt.cameraPosition, rtpt.previousCameraPosition, sharcSettings.sceneScale);
                SetSkyboxParam(cmdBuffer, rtpt.shader, in rtpt.imageInfiniteLight);
                SetRaytracingParam(cmdBuffer, rtpt.shader, in rtpt, in restir);
                
                cmdBuffer.SetRayTracingTextureParam(rtpt.shader, Uniforms.OutputDiffuseRTProperty, directLightingDiffuse.RenderTargetID);
                cmdBuffer.SetRayTracingTextureParam(rtpt.shader, Uniforms.OutputSpecularRTProperty, directLightingSpecular.RenderTargetID);
                
                // The final direct pass reads the final reservoir slot and writes the same two
                // targets as the None branch.
                cmdBuffer.DispatchRays(rtpt.shader, RayGenerationName.ComputeDirectLighting, (uint)rtpt.size.x, (uint)rtpt.size.y, 1, rtpt.camera.Camera);
            }

            DrasarioSRPProfileMarker.End(ref markers.directTrace, cmdBuffer);

            cmdBuffer.EndSample("ReSTIR DI");
            cmdBuffer.BeginSample("Denoise");
            
            DrasarioSRPProfileMarker.Begin(ref markers.directDenoise, cmdBuffer);
            
            // The denoised direct targets stay allocated through the indirect stages, because the
            // composition kernel reads them at the end.
            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, RenderTextures.OutputDenoisedDirectDiffuse, rtpt.outputTex.color.Descriptor, false, FilterMode.Bilinear);
            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, RenderTextures.OutputDenoisedDirectSpecular, rtpt.outputTex.color.Descriptor, false, FilterMode.Bilinear);
            RenderTextureData directDenoisedDiffuse = new RenderTextureData(RenderTextures.OutputDenoisedDirectDiffuse, rtpt.outputTex.color.Descriptor, false);
            RenderTextureData directDenoisedSpecular = new RenderTextureData(RenderTextures.OutputDenoisedDirectSpecular, rtpt.outputTex.color.Descriptor, false);
            
            // Denoising is enabled only when RELAX settings exist. The REBLUR settings are passed
            // but not used here.
            if (nrdSettings.enableDirect)
            {
                // Denoises the two noisy direct terms into the two denoised targets. It uses
                // depth, normal, material and motion from the G-buffer as guides.
                nrd.directDenoiser.Denoise_RELAX(
                    context,
                    cmdBuffer,
                    rtpt.camera,
                    directLightingDiffuse,
                    directLightingSpecular,
                    directDenoisedDiffuse,
                    directDenoisedSpecular,
                    rtpt.inputTex.depth,
                    rtpt.inputTex.normal,
                    rtpt.inputTex.material,
                    rtpt.inputTex.motion,
                    nrdSettings.relaxDirect);
            }
            else
            {
                // Copying keeps the composition inputs identical whether or not denoising runs.
                cmdBuffer.Blit(directLightingDiffuse.RenderTargetID, directDenoisedDiffuse.RenderTargetID);
                // Without denoising, plain copies fill the same targets the composition reads.
                cmdBuffer.Blit(directLightingSpecular.RenderTargetID, directDenoisedSpecular.RenderTargetID);
            }
            
            DrasarioSRPProfileMarker.End(ref markers.directDenoise, cmdBuffer);
            
            cmdBuffer.EndSample("Denoise");
            
            cmdBuffer.EndSample("Direct Lighting");
            
            cmdBuffer.BeginSample("Indirect Lighting");
            cmdBuffer.BeginSample("Path Trace");
            
            DrasarioSRPProfileMarker.Begin(ref markers.indirectTrace, cmdBuffer);
            
            // The indirect pass writes over the direct lighting targets, which were already
            // consumed or copied above.
            SetSkyboxParam(cmdBuffer, rtpt.shader, in rtpt.imageInfiniteLight);
            SetRaytracingParam(cmdBuffer, rtpt.shader, in rtpt, in restir);
            
            cmdBuffer.SetRayTracingTextureParam(rtpt.shader, Uniforms.OutputDiffuseRTProperty, directLightingDiffuse.RenderTargetID);
            cmdBuffer.SetRayTracingTextureParam(rtpt.shader, Uniforms.OutputSpecularRTProperty, directLightingSpecular.RenderTargetID);
            
            SetRadianceCacheParam(cmdBuffer, rtpt.shader, in sharc, rtpt.cameraPosition, rtpt.previousCameraPosition, sharcSettings.sceneScale);
            
            // Holds the same string as RayGenerationName.ComputeIndirectLighting.
            const string ComputeLightingKernelName = "ComputeIndirectLighting";
            // Overwrites the diffuse and specular temporaries with indirect lighting. Direct
            // lighting was already moved into the denoised targets.
            cmdBuffer.DispatchRays(rtpt.shader, ComputeLightingKernelName, (uint)rtpt.size.x, (uint)rtpt.size.y, 1, rtpt.camera.Camera);
            
            DrasarioSRPProfileMarker.End(ref markers.indirectTrace, cmdBuffer);
            
            cmdBuffer.EndSample("Path Trace");
            cmdBuffer.BeginSample("Denoise");
            
            DrasarioSRPProfileMarker.Begin(ref markers.indirectDenoise, cmdBuffer);
            
            // Separate targets keep denoised indirect lighting apart from denoised direct lighting
            // until composition.
            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, RenderTextures.OutputDenoisedDiffuseIrradiance, rtpt.outputTex.color.Descriptor, false, FilterMode.Bilinear);
            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, RenderTextures.OutputDenoisedSpecularIrradiance, rtpt.outputTex.color.Descriptor, false, FilterMode.Bilinear);
            
            // These reuse the direct-lighting RT IDs, which now hold indirect lighting.
            RenderTextureData indirectLightingDiffuse = new RenderTextureData(RenderTextures.OutputDiffuse, rtpt.outputTex.color.Descriptor, false);
            RenderTextureData indirectDenoisedDiffuse = new RenderTextureData(RenderTextures.OutputDenoisedDiffuseIrradiance, rtpt.outputTex.color.Descriptor, false);

            RenderTextureData indirectLightingSpecular = new RenderTextureData(RenderTextures.OutputSpecular, rtpt.outputTex.color.Descriptor, false);
            RenderTextureData indirectDenoisedSpecular = new RenderTextureData(RenderTextures.OutputDenoisedSpecularIrradiance, rtpt.outputTex.color.Descriptor, false);
            
            // Same rule as the direct stage: RELAX when enabled, a plain copy otherwise. The
            // indirect denoiser keeps its own history.
            if (nrdSettings.enableIndirect)
            {
                nrd.indirectDenoiser.Denoise_RELAX(
                    context,
                    cmdBuffer,
                    rtpt.camera,
                    indirectLightingDiffuse,
                    indirectLightingSpecular,
                    indirectDenoisedDiffuse,
                    indirectDenoisedSpecular,
                    rtpt.inputTex.depth,
                    rtpt.inputTex.normal,
                    rtpt.inputTex.material,
                    rtpt.inputTex.motion,
                    nrdSettings.relaxIndirect);
            }
            else
            {
                // Copies noisy indirect lighting so the composition inputs are always filled.
                cmdBuffer.Blit(indirectLightingDiffuse.RenderTargetID, indirectDenoisedDiffuse.RenderTargetID);
                cmdBuffer.Blit(indirectLightingSpecular.RenderTargetID, indirectDenoisedSpecular.RenderTargetID);
            }
               
            DrasarioSRPProfileMarker.End(ref markers.indirectDenoise, cmdBuffer);
            
            cmdBuffer.EndSample("Denoise");
            cmdBuffer.EndSample("Indirect Lighting");
            
            // Released only after both denoise stages have read them.
            RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, RenderTextures.OutputDiffuse);
            RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, RenderTextures.OutputSpecular);
            
            cmdBuffer.BeginSample("Recomposition");
            
            DrasarioSRPProfileMarker.Begin(ref markers.recomposition, cmdBuffer);
            
            ComputeKernel finalCompositionKernel = nrd.finalCompositionKernel;
            // The composition writes into the module's output colour. It reads the G-buffer and
            // the four denoised lighting terms.
            finalCompositionKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputRTProperty, rtpt.outputTex.color.RenderTargetID);
            finalCompositionKernel.SetComputeTextureParam(cmdBuffer, Uniforms.DepthRTProperty, rtpt.inputTex.depth.RenderTargetID);
            finalCompositionKernel.SetComputeTextureParam(cmdBuffer, Uniforms.BaseColorRTProperty, rtpt.inputTex.baseColor.RenderTargetID);
            finalCompositionKernel.SetComputeTextureParam(cmdBuffer, Uniforms.NormalRTProperty, rtpt.inputTex.normal.RenderTargetID);
            finalCompositionKernel.SetComputeTextureParam(cmdBuffer, Uniforms.MaterialRTProperty, rtpt.inputTex.material.RenderTargetID);
            finalCompositionKernel.SetComputeTextureParam(cmdBuffer, Uniforms.CustomDataRTProperty, rtpt.inputTex.customData.RenderTargetID);
            // These four bindings are the only place the direct and indirect results meet.
            finalCompositionKernel.SetComputeTextureParam(cmdBuffer, Uniforms.InputDirectDiffuseRTProperty, directDenoisedDiffuse.RenderTargetID);
            finalCompositionKernel.SetComputeTextureParam(cmdBuffer, Uniforms.InputDirectSpecularRTProperty, directDenoisedSpecular.RenderTargetID);
            finalCompositionKernel.SetComputeTextureParam(cmdBuffer, Uniforms.InputIndirectDiffuseRTProperty, indirectDenoisedDiffuse.RenderTargetID);
            finalCompositionKernel.SetComputeTextureParam(cmdBuffer, Uniforms.InputIndirectSpecularRTProperty, indirectDenoisedSpecular.RenderTargetID);
            // Only xy are set. The kernel gets the dynamic-resolution size, not the texture size.
            cmdBuffer.SetComputeVectorParam(nrd.finalCompositionKernel.ComputeShader, Uniforms.ViewportSizeProperty, new Vector4(rtpt.size.x, rtpt.size.y));
            
            // The dispatch covers the dynamic-resolution size, matching the viewport size set
            // above.
            finalCompositionKernel.CeilDispatch(cmdBuffer, rtpt.size);
            
            // The four denoised temporaries are released right after the composition dispatch that
            // reads them has been recorded.
            RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, RenderTextures.OutputDenoisedDirectDiffuse);
            RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, RenderTextures.OutputDenoisedDirectSpecular);
            RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, RenderTextures.OutputDenoisedDiffuseIrradiance);
            RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, RenderTextures.OutputDenoisedSpecularIrradiance);
            
            DrasarioSRPProfileMarker.End(ref markers.recomposition, cmdBuffer);
            
            cmdBuffer.EndSample("Recomposition");
        }

        /// <summary>
        /// Runs the cache stages the flags allow, in a fixed order: clear, then clear-before-update
        /// plus update rays, then resolve plus compaction. The structs arrive by value, but their
        /// buffers are shared references, so the writes land in the module's cache.
        /// </summary>
        private static void UpdateRadianceCache(
            Camera camera,
            CommandBuffer cmdBuffer,
            RadianceCache sharc,
            RadianceCache.Settings sharcSettings,
            RadianceCache.UpdateFlags updateFlags,
            RayTracingShader rayShader,
            RealTimePathTracerSettings rtpt,
            ref ProfilingMarkers markers)
        {
            // Integer division. Example: 1920x1080 with a factor of 5 gives 384x216 update rays. A
            // factor of 0 would throw.
            Vector2Int updateSize   = rtpt.size / sharcSettings.updateResolutionFactor;
            // The same parity selection as SetRadianceCacheParam. Both must agree within a frame.
            GraphicsBuffer currentSHaRCDataBuffer = DrasarioRenderPipeline.RenderedFrameIndex % 2 == 0 ? sharc.voxelDataABuffer : sharc.voxelDataBBuffer;
            // The buffer written on the previous frame. Example: frame 10 gives current A and
            // previous B, and frame 11 swaps them.
            GraphicsBuffer oldSHaRCDataBuffer = DrasarioRenderPipeline.RenderedFrameIndex % 2 == 0 ? sharc.voxelDataBBuffer : sharc.voxelDataABuffer;
            
            DrasarioSRPProfileMarker.Begin(ref markers.radianceCache, cmdBuffer);
            
            // The update shader gets the sky binding once, before any stage, and keeps it for the
            // update launch.
            SetSkyboxParam(cmdBuffer, rayShader, in rtpt.imageInfiniteLight);
            
            cmdBuffer.BeginSample("SHaRC");
            
            // Clears every entry in both voxel buffers, so stale history from either parity cannot
            // leak in.
            if ((updateFlags & RadianceCache.UpdateFlags.ShouldClear) != 0)
            {
                cmdBuffer.BeginSample("Clear");
                // Every cache kernel gets the entry count, so it can operate over the full 2^23
                // range.
                cmdBuffer.SetComputeIntParam(sharc.clearKernel.ComputeShader, Uniforms.EntriesCountProperty, (int)SHARC_ENTRIES_COUNT);
                sharc.clearKernel.SetComputeBufferParam(cmdBuffer, Uniforms.HashEntriesBufferProperty, sharc.hashEntriesBuffer);
                sharc.clearKernel.SetComputeBufferParam(cmdBuffer, Uniforms.CopyOffsetBufferProperty, sharc.copyOffsetBuffer);
                sharc.clearKernel.SetComputeBufferParam(cmdBuffer, Uniforms.VoxelDataBufferProperty, currentSHaRCDataBuffer);
                sharc.clearKernel.SetComputeBufferParam(cmdBuffer, Uniforms.VoxelDataBufferPrevProperty, oldSHaRCDataBuffer);
                // Ceil division over 256-thread groups. A change to the entry count works only if
                // the kernel's group size stays 256.
                sharc.clearKernel.Dispatch(cmdBuffer, (int)(SHARC_ENTRIES_COUNT + 256 - 1) / 256, 1, 1);
                cmdBuffer.EndSample("Clear");
            }
            
            if ((updateFlags & RadianceCache.UpdateFlags.EnableUpdate) != 0)
            {
                cmdBuffer.BeginSample("Update");
                // Only the current-parity voxel buffer is bound for this kernel.
                cmdBuffer.SetComputeIntParam(sharc.clearBeforeUpdateKernel.ComputeShader, Uniforms.EntriesCountProperty, (int)SHARC_ENTRIES_COUNT);
                sharc.clearBeforeUpdateKernel.SetComputeBufferParam(cmdBuffer, Uniforms.VoxelDataBufferProperty, currentSHaRCDataBuffer);
                // Resets only this frame's voxel buffer before the rays accumulate into it. The
                // previous buffer stays as history.
                sharc.clearBeforeUpdateKernel.Dispatch(cmdBuffer, (int)(SHARC_ENTRIES_COUNT + 256 - 1) / 256, 1, 1);
                // A default ReSTIR value makes SetRaytracingParam take the branch that sets RIS
                // counts to 0, so no reservoirs are bound here.
                ReSTIR_DI noRestir = default;
                // Also binds the G-buffer, depth bias and camera matrices on the update shader,
                // since it uses the same helper as the lighting passes.
                SetRaytracingParam(cmdBuffer, rayShader, in rtpt, in noRestir);
                // The shader receives the same factor that sized the launch below.
                cmdBuffer.SetRayTracingIntParam(rayShader, Uniforms.UpdateResolutionFactorProperty, sharcSettings.updateResolutionFactor);
                SetRadianceCacheParam(cmdBuffer, rayShader, in sharc, rtpt.cameraPosition, rtpt.previousCameraPosition, sharcSettings.sceneScale);
                
                // Launched at the reduced update size, and only on frames where the update flag is
                // set.
                cmdBuffer.DispatchRays(rayShader, ShareUpdateRayGenName, (uint)(updateSize.x), (uint)updateSize.y, 1, camera);
                cmdBuffer.EndSample("Update");
            }
            
            if ((updateFlags & RadianceCache.UpdateFlags.EnableResolve) != 0)
            {
                cmdBuffer.BeginSample("Resolve");
                // Resolve sees both parity buffers plus the hash and copy-offset buffers, because
                // it works across frames.
                sharc.resolveKernel.SetComputeBufferParam(cmdBuffer, Uniforms.HashEntriesBufferProperty, sharc.hashEntriesBuffer);
                sharc.resolveKernel.SetComputeBufferParam(cmdBuffer, Uniforms.CopyOffsetBufferProperty, sharc.copyOffsetBuffer);
                sharc.resolveKernel.SetComputeBufferParam(cmdBuffer, Uniforms.VoxelDataBufferProperty, currentSHaRCDataBuffer);
                sharc.resolveKernel.SetComputeBufferParam(cmdBuffer, Uniforms.VoxelDataBufferPrevProperty, oldSHaRCDataBuffer);
                cmdBuffer.SetComputeFloatParam(sharc.resolveKernel.ComputeShader, Uniforms.SceneScaleProperty, sharcSettings.sceneScale);
                cmdBuffer.SetComputeIntParam(sharc.resolveKernel.ComputeShader, Uniforms.EntriesCountProperty, (int)SHARC_ENTRIES_COUNT);
                // Camera positions, accumulation frame count and stale limit all come from this
                // frame's settings and module state.
                cmdBuffer.SetComputeVectorParam(sharc.resolveKernel.ComputeShader, Uniforms.CameraPositionProperty, rtpt.cameraPosition);
                cmdBuffer.SetComputeVectorParam(sharc.resolveKernel.ComputeShader, Uniforms.PreviousCameraPositionProperty, rtpt.previousCameraPosition);
                cmdBuffer.SetComputeIntParam(sharc.resolveKernel.ComputeShader, Uniforms.AccumulationFrameNumProperty, sharcSettings.accumulationFrameNum);
                cmdBuffer.SetComputeIntParam(sharc.resolveKernel.ComputeShader, Uniforms.StaleFrameNumMaxProperty, sharcSettings.staleFrameNumMax);
                
                // Resolve merges the current and previous voxel data, and compaction then rewrites
                // the hash entries through the copy offsets. The order matters.
                sharc.resolveKernel.Dispatch(cmdBuffer, (int)(SHARC_ENTRIES_COUNT + 256 - 1) / 256, 1, 1);
                cmdBuffer.EndSample("Resolve");
                cmdBuffer.BeginSample("Compaction");
                // Compaction runs only when resolve ran, since both sit behind EnableResolve.
                cmdBuffer.SetComputeIntParam(sharc.hashCopyKernel.ComputeShader, Uniforms.EntriesCountProperty, (int)SHARC_ENTRIES_COUNT);
                sharc.hashCopyKernel.SetComputeBufferParam(cmdBuffer, Uniforms.HashEntriesBufferProperty, sharc.hashEntriesBuffer);
                sharc.hashCopyKernel.SetComputeBufferParam(cmdBuffer, Uniforms.CopyOffsetBufferProperty, sharc.copyOffsetBuffer);
                sharc.hashCopyKernel.Dispatch(cmdBuffer, (int)(SHARC_ENTRIES_COUNT + 256 - 1) / 256, 1, 1);
                cmdBuffer.EndSample("Compaction");
            }
            
            cmdBuffer.EndSample("SHaRC");

            DrasarioSRPProfileMarker.End(ref markers.radianceCache, cmdBuffer);
        }

        /// <summary>
        /// Binds everything a lighting or update launch reads except sky and cache data. Every
        /// dispatch in this file calls it first, because all stages share one shader.
        /// </summary>
        private static void SetRaytracingParam(CommandBuffer cmdBuffer, RayTracingShader rayShader, in RealTimePathTracerSettings rtpt, in ReSTIR_DI restir)
        {
            // Selects the material pass used by the hit shaders for this shader's launches.
            cmdBuffer.SetRayTracingShaderPass(rayShader, rtpt.shaderPass);
            // The scene geometry every ray in this launch traces against.
            cmdBuffer.SetRayTracingAccelerationStructure(rayShader, Uniforms.AccelerationStructureProperty, rtpt.rtas);
            cmdBuffer.SetRayTracingTextureParam(rayShader, Uniforms.BaseColorRTProperty, rtpt.inputTex.baseColor.RenderTargetID);
            cmdBuffer.SetRayTracingTextureParam(rayShader, Uniforms.NormalRTProperty, rtpt.inputTex.normal.RenderTargetID);
            
            // Left unbound when there is no history, so the shader keeps whatever texture was
            // bound before.
            if (rtpt.inputTex.historyNormalRoughness.IsValid)
            {
                cmdBuffer.SetRayTracingTextureParam(rayShader, Uniforms.HistoryNormalRoughnessRTProperty, rtpt.inputTex.historyNormalRoughness.RenderTargetID);
            }
            
            cmdBuffer.SetRayTracingTextureParam(rayShader, Uniforms.MaterialRTProperty, rtpt.inputTex.material.RenderTargetID);
            cmdBuffer.SetRayTracingTextureParam(rayShader, Uniforms.CustomDataRTProperty, rtpt.inputTex.customData.RenderTargetID);
            cmdBuffer.SetRayTracingTextureParam(rayShader, Uniforms.DepthRTProperty, rtpt.inputTex.depth.RenderTargetID);
            // depthBias comes from the quality settings without further change.
            cmdBuffer.SetRayTracingFloatParam(rayShader, Uniforms.DepthBiasProperty, rtpt.depthBias);
            
            // The conversion copies the camera's view matrix, so clearing its translation does not
            // change the camera.
            float4x4 viewMatrix = (float4x4)rtpt.camera.ViewMatrix;
            // Removes the translation, giving a camera-relative view-projection that matches
            // camera-relative positions.
            viewMatrix.c3 = new float4(0, 0, 0, 1);
            
            // Set as a global, so it also affects other shaders in this command buffer.
            cmdBuffer.SetGlobalMatrix(Uniforms.CameraRelativeViewProjectionMatrixProperty, (Matrix4x4)math.mul((float4x4)GL.GetGPUProjectionMatrix(rtpt.camera.ProjectionMatrix, false), viewMatrix));
            // Unlike the matrix above, this one is the camera's full camera-to-world transform,
            // translation included.
            cmdBuffer.SetRayTracingMatrixParam(rayShader, Uniforms.CameraInverseViewProperty, rtpt.camera.Camera.cameraToWorldMatrix);
            cmdBuffer.SetRayTracingIntParam(rayShader, Uniforms.IndirectBounceCountProperty, rtpt.indirectBounceCount);
            
            // When disabled, only the RIS sample counts are set to zero, and the reservoir buffers
            // stay unbound.
            if (restir.enable)
            {
                cmdBuffer.SetRayTracingIntParam(rayShader, Uniforms.RisInitialSampleCountProperty, rtpt.risInitialSampleCount);
                cmdBuffer.SetRayTracingFloatParam(rayShader, Uniforms.EnableInitialVisibilityProperty, rtpt.enableInitialVisibility);
                cmdBuffer.SetRayTracingIntParam(rayShader, Uniforms.RisIndirectSampleCountProperty, rtpt.risIndirectSampleCount);
                
                cmdBuffer.SetRayTracingIntParam(rayShader, Uniforms.InitialResamplingOutputIndexProperty, (int)restir.initialResamplingOutputIndex);
                cmdBuffer.SetRayTracingIntParam(rayShader, Uniforms.TemporalResamplingInputIndexProperty, (int)restir.temporalResamplingInputIndex);
                cmdBuffer.SetRayTracingIntParam(rayShader, Uniforms.TemporalResamplingOutputIndexProperty, (int)restir.temporalResamplingOutputIndex);
                cmdBuffer.SetRayTracingIntParam(rayShader, Uniforms.SpatialResamplingInputIndexProperty, (int)restir.spatialResamplingInputIndex);
                cmdBuffer.SetRayTracingIntParam(rayShader, Uniforms.SpatialResamplingOutputIndexProperty, (int)restir.spatialResamplingOutputIndex);
                cmdBuffer.SetRayTracingIntParam(rayShader, Uniforms.FinalResamplingInputIndexProperty, (int)restir.finalResamplingInputIndex);
                
                // Counts float2 elements (8192), not accepted points.
                cmdBuffer.SetRayTracingIntParam(rayShader, Uniforms.RestirDINeighbourOffsetCountProperty, restir.neighbourOffsetsBuffer.count);
                cmdBuffer.SetRayTracingBufferParam(rayShader, Uniforms.RWHistoryRestirDIReservoirProperty, restir.reservoirBuffer);
                cmdBuffer.SetRayTracingBufferParam(rayShader, Uniforms.RestirDINeighbourOffsetsBufferProperty, restir.neighbourOffsetsBuffer);
            }
            else
            {
                cmdBuffer.SetRayTracingIntParam(rayShader, Uniforms.RisInitialSampleCountProperty, 0);
                cmdBuffer.SetRayTracingIntParam(rayShader, Uniforms.RisIndirectSampleCountProperty, 0);
            }
        }

        /// <summary>
        /// Binds the sky texture, its Y rotation and its scale. It is called before every lighting
        /// launch and once per frame for the cache update.
        /// </summary>
        private static void SetSkyboxParam(CommandBuffer commandBuffer, RayTracingShader rayTracingShader, in GPUImageInfineLight imageInfiniteLight)
        {
            commandBuffer.SetRayTracingTextureParam(rayTracingShader, Uniforms.SkyboxTextureProperty, imageInfiniteLight.texture);
            commandBuffer.SetRayTracingFloatParam(rayTracingShader, Uniforms.SkyboxRotationProperty, imageInfiniteLight.rotationY);
            commandBuffer.SetRayTracingFloatParam(rayTracingShader, Uniforms.SkyboxIlluminanceProperty, imageInfiniteLight.scale);
        }

        /// <summary>
        /// Binds the cache on a ray tracing shader. The parity selection must match
        /// UpdateRadianceCache's, so lighting reads the buffer that was resolved this frame.
        /// </summary>
        private static void SetRadianceCacheParam(CommandBuffer cmdBuffer, RayTracingShader rayShader, in RadianceCache sharc, Vector3 cameraPosition, Vector3 previousCameraPosition, float sceneScale)
        {
            // Example: on an even frame A is current and B is previous, and on an odd frame the
            // two swap.
            GraphicsBuffer currentSHaRCDataBuffer = DrasarioRenderPipeline.RenderedFrameIndex % 2 == 0 ? sharc.voxelDataABuffer : sharc.voxelDataBBuffer;
            GraphicsBuffer oldSHaRCDataBuffer = DrasarioRenderPipeline.RenderedFrameIndex % 2 == 0 ? sharc.voxelDataBBuffer : sharc.voxelDataABuffer;
            cmdBuffer.SetRayTracingBufferParam(rayShader, Uniforms.HashEntriesBufferProperty, sharc.hashEntriesBuffer);
            cmdBuffer.SetRayTracingBufferParam(rayShader, Uniforms.CopyOffsetBufferProperty, sharc.copyOffsetBuffer);
            cmdBuffer.SetRayTracingBufferParam(rayShader, Uniforms.VoxelDataBufferProperty, currentSHaRCDataBuffer);
            cmdBuffer.SetRayTracingBufferParam(rayShader, Uniforms.VoxelDataBufferPrevProperty, oldSHaRCDataBuffer);
            cmdBuffer.SetRayTracingFloatParam(rayShader, Uniforms.SceneScaleProperty, sceneScale);
            cmdBuffer.SetRayTracingIntParam(rayShader, Uniforms.EntriesCountProperty, (int)SHARC_ENTRIES_COUNT);
            cmdBuffer.SetRayTracingVectorParam(rayShader, Uniforms.CameraPositionProperty, cameraPosition);
            cmdBuffer.SetRayTracingVectorParam(rayShader, Uniforms.PreviousCameraPositionProperty, previousCameraPosition);
        }

        /// <summary>
        /// Declares 12 inputs, matching the 12 passed to the base constructor. The boolean marks
        /// optionality, as the checks in ExecuteInternal follow.
        /// </summary>
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            // The order here fixes the inputs[] indices used in ExecuteInternal: 0 is the
            // acceleration structure, 1-7 are textures, 8 is the sky light, 9-10 are history, and
            // 11 is the command buffer.
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.AccelerationStructure, true);
            
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            // Declared by byte size rather than by data type. ExecuteInternal reads it as a
            // GPUImageInfineLight.
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(UnsafeUtility.SizeOf<GPUImageInfineLight>(), false);
            
            // Inputs 9 and 10 are history normal-roughness and history depth, both optional.
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
            
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        /// <summary>
        /// Four outputs, matching the 4 passed to the base constructor. The denoiser path fills
        /// them with empty placeholders.
        /// </summary>
        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
        }

        public static class HistoryBuffer
        {
            /// <summary>
            /// string.GetHashCode is not guaranteed to stay stable across runtimes, so these IDs
            /// are valid only within one process.
            /// </summary>
            public static readonly int RisDiBuffer = "History_RisDiBuffer".GetHashCode();
        }

        /// <summary>
        /// Each ID keys one NRDDiffuseSpecularDenoiser built in NVRealtimeDenoising.Create, so
        /// direct and indirect denoising keep separate state.
        /// </summary>
        public static class Denoisers
        {
            public static readonly int DirectLighting = "RTPT_DirectLighting".GetHashCode();
            public static readonly int IndirectLighting = "RTPT_IndirectLighting".GetHashCode();
        }
    }
}
