/*
 * Blurs a color texture with a single compute kernel that also reads a depth texture and a
 * distance value, and writes into a temporary texture of the same size and format. The module
 * caches a quality object from GraphicsQuality. It subscribes to quality changes in CreateInternal
 * and unsubscribes in DestroyInternal, so the cache follows quality switches while the module
 * exists. When the quality object is missing or disabled, or no settings are found, the bypass
 * path forwards the input texture unchanged as the single output.
 */
using Drasario.Graphics.Quality;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.PostProcessing
{
    public class BackgroundBlurPostProcessModule : IGraphicsModule
    {
        #region Variables
        private static readonly string _KernelName = "BackgroundBlur";
        public static readonly string Identifier = "PostProcess/BackgroundBlur";

        private static class Uniforms
        {
            public static readonly int OutputTexProperty = Shader.PropertyToID("_Output");
            public static readonly int InputTexProperty = Shader.PropertyToID("_InputTex");
            public static readonly int DepthTexProperty = Shader.PropertyToID("_DepthTex");
            public static readonly int TexelSizeProperty = Shader.PropertyToID("_TexelSize");
            public static readonly int DistanceProperty = Shader.PropertyToID("_Distance");
        }

        /// <summary>
        /// The HIGH_QUALITY local keyword is created against the compute shader and switched on
        /// every execution from the quality's HighQuality flag.
        /// </summary>
        class Keywords
        {
            public ShaderLocalKeyword HighQuality = new ShaderLocalKeyword("HIGH_QUALITY");
        }

        [SerializeField] private ComputeShader _computeShader;

        private ComputeKernel _kernel;
        /// <summary>
        /// May be null until OnQualityChanged runs, and again after destroy; ExecuteInternal
        /// bypasses while it is null.
        /// </summary>
        private BackgroundBlurQuality _quality;
        private Keywords _keywords;
        private DrasarioSRPProfileMarker _marker;
        #endregion

        #region IBlockDispatcher
        /// <summary>
        /// Matches the three inputs and one output declared at the end of the class.
        /// </summary>
        private BackgroundBlurPostProcessModule() : base(3, 1) { }

        public override bool IsCreated() => ComputeKernel.IsValid(in _kernel) && DrasarioSRPProfileMarker.IsValid(_marker);

        /// <summary>
        /// Returns false and creates nothing when no compute shader is assigned.
        /// </summary>
        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            if(_computeShader == null)
            {
                return false;
            }

            DrasarioSRPProfileMarker.Create(ref _marker, BackgroundBlurPostProcessDebugger.MarkerName);

            _keywords = new();
            ShaderLocalKeyword.Create(ref _keywords.HighQuality, _computeShader);

            _kernel = ComputeKernel.TryCreate(_computeShader, _KernelName);

            // Subscribes, then calls the handler once directly, so _quality is filled before the
            // first execution instead of waiting for a quality change.
            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
            OnQualityChanged();

            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // Unsubscribing first means a quality change can no longer refill _quality after it is
            // cleared.
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
            _quality = null;

            DrasarioSRPProfileMarker.Destroy(ref _marker);
            ComputeKernel.Dispose(ref _kernel);

            _keywords = null;
        }

        private void OnQualityChanged()
        {
            _quality = GraphicsQuality.GetQuality<BackgroundBlurQuality>();
        }

        protected override bool ExecuteInternal(    ref ScriptableRenderContext context,
                                                    ref GraphicsCullingParams cullingParams,
                                                    in CommandBufferDataPool commandBufferDataPool,
                                                    ref GraphicsModuleParams moduleParams,
                                                    GraphicsData[] inputs,
                                                    ref GraphicsData[] outputs
        )
        {
            // Slots follow GetInputTypesInternal: 0 is the color texture, 1 is depth and 2 is the
            // command buffer.
            RenderTextureData inputTexture  = GetData<RenderTextureData>(in moduleParams, in inputs[0]);
            RenderTextureData depthTexture   = GetData<RenderTextureData>(in moduleParams, in inputs[1]);

            // Invalid inputs return false instead of bypassing, so nothing is forwarded in that
            // case.
            if(!inputTexture.IsValid || !depthTexture.IsValid || inputTexture.Descriptor.useDynamicScale)
            {
                return false;
            }

            CommandBufferData cmdBufferData = GetCommandBuffer(in moduleParams, in inputs[2]);

            CommandBuffer cmdBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in cmdBufferData);
            if (cmdBuffer == null) return false;

            BackgroundBlurSettings backgroundBlurSettings;
            BackgroundBlurSettings.Parameters backgroundBlurParameters;

            if( _quality == null ||
                !_quality.Enabled ||
                moduleParams.srpCamera == null ||
                !PostProcessVolumesManager.TryGetSettings(
                    in BackgroundBlurSettings.Type,
                    moduleParams.srpCamera,
                    (BackgroundBlurSettings)_quality.DefaultSettings,
                    out backgroundBlurSettings,
                    out backgroundBlurParameters
                )
            )
            {
                return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }

            int width   = inputTexture.Descriptor.width;
            int height  = inputTexture.Descriptor.height;

            bool isDebuggerEnabled = GraphicsModuleDebugger<BackgroundBlurPostProcessDebugger>.IsEnabled();

            DrasarioSRPProfileMarker.Begin(ref _marker, cmdBuffer);

            // The temporary texture is registered under the output property ID, with the input's
            // width, height and color format, a 0 depth-buffer size and bilinear filtering.
            RenderTextureAllocator.GetTemporaryRT(
                cmdBuffer,
                Identifier,
                Uniforms.OutputTexProperty,
                width,
                height,
                0,
                FilterMode.Bilinear,
                inputTexture.Descriptor.colorFormat
            );

            // Set on every execution, so a quality change takes effect on the next dispatch
            // without recreating the kernel.
            cmdBuffer.SetKeyword(_computeShader, _keywords.HighQuality, _quality.HighQuality);

            cmdBuffer.SetComputeVectorParam(_computeShader, Uniforms.TexelSizeProperty, TextureHelper.GetTextureTexelSize(width, height));
            cmdBuffer.SetComputeFloatParam(_computeShader, Uniforms.DistanceProperty, backgroundBlurParameters.distance);

            // Binds the temporary texture by the same property ID it was allocated under.
            _kernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputTexProperty, Uniforms.OutputTexProperty);
            _kernel.SetComputeTextureParam(cmdBuffer, Uniforms.InputTexProperty, inputTexture.RenderTargetID);
            _kernel.SetComputeTextureParam(cmdBuffer, Uniforms.DepthTexProperty, depthTexture.RenderTargetID);
            // Dispatched at full input resolution, one thread per pixel before rounding up to
            // whole groups.
            _kernel.CeilDispatch(cmdBuffer, width, height, 1);
            
            DrasarioSRPProfileMarker.End(ref _marker, cmdBuffer);

            // The output reuses the input's descriptor and refers to the temporary texture by its
            // property ID.
            RenderTextureData outputRenderTextureData = new RenderTextureData( Uniforms.OutputTexProperty, inputTexture.Descriptor, false);
            outputs[0] = CreateData(in moduleParams, outputRenderTextureData, cmdBufferData);

            return true;
        }

        /// <summary>
        /// Forwards input 0 as the only output, so later modules still receive a texture when the
        /// blur is skipped.
        /// </summary>
        protected override bool ByPassInternal(
            ref ScriptableRenderContext context,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs,
            ref GraphicsData[] outputs
        )
        {
            outputs[0] = GraphicsData.Preserve(ref inputs[0]);
            return true;
        }
        
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
        }
        #endregion
    }
}
