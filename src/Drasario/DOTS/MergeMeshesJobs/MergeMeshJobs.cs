/*
 * Merges many meshes' vertex and index data into one mesh per group using Burst-compiled parallel
 * jobs. A CombineGroup gathers MeshCombineData entries through AddCombineData, which keeps the
 * group's vertex attribute descriptors consistent and adds up vertex count, index count and input
 * flags. MergeJob then allocates one MeshData of the summed size, schedules one job per attribute
 * per source, each writing its own slice, and returns a single combined handle. After that handle
 * completes, CreateMesh copies the merged arrays into a new Mesh and disposes the MeshData, so the
 * order is AddCombineData calls, MergeJob, completion, then CreateMesh once.
 */
using System;
using System.Collections.Generic;

using Drasario.Common;

using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;

using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.DOTS.MergeMeshesJobs
{
    /// <summary>
    /// Bits 0 to 7 are the UV channels, so channel j is tested as 1 &lt;&lt; j by the UV loops in
    /// MergeJob and CreateMesh; the other flags have to stay above bit 7.
    /// </summary>
    [Flags]
    public enum MergeDataInputs
    {
        Uv0 = 1 << 0,
        Uv1 = 1 << 1,
        Uv2 = 1 << 2,
        Uv3 = 1 << 3,
        Uv4 = 1 << 4,
        Uv5 = 1 << 5,
        Uv6 = 1 << 6,
        Uv7 = 1 << 7,
        Normal = 1 << 8,
        Tangent = 1 << 9,
        Color = 1 << 10,
    }

    /// <summary>
    /// Compile settings shared by the BurstCompile attributes on the jobs below.
    /// </summary>
    public static class MergeMergeBurst
    {
        public const bool CompileSynchronously = true;
        public const bool Debug = false;
    }
    
    [BurstCompile(CompileSynchronously = MergeMergeBurst.CompileSynchronously, Debug = MergeMergeBurst.Debug)]
    public struct CopyVector4Job : IJobParallelFor
    {
        /// <summary>
        /// Several jobs write disjoint slices of the same merged array at once; this lifts the
        /// safety check that would otherwise reject those concurrent writers.
        /// </summary>
        [NativeDisableContainerSafetyRestriction]
        [WriteOnly] public NativeArray<Vector4> TargetVectors;
        [ReadOnly] public NativeArray<Vector4> SourceVectors;

        public void Execute(int index)
        {
            TargetVectors[index] = SourceVectors[index];
        }
    }

    [BurstCompile(CompileSynchronously = MergeMergeBurst.CompileSynchronously, Debug = MergeMergeBurst.Debug)]
    public struct TileOffsetVector2Job : IJobParallelFor
    {
        /// <summary>
        /// Same reason as in CopyVector4Job: slices of one merged array are written by concurrently
        /// scheduled jobs.
        /// </summary>
        [NativeDisableContainerSafetyRestriction]
        [WriteOnly] public NativeArray<Vector2> TargetVectors;
        [ReadOnly] public NativeArray<Vector2> SourceVectors;
        [ReadOnly] public Vector2 Tile;
        [ReadOnly] public Vector2 Offset;

        public void Execute(int index)
        {
            // Component-wise scale then offset, e.g. uv (0.5, 0.5) with Tile (0.25, 0.25) and
            // Offset (0.5, 0) gives (0.625, 0.125).
            TargetVectors[index] = SourceVectors[index] * Tile + Offset;
        }
    }

    /// <summary>
    /// One merged-mesh target; sources are added one at a time and later merged together.
    /// </summary>
    public class CombineGroup
    {
        public int LightmapIndex;
        public Material Material;
        public string MaterialName = string.Empty;
        public int VertexCount;
        public int IndiceCount; //输出的indices个数
        /// <summary>
        /// When false, tangents are copied unchanged instead of being transformed by each source's
        /// matrix.
        /// </summary>
        public bool EnableTransformTangents = true;

        /// <summary>
        /// When true, UV channel 1 of each source is scaled and offset by that source's
        /// LightmapTilingOffset; otherwise it is copied like the other channels.
        /// </summary>
        public bool EnableTileOffsetUv1 = true;

        /// <summary>
        /// Union of the input flags of all added sources; decides which attributes MergeJob fills
        /// and CreateMesh sets.
        /// </summary>
        public MergeDataInputs Inputs;
        /// <summary>
        /// Holds one descriptor per attribute seen so far; used to reject sources whose format,
        /// dimension or stream disagree.
        /// </summary>
        public List<VertexAttributeDescriptor> Descriptors = new List<VertexAttributeDescriptor>();
        public List<MeshCombineData> Combines = new List<MeshCombineData>();
        /// <summary>
        /// Allocated by MergeJob and disposed by CreateMesh, so it is valid only between those two
        /// calls.
        /// </summary>
        public MeshData MergedMeshData;
        
        public JobHandle MergeJob()
        {
            var indiceOffset = 0;
            var vertexOffset = 0;
            
            // Sized from the totals gathered by AddCombineData, so it fits only the sources added
            // before this call.
            MergedMeshData = new MeshData(VertexCount, IndiceCount, Inputs);
            
            // A Temp allocation suffices because the list is disposed before returning; only the
            // combined handle leaves the method.
            var jobHandleList = new NativeList<JobHandle>(Allocator.Temp);
            for (int i = 0; i < Combines.Count; i++)
            {
                var combineData = Combines[i];
                var meshData = combineData.Data;
                var transform = combineData.Transform;
                
                var vertexCount = meshData.Positions.Length;
                // Only the chosen submesh's indices are merged, while all of the source's vertices
                // are copied, so vertexCount covers the whole mesh.
                var indiceCount = combineData.Data.Indices[combineData.SubMeshIndex].Length;
                
                var transformPosition3Job = new TransformPosition3Job
                {
                    SourcePositions = meshData.Positions,
                    TargetPositions = MergedMeshData.Positions.GetSubArray(vertexOffset, vertexCount),
                    Transform = transform
                };
                // Positions are merged for every source, whatever Inputs holds.
                jobHandleList.Add(transformPosition3Job.Schedule(vertexCount, 1));
                
                // A source without normals is skipped even when the group wants them, leaving its
                // slice of the merged array unwritten here; tangents, colors and UVs below follow
                // the same rule.
                if ((Inputs & MergeDataInputs.Normal) != 0 && meshData.Normals.Length != 0)
                {
                    var transformVector3Job = new TransformVector3Job
                    {
                        SourceVectors = meshData.Normals,
                        TargetVectors = MergedMeshData.Normals.GetSubArray(vertexOffset, vertexCount),
                        Transform = transform,
                    };
                    jobHandleList.Add(transformVector3Job.Schedule(vertexCount, 1));
                }

                if ((Inputs & MergeDataInputs.Tangent) != 0 && meshData.Tangents.Length != 0)
                {
                    if (EnableTransformTangents)
                    {
                        var transformTangentJob = new TransformTangentJob
                        {
                            SourceVectors = meshData.Tangents,
                            TargetVectors = MergedMeshData.Tangents.GetSubArray(vertexOffset, vertexCount),
                            Transform = transform,
                        };
                        jobHandleList.Add(transformTangentJob.Schedule(vertexCount, 1));
                    }
                    else
                    {
                        var copyVector4Job = new CopyVector4Job
                        {
                            SourceVectors = meshData.Tangents,
                            TargetVectors = MergedMeshData.Tangents.GetSubArray(vertexOffset, vertexCount),
                        };
                        jobHandleList.Add(copyVector4Job.Schedule(vertexCount, 1));
                    }
                }

                if ((Inputs & MergeDataInputs.Color) != 0 && meshData.Colors.Length != 0)
                {
                    var copyColor32Job = new CopyColor32Job
                    {
                        SourceColors = meshData.Colors,
                        TargetColors = MergedMeshData.Colors.GetSubArray(vertexOffset, vertexCount),
                    };
                    jobHandleList.Add(copyColor32Job.Schedule(vertexCount, 1));
                }

                // Indices go into submesh 0 of the merged data at indiceOffset, with vertexOffset
                // passed as the position of this source's first vertex in the merged buffer.
                var offsetIndexJob = new OffsetIndexJob()
                {
                    SourceIndices = combineData.Data.Indices[combineData.SubMeshIndex],
                    TargetIndices = MergedMeshData.Indices[0].GetSubArray(indiceOffset, indiceCount),
                    Offset = vertexOffset,
                };
                jobHandleList.Add(offsetIndexJob.Schedule(indiceCount, 1));

                // Walks the eight UV channels; bit j of Inputs is the flag for channel j.
                for (var j = 0; j < 8; j++)
                {
                    if (((int)Inputs & (1 << j)) != 0 && meshData.Uvs[j].Length != 0)
                    {
                        //uv tile & offset。远景批合光照贴图后可能需要修正
                        if (j == 1 && EnableTileOffsetUv1)
                        {
                            var tileOffsetVector2Job = new TileOffsetVector2Job
                            {
                                SourceVectors = meshData.Uvs[j],
                                TargetVectors = MergedMeshData.Uvs[j].GetSubArray(vertexOffset, vertexCount),
                                Tile = new Vector2(combineData.LightmapTilingOffset.x, combineData.LightmapTilingOffset.y),
                                Offset = new Vector2(combineData.LightmapTilingOffset.z, combineData.LightmapTilingOffset.w),
                            };
                            jobHandleList.Add(tileOffsetVector2Job.Schedule(vertexCount, 1));
                        }
                        
                        //copy
                        else
                        {
                            var copyVector2Job = new CopyVector2Job
                            {
                                SourceVectors = meshData.Uvs[j],
                                TargetVectors = MergedMeshData.Uvs[j].GetSubArray(vertexOffset, vertexCount),
                            };
                            jobHandleList.Add(copyVector2Job.Schedule(vertexCount, 1));
                        }
                    }
                }

                // Example: sources with 100 and 50 vertices and 300 and 120 indices write vertices
                // 0-99 and indices 0-299, then vertices 100-149 and indices 300-419.
                indiceOffset += indiceCount;
                vertexOffset += vertexCount;
            } //for

            // None of the scheduled jobs depends on another, since each writes its own slice; the
            // caller only has to wait on this one handle.
            var mergeJobHandle = JobHandle.CombineDependencies(jobHandleList.AsArray());
            jobHandleList.Dispose();
            return mergeJobHandle;
        }
        
        /// <summary>
        /// Run only after the handle from MergeJob has completed, and only once, because
        /// MergedMeshData is disposed at the end.
        /// </summary>
        public Mesh CreateMesh()
        {
            var mesh = new Mesh();
            
            mesh.SetVertices(MergedMeshData.Positions);
            if ((Inputs & MergeDataInputs.Normal) != 0)
            {
                mesh.SetNormals(MergedMeshData.Normals);
            }
            if ((Inputs & MergeDataInputs.Tangent) != 0)
            {
                mesh.SetTangents(MergedMeshData.Tangents);
            }
            if ((Inputs & MergeDataInputs.Color) != 0)
            {
                mesh.SetColors(MergedMeshData.Colors);
            }
            for (int i = 0; i < 8; ++i)
            {
                if (((int)Inputs & (1 << i)) != 0)
                {
                    mesh.SetUVs(i, MergedMeshData.Uvs[i]);
                }
            }
            
            // Above 64000 vertices a 32-bit index buffer is used; the 16-bit format cannot address
            // more than 65535 vertices.
            mesh.SetIndexBufferParams(IndiceCount, VertexCount > 64000 ? IndexFormat.UInt32 : IndexFormat.UInt16);
            // All merged indices form one triangle submesh at index 0.
            mesh.SetIndices(MergedMeshData.Indices[0], MeshTopology.Triangles, 0);
            
            MergedMeshData.Dispose();
            
            return mesh;
        }

        /// <summary>
        /// Returns false and leaves the group unchanged when any descriptor conflicts; otherwise
        /// adds the source's full vertex count and its chosen submesh's index count to the totals.
        /// </summary>
        public bool AddCombineData(MeshCombineData combineData)
        {
            if (!MergeDescriptors(combineData))
                return false;

            VertexCount += combineData.Data.Positions.Length;
            IndiceCount += combineData.Data.Indices[combineData.SubMeshIndex].Length;
            Inputs |= combineData.Data.Inputs;
            Combines.Add(combineData);

            return true;
        }

        private bool MergeDescriptors(MeshCombineData combineData)
        {
            // This first pass only checks, so a conflict on any descriptor rejects the whole
            // source before anything is added to Descriptors.
            foreach (var descriptor in combineData.Data.Descriptors)
            {
                FindVertexAttributes(descriptor, out var error);
                if (error)
                    return false;
            }

            // The second pass appends attributes not yet in the group; ones already present and
            // compatible stay listed once.
            foreach (var descriptor in combineData.Data.Descriptors)
            {
                if (!FindVertexAttributes(descriptor, out _))
                    Descriptors.Add(descriptor);
            }
            
            return true;
        }

        /// <summary>
        /// Returns true when the attribute is present and compatible, false with error false when
        /// it is absent, and false with error true after logging the first mismatch among format,
        /// dimension and stream, checked in that order.
        /// </summary>
        private bool FindVertexAttributes(VertexAttributeDescriptor descriptor, out bool error)
        {
            foreach (var item in Descriptors)
            {
                if (descriptor.attribute == item.attribute)
                {
                    if (descriptor.format != item.format)
                    {
                        IDrasarioLogger.LogError<DOTSRuntimeTags>("Incompatible format");
                        error = true;
                        return false;
                    }

                    if (descriptor.dimension != item.dimension)
                    {
                        IDrasarioLogger.LogError<DOTSRuntimeTags>("Incompatible dimension");
                        error = true;
                        return false;
                    }

                    if (descriptor.stream != item.stream)
                    {
                        IDrasarioLogger.LogError<DOTSRuntimeTags>("Incompatible stream");
                        error = true;
                        return false;
                    }

                    error = false;
                    return true;
                }
            }

            error = false;
            return false;
        }
    }
}
