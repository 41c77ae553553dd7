/*
 * Runs a nested framegraph as one module that produces transparent reflection textures. On
 * creation it builds the sub-graph, finds its TransparentReflectionsInModule and
 * TransparentReflectionsOutModule nodes, allocates its own persistent GraphicsDataBuffer and
 * follows quality changes. Each Execute copies the eight inputs into InputsData and hands them to
 * the In module. It then runs the sub-graph with that buffer swapped into the module params and
 * outputs the two textures the Out module kept. When the quality is missing or its ray marcher is
 * off, the sub-graph is skipped and both outputs are invalid.
 */
using Drasario.Graphics.Quality;
using Drasario.Graphics.Reflections;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public unsafe class TransparentReflectionsEmbedModule : IGraphicsModule
    {
        [SerializeField] private Framegraph _framegraph;

        private static readonly string Identifier = "Reflections/TransparentReflections Embed";

        /// <summary>
        /// Being static, these arrays and _inModuleData are shared by every instance. The sub-graph
        /// runs on these arrays, not on this module's own inputs and outputs.
        /// </summary>
        private static GraphicsData[] _inputs = new GraphicsData[16];
        private static GraphicsData[] _outputs = new GraphicsData[16];

        private static InputsData _inModuleData = new InputsData();

        private GraphicsDataBuffer _graphicsDataBuffer;

        private CheapReflectionsQuality _quality;

        private TransparentReflectionsInModule _inModule;
        private TransparentReflectionsOutModule _outModule;

        /// <summary>
        /// Field order matches input slots 0-7 and the outputs of TransparentReflectionsInModule.
        /// </summary>
        public struct InputsData
        {
            public RenderTextureData rtDepth;
            public RenderTextureData rtPreviousColor;
            public RenderTextureData rtHiZ;
            public RenderTextureData rtNormal;
            public RenderTextureData rtMaterial;
            public RenderTextureData rtMotionVectors;
            public GraphicsBuffer exposure;
            public CommandBufferData cmdBufferData;
        }

        public TransparentReflectionsEmbedModule()
            : base(8, 2)
        {
        }

        /// <summary>
        /// Reports created only when the nested graph exists and all its modules report created.
        /// </summary>
        public override bool IsCreated()
        {
            return _framegraph != null && _framegraph.AreAllModulesCreated();
        }


        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            if (_framegraph == null)
            {
                return false;
            }


            if (!_framegraph.Create(ref commandBufferDataPool, false))
            {
                return false;
            }


            int nodeCount = _framegraph.GetNodeCount();

            // Scans the nodes for the entry and exit modules and stops as soon as both have been
            // seen. If either is missing, creation fails before any buffer is allocated or handler
            // subscribed.
            for (int i = 0; i < nodeCount; i++)
            {
                GraphicsModuleNode node = (GraphicsModuleNode)_framegraph.GetNode(i);

                if (node != null)
                {
                    TransparentReflectionsInModule tempInModule = node.Module as TransparentReflectionsInModule;
                    if (tempInModule != null)
                    {
                        _inModule = tempInModule;
                    }

                    TransparentReflectionsOutModule tempOutModule = node.Module as TransparentReflectionsOutModule;
                    if (tempOutModule != null)
                    {
                        _outModule = tempOutModule;
                    }

                    if (_inModule != null && _outModule != null)
                    {
                        break;
                    }
                }
            }

            if (_inModule == null || _outModule == null)
            {
                return false;
            }

            // Capacity argument 256 * 1024 = 262,144. The buffer belongs to this module and is
            // released in DestroyInternal with the same allocator.
            _graphicsDataBuffer = GraphicsDataBuffer.Create(256 * 1024, Unity.Collections.Allocator.Persistent);

            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
            OnQualityChanged();
            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            if (_framegraph != null)
            {
                _framegraph.Dispose(ref commandBufferDataPool);
            }

            // fixed pins the struct field so its address can be passed to Dispose.
            fixed (GraphicsDataBuffer* buffer = &_graphicsDataBuffer)
            {
                GraphicsDataBuffer.Dispose(buffer, Unity.Collections.Allocator.Persistent);
            }

            _inModule = null;

            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
            _quality = null;
        }

        private void OnQualityChanged()
        {
            // Looks up quality under the nested graph's tag. With no graph the quality stays null,
            // and Execute takes the disabled path.
            _quality = _framegraph != null ? GraphicsQuality.GetQuality<CheapReflectionsQuality>(_framegraph.Tag, true) : null;
        }

        protected override bool ExecuteInternal(
            ref ScriptableRenderContext context,
            ref GraphicsCullingParams cullingParams,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs,
            ref GraphicsData[] outputs)
        {
            // The disabled path still writes both outputs, so downstream modules always receive
            // two entries.
            if (_quality == null || !_quality.RayMarcherQuality.enabled)
            {
                outputs[0] = CreateData(in moduleParams, RenderTextureData.Invalid);
                outputs[1] = CreateData(in moduleParams, RenderTextureData.Invalid);
                return true;
            }

            // Absent inputs become Invalid, null or index -1 markers, which the In module turns
            // into empty GraphicsData.
            _inModuleData.rtDepth = inputs[0].valid ? GetData<RenderTextureData>(in moduleParams, in inputs[0]) : RenderTextureData.Invalid;
            _inModuleData.rtPreviousColor = inputs[1].valid ? GetData<RenderTextureData>(in moduleParams, in inputs[1]) : RenderTextureData.Invalid;
            _inModuleData.rtHiZ = inputs[2].valid ? GetData<RenderTextureData>(in moduleParams, in inputs[2]) : RenderTextureData.Invalid;
            _inModuleData.rtNormal = inputs[3].valid ? GetData<RenderTextureData>(in moduleParams, in inputs[3]) : RenderTextureData.Invalid;
            _inModuleData.rtMaterial = inputs[4].valid ? GetData<RenderTextureData>(in moduleParams, in inputs[4]) : RenderTextureData.Invalid;
            _inModuleData.rtMotionVectors = inputs[5].valid ? GetData<RenderTextureData>(in moduleParams, in inputs[5]) : RenderTextureData.Invalid;
            _inModuleData.exposure = inputs[6].valid ? GetManagedData<GraphicsBuffer>(in moduleParams, in inputs[6]) : null;
            _inModuleData.cmdBufferData = inputs[7].valid ? GetCommandBuffer(in moduleParams, in inputs[7]) : new CommandBufferData { index = -1 };

            // Works on a copy, so the sub-graph gets this module's data buffer while the caller's
            // params keep their own.
            GraphicsModuleParams newModuleParams = moduleParams;
            // The field stays pinned until the sub-graph is done with the pointer.
            fixed (GraphicsDataBuffer* buffer = &_graphicsDataBuffer)
            {
                newModuleParams.graphicsDataBuffer = buffer;

                // Must be set before Execute, because the In module reads embeddedInputs when the
                // sub-graph runs.
                _inModule.embeddedInputs = _inModuleData;

                _framegraph.Execute(ref context, ref cullingParams, commandBufferDataPool, ref newModuleParams, _inputs, ref _outputs);
            }

            // Copies back whatever the sub-graph changed in the params, but restores the caller's
            // buffer pointer. This way the pointer to the pinned field is not left in the caller's
            // params after the fixed block ends.
            GraphicsDataBuffer* ptr = moduleParams.graphicsDataBuffer;
            moduleParams = newModuleParams;
            moduleParams.graphicsDataBuffer = ptr;

            // Read after the nested Execute, by which time the Out module has stored both
            // textures.
            outputs[0] = CreateData(in moduleParams, _outModule.reflectionsRT);
            outputs[1] = CreateData(in moduleParams, _outModule.reflectionsValidityRT);

            return true;
        }

        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture);      // Depth
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true); // Previous color
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture);      // HiZ
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture);      // Normal
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture);      // Material
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture);      // Motion vectors
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.GraphicsBuffer, true);      // Exposure
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true); // Command Buffer
        }

        /// <summary>
        /// Output 0 is the reflections texture and output 1 its validity texture, both taken from
        /// the Out module's fields.
        /// </summary>
        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)

        {
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
        }
    }
}
