/*
 * Exposes a camera history buffer to the graph, looked up by the hash of a serialized name. It
 * takes only an optional command buffer and outputs the integer key and the buffer itself. No
 * resources are owned, so creation only computes the key and destruction does nothing.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Collections;
using Unity.Burst;

namespace Drasario.Graphics
{
    public class GetBufferFromHistoryModule : IGraphicsModule
    {
        public static readonly string Identifier = "History/GetBufferFromHistoryModule";

        [SerializeField]
        private string _name = "";
        /// <summary>
        /// Stays -1 until Create runs; the lookup in ExecuteInternal uses whatever value is here.
        /// </summary>
        private int _id = -1;

        /// <summary>
        /// One data input and two outputs, before the reserved slot is added.
        /// </summary>
        private GetBufferFromHistoryModule() : base(1, 2) { }

        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.SignedInteger;
            graphicsDataTypes[count++] = GraphicsDataType.GraphicsBuffer;
        }

        public override bool IsCreated()
        {
            return true;
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // The key must equal the id a writer module used, e.g. the int fed to
            // CopyRenderTextureToHistoryModule's exposure id input, for the same history entry to
            // be found.
            _id = _name.GetHashCode();
            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
        }

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            CommandBufferData commandBufferData = GetCommandBuffer(moduleParams, inputs[0]);
            CommandBuffer cmdBuf = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, commandBufferData);
            // The command buffer is only checked here; failing to get one fails execution.
            if (cmdBuf == null)
            {
                return false;
            }
            var history = moduleParams.srpCamera.GetHistoryBuffer(_id);
            // Output 0 republishes the key so downstream modules can address the same history
            // entry.
            outputs[0] = CreateData(moduleParams, _id);
            outputs[1] = CreateData(moduleParams, history);
            return true;
        }
    }
}
