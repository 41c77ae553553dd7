/*
 * Tracks an asynchronous file open through DrasarioAsyncReadManager by pairing the handle it
 * returns with a local status. Scheduling an open marks the status Processing. The checks query
 * the handle only while Processing. Scheduling a close marks the status Closed, so later checks
 * answer from the local status alone.
 */
using UnityEngine;
using Unity.Collections.LowLevel.Unsafe;
using Unity.IO.LowLevel.Unsafe;

namespace Drasario.Streaming
{
    public struct AsyncFileHandle
    {
        /// <summary>
        /// Closed is zero, so a default AsyncFileHandle counts as closed before any open is
        /// scheduled.
        /// </summary>
        public enum Status : int
        {
            Closed,
            Processing
        }
        public DrasarioAsyncReadManager.DrasarioFileHandle handle;
        public Status status;

        public static AsyncFileHandle ScheduleOpenFile(string path, DrasarioAsyncReadManager.ThreadIndex threadIndex)
        {
            return new AsyncFileHandle
            {
                handle = DrasarioAsyncReadManager.OpenFileAsync(path, threadIndex),
                status = Status.Processing,
            };
        }

        /// <summary>
        /// Same as the overload above, but updates an existing value, such as an array element,
        /// through ref.
        /// </summary>
        public static void ScheduleOpenFile(ref AsyncFileHandle fileHandle, string path, DrasarioAsyncReadManager.ThreadIndex threadIndex)
        {
            fileHandle.handle = DrasarioAsyncReadManager.OpenFileAsync(path, threadIndex);
            fileHandle.status = Status.Processing;
        }

        public static bool IsClosed(in AsyncFileHandle fileHandle)
        {
            if (fileHandle.status == Status.Closed)
            {
                return true;
            }
            else if (fileHandle.status == Status.Processing)
            {
                return fileHandle.handle.Status == FileStatus.Closed;
            }
            return false;
        }

        public static bool HasFailed(in AsyncFileHandle fileHandle)
        {
            // A Closed status reports no failure, even if the open had failed before the close.
            if (fileHandle.status == Status.Processing)
            {
                return fileHandle.handle.Status == FileStatus.OpenFailed;
            }
            return false;
        }

        // Instance forms of the checks above, as some callers write them.
        public bool IsClosed() => IsClosed(in this);
        public bool HasFailed() => HasFailed(in this);
        public void ScheduleCloseFile() => ScheduleCloseFile(ref this);

        public static void ScheduleCloseFile(ref AsyncFileHandle file)
        {
            // The status is set before Close, so IsClosed returns true at once without asking the
            // handle.
            file.status = Status.Closed;
            file.handle.Close();
        }
    }
}
