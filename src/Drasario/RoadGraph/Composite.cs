/*
 * Groups child components into one IComponent, so composites can nest and be driven by a single
 * ComponentContainer. Every lifecycle call goes to the children in list order and then to the
 * composite's own protected hook. The flags _awaked, _enabled and _created record which phases
 * have already run. They stop Awake and creation from repeating on the guarded paths, and they let
 * a child added later catch up on Awake, OnEnable and Start. The child list is serialized, and
 * after deserialization any null entries are pruned before the OnAfterDeserialize hook runs.
 */
using System;
using System.Collections.Generic;
using Drasario.Dtd;
using Drasario.Serialization;
using UnityEngine;
using Drasario.Common;

namespace Drasario.RoadGraph
{
    public class Composite : IComponent, IDtdVersionable
    {
        [DtdSerializeField] private List<IComponent> _components = new List<IComponent>();

        /// <summary>
        /// Set by DoAwake; AddComponent reads it to decide whether a new child must be woken at
        /// once.
        /// </summary>
        private bool _awaked = false;
        /// <summary>
        /// True between OnEnable and OnDisable; it guards the children's enable and disable calls
        /// so each runs once per transition.
        /// </summary>
        private bool _enabled = false;
        /// <summary>
        /// Set the first time creation runs, whether from OnEnable, OnLevelLoaded or the explicit
        /// OnCreate.
        /// </summary>
        private bool _created = false;

        public IEnumerable<IComponent> Components { get { return _components; } }

        [HideInInspector]
        public int ComponentCount { get { return _components.Count; } }

        public IComponent GetComponent(int index)
        {
            return _components[index];
        }

        /// <summary>
        /// The add hook runs before any catch-up call. A child added to an awakened composite gets
        /// Awake, and if the composite is also enabled it gets OnEnable and Start too. OnCreate is
        /// not replayed for children added late.
        /// </summary>
        public void AddComponent(IComponent component)
        {
            _components.Add(component);

            OnComponentAdded(component);

            if (_awaked)
            {
                component.Awake();

                if (_enabled)
                {
                    component.OnEnable();
                    component.Start();
                }
            }
        }

        public void AddComponent<Type>(Type component) where Type : IComponent
        {
            IComponent c = component;
            AddComponent(c);
        }

        public IComponent AddComponent(Type componentType)
        {
            IComponent c = Activator.CreateInstance(componentType) as IComponent;
            AddComponent(c);
            return c;
        }

        public Type AddComponent<Type>() where Type : IComponent, new()
        {
            Type c = new Type();
            AddComponent<Type>(c);
            return c;
        }

        /// <summary>
        /// Returns the first child assignable to Type, or adds and returns a new one when no child
        /// matches.
        /// </summary>
        public Type GetOrAddComponent<Type>() where Type : IComponent, new()
        {
            Type component = GetComponent<Type>();

            if (component == null)
            {
                component = AddComponent<Type>();
            }

            return component;
        }

        /// <summary>
        /// With null, reuses the first child assignable to Type or adds a new Type. With an
        /// instance, it looks up the first child assignable to that instance's runtime type. If
        /// that child is the same object, nothing changes. If no such child exists, the instance is
        /// added. If a different one exists, an error is logged and the list is left unchanged. In
        /// every case the passed or found component is returned.
        /// </summary>
        public Base TryAddComponent<Base, Type>(Base component) where Base : class, IComponent where Type : Base, IComponent, new()
        {
            if (component == null)
            {
                component = GetComponent<Type>() as Base;

                if (component == null)
                {
                    component = AddComponent<Type>();
                }
            }
            else
            {
                if (component != GetComponent(component.GetType()))
                {
                    if (GetComponent(component.GetType()) != null)
                    {
                        IDrasarioLogger.LogError<RoadGraphRuntimeLoggerTags>("Not implemented");
                    }
                    else
                    {
                        AddComponent<Base>(component);
                    }
                }
            }

            return component;
        }

        public Type TryAddComponent<Type>(Type component) where Type : class, IComponent, new()
        {
            return TryAddComponent<Type, Type>(component);
        }

        public void RemoveComponent(IComponent component)
        {
            int index = _components.IndexOf(component);

            if (index >= 0)
            {
                RemoveComponent(index);
            }
        }

        /// <summary>
        /// A non-null child is disabled, destroyed and reported to OnComponentRemoved before it
        /// leaves the list; a null entry is simply removed with no callbacks.
        /// </summary>
        public void RemoveComponent(int index)
        {
            IComponent component = _components[index];

            if (component != null)
            {
                component.OnDisable();
                component.OnDestroy();

                OnComponentRemoved(component);
            }

            _components.RemoveAt(index);
        }

        public void RemoveComponent(Type type)
        {
            IComponent component = GetComponent(type);

            if (component != null)
            {
                RemoveComponent(component);
            }
        }

        public void RemoveComponents()
        {
            // Walks backwards so that each removal leaves the indices still to be visited
            // unchanged.
            for (int i = _components.Count - 1; i >= 0; i--)
            {
                RemoveComponent(_components[i]);
            }
        }

        /// <summary>
        /// Linear scan that matches on assignability, so a base type or interface finds the first
        /// child derived from it; list order decides between several matches, and null is returned
        /// when none match.
        /// </summary>
        public IComponent GetComponent(Type type)
        {
            for (int i = 0; i < _components.Count; i++)
            {
                IComponent c = _components[i];

                if (type.IsAssignableFrom(c.GetType()))
                {
                    return c;
                }
            }

            return null;
        }

        public Type GetComponent<Type>() where Type : IComponent
        {
            return (Type)GetComponent(typeof(Type));
        }

        protected virtual void Update()
        {
        }

        protected virtual void Awake()
        {
        }

        protected virtual void Start()
        {
        }

        protected virtual void OnEnable()
        {
        }

        protected virtual void OnDisable()
        {
        }

        protected virtual void OnPreCreate()
        {
        }

        protected virtual void OnCreate()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnLevelLoaded()
        {
        }

        protected virtual void Reload()
        {
        }

        protected virtual void OnDrawGizmos()
        {
        }

        protected virtual void OnSceneGUI()
        {
        }

        protected virtual void OnAfterDeserialize(int version)
        {
        }

        protected virtual void OnBeforeSerialize()
        {
        }

        protected virtual void OnComponentAdded(IComponent component)
        {
        }

        protected virtual void OnComponentRemoved(IComponent component)
        {
        }

        protected virtual void OnAttachToContainer(ComponentContainer container)
        {
        }

        /// <summary>
        /// Runs at most once: the children are woken first, then the composite's own Awake.
        /// </summary>
        private void DoAwake()
        {
            if (!_awaked)
            {
                _awaked = true;

                for (int i = 0; i < _components.Count; i++)
                {
                    _components[i].Awake();
                }

                Awake();
            }
        }

        /// <summary>
        /// Not guarded itself; callers set _created first. The order is the pre-create hook, then
        /// the children, then the composite's own OnCreate.
        /// </summary>
        private void DoCreate()
        {
            OnPreCreate();

            for (int i = 0; i < _components.Count; i++)
            {
                _components[i].OnCreate();
            }

            OnCreate();
        }

        void IComponent.Update()
        {
            for (int i = 0; i < _components.Count; i++)
            {
                _components[i].Update();
            }

            Update();
        }

        void IComponent.Awake()
        {
            DoAwake();
        }

        void IComponent.Start()
        {
            for (int i = 0; i < _components.Count; i++)
            {
                _components[i].Start();
            }

            Start();
        }

        /// <summary>
        /// The first enable also runs creation. Children are enabled only on a change from disabled
        /// to enabled, but the composite's own OnEnable hook runs on every call.
        /// </summary>
        void IComponent.OnEnable()
        {
            if (!_created)
            {
                _created = true;
                DoCreate();
            }

            if (!_enabled)
            {
                _enabled = true;

                for (int i = 0; i < _components.Count; i++)
                {
                    _components[i].OnEnable();
                }
            }

            OnEnable();
        }

        /// <summary>
        /// Children are disabled only when the composite was enabled; the composite's own OnDisable
        /// hook runs on every call.
        /// </summary>
        void IComponent.OnDisable()
        {
            if (_enabled)
            {
                _enabled = false;

                for (int i = 0; i < _components.Count; i++)
                {
                    _components[i].OnDisable();
                }
            }

            OnDisable();
        }

        /// <summary>
        /// Unlike the enable and level-loaded paths, this runs creation even if it has already
        /// happened.
        /// </summary>
        void IComponent.OnCreate()
        {
            _created = true;
            DoCreate();
        }

        /// <summary>
        /// After destroy the list is null, so any later call that walks the children throws a
        /// NullReferenceException.
        /// </summary>
        void IComponent.OnDestroy()
        {
            for (int i = 0; i < _components.Count; i++)
            {
                _components[i].OnDestroy();
            }

            OnDestroy();

            _components = null;
        }

        /// <summary>
        /// Here a pending creation runs before Awake, whereas a composite that is woken first and
        /// enabled later is created after Awake.
        /// </summary>
        void IComponent.OnLevelLoaded()
        {
            if (!_created)
            {
                _created = true;
                DoCreate();
            }

            DoAwake();

            for (int i = 0; i < _components.Count; i++)
            {
                _components[i].OnLevelLoaded();
            }

            OnLevelLoaded();
        }

        void IComponent.Reload()
        {
            for (int i = 0; i < _components.Count; i++)
            {
                _components[i].Reload();
            }

            Reload();
        }

        void IComponent.OnDrawGizmos()
        {
            for (int i = 0; i < _components.Count; i++)
            {
                _components[i].OnDrawGizmos();
            }

            OnDrawGizmos();
        }

        void IComponent.OnSceneGUI()
        {
            for (int i = 0; i < _components.Count; i++)
            {
                _components[i].OnSceneGUI();
            }

            OnSceneGUI();
        }

        void IComponent.OnAttachToContainer(ComponentContainer container)
        {
            for (int i = 0; i < _components.Count; i++)
            {
                _components[i].OnAttachToContainer(container);
            }

            OnAttachToContainer(container);
        }

        /// <summary>
        /// Removes null entries, walking backwards so that removals don't shift the indices still
        /// to be visited, before the version-aware hook sees the list.
        /// </summary>
        void IDtdVersionable.OnAfterDeserialize(int version)
        {
            for (int i = ComponentCount - 1; i >= 0; i--)
            {
                IComponent component = GetComponent(i);

                if (component == null)
                {
                    RemoveComponent(i);
                }
            }

            OnAfterDeserialize(version);
        }

        void IDtdVersionable.OnBeforeSerialize()
        {
            OnBeforeSerialize();
        }
    }
}
