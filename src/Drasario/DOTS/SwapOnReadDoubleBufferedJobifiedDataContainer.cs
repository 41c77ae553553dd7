using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

namespace Drasario.DOTS
{
    /// <summary>
    /// A container for write data buffers in main thread and read them in job<br/>
    /// Use this container to avoid waiting for a IJob dependency (i.e the length of the buffer define the number of frames we wait before requesting data from a job)<br/>
    /// Contrary to <see cref="DoubleBufferedJobifiedDataContainer{t_dataType}"/>, the cached data stored is an unsafe list reference of unmanaged data, and buffers are swapped only after a read
    /// </summary>
    public struct SwapOnReadDoubleBufferedJobifiedDataContainer<t_dataType> where t_dataType : unmanaged
    {
        #region Methods
        /// <summary>
        /// Both buffers must be assigned by the caller; Init resets only indices, handles and the
        /// swap flag.
        /// </summary>
        public void Init()
        {
            _jobHandle0 = default;
            _jobHandle1 = default;

            _writeToBufferIndex = default;
            _bufferWritingCount = default;

            _swapBuffersBeforeNextWrite = false;
        }

        public void Dispose()
        {
            // Both jobs are completed before the lists are released, because either job may still
            // write to them.
            _jobHandle0.Complete();
            _jobHandle1.Complete();

            CachedDataBuffer0.Dispose();
            CachedDataBuffer1.Dispose();
        }

        /// <summary>
        /// Try to read a cached data if at least one frame has been buffered and that the buffer is complete<br/>
        /// /!\ Will complete the dependency if the data are being buffered e.g will wait until the data has been buffered.
        /// </summary>
        /// <returns>True if a valide data (at least one frame has been buffered)</returns>
        public bool TryReadCachedData(out UnsafeListReference<t_dataType> cachedData)
        {
            bool returnedValue;

            // Until the first write, reads return false but still request a swap.
            if (_bufferWritingCount >= 1)
            {
                const int NB_BUFFERS = 2;
                const int NB_FRAMES = 1;
                // With two buffers and a one-frame lag this reads the slot not being written, e.g.
                // write index 0 reads 1.
                int bufferIndexToRead = (_writeToBufferIndex + (NB_BUFFERS - NB_FRAMES)) % NB_BUFFERS;

                JobHandle dataBufferingJobHandle = bufferIndexToRead == 1 ? _jobHandle1 : _jobHandle0;

                dataBufferingJobHandle.Complete();

                cachedData = bufferIndexToRead == 1 ? CachedDataBuffer1 : CachedDataBuffer0;

                returnedValue = true;
            }
            else
            {
                cachedData = default;

                returnedValue = false;
            }

            // Set _swapBuffersBeforeNextWrite to true ('Swap on Read' part)
            _swapBuffersBeforeNextWrite = true;

            return returnedValue;
        }

        /// <summary>
        /// Prepare a next index to write a buffered data<br/>
        /// Will complete the dependency if we try to write buffer data to fast e.g will wait until a data has been read
        /// </summary>
        /// <param name="data">The managed struct that contain the data to buffer</param>
        public void PrepareDataBufferingScheduling(out UnsafeListReference<t_dataType> data)
        {
            // Swap write buffer index if necessary ('Swap on Read' part)
            if (_swapBuffersBeforeNextWrite)
            {
                // Without a read since the last write, writing continues into the same slot and
                // the pending read slot stays untouched.
                _writeToBufferIndex = ++_writeToBufferIndex % 2;

                _swapBuffersBeforeNextWrite = false;
            }

            // Increase written buffer count
            _bufferWritingCount += 1;
            
            // Get data buffering job handle related to _writeToBufferIndex and check if it runs (i.e not done yet)
            JobHandle dataBufferingJobHandle = _writeToBufferIndex == 1 ? _jobHandle1 : _jobHandle0;
            if (!dataBufferingJobHandle.IsCompleted)
            {
                // Waits for the job still using the write slot before the list is handed out
                // again.
                dataBufferingJobHandle.Complete();
            }

            // Retrieve data buffer
            data = _writeToBufferIndex == 1 ? CachedDataBuffer1 : CachedDataBuffer0;

            // Reset associated data buffering job handle
            if (_writeToBufferIndex == 1)
            {
                // Cleared so readers do not wait on a completed handle before a new dependency is
                // stored.
                _jobHandle1 = default;
            }
            else
            {
                _jobHandle0 = default;
            }
        }

        /// <summary>
        /// End write scheduling for buffered data
        /// </summary>
        public void EndDataBufferingScheduling(UnsafeListReference<t_dataType> data, JobHandle dependency)
        {
            if (_writeToBufferIndex == 1)
            {
                // Writes back because the list reference may have been reallocated while it was
                // filled.
                CachedDataBuffer1 = data;

                _jobHandle1 = dependency;
            }
            else
            {
                CachedDataBuffer0 = data;

                _jobHandle0 = dependency;
            }
        }
        #endregion // Methods

        #region Fields
        public UnsafeListReference<t_dataType> CachedDataBuffer0;
        public UnsafeListReference<t_dataType> CachedDataBuffer1;

        private JobHandle _jobHandle0;
        private JobHandle _jobHandle1;

        private int _writeToBufferIndex;
        private int _bufferWritingCount;
        private bool _swapBuffersBeforeNextWrite;
        #endregion // Fields
    }
}
