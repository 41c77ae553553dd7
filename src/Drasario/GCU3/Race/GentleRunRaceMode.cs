/*
 * Builds a three-level state machine for the gentle run race mode and answers whether the run was
 * won. The top level runs initialization and then the race loop. The race loop's child machine
 * moves between race start, race and race end. Race start and race end each run their own linear
 * child sequence. Give-up, retry and race-end requests act only while the top level is in the race
 * loop, and are routed into that loop's child machine. A run counts as won when it was not given
 * up and the mode module's timer is still above zero.
 */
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
    public sealed class GentleRunRaceMode : IGCU3RaceMode
    {
        /// <summary>
        /// Numeric values are the state ids passed to the FSM constructors below and to
        /// RequestState.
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

        /// <summary>
        /// Supplies the EndRaceUI asset that BuildModules hands to the end UI module, which the
        /// RaceEndUI state of the end sequence displays.
        /// </summary>
        [Header("Gentle Run")]
        [SerializeField]
        private RaceEndUIModuleParameters _endUIParameters;

        /// <summary>
        /// Builds the machines inner-first: each child sequence is filled and attached to its
        /// parent state before that parent is added to its own machine. Each state receives its own
        /// id and, where it has one, the id of the state that follows it. That id chain mirrors the
        /// AddTransition calls, so both must change together when a step is inserted or reordered.
        /// </summary>
        protected override FiniteStateMachine BuildFiniteStateMachine()
        {
            RaceInitializationState raceInitializationState = new RaceInitializationState((int)States.Initialization, this, -1);
            RaceLoopState raceLoopState = new RaceLoopState((int)States.RaceLoop, this);
            // Child machine of the race loop starts at RaceStart.
            FiniteStateMachine gameModeFsm = new FiniteStateMachine((int)States.RaceStart);
            GCU3RaceStartState raceStartState = new GCU3RaceStartState((int)States.RaceStart, this, (int)States.Race);
            GCU3RaceState raceState = new GCU3RaceState((int)States.Race, this, (int)States.RaceEnd);
            GCU3RaceEndState raceEndState = new GCU3RaceEndState((int)States.RaceEnd, this);
            // Start sequence begins by locking racer input, then streams the track before
            // locking camera input and placing vehicles.
            FiniteStateMachine raceStartFsm = new FiniteStateMachine((int)States.InputLock);
            // Defaults to true when the race mode data is not GCU3RaceModeData; otherwise it
            // copies that data's SkipCinematicIntroOnRetry flag. For example, data with the flag
            // false makes the intro play again on every retry.
            bool skipCinematicIntroOnRetry = !(RaceModeData is GCU3RaceModeData gCU3RaceModeData) || gCU3RaceModeData.SkipCinematicIntroOnRetry;
            GCU3RacersInputManagementState inputLockState = new GCU3RacersInputManagementState((int)States.InputLock, this, false, (int)States.TrackStreaming);
            GCU3RaceTrackStreamingState trackStreamingState = new GCU3RaceTrackStreamingState((int)States.TrackStreaming, this, (int)States.CameraInputLock);
            GCU3CameraInputManagementState cameraInputLockState = new GCU3CameraInputManagementState((int)States.CameraInputLock, this, false, (int)States.VehiclePlacement);
            GCU3VehiclesPlacementState vehiclePlacementState = new GCU3VehiclesPlacementState((int)States.VehiclePlacement, this, (int)States.CinematicIntro);
            GCU3RaceCinematicIntroState cinematicIntroState = new GCU3RaceCinematicIntroState((int)States.CinematicIntro, this, skipCinematicIntroOnRetry, HalfFadeToCountdownDuration, (int)States.RacersPreparation);
            RacePreparationState racersPreparationState = new RacePreparationState((int)States.RacersPreparation, this, (int)States.PhysicsTimeSync);
            GCU3PhysicsTimeSynchronizationState physicsTimeSyncState = new GCU3PhysicsTimeSynchronizationState((int)States.PhysicsTimeSync, this, (int)States.InputUnlock);
            // Racer input is unlocked before the countdown, and camera input only after the
            // countdown, which is the last step with no next id.
            GCU3RacersInputManagementState inputUnlockState = new GCU3RacersInputManagementState((int)States.InputUnlock, this, true, (int)States.RaceCountdown);
            GCU3RaceCountdownState countdownState = new GCU3RaceCountdownState((int)States.RaceCountdown, this, (int)States.CameraInputUnlock);
            GCU3CameraInputManagementState cameraInputUnlockState = new GCU3CameraInputManagementState((int)States.CameraInputUnlock, this, true);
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
            // Attaching the sequence to the RaceStart state means each entry into RaceStart,
            // including a retry, runs the whole start sequence from InputLock again.
            raceStartState.AddChildFsm(raceStartFsm);
            // End sequence reuses the InputLock and CameraInputLock ids in its own machine; ids
            // only need to be unique within one machine.
            FiniteStateMachine raceEndFsm = new FiniteStateMachine((int)States.InputLock);
            GCU3RacersInputManagementState raceEndInputLockState = new GCU3RacersInputManagementState((int)States.InputLock, this, false, (int)States.CameraInputLock);
            GCU3CameraInputManagementState raceEndCameraInputLockState = new GCU3CameraInputManagementState((int)States.CameraInputLock, this, false, (int)States.ScoreAssignment);
            GCU3HeroScoreAssignmentState scoreAssignmentState = new GCU3HeroScoreAssignmentState((int)States.ScoreAssignment, this, (int)States.AcrossTheLine);
            GCU3AcrossTheLineState acrossTheLineState = new GCU3AcrossTheLineState((int)States.AcrossTheLine, this, (int)States.RaceEndUI);
            GCU3RaceEndUIState<GentleRunRaceEndUIModule, GentleRunRaceEndMenu> raceEndUIState = new GCU3RaceEndUIState<GentleRunRaceEndUIModule, GentleRunRaceEndMenu>((int)States.RaceEndUI, this, (int)States.PostRaceHandler);
            GCU3PostRaceHandlerState postRaceHandlerState = new GCU3PostRaceHandlerState((int)States.PostRaceHandler, this);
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
            // Race can return to RaceStart for a retry mid-race, and RaceEnd can return to
            // RaceStart for a retry after the finish. No transition from RaceStart to RaceEnd is
            // registered here.
            gameModeFsm.AddTransition(raceStartState, raceState);
            gameModeFsm.AddTransition(raceState, raceEndState);
            gameModeFsm.AddTransition(raceState, raceStartState);
            gameModeFsm.AddTransition(raceEndState, raceStartState);
            raceLoopState.AddChildFsm(gameModeFsm);
            // Returned as the root machine; it starts in Initialization and has a single way
            // forward, into the race loop.
            FiniteStateMachine gameModeStateMachine = new FiniteStateMachine((int)States.Initialization);
            gameModeStateMachine.AddState(raceInitializationState);
            gameModeStateMachine.AddState(raceLoopState);
            gameModeStateMachine.AddTransition(raceInitializationState, raceLoopState);
            return gameModeStateMachine;
        }

        protected override void BuildModules()
        {
            base.BuildModules();
            TryAddModule(new GentleRunRaceModeModule(this));
            TryAddModule(new GentleRunRaceEndUIModule(this, _endUIParameters.EndRaceUI, true));
        }

        /// <summary>
        /// Uses the first GentleRunRaceModeModule found. A missing module is logged and counts as a
        /// loss, as does a give-up. For example, CurrentTimer 3.2 gives true, while a timer of
        /// exactly 0 gives false.
        /// </summary>
        public override bool HasWinRaceMode()
        {
            if (HasGiveUp)
                return false;

            if (!TryGetFirstModuleOfType<GentleRunRaceModeModule>(out var raceModeModule))
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>($"There is no [{nameof(GentleRunRaceModeModule)}] !");
                return false;
            }

            if (raceModeModule.CurrentTimer > 0f)
                return true;

            return false;
        }

        /// <summary>
        /// Maps the win result to a position: 1 for a win, int.MaxValue for any loss or give-up.
        /// </summary>
        public override int RacePosition()
        {
            if (!HasWinRaceMode()) return int.MaxValue;
            else return 1;
        }

        #region FSM

        /// <summary>
        /// Does nothing outside the race loop, for example during initialization. RequestState logs
        /// a refused transition, and its result is ignored here.
        /// </summary>
        protected override void TransitionToGiveUpState()
        {
            var activeState = FiniteStateMachine.ActiveState;

            if (activeState is not RaceLoopState raceLoopState)
                return;

            RequestState(raceLoopState, States.RaceEnd);
        }

        protected override bool TryTransitionToRetryState()
        {
            // The base retry runs first on every call, even when the active state later turns out
            // not to be the race loop.
            var result = base.TryTransitionToRetryState();

            var activeState = FiniteStateMachine.ActiveState;

            if (activeState is not RaceLoopState raceLoopState)
                return false;

            // The && short-circuits, so the child machine is asked for RaceStart only when the
            // base retry succeeded.
            return result && RequestState(raceLoopState, States.RaceStart);
        }

        public override bool TryTransitionToRaceEndState()
        {
            var activeState = FiniteStateMachine.ActiveState;

            if (activeState is not RaceLoopState raceLoopState)
                return false;

            return RequestState(raceLoopState, States.RaceEnd);
        }

        /// <summary>
        /// Asks the race loop state to move its child machine to the given id, passing 0 as the
        /// first argument. Callers pass RaceStart or RaceEnd, which are states of the machine
        /// attached to the race loop. A refused request is logged under this type's name and
        /// returns false.
        /// </summary>
        private bool RequestState(IHierarchicalFSMState currentState, States requestedState)
        {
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
