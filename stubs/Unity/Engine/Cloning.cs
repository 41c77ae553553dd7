// Stand-in for the Unity engine's Object.Instantiate: not the engine; copies a GameObject tree (or a
// ScriptableObject) by constructing new objects and copying their serialized fields (public or [SerializeField]),
// with references inside the copied tree pointing at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine.StandIn
{
    internal static class Cloning
    {
        const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        internal static Object Instantiate(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            switch (original)
            {
                case GameObject go:
                    return CloneTree(go, parent, worldSpace, position, rotation, out _);
                case Component c:
                {
                    GameObject copy = CloneTree(c.gameObject, parent, worldSpace, position, rotation, out var map);
                    return map.TryGetValue(c, out Object mapped) ? mapped : copy.GetComponent(c.GetType());
                }
                case ScriptableObject so:
                {
                    var copy = (ScriptableObject)Lifecycle.CreateInstanceOf(so.GetType());
                    var map = new Dictionary<Object, Object> { [so] = copy };
                    CopySerialized(so, copy, map);
                    copy.name = so.name + "(Clone)";
                    Lifecycle.ScriptableCreated(copy);
                    return copy;
                }
                default:
                {
                    Object copy;
                    try { copy = (Object)Lifecycle.CreateInstanceOf(original.GetType()); }
                    catch { return original; }
                    var map = new Dictionary<Object, Object> { [original] = copy };
                    CopySerialized(original, copy, map);
                    Engine.RaiseObjectCloned(original, copy);
                    copy.name = original.name + "(Clone)";
                    return copy;
                }
            }
        }

        static GameObject CloneTree(GameObject original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>();
            var pairs = new List<(Component from, Component to)>();
            // Build the copy as an asset first so no lifecycle runs until every field is copied.
            GameObject copy = CopyGameObject(original, map, pairs);
            foreach (var (from, to) in pairs)
            {
                if (from is Transform) continue;
                CopySerialized(from, to, map);
                Engine.RaiseObjectCloned(from, to);
            }
            copy.name = original.name + "(Clone)";

            Transform t = copy.m_Transform;
            copy.m_IsAsset = false;
            if (parent != null)
            {
                t.m_Parent = parent;
                parent.m_Children.Add(t);
                if (worldSpace && position == null)
                {
                    // keep the original's world pose
                    Vector3 wp = original.m_Transform.position;
                    Quaternion wr = original.m_Transform.rotation;
                    t.position = wp;
                    t.rotation = wr;
                }
            }
            else
            {
                SceneManagement.SceneManager.AddRoot(copy);
                if (original.m_Transform.m_Parent != null)
                {
                    // A copy of a child placed at the root keeps the original's place in the world.
                    t.m_LocalPosition = original.m_Transform.position;
                    t.m_LocalRotation = original.m_Transform.rotation;
                    t.m_LocalScale = original.m_Transform.lossyScale;
                }
            }
            if (position != null) t.position = position.Value;
            if (rotation != null) t.rotation = rotation.Value;

            foreach (var (_, to) in pairs) Engine.RaiseComponentAdded(to);
            if (parent != null) Lifecycle.ChildrenChanged(parent);
            Lifecycle.Activated(copy);
            return copy;
        }

        static GameObject CopyGameObject(GameObject original, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var copy = new GameObject(original.name, true, original.m_Transform is RectTransform);
            copy.m_ActiveSelf = original.m_ActiveSelf;
            copy.tag = original.tag;
            copy.layer = original.layer;
            copy.isStatic = original.isStatic;
            copy.hideFlags = original.hideFlags;
            map[original] = copy;

            Transform ot = original.m_Transform, ct = copy.m_Transform;
            ct.m_LocalPosition = ot.m_LocalPosition;
            ct.m_LocalRotation = ot.m_LocalRotation;
            ct.m_LocalScale = ot.m_LocalScale;
            if (ot is RectTransform ort && ct is RectTransform crt)
            {
                crt.anchorMin = ort.anchorMin; crt.anchorMax = ort.anchorMax; crt.pivot = ort.pivot;
                crt.sizeDelta = ort.sizeDelta;
                crt.anchoredPosition3D = ort.anchoredPosition3D;
                crt.m_LocalPosition = ot.m_LocalPosition;
            }
            map[ot] = ct;
            pairs.Add((ot, ct));

            foreach (Component c in original.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                Component cc = Lifecycle.CreateComponent(c.GetType());
                cc.m_GameObject = copy;
                if (c is Behaviour b) ((Behaviour)cc).m_Enabled = b.m_Enabled;
                copy.m_Components.Add(cc);
                map[c] = cc;
                pairs.Add((c, cc));
            }
            foreach (Transform child in ot.m_Children)
            {
                if (child.m_GameObject.m_Destroyed) continue;
                GameObject cc = CopyGameObject(child.m_GameObject, map, pairs);
                cc.m_IsAsset = false;
                cc.m_Transform.m_Parent = ct;
                ct.m_Children.Add(cc.m_Transform);
            }
            return copy;
        }

        internal static FieldInfo[] SerializedFields(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out FieldInfo[] fields)) return fields;
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                {
                    if (t == typeof(MonoBehaviour) || t == typeof(Behaviour) || t == typeof(Component) || t == typeof(ScriptableObject)) break;
                    bool engineType = t.Assembly == typeof(Object).Assembly;
                    foreach (FieldInfo f in t.GetFields(InstanceFields))
                    {
                        if (engineType)
                        {
                            // The stand-ins' own components and assets: all their state is copied, as the engine
                            // copies its native objects (event subscriptions excepted).
                            if (!f.IsLiteral && !typeof(Delegate).IsAssignableFrom(f.FieldType)) list.Add(f);
                            continue;
                        }
                        if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) continue;
                        if (f.GetCustomAttribute<CompilerGeneratedAttribute>() != null && f.GetCustomAttribute<SerializeField>() == null) continue;
                        bool serialized = f.IsPublic || f.GetCustomAttribute<SerializeField>() != null || f.GetCustomAttribute<SerializeReference>() != null;
                        if (!serialized) continue;
                        if (!IsSerializableType(f.FieldType, f.GetCustomAttribute<SerializeReference>() != null)) continue;
                        list.Add(f);
                    }
                }
                fields = list.ToArray();
                s_Fields[type] = fields;
                return fields;
            }
        }

        internal static bool IsSerializableType(Type t, bool byReference = false)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            // Nested collections (an array of lists, a list of arrays, a jagged array) pass here
            // because only the element type is checked recursively; Unity's serializer skips such
            // fields, so the stub copies state the engine would drop.
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType(), byReference);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(t.GetGenericArguments()[0], byReference);
            if (byReference && (t.IsClass || t.IsInterface)) return true;
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.IsGenericTypeDefinition) return false;
            if (t.Namespace != null && t.Namespace.StartsWith("UnityEngine") && t.IsValueType) return true;
            if (t.Namespace != null && t.Namespace.StartsWith("Unity.Mathematics")) return true;
            if (t.IsAbstract || t.IsInterface) return false;
            if (t.Namespace != null && (t.Namespace == "System" || t.Namespace.StartsWith("System."))) return false;
            return t.IsSerializable || t.GetCustomAttribute<SerializableAttribute>() != null;
        }

        internal static void CopySerialized(object from, object to, Dictionary<Object, Object> map, int depth = 0)
        {
            if (from is ISerializationCallbackReceiver before) Guard(before.OnBeforeSerialize);
            CopyFields(from, to, map, depth);
            if (to is ISerializationCallbackReceiver after) Guard(after.OnAfterDeserialize);
        }

        static void Guard(Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth)
        {
            foreach (FieldInfo f in SerializedFields(from.GetType()))
            {
                object v = f.GetValue(from);
                f.SetValue(to, CopyValue(v, map, depth + 1));
            }
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            // A null field of a plain [Serializable] class type stays null in the copy here,
            // whereas Unity's serializer fills such a field with a new default instance; null
            // Object references and null [SerializeReference] fields stay null in both.
            if (v == null) return null;
            Type t = v.GetType();
            if (v is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (t.IsPrimitive || t.IsEnum || v is string || v is decimal) return v;
            if (depth > 10) return null;
            if (v is Array arr)
            {
                Type et = t.GetElementType();
                Array copy = Array.CreateInstance(et, arr.Length);
                for (int i = 0; i < arr.Length; i++) copy.SetValue(CopyValue(arr.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)v;
                var copy = (IList)Activator.CreateInstance(t, src.Count);
                foreach (object e in src) copy.Add(CopyValue(e, map, depth + 1));
                return copy;
            }
            if (t.Namespace != null && (t.Namespace == "System" || t.Namespace.StartsWith("System.")))
            {
                // Other collections (in the stand-ins' own state): a copy with the same items; other values as they are.
                if (t.IsGenericType && t.Namespace == "System.Collections.Generic" && !t.IsValueType)
                {
                    try { return Activator.CreateInstance(t, v); }
                    catch { return v; }
                }
                return v;
            }
            if (t.IsValueType)
            {
                // The engine's own value types are copied as they are, less those that refer to objects (a selectable's
                // navigation), whose references are mapped to the copies as the engine maps them.
                if (t.Namespace != null && (t.Namespace.StartsWith("UnityEngine") || t.Namespace.StartsWith("Unity.")) && !RefersToObjects(t)) return v;
                if (!(t.IsSerializable)) return v;
                object boxed = RuntimeHelpers.GetUninitializedObject(t);
                CopyAllFields(v, boxed, map, depth);
                return boxed;
            }
            if (!(t.IsSerializable)) return v;
            // Each occurrence of a referenced object is copied on its own here, so two
            // [SerializeReference] fields that shared one object end up holding two separate
            // copies; Unity keeps such sharing within the copied object.
            object instance;
            try { instance = Activator.CreateInstance(t, true); }
            catch { instance = RuntimeHelpers.GetUninitializedObject(t); }
            if (v is ISerializationCallbackReceiver before) Guard(before.OnBeforeSerialize);
            CopyAllFields(v, instance, map, depth);
            if (instance is ISerializationCallbackReceiver after) Guard(after.OnAfterDeserialize);
            return instance;
        }

        static bool RefersToObjects(Type t) => Array.Exists(SerializedFields(t), f => typeof(Object).IsAssignableFrom(f.FieldType));

        // Plain serializable classes and structs: the serialized fields are copied; the others keep the values the
        // new object was constructed with, as when the engine deserializes.
        static void CopyAllFields(object from, object to, Dictionary<Object, Object> map, int depth) => CopyFields(from, to, map, depth);
    }
}
