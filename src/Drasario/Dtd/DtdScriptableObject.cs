/*
 * The ScriptableObject counterpart of DtdComponent, which always creates a DtdInstance for the
 * given type in its constructor. There is no AutoCreateInstance check, and Instance reads the
 * wrapped object without a null guard. The generic subclass supplies the type and casts the
 * result.
 */
using System;
using UnityEngine;

namespace Drasario.Dtd
{
    [ExecuteInEditMode]
    public abstract class DtdScriptableObject : ScriptableObject
    {
        [SerializeField][HideInInspector]
        DtdInstance _instance;

        public DtdScriptableObject(Type instanceType)
        {
            _instance = new DtdInstance(instanceType);
        }

        [HideInInspector]
        public object Instance               { get { return _instance.Instance; } }
        [HideInInspector]
        public DtdInstance DtdInstance      { get { return _instance; } }
    }

    public class DtdScriptableObject<Type> : DtdScriptableObject
    {
        /// <summary>
        /// typeof(Type) here is the generic argument, not System.Type.
        /// </summary>
        public DtdScriptableObject() : base(typeof(Type)) { }

        [HideInInspector]
        public Type Instance { get { return (Type)base.Instance; } }
    }
}
