/*
 * Unlocks an achievement once a grazing-traffic drive rating trigger reports a graze count at or
 * above the configured requirement. The count comes from the trigger's own GrazingCount and is not
 * summed here, so each activation is judged on its own.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.GCU3.Game.DriveRating;

namespace Drasario.GCU3.Achievements
{
    internal sealed class GentleRunAchievement : IGrazingAchievementAgent
    {
        private GentleRunAchievementParameters _gentleRunAchievementParameters;

        public GentleRunAchievement(GentleRunAchievementParameters gentleRunAchievementParameters) : base(gentleRunAchievementParameters)
        {
            _gentleRunAchievementParameters = gentleRunAchievementParameters;
        }

        public override void Dispose()
        {
            _gentleRunAchievementParameters = null;
            base.Dispose();
        }

        protected override void OnGrazingTrafficDriveRatingActivated(IGrazingTrafficDriveRatingTrigger grazingTrafficDriveRatingTrigger)
        {
            int grazingCount = grazingTrafficDriveRatingTrigger.GrazingCount;
            IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag.GentleRunAchievementTag>(GetType().Name,
                $"On Grazing Traffic Drive Rating Activated.\nGrazing Count = {grazingCount}");

            // Grazing events are unregistered right after the unlock, so this handler stops
            // running once the achievement is earned.
            if (grazingCount >= _gentleRunAchievementParameters.RequiredGrazingNumber)
            {
                UnlockAchievement();
                UnregisterGrazingTriggerEvents();
            }
        }
    }
}
