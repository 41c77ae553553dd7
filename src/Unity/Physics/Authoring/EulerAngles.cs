/*
 * Serializable rotation kept as Euler angles in degrees, together with the rotation order that
 * interprets them. It converts from a quaternion through SetValue and back through an implicit
 * conversion. Equality and hashing cover both the angles and the order.
 */
using System;
using Unity.Mathematics;
using Unity.Physics.Authoring;
using UnityEngine;
using Math = Unity.Physics.Math;

namespace Unity.Physics.Authoring
{
    [Serializable]
    public struct EulerAngles : IEquatable<EulerAngles>
    {
        /// <summary>
        /// The Euler expressed in degrees.
        /// </summary>
        public float3 Value;

        /// <summary>
        /// The rotation order of the Euler angles.
        /// </summary>
        [HideInInspector]
        public math.RotationOrder RotationOrder;

        public static EulerAngles Default => new EulerAngles { RotationOrder = math.RotationOrder.Default };

        internal void SetValue(quaternion value)
        {
            // Decomposes the quaternion using the order already stored, so RotationOrder must be
            // set before this call, as Default does.
            Value = math.degrees(Math.ToEulerAngles(value, RotationOrder));
        }

        public static implicit operator quaternion(EulerAngles euler)
        {
            // Converts the degrees to radians, composes the rotation in the stored order and
            // normalizes the result.
            return math.normalize(quaternion.Euler(math.radians(euler.Value), euler.RotationOrder));
        }

        public bool Equals(EulerAngles other)
        {
            return Value.Equals(other.Value) && RotationOrder == other.RotationOrder;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is EulerAngles))
                return false;
            var c = (EulerAngles)obj;
            return Equals(c);
        }

        public override int GetHashCode()
        {
            return (int)math.hash(new float4(Value, (float)RotationOrder));
        }
    }
}
