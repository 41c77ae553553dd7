/*
 * Builds a screen-space aerial-perspective shadow mask in R8 format from the depth texture with a
 * compute shader, then publishes it as a global texture and as the module's render-texture output.
 * The shadow kernel runs at depth resolution divided by the quality factor, and an optional second
 * kernel upsamples that result to full depth resolution. When settings, quality or inputs rule the
 * effect out, the bypass binds a white texture and clears the enabled flag. CreateInternal
 * registers the quality handler and the profiling marker, DestroyInternal undoes both, and the
 * kernels are validated at execution time.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Drasario.Graphics.Quality;
using Unity.Collections;

namespace Drasario.Graphics.Atmosphere
{
    public class SkyAerialShadowsRenderModule: IGraphicsModule
    {
        public static readonly string Identifier = "Atmosphere/SkyAerialShadowsRender";
        private static class Uniforms
        {
            public static readonly int AerialShadowsEnabled = Shader.PropertyToID("drasario_SkyFogShadowsEnabled");
            public static readonly int DepthRT = Shader.PropertyToID("_DepthRT");
            public static readonly int TemporaryShadowsTexture = Shader.PropertyToID("_TemporaryShadowsRT");
            public static readonly int AerialShadowsTexture = Shader.PropertyToID("drasario_SkyAerialShadows");
            public static readonly int ShadowsTextureRW = Shader.PropertyToID("_ShadowsRWRT");
            public static readonly int HilbertLut = Shader.PropertyToID("_HilbertLUT");
            public static readonly int InternalSkyShadowSize = Shader.PropertyToID("_InternalSkyShadowsSize");
            public static readonly int SkyShadowSize = Shader.PropertyToID("_SkyShadowsSize");
        }

        private class Kernels
        {
            public static readonly string ComputeShadowsName = "GenerateSkyShadows";
            public static readonly string UpsampleShadowsName = "UpsampleShadows";

            // Kernel signatures
            public ComputeKernel ComputeShadows;
            public ComputeKernel UpsampleShadows;
        };

        private class Keywords
        {
            public ShaderLocalKeyword DownsampleShadows = new ShaderLocalKeyword("DOWNSAMPLE_SHADOWS");
            public ShaderLocalKeyword UseUpsampling = new ShaderLocalKeyword("USE_UPSAMPLING");
            public ShaderLocalKeyword DrasarioAerialShadowHigh = new ShaderLocalKeyword("DRASARIO_AERIAL_SHADOW_HIGH");
        }

        [SerializeField]
        private ComputeShader _computeShader;
        [SerializeField]
        private Texture2D _hilbertLut;

        private DrasarioSRPProfileMarker _marker;
        private AtmosphereQuality _quality;
        private Keywords _keywords;
        private Kernels _kernels;

        private SkyAerialShadowsRenderModule()
        : base(3, 1)
        {
        }

        /// <summary>
        /// Execute reads inputs in this exact order: 0 is the command buffer, 1 is the sky prepare
        /// module, 2 is the depth texture.
        /// </summary>
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.Module, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
        }

        /// <summary>
        /// The single output is written to outputs[0] by both Execute and the bypass path.
        /// </summary>
        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
        }

        /// <summary>
        /// Creation state follows the marker, which is created in CreateInternal and destroyed in
        /// DestroyInternal.
        /// </summary>
        public override bool IsCreated()
        {
            return DrasarioSRPProfileMarker.IsValid(_marker);
        }

        /// <summary>
        /// Keywords are bound to _computeShader at this point. Calling OnQualityChanged directly
        /// sets _quality before the first execute, and the subscription refreshes it on later
        /// quality changes.
        /// </summary>
        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            _kernels = new Kernels();
            _keywords = new Keywords();
            ShaderLocalKeyword.Create(ref _keywords.DownsampleShadows, _computeShader);
            ShaderLocalKeyword.Create(ref _keywords.UseUpsampling, _computeShader);
            ShaderLocalKeyword.Create(ref _keywords.DrasarioAerialShadowHigh, _computeShader);

            DrasarioSRPProfileMarker.Create(ref _marker, SkyDebugger.LocalMarkerAerialPerspectiveRenderShadowsName);
            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
            OnQualityChanged();

            return true;
        }

        /// <summary>
        /// The handler is removed here so a destroyed module no longer refreshes _quality. Kernels
        /// are disposed only if creation got far enough to allocate them.
        /// </summary>
        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            DrasarioSRPProfileMarker.Destroy(ref _marker);
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
            _quality = null;
            if (_kernels != null)
            {
                ComputeKernel.Dispose(ref _kernels.ComputeShadows);
                ComputeKernel.Dispose(ref _kernels.UpsampleShadows);
                _kernels = null;
            }
        }

        private void OnQualityChanged()
        {
            _quality = this.GetQuality<AtmosphereQuality>(true);
        }

        /// <summary>
        /// This runs every frame. Because the checks short-circuit, a missing shader returns false
        /// before either kernel is validated, and UpsampleShadows is validated only if
        /// ComputeShadows succeeds.
        /// </summary>
        private bool LazyInit()
        {
            return _computeShader != null && ComputeKernel.Validate(ref _kernels.ComputeShadows, _computeShader, in Kernels.ComputeShadowsName) &&
                ComputeKernel.Validate(ref _kernels.UpsampleShadows, _computeShader, in Kernels.UpsampleShadowsName);
        }

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams
            , in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Both Execute and ByPassInternal resolve the command buffer the same way, through
            // inputs[0].
            var commandBufferData = IGraphicsModule.GetCommandBuffer(moduleParams, inputs[0]);
            var cmdBuffer = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, commandBufferData);

            if (cmdBuffer == null) { return false; }

            // Check the base preconditions
            if (!SkyPrepareModule.TryGetRenderSettings(_quality, ref moduleParams, out var renderSettings, false))
            {
                // If the render settings cannot be obtained, the module bypasses, which writes the
                // disabled globals and an empty output.
                return ByPassInternal(ref context, commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }

            if (!renderSettings.enableAerialPerspective || !_quality.EnableShadows)
            {
                return ByPassInternal(ref context, commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }

            // Make sure that everything is ready and allocated
            if (!LazyInit())
            {
                // A shader or kernel that cannot be validated returns false without writing
                // outputs.
                return false;
            }

            // Grab the sky parameters
            SkyPrepareModule skyParameters = inputs[1].valid ? IGraphicsModule.GetManagedData<SkyPrepareModule>(moduleParams, inputs[1]) : null;
            if (skyParameters == null)
            {
                return false;
            }

            var depthTextureData = RenderTextureData.Invalid;
            // When this input is missing, depthTextureData stays Invalid. passEnabled then becomes
            // false and the output is an invalid texture, but the call still returns true.
            if (inputs[2].valid) // When running in non-scene camera mode, you might not have depth buffer.
            {
                depthTextureData = IGraphicsModule.GetData<RenderTextureData>(moduleParams, inputs[2]);
                // No invalid render texture should come in
                if (!depthTextureData.IsValid)
                {
                    return false;
                }
            }

            // Compute the downsampling factors
            int downsampleFactor = (int)_quality.ShadowsResolution;
            // A factor of 1 keeps full resolution. Any larger factor shrinks the shadow pass and
            // turns on the DOWNSAMPLE_SHADOWS keyword.
            bool downsampleShadows = downsampleFactor > 1;

            // Do we want to inject the effect this frame
            bool passEnabled = moduleParams.camera.cameraType != CameraType.Preview
                && cullingParams.shadowedLights.HasMainDirectionalLight && depthTextureData.IsValid;

            RenderTextureData shadowsRenderTexture = RenderTextureData.Invalid;
            if (passEnabled)
            {
                // Start the profiler scopes
                DrasarioSRPProfileMarker.Begin(ref _marker, cmdBuffer);

                // Upsampling is used only when the pass actually ran downsampled; at full
                // resolution, the quality toggle has no effect.
                bool usedUpsampling = downsampleShadows && _quality.UpsampleShadows;

                cmdBuffer.SetKeyword(_computeShader, _keywords.DownsampleShadows, downsampleShadows);
                cmdBuffer.SetKeyword(_computeShader, _keywords.UseUpsampling, usedUpsampling);
                cmdBuffer.SetKeyword(_computeShader, _keywords.DrasarioAerialShadowHigh, _quality.ShadowsQuality ==
                    AtmosphereQuality.SkyShadowQuality.High);

                // With 1920x1080 depth and a factor of 2, this gives 960x540. The Max clamp keeps
                // each side at least 1 pixel for very large factors. Random write is needed
                // because a compute kernel writes the texture.
                var shadowTextureDescriptor = new RenderTextureDescriptor(
                    Mathf.Max(depthTextureData.Descriptor.width / downsampleFactor, 1),
                    Mathf.Max(depthTextureData.Descriptor.height / downsampleFactor, 1), RenderTextureFormat.R8, 0)
                {
                    useMipMap = false,
                    enableRandomWrite = true,
                    useDynamicScale = depthTextureData.Descriptor.useDynamicScale
                };
                // When upsampling, the first pass writes a temporary texture. Otherwise it writes
                // straight into the final global texture.
                int shadowTexture = usedUpsampling ? Uniforms.TemporaryShadowsTexture : Uniforms.AerialShadowsTexture;
                RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, shadowTexture, shadowTextureDescriptor, false, FilterMode.Trilinear);

                int width = shadowTextureDescriptor.width;
                int height = shadowTextureDescriptor.height;
                bool dynamicResolution = depthTextureData.Descriptor.useDynamicScale;
                // drsSize, not the descriptor size, is used for both the texel-size uniform and
                // the dispatch, so dynamic resolution affects how much of the texture is written.
                Vector2Int drsSize = DynamicResolutionScaler.GetDRSSize(width, height, dynamicResolution);

                skyParameters.SetGenerationParameters(cmdBuffer, _computeShader);
                _kernels.ComputeShadows.SetComputeTextureParam(cmdBuffer, Uniforms.ShadowsTextureRW, shadowTexture);
                _kernels.ComputeShadows.SetComputeTextureParam(cmdBuffer, Uniforms.DepthRT, depthTextureData.RenderTargetID);

                cmdBuffer.SetComputeVectorParam(_computeShader, Uniforms.InternalSkyShadowSize,
                    TextureHelper.GetTextureTexelSize(drsSize));
                _kernels.ComputeShadows.CeilDispatch(cmdBuffer, drsSize);

                if (usedUpsampling)
                {
                    cmdBuffer.BeginSample("Upsample");

                    shadowTextureDescriptor = new RenderTextureDescriptor(
                        depthTextureData.Descriptor.width, depthTextureData.Descriptor.height, RenderTextureFormat.R8, 0)
                    {
                        useMipMap = false,
                        enableRandomWrite = true,
                        useDynamicScale = depthTextureData.Descriptor.useDynamicScale
                    };

                    RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, Uniforms.AerialShadowsTexture, shadowTextureDescriptor, false, FilterMode.Trilinear);

                    width = shadowTextureDescriptor.width;
                    height = shadowTextureDescriptor.height;
                    drsSize = DynamicResolutionScaler.GetDRSSize(width, height, dynamicResolution);

                    cmdBuffer.SetComputeVectorParam(_computeShader, Uniforms.SkyShadowSize, TextureHelper.GetTextureTexelSize(drsSize));

                    // The low-resolution result is read through the AerialShadowsTexture slot,
                    // while ShadowsTextureRW now points at the full-resolution target.
                    _kernels.UpsampleShadows.SetComputeTextureParam(cmdBuffer, Uniforms.AerialShadowsTexture, shadowTexture);
                    _kernels.UpsampleShadows.SetComputeTextureParam(cmdBuffer, Uniforms.ShadowsTextureRW, Uniforms.AerialShadowsTexture);
                    _kernels.UpsampleShadows.SetComputeTextureParam(cmdBuffer, Uniforms.DepthRT, depthTextureData.RenderTargetID);
                    _kernels.UpsampleShadows.CeilDispatch(cmdBuffer, drsSize);

                    // The temporary texture is released after the dispatch that reads it, in
                    // command-buffer order.
                    RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, shadowTexture);

                    cmdBuffer.EndSample("Upsample");
                }

                // Exposing the texture globally lets other shaders sample it, together with the
                // enabled keyword set on the next line.
                cmdBuffer.SetGlobalTexture(Uniforms.AerialShadowsTexture, Uniforms.AerialShadowsTexture);
                moduleParams.EnableUniformKeyword(Uniforms.AerialShadowsEnabled, cmdBuffer);

                shadowsRenderTexture = new RenderTextureData(Uniforms.AerialShadowsTexture, shadowTextureDescriptor, false);

                // Let the profiler know
                DrasarioSRPProfileMarker.End(ref _marker, cmdBuffer);
            }

            outputs[0] = IGraphicsModule.CreateData(moduleParams, shadowsRenderTexture);

            return true;
        }

        /// <summary>
        /// Binds Unity's built-in white texture and a zero flag, so shaders that sample the global
        /// get a constant texture and see the effect as off.
        /// </summary>
        public static void Disable(CommandBuffer cmdBuffer)
        {
            cmdBuffer.SetGlobalTexture(Uniforms.AerialShadowsTexture, Texture2D.whiteTexture);
            cmdBuffer.SetGlobalFloat(Uniforms.AerialShadowsEnabled, 0.0f);
        }

        /// <summary>
        /// It also runs when the quality or settings disable the effect. The output is an empty
        /// render-texture entry instead of an invalid descriptor.
        /// </summary>
        protected override bool ByPassInternal(ref ScriptableRenderContext context, in CommandBufferDataPool commandBufferDataPool
            , ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            var commandBufferData = IGraphicsModule.GetCommandBuffer(moduleParams, inputs[0]);
            var cmdBuffer = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, commandBufferData);

            if (cmdBuffer == null) { return false; }
            Disable(cmdBuffer);

            outputs[0] = new GraphicsData(GraphicsDataType.RenderTexture);
            return true;
        }
    }
}
