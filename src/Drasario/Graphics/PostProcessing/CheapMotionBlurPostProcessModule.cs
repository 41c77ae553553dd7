/*
 * Applies a single-pass motion blur: it reads a colour texture and a velocity texture, draws the
 * blurred result into a new temporary target and hands that on as the only output. Sample count
 * and shutter speed come from a cached quality object, which is refreshed through the
 * quality-change event subscribed in CreateInternal and removed in DestroyInternal. When the
 * effect is disabled or unsupported for the camera, the colour input is passed through unchanged.
 */
using Drasario.Graphics.Quality;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.PostProcessing
{
    public class CheapMotionBlurPostProcessModule : IGraphicsModule
    {
        private CheapMotionBlurPostProcessModule() : base(3, 1) { }

        public static readonly string Identifier = "PostProcess/CheapMotionBlur";

        private static class Uniforms
        {
            public static readonly int SourceRenderTarget = Shader.PropertyToID("_MotionSourceRT");
            public static readonly int MotionRenderTarget = Shader.PropertyToID("_MotionBuffer");
            public static readonly int MotionBufferDRS = Shader.PropertyToID("_MotionBufferDRS");
            public static readonly int ReconstructedRenderTarget = Shader.PropertyToID("_CheapReconstructedBuffer");
            public static readonly int CustomInvShutterSpeed = Shader.PropertyToID("_InvShutterSpeed");
        }

        private static class Keywords
        {
            public static readonly GlobalKeyword UseCameraShutterSpeedHigh = GlobalKeyword.Create("DRASARIO_CHEAPMOTIONBLUR_USE_CAMERA_SHUTTER_SPEED");
            public static readonly GlobalKeyword SampleCountHigh = GlobalKeyword.Create("DRASARIO_CHEAPMOTIONBLUR_SAMPLECOUNT_HIGH");
            public static readonly GlobalKeyword SampleCountMedium = GlobalKeyword.Create("DRASARIO_CHEAPMOTIONBLUR_SAMPLECOUNT_MEDIUM");
            public static readonly GlobalKeyword SampleCountLow = GlobalKeyword.Create("DRASARIO_CHEAPMOTIONBLUR_SAMPLECOUNT_LOW");
        }

        private static class Passes
        {
            public static readonly int ApplyMotionBlur = 0;
        }

        [SerializeField] private Shader _shader;

        private Material _material;
        private Mesh _blitMesh;
        private CheapMotionBlurQuality _quality;

        private DrasarioSRPProfileMarker _marker;

        public override bool IsCreated()
        {
            return _material != null && _blitMesh != null && DrasarioSRPProfileMarker.IsValid(_marker);
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            _material = new Material(_shader);
            _blitMesh = GraphicsHelper.GetBlitMesh();

            DrasarioSRPProfileMarker.Create(ref _marker, CheapMotionBlurPostProcessDebugger.MarkerName);

            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
            // Calling the handler once right after subscribing fills _quality before the first
            // frame.
            OnQualityChanged();

            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
            _quality = null;
            DrasarioSRPProfileMarker.Destroy(ref _marker);

            GraphicsHelper.DisposeMaterial(ref _material);
        }

        private void OnQualityChanged() => _quality = GraphicsQuality.GetQuality<CheapMotionBlurQuality>();

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Both inputs are fetched up front, but the velocity input is only checked after the
            // bypass test.
            var data = GetData<RenderTextureData>(in moduleParams, in inputs[0]);
            var velocityData = GetData<RenderTextureData>(in moduleParams, in inputs[1]);

            // This test comes first, so invalid or dynamically scaled colour input fails the
            // module even when the effect would otherwise be bypassed.
            if (!data.IsValid || data.Descriptor.useDynamicScale) return false;

            CommandBufferData commandBufferData = GetCommandBuffer(in moduleParams, inputs[2]);
            CommandBuffer commandBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);
            if (commandBuffer == null) return false;

            // Bypass when quality is missing or disabled, post-processing is not allowed,
            // single-pass XR is on, the camera is not set to always refresh, or accumulation is
            // enabled.
            if (_quality == null || !_quality.Enabled || !moduleParams.srpCamera.IsPostProcessingAllowed() || (moduleParams.xrPass.enabled && moduleParams.xrPass.singlePassEnabled) || !GraphicsHelper.IsCameraAlwaysRefreshEnabled(moduleParams.camera) || moduleParams.srpCamera.AccumulationEnabled)
            {
                return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }

            // A missing velocity texture fails the module only when the blur would actually run.
            if (!velocityData.IsValid) return false;

            GraphicsModuleDebugger<CheapMotionBlurPostProcessDebugger>.IsEnabled();
            DrasarioSRPProfileMarker.Begin(ref _marker, commandBuffer);

            // At most one sample-count keyword is on, the one matching the quality level; a level
            // other than High, Medium or Low leaves all three off.
            moduleParams.SetKeyword(Keywords.SampleCountHigh, _quality.Quality == CheapMotionBlurQuality.MotionBlurQuality.High, commandBuffer);
            moduleParams.SetKeyword(Keywords.SampleCountMedium, _quality.Quality == CheapMotionBlurQuality.MotionBlurQuality.Medium, commandBuffer);
            moduleParams.SetKeyword(Keywords.SampleCountLow, _quality.Quality == CheapMotionBlurQuality.MotionBlurQuality.Low, commandBuffer);

            moduleParams.SetKeyword(Keywords.UseCameraShutterSpeedHigh, _quality.UseCameraShutterSpeed, commandBuffer);

            // The custom inverse shutter speed is only uploaded when the camera's own shutter
            // speed is not used.
            if (!_quality.UseCameraShutterSpeed)
            {
                commandBuffer.SetGlobalFloat(Uniforms.CustomInvShutterSpeed, _quality.InvShutterSpeed);
            }

            // The reconstructed target copies the colour input's descriptor and is not released in
            // this module; it leaves as output 0.
            RenderTextureAllocator.GetTemporaryRT(commandBuffer, Identifier, Uniforms.ReconstructedRenderTarget, data.Descriptor);
            commandBuffer.SetRenderTarget(new RenderTargetIdentifier(Uniforms.ReconstructedRenderTarget));
            commandBuffer.SetGlobalTexture(Uniforms.SourceRenderTarget, data.RenderTargetID);
            commandBuffer.SetGlobalTexture(Uniforms.MotionRenderTarget, velocityData.RenderTargetID);
            // Pass 0 reads _MotionSourceRT and _MotionBuffer and writes the reconstructed target
            // set just above.
            commandBuffer.DrawMesh(_blitMesh, Matrix4x4.identity, _material, 0, Passes.ApplyMotionBlur);

            DrasarioSRPProfileMarker.End(ref _marker, commandBuffer);

            // Reusing the input descriptor gives the blurred texture the same size and format as
            // the source.
            var motionBlurData = new RenderTextureData(Uniforms.ReconstructedRenderTarget, data.Descriptor, false);
            outputs[0] = CreateData(in moduleParams, motionBlurData, commandBufferData);

            return true;
        }

        /// <summary>
        /// Bypass forwards the colour input as the single output.
        /// </summary>
        protected override bool ByPassInternal(ref ScriptableRenderContext context, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            outputs[0] = GraphicsData.Preserve(ref inputs[0]);

            return true;
        }

        #region IGraphicsModule Interface

        /// <summary>
        /// The slots are the colour texture, the velocity texture and the command buffer, matching
        /// inputs[0], inputs[1] and inputs[2] in ExecuteInternal.
        /// </summary>
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
        }

        #endregion
    }
}
