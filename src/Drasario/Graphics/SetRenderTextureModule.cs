/*
 * Sets the render target for a pass on the command buffer received as the tenth input, either the
 * camera's own target or a set of up to nine texture attachments. Slot 1 of the attachments is
 * reserved for depth. Every other valid slot becomes a color target, kept in slot order. Before
 * binding, every valid attachment must agree on width, height, MSAA sample count and dynamic-scale
 * flag, and a pass with no attachment fails. Once the targets are set, the viewport is sized from
 * the shared dimensions.
 */
namespace Drasario.Graphics
{
    using Unity.Collections;
    using Drasario.Common;
    using UnityEngine;
    using UnityEngine.Rendering;

    public class SetRenderTextureModule : IGraphicsModule
    {
        private static readonly string Identifier = "RenderTexture/Set";

        private const int MultipleRenderTargetMaxCount = 8;
        private const int DepthIndex = 1;

        /// <summary>
        /// When set, ExecuteInternal binds the camera target and returns without reading any
        /// texture input.
        /// </summary>
        [SerializeField] private bool _bindCameraTarget = false;
        /// <summary>
        /// Reusable color-target array. It is reallocated only when the number of valid color slots
        /// changes between executions.
        /// </summary>
        private RenderTargetIdentifier[] _mrts = null;

        /// <summary>
        /// The inputs are eight color-capable slots plus the depth slot (nine attachments),
        /// followed by one command buffer.
        /// </summary>
        private SetRenderTextureModule() : base(MultipleRenderTargetMaxCount + DepthIndex + 1, 0)
        { }

        public override bool IsCreated()
        {
            return true;
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {}

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            const int attachmentCount = MultipleRenderTargetMaxCount + DepthIndex;

            // Index 9, the slot after all nine attachments.
            var cmdBufferData = GetCommandBuffer(moduleParams, inputs[attachmentCount]);
            var cmdBuffer = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, cmdBufferData);
            if (cmdBuffer == null)
                return false;

            // Render camera target
            if (_bindCameraTarget)
            {
                // BindRenderTextures is tried first; the backbuffer identifier is used only when
                // it returns false.
                if (!moduleParams.srpCamera.BindRenderTextures(cmdBuffer))
                    cmdBuffer.SetRenderTarget(moduleParams.backbufferRenderTargetID);
                var cameraRect = moduleParams.camera.pixelRect;
                cmdBuffer.SetViewport(cameraRect);
                // The camera is configured to render to a subset so enable scissor rect.
                var rect = moduleParams.camera.rect;
                // A normalized rect with any offset, or with any extent below 1, covers only part
                // of the target. For example, a rect of (0, 0, 0.5, 1) enables the scissor to the
                // pixel rect, while (0, 0, 1, 1) disables it.
                if (rect.x > 0 || rect.y > 0 || rect.width < 1 || rect.height < 1)
                    cmdBuffer.EnableScissorRect(cameraRect);
                else
                    cmdBuffer.DisableScissorRect();

                return true;
            }

            int width = 0;
            int height = 0;
            int msaaSamples = 1;
            bool useDynamicScale = false;

            for (int i = 0; i < attachmentCount; ++i)
            {
                // A single mismatching attachment fails the whole pass before any render target is
                // set.
                if (!ValidateInput(moduleParams, inputs[i], i, ref width, ref height, ref msaaSamples, ref useDynamicScale))
                    return false;
            }

            // Still zero after validation means no attachment was valid, or that every valid one
            // reported a zero size.
            if (width == 0 || height == 0)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "No attachment found or width/height set to zero.", null);
                return false;
            }

            RenderTargetIdentifier depthTargetID = new RenderTargetIdentifier(BuiltinRenderTextureType.None);
            bool hasDepthOrStencil = false;
            // An explicit texture in the depth slot wins. Otherwise slot 0 supplies depth only
            // when its descriptor has depth bits, and in that case the same texture is also listed
            // as a color target.
            if (inputs[DepthIndex].valid)
            {
                hasDepthOrStencil = true;
                depthTargetID = RenderTextureAllocator.RenderTargetID(GetData<RenderTextureData>(moduleParams, inputs[DepthIndex]).SafeNameID, -1);
            }
            else if (inputs[0].valid)
            {
                var renderTextureData = GetData<RenderTextureData>(moduleParams, inputs[0]);
                if (renderTextureData.Descriptor.depthBufferBits > 0)
                {
                    hasDepthOrStencil = true;
                    depthTargetID = RenderTextureAllocator.RenderTargetID(renderTextureData.SafeNameID, -1);
                }
            }

            int mrtCount = 0;
            // Counts color targets only, skipping slot 1. For example, valid slots 0, 1 and 3 give
            // mrtCount 2, with _mrts set to slot 0 followed by slot 3.
            for (int i = 0; i < attachmentCount; ++i)
            {
                if (inputs[i].valid && i != DepthIndex)
                {
                    ++mrtCount;
                }
            }

            if (_mrts == null || _mrts.Length != mrtCount)
            {
                _mrts = new RenderTargetIdentifier[mrtCount];
            }

            int index = 0;
            for (int i = 0; i < attachmentCount; ++i)
            {
                if (inputs[i].valid && i != DepthIndex)
                {
                    _mrts[index] = GetData<RenderTextureData>(moduleParams, inputs[i]).RenderTargetID;
                    ++index;
                }
            }

            // NOTE: Unity don't support (mrtCount >= 1 && depthTargetID == BuiltinRenderTextureType.None)
            // Other platform than D3D11 doesn't support depthTargetID with multiple render targets.
            // So, only D3D11 support SET_RENDERTARGET_B rules.
            if (mrtCount == 1)
            {
                if (hasDepthOrStencil)
                    cmdBuffer.SetRenderTarget(_mrts[0], depthTargetID);
                else
                    cmdBuffer.SetRenderTarget(_mrts[0]);
            }
            else if (mrtCount == 0 && hasDepthOrStencil)
            {
                cmdBuffer.SetRenderTarget(depthTargetID);
            }
            else
            {
                // Reached only when there are two or more color targets, because zero color
                // targets with no depth would have failed the size check. If no depth was found,
                // depthTargetID here is still BuiltinRenderTextureType.None.
                cmdBuffer.SetRenderTarget(_mrts, depthTargetID);
            }

            // Uses the width, height and dynamic-scale flag shared by all attachments, as
            // established by ValidateInput.
            DynamicResolutionScaler.ApplyDynamicViewport(width, height, cmdBuffer, useDynamicScale);

            return true;
        }

        /// <summary>
        /// The first valid input fixes the reference values, recognised by width and height both
        /// still being zero. Each later valid input must match all four values exactly. An invalid
        /// input always passes.
        /// </summary>
        private bool ValidateInput(in GraphicsModuleParams moduleParams, in GraphicsData input, int attachmentIndex, ref int width, ref int height, ref int msaaSamples, ref bool useDynamicScale)
        {
            if (input.valid)
            {
                RenderTextureData data = GetData<RenderTextureData>(moduleParams, input);
                if (width == 0 && height == 0)
                {
                    width = data.Descriptor.width;
                    height = data.Descriptor.height;
                    useDynamicScale = data.Descriptor.useDynamicScale;
                    msaaSamples = data.Descriptor.msaaSamples;
                }
                else if (data.Descriptor.width != width || data.Descriptor.height != height || data.Descriptor.useDynamicScale != useDynamicScale || data.Descriptor.msaaSamples != msaaSamples)
                {
                    IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "Attachment " + attachmentIndex + " has incorrect render texture. All render targets of a render pass should have same dimensions.", null);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Nine render-texture descriptions (slot 1 being depth) followed by the command buffer.
        /// This order must match the indices used in ExecuteInternal.
        /// </summary>
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        { }
    }
}
