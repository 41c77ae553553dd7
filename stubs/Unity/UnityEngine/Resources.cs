// Stand-in for the Unity engine (UnityEngine.Resources, ResourceRequest, TextAsset): not the engine; Resources.Load
// returns the objects registered by the engine side (UnityEngine.StandIn.Engine.RegisterResource), else a
// TextAsset read from the `Resources` folder beside the assembly, else null.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] m_Bytes;
        public TextAsset() : this("") { }
        public TextAsset(string text) { m_Bytes = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes, string name) { m_Bytes = bytes; this.name = name; }
        public string text => Encoding.UTF8.GetString(m_Bytes);
        public byte[] bytes => m_Bytes;
        public long dataSize => m_Bytes.LongLength;
        public override string ToString() => text;
    }

    public class ResourceRequest : AsyncOperation
    {
        internal Object m_Asset;
        public Object asset => m_Asset;
    }

    public static class Resources
    {
        static readonly Dictionary<string, Func<Object>> s_Registered = new Dictionary<string, Func<Object>>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, Object> s_Loaded = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        internal static void Register(string path, Func<Object> load)
        {
            s_Registered[Normalize(path)] = load;
            s_Loaded.Remove(Normalize(path));
        }

        static string Normalize(string path) => (path ?? "").Replace('\\', '/').Trim('/');

        static string Folder => Path.Combine(AppContext.BaseDirectory, "Resources");

        static Object LoadAny(string path, Type type)
        {
            string key = Normalize(path);
            if (s_Loaded.TryGetValue(key, out Object cached) && cached != null && type.IsInstanceOfType(cached)) return cached;
            Object result = null;
            if (s_Registered.TryGetValue(key, out Func<Object> load))
            {
                result = load();
                if (result is GameObject go && type.IsSubclassOf(typeof(Component))) result = go.GetComponent(type);
            }
            else
            {
                string file = FindFile(key);
                if (file != null) result = FromFile(file, type);
            }
            if (result != null && !type.IsInstanceOfType(result)) result = null;
            if (result != null) s_Loaded[key] = result;
            return result;
        }

        // A ScriptableObject ships as <path>.json: its serialized fields in JSON, with "$type" naming its class when the
        // caller does not say it. Any other file is a TextAsset.
        static Object FromFile(string file, Type type)
        {
            string name = Path.GetFileNameWithoutExtension(file);
            if (file.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                Newtonsoft.Json.Linq.JObject o = null;
                try { o = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(file)); } catch { }
                string typeName = o != null ? (string)o["$type"] : null;
                Type soType = typeName != null ? StandIn.Lifecycle.FindType(typeName) : type;
                if (o != null && soType != null && typeof(ScriptableObject).IsAssignableFrom(soType) && !soType.IsAbstract && type.IsAssignableFrom(soType))
                {
                    var so = ScriptableObject.CreateInstance(soType);
                    o.Remove("$type");
                    try { JsonUtility.FromJsonOverwrite(o.ToString(), so); }
                    catch (Exception e) { Debug.LogException(e); }
                    so.name = name;
                    return so;
                }
            }
            if (type.IsAssignableFrom(typeof(TextAsset))) return new TextAsset(File.ReadAllBytes(file), name);
            return null;
        }

        static string FindFile(string key)
        {
            try
            {
                string dir = Path.GetDirectoryName(Path.Combine(Folder, key));
                if (dir == null || !Directory.Exists(dir)) return null;
                string name = Path.GetFileName(key);
                return Directory.GetFiles(dir).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(name, StringComparison.OrdinalIgnoreCase) && !f.EndsWith(".meta"));
            }
            catch { return null; }
        }

        public static Object Load(string path) => LoadAny(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance) => LoadAny(path, systemTypeInstance);
        public static T Load<T>(string path) where T : Object => (T)LoadAny(path, typeof(T));

        public static ResourceRequest LoadAsync(string path) => LoadAsync(path, typeof(Object));
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));
        public static ResourceRequest LoadAsync(string path, Type type)
        {
            // The asset is loaded during this call, and only the request's completion waits for
            // the scheduled callback. In Unity the load itself runs in the background.
            var req = new ResourceRequest { m_Asset = LoadAny(path, type) };
            StandIn.Engine.Schedule(0f, req.Complete);
            return req;
        }

        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));
        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            string key = Normalize(path);
            var keys = s_Registered.Keys.Where(k => key.Length == 0 || k.StartsWith(key + "/", StringComparison.OrdinalIgnoreCase) || k.Equals(key, StringComparison.OrdinalIgnoreCase)).ToList();
            var list = keys.Select(k => LoadAny(k, systemTypeInstance)).Where(o => o != null).ToList();
            if (systemTypeInstance.IsAssignableFrom(typeof(TextAsset)))
            {
                string dir = Path.Combine(Folder, key);
                if (Directory.Exists(dir))
                    foreach (string f in Directory.GetFiles(dir).Where(f => !f.EndsWith(".meta")))
                        list.Add(new TextAsset(File.ReadAllBytes(f), Path.GetFileNameWithoutExtension(f)));
            }
            return list.ToArray();
        }

        // As the engine's: the array's element type is the type asked for (a caller may cast it to that type's array).
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            Object[] found = Object.AllLiveObjects().Where(type.IsInstanceOfType).ToArray();
            var typed = (Object[])Array.CreateInstance(type, found.Length);
            Array.Copy(found, typed, found.Length);
            return typed;
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllLiveObjects().OfType<T>().ToArray();
        /// <summary>
        /// This does nothing, and the asset stays in the load cache, so a later Load returns the
        /// same object. Unity unloads the asset from memory.
        /// </summary>
        public static void UnloadAsset(Object assetToUnload) { }
        public static AsyncOperation UnloadUnusedAssets()
        {
            // This frees nothing and only completes on the scheduled callback. Unity unloads the
            // assets that are no longer referenced.
            var op = new AsyncOperation();
            StandIn.Engine.Schedule(0f, op.Complete);
            return op;
        }
    }
}
