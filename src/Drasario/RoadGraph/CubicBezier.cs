/*
 * Represents one cubic Bézier segment as four serialized control points, with a cache of
 * power-basis coefficients so positions and unit tangents are evaluated as a polynomial in t. Only
 * the constructor, SetTangents and Split fill that cache, and it is not serialized.
 * GetPointByParameter, GetDerivate and the curvature methods read the control points directly. On
 * top of evaluation it offers chord-sampled arc-length conversions, nearest-point search, local
 * frames for bending points along the curve, De Casteljau splitting, per-axis root finding and a
 * control-point bounding box.
 */
using Drasario.Common;

namespace Drasario.RoadGraph
{
    using UnityEngine;

    [System.Serializable]
    public struct CubicBezier
    {
        [SerializeField]
        Vector3 _p1;

        [SerializeField]
        Vector3 _p2;

        [SerializeField]
        Vector3 _p3;

        [SerializeField]
        Vector3 _p4;

        /// <summary>
        /// Power-basis cache: GetPosition(t) = _coef1·t³ + _coef2·t² + _coef3·t + _p1, where _coef1
        /// = -P1+3P2-3P3+P4, _coef2 = 3P1-6P2+3P3 and _coef3 = 3P2-3P1; _coef13 and _coef22 are the
        /// derivative's t² and t terms.
        /// </summary>
        Vector3 _coef1;
        Vector3 _coef2;
        Vector3 _coef3;
        Vector3 _coef13;
        Vector3 _coef22;

        public Vector3 P1 => _p1;
        public Vector3 P2 => _p2;
        public Vector3 P3 => _p3;
        public Vector3 P4 => _p4;

        public Vector3 Coef1 => _coef1;
        public Vector3 Coef2 => _coef2;
        public Vector3 Coef3 => _coef3;

        /// <summary>
        /// The cache is computed inline with the same formulas as UpdateCoefficients; keep the two
        /// identical, or curves built here and by SetTangents or Split evaluate differently.
        /// </summary>
        public CubicBezier(Vector3 p1, Vector3 p2, Vector3 p3, Vector3 p4)
        {
            _p1 = p1;
            _p2 = p2;
            _p3 = p3;
            _p4 = p4;

            Vector3 p1X3 = _p1 * 3f;
            Vector3 p2X3 = _p2 * 3f;
            Vector3 p3X3 = _p3 * 3f;

            _coef1 = p2X3 + -_p1 + _p4 + -p3X3;
            _coef2 = p3X3 + p2X3 * -2f + p1X3; 
            _coef3 = p2X3 - p1X3;
            
            _coef13 = _coef1 * 3f;
            _coef22 = _coef2 * 2f;
        }

        /// <summary>
        /// Any code writing _p1.._p4 directly must call this afterwards. Example: P1..P4 = (0,0,0),
        /// (1,0,0), (2,0,0), (3,0,0) give _coef1 = _coef2 = 0 and _coef3 = (3,0,0), so
        /// GetPosition(t) = (3t,0,0).
        /// </summary>
        void UpdateCoefficients()
        {
			Vector3 p1X3 = _p1 * 3f;
			Vector3 p2X3 = _p2 * 3f;
			Vector3 p3X3 = _p3 * 3f;

			_coef1 = p2X3 + -_p1 + _p4 + -p3X3;
			_coef2 = p3X3 + p2X3 * -2f + p1X3;
			_coef3 = p2X3 - p1X3;

			_coef13 = _coef1 * 3f;
			_coef22 = _coef2 * 2f;
        }

        /// <summary>
        /// Handles are offsets from their own end point, so endTangent is measured from _p4, not
        /// from the start; end points stay as they are.
        /// </summary>
        public void SetTangents(Vector3 startTangent, Vector3 endTangent)
        {
            _p2 = _p1 + startTangent;
            _p3 = _p4 + endTangent;

            UpdateCoefficients();
        }

        /// <summary>
        /// t is not clamped, so values outside [0,1] extrapolate the curve.
        /// </summary>
        public Vector3 GetPosition(float time)
        {
            float time2 = time * time;

            return ( _coef1 * (time2 * time) + _coef2 * time2 + _coef3 * time + _p1 );
        }

        /// <summary>
        /// At t=0 the derivative is _coef3 = 3(P2-P1), so a handle sitting on its end point gives
        /// Vector3.zero after normalization.
        /// </summary>
        public Vector3 GetTangent(float time)
        {
            return ( _coef13 * (time * time) + time * _coef22 + _coef3 ).normalized;
        }

        public void GetTransform(ref Matrix4x4 matrix, float time)
        {
            var tangent = GetTangent(time);
            var position = GetPosition(time);
            
            matrix.SetLookAt(tangent, position);
        }

        public Matrix4x4 GetTransform(float time)
        {
            Matrix4x4 t = Matrix4x4.identity;
			GetTransform(ref t, time);

            return t;
		}

        /// <summary>
        /// Maps z in [0, zLength] linearly to t, drops z, and places the remaining x,y offset with
        /// the frame at t. Example: (1,0,5) with zLength 10 becomes
        /// GetTransform(0.5).MultiplyPoint((1,0,0)). zLength must be nonzero.
        /// </summary>
        public Vector3 DeformPointZAxis(Vector3 point, float zLength)
        {
            float time = point.z / zLength;
            point.z = 0f;

            return GetTransform(time).MultiplyPoint(point);
        }

        /// <summary>
        /// Sums iterationCount-1 chords between evenly spaced samples, both ends included: 3
        /// samples t = 0, 0.5, 1 and two chords; 1 or less returns 0. Chords never exceed the
        /// curve, so the result approaches the true length from below.
        /// </summary>
        public float ComputeLength(int iterationCount)
        {
            float length = 0f;
            Vector3 lastPoint = GetPosition(0);

            for (int i = 1; i < iterationCount; ++i)
            {
                float time = i / (iterationCount - 1.0f);
                Vector3 point = GetPosition(time);

                length += (point - lastPoint).magnitude;

                lastPoint = point;
            }

            return length;
        }

        /// <summary>
        /// Length of the curve projected onto XZ, since y is zeroed on every sample; it uses
        /// iterationCount chords and time reaches 1 only up to float rounding of the repeated
        /// additions.
        /// </summary>
        public float ComputeLengthYAxis(int iterationCount)
        {
            float length = 0f;
            Vector3 lastPoint = GetPosition(0);
            lastPoint.y = 0f;
            float step = 1.0f / iterationCount;
            float time = step;

            for (int i = 0; i < iterationCount; ++i)
            {
                Vector3 point = GetPosition(time);
                point.y = 0f;

                length += (point - lastPoint).magnitude;

                lastPoint = point;
                time += step;
            }

            return length;
        }

        /// <summary>
        /// Arc length from t=0 to time over the same chords as ComputeLength; a time past 1 returns
        /// the full sampled length.
        /// </summary>
        public float ComputeTimeToLength(float time, int iterationCount)
        {
            float length = 0f;
            Vector3 lastPoint = GetPosition(0f);
            float step = 1.0f / (iterationCount - 1);

            for (int i = 1; i < iterationCount; ++i)
            {
                float curTime = i * step;
                Vector3 point = GetPosition(curTime);
                float pointLength = (point - lastPoint).magnitude;
                float newLength = length + pointLength;

                if (curTime >= time)
                {
                    // Fraction of the chord past the target. Example: iterationCount 11 (step
                    // 0.1), time 0.25: at curTime 0.3, t = 0.5, the midpoint of the lengths at 0.2
                    // and 0.3. Mathf.Lerp clamps, so time ≤ 0 returns 0.
                    float t = (curTime - time) / step;
                    return Mathf.Lerp(newLength, length, t);
                }

                length = newLength;
                lastPoint = point;
            }

            return length;
        }

        /// <summary>
        /// Inverse of ComputeTimeToLength: walks chords until the running length first exceeds
        /// length, then moves into that chord by the share still needed; a length at or beyond the
        /// sampled total returns 1.
        /// </summary>
        public float ComputeLengthToTime(float length, int iterationCount)
        {
            if (length <= 0f)
            {
                return 0f;
            }

            float step = 1.0f / (iterationCount - 1);
            float time = 0f;
            Vector3 lastPoint = GetPosition(0f);
            float curLength = 0f;

            for (int i = 1; i < iterationCount; ++i)
            {
                float newTime = time + step;
                Vector3 point = GetPosition(newTime);
                float pointLength = (point - lastPoint).magnitude;
                float newLength = curLength + pointLength;

                if (newLength > length)
                {
                    // Example: unit chords with step 0.1 and length 2.5: the third chord ends at
                    // 3, curLength is 2, r = 0.5, so the result is 0.2 + 0.05 = 0.25.
                    float r = (length - curLength) / pointLength;
                    time += r * step;
                    return time;
                }

                lastPoint = point;
                time = newTime;
                curLength = newLength;
            }

            return 1f;
        }

        /// <summary>
        /// For each chord, projects point onto the chord line, converts the projection to a time
        /// within that chord, and scores the real curve position there; the smallest squared
        /// distance wins, and length reports the chord arc length to that candidate. Mathf.Lerp
        /// clamps the fraction, so candidates stay within their chord's time span.
        /// </summary>
        public float ComputeNearestTime(Vector3 point, out float squaredDistance, out float length, int iterationCount = 20)
        {
            float finalTime = 0f;
            float finalSquaredDistance = float.MaxValue;
            float lastTime = 0f;
            float lastArcLength = 0f;
            float nextArcLength = 0f;
            length = 0f;
            Vector3 lastPosition = GetPosition(lastTime);
            float step = 1.0f / (iterationCount - 1f);

            for (int i = 1; i < iterationCount; ++i)
            {
                float time = i * step;
                Vector3 position = GetPosition(time);

                Vector3 localLength = position - lastPosition;
                float lengthBetweenBezierPoint = localLength.magnitude;
                float invLengthBetweenBezierPoint = 1f / lengthBetweenBezierPoint;
                // lastArcLength holds the accumulated arc length, and
                // nextArcLength is the arc length at the end of this chord.
                nextArcLength = lastArcLength + lengthBetweenBezierPoint;

                Vector3 localLengthNormalized = localLength * invLengthBetweenBezierPoint;
                // Signed distance along the chord from lastPosition to the projection of point;
                // negative before the chord, larger than the chord length past it.
                float distanceToLastPoint = Vector3.Dot(localLengthNormalized, point) - Vector3.Dot(localLengthNormalized, lastPosition);


                // The resulted distance is how far we are from the lastPosition going toward the wanted position
                // So we have to convert distanceToLast to the actual time in the bezier
                float localTime = Mathf.Lerp(lastTime, time, distanceToLastPoint * invLengthBetweenBezierPoint);

                // Example: a chord from t=0.2 to 0.3 of length 4 with the projection 1 unit in
                // gives localTime 0.225.
                float finalSDistance = (GetPosition(localTime) - point).sqrMagnitude;

                if (finalSDistance < finalSquaredDistance)
                {
                    finalSquaredDistance = finalSDistance;
                    finalTime = localTime;
                    length = Mathf.Lerp(lastArcLength, nextArcLength, distanceToLastPoint * invLengthBetweenBezierPoint);
                }


                lastPosition = position;
                lastTime = time;
                lastArcLength = nextArcLength;
            }

            squaredDistance = finalSquaredDistance;
            return finalTime;
        }

        /// <summary>
        /// Same polynomial as GetPosition (a, b, c equal _coef3, _coef2, _coef1), rebuilt from the
        /// control points each call, so it does not depend on the cache.
        /// </summary>
        public Vector3 GetPointByParameter(float t)
        {
            Vector3 a = 3 * (_p2 - _p1);
            Vector3 b = 3 * (_p3 - _p2) - a;
            Vector3 c = _p4 - _p1 - a - b;

            return c * (t * t * t) + b * (t * t) + a * t + _p1;
        }

        /// <summary>
        /// Unnormalized derivative from the Bernstein basis derivatives; its length is the speed
        /// the curvature methods need. At t=0 it is 3(P2-P1).
        /// </summary>
        public Vector3 GetDerivate(float t)
        {
            float dt2 = t * t;
            float d1 = -3 + 6 * t - 3 * dt2;
            float d2 = 3 - 12 * t + 9 * dt2;
            float d3 = 6 * t - 9 * dt2;
            float d4 = 3 * dt2;

            return _p1 * d1 + _p2 * d2 + _p3 * d3 + _p4 * d4;
        }

        public Vector3 GetSecondDerivate(float t)
        {
            float d1 = 6 - 6 * t;
            float d2 = -12 + 18 * t;
            float d3 = 6 - 18 * t;
            float d4 = 6 * t;

            return _p1 * d1 + _p2 * d2 + _p3 * d3 + _p4 * d4;
        }

        /// <summary>
        /// Signed radius in XZ, (x'²+z'²)^1.5 / (x'z''-x''z'). A straight stretch makes v2 zero, so
        /// the division gives infinity, or NaN when the speed is also zero. The sign is opposite to
        /// GetCurvature2D.
        /// </summary>
        public float GetCurvatureRadiusXZ(float t)
        {
            Vector3 derivate = GetDerivate(t);
            Vector3 secondDerivate = GetSecondDerivate(t);

            float v1 = Mathf.Sqrt(Mathf.Pow(derivate.x * derivate.x + derivate.z * derivate.z, 3f));
            float v2 = derivate.x * secondDerivate.z - secondDerivate.x * derivate.z;
            
            return  v1 / v2;
        }

        /// <summary>
        /// |r'×r''|/|r'|³, signed by the cross product's y component, which equals GetCurvature2D's
        /// numerator, so both share a sign convention; near-zero speed returns 0.
        /// </summary>
        public float GetCurvature3D(float t)
        {
            Vector3 drivate = GetDerivate(t);
            Vector3 secondDerivate = GetSecondDerivate(t);

            Vector3 derivativesCross = Vector3.Cross(drivate, secondDerivate);
            
            int vSign = derivativesCross.y < 0f ? -1 : 1;
            float v1 = derivativesCross.magnitude;
            float v2 = Mathf.Pow(drivate.magnitude, 3f);
            
            if (!Mathf.Approximately(0, v2))
            {
                return vSign * v1 / v2;
            }

            return 0f;
        }

        /// <summary>
        /// Signed curvature of the XZ projection, ignoring y: a circle of radius 2 gives magnitude
        /// 0.5. Near-zero horizontal speed returns 0.
        /// </summary>
        public float GetCurvature2D(float t)
        {
            Vector3 dp = GetDerivate(t);
            Vector3 dpp = GetSecondDerivate(t);
           
            float upper =
                dp.z * dpp.x- dp.x * dpp.z ;

            float lower = Mathf.Pow(Mathf.Sqrt(dp.x * dp.x + dp.z * dp.z), 3f);

            if (!Mathf.Approximately(lower, 0f))
            {
                return upper / lower;
            }
            
            return 0f;
        }

        /// <summary>
        /// De Casteljau split at t, with d = t-1, so -d = 1-t. c[0] covers [0,t] and c[1] covers
        /// [t,1]. Cached coefficients are recomputed for both halves.
        /// </summary>
        public CubicBezier[] Split(float t)
        {
            var tSquare = t * t;
            var d = t - 1f;
            var dSquare = d * d;
            
            CubicBezier[] c = new CubicBezier[2];
        
            // new CubicBezier() leaves every field zero, so after writing the control points
            // UpdateCoefficients is required.
            c[0] = new CubicBezier();
            c[0]._p1 = _p1;
            // Example t=0.5 (d=-0.5): c[0]._p2 = 0.5·P2 + 0.5·P1, the midpoint of the first
            // handle.
            c[0]._p2 = (t * _p2) - (d * _p1);
            c[0]._p3 = (tSquare * _p3) - (2f * t * d * _p2) + (dSquare * _p1);
            c[0]._p4 = (tSquare * t * _p4) - (3f * tSquare * d * _p3) + (3f * t * dSquare * _p2) - (dSquare * d * _p1);
            c[0].UpdateCoefficients();

            c[1] = new CubicBezier();
            c[1]._p1 = c[0]._p4;
            c[1]._p2 = (tSquare * _p4) - (2f * t * d * _p3) + (dSquare * _p2);
            c[1]._p3 = (t * _p4) - (d * _p3);
            c[1]._p4 = _p4;
            c[1].UpdateCoefficients();
        
            return c;
        }
    
        /// <summary>
        /// For each axis i, finds t in [0,1] where that coordinate of the curve is zero; a, b, c, d
        /// are its t², t, constant and t³ coefficients. root[k][i] is the k-th root on axis i, and
        /// -1 marks an empty slot or a root outside [0,1].
        /// </summary>
        public Vector3[] ComputeRoots()
        {
            Vector3[] root = new Vector3[3];
        
            for (int i = 0; i < 3; i++)
            {
                float a = (3 * _p1[i]) - (6 * _p2[i]) + (3 * _p3[i]);
                float b = (-3 * _p1[i]) + (3 * _p2[i]);
                float c = _p1[i];
                float d = (-_p1[i]) + (3 * _p2[i]) - (3 * _p3[i]) + _p4[i];
            
                if (EqualsWithEpsilon(d, 0f, 0.0001f))
                {
                    if (EqualsWithEpsilon(a, 0f, 0.0001f))
                    {
                        if (EqualsWithEpsilon(b, 0f, 0.0001f))
                        {
                            root[0][i] = root[1][i] = root[2][i] = -1f;
                        }
                        else
                        {
                            //First Degree
                            float root1 = -c / b;
                            // The chained assignment writes root1 to every slot; the next two
                            // lines reset slots 1 and 2, leaving the linear root only in slot 0.
                            root[0][i] = root[1][i] = root[2][i] = root[2][i] = AcceptT(root1) ? root1 : -1f;
                            root[1][i] = -1f;
                            root[2][i] = -1f;
                        }
                    }
                    else
                    {
                        //Second Degree Resolution
                        float delta = Mathf.Sqrt(b * b - 4 * a * c);
                        float denominator = 2 * a;
                        float root1 = (-b - delta) / denominator;
                        float root2 = (-b + delta) / denominator;
                        root[0][i] = AcceptT(root1) ? root1 : -1;
                        root[1][i] = AcceptT(root2) ? root2 : -1;
                        root[2][i] = -1f;
                    }
                }
                else // 3rd Degree Resolution
                {
                    a = a / d;
                    b = b / d;
                    c = c / d;
                
                    //Compute p,q, r, s & t
                    float p = (3 * b - a * a) / 3 / 3;
                    float q = (2 * a * a * a - 9 * a * b + 27 * c) / 27;
                    float r = q / 2;
                    float s = r * r + p * p * p;
                    float t = a / 3;
                    float root1, root2, root3;
                
                    if (s < 0f)
                    {
                        float f = -p;
                        float f_2 = Mathf.Sqrt(f * f * f);
                        // Clamp keeps Acos in its domain when rounding pushes the ratio past ±1;
                        // the cube root of f^1.5 below is √f, and 2√f·cos((θ+2πk)/3) gives the
                        // three roots.
                        float theta = Mathf.Acos(Mathf.Clamp(-q / (2f * f_2), -1f, 1f));

                        float fsqrt = ComputeRealCubeRoot(f_2);
                        float rt2Of2mulfsqrt = 2f * fsqrt;

                        root1 = rt2Of2mulfsqrt * Mathf.Cos(theta / 3f) - t;
                        root2 = rt2Of2mulfsqrt * Mathf.Cos((theta + 2f * Mathf.PI) / 3f) - t;
                        root3 = rt2Of2mulfsqrt * Mathf.Cos((theta + 4f * Mathf.PI) / 3f) - t;
                        root[0][i] = AcceptT(root1) ? root1 : -1f;
                        root[1][i] = AcceptT(root2) ? root2 : -1f;
                        root[2][i] = AcceptT(root3) ? root3 : -1f;
                    }
                    else if (s == 0f)
                    {
                        // s == 0 is an exact float test; with u the real cube root of -q/2, the
                        // roots are 2u and -u before the shift.
                        float delta3Root = (r < 0f) ? ComputeRealCubeRoot(-r) : -ComputeRealCubeRoot(r);
                        root1 = 2f * delta3Root - t;
                        root2 = -(delta3Root) - t;
                        root[0][i] = AcceptT(root1) ? root1 : -1f;
                        root[1][i] = AcceptT(root2) ? root2 : -1f;
                        root[2][i] = -1f;
                    }
                    else
                    {
                        float sSqrt = Mathf.Sqrt(s);
                        float t1 = ComputeRealCubeRoot(sSqrt - r);
                        float t2 = ComputeRealCubeRoot(sSqrt + r);
                        root1 = t1 - t2 - t;
                        root[0][i] = AcceptT(root1) ? root1 : -1f;
                        root[1][i] = -1f;
                        root[2][i] = -1f;
                    }
                }
            }

            return root;
        }
    
        /// <summary>
        /// The curve lies in the convex hull of its control points, so this box encloses it but can
        /// be larger than the curve itself.
        /// </summary>
        public Bounds ComputeBounds()
        {
            Bounds bounds = new Bounds(_p1, Vector3.zero);
       
            bounds.Encapsulate(_p2);
            bounds.Encapsulate(_p3);
            bounds.Encapsulate(_p4);

            return bounds;
        }
    
        bool EqualsWithEpsilon(float a, float b, float epsilon)
        {
            return Mathf.Abs(a - b) <= epsilon;
        }

        bool AcceptT(float t)
        {
            return t >= 0 && t <= 1;
        }

        /// <summary>
        /// Mathf.Pow gives NaN for a negative base with exponent 1/3, so the sign is taken out and
        /// restored: -8 gives -2.
        /// </summary>
        float ComputeRealCubeRoot(float v)
        {
            if (v < 0)
            {
                return -Mathf.Pow(-v, 1.0f / 3.0f);
            }

            return Mathf.Pow(v, 1.0f / 3.0f);
        }
    }
}
