// Stand-in for Unity Entities (Unity.Entities.EntityManager, EntityArchetype): not the package; the
// structural and data calls of a world's entities, done at once on the world's storage.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Entities
{
    public struct EntityArchetype : IEquatable<EntityArchetype>
    {
        internal Archetype _a;
        internal EntityArchetype(Archetype a) { _a = a; }
        public bool Valid => _a != null;
        public bool Equals(EntityArchetype other) => _a == other._a;
        public override bool Equals(object obj) => obj is EntityArchetype a && a._a == _a;
        public override int GetHashCode() => _a?.Id ?? -1;
        public static bool operator ==(EntityArchetype a, EntityArchetype b) => a._a == b._a;
        public static bool operator !=(EntityArchetype a, EntityArchetype b) => a._a != b._a;
    }

    public unsafe struct EntityManager : IEquatable<EntityManager>
    {
        internal EntityStore _s;
        internal EntityManager(EntityStore store) { _s = store; }

        internal EntityStore S => _s ?? throw new InvalidOperationException("EntityManager is not valid (no world)");

        public World World => _s?.World;
        public bool IsCreated => _s != null && _s.World.IsCreated;
        public uint GlobalSystemVersion => S.GlobalSystemVersion;

        // ---- creation / destruction
        public Entity CreateEntity() => S.CreateEntity(S.EmptyArchetype);
        public Entity CreateEntity(EntityArchetype archetype) => S.CreateEntity(archetype._a ?? S.EmptyArchetype);
        public Entity CreateEntity(params ComponentType[] types) => S.CreateEntity(S.GetArchetype(types.Select(t => t.TypeIndex)));
        public Entity CreateEntity(ComponentTypeSet types) => CreateEntity(types.Types);
        public void CreateEntity(EntityArchetype archetype, NativeArray<Entity> entities)
        {
            for (int i = 0; i < entities.Length; i++) entities[i] = CreateEntity(archetype);
        }
        public NativeArray<Entity> CreateEntity(EntityArchetype archetype, int count, Allocator allocator)
        {
            var a = new NativeArray<Entity>(count, allocator);
            CreateEntity(archetype, a);
            return a;
        }
        public EntityArchetype CreateArchetype(params ComponentType[] types) => new EntityArchetype(S.GetArchetype(types.Select(t => t.TypeIndex)));

        /// <summary>
        /// Both CreateSingleton overloads ignore the name argument in this stub, while Unity gives
        /// the new singleton entity that name.
        /// </summary>
        public Entity CreateSingleton<T>(FixedString64Bytes name = default) where T : unmanaged, IComponentData
        {
            return CreateEntity(ComponentType.ReadWrite<T>());
        }
        public Entity CreateSingleton<T>(T componentData, FixedString64Bytes name = default) where T : unmanaged, IComponentData
        {
            var e = CreateEntity(ComponentType.ReadWrite<T>());
            SetComponentData(e, componentData);
            return e;
        }

        public Entity Instantiate(Entity srcEntity) => S.Instantiate(srcEntity);
        public void Instantiate(Entity srcEntity, NativeArray<Entity> outputEntities)
        {
            for (int i = 0; i < outputEntities.Length; i++) outputEntities[i] = S.Instantiate(srcEntity);
        }

        public void DestroyEntity(Entity entity) => S.DestroyEntity(entity);
        public void DestroyEntity(NativeArray<Entity> entities) { for (int i = 0; i < entities.Length; i++) S.DestroyEntity(entities[i]); }
        public void DestroyEntity(EntityQuery query) { foreach (var e in query._d.EntityList()) S.DestroyEntity(e); }

        public bool Exists(Entity entity) => _s != null && _s.Exists(entity);
        public bool IsQueryValid(EntityQuery query) => query._d != null && !query._d.Disposed && query._d.Store == _s;

        public void SetName(Entity entity, FixedString64Bytes name) => S.Names[entity.Index] = name.ToString();
        public void SetName(Entity entity, string name) => S.Names[entity.Index] = name;
        public void GetName(Entity entity, out FixedString64Bytes name) => name = new FixedString64Bytes(GetName(entity));
        public string GetName(Entity entity) => S.Names.TryGetValue(entity.Index, out var n) ? n : "";

        // ---- components
        public bool HasComponent<T>(Entity entity) => S.Has(entity, TypeManager.GetTypeIndex<T>());
        public bool HasComponent(Entity entity, ComponentType type) => S.Has(entity, type.TypeIndex);
        public bool HasBuffer<T>(Entity entity) where T : unmanaged, IBufferElementData => HasComponent<T>(entity);

        public bool AddComponent<T>(Entity entity) => S.AddTypes(entity, new[] { TypeManager.GetTypeIndex<T>() });
        public bool AddComponent(Entity entity, ComponentType componentType) => S.AddTypes(entity, new[] { componentType.TypeIndex });
        public void AddComponent(Entity entity, ComponentTypeSet types) => S.AddTypes(entity, types.Types.Select(t => t.TypeIndex));
        public void AddComponent<T>(EntityQuery query) { foreach (var e in query._d.EntityList()) AddComponent<T>(e); }
        public void AddComponent(EntityQuery query, ComponentType componentType) { foreach (var e in query._d.EntityList()) AddComponent(e, componentType); }
        public void AddComponent<T>(NativeArray<Entity> entities) { for (int i = 0; i < entities.Length; i++) AddComponent<T>(entities[i]); }
        public void AddComponent(NativeArray<Entity> entities, ComponentType componentType) { for (int i = 0; i < entities.Length; i++) AddComponent(entities[i], componentType); }
        public void AddComponents(Entity entity, ComponentTypeSet types) => AddComponent(entity, types);

        public bool AddComponentData<T>(Entity entity, T componentData) where T : unmanaged, IComponentData
        {
            bool added = AddComponent<T>(entity);
            SetComponentData(entity, componentData);
            return added;
        }
        public void AddComponentData<T>(EntityQuery query, NativeArray<T> componentArray) where T : unmanaged, IComponentData
        {
            var list = query._d.EntityList();
            for (int i = 0; i < list.Count; i++) AddComponentData(list[i], componentArray[i]);
        }

        public bool RemoveComponent<T>(Entity entity) => S.RemoveTypes(entity, new[] { TypeManager.GetTypeIndex<T>() });
        public bool RemoveComponent(Entity entity, ComponentType componentType) => S.RemoveTypes(entity, new[] { componentType.TypeIndex });
        public void RemoveComponent(Entity entity, ComponentTypeSet types) => S.RemoveTypes(entity, types.Types.Select(t => t.TypeIndex));
        public void RemoveComponent<T>(EntityQuery query) { foreach (var e in query._d.EntityList()) RemoveComponent<T>(e); }
        public void RemoveComponent(EntityQuery query, ComponentType componentType) { foreach (var e in query._d.EntityList()) RemoveComponent(e, componentType); }
        public void RemoveComponent<T>(NativeArray<Entity> entities) { for (int i = 0; i < entities.Length; i++) RemoveComponent<T>(entities[i]); }

        public T GetComponentData<T>(Entity entity) where T : unmanaged, IComponentData
        {
            var col = S.ColumnOf<T>(entity, out int i);
            return col.Data[i];
        }
        public void SetComponentData<T>(Entity entity, T componentData) where T : unmanaged, IComponentData
        {
            var col = S.ColumnOf<T>(entity, out int i);
            col.Data[i] = componentData;
            col.Version = S.GlobalSystemVersion;
        }
        public RefRW<T> GetComponentDataRW<T>(Entity entity) where T : unmanaged, IComponentData
        {
            var col = S.ColumnOf<T>(entity, out int i);
            col.Version = S.GlobalSystemVersion;
            return new RefRW<T>(col.SlotPtr(i));
        }
        public void SetComponentData<T>(EntityQuery query, NativeArray<T> componentArray) where T : unmanaged, IComponentData
            => query.CopyFromComponentDataArray(componentArray);

        public bool IsComponentEnabled<T>(Entity entity) => IsComponentEnabled(entity, ComponentType.ReadOnly<T>());
        public bool IsComponentEnabled(Entity entity, ComponentType componentType)
        {
            var col = S.ColumnOf(entity, componentType.TypeIndex, out int i);
            if (col == null) throw new ArgumentException($"{entity} has no component {componentType}");
            return col.Enabled[i];
        }
        public void SetComponentEnabled<T>(Entity entity, bool value) => SetComponentEnabled(entity, ComponentType.ReadWrite<T>(), value);
        public void SetComponentEnabled(Entity entity, ComponentType componentType, bool value)
        {
            if (!componentType.TypeIndex.IsEnableable) throw new ArgumentException($"{componentType} is not an IEnableableComponent");
            var col = S.ColumnOf(entity, componentType.TypeIndex, out int i);
            if (col == null) throw new ArgumentException($"{entity} has no component {componentType}");
            col.Enabled[i] = value;
        }
        public void SetComponentEnabled<T>(EntityQuery query, bool value) { foreach (var e in query._d.EntityList()) SetComponentEnabled<T>(e, value); }

        // ---- buffers
        public DynamicBuffer<T> AddBuffer<T>(Entity entity) where T : unmanaged, IBufferElementData
        {
            AddComponent<T>(entity);
            return GetBuffer<T>(entity);
        }
        /// <summary>
        /// isReadOnly is ignored here, so the returned buffer can always be written. In Unity with
        /// safety checks on, a write through a read-only buffer throws.
        /// </summary>
        public DynamicBuffer<T> GetBuffer<T>(Entity entity, bool isReadOnly = false) where T : unmanaged, IBufferElementData
            => new DynamicBuffer<T>(S.BufferOf(entity, TypeManager.GetTypeIndex<T>()));

        // ---- shared components
        public void AddSharedComponent<T>(Entity entity, T componentData) where T : unmanaged, ISharedComponentData => AddSharedComponentManaged(entity, componentData);
        public void AddSharedComponentManaged<T>(Entity entity, T componentData) where T : struct, ISharedComponentData
        {
            S.AddTypes(entity, new[] { TypeManager.GetTypeIndex<T>() });
            S.SetShared(entity, TypeManager.GetTypeIndex<T>(), componentData);
        }
        public void AddSharedComponentManaged<T>(EntityQuery query, T componentData) where T : struct, ISharedComponentData
        {
            foreach (var e in query._d.EntityList()) AddSharedComponentManaged(e, componentData);
        }
        public void AddSharedComponent<T>(EntityQuery query, T componentData) where T : unmanaged, ISharedComponentData => AddSharedComponentManaged(query, componentData);
        public T GetSharedComponent<T>(Entity entity) where T : unmanaged, ISharedComponentData => GetSharedComponentManaged<T>(entity);
        public T GetSharedComponentManaged<T>(Entity entity) where T : struct, ISharedComponentData
        {
            var c = S.ChunkOf(entity);
            int k = c.SharedIndexOf(TypeManager.GetTypeIndex<T>());
            if (k < 0) throw new ArgumentException($"{entity} has no shared component {typeof(T).Name}");
            return (T)S.GetSharedValue(typeof(T), k);
        }

        // ---- queries and handles
        public EntityQuery CreateEntityQuery(params ComponentType[] requiredComponents) =>
            CreateEntityQuery(new EntityQueryDesc { All = requiredComponents });
        public EntityQuery CreateEntityQuery(params EntityQueryDesc[] queriesDesc)
        {
            return new EntityQuery(new QueryData(S, queriesDesc));
        }
        public EntityQuery CreateEntityQuery(in EntityQueryBuilder builder) => CreateEntityQuery(builder.Descs());

        public ComponentTypeHandle<T> GetComponentTypeHandle<T>(bool isReadOnly) where T : unmanaged, IComponentData => new ComponentTypeHandle<T>(S, isReadOnly);
        public BufferTypeHandle<T> GetBufferTypeHandle<T>(bool isReadOnly) where T : unmanaged, IBufferElementData => new BufferTypeHandle<T>(S, isReadOnly);
        public SharedComponentTypeHandle<T> GetSharedComponentTypeHandle<T>() where T : struct, ISharedComponentData => new SharedComponentTypeHandle<T>(S);
        public EntityTypeHandle GetEntityTypeHandle() => new EntityTypeHandle(S);
        public ComponentLookup<T> GetComponentLookup<T>(bool isReadOnly = false) where T : unmanaged, IComponentData => new ComponentLookup<T>(S, isReadOnly);
        public BufferLookup<T> GetBufferLookup<T>(bool isReadOnly = false) where T : unmanaged, IBufferElementData => new BufferLookup<T>(S, isReadOnly);

        // ---- jobs: every job has already run when it was scheduled
        public void CompleteAllTrackedJobs() { }
        public void CompleteDependencyBeforeRO<T>() { }
        public void CompleteDependencyBeforeRW<T>() { }

        public bool Equals(EntityManager other) => _s == other._s;
        public override bool Equals(object obj) => obj is EntityManager m && m._s == _s;
        public override int GetHashCode() => _s?.GetHashCode() ?? 0;
        public static bool operator ==(EntityManager a, EntityManager b) => a._s == b._s;
        public static bool operator !=(EntityManager a, EntityManager b) => a._s != b._s;
    }

    /// <summary>Tag that keeps an entity out of queries unless they ask for prefabs.</summary>
    public struct Prefab : IComponentData { }
    /// <summary>Tag that keeps an entity out of queries unless they ask for disabled entities.</summary>
    public struct Disabled : IComponentData { }

}
