/*
 * Acts as the exit node of the nested transparent reflections graph. It takes the reflections and
 * validity textures plus eight further inputs and marks every input as preserved with automatic
 * disposal turned off. It stores the first two inputs in public fields, which
 * TransparentReflectionsEmbedModule reads after the sub-graph finishes.
 */
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public class TransparentReflectionsOutModule : IGraphicsModule
    {
        private static readonly string Identifier = "Reflections/TransparentReflections Out";

        /// <summary>
        /// Overwritten on each Execute; the embed module reads them once the nested Execute
        /// returns.
        /// </summary>
        public RenderTextureData reflectionsRT;
        public RenderTextureData reflectionsValidityRT;

        public TransparentReflectionsOutModule()
            : base(10, 0)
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

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {

            // InputCount covers all ten declared inputs. Preserve is applied and autoDispose
            // cleared before the textures are read, so the handles stored below are not flagged
            // for automatic disposal.
            for (int i = 0, n = InputCount; i < n; ++i)
            {
                GraphicsData.Preserve(ref inputs[i]);
                inputs[i].autoDispose = false;
            }

            reflectionsRT = GetData<RenderTextureData>(in moduleParams, in inputs[0]);
            reflectionsValidityRT = GetData<RenderTextureData>(in moduleParams, in inputs[1]);

            return true;
        }

        /// <summary>
        /// Only slots 0 and 1 are read. Slots 2-9 mirror the In module's eight outputs in the same
        /// order.
        /// </summary>
        protected override void GetInputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);      // Reflections
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);      // Reflections validity
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture);      // Depth
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true); // Previous color
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture);      // HiZ
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture);      // Normal
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture);      // Material
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture);      // Motion vectors
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.GraphicsBuffer, true); // Exposure
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true); // Command Buffer
        }

        protected override void GetOutputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
        }
    }
}
