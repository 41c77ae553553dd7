/*
 * Mesh queries that take a world position, convert it into relativeTransform's local space where
 * the mesh vertices are given, and search vertices or triangles there. The closest-vertex and
 * closest-normal searches are linear scans whose results are transformed back to world space. The
 * inside test checks the point against each triangle with a barycentric test and stops at the
 * first match.
 */
using UnityEngine;

namespace Drasario.Common
{
    public static class MeshExtensions
    {
        public static Vector3 FindClosestVertice(this Mesh mesh, Transform relativeTransform, Vector3 position)
        {
            var position_relative = relativeTransform.InverseTransformPoint(position);

            float smallestDist = float.PositiveInfinity;
            // With no vertices the loop never runs, and the input position comes back after a
            // round trip through the transform.
            Vector3 closestVertex = position_relative;

            foreach (var vertex in mesh.vertices)
            {
                var dist = position_relative.SqrDistance(vertex);
                if (dist < smallestDist)
                {
                    smallestDist = dist;
                    closestVertex = vertex;
                }
            }

            return relativeTransform.TransformPoint(closestVertex);
        }

        public static Vector3 FindClosestVerticeNormal(this Mesh mesh, Transform relativeTransform, Vector3 position)
        {
            var position_relative = relativeTransform.InverseTransformPoint(position);

            float smallestDist = float.PositiveInfinity;
            int closestVertexIndex = -1;

            var vertives = mesh.vertices;
            for (var i = 0; i < vertives.Length; ++i)
            {
                var vertex = vertives[i];
                var dist = position_relative.SqrDistance(vertex);
                if (dist < smallestDist)
                {
                    smallestDist = dist;
                    closestVertexIndex = i;
                }
            }

            if (closestVertexIndex != -1)
                return relativeTransform.TransformVector(mesh.normals[closestVertexIndex]);

            // Reached only when the mesh has no vertices.
            return Vector3.up;
        }

        public static bool IsPositionInsideMesh(this Mesh mesh, Transform relativeTransform, Vector3 position)
        {
            var position_relative = relativeTransform.InverseTransformPoint(position);

            Vector3[] vertices = mesh.vertices;
            int[] triangles = mesh.triangles;

            int trisCount = triangles.Length / 3;

            for (int i = 0; i < trisCount; i++)
            {
                Vector3 a = vertices[triangles[i * 3]];
                Vector3 b = vertices[triangles[i * 3 + 1]];
                Vector3 c = vertices[triangles[i * 3 + 2]];

                // IsPointInsideTriangle ignores distance from the triangle's plane, so this really
                // checks whether the point's projection onto some triangle's plane falls inside
                // that triangle.
                if (IsPointInsideTriangle(a, b, c, position_relative))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsPointInsideTriangle(Vector3 a, Vector3 b, Vector3 c, Vector3 point)
        {
            var ac = c - a;
            var ab = b - a;
            var ap = point - a;

            float dot00 = Vector3.Dot(ac, ac);
            float dot01 = Vector3.Dot(ac, ab);
            float dot02 = Vector3.Dot(ac, ap);
            float dot11 = Vector3.Dot(ab, ab);
            float dot12 = Vector3.Dot(ab, ap);

            float denom = 1.0f / (dot00 * dot11 - dot01 * dot01);

            float u = (dot11 * dot02 - dot01 * dot12) * denom;
            float v = (dot00 * dot12 - dot01 * dot02) * denom;

            // u weights ac and v weights ab. Example: a at the origin, b (1,0,0), c (0,1,0) and
            // point (0.25,0.25,0) give dot00 1, dot11 1, dot01 0, dot02 and dot12 0.25, so u = v =
            // 0.25 and the point is inside. The strict u + v < 1 excludes points on edge bc, while
            // points on edges ab and ac count.
            return (u >= 0) && (v >= 0) && ((u + v) < 1);
        }
    }
}
