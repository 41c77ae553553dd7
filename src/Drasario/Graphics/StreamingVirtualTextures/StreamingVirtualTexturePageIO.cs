/*
 * Loads streaming virtual texture pages from texture files into staging memory before they go to
 * physical slots. Create sizes one shared staging area (a GPU texture buffer, CPU memory of the
 * same byte size and an offset allocator over it) and a pool of copy elements, each with page
 * readers and source entries. ComputePageReadCommandCount gives the worst-case read commands per
 * page, which sets reader capacity. ComputePageReadCommands fills a reader with row reads,
 * including borders that wrap around the mip. Dispose cancels reads in flight and releases what
 * Create allocated.
 */
using Drasario.Streaming;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Profiling;
using Unity.Burst;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

namespace Drasario.Graphics.StreamingVirtualTextures
{
    public unsafe partial struct StreamingVirtualTexturePageIO
    {
        /// <summary>
        /// Where one texture lives in a big file (handle plus byte offset and size), with its
        /// dimensions, mip count, format and bindless texture.
        /// </summary>
        public struct TextureFile
        {
            public TextureBigFile.FileHandle handle;
            public long offset;
            public uint size;
            public uint width;
            public uint height;
            public uint mipmapCount;
            public GraphicsFormat format;
            public GraphicsBindlessTexture texture;

            /// <summary>
            /// A null handle, zero extents and an invalid texture mark an unused entry.
            /// </summary>
            public static readonly TextureFile Invalid = new TextureFile
            {
                handle = null,
                offset = 0,
                size = 0,
                width = 0,
                height = 0,
                mipmapCount = 0,
                format = GraphicsFormat.R8_UNorm,
                texture = GraphicsBindlessTexture.Invalid
            };
        }

        /// <summary>
        /// Fixed-capacity list of texture files: count is the number registered and files is the
        /// storage, sized at Create.
        /// </summary>
        public struct TextureFileCache
        {
            public uint           count;
            public TextureFile[]  files;

            public static TextureFileCache Create(uint count)
            {
                return new TextureFileCache
                {
                    count = 0,
                    files = new TextureFile[count]
                };
            }

            public static void Dispose(ref TextureFileCache cache)
            {
                cache.files = null;
                cache.count = 0;
            }

            public static bool IsAvailable(in TextureFileCache cache)
            {
                // True only while nothing is registered, so the cache reads as available again
                // after Clear.
                return cache.count == 0;
            }

            public static void RegisterTextureFile(ref TextureFileCache cache, in TextureFile file)
            {
                // Appends with no capacity check of its own; registering more files than the
                // Create capacity makes the array index throw.
                cache.files[cache.count++] = file;
            }

            public static void Clear(ref TextureFileCache cache)
            {
                // Resets only the count; old entries stay in the array until later registrations
                // overwrite them.
                cache.count = 0;
            }
        }

        /// <summary>
        /// Pointer naming the physical slot a page goes to; null while the element holds no page.
        /// </summary>
        public struct CopyPageToPhysicalSlotHandle
        {
            public void* ptr;
        }

        public enum CopyPageToPhysicalElementState
        {
            Available,
            Loading,
            Uploading
        }

        public struct CopyPageSourceTexture
        {
            public GraphicsBindlessTexture texture;
            public GraphicsFormat          format;
            public uint                    width;
            public uint                    height;
        }

        public struct CopyPageDescription
        {
            public uint stackIndex;
            public uint mip;
            public uint offsetX;
            public uint offsetY;
        }

        public partial struct CopyPageToPhysicalElement
        {
            /// <summary>
            /// Lifecycle state of the element; Create and Dispose both leave it Available.
            /// </summary>
            public CopyPageToPhysicalElementState      state;
            public uint                                cmdBufferCount;
            /// <summary>
            /// cmdBufferCount readers, one for each source texture, each created with room for the
            /// command count passed to Create.
            /// </summary>
            public AsyncReadCommandBuffer             *cmdBuffers;
            public uint                                uploadingTime;
            /// <summary>
            /// Range of the shared staging memory held by this element; Invalid when it holds none.
            /// </summary>
            public GraphicsOffsetAllocator.AllocationHandle allocation;
            public uint                                sourceCount;
            /// <summary>
            /// The first sourceCount entries are in use; the array has as many entries as there are
            /// readers.
            /// </summary>
            public CopyPageSourceTexture              *sources;
            public CopyPageDescription                 page;
            public CopyPageToPhysicalSlotHandle        slotHandle;

            /// <summary>
            /// An available element with one page reader (of commandCount read commands) and one
            /// source entry for each texture a page of a stack can hold.
            /// </summary>
            public static CopyPageToPhysicalElement Create(uint sourceMaxCount, uint commandCount)
            {
                var element = new CopyPageToPhysicalElement
                {
                    state = CopyPageToPhysicalElementState.Available,
                    cmdBufferCount = sourceMaxCount,
                    cmdBuffers = GraphicsUnsafeUtility.Malloc<AsyncReadCommandBuffer>(sourceMaxCount, Allocator.Persistent),
                    uploadingTime = 0,
                    allocation = GraphicsOffsetAllocator.AllocationHandle.Invalid,
                    sourceCount = 0,
                    sources = GraphicsUnsafeUtility.Malloc<CopyPageSourceTexture>(sourceMaxCount, Allocator.Persistent),
                    page = default,
                    slotHandle = new CopyPageToPhysicalSlotHandle { ptr = null },
                };

                // Every reader gets the same capacity, commandCount commands, since any source of
                // a page may need the worst case.
                for (uint i = 0; i < sourceMaxCount; ++i)
                {
                    element.cmdBuffers[i] = AsyncReadCommandBuffer.Create(commandCount, AsyncReadCommandBuffer.Flags.None);
                }

                return element;
            }

            public static void Dispose(ref CopyPageToPhysicalElement element)
            {
                // Fields are reset first, so the element reads as empty while its memory is
                // released below.
                element.state = CopyPageToPhysicalElementState.Available;
                element.page = default;
                element.allocation = GraphicsOffsetAllocator.AllocationHandle.Invalid;
                element.uploadingTime = 0;
                element.sourceCount = 0;
                element.slotHandle = new CopyPageToPhysicalSlotHandle {ptr = null};

                if (element.cmdBuffers != null)
                {
                    for (uint i = 0; i < element.cmdBufferCount; ++i)
                    {
                        var cmdBuffer = &element.cmdBuffers[i];

                        if (AsyncReadCommandBuffer.IsValid(cmdBuffer))
                        {
                            // A read still in progress is cancelled before the buffer is cleared,
                            // so it stops writing into staging memory.
                            if (!AsyncReadCommandBuffer.IsComplete(cmdBuffer))
                            {
                                AsyncReadCommandBuffer.Cancel(cmdBuffer);
                            }
                            AsyncReadCommandBuffer.Clear(cmdBuffer);
                        }
                        // Dispose runs on every reader, valid or not, before the reader array
                        // itself is freed.
                        AsyncReadCommandBuffer.Dispose(cmdBuffer);
                    }
                    GraphicsUnsafeUtility.Free(element.cmdBuffers, Allocator.Persistent);
                    element.cmdBuffers = null;
                }

                if(element.sources != null)
                {
                    GraphicsUnsafeUtility.Free(element.sources, Allocator.Persistent);
                    element.sources = null;
                }
            }
        }

        /// <summary>
        /// Platform buffer alignment used to size the shared staging area.
        /// </summary>
        public uint sharedBufferAlignment;
        /// <summary>
        /// The staging area exists twice with the same byte size, as a GPU buffer and as CPU
        /// memory, and textureAllocator is created over that same size.
        /// </summary>
        public GraphicsTextureBuffer textureSharedBuffer;
        public void *textureCPUMemory;
        public GraphicsOffsetAllocator textureAllocator;
        /// <summary>
        /// Pool of copy elements; Create builds every slot and Dispose tears every slot down.
        /// </summary>
        public GraphicsPoolAllocator<CopyPageToPhysicalElement> elements;
        /// <summary>
        /// Number of elements in the loading and uploading states; zero after both Create and
        /// Dispose.
        /// </summary>
        public uint loadingElementCount;
        public uint uploadingElementCount;
        public TextureFileCache fileCache;

        /// <summary>
        /// Create an Page IO context
        /// </summary>
        /// <param name="stacks">A view to all stacks (We use parameters of each stack when creating our context)</param>
        /// <param name="memorySize">Temporary loading memory used when uploading texture pages onto the video memory</param>
        /// <param name="maxConcurrentUploadCount">Max number of page upload that we can simultaneously process</param>
        /// <returns>Returns a new PageIO context</returns>
        public static StreamingVirtualTexturePageIO Create(in StreamingVirtualTextureStack[] stacks, uint memorySize, uint maxConcurrentUploadCount, uint maxTextureCountPerStack)
        {
            StreamingVirtualTexturePageIO pageIO;
            // memorySize is aligned to the platform buffer alignment, and that one aligned size is
            // used for the GPU buffer, the CPU memory and the allocator alike, so their offsets
            // match.
            uint bufferAlignment             = NativeFallbackHelper.GetBufferAlignment();
            uint alignedSharedBufferByteSize = StreamingVirtualTextureHelper.Align(memorySize, bufferAlignment);
            pageIO.sharedBufferAlignment     = bufferAlignment;
            pageIO.textureSharedBuffer       = GraphicsTextureBuffer.Create(alignedSharedBufferByteSize, NativeFallbackFlags.None);
            pageIO.textureCPUMemory          = GraphicsUnsafeUtility.Malloc<byte>(alignedSharedBufferByteSize, Allocator.Persistent);
            pageIO.textureAllocator          = GraphicsOffsetAllocator.Create(alignedSharedBufferByteSize, 131072u);
            pageIO.elements                  = GraphicsPoolAllocator<CopyPageToPhysicalElement>.Create(maxConcurrentUploadCount);
            pageIO.loadingElementCount       = 0;
            pageIO.uploadingElementCount     = 0;
            // The file cache and each element hold one entry per texture a stack can contain.
            pageIO.fileCache                 = TextureFileCache.Create(maxTextureCountPerStack);
            uint commandBufferCount           = 0;

            // Find the largest number of read commands a single page copy can require over all stacks.
            // Each element gets that many page readers (AsyncReadCommandBuffer)
            for(int stackIndex = 0; stackIndex < stacks.Length; ++stackIndex)
            {
                // The worst case is measured with a mip no larger than the page size at offset 0,
                // using a 1x1-block format, so every element gets enough page readers for any page.
                commandBufferCount = math.max(commandBufferCount, ComputePageReadCommandCount(
                    stacks[stackIndex].pageSize,
                    stacks[stackIndex].border,
                    GraphicsFormat.R8G8B8A8_UInt,
                    math.min(stacks[stackIndex].maxTextureSize, stacks[stackIndex].pageSize),
                    0,
                    0
                ));
            }

            // Fills every slot of the pool with an element sized by the worst-case command count
            // found above.
            for (int elementIndex = 0; elementIndex < pageIO.elements.allocator.count; ++elementIndex)
            {
                pageIO.elements.memory[elementIndex] = CopyPageToPhysicalElement.Create(maxTextureCountPerStack, commandBufferCount);
            }

            return pageIO;
        }

        /// <summary>
        /// Cancels the reads in flight and releases the elements, the staging memory and buffer.
        /// </summary>
        public static void Dispose(ref StreamingVirtualTexturePageIO pageIO)
        {
            // Elements are disposed before the pool that stores them, so their readers and source
            // arrays are released while still reachable.
            if (pageIO.elements.memory != null)
            {
                for (int elementIndex = 0; elementIndex < pageIO.elements.allocator.count; ++elementIndex)
                {
                    CopyPageToPhysicalElement.Dispose(ref pageIO.elements.memory[elementIndex]);
                }
                GraphicsPoolAllocator<CopyPageToPhysicalElement>.Dispose(ref pageIO.elements);
            }

            // Create sets the CPU memory, the allocator and the GPU buffer together, so the CPU
            // pointer guards all three; nulling it keeps a second Dispose from freeing them again.
            if (pageIO.textureCPUMemory != null)
            {
                GraphicsUnsafeUtility.Free(pageIO.textureCPUMemory, Allocator.Persistent);
                pageIO.textureCPUMemory = null;
                // The allocator's Dispose takes a pointer, so the field is pinned where it lives.
                fixed (GraphicsOffsetAllocator* textureAllocator = &pageIO.textureAllocator)
                {
                    GraphicsOffsetAllocator.Dispose(textureAllocator);
                }
                GraphicsTextureBuffer.Dispose(ref pageIO.textureSharedBuffer);
            }

            TextureFileCache.Dispose(ref pageIO.fileCache);
            pageIO.loadingElementCount = 0;
            pageIO.uploadingElementCount = 0;
        }

        /// <summary>
        /// Counts the reads ComputePageReadCommands issues for one page: one per block row for the
        /// body, plus one per row for each horizontal border that wraps to the far side of the mip.
        /// With page 128, border 4, a 1x1-block format, a 128-texel mip and offset 0, both borders
        /// wrap, giving 3 * (128 + 8) = 408.
        /// </summary>
        public static uint ComputePageReadCommandCount
        (
            uint pageSize,
            uint border,
            GraphicsFormat format,
            uint sourceBaseSize,
            uint sourceMip,
            uint offsetX
        )
        {
            uint blockSizeHeight       = GraphicsFormatUtility.GetBlockHeight(format);
            uint sourceMipSize         = sourceBaseSize >> (int) sourceMip;
            uint copyPageSizeX         = math.min(sourceMipSize, pageSize);
            // offsetX - border is unsigned; read as int, it goes negative when the border reaches
            // left of column 0.
            int hasStartingBorder    = (int) (offsetX - border) < 0 ? 1 : 0;
            int hasEndingBorder      = (offsetX + copyPageSizeX + border) > sourceMipSize ? 1 : 0;
            // Rows cover the page plus one border above and one below, counted in block rows,
            // matching the loop in ComputePageReadCommands.
            uint copyRowCount          = (copyPageSizeX + (border * 2)) / blockSizeHeight;

            // Account for borders:
            //      *  Top border
            //      *  Leading border
            //      *  Element extent
            //      *  Trailing border
            //      *  Bottom border
            return (uint) (1 + hasStartingBorder + hasEndingBorder) * copyRowCount;
        }

        /// <summary>
        /// Appends to cmdBuffer the file reads that stage one page and its border into dest at
        /// destOffset, and returns the staging bytes the page takes. Columns and rows beyond the
        /// mip's edges wrap to its opposite side. For RGBA8 (4 bytes per 1x1 block), page 128 and
        /// border 4, each staging row is (128 + 8) * 4 = 544 bytes, and 136 rows give 73984 bytes.
        /// </summary>
        public static uint ComputePageReadCommands
        (
            ref AsyncReadCommandBuffer cmdBuffer, // The commands buffer
            long sourceFileOffset,                // The offset where the source resources are located in the big file
            byte *dest,                           // Uploading memory
            uint destOffset,                      // The offset of the current page in the staging buffer
            uint pageSize,                        // The size of a page in texels
            uint border,                          // The border size in element
            GraphicsFormat format,                // The source texture's format
            uint sourceBaseSize,                  // The source texture's base size (Must be square, so sourceBasePitch == sourceBaseSize)
            uint sourceMip,                       // The source texture's mip
            uint sourceOffsetX,                   // The page's horizontal offset (mip space)
            uint sourceOffsetY                    // The page's vertical offset (mip space)
        )
        {
            uint blockSizeWidth        = GraphicsFormatUtility.GetBlockWidth(format);
            uint blockSizeHeight       = GraphicsFormatUtility.GetBlockHeight(format);
            uint bytesPerBlock         = GraphicsFormatUtility.GetBlockSize(format);
            uint elementsPerBlock      = blockSizeWidth * blockSizeHeight;
            // Border width in bytes for one row of blocks: 4 texels of RGBA8 give 16 bytes.
            uint borderBlocks          = border * bytesPerBlock / elementsPerBlock;
            // Byte offset of the requested mip within the texture's data, from the helper's texel
            // offset scaled by bytes per texel.
            uint sourceMipStartAddress = StreamingVirtualTextureHelper.GetMipTexelOffset(sourceBaseSize, sourceMip) * bytesPerBlock / elementsPerBlock;
            uint sourceMipSize         = sourceBaseSize >> (int)sourceMip;
            // A mip smaller than a page is copied whole: a 64-texel mip with page 128 copies 64
            // columns and 64 + 8 rows, while the staging pitch stays 136 texels, giving 72 * 544 =
            // 39168 bytes.
            uint copyPageSizeX         = math.min(sourceMipSize, pageSize);
            uint copyPageSizeY         = pageSize;
            // Here 1 means the border stays inside the mip and is read in the same command as the
            // body, so copyRowCount grows by border for each non-wrapping side: at offset 64 of a
            // 256-texel mip it is 4 + 128 + 4 = 136 texels.
            uint hasStartingBorder     = ((int)(sourceOffsetX - border) < 0) ? 0u : 1u;
            uint hasEndingBorder       = ((sourceOffsetX + copyPageSizeX + border) > sourceMipSize) ? 0u : 1u;
            uint copyRowCount          = copyPageSizeX + border * (hasStartingBorder + hasEndingBorder);
            uint copyRowBytes          = copyRowCount * bytesPerBlock / elementsPerBlock;
            // The staging pitch is fixed at page plus two borders, however much is read, so every
            // row of the page starts at the same stride.
            uint pageRowBytes          = (copyPageSizeY + (border * 2)) * bytesPerBlock / elementsPerBlock;
            uint destinationBufferSize = 0;

            // Stage 0:
            //  Copy border rows using this iteration because all are consecutive
            //  until we wrap (if we wrap)
            for (int localY = -(int)border; localY < copyPageSizeX + border; localY += (int)blockSizeHeight)
            {
                // The row index goes negative for the top border and past the mip for the bottom
                // one; RealModulo folds it by the mip size, and the result times the mip width
                // gives the row's first texel.
                uint currentStagingOffsetY = (uint)StreamingVirtualTextureHelper.RealModulo((int)sourceOffsetY + localY, (int)sourceMipSize) * sourceMipSize;

                // This region describes the processing of the border at the beginning of the row
                // when it wraps around to the end of the source row
                byte* stagingBuffer = dest + destOffset + destinationBufferSize;
                if ((int)(sourceOffsetX - border) < 0)
                {
                    // Wrapped start column: offset 0 with border 4 in a 128-texel mip reads
                    // columns 124 to 127 first.
                    int borderOffsetX        = StreamingVirtualTextureHelper.RealModulo((int)(sourceOffsetX - border), (int)sourceMipSize);
                    uint rowAbsoluteOffsetX  = currentStagingOffsetY + (uint)borderOffsetX * blockSizeHeight;
                    long copyRowFileOffset   = sourceFileOffset + sourceMipStartAddress + rowAbsoluteOffsetX * bytesPerBlock / elementsPerBlock;
                    AsyncReadCommandBuffer.AddCommand(ref cmdBuffer, stagingBuffer, copyRowFileOffset, borderBlocks * blockSizeHeight);
                    stagingBuffer = stagingBuffer + borderBlocks * blockSizeHeight;
                }

                {
                    // When the leading border wrapped, the body starts at the page offset;
                    // otherwise it starts border texels earlier and this one read also covers the
                    // border.
                    uint borderOffsetX       = ((int)(sourceOffsetX - border) < 0) ? sourceOffsetX : (sourceOffsetX - border);
                    uint rowAbsoluteOffsetX  = currentStagingOffsetY + borderOffsetX * blockSizeHeight;
                    long copyRowFileOffset   = sourceFileOffset + sourceMipStartAddress + rowAbsoluteOffsetX * bytesPerBlock / elementsPerBlock;
                    AsyncReadCommandBuffer.AddCommand(ref cmdBuffer, stagingBuffer, copyRowFileOffset, copyRowBytes * blockSizeHeight);
                    stagingBuffer = stagingBuffer + copyRowBytes * blockSizeHeight;
                }

                // This region describes the processing of the border at the end of the row. The behaviour
                // is exactly the same as the region above.
                if ((sourceOffsetX + copyPageSizeX + border) > sourceMipSize)
                {
                    // The trailing border goes on from the column after the page, modulo the mip
                    // width: offset 0 with 128 columns of a 128-texel mip gives (0 + 128) % 128 =
                    // 0.
                    uint borderOffsetX       = (sourceOffsetX + copyPageSizeX) % sourceMipSize;
                    uint rowAbsoluteOffsetX  = currentStagingOffsetY + borderOffsetX * blockSizeHeight;
                    long copyRowFileOffset   = sourceFileOffset + sourceMipStartAddress + rowAbsoluteOffsetX * bytesPerBlock / elementsPerBlock;
                    AsyncReadCommandBuffer.AddCommand(ref cmdBuffer, stagingBuffer, copyRowFileOffset, borderBlocks * blockSizeHeight);
                    stagingBuffer = stagingBuffer + borderBlocks * blockSizeHeight;
                }
                // Advances by the full pitch times the block height even when this row's reads
                // were shorter, keeping rows at a fixed stride in staging.
                destinationBufferSize += pageRowBytes * blockSizeHeight;
            }

            return destinationBufferSize;
        }
    }
}
