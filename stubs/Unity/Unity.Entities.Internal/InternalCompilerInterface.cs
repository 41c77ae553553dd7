// Stand-in for Unity Entities (Unity.Entities.Internal): not the package; the helpers that the
// package's generated code calls, as the game's already-generated files use them.
using System;
using System.Runtime.CompilerServices;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;

namespace Unity.Entities.Internal
{
    public static unsafe class InternalCompilerInterface
    {
        public interface IAspectLookup<T> where T : IAspect
        {
            void Update(ref SystemState state);
            T this[Entity entity] { get; }
        }

        public static class JobChunkInterface
        {
            public static JobHandle Schedule<T>(T jobData, EntityQuery query, JobHandle dependsOn) where T : struct, IJobChunk
                => jobData.Schedule(query, dependsOn);
            public static JobHandle ScheduleParallel<T>(T jobData, EntityQuery query, JobHandle dependsOn) where T : struct, IJobChunk
                => jobData.ScheduleParallel(query, dependsOn);
            public static void RunWithoutJobsInternal<T>(ref T jobData, ref EntityQuery query) where T : struct, IJobChunk
                => JobChunkExtensions.RunChunks(ref jobData, query);
        }

        public static IntPtr AddressOf<T>(ref T value) where T : struct => (IntPtr)Unsafe.AsPointer(ref value);
        public static ref T UnsafeAsRef<T>(IntPtr value) where T : struct => ref Unsafe.AsRef<T>((void*)value);

        public static IntPtr UnsafeGetChunkNativeArrayIntPtr<T>(ArchetypeChunk chunk, ref ComponentTypeHandle<T> typeHandle) where T : unmanaged, IComponentData
            => (IntPtr)chunk.GetComponentDataPtrRW(ref typeHandle);
        public static IntPtr UnsafeGetChunkEntityArrayIntPtr(ArchetypeChunk chunk, EntityTypeHandle typeHandle)
            => (IntPtr)chunk.GetEntityDataPtrRO(typeHandle);
        public static ref T UnsafeGetRefToNativeArrayPtrElement<T>(IntPtr nativeArrayPtr, int elementIndex) where T : unmanaged
            => ref ((T*)nativeArrayPtr)[elementIndex];
        public static T UnsafeGetCopyOfNativeArrayPtrElement<T>(IntPtr nativeArrayPtr, int elementIndex) where T : unmanaged
            => ((T*)nativeArrayPtr)[elementIndex];

        /// <summary>Finds the next run of set bits in the mask at or after firstIndexToCheck.</summary>
        public static bool UnsafeTryGetNextEnabledBitRange(v128 mask, int firstIndexToCheck, out int nextRangeBegin, out int nextRangeEnd)
        {
            bool Bit(int i) => i < 64 ? ((mask.ULong0 >> i) & 1) != 0 : i < 128 && ((mask.ULong1 >> (i - 64)) & 1) != 0;
            int b = firstIndexToCheck;
            while (b < 128 && !Bit(b)) b++;
            if (b >= 128) { nextRangeBegin = nextRangeEnd = 128; return false; }
            int e = b;
            while (e < 128 && Bit(e)) e++;
            nextRangeBegin = b;
            nextRangeEnd = e;
            return true;
        }

        public static void MergeWith(ref UnsafeList<ComponentType> all, ref UnsafeList<ComponentType> other)
        {
            for (int i = 0; i < other.Length; i++)
            {
                var t = other[i];
                bool found = false;
                for (int j = 0; j < all.Length; j++)
                {
                    if (all[j].TypeIndex == t.TypeIndex)
                    {
                        found = true;
                        if (t.AccessModeType == ComponentType.AccessMode.ReadWrite)
                        {
                            var x = all[j];
                            x.AccessModeType = ComponentType.AccessMode.ReadWrite;
                            all[j] = x;
                        }
                        break;
                    }
                }
                if (!found) all.Add(t);
            }
        }

        public static RefRO<T> GetComponentRefROOptional<T>(ref ComponentLookup<T> lookup, Entity entity) where T : unmanaged, IComponentData => lookup.GetRefROOptional(entity);
    }

    /// <summary>Walks the entities of a query chunk by chunk (hot loop inside a chunk, cold loop to the next).</summary>
    public unsafe struct InternalEntityQueryEnumerator : IDisposable
    {
        readonly QueryData _q;
        readonly System.Collections.Generic.List<Chunk> _chunks;
        int _chunkIndex;
        int _index;
        Chunk _current;

        public InternalEntityQueryEnumerator(EntityQuery query)
        {
            _q = query._d;
            _chunks = _q?.Chunks() ?? new System.Collections.Generic.List<Chunk>();
            _chunkIndex = -1;
            _index = -1;
            _current = null;
        }

        public int IndexInChunk => _index;

        public bool MoveNextHotLoop()
        {
            if (_current == null) return false;
            while (++_index < _current.Count)
                if (_q.EntityMatches(_current, _index)) return true;
            return false;
        }

        public bool MoveNextColdLoop(out ArchetypeChunk chunk)
        {
            while (++_chunkIndex < _chunks.Count)
            {
                _current = _chunks[_chunkIndex];
                _index = -1;
                if (MoveNextHotLoop())
                {
                    chunk = new ArchetypeChunk(_current);
                    return true;
                }
            }
            _current = null;
            chunk = default;
            return false;
        }

        public void Dispose() { }
    }
}
