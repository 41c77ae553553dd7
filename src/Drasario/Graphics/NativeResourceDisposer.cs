/*
 * Frees native memory, buffers and textures either at once or after a delay, so a resource the GPU
 * may still use is not freed early. A postponed request copies the handle into a fixed pool of 32
 * entries, which the first Dispose call creates. Update, run once per frame, ages each entry and
 * frees it without a flush once it is 16 frames old. An immediate request frees right away,
 * optionally after flushing the render pipeline. When the pool is full, a postponed request falls
 * back to an immediate flushed free.
 */
using System.Runtime.CompilerServices;
using Unity.Collections.LowLevel.Unsafe;
using Drasario.Common;
using System;

namespace Drasario.Graphics
{
    public static class NativeResourceDisposer
    {
        /// <summary>
        /// An entry queued with a counter of 0 is freed by the 16th Update that follows.
        /// </summary>
        const uint DisposeFrameCount = 16;
        /// <summary>
        /// At most 32 postponed resources can wait at once. A 33rd falls back to an immediate
        /// flushed free.
        /// </summary>
        const uint PostponedDisposePoolSize = 32;

        /// <summary>
        /// Only the field that matches _resType holds a handle. _allocated marks live entries for
        /// Update's scan.
        /// </summary>
        struct ResourcetWithFrameCounter
        {
            public DisposeResourceType _resType;
            public NativeGraphics.Memory memory;
            public NativeGraphics.Buffer buffer;
            public NativeGraphics.Texture texture;

            public bool _allocated;
            public uint _frameCount;
        }

        /// <summary>
        /// Its memory stays null until the first Dispose call creates the pool.
        /// </summary>
        static GraphicsPoolAllocator<ResourcetWithFrameCounter> _postponedDisposePool;

        /// <summary>
        /// Called once a frame: each postponed entry ages by one frame and is freed (without a
        /// flush) once it is DisposeFrameCount frames old, when the GPU no longer uses it.
        /// </summary>
        public static unsafe void Update()
        {
            // Calling Update before any Dispose does nothing.
            if (_postponedDisposePool.memory == null)
                return;

            uint maxCount = GraphicsPoolAllocator<ResourcetWithFrameCounter>.GetMaxCount(_postponedDisposePool);
            for (uint i = 0; i < maxCount; i++)
            {
                ResourcetWithFrameCounter* entry = _postponedDisposePool.memory + i;
                // The counter is raised before the test, so it reaches 16 on the 16th Update after
                // the entry was queued.
                if (!entry->_allocated || ++entry->_frameCount < DisposeFrameCount)
                    continue;

                switch (entry->_resType)
                {
                    case DisposeResourceType.Memory:
                        // No flush is needed, because the delay has already let the GPU finish
                        // with the resource.
                        Dispose(&entry->memory, DisposeResourceType.Memory, DisposeType.ImmediateNoGPUFlush);
                        break;
                    case DisposeResourceType.Buffer:
                        Dispose(&entry->buffer, DisposeResourceType.Buffer, DisposeType.ImmediateNoGPUFlush);
                        break;
                    case DisposeResourceType.Texture:
                        Dispose(&entry->texture, DisposeResourceType.Texture, DisposeType.ImmediateNoGPUFlush);
                        break;
                }

                *entry = default;
                // Returns the zeroed entry to the pool so a later postponed request can reuse it.
                GraphicsPoolAllocator<ResourcetWithFrameCounter>.Free(ref _postponedDisposePool, entry);
            }
        }

        public static unsafe void Dispose(void* resource, DisposeResourceType resType, DisposeType disposeType)
        {
            if (_postponedDisposePool.memory == null)
            {
                _postponedDisposePool = GraphicsPoolAllocator<ResourcetWithFrameCounter>.Create(PostponedDisposePoolSize);
                // Clears every entry so that _allocated starts false throughout the pool.
                UnsafeUtility.MemClear(_postponedDisposePool.memory, PostponedDisposePoolSize * UnsafeUtility.SizeOf<ResourcetWithFrameCounter>());
            }

            // A null resource is ignored, though the pool is still created.
            if (resource != null)
            {
                if (disposeType == DisposeType.PostponedToNFrame)
                {
                    var resToCopy = GraphicsPoolAllocator<ResourcetWithFrameCounter>.Allocate(ref _postponedDisposePool);

                    if (resToCopy == null)
                    {
                        IDrasarioLogger.LogError<GraphicsLogTag>("NativeResourceDisposer", "No more space in pool!");
                        // Falls back to a flushed immediate free, so the resource is still
                        // released safely when it cannot wait.
                        Dispose(resource, resType, DisposeType.ImmediateWithPriorGPUFlush);
                        return;
                    }

                    // Copy resource and store frame it will need to be disposed
                    resToCopy->_frameCount = 0;
                    switch (resType)
                    {
                        case DisposeResourceType.Memory:
                            {
                                // The handle is copied by value, so callers can reset their own
                                // field right after this call, as the callers shown do.
                                resToCopy->memory = *(NativeGraphics.Memory*)resource;
                                break;
                            }
                        case DisposeResourceType.Buffer:
                            {
                                resToCopy->buffer = *(NativeGraphics.Buffer*)resource;
                                break;
                            }
                        case DisposeResourceType.Texture:
                            {
                                resToCopy->texture = *(NativeGraphics.Texture*)resource;
                                break;
                            }
                    }
                    // _allocated is set last, once the handle and type are stored.
                    resToCopy->_allocated = true;
                    resToCopy->_resType = resType;
                }
                else
                {
                    switch(disposeType)
                    {
                        case DisposeType.ImmediateNoGPUFlush:
                            break;
                        case DisposeType.ImmediateWithPriorGPUFlush:
                            // The flush lets recorded GPU work that uses the resource finish
                            // before it is freed.
                            DrasarioRenderPipeline.Flush();
                            break;
                    }
                    switch (resType)
                    {
                        case DisposeResourceType.Memory:
                            NativeGraphicsPlugin.FreeMemory((NativeGraphics.Memory*)resource);
                            break;
                        case DisposeResourceType.Buffer:
                            NativeGraphicsPlugin.DisposeBuffer((NativeGraphics.Buffer*)resource);
                            break;
                        case DisposeResourceType.Texture:
                            NativeGraphicsPlugin.DisposeTexture((NativeGraphics.Texture*)resource);
                            break;
                    }
                }
            }
        }
    }
}
