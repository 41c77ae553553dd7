/*
 * Extracts one submesh of a MeshData as a standalone, compacted MeshData for mesh combining.
 * CreateSubmeshData first maps each vertex that the submesh's triangles use to a new dense slot,
 * numbered in order of first use, and rewrites the triangles with those slots. It then allocates
 * output channels sized to the used vertex count. Next, the helper runs a Burst job that scatters
 * each used vertex's attributes into its new slot, and copies the results into the new MeshData.
 * Extract stores the result with submesh index 0, because the data it returns always holds a
 * single submesh.
 */
using Drasario.Common;
using System;
using UnityEngine;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Burst;

namespace Drasario.TrackNetwork
{
    /// <summary>
    /// Wraps the synchronous job run: it allocates temporary native arrays, executes the job,
    /// copies the results back and frees everything it allocated.
    /// </summary>
    internal static class LaunchMemoryOptimizedSubmeshJobsHelper
    {
        public static void LaunchDeformRoadSideTangentsJob(NativeArray<int> newIndices, MeshData meshdata, MeshData subMeshData)
        {
            // Each scratch array matches its destination's length. Channels left as default by
            // AllocateSubMeshPropertiesArrays therefore get zero-length scratch arrays, and the
            // job skips writing them.
            NativeArray<Vector3> subMeshDataVertices = new NativeArray<Vector3>(
                subMeshData.vertices.Length,
                Allocator.TempJob);
            NativeArray<Vector3> subMeshDataNormals = new NativeArray<Vector3>(
                subMeshData.normals.Length,
                Allocator.TempJob);
            NativeArray<Vector2> subMeshDataUv = new NativeArray<Vector2>(
                subMeshData.uv.Length,
                Allocator.TempJob);
            NativeArray<Vector2> subMeshDataUv2 = new NativeArray<Vector2>(
                subMeshData.uv2.Length,
                Allocator.TempJob);
            NativeArray<Vector2> subMeshDataUv3 = new NativeArray<Vector2>(
                subMeshData.uv3.Length,
                Allocator.TempJob);
            NativeArray<Vector2> subMeshDataUv4 = new NativeArray<Vector2>(
                subMeshData.uv4.Length,
                Allocator.TempJob);
            NativeArray<Color32> subMeshDataColors = new NativeArray<Color32>(
                subMeshData.colors.Length,
                Allocator.TempJob);
            NativeArray<Vector4> subMeshDataTangents = new NativeArray<Vector4>(
                subMeshData.tangents.Length,
                Allocator.TempJob);
            NativeArray<Matrix4x4> subMeshDataBindposes = new NativeArray<Matrix4x4>(
                subMeshData.bindposes.Length,
                Allocator.TempJob);
            NativeArray<BoneWeight> subMeshDataBoneWeights = new NativeArray<BoneWeight>(
                subMeshData.boneWeights.Length,
                Allocator.TempJob);


            // The source bind poses and bone weights are copied into native arrays because the job
            // only accepts NativeArray fields. The other source channels are passed in directly.
            NativeArray<Matrix4x4> bindposes = new NativeArray<Matrix4x4>(meshdata.bindposes, Allocator.TempJob);
            NativeArray<BoneWeight> boneWeights = new NativeArray<BoneWeight>(meshdata.boneWeights, Allocator.TempJob);

            // Run executes the job immediately on the calling thread, so the scratch arrays hold
            // their results on the next line.
            new MemoryOptimizedSubmeshJob(
                newIndices,
                meshdata.vertices,
                meshdata.normals,
                meshdata.uv,
                meshdata.uv2,
                meshdata.uv3,
                meshdata.uv4,
                meshdata.colors,
                meshdata.tangents,
                bindposes,
                boneWeights,
                subMeshDataVertices,
                subMeshDataNormals,
                subMeshDataUv,
                subMeshDataUv2,
                subMeshDataUv3,
                subMeshDataUv4,
                subMeshDataColors,
                subMeshDataTangents,
                subMeshDataBindposes,
                subMeshDataBoneWeights
            ).Run();

            // Vertices and normals are always allocated with vertexCount entries, so they are
            // copied without a length check.
            subMeshDataVertices.CopyTo(subMeshData.vertices);
            subMeshDataNormals.CopyTo(subMeshData.normals);

            // Optional channels are copied only when present. An absent channel's destination is a
            // default, empty array with nothing to receive.
            if(subMeshDataUv.Length > 0)
                subMeshDataUv.CopyTo(subMeshData.uv);

            if(subMeshDataUv2.Length > 0)
                subMeshDataUv2.CopyTo(subMeshData.uv2);

            if(subMeshDataUv3.Length > 0)
                subMeshDataUv3.CopyTo(subMeshData.uv3);

            if(subMeshDataUv4.Length > 0)
                subMeshDataUv4.CopyTo(subMeshData.uv4);

            if(subMeshDataColors.Length > 0)
                subMeshDataColors.CopyTo(subMeshData.colors);

            if(subMeshDataTangents.Length > 0)
                subMeshDataTangents.CopyTo(subMeshData.tangents);

            if(subMeshDataBindposes.Length > 0)
                subMeshDataBindposes.CopyTo(subMeshData.bindposes);

            if(subMeshDataBoneWeights.Length > 0)
                subMeshDataBoneWeights.CopyTo(subMeshData.boneWeights);

            // Every TempJob allocation made above is freed here, including the two source copies.
            subMeshDataVertices.Dispose();
            subMeshDataNormals.Dispose();
            subMeshDataUv.Dispose();
            subMeshDataUv2.Dispose();
            subMeshDataUv3.Dispose();
            subMeshDataUv4.Dispose();
            subMeshDataColors.Dispose();
            subMeshDataTangents.Dispose();
            subMeshDataBindposes.Dispose();
            subMeshDataBoneWeights.Dispose();
            bindposes.Dispose();
            boneWeights.Dispose();
        }
    }

    /// <summary>
    /// Submesh extractor that compacts the vertex buffers so the result carries only the vertices
    /// its triangles reference.
    /// </summary>
    public class MemoryOptimizedSubmeshCombineDataExtractorWithJob : ISubmeshCombineDataExtractor
    {
        public void Extract(MeshData meshData, int submeshIndex, Matrix4x4 transform, Vector4 lightmapTilingOffset, ref MeshCombineData combine)
        {
            // The returned data holds exactly one submesh, either extracted or the original
            // single-submesh mesh, so index 0 is always correct.
            combine.data = CreateSubmeshData(meshData, submeshIndex);
            combine.subMeshIndex = 0;
            combine.transform = transform;
            combine.lightmapTilingOffset = lightmapTilingOffset;
        }

        private static MeshData CreateSubmeshData(MeshData meshData, int submeshIndex)
        {
            // A mesh with a single submesh is returned as the same object, so the caller shares
            // the source data rather than getting a compacted copy.
            if(meshData.subMeshes.Length == 1)
                return meshData;

            NativeArray<int> srcTriangles = meshData.subMeshes[submeshIndex];

            // The MeshData comes from the Track-scoped frame pool, which Track.OnDestroy clears.
            MeshData subMeshData = FrameObjectPool<MeshData, Track>.New(true);
            // The triangle list uses Persistent allocation so it outlives this call.
            subMeshData.subMeshes =
                new NativeArray<NativeArray<int>>(1, Allocator.Persistent);
            subMeshData.subMeshes[0] =
                new NativeArray<int>(srcTriangles.Length, Allocator.Persistent);

            // Remap table indexed by source vertex. A value of -1 means the submesh does not use
            // that vertex; any other value is the vertex's new slot.
            NativeArray<int> newIndices = new NativeArray<int>(meshData.vertexCount, Allocator.TempJob);
            for(int i = 0; i < meshData.vertexCount; i++)
            {
                newIndices[i] = -1;
            }

            int vertexCount = 0;

            NativeArray<int> dstTriangles = subMeshData.subMeshes[0];
            // New slots are handed out in order of first use. For example, triangles [5,2,7,2,7,9]
            // give 5→0, 2→1, 7→2 and 9→3, the rewritten triangles [0,1,2,1,2,3], and vertexCount
            // 4.
            for(int i = 0; i < srcTriangles.Length; i++)
            {
                int indice = srcTriangles[i];

                if(newIndices[indice] == -1)
                {
                    newIndices[indice] = vertexCount;

                    vertexCount++;
                }

                dstTriangles[i] = newIndices[indice];
            }

            // Output channels are sized to the used vertices only, not to the source vertex count.
            AllocateSubMeshPropertiesArrays(vertexCount, meshData, ref subMeshData);

            subMeshData.vertexCount = vertexCount; // Must be set after vertices filling

            // The remap is indexed by source vertex, so the job walks every source vertex and
            // writes only the ones that have a slot.
            LaunchMemoryOptimizedSubmeshJobsHelper.LaunchDeformRoadSideTangentsJob(newIndices,meshData, subMeshData);
            
            // The job has already finished because Run is synchronous, so the remap can be freed
            // immediately.
            newIndices.Dispose();
            return subMeshData;
        }

        /// <summary>
        /// Vertices, normals and UV are always allocated. If the source has no UV, the job writes
        /// none and the new UV stays zero-filled. The other channels exist only when the source has
        /// them. Bind poses keep the source length because they are per bone, while bone weights
        /// are per vertex.
        /// </summary>
        private static void AllocateSubMeshPropertiesArrays(int vertexCount, MeshData meshData, ref MeshData subMeshData)
        {
            subMeshData.vertices = new NativeArray<Vector3>(vertexCount, Allocator.Persistent);
            subMeshData.normals = new NativeArray<Vector3>(vertexCount, Allocator.Persistent);
            subMeshData.uv = new NativeArray<Vector2>(vertexCount, Allocator.Persistent);
            subMeshData.uv2 = meshData.uv2.Length > 0 ? new NativeArray<Vector2>(vertexCount, Allocator.Persistent) : default;
            subMeshData.uv3 = meshData.uv3.Length > 0 ? new NativeArray<Vector2>(vertexCount, Allocator.Persistent) : default;
            subMeshData.uv4 = meshData.uv4.Length > 0 ? new NativeArray<Vector2>(vertexCount, Allocator.Persistent) : default;
            subMeshData.colors = meshData.colors.Length > 0 ? new NativeArray<Color32>(vertexCount, Allocator.Persistent) : default;
            subMeshData.tangents = meshData.tangents.Length > 0 ? new NativeArray<Vector4>(vertexCount, Allocator.Persistent) : default;
            subMeshData.bindposes = FrameArrayPool<Matrix4x4, Track>.NewFixed(meshData.bindposes.Length);
            subMeshData.boneWeights = FrameArrayPool<BoneWeight, Track>.NewFixed(meshData.boneWeights.Length != 0 ? vertexCount : 0);
        }
    }

    /// <summary>
    /// Burst-compiled job that scatters each used source vertex's attributes into its compacted
    /// slot.
    /// </summary>
    [BurstCompile]
    struct MemoryOptimizedSubmeshJob : IJob
    {
        /// <summary>
        /// One entry per source vertex: either the destination slot or -1 for a vertex the submesh
        /// does not use.
        /// </summary>
        NativeArray<int> Indices;

        NativeArray<Vector3> InVertices;
        NativeArray<Vector3> InNormals;
        NativeArray<Vector2> InUv;
        NativeArray<Vector2> InUv2;
        NativeArray<Vector2> InUv3;
        NativeArray<Vector2> InUv4;
        
        NativeArray<Color32> InColors;

        NativeArray<Vector4> InTangents;

        NativeArray<Matrix4x4> InBindposes;
        NativeArray<BoneWeight> InBoneWeights;

        NativeArray<Vector3> OutVertices;
        NativeArray<Vector3> OutNormals;
        NativeArray<Vector2> OutUv;
        NativeArray<Vector2> OutUv2;
        NativeArray<Vector2> OutUv3;
        NativeArray<Vector2> OutUv4;
        NativeArray<Color32> OutColors;
        NativeArray<Vector4> OutTangents;
        NativeArray<Matrix4x4> OutBindposes;
        NativeArray<BoneWeight> OutBoneWeights;

        public MemoryOptimizedSubmeshJob(
        NativeArray<int> indices,
        NativeArray<Vector3> inVertices,
        NativeArray<Vector3> inNormals,
        NativeArray<Vector2> inUv,
        NativeArray<Vector2> inUv2,
        NativeArray<Vector2> inUv3,
        NativeArray<Vector2> inUv4,
        NativeArray<Color32> inColors,
        NativeArray<Vector4> inTangents,
        NativeArray<Matrix4x4> inBindposes,
        NativeArray<BoneWeight> inBoneWeights,
        NativeArray<Vector3> outVertices,
        NativeArray<Vector3> outNormals,
        NativeArray<Vector2> outUv,
        NativeArray<Vector2> outUv2,
        NativeArray<Vector2> outUv3,
        NativeArray<Vector2> outUv4,
        NativeArray<Color32> outColors,
        NativeArray<Vector4> outTangents,
        NativeArray<Matrix4x4> outBindposes,
        NativeArray<BoneWeight> outBoneWeights)
        {
            Indices = indices;
            InVertices = inVertices;
            InNormals = inNormals;
            InUv = inUv;
            InUv2 = inUv2;
            InUv3 = inUv3;
            InUv4 = inUv4;
            InColors = inColors;
            InTangents = inTangents;
            InBindposes = inBindposes;
            InBoneWeights = inBoneWeights;

            OutVertices = outVertices;
            OutNormals = outNormals;
            OutUv = outUv;
            OutUv2 = outUv2;
            OutUv3 = outUv3;
            OutUv4 = outUv4;
            OutColors = outColors;
            OutTangents = outTangents;
            OutBindposes = outBindposes;
            OutBoneWeights = outBoneWeights;
        }

        [BurstCompile]
        public void Execute()
        {
            // Channel presence is decided by the input lengths. Each output that matches a present
            // input must hold at least the compacted vertex count.
            bool hasUv = InUv.Length > 0;
            bool hasUv2 = InUv2.Length > 0;
            bool hasUv3 = InUv3.Length > 0;
            bool hasUv4 = InUv4.Length > 0;
            bool hasColors = InColors.Length > 0;
            bool hasTangants = InTangents.Length > 0;
            bool hasBindposes = InBindposes.Length > 0;
            bool hasBoneWeights = InBoneWeights.Length > 0;
            int IndicesLength = Indices.Length;

            // Bind poses are per bone, not per vertex, so the whole array is copied.
            if(hasBindposes)
                OutBindposes.CopyFrom(InBindposes);

            // Every used source vertex received a distinct slot, so no output slot is written
            // twice. Input arrays must be at least as long as Indices.
            for(int i = 0; i < IndicesLength; i++)
            {
                int index = Indices[i];

                if(index > -1)
                {
                    OutVertices[index] = InVertices[i];
                    OutNormals[index] = InNormals[i];

                    if(hasUv)
                        OutUv[index] = InUv[i];

                    if(hasUv2)
                        OutUv2[index] = InUv2[i];

                    if(hasUv3)
                        OutUv3[index] = InUv3[i];

                    if(hasUv4)
                        OutUv4[index] = InUv4[i];

                    if(hasColors)
                        OutColors[index] = InColors[i];

                    if(hasTangants)
                        OutTangents[index] = InTangents[i];

                    if(hasBoneWeights)
                        OutBoneWeights[index] = InBoneWeights[i];
                }
            }
        }
    }
}
