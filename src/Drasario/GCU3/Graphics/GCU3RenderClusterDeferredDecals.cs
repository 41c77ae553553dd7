/*
 * A graphics module that draws deferred decals for instanced clusters. It takes three inputs in
 * the order GetInputTypesInternal declares: a culling results index, a buffer of sorted cluster
 * entries, and a command buffer. It has no outputs. ExecuteInternal binds the visible clusters,
 * indirect arguments and sorted entries as global buffers. It then walks the current cluster
 * shader list and issues one indirect procedural draw for the first shader that has a
 * DeferredDecal pass. CreateInternal and DestroyInternal create and drop the material property
 * block, and IsCreated reports whether it exists.
 */
using AOT;


using Drasario.Graphics;
using Drasario.Graphics.ClusterInstancing;
using Drasario.Graphics.StreamingVirtualTextures;

using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;

using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Rendering;

namespace Drasario.GCU3.Graphics
{
	public class GCU3RenderClusterDeferredDecals : IGraphicsModule
	{
        private static readonly string Identifier = "GCU3/Cluster/RenderDeferredDecals";
        private static readonly ClusterShaderTagId ShaderTagId = ClusterShaderTagId.Create("DeferredDecal");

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

        public static class Keywords
        {
            public static readonly GlobalKeyword UseSortedCluster = GlobalKeyword.Create("DRASARIO_USE_SORTED_CLUSTER");
        }

		private MaterialPropertyBlock _materialPropertyBlock;

        public GCU3RenderClusterDeferredDecals() : base(3, 0) { }

		protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
		{
            _materialPropertyBlock = new MaterialPropertyBlock();
			return true;
		}

		public override bool IsCreated()
		{
			return _materialPropertyBlock != null;
		}

		protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
		{
			_materialPropertyBlock = null;
		}

        /// <summary>
        /// The inputs are indexed as declared: 0 is the culling index, 1 is the sorted entries, and
        /// 2 is the command buffer. A culling index of -1 or an invalid sorted input draws nothing
        /// and returns true. A null sorted buffer returns false instead.
        /// </summary>
        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            var cbufferdata = GetCommandBuffer(moduleParams, inputs[2]);
            var cbuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, cbufferdata);

            var cullingResultsIndex = GetData<int>(moduleParams, inputs[0]);

            if (cullingResultsIndex == -1)
                return true;

            if(!inputs[1].valid)
                return true;

            // Get data from cluster sort
            var graphicsBuffer = GetManagedData<GraphicsBuffer>(moduleParams, inputs[1]);
            if (graphicsBuffer == null)
            {
                // data not valid, cbuffer commands failed this frame (could happen due to pipeline change)
                //  returns false so that we can retrigger and retry their execution next frame.
                return false;
            }

            var clusterCullingResults = ClusterInstancing.GetCullingResults(cullingResultsIndex);

            // Ensure global bindings
            cbuffer.BeginSample("GCU3DrawClusterDeferredDecals");
            cbuffer.SetGlobalBuffer(Uniforms.VisibleClustersProperty, clusterCullingResults.output.visibleClusters);
            cbuffer.SetGlobalBuffer(Uniforms.IndirectArgsProperty, clusterCullingResults.output.indirectArgs);
            cbuffer.SetGlobalBuffer(Uniforms.ClusterSortedEntriesProperty, graphicsBuffer);

            // Draw per material layer
            ref readonly var component = ref ClusterInstancing.component;
            // When the culling results use visibility, the visibility variants are used, so the
            // loop index refers to that list.
            var passArray = clusterCullingResults.useVisibility ? component.visibilityShaders : component.shaders ;
						
            var count = passArray.Length;

            // Cleared each execution so that no values from the previous frame reach the draw.
            _materialPropertyBlock.Clear();


            // The streaming virtual texture read/write slot is bound only around the decal draws
            // and is cleared right after the loop.
            StreamingVirtualTexture.SetRandomReadWrite(cbuffer, 0);

            for(int i = 0; i < count; i++)
            {
                var shader = passArray[i];

                var passIndex = ClusterShader.FindPass(shader, ShaderTagId);

                if (passIndex >= 0)
                {
					cbuffer.EnableKeyword(Keywords.UseSortedCluster);
					// For example, shader 0 writes 8 and shader 2 writes 24. The shift keeps the
					// low three bits zero, and the +1 keeps the value nonzero for index 0.
					cbuffer.SetGlobalInt(Uniforms.ClusterVisibilityStencilProperty, ((i + 1) << 3));

					var mat = shader.material;
					// Each shader's draw arguments sit at a fixed stride in indirectArgs. For
					// example, shader 2 reads from twice the IndirectDrawArguments size.
					int indirectArgsOffset = i * UnsafeUtility.SizeOf<Drasario.Graphics.ClusterInstancing.IndirectDrawArguments>();

                    // Passes the shader's list index to the shader, matching the arguments record
                    // picked by the offset.
                    _materialPropertyBlock.SetInt(Uniforms.DrawIndexProperty, i);
                    cbuffer.DrawProceduralIndirect(Matrix4x4.identity, mat, passIndex, MeshTopology.Triangles, clusterCullingResults.output.indirectArgs, indirectArgsOffset, _materialPropertyBlock);

                    break; // only a single pass for decals can be used
                }
            }

            StreamingVirtualTexture.ClearRandomReadWrite(cbuffer);

            cbuffer.EndSample("GCU3DrawClusterDeferredDecals");
            return true;
		}

        /// <summary>
        /// The order here sets the input indices that ExecuteInternal reads.
        /// </summary>
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            // Culling
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.SignedInteger, false); // Culling Results

            // Sorted clusters
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.Custom, true); // ClusterSortedEntries

            // Command buffer
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true); // Command buffer
        }

        /// <summary>
        /// Nothing is declared. The module's only effect is the commands it records into the input
        /// command buffer.
        /// </summary>
        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
        }

    }
}
