/*
 * Source node inside the embedded transparent-reflections framegraph: it takes no inputs and
 * re-emits, as nine outputs, the values the embed module stores in embeddedInputs before each run.
 * Outputs follow the same slot order as the embed module's inputs, and any missing value becomes
 * an empty GraphicsData of the matching type.
 */
using System.Runtime.InteropServices;
using Drasario.Graphics;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.GCU3.Graphics
{
    public class GCU3TransparentReflectionsInModule : IGraphicsModule
    {
        /// <summary>
        /// Not serialized: it is set at runtime before every execution and never saved with the
        /// asset.
        /// </summary>
        [System.NonSerialized]
        public GCU3TransparentReflectionsEmbedModule.InputsData embeddedInputs;
        
        private static readonly string Identifier = "GCU3/Reflections/TransparentReflections In";

        /// <summary>
        /// No inputs and nine outputs.
        /// </summary>
        public GCU3TransparentReflectionsInModule() : base(0, 9)
        {
        }

        /// <summary>
        /// Has nothing to allocate, so it always counts as created and creation always succeeds.
        /// </summary>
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

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams,
            in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs,
            ref GraphicsData[] outputs)
        {
            // Each slot emits the stored value when present and otherwise an empty GraphicsData of
            // the declared type, so downstream modules always see nine outputs of fixed types.
            outputs[0] = embeddedInputs.rtDepth.IsValid ? CreateData(moduleParams, embeddedInputs.rtDepth) : new GraphicsData(GraphicsDataType.RenderTexture);
            outputs[1] = embeddedInputs.rtPreviousColor.IsValid ? CreateData(moduleParams, embeddedInputs.rtPreviousColor) : new GraphicsData(GraphicsDataType.RenderTexture);
            outputs[2] = embeddedInputs.rtHiZ.IsValid ? CreateData(moduleParams, embeddedInputs.rtHiZ) : new GraphicsData(GraphicsDataType.RenderTexture);
            outputs[3] = embeddedInputs.rtNormal.IsValid ? CreateData(moduleParams, embeddedInputs.rtNormal) : new GraphicsData(GraphicsDataType.RenderTexture);
            outputs[4] = embeddedInputs.rtMaterial.IsValid ? CreateData(moduleParams, embeddedInputs.rtMaterial) : new GraphicsData(GraphicsDataType.RenderTexture);
            outputs[5] = embeddedInputs.rtMotionVectors.IsValid ? CreateData(moduleParams, embeddedInputs.rtMotionVectors) : new GraphicsData(GraphicsDataType.RenderTexture);
            // The exposure fallback is flagged managed, like a real GraphicsBuffer entry.
            outputs[6] = embeddedInputs.exposure != null ? CreateData(moduleParams, embeddedInputs.exposure) : new GraphicsData(GraphicsDataType.Custom) {isManaged = true};
            // Casting to object routes the water result through the object overload of CreateData;
            // the fallback sets its stride to the size of a GCHandle.
            outputs[7] = embeddedInputs.waterCullingResult != null ? CreateData(moduleParams, (object)embeddedInputs.waterCullingResult) : new GraphicsData(GraphicsDataType.Custom) { stride = UnsafeUtility.SizeOf<GCHandle>() };
            // Index -1 is the marker the embed module writes for a missing command buffer.
            outputs[8] = embeddedInputs.cmdBufferData.index != -1 ? CreateData(moduleParams, embeddedInputs.cmdBufferData) : new GraphicsData(GraphicsDataType.CommandBuffer);
            return true;
        }

        protected override void GetInputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
        }

        protected override void GetOutputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            // The order must match the embed module's input slots and the assignments in
            // ExecuteInternal.
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture; // depth
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture; // color previous
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture; // hiz
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture; // normal
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture; // material
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture; // motion vectors
            graphicsDataTypes[count++] = GraphicsDataType.Custom; // exposure
            graphicsDataTypes[count++] = GraphicsDataType.Custom; // water culling result
            graphicsDataTypes[count++] = GraphicsDataType.CommandBuffer; // sequencing command buffer
        }
    }
}
