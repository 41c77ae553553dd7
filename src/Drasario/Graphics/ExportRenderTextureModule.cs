/*
 * Declares a module with eight render texture inputs plus a command buffer and no outputs. It also
 * holds a serialized compute shader and an array of per-slot export settings. Creation and
 * destruction keep no state. Execution returns true without reading the inputs, the shader or the
 * settings.
 */
#nullable enable

using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;

namespace Drasario.Graphics
{
    public class ExportRenderTextureModule : IGraphicsModule
    {
        private static readonly string Identifier = "RenderTexture/Export";

        /// <summary>
        /// Sets both the number of render texture inputs and the default length of _parameters; the
        /// command buffer input sits at this index.
        /// </summary>
        private static readonly int _OutputCount = 8;

        /// <summary>
        /// Per-slot settings naming a map, a kernel, input and output textures, formats, and
        /// whether to export to EXR.
        /// </summary>
        [System.Serializable]
        private struct ExportParameters
        {
            public string mapName;
            public string kernelName;
            public string inputTextureName;
            public string outputTextureName;
            public GraphicsFormat rtFormat;
            public TextureFormat outputTextureFormat;
            public bool exportToEXR;
        }

        [SerializeField]
        private ComputeShader? _computeShader = null;

        [SerializeField]
        private ExportParameters[] _parameters = new ExportParameters[_OutputCount];

        /// <summary>
        /// _OutputCount texture inputs plus one command buffer, so 9 with the value 8.
        /// </summary>
        private ExportRenderTextureModule()
            : base(inputCount: _OutputCount + 1/*command buffer*/, 0)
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
            ref ScriptableRenderContext context,
            ref GraphicsCullingParams cullingParams,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs,
            ref GraphicsData[] outputs)
        {
            return true;
        }

        protected override void GetInputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            // The textures come first and the command buffer comes last, matching the count given
            // to the base constructor.
            for (var i = 0; i < _OutputCount; i++)
            {
                graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
            }

            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
        }
    }
}
