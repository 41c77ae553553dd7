/*
 * Provides the Unity-only (fallback) GPU buffer helpers. UnityDoubleBuffering pairs a bindable
 * video buffer with a CPU-visible shared buffer and copies between them through
 * NativeFallbackHelper.CopyBuffer. UnityReadback keeps a persistent NativeArray that an async GPU
 * readback callback fills and that callers reach through raw pointers. UnityReadbackWithCount
 * pairs a data readback with a one-uint count readback. UnityUploadBuffer stages writes, either in
 * malloc'd CPU memory or in a write-lockable GraphicsBuffer, and then copies them into a GPU
 * buffer. The usual order is Create, then write or queue a readback, then copy or wait for the
 * callback and read, then Dispose.
 */
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    using static Unity.Mathematics.math;

	// The video buffer is the one where you can bind it i.e. These are not rare gpu memory. A copy is mandatory for CPU visibility
	// The shared buffer is the CPU visible one. So the users can see/ write to it. Thus, they are usually smaller and they need a copy to the video buffer
	// Note that each buffering has only one buffer for each. The double buffering only comes down to bind a specific one with the same index. 
	// For example, Use video/shared 0 and 2 at an index and 1/3 at index + 1
	public struct UnityDoubleBuffering<T> where T : unmanaged
	{
		// We could use static it does not impact much the readability
		public static UnityEngine.GraphicsBuffer s_video;
		/// <summary>
		/// Static fields of a generic struct exist once per closed type, so every
		/// UnityDoubleBuffering&lt;T&gt; with the same T shares these two buffers.
		/// </summary>
		public static UnityEngine.GraphicsBuffer s_shared;

		/// <summary>
		/// These instance fields take the static references as they are at Create time. A later
		/// Create that grows a static passes the old buffer to
		/// GraphicsHelper.ReleaseGraphicsBuffer, while earlier instances still hold that old
		/// reference.
		/// </summary>
		public UnityEngine.GraphicsBuffer video;
		public UnityEngine.GraphicsBuffer shared;

		/// <summary>
		/// Used by NativeFallbackHelper.CopyBuffer whenever a plain whole-buffer copy is not
		/// allowed.
		/// </summary>
		public ComputeKernel copyKernel;

		public static class Kernels
		{
			public const string Copy = "Copy";
		}

		/// <summary>
		/// The shared statics only ever grow. For example, Create(100) then Create(50) reuses the
		/// 100-element buffers, while a later Create(200) replaces both.
		/// </summary>
		public static UnityDoubleBuffering<T> Create(int count, UnityEngine.ComputeShader shader)
		{
			var buffering = new UnityDoubleBuffering<T>()
			{
				copyKernel = ComputeKernel.TryCreate(shader, Kernels.Copy),
			};

			// Reallocates only when no buffer exists yet or the existing one holds fewer elements
			// than requested; a bigger buffer is kept as is.
			if (s_video == null || s_video.count < count)
			{

				if (s_video != null)
				{
					GraphicsHelper.ReleaseGraphicsBuffer(ref s_video);
				}

				// We could make it [ Structured, IndrectArguments ] if we need indirect arguments
				s_video = new UnityEngine.GraphicsBuffer(UnityEngine.GraphicsBuffer.Target.Structured | UnityEngine.GraphicsBuffer.Target.CopySource | UnityEngine.GraphicsBuffer.Target.CopyDestination, count, UnsafeUtility.SizeOf<T>());
				s_video.name = "video";
			}

			if (s_shared == null || s_shared.count < count)
			{
				if (s_shared != null)
				{
					GraphicsHelper.ReleaseGraphicsBuffer(ref s_shared);
				}

				s_shared = new UnityEngine.GraphicsBuffer(UnityEngine.GraphicsBuffer.Target.Structured | UnityEngine.GraphicsBuffer.Target.CopySource | UnityEngine.GraphicsBuffer.Target.CopyDestination, count, UnsafeUtility.SizeOf<T>());
				s_shared.name = "shared";
			}

			buffering.video = s_video;
			buffering.shared = s_shared;
			return buffering;
		}


		/// <summary>
		/// Neither Barrier overload records anything on this path, so callers written against
		/// NativeDoubleBuffering can call it without effect.
		/// </summary>
		public static void Barrier(ref UnityDoubleBuffering<T> buffering, UnityEngine.Rendering.CommandBuffer cmdBuffer, bool copyToVideo)
		{
		}

		public static void Barrier(ref UnityDoubleBuffering<T> buffering, UnityEngine.Rendering.CommandBuffer cmdBuffer, NativeGraphics.ResourceStageFlags askedFlags)
		{
		}

		/// <summary>
		/// Copies from video to shared; the offsets and count are in elements of T, not bytes.
		/// </summary>
		public static void CopyToShared(in UnityDoubleBuffering<T> buffering, UnityEngine.Rendering.CommandBuffer cmdBuffer, uint sourceOffset, uint destOffset, uint count, bool canUseCopy)
		{
			NativeFallbackHelper.CopyBuffer(cmdBuffer, buffering.copyKernel, buffering.video, sourceOffset, buffering.shared, destOffset, count, canUseCopy);
		}

		/// <summary>
		/// Takes an outside source buffer instead of this pair's shared buffer, and copies it into
		/// video.
		/// </summary>
		public static void CopyToVideo(in UnityDoubleBuffering<T> buffering, UnityEngine.Rendering.CommandBuffer cmdBuffer, in UnityEngine.GraphicsBuffer source, uint sourceOffset, uint destOffset, uint count, bool canUseCopy)
		{
			NativeFallbackHelper.CopyBuffer(cmdBuffer, buffering.copyKernel, source, sourceOffset, buffering.video, destOffset, count, canUseCopy);
		}

		public static void CopyToVideo(in UnityDoubleBuffering<T> buffering, UnityEngine.Rendering.CommandBuffer cmdBuffer, uint sourceOffset, uint destOffset, uint count, bool canUseCopy)
		{
			NativeFallbackHelper.CopyBuffer(cmdBuffer, buffering.copyKernel, buffering.shared, sourceOffset, buffering.video, destOffset, count,canUseCopy);
		}

		public static UnityEngine.GraphicsBuffer GetUnityVideoBuffer(in UnityDoubleBuffering<T> buffering)
		{
			return buffering.video;
		}

		/// <summary>
		/// Releases only the copy kernel. The static video and shared buffers stay alive for later
		/// Create calls with the same T.
		/// </summary>
		public static void Dispose(ref UnityDoubleBuffering<T> buffering)
		{
			ComputeKernel.Dispose(ref buffering.copyKernel);
		}
	}

	public struct UnityReadback<T> where T : unmanaged
	{
		public Callback callback;

		public class Callback
		{
			public Unity.Collections.NativeArray<T> readbackData;

			/// <summary>
			/// The array is cleared, so reads before any callback arrives see zeros.
			/// </summary>
			public static Callback Create(uint count)
			{
				// May fail if we init more than Allocator.Persistent can handle at a time
				Callback callback = new Callback()
				{
					readbackData = new Unity.Collections.NativeArray<T>((int)count, Unity.Collections.Allocator.Persistent, Unity.Collections.NativeArrayOptions.ClearMemory)
				};

				return callback;
			}

			public static void Dispose(ref Callback callback)
			{
				if (callback == null)
				{
					return;
				}

				// Resetting to a default array makes IsCreated false, so a second Dispose does
				// nothing.
				if (callback.readbackData.IsCreated)
				{
					callback.readbackData.Dispose();
					// Prevent bad dispose
					callback.readbackData = new Unity.Collections.NativeArray<T>();
				}
			}

			/// <summary>
			/// Runs when the GPU readback finishes. It leaves the array unchanged when the array is
			/// missing or empty, or when the request failed.
			/// </summary>
			public void OnAsyncCallback(UnityEngine.Rendering.AsyncGPUReadbackRequest request)
			{
				if (!readbackData.IsCreated || readbackData.Length == 0)
				{
					return;
				}

				// We are not sure to be valid...
				if (request.hasError)
				{
					return;
				}
				// The element count comes from the returned data. Example: 256 bytes with a 16-byte
				// T copies 16 elements.
				var data = request.GetData<T>(0);
				// data.Length elements are copied starting at index 0, so the returned data must
				// be no longer than readbackData.
				Unity.Collections.NativeArray<T>.Copy(data, 0, readbackData, 0, data.Length);
			}
		}

		public static UnityReadback<T> Create(uint count)
		{
			return new UnityReadback<T>()
			{
				callback = Callback.Create(count),
			};
		}

		public static void Dispose(ref UnityReadback<T> readback)
		{
			Callback.Dispose(ref readback.callback);
			// Nulling the callback makes IsValid false and turns CopyToReadback and BeginRead into
			// no-ops.
			readback.callback = null;
		}

		public static bool IsValid(UnityReadback<T> readback)
		{
			return readback.callback != null && readback.callback.readbackData.IsCreated && readback.callback.readbackData.Length > 0;
		}

		public static void CopyToReadback(ref UnityReadback<T> readback, in UnityEngine.GraphicsBuffer source, UnityEngine.Rendering.CommandBuffer cmdBuffer)
		{
			// With no callback, no readback is queued.
			if (readback.callback != null)
			{
				cmdBuffer.RequestAsyncReadback(source, readback.callback.OnAsyncCallback);
			}
		}

		public static void CopyToReadback(ref UnityReadback<T> readback, in UnityEngine.Texture source, UnityEngine.Rendering.CommandBuffer cmdBuffer, uint mip, uint firstLayer, uint layerCount)
		{
			if (readback.callback != null)
			{
				// Reads the whole mip level at its reduced size. For example, a 1024x512 texture
				// at mip 2 reads a 256x128 region over layerCount layers from firstLayer.
				cmdBuffer.RequestAsyncReadback(source, (int)mip, 0, source.width >> (int)mip, 0, source.height >> (int)mip, (int)firstLayer, (int)layerCount, readback.callback.OnAsyncCallback);
			}
		}

		/// <summary>
		/// Returns a pointer straight into readbackData, which holds whatever the last finished
		/// callback copied, or zeros before that; it is null when there is no callback.
		/// </summary>
		public static unsafe T* BeginRead(in UnityReadback<T> readback)
		{
			if (readback.callback == null)
			{
				return null;
			}
			return (T*)NativeArrayUnsafeUtility.GetUnsafePtr<T>(readback.callback.readbackData);
		}

		/// <summary>
		/// Does nothing on this path.
		/// </summary>
		public static void EndRead(in UnityReadback<T> readback)
		{
		}

		/// <summary>
		/// Requires a non-null callback, since readbackData is read without a check.
		/// </summary>
		public static unsafe void RefreshCount(ref UnityReadback<T> readback, uint count, byte initialValue)
		{
			// Only grows the array. A smaller count keeps the current array and its contents.
			if (readback.callback.readbackData.Length < count)
			{
				UnityReadback<T>.Callback.Dispose(ref readback.callback);

				// may fail if we init more than persistent can handle at a time
				readback.callback = UnityReadback<T>.Callback.Create(count);
				// Fills count * sizeof(T) bytes with initialValue. For example, count 4 with T =
				// uint and initialValue 0xFF sets 16 bytes, so each element reads 0xFFFFFFFF.
				UnsafeUtility.MemSet(NativeArrayUnsafeUtility.GetUnsafePtr<T>(readback.callback.readbackData), initialValue, count * UnsafeUtility.SizeOf<T>());
			}
		}
	}

	public struct UnityReadbackWithCount<T> where T : unmanaged
	{
		public UnityReadback<T> data;

		// It is worth being correctly aligned
		public UnityReadback<uint> count;

		public static UnityReadbackWithCount<T> Create(uint dataCount)
		{
			UnityReadbackWithCount<T> readback = new UnityReadbackWithCount<T>()
			{
				data = UnityReadback<T>.Create(dataCount),
				count = UnityReadback<uint>.Create(1),
			};

			// Starts the count at zero so a read before the first callback reports no elements.
			readback.count.callback.readbackData[0] = 0;
			return readback;
		}

		public static void Dispose(ref UnityReadbackWithCount<T> readback)
		{
			UnityReadback<T>.Dispose(ref readback.data);
			UnityReadback<uint>.Dispose(ref readback.count);
		}

		public static bool IsValid(in UnityReadbackWithCount<T> readback)
		{
			return UnityReadback<T>.IsValid(readback.data) && UnityReadback<uint>.IsValid(readback.count);
		}

		public static void CopyToReadback(ref UnityReadbackWithCount<T> readback, in UnityEngine.GraphicsBuffer sourceData, in UnityEngine.GraphicsBuffer sourceCount, UnityEngine.Rendering.CommandBuffer cmdBuffer)
		{
			// Queues two independent readbacks on the same command buffer; each callback fills its
			// own array.
			UnityReadback<T>.CopyToReadback(ref readback.data, sourceData, cmdBuffer);
			UnityReadback<uint>.CopyToReadback(ref readback.count, sourceCount, cmdBuffer);
		}

		// You must EndRead after checking count and before reading the real BeginRead
		public static unsafe T* BeginRead(in UnityReadbackWithCount<T> readback, out uint count)
		{
			// Reads the count first, then hands out the data pointer; a missing count callback
			// gives a count of 0.
			T* data = null;
			uint* countPtr = UnityReadback<uint>.BeginRead(readback.count);
			count = countPtr != null ? *countPtr : 0;

            // Should we raise an error if data is not valid? We don't want to access an invalid memory. So we will not surge but maybe data is lost
            uint dataCount = (uint)readback.data.callback.readbackData.Length;
			// Clamps the count to what the data array can hold. For example, a GPU count of 300
			// with a 256-element array yields 256.
			count = min(count, dataCount);

            UnityReadback<uint>.EndRead(readback.count);
            data = UnityReadback<T>.BeginRead(readback.data);
            return data;
		}

		public static void EndRead(in UnityReadbackWithCount<T> readback)
		{
            UnityReadback<T>.EndRead(readback.data);
		}

		public static void RefreshCount(ref UnityReadbackWithCount<T> readback, uint count, byte initialValue)
		{
			// Resizes only the data readback; the one-element count readback is left unchanged.
			UnityReadback<T>.RefreshCount(ref readback.data, count, initialValue);
        }
	}


    public struct UnityUploadBuffer
    {
        public UnityEngine.GraphicsBuffer sharedMemoryBuffer;
        public UnityEngine.GraphicsBuffer videoMemoryBuffer;

        /// <summary>
        /// Allocated only with the UseRAM flag, otherwise a null pointer; Map, CopyToVideo and
        /// CopyRangeToVideo read it only in the UseRAM case.
        /// </summary>
        public unsafe byte* cpuMemoryBuffer;

        public GraphicsUploadBuffer.Flags flags;

        /// <summary>
        /// count is in elements and stride in bytes, so the CPU block is count * stride bytes; for
        /// example, 100 elements of 16 bytes gives 1600 bytes.
        /// </summary>
        public static unsafe UnityUploadBuffer Create(uint count, uint stride, GraphicsUploadBuffer.Flags flags = GraphicsUploadBuffer.Flags.UseRAM)
        {
            UnityUploadBuffer buffer = new UnityUploadBuffer();
            buffer.cpuMemoryBuffer = ((flags &  GraphicsUploadBuffer.Flags.UseRAM) > 0) ? GraphicsUnsafeUtility.Malloc<byte>(count * stride, Unity.Collections.Allocator.Persistent) : (byte*)0x0;

            // for unity fallback
            buffer.sharedMemoryBuffer = new UnityEngine.GraphicsBuffer(UnityEngine.GraphicsBuffer.Target.CopySource, UnityEngine.GraphicsBuffer.UsageFlags.LockBufferForWrite, (int)count, (int)stride);
            // This is the buffer users bind; it only receives copies from the shared buffer or
            // from CPU memory.
            buffer.videoMemoryBuffer = new UnityEngine.GraphicsBuffer(UnityEngine.GraphicsBuffer.Target.Structured | UnityEngine.GraphicsBuffer.Target.CopyDestination, UnityEngine.GraphicsBuffer.UsageFlags.None, (int)count, (int)stride);
            buffer.flags = flags;

            buffer.sharedMemoryBuffer.name = "sharedMemoryBuffer";
            buffer.videoMemoryBuffer.name = "videoMemoryBuffer";
            return buffer;
        }

        /// <summary>
        /// Every field is checked and reset, so Dispose can run twice or after a partial Create.
        /// </summary>
        public static unsafe void Dispose(ref UnityUploadBuffer upload)
        {
            if (upload.cpuMemoryBuffer != (byte*)0)
            {
                UnsafeUtility.Free(upload.cpuMemoryBuffer, Unity.Collections.Allocator.Persistent);
                upload.cpuMemoryBuffer = null;
            }

            if (upload.sharedMemoryBuffer != null)
            {
                upload.sharedMemoryBuffer.Dispose();
                upload.sharedMemoryBuffer = null;
            }

            if (upload.videoMemoryBuffer != null)
            {
                upload.videoMemoryBuffer.Dispose();
                upload.videoMemoryBuffer = null;
            }

            upload.flags = GraphicsUploadBuffer.Flags.None;
        }

        public static UnityEngine.GraphicsBuffer GetVideoGraphicsBuffer(in UnityUploadBuffer upload)
        {
            return upload.videoMemoryBuffer;
        }

        /// <summary>
        /// With UseRAM, the whole CPU block is first pushed into the lockable shared buffer.
        /// Without it, the shared buffer must already hold data written through Map and Unmap.
        /// Either way the whole buffer is then copied to video on the GPU.
        /// </summary>
        public static unsafe void CopyToVideo(in UnityUploadBuffer upload, UnityEngine.Rendering.CommandBuffer cmdBuffer)
        {
            if ((upload.flags & GraphicsUploadBuffer.Flags.UseRAM) > 0)
            {
                // This is a byte count: elements times stride, for example 100 * 16 = 1600 bytes
                // locked and copied.
                int count = upload.sharedMemoryBuffer.count * upload.sharedMemoryBuffer.stride;
                byte* memory = (byte*)NativeArrayUnsafeUtility.GetUnsafePtr<byte>(upload.sharedMemoryBuffer.LockBufferForWrite<byte>(0, count));
                UnsafeUtility.MemCpy(memory, upload.cpuMemoryBuffer, count);
                upload.sharedMemoryBuffer.UnlockBufferAfterWrite<byte>(count);
            }

            cmdBuffer.CopyBuffer(upload.sharedMemoryBuffer, upload.videoMemoryBuffer);
        }

        public static unsafe void CopyRangeToVideo<T>(in UnityUploadBuffer upload, UnityEngine.Rendering.CommandBuffer cmdBuffer, uint offset, uint count) where T : unmanaged
        {
            // offset and count are in elements of T here. The source pointer moves sizeof(T) *
            // offset bytes into the CPU block, and the data goes straight to the video buffer
            // without the shared one, so this needs UseRAM.
            GraphicsUnsafeUtility.SetBufferDataFromPtr<T>(cmdBuffer, (T*)((nint)upload.cpuMemoryBuffer + (sizeof(T) * offset)), (int)count, upload.videoMemoryBuffer, 0, (int)offset, (int)count);
        }

        public static unsafe T* Map<T>(in UnityUploadBuffer upload) where T : unmanaged
        {
            // The whole buffer is count * stride bytes, starting at byte 0.
            return Map<T>(upload, 0, (uint)(upload.sharedMemoryBuffer.count * upload.sharedMemoryBuffer.stride));
        }

        public static unsafe T* Map<T>(in UnityUploadBuffer upload, uint offset, uint size) where T : unmanaged
        {
            T* mapping;
            // offset and size are in bytes. With UseRAM, the pointer moves offset bytes into the
            // CPU block and no lock is taken.
            if ((upload.flags & GraphicsUploadBuffer.Flags.UseRAM) > 0)
            {
                mapping = (T*)(upload.cpuMemoryBuffer + offset);
            }
            else
            {
                // Otherwise bytes become whole elements of the shared buffer. For example, stride
                // 16, offset 64 and size 128 lock 8 elements starting at element 4.
                mapping = (T*)NativeArrayUnsafeUtility.GetUnsafePtr<T>(upload.sharedMemoryBuffer.LockBufferForWrite<T>((int)(offset / upload.sharedMemoryBuffer.stride), (int)(size / upload.sharedMemoryBuffer.stride)));
            }
            return mapping;
        }

        public static void Unmap<T>(in UnityUploadBuffer upload, uint offset, uint size) where T : unmanaged
        {
            // Only the locking path has something to release. The element count, size / stride,
            // must match the one passed to the matching Map.
            if ((upload.flags & GraphicsUploadBuffer.Flags.UseRAM) == 0)
            {
                upload.sharedMemoryBuffer.UnlockBufferAfterWrite<T>((int)(size / upload.sharedMemoryBuffer.stride));
            }
        }

        public  static void Unmap<T>(in UnityUploadBuffer upload) where T : unmanaged
        {
            Unmap<T>(upload, 0, (uint)(upload.sharedMemoryBuffer.count * upload.sharedMemoryBuffer.stride));
        }

        public static unsafe void SetData<T>(in UnityUploadBuffer upload, uint offset, T[] src, uint size) where T : unmanaged
        {
            // Pins the managed array while its bytes are copied; size is a byte count and is also
            // what is mapped and unmapped.
            fixed (T* data = src)
            {
                T* destination = Map<T>(upload, offset, size);
                UnsafeUtility.MemCpy(destination, data, size);
                Unmap<T>(upload, offset, size);
            }
        }
    }
}
