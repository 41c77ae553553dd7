/*
 * Binds up to eight optional render textures as random-write targets on a command buffer that
 * arrives as the ninth input. GetInputTypesInternal declares the eight texture slots first and the
 * command buffer last, and ExecuteInternal reads the inputs by those same indices. Slot i is bound
 * to the register stored in _uavRegisters[i]. Slots whose input is absent or whose texture data is
 * invalid are skipped without binding anything.
 */
namespace Drasario.Graphics
{
    using Unity.Collections;
    using Drasario.Common;
    using UnityEngine;
    using UnityEngine.Rendering;

    public class SetRWTextureModule : IGraphicsModule
    {
        private static readonly string Identifier = "RenderTexture/SetRW";

        private const int MaxRWTexturesCount = 8;
        
        /// <summary>
        /// Serialized register per texture slot. The default -1 marks a slot as unassigned, and
        /// ExecuteInternal rejects any such slot that actually receives a texture.
        /// </summary>
        [SerializeField] private int[] _uavRegisters = new int[MaxRWTexturesCount] { -1, -1, -1, -1, -1, -1, -1, -1 };

        private SetRWTextureModule() : base(MaxRWTexturesCount + 1, 0)
        {}

        public override bool IsCreated()
        {
            // The module reports itself created only while the serialized table holds exactly one
            // register per slot. A null table, or one of any other length, counts as not created.
            return _uavRegisters != null && _uavRegisters.Length == MaxRWTexturesCount;
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {}

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // The command buffer is the input just past the eight texture slots, at index 8,
            // matching the last description added in GetInputTypesInternal.
            var cmdBufferData = GetCommandBuffer(moduleParams, inputs[MaxRWTexturesCount]);
            var cmdBuffer = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, cmdBufferData);
            if (cmdBuffer == null)
                return false;

            for (int i = 0; i < MaxRWTexturesCount; ++i)
            {
                if (inputs[i].valid)
                {
                    var renderTextureData = GetData<RenderTextureData>(moduleParams, inputs[i]);
                    if (renderTextureData.IsValid)
                    {
                        // A register below 1, including the default -1 and 0, is logged and
                        // skipped for this slot only. The remaining slots are still bound, and the
                        // method still returns true.
                        if (_uavRegisters[i] < 1)
                        {
                            IDrasarioLogger.LogError<GraphicsLogTag>(nameof(SetRWTextureModule), $"Found RWTexture in {i} but uav register is invalid. UAV regiaters should be > 0", null);
                            continue;
                        }

                        cmdBuffer.SetRandomWriteTarget(_uavRegisters[i], renderTextureData.RenderTargetID);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// The order of these descriptions defines the input indices: slots 0–7 are textures and
        /// slot 8 is the command buffer.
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
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        { }
    }
}
