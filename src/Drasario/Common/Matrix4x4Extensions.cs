using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Common
{
    /// <summary>
    /// Matrix helpers for transforms built by hand: axes, rotation, scale and position of a TRS
    /// matrix, look-at construction, point and vector products, and binary serialization.
    /// Post-multiplying is M * v (local to the matrix's space); pre-multiplying goes back with
    /// the inverse of a rotation and translation matrix.
    /// </summary>
    public static class Matrix4x4Extensions
    {
        public static Vector3 GetRight( this Matrix4x4 matrix ) { return new Vector3( matrix.m00, matrix.m10, matrix.m20 ); }
        public static Vector3 GetUp( this Matrix4x4 matrix ) { return new Vector3( matrix.m01, matrix.m11, matrix.m21 ); }
        public static Vector3 GetForward( this Matrix4x4 matrix ) { return new Vector3( matrix.m02, matrix.m12, matrix.m22 ); }

        public static Quaternion GetRotation( this Matrix4x4 matrix )
        {
            return Quaternion.LookRotation( matrix.GetForward(), matrix.GetUp() );
        }

        public static Vector3 GetScale( this Matrix4x4 matrix )
        {
            return new Vector3( matrix.GetRight().magnitude, matrix.GetUp().magnitude, matrix.GetForward().magnitude );
        }

        public static void SetPosition( this ref Matrix4x4 matrix, Vector3 position )
        {
            matrix.m03 = position.x;
            matrix.m13 = position.y;
            matrix.m23 = position.z;
        }

        /// <summary>
        /// Replaces the rotation and keeps the scale and the position.
        /// </summary>
        public static void SetRotation( this ref Matrix4x4 matrix, Quaternion rotation )
        {
            matrix.SetTRS( matrix.GetPosition(), rotation, matrix.GetScale() );
        }

        /// <summary>
        /// Rotation looking along forward with the given up, scale one, position kept.
        /// </summary>
        public static void SetForward( this ref Matrix4x4 matrix, Vector3 forward, Vector3 up )
        {
            matrix.SetTRS( matrix.GetPosition(), Quaternion.LookRotation( forward, up ), Vector3.one );
        }

        /// <summary>
        /// Rotation looking along forward with the world up, scale one, translation at position.
        /// </summary>
        public static void SetLookAt( this ref Matrix4x4 matrix, Vector3 forward, Vector3 position )
        {
            matrix.SetTRS( position, Quaternion.LookRotation( forward, Vector3.up ), Vector3.one );
        }

        /// <summary>
        /// The matrix that rotates by rotation around pivot: p goes to rotation * (p - pivot) + pivot.
        /// </summary>
        public static Matrix4x4 RotateAround( this Vector3 pivot, Quaternion rotation )
        {
            return Matrix4x4.Translate( pivot ) * Matrix4x4.Rotate( rotation ) * Matrix4x4.Translate( -pivot );
        }

        public static Matrix4x4 Multiply( this Matrix4x4 matrix, Matrix4x4 other ) { return matrix * other; }

        public static Vector3 PostMultiplyPoint( this Matrix4x4 matrix, Vector3 point ) { return matrix.MultiplyPoint( point ); }
        public static Vector3 PostMultiplyPoint3x4( this Matrix4x4 matrix, Vector3 point ) { return matrix.MultiplyPoint3x4( point ); }
        public static Vector3 PostMultiplyVector( this Matrix4x4 matrix, Vector3 vector ) { return matrix.MultiplyVector( vector ); }

        /// <summary>
        /// Direction product: xyz go through the 3x3 part and w comes out 0.
        /// </summary>
        public static Vector4 PostMultiplyVector( this Matrix4x4 matrix, Vector4 vector )
        {
            return matrix * new Vector4( vector.x, vector.y, vector.z, 0f );
        }

        /// <summary>
        /// Point times the matrix from the left, which for a rotation and translation matrix is
        /// the inverse transform: transpose(R) * (point - t).
        /// </summary>
        public static Vector3 PreMultiplyPoint3x4( this Matrix4x4 matrix, Vector3 point )
        {
            Vector3 p = point - matrix.GetPosition();
            return new Vector3( Vector3.Dot( matrix.GetRight(), p ), Vector3.Dot( matrix.GetUp(), p ), Vector3.Dot( matrix.GetForward(), p ) );
        }

        /// <summary>
        /// The sixteen values, column by column.
        /// </summary>
        public static void Serialize( this Matrix4x4 matrix, SerializationWriter writer )
        {
            for ( int i = 0; i < 16; i++ )
                writer.Write( matrix[i] );
        }

        public static void Deserialize( this ref Matrix4x4 matrix, SerializationReader reader )
        {
            for ( int i = 0; i < 16; i++ )
                matrix[i] = reader.ReadSingle();
        }
    }
}
