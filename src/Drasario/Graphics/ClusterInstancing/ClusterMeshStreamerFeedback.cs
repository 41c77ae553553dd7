/*
 * Handles GPU feedback for mesh streaming, where uint entries and their counter live in
 * feedbackDataBuffer and feedbackDataCountBuffer. RemoveFeedbackDuplicates clamps that counter to
 * maximumInternalCount, radix sorts the entries, and compacts them into resolvedDataBuffer with
 * its own count in countBuffer. OnEndFrame is attached to the pipeline's end-of-frame event in
 * Create and detached in Dispose. It copies the resolved data and count into the readbacks of the
 * instance held at ClusterInstancing.meshStreamer.feedback. Map gives the CPU a pointer and count
 * from the readbacks. Unmap ends that read and resets the feedback counter on the GPU by copying
 * the zero held in clearCounterBuffer.
 */
using System;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.ClusterInstancing
{
	public struct ClusterMeshStreamerFeedback
	{
		/// <summary>
		/// maximumInternalCount caps how many uint entries every buffer and the sort can hold.
		/// Create raises 0 to 1.
		/// </summary>
		public struct Settings
		{
			public uint maximumInternalCount;
			public ComputeShader clearBufferShader;
			public ComputeShader radixSortShader;
		}

		/// <summary>
		/// The count and resolved-data buffers are copy sources and destinations, so they can be
		/// reset by copying a zero into them and copied into the readbacks.
		/// </summary>
		public static readonly GraphicsBuffer.Target BufferTargetFlags = GraphicsBuffer.Target.Structured | GraphicsBuffer.Target.CopySource | GraphicsBuffer.Target.CopyDestination;

		public GraphicsReadbackWithCount<uint> readbacks;
		public NativeUnityResource.GraphicsBuffer resolvedDataBuffer;
		public NativeUnityResource.GraphicsBuffer countBuffer;

		public ComputeShader radixSortShader;
		public GPURadixSort radixSort;

		public GraphicsBuffer clearCounterBuffer;
		public ClearBufferCompute clear;

		public GraphicsBuffer feedbackDataBuffer;
		public GraphicsBuffer feedbackDataCountBuffer;

		public GraphicsBuffer tmpBuffer;

		public uint maximumInternalCount;

		/// <summary>
		/// Sums the byte sizes of the buffers and readbacks owned directly by this struct. Memory
		/// inside the radix sort and the clear helper is not counted.
		/// </summary>
		public static ulong GetTotalMemorySize(in ClusterMeshStreamerFeedback feedback)
		{
			return GraphicsHelper.GetGraphicsBufferSize(in feedback.clearCounterBuffer) + GraphicsHelper.GetGraphicsBufferSize(in feedback.feedbackDataBuffer) + GraphicsHelper.GetGraphicsBufferSize(in feedback.feedbackDataCountBuffer) + GraphicsHelper.GetGraphicsBufferSize(in feedback.tmpBuffer) + ClusterMeshStreamerFeedback.GetReadbackMemory(in feedback.readbacks) + GraphicsHelper.GetGraphicsBufferSize(in feedback.resolvedDataBuffer.unity) + GraphicsHelper.GetGraphicsBufferSize(in feedback.countBuffer.unity);
		}

		/// <summary>
		/// On the native path, the first readback buffer's size is multiplied by the buffer count,
		/// e.g. three buffers of 1024 bytes give 3072. On the Unity path, the readback array length
		/// is multiplied by 4 bytes per uint.
		/// </summary>
		public static ulong GetReadbackMemory(in GraphicsReadbackWithCount<uint> readback)
		{
			ulong memory = 0;
			if (readback.type == NativeFallbackType.Native)
			{
				memory += (ulong)(readback.native.count.buffers != null ? NativeGraphicsHelper.GetBufferSize(in readback.native.count.buffers[0].readbackBuffer) * readback.native.count.buffers.Length : 0);
				memory += (ulong)(readback.native.data.buffers != null ? NativeGraphicsHelper.GetBufferSize(in readback.native.data.buffers[0].readbackBuffer) * readback.native.data.buffers.Length : 0);
			}
			else
			{
				memory += (ulong)(readback.unity.count.callback != null ? readback.unity.count.callback.readbackData.Length * 4 : 0);
				memory += (ulong)(readback.unity.data.callback != null ? readback.unity.data.callback.readbackData.Length * 4 : 0);
			}

			return memory;
		}


		public static ClusterMeshStreamerFeedback Create(Settings settings)
		{
			// A minimum of 1 keeps every buffer non-empty. For example, a setting of 0 yields
			// count 1.
			uint count = math.max(1u, settings.maximumInternalCount);

			// A single zero uint initializes the counter buffers. It is a Temp allocation and is
			// disposed before returning.
			NativeArray<uint> nativeArray = new NativeArray<uint>(1, Allocator.Temp);
			nativeArray[0] = 0;

			// One 4-byte element that holds the number of resolved entries.
			GraphicsBuffer countBuffer = new GraphicsBuffer(BufferTargetFlags, GraphicsBuffer.UsageFlags.None, 1, 4);
			countBuffer.name = "countBuffer";
			countBuffer.SetData(nativeArray);
			GraphicsBuffer dataBuffer = new GraphicsBuffer(BufferTargetFlags, GraphicsBuffer.UsageFlags.None, (int)count, Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<uint>());
			dataBuffer.name = "resolvedDataBuffer";

			ClusterMeshStreamerFeedback result = new ClusterMeshStreamerFeedback
			{
				maximumInternalCount = count,
				readbacks = GraphicsReadbackWithCount<uint>.Create(count, NativeFallbackFlags.None),
				resolvedDataBuffer = NativeUnityResource.GraphicsBuffer.Create(dataBuffer),
				countBuffer = NativeUnityResource.GraphicsBuffer.Create(countBuffer),
			};

			result.radixSortShader = settings.radixSortShader;

			result.clear = ClearBufferCompute.Create(settings.clearBufferShader);

			// Holds a constant zero that is copied over counters to reset them on the GPU.
			result.clearCounterBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured | GraphicsBuffer.Target.CopySource, 1, 4);
			result.clearCounterBuffer.name = "clearCounterBuffer";
			result.clearCounterBuffer.SetData(nativeArray);
			// With DispatchIndirect, the sort takes its entry count from a GPU counter buffer (see
			// RemoveFeedbackDuplicates) instead of a CPU value, up to maxEntryCount.
			var sortDesc = new GPURadixSort.Description { flags = GPURadixSort.Flags.DispatchIndirect, maxEntryCount = count, shader = result.radixSortShader };
			result.radixSort = GPURadixSort.Create(in sortDesc);

			// Raw feedback entries. They are the sort's source, and tmpBuffer is its scratch
			// destination of the same size.
			result.feedbackDataBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured | GraphicsBuffer.Target.CopySource, (int)count, 4);
			result.feedbackDataBuffer.name = "feedbackDataBuffer";

			result.feedbackDataCountBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured | GraphicsBuffer.Target.CopySource | GraphicsBuffer.Target.CopyDestination, 1, 4);
			result.feedbackDataCountBuffer.name = "feedbackDataCountBuffer";
			result.feedbackDataCountBuffer.SetData(nativeArray);

			result.tmpBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, (int)count, 4);
			result.tmpBuffer.name = "tmpBuffer";

			nativeArray.Dispose();
			// The end-of-frame hook is registered here and must be detached by Dispose.
			DrasarioRenderPipelineEvent.AttachFrameEvent(OnEndFrame, DrasarioRenderPipelineEvent.Type.End);
			return result;
		}

		public static void Dispose(ref ClusterMeshStreamerFeedback feedback)
		{
			// The hook is detached before any release, so no end-of-frame copy runs against
			// buffers being freed.
			DrasarioRenderPipelineEvent.DetachFrameEvent(OnEndFrame, DrasarioRenderPipelineEvent.Type.End);
			GraphicsHelper.ReleaseGraphicsBuffer(ref feedback.feedbackDataBuffer);
			GraphicsHelper.ReleaseGraphicsBuffer(ref feedback.tmpBuffer);
			GraphicsHelper.ReleaseGraphicsBuffer(ref feedback.feedbackDataCountBuffer);

			if (GPURadixSort.IsCreated(ref feedback.radixSort))
			{
				GPURadixSort.Dispose(ref feedback.radixSort);
			}


			GraphicsHelper.ReleaseGraphicsBuffer(ref feedback.clearCounterBuffer);
			ClearBufferCompute.Dispose(ref feedback.clear);

			if (NativeUnityResource.GraphicsBuffer.IsValid(in feedback.countBuffer))
			{
				NativeUnityResource.GraphicsBuffer.Dispose(ref feedback.countBuffer);
			}

			if (NativeUnityResource.GraphicsBuffer.IsValid(in feedback.resolvedDataBuffer))
			{
				NativeUnityResource.GraphicsBuffer.Dispose(ref feedback.resolvedDataBuffer);
			}

			GraphicsReadbackWithCount<uint>.Dispose(ref feedback.readbacks);
		}

		public static unsafe void Map(ref ClusterMeshStreamerFeedback feedback, out uint* lods, out uint lodsCount)
		{
			// Returns a pointer to the CPU-side readback data and its count. Each Map should be
			// paired with Unmap.
			lods = GraphicsReadbackWithCount<uint>.BeginRead(in feedback.readbacks, out lodsCount);
		}

		public static void Unmap(ref ClusterMeshStreamerFeedback feedback, CommandBuffer cmdBuffer)
		{
			GraphicsReadbackWithCount<uint>.EndRead(in feedback.readbacks);
			// Copies zero into the feedback counter so the next frame's entries start at index 0.
			cmdBuffer.CopyBuffer(feedback.clearCounterBuffer, feedback.feedbackDataCountBuffer);
		}

		public static void RemoveFeedbackDuplicates(ref ClusterMeshStreamerFeedback feedback, in ClusterMeshStreamerShader shader,
			CommandBuffer cmdBuffer, bool @async)
		{
			// Clamping first keeps the sort and the duplicate pass from reading more than
			// maximumInternalCount entries.
			ClusterMeshStreamerShader.ClampCounter(in shader, cmdBuffer, feedback.feedbackDataCountBuffer, feedback.maximumInternalCount);
			var computeParameters = new GPURadixSort.ComputeParameters
			{
				counterBuffer = feedback.feedbackDataCountBuffer,
				counterBufferIndex = 0,
				dstBuffer = feedback.tmpBuffer,
				srcBuffer = feedback.feedbackDataBuffer,
				mask = UInt32.MaxValue,
			};
			// The buffer holding the sorted output is taken from the sort result rather than
			// assumed to be tmpBuffer or feedbackDataBuffer.
			var radixResult = GPURadixSort.Execute(in feedback.radixSort, in computeParameters, cmdBuffer);
			var src = new ClusterMeshStreamerShader.SourceDescription
			{
				sortedDataBuffer = radixResult.resultBuffer,
				countBuffer = feedback.feedbackDataCountBuffer,
			};

			GraphicsBuffer countBuffer = feedback.countBuffer.unity;

			// Either way, the resolved count is set to zero before the duplicate pass writes into
			// it. In async mode this uses a compute clear dispatch, and otherwise a buffer copy
			// from clearCounterBuffer.
			if (@async)
			{
				ClearBufferCompute.Execute(feedback.clear, cmdBuffer, countBuffer, 0);
			}
			else
			{
				cmdBuffer.CopyBuffer(feedback.clearCounterBuffer, countBuffer);
			}

			var dst = new ClusterMeshStreamerShader.DestDescription
			{
				dataBuffer = feedback.resolvedDataBuffer.unity,
				countBuffer = countBuffer,
			};
			// Sorting places equal values next to each other, which is what this pass relies on to
			// write each value once into resolvedDataBuffer.
			ClusterMeshStreamerShader.RemoveSortedDuplicates(in shader, cmdBuffer, in src, in dst);
		}


		private static void OnEndFrame(ScriptableRenderContext context, CommandBuffer cmdBuffer, System.Collections.Generic.List<UnityEngine.Camera> cameras)
		{
			// Without a command buffer, no copy can be recorded, so the readbacks are left as they
			// were.
			if (cmdBuffer is null)
				return;

			ref ClusterMeshStreamerFeedback feedback = ref ClusterInstancing.meshStreamer.feedback;


			var markerName = "ClusterMeshStreamerShader.CopyToReadback";
			cmdBuffer.BeginSample(markerName);

			NativeUnityResource.GraphicsBuffer countBuffer = feedback.countBuffer;
			NativeUnityResource.GraphicsBuffer dataBuffer = feedback.resolvedDataBuffer;

			var stages = NativeGraphics.ResourceStageFlags.ShaderWrite;
			// Records the copy of the resolved data and its count into the readbacks that Map
			// later reads.
			GraphicsReadbackWithCount<uint>.CopyToReadback(ref feedback.readbacks, in dataBuffer, in countBuffer, cmdBuffer, stages);

			cmdBuffer.EndSample(markerName);
		}
	}
}
