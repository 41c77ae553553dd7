/*
 * Groups the baked lookup tables (per gate, per link, per route and per data point) into one
 * struct. Its getters index straight into those tables with no range checks, so callers must pass
 * indexes that are valid for the matching table. Each getter reads a single value, so the tables
 * are meant to be filled before any of these reads.
 */
using System.Runtime.CompilerServices;

namespace Drasario.RacingLine.DOTS
{
    public struct RacingLineBakedDataBlob
    {
        public RacingLineGatesNormals                    gatesNormalsData;
        public RacingLineLinksDirections                 linksDirectionsData;
        public RacingLineLinksDistances                  linksDistancesData;
        public RacingLineRouteLinksConnection            routeLinksConnectionData;
        public RacingLineRoutesLengths                   routesLengthsData;
        public RacingLineGatesNormalizedDistances        gatesNormalizedDistancesData;
        public RacingLineRouteGatesNormalizedDistances   routeGatesNormalizedDistancesData;
        public RacingLineLinksCurvatureData              linksCurvatureData;
        public RacingLineDataPointData                   dataPointData;
        public RacingLineZoneData                        zonesBakedData;
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float GetNormalizedDistanceFromGateIndex(int gateIndex)
        {
            return this.gatesNormalizedDistancesData.gatesNormalizedDistance[gateIndex];
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float GetNormalizedRouteDistanceFromGateIndex(int routeIndex, int gateIndex)
        {
            // This is a two-level lookup. The outer index picks the route's table and the inner
            // index picks the gate within it. For example, (1, 5) reads gate 5's normalized
            // distance along route 1.
            return this.routeGatesNormalizedDistancesData.gatesNormalizedDistance[routeIndex].routeToGateNormalizedDistance[gateIndex];
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float GetCurvatureRadiusFromGateLinkIndex(int linkIndex)
        {
            // The radius and its sign coefficient live in two separate arrays, both indexed by
            // link index. A full signed curvature therefore needs this getter and
            // GetCurvatureRadiusSignCoefFromGateLinkIndex with the same index.
            return this.linksCurvatureData.curvatureRadiusArray[linkIndex];
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float GetCurvatureRadiusSignCoefFromGateLinkIndex(int linkIndex)
        {
            return this.linksCurvatureData.signCoefArray[linkIndex];
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float GetRatioFromDataPointIndex(int dataPointIndex)
        {
            // This index counts data points, not gates or links.
            return this.dataPointData.ratioOnLinkArray[dataPointIndex];
        }
    }
}
