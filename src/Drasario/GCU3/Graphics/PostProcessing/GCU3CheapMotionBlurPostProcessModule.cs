/*
 * Graphics module that blurs a colour target using a motion buffer, after first building a
 * single-channel vehicle mask. It takes four inputs in the order declared by
 * GetInputTypesInternal: source colour, motion buffer, mask source and a command buffer. It
 * produces one render texture. CreateInternal builds the material and blit mesh, starts a profiler
 * marker and tracks the current CheapMotionBlurQuality through quality-change events.
 * ExecuteInternal either records two draws (mask generation, then blur into a new temporary target
 * that becomes the output) or falls back to ByPassInternal, which forwards the source unchanged.
 * DestroyInternal reverses the subscription and clears the resources that IsCreated checks.
 */
using Drasario.Common.Quality;
using Drasario.Graphics;
using Drasario.Graphics.PostProcessing;
using Drasario.Graphics.Quality;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Pool;
using UnityEngine.Rendering;


using Camera = UnityEngine.Camera;

namespace Drasario.GCU3.Graphics.PostProcessing
{
    public class GCU3CheapMotionBlurPostProcessModule : IGraphicsModule
    {

        /// <summary>
        /// Passed as the owner tag for every temporary texture this module allocates and releases
        /// through RenderTextureAllocator.
        /// </summary>
        public static readonly string Identifier = "GCU3/PostProcess/CheapMotionBlur";

        public static class RenderTextures
        {
            /// <summary>
            /// Serves both as the temporary mask texture's ID and as the global texture name that
            /// the blur pass reads.
            /// </summary>
            public static readonly int VehicleMask = Shader.PropertyToID("_VehicleMask");
        }
        
        private static class Uniforms
        {
            public static readonly int SourceRenderTarget = Shader.PropertyToID("_MotionSourceRT");
            public static readonly int MotionRenderTarget = Shader.PropertyToID("_MotionBuffer");
            public static readonly int MotionBufferDRS      = Shader.PropertyToID("_MotionBufferDRS");
            public static readonly int ReconstructedRenderTarget = Shader.PropertyToID("_CheapReconstructedBuffer");
            public static readonly int CustomInvShutterSpeed = Shader.PropertyToID("_InvShutterSpeed");
        }
        
        /// <summary>
        /// The three sample-count keywords each compare the same quality enum against a different
        /// member, so at most one of them is enabled at a time.
        /// </summary>
        private static class Keywords
        {
            public static readonly GlobalKeyword UseCameraShutterSpeedHigh = GlobalKeyword.Create("DRASARIO_CHEAPMOTIONBLUR_USE_CAMERA_SHUTTER_SPEED");
            public static readonly GlobalKeyword SampleCountHigh = GlobalKeyword.Create("DRASARIO_CHEAPMOTIONBLUR_SAMPLECOUNT_HIGH");
            public static readonly GlobalKeyword SampleCountMedium = GlobalKeyword.Create("DRASARIO_CHEAPMOTIONBLUR_SAMPLECOUNT_MEDIUM");
            public static readonly GlobalKeyword SampleCountLow = GlobalKeyword.Create("DRASARIO_CHEAPMOTIONBLUR_SAMPLECOUNT_LOW");
        }
        
        /// <summary>
        /// Indices of passes inside _shader, given as the pass argument of DrawMesh, so they must
        /// follow the shader's pass order.
        /// </summary>
        private static class Passes
        {
            public static readonly int ApplyMotionBlur = 0;
            public static readonly int GenerateVehicleMask = 1;
        }
        
        [SerializeField]
        private Shader _shader;

        private Material _material;
        private Mesh _blitMesh;
        private CheapMotionBlurQuality _quality;
        private DrasarioSRPProfileMarker _marker;

        /// <summary>
        /// The counts passed to base must match the four descriptions written in
        /// GetInputTypesInternal and the one output type in GetOutputTypesInternal.
        /// </summary>
        private GCU3CheapMotionBlurPostProcessModule()
            : base(inputCount: 4, outputCount: 1)
        {
        }
        
        public override bool IsCreated()
        {
            // True only when all three resources set up in CreateInternal are present.
            return _material != null && _blitMesh != null && DrasarioSRPProfileMarker.IsValid (_marker);
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            _material = new Material(_shader);
            _blitMesh = GraphicsHelper.GetBlitMesh();
            DrasarioSRPProfileMarker.Create(ref _marker, CheapMotionBlurPostProcessDebugger.MarkerName);
            
            // The subscription is removed in DestroyInternal.
            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
            
            // Reads the quality once immediately, so _quality is set before the first execute
            // instead of staying null until a quality change happens.
            OnQualityChanged ();
            
            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
            // With _quality null, any later execute takes the bypass branch.
            _quality = null;
            DrasarioSRPProfileMarker.Destroy(ref _marker);
            _material = null;
        }

        private void OnQualityChanged()
        {
            _quality = GraphicsQuality.GetQuality<CheapMotionBlurQuality> ();
        }

        /// <inheritdoc/>
        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Indices 0 to 2 follow the order of the render texture descriptions in
            // GetInputTypesInternal.
            var sourceRTData = GetData<RenderTextureData>(moduleParams, inputs[0]);
            var motionRTData = GetData<RenderTextureData>(moduleParams, inputs[1]);
            var maskRTData = GetData<RenderTextureData>(moduleParams, inputs[2]);
            
            // An invalid source or one using dynamic scale returns false instead of bypassing, so
            // no output is set.
            if (!sourceRTData.IsValid || sourceRTData.Descriptor.useDynamicScale)
            {
                return false;
            }

            var commandBufferData = GetCommandBuffer(moduleParams, inputs[3]);
            var commandBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, commandBufferData);
            if (commandBuffer == null)
            {
                return false;
            }
            
            // These checks run before the motion and mask inputs are validated, so when the blur
            // is switched off, not allowed, single-pass XR, not refreshing every frame or
            // accumulating, those inputs may be invalid and the source still passes through.
            if (_quality == null ||
                !_quality.Enabled ||
                 !moduleParams.srpCamera.IsPostProcessingAllowed() ||
                (moduleParams.xrPass.enabled && moduleParams.xrPass.singlePassEnabled) ||
                !GraphicsHelper.IsCameraAlwaysRefreshEnabled(moduleParams.camera) ||
                moduleParams.srpCamera.AccumulationEnabled)
            {
                return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }

            // Motion and mask inputs are needed only once the blur will actually run.
            if (!motionRTData.IsValid || !maskRTData.IsValid)
            {
                return false;
            }

            CheapMotionBlurPostProcessDebugger.IsEnabled();

            DrasarioSRPProfileMarker.Begin(ref _marker, commandBuffer);
            
            commandBuffer.BeginSample("Generate Vehicle Mask");
            // Based on the mask input's descriptor so the mask keeps its size, but stored as one
            // 8-bit normalized channel, with no depth and with random write enabled.
            var descriptor = maskRTData.Descriptor;
            descriptor.graphicsFormat = GraphicsFormat.R8_UNorm;
            descriptor.depthStencilFormat = GraphicsFormat.None;
            descriptor.enableRandomWrite = true;
            
            RenderTextureAllocator.GetTemporaryRT(
                commandBuffer, Identifier, RenderTextures.VehicleMask, descriptor, false, FilterMode.Bilinear);
            
            // The mask input is bound as the depth target while the new mask is the colour target.
            commandBuffer.SetRenderTarget(new RenderTargetIdentifier(RenderTextures.VehicleMask), maskRTData.RenderTargetID);
            // Clears only colour (clearDepth is false), so the bound depth from the mask input
            // stays intact for the mask pass.
            commandBuffer.ClearRenderTarget(false, true, Color.clear);
            commandBuffer.DrawMesh(GraphicsHelper.GetBlitMesh(), Matrix4x4.identity, _material, 0, Passes.GenerateVehicleMask);
            commandBuffer.EndSample("Generate Vehicle Mask");
            
            moduleParams.SetKeyword(Keywords.SampleCountHigh, _quality.Quality == CheapMotionBlurQuality.MotionBlurQuality.High, commandBuffer);
            moduleParams.SetKeyword(Keywords.SampleCountMedium, _quality.Quality == CheapMotionBlurQuality.MotionBlurQuality.Medium, commandBuffer);
            moduleParams.SetKeyword(Keywords.SampleCountLow, _quality.Quality == CheapMotionBlurQuality.MotionBlurQuality.Low, commandBuffer);
            moduleParams.SetKeyword(Keywords.UseCameraShutterSpeedHigh, _quality.UseCameraShutterSpeed, commandBuffer);
            
            // When the camera's shutter speed is used, no custom value is pushed and the global
            // float keeps whatever it last held.
            if (!_quality.UseCameraShutterSpeed)
            {
                commandBuffer.SetGlobalFloat(Uniforms.CustomInvShutterSpeed, _quality.InvShutterSpeed);
            }
            
            
            // Allocated with the source descriptor, so the blurred result matches the source in
            // size and format.
            RenderTextureAllocator.GetTemporaryRT(commandBuffer, Identifier, Uniforms.ReconstructedRenderTarget, sourceRTData.Descriptor, false, FilterMode.Bilinear);
            commandBuffer.SetRenderTarget(new RenderTargetIdentifier(Uniforms.ReconstructedRenderTarget));
            commandBuffer.SetGlobalTexture(Uniforms.SourceRenderTarget, sourceRTData.RenderTargetID);
            commandBuffer.SetGlobalTexture(Uniforms.MotionRenderTarget, motionRTData.RenderTargetID);
            commandBuffer.SetGlobalTexture(RenderTextures.VehicleMask, new RenderTargetIdentifier(RenderTextures.VehicleMask));
            commandBuffer.DrawMesh(_blitMesh, Matrix4x4.identity, _material, 0, Passes.ApplyMotionBlur);
            // Commands run in recorded order, so the mask is released only after the blur draw
            // that samples it. The reconstructed target is not released because it becomes the
            // output.
            RenderTextureAllocator.ReleaseTemporaryRT(commandBuffer, Identifier, RenderTextures.VehicleMask);
            
            DrasarioSRPProfileMarker.End(ref _marker, commandBuffer);

            // The output describes the reconstructed target using the source descriptor and
            // carries the same command buffer data onward.
            var data = new RenderTextureData(Uniforms.ReconstructedRenderTarget, sourceRTData.Descriptor, false);
            outputs[0] = CreateData(moduleParams, data, commandBufferData);
            return true;
        }
        
        protected override bool ByPassInternal(ref ScriptableRenderContext context, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Bypass hands input 0 (the source colour) straight to the single output.
            outputs[0] = GraphicsData.Preserve(ref inputs[0]);
            return true;
        }

        /// <inheritdoc/>
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            // The order written here defines what inputs[0] to inputs[3] mean in ExecuteInternal.
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        /// <inheritdoc/>
        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
        }

    }
}
