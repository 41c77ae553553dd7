using UnityEngine;

namespace Drasario.Common {
    /// <summary>
    /// Cubic Bezier curve between P1 and P4 with control points P2 and P3. Polynomial coefficients
    /// are cached at construction, so a default-constructed value has zero coefficients and
    /// evaluates to the origin.
    /// </summary>
    public struct Bezier {
        private Vector3 _p1, _p2, _p3, _p4;
        private Vector3 _coef1, _coef2, _coef3, _coef13, _coef22;

        public Vector3 P1 { get { return _p1; } }
        public Vector3 P2 { get { return _p2; } }
        public Vector3 P3 { get { return _p3; } }
        public Vector3 P4 { get { return _p4; } }
        public Bezier(Vector3 p1, Vector3 p2, Vector3 p3, Vector3 p4) {
            _p1 = p1;
            _p2 = p2;
            _p3 = p3;
            _p4 = p4;
            Vector3 p1x3 = p1 * 3.0f;
            Vector3 p2x3 = p2 * 3.0f;
            Vector3 p3x3 = p3 * 3.0f;
            // Power-basis form: position(t) = coef1*t^3 + coef2*t^2 + coef3*t + p1, so each
            // evaluation costs a few multiplies instead of the Bernstein weights.
            _coef1 = p4 - p3x3 + p2x3 - _p1;
            _coef2 = p3x3 - p2 * 6.0f + p1x3;
            _coef3 = p2x3 - p1x3;
            // Pre-scaled for the derivative 3*coef1*t^2 + 2*coef2*t + coef3 used by GetTangent.
            _coef13 = _coef1 * 3.0f;
            _coef22 = _coef2 * 2.0f;
        }

        /// <summary>
        /// Compute the position from the time parameters.
        /// </summary>
        public Vector3 GetPosition(float time) {
            float tt = time * time;
            return ((_coef1 * (tt * time)) + (_coef2 * tt) + (_coef3 * time) + _p1);
        }

        /// <summary>
        /// Compute the tangent vector from the time parameter.
        /// </summary>
        public Vector3 GetTangent(float time) {
            // Normalized, so a zero derivative (coincident control points at an end) yields a zero
            // vector rather than a direction.
            return ((_coef13 * (time * time)) + (time * _coef22) + _coef3).normalized;
        }

        /// <summary>
        /// Build a transformation matrix at a given time
        /// </summary>
        public void GetTransform(ref Matrix4x4 matrix, float time) {
            Vector3 tangent = GetTangent(time);
            Vector3 position = GetPosition(time);
            // The matrix's translation comes from the position and its forward axis from the
            // tangent, in that argument order.
            matrix.SetLookAt(tangent, position);
        }

        /// <summary>
        /// Compute the transformation matrix at a given time
        /// </summary>
        public Matrix4x4 GetTransform(float time) {
            var result = Matrix4x4.identity;
            GetTransform(ref result, time);
            return result;
        }

        /// <summary>
        /// Compute the length of the curve with some rough approximation.
        /// </summary>
        public float ComputeLength(int iterationCount) {
            float result = 0.0f;
            Vector3 prevPos = GetPosition(0.0f);
            // Sums chord lengths over iterationCount equal steps of t; more steps approach the
            // true length from below. A count of zero divides by zero.
            float reciprocaliterationCount = 1.0f / iterationCount;
            float time = reciprocaliterationCount;
            for (int i = 0; i < iterationCount; i++) {
                Vector3 pos = GetPosition(time);
                result += (pos - prevPos).magnitude;
                prevPos = pos;
                time += reciprocaliterationCount;
            }
            return result;
        }

        /// <summary>
        /// Compute the nearest point on this curve from another given point.
        /// </summary>
        public float ComputeNearestTime(Vector3 point, out float squaredDistance, int iterationCount = 20) {
            // Init.
            float resultTime = 0.0f;
            float minSqrDistance = 0.0f;
            float time = 0.0f;
            Vector3 prevPosition = GetPosition(time);

            // Samples iterationCount points including both ends, so iterationCount must be at
            // least 2; with 2 there is a single segment from t=0 to t=1.
            float reciprocaliterationCountMinusOne = 1.0f / (iterationCount - 1.0f);
            for (int i = 1; i < iterationCount; ++i) {
                float currTime = i * reciprocaliterationCountMinusOne;

                // Current position.
                Vector3 currPosition = GetPosition(currTime);

                // Tangent between the two current path points.
                Vector3 localTangent = currPosition - prevPosition;
                // Coincident consecutive samples give an infinite inverse and a NaN candidate
                // time.
                float distInv = 1.0f / localTangent.magnitude;
                Vector3 normalizedTangent = localTangent * distInv;

                // Compute the projection factor (distance used to interpolate points).
                float dist = Vector3.Dot(normalizedTangent, point) - Vector3.Dot(normalizedTangent, prevPosition);

                // Limit clamped to [t1, t2]
                float clampTime = Mathf.Lerp(time, currTime, dist * distInv);

                // Project the point on the current tangent (line segment), and compute it's distance from the original one.
                Vector3 pointOnCurve = GetPosition(clampTime);
                float sqrDistance = (pointOnCurve - point).sqrMagnitude;
                // The first segment always seeds the minimum, since minSqrDistance starts at zero.
                if (i == 1 || sqrDistance < minSqrDistance) {
                    minSqrDistance = sqrDistance;
                    resultTime = clampTime;
                }

                // Update step.
                prevPosition = currPosition;
                time = currTime;
            }
            squaredDistance = minSqrDistance;
            return resultTime;
        }

        /// <summary>
        /// Compute a point depending on the curve.
        /// </summary>
        public Vector3 GetPointByParameter(float t) {
            // Same polynomial as GetPosition, rebuilt from the control points on each call rather
            // than from the cached coefficients.
            Vector3 p1p2 = 3.0f * (_p2 - _p1);
            Vector3 p2p3 = 3.0f * (_p3 - _p2) - p1p2;
            Vector3 p3P4 = _p4 - _p1 - p1p2 - p2p3;
            float puissance2 = t * t;
            float puissance3 = puissance2 * t;

            return p3P4 * puissance3 + p2p3 * puissance2 + p1p2 * t + _p1;
        }

        /// <summary>
        /// Compute the derivative of the curve.
        /// </summary>
        public Vector3 GetDerivate(float t) {
            float puissance2 = t * t;
            // Derivatives of the Bernstein weights; at t=0 this gives 3*(P2-P1) and at t=1 it
            // gives 3*(P4-P3).
            float p1Coeff = -3.0f + 6.0f * t - 3.0f * puissance2;
            float p2Coeff = 3.0f - 12.0f * t + 9.0f * puissance2;
            float p3Coeff = 6.0f * t - 9.0f * puissance2;
            float p4Coeef = 3.0f * puissance2;
            return _p1 * p1Coeff + _p2 * p2Coeff + _p3 * p3Coeff + _p4 * p4Coeef;
        }

        /// <summary>
        /// Compute the second derivative of the curve.
        /// </summary>
        public Vector3 GetSecondDerivate(float t) {
            float p1Coeff = 6.0f - 6.0f * t;
            float p2Coeff = -12.0f + 18.0f * t;
            float p3Coeff = 6.0f - 18.0f * t;
            float p4Coeef = 6.0f * t;
            return _p1 * p1Coeff + _p2 * p2Coeff + _p3 * p3Coeff + _p4 * p4Coeef;
        }

        /// <summary>
        /// Compute the sampled radius from the curve.
        /// WARNING : It's a rough approximiation.
        /// </summary>
        public float GetCurvatureRadiusXZ(float t) {
            Vector3 derivate = GetDerivate(t);
            Vector3 secondDerivate = GetSecondDerivate(t);
            // Signed radius of curvature of the curve projected on the XZ plane: |v|^3 / (v x a).
            // The sign follows the turn direction, and a straight section divides by zero.
            float n = Mathf.Sqrt(Mathf.Pow(derivate.x * derivate.x + derivate.z * derivate.z, 3));
            float d = derivate.x * secondDerivate.z - secondDerivate.x * derivate.z;
            return n / d;
        }

        /// <summary>
        /// Split the curve in two from an interpolation time.
        /// </summary>
        public void Split(float t, ref Bezier b0, ref Bezier b1) {
            // De Casteljau split written out with c1 = t-1; b0 covers [0,t] and b1 covers [t,1],
            // sharing the point at t.
            float tt = t * t;
            float c1 = t - 1.0f;
            float c2 = c1 * c1;
            // Each half is built through the constructor so its coefficients are cached.
            b0 = new Bezier(_p1,
                t * _p2 - c1 * _p1,
                tt * _p3 - 2.0f * t * c1 * _p2 + c2 * _p1,
                tt * t * _p4 - 3.0f * tt * c1 * _p3 + 3.0f * t * c2 * _p2 - c2 * c1 * _p1);
            b1 = new Bezier(b0._p4,
                tt * _p4 - 2.0f * t * c1 * _p3 + c2 * _p2,
                t * _p4 - c1 * _p3,
                _p4);
        }

        /// <summary>
        /// Compute the bounds of the curve.
        /// </summary>
        /// <returns>The curve's bounds.</returns>
        public Bounds ComputeBounds() {
            // Box over the control points, which contains the curve but is usually larger than it.
            var result = new Bounds(_p1, Vector3.zero);
            result.Encapsulate(_p2);
            result.Encapsulate(_p3);
            result.Encapsulate(_p4);
            return result;
        }
    }
} //end of namespace Drasario.Common
