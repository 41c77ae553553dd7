/*
 * Schedules one mesh's copy into the combined buffers as a job, passing it the mesh's vertex,
 * normal, tangent and uv2 arrays along with the shared targets. The returned handle must be
 * completed before those targets are read.
 */
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

namespace Drasario.Common
{
    internal static class LaunchCombineJobsHelper
    {
        public static JobHandle LaunchCombineMeshJob(Matrix4x4 transform, int vertexOffset, bool mustIgnoreTangents, bool mustTransformTangents, Vector4 tilingOffset, MeshData meshData, ref NativeArray<Vector3> verticesTarget, ref NativeArray<Vector3> normalTarget, ref NativeArray<Vector4> tangentsTarget, ref NativeArray<Vector2> uv2Target)
        {
            return new CombineMeshJob(transform, vertexOffset, mustIgnoreTangents, mustTransformTangents, tilingOffset, meshData.vertices, meshData.normals, meshData.tangents, meshData.uv2, verticesTarget, normalTarget, tangentsTarget, uv2Target).Schedule();
        }
    }
}
