using Drasario.GCU3.GameModes.PerformanceShop;

namespace Drasario.GCU3.Game.PerformanceShop
{
    public static class PlacementIntentionExtensions
    {
        /// <summary>
        /// Construction and deployment both put up a new building.
        /// </summary>
        public static bool IsErection(this PlacementIntention phase)
        {
            return phase == PlacementIntention.Construction || phase == PlacementIntention.Deployment;
        }
    }
}
