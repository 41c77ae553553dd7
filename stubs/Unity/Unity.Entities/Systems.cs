// Stand-in for Unity Entities (ISystem, SystemState, SystemBase, SystemHandle): not the package; a
// system's state record, its update rules (enabled, RequireForUpdate, start/stop) and the calls
// systems make on it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Collections;
using Unity.Core;
using Unity.Jobs;

namespace Unity.Entities
{
    public interface ISystem
    {
        void OnCreate(ref SystemState state) { }
        void OnUpdate(ref SystemState state) { }
        void OnDestroy(ref SystemState state) { }
    }

    public interface ISystemStartStop
    {
        void OnStartRunning(ref SystemState state);
        void OnStopRunning(ref SystemState state);
    }

    public interface ISystemCompilerGenerated
    {
        void OnCreateForCompiler(ref SystemState state) { }
    }

    public struct SystemHandle : IEquatable<SystemHandle>, IComparable<SystemHandle>
    {
        internal int m_Id;
        internal SystemHandle(int id) { m_Id = id; }
        public static SystemHandle Null => default;
        internal SystemState State => SystemState.ById(m_Id);
        /// <summary>Updates the system now (as its group would).</summary>
        public void Update(WorldUnmanaged world) => State?.Update();
        public bool Equals(SystemHandle other) => m_Id == other.m_Id;
        public override bool Equals(object obj) => obj is SystemHandle h && h.m_Id == m_Id;
        public override int GetHashCode() => m_Id;
        public int CompareTo(SystemHandle other) => m_Id.CompareTo(other.m_Id);
        public static bool operator ==(SystemHandle a, SystemHandle b) => a.m_Id == b.m_Id;
        public static bool operator !=(SystemHandle a, SystemHandle b) => a.m_Id != b.m_Id;
        public override string ToString() => m_Id == 0 ? "SystemHandle.Null" : $"SystemHandle({State?.DebugName})";
    }

    /// <summary>A system's record in its world (a class here; the package's is a struct passed by ref).</summary>
    public sealed class SystemState
    {
        /// <summary>
        /// One list shared by every world in the process; slot 0 stays null so a default handle
        /// finds nothing, and entries are never removed, even after Destroy. The package's handle
        /// also records its world, which the ids here do not.
        /// </summary>
        static readonly List<SystemState> s_All = new List<SystemState> { null };
        internal static SystemState ById(int id) { lock (s_All) return id > 0 && id < s_All.Count ? s_All[id] : null; }

        [ThreadStatic] internal static SystemState Current;

        internal readonly World _world;
        internal readonly Type _type;
        internal object _instance;          // boxed ISystem or the SystemBase
        internal readonly int _id;
        internal readonly List<EntityQuery> _queries = new List<EntityQuery>();
        internal readonly List<EntityQuery> _required = new List<EntityQuery>();
        internal readonly List<EntityQuery[]> _requiredAny = new List<EntityQuery[]>();
        internal bool _previouslyRan;
        internal bool _requireMatching;
        internal bool _created;
        internal bool _destroyed;

        internal SystemState(World world, Type type)
        {
            _world = world;
            _type = type;
            lock (s_All) { _id = s_All.Count; s_All.Add(this); }
            _requireMatching = type.GetCustomAttribute<RequireMatchingQueriesForUpdateAttribute>(true) != null;
        }

        public World World => _world;
        public WorldUnmanaged WorldUnmanaged => _world.Unmanaged;
        public EntityManager EntityManager => _world.EntityManager;
        public SystemHandle SystemHandle => new SystemHandle(_id);
        public bool Enabled { get; set; } = true;
        public JobHandle Dependency { get; set; }
        public uint LastSystemVersion { get; internal set; }
        public uint GlobalSystemVersion => _world._store.GlobalSystemVersion;
        public string DebugName => _type.Name;
        public Type Type => _type;
        public ref TimeData Time => ref _world._time;
        public ref SystemState CheckedStateRef => ref _self;
        SystemState _self;
        internal void InitSelf() { _self = this; }

        public void CompleteDependency() { Dependency.Complete(); }

        internal readonly Dictionary<Type, QueryData> _jobQueries = new Dictionary<Type, QueryData>();
        internal QueryData JobQuery(Type jobType, EntityQueryDesc desc)
        {
            if (!_jobQueries.TryGetValue(jobType, out var q))
            {
                q = new QueryData(_world._store, new[] { desc }) { Owner = this };
                _jobQueries.Add(jobType, q);
            }
            return q;
        }

        internal readonly Dictionary<MethodInfo, QueryData> _forEachQueries = new Dictionary<MethodInfo, QueryData>();
        internal QueryData ForEachQuery(MethodInfo lambda, EntityQueryDesc desc)
        {
            if (!_forEachQueries.TryGetValue(lambda, out var q))
            {
                q = new QueryData(_world._store, new[] { desc }) { Owner = this };
                _forEachQueries.Add(lambda, q);
            }
            return q;
        }

        internal readonly Dictionary<Type, EntityQuery> _singletonQueries = new Dictionary<Type, EntityQuery>();
        internal EntityQuery SingletonQuery(Type t)
        {
            if (!_singletonQueries.TryGetValue(t, out var q))
            {
                q = EntityManager.CreateEntityQuery(new EntityQueryDesc { All = new[] { ComponentType.ReadOnly(t) } });
                q._d.Owner = this;
                _singletonQueries.Add(t, q);
            }
            return q;
        }

        // ---- queries
        static string Key(EntityQueryDesc[] descs) => string.Join("|", descs.Select(d =>
            string.Join(";", new[] { d.All, d.Any, d.None, d.Disabled, d.Absent, d.Present }.Select(list =>
                string.Join(",", (list ?? Array.Empty<ComponentType>()).Select(c => c.TypeIndex.Value * 4 + (int)c.AccessModeType).OrderBy(x => x))))
            + ";" + (int)d.Options));

        readonly Dictionary<string, EntityQuery> _queryByKey = new Dictionary<string, EntityQuery>();

        /// <summary>A system asking twice for the same query gets the same one, as in the package.</summary>
        internal EntityQuery AddQuery(EntityQueryDesc[] descs)
        {
            var key = Key(descs);
            if (_queryByKey.TryGetValue(key, out var existing) && existing.IsCreated) return existing;
            var q = EntityManager.CreateEntityQuery(descs);
            _queryByKey[key] = q;
            q._d.Owner = this;
            _queries.Add(q);
            return q;
        }
        public EntityQuery GetEntityQuery(params ComponentType[] componentTypes) => AddQuery(new[] { new EntityQueryDesc { All = componentTypes } });
        public EntityQuery GetEntityQuery(params EntityQueryDesc[] queryDesc) => AddQuery(queryDesc);
        public EntityQuery GetEntityQuery(EntityQueryDesc queryDesc) => AddQuery(new[] { queryDesc });
        public EntityQuery GetEntityQuery(in EntityQueryBuilder builder) => AddQuery(builder.Descs());
        /// <summary>The game passes a query already built on this state; it is returned as it is.</summary>
        public EntityQuery GetEntityQuery(EntityQuery query) => query;
        public EntityQuery GetEntityQuery(NativeArray<ComponentType> componentTypes)
        {
            var a = new ComponentType[componentTypes.Length];
            for (int i = 0; i < a.Length; i++) a[i] = componentTypes[i];
            return GetEntityQuery(a);
        }

        public void RequireForUpdate(EntityQuery query) => _required.Add(query);
        public void RequireForUpdate<T>() => _required.Add(AddQuery(new[] { new EntityQueryDesc { All = new[] { ComponentType.ReadOnly<T>() } } }));
        public void RequireAnyForUpdate(params EntityQuery[] queries) => _requiredAny.Add(queries);
        public void RequireAnyForUpdate(NativeArray<EntityQuery> queries)
        {
            var a = new EntityQuery[queries.Length];
            for (int i = 0; i < a.Length; i++) a[i] = queries[i];
            _requiredAny.Add(a);
        }

        public bool ShouldRunSystem()
        {
            if (_required.Count > 0 || _requiredAny.Count > 0)
            {
                foreach (var q in _required) if (q.IsEmptyIgnoreFilter) return false;
                foreach (var any in _requiredAny) if (any.All(q => q.IsEmptyIgnoreFilter)) return false;
                return true;
            }
            if (_requireMatching && _queries.Count > 0) return _queries.Any(q => !q.IsEmptyIgnoreFilter);
            return true;
        }

        // ---- handles and lookups
        public ComponentLookup<T> GetComponentLookup<T>(bool isReadOnly = false) where T : unmanaged, IComponentData => EntityManager.GetComponentLookup<T>(isReadOnly);
        public BufferLookup<T> GetBufferLookup<T>(bool isReadOnly = false) where T : unmanaged, IBufferElementData => EntityManager.GetBufferLookup<T>(isReadOnly);
        public ComponentTypeHandle<T> GetComponentTypeHandle<T>(bool isReadOnly = false) where T : unmanaged, IComponentData => EntityManager.GetComponentTypeHandle<T>(isReadOnly);
        public BufferTypeHandle<T> GetBufferTypeHandle<T>(bool isReadOnly = false) where T : unmanaged, IBufferElementData => EntityManager.GetBufferTypeHandle<T>(isReadOnly);
        public SharedComponentTypeHandle<T> GetSharedComponentTypeHandle<T>() where T : struct, ISharedComponentData => EntityManager.GetSharedComponentTypeHandle<T>();
        public EntityTypeHandle GetEntityTypeHandle() => EntityManager.GetEntityTypeHandle();

        // ---- lifecycle, driven by the world
        internal void Create()
        {
            InitSelf();
            LastSystemVersion = 0;
            var prev = Current;
            Current = this;
            try
            {
                if (_instance is SystemBase sb) { sb.CallOnCreateForCompiler(); sb.OnCreate(); }
                else if (_instance is ISystem s)
                {
                    if (_instance is ISystemCompilerGenerated g) g.OnCreateForCompiler(ref _self);
                    s.OnCreate(ref _self);
                }
            }
            finally { Current = prev; }
            _created = true;
        }

        internal void Update()
        {
            if (_destroyed) return;
            bool run = Enabled && ShouldRunSystem();
            var prev = Current;
            Current = this;
            try
            {
                if (!run)
                {
                    if (_previouslyRan)
                    {
                        _previouslyRan = false;
                        if (_instance is SystemBase sb0) sb0.OnStopRunning();
                        else if (_instance is ISystemStartStop ss0) ss0.OnStopRunning(ref _self);
                    }
                    return;
                }
                _world._store.GlobalSystemVersion++;
                if (!_previouslyRan)
                {
                    _previouslyRan = true;
                    if (_instance is SystemBase sb1) sb1.OnStartRunning();
                    else if (_instance is ISystemStartStop ss1) ss1.OnStartRunning(ref _self);
                }
                if (_instance is SystemBase sb) sb.OnUpdate();
                else if (_instance is ISystem s) s.OnUpdate(ref _self);
                // Each system's jobs are completed as soon as its update ends, where the package
                // hands the dependency on to later systems without waiting for it.
                Dependency.Complete();
            }
            finally
            {
                if (run) LastSystemVersion = _world._store.GlobalSystemVersion; // as the package: only a system that ran
                Current = prev;
            }
        }

        internal void Destroy()
        {
            if (_destroyed) return;
            var prev = Current;
            Current = this;
            try
            {
                if (_previouslyRan)
                {
                    _previouslyRan = false;
                    if (_instance is SystemBase sb0) sb0.OnStopRunning();
                    else if (_instance is ISystemStartStop ss0) ss0.OnStopRunning(ref _self);
                }
                if (_instance is SystemBase sb) sb.OnDestroy();
                else if (_instance is ISystem s) s.OnDestroy(ref _self);
            }
            finally
            {
                Current = prev;
                _destroyed = true;
                foreach (var q in _queries) q.Dispose();
            }
        }
    }

    public abstract class SystemBase : ComponentSystemBase
    {
        internal SystemState m_State;

        public World World => m_State?.World;
        public EntityManager EntityManager => m_State.EntityManager;
        public ref SystemState CheckedStateRef => ref m_State.CheckedStateRef;
        public SystemHandle SystemHandle => m_State.SystemHandle;
        public bool Enabled { get => m_State.Enabled; set => m_State.Enabled = value; }
        public JobHandle Dependency { get => m_State.Dependency; set => m_State.Dependency = value; }
        public uint LastSystemVersion => m_State.LastSystemVersion;
        public uint GlobalSystemVersion => m_State.GlobalSystemVersion;
        public WorldUnmanaged WorldUnmanaged => World.Unmanaged;

        protected internal virtual void OnCreate() { }
        protected internal virtual void OnStartRunning() { }
        protected internal virtual void OnStopRunning() { }
        protected internal virtual void OnDestroy() { }
        protected internal abstract void OnUpdate();
        protected virtual void OnCreateForCompiler() { }
        internal void CallOnCreateForCompiler() => OnCreateForCompiler();

        public virtual void Update() => m_State.Update();
        public bool ShouldRunSystem() => m_State.ShouldRunSystem();
        protected void CompleteDependency() => m_State.CompleteDependency();

        protected internal EntityQuery GetEntityQuery(params ComponentType[] componentTypes) => m_State.GetEntityQuery(componentTypes);
        protected internal EntityQuery GetEntityQuery(params EntityQueryDesc[] queryDesc) => m_State.GetEntityQuery(queryDesc);
        protected internal EntityQuery GetEntityQuery(in EntityQueryBuilder builder) => m_State.GetEntityQuery(builder);
        protected void RequireForUpdate(EntityQuery query) => m_State.RequireForUpdate(query);
        protected void RequireForUpdate<T>() => m_State.RequireForUpdate<T>();
        protected void RequireAnyForUpdate(params EntityQuery[] queries) => m_State.RequireAnyForUpdate(queries);

        public ComponentLookup<T> GetComponentLookup<T>(bool isReadOnly = false) where T : unmanaged, IComponentData => m_State.GetComponentLookup<T>(isReadOnly);
        public BufferLookup<T> GetBufferLookup<T>(bool isReadOnly = false) where T : unmanaged, IBufferElementData => m_State.GetBufferLookup<T>(isReadOnly);
        /// <summary>The package's lambda job over entities (source-generated there; run here when scheduled).</summary>
        protected ForEachLambdaJobDescription Entities => new ForEachLambdaJobDescription(this);
        public ComponentTypeHandle<T> GetComponentTypeHandle<T>(bool isReadOnly = false) where T : unmanaged, IComponentData => m_State.GetComponentTypeHandle<T>(isReadOnly);
        public BufferTypeHandle<T> GetBufferTypeHandle<T>(bool isReadOnly = false) where T : unmanaged, IBufferElementData => m_State.GetBufferTypeHandle<T>(isReadOnly);
        public SharedComponentTypeHandle<T> GetSharedComponentTypeHandle<T>() where T : struct, ISharedComponentData => m_State.GetSharedComponentTypeHandle<T>();
        public EntityTypeHandle GetEntityTypeHandle() => m_State.GetEntityTypeHandle();

        // The package's SystemBase data shortcuts.
        public T GetComponent<T>(Entity entity) where T : unmanaged, IComponentData => EntityManager.GetComponentData<T>(entity);
        public void SetComponent<T>(Entity entity, T component) where T : unmanaged, IComponentData => EntityManager.SetComponentData(entity, component);
        public bool HasComponent<T>(Entity entity) where T : unmanaged, IComponentData => EntityManager.HasComponent<T>(entity);
        /// <summary>
        /// isReadOnly is ignored, so the buffer is writable whichever value is passed; in the
        /// package, true gives read-only access.
        /// </summary>
        public DynamicBuffer<T> GetBuffer<T>(Entity entity, bool isReadOnly = false) where T : unmanaged, IBufferElementData => EntityManager.GetBuffer<T>(entity);
        public bool HasBuffer<T>(Entity entity) where T : unmanaged, IBufferElementData => EntityManager.HasComponent<T>(entity);
    }

    /// <summary>Decides how many times a group runs its systems in one update.</summary>
    public interface IRateManager
    {
        bool ShouldGroupUpdate(ComponentSystemGroup group);
        float Timestep { get; set; }
    }

    public static class RateUtils
    {
        /// <summary>Runs the group at a fixed step as many times as the elapsed time needs (capped).</summary>
        public unsafe class FixedRateCatchUpManager : IRateManager
        {
            public const float MinFixedDeltaTime = 0.0001f;
            public const float MaxFixedDeltaTime = 10.0f;
            float _timestep;
            double _lastFixedUpdateTime;
            long _fixedUpdateCount;
            bool _didPushTime;
            double _maxFinalElapsedTime;

            public FixedRateCatchUpManager(float fixedDeltaTime) { Timestep = fixedDeltaTime; }

            public float Timestep
            {
                get => _timestep;
                set => _timestep = Math.Min(Math.Max(value, MinFixedDeltaTime), MaxFixedDeltaTime);
            }

            public bool ShouldGroupUpdate(ComponentSystemGroup group)
            {
                if (_didPushTime) group.World.PopTime();
                else _maxFinalElapsedTime = _lastFixedUpdateTime + group.World.MaximumDeltaTime;
                var timeToLastUpdate = Math.Min(_maxFinalElapsedTime, group.World.Time.ElapsedTime);
                if (_fixedUpdateCount > 0)
                {
                    if (timeToLastUpdate - _lastFixedUpdateTime >= _timestep) _lastFixedUpdateTime += _timestep;
                    else { _didPushTime = false; return false; }
                }
                _fixedUpdateCount++;
                group.World.PushTime(new TimeData(_lastFixedUpdateTime, _timestep));
                _didPushTime = true;
                return true;
            }
        }

        /// <summary>Runs the group once every given number of milliseconds.</summary>
        public class VariableRateManager : IRateManager
        {
            readonly float _rate;
            double _last = double.NegativeInfinity;
            bool _didPushTime;
            /// <summary>
            /// pushTime is ignored: ShouldGroupUpdate always pushes the group's time, where the
            /// package leaves the world's time alone when it is false.
            /// </summary>
            public VariableRateManager(uint minUpdateRateMS = 66, bool pushTime = true) { _rate = minUpdateRateMS / 1000f; }
            public float Timestep { get => _rate; set { } }
            public bool ShouldGroupUpdate(ComponentSystemGroup group)
            {
                if (_didPushTime) { group.World.PopTime(); _didPushTime = false; return false; }
                var now = group.World.Time.ElapsedTime;
                if (now - _last < _rate) return false;
                var dt = double.IsNegativeInfinity(_last) ? group.World.Time.DeltaTime : (float)(now - _last);
                _last = now;
                group.World.PushTime(new TimeData(now, dt));
                _didPushTime = true;
                return true;
            }
        }
    }
}
