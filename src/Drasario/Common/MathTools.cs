using UnityEngine;

namespace Drasario.Common {
    /// <summary>
    /// Various math tools.
    /// </summary>
    public static class MathTools {
        /// <summary>
        /// Extract 'pitch', 'yaw', 'rall' and 'position' component from a given transformation
        /// </summary>
        /// <param name="matrix">the transformation</param>
        /// <param name="position">the translation matrix</param>
        /// <param name="eulerX">the pitch matrix</param>
        /// <param name="eulerY">the yaw matrix</param>
        /// <param name="eulerZ">the roll matrix</param>
        public static void Decompose(Matrix4x4 matrix,
                                     out Matrix4x4 position,
                                     out Matrix4x4 eulerX, out Matrix4x4 eulerY, out Matrix4x4 eulerZ) {
            // Euler angles from Unity come back in 0..360 degrees.
            Vector3 forward = matrix.GetRotation().eulerAngles;
            eulerX = Matrix4x4.Rotate(Quaternion.Euler(new Vector3(forward.x, 0, 0)));
            eulerY = Matrix4x4.Rotate(Quaternion.Euler(new Vector3(0, forward.y, 0)));
            eulerZ = Matrix4x4.Rotate(Quaternion.Euler(new Vector3(0, 0, forward.z)));
            position = Matrix4x4.Translate(matrix.GetPosition());
        }

        /// <summary>
        /// Remove the yaw axis from the transformation.
        /// </summary>
        /// <param name="world"></param>
        public static void RemoveYawAngle(ref Matrix4x4 world) {
            Matrix4x4 position, eulerX, eulerY, eulerZ;
            MathTools.Decompose(world, out position, out eulerX, out eulerY, out eulerZ);
            // Rebuilt from the remaining axis rotations only, so any scale in the input is lost.
            world = position * (eulerX * eulerZ);
        }

        /// <summary>
        /// Remove the pitch axis from the transformation.
        /// </summary>
        public static void RemovePitchAngle(ref Matrix4x4 world) {
            Matrix4x4 position, eulerX, eulerY, eulerZ;
            MathTools.Decompose(world, out position, out eulerX, out eulerY, out eulerZ);
            world = position * (eulerY * eulerZ);
        }

        /// <summary>
        /// Remove the roll axis from the transformation.
        /// </summary>
        public static void RemoveRollAngle(ref Matrix4x4 world) {
            Matrix4x4 position, eulerX, eulerY, eulerZ;
            MathTools.Decompose(world, out position, out eulerX, out eulerY, out eulerZ);
            world = position * (eulerY * eulerX);
        }

        /// <summary>
        /// Build a transformation at a given position from a given z axis.
        /// </summary>
        public static Matrix4x4 LookAt(Vector3 zAxis, Vector3 position) {
            Vector3 xAxis = Vector3.Cross(Vector3.up, zAxis).normalized;
            // When zAxis is parallel to up, the cross product vanishes and X falls back to world
            // right.
            xAxis = (xAxis.DotProduct(xAxis) < Mathf.Epsilon) ? Vector3.right : xAxis; // Zero protection
            // Axes are orthonormal only if zAxis is unit length.
            Vector3 yAxis = Vector3.Cross(zAxis, xAxis);

            Matrix4x4 result = new Matrix4x4();
            result.m00 = xAxis.x;
            result.m10 = xAxis.y;
            result.m20 = xAxis.z;
            result.m30 = 0f;
            result.m01 = yAxis.x;
            result.m11 = yAxis.y;
            result.m21 = yAxis.z;
            result.m31 = 0f;
            result.m02 = zAxis.x;
            result.m12 = zAxis.y;
            result.m22 = zAxis.z;
            result.m32 = 0f;
            result.m03 = position.x;
            result.m13 = position.y;
            result.m23 = position.z;
            result.m33 = 1f;

            return result;
        }

        /// <summary>
        /// Invert the z axis.
        /// </summary>
        public static Matrix4x4 InverseForward(Matrix4x4 m) {
            // (LookRotation calculation is unavoidable)
            var inverseRot = Matrix4x4.LookAt(Vector3.zero, -m.GetForward(), m.GetUp());
            return Matrix4x4.TRS(m.GetPosition(), inverseRot.GetRotation(), Vector3.one);
        }

        /// <summary>
        /// Rotate a transformation around a given center.
        /// </summary>
        public static Matrix4x4 RotateAround(Vector3 center, Quaternion rotation, bool pitchLocked) {
            var rotated = Matrix4x4.identity;
            rotated.SetRotation(rotation);
            MathTools.RemoveRollAngle(ref rotated);
            if (pitchLocked)
                MathTools.RemovePitchAngle(ref rotated);
            // Moves the center to the origin, rotates, then moves it back.
            return Matrix4x4.Translate(center) * rotated * Matrix4x4.Translate(-center);
        }

        /// <summary>
        /// Compute the two nearest points of given rays.
        /// </summary>
        public static bool GetNearest(Ray ray1, Ray ray2, out Vector3 result) {
            // With parallel rays u is zero and the plane is degenerate, so the raycast misses.
            var u = Vector3.Cross(ray2.direction, ray1.direction);
            // The plane contains ray2 and is perpendicular to the common normal, so ray1 hits it
            // at its point closest to ray2.
            var p = new Plane(Vector3.Cross(u, ray2.direction), ray2.origin);
            var distance = 0f;
            var hit = p.Raycast(ray1, out distance);
            // Only the point on ray1 is returned.
            result = hit ? ray1.GetPoint(distance) : Vector3.zero;

            return hit;
        }
    }
} //end of namespace Drasario.Common
