// Stand-in for the Unity engine (UnityEngine.ScriptableObject): not the engine; a data object created with
// CreateInstance, which gets Awake and OnEnable at creation and OnDisable and OnDestroy when destroyed.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    [Serializable]
    public class ScriptableObject : Object
    {
        internal bool m_Awoken;
        internal bool m_EnableCalled;

        public ScriptableObject() { }

        public static ScriptableObject CreateInstance(string className)
        {
            Type t = Lifecycle.FindType(className);
            if (t == null || !typeof(ScriptableObject).IsAssignableFrom(t))
            {
                Debug.LogError($"Instance of {className} couldn't be created because there is no script with that name.");
                return null;
            }
            return CreateInstance(t);
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Lifecycle.CreateInstanceOf(type);
            Lifecycle.ScriptableCreated(so);
            return so;
        }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public void SetDirty() { }
    }
}
