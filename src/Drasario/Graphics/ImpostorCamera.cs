/*
 * Builds orthographic view and projection matrices for rendering an impostor from a given
 * direction. The two constructors differ in where the eye sits and how large the view box is.
 * LookAtMatrix builds a view matrix whose rows are the camera's right, up and backward axes, so
 * the camera looks along negative z in view space.
 */
using UnityEngine;

namespace Drasario.Graphics
{
    public struct ImpostorCamera
    {
        private Matrix4x4 _view;
        public Matrix4x4 View => _view;

        private Matrix4x4 _proj;
        public Matrix4x4 Proj => _proj;

        public ImpostorCamera(float scale, Vector3 target, Vector3 from, float zoom)
        {
            // The eye is placed at twice from in absolute terms, not relative to target. The box
            // spans twice the scale on each side, so scale 1 gives ±2, with depth 0 to twice zoom.
            float doubleScale = scale * 2.0f;

            _view = LookAtMatrix(from * 2.0f, target, Vector3.up);
            _proj = Matrix4x4.Ortho(-doubleScale, doubleScale, -doubleScale, doubleScale, 0.0f, zoom * 2.0f);
        }

        public ImpostorCamera(float scale, Vector3 target, Vector3 from)
        {
            // With from of unit length, the eye sits 2·scale from the target. A sphere of radius
            // scale around the target then fills depths scale to 3·scale, inside the 0 to 4·scale
            // range, and fits within ±scale across.
            float halfScale = scale;

            // Vector3.up is a degenerate up vector when looking straight down it; forward is used
            // then. Both directions along the axis are caught, down to the length Normalize treats as zero.
            Vector3 up = Vector3.Cross(Vector3.up, from.normalized).magnitude > Vector3.kEpsilon ? Vector3.up : Vector3.forward;
            Matrix4x4 view = LookAtMatrix(target + from * scale * 2, target, up);
            Matrix4x4 proj = Matrix4x4.Ortho(-halfScale, halfScale, -halfScale, halfScale, 0.0f, scale * 4.0f);

            _view = view;
            _proj = proj;
        }

        /// <summary>
        /// f points from target to eye. If pos equals target, Normalize returns zero vectors and
        /// the matrix keeps only the translation row.
        /// </summary>
        private static Matrix4x4 LookAtMatrix(Vector3 pos, Vector3 target, Vector3 up)
        {
            Matrix4x4 mat;

            Vector3 f = Vector3.Normalize(-(target - pos));
            Vector3 r = Vector3.Normalize(Vector3.Cross(up, -f));
            Vector3 u = Vector3.Normalize(Vector3.Cross(-f, r));

            mat.m00 = r.x;
            mat.m10 = u.x;
            mat.m20 = f.x;
            mat.m30 = 0.0f;

            mat.m01 = r.y;
            mat.m11 = u.y;
            mat.m21 = f.y;
            mat.m31 = 0.0f;

            mat.m02 = r.z;
            mat.m12 = u.z;
            mat.m22 = f.z;
            mat.m32 = 0.0f;

            mat.m03 = -Vector3.Dot(r, pos);
            mat.m13 = -Vector3.Dot(u, pos);
            mat.m23 = -Vector3.Dot(f, pos);
            mat.m33 = 1.0f;

            return mat;
        }
    }
}
