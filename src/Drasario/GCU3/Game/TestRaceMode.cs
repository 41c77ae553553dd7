/*
 * A test race mode that builds a hierarchical state machine. A top-level machine goes from
 * Initialization into RaceLoop, whose child machine cycles RaceStart, Race and RaceEnd. RaceStart
 * runs its own child machine: it locks input, streams the track, places vehicles, then plays the
 * intro, prepares racers, counts down and unlocks input. RaceEnd runs a short child machine that
 * locks input and then shows the test results menu. Retry restarts the race-loop child machine at
 * RaceStart.
 */
using Drasario.Common;
using Drasario.Core.FiniteStateMachine;
using Drasario.Core.Game;
using Drasario.GCU3.Race;
using Drasario.GCU3.RaceMode;
using Drasario.GCU3.Racing;
using Drasario.GCU3.UI;
using Drasario.Racing.Game;
using UnityEngine;

namespace Drasario.GCU3.Game
{
    public sealed class TestRaceMode : IGCU3RaceMode
    {
        [Header("Test")]
        [SerializeField] private RaceEndUIModuleParameters _endUIParameters;
        [SerializeField] private TestCheckpointARTimeGapParameters _checkpointARParameters;

        #region FSM creation
        /// <summary>
        /// The integer values serve as state ids. InputLock and CameraInputLock are reused in the
        /// separate pre-race and race-end machines.
        /// </summary>
        public enum States
        {
            Initialization = 0,
            VehiclePlacement = 1,
            TrackStreaming = 2,
            InputLock = 20,
            CameraInputLock = 22,
            CinematicIntro = 100,
            RaceLoop = 120,
            RacersPreparation = 121,
            RaceStart = 130,
            RaceCountdown = 131,
            InputUnlock = 140,
            RewindInputUnlock = 141,
            CameraInputUnlock = 142,
            Race = 150,
            RaceEnd = 160,
            ScoreAssignment = 161,
            RaceEndUI = 170
        }

        /// <summary>
        /// Base modules are added first, then the test end UI and checkpoint time-gap modules. The
        /// results of TryAddModule are discarded.
        /// </summary>
        protected sealed override void BuildModules()
        {
            base.BuildModules();
            _ = TryAddModule(new TestRaceEndUIModule(this, _endUIParameters.EndRaceUI, true));
            _ = TryAddModule(new TestCheckpointARTimeGapModule(this, _checkpointARParameters));
        }

        protected override FiniteStateMachine BuildFiniteStateMachine()
        {
            var initializationState = new RaceInitializationState((int)States.Initialization, this);
            var raceLoopState = new RaceLoopState((int)States.RaceLoop, this);
            // The race loop starts at RaceStart, so every pass, retries included, runs the
            // pre-race sequence.
            var raceLoopFsm = new FiniteStateMachine((int)States.RaceStart);

            // Race Start
            var raceStartState = new GCU3RaceStartState((int)States.RaceStart, this, (int)States.Race);
            // Pre-race order, from the next-state ids: InputLock → TrackStreaming →
            // CameraInputLock → VehiclePlacement → CinematicIntro → RacersPreparation →
            // RaceCountdown → InputUnlock → CameraInputUnlock.
            var preraceFsm = new FiniteStateMachine((int)States.InputLock);

            // If RaceModeData is null or not GCU3RaceModeData, the intro is skipped by default
            // (true).
            bool shouldSkipCinematicIntro = ((RaceModeData as GCU3RaceModeData)?.SkipCinematicIntroOnRetry) ?? true;
            var inputLockState = new GCU3RacersInputManagementState((int)States.InputLock, this, false, (int)States.TrackStreaming);
            var placementState = new GCU3VehiclesPlacementState((int)States.VehiclePlacement, this, (int)States.CinematicIntro);
            var trackStreamingState = new GCU3RaceTrackStreamingState((int)States.TrackStreaming, this, (int)States.CameraInputLock);
            var cameraInputLockState = new GCU3CameraInputManagementState((int)States.CameraInputLock, this, false, (int)States.VehiclePlacement);
            var cinematicIntroState = new GCU3RaceCinematicIntroState((int)States.CinematicIntro, this, shouldSkipCinematicIntro, HalfFadeToCountdownDuration, (int)States.RacersPreparation);
            var racePreparationState = new RacePreparationState((int)States.RacersPreparation, this, (int)States.RaceCountdown);
            var raceCountDownState = new GCU3RaceCountdownState((int)States.RaceCountdown, this, (int)States.InputUnlock);
            var inputUnlockState = new GCU3RacersInputManagementState((int)States.InputUnlock, this, true, (int)States.CameraInputUnlock);
            // No next-state id is passed here, which makes this the last state of the pre-race
            // chain.
            var cameraInputUnlockState = new GCU3CameraInputManagementState((int)States.CameraInputUnlock, this, true);

            preraceFsm.AddState(inputLockState);
            preraceFsm.AddState(trackStreamingState);
            preraceFsm.AddState(cameraInputLockState);
            preraceFsm.AddState(placementState);
            preraceFsm.AddState(cinematicIntroState);
            preraceFsm.AddState(racePreparationState);
            preraceFsm.AddState(raceCountDownState);
            preraceFsm.AddState(inputUnlockState);
            preraceFsm.AddState(cameraInputUnlockState);

            // The transitions mirror the next-state ids given to the constructors. The two must
            // stay in sync when states are reordered.
            _ = preraceFsm.AddTransition(inputLockState, trackStreamingState);
            _ = preraceFsm.AddTransition(trackStreamingState, cameraInputLockState);
            _ = preraceFsm.AddTransition(cameraInputLockState, placementState);
            _ = preraceFsm.AddTransition(placementState, cinematicIntroState);
            _ = preraceFsm.AddTransition(cinematicIntroState, racePreparationState);
            _ = preraceFsm.AddTransition(racePreparationState, raceCountDownState);
            _ = preraceFsm.AddTransition(raceCountDownState, inputUnlockState);
            _ = preraceFsm.AddTransition(inputUnlockState, cameraInputUnlockState);
            raceStartState.AddChildFsm(preraceFsm);

            // Race
            var raceState = new GCU3RaceState((int)States.Race, this, (int)States.RaceEnd);

            // Race over
            var raceEndState = new GCU3RaceEndState((int)States.RaceEnd, this);
            // This machine is separate from the pre-race one, so it also starts at InputLock. Its
            // chain is InputLock → CameraInputLock → RaceEndUI.
            var raceEndFsm = new FiniteStateMachine((int)States.InputLock);

            var endInputLockState = new GCU3RacersInputManagementState((int)States.InputLock, this, false, (int)States.CameraInputLock);
            var cameraInputEndLockState = new GCU3CameraInputManagementState((int)States.CameraInputLock, this, false, (int)States.RaceEndUI);
            var raceResultsScreenState = new GCU3RaceEndUIState<TestRaceEndUIModule, TestRaceEndMenu>((int)States.RaceEndUI, this);

            raceEndFsm.AddState(endInputLockState);
            raceEndFsm.AddState(cameraInputEndLockState);
            raceEndFsm.AddState(raceResultsScreenState);

            _ = raceEndFsm.AddTransition(endInputLockState, cameraInputEndLockState);
            _ = raceEndFsm.AddTransition(cameraInputEndLockState, raceResultsScreenState);

            raceEndState.AddChildFsm(raceEndFsm);

            raceLoopFsm.AddState(raceStartState);
            raceLoopFsm.AddState(raceState);
            raceLoopFsm.AddState(raceEndState);

            // Race can go to RaceEnd or back to RaceStart, and RaceEnd can loop back to RaceStart,
            // which allows retrying during or after a race.
            _ = raceLoopFsm.AddTransition(raceStartState, raceState);
            _ = raceLoopFsm.AddTransition(raceState, raceEndState);
            _ = raceLoopFsm.AddTransition(raceState, raceStartState);
            _ = raceLoopFsm.AddTransition(raceEndState, raceStartState);

            raceLoopState.AddChildFsm(raceLoopFsm);

            var gameModeFsm = new FiniteStateMachine((int)States.Initialization);
            gameModeFsm.AddState(initializationState);
            gameModeFsm.AddState(raceLoopState);
            _ = gameModeFsm.AddTransition(initializationState, raceLoopState);

            return gameModeFsm;
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Giving up is a no-op in this mode.
        /// </summary>
        protected sealed override void TransitionToGiveUpState() { }

        public sealed override bool HasWinRaceMode() => true;

        /// <summary>
        /// Always reports first place.
        /// </summary>
        public sealed override int RacePosition()
        {
            return 1;
        }
        #endregion

        #region Methods
        /// <summary>
        /// The base reset runs first even when the race loop is not active. A retry then needs both
        /// that reset to succeed and RaceLoopState to be the active top-level state.
        /// </summary>
        protected override bool TryTransitionToRetryState()
        {
            bool buildingFsmResetSuccessful = base.TryTransitionToRetryState();

            // The race must be active.
            if (!(FiniteStateMachine.ActiveState is RaceLoopState raceLoopState) || !buildingFsmResetSuccessful)
            {
                return false;
            }

            return RequestState(raceLoopState, States.RaceStart);
        }
        #endregion

        #region Debug
        /// <summary>
        /// Child machine index 0 is the only child machine added to the race-loop state. A refused
        /// transition is logged with the mode's type name, and false is returned.
        /// </summary>
        private bool RequestState(IHierarchicalFSMState currentState, States requestedState)
        {
            if (!currentState.RequestChildFsmStateTransition(0, (int)requestedState))
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>(GetType().Name, $"Could not transition to state {requestedState}");
                return false;
            }

            return true;
        }
        #endregion
    }
}
