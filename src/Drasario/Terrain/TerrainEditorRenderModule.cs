/*
 * Graphics module taking one command buffer input and producing no outputs. Its execute step
 * records nothing and reports success, and creation and destruction do nothing, so adding it to a
 * module chain changes no rendering.
 */
using Drasario.Graphics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using Drasario.Common;
using static Drasario.Graphics.ProceduralPlacement.ClusterInstancingProceduralDensityMapStreamer;
using static UnityEngine.Rendering.RendererList;

namespace Drasario.Terrain
{
    public class TerrainEditorRenderModule : IGraphicsModule
    {
        #region Runtime
        private static readonly string Identifier = "Terrain/EditorRender";

        /// <summary>
        /// Declares one input and no outputs, matching the type lists given below.
        /// </summary>
        private TerrainEditorRenderModule()
            : base(inputCount: 1, outputCount: 0)
        {
        }

        #endregion

        #region IGraphicsModule methods
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            // The single input is a command buffer, though nothing is recorded into it.
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }
        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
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
        /// Records no commands and always reports success.
        /// </summary>
        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            return true;
        }
        #endregion
    }
}
