/*
 * Registers one named command buffer in the shared pool on creation. On each execution it clears
 * that buffer, applies the serialized execution flags to both the buffer and the stored handle
 * data, and emits the handle as its only command-buffer output. CreateInternal must run before
 * execution. Until then, or after DestroyInternal, the handle index is -1 and execution fails with
 * an empty output. BeginAsyncModule reads the executionFlags of the handle data it receives, which
 * is why the flags are kept on the handle as well as on the buffer.
 */
using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public class CreateCommandBufferModule : IGraphicsModule
    {
        private const string Identifier = "Context/Create CommandBuffer";
        public CreateCommandBufferModule()
            : base(0, 1)
        {
        }
        /// <summary>
        /// Copied onto the handle data and the buffer on every execution, so a changed value takes
        /// effect on the next run.
        /// </summary>
        [UnityEngine.SerializeField] private CommandBufferExecutionFlags _executionFlags;
        /// <summary>
        /// Passed to the pool as the registration name.
        /// </summary>
        [UnityEngine.SerializeField] private string _name = string.Empty;
        /// <summary>
        /// IsCreated and ExecuteInternal treat an index of -1 as not registered; between
        /// CreateInternal and DestroyInternal this holds the pool slot.
        /// </summary>
        private CommandBufferData _commandBufferData = CommandBufferData.Invalid;

        #region IGraphicsModule
        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // Returns true without checking the handle; IsCreated reports whether the slot is
            // valid.
            _commandBufferData = CommandBufferDataPool.RegisterCommandBuffer(ref commandBufferDataPool, _name);
            return true;
        }
        override public bool IsCreated()
        {
            return _commandBufferData.index != -1;
        }
        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // The handle is passed by reference to the pool on release.
            CommandBufferDataPool.UnregisterCommandBuffer(ref commandBufferDataPool, ref _commandBufferData);
        }

        // Provides a cleared command buffer with the configured execution flags for command recording
        override protected bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // An unregistered module writes a default GraphicsData and reports failure instead of
            // bypassing with a typed output.
            if (_commandBufferData.index == -1)
            {
                outputs[0] = new GraphicsData();
                return false;
            }

            var newCommandBuffer = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, _commandBufferData);

            // The pool lookup can still return null for a registered handle, which takes the same
            // failure path.
            if (newCommandBuffer == null)
            {
                outputs[0] = new GraphicsData();
                return false;
            }

            // Set before CreateData so the emitted handle carries the flags that downstream
            // modules inspect.
            _commandBufferData.executionFlags = _executionFlags;
            // Drops commands recorded in earlier runs before the flags are reapplied.
            newCommandBuffer.Clear();
            newCommandBuffer.SetExecutionFlags(_executionFlags);

            outputs[0] = IGraphicsModule.CreateData(moduleParams, _commandBufferData);
            return true;
        }
        override protected void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
        }
        override protected void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.CommandBuffer;
        }
        #endregion
    }
}
