/*
 * Accumulates, across races and sessions, the time the hero vehicle spends at or above a speed
 * threshold, and unlocks an achievement once the total exceeds a required number of minutes.
 * OnRaceStarted loads the saved time, resets the per-race counter and checks whether the saved
 * total is already enough. OnUpdate adds each frame's delta time spent over the threshold, and
 * OnRaceFinished adds the race's time to the save. HasUpdate is false outside races and after
 * completion.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Race;
using Drasario.GCU3.Save;
using Drasario.Racing.Actor.VehicleActor;
using UnityEngine;

namespace Drasario.GCU3.Achievements
{
    internal sealed class KeepHighSpeedAchievement : IRaceAchievementAgent, IUpdatableAchievementAgent
    {
        private KeepHighSpeedAchievementParameters _keepHighSpeedAchievementParameters;

        /// <summary>
        /// Seconds over the threshold loaded from the save at race start.
        /// </summary>
        private float _initialDurationOverThresholdVelocity;
        /// <summary>
        /// Seconds over the threshold in the current race; only this part is written back at race
        /// end.
        /// </summary>
        private float _currentDurationOverThresholdVelocity;

        private bool _isInRace;
        private bool _isAchievementCompleted;
        
        public bool HasUpdate => _isInRace && !_isAchievementCompleted;

        public KeepHighSpeedAchievement(KeepHighSpeedAchievementParameters keepHighSpeedAchievementParameters) : base(keepHighSpeedAchievementParameters)
        {
            _keepHighSpeedAchievementParameters = keepHighSpeedAchievementParameters;
        }

        public override void Dispose()
        {
            _keepHighSpeedAchievementParameters = null;
            base.Dispose();
        }

        /// <summary>
        /// Checking at start lets a saved total that already exceeds the target unlock before any
        /// driving. _isInRace is set last, after the check and the log.
        /// </summary>
        protected override void OnRaceStarted()
        {
            base.OnRaceStarted();
            _initialDurationOverThresholdVelocity = RetrieveDurationOverThresholdVelocityFromSave();
            _currentDurationOverThresholdVelocity = 0.0f;
            _isAchievementCompleted = EvaluateDistanceThresholdReached();
            if (_isAchievementCompleted)
            {
                UnlockAchievement();
            }
            
            IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag.KeepHighSpeedAchievementTag>(GetType().Name,
                "Start the race\n"
                + $"Initial Duration Over Threshold Velocity = {_initialDurationOverThresholdVelocity}s\n"
                + $"Is Achievement Completed = {_isAchievementCompleted}");
            _isInRace = true;
        }

        /// <summary>
        /// The race's time is saved whether or not the player gave up, and _isInRace is cleared
        /// after the save call.
        /// </summary>
        protected override void OnRaceFinished(bool gaveUp)
        {
            base.OnRaceFinished(gaveUp);
            SaveDurationOverThresholdVelocity();
            IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag.KeepHighSpeedAchievementTag>(GetType().Name,
                $"During this race, the user drove over {_keepHighSpeedAchievementParameters.MinimumRequiredVelocityInKmH}km/h for {_currentDurationOverThresholdVelocity}s");
            _isInRace = false;
        }

        /// <summary>
        /// Time is added only on frames where the speed check passes. Slower frames add nothing and
        /// do not reset the counter, so the time does not need to be continuous. Example: with the
        /// default 5 minutes the target is 300 s, and 290 s saved plus 10.5 s this race gives 300.5
        /// s, which unlocks.
        /// </summary>
        public void OnUpdate(float deltaTime)
        {
            if (!IsPlayerOverRequiredVelocity())
            {
                return;
            }

            _currentDurationOverThresholdVelocity += deltaTime;

            if (EvaluateDistanceThresholdReached())
            {
                UnlockAchievement();
                _isAchievementCompleted = true;
            }
        }
        
        /// <summary>
        /// Uses the hero vehicle's longitudinal speed with an inclusive comparison; a missing
        /// actor, or one that is not a VehicleActor, returns false.
        /// </summary>
        private bool IsPlayerOverRequiredVelocity()
        {
            VehicleActor vehicleActor = HeroRacer.VehicleActor as VehicleActor;
            if (vehicleActor != null && vehicleActor.GetLongitudinalVelocityInKmph() >= _keepHighSpeedAchievementParameters.MinimumRequiredVelocityInKmH)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Minutes are converted to seconds by multiplying by 60. The comparison is strict, so a
        /// total exactly equal to the required seconds does not yet count.
        /// </summary>
        private bool EvaluateDistanceThresholdReached()
        {
            float currentTotalVelocityOverThresholdDurationInSeconds = _initialDurationOverThresholdVelocity + _currentDurationOverThresholdVelocity;
            float requiredTotalVelocityOverThresholdDurationInSeconds = _keepHighSpeedAchievementParameters.RequiredDurationInMinutes * 60.0f;
            return currentTotalVelocityOverThresholdDurationInSeconds > requiredTotalVelocityOverThresholdDurationInSeconds;
        }

        private float RetrieveDurationOverThresholdVelocityFromSave()
        {
            return GCU3SaveStrategy.Instance.GetModule<GCU3AchievementsSaveModule>().GetDurationOverHighVelocity();
        }

        /// <summary>
        /// Durations approximately zero skip the write, so races with no time over the threshold do
        /// not touch the save. OnRaceFinished does not await this async void method.
        /// </summary>
        private async void SaveDurationOverThresholdVelocity()
        {
            if (Mathf.Approximately(_currentDurationOverThresholdVelocity, 0.0f))
            {
                return;
            }
            await GCU3SaveStrategy.Instance.GetModule<GCU3AchievementsSaveModule>().IncreaseDurationOverHighVelocity(_currentDurationOverThresholdVelocity);
        }
    }
}
