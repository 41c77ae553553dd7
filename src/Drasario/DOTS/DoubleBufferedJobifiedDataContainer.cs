using System;
using Unity.Jobs;
using UnityEngine;

namespace Drasario.DOTS
{
    /// <summary>
    /// Two-slot form of BufferedJobifiedDataContainer kept in fields, so it can live in unmanaged
    /// or struct state without arrays.
    /// </summary>
    public struct DoubleBufferedJobifiedDataContainer<t_dataType> where t_dataType : IDisposable
    {
        #region Methods
        public void Init()
        {
            // Does not allocate buffers; CachedDataBuffer0 and CachedDataBuffer1 must be assigned
            // by the caller.
            _jobHandle0 = default;
            _jobHandle1 = default;

            _writtenBufferIndex = default;
            _bufferWritingCount = default;
        }

        public void Dispose()
        {
            // Both jobs are completed before disposal because either one may still use its buffer.
            _jobHandle0.Complete();
            _jobHandle1.Complete();

            CachedDataBuffer0.Dispose();
            CachedDataBuffer1.Dispose();
        }

        /// <summary>
        /// Try to read a cached data if at least one frame has been buffered and that the buffer is complete<br/>
        /// /!\ Will complete the dependency if the data are being buffered e.g will wait until the data has been buffered.
        /// </summary>
        /// <param name="frameOffset">The number of frame that have to be skipped to get a valide data</param>
        /// <returns>True if a valide data (at least one frame has been buffered)</returns>
        public bool TryReadCachedData(out t_dataType cachedData, uint frameOffset = 0)
        {
            if (_bufferWritingCount > (long)frameOffset)
            {
                const int NB_BUFFERS = 2;
                // Offset 0 reads the slot just written and any higher offset reads the other slot,
                // e.g. written index 1 with offset 5 gives (1-1+2)%2 = 0.
                int bufferIndexToRead = (_writtenBufferIndex - Mathf.Min((int)frameOffset, NB_BUFFERS - 1) + NB_BUFFERS) % NB_BUFFERS;

                JobHandle dataBufferingJobHandle = bufferIndexToRead == 1 ? _jobHandle1 : _jobHandle0;

                dataBufferingJobHandle.Complete();

                cachedData = bufferIndexToRead == 1 ? CachedDataBuffer1 : CachedDataBuffer0;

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
        /// <returns>True when a buffer is handed out to write; as the job still using the slot is waited for, one always is</returns>
        public bool PrepareDataBufferingScheduling(out t_dataType data)
        {
            // Toggles 0 and 1; advanced before completing so the older slot is the one reused.
            _writtenBufferIndex = ++_writtenBufferIndex % 2; // Always do it before complete job!
            _bufferWritingCount += 1;

            JobHandle dataBufferingJobHandle = _writtenBufferIndex == 1 ? _jobHandle1 : _jobHandle0;
            if (!dataBufferingJobHandle.IsCompleted)
            {
                // Waits for the job still using this slot before the caller writes into it again.
                dataBufferingJobHandle.Complete();
            }

            data = _writtenBufferIndex == 1 ? CachedDataBuffer1 : CachedDataBuffer0;

            // The handle is cleared so reads do not wait on a job that is already finished.
            if (_writtenBufferIndex == 1)
            {
                _jobHandle1 = default;
            }
            else
            {
                _jobHandle0 = default;
            }

            return true;
        }

        /// <summary>
        /// End write scheduling for buffered data
        /// </summary>
        public void EndDataBufferingScheduling(t_dataType data, JobHandle dependency)
        {
            if (_writtenBufferIndex == 1)
            {
                // Writes back because the caller may have reallocated or replaced the buffer
                // struct.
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
        public t_dataType CachedDataBuffer0;
        public t_dataType CachedDataBuffer1;

        private JobHandle _jobHandle0;
        private JobHandle _jobHandle1;

        private int _writtenBufferIndex;
        private int _bufferWritingCount;
        #endregion // Fields
    }
}
