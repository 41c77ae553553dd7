// Stand-in for Unity Entities (Unity.Entities.EntityQuery, EntityQueryDesc, EntityQueryBuilder): not the
// package; a query matches archetypes by All/Any/None and entities by their enabled components.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Entities
{
    [Flags]
    public enum EntityQueryOptions
    {
        Default = 0,
        IncludePrefab = 1,
        IncludeDisabledEntities = 2,
        FilterWriteGroup = 4,
        IgnoreComponentEnabledState = 8,
        IncludeSystems = 16,
        IncludeMetaChunks = 32,
    }

    public class EntityQueryDesc : IEquatable<EntityQueryDesc>
    {
        public ComponentType[] All = Array.Empty<ComponentType>();
        public ComponentType[] Any = Array.Empty<ComponentType>();
        public ComponentType[] None = Array.Empty<ComponentType>();
        public ComponentType[] Disabled = Array.Empty<ComponentType>();
        public ComponentType[] Absent = Array.Empty<ComponentType>();
        public ComponentType[] Present = Array.Empty<ComponentType>();
        public EntityQueryOptions Options = EntityQueryOptions.Default;
        /// <summary>
        /// Equality is by reference only, so two descriptions with the same arrays and options
        /// count as unequal in this stub; Unity's EntityQueryDesc.Equals compares the options and
        /// the component arrays.
        /// </summary>
        public bool Equals(EntityQueryDesc other) => ReferenceEquals(this, other);
    }

    internal sealed class QueryData
    {
        public EntityStore Store;
        public SystemState Owner;
        public EntityQueryDesc[] Descs;
        public readonly List<KeyValuePair<TypeIndex, int>> SharedFilter = new List<KeyValuePair<TypeIndex, int>>();
        public readonly List<TypeIndex> ChangeFilter = new List<TypeIndex>();
        public bool Disposed;
        public readonly int Id;
        static readonly Dictionary<int, QueryData> s_ById = new Dictionary<int, QueryData>();
        static int s_NextId = 1;
        internal static QueryData ById(int id) { if (id == 0) return null; lock (s_ById) return s_ById.TryGetValue(id, out var q) ? q : null; }
        internal void Release() { Disposed = true; lock (s_ById) s_ById.Remove(Id); lock (Store.QueryIds) Store.QueryIds.Remove(Id); }

        public QueryData(EntityStore store, EntityQueryDesc[] descs)
        {
            Store = store;
            lock (s_ById) { Id = s_NextId++; s_ById[Id] = this; }
            lock (store.QueryIds) store.QueryIds.Add(Id);
            Descs = descs.Select(Normalize).ToArray();
        }

        static EntityQueryDesc Normalize(EntityQueryDesc d) => new EntityQueryDesc
        {
            All = (d.All ?? Array.Empty<ComponentType>()).Where(c => c.AccessModeType != ComponentType.AccessMode.Exclude).ToArray(),
            Any = d.Any ?? Array.Empty<ComponentType>(),
            None = (d.None ?? Array.Empty<ComponentType>()).Concat((d.All ?? Array.Empty<ComponentType>()).Where(c => c.AccessModeType == ComponentType.AccessMode.Exclude)).ToArray(),
            Disabled = d.Disabled ?? Array.Empty<ComponentType>(),
            Absent = d.Absent ?? Array.Empty<ComponentType>(),
            Present = d.Present ?? Array.Empty<ComponentType>(),
            Options = d.Options,
        };

        static bool Mentions(EntityQueryDesc d, TypeIndex t) =>
            d.All.Any(c => c.TypeIndex == t) || d.Any.Any(c => c.TypeIndex == t) || d.Disabled.Any(c => c.TypeIndex == t) || d.Present.Any(c => c.TypeIndex == t);

        public static bool ArchetypeMatches(EntityQueryDesc d, Archetype a)
        {
            foreach (var c in d.All) if (!a.Has(c.TypeIndex)) return false;
            foreach (var c in d.Disabled) if (!a.Has(c.TypeIndex)) return false;
            foreach (var c in d.Present) if (!a.Has(c.TypeIndex)) return false;
            foreach (var c in d.Absent) if (a.Has(c.TypeIndex)) return false;
            foreach (var c in d.None) if (a.Has(c.TypeIndex) && (!c.TypeIndex.IsEnableable || (d.Options & EntityQueryOptions.IgnoreComponentEnabledState) != 0)) return false;
            if (d.Any.Length > 0 && !d.Any.Any(c => a.Has(c.TypeIndex))) return false;
            if ((d.Options & EntityQueryOptions.IncludePrefab) == 0 && a.Has(TypeManager.GetTypeIndex<Prefab>()) && !Mentions(d, TypeManager.GetTypeIndex<Prefab>())) return false;
            if ((d.Options & EntityQueryOptions.IncludeDisabledEntities) == 0 && a.Has(TypeManager.GetTypeIndex<Disabled>()) && !Mentions(d, TypeManager.GetTypeIndex<Disabled>())) return false;
            return true;
        }

        EntityQueryDesc DescFor(Archetype a)
        {
            foreach (var d in Descs) if (ArchetypeMatches(d, a)) return d;
            return null;
        }

        public bool MatchesArchetype(Archetype a) => DescFor(a) != null;

        bool ChunkPassesFilter(Chunk c)
        {
            foreach (var kv in SharedFilter)
                if (c.SharedIndexOf(kv.Key) != kv.Value) return false;
            if (ChangeFilter.Count > 0)
            {
                uint last = Owner?.LastSystemVersion ?? 0;
                bool any = false;
                foreach (var t in ChangeFilter)
                {
                    var col = c.GetColumn(t);
                    if (col != null && ChangeVersionUtility.DidChange(col.Version, last)) any = true;
                }
                if (!any) return false;
            }
            return true;
        }

        /// <summary>Chunks that match, in a stable order, with the filters applied.</summary>
        public List<Chunk> Chunks(bool filtered = true)
        {
            var list = new List<Chunk>();
            foreach (var a in Store.Archetypes)
            {
                if (!MatchesArchetype(a)) continue;
                foreach (var c in a.Chunks)
                    if (c.Count > 0 && (!filtered || ChunkPassesFilter(c))) list.Add(c);
            }
            return list;
        }

        public bool EntityMatches(Chunk c, int i)
        {
            var d = DescFor(c.Archetype);
            if (d == null) return false;
            if ((d.Options & EntityQueryOptions.IgnoreComponentEnabledState) != 0) return true;
            foreach (var t in d.All)
                if (t.TypeIndex.IsEnableable && !c.GetColumn(t.TypeIndex).Enabled[i]) return false;
            foreach (var t in d.Disabled)
                if (t.TypeIndex.IsEnableable && c.GetColumn(t.TypeIndex).Enabled[i]) return false;
            foreach (var t in d.None)
            {
                var col = t.TypeIndex.IsEnableable ? c.GetColumn(t.TypeIndex) : null;
                if (col != null && col.Enabled[i]) return false;
            }
            if (d.Any.Length > 0)
            {
                bool any = false;
                foreach (var t in d.Any)
                {
                    if (!c.Archetype.Has(t.TypeIndex)) continue;
                    var col = t.TypeIndex.IsEnableable ? c.GetColumn(t.TypeIndex) : null;
                    if (col == null || col.Enabled[i]) { any = true; break; }
                }
                if (!any) return false;
            }
            return true;
        }

        /// <summary>Bits of the entities of the chunk that match; false in useMask when all of them do.</summary>
        public ulong[] EnabledMask(Chunk c, out bool useMask)
        {
            var mask = new ulong[2];
            useMask = false;
            for (int i = 0; i < c.Count; i++)
            {
                if (EntityMatches(c, i)) mask[i >> 6] |= 1UL << (i & 63);
                else useMask = true;
            }
            return mask;
        }

        public IEnumerable<(Chunk chunk, int index)> Entities()
        {
            foreach (var c in Chunks())
            {
                var entities = c.Entities.Take(c.Count).ToArray();
                for (int i = 0; i < entities.Length; i++)
                    if (i < c.Count && c.Entities[i] == entities[i] && EntityMatches(c, i)) yield return (c, i);
            }
        }

        public List<Entity> EntityList() => Entities().Select(x => x.chunk.Entities[x.index]).ToList();
    }

    public static class ChangeVersionUtility
    {
        public static bool DidChange(uint changeVersion, uint requiredVersion) =>
            requiredVersion == 0 || (int)(changeVersion - requiredVersion) > 0;
    }

    public unsafe struct EntityQuery : IDisposable, IEquatable<EntityQuery>
    {
        internal int _id;
        internal EntityQuery(QueryData d) { _id = d?.Id ?? 0; }
        internal QueryData _d => QueryData.ById(_id);

        QueryData D => _d ?? throw new InvalidOperationException("EntityQuery is not created");
        EntityManager EM => new EntityManager(D.Store);

        public bool IsEmpty => CalculateEntityCount() == 0;
        public bool IsEmptyIgnoreFilter => CalculateEntityCountWithoutFiltering() == 0;
        public bool IsCreated => _d != null;

        public int CalculateEntityCount() => D.Entities().Count();
        public int CalculateEntityCountWithoutFiltering()
        {
            int n = 0;
            foreach (var c in D.Chunks(false))
                for (int i = 0; i < c.Count; i++) if (D.EntityMatches(c, i)) n++;
            return n;
        }
        public bool Matches(Entity e)
        {
            if (!D.Store.Exists(e)) return false;
            var c = D.Store.ChunkOf(e);
            return D.MatchesArchetype(c.Archetype) && D.EntityMatches(c, D.Store.IndexInChunk(e));
        }

        public NativeArray<Entity> ToEntityArray(Allocator allocator) => Natives.ToArray(D.EntityList(), allocator);

        /// <summary>
        /// The list is filled at once on the calling thread and outJobHandle is left default,
        /// whereas Unity schedules a job and returns its handle; the overloads that take
        /// additionalInputDep ignore it and forward here, and the other Async methods in this
        /// struct behave the same way.
        /// </summary>
        public NativeList<Entity> ToEntityListAsync(Allocator allocator, out JobHandle outJobHandle)
        {
            outJobHandle = default;
            return Natives.ToList(D.EntityList(), allocator);
        }
        public NativeList<Entity> ToEntityListAsync(Allocator allocator, JobHandle additionalInputDep, out JobHandle outJobHandle) => ToEntityListAsync(allocator, out outJobHandle);

        public NativeArray<T> ToComponentDataArray<T>(Allocator allocator) where T : unmanaged, IComponentData
        {
            var em = EM;
            return Natives.ToArray(D.EntityList().Select(e => em.GetComponentData<T>(e)).ToList(), allocator);
        }

        public NativeArray<T> ToComponentDataArrayAsync<T>(Allocator allocator, out JobHandle outJobHandle) where T : unmanaged, IComponentData
        {
            outJobHandle = default;
            return ToComponentDataArray<T>(allocator);
        }

        public NativeList<T> ToComponentDataListAsync<T>(Allocator allocator, out JobHandle outJobHandle) where T : unmanaged, IComponentData
        {
            outJobHandle = default;
            var em = EM;
            return Natives.ToList(D.EntityList().Select(e => em.GetComponentData<T>(e)).ToList(), allocator);
        }
        public NativeList<T> ToComponentDataListAsync<T>(Allocator allocator, JobHandle additionalInputDep, out JobHandle outJobHandle) where T : unmanaged, IComponentData
            => ToComponentDataListAsync<T>(allocator, out outJobHandle);

        public void CopyFromComponentDataArray<T>(NativeArray<T> array) where T : unmanaged, IComponentData
        {
            var em = EM;
            var list = D.EntityList();
            if (list.Count != array.Length) throw new ArgumentException("array length does not match the query's entity count");
            for (int i = 0; i < list.Count; i++) em.SetComponentData(list[i], array[i]);
        }

        /// <summary>
        /// The values are written synchronously before returning and outJobHandle is default,
        /// unlike Unity, which copies them in a scheduled job.
        /// </summary>
        public void CopyFromComponentDataListAsync<T>(NativeList<T> list, out JobHandle outJobHandle) where T : unmanaged, IComponentData
        {
            outJobHandle = default;
            var a = new NativeArray<T>(list.Length, Allocator.Temp);
            for (int i = 0; i < list.Length; i++) a[i] = list[i];
            CopyFromComponentDataArray(a);
            a.Dispose();
        }
        public void CopyFromComponentDataListAsync<T>(NativeList<T> list, JobHandle additionalInputDep, out JobHandle outJobHandle) where T : unmanaged, IComponentData
            => CopyFromComponentDataListAsync(list, out outJobHandle);

        public NativeArray<ArchetypeChunk> ToArchetypeChunkArray(Allocator allocator) => Natives.ToArray(D.Chunks().Select(c => new ArchetypeChunk(c)).ToList(), allocator);

        public NativeList<ArchetypeChunk> ToArchetypeChunkListAsync(Allocator allocator, out JobHandle outJobHandle)
        {
            outJobHandle = default;
            return Natives.ToList(D.Chunks().Select(c => new ArchetypeChunk(c)).ToList(), allocator);
        }
        public NativeList<ArchetypeChunk> ToArchetypeChunkListAsync(Allocator allocator, JobHandle additionalInputDep, out JobHandle outJobHandle)
            => ToArchetypeChunkListAsync(allocator, out outJobHandle);

        Entity SingleEntity(string what)
        {
            var list = D.EntityList();
            if (list.Count != 1)
                throw new InvalidOperationException($"{what} expects exactly one entity matching the query, found {list.Count}.");
            return list[0];
        }

        public T GetSingleton<T>() where T : unmanaged, IComponentData => EM.GetComponentData<T>(SingleEntity("GetSingleton<" + typeof(T).Name + ">"));
        public RefRW<T> GetSingletonRW<T>() where T : unmanaged, IComponentData => EM.GetComponentDataRW<T>(SingleEntity("GetSingletonRW<" + typeof(T).Name + ">"));
        public Entity GetSingletonEntity() => SingleEntity("GetSingletonEntity");
        public void SetSingleton<T>(T value) where T : unmanaged, IComponentData => EM.SetComponentData(SingleEntity("SetSingleton<" + typeof(T).Name + ">"), value);

        public bool TryGetSingleton<T>(out T value) where T : unmanaged, IComponentData
        {
            var list = D.EntityList();
            if (list.Count != 1) { value = default; return false; }
            value = EM.GetComponentData<T>(list[0]);
            return true;
        }
        public bool TryGetSingletonRW<T>(out RefRW<T> value) where T : unmanaged, IComponentData
        {
            var list = D.EntityList();
            if (list.Count != 1) { value = default; return false; }
            value = EM.GetComponentDataRW<T>(list[0]);
            return true;
        }
        public bool TryGetSingletonEntity<T>(out Entity value)
        {
            var list = D.EntityList();
            if (list.Count != 1) { value = default; return false; }
            value = list[0];
            return true;
        }

        /// <summary>
        /// Empty, because this stub never schedules jobs, so there is nothing to wait on; Unity
        /// completes the jobs that write to the query's components here.
        /// </summary>
        public void CompleteDependency() { }

        public void Dispose()
        {
            _d?.Release();
        }

        public bool Equals(EntityQuery other) => _id == other._id;
        public override bool Equals(object obj) => obj is EntityQuery q && Equals(q);
        public override int GetHashCode() => _id;
        public static bool operator ==(EntityQuery a, EntityQuery b) => a.Equals(b);
        public static bool operator !=(EntityQuery a, EntityQuery b) => !a.Equals(b);
    }

    /// <summary>Builds a query from component types (the package's builder, without its own allocator).</summary>
    public struct EntityQueryBuilder : IDisposable
    {
        sealed class Data
        {
            public readonly List<EntityQueryDesc> Done = new List<EntityQueryDesc>();
            public List<ComponentType> All = new List<ComponentType>(), Any = new List<ComponentType>(), None = new List<ComponentType>(),
                Disabled = new List<ComponentType>(), Absent = new List<ComponentType>(), Present = new List<ComponentType>();
            public EntityQueryOptions Options;
        }

        Data _d;
        Data D => _d ??= new Data();

        /// <summary>
        /// The allocator argument is ignored and the builder keeps managed lists, unlike Unity,
        /// where the builder's memory comes from that allocator.
        /// </summary>
        public EntityQueryBuilder(Allocator allocator) { _d = new Data(); }

        EntityQueryBuilder Add(List<ComponentType> list, params ComponentType[] types) { _ = D; list.AddRange(types); return this; }

        public EntityQueryBuilder WithAll<T1>() => Add(D.All, ComponentType.ReadOnly<T1>());
        public EntityQueryBuilder WithAll<T1, T2>() => Add(D.All, ComponentType.ReadOnly<T1>(), ComponentType.ReadOnly<T2>());
        public EntityQueryBuilder WithAll<T1, T2, T3>() => Add(D.All, ComponentType.ReadOnly<T1>(), ComponentType.ReadOnly<T2>(), ComponentType.ReadOnly<T3>());
        public EntityQueryBuilder WithAll<T1, T2, T3, T4>() => Add(D.All, ComponentType.ReadOnly<T1>(), ComponentType.ReadOnly<T2>(), ComponentType.ReadOnly<T3>(), ComponentType.ReadOnly<T4>());
        public EntityQueryBuilder WithAll<T1, T2, T3, T4, T5>() => Add(D.All, ComponentType.ReadOnly<T1>(), ComponentType.ReadOnly<T2>(), ComponentType.ReadOnly<T3>(), ComponentType.ReadOnly<T4>(), ComponentType.ReadOnly<T5>());
        public EntityQueryBuilder WithAll<T1, T2, T3, T4, T5, T6>() => Add(D.All, ComponentType.ReadOnly<T1>(), ComponentType.ReadOnly<T2>(), ComponentType.ReadOnly<T3>(), ComponentType.ReadOnly<T4>(), ComponentType.ReadOnly<T5>(), ComponentType.ReadOnly<T6>());
        public EntityQueryBuilder WithAll<T1, T2, T3, T4, T5, T6, T7>() => Add(D.All, ComponentType.ReadOnly<T1>(), ComponentType.ReadOnly<T2>(), ComponentType.ReadOnly<T3>(), ComponentType.ReadOnly<T4>(), ComponentType.ReadOnly<T5>(), ComponentType.ReadOnly<T6>(), ComponentType.ReadOnly<T7>());
        public EntityQueryBuilder WithAllRW<T1>() => Add(D.All, ComponentType.ReadWrite<T1>());
        public EntityQueryBuilder WithAllRW<T1, T2>() => Add(D.All, ComponentType.ReadWrite<T1>(), ComponentType.ReadWrite<T2>());
        public EntityQueryBuilder WithAll(ref NativeArray<ComponentType> types) { for (int i = 0; i < types.Length; i++) D.All.Add(types[i]); return this; }
        public EntityQueryBuilder WithOptions(EntityQueryOptions options) { D.Options = options; return this; }

        EntityQueryDesc Current() => new EntityQueryDesc
        {
            All = D.All.ToArray(), Any = D.Any.ToArray(), None = D.None.ToArray(),
            Disabled = D.Disabled.ToArray(), Absent = D.Absent.ToArray(), Present = D.Present.ToArray(), Options = D.Options,
        };

        internal EntityQueryDesc[] Descs() => D.Done.Concat(new[] { Current() }).ToArray();

        public EntityQuery Build(EntityManager entityManager) => entityManager.CreateEntityQuery(this);
        public EntityQuery Build(ref SystemState systemState) => systemState.GetEntityQuery(this);
        public EntityQuery Build(SystemBase system) => system.CheckedStateRef.GetEntityQuery(this);

        public void Reset() { _d = new Data(); }
        /// <summary>
        /// Does nothing, since the lists are managed; Unity's builder frees its allocated memory
        /// here.
        /// </summary>
        public void Dispose() { }
    }

    internal static class Natives
    {
        public static NativeArray<T> ToArray<T>(List<T> list, Allocator allocator) where T : struct
        {
            var a = new NativeArray<T>(list.Count, allocator == Allocator.None ? Allocator.Temp : allocator);
            for (int i = 0; i < list.Count; i++) a[i] = list[i];
            return a;
        }

        public static NativeList<T> ToList<T>(List<T> list, Allocator allocator) where T : unmanaged
        {
            var l = new NativeList<T>(Math.Max(1, list.Count), allocator);
            foreach (var x in list) l.Add(x);
            return l;
        }
    }
}
