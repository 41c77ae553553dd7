/*
 * Keeps a GPU double buffer for the native Direct3D12 path: a Unity-created video buffer wrapped
 * as a native resource, plus a native buffer in shared GPU memory. Callers issue Barrier before
 * copies so both resources are in matching copy states, then CopyToVideo or CopyToShared, which
 * turn element offsets into byte ranges for NativeGraphicsPlugin.CopyBuffer. The stageFlags field
 * records the video resource's last requested state, so the second Barrier overload can skip
 * redundant transitions. Dispose releases the video wrapper and the native shared buffer and
 * resets the fields.
 */
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    using static Unity.Mathematics.math;

    public struct NativeDoubleBuffering<T> where T : unmanaged
    {
        public NativeUnityResource.GraphicsBuffer video;
        public NativeGraphics.Buffer shared;
        /// <summary>
        /// Last stage the video resource was moved to by Barrier; it starts as Undefined.
        /// </summary>
        public NativeGraphics.ResourceStageFlags stageFlags;

        // Not a pointer for safety NativeDispose
        public NativeGraphics.ResourceBarrier[] barriers;

        /// <summary>
        /// The shared buffer is sized count * sizeof(T) and can be both a copy source and a copy
        /// destination.
        /// </summary>
        public static NativeDoubleBuffering<T> Create(int count)
        {
            var videoGPU = new UnityEngine.GraphicsBuffer(UnityEngine.GraphicsBuffer.Target.Structured | UnityEngine.GraphicsBuffer.Target.CopySource | UnityEngine.GraphicsBuffer.Target.CopyDestination, count, UnsafeUtility.SizeOf<T>());
            videoGPU.name = "DoubleBufferingCurrent";

            return new NativeDoubleBuffering<T>() {
                video = NativeUnityResource.GraphicsBuffer.Create(videoGPU),
                shared = NativeGraphicsPlugin.AllocateAndCreateBuffer((uint)count, (uint)UnsafeUtility.SizeOf<T>(), NativeGraphics.BufferUsageFlags.CopySource | NativeGraphics.BufferUsageFlags.CopyDest, NativeGraphics.ResourceFlags.None, NativeGraphics.MemoryType.SharedGPUOnly, NativeGraphics.ResourceStageFlags.Undefined),
                barriers = new NativeGraphics.ResourceBarrier[2],
				stageFlags = NativeGraphics.ResourceStageFlags.Undefined
			};
        }

        public static unsafe void Barrier(ref NativeDoubleBuffering<T> buffering, UnityEngine.Rendering.CommandBuffer cmdBuffer, bool copyToVideo)
        {
            // The pointer named sharedResource points at the video buffer and videoResource points
            // at the shared buffer; the barrier setup below follows those names.
            fixed (NativeGraphics.Buffer* sharedResource = &buffering.video.native)
            {
                fixed (NativeGraphics.Buffer* videoResource = &buffering.shared)
                {
                    fixed (NativeGraphics.ResourceBarrier* barriers = buffering.barriers)
                    {
                        // For a copy to video, the buffer behind videoResource moves from
                        // CopyWrite to CopyRead. The buffer behind sharedResource moves from
                        // CopyRead to CopyWrite, and stageFlags records CopyWrite.
                        if (copyToVideo)
                        {
                            barriers[0] = NativeGraphicsHelper.CreateTransitionBarrier(videoResource->resource, NativeGraphics.ResourceStageFlags.CopyWrite, NativeGraphics.ResourceStageFlags.CopyRead);
                            barriers[1] = NativeGraphicsHelper.CreateTransitionBarrier(sharedResource->resource, NativeGraphics.ResourceStageFlags.CopyRead, NativeGraphics.ResourceStageFlags.CopyWrite);
							buffering.stageFlags = NativeGraphics.ResourceStageFlags.CopyWrite;
						}
                        else
                        {
							// Otherwise the directions are reversed, and the buffer behind
							// sharedResource moves from its recorded stageFlags rather than a
							// fixed stage.
							barriers[0] = NativeGraphicsHelper.CreateTransitionBarrier(videoResource->resource, NativeGraphics.ResourceStageFlags.CopyRead, NativeGraphics.ResourceStageFlags.CopyWrite);
							barriers[1] = NativeGraphicsHelper.CreateTransitionBarrier(sharedResource->resource, buffering.stageFlags, NativeGraphics.ResourceStageFlags.CopyRead);
							buffering.stageFlags = NativeGraphics.ResourceStageFlags.CopyRead;
						}

                        NativeGraphicsPlugin.ResourceBarrier(cmdBuffer, barriers, 2);
                    }
                }
            }
        }

		public static unsafe void Barrier(ref NativeDoubleBuffering<T> buffering, UnityEngine.Rendering.CommandBuffer cmdBuffer, NativeGraphics.ResourceStageFlags askedFlags)
		{
            // Emits one barrier only when the requested stage differs from the recorded one, then
            // records the new stage. For example, two calls asking for CopyRead in a row emit a
            // single barrier.
            if (askedFlags != buffering.stageFlags)
            {
                fixed (NativeGraphics.Buffer* videoResource = &buffering.video.native)
                {
                    NativeGraphics.ResourceBarrier barrier = NativeGraphicsHelper.CreateTransitionBarrier(videoResource->resource, buffering.stageFlags, askedFlags);
                    NativeGraphicsPlugin.ResourceBarrier(cmdBuffer, &barrier, 1);
                }

                buffering.stageFlags = askedFlags;
            }
		}

		public static unsafe void CopyToShared(in NativeDoubleBuffering<T> buffering, UnityEngine.Rendering.CommandBuffer cmdBuffer, uint sourceOffset, uint destOffset, uint count)
        {
            // Here too the pointer names are swapped: the copy goes from the video buffer into the
            // shared buffer.
            fixed (NativeGraphics.Buffer* sharedResource = &buffering.video.native)
            {
                fixed (NativeGraphics.Buffer* videoResource = &buffering.shared)
                {
                    CopyBuffer(cmdBuffer, sharedResource, sourceOffset, videoResource, destOffset, count);
                }
            }
        }

        public static unsafe void CopyToVideo(in NativeDoubleBuffering<T> buffering, UnityEngine.Rendering.CommandBuffer cmdBuffer, in NativeUnityResource.GraphicsBuffer source, uint sourceOffset, uint destOffset, uint count)
        {
            fixed (NativeGraphics.Buffer* sharedResource = &source.native)
            {
                fixed (NativeGraphics.Buffer* videoResource = &buffering.video.native)
                {
                    CopyBuffer(cmdBuffer, sharedResource, sourceOffset, videoResource, destOffset, count);
                }
            }
        }

        public static unsafe void CopyToVideo(in NativeDoubleBuffering<T> buffering, UnityEngine.Rendering.CommandBuffer cmdBuffer, uint sourceOffset, uint destOffset, uint count)
        {
            fixed (NativeGraphics.Buffer* sharedResource = &buffering.shared)
            {
                fixed (NativeGraphics.Buffer* videoResource = &buffering.video.native)
                {
                    CopyBuffer(cmdBuffer, sharedResource, sourceOffset, videoResource, destOffset, count);
                }
            }
        }

        public static UnityEngine.GraphicsBuffer GetUnityVideoBuffer(in NativeDoubleBuffering<T> buffering)
        {
            return buffering.video.unity;
        }

        public static unsafe void Dispose(ref NativeDoubleBuffering<T> buffering)
        {
            // Each resource is released only if it was created. Both fields are reset afterwards,
            // so a second Dispose finds nothing to release.
            if (NativeUnityResource.GraphicsBuffer.IsValid(buffering.video))
            {
                NativeUnityResource.GraphicsBuffer.Dispose(ref buffering.video);
            }
            buffering.video = new NativeUnityResource.GraphicsBuffer();

            if (buffering.shared.count > 0)
            {
                fixed (NativeGraphics.Buffer* sharedResource = &buffering.shared)
                {
                    // Uses a prior GPU flush so the native buffer is freed immediately rather than
                    // deferred.
                    NativeResourceDisposer.Dispose(sharedResource, DisposeResourceType.Buffer, DisposeType.ImmediateWithPriorGPUFlush);
                }
            }
            buffering.shared = new NativeGraphics.Buffer();

            buffering.barriers = null;
        }

        /// <summary>
        /// Offsets and count arrive in elements and leave in bytes. For example, with a 16-byte T,
        /// sourceOffset 2 and count 10 become byte offset 32 and 160 bytes.
        /// </summary>
        static unsafe void CopyBuffer(UnityEngine.Rendering.CommandBuffer cmdBuffer, NativeGraphics.Buffer* source, uint sourceOffset, NativeGraphics.Buffer* dest, uint destOffset, uint count)
        {
            uint stride = (uint)UnsafeUtility.SizeOf<T>();
            NativeGraphicsPlugin.CopyBuffer(cmdBuffer, source, sourceOffset * stride, dest, destOffset * stride, count * stride);
        }
    }
}
