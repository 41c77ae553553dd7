using Drasario.Common;
using Drasario.Core.FiniteStateMachine;
using Drasario.Core.Game;
using Drasario.GCU3.Game;
using Drasario.GCU3.RaceMode;
using Drasario.GCU3.Racing;
using Drasario.GCU3.UI;
using Drasario.Racing.Game;
using UnityEngine;

namespace Drasario.GCU3.Race
{
    /// <summary>
    /// Timed relaxed run: the player wins when the module's timer still has time left at the end,
    /// unless they gave up.
    /// </summary>
    public sealed class GentleRunRaceMode : IGCU3RaceMode
    {
        /// <summary>
        /// Numeric values are the state ids passed to the FSM constructors below and to
        /// RequestState, so changing a value here must match those literals.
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
            PhysicsTimeSync = 122,
            RaceStart = 130,
            RaceCountdown = 131,
            InputUnlock = 140,
            RewindInputUnlock = 141,
            CameraInputUnlock = 142,
            Race = 150,
            RaceEnd = 160,
            ScoreAssignment = 161,
            AcrossTheLine = 162,
            RaceEndUI = 170,
            PostRaceHandler = 171
        }

        [Header("Gentle Run")]
        [SerializeField]
        private RaceEndUIModuleParameters _endUIParameters;

        /// <summary>
        /// Builds a nested FSM: init, then a race loop whose child machine cycles start, race and
        /// end, each with its own child machine of steps.
        /// </summary>
        protected override FiniteStateMachine BuildFiniteStateMachine()
        {
            RaceInitializationState raceInitializationState = new RaceInitializationState(0, this, -1);
            RaceLoopState raceLoopState = new RaceLoopState(120, this);
            // Child machine of the race loop starts at RaceStart (130).
            FiniteStateMachine gameModeFsm = new FiniteStateMachine(130);
            GCU3RaceStartState raceStartState = new GCU3RaceStartState(130, this, 150);
            GCU3RaceState raceState = new GCU3RaceState(150, this, 160);
            GCU3RaceEndState raceEndState = new GCU3RaceEndState(160, this);
            // Start sequence begins by locking racer input (20), then streams the track before
            // locking camera input and placing vehicles.
            FiniteStateMachine raceStartFsm = new FiniteStateMachine(20);
            // Skipping the intro on retry defaults to true when the mode data is not
            // GCU3RaceModeData.
            bool skipCinematicIntroOnRetry = !(RaceModeData is GCU3RaceModeData gCU3RaceModeData) || gCU3RaceModeData.SkipCinematicIntroOnRetry;
            GCU3RacersInputManagementState inputLockState = new GCU3RacersInputManagementState(20, this, false, 2);
            GCU3RaceTrackStreamingState trackStreamingState = new GCU3RaceTrackStreamingState(2, this, 22);
            GCU3CameraInputManagementState cameraInputLockState = new GCU3CameraInputManagementState(22, this, false, 1);
            GCU3VehiclesPlacementState vehiclePlacementState = new GCU3VehiclesPlacementState(1, this, 100);
            GCU3RaceCinematicIntroState cinematicIntroState = new GCU3RaceCinematicIntroState(100, this, skipCinematicIntroOnRetry, HalfFadeToCountdownDuration, 121);
            RacePreparationState racersPreparationState = new RacePreparationState(121, this, 122);
            GCU3PhysicsTimeSynchronizationState physicsTimeSyncState = new GCU3PhysicsTimeSynchronizationState(122, this, 140);
            // Racer input is unlocked (140) before the countdown (131), and camera input only
            // after the countdown (142), which is the last step with no next id.
            GCU3RacersInputManagementState inputUnlockState = new GCU3RacersInputManagementState(140, this, true, 131);
            GCU3RaceCountdownState countdownState = new GCU3RaceCountdownState(131, this, 142);
            GCU3CameraInputManagementState cameraInputUnlockState = new GCU3CameraInputManagementState(142, this, true);
            raceStartFsm.AddState(inputLockState);
            raceStartFsm.AddState(trackStreamingState);
            raceStartFsm.AddState(cameraInputLockState);
            raceStartFsm.AddState(vehiclePlacementState);
            raceStartFsm.AddState(cinematicIntroState);
            raceStartFsm.AddState(racersPreparationState);
            raceStartFsm.AddState(physicsTimeSyncState);
            raceStartFsm.AddState(inputUnlockState);
            raceStartFsm.AddState(countdownState);
            raceStartFsm.AddState(cameraInputUnlockState);
            raceStartFsm.AddTransition(inputLockState, trackStreamingState);
            raceStartFsm.AddTransition(trackStreamingState, cameraInputLockState);
            raceStartFsm.AddTransition(cameraInputLockState, vehiclePlacementState);
            raceStartFsm.AddTransition(vehiclePlacementState, cinematicIntroState);
            raceStartFsm.AddTransition(cinematicIntroState, racersPreparationState);
            raceStartFsm.AddTransition(racersPreparationState, physicsTimeSyncState);
            raceStartFsm.AddTransition(physicsTimeSyncState, inputUnlockState);
            raceStartFsm.AddTransition(inputUnlockState, countdownState);
            raceStartFsm.AddTransition(countdownState, cameraInputUnlockState);
            raceStartState.AddChildFsm(raceStartFsm);
            // End sequence reuses ids 20 and 22 in its own machine; ids only need to be unique
            // within one machine.
            FiniteStateMachine raceEndFsm = new FiniteStateMachine(20);
            GCU3RacersInputManagementState raceEndInputLockState = new GCU3RacersInputManagementState(20, this, false, 22);
            GCU3CameraInputManagementState raceEndCameraInputLockState = new GCU3CameraInputManagementState(22, this, false, 161);
            GCU3HeroScoreAssignmentState scoreAssignmentState = new GCU3HeroScoreAssignmentState(161, this, 162);
            GCU3AcrossTheLineState acrossTheLineState = new GCU3AcrossTheLineState(162, this, 170);
            GCU3RaceEndUIState<GentleRunRaceEndUIModule, GentleRunRaceEndMenu> raceEndUIState = new GCU3RaceEndUIState<GentleRunRaceEndUIModule, GentleRunRaceEndMenu>(170, this, 171);
            GCU3PostRaceHandlerState postRaceHandlerState = new GCU3PostRaceHandlerState(171, this);
            raceEndFsm.AddState(raceEndInputLockState);
            raceEndFsm.AddState(raceEndCameraInputLockState);
            raceEndFsm.AddState(scoreAssignmentState);
            raceEndFsm.AddState(acrossTheLineState);
            raceEndFsm.AddState(raceEndUIState);
            raceEndFsm.AddState(postRaceHandlerState);
            raceEndFsm.AddTransition(raceEndInputLockState, raceEndCameraInputLockState);
            raceEndFsm.AddTransition(raceEndCameraInputLockState, scoreAssignmentState);
            raceEndFsm.AddTransition(scoreAssignmentState, acrossTheLineState);
            raceEndFsm.AddTransition(acrossTheLineState, raceEndUIState);
            raceEndFsm.AddTransition(raceEndUIState, postRaceHandlerState);
            raceEndState.AddChildFsm(raceEndFsm);
            gameModeFsm.AddState(raceStartState);
            gameModeFsm.AddState(raceState);
            gameModeFsm.AddState(raceEndState);
            gameModeFsm.AddTransition(raceStartState, raceState);
            gameModeFsm.AddTransition(raceState, raceEndState);
            // Race and end both lead back to start, which is how retry restarts the run without
            // reinitializing.
            gameModeFsm.AddTransition(raceState, raceStartState);
            gameModeFsm.AddTransition(raceEndState, raceStartState);
            raceLoopState.AddChildFsm(gameModeFsm);
            FiniteStateMachine gameModeStateMachine = new FiniteStateMachine(0);
            gameModeStateMachine.AddState(raceInitializationState);
            gameModeStateMachine.AddState(raceLoopState);
            gameModeStateMachine.AddTransition(raceInitializationState, raceLoopState);
            return gameModeStateMachine;
        }

        protected override void BuildModules()
        {
            base.BuildModules();
            TryAddModule(new GentleRunRaceModeModule(this));
            // The end UI module is created with preload true.
            TryAddModule(new GentleRunRaceEndUIModule(this, _endUIParameters.EndRaceUI, true));
        }

        public override bool HasWinRaceMode()
        {
            if (HasGiveUp)
                return false;

            if (!TryGetFirstModuleOfType<GentleRunRaceModeModule>(out var raceModeModule))
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>($"There is no [{nameof(GentleRunRaceModeModule)}] !");
                return false;
            }

            // Exactly zero time left counts as a loss.
            if (raceModeModule.CurrentTimer > 0f)
                return true;

            return false;
        }

        /// <summary>
        /// Only two outcomes: 1 on a win, int.MaxValue otherwise.
        /// </summary>
        public override int RacePosition()
        {
            if (!HasWinRaceMode()) return int.MaxValue;
            else return 1;
        }

        #region FSM

        protected override void TransitionToGiveUpState()
        {
            // Give up and end requests only act while the race loop is active; during
            // initialization they are ignored.
            var activeState = FiniteStateMachine.ActiveState;

            if (activeState is not RaceLoopState raceLoopState)
                return;

            RequestState(raceLoopState, States.RaceEnd);
        }

        protected override bool TryTransitionToRetryState()
        {
            // The base retry runs even if the loop is not active, but then false is returned.
            var result = base.TryTransitionToRetryState();

            var activeState = FiniteStateMachine.ActiveState;

            if (activeState is not RaceLoopState raceLoopState)
                return false;

            return result && RequestState(raceLoopState, States.RaceStart);
        }

        public override bool TryTransitionToRaceEndState()
        {
            var activeState = FiniteStateMachine.ActiveState;

            if (activeState is not RaceLoopState raceLoopState)
                return false;

            return RequestState(raceLoopState, States.RaceEnd);
        }

        private bool RequestState(IHierarchicalFSMState currentState, States requestedState)
        {
            // Child FSM index 0 is the loop's only child machine.
            if (!currentState.RequestChildFsmStateTransition(0, (int)requestedState))
            {
                Drasario.Common.Logger.LogError(GetType().Name, $"Could not transition to state {requestedState}");
                return false;
            }

            return true;
        }
        #endregion
    }
}
