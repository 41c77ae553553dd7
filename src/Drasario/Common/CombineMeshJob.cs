/*
 * Burst-compiled job that copies one source mesh's positions, normals, tangents and second UV set
 * into shared target arrays starting at VertexOffset, converting them into the combined mesh's
 * space. The constructor precomputes the inverse-transpose matrix for normals once, so Execute
 * only has to dispatch each attribute to a CombineMeshJobsHelper routine. Target arrays have the
 * container safety check disabled so several jobs can write into the same arrays at once; each
 * job's range, from VertexOffset over its source length, must not overlap another's. Optional
 * attributes are skipped when their source is empty, leaving that part of the target untouched.
 */
using UnityEngine;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;

namespace Drasario.Common
{
    [BurstCompile]
    unsafe struct CombineMeshJob : IJob
    {
        public CombineMeshJobsParams CombineMeshJobsParams;

        /// <summary>
        /// Source arrays are only read, which lets several jobs share the same input buffers.
        /// </summary>
        [ReadOnly]
        public NativeArray<Vector3> VerticesSourceArray;
        [ReadOnly]
        public NativeArray<Vector3> NormalsSourceArray;
        [ReadOnly]
        public NativeArray<Vector4> TangentsSourceArray;
        [ReadOnly]
        public NativeArray<Vector2> UV2SourceArray;

        /// <summary>
        /// Without this attribute the job system would refuse to schedule several jobs that write
        /// the same target array concurrently.
        /// </summary>
        [NativeDisableContainerSafetyRestriction]
        public NativeArray<Vector3> VerticesTargetArray;
        [NativeDisableContainerSafetyRestriction]
        public NativeArray<Vector3> NormalsTargetArray;
        [NativeDisableContainerSafetyRestriction]
        public NativeArray<Vector4> TangentsTargetArray;
        [NativeDisableContainerSafetyRestriction]
        public NativeArray<Vector2> UV2TargetArray;

        public Matrix4x4 Transform;
        public Matrix4x4 InverseTransform;
        public int VertexOffset;
        /// <summary>
        /// When set, tangents are not written at all, whatever MustTransformTangents holds.
        /// </summary>
        public bool MustIgnoreTangents;
        public bool MustTransformTangents;
        /// <summary>
        /// Packed tiling and offset values handed to CombineMeshJobsHelper.TilingOffset for the
        /// second UV set.
        /// </summary>
        public Vector4 TilingOffset;

        public CombineMeshJob(Matrix4x4 transform, int vertexOffset, bool mustIgnoreTangents, bool mustTransformTangents, Vector4 tilingOffset, NativeArray<Vector3> verticesSourceArray, NativeArray<Vector3> normalsSourceArray,
            NativeArray<Vector4> tangentsSourceArray, NativeArray<Vector2> uv2SourceArray, NativeArray<Vector3> verticesTargetArray,
            NativeArray<Vector3> normalsTargetArray,
            NativeArray<Vector4> tangentsTargetArray,
            NativeArray<Vector2> uv2TargetArray)
        {
            Transform = transform;
            // Normals need the inverse-transpose to stay perpendicular under non-uniform scale:
            // with x scaled by 2, a surface direction (1,-1,0) becomes (2,-1,0); the normal
            // (1,1,0) through the plain matrix gives (2,1,0), dot product 3, while the
            // inverse-transpose gives (0.5,1,0), dot product 0.
            InverseTransform = transform.inverse.transpose;
            VertexOffset = vertexOffset;
            MustIgnoreTangents = mustIgnoreTangents;
            MustTransformTangents = mustTransformTangents;
            TilingOffset = tilingOffset;
            VerticesSourceArray = verticesSourceArray;
            NormalsSourceArray = normalsSourceArray;
            TangentsSourceArray = tangentsSourceArray;
            UV2SourceArray = uv2SourceArray;
            VerticesTargetArray = verticesTargetArray;
            NormalsTargetArray = normalsTargetArray;
            TangentsTargetArray = tangentsTargetArray;
            UV2TargetArray = uv2TargetArray;
        }

        [BurstCompile]
        public void Execute()
        {
            // Positions are written unconditionally, so every job must have a non-empty vertex
            // source and a target large enough for VertexOffset plus its length.
            CombineMeshJobsHelper.MultiplyPoints(Transform, VerticesSourceArray, ref VerticesTargetArray, VertexOffset);

            // A mesh without normals leaves its slice of the normals target as it was.
            if (NormalsSourceArray.Length > 0)
                CombineMeshJobsHelper.MultiplyVectors(InverseTransform, NormalsSourceArray, ref NormalsTargetArray, VertexOffset);

            if (!MustIgnoreTangents && TangentsSourceArray.Length > 0)
            {
                // Tangents lie along the surface, so they go through the object matrix like positions.
                if (MustTransformTangents)
                    CombineMeshJobsHelper.MultiplyVectors(Transform, TangentsSourceArray, ref TangentsTargetArray, VertexOffset);
                else
                {
                    // Tangents that should not be transformed still pass through the helper with
                    // the identity matrix, so they are copied unchanged to the right offset.
                    Matrix4x4 identity = Matrix4x4.identity;
                    CombineMeshJobsHelper.MultiplyVectors(identity, TangentsSourceArray, ref TangentsTargetArray, VertexOffset);
                }
            }

            // Only the UV2 source is also checked with IsCreated, so a default, never-allocated
            // array is accepted here.
            if (UV2SourceArray.IsCreated && UV2SourceArray.Length > 0)
                CombineMeshJobsHelper.TilingOffset(TilingOffset, UV2SourceArray, UV2TargetArray, VertexOffset);
        }
    }
}
