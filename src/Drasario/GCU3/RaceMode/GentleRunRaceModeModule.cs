/*
 * Runs the Gentle Run countdown. A timer starts at the setup's default value, drains each frame at
 * a rate read from a curve of race completion, and grows when drive-rating triggers score points,
 * converted at timer maximum divided by score to reach. PreStart reads the setup and subscribes to
 * drive-rating and race events. Start collects the player racers and registers for pause. Each
 * race start or restart resets the timer. When the timer reaches zero the race mode is asked to
 * move to its end state. Completion is the furthest player's share of the racing-line distance
 * over all laps.
 */
using System;
using System.Collections.Generic;

using Drasario.Common;
using Drasario.Core.Game;
using Drasario.DOTS;

using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.DriveRating;
using Drasario.GCU3.Race;
using Drasario.GCU3.RaceMode;
using Drasario.RacingLine.DOTS;

using Drasario.Racing.Game;
using Drasario.Racing.Racer;

using Unity.Entities;

using UnityEngine;
using AnimationCurve = UnityEngine.AnimationCurve;

namespace Drasario.GCU3.RaceMode
{
    using RacingLine = Drasario.RacingLine;
    /// <summary>
    /// Race mode module, handling the race concerning the Gentle Run rules:
    /// - Timer going progressively down as the races goes
    /// - More score = bigger timer
    /// - Game Over when the timer reaches 0
    /// </summary>
    public sealed class GentleRunRaceModeModule : IRaceModeModule, IPausable
    {
        /// <summary>
        /// Adding first removes the same handler, so a handler added twice is still invoked once
        /// per raise.
        /// </summary>
        public event Action<IDriveRatingTrigger> DriveRatingTriggerActivated
        {
            add
            {
                _driveRatingTriggerActivatedEvent -= value;
                _driveRatingTriggerActivatedEvent += value;
            }
            remove => _driveRatingTriggerActivatedEvent -= value;
        }

        public override bool HasUpdate => true;
        public override bool HasLateUpdate => true;
        public float TimerDefaultValue => _timerDefaultValue;
        public float TimerMaxValue => _timerMaxValue;
        public float CurrentTimer => _currentTimerValue;
        public float CompletionAtFinish => _completionAtFinish;

        /// <summary>
        /// Mirrors the PauseManager callbacks; Update does nothing while it is set.
        /// </summary>
        private bool _isPaused;
        private DriveRatingGameModeModule _driveRatingGameModeModule;
        private float _timerDefaultValue;
        private float _timerMaxValue;
        private bool _allowNegativeScore = false;
        private GentleRunRaceMode _gentleRunRaceMode;
        private bool _isFinished;
        private bool _isRaceStarted;
        private float _currentTimerValue;
        /// <summary>
        /// Seconds of timer gained per drive-rating point, e.g. a 60 s maximum and 1200 points to
        /// reach give 0.05 s per point.
        /// </summary>
        private float _pointsToSecondsCoeff;
        private List<IRacer> _racers;
        private AnimationCurve _raceProgressionCurve;
        private RacingLineDataCacheSystem _racingLineDataCacheSystem;
        private float _raceTotalLength;
        private float _raceOffsetedTotalLength;
        private RacingLine.DOTS.RacingLine _racingLine;
        private int _totalLapsCount;
        private float _beginDistanceOffset;
        private float _endDistanceOffset;
        private bool _isSplitScreenEnabled;
        /// <summary>
        /// Holds the DuringActivation triggers that are still active; the dictionary keeps, for
        /// each one, the points already turned into time.
        /// </summary>
        private List<IDriveRatingTrigger> _currentTriggers;
        private Dictionary<IDriveRatingTrigger, float> _cumulatedPointsPerTrigger;
        private float _completionAtFinish;
        private float _splitScreenDecreaseSpeedMultiplier;

        private Action<IDriveRatingTrigger> _driveRatingTriggerActivatedEvent;

        public GentleRunRaceModeModule(IGameMode gameMode) : base(gameMode)
        {
        }

        public override void OnGameModeStop()
        {
            // RestartRace was bound to OnRaceStarted as well, so it is removed with that same
            // handler.
            if (RaceMode != null)
            {
                RaceMode.RaceStarted -= OnRaceStarted;
                RaceMode.RestartRace -= OnRaceStarted;
                RaceMode.RaceFinished -= OnRaceFinished;
            }

            if (_driveRatingGameModeModule != null)
            {
                _driveRatingGameModeModule.TriggerActivated -= OnDriveRatingTriggerActivated;
                _driveRatingGameModeModule.TriggerDeactivated -= OnDriveRatingTriggerDeactivated;
            }

            if (_currentTriggers != null)
            {
                _currentTriggers.Clear();
                _currentTriggers = null;
            }

            if (_cumulatedPointsPerTrigger != null)
            {
                _cumulatedPointsPerTrigger.Clear();
                _cumulatedPointsPerTrigger = null;
            }

            if (_racers != null)
            {
                _racers.Clear();
                _racers = null;
            }

            PauseManager.Instance.UnregisterPausable(this);
            base.OnGameModeStop();
        }

        public override void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
        {
            base.OnGameModePreStart(ref gameModeRequiredOperations);

            if (!GameMode.TryGetFirstModuleOfType(out _driveRatingGameModeModule))
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes.GentleRun>("Could not start GentleRunRaceModeModule. No DriveRatingGameModeModule found.");
                return;
            }

            _driveRatingGameModeModule.TriggerActivated += OnDriveRatingTriggerActivated;
            _driveRatingGameModeModule.TriggerDeactivated += OnDriveRatingTriggerDeactivated;

            // From here on, an early return leaves the drive-rating handlers attached but the
            // timer settings unread and the race events unsubscribed, so _isRaceStarted never
            // becomes true.
            IGCU3RaceMode baseCurrentGameMode = GameModeManager.Instance.CurrentGameMode as IGCU3RaceMode;
            _gentleRunRaceMode = baseCurrentGameMode as GentleRunRaceMode;
            if (_gentleRunRaceMode == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>("There is no GentleRunRaceModeModule !");
                return;
            }

            if (GCU3RaceModeHelpers.TryGetCurrentRaceModeSetup(out IRaceModeSetup currentSetup) is false ||
                (currentSetup is GentleRunRaceModeSetup) is false)
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes.Classic>("There is no IRaceModeSetup !");
                return;
            }

            GentleRunRaceModeSetup gentleRunRaceModeSetup = currentSetup as GentleRunRaceModeSetup;
            _timerDefaultValue = gentleRunRaceModeSetup.DefaultTimerValue;
            _timerMaxValue = gentleRunRaceModeSetup.TimerMaxValue;
            // The split-screen flag is set only in OnGameModeStart, which then switches to the
            // split-screen score; until then the solo score is used.
            int scoreToReach = _isSplitScreenEnabled ? gentleRunRaceModeSetup.ScoreToReachInSplitScreen : gentleRunRaceModeSetup.ScoreToReachInSolo;
            _pointsToSecondsCoeff = _timerMaxValue / scoreToReach;
            _allowNegativeScore = gentleRunRaceModeSetup.AllowNegativeScore;
            _raceProgressionCurve = gentleRunRaceModeSetup.TimerModifierCurve;
            _splitScreenDecreaseSpeedMultiplier = gentleRunRaceModeSetup.SplitScreenDecreaseSpeedMultiplier;
            // OnRaceStarted handles both a first start and a restart, so every restart resets the
            // timer through Init.
            RaceMode.RaceStarted += OnRaceStarted;
            RaceMode.RestartRace += OnRaceStarted;
            RaceMode.RaceFinished += OnRaceFinished;
        }

        public override void OnGameModeStart()
        {
            base.OnGameModeStart();

            if(_gentleRunRaceMode.TryGetFirstModuleOfType(out RacersManagementModule racersManager) is false)
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes.GentleRun>(GetType().Name, "Can't set score as there is no RacersManagementModule");
                return;
            }

            _racers = new List<IRacer>();
            racersManager.GetPlayerRacers(ref _racers);
            // More than one player racer counts as split screen, which also scales the drain rate
            // in GetTimeModifier.
            _isSplitScreenEnabled = _racers.Count > 1;
            if (_isSplitScreenEnabled &&
                GCU3RaceModeHelpers.TryGetCurrentRaceModeSetup(out IRaceModeSetup currentSetup) &&
                currentSetup is GentleRunRaceModeSetup gentleRunRaceModeSetup)
            {
                _pointsToSecondsCoeff = _timerMaxValue / gentleRunRaceModeSetup.ScoreToReachInSplitScreen;
            }
            // UpdateCurrentTriggerPoints returns early until these collections exist.
            _currentTriggers = new List<IDriveRatingTrigger>();
            _cumulatedPointsPerTrigger = new Dictionary<IDriveRatingTrigger, float>();
            PauseManager.Instance.RegisterPausable(this);
        }

        public void OnGamePaused()
        {
            _isPaused = true;
        }

        public void OnGameResumed()
        {
            _isPaused = false;
        }

        public override void Update(float deltaTime)
        {
            base.Update(deltaTime);

            // Nothing drains before the first race start, after the finish, or while paused.
            if (_isFinished || !_isRaceStarted || _isPaused) return;

            UpdateTimer(deltaTime);

            if (_currentTimerValue <= 0)
            {
                // The flag is set before the transition request so that the request is made only
                // once.
                _isFinished = true;
                _gentleRunRaceMode.TryTransitionToRaceEndState();
            }
        }

        public override void LateUpdate(float deltaTime)
        {
            // Runs without Update's pause, start or finish checks; it only waits for the trigger
            // list to exist.
            UpdateCurrentTriggerPoints();
        }

        public void OnDistanceBetweenSplitPlayersTooHigh()
        {
            // Forces the end: UpdateTimer clamps this value to 0 on the next Update after the race
            // has started while unpaused, and the end state is then requested.
            _currentTimerValue = float.MinValue;
        }

        private void UpdateDriveRatingScore(int cumulatedPoints)
        {
            // Example: 100 points at 0.05 s per point add 5 s; negative points take time away.
            float timeToAdd = cumulatedPoints * _pointsToSecondsCoeff;
            AddTime(timeToAdd);
        }

        private void Init()
        {
            _isFinished = false;
            // Resets the timer to the default value on every start and restart.
            _currentTimerValue = _timerDefaultValue;
            World world = CommonDOTSManager.Instance.GetMainWorld();
            _racingLineDataCacheSystem = world.GetExistingSystemManaged<RacingLineDataCacheSystem>();
            _totalLapsCount = _gentleRunRaceMode.GetLapCount();
            if (_totalLapsCount < 0) _totalLapsCount = 1; // In freeroam, the laps count is -1 but we really need the current lap.
        }

        private void UpdateTimer(float deltaTime)
        {
            // The drain is deltaTime times the curve at the current completion, e.g. 0.02 s × 1.5
            // = 0.03 s, or 0.015 s with a split-screen multiplier of 0.5; the timer never goes
            // below 0.
            float timeModifier = deltaTime * GetTimeModifier();
            float timeAdvanceToAdd = timeModifier;
            _currentTimerValue = Mathf.Max(_currentTimerValue - timeAdvanceToAdd, 0);
        }

        private float GetTimeModifier()
        {
            float completion = GetCompletion();
            float timeModifier = _raceProgressionCurve.Evaluate(completion);

            if (_isSplitScreenEnabled)
            {
                timeModifier *= _splitScreenDecreaseSpeedMultiplier;
            }
            
            return timeModifier;
        }

        private void AddTime(float timeToAdd)
        {
            // Only the maximum is enforced here; a negative amount can push the timer below 0,
            // which the next UpdateTimer clamps to 0 and Update then treats as the end.
            _currentTimerValue = Mathf.Min(_currentTimerValue + timeToAdd, _timerMaxValue);
        }

        private void UpdateCurrentTriggerPoints()
        {
            if (_currentTriggers == null) return;

            foreach (IDriveRatingTrigger trigger in _currentTriggers)
            {
                if (_cumulatedPointsPerTrigger.TryGetValue(trigger, out float pointsWhenActivated))
                {
                    // Example: with a baseline of 0 and 2.6 cumulated points, 3 points are added
                    // and the baseline moves to 3; at 3.2 the next frame, the 0.2 rounds to 0 and
                    // nothing is added.
                    float triggerPointsToAdd = trigger.CumulatedPoints - pointsWhenActivated;
                    // Whole points are added each frame; the baseline moves only by what was
                    // added, so fractions carry over to later frames.
                    int roundedPointsToAdd = Mathf.RoundToInt(triggerPointsToAdd);
                    UpdateDriveRatingScore(roundedPointsToAdd);
                    _cumulatedPointsPerTrigger[trigger] = pointsWhenActivated + roundedPointsToAdd;
                    // Raised every late update for each tracked trigger, even when 0 points were
                    // added.
                    _driveRatingTriggerActivatedEvent?.Invoke(trigger);
                }
            }
        }

        private void OnRaceStarted()
        {
            Init();
            _isRaceStarted = true;
        }

        private void OnRaceFinished(bool playerGaveUp, float raceTime)
        {
            _isFinished = true;
            _completionAtFinish = GetCompletion();
        }

        private void OnDriveRatingTriggerActivated(IDriveRatingTrigger trigger, IDriveRatingTriggerSettings settings, string alternativeDisplayName = null)
        {
            if (settings.ScoringType is TriggerScoringType.OnActivation)
            {
                // Without AllowNegativeScore, a trigger scoring zero or less is ignored and raises
                // no event; with it, negative points remove time.
                if (trigger.CumulatedPoints <= 0 && !_allowNegativeScore) return;
                UpdateDriveRatingScore(Mathf.RoundToInt(trigger.CumulatedPoints));
                _driveRatingTriggerActivatedEvent?.Invoke(trigger);
            }
            else if (settings.ScoringType is TriggerScoringType.DuringActivation)
            {
                // A baseline of 0 counts every point the trigger has gathered so far; a second
                // activation of a trigger already tracked is ignored.
                if (_cumulatedPointsPerTrigger.TryAdd(trigger, 0))
                {
                    _currentTriggers.Add(trigger);
                }
            }
        }

        private void OnDriveRatingTriggerDeactivated(IDriveRatingTrigger trigger, IDriveRatingTriggerSettings settings)
        {
            // Removing a trigger that was never tracked, such as an OnActivation one, changes
            // nothing.
            _currentTriggers.Remove(trigger);
            _cumulatedPointsPerTrigger.Remove(trigger);
        }

        public float GetCompletion()
        {
            // The furthest player sets the completion; with no player racers it stays 0.
            float completion = 0;

            foreach (IRacer racer in _racers)
            {
                float racerCompletion = GetPlayerCompletion(racer);
                if(racerCompletion > completion)
                {
                    completion = racerCompletion;
                }
            }

            return completion;
        }

        private float GetPlayerCompletion(IRacer racer)
        {
            Entity dynamicsEntity = racer.VehicleActor.DynamicsModule.Dynamics.EntityECS;
            // Uses the oldest cached frame of racing-line data; without any, the completion is 0.
            if (_racingLineDataCacheSystem.TryGetOldestFrameRacingLineUserData(dynamicsEntity, out RacingLineDataCacheSystem.RacingLineUserData userData) is false)
            {
                return 0;
            }

            // The total length is computed once, from the first racer that has data, and kept
            // across restarts because Init does not reset it; after a failure it is tried again on
            // the next call.
            if (_raceTotalLength <= 0)
            {
                ComputeTotalRaceLength(userData);
                if (_raceTotalLength <= 0)
                {
                    IDrasarioLogger.LogError<GCU3Tags.RaceModes.GentleRun>(GetType().Name, "The race length computation failed, can't compute completion.");
                    return 0;
                }
            }

            if (_raceOffsetedTotalLength <= 0) return 0;

            // A negative lap index gives a completion of 0.
            if (userData.lapIndex < 0) return 0;

            // Example: a normalized distance of 0.5, a 2000 m main route and a 3-lap total of 6000
            // m give 0.5 × 2000 / 6000 ≈ 0.17.
            return userData.rankingNormalizedDistance * _racingLine.GetMainRouteLength() / _raceOffsetedTotalLength;
        }

        private void ComputeTotalRaceLength(RacingLineDataCacheSystem.RacingLineUserData data)
        {
            if (TryGetCurrentRacingLineDataContainer(out RacingLineDataContainer racingLineDataContainer) is false)
            {
                // On failure the length stays 0, which GetPlayerCompletion logs as an error and
                // answers with 0.
                _raceTotalLength = 0;
                IDrasarioLogger.LogError<GCU3Tags.RaceModes.GentleRun>("RacingLine data container not found : sould never happen !");
                return;
            }

            _racingLine = new RacingLine.DOTS.RacingLine(racingLineDataContainer);
            float segmentLength = RacingLineHelpers.ComputeRacingLineLapLength(_racingLine, true, false);
            // Lap length times lap count, where freeroam counts as one lap through Init.
            _raceTotalLength = segmentLength * _totalLapsCount;
            ComputeOffsetedTotalRaceLength();
        }

        private void ComputeOffsetedTotalRaceLength()
        {
            // Removes the start offset from the total and adds the end offset.
            _raceOffsetedTotalLength = _raceTotalLength - _beginDistanceOffset + _endDistanceOffset;
        }

        private bool TryGetCurrentRacingLineDataContainer(out RacingLineDataContainer racingLineDataContainer)
        {
            // A missing Gentle Run mode and a missing racing-line module both return false with a
            // null container.
            if (_gentleRunRaceMode == default)
            {
                racingLineDataContainer = null;
                return false;
            }

            if (_gentleRunRaceMode.TryGetFirstModuleOfType(out IRacingLineManagementModule racingLineDataCacheModule) is false)
            {
                racingLineDataContainer = null;
                return false;
            }

            racingLineDataContainer = racingLineDataCacheModule.GetRacingLineDataContainer();
            return true;
        }
    }
}
