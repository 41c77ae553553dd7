/*
 * Closes the current render-pass subpass by calling ScriptableRenderContext.EndSubPass directly on
 * the context, with no command buffer, inputs or outputs. It pairs with RenderSubPassBeginModule,
 * whose BeginSubPass call must come earlier in the same render pass.
 */
using Unity.Collections;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
        /// <summary>
        /// End a subpass for RenderPass, aka call <see cref="ScriptableRenderContext.EndSubPass"/>
        /// </summary>
    public class RenderSubPassEndModule : IGraphicsModule
    {

                private static readonly string Identifier = "RenderPass/End SubPass";

                /// <summary>
                /// Zero inputs and zero outputs, matching the empty type lists below.
                /// </summary>
                private RenderSubPassEndModule()
                        : base(0, 0)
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
                        // Issued on the context rather than recorded into a command buffer, which
                        // is why this module needs no command-buffer input.
                        context.EndSubPass();
                        return true;
                }

                protected override void GetInputTypesInternal(
                        ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
                {
                }

                protected override void GetOutputTypesInternal(
                        ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
                {
                }

        }
}
