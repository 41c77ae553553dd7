// Stand-in for Unity Entities (the entity storage behind EntityManager): not the package; entities
// grouped by archetype into small chunks of managed arrays (pinned when unmanaged, so NativeArrays,
// RefRW and lookups can point into them).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Entities
{
    internal abstract unsafe class Column
    {
        public TypeManager.Info Info;
        public bool[] Enabled;
        public uint Version;
        public abstract void CopySlotTo(int src, Column dst, int dstIndex);
        public abstract void MoveWithin(int src, int dst);
        public abstract void ClearSlot(int index);
        public abstract object GetBoxed(int index);
        public abstract void SetBoxed(int index, object value);
        public abstract void* SlotPtr(int index);
        public virtual void FreeSlot(int index) { }
        public virtual void DuplicateSlot(int index) { }
    }

    internal sealed unsafe class Column<T> : Column
    {
        public readonly T[] Data;
        public readonly bool Pinned;
        public Column(TypeManager.Info info, int capacity)
        {
            Info = info;
            Pinned = !RuntimeHelpers.IsReferenceOrContainsReferences<T>();
            Data = Pinned ? GC.AllocateArray<T>(capacity, pinned: true) : new T[capacity];
            Enabled = new bool[capacity];
        }
        public override void CopySlotTo(int src, Column dst, int dstIndex)
        {
            ((Column<T>)dst).Data[dstIndex] = Data[src];
            dst.Enabled[dstIndex] = Enabled[src];
        }
        public override void MoveWithin(int src, int dst) { Data[dst] = Data[src]; Enabled[dst] = Enabled[src]; }
        public override void ClearSlot(int index) { Data[index] = default; Enabled[index] = true; }
        public override object GetBoxed(int index) => Data[index];
        public override void SetBoxed(int index, object value) => Data[index] = value == null ? default : (T)value;
        public override void* SlotPtr(int index)
        {
            if (!Pinned) throw new NotSupportedException($"{typeof(T)} holds managed references: no pointer access in this stand-in");
            return Unsafe.AsPointer(ref Data[index]);
        }
        public ref T Ref(int index) => ref Data[index];
    }

    /// <summary>Unmanaged header of one entity's dynamic buffer.</summary>
    internal unsafe struct BufferHeader
    {
        public byte* Ptr;
        public int Length;
        public int Capacity;

        public static BufferHeader* Alloc()
        {
            return (BufferHeader*)NativeMemory.AllocZeroed((nuint)sizeof(BufferHeader));
        }

        public static void Free(BufferHeader* h)
        {
            if (h == null) return;
            if (h->Ptr != null) NativeMemory.Free(h->Ptr);
            NativeMemory.Free(h);
        }

        public static void EnsureCapacity(BufferHeader* h, int capacity, int elementSize)
        {
            if (capacity <= h->Capacity) return;
            // Buffer elements always live in native heap memory, which grows by doubling from at
            // least 8 elements, unlike Unity, which keeps a buffer inside the chunk up to its
            // internal capacity before moving it out.
            int newCap = Math.Max(capacity, Math.Max(8, h->Capacity * 2));
            var p = (byte*)NativeMemory.AllocZeroed((nuint)(newCap * elementSize + 1));
            if (h->Ptr != null)
            {
                Buffer.MemoryCopy(h->Ptr, p, (long)newCap * elementSize, (long)h->Length * elementSize);
                NativeMemory.Free(h->Ptr);
            }
            h->Ptr = p;
            h->Capacity = newCap;
        }

        public static BufferHeader* Clone(BufferHeader* src, int elementSize)
        {
            var h = Alloc();
            EnsureCapacity(h, src->Length, elementSize);
            if (src->Length > 0) Buffer.MemoryCopy(src->Ptr, h->Ptr, (long)h->Capacity * elementSize, (long)src->Length * elementSize);
            h->Length = src->Length;
            return h;
        }
    }

    internal sealed unsafe class BufferColumn : Column
    {
        public readonly IntPtr[] Headers;
        public readonly int ElementSize;
        internal static int SizeOf(Type t) => (int)typeof(Unsafe).GetMethod("SizeOf").MakeGenericMethod(t).Invoke(null, null);
        public BufferColumn(TypeManager.Info info, int capacity)
        {
            Info = info;
            ElementSize = SizeOf(info.Type);
            Headers = new IntPtr[capacity];
            Enabled = new bool[capacity];
        }
        public override void CopySlotTo(int src, Column dst, int dstIndex)
        {
            var d = (BufferColumn)dst;
            if (d.Headers[dstIndex] != IntPtr.Zero && d.Headers[dstIndex] != Headers[src]) BufferHeader.Free((BufferHeader*)d.Headers[dstIndex]);
            d.Headers[dstIndex] = Headers[src];
            d.Enabled[dstIndex] = Enabled[src];
        }
        public override void MoveWithin(int src, int dst) { Headers[dst] = Headers[src]; Enabled[dst] = Enabled[src]; Headers[src] = IntPtr.Zero; }
        public override void ClearSlot(int index)
        {
            Headers[index] = (IntPtr)BufferHeader.Alloc();
            Enabled[index] = true;
        }
        public override void FreeSlot(int index)
        {
            BufferHeader.Free((BufferHeader*)Headers[index]);
            Headers[index] = IntPtr.Zero;
        }
        public override void DuplicateSlot(int index)
        {
            Headers[index] = (IntPtr)BufferHeader.Clone((BufferHeader*)Headers[index], ElementSize);
        }
        public override object GetBoxed(int index) => throw new InvalidOperationException("buffer");
        public override void SetBoxed(int index, object value) => throw new InvalidOperationException("buffer");
        public override void* SlotPtr(int index) => (void*)Headers[index];
        public BufferHeader* Header(int index) => (BufferHeader*)Headers[index];
    }

    internal sealed class Archetype
    {
        public readonly int Id;
        public readonly TypeIndex[] Types;          // sorted, without shared types
        public readonly TypeIndex[] SharedTypes;    // sorted
        public readonly HashSet<int> TypeSet;       // every type (data, buffers, shared)
        public readonly List<Chunk> Chunks = new List<Chunk>();
        public Archetype(int id, IEnumerable<TypeIndex> all)
        {
            Id = id;
            var sorted = all.Distinct().OrderBy(t => t.Value).ToArray();
            Types = sorted.Where(t => !t.IsSharedComponentType).ToArray();
            SharedTypes = sorted.Where(t => t.IsSharedComponentType).ToArray();
            TypeSet = new HashSet<int>(sorted.Select(t => t.Value));
        }
        public bool Has(TypeIndex t) => TypeSet.Contains(t.Value);
        public IEnumerable<TypeIndex> AllTypes => Types.Concat(SharedTypes);
    }

    internal sealed class Chunk
    {
        /// <summary>
        /// Every chunk holds a fixed 128 entities whatever the component sizes, whereas Unity
        /// chunks are fixed 16 KiB memory blocks whose entity capacity depends on the archetype.
        /// </summary>
        public const int Capacity = 128;
        public readonly Archetype Archetype;
        public readonly Entity[] Entities = new Entity[Capacity];
        public readonly Dictionary<int, Column> Columns = new Dictionary<int, Column>();
        public readonly int[] SharedIndices;
        public int Count;
        public readonly EntityStore Store;
        public int SequenceNumber;
        public readonly int Id;
        static readonly Dictionary<int, Chunk> s_ById = new Dictionary<int, Chunk>();
        static int s_NextId = 1;
        internal static Chunk ById(int id) { lock (s_ById) return s_ById.TryGetValue(id, out var c) ? c : null; }
        internal void Release() { lock (s_ById) s_ById.Remove(Id); }

        public Chunk(EntityStore store, Archetype archetype, int[] sharedIndices)
        {
            Store = store;
            Archetype = archetype;
            SharedIndices = sharedIndices;
            SequenceNumber = store.NextChunkSequence++;
            lock (s_ById) { Id = s_NextId++; s_ById[Id] = this; }
            foreach (var t in archetype.Types)
            {
                var info = TypeManager.GetInfo(t);
                Column col = info.Kind == TypeManager.TypeCategory.BufferData
                    ? new BufferColumn(info, Capacity)
                    : (Column)Activator.CreateInstance(typeof(Column<>).MakeGenericType(info.Type), info, Capacity);
                col.Version = store.GlobalSystemVersion;
                Columns.Add(t.Value, col);
            }
        }

        public Column GetColumn(TypeIndex t) => Columns.TryGetValue(t.Value, out var c) ? c : null;

        public int SharedIndexOf(TypeIndex t)
        {
            int i = Array.IndexOf(Archetype.SharedTypes, t);
            return i < 0 ? -1 : SharedIndices[i];
        }
    }

    internal sealed unsafe class EntityStore
    {
        public readonly World World;
        public uint GlobalSystemVersion = 1;
        public int NextChunkSequence = 1;
        public int StructuralVersion;
        readonly Dictionary<string, Archetype> _archetypes = new Dictionary<string, Archetype>();
        public readonly List<Archetype> Archetypes = new List<Archetype>();
        // entity locations
        Chunk[] _chunkOf = new Chunk[256];
        int[] _indexInChunk = new int[256];
        int[] _version = new int[256];
        int _nextIndex;
        readonly Stack<int> _free = new Stack<int>();
        public readonly Dictionary<int, string> Names = new Dictionary<int, string>();
        // shared component values: index 0 is the default value of every type
        public readonly List<object> SharedValues = new List<object> { null };
        public readonly Dictionary<object, int> SharedIndexOf = new Dictionary<object, int>();
        public int EntityCount;
        public readonly HashSet<int> QueryIds = new HashSet<int>();

        readonly Dictionary<Type, QueryData> _jobQueries = new Dictionary<Type, QueryData>();
        public QueryData JobQuery(Type jobType, EntityQueryDesc desc)
        {
            if (!_jobQueries.TryGetValue(jobType, out var q) || q.Disposed)
                _jobQueries[jobType] = q = new QueryData(this, new[] { desc });
            return q;
        }

        public void ReleaseQueries()
        {
            int[] ids;
            lock (QueryIds) ids = QueryIds.ToArray();
            foreach (var id in ids) QueryData.ById(id)?.Release();
        }

        public EntityStore(World world) { World = world; }

        public Archetype GetArchetype(IEnumerable<TypeIndex> types)
        {
            var arr = types.Where(t => t.Value != 0 && TypeManager.GetInfo(t).Kind != TypeManager.TypeCategory.EntityData)
                .Distinct().OrderBy(t => t.Value).ToArray();
            var key = string.Join(",", arr.Select(t => t.Value));
            if (_archetypes.TryGetValue(key, out var a)) return a;
            a = new Archetype(Archetypes.Count, arr);
            _archetypes.Add(key, a);
            Archetypes.Add(a);
            StructuralVersion++;
            return a;
        }

        public Archetype EmptyArchetype => GetArchetype(Array.Empty<TypeIndex>());

        public bool Exists(Entity e) =>
            e.Index >= 0 && e.Index < _nextIndex && _version[e.Index] == e.Version && _chunkOf[e.Index] != null;

        public void Check(Entity e)
        {
            if (!Exists(e))
                throw new ArgumentException($"{e} does not exist (it was destroyed or never created in this world).");
        }

        public Chunk ChunkOf(Entity e) { Check(e); return _chunkOf[e.Index]; }
        public int IndexInChunk(Entity e) => _indexInChunk[e.Index];

        Chunk FindChunk(Archetype a, int[] shared)
        {
            foreach (var c in a.Chunks)
                if (c.Count < Chunk.Capacity && SameShared(c.SharedIndices, shared)) return c;
            var chunk = new Chunk(this, a, shared);
            a.Chunks.Add(chunk);
            StructuralVersion++;
            return chunk;
        }

        static bool SameShared(int[] a, int[] b)
        {
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        int AllocSlot(Chunk c, Entity e)
        {
            int i = c.Count++;
            c.Entities[i] = e;
            _chunkOf[e.Index] = c;
            _indexInChunk[e.Index] = i;
            return i;
        }

        void RemoveSlot(Chunk c, int i)
        {
            int last = c.Count - 1;
            if (i != last)
            {
                var moved = c.Entities[last];
                c.Entities[i] = moved;
                foreach (var col in c.Columns.Values) col.MoveWithin(last, i);
                _indexInChunk[moved.Index] = i;
            }
            c.Entities[last] = default;
            c.Count--;
            if (c.Count == 0)
            {
                c.Archetype.Chunks.Remove(c);
                c.Release();
                StructuralVersion++;
            }
        }

        public Entity CreateEntity(Archetype a, int[] shared = null)
        {
            int index;
            if (_free.Count > 0) index = _free.Pop();
            else
            {
                index = _nextIndex++;
                if (index >= _chunkOf.Length)
                {
                    Array.Resize(ref _chunkOf, _chunkOf.Length * 2);
                    Array.Resize(ref _indexInChunk, _indexInChunk.Length * 2);
                    Array.Resize(ref _version, _version.Length * 2);
                }
            }
            _version[index]++;
            var e = new Entity { Index = index, Version = _version[index] };
            var chunk = FindChunk(a, shared ?? new int[a.SharedTypes.Length]);
            int slot = AllocSlot(chunk, e);
            foreach (var col in chunk.Columns.Values) { col.ClearSlot(slot); col.Version = GlobalSystemVersion; }
            EntityCount++;
            StructuralVersion++;
            return e;
        }

        public void DestroyEntity(Entity e)
        {
            if (!Exists(e)) return;
            var c = _chunkOf[e.Index];
            int i = _indexInChunk[e.Index];
            foreach (var col in c.Columns.Values) col.FreeSlot(i);
            RemoveSlot(c, i);
            _chunkOf[e.Index] = null;
            _version[e.Index]++;
            _free.Push(e.Index);
            Names.Remove(e.Index);
            EntityCount--;
            StructuralVersion++;
        }

        /// <summary>Moves an entity to another archetype (and shared values), keeping the data both have.</summary>
        public void Move(Entity e, Archetype dstArchetype, int[] dstShared)
        {
            var src = ChunkOf(e);
            int si = _indexInChunk[e.Index];
            if (src.Archetype == dstArchetype && SameShared(src.SharedIndices, dstShared)) return;
            var dst = FindChunk(dstArchetype, dstShared);
            int di = AllocSlot(dst, e);
            foreach (var kv in dst.Columns)
            {
                if (src.Columns.TryGetValue(kv.Key, out var sc)) sc.CopySlotTo(si, kv.Value, di);
                else kv.Value.ClearSlot(di);
                kv.Value.Version = GlobalSystemVersion;
            }
            foreach (var kv in src.Columns)
                if (!dst.Columns.ContainsKey(kv.Key)) kv.Value.FreeSlot(si);
                else if (kv.Value is BufferColumn bc) bc.Headers[si] = IntPtr.Zero; // ownership moved
            RemoveSlot(src, si);
            StructuralVersion++;
        }

        public int[] SharedIndicesFor(Entity e, Archetype dst)
        {
            var src = ChunkOf(e);
            var result = new int[dst.SharedTypes.Length];
            for (int i = 0; i < result.Length; i++)
            {
                int k = Array.IndexOf(src.Archetype.SharedTypes, dst.SharedTypes[i]);
                result[i] = k < 0 ? 0 : src.SharedIndices[k];
            }
            return result;
        }

        public bool AddTypes(Entity e, IEnumerable<TypeIndex> types)
        {
            var c = ChunkOf(e);
            var add = types.Where(t => !c.Archetype.Has(t) && TypeManager.GetInfo(t).Kind != TypeManager.TypeCategory.EntityData).ToList();
            if (add.Count == 0) return false;
            var dst = GetArchetype(c.Archetype.AllTypes.Concat(add));
            Move(e, dst, SharedIndicesFor(e, dst));
            return true;
        }

        public bool RemoveTypes(Entity e, IEnumerable<TypeIndex> types)
        {
            if (!Exists(e)) return false;
            var c = ChunkOf(e);
            var rem = new HashSet<int>(types.Select(t => t.Value));
            if (!c.Archetype.AllTypes.Any(t => rem.Contains(t.Value))) return false;
            var dst = GetArchetype(c.Archetype.AllTypes.Where(t => !rem.Contains(t.Value)));
            Move(e, dst, SharedIndicesFor(e, dst));
            return true;
        }

        public bool Has(Entity e, TypeIndex t) => Exists(e) && _chunkOf[e.Index].Archetype.Has(t);

        public Column<T> ColumnOf<T>(Entity e, out int index)
        {
            var c = ChunkOf(e);
            index = _indexInChunk[e.Index];
            var col = c.GetColumn(TypeManager.GetTypeIndex<T>());
            if (col == null)
                throw new ArgumentException($"{e} has no component {typeof(T).Name}");
            return (Column<T>)col;
        }

        public BufferHeader* BufferOf(Entity e, TypeIndex t)
        {
            var c = ChunkOf(e);
            var col = c.GetColumn(t) as BufferColumn;
            if (col == null) throw new ArgumentException($"{e} has no buffer {TypeManager.GetType(t).Name}");
            return col.Header(_indexInChunk[e.Index]);
        }

        public Column ColumnOf(Entity e, TypeIndex t, out int index)
        {
            var c = ChunkOf(e);
            index = _indexInChunk[e.Index];
            return c.GetColumn(t);
        }

        public int GetSharedIndex(object value)
        {
            if (value == null) return 0;
            // default values of a type share index 0
            var type = value.GetType();
            if (type.IsValueType && value.Equals(Activator.CreateInstance(type))) return 0;
            if (SharedIndexOf.TryGetValue(value, out int i)) return i;
            i = SharedValues.Count;
            SharedValues.Add(value);
            SharedIndexOf.Add(value, i);
            return i;
        }

        public object GetSharedValue(Type type, int index)
        {
            if (index <= 0) return type.IsValueType ? Activator.CreateInstance(type) : null;
            return SharedValues[index];
        }

        public void SetShared(Entity e, TypeIndex t, object value)
        {
            var c = ChunkOf(e);
            int k = Array.IndexOf(c.Archetype.SharedTypes, t);
            if (k < 0) throw new ArgumentException($"{e} has no shared component {TypeManager.GetType(t).Name}");
            var shared = (int[])c.SharedIndices.Clone();
            shared[k] = GetSharedIndex(value);
            Move(e, c.Archetype, shared);
        }

        /// <summary>
        /// Only this one entity is copied: unlike Unity, a LinkedEntityGroup on the source does not
        /// cause its member entities to be instantiated with it.
        /// </summary>
        public Entity Instantiate(Entity src)
        {
            var c = ChunkOf(src);
            int si = _indexInChunk[src.Index];
            var e = CreateEntity(c.Archetype, (int[])c.SharedIndices.Clone());
            var dc = _chunkOf[e.Index];
            int di = _indexInChunk[e.Index];
            foreach (var kv in c.Columns)
            {
                var dcol = dc.Columns[kv.Key];
                if (dcol is BufferColumn bc)
                {
                    bc.FreeSlot(di);
                    bc.Headers[di] = (IntPtr)BufferHeader.Clone(((BufferColumn)kv.Value).Header(si), bc.ElementSize);
                    bc.Enabled[di] = kv.Value.Enabled[si];
                }
                else kv.Value.CopySlotTo(si, dcol, di);
            }
            var prefab = TypeManager.GetTypeIndex<Prefab>();
            if (c.Archetype.Has(prefab)) RemoveTypes(e, new[] { prefab });
            return e;
        }

        public IEnumerable<Entity> AllEntities()
        {
            foreach (var a in Archetypes)
                foreach (var c in a.Chunks.ToArray())
                    for (int i = 0; i < c.Count; i++) yield return c.Entities[i];
        }

        public void DestroyAll()
        {
            foreach (var e in AllEntities().ToList()) DestroyEntity(e);
        }
    }
}
