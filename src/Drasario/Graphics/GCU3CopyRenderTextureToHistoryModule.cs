/*
 * Copies a camera's color render texture into a per-camera history slot so that later frames can
 * read it, and can also copy the camera's exposure value into a history buffer. Creation looks up
 * two compute kernels and subscribes to quality changes. The quality handler caches the SSGI
 * settings and two reflection quality settings. Each execution skips all work when all three
 * cached settings are present and disabled. Otherwise it either resamples the source into a
 * history texture of the requested resolution with a compute kernel, or copies it at its own size.
 * The exposure copy is then recorded when its key input is present.
 */
using Drasario.Common;
using Drasario.Common.Quality;
using Drasario.Graphics.Quality;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    [UseVisualElements]
    public class GCU3CopyRenderTextureToHistoryModule : IGraphicsModule
    {
        static readonly string _KernelName = "CopyColor";
        static readonly string _KernelCopyExposureName = "CopyExposure";
        public static readonly string Identifier = "GCU3/History/CopyRenderTextureToHistory";

        /// <summary>
        /// Shader property IDs are computed once here so that each dispatch binds by integer ID
        /// instead of hashing the name every frame.
        /// </summary>
        static class Uniforms
        {
            public static readonly int OutputTextureProperty = Shader.PropertyToID("_OutputTexture");
            public static readonly int OutputTexelSizeProperty = Shader.PropertyToID("_OutputTexelSize");
            public static readonly int InputTextureProperty = Shader.PropertyToID("_InputTexture");
            public static readonly int InputExposureBufferProperty = Shader.PropertyToID("_InputExposureBuffer");
            public static readonly int OutputExposureBufferProperty = Shader.PropertyToID("_OutputExposureBuffer");
        }

        [SerializeField]
        ComputeShader _computeShader;
        [SerializeField]
        UserQualityTags _cheapReflectionsTransparentQualityTag;

        /// <summary>
        /// Compute kernel that copies, and can resample, the color texture into the history
        /// texture; only used when a resolution input is supplied.
        /// </summary>
        ComputeKernel _kernel;
        /// <summary>
        /// Kernel dispatched as a single group to copy the camera's exposure buffer into the
        /// history buffer.
        /// </summary>
        ComputeKernel _kernelCopyExposure;

        /// <summary>
        /// Cached quality settings refreshed by OnQualityChanged; ExecuteInternal reads them to
        /// decide whether any consumer of the history still needs it.
        /// </summary>
        SSGIQuality _ssgiQuality;
        Reflections.CheapReflectionsQuality _cheapReflectionsQuality;
        Reflections.CheapReflectionsQuality _cheapReflectionsTransparentQuality;

        /// <summary>
        /// Declares five inputs and no outputs; the input count must match the five descriptions
        /// added in GetInputTypesInternal.
        /// </summary>
        GCU3CopyRenderTextureToHistoryModule()
            : base(
                inputCount: 5,
                outputCount: 0) { }

        /// <summary>
        /// The order of these entries fixes the indices that ExecuteInternal reads: 0 slot index, 1
        /// source texture, 2 resolution, 3 exposure history key, 4 command buffer.
        /// </summary>
        protected override void GetInputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            // slot index
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.SignedInteger, false);
            // render texture
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            // resolution
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.Vector2i, true);
            // floating point control 
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.SignedInteger, true);
            // command buffer
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataType> graphicsDataTypes, ref int count) { }

        /// <summary>
        /// Reports the module as usable only when both kernels were found in the shader.
        /// CreateInternal succeeds even if a kernel lookup fails, so this check is where a missing
        /// kernel shows up.
        /// </summary>
        public override bool IsCreated()
        {
            return ComputeKernel.IsValid(_kernel) && ComputeKernel.IsValid(_kernelCopyExposure);
        }

        /// <summary>
        /// Returns false only when no compute shader is assigned. The quality handler is subscribed
        /// and then run once immediately, so the cached settings are filled before the first
        /// ExecuteInternal.
        /// </summary>
        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            if (_computeShader == null)
                return false;

            _kernel = ComputeKernel.TryCreate(_computeShader, _KernelName);
            _kernelCopyExposure = ComputeKernel.TryCreate(_computeShader, _KernelCopyExposureName);

            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
            OnQualityChanged();

            return true;
        }

        /// <summary>
        /// Unsubscribes before releasing anything, so a later quality change cannot refill the
        /// cached settings of a destroyed module.
        /// </summary>
        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;

            _ssgiQuality = null;
            _cheapReflectionsQuality = null;
            _cheapReflectionsTransparentQuality = null;

            ComputeKernel.Dispose(ref _kernel);
            ComputeKernel.Dispose(ref _kernelCopyExposure);
        }

        void OnQualityChanged()
        {
            // The null tag selects the default settings for SSGI and for reflections. The
            // serialized tag selects a separate reflections setting used for transparents.
            _ssgiQuality = GraphicsQuality.GetQuality<SSGIQuality>(null, true);
            _cheapReflectionsQuality = GraphicsQuality.GetQuality<Reflections.CheapReflectionsQuality>(null, true);
            _cheapReflectionsTransparentQuality = GraphicsQuality.GetQuality<Reflections.CheapReflectionsQuality>(_cheapReflectionsTransparentQualityTag, true);
        }

        protected override bool ExecuteInternal(
            ref ScriptableRenderContext context,
            ref GraphicsCullingParams cullingParams,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs,
            ref GraphicsData[] outputs)
        {
            // Work is skipped only when all three settings are non-null and all three are
            // disabled. If any setting is null, the copy still runs. Returning true reports
            // success with nothing recorded.
            if (_ssgiQuality != null && !_ssgiQuality.Enabled &&
                _cheapReflectionsQuality != null && !_cheapReflectionsQuality.RayMarcherQuality.enabled &&
                _cheapReflectionsTransparentQuality != null && !_cheapReflectionsTransparentQuality.RayMarcherQuality.enabled)
                return true;

            int slotIndex = GetData<int>(moduleParams, inputs[0]);

            RenderTextureData renderTextureData = GetData<RenderTextureData>(moduleParams, inputs[1]);

            var cbufferData = GetCommandBuffer(moduleParams, inputs[4]);
            var cbuffer = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, cbufferData);
            if (cbuffer == null)
                return false;

            // Resolution stays zero when input 2 is absent; in that case it is never read, because
            // the copy path then uses the source descriptor.
            var resolution = Vector2Int.zero;
            if (inputs[2].valid)
            {
                resolution = GetData<Vector2Int>(moduleParams, inputs[2]);
                // A non-positive requested size returns before BeginSample, so no profiler sample
                // is left open.
                if (resolution.x <= 0 || resolution.y <= 0)
                    return true;
            }

            cbuffer.BeginSample("GCU3CopyRenderTextureToHistoryModule");

            RenderTextureDescriptor srcDescriptor = renderTextureData.Descriptor;

            if (inputs[2].valid)
            {
                // The history texture takes the source's color format but is single-mip, has no
                // depth and allows random write, because the compute kernel writes it as a UAV at
                // the requested size.
                RenderTextureDescriptor descriptor = new RenderTextureDescriptor(resolution.x, resolution.y)
                {
                    useMipMap = false,
                    autoGenerateMips = false,
                    mipCount = 1,
                    enableRandomWrite = true,
                    depthBufferBits = 0,
                    colorFormat = srcDescriptor.colorFormat,
                    volumeDepth = 1,
                    msaaSamples = 1,
                    dimension = TextureDimension.Tex2D,
                    stencilFormat = GraphicsFormat.None,
                    shadowSamplingMode = ShadowSamplingMode.None
                };
                HistoryRenderTexture historyFrame = moduleParams.srpCamera.UpdateHistoryTexture(slotIndex, descriptor);

                _kernel.SetComputeTextureParam(cbuffer, Uniforms.InputTextureProperty, renderTextureData.RenderTargetID);
                _kernel.SetComputeTextureParam(cbuffer, Uniforms.OutputTextureProperty, historyFrame.current);
                // Texel size is derived from the output resolution, not the source, so the kernel
                // can map each output pixel back onto the input.
                cbuffer.SetComputeVectorParam(_computeShader, Uniforms.OutputTexelSizeProperty, TextureHelper.GetTextureTexelSize(resolution));
                // Dispatches enough groups to cover the full resolution, rounding up so that edge
                // pixels of sizes that are not multiples of the group size are still written.
                _kernel.CeilDispatch(cbuffer, resolution);
            }
            else
            {
                // With no resolution input, the history slot is sized from the source descriptor
                // and filled by the camera's own copy routine instead of the kernel.
                HistoryRenderTexture historyFrame = moduleParams.srpCamera.UpdateHistoryTexture(slotIndex, srcDescriptor);
                moduleParams.srpCamera.CopyHistoryTexture(cbuffer, renderTextureData.RenderTargetID, historyFrame);
            }

            if (inputs[3].valid)
            {
                int floatingPointControl = GetData<int>(moduleParams, inputs[3]);
                // The exposure history key selects a structured buffer holding exactly one element
                // the size of ExposureHandler.Exposure. A single 1x1x1 dispatch then copies the
                // camera's current exposure into it.
                var historyBuffer = moduleParams.srpCamera.UpdateHistoryBuffer(floatingPointControl, GraphicsBuffer.Target.Structured, 1, UnsafeUtility.SizeOf<ExposureHandler.Exposure>(), out int currentIndex);
                _kernelCopyExposure.SetComputeBufferParam(cbuffer, Uniforms.InputExposureBufferProperty, moduleParams.srpCamera.ExposureBuffer);
                _kernelCopyExposure.SetComputeBufferParam(cbuffer, Uniforms.OutputExposureBufferProperty, historyBuffer);
                _kernelCopyExposure.Dispatch(cbuffer, 1, 1, 1);
            }

            cbuffer.EndSample("GCU3CopyRenderTextureToHistoryModule");

            return true;
        }
    }
}
