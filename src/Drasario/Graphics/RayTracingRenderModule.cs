/*
 * Renders a camera's view by dispatching a ray tracing shader once per pixel. In real-time mode
 * the rays write straight into the target texture; in accumulation mode they build up samples over
 * frames in a per-camera history buffer, which is optionally denoised and then run through an
 * exposure pass into the target. Each camera gets a CameraRTData slot in a pooled array, found by
 * its instance ID, holding its textures, frame counter, last transform, variance estimator, async
 * readback and denoiser. A camera move resets the counter so accumulation restarts, and once the
 * counter passes the frame limit only the exposure pass runs. The static videoMode fields let
 * outside code set a fixed sample budget per frame and force a restart on demand.
 */
using Drasario.Common;
using Drasario.Graphics.Pathtracing;
using Drasario.Graphics.Quality;
using Drasario.Graphics.StreamingVirtualTextures;
using Drasario.Serialization;
using System;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Experimental.Rendering.RenderGraphModule;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public class RayTracingRenderModule : IGraphicsModule
    {
        /// <summary>
        /// Shader property IDs resolved once when the type initializes, so per-frame binding avoids
        /// string lookups; these are bound on the ray tracing shader or set as globals.
        /// </summary>
        public static class Uniforms
        {
            public static int TargetRenderTextureProperty = Shader.PropertyToID("_TargetTex");

            public static int CameraInverseViewProperty = Shader.PropertyToID("_CameraInverseViewMatrix");
            public static int CameraRelativeViewProjectionMatrixProperty = Shader.PropertyToID("_CameraRelativeViewProjectionMatrix");
            public static int AccelerationStructureProperty = Shader.PropertyToID("_AccelerationStructure");
            public static int MeshDecalsAccelerationStructureProperty = Shader.PropertyToID("_MeshDecalsAccelerationStructure");
            public static int FrameIndexProperty = Shader.PropertyToID("_FrameIndex");
            public static int FrameWidthProperty = Shader.PropertyToID("_FrameWidth");
            public static int FrameHeightProperty = Shader.PropertyToID("_FrameHeight");

            public static int RWAlbedoTexProperty = Shader.PropertyToID("_RWAlbedoTex");
            public static int RWNormalTexProperty = Shader.PropertyToID("_RWNormalTex");
            public static int RWDepthTexProperty = Shader.PropertyToID("_RWDepthTex");
            public static int RWCurrentTexProperty = Shader.PropertyToID("_RWCurrentTex");

            public static int SkyboxTextureProperty = Shader.PropertyToID("_SkyboxTexture");
            public static int SkyboxRotationProperty = Shader.PropertyToID("_SkyboxRotation");
            public static int SkyboxIlluminanceProperty = Shader.PropertyToID("_SkyboxIlluminance");
            public static int SkyboxDistributionBufferProperty = Shader.PropertyToID("_SkyboxDistributionBuffer");
            public static int SkyboxDistributionResolutionProperty = Shader.PropertyToID("_SkyboxDistributionResolution");
            public static int UseNVSERProperty = Shader.PropertyToID("_UseNVSER");
        }

        /// <summary>
        /// Property IDs for the compute kernels in the render-utils shader (exposure and normal
        /// normalization).
        /// </summary>
        public static class RaytracingRenderUtilsUniforms
        {
            public static readonly int InputTextureSize = Shader.PropertyToID("_InputTextureSize");
            public static readonly int InputTexture = Shader.PropertyToID("_InputTexture");
            public static readonly int OutputTexture = Shader.PropertyToID("_OutputTexture");
            public static readonly int MeanTextureProperty = Shader.PropertyToID("_MeanTexture");
            public static readonly int FrameCountProperty = Shader.PropertyToID("_FrameCount");
        }

        /// <summary>
        /// Kernel names looked up in _raytracingRenderUtilsComputeShader by CreateInternal;
        /// IsCreated reports false until all three kernels are valid.
        /// </summary>
        private static readonly string ApplyExposureKernelName = "ApplyExposure";
        private static readonly string NormalizeNormalKernelName = "NormalizeNormal";
        private static readonly string DebugApplyExposureKernelName = "DebugApplyExposure";

        private static readonly string Identifier = "RayTracing/Render";

        /// <summary>
        /// Ray generation entry used when _accumulationMode is off; the rays then write directly
        /// into the render target.
        /// </summary>
        [SerializeField, HideInInspector] string _raytracePassRealTime = "GeneratePrimaryRays";
        /// <summary>
        /// Ray generation entry used when _accumulationMode is on; the rays write into the camera's
        /// history buffer.
        /// </summary>
        [SerializeField, HideInInspector] string _raytracePassAccumulate = "GeneratePrimaryRaysAccumulate";
        /// <summary>
        /// Shader pass name handed to SetRayTracingShaderPass; it selects which material pass the
        /// hit shaders come from.
        /// </summary>
        [SerializeField, HideInInspector] string _shaderPass = "SurfaceData";
        [SerializeField, HideInInspector] RayTracingShader _rayTracingShader;

        [SerializeField, HideInInspector] ComputeShader _raytracingRenderUtilsComputeShader;
        [SerializeField, HideInInspector] ComputeShader _varianceEstimatorComputeShader;
        [SerializeField, HideInInspector] ComputeShader _generateMipMapsComputeShader;
        [SerializeField, HideInInspector] ComputeKernel _applyExposureKernel;
        [SerializeField, HideInInspector] ComputeKernel _normalizeNormalKernel;
        [SerializeField, HideInInspector] ComputeKernel _debugApplyExposureKernel;

        /// <summary>
        /// Selects the accumulate ray generation entry and enables the variance, denoise and
        /// exposure steps after the dispatch.
        /// </summary>
        [SerializeField, HideInInspector] bool _accumulationMode = true;
        /// <summary>
        /// Once a camera's frameIndex exceeds this value, rays stop being dispatched and only
        /// exposure (plus one final denoise if none exists) runs. At this default, that point is
        /// reached only when frameIndex equals int.MaxValue.
        /// </summary>
        [SerializeField, HideInInspector] int _accumulationMaxFrames = int.MaxValue - 1;

        /// <summary>
        /// When set to None, the denoised buffer is released every frame and exposure reads the raw
        /// history buffer.
        /// </summary>
        [SerializeField, HideInInspector] OfflineDenoiserProcessor.DrasarioDenoiserType _denoiseType = OfflineDenoiserProcessor.DrasarioDenoiserType.Intel_OpenImageDenoiser;
        /// <summary>
        /// With a still camera outside video mode, a denoise is requested on frames whose
        /// frameIndex is a multiple of this value, e.g. 64, 128 and so on. The variance check can
        /// still override that request.
        /// </summary>
        [SerializeField, HideInInspector] int _denoiseFrameInterval = 64;

        /// <summary>
        /// When true, Execute fails unless input 4 supplies the decal acceleration structure, and
        /// that structure is then bound to the shader.
        /// </summary>
        [SerializeField, HideInInspector] bool _useDecalMesh = true;

        [SerializeField, HideInInspector] bool _useSVT = false;
        /// <summary>
        /// Prefix for the 16 SVT feedback property names built in CreateInternal as "{prefix}_{i}".
        /// </summary>
        [SerializeField, HideInInspector] string _svtFeedbackPrefix = "";

        /// <summary>
        /// When true, logs the camera's read-back error value and the configured threshold on every
        /// accumulation frame.
        /// </summary>
        [SerializeField, HideInInspector] bool _logError;

        /// <summary>
        /// Base estimator settings. ComputeVariance clamps the mip range per camera to fit the
        /// history buffer's size.
        /// </summary>
        [SerializeField, HideInInspector] PathTracingVarianceEstimator.Settings _varianceEstimatorSettings = new PathTracingVarianceEstimator.Settings
        {
            adaptiveSamplingErrorThreshold = 0.001f,
            firstUsedMip = 0,
            lastUsedMip = 1
        };

        /// <summary>
        /// Carries one float4 read back asynchronously from the GPU, plus the value seen on the
        /// previous check, so that a drop below a threshold is reported once.
        /// </summary>
        public class VarianceReadback
        {
            /// <summary>
            /// Available means a new readback may be issued; Processing means a request is in
            /// flight and further launches are ignored.
            /// </summary>
            public enum State
            {
                Available,
                Processing
            }
            /// <summary>
            /// Latest read-back value, starting at +infinity, so no threshold counts as reached
            /// until real data arrives.
            /// </summary>
            public float4 data;
            public State state;

            /// <summary>
            /// Value of data at the previous Finished call, used to detect the frame on which data
            /// crosses the threshold.
            /// </summary>
            float4 oldData;

            public static VarianceReadback Create()
            {
                VarianceReadback readback = new VarianceReadback();
                readback.oldData = float.PositiveInfinity;
                readback.data = float.PositiveInfinity;
                readback.state = State.Available;

                return readback;
            }

            /// <summary>
            /// Only resets the values and state; a request already in flight will still call
            /// OnAsyncReadback on this object when it completes.
            /// </summary>
            public static void Dispose(ref VarianceReadback readback)
            {
                readback.oldData = float.PositiveInfinity;
                readback.data = float.PositiveInfinity;
                readback.state = State.Available;
            }

            /// <summary>
            /// Issues at most one request at a time: while one is pending, the call does nothing,
            /// so the data may lag several frames behind the GPU work.
            /// </summary>
            public static void LaunchReadback(ref VarianceReadback readback, CommandBuffer cmdBuffer, RenderTexture texture, int mip)
            {
                if (readback.state == State.Available)
                {
                    cmdBuffer.RequestAsyncReadback(texture, mip, readback.OnAsyncReadback);
                    readback.state = State.Processing;
                }
            }

            /// <summary>
            /// Returns true only on the call where data.x first reaches the threshold after being
            /// above it on the previous call. For example, with threshold 1.0 and successive x
            /// values inf, 1.5, 0.8, 0.7, the results are false, false, true, false. Because
            /// oldData updates on every call, a value that stays unchanged while a readback is
            /// pending is reported only once.
            /// </summary>
            public static bool Finished(ref VarianceReadback readback, float threshold)
            {
                bool finished = false;
                if (readback.data.x <= threshold && readback.oldData.x > threshold)
                {
                    finished = true;
                }
                readback.oldData = readback.data;
                return finished;
            }

            /// <summary>
            /// Takes the first texel's float4 from the read-back mip. The state returns to
            /// Available even when the request failed, so the previous data is kept and a new
            /// request can be issued.
            /// </summary>
            private void OnAsyncReadback(AsyncGPUReadbackRequest request)
            {
                if (!request.hasError)
                    data = request.GetData<float4>()[0];
                state = State.Available;
            }
        }

        /// <summary>
        /// Per-camera render data, searched linearly by camera instance ID and grown when full.
        /// </summary>
        private GraphicsManagedPoolAllocator<CameraRTData> _cameraRTDatas;
        /// <summary>
        /// 4 * 4 = 16 property IDs, filled in CreateInternal and passed to StreamingVirtualTexture
        /// when binding to the ray tracing shader.
        /// </summary>
        private int[] _svtFeedbackProperties = new int[4 * 4];

        /// <summary>
        /// Created in CreateInternal and nulled in DestroyInternal; Execute uses it only as a
        /// non-null check. The values that are actually read live in each camera's own
        /// varianceReadback.
        /// </summary>
        VarianceReadback _varianceReadback;

        /// <summary>
        /// Static, so these video flags are shared by every instance and every camera. In video
        /// mode, camera motion no longer resets accumulation; only videoModeForceResetAccumulation
        /// does, and it is cleared once consumed.
        /// </summary>
        public static bool videoMode = false;
        public static bool videoModeForceResetAccumulation = false;
        public static bool videoModeIsDenoised = false;
        /// <summary>
        /// In video mode this replaces _accumulationMaxFrames. With 8, dispatches run for
        /// frameIndex 0 through 8 and stop from 9 onward.
        /// </summary>
        public static int videoModeSamplesPerFrame = 8;

        /// <summary>
        /// Queried once in CreateInternal. When true, NVAPI is set up on the shader each frame, and
        /// the flag is passed to the shader as a bool either way.
        /// </summary>
        bool _supportsNVSER;

        private RayTracingRenderModule() : base(8, 0)
        {

        }

        public override bool IsCreated()
        {
            if (!ComputeKernel.IsValid(_applyExposureKernel) ||
                !ComputeKernel.IsValid(_normalizeNormalKernel) ||
                !ComputeKernel.IsValid(_debugApplyExposureKernel))
                return false;

            return true;
        }

        /// <summary>
        /// Builds the camera pool, resolves the three utility kernels and the SVT property IDs, and
        /// creates the module-level readback. It returns true without checking the kernels;
        /// IsCreated performs that check.
        /// </summary>
        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            _cameraRTDatas = GraphicsManagedPoolAllocator<CameraRTData>.Create(8);
            _applyExposureKernel = ComputeKernel.TryCreate(_raytracingRenderUtilsComputeShader, ApplyExposureKernelName);
            _normalizeNormalKernel = ComputeKernel.TryCreate(_raytracingRenderUtilsComputeShader, NormalizeNormalKernelName);
            _debugApplyExposureKernel = ComputeKernel.TryCreate(_raytracingRenderUtilsComputeShader, DebugApplyExposureKernelName);

            _varianceReadback = VarianceReadback.Create();

            _supportsNVSER = NVAPIPlugin.IsShaderExecutionReorderingSupported;

            for (uint i = 0; i < _svtFeedbackProperties.Length; ++i)
                _svtFeedbackProperties[i] = Shader.PropertyToID($"{_svtFeedbackPrefix}_{i}");

            return true;
        }

        /// <summary>
        /// Disposes every slot in the pool's memory array, not only those matched to a camera,
        /// before releasing the kernels and the pool itself.
        /// </summary>
        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            if (_cameraRTDatas.memory != null)
                for (int i = 0; i < _cameraRTDatas.memory.Length; ++i)
                    CameraRTData.Dispose(ref _cameraRTDatas.memory[i]);

            ComputeKernel.Dispose(ref _applyExposureKernel);
            ComputeKernel.Dispose(ref _normalizeNormalKernel);
            ComputeKernel.Dispose(ref _debugApplyExposureKernel);

            GraphicsManagedPoolAllocator<CameraRTData>.Dispose(ref _cameraRTDatas);

            if (_varianceReadback != null)
            {
                VarianceReadback.Dispose(ref _varianceReadback);
                _varianceReadback = null;
            }
        }

        /// <summary>
        /// Runs once per camera per frame. It gathers the inputs by index (0 target, 1 scene
        /// structure, 2 depth target, 3 image light, 4 decal structure, 5 command buffer, 6 sky, 7
        /// clouds), updates the camera's textures and counter, then either dispatches rays or
        /// replays the finished accumulation. It returns false when a required input is absent.
        /// </summary>
        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // When ray tracing is unavailable, the bypass path publishes an invalid render texture
            // as output 0 instead of rendering.
            if (!GraphicsQuality.renderPipelineAsset.IsRayTracingEnabledAndSupported())
                return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);

            var renderTextureData = GetData<RenderTextureData>(moduleParams, inputs[0]);
            if (!renderTextureData.IsValid || _rayTracingShader == null)
                return false;

            CommandBufferData commandBufferData = GetCommandBuffer(moduleParams, inputs[5]);
            CommandBuffer cmdBuffer = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, commandBufferData);

            if (cmdBuffer == null)
                return false;

            var accelerationStructure = inputs[1].valid ? GetManagedData<RayTracingAccelerationStructure>(moduleParams, inputs[1]) : null;
            if (accelerationStructure == null)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, $"Ray Tracing Acceleration Structure is null!");
                return false;
            }

            var meshDecalsAccelerationStructure = inputs[4].valid ? GetManagedData<RayTracingAccelerationStructure>(moduleParams, inputs[4]) : null;
            if (meshDecalsAccelerationStructure == null && _useDecalMesh)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, $"MeshDecals Ray Tracing Acceleration Structure is null!");
                return false;
            }

            if (_supportsNVSER)
                NVAPIPlugin.SetupNVAPI(_rayTracingShader, 1u);
            _rayTracingShader.SetBool(Uniforms.UseNVSERProperty, _supportsNVSER);

            var dlssData = inputs[2].valid ? GetData<RenderTextureData>(moduleParams, inputs[2]) : new RenderTextureData();

            int pixelWidth = renderTextureData.Descriptor.width;
            int pixelHeight = renderTextureData.Descriptor.height;

            // Finds or creates this camera's slot. The ref local points into the pool's memory, so
            // all later changes persist across frames.
            GraphicsIndexAllocator.AllocationHandle cameraRTDataHandle = GetCameraRTDataHandleForCamera(ref _cameraRTDatas, _varianceEstimatorComputeShader, _generateMipMapsComputeShader, moduleParams.camera.GetInstanceID());
            ref CameraRTData cameraRTData = ref GraphicsManagedPoolAllocator<CameraRTData>.GetAllocated(_cameraRTDatas, cameraRTDataHandle);

            //Update resolutions
            CameraRTData.Update(ref cameraRTData, pixelWidth, pixelHeight, renderTextureData.Descriptor.colorFormat);

            // Update allocates the denoised buffer each frame, so with denoising off it is
            // released again here.
            if (_denoiseType == OfflineDenoiserProcessor.DrasarioDenoiserType.None)
                GraphicsHelper.DisposeRenderTexture(ref cameraRTData.denoisedHistoryBuffer);

            bool requestDenoise = false;

            // Projection times world-to-local gives a view-projection matrix. Comparing it exactly
            // with the previous frame's matrix detects any camera move or projection change, and
            // either one restarts accumulation.
            Matrix4x4 transform = moduleParams.camera.projectionMatrix * moduleParams.camera.transform.worldToLocalMatrix;
            // On a camera's first frame, lastTransform is still the identity set in Init, so the
            // comparison normally resets the counter.
            if(videoMode)
            {
                if(videoModeForceResetAccumulation)
                {
                    videoModeForceResetAccumulation = false;
                    videoModeIsDenoised = false;
                    CameraRTData.Reset(ref cameraRTData);   
                }
            }
            else if (transform != cameraRTData.lastTransform)
                CameraRTData.Reset(ref cameraRTData);
            else
                requestDenoise = cameraRTData.frameIndex % _denoiseFrameInterval == 0;

            cmdBuffer.BeginSample("Ray Tracing Render");

            // Once the sample budget is used up, no rays are dispatched. The first such frame
            // still asks for a denoise if no denoised image exists yet, and every frame re-runs
            // exposure, so the target keeps receiving the accumulated image.
            if (videoMode || _accumulationMode)
            {
                int accumulationMaxFrames = videoMode ? videoModeSamplesPerFrame : _accumulationMaxFrames;
                if (cameraRTData.frameIndex > accumulationMaxFrames)
                {
                    if (!cameraRTData.denoisedHistoryBufferHasResult)
                        DenoisePass(cmdBuffer, pixelWidth, pixelHeight, ref cameraRTData, _normalizeNormalKernel, _denoiseType, true);

                    ApplyExposure(cmdBuffer, _applyExposureKernel, ref cameraRTData, renderTextureData.RenderTargetID, pixelWidth, pixelHeight);
                    cmdBuffer.EndSample("Ray Tracing Render");
                    return true;
                }
            }

            // Recorded only on frames that dispatch rays; on the early-return path above, the
            // transform has not changed anyway, except in video mode, where it is not compared.
            cameraRTData.lastUpdate = Time.frameCount;
            cameraRTData.lastTransform = transform;

            //Sky
            var skyPrepareModule = inputs[6].valid ? GetManagedData<Atmosphere.SkyPrepareModule>(moduleParams, inputs[6]) : null;
            if (skyPrepareModule != null)
                skyPrepareModule.SetGenerationParameters(cmdBuffer, _rayTracingShader);

            var cloudsRenderModule = inputs[7].valid ? GetManagedData<Atmosphere.CloudsRenderModule>(moduleParams, inputs[7]) : null;
            if (cloudsRenderModule != null)
                cloudsRenderModule.SetGenerationParameters(cmdBuffer, _rayTracingShader);

            // Bind textures
            StreamingVirtualTexture.BindToRaytracingShader(cmdBuffer, _rayTracingShader, _svtFeedbackProperties);
            cmdBuffer.SetRayTracingTextureParam(_rayTracingShader, Uniforms.RWAlbedoTexProperty, cameraRTData.albedoTexture);
            cmdBuffer.SetRayTracingTextureParam(_rayTracingShader, Uniforms.RWNormalTexProperty, cameraRTData.normalTexture);
            cmdBuffer.SetRayTracingTextureParam(_rayTracingShader, Uniforms.RWCurrentTexProperty, cameraRTData.currentBuffer);
            // Depth output is bound only when input 2 holds a valid render texture.
            if (dlssData.IsValid)
                cmdBuffer.SetRayTracingTextureParam(_rayTracingShader, Uniforms.RWDepthTexProperty, dlssData.RenderTargetID);

            // Bind variables
            cmdBuffer.SetGlobalInt(Uniforms.FrameIndexProperty, cameraRTData.frameIndex);
            cmdBuffer.SetGlobalInt(Uniforms.FrameWidthProperty, pixelWidth);
            cmdBuffer.SetGlobalInt(Uniforms.FrameHeightProperty, pixelHeight);
            float4x4 viewMatrix = (float4x4)moduleParams.srpCamera.ViewMatrix;
            // Zeroing the translation column makes the view matrix camera-relative, so the product
            // below is a view-projection matrix with the camera at the origin.
            viewMatrix.c3 = new float4(0.0f, 0.0f, 0.0f, 1.0f);

            cmdBuffer.SetGlobalMatrix(Uniforms.CameraRelativeViewProjectionMatrixProperty, math.mul((float4x4)GL.GetGPUProjectionMatrix(moduleParams.srpCamera.ProjectionMatrix, false), viewMatrix));

            Matrix4x4 cameraInverseViewMatrix = moduleParams.camera.cameraToWorldMatrix;

            var gpuImageInfiniteLight = GetData<GPUImageInfineLight>(moduleParams, inputs[3]);

            UpdateSkyboxParameters(cmdBuffer, _rayTracingShader, gpuImageInfiniteLight);

            cmdBuffer.SetRayTracingIntParam(_rayTracingShader, Uniforms.FrameIndexProperty, cameraRTData.frameIndex);
            cmdBuffer.SetRayTracingIntParam(_rayTracingShader, Uniforms.FrameWidthProperty, pixelWidth);
            cmdBuffer.SetRayTracingIntParam(_rayTracingShader, Uniforms.FrameHeightProperty, pixelHeight);
            // In accumulation mode the rays write into the history buffer, and the exposure pass
            // copies the result into the target. In real-time mode they write into the target
            // directly.
            cmdBuffer.SetRayTracingTextureParam(_rayTracingShader, Uniforms.TargetRenderTextureProperty, _accumulationMode ? cameraRTData.historyBuffer : renderTextureData.RenderTargetID);
            cmdBuffer.SetRayTracingMatrixParam(_rayTracingShader, Uniforms.CameraInverseViewProperty, cameraInverseViewMatrix);
            cmdBuffer.SetRayTracingShaderPass(_rayTracingShader, _shaderPass);
            cmdBuffer.SetRayTracingAccelerationStructure(_rayTracingShader, Uniforms.AccelerationStructureProperty, accelerationStructure);
            if (_useDecalMesh)
                cmdBuffer.SetRayTracingAccelerationStructure(_rayTracingShader, Uniforms.MeshDecalsAccelerationStructureProperty, meshDecalsAccelerationStructure);

            // One ray generation thread per pixel, with a depth of 1. The entry point follows
            // _accumulationMode.
            cmdBuffer.DispatchRays(_rayTracingShader, _accumulationMode ? _raytracePassAccumulate : _raytracePassRealTime, (uint)pixelWidth, (uint)pixelHeight, 1, moduleParams.camera);

            // Real-time mode stops here: it has no variance estimate, denoise or exposure pass.
            if (!_accumulationMode)
            {
                cmdBuffer.EndSample("Ray Tracing Render");
                return true;
            }

            if (_varianceReadback != null)
            {
                // Estimates error from the current and history buffers, then reads back the
                // smallest mip of the error texture (its last mip index) as a single float4
                // summary.
                CameraRTData.ComputeVariance(ref cameraRTData, cmdBuffer, in _varianceEstimatorSettings);
                VarianceReadback.LaunchReadback(ref cameraRTData.varianceReadback, cmdBuffer, cameraRTData.varianceEstimator.adaptativeErrorTexture, cameraRTData.varianceEstimator.adaptativeErrorTexture.mipmapCount - 1);
            }

            if (_varianceReadback != null)
            {
                // Outside video mode, the read-back error can override the interval rule. Dropping
                // to 1.0 or below forces a denoise on the crossing frame, and an error above 1.0
                // cancels any request. Otherwise the interval decision stands.
                if(!videoMode)
                {
                    if (VarianceReadback.Finished(ref cameraRTData.varianceReadback, 1.0f))
                    {
                        requestDenoise = true;
                    }
                    else if (cameraRTData.varianceReadback.data.x > 1.0f)
                    {
                        requestDenoise = false;
                    }
                }

                if (_logError) Debug.Log($"[Frame {cameraRTData.frameIndex}] Error: {cameraRTData.varianceReadback.data.x} (target: {_varianceEstimatorSettings.adaptiveSamplingErrorThreshold})");
            }

            // Always called in accumulation mode: even without a new request, it runs normal
            // normalization and collects any finished denoise result.
            DenoisePass(cmdBuffer, pixelWidth, pixelHeight, ref cameraRTData, _normalizeNormalKernel, _denoiseType, requestDenoise);

            ApplyExposure(cmdBuffer, _applyExposureKernel, ref cameraRTData, renderTextureData.RenderTargetID, pixelWidth, pixelHeight);

            cmdBuffer.EndSample("Ray Tracing Render");

            return true;
        }

        /// <summary>
        /// Prepares the denoiser's guide images, starts a denoise of the history buffer when asked
        /// and the denoiser is idle, and copies any finished result into denoisedHistoryBuffer.
        /// Once set, denoisedHistoryBufferHasResult stays true until Reset, so later frames keep
        /// showing the last denoised image.
        /// </summary>
        private static void DenoisePass(CommandBuffer cmdBuffer, int pixelWidth, int pixelHeight, ref CameraRTData cameraRTData, ComputeKernel normalizeNormalKernel, OfflineDenoiserProcessor.DrasarioDenoiserType denoiseType, bool requestDenoise)
        {
            if (denoiseType == OfflineDenoiserProcessor.DrasarioDenoiserType.None)
            {
                cameraRTData.denoisedHistoryBufferHasResult = false;

                return;
            }

            // Runs before the request so that the normalized normal texture handed to the denoiser
            // holds this frame's data.
            NormalizeNormal(cmdBuffer, normalizeNormalKernel, ref cameraRTData, pixelWidth, pixelHeight);

            //Start denoise
            if (requestDenoise && !cameraRTData.denoiser.IsExecuting)
            {
                var albedoRenderTextureData = new RenderTextureData(cameraRTData.albedoTexture, cameraRTData.albedoTexture.descriptor);
                var normalRenderTextureData = new RenderTextureData(cameraRTData.normalizedNormalTexture, cameraRTData.normalizedNormalTexture.descriptor);

                cameraRTData.denoiser.RequestDenoise(cmdBuffer, denoiseType, cameraRTData.historyBuffer, pixelWidth, pixelHeight);
                cameraRTData.denoiser.RequestAddAlbedoAndNormal(cmdBuffer, albedoRenderTextureData, normalRenderTextureData);
            }

            if (cameraRTData.denoiser.IsCreated)
            {
                if (cameraRTData.denoiser.FetchResult(cmdBuffer, cameraRTData.denoisedHistoryBuffer))
                {
                    cameraRTData.denoisedHistoryBufferHasResult = true;

                    //We have denoised something
                    if (videoMode)
                        videoModeIsDenoised = true;
                }
            }
        }

        /// <summary>
        /// Linear search over every slot for a matching instance ID. uint.MaxValue in the index
        /// means no match, and in that case a slot is allocated, growing the pool first if it is
        /// full, and then initialized for the camera.
        /// </summary>
        private static GraphicsIndexAllocator.AllocationHandle GetCameraRTDataHandleForCamera(ref GraphicsManagedPoolAllocator<CameraRTData> pool, ComputeShader varianceShader, UnityEngine.ComputeShader generateMipsShader, int cameraInstanceID)
        {
            GraphicsIndexAllocator.AllocationHandle cameraRTDataHandle = GraphicsIndexAllocator.AllocationHandle.Invalid;
            var poolLength = pool.memory.Length;

            for (uint i = 0; i < poolLength; ++i)
                if (pool.memory[i].instanceID == cameraInstanceID)
                {
                    cameraRTDataHandle.index = i;
                    break;
                }

            // If for loop didn't assign a new index, allocate new camera data
            if (cameraRTDataHandle.index == uint.MaxValue)
            {
                if (!GraphicsManagedPoolAllocator<CameraRTData>.HasSpace(pool))
                    GraphicsManagedPoolAllocator<CameraRTData>.Resize(ref pool, 0);

                ref CameraRTData cameraRTData = ref GraphicsManagedPoolAllocator<CameraRTData>.Allocate(ref pool, out cameraRTDataHandle);
                CameraRTData.Init(ref cameraRTData, varianceShader, generateMipsShader, cameraInstanceID);
            }

            return cameraRTDataHandle;
        }

        /// <summary>
        /// Binds the environment light's texture, Y rotation, intensity scale and its sampling
        /// table with that table's resolution to the ray tracing shader.
        /// </summary>
        private static void UpdateSkyboxParameters(CommandBuffer commandBuffer, RayTracingShader rayTracingShader, in GPUImageInfineLight imageInfiniteLight)
        {
            commandBuffer.SetRayTracingTextureParam(rayTracingShader, Uniforms.SkyboxTextureProperty, imageInfiniteLight.texture);
            commandBuffer.SetRayTracingFloatParam(rayTracingShader, Uniforms.SkyboxRotationProperty, imageInfiniteLight.rotationY);
            commandBuffer.SetRayTracingFloatParam(rayTracingShader, Uniforms.SkyboxIlluminanceProperty, imageInfiniteLight.scale);
            commandBuffer.SetRayTracingIntParam(rayTracingShader, Uniforms.SkyboxDistributionResolutionProperty, (int)imageInfiniteLight.tableResolution);
            commandBuffer.SetRayTracingBufferParam(rayTracingShader, Uniforms.SkyboxDistributionBufferProperty, imageInfiniteLight.tableBuffer);
        }

        /// <summary>
        /// Prefers the denoised buffer once a result exists and otherwise uses the raw history. The
        /// dispatch covers the whole width by height grid and writes into the target.
        /// </summary>
        private static void ApplyExposure(CommandBuffer cmdBuffer, ComputeKernel applyExposureKernel, ref CameraRTData cameraRTData, RenderTargetIdentifier outputTexture, int pixelWidth, int pixelHeight)
        {
            cmdBuffer.BeginSample("Apply Exposure");

            RenderTexture inputTexture = cameraRTData.denoisedHistoryBufferHasResult ? cameraRTData.denoisedHistoryBuffer : cameraRTData.historyBuffer;

            applyExposureKernel.SetComputeTextureParam(cmdBuffer, RaytracingRenderUtilsUniforms.InputTexture, inputTexture);
            applyExposureKernel.SetComputeTextureParam(cmdBuffer, RaytracingRenderUtilsUniforms.OutputTexture, outputTexture);
            cmdBuffer.SetComputeVectorParam(applyExposureKernel.ComputeShader, RaytracingRenderUtilsUniforms.InputTextureSize, TextureHelper.GetTextureTexelSize(pixelWidth, pixelHeight));
            applyExposureKernel.CeilDispatch(cmdBuffer, pixelWidth, pixelHeight);

            cmdBuffer.EndSample("Apply Exposure");
        }

        /// <summary>
        /// Converts the raw normal texture, written by the rays, into normalizedNormalTexture,
        /// which DenoisePass passes to the denoiser as its normal guide.
        /// </summary>
        private static void NormalizeNormal(CommandBuffer cmdBuffer, ComputeKernel normalizeNormalKernel, ref CameraRTData cameraRTData, int pixelWidth, int pixelHeight)
        {
            cmdBuffer.BeginSample("Normalize Normal");

            normalizeNormalKernel.SetComputeTextureParam(cmdBuffer, RaytracingRenderUtilsUniforms.InputTexture, cameraRTData.normalTexture);
            normalizeNormalKernel.SetComputeTextureParam(cmdBuffer, RaytracingRenderUtilsUniforms.OutputTexture, cameraRTData.normalizedNormalTexture);
            cmdBuffer.SetComputeVectorParam(normalizeNormalKernel.ComputeShader, RaytracingRenderUtilsUniforms.InputTextureSize, TextureHelper.GetTextureTexelSize(pixelWidth, pixelHeight));
            normalizeNormalKernel.CeilDispatch(cmdBuffer, pixelWidth, pixelHeight);

            cmdBuffer.EndSample("Normalize Normal");
        }

        /// <summary>
        /// Per-camera state kept in the pool between frames. A slot is matched to a camera by
        /// instanceID, and its textures are resized by Update each frame.
        /// </summary>
        private struct CameraRTData
        {
            public int instanceID;
            public int lastUpdate;
            /// <summary>
            /// Number of Update calls since the last Reset. It serves as the accumulation sample
            /// index, the denoise interval counter and the check against the frame limit.
            /// </summary>
            public int frameIndex;
            public RenderTexture historyBuffer;
            public RenderTexture currentBuffer;
            public RenderTexture albedoTexture;
            public RenderTexture normalTexture;
            public RenderTexture normalizedNormalTexture;
            public Matrix4x4 lastTransform;
            public PathTracingVarianceEstimator varianceEstimator;
            public OfflineDenoiserProcessor denoiser;
            /// <summary>
            /// Target for finished denoise results. It is only shown when
            /// denoisedHistoryBufferHasResult is true.
            /// </summary>
            public RenderTexture denoisedHistoryBuffer;
            public bool denoisedHistoryBufferHasResult;
            public VarianceReadback varianceReadback;

            /// <summary>
            /// Leaves all textures null so the first Update creates them, and gives the camera its
            /// own denoiser, variance estimator and readback.
            /// </summary>
            public static void Init(ref CameraRTData data, ComputeShader varianceShader, UnityEngine.ComputeShader generateMipsShader, int cameraInstanceID)
            {
                data.instanceID = cameraInstanceID;
                data.frameIndex = 0;
                data.lastUpdate = Time.frameCount;
                data.historyBuffer = null;
                data.lastTransform = Matrix4x4.identity;
                data.denoiser = new OfflineDenoiserProcessor();
                data.denoisedHistoryBuffer = null;
                data.denoisedHistoryBufferHasResult = false;
                data.albedoTexture = null;
                data.normalTexture = null;
                data.normalizedNormalTexture = null;
                data.currentBuffer = null;

                data.varianceEstimator = PathTracingVarianceEstimator.Create(varianceShader, generateMipsShader, PathTracingVarianceEstimator.Type.Unreal);
                data.varianceReadback = VarianceReadback.Create();
            }

            /// <summary>
            /// Releases all textures, the estimator and the denoiser, and clears the identifying
            /// fields. After this, instanceID is 0.
            /// </summary>
            public static void Dispose(ref CameraRTData data)
            {
                GraphicsHelper.DisposeRenderTexture(ref data.normalTexture);
                GraphicsHelper.DisposeRenderTexture(ref data.normalizedNormalTexture);
                GraphicsHelper.DisposeRenderTexture(ref data.albedoTexture);
                GraphicsHelper.DisposeRenderTexture(ref data.historyBuffer);
                GraphicsHelper.DisposeRenderTexture(ref data.denoisedHistoryBuffer);
                GraphicsHelper.DisposeRenderTexture(ref data.currentBuffer);

                PathTracingVarianceEstimator.Dispose(ref data.varianceEstimator);
                data.varianceReadback = null;

                if (data.denoiser != null)
                {
                    data.denoiser.Dispose();
                    data.denoiser = null;
                }

                data.frameIndex = 0;
                data.instanceID = 0;
                data.lastUpdate = 0;
                data.lastTransform = Matrix4x4.identity;
            }

            /// <summary>
            /// Textures are updated through TextureHelper.UpdateTexture against descriptors for the
            /// current size. History and current use the target's colour format; normals and the
            /// denoised buffer use 32-bit float RGBA; albedo uses 8-bit sRGB RGBA. All except the
            /// denoised buffer are marked for random write so shaders can write them.
            /// </summary>
            public static void Update(ref CameraRTData data, int pixelWidth, int pixelHeight, RenderTextureFormat sourceHistoryFormat)
            {
                RenderTextureDescriptor historyDescriptor = new RenderTextureDescriptor(pixelWidth, pixelHeight, sourceHistoryFormat, 0, 1);
                historyDescriptor.enableRandomWrite = true;

                data.historyBuffer = TextureHelper.UpdateTexture(ref data.historyBuffer, historyDescriptor);
                data.currentBuffer = TextureHelper.UpdateTexture(ref data.currentBuffer, historyDescriptor);

                RenderTextureDescriptor nonRGBDescriptor = new RenderTextureDescriptor(pixelWidth, pixelHeight)
                {
                    enableRandomWrite = true,
                    autoGenerateMips = false,
                    mipCount = 1,
                    graphicsFormat = UnityEngine.Experimental.Rendering.GraphicsFormat.R32G32B32A32_SFloat,
                    depthStencilFormat = UnityEngine.Experimental.Rendering.GraphicsFormat.None
                };

                data.normalTexture = TextureHelper.UpdateTexture(ref data.normalTexture, nonRGBDescriptor);
                data.normalizedNormalTexture = TextureHelper.UpdateTexture(ref data.normalizedNormalTexture, nonRGBDescriptor);

                RenderTextureDescriptor albedoDescriptor = new RenderTextureDescriptor(pixelWidth, pixelHeight)
                {
                    enableRandomWrite = true,
                    autoGenerateMips = false,
                    mipCount = 1,
                    graphicsFormat = UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB,
                    depthStencilFormat = UnityEngine.Experimental.Rendering.GraphicsFormat.None
                };
                data.albedoTexture = TextureHelper.UpdateTexture(ref data.albedoTexture, albedoDescriptor);

                RenderTextureDescriptor descriptor = new RenderTextureDescriptor(pixelWidth, pixelHeight, UnityEngine.Experimental.Rendering.GraphicsFormat.R32G32B32A32_SFloat, UnityEngine.Experimental.Rendering.GraphicsFormat.None);
                data.denoisedHistoryBuffer = TextureHelper.UpdateTexture(ref data.denoisedHistoryBuffer, descriptor);

                ++data.frameIndex;
            }

            /// <summary>
            /// Clamps the mip range to the buffer size. For 1920x1080, floor(log2(1080)) = 10, so
            /// firstUsedMip is clamped to at most 8 and lastUsedMip 1 stays 1; a lastUsedMip of 0
            /// or less becomes 9. For a 2x2 buffer the maximum mip index is 1, so both values end
            /// up 0.
            /// </summary>
            public static void ComputeVariance(ref CameraRTData cameraRTData, CommandBuffer cmdBuffer, in PathTracingVarianceEstimator.Settings settings)
            {
                int maxMipIndex = (int)math.floor(math.log2(math.min(cameraRTData.historyBuffer.width, cameraRTData.historyBuffer.height)));
                PathTracingVarianceEstimator.Settings estimatorSettings = new PathTracingVarianceEstimator.Settings
                {
                    firstUsedMip = math.max(0, math.min(settings.firstUsedMip, maxMipIndex - 2)),
                    lastUsedMip = settings.lastUsedMip > 0 ? math.min(settings.lastUsedMip, maxMipIndex - 1) : maxMipIndex - 1,
                    adaptiveSamplingErrorThreshold = settings.adaptiveSamplingErrorThreshold
                };

                ref var ve = ref cameraRTData.varianceEstimator;

                PathTracingVarianceEstimator.Execute(
                        ref ve,
                        cmdBuffer,
                        in estimatorSettings,
                        new RenderTextureData(cameraRTData.currentBuffer),
                        new RenderTextureData(cameraRTData.historyBuffer),
                        cameraRTData.frameIndex
                    );
            }

            /// <summary>
            /// Restarts accumulation without freeing textures. A denoise still running is told to
            /// discard its next result, so an image from before the reset is not shown.
            /// </summary>
            public static void Reset(ref CameraRTData data)
            {
                data.frameIndex = 0;
                data.denoisedHistoryBufferHasResult = false;

                if (data.denoiser != null && data.denoiser.IsExecuting)
                    data.denoiser.DisposeNextResult();
            }
        }

        protected override bool ByPassInternal(ref ScriptableRenderContext context, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            outputs[0] = CreateData(moduleParams, RenderTextureData.Invalid);

            return true;
        }

        /// <summary>
        /// The order of these descriptions fixes the input indices read in ExecuteInternal; index 3
        /// is a plain struct sized to GPUImageInfineLight.
        /// </summary>
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.AccelerationStructure, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(UnsafeUtility.SizeOf<GPUImageInfineLight>(), false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.AccelerationStructure, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.Module, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.Module, true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {

        }
    }
}
