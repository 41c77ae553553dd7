/*
 * Builds the culling and cluster sections of the debug overlay.
 * ClusterCullingDebugStatistics.Generate takes the per-view counts read back by
 * ClusterComponentDebug and the component limits, then sums and takes maxima over the views of one
 * culling result. Its ToString turns them into rich-text lines that ColorizeValue colours against
 * those limits. ClusterComponentDebugStatistics.Generate collects instance counts and the byte
 * sizes of the input, transient and output GPU buffers through three GetGpuMemorySize overloads.
 * Both structs are built fresh for each report, and GenerateTotalMemory also reads the cluster
 * struct's byte totals.
 */
using System;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using Unity.Rendering;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.ClusterInstancing
{
    /// <summary>
    /// Culling counters for one culling result. cullingViews points into unmanaged memory and must
    /// stay alive while ToString runs.
    /// </summary>
    public unsafe struct ClusterCullingDebugStatistics
    {
		public ClusterRenderingFlags renderingFlags;
		/// <summary>
		/// Taken from ClusterInstancing rather than from the array, so it sets how many of this
		/// result's 128 slots are read, both here and in ToString.
		/// </summary>
		public uint cullingViewCount;
		/// <summary>
		/// Address of this result's first slot in cullingViewResults. ToString indexes it from 0 to
		/// cullingViewCount - 1.
		/// </summary>
		public int2* cullingViews;
		public bool isOrthographic;
		public int totalVisibleClusterCount;
		public int maxVisibleClusterCount;
		/// <summary>
		/// Highest transient cluster count read back from the GPU, shown against
		/// maxTransientClusterCount below.
		/// </summary>
		public int highestTransientClusterCount;
		/// <summary>
		/// Capacity used as the colouring limit, taken from the count of the
		/// clustersFromSelectedLOD buffer.
		/// </summary>
		public int maxTransientClusterCount;
		public int totalVisibleTriangleCount;
		public int highestViewVisibleTriangleCount;
		public int highestViewVisibleClusterCount;
		/// <summary>
		/// Per-view triangle limit: the visible cluster limit times the triangles per cluster. Both
		/// the highest view and each single view are coloured against it.
		/// </summary>
		public int maxRoughlyViewTriangleCount;

        /// <summary>
        /// Counters of one culling result from the read back debug data: cullingViewResults holds
        /// MaxViewPerCulling views per result (x clusters, y indices), maxTransientClusterCount
        /// the highest transient count seen.
        /// </summary>
        public static ClusterCullingDebugStatistics Generate(in ClusterComponent component, in ClusterCullingResults cullResults, int cullingResultIndex, int validCullingResultCount, int[] maxTransientClusterCount, int2[] cullingViewResults)
        {
            var stats = new ClusterCullingDebugStatistics
            {
                renderingFlags = cullResults.flags,
                cullingViewCount = ClusterInstancing.GetCullingViewCount(cullingResultIndex),
                isOrthographic = cullResults.camera.isOrthographic,
                maxVisibleClusterCount = (int)component.maxVisibleClusterCount,
                highestTransientClusterCount = maxTransientClusterCount[0],
                maxTransientClusterCount = component.transient.clustersFromSelectedLOD.count,
                maxRoughlyViewTriangleCount = (int)component.maxVisibleClusterCount * PackedCluster.TriangleCountPerCluster,
            };

            // First slot of this result in the flat array. For example, result 3 starts at slot 3
            // * 128 = 384.
            int firstView = cullingResultIndex * ClusterComponentDebug.MaxViewPerCulling;
            // Pins the managed array so the slots can be walked by pointer. An empty array, or a
            // firstView past its end, makes the element access throw before the loop runs.
            fixed (int2* views = &cullingViewResults[firstView])
            {
                stats.cullingViews = views;
                // A view count of zero leaves every total and maximum at zero.
                for (int j = 0; j < stats.cullingViewCount; ++j)
                {
                    var view = views[j];
                    stats.totalVisibleClusterCount += view.x;
                    // y holds an index count, so it is divided by 3 for each view before summing.
                    // For example, views with 300 and 301 indices add 100 + 100 = 200.
                    stats.totalVisibleTriangleCount += view.y / 3;
                    // The maxima start at zero, so a result with no views reports zero for both.
                    stats.highestViewVisibleClusterCount = Mathf.Max(stats.highestViewVisibleClusterCount, view.x);
                    stats.highestViewVisibleTriangleCount = Mathf.Max(stats.highestViewVisibleTriangleCount, view.y / 3);
                }
            }

            return stats;
        }

        /// <summary>
        /// Prints the header, type, view count and totals, then three lines coloured by how close
        /// the highest values are to their limits.
        /// </summary>
        public static string ToString(in ClusterCullingDebugStatistics stats, bool showAllCullingStats)
        {
			string projectionType = stats.isOrthographic ? "Orthographic" : "Perspective";
			string statistics = "<b><color=#FFA500>Culling</color></b>\n" +
				string.Format("Type : {0} ({1})\n", stats.renderingFlags, projectionType) +
				string.Format("Culling View Count : {0}\n", stats.cullingViewCount) +
                string.Format("Total Visible Cluster Count : {0:N00}\n", stats.totalVisibleClusterCount) +
                string.Format("Total Visible Triangle Count : {0:N00}\n", stats.totalVisibleTriangleCount) +
                ClusterComponentDebug.ColorizeValue("Highest Transient Cluster Count", (uint)stats.highestTransientClusterCount, (uint)stats.maxTransientClusterCount) +
                ClusterComponentDebug.ColorizeValue("Highest View Visible Cluster Count", (uint)stats.highestViewVisibleClusterCount, (uint)stats.maxVisibleClusterCount) +
				ClusterComponentDebug.ColorizeValue("Highest View Visible Triangle Count", (uint)stats.highestViewVisibleTriangleCount, (uint)stats.maxRoughlyViewTriangleCount);

			// Full mode adds one block per view, coloured against the same per-view limits as the
			// highest-view lines above.
			if (showAllCullingStats)
			{
				// Reads cullingViewCount entries through a raw pointer, with no bounds check.
				for (int j = 0; j < stats.cullingViewCount; ++j)
				{
					// The triangle count is cast to uint before the division by 3, and the cluster
					// count is used as read back.
					statistics += string.Format("View {0} \n", j) +
						ClusterComponentDebug.ColorizeValue("\tVisible Cluster Count", (uint)stats.cullingViews[j].x, (uint)stats.maxVisibleClusterCount) +
						ClusterComponentDebug.ColorizeValue("\tVisible Triangle Count", (uint)stats.cullingViews[j].y / 3, (uint)stats.maxRoughlyViewTriangleCount);
				}
			}
			return statistics;
        }

		/// <summary>
		/// Keeps the same orange header as the normal report, so the overlay section stays in place
		/// when the requested result is unused.
		/// </summary>
		public static string ToString_Invalid()
		{
			return "<b><color=#FFA500>Culling</color></b>\n" +
				" Unused Culling.\n";
		}
    }

	/// <summary>
	/// Counters and byte sizes for the cluster section. GenerateTotalMemory adds
	/// gpuTotalMemorySize, instanceMemorySize and gpuMaterialBufferSize into the overall total.
	/// </summary>
	public struct ClusterComponentDebugStatistics
	{
		public uint instanceCount;
		public uint maxInstanceCount;
		public ulong instanceMemorySize;
		public uint instanceBatchCount;
		public uint maxInstanceBatchCount;
		public int visibilityShadersCount;
		public int shadersCount;
		public ulong gpuInputMemorySize;
		public ulong gpuTransientMemorySize;
		public ulong gpuOutputMemorySize;
        public ulong gpuTotalMemorySize;
        /// <summary>
        /// Number of culling results shown in the report and used as the divisor for the per-output
        /// size.
        /// </summary>
        public int gpuOutputCount;
        public ulong gpuMaterialBufferSize;

		/// <summary>
		/// Output memory covers one culling result and is scaled by the number of valid results, on
		/// the assumption that every result allocates the same buffers.
		/// </summary>
		public static ClusterComponentDebugStatistics Generate(in ClusterComponent component, in ClusterInstanceStreamer instanceStreamer, in ClusterMaterialStreamer materialStreamer, in ClusterCullingResults cullResults, int validCullingResultCount)
		{
			ClusterComponentDebugStatistics statistics = new ClusterComponentDebugStatistics();
			statistics.instanceCount = instanceStreamer.system.instanceCount;
			statistics.maxInstanceCount = instanceStreamer.system.settings.maxInstanceCount;

            GraphicsBuffer instanceBuffer = ClusterInstanceStreamerCPU.GetUnityVideoBuffer(instanceStreamer.system);
			// Instance memory starts with the size of the video buffer returned for the instance
			// system.
			statistics.instanceMemorySize = GraphicsHelper.GetGraphicsBufferSize(instanceBuffer);
            // Adds the shared instance buffer only when the instance buffer uses the Unity
            // fallback type.
            statistics.instanceMemorySize += instanceStreamer.system.instanceBuffer.type == NativeFallbackType.Unity ? GraphicsHelper.GetGraphicsBufferSize(instanceStreamer.system.instanceBuffer.unity.shared) : 0;

			statistics.instanceBatchCount = instanceStreamer.system.batchCount;
			statistics.maxInstanceBatchCount = instanceStreamer.system.settings.maxBatchCount;
			statistics.visibilityShadersCount = component.visibilityShaders.Length;
			statistics.shadersCount = component.shaders.Length;

			ulong inputGpuMemorySize = GetGpuMemorySize(component.input);
			ulong transientGpuMemorySize = GetGpuMemorySize(component.transient);
			// Measures one culling result's output buffers. The next line scales them by the valid
			// result count.
			ulong outputGpuMemorySize = GetGpuMemorySize(cullResults.output);
            // For example, 2 MB per output and 3 valid results give 6 MB. With no valid result
            // this gives 0, while gpuOutputCount below still reports 1.
            outputGpuMemorySize *= (ulong)validCullingResultCount;
			// Material memory is the material buffer plus the shader offsets and indices table.
			ulong materialBufferSize = GraphicsHelper.GetGraphicsBufferSize(materialStreamer.materialBuffer);
            materialBufferSize += GraphicsHelper.GetGraphicsBufferSize(materialStreamer.shaderMaterialOffsetsAndIndices);

			statistics.gpuMaterialBufferSize = materialBufferSize;
			statistics.gpuInputMemorySize = inputGpuMemorySize;
			statistics.gpuTransientMemorySize = transientGpuMemorySize;
			statistics.gpuOutputMemorySize = outputGpuMemorySize;
			// Holds only cluster data. Instance and material memory are kept in their own fields
			// and printed on separate lines.
			statistics.gpuTotalMemorySize = inputGpuMemorySize + transientGpuMemorySize + outputGpuMemorySize;
            // Clamped to at least 1 so the per-output division in ToString never divides by zero,
            // even when no result is valid.
            statistics.gpuOutputCount = Mathf.Max(1, validCullingResultCount); // At least 1 output buffer would be there

			return statistics;
		}

		/// <summary>
		/// Full mode inserts the split of cluster memory between the summary lines and the material
		/// line.
		/// </summary>
		public static string ToString(in ClusterComponentDebugStatistics stats, bool showAllClusterStats)
        {
			string statistics = "<b><color=#FFA500>Clusters</color></b>\n" +
				string.Format("Visibility Shaders Count : {0}\n", stats.visibilityShadersCount) +
                string.Format("Shaders Count : {0}\n", stats.shadersCount) +
				ClusterComponentDebug.ColorizeValue("Culling Results Created", (uint)stats.gpuOutputCount, (uint)ClusterInstancing.MaxCullingResultsPerFrame) +
				ClusterComponentDebug.ColorizeValue("Streamed Instance Count", stats.instanceCount, stats.maxInstanceCount) +
                ClusterComponentDebug.ColorizeValue("Streamed Instance Batch Count", stats.instanceBatchCount, stats.maxInstanceBatchCount) +
				"Instance Memory: " + GraphicsHelper.MemoryToString(stats.instanceMemorySize) + "\n" +
				"Cluster Memory: " + GraphicsHelper.MemoryToString(stats.gpuTotalMemorySize) + "\n";

			if (showAllClusterStats)
            {
                // The per-output line divides the scaled total back by gpuOutputCount. For
                // example, 6 MB over 3 outputs shows 2 MB each, and with no valid result both
                // lines show 0.
                statistics += "\tCluster Input Memory: " + GraphicsHelper.MemoryToString(stats.gpuInputMemorySize) + "\n" +
					"\tCluster Transient Memory: " + GraphicsHelper.MemoryToString(stats.gpuTransientMemorySize) + "\n" +
					"\tCluster Output Memory (Each): " + GraphicsHelper.MemoryToString(stats.gpuOutputMemorySize / (ulong)stats.gpuOutputCount) + "\n" +
					string.Format("\tCluster Output Memory (Total ({0})): {1}\n", stats.gpuOutputCount, GraphicsHelper.MemoryToString(stats.gpuOutputMemorySize));
			}

			// Printed in both modes, after any detail lines.
			statistics += "Material Memory: " + GraphicsHelper.MemoryToString(stats.gpuMaterialBufferSize) + "\n";

            return statistics;
        }

		/// <summary>
		/// Output buffers of one culling result. The indexed indirect arguments are measured
		/// through AsyncIndirectBuffer rather than as a single graphics buffer.
		/// </summary>
		static ulong GetGpuMemorySize(in ClusterComponentOutputData output)
		{
			ulong memorySize = 0;

			memorySize += GraphicsHelper.GetGraphicsBufferSize(output.indirectArgs);
			memorySize += GraphicsHelper.GetGraphicsBufferSize(output.visibleClusters);
			memorySize += GraphicsHelper.GetGraphicsBufferSize(output.shaderOffsetAndCount);
			memorySize += AsyncIndirectBuffer.GetMemorySize(output.indexedIndirectArgs);
            memorySize += GraphicsHelper.GetGraphicsBufferSize(output.dispatchIndirectArgs);

			return memorySize;
		}

		/// <summary>
		/// The transient buffers come from the component rather than from a culling result, so
		/// Generate counts them once and does not scale them.
		/// </summary>
		static ulong GetGpuMemorySize(in ClusterComponentTransientData transient)
		{
			ulong memorySize = 0;

			memorySize += GraphicsHelper.GetGraphicsBufferSize(transient.clusterInstanceDescriptions);
			memorySize += GraphicsHelper.GetGraphicsBufferSize(transient.clustersFromSelectedLOD);
			memorySize += GraphicsHelper.GetGraphicsBufferSize(transient.globalSelectedLODClusterCount);
			memorySize += GraphicsHelper.GetGraphicsBufferSize(transient.globalSelectedLODClusterCountDispatchArgs);
			memorySize += GraphicsHelper.GetGraphicsBufferSize(transient.globalClusterCount);

			return memorySize;
		}
        
        /// <summary>
        /// The component's input buffers, added together with the transient buffers into the
        /// cluster memory total, without scaling.
        /// </summary>
        static ulong GetGpuMemorySize(in ClusterComponentInputData input)
        {
			ulong memorySize = 0;

			memorySize += GraphicsHelper.GetGraphicsBufferSize(input.lodGroupDescriptions);
			memorySize += GraphicsHelper.GetGraphicsBufferSize(input.clusterLODs);
			memorySize += GraphicsHelper.GetGraphicsBufferSize(input.clusters);
			memorySize += GraphicsHelper.GetGraphicsBufferSize(input.clusterCullingDatas);
			memorySize += GraphicsHelper.GetGraphicsBufferSize(input.clusterLocalTransformIndices);
			memorySize += GraphicsHelper.GetGraphicsBufferSize(input.clusterLocalTransforms);
			memorySize += GraphicsHelper.GetGraphicsBufferSize(input.clusterSplines);
			memorySize += GraphicsHelper.GetGraphicsBufferSize(input.customClustersData);

            return memorySize;
        }
	}
}
