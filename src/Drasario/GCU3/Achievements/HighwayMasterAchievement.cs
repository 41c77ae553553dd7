/*
 * Counts vehicles grazed in highway races across sessions and unlocks an achievement once the
 * saved total plus the current race's grazes reaches the required count. In a GentleRunRaceMode
 * race, OnRaceStarted loads the saved total and resets the per-race counter. Each grazing
 * activation adds one and checks the sum, and OnRaceFinished adds the race's count to the save.
 * The loaded total stays fixed during the race and only the per-race count is written back, so the
 * saved total grows by the grazes counted in each race.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.GCU3.Game.DriveRating;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Race;
using Drasario.GCU3.Save;

namespace Drasario.GCU3.Achievements
{
    internal sealed class HighwayMasterAchievement : IGrazingAchievementAgent
    {
        private HighwayMasterAchievementParameters _highwayMasterAchievementParameters;
        /// <summary>
        /// Total read from the save at race start; it is not changed during the race.
        /// </summary>
        private int _initialAmountGrazedVehicles;
        /// <summary>
        /// Grazes counted in the current race; reset to zero at each highway race start.
        /// </summary>
        private int _currentAmountGrazedVehicles;

        public HighwayMasterAchievement(HighwayMasterAchievementParameters highwayMasterAchievementParameters) : base(highwayMasterAchievementParameters)
        {
            _highwayMasterAchievementParameters = highwayMasterAchievementParameters;
        }

        public override void Dispose()
        {
            _highwayMasterAchievementParameters = null;
            base.Dispose();
        }

        /// <summary>
        /// The mode check comes before base.OnRaceStarted, so outside highway mode the base start
        /// handling is skipped and both counters keep their previous values.
        /// </summary>
        protected override void OnRaceStarted()
        {
            if (!IsInHighwayMode())
            {
                IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag.HighwayMasterAchievementTag>(GetType().Name,
                    "The current race is not a Highway mode. Ignore this achievement.");
                return;
            }
            
            base.OnRaceStarted();
            _initialAmountGrazedVehicles = RetrieveAmountGrazedVehiclesFromSave();
            _currentAmountGrazedVehicles = 0;
        }

        /// <summary>
        /// Unlike the start handler, the base finish handler runs before the mode check. The mode
        /// is read again here from the current game mode.
        /// </summary>
        protected override void OnRaceFinished(bool gaveUp)
        {
            base.OnRaceFinished(gaveUp);
            
            if (!IsInHighwayMode())
            {
                return;
            }

            IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag.HighwayMasterAchievementTag>(GetType().Name, 
                $"The player complete a highway race while grazing {_currentAmountGrazedVehicles} vehicles. "
                + $"The total amount of grazed vehicle is {_initialAmountGrazedVehicles + _currentAmountGrazedVehicles}");
            
            SaveAmountGrazedVehicles();
        }

        /// <summary>
        /// Each activation counts as one grazed vehicle. Example: with 995 saved and 1000 required,
        /// the fifth activation of a race gives 995 + 5 = 1000, so the achievement unlocks and
        /// grazing events are unregistered.
        /// </summary>
        protected override void OnGrazingTrafficDriveRatingActivated(IGrazingTrafficDriveRatingTrigger grazingTrafficDriveRatingTrigger)
        {
            _currentAmountGrazedVehicles++;
            bool isConditionValidated = EvaluateCondition();
            IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag.HighwayMasterAchievementTag>(GetType().Name,
                "On Grazing Traffic Drive Rating Activated\n"
                + $"Initial Amount Grazed Vehicles = {_initialAmountGrazedVehicles}\n"
                + $"Current Amount Grazed Vehicles = {_currentAmountGrazedVehicles}\n"
                + $"Is Condition Validated = {isConditionValidated}");
            
            if (isConditionValidated)
            {
                UnlockAchievement();
                UnregisterGrazingTriggerEvents();
            }
        }
        
        /// <summary>
        /// The comparison is inclusive: a sum equal to RequiredGrazedVehiclesCount already passes.
        /// </summary>
        private bool EvaluateCondition()
        {
            return _initialAmountGrazedVehicles + _currentAmountGrazedVehicles >= _highwayMasterAchievementParameters.RequiredGrazedVehiclesCount;
        }

        private bool IsInHighwayMode()
        {
            IGameMode gameMode = GameModeManager.Instance.CurrentGameMode;
            return gameMode is GentleRunRaceMode;
        }

        private int RetrieveAmountGrazedVehiclesFromSave()
        {
            return GCU3SaveStrategy.Instance.GetModule<GCU3AchievementsSaveModule>().GetTotalAmountGrazedVehiclesOnHighway();
        }

        /// <summary>
        /// As async void, this is not awaited by OnRaceFinished, so the save write may finish after
        /// the race-end handler returns. Races with no grazes skip the write.
        /// </summary>
        private async void SaveAmountGrazedVehicles()
        {
            if (_currentAmountGrazedVehicles == 0)
            {
                return;
            }
            await GCU3SaveStrategy.Instance.GetModule<GCU3AchievementsSaveModule>().IncreaseTotalAmountGrazedVehiclesOnHighway(_currentAmountGrazedVehicles);
        }
    }
}
