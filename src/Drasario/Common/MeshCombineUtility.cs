/*
 * Merges source meshes into one MeshData, and each CombineGroup becomes one submesh. Combine runs
 * three phases in order. PreCombine sums per-channel counts over every source and allocates the
 * target arrays. CombineGroups walks the sources again in the same order, writes each one's vertex
 * data, bone weights and shifted indices at running offsets, and waits for the jobs it launched.
 * PostCombine then hands the bone arrays to the target. Counts, offsets and bone arrays are
 * instance fields, so one instance runs one combine at a time, with the phases in that order.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

namespace Drasario.Common
{
    public class MeshCombineUtility
    {
        /// <summary>
        /// Handles of the per-source jobs scheduled during one CombineGroups call; the list is
        /// emptied before and after, so no handle outlives the call.
        /// </summary>
        readonly List<JobHandle> _combineHandles = new List<JobHandle>();

        /// <summary>
        /// Per-channel sums over all sources, filled by PrepareAddGroup; a nonzero sum makes
        /// PreCombine allocate that channel for every target vertex, and _vertexCount sets the
        /// target size.
        /// </summary>
        private int _vertexCount;
        private int _normalCount;
        private int _tangentCount;
        private int _colorCount;
        private int _uvCount;
        private int _uv2Count;
        private int _uv3Count;
        private int _uv4Count;

        /// <summary>
        /// First target vertex of the next source; it keeps growing across groups because all
        /// submeshes share one vertex array, while index positions restart for each group.
        /// </summary>
        private int _vertexOffset;

        /// <summary>
        /// Bindpose and bone totals size the managed arrays; _boneWeightsOffset and _boneOffset are
        /// the write positions that Bones advances as sources are appended.
        /// </summary>
        private int _bindposesCount;
        private int _boneWeightsOffset;
        private int _boneOffset;
        private int _boneCount;
        /// <summary>
        /// Position of RootBone within the combined bone array, found in PrepareAddGroup and given
        /// to every vertex of a source that has no bone weights.
        /// </summary>
        private int _rootBoneIndex;

        private Matrix4x4[] _bindposes;
        private BoneWeight[] _boneWeights;
        private Transform[] _bones;

        /// <summary>
        /// Bone searched for among each source's bones; the last match found sets _rootBoneIndex.
        /// </summary>
        public Transform RootBone;
        /// <summary>
        /// When set, bone weights are sized for every vertex and Bones runs for each source.
        /// </summary>
        public bool HasBones;
        public bool IgnoreTangents;
        public bool TransformTangents;
        /// <summary>
        /// Makes bone weights, bindposes and bones come from FrameArrayPool instead of new arrays.
        /// </summary>
        public bool UsePool;

        /// <summary>
        /// Phase one sizes everything from the sources before any data is written, so the arrays
        /// filled by CombineGroups have room for all groups.
        /// </summary>
        public void PreCombine<PoolContext>(MeshData meshData, List<CombineGroup> groups) where PoolContext : class
        {
            // The target is disposed before its arrays are replaced, and every counter restarts at
            // zero so one instance can run several combines in turn.
            meshData.Dispose();

            _vertexCount = 0;
            _normalCount = 0;
            _tangentCount = 0;
            _colorCount = 0;
            _uvCount = 0;
            _uv2Count = 0;
            _uv3Count = 0;
            _uv4Count = 0;
            _vertexOffset = 0;
            _bindposesCount = 0;
            _boneWeightsOffset = 0;
            _boneOffset = 0;
            _boneCount = 0;

            // One index array per group, so group i becomes submesh i.
            meshData.subMeshes = new Unity.Collections.NativeArray<NativeArray<int>>(groups.Count, Allocator.Persistent);

            for (int i = 0; i < groups.Count; i++)
            {                
                CombineGroup group = groups[i];

                // PrepareAddGroup also adds this group's sources to the vertex, channel and bone
                // totals, so after the loop those totals cover all groups.
                int indicesCount = PrepareAddGroup(group);

                // The index array holds exactly the group's summed index count and starts
                // uninitialized; AddGroup writes every slot.
                meshData.subMeshes[i] = new Unity.Collections.NativeArray<int>(indicesCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);

                for(int j = indicesCount; j < meshData.subMeshes[i].Length; ++j)
                {
                    NativeArray<int> subMesh = meshData.subMeshes[i];
                    subMesh[j] = 0;
                }
            }

            meshData.vertexCount = _vertexCount;
            // Positions get the default cleared allocation; each other channel is allocated
            // uninitialized for all target vertices only when some source has it, and otherwise
            // stays a default array of length zero.
            meshData.vertices = new Unity.Collections.NativeArray<Vector3>(_vertexCount, Allocator.Persistent);
            meshData.normals = _normalCount > 0 ? new Unity.Collections.NativeArray<Vector3>(_vertexCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory) : new Unity.Collections.NativeArray<Vector3>();
            // Tangents are allocated only when they are not ignored and some source has them.
            meshData.tangents = !IgnoreTangents && _tangentCount > 0 ? new Unity.Collections.NativeArray<Vector4>(_vertexCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory) : new Unity.Collections.NativeArray<Vector4>();
            // AddGroup copies colors, uv, uv3 and uv4 only from sources that have them, so the
            // ranges of other sources in these arrays keep what the allocation left.
            meshData.colors = _colorCount > 0 ? new Unity.Collections.NativeArray<Color32>(_vertexCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory) : new Unity.Collections.NativeArray<Color32>();
            meshData.uv = _uvCount > 0 ? new Unity.Collections.NativeArray<Vector2>(_vertexCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory) : new Unity.Collections.NativeArray<Vector2>();
            meshData.uv2 = _uv2Count > 0 ? new Unity.Collections.NativeArray<Vector2>(_vertexCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory) : new Unity.Collections.NativeArray<Vector2>();
            meshData.uv3 = _uv3Count > 0 ? new Unity.Collections.NativeArray<Vector2>(_vertexCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory) : new Unity.Collections.NativeArray<Vector2>();
            meshData.uv4 = _uv4Count > 0 ? new Unity.Collections.NativeArray<Vector2>(_vertexCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory) : new Unity.Collections.NativeArray<Vector2>();

            // Bone weights cover every target vertex because Bones writes one weight per source
            // vertex, either real or defaulted to the root bone.
            _boneWeights = NewArray<BoneWeight, PoolContext>(HasBones ? _vertexCount : 0);
            _bindposes = NewArray<Matrix4x4, PoolContext>(_bindposesCount);
            _bones = NewArray<Transform, PoolContext>(_boneCount);
        }

        /// <summary>
        /// Phase three gives the target the bone arrays filled during CombineGroups; with UsePool
        /// these are pooled arrays. groups is not read.
        /// </summary>
        public void PostCombine<PoolContext>(MeshData meshData, List<CombineGroup> groups) where PoolContext : class
        {
            meshData.bindposes = _bindposes;
            meshData.boneWeights = _boneWeights;
            meshData.bones = _bones;
        }
        
        /// <summary>
        /// Phase two: AddGroup writes group i's sources into submesh i and queues their jobs.
        /// ScheduleBatchedJobs starts the queued jobs, and completing each handle means the target
        /// arrays are fully written when this returns.
        /// </summary>
        public void CombineGroups(MeshData meshData, List<CombineGroup> groups)
        {
            _combineHandles.Clear();
            for (int i = 0; i < groups.Count; i++)
            {
                CombineGroup cg = groups[i];
                AddGroup(meshData, cg, i);
            }
            JobHandle.ScheduleBatchedJobs();

            for (int i = 0; i < _combineHandles.Count; ++i)
            {
                _combineHandles[i].Complete();
            }
            _combineHandles.Clear();
        }

        /// <summary>
        /// Runs the three phases in the required order; PoolContext picks the FrameArrayPool used
        /// when UsePool is set.
        /// </summary>
        public void Combine<PoolContext>(MeshData meshData, List<CombineGroup> groups) where PoolContext : class
        {
            PreCombine<PoolContext>(meshData, groups);
            CombineGroups(meshData, groups);
            PostCombine<PoolContext>(meshData, groups);
        }

        static int AjustIndicesSize(int size)
        {
            int max = MemoryTools.NextPowerOfTwoMax(size);

            int remainder;
            Math.DivRem(max, 3, out remainder);

            if (remainder != 0)
            {
                max += 1;
                Math.DivRem(max, 3, out remainder);

                if (remainder != 0)
                {
                    max += 1;
                }
            }

            return max;
        }

        /// <summary>
        /// With UsePool, arrays of any length, zero included, come from FrameArrayPool keyed by
        /// element type and PoolContext; otherwise a new managed array is made.
        /// </summary>
        T[] NewArray<T, PoolContext>(int length) where PoolContext : class
        {
            if (UsePool)
            {
                if (length == 0)
                {
                    return FrameArrayPool<T, PoolContext>.NewFixed(0);
                }
                return FrameArrayPool<T, PoolContext>.NewFixed(length);

            }

            return new T[length];
        }

        /// <summary>
        /// Adds one group's sources to the running totals and returns the index count its submesh
        /// needs, which is the summed length of each source's chosen submesh.
        /// </summary>
        int PrepareAddGroup(CombineGroup group)
        {
            int indicesCount = 0;

            for (int j = 0; j < group.Combines.Count; ++j)
            {
                MeshCombineData combine = group.Combines[j];

                MeshData meshData = combine.data;

                // _boneCount still holds only the bones of earlier sources here, because this
                // source's count is added below. Example: earlier sources total 3 bones and this
                // source has RootBone at index 1, so _rootBoneIndex is 3 + 1 = 4, the slot Bones
                // later fills when it appends in the same order.
                if(HasBones && meshData.bones != null)
                {
                    for (int i = 0; i < meshData.bones.Length; ++i)
                    {
                        if(meshData.bones[i] == RootBone)
                        {
                            _rootBoneIndex = _boneCount + i;
                            break;
                        }
                    }
                }

                _vertexCount += meshData.vertexCount;
                _normalCount += meshData.normals.Length;
                _tangentCount += meshData.tangents.Length;
                _colorCount += meshData.colors.Length;
                _uvCount += meshData.uv.Length;
                _uv2Count += meshData.uv2.Length;
                _uv3Count += meshData.uv3.Length;
                _uv4Count += meshData.uv4.Length;
                // bindposes is read without a null check, so every source must carry a bindposes
                // array, possibly empty, while bones may be null.
                _bindposesCount += meshData.bindposes.Length;
                _boneCount += (meshData.bones != null) ? meshData.bones.Length : 0;

                // Example: two sources whose chosen submeshes have 6 and 12 indices give this
                // group 18.
                indicesCount += meshData.subMeshes[combine.subMeshIndex].Length;
            }

            return indicesCount;
        }

        /// <summary>
        /// Appends each source of one group to the target: vertex data at _vertexOffset, indices
        /// into submesh subMeshIndex at targetIndexOffset, and bones when HasBones.
        /// </summary>
        void AddGroup(MeshData targetMeshData, CombineGroup group, int subMeshIndex)
        {
            // Index positions restart at zero for each group because each group owns its submesh
            // array.
            int targetIndexOffset = 0;

            for (int j = 0; j < group.Combines.Count; ++j)
            {
                MeshCombineData combine = group.Combines[j];

                MeshData meshData = combine.data;

                Matrix4x4 transform = combine.transform;

                int meshDataVertexCount = meshData.vertexCount;

                // The launched job receives the transform, the current vertex offset, the tangent
                // settings, the lightmap tiling offset and the target position, normal, tangent
                // and uv2 arrays; its handle is kept so CombineGroups can wait for it.
                _combineHandles.Add(LaunchCombineJobsHelper.LaunchCombineMeshJob(transform, _vertexOffset, IgnoreTangents, meshData.transformTangents, combine.lightmapTilingOffset,
                                                                meshData, ref targetMeshData.vertices, ref targetMeshData.normals, ref targetMeshData.tangents, ref targetMeshData.uv2));
                // The remaining channels are copied unchanged on the calling thread into the same
                // vertex range.
                if (meshData.colors.Length > 0)
                {
                    NativeArray<Color32>.Copy(meshData.colors, 0, targetMeshData.colors, _vertexOffset, meshDataVertexCount);
                }

                if (meshData.uv.Length > 0)
                {
                    NativeArray<Vector2>.Copy(meshData.uv, 0, targetMeshData.uv, _vertexOffset, meshDataVertexCount);
                }
                if (meshData.uv3.Length > 0)
                {
                    NativeArray<Vector2>.Copy(meshData.uv3, 0, targetMeshData.uv3, _vertexOffset, meshDataVertexCount);
                }
                if (meshData.uv4.Length > 0)
                {
                    NativeArray<Vector2>.Copy(meshData.uv4, 0, targetMeshData.uv4, _vertexOffset, meshDataVertexCount);
                }

                if (HasBones)
                {
                    Bones(combine);
                }

                var combineIndices = combine.data.subMeshes[combine.subMeshIndex];

                // Indices are shifted by _vertexOffset before it advances, so they point at this
                // source's vertices in the shared array. Example: sources of 4 and 6 vertices with
                // 6 and 12 indices; the second source's indices land at positions 6 to 17, each
                // raised by 4.
                OffsetIndices(combineIndices, targetMeshData.subMeshes[subMeshIndex], targetIndexOffset, _vertexOffset);

                targetIndexOffset += combineIndices.Length;

                // The next source, even in the next group, continues from here because vertices
                // are shared across submeshes.
                _vertexOffset += meshDataVertexCount;
            }
        }

        /// <summary>
        /// Appends one source's bone weights, bones and bindposes to the combined arrays, shifting
        /// bone indices by the number of bones appended before it.
        /// </summary>
        void Bones(MeshCombineData combine)
        {
            MeshData meshData = combine.data;
            var boneWeights = meshData.boneWeights;

            if (boneWeights.Length > 0)
            {
                // Example: with 3 bones from earlier sources, a weight on bone indices 0 and 2
                // becomes 3 and 5. _boneWeightsOffset stays in step with the vertex offset only
                // while each source has one weight per vertex.
                for (int i = 0; i < boneWeights.Length; ++i)
                {
                    BoneWeight boneWeight = boneWeights[i];

                    boneWeight.boneIndex0 += _boneOffset;
                    boneWeight.boneIndex1 += _boneOffset;
                    boneWeight.boneIndex2 += _boneOffset;
                    boneWeight.boneIndex3 += _boneOffset;

                    _boneWeights[_boneWeightsOffset++] = boneWeight;
                }
            }
            else
            {
                // A source without weights gets one weight per vertex that binds it fully, with
                // weight 1, to the root bone's combined index, so the target still has a weight
                // for each vertex.
                BoneWeight fakeBoneWeight = new BoneWeight();
                fakeBoneWeight.boneIndex0 = _rootBoneIndex;
                fakeBoneWeight.boneIndex1 = 0;
                fakeBoneWeight.boneIndex2 = 0;
                fakeBoneWeight.boneIndex3 = 0;
                fakeBoneWeight.weight0 = 1;
                fakeBoneWeight.weight1 = 0;
                fakeBoneWeight.weight2 = 0;
                fakeBoneWeight.weight3 = 0;

                for (int i = 0; i < meshData.vertexCount; i++)
                {
                    _boneWeights[_boneWeightsOffset++] = fakeBoneWeight;
                }
            }

            // Bindposes are read at the same indices as bones, so a source's bindposes must be at
            // least as long as its bones; _boneOffset advances only here.
            if (meshData.bones != null)
            {
                for (int i = 0; i < meshData.bones.Length; ++i)
                {
                    _bones[_boneOffset + i] = meshData.bones[i];
                    _bindposes[_boneOffset + i] = meshData.bindposes[i];
                }
                _boneOffset += meshData.bones.Length;
            }
        }

        /// <summary>
        /// Writes source.Length indices into target from targetOffset, each raised by vertexOffset;
        /// only the start element is bounds-checked, even for an empty source, so target needs room
        /// for targetOffset + source.Length entries.
        /// </summary>
        public static unsafe void OffsetIndices(int[] source, int[] target, int targetOffset, int vertexOffset)
        {
            fixed (int* s = source, t = target)
            {
                int* pT = &t[targetOffset];
                int* ss = s;
                int* se = ss + source.Length;

                while (ss != se)
                {
                    *pT = *ss + vertexOffset;
                    ++pT;
                    ++ss;
                }
            }
        }

        /// <summary>
        /// Same result for native arrays: source [0,1,2] with targetOffset 6 and vertexOffset 4
        /// writes 4, 5 and 6 into target slots 6 to 8.
        /// </summary>
        public static void OffsetIndices(NativeArray<int> source, NativeArray<int> target, int targetOffset, int vertexOffset)
        {
            int length = source.Length;

            for(int i = 0; i < length; ++i)
            {
                target[i + targetOffset] = source[i] + vertexOffset;
            }
        }

        /// <summary>
        /// Writes the first length points of source into target from targetOffset, each passed
        /// through transform.PostMultiplyPoint; length must not exceed source's size, and target
        /// needs room past the bounds-checked start element.
        /// </summary>
        public static unsafe void MultiplyPoints(Matrix4x4 transform, Vector3[] source, Vector3[] target, int length, int targetOffset)
        {
            fixed (Vector3* s = source, t = target)
            {
                Vector3* pT = &t[targetOffset];
                Vector3* ss = s;
                Vector3* se = ss + length;

                while (ss != se)
                {
                    *pT = transform.PostMultiplyPoint(*ss);
                    ++pT;
                    ++ss;
                }
            }
        }

        /// <summary>
        /// Like MultiplyPoints but uses PostMultiplyVector and normalizes each result.
        /// </summary>
        public static unsafe void MultiplyVectors(Matrix4x4 transform, Vector3[] source, Vector3[] target, int length, int targetOffset)
        {
            fixed (Vector3* s = source, t = target)
            {
                Vector3* pT = &t[targetOffset];
                Vector3* ss = s;
                Vector3* se = ss + length;

                while (ss != se)
                {
                    *pT = transform.PostMultiplyVector(*ss).normalized;
                    ++pT;
                    ++ss;
                }
            }
        }

        public static unsafe void MultiplyVectors(Matrix4x4 transform, Vector4[] source, Vector4[] target, int length, int targetOffset)
        {
            fixed (Vector4* s = source, t = target)
            {
                Vector4* pT = &t[targetOffset];
                Vector4* ss = s;
                Vector4* se = ss + length;

                while (ss != se)
                {
                    // w is restored from the input after the direction is transformed and
                    // normalized, since it holds the tangent's handedness sign rather than a
                    // direction component.
                    Vector4 input = *ss;
                    Vector4 tangent = transform.PostMultiplyVector(input).normalized;
                    tangent.w = input.w;
                    *pT = tangent;
                    ++pT;
                    ++ss;
                }
            }
        }

        /// <summary>
        /// Scales each uv by the xy of tilingOffset and adds its zw. Example: tilingOffset (0.5,
        /// 0.5, 0.25, 0) maps uv (1, 1) to (0.75, 0.5).
        /// </summary>
        public static unsafe void TilingOffset(Vector4 tilingOffset, Vector2[] source, Vector2[] target, int length, int targetOffset)
        {
            fixed (Vector2* s = source, t = target)
            {
                Vector2 tiling = new Vector2(tilingOffset.x, tilingOffset.y);
                Vector2 offset = new Vector2(tilingOffset.z, tilingOffset.w);

                Vector2* pT = &t[targetOffset];
                Vector2* ss = s;
                Vector2* se = ss + length;

                while (ss != se)
                {
                    Vector2 uv = *ss;
                    uv.x *= tiling.x;
                    uv.y *= tiling.y;
                    *pT = offset + uv;
                    ++pT;
                    ++ss;
                }
            }
        }
    }
}
