/*
 * Records which objects reference which, starting from every loaded MonoBehaviour and
 * ScriptableObject and from the static fields of the assembly holding MemoryManager, and writes
 * reference chains to XML files. Dump routes each object through type-specific handlers or
 * reflection, while TryAdd stores it once in _instances, keyed by reference identity, with each
 * distinct referrer and the field that led there. CreateSnapShots must run first, since it
 * allocates the shared static state and opens the log; it then turns the map into weak-reference
 * Snapshots and clears it. DumpType and DumpDiff rebuild _instances from snapshots, and DumpParent
 * prints each chosen object's referrers recursively.
 */
using System.Collections.Generic;
using Drasario.Core.FileSystem;
using System.Collections;
using UnityEngine;
using Drasario.Common;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System;
namespace Drasario.Core
{
    public class HeapDumper
    {
        /// <summary>
        /// One object and its referrers, held only through weak references so a stored list of
        /// snapshots does not keep those objects alive; Parents, ParentFieldNames and
        /// ParentFieldValues are parallel lists indexed together.
        /// </summary>
        public class Snapshot
        {
            public WeakReference Value;
            public List<WeakReference> Parents;
            public List<string> ParentFieldNames;
            public List<WeakReference> ParentFieldValues;
            public string Name = string.Empty;
        }

        /// <summary>
        /// Compares by reference identity and hashes with RuntimeHelpers.GetHashCode, so overridden
        /// Equals, GetHashCode or == on the stored objects have no effect; Type here is the generic
        /// parameter, not System.Type.
        /// </summary>
        public class ObjectReferenceEqualityComparer<Type> : IEqualityComparer<Type>
        {
            public bool Equals(Type x, Type y)
            {
                return (object)x == (object)y;
            }

            public int GetHashCode(Type instance)
            {
                return RuntimeHelpers.GetHashCode(instance);
            }
        }

        /// <summary>
        /// Two entries are equal when they hold the same object reference and the same field name
        /// string.
        /// </summary>
        public class InstanceFieldEqualityComparer : IEqualityComparer<InstanceField>
        {
            public bool Equals(InstanceField x, InstanceField y)
            {
                return x.instance == y.instance && x.field == y.field;
            }

            public int GetHashCode(InstanceField instance)
            {
                return RuntimeHelpers.GetHashCode(instance.instance) ^ instance.field.GetHashCode();
            }
        }

        /// <summary>
        /// Maps each recorded object to its referrers; only reference types other than string and
        /// enums become keys.
        /// </summary>
        public static Dictionary<object, Parents> _instances;
        /// <summary>
        /// Shader texture property names that DumpMaterial probes on each material.
        /// </summary>
        static List<string> _texturesProperties;

        /// <summary>
        /// InstancesSet gives identity-based duplicate checks, while Instances, FieldNames and
        /// FieldValues are parallel lists in discovery order; FieldValues holds the value of the
        /// referrer's field, which may be a container of the object rather than the object itself.
        /// </summary>
        public class Parents
        {
            public HashSet<object> InstancesSet;
            public List<object> Instances = new List<object>();
            public List<string> FieldNames = new List<string>();
            public List<object> FieldValues = new List<object>();
            public string Name = string.Empty;
            
            public Parents()
            {
                InstancesSet = new HashSet<object>(new ObjectReferenceEqualityComparer<object>());
            }
        }

        public struct InstanceField
        {
            public object instance;
            public string field;
        }

        /// <summary>
        /// Empties but keeps both collections, so they must already have been created by
        /// _CreateSnapShot.
        /// </summary>
        public static void Clear()
        {
            _instances.Clear();
            _texturesProperties.Clear();
        }

        /// <summary>
        /// A name listed twice only repeats a Dump call for the same texture, which TryAdd then
        /// skips because that material is already recorded as its parent.
        /// </summary>
        static void CreateTexturesProperties()
        {
            _texturesProperties.Add("DiffuseTexture");
            _texturesProperties.Add("_LightMap");
            _texturesProperties.Add("_MainTex");
            _texturesProperties.Add("_ColorTex");
            _texturesProperties.Add("_MainTex1");
            _texturesProperties.Add("_BloomTex");
            _texturesProperties.Add("_CubeMapTex");
            _texturesProperties.Add("_BumpMap");
            _texturesProperties.Add("_BlurTexA");
            _texturesProperties.Add("_BlurTexB");
            _texturesProperties.Add("_BlurTexC");
            _texturesProperties.Add("_FrontTex");
            _texturesProperties.Add("_BackTex");
            _texturesProperties.Add("_LeftTex");
            _texturesProperties.Add("_RightTex");
            _texturesProperties.Add("_UpTex");
            _texturesProperties.Add("_DownTex");
            _texturesProperties.Add("_PlanarReflectionTex");
            _texturesProperties.Add("_FaceTex");
            _texturesProperties.Add("_OutlineTex");
            _texturesProperties.Add("_Cube");
            _texturesProperties.Add("_DetailTex");
            _texturesProperties.Add("_TileTex");
            _texturesProperties.Add("_TileTex");
            _texturesProperties.Add("_DynamicTex");
            _texturesProperties.Add("_MainTexOff");
            _texturesProperties.Add("_MainTexOff");
            _texturesProperties.Add("_MaskTex");
            _texturesProperties.Add("_TatooTex");
            _texturesProperties.Add("_BlurTex");
            _texturesProperties.Add("_BumpMap0");
            _texturesProperties.Add("_BumpMap1");
            _texturesProperties.Add("additiveTexture");
            _texturesProperties.Add("_LensFlareTex");
            _texturesProperties.Add("_texLightMap");
            _texturesProperties.Add("_userColorMap");
            _texturesProperties.Add("_DPMFrontTex");
            _texturesProperties.Add("_DPMBackTex");
            _texturesProperties.Add("_GlobalReflection");
            _texturesProperties.Add("_ParallaxMap");
        }

        /// <summary>
        /// The parameter is typed object, so this is a plain reference check: a destroyed
        /// UnityEngine.Object, which Unity's own == reports as null, counts as non-null here.
        /// </summary>
        static bool IsNull(object instance)
        {
            return instance == null;
        }

        /// <summary>
        /// Replaces all shared state, then makes every MonoBehaviour and ScriptableObject Unity has
        /// loaded, inactive ones and assets included, a root with no parent, and finally walks
        /// static fields.
        /// </summary>
        static void _CreateSnapShot()
        {
            _instances = new Dictionary<object, HeapDumper.Parents>(new ObjectReferenceEqualityComparer<object>());
            _texturesProperties = new List<string>();
            CreateTexturesProperties();
            UnityEngine.Object[] monoBehaviours = Resources.FindObjectsOfTypeAll(typeof(MonoBehaviour));
            for (int i = 0; i < monoBehaviours.Length; i++)
            {
                MonoBehaviour monoBehaviour = (MonoBehaviour)monoBehaviours[i];
                Dump(monoBehaviour, null);
            }
            UnityEngine.Object[] scriptableObject = Resources.FindObjectsOfTypeAll(typeof(ScriptableObject));
            for (int i = 0; i < scriptableObject.Length; i++)
            {
                ScriptableObject monoBehaviour = (ScriptableObject)scriptableObject[i];
                Dump(monoBehaviour, null);
            }
            DumpStaticFields();
        }

        /// <summary>
        /// Fills _instances from the snapshots whose objects are still alive, writes those
        /// assignable to type, and clears the map again; _instances must exist, so CreateSnapShots
        /// has to have run before.
        /// </summary>
        public static void DumpType(List<Snapshot> snapshots, Type type)
        {
            _instances.Clear();
            
            foreach (Snapshot snapshot in snapshots)
            {
                WeakReference wr = snapshot.Value;
                if (wr.IsAlive)
                {
                    object instance = wr.Target;
                    if (instance != null)
                    {
                        AddSnapshot(snapshot);
                    }
                }
            }
            DumpInstances(type);
            _instances.Clear();
        }

        /// <summary>
        /// Writes to HeapDumper_Diff.xml every live object found in snapshots2 but not in
        /// snapshots1.
        /// </summary>
        public static void DumpDiff(List<Snapshot> snapshots1, List<Snapshot> snapshots2, List<Type> _types)
        {
            _instances.Clear();
            
            List<object> diffList = new List<object>();
            
            // Identity set of the first snapshot's live objects.
            var set1 = new HashSet<object>(new ObjectReferenceEqualityComparer<object>());
            foreach (Snapshot snapshot in snapshots1)
            {
                WeakReference wr = snapshot.Value;
                if (wr.IsAlive)
                {
                    object instance = wr.Target;
                    if (instance != null)
                    {
                        set1.Add(instance);
                    }
                }
            }
            
            foreach (Snapshot snapshot in snapshots2)
            {
                WeakReference wr = snapshot.Value;
                if (wr.IsAlive)
                {
                    object instance = wr.Target;
                    if (instance != null)
                    {
                        if(!set1.Contains(instance))
                        {
                            AddSnapshot(snapshot);
                            diffList.Add(instance);
                        }
                    }
                }
            }
            
            // Old objects are loaded too, so chains from new objects can continue through
            // referrers recorded in the first snapshot. Example: with A and B in snapshots1 and A,
            // B, C in snapshots2, only C is listed; C's entry comes from snapshots2 and the
            // entries for A and B from snapshots1.
            foreach (Snapshot snapshot in snapshots1)
            {
                WeakReference wr = snapshot.Value;
                if (wr.IsAlive)
                {
                    if (snapshot.Value.Target != null)
                    {
                        AddSnapshot(snapshot);
                    }
                }
            }
            DumpInstances(diffList, "Diff");
            _instances.Clear();
        }

        /// <summary>
        /// Turns a snapshot back into a Parents entry with strong references. The first snapshot
        /// seen for an object wins; a dead referrer is dropped together with its name and value so
        /// the three lists stay aligned, while a collected field value is kept as null.
        /// </summary>
        static void AddSnapshot(Snapshot snapshot)
        {
            object instance = snapshot.Value.Target;
            if (IsNull(instance))
            {
                return;
            }
            if(_instances.ContainsKey(instance))
            {
                return;
            }
            var parents = new Parents();
            parents.Name = snapshot.Name;
            for (int i = 0; i < snapshot.Parents.Count; i++)
            {
                var parentRef = snapshot.Parents[i];
                object parent = parentRef.Target;
                if (!IsNull(parent))
                {
                    parents.Instances.Add(parent);
                    parents.FieldNames.Add(snapshot.ParentFieldNames[i]);
                    WeakReference fieldRef = snapshot.ParentFieldValues[i];
                    object fieldValue = fieldRef.Target;
                    parents.FieldValues.Add(fieldValue);
                }
            }
            _instances.Add(instance, parents);
        }

        /// <summary>
        /// Creates HeapDumper_Log.txt, walks the heap, then copies each entry into a Snapshot. Only
        /// weak references leave the call: Clear releases the strong ones in _instances so the map
        /// no longer holds the objects.
        /// </summary>
        public static List<Snapshot> CreateSnapShots()
        {
            _logWriter = File.CreateText(FileSystemSingleton.GetPersistentDataFilePath("", "HeapDumper_Log.txt"));
            var res = new List<Snapshot>();
            _CreateSnapShot();
            foreach (var kp in _instances)
            {
                var snapshot = new Snapshot();
                snapshot.Value = new WeakReference(kp.Key, false);
                snapshot.Parents = new List<WeakReference>();
                snapshot.ParentFieldNames = new List<string>();
                snapshot.ParentFieldValues = new List<WeakReference>();
                snapshot.Name = kp.Value.Name;
                for (int i = 0; i < kp.Value.Instances.Count; i++)
                {
                    object instance = kp.Value.Instances[i];
                    if (instance != null)
                    {
                        snapshot.Parents.Add(new WeakReference(instance, false));
                        snapshot.ParentFieldNames.Add(kp.Value.FieldNames[i]);
                        var value = kp.Value.FieldValues[i];
                        WeakReference it = new WeakReference(value, false);
                        snapshot.ParentFieldValues.Add(it);
                    }
                }
                res.Add(snapshot);
            }
            Clear();
            _logWriter.Dispose();
            return res;
        }

        /// <summary>
        /// Selects recorded objects whose runtime type is type or derives from it, sorts them by
        /// ToString text and writes them to a file named after the type; a ToString that throws
        /// makes the comparer return -1.
        /// </summary>
        public static void DumpInstances(Type type)
        {
            var instances = new List<object>();
            foreach(var kp in _instances)
            {
                var instance = kp.Key;
                if (!IsNull(instance)&&type.IsAssignableFrom(instance.GetType()))
                {
                    instances.Add(instance);
                }
            }
            instances.Sort(
                (b1, b2) =>
                {
                    try
                    {
                        return b1.ToString().CompareTo(b2.ToString());
                    }
                    catch
                    {
                        return -1;
                    }
                });
            DumpInstances(instances, type.Name);
        }

        public static void DumpInstances(List<object> instances, string fileName)
        {
            // HeapDumper_ plus fileName plus .xml, in the folder returned by
            // FileSystemSingleton.GetPersistentDataFilePath.
            string filePath = FileSystemSingleton.GetPersistentDataFilePath("", "HeapDumper_" + fileName + ".xml");
            Debug.Log(filePath);
            using (TextWriter writer = File.CreateText(filePath))
            {
                writer.WriteLine(@"<?xml version=""1.0"" encoding=""utf - 8""?>");
                for (int i = 0; i < instances.Count; i++)
                {
                    var instance = instances[i];
                    // Fresh visit sets per listed object, so each object's chain is printed in
                    // full even where it overlaps an earlier one.
                    var parents = new HashSet<InstanceField>(new InstanceFieldEqualityComparer());
                    var parentTypes = new HashSet<Type>();
                    DumpParent(writer, instance, string.Empty, null, parents, parentTypes, 0);
                    writer.WriteLine();
                    writer.WriteLine();
                }
            }
        }

        /// <summary>
        /// Keeps an object's text on one line inside an attribute.
        /// </summary>
        static string FormatName(string name)
        {
            return name.Replace("\n", " ");
        }

        /// <summary>
        /// Text containing "&lt;/" is left out of attributes.
        /// </summary>
        static bool IsValidName(string name)
        {
            return !name.Contains("</");
        }

        /// <summary>
        /// Writes instance as an element and, one tab deeper below it, each referrer recorded for
        /// it in _instances, recursing until an object has no recorded referrers. In recursive
        /// calls instance is the referrer of the caller's object, fieldName its field that held
        /// that object and fieldValue the value seen at recording time; the root is passed an empty
        /// name.
        /// </summary>
        public static void DumpParent(
          TextWriter writer, object instance, string fieldName, object fieldValue,
          HashSet<InstanceField> parents, HashSet<Type> parentTypes, int depth)
        {
            if (IsNull(instance))
            {
                return;
            }
            InstanceField field;
            field.instance = instance;
            field.field = fieldName;
            // Each (object, field) pair is printed once per root, which ends cycles such as two
            // objects referencing each other.
            if (!parents.Contains(field))
            {
                parents.Add(field);
            }
            else
            {
                return;
            }
            // A referrer whose field is now null, or whose recorded value was collected, no longer
            // holds the object and is skipped; when GetField finds no such instance field, for
            // example for a static field, only the recorded value is checked.
            if (!string.IsNullOrEmpty(fieldName))
            {
                var bindings = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var parentFieldInfo = instance.GetType().GetField(fieldName, bindings);
                if (parentFieldInfo != null)
                {
                    if (IsNull(parentFieldInfo.GetValue(instance)))
                    {
                        return;
                    }
                }
                if (IsNull(fieldValue))
                {
                    return;
                }
            }
            string tab = "";
            for (int i = 0; i < depth; i++)
            {
                tab += "\t";
            }
            string type = instance.GetType().ToString();
            // Makes the type text usable as a tag name: Drasario.Core.HeapDumper+Parents becomes
            // Drasario.Core.HeapDumper_Parents.
            type = type.Replace("<", "_").Replace(">", "_").Replace(" ", "_").Replace("+", "_").Replace("`", "_").Replace(",", "_");
            string typeProperty = type;
            string name = string.Empty;
            try
            {
                name = FormatName(instance.ToString());
            }
            catch
            {
            }
            // Objects whose type text starts with Fabric. are skipped before anything is written.
            if (type.StartsWith("Fabric."))
            {
                return;
            }
            // Compared with the cleaned type text, so the default ToString of a nested or generic
            // type still differs and is written as name.
            if (name != typeProperty)
            {
                if (IsValidName(name))
                {
                    typeProperty += " name = \"" + name + "\"";
                }
            }
            if (!string.IsNullOrEmpty(fieldName))
            {
                typeProperty += " field = \"" + fieldName + "\"";
            }
            writer.Write(tab + "<" + typeProperty);
            bool closeTag = false;
            Parents parent;
            // previousName is the text recorded when the object was first seen, written only when
            // it differs from the current text.
            if (_instances.TryGetValue(instance, out parent))
            {
                var previousName = FormatName(parent.Name);
                if (previousName != name)
                {
                    if (IsValidName(previousName))
                    {
                        writer.Write(" previousName = \"" + previousName + "\"");
                    }
                }
                // The opening tag gets > only when at least one referrer is recorded; otherwise it
                // self-closes. Children that return early still leave an empty open and close
                // pair.
                for (int j = 0; j < parent.Instances.Count; j++)
                {
                    if (j == 0)
                    {
                        closeTag = true;
                        writer.WriteLine(">");
                    }
                    var parentInstance = parent.Instances[j];
                    DumpParent(writer, parentInstance, parent.FieldNames[j], parent.FieldValues[j], parents, parentTypes, depth + 1);
                }
            }
            if (closeTag)
            {
                // The closing tag repeats only the cleaned type, without attributes.
                writer.WriteLine(tab + "</" + type + ">");
            }
            else
            {
                writer.WriteLine("/>");
            }
        }

        /// <summary>
        /// Decides whether values of a type are followed: primitives, enums, object, string,
        /// DateTime, the tool's own types, GUI types and several namespaces are rejected, while
        /// other structs and classes pass. A field declared as object is therefore never followed,
        /// whatever it holds.
        /// </summary>
        public static bool AcceptType(Type type)
        {
            if (type.IsValueType)
            {
                if (type.IsPrimitive)
                {
                    return false;
                }
                if (type.IsEnum)
                {
                    return false;
                }
            }
            if (type.Name == "System.MonoType")
            {
                return false;
            }
            if (type == typeof(object))
            {
                return false;
            }
            if (type == typeof(string))
            {
                return false;
            }
            if (type == typeof(System.DateTime))
            {
                return false;
            }
            if (type == typeof(HeapDumper))
            {
                return false;
            }
            if (type == typeof(MemoryManager))
            {
                return false;
            }
            if (type == typeof(UnityEngine.GUILayoutUtility))
            {
                return false;
            }
            if (type == typeof(UnityEngine.GUIStyle))
            {
                return false;
            }
            if (type == typeof(UnityEngine.GUIStyleState))
            {
                return false;
            }
            if (type.FullName.Contains("UnityEngine.GUILayoutEntry"))
            {
                return false;
            }
            if (!string.IsNullOrEmpty(type.Namespace))
            {
                if (type.Namespace.StartsWith("Fabric."))
                {
                    return false;
                }
                if (type.Namespace.StartsWith("System.Globalization"))
                {
                    return false;
                }
                if (type.Namespace.StartsWith("System.Threading"))
                {
                    return false;
                }
                if (type.Namespace.StartsWith("System.Reflection"))
                {
                    return false;
                }
                if (type.Namespace.StartsWith("System.Text"))
                {
                    return false;
                }
                if (type.Namespace.Contains("Boo.Lang"))
                {
                    return false;
                }
                if (type.Namespace.Contains("UnityScript.Lang"))
                {
                    return false;
                }
                // Matches any namespace that contains GUI anywhere in it.
                if (type.Namespace.Contains("GUI"))
                {
                    return false;
                }
                if (type.Namespace.Contains("UnityEditor"))
                {
                    return false;
                }
            }
            return true;
        }

        public static void DumpStaticFields()
        {
            // Scans only the assembly that declares MemoryManager.
            DumpStaticFields(typeof(MemoryManager).Assembly);
        }

        public static void DumpStaticFields(Assembly assembly)
        {
            Type[] assemblyTypes = assembly.GetTypes();
            for (int i = 0; i < assemblyTypes.Length; i++)
            {
                Type type = assemblyTypes[i];
                // Skips the tool's own types and anything in the core library assembly that holds
                // int.
                if (type != typeof(MemoryManager) && type != typeof(HeapDumper) && type.Assembly != typeof(int).Assembly)
                {
                    if (AcceptType(type))
                    {
                        // An exception, such as from reading a static field of an open generic
                        // type, abandons the remaining fields of that type only.
                        try
                        {
                            var bindings = BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic;
                            var fields = type.GetFields(bindings);
                            for (int j = 0; j < fields.Length; j++)
                            {
                                var field = fields[j];
                                if (AcceptType(field.FieldType))
                                {
                                    var value = field.GetValue(null);
                                    // The System.Type object acts as the parent, so static roots
                                    // appear with their declaring type as referrer.
                                    Dump(value, type, field.Name, value);
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The handlers below share one pattern: items inside a container are recorded with the
        /// container's own referrer and field, so chains skip the container and point to the object
        /// that holds it. Each returns true when it handled instance, which ends Dump's chain of
        /// checks.
        /// </summary>
        public static bool DumpArray(object instance, object parent, string parentFieldName, object parentFieldValue)
        {
            var type = instance.GetType();
            if (type.IsArray)
            {
                Array array = (Array)instance;
                for (int i = 0; i < array.Length; i++)
                {
                    Dump(array.GetValue(i), parent, parentFieldName, parentFieldValue);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Textures are recorded with the material itself as parent, unlike the other handlers;
        /// properties the material lacks are not read.
        /// </summary>
        public static bool DumpMaterial(object instance, object parent, string parentFieldName, object parentFieldValue)
        {
            Material material = instance as Material;
            if (!IsNull(material))
            {
                for (int i = 0; i < _texturesProperties.Count; i++)
                {
                    string name = _texturesProperties[i];
                    if (material.HasProperty(name))
                    {
                        Dump(material.GetTexture(name), instance, parentFieldName, parentFieldValue);
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs after the delegate and array checks, so it takes lists, sets, dictionaries and
        /// other collections; a dictionary yields KeyValuePair values that DumpKeyValuePair then
        /// splits.
        /// </summary>
        public static bool DumpIEnumerable(object instance, object parent, string parentFieldName, object parentFieldValue)
        {
            var enumerable = instance as IEnumerable;
            if (!IsNull(enumerable))
            {
                foreach (var value in enumerable)
                {
                    Dump(value, parent, parentFieldName, parentFieldValue);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Follows the object behind each invocation-list entry; a static method's null target is
        /// ignored by TryAdd.
        /// </summary>
        public static bool DumpDelegate(object instance, object parent, string parentFieldName, object parentFieldValue)
        {
            var del = instance as Delegate;
            if (!IsNull(del))
            {
                var delInvocationList = del.GetInvocationList();
                foreach (var delCurr in delInvocationList)
                {
                    Dump(delCurr.Target, parent, parentFieldName, parentFieldValue);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Matched by type name; the key and the value are both recorded against the dictionary's
        /// referrer.
        /// </summary>
        public static bool DumpKeyValuePair(object instance, object parent, string parentFieldName, object parentFieldValue)
        {
            string name = instance.GetType().Name;
            if (name.StartsWith("KeyValuePair`"))
            {
                var keyProperty = instance.GetType().GetProperty("Key", BindingFlags.Instance | BindingFlags.Public);
                if (keyProperty != null)
                {
                    Dump(keyProperty.GetValue(instance, null), parent, parentFieldName, parentFieldValue);
                }
                var valueProperty = instance.GetType().GetProperty("Value", BindingFlags.Instance | BindingFlags.Public);
                if (valueProperty != null)
                {
                    Dump(valueProperty.GetValue(instance, null), parent, parentFieldName, parentFieldValue);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same as DumpKeyValuePair for types named Pair` with First and Second properties.
        /// </summary>
        public static bool DumpPair(object instance, object parent, string parentFieldName, object parentFieldValue)
        {
            string name = instance.GetType().Name;
            if (name.StartsWith("Pair`"))
            {
                var keyProperty = instance.GetType().GetProperty("First", BindingFlags.Instance | BindingFlags.Public);
                if (keyProperty != null)
                {
                    Dump(keyProperty.GetValue(instance, null), parent, parentFieldName, parentFieldValue);
                }
                var valueProperty = instance.GetType().GetProperty("Second", BindingFlags.Instance | BindingFlags.Public);
                if (valueProperty != null)
                {
                    Dump(valueProperty.GetValue(instance, null), parent, parentFieldName, parentFieldValue);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// A dead reference returns false, so Dump goes on to its later checks with the
        /// WeakReference object itself.
        /// </summary>
        public static bool DumpWeakReference(object instance, object parent, string parentFieldName, object parentFieldValue)
        {
            var wr = instance as WeakReference;
            if (wr != null)
            {
                if (wr.IsAlive)
                {
                    Dump(wr.Target, parent, parentFieldName, parentFieldValue);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Log of every field about to be read; CreateSnapShots opens it and disposes it.
        /// </summary>
        static TextWriter _logWriter;
        static int _logCount = 0;

        /// <summary>
        /// Reads only fields declared on type itself, then recurses to the base type, so private
        /// fields of base classes are reached too; the walk ends after System.Object, whose
        /// BaseType is null.
        /// </summary>
        public static void DumpFields(object instance, Type type)
        {
            FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);

            for (int i = 0; i < fields.Length; i++)
            {
                var field = fields[i];
                if (AcceptType(field.FieldType))
                {
                    _logWriter.WriteLine(type.FullName + " : " + field.Name);
                    _logCount++;
                    // Flushing each line keeps the log current up to the field being read.
                    _logWriter.Flush();
                    try
                    {
                        var fieldValue = field.GetValue(instance);
                        Dump(fieldValue, instance, field.Name, fieldValue);
                    }
                    catch
                    {
                    }
                }
            }
            Type baseType = type.BaseType;
            if (baseType != null)
            {
                DumpFields(instance, baseType);
            }
        }

        public static void DumpFields(object instance)
        {
            DumpFields(instance, instance.GetType());
        }

        /// <summary>
        /// Reads sharedMaterials; the materials property would instantiate per-renderer copies.
        /// </summary>
        public static bool DumpRenderer(object instance, object parent, string parentFieldName, object parentFieldValue)
        {
            Renderer renderer = instance as Renderer;
            if (!IsNull(renderer))
            {
                var materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    var material = materials[i];
                    Dump(material, parent, parentFieldName, parentFieldValue);
                }
                return true;
            }
            return false;
        }

        public static bool DumpMeshFilter(object instance, object parent, string parentFieldName, object parentFieldValue)
        {
            MeshFilter meshFilter = instance as MeshFilter;
            if (!IsNull(meshFilter))
            {
                Dump(meshFilter.sharedMesh, parent, parentFieldName, parentFieldValue);
                return true;
            }
            return false;
        }

        public static bool DumpMeshCollider(object instance, object parent, string parentFieldName, object parentFieldValue)
        {
            MeshCollider meshFilter = instance as MeshCollider;
            if (!IsNull(meshFilter))
            {
                Dump(meshFilter.sharedMesh, parent, parentFieldName, parentFieldValue);
                return true;
            }
            return false;
        }

        public static bool DumpCamera(object instance, object parent, string parentFieldName, object parentFieldValue)
        {
            Camera camera = instance as Camera;
            if (!IsNull(camera))
            {
                Dump(camera.targetTexture, parent, parentFieldName, parentFieldValue);
                return true;
            }
            return false;
        }

        public static bool DumpCanvasRenderer(object instance, object parent, string parentFieldName, object parentFieldValue)
        {
            CanvasRenderer renderer = instance as CanvasRenderer;
            if (!IsNull(renderer))
            {
                var materialCound = renderer.materialCount;
                for (int i = 0; i < materialCound; i++)
                {
                    var material = renderer.GetMaterial(i);
                    Dump(material, parent, parentFieldName, parentFieldValue);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// A Transform is replaced by its GameObject, so its components are walked instead.
        /// </summary>
        public static bool DumpTransform(object instance, object parent, string parentFieldName, object parentFieldValue)
        {
            Transform transform = instance as Transform;
            if (!IsNull(transform))
            {
                Dump(transform.gameObject, parent, parentFieldName, parentFieldValue);
                return true;
            }
            return false;
        }

        /// <summary>
        /// For a GameObject outside a valid, named scene, climbs to the root and walks every
        /// component of the whole hierarchy, inactive ones included; inside a scene it walks only
        /// this object's subtree with recursive false. Transforms are skipped since DumpTransform
        /// would lead straight back to a GameObject.
        /// </summary>
        public static bool DumpGameObject(object instance, object parent, string parentFieldName, object parentFieldValue)
        {
            GameObject gameObject = instance as GameObject;
            if (!IsNull(gameObject))
            {
                var scene = gameObject.scene;
                if (!scene.IsValid() || string.IsNullOrEmpty(scene.name))
                {
                    gameObject = gameObject.transform.root.gameObject;
                    var components = gameObject.GetComponentsInChildren<Component>(true);
                    for (int i = 0; i < components.Length; i++)
                    {
                        Component component = components[i];
                        if (component is Transform)
                        {
                            continue;
                        }
                        Dump(component, parent, parentFieldName, parentFieldValue);
                    }
                }
                else
                {
                    var components = gameObject.GetComponentsInChildren<Component>(true);
                    for (int i = 0; i < components.Length; i++)
                    {
                        Component component = components[i];
                        if (component is Transform)
                        {
                            continue;
                        }
                        // With recursive false, a component already recorded is not walked again
                        // when reached through another referrer.
                        Dump(component, parent, parentFieldName, parentFieldValue, false);
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs before TryAdd, so every IAsyncRef stops here and is never walked by reflection.
        /// Only a ref whose resource has a non-empty FilePath is recorded; its Assets, Asset and
        /// each ParentRefs entry are then walked with the ref as parent and those names as field
        /// names.
        /// </summary>
        public static bool DumpIAsyncRef(object instance, object parent, string parentFieldName, object parentFieldValue)
        {
            IAsyncRef asyncRef = instance as IAsyncRef;
            if (!IsNull(asyncRef))
            {
                var resource = asyncRef.Resource;
                if (!IsNull(resource))
                {
                    if (!string.IsNullOrEmpty(resource.FilePath))
                    {
                        TryAdd(instance, parent, parentFieldName, parentFieldValue);

                        Dump(resource.Assets, instance, "Assets", instance);

                        Dump(resource.Asset, instance, "Asset", instance);

                        for (int i = 0; i < resource.ParentRefs.Count; i++)
                        {
                            Dump(resource.ParentRefs[i], instance, "ParentRefs", instance);
                        }

                    }
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Records instance under its referrer and returns whether Dump should walk its contents.
        /// Value types, strings and enums are never stored but always walked. A new object is
        /// walked; a known one is walked again only when a new referrer arrives and recursive is
        /// true. Example: X reached from A is stored and walked; reached from B with recursive true
        /// it gains B and is walked again; reached from A again it is skipped.
        /// </summary>
        public static bool TryAdd(object instance, object parent, string parentFieldName, object parentFieldValue, bool recursive = true)
        {
            if (IsNull(instance))
            {
                return false;
            }
            var type = instance.GetType();
            if (type == typeof(MemoryManager))
            {
                return false;
            }
            if (!type.IsValueType && type != typeof(string) && !(typeof(Enum).IsAssignableFrom(type)))
            {
                Parents parent_;
                bool fullyScanned = false;
                if (!_instances.TryGetValue(instance, out parent_))
                {
                    parent_ = new Parents();
                    try
                    {
                        // ToString can throw; the name then stays empty.
                        parent_.Name = instance.ToString();
                    }
                    catch
                    {
                    }
                    _instances.Add(instance, parent_);
                }
                else
                {
                    fullyScanned = true;
                }
                // An object is never listed as its own referrer, and a null parent marks a root.
                if (!IsNull(parent) && parent != instance)
                {
                    if (!parent_.InstancesSet.Contains(parent))
                    {
                        parent_.InstancesSet.Add(parent);
                        parent_.Instances.Add(parent);
                        parent_.FieldNames.Add(parentFieldName);
                        parent_.FieldValues.Add(parentFieldValue);
                        // A new referrer for a known object triggers another walk only when
                        // recursive is true.
                        fullyScanned = fullyScanned && !recursive;
                    }
                }

                if (fullyScanned)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Entry point of the walk, where order matters: IAsyncRef before TryAdd, then container
        /// handlers, Mesh and Texture as leaves, MonoBehaviour and ScriptableObject by reflection,
        /// a few component types by their assets, other components not at all, GameObjects by their
        /// components, and any remaining object by reflection over its fields.
        /// </summary>
        public static void Dump(object instance, object parent, string parentFieldName = "", object parentFieldValue = null, bool recursive = true)
        {
            if (DumpIAsyncRef(instance, parent, parentFieldName, parentFieldValue))
            {
                return;
            }
            if (!TryAdd(instance, parent, parentFieldName, parentFieldValue, recursive))
            {
                return;
            }
            // Any exception, for example a Unity call on a destroyed object, silently ends the
            // walk of this object.
            try
            {
                if (DumpTransform(instance, parent, parentFieldName, parentFieldValue))
                {
                    return;
                }
                if (DumpDelegate(instance, parent, parentFieldName, parentFieldValue))
                {
                    return;
                }
                if (DumpArray(instance, parent, parentFieldName, parentFieldValue))
                {
                    return;
                }
                if (DumpIEnumerable(instance, parent, parentFieldName, parentFieldValue))
                {
                    return;
                }
                if (DumpMaterial(instance, parent, parentFieldName, parentFieldValue))
                {
                    return;
                }
                if (DumpKeyValuePair(instance, parent, parentFieldName, parentFieldValue))
                {
                    return;
                }
                if (DumpPair(instance, parent, parentFieldName, parentFieldValue))
                {
                    return;
                }
                if (DumpWeakReference(instance, parent, parentFieldName, parentFieldValue))
                {
                    return;
                }
                // Meshes and textures are leaves: their contents are not walked.
                if (instance is Mesh)
                {
                    return;
                }
                if (instance is Texture)
                {
                    return;
                }
                // Scripts are walked field by field; this check comes before the generic Component
                // stop below.
                if (instance is MonoBehaviour)
                {
                    DumpFields(instance);
                    return;
                }
                if (instance is ScriptableObject)
                {
                    DumpFields(instance);
                    return;
                }
                if (DumpRenderer(instance, parent, parentFieldName, parentFieldValue))
                {
                    return;
                }
                if (DumpMeshFilter(instance, parent, parentFieldName, parentFieldValue))
                {
                    return;
                }
                if (DumpMeshCollider(instance, parent, parentFieldName, parentFieldValue))
                {
                    return;
                }
                if (DumpCamera(instance, parent, parentFieldName, parentFieldValue))
                {
                    return;
                }
                if (DumpCanvasRenderer(instance, parent, parentFieldName, parentFieldValue))
                {
                    return;
                }
                // Other component types are recorded but their fields are not walked.
                if (instance is Component)
                {
                    return;
                }
                if (DumpGameObject(instance, parent, parentFieldName, parentFieldValue))
                {
                    return;
                }
                // Anything left, such as plain classes and structs, is walked field by field by
                // reflection.
                DumpFields(instance);
            }
            catch
            {
            }
        }
    }
}
