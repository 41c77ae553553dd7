/*
 * Streams cluster meshes from files into mesh buffers through a fixed pool of upload elements.
 * RegisterMeshUpload takes an element slot and a range of one CPU staging block, then submits a
 * single async read of the mesh into that range. Execute must be called repeatedly: it polls each
 * loading element and, once its read is complete, passes the vertex and index bytes to a
 * ClusterMeshStreamerAllocator. It then sets the completion flag and returns both the slot and the
 * staging range. The struct's meshAllocator field only hands out staging offsets, while the method
 * parameter of the same name is the destination.
 */
using Drasario.Streaming;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Drasario.Graphics.ClusterInstancing
{
    /// <summary>
    /// Reads cluster meshes from big files into CPU staging memory, then writes them into the mesh
    /// buffers of the streamer's allocator and raises each request's completed flag. A mesh is
    /// stored as its vertices followed by its 32-bit indices.
    /// </summary>
    public unsafe struct UploadFileToMeshBuffer
    {
        /// <summary>
        /// A mesh occupies vertexCount × vertexStride bytes of vertices followed directly by
        /// indexCount × indexStride bytes of indices.
        /// </summary>
        public struct MeshDescription
        {
            public uint indexCount;
            public uint vertexCount;
            public uint indexStride;
            public uint vertexStride;
        }

        public struct SourceDescription
        {
            public MeshDescription mesh;
        }

        public struct DestinationDescription
        {
            /// <summary>
            /// Both the vertex upload and the index upload use this as their destination slot.
            /// </summary>
            public uint meshIndex;
            /// <summary>
            /// Set to 1 (LoadState.Loaded) once the mesh is in the mesh buffers; may be null.
            /// </summary>
            public uint* completed;
        }

        enum UploadElementState
        {
            Free,
            Loading,
        }

        /// <summary>
        /// One upload in flight; allocation is its range in the staging block and is invalid while
        /// the element is free.
        /// </summary>
        struct UploadElement
        {
            public UploadElementState state;
            public AsyncReadCommandBuffer cmdBuffer;
            public GraphicsOffsetAllocator.AllocationHandle allocation;
            public SourceDescription source;
            public DestinationDescription destination;
        }

        GraphicsIndexAllocator allocator;
        UploadElement[] elements;
        /// <summary>
        /// Counts elements in the Loading state, which lets Execute return at once when nothing is
        /// pending.
        /// </summary>
        uint loadingElementCount;

        /// <summary>
        /// Both the staging block and the offset allocator over it are sized sizeInBytes, so
        /// offsets are always within the block.
        /// </summary>
        void* meshCPUMemory;
        GraphicsOffsetAllocator meshAllocator;

        /// <summary>
        /// elementCount bounds how many reads can run at once. Each element owns a command buffer
        /// created with 1, and each upload adds exactly one command to it.
        /// </summary>
        public static UploadFileToMeshBuffer Create(uint elementCount, uint sizeInBytes)
        {
            var pool = new UploadFileToMeshBuffer
            {
                allocator = GraphicsIndexAllocator.Create(elementCount),
                elements = new UploadElement[elementCount],
                loadingElementCount = 0,
                meshCPUMemory = UnsafeUtility.Malloc(sizeInBytes, UnsafeUtility.AlignOf<uint>(), Allocator.Persistent),
                meshAllocator = GraphicsOffsetAllocator.Create(sizeInBytes, elementCount),
            };

            for (int i = 0; i < pool.elements.Length; ++i)
            {
                pool.elements[i] = new UploadElement
                {
                    state = UploadElementState.Free,
                    cmdBuffer = AsyncReadCommandBuffer.Create(1, AsyncReadCommandBuffer.Flags.None),
                    allocation = GraphicsOffsetAllocator.AllocationHandle.Invalid,
                };
            }

            return pool;
        }

        public static void Dispose(ref UploadFileToMeshBuffer pool)
        {
            // elements and meshCPUMemory are set to null after release, so a repeated call skips
            // freeing them again.
            if (pool.elements != null)
            {
                for (int i = 0; i < pool.elements.Length; ++i)
                {
                    fixed (AsyncReadCommandBuffer* cmdBuffer = &pool.elements[i].cmdBuffer)
                    {
                        // Reads in flight are cancelled before the staging memory goes away.
                        if (pool.elements[i].state == UploadElementState.Loading && !AsyncReadCommandBuffer.IsComplete(cmdBuffer))
                        {
                            AsyncReadCommandBuffer.Cancel(cmdBuffer);
                        }
                        AsyncReadCommandBuffer.Dispose(cmdBuffer);
                    }
                }
                pool.elements = null;
            }

            fixed (GraphicsIndexAllocator* allocator = &pool.allocator)
            {
                GraphicsIndexAllocator.Dispose(allocator);
            }
            fixed (GraphicsOffsetAllocator* meshAllocator = &pool.meshAllocator)
            {
                GraphicsOffsetAllocator.Dispose(meshAllocator);
            }

            if (pool.meshCPUMemory != null)
            {
                UnsafeUtility.Free(pool.meshCPUMemory, Allocator.Persistent);
                pool.meshCPUMemory = null;
            }
            pool.loadingElementCount = 0;
        }

        public static bool IsLoading(ref UploadFileToMeshBuffer pool)
        {
            return pool.loadingElementCount > 0;
        }

        public static uint GetFreeCount(in UploadFileToMeshBuffer pool)
        {
            return pool.allocator.freeCount;
        }

        /// <summary>
        /// Starts reading one mesh. False, with nothing started, when no element or not enough
        /// staging memory is free or the file cannot be opened: the request is then tried again
        /// later. The data reaches meshAllocator's buffers in Execute.
        /// </summary>
        public bool RegisterMeshUpload(ref ClusterMeshStreamerAllocator meshAllocator, in SourceDescription srcDesc, ref AsyncFileHandle fileHandle, string filePath, long fileOffset, bool closeFile, in DestinationDescription dstDesc)
        {
            // A full pool fails before the file is touched or any memory is taken.
            if (allocator.freeCount == 0)
            {
                return false;
            }

            // A closed handle is reopened on each attempt, so one handle can serve several
            // registrations.
            if (AsyncFileHandle.IsClosed(in fileHandle))
            {
                AsyncFileHandle.ScheduleOpenFile(ref fileHandle, filePath, DrasarioAsyncReadManager.ThreadIndex.AutoAssign);
            }

            if (AsyncFileHandle.HasFailed(in fileHandle))
            {
                return false;
            }

            // For example, 100 vertices at stride 32 and 300 indices at stride 4 need 3200 + 1200
            // = 4400 bytes.
            uint sizeInBytes = GetSizeInBytes(in srcDesc.mesh);
            // This is the staging offset allocator, not the destination parameter; an offset of
            // uint.MaxValue means the block has no room left.
            var allocation = GraphicsOffsetAllocator.Allocate(ref this.meshAllocator, sizeInBytes);
            if (allocation.offset == uint.MaxValue)
            {
                return false;
            }

            // The slot is taken only after staging space succeeds, so every false return leaves
            // nothing allocated.
            GraphicsIndexAllocator.AllocationHandle handle;
            fixed (GraphicsIndexAllocator* indexAllocator = &allocator)
            {
                handle = GraphicsIndexAllocator.Allocate(indexAllocator);
            }

            ref var element = ref elements[handle.index];
            // The read copies sizeInBytes bytes from fileOffset in the file into this element's
            // staging range.
            AsyncReadCommandBuffer.AddCommand(ref element.cmdBuffer, (byte*)meshCPUMemory + allocation.offset, fileOffset, sizeInBytes);
            AsyncReadCommandBuffer.Submit(ref element.cmdBuffer, ref fileHandle, closeFile);
            element.allocation = allocation;
            element.source = srcDesc;
            element.destination = dstDesc;
            element.state = UploadElementState.Loading;
            ++loadingElementCount;
            return true;
        }

        /// <summary>
        /// Writes every mesh whose read has finished into the mesh buffers, marks it completed and
        /// frees its element and staging memory.
        /// </summary>
        public static void Execute(ref UploadFileToMeshBuffer pool, ref ClusterMeshStreamerAllocator meshAllocator)
        {
            if (pool.loadingElementCount == 0)
            {
                return;
            }

            // A uint index lets the loop build the index allocator handle directly when it frees
            // the slot.
            for (uint i = 0; i < pool.elements.Length; ++i)
            {
                ref var element = ref pool.elements[i];
                if (element.state != UploadElementState.Loading)
                {
                    continue;
                }

                fixed (AsyncReadCommandBuffer* cmdBuffer = &element.cmdBuffer)
                {
                    if (!AsyncReadCommandBuffer.IsComplete(cmdBuffer))
                    {
                        // An unfinished read skips the rest of the loop body, so the element keeps
                        // its slot and staging memory.
                        continue;
                    }

                    var mesh = element.source.mesh;
                    uint vertexSizeInBytes = mesh.vertexCount * mesh.vertexStride;
                    uint indexSizeInBytes = mesh.indexCount * mesh.indexStride;
                    // Indices start immediately after the vertex bytes, matching the layout
                    // GetSizeInBytes assumes.
                    byte* data = (byte*)pool.meshCPUMemory + element.allocation.offset;

                    var vertices = NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<byte>(data, (int)vertexSizeInBytes, Allocator.None);
                    // Indices are viewed as 32-bit values, so 1200 bytes give 300 of them.
                    // Allocator.None makes both arrays views over staging memory that own nothing
                    // and must not be disposed.
                    var indices = NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<uint>(data + vertexSizeInBytes, (int)(indexSizeInBytes / 4), Allocator.None);
                    ClusterMeshStreamerAllocator.UploadVertexData(ref meshAllocator, vertices, element.destination.meshIndex, vertexSizeInBytes);
                    ClusterMeshStreamerAllocator.UploadIndexData(ref meshAllocator, indices, element.destination.meshIndex, indexSizeInBytes);

                    // The flag is set only after both uploads have been issued.
                    if (element.destination.completed != null)
                    {
                        *element.destination.completed = 1;
                    }

                    // Clearing the command buffer lets the next registration add its single
                    // command to it.
                    AsyncReadCommandBuffer.Clear(cmdBuffer);
                }

                // The element is released only after its upload; the staging range returns to the
                // offset allocator and the slot returns to the index allocator.
                GraphicsOffsetAllocator.Free(ref pool.meshAllocator, in element.allocation);
                element.allocation = GraphicsOffsetAllocator.AllocationHandle.Invalid;
                element.state = UploadElementState.Free;
                fixed (GraphicsIndexAllocator* indexAllocator = &pool.allocator)
                {
                    GraphicsIndexAllocator.Free(indexAllocator, new GraphicsIndexAllocator.AllocationHandle { index = i });
                }
                --pool.loadingElementCount;
            }
        }

        /// <summary>
        /// The size is computed in uint, as in Execute's split.
        /// </summary>
        static uint GetSizeInBytes(in MeshDescription mesh)
        {
            return mesh.vertexCount * mesh.vertexStride + mesh.indexCount * mesh.indexStride;
        }
    }
}
