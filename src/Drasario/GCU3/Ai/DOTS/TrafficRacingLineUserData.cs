/*
 * Immutable ECS component holding one traffic car's progress snapshot along a racing line: lap,
 * world position, sideways deviation, two normalized distances, registration data and route
 * status, with a sentinel for the unset state.
 */
using Drasario.RacingLine.DOTS;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.GCU3.Ai.DOTS
{
    /// <summary>
    /// All fields are readonly and set only by the constructor, so updating a car means writing a
    /// whole new value to the entity.
    /// </summary>
    public readonly struct TrafficRacingLineUserData : IComponentData, IQueryTypeParameter
    {
        public readonly int lapIndex;
        public readonly float3 position;
        public readonly float lateralDeviation;
        public readonly float normalizedDistance;
        public readonly float rankingNormalizedDistance;
        public readonly RacingLineRegistrationData registrationData;
        public readonly RacingLineRouteStatus racingLineRouteStatus;

        public TrafficRacingLineUserData(
            int lapIndex,
            float3 position,
            float lateralDeviation,
            float normalizedDistance,
            float rankingNormalizedDistance,
            RacingLineRegistrationData registrationData,
            RacingLineRouteStatus routeStatus)
        {
            this.lapIndex = lapIndex;
            this.position = position;
            this.lateralDeviation = lateralDeviation;
            this.normalizedDistance = normalizedDistance;
            this.rankingNormalizedDistance = rankingNormalizedDistance;
            this.registrationData = registrationData;
            this.racingLineRouteStatus = routeStatus;
        }

        /// <summary>
        /// Use this sentinel instead of default, since default reads as lap 0 at distance 0; lap -1
        /// and float.MinValue distances sit below any real reading.
        /// </summary>
        public static readonly TrafficRacingLineUserData NULL = new
        (
            lapIndex: -1,
            position: float3.zero,
            lateralDeviation: float.MinValue,
            normalizedDistance: float.MinValue,
            rankingNormalizedDistance: float.MinValue,
            registrationData: RacingLineRegistrationData.NULL,
            routeStatus: RacingLineRouteStatus.NULL
        );
    }
}
