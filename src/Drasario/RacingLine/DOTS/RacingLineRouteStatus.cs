/*
 * ECS component that records an entity's current route, its previous route and whether a route
 * change is forced. NULL sets both route ids to RacingLineRouteId.NULL.
 */
using Unity.Entities;

namespace Drasario.RacingLine.DOTS
{
    public struct RacingLineRouteStatus : IComponentData
    {
        public RacingLineRouteId CurrentRouteId;
        public RacingLineRouteId PreviousRouteId;
        public bool ForceRouteChange;

        public static readonly RacingLineRouteStatus NULL = new RacingLineRouteStatus()
        {
            CurrentRouteId = RacingLineRouteId.NULL,
            PreviousRouteId = RacingLineRouteId.NULL,
            ForceRouteChange = false
        };
    }
}
