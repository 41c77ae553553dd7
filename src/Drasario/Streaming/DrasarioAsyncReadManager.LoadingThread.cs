/*
 * Runs the loading threads of the read manager and the handlers for their open, close and read
 * commands. Each thread takes commands from its own queue under the shared _dataAccessMutex, which
 * guards the file entries, the queues and the read statuses. The disk work itself runs outside the
 * mutex so other threads can keep queuing meanwhile. Open stores a FileStream in the file entry
 * through a GCHandle, Read uses that stream for the command's list of ReadCommands, and Close
 * disposes it and releases the entry once nothing else is pending on the file.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Unity.IO.LowLevel.Unsafe;

namespace Drasario.Streaming
{
    public partial struct DrasarioAsyncReadManager
    {
        /// <summary>
        /// Worker of one loading thread: runs the commands queued for it in order, and parks on its
        /// semaphore while the queue is empty (EnqueCommand wakes it).
        /// </summary>
        private static void LoadingThread(int threadIndex)
        {
            // Loader threads end with the program, as the engine's player ends them at quit.
            Thread.CurrentThread.IsBackground = true;

            // Init starts the threads before it allocates the maps.
            while(!_isInitialized)
            {
                // Polls every millisecond until initialization finishes.
                Thread.Sleep(1);
            }

            ThreadData threadData = _loadingThreads[threadIndex];

            while(true)
            {
                _dataAccessMutex.WaitOne();
                if(!threadData._asyncCommands.TryDequeue(out AsyncCommandEntry asyncCommand))
                {
                    // The flag is set while the mutex is still held, and the mutex is released
                    // before parking so enqueuing threads are not blocked; after waking, continue
                    // rechecks the queue.
                    threadData._semaphoreAccess = 1;
                    _dataAccessMutex.Release();
                    threadData._semaphore.WaitOne();
                    continue;
                }
                _dataAccessMutex.Release();

                // Commands of any other type are dequeued and dropped.
                switch(asyncCommand._commandType)
                {
                    case AsyncCommandType.Open:
                        OpenFile(ref asyncCommand);
                        break;
                    case AsyncCommandType.Close:
                        CloseFile(ref asyncCommand);
                        break;
                    case AsyncCommandType.Read:
                        ReadFile(ref asyncCommand);
                        break;
                }
            }
        }

        /// <summary>
        /// Opens the file named by the entry and stores the stream in the entry through a GCHandle.
        /// A second Open on an entry that already has a stream opens nothing and leaves the status
        /// at Open.
        /// </summary>
        private static void OpenFile(ref AsyncCommandEntry asyncCommand)
        {
            _dataAccessMutex.WaitOne();
            bool known = _fileEntries.TryGetValue(asyncCommand._fileEntryID, out FileEntry fileEntry);
            _dataAccessMutex.Release();

            FileStatus status = FileStatus.Open;
            FileStream fileStream = null;
            // Opening runs outside the mutex so other threads can use the maps during the disk
            // access.
            if(known && !fileEntry._fileStream.IsAllocated)
            {
                try
                {
                    fileStream = new FileStream((string)fileEntry._filename.Target, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
                catch(Exception)
                {
                    // Any exception from the FileStream constructor gives OpenFailed; the
                    // exception itself is dropped.
                    status = FileStatus.OpenFailed;
                }
            }

            _dataAccessMutex.WaitOne();
            // Looked up again because the entry may have changed or been removed while the mutex
            // was released; if it was removed, nothing is written back.
            if(_fileEntries.TryGetValue(asyncCommand._fileEntryID, out fileEntry))
            {
                if(fileStream != null)
                {
                    fileEntry._fileStream = GCHandle.Alloc(fileStream, GCHandleType.Normal);
                }
                // A stream the entry already holds wins over OpenFailed.
                fileEntry._status = fileEntry._fileStream.IsAllocated ? FileStatus.Open : status;
                _fileEntries[asyncCommand._fileEntryID] = fileEntry;
            }
            // The pending count is decremented even when the entry is gone.
            DecPendingCommandCountOnFile(asyncCommand._fileEntryID);
            _dataAccessMutex.Release();
        }

        /// <summary>
        /// Closes the stream; the entry is released once no other command waits on the file.
        /// </summary>
        private static void CloseFile(ref AsyncCommandEntry asyncCommand)
        {
            _dataAccessMutex.WaitOne();
            if(_fileEntries.TryGetValue(asyncCommand._fileEntryID, out FileEntry fileEntry))
            {
                if(fileEntry._fileStream.IsAllocated)
                {
                    ((FileStream)fileEntry._fileStream.Target).Dispose();
                    fileEntry._fileStream.Free();
                    // A default handle makes IsAllocated false, which OpenFile and ReadFile both
                    // test.
                    fileEntry._fileStream = new GCHandle();
                }
                fileEntry._status = FileStatus.Closed;
                // The decrement accounts for this Close command. With a count of 2 (this Close
                // plus a queued Read), the entry is kept at 1 with status Closed, and that Read
                // then fails for lack of a stream.
                fileEntry._pendingCommandsCount--;
                if(fileEntry._pendingCommandsCount <= 0)
                {
                    fileEntry.Release(asyncCommand._fileEntryID);
                }
                else
                {
                    _fileEntries[asyncCommand._fileEntryID] = fileEntry;
                }
            }
            _dataAccessMutex.Release();
        }

        /// <summary>
        /// Reads each ReadCommand of the handle from its offset into its buffer and reports one
        /// status for the whole command: Canceled, Failed, Truncated or Complete.
        /// </summary>
        private static unsafe void ReadFile(ref AsyncCommandEntry asyncCommand)
        {
            _dataAccessMutex.WaitOne();
            bool known = _fileEntries.TryGetValue(asyncCommand._fileEntryID, out FileEntry fileEntry);
            // A command with no status entry reads as the default ReadStatus.
            _readCommandStatus.TryGetValue(asyncCommand._commandID, out ReadStatus readStatus);
            if(readStatus == ReadStatus.Canceled)
            {
                HandleASyncCommandError(ref asyncCommand, ReadStatus.Canceled);
                _dataAccessMutex.Release();
                return;
            }
            if(!known || !fileEntry._fileStream.IsAllocated)
            {
                HandleASyncCommandError(ref asyncCommand, ReadStatus.Failed);
                _dataAccessMutex.Release();
                return;
            }
            // The stream is used after the mutex is released so that long reads do not hold up
            // other threads.
            _dataAccessMutex.Release();

            var fileStream = (FileStream)fileEntry._fileStream.Target;
            ReadStatus result = ReadStatus.Complete;
            try
            {
                for(uint i = 0; i < asyncCommand._readHandle._readCommandCount; i++)
                {
                    ReadCommand cmd = asyncCommand._readHandle._readCommands[i];
                    fileStream.Seek(cmd.Offset, SeekOrigin.Begin);
                    var destination = new Span<byte>(cmd.Buffer, (int)cmd.Size);
                    int total = 0;
                    int count;
                    // Read may return fewer bytes than asked for, so the loop repeats until the
                    // buffer is full or Read returns 0 at the end of the file.
                    while(total < destination.Length && (count = fileStream.Read(destination.Slice(total))) > 0)
                    {
                        total += count;
                    }
                    // For example, a Size of 4096 with only 1000 bytes left after Offset gives a
                    // total of 1000, so the command ends as Truncated and the remaining
                    // ReadCommands are skipped.
                    if(total < destination.Length)
                    {
                        result = ReadStatus.Truncated;
                        break;
                    }
                }
            }
            catch(Exception)
            {
                // Seek or read errors of any kind give Failed.
                result = ReadStatus.Failed;
            }

            _dataAccessMutex.WaitOne();
            // Completion goes through the same call as the error paths, carrying Complete when
            // every ReadCommand filled its buffer.
            HandleASyncCommandError(ref asyncCommand, result);
            _dataAccessMutex.Release();
        }
    }
}
