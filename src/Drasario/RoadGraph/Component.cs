/*
 * Base class for road-graph components. It implements every IComponent callback explicitly and
 * forwards each one to a protected virtual method with an empty body. Subclasses override only the
 * hooks they need. The lifecycle methods stay off the class's public surface, so they can only be
 * reached through an IComponent reference, such as the ones held by ComponentContainer and
 * Composite.
 */
using Drasario.Common;
using Drasario.Dtd;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.RoadGraph
{
    public class Component : IComponent
    {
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

        protected virtual void OnAttachToContainer(ComponentContainer container)
        {
        }

        /// <summary>
        /// Each explicit interface implementation only calls the protected hook of the same name,
        /// so overriding that hook is the only way for a subclass to react to the callback.
        /// </summary>
        void IComponent.Update()
        {
            Update();
        }

        void IComponent.Awake()
        {
            Awake();
        }

        void IComponent.Start()
        {
            Start();
        }

        void IComponent.OnEnable()
        {
            OnEnable();
        }

        void IComponent.OnDisable()
        {
            OnDisable();
        }

        void IComponent.OnCreate()
        {
            OnCreate();
        }

        void IComponent.OnDestroy()
        {
            OnDestroy();
        }

        void IComponent.OnLevelLoaded()
        {
            OnLevelLoaded();
        }

        void IComponent.Reload()
        {
            Reload();
        }

        void IComponent.OnDrawGizmos()
        {
            OnDrawGizmos();
        }

        void IComponent.OnSceneGUI()
        {
            OnSceneGUI();
        }

        void IComponent.OnAttachToContainer(ComponentContainer container)
        {
            OnAttachToContainer(container);
        }
    }
}
