// Stand-in for Unity Entities (Baker<T>, IBaker, TransformUsageFlags, baking attributes): not the package;
// baking runs in the editor, not in a player: a baker here adds what it is asked to an EntityManager
// (the default world's unless one is given) when someone calls it.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Entities
{
    [Flags]
    public enum TransformUsageFlags
    {
        None = 0,
        Renderable = 1,
        Dynamic = 2,
        WorldSpace = 4,
        NonUniformScale = 8,
        ManualOverride = 16,
    }

    [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Class)]
    public sealed class BakingTypeAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Class)]
    public sealed class TemporaryBakingTypeAttribute : Attribute { }

    public abstract class IBaker
    {
        internal EntityManager _em;
        internal Component _authoring;
        internal readonly Dictionary<int, Entity> _entities = new Dictionary<int, Entity>();

        internal EntityManager EM
        {
            get
            {
                if (_em._s == null)
                {
                    var w = World.DefaultGameObjectInjectionWorld ?? throw new InvalidOperationException("Baking needs a world");
                    _em = w.EntityManager;
                }
                return _em;
            }
        }

        internal abstract Type AuthoringType { get; }
        internal abstract void InvokeBake(Component authoring);

        public Entity GetEntity(TransformUsageFlags flags) => GetEntity(_authoring != null ? _authoring.gameObject : null, flags);
        public Entity GetEntity(Component authoring, TransformUsageFlags flags) => GetEntity(authoring != null ? authoring.gameObject : null, flags);
        /// <summary>
        /// The flags are ignored in this stub, so no transform components are added; the package
        /// uses them to decide which transform components the entity receives.
        /// </summary>
        public Entity GetEntity(GameObject authoring, TransformUsageFlags flags)
        {
            int id = authoring != null ? authoring.GetInstanceID() : 0;
            if (!_entities.TryGetValue(id, out var e) || !EM.Exists(e))
            {
                e = EM.CreateEntity();
                _entities[id] = e;
            }
            return e;
        }

        public void AddComponent<T>(Entity entity) where T : unmanaged, IComponentData => EM.AddComponent<T>(entity);
        public void AddComponent<T>(Entity entity, in T component) where T : unmanaged, IComponentData => EM.AddComponentData(entity, component);
        public void AddComponent(Entity entity, ComponentType componentType) => EM.AddComponent(entity, componentType);
        public void AddComponent(Entity entity, in ComponentTypeSet componentTypeSet) => EM.AddComponent(entity, componentTypeSet);
        public void SetComponent<T>(Entity entity, in T component) where T : unmanaged, IComponentData => EM.SetComponentData(entity, component);
        public void SetComponentEnabled<T>(Entity entity, bool enabled) where T : unmanaged, IEnableableComponent => EM.SetComponentEnabled<T>(entity, enabled);
        public DynamicBuffer<T> AddBuffer<T>(Entity entity) where T : unmanaged, IBufferElementData => EM.AddBuffer<T>(entity);
        public DynamicBuffer<T> SetBuffer<T>(Entity entity) where T : unmanaged, IBufferElementData
        {
            var b = EM.GetBuffer<T>(entity);
            b.Clear();
            return b;
        }
        public void AppendToBuffer<T>(Entity entity, T element) where T : unmanaged, IBufferElementData => EM.GetBuffer<T>(entity).Add(element);
        public void AddSharedComponent<T>(Entity entity, T component) where T : unmanaged, ISharedComponentData => EM.AddSharedComponent(entity, component);
        public void AddSharedComponentManaged<T>(Entity entity, T component) where T : struct, ISharedComponentData => EM.AddSharedComponentManaged(entity, component);

        public T GetComponent<T>() where T : Component => _authoring != null ? _authoring.GetComponent<T>() : null;
        public T GetComponent<T>(Component component) where T : Component => component != null ? component.GetComponent<T>() : null;
        public T GetComponent<T>(GameObject gameObject) where T : Component => gameObject != null ? gameObject.GetComponent<T>() : null;
        /// <summary>
        /// This stub only hands the object back and records no dependency; the package registers it
        /// so that the baker runs again when that object changes.
        /// </summary>
        public T DependsOn<T>(T dependency) where T : UnityEngine.Object => dependency;
        public string GetName() => _authoring != null ? _authoring.name : "";
        public bool IsActive() => _authoring != null && _authoring.gameObject.activeInHierarchy;
    }

    public abstract class Baker<TAuthoringType> : IBaker where TAuthoringType : Component
    {
        public abstract void Bake(TAuthoringType authoring);
        internal override Type AuthoringType => typeof(TAuthoringType);
        internal override void InvokeBake(Component authoring) => Bake((TAuthoringType)authoring);
    }
}
