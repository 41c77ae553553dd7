using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Drasario.Streaming {
	public static partial class AsyncReadCommandBufferQueue {
		/// <summary>
		/// Once the command buffer of an executing slot is complete, hands it to its callback (a
		/// managed user data goes back through its handle, which is then freed) and frees the slot.
		/// </summary>
		static unsafe void ProcessRequest(ref QueueEntry entry, uint index) {
			if (entry.state != QueueEntryState.Executing) {
				return;
			}
			fixed (AsyncReadCommandBuffer* cmdBuffer = &entry.cmdBuffer) {
				if (!AsyncReadCommandBuffer.IsComplete(cmdBuffer)) {
					return;
				}
				if (entry.type == QueueEntryType.Managed) {
					var handle = GCHandle.FromIntPtr((IntPtr)entry.userData);
					((delegate*<AsyncReadCommandBuffer*, object, void>)entry.callback)(cmdBuffer, handle.Target);
					handle.Free();
				} else {
					((delegate*<AsyncReadCommandBuffer*, void*, void>)entry.callback)(cmdBuffer, entry.userData);
				}
			}
			entry = new QueueEntry {
				state = QueueEntryState.Free
			};
			_freeEntriesIndices[Interlocked.Decrement(ref _entryCount)] = index;
		}
	}
}
