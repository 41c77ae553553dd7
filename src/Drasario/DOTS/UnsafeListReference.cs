/*
 * Wraps a pointer to a heap-allocated UnsafeList<T>, so the struct can be copied by value while
 * every copy works on the same storage. Members forward to the list behind the pointer. Dispose
 * frees it at once, and Dispose(JobHandle) schedules a Burst job that frees it after the given
 * dependencies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;

namespace Drasario.DOTS
{

    [GenerateTestsForBurstCompatibility(GenericTypeArguments = new[] { typeof(int) })]
    public unsafe struct UnsafeListReference<T> : INativeDisposable, INativeList<T>, IEnumerable<T>
    where T : unmanaged
    {
        [NativeDisableUnsafePtrRestriction]
        UnsafeList<T>* m_ListData;

        public T this[int index]
        {
            get => (*m_ListData)[index];
            set => (*m_ListData)[index] = value;
        }

        public ref T ElementAt(int index) => ref m_ListData->ElementAt(index);
        public int Length
        {
            get => m_ListData->Length;
            // Resizing clears new memory, so growing the Length from 2 to 5 leaves elements 2 to 4
            // zeroed.
            set => m_ListData->Resize(value, NativeArrayOptions.ClearMemory);
        }

        public int Capacity { get => m_ListData->Capacity; set => m_ListData->Capacity = value; }
        // IsCreated is checked first, so Length is never read through a null pointer.
        public bool IsEmpty => !IsCreated || Length == 0;
        public bool IsCreated => m_ListData != null;

        public UnsafeListReference(int initialCapacity, Allocator allocator, NativeArrayOptions options)
        {
            this = default;
            // Create allocates the list with the given allocator; the struct stores only the
            // pointer to it.
            m_ListData = UnsafeList<T>.Create(initialCapacity, allocator, options);
        }

        // Only this copy's pointer is nulled; other copies still hold the freed address and must
        // not be used.
        public void Dispose()
        {
            UnsafeList<T>.Destroy(m_ListData);
            m_ListData = null;
        }

        public JobHandle Dispose(JobHandle inputDeps)
        {
            // The job data carries the pointer as an untyped list, with no element type. This
            // copy's field is nulled right after scheduling, so the list must not be reached
            // through other copies while the job may run.
            var jobHandle = new UnsafeListListReferenceDisposeJob { Data = new UnsafeListListReferencetDispose { m_ListData = (UntypedUnsafeList*)m_ListData } }.Schedule(inputDeps);

            m_ListData = null;
            return jobHandle;
        }


        /// <summary>
        /// Sets the length to 0.
        /// </summary>
        public void Clear() => m_ListData->Clear();

        /// <summary>
        /// Add an element to the end of the list.
        /// </summary>
        /// <param name="value">The value to be added at the end of the list.</param>
        /// <remarks>Length is increased by one. If Length exceeds Capacity, the capacity is increased by the growth factor.</remarks>
        public void Add(in T value) => m_ListData->Add(value);

        /// <summary>
        /// Whether an item is in the list.
        /// </summary>
        /// <param name="value">The item to search for.</param>
        /// <returns>True if the value is found in the list.</returns>
        public bool Contains<U>(in T value) where U : unmanaged, IEquatable<T> => NativeArrayExtensions.Contains<U, T>(m_ListData->Ptr, m_ListData->Length, value);

        #region IEnumerable Not Supported

        // A foreach over this type throws; iterate with the indexer and Length instead.
        IEnumerator IEnumerable.GetEnumerator()
        {
            throw new NotSupportedException();
        }

        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        {
            throw new NotSupportedException();
        }

        #endregion

        #region Jobs
        [NativeContainer]
        [GenerateTestsForBurstCompatibility]
        internal struct UnsafeListListReferencetDispose
        {
            [NativeDisableUnsafePtrRestriction]
            public UntypedUnsafeList* m_ListData;

            public void Dispose()
            {
                // The untyped pointer is read as UnsafeList<int> only to reach Destroy, which
                // relies on the layout match noted on UntypedUnsafeList.
                var internalListData = (UnsafeList<int>*)m_ListData;
                UnsafeList<int>.Destroy(internalListData);
            }
        }

        [BurstCompile]
        [GenerateTestsForBurstCompatibility]
        internal struct UnsafeListListReferenceDisposeJob : IJob
        {
            internal UnsafeListListReferencetDispose Data;

            public void Execute()
            {
                Data.Dispose();
            }
        }
        #endregion

        /// <summary>
        /// Is layout-compatible with UnsafeList.
        /// </summary>
        internal struct UntypedUnsafeList
        {
            /// <summary>
            /// Field order and sizes must stay matched to UnsafeList, because a pointer to one is
            /// read as the other.
            /// </summary>
            [NativeDisableUnsafePtrRestriction]
            public void* Ptr;
            public int m_length;
            public int m_capacity;
            public AllocatorManager.AllocatorHandle Allocator;
            internal int obsolete_length;
            internal int obsolete_capacity;
        }
    }
}
