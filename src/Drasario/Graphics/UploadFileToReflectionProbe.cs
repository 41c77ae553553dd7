/*
 * Streams one mip level of a cubemap from a file into pooled intermediate cubemaps.
 * RegisterTextureUpload takes a slot from the index allocator, opens the file if it is closed and
 * stores the request as Registered. Execute gives each Registered slot a pooled cubemap at the
 * pool's full resolution, queues one async read per face straight into that face's pixel data, and
 * submits the reads. A later Execute applies the cubemaps whose reads finished. IsCompleted
 * returns the texture and destination mip, then releases the slot, its read commands and the
 * pooled texture. Cancel does the same release at any stage.
 */
using System;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using Drasario.Common;
using Drasario.Streaming;

namespace Drasario.Graphics
{
    /// <summary>
    /// Tools that handles transfers of file to texture upload through intermediate texture upload on main thread.
    /// </summary>
    public struct UploadFileToReflectionProbe
    {
        /// <summary>
        /// Slots move Free, Registered, Loading, Completed, then back to Free through IsCompleted
        /// or Cancel. registeredElementCount and loadingElementCount track the middle states;
        /// Completed slots still count as loading.
        /// </summary>
        private enum UploadElementState
        {
            Free = 0,
            Registered = 1,
            Loading = 2,
            Completed = 3,
        }

        private struct FileDescription
        {
            /// <summary>
            /// Taken from the caller's handle inside a fixed block. Execute reads it back through
            /// UnsafeUtility.AsRef when submitting, so it refers to the caller's handle, not a
            /// copy.
            /// </summary>
            public unsafe AsyncFileHandle* handle;
            public long offset;
            public bool close;
        }

        private struct UploadElement
        {
            public UploadElementState state;
            public AsyncReadCommandBuffer cmdBuffer;
            public TextureCubeBigFileData.Description source;
            public FileDescription file;
            /// <summary>
            /// Stays Invalid until Execute obtains a pooled cubemap. Cancel and IsCompleted pass it
            /// to UnregisterTexture, which ignores Invalid.
            /// </summary>
            public TextureCubeCopyPool.Handle transientTexture;
            /// <summary>
            /// Holds the caller's source mip until submission, then Execute overwrites it with the
            /// matching mip in the full-chain destination cubemap.
            /// </summary>
            public int mip;
        }
        /// <summary>
        /// Allocation indices are used directly as indices into elements, and the allocator's
        /// freeCount is what GetFreeCount reports.
        /// </summary>
        private GraphicsIndexAllocator allocator;
        private UploadElement[] elements;
        public TextureCubeCopyPool textures;
        private uint registeredElementCount;
        private uint loadingElementCount;
        private CommandBuffer uploadCommandBuffer;
        /// <summary>
        /// Edge size of every pooled destination cubemap, whatever the source size.
        /// </summary>
        private int resolution;

        public static UploadFileToReflectionProbe Create(int resolution, uint maxConcurrentLoad)
        {
            UploadFileToReflectionProbe pool = new UploadFileToReflectionProbe { resolution = resolution, allocator = GraphicsIndexAllocator.Create(maxConcurrentLoad), elements = new UploadElement[maxConcurrentLoad], textures = TextureCubeCopyPool.Create((int)maxConcurrentLoad), registeredElementCount = 0, loadingElementCount = 0, uploadCommandBuffer = new CommandBuffer { name = "UploadFileToReflectionProbe" } };
            uint maxMipCount = (uint)TextureHelper.GetTextureMipmapsCount(resolution);
            for (int i = 0; i < pool.elements.Length; ++i)
            {
                pool.elements[i] = new UploadElement
                {
                    state = UploadElementState.Free,
                    cmdBuffer = AsyncReadCommandBuffer.Create(maxMipCount, AsyncReadCommandBuffer.Flags.Everything),
                    transientTexture = TextureCubeCopyPool.Handle.Invalid
                };
            }
            return pool;
        }
        /// <summary>
        /// Cancels any read still in flight before clearing and disposing each slot's command
        /// buffer. It then releases the allocator, the pooled cubemaps and the internal
        /// CommandBuffer.
        /// </summary>
        public static unsafe void Dispose(ref UploadFileToReflectionProbe pool)
        {
            if (pool.elements != null)
            {
                for (int i = 0; i < pool.elements.Length; ++i)
                {
                    ref UploadElement element = ref pool.elements[i];
                    fixed (AsyncReadCommandBuffer* cmdBuffer = &element.cmdBuffer)
                    {
                        if (element.state == UploadElementState.Loading)
                        {
                            if (!AsyncReadCommandBuffer.IsComplete(cmdBuffer))
                            {
                                AsyncReadCommandBuffer.Cancel(cmdBuffer);
                            }
                            AsyncReadCommandBuffer.Clear(cmdBuffer);
                            element.state = UploadElementState.Free;
                        }
                        AsyncReadCommandBuffer.Dispose(cmdBuffer);
                    }
                }
            }
            pool.elements = null;
            // The allocator API takes a pointer, so the struct field is pinned for the call.
            fixed (GraphicsIndexAllocator* alloc = &pool.allocator)
            {
                GraphicsIndexAllocator.Dispose(alloc);
            }
            TextureCubeCopyPool.Dispose(ref pool.textures);
            if (pool.uploadCommandBuffer != null)
            {
                pool.uploadCommandBuffer.Dispose();
                pool.uploadCommandBuffer = null;
            }
        }

        public static unsafe bool RegisterTextureUpload(ref UploadFileToReflectionProbe pool, in TextureCubeBigFileData.Description srcDesc,
            ref AsyncFileHandle fileHandle, string filePath, long fileOffset, bool closeFile,
            int mip, out GraphicsIndexAllocator.AllocationHandle handle)
        {
            // The handle stays Invalid and false is returned when the allocator is full or the
            // file handle reports failure.
            handle = GraphicsIndexAllocator.AllocationHandle.Invalid;
            bool registered = false;

            fixed (GraphicsIndexAllocator* allocator = &pool.allocator)
            {
                if (GraphicsIndexAllocator.HasSpace(allocator))
                {
                    // A closed handle is only scheduled to open here. Registration goes ahead
                    // unless HasFailed already reports failure, and the reads are submitted later
                    // against this same handle.
                    if (fileHandle.IsClosed())
                    {
                        AsyncFileHandle.ScheduleOpenFile(ref fileHandle, filePath, DrasarioAsyncReadManager.ThreadIndex.AutoAssign);
                    }
                    if (!fileHandle.HasFailed())
                    {
                        handle = GraphicsIndexAllocator.Allocate(allocator);
                        ref UploadElement element = ref pool.elements[handle.index];
                        element.state = UploadElementState.Registered;
                        element.source = srcDesc;
                        element.mip = mip;
                        FileDescription fileDesc;
                        fixed (AsyncFileHandle* handlePtr = &fileHandle)
                        {
                            fileDesc = new FileDescription
                            {
                                handle = handlePtr,
                                offset = fileOffset,
                                close = closeFile
                            };
                        }
                        element.file = fileDesc;
                        element.transientTexture = TextureCubeCopyPool.Handle.Invalid;
                        ++pool.registeredElementCount;
                        registered = true;
                    }
                }
            }
            return registered;
        }

        /// <summary>
        /// Expects a handle returned by a successful registration. After release the pooled cubemap
        /// is marked available again, so a later Execute may hand it to another upload; the caller
        /// should use it before then.
        /// </summary>
        public static unsafe bool IsCompleted(ref UploadFileToReflectionProbe pool, in GraphicsIndexAllocator.AllocationHandle handle, out Texture texture, out int mip)
        {
            ref UploadElement element = ref pool.elements[handle.index];
            if (element.state == UploadElementState.Completed)
            {
                texture = TextureCubeCopyPool.GetTexture(ref pool.textures, element.transientTexture);
                mip = element.mip;
                fixed (GraphicsIndexAllocator* allocator = &pool.allocator)
                {
                    GraphicsIndexAllocator.AllocationHandle index = new GraphicsIndexAllocator.AllocationHandle { index = handle.index };
                    GraphicsIndexAllocator.Free(allocator, index);
                    element.state = UploadElementState.Free;
                }
                --pool.loadingElementCount;
                fixed (AsyncReadCommandBuffer* cmdBuffer = &element.cmdBuffer)
                {
                    AsyncReadCommandBuffer.Clear(cmdBuffer);
                }
                TextureCubeCopyPool.UnregisterTexture(ref pool.textures, element.transientTexture);
                return true;
            }
            texture = null;
            mip = 0;
            return false;
        }

        public static unsafe void Cancel(ref UploadFileToReflectionProbe pool, ref GraphicsIndexAllocator.AllocationHandle handle)
        {
            // A handle that is already Invalid is ignored. After Dispose, when elements is null,
            // the handle is simply reset.
            if (handle.index == GraphicsIndexAllocator.AllocationHandle.Invalid.index)
            {
                return;
            }
            if (pool.elements == null)
            {
                handle = GraphicsIndexAllocator.AllocationHandle.Invalid;
                return;
            }
            ref UploadElement element = ref pool.elements[handle.index];
            switch (element.state)
            {
                // A Free slot holds nothing to release, so only the caller's handle is reset.
                case UploadElementState.Free:
                    handle = GraphicsIndexAllocator.AllocationHandle.Invalid;
                    return;
                case UploadElementState.Registered:
                    --pool.registeredElementCount;
                    break;
                case UploadElementState.Loading:
                    fixed (AsyncReadCommandBuffer* cmdBuffer = &element.cmdBuffer)
                    {
                        AsyncReadCommandBuffer.Cancel(cmdBuffer);
                    }
                    pool.loadingElementCount -= 1; 
                    break;
                // Completed slots are still counted in loadingElementCount until IsCompleted or
                // Cancel releases them.
                case UploadElementState.Completed:
                    pool.loadingElementCount -= 1;
                    break;
                default:
                    break;
            }
            fixed (AsyncReadCommandBuffer* cmdBuffer = &element.cmdBuffer)
            {
                if (AsyncReadCommandBuffer.IsValid(cmdBuffer))
                {
                    AsyncReadCommandBuffer.Clear(cmdBuffer);
                }
            }
            fixed (GraphicsIndexAllocator* allocator = &pool.allocator)
            {
                GraphicsIndexAllocator.Free(allocator, handle);
                element.state = UploadElementState.Free;
            }
            TextureCubeCopyPool.UnregisterTexture(ref pool.textures, element.transientTexture);
            handle = GraphicsIndexAllocator.AllocationHandle.Invalid;
        }
        public static uint GetFreeCount(in UploadFileToReflectionProbe pool)
        {
            return pool.allocator.freeCount;
        }

        /// <summary>
        /// Returns true when at least one load finished during this call.
        /// </summary>
        public static unsafe bool Execute(ref UploadFileToReflectionProbe pool, CommandBuffer commandBuffer = null)
        {
            bool hasExecutedCommands = false;
            CommandBuffer cmdBuffer = commandBuffer == null ? pool.uploadCommandBuffer : commandBuffer;

            // Launch all async loads that are registered.
            if (pool.registeredElementCount > 0)
            {
                for (uint i = 0; i < pool.elements.Length; ++i)
                {
                    ref UploadElement element = ref pool.elements[i];
                    if (element.state == UploadElementState.Registered)
                    {
                        // Every pooled cubemap carries the full mip chain for the pool resolution,
                        // so one texture can serve sources of any smaller size.
                        int mipCount = TextureHelper.GetTextureMipmapsCount(pool.resolution); // Force the target to always have all the mipmaps, this way can share texture easier.
                        TextureCubeCopyPool.Handle textureHandle = TextureCubeCopyPool.RegisterTexture(ref pool.textures, (uint)pool.resolution, (uint)mipCount, element.source.graphicsFormat, out UnityEngine.Cubemap dest);
                        // If no matching cubemap is available and the pool is full, the slot stays
                        // Registered and is retried on the next Execute.
                        if (TextureCubeCopyPool.Handle.IsValid(in textureHandle))
                        {
                            int srcTextureMipCount = TextureHelper.GetTextureMipmapsCount(element.source.size);
                            int totalMip = element.mip;
                            // Aligns mip levels by their smallest end. For example, with 9
                            // destination mips and 7 source mips, source mip 1 maps to destination
                            // mip 3.
                            int destMip = totalMip + (mipCount - srcTextureMipCount);
                            long offset = element.file.offset;
                            int width = element.source.size;
                            // Mips appear in the file largest first, each with all faces together.
                            // Each skipped level moves the offset by its size times the face count
                            // and halves the width, never below 1. For example, source size 128 at
                            // mip 2 skips the 128 and 64 levels and reads 32.
                            for (int mip = 0; mip < totalMip; ++mip)
                            {
                                uint mipSize = GraphicsFormatUtility.ComputeMipmapSize(width, width, element.source.graphicsFormat) * (uint)ReflectionProbesAtlas.CubemapFaceCount;
                                offset += (long)mipSize;
                                width = math.max(width / 2, 1);
                            }
                            // This is the size of one face of the requested mip, and the faces
                            // follow one another in CubemapFace order.
                            uint size = GraphicsFormatUtility.ComputeMipmapSize(width, width, element.source.graphicsFormat); // Should alwsy be square textures.
                            for (int face = 0; face < ReflectionProbesAtlas.CubemapFaceCount; ++face)
                            {
                                NativeArray<byte> data = dest.GetPixelData<byte>(destMip, (CubemapFace)face);
                                // A size mismatch is only logged; the read is still queued with
                                // the computed size.
                                if (data.Length != size)
                                {
                                    IDrasarioLogger.LogError<GraphicsLogTag>("UploadFileToReflectionProbe", $"Incorrect Face Size for texture. Required : {width}. Current : {data.Length}.");
                                }
                                // Each read targets the face's CPU-side pixel buffer directly, so
                                // no staging copy is needed.
                                AsyncReadCommandBuffer.AddCommand(ref element.cmdBuffer, (byte*)NativeArrayUnsafeUtility.GetUnsafePtr(data), offset, (long)size);
                                offset += size;
                            }
                            ref AsyncFileHandle fileHandle = ref UnsafeUtility.AsRef<AsyncFileHandle>(element.file.handle);
                            // The close flag given at registration is passed to Submit.
                            AsyncReadCommandBuffer.Submit(ref element.cmdBuffer, ref fileHandle, element.file.close);
                            element.state = UploadElementState.Loading;
                            element.transientTexture = textureHandle;
                            // From here on, mip is the destination level that IsCompleted reports.
                            element.mip = destMip;
                            --pool.registeredElementCount;
                            ++pool.loadingElementCount;
                        }
                    }
                }
            }
            // Update all loads that are not done.
            if (pool.loadingElementCount > 0)
            {
                for (uint i = 0; i < pool.elements.Length; ++i)
                {
                    ref UploadElement element = ref pool.elements[i];
                    if (element.state == UploadElementState.Loading)
                    {
                        fixed (AsyncReadCommandBuffer* readCmdBuffer = &element.cmdBuffer)
                        {
                            if (AsyncReadCommandBuffer.IsComplete(readCmdBuffer))
                            {
                                UnityEngine.Cubemap dest = TextureCubeCopyPool.GetTexture(ref pool.textures, element.transientTexture);
                                // Only one level was read, so the mips are not regenerated. The
                                // texture stays readable so its pixel data remains usable for
                                // later uploads.
                                dest.Apply(updateMipmaps: false, makeNoLongerReadable: false);
                                hasExecutedCommands = true;
                                element.state = UploadElementState.Completed;
                            }
                        }
                    }
                }
                // The internal buffer is executed and cleared only when a load finished. A buffer
                // supplied by the caller is never executed here.
                if (hasExecutedCommands && cmdBuffer == pool.uploadCommandBuffer)
                {
                    UnityEngine.Graphics.ExecuteCommandBuffer(pool.uploadCommandBuffer);
                    pool.uploadCommandBuffer.Clear();
                }
            }
            return hasExecutedCommands;
        }
    }
}
