/*
 * Copies a render texture, and optionally the camera's exposure value, into per-camera history
 * storage keyed by integer ids; GetRenderTextureFromHistoryModule later reads the texture back as
 * the history's previous entry. Input 0 is the texture history id, 1 the source texture, 2 an
 * optional output size, 3 an optional exposure history id and 4 an optional command buffer. With a
 * size, a compute kernel writes into a history texture of that size; without one, the source
 * descriptor is reused and the camera does the copy. There are no outputs, and IsCreated needs
 * both kernels found during Create.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;
using Unity.Collections;
using Unity.Burst;

namespace Drasario.Graphics
{
    public class CopyRenderTextureToHistoryModule : IGraphicsModule
    {
        /// <summary>
        /// Key string under which this module type is identified.
        /// </summary>
        public static readonly string Identifier = "History/CopyRenderTextureToHistory";

        /// <summary>
        /// Shader property IDs are resolved once here, so ExecuteInternal binds by integer instead
        /// of looking names up on every call.
        /// </summary>
        static class Uniforms
        {
            public static readonly int OutputTextureProperty = Shader.PropertyToID("_OutputTexture");
            public static readonly int OutputTexelSizeProperty = Shader.PropertyToID("_OutputTexelSize");
            public static readonly int InputTextureProperty = Shader.PropertyToID("_InputTexture");

            public static readonly int InputExposureBufferProperty = Shader.PropertyToID("_InputExposureBuffer");
            public static readonly int OutputExposureBufferProperty = Shader.PropertyToID("_OutputExposureBuffer");
        }

        /// <summary>
        /// These names must match kernels in the assigned compute shader, or TryCreate yields
        /// invalid kernels and IsCreated reports false.
        /// </summary>
        static readonly string _KernelName = "CopyColor";
        static readonly string _KernelCopyExposureName = "CopyExposure";

        [SerializeField]
        ComputeShader _computeShader;
        /// <summary>
        /// When true, the source texture input may be left unlinked: ValidateDatas skips it and
        /// HasInvalidInputs does not force a bypass, so only the exposure copy may run.
        /// </summary>
        [SerializeField]
        bool _isOptional;
        ComputeKernel _kernel;
        ComputeKernel _kernelCopyExposure;
        /// <summary>
        /// Five data inputs and no outputs; the base constructor adds the reserved slot to each,
        /// giving InputCount 6 and OutputCount 1.
        /// </summary>
        CopyRenderTextureToHistoryModule() : base(5, 0) { }

        /// <summary>
        /// Slot order here fixes the inputs[] indices read in ExecuteInternal; only the id is
        /// always required.
        /// </summary>
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.SignedInteger, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, _isOptional);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.Vector2i, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.SignedInteger, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
        }

        public override bool IsCreated()
        {
            // CreateInternal returns true even when a kernel is not found, so this check is what
            // tells the caller creation really worked.
            return ComputeKernel.IsValid(_kernel) && ComputeKernel.IsValid(_kernelCopyExposure);
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // Without a shader, neither kernel can exist, so creation fails outright.
            if (_computeShader == null)
            {
                return false;
            }
            _kernel = ComputeKernel.TryCreate(_computeShader, _KernelName);
            _kernelCopyExposure = ComputeKernel.TryCreate(_computeShader, _KernelCopyExposureName);
            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            ComputeKernel.Dispose(ref _kernel);
            ComputeKernel.Dispose(ref _kernelCopyExposure);
        }

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            int id = GetData<int>(moduleParams, inputs[0]);
            RenderTextureData rt = GetData<RenderTextureData>(moduleParams, inputs[1]);
            // An unlinked command buffer input falls back to the main command buffer in
            // GetCommandBuffer.
            CommandBufferData commandBufferData = GetCommandBuffer(moduleParams, inputs[4]);
            CommandBuffer cmdBuf = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, commandBufferData);
            if (cmdBuf == null)
            {
                return false;
            }
            Vector2Int outputSize = Vector2Int.zero;
            if (inputs[2].valid)
            {
                outputSize = GetData<Vector2Int>(moduleParams, inputs[2]);
                // A zero or negative size skips every copy, exposure included; this return comes
                // before BeginSample, so no profiler sample is left open.
                if (outputSize.x <= 0 || outputSize.y <= 0)
                {
                    return true; //we don't want to fail
                }
            }
            cmdBuf.BeginSample("CopyRenderTextureToHistoryModule");
            if (inputs[1].valid && rt.IsValid)
            {
                RenderTextureDescriptor rtDesc = rt.Descriptor;
                if (inputs[2].valid)
                {
                    // The kernel writes the history texture, so random write is enabled; only the
                    // color format comes from the source, and size comes from input 2, e.g. a
                    // source of any size with input 2 = (960, 540) gets a 960×540 history.
                    RenderTextureDescriptor descriptor = new RenderTextureDescriptor(outputSize.x, outputSize.y)
                    {
                        useMipMap = false,
                        autoGenerateMips = false,
                        mipCount = 1,
                        enableRandomWrite = true,
                        depthBufferBits = 0,
                        colorFormat = rtDesc.colorFormat,
                        volumeDepth = 1,
                        msaaSamples = 1,
                        dimension = TextureDimension.Tex2D,
                        stencilFormat = GraphicsFormat.None,
                        shadowSamplingMode = ShadowSamplingMode.None
                    };

                    // Same id, same entry: the source goes to history.current, which is what the
                    // getter later exposes as previous.
                    var history = moduleParams.srpCamera.UpdateHistoryTexture(id, descriptor);
                    _kernel.SetComputeTextureParam(cmdBuf, Uniforms.InputTextureProperty, rt.RenderTargetID);

                    _kernel.SetComputeTextureParam(cmdBuf, Uniforms.OutputTextureProperty, history.current);
                    cmdBuf.SetComputeVectorParam(_computeShader, Uniforms.OutputTexelSizeProperty, TextureHelper.GetTextureTexelSize(outputSize));
                    _kernel.CeilDispatch(cmdBuf, outputSize);
                }
                else
                {
                    // With no size, the history texture takes the source's own descriptor and the
                    // camera's copy routine fills it instead of the kernel.
                    var history = moduleParams.srpCamera.UpdateHistoryTexture(id, rtDesc);
                    moduleParams.srpCamera.CopyHistoryTexture(cmdBuf, rt.RenderTargetID, history);
                }
            }
            if (inputs[3].valid)
            {
                int id2 = GetData<int>(moduleParams, inputs[3]);
                // The exposure history is one structured element sized to
                // ExposureHandler.Exposure; the extra out result is not needed.
                GraphicsBuffer history = moduleParams.srpCamera.UpdateHistoryBuffer(id2, GraphicsBuffer.Target.Structured, 1, Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<ExposureHandler.Exposure>(), out _);
                
                _kernelCopyExposure.SetComputeBufferParam(cmdBuf, Uniforms.InputExposureBufferProperty, moduleParams.srpCamera.ExposureBuffer);
                _kernelCopyExposure.SetComputeBufferParam(cmdBuf, Uniforms.OutputExposureBufferProperty, history);
                // A single group copies the one exposure element from the camera's live buffer
                // into the history buffer.
                _kernelCopyExposure.Dispatch(cmdBuf, 1, 1, 1);
            }
            cmdBuf.EndSample("CopyRenderTextureToHistoryModule");
            return true;
        }
    }
}
