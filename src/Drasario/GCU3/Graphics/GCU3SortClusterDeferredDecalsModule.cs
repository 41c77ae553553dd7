/*
 * Sorts decal cluster instances inside a chain of graphics modules. ExecuteInternal takes a
 * culling results index from input 0 and a command buffer from input 1, and binds the visible
 * clusters and indirect arguments as globals. It then sorts for the first shader entry that has a
 * DeferredDecal pass. Every path writes outputs[0]: the sorted buffer, or an empty Custom entry
 * when culling results are absent, no entry matches, or the module is bypassed.
 */
using Drasario.Graphics;
using Drasario.Graphics.ClusterInstancing;

using Unity.Collections;

using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Rendering;

namespace Drasario.GCU3.Graphics
{
    /// <summary>
    /// Sorts visible decal clusters for the first material that has a DeferredDecal pass. It
    /// outputs the sorted entries buffer for the render module, or an empty reference when no
    /// material has such a pass.
    /// </summary>
    public class GCU3SortClusterDeferredDecalsModule : IGraphicsModule
    {
        private static readonly string Identifier = "GCU3/Cluster/SortDeferredDecals";
        /// <summary>
        /// Created once and shared by every instance of the module. FindPass compares shader passes
        /// against this tag.
        /// </summary>
        private static readonly ClusterShaderTagId ShaderTagId = ClusterShaderTagId.Create("DeferredDecal");

        /// <summary>
        /// Property IDs are resolved once through Shader.PropertyToID. ExecuteInternal sets only
        /// the visible clusters and indirect arguments from this list.
        /// </summary>
        public static class Uniforms
        {
            public static readonly int VisibleClustersProperty = Shader.PropertyToID("_VisibleClusters");
            public static readonly int IndirectArgsProperty = Shader.PropertyToID("_IndirectArgs");
            public static readonly int DrawIndexProperty = Shader.PropertyToID("_DrawIndex");
            public static readonly int ClusterVisibilityStencilProperty = Shader.PropertyToID("_ClusterVisibilityStencil");
            public static readonly int ClusterSortedEntriesProperty = Shader.PropertyToID("_ClusterSortedEntries");
            public static readonly int ZTestProperty = Shader.PropertyToID("_ZTest");
            public static readonly int ZWriteProperty = Shader.PropertyToID("_ZWrite");
        }

        public GCU3SortClusterDeferredDecalsModule() : base(2, 1) { }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            return true;
        }

        public override bool IsCreated()
        {
            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
        }

        /// <summary>
        /// When bypassed, an empty output is still written so that downstream modules see an
        /// invalid input and skip drawing.
        /// </summary>
        protected override bool ByPassInternal(ref ScriptableRenderContext context, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
          
            // This is the same empty Custom entry the early exits of ExecuteInternal write. A
            // bypass therefore looks to downstream modules exactly like a frame with nothing to
            // sort.
            outputs[0] = new GraphicsData(GraphicsDataType.Custom);
            return base.ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
        }

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Input indices follow the declaration order in GetInputTypesInternal: slot 0 holds
            // the culling results index and slot 1 the command buffer. Reordering those
            // declarations means changing both indices here.
            var cbufferdata = GetCommandBuffer(moduleParams, inputs[1]);
            var cbuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, cbufferdata);

            var cullingResultsIndex = GetData<int>(moduleParams, inputs[0]);

            // An index of -1 means no culling results this frame. The method returns before
            // BeginSample, so no profiler sample is left open.
            if (cullingResultsIndex == -1)
            {
                outputs[0] = new GraphicsData(GraphicsDataType.Custom);
                return true;
            }

            var clusterCullingResults = ClusterInstancing.GetCullingResults(cullingResultsIndex);

            // Ensure global bindings
            cbuffer.BeginSample("GCU3SortClusterDeferredDecals");
            cbuffer.SetGlobalBuffer(Uniforms.VisibleClustersProperty, clusterCullingResults.output.visibleClusters);
            cbuffer.SetGlobalBuffer(Uniforms.IndirectArgsProperty, clusterCullingResults.output.indirectArgs);

            ref readonly var component = ref ClusterInstancing.component;
            // Position i in the chosen array is passed as indirectArgIndex below. Entries here and
            // indirect argument slots are therefore taken to share one ordering.
            var passArray = clusterCullingResults.useVisibility ? component.visibilityShaders : component.shaders;

            var instances = ClusterInstanceStreamerCPU.GetUnityVideoBuffer(ClusterInstancing.instanceStreamer.system);

            var count = passArray.Length;

            // Stays null unless a DeferredDecal pass is found, and that null selects the empty
            // output below.
            GraphicsBuffer final = null;

            for (int i = 0; i < count; i++)
            {
                // FindPass gives a negative value when the shader lacks the pass. For example, if
                // only entry 3 has DeferredDecal, i is 3 and becomes the indirect argument index.
                if (ClusterShader.FindPass(passArray[i], ShaderTagId) >= 0)
                {

                    var sortTransparencyInputData = new ClusterInstancingTransparencySorting.InputData
                    {
                        indirectArgIndex = (uint)i,

                        clusterCullingDatas = component.input.clusterCullingDatas,
                        clusterLocalTransformIndices = component.input.clusterLocalTransformIndices,
                        clusterLocalTransforms = component.input.clusterLocalTransforms,
                        clusterInstances = instances,

                        indirectArgs = clusterCullingResults.output.indirectArgs,
                        visibleClusters = clusterCullingResults.output.visibleClusters,


                        viewProjectionMatrix = clusterCullingResults.camera.projectionMatrix * clusterCullingResults.camera.viewMatrix,
                        viewMatrix = clusterCullingResults.camera.viewMatrix,
                        projMatrix = clusterCullingResults.camera.projectionMatrix
                    };

                    // The sort state lives on ClusterInstancing and is passed by reference, so it
                    // is shared with every other user of that field.
                    final = ClusterInstancingTransparencySorting.Execute(ref ClusterInstancing.sortTransparency, cbuffer, sortTransparencyInputData);
                    // Only one decal material is sorted, and it must be the same one the render
                    // module draws.
                    break;
                }
            }

            if (final == null)
            {
                outputs[0] = new GraphicsData(GraphicsDataType.Custom);
            }
            else
            {
                // CreateData wraps the sorted buffer as this module's single output.
                outputs[0] = CreateData(moduleParams, final);
            }


            // Closes the sample opened before the bindings. Every path that reaches this line has
            // opened it.
            cbuffer.EndSample("GCU3SortClusterDeferredDecals");
            return true;
        }

        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            // Culling
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.SignedInteger, false); // Culling Results

            // Command buffer
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true); // Command buffer
        }

        /// <summary>
        /// One Custom output, matching the outputs[0] that ExecuteInternal and ByPassInternal write
        /// on every path.
        /// </summary>
        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.Custom;
        }
    }
}
