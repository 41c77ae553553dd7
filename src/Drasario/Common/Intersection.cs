/*
 * Static ray, line and polygon intersection tests built on Unity vector math. EqualWithEpsilon is
 * the tolerance check the plane tests use to demand a unit-length direction and normal.
 * IntersectRayConvexPolygon builds a unit normal from the polygon's first three vertices, finds
 * the plane hit through IntersectRayPlane, then checks that hit against each edge. A miss returns
 * false with hitPosition set to Vector3.zero.
 */
using UnityEngine;

namespace Drasario.Common
{
    public class Intersection
    {
        /// <summary>
        /// Returns boolean = is equal.
        /// </summary>
        public static bool EqualWithEpsilon(float v1, float v2, float epsilon = 0.0001f)
        {
            // A negative epsilon makes every comparison false. Example: 1.00005 and 1.0 differ by
            // 0.00005, within the default 0.0001, so they count as equal.
            return epsilon >= 0.0f && Mathf.Abs(v1 - v2) <= epsilon;
        }

        /// <summary>
        /// Returns boolean = is equal.
        /// </summary>
        public static bool EqualWithEpsilon(Vector3 v1, Vector3 v2, float epsilon = 0.0001f)
        {
            return EqualWithEpsilon(v1.x, v2.x, epsilon) && EqualWithEpsilon(v1.y, v2.y, epsilon) && EqualWithEpsilon(v1.z, v2.z, epsilon);
        }

        public static bool IntersectRayPlane(Vector3 rayStart, Vector3 rayDirection, Vector3 planePoint, Vector3 planeNormal, out Vector3 hitPosition)
        {
            // Both vectors must be unit length, with squared magnitude within 0.0001 of 1; an
            // unnormalized direction or normal is reported as a miss rather than rescaled.
            if(!EqualWithEpsilon(rayDirection.sqrMagnitude, 1.0f) || !EqualWithEpsilon(planeNormal.sqrMagnitude, 1.0f))
            {
                hitPosition = Vector3.zero;
                return false;
            }

            float denominator = Vector3.Dot(planeNormal, rayDirection);

            // A dot product near zero means the ray runs parallel to the plane.
            if(Mathf.Abs(denominator) > 0.0001f)
            {
                Vector3 v = planePoint - rayStart;
                // t is the distance along the unit direction to the plane. Example: start (0,5,0),
                // direction (0,-1,0) and a plane through the origin with normal up give
                // denominator -1, Dot -5, t 5 and hit (0,0,0).
                float t = Vector3.Dot(planeNormal, v) / denominator;

                // Negative t means the plane lies behind the ray start.
                if(t >= 0.0f)
                {
                    hitPosition = rayStart + rayDirection * t;
                    return true;
                }
            }

            hitPosition = Vector3.zero;
            return false;
        }

        public static bool IntersectRayTriangle(Vector3 rayStart, Vector3 rayDirection, Vector3[] triangle, out Vector3 hitPosition)
        {
            hitPosition = Vector3.zero;

            Vector3 e1 = triangle[1] - triangle[0];
            Vector3 e2 = triangle[2] - triangle[0];

            Vector3 pvec = Vector3.Cross(rayDirection, e2);
            // Möller–Trumbore test: det near zero means the ray is parallel to the triangle's
            // plane, and u and v are the barycentric weights of the second and third vertices,
            // which must stay within the triangle.
            float det = Vector3.Dot(e1, pvec);

            if (det > -Mathf.Epsilon && det < Mathf.Epsilon)
                return false;

            float detInv = 1.0f / det;

            Vector3 tvec = rayStart - triangle[0];

            float u = Vector3.Dot(tvec, pvec) * detInv;

            if (u < 0.0f || u > 1.0f)
                return false;

            Vector3 qvec = Vector3.Cross(tvec, e1);

            float v = Vector3.Dot(rayDirection, qvec) * detInv;

            if (v < 0.0f || u + v > 1.0f)
                return false;

            float t = Vector3.Dot(e2, qvec) * detInv;

            // t scales rayDirection as given, so the hit point does not require a unit direction
            // here.
            hitPosition = rayStart + rayDirection * t;

            return true;
        }

        public static bool IntersectRayConvexPolygon(Vector3 rayStart, Vector3 rayDirection, Vector3[] polygon, out Vector3 hitPosition)
        {
            if(polygon.Length < 3)
            {
                hitPosition = Vector3.zero;
                return false;
            }

            // The normal comes from the first three vertices; if they are collinear it is zero,
            // and IntersectRayPlane then rejects it as not unit length.
            Vector3 planeNormal = Vector3.Cross(polygon[1] - polygon[0], polygon[2] - polygon[0]).normalized;

            if(!IntersectRayPlane(rayStart, rayDirection, polygon[0], planeNormal, out hitPosition))
            {
                return false;
            }

            for(int i = 0, count = polygon.Length; i < count; ++i)
            {
                // Each pass takes vertex i, its next neighbour and the one after, wrapping with
                // modulo, so each edge from i to i+1 is tested once against a third vertex.
                var triangle = new Vector3[] { polygon[i], polygon[(i + 1) % count], polygon[(i + 2) % count] };

                Vector3 orig =  triangle[0];

                Vector3 e1 = triangle[1] - triangle[0];
                Vector3 e2 = triangle[2] - triangle[0];

                // orth is the foot of the perpendicular from the third vertex onto the edge's
                // line, so orthN is the in-plane direction across the edge toward the third
                // vertex.
                Vector3 orth = orig + e1.normalized * Vector3.Dot(e1.normalized, e2);
                Vector3 orthN = (triangle[2] - orth).normalized;

                Vector3 localHit = hitPosition - orig;
                float dot = Vector3.Dot(orthN, localHit);

                // A negative component puts the hit on the far side of this edge; hits exactly on
                // an edge pass.
                if(dot < 0.0f)
                {
                    hitPosition = Vector3.zero;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Same computation as IntersectRayPlane but without the t &gt;= 0 test, so a plane behind
        /// lineStart is still hit.
        /// </summary>
        public static bool TryIntersectLinePlane(Vector3 lineStart, Vector3 lineDirection, Vector3 planePoint, Vector3 planeNormal, out Vector3 hitPosition)
        {
            if(!EqualWithEpsilon(lineDirection.sqrMagnitude, 1.0f) || !EqualWithEpsilon(planeNormal.sqrMagnitude, 1.0f))
            {
                hitPosition = Vector3.zero;
                return false;
            }

            float denominator = Vector3.Dot(planeNormal, lineDirection);

            if (Mathf.Abs(denominator) > 0.0001f)
            {
                Vector3 v = planePoint - lineStart;
                float t = Vector3.Dot(planeNormal, v) / denominator;

                hitPosition = lineStart + lineDirection * t;
                return true;
            }

            hitPosition = Vector3.zero;
            return false;
        }
    }
}
