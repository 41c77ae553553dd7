/*
 * Binds the cluster instancing GPU resources as global shader properties on a command buffer from
 * the module's single input, so later passes can read cluster instances, geometry, materials, LOD
 * groups, splines, prefab data and virtual texture state. ExecuteInternal first gets the command
 * buffer and returns false if there is none. If the shared ClusterInstancing state is not valid,
 * it returns true without binding anything. Local transforms, custom cluster data and splines are
 * bound only when flagged or non-null, and everything else is bound on every run. Create and
 * destroy do no work, so IsCreated reports true.
 */
using Drasario.Graphics.StreamingVirtualTextures;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.ClusterInstancing
{
	public class ClusterBindRenderResourcesModule : IGraphicsModule
	{
		private static readonly string Identifier = "Cluster/BindRenderResources";
		
		/// <summary>
		/// Property IDs are resolved once, when the class is first used. Each string must match the
		/// global name declared in the shaders that read it.
		/// </summary>
		public static class Uniforms
		{
			public static readonly int ClusterInstancesProperty = Shader.PropertyToID("_ClusterInstances");
			public static readonly int ClustersProperty = Shader.PropertyToID("_Clusters");
			public static readonly int CustomClustersDataProperty = Shader.PropertyToID("_CustomClustersData");
			
			public static readonly int MaterialsProperty = Shader.PropertyToID("_ClusterMaterials");
			public static readonly int ShaderMaterialOffsetAndIndexProperty = Shader.PropertyToID("_ShaderMaterialOffsetAndIndex");
			public static readonly int ClusterLocalTransformIndicesProperty = Shader.PropertyToID("_ClusterLocalTransformIndices");
			public static readonly int ClusterLocalTransformsProperty = Shader.PropertyToID("_ClusterLocalTransforms");
			public static readonly int UseChildrenMatrixProperty = Shader.PropertyToID("_UseChildrenMatrix");
			public static readonly int ClusterVertexBufferProperty = Shader.PropertyToID("_ClusterVertexBuffer");
			public static readonly int ClusterIndexBufferProperty = Shader.PropertyToID("_ClusterIndexBuffer");

			public static readonly int ClusterIndexVertexOffsetsProperty = Shader.PropertyToID("_ClusterIndexVertexOffsets");
			public static readonly int ClusterToMeshIndicesProperty = Shader.PropertyToID("_ClusterToMeshIndices");
			public static readonly int TextureArrayAnisoLog2 = Shader.PropertyToID("_TextureArrayAnisoLog2");

			public static readonly int ClusterLODGroupDescriptionsProperty = Shader.PropertyToID("_ClusterLODGroupDescriptions");
			public static readonly int ClusterSplinesDataProperty = Shader.PropertyToID("_ClusterSplinesData");
			
			public static readonly int ClusterPrefabDataProperty = Shader.PropertyToID("drasario_GlobalClusterPrefabDataProperty");
		}

		/// <summary>
		/// One input, the command buffer, and no outputs, matching GetInputTypesInternal and
		/// GetOutputTypesInternal below.
		/// </summary>
		private ClusterBindRenderResourcesModule() : base(inputCount: 1, outputCount: 0)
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
			in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
		{
			// The command buffer comes from input slot 0. If the pool yields none, returning false
			// reports that the module failed.
			var data = GetCommandBuffer(in moduleParams, in inputs[0]);
			CommandBuffer cmd = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in data);
			if (cmd is null)
				return false;

			// An invalid instancing state is not an error: nothing is bound, but the module still
			// reports success.
			if (ClusterInstancing.IsValid() is false)
				return true;

			// These ref locals alias the shared static ClusterInstancing state in place.
			ref var component = ref ClusterInstancing.component;
			ref var meshStreamer = ref ClusterInstancing.meshStreamer;
			ref var textureStreamer = ref ClusterInstancing.textureStreamer;
			ref var materialStreamer = ref ClusterInstancing.materialStreamer;
			ref var instanceStreamer = ref ClusterInstancing.instanceStreamer;


			// The two local transform buffers are bound only with the LocalTransforms flag, and
			// _UseChildrenMatrix below tells shaders whether to use them.
			if ((component.flags & ClusterComponentFlags.LocalTransforms) > 0)
			{
				cmd.SetGlobalBuffer(Uniforms.ClusterLocalTransformIndicesProperty, component.input.clusterLocalTransformIndices);
				cmd.SetGlobalBuffer(Uniforms.ClusterLocalTransformsProperty, component.input.clusterLocalTransforms);
			}

			cmd.SetGlobalBuffer(Uniforms.ClusterInstancesProperty, ClusterInstanceStreamerCPU.GetUnityVideoBuffer(in instanceStreamer.system));
			cmd.SetGlobalBuffer(Uniforms.ClustersProperty, component.input.clusters);
			if (component.input.customClustersData is not null)
			{
				cmd.SetGlobalBuffer(Uniforms.CustomClustersDataProperty, component.input.customClustersData);
			}

			// For example, flags without LocalTransforms give 0.0 and flags with it give 1.0.
			cmd.SetGlobalFloat(Uniforms.UseChildrenMatrixProperty,
				(component.flags & ClusterComponentFlags.LocalTransforms) == 0 ? 0.0f : 1.0f);


			cmd.SetGlobalBuffer(Uniforms.ClusterLODGroupDescriptionsProperty, component.input.lodGroupDescriptions);
			cmd.SetGlobalBuffer(Uniforms.ClusterPrefabDataProperty, ClusterInstancingProceduralPlacement.populate.prefabBuffer);
			if (component.input.clusterSplines is not null)
			{
				cmd.SetGlobalBuffer(Uniforms.ClusterSplinesDataProperty, component.input.clusterSplines);
			}
			

			// Vertex and index data are bound from whatever internal buffer the defragmented
			// allocator reports as current, so the binding follows that buffer from run to run.
			ref var vertexInternalBuffer = ref ClusterMeshStreamerAllocator.InternalDefragmentedBuffer.GetCurrent(in meshStreamer.allocator.vertices);
			ref var indexInternalBuffer = ref ClusterMeshStreamerAllocator.InternalDefragmentedBuffer.GetCurrent(in meshStreamer.allocator.indices);
			cmd.SetGlobalBuffer(Uniforms.ClusterVertexBufferProperty, vertexInternalBuffer.graphicsBuffer);
			cmd.SetGlobalBuffer(Uniforms.ClusterIndexBufferProperty, indexInternalBuffer.graphicsBuffer);

			cmd.SetGlobalBuffer(Uniforms.ClusterIndexVertexOffsetsProperty, meshStreamer.allocator.indexVertexOffsets);
			cmd.SetGlobalBuffer(Uniforms.ClusterToMeshIndicesProperty, meshStreamer.clusterToMeshIndexBuffer);
			cmd.SetGlobalBuffer(Uniforms.MaterialsProperty, materialStreamer.materialBuffer);
			cmd.SetGlobalBuffer(Uniforms.ShaderMaterialOffsetAndIndexProperty, materialStreamer.shaderMaterialOffsetsAndIndices);

			
			// Virtual texture globals are recorded into the same command buffer, followed by the
			// static texture system's anisotropy value in log2 form.
			StreamingVirtualTexture.BindGlobals(cmd);	// Setup textures
			cmd.SetGlobalFloat(Uniforms.TextureArrayAnisoLog2, textureStreamer.staticSystem.anisoLog2);

			return true;
		}

		protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
		{
			// Declares the single command buffer input that ExecuteInternal reads from slot 0.
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
		}

		protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
		{
		}
	}
}
