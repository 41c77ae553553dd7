/*
 * A graphics module that owns the emissive area-light material and, when executed, records the
 * area-light draw into the command buffer it receives as its only input. Creation needs an
 * assigned shader; it then builds the material and sets up the shared AreaLightsDrawer with room
 * for 256 lights. Destruction releases the drawer's buffers and the material, and the module
 * declares no outputs.
 */
using Unity.Collections;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public class AreaLightsRenderModule : IGraphicsModule
    {
        private static readonly string Identifier = "Lights/AreaLightsEmissive";

        [UnityEngine.SerializeField]
        private UnityEngine.Shader _shader;

        private UnityEngine.Material _material;

        private AreaLightsRenderModule() : base(1, 0) { }

        /// <summary>
        /// Creation counts as done once the material exists, and the material is built only after a
        /// shader is found.
        /// </summary>
        public override bool IsCreated()
        {
            return _material != null;
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // Without a shader, creation fails before the material or the drawer is set up.
            if (_shader == null)
                return false;

            _material = new UnityEngine.Material(_shader);

            // Lights added beyond this count in a frame are dropped by the drawer.
            AreaLightsDrawer.Initialize(256);
            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            AreaLightsDrawer.Dispose();
            GraphicsHelper.DisposeMaterial(ref _material);
        }

        protected override bool ExecuteInternal(ref UnityEngine.Rendering.ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Data
            CommandBufferData cmdBufferData = GetCommandBuffer(moduleParams, inputs[0]);
            var cmdBuffer = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, cmdBufferData);
            // With no command buffer, nothing is recorded and execution reports failure.
            if (cmdBuffer == null)
            {
                return false;
            }

            // The begin and end markers use the same name so the draw shows up as one profiler
            // sample.
            cmdBuffer.BeginSample($"AreaLightsRenderModule");

            AreaLightsDrawer.Draw(cmdBuffer, _material);

            cmdBuffer.EndSample($"AreaLightsRenderModule");

            return true;
        }

        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            // Declares the single command-buffer input that ExecuteInternal reads as inputs[0].
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
        }
    }
}
