/*
 * Takes the command buffer arriving on its one input, looks it up in the command buffer pool and
 * submits it to the render context, then can empty it. It owns no pooled buffer, so create,
 * destroy and IsCreated only report success.
 */
using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    /// <summary>
    /// Sink node that submits the input buffer and optionally clears it for reuse.
    /// </summary>
    public class ExecuteCommandBufferModule : IGraphicsModule
    {
        private const string Identifier = "Context/Execute CommandBuffer";
        public ExecuteCommandBufferModule()
            : base(1, 0)
        {
        }
        /// <summary>
        /// Picks the async submit path, and also decides whether the AsyncCompute flag is set again
        /// after a clear.
        /// </summary>
        [UnityEngine.SerializeField] private bool _async;
        [UnityEngine.SerializeField] private ComputeQueueType _queueType;
        /// <summary>
        /// When false, the buffer keeps its recorded commands after being submitted.
        /// </summary>
        [UnityEngine.SerializeField] private bool _clear = true;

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
            // A buffer that cannot be resolved from the pool is not submitted, and the module
            // reports failure.
            if (cmdBuffer == null)
            {
                return false;
            }

            // Falls back to the graphics queue when async compute is unsupported, even with _async
            // set.
            if (_async && UnityEngine.SystemInfo.supportsAsyncCompute)
                context.ExecuteCommandBufferAsync(cmdBuffer, _queueType);
            else
                context.ExecuteCommandBuffer(cmdBuffer);
            if(_clear)
            {
                cmdBuffer.Clear();
                // Clear resets execution flags, so async buffers get AsyncCompute back for their
                // next use.
                if (_async)
                {
                    // Unlike the submit check above, this runs whenever _async is set, even if the
                    // platform lacks async compute.
                    cmdBuffer.SetExecutionFlags(CommandBufferExecutionFlags.AsyncCompute);
                }
            }
            return true;
        }
        override protected void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            // Declares the single input that ExecuteInternal reads as inputs[0].
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }
        override protected void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
        }
        #endregion
    }
}
