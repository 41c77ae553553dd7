/*
 * Wraps an inner framegraph of transparent-reflection modules as a single graphics module with
 * nine inputs and two outputs. CreateInternal builds the inner graph, finds its In and Out modules
 * and allocates a private data buffer. ExecuteInternal copies the outer inputs into the In
 * module's embeddedInputs, runs the inner graph against that buffer, and publishes the Out
 * module's reflection and validity textures. Quality changes refresh the CheapReflectionsQuality
 * setting, which decides whether the inner graph runs at all, and DestroyInternal undoes the
 * creation steps.
 */
using Drasario.Common.NodeGraph.Scriptable;
using Drasario.Graphics;
using Drasario.Graphics.Quality;
using Drasario.Graphics.Reflections;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace Drasario.GCU3.Graphics
{
    public class GCU3TransparentReflectionsEmbedModule : IGraphicsModule
    {
        /// <summary>
        /// Carries the nine inputs by value from this module to the In module, one field per input
        /// slot.
        /// </summary>
        public struct InputsData
        {
            public RenderTextureData rtDepth;
            public RenderTextureData rtPreviousColor;
            public RenderTextureData rtHiZ;
            public RenderTextureData rtNormal;
            public RenderTextureData rtMaterial;
            public RenderTextureData rtMotionVectors;
            public GraphicsBuffer    exposure;
            public CommandBufferData cmdBufferData;
            public Water.WaterCullingResult waterCullingResult;
        }
        
        private static readonly string Identifier = "GCU3/Reflections/TransparentReflections Embed";
        
        [SerializeField] private Framegraph _framegraph = null;
        private CheapReflectionsQuality quality = null;
        
        private GCU3TransparentReflectionsInModule inModule;
        private TransparentReflectionsOutModule   outModule;

        /// <summary>
        /// Static scratch arrays handed to the inner framegraph and shared by every instance of
        /// this module; _inModuleData is likewise staged statically before being copied into the In
        /// module.
        /// </summary>
        private static GraphicsData[] _inputs = new GraphicsData[16];
        private static GraphicsData[] _outputs = new GraphicsData[16];
        private static InputsData _inModuleData;

        private GraphicsDataBuffer dataBuffer;

        /// <summary>
        /// Nine inputs and two outputs, matching the counts written by GetInputTypesInternal and
        /// GetOutputTypesInternal.
        /// </summary>
        public GCU3TransparentReflectionsEmbedModule() : base(9, 2)
        {

        }
        
        public override bool IsCreated()
        {
            return _framegraph != null && _framegraph.AreAllModulesCreated();
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // Fails early if no framegraph is assigned or if it cannot be created.
            if (_framegraph == null || _framegraph.Create(ref commandBufferDataPool, false) == false)
            {
                return false;
            }
            
            int nodeCount = _framegraph.GetNodeCount();

            // Scans the nodes for the In and Out modules, stopping as soon as both are set.
            for (int index = 0; index < nodeCount; ++index)
            {
                GraphicsModuleNode graphicsNode = _framegraph.GetNode(index) as GraphicsModuleNode;
                if (graphicsNode != null)
                {
                    GCU3TransparentReflectionsInModule inMod = graphicsNode.Module as GCU3TransparentReflectionsInModule;
                    if (inMod != null)
                    {
                        inModule = inMod;
                    }

                    TransparentReflectionsOutModule outMod = graphicsNode.Module as TransparentReflectionsOutModule;
                    if (outMod != null)
                    {
                        outModule = outMod;
                    }

                    if (inModule != null && outModule != null)
                    {
                        break;
                    }
                }
            }

            // Without both ends the inner graph can be neither fed nor read, so creation fails.
            if (inModule == null || outModule == null)
            {
                return false;
            }

            // Private buffer for the inner graph, swapped into the params during ExecuteInternal
            // in place of the outer graph's buffer.
            dataBuffer = GraphicsDataBuffer.Create(262144, Unity.Collections.Allocator.Persistent);
            
            // Subscribes, then reads quality once, so it is set before the first execution.
            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
            OnQualityChanged();

            return true;
        }

        protected unsafe override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            if (_framegraph != null)
            {
                _framegraph.Dispose(ref commandBufferDataPool);
            }

            // dataBuffer is a field, so it is pinned to pass its address to Dispose.
            fixed (GraphicsDataBuffer* buffer = &dataBuffer)
            {
                GraphicsDataBuffer.Dispose(buffer, Unity.Collections.Allocator.Persistent);
            }

            inModule = null;
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
            quality = null;
        }

        private void OnQualityChanged()
        {
            // Looked up by the framegraph's tag; null when no framegraph is assigned, which turns
            // the effect off in ExecuteInternal.
            quality = _framegraph != null ? GraphicsQuality.GetQuality<CheapReflectionsQuality>(_framegraph.Tag, true) : null;
        }

        protected unsafe override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams,
            in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs,
            ref GraphicsData[] outputs)
        {
            // With no quality or with the ray marcher disabled, both outputs are invalid textures
            // and the inner graph is skipped.
            if (quality == null || quality.RayMarcherQuality.enabled == false)
            {
                outputs[0] = CreateData(moduleParams, RenderTextureData.Invalid);
                outputs[1] = CreateData(moduleParams, RenderTextureData.Invalid);
                return true;
            }

            // A slot whose input is invalid falls back to an invalid texture, null, or a command
            // buffer with index -1; the In module tests exactly these markers to decide what it
            // emits.
            _inModuleData.rtDepth = inputs[0].valid ? GetData<RenderTextureData>(moduleParams, inputs[0]) : RenderTextureData.Invalid;
            _inModuleData.rtPreviousColor = inputs[1].valid ? GetData<RenderTextureData>(moduleParams, inputs[1]) : RenderTextureData.Invalid;
            _inModuleData.rtHiZ = inputs[2].valid ? GetData<RenderTextureData>(moduleParams, inputs[2]) : RenderTextureData.Invalid;
            _inModuleData.rtNormal = inputs[3].valid ? GetData<RenderTextureData>(moduleParams, inputs[3]) : RenderTextureData.Invalid;
            _inModuleData.rtMaterial = inputs[4].valid ? GetData<RenderTextureData>(moduleParams, inputs[4]) : RenderTextureData.Invalid;
            _inModuleData.rtMotionVectors = inputs[5].valid ? GetData<RenderTextureData>(moduleParams, inputs[5]) : RenderTextureData.Invalid;
            _inModuleData.exposure = inputs[6].valid ? GetManagedData<GraphicsBuffer>(moduleParams, inputs[6]) : null;
            _inModuleData.waterCullingResult = inputs[7].valid ? GetManagedData<Water.WaterCullingResult>(moduleParams, inputs[7]) : null;
            _inModuleData.cmdBufferData = inputs[8].valid ? GetCommandBuffer(moduleParams, inputs[8])  : new CommandBufferData() {index = -1};
            
            // A copy of the params lets the inner graph run with its own data buffer pointer.
            GraphicsModuleParams localParams = moduleParams;
            fixed (GraphicsDataBuffer* buffer = &dataBuffer)
            {
                // dataBuffer stays pinned until the inner graph is done with the pointer.
                localParams.graphicsDataBuffer = buffer;

                // The struct is copied into the In module just before the inner graph executes and
                // reads it.
                inModule.embeddedInputs = _inModuleData;
                _framegraph.Execute(ref context, ref cullingParams, commandBufferDataPool, ref localParams, _inputs, ref _outputs);
            }

            // Keeps whatever the inner graph changed in the params but restores the outer data
            // buffer pointer, which would otherwise point at this module's private buffer.
            var originalDataBuffer = moduleParams.graphicsDataBuffer;

            moduleParams = localParams;
            moduleParams.graphicsDataBuffer = originalDataBuffer;

            // Both outputs come from fields the Out module set during the inner run.
            outputs[0] = CreateData(moduleParams, outModule.reflectionsRT);
            outputs[1] = CreateData(moduleParams, outModule.reflectionsValidityRT);

            return true;
        }

        protected override void GetInputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            // This order defines the slots 0 to 8 that ExecuteInternal reads by index, so entries
            // must stay aligned with those reads and with the In module's outputs.
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false); // depth
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true); // color previous
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false); // hiz
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false); // normal
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false); // material
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false); // motion vectors
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.Custom, true); // exposure
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(true); // water culling result (can be null)
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true); // sequencing command buffer
        }

        protected override void GetOutputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            // Slot 0 carries the Out module's reflectionsRT and slot 1 its reflectionsValidityRT.
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture; // reflections
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture; // reflectionsValidity
        }
    }
}
