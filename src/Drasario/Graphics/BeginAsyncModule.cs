using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    /// <summary>
    /// Switches recording to a new command buffer that runs on the async compute queue when the
    /// platform supports it, fenced after the incoming buffer.
    /// </summary>
    public class BeginAsyncModule : IGraphicsModule
    {
        private const string Identifier = "Context/Begin Async";
        public BeginAsyncModule()
            : base(1, 1)
        {
        }
        /// <summary>
        /// Pool registration name for the buffer this module hands out.
        /// </summary>
        [UnityEngine.SerializeField] private string _name = "_AsyncCommandBuffer";
        [UnityEngine.SerializeField] private SynchronisationStageFlags _sourceSynchronizationFlags = SynchronisationStageFlags.AllGPUOperations;
        private CommandBufferData _commandBufferData = CommandBufferData.Invalid;

        #region IGraphicsModule
        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            _commandBufferData = CommandBufferDataPool.RegisterCommandBuffer(ref commandBufferDataPool, _name);
            return true;
        }
        override public bool IsCreated()
        {
            // An index of -1 marks a buffer that was never registered or was unregistered.
            return _commandBufferData.index != -1;
        }
        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            CommandBufferDataPool.UnregisterCommandBuffer(ref commandBufferDataPool, ref _commandBufferData);
        }

        // Bypass the command buffer data pool allocation
        override protected bool ByPassInternal(ref ScriptableRenderContext context, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            outputs[0] = new GraphicsData(GraphicsDataType.CommandBuffer);
            // Outputs an empty command-buffer slot so downstream modules still see the expected
            // data type.
            return base.ByPassInternal(ref context, commandBufferDataPool, ref moduleParams, inputs, ref outputs);
        }

        // Tricky module, we basically provide a cmdbuffer to use from now for command insertion and recording
        // However, since the command buffers are explicitely "async" we need to inject the previous command buffer (with its recording as consuming us to be respecting graph order) as well as the following command buffer (for usage afterwards)
        // This is important since this is what will allow the actual async execution
        override protected bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            var prevCommandBufferData = IGraphicsModule.GetCommandBuffer(moduleParams, inputs[0]);


            // "Unfortunate" requirement
            var prevCommandBuffer = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, prevCommandBufferData);
            // Without an incoming buffer there is nothing to fence on, so the module passes
            // through.
            if (prevCommandBuffer == null)
            {
                return ByPassInternal(ref context, commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }

            if (_commandBufferData.index == -1)
            {
                return ByPassInternal(ref context, commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }

            var newCommandBuffer = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, _commandBufferData);
            if (newCommandBuffer == null)
            {
                return ByPassInternal(ref context, commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }

            // Cleared before reuse so commands from the previous frame are not replayed.
            newCommandBuffer.Clear();
            if (UnityEngine.SystemInfo.supportsAsyncCompute)
            {
                _commandBufferData.executionFlags = CommandBufferExecutionFlags.AsyncCompute;
                newCommandBuffer.SetExecutionFlags(CommandBufferExecutionFlags.AsyncCompute);
            }

            // Create the fence at the end of the previous command buffer
            var fence = prevCommandBuffer.CreateGraphicsFence(GraphicsFenceType.AsyncQueueSynchronisation, _sourceSynchronizationFlags);
            // Execute the previous comand buffer
            if ((prevCommandBufferData.executionFlags & CommandBufferExecutionFlags.AsyncCompute) > 0 && UnityEngine.SystemInfo.supportsAsyncCompute)
                context.ExecuteCommandBufferAsync(prevCommandBuffer, ComputeQueueType.Default);
            else
                context.ExecuteCommandBuffer(prevCommandBuffer);
            // We need to clear the previous command buffer once it has been executed
            prevCommandBuffer.Clear();

            // Clear resets the execution flags, so an async buffer has its AsyncCompute flag set
            // again for reuse.
            if ((prevCommandBufferData.executionFlags & CommandBufferExecutionFlags.AsyncCompute) > 0 && UnityEngine.SystemInfo.supportsAsyncCompute)
            {
                prevCommandBuffer.SetExecutionFlags(CommandBufferExecutionFlags.AsyncCompute);
            }

            // Synchronize the fence on the graphics queue
            newCommandBuffer.WaitOnAsyncGraphicsFence(fence, _sourceSynchronizationFlags);

            outputs[0] = IGraphicsModule.CreateData(moduleParams, _commandBufferData);
            return true;
        }
        override protected void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }
        override protected void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.CommandBuffer;
        }
        #endregion
    }
}
