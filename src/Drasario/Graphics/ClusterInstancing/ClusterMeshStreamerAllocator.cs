/*
 * Places cluster mesh index and vertex data in GPU buffers and keeps a per-mesh GPU table of where
 * each mesh's indices and vertices start. With preloadAll, every mesh gets a fixed, back-to-back
 * range computed once from the asset data, and uploads are written straight into the buffers.
 * Otherwise each mesh takes a range from an offset allocator when Allocate is called, its data
 * uploads are queued on an owned command buffer, and Update runs that queue each frame and, when
 * space runs short, logs an error or compacts the data into a second buffer. Changed offsets wait
 * in a CPU queue until a compute shader copies them into the per-mesh table. The first index
 * buffer and the first vertex buffer are static, so allocator instances share them; they only grow
 * and are never released by Dispose.
 */
using Drasario.Common;
using System;
using System.Runtime.CompilerServices;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;

using Unity.Collections;

namespace Drasario.Graphics.ClusterInstancing
{
    public struct ClusterMeshStreamerAllocator
    {
        /// <summary>
        /// Pairs a GPU buffer with an offset allocator counted in elements, not bytes, and keeps
        /// one allocation handle per mesh index. Invalid marks a mesh that has no range in this
        /// buffer.
        /// </summary>
        public struct InternalBuffer
        {
            public GraphicsBuffer graphicsBuffer;

            public GraphicsOffsetAllocator allocator;

            public GraphicsOffsetAllocator.AllocationHandle[] allocations;

            public static InternalBuffer Create(GraphicsBuffer.Target target, uint count, uint size, uint meshCount)
            {
                InternalBuffer buffer = new InternalBuffer();
                // The buffer and its allocator are both sized to count elements, so every offset
                // the allocator returns fits in the buffer.
                buffer.graphicsBuffer = new GraphicsBuffer(target, (int)count, (int)size);
                buffer.graphicsBuffer.name = "ClusterMeshStreamer.InternalBuffer";
                buffer.allocator = GraphicsOffsetAllocator.Create(count, 1024 * 128);

                buffer.allocations = new GraphicsOffsetAllocator.AllocationHandle[meshCount];
                // Every mesh starts without a range; the loops in Defragment skip meshes whose
                // handle is still Invalid.
                for (uint meshIndex = 0; meshIndex < meshCount; meshIndex++) buffer.allocations[meshIndex] = GraphicsOffsetAllocator.AllocationHandle.Invalid;

                return buffer;
            }

            /// <summary>
            /// Wraps a buffer created elsewhere. Its element count should be at least count,
            /// because the allocator hands out offsets up to count. Dispose would still release the
            /// wrapped buffer, which is why the outer Dispose clears that reference first.
            /// </summary>
            public static InternalBuffer Create(GraphicsBuffer existingBuffer, uint count, uint meshCount)
            {
                InternalBuffer buffer = new InternalBuffer();
                buffer.graphicsBuffer = existingBuffer;
                buffer.allocator = GraphicsOffsetAllocator.Create(count, 1024 * 128);

                buffer.allocations = new GraphicsOffsetAllocator.AllocationHandle[meshCount];
                for (uint meshIndex = 0; meshIndex < meshCount; meshIndex++) buffer.allocations[meshIndex] = GraphicsOffsetAllocator.AllocationHandle.Invalid;

                return buffer;
            }

            public static void Dispose(ref InternalBuffer buffer)
            {
                GraphicsHelper.ReleaseGraphicsBuffer(ref buffer.graphicsBuffer);
                GraphicsOffsetAllocator.Dispose(ref buffer.allocator);
                buffer.allocations = null;
            }
        }

        /// <summary>
        /// Holds two InternalBuffers in a ping-pong pair. currentId is the one that holds live
        /// data. Defragment packs that data into nextId and then swaps the two ids.
        /// </summary>
        public struct InternalDefragmentedBuffer
        {
            public uint currentId;
            public uint nextId;
            public InternalBuffer[] buffers;

            public static InternalDefragmentedBuffer Create(
                GraphicsBuffer.Target target, uint count, uint size, uint meshCount, bool preloadAll)
            {
                // One buffer is enough when all data is preloaded, because nothing is compacted.
                // With a single buffer nextId still reads 1, so GetNext and Defragment would index
                // past the array.
                uint bufferCount = preloadAll ? 1u : 2u;

                InternalDefragmentedBuffer iBuffer = new InternalDefragmentedBuffer();
                iBuffer.currentId = 0;
                iBuffer.nextId = 1;
                iBuffer.buffers = new InternalBuffer[bufferCount];
                for (uint bufferIndex = 0; bufferIndex < bufferCount; bufferIndex++)
                {
                    iBuffer.buffers[bufferIndex] = InternalBuffer.Create(target, count, size, meshCount);
                }
                return iBuffer;
            }

            public static void Dispose(ref InternalDefragmentedBuffer buffer)
            {
                if (buffer.buffers != null)
                {
                    uint bufferCount = (uint)buffer.buffers.Length;
                    for (uint bufferIndex = 0; bufferIndex < bufferCount; bufferIndex++)
                    {
                        InternalBuffer.Dispose(ref buffer.buffers[bufferIndex]);
                    }
                    buffer.buffers = null;
                }
            }

            /// <summary>
            /// Returns a reference into the array, so changes the caller makes to the allocator or
            /// to the handles persist. The in parameter only makes the array reference read-only,
            /// not its elements.
            /// </summary>
            public static ref InternalBuffer GetCurrent(in InternalDefragmentedBuffer buffer)
            {
                return ref buffer.buffers[buffer.currentId];
            }

            private static ref InternalBuffer GetNext(in InternalDefragmentedBuffer buffer)
            {
                return ref buffer.buffers[buffer.nextId];
            }

            public static float GetFragmentationPercentage(in InternalDefragmentedBuffer buffer)
            {
                // var stores a copy of the struct, which is enough here because the copy is only
                // read.
                var current = GetCurrent(buffer);
                var report = GraphicsOffsetAllocator.Report(current.allocator);
                return report.fragmentationPercentage;
            }

            /// <summary>
            /// Asks the offset allocator to plan a packed layout of the current allocations inside
            /// the next buffer's allocator and handles. It gets back a list of blocks, each with a
            /// source offset, a destination offset and a size. It then records one GPU copy per
            /// block and swaps current and next. If planning fails it returns false with no copies
            /// recorded and no swap.
            /// </summary>
            public static bool Defragment(
                ref InternalDefragmentedBuffer buffer,
                GraphicsOffsetAllocator.DefragmentedBlock[] blocks,
                GraphicsOffsetAllocator.DefragmentedBlock[] scratchBlocks,
                in ClusterMeshStreamerShader shader, CommandBuffer cmdBuffer)
            {
                ref InternalBuffer current = ref GetCurrent(buffer);
                ref InternalBuffer next = ref GetNext(buffer);
                if (!GraphicsOffsetAllocator.Defragment(
                    current.allocator, current.allocations, ref next.allocator, next.allocations,
                    blocks, scratchBlocks, out uint blocksCount))
                {
                    return false;
                }

                // The copies are only recorded into cmdBuffer, so the data moves when the caller
                // executes that buffer.
                for (uint blockIndex = 0; blockIndex < blocksCount; blockIndex++)
                {
                    ClusterMeshStreamerShader.CopyBuffer(
                        shader, cmdBuffer,
                        current.graphicsBuffer, blocks[blockIndex].offset,
                        next.graphicsBuffer, blocks[blockIndex].defragmentedOffset,
                        blocks[blockIndex].size);
                }

                // Swaps the two roles: ids 0 and 1 become 1 and 0, and the buffer that was just
                // filled becomes current.
                buffer.currentId = (buffer.currentId + 1) % 2;
                buffer.nextId = (buffer.nextId + 1) % 2;
                return true;
            }
        }

        /// <summary>
        /// One pending entry for the per-mesh offset table. The GPU stride of the upload buffer
        /// comes from SizeOf of this struct, so its fields define the layout the shader receives.
        /// </summary>
        public struct MeshesUploadOffset
        {
            public uint meshIndex;
            public IndexVertexOffset offset;
        }

        /// <summary>
        /// bufferSizeInBytes only sizes the streaming buffers. maxFragmentationPercentage is the
        /// threshold Update checks before it defragments. maxOffsetUploadRequestsCount is the
        /// capacity of the queue of pending offsets.
        /// </summary>
        public struct Settings
        {
            public bool preloadAll;
            public uint bufferSizeInBytes;
            public uint maxFragmentationPercentage;
            public uint maxOffsetUploadRequestsCount;
        }

        public Settings settings;
        /// <summary>
        /// Counted in 32-bit words: the stride in bytes divided by 4.
        /// </summary>
        public uint vertexStride;
        /// <summary>
        /// GPU table with one 8-byte IndexVertexOffset per mesh, filled by the compute shader or,
        /// in preload mode, once from preloadedIndexVertexOffsets.
        /// </summary>
        public GraphicsBuffer indexVertexOffsets;
        /// <summary>
        /// Number of valid entries at the front of meshesUploadOffsets that have not yet reached
        /// the GPU.
        /// </summary>
        public uint meshesUploadOffsetsCount;
        public MeshesUploadOffset[] meshesUploadOffsets;
        public GraphicsBuffer meshesUploadOffsetsBuffer;
        /// <summary>
        /// Non-null only in preload mode. Allocate, Free and the two upload methods test it to
        /// choose between the preload and the streaming path.
        /// </summary>
        public IndexVertexOffset[] preloadedIndexVertexOffsets;
        public bool preloadedIndexVertexOffsetsUploaded;
        /// <summary>
        /// Owned by this allocator. In streaming mode UploadIndexData and UploadVertexData queue
        /// their writes here, and UploadMeshes executes and clears them.
        /// </summary>
        public CommandBuffer commandBuffer;
        public InternalDefragmentedBuffer indices;
        public InternalDefragmentedBuffer vertices;
        public GraphicsOffsetAllocator.DefragmentedBlock[] defragmentedBlocks;
        public GraphicsOffsetAllocator.DefragmentedBlock[] scratchDefragmentedBlocks;
        public uint errorsCount;
        /// <summary>
        /// Largest byte size ever needed, as measured by Update with ComputeRequiredSizeInBytes.
        /// </summary>
        public uint requiredBufferSizeInBytes;
        public uint defragmentationsCount;
        public uint defragmentationsErrorsCount;

        /// <summary>
        /// Adds the sizes of both GPU tables and of every index and vertex buffer, including the
        /// shared ones at index 0. It walks both arrays with one counter, so it relies on indices
        /// and vertices having the same buffer count, as Create ensures. Because it reads
        /// buffers.Length, it must run before Dispose sets the arrays to null.
        /// </summary>
        public static ulong GetTotalMemorySize(in ClusterMeshStreamerAllocator allocator)
        {
            ulong totalSize = GraphicsHelper.GetGraphicsBufferSize(allocator.indexVertexOffsets)
                + GraphicsHelper.GetGraphicsBufferSize(allocator.meshesUploadOffsetsBuffer);
            int bufferCount = allocator.indices.buffers.Length;
            for (var i = 0; i < bufferCount; i++)
            {
                totalSize += GraphicsHelper.GetGraphicsBufferSize(allocator.indices.buffers[i].graphicsBuffer);
                totalSize += GraphicsHelper.GetGraphicsBufferSize(allocator.vertices.buffers[i].graphicsBuffer);
            }
            return totalSize;
        }


        /// <summary>
        /// Create splits its byte budget so that there are three indices per vertex, and
        /// ComputeRequiredSizeInBytes measures demand at the same ratio.
        /// </summary>
        private static readonly uint IndicesPerVertexCount = 3;

        /// <summary>
        /// Shared by every instance and reused across Create calls. They are replaced by larger
        /// buffers only when a new allocator needs more elements.
        /// </summary>
        private static GraphicsBuffer s_indicesGraphicsBuffer = null;
        private static GraphicsBuffer s_verticesGraphicsBuffer = null;

        /// <summary>
        /// meshAssetData must point to meshCount entries when preloadAll is set. Worked example for
        /// the streaming sizing: with bufferSizeInBytes 1,048,576 and a 32-byte vertex,
        /// vertexStride is 8 words and vertexCount is 262,144 / 11 = 23,831, so indexCount is
        /// 71,493. That gives 71,493*4 + 23,831*32 = 1,048,564 bytes, which fits the budget.
        /// </summary>
        public unsafe static ClusterMeshStreamerAllocator Create(
            uint meshCount, uint vertexStrideInBytes, in Settings settings, ClusterMeshAssetData* meshAssetData
        )
        {
            uint bufferSizeInBytes = settings.bufferSizeInBytes;
            uint vertexStride = vertexStrideInBytes / 4;
            uint vertexCount = bufferSizeInBytes / 4 / (vertexStride + IndicesPerVertexCount);
            uint indexCount = vertexCount * IndicesPerVertexCount;

            var allocator = new ClusterMeshStreamerAllocator();
            allocator.errorsCount = 0;
            allocator.requiredBufferSizeInBytes = 0;
            allocator.defragmentationsCount = 0;
            allocator.defragmentationsErrorsCount = 0;
            allocator.commandBuffer = new CommandBuffer();

            allocator.settings = settings;
            allocator.vertexStride = vertexStride;
            allocator.preloadedIndexVertexOffsetsUploaded = false;
            allocator.preloadedIndexVertexOffsets = null;

            // Replaces the budget-based counts with the exact totals of all meshes, so the buffers
            // hold every mesh back to back.
            if (settings.preloadAll)
            {
                allocator.preloadedIndexVertexOffsets = ComputeMeshesOffsets(
                   meshAssetData, meshCount, out indexCount, out vertexCount );
            }

            // Streaming mode is still built below; it is only reported as an error each time
            // Create runs.
            if (!settings.preloadAll)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(
                    "ClusterMeshStreamerAllocator",
                    "\"Preload all\" should be activated on all the tracks of this project",
                    null);
            }

            // A shared buffer that is already larger is kept as it is. The allocator created below
            // still only covers indexCount elements of it.
            if (
                s_indicesGraphicsBuffer == null
                || s_indicesGraphicsBuffer.count < indexCount
            )
            {
                if (s_indicesGraphicsBuffer != null) GraphicsHelper.ReleaseGraphicsBuffer(ref s_indicesGraphicsBuffer);

                s_indicesGraphicsBuffer = new GraphicsBuffer(
                    UnityEngine.GraphicsBuffer.Target.Structured, (int)indexCount, 4);
                s_indicesGraphicsBuffer.name = "ClusterMeshStreamer.SharedIndicesBuffer";
            }

            if (
                s_verticesGraphicsBuffer == null
                || s_verticesGraphicsBuffer.count < vertexCount
            )
            {
                if (s_verticesGraphicsBuffer != null) GraphicsHelper.ReleaseGraphicsBuffer(ref s_verticesGraphicsBuffer);

                // Raw buffer whose element size is the full vertex stride in bytes, so its count
                // is a number of vertices.
                s_verticesGraphicsBuffer = new GraphicsBuffer(
                    UnityEngine.GraphicsBuffer.Target.Raw, (int)vertexCount, (int)vertexStrideInBytes);
                s_verticesGraphicsBuffer.name = "ClusterMeshStreamer.SharedVerticesBuffer";
            }

            // The first InternalBuffer is built around the shared buffer. Streaming adds a second,
            // owned buffer, since Defragment reads buffers[nextId] and needs two buffers.
            allocator.indices = new InternalDefragmentedBuffer {
                currentId = 0,
                nextId = 1,
                buffers = settings.preloadAll ? new InternalBuffer[] {
                    InternalBuffer.Create(s_indicesGraphicsBuffer, indexCount, meshCount),
                } : new InternalBuffer[] {
                    InternalBuffer.Create(s_indicesGraphicsBuffer, indexCount, meshCount),
                    InternalBuffer.Create(GraphicsBuffer.Target.Structured, indexCount, 4, meshCount),
                }
            };

             // Same layout as the index pair, with vertex-sized elements, so both pairs always
             // have equal buffer counts.
             allocator.vertices = new InternalDefragmentedBuffer {
                currentId = 0,
                nextId = 1,
                buffers = settings.preloadAll ? new InternalBuffer[] {
                    InternalBuffer.Create(s_verticesGraphicsBuffer, vertexCount, meshCount),
                } : new InternalBuffer[] {
                    InternalBuffer.Create(s_verticesGraphicsBuffer, vertexCount, meshCount),
                    InternalBuffer.Create(GraphicsBuffer.Target.Raw, vertexCount, vertexStrideInBytes, meshCount),
                }
            };

            // One entry per mesh, the most allocations a buffer can track, since each allocations
            // array has meshCount slots. Defragment also uses this length as the mesh count when
            // it loops.
            allocator.defragmentedBlocks = new GraphicsOffsetAllocator.DefragmentedBlock[meshCount];
            allocator.scratchDefragmentedBlocks = new GraphicsOffsetAllocator.DefragmentedBlock[meshCount];

            allocator.indexVertexOffsets = new GraphicsBuffer( GraphicsBuffer.Target.Structured, (int)meshCount, 8 );
            allocator.indexVertexOffsets.name = "ClusterMeshStreamer.IndexVertexOffsets";
            
            allocator.meshesUploadOffsetsCount = 0;
            allocator.meshesUploadOffsets = new MeshesUploadOffset[settings.maxOffsetUploadRequestsCount];

            // Staging buffer that ApplyGPUMeshesOffsets fills from meshesUploadOffsets before the
            // shader scatters the entries into indexVertexOffsets.
            allocator.meshesUploadOffsetsBuffer = new GraphicsBuffer(
                 GraphicsBuffer.Target.Structured, 
                 (int)settings.maxOffsetUploadRequestsCount, 
                 UnsafeUtility.SizeOf<MeshesUploadOffset>()
                 );
            allocator.meshesUploadOffsetsBuffer.name = "ClusterMeshStreamer.MeshesUploadOffsetsBuffer";

            return allocator;
        }

        public static void Dispose(ref ClusterMeshStreamerAllocator allocator)
        {
            // The shared graphics buffers at index 0 are cleared first so the dispose below does
            // not release the static shared buffers, which later allocators reuse.
            if (allocator.indices.buffers != null)
            {
                allocator.indices.buffers[0].graphicsBuffer = null;
            }
            if (allocator.vertices.buffers != null)
            {
                allocator.vertices.buffers[0].graphicsBuffer = null;
            }
            InternalDefragmentedBuffer.Dispose(ref allocator.indices);
            InternalDefragmentedBuffer.Dispose(ref allocator.vertices);

            allocator.defragmentedBlocks = null;
            allocator.scratchDefragmentedBlocks = null;

            GraphicsHelper.ReleaseGraphicsBuffer(ref allocator.indexVertexOffsets);
            GraphicsHelper.ReleaseGraphicsBuffer(ref allocator.meshesUploadOffsetsBuffer);
            allocator.meshesUploadOffsets = null;

            // The null check and reset let a second Dispose skip the command buffer.
            if (allocator.commandBuffer != null)
            {
                allocator.commandBuffer.Release();
                allocator.commandBuffer = null;
            }
        }

        /// <summary>
        /// In preload mode, meshIndex and count are ignored. The first call queues the whole
        /// precomputed offset table on cmdBuffer, and every call returns true. In streaming mode,
        /// Allocate is called on neither allocator unless PrepareAllocate succeeds for both indices
        /// and vertices, so a vertex shortage does not leave an index range taken here.
        /// </summary>
        public unsafe static bool Allocate(
            ref ClusterMeshStreamerAllocator allocator, uint meshIndex,
            IndexVertexCount count, in ClusterMeshStreamerShader shader, CommandBuffer cmdBuffer)
        {
            if (allocator.preloadedIndexVertexOffsets != null)
            {
                if (!allocator.preloadedIndexVertexOffsetsUploaded)
                {
                    cmdBuffer.SetBufferData(allocator.indexVertexOffsets, allocator.preloadedIndexVertexOffsets);
                    allocator.preloadedIndexVertexOffsetsUploaded = true;
                }
                return true;
            }

            ref InternalBuffer indices = ref InternalDefragmentedBuffer.GetCurrent(in allocator.indices);
            ref InternalBuffer vertices = ref InternalDefragmentedBuffer.GetCurrent(in allocator.vertices);
            if (!GraphicsOffsetAllocator.PrepareAllocate(ref indices.allocator, count.indexCount, out GraphicsOffsetAllocator.AllocationIndex indicesAllocationIndex)
                || !GraphicsOffsetAllocator.PrepareAllocate(ref vertices.allocator, count.vertexCount, out GraphicsOffsetAllocator.AllocationIndex verticesAllocationIndex))
            {
                return false;
            }
            GraphicsOffsetAllocator.AllocationHandle indicesAllocation =
                GraphicsOffsetAllocator.Allocate(ref indices.allocator, count.indexCount, indicesAllocationIndex);
            GraphicsOffsetAllocator.AllocationHandle verticesAllocation =
                GraphicsOffsetAllocator.Allocate(ref vertices.allocator, count.vertexCount, verticesAllocationIndex);
            // Any earlier handle for this mesh is overwritten, so a mesh must be freed before it
            // is allocated again.
            indices.allocations[meshIndex] = indicesAllocation;
            vertices.allocations[meshIndex] = verticesAllocation;

            IndexVertexOffset offset = new IndexVertexOffset
            {
                indexOffset = indicesAllocation.offset,
                vertexOffset = verticesAllocation.offset
            };
            // The new offset is only queued. It reaches the GPU table at the next
            // ApplyGPUMeshesOffsets, which runs from Update, from Defragment, or when the queue is
            // full.
            SetGPUMeshOffset(ref allocator, shader, cmdBuffer, meshIndex, offset);
            return true;
        }

        /// <summary>
        /// Does nothing in preload mode. In streaming mode it returns both ranges and marks the
        /// handles Invalid, so Defragment stops moving or re-publishing this mesh.
        /// </summary>
        public static void Free(ref ClusterMeshStreamerAllocator allocator, uint meshIndex)
        {
            if (allocator.preloadedIndexVertexOffsets != null) return;

            ref InternalBuffer indices = ref InternalDefragmentedBuffer.GetCurrent(in allocator.indices);
            ref InternalBuffer vertices = ref InternalDefragmentedBuffer.GetCurrent(in allocator.vertices);
            GraphicsOffsetAllocator.Free(ref indices.allocator, indices.allocations[meshIndex]);
            GraphicsOffsetAllocator.Free(ref vertices.allocator, vertices.allocations[meshIndex]);
            indices.allocations[meshIndex] = GraphicsOffsetAllocator.AllocationHandle.Invalid;
            vertices.allocations[meshIndex] = GraphicsOffsetAllocator.AllocationHandle.Invalid;
        }

        /// <summary>
        /// Runs the data writes queued by the upload methods on the render context, clears the
        /// owned command buffer for reuse, and then records the pending offset updates into the
        /// caller's cmdBuffer.
        /// </summary>
        public static void UploadMeshes(ref ClusterMeshStreamerAllocator allocator, in ScriptableRenderContext context, in ClusterMeshStreamerShader shader, CommandBuffer cmdBuffer)
        {
            context.ExecuteCommandBuffer(allocator.commandBuffer);
            allocator.commandBuffer.Clear();
            ApplyGPUMeshesOffsets(ref allocator, shader, cmdBuffer);
        }

        /// <summary>
        /// Raises whichever count is short of the 3:1 ratio before converting to bytes, matching
        /// how Create splits its budget. Example: 300 indices and 50 vertices leave the indices
        /// unchanged, raise vertices to 100, and with a 32-byte stride give 1,200 + 3,200 = 4,400
        /// bytes.
        /// </summary>
        private static uint ComputeRequiredSizeInBytes(ref ClusterMeshStreamerAllocator allocator, uint indexCount, uint vertexCount)
        {
            if (indexCount < vertexCount * IndicesPerVertexCount)
            {
                indexCount = vertexCount * IndicesPerVertexCount;
            }
            if (vertexCount < indexCount / IndicesPerVertexCount)
            {
                vertexCount = indexCount / IndicesPerVertexCount;
            }
            ref InternalBuffer vertices = ref InternalDefragmentedBuffer.GetCurrent(in allocator.vertices);
            return indexCount * 4 + vertexCount * (uint)vertices.graphicsBuffer.stride;
        }

        /// <summary>
        /// Meant to run each frame. requiredCount is how much space the caller still needs; zero
        /// for both counts skips every check.
        /// </summary>
        public static void Update(
            ref ClusterMeshStreamerAllocator allocator, in ScriptableRenderContext context, IndexVertexCount requiredCount,
            in ClusterMeshStreamerShader shader, CommandBuffer cmdBuffer)
        {
            // Queued writes are executed before any defragmentation below, so they land at the
            // offsets that were current when they were queued.
            UploadMeshes(ref allocator, context, shader, cmdBuffer);

            ref var indicesBuffer = ref InternalDefragmentedBuffer.GetCurrent(allocator.indices);
            ref var verticesBuffer = ref InternalDefragmentedBuffer.GetCurrent(allocator.vertices);
            // Used elements are the allocator size minus its free size.
            uint indicesBufferCount = GraphicsOffsetAllocator.GetSize(indicesBuffer.allocator) - GraphicsOffsetAllocator.GetFreeSize(indicesBuffer.allocator);
            uint verticesBufferCount = GraphicsOffsetAllocator.GetSize(verticesBuffer.allocator) - GraphicsOffsetAllocator.GetFreeSize(verticesBuffer.allocator);
            uint requiredSize = ComputeRequiredSizeInBytes(
                ref allocator, indicesBufferCount, verticesBufferCount);
            if (requiredSize > allocator.requiredBufferSizeInBytes)
            {
                allocator.requiredBufferSizeInBytes = requiredSize;
            }

            if (requiredCount.indexCount > 0 || requiredCount.vertexCount > 0)
            {
                if (requiredCount.indexCount > GraphicsOffsetAllocator.GetFreeSize(indicesBuffer.allocator) 
                    || requiredCount.vertexCount > GraphicsOffsetAllocator.GetFreeSize(verticesBuffer.allocator))
                {
                    // size + (required - free) equals used + required. When required is below
                    // free, the uint subtraction wraps, but adding the size wraps back to the same
                    // value. Example: size 1,000, free 100, required 40 gives 940.
                    indicesBufferCount = GraphicsOffsetAllocator.GetSize(indicesBuffer.allocator) + (requiredCount.indexCount - GraphicsOffsetAllocator.GetFreeSize(indicesBuffer.allocator));
                    verticesBufferCount = GraphicsOffsetAllocator.GetSize(verticesBuffer.allocator) + (requiredCount.vertexCount - GraphicsOffsetAllocator.GetFreeSize(verticesBuffer.allocator));
                    requiredSize = ComputeRequiredSizeInBytes(ref allocator, indicesBufferCount, verticesBufferCount);
                    if (requiredSize > allocator.requiredBufferSizeInBytes)
                    {
                        allocator.requiredBufferSizeInBytes = requiredSize;
                    }

                    allocator.errorsCount++;
                    IDrasarioLogger.LogError<GraphicsLogTag>(
                        "ClusterMeshStreamerAllocator",
                        "Buffer is full: check ClusterInstancingDebug for requirements",
                        null);
                }
                else
                {
                    // Here the total free space covers the request, so the remaining problem is
                    // how that space is split up; the worse percentage of the two buffers decides.
                    float fragmentationPercentage = Mathf.Max(
                        InternalDefragmentedBuffer.GetFragmentationPercentage(allocator.indices),
                        InternalDefragmentedBuffer.GetFragmentationPercentage(allocator.vertices));
                    // Below the threshold, compacting would gain little, so the buffer is reported
                    // as too small instead.
                    if (fragmentationPercentage < allocator.settings.maxFragmentationPercentage)
                    {
                        allocator.errorsCount++;
                        IDrasarioLogger.LogError<GraphicsLogTag>(
                            "ClusterMeshStreamerAllocator",
                            "Buffer is nearly full and fragmented a bit [" + fragmentationPercentage.ToString("0.00") + "%], increase buffer size", null);
                    }
                    else
                    {
                        if (Defragment(ref allocator, shader, cmdBuffer))
                        {
                            allocator.defragmentationsCount++;
                        }
                        else
                        {
                            allocator.defragmentationsErrorsCount++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Compacts indices and vertices on their own, reusing the same block arrays; the index
        /// copies are recorded before the vertex call overwrites the arrays. It reads the current
        /// buffers only after both calls, because a successful Defragment swaps which buffer is
        /// current. It returns true only when both sides were compacted.
        /// </summary>
        public static bool Defragment(
            ref ClusterMeshStreamerAllocator allocator, in ClusterMeshStreamerShader shader, CommandBuffer cmdBuffer)
        {
            cmdBuffer.BeginSample("ClusterMeshStreamerAllocator.Defragment");

            bool wereindicesModified = InternalDefragmentedBuffer.Defragment(
                ref allocator.indices, allocator.defragmentedBlocks, allocator.scratchDefragmentedBlocks, shader, cmdBuffer);
            bool wereVerticesModified = InternalDefragmentedBuffer.Defragment(
                ref allocator.vertices, allocator.defragmentedBlocks, allocator.scratchDefragmentedBlocks, shader, cmdBuffer);

            ref var indicesBuffer = ref InternalDefragmentedBuffer.GetCurrent(allocator.indices);
            ref var verticesBuffer = ref InternalDefragmentedBuffer.GetCurrent(allocator.vertices);

            // If either side moved, every mesh that has ranges in both buffers gets its offsets
            // queued again, and they are applied on the same cmdBuffer after the copies. The loop
            // may flush the queue part way through when it fills.
            if (wereindicesModified || wereVerticesModified)
            {
                uint blocksCount = (uint)allocator.defragmentedBlocks.Length;
                for (uint meshIndex = 0; meshIndex < blocksCount; meshIndex++)
                {
                    if (indicesBuffer.allocations[meshIndex].metaData != GraphicsOffsetAllocator.AllocationHandle.Invalid.metaData
                        && verticesBuffer.allocations[meshIndex].metaData != GraphicsOffsetAllocator.AllocationHandle.Invalid.metaData)
                    {
                        IndexVertexOffset newOffset = new IndexVertexOffset {
                            indexOffset = indicesBuffer.allocations[meshIndex].offset,
                            vertexOffset = verticesBuffer.allocations[meshIndex].offset
                        };
                        SetGPUMeshOffset(ref allocator, shader, cmdBuffer, meshIndex, newOffset);
                    }
                }
                ApplyGPUMeshesOffsets(ref allocator, shader, cmdBuffer);
            }
            cmdBuffer.EndSample("ClusterMeshStreamerAllocator.Defragment");
            return wereindicesModified && wereVerticesModified;
        }

        /// <summary>
        /// nativeOffset and sizeInBytes are in bytes. In preload mode the write is immediate, at
        /// byte vertexOffset * stride; for example vertex offset 100 with a 32-byte stride starts
        /// at byte 3,200. The ulong product avoids 32-bit overflow before the cast to int. In
        /// streaming mode the write is queued on the owned command buffer at the mesh's current
        /// allocation, so Allocate must come first.
        /// </summary>
        public static void UploadVertexData(
            ref ClusterMeshStreamerAllocator allocator,
            NativeArray<byte> clusterVertices, uint meshIndex, uint sizeInBytes, uint nativeOffset = 0)
        {
            ref var currentVertices = ref InternalDefragmentedBuffer.GetCurrent(allocator.vertices);

            if (allocator.preloadedIndexVertexOffsets != null)
            {
                currentVertices.graphicsBuffer.SetData(
                    clusterVertices,
                    (int)nativeOffset,
                    (int)((ulong)allocator.preloadedIndexVertexOffsets[meshIndex].vertexOffset*(ulong)currentVertices.graphicsBuffer.stride),
                    (int)sizeInBytes
                );
                return;
            }

            allocator.commandBuffer.BeginSample("ClusterMeshStreamerAllocator.UploadVertexData");
            allocator.commandBuffer.SetBufferData(
                currentVertices.graphicsBuffer,
                clusterVertices,
                (int)nativeOffset,
                (int)((ulong)currentVertices.allocations[meshIndex].offset*(ulong)currentVertices.graphicsBuffer.stride),
                (int)sizeInBytes);

            allocator.commandBuffer.EndSample("ClusterMeshStreamerAllocator.UploadVertexData");
        }

        /// <summary>
        /// Works like UploadVertexData, but the elements are 32-bit indices: the offset is already
        /// an element index, nativeOffset counts uints, and sizeInBytes / 4 gives the number of
        /// indices. In preload mode the write is immediate; in streaming mode it waits for
        /// UploadMeshes.
        /// </summary>
        public static void UploadIndexData(
            ref ClusterMeshStreamerAllocator allocator,
            NativeArray<uint> clusterIndices, uint meshIndex, uint sizeInBytes, uint nativeOffset = 0)
        {
            ref var currentIndices = ref InternalDefragmentedBuffer.GetCurrent(allocator.indices);

            if (allocator.preloadedIndexVertexOffsets != null)
            {
                currentIndices.graphicsBuffer.SetData(
                    clusterIndices,
                    (int)nativeOffset,
                    (int)allocator.preloadedIndexVertexOffsets[meshIndex].indexOffset,
                    (int)(sizeInBytes / 4)
                );
                return;
            }

            allocator.commandBuffer.BeginSample("ClusterMeshStreamerAllocator.UploadIndexData");
            allocator.commandBuffer.SetBufferData(
                currentIndices.graphicsBuffer,
                clusterIndices,
                (int)nativeOffset,
                (int)currentIndices.allocations[meshIndex].offset,
                (int)(sizeInBytes / 4)
            );

            allocator.commandBuffer.EndSample("ClusterMeshStreamerAllocator.UploadIndexData");
        }

        /// <summary>
        /// Does nothing when the queue is empty. Otherwise it copies the queued entries to the
        /// staging buffer, has the shader write them into indexVertexOffsets, and resets the count
        /// so the queue starts over.
        /// </summary>
        private static void ApplyGPUMeshesOffsets(
            ref ClusterMeshStreamerAllocator allocator, in ClusterMeshStreamerShader shader, CommandBuffer cmdBuffer)
        {
            if (allocator.meshesUploadOffsetsCount > 0)
            {
                cmdBuffer.BeginSample("ClusterMeshStreamerAllocator.ApplyGPUMeshesOffsets");
                cmdBuffer.SetBufferData(
                    allocator.meshesUploadOffsetsBuffer, allocator.meshesUploadOffsets, 0, 0, (int)allocator.meshesUploadOffsetsCount);
                ClusterMeshStreamerShader.UpdateMeshesOffsets(
                    shader, cmdBuffer, allocator.meshesUploadOffsetsCount,
                    allocator.meshesUploadOffsetsBuffer, allocator.indexVertexOffsets);
                cmdBuffer.EndSample("ClusterMeshStreamerAllocator.ApplyGPUMeshesOffsets");
                allocator.meshesUploadOffsetsCount = 0;
            }
        }

        /// <summary>
        /// A full queue is flushed before the entry is added, so the count never exceeds capacity.
        /// With capacity 64, the 65th entry triggers a flush and then takes slot 0.
        /// </summary>
        private static void SetGPUMeshOffset(ref ClusterMeshStreamerAllocator allocator, in ClusterMeshStreamerShader shader, CommandBuffer cmdBuffer, uint meshIndex, IndexVertexOffset offset)
        {
            if (allocator.meshesUploadOffsetsCount >= allocator.meshesUploadOffsets.Length)
            {
                ApplyGPUMeshesOffsets(ref allocator, shader, cmdBuffer);
            }

            uint currentIndex = allocator.meshesUploadOffsetsCount++;
            allocator.meshesUploadOffsets[currentIndex].meshIndex = meshIndex;
            allocator.meshesUploadOffsets[currentIndex].offset = offset;
        }

        /// <summary>
        /// Lays the meshes out back to back as running sums and returns both totals through the out
        /// parameters. Example: meshes with 30 indices and 10 vertices, then 60 and 20, get offsets
        /// (0,0) and (30,10), with totals of 90 indices and 30 vertices.
        /// </summary>
        private unsafe static IndexVertexOffset[] ComputeMeshesOffsets(ClusterMeshAssetData* meshAssetData, uint meshCount, out uint indexCount, out uint vertexCount)
        {
            IndexVertexOffset[] preloaded = new IndexVertexOffset[meshCount];
            indexCount = 0;
            vertexCount = 0;

            for (uint meshIndex = 0; meshIndex < meshCount; meshIndex++)
            {
                preloaded[meshIndex] = new IndexVertexOffset
                {
                    indexOffset = indexCount,
                    vertexOffset = vertexCount
                };
                var meshAssetDataCopy = meshAssetData[meshIndex];
                indexCount = indexCount + meshAssetDataCopy.indexBufferCount;
                vertexCount = vertexCount + meshAssetDataCopy.vertexBufferCount;
            }

            return preloaded;
        }
    }
}
