// Stand-in for the Unity engine (UnityEngine.Mesh, Mesh.MeshData, MeshTopology, BoneWeight): not the engine; a mesh keeps
// the vertices, normals, tangents, colours, uvs, indices, sub-meshes, bones and bounds set on it and returns them.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public struct BoneWeight : IEquatable<BoneWeight>
    {
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
        public bool Equals(BoneWeight o) => weight0 == o.weight0 && weight1 == o.weight1 && weight2 == o.weight2 && weight3 == o.weight3 && boneIndex0 == o.boneIndex0 && boneIndex1 == o.boneIndex1 && boneIndex2 == o.boneIndex2 && boneIndex3 == o.boneIndex3;
        public override bool Equals(object o) => o is BoneWeight b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(boneIndex0, boneIndex1, weight0, weight1);
        public static bool operator ==(BoneWeight a, BoneWeight b) => a.Equals(b);
        public static bool operator !=(BoneWeight a, BoneWeight b) => !a.Equals(b);
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
        public Vector4 lightmapScaleOffset { get; set; }
        public Vector4 realtimeLightmapScaleOffset { get; set; }
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = Array.Empty<Vector3>();
        Vector3[] m_Normals = Array.Empty<Vector3>();
        Vector4[] m_Tangents = Array.Empty<Vector4>();
        Color[] m_Colors = Array.Empty<Color>();
        readonly Vector4[][] m_UVs = new Vector4[8][];
        readonly int[] m_UVDims = new int[8];
        readonly List<int[]> m_Indices = new List<int[]> { Array.Empty<int>() };
        readonly List<SubMeshDescriptor> m_SubMeshes = new List<SubMeshDescriptor> { new SubMeshDescriptor(0, 0) };
        BoneWeight[] m_BoneWeights = Array.Empty<BoneWeight>();
        Matrix4x4[] m_Bindposes = Array.Empty<Matrix4x4>();
        VertexAttributeDescriptor[] m_Layout = Array.Empty<VertexAttributeDescriptor>();
        int m_VertexBufferCount;
        Bounds m_Bounds;

        public Mesh() { }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public bool isReadable => true;
        public int vertexCount => m_VertexBufferCount > m_Vertices.Length ? m_VertexBufferCount : m_Vertices.Length;
        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                if (value < 0) value = 0;
                while (m_SubMeshes.Count < value) { m_SubMeshes.Add(new SubMeshDescriptor(0, 0)); m_Indices.Add(Array.Empty<int>()); }
                while (m_SubMeshes.Count > value) { m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1); m_Indices.RemoveAt(m_Indices.Count - 1); }
            }
        }
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }
        public int vertexBufferCount => Math.Max(1, m_Layout.Length == 0 ? 1 : MaxStream() + 1);
        public int vertexAttributeCount => m_Layout.Length;
        public int blendShapeCount => 0;
        public GraphicsBuffer.Target vertexBufferTarget { get; set; } = GraphicsBuffer.Target.Vertex;
        public GraphicsBuffer.Target indexBufferTarget { get; set; } = GraphicsBuffer.Target.Index;
        int MaxStream() { int m = 0; foreach (var a in m_Layout) m = Math.Max(m, a.stream); return m; }

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set { m_Vertices = value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone(); }
        public Vector4[] tangents { get => (Vector4[])m_Tangents.Clone(); set => m_Tangents = value == null ? Array.Empty<Vector4>() : (Vector4[])value.Clone(); }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = value == null ? Array.Empty<Color>() : (Color[])value.Clone(); }
        public Color32[] colors32
        {
            get { var r = new Color32[m_Colors.Length]; for (int i = 0; i < r.Length; i++) r[i] = m_Colors[i]; return r; }
            set { if (value == null) { m_Colors = Array.Empty<Color>(); return; } m_Colors = new Color[value.Length]; for (int i = 0; i < value.Length; i++) m_Colors[i] = value[i]; }
        }
        public Vector2[] uv { get => GetUV2(0); set => SetUV2(0, value); }
        public Vector2[] uv2 { get => GetUV2(1); set => SetUV2(1, value); }
        public Vector2[] uv3 { get => GetUV2(2); set => SetUV2(2, value); }
        public Vector2[] uv4 { get => GetUV2(3); set => SetUV2(3, value); }
        public Vector2[] uv5 { get => GetUV2(4); set => SetUV2(4, value); }
        public Vector2[] uv6 { get => GetUV2(5); set => SetUV2(5, value); }
        public Vector2[] uv7 { get => GetUV2(6); set => SetUV2(6, value); }
        public Vector2[] uv8 { get => GetUV2(7); set => SetUV2(7, value); }
        Vector2[] GetUV2(int ch) { var s = m_UVs[ch]; if (s == null) return Array.Empty<Vector2>(); var r = new Vector2[s.Length]; for (int i = 0; i < s.Length; i++) r[i] = new Vector2(s[i].x, s[i].y); return r; }
        void SetUV2(int ch, Vector2[] v) { if (v == null) { m_UVs[ch] = null; return; } var r = new Vector4[v.Length]; for (int i = 0; i < v.Length; i++) r[i] = new Vector4(v[i].x, v[i].y, 0f, 0f); m_UVs[ch] = r; m_UVDims[ch] = 2; }

        public int[] triangles
        {
            get { var all = new List<int>(); for (int i = 0; i < m_Indices.Count; i++) if (m_SubMeshes[i].topology == MeshTopology.Triangles) all.AddRange(m_Indices[i]); return all.ToArray(); }
            set { subMeshCount = 1; SetTriangles(value, 0); }
        }
        public BoneWeight[] boneWeights { get => (BoneWeight[])m_BoneWeights.Clone(); set => m_BoneWeights = value == null ? Array.Empty<BoneWeight>() : (BoneWeight[])value.Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_Bindposes.Clone(); set => m_Bindposes = value == null ? Array.Empty<Matrix4x4>() : (Matrix4x4[])value.Clone(); }

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = Array.Empty<Vector3>(); m_Normals = Array.Empty<Vector3>(); m_Tangents = Array.Empty<Vector4>(); m_Colors = Array.Empty<Color>();
            for (int i = 0; i < 8; i++) m_UVs[i] = null;
            m_BoneWeights = Array.Empty<BoneWeight>(); m_VertexBufferCount = 0;
            m_Indices.Clear(); m_Indices.Add(Array.Empty<int>()); m_SubMeshes.Clear(); m_SubMeshes.Add(new SubMeshDescriptor(0, 0));
            if (!keepVertexLayout) m_Layout = Array.Empty<VertexAttributeDescriptor>();
            m_Bounds = default;
        }
        public void MarkDynamic() { }
        public void MarkModified() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void Optimize() { }
        public void OptimizeIndexBuffers() { }
        public void OptimizeReorderVertexBuffer() { }

        public void RecalculateBounds() => RecalculateBounds(MeshUpdateFlags.Default);
        public void RecalculateBounds(MeshUpdateFlags flags)
        {
            if (m_Vertices.Length == 0) { m_Bounds = default; return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            m_Bounds = new Bounds((min + max) * 0.5f, max - min);
        }
        public void RecalculateNormals() => RecalculateNormals(MeshUpdateFlags.Default);
        public void RecalculateNormals(MeshUpdateFlags flags)
        {
            var n = new Vector3[m_Vertices.Length];
            int[] t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 a = m_Vertices[t[i]], b = m_Vertices[t[i + 1]], c = m_Vertices[t[i + 2]];
                Vector3 f = Vector3.Cross(b - a, c - a);
                n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }
        public void RecalculateTangents() { m_Tangents = new Vector4[m_Vertices.Length]; for (int i = 0; i < m_Tangents.Length; i++) m_Tangents[i] = new Vector4(1f, 0f, 0f, 1f); }
        public void RecalculateTangents(MeshUpdateFlags flags) => RecalculateTangents();
        public void RecalculateUVDistributionMetrics(float uvAreaThreshold = 1e-9f) { }
        public float GetUVDistributionMetric(int uvSetIndex) => 1f;

        // ---- list accessors ----
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetVertices(List<Vector3> inVertices, int start, int length) => vertices = inVertices?.GetRange(start, length).ToArray();
        public void SetVertices(Vector3[] inVertices, int start, int length) { var r = new Vector3[length]; Array.Copy(inVertices, start, r, 0, length); vertices = r; }
        public void SetVertices<T>(NativeArray<T> inVertices) where T : struct => SetVertices(inVertices, 0, inVertices.Length);
        public void SetVertices<T>(NativeArray<T> inVertices, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        { var a = inVertices.ToArray(); var r = new Vector3[length]; for (int i = 0; i < length; i++) r[i] = ToV3(a[start + i]); m_Vertices = r; if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds(); }
        public void GetVertices(List<Vector3> outVertices) { outVertices.Clear(); outVertices.AddRange(m_Vertices); }
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetNormals<T>(NativeArray<T> inNormals) where T : struct { var a = inNormals.ToArray(); var r = new Vector3[a.Length]; for (int i = 0; i < a.Length; i++) r[i] = ToV3(a[i]); m_Normals = r; }
        public void GetNormals(List<Vector3> outNormals) { outNormals.Clear(); outNormals.AddRange(m_Normals); }
        public void SetTangents(Vector4[] inTangents) => tangents = inTangents;
        public void SetTangents(List<Vector4> inTangents) => tangents = inTangents?.ToArray();
        public void GetTangents(List<Vector4> outTangents) { outTangents.Clear(); outTangents.AddRange(m_Tangents); }
        public void SetColors(Color[] inColors) => colors = inColors;
        public void SetColors(List<Color> inColors) => colors = inColors?.ToArray();
        public void SetColors(Color32[] inColors) => colors32 = inColors;
        public void SetColors(List<Color32> inColors) => colors32 = inColors?.ToArray();
        public void SetColors<T>(NativeArray<T> inColors) where T : struct => SetColors(inColors, 0, inColors.Length);
        public void SetColors<T>(NativeArray<T> inColors, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            T[] a = inColors.ToArray(); var r = new Color[length];
            for (int i = 0; i < length; i++) { object o = a[start + i]; r[i] = o is Color c ? c : o is Color32 c32 ? (Color)c32 : o is Vector4 v ? (Color)v : default; }
            m_Colors = r;
        }
        public void GetColors(List<Color> outColors) { outColors.Clear(); outColors.AddRange(m_Colors); }
        public void SetUVs(int channel, Vector2[] uvs) => SetUV2(channel, uvs);
        public void SetUVs(int channel, List<Vector2> uvs) => SetUV2(channel, uvs?.ToArray());
        public void SetUVs(int channel, Vector3[] uvs) { if (uvs == null) { m_UVs[channel] = null; return; } var r = new Vector4[uvs.Length]; for (int i = 0; i < uvs.Length; i++) r[i] = uvs[i]; m_UVs[channel] = r; m_UVDims[channel] = 3; }
        public void SetUVs(int channel, List<Vector3> uvs) => SetUVs(channel, uvs?.ToArray());
        public void SetUVs(int channel, Vector4[] uvs) { m_UVs[channel] = (Vector4[])uvs?.Clone(); m_UVDims[channel] = 4; }
        public void SetUVs(int channel, List<Vector4> uvs) { m_UVs[channel] = uvs?.ToArray(); m_UVDims[channel] = 4; }
        public void GetUVs(int channel, List<Vector2> uvs) { uvs.Clear(); uvs.AddRange(GetUV2(channel)); }
        public void GetUVs(int channel, List<Vector3> uvs) { uvs.Clear(); if (m_UVs[channel] != null) foreach (var v in m_UVs[channel]) uvs.Add(v); }
        public void GetUVs(int channel, List<Vector4> uvs) { uvs.Clear(); if (m_UVs[channel] != null) uvs.AddRange(m_UVs[channel]); }
        public void SetBoneWeights(NativeArray<byte> bonesPerVertex, NativeArray<BoneWeight1> weights) { }
        public void GetBindposes(List<Matrix4x4> bindposes) { bindposes.Clear(); bindposes.AddRange(m_Bindposes); }
        public void GetBoneWeights(List<BoneWeight> boneWeights) { boneWeights.Clear(); boneWeights.AddRange(m_BoneWeights); }

        static Vector3 ToV3<T>(T v)
        {
            object o = v;
            switch (o)
            {
                case Vector3 a: return a;
                case Vector4 b: return b;
                case Vector2 c: return c;
                case Unity.Mathematics.float3 d: return new Vector3(d.x, d.y, d.z);
                case Unity.Mathematics.float4 e: return new Vector3(e.x, e.y, e.z);
                default: return default;
            }
        }

        // ---- indices ----
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true, 0);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex = 0) => SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(triangles?.ToArray(), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public int[] GetTriangles(int submesh) => m_SubMeshes[submesh].topology == MeshTopology.Triangles ? (int[])m_Indices[submesh].Clone() : Array.Empty<int>();
        public void GetTriangles(List<int> triangles, int submesh) { triangles.Clear(); triangles.AddRange(GetTriangles(submesh)); }
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetIndices(indices, topology, submesh, true, 0);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex = 0)
        {
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            int[] idx = indices == null ? Array.Empty<int>() : (int[])indices.Clone();
            m_Indices[submesh] = idx;
            int start = 0; for (int i = 0; i < submesh; i++) start += m_Indices[i].Length;
            m_SubMeshes[submesh] = new SubMeshDescriptor(start, idx.Length, topology) { baseVertex = baseVertex };
            if (calculateBounds) RecalculateBounds();
        }
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(indices?.ToArray(), topology, submesh, calculateBounds, baseVertex);
        public void SetIndices<T>(NativeArray<T> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) where T : struct
            => SetIndices(ToInts(indices.ToArray()), topology, submesh, calculateBounds, baseVertex);
        public void SetIndices<T>(NativeArray<T> indices, int indicesStart, int indicesLength, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) where T : struct
        { var a = ToInts(indices.ToArray()); var r = new int[indicesLength]; Array.Copy(a, indicesStart, r, 0, indicesLength); SetIndices(r, topology, submesh, calculateBounds, baseVertex); }
        static int[] ToInts<T>(T[] a)
        {
            var r = new int[a.Length];
            for (int i = 0; i < a.Length; i++) { object o = a[i]; r[i] = o is ushort us ? us : o is uint ui ? (int)ui : o is int ii ? ii : o is short s ? s : 0; }
            return r;
        }
        public int[] GetIndices(int submesh) => (int[])m_Indices[submesh].Clone();
        public void GetIndices(List<int> indices, int submesh) { indices.Clear(); indices.AddRange(m_Indices[submesh]); }
        public uint GetIndexStart(int submesh) => (uint)m_SubMeshes[submesh].indexStart;
        public uint GetIndexCount(int submesh) => (uint)m_SubMeshes[submesh].indexCount;
        public uint GetBaseVertex(int submesh) => (uint)m_SubMeshes[submesh].baseVertex;
        public MeshTopology GetTopology(int submesh) => m_SubMeshes[submesh].topology;
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default) { if (index >= subMeshCount) subMeshCount = index + 1; m_SubMeshes[index] = desc; }
        public SubMeshDescriptor GetSubMesh(int index) => m_SubMeshes[index];
        public void SetSubMeshes(SubMeshDescriptor[] desc, MeshUpdateFlags flags = MeshUpdateFlags.Default) { subMeshCount = desc.Length; for (int i = 0; i < desc.Length; i++) m_SubMeshes[i] = desc[i]; }
        public void SetSubMeshes(List<SubMeshDescriptor> desc, MeshUpdateFlags flags = MeshUpdateFlags.Default) => SetSubMeshes(desc.ToArray(), flags);

        // ---- advanced buffers ----
        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes) { m_VertexBufferCount = vertexCount; m_Layout = (VertexAttributeDescriptor[])attributes.Clone(); }
        public void SetVertexBufferParams(int vertexCount, NativeArray<VertexAttributeDescriptor> attributes) { m_VertexBufferCount = vertexCount; m_Layout = attributes.ToArray(); }
        public void SetVertexBufferData<T>(NativeArray<T> data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct { }
        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct { }
        public void SetVertexBufferData<T>(List<T> data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct { }
        public void SetIndexBufferParams(int indexCount, IndexFormat format) { indexFormat = format; }
        public void SetIndexBufferData<T>(NativeArray<T> data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct { }
        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct { }
        public VertexAttributeDescriptor[] GetVertexAttributes() => (VertexAttributeDescriptor[])m_Layout.Clone();
        public int GetVertexAttributes(List<VertexAttributeDescriptor> attributes) { attributes.Clear(); attributes.AddRange(m_Layout); return m_Layout.Length; }
        public bool HasVertexAttribute(VertexAttribute attr)
        {
            foreach (var a in m_Layout) if (a.attribute == attr) return true;
            switch (attr)
            {
                case VertexAttribute.Position: return m_Vertices.Length > 0;
                case VertexAttribute.Normal: return m_Normals.Length > 0;
                case VertexAttribute.Tangent: return m_Tangents.Length > 0;
                case VertexAttribute.Color: return m_Colors.Length > 0;
                default: int ch = attr - VertexAttribute.TexCoord0; return ch >= 0 && ch < 8 && m_UVs[ch] != null;
            }
        }
        public int GetVertexAttributeDimension(VertexAttribute attr) { foreach (var a in m_Layout) if (a.attribute == attr) return a.dimension; return 0; }
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) { foreach (var a in m_Layout) if (a.attribute == attr) return a.format; return VertexAttributeFormat.Float32; }
        public int GetVertexAttributeStream(VertexAttribute attr) { foreach (var a in m_Layout) if (a.attribute == attr) return a.stream; return -1; }
        public int GetVertexAttributeOffset(VertexAttribute attr)
        {
            int off = 0; int stream = GetVertexAttributeStream(attr);
            foreach (var a in m_Layout) { if (a.attribute == attr) return off; if (a.stream == stream) off += FormatSize(a.format) * a.dimension; }
            return -1;
        }
        public int GetVertexBufferStride(int stream) { int s = 0; foreach (var a in m_Layout) if (a.stream == stream) s += FormatSize(a.format) * a.dimension; return s; }
        internal static int FormatSize(VertexAttributeFormat f)
        {
            switch (f)
            {
                case VertexAttributeFormat.Float32: case VertexAttributeFormat.UInt32: case VertexAttributeFormat.SInt32: return 4;
                case VertexAttributeFormat.Float16: case VertexAttributeFormat.UNorm16: case VertexAttributeFormat.SNorm16: case VertexAttributeFormat.UInt16: case VertexAttributeFormat.SInt16: return 2;
                default: return 1;
            }
        }
        public GraphicsBuffer GetVertexBuffer(int index) => new GraphicsBuffer(vertexBufferTarget, Math.Max(1, vertexCount), Math.Max(4, GetVertexBufferStride(index)));
        public GraphicsBuffer GetIndexBuffer() => new GraphicsBuffer(indexBufferTarget, Math.Max(1, m_Indices.Count == 0 ? 1 : triangles.Length), indexFormat == IndexFormat.UInt16 ? 2 : 4);
        public IntPtr GetNativeVertexBufferPtr(int index) => IntPtr.Zero;
        public IntPtr GetNativeIndexBufferPtr() => IntPtr.Zero;
        public void CombineMeshes(CombineInstance[] combine) => CombineMeshes(combine, true, true, false);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes) => CombineMeshes(combine, mergeSubMeshes, true, false);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices) => CombineMeshes(combine, mergeSubMeshes, useMatrices, false);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices, bool hasLightmapData)
        {
            var verts = new List<Vector3>(); var norms = new List<Vector3>(); var subs = new List<int[]>(); var merged = new List<int>();
            foreach (CombineInstance ci in combine)
            {
                if (ci.mesh == null) continue;
                int baseV = verts.Count;
                foreach (Vector3 v in ci.mesh.m_Vertices) verts.Add(useMatrices ? ci.transform.MultiplyPoint3x4(v) : v);
                foreach (Vector3 n in ci.mesh.m_Normals) norms.Add(useMatrices ? ci.transform.MultiplyVector(n).normalized : n);
                int[] idx = ci.mesh.GetIndices(Math.Min(ci.subMeshIndex, ci.mesh.subMeshCount - 1));
                var shifted = new int[idx.Length]; for (int i = 0; i < idx.Length; i++) shifted[i] = idx[i] + baseV;
                if (mergeSubMeshes) merged.AddRange(shifted); else subs.Add(shifted);
            }
            Clear();
            m_Vertices = verts.ToArray(); if (norms.Count == verts.Count) m_Normals = norms.ToArray();
            if (mergeSubMeshes) { subMeshCount = 1; SetTriangles(merged.ToArray(), 0); }
            else { subMeshCount = Math.Max(1, subs.Count); for (int i = 0; i < subs.Count; i++) SetTriangles(subs[i], i); }
            RecalculateBounds();
        }

        // ---- mesh data ----
        public static MeshDataArray AcquireReadOnlyMeshData(Mesh mesh) => new MeshDataArray(new[] { mesh }, false);
        public static MeshDataArray AcquireReadOnlyMeshData(Mesh[] meshes) => new MeshDataArray(meshes, false);
        public static MeshDataArray AcquireReadOnlyMeshData(List<Mesh> meshes) => new MeshDataArray(meshes.ToArray(), false);
        public static MeshDataArray AllocateWritableMeshData(int meshCount) => new MeshDataArray(new Mesh[meshCount], true);
        public static MeshDataArray AllocateWritableMeshData(Mesh mesh) => new MeshDataArray(new[] { mesh }, true);
        public static void ApplyAndDisposeWritableMeshData(MeshDataArray data, Mesh mesh, MeshUpdateFlags flags = MeshUpdateFlags.Default) => ApplyAndDisposeWritableMeshData(data, new[] { mesh }, flags);
        public static void ApplyAndDisposeWritableMeshData(MeshDataArray data, Mesh[] meshes, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            for (int i = 0; i < meshes.Length && i < data.Length; i++) data[i].ApplyTo(meshes[i], flags);
            data.Dispose();
        }
        public static void ApplyAndDisposeWritableMeshData(MeshDataArray data, List<Mesh> meshes, MeshUpdateFlags flags = MeshUpdateFlags.Default) => ApplyAndDisposeWritableMeshData(data, meshes.ToArray(), flags);

        public struct MeshDataArray : IDisposable
        {
            internal MeshData[] m_Data;
            internal MeshDataArray(Mesh[] meshes, bool writable)
            {
                m_Data = new MeshData[meshes.Length];
                for (int i = 0; i < meshes.Length; i++) m_Data[i] = new MeshData(new MeshDataStore(meshes[i]));
            }
            public int Length => m_Data?.Length ?? 0;
            public MeshData this[int index] => m_Data[index];
            public void Dispose() { m_Data = null; }
        }

        internal sealed class MeshDataStore
        {
            public int VertexCount;
            public VertexAttributeDescriptor[] Layout = Array.Empty<VertexAttributeDescriptor>();
            public byte[][] Streams = new byte[4][];
            public IndexFormat IndexFormat;
            public byte[] Indices = Array.Empty<byte>();
            public List<SubMeshDescriptor> SubMeshes = new List<SubMeshDescriptor>();
            public Mesh Source;
            public MeshDataStore(Mesh m)
            {
                Source = m;
                if (m == null) return;
                VertexCount = m.vertexCount; Layout = m.m_Layout; IndexFormat = m.indexFormat;
                SubMeshes.AddRange(m.m_SubMeshes);
            }
            public int Stride(int stream) { int s = 0; foreach (var a in Layout) if (a.stream == stream) s += FormatSize(a.format) * a.dimension; return s; }
        }

        public struct MeshData
        {
            readonly MeshDataStore m_S;
            internal MeshData(MeshDataStore s) { m_S = s; }
            public int vertexCount => m_S.VertexCount;
            public int vertexBufferCount => m_S.Streams.Length;
            public IndexFormat indexFormat => m_S.IndexFormat;
            public int subMeshCount { get => m_S.SubMeshes.Count; set { while (m_S.SubMeshes.Count < value) m_S.SubMeshes.Add(new SubMeshDescriptor(0, 0)); while (m_S.SubMeshes.Count > value) m_S.SubMeshes.RemoveAt(m_S.SubMeshes.Count - 1); } }
            public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
            {
                m_S.VertexCount = vertexCount; m_S.Layout = (VertexAttributeDescriptor[])attributes.Clone();
                for (int i = 0; i < m_S.Streams.Length; i++) m_S.Streams[i] = new byte[vertexCount * m_S.Stride(i)];
            }
            public void SetVertexBufferParams(int vertexCount, NativeArray<VertexAttributeDescriptor> attributes) => SetVertexBufferParams(vertexCount, attributes.ToArray());
            public void SetIndexBufferParams(int indexCount, IndexFormat format) { m_S.IndexFormat = format; m_S.Indices = new byte[indexCount * (format == IndexFormat.UInt16 ? 2 : 4)]; }
            public NativeArray<T> GetVertexData<T>(int stream = 0) where T : struct => BytesAs<T>(m_S.Streams[stream] ?? Array.Empty<byte>());
            public NativeArray<T> GetIndexData<T>() where T : struct => BytesAs<T>(m_S.Indices);
            static NativeArray<T> BytesAs<T>(byte[] bytes) where T : struct
            {
                int es = System.Runtime.InteropServices.Marshal.SizeOf<T>();
                var arr = new T[bytes.Length / Math.Max(1, es)];
                System.Runtime.InteropServices.MemoryMarshal.AsBytes(new Span<T>(arr)).Clear();
                new ReadOnlySpan<byte>(bytes, 0, arr.Length * es).CopyTo(System.Runtime.InteropServices.MemoryMarshal.AsBytes(new Span<T>(arr)));
                var na = new NativeArray<T>(arr.Length, Allocator.Temp);
                for (int i = 0; i < arr.Length; i++) na[i] = arr[i];
                return na;
            }
            public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default) { if (index >= subMeshCount) subMeshCount = index + 1; m_S.SubMeshes[index] = desc; }
            public SubMeshDescriptor GetSubMesh(int index) => m_S.SubMeshes[index];
            public bool HasVertexAttribute(VertexAttribute attr) { foreach (var a in m_S.Layout) if (a.attribute == attr) return true; return m_S.Source != null && m_S.Source.HasVertexAttribute(attr); }
            public int GetVertexAttributeDimension(VertexAttribute attr) { foreach (var a in m_S.Layout) if (a.attribute == attr) return a.dimension; return 0; }
            public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) { foreach (var a in m_S.Layout) if (a.attribute == attr) return a.format; return VertexAttributeFormat.Float32; }
            public int GetVertexAttributeStream(VertexAttribute attr) { foreach (var a in m_S.Layout) if (a.attribute == attr) return a.stream; return -1; }
            public int GetVertexAttributeOffset(VertexAttribute attr) { int off = 0, st = GetVertexAttributeStream(attr); foreach (var a in m_S.Layout) { if (a.attribute == attr) return off; if (a.stream == st) off += FormatSize(a.format) * a.dimension; } return -1; }
            public int GetVertexBufferStride(int stream) => m_S.Stride(stream);
            public void GetVertices(NativeArray<Vector3> outVertices) { if (m_S.Source == null) return; var v = m_S.Source.m_Vertices; for (int i = 0; i < Math.Min(v.Length, outVertices.Length); i++) outVertices[i] = v[i]; }
            public void GetNormals(NativeArray<Vector3> outNormals) { if (m_S.Source == null) return; var v = m_S.Source.m_Normals; for (int i = 0; i < Math.Min(v.Length, outNormals.Length); i++) outNormals[i] = v[i]; }
            public void GetTangents(NativeArray<Vector4> outTangents) { if (m_S.Source == null) return; var v = m_S.Source.m_Tangents; for (int i = 0; i < Math.Min(v.Length, outTangents.Length); i++) outTangents[i] = v[i]; }
            public void GetColors(NativeArray<Color> outColors) { if (m_S.Source == null) return; var v = m_S.Source.m_Colors; for (int i = 0; i < Math.Min(v.Length, outColors.Length); i++) outColors[i] = v[i]; }
            public void GetColors(NativeArray<Color32> outColors) { if (m_S.Source == null) return; var v = m_S.Source.m_Colors; for (int i = 0; i < Math.Min(v.Length, outColors.Length); i++) outColors[i] = v[i]; }
            public void GetUVs(int channel, NativeArray<Vector2> outUVs) { var v = m_S.Source?.m_UVs[channel]; if (v == null) return; for (int i = 0; i < Math.Min(v.Length, outUVs.Length); i++) outUVs[i] = new Vector2(v[i].x, v[i].y); }
            public void GetUVs(int channel, NativeArray<Vector3> outUVs) { var v = m_S.Source?.m_UVs[channel]; if (v == null) return; for (int i = 0; i < Math.Min(v.Length, outUVs.Length); i++) outUVs[i] = v[i]; }
            public void GetUVs(int channel, NativeArray<Vector4> outUVs) { var v = m_S.Source?.m_UVs[channel]; if (v == null) return; for (int i = 0; i < Math.Min(v.Length, outUVs.Length); i++) outUVs[i] = v[i]; }
            public void GetIndices(NativeArray<int> outIndices, int submesh, bool applyBaseVertex = true) { if (m_S.Source == null) return; var v = m_S.Source.GetIndices(submesh); for (int i = 0; i < Math.Min(v.Length, outIndices.Length); i++) outIndices[i] = v[i]; }
            public void GetIndices(NativeArray<ushort> outIndices, int submesh, bool applyBaseVertex = true) { if (m_S.Source == null) return; var v = m_S.Source.GetIndices(submesh); for (int i = 0; i < Math.Min(v.Length, outIndices.Length); i++) outIndices[i] = (ushort)v[i]; }
            internal void ApplyTo(Mesh mesh, MeshUpdateFlags flags)
            {
                if (mesh == null) return;
                mesh.m_Layout = m_S.Layout; mesh.m_VertexBufferCount = m_S.VertexCount; mesh.indexFormat = m_S.IndexFormat;
                mesh.m_SubMeshes.Clear(); mesh.m_Indices.Clear();
                foreach (var sm in m_S.SubMeshes) { mesh.m_SubMeshes.Add(sm); mesh.m_Indices.Add(Array.Empty<int>()); }
                if (mesh.m_SubMeshes.Count == 0) { mesh.m_SubMeshes.Add(new SubMeshDescriptor(0, 0)); mesh.m_Indices.Add(Array.Empty<int>()); }
            }
        }
    }

    public struct BoneWeight1
    {
        public float weight { get; set; }
        public int boneIndex { get; set; }
    }
}
