/*
 * Settings interface combining blob-database registration and blobification, with an internal enum
 * of settings ids spaced 100 apart, one id per settings category.
 */
using Drasario.DOTS;

namespace Drasario.Ai.DOTS
{
    public interface IAISettings : IBlobAssetDatabaseRegistrar, IBlobifiable
    {
        internal enum SettingsIds
        {
            HeatmapInfluencer = 100,
            PathFollowing = 200,
            RacingLineToPath = 300,
            Heatmap = 400,
            RoutePlanification = 500,
            Driving = 600,
            Pid = 700,
            Controls = 800,
            Steering = 900,
            Avoidance = 1000
        }
    }
}
