/*
 * Holds submitted AsyncReadCommandBuffer values in a growable static table, each paired with a
 * callback function pointer and user data, for a background loop to poll. AddCommandBuffer claims
 * a slot by atomically incrementing _entryCount and mapping that number through
 * _freeEntriesIndices, then writes the entry under _entriesLock and marks it Executing. The static
 * constructor fills both arrays and starts TaskProc, which repeatedly passes every entry to
 * ProcessRequest and yields between passes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Drasario.Streaming {
	public static partial class AsyncReadCommandBufferQueue {
		enum QueueEntryState {
			Free = 0,
			Executing = 1,
		}
		enum QueueEntryType {
			Unmanaged = 0,
			Managed = 1
		}
		/// <summary>
		/// type records how userData is encoded: a raw pointer for Unmanaged, and for Managed a
		/// GCHandle turned into a pointer.
		/// </summary>
		struct QueueEntry {
			public QueueEntryState state;
			public QueueEntryType type;
			public AsyncReadCommandBuffer cmdBuffer;
			public unsafe void* userData;
			public unsafe void* callback;
		}
		// default size of queue - can grow
		const int InitialEntryMaxCount = 4096;
		static QueueEntry[] _entries;
		static uint[] _freeEntriesIndices;
		static int _entryCount;
		static System.Threading.Tasks.Task _task;
		static readonly object _entriesLock = new object();
		static SemaphoreSlim _semaphore;
		static AsyncReadCommandBufferQueue() {
			_entryCount = 0;
			_freeEntriesIndices = new uint[InitialEntryMaxCount];
			_entries = new QueueEntry[InitialEntryMaxCount];
			for (uint i = 0; i < _freeEntriesIndices.Length; ++i) {
				_freeEntriesIndices[i] = i;
				_entries[i] = new QueueEntry {
					state = QueueEntryState.Free
				};
			}
			_semaphore = new SemaphoreSlim(0, 1);
			_task = TaskProc();
		}
		/// <summary>
		/// Maps the nth claimed slot to an entry index; new slots map to themselves and start Free.
		/// Example: with length 4096, n 4096 grows both arrays to 8192 and returns 4096.
		/// </summary>
		static uint GetEntryIndex(int freeEntryIndex) {
			// Doubles until the index falls within the current length.
			while(freeEntryIndex >= _entries.Length) {// grow
				var newIndices = new uint[_entries.Length*2];
				var newEntries = new QueueEntry[_entries.Length * 2];
				Array.Copy(_freeEntriesIndices, newIndices, _entries.Length);
				Array.Copy(_entries, newEntries, _entries.Length);
				for(int i = _entries.Length; i < (_entries.Length * 2); ++i) {
					newIndices[i] = (uint)i;
					newEntries[i] = new QueueEntry {
						state = QueueEntryState.Free
					};
				}
				_freeEntriesIndices = newIndices;
				_entries = newEntries;
			}
			return _freeEntriesIndices[freeEntryIndex];
		}
		public static unsafe void AddCommandBuffer(AsyncReadCommandBuffer cmdBuffer, void* userData, delegate*<AsyncReadCommandBuffer*, void*, void> callBack) {
			// Subtracting one turns the incremented count into a zero-based slot, so concurrent
			// callers get distinct slots before taking the lock.
			var freeEntryIndex = Interlocked.Increment(ref _entryCount) - 1;
			lock (_entriesLock) {
				var index = GetEntryIndex(freeEntryIndex);
				// The entry stores a copy of the buffer struct, whose native pointers are still
				// shared with the caller.
				_entries[index] = new QueueEntry {
					type = QueueEntryType.Unmanaged,
					state = QueueEntryState.Executing,
					cmdBuffer = cmdBuffer,
					callback = callBack,
					userData = userData
				};
			}
		}
		public static unsafe void AddCommandBuffer(AsyncReadCommandBuffer cmdBuffer, object userData, delegate* <AsyncReadCommandBuffer*, object,void> callBack) {
			var freeEntryIndex = Interlocked.Increment(ref _entryCount) - 1;
			// Normal handle keeps the object alive until the handle is freed.
			var gCHandle = System.Runtime.InteropServices.GCHandle.Alloc(userData, System.Runtime.InteropServices.GCHandleType.Normal);
			lock (_entriesLock) {
				var index = GetEntryIndex(freeEntryIndex);
				_entries[index] = new QueueEntry {
					type = QueueEntryType.Managed,
					state = QueueEntryState.Executing,
					cmdBuffer = cmdBuffer,
					callback = callBack,
					userData = System.Runtime.InteropServices.GCHandle.ToIntPtr(gCHandle).ToPointer()
				};
			}
		}
		static async Task TaskProc() {
			while (true) {
				// Each pass visits every slot, Free ones included.
				for (uint i = 0; i < _entries.Length; ++i) {
					ProcessRequest(ref _entries[i], i);
				}
				// Yielding between passes returns control to the scheduler instead of looping
				// without pause.
				await Task.Yield();
			}
		}
	}
}
