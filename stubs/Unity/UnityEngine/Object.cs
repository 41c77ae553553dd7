// Stand-in for the Unity engine (UnityEngine.Object): not the engine; object names, ids, Instantiate (copy of the
// serialized state), Destroy at the end of the frame, DontDestroyOnLoad, FindObjectOfType(s) and the engine's
// null rule (a destroyed object compares equal to null and converts to false); live objects are found by instance id.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    [Serializable]
    public partial class Object
    {
        static int s_NextInstanceId = -2;
        internal static readonly Dictionary<int, Object> s_Live = new Dictionary<int, Object>();

        int m_InstanceID;
        string m_Name;
        internal bool m_Destroyed;
        internal bool m_DestroyPending;

        public Object()
        {
            m_InstanceID = s_NextInstanceId;
            s_NextInstanceId -= 2;
            lock (s_Live) s_Live.Add(m_InstanceID, this);
        }

        public HideFlags hideFlags { get; set; }

        public string name
        {
            get => GetNameInternal();
            set => SetNameInternal(value);
        }

        internal virtual string GetNameInternal() => m_Name ?? string.Empty;
        internal virtual void SetNameInternal(string value) { m_Name = value; }

        public int GetInstanceID() => m_InstanceID;

        internal bool IsAlive => !m_Destroyed;

        public override int GetHashCode() => m_InstanceID;

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if (o == null && other != null && !(other is Object)) return false;
            return CompareBaseObjects(this, o);
        }

        static bool CompareBaseObjects(Object lhs, Object rhs)
        {
            bool lhsNull = (object)lhs == null || lhs.m_Destroyed;
            bool rhsNull = (object)rhs == null || rhs.m_Destroyed;
            if (lhsNull && rhsNull) return true;
            if (lhsNull || rhsNull) return false;
            return ReferenceEquals(lhs, rhs);
        }

        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);
        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);
        public static implicit operator bool(Object exists) => !CompareBaseObjects(exists, null);

        public override string ToString() => m_Destroyed ? "null" : $"{name} ({GetType().FullName})";

        // ---- Instantiate ----
        public static Object Instantiate(Object original) => Cloning.Instantiate(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Cloning.Instantiate(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Cloning.Instantiate(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloning.Instantiate(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Cloning.Instantiate(original, parent, true, position, rotation);
        public static Object Instantiate(Object original, Scene scene)
        {
            Object o = Cloning.Instantiate(original, null, false, null, null);
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null) SceneManager.MoveGameObjectToScene(go, scene);
            return o;
        }
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            if (t <= 0f) Lifecycle.QueueDestroy(obj);
            else Engine.Schedule(t, () => { if (obj != null) Lifecycle.QueueDestroy(obj); });
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored here, so any live object is destroyed at once; Unity
        /// refuses to destroy an asset unless this flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (obj == null) return;
            Lifecycle.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (target == null) return;
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null || !go.isPartOfScene) return;
            Transform root = go.transform.root;
            SceneManager.MoveToDontDestroyOnLoad(root.gameObject);
        }

        // ---- Find ----
        internal static IEnumerable<Object> AllLiveObjects()
        {
            Object[] all;
            lock (s_Live) all = s_Live.Values.ToArray();
            Array.Sort(all, (a, b) => b.m_InstanceID.CompareTo(a.m_InstanceID));
            return all.Where(o => !o.m_Destroyed);
        }

        /// <summary>The live object of an instance id (the engine's own lookup), or null.</summary>
        internal static Object FromInstanceID(int instanceId)
        {
            lock (s_Live) return s_Live.TryGetValue(instanceId, out Object o) ? o : null;
        }

        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (Object o in AllLiveObjects())
            {
                if (!type.IsInstanceOfType(o)) continue;
                if (o is GameObject go)
                {
                    if (!go.isPartOfScene) continue;
                    if (!includeInactive && !go.activeInHierarchy) continue;
                }
                else if (o is Component c)
                {
                    if (c.gameObject == null || !c.gameObject.isPartOfScene) continue;
                    if (!includeInactive && !c.gameObject.activeInHierarchy) continue;
                }
                yield return o;
            }
        }

        public static Object FindObjectOfType(Type type) => FindAll(type, false).FirstOrDefault();
        public static Object FindObjectOfType(Type type, bool includeInactive) => FindAll(type, includeInactive).FirstOrDefault();
        public static T FindObjectOfType<T>() where T : Object => (T)FindAll(typeof(T), false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindAll(typeof(T), includeInactive).FirstOrDefault();
        public static Object[] FindObjectsOfType(Type type) => FindAll(type, false).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => FindAll(type, includeInactive).ToArray();
        public static T[] FindObjectsOfType<T>() where T : Object => FindAll(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindAll(typeof(T), includeInactive).Cast<T>().ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindObjectOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static Object FindFirstObjectByType(Type type) => FindObjectOfType(type);
        public static Object FindFirstObjectByType(Type type, FindObjectsInactive findObjectsInactive) => FindObjectOfType(type, findObjectsInactive == FindObjectsInactive.Include);
        /// <summary>
        /// sortMode is ignored here, so results always come in the order of AllLiveObjects
        /// (instance ids from highest to lowest); Unity sorts by instance id only for InstanceID
        /// and leaves the order unspecified for None.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => FindObjectsOfType(type);
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) => FindObjectsOfType(type, findObjectsInactive == FindObjectsInactive.Include);
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => AllLiveObjects().OfType<T>().ToArray();

        internal void MarkDestroyed()
        {
            m_Destroyed = true;
            lock (s_Live) s_Live.Remove(m_InstanceID);
        }
    }
}
