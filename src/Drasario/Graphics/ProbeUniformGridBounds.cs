/*
 * Describes an oriented box by three axes, a center and per-axis extents, and converts it to and
 * from a world-to-texture matrix and an enclosing axis-aligned Bounds.
 * ComputeTransformationFromBounds builds a matrix whose rows are the normalized axes divided by
 * the box size, with a translation chosen so the Min corner maps to (0,0,0).
 * ComputeBoundsFromTransformation recovers axes, extents and center from such a matrix. FromAABB
 * and ComputeAABB connect the type with Unity Bounds.
 */
using System;
using UnityEngine;

namespace Drasario.Graphics
{
    [Serializable]
    public struct ProbeUniformGridBounds
    {
        public Vector3 xAxis;
        public Vector3 yAxis;
        public Vector3 zAxis;
        public Vector3 center;
        public Vector3 extents;

        /// <summary>
        /// Min and Max scale each axis by its extent, so the axes are expected to be unit length
        /// for these to be the true corners.
        /// </summary>
        public static Vector3 Min(ProbeUniformGridBounds bounds)
        {
            return bounds.center - bounds.xAxis * bounds.extents.x - bounds.yAxis * bounds.extents.y - bounds.zAxis * bounds.extents.z;
        }

        public static Vector3 Max(ProbeUniformGridBounds bounds)
        {
            return bounds.center + bounds.xAxis * bounds.extents.x + bounds.yAxis * bounds.extents.y + bounds.zAxis * bounds.extents.z;
        }

        /// <summary>
        /// Uses extents only, independent of the axes.
        /// </summary>
        public static Vector3 Size(ProbeUniformGridBounds bounds)
        {
            return bounds.extents * 2.0f;
        }
        #region
        /// <summary>
        /// For an axis-aligned box with center (10,0,0) and extents (5,5,5), size is 10 and Min is
        /// (5,-5,-5). The x row becomes (0.1,0,0) with translation -0.5, so world x 5 maps to 0 and
        /// world x 15 maps to 1. A zero extent on any axis divides by zero.
        /// </summary>
        public static Matrix4x4 ComputeTransformationFromBounds(ProbeUniformGridBounds bounds)
        {
            var size = Size(bounds);
            var sizeInv = new Vector3(1.0f / size.x, 1.0f / size.y, 1.0f / size.z);
            var min = Min(bounds);
            var xAxis = Vector3.Normalize(bounds.xAxis) * sizeInv.x;
            var yAxis = Vector3.Normalize(bounds.yAxis) * sizeInv.y;
            var zAxis = Vector3.Normalize(bounds.zAxis) * sizeInv.z;
            // Each translation is minus the projection of Min onto the scaled axis, which is what
            // places Min at the texture origin.
            var x = -Vector3.Dot(xAxis, min);
            var y = -Vector3.Dot(yAxis, min);
            var z = -Vector3.Dot(zAxis, min);
            var translationAxis = new Vector4(x, y, z, 1.0f);
            var worldToTex = Matrix4x4.zero;
            worldToTex.SetColumn(0, new Vector4(xAxis.x, yAxis.x, zAxis.x, 0.0f));
            worldToTex.SetColumn(1, new Vector4(xAxis.y, yAxis.y, zAxis.y, 0.0f));
            worldToTex.SetColumn(2, new Vector4(xAxis.z, yAxis.z, zAxis.z, 0.0f));
            worldToTex.SetColumn(3, translationAxis);
            return worldToTex;
        }

        /// <summary>
        /// Each axis is read back from a matrix row, and its length is the reciprocal of the size.
        /// Continuing the example above gives a size of (10,10,10) and Min of (5,-5,-5), and the
        /// center rebuilds as (10,0,0).
        /// </summary>
        public static ProbeUniformGridBounds ComputeBoundsFromTransformation(Matrix4x4 transformation)
        {
            Vector3 col0 = transformation.GetColumn(0);
            Vector3 col1 = transformation.GetColumn(1);
            Vector3 col2 = transformation.GetColumn(2);

            Vector3 xAxis = new Vector3(col0.x, col1.x, col2.x);
            Vector3 yAxis = new Vector3(col0.y, col1.y, col2.y);
            Vector3 zAxis = new Vector3(col0.z, col1.z, col2.z);

            Vector3 recipSize = new Vector3(1f / xAxis.magnitude, 1f / yAxis.magnitude, 1f / zAxis.magnitude);

            Vector3 translationAxis = (Vector3)transformation.GetColumn(3);
            // The translation row is rescaled by the size and then projected onto the size-scaled
            // columns to recover the Min corner.
            translationAxis.Scale(recipSize);

            float minX = Vector3.Dot(-translationAxis, Vector3.Scale(col0, recipSize));
            float minY = Vector3.Dot(-translationAxis, Vector3.Scale(col1, recipSize));
            float minZ = Vector3.Dot(-translationAxis, Vector3.Scale(col2, recipSize));

            Vector3 min = new Vector3(minX, minY, minZ);
            Vector3 extents = recipSize * 0.5f;

            // After scaling by the size, each recovered axis is back to unit length.
            xAxis *= recipSize.x;
            yAxis *= recipSize.y;
            zAxis *= recipSize.z;

            return new ProbeUniformGridBounds
            {
                xAxis = xAxis,
                yAxis = yAxis,
                zAxis = zAxis,
                extents = extents,
                center = min + extents.x * xAxis + extents.y * yAxis + extents.z * zAxis
            };
        }
        #endregion

        public static ProbeUniformGridBounds FromAABB(Bounds aabb)
        {
            return new ProbeUniformGridBounds()
            {
                center = aabb.center,
                extents = aabb.extents,
                xAxis = Vector3.right,
                yAxis = Vector3.up,
                zAxis = Vector3.forward
            };
        }

        /// <summary>
        /// Built from only the Min and Max corners, sorted per component, so a rotated box yields
        /// the box spanning those two points.
        /// </summary>
        public static Bounds ComputeAABB(ProbeUniformGridBounds bounds)
        {
            var min = Min(bounds);
            var max = Max(bounds);

            Vector3 realMin = Vector3.Min(min, max);
            Vector3 size = Vector3.Max(min, max) - realMin;
            Vector3 center = realMin + size * 0.5f;
            return new Bounds(center, size);
        }
    }
}
