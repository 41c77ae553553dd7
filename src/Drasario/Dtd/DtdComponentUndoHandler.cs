/*
 * A MonoBehaviour that sits beside a DtdComponent and acts as the IDtdUndoProxy for a DtdUndoRedo
 * history it creates in its constructor. It exposes the component's DtdInstance, the component as
 * owner and itself as handler. It also exposes a context number from DtdUndoRedoManager keyed by
 * its Unity instance id. OnEnable finds the component, Awake marks the history as created, and
 * undo and redo notifications are forwarded to the component.
 */
using System;
using UnityEngine;

using Drasario.Common;

namespace Drasario.Dtd
{
    [ExecuteInEditMode]
    public class DtdComponentUndoHandler : MonoBehaviour, IDtdUndoProxy
    {
        [SerializeField][HideInInspector]
        DtdUndoRedo _undoRedo;

        DtdComponent _component;

        public DtdComponentUndoHandler()
        {
            _undoRedo = new DtdUndoRedo(this);
        }
        public DtdUndoRedo UndoRedo { get { return _undoRedo; } }

        #region IDtdUndoProxy

        DtdInstance IDtdUndoProxy.Instance
        {
            get
            {
                if (Component == null) { return null; }
                return Component.DtdInstance;
            }
        }
        UnityEngine.Object IDtdUndoProxy.Owner { get { return Component; } }
        UnityEngine.Object IDtdUndoProxy.Handler { get { return this; } }

        /// <summary>
        /// The first read for this instance id allocates a context, and later reads return the same
        /// number.
        /// </summary>
        public int Context { get { return DtdUndoRedoManager.Instance.GetInstanceContext(GetInstanceID()); } }

        /// <summary>
        /// Logs and returns null until OnEnable has found a DtdComponent on the same GameObject.
        /// </summary>
        DtdComponent Component
        {
            get
            {
                if(_component == null)
                {
                    IDrasarioLogger.Log<DtdRuntimeLoggerTags>("DtdComponentUndoHandler is null: " + gameObject);
                }
                return _component;
            }
        }

        #endregion

        /// <summary>
        /// The lookup is repeated on each enable, so the proxy members depend on this having run.
        /// </summary>
        protected virtual void OnEnable()
        {
            _component = GetComponent<DtdComponent>();
        }
        protected virtual void Awake()
        {
            UndoRedo.Create();
        }

        /// <summary>
        /// Both forwards dereference Component directly, so they need the DtdComponent found in
        /// OnEnable.
        /// </summary>
        void IDtdUndoProxy.OnUndo() { Component.OnUndo(); }
        void IDtdUndoProxy.OnRedo() { Component.OnRedo(); }
    }

    [ExecuteInEditMode]
    public class DtdComponentUndoRedoManager : MonoBehaviour
    {
        public DtdComponentUndoRedoManager()
        {

        }
    }
}
