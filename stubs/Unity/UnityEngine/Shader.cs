// Stand-in for the Unity engine (UnityEngine.Shader): not the engine; PropertyToID gives one stable id per name,
// Find gives one shader object per name, global values and keywords are kept in a table and returned.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    [Serializable]
    internal sealed class PropertyTable
    {
        readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();
        public void Set(int id, object v) { lock (m_Values) m_Values[id] = v; }
        public T Get<T>(int id, T fallback = default) { lock (m_Values) return m_Values.TryGetValue(id, out object v) && v is T t ? t : fallback; }
        public bool Has(int id) { lock (m_Values) return m_Values.ContainsKey(id); }
        public void Clear() { lock (m_Values) m_Values.Clear(); }
        public bool IsEmpty { get { lock (m_Values) return m_Values.Count == 0; } }
        public void CopyFrom(PropertyTable other) { lock (other.m_Values) lock (m_Values) foreach (var kv in other.m_Values) m_Values[kv.Key] = kv.Value is Array a ? a.Clone() : kv.Value; }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly List<string> s_Names = new List<string>();
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        static readonly PropertyTable s_Globals = new PropertyTable();
        static readonly HashSet<string> s_Keywords = new HashSet<string>();

        internal Shader(string name) { this.name = name; }

        /// <summary>
        /// Ids are handed out as 0, 1, 2 in the order names are first asked for, so their values
        /// depend on call order, unlike the engine-assigned ids in Unity.
        /// </summary>
        public static int PropertyToID(string name)
        {
            if (name == null) name = "";
            lock (s_Ids)
            {
                if (s_Ids.TryGetValue(name, out int id)) return id;
                id = s_Names.Count;
                s_Names.Add(name);
                s_Ids[name] = id;
                return id;
            }
        }

        /// <summary>
        /// Any non-empty name yields a shader, which is made on first request and reused after
        /// that, while Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (s_Shaders)
            {
                if (!s_Shaders.TryGetValue(name, out Shader s) || s == null) { s = new Shader(name); s_Shaders[name] = s; }
                return s;
            }
        }

        /// <summary>
        /// These are fixed for every shader, while Unity reads both from the shader itself.
        /// </summary>
        public int renderQueue => 2000;
        public int passCount => 1;

        // ---- keywords ----
        public static void EnableKeyword(string keyword) { lock (s_Keywords) s_Keywords.Add(keyword); }
        public static void DisableKeyword(string keyword) { lock (s_Keywords) s_Keywords.Remove(keyword); }
        public static bool IsKeywordEnabled(string keyword) { lock (s_Keywords) return s_Keywords.Contains(keyword); }
        public static void EnableKeyword(GlobalKeyword keyword) => EnableKeyword(keyword.name);
        public static void EnableKeyword(ref GlobalKeyword keyword) => EnableKeyword(keyword.name);
        public static void DisableKeyword(GlobalKeyword keyword) => DisableKeyword(keyword.name);
        public static void DisableKeyword(ref GlobalKeyword keyword) => DisableKeyword(keyword.name);
        public static bool IsKeywordEnabled(GlobalKeyword keyword) => IsKeywordEnabled(keyword.name);
        public static bool IsKeywordEnabled(ref GlobalKeyword keyword) => IsKeywordEnabled(keyword.name);
        public static void SetKeyword(GlobalKeyword keyword, bool value) { if (value) EnableKeyword(keyword.name); else DisableKeyword(keyword.name); }
        public static void SetKeyword(ref GlobalKeyword keyword, bool value) => SetKeyword(keyword, value);

        // ---- globals ----
        public static void SetGlobalFloat(int nameID, float value) => s_Globals.Set(nameID, value);
        public static void SetGlobalFloat(string name, float value) => SetGlobalFloat(PropertyToID(name), value);
        public static void SetGlobalInt(int nameID, int value) => s_Globals.Set(nameID, (float)value);
        public static void SetGlobalInt(string name, int value) => SetGlobalInt(PropertyToID(name), value);
        public static void SetGlobalInteger(int nameID, int value) => s_Globals.Set(nameID, value);
        public static void SetGlobalInteger(string name, int value) => SetGlobalInteger(PropertyToID(name), value);
        public static void SetGlobalVector(int nameID, Vector4 value) => s_Globals.Set(nameID, value);
        public static void SetGlobalVector(string name, Vector4 value) => SetGlobalVector(PropertyToID(name), value);
        public static void SetGlobalColor(int nameID, Color value) => s_Globals.Set(nameID, value);
        public static void SetGlobalColor(string name, Color value) => SetGlobalColor(PropertyToID(name), value);
        public static void SetGlobalMatrix(int nameID, Matrix4x4 value) => s_Globals.Set(nameID, value);
        public static void SetGlobalMatrix(string name, Matrix4x4 value) => SetGlobalMatrix(PropertyToID(name), value);
        public static void SetGlobalTexture(int nameID, Texture value) => s_Globals.Set(nameID, value);
        public static void SetGlobalTexture(string name, Texture value) => SetGlobalTexture(PropertyToID(name), value);
        /// <summary>
        /// The sub-element argument is ignored and the whole texture is stored.
        /// </summary>
        public static void SetGlobalTexture(int nameID, RenderTexture value, RenderTextureSubElement element) => s_Globals.Set(nameID, (Texture)value);
        public static void SetGlobalBuffer(int nameID, ComputeBuffer value) => s_Globals.Set(nameID, value);
        public static void SetGlobalBuffer(string name, ComputeBuffer value) => SetGlobalBuffer(PropertyToID(name), value);
        public static void SetGlobalBuffer(int nameID, GraphicsBuffer value) => s_Globals.Set(nameID, value);
        public static void SetGlobalBuffer(string name, GraphicsBuffer value) => SetGlobalBuffer(PropertyToID(name), value);
        /// <summary>
        /// Offset and size are ignored in both overloads, and the whole buffer is stored under the
        /// id.
        /// </summary>
        public static void SetGlobalConstantBuffer(int nameID, ComputeBuffer value, int offset, int size) => s_Globals.Set(nameID, value);
        public static void SetGlobalConstantBuffer(int nameID, GraphicsBuffer value, int offset, int size) => s_Globals.Set(nameID, value);
        public static void SetGlobalFloatArray(int nameID, float[] values) => s_Globals.Set(nameID, values?.Clone());
        public static void SetGlobalFloatArray(string name, float[] values) => SetGlobalFloatArray(PropertyToID(name), values);
        public static void SetGlobalFloatArray(int nameID, List<float> values) => s_Globals.Set(nameID, values?.ToArray());
        public static void SetGlobalVectorArray(int nameID, Vector4[] values) => s_Globals.Set(nameID, values?.Clone());
        public static void SetGlobalVectorArray(string name, Vector4[] values) => SetGlobalVectorArray(PropertyToID(name), values);
        public static void SetGlobalVectorArray(int nameID, List<Vector4> values) => s_Globals.Set(nameID, values?.ToArray());
        public static void SetGlobalMatrixArray(int nameID, Matrix4x4[] values) => s_Globals.Set(nameID, values?.Clone());
        public static void SetGlobalMatrixArray(string name, Matrix4x4[] values) => SetGlobalMatrixArray(PropertyToID(name), values);
    }

}

namespace UnityEngine.Rendering
{
}
