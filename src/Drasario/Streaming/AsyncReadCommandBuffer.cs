/*
 * Batches file reads into a persistent-allocated array of ReadCommand and submits them as one
 * asynchronous request through DrasarioAsyncReadManager, either by file path or by open
 * AsyncFileHandle. Commands are queued with AddCommand, then one Submit overload starts the work.
 * With an AsyncReadBuffer the manager reads one contiguous block into it, and CopyJobFor then
 * copies slices of that block into each command's buffer; without one, the commands read straight
 * into their own buffers. IsComplete, HasFailed, Cancel and WaitForCompletion observe the request,
 * Clear waits, releases the request and resets the count before reuse, and Dispose frees the
 * command array.
 */
using System;
using Unity.Collections.LowLevel.Unsafe;
using Unity.IO.LowLevel.Unsafe;
using Unity.Jobs;

namespace Drasario.Streaming {
	/// <summary>
	/// Data is allocated with Unity.Collections.Allocator.Persistent
	/// </summary>
	public struct AsyncReadCommandBuffer {
		/// <summary>
		/// A native block of size bytes meant to hold file bytes starting at fileOffset; Create
		/// allocates it through Allocate&lt;byte&gt;, and Dispose frees it and zeroes the fields,
		/// so a second Dispose does nothing.
		/// </summary>
		public struct AsyncReadBuffer {
			public unsafe byte* ptr;
			public uint size;
			public uint fileOffset;

			public static unsafe AsyncReadBuffer Create(uint fileOffset, uint size) {
				return new AsyncReadBuffer {
					ptr = AsyncReadCommandBuffer.Allocate<byte>(size),
					fileOffset = fileOffset,
					size = size
				};
			}
			public static unsafe void Dispose(ref AsyncReadBuffer buffer) {
				if(buffer.ptr != null) {
					AsyncReadCommandBuffer.Free(buffer.ptr);
					buffer.ptr = null;
				}
				buffer.size = 0;
				buffer.fileOffset = 0;
			}
		}
		/// <summary>
		/// For each command index, copies Size bytes from src plus the command's Offset into its
		/// Buffer, so Offset is read as a position within the block, not the file. Example: with a
		/// block read from file offset 1000, a command with Offset 16 and Size 32 receives
		/// src[16..48), which holds file bytes 1016 to 1047.
		/// </summary>
		unsafe struct CopyJobFor : IJobFor {
			/// <summary>
			/// This is only valid during job execution
			/// </summary>
			[NativeDisableUnsafePtrRestriction]
			public ReadCommandArray array;
			[NativeDisableUnsafePtrRestriction]
			public byte* src;
			public unsafe  void Execute(int index) {
				var cmd = array.ReadCommands + index;
				UnsafeUtility.MemCpy(cmd->Buffer, src + cmd->Offset, cmd->Size);
			}
		}

		/// <summary>
		/// Wraps the manager's read handle; singleReadCommand is set only by the single-buffer Run
		/// overloads, which allocate one ReadCommand on the native heap that Dispose later frees.
		/// </summary>
		struct AsyncReadRequest {
			public DrasarioAsyncReadManager.DrasarioReadHandle handle;
			public unsafe ReadCommand* singleReadCommand;
			public static unsafe AsyncReadRequest Run(in AsyncFileHandle file, in ReadCommand* cmds, uint cmdCount) {
				var command = new ReadCommandArray() {
					CommandCount = (int)cmdCount,
					ReadCommands = cmds
				};
				return new AsyncReadRequest {
					handle = DrasarioAsyncReadManager.Read(file.handle, command),
					singleReadCommand = null,
				};
			}
			/// <summary>
			/// Builds one command covering the whole destination block, so the manager reads it in
			/// a single request.
			/// </summary>
			public static unsafe AsyncReadRequest Run(in AsyncFileHandle file, in AsyncReadBuffer dest) {
				var cmd = Allocate<ReadCommand>(1);
				*cmd = new ReadCommand {
					Buffer = dest.ptr,
					Offset = dest.fileOffset,
					Size = dest.size,
				};
				var cmdArray = new ReadCommandArray() {
					CommandCount = 1,
					ReadCommands = cmd
				};
				return new AsyncReadRequest {
					handle = DrasarioAsyncReadManager.Read(file.handle, cmdArray),
					singleReadCommand = cmd, // deferred dispose for temp buffer
				};
			}
			public static unsafe AsyncReadRequest Run(string filepath, in ReadCommand* cmds, uint cmdCount) {
				return new AsyncReadRequest {
					handle = DrasarioAsyncReadManager.Read(filepath, cmds, cmdCount),
					singleReadCommand = null,
				};
			}
			public static unsafe AsyncReadRequest Run(string filepath, in AsyncReadBuffer dest) {
				var cmd = Allocate<ReadCommand>(1);
				*cmd = new ReadCommand {
					Buffer = dest.ptr,
					Offset = dest.fileOffset,
					Size = dest.size,
				};
				return new AsyncReadRequest {
					handle = DrasarioAsyncReadManager.Read(filepath, cmd, 1),
					singleReadCommand = cmd,
				};
			}
			/// <summary>
			/// Completes the read before disposing its handle.
			/// </summary>
			public static unsafe void Dispose(ref AsyncReadRequest request) {
				if (request.singleReadCommand != null) {
					Free(request.singleReadCommand);
					request.singleReadCommand = null;
				}
				request.handle.Complete();
				request.handle.Dispose();
			}
		}
		struct AsyncCopyRequest {
			public Unity.Jobs.JobHandle handle;
			/// <summary>
			/// Blocks the calling thread until the read finishes, then schedules one CopyJobFor
			/// iteration per command with batch size 1 and no job dependency, because the read has
			/// already been waited on here.
			/// </summary>
			public static unsafe AsyncCopyRequest Run(in DrasarioAsyncReadManager.DrasarioReadHandle readHandle, in ReadCommand* cmds, uint cmdCount, in AsyncReadBuffer source) {
				var job = new CopyJobFor {
					array = new ReadCommandArray() {
						CommandCount = (int)cmdCount,
						ReadCommands = cmds
					},
					src = source.ptr
				};
				var handle = readHandle;
				// wait for reads to be completed
				handle.Complete();
				var jobHandle = job.ScheduleParallel((int)cmdCount, /*InnerLoopBatchCount*/1, /*dependsOn:*/default);
				return new AsyncCopyRequest {
					handle = jobHandle
				};
			}
			public static bool IsComplete(in AsyncCopyRequest request) {
				return request.handle.IsCompleted;
			}
			public static void Dispose(ref AsyncCopyRequest request) {
				request.handle.Complete();
			}
		}
		/// <summary>
		/// Clear releases the transient block only when FreeTransientBuffer is set; the default
		/// Everything sets every bit.
		/// </summary>
		[Flags]
		public enum Flags {
			None = 0,
			DisposeAfterRequest = 1,
			FreeTransientBuffer = 1 << 1,
			Everything = ~0,
		}
		/// <summary>
		/// All native memory in this type goes through Allocate and Free with this allocator, so
		/// blocks it hands out must be released through Free.
		/// </summary>
		static readonly Unity.Collections.Allocator AllocatorHandle = Unity.Collections.Allocator.Persistent;
		public Flags flags;
		/// <summary>
		/// array of commands
		/// persistent allocated
		/// </summary>
		public unsafe ReadCommand* cmds;
		/// <summary>
		/// Capacity of cmds; AddCommand keeps cmdCount at or below it.
		/// </summary>
		public uint cmdMaxCount;
		public uint cmdCount;

		AsyncReadRequest read;
		/// <summary>
		/// single buffer used for reads of buffer size
		/// on clear, ptr is freed when FreeTransientBuffer is set
		/// </summary>
		AsyncReadBuffer transientBuffer;
		/// <summary>
		/// Holds a scheduled job only after a Submit that takes a transient buffer.
		/// </summary>
		AsyncCopyRequest copy;

		/// <summary>
		/// Index of a queued command in cmds, meaningful until Clear resets the count.
		/// </summary>
		public struct CommandHandle {
			public uint index;
		}

		public static unsafe AsyncReadCommandBuffer Create(uint cmdMaxCount, Flags flags = Flags.Everything) {
			return new AsyncReadCommandBuffer() {
				flags = flags,
				cmds = Allocate<ReadCommand>(cmdMaxCount),
				cmdMaxCount = cmdMaxCount,
				cmdCount = 0
			};
		}
		/// <summary>
		/// Queues a read of size bytes at fileOffset into buffer; it runs at the next Submit.
		/// </summary>
		public static unsafe CommandHandle AddCommand(ref AsyncReadCommandBuffer cmdBuffer, void* buffer, long fileOffset, long size) {
			// A full buffer throws instead of writing past the array; with cmdMaxCount 4, the
			// fifth call throws.
			if (cmdBuffer.cmdCount >= cmdBuffer.cmdMaxCount)
				throw new InvalidOperationException($"AsyncReadCommandBuffer holds at most {cmdBuffer.cmdMaxCount} commands.");
			cmdBuffer.cmds[cmdBuffer.cmdCount] = new ReadCommand { Buffer = buffer, Offset = fileOffset, Size = size };
			// The post-increment returns the slot just written and advances the count.
			return new CommandHandle { index = cmdBuffer.cmdCount++ };
		}
		public unsafe CommandHandle AddCommand(void* buffer, long fileOffset, long size) => AddCommand(ref this, buffer, fileOffset, size);
		// Instance forms of the calls below, for callers holding the buffer itself; the file stays open.
		public void Submit(AsyncFileHandle fileHandle) => Submit(ref this, ref fileHandle, false);
		public void Clear() => Clear(ref this);
		public unsafe bool IsValid() { fixed (AsyncReadCommandBuffer* ptr = &this) return IsValid(ptr); }
		public unsafe bool IsComplete() { fixed (AsyncReadCommandBuffer* ptr = &this) return IsComplete(ptr); }
		public unsafe void Cancel() { fixed (AsyncReadCommandBuffer* ptr = &this) Cancel(ptr); }
		public unsafe void Dispose() { fixed (AsyncReadCommandBuffer* ptr = &this) Dispose(ptr); }
		public static unsafe void Clear(ref AsyncReadCommandBuffer cmdBuffer) {
			fixed (AsyncReadCommandBuffer* ptr = &cmdBuffer) {
				Clear(ptr);
			}
		}
		/// <summary>
		/// Reads the whole block from the path into buffer, then copies out each command's slice;
		/// storing the buffer lets IsComplete, WaitForCompletion and Clear track the copy stage.
		/// </summary>
		public static unsafe void Submit(ref AsyncReadCommandBuffer cmdBuffer, string filepath, in AsyncReadBuffer buffer) {
			cmdBuffer.read = AsyncReadRequest.Run(filepath, buffer);
			cmdBuffer.copy = AsyncCopyRequest.Run(cmdBuffer.read.handle, cmdBuffer.cmds, cmdBuffer.cmdCount, buffer);
			cmdBuffer.transientBuffer = buffer;
		}
		/// <summary>
		/// No transient block here: commands read straight into their own buffers and
		/// transientBuffer is emptied, so no copy stage exists.
		/// </summary>
		public static unsafe void Submit(ref AsyncReadCommandBuffer cmdBuffer, string filepath) {
			cmdBuffer.read = AsyncReadRequest.Run(filepath, cmdBuffer.cmds, cmdBuffer.cmdCount);
			cmdBuffer.transientBuffer = default;
		}
		/// <summary>
		/// Same two-stage path on an open handle; closing the file is only scheduled, after the
		/// read has been issued.
		/// </summary>
		public static unsafe void Submit(ref AsyncReadCommandBuffer cmdBuffer, ref AsyncFileHandle fileHandle, in AsyncReadBuffer buffer, bool closeFile) {
			cmdBuffer.read = AsyncReadRequest.Run(fileHandle, buffer);
			cmdBuffer.copy = AsyncCopyRequest.Run(cmdBuffer.read.handle, cmdBuffer.cmds, cmdBuffer.cmdCount, buffer);
			cmdBuffer.transientBuffer = buffer;
			if (closeFile) {
				AsyncFileHandle.ScheduleCloseFile(ref fileHandle);
			}
		}
		public static unsafe void Submit(ref AsyncReadCommandBuffer cmdBuffer, ref AsyncFileHandle fileHandle, bool closeFile) {
			cmdBuffer.read = AsyncReadRequest.Run(fileHandle, cmdBuffer.cmds, cmdBuffer.cmdCount);
			cmdBuffer.transientBuffer = default;
			if (closeFile) {
				AsyncFileHandle.ScheduleCloseFile(ref fileHandle);
			}
		}
		/// <summary>
		/// Blocking main thread
		/// </summary>
		public static unsafe void WaitForCompletion(AsyncReadCommandBuffer* cmdBuffer) {
			cmdBuffer->read.handle.Complete();
			// A non-empty transient buffer means a copy job was scheduled, and the command buffers
			// hold their data only once it finishes.
			if (cmdBuffer->transientBuffer.size > 0) {
				cmdBuffer->copy.handle.Complete();
			}
		}
		public static unsafe void WaitForCompletion(ref AsyncReadCommandBuffer cmdBuffer) {
			fixed (AsyncReadCommandBuffer* ptr = &cmdBuffer) {
				WaitForCompletion(ptr);
			}
		}
		/// <summary>
		/// Validity follows the read handle alone.
		/// </summary>
		public static unsafe bool IsValid(AsyncReadCommandBuffer* cmdBuffer) {
			return cmdBuffer->read.handle.IsValid();
		}
		public static unsafe bool IsComplete(AsyncReadCommandBuffer* cmdBuffer) {
			// With a copy stage the copy job finishes last, so its state alone decides completion.
			if (cmdBuffer->transientBuffer.size > 0) {
				return cmdBuffer->copy.handle.IsCompleted;
			}
			return cmdBuffer->read.handle.IsComplete();
		}
		public static unsafe bool HasFailed(AsyncReadCommandBuffer* cmdBuffer) {
			// Only the read's status is checked: Failed, Truncated and Canceled count as failure,
			// any other status does not.
			switch (cmdBuffer->read.handle.Status) {
				case Unity.IO.LowLevel.Unsafe.ReadStatus.Failed:
				case Unity.IO.LowLevel.Unsafe.ReadStatus.Truncated:
				case Unity.IO.LowLevel.Unsafe.ReadStatus.Canceled: {
					return true;
				}
			}
			return false;
		}
		public static unsafe void Cancel(AsyncReadCommandBuffer* cmdBuffer) {
			// Cancels only the read request; a copy job that is already scheduled is left alone.
			cmdBuffer->read.handle.Cancel();
		}
		/// <summary>
		/// Blocking until buffer/cmds are complete and free native resources
		/// </summary>
		public static unsafe void Clear(AsyncReadCommandBuffer* cmdBuffer) {
			// The copy job is completed before the block can be freed, since the job reads from
			// it.
			if(cmdBuffer->transientBuffer.ptr != null) {
				AsyncCopyRequest.Dispose(ref cmdBuffer->copy);
				if ((cmdBuffer->flags & Flags.FreeTransientBuffer) > 0) {
					AsyncReadBuffer.Dispose(ref cmdBuffer->transientBuffer);
				}
			}
			// Completes and releases the read request on every call, so Clear blocks until the
			// read ends.
			AsyncReadRequest.Dispose(ref cmdBuffer->read);

			// Resetting the count lets AddCommand refill cmds from index 0; the array stays
			// allocated.
			cmdBuffer->cmdCount = 0;
		}
		/// <summary>
		/// Frees only the command array; the read request and transient block are released by
		/// Clear.
		/// </summary>
		public static unsafe void Dispose(AsyncReadCommandBuffer* cmds) {
			if (cmds->cmds != null) {
				Free(cmds->cmds);
				cmds->cmds = null;
			}
			cmds->cmdMaxCount = 0;
			cmds->cmdCount = 0;
		}
		static unsafe T* Allocate<T>(long count) where T : unmanaged {
			// Requests count elements using the element type's size and alignment.
			return (T*)UnsafeUtility.Malloc(count * UnsafeUtility.SizeOf<T>(), UnsafeUtility.AlignOf<T>(), AllocatorHandle);
		}
		static unsafe void Free(void* ptr) {
			UnsafeUtility.Free(ptr, AllocatorHandle);
		}
	}
}
