/*
 * Stores throttle, braking and steering positions as a value type with member-wise equality and a
 * hash built from the same fields.
 */
using System;
using Unity.Burst;
using Unity.Mathematics;

namespace Drasario.Ai.DOTS
{
    public struct ControlsPosition : IEquatable<ControlsPosition>
    {
        public float throttlePosition;
        public float brakingPosition;
        public float steeringPosition;

        /// <summary>
        /// The parameter order is steering, throttle, braking, which differs from the field
        /// declaration order.
        /// </summary>
        public ControlsPosition(float steeringPosition, float throttlePosition, float brakingPosition)
        {
            this.steeringPosition = steeringPosition;
            this.throttlePosition = throttlePosition;
            this.brakingPosition = brakingPosition;
        }
        
        /// <summary>
        /// All zeros, so it equals default(ControlsPosition).
        /// </summary>
        public static readonly ControlsPosition NULL = new ControlsPosition(0, 0, 0);

        public bool Equals(ControlsPosition other)
        {
            // Uses float ==, so a position holding NaN never equals anything, not even itself.
            return steeringPosition == other.steeringPosition &&
                   throttlePosition == other.throttlePosition &&
                   brakingPosition == other.brakingPosition;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Folds the fields in the same order as Equals with a multiply-add; unchecked lets
                // overflow wrap instead of throwing.
                int hashCode = 195442724;
                hashCode = hashCode * -1521134295 + steeringPosition.GetHashCode();
                hashCode = hashCode * -1521134295 + throttlePosition.GetHashCode();
                hashCode = hashCode * -1521134295 + brakingPosition.GetHashCode();
                
                return hashCode;
            }
        }
    }
}
