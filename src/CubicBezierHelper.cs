/*
 * Works with 2D cubic Bézier curves in power-basis form. ComputeBezierCoefs turns four control
 * points into a, b, c and d, so that P(t) = a t³ + b t² + c t + d, and every other method takes
 * that four-element array. Line intersection substitutes P(t) into the implicit line equation,
 * which gives a scalar cubic. ComputeCubicRoots solves it and keeps only roots in 0..1, and
 * positions, tangents and normals are then evaluated at those parameters. Normals come from a
 * finite difference placed in the XZ plane and crossed with world up.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class CubicBezierHelper
{
    #region curve coef

    /// <summary>
    /// These come from expanding the Bernstein form. At t = 0 the result is point1, and at t = 1
    /// the four coefficients sum to point4.
    /// </summary>
    public static Vector2[] ComputeBezierCoefs(Vector2 point1, Vector2 point2, Vector2 point3, Vector2 point4)
    {
        return new Vector2[4]
            {
                (-(point1) + 3 * point2 - 3 * point3 + point4), // a
                (3 * point1 - 6 * point2 + 3 * point3),     // b
                (-3 * point1 + 3 * point2),                     // c
                (point1)                                        // d
        };
    }

    #endregion

    #region intersections

    public static List<float> Compute2DLineIntersectionTimes(Vector2 L0, Vector2 L1, Vector2[] bezierCoefs)
    {
        // Builds the line through L0 and L1 as a·x + b·y + c = 0. For L0 (0,0) and L1 (1,0), this
        // gives a = 0, b = -1, c = 0, so the line is -y = 0.
        float a = L1.y - L0.y;
        float b = L0.x - L1.x;
        float c = L0.x * (L0.y - L1.y) + L0.y * (L1.x - L0.x);

        // Substituting x(t) and y(t) groups the terms by power of t. c joins only the constant
        // term, because d carries no t.
        return ComputeCubicRoots(new float[] {  a * bezierCoefs[0].x + b * bezierCoefs[0].y,
                                                a * bezierCoefs[1].x + b * bezierCoefs[1].y,
                                                a * bezierCoefs[2].x + b * bezierCoefs[2].y,
                                                a * bezierCoefs[3].x + b * bezierCoefs[3].y + c
                                            });
    }

    public static List<Vector2> Compute2DLineIntersectionPoints(Vector2 L0, Vector2 L1, Vector2[] bezierCoefs, bool infiniteLine)
    {
        List<Vector2> res = new List<Vector2>();

        // ComputeCubicRoots already returns only roots in 0..1.
        List<float> roots = Compute2DLineIntersectionTimes(L0, L1, bezierCoefs);
        int count = roots.Count;
        for (int i = 0; i < count; i++)
        {
            float t = roots[i];
            if (t >= 0 && t <= 1)
            {
                float t2 = t * t;
                float t3 = t2 * t;
                Vector2 pos;
                pos.x = bezierCoefs[0].x * t3 + bezierCoefs[1].x * t2 + bezierCoefs[2].x * t + bezierCoefs[3].x;
                pos.y = bezierCoefs[0].y * t3 + bezierCoefs[1].y * t2 + bezierCoefs[2].y * t + bezierCoefs[3].y;

                if (infiniteLine)
                {
                    res.Add(pos);
                }
                else
                {
                    // In segment mode, f is the fraction of the way from L0 to L1. It is taken
                    // from x, or from y when the line is vertical. The hit is kept only for 0 ≤ f
                    // ≤ 1.
                    float f;
                    if(L1.x - L0.x != 0)
                    {
                       f = (pos.x - L0.x) / (L1.x - L0.x);
                    }
                    else
                    {
                        f = (pos.y - L0.y) / (L1.y - L0.y);
                    }

                    if (f >= 0 && f <= 1)
                    {
                        res.Add(pos);
                    }
                }
            }
        }

        return res;
    }

    public class Intersection2DResult
    {
        public Vector2 Position;
        public Vector2 Normal;
    }

    public static List<Intersection2DResult> Compute2DLineIntersectionPointsAndNormals(Vector2 L0, Vector2 L1, Vector2[] bezierCoefs)
    {
        List<Intersection2DResult> res = new List<Intersection2DResult>();

        // No segment test is applied here, so hits anywhere on the infinite line are returned.
        List<float> intersectionTimes = Compute2DLineIntersectionTimes(L0, L1, bezierCoefs);
        int count = intersectionTimes.Count;
        for (int i = 0; i < count; i++)
        {
            Intersection2DResult intersection2DResult = new Intersection2DResult();
            intersection2DResult.Position = Get2DPositionFromTime(intersectionTimes[i], bezierCoefs);
            intersection2DResult.Normal = Get2DNormalFromTime(intersectionTimes[i], bezierCoefs, intersection2DResult.Position);
            res.Add(intersection2DResult);
        }

        return res;
    }

    #endregion

    #region various computation

    public static Vector2 Get2DPositionFromTime(float t, Vector2[] bezierCoefs)
    {
        float t2 = t * t;
        float t3 = t2 * t;

        return bezierCoefs[0] * t3 + bezierCoefs[1] * t2 + bezierCoefs[2] * t + bezierCoefs[3];
    }

    public static Vector2 Get2DTangentFromTime(float t, Vector2[] bezierCoefs)
    {
        float t2 = t * t;

        // This is the derivative 3a t² + 2b t + c, normalized. Unity returns zero when the
        // derivative is too small to normalize.
        return (3 * bezierCoefs[0] * t2 + 2 * bezierCoefs[1] * t + bezierCoefs[2]).normalized;
    }

    public static Vector2 Get2DNormalFromTime(float t, Vector2[] bezierCoefs)
    {
        Vector2 position = Get2DPositionFromTime(t, bezierCoefs);
        return Get2DNormalFromTime(t, bezierCoefs, position);
    }

    public static Vector2 Get2DNormalFromTime(float t, Vector2[] bezierCoefs, Vector2 currentPosition)
    {
        float nextT;
        // Steps forward by the epsilon unless t is within it of 1, and backward otherwise. dir is
        // then flipped so that it always points toward increasing t.
        bool advanceSign = t < 1 - _normalEpsilon;
        if (advanceSign)
        {
            nextT = t + _normalEpsilon;
        }
        else
        {
            nextT = t - _normalEpsilon;
        }

        Vector2 nextP = Get2DPositionFromTime(nextT, bezierCoefs);
        Vector3 p1 = new Vector3(currentPosition.x, 0, currentPosition.y);
        Vector3 p2 = new Vector3(nextP.x, 0, nextP.y);

        Vector3 dir;
        if (advanceSign)
        {
            dir = p2 - p1;
        }
        else
        {
            dir = p1 - p2;
        }

        dir.Normalize();
        // Crossing up with (dx, 0, dz) gives (dz, 0, -dx), which is the tangent turned a quarter
        // clockwise in 2D. A tangent of (1, 0) gives the normal (0, -1).
        Vector3 normal = Vector3.Cross(Vector3.up, dir);

        return new Vector2(normal.x, normal.z);
    }

    #endregion

    #region private methods

    private static readonly float _div3 = 1f / 3;
    private static readonly float _div9 = 1f / 9;
    private static readonly float _div54 = 1f / 54;

    private static readonly float _normalEpsilon = 1e-4f;


    private static List<float> ComputeCubicRoots(float[] bezierCoefs)
    {
        List<float> roots = new List<float>();

        float[] res = new float[3];

        // Exact zero tests step down to a quadratic and then to a linear equation. When the first
        // three coefficients are zero, the empty list is returned.
        if (bezierCoefs[0] == 0)
        {
            if (bezierCoefs[1] == 0)
            {
                if (bezierCoefs[2] == 0)
                {
                    return roots;
                }

                res[0] = -1 * (bezierCoefs[3] / bezierCoefs[2]);
                if (res[0] >= 0 && res[0] <= 1)
                {
                    roots.Add(res[0]);
                }
                return roots;
            }

            // This is the quadratic discriminant. When it is zero, the same root is added twice.
            float sqrt = bezierCoefs[2] * bezierCoefs[2] - 4 * bezierCoefs[1] * bezierCoefs[3];
            if (sqrt >= 0)
            {
                sqrt = Mathf.Sqrt(sqrt);
                res[0] = -1 * ((sqrt + bezierCoefs[2]) / (2 * bezierCoefs[1]));
                res[1] = (sqrt - bezierCoefs[2]) / (2 * bezierCoefs[1]);
                for (int i = 0; i < 2; i++)
                {
                    if (res[i] >= 0 && res[i] <= 1)
                    {
                        roots.Add(res[i]);
                    }
                }
            }
            return roots;
        }

        // Dividing by the leading coefficient gives the monic form t³ + p t² + q t + r. p3 and q2
        // below are the usual Q and R, and det = Q³ + R².
        float normalizedA = 1 / bezierCoefs[0];
        float p = bezierCoefs[1] * normalizedA;
        float q = bezierCoefs[2] * normalizedA;
        float r = bezierCoefs[3] * normalizedA;

        float p3 = (3 * q - p * p) * _div9;
        float q2 = (9 * p * q - 27 * r - 2 * p * p * p) * _div54;
        float det = p3 * p3 * p3 + q2 * q2;

        if (det >= 0)
        {
            float sqrt = Mathf.Sqrt(det);
            // Mathf.Pow gives NaN for a negative base, so the cube root is taken of the absolute
            // value and the sign is restored.
            float cbrt1 = Mathf.Sign(q2 + sqrt) * Mathf.Pow(Mathf.Abs(q2 + sqrt), _div3);
            float cbrt2 = Mathf.Sign(q2 - sqrt) * Mathf.Pow(Mathf.Abs(q2 - sqrt), _div3);

            res[0] = -p * _div3 + (cbrt1 + cbrt2);
            // When the imaginary part of the other two roots is nonzero, they are complex. They
            // are set to -1 so that the 0..1 filter drops them; otherwise they form a repeated
            // real root.
            if (Mathf.Abs(Mathf.Sqrt(3) * (cbrt1 - cbrt2) * 0.5f) != 0)
            {
                res[1] = -1;
                res[2] = -1;
            }
            else
            {
                res[1] = -p * _div3 - (cbrt1 + cbrt2) * 0.5f;
                res[2] = res[1];
            }
        }
        else
        {
            // A negative det means three real roots, found by the trigonometric method. For t³ -
            // 1.5t² + 0.5t, this gives fi = π/2 and prefix ≈ 0.577, and the roots come out as 1, 0
            // and 0.5.
            float fi = Mathf.Acos(q2 / Mathf.Sqrt(-p3 * p3 * p3));
            float prefix = 2 * Mathf.Sqrt(-p3);

            res[0] = prefix * Mathf.Cos(fi * _div3) - p * _div3;
            res[1] = prefix * Mathf.Cos((fi + Mathf.PI * 2) * _div3) - p * _div3;
            res[2] = prefix * Mathf.Cos((fi + Mathf.PI * 4) * _div3) - p * _div3;
        }

        for (int i = 0; i < 3; i++)
        {
            if (res[i] >= 0 && res[i] <= 1)
            {
                roots.Add(res[i]);
            }
        }

        return roots;
    }

    #endregion
}
