// Stand-in for the Unity engine (UnityEngine.Mesh, Mesh.MeshData, MeshTopology, BoneWeight): not the engine; a mesh keeps
// the vertices, normals, tangents, colours, uvs, indices, sub-meshes, bones and bounds set on it and returns them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// A mesh keeps per-vertex arrays, one index array and one SubMeshDescriptor per sub-mesh
    /// (subMeshCount keeps the two lists the same length), plus an optional vertex layout. The
    /// simple accessors copy arrays in and out and drop any raw buffers. Writable mesh data goes
    /// through MeshDataStore. FromMesh packs a mesh into unmanaged vertex streams and an index
    /// buffer. Callers write through the GetVertexData/GetIndexData views, and ApplyTo decodes
    /// those buffers back into the mesh's arrays while keeping raw byte copies. A later FromMesh
    /// reuses those copies until a simple setter clears them. Disposing the MeshDataArray frees the
    /// unmanaged memory.
    /// </summary>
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
        /// <summary>
        /// This is always true here, and UploadMeshData does nothing, so a mesh stays readable. In
        /// Unity, UploadMeshData(true) makes the mesh unreadable and isReadable then returns false.
        /// </summary>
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
        int MaxStream() { int m = 0; foreach (var a in m_Layout) m = Math.Max(m, a.stream); return m; }

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set { DropRaw(); m_Vertices = value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set { DropRaw(); m_Normals = value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone(); } }
        public Vector4[] tangents { get => (Vector4[])m_Tangents.Clone(); set { DropRaw(); m_Tangents = value == null ? Array.Empty<Vector4>() : (Vector4[])value.Clone(); } }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set { DropRaw(); m_Colors = value == null ? Array.Empty<Color>() : (Color[])value.Clone(); } }
        public Color32[] colors32
        {
            get { var r = new Color32[m_Colors.Length]; for (int i = 0; i < r.Length; i++) r[i] = m_Colors[i]; return r; }
            set { DropRaw(); if (value == null) { m_Colors = Array.Empty<Color>(); return; } m_Colors = new Color[value.Length]; for (int i = 0; i < value.Length; i++) m_Colors[i] = value[i]; }
        }
        public Vector2[] uv { get => GetUV2(0); set => SetUV2(0, value); }
        public Vector2[] uv2 { get => GetUV2(1); set => SetUV2(1, value); }
        public Vector2[] uv3 { get => GetUV2(2); set => SetUV2(2, value); }
        public Vector2[] uv4 { get => GetUV2(3); set => SetUV2(3, value); }
        Vector2[] GetUV2(int ch) { var s = m_UVs[ch]; if (s == null) return Array.Empty<Vector2>(); var r = new Vector2[s.Length]; for (int i = 0; i < s.Length; i++) r[i] = new Vector2(s[i].x, s[i].y); return r; }
        /// <summary>
        /// An array of any length is stored here. Unity logs an error and rejects a uv array whose
        /// size differs from the vertex count.
        /// </summary>
        void SetUV2(int ch, Vector2[] v) { DropRaw(); if (v == null) { m_UVs[ch] = null; return; } var r = new Vector4[v.Length]; for (int i = 0; i < v.Length; i++) r[i] = new Vector4(v[i].x, v[i].y, 0f, 0f); m_UVs[ch] = r; m_UVDims[ch] = 2; }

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
            DropRaw(); m_Vertices = Array.Empty<Vector3>(); m_Normals = Array.Empty<Vector3>(); m_Tangents = Array.Empty<Vector4>(); m_Colors = Array.Empty<Color>();
            for (int i = 0; i < 8; i++) m_UVs[i] = null;
            m_BoneWeights = Array.Empty<BoneWeight>(); m_VertexBufferCount = 0;
            m_Indices.Clear(); m_Indices.Add(Array.Empty<int>()); m_SubMeshes.Clear(); m_SubMeshes.Add(new SubMeshDescriptor(0, 0));
            if (!keepVertexLayout) m_Layout = Array.Empty<VertexAttributeDescriptor>();
            m_Bounds = default;
        }
        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { }

        public void RecalculateBounds() => RecalculateBounds(MeshUpdateFlags.Default);
        public void RecalculateBounds(MeshUpdateFlags flags) => m_Bounds = BoundsOfVertices();
        internal Bounds BoundsOfVertices()
        {
            if (m_Vertices.Length == 0) return default;
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            return new Bounds((min + max) * 0.5f, max - min);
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

        // ---- list accessors ----
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetVertices(List<Vector3> inVertices, int start, int length) => vertices = inVertices?.GetRange(start, length).ToArray();
        public void SetVertices(Vector3[] inVertices, int start, int length) { var r = new Vector3[length]; Array.Copy(inVertices, start, r, 0, length); vertices = r; }
        public void SetVertices<T>(NativeArray<T> inVertices) where T : struct => SetVertices(inVertices, 0, inVertices.Length);
        public void SetVertices<T>(NativeArray<T> inVertices, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        { DropRaw(); var a = inVertices.ToArray(); var r = new Vector3[length]; for (int i = 0; i < length; i++) r[i] = ToV3(a[start + i]); m_Vertices = r; if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds(); }
        public void GetVertices(List<Vector3> outVertices) { outVertices.Clear(); outVertices.AddRange(m_Vertices); }
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetNormals<T>(NativeArray<T> inNormals) where T : struct { var a = inNormals.ToArray(); var r = new Vector3[a.Length]; for (int i = 0; i < a.Length; i++) r[i] = ToV3(a[i]); m_Normals = r; }
        public void GetNormals(List<Vector3> outNormals) { outNormals.Clear(); outNormals.AddRange(m_Normals); }
        public void SetTangents(Vector4[] inTangents) => tangents = inTangents;
        public void SetTangents(List<Vector4> inTangents) => tangents = inTangents?.ToArray();
        public void SetTangents<T>(NativeArray<T> inTangents) where T : struct { object[] a = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Cast<object>(inTangents.ToArray())); var r = new Vector4[a.Length]; for (int i = 0; i < a.Length; i++) r[i] = a[i] is Vector4 v ? v : a[i] is Unity.Mathematics.float4 f ? new Vector4(f.x, f.y, f.z, f.w) : default; tangents = r; }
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
            DropRaw(); m_Colors = r;
        }
        public void GetColors(List<Color> outColors) { outColors.Clear(); outColors.AddRange(m_Colors); }
        public void SetUVs(int channel, Vector2[] uvs) => SetUV2(channel, uvs);
        public void SetUVs(int channel, List<Vector2> uvs) => SetUV2(channel, uvs?.ToArray());
        public void SetUVs(int channel, Vector3[] uvs) { DropRaw(); if (uvs == null) { m_UVs[channel] = null; return; } var r = new Vector4[uvs.Length]; for (int i = 0; i < uvs.Length; i++) r[i] = uvs[i]; m_UVs[channel] = r; m_UVDims[channel] = 3; }
        public void SetUVs(int channel, List<Vector3> uvs) => SetUVs(channel, uvs?.ToArray());
        public void SetUVs(int channel, Vector4[] uvs) { DropRaw(); m_UVs[channel] = (Vector4[])uvs?.Clone(); m_UVDims[channel] = 4; }
        public void SetUVs(int channel, List<Vector4> uvs) { DropRaw(); m_UVs[channel] = uvs?.ToArray(); m_UVDims[channel] = 4; }
        public void SetUVs<T>(int channel, NativeArray<T> uvs) where T : struct { object[] a = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Cast<object>(uvs.ToArray())); var r = new Vector2[a.Length]; for (int i = 0; i < a.Length; i++) r[i] = a[i] is Vector2 v ? v : a[i] is Unity.Mathematics.float2 f ? new Vector2(f.x, f.y) : default; SetUV2(channel, r); }
        public void GetUVs(int channel, List<Vector2> uvs) { uvs.Clear(); uvs.AddRange(GetUV2(channel)); }
        public void GetUVs(int channel, List<Vector3> uvs) { uvs.Clear(); if (m_UVs[channel] != null) foreach (var v in m_UVs[channel]) uvs.Add(v); }
        public void GetUVs(int channel, List<Vector4> uvs) { uvs.Clear(); if (m_UVs[channel] != null) uvs.AddRange(m_UVs[channel]); }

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
        /// <summary>
        /// Indices are stored without checking them against the vertex count. Unity logs an error
        /// and does not set indices that reference vertices out of range.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex = 0)
        {
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            DropRaw();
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
        /// <summary>
        /// Only the descriptor is stored here. GetIndices and triangles still return the array last
        /// set for that sub-mesh, whereas Unity reads the indices from the index-buffer range the
        /// descriptor names.
        /// </summary>
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default) { if (index >= subMeshCount) subMeshCount = index + 1; m_SubMeshes[index] = desc; }
        public SubMeshDescriptor GetSubMesh(int index) => m_SubMeshes[index];

        // ---- advanced buffers ----
        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes) { m_VertexBufferCount = vertexCount; m_Layout = (VertexAttributeDescriptor[])attributes.Clone(); }
        public void SetVertexBufferParams(int vertexCount, NativeArray<VertexAttributeDescriptor> attributes) { m_VertexBufferCount = vertexCount; m_Layout = attributes.ToArray(); }
        /// <summary>
        /// Here indexCount is ignored and only the format is kept. In Unity this call resizes the
        /// index buffer to indexCount.
        /// </summary>
        public void SetIndexBufferParams(int indexCount, IndexFormat format) { indexFormat = format; }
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
            /// <summary>
            /// The writable flag only decides whether a null mesh gets an empty store. Data from
            /// AcquireReadOnlyMeshData can still be resized and written through here, unlike Unity,
            /// where that data is read-only.
            /// </summary>
            internal MeshDataArray(Mesh[] meshes, bool writable)
            {
                m_Data = new MeshData[meshes.Length];
                for (int i = 0; i < meshes.Length; i++) m_Data[i] = new MeshData(writable && meshes[i] == null ? new MeshDataStore() : MeshDataStore.FromMesh(meshes[i]));
            }
            public int Length => m_Data?.Length ?? 0;
            public MeshData this[int index] => m_Data[index];
            public void Dispose()
            {
                if (m_Data != null) foreach (MeshData d in m_Data) d.m_S?.Free();
                m_Data = null;
            }
        }

        // Raw vertex streams and index bytes, as last applied from writable mesh data; dropped when the simple
        // accessors change the mesh.
        byte[][] m_RawStreams;
        byte[] m_RawIndices;
        void DropRaw() { m_RawStreams = null; m_RawIndices = null; }

        /// <summary>Mesh data in unmanaged memory: GetVertexData/GetIndexData are views onto it, so what the caller
        /// writes is what ApplyAndDisposeWritableMeshData puts into the mesh.</summary>
        internal sealed unsafe class MeshDataStore
        {
            public int VertexCount;
            public VertexAttributeDescriptor[] Layout = Array.Empty<VertexAttributeDescriptor>();
            public readonly byte*[] Streams = new byte*[4];
            public readonly long[] StreamSizes = new long[4];
            public IndexFormat IndexFormat;
            public int IndexCount;
            public byte* Indices;
            public readonly List<SubMeshDescriptor> SubMeshes = new List<SubMeshDescriptor>();
            public Mesh Source;

            ~MeshDataStore() => Free();

            public void Free()
            {
                for (int i = 0; i < Streams.Length; i++) { if (Streams[i] != null) NativeMemory.Free(Streams[i]); Streams[i] = null; StreamSizes[i] = 0; }
                if (Indices != null) NativeMemory.Free(Indices);
                Indices = null;
            }

            public int Stride(int stream) { int s = 0; foreach (var a in Layout) if (a.stream == stream) s += FormatSize(a.format) * a.dimension; return s; }
            public int IndexSize => IndexFormat == IndexFormat.UInt16 ? 2 : 4;

            public void SetVertexParams(int vertexCount, VertexAttributeDescriptor[] layout)
            {
                for (int i = 0; i < Streams.Length; i++) { if (Streams[i] != null) NativeMemory.Free(Streams[i]); Streams[i] = null; StreamSizes[i] = 0; }
                VertexCount = vertexCount; Layout = (VertexAttributeDescriptor[])layout.Clone();
                for (int i = 0; i < Streams.Length; i++)
                {
                    long size = (long)vertexCount * Stride(i);
                    if (size > 0) { Streams[i] = (byte*)NativeMemory.AllocZeroed((nuint)size); StreamSizes[i] = size; }
                }
            }

            public void SetIndexParams(int indexCount, IndexFormat format)
            {
                if (Indices != null) NativeMemory.Free(Indices);
                IndexFormat = format; IndexCount = indexCount;
                long size = (long)indexCount * IndexSize;
                Indices = size > 0 ? (byte*)NativeMemory.AllocZeroed((nuint)size) : null;
            }

            public static MeshDataStore FromMesh(Mesh m)
            {
                var st = new MeshDataStore { Source = m };
                if (m == null) return st;
                if (m.m_RawStreams != null)
                {
                    st.SetVertexParams(m.m_VertexBufferCount, m.m_Layout);
                    for (int i = 0; i < st.Streams.Length; i++)
                        if (st.Streams[i] != null && m.m_RawStreams[i] != null) fixed (byte* src = m.m_RawStreams[i]) Buffer.MemoryCopy(src, st.Streams[i], st.StreamSizes[i], Math.Min(st.StreamSizes[i], m.m_RawStreams[i].Length));
                    st.SetIndexParams(m.m_RawIndices.Length / (m.indexFormat == IndexFormat.UInt16 ? 2 : 4), m.indexFormat);
                    if (st.Indices != null) fixed (byte* src = m.m_RawIndices) Buffer.MemoryCopy(src, st.Indices, m.m_RawIndices.Length, m.m_RawIndices.Length);
                    st.SubMeshes.AddRange(m.m_SubMeshes);
                    return st;
                }
                // Built from the simple arrays: one interleaved stream of 32-bit floats.
                int n = m.m_Vertices.Length;
                var layout = new List<VertexAttributeDescriptor>();
                if (n > 0) layout.Add(new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3));
                if (n > 0 && m.m_Normals.Length == n) layout.Add(new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3));
                if (n > 0 && m.m_Tangents.Length == n) layout.Add(new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.Float32, 4));
                if (n > 0 && m.m_Colors.Length == n) layout.Add(new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.Float32, 4));
                for (int ch = 0; ch < 8; ch++)
                    if (n > 0 && m.m_UVs[ch] != null && m.m_UVs[ch].Length == n) layout.Add(new VertexAttributeDescriptor(VertexAttribute.TexCoord0 + ch, VertexAttributeFormat.Float32, Math.Max(2, m.m_UVDims[ch])));
                st.SetVertexParams(n, layout.ToArray());
                float* p = (float*)st.Streams[0];
                for (int v = 0; v < n && p != null; v++)
                    foreach (var a in st.Layout)
                    {
                        Vector4 val = a.attribute switch
                        {
                            VertexAttribute.Position => m.m_Vertices[v],
                            VertexAttribute.Normal => m.m_Normals[v],
                            VertexAttribute.Tangent => m.m_Tangents[v],
                            VertexAttribute.Color => m.m_Colors[v],
                            _ => m.m_UVs[a.attribute - VertexAttribute.TexCoord0][v],
                        };
                        for (int d = 0; d < a.dimension; d++) *p++ = val[d];
                    }
                int total = 0, max = 0;
                foreach (int[] idx in m.m_Indices) { total += idx.Length; foreach (int i in idx) max = Math.Max(max, i); }
                st.SetIndexParams(total, m.indexFormat == IndexFormat.UInt32 || max > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16);
                int at = 0;
                for (int s = 0; s < m.m_Indices.Count; s++)
                {
                    SubMeshDescriptor d = m.m_SubMeshes[s];
                    d.indexStart = at; d.indexCount = m.m_Indices[s].Length;
                    st.SubMeshes.Add(d);
                    foreach (int i in m.m_Indices[s])
                    {
                        if (st.IndexFormat == IndexFormat.UInt16) ((ushort*)st.Indices)[at] = (ushort)i; else ((uint*)st.Indices)[at] = (uint)i;
                        at++;
                    }
                }
                return st;
            }

            public int ReadIndex(int i) => IndexFormat == IndexFormat.UInt16 ? ((ushort*)Indices)[i] : (int)((uint*)Indices)[i];

            public Vector4 ReadAttribute(VertexAttributeDescriptor a, int offset, int stride, int v)
            {
                byte* p = Streams[a.stream] + (long)v * stride + offset;
                var r = new Vector4();
                for (int d = 0; d < a.dimension && d < 4; d++)
                {
                    float f;
                    switch (a.format)
                    {
                        case VertexAttributeFormat.Float32: f = ((float*)p)[d]; break;
                        case VertexAttributeFormat.Float16: f = (float)((Half*)p)[d]; break;
                        case VertexAttributeFormat.UNorm8: f = p[d] / 255f; break;
                        case VertexAttributeFormat.SNorm8: f = Math.Max(((sbyte*)p)[d] / 127f, -1f); break;
                        case VertexAttributeFormat.UNorm16: f = ((ushort*)p)[d] / 65535f; break;
                        case VertexAttributeFormat.SNorm16: f = Math.Max(((short*)p)[d] / 32767f, -1f); break;
                        case VertexAttributeFormat.UInt8: f = p[d]; break;
                        case VertexAttributeFormat.SInt8: f = ((sbyte*)p)[d]; break;
                        case VertexAttributeFormat.UInt16: f = ((ushort*)p)[d]; break;
                        case VertexAttributeFormat.SInt16: f = ((short*)p)[d]; break;
                        case VertexAttributeFormat.UInt32: f = ((uint*)p)[d]; break;
                        default: f = ((int*)p)[d]; break;
                    }
                    r[d] = f;
                }
                return r;
            }
        }

        public unsafe struct MeshData
        {
            internal readonly MeshDataStore m_S;
            internal MeshData(MeshDataStore s) { m_S = s; }
            public int vertexCount => m_S.VertexCount;
            /// <summary>
            /// This always returns 4, the fixed number of stream slots, whether or not the layout
            /// uses them. Unity reports the number of vertex buffers the mesh data actually has.
            /// </summary>
            public int vertexBufferCount => m_S.Streams.Length;
            public IndexFormat indexFormat => m_S.IndexFormat;
            public int subMeshCount { get => m_S.SubMeshes.Count; set { while (m_S.SubMeshes.Count < value) m_S.SubMeshes.Add(new SubMeshDescriptor(0, 0)); while (m_S.SubMeshes.Count > value) m_S.SubMeshes.RemoveAt(m_S.SubMeshes.Count - 1); } }
            public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes) => m_S.SetVertexParams(vertexCount, attributes);
            public void SetVertexBufferParams(int vertexCount, NativeArray<VertexAttributeDescriptor> attributes) => m_S.SetVertexParams(vertexCount, attributes.ToArray());
            public void SetIndexBufferParams(int indexCount, IndexFormat format) => m_S.SetIndexParams(indexCount, format);
            public unsafe NativeArray<T> GetVertexData<T>(int stream = 0) where T : struct
                => NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>(m_S.Streams[stream], (int)(m_S.StreamSizes[stream] / Unsafe.SizeOf<T>()), Allocator.None);
            public unsafe NativeArray<T> GetIndexData<T>() where T : struct
                => NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>(m_S.Indices, (int)((long)m_S.IndexCount * m_S.IndexSize / Unsafe.SizeOf<T>()), Allocator.None);
            public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default) { if (index >= subMeshCount) subMeshCount = index + 1; m_S.SubMeshes[index] = desc; }
            public SubMeshDescriptor GetSubMesh(int index) => m_S.SubMeshes[index];
            public bool HasVertexAttribute(VertexAttribute attr) { foreach (var a in m_S.Layout) if (a.attribute == attr) return true; return false; }
            public int GetVertexAttributeStream(VertexAttribute attr) { foreach (var a in m_S.Layout) if (a.attribute == attr) return a.stream; return -1; }
            public int GetVertexAttributeOffset(VertexAttribute attr) { int off = 0, st = GetVertexAttributeStream(attr); foreach (var a in m_S.Layout) { if (a.attribute == attr) return off; if (a.stream == st) off += FormatSize(a.format) * a.dimension; } return -1; }
            public int GetVertexBufferStride(int stream) => m_S.Stride(stream);

            Vector4[] Read(VertexAttribute attr)
            {
                foreach (var a in m_S.Layout)
                    if (a.attribute == attr)
                    {
                        var r = new Vector4[m_S.VertexCount];
                        int off = GetVertexAttributeOffset(attr), stride = m_S.Stride(a.stream);
                        for (int v = 0; v < r.Length; v++) r[v] = m_S.ReadAttribute(a, off, stride, v);
                        return r;
                    }
                return Array.Empty<Vector4>();
            }
            public void GetVertices(NativeArray<Vector3> outVertices) { var v = Read(VertexAttribute.Position); for (int i = 0; i < Math.Min(v.Length, outVertices.Length); i++) outVertices[i] = v[i]; }
            public void GetNormals(NativeArray<Vector3> outNormals) { var v = Read(VertexAttribute.Normal); for (int i = 0; i < Math.Min(v.Length, outNormals.Length); i++) outNormals[i] = v[i]; }
            public void GetTangents(NativeArray<Vector4> outTangents) { var v = Read(VertexAttribute.Tangent); for (int i = 0; i < Math.Min(v.Length, outTangents.Length); i++) outTangents[i] = v[i]; }
            public void GetColors(NativeArray<Color> outColors) { var v = Read(VertexAttribute.Color); for (int i = 0; i < Math.Min(v.Length, outColors.Length); i++) outColors[i] = v[i]; }
            public void GetColors(NativeArray<Color32> outColors) { var v = Read(VertexAttribute.Color); for (int i = 0; i < Math.Min(v.Length, outColors.Length); i++) outColors[i] = (Color)v[i]; }
            public void GetUVs(int channel, NativeArray<Vector2> outUVs) { var v = Read(VertexAttribute.TexCoord0 + channel); for (int i = 0; i < Math.Min(v.Length, outUVs.Length); i++) outUVs[i] = v[i]; }
            public void GetUVs(int channel, NativeArray<Vector3> outUVs) { var v = Read(VertexAttribute.TexCoord0 + channel); for (int i = 0; i < Math.Min(v.Length, outUVs.Length); i++) outUVs[i] = v[i]; }
            public void GetUVs(int channel, NativeArray<Vector4> outUVs) { var v = Read(VertexAttribute.TexCoord0 + channel); for (int i = 0; i < Math.Min(v.Length, outUVs.Length); i++) outUVs[i] = v[i]; }
            public void GetIndices(NativeArray<int> outIndices, int submesh, bool applyBaseVertex = true)
            {
                SubMeshDescriptor d = m_S.SubMeshes[submesh];
                for (int i = 0; i < Math.Min(d.indexCount, outIndices.Length); i++) outIndices[i] = m_S.ReadIndex(d.indexStart + i) + (applyBaseVertex ? d.baseVertex : 0);
            }
            public void GetIndices(NativeArray<ushort> outIndices, int submesh, bool applyBaseVertex = true)
            {
                SubMeshDescriptor d = m_S.SubMeshes[submesh];
                for (int i = 0; i < Math.Min(d.indexCount, outIndices.Length); i++) outIndices[i] = (ushort)(m_S.ReadIndex(d.indexStart + i) + (applyBaseVertex ? d.baseVertex : 0));
            }

            internal unsafe void ApplyTo(Mesh mesh, MeshUpdateFlags flags)
            {
                if (mesh == null) return;
                Vector4[] pos = Read(VertexAttribute.Position), nrm = Read(VertexAttribute.Normal), tan = Read(VertexAttribute.Tangent), col = Read(VertexAttribute.Color);
                mesh.m_Vertices = new Vector3[pos.Length]; for (int i = 0; i < pos.Length; i++) mesh.m_Vertices[i] = pos[i];
                mesh.m_Normals = new Vector3[nrm.Length]; for (int i = 0; i < nrm.Length; i++) mesh.m_Normals[i] = nrm[i];
                mesh.m_Tangents = tan;
                mesh.m_Colors = new Color[col.Length]; for (int i = 0; i < col.Length; i++) mesh.m_Colors[i] = col[i];
                for (int ch = 0; ch < 8; ch++)
                {
                    Vector4[] uv = Read(VertexAttribute.TexCoord0 + ch);
                    mesh.m_UVs[ch] = uv.Length == 0 ? null : uv;
                    foreach (var a in m_S.Layout) if (a.attribute == VertexAttribute.TexCoord0 + ch) mesh.m_UVDims[ch] = a.dimension;
                }
                mesh.m_Layout = m_S.Layout; mesh.m_VertexBufferCount = m_S.VertexCount; mesh.indexFormat = m_S.IndexFormat;
                mesh.m_SubMeshes.Clear(); mesh.m_Indices.Clear();
                foreach (SubMeshDescriptor sm in m_S.SubMeshes)
                {
                    var idx = new int[Math.Max(0, Math.Min(sm.indexCount, m_S.IndexCount - sm.indexStart))];
                    for (int i = 0; i < idx.Length; i++) idx[i] = m_S.ReadIndex(sm.indexStart + i);
                    mesh.m_SubMeshes.Add(sm); mesh.m_Indices.Add(idx);
                }
                if (mesh.m_SubMeshes.Count == 0) { mesh.m_SubMeshes.Add(new SubMeshDescriptor(0, 0)); mesh.m_Indices.Add(Array.Empty<int>()); }
                var raw = new byte[m_S.Streams.Length][];
                for (int i = 0; i < raw.Length; i++)
                    if (m_S.Streams[i] != null) { raw[i] = new byte[m_S.StreamSizes[i]]; fixed (byte* dst = raw[i]) Buffer.MemoryCopy(m_S.Streams[i], dst, raw[i].Length, raw[i].Length); }
                var rawIdx = new byte[(long)m_S.IndexCount * m_S.IndexSize];
                if (rawIdx.Length > 0) fixed (byte* dst = rawIdx) Buffer.MemoryCopy(m_S.Indices, dst, rawIdx.Length, rawIdx.Length);
                mesh.m_RawStreams = raw; mesh.m_RawIndices = rawIdx;
                if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) mesh.m_Bounds = mesh.BoundsOfVertices();
                else if (m_S.SubMeshes.Count > 0)
                {
                    Bounds b = m_S.SubMeshes[0].bounds;
                    for (int i = 1; i < m_S.SubMeshes.Count; i++) b.Encapsulate(m_S.SubMeshes[i].bounds);
                    mesh.m_Bounds = b;
                }
            }
        }
    }

}
