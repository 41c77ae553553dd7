using Drasario.RacingLine.DOTS;
using Unity.Entities;

namespace Drasario.GCU3.Ai.DOTS
{
    /// <summary>
    /// A component to set the next route the AI should follow.
    /// </summary>
    public struct TrafficAiRouteSelection : IComponentData
    {
        /// <summary>
        /// Identifies the route the AI switches to next.
        /// </summary>
        public RacingLineRouteId targetRouteId;

        public TrafficAiRouteSelection(RacingLineRouteId targetRouteId)
        {
            this.targetRouteId = targetRouteId;
        }
    }
}
