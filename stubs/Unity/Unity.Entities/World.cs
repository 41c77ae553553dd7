// Stand-in for Unity Entities (World, WorldUnmanaged): not the package; a world owns its entities, its
// systems and its time.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Core;

namespace Unity.Entities
{
    public class World : IDisposable
    {
        static readonly List<World> s_All = new List<World>();
        public static World DefaultGameObjectInjectionWorld { get; set; }

        internal readonly EntityStore _store;
        internal TimeData _time;
        readonly Stack<TimeData> _timeStack = new Stack<TimeData>();
        internal readonly List<SystemState> _systemStates = new List<SystemState>();
        readonly Dictionary<Type, SystemState> _byType = new Dictionary<Type, SystemState>();
        static int s_NextSequence = 1;

        public World(string name, WorldFlags flags = WorldFlags.Simulation)
        {
            Name = name;
            Flags = flags;
            SequenceNumber = (ulong)s_NextSequence++;
            _store = new EntityStore(this);
            IsCreated = true;
            s_All.Add(this);
        }

        public string Name { get; }
        public WorldFlags Flags { get; }
        public ulong SequenceNumber { get; }
        public bool IsCreated { get; private set; }
        public bool QuitUpdate { get; set; }
        public float MaximumDeltaTime { get; set; } = 1.0f / 3.0f;
        public EntityManager EntityManager => new EntityManager(IsCreated ? _store : null);
        public WorldUnmanaged Unmanaged => new WorldUnmanaged(this);
        public ref TimeData Time => ref _time;
        public IReadOnlyList<ComponentSystemBase> Systems => _systemStates.Select(s => s._instance as ComponentSystemBase).Where(s => s != null).ToList();

        public override string ToString() => Name;

        public void SetTime(TimeData newTimeData) => _time = newTimeData;
        public void PushTime(TimeData newTimeData) { _timeStack.Push(_time); _time = newTimeData; }
        public void PopTime() { if (_timeStack.Count > 0) _time = _timeStack.Pop(); }

        // ---- systems
        internal SystemState StateOf(Type t) => _byType.TryGetValue(t, out var s) && !s._destroyed ? s : null;

        internal SystemState CreateSystemInternal(Type type)
        {
            var state = AllocateSystemInternal(type);
            state.Create();
            return state;
        }

        /// <summary>Makes the system's instance and record and registers it, without calling its OnCreate.</summary>
        SystemState AllocateSystemInternal(Type type)
        {
            if (!IsCreated) throw new InvalidOperationException("World is disposed");
            var state = new SystemState(this, type);
            object instance;
            if (typeof(SystemBase).IsAssignableFrom(type))
            {
                var sb = (SystemBase)Activator.CreateInstance(type, true);
                sb.m_State = state;
                instance = sb;
            }
            else if (typeof(ISystem).IsAssignableFrom(type) && type.IsValueType)
                instance = Activator.CreateInstance(type);
            else throw new ArgumentException($"{type} is neither an ISystem struct nor a SystemBase class");
            state._instance = instance;
            state.InitSelf();
            _systemStates.Add(state);
            if (!_byType.ContainsKey(type) || _byType[type]._destroyed) _byType[type] = state;
            return state;
        }

        internal SystemState GetOrCreate(Type type) => StateOf(type) ?? CreateSystemInternal(type);

        /// <summary>
        /// As the package creates a world's systems: every system is allocated first (so each OnCreate finds the
        /// others, created or not, by GetExistingSystem), then each OnCreate runs in the given order; an exception is
        /// logged and the next system goes on. Returns the systems that exist, in the given order.
        /// </summary>
        internal List<SystemState> GetOrCreateSystemsAndLogException(IReadOnlyList<Type> types)
        {
            var states = new List<SystemState>();
            var allocated = new HashSet<SystemState>();
            foreach (var t in types)
            {
                try
                {
                    var s = StateOf(t);
                    if (s == null) { s = AllocateSystemInternal(t); allocated.Add(s); }
                    if (!states.Contains(s)) states.Add(s);
                }
                catch (Exception e) { UnityEngine.Debug.LogException(e is System.Reflection.TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : e); }
            }
            foreach (var s in states)
            {
                if (!allocated.Contains(s) || s._created || s._destroyed) continue;
                try { s.Create(); }
                catch (Exception e) { UnityEngine.Debug.LogException(e); }
            }
            return states;
        }

        public T GetExistingSystemManaged<T>() where T : SystemBase => StateOf(typeof(T))?._instance as T;
        public SystemBase GetExistingSystemManaged(Type type) => StateOf(type)?._instance as SystemBase;
        public T GetOrCreateSystemManaged<T>() where T : SystemBase => (T)GetOrCreate(typeof(T))._instance;
        public SystemBase GetOrCreateSystemManaged(Type type) => (SystemBase)GetOrCreate(type)._instance;

        public SystemHandle GetExistingSystem<T>() => StateOf(typeof(T))?.SystemHandle ?? default;
        public SystemHandle GetExistingSystem(Type type) => StateOf(type)?.SystemHandle ?? default;
        public SystemHandle CreateSystem<T>() => CreateSystemInternal(typeof(T)).SystemHandle;
        public SystemHandle CreateSystem(Type type) => CreateSystemInternal(type).SystemHandle;

        void DestroySystemState(SystemState state)
        {
            if (state == null || state._destroyed) return;
            foreach (var g in _systemStates.Select(s => s._instance).OfType<ComponentSystemGroup>())
                g._systems.Remove(state);
            state.Destroy();
            _systemStates.Remove(state);
            if (_byType.TryGetValue(state._type, out var s2) && s2 == state) _byType.Remove(state._type);
        }

        public void Update()
        {
            GetExistingSystemManaged<InitializationSystemGroup>()?.Update();
            GetExistingSystemManaged<SimulationSystemGroup>()?.Update();
            GetExistingSystemManaged<PresentationSystemGroup>()?.Update();
        }

        public NativeArray<SystemHandle> GetAllSystems(Allocator allocator = Allocator.Temp) =>
            Natives.ToArray(_systemStates.Select(s => s.SystemHandle).ToList(), allocator);

        public void DestroyAllSystemsAndLogException()
        {
            foreach (var s in _systemStates.ToArray().Reverse())
            {
                try { s.Destroy(); } catch (Exception e) { UnityEngine.Debug.LogException(e); }
            }
            _systemStates.Clear();
            _byType.Clear();
        }

        public void Dispose()
        {
            // Disposing a world that is already disposed returns quietly in this stub, unlike
            // Unity, which throws an ArgumentException.
            if (!IsCreated) return;
            if (ScriptBehaviourUpdateOrder.s_Worlds.Contains(this)) ScriptBehaviourUpdateOrder.RemoveWorldFromCurrentPlayerLoop(this);
            DestroyAllSystemsAndLogException();
            _store.DestroyAll();
            _store.ReleaseQueries();
            IsCreated = false;
            s_All.Remove(this);
            if (DefaultGameObjectInjectionWorld == this) DefaultGameObjectInjectionWorld = null;
        }

        public static void DisposeAllWorlds()
        {
            foreach (var w in s_All.ToArray()) w.Dispose();
        }
    }

    public struct WorldUnmanaged
    {
        readonly World _w;
        internal WorldUnmanaged(World w) { _w = w; }
        public bool IsCreated => _w != null && _w.IsCreated;
        public EntityManager EntityManager => _w.EntityManager;
        public ref TimeData Time => ref _w._time;
        public string Name => _w.Name;
        public WorldFlags Flags => _w.Flags;
        public ulong SequenceNumber => _w.SequenceNumber;
        public float MaximumDeltaTime => _w.MaximumDeltaTime;
        internal World World => _w;

        public ref T GetUnsafeSystemRef<T>(SystemHandle id) where T : struct, ISystem
        {
            var s = id.State ?? throw new InvalidOperationException("System handle is not valid");
            return ref Unsafe.Unbox<T>(s._instance);
        }
        public SystemHandle GetExistingUnmanagedSystem<T>() where T : struct, ISystem => _w.GetExistingSystem<T>();
        public SystemHandle GetExistingUnmanagedSystem(Type t) => _w.GetExistingSystem(t);
        public SystemHandle GetExistingSystem<T>() => _w.GetExistingSystem<T>();
        public ref SystemState ResolveSystemStateRef(SystemHandle id) => ref id.State.CheckedStateRef;
        public SystemState ResolveSystemState(SystemHandle id) => id.State;
    }
}
