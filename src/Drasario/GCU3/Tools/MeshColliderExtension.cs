/*
 * Finds the point on a MeshCollider's mesh nearest a given world-space point, treating a point
 * inside the mesh as its own answer. The inside test casts a ray along world +X and counts
 * triangle hits by parity. For points outside, every triangle is projected onto and the nearest
 * result is kept. Vertices are transformed to world space one by one, so each pass is linear in
 * the triangle count. A missing collider or mesh is logged and the input point returned unchanged.
 */
using Drasario.Common;
using UnityEngine;

namespace Drasario.GCU3.Tools
{
    public static class MeshColliderExtension
    {
        #region Static fields

        /// <summary>
        /// Tolerance for the parallel test on the determinant and for requiring a hit strictly
        /// ahead of the ray origin.
        /// </summary>
        private const float EPSILON = 0.0000001f;

        #endregion


        #region Methods

        public static Vector3 FindClosestPoint(this MeshCollider meshCollider, Vector3 point)
        {
            if (meshCollider == null || meshCollider.sharedMesh == null)
            {
                IDrasarioLogger.LogError<ToolsTags>(nameof(MeshColliderExtension), "MeshCollider or sharedMesh is null.");
                return point;
            }

            Mesh mesh = meshCollider.sharedMesh;
            Vector3[] vertices = mesh.vertices;
            int[] triangles = mesh.triangles;
            Transform transform = meshCollider.transform;

            // A mesh with no triangles is never inside and skips the loop below, so the input
            // point comes back.
            if (IsPointInsideMesh(meshCollider, point))
            {
                return point;
            }

            // Keep track of the closest distance and the corresponding point
            Vector3 closestPoint = point;
            // Squared distances order the same as distances, so no square root is needed.
            float closestDistance = float.MaxValue;

            // Iterate through all the triangles in the mesh
            for (int i = 0; i < triangles.Length; i += 3)
            {
                // Get the world-space coordinates of the vertices of the current triangle
                Vector3 vertex0 = transform.TransformPoint(vertices[triangles[i]]);
                Vector3 vertex1 = transform.TransformPoint(vertices[triangles[i + 1]]);
                Vector3 vertex2 = transform.TransformPoint(vertices[triangles[i + 2]]);

                // Get the closest point on the triangle to the input point
                Vector3 closestPointOnTriangle = ClosestPointOnTriangle(point, vertex0, vertex1, vertex2);

                // Calculate the distance between the input point and the closest point on the triangle
                float distance = (point - closestPointOnTriangle).sqrMagnitude;

                // If it's smaller than the closest distance we've seen so far, update the closest distance and point
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    closestPoint = closestPointOnTriangle;
                }
            }

            return closestPoint;
        }

        private static bool IsPointInsideMesh(MeshCollider meshCollider, Vector3 point)
        {
            Mesh mesh = meshCollider.sharedMesh;

            Vector3[] vertices = mesh.vertices;
            int[] triangles = mesh.triangles;
            Transform transform = meshCollider.transform;

            // Any fixed direction works; an odd count of crossings means the start lies inside,
            // which only holds for a closed mesh.
            Vector3 rayDirection = Vector3.right;
            int intersectionCount = 0;

            for (int i = 0; i < triangles.Length; i += 3)
            {
                Vector3 v0 = transform.TransformPoint(vertices[triangles[i]]);
                Vector3 v1 = transform.TransformPoint(vertices[triangles[i + 1]]);
                Vector3 v2 = transform.TransformPoint(vertices[triangles[i + 2]]);

                if (RayIntersectsTriangle(point, rayDirection, v0, v1, v2))
                {
                    intersectionCount++;
                }
            }

            return intersectionCount % 2 == 1;
        }

        /// <summary>
        /// Möller–Trumbore test: solves orig + t·dir = v0 + u·edge1 + v·edge2 for u, v and t.
        /// Example: v0 (1,0,0), v1 (1,1,0), v2 (1,0,1), orig (0,0.25,0.25) and dir +X give a = -1,
        /// u = 0.25, v = 0.25 and t = 1, a hit one unit ahead.
        /// </summary>
        private static bool RayIntersectsTriangle(Vector3 orig, Vector3 dir, Vector3 v0, Vector3 v1, Vector3 v2)
        {
            Vector3 edge1 = v1 - v0;
            Vector3 edge2 = v2 - v0;
            Vector3 h = Vector3.Cross(dir, edge2);

            float a = Vector3.Dot(edge1, h);

            if (a > -EPSILON && a < EPSILON)
            {
                return false; // The ray is parallel to the triangle.
            }

            float f = 1.0f / a;
            Vector3 s = orig - v0;
            float u = f * Vector3.Dot(s, h);

            if (u < 0.0f || u > 1.0f)
            {
                return false;
            }

            Vector3 q = Vector3.Cross(s, edge1);
            float v = f * Vector3.Dot(dir, q);

            // v must be non-negative and u + v at most 1 for the crossing to lie inside the
            // triangle.
            if (v < 0.0f || u + v > 1.0f)
            {
                return false;
            }

            float t = f * Vector3.Dot(edge2, q);

            // Only hits strictly ahead of the origin count, so triangles behind the point or
            // touching it are ignored.
            return t > EPSILON;
        }



        #endregion

        #region Routines

        /// <summary>
        /// Sorts p into the triangle's regions (three vertices, three edges, interior) with dot
        /// products and returns the matching nearest point. Example with a (0,0,0), b (1,0,0), c
        /// (0,1,0): p (-1,-1,0) gives d1 = d2 = -1 and returns a.
        /// </summary>
        private static Vector3 ClosestPointOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a;
            Vector3 ac = c - a;
            Vector3 ap = p - a;

            float d1 = Vector3.Dot(ab, ap);
            float d2 = Vector3.Dot(ac, ap);

            if (d1 <= 0.0f && d2 <= 0.0f)
            {
                return a;
            }

            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp);
            float d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0.0f && d4 <= d3)
            {
                return b;
            }

            float vc = d1 * d4 - d3 * d2;

            // Edge ab region: p (0.5,-1,0) gives d1 0.5, d3 -0.5 and vc -1, so v = 0.5 and the
            // result is (0.5,0,0).
            if (vc <= 0.0f && d1 >= 0.0f && d3 <= 0.0f)
            {
                float v = d1 / (d1 - d3);
                return a + v * ab;
            }

            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp);
            float d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0.0f && d5 <= d6)
            {
                return c;
            }

            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0.0f && d2 >= 0.0f && d6 <= 0.0f)
            {
                float w = d2 / (d2 - d6);
                return a + w * ac;
            }

            float va = d3 * d6 - d5 * d4;
            // Edge bc region, measured from b toward c.
            if (va <= 0.0f && (d4 - d3) >= 0.0f && (d5 - d6) >= 0.0f)
            {
                float w = (d4 - d3) / ((d4 - d3) + (d5 - d6));
                return b + w * (c - b);
            }

            // Interior: va, vb and vc are proportional to barycentric weights; p (0.25,0.25,1)
            // gives va 0.5, vb 0.25 and vc 0.25, returning (0.25,0.25,0).
            float denom = 1.0f / (va + vb + vc);
            float v_ = vb * denom;
            float w_ = vc * denom;

            return a + ab * v_ + ac * w_;
        }

        #endregion
    }
}
