/*
 * Acts as the entry node of the nested transparent reflections graph. It has no inputs of its own
 * and republishes the values TransparentReflectionsEmbedModule placed in embeddedInputs as eight
 * outputs. Valid entries are wrapped with CreateData, and missing ones become empty GraphicsData
 * of the matching type, so every output slot is always filled.
 */
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public class TransparentReflectionsInModule : IGraphicsModule
    {
        private static readonly string Identifier = "Reflections/TransparentReflections In";

        /// <summary>
        /// Zero inputs and eight outputs, one for each InputsData field.
        /// </summary>
        public TransparentReflectionsInModule()
            : base(0, 8)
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

        /// <summary>
        /// Written by the embed module just before each sub-graph run; NonSerialized keeps it out
        /// of saved module data.
        /// </summary>
        [System.NonSerialized]
        public TransparentReflectionsEmbedModule.InputsData embeddedInputs;

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Invalid textures, a null exposure buffer and a command buffer index of -1 are the
            // markers the embed module writes for absent inputs. The empty exposure entry is
            // flagged isManaged, matching how the embed module reads that input with
            // GetManagedData.
            outputs[0] = embeddedInputs.rtDepth.IsValid ? CreateData(in moduleParams, embeddedInputs.rtDepth) : new GraphicsData(GraphicsDataType.RenderTexture);
            outputs[1] = embeddedInputs.rtPreviousColor.IsValid ? CreateData(in moduleParams, embeddedInputs.rtPreviousColor) : new GraphicsData(GraphicsDataType.RenderTexture);
            outputs[2] = embeddedInputs.rtHiZ.IsValid ? CreateData(in moduleParams, embeddedInputs.rtHiZ) : new GraphicsData(GraphicsDataType.RenderTexture);
            outputs[3] = embeddedInputs.rtNormal.IsValid ? CreateData(in moduleParams, embeddedInputs.rtNormal) : new GraphicsData(GraphicsDataType.RenderTexture);
            outputs[4] = embeddedInputs.rtMaterial.IsValid ? CreateData(in moduleParams, embeddedInputs.rtMaterial) : new GraphicsData(GraphicsDataType.RenderTexture);
            outputs[5] = embeddedInputs.rtMotionVectors.IsValid ? CreateData(in moduleParams, embeddedInputs.rtMotionVectors) : new GraphicsData(GraphicsDataType.RenderTexture);
            outputs[6] = embeddedInputs.exposure != null ? CreateData(in moduleParams, embeddedInputs.exposure) : new GraphicsData(GraphicsDataType.GraphicsBuffer) { isManaged = true };
            outputs[7] = embeddedInputs.cmdBufferData.index != -1 ? CreateData(in moduleParams, embeddedInputs.cmdBufferData) : new GraphicsData(GraphicsDataType.CommandBuffer);

            return true;
        }

        protected override void GetInputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
        }

        /// <summary>
        /// Output order matches the InputsData fields: six render textures, the exposure buffer,
        /// then the command buffer.
        /// </summary>
        protected override void GetOutputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
            graphicsDataTypes[count++] = GraphicsDataType.GraphicsBuffer;
            graphicsDataTypes[count++] = GraphicsDataType.CommandBuffer;
        }
    }
}
