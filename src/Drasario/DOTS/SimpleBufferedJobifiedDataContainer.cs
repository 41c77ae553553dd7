/*
 * Holds a single buffer and the handle of the job writing it. Prepare waits for the previous job
 * and hands out the buffer, the caller schedules its job, and End stores the buffer and handle.
 * Reads and Dispose complete that handle first, so the main thread waits whenever the job is still
 * running.
 */
using System;
using Unity.Jobs;

namespace Drasario.DOTS
{
    public struct SimpleBufferedJobifiedDataContainer<t_dataType> where t_dataType : IDisposable
    {
        #region Methods
        public void Init(t_dataType cachedDataBuffer)
        {
            _jobHandle = default;
            _cachedDataBuffer = cachedDataBuffer;
        }

        public void Dispose()
        {
            _jobHandle.Complete();
            _cachedDataBuffer.Dispose();
        }

        public void ReadCachedData(out t_dataType cachedData)
        {
            _jobHandle.Complete();

            cachedData = _cachedDataBuffer;
        }

        public void PrepareDataBufferingScheduling(out t_dataType data)
        {
            if (!_jobHandle.IsCompleted)
            {
                _jobHandle.Complete();
            }

            data = _cachedDataBuffer;
        }

        public void EndDataBufferingScheduling(t_dataType data, JobHandle dependency)
        {
            _cachedDataBuffer = data;
            _jobHandle = dependency;
        }
        #endregion // Methods

        #region Fields
        private JobHandle _jobHandle;
        private t_dataType _cachedDataBuffer;
        #endregion // Fields
    }
}
