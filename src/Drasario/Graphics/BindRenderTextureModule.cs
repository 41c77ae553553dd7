/*
 * Publishes a render texture under a shader-global texture name so that later draws can sample it.
 * CreateInternal turns the configured name into a shader property ID once. ExecuteInternal then
 * records a SetGlobalTexture on the command buffer from the second input, pointing that ID at the
 * render texture from the first input. No outputs are produced; the only effect is the global
 * binding left in the recorded commands.
 */
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
        /// <summary>
        /// Bind render texture then it can be sampled from shaders.
        /// <see cref="CommandBuffer.SetGlobalTexture(int, RenderTargetIdentifier)"/>
        /// You need to specify the texture's binding name when creating this module,
        /// and sample it in shaders using the same name. Or use the default name <code>_DefaultRT</code>
        /// </summary>
    public class BindRenderTextureModule : IGraphicsModule
    {

                private static readonly string Identifier = "RenderTexture/Bind";

                /// <summary>
                /// The uniform name of RT.
                /// </summary>
                [SerializeField]
                private string _bindName = "_DefaultRT";

                /// <summary>
                /// Stays -1 until CreateInternal resolves _bindName, so Execute depends on creation
                /// having run first. A name edited afterwards is not picked up until creation runs
                /// again.
                /// </summary>
                private int _bindNameID = -1;

                /// <summary>
                /// The base arguments, 2 and 0, match the two input descriptions and the zero
                /// output types this class reports.
                /// </summary>
                private BindRenderTextureModule()
                        : base(2, 0)
                {
                }

                public override bool IsCreated()
                {
                        return true;
                }

                protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
                {
                        _bindNameID = Shader.PropertyToID(_bindName);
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
                        // If no command buffer can be resolved, execution ends with false before
                        // anything is recorded.
                        var commandBufferData = GetCommandBuffer(in moduleParams, in inputs[1]);
                        var commandBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);

                        if (commandBuffer == null) return false;

                        // The texture's validity is not tested here, so whatever identifier it
                        // carries is bound as is.
                        var rt = GetData<RenderTextureData>(in moduleParams, in inputs[0]);

                        commandBuffer.SetGlobalTexture(_bindNameID, rt.RenderTargetID);

                        return true;
                }

                protected override void GetInputTypesInternal(
                        ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
                {
                        // Slot order is part of the contract: slot 0 is the texture and slot 1 the
                        // command buffer, matching the indices Execute reads.
                        graphicsDataDescriptions[count++] =
                                new GraphicsDataDescription(GraphicsDataType.RenderTexture);
                        graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
                }

                protected override void GetOutputTypesInternal(
                        ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
                {
                }

        }
}
