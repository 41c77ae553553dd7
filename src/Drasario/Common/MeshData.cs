/*
 * MeshData copies a Unity mesh's geometry into persistent NativeArrays with FromMesh, lets callers
 * read or edit it through its public fields, and writes it back into a Mesh with ToMesh. ToMesh
 * packs the vertex channels into one interleaved vertex stream, lays the submeshes end to end in
 * one index buffer, and then frees the native buffers. Dispose releases every created NativeArray,
 * including each nested submesh array, while Reset also clears the managed references and scalars
 * so an instance can be reused. The expected order is FromMesh, then any inspection such as
 * ComputeMemory or RecalculateBounds, then ToMesh, after which the native arrays are gone. The
 * nested MemoryAnalyzer keeps static allocation counters whose calls exist only when a compile
 * symbol is defined.
 */
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Common
{
    /// <summary>
    /// Native copy of a mesh's geometry. Owns its NativeArrays and must be disposed or reset to
    /// free them.
    /// </summary>
    public class MeshData : IResetable
    {
        /// <summary>
        /// Number of vertices that each created per-vertex array holds. FillMesh passes it to
        /// SetVertexBufferParams and RecalculateBounds loops up to it. It is zero for an unreadable
        /// mesh.
        /// </summary>
        public int vertexCount;
        /// <summary>
        /// Positions are read by index for every vertex in FillMesh and RecalculateBounds, so this
        /// must hold at least vertexCount elements whenever vertexCount is above zero.
        /// </summary>
        public NativeArray<Vector3> vertices;
        /// <summary>
        /// The optional channels rely on a default NativeArray having Length 0 and IsCreated false.
        /// FromMesh leaves absent channels that way, and FillMesh and ComputeMemory test Length to
        /// decide whether a channel exists.
        /// </summary>
        public NativeArray<Vector3> normals;
        public NativeArray<Vector4> tangents;
        /// <summary>
        /// Four bytes per vertex, written to the mesh as four UNorm8 components.
        /// </summary>
        public NativeArray<Color32> colors;
        public NativeArray<Vector2> uv;
        public NativeArray<Vector2> uv2;
        public NativeArray<Vector2> uv3;
        public NativeArray<Vector2> uv4;

        /// <summary>
        /// Managed arrays taken from the mesh and assigned back in FillMesh. Dispose leaves them in
        /// place; only Reset clears them.
        /// </summary>
        public Matrix4x4[] bindposes;
        public BoneWeight[] boneWeights;

        /// <summary>
        /// One index array per submesh, held inside an outer native array. Both levels are owned
        /// here, and Dispose frees the inner arrays before the outer one.
        /// </summary>
        public NativeArray<NativeArray<int>> subMeshes;
        /// <summary>
        /// FromMesh and ToMesh do not set this; Reset clears it to null.
        /// </summary>
        public Transform[] bones;

        /// <summary>
        /// Set from mesh.bounds by FromMesh or rebuilt by RecalculateBounds. FillMesh does not copy
        /// it into the mesh but has the mesh recalculate its own bounds.
        /// </summary>
        public Bounds bounds;

        public string stackCaller;

        public bool transformTangents = true;

        private static Vector2[] OneElementVector2PlaceHolder = new Vector2[1];
        private static Vector3[] OneElementVector3PlaceHolder = new Vector3[1];
        private static Vector4[] OneElementVector4PlaceHolder = new Vector4[1];
        private static Color32[] OneElementColor32PlaceHolder = new Color32[1];
        private static BoneWeight[] OneElementBoneWeightPlaceHolder = new BoneWeight[1];

        /// <summary>
        /// The finaliser disposes native buffers that were not freed explicitly.
        /// </summary>
        ~MeshData()
        {
            // Dispose checks IsCreated on each field, so running it after an explicit Dispose or
            // Reset finds nothing left to free.
            Dispose();
        }

        public void FromMesh(Mesh mesh, bool ignoreTangents)
        {
            // Frees the buffers from an earlier FromMesh first, so filling the same instance again
            // does not leave them allocated.
            Dispose();

            // A mesh that is not readable keeps only its bounds and zero vertices. Arrays from
            // earlier use are not refilled here.
            if (mesh.isReadable == false)
            {
                vertexCount = 0;
                bounds = mesh.bounds;

                return;
            }

            // The read-only snapshot is released when the using block ends, after every channel
            // has been copied into this object's own arrays. Index 0 is the only entry because one
            // mesh was passed.
            using (var meshData = Mesh.AcquireReadOnlyMeshData(mesh))
            {
                var data = meshData[0];
                vertexCount = data.vertexCount;

                // Optional channels are allocated only when the mesh has that attribute. Absent
                // ones stay default with Length 0.
                if(vertexCount > 0)
                {
                    // Persistent buffers live across frames until Dispose releases them.
                    vertices = new NativeArray<Vector3>(vertexCount, Allocator.Persistent);
                    data.GetVertices(vertices);

                    if(data.HasVertexAttribute(VertexAttribute.Normal))
                    {
                        normals = new NativeArray<Vector3>(vertexCount, Allocator.Persistent);
                        data.GetNormals(normals);
                    }

                    // With ignoreTangents the array stays Length 0, so FillMesh later declares no
                    // tangent attribute.
                    if (!ignoreTangents && data.HasVertexAttribute(VertexAttribute.Tangent))
                    {
                        tangents = new NativeArray<Vector4>(vertexCount, Allocator.Persistent);
                        data.GetTangents(tangents);
                    }

                    if (data.HasVertexAttribute(VertexAttribute.TexCoord0))
                    {
                        uv = new NativeArray<Vector2>(vertexCount, Allocator.Persistent);
                        data.GetUVs(0, uv);
                    }

                    if (data.HasVertexAttribute(VertexAttribute.TexCoord1))
                    {
                        uv2 = new NativeArray<Vector2>(vertexCount, Allocator.Persistent);
                        data.GetUVs(1, uv2);
                    }

                    if (data.HasVertexAttribute(VertexAttribute.TexCoord2))
                    {
                        uv3 = new NativeArray<Vector2>(vertexCount, Allocator.Persistent);
                        data.GetUVs(2, uv3);
                    }

                    if (data.HasVertexAttribute(VertexAttribute.TexCoord3))
                    {
                        uv4 = new NativeArray<Vector2>(vertexCount, Allocator.Persistent);
                        data.GetUVs(3, uv4);
                    }

                    if (data.HasVertexAttribute(VertexAttribute.Color))
                    {
                        colors = new NativeArray<Color32>(vertexCount, Allocator.Persistent);
                        data.GetColors(colors);
                    }
                }

                // These come from the Mesh properties rather than from the snapshot and are stored
                // as managed arrays.
                bindposes = mesh.bindposes;
                boneWeights = mesh.boneWeights;

                int submeshCount = data.subMeshCount;
                // Uninitialised memory is acceptable because every slot is assigned in the loop
                // below.
                subMeshes = new Unity.Collections.NativeArray<Unity.Collections.NativeArray<int>>(submeshCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);

                for (int i = 0; i < submeshCount; ++i)
                {
                    // The descriptor's index count sizes the array, and GetIndices then copies
                    // that many indices for submesh i.
                    int indexCount = data.GetSubMesh(i).indexCount;
                    subMeshes[i] = new Unity.Collections.NativeArray<int>(indexCount, Allocator.Persistent);

                    data.GetIndices(subMeshes[i], i);
                }
            }

            bounds = mesh.bounds;
        }

        /// <summary>
        /// Sums triangles over all submeshes. Example: index arrays of 36 and 7 give 12 + 2 = 14.
        /// When subMeshes was never created its Length is 0 and the result is 0.
        /// </summary>
        public int ComputeTrianglesCount()
        {
            int count = 0;
            for(int i = 0, subMeshlength = subMeshes.Length; i < subMeshlength; ++i)
            {
                // Assumes triangle topology, with three indices per triangle. Leftover indices are
                // dropped by the integer division.
                count += subMeshes[i].Length / 3;
            }

            return count;
        }

        /// <summary>
        /// Byte estimate of the native buffers only; bindposes and boneWeights are not counted.
        /// Example: 100 vertices with position, normal and uv plus 300 indices give 1200 + 1200 +
        /// 800 + 1200 = 4400.
        /// </summary>
        public int ComputeMemory()
        {
            int size = 0;

            for(int i = 0; i < subMeshes.Length; ++i)
            {
                size += subMeshes[i].Length * sizeof(int);
            }

            size += vertices.Length * 3 * sizeof(float);
            // Color32 is four bytes, the same size as int.
            size += colors.Length * sizeof(int);

            size += normals.Length * 3 * sizeof(float);
            size += tangents.Length * 4 * sizeof(float);

            size += uv.Length * 2 * sizeof(float);
            size += uv2.Length * 2 * sizeof(float);
            size += uv3.Length * 2 * sizeof(float);
            size += uv4.Length * 2 * sizeof(float);

            return size;
        }

        /// <summary>
        /// Only native buffers are freed. vertexCount, bounds and the managed arrays keep their
        /// values, so vertexCount may stay above zero with no vertex data left.
        /// </summary>
        public void Dispose()
        {
            if(vertices.IsCreated)
            {                
                vertices.Dispose();
            }

            if (normals.IsCreated)
            {                
                normals.Dispose();
            }

            if (tangents.IsCreated)
            {
                tangents.Dispose();
            }

            if (colors.IsCreated)
            {
                colors.Dispose();
            }

            if (uv.IsCreated)
            {
                uv.Dispose();
            }
            if (uv2.IsCreated)
            {
                uv2.Dispose();
            }
            if (uv3.IsCreated)
            {
                uv3.Dispose();
            }
            if (uv4.IsCreated)
            {
                uv4.Dispose();
            }
            if (subMeshes.IsCreated)
            {
                // The inner arrays must be freed while the outer array is still readable, because
                // the outer array is the only path to them.
                for (int i = 0; i < subMeshes.Length; ++i)
                {
                    if (subMeshes[i].IsCreated)
                    {
                        subMeshes[i].Dispose();
                    }
                }
                subMeshes.Dispose();
            }
        }

        #region Resetable implementation

        /// <summary>
        /// Returns the instance to its initial state for reuse. Unlike Dispose, it also drops the
        /// managed references and restores transformTangents.
        /// </summary>
        public virtual void Reset()
        {
            Dispose();

            bindposes = null;
            boneWeights = null;
            bones = null;
            vertexCount = 0;
            transformTangents = true;

            // An empty Bounds: centre and size both zero.
            bounds = new Bounds();
        }
        #endregion

        /// <summary>
        /// FillMesh must come before ToMeshEnd because ToMeshEnd frees the arrays that FillMesh
        /// reads.
        /// </summary>
        public void ToMesh(Mesh mesh)
        {
            FillMesh(mesh);
            ToMeshEnd(mesh);            
        }

        private unsafe void FillMesh(Mesh mesh)
        {
            // Writable data for one mesh. ApplyAndDisposeWritableMeshData later consumes and frees
            // it, so it cannot be used after that call.
            Mesh.MeshDataArray mda = Mesh.AllocateWritableMeshData(1);
            Mesh.MeshData data = mda[0];

            // Position, normal and TexCoord0 are always declared. The optional channels add one
            // each.
            int streamsAttributeCount = 3;

            if (tangents.Length > 0)
            {
                streamsAttributeCount++;
            }

            if (uv2.Length > 0)
            {
                streamsAttributeCount++;
            }
            if (uv3.Length > 0)
            {
                streamsAttributeCount++;
            }
            if (uv4.Length > 0)
            {
                streamsAttributeCount++;
            }

            if (colors.Length > 0)
            {
                streamsAttributeCount++;
            }

            // The descriptors go into one interleaved stream, so each offset increment builds the
            // per-vertex stride. Example: position, normal and uv give 12 + 12 + 8 = 32 bytes.
            NativeArray<VertexAttributeDescriptor> vertexBufferParams = new NativeArray<VertexAttributeDescriptor>(streamsAttributeCount, Allocator.Temp);

            // streamId is the next descriptor slot. offset adds up the byte size of each declared
            // attribute and ends as the per-vertex stride. Example with tangent and colour: 12 +
            // 12 + 16 + 4 + 8 = 52 bytes.
            int streamId = 0;
            int offset = 0;
            // we want positions in the first channel
            vertexBufferParams[streamId++] = new VertexAttributeDescriptor(VertexAttribute.Position,
                                                                             dimension: 3);
            int posSize = sizeof(float) * 3;
            offset += posSize;

            vertexBufferParams[streamId++] = new VertexAttributeDescriptor(VertexAttribute.Normal,
                                                                             dimension: 3);
            int normSize = sizeof(float) * 3;
            offset += normSize;

            int tangentSize = sizeof(float) * 4;

            if (tangents.Length > 0)
            {
                vertexBufferParams[streamId++] = new VertexAttributeDescriptor(VertexAttribute.Tangent,
                                                                                 dimension: 4);
                offset += tangentSize;
            }

            int colorSize = sizeof(int);

            if (colors.Length > 0)
            {
                vertexBufferParams[streamId++] = new VertexAttributeDescriptor(VertexAttribute.Color,
                                                                VertexAttributeFormat.UNorm8, 4);

                offset += colorSize;
            }

            int uvSize = sizeof(float) * 2;

            vertexBufferParams[streamId++] = new VertexAttributeDescriptor(VertexAttribute.TexCoord0,
                                                                             dimension: 2);
            offset += uvSize;

            if (uv2.Length > 0)
            {
                vertexBufferParams[streamId++] = new VertexAttributeDescriptor(VertexAttribute.TexCoord1,
                                                                             dimension: 2);
                offset += uvSize;
            }

            if (uv3.Length > 0)
            {
                vertexBufferParams[streamId++] = new VertexAttributeDescriptor(VertexAttribute.TexCoord2,
                                                                             dimension: 2);
                offset += uvSize;
            }

            if (uv4.Length > 0)
            {
                vertexBufferParams[streamId++] = new VertexAttributeDescriptor(VertexAttribute.TexCoord3,
                                                                             dimension: 2);
                offset += uvSize;
            }

            // Sets the vertex count and the layout, which sizes the vertex buffer at vertexCount
            // times the stride.
            data.SetVertexBufferParams(vertexCount, vertexBufferParams);

            // Raw writes follow the order declared above: position, normal, tangent, colour, then
            // uvs. The order must match the descriptors, or attributes land in the wrong bytes.
            byte* pVertStart = (byte*)NativeArrayUnsafeUtility.GetUnsafePtr(data.GetVertexData<byte>());
            int count = data.vertexCount;
            int integer = 0;
            for (integer = 0; integer < count; integer++)
            {
                // By now offset holds the full stride, so vertex n starts at n times the stride.
                // Example: with a 32-byte stride, vertex 3 starts at byte 96.
                byte* pVertex = pVertStart + (integer * offset);
                int dataSize = 0;

                Vector3* pPos = (Vector3*)pVertex;
                *pPos = vertices[integer];
                dataSize = posSize;

                pVertex += dataSize;
                Vector3* pNorm = (Vector3*)pVertex;
                *pNorm = normals.Length > 0 ? normals[integer] : Vector3.zero;
                dataSize = normSize;
                
                if (tangents.Length > 0)
                {
                    pVertex += dataSize;
                    Vector4* pTan = (Vector4*)pVertex;
                    *pTan = tangents[integer];
                    dataSize = tangentSize;
                }

                if (colors.Length > 0)
                {
                    // Each field advances by the size of the field written just before it, which
                    // keeps the write cursor in step with the stride.
                    pVertex += dataSize;

                    Color32* pColor = (Color32*)pVertex;
                    *pColor = colors[integer];
                    dataSize = colorSize;
                }

                if (uv.Length > 0)
                {
                    pVertex += dataSize;
                    Vector2* p0uv = (Vector2*)pVertex;
                    *p0uv = uv[integer];
                    dataSize = uvSize;
                }

                if (uv2.Length > 0)
                {
                    pVertex += dataSize;

                    Vector2* p0uv2 = (Vector2*)pVertex;
                    *p0uv2 = uv2[integer];
                    dataSize = uvSize;
                }

                if (uv3.Length > 0)
                {
                    pVertex += dataSize;

                    Vector2* p0uv3 = (Vector2*)pVertex;
                    *p0uv3 = uv3[integer];
                    dataSize = uvSize;
                }

                if (uv4.Length > 0)
                {
                    pVertex += dataSize;

                    Vector2* p0uv4 = (Vector2*)pVertex;
                    *p0uv4 = uv4[integer];
                    dataSize = uvSize;
                }
            }
            
            // Hands the written data to the mesh and frees mda. The mesh then computes its bounds
            // from the new positions.
            Mesh.ApplyAndDisposeWritableMeshData(mda, mesh, MeshUpdateFlags.Default);
            mesh.RecalculateBounds();

            // The descriptor array is a Temp allocation and is released here, once the layout has
            // been applied.
            vertexBufferParams.Dispose();

            mesh.bindposes = bindposes;
            mesh.boneWeights = boneWeights;

            int totalIndices = 0;
            for(int s = 0; s < subMeshes.Length;++s)
            {
                totalIndices += subMeshes[s].Length;
            }

            // Above 64000 indices the 32-bit format is used.
            mesh.SetIndexBufferParams(totalIndices, totalIndices > 64000 ? IndexFormat.UInt32 : IndexFormat.UInt16);
            // The submesh count is set before any SetSubMesh call, because each call addresses a
            // submesh by index.
            mesh.subMeshCount = subMeshes.Length;

            // Start of the current submesh in the shared index buffer. Example: lengths 36 and 6
            // give starts 0 and 36.
            int startSubMesh = 0;
            for (int s = 0; s < subMeshes.Length; ++s)
            {
                // Submeshes are laid end to end in one index buffer. Validation and bound
                // recalculation are skipped because bounds come from RecalculateBounds above.
                mesh.SetSubMesh(s, new SubMeshDescriptor(startSubMesh, subMeshes[s].Length), MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);
                // The final false skips bounds calculation, because the mesh bounds were already
                // recalculated from the vertices.
                mesh.SetIndices(subMeshes[s], MeshTopology.Triangles, s, false);

                startSubMesh += subMeshes[s].Length;
            }
        }

        /// <summary>
        /// The mesh holds its own copy after FillMesh, so freeing the native arrays here does not
        /// affect it.
        /// </summary>
        internal void ToMeshEnd(Mesh mesh)
        {
            // The mesh now holds the data, so the native buffers are released.
            Dispose();
        }

        /// <summary>
        /// Copies only managed references and scalars. The arrays are shared, not duplicated, and
        /// no native buffers are copied.
        /// </summary>
        public void CopyReferences(MeshData source)
        {
            vertexCount = source.vertexCount;
            bindposes = source.bindposes;
            boneWeights = source.boneWeights;
            bounds = source.bounds;
        }
        
        /// <summary>
        /// Rebuilds bounds from the positions alone. It needs vertices to hold vertexCount
        /// elements, and it leaves an empty Bounds when vertexCount is zero or negative.
        /// </summary>
        public void RecalculateBounds()
        {
            bounds = new Bounds();

            if(vertexCount <= 0)
            {
                return;
            }

            // Starts from the first vertex rather than the origin, so the box does not include the
            // origin unless a vertex does.
            bounds = new Bounds(vertices[0], Vector3.zero);
            for (int i = 1; i < vertexCount; i++)
            {
                bounds.Encapsulate(vertices[i]);
            }
        }

        /// <summary>
        /// Calls to these methods compile away unless MESH_DATA_MEMORY_ANALYSER is defined.
        /// </summary>
        public static class MemoryAnalyzer
        {
            /// <summary>
            /// Adds Length times the marshalled element size to the running total. Example: 1000
            /// Vector3 elements add 12000 bytes, which KiloBytes reports as 11 after integer
            /// division. Empty or uncreated arrays are not counted.
            /// </summary>
            [System.Diagnostics.Conditional("MESH_DATA_MEMORY_ANALYSER")]
            public static void Register<T>(NativeArray<T> array) where T : struct
            {
                if(array.Length > 0 && array.IsCreated)
                {
                    var arraySize = Marshal.SizeOf<T>();
                    _memoryUsage += array.Length * arraySize;
                    _nbAllocations++;

                    IDrasarioLogger.Log<CommonRuntimeTags>(string.Format("Allocated NativeArray of {0}({1}) with length {2}. Total memory usage: {3} Kb. Nb Alloc: {4}", typeof(T).Name, arraySize, array.Length, KiloBytes, _nbAllocations), null);
                }
            }

            /// <summary>
            /// Mirrors Register, subtracting the same size and count, so paired calls return the
            /// counters to their earlier values.
            /// </summary>
            [System.Diagnostics.Conditional("MESH_DATA_MEMORY_ANALYSER")]
            public static void Unregister<T>(NativeArray<T> array) where T : struct
            {
                if (array.Length > 0 && array.IsCreated)
                {
                    var arraySize = Marshal.SizeOf<T>();
                    _memoryUsage -= array.Length * arraySize;
                    _nbAllocations--;

                    IDrasarioLogger.Log<CommonRuntimeTags>(string.Format("Deallocated NativeArray of {0}({1}) with length {2}. Total memory usage: {3} Kb. Nb Alloc: {4}", typeof(T).Name, arraySize, array.Length, KiloBytes, _nbAllocations), null);
                }
            }

            /// <summary>
            /// Static counters shared by every MeshData and every element type, with no locking
            /// around the updates.
            /// </summary>
            private static int _memoryUsage = 0;
            private static int _nbAllocations = 0;
            private static int KiloBytes => _memoryUsage / 1024;
        }
    }
}
