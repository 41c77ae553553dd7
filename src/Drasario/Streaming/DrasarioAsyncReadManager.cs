/*
 * Routes asynchronous open, read and close requests for files to five worker threads, keyed by a
 * per-filename entry ID. OpenFileAsync must come first: it creates the threads, hash maps and
 * semaphore pool on its first call and registers the filename, while Read only looks that entry up
 * and queues a read whose handle holds a pooled semaphore until the command is handled. All shared
 * maps, ID generators and the pool are guarded by one static semaphore used as a mutex. Every
 * command for a file goes onto the queue of thread fileEntryID % 5, so one file's commands queue
 * in order on a single thread. A read handle must be disposed to return its semaphore and drop its
 * status entry.
 */
using System;
using System.Threading;
using Drasario.Common;
using UnityEngine.LowLevel;
using Unity.IO.LowLevel.Unsafe;
using UnityEngine;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Collections;
using System.Runtime.InteropServices;
using UnityEngine.Assertions;

namespace Drasario.Streaming
{
    public partial struct DrasarioAsyncReadManager
    {
        /// <summary>
        /// File entry IDs pick a thread by modulo this count, so ThreadIndex values Zero to Four
        /// name a thread directly.
        /// </summary>
        private const int LOADING_THREAD_COUNT = 5;
        /// <summary>
        /// Capacity passed when the filename and file entry maps are created.
        /// </summary>
        private const int MAX_ASYNC_FILES = 128;
        /// <summary>
        /// Sizes the semaphore pool, the read status map and each thread's command ring queue; once
        /// all 2048 pooled semaphores are held by undisposed reads, TryAcquire returns null and new
        /// reads fail.
        /// </summary>
        private const int MAX_ASYNC_COMMANDS = 2048;
        
        /// <summary>
        /// Sleep between polls in DrasarioFileHandle.Complete; 16 ms is roughly one frame at 60 fps.
        /// </summary>
        private const int LOOP_SLEEP_TIME = 16; // ms -> 60 fps

        /// <summary>
        /// Keyed by read command ID; an entry lives from DrasarioReadHandle construction until Dispose
        /// removes it.
        /// </summary>
        private static NativeParallelHashMap<int, ReadStatus> _readCommandStatus;
        
        /// <summary>
        /// Key is a fixed-size copy of the filename, so opening a name that is already registered
        /// reuses its entry ID.
        /// </summary>
        private static NativeParallelHashMap<FilenameEntry, int> _fileNameToFileEntryID;
        /// <summary>
        /// Values are struct copies, so any change to a FileEntry must be written back into the
        /// map, as the pending count helpers do.
        /// </summary>
        private static NativeParallelHashMap<int, FileEntry> _fileEntries;

        /// <summary>
        /// The kind of work a queued command asks its thread to do.
        /// </summary>
        private enum AsyncCommandType
        {
            Open = 0,
            Close = 1,
            Read = 2
        }
        /// <summary>
        /// Stored in a NativeRingQueue, which needs an unmanaged type, which is why the read handle
        /// keeps its semaphore as a GCHandle rather than a reference; _readHandle is only set for
        /// Read commands.
        /// </summary>
        private struct AsyncCommandEntry
        {
            public AsyncCommandType _commandType;
            public int _commandID;
            public int _fileEntryID;

            public DrasarioReadHandle _readHandle;
        }
        
        // By default, DrasarioAsyncReadManager is shared through all BigFileReader instances. But we can set a specific thread based of this enum
        public enum ThreadIndex
        {
            /// <summary>
            /// AutoAssign keeps the next sequential ID, so the thread is whatever that ID modulo
            /// five gives.
            /// </summary>
            AutoAssign = -1,
            Zero,
            One,
            Two,
            Three,
            Four
        }
        
        /// <summary>
        /// Index into this array is always fileEntryID % LOADING_THREAD_COUNT.
        /// </summary>
        private static ThreadData[] _loadingThreads = null;

        /// <summary>
        /// A Semaphore(1,1) used as a mutex; unlike lock it is not reentrant, so code holding it
        /// must not call anything that waits on it again, such as a handle's Status or IsValid.
        /// </summary>
        private static Semaphore _dataAccessMutex = new Semaphore(1, 1);

        /// <summary>
        /// One counter shared by open, read and close commands; Increment minus one hands out 0
        /// first.
        /// </summary>
        private static int _commandEntryIDGenerator = 0;
        /// <summary>
        /// Only read and advanced under the mutex; it may jump ahead so the next ID lands on a
        /// requested thread.
        /// </summary>
        private static int _fileEntryIDGenerator = 0;

        /// <summary>
        /// Set last in Init, after the pool, threads and maps exist.
        /// </summary>
        private static bool _isInitialized = false;



        /// <summary>
        /// Returns at once with a handle that only carries the entry ID; the open itself is queued,
        /// so callers poll Status or call Complete. Opening a registered name again queues another
        /// Open on the same entry.
        /// </summary>
        public static DrasarioFileHandle OpenFileAsync(string filename, ThreadIndex threadIndex)
        {
            _dataAccessMutex.WaitOne();
            
            // Init runs inside the mutex, so only the first caller initializes.
            if(!IsInit())
            {
                // Runs inside the mutex, so only the first caller initializes.
                Init();
            }
            
            int fileEntryID;
            var filenameEntry = new FilenameEntry(filename);
            if(!_fileNameToFileEntryID.TryGetValue(filenameEntry, out fileEntryID))
            {
                // if the user asked to put on a specific thread, we make sure that the unique file ID generator gives a good value 
                if(threadIndex != ThreadIndex.AutoAssign)
                {
                    // Worked example: generator 8 and ThreadIndex.One gives 8 % 5 = 3, then 8 + (5
                    // - 3) = 10, then 10 + 1 = 11, and 11 % 5 = 1; IDs 8 to 10 are skipped. With
                    // generator 7 and Two, 7 % 5 = 2 already matches and nothing changes.
                    int moduloThreId = _fileEntryIDGenerator % LOADING_THREAD_COUNT;

                    if(moduloThreId != (int)threadIndex)
                    {
                        _fileEntryIDGenerator = _fileEntryIDGenerator + (LOADING_THREAD_COUNT - moduloThreId);
                        _fileEntryIDGenerator = _fileEntryIDGenerator + (int)threadIndex;
                    }
                }

                // Both maps get the same ID before the generator moves on, so the name lookup and
                // the entry always agree.
                _fileNameToFileEntryID.Add(filenameEntry, _fileEntryIDGenerator);
                var fileEntry = new FileEntry(filename);
                _fileEntries.Add(_fileEntryIDGenerator, fileEntry);

                fileEntryID = _fileEntryIDGenerator;
                _fileEntryIDGenerator++;
            }
            
            // Clears the local key's buffer; the map stored its own copy of the struct at Add.
            filenameEntry.Release();
            
            var eh = new DrasarioFileHandle(fileEntryID);

            var c = new AsyncCommandEntry();
            c._commandID        = Interlocked.Increment(ref _commandEntryIDGenerator) - 1;
            c._commandType      = AsyncCommandType.Open;
            c._fileEntryID      = fileEntryID;
            
            // Queued while still holding the mutex, so registration and the Open command reach
            // other callers together.
            EnqueCommand(in c);

            _dataAccessMutex.Release();
            
            return eh;
        }

        /// <summary>
        /// Needs an earlier OpenFileAsync for the same name, which creates the maps and the entry;
        /// an unknown name logs and returns a default handle with no semaphore.
        /// </summary>
        public static unsafe DrasarioReadHandle Read(string filename, ReadCommand* readCmds, uint readCmdCount)
        {
            _dataAccessMutex.WaitOne();
            
            int fileEntryID;
            var filenameEntry = new FilenameEntry(filename);
            if(!_fileNameToFileEntryID.TryGetValue(filenameEntry, out fileEntryID))
            {
                IDrasarioLogger.LogError<StreamingTags.AsyncStreamingTags>("DrasarioAsyncReadManager", "File entry not found, algorithm issue");
                // Each early exit still clears the key and releases the mutex, or later callers
                // would block forever.
                filenameEntry.Release();

                _dataAccessMutex.Release();
                return new DrasarioReadHandle();
            }
            
            filenameEntry.Release();

            // Called under the mutex because the handle constructor adds to _readCommandStatus and
            // the command is queued.
            var h = ReadCommon(fileEntryID, readCmds, readCmdCount);

            _dataAccessMutex.Release();
            
            return h;
        }

        /// <summary>
        /// Uses the handle's entry ID without a lookup; the array's command pointer is kept in the
        /// read handle rather than copied, so that memory must stay alive until the read is done.
        /// </summary>
        public static unsafe DrasarioReadHandle Read(in DrasarioFileHandle fileHandle, ReadCommandArray readCmdArray)
        {
            _dataAccessMutex.WaitOne();

            var h = ReadCommon(fileHandle._fileEntryID, readCmdArray.ReadCommands, (uint)readCmdArray.CommandCount);
            
            _dataAccessMutex.Release();
            
            return h;
        }

        private static bool IsInit()
        {
            return _isInitialized;
        }
        
        /// <summary>
        /// Creates the semaphore pool, starts the worker threads and then allocates the persistent
        /// maps, which live until disposed explicitly.
        /// </summary>
        private static void Init()
        {
            DrasarioAsyncCommandSemaphorePool.Init(MAX_ASYNC_COMMANDS);
            
            _loadingThreads = new ThreadData[LOADING_THREAD_COUNT];
            
            for(int threadIdx = 0 ; threadIdx < _loadingThreads.Length ; threadIdx++)
            {
                // delegates in this loop
                int threadToStore = threadIdx;

                _loadingThreads[threadToStore]         = new ThreadData();
                // A for loop shares one variable across iterations, so capturing threadIdx
                // directly could hand every thread its final value of 5; the per-iteration copy
                // gives each lambda its own index.
                _loadingThreads[threadToStore]._thread = new Thread(() => LoadingThread(threadToStore));
                _loadingThreads[threadToStore]._thread.Name = string.Format("Drasario async loading thread {0}", threadToStore);
                _loadingThreads[threadToStore]._thread.Start();
            }

            _fileNameToFileEntryID      = new NativeParallelHashMap<FilenameEntry, int>(MAX_ASYNC_FILES, Allocator.Persistent);
            _fileEntries                = new NativeParallelHashMap<int, FileEntry>(MAX_ASYNC_FILES, Allocator.Persistent);
            _readCommandStatus          = new NativeParallelHashMap<int, ReadStatus>(MAX_ASYNC_COMMANDS, Allocator.Persistent);

            _isInitialized = true;
        }

        /// <summary>
        /// Must be called with the mutex held. If the pool is empty, a command ID is still consumed
        /// but no status entry or command is created and an invalid default handle is returned.
        /// </summary>
        private static unsafe DrasarioReadHandle ReadCommon(int fileEntryID, ReadCommand* readCmds, uint readCmdCount)
        {
            DrasarioReadHandle readHandle;
            int readCommandID = Interlocked.Increment(ref _commandEntryIDGenerator) - 1;

            var readSemaphore = DrasarioAsyncCommandSemaphorePool.TryAcquire();
            if(readSemaphore == null)
            {
                IDrasarioLogger.LogError<StreamingTags.AsyncStreamingTags>("DrasarioAsyncReadManager", "No free read semaphore available");
                return new DrasarioReadHandle();
            }
            // Takes the pooled semaphore's single count, so the handle's Complete blocks until
            // whoever handles the command releases it.
            readSemaphore.WaitOne();
            
            readHandle = new DrasarioReadHandle(readCommandID, readSemaphore, readCmds, readCmdCount);

            var c                   = new AsyncCommandEntry();
            c._commandType          = AsyncCommandType.Read;
            c._commandID            = readCommandID;
            c._fileEntryID          = fileEntryID;
            c._readHandle           = readHandle;

            EnqueCommand(in c);

            return readHandle;
        }

        /// <summary>
        /// Read-modify-write because TryGetValue returns a copy; an unknown ID is ignored. Callers
        /// hold the mutex.
        /// </summary>
        private static void IncPendingCommandCountOnFile(int fileEntryID)
        {
            FileEntry fileEntry;
            if(_fileEntries.TryGetValue(fileEntryID, out fileEntry))
            {
                fileEntry._pendingCommandsCount++;
                _fileEntries[fileEntryID] = fileEntry;
            }
        }

        /// <summary>
        /// Same write-back pattern as the increment; an unknown ID is ignored.
        /// </summary>
        private static void DecPendingCommandCountOnFile(int fileEntryID)
        {
            FileEntry fileEntry;
            if(_fileEntries.TryGetValue(fileEntryID, out fileEntry))
            {
                fileEntry._pendingCommandsCount--;
                _fileEntries[fileEntryID] = fileEntry;
            }
        }

        /// <summary>
        /// Picks the thread by ID modulo five, so entry 11 goes to thread 1. The pending count
        /// grows so DrasarioFileHandle.Complete waits for this command. The wake semaphore has a
        /// maximum count of 1, so it is released only while _semaphoreAccess shows a release is
        /// owed, and the flag is cleared at once; a second Release would throw
        /// SemaphoreFullException.
        /// </summary>
        private static void EnqueCommand(in AsyncCommandEntry asyncCommand)
        {
            int threadIndex = asyncCommand._fileEntryID % LOADING_THREAD_COUNT;
            
            _loadingThreads[threadIndex]._asyncCommands.Enqueue(asyncCommand);
            IncPendingCommandCountOnFile(asyncCommand._fileEntryID);

            if(_loadingThreads[threadIndex]._semaphoreAccess > 0)
            {
                _loadingThreads[threadIndex]._semaphoreAccess = 0;
                _loadingThreads[threadIndex]._semaphore.Release();
            }
        }

        /// <summary>
        /// For a read, writes the given status if the entry still exists and releases the handle's
        /// semaphore so Complete and Dispose stop waiting; for every command type the file's
        /// pending count drops by one.
        /// </summary>
        private static void HandleASyncCommandError(ref AsyncCommandEntry asyncCommand, ReadStatus statusToSwichTo)
        {
            if(asyncCommand._commandType == AsyncCommandType.Read)
            {
                ReadStatus s;
                if(_readCommandStatus.TryGetValue(asyncCommand._commandID, out s))
                {
                    s = statusToSwichTo;
                    _readCommandStatus[asyncCommand._commandID] = s;
                }
                    
                ((Semaphore)asyncCommand._readHandle._semaphore.Target).Release();
            }

            DecPendingCommandCountOnFile(asyncCommand._fileEntryID);
        }

        /// <summary>
        /// Semaphores are created once with count 1 and reused; the free list is used as a stack of
        /// indices and has no lock of its own, so callers hold the manager's mutex.
        /// </summary>
        private class DrasarioAsyncCommandSemaphorePool
        {
            private static Semaphore[] _entries;
            private static UnsafeList<int> _freeList;

            public static void Init(int poolCapacity)
            {
                _entries = new Semaphore[poolCapacity];
                
                for(int i = 0 ; i < poolCapacity ; i++)
                {
                    _entries[i] = new Semaphore(1,1);
                }

                _freeList = new UnsafeList<int>(poolCapacity, Allocator.Persistent);
                
                for(int i = 0 ; i < poolCapacity ; i++)
                {
                    _freeList.Add(i);
                }
            }
            
            public static Semaphore TryAcquire()
            {
                if(_freeList.Length > 0)
                {
                    // Taking the last index makes removal O(1).
                    int firstFreeIndex = _freeList[_freeList.Length - 1];
                    _freeList.RemoveAt(_freeList.Length - 1);
                    
                    return _entries[firstFreeIndex];
                }
                
                return null;
            }

            /// <summary>
            /// Finds the slot by reference with a linear scan; a semaphore not from this pool is
            /// ignored.
            /// </summary>
            public static void Release(in Semaphore semaphore)
            {
                for(int i = 0 ; i < _entries.Length ; i++)
                {
                    if(_entries[i] == semaphore)
                    {
                        _freeList.Add(i);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Only an ID; all state lives in _fileEntries, so copies of a handle are interchangeable.
        /// </summary>
        public struct DrasarioFileHandle : IEquatable<DrasarioFileHandle>
        {
            public int _fileEntryID;
            
            public DrasarioFileHandle(int fileEntryID)
            {
                _fileEntryID = fileEntryID;
            }

            /// <summary>
            /// An unknown ID reports Pending, the same as a file still waiting to open.
            /// </summary>
            public FileStatus Status
            {
                get
                {
                    _dataAccessMutex.WaitOne();
                    FileEntry fileEntry;
                    if(_fileEntries.TryGetValue(_fileEntryID, out fileEntry))
                    {
                        _dataAccessMutex.Release();
                        return fileEntry._status;
                    }
                    _dataAccessMutex.Release();
                    
                    return FileStatus.Pending;
                }
            }

            /// <summary>
            /// Only queues a Close command; the entry stays in the maps here.
            /// </summary>
            public void Close()
            {
                _dataAccessMutex.WaitOne();
                var c = new AsyncCommandEntry();
                c._commandType        = AsyncCommandType.Close;
                c._commandID          = Interlocked.Increment(ref _commandEntryIDGenerator) - 1;
                c._fileEntryID        = _fileEntryID;

                EnqueCommand(in c);
                _dataAccessMutex.Release();
            }

            /// <summary>
            /// Polls every 16 ms until the file's pending count is zero or its entry is gone. The
            /// mutex is released before sleeping so other threads can queue and finish work
            /// meanwhile.
            /// </summary>
            public void Complete()
            {
                while(true)
                {
                    _dataAccessMutex.WaitOne();
                    FileEntry fileEntry;
                    bool fileEntryExist = _fileEntries.TryGetValue(_fileEntryID, out fileEntry);
                    _dataAccessMutex.Release();
                    
                    if(!fileEntryExist)
                    {
                        break;
                    }
                    
                    if(fileEntry._pendingCommandsCount == 0)
                    {
                        return;
                    }

                    Thread.Sleep(LOOP_SLEEP_TIME);
                }
            }

            public bool Equals(DrasarioFileHandle other)
            {
                return _fileEntryID == other._fileEntryID;
            }
            
            /// <summary>
            /// True only while the entry is in _fileEntries.
            /// </summary>
            public bool IsValid()
            {
                _dataAccessMutex.WaitOne();
                var res = _fileEntries.ContainsKey(_fileEntryID);
                _dataAccessMutex.Release();

                return res;
            }
        }

        /// <summary>
        /// Copies share the same ID and GCHandle, but Dispose resets only the copy it runs on, so
        /// exactly one copy should be disposed.
        /// </summary>
        public struct DrasarioReadHandle : IDisposable
        {
            private int             _readCommandID;
            /// <summary>
            /// A GCHandle keeps the semaphore alive while letting this struct stay unmanaged inside
            /// the native command queue.
            /// </summary>
            public  GCHandle        _semaphore;
            /// <summary>
            /// Not owned: the memory belongs to the caller and is never freed here.
            /// </summary>
            public unsafe   ReadCommand*    _readCommands;
            public          uint            _readCommandCount;

            /// <summary>
            /// Must run under the mutex because it adds an InProgress entry to the shared status
            /// map.
            /// </summary>
            public unsafe DrasarioReadHandle(int             readCommandID, 
                                         Semaphore       semaphore, 
                                         ReadCommand*    readCmds,
                                         uint            readCmdCount)
            {
                _readCommandID      = readCommandID;
                _readCommandStatus.Add(readCommandID, ReadStatus.InProgress);
                
                _semaphore          = GCHandle.Alloc(semaphore, GCHandleType.Normal);
                _readCommands       = readCmds;
                _readCommandCount   = readCmdCount;
            }

            /// <summary>
            /// A disposed handle (ID -1) or a missing entry both report Complete.
            /// </summary>
            public ReadStatus Status
            {
                get 
                {
                    if(_readCommandID != -1)
                    {
                        _dataAccessMutex.WaitOne();
                        
                        ReadStatus s;
                        if(_readCommandStatus.TryGetValue(_readCommandID, out s))
                        {
                            _dataAccessMutex.Release();
                            return s;
                        }
                        
                        _dataAccessMutex.Release();
                    }
                    return ReadStatus.Complete;
                }
            }

            /// <summary>
            /// Only rewrites the stored status; nothing here releases the semaphore, so Complete
            /// still waits for it to be released.
            /// </summary>
            public void Cancel()
            {
                if(_readCommandID != -1)
                {
                    _dataAccessMutex.WaitOne();
                    ReadStatus s;
                    if(_readCommandStatus.TryGetValue(_readCommandID, out s))
                    {
                        s = ReadStatus.Canceled;
                        _readCommandStatus[_readCommandID] = s;
                    }

                    _dataAccessMutex.Release();
                }
            }

            public bool IsComplete()
            {
                return Status == ReadStatus.Complete;
            }

            /// <summary>
            /// WaitOne blocks until the command's semaphore is released, and the immediate Release
            /// restores count 1 so later Complete or Dispose calls pass too. A handle with no
            /// semaphore returns at once.
            /// </summary>
            public void Complete()
            {
                if(_semaphore.IsAllocated == true)
                {
                    var semaphore = (Semaphore)_semaphore.Target;

                    semaphore.WaitOne();
                    semaphore.Release();
                }
            }
            
            /// <summary>
            /// Waits first so the semaphore is never back in the pool while its command is in
            /// flight, then returns it, frees the GCHandle, drops the status entry and sets the ID
            /// to -1. A second Dispose of the same copy only runs Complete, which returns at once.
            /// </summary>
            public unsafe void Dispose()
            {
                Complete();
                
                if(_readCommandID != -1)
                {
                    _dataAccessMutex.WaitOne();

                    if(_semaphore.IsAllocated == true)
                    {
                        var semaphore = (Semaphore)_semaphore.Target;
                        DrasarioAsyncCommandSemaphorePool.Release(semaphore);

                        _semaphore.Free();
                        _semaphore = new GCHandle();
                    }

                    _readCommandStatus.Remove(_readCommandID);
                    
                    _readCommandID      = -1;
                    _readCommands       = null;
                    _readCommandCount   = 0;
                    _dataAccessMutex.Release();
                }
            }

            /// <summary>
            /// False only for a default handle with no semaphore and ID 0; a disposed handle has ID
            /// -1 and still reports true.
            /// </summary>
            public bool IsValid()
            {
                return !(_semaphore.IsAllocated == false && _readCommandID == default(int));
            }
        }

        /// <summary>
        /// Per-thread state: the thread, its wake semaphore with a flag saying whether a release is
        /// owed, and its command queue.
        /// </summary>
        private class ThreadData
        {
            public Thread _thread;
            // semaphore sets the loop to execute ASAP or to sleep
            public Semaphore _semaphore;
            public int _semaphoreAccess;

            public NativeRingQueue<AsyncCommandEntry> _asyncCommands;

            public ThreadData()
            {
                _thread         = null;
                _semaphore      = new Semaphore(1,1);
                // The constructor takes the semaphore so its count starts at 0, and
                // _semaphoreAccess = 1 marks that one release is owed to the thread.
                _semaphore.WaitOne();
                _semaphoreAccess = 1;
                _asyncCommands  = new NativeRingQueue<AsyncCommandEntry>(MAX_ASYNC_COMMANDS, Allocator.Persistent,  NativeArrayOptions.ClearMemory);
            }
        }

        /// <summary>
        /// Filename stored in a fixed 300-char buffer so the key is unmanaged and fits a native
        /// hash map.
        /// </summary>
        private unsafe struct FilenameEntry : IEquatable<FilenameEntry>
        {
            private const int MAX_STRING_SIZE = 300;
            public int      _stringSize;
            public fixed char _name[MAX_STRING_SIZE];

            public FilenameEntry(string name)
            {
                fixed (void* p = _name)
                {
                    fixed (void* t = name)
                    {
                        // Longer names are cut to 300 chars, so a 350-char path keeps its first
                        // 300, and two paths sharing those map to the same entry.
                        _stringSize = Math.Min(MAX_STRING_SIZE, name.Length);

                        // Byte count is chars times sizeof(char), e.g. 300 chars copy 600 bytes.
                        UnsafeUtility.MemCpy(p, t, _stringSize * sizeof(char));
                    }
                }
            }

            /// <summary>
            /// Zeroes the whole buffer, not just the used length.
            /// </summary>
            public void Release()
            {
                fixed (void* p = _name)
                {
                    UnsafeUtility.MemClear(p, MAX_STRING_SIZE * sizeof(char));
                }

                _stringSize = 0;
            }
            
            public bool Equals(FilenameEntry other)
            {
                fixed(void* p = _name)
                {
                    // Entries compare equal only when both length and characters match.
                    return _stringSize == other._stringSize && UnsafeUtility.MemCmp(p, other._name, _stringSize * sizeof(char)) == 0;
                }
            }
        }

        /// <summary>
        /// Lives in a native map, so the stream and filename are held as GCHandles rather than
        /// references.
        /// </summary>
        private struct FileEntry
        {
            /// <summary>
            /// Rises on every queued command and falls as each is handled or fails; zero lets
            /// DrasarioFileHandle.Complete return.
            /// </summary>
            public int                  _pendingCommandsCount;
            
            // FileStream
            public GCHandle             _fileStream;

            public FileStatus           _status;

            public GCHandle             _filename;

            public FileEntry(string filename)
            {
                _pendingCommandsCount   = 0;
                _fileStream             = new GCHandle();
                _status                 = FileStatus.Pending;

                _filename = GCHandle.Alloc(filename, GCHandleType.Normal);
            }

            /// <summary>
            /// Must run under the mutex. Frees both GCHandles, scans the name map for the key
            /// holding this ID and removes it, then removes the entry itself. The scan stops after
            /// the first match since each ID is registered under one name.
            /// </summary>
            public void Release(int fileEntryID)
            {
                if(_fileStream.IsAllocated == true)
                {
                    _fileStream.Free();
                    _fileStream = new GCHandle();
                }

                if(_filename.IsAllocated == true)
                {
                    _filename.Free();
                    _filename = new GCHandle();
                }

                foreach(var fileNameToFileEntryID in _fileNameToFileEntryID)
                {
                    if(fileNameToFileEntryID.Value == fileEntryID)
                    {
                        _fileNameToFileEntryID.Remove(fileNameToFileEntryID.Key);
                        break;
                    }
                }
                
                _fileEntries.Remove(fileEntryID);
            }
        }


    }
}
