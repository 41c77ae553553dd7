/*
 * Records where spawning is limited on a route: the racing line registration, the route id, a
 * normalized distance on the main line and the lanes involved. Equals and the == and != operators
 * compare only the route id.
 */
using Drasario.RacingLine.DOTS;
using System.Collections.Generic;
using UnityEngine;
namespace Drasario.GCU3.RaceMode.Traffic
{
    public struct SpawnLimitData
    {
        public RacingLineRegistrationData RegistrationData;
        public RacingLineRouteId RouteId;
        public float NormalizedDistanceOnMain;
        public List<int> LaneIndexes;

        /// <summary>
        /// Yields 0 when LaneIndexes is null instead of throwing.
        /// </summary>
        public int LaneCount => LaneIndexes?.Count ?? 0;

        public SpawnLimitData(RacingLineRegistrationData registrationData, RacingLineRouteId routeId, float normalizedDistanceOnMain, List<int> laneIndexes)
        {
            RegistrationData = registrationData;
            RouteId = routeId;
            NormalizedDistanceOnMain = normalizedDistanceOnMain;
            LaneIndexes = laneIndexes;
        }

        /// <summary>
        /// Leaves LaneIndexes untouched, so the lanes stay as set at construction or by direct
        /// field writes.
        /// </summary>
        public void UpdateRegistration(RacingLineRegistrationData registrationData, RacingLineRouteId routeId, float normalizedDistanceOnMain)
        {
            RegistrationData = registrationData;
            NormalizedDistanceOnMain = normalizedDistanceOnMain;
            RouteId = routeId;
        }

        public override bool Equals(System.Object obj)
        {
            if (obj is not SpawnLimitData item)
            {
                return false;
            }

            return RouteId == item.RouteId;
        }

        public override int GetHashCode() => base.GetHashCode();

        public static bool operator ==(SpawnLimitData data1, SpawnLimitData data2) => data1.RouteId == data2.RouteId;
        public static bool operator !=(SpawnLimitData data1, SpawnLimitData data2) => data1.RouteId != data2.RouteId;

        /// <summary>
        /// Empty value built from the NULL registration and NULL route id; == matches it against
        /// any entry whose RouteId is RacingLineRouteId.NULL.
        /// </summary>
        public static readonly SpawnLimitData NULL = new(RacingLineRegistrationData.NULL, RacingLineRouteId.NULL, byte.MaxValue, new List<int>());
    }
}
