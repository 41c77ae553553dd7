/*
 * Adds a graphics module that records the XR occlusion mesh into the frame's command buffer when
 * an XR pass is enabled. It takes one command-buffer input and declares no outputs. It holds no
 * resources, so creation and destruction do nothing and it always reports itself as created.
 */
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Profiling;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;

namespace Drasario.Graphics.XR
{
    public class XRRenderOcclusionMeshModule : IGraphicsModule
    {
        public static readonly string Identifier = "XR/Render Occlusion Mesh";

        private XRRenderOcclusionMeshModule() : base(1, 0)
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

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Returning true without work lets frames with no XR pass go through the module as a
            // success.
            if (moduleParams.xrPass.enabled == false)
            {
                return true;
            }
            CommandBufferData commandBufferData = GetCommandBuffer(in moduleParams, in inputs[0]);

            var cmd = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);

            // A command buffer that cannot be fetched from the pool is reported as a failure.
            if (cmd == null)
            {
                return false;
            }
            moduleParams.xrPass.RenderOcclusionMesh(cmd, false);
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
