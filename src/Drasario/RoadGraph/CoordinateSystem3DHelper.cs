/*
 * Works on CoordinateSystem3D frames whose binormal, normal and tangent act as X, Y and Z axes
 * about an origin. Frames can be compared for the rotation between them, turned into a matrix or
 * quaternion, banked about the tangent, or flattened to a horizontal binormal.
 */
using UnityEngine;

namespace Drasario.RoadGraph
{
    public static class CoordinateSystem3DHelper
    {
        /// <summary>
        /// Compute rotation axis and angle between 2 coordinate system
        /// </summary>
        public static void ComputeRotation(in CoordinateSystem3D systemStart, in CoordinateSystem3D systemEnd,
            out Vector3 axisRotation, out float angle)
        {
            // When both binormal pairs and normal pairs are parallel, the frames are identical
            // (angle 0, zero axis) or a half turn about the pair that still agrees, or about the
            // tangent when both flipped.
            axisRotation = Vector3.zero;
            
            Vector3 a = systemStart.Binormal;
            Vector3 b = systemEnd.Binormal;
            Vector3 cross1 = Vector3.Cross(a, b);
            var cross1Mag = cross1.magnitude;
            
            a = systemStart.Normal;
            b = systemEnd.Normal;
            Vector3 cross2 = Vector3.Cross(a, b);
            var cross2Mag = cross2.magnitude;
            
            if(Mathf.Approximately(cross1Mag,0f) && Mathf.Approximately(cross2Mag,0f))
            {
                angle = 0f;
                float dotB = Vector3.Dot(systemStart.Binormal, systemEnd.Binormal);
                float dotN = Vector3.Dot(systemStart.Normal, systemEnd.Normal);
                if (dotB < 0f || dotN < 0f)
                {
                    // Half turn about the axis that stays aligned
                    angle = Mathf.PI;
                    if (dotB > 0f) axisRotation = systemStart.Binormal;
                    else if (dotN > 0f) axisRotation = systemStart.Normal;
                    else axisRotation = systemStart.Tangent;
                }
                return;
            }

            a = systemStart.Tangent;
            b = systemEnd.Tangent;
            Vector3 cross3 = Vector3.Cross(a, b);

            // For a rotation between orthonormal frames, this sum points along the axis with
            // length 2·sin(angle), so it vanishes only at 0 or π.
            Vector3 cross = cross1 + cross2 + cross3;
            var crossMag = cross.magnitude;
            if(Mathf.Approximately(crossMag, 0f))
            {
                // A vanishing sum past the parallel check means a half turn; the axis is one
                // pair's start plus end, left unnormalized, since v plus its rotated image lies on
                // the axis.
                angle = Mathf.PI;
                //if half turn need to choose cross axis

                if (Mathf.Approximately(cross3.magnitude,0f))
                {
                    axisRotation.x = systemStart.Binormal.x + systemEnd.Binormal.x;
                    axisRotation.y = systemStart.Binormal.y + systemEnd.Binormal.y;
                    axisRotation.z = systemStart.Binormal.z + systemEnd.Binormal.z;
                }else if (Mathf.Approximately(cross2.magnitude, 0f))
                {
                    axisRotation.x = systemStart.Binormal.x + systemEnd.Binormal.x;
                    axisRotation.y = systemStart.Binormal.y + systemEnd.Binormal.y;
                    axisRotation.z = systemStart.Binormal.z + systemEnd.Binormal.z;
                }
                else 
                {
                    axisRotation.x = systemStart.Normal.x + systemEnd.Normal.x;
                    axisRotation.y = systemStart.Normal.y + systemEnd.Normal.y;
                    axisRotation.z = systemStart.Normal.z + systemEnd.Normal.z;
                }

                return;
            }
            
            axisRotation.x = cross.x / crossMag;
            axisRotation.y = cross.y / crossMag;
            axisRotation.z = cross.z / crossMag;
            
            // choose most colinear axis
            if (cross1Mag > cross2Mag)
            {
                a = systemStart.Binormal;
                b = systemEnd.Binormal;
            }
            else
            {
                a = systemStart.Normal;
                b = systemEnd.Normal;
            }
            
            // Projection on plane
            float projA = Vector3.Dot(a, axisRotation);
            // b gets the same subtraction because a rotation keeps the component along its axis,
            // so both land in the plane perpendicular to it.
            Vector3 aPlane = axisRotation * projA;
            Vector3 localU = a - aPlane;
            
            Vector3 localV = b - aPlane;
            
            // angle between localU and localV
            float cos = Vector3.Dot(localU, localV) / (localU.magnitude * localV.magnitude);
            cos = Mathf.Clamp(cos, -1f, 1f);
            // Yields an unsigned angle in radians in [0, π]; the direction is carried by the axis.
            angle = Mathf.Acos(cos);
        }
        
        /// <summary>
        /// Writes all four columns, so the result maps frame-local points into the frame's space
        /// and replaces any earlier contents.
        /// </summary>
        public static void GetMatrix(in CoordinateSystem3D coordinateSystem, ref Matrix4x4 matrix)
        {
            matrix.SetColumn(0, new Vector4(coordinateSystem.Binormal.x, coordinateSystem.Binormal.y, coordinateSystem.Binormal.z, 0));
            matrix.SetColumn(1, new Vector4(coordinateSystem.Normal.x, coordinateSystem.Normal.y, coordinateSystem.Normal.z, 0));
            matrix.SetColumn(2, new Vector4(coordinateSystem.Tangent.x, coordinateSystem.Tangent.y, coordinateSystem.Tangent.z, 0));
            matrix.SetColumn(3, new Vector4(coordinateSystem.Origin.x, coordinateSystem.Origin.y, coordinateSystem.Origin.z, 1));
        }

        /// <summary>
        /// banking is in radians, turning the binormal toward the normal about the tangent; the
        /// normal is rebuilt from the two. Example: π/2 makes the binormal the old normal.
        /// </summary>
        public static void ApplyBanking(ref CoordinateSystem3D coordinateSystem, float banking)
        {
            coordinateSystem.Binormal = coordinateSystem.Binormal * Mathf.Cos(banking) + coordinateSystem.Normal * Mathf.Sin(banking);
            coordinateSystem.Normal = Vector3.Cross(coordinateSystem.Tangent, coordinateSystem.Binormal).normalized;
        }

        /// <summary>
        /// Keeps origin and tangent, so slopes remain, but makes the binormal horizontal; a
        /// vertical tangent leaves zero vectors.
        /// </summary>
        public static CoordinateSystem3D GetFlattenedCoordinateSystem(in CoordinateSystem3D coordinateSystem)
        {
            Vector3 newBinormal = Vector3.Cross(Vector3.up,coordinateSystem.Tangent).normalized;
            Vector3 newNormal = Vector3.Cross(coordinateSystem.Tangent, newBinormal).normalized;
            return new CoordinateSystem3D()
            {
                Origin = coordinateSystem.Origin,
                Binormal = newBinormal,
                Normal = newNormal,
                Tangent = coordinateSystem.Tangent,
            };
        }
        
        /// <summary>
        /// OrthoNormalize keeps forward's direction and makes right and up perpendicular, so inputs
        /// need not be unit or orthogonal.
        /// </summary>
        public static Quaternion QuaternionFromTangentBinormal(Vector3 tangent, Vector3 binormal)
        {
            Vector3 forward = tangent;
            Vector3 right = binormal;

            Vector3 up = Vector3.Cross(tangent, binormal).normalized;
            Vector3.OrthoNormalize(ref forward, ref right, ref up);

            Matrix4x4 m = Matrix4x4.identity;
            m.SetColumn(0, right);          // X = binormal
            m.SetColumn(1, up);             // Y = normal
            m.SetColumn(2, forward);        // Z = tangent

            return m.rotation;
        }
    }
}
