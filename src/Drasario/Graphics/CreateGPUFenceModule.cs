/*
 * Takes a command buffer from its only input, appends an async-queue synchronisation fence to it,
 * and outputs that fence for a waiting module such as GPUFenceWaitModule. It can also submit the
 * buffer right away. It uses the async queue only when both the setting and the hardware allow,
 * and otherwise the regular context queue. After submitting, it can clear the buffer and restore
 * the async-compute flag so later modules keep recording into the same buffer. It holds no pool
 * resources, so creation and destruction do nothing.
 */
using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public class CreateGPUFenceModule : IGraphicsModule
    {
        private const string Identifier = "Context/Create GPUFence";

        public CreateGPUFenceModule()
            : base(1, 1)
        {
        }

        /// <summary>
        /// When false, the fence is only recorded, and the buffer is left for a later module to
        /// submit.
        /// </summary>
        [UnityEngine.SerializeField] private bool _executeImmediate;
        /// <summary>
        /// Used only on the async submission path.
        /// </summary>
        [UnityEngine.SerializeField] private ComputeQueueType _queueType;
        [UnityEngine.SerializeField] private SynchronisationStageFlags _synchronisationStageFlags = SynchronisationStageFlags.AllGPUOperations;
        [UnityEngine.SerializeField] private bool _clearCmdBuffer = true;
        /// <summary>
        /// Chooses async submission and whether the async-compute flag is set again after clearing.
        /// </summary>
        [UnityEngine.SerializeField] private bool _asyncCmdBuffer = true;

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
            // A missing buffer fails without writing outputs[0].
            if (cmdBuffer == null)
            {
                return false;
            }

            // The fence goes at the end of what has been recorded so far, so anything waiting on
            // it waits for those commands within the given stages.
            var fence = cmdBuffer.CreateGraphicsFence(GraphicsFenceType.AsyncQueueSynchronisation, _synchronisationStageFlags);

            if (_executeImmediate)
            {

                // Needs both this setting and SystemInfo.supportsAsyncCompute; otherwise the
                // buffer goes through ExecuteCommandBuffer.
                if (_asyncCmdBuffer && UnityEngine.SystemInfo.supportsAsyncCompute)
                    context.ExecuteCommandBufferAsync(cmdBuffer, _queueType);
                else
                    context.ExecuteCommandBuffer(cmdBuffer);
                if(_clearCmdBuffer)
                {
                    cmdBuffer.Clear();
                    // Flags are applied to the now empty buffer, so the next recording into it
                    // targets async compute.
                    if (_asyncCmdBuffer)
                    {
                        cmdBuffer.SetExecutionFlags(CommandBufferExecutionFlags.AsyncCompute);
                    }
                }
            }
            // The fence is emitted whether or not the buffer was submitted here.
            outputs[0] = IGraphicsModule.CreateData(moduleParams, fence);
            return true;
        }
        override protected void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }
        override protected void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.Fence;
        }
        #endregion
    }
}
