// Stand-in for the Unity engine (UnityEngine.Material, UnityEngine.MaterialPropertyBlock): not the engine; a material
// keeps its shader, the properties and keywords set on it and returns them; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Material : Object
    {
        internal readonly PropertyTable m_Props = new PropertyTable();
        readonly HashSet<string> m_Keywords = new HashSet<string>();
        readonly Dictionary<string, bool> m_PassEnabled = new Dictionary<string, bool>();
        readonly Dictionary<string, string> m_Tags = new Dictionary<string, string>();
        Shader m_Shader;
        int m_RenderQueue = -1;
        internal Renderer m_InstanceOwner;   // the renderer whose .material/.materials made this copy

        public Material(Shader shader) { m_Shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            if (source == null) return;
            m_Shader = source.m_Shader; name = source.name; m_RenderQueue = source.m_RenderQueue;
            m_Props.CopyFrom(source.m_Props);
            foreach (string k in source.m_Keywords) m_Keywords.Add(k);
            foreach (var kv in source.m_PassEnabled) m_PassEnabled[kv.Key] = kv.Value;
            m_Passes.AddRange(source.m_Passes);
            foreach (var kv in source.m_Tags) m_Tags[kv.Key] = kv.Value;
            enableInstancing = source.enableInstancing; globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public Shader shader { get => m_Shader; set => m_Shader = value; }
        public int renderQueue { get => m_RenderQueue < 0 ? (m_Shader != null ? m_Shader.renderQueue : 2000) : m_RenderQueue; set => m_RenderQueue = value; }
        public bool enableInstancing { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        /// <summary>
        /// Counts the pass names FindPass has handed out so far, with at least 1 once a shader is
        /// set, so the value grows as new names are asked for; Unity gives the number of passes the
        /// shader really has.
        /// </summary>
        public int passCount { get { lock (m_Passes) return m_Shader == null ? 0 : Math.Max(1, m_Passes.Count); } }
        public Material parent { get; set; }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }

        // The shader is not compiled here, so its property list is unknown: a material with a shader is taken to declare
        // every property asked about (callers ask before setting what their shader is written with).
        public bool HasProperty(int nameID) => m_Shader != null || m_Props.Has(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// True only after SetBuffer has stored something under this ID, unlike HasProperty above;
        /// Unity answers from the buffer properties the shader declares.
        /// </summary>
        public bool HasBuffer(int nameID) => m_Props.Has(nameID);

        public void SetFloat(int nameID, float value) => m_Props.Set(nameID, value);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => m_Props.Get<float>(nameID);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetInt(int nameID, int value) => m_Props.Set(nameID, (float)value);
        public void SetInt(string name, int value) => SetInt(Shader.PropertyToID(name), value);
        public int GetInt(int nameID) => (int)m_Props.Get<float>(nameID);
        public int GetInt(string name) => GetInt(Shader.PropertyToID(name));
        public void SetInteger(int nameID, int value) => m_Props.Set(nameID, value);
        public void SetInteger(string name, int value) => SetInteger(Shader.PropertyToID(name), value);
        public int GetInteger(int nameID) => m_Props.Get<int>(nameID);
        public int GetInteger(string name) => GetInteger(Shader.PropertyToID(name));
        public void SetColor(int nameID, Color value) => m_Props.Set(nameID, value);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => m_Props.Get<Color>(nameID);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetVector(int nameID, Vector4 value) => m_Props.Set(nameID, value);
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public Vector4 GetVector(int nameID) => m_Props.Get<Vector4>(nameID);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public void SetMatrix(int nameID, Matrix4x4 value) => m_Props.Set(nameID, value);
        public void SetMatrix(string name, Matrix4x4 value) => SetMatrix(Shader.PropertyToID(name), value);
        public Matrix4x4 GetMatrix(int nameID) => m_Props.Get<Matrix4x4>(nameID);
        public Matrix4x4 GetMatrix(string name) => GetMatrix(Shader.PropertyToID(name));
        public void SetTexture(int nameID, Texture value) => m_Props.Set(nameID, value);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        /// <summary>
        /// The sub-element is ignored and the whole texture is stored, where Unity binds the chosen
        /// part of the render texture, such as its depth or stencil.
        /// </summary>
        public void SetTexture(int nameID, RenderTexture value, RenderTextureSubElement element) => m_Props.Set(nameID, (Texture)value);
        public Texture GetTexture(int nameID) => m_Props.Get<Texture>(nameID);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public void SetTextureOffset(int nameID, Vector2 value) => m_Props.Set(-1 - nameID * 2, value);
        public void SetTextureOffset(string name, Vector2 value) => SetTextureOffset(Shader.PropertyToID(name), value);
        public Vector2 GetTextureOffset(int nameID) => m_Props.Get<Vector2>(-1 - nameID * 2);
        public Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));
        public void SetTextureScale(int nameID, Vector2 value) => m_Props.Set(-2 - nameID * 2, value);
        public void SetTextureScale(string name, Vector2 value) => SetTextureScale(Shader.PropertyToID(name), value);
        public Vector2 GetTextureScale(int nameID) => m_Props.Get(-2 - nameID * 2, Vector2.one);
        public Vector2 GetTextureScale(string name) => GetTextureScale(Shader.PropertyToID(name));
        public void SetBuffer(int nameID, ComputeBuffer value) => m_Props.Set(nameID, value);
        public void SetBuffer(string name, ComputeBuffer value) => SetBuffer(Shader.PropertyToID(name), value);
        public void SetBuffer(int nameID, GraphicsBuffer value) => m_Props.Set(nameID, value);
        public void SetBuffer(string name, GraphicsBuffer value) => SetBuffer(Shader.PropertyToID(name), value);
        public float[] GetFloatArray(int nameID) => m_Props.Get<float[]>(nameID);
        public float[] GetFloatArray(string name) => GetFloatArray(Shader.PropertyToID(name));
        public Vector4[] GetVectorArray(int nameID) => m_Props.Get<Vector4[]>(nameID);
        public Vector4[] GetVectorArray(string name) => GetVectorArray(Shader.PropertyToID(name));
        public Color[] GetColorArray(int nameID) => m_Props.Get<Color[]>(nameID);
        public Color[] GetColorArray(string name) => GetColorArray(Shader.PropertyToID(name));
        public Matrix4x4[] GetMatrixArray(int nameID) => m_Props.Get<Matrix4x4[]>(nameID);
        public Matrix4x4[] GetMatrixArray(string name) => GetMatrixArray(Shader.PropertyToID(name));

        // ---- keywords ----
        public string[] shaderKeywords { get { lock (m_Keywords) return new List<string>(m_Keywords).ToArray(); } set { lock (m_Keywords) { m_Keywords.Clear(); if (value != null) foreach (string k in value) m_Keywords.Add(k); } } }
        public void EnableKeyword(string keyword) { lock (m_Keywords) m_Keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { lock (m_Keywords) m_Keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { lock (m_Keywords) return m_Keywords.Contains(keyword); }
        public void EnableKeyword(LocalKeyword keyword) => EnableKeyword(keyword.name);
        public void EnableKeyword(ref LocalKeyword keyword) => EnableKeyword(keyword.name);
        public void DisableKeyword(LocalKeyword keyword) => DisableKeyword(keyword.name);
        public void DisableKeyword(ref LocalKeyword keyword) => DisableKeyword(keyword.name);
        public bool IsKeywordEnabled(LocalKeyword keyword) => IsKeywordEnabled(keyword.name);
        public bool IsKeywordEnabled(ref LocalKeyword keyword) => IsKeywordEnabled(keyword.name);
        public void SetKeyword(LocalKeyword keyword, bool value) { if (value) EnableKeyword(keyword.name); else DisableKeyword(keyword.name); }
        public void SetKeyword(ref LocalKeyword keyword, bool value) => SetKeyword(keyword, value);

        // ---- passes and tags ----
        // Like its properties, the shader's passes are unknown here: each pass name asked for gets the next index.
        readonly List<string> m_Passes = new List<string>();
        /// <summary>
        /// For a non-empty name with a shader set this never gives -1, where Unity gives -1 for a
        /// pass the shader does not contain.
        /// </summary>
        public int FindPass(string passName)
        {
            if (m_Shader == null || string.IsNullOrEmpty(passName)) return -1;
            lock (m_Passes)
            {
                int i = m_Passes.IndexOf(passName);
                if (i >= 0) return i;
                m_Passes.Add(passName);
                return m_Passes.Count - 1;
            }
        }
        public string GetPassName(int pass) { lock (m_Passes) return pass >= 0 && pass < m_Passes.Count ? m_Passes[pass] : ""; }
        public void SetShaderPassEnabled(string passName, bool enabled) { lock (m_PassEnabled) m_PassEnabled[passName] = enabled; }
        public string GetTag(string tag, bool searchFallbacks) => GetTag(tag, searchFallbacks, "");
        /// <summary>
        /// Nothing in this class ever adds to m_Tags, so this always returns defaultValue (an empty
        /// string from the shorter overload), and searchFallbacks is ignored; Unity reads the tag
        /// from the shader.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) { lock (m_Tags) return m_Tags.TryGetValue(tag, out string v) ? v : defaultValue; }
        public void CopyPropertiesFromMaterial(Material mat) { if (mat != null) m_Props.CopyFrom(mat.m_Props); }
        /// <summary>
        /// Leaves the material unchanged, where Unity blends the colours and floats of start and
        /// end by t.
        /// </summary>
        public void Lerp(Material start, Material end, float t) { }
    }

    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0 }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyTable m_Props = new PropertyTable();
        public bool isEmpty => m_Props.IsEmpty;
        public void Clear() => m_Props.Clear();
        public bool HasProperty(int nameID) => m_Props.Has(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public void SetFloat(int nameID, float value) => m_Props.Set(nameID, value);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => m_Props.Get<float>(nameID);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetInt(int nameID, int value) => m_Props.Set(nameID, (float)value);
        public void SetInt(string name, int value) => SetInt(Shader.PropertyToID(name), value);
        public int GetInt(int nameID) => (int)m_Props.Get<float>(nameID);
        public void SetInteger(int nameID, int value) => m_Props.Set(nameID, value);
        public void SetInteger(string name, int value) => SetInteger(Shader.PropertyToID(name), value);
        public int GetInteger(int nameID) => m_Props.Get<int>(nameID);
        public void SetColor(int nameID, Color value) => m_Props.Set(nameID, value);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => m_Props.Get<Color>(nameID);
        public void SetVector(int nameID, Vector4 value) => m_Props.Set(nameID, value);
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public Vector4 GetVector(int nameID) => m_Props.Get<Vector4>(nameID);
        public void SetMatrix(int nameID, Matrix4x4 value) => m_Props.Set(nameID, value);
        public void SetMatrix(string name, Matrix4x4 value) => SetMatrix(Shader.PropertyToID(name), value);
        public Matrix4x4 GetMatrix(int nameID) => m_Props.Get<Matrix4x4>(nameID);
        public void SetTexture(int nameID, Texture value) => m_Props.Set(nameID, value);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        /// <summary>
        /// As on Material, the sub-element is ignored and the whole texture is stored.
        /// </summary>
        public void SetTexture(int nameID, RenderTexture value, RenderTextureSubElement element) => m_Props.Set(nameID, (Texture)value);
        public Texture GetTexture(int nameID) => m_Props.Get<Texture>(nameID);
        public void SetBuffer(int nameID, ComputeBuffer value) => m_Props.Set(nameID, value);
        public void SetBuffer(string name, ComputeBuffer value) => SetBuffer(Shader.PropertyToID(name), value);
        public void SetBuffer(int nameID, GraphicsBuffer value) => m_Props.Set(nameID, value);
        public void SetBuffer(string name, GraphicsBuffer value) => SetBuffer(Shader.PropertyToID(name), value);
        public float[] GetFloatArray(int nameID) => m_Props.Get<float[]>(nameID);
        public Vector4[] GetVectorArray(int nameID) => m_Props.Get<Vector4[]>(nameID);
        public Matrix4x4[] GetMatrixArray(int nameID) => m_Props.Get<Matrix4x4[]>(nameID);
        internal void CopyTo(MaterialPropertyBlock other) => other.m_Props.CopyFrom(m_Props);
    }

    public static class MaterialKeywordExtensions
    {
        public static void EnableKeyword(this Material target, in LocalKeyword keyword) => target.EnableKeyword(keyword.name);
        public static void DisableKeyword(this Material target, in LocalKeyword keyword) => target.DisableKeyword(keyword.name);
        public static bool IsKeywordEnabled(this Material target, in LocalKeyword keyword) => target.IsKeywordEnabled(keyword.name);
        public static void SetKeyword(this Material target, in LocalKeyword keyword, bool value) => target.SetKeyword(keyword, value);
    }
}
