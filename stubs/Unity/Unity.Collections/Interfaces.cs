// Stand-in for Unity.Collections (IIndexable<T>, INativeList<T>, INativeDisposable): not the package; the container
// interfaces the game's own containers implement and constrain on.
using System;
using Unity.Jobs;

namespace Unity.Collections
{
    public interface INativeDisposable : IDisposable
    {
        JobHandle Dispose(JobHandle inputDeps);
    }

    public interface IIndexable<T> where T : unmanaged
    {
        int Length { get; set; }
        ref T ElementAt(int index);
    }

    public interface INativeList<T> : IIndexable<T> where T : unmanaged
    {
        int Capacity { get; set; }
        bool IsEmpty { get; }
        T this[int index] { get; set; }
        void Clear();
    }
}
