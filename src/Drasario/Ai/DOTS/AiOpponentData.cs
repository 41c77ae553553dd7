/*
 * Holds one owner–target snapshot as AiOpponentsHelper.ComputeOpponentData fills it: the target's
 * position, velocity and acceleration in the owner's local space, the difference of their lateral
 * deviations, and the squared length of that position. Equality compares all five fields exactly.
 */
using System;
using Unity.Mathematics;
using Unity.Burst;
using Unity.Entities;
using Unity.Collections;

namespace Drasario.Ai.DOTS
{
    public struct AiOpponentData : IComponentData, IQueryTypeParameter, IEquatable<AiOpponentData>
    {
        public float3   relativePosition;
        public float3   relativeVelocity;
        public float3   relativeAcceleration;
        public float    relativeLateralDeviation;
        public float    relativeSquareDistance;
        
        public bool Equals(AiOpponentData other)
        {
            return relativePosition.Equals(other.relativePosition) && relativeVelocity.Equals(other.relativeVelocity) && relativeAcceleration.Equals(other.relativeAcceleration) && relativeLateralDeviation.Equals(other.relativeLateralDeviation) && relativeSquareDistance.Equals(other.relativeSquareDistance);
        }

        /// <summary>
        /// Folds the field hashes in with a fixed seed and multiplier, so values that Equals treats
        /// as equal hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return (((((unchecked(1025192385 * -1521134295 + relativePosition.GetHashCode()) * -1521134295 + relativeVelocity.GetHashCode()) * -1521134295 + relativeAcceleration.GetHashCode()) * -1521134295 + relativeLateralDeviation.GetHashCode()) * -1521134295 + relativeSquareDistance.GetHashCode()));
        }
    }
}
