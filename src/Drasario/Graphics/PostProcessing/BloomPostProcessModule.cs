/*
 * Builds a bloom texture from a render texture by recording command-buffer work: a prefilter pass
 * draws the input at half resolution, a chain of downsample passes builds a mip pyramid, and
 * upsample passes walk back up it, each combining a pyramid level with the result below it.
 * CreateInternal allocates the material, target IDs and size table, and subscribes to quality
 * changes; ExecuteInternal reads the cached quality and volume settings each frame and either
 * bypasses or records the passes. With _appliedByCompositer set, the quarter-resolution bloom goes
 * out as the second output; otherwise a lazily created compute kernel blends it into a full-size
 * copy of the input.
 */
using Drasario.Graphics.Quality;
using System;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.PostProcessing
{
    public class BloomPostProcessModule : IGraphicsModule
    {
        private BloomPostProcessModule() : base(2, 2) { }

        public static readonly string Identifier = "PostProcess/Bloom";
        /// <summary>
        /// Upper bound on pyramid levels; it sizes the per-level ID arrays and the size table, and
        /// caps the computed iteration count in ExecuteInternal.
        /// </summary>
        private static readonly int MaxIterations = 12;

        private static class Uniforms
        {
            public static readonly int BloomTexHalfProperty = Shader.PropertyToID("_BloomTexHalf");
            public static readonly int Threshold = Shader.PropertyToID("_Threshold");
            public static readonly int Curve = Shader.PropertyToID("_Curve");
            public static readonly int Intensity = Shader.PropertyToID("_Intensity");
            public static readonly int DirtMaskTex = Shader.PropertyToID("_DirtMaskTex");
            public static readonly int DirtIntensity = Shader.PropertyToID("_DirtIntensity");
            public static readonly int BaseTex = Shader.PropertyToID("_BaseTex");
            public static readonly int SourceTex = Shader.PropertyToID("_SourceTex");

            /// <summary>
            /// The properties from here on belong to the compute apply path in ExecuteInternal, not
            /// to the material passes.
            /// </summary>
            public static readonly int SourceTextureProperty = Shader.PropertyToID("_SourceTexture");
            public static readonly int OutputTextureProperty = Shader.PropertyToID("_OutputTexture");
            public static readonly int TexelSizeProperty = Shader.PropertyToID("_TexelSize");
            public static readonly int BloomOutputRTProperty = Shader.PropertyToID("_BloomOutputTexture");
        }

        private static class Keywords
        {
            public static readonly GlobalKeyword LensDirt = GlobalKeyword.Create("DRASARIO_BLOOM_LENS_DIRT_ENABLED");
            public static readonly GlobalKeyword QualityHigh = GlobalKeyword.Create("BLOOM_HIGH_QUALITY");
            public static readonly GlobalKeyword QualityLow = GlobalKeyword.Create("BLOOM_LOW_QUALITY");
        }

        private static class Passes
        {
            /// <summary>
            /// Pass indexes into _shader; DrawMesh selects a pass by index, so these must follow
            /// the pass order in the shader.
            /// </summary>
            public static readonly int Prefilter = 0;
            public static readonly int DownSample = 1;
            public static readonly int UpSample = 2;
        }

        [SerializeField] private Shader _shader;
        [SerializeField] private ComputeShader _computeShader;
        /// <summary>
        /// When true, bloom is handed on as a separate output; when false, it is composited here
        /// with the compute kernel.
        /// </summary>
        [SerializeField] private bool _appliedByCompositer = true;

        private Material _material;
        /// <summary>
        /// Per-frame size table: entry 0 is the half-resolution prefilter size and entry i+1 is the
        /// size of downsample level i, so it holds one more entry than the ID arrays.
        /// </summary>
        private Vector2Int[] _textureSizes;
        private int[] _downsampleRenderTargetIDs;
        private int[] _upsampleRenderTargetIDs;
        private Mesh _blitMesh;
        private BloomQuality _quality;

        private static readonly string _KernelName = "Bloom";
        /// <summary>
        /// _kernel and _bloom are built on first use by LazyInit, not in CreateInternal, which is
        /// why IsCreated does not check them.
        /// </summary>
        private ComputeKernel _kernel;
        private Bloom _bloom;

        private DrasarioSRPProfileMarker _marker;

        public override bool IsCreated()
        {
            if (_material == null ||
                _textureSizes == null ||
                _downsampleRenderTargetIDs == null ||
                _upsampleRenderTargetIDs == null ||
                _blitMesh == null ||
                !DrasarioSRPProfileMarker.IsValid(_marker))
                return false;

            return true;
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // Both shaders are required, even though the compute shader is only dispatched when
            // _appliedByCompositer is false.
            if (_shader == null || _computeShader == null) return false;

            _material = new Material(_shader);

            _textureSizes = new Vector2Int[MaxIterations + 1];
            _downsampleRenderTargetIDs = new int[MaxIterations];
            _upsampleRenderTargetIDs = new int[MaxIterations];
            // Temporary target IDs are resolved once here, so ExecuteInternal only indexes arrays.
            for (var i = 0; i < MaxIterations; ++i)
            {
                _downsampleRenderTargetIDs[i] = Shader.PropertyToID("Bloom_Down_" + i);
                _upsampleRenderTargetIDs[i] = Shader.PropertyToID("Bloom_Up_" + i);
            }

            _blitMesh = GraphicsHelper.GetBlitMesh();

            DrasarioSRPProfileMarker.Create(ref _marker, BloomPostProcessDebugger.MarkerName);

            // Calling the handler right after subscribing fills _quality before the first
            // ExecuteInternal; DestroyInternal removes the subscription again.
            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
            OnQualityChanged();

            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
            // A null _quality makes ExecuteInternal take the bypass path.
            _quality = null;
            DrasarioSRPProfileMarker.Destroy(ref _marker);

            GraphicsHelper.DisposeMaterial(ref _material);
            ComputeKernel.Dispose(ref _kernel);
            Bloom.Dispose(ref _bloom);
        }

        private void OnQualityChanged() => _quality = GraphicsQuality.GetQuality<BloomQuality>();

        private bool LazyInit()
        {
            // The kernel is validated on every call, and the Bloom parameter object is rebuilt
            // from it whenever it is not valid.
            if (!ComputeKernel.Validate(ref _kernel, _computeShader, _KernelName)) return false;
            if (!Bloom.IsValid(in _bloom)) _bloom = Bloom.Create(in _kernel);
            return true;
        }

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            var data = GetData<RenderTextureData>(in moduleParams, in inputs[0]);
            // Bypass when quality is missing or disabled, the camera disallows post-processing, or
            // no bloom settings resolve; the outputs then carry the input through along with an
            // invalid bloom texture.
            if (_quality == null || !_quality.Enabled || !moduleParams.srpCamera.IsPostProcessingAllowed() || !PostProcessVolumesManager.TryGetSettings<BloomSettings, BloomSettings.Parameters>(in BloomSettings.Type, moduleParams.srpCamera, (BloomSettings)_quality.DefaultSettings, out var bloomSettings, out var parameters))
            {
                return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }

            // Coming after the bypass check, a missing compute kernel only fails frames where
            // bloom actually runs.
            if (!LazyInit()) return false;

            // Invalid or dynamically scaled input fails the module instead of bypassing it.
            if (!data.IsValid || data.Descriptor.useDynamicScale || _material == null) return false;

            CommandBufferData commandBufferData = GetCommandBuffer(in moduleParams, inputs[1]);
            CommandBuffer commandBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);
            if (commandBuffer == null) return false;

            GraphicsModuleDebugger<BloomPostProcessDebugger>.IsEnabled();
            DrasarioSRPProfileMarker.Begin(ref _marker, commandBuffer);

            // Bloom starts at half the input size, and integer division truncates: 1921 wide gives
            // 960.
            var width = data.Descriptor.width / 2;
            var height = data.Descriptor.height / 2;
            var format = data.Descriptor.colorFormat;

            // Pyramid depth is log2 of the half height plus the radius, minus 8, clamped to
            // 2..MaxIterations. Example: a 1080-tall input gives height 540 and a log2 of about
            // 9.08; with radius 7 the sum is 8.08, which truncates to 8 levels.
            var iterationCount = Mathf.Clamp((int)(Mathf.Log(height, 2) + parameters.radius - 8), 2, MaxIterations);

            // Fills iterationCount+1 sizes, halving each time and never going below 1. For
            // 1920x1080 the sizes are 960x540, 480x270, 240x135, 120x67 and so on, with odd sizes
            // rounding down.
            for (var i = 0; i < (iterationCount + 1); i++)
            {
                if (i == 0)
                {
                    _textureSizes[i] = new Vector2Int(width, height);
                }
                else
                {
                    _textureSizes[i] = new Vector2Int(_textureSizes[i - 1].x / 2, _textureSizes[i - 1].y / 2);
                }

                _textureSizes[i].x = Math.Max(_textureSizes[i].x, 1);
                _textureSizes[i].y = Math.Max(_textureSizes[i].y, 1);
            }

            var lastShaderID = -1;

            // The threshold, curve, intensity and dirt uniforms are global, and they are set
            // before any draw is recorded.
            UpdateGlobalProperties(bloomSettings, parameters, commandBuffer);

            moduleParams.SetKeyword(Keywords.QualityHigh, _quality.HighQuality, commandBuffer);
            moduleParams.SetKeyword(Keywords.QualityLow, !_quality.HighQuality, commandBuffer);
            // Lens dirt is enabled only when the dirt intensity is positive and a dirt mask is
            // present.
            moduleParams.SetKeyword(Keywords.LensDirt, parameters.dirtIntensity > 0f && bloomSettings.DirtMask != null, commandBuffer);

            // Under XR the targets copy the eye texture's dimension, slice count and VR usage;
            // otherwise they are plain 2D. Width and height are overwritten per level below.
            var renderTextureDescriptor = new RenderTextureDescriptor(width, height, format)
            {
                dimension = moduleParams.xrPass.enabled ? moduleParams.xrPass.renderTargetDesc.dimension : TextureDimension.Tex2D,
                volumeDepth = moduleParams.xrPass.enabled ? moduleParams.xrPass.renderTargetDesc.volumeDepth : 1,
                vrUsage = moduleParams.xrPass.enabled ? moduleParams.xrPass.renderTargetDesc.vrUsage : VRTextureUsage.None,
            };

            RenderTextureAllocator.GetTemporaryRT(commandBuffer, Identifier, Uniforms.BloomTexHalfProperty, renderTextureDescriptor);
            RenderTargetIdentifier dest = new RenderTargetIdentifier(Uniforms.BloomTexHalfProperty, 0, CubemapFace.Unknown, -1);

            commandBuffer.BeginSample("Prefilter");

            // The prefilter draws the full input into the half-resolution target with pass 0.
            commandBuffer.SetGlobalTexture(Uniforms.BaseTex, data.RenderTargetID);
            commandBuffer.SetRenderTarget(dest);
            commandBuffer.DrawMesh(_blitMesh, Matrix4x4.identity, _material, 0, Passes.Prefilter);

            commandBuffer.EndSample("Prefilter");
            commandBuffer.BeginSample("Mip pyramid");

            // Each step reads the previous level through _BaseTex and writes downsample level i at
            // size _textureSizes[i+1]. Afterwards dest points at the smallest level,
            // iterationCount-1.
            for (int i = 0; i < iterationCount; ++i)
            {
                var downSampleID = _downsampleRenderTargetIDs[i];
                var downSampleSize = _textureSizes[i + 1];

                renderTextureDescriptor.width = downSampleSize.x;
                renderTextureDescriptor.height = downSampleSize.y;

                RenderTextureAllocator.GetTemporaryRT(commandBuffer, Identifier, downSampleID, renderTextureDescriptor);

                RenderTargetIdentifier mid = new RenderTargetIdentifier(downSampleID, 0, CubemapFace.Unknown, -1);

                commandBuffer.SetRenderTarget(mid);
                commandBuffer.SetGlobalTexture(Uniforms.BaseTex, dest);
                commandBuffer.DrawMesh(_blitMesh, Matrix4x4.identity, _material, 0, Passes.DownSample);
                dest = mid;
            }

            commandBuffer.EndSample("Mip pyramid");
            commandBuffer.BeginSample("Upsample and combine");

            // Walks back up from level iterationCount-2 to level 0. _BaseTex is downsample level
            // i, and _SourceTex is the smaller result so far: first the smallest downsample, then
            // the previous upsample. The result is written into upsample level i at the same size
            // as downsample i. Because iterationCount is at least 2, this runs at least once, and
            // lastShaderID ends as upsample level 0 at _textureSizes[1], a quarter of the input
            // size.
            for (int i = iterationCount - 2; i >= 0; --i)
            {
                var lowMip = _downsampleRenderTargetIDs[i];

                RenderTargetIdentifier previousDest = new RenderTargetIdentifier(lowMip, 0, CubemapFace.Unknown, -1);
                commandBuffer.SetGlobalTexture(Uniforms.BaseTex, previousDest);

                var upsampleSize = _textureSizes[i + 1];
                var upsampleID = _upsampleRenderTargetIDs[i];

                var upSampleDest = new RenderTargetIdentifier(upsampleID, 0, CubemapFace.Unknown, -1);

                renderTextureDescriptor.width = upsampleSize.x;
                renderTextureDescriptor.height = upsampleSize.y;

                RenderTextureAllocator.GetTemporaryRT(commandBuffer, Identifier, upsampleID, renderTextureDescriptor);

                commandBuffer.SetGlobalTexture(Uniforms.SourceTex, dest);
                commandBuffer.SetRenderTarget(upSampleDest);
                commandBuffer.DrawMesh(_blitMesh, Matrix4x4.identity, _material, 0, Passes.UpSample);

                dest = upSampleDest;
                lastShaderID = upsampleID;
            }

            commandBuffer.EndSample("Upsample and combine");

            // Releases are recorded after all draws, so every pyramid target stays allocated until
            // the passes that read it have run.
            for (int i = 0; i < iterationCount; ++i)
            {
                RenderTextureAllocator.ReleaseTemporaryRT(commandBuffer, Identifier, _downsampleRenderTargetIDs[i]);
            }

            // The loop stops at 1 because upsample level 0 holds the result and is not released
            // here. With iterationCount 2 the loop does nothing.
            for (int i = iterationCount - 2; i >= 1; --i)
            {
                RenderTextureAllocator.ReleaseTemporaryRT(commandBuffer, Identifier, _upsampleRenderTargetIDs[i]);
            }

            RenderTextureAllocator.ReleaseTemporaryRT(commandBuffer, Identifier, Uniforms.BloomTexHalfProperty);

            // The descriptor still holds the width and height set for upsample level 0 in the last
            // loop step, so it describes the bloom texture's real size.
            var bloomData = new RenderTextureData(lastShaderID, renderTextureDescriptor, false);

            // Compositor path: the input passes through unchanged, and the bloom target, still
            // allocated, goes out as the second output.
            if (_appliedByCompositer)
            {
                outputs[0] = GraphicsData.Preserve(ref inputs[0]);
                outputs[1] = CreateData(in moduleParams, bloomData, commandBufferData);
            }
            else
            {
                // The composite target copies the full input descriptor with random write enabled,
                // so the compute kernel can write to it.
                var compsiteDescriptor = data.Descriptor;
                compsiteDescriptor.enableRandomWrite = true;

                commandBuffer.BeginSample("Apply");

                RenderTextureAllocator.GetTemporaryRT(commandBuffer, Identifier, Uniforms.BloomOutputRTProperty, compsiteDescriptor);

                Bloom.SetComputeParameters(in _bloom, in bloomData, commandBuffer);

                _kernel.SetComputeTextureParam(commandBuffer, Uniforms.SourceTextureProperty, data.RenderTargetID);
                _kernel.SetComputeTextureParam(commandBuffer, Uniforms.OutputTextureProperty, new RenderTargetIdentifier(Uniforms.BloomOutputRTProperty, 0, CubemapFace.Unknown, -1));
                commandBuffer.SetComputeVectorParam(_computeShader, Uniforms.TexelSizeProperty, TextureHelper.GetTextureTexelSize(data));
                // The dispatch covers the full input width and height; the kernel reads the source
                // and the bloom data set above and writes _BloomOutputTexture.
                _kernel.CeilDispatch(commandBuffer, data.Descriptor.width, data.Descriptor.height);

                // The bloom target is freed once the dispatch that reads it is recorded; in this
                // path only the composite target leaves the module.
                RenderTextureAllocator.ReleaseTemporaryRT(commandBuffer, Identifier, lastShaderID);

                commandBuffer.EndSample("Apply");

                var compositeBuffer = new RenderTextureData(Uniforms.BloomOutputRTProperty, compsiteDescriptor, false);

                outputs[0] = CreateData(in moduleParams, compositeBuffer, commandBufferData);
                outputs[1] = CreateData(in moduleParams, RenderTextureData.Invalid);

                // The keywords are cleared here because bloom has already been applied; in the
                // compositor path they stay set.
                moduleParams.SetKeyword(Keywords.QualityHigh, false, commandBuffer);
                moduleParams.SetKeyword(Keywords.QualityLow, false, commandBuffer);
                moduleParams.SetKeyword(Keywords.LensDirt, false, commandBuffer);
            }

            DrasarioSRPProfileMarker.End(ref _marker, commandBuffer);

            return true;
        }

        /// <summary>
        /// Both output slots are filled: the input passes through and the bloom slot gets an
        /// invalid texture.
        /// </summary>
        protected override bool ByPassInternal(ref ScriptableRenderContext context, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            outputs[0] = GraphicsData.Preserve(ref inputs[0]);
            outputs[1] = CreateData(in moduleParams, RenderTextureData.Invalid);

            return true;
        }

        private void UpdateGlobalProperties(BloomSettings settings, BloomSettings.Parameters parameters, CommandBuffer commandBuffer)
        {
            // The 1e-5 offset keeps knee above zero, so 0.25/knee stays finite when threshold or
            // softKnee is 0. Example: threshold 1 and softKnee 0.5 give knee 0.50001 and curve
            // (0.49999, 1.00002, about 0.49999).
            float knee = parameters.threshold * parameters.softKnee + 1e-5f;
            var curve = new Vector3(parameters.threshold - knee, knee * 2, 0.25f / knee);

            commandBuffer.SetGlobalFloat(Uniforms.Threshold, parameters.threshold);
            commandBuffer.SetGlobalVector(Uniforms.Curve, curve);
            commandBuffer.SetGlobalFloat(Uniforms.Intensity, parameters.intensity);
            commandBuffer.SetGlobalTexture(Uniforms.DirtMaskTex, settings.DirtMask);
            // Dirt intensity is uploaded scaled by 100, so 0.05 becomes 5.
            commandBuffer.SetGlobalFloat(Uniforms.DirtIntensity, parameters.dirtIntensity * 100);
        }

        #region IGraphicsModule Interface

        /// <summary>
        /// Slot 0 is the colour texture and slot 1 the command buffer, matching how ExecuteInternal
        /// reads inputs[0] and inputs[1].
        /// </summary>
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        /// <summary>
        /// Output 0 is the colour result; output 1 is the bloom texture, or an invalid texture when
        /// bloom is composited here or bypassed.
        /// </summary>
        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
        }

        #endregion
    }
}
