using System;
using Unity.Mathematics;
using UnityEngine;

namespace Unity.Physics.Authoring
{
    /// <summary>
    /// Editable capsule settings. The rotation is stored as Euler angles in degrees, so the values
    /// entered in the editor are kept as typed rather than rebuilt from a quaternion.
    /// </summary>
    [Serializable]
    public struct CapsuleGeometryAuthoring : IEquatable<CapsuleGeometryAuthoring>
    {
        /// <summary>
        /// Orientation of the capsule. The capsule's approximate up axis is its rotated Z axis.
        /// </summary>
        public quaternion Orientation
        {
            // Goes through the implicit conversion from EulerAngles, so the result is always a
            // normalized quaternion.
            get => OrientationEuler;
            // The conversion uses whatever rotation order is already stored. Only the angle values
            // are replaced.
            set => m_OrientationEuler.SetValue(value);
        }

        internal EulerAngles OrientationEuler
        {
            get => m_OrientationEuler;
            set => m_OrientationEuler = value;
        }

        /// <summary>
        /// Mid-point of the capsule's central axis, i.e. where the two end cap centers are centered around.
        /// </summary>
        public float3 Center
        {
            get => m_Center;
            set => m_Center = value;
        }

        /// <summary>
        /// Distance from top to bottom of capsule. Must not be negative.
        /// </summary>
        public float Height
        {
            get => m_Height;
            set => m_Height = value;
        }

        /// <summary>
        /// Thickness of the shell around the capsule's central line segment. Must not be negative.
        /// </summary>
        public float Radius
        {
            get => m_Radius;
            set => m_Radius = value;
        }

        public bool Equals(CapsuleGeometryAuthoring other)
        {
            // Exact float comparison. Two Euler triples that give the same rotation still compare
            // unequal.
            return m_Height.Equals(other.m_Height)
                && m_Center.Equals(other.m_Center)
                && m_Radius.Equals(other.m_Radius)
                && m_OrientationEuler.Equals(other.m_OrientationEuler);
        }

        public override int GetHashCode()
        {
            // Packs the same fields that Equals compares into a float3x3, so equal values always
            // hash equally.
            return (int)math.hash(new float3x3(Center, m_OrientationEuler.Value, new float3((float)m_OrientationEuler.RotationOrder, m_Height, m_Radius)));
        }

        [SerializeField] EulerAngles m_OrientationEuler;
        [SerializeField] float3 m_Center;
        [SerializeField] float m_Height;
        [SerializeField] float m_Radius;
    }

    public static class CapsuleGeometryAuthoringExtensions
    {
        /// <summary>
        /// Constructs an authoring struct with the specified height, Euler angles, and center.
        /// </summary>
        /// <param name="input">The physics geometry.</param>
        /// <returns>The authoring struct.</returns>
        public static CapsuleGeometryAuthoring ToAuthoring(this CapsuleGeometry input)
        {
            var euler = EulerAngles.Default;
            // LookRotationSafe maps local Z onto the Vertex0-to-Vertex1 direction, with world up
            // as the reference.
            euler.SetValue(quaternion.LookRotationSafe(input.Vertex1 - input.Vertex0, math.up()));

            return new CapsuleGeometryAuthoring
            {
                Height = input.GetHeight(),
                OrientationEuler = euler,
                Center = input.GetCenter(),
                Radius = input.Radius
            };
        }

        /// <summary>
        /// Constructs a physics geometry struct with the specified authoring struct.
        /// </summary>
        /// <param name="input">The authoring struct.</param>
        /// <returns>The physics geometry.</returns>
        public static CapsuleGeometry ToRuntime(this CapsuleGeometryAuthoring input)
        {
            // Height spans the whole capsule including both caps, so each end-cap centre sits one
            // radius inside it. For example, Height 4 and Radius 1 put the vertices 1 unit either
            // side of Center.
            var halfHeight = 0.5f * input.Height - input.Radius;
            var axis = math.mul(input.Orientation, new float3 { z = 1f });
            // Guards against length drift from the rotation, so halfHeight is applied along a unit
            // axis.
            var axisNormalized = math.normalize(axis);
            var ortho = axisNormalized * halfHeight;

            // Vertex0 lies along the rotated +Z axis and Vertex1 along -Z.
            var top = input.Center + ortho;
            var bottom = input.Center - ortho;

            return new CapsuleGeometry
            {
                Vertex0 = top,
                Vertex1 = bottom,
                Radius = input.Radius
            };
        }
    }
}
