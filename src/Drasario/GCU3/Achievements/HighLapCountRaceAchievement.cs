/*
 * Unlocks an achievement when a race finishes without the player giving up, in a classic race mode
 * that has a win mode and at least the required lap count. OnRaceFinished runs the base handler,
 * skips races the player gave up, then EvaluateCondition checks the current RaceMode in order: win
 * mode, ClassicRaceMode type, lap count.
 */
using Drasario.Common;
using Drasario.GCU3.RaceMode;

namespace Drasario.GCU3.Achievements
{
    internal sealed class HighLapCountRaceAchievement : IRaceAchievementAgent
    {
        private HighLapCountRaceAchievementParameters _highLapCountRaceAchievementParameters;

        internal HighLapCountRaceAchievement(HighLapCountRaceAchievementParameters highLapCountRaceAchievementParameters) : base(highLapCountRaceAchievementParameters)
        {
            _highLapCountRaceAchievementParameters = highLapCountRaceAchievementParameters;
        }

        public override void Dispose()
        {
            _highLapCountRaceAchievementParameters = null;
            base.Dispose();
        }

        /// <summary>
        /// The win-mode flag and lap count are read before any check so the debug log shows them
        /// even for rejected races. Example: with the default 10 laps, a classic race with a win
        /// mode and 10 laps returns true, while 9 laps returns false.
        /// </summary>
        private bool EvaluateCondition()
        {
            bool hasWinRaceMode = RaceMode.HasWinRaceMode();
            int lapCount = RaceMode.GetLapCount();
            IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag.HighLapCountAchievementTag>(GetType().Name,
                $"Has Win Race Mode : {hasWinRaceMode}\n"
                + $"Lap Count : {lapCount}\n"
                + $"Required Lap Count : {_highLapCountRaceAchievementParameters.RequiredLapCount}");
            
            if (!hasWinRaceMode)
            {
                return false;
            }

            if (!(RaceMode is ClassicRaceMode))
            {
                IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag.HighLapCountAchievementTag>(GetType().Name,
                    "Not in a ClassicRaceMode. Ignore this achievement.");
                return false;
            }

            if (lapCount >= _highLapCountRaceAchievementParameters.RequiredLapCount)
            {
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// The base handler runs before the give-up check, so it also runs for abandoned races.
        /// </summary>
        protected override void OnRaceFinished(bool gaveUp)
        {
            base.OnRaceFinished(gaveUp);

            if (gaveUp)
            {
                return;
            }

            if (EvaluateCondition())
            {
                UnlockAchievement();
            }
        }
    }
}
