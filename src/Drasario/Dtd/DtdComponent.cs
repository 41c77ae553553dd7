/*
 * A Unity component base class that owns a serialized DtdInstance wrapping an object of a given
 * type. The constructor creates that instance only while the static AutoCreateInstance flag is
 * set. The generic subclass supplies the type and returns the wrapped object already cast.
 * Instance returns null when no DtdInstance is present, and OnDestroy drops the reference.
 */
using System;
using UnityEngine;

namespace Drasario.Dtd
{
    [ExecuteInEditMode]
    [DisallowMultipleComponent]
    public abstract class DtdComponent : MonoBehaviour
    {
        /// <summary>
        /// When false, new components start with no DtdInstance, and Instance returns null until
        /// the DtdInstance setter assigns one.
        /// </summary>
        public static bool AutoCreateInstance = true;

        [SerializeField][HideInInspector] DtdInstance _instance;
        bool _undoRedoEnabled = true;

        /// <summary>
        /// Runs each time Unity constructs the component; the serialized _instance field is then
        /// filled from saved data if any exists.
        /// </summary>
        public DtdComponent(Type instanceType)
        {
            if (AutoCreateInstance)
            {
                _instance = new DtdInstance(instanceType);
            }
        }

        [HideInInspector]
        public object Instance
        {
            get
            {
                if( _instance == null )
                {
                    return null;
                }
                return _instance.Instance;
            }
        }
        [HideInInspector]
        public DtdInstance DtdInstance
        {
            get { return _instance; }
            set { _instance = value; }
        }
        [HideInInspector]
        public bool UndoRedoEnabled
        {
            get { return _undoRedoEnabled; }
            set { _undoRedoEnabled = value; }
        }

        public void SetDirty()
        {
        }

        public void UndoRecord(string commandName)
        {
        }
        /// <summary>
        /// Called by DtdComponentUndoHandler after an undo has restored the instance state;
        /// override to react.
        /// </summary>
        public virtual void OnUndo()
        {
        }
        public virtual void OnRedo()
        {
        }

        protected virtual void OnDestroy()
        {
            _instance = null;
        }
    }

    /// <summary>
    /// The generic parameter named Type shadows System.Type, so typeof(Type) is the type argument.
    /// </summary>
    public class DtdComponent<Type> : DtdComponent
    {
        public DtdComponent() : base(typeof(Type)) { }

        [HideInInspector]
        public Type Instance
        {
            get { return (Type)base.Instance; }
        }
    }
}
