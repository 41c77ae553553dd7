/*
 * Road-geometry helpers on top of CubicBezier: sampling curvature and finding turns in it,
 * extruding lane and border vertex strips whose width and banking vary along a curve, hit-testing
 * a ray against a flat ribbon laid along a spline of several beziers, and fitting a chain of
 * beziers through given points. Spline positions are normalized to [0,1] over the whole spline and
 * turned into a bezier index and local time through a caller-supplied per-bezier length array,
 * which is compared against splineLength and so should add up to it. Raycast is the only writer of
 * the shared static _rayCastQuad.
 */
using System;
using System.Linq;
using Drasario.Common;
using Unity.Mathematics;
using UnityEngine.Splines;

namespace Drasario.RoadGraph
{
    using System.Collections.Generic;

    using UnityEngine;

    public static class CubicBezierHelper
    {
        /// <summary>
        /// Corners of the last quad Raycast tested, which is the hit quad when it returns true; a
        /// new array replaces it on each call that passes the input checks, and it stays null
        /// before the first such call.
        /// </summary>
        static Vector3[] _rayCastQuad;
        
        public static Vector3[] GetRayCastQuad() => _rayCastQuad;

        /// <summary>
        /// A class, so the samples inside TurnPoint values are the same objects as in the list
        /// given to DetectTurns.
        /// </summary>
        public class BezierSample
        {
            public Vector3 position;
            public float curvature;
            public int bezierIndex;
            public float t;
        }
        
        public struct TurnPoint
        {
            public BezierSample entrySample;  // начало поворота
            public BezierSample apexSample;   // наибольшая кривизна
            public BezierSample exitSample;   // выход из поворота
        }

        /// <summary>
        /// Samples t = i/resolution: resolution samples over [0,1), plus t=1 when includeEnd.
        /// Example: resolution 4 gives 0, 0.25, 0.5, 0.75 (and 1). Without the end, consecutive
        /// beziers sampled this way do not repeat their shared point. Curvature is the signed XZ
        /// value from GetCurvature2D.
        /// </summary>
        public static List<BezierSample> SampleBezier(CubicBezier bezier, int resolution, int bezierIndex = 0, bool includeEnd = false)
        {
            List<BezierSample> result = new List<BezierSample>(); 

            int ress = (includeEnd ? resolution + 1 : resolution);
            
            for (int i = 0; i < ress; i++)
            {
                float t = (float)i / (resolution);
                 Vector3 pos = bezier.GetPosition(t);
                 float curvature = bezier.GetCurvature2D(t);
                 result.Add(new BezierSample { position = pos, curvature = curvature, bezierIndex = bezierIndex, t = t});
            }

            return result;
        }
        
        /// <summary>
        /// Moving average over 2·(windowSize/2)+1 values that wraps around both ends, treating the
        /// list as a loop: for n=10 and windowSize 5, index 0 averages entries 8, 9, 0, 1, 2. An
        /// even windowSize acts as the next odd one. An empty list gives an empty array; half must
        /// not exceed n, because a negative index is wrapped only once.
        /// </summary>
        public static float[] SmoothCurve(List<float> input, int windowSize = 5)
        {
            int n = input.Count;
            float[] smoothed = new float[n];
            int half = windowSize / 2;

            for (int i = 0; i < n; i++)
            {
                float sum = 0;
                int count = 0;

                for (int k = -half; k <= half; k++)
                {
                    int index = i + k;
                    if (index < 0) 
                        index += n;
                    sum += input[index % n];
                   
                    count++;
                }

                smoothed[i] = sum / count;
            }
            
            return smoothed;
        }

        /// <summary>
        /// Scans absolute smoothed curvature, so left and right turns are treated alike: a turn
        /// opens at the first sample above threshold, its apex follows each larger value, and it
        /// closes at the first sample at or below threshold, which is the exit. A turn still open
        /// at the end of the list is not reported. Because smoothing wraps, samples near one end
        /// are averaged with samples from the other.
        /// </summary>
        public static List<TurnPoint> DetectTurns(List<BezierSample> samples, float threshold = 0.01f, int smoothLevel = 5)
        {
            List<TurnPoint> turns = new List<TurnPoint>();

            // 1. Сглаживаем кривизну
            float[] smoothedCurvatures = SmoothCurve(samples.Select((s) => s.curvature).ToList(), smoothLevel);

            // 2. Детекция поворотов
            bool inTurn = false;
            // These indices address samples directly, which holds because SmoothCurve returns one
            // value per input.
            int turnStartIdx = 0;
            int apexIdx = 0;
            float maxCurvature = 0;

            for (int i = 0; i < smoothedCurvatures.Length; i++)
            {
                float curvature = Mathf.Abs(smoothedCurvatures[i]);

                if (curvature > threshold && !inTurn)
                {
                    inTurn = true;
                    turnStartIdx = i;
                    apexIdx = i;
                    maxCurvature = curvature;
                }
                else if (curvature > threshold)
                {
                    if (curvature > maxCurvature)
                    {
                        apexIdx = i;
                        maxCurvature = curvature;
                    }
                }
                else if (curvature <= threshold && inTurn)
                {
                    int exitIdx = i;
                    inTurn = false;

                    turns.Add(new TurnPoint
                              {
                                  entrySample  = samples[turnStartIdx],
                                  apexSample  = samples[apexIdx],
                                  exitSample   = samples[exitIdx]
                              });
                }
            }

            return turns;
        }
        
        /// <summary>
        /// Builds numSections+1 cross-sections, two vertices each: 2u is the left edge and 2u+1 the
        /// right. Widths and bank angle (radians, as Mathf.Cos and Mathf.Sin take) are lerped by
        /// curve parameter t, not arc length, so sections are spaced by parameter.
        /// </summary>
        public static Vector3[] GenerateExtrudedSplineLane(CubicBezier bezier, float startLeftWidth, float endLeftWidth, float startRightWidth, float endRightWidth,
                                                    float startBankingAngle, float endBankingAngle, int numSections = 20)
        {

            Vector3[] vertices = new Vector3[(numSections + 1) * 2];

            for (int u = 0; u <= numSections; u++)
            {
                float t = (float)u / numSections;

                float bankAngle = startBankingAngle * (1.0f - t) + endBankingAngle * t;
                float leftWidth = startLeftWidth * (1.0f - t) + endLeftWidth * t;
                float rightWidth = startRightWidth * (1.0f - t) + endRightWidth * t;

                Vector3 position = bezier.GetPosition(t);
                Vector3 tangent = bezier.GetTangent(t);

                // Вычисляем систему координат
                Vector3 up = Vector3.up;
                // With Unity's axes, up × forward points right and forward × right points up, so
                // normal is the level right-hand side and binormal the up vector perpendicular to
                // the tangent.
                Vector3 normal = Vector3.Cross(up, tangent).normalized;
                Vector3 binormal = Vector3.Cross(tangent, normal);

                // Tilts the sideways direction toward binormal: angle 0 keeps it level, a positive
                // angle lifts the right edge and lowers the left, and π/2 stands it upright.
                Vector3 bankedDirectionVector = (normal * Mathf.Cos(bankAngle) + binormal * Mathf.Sin(bankAngle)).normalized;
                vertices[u * 2] = position + bankedDirectionVector * -leftWidth;
                vertices[u * 2 + 1] = position + bankedDirectionVector * rightWidth;
            }

            return vertices;
        }
        
        /// <summary>
        /// Same frame as GenerateExtrudedSplineLane with four vertices per section: 4u outer left
        /// border, 4u+1 left lane edge, 4u+2 right lane edge, 4u+3 outer right border. Border
        /// widths extend outward from the lane edges and, with easeBorders, are interpolated by the
        /// cubic Easing.EaseInOut of t; lane widths and banking stay linear.
        /// </summary>
        public static Vector3[] GenerateExtrudedSplineLaneWithBorders(CubicBezier bezier, float startLeftWidth, float endLeftWidth, float startRightWidth, float endRightWidth,
                                                    float startBankingAngle, float endBankingAngle, float startLeftBorderWidth, float endLeftBorderWidth,  float startRightBorderWidth, float endRightBorderWidth, 
                                                    int numSections = 20, bool easeBorders = true)
        {
            const int improvedViewFactorForLowSampleCount = 4;
            Vector3[] vertices = new Vector3[(numSections + 1) * improvedViewFactorForLowSampleCount];

            for (int u = 0; u <= numSections; u++)
            {
                float time = (float)u / numSections;
                float borderTime = easeBorders ? Easing.EaseInOut(time, EasingType.Cubic) : time;

                float bankAngle = startBankingAngle * (1.0f - time) + endBankingAngle * time;
                float leftWidth = startLeftWidth * (1.0f - time) + endLeftWidth * time;
                float rightWidth = startRightWidth * (1.0f - time) + endRightWidth * time;

                float leftBorderWidth = startLeftBorderWidth * (1.0f - borderTime) + endLeftBorderWidth * borderTime;
                float rightBorderWidth = startRightBorderWidth * (1.0f - borderTime) + endRightBorderWidth * borderTime;

                Vector3 position = bezier.GetPosition(time);
                Vector3 tangent = bezier.GetTangent(time);

                Vector3 up = Vector3.up;
                Vector3 normal = Vector3.Cross(up, tangent).normalized;
                Vector3 binormal = Vector3.Cross(tangent, normal);

                Vector3 bankingRotationDirectionVector = (normal * Mathf.Cos(bankAngle) + binormal * Mathf.Sin(bankAngle)).normalized;
                vertices[u * improvedViewFactorForLowSampleCount] = position + bankingRotationDirectionVector * (-leftWidth - leftBorderWidth);
                vertices[u * improvedViewFactorForLowSampleCount + 1] = position + bankingRotationDirectionVector * -leftWidth;
                vertices[u * improvedViewFactorForLowSampleCount + 2] = position + bankingRotationDirectionVector * rightWidth;
                vertices[u * improvedViewFactorForLowSampleCount + 3] = position + bankingRotationDirectionVector * (rightWidth + rightBorderWidth);
            }

            return vertices;
        }
        
        /// <summary>
        /// Same vertices as the other bordered overload plus one rotation per section, built by
        /// CoordinateSystem3DHelper from the tangent and the banked sideways direction; keep both
        /// overloads' math in step.
        /// </summary>
        public static Vector3[] GenerateExtrudedSplineLaneWithBorders(CubicBezier bezier, float startLeftWidth, float endLeftWidth, float startRightWidth, float endRightWidth,
                                                                      float startBankingAngle, float endBankingAngle, float startLeftBorderWidth, float endLeftBorderWidth, 
                                                                      float startRightBorderWidth, float endRightBorderWidth, out Quaternion[] rotations, int numSections = 20, 
                                                                      bool easeBorders = true)
        {
            const int improvedViewFactorForLowSampleCount = 4;
            Vector3[] vertices = new Vector3[(numSections + 1) * improvedViewFactorForLowSampleCount];
            rotations = new Quaternion[numSections + 1];

            for (int u = 0; u <= numSections; u++)
            {
                float time = (float)u / numSections;
                float borderTime = easeBorders ? Easing.EaseInOut(time, EasingType.Cubic) : time;

                float bankAngle = startBankingAngle * (1.0f - time) + endBankingAngle * time;
                float leftWidth = startLeftWidth * (1.0f - time) + endLeftWidth * time;
                float rightWidth = startRightWidth * (1.0f - time) + endRightWidth * time;

                float leftBorderWidth = startLeftBorderWidth * (1.0f - borderTime) + endLeftBorderWidth * borderTime;
                float rightBorderWidth = startRightBorderWidth * (1.0f - borderTime) + endRightBorderWidth * borderTime;

                Vector3 position = bezier.GetPosition(time);
                Vector3 tangent = bezier.GetTangent(time);

                Vector3 up = Vector3.up;
                Vector3 normal = Vector3.Cross(up, tangent).normalized;
                Vector3 binormal = Vector3.Cross(tangent, normal);

     
                Vector3 bankingRotationDirectionVector = (normal * Mathf.Cos(bankAngle) + binormal * Mathf.Sin(bankAngle)).normalized;
               
                vertices[u * improvedViewFactorForLowSampleCount] = position + bankingRotationDirectionVector * (-leftWidth - leftBorderWidth);
                vertices[u * improvedViewFactorForLowSampleCount + 1] = position + bankingRotationDirectionVector * -leftWidth;
                vertices[u * improvedViewFactorForLowSampleCount + 2] = position + bankingRotationDirectionVector * rightWidth;
                vertices[u * improvedViewFactorForLowSampleCount + 3] = position + bankingRotationDirectionVector * (rightWidth + rightBorderWidth);
                
                rotations[u] = CoordinateSystem3DHelper.QuaternionFromTangentBinormal(tangent, bankingRotationDirectionVector);
            }

            return vertices;
        }


        /// <summary>
        /// Walks the spline in steps of about stepDistance, laying a level ribbon of the given
        /// width between consecutive samples and testing the ray against each quad's two triangles
        /// from the start onward, so the first hit along the spline wins, not the one nearest the
        /// ray origin. bezierLengths must index like spline. Returns false on empty input or when
        /// nothing is hit.
        /// </summary>
        public static bool Raycast(CubicBezier[] spline, float splineLength, float[] bezierLengths, in Ray ray, out int bezierIndex, out float timeOnBezier, float width = 10f, float stepDistance = 10f)
        {
            bezierIndex = -1;
            timeOnBezier = 0f;
            
            if (spline.Length == 0)
            {
                Debug.LogError("No Bezier in Spline !");
                return false;
            }

            if (bezierLengths == null || bezierLengths.Length == 0)
            {
                Debug.LogError("No Bezier length !");
                return false;
            }

            if (splineLength < 0.0001)
            {
                Debug.LogError("SplineLength == 0 !");
                return false;
            }

            int[] indexes = new int[] { 0, 1, 2, 0, 2, 3 };
            _rayCastQuad = new Vector3[4];

            Plane plane = new Plane();
            Vector3 tempRight = Vector3.zero;
            Vector3 tempPos = Vector3.zero;

            // Quad count is floor(splineLength/stepDistance) and addStep its share of normalized
            // time: length 100 and step 10 give 10 quads of 0.1. A spline shorter than
            // stepDistance gives 0 quads, so false is returned untested.
            int samples    = (int)(splineLength / stepDistance);
            float addStep  = 1f / samples;
            float timeSpline = 0f;

            // Seeds position and sideways vector at the spline start; each pass moves them to prev
            // before sampling the next point.
            GetSplineFlatBitangent(in spline, in splineLength, in bezierLengths, in timeSpline, ref tempPos, ref tempRight);
            for (int i = 0; i < samples; i++)
            {
                // Compute corners of quad and check
                timeSpline += addStep;

                Vector3 prevPos = tempPos;
                Vector3 prevRight = tempRight;
                GetSplineFlatBitangent(in spline, in splineLength, in bezierLengths, in timeSpline, ref tempPos, ref tempRight);

                // Corners run current right, previous right, previous left, current left, so
                // triangles 0-1-2 and 0-2-3 from indexes cover the quad with the same winding.
                _rayCastQuad[0] = tempPos + tempRight * width * 0.5f;
                _rayCastQuad[1] = prevPos + prevRight * width * 0.5f;
                _rayCastQuad[2] = prevPos - prevRight * width * 0.5f;
                _rayCastQuad[3] = tempPos - tempRight * width * 0.5f;

                for (int j = 0; j < 2; j++)
                {
                    Vector3 a = _rayCastQuad[indexes[j * 3 + 0]];
                    Vector3 b = _rayCastQuad[indexes[j * 3 + 1]];
                    Vector3 c = _rayCastQuad[indexes[j * 3 + 2]];
                    // Set3Points ties the plane normal to the triangle's winding, which
                    // PointInTriangle needs to tell inside from outside.
                    plane.Set3Points(a, b, c);

                    float dist;
                    if (plane.Raycast(ray, out dist))
                    {
                        Vector3 point = (ray).GetPoint(dist);
                        if (PointInTriangle(point, a, b, c, plane.normal))
                        {
                            Vector3 dirVector = tempPos - prevPos;
                            float dirLength = dirVector.magnitude;
                            dirVector.Normalize();

                            // Hit fraction between the previous and current sample, by projecting
                            // onto that chord: halfway between times 0.3 and 0.4 gives 0.35. That
                            // time only selects the bezier; the local time comes from
                            // ComputeNearestTime with the quad count as its sample count.
                            float distToProj = Vector3.Dot(point - prevPos, dirVector) / dirLength;
                            float finalTimeOnSpline = (timeSpline - addStep) * (1f - distToProj) + (timeSpline) * distToProj;
                            bezierIndex = GetBezierIndexFromTime(finalTimeOnSpline, splineLength, bezierLengths);
                           CubicBezier hitBezier = spline[bezierIndex];
                            timeOnBezier = hitBezier.ComputeNearestTime(point, out _, out _, samples);

                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The distance timeOnSpline·splineLength is matched against running sums of bezierLengths,
        /// the last bezier takes anything past the end, and the rest is converted with
        /// ComputeLengthToTime. Always returns true.
        /// </summary>
        public static bool GetBezierPositionFromSplinePosition(in CubicBezier[] spline, in float splineLength, in float[] bezierLengths, 
                                                               in float timeOnSpline, out int bezierIndex, out float timeOnBezier)
        {
            float timeSplineInvert = timeOnSpline * splineLength;

            // Example: lengths [10, 20, 30], splineLength 60, timeOnSpline 0.5: distance 30 is not
            // below 10 or 30, so the loop stops at index 2, tempSum drops from 60 to 30, and local
            // distance 0 maps to time 0 on bezier 2.
            float tempSum = bezierLengths[0];
            bezierIndex = 0;
            for (; bezierIndex < spline.Length - 1; bezierIndex++)
            {
                if (timeSplineInvert < tempSum)
                {
                    break;
                }

                tempSum += bezierLengths[bezierIndex + 1];
            }

            tempSum -= bezierLengths[bezierIndex];
            float bezierTimeToFinal = timeSplineInvert - tempSum;

            timeOnBezier = spline[bezierIndex].ComputeLengthToTime(bezierTimeToFinal, 64); // Precision to 1%

            return true;
        }

        /// <summary>
        /// up × tangent has zero y, so the sideways vector is level whatever the slope and the
        /// ribbon Raycast builds from it stays horizontal across.
        /// </summary>
        public static bool GetSplineFlatBitangent(in CubicBezier[] spline, in float splineLength, in float[] bezierLengths, 
                                                  in float timeOnSpline, ref Vector3 position, ref Vector3 flatBitangent)
        {
            if (GetBezierPositionFromSplinePosition(in spline, in splineLength, in bezierLengths, in timeOnSpline, out int bezierIndex, 
                                                    out float timeOnBezier))
            {
                CubicBezier bezier = spline[bezierIndex];
                position = bezier.GetPosition(timeOnBezier);
                flatBitangent = Vector3.Cross(Vector3.up, bezier.GetTangent(timeOnBezier)).normalized;

                return true;
            }

            return false;
        }


        /// <summary>
        /// Same-side test: each edge's cross product with the vector to the point goes through
        /// DotProduct with normal, and a negative result rejects, so points exactly on an edge
        /// pass. point is expected to lie on the triangle's plane, as a plane raycast hit does.
        /// </summary>
        static bool PointInTriangle(Vector3 point, Vector3 A, Vector3 B, Vector3 C, Vector3 normal)
        {
            Vector3 d1 = Vector3.Cross((B - A), (point - A));
            if (d1.DotProduct(normal) < 0f)
                return false;

            Vector3 d2 = Vector3.Cross((C - B), (point - B));
            if (d2.DotProduct(normal) < 0f)
                return false;


            Vector3 d3 = Vector3.Cross((A - C), (point - C));
            if (d3.DotProduct(normal) < 0f)
                return false;

            return true;
        }

        /// <summary>
        /// Returns the first bezier whose cumulative end reaches the clamped distance, or -1
        /// without lengths or when their sum falls short. At an exact boundary it picks the earlier
        /// one: lengths [10, 20, 30] and distance 30 give 1, where
        /// GetBezierPositionFromSplinePosition gives 2.
        /// </summary>
        static int GetBezierIndexFromTime(float timeOnSpline, float splineLength, float[] bezierLengths)
        {
            if (bezierLengths == null || bezierLengths.Length == 0)
            {
                return -1;
            }

            int bezierCount = bezierLengths.Length;
            float totalLength = 0f;
            float lengthToPosition = Mathf.Clamp(timeOnSpline, 0f, 1f) * splineLength;

            for (int i = 0; i < bezierCount; i++)
            {
                totalLength += bezierLengths[i];

                if (totalLength >= lengthToPosition)
                {
                    return i;
                }
            }

            return -1;
        }
        

        /// <summary>
        /// Fits one bezier per consecutive pair of points with control points from SolveOpen, so
        /// first and second derivatives match at interior points. Fewer than two points give an
        /// empty list.
        /// </summary>
        public static List<CubicBezier> InterpolatePolyline(Vector3[] points, bool closed = false)
        {
            int n = points.Length;
            if (n < 2) return new List<CubicBezier>();

            int segCount = n - 1;
            Vector3[] outC1 = new Vector3[segCount];
            Vector3[] outC2 = new Vector3[segCount];

            SolveOpen(points, outC1, outC2);

            var beziers = new List<CubicBezier>(segCount);
            for (int i = 0; i < segCount; i++)
            {
                int next = (i + 1) % n;
                beziers.Add(new CubicBezier(points[i], outC1[i], outC2[i], points[next]));
            }

            // Closing handles mirror their neighbours through the end points: lastPoint -
            // lastControlPointDir reflects the last incoming handle and firstPoint -
            // firstControlPointDir the first outgoing one, so the first derivative is continuous
            // at both joins. The closing segment is not part of the solve.
            if (closed)
            {
                var firstPoint = points[0];
                var lastPoint = points[points.Length - 1];

                var firstControlPointDir = outC1[0] - points[0];
                var lastControlPointDir = outC2[outC2.Length - 1] - points[points.Length - 1];

                beziers.Add(new CubicBezier(lastPoint, lastPoint - lastControlPointDir, firstPoint - firstControlPointDir, firstPoint));
            }

            return beziers;
        }

        /// <summary>
        /// Solves a tridiagonal system for every segment's first control point, then derives the
        /// second ones. Rows: 2·C1[0] + C1[1] = K0 + 2K1; interior C1[i-1] + 4·C1[i] + C1[i+1] =
        /// 4Ki + 2Ki+1; last 2·C1[n-2] + 7·C1[n-1] = 8Kn-1 + Kn. Vector3 right-hand sides solve x,
        /// y and z together with the same scalar coefficients.
        /// </summary>
        static void SolveOpen(Vector3[] knots, Vector3[] outC1, Vector3[] outC2)
        {
            int n = knots.Length - 1; // Количество сегментов
            float[] a = new float[n];
            float[] b = new float[n];
            float[] c = new float[n];
            Vector3[] r = new Vector3[n];

            for (int i = 0; i < n; i++)
            {
                if (i == 0)
                {
                    a[i] = 0;
                    // One segment reduces to 3·C1 = 2K0 + K1, giving C1 = (2K0+K1)/3 and C2 =
                    // (K0+2K1)/3: a straight line with handles at the thirds.
                    b[i] = n == 1 ? 3 : 2;
                    c[i] = 1;
                    r[i] = n == 1 ? 2f * knots[0] + knots[1] : knots[0] + 2f * knots[1];
                }
                else if (i == n - 1)
                {
                    a[i] = 2;
                    b[i] = 7;
                    c[i] = 0;
                    r[i] = 8f * knots[n - 1] + knots[n];
                }
                else
                {
                    a[i] = 1;
                    b[i] = 4;
                    c[i] = 1;
                    r[i] = 4f * knots[i] + 2f * knots[i + 1];
                }
            }

            // Трёхдиагональная матрица прогонки
            for (int i = 1; i < n; i++)
            {
                // Every row is diagonally dominant (2 or 3 vs 1, 4 vs 2, 7 vs 2), so the pivots
                // b[i-1] stay nonzero during elimination.
                float m = a[i] / b[i - 1];
                b[i] -= m * c[i - 1];
                r[i] -= m * r[i - 1];
            }

            // Back substitution from the last row upward, using the eliminated b and r.
            outC1[n - 1] = r[n - 1] / b[n - 1];
            for (int i = n - 2; i >= 0; i--)
                outC1[i] = (r[i] - c[i] * outC1[i + 1]) / b[i];

            // Рассчитываем outC2
            for (int i = 0; i < n; i++)
            {
                // Interior C2[i] mirrors the next segment's C1 through the shared knot, matching
                // first derivatives there; the last sits halfway between the end knot and the last
                // C1.
                if (i < n - 1)
                    outC2[i] = 2f * knots[i + 1] - outC1[i + 1];
                else
                    outC2[i] = 0.5f * (knots[n] + outC1[n - 1]);
            }
        }
    }
}
