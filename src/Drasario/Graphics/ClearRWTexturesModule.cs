/*
 * Records a ClearRandomWriteTargets call on the command buffer from its single input. This
 * releases the random-write (UAV) bindings set earlier with SetRandomWriteTarget, so later draws
 * no longer write to them. The module holds no state and creates nothing.
 */
using Unity.Collections;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
        /// <summary>
        /// Clear random write target
        /// <see cref="CommandBuffer.ClearRandomWriteTargets"/>
        /// </summary>
    public class ClearRWTexturesModule : IGraphicsModule
    {
                
                private static readonly string Identifier = "RenderTexture/ClearRWs";

                /// <summary>
                /// The base arguments, 1 and 0, match the single command-buffer input and the empty
                /// output list.
                /// </summary>
                private ClearRWTexturesModule()
                        : base(1, 0)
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
                        ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams,
                        in CommandBufferDataPool commandBufferDataPool,
                        ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
                {
                        var commandBufferData = GetCommandBuffer(in moduleParams, in inputs[0]);
                        var commandBuffer     = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);

                        // Returns false without recording anything when no command buffer can be
                        // resolved.
                        if (commandBuffer == null) return false;

                        commandBuffer.ClearRandomWriteTargets();
                        return true;
                }

                protected override void GetInputTypesInternal(
                        ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
                {
                        // Slot 0 is the command buffer that Execute reads.
                        graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
                }

                protected override void GetOutputTypesInternal(
                        ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
                {
                }

        }
}
