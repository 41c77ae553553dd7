/*
 * Builds an oriented bounding box whose only rotation is about world Y. Input points, for example
 * the world AABB corners of a root's direct child renderers from GatherRenderers and
 * GatherAABBPoints, are projected onto the XZ plane and deduplicated. They are wrapped into a
 * convex hull by gift wrapping, and each hull edge is tried as one side of a rectangle, keeping
 * the smallest area. ComputeOBB then adds the vertical span from the raw points' Y range and maps
 * the rectangle's 2D axes to world X and Z.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Common
{
    /// <summary>
    /// Indices into ConvexShape.vertices, not positions.
    /// </summary>
    public struct Edge
    {
        public int vertexIndexFrom;
        public int vertexIndexTo;

        public Edge(int from, int to)
        {
            vertexIndexFrom = from;
            vertexIndexTo = to;
        }
    }

    public struct ConvexShape
    {
        public Vector2[] vertices;
        public Edge[] edges;

        /// <summary>
        /// Each vertex is linked to the next, and the last back to the first. Example: three points
        /// give edges (0,1), (1,2), (2,0); a single point gives the one edge (0,0).
        /// </summary>
        public ConvexShape(List<Vector2> convexShapePoints)
        {
            vertices = convexShapePoints.ToArray();
            int length = convexShapePoints.Count;
            edges = new Edge[length];

            for (int i = 0; i < length; i++)
            {
                if (i + 1 == length)
                    edges[i] = new Edge(i, 0);
                else
                    edges[i] = new Edge(i, i + 1);
            }
        }
    }

    public struct BoundingRect
    {
        /// <summary>
        /// In ComputeBoundingRect, xAxis is the direction perpendicular to the hull edge and yAxis
        /// is the edge direction, so extents.x runs across the edge and extents.y along it.
        /// </summary>
        public Vector2 center;
        public Vector2 xAxis;
        public Vector2 yAxis;
        public Vector2 extents;

        public BoundingRect(Vector2 xAxis, Vector2 yAxis, float furthestPointDot, float highestPointDot, float lowestPointDot, Vector2 bottomLeftCorner)
        {
            this.xAxis = xAxis;
            this.yAxis = yAxis;

            // The y extent is half the span between the highest and lowest projections. For
            // highest 3 and lowest -1 this gives (3+1)/2 = 2.
            extents = new Vector2(furthestPointDot / 2.0f, (highestPointDot - lowestPointDot) / 2.0f);

            // furthestPointDot is the full width measured from the edge's line, and
            // bottomLeftCorner lies on that line, so the center is half the width across and half
            // the height along from the corner.
            center = bottomLeftCorner + xAxis * extents.x + yAxis * extents.y;
        }
    }

    public static class ObbComputeHelper
    {
        /// <summary>
        /// Corners of one axis-aligned box.
        /// </summary>
        private const int CORNER_POINT_COUNT = 8;


        /// <summary>
        /// Find all direct renderer childs in assigned transform.
        /// </summary>
        public static Renderer[] GatherRenderers(Transform root)
        {
            List<Renderer> renderers = new List<Renderer>();

            int childCount = root.childCount;

            for (int i = 0; i < childCount; ++i)
            {
                // Only direct children are checked, and root itself is skipped; the result is an
                // empty array when no child has a Renderer.
                Renderer renderer = root.GetChild(i).GetComponent<Renderer>();

                if (renderer != null)
                {
                    renderers.Add(renderer);
                }
            }

            return renderers.ToArray();
        }

        /// <summary>
        /// Gathers points from the AABBs of the renderers.
        /// </summary>
        public static Vector3[] GatherAABBPoints(Renderer[] renderers)
        {
            int rendererCount = renderers.Length;

            // Renderer.bounds is a world-space AABB, so each renderer contributes its eight world
            // corners, in GetCornersPoints order, as a consecutive block.
            Vector3[] points = new Vector3[CORNER_POINT_COUNT * rendererCount];

            int bufferIndex = 0;

            for (int rendererIndex = 0; rendererIndex < rendererCount; ++rendererIndex)
            {
                if (renderers[rendererIndex] == null)
                    continue;

                Vector3[] rendererPoints = GetCornersPoints(renderers[rendererIndex].bounds);

                for (int rPointIndex = 0; rPointIndex < CORNER_POINT_COUNT; ++rPointIndex)
                {
                    points[bufferIndex] = rendererPoints[rPointIndex];
                    ++bufferIndex;
                }
            }

            return points;
        }

        /// <summary>
        /// Returns corners of Axis Aligned Bounding Box in 3D space.
        /// </summary>
        private static Vector3[] GetCornersPoints(Bounds bounds)
        {
            Vector3[] points = new Vector3[CORNER_POINT_COUNT];

            Vector3 extents = bounds.extents;

            // Corners 0–3 are on the top (+Y) face and 4–7 on the bottom; within each group the
            // order is (-Z,-X), (-Z,+X), (+Z,-X), (+Z,+X).
            points[0] = bounds.center + Vector3.up * extents.y - Vector3.forward * extents.z - Vector3.right * extents.x;
            points[1] = bounds.center + Vector3.up * extents.y - Vector3.forward * extents.z + Vector3.right * extents.x;
            points[2] = bounds.center + Vector3.up * extents.y + Vector3.forward * extents.z - Vector3.right * extents.x;
            points[3] = bounds.center + Vector3.up * extents.y + Vector3.forward * extents.z + Vector3.right * extents.x;

            points[4] = bounds.center - Vector3.up * extents.y - Vector3.forward * extents.z - Vector3.right * extents.x;
            points[5] = bounds.center - Vector3.up * extents.y - Vector3.forward * extents.z + Vector3.right * extents.x;
            points[6] = bounds.center - Vector3.up * extents.y + Vector3.forward * extents.z - Vector3.right * extents.x;
            points[7] = bounds.center - Vector3.up * extents.y + Vector3.forward * extents.z + Vector3.right * extents.x;

            return points;
        }

        /// <summary>
        /// Generates oriented bounding box for the given point cloud.
        /// Parts of this code are based on the algorithm described at http://www.geometrictools.com/Documentation/MinimumAreaRectangle.pdf.
        /// </summary>
        public static Obb ComputeOBB(Vector3[] pointCloud)
        {
            // Only X and Z feed the 2D hull; Y is handled separately below.
            Vector2[] projectedPoints = ProjectPoints(pointCloud);

            ConvexShape convexShape = ComputeConvexshape(projectedPoints);

            int edgeCount = convexShape.edges.Length;

            BoundingRect bestBoundingRect = new BoundingRect();
            // Infinity lets the first edge's rectangle win; on ties the strict < keeps the earlier
            // edge.
            float smallestArea = float.PositiveInfinity;

            // go over all edges and find the smallest oriented rectangle
            for (int edge = 0; edge < edgeCount; ++edge)
            {
                BoundingRect boundingRect = ComputeBoundingRect(edge, convexShape);

                float area = ComputeArea(boundingRect);

                if (area < smallestArea)
                {
                    smallestArea = area;

                    bestBoundingRect = boundingRect;
                }
            }

            float maxY = float.MinValue;
            float minY = float.MaxValue;

            // An empty cloud never gets here, because ComputeConvexshape fails on pointList[0]
            // first.
            int pointCount = pointCloud.Length;

            for (int pointIndex = 0; pointIndex < pointCount; ++pointIndex)
            {
                Vector3 point = pointCloud[pointIndex];

                if (point.y > maxY)
                {
                    maxY = point.y;
                }

                if (point.y < minY)
                {
                    minY = point.y;
                }
            }

            // add y axis
            float yExtents = (maxY - minY) / 2.0f;
            // Example: minY -1 and maxY 3 give yExtents 2 and a center height of 1.
            Vector3 center = new Vector3(bestBoundingRect.center.x, minY + yExtents, bestBoundingRect.center.y);

            // build 3D object-oriented bounding box
            Vector3 extents = new Vector3(bestBoundingRect.extents.x, yExtents, bestBoundingRect.extents.y);

            // 2D x maps to world X and 2D y to world Z; the rectangle's perpendicular axis becomes
            // XAxis and its edge direction becomes ZAxis, each with zero Y.
            Vector3 xAxis = new Vector3(bestBoundingRect.xAxis.x, 0.0f, bestBoundingRect.xAxis.y);

            Vector3 yAxis = Vector3.up;

            Vector3 zAxis = new Vector3(bestBoundingRect.yAxis.x, 0.0f, bestBoundingRect.yAxis.y);

            return new Obb(center, extents, xAxis, yAxis, zAxis);
        }

        // project 3d points into XZ plane
        private static Vector2[] ProjectPoints(Vector3[] pointCloud)
        {
            int pointCount = pointCloud.Length;

            // The set drops XZ pairs that compare equal, so the eight AABB corners of one box
            // collapse to four.
            HashSet<Vector2> pointHeap = new HashSet<Vector2> ();

            for (int pointIndex = 0; pointIndex < pointCount; ++pointIndex)
            {
                Vector3 cloudPoint = pointCloud[pointIndex];

                pointHeap.Add (new Vector2 (cloudPoint.x, cloudPoint.z));
            }

            Vector2[] projectedPoints = new Vector2[pointHeap.Count];

            pointHeap.CopyTo (projectedPoints);

            return projectedPoints;
        }

        /// <summary>
        /// Generates convex shape edges and vertices.
        /// </summary>
        private static ConvexShape ComputeConvexshape(Vector2[] projectedPoints)
        {
            List<Vector2> pointList = new List<Vector2>(projectedPoints);
            List<Vector2> convexShapePoints = new List<Vector2>();

            // Sorting by x puts a smallest-x point first, and that point lies on the hull, so
            // wrapping can start there; List.Sort is unstable, so ties in x come in no fixed
            // order.
            pointList.Sort((Vector2 p1, Vector2 p2) => p1.x.CompareTo(p2.x));

            // The 2D points pass through Vector3 locals with z = 0 and convert back to Vector2
            // where they are needed, which leaves x and y unchanged.
            Vector3 firstConvexShapePoint = pointList[0];
            convexShapePoints.Add(firstConvexShapePoint);
            pointList.RemoveAt(0);

            Vector3 sourcePoint = firstConvexShapePoint;
            Vector3 foundConvexShapePoint = Vector3.zero;

            // Each step picks a remaining point with no other remaining point to the right of the
            // source-to-candidate line, so the hull is walked with the cloud on its left. Chosen
            // points leave pointList, while interior points stay in it.
            while (pointList.Count > 0)
            {
                int foundIndex = FindPointMostToRight(sourcePoint, pointList);

                foundConvexShapePoint = pointList[foundIndex];

                // Once three hull points exist, the start point lying to the right of the
                // source-to-candidate line means the next hull point is the start itself, so the
                // loop stops without adding the candidate. The loop also stops when pointList
                // empties.
                if (convexShapePoints.Count > 2 && IsMoreOnRight(sourcePoint, foundConvexShapePoint, firstConvexShapePoint))
                {
                    break;
                }

                sourcePoint = foundConvexShapePoint;

                convexShapePoints.Add(foundConvexShapePoint);

                pointList.RemoveAt(foundIndex);
            }

            ConvexShape convexShape = new ConvexShape(convexShapePoints);

            return convexShape;
        }

        private static int FindPointMostToRight(Vector2 sourcePoint, List<Vector2> points)
        {
            // points must be non-empty, which the caller's loop condition guarantees.
            Vector2 mostRightPoint = points[0];
            int foundIndex = 0;
            int count = points.Count;

            for (int pointIndex = 1; pointIndex < count; ++pointIndex)
            {
                Vector2 point = points[pointIndex];

                // The best point changes only when a point lies strictly to the right of the
                // current source-to-best line, so a collinear point never replaces it.
                if (IsMoreOnRight(sourcePoint, mostRightPoint, point))
                {
                    mostRightPoint = point;
                    foundIndex = pointIndex;
                }
            }

            return foundIndex;
        }

        /// <summary>
        /// Returns true if testedPoint is "more on right" than foundPoint.
        /// </summary>
        private static bool IsMoreOnRight(Vector2 sourcePoint, Vector2 foundPoint, Vector2 testedPoint)
        {
            // Example: source (0,0) and found (1,0) give perpendicular (0,-1); tested (1,-1) gives
            // dot 1 and returns true, while (1,1) gives -1 and returns false.
            Vector2 pointsVector = foundPoint - sourcePoint;
            Vector2 current90DegreeVector = new Vector2(pointsVector.y, -pointsVector.x);
            Vector2 sourceTestVector = testedPoint - sourcePoint;

            return Vector2.Dot(current90DegreeVector, sourceTestVector) > 0.0f;
        }

        /// <summary>
        /// Builds boundingRect based on the current convex shape edge.
        /// </summary>
        private static BoundingRect ComputeBoundingRect(int edgeIndex, ConvexShape convexShape)
        {
            Edge edge = convexShape.edges[edgeIndex];

            // Select vertex A of the current edge.
            Vector2 vertexA = convexShape.vertices[edge.vertexIndexFrom];
            // calculate vector P from the current edge
            Vector2 edgeDirection = convexShape.vertices[edge.vertexIndexTo] - vertexA;
            // The length is taken before normalizing because both edge endpoints are left out of
            // vertices below. Vertex A projects to 0 and the other end to edgeLength, and the Max
            // and Min after the projections bring them back in.
            float edgeLength = edgeDirection.magnitude;

            edgeDirection.Normalize();

            // Find a vector Q perpendicular to vector P.
            Vector2 perpendicularDirection = new Vector2(-edgeDirection.y, edgeDirection.x);

            // (-y, x) turns the edge direction to the left, the side where the wrap leaves the
            // other hull points, so their projections onto it give non-negative widths.
            int verticeCount = convexShape.vertices.Length;
            // Two slots are removed for the current edge's own endpoints; when no other vertex
            // remains, vertex A alone is kept.
            Vector2[] vertices = new Vector2[Math.Max(verticeCount - 2, 1)];
            // This seed survives only when no other vertex exists, as in a two-point hull;
            // otherwise the loop overwrites it.
            vertices[0] = vertexA;

            int verticesIndex = 0;

            // Copies each hull vertex except the edge's two endpoints, which fills the array
            // exactly when the endpoints differ.
            for (int vertex = 0; vertex < verticeCount; ++vertex)
            {
                if (vertex == edge.vertexIndexFrom || vertex == edge.vertexIndexTo)
                {
                    continue;
                }

                vertices[verticesIndex] = convexShape.vertices[vertex];
                ++verticesIndex;
            }

            // Find the most extreme scalar projections of the remaining points
            // perpendicular (to get the width) and parallel (to get the height) to this edge.
            // width is the largest absolute projection onto the direction perpendicular to the edge
            float furthestPointDot = FindHighestDot(vertexA, perpendicularDirection, vertices, true);

            // height is spanned by the highest and lowest projections onto the direction of the edge
            float highestPointDot = FindHighestDot(vertexA, edgeDirection, vertices);
            float lowestPointDot = FindLowestDot(vertexA, edgeDirection, vertices);
            // Example: an edge of length 4 with the other vertices projecting between 1 and 3
            // along it gives highest 4 and lowest 0, so extents.y is 2; a vertex at -1 would make
            // lowest -1 and extents.y 2.5.
            highestPointDot = Mathf.Max(highestPointDot, edgeLength);
            lowestPointDot = Mathf.Min(lowestPointDot, 0.0f);

            // calculate the corner of the rectangle
            Vector2 bottomLeftCorner = vertexA + edgeDirection * lowestPointDot;

            // bottomLeftCorner is vertex A moved back along the edge by any negative lowest
            // projection, for example one unit for lowest -1, so the rectangle starts on the
            // edge's line.
            return new BoundingRect(perpendicularDirection, edgeDirection, furthestPointDot, highestPointDot, lowestPointDot, bottomLeftCorner);
        }

        /// <summary>
        /// Returns lowest found dot product along projection vector starting from pointA.
        /// </summary>
        private static float FindLowestDot(Vector2 pointA, Vector2 projectionVector, Vector2[] points)
        {
            // points must hold at least one entry, because the first point seeds the minimum.
            int pointCount = points.Length;

            Vector2 currentPoint = points[0] - pointA;
            float lowestPointDot = Vector2.Dot(projectionVector, currentPoint);


            for (int pointIndex = 1; pointIndex < pointCount; ++pointIndex)
            {
                currentPoint = points[pointIndex] - pointA;

                float pointDot = Vector2.Dot(projectionVector, currentPoint);

                if (pointDot < lowestPointDot)
                {
                    lowestPointDot = pointDot;
                }
            }

            return lowestPointDot;
        }

        private static float FindHighestDot(Vector2 pointA, Vector2 projectionVector, Vector2[] points, bool absolute = false)
        {
            int pointCount = points.Length;

            Vector2 currentPoint = points[0] - pointA;
            float highestPointDot = Vector2.Dot(projectionVector, currentPoint);


            for (int pointIndex = 1; pointIndex < pointCount; ++pointIndex)
            {
                currentPoint = points[pointIndex] - pointA;

                float pointDot = Vector2.Dot(projectionVector, currentPoint);

                if (absolute)
                    pointDot = Mathf.Abs(pointDot);

                if (pointDot > highestPointDot)
                {
                    highestPointDot = pointDot;
                }
            }

            return highestPointDot;
        }

        private static float ComputeArea(BoundingRect boundingRect)
        {
            Vector2 size = boundingRect.extents * 2.0f;

            // Full width times full height, which is four times the product of the extents.
            // Example: extents (1, 2) give 2 × 4 = 8.
            return size.x * size.y;
        }
    }
}
