/*
 * A cubic Bezier segment built from four 3D control points. The constructor converts the points to
 * polynomial coefficients once, so position and tangent become cheap polynomial evaluations.
 * Length comes from summing chords, nearest time from projecting onto sampled chords, and ray
 * crossing from bisection. Line intersections work in the XZ plane through CubicBezierHelper,
 * using 2D coefficients cached on first use.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class SerializableBezier
{
    [SerializeField, HideInInspector]
    Vector3 _p1;
    [SerializeField, HideInInspector]
    Vector3 _p2;
    [SerializeField, HideInInspector]
    Vector3 _p3;
    [SerializeField, HideInInspector]
    Vector3 _p4;

    /// <summary>
    /// These are power-basis coefficients: B(t) = coef1·t³ + coef2·t² + coef3·t + p1, and coef13
    /// and coef22 are the derivative's coefficients 3·coef1 and 2·coef2.
    /// </summary>
    [SerializeField, HideInInspector]
    Vector3 _coef1;
    [SerializeField, HideInInspector]
    Vector3 _coef2;
    [SerializeField, HideInInspector]
    Vector3 _coef3;

    [SerializeField, HideInInspector]
    Vector3 _coef13;
    [SerializeField, HideInInspector]
    Vector3 _coef22;

    /// <summary>
    /// This field has no SerializeField, so Unity does not save it; it is rebuilt on the first 2D
    /// query.
    /// </summary>
    Vector2[] _2dBezierCoefs;

    public Vector3 P1
    {
        get { return _p1; }
    }

    public Vector3 P2
    {
        get { return _p2; }
    }

    public Vector3 P3
    {
        get { return _p3; }
    }

    public Vector3 P4
    {
        get { return _p4; }
    }

    public SerializableBezier(Vector3 p1, Vector3 p2, Vector3 p3, Vector3 p4)
    {
        _p1 = p1;
        _p2 = p2;
        _p3 = p3;
        _p4 = p4;

        Vector3 p1Mul3 = _p1 * 3.0f;
        Vector3 p2Mul3 = _p2 * 3.0f;
        Vector3 p3Mul3 = _p3 * 3.0f;

        // Example: with points (0,0,0), (1,0,0), (2,0,0) and (3,0,0), coef1 = 3-6+3-0 = 0, coef2 =
        // 6-6+0 = 0 and coef3 = 3, giving B(t) = (3t,0,0).
        _coef1 = _p4 - p3Mul3 + p2Mul3 - _p1;
        _coef2 = p3Mul3 - _p2 * 6.0f + p1Mul3;
        _coef3 = p2Mul3 - p1Mul3;

        _coef13 = _coef1 * 3.0f;
        _coef22 = _coef2 * 2.0f;
    }

    public Vector3 GetPosition(float time)
    {
        float timeSquare = time * time;
        // At t = 0 this returns p1, and at t = 1 the coefficients sum with p1 to exactly p4.
        return _coef1 * (timeSquare * time) + _coef2 * timeSquare + _coef3 * time + _p1;
    }

    public Vector3 GetTangent(float time)
    {
        // A zero derivative normalizes to the zero vector in Unity.
        return (_coef13 * (time * time) + time * _coef22 + _coef3).normalized;
    }

    /// <summary>
    /// Give you a fast approximative lenght of the bezier segment. (less the 1% of error with 10 iterations)
    /// </summary>
    public float FastComputeLength(int iterationCount)
    {
        float length = 0.0f;
                
        Vector3 previousPosition = GetPosition(0.0f);
        // The curve is approximated by iterationCount equal-time chords; the straight-line example
        // with 10 iterations gives chords of 0.3 and a length of 3. An iterationCount of 0 skips
        // the loop and returns 0.
        float timeIncrement = 1.0f / iterationCount;
        float t = timeIncrement;

        for (int i = 0; i < iterationCount; ++i)
        {
            Vector3 currentPosition = GetPosition(t);
            length += (currentPosition - previousPosition).magnitude;
            previousPosition = currentPosition;

            t += timeIncrement;
        }

        return length;
    }

    public float FastComputeNearestTime(Vector3 point, out float squaredDistance, int iterationCount = 20)
    {
        // Fast calculation: we check iterationCount intervals and we look for the minimum.
        float            result               = 0;
        float            outSquaredDistance   = float.MaxValue;
        float            previousTime         = 0;
        Vector3          previousPoint        = GetPosition(previousTime);
        // The points are sampled at t = i/(iterationCount-1), so the default of 20 gives 19
        // chords. With an iterationCount of 1 or less nothing is sampled, 0 is returned and the
        // distance stays float.MaxValue.
        float            intervals            = (float)(iterationCount - 1);
        for (int intervalIndex = 1; intervalIndex < iterationCount; ++intervalIndex)
        {
            float   currentTime     = intervalIndex / intervals;
            Vector3 currentPoint    = GetPosition(currentTime);
            Vector3 invDirection    = currentPoint - previousPoint;
            float   invMagnitude    = 1.0f / invDirection.magnitude;
            Vector3 dirNormalized   = invDirection * invMagnitude;
            float   dirDotPoint     = Vector3.Dot(dirNormalized, point) - Vector3.Dot(dirNormalized, previousPoint);
            // To have the t approximation, interpolate previous time with current.
            float       approxTime          = Mathf.Lerp(previousTime, currentTime, dirDotPoint * invMagnitude);
            Vector3     approxPoint         = GetPosition(approxTime);
            Vector3     projectDir          = approxPoint - point;
            float       approxSqrDistance   = projectDir.sqrMagnitude;
            if (approxSqrDistance < outSquaredDistance)
            {
                outSquaredDistance  = approxSqrDistance;
                result              = approxTime;
            }
            previousPoint       = currentPoint;
            previousTime        = currentTime;
        }

        // Output
        squaredDistance = outSquaredDistance;
        return result;
    }

    public float FastComputeSegmentIntersectionTime(Vector3 point, Vector3 origin, Vector3 upVec, int iterationCount = 20)
    {
        float tMin = 0.0f;
        float tMax = 1.0f;
        float dot = 0.0f;

        // This bisects on t from 0.5. The sign of upVec·(v1×v2) says which side of the
        // origin-to-point ray the sample lies on, so it finds a crossing when that sign changes
        // once along the curve. The default 20 gives 19 halvings.
        Vector3 v2 = (point - origin);
        v2.Normalize();

        float t = 0.5f;

        for (int i = 1; i < iterationCount; i++)
        {
            Vector3 v1 = (GetPosition(t) - origin);
            v1.Normalize();

            Vector3 v3 = Vector3.Cross(v1, v2);
            dot = Vector3.Dot(upVec, v3);

            // A negative dot moves the upper bound and a positive one the lower; an exact zero is
            // a hit and stops early.
            if (dot < 0.0f)
            {
                tMax = t;
            }
            else if (dot > 0.0f)
            {
                tMin = t;
            }
            else
            {
                break;
            }

            t = tMin + (tMax - tMin) * 0.5f;
        }

        return t;
    }

    public List<Vector2> Compute2DLineIntersectionPoints(Vector2 L0, Vector2 L1, bool infiniteLine)
    {
        // The 2D queries drop y and work on x and z.
        Vector2[] coefs = Get2DBezierCoefs();

        return CubicBezierHelper.Compute2DLineIntersectionPoints(L0, L1, coefs, infiniteLine);
    }

    /// <summary>   Computes the line and bezier 2d intersection points and normal. </summary>
    /// <param name="L0">   The line start point. </param>
    /// <param name="L1">   The line end point. </param>
    public List<CubicBezierHelper.Intersection2DResult> Compute2DLineIntersectionPointsAndNormals(Vector2 L0, Vector2 L1)
    {
        return CubicBezierHelper.Compute2DLineIntersectionPointsAndNormals(L0, L1, Get2DBezierCoefs());
    }

    private Vector2 GetVectorWithoutY(Vector3 v)
    {
        return new Vector2(v.x, v.z);
    }

    private Vector2[] Get2DBezierCoefs()
    {
        // The control points have no setters, so the cached coefficients stay valid once computed.
        if (null == _2dBezierCoefs)
        {
            _2dBezierCoefs = CubicBezierHelper.ComputeBezierCoefs(GetVectorWithoutY(_p1)
                                                                , GetVectorWithoutY(_p2)
                                                                , GetVectorWithoutY(_p3)
                                                                , GetVectorWithoutY(_p4) );
        }

        return _2dBezierCoefs;
    }
}
