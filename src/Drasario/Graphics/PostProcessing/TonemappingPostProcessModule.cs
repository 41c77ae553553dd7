/*
 * Wraps a Tonemapper as a pipeline module. Creation builds it from the serialized compute shader
 * and subscribes to quality changes; destruction unsubscribes and disposes it. Each execution
 * takes the tonemapping quality asset and the camera's volume settings, works out the display's
 * peak brightness for HDR output, and has the Tonemapper set keywords and uniforms and, in
 * precomputed-LUT mode, refresh the lookup texture on the command buffer from input 0.
 */
using UnityEngine;
using UnityEngine.Rendering;

using Unity.Mathematics;
using Unity.Collections;


using Drasario.Graphics.Quality;

namespace Drasario.Graphics.PostProcessing
{
    public class TonemappingPostProcessModule : IGraphicsModule
    {
        /// <summary>
        /// Must match a kernel name in the serialized compute shader, or the Tonemapper's kernel is
        /// invalid and IsCreated returns false.
        /// </summary>
        private static readonly string _ComputeKernelName = "ComputeLUT";

        private static readonly string Identifier = "PostProcess/Tonemapping";

        [SerializeField] private ComputeShader _computeShader;

        private Tonemapper _tonemapper;

        private TonemappingQuality _quality;
        

        private TonemappingPostProcessModule() : base(1, 0) { }

        public override bool IsCreated() { return _tonemapper != null && _tonemapper.IsCreated(); }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // Without a shader, creation fails before anything is subscribed, so DestroyInternal
            // has nothing to dispose.
            if (_computeShader == null)
                return false;
   
            _tonemapper = new Tonemapper(_computeShader, _ComputeKernelName, Uniforms.LUTProperty, Uniforms.MaximumHDRDisplayValueProperty);
            
            // Subscribing and then calling the handler once fills _quality before the first
            // execution instead of waiting for a quality change.
            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
            OnQualityChanged();
            
            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // Unsubscribing first stops a quality change from reaching the module while it is
            // being torn down.
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
            _quality = null;
            
            if (_tonemapper != null)
            {
                _tonemapper.Dispose();
                _tonemapper = null;
            }
        }

        private void OnQualityChanged()
        {
            _quality = GraphicsQuality.GetQuality<TonemappingQuality>(null, true);
        }

        //---------------------------------------------------------------------
        // EXECUTION
        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Bypasses when quality is missing or disabled, when there is no SRP camera, or when
            // no settings are found; the quality asset's default settings are passed as the
            // fallback.
            if (_quality == null || !_quality.Enabled || moduleParams.srpCamera == null || !PostProcessVolumesManager.TryGetSettings<TonemappingSettings, TonemappingSettings.Parameters>(TonemappingSettings.Type, moduleParams.srpCamera, (TonemappingSettings)_quality.DefaultSettings, out var settings, out var parameters))
                return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            
            CommandBufferData commandBufferData = GetCommandBuffer(in moduleParams, inputs[0]);
            CommandBuffer commandBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);
            // Failure is reported without a bypass, and no keyword is changed.
            if (commandBuffer == null)
                return false;

            commandBuffer.BeginSample("TonemappingPostProcessModule");

            // 100 is the value for non-HDR output and for cameras rendering into a target texture.
            float maximumHDRDisplayValue = 100.0f;
            if (HDROutputUtility.IsCameraHDR(moduleParams.camera) && moduleParams.camera.targetTexture == null)
            {
                int maxBrightness = HDROutputUtility.DisplayMaxBrightness;
                // A reported peak of 600 is used as is; a report below 100, such as 0, is replaced
                // by 1000.
                maximumHDRDisplayValue = maxBrightness >= 100 ? maxBrightness : 1000;
            }

            // Any mode other than PrecomputedLUT uses the analytic curve keywords.
            bool lutEnabled = _quality.Mode == TonemappingQuality.GenerationMode.PrecomputedLUT;
            // The change flag returned by Update is not used here.
            _tonemapper.Update(lutEnabled, in parameters, maximumHDRDisplayValue, ref moduleParams, commandBuffer);
            
            commandBuffer.EndSample("TonemappingPostProcessModule");

            return true;
        }
        //---------------------------------------------------------------------
        // COMMAND BUFFER PROPERTIES
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count) { graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true); }
        /// <summary>
        /// One command-buffer input and no outputs: results reach later passes only through global
        /// keywords, uniforms and the lookup texture.
        /// </summary>
        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count) { }

        #region Shader Uniforms.
        private static class Uniforms
        {
            public static readonly int MaximumHDRDisplayValueProperty = Shader.PropertyToID("_ToneMappingMaximumHDRDisplayValue");
            public static readonly int LUTProperty = Shader.PropertyToID("_ToneMappingLUT");
        }
        #endregion
    }
}
