/*
 * Native copies of mesh vertex streams and submesh indices that the merge jobs read and write,
 * plus the Burst jobs that fill an output from its sources. A source MeshData is read from a Unity
 * Mesh, copying each stream and setting a flag in Inputs for every non-empty one; an output is
 * sized from a vertex count, an index count and a set of flags. Positions are moved by a matrix,
 * normals and tangents are turned and renormalized, colours and UVs are copied, and indices are
 * shifted by an offset. MergeMeshes disposes its source data only after all jobs have completed.
 */
using System;
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.DOTS.MergeMeshesJobs
{
    /// <summary>
    /// The vertex streams and submesh indices of one mesh (a source) or of one merged output,
    /// in native arrays the merge jobs read and write. Owns its arrays: Dispose frees them.
    /// </summary>
    public class MeshData : IDisposable
    {
        /// <summary>
        /// Channel n is flagged by bit 1 &lt;&lt; n of Inputs, so the UV channels use the low eight
        /// bits of MergeDataInputs.
        /// </summary>
        public const int UvChannelCount = 8;

        public MergeDataInputs Inputs;
        public VertexAttributeDescriptor[] Descriptors = new VertexAttributeDescriptor[0];

        public NativeArray<Vector3> Positions;
        public NativeArray<Vector3> Normals;
        public NativeArray<Vector4> Tangents;
        public NativeArray<Color32> Colors;
        /// <summary>
        /// Entries stay default until a constructor fills every channel.
        /// </summary>
        public NativeArray<Vector2>[] Uvs = new NativeArray<Vector2>[UvChannelCount];
        /// <summary>
        /// Replaced by one array per submesh (source) or a single array (output).
        /// </summary>
        public NativeArray<int>[] Indices = new NativeArray<int>[0];

        /// <summary>
        /// Copies the streams the mesh has; a stream it lacks stays empty and its flag unset.
        /// </summary>
        public MeshData(Mesh mesh)
        {
            // Positions are always copied and carry no flag.
            Positions = new NativeArray<Vector3>(mesh.vertices, Allocator.Persistent);

            var normals = mesh.normals;
            Normals = new NativeArray<Vector3>(normals, Allocator.Persistent);
            // An absent stream still gets an array, of zero length; only the flag tells whether
            // the mesh has that stream.
            if (normals.Length != 0) Inputs |= MergeDataInputs.Normal;

            var tangents = mesh.tangents;
            Tangents = new NativeArray<Vector4>(tangents, Allocator.Persistent);
            if (tangents.Length != 0) Inputs |= MergeDataInputs.Tangent;

            var colors = mesh.colors32;
            Colors = new NativeArray<Color32>(colors, Allocator.Persistent);
            if (colors.Length != 0) Inputs |= MergeDataInputs.Color;

            // One list serves every channel, because GetUVs overwrites its contents on each call.
            // A mesh with UVs only in channels 0 and 1 sets flag bits 1 and 2.
            var uvs = new List<Vector2>();
            for (int channel = 0; channel < UvChannelCount; channel++)
            {
                mesh.GetUVs(channel, uvs);
                Uvs[channel] = new NativeArray<Vector2>(uvs.ToArray(), Allocator.Persistent);
                if (uvs.Count != 0) Inputs |= (MergeDataInputs)(1 << channel);
            }

            // One index array per submesh; MeshCombineData.SubMeshIndex picks among these.
            Indices = new NativeArray<int>[mesh.subMeshCount];
            for (int subMesh = 0; subMesh < Indices.Length; subMesh++)
            {
                Indices[subMesh] = new NativeArray<int>(mesh.GetIndices(subMesh), Allocator.Persistent);
            }
        }

        /// <summary>
        /// An output of vertexCount vertices with the streams named by inputs, and one index list.
        /// </summary>
        public MeshData(int vertexCount, int indexCount, MergeDataInputs inputs)
        {
            Inputs = inputs;
            Positions = new NativeArray<Vector3>(vertexCount, Allocator.Persistent);
            // A stream missing from inputs gets zero length. With 100 vertices and Normal set but
            // not Tangent, this yields 100 normals and 0 tangents.
            Normals = new NativeArray<Vector3>((inputs & MergeDataInputs.Normal) != 0 ? vertexCount : 0, Allocator.Persistent);
            Tangents = new NativeArray<Vector4>((inputs & MergeDataInputs.Tangent) != 0 ? vertexCount : 0, Allocator.Persistent);
            Colors = new NativeArray<Color32>((inputs & MergeDataInputs.Color) != 0 ? vertexCount : 0, Allocator.Persistent);
            for (int channel = 0; channel < UvChannelCount; channel++)
            {
                Uvs[channel] = new NativeArray<Vector2>(((int)inputs & (1 << channel)) != 0 ? vertexCount : 0, Allocator.Persistent);
            }
            // An output has a single index list, so every submesh merged into it ends up as one
            // submesh.
            Indices = new[] { new NativeArray<int>(indexCount, Allocator.Persistent) };
        }

        public void Dispose()
        {
            // The IsCreated checks skip arrays that were never allocated.
            if (Positions.IsCreated) Positions.Dispose();
            if (Normals.IsCreated) Normals.Dispose();
            if (Tangents.IsCreated) Tangents.Dispose();
            if (Colors.IsCreated) Colors.Dispose();
            for (int i = 0; i < Uvs.Length; i++)
            {
                if (Uvs[i].IsCreated) Uvs[i].Dispose();
            }
            for (int i = 0; i < Indices.Length; i++)
            {
                if (Indices[i].IsCreated) Indices[i].Dispose();
            }
        }
    }

    /// <summary>
    /// One submesh of a source placed into a merge: its data, which submesh, the matrix into the
    /// merge root's space, and its lightmap scale (xy) and offset (zw).
    /// </summary>
    public class MeshCombineData
    {
        public MeshData Data;
        public int SubMeshIndex;
        public Matrix4x4 Transform;
        public Vector4 LightmapTilingOffset;
    }

    [BurstCompile(CompileSynchronously = MergeMergeBurst.CompileSynchronously, Debug = MergeMergeBurst.Debug)]
    public struct TransformPosition3Job : IJobParallelFor
    {
        /// <summary>
        /// With container safety off, the job system no longer reports jobs writing the same
        /// elements of this array. Keeping their ranges apart is left to the code that schedules
        /// them.
        /// </summary>
        [NativeDisableContainerSafetyRestriction]
        [WriteOnly] public NativeArray<Vector3> TargetPositions;
        [ReadOnly] public NativeArray<Vector3> SourcePositions;
        [ReadOnly] public Matrix4x4 Transform;

        public void Execute(int index)
        {
            // MultiplyPoint3x4 applies rotation, scale and translation. A point (1,0,0) under a
            // pure translation of (0,2,0) becomes (1,2,0).
            TargetPositions[index] = Transform.MultiplyPoint3x4(SourcePositions[index]);
        }
    }

    [BurstCompile(CompileSynchronously = MergeMergeBurst.CompileSynchronously, Debug = MergeMergeBurst.Debug)]
    public struct TransformVector3Job : IJobParallelFor
    {
        [NativeDisableContainerSafetyRestriction]
        [WriteOnly] public NativeArray<Vector3> TargetVectors;
        [ReadOnly] public NativeArray<Vector3> SourceVectors;
        [ReadOnly] public Matrix4x4 Transform;

        public void Execute(int index)
        {
            // MultiplyVector ignores translation, and normalizing undoes scale. Under a uniform
            // scale of 2, (0,1,0) becomes (0,2,0), then (0,1,0).
            TargetVectors[index] = Transform.MultiplyVector(SourceVectors[index]).normalized;
        }
    }

    [BurstCompile(CompileSynchronously = MergeMergeBurst.CompileSynchronously, Debug = MergeMergeBurst.Debug)]
    public struct TransformTangentJob : IJobParallelFor
    {
        [NativeDisableContainerSafetyRestriction]
        [WriteOnly] public NativeArray<Vector4> TargetVectors;
        [ReadOnly] public NativeArray<Vector4> SourceVectors;
        [ReadOnly] public Matrix4x4 Transform;

        public void Execute(int index)
        {
            // The direction turns with the matrix; w keeps the bitangent's sign.
            Vector4 source = SourceVectors[index];
            Vector3 direction = Transform.MultiplyVector(new Vector3(source.x, source.y, source.z)).normalized;
            TargetVectors[index] = new Vector4(direction.x, direction.y, direction.z, source.w);
        }
    }

    [BurstCompile(CompileSynchronously = MergeMergeBurst.CompileSynchronously, Debug = MergeMergeBurst.Debug)]
    public struct CopyVector2Job : IJobParallelFor
    {
        [NativeDisableContainerSafetyRestriction]
        [WriteOnly] public NativeArray<Vector2> TargetVectors;
        [ReadOnly] public NativeArray<Vector2> SourceVectors;

        public void Execute(int index)
        {
            // UVs are copied unchanged; no matrix applies to them here.
            TargetVectors[index] = SourceVectors[index];
        }
    }

    [BurstCompile(CompileSynchronously = MergeMergeBurst.CompileSynchronously, Debug = MergeMergeBurst.Debug)]
    public struct CopyColor32Job : IJobParallelFor
    {
        [NativeDisableContainerSafetyRestriction]
        [WriteOnly] public NativeArray<Color32> TargetColors;
        [ReadOnly] public NativeArray<Color32> SourceColors;

        public void Execute(int index)
        {
            TargetColors[index] = SourceColors[index];
        }
    }

    [BurstCompile(CompileSynchronously = MergeMergeBurst.CompileSynchronously, Debug = MergeMergeBurst.Debug)]
    public struct OffsetIndexJob : IJobParallelFor
    {
        [NativeDisableContainerSafetyRestriction]
        [WriteOnly] public NativeArray<int> TargetIndices;
        [ReadOnly] public NativeArray<int> SourceIndices;
        [ReadOnly] public int Offset;

        public void Execute(int index)
        {
            // Adding Offset moves source index 0 to output vertex Offset. With Offset 300, index 5
            // becomes 305.
            TargetIndices[index] = SourceIndices[index] + Offset;
        }
    }
}
