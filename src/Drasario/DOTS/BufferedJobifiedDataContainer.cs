using System;
using Unity.Jobs;
using UnityEngine;

namespace Drasario.DOTS
{
    /// <summary>
    /// A container for write data buffers in main thread and read them in job<br/>
    /// Use this container to avoid waiting for a IJob dependency (i.e the length of the buffer define the number of frames we wait before requesting data from a job)<br/>
    /// The <see cref="t_dataType"/> data stored MUST be a pointer, otherwise the job can't read the result
    /// </summary>
    /// <typeparam name="t_dataType"></typeparam>
    public class BufferedJobifiedDataContainer<t_dataType> where t_dataType : IDisposable
    {
        #region Methods
        /// <param name="buffersCount">Number of frames between reading output and writing input<br/>Must be greater or equal than 2 to allow ::Read then ::Write operation </param>
        public BufferedJobifiedDataContainer(int buffersCount = 2)
        {
            // A count below 2 makes the read and write slots coincide; 0 makes every modulo throw.
            _buffersCount = buffersCount;
            _cachedDataBuffers = new t_dataType[_buffersCount];
            _dataBufferingJobHandles = new JobHandle[_buffersCount];
        }

        public void Dispose()
        {
            if (_dataBufferingJobHandles != null)
            {
                // All pending jobs are completed before any buffer is disposed, because jobs may
                // still use them.
                for (int i = 0; i < _buffersCount; i++)
                {
                    _dataBufferingJobHandles[i].Complete();
                }

                _dataBufferingJobHandles = null;
            }

            if (_cachedDataBuffers != null)
            {
                for (int i = 0; i < _buffersCount; i++)
                {
                    _cachedDataBuffers[i].Dispose();
                }

                _cachedDataBuffers = null;
            }
        }

        /// <summary>
        /// Try to read a cached data if at least one frame has been buffered and that the buffer is complete<br/>
        /// /!\ Will complete the dependency if the data are being buffered e.g will wait until the data has been buffered.
        /// </summary>
        /// <param name="frameOffset">The number of frame that have to be skipped to get a valide data</param>
        /// <returns>True if a valide data (at least one frame has been buffered)</returns>
        public bool TryReadCachedData(out t_dataType cachedData, uint frameOffset = 0)
        {
            // At least frameOffset+1 writes must have happened, so no slot that was never written
            // is returned.
            if (_bufferWritingCount > (long)frameOffset)
            {
                // Steps back frameOffset slots, clamped to count-1; e.g. count 3, written index 0,
                // offset 1 gives (0-1+3)%3 = 2.
                int bufferIndexToRead = (_writtenBufferIndex - Mathf.Min((int)frameOffset, _buffersCount - 1) + _buffersCount) % _buffersCount;

                JobHandle dataBufferingJobHandle = _dataBufferingJobHandles[bufferIndexToRead];

                // Blocks the main thread if that slot's job is still running.
                dataBufferingJobHandle.Complete();

                cachedData = _cachedDataBuffers[bufferIndexToRead];

                return true;
            }

            cachedData = default;
            return false;
        }

        /// <summary>
        /// Prepare a next index to write a buffered data<br/>
        /// Will complete the dependency if we try to write buffer data to fast e.g will wait until a data has been read
        /// </summary>
        /// <param name="data">The managed struct that contain the data to buffer</param>
        public void PrepareDataBufferingScheduling(out t_dataType data)
        {
            // Get next index
            _writtenBufferIndex = (_writtenBufferIndex + 1) % _buffersCount; // Always do it before complete job!

            // Plain int that is never reset; only its comparison with frameOffset matters.
            _bufferWritingCount += 1;

            JobHandle dataBufferingJobHandle = _dataBufferingJobHandles[_writtenBufferIndex];
            if (!dataBufferingJobHandle.IsCompleted)
            {
                // Completes the job that last used this slot before handing the buffer out, so the
                // job and the caller never touch it at the same time.
                dataBufferingJobHandle.Complete();
            }

            data = _cachedDataBuffers[_writtenBufferIndex];

            // Reset jobHandle
            _dataBufferingJobHandles[_writtenBufferIndex] = default;
        }

        /// <summary>
        /// End write scheduling for buffered data
        /// </summary>
        public void EndDataBufferingScheduling(t_dataType data, JobHandle dependency)
        {
            // Stores data back because a struct buffer may have been replaced or reallocated while
            // it was filled.
            _cachedDataBuffers[_writtenBufferIndex] = data;

            // Later reads of this slot complete this handle first.
            _dataBufferingJobHandles[_writtenBufferIndex] = dependency;
        }
        #endregion // Methods

        #region Fields
        /// <summary>
        /// Number of frames that can be buffered (eg. read data from frame N-1 and write data for frame N+<see cref="_buffersCount"/>-1)
        /// </summary>
        private int _buffersCount;
        public t_dataType[] CachedDataBuffers => _cachedDataBuffers;
        private t_dataType[] _cachedDataBuffers;
        private JobHandle[] _dataBufferingJobHandles;

        /// <summary>
        /// Index of the buffered data written
        /// </summary>
        private int _writtenBufferIndex;

        /// <summary>
        /// Count how many frame we have write into buffer
        /// </summary>
        private int _bufferWritingCount;
        #endregion // Fields
    }
}
