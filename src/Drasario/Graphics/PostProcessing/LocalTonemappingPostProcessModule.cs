/*
 * Builds a local tonemapping exposure map from a camera colour target with four compute kernels
 * run in sequence on one command buffer. The first kernel writes per-pixel luminance weights into
 * mip 0 of a two-slice texture array. That array is then downsampled level by level into a
 * pyramid. The pyramid is fused into a two-channel half-float texture. That fused texture is
 * either handed to a later compositing stage or used right away to produce a full-resolution
 * output. Kernels, the profiler marker and a quality-change subscription are set up in
 * CreateInternal and released in DestroyInternal; ExecuteInternal falls back to ByPassInternal
 * whenever the effect is off.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Drasario.Graphics.Quality;

namespace Drasario.Graphics.PostProcessing
{
    public class LocalTonemappingPostProcessModule : IGraphicsModule
    {
        public static readonly string Identifier = "PostProcess/LocalTonemapping";

        #region Uniforms
        /// <summary>
        /// Shader property IDs, resolved once at type load so each frame binds parameters and
        /// temporary targets by integer ID instead of by string.
        /// </summary>
        private static class Uniforms
        {
            public static readonly int SourceTextureProperty = Shader.PropertyToID("_SourceTexture");

            public static readonly int TexelSizeProperty = Shader.PropertyToID("_TexelSize");

            public static readonly int SourceTexelSizeProperty = Shader.PropertyToID("_SourceTexelSize");

            public static readonly int DownsampleFactorProperty = Shader.PropertyToID("_DownsampleFactor");

            public static readonly int LuminanceWeightPyramidProperty = Shader.PropertyToID("_LuminanceWeightPyramid");

            public static readonly int LuminanceWeightPyramidTexsProperty = Shader.PropertyToID("_LuminanceWeightPyramidTexs");

            public static readonly int TemporaryTexProperty = Shader.PropertyToID("_TemporaryTex");

            public static readonly int LuminancePyramidProperty = Shader.PropertyToID("_LuminancePyramid");

            public static readonly int LuminancePyramidTexProperty = Shader.PropertyToID("_LuminancePyramidTex");

            public static readonly int ShadowExposureProperty = Shader.PropertyToID("_ShadowExposure");

            public static readonly int HighlightExposureProperty = Shader.PropertyToID("_HighlightExposure");

            public static readonly int ExposureProperty = Shader.PropertyToID("_Exposure");

            public static readonly int ExposureSigmaProperty = Shader.PropertyToID("_ExposureSigma");

            public static readonly int MipsCountProperty = Shader.PropertyToID("_MipsCount");

            public static readonly int MipIDProperty = Shader.PropertyToID("_MipID");

            public static readonly int MipTexelSizeProperty = Shader.PropertyToID("_MipTexelSize");

            public static readonly int OutputTextureProperty = Shader.PropertyToID("_OutputTexture");

            public static readonly int LocalTonemappingOutputRTProperty = Shader.PropertyToID("_LocalTonemappingOutputTexture");
        }
        #endregion

        #region Kernels
        /// <summary>
        /// Kernel names looked up in the assigned compute shader; each must match a kernel there,
        /// or the matching ComputeKernel fails IsValid and IsCreated returns false.
        /// </summary>
        private static class Kernels
        {
            public static readonly string ComputeLuminanceWeight = "ComputeLuminanceWeight";

            public static readonly string GeneratePyramid = "GeneratePyramid";

            public static readonly string FusePyramid = "FusePyramid";

            public static readonly string ComputeFinalExposure = "ComputeFinalExposure";
        }
        #endregion

        /// <summary>
        /// Upper bound on pyramid levels, applied together with the number of mips the source size
        /// allows.
        /// </summary>
        private static readonly int _MaximumMipsCount = 8;

        private static readonly float _ShadowsPowerMaximumMultiplier = 4.0f;

        private static readonly float _HighlightsPowerMaximumMultiplier = 12.0f;

        /// <summary>
        /// Floor for the exposure sigma, so the Gaussian term in ExecuteInternal never divides by
        /// zero.
        /// </summary>
        private static readonly float _MinimumSigma = 1e-5f;

        private static readonly string _GuidedFilterKeywordName = "GUIDED_UPSAMPLING";

        [SerializeField]
        private ComputeShader _computeShader;

        /// <summary>
        /// Stays null until OnQualityChanged runs; ExecuteInternal bypasses while it is null.
        /// </summary>
        private LocalTonemappingQuality _quality = null;

        private ComputeKernel _computeLuminanceWeight;

        private ComputeKernel _generatePyramid; 

        private ComputeKernel _fusePyramid;

        private ComputeKernel _computeFinalExposure;

        private LocalKeyword _guidedFilterKeyword;

        private DrasarioSRPProfileMarker _marker;

        /// <summary>
        /// Selects between the two output paths of ExecuteInternal and also forces the guided
        /// upsampling keyword on.
        /// </summary>
        [SerializeField]
        private bool _appliedByCompositer = true;

        /// <summary>
        /// The input and output counts must agree with the entries written by GetInputTypesInternal
        /// and GetOutputTypesInternal.
        /// </summary>
        private LocalTonemappingPostProcessModule() :
            base(inputCount: 2, outputCount: 2)
        { }

        /// <summary>
        /// Reports ready only when all four kernels and the profiler marker are valid.
        /// </summary>
        public override bool IsCreated()
        {
            return ComputeKernel.IsValid(in _computeLuminanceWeight) &&
                   ComputeKernel.IsValid(in _generatePyramid) &&
                   ComputeKernel.IsValid(in _fusePyramid) &&
                   ComputeKernel.IsValid(in _computeFinalExposure) &&
                   DrasarioSRPProfileMarker.IsValid(_marker);
        }

        /// <summary>
        /// A missing compute shader fails creation before anything is allocated or subscribed.
        /// </summary>
        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            if (_computeShader == null)
            {
                return false;
            }
            DrasarioSRPProfileMarker.Create(ref _marker, LocalToneMappingPostProcessDebugger.MarkerName);

            _computeLuminanceWeight = ComputeKernel.TryCreate(_computeShader, Kernels.ComputeLuminanceWeight);
            _generatePyramid = ComputeKernel.TryCreate(_computeShader, Kernels.GeneratePyramid);
            _fusePyramid = ComputeKernel.TryCreate(_computeShader, Kernels.FusePyramid);
            _computeFinalExposure = ComputeKernel.TryCreate(_computeShader, Kernels.ComputeFinalExposure);

            _guidedFilterKeyword = new LocalKeyword(_computeShader, _GuidedFilterKeywordName);

            // Subscribing first and then calling the handler once makes _quality hold the current
            // setting immediately, without waiting for a quality change.
            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;

            OnQualityChanged();

            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // Unsubscribes the handler added in CreateInternal, so a destroyed module is no longer
            // called on quality changes.
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;

            _quality = null;

            DrasarioSRPProfileMarker.Destroy(ref _marker);

            ComputeKernel.Dispose(ref _computeLuminanceWeight);
            ComputeKernel.Dispose(ref _generatePyramid);
            ComputeKernel.Dispose(ref _fusePyramid);
            ComputeKernel.Dispose(ref _computeFinalExposure);
        }

        private void OnQualityChanged()
        {
            _quality = GraphicsQuality.GetQuality<LocalTonemappingQuality>(null, true);
        }

        /// <summary>
        /// Input 0 is the colour source and input 1 the command buffer. Returns false when either
        /// is unusable, and bypasses when the effect is disabled. Otherwise it records the four
        /// compute passes and fills both outputs as described by the compositor flag.
        /// </summary>
        protected override bool ExecuteInternal(ref ScriptableRenderContext context,
                                                ref GraphicsCullingParams cullingParams,
                                                in CommandBufferDataPool commandBufferDataPool,
                                                ref GraphicsModuleParams moduleParams,
                                                GraphicsData[] inputs,
                                                ref GraphicsData[] outputs)
        {
            RenderTextureData sourceData = GetData<RenderTextureData>(in moduleParams, in inputs[0]);
            // Sources that use dynamic resolution scaling are refused outright; this returns false
            // rather than taking the bypass path.
            if (!sourceData.IsValid || sourceData.Descriptor.useDynamicScale)
            {
                return false;
            }
            CommandBufferData cmdData = GetCommandBuffer(in moduleParams, in inputs[1]);
            CommandBuffer cmd = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in cmdData);
            if (cmd == null)
            {
                return false;
            }

            // Any of these conditions, including a failed volume settings lookup, leads to a
            // bypass that passes the source through unchanged.
            if (_quality == null ||
                !_quality.Enabled ||
                !moduleParams.srpCamera.IsPostProcessingAllowed() ||
                !PostProcessVolumesManager.TryGetSettings<LocalTonemappingSettings, LocalTonemappingSettings.Parameters>(LocalTonemappingSettings.Type, moduleParams.srpCamera, (LocalTonemappingSettings)(object)_quality.DefaultSettings, out LocalTonemappingSettings settings, out LocalTonemappingSettings.Parameters parameters))
            {
                return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }

            int width = sourceData.Descriptor.width;
            int height = sourceData.Descriptor.height;
            // Copies the source descriptor, keeping its size and format, and enables random write
            // so the final exposure kernel can write to it.
            RenderTextureDescriptor singleChannelDescriptor = sourceData.Descriptor;
            singleChannelDescriptor.enableRandomWrite = true;

            RenderTextureData result = RenderTextureData.Invalid;

            GraphicsModuleDebugger<LocalToneMappingPostProcessDebugger>.IsEnabled();

            DrasarioSRPProfileMarker.Begin(ref _marker, cmd);

            // Maps the shadow and highlight parameters to powers of two: shadows 0.5 gives
            // 2^(0.5*4) = 4, and highlights 0.25 gives 2^(-0.25*12) = 0.125.
            float shadowMultiplier = Mathf.Pow(2, parameters.shadows * _ShadowsPowerMaximumMultiplier);
            float highlightMultiplier = Mathf.Pow(2, (-parameters.highlights) * _HighlightsPowerMaximumMultiplier);

            // Precomputes the Gaussian exponent factor: sigma 0.5 gives -1/(2*0.25) = -2.
            float sigma = Mathf.Max(parameters.exposureSigma, _MinimumSigma);
            float exposureSigma = -1.0f / (2.0f * sigma * sigma);
            // Maps a non-negative exposure into [0, 1): exposure 1 becomes 0.5 and exposure 3
            // becomes 0.75.
            float exposure = parameters.exposure / (1.0f + parameters.exposure);

            int maxMip = TextureHelper.GetTextureMipmapsCount(width, height);
            int pyramidMipMax = Mathf.Min(_MaximumMipsCount, maxMip);
            // The quality resolution selects how many levels to skip at the top of the pyramid. It
            // is clamped to pyramidMipMax - 1 so at least one level always remains.
            int startMipIndex = Mathf.Min((int)_quality.Resolution, pyramidMipMax - 1);

            // Example: a 1920x1080 source, with maxMip of at least 8 and resolution 1, gives a
            // 960x540 pyramid of 7 levels with a downsample factor of 2. useSmallTemporaryRT is
            // then true.
            int pyramidWidth = Mathf.Max(width >> startMipIndex, 1);
            int pyramidHeight = Mathf.Max(height >> startMipIndex, 1);
            int pyramidMipCount = pyramidMipMax - startMipIndex;
            int downsampleFactor = 1 << startMipIndex;
            bool useSmallTemporaryRT = startMipIndex > 0;

            RenderTextureFormat pyramidRenderTextureFormat = RenderTextureFormat.ARGBHalf;
            RenderTextureFormat finalExposureRenderTextureFormat = RenderTextureFormat.RGHalf;

            Vector4 sourceTexelSize = TextureHelper.GetTextureTexelSize(width, height);
            Vector4 texelSize = TextureHelper.GetTextureTexelSize(pyramidWidth, pyramidHeight);

            RenderTextureDescriptor temporaryRTDescriptor = new RenderTextureDescriptor(pyramidWidth, pyramidHeight, pyramidRenderTextureFormat, 0, pyramidMipCount)
            {
                dimension = TextureDimension.Tex2DArray,
                volumeDepth = 2,
                enableRandomWrite = true,
                useMipMap = pyramidMipCount > 1,
                autoGenerateMips = false
            };

            // Generate the Luminance Weight Pyramid
            cmd.BeginSample("Compute Luminance Weight");

            // The weight pyramid stays allocated until the fuse pass has read it.
            RenderTextureAllocator.GetTemporaryRT(cmd, Identifier, Uniforms.LuminanceWeightPyramidProperty, temporaryRTDescriptor, false, FilterMode.Trilinear);

            _computeLuminanceWeight.SetComputeTextureParam(cmd, Uniforms.LuminanceWeightPyramidProperty, Uniforms.LuminanceWeightPyramidProperty);

            cmd.SetComputeFloatParam(_computeShader, Uniforms.ShadowExposureProperty, shadowMultiplier);
            cmd.SetComputeFloatParam(_computeShader, Uniforms.HighlightExposureProperty, highlightMultiplier);
            cmd.SetComputeFloatParam(_computeShader, Uniforms.ExposureProperty, exposure);
            cmd.SetComputeFloatParam(_computeShader, Uniforms.ExposureSigmaProperty, exposureSigma);

            _computeLuminanceWeight.SetComputeTextureParam(cmd, Uniforms.SourceTextureProperty, sourceData.RenderTargetID);
            cmd.SetComputeVectorParam(_computeShader, Uniforms.SourceTexelSizeProperty, sourceTexelSize);
            cmd.SetComputeIntParam(_computeShader, Uniforms.DownsampleFactorProperty, downsampleFactor);
            cmd.SetComputeVectorParam(_computeShader, Uniforms.TexelSizeProperty, texelSize);

            // Runs one thread per pyramid texel at mip 0. The kernel reads the full-resolution
            // source and uses the downsample factor to relate the two sizes.
            _computeLuminanceWeight.CeilDispatch(cmd, pyramidWidth, pyramidHeight, 1);

            cmd.EndSample("Compute Luminance Weight");

            // Generate the Gaussian Pyramid
            cmd.BeginSample("Generate Pyramid");

            RenderTextureAllocator.GetTemporaryRT(cmd, Identifier, Uniforms.TemporaryTexProperty, temporaryRTDescriptor, false, FilterMode.Trilinear);

            // Tracks the size of the level being read, starting at mip 0.
            int mipsWidth = pyramidWidth;
            int mipsHeight = pyramidHeight;

            _generatePyramid.SetComputeTextureParam(cmd, Uniforms.LuminanceWeightPyramidTexsProperty, Uniforms.LuminanceWeightPyramidProperty);
            // Each iteration builds level i from level i-1. With a 960x540 base, i = 1 reads
            // 960x540 and writes 480x270. Sizes are clamped to 1 so odd or tiny sizes never reach
            // zero.
            for (int i = 1; i < pyramidMipCount; ++i)
            {

                cmd.SetComputeIntParam(_computeShader, Uniforms.MipIDProperty, i - 1);
                cmd.SetComputeVectorParam(_computeShader, Uniforms.MipTexelSizeProperty, TextureHelper.GetTextureTexelSize(mipsWidth, mipsHeight));

                int srcMipWidth = Mathf.Max(mipsWidth / 2, 1);
                int srcMipHeight = Mathf.Max(mipsHeight / 2, 1);

                cmd.SetComputeVectorParam(_computeShader, Uniforms.TexelSizeProperty, TextureHelper.GetTextureTexelSize(srcMipWidth, srcMipHeight));

                // The kernel writes mip i of the temporary array instead of the pyramid it reads
                // from.
                _generatePyramid.SetComputeTextureParam(cmd, Uniforms.LuminanceWeightPyramidProperty, Uniforms.TemporaryTexProperty, i);

                _generatePyramid.CeilDispatch(cmd, srcMipWidth, srcMipHeight, 1);

                // Both slices of mip i are copied back into the pyramid so the next iteration, and
                // later the fuse pass, read the new level from there.
                cmd.CopyTexture(Uniforms.TemporaryTexProperty, 0, i, Uniforms.LuminanceWeightPyramidProperty, 0, i);
                cmd.CopyTexture(Uniforms.TemporaryTexProperty, 1, i, Uniforms.LuminanceWeightPyramidProperty, 1, i);

                mipsWidth = srcMipWidth;
                mipsHeight = srcMipHeight;
            }

            RenderTextureAllocator.ReleaseTemporaryRT(cmd, Identifier, Uniforms.TemporaryTexProperty);

            cmd.EndSample("Generate Pyramid");

            // The fused result is a single-level two-channel half-float texture at pyramid
            // resolution.
            RenderTextureDescriptor finalExposureRTDescriptor = new RenderTextureDescriptor(pyramidWidth, pyramidHeight, finalExposureRenderTextureFormat, 0, 1)
            {
                dimension = TextureDimension.Tex2D,
                enableRandomWrite = true,
                useMipMap = false,
                autoGenerateMips = false
            };

            // Use guided filtering up sampling
            cmd.SetKeyword(_computeShader, _guidedFilterKeyword, _appliedByCompositer || useSmallTemporaryRT);

            cmd.BeginSample("Fuse Pyramid");

            RenderTextureAllocator.GetTemporaryRT(cmd, Identifier, Uniforms.LuminancePyramidProperty, finalExposureRTDescriptor, false, FilterMode.Trilinear);

            cmd.SetComputeIntParam(_computeShader, Uniforms.MipIDProperty, 0);
            cmd.SetComputeIntParam(_computeShader, Uniforms.MipsCountProperty, pyramidMipCount);
            cmd.SetComputeVectorParam(_computeShader, Uniforms.TexelSizeProperty, texelSize);
            _fusePyramid.SetComputeTextureParam(cmd, Uniforms.LuminanceWeightPyramidTexsProperty, Uniforms.LuminanceWeightPyramidProperty);
            _fusePyramid.SetComputeTextureParam(cmd, Uniforms.LuminancePyramidProperty, Uniforms.LuminancePyramidProperty);

            // The third dispatch dimension covers every pyramid level at once, so the kernel can
            // gather all mips for each texel.
            _fusePyramid.CeilDispatch(cmd, pyramidWidth, pyramidHeight, pyramidMipCount);

            // The weight pyramid is released only after the fuse dispatch has been recorded, since
            // that dispatch reads from it.
            RenderTextureAllocator.ReleaseTemporaryRT(cmd, Identifier, Uniforms.LuminanceWeightPyramidProperty);

            cmd.EndSample("Fuse Pyramid");

            // In the compositor path the fused texture is not released here; it is handed on
            // through outputs[1] to the later compositing stage.
            if (_appliedByCompositer)
            {
                result = new RenderTextureData(Uniforms.LuminancePyramidProperty, finalExposureRTDescriptor);
            }
            else
            {
                cmd.BeginSample("Compute Final Exposure");

                // Allocates the full-resolution output with the source's size and format.
                RenderTextureAllocator.GetTemporaryRT(cmd, Identifier, Uniforms.LocalTonemappingOutputRTProperty, singleChannelDescriptor, false, FilterMode.Trilinear);

                cmd.SetComputeVectorParam(_computeShader, Uniforms.MipTexelSizeProperty, texelSize);

                _computeFinalExposure.SetComputeTextureParam(cmd, Uniforms.LuminancePyramidTexProperty, Uniforms.LuminancePyramidProperty);
                _computeFinalExposure.SetComputeTextureParam(cmd, Uniforms.SourceTextureProperty, sourceData.NameID);
                _computeFinalExposure.SetComputeTextureParam(cmd, Uniforms.OutputTextureProperty, new RenderTargetIdentifier(Uniforms.LocalTonemappingOutputRTProperty));
                cmd.SetComputeVectorParam(_computeShader, Uniforms.TexelSizeProperty, sourceTexelSize);

                // This dispatch covers the full source size, unlike the earlier passes, which ran
                // at pyramid resolution.
                _computeFinalExposure.CeilDispatch(cmd, width, height, 1);

                cmd.EndSample("Compute Final Exposure");

                // The fused texture is needed only by this pass, so it is released as soon as the
                // dispatch has been recorded.
                RenderTextureAllocator.ReleaseTemporaryRT(cmd, Identifier, Uniforms.LuminancePyramidProperty);
            }

            DrasarioSRPProfileMarker.End(ref _marker, cmd);

            // The compositor path passes the source through and adds the exposure map. The other
            // path replaces the source with the tonemapped texture and leaves the second output
            // invalid.
            if (_appliedByCompositer)
            {
                outputs[0] = GraphicsData.Preserve(ref inputs[0]);
                outputs[1] = CreateData(in moduleParams, result, cmdData);
            }
            else
            {
                RenderTextureData output = new RenderTextureData(Uniforms.LocalTonemappingOutputRTProperty, singleChannelDescriptor);
                outputs[0] = CreateData(in moduleParams, output, cmdData);
                outputs[1] = CreateData(in moduleParams, RenderTextureData.Invalid);
            }
            return true;
        }

        /// <summary>
        /// Passes the colour input through and marks the second output invalid, the same shape the
        /// direct path produces, so consumers can test outputs[1] for validity.
        /// </summary>
        protected override bool ByPassInternal(ref ScriptableRenderContext context, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            outputs[0] = GraphicsData.Preserve(ref inputs[0]);
            outputs[1] = CreateData(in moduleParams, RenderTextureData.Invalid);
            return true;
        }

        /// <summary>
        /// Declaration order fixes the indices used in ExecuteInternal: the render texture is
        /// inputs[0] and the command buffer is inputs[1].
        /// </summary>
        protected override void GetInputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        /// <summary>
        /// Both outputs are declared as render textures, even though outputs[1] may be invalid
        /// after a bypass or in the direct path.
        /// </summary>
        protected override void GetOutputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
        }

    }
}
