/*
 * Takes a snapshot of the mesh streamer's state as plain structs and formats it as rich text. The
 * outer Generate copies the streamer's LOD and mesh counters and its total memory, and has the
 * allocator struct build its own snapshot. That snapshot reads the current index and vertex
 * buffers and gathers an offset-allocator report for each. The allocator reports count elements,
 * so each size is multiplied by the buffer's stride to get bytes before it is printed. The
 * ToString methods nest in the same order: header and counters, then allocator totals, then one
 * block for each buffer.
 */
using System;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;

namespace Drasario.Graphics.ClusterInstancing
{
    public struct ClusterMeshStreamerDebugStatistics
    {
        public struct GraphicsOffsetAllocatorDebugStatistics
		{
			public GraphicsOffsetAllocator.StorageReport report;
			public GraphicsOffsetAllocator.StorageReportFull freeRegions;
			/// <summary>
			/// Element size in bytes, used to turn the allocator's element counts into byte sizes.
			/// </summary>
			public uint stride;

			public static GraphicsOffsetAllocatorDebugStatistics Generate(in GraphicsOffsetAllocator allocator, uint stride)
			{
				GraphicsOffsetAllocatorDebugStatistics statistics;
				statistics.report = GraphicsOffsetAllocator.Report(allocator);
				statistics.freeRegions = GraphicsOffsetAllocator.ReportFull(allocator);
				statistics.stride = stride;
				return statistics;
			}
			public static string ToString(in GraphicsOffsetAllocatorDebugStatistics statistics)
			{
				// For example, a size of 1000 with 250 free gives 25.00%. If the size is zero, the
				// float division gives NaN or infinity and does not throw.
				float freePercentage = ((float)statistics.report.totalFreeSpace * 100.0f) / (float)statistics.report.size;
				// With a stride of 4, a size of 1000 prints as 4000 bytes and 250 free as 1000
				// bytes.
				return  "\t\tSize: " + GraphicsHelper.MemoryToString(statistics.report.size * statistics.stride) + "\n" +
						"\t\tFree Size: " + GraphicsHelper.MemoryToString(statistics.report.totalFreeSpace * statistics.stride) + "\n" +
						string.Format("\t\tFree Percentage: {0:0.00}%\n", freePercentage) +
						"\t\tLargest Free Region: " + GraphicsHelper.MemoryToString(statistics.report.largestFreeRegion * statistics.stride) + "\n" +
						string.Format("\t\tFree Blocks: {0}\n", statistics.freeRegions.freeRegionsTotalCount) +
						string.Format("\t\tFragmentation Percentage: {0:0.00}%\n", statistics.report.fragmentationPercentage);
			}
		}

        public struct ClusterMeshStreamerAllocatorDebugStatistics
        {
            public bool preloadAll;
			public GraphicsOffsetAllocatorDebugStatistics indexBuffer;
			public GraphicsOffsetAllocatorDebugStatistics vertexBuffer;
			public uint errorsCount;
			public uint requiredBufferSizeInBytes;
			public uint defragmentationsCount;
			public uint defragmentationsErrorsCount;

			public static ClusterMeshStreamerAllocatorDebugStatistics Generate(in ClusterMeshStreamerAllocator allocator)
			{
				ClusterMeshStreamerAllocatorDebugStatistics statistics;

                // GetCurrent returns by ref, so these statistics read the live current buffer of
                // each pair and not a copy.
                ref var indices = ref ClusterMeshStreamerAllocator.InternalDefragmentedBuffer.GetCurrent(allocator.indices);
				ref var vertices = ref ClusterMeshStreamerAllocator.InternalDefragmentedBuffer.GetCurrent(allocator.vertices);
				
                statistics.preloadAll = allocator.settings.preloadAll;

				statistics.indexBuffer = GraphicsOffsetAllocatorDebugStatistics.Generate(indices.allocator, (uint)indices.graphicsBuffer.stride);
				statistics.vertexBuffer = GraphicsOffsetAllocatorDebugStatistics.Generate(vertices.allocator, (uint)vertices.graphicsBuffer.stride);

				statistics.errorsCount = allocator.errorsCount;
				statistics.requiredBufferSizeInBytes = allocator.requiredBufferSizeInBytes;
				statistics.defragmentationsCount = allocator.defragmentationsCount;
				statistics.defragmentationsErrorsCount = allocator.defragmentationsErrorsCount;

				// When everything is preloaded, the size is replaced by the real buffer bytes. For
				// example, 3000 indices of 4 bytes and 1000 vertices of 32 bytes give 12000 +
				// 32000 = 44000.
				if (statistics.preloadAll)
				{
					statistics.requiredBufferSizeInBytes = (uint)(indices.graphicsBuffer.count * indices.graphicsBuffer.stride + vertices.graphicsBuffer.count * vertices.graphicsBuffer.stride);
				}

				return statistics;
			}

			public static string ToString(in ClusterMeshStreamerAllocatorDebugStatistics statistics)
			{
				// In preload mode only the total buffer size is printed; allocator and error
				// details are left out.
				if (statistics.preloadAll)
				{
					return "Mesh Buffer Size: " + GraphicsHelper.MemoryToString(statistics.requiredBufferSizeInBytes) + "\n";
				}

                return "Index Buffer:\n" +
					GraphicsOffsetAllocatorDebugStatistics.ToString(statistics.indexBuffer) +
					"Vertex Buffer:\n" +
					GraphicsOffsetAllocatorDebugStatistics.ToString(statistics.vertexBuffer) +
					"Required Buffer Size: " + GraphicsHelper.MemoryToString(statistics.requiredBufferSizeInBytes) + "\n" +
					string.Format("Errors: {0}\n", statistics.errorsCount) +
					string.Format("Defragmentations: {0}\n", statistics.defragmentationsCount) +
					string.Format("Defragmentation Errors: {0}\n", statistics.defragmentationsErrorsCount);
			}
		}

		public uint visibleLODsCount;
        public int loadedLODsCount;
		public int loadedMeshesCount;
		public ClusterMeshStreamerAllocatorDebugStatistics allocatorStatistics;
        /// <summary>
        /// This is the value that ClusterComponentDebug.GenerateTotalMemory adds into the total
        /// video memory.
        /// </summary>
        public ulong totalMemorySize;

		public static ClusterMeshStreamerDebugStatistics Generate(in ClusterMeshStreamer streamer)
		{
			ClusterMeshStreamerDebugStatistics statistics;

			statistics.visibleLODsCount = streamer.visibleLODsCount;
			statistics.loadedLODsCount = streamer.loadedLODsCount;
			statistics.loadedMeshesCount = streamer.loadedMeshesCount;
			
			statistics.allocatorStatistics = ClusterMeshStreamerAllocatorDebugStatistics.Generate(streamer.allocator);

			statistics.totalMemorySize = ClusterMeshStreamer.GetTotalMemorySize(streamer);

			return statistics;
		}

		public static string ToString(in ClusterMeshStreamerDebugStatistics statistics)
		{
			// Bold orange header, then memory and counters, then the allocator section.
			return  "<b><color=#FFA500>Meshes</color></b>\n" +
					"Mesh Memory: " + GraphicsHelper.MemoryToString(statistics.totalMemorySize) + "\n" +
					string.Format("Visible LODs Count: {0}\n", statistics.visibleLODsCount) +
                    string.Format("Loaded LODs Count: {0}\n", statistics.loadedLODsCount) +
                    string.Format("Loaded Meshes Count: {0}\n", statistics.loadedMeshesCount) +
					ClusterMeshStreamerAllocatorDebugStatistics.ToString(statistics.allocatorStatistics);
		}
    }
}
