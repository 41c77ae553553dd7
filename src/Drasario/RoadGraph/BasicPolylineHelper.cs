/*
 * Thins, compacts and queries polylines stored as point lists or index lists, and samples Unity
 * splines into points with one frame each. SimplifyPolylineFromIndices records dropped point
 * indices in a set the caller owns. ComputeRemapIndicesTable renumbers the remaining points around
 * that set, and RemapIndexedPolylineIndices rewrites index polylines to the new numbering, so they
 * run in that order with the same set. Ray picking leaves the last quad it tested in a shared
 * static array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Drasario.Common;
using UnityEngine;
using UnityEngine.Splines;

namespace Drasario.RoadGraph
{
    public static class BasicPolylineHelper
    {
        #region Polyline
        
        /// <summary>
        /// Only interior entries are visited, so the first and last index always survive. A point
        /// is dropped when the turn between its incoming and outgoing segments is under
        /// angleThresholdDeg and its incoming segment is shorter than maxSegmentLength. The
        /// incoming segment grows with each merge, so removal stops once a merged run reaches that
        /// length.
        /// </summary>
        public static List<int> SimplifyPolylineFromIndices(in List<int> polylineIndices, List<Vector3> allPoints, HashSet<int> undeletableIndices, ref HashSet<int> removedIndices, float angleThresholdDeg, float maxSegmentLength)
        {
            // Copie pour ne pas modifier l'original
            List<int> simplifiedIdx = new List<int>(polylineIndices);

            // Converti l'angle en cosinus (pour comparaison avec Vector3.Dot)
            float angleThreshold = Mathf.Cos(angleThresholdDeg * Mathf.Deg2Rad);

            int i = 1;
            while (i < simplifiedIdx.Count - 1)
            {
                // Indices in undeletableIndices are stepped over but still serve as neighbours a
                // and c for the points around them.
                if(undeletableIndices.Contains(simplifiedIdx[i]))
                {
                    i++;
                    continue;
                }
                
                Vector3 a = allPoints[simplifiedIdx[i - 1]];
                Vector3 b = allPoints[simplifiedIdx[i]];
                Vector3 c = allPoints[simplifiedIdx[i + 1]];

                // Calcule les directions
                Vector3 dir1 = (b - a);
                var length = dir1.magnitude;
                dir1.Normalize();
                Vector3 dir2 = (c - b).normalized;

                // Si les directions sont quasiment identiques (angle faible)
                if (Vector3.Dot(dir1, dir2) > angleThreshold && length < maxSegmentLength)
                {
                    // Example: a (0,0,0), b (1,0,0), c (2,0,0) give a dot of 1 and a length of 1;
                    // with maxSegmentLength 5, b is removed and the retest measures a to c, length
                    // 2.
                    removedIndices.Add(simplifiedIdx[i]); 
                    simplifiedIdx.RemoveAt(i); 
                    // On revient en arrière d'un point pour retester la simplification
                    i = Mathf.Max(i - 1, 1); 
                }
                else
                {
                    i++;
                }
            }
            
            return simplifiedIdx;
        }

        /// <summary>
        /// Assigns consecutive new indices to kept points in their old order. allPoints supplies
        /// only the count, and revertedMap maps each new index back to its old one. Example: 5
        /// points with {1, 3} removed give 0→0, 2→1, 4→2 and revertedMap [0, 2, 4].
        /// </summary>
        public static Dictionary<int, int> ComputeRemapIndicesTable(List<Vector3> allPoints, HashSet<int> removedIndices, out List<int> revertedMap)
        {
            Dictionary<int, int> remapTable = new Dictionary<int, int>();
            revertedMap = new List<int>();
            int newIndex = 0;
            
            for (int oldIndex = 0; oldIndex < allPoints.Count; oldIndex++)
            {
                if (!removedIndices.Contains(oldIndex))
                {
                    remapTable[oldIndex] = newIndex;
                    revertedMap.Add(oldIndex);
                    newIndex++;
                }
            }

            return remapTable;
        }

        /// <summary>
        /// Indices missing from remapTable, i.e. removed points, are dropped rather than mapped, so
        /// the result can be shorter than the input; order is kept.
        /// </summary>
        public static List<int> RemapIndexedPolylineIndices(List<int> indices, Dictionary<int, int> remapTable)
        {
            return indices
                .Where(idx => remapTable.ContainsKey(idx))   // filtre les indices supprimés
                .Select(idx => remapTable[idx])              // applique la remap
                .ToList();
        }
        
        
        #endregion
        
        #region Curve

        /// <summary>
        /// Returns degrees in [-180, 180], signed by the side of axis the cross product points to;
        /// Mathf.Sign gives 1 for 0, so parallel inputs come out positive.
        /// </summary>
        public static float SignedAngleAroundAxis(Vector3 from, Vector3 to, Vector3 axis)
        {
            Vector3 cross = Vector3.Cross(from, to);
            float angle = Vector3.Angle(from, to);
            float sign = Mathf.Sign(Vector3.Dot(cross, axis));
            return angle * sign;
        }
        
        /// <summary>
        /// Spacing is adjusted so the arc length divides into whole, equal steps. A null spline or
        /// non-positive spacing returns an empty array and null frames. Samples are read in spline
        /// space and mapped to world space when transform is given.
        /// </summary>
        public static Vector3[] SampleUnitySplineToPolyline(Spline spline, float spacing, out CoordinateSystem3D[] coordinateSystems, Transform transform = null)
        {
            coordinateSystems = null;

            if (spline == null || spacing <= 0f)
            {
                return new Vector3[0];
            }

            float splineLength = spline.GetLength();
            // Example: length 10 and spacing 3 give 4 segments, a real step of 2.5 and 5 samples.
            int nSegment = Mathf.CeilToInt(splineLength / spacing);
            
            float realStep = splineLength / nSegment;
            var ptArray = new List<Vector3>(nSegment + 1);
            Vector3 currentPoint;
            Vector3 currentTangent;
            Vector3 currentNormal;
            Vector3 currentBinormal;
            var t = 0f;
            var nextT = 0f;
            currentPoint = spline[0].Position;
            
            coordinateSystems = new CoordinateSystem3D[nSegment + 1];

            for (var i = 0; i <= nSegment; i++)
            {
                currentTangent = (Vector3) spline.EvaluateTangent(t);
                currentNormal = ((Vector3) spline.CalculateUpVector(t));
                
                currentTangent.Normalize();
                currentNormal.Normalize();
                currentBinormal = Vector3.Cross(currentNormal, currentTangent).normalized;

                if (transform != null)
                {
                    // currentPoint is replaced by a spline-space point at the end of each
                    // iteration, so transforming it in place does not stack transforms.
                    currentPoint = transform.TransformPoint(currentPoint);
                    currentTangent = transform.TransformDirection(currentTangent);
                    currentNormal = transform.TransformDirection(currentNormal);
                    currentBinormal = transform.TransformDirection(currentBinormal);
                }
                
                coordinateSystems[i] = new CoordinateSystem3D()
                {
                    Origin = currentPoint,
                    Binormal = currentBinormal,
                    Normal = currentNormal,
                    Tangent = currentTangent,
                };

                ptArray.Add(currentPoint);

                // The last step snaps to the final knot with t = 1 instead of walking realStep, so
                // accumulated distance error never shifts the final sample.
                if (i >= nSegment - 1)
                {
                    currentPoint = spline[spline.Count - 1].Position;
                    nextT = 1;
                }
                else
                {
                    currentPoint = SplineUtility.GetPointAtLinearDistance(spline, t, realStep, out var param);
                    nextT = Mathf.Min(1, param);
                }

                t = nextT;
            }

            return ptArray.ToArray();
        }

        /// <summary>
        /// Turn angle is measured in the XZ plane, converted to radians and divided by the 3D
        /// distance from the previous to the next vertex, so height affects only the divisor. Open
        /// polylines copy neighbouring values into both endpoints; loop wraps indices.
        /// </summary>
        public static float[] EstimateSignedCurvature(BasicPolyLine polyline, bool loop = false)
        {
            int count = polyline.VerticeCount;
            float[] curvatures = new float[count];

            for (int i = 0; i < count; i++)
            {
                if (!loop && (i == 0 || i == count - 1))
                    continue; // Skip edges

                int iPrev, iNext;

                if (loop)
                {
                    iPrev = (i - 1 + count) % count;
                    iNext = (i + 1) % count;
                }
                else
                {
                    iPrev = i - 1;
                    iNext = i + 1;
                }

                Vector3 p0 = polyline.GetPosition(iPrev);
                Vector3 p1 = polyline.GetPosition(i);
                Vector3 p2 = polyline.GetPosition(iNext);

                Vector2 u = new Vector2(p1.x - p0.x, p1.z - p0.z).normalized;
                Vector2 v = new Vector2(p2.x - p1.x, p2.z - p1.z).normalized;
                // Example: p0 (0,0,0), p1 (1,0,0), p2 (1,0,1) give u (1,0), v (0,1), a signed
                // angle of -90, h ≈ 1.414 and curvature ≈ -1.11.
                float signedAngle = -Vector2.SignedAngle(u, v);

                float h = (p2 - p0).magnitude;
                curvatures[i] = (0.01745329251f * signedAngle) / h;
            }

            if (!loop)
            {
                curvatures[0] = curvatures[1];
                curvatures[count - 1] = curvatures[count - 2];
            }

            return curvatures;
        }

        /// <summary>
        /// Averages 2 × (windowSize / 2) + 1 samples, so an even window acts like the next odd one,
        /// and wraps at both ends as if the data were a closed loop. Example: count 10, window 5, i
        /// = 0 averages indices 8, 9, 0, 1, 2.
        /// </summary>
        public static float[] SmoothCurve(float[] input, int windowSize = 5)
        {
            int count = input.Length;
            float[] result = new float[count];
            int half = windowSize / 2;

            for (int i = 0; i < count; i++)
            {
                float sum = 0f;
                int n = 0;

                for (int j = -half; j <= half; j++)
                {
                    int idx = i + j;
                    if (idx < 0) idx += count;
                    sum += input[idx % count];
                    n++;
                }

                result[i] = sum / n;
            }

            return result;
        }

        /// <summary>
        /// Scans absolute smoothed values for runs above threshold. Entry is a run's first index,
        /// apex its largest value, exit the first index back at or below threshold; bezierIndex
        /// holds these vertex indices. A run still open at the last sample is not emitted.
        /// </summary>
        public static List<CubicBezierHelper.TurnPoint> DetectTurns(BasicPolyLine polyline, float[] curvatures, float threshold = 0.01f, int smoothLevel = 5)
        {
            var curvatureLocalMaximums = new List<CubicBezierHelper.TurnPoint>();
            float[] smoothedCurvatures = SmoothCurve(curvatures, smoothLevel);
            bool isInTurn = false;
            int sStart = 0;
            int sMax = 0;
            float maxCurve = 0;
            for (int i = 0; i < smoothedCurvatures.Length; i++)
            {
                float curve = Mathf.Abs(smoothedCurvatures[i]);

                if (curve > threshold && !isInTurn)
                {
                    isInTurn = true;
                    sStart = i;
                    sMax = i;
                    maxCurve = curve;
                }
                else if (curve > threshold)
                {
                    if (curve > maxCurve)
                    {
                        sMax = i;
                        maxCurve = curve;
                    }
                }
                else if (curve <= threshold && isInTurn)
                {
                    int sEnd = i;
                    curvatureLocalMaximums.Add(new CubicBezierHelper.TurnPoint()
                    {
                        entrySample = new CubicBezierHelper.BezierSample()
                        {
                            position = polyline.GetPosition(sStart),
                            curvature = curve,
                            bezierIndex = sStart,
                            t = 0
                        },
                        apexSample = new CubicBezierHelper.BezierSample()
                        {
                            position = polyline.GetPosition(sMax),
                            curvature = curve,
                            bezierIndex = sMax,
                            t = 0
                        },
                        exitSample = new CubicBezierHelper.BezierSample()
                        {
                            position = polyline.GetPosition(sEnd),
                            curvature = curve,
                            bezierIndex = sEnd,
                            t = 0
                        },
                    });
                    isInTurn = false;
                }
            }

            return curvatureLocalMaximums;
        }

        /// <summary>
        /// Raycast replaces this with a new array each call and fills it per segment, so
        /// GetRayCastQuad returns the last quad tested, the hit one on success.
        /// </summary>
        private static Vector3[] _rayCastQuad = new Vector3[4];

        public static Vector3[] GetRayCastQuad()
        {
            return _rayCastQuad;
        }
        
        /// <summary>
        /// Returns on the first segment in vertex order whose quad the ray hits, not necessarily
        /// the nearest along the ray. timeOnLine projects the hit onto the segment without
        /// clamping, so it can fall slightly outside 0–1.
        /// </summary>
        public static bool Raycast(BasicPolyLine polyline, in Ray ray, out int lineIndex, out float timeOnLine, float width = 10f)
        {
            lineIndex = -1;
            timeOnLine = 0f;

            if(polyline.Length == 0)
            {
                Debug.LogError("Polyline length = 0 !");
                return false;
            }
            
            int[] indices = new int[]
            {
                0, 1, 2,
                0, 2, 3
            };
                    
            _rayCastQuad = new Vector3[4];
            
            Plane groundPlane = new();
            Vector3 A;
            Vector3 A_Up = Vector3.zero;

            Vector3 B = Vector3.zero;
            Vector3 B_Up = Vector3.zero;
            
            var vertCount = polyline.VerticeCount;

            GetPolylineFlatBitangent(polyline, 0, ref B, ref B_Up);
            for (int i = 1; i <= vertCount; i++)
            {
                A = B;
                A_Up = B_Up;
                
                // i % vertCount makes the final iteration the closing segment from the last vertex
                // back to vertex 0, reported as lineIndex vertCount - 1.
                GetPolylineFlatBitangent(polyline, i % vertCount, ref B, ref B_Up);

                _rayCastQuad[0] = B + B_Up * width * 0.5f;
                _rayCastQuad[1] = A + A_Up * width * 0.5f;
                _rayCastQuad[2] = A - A_Up * width * 0.5f;
                _rayCastQuad[3] = B - B_Up * width * 0.5f;

                for (var j = 0; j < 2; j++)
                {
                    Vector3 A2 = _rayCastQuad[indices[j * 3 + 0]];
                    Vector3 B2 = _rayCastQuad[indices[j * 3 + 1]];
                    Vector3 C = _rayCastQuad[indices[j * 3 + 2]];

                    // The plane normal follows the triangle's winding and PointInTriangle tests
                    // against that same normal, so corner order does not matter.
                    groundPlane.Set3Points(A2, B2, C);
                    if (groundPlane.Raycast(ray, out float distance))
                    {
                        Vector3 hit = ray.GetPoint(distance);
                        if (PointInTriangle(hit, A2, B2, C, groundPlane.normal))
                        {
                            // Calcul du temps normalisé le long de la ligne (0=point départ, 1=point arrivée)
                            Vector3 v = B - A;
                            float lineLength = v.magnitude;
                            v.Normalize();
                            float t = Vector3.Dot(hit - A, v);
                            lineIndex = i - 1;
                            timeOnLine = t / lineLength;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Out-of-range indices log, return false and leave both refs unchanged. up × smoothed
        /// tangent is horizontal and perpendicular to the tangent; a vertical tangent yields a zero
        /// vector.
        /// </summary>
        public static bool GetPolylineFlatBitangent(in BasicPolyLine polyline, int vertexIndex, ref Vector3 position, ref Vector3 flatBitangent)
        {
            if (vertexIndex < 0 || vertexIndex >= polyline.VerticeCount)
            {
                Debug.LogError("VertexIndex out of Polyline bounds !");
                return false;
            }
            position = polyline.GetPosition(vertexIndex);
            flatBitangent = Vector3.Cross(Vector3.up,polyline.GetSmoothedTangent(vertexIndex)).normalized;
            return true;
        }
        
        /// <summary>
        /// point must lie in the triangle's plane; it counts as inside when on the inner side of
        /// all three edges, edges included.
        /// </summary>
        private static bool PointInTriangle(Vector3 point, Vector3 A, Vector3 B, Vector3 C, Vector3 normal)
        {
            if (Vector3.Cross(B - A, point - A).DotProduct(normal) < 0f)
                return false;
            if (Vector3.Cross(C - B, point - B).DotProduct(normal) < 0f)
                return false;
            if (Vector3.Cross(A - C, point - C).DotProduct(normal) < 0f)
                return false;

            return true;
        }
        
        /// <summary>
        /// Each adapter wraps its vertex source in a lookup and defers to the core overload.
        /// </summary>
        public static Vector3 GetClosestPointOnPolyline(Vector3[] polyline, Vector3 point, out int segmentIndex, out float timeOnSegment)
        {
            int count = polyline.Length;
            return GetClosestPointOnPolyline(in count, (i) =>
            {
                return polyline[i];
            }, point, out segmentIndex, out timeOnSegment);
        }
        
        public static Vector3 GetClosestPointOnPolyline(BasicPolyLine polyline, Vector3 point, out int segmentIndex, out float timeOnSegment)
        {
            int count = polyline.VerticeCount;
            return GetClosestPointOnPolyline(in count, (i) =>
            {
                return polyline.GetPosition(i);
            }, point, out segmentIndex, out timeOnSegment);
        }
        
        public static Vector3 GetClosestPointOnPolyline(List<int> polyline, List<Vector3> vertices, in Vector3 point, out int segmentIndex, out float timeOnSegment)
        {
            int count = polyline.Count;
            return GetClosestPointOnPolyline(in count, (i) =>
            {
                return vertices[polyline[i]];
            }, point, out segmentIndex, out timeOnSegment);
        }
        /// <summary>
        /// segmentCount is used as the point count, with segments i to i + 1 and no closing
        /// segment. The nearest clamped projection by squared distance wins, with ties keeping the
        /// earlier one. Zero-length segments are skipped, so under two distinct points gives
        /// Vector3.zero.
        /// </summary>
        public static Vector3 GetClosestPointOnPolyline(in int segmentCount, Func<int,Vector3> getPoint, in Vector3 point, out int segmentIndex, out float timeOnSegment)
        {
            segmentIndex = 0;
            timeOnSegment = 0f;
            Vector3 closestPoint = Vector3.zero;
            float minDistance = float.MaxValue;

            for (int i = 0; i < segmentCount-1; i++)
            {
                var a = getPoint(i);
                var segment = (getPoint(i + 1) - a);
                float length = segment.sqrMagnitude;
                if (length == 0f) continue;

                // Projection du point sur le segment (le temps t ∈ [0,1] est dans la fonction)
                float t = Vector3.Dot(point - a, segment) / length;
                // Example: a (0,0,0), b (10,0,0) and point (3,5,0) give t = 30 / 100 = 0.3,
                // projection (3,0,0) and squared distance 25.
                t = Mathf.Clamp01(t);

                // Point sur le segment
                Vector3 projection = a + t * segment;

                // Distance au carré pour optimisation
                float distanceSqr = (point - projection).sqrMagnitude;

                if (distanceSqr < minDistance)
                {
                    minDistance = distanceSqr;
                    closestPoint = projection;
                    segmentIndex = i;
                    timeOnSegment = t;
                }
            }

            return closestPoint;
        }
        
        
        #endregion
        
    }
}
