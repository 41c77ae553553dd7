/*
 * Closes an async section. It takes the command buffer from its input and can append an end fence.
 * It then submits the buffer, on the chosen queue when async compute is supported and otherwise on
 * the regular queue, and clears it. The fence is the only output, so later work can wait for the
 * section through GPUFenceWaitModule. If the buffer cannot be found, it bypasses and emits an
 * empty fence-typed output. Unlike BeginAsyncModule, it ignores the handle's own flags, so
 * hardware support alone picks the queue.
 */
using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public class EndAsyncModule : IGraphicsModule
    {
        private const string Identifier = "Context/End Async";
        public EndAsyncModule()
            : base(1, 1)
        {
        }
        /// <summary>
        /// Used only when the hardware supports async compute.
        /// </summary>
        [UnityEngine.SerializeField] private ComputeQueueType _queueType;
        [UnityEngine.SerializeField] private SynchronisationStageFlags _synchronizationFlags = SynchronisationStageFlags.AllGPUOperations;
        /// <summary>
        /// When false, the buffer still executes but the output is empty fence data.
        /// </summary>
        [UnityEngine.SerializeField] private bool _addEndFence = true;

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

        override protected bool ByPassInternal(ref ScriptableRenderContext context, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Writes a fence-typed placeholder before the base bypass runs.
            outputs[0] = new GraphicsData(GraphicsDataType.Fence);
            return base.ByPassInternal(ref context, commandBufferDataPool, ref moduleParams, inputs, ref outputs);
        }

        override protected bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            var commandBufferData = IGraphicsModule.GetCommandBuffer(moduleParams, inputs[0]);
            var cmdBuffer = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, commandBufferData);
            if (cmdBuffer == null)
            {
                return ByPassInternal(ref context, commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }

            // The default value is never emitted, because the output only uses the fence when
            // _addEndFence is true.
            var fence = new GraphicsFence();
            if (_addEndFence)
            {
                // Created before submission so that it covers everything recorded in the buffer.
                fence = cmdBuffer.CreateGraphicsFence(GraphicsFenceType.AsyncQueueSynchronisation, _synchronizationFlags);
            }

            if (UnityEngine.SystemInfo.supportsAsyncCompute)
                context.ExecuteCommandBufferAsync(cmdBuffer, _queueType);
            else
                context.ExecuteCommandBuffer(cmdBuffer);
            // Clearing after submission leaves the pooled buffer empty for reuse; its execution
            // flags are not set again here.
            cmdBuffer.Clear();

            if (_addEndFence)
                outputs[0] = IGraphicsModule.CreateData(moduleParams, fence);
            else
                outputs[0] = new GraphicsData(GraphicsDataType.Fence);
            return true;
        }
        override protected void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, false);
        }
        override protected void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.Fence;
        }
        #endregion
    }
}
