/*
 * Releases up to eight temporary render textures on a command buffer and produces no outputs. The
 * inputs are eight render texture slots followed by the command buffer at index 8, in the order
 * declared by GetInputTypesInternal. A slot is skipped when its input is invalid, is flagged
 * autoDispose, or carries an invalid RenderTextureData, such as the one a bypassed
 * CreateRenderTextureModule emits. Each remaining texture is released by its name ID.
 */
#nullable enable

using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public class DisposeRenderTextureModule : IGraphicsModule
    {
        /// <summary>
        /// This is both the number of texture slots and the index of the command buffer input, so
        /// changing it moves that index as well.
        /// </summary>
        private const int MultipleRenderTargetMaxCount = 8;

        private static readonly string Identifier = "RenderTexture/Dispose";

        private DisposeRenderTextureModule()
            : base(inputCount: 9/*8 は GBuffer の上限数。command buffer と合わせて9*/, 0)
        {
        }

        public override bool IsCreated()
        {
            return true;
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
        }

        protected override bool ExecuteInternal(
            ref ScriptableRenderContext context,
            ref GraphicsCullingParams cullingParams,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs,
            ref GraphicsData[] outputs)
        {
            var commandBufferData = GetCommandBuffer(in moduleParams, in inputs[MultipleRenderTargetMaxCount]);
            var cmdBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);
            // Without a buffer, no texture is released.
            if (cmdBuffer == null)
            {
                return false;
            }

            for (var i = 0; i < MultipleRenderTargetMaxCount; i++)
            {
                if (inputs[i].valid == false)
                {
                    continue;
                }

                // Inputs flagged autoDispose are left alone and not released here.
                if (inputs[i].autoDispose)
                {
                    continue;
                }

                var inputRenderTexture = GetData<RenderTextureData>(in moduleParams, in inputs[i]);
                if (inputRenderTexture.IsValid == false)
                {
                    continue;
                }

                // NameID is the property ID the texture was allocated under, for example by
                // CreateRenderTextureModule.
                RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, inputRenderTexture.NameID);
            }

            return true;
        }

        protected override void GetInputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            // This order must match ExecuteInternal: textures at indices 0 to 7, then the command
            // buffer.
            for (var i = 0; i < MultipleRenderTargetMaxCount; i++)
            {
                graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
            }

            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
        }
    }
}
