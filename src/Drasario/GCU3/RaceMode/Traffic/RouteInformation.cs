/*
 * Holds a traffic route of a racing line: its id, lane indexes, lane count and a link id. Equality
 * looks only at the route id, while CompareTo orders routes by the offset between their origin
 * gate links, which it looks up through the stored racing line.
 */
using Drasario.Common;
using Drasario.RacingLine.DOTS;
using System.Collections.Generic;
using UnityEngine;
namespace Drasario.GCU3.RaceMode.Traffic
{
    using RacingLine = Drasario.RacingLine.DOTS.RacingLine;
    public struct RouteInformation : System.IComparable<RouteInformation>
    {
        public List<int> RoutesIndex { get => _lanesIndex; }
        public int LaneCount { get => _laneCount; }
        public RacingLineRouteId RouteId { get => _routeId; }
        public RacingLineGateLinkId ToLinkId { get => _toLinkId; }

        private List<int> _lanesIndex;
        private int _laneCount;
        private RacingLine _racingLine;
        private RacingLineRouteId _routeId;
        private RacingLineGateLinkId _toLinkId;

        /// <summary>
        /// Keeps the caller's list by reference rather than copying it, and startLinkId becomes
        /// ToLinkId.
        /// </summary>
        public RouteInformation(List<int> lanesIndex, int laneCount, RacingLineRouteId routeId, RacingLine racingLine, RacingLineGateLinkId startLinkId = default)
        {
            _lanesIndex = lanesIndex;
            _laneCount = laneCount;
            _routeId = routeId;
            _racingLine = racingLine;
            _toLinkId = startLinkId;
        }

        /// <summary>
        /// On a struct this changes only the copy it is called on, so a value taken from a
        /// collection must be written back for the change to persist.
        /// </summary>
        public void SetLanesIndex(List<int> lanesIndex)
        {
            _lanesIndex = lanesIndex;
        }

        public override bool Equals(System.Object obj)
        {
            if (obj is RouteInformation routeInformation)
            {
                return routeInformation._routeId == _routeId;
            }

            return false;
        }

        public override int GetHashCode() => base.GetHashCode();

        public int CompareTo(RouteInformation other)
        {
            // Links of different racing lines are not compared, so this logs an error and returns
            // 0, which a sort treats as equal.
            if (!_racingLine.Equals(other._racingLine))
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes.Highway>("This should not happen, should not compare RouteInformation with different racingLines.", null);
                return 0;
            }

            RacingLineGateLinkId originLinkId = GCU3.Traffic.TrafficCarModuleHelpers.GetOriginLinkIdFromRoute(_racingLine, _routeId);
            RacingLineGateLinkId otherOriginLinkId = GCU3.Traffic.TrafficCarModuleHelpers.GetOriginLinkIdFromRoute(other._racingLine, other._routeId);

            return RacingLineGateLinkId.GetRawLinkOffset(originLinkId, otherOriginLinkId);
        }
    }
}
