// Stand-in for Unity Entities (SystemAPI): not the package; the package's source generator turns these
// calls into calls on the running system's state: here they read the system being updated.
using System;
using Unity.Core;

namespace Unity.Entities
{
    public static class SystemAPI
    {
        /// <summary>
        /// Resolved at run time from the system this thread is updating, where the package rewrites
        /// each call at compile time; called outside a system's create, update or destroy step, or
        /// from another thread, it throws here.
        /// </summary>
        static SystemState State => SystemState.Current
            ?? throw new InvalidOperationException("SystemAPI is only usable inside a system's OnCreate/OnUpdate/OnDestroy");
        static EntityManager EM => State.EntityManager;

        public static TimeData Time => State.World.Time;

        public static T GetSingleton<T>() where T : unmanaged, IComponentData => State.SingletonQuery(typeof(T)).GetSingleton<T>();
        public static RefRW<T> GetSingletonRW<T>() where T : unmanaged, IComponentData => State.SingletonQuery(typeof(T)).GetSingletonRW<T>();
        public static Entity GetSingletonEntity<T>() => State.SingletonQuery(typeof(T)).GetSingletonEntity();
        public static void SetSingleton<T>(T value) where T : unmanaged, IComponentData => State.SingletonQuery(typeof(T)).SetSingleton(value);
        public static bool TryGetSingleton<T>(out T value) where T : unmanaged, IComponentData => State.SingletonQuery(typeof(T)).TryGetSingleton(out value);
        public static bool TryGetSingletonRW<T>(out RefRW<T> value) where T : unmanaged, IComponentData => State.SingletonQuery(typeof(T)).TryGetSingletonRW(out value);
        public static bool TryGetSingletonEntity<T>(out Entity value) => State.SingletonQuery(typeof(T)).TryGetSingletonEntity<T>(out value);

        public static ComponentLookup<T> GetComponentLookup<T>(bool isReadOnly = false) where T : unmanaged, IComponentData => State.GetComponentLookup<T>(isReadOnly);
        public static BufferLookup<T> GetBufferLookup<T>(bool isReadOnly = false) where T : unmanaged, IBufferElementData => State.GetBufferLookup<T>(isReadOnly);
        public static ComponentTypeHandle<T> GetComponentTypeHandle<T>(bool isReadOnly = false) where T : unmanaged, IComponentData => State.GetComponentTypeHandle<T>(isReadOnly);
        public static BufferTypeHandle<T> GetBufferTypeHandle<T>(bool isReadOnly = false) where T : unmanaged, IBufferElementData => State.GetBufferTypeHandle<T>(isReadOnly);
        public static SharedComponentTypeHandle<T> GetSharedComponentTypeHandle<T>() where T : struct, ISharedComponentData => State.GetSharedComponentTypeHandle<T>();
        public static EntityTypeHandle GetEntityTypeHandle() => State.GetEntityTypeHandle();

        public static bool Exists(Entity entity) => EM.Exists(entity);
        public static bool HasComponent<T>(Entity entity) where T : unmanaged, IComponentData => EM.HasComponent<T>(entity);
        public static T GetComponent<T>(Entity entity) where T : unmanaged, IComponentData => EM.GetComponentData<T>(entity);
        public static void SetComponent<T>(Entity entity, T component) where T : unmanaged, IComponentData => EM.SetComponentData(entity, component);
        public static bool HasBuffer<T>(Entity entity) where T : unmanaged, IBufferElementData => EM.HasComponent<T>(entity);
        public static DynamicBuffer<T> GetBuffer<T>(Entity entity) where T : unmanaged, IBufferElementData => EM.GetBuffer<T>(entity);
        public static bool IsComponentEnabled<T>(Entity entity) where T : unmanaged, IEnableableComponent => EM.IsComponentEnabled<T>(entity);
        public static void SetComponentEnabled<T>(Entity entity, bool value) where T : unmanaged, IEnableableComponent => EM.SetComponentEnabled<T>(entity, value);
    }
}
