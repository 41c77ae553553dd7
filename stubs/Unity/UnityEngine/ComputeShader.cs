// Stand-in for the Unity engine (UnityEngine.ComputeShader): not the engine; kernels are found by name (one index per
// name), parameters and keywords set are kept, Dispatch runs nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class ComputeShader : Object
    {
        readonly List<string> m_Kernels = new List<string>();
        readonly HashSet<string> m_Keywords = new HashSet<string>();
        internal readonly PropertyTable m_Props = new PropertyTable();

        public ComputeShader() { }

        /// <summary>
        /// Any new name is appended and given the next index, so this never fails; Unity throws for
        /// a kernel the shader does not have.
        /// </summary>
        public int FindKernel(string name)
        {
            lock (m_Kernels)
            {
                int i = m_Kernels.IndexOf(name);
                if (i >= 0) return i;
                m_Kernels.Add(name);
                return m_Kernels.Count - 1;
            }
        }
        /// <summary>
        /// Always true here; Unity is false for a name the shader lacks.
        /// </summary>
        public bool HasKernel(string name) => true;
        /// <summary>
        /// The same 8 by 8 by 1 is given for every kernel index; Unity reports that kernel's own
        /// thread group size.
        /// </summary>
        public void GetKernelThreadGroupSizes(int kernelIndex, out uint x, out uint y, out uint z) { x = 8; y = 8; z = 1; }
        public bool IsSupported(int kernelIndex) => true;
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

        public void SetFloat(int nameID, float val) => m_Props.Set(nameID, val);
        public void SetFloat(string name, float val) => SetFloat(Shader.PropertyToID(name), val);
        public void SetInt(int nameID, int val) => m_Props.Set(nameID, val);
        public void SetInt(string name, int val) => SetInt(Shader.PropertyToID(name), val);
        public void SetBool(int nameID, bool val) => m_Props.Set(nameID, val ? 1 : 0);
        public void SetBool(string name, bool val) => SetBool(Shader.PropertyToID(name), val);
        public void SetVector(int nameID, Vector4 val) => m_Props.Set(nameID, val);
        public void SetVector(string name, Vector4 val) => SetVector(Shader.PropertyToID(name), val);
        public void SetMatrix(int nameID, Matrix4x4 val) => m_Props.Set(nameID, val);
        public void SetMatrix(string name, Matrix4x4 val) => SetMatrix(Shader.PropertyToID(name), val);
        /// <summary>
        /// The kernel index is ignored, so one texture or buffer per property is shared by all
        /// kernels; Unity binds these per kernel.
        /// </summary>
        public void SetTexture(int kernelIndex, int nameID, Texture texture) => m_Props.Set(nameID, texture);
        public void SetTexture(int kernelIndex, string name, Texture texture) => SetTexture(kernelIndex, Shader.PropertyToID(name), texture);
        public void SetTexture(int kernelIndex, int nameID, Texture texture, int mipLevel) => m_Props.Set(nameID, texture);
        public void SetTexture(int kernelIndex, string name, Texture texture, int mipLevel) => SetTexture(kernelIndex, Shader.PropertyToID(name), texture);
        public void SetTexture(int kernelIndex, int nameID, RenderTexture texture, int mipLevel, RenderTextureSubElement element) => m_Props.Set(nameID, (Texture)texture);
        public void SetBuffer(int kernelIndex, int nameID, ComputeBuffer buffer) => m_Props.Set(nameID, buffer);
        public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer) => SetBuffer(kernelIndex, Shader.PropertyToID(name), buffer);
        public void SetBuffer(int kernelIndex, int nameID, GraphicsBuffer buffer) => m_Props.Set(nameID, buffer);
        public void SetBuffer(int kernelIndex, string name, GraphicsBuffer buffer) => SetBuffer(kernelIndex, Shader.PropertyToID(name), buffer);
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) { }
        public void DispatchIndirect(int kernelIndex, ComputeBuffer argsBuffer, uint argsOffset = 0) { }
        public void DispatchIndirect(int kernelIndex, GraphicsBuffer argsBuffer, uint argsOffset = 0) { }
    }

    public static class ComputeShaderKeywordExtensions
    {
        public static void EnableKeyword(this ComputeShader target, in LocalKeyword keyword) => target.EnableKeyword(keyword.name);
        public static void DisableKeyword(this ComputeShader target, in LocalKeyword keyword) => target.DisableKeyword(keyword.name);
        public static bool IsKeywordEnabled(this ComputeShader target, in LocalKeyword keyword) => target.IsKeywordEnabled(keyword.name);
        public static void SetKeyword(this ComputeShader target, in LocalKeyword keyword, bool value) => target.SetKeyword(keyword, value);
    }
}
