using System;
using System.Runtime.CompilerServices;
using Drasario.Common;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.DOTS
{
    public static class MathUtils
    {
        public const float    MAX_CURVATURE_RADIUS = 100000.0f;

        internal const float  UNITY_EPSILON        = 0.00001f;
        internal const float  APPROXIMATELY_EPSILON      = 0.00000095367431640625f;

        public struct LineSegment
        {
            public float3 Point1;
            public float3 Point2;

            public LineSegment(float3 p1, float3 p2)
            {
                Point1 = p1;
                Point2 = p2;
            }
        }


        /// <summary>
        /// Return true if two values are close enough to be considered the same
        /// </summary>
        public static bool Approximately(float a, float b, float epsilon = APPROXIMATELY_EPSILON)
        {
            // The tolerance is relative and has an absolute floor. For a=1000 it allows
            // differences below 0.001, and near zero it allows differences below epsilon.
            return math.abs(b - a) < math.max(1E-06f * math.max(math.abs(a), math.abs(b)), epsilon);
        }

        /// <summary>
        /// Linearly interpolate between two values using target x in a specific range
        /// </summary>
        public static float ClampedIntervalLerp(float x, float startX, float endX, float startY, float endY)
        {
            // Guards against division by zero when the input range is empty.
            if (startX == endX)
                return startY;

            // Inputs outside the range are clamped, so x=15 on the range 0..10 yields endY.
            float lerpCoefficient = math.clamp((x - startX) / (endX - startX), 0.0f, 1.0f);
            return math.lerp(startY, endY, lerpCoefficient);
        }


        /// <summary>
        /// Computes the relative position of the given position by the given transformation matrix
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetRelativePosition(this float4x4 transformationMatrix, float3 position)
        {
            return math.transform(transformationMatrix, position);
        }

        /// <summary>
        /// Computes the relative direction of the given direction by the given rotation matrix
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetRelativeDirection(this float4x4 rotationMatrix, float3 direction)
        {
            return math.rotate(rotationMatrix, direction);
        }

        /// <summary>
        /// Computes the determinant of a 2x2 matrix
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float Determinant2x2(
            float a00, float a01,
            float a10, float a11)
        {
            return a00 * a11 - a10 * a01;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double Determinant2x2(
            double a00, double a01,
            double a10, double a11)
        {
            return a00 * a11 - a10 * a01;
        }

        /// <summary>
        /// Computes the determinant of a 3x3 matrix
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float Determinant3x3(
            float a00, float a01, float a02,
            float a10, float a11, float a12,
            float a20, float a21, float a22)
        {
            // Sum of the products of the diagonals
            return a00 * a11 * a22 + a01 * a12 * a20 + a02 * a10 * a21
                   // Minus the sum of the antidiagonals
                   - a02 * a11 * a20 - a01 * a10 * a22 - a00 * a12 * a21;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double Determinant3x3(
            double a00, double a01, double a02,
            double a10, double a11, double a12,
            double a20, double a21, double a22)
        {
            // Sum of the products of the diagonals
            return a00 * a11 * a22 + a01 * a12 * a20 + a02 * a10 * a21
                   // Minus the sum of the antidiagonals
                   - a02 * a11 * a20 - a01 * a10 * a22 - a00 * a12 * a21;
        }


        /// <summary>
        /// Computes the determinant of a 4x4 matrix
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float Determinant4x4(
            float a00, float a01, float a02, float a03,
            float a10, float a11, float a12, float a13,
            float a20, float a21, float a22, float a23,
            float a30, float a31, float a32, float a33)
        {
            return a00 * Determinant3x3(a11, a12, a13, a21, a22, a23, a31, a32, a33)
                   - a01 * Determinant3x3(a10, a12, a13, a20, a22, a23, a30, a32, a33)
                   + a02 * Determinant3x3(a10, a11, a13, a20, a21, a23, a30, a31, a33)
                   - a03 * Determinant3x3(a10, a11, a12, a20, a21, a22, a30, a31, a32);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double Determinant4x4(
            double a00, double a01, double a02, double a03,
            double a10, double a11, double a12, double a13,
            double a20, double a21, double a22, double a23,
            double a30, double a31, double a32, double a33)
        {
            return a00 * Determinant3x3(a11, a12, a13, a21, a22, a23, a31, a32, a33)
                   - a01 * Determinant3x3(a10, a12, a13, a20, a22, a23, a30, a32, a33)
                   + a02 * Determinant3x3(a10, a11, a13, a20, a21, a23, a30, a31, a33)
                   - a03 * Determinant3x3(a10, a11, a12, a20, a21, a22, a30, a31, a32);
        }
        /// <summary>
        /// A value within deviation of zero becomes exactly zero; any other value is kept.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float TruncateWithDeviation(this float value, float deviation)
        {
            return math.abs(value) < deviation ? 0.0f : value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float Angle(float3 a, float3 b)
        {
            // The cosine is clamped so that rounding just past ±1 cannot make acos return NaN. A
            // zero-length input still gives NaN.
            return math.acos(math.clamp(math.dot(a, b) / (math.length(a) * math.length(b)), -1f, 1f));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static quaternion Rotate(this quaternion rotation, float3 angularVelocity, float deltaTime)
        {
            float angularVelocityLength = math.length(angularVelocity);
            // Below epsilon the rotation axis cannot be normalized, so the rotation is returned
            // unchanged.
            if (angularVelocityLength > Constants.Epsilon)
            {
                float angleToRotate = angularVelocityLength * deltaTime;
                // The delta is multiplied on the left, so angular velocity is applied in world
                // space.
                rotation = math.mul(quaternion.AxisAngle(angularVelocity / angularVelocityLength, angleToRotate), rotation);
            }

            return rotation;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float BoundedAngle180(float angleInDeg)
        {
            float sign = math.sign(angleInDeg);
            float absAngleInDeg = math.abs(angleInDeg);
            // The sign of the input is kept, so -190 becomes -10 and 190 becomes 10. The result
            // lies in the open range -180 to 180.
            return sign * (absAngleInDeg % 180.0f);
        }


        /// <summary>
        /// Creates a rotation with the specified forward and upwards directions, preserving the upward direction.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static quaternion LookRotationKeepUp(float3 forward, float3 up)
        { 
            // Up is kept exactly as given and forward is rebuilt. Up must be unit length and must
            // not be parallel to forward, or normalize yields NaN.
            var right = math.normalize(math.cross(up, forward));
            return math.quaternion(math.float3x3(right, up, math.cross(right, up)));
        }


        /// <summary>
        /// Project a point onto a plane following a direction.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetProjectionOnPlane(
            float3 pointToProject,
            float3 planeNormal,
            float  planeDistance)
        {
            // planeDistance is measured along the normal from the origin. planeNormal must be unit
            // length for the result to be correct.
            var planeOrigin = planeNormal * planeDistance;
            return GetProjectionOnPlane(pointToProject, planeNormal, planeOrigin);
        }

        /// <summary>
        /// Project a point onto a plane following a direction.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetProjectionOnPlane(
            float3 pointToProject,
            float3 planeNormal,
            float3 planeOrigin)
        {
            // Signed distance along planeNormal, which must be unit length.
            float  distance = math.dot(pointToProject - planeOrigin, planeNormal);
            return pointToProject - distance * planeNormal;
        }


        /// <summary>
        /// Intersects a line segment with a plane located on a specific position and having a specific normal.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IntersectLineSegmentPlane(
            LineSegment line,
            float3      point,
            float3      normal,
            out float3  intersectingPoint)
        {
            intersectingPoint = float3.zero;

            float3 lineIntersection = line.Point2 - line.Point1;
            float3 pointLine = line.Point1 - point;

            float nu = math.dot(normal, lineIntersection);
            float nuPoint = -math.dot(normal, pointLine);

            // A segment parallel to the plane intersects it only if it lies in the plane. In that
            // case intersectingPoint stays zero.
            if( math.abs(nu) < math.EPSILON )
            {
                //check if line is in plane
                return nuPoint == 0f;
            }
            else
            {
                // t is the fraction along the segment, from 0 at Point1 to 1 at Point2.
                float t = nuPoint / nu;

                //if intersection is out of line segment
                if( t < 0f || t > 1f )
                    return false;

                intersectingPoint = line.Point1 + t * lineIntersection;

                return true;
            }
        }


        /// <summary>
        /// Projects a vector onto a plane defined by its normal. Non normalized.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 ProjectOnPlane(this float3 vector, float3 planeNormal)
        {
            float sqrMag = math.dot(planeNormal, planeNormal); 
            // A normal that is near zero defines no plane, so the vector is returned unprojected.
            if( sqrMag < UNITY_EPSILON )
            {
                return vector;
            }

            float dot = math.dot(vector, planeNormal); 
            // Dividing by the squared length means planeNormal does not need to be unit length.
            return vector - planeNormal * ( dot / sqrMag );
        }

        /// <summary>
        /// Compute a tangent on an extrapolated spline path from 3 points.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 ComputeTangent( float3 currentPosition, float3 previousPosition, float3 nextPosition )
        {
            // The three points must all be distinct, or normalize returns NaN.
            float3 from = math.normalize( currentPosition - previousPosition);
            float3 to = math.normalize(nextPosition - currentPosition);
            return math.normalize( SlerpNormalized(from, to, 0.5f) );
        }

        /// <summary>
        /// Compute the curvature radius between two points, one being the start forming a tangent 
        /// </summary>
        /// <param name="pointA">The first/start point, relative to the center of the resulting circle</param>
        /// <param name="tangentA">The tangent of the resulting circle from the pointA</param>
        /// <param name="pointB">The second/end point, relative to the center of the resulting circle</param>
        /// <param name="up">A direction hint, usually the vector upward to sign result</param>
        /// <param name="signCoef">The sign the resulting radius has (positive if facing up, negative otherwise</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ComputeCurvatureRadius(float3 pointA, float3 tangentA, float3 pointB, float3 up, out float signCoef)
        {
            // Half the chord between the points. The radius follows from r = halfChord / sin(angle
            // between tangent and chord).
            float3 delta = (pointB - pointA) / 2;

            float  halfChordLength = math.length(delta);
            // Two identical points give no circle, so the maximum radius is returned as
            // effectively straight.
            if( halfChordLength == 0 )
            {
                signCoef = 1.0f;

                return MAX_CURVATURE_RADIUS;
            }

            float3 halfChord = delta / halfChordLength;

            float  rawAngle = math.acos(math.dot(tangentA, halfChord));
            // The sign of the radius comes from which side of tangentA the chord turns toward,
            // measured around up. Example: half chord 1 at 30 degrees gives a radius of 2.
            signCoef = math.dot(up, math.cross(tangentA, halfChord));
            float  sign = math.sign(signCoef);

            float  centralAngle = rawAngle * sign;
            float  sinCentralAngle = math.sin(centralAngle);
            // A chord along the tangent means a straight line, so the radius is capped instead of
            // being infinite.
            if( sinCentralAngle == 0.0f )
                return MAX_CURVATURE_RADIUS;

            return halfChordLength / sinCentralAngle;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ComputeCurvatureRadius(float3 pointA, float3 tangentA, float3 pointB, float3 up, out float signCoef, out float curvatureAngle)
        {
            float3 delta = (pointB - pointA) / 2;

            float  halfChordLength = math.length(delta);
            if( halfChordLength == 0 )
            {
                signCoef = 1.0f;
                curvatureAngle = 0.0f;
                return MAX_CURVATURE_RADIUS;
            }

            float3 halfChord = delta / halfChordLength;

            float  rawAngle = math.acos(math.dot(tangentA, halfChord));
            signCoef = math.dot(up, math.cross(tangentA, halfChord));
            float  sign = math.sign(signCoef);

            // The signed angle between the tangent and the chord. It is reset to 0 when the path
            // is straight.
            curvatureAngle = rawAngle * sign;
            float  centralAngle = math.sin(curvatureAngle);
            if( centralAngle == 0.0f )
            {
                curvatureAngle = 0;
                return MAX_CURVATURE_RADIUS;
            }
            
            return halfChordLength / centralAngle;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float LerpCurvatureRadius(float curvatureA, float curvatureB, float lerpCoefficient)
        {
            // Discussion in this forum https://fr.mathworks.com/matlabcentral/answers/97815-radius-to-curvature-value-interpolation  
            // shows how this method has better results
            return 1 / math.lerp(1 / curvatureA, 1 / curvatureB, lerpCoefficient);
        }


        /// <summary>
        /// Computes the central angle of a curvature knowing its curvature radius (and arc length)
        /// </summary>
        /// <param name="curvatureRadius">The radius of the circle forming the curvature</param>
        /// <param name="arclength">The lenght of the arc forming the curvature</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ComputeAbsAngleFromCurvatureRadius(float curvatureRadius, float arclength)
        {
            // The angle is asin(arclength / 2r). An arclength greater than twice the radius gives
            // NaN.
            var a = arclength / (2 * math.abs(curvatureRadius));
            return math.asin(a);
        }

        /// <summary>
        /// Computes the central angle of a curvature knowing its curvature radius (and arc length)
        /// </summary>
        /// <param name="curvatureRadius">The radius of the circle forming the curvature</param>
        /// <param name="arclength">The lenght of the arc forming the curvature</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ComputeSignedAngleFromCurvatureRadius(float curvatureRadius, float arclength) =>
            math.sign(curvatureRadius) * ComputeAbsAngleFromCurvatureRadius(curvatureRadius, arclength);

        /// <summary>
        /// Spherically interpolates between two vectors.
        /// </summary>
        /// Vectors cannot be zero, or if they are exactly opposite
        /// This method checks if the two vectors are equal and returns the first one if so.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 SlerpSafe(float3 a, float3 b, float t)
        {
            // Exactly equal inputs return early; near-equal inputs are handled by the lerp
            // fallback.
            if( math.all(a == b) )
            {
                return a;
            }

            return Slerp(a, b, t);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 Slerp(float3 a, float3 b, float t)
        {
            // t is clamped by returning the endpoints.
            if( t < 0f)
                return a;

            if (t > 1f)
                return b;

            return SlerpUnclamped(a, b, t);
        }
        

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 SlerpUnclamped(float3 a, float3 b, float t)
        {
            // if either input is zero (or if they are exactly opposite) the result is undefined;

            float aMag = math.length(a);
            float bMag = math.length(b);

            // Interpolates direction on the unit sphere and magnitude linearly. realMag blends the
            // original lengths.
            a /= aMag;
            b /= bMag;


            float dot = math.clamp(math.dot(a, b), -1.0f, 1.0f);						
            // Acos(dot) returns the angle between start and end, 
            // And multiplying that by percent returns the angle between 
            // vectorA and vectorB that is in percent away between them.
            
            const float DOT_THRESHOLD = 0.9995f;
            // For nearly parallel vectors, acos and the orthogonal normalize are unstable, so a
            // linear lerp is used instead.
            if (dot < DOT_THRESHOLD)
            {
                float theta_0 = math.acos(dot);
                float theta_t = theta_0 * t;
            
                float3 bOrtho = math.normalize(b - a * dot);
                
                float realMag = (aMag + (bMag - aMag) * t);

                return ((a * math.cos(theta_t)) + (bOrtho * math.sin(theta_t))) * realMag;
            }
            else
            {
                // This lerp uses the normalized vectors, so the result is rescaled by the
                // interpolated magnitude.
                return math.lerp(a, b, t) * (aMag + (bMag - aMag) * t);
            }

        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 SlerpNormalizedSafe(float3 a, float3 b, float t)
        {
            if( math.all(a == b) )
            {
                return a;
            }

            return SlerpNormalized(a, b, t);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 SlerpNormalized(float3 a, float3 b, float t)
        {
            if( t < 0 )
                return a;

            if( t > 1f )
                return b;

            return SlerpNormalizedUnclamped(a, b, t);
        }

        /// <summary>
        /// Assumes a and b are already unit length.
        /// </summary>
        public static float3 SlerpNormalizedUnclamped(float3 a, float3 b, float t)
        {
            // if either input is zero (or if they are exactly opposite) the result is undefined;
            float dot = math.clamp(math.dot(a, b), -1.0f, 1.0f);						
            // Acos(dot) returns the angle between start and end, 
            // And multiplying that by percent returns the angle between 
            // vectorA and vectorB that is in percent away between them.
            
            const float DOT_THRESHOLD = 0.9995f;
            if (dot < DOT_THRESHOLD)
            {
                float theta_0 = math.acos(dot);
                var theta_t = theta_0 * t;
            
                float3 bOrtho = math.normalize(b - a * dot);
                return (a * math.cos(theta_t)) + (bOrtho * math.sin(theta_t));
            }
            else
            {
                return math.lerp(a, b, t);
            }
        }

        public static bool Lerp(bool a, bool b, float t)
        {
            return t < 0.5f ? a : b;
        }

        /// <summary>
        /// Enums cannot be interpolated, so the value switches at the midpoint.
        /// </summary>
        public static T Lerp<T>(T a, T b, float t) where T : Enum
        {
            return t < 0.5f ? a : b;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryComputeRangeIntersection(float2 a, float2 b, out float2 result)
        {
            // Ranges are given as (min, max). An overlap that only touches at one point returns
            // false.
            result = new float2(math.max(a.x, b.x), math.min(a.y, b.y));
            return result.x < result.y;
        }

    }
}
