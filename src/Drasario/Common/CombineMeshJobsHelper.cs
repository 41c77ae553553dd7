/*
 * Copies one mesh's vertex streams into larger shared arrays at an offset, transforming each
 * element on the way: positions by a matrix, normals and tangents by a matrix and then normalized,
 * and UVs by a scale and shift. Writing from targetOffset lets several meshes be packed back to
 * back.
 */
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Common
{
    internal static class CombineMeshJobsHelper
    {
        /// <summary>
        /// The target must hold at least targetOffset plus the source length elements.
        /// MultiplyPoint3x4 treats the matrix as affine and skips the projective divide.
        /// </summary>
        public static void MultiplyPoints(in Matrix4x4 transform, in NativeArray<Vector3> source, ref NativeArray<Vector3> target, int targetOffset)
        {
            int size = source.Length;
            for (var index = 0; index < size; index++)
            {
                var point = source[index];
                target[targetOffset + index] = transform.MultiplyPoint3x4(point);
            }
        }

        public static void MultiplyVectors(in Matrix4x4 transform, in NativeArray<Vector3> source, ref NativeArray<Vector3> target, int targetOffset)
        {
            int size = source.Length;
            for (var index = 0; index < size; index++)
            {
                var vector = source[index];
                target[targetOffset + index] = transform.PostMultiplyVector(vector).normalized;
            }
        }
        
        public static void MultiplyVectors(in Matrix4x4 transform, in NativeArray<Vector4> source, ref NativeArray<Vector4> target, int targetOffset)
        {
            int size = source.Length;
            for (var index = 0; index < size; index++)
            {
                var vector = source[index];
                // Only xyz is transformed and normalized. W is kept as is, since it holds the
                // tangent's handedness sign.
                Vector3 tformVector = transform.PostMultiplyVector(new Vector3(vector.x,vector.y,vector.z)).normalized;
                target[targetOffset + index] = new Vector4(tformVector.x, tformVector.y, tformVector.z, vector.w);
            }
        }

        /// <summary>
        /// Tiling scales before the offset is added: with tilingOffset (2, 3, 0.5, 0), a UV of
        /// (0.25, 0.1) becomes (1.0, 0.3).
        /// </summary>
        public static void TilingOffset(Vector4 tilingOffset, NativeArray<Vector2> sourceArray, NativeArray<Vector2> targetArray, int targetOffset)
        {
            var tiling = new Vector2(tilingOffset.x, tilingOffset.y);
            var offset = new Vector2(tilingOffset.z, tilingOffset.w);
            int size = sourceArray.Length;
            for (var index = 0; index < size; index++)
            {
                var temp = sourceArray[index];
                temp.x *= tiling.x;
                temp.y *= tiling.y;
                targetArray[targetOffset + index] = offset + temp;
            }
        }
    }
}
