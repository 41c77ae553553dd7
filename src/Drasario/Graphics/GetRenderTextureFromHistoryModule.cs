/*
 * Exposes the previous frame's history texture for a named history entry, along with its texel
 * size and integer key. The key is the hash of a serialized name, computed in Create. If the
 * camera has no history under that key, it outputs the module's invalid texture value and a zero
 * texel size instead of failing.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Collections;
using Unity.Burst;

namespace Drasario.Graphics
{
    public class GetRenderTextureFromHistoryModule : IGraphicsModule
    {
        public static readonly string Identifier = "History/GetRenderTextureFromHistoryModule";

        [SerializeField]
        private string _name = "";
        /// <summary>
        /// Stays -1 until Create; it must match the id a writer such as
        /// CopyRenderTextureToHistoryModule used.
        /// </summary>
        private int _id = -1;

        /// <summary>
        /// One data input, three outputs: key, texture and texel size, in that order.
        /// </summary>
        private GetRenderTextureFromHistoryModule() : base(1, 3) { }

        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.SignedInteger;
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
            graphicsDataTypes[count++] = GraphicsDataType.Vector4;
        }

        public override bool IsCreated()
        {
            return true;
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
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
            if (cmdBuf == null)
            {
                return false;
            }
            // The writer fills history.current, while this reads previous, so the texture seen
            // here is the one stored the time before.
            var history = moduleParams.srpCamera.GetHistoryRenderTexture(_id);
            RenderTextureData rt;
            Vector4 texelSize;
            // A missing entry still succeeds; if RenderTextureData.Invalid reports IsValid false,
            // a downstream module that requires this texture goes through its bypass path in
            // Execute instead of running.
            if (history != null)
            {
                rt = new RenderTextureData(history.previous);
                texelSize = history.previousTexelSize;
            }
            else
            {
                rt = RenderTextureData.Invalid;
                texelSize = Vector4.zero;
            }
            outputs[0] = CreateData(moduleParams, _id);
            outputs[1] = CreateData(moduleParams, rt);
            // Texel size is taken from the history alongside previous so both describe the same
            // texture.
            outputs[2] = CreateData(moduleParams, texelSize);
            return true;
        }
    }
}
