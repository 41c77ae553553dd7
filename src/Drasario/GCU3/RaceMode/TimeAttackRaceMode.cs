/*
 * Builds the module set and a nested state machine for a single-racer time-attack race, and
 * decides the result from the timing module rather than from position. BuildModules adds two menu
 * modules and the timing module on top of the base modules. BuildFiniteStateMachine nests a root
 * machine, initialization then race loop, around a main sequence of start, race and end, where the
 * start and end states each own a linear child machine. HasWinRaceMode compares the current and
 * best times read from the timing module, and RacePosition derives its answer from that result.
 * Give-up and retry requests act only while the root machine's active state is the race loop, and
 * both go through RequestState to child machine 0 of that state.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Core.FiniteStateMachine;
using Drasario.GCU3.GameModes;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.Race;
using Drasario.GCU3.UI;
using Drasario.Racing.Game;
using UnityEngine;
using Drasario.GCU3.Game;
using Drasario.GCU3.Racing;

namespace Drasario.GCU3.RaceMode
{
    /// <summary>
    /// Single-racer time-attack mode. The win depends on beating the stored best time, not on
    /// position.
    /// </summary>
    public sealed class TimeAttackRaceMode : IGCU3RaceMode
    {
        /// <summary>
        /// These ids are shared by every machine built below and are cast to int when each state is
        /// created. Only Initialization and RaceLoop live in the root machine, RaceStart, Race and
        /// RaceEnd form the main sequence, and the rest are steps inside the start or end
        /// sub-machines.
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
            InputAiUnlock = 143,
            Race = 150,
            RaceEnd = 160,
            ScoreAssignment = 161,
            AcrossTheLine = 162,
            RaceEndUI = 170,
            Leaderboard = 171,
            PostRaceHandler = 172
        }

        /// <summary>
        /// Supplies the EndRaceUI handed to TimeAttackRaceEndMenuModule in BuildModules.
        /// </summary>
        [Header("TimeAttack")]
        [SerializeField]
        private Drasario.Racing.Game.RaceEndUIModuleParameters _endUIParameters;

        /// <summary>
        /// Passed unchanged to the LeaderboardMenuModule in BuildModules.
        /// </summary>
        [SerializeField]
        private LeaderboardMenuModuleParameters _leaderboardMenuModuleParameters;

        /// <summary>
        /// Passed unchanged to TimeAttackRaceModeModule, the module HasWinRaceMode later looks up
        /// by type.
        /// </summary>
        [SerializeField]
        private TimeAttackModuleParameters _timeAttackModuleParameters;

        /// <summary>
        /// Base modules are added first, then the time-attack modules, and the result of each
        /// TryAddModule is ignored. Dropping the timing module makes HasWinRaceMode log an error
        /// and report a loss for every race.
        /// </summary>
        protected override void BuildModules()
        {
            base.BuildModules();

            // The module type here must match the first generic argument of the RaceEndUI state
            // built in BuildFiniteStateMachine.
            TryAddModule(new TimeAttackRaceEndMenuModule(this, _endUIParameters.EndRaceUI, preload: true));
            TryAddModule(new TimeAttackRaceModeModule(this, _timeAttackModuleParameters));

            TryAddModule(new Drasario.GCU3.GameModes.Common.LeaderboardMenuModule(this, _leaderboardMenuModuleParameters, preload: true));
        }

        protected override FiniteStateMachine BuildFiniteStateMachine()
        {
            // The race loop state is the one whose child machine 0 is later targeted by
            // RequestState, so mainSequence must stay the first child machine added to it.
            RaceInitializationState rootStateInit = new RaceInitializationState((int)States.Initialization, this, -1);
            RaceLoopState rootStateRaceLoop = new RaceLoopState((int)States.RaceLoop, this);

            // The main sequence runs start, then race, then end. Retry goes back to RaceStart from
            // either Race or RaceEnd, and give up jumps to RaceEnd.
            FiniteStateMachine mainSequence = new FiniteStateMachine((int)States.RaceStart);
            // RaceStart names Race as its successor, and startFSM is attached to it as its child
            // machine further down.
            GCU3RaceStartState gcu3RaceStartState = new GCU3RaceStartState((int)States.RaceStart, this, (int)States.Race);

            // The start sequence is strictly linear. Inputs are locked before streaming and
            // placement, and they are unlocked in the order human, countdown, AI, camera. This way
            // players can act during the countdown while AI stays held until it ends.
            FiniteStateMachine startFSM = new FiniteStateMachine((int)States.InputLock);

            // This defaults to skipping the intro on retry when the race data is not
            // GCU3RaceModeData.
            bool skipCinematicInRetry = true;
            // The flag is read once, here, and its value is passed to the cutscene state, so
            // changing SkipCinematicIntroOnRetry after the machine is built has no effect on it.
            if (RaceModeData is GCU3RaceModeData gcu3RaceData)
            {
                skipCinematicInRetry = gcu3RaceData.SkipCinematicIntroOnRetry;
            }
            // Each constructor's last id argument names its successor, and it matches the
            // AddTransition edges below. For example, TrackStreaming leads to CameraInputLock, so
            // the camera is locked after streaming and before vehicle placement.
            GCU3RacersInputManagementState inputLockState = new GCU3RacersInputManagementState((int)States.InputLock, this, activateInput: false, (int)States.TrackStreaming);
            GCU3RaceTrackStreamingState trackStreamingState = new GCU3RaceTrackStreamingState((int)States.TrackStreaming, this, (int)States.CameraInputLock);
            GCU3CameraInputManagementState cameraInputLockState = new GCU3CameraInputManagementState((int)States.CameraInputLock, this, activateInput: false, (int)States.VehiclePlacement);
            GCU3VehiclesPlacementState vehiclePlacementState = new GCU3VehiclesPlacementState((int)States.VehiclePlacement, this, (int)States.CinematicIntro);
            // The cutscene state receives the retry skip flag and HalfFadeToCountdownDuration, and
            // it leads to RacersPreparation.
            GCU3RaceCinematicIntroState cutsceneState = new GCU3RaceCinematicIntroState((int)States.CinematicIntro, this, skipCinematicInRetry, HalfFadeToCountdownDuration, (int)States.RacersPreparation);
            RacePreparationState racersPreparationState = new RacePreparationState((int)States.RacersPreparation, this, nextStateId: (int)States.PhysicsTimeSync);
            GCU3PhysicsTimeSynchronizationState physicsTimeSynchronizationState = new GCU3PhysicsTimeSynchronizationState((int)States.PhysicsTimeSync, this, nextStateId: (int)States.InputUnlock);

            // PreventerApplier.Player restricts this unlock to player racers, which is what lets
            // them act during the countdown. The AI unlock after the countdown uses
            // PreventerApplier.AI.
            GCU3RacersInputManagementState inputUnlockState = new GCU3RacersInputManagementState((int)States.InputUnlock, this, activateInput: true, (int)States.RaceCountdown, IRacersManagementModule.PreventerApplier.Player);
            GCU3RaceCountdownState countdownState = new GCU3RaceCountdownState((int)States.RaceCountdown, this, (int)States.InputAiUnlock);
            GCU3RacersInputManagementState activateAiInputState = new GCU3RacersInputManagementState((int)States.InputAiUnlock, this, activateInput: true, (int)States.CameraInputUnlock, IRacersManagementModule.PreventerApplier.AI);
            // This is the last start state and is built without a successor id, so the start chain
            // ends here.
            GCU3CameraInputManagementState cameraInputUnlockState = new GCU3CameraInputManagementState((int)States.CameraInputUnlock, this, activateInput: true);

            startFSM.AddState(inputLockState);
            startFSM.AddState(trackStreamingState);
            startFSM.AddState(cameraInputLockState);
            startFSM.AddState(vehiclePlacementState);
            startFSM.AddState(cutsceneState);
            startFSM.AddState(racersPreparationState);
            startFSM.AddState(physicsTimeSynchronizationState);
            startFSM.AddState(inputUnlockState);
            startFSM.AddState(countdownState);
            startFSM.AddState(activateAiInputState);
            startFSM.AddState(cameraInputUnlockState);

            // The edges form one unbranched chain that follows the successor ids given to the
            // constructors, so a state added without its edge would leave the chain broken at that
            // point.
            startFSM.AddTransition(inputLockState, trackStreamingState);
            startFSM.AddTransition(trackStreamingState, cameraInputLockState);
            startFSM.AddTransition(cameraInputLockState, vehiclePlacementState);
            startFSM.AddTransition(vehiclePlacementState, cutsceneState);
            startFSM.AddTransition(cutsceneState, racersPreparationState);
            startFSM.AddTransition(racersPreparationState, physicsTimeSynchronizationState);
            startFSM.AddTransition(physicsTimeSynchronizationState, inputUnlockState);
            startFSM.AddTransition(inputUnlockState, countdownState);
            startFSM.AddTransition(countdownState, activateAiInputState);
            startFSM.AddTransition(activateAiInputState, cameraInputUnlockState);

            gcu3RaceStartState.AddChildFsm(startFSM);

            // Race leads to RaceEnd, while RaceEnd is built without a next-state id.
            GCU3RaceState gcu3RaceState = new GCU3RaceState((int)States.Race, this, (int)States.RaceEnd);
            GCU3RaceEndState gcu3RaceEndState = new GCU3RaceEndState((int)States.RaceEnd, this);

            // The end sub-machine reuses InputLock and CameraInputLock ids. This is fine because
            // the ids only need to be unique within a single sub-machine.
            FiniteStateMachine endFSM = new FiniteStateMachine((int)States.InputLock);

            //disable input
            GCU3RacersInputManagementState stopInputLockState = new GCU3RacersInputManagementState((int)States.InputLock, this, activateInput: false, (int)States.CameraInputLock);
            // Racer input and then camera input are locked before ScoreAssignment, so scoring and
            // the menus run with both locked.
            GCU3CameraInputManagementState stopCameraInputLockState = new GCU3CameraInputManagementState((int)States.CameraInputLock, this, activateInput: false, (int)States.ScoreAssignment);
            GCU3HeroScoreAssignmentState heroScoreAssignmentState = new GCU3HeroScoreAssignmentState((int)States.ScoreAssignment, this, (int)States.AcrossTheLine);
            GCU3AcrossTheLineState acrossTheLineState = new GCU3AcrossTheLineState((int)States.AcrossTheLine, this, (int)States.RaceEndUI);
            // The generic arguments tie this state to the TimeAttackRaceEndMenuModule registered
            // in BuildModules.
            GCU3RaceEndUIState<TimeAttackRaceEndMenuModule, TimeAttackRaceEndMenu> raceEndUIState = new GCU3RaceEndUIState<TimeAttackRaceEndMenuModule, TimeAttackRaceEndMenu>((int)States.RaceEndUI, this, (int)States.Leaderboard);
            // The leaderboard follows the end UI and leads to the post-race handler, the last end
            // state, which is built without a successor id.
            TimeAttackLeaderboardMenuState menuLeaderboardState = new TimeAttackLeaderboardMenuState((int)States.Leaderboard, this, (int)States.PostRaceHandler);
            GCU3PostRaceHandlerState postRaceHandler = new GCU3PostRaceHandlerState((int)States.PostRaceHandler, this);

            endFSM.AddState(stopInputLockState);
            endFSM.AddState(stopCameraInputLockState);
            endFSM.AddState(heroScoreAssignmentState);
            endFSM.AddState(acrossTheLineState);
            endFSM.AddState(raceEndUIState);
            endFSM.AddState(menuLeaderboardState);
            endFSM.AddState(postRaceHandler);

            // This is the same single-chain pattern as the start machine, from input lock through
            // to the post-race handler.
            endFSM.AddTransition(stopInputLockState, stopCameraInputLockState);
            endFSM.AddTransition(stopCameraInputLockState, heroScoreAssignmentState);
            endFSM.AddTransition(heroScoreAssignmentState, acrossTheLineState);

            endFSM.AddTransition(acrossTheLineState, raceEndUIState);
            endFSM.AddTransition(raceEndUIState, menuLeaderboardState);
            endFSM.AddTransition(menuLeaderboardState, postRaceHandler);

            gcu3RaceEndState.AddChildFsm(endFSM);

            mainSequence.AddState(gcu3RaceStartState);
            mainSequence.AddState(gcu3RaceState);
            mainSequence.AddState(gcu3RaceEndState);

            // These are the forward edges start to race and race to end, and the reverse edges
            // follow.
            mainSequence.AddTransition(gcu3RaceStartState, gcu3RaceState);
            mainSequence.AddTransition(gcu3RaceState, gcu3RaceEndState);

            // These back edges allow a retry request to restart the start sequence from mid-race
            // or from the end screens.
            mainSequence.AddTransition(gcu3RaceState, gcu3RaceStartState);
            mainSequence.AddTransition(gcu3RaceEndState, gcu3RaceStartState);

            rootStateRaceLoop.AddChildFsm(mainSequence);

            // The root starts in Initialization and has a single edge to the race loop, with no
            // edge back.
            FiniteStateMachine rootFsm = new FiniteStateMachine((int)States.Initialization);
            rootFsm.AddState(rootStateInit);
            rootFsm.AddState(rootStateRaceLoop);
            rootFsm.AddTransition(rootStateInit, rootStateRaceLoop);

            return rootFsm;
        }

        /// <summary>
        /// A give-up always counts as a loss, and the timing module is not consulted.
        /// </summary>
        public override bool HasWinRaceMode()
        {
            if (HasGiveUp)
            {
                return false;
            }

            // A missing timing module is logged and treated as a loss, not as an exception.
            if(!TryGetFirstModuleOfType<TimeAttackRaceModeModule>(out TimeAttackRaceModeModule timeAttackRaceModeModule))
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>("There is no [TimeAttackRaceModeModule] !");
                return false;
            }
            //Gives win if the current time is better than the best one, or if there is no best time yet
            if (timeAttackRaceModeModule.CurrentTime < timeAttackRaceModeModule.CurrentBestTime || timeAttackRaceModeModule.CurrentBestTime <= 0)
            {
                // For example, a current time of 61.2 against a best of 62.0 wins, and 65.0
                // against a best of 0 also wins because a best of 0 or below means none is stored.
                // Equal times such as 62.0 against 62.0 lose because the comparison is strict.
                return true;
            }

            return false;
        }

        /// <summary>
        /// This calls HasWinRaceMode again, so a missing timing module logs its error a second
        /// time.
        /// </summary>
        public override int RacePosition()
        {
            if (!HasWinRaceMode())
            {
                // A loss reports int.MaxValue rather than a rank, and a win always reports
                // position 1.
                return int.MaxValue;
            }

            return 1;
        }

        /// <summary>
        /// The method returns nothing, so a refused transition to RaceEnd shows only in the
        /// RequestState log.
        /// </summary>
        protected override void TransitionToGiveUpState()
        {
            // Give up only works when the race loop is active. During initialization it is
            // ignored.
            if (!(FiniteStateMachine.ActiveState is RaceLoopState activestate))
            {
                return;
            }

            RequestState(activestate, States.RaceEnd);
        }

        protected override bool TryTransitionToRetryState()
        {
            // The base retry runs first and is not rolled back if the state request later fails.
            // The result is true only when both succeed.
            bool result = base.TryTransitionToRetryState();

            // Outside the race loop this returns false even if the base retry succeeded.
            if (!(FiniteStateMachine.ActiveState is RaceLoopState activestate))
            {
                return false;
            }

            // The && short-circuits, so when the base retry fails the RaceStart request is never
            // made.
            return result && RequestState(activestate, States.RaceStart);
        }

        /// <summary>
        /// Returns false and logs the requested state by name when the child machine refuses, for
        /// example "Could not transition to state RaceEnd".
        /// </summary>
        private bool RequestState(IHierarchicalFSMState currentState, States requestedState)
        {
            // Child machine index 0 is the main sequence added to the race loop state.
            if (!currentState.RequestChildFsmStateTransition(0, (int)requestedState))
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes.TimeAttack>(GetType().Name, $"Could not transition to state {requestedState}");
                return false;
            }

            return true;
        }
    }
}
