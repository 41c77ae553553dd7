/*
 * Unlocks when the hero finishes a duel race without giving up, wins it and ends with life equal
 * to total life. On race finish it looks for a DuelRaceModeModule on the race mode, so any other
 * race is ignored. It then reads the hero's RacerDuelDatas by id for the win flag and the health
 * check.
 */
namespace Drasario.GCU3.Achievements
{
    using Drasario.Common;
    using Drasario.Core.Game;
    using Drasario.GCU3.Race;
    using UnityEngine;

    /// <summary>
    /// <see cref="IAchievementAgent"/> implementation for the perfect duelist achievement.<br/>
    /// The player wins in Duel mode with his full HP left.
    /// </summary>
    internal sealed class PerfectDuelistAchievement : IRaceAchievementAgent
    {
        #region Constructors

        internal PerfectDuelistAchievement(AchievementParameter achievementParameter) : base(achievementParameter) { }

        #endregion

        #region Private Methods

        private bool HasWon(DuelRaceModeModule duelRaceModeModule)
        {
            // The hero is looked up by id here and again in HasFullHealth.
            RacerDuelDatas data = duelRaceModeModule.GetDuelRacerFromID(HeroRacer.Id);

            return data.HasWin;
        }

        private bool HasFullHealth(DuelRaceModeModule duelRaceModeModule)
        {
            RacerDuelDatas data = duelRaceModeModule.GetDuelRacerFromID(HeroRacer.Id);
            float playerLife = data.PlayerLife;
            float lifeMax = data.TotalLife;

            // Mathf.Approximately because HP from DuelData is a Single.
            IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag.PerfectDuelistAchievementTag>(GetType().Name, $"The player won a Duel mode with {playerLife}/{lifeMax}HP");
            // Approximately treats values within a small relative tolerance as equal. With a total
            // of 100, a difference below 0.0001 still counts as full health, while 99.5 does not.
            return Mathf.Approximately(playerLife, lifeMax);
        }

        #endregion

        #region IRacerAchievementAgent

        protected override void OnRaceFinished(bool gaveUp)
        {
            // A race the player gave up is not checked, whatever the duel data says.
            if (gaveUp)
            {
                return;
            }

            if (!RaceMode.TryGetFirstModuleOfType(out DuelRaceModeModule duelRaceModeModule))
            {
                IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag.PerfectDuelistAchievementTag>(GetType().Name, $"Finish a race which is not a \"Duel\". Ignore this achievement.");
                return;
            }

            // Because the win check comes first, the health check and its debug log run only for
            // wins.
            if (!HasWon(duelRaceModeModule))
            {
                return;
            }

            if (HasFullHealth(duelRaceModeModule))
            {
                UnlockAchievement();
            }
        }

        #endregion
    }
}
