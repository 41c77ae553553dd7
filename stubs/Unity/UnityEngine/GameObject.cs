// Stand-in for the Unity engine (UnityEngine.GameObject): not the engine; a named object in a scene holding
// components, with activation (driving the components' lifecycle), tags, layers and the component look-ups.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal bool m_IsAsset;
        internal SceneData m_Scene;
        string m_Tag = "Untagged";
        int m_Layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Array.Empty<Type>()) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Init(components != null && components.Contains(typeof(RectTransform)));
            if (components != null)
                foreach (Type t in components)
                    if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
        }

        // Used by the engine side to build objects that are assets (prefabs) and not part of a scene.
        internal GameObject(string name, bool asset, bool rect)
        {
            this.name = name;
            m_IsAsset = asset;
            Init(rect);
        }

        void Init(bool rect)
        {
            Transform t = rect ? new RectTransform() : new Transform();
            t.m_GameObject = this;
            m_Transform = t;
            m_Components.Add(t);
            if (!m_IsAsset) SceneManager.AddRoot(this);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;

        public bool activeSelf => m_ActiveSelf;
        public bool active { get => activeInHierarchy; set => SetActive(value); }
        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed || m_IsAsset || !m_ActiveSelf) return false;
                Transform p = m_Transform.m_Parent;
                return p == null || p.m_GameObject.activeInHierarchy;
            }
        }
        internal bool isPartOfScene
        {
            get
            {
                if (m_IsAsset) return false;
                Transform t = m_Transform;
                while (t.m_Parent != null) t = t.m_Parent;
                return !t.m_GameObject.m_IsAsset;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            bool now = activeInHierarchy;
            if (was && !now) Lifecycle.Deactivated(this);
            else if (!was && now) Lifecycle.Activated(this);
        }

        public bool isStatic { get; set; }
        /// <summary>
        /// Any string is accepted here, and null becomes "Untagged". Unity rejects a tag that is
        /// not defined in the tag manager.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = value ?? "Untagged"; }
        public bool CompareTag(string tag) => m_Tag == tag;
        /// <summary>
        /// Any int is stored here. Unity only accepts a layer in the range 0 to 31 and logs an
        /// error otherwise.
        /// </summary>
        public int layer { get => m_Layer; set => m_Layer = value; }
        public Scene scene
        {
            get
            {
                Transform t = m_Transform;
                while (t.m_Parent != null) t = t.m_Parent;
                SceneData s = t.m_GameObject.m_Scene;
                return s != null ? new Scene(s) : default;
            }
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError($"AddComponent: '{componentType}' is not a component type that can be added.");
                return null;
            }
            if (componentType == typeof(Transform)) return m_Transform;
            if (componentType == typeof(RectTransform))
            {
                if (m_Transform is RectTransform rt) return rt;
                return ReplaceTransformWithRect();
            }
            if (componentType.GetCustomAttribute<DisallowMultipleComponent>(true) != null)
            {
                Component existing = m_Components.FirstOrDefault(c => componentType.IsInstanceOfType(c));
                if (existing != null)
                {
                    Debug.LogWarning($"Can't add component '{componentType.Name}' to {name} because such a component is already added to the game object!");
                    return null;
                }
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes<RequireComponent>(true))
                foreach (Type rt in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (rt != null && GetComponent(rt) == null && !rt.IsAbstract) AddComponent(rt);

            Component c = Lifecycle.CreateComponent(componentType);
            c.m_GameObject = this;
            m_Components.Add(c);
            Lifecycle.ComponentAdded(c);
            return c;
        }

        RectTransform ReplaceTransformWithRect()
        {
            Transform old = m_Transform;
            RectTransform rt = new RectTransform();
            rt.m_GameObject = this;
            rt.CopyFrom(old);
            m_Components[m_Components.IndexOf(old)] = rt;
            m_Transform = rt;
            old.MarkDestroyed();
            return rt;
        }

        internal static bool Matches(Component c, Type type) => c != null && !c.m_Destroyed && type.IsInstanceOfType(c);

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components) if (Matches(c, type)) return c;
            return null;
        }
        public T GetComponent<T>()
        {
            foreach (Component c in m_Components) if (c is T t && !c.m_Destroyed) return t;
            return default;
        }
        public Component GetComponent(string type)
        {
            foreach (Component c in m_Components) if (!c.m_Destroyed && (c.GetType().Name == type || c.GetType().FullName == type)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component != null;
        }
        public Component[] GetComponents(Type type) => m_Components.Where(c => Matches(c, type)).ToArray();
        public void GetComponents(Type type, List<Component> results) { results.Clear(); results.AddRange(m_Components.Where(c => Matches(c, type))); }
        public T[] GetComponents<T>() => m_Components.Where(c => !c.m_Destroyed).OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(m_Components.Where(c => !c.m_Destroyed).OfType<T>()); }

        // The object itself is searched whether it is active or not (as the engine does: a racer's view sets its split
        // viewport on the cameras of its frame's camera, which the frame has deactivated, RacerView.SetupViewportAndMask,
        // and the game looks up a camera's brain on the camera its frame has just deactivated, CameraManagerFrame.TrySetCamera);
        // its descendants only when active or asked.
        IEnumerable<GameObject> SelfAndDescendants(bool includeInactive, bool self = true)
        {
            if (!self && !includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in m_Transform.m_Children.ToArray())
                foreach (GameObject g in child.m_GameObject.SelfAndDescendants(includeInactive, false))
                    yield return g;
        }
        IEnumerable<GameObject> SelfAndAncestors(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
                if (includeInactive || t.m_GameObject.activeInHierarchy) yield return t.m_GameObject;
        }

        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            foreach (GameObject g in SelfAndDescendants(includeInactive)) { Component c = g.GetComponent(type); if (c != null) return c; }
            return null;
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (GameObject g in SelfAndDescendants(includeInactive)) { T c = g.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => SelfAndDescendants(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => SelfAndDescendants(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }

        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            foreach (GameObject g in SelfAndAncestors(includeInactive)) { Component c = g.GetComponent(type); if (c != null) return c; }
            return null;
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            foreach (GameObject g in SelfAndAncestors(includeInactive)) { T c = g.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public Component[] GetComponentsInParent(Type type) => GetComponentsInParent(type, false);
        public Component[] GetComponentsInParent(Type type, bool includeInactive) => SelfAndAncestors(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => SelfAndAncestors(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInParent<T>(includeInactive)); }

        // ---- messages ----
        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool any = false;
            foreach (Component c in m_Components.ToArray())
                if (c is MonoBehaviour mb && !mb.m_Destroyed) any |= Lifecycle.SendMessageTo(mb, methodName, value);
            if (!any && options == SendMessageOptions.RequireReceiver)
                Debug.LogError($"SendMessage {methodName} has no receiver!");
        }

        // ---- finding ----
        static IEnumerable<GameObject> SceneObjects(bool includeInactive) =>
            AllLiveObjects().OfType<GameObject>().Where(g => g.isPartOfScene && (includeInactive || g.activeInHierarchy));

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.Contains('/'))
            {
                bool rooted = name.StartsWith("/");
                string path = name.TrimStart('/');
                string first = path.Split('/')[0];
                string rest = path.Substring(first.Length).TrimStart('/');
                foreach (GameObject g in SceneObjects(false).Where(g => g.name == first && (!rooted || g.transform.parent == null)))
                {
                    if (rest.Length == 0) return g;
                    Transform t = g.transform.Find(rest);
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return SceneObjects(false).FirstOrDefault(g => g.name == name);
        }
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        /// <summary>
        /// A tag that is not defined just finds nothing (null) in this stub, unlike Unity, which
        /// throws a UnityException for it.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag) => SceneObjects(false).FirstOrDefault(g => g.m_Tag == tag);
        public static GameObject[] FindGameObjectsWithTag(string tag) => SceneObjects(false).Where(g => g.m_Tag == tag).ToArray();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            // As the engine's: its mesh (blank, holding the primitive's bounds), its renderer and, for a cube, its box collider.
            Vector3 size = type == PrimitiveType.Plane ? new Vector3(10f, 0f, 10f) : type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f)
                : type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f) : Vector3.one;
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
            go.AddComponent<MeshRenderer>();
            // Only the cube gets a collider in this stub. Unity also gives the sphere a
            // SphereCollider, the capsule and cylinder a CapsuleCollider, and the plane and quad a
            // MeshCollider.
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            Engine.RaisePrimitiveCreated(go, type);
            return go;
        }
    }
}
