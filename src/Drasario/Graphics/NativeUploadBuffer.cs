/*
 * Pairs three memories for staging data on its way to the GPU: an optional CPU-side byte block
 * that exists only with the UseRAM flag, an upload-memory buffer from the native graphics plugin,
 * and a Unity structured GraphicsBuffer that shaders read. Callers write through Map, release with
 * Unmap, then record CopyToVideo on a command buffer, which copies upload memory into the video
 * buffer between state-transition barriers. With UseRAM, writes land in the CPU block and
 * CopyToVideo first memcpys them into the mapped upload buffer. Dispose frees all three and resets
 * the struct.
 */
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public struct NativeUploadBuffer
    {
        public NativeGraphics.Buffer sharedMemoryBuffer;
        public NativeUnityResource.GraphicsBuffer videoMemoryBuffer;
        /// <summary>
        /// Null unless created with UseRAM; it is count × stride bytes, the same size as the other
        /// two buffers.
        /// </summary>
        public unsafe byte* cpuMemoryBuffer;
        public GraphicsUploadBuffer.Flags flags;
                
        /// <summary>
        /// All three buffers hold count elements of stride bytes; for example, count 256 and stride
        /// 16 give 4096 bytes each. count and stride are cast to int for the Unity buffer, so they
        /// must fit in an int.
        /// </summary>
        public static unsafe NativeUploadBuffer Create(uint count, uint stride, GraphicsUploadBuffer.Flags flags = GraphicsUploadBuffer.Flags.None)
        {
            UnityEngine.GraphicsBuffer videoMemoryBuffer = new UnityEngine.GraphicsBuffer(GraphicsBuffer.Target.Structured | GraphicsBuffer.Target.CopyDestination, GraphicsBuffer.UsageFlags.None, (int)count, (int)stride);
            videoMemoryBuffer.name = "videoMemoryBuffer";

            // The CPU block is allocated only when UseRAM is set; the upload buffer is created in
            // upload memory with copy-read usage so it can serve as a copy source.
            NativeUploadBuffer uploadBuffer = new NativeUploadBuffer
            {
                cpuMemoryBuffer = ((flags & GraphicsUploadBuffer.Flags.UseRAM) <= 0) ? null : GraphicsUnsafeUtility.Malloc<byte>(count * stride, Allocator.Persistent),
                sharedMemoryBuffer = NativeGraphicsPlugin.AllocateAndCreateBuffer(count, stride, NativeGraphics.BufferUsageFlags.CopyRead, NativeGraphics.ResourceFlags.None, NativeGraphics.MemoryType.Upload, NativeGraphics.ResourceStageFlags.Undefined),
                videoMemoryBuffer = NativeUnityResource.GraphicsBuffer.Create(videoMemoryBuffer),
                flags = flags
            };
            return uploadBuffer;
        }

        /// <summary>
        /// Resets every field, so a second call finds a null CPU block and a zero-count upload
        /// buffer and skips freeing those two.
        /// </summary>
        public static unsafe void Dispose(ref NativeUploadBuffer upload)
        {
            if (upload.cpuMemoryBuffer != null)
            {
                UnsafeUtility.Free(upload.cpuMemoryBuffer, Allocator.Persistent);
                upload.cpuMemoryBuffer = null;
            }

            if (upload.sharedMemoryBuffer.count > 0)
            {
                // Only a buffer with a non-zero count was created, so a struct that was already
                // reset skips this.
                fixed (NativeGraphics.Buffer* buffer = &upload.sharedMemoryBuffer)
                    NativeResourceDisposer.Dispose(buffer, DisposeResourceType.Buffer, DisposeType.ImmediateWithPriorGPUFlush);
            }
            upload.sharedMemoryBuffer = new();

            NativeUnityResource.GraphicsBuffer.Dispose(ref upload.videoMemoryBuffer);
            upload.videoMemoryBuffer = new();
            upload.flags = GraphicsUploadBuffer.Flags.None;
        }

        /// <summary>
        /// Returns the Unity side of the video buffer, which is the one shaders bind; the upload
        /// buffer is not exposed.
        /// </summary>
        public static GraphicsBuffer GetVideoGraphicsBuffer(in NativeUploadBuffer upload)
        {
            return upload.videoMemoryBuffer.unity;
        }

        /// <summary>
        /// offset and count are in elements and are scaled by stride into bytes: with stride 16,
        /// offset 4 and count 2, it copies bytes 64 to 95. oldState is the video buffer's state
        /// before the copy and newState is the state it is left in; either barrier is skipped when
        /// that state already is CopyWrite.
        /// </summary>
        public static unsafe void CopyToVideo(in NativeUploadBuffer upload, CommandBuffer cmdBuffer, uint offset, uint count, NativeGraphics.ResourceStageFlags oldState, NativeGraphics.ResourceStageFlags newState)
        {
            // Nothing is recorded when the video buffer is invalid or the upload buffer is empty,
            // as after Dispose.
            if (NativeUnityResource.GraphicsBuffer.IsValid(in upload.videoMemoryBuffer) && upload.sharedMemoryBuffer.count > 0)
            {
                fixed (NativeGraphics.Buffer* dstBuffer = &upload.videoMemoryBuffer.native)
                fixed (NativeGraphics.Buffer* srcBuffer = &upload.sharedMemoryBuffer)
                {
                    // Map Upload Memory to RAM. 
                    // We cannot know if the driver is sharing some memory. Thus we unmap 
                    // memory after commit a memcpy from the RAM.
                    if ((upload.flags & GraphicsUploadBuffer.Flags.UseRAM) > 0)
                    {
                        // The whole upload buffer is mapped, but only the requested element range
                        // is copied across from the CPU block.
                        uint mapSize = upload.sharedMemoryBuffer.count * upload.sharedMemoryBuffer.stride;
                        var mappedData = (byte*)NativeGraphicsPlugin.MapBuffer(srcBuffer, 0, mapSize);
                        UnsafeUtility.MemCpy(mappedData + offset * upload.sharedMemoryBuffer.stride,
                            upload.cpuMemoryBuffer + offset * upload.sharedMemoryBuffer.stride, count * upload.sharedMemoryBuffer.stride);
                        NativeGraphicsPlugin.UnmapBuffer(srcBuffer, 0, mapSize);
                    }
                    
                    // Copy Upload memory to Video.
                    if (oldState != NativeGraphics.ResourceStageFlags.CopyWrite)
                    {
                        // Moves the destination into the copy-write state that the copy command
                        // needs.
                        NativeGraphics.ResourceBarrier barrier = new()
                        {
                            type = NativeGraphics.ResourceBarrierType.Transition,
                            resource = dstBuffer->resource,
                            oldState = oldState,
                            newState = NativeGraphics.ResourceStageFlags.CopyWrite,
                        };
                        NativeGraphicsPlugin.ResourceBarrier(cmdBuffer, &barrier, 1);
                    }
                    
                    NativeGraphicsPlugin.CopyBuffer(
                        cmdBuffer,
                        srcBuffer,
                        offset * upload.sharedMemoryBuffer.stride,
                        dstBuffer,
                        offset * upload.sharedMemoryBuffer.stride,
                        count * upload.sharedMemoryBuffer.stride
                    );
                    
                    // Returns the destination to the state the caller asked for, ready for its
                    // next use.
                    if (newState != NativeGraphics.ResourceStageFlags.CopyWrite)
                    {
                        NativeGraphics.ResourceBarrier barrier = new()
                        {
                            type = NativeGraphics.ResourceBarrierType.Transition,
                            resource = dstBuffer->resource,
                            oldState = NativeGraphics.ResourceStageFlags.CopyWrite,
                            newState = newState,
                        };
                        NativeGraphicsPlugin.ResourceBarrier(cmdBuffer, &barrier, 1);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the whole buffer and, unlike the ranged overload, always records both barriers.
        /// The video buffer ends in dstInitialState, which defaults to shader read.
        /// </summary>
        public static unsafe void CopyToVideo(in NativeUploadBuffer upload, CommandBuffer cmdBuffer, NativeGraphics.ResourceStageFlags dstInitialState = NativeGraphics.ResourceStageFlags.ShaderRead)
        {
            if (NativeUnityResource.GraphicsBuffer.IsValid(in upload.videoMemoryBuffer) && upload.sharedMemoryBuffer.count > 0)
            {
                fixed (NativeGraphics.Buffer* dstBuffer = &upload.videoMemoryBuffer.native)
                fixed (NativeGraphics.Buffer* srcBuffer = &upload.sharedMemoryBuffer)
                {
                    // Map Upload Memory to RAM. 
                    // We cannot know if the driver is sharing some memory. Thus we unmap 
                    // memory after commit a memcpy from the RAM.
                    if ((upload.flags & GraphicsUploadBuffer.Flags.UseRAM) > 0)
                    {
                        uint mapSize = upload.sharedMemoryBuffer.count * upload.sharedMemoryBuffer.stride;
                        var mappedData = (byte*)NativeGraphicsPlugin.MapBuffer(srcBuffer, 0, mapSize);
                        // Copies the entire CPU block, count × stride bytes, whatever part of it
                        // changed.
                        UnsafeUtility.MemCpy(mappedData, upload.cpuMemoryBuffer, mapSize);
                        NativeGraphicsPlugin.UnmapBuffer(srcBuffer, 0, mapSize);
                    }
                    
                    NativeGraphics.ResourceBarrier barrier = new ()
                    {
                        type = NativeGraphics.ResourceBarrierType.Transition,
                        resource = dstBuffer->resource,
                        oldState = dstInitialState,
                        newState = NativeGraphics.ResourceStageFlags.CopyWrite,
                    };
                    NativeGraphicsPlugin.ResourceBarrier(cmdBuffer, &barrier, 1);
                    
                    NativeGraphicsPlugin.CopyEntireBuffer(cmdBuffer, srcBuffer, dstBuffer);
                    
                    barrier = new ()
                    {
                        type = NativeGraphics.ResourceBarrierType.Transition,
                        resource = dstBuffer->resource,
                        oldState = NativeGraphics.ResourceStageFlags.CopyWrite,
                        newState = dstInitialState,
                    };
                    NativeGraphicsPlugin.ResourceBarrier(cmdBuffer, &barrier, 1);
                }
            }
        }

        /// <summary>
        /// With UseRAM the CPU block itself is returned and nothing is mapped; otherwise the upload
        /// buffer is mapped from offset 0 through the plugin. Pair each call with Unmap.
        /// </summary>
        public static unsafe T* Map<T>(in NativeUploadBuffer upload) where T : unmanaged
        {
            T* mapData;
            if ((upload.flags & GraphicsUploadBuffer.Flags.UseRAM) > 0)
            {
                mapData = (T*)upload.cpuMemoryBuffer;
            }
            else
            {
                fixed (NativeGraphics.Buffer* buffer = &upload.sharedMemoryBuffer)
                    mapData = (T*)NativeGraphicsPlugin.MapBuffer(buffer, 0, 0);
            }
            return mapData;
        }

        /// <summary>
        /// Here offset is in bytes, unlike CopyToVideo, where it counts elements; with UseRAM it is
        /// added to the CPU block pointer directly.
        /// </summary>
        public static unsafe T* Map<T>(in NativeUploadBuffer upload, uint offset, uint size) where T : unmanaged
        {
            T* mapData;
            if ((upload.flags & GraphicsUploadBuffer.Flags.UseRAM) > 0)
            {
                mapData = (T*)(upload.cpuMemoryBuffer + offset);
            }
            else
            {
                fixed (NativeGraphics.Buffer* buffer = &upload.sharedMemoryBuffer)
                    mapData = (T*)NativeGraphicsPlugin.MapBuffer(buffer, offset, size);
            }
            return mapData;
        }
        
        /// <summary>
        /// With UseRAM nothing was mapped, so the call does nothing.
        /// </summary>
        public static unsafe void Unmap<T>(in NativeUploadBuffer upload, uint offset, uint size) where T : unmanaged
        {
            if ((upload.flags & GraphicsUploadBuffer.Flags.UseRAM) == 0)
            {
                fixed (NativeGraphics.Buffer* buffer = &upload.sharedMemoryBuffer)
                    NativeGraphicsPlugin.UnmapBuffer(buffer, offset, size);
            }
        }

        public static void Unmap<T>(in NativeUploadBuffer upload) where T : unmanaged
        {
            // Unmaps the whole upload buffer, count × stride bytes from offset 0.
            Unmap<T>(upload, 0, upload.sharedMemoryBuffer.count * upload.sharedMemoryBuffer.stride);
        }
    }
}
