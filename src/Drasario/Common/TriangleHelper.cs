/*
 * Snaps a point to the nearest corner or the nearest edge of a triangle given as three vertices or
 * as an array; the three-vertex overloads wrap their arguments into an array. Arrays shorter than
 * three return Vector3.zero, and entries past the third are ignored.
 */
using UnityEngine;

namespace Drasario.Common
{
    /// <summary>
    /// Class with util methods for triangle.
    /// </summary>
    public static class TriangleHelper
    {
        public static Vector3 ComputePositionOnNearestVertex(Vector3 v0, Vector3 v1, Vector3 v2, Vector3 point)
        {
            return ComputePositionOnNearestVertex(new[] { v0, v1, v2 }, point);
        }

        public static Vector3 ComputePositionOnNearestVertex(Vector3[] positions, Vector3 point)
        {
            if(positions.Length < 3)
            {
                return Vector3.zero;
            }

            int minIndex = -1;
            float minDist = float.MaxValue;

            // Squared distances rank the same as distances; on a tie the earlier vertex wins
            // through the strict <.
            for (int i = 0; i < 3; ++i)
            {
                float dist = Vector3.SqrMagnitude (point - positions[i]);

                if (dist < minDist)
                {
                    minDist = dist;
                    minIndex = i;
                }
            }

            return positions[minIndex];
        }

        public static Vector3 ComputePositionOnNearestEdge(Vector3 v0, Vector3 v1, Vector3 v2, Vector3 point)
        {
            return ComputePositionOnNearestEdge(new[] { v0, v1, v2 }, point);
        }

        public static Vector3 ComputePositionOnNearestEdge(Vector3[] positions, Vector3 point)
        {
            if(positions.Length < 3)
            {
                return Vector3.zero;
            }

            int nearestEdgeIndex = 0;
            Vector3 projection = Vector3.zero;
            float smallestDist = float.MaxValue;

            // Edge i runs from positions[i] to the next vertex, so the loop pairs each edge with
            // its own start point.
            Vector3 v1 = positions[1] - positions[0];
            Vector3 v2 = positions[2] - positions[1];
            Vector3 v3 = positions[0] - positions[2];
            Vector3[] edges = new[] { v1, v2, v3 };

            for (int i = 0; i < 3; ++i)
            {
                Vector3 v = point - positions[i];
                Vector3 edge = edges[i].normalized;

                float dot = Vector3.Dot(edge, v);
                // Clamping keeps the projection on the segment. Example: triangle (0,0,0),
                // (2,0,0), (0,2,0) and point (1,-1,0) give squared distances 1, 2 and 2, so edge 0
                // wins and the result is (1,0,0).
                dot = Mathf.Clamp(dot, 0.0f, edges[i].magnitude);
                Vector3 proj = edge * dot;

                float dist = Vector3.SqrMagnitude(proj - v);

                if (dist < smallestDist)
                {
                    smallestDist = dist;
                    nearestEdgeIndex = i;
                    projection = proj;
                }
            }

            // projection is measured from the winning edge's start vertex, so that vertex is added
            // back.
            return positions[nearestEdgeIndex] + projection;
        }
    }
}
