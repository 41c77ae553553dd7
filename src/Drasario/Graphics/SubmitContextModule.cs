/*
 * Submits the scriptable render context as a pipeline step, so work scheduled on the context up to
 * this module's turn is sent for execution. It takes no inputs, produces no outputs and holds no
 * resources, so creation always succeeds and it always reports itself as created.
 */
using UnityEngine.Rendering;

using Unity.Collections;

namespace Drasario.Graphics
{
    public class SubmitContextModule : IGraphicsModule
    {
        private static readonly string Identifier = "Context/Submit";

        public SubmitContextModule()
        : base(0, 0)
        {}

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            return true;
        }

        public override bool IsCreated()
        {
            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {}

        protected override bool ExecuteInternal(
            ref ScriptableRenderContext context,
            ref GraphicsCullingParams cullingParams,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs,
            ref GraphicsData[] outputs)
        {
            // Context work scheduled by modules that run after this one needs its own submission
            // before it executes.
            context.Submit();
            return true;
        }

        protected override void GetInputTypesInternal(
            ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions,
            ref int count)
        {}

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {}
    }
}
