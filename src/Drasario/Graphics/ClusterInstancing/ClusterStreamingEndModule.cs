/*
 * Closes the per-frame cluster streaming work that the Begin module opened. It records the end of
 * mesh streaming and then runs instance streaming, both into the command buffer from its single
 * input. When cluster instancing is not set up it records nothing and still reports success, and
 * it fails only when no command buffer can be obtained. A profile marker is its only owned
 * resource, which is why IsCreated checks just that, and it has no outputs.
 */
using Drasario.Common;
using UnityEngine;
using UnityEngine.Rendering;
namespace Drasario.Graphics.ClusterInstancing
{
    public partial class ClusterStreamingEndModule : IGraphicsModule
    {
        private static readonly string Identifier = "Cluster/Streaming/End";

        private const int INPUT_COUNT = 1;

        /// <summary>
        /// Uses the same streaming marker name as the Begin module, so both stages are profiled
        /// under that one name.
        /// </summary>
        private DrasarioSRPProfileMarker _marker;

        private ClusterStreamingEndModule()
            : base(inputCount: INPUT_COUNT, outputCount: 0)
        {
        }

        public override bool IsCreated()
        {
            return DrasarioSRPProfileMarker.IsValid(_marker);
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            DrasarioSRPProfileMarker.Create(ref _marker, ClusterInstancingDebugger.MarkerStreamingName);
            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            DrasarioSRPProfileMarker.Destroy(ref _marker);
        }

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Input 0 is the only slot; when it yields no command buffer there is nowhere to
            // record, so the stage reports failure rather than success.
            CommandBufferData commandBufferData = GetCommandBuffer(in moduleParams, in inputs[0]);
            CommandBuffer     cb                = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);
            if (cb == null)
            {
                return false;
            }

            // With no cluster instancing there is nothing to finish, so this returns success
            // without recording work.
            if (ClusterInstancing.IsValid() == false)
            {
                return true;
            }

            bool isEnabled = GraphicsModuleDebugger<ClusterInstancingDebugger>.IsEnabled();

            DrasarioSRPProfileMarker.Begin(ref _marker, cb);
            
            // This must run after the Begin module on the same frame. Mesh streaming closes before
            // instance streaming executes.
            cb.BeginSample("End");
            {
                // Both streamers are static ClusterInstancing fields passed by reference, so this
                // ends the same streaming state the Begin module changed earlier in the frame.
                ClusterMeshStreamer.OnStreamingEnd(ref ClusterInstancing.meshStreamer, cb);
                ClusterInstanceStreamer.Execute(ref ClusterInstancing.instanceStreamer, cb);
            }
            cb.EndSample("End");

            DrasarioSRPProfileMarker.End(ref _marker, cb);

            return true;
        }

        protected override void GetInputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            // The single declared input matches INPUT_COUNT given to the base constructor, and
            // ExecuteInternal reads it as inputs[0].
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
        }
    }
}
