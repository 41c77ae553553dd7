// Stand-in for Unity Entities (ArchetypeChunk and the type handles): not the package; a chunk holds up
// to 128 entities of one archetype and hands out NativeArrays that point into its columns.
using System;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Unity.Entities
{
    public unsafe struct ArchetypeChunk : IEquatable<ArchetypeChunk>
    {
        internal int _id;
        internal ArchetypeChunk(Chunk c) { _id = c?.Id ?? 0; }
        internal Chunk _c => Chunk.ById(_id);

        public int Count => _c?.Count ?? 0;
        public int Capacity => Chunk.Capacity;
        public bool Invalid() => _c == null;
        public ulong SequenceNumber => (ulong)(_c?.SequenceNumber ?? 0);
        public EntityArchetype Archetype => new EntityArchetype(_c?.Archetype);

        Column Col(TypeIndex t) => _c.GetColumn(t);

        public NativeArray<T> GetNativeArray<T>(ref ComponentTypeHandle<T> typeHandle) where T : unmanaged, IComponentData
        {
            var col = Col(typeHandle.TypeIndex);
            if (col == null) return default;
            if (!typeHandle.IsReadOnly) col.Version = typeHandle.GlobalSystemVersion;
            return NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>(col.SlotPtr(0), _c.Count, Allocator.None);
        }
        public NativeArray<T> GetNativeArray<T>(ComponentTypeHandle<T> typeHandle) where T : unmanaged, IComponentData => GetNativeArray(ref typeHandle);

        public NativeArray<Entity> GetNativeArray(EntityTypeHandle typeHandle)
        {
            fixed (Entity* p = _c.Entities)
                return NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<Entity>(p, _c.Count, Allocator.None);
        }

        public T* GetComponentDataPtrRW<T>(ref ComponentTypeHandle<T> typeHandle) where T : unmanaged, IComponentData
        {
            var col = Col(typeHandle.TypeIndex);
            if (col == null) return null;
            col.Version = typeHandle.GlobalSystemVersion;
            return (T*)col.SlotPtr(0);
        }
        public Entity* GetEntityDataPtrRO(EntityTypeHandle typeHandle) => (Entity*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref _c.Entities[0]);

        public BufferAccessor<T> GetBufferAccessor<T>(ref BufferTypeHandle<T> bufferTypeHandle) where T : unmanaged, IBufferElementData
        {
            var col = Col(bufferTypeHandle.TypeIndex) as BufferColumn;
            return new BufferAccessor<T>(col, col == null ? 0 : _c.Count);
        }
        public BufferAccessor<T> GetBufferAccessor<T>(BufferTypeHandle<T> bufferTypeHandle) where T : unmanaged, IBufferElementData => GetBufferAccessor(ref bufferTypeHandle);

        public bool Has<T>(ref ComponentTypeHandle<T> typeHandle) where T : unmanaged, IComponentData => _c.Archetype.Has(typeHandle.TypeIndex);
        public bool Has<T>(ComponentTypeHandle<T> typeHandle) where T : unmanaged, IComponentData => _c.Archetype.Has(typeHandle.TypeIndex);
        public bool Has<T>(ref BufferTypeHandle<T> typeHandle) where T : unmanaged, IBufferElementData => _c.Archetype.Has(typeHandle.TypeIndex);
        public bool Has<T>(BufferTypeHandle<T> typeHandle) where T : unmanaged, IBufferElementData => _c.Archetype.Has(typeHandle.TypeIndex);
        public bool Has<T>(SharedComponentTypeHandle<T> typeHandle) where T : struct, ISharedComponentData => _c.Archetype.Has(TypeManager.GetTypeIndex<T>());
        public bool Has<T>() => _c.Archetype.Has(TypeManager.GetTypeIndex<T>());
        public bool HasBuffer<T>(ref BufferTypeHandle<T> typeHandle) where T : unmanaged, IBufferElementData => Has(ref typeHandle);

        public bool DidChange<T>(ref ComponentTypeHandle<T> typeHandle, uint version) where T : unmanaged, IComponentData
        {
            var col = Col(typeHandle.TypeIndex);
            return col != null && ChangeVersionUtility.DidChange(col.Version, version);
        }
        public bool DidChange<T>(ref BufferTypeHandle<T> typeHandle, uint version) where T : unmanaged, IBufferElementData
        {
            var col = Col(typeHandle.TypeIndex);
            return col != null && ChangeVersionUtility.DidChange(col.Version, version);
        }

        public bool IsComponentEnabled<T>(ref ComponentTypeHandle<T> typeHandle, int entityIndexInChunk) where T : unmanaged, IComponentData
            => Col(typeHandle.TypeIndex)?.Enabled[entityIndexInChunk] ?? false;
        public void SetComponentEnabled<T>(ref ComponentTypeHandle<T> typeHandle, int entityIndexInChunk, bool value) where T : unmanaged, IComponentData
        {
            var col = Col(typeHandle.TypeIndex);
            if (col != null) col.Enabled[entityIndexInChunk] = value;
        }
        public bool IsComponentEnabled<T>(ref BufferTypeHandle<T> typeHandle, int entityIndexInChunk) where T : unmanaged, IBufferElementData
            => Col(typeHandle.TypeIndex)?.Enabled[entityIndexInChunk] ?? false;
        public void SetComponentEnabled<T>(ref BufferTypeHandle<T> typeHandle, int entityIndexInChunk, bool value) where T : unmanaged, IBufferElementData
        {
            var col = Col(typeHandle.TypeIndex);
            if (col != null) col.Enabled[entityIndexInChunk] = value;
        }

        public int GetSharedComponentIndex<T>(SharedComponentTypeHandle<T> typeHandle) where T : struct, ISharedComponentData
            => _c.SharedIndexOf(TypeManager.GetTypeIndex<T>());
        public int GetSharedComponentIndex<T>(ref SharedComponentTypeHandle<T> typeHandle) where T : struct, ISharedComponentData
            => _c.SharedIndexOf(TypeManager.GetTypeIndex<T>());
        public T GetSharedComponent<T>(SharedComponentTypeHandle<T> typeHandle) where T : unmanaged, ISharedComponentData
            => (T)_c.Store.GetSharedValue(typeof(T), GetSharedComponentIndex(typeHandle));
        /// <summary>
        /// The entityManager argument is ignored in this stub, and the value comes from the chunk's
        /// own store; in the package, the value is read through that EntityManager.
        /// </summary>
        public T GetSharedComponent<T>(SharedComponentTypeHandle<T> typeHandle, EntityManager entityManager) where T : unmanaged, ISharedComponentData
            => GetSharedComponent(typeHandle);
        public T GetSharedComponentManaged<T>(SharedComponentTypeHandle<T> typeHandle, EntityManager entityManager) where T : struct, ISharedComponentData
            => (T)_c.Store.GetSharedValue(typeof(T), GetSharedComponentIndex(typeHandle));

        public bool Equals(ArchetypeChunk other) => _id == other._id;
        public override bool Equals(object obj) => obj is ArchetypeChunk c && c._id == _id;
        public override int GetHashCode() => _id;
        public static bool operator ==(ArchetypeChunk a, ArchetypeChunk b) => a._id == b._id;
        public static bool operator !=(ArchetypeChunk a, ArchetypeChunk b) => a._id != b._id;
    }

    public struct ComponentTypeHandle<T> where T : unmanaged, IComponentData
    {
        internal EntityStore _s;
        internal readonly TypeIndex TypeIndex;
        public readonly bool IsReadOnly;
        public uint GlobalSystemVersion;
        internal ComponentTypeHandle(EntityStore s, bool isReadOnly)
        {
            _s = s; IsReadOnly = isReadOnly; TypeIndex = TypeManager.GetTypeIndex<T>(); GlobalSystemVersion = s.GlobalSystemVersion;
        }
        public void Update(ref SystemState state) { GlobalSystemVersion = state.GlobalSystemVersion; }
        public void Update(SystemBase system) { GlobalSystemVersion = system.CheckedStateRef.GlobalSystemVersion; }
    }

    public struct BufferTypeHandle<T> where T : unmanaged, IBufferElementData
    {
        internal EntityStore _s;
        internal readonly TypeIndex TypeIndex;
        public readonly bool IsReadOnly;
        public uint GlobalSystemVersion;
        internal BufferTypeHandle(EntityStore s, bool isReadOnly)
        {
            _s = s; IsReadOnly = isReadOnly; TypeIndex = TypeManager.GetTypeIndex<T>(); GlobalSystemVersion = s.GlobalSystemVersion;
        }
        public void Update(ref SystemState state) { GlobalSystemVersion = state.GlobalSystemVersion; }
        public void Update(SystemBase system) { GlobalSystemVersion = system.CheckedStateRef.GlobalSystemVersion; }
    }

    public struct SharedComponentTypeHandle<T> where T : struct, ISharedComponentData
    {
        internal EntityStore _s;
        internal SharedComponentTypeHandle(EntityStore s) { _s = s; }
        /// <summary>
        /// Empty in this stub, so the handle keeps whatever it was built with; in the package,
        /// Update refreshes the handle for the system's current state.
        /// </summary>
        public void Update(ref SystemState state) { }
        public void Update(SystemBase system) { }
    }

    public struct EntityTypeHandle
    {
        internal EntityStore _s;
        internal EntityTypeHandle(EntityStore s) { _s = s; }
        /// <summary>
        /// Empty in this stub; in the package, Update refreshes the handle for the system's current
        /// state.
        /// </summary>
        public void Update(ref SystemState state) { }
        public void Update(SystemBase system) { }
    }

    public unsafe struct BufferAccessor<T> where T : unmanaged, IBufferElementData
    {
        readonly BufferColumn _col;
        readonly int _length;
        internal BufferAccessor(BufferColumn col, int length) { _col = col; _length = length; }
        public int Length => _length;
        public DynamicBuffer<T> this[int index]
        {
            get
            {
                if ((uint)index >= (uint)_length) throw new IndexOutOfRangeException($"index {index} out of range (Length {_length})");
                return new DynamicBuffer<T>(_col.Header(index));
            }
        }
    }

    /// <summary>Walks the entity indices of a chunk, skipping the ones the enabled mask leaves out.</summary>
    public struct ChunkEntityEnumerator
    {
        readonly ulong _lo, _hi;
        readonly int _count;
        int _next;

        public ChunkEntityEnumerator(bool useEnabledMask, v128 chunkEnabledMask, int chunkEntityCount)
        {
            _count = chunkEntityCount;
            _next = 0;
            if (useEnabledMask) { _lo = chunkEnabledMask.ULong0; _hi = chunkEnabledMask.ULong1; }
            else { _lo = ulong.MaxValue; _hi = ulong.MaxValue; }
        }

        public bool NextEntityIndex(out int nextIndex)
        {
            while (_next < _count)
            {
                int i = _next++;
                ulong bits = i < 64 ? _lo : _hi;
                if ((bits & (1UL << (i & 63))) != 0) { nextIndex = i; return true; }
            }
            nextIndex = -1;
            return false;
        }
    }

    public struct EnabledMask
    {
        readonly Column _col;
        internal EnabledMask(Column col) { _col = col; }
        public bool GetBit(int index) => _col != null && _col.Enabled[index];
        public void SetBit(int index, bool value) { if (_col != null) _col.Enabled[index] = value; }
    }

    public struct EnabledRefRW<T> : IQueryTypeParameter where T : unmanaged, IEnableableComponent
    {
        readonly Column _col;
        readonly int _index;
        internal EnabledRefRW(Column col, int index) { _col = col; _index = index; }
        public bool IsValid => _col != null;
        public bool ValueRO => _col != null && _col.Enabled[_index];
        public bool ValueRW { get => ValueRO; set { if (_col != null) _col.Enabled[_index] = value; } }
    }

    public struct EnabledRefRO<T> : IQueryTypeParameter where T : unmanaged, IEnableableComponent
    {
        readonly Column _col;
        readonly int _index;
        internal EnabledRefRO(Column col, int index) { _col = col; _index = index; }
        public bool IsValid => _col != null;
        public bool ValueRO => _col != null && _col.Enabled[_index];
    }
}
