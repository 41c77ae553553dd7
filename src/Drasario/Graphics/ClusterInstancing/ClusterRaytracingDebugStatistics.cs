/*
 * Builds a snapshot of ray-tracing renderer counts and estimated memory for a debug overlay, then
 * formats it as rich text. Generate reads live allocation counts from the pool allocators. It
 * derives CPU memory from allocator capacities multiplied by element sizes, so that figure follows
 * capacity, not current use. ToString only formats the result.
 */
using Drasario.Graphics.ClusterInstancing;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Drasario.Graphics.ClusterInstancing
{
    public struct ClusterRaytracingDebugStatistics
    {
        public uint culledRenderersCount;
        public uint visibleRenderersCount;
        public uint maxRenderersCount;
        public uint pendingRequestCount;

        // Memory
        public ulong nativeCpuMemory;
        public ulong gpuSharedMemory;
        public ulong gpuVideoMemory;

        public static ClusterRaytracingDebugStatistics Generate(in ClusterInstancingRaytracing raytracing)
        {
            var stats = new ClusterRaytracingDebugStatistics
            {
                culledRenderersCount = GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle>.AllocatedCount(in raytracing.renderersToAddInAs),
                visibleRenderersCount = GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle>.AllocatedCount(in raytracing.renderersResidentInAs),
                pendingRequestCount = GraphicsManagedPoolAllocator<ClusterInstancingRaytracing.GpuBatchRequestCallback>.AllocatedCount(in raytracing.gpuBatchRequests)
            };

            uint maxRendererCount = raytracing.renderers.allocator.count;
            uint maxCallbackCount = raytracing.gpuBatchRequests.allocator.count;

            stats.maxRenderersCount = maxRendererCount;

            // Native CPU Memory
            {
                ulong cpuMemory = 0;
                // Each renderer slot costs one RaytracingRenderer plus one int. With 1000 slots
                // and a 4-byte int, that is 1000 × (SizeOf<RaytracingRenderer> + 4) bytes.
                cpuMemory += maxRendererCount * ((ulong)UnsafeUtility.SizeOf<ClusterInstancingRaytracing.RaytracingRenderer>() + (ulong)UnsafeUtility.SizeOf<int>());
                cpuMemory += maxRendererCount * (ulong)UnsafeUtility.SizeOf<ClusterInstancingRaytracing.PendingRemovedRenderer>();
                cpuMemory += maxRendererCount * (ulong)UnsafeUtility.SizeOf<GraphicsIndexAllocator.AllocationHandle>();
                // One allocation handle plus three uints per renderer slot.
                cpuMemory += maxRendererCount * ((ulong)UnsafeUtility.SizeOf<GraphicsIndexAllocator.AllocationHandle>() + (ulong)UnsafeUtility.SizeOf<uint>() * 3);
                // The instance size is counted twice for every instance slot up to
                // instanceMaxCount.
                cpuMemory += raytracing.instanceMaxCount * (ulong)UnsafeUtility.SizeOf<ClusterInstancingRaytracing.RaytracingInstance>() * 2;
                // A fixed entry count, independent of the renderer capacity.
                cpuMemory += 4096ul * (ulong)UnsafeUtility.SizeOf<ClusterInstancingRaytracing.VisibleRenderer>();
                cpuMemory += maxCallbackCount * (ulong)UnsafeUtility.SizeOf<GraphicsIndexAllocator.AllocationHandle>();

                stats.nativeCpuMemory = cpuMemory;
            }

            // Video Memory
            ulong uploadBufferVideoMemorySize = 0;
            {
                // The upload buffer size is reported under shared and video memory both, and under
                // CPU memory as well when it keeps a RAM copy, so these totals overlap.
                var videoUploadBuffer = GraphicsUploadBuffer.GetVideoGraphicsBuffer(in raytracing.uploadBuffer);
                uploadBufferVideoMemorySize = GraphicsHelper.GetGraphicsBufferSize(in videoUploadBuffer);
                // A nonzero masked result means UseRAM is set, and the same byte count is then
                // added to CPU memory as well.
                if ((raytracing.uploadBuffer.flags & GraphicsUploadBuffer.Flags.UseRAM) > 0)
                    stats.nativeCpuMemory += uploadBufferVideoMemorySize;
                stats.gpuSharedMemory = uploadBufferVideoMemorySize;
                stats.gpuVideoMemory = uploadBufferVideoMemorySize;

            }

            return stats;
        }

        public static string ToString(in ClusterRaytracingDebugStatistics stats)
        {
            // Each renderer count is shown against maxRenderersCount through ColorizeValue, and
            // memory values go through MemoryToString.
            return
                "<b><color=#FFA500>Raytracing</color></b>\n"
                + ClusterComponentDebug.ColorizeValue("Culled Renderers Count", stats.culledRenderersCount, stats.maxRenderersCount)
                + ClusterComponentDebug.ColorizeValue($"Acceleration Structure Renderers Count", stats.visibleRenderersCount, stats.maxRenderersCount)
                + $"Pending GPU Requests Count : {stats.pendingRequestCount}\n"
                + $"CPU Memory: {GraphicsHelper.MemoryToString(stats.nativeCpuMemory)}\n"
                + $"GPU Shared Memory: {GraphicsHelper.MemoryToString(stats.gpuSharedMemory)}\n"
                + $"GPU Video Memory: {GraphicsHelper.MemoryToString(stats.gpuVideoMemory)}\n";
        }
    }
}
