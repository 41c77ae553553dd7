/*
 * Makes the command buffer from the first input wait on the fence from the second input before the
 * configured stages run. This ties work recorded later in that buffer to the fence's source. It
 * has no outputs and holds no resources. The wait is only recorded, and takes effect when another
 * module executes the buffer.
 */
using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public class GPUFenceWaitModule : IGraphicsModule
    {
        private const string Identifier = "Context/GPUFence Wait";

        public GPUFenceWaitModule()
            : base(2, 0)
        {
        }

        /// <summary>
        /// The stages of this buffer that block until the fence is passed.
        /// </summary>
        [UnityEngine.SerializeField] private SynchronisationStageFlags _synchronisationStageFlags = SynchronisationStageFlags.AllGPUOperations;

        #region IGraphicsModule
        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            return true;
        }
        override public bool IsCreated()
        {
            return true;
        }
        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
        }

        override protected bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            var commandBufferData = IGraphicsModule.GetCommandBuffer(moduleParams, inputs[0]);
            var cmdBuffer = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, commandBufferData);
            // Fails before the fence input is read.
            if (cmdBuffer == null)
            {
                return false;
            }

            GraphicsFence fence = IGraphicsModule.GetData<GraphicsFence>(moduleParams, inputs[1]);
            // Recorded at the current end of the buffer, so only commands added after this point
            // wait.
            cmdBuffer.WaitOnAsyncGraphicsFence(fence, _synchronisationStageFlags);

            return true;
        }
        override protected void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
            // The fence is the second description, matching inputs[1] in ExecuteInternal.
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.Fence, false);
        }
        override protected void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
        }
        #endregion
    }
}
