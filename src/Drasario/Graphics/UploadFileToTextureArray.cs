/*
 * Streams texture mip data from files into GPU textures using three cooperating structs.
 * TextureCopyPool keeps a bounded set of reusable CPU-side Texture2D objects, matched by width,
 * height, mip count and format, and hands out index handles to them. UploadFileToTextureArray
 * first records each upload request. Each Execute call then gives a registered request a pooled
 * texture and queues one async file read per mip into that texture's pixel memory. When the reads
 * complete, it applies the texture, records a copy into the destination array slice, and frees
 * both the slot and the texture. It also counts in-flight loads per destination array shape to
 * limit how many run at once. UploadFileToNativeTextureArray follows a similar path through the
 * native graphics plugin: it reads into one shared CPU staging block divided by an offset
 * allocator, then copies from a shared upload buffer into a native texture slice.
 */
using System;
using Drasario.Common;
using Drasario.Streaming;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    /// <summary>
    /// Pool of CPU-writable Texture2D objects that are created on demand and reused when a request
    /// has the same shape. Elements below elementCount hold a created texture, and elements past it
    /// are unused capacity. Handles are plain indices into elements, so they only mean something
    /// until Dispose drops the array.
    /// </summary>
    [GraphicsProfile("StreamingSystemTest>UploadFileToArray", GraphicsProfileAttribute.BufferType.CommandBuffer, true)]
    public unsafe struct TextureCopyPool
    {
        /// <summary>
        /// Index of a pool element; InvalidHandle, with all bits set, means no element.
        /// </summary>
        public struct Handle
        {
            public const uint InvalidHandle = 0xffffffff;

            public uint         index;

            public static readonly Handle Invalid = new Handle { index = InvalidHandle };

            public static bool              IsValid(in Handle handle)
            {
                return handle.index != InvalidHandle;
            }
        };

        /// <summary>
        /// Available means the created texture may be handed out again; InUse means a handle
        /// currently owns it.
        /// </summary>
        enum ElementState
        {
            Available,
            InUse,
        }

        struct Element
        {
            public ElementState state;
            public Texture2D    texture;
        }

        /// <summary>
        /// Number of elements whose texture has been created. RegisterTexture raises it by one per
        /// new texture and never past elements.Length, and Dispose resets it to zero.
        /// </summary>
        uint            elementCount;
        Element[]       elements;

        /// <summary>
        /// Running total in bytes of the mip chains of the textures this pool created.
        /// RegisterTexture adds to it, and Dispose leaves it unchanged.
        /// </summary>
        public uint                 totalAllocateSize;

        /// <summary>
        /// Reserves room for textureCount textures without creating any; RegisterTexture creates
        /// them on first use.
        /// </summary>
        public static TextureCopyPool       Create(int textureCount)
        {
            TextureCopyPool temp = new TextureCopyPool
            {
                elements = new Element[textureCount],
                elementCount = 0,
            };

            for(uint i = 0 ; i < temp.elements.Length ; ++i)
            {
                temp.elements[i] = new Element
                {
                    state = ElementState.Available,
                    texture = null,
                };
            }

            return temp;
        }

        public static Handle            RegisterTexture(ref TextureCopyPool pool, uint width, uint height, uint mipmapCount, GraphicsFormat graphicsFormat, out Texture2D dest)
        {
            Handle      h = Handle.Invalid;
            dest = null;
            
            // Reuse comes first: the scan covers only created elements and takes the first
            // Available one whose width, height, mip count and format all match. Because the scan
            // stops at elementCount, texture is never null here.
            for(uint i = 0 ; i < pool.elementCount ; ++i)
            {
                ref var     element = ref pool.elements[i];
                if(element.state == ElementState.Available)
                {
                    ref var texture = ref element.texture;
                    if(texture.width == width &&
                        texture.height == height &&
                        texture.mipmapCount == mipmapCount &&
                    texture.graphicsFormat == graphicsFormat)
                    {
                        h       = new Handle
                        {
                            index   = i,
                        };

                        element.state   = ElementState.InUse;
                        break;
                    }
                }
            }

            // Create a new one.
            if(!Handle.IsValid(in h) && pool.elementCount < pool.elements.Length)
            {
                // This point is reached only when no match was found and capacity remains;
                // otherwise h stays Invalid and dest stays null, so callers must check the
                // returned handle. The post-increment claims the next unused slot and counts it as
                // created in one step.
                uint        index = pool.elementCount++;
                // These flags skip pixel initialization and the upload at creation, and ask for a
                // mip chain. The pixels are written later through GetPixelData and pushed to the
                // GPU with Apply.
                var flags = (TextureCreationFlags) (0 | TextureCreationFlags.DontInitializePixels | TextureCreationFlags.DontUploadUponCreate | TextureCreationFlags.MipChain);
                pool.elements[index] = new Element
                {
                    state = ElementState.InUse,
                    texture = new Texture2D((int)width, (int)height, graphicsFormat, (int)mipmapCount, flags),
                };
                
                pool.elements[index].texture.name                   = "TextureCopyPoolElement";
                // DontSaveInEditor keeps the editor from saving these runtime-only textures into
                // assets or scenes.
                pool.elements[index].texture.hideFlags              = HideFlags.DontSaveInEditor;

                h = new Handle
                {
                    index   = index,
                };

                // Example: a 256x256 RGBA8 texture with 9 mips adds 262144 + 65536 + 16384 + 4096
                // + 1024 + 256 + 64 + 16 + 4 = 349524 bytes.
                pool.totalAllocateSize                              += GraphicsFormatUtility.ComputeMipChainSize((int)width, (int)height, graphicsFormat, (int)mipmapCount);
            }
            
            // dest is filled from the element on both the reuse path and the create path; a full
            // pool leaves it null.
            if(Handle.IsValid(in h))
            {
                dest = pool.elements[h.index].texture;
            }
            
            return h;
        }

        /// <summary>
        /// Overload that requests a pooled texture with the same shape as an existing texture.
        /// </summary>
        public static Handle            RegisterTexture(ref TextureCopyPool pool, Texture2D source, out Texture2D dest)
        {
            return RegisterTexture(ref pool, (uint)source.width, (uint)source.height, (uint)source.mipmapCount, source.graphicsFormat, out dest);
        }

        public static void              UnregisterTexture(ref TextureCopyPool pool, Handle handle)
        {
            // BE CAREFUL -> CALLING TWICE THIS FUNCTION WITH AN HANDLE.IS VALID CAN CAUSE BUGS!!! KEEP A TRACK ON HANDLE VALIDITY FROM CALLER SIDE.
            if (Handle.IsValid(in handle))
            {
                // Only marks the element Available; the texture stays allocated so a later request
                // of the same shape can reuse it. An Invalid handle is ignored.
                pool.elements[handle.index].state = ElementState.Available;
            }
        }
        
        /// <summary>
        /// Returns null for an Invalid handle; a valid index is used as given, without a range
        /// check.
        /// </summary>
        public static Texture2D         GetTexture(ref TextureCopyPool pool, Handle handle)
        {
            if (Handle.IsValid(in handle))
            {
                return pool.elements[handle.index].texture;
            }

            return null;
        }
        
        /// <summary>
        /// Destroys every created texture and drops the element array, so the pool must be created
        /// again before any further call.
        /// </summary>
        public static void              Dispose(ref TextureCopyPool pool)
        {
            for(int i = 0 ; i < pool.elementCount ; ++i)
            {
                GraphicsHelper.DisposeTexture2D(ref pool.elements[i].texture);
            }

            pool.elements   = null;
            pool.elementCount  = 0;
        }
    }
    
    /// <summary>
    /// Native-plugin variant: one upload-type memory block with a buffer in it, plus a CPU staging
    /// block of the same size, are divided by an offset allocator into per-upload regions. Each
    /// upload element owns an async read command buffer that loads file bytes into its region.
    /// </summary>
    [GraphicsProfile("StreamingSystemTest>UploadFileToNativeTextureArray", GraphicsProfileAttribute.BufferType.CommandBuffer, true)]
    public unsafe struct UploadFileToNativeTextureArray
    {
        /// <summary>
        /// Free slots can be claimed; Loading has a file read in flight into staging memory;
        /// Uploading names the copy-to-video-memory stage.
        /// </summary>
        enum UploadElementState
        {
            Free,
            Loading,
            Uploading,
        }

        public struct DestinationDescription
        {
            public NativeGraphics.Texture   texture;
            public uint                     slice;
        }

        public struct SourceDescription
        {
            public GraphicsFormat   format;
            public int              width;
            public int              height;
            public int              mipmapCount;
        }

        /// <summary>
        /// Per-upload state: the staging region, plus the source shape and destination slice needed
        /// to finish the copy after the read completes.
        /// </summary>
        struct UploadElement
        {
            public UploadElementState           state;
            public AsyncReadCommandBuffer       cmdBuffer;
            public uint                         uploadingTime;
            public GraphicsOffsetAllocator.AllocationHandle allocation;
            public SourceDescription            source;
            public DestinationDescription       destination;
        }

        /// <summary>
        /// Alignment reported by the plugin; both the total buffer size and every region size are
        /// rounded up to it.
        /// </summary>
        uint                                sharedBufferAlignment;
        NativeGraphics.Memory               textureSharedMemory;
        NativeGraphics.Buffer               textureSharedBuffer;
        /// <summary>
        /// CPU staging memory with the same size as the shared buffer, so one region offset
        /// addresses the same bytes in both.
        /// </summary>
        void*                               textureCPUMemory;
        GraphicsOffsetAllocator             textureAllocator;

        GraphicsPoolAllocator<UploadElement> elements;
        /// <summary>
        /// Number of elements whose file read has been submitted; RegisterTextureUpload raises it.
        /// </summary>
        uint                                loadingElementCount;
        uint                                uploadingElementCount;

        CommandBuffer                       cmdBuffer;
        
        /// <summary>
        /// sizeInBytes is rounded up to the buffer alignment first, so the GPU memory, the staging
        /// block and the offset allocator all cover the same range; e.g. 1000 bytes with alignment
        /// 256 becomes 1024.
        /// </summary>
        public static UploadFileToNativeTextureArray        Create(uint elementCount, uint sizeInBytes)
        {
            uint alignement                                 = NativeGraphicsPlugin.GetBufferAlignment();
            sizeInBytes = Align(sizeInBytes, alignement);

            var memory                                      = NativeGraphicsPlugin.AllocateMemory(sizeInBytes, NativeGraphics.MemoryType.Upload, NativeGraphics.ResourceType.Buffer);
            var buffer                                      = NativeGraphicsPlugin.CreateBuffer(&memory, 0, 1, sizeInBytes, NativeGraphics.BufferUsageFlags.Texture, NativeGraphics.ResourceFlags.None, NativeGraphics.ResourceStageFlags.Common);
                        
            UploadFileToNativeTextureArray temp             = new UploadFileToNativeTextureArray
            {
                sharedBufferAlignment                       = alignement,
                textureSharedMemory                         = memory,
                textureSharedBuffer                         = buffer,
                textureCPUMemory                            = UnsafeUtility.Malloc(sizeInBytes, UnsafeUtility.AlignOf<uint>(), Allocator.Persistent),
                textureAllocator                            = GraphicsOffsetAllocator.Create(sizeInBytes, 128*1024),
                elements                                    = GraphicsPoolAllocator<UploadElement>.Create(elementCount),
                loadingElementCount                         = 0,
                uploadingElementCount                       = 0,
                cmdBuffer                                   = new CommandBuffer
                {
                    name                                    = "Texture Upload Native"
                },
            };

            // Each pool slot gets its own read command buffer with room for one command, because
            // this variant reads a whole mip chain in one contiguous read.
            for(int i = 0 ; i < temp.elements.allocator.count ; ++i)
            {
                var element                                 = (temp.elements.memory + i);
                *element = new UploadElement
                {
                    cmdBuffer   = AsyncReadCommandBuffer.Create(1, AsyncReadCommandBuffer.Flags.None),
                    state       = UploadElementState.Free,
                    source      = default,
                    destination = default,
                    allocation  = GraphicsOffsetAllocator.AllocationHandle.Invalid,
                };
            }

            return temp;
        }

        public static bool      RegisterTextureUpload(ref UploadFileToNativeTextureArray pool, in SourceDescription srcDesc, ref AsyncFileHandle fileHandle, string filePath, long fileOffset, bool closeFile, in DestinationDescription dstDesc)
        {
            bool success                                    = false;
            // Nothing is done when every element is taken, and the method returns false.
            if(GraphicsPoolAllocator<UploadElement>.HasSpace(in pool.elements))
            {
                // Opening is only scheduled here. HasFailed is checked right after, so a file that
                // is still opening but has not failed goes ahead.
                if(AsyncFileHandle.IsClosed(in fileHandle))
                {
                    AsyncFileHandle.ScheduleOpenFile(ref fileHandle, filePath, DrasarioAsyncReadManager.ThreadIndex.AutoAssign);
                }

                if(!AsyncFileHandle.HasFailed(in fileHandle))
                {
                    // Prepare upload.
                    var textureDesc                         = new NativeGraphics.TextureDescription
                    {
                        width                               = (uint)srcDesc.width,
                        height                              = (uint)srcDesc.height,
                        format                              = NativeGraphicsHelper.GetTextureFormat(srcDesc.format),
                        mipCount                            = (uint)srcDesc.mipmapCount,
                        clear                               = new NativeGraphics.ClearDescription(),
                        depthOrSlice                        = 1,
                        dimension                           = NativeGraphics.TextureDimension.Tex2D,
                        flags                               = NativeGraphics.TextureFlags.UseMips,
                        resourceFlags                       = NativeGraphics.ResourceFlags.None,
                    };
                    // Two different sizes are used: textureSize is the plugin's layout size and
                    // reserves staging space, while readSize is the packed mip chain size that is
                    // read from the file.
                    var textureSize                         = NativeGraphicsPlugin.GetTextureSize(&textureDesc);
                    uint readSize                           = GraphicsFormatUtility.ComputeMipChainSize(srcDesc.width, srcDesc.height, srcDesc.format, srcDesc.mipmapCount);

                    // Align
                    textureSize                             = Align(textureSize, pool.sharedBufferAlignment);

                    GraphicsOffsetAllocator.AllocationHandle alloc;
                    // fixed pins the allocator field because Allocate takes a pointer, and pool is
                    // only a ref to a struct.
                    fixed(GraphicsOffsetAllocator* textureAllocator = &pool.textureAllocator)
                    {
                        alloc                               = GraphicsOffsetAllocator.Allocate(textureAllocator, textureSize);
                    }
                    
                    // An offset of uint.MaxValue means the staging space is exhausted. The request
                    // is then refused without taking a pool element.
                    if(alloc.offset != uint.MaxValue)
                    {
                        success                             = true;
                        // Prepare upload
                        UploadElement* element;
                        GraphicsPoolAllocator<UploadElement>.Allocate(ref pool.elements, out element);
                        // The read lands in the staging block at the region's offset, which is the
                        // same offset later used in the shared buffer.
                        AsyncReadCommandBuffer.AddCommand(ref element->cmdBuffer, (byte*)pool.textureCPUMemory + alloc.offset, fileOffset, (long)readSize);
                        AsyncReadCommandBuffer.Submit(ref element->cmdBuffer, filePath);
                        element->allocation                 = alloc;
                        element->source                     = srcDesc;
                        element->destination                = dstDesc;
                        // The slot turns Loading only after the read has been submitted, and
                        // loadingElementCount counts such slots.
                        element->state                      = UploadElementState.Loading;
                        
                        pool.loadingElementCount++;
                    }
                }
            }
            
            return success;
        }

        /// <summary>
        /// Uploads the region's staged bytes into the shared buffer at the same offset, then
        /// records a copy from there into the destination slice on cmdBuffer.
        /// </summary>
        static void             UploadToVideoMemory(ref UploadFileToNativeTextureArray pool, GraphicsOffsetAllocator.AllocationHandle allocation, in SourceDescription source, in DestinationDescription destination)
        {
            var textureDesc                         = new NativeGraphics.TextureDescription
            {
                width                               = (uint)source.width,
                height                              = (uint)source.height,
                format                              = NativeGraphicsHelper.GetTextureFormat(source.format),
                mipCount                            = (uint)source.mipmapCount,
                clear                               = new NativeGraphics.ClearDescription(),
                depthOrSlice                        = 1,
                dimension                           = NativeGraphics.TextureDimension.Tex2D,
                flags                               = NativeGraphics.TextureFlags.UseMips,
                resourceFlags                       = NativeGraphics.ResourceFlags.None,
            };

            uint offset                              = allocation.offset;
            fixed(NativeGraphics.Buffer* sharedBuffer = &pool.textureSharedBuffer)
            {
                NativeGraphicsPlugin.UploadTextureData(sharedBuffer, offset, &textureDesc, 0, textureDesc.mipCount, (byte*)pool.textureCPUMemory + offset);
            }
            
            // Copy mip level from structured buffer to texture array.
            uint      mipSkipCount                          = (uint)math.max(0, (int)destination.texture.desc.mipCount - source.mipmapCount);
            fixed(NativeGraphics.Buffer* sharedBuffer = &pool.textureSharedBuffer)
            fixed(NativeGraphics.Texture* destinationTexture = &destination.texture)
            {
                NativeGraphicsPlugin.CopyBufferToTexture(pool.cmdBuffer, sharedBuffer, offset, destinationTexture, math.max(0, mipSkipCount), (uint)source.mipmapCount, destination.slice, 1);
            }
        }

        /// <summary>
        /// Number of free element slots, i.e. how many more uploads may be registered before slots
        /// run out; staging space can still refuse one.
        /// </summary>
        public static uint      GetFreeCount(in UploadFileToNativeTextureArray pool)
        {
            return pool.elements.allocator.freeCount;
        }

        /// <summary>
        /// Rounds up to a multiple of alignment by masking, which works only for power-of-two
        /// alignments. For example, Align(300, 256) = (300 + 255) &amp; ~255 = 512, and Align(512,
        /// 256) stays 512.
        /// </summary>
        static uint         Align(uint size, uint alignment)
        {
            return (size + (alignment - 1)) & ~(alignment - 1);
        }
        
        /// <summary>
        /// Returns a fixed count of 2.
        /// </summary>
        static uint                     GetSwapChainBufferCount()
        {
            return 2u;
        }
    }
    
    /// <summary>
    /// A upload struct wrapping the texture upload workflow. All call are non thread safe.
    /// </summary>
    [GraphicsProfile("StreamingSystemTest>UploadFileToTextureArray", GraphicsProfileAttribute.BufferType.CommandBuffer, true)]
    public unsafe struct UploadFileToTextureArray
    {
        /// <summary>
        /// Free slots can be claimed; Registered waits for Execute to start its reads; Loading has
        /// reads in flight into a pooled texture.
        /// </summary>
        enum UploadElementState
        {
            Free,
            Registered,
            Loading,
        }

        /// <summary>
        /// Destination array and slice. The texture's own shape, not the source's, selects the
        /// pooled transient texture and the per-array counter entry.
        /// </summary>
        public struct DestinationDescription
        {
            public Texture2DArray           texture;
            public uint                     slice;
        }

        public struct SourceDescription
        {
            public GraphicsFormat   format;
            public int              width;
            public int              height;
            public int              mipmapCount;
        }

        /// <summary>
        /// Pointer to the caller's file handle, the byte offset where the texture data starts, and
        /// whether submitting the reads should close the file.
        /// </summary>
        struct FileDescription
        {
            public unsafe AsyncFileHandle*                       handle;
            public long                         offset;
            public bool                         close;
        }

        struct UploadElement
        {
            public UploadElementState           state;
            public AsyncReadCommandBuffer       cmdBuffer;
            public SourceDescription            source;
            public DestinationDescription       destination;
            public FileDescription              file;
            /// <summary>
            /// Pool handle of the CPU texture the reads fill; it is Invalid while the element is
            /// Registered.
            /// </summary>
            public TextureCopyPool.Handle       transientTexture;
        }

        /// <summary>
        /// Hands out element indices; elements[i] holds the state for allocator index i.
        /// </summary>
        GraphicsIndexAllocator              allocator;
        UploadElement[]                     elements;
        
        TextureCopyPool                     textures;
        /// <summary>
        /// Counts the loads currently in flight for each destination array shape, keyed by a
        /// SourceDescription built from the destination texture's width, height, format and mip
        /// count.
        /// </summary>
        GraphicsUnsafeHash<SourceDescription, uint>   texturePerArrayCounter;
        /// <summary>
        /// Maximum number of loads that may be in flight at once for any one destination shape.
        /// </summary>
        uint                                maxTexturePerArray;
        
        uint                                registeredElementCount;
        uint                                loadingElementCount;
        
        CommandBuffer                       uploadCommandBuffer;

        /// <summary>
        /// The texture pool is sized maxTextureArrayCount * elementCount; e.g. 4 arrays and 16
        /// elements allow 64 pooled textures. The counter hash is created with maxTextureArrayCount
        /// entries.
        /// </summary>
        public static UploadFileToTextureArray Create(uint elementCount, uint maxTextureArrayCount, uint maxTexturePerArray, uint textureMaxSize)
        {
            UploadFileToTextureArray temp       = new UploadFileToTextureArray
            {
                allocator                       = GraphicsIndexAllocator.Create(elementCount),
                elements                        = new UploadElement[elementCount],
                textures                        = TextureCopyPool.Create((int)(maxTextureArrayCount * elementCount)),
                maxTexturePerArray              = maxTexturePerArray,
                texturePerArrayCounter          = GraphicsUnsafeHash<SourceDescription, uint>.Create(maxTextureArrayCount,  64, Allocator.Persistent),
                registeredElementCount          = 0,
                loadingElementCount             = 0,
                uploadCommandBuffer             = new CommandBuffer
                {
                    name                        = "UploadFileToTextureArray"
                },
            };
            
            // Each element's read command buffer gets one command slot per mip of a textureMaxSize
            // texture, because Execute issues one read per mip level.
            uint textureChainSizeMax            = (uint)TextureHelper.GetTextureMipmapsCount((int)textureMaxSize);
            
            for(int i = 0 ; i < temp.elements.Length ; ++i)
            {
                temp.elements[i]                = new UploadElement
                {
                    state                       = UploadElementState.Free,
                    cmdBuffer                   = AsyncReadCommandBuffer.Create(textureChainSizeMax, AsyncReadCommandBuffer.Flags.None),
                    destination                 = default,
                    transientTexture            = TextureCopyPool.Handle.Invalid,
                };
            }

            return temp;
        }

        public static ulong         HashFunc(SourceDescription* desc)
        {
            // Packs width from bit 48 up, height from bit 32, format from bit 16 and mip count in
            // the low 16 bits. Values that need more than 16 bits spill into the next field up,
            // and AreEquals compares the four fields exactly.
            return ((ulong)desc->width << 48) | ((ulong)desc->height << 32) | ((ulong)desc->format << 16) | (ulong)desc->mipmapCount;
        }

        public static bool          AreEquals(SourceDescription* a, SourceDescription* b)
        {
            return a->width == b->width &&
                   a->height == b->height &&
                   a->format == b->format &&
                   a->mipmapCount == b->mipmapCount;
        }
        
        /// <summary>
        /// Cancels reads still in flight and clears those command buffers, then disposes every
        /// element's command buffer. After that it releases the index allocator, the texture pool,
        /// the counter hash and the internal command buffer. Registered elements need no cancel
        /// because no reads were submitted for them.
        /// </summary>
        public static void          Dispose(ref UploadFileToTextureArray pool)
        {
            if(pool.elements != null)
            {
                for(int i = 0 ; i < pool.elements.Length ; ++i)
                {
                    ref var     element = ref pool.elements[i];
                    fixed(AsyncReadCommandBuffer *cmdBuffer = &element.cmdBuffer)
                    {
                        if(element.state == UploadElementState.Loading)
                        {
                            if(!AsyncReadCommandBuffer.IsComplete(cmdBuffer))
                            {
                                AsyncReadCommandBuffer.Cancel(cmdBuffer);
                            }
                            AsyncReadCommandBuffer.Clear(cmdBuffer);
                            element.state               = UploadElementState.Free;
                        }
                        AsyncReadCommandBuffer.Dispose(cmdBuffer);
                    }
                }
            }
            pool.elements   = null;
            
            fixed(GraphicsIndexAllocator *allocator = &pool.allocator)
            {
                GraphicsIndexAllocator.Dispose(allocator);
            }
            TextureCopyPool.Dispose(ref pool.textures);
            GraphicsUnsafeHash<SourceDescription, uint>.Dispose(ref pool.texturePerArrayCounter);

            // Because the field is set to null after Dispose, a second call skips the command
            // buffer.
            if (pool.uploadCommandBuffer != null)
            {
                pool.uploadCommandBuffer.Dispose();
                pool.uploadCommandBuffer    = null;
            }
        }
        
        /// <summary>
        /// Only records the request; no read starts until Execute. Returns false and an Invalid
        /// handle when no index is free or the file handle reports failure.
        /// </summary>
        public static bool      RegisterTextureUpload(ref UploadFileToTextureArray pool, in SourceDescription srcDesc, ref AsyncFileHandle fileHandle, string filePath, long fileOffset, bool closeFile, in DestinationDescription dstDesc, out GraphicsIndexAllocator.AllocationHandle handle)
        {
            handle                                          = GraphicsIndexAllocator.AllocationHandle.Invalid;
            bool    success                                 = false;
            fixed(GraphicsIndexAllocator* allocator = &pool.allocator)
            {
                if(GraphicsIndexAllocator.HasSpace(allocator))
                {
                    // Opening is only scheduled; the failure check right after lets a file that is
                    // still opening go ahead.
                    if(AsyncFileHandle.IsClosed(in fileHandle))
                    {
                        AsyncFileHandle.ScheduleOpenFile(ref fileHandle, filePath, DrasarioAsyncReadManager.ThreadIndex.AutoAssign);
                    }

                    if(!AsyncFileHandle.HasFailed(in fileHandle))
                    {
                        handle                                  = GraphicsIndexAllocator.Allocate(allocator);
                        ref var         element                 = ref pool.elements[handle.index];
                        element.state                           = UploadElementState.Registered;
                        element.source                          = srcDesc;
                        element.destination                     = dstDesc;
                        // The pointer to fileHandle is stored and dereferenced later in Execute to
                        // submit the reads, so the AsyncFileHandle passed by ref is still used
                        // after this method returns.
                        fixed (AsyncFileHandle* handleptr = &fileHandle)
                        {
                            element.file                        = new FileDescription
                            {
                                handle                          = handleptr,
                                offset                          = fileOffset,
                                close                           = closeFile,
                            };
                        }
                        // No pooled texture is held yet; Execute picks one when it starts the
                        // reads.
                        element.transientTexture                = TextureCopyPool.Handle.Invalid;
                        pool.registeredElementCount++;

                        success                                 = true;
                    }
                }
            }
            

            return success;
        }

        /// <summary>
        /// True once the slot is Free again, after completion or Cancel. Execute and Cancel return
        /// the index to the allocator, so a later registration can take the same index, and this
        /// handle then reports that new upload's state.
        /// </summary>
        public static bool      IsCompleted(in UploadFileToTextureArray pool, in GraphicsIndexAllocator.AllocationHandle handle)
        {
            return pool.elements[handle.index].state == UploadElementState.Free;
        }

        /// <summary>
        /// An Invalid handle or an already Free slot does nothing. A Registered slot only lowers
        /// its count. A Loading slot also cancels its reads and gives back its place in the
        /// per-array counter, which is looked up by destination shape just as in Execute.
        /// </summary>
        public static void      Cancel(ref UploadFileToTextureArray pool, in GraphicsIndexAllocator.AllocationHandle handle)
        {
            if(handle.index == GraphicsIndexAllocator.AllocationHandle.Invalid.index)
            {
                return;
            }
            ref var element                                     = ref pool.elements[handle.index];
            
            if(element.state == UploadElementState.Free)
            {
                return;
            }

            if(element.state == UploadElementState.Registered)
            {
                pool.registeredElementCount--;
            }
            else if(element.state == UploadElementState.Loading)
            {
                fixed(AsyncReadCommandBuffer *cmdBuffer = &element.cmdBuffer)
                {
                    AsyncReadCommandBuffer.Cancel(cmdBuffer);
                }
                pool.loadingElementCount--;
                
                // Retrieve counter for texture array. update.
                SourceDescription srcDesc              = new SourceDescription
                {
                    width = element.destination.texture.width,
                    height = element.destination.texture.height,
                    format = element.destination.texture.graphicsFormat,
                    mipmapCount = element.destination.texture.mipmapCount,
                };

                if (GraphicsUnsafeHash<SourceDescription, uint>.TryGetUniqueElement(in pool.texturePerArrayCounter, &srcDesc, out uint* dstDescCount))
                {
                    (*dstDescCount)--;
                }

            }

            // Clearing leaves the slot's command buffer empty for its next registration.
            fixed(AsyncReadCommandBuffer* cmdBuffer = &element.cmdBuffer)
            {
                if(AsyncReadCommandBuffer.IsValid(cmdBuffer))
                {
                    AsyncReadCommandBuffer.Clear(cmdBuffer);
                }
            }
            
            fixed(GraphicsIndexAllocator *allocator = &pool.allocator)
            {
                GraphicsIndexAllocator.Free(allocator, in handle);
                element.state                                   = UploadElementState.Free;
            }
            // For a slot that was Registered, transientTexture is Invalid, so this does nothing;
            // for a Loading slot it returns the pooled texture to the pool.
            TextureCopyPool.UnregisterTexture(ref pool.textures, element.transientTexture);
        }

        public static uint      GetFreeCount(in UploadFileToTextureArray pool)
        {
            // Number of free element indices, i.e. how many more uploads RegisterTextureUpload can
            // accept.
            return pool.allocator.freeCount;
        }

        /// <summary>
        /// Runs two passes per call: the first starts reads for Registered elements, the second
        /// finishes Loading elements whose reads are done. Copies go on commandBuffer when one is
        /// given, otherwise on the internal buffer. Only the internal buffer is executed and
        /// cleared here, so a caller-supplied buffer must be executed by the caller. Returns true
        /// when at least one copy was recorded.
        /// </summary>
        public static bool      Execute(ref UploadFileToTextureArray pool, UnityEngine.Rendering.CommandBuffer commandBuffer = null)
        {
            bool    executed            = false;
            var     uploadCmdBuffer     = commandBuffer ?? pool.uploadCommandBuffer;
            // Dispatch commmand.
            if (pool.registeredElementCount > 0)
            {
                for(uint i = 0 ; i < pool.elements.Length ; ++i)
                {
                    ref var element     = ref pool.elements[i];
                    
                    if(element.state == UploadElementState.Registered)
                    {
                        // Insert if missing.
                        SourceDescription   srcDesc     = new SourceDescription
                        {
                            width           = element.destination.texture.width,
                            height          = element.destination.texture.height,
                            format          = element.destination.texture.graphicsFormat,
                            mipmapCount     = element.destination.texture.mipmapCount,
                        };
                        // When AddUniqueElement reports true, the entry for this shape is treated
                        // as new and starts at zero.
                        if (GraphicsUnsafeHash<SourceDescription, uint>.AddUniqueElement(ref pool.texturePerArrayCounter, &srcDesc, out uint* dstDescCount))
                        {
                            *dstDescCount = 0;
                        }
                        
                        // Enforces maxTexturePerArray. With a limit of 4 and 3 loads in flight,
                        // this load starts; at 4 it stays Registered and is tried again on a later
                        // Execute.
                        if (*dstDescCount + 1 <= pool.maxTexturePerArray)
                        {
                            // The pooled texture matches the destination array's shape, not the
                            // source's. An Invalid handle means no matching texture is free and
                            // the pool is full, so the element also stays Registered for a later
                            // call.
                            var     handle      = TextureCopyPool.RegisterTexture(ref pool.textures, (uint)element.destination.texture.width, (uint)element.destination.texture.height, (uint)element.destination.texture.mipmapCount, element.destination.texture.graphicsFormat, out Texture2D      dest);
                            
                            if (TextureCopyPool.Handle.IsValid(in handle))
                            {
                                
                                uint        memSizeInBytes      = GraphicsFormatUtility.ComputeMipChainSize(element.source.width, element.source.height, element.source.format, element.source.mipmapCount);
                                int         sourceChainCount    = element.source.mipmapCount;
                                int         destChainCount      = dest.mipmapCount;
                                // diffChainCount lines up the two chains at their smallest mips.
                                // For example, a 512x512 source with 10 mips going into a 2048
                                // array with 12 mips gives diff 2 and skip 0, and compares 512
                                // with 2048 >> 2 = 512. The other way round, a 2048 source with 12
                                // mips into a 512 array with 10 mips gives diff -2 and skip 2, and
                                // compares 2048 >> 2 = 512 with 512.
                                int         diffChainCount      = destChainCount - sourceChainCount;
                                int         skipSourceMipLevel  = math.max(0, -diffChainCount);
                                int         sourceWidth         = element.source.width >> skipSourceMipLevel;
                                int         sourceHeight        = element.source.height >> skipSourceMipLevel;
                                int         destWidth           = dest.width >> Mathf.Max(0, diffChainCount);
                                int         destHeight          = dest.height >> Mathf.Max(0, diffChainCount);

                                // A size mismatch is only logged; the reads are still scheduled.
                                if (sourceWidth != destWidth || sourceHeight != destHeight)
                                {
                                    IDrasarioLogger.LogError<GraphicsLogTag>(nameof(UploadFileToTextureArray), $"Incorrect Size for texture. Source : ({sourceWidth},{sourceHeight}). Dest : ({destWidth},{destHeight}).");
                                }


                                var         fileOffset          = element.file.offset;

                                // Skip offset
                                for (int mip = 0; mip < skipSourceMipLevel; ++mip)
                                {
                                    // Mip sizes are summed from level 0, so the file is read as a
                                    // packed chain that starts with the largest level; this moves
                                    // fileOffset past the source levels that have no destination
                                    // level.
                                    fileOffset                  += GraphicsFormatUtility.ComputeMipmapSize(element.source.width >> mip, element.source.height >> mip, element.source.format);
                                }
                                
                                // Schedule upload.
                                for (int mip = skipSourceMipLevel; mip < destChainCount - diffChainCount; ++mip)
                                {
                                    // In the first example above, source mips 0 to 9 go to
                                    // destination levels 2 to 11; in the second, source mips 2 to
                                    // 11 go to levels 0 to 9.
                                    var     sourceMipLevel      = mip;
                                    var     destMipLevel        = mip + diffChainCount;
                                    var     readSize            = (long)GraphicsFormatUtility.ComputeMipmapSize(element.source.width >> sourceMipLevel, element.source.height >> sourceMipLevel, element.source.format);
                                    var     data                = dest.GetPixelData<byte>(destMipLevel);
                                    // Each read writes straight into the pooled texture's CPU
                                    // pixel buffer for that level. The read length is the
                                    // destination level's byte length, while fileOffset moves by
                                    // the source level's size; the two agree when the shapes line
                                    // up.
                                    AsyncReadCommandBuffer.AddCommand(ref element.cmdBuffer, (byte*)data.GetUnsafePtr<byte>(), fileOffset, (long)data.Length);
                                    fileOffset                  += readSize;
                                }

                                // Turns the stored pointer back into the caller's file handle, and
                                // the submission also passes on the close flag recorded at
                                // registration.
                                ref var     fileHandle          = ref UnsafeUtility.AsRef<AsyncFileHandle>(element.file.handle);
                                AsyncReadCommandBuffer.Submit(ref element.cmdBuffer, ref fileHandle, element.file.close);

                                // The element turns Loading only after submission, and the counter
                                // increment holds a place for this shape until the load completes
                                // or is cancelled.
                                element.state           = UploadElementState.Loading;
                                element.transientTexture = handle;
                                pool.registeredElementCount--;
                                pool.loadingElementCount++;
                                *dstDescCount           = *dstDescCount + 1;
                            }
                        }
                    }
                }
            }

            // Update loading texture.
            if (pool.loadingElementCount > 0)
            {
                // The loop visits every slot, because Loading elements can sit at any index.
                for(uint i = 0 ; i < pool.elements.Length ; ++i)
                {
                    ref var         element         = ref pool.elements[i];
                    if(element.state == UploadElementState.Loading)
                    {
                        fixed(AsyncReadCommandBuffer* cmdBuffer = &element.cmdBuffer)
                        {
                            if(AsyncReadCommandBuffer.IsComplete(cmdBuffer))
                            {
                                var     textureObject           = TextureCopyPool.GetTexture(ref pool.textures, element.transientTexture);
                                                                            // Apply(false) pushes the filled CPU pixels to the
                                                                            // pooled texture's GPU copy without recomputing
                                                                            // mips, so the mip levels read from the file are
                                                                            // kept.
                                                                            textureObject.Apply(false);
                                
                                int         sourceChainCount    = element.source.mipmapCount;
                                int         destChainCount      = textureObject.mipmapCount;
                                int         diffChainCount      = destChainCount - sourceChainCount;
                                // A positive diff means the top levels of the pooled texture got
                                // no file data; e.g. diff 2 passes 2, and a negative diff passes
                                // 0.
                                int         skipsourceChainCount = math.max(0, diffChainCount);
                                
                                
                                
                                
                                // Upload to video memory.
                                TextureHelper.UploadTextureToArray(uploadCmdBuffer,
                                    textureObject, 
                                    (uint)skipsourceChainCount, 
                                    element.destination.texture, 
                                    element.destination.slice);
                                // Marks that uploadCmdBuffer now holds work that has to run.
                                executed                = true;
                                
                                // Free Object
                                fixed (GraphicsIndexAllocator* allocator = &pool.allocator)
                                {
                                    // The loop index is the allocator index, because elements[i]
                                    // belongs to index i.
                                    var     handle      = new GraphicsIndexAllocator.AllocationHandle
                                    {
                                        index           = i,
                                    };
                                    GraphicsIndexAllocator.Free(allocator, in handle);
                                    element.state           = UploadElementState.Free;
                                }
                                
                                pool.loadingElementCount--;
                                // Clearing leaves the slot's command buffer empty for its next
                                // registration.
                                AsyncReadCommandBuffer.Clear(cmdBuffer);
                                
                                // Returns the pooled texture so a later Execute can hand it out
                                // again.
                                TextureCopyPool.UnregisterTexture(ref pool.textures, element.transientTexture);
                                
                                // Retrieve counter for texture array. update.
                                SourceDescription srcDesc              = new SourceDescription
                                {
                                    width = element.destination.texture.width,
                                    height = element.destination.texture.height,
                                    format = element.destination.texture.graphicsFormat,
                                    mipmapCount = element.destination.texture.mipmapCount,
                                };
                                // Gives back the per-shape place taken when the reads started, so
                                // another Registered element for this array shape can start.
                                if (GraphicsUnsafeHash<SourceDescription, uint>.TryGetUniqueElement(in pool.texturePerArrayCounter, &srcDesc, out uint* dstDescCount))
                                {
                                    (*dstDescCount)--;
                                }
                            }
                        }
                    }
                }
                
                // Only the internal buffer is run here, and it is cleared right after so the next
                // call starts with it empty.
                if(executed && uploadCmdBuffer == pool.uploadCommandBuffer)
                {
                    UnityEngine.Graphics.ExecuteCommandBuffer(pool.uploadCommandBuffer);
                    pool.uploadCommandBuffer.Clear();
                }
            }

            return executed;
        }
    }
}
