/*
 * Records an opponent's racing-line distance relative to another car and whether both are on the
 * same route, with value equality over both fields.
 */
using System;
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct AiOpponentRacingLineData : IComponentData, IQueryTypeParameter, IEquatable<AiOpponentRacingLineData>
    {
        /// <summary>
        /// Marks missing data: not on the same route, at the largest float distance.
        /// </summary>
        public static readonly AiOpponentRacingLineData NULL = new AiOpponentRacingLineData()
        {
            areOnSameRoute = false,
            relativeRacingLineDistance = float.MaxValue
        };
        
        public bool areOnSameRoute;
        public float relativeRacingLineDistance;

        /// <summary>
        /// float.Equals treats NaN as equal to NaN, unlike ==, so NaN distances still compare
        /// equal.
        /// </summary>
        public bool Equals(AiOpponentRacingLineData other)
        {
            return relativeRacingLineDistance.Equals(other.relativeRacingLineDistance)
                   && areOnSameRoute.Equals(other.areOnSameRoute);
        }

        /// <summary>
        /// Mixes both fields with fixed constants, so equal values always give equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = -1339539923;
            hashCode = (hashCode * -1521134295) + areOnSameRoute.GetHashCode();
            return (hashCode * -1521134295) + relativeRacingLineDistance.GetHashCode();
        }
    }
}
