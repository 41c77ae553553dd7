/*
 * Streams texture mip data from files into regions of a texture atlas, through a fixed pool of
 * upload elements indexed by a GraphicsIndexAllocator. RegisterTextureUpload claims an element and
 * records source, destination and file; Execute then moves each registered element to loading by
 * reserving a transient CPU texture from TextureCopyPool and queuing one asynchronous file read
 * per mip straight into its pixel memory. Later Execute calls find finished reads, push the
 * texture to the GPU, record the copy into the atlas, and return element and texture to their
 * pools. Cancel can abort an element in either state.
 */
using System.Runtime.CompilerServices;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using Drasario.Streaming;

namespace Drasario.Graphics
{
    public unsafe struct UploadFileToTextureAtlas
    {
        /// <summary>
        /// Free becomes Registered in RegisterTextureUpload, Registered becomes Loading in Execute,
        /// and either returns to Free on completion or Cancel.
        /// </summary>
        enum UploadElementState
        {
            Free,
            Registered,
            Loading,
        }

        public struct DestinationDescription
        {
            public GraphicsTextureAtlas atlas;
            public RectInt viewport;
            /// <summary>
            /// srcBaseMip is the first file mip to read; destination mips 0 through dstMaxMip
            /// inclusive are filled, one source mip each.
            /// </summary>
            public int srcBaseMip;
            public int dstMaxMip;
        }

        struct FileDescription
        {
            /// <summary>
            /// Points at the caller's AsyncFileHandle, which has to stay at the same address until
            /// the element is Free again.
            /// </summary>
            public AsyncFileHandle* handle;
            public long offset;
            public bool close;
        }

        public struct SourceDescription
        {
            public GraphicsFormat format;
            public int width;
            public int height;
            public int mipmapCount;
        }

        struct UploadElement
        {
            public UploadElementState state;
            public AsyncReadCommandBuffer cmdBuffer;
            public SourceDescription source;
            public DestinationDescription destination;
            public FileDescription file;
            public TextureCopyPool.Handle transientTexture;
        }

        private GraphicsIndexAllocator allocator;
        private UploadElement[] elements;
        private TextureCopyPool textures;

        /// <summary>
        /// Number of elements in each state, used to skip the scans in Execute when nothing is
        /// waiting.
        /// </summary>
        uint registeredElementCount;
        uint loadingElementCount;
        CommandBuffer uploadCommandBuffer;

        public static UploadFileToTextureAtlas Create(uint elementCount, uint textureMaxSize, uint textureMaxMipCount)
        {
            var atlasPool = new UploadFileToTextureAtlas();
            atlasPool.allocator = GraphicsIndexAllocator.Create(elementCount);
            atlasPool.elements = new UploadElement[elementCount];

            for (int i = 0; i < atlasPool.elements.Length; ++i)
                atlasPool.elements[i] = new UploadElement
                {
                    state = UploadElementState.Free,
                    cmdBuffer = AsyncReadCommandBuffer.Create(textureMaxMipCount, AsyncReadCommandBuffer.Flags.None),
                    destination = new DestinationDescription(),
                    transientTexture = TextureCopyPool.Handle.Invalid,
                };

            atlasPool.textures = TextureCopyPool.Create((int)(elementCount * 8));
            atlasPool.registeredElementCount = 0;
            atlasPool.loadingElementCount = 0;
            // Used by Execute whenever the caller passes no command buffer.
            atlasPool.uploadCommandBuffer = new CommandBuffer { name = "UploadFileToTextureAtlas" };

            return atlasPool;
        }
        /// <summary>
        /// Reads still in flight are cancelled and cleared before each element's command buffer is
        /// disposed; registered elements are dropped along with the pool.
        /// </summary>
        public static void Dispose(ref UploadFileToTextureAtlas pool)
        {
            if (pool.elements != null)
            {
                for (int i = 0; i < pool.elements.Length; ++i)
                {
                    ref var uploadElement = ref pool.elements[i];
                    fixed (AsyncReadCommandBuffer* cmdBufferPtr = &uploadElement.cmdBuffer)
                    {
                        if (uploadElement.state == UploadElementState.Loading)
                        {
                            if (!AsyncReadCommandBuffer.IsComplete(cmdBufferPtr))
                                AsyncReadCommandBuffer.Cancel(cmdBufferPtr);

                            AsyncReadCommandBuffer.Clear(cmdBufferPtr);
                            uploadElement.state = UploadElementState.Free;
                        }

                        AsyncReadCommandBuffer.Dispose(cmdBufferPtr);
                    }
                }
            }

            pool.elements = null;

            fixed (GraphicsIndexAllocator* allocatorPtr = &pool.allocator)
                GraphicsIndexAllocator.Dispose(allocatorPtr);

            TextureCopyPool.Dispose(ref pool.textures);

            if (pool.uploadCommandBuffer != null)
            {
                pool.uploadCommandBuffer.Dispose();
                pool.uploadCommandBuffer = null;
            }
        }

        /// <summary>
        /// Reports the bytes held by the transient texture pool, not by the atlas.
        /// </summary>
        public static uint GetMemorySize(ref UploadFileToTextureAtlas pool)
        {
            return pool.textures.totalAllocateSize;
        }

        /// <summary>
        /// Returns false with an invalid handle when no element is free or the file handle reports
        /// failure; a closed handle is first scheduled to open, and success depends on whether it
        /// reports failure at this point.
        /// </summary>
        public static bool RegisterTextureUpload(ref UploadFileToTextureAtlas pool,
            in SourceDescription srcDesc,
            ref AsyncFileHandle fileHandle,
            string filePath, long fileOffset, bool closeFile,
            in DestinationDescription dstDesc, out GraphicsIndexAllocator.AllocationHandle handle)
        {
            // Reset return value to invalid index
            handle = GraphicsIndexAllocator.AllocationHandle.Invalid;

            bool result = false;

            // Look for a free ADB entry
            fixed (GraphicsIndexAllocator* allocatorPtr = &pool.allocator)
            {
                if (GraphicsIndexAllocator.HasSpace(allocatorPtr))
                {
                    if (fileHandle.IsClosed())
                    {
                        AsyncFileHandle.ScheduleOpenFile(ref fileHandle, filePath, DrasarioAsyncReadManager.ThreadIndex.Zero);
                    }

                    if (!fileHandle.HasFailed())
                    {
                        // The allocation index doubles as the element index, so handles and
                        // elements stay one to one.
                        handle = GraphicsIndexAllocator.Allocate(allocatorPtr);
                        ref var uploadElement = ref pool.elements[(int)handle.index];

                        uploadElement.state = UploadElementState.Registered;
                        uploadElement.source = srcDesc;
                        uploadElement.destination = dstDesc;
                        fixed (AsyncFileHandle* fileHandlePtr = &fileHandle)
                        {
                            uploadElement.file = new FileDescription
                            {
                                handle = fileHandlePtr,
                                offset = fileOffset,
                                close = closeFile
                            };
                        }

                        // Execute reserves the transient texture, so a registered element holds
                        // none yet.
                        uploadElement.transientTexture = TextureCopyPool.Handle.Invalid;

                        pool.registeredElementCount++;

                        result = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Completion is read from the element state alone, so a cancelled upload also reads as
        /// completed, and once the index is handed to a new registration it reflects that one.
        /// </summary>
        public static bool IsCompleted(in UploadFileToTextureAtlas pool, in GraphicsIndexAllocator.AllocationHandle handle)
        {
            return pool.elements[(int)handle.index].state == UploadElementState.Free;
        }

        /// <summary>
        /// No-op for the invalid handle or an element already Free; otherwise undoes the counter of
        /// its current state, cancels an in-flight read, clears the command buffer and returns the
        /// index to the allocator.
        /// </summary>
        public static void Cancel(ref UploadFileToTextureAtlas pool, in GraphicsIndexAllocator.AllocationHandle handle)
        {
            if (handle.index == GraphicsIndexAllocator.AllocationHandle.Invalid.index)
                return;

            ref var uploadElement = ref pool.elements[(int)handle.index];

            if (uploadElement.state == UploadElementState.Free)
                return;

            if (uploadElement.state == UploadElementState.Registered)
                pool.registeredElementCount--;

            else if (uploadElement.state == UploadElementState.Loading)
            {
                fixed (AsyncReadCommandBuffer* cmdBufferPtr = &uploadElement.cmdBuffer)
                    AsyncReadCommandBuffer.Cancel(cmdBufferPtr);

                pool.loadingElementCount--;
            }

            fixed (AsyncReadCommandBuffer* bufferReadHandlePtr = &uploadElement.cmdBuffer)
            {
                if (AsyncReadCommandBuffer.IsValid(bufferReadHandlePtr))
                    AsyncReadCommandBuffer.Clear(bufferReadHandlePtr);
            }


            fixed (GraphicsIndexAllocator* allocatorPtr = &pool.allocator)
            {
                GraphicsIndexAllocator.Free(allocatorPtr, handle);
                uploadElement.state = UploadElementState.Free;
            }

            // For an element cancelled while Registered this passes the invalid handle set at
            // registration.
            TextureCopyPool.UnregisterTexture(ref pool.textures, uploadElement.transientTexture);
        }

        public static uint GetFreeCount(in UploadFileToTextureAtlas pool)
        {
            return pool.allocator.freeCount;
        }

        /// <summary>
        /// Runs both passes and returns true when at least one upload finished in this call. When
        /// the caller supplies commandBuffer, atlas copies are only recorded into it and the caller
        /// must execute it; the internal buffer is executed and cleared here.
        /// </summary>
        public static bool Execute(ref UploadFileToTextureAtlas pool,
            UnityEngine.Rendering.CommandBuffer commandBuffer = null)
        {
            bool result = false;

            CommandBuffer uploadCommandBuffer = commandBuffer == null ? pool.uploadCommandBuffer : commandBuffer;

            if (pool.registeredElementCount > 0)
            {
                for (uint i = 0; i < pool.elements.Length; ++i)
                {
                    ref var uploadElement = ref pool.elements[i];

                    if (uploadElement.state == UploadElementState.Registered)
                    {
                        // Height of one atlas cell: with a 4096-pixel atlas and Split 8,
                        // assetHeight is 512; the width comes from the destination viewport.
                        int assetHeight = uploadElement.destination.atlas.Texture.height /
                                          uploadElement.destination.atlas.Split;

                        TextureCopyPool.Handle transientTexture =
                            TextureCopyPool.RegisterTexture(ref pool.textures,
                                (uint)uploadElement.destination.viewport.width,
                                (uint)assetHeight,
                                (uint)TextureHelper.GetTextureMipmapsCount(assetHeight),
                                uploadElement.destination.atlas.Texture.graphicsFormat,
                                out Texture2D targetTexture);

                        // When the pool cannot supply a texture the element stays Registered and
                        // is tried again on the next Execute.
                        if (TextureCopyPool.Handle.IsValid(transientTexture))
                        {
                            // Offset to source mip and resolution
                            long fileOffset = uploadElement.file.offset;
                            // Skips the file mips above srcBaseMip by summing their sizes; with
                            // srcBaseMip 2 the offset grows by the sizes of the full and half
                            // resolution mips.
                            for (int j = 0; j < uploadElement.destination.srcBaseMip; ++j)
                            {
                                fileOffset += GraphicsFormatUtility.ComputeMipmapSize(uploadElement.source.width >> j,
                                    uploadElement.source.height >> j,
                                    uploadElement.source.format);
                            }

                            int copyDstMip = 0;
                            int copySrcMip = uploadElement.destination.srcBaseMip;
                            // dstMaxMip is inclusive; with srcBaseMip 1 and dstMaxMip 2, source
                            // mips 1, 2 and 3 land in destination mips 0, 1 and 2.
                            while (copyDstMip <= uploadElement.destination.dstMaxMip)
                            {
                                uint currentMipSize = GraphicsFormatUtility.ComputeMipmapSize(
                                    uploadElement.source.width >> copySrcMip,
                                    uploadElement.source.height >> copySrcMip,
                                    uploadElement.source.format);

                                var pixelData = targetTexture.GetPixelData<byte>(copyDstMip);
                                // Each read fills the whole destination mip, pixelData.Length
                                // bytes, directly in the texture's CPU memory, while the file
                                // offset then advances by the source mip size, so the two sizes
                                // are expected to match.
                                AsyncReadCommandBuffer.AddCommand(ref uploadElement.cmdBuffer,
                                    (byte*)NativeArrayUnsafeUtility.GetUnsafePtr(pixelData),
                                    fileOffset, pixelData.Length);

                                fileOffset += currentMipSize;

                                ++copySrcMip;
                                ++copyDstMip;
                            }

                            // Turns the stored pointer back into a ref to the caller's file handle
                            // for Submit.
                            ref var file = ref UnsafeUtility.AsRef<AsyncFileHandle>((void*)uploadElement.file.handle);
                            AsyncReadCommandBuffer.Submit(ref uploadElement.cmdBuffer, ref file,
                                uploadElement.file.close);

                            uploadElement.state = UploadElementState.Loading;
                            uploadElement.transientTexture = transientTexture;
                            // Counters move with the state, so the loading pass below already
                            // checks this element in the same call.
                            pool.registeredElementCount--;
                            pool.loadingElementCount++;
                        }
                    }
                }
            }

            if (pool.loadingElementCount > 0)
            {
                for (uint i = 0; i < pool.elements.Length; ++i)
                {
                    ref var uploadElement = ref pool.elements[i];

                    if (uploadElement.state == UploadElementState.Loading)
                    {
                        fixed (AsyncReadCommandBuffer* cmdBufferPtr = &uploadElement.cmdBuffer)
                        {
                            // Elements whose reads are still running are left for a later call.
                            if (AsyncReadCommandBuffer.IsComplete(cmdBufferPtr))
                            {
                                var texture = TextureCopyPool.GetTexture(ref pool.textures, uploadElement.transientTexture);
                                // Apply(false) sends the CPU pixel data to the GPU without
                                // regenerating mips, since the reads already filled every needed
                                // mip.
                                texture.Apply(false);
                                // The GPU copy into the atlas viewport, covering mips 0 through
                                // dstMaxMip, is only recorded here and runs when the command
                                // buffer is executed.
                                uploadElement.destination.atlas.UploadTextureNode(uploadCommandBuffer, texture,
                                    uploadElement.destination.viewport,
                                    0, uploadElement.destination.dstMaxMip);

                                result |= true;

                                fixed (GraphicsIndexAllocator* allocatorPtr = &pool.allocator)
                                {
                                    // The loop index is the allocation index, since elements and
                                    // allocator indices are one to one.
                                    var allocationHandle = new GraphicsIndexAllocator.AllocationHandle { index = i };
                                    GraphicsIndexAllocator.Free(allocatorPtr, allocationHandle);
                                    uploadElement.state = UploadElementState.Free;
                                }

                                pool.loadingElementCount--;
                                AsyncReadCommandBuffer.Clear(cmdBufferPtr);
                                TextureCopyPool.UnregisterTexture(ref pool.textures, uploadElement.transientTexture);
                            }
                        }
                    }
                }

                // A caller-supplied buffer is left for the caller to execute; only the internal
                // one is run and then cleared so its commands are not replayed next time.
                if (result && pool.uploadCommandBuffer == uploadCommandBuffer)
                {
                    UnityEngine.Graphics.ExecuteCommandBuffer(pool.uploadCommandBuffer);
                    pool.uploadCommandBuffer.Clear();
                }
            }

            return result;
        }
    }
}
