/*
 * Wraps five kernels of one compute shader and records their parameters and dispatches into a
 * command buffer. Create finds each kernel by name and Dispose releases them all. ClampCounter and
 * RemoveSortedDuplicates serve the feedback path in ClusterMeshStreamerFeedback.
 * UpdateLODGroupsStates and UpdateMeshesOffsets apply a given number of upload entries to state
 * and offset buffers. CopyBuffer copies whole elements between buffers, with sizes and offsets
 * converted to uint units.
 */
using Unity.Burst.Intrinsics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.ClusterInstancing
{
	public struct ClusterMeshStreamerShader
	{
		/// <summary>
		/// Divisor that CopyBuffer uses to size its dispatch from the element count.
		/// </summary>
		private const uint COPY_COUNT_PER_THREAD = 64u;
		public const string DefaultComputeShaderName = "ClusterMeshStreamer";


		/// <summary>
		/// Kernel names that must exist in the compute shader for TryCreate to find them.
		/// </summary>
		public static class Kernels
		{
			public const string ClampCounter = "ClampCounter";
			public const string RemoveSortedDuplicates = "RemoveSortedDuplicates";

			public const string UpdateLODGroupsStates = "UpdateLODGroupsStates";
			public const string UpdateMeshesOffsets = "UpdateMeshesOffsets";
			public const string CopyBuffer = "CopyBuffer";
		}

		public static class Uniforms
		{
			public static readonly int InputProperty = Shader.PropertyToID("_Input");
			public static readonly int InputCountProperty = Shader.PropertyToID("_InputCount");
			public static readonly int RWDestProperty = Shader.PropertyToID("_RWDest");
			public static readonly int RWGlobalCountProperty = Shader.PropertyToID("_RWGlobalCount");
			public static readonly int RowCountProperty = Shader.PropertyToID("_RowCount");
			public static readonly int MaximumCountProperty = Shader.PropertyToID("_MaximumCount");


			public static readonly int UpdateCountProperty = Shader.PropertyToID("_UpdateCount");
			public static readonly int LODGroupUploadStatesProperty = Shader.PropertyToID("_LODGroupUploadStates");
			public static readonly int LODGroupStatesProperty = Shader.PropertyToID("_LODGroupStates");

			public static readonly int MeshesUploadOffsetsProperty = Shader.PropertyToID("_MeshesUploadOffsets");
			public static readonly int MeshesOffsetsProperty = Shader.PropertyToID("_MeshesOffsets");

			public static readonly int SourceBufferProperty = Shader.PropertyToID("_SourceBuffer");
			public static readonly int SourceOffsetProperty = Shader.PropertyToID("_SourceOffset");
			public static readonly int DestinationBufferProperty = Shader.PropertyToID("_DestinationBuffer");
			public static readonly int DestinationOffsetProperty = Shader.PropertyToID("_DestinationOffset");
			public static readonly int CountProperty = Shader.PropertyToID("_Count");
		}

		public struct SourceDescription
		{
			public GraphicsBuffer sortedDataBuffer;
			public GraphicsBuffer countBuffer;
		}

		public struct DestDescription
		{
			public GraphicsBuffer dataBuffer;
			public GraphicsBuffer countBuffer;
		}

		public ComputeKernel clampCounterKernel;
		public ComputeKernel removeSortedDuplicatesKernel;

		public ComputeKernel updateLODGroupsStatesKernel;
		public ComputeKernel updateMeshesOffsetsKernel;
		public ComputeKernel copyBufferKernel;
		
		/// <summary>
		/// Each kernel is looked up separately by its name in Kernels.
		/// </summary>
		public static ClusterMeshStreamerShader Create(ComputeShader shader)
		{
			return new ClusterMeshStreamerShader
			{
				clampCounterKernel = ComputeKernel.TryCreate(shader, Kernels.ClampCounter),
				removeSortedDuplicatesKernel = ComputeKernel.TryCreate(shader, Kernels.RemoveSortedDuplicates),
				updateLODGroupsStatesKernel = ComputeKernel.TryCreate(shader, Kernels.UpdateLODGroupsStates),
				updateMeshesOffsetsKernel = ComputeKernel.TryCreate(shader, Kernels.UpdateMeshesOffsets),
				copyBufferKernel = ComputeKernel.TryCreate(shader, Kernels.CopyBuffer),
			};
		}

		public static void Dispose(ref ClusterMeshStreamerShader shader)
		{
			ComputeKernel.Dispose(ref shader.clampCounterKernel);
			ComputeKernel.Dispose(ref shader.removeSortedDuplicatesKernel);
			ComputeKernel.Dispose(ref shader.updateLODGroupsStatesKernel);
			ComputeKernel.Dispose(ref shader.updateMeshesOffsetsKernel);
			ComputeKernel.Dispose(ref shader.copyBufferKernel);
		}

		public static void ClampCounter(in ClusterMeshStreamerShader shader, CommandBuffer cmdBuffer, GraphicsBuffer counterBuffer, uint maximumCount)
		{
			ComputeKernel clampCounter = shader.clampCounterKernel;
			// The maximum is set on the kernel's shader through the command buffer, so it takes
			// effect in command order.
			cmdBuffer.SetComputeIntParam(clampCounter.ComputeShader, Uniforms.MaximumCountProperty, (int)maximumCount);
			clampCounter.SetComputeBufferParam(cmdBuffer, Uniforms.RWGlobalCountProperty, counterBuffer);
			// A dispatch size of 1 covers the single counter that is clamped.
			clampCounter.CeilDispatch(cmdBuffer, 1, 1, 1);
		}

		public static void RemoveSortedDuplicates(in ClusterMeshStreamerShader shader, CommandBuffer cmdBuffer,
			in SourceDescription sourceDescription, in DestDescription destDescription)
		{
			ComputeKernel removeSortedDuplicates = shader.removeSortedDuplicatesKernel;
			removeSortedDuplicates.SetComputeBufferParam(cmdBuffer, Uniforms.InputProperty, sourceDescription.sortedDataBuffer);
			removeSortedDuplicates.SetComputeBufferParam(cmdBuffer, Uniforms.InputCountProperty, sourceDescription.countBuffer);
			removeSortedDuplicates.SetComputeBufferParam(cmdBuffer, Uniforms.RWDestProperty, destDescription.dataBuffer);
			removeSortedDuplicates.SetComputeBufferParam(cmdBuffer, Uniforms.RWGlobalCountProperty, destDescription.countBuffer);
			// The dispatch covers the sorted buffer's full capacity, because the real entry count
			// exists only on the GPU in countBuffer.
			var count = sourceDescription.sortedDataBuffer.count;
			removeSortedDuplicates.CeilDispatch(cmdBuffer, count, 1, 1);
		}

		public static void UpdateLODGroupsStates(in ClusterMeshStreamerShader shader,
			CommandBuffer cmdBuffer,
			uint count,
			GraphicsBuffer uploadStates,
			GraphicsBuffer states)
		{
			ComputeKernel updateKernel = shader.updateLODGroupsStatesKernel;
			// The count is used both as a shader uniform and as the dispatch size, after a cast
			// from uint to int.
			cmdBuffer.SetComputeIntParam(updateKernel.ComputeShader, Uniforms.UpdateCountProperty, (int)count);
			updateKernel.SetComputeBufferParam(cmdBuffer, Uniforms.LODGroupUploadStatesProperty, uploadStates);
			updateKernel.SetComputeBufferParam(cmdBuffer, Uniforms.LODGroupStatesProperty, states);
			updateKernel.CeilDispatch(cmdBuffer, (int)count, 1, 1);
		}


		public static void UpdateMeshesOffsets(in ClusterMeshStreamerShader shader, CommandBuffer cmdBuffer,
			uint count,
			GraphicsBuffer uploadOffsets,
			GraphicsBuffer offsets)
		{
			ComputeKernel updateKernel = shader.updateMeshesOffsetsKernel;
			// Same pattern as UpdateLODGroupsStates: the count is passed as _UpdateCount and also
			// sets the dispatch size.
			cmdBuffer.SetComputeIntParam(updateKernel.ComputeShader, Uniforms.UpdateCountProperty, (int)count);
			updateKernel.SetComputeBufferParam(cmdBuffer, Uniforms.MeshesUploadOffsetsProperty, uploadOffsets);
			updateKernel.SetComputeBufferParam(cmdBuffer, Uniforms.MeshesOffsetsProperty, offsets);
			updateKernel.CeilDispatch(cmdBuffer, (int)count, 1, 1);
		}


		public static void CopyBuffer(in ClusterMeshStreamerShader shader, CommandBuffer cmdBuffer,
			GraphicsBuffer srcBuffer, uint srcOffset,
			GraphicsBuffer dstBuffer, uint dstOffset,
			uint count)
		{
			// Converts the element size to uints. For example, a stride of 16 gives 4.
			uint elementSizeInUint = (uint)srcBuffer.stride / 4;

			ComputeKernel updateKernel = shader.copyBufferKernel;
			// Count and both offsets are given to the shader in uints. For example, count 10,
			// source offset 2 and stride 16 give 40 and 8.
			cmdBuffer.SetComputeIntParam(updateKernel.ComputeShader, Uniforms.CountProperty, (int)(count * elementSizeInUint));
			updateKernel.SetComputeBufferParam(cmdBuffer, Uniforms.SourceBufferProperty, srcBuffer);
			cmdBuffer.SetComputeIntParam(updateKernel.ComputeShader, Uniforms.SourceOffsetProperty, (int)(srcOffset * elementSizeInUint));
			updateKernel.SetComputeBufferParam(cmdBuffer, Uniforms.DestinationBufferProperty, dstBuffer);
			cmdBuffer.SetComputeIntParam(updateKernel.ComputeShader, Uniforms.DestinationOffsetProperty, (int)(dstOffset * elementSizeInUint));
			// The dispatch size is ceil(count / 64) multiplied by the element size in uints. For
			// example, 100 elements of stride 16 give ceil(1.5625) = 2, times 4 = 8.
			updateKernel.CeilDispatch(cmdBuffer, (int)(Mathf.CeilToInt((float)count / COPY_COUNT_PER_THREAD) * elementSizeInUint), 1, 1);
		}
	}
}
