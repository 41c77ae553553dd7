/*
 * Computes a camera's automatic exposure on the GPU from a luminance histogram of the input color
 * texture. Each execution records three stages into one command buffer: a clear pass on a 256-bin
 * histogram buffer, a histogram pass over a target rectangle, then one mean-luma kernel picked by
 * the camera's exposure mode. That kernel reads the histogram, an exposure response curve sampled
 * on the CPU and the physical camera buffer, and writes into the camera's exposure buffer.
 * CreateInternal builds the kernels and buffers, DestroyInternal releases them, and the module
 * returns no outputs; it enables the camera's AutoExposure feature flag instead.
 */
using System;
using Drasario.Graphics.Quality;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.PostProcessing
{
    public class AutoExposurePostProcessModule : IGraphicsModule
    {
        #region Variables

        /// <summary>
        /// Sets both the length of the CPU sample cache and the element count of the curve buffer,
        /// so the array passed to SetBufferData always matches the buffer size.
        /// </summary>
        private static readonly int EV_RESPONSE_CURVE_SAMPLES = 64;
        private static readonly float DEBUG_BORDER = 1.05f;
        private static readonly int DEBUG_CURVE_TEXTURE_WIDTH = 512;
        /// <summary>
        /// Static, so one array is shared by every instance of the module; ExecuteInternal rewrites
        /// all of its entries before each upload.
        /// </summary>
        private static float[] _EVResponseCurveSamplesCache = new float[EV_RESPONSE_CURVE_SAMPLES];

        public static readonly string Identifier = "PostProcess/AutoExposure";

        /// <summary>
        /// Holds every kernel named below; the names are resolved against this shader in
        /// CreateInternal.
        /// </summary>
        [SerializeField] private ComputeShader _autoExposureComputeShader;
        [SerializeField] private Shader _debugShader;
        /// <summary>
        /// Kernel names must match the entry points in the compute shader; ExecuteInternal returns
        /// false unless every kernel built from these names passes ComputeKernel.IsValid.
        /// </summary>
        [SerializeField] private string _clearHistogramKernelName = "ClearHistogram";
        [SerializeField] private string _histogramKernelName = "Histogram";
        [SerializeField] private string _meanLumaKernelName = "MeanLuma";
        [SerializeField] private string _meanLumaFullAutoKernelName = "MeanLumaFullAuto";
        [SerializeField] private string _meanLumaShutterSpeedPriorityKernelName = "MeanLumaShutterSpeedPriority";
        [SerializeField] private string _meanLumaAperturePriorityKernelName = "MeanLumaAperturePriority";
        [SerializeField] private string _drawDebugHistogramKernelName = "DrawDebugHistogram";
        [SerializeField] private string _drawDebugCurveKernelName = "DrawDebugCurve";

        /// <summary>
        /// Divides the input size to get the space the target rectangle is measured in, for example
        /// 1920x1080 becomes 480x270, with fractions kept because the division is in floats.
        /// </summary>
        private static readonly float DOWNSCALE_FACTOR = 4f;
        /// <summary>
        /// Shader property IDs are resolved once, and every dispatch below binds its data through
        /// them.
        /// </summary>
        private static class Uniforms
        {
            public static readonly int ColorBuffer = Shader.PropertyToID("_ColorBuffer");
            public static readonly int ColorBufferTexelSize = Shader.PropertyToID("_ColorBufferTexelSize");
            public static readonly int HistogramBuffer = Shader.PropertyToID("_HistogramBuffer");
            public static readonly int Parameters = Shader.PropertyToID("_Parameters");
            public static readonly int Parameters2 = Shader.PropertyToID("_Parameters2");
            public static readonly int CameraSettings = Shader.PropertyToID("_CameraSettings");
            public static readonly int CameraSettings2 = Shader.PropertyToID("_CameraSettings2");
            public static readonly int CameraSettings3 = Shader.PropertyToID("_CameraSettings3");
            public static readonly int PhysicalCameraBuffer = Shader.PropertyToID("_PhysicalCameraBuffer");
            public static readonly int OutputBuffer = Shader.PropertyToID("_OutputBuffer");
            public static readonly int TargetRectangle = Shader.PropertyToID("_TargetRectangle");
            public static readonly int EVResponseCurveBuffer = Shader.PropertyToID("_EVResponseCurveBuffer");
            public static readonly int TargetEVDebugBuffer = Shader.PropertyToID("_TargetEVDebugBuffer");
            public static readonly int CurveDebugMode = Shader.PropertyToID("_CurveDebugMode");
            public static readonly int Viewport = Shader.PropertyToID("_Viewport");
            public static readonly int HistogramDebugTexture = Shader.PropertyToID("_HistogramTexture");
            public static readonly int EVResponseCurveDebugTexture = Shader.PropertyToID("_EVResponseCurveTexture");
        }

        private static class DebugPass {
            public static int DrawTexture = 0;
            public static int HistogramZoneOnScreen = 1;
        }

        private ComputeKernel _clearHistogramKernel;
        private ComputeKernel _histogramKernel;
        private ComputeKernel _meanLumaKernel;
        private ComputeKernel _meanLumaFullAutoKernel;
        private ComputeKernel _meanLumaShutterSpeedPriorityKernel;
        private ComputeKernel _meanLumaAperturePriorityKernel;
        /// <summary>
        /// 256 uint bins, cleared, then filled, then read by the mean-luma kernel within the same
        /// execution.
        /// </summary>
        private ComputeBuffer _histogramBuffer;
        private GraphicsBuffer _EVResponseCurveBuffer;
        /// <summary>
        /// Holds a single float and is bound to the mean-luma kernel as its target EV debug buffer.
        /// </summary>
        private GraphicsBuffer _targetEVBuffer;
        private ComputeKernel _drawDebugHistogramKernel;
        private ComputeKernel _drawDebugCurveKernel;
        private RenderTexture _histogramDebugTexture;
        private RenderTexture _EVResponseCurveDebugTexture;
        private DrasarioSRPProfileMarker _marker;
        #endregion

        #region IGraphicsModule

        /// <summary>
        /// The arguments match the two input descriptions and zero output descriptions declared at
        /// the end of the class.
        /// </summary>
        private AutoExposurePostProcessModule() : base(2, 0) { }

        /// <summary>
        /// Returns true only when all six exposure kernels are valid, all three buffers exist and
        /// the profile marker is valid; the debug kernels and debug textures play no part in this
        /// check.
        /// </summary>
        public override bool IsCreated()
        {
            if( !ComputeKernel.IsValid(in _clearHistogramKernel) ||
                !ComputeKernel.IsValid(in _histogramKernel) ||
                !ComputeKernel.IsValid(in _meanLumaKernel) ||
                !ComputeKernel.IsValid(in _meanLumaFullAutoKernel) ||
                !ComputeKernel.IsValid(in _meanLumaAperturePriorityKernel) ||
                !ComputeKernel.IsValid(in _meanLumaShutterSpeedPriorityKernel) ||
                _histogramBuffer == null ||
                _targetEVBuffer == null ||
                _EVResponseCurveBuffer == null ||
                !DrasarioSRPProfileMarker.IsValid(_marker) )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true whatever TryCreate yields for the kernels, so IsCreated and the checks in
        /// ExecuteInternal are what detect a kernel that failed to resolve.
        /// </summary>
        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            DrasarioSRPProfileMarker.Create(ref _marker, AutoExposureDebugger.MarkerName);
            
            _clearHistogramKernel = ComputeKernel.TryCreate(_autoExposureComputeShader, _clearHistogramKernelName);
            _histogramKernel = ComputeKernel.TryCreate(_autoExposureComputeShader, _histogramKernelName);
            _meanLumaKernel = ComputeKernel.TryCreate(_autoExposureComputeShader, _meanLumaKernelName);
            _meanLumaFullAutoKernel = ComputeKernel.TryCreate(_autoExposureComputeShader, _meanLumaFullAutoKernelName);
            _meanLumaAperturePriorityKernel = ComputeKernel.TryCreate(_autoExposureComputeShader, _meanLumaAperturePriorityKernelName);
            _meanLumaShutterSpeedPriorityKernel = ComputeKernel.TryCreate(_autoExposureComputeShader, _meanLumaShutterSpeedPriorityKernelName);

            // One 4-byte unsigned counter per bin, 256 bins in all.
            _histogramBuffer = new ComputeBuffer(
                count: 256,
                stride: sizeof(uint),
                type: ComputeBufferType.Default
            );
            _histogramBuffer.name = "_histogramBuffer";

            _targetEVBuffer = new GraphicsBuffer (
                target: GraphicsBuffer.Target.Structured,
                count: 1,
                stride: sizeof(float)
            );
            _targetEVBuffer.name = "_targetEVBuffer";

            // Sized from EV_RESPONSE_CURVE_SAMPLES so it holds exactly the curve samples computed
            // in ExecuteInternal.
            _EVResponseCurveBuffer = new GraphicsBuffer(
                target: GraphicsBuffer.Target.Structured,
                count: EV_RESPONSE_CURVE_SAMPLES,
                stride: sizeof(float)
            );
            _EVResponseCurveBuffer.name = "_EVResponseCurveBuffer";

            return true;
        }

        /// <summary>
        /// Buffer fields are set to null after Release, so a second call skips them and IsCreated
        /// reports false afterwards.
        /// </summary>
        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            DrasarioSRPProfileMarker.Destroy(ref _marker);
            ComputeKernel.Dispose(ref _histogramKernel);
            ComputeKernel.Dispose(ref _meanLumaKernel);
            ComputeKernel.Dispose(ref _meanLumaFullAutoKernel);
            ComputeKernel.Dispose(ref _meanLumaAperturePriorityKernel);
            ComputeKernel.Dispose(ref _meanLumaShutterSpeedPriorityKernel);
            ComputeKernel.Dispose(ref _clearHistogramKernel);

            if (_histogramBuffer != null)
            {
                _histogramBuffer.Release();
                _histogramBuffer = null;
            }

            if (_EVResponseCurveBuffer != null)
            {
                _EVResponseCurveBuffer.Release();
                _EVResponseCurveBuffer = null;
            }

            if (_targetEVBuffer != null)
            {
                _targetEVBuffer.Release();
                _targetEVBuffer = null;
            }
        }

        /// <summary>
        /// Returns false when the input texture has a negative name ID, uses dynamic scale, or any
        /// kernel is invalid, or when no command buffer is found. It returns true without
        /// dispatching anything when the camera is missing, AutoExposure is not allowed, the camera
        /// has no exposure buffer or no settings are found. In that case the feature flag is not
        /// enabled.
        /// </summary>
        protected override bool ExecuteInternal (
            ref ScriptableRenderContext context,
            ref GraphicsCullingParams cullingParams,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs,
            ref GraphicsData[] outputs
        )
        {
            // Slot 0 is the color texture, the first input declared in GetInputTypesInternal.
            RenderTextureData inputTexture = GetData<RenderTextureData>(in moduleParams, in inputs[0]);

            if( inputTexture.NameID < 0 ||
                inputTexture.Descriptor.useDynamicScale ||
                !ComputeKernel.IsValid(in _clearHistogramKernel) ||
                !ComputeKernel.IsValid(in _histogramKernel) ||
                !ComputeKernel.IsValid(in _meanLumaKernel) ||
                !ComputeKernel.IsValid(in _meanLumaFullAutoKernel) ||
                !ComputeKernel.IsValid(in _meanLumaShutterSpeedPriorityKernel) ||
                !ComputeKernel.IsValid(in _meanLumaAperturePriorityKernel)
            )
            {
                return false;
            }

            // Slot 1 is the command buffer input, declared second.
            CommandBufferData cmdBufferData = GetCommandBuffer(in moduleParams, in inputs[1]);
            CommandBuffer cmdBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in cmdBufferData);
            if (cmdBuffer == null) return false;

            DrasarioSRPCamera srpCamera = moduleParams.srpCamera;
            AutoExposureSettings autoExposureSettings;
            AutoExposureSettings.Parameters autoExposureParameters;

            if( srpCamera == null ||
                !srpCamera.IsFeatureAllowed(DrasarioSRPCamera.FeatureFlags.AutoExposure) ||
                srpCamera.ExposureBuffer == null ||
                !PostProcessVolumesManager.TryGetSettings(
                    in AutoExposureSettings.Type,
                    moduleParams.srpCamera,
                    (AutoExposureSettings)null,
                    out autoExposureSettings,
                    out autoExposureParameters
                )
            )
            {
                return true;
            }

            // Log2 bounds of the luminance range form the histogram's range; a bound of 0.125
            // would give -3.
            float minLuminance = Mathf.Log(AutoExposureSettings.MinMaxLuminance.x, 2f);
            float maxLuminance = Mathf.Log(AutoExposureSettings.MinMaxLuminance.y, 2f);

            GraphicsBuffer exposureBuffer = srpCamera.ExposureBuffer;
            GraphicsBuffer physicalCameraBuffer = srpCamera.PhysicalCameraBuffer;

            DrasarioSRPProfileMarker.Begin(ref _marker, cmdBuffer);

            // Example used below: a 1920x1080 input gives 480x270.
            Vector2 downscaledSize = new Vector2(inputTexture.Descriptor.width / DOWNSCALE_FACTOR, inputTexture.Descriptor.height / DOWNSCALE_FACTOR);
            // targetX and targetY are a normalized center, and targetSize is a normalized height.
            // Dividing by camera.aspect makes the region square on screen. With aspect 16/9, size
            // 0.5 and center (0.5, 0.5), the width is 0.5/1.778*480 = 135 and the height is
            // 0.5*270 = 135, at x = (0.5-0.1406)*480 = 172.5 and y = (0.5-0.25)*270 = 67.5.
            Vector4 targetRectangle =  new Vector4(
                (autoExposureParameters.targetX - (autoExposureParameters.targetSize * 0.5f) / moduleParams.camera.aspect) * downscaledSize.x,
                (autoExposureParameters.targetY - (autoExposureParameters.targetSize * 0.5f))                              * downscaledSize.y,
                autoExposureParameters.targetSize / moduleParams.camera.aspect                                             * downscaledSize.x,
                autoExposureParameters.targetSize                                                                          * downscaledSize.y
            );
            // Clips the rectangle to the downscaled bounds, and the order matters because the
            // width uses x before it is clamped. For x = -20 and z = 135, a negative x shrinks the
            // width to 115. For x = 400 and z = 135, the right edge limits it to 480-400 = 80.
            targetRectangle.z = Mathf.Min(targetRectangle.z + Mathf.Min(0f, targetRectangle.x), downscaledSize.x - targetRectangle.x);
            targetRectangle.w = Mathf.Min(targetRectangle.w + Mathf.Min(0f, targetRectangle.y), downscaledSize.y - targetRectangle.y);
            // Clamping the origin only after the size adjustment keeps the negative offset counted
            // exactly once.
            targetRectangle.x = Mathf.Max(0f, targetRectangle.x);
            targetRectangle.y = Mathf.Max(0f, targetRectangle.y);

            //Executes it on CPU. The result depends of manually authored exposure.ExposureCurve and cannot be done on GPU directly
            {
                // The same EV100 bounds are sent to the mean-luma pass as Parameters.xy, so the
                // curve samples span the range that pass uses.
                float minEV100 = PhysicalCamera.ComputeEV100FromAvgLuminance(AutoExposureSettings.MinMaxLuminance.x);
                float maxEV100 = PhysicalCamera.ComputeEV100FromAvgLuminance(AutoExposureSettings.MinMaxLuminance.y);

                // Samples are evenly spaced and include both ends: t = i/63, so i = 0 evaluates
                // the curve at minEV100 and i = 63 at maxEV100.
                for (int i = 0; i < EV_RESPONSE_CURVE_SAMPLES; ++i)
                {
                    float lerpT = i / (EV_RESPONSE_CURVE_SAMPLES - 1f);
                    _EVResponseCurveSamplesCache[i] = autoExposureSettings.ExposureCurve.Evaluate(Mathf.Lerp(minEV100, maxEV100, lerpT));
                }

                cmdBuffer.SetBufferData(_EVResponseCurveBuffer, _EVResponseCurveSamplesCache);
            }

            //Clear Histogram
            cmdBuffer.BeginSample("Clear Histogram");
            // Dispatched as a single group on the same buffer, and recorded before the histogram
            // pass that writes into it.
            _clearHistogramKernel.SetComputeBufferParam(cmdBuffer, Uniforms.HistogramBuffer, _histogramBuffer);
            _clearHistogramKernel.Dispatch(cmdBuffer, 1, 1, 1);
            cmdBuffer.EndSample("Clear Histogram");

            //Compute Histogram
            cmdBuffer.BeginSample("Compute Histogram");
            // Parameters.xy is zero for this pass; the same property is set again before the
            // mean-luma dispatch, and command order decides which value each dispatch sees.
            cmdBuffer.SetComputeVectorParam(_autoExposureComputeShader, Uniforms.Parameters, new Vector4(0f, 0f, minLuminance, maxLuminance));
            cmdBuffer.SetComputeVectorParam(_autoExposureComputeShader, Uniforms.TargetRectangle, targetRectangle);
            _histogramKernel.SetComputeTextureParam(cmdBuffer, Uniforms.ColorBuffer, inputTexture.RenderTargetID);
            _histogramKernel.SetComputeBufferParam(cmdBuffer, Uniforms.HistogramBuffer, _histogramBuffer);

            // Full-resolution texel size (1/width, 1/height) together with width and height; the
            // rectangle itself is in downscaled units.
            cmdBuffer.SetComputeVectorParam(_autoExposureComputeShader, Uniforms.ColorBufferTexelSize,
                                                new Vector4(
                                                1.0f / inputTexture.Descriptor.width,
                                                1.0f / inputTexture.Descriptor.height,
                                                inputTexture.Descriptor.width,
                                                inputTexture.Descriptor.height)
            );

            // The thread grid matches the clipped rectangle, rounded up, not the whole texture; a
            // width of 115.3 gives 116.
            _histogramKernel.CeilDispatch(cmdBuffer, Mathf.CeilToInt(targetRectangle.z), Mathf.CeilToInt(targetRectangle.w), 1);
            cmdBuffer.EndSample("Compute Histogram");

            //Compute Mean Luma

            cmdBuffer.BeginSample("Compute Mean Luma");
            // Overwrites Parameters after the histogram dispatch: xy holds the EV100 bounds and zw
            // the log2 luminance bounds.
            cmdBuffer.SetComputeVectorParam(_autoExposureComputeShader, Uniforms.Parameters, new Vector4(PhysicalCamera.ComputeEV100FromAvgLuminance(AutoExposureSettings.MinMaxLuminance.x), PhysicalCamera.ComputeEV100FromAvgLuminance(AutoExposureSettings.MinMaxLuminance.y), minLuminance, maxLuminance));
            // Adaptation speeds up and down, plus the dark and light pixel amounts to ignore, are
            // taken from the resolved volume parameters.
            cmdBuffer.SetComputeVectorParam(_autoExposureComputeShader, Uniforms.Parameters2, new Vector4(autoExposureParameters.speedUp, autoExposureParameters.speedDown, autoExposureParameters.darkPixelsToIgnore, autoExposureParameters.lightPixelsToIgnore));
            cmdBuffer.SetComputeVectorParam(_autoExposureComputeShader, Uniforms.CameraSettings, new Vector4(srpCamera.PhysicalCamera.exposureCompensation, GraphicsQuality.renderPipelineAsset.indirectRadianceScale, moduleParams.camera.focalLength, 0f));
            cmdBuffer.SetComputeVectorParam(_autoExposureComputeShader, Uniforms.CameraSettings2, new Vector4(DrasarioSRPCamera.MinMaxAutoAperture.x, DrasarioSRPCamera.MinMaxAutoAperture.y, DrasarioSRPCamera.MinMaxAutoShutterSpeed.x, DrasarioSRPCamera.MinMaxAutoShutterSpeed.y));
            cmdBuffer.SetComputeVectorParam(_autoExposureComputeShader, Uniforms.CameraSettings3, new Vector4(DrasarioSRPCamera.MinMaxAutoISO.x, DrasarioSRPCamera.MinMaxAutoISO.y, 0f, 0f));

            // Any exposure mode not listed in the switch falls back to the plain mean-luma kernel.
            ComputeKernel kernel = _meanLumaKernel;
            switch (srpCamera.ExposureMode)
            {
                case (DrasarioSRPCamera.AutoExposureMode.Automatic):
                    kernel = _meanLumaFullAutoKernel;
                    break;

                case (DrasarioSRPCamera.AutoExposureMode.ShutterSpeedPriority):
                    kernel = _meanLumaShutterSpeedPriorityKernel;
                    break;

                case (DrasarioSRPCamera.AutoExposureMode.AperturePriority):
                    kernel = _meanLumaAperturePriorityKernel;
                    break;

                default:
                    break;
            }

            // Every buffer is bound to whichever kernel was chosen; exposureBuffer receives the
            // result that is kept on the camera.
            kernel.SetComputeBufferParam(cmdBuffer, Uniforms.EVResponseCurveBuffer, _EVResponseCurveBuffer);
            kernel.SetComputeBufferParam(cmdBuffer, Uniforms.HistogramBuffer, _histogramBuffer);
            kernel.SetComputeBufferParam(cmdBuffer, Uniforms.PhysicalCameraBuffer, physicalCameraBuffer);
            kernel.SetComputeBufferParam(cmdBuffer, Uniforms.OutputBuffer, exposureBuffer);
            kernel.SetComputeBufferParam(cmdBuffer, Uniforms.TargetEVDebugBuffer, _targetEVBuffer);
            kernel.Dispatch(cmdBuffer, 1, 1, 1);
            cmdBuffer.EndSample("Compute Mean Luma");

            DrasarioSRPProfileMarker.End(ref _marker, cmdBuffer);

            // Reached only after the whole chain is recorded, so the flag is set only for cameras
            // whose exposure was actually dispatched.
            moduleParams.srpCamera.EnableFeature(DrasarioSRPCamera.FeatureFlags.AutoExposure);

            return true;
        }

        /// <summary>
        /// The order here sets the slot indices that ExecuteInternal reads: 0 is the texture and 1
        /// is the command buffer.
        /// </summary>
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        /// <summary>
        /// Declares no outputs; the result lives in the camera's exposure buffer.
        /// </summary>
        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            //no-op
        }
        #endregion
    }
}
