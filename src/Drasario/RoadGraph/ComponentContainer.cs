/*
 * Wraps one IComponent instance in a DtdComponent and relays the container's own lifecycle methods
 * to it, so a plain component object receives Awake, Start, Update, enable, disable, reload and
 * destroy calls. Before Awake, level loading, undo and redo, the instance is attached again, which
 * hands it a reference to this container. The generic subclass only narrows Instance to the
 * component type.
 */
using Drasario.Common;
using Drasario.Dtd;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.RoadGraph
{
    public abstract class ComponentContainer : DtdComponent
    {
        [HideInInspector]
        public IComponent Instance { get { return (IComponent)base.Instance; } }

        public ComponentContainer(System.Type instanceType) : base(instanceType)
        {
        }

        public override void OnUndo()
        {
            OnAttachToContainer();
        }

        public override void OnRedo()
        {
            OnAttachToContainer();
        }

        /// <summary>
        /// Runs the three startup steps by hand in the order Awake, OnEnable, Start; Awake also
        /// attaches the instance before waking it.
        /// </summary>
        public virtual void InGameEditorStart()
        {
            Awake();
            OnEnable();
            Start();
        }

        protected virtual void Awake()
        {
            OnAttachToContainer();
            Instance.Awake();
        }

        protected override void OnDestroy()
        {
            // The instance is destroyed before the base class tears down the container.
            Instance.OnDestroy();

            base.OnDestroy();
        }

        protected virtual void Start()
        {
            Instance.Start();
        }

        protected virtual void Update()
        {
            Instance.Update();
        }

        protected virtual void Reload()
        {
            Instance.Reload();
        }

        protected virtual void OnEnable()
        {
            Instance.OnEnable();
        }

        protected virtual void OnDisable()
        {
            Instance.OnDisable();
        }

        protected virtual void OnAttachToContainer()
        {
            Instance.OnAttachToContainer(this);
        }

        public virtual void OnLevelLoaded()
        {
            OnAttachToContainer();
            Instance.OnLevelLoaded();
        }
    }

    public class ComponentContainer<Type> : ComponentContainer where Type : IComponent
    {
        public ComponentContainer() : base(typeof(Type))
        {
        }

        public ComponentContainer(System.Type instanceType) : base(instanceType)
        {
        }

        [HideInInspector]
        public new Type Instance { get { return (Type)base.Instance; } }
    }
}
