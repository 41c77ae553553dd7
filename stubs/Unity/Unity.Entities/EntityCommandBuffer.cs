// Stand-in for Unity Entities (EntityCommandBuffer, its ParallelWriter and the command buffer systems):
// not the package; commands are recorded as calls and played back, in sort-key order, on an EntityManager.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Entities
{
    public enum PlaybackPolicy { SinglePlayback, MultiPlayback }

    internal sealed unsafe class EcbData
    {
        public readonly List<(int sortKey, int seq, Action<EntityManager, Dictionary<int, Entity>> cmd)> Commands =
            new List<(int, int, Action<EntityManager, Dictionary<int, Entity>>)>();
        public int NextDeferred = -1;
        public int Seq;
        public bool Disposed;
        public bool PlayedBack;
        public PlaybackPolicy Policy;
        public readonly List<IntPtr> TempBuffers = new List<IntPtr>();

        public void Add(int sortKey, Action<EntityManager, Dictionary<int, Entity>> cmd)
        {
            if (Disposed) throw new ObjectDisposedException("EntityCommandBuffer");
            lock (Commands) Commands.Add((sortKey, Seq++, cmd));
        }

        public Entity NewDeferred()
        {
            lock (Commands) { int i = NextDeferred--; return new Entity { Index = i, Version = 1 }; }
        }

        static readonly Dictionary<Type, bool> s_HasEntityFields = new Dictionary<Type, bool>();

        static bool HasEntityFields(Type t)
        {
            lock (s_HasEntityFields)
            {
                if (s_HasEntityFields.TryGetValue(t, out bool b)) return b;
                s_HasEntityFields[t] = false; // guards recursion
                b = false;
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                {
                    var ft = f.FieldType;
                    if (ft == typeof(Entity) || (ft.IsValueType && !ft.IsPrimitive && !ft.IsEnum && !ft.IsPointer && HasEntityFields(ft))) { b = true; break; }
                }
                s_HasEntityFields[t] = b;
                return b;
            }
        }

        static object PatchBoxed(object boxed, Type t, Dictionary<int, Entity> map)
        {
            foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
            {
                var ft = f.FieldType;
                if (ft == typeof(Entity))
                {
                    var e = (Entity)f.GetValue(boxed);
                    if (e.Index < 0 && map.TryGetValue(e.Index, out var real)) f.SetValue(boxed, real);
                }
                else if (ft.IsValueType && !ft.IsPrimitive && !ft.IsEnum && !ft.IsPointer && HasEntityFields(ft))
                    f.SetValue(boxed, PatchBoxed(f.GetValue(boxed), ft, map));
            }
            return boxed;
        }

        /// <summary>Replaces the entities this buffer created (still deferred in recorded data) by the real ones.</summary>
        public static T Patch<T>(T value, Dictionary<int, Entity> map)
        {
            if (map.Count == 0 || !HasEntityFields(typeof(T))) return value;
            if (typeof(T) == typeof(Entity)) { var e = (Entity)(object)value; return (T)(object)Resolve(e, map); }
            return (T)PatchBoxed(value, typeof(T), map);
        }

        public static Entity Resolve(Entity e, Dictionary<int, Entity> map)
        {
            if (e.Index < 0)
            {
                if (map.TryGetValue(e.Index, out var real)) return real;
                throw new InvalidOperationException($"Deferred entity {e.Index} was not created by this command buffer");
            }
            return e;
        }

        public void Playback(EntityManager em)
        {
            if (PlayedBack && Policy == PlaybackPolicy.SinglePlayback)
                throw new InvalidOperationException("EntityCommandBuffer was already played back (SinglePlayback)");
            PlayedBack = true;
            var map = new Dictionary<int, Entity>();
            List<(int sortKey, int seq, Action<EntityManager, Dictionary<int, Entity>> cmd)> cmds;
            lock (Commands) cmds = Commands.OrderBy(c => c.sortKey).ThenBy(c => c.seq).ToList();
            foreach (var c in cmds) c.cmd(em, map);
        }

        public void Dispose()
        {
            Disposed = true;
            Commands.Clear();
            foreach (var p in TempBuffers) BufferHeader.Free((BufferHeader*)p);
            TempBuffers.Clear();
        }
    }

    public unsafe struct EntityCommandBuffer : IDisposable
    {
        internal EcbData _d;
        internal int _sortKey;

        public EntityCommandBuffer(Allocator label) : this(label, PlaybackPolicy.SinglePlayback) { }
        /// <summary>
        /// The allocator label is ignored in this stub: commands stay in managed lists until
        /// Dispose. In Unity, the allocator decides where the command buffer's memory comes from.
        /// </summary>
        public EntityCommandBuffer(Allocator label, PlaybackPolicy playbackPolicy)
        {
            _d = new EcbData { Policy = playbackPolicy };
            _sortKey = int.MaxValue;
        }

        EcbData D => _d ?? throw new InvalidOperationException("EntityCommandBuffer is not created");

        public bool IsCreated => _d != null && !_d.Disposed;
        public bool IsEmpty => _d == null || _d.Commands.Count == 0;

        public void Dispose() { _d?.Dispose(); }
        public void Playback(EntityManager mgr) => D.Playback(mgr);

        public ParallelWriter AsParallelWriter() => new ParallelWriter(D);

        internal static Entity R(Entity e, Dictionary<int, Entity> m) => EcbData.Resolve(e, m);

        public Entity CreateEntity() => CreateEntityAt(D, _sortKey, default);
        public Entity CreateEntity(EntityArchetype archetype) => CreateEntityAt(D, _sortKey, archetype);
        internal static Entity CreateEntityAt(EcbData d, int key, EntityArchetype archetype)
        {
            var e = d.NewDeferred();
            d.Add(key, (em, m) => m[e.Index] = archetype.Valid ? em.CreateEntity(archetype) : em.CreateEntity());
            return e;
        }

        public Entity Instantiate(Entity e) => InstantiateAt(D, _sortKey, e);
        internal static Entity InstantiateAt(EcbData d, int key, Entity src)
        {
            var e = d.NewDeferred();
            d.Add(key, (em, m) => m[e.Index] = em.Instantiate(R(src, m)));
            return e;
        }
        public void Instantiate(Entity e, NativeArray<Entity> entities)
        {
            for (int i = 0; i < entities.Length; i++) entities[i] = Instantiate(e);
        }

        public void DestroyEntity(Entity e) { var d = D; d.Add(_sortKey, (em, m) => em.DestroyEntity(R(e, m))); }
        public void DestroyEntity(NativeArray<Entity> entities) { for (int i = 0; i < entities.Length; i++) DestroyEntity(entities[i]); }
        /// <summary>
        /// The capture mode is ignored here: the query's entities are always listed when the
        /// command is recorded. In Unity, AtPlayback leaves the query to be matched at playback.
        /// The query overloads of AddComponent and RemoveComponent below ignore the mode the same
        /// way.
        /// </summary>
        public void DestroyEntity(EntityQuery query, EntityQueryCaptureMode queryCaptureMode = EntityQueryCaptureMode.AtRecord)
        {
            var list = query._d.EntityList();
            foreach (var e in list) DestroyEntity(e);
        }

        public void AddComponent<T>(Entity e) where T : unmanaged, IComponentData { D.Add(_sortKey, (em, m) => em.AddComponent<T>(R(e, m))); }
        public void AddComponent<T>(Entity e, T component) where T : unmanaged, IComponentData { D.Add(_sortKey, (em, m) => em.AddComponentData(R(e, m), EcbData.Patch(component, m))); }
        public void AddComponent(Entity e, ComponentType componentType) { D.Add(_sortKey, (em, m) => em.AddComponent(R(e, m), componentType)); }
        public void AddComponent(Entity e, ComponentTypeSet componentTypeSet) { D.Add(_sortKey, (em, m) => em.AddComponent(R(e, m), componentTypeSet)); }
        public void AddComponent<T>(NativeArray<Entity> entities) where T : unmanaged, IComponentData { for (int i = 0; i < entities.Length; i++) AddComponent<T>(entities[i]); }
        public void AddComponent<T>(NativeArray<Entity> entities, T component) where T : unmanaged, IComponentData { for (int i = 0; i < entities.Length; i++) AddComponent(entities[i], component); }
        public void AddComponent<T>(EntityQuery query, EntityQueryCaptureMode mode = EntityQueryCaptureMode.AtRecord) where T : unmanaged, IComponentData { foreach (var e in query._d.EntityList()) AddComponent<T>(e); }
        public void AddComponent<T>(EntityQuery query, T component, EntityQueryCaptureMode mode = EntityQueryCaptureMode.AtRecord) where T : unmanaged, IComponentData { foreach (var e in query._d.EntityList()) AddComponent(e, component); }
        public void AddComponent(EntityQuery query, ComponentType componentType, EntityQueryCaptureMode mode = EntityQueryCaptureMode.AtRecord) { foreach (var e in query._d.EntityList()) AddComponent(e, componentType); }

        public void SetComponent<T>(Entity e, T component) where T : unmanaged, IComponentData { D.Add(_sortKey, (em, m) => em.SetComponentData(R(e, m), EcbData.Patch(component, m))); }
        public void SetComponentEnabled<T>(Entity e, bool value) where T : unmanaged, IEnableableComponent { D.Add(_sortKey, (em, m) => em.SetComponentEnabled<T>(R(e, m), value)); }
        public void SetComponentEnabled(Entity e, ComponentType componentType, bool value) { D.Add(_sortKey, (em, m) => em.SetComponentEnabled(R(e, m), componentType, value)); }
        public void RemoveComponent<T>(Entity e) { D.Add(_sortKey, (em, m) => em.RemoveComponent<T>(R(e, m))); }
        public void RemoveComponent(Entity e, ComponentType componentType) { D.Add(_sortKey, (em, m) => em.RemoveComponent(R(e, m), componentType)); }
        public void RemoveComponent(Entity e, ComponentTypeSet componentTypeSet) { D.Add(_sortKey, (em, m) => em.RemoveComponent(R(e, m), componentTypeSet)); }
        public void RemoveComponent<T>(NativeArray<Entity> entities) { for (int i = 0; i < entities.Length; i++) RemoveComponent<T>(entities[i]); }
        public void RemoveComponent<T>(EntityQuery query, EntityQueryCaptureMode mode = EntityQueryCaptureMode.AtRecord) { foreach (var e in query._d.EntityList()) RemoveComponent<T>(e); }

        public void AddSharedComponent<T>(Entity e, T sharedComponent) where T : unmanaged, ISharedComponentData { D.Add(_sortKey, (em, m) => em.AddSharedComponentManaged(R(e, m), sharedComponent)); }
        public void AddSharedComponentManaged<T>(Entity e, T sharedComponent) where T : struct, ISharedComponentData { D.Add(_sortKey, (em, m) => em.AddSharedComponentManaged(R(e, m), sharedComponent)); }

        public void SetName(Entity e, FixedString64Bytes name) { var n = name.ToString(); D.Add(_sortKey, (em, m) => em.SetName(R(e, m), n)); }

        public DynamicBuffer<T> AddBuffer<T>(Entity e) where T : unmanaged, IBufferElementData => BufferAt<T>(D, _sortKey, e, true);
        public DynamicBuffer<T> SetBuffer<T>(Entity e) where T : unmanaged, IBufferElementData => BufferAt<T>(D, _sortKey, e, false);
        internal static DynamicBuffer<T> BufferAt<T>(EcbData d, int key, Entity e, bool add) where T : unmanaged, IBufferElementData
        {
            var h = BufferHeader.Alloc();
            lock (d.TempBuffers) d.TempBuffers.Add((IntPtr)h);
            var recorded = new DynamicBuffer<T>(h);
            d.Add(key, (em, m) =>
            {
                var target = R(e, m);
                if (add) em.AddComponent<T>(target);
                var b = em.GetBuffer<T>(target);
                b.CopyFrom(recorded);
                for (int i = 0; i < b.Length; i++) b[i] = EcbData.Patch(b[i], m);
            });
            return recorded;
        }
        public void AppendToBuffer<T>(Entity e, T element) where T : unmanaged, IBufferElementData { D.Add(_sortKey, (em, m) => em.GetBuffer<T>(R(e, m)).Add(EcbData.Patch(element, m))); }

        /// <summary>Records commands with a sort key; the package's version records from parallel jobs.</summary>
        public struct ParallelWriter
        {
            readonly EcbData _d;
            internal ParallelWriter(EcbData d) { _d = d; }
            EcbData D => _d ?? throw new InvalidOperationException("EntityCommandBuffer.ParallelWriter is not created");

            public Entity CreateEntity(int sortKey) => EntityCommandBuffer.CreateEntityAt(D, sortKey, default);
            public Entity CreateEntity(int sortKey, EntityArchetype archetype) => EntityCommandBuffer.CreateEntityAt(D, sortKey, archetype);
            public Entity Instantiate(int sortKey, Entity e) => EntityCommandBuffer.InstantiateAt(D, sortKey, e);
            public void DestroyEntity(int sortKey, Entity e) { D.Add(sortKey, (em, m) => em.DestroyEntity(R(e, m))); }
            public void AddComponent<T>(int sortKey, Entity e) where T : unmanaged, IComponentData { D.Add(sortKey, (em, m) => em.AddComponent<T>(R(e, m))); }
            public void AddComponent<T>(int sortKey, Entity e, T component) where T : unmanaged, IComponentData { D.Add(sortKey, (em, m) => em.AddComponentData(R(e, m), EcbData.Patch(component, m))); }
            public void AddComponent(int sortKey, Entity e, ComponentType componentType) { D.Add(sortKey, (em, m) => em.AddComponent(R(e, m), componentType)); }
            public void AddComponent(int sortKey, Entity e, ComponentTypeSet componentTypeSet) { D.Add(sortKey, (em, m) => em.AddComponent(R(e, m), componentTypeSet)); }
            public void SetComponent<T>(int sortKey, Entity e, T component) where T : unmanaged, IComponentData { D.Add(sortKey, (em, m) => em.SetComponentData(R(e, m), EcbData.Patch(component, m))); }
            public void SetComponentEnabled<T>(int sortKey, Entity e, bool value) where T : unmanaged, IEnableableComponent { D.Add(sortKey, (em, m) => em.SetComponentEnabled<T>(R(e, m), value)); }
            public void RemoveComponent<T>(int sortKey, Entity e) { D.Add(sortKey, (em, m) => em.RemoveComponent<T>(R(e, m))); }
            public void RemoveComponent(int sortKey, Entity e, ComponentType componentType) { D.Add(sortKey, (em, m) => em.RemoveComponent(R(e, m), componentType)); }
            public void AddSharedComponent<T>(int sortKey, Entity e, T sharedComponent) where T : unmanaged, ISharedComponentData { D.Add(sortKey, (em, m) => em.AddSharedComponentManaged(R(e, m), sharedComponent)); }
            public DynamicBuffer<T> AddBuffer<T>(int sortKey, Entity e) where T : unmanaged, IBufferElementData => EntityCommandBuffer.BufferAt<T>(D, sortKey, e, true);
            public DynamicBuffer<T> SetBuffer<T>(int sortKey, Entity e) where T : unmanaged, IBufferElementData => EntityCommandBuffer.BufferAt<T>(D, sortKey, e, false);
            public void AppendToBuffer<T>(int sortKey, Entity e, T element) where T : unmanaged, IBufferElementData { D.Add(sortKey, (em, m) => em.GetBuffer<T>(R(e, m)).Add(EcbData.Patch(element, m))); }
            public void SetName(int sortKey, Entity e, FixedString64Bytes name) { var n = name.ToString(); D.Add(sortKey, (em, m) => em.SetName(R(e, m), n)); }
        }
    }

    public enum EntityQueryCaptureMode { AtRecord, AtPlayback }

    /// <summary>Plays back, at its place in the update order, the command buffers made from it since its last update.</summary>
    public abstract class EntityCommandBufferSystem : SystemBase
    {
        internal readonly List<EntityCommandBuffer> _pending = new List<EntityCommandBuffer>();

        public EntityCommandBuffer CreateCommandBuffer()
        {
            var ecb = new EntityCommandBuffer(Allocator.TempJob, PlaybackPolicy.SinglePlayback);
            _pending.Add(ecb);
            return ecb;
        }

        /// <summary>
        /// This stub completes the producer job at once. In Unity, the handle is instead kept as a
        /// dependency that the system completes before it plays back its buffers.
        /// </summary>
        public void AddJobHandleForProducer(JobHandle producerJob) { producerJob.Complete(); }

        protected internal override void OnCreate() { }

        protected internal override void OnUpdate()
        {
            var list = _pending.ToArray();
            _pending.Clear();
            foreach (var ecb in list)
            {
                try
                {
                    if (ecb.IsCreated) ecb.Playback(EntityManager);
                }
                catch (Exception e) { UnityEngine.Debug.LogException(e); }
                finally { ecb.Dispose(); }
            }
        }

        protected internal override void OnDestroy()
        {
            foreach (var ecb in _pending) ecb.Dispose();
            _pending.Clear();
        }

        internal static EntityCommandBuffer CreateFor(int systemId, WorldUnmanaged world)
        {
            var s = SystemState.ById(systemId)?._instance as EntityCommandBufferSystem
                    ?? throw new InvalidOperationException("the command buffer system of this singleton no longer exists");
            return s.CreateCommandBuffer();
        }

        internal void RegisterSingleton<T>(T singleton) where T : unmanaged, IComponentData
        {
            EntityManager.CreateSingleton(singleton);
        }
    }

    public interface IECBSingleton { }

    [UpdateInGroup(typeof(InitializationSystemGroup), OrderFirst = true)]
    public partial class BeginInitializationEntityCommandBufferSystem : EntityCommandBufferSystem
    {
        public struct Singleton : IComponentData, IECBSingleton
        {
            internal int SystemId;
            public EntityCommandBuffer CreateCommandBuffer(WorldUnmanaged world) => CreateFor(SystemId, world);
        }
        protected internal override void OnCreate() { RegisterSingleton(new Singleton { SystemId = SystemHandle.m_Id }); }
    }

    [UpdateInGroup(typeof(InitializationSystemGroup), OrderLast = true)]
    public partial class EndInitializationEntityCommandBufferSystem : EntityCommandBufferSystem
    {
        public struct Singleton : IComponentData, IECBSingleton
        {
            internal int SystemId;
            public EntityCommandBuffer CreateCommandBuffer(WorldUnmanaged world) => CreateFor(SystemId, world);
        }
        protected internal override void OnCreate() { RegisterSingleton(new Singleton { SystemId = SystemHandle.m_Id }); }
    }

    [UpdateInGroup(typeof(SimulationSystemGroup), OrderFirst = true)]
    public partial class BeginSimulationEntityCommandBufferSystem : EntityCommandBufferSystem
    {
        public struct Singleton : IComponentData, IECBSingleton
        {
            internal int SystemId;
            public EntityCommandBuffer CreateCommandBuffer(WorldUnmanaged world) => CreateFor(SystemId, world);
        }
        protected internal override void OnCreate() { RegisterSingleton(new Singleton { SystemId = SystemHandle.m_Id }); }
    }

    [UpdateInGroup(typeof(SimulationSystemGroup), OrderLast = true)]
    public partial class EndSimulationEntityCommandBufferSystem : EntityCommandBufferSystem
    {
        public struct Singleton : IComponentData, IECBSingleton
        {
            internal int SystemId;
            public EntityCommandBuffer CreateCommandBuffer(WorldUnmanaged world) => CreateFor(SystemId, world);
        }
        protected internal override void OnCreate() { RegisterSingleton(new Singleton { SystemId = SystemHandle.m_Id }); }
    }

    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup), OrderFirst = true)]
    public partial class BeginFixedStepSimulationEntityCommandBufferSystem : EntityCommandBufferSystem
    {
        public struct Singleton : IComponentData, IECBSingleton
        {
            internal int SystemId;
            public EntityCommandBuffer CreateCommandBuffer(WorldUnmanaged world) => CreateFor(SystemId, world);
        }
        protected internal override void OnCreate() { RegisterSingleton(new Singleton { SystemId = SystemHandle.m_Id }); }
    }

    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup), OrderLast = true)]
    public partial class EndFixedStepSimulationEntityCommandBufferSystem : EntityCommandBufferSystem
    {
        public struct Singleton : IComponentData, IECBSingleton
        {
            internal int SystemId;
            public EntityCommandBuffer CreateCommandBuffer(WorldUnmanaged world) => CreateFor(SystemId, world);
        }
        protected internal override void OnCreate() { RegisterSingleton(new Singleton { SystemId = SystemHandle.m_Id }); }
    }

    [UpdateInGroup(typeof(VariableRateSimulationSystemGroup), OrderFirst = true)]
    public partial class BeginVariableRateSimulationEntityCommandBufferSystem : EntityCommandBufferSystem
    {
        public struct Singleton : IComponentData, IECBSingleton
        {
            internal int SystemId;
            public EntityCommandBuffer CreateCommandBuffer(WorldUnmanaged world) => CreateFor(SystemId, world);
        }
        protected internal override void OnCreate() { RegisterSingleton(new Singleton { SystemId = SystemHandle.m_Id }); }
    }

    [UpdateInGroup(typeof(VariableRateSimulationSystemGroup), OrderLast = true)]
    public partial class EndVariableRateSimulationEntityCommandBufferSystem : EntityCommandBufferSystem
    {
        public struct Singleton : IComponentData, IECBSingleton
        {
            internal int SystemId;
            public EntityCommandBuffer CreateCommandBuffer(WorldUnmanaged world) => CreateFor(SystemId, world);
        }
        protected internal override void OnCreate() { RegisterSingleton(new Singleton { SystemId = SystemHandle.m_Id }); }
    }

    [UpdateInGroup(typeof(PresentationSystemGroup), OrderFirst = true)]
    public partial class BeginPresentationEntityCommandBufferSystem : EntityCommandBufferSystem
    {
        public struct Singleton : IComponentData, IECBSingleton
        {
            internal int SystemId;
            public EntityCommandBuffer CreateCommandBuffer(WorldUnmanaged world) => CreateFor(SystemId, world);
        }
        protected internal override void OnCreate() { RegisterSingleton(new Singleton { SystemId = SystemHandle.m_Id }); }
    }
}
