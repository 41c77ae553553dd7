/*
 * Runs a countdown race by building a three-level state machine. The top machine goes from
 * Initialization into RaceLoop. RaceLoop's child machine moves between RaceStart, Race and
 * RaceEnd. RaceStart and RaceEnd each hold their own child machine of steps that run one after
 * another. Win state is read from CountdownRaceModeModule. Give-up, retry and race-end requests
 * all go through RequestState, which asks RaceLoop's child machine to jump to a given top-level
 * state.
 */
using Drasario.Common;
using Drasario.Core.FiniteStateMachine;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game;
using Drasario.GCU3.Racing;
using Drasario.GCU3.RaceMode;
using Drasario.GCU3.UI;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using UnityEngine;

namespace Drasario.GCU3.Race
{
    public sealed class CountdownRaceMode : IGCU3RaceMode
    {
        /// <summary>
        /// Each value is the integer id given to a state's constructor and used as a transition
        /// target. InputLock and CameraInputLock are used in both the start and end sub-machines;
        /// this works because each id only has to be unique within its own machine.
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
            PostRaceHandler = 171,
        }
        
        /// <summary>
        /// Supplies the end-of-race UI handed to CountdownRaceEndMenuModule in BuildModules.
        /// </summary>
        [Header("Countdown")]
        [SerializeField] private RaceEndUIModuleParameters _endUIParameters;
        
        #region GameMode
        /// <summary>
        /// Both modules are needed together: CountdownRaceModeModule looks up
        /// CountdownRaceEndMenuModule in OnGameModeStart and logs an error, then skips its event
        /// setup, if it is missing.
        /// </summary>
        protected override void BuildModules()
        {
            base.BuildModules();
            TryAddModule(new CountdownRaceModeModule(this));
            TryAddModule(new CountdownRaceEndMenuModule(this, _endUIParameters.EndRaceUI, true));
        }

        /// <summary>
        /// For most states, the trailing id passed to the constructor matches the state added as
        /// its transition target below (Race passes RaceEnd, and Race to RaceEnd is added). Keep
        /// the two in step when reordering steps.
        /// </summary>
        protected override FiniteStateMachine BuildFiniteStateMachine()
        {
            var initializationState = new RaceInitializationState((int)States.Initialization, this, -1);
            var raceLoopState = new RaceLoopState((int)States.RaceLoop, this, int.MinValue);

            // The race loop's child machine enters at RaceStart, so every pass through the loop
            // begins with the start sequence.
            var gameModeFsm = new FiniteStateMachine((int)States.RaceStart);
            var raceStartState = new GCU3RaceStartState((int)States.RaceStart, this, (int)States.Race);
            
            var raceState = new GCU3RaceState((int)States.Race, this, (int)States.RaceEnd);
            var raceEndState = new GCU3RaceEndState((int)States.RaceEnd, this, int.MinValue);
            
            // The end sequence locks racer input, then camera input, then assigns the hero's
            // score, plays across-the-line, shows the end UI, and finally runs the post-race
            // handler.
            var raceEndFsm = new FiniteStateMachine((int)States.InputLock);
            
            // These are separate instances from the start sequence's lock states even though they
            // share ids, because each machine holds its own states.
            var raceEndInputLockState = new GCU3RacersInputManagementState((int)States.InputLock, this, false, (int)States.CameraInputLock, IRacersManagementModule.PreventerApplier.None);
            var raceEndCameraInputLockState = new GCU3CameraInputManagementState((int)States.CameraInputLock, this, false, (int)States.ScoreAssignment);
            var scoreAssignment = new GCU3HeroScoreAssignmentState((int)States.ScoreAssignment, this, (int)States.AcrossTheLine);
            var acrossTheLine = new GCU3AcrossTheLineState((int)States.AcrossTheLine, this, (int)States.RaceEndUI);
            var raceEndUI = new GCU3RaceEndUIState<CountdownRaceEndMenuModule, CountdownRaceEndMenu>((int)States.RaceEndUI, this, (int)States.PostRaceHandler);
            var postRaceHandler = new GCU3PostRaceHandlerState((int)States.PostRaceHandler, this, int.MinValue);
            
            raceEndFsm.AddState(raceEndInputLockState);
            raceEndFsm.AddState(raceEndCameraInputLockState);
            raceEndFsm.AddState(scoreAssignment);
            raceEndFsm.AddState(acrossTheLine);
            raceEndFsm.AddState(raceEndUI);
            raceEndFsm.AddState(postRaceHandler);
            
            raceEndFsm.AddTransition(raceEndInputLockState, raceEndCameraInputLockState);
            raceEndFsm.AddTransition(raceEndCameraInputLockState, scoreAssignment);
            raceEndFsm.AddTransition(scoreAssignment, acrossTheLine);
            raceEndFsm.AddTransition(acrossTheLine, raceEndUI);
            raceEndFsm.AddTransition(raceEndUI, postRaceHandler);

            ((IHierarchicalFSMState)raceEndState).AddChildFsm(raceEndFsm);
            
            var vehiclePlacementState = new GCU3VehiclesPlacementState((int)States.VehiclePlacement, this, (int)States.CinematicIntro);
            // The lock states pass PreventerApplier.None. The unlock states pass Player or AI, so
            // the player's input unlocks before the countdown and AI input only after it.
            var inputManagementState = new GCU3RacersInputManagementState((int)States.InputLock, this, false, (int)States.TrackStreaming, IRacersManagementModule.PreventerApplier.None);
            var cameraInputState = new GCU3CameraInputManagementState((int)States.CameraInputLock, this, false, (int)States.VehiclePlacement);
            var trackStreamerState = new GCU3RaceTrackStreamingState((int)States.TrackStreaming, this, (int)States.CameraInputLock);
            
            // If RaceModeData is null or not a GCU3RaceModeData, this falls back to true, which
            // allows skipping the intro.
            var allowSkippingCinematicIntro = (base.RaceModeData as Racing.GCU3RaceModeData)?.SkipCinematicIntroOnRetry ?? true;
            var cinematicIntroState = new GCU3RaceCinematicIntroState((int)States.CinematicIntro, this, allowSkippingCinematicIntro, HalfFadeToCountdownDuration, (int)States.RacersPreparation);
        
            var racersPreparationState = new RacePreparationState((int)States.RacersPreparation, this, (int)States.PhysicsTimeSync);
        
            var physicsTimeSyncState = new GCU3PhysicsTimeSynchronizationState((int)States.PhysicsTimeSync, this, (int)States.InputUnlock);
            var inputUnlockState = new GCU3RacersInputManagementState((int)States.InputUnlock, this, true, (int)States.RaceCountdown, IRacersManagementModule.PreventerApplier.Player);
        
            var countdownRaceState = new GCU3RaceCountdownState((int)States.RaceCountdown, this, (int)States.InputAiUnlock);
            var inputAiUnlockState = new GCU3RacersInputManagementState((int)States.InputAiUnlock, this, true, (int)States.CameraInputUnlock, IRacersManagementModule.PreventerApplier.AI);
            // This is the last step of the start sequence: it gets -1 as its next id and no
            // outgoing transition is added for it.
            var cameraInputUnlockState = new GCU3CameraInputManagementState((int)States.CameraInputUnlock, this, true, -1);
        
            
            // The start sequence enters at InputLock and streams the track before vehicles are
            // placed. It syncs physics time before any input unlocks.
            var mechanicalBootState = new FiniteStateMachine((int)States.InputLock);
            mechanicalBootState.AddState(inputManagementState);
            mechanicalBootState.AddState(trackStreamerState);
            mechanicalBootState.AddState(cameraInputState);
            mechanicalBootState.AddState(vehiclePlacementState);
            mechanicalBootState.AddState(cinematicIntroState);
            mechanicalBootState.AddState(racersPreparationState);
            mechanicalBootState.AddState(physicsTimeSyncState);
            mechanicalBootState.AddState(inputUnlockState);
            mechanicalBootState.AddState(countdownRaceState);
            mechanicalBootState.AddState(inputAiUnlockState);
            mechanicalBootState.AddState(cameraInputUnlockState);
            
            mechanicalBootState.AddTransition(inputManagementState, trackStreamerState);
            mechanicalBootState.AddTransition(trackStreamerState, cameraInputState);
            mechanicalBootState.AddTransition(cameraInputState, vehiclePlacementState);
            
            mechanicalBootState.AddTransition(vehiclePlacementState, cinematicIntroState);
            mechanicalBootState.AddTransition(cinematicIntroState, racersPreparationState);
            mechanicalBootState.AddTransition(racersPreparationState, physicsTimeSyncState);
            
            mechanicalBootState.AddTransition(physicsTimeSyncState, inputUnlockState);
            mechanicalBootState.AddTransition(inputUnlockState, countdownRaceState);
            mechanicalBootState.AddTransition(countdownRaceState, inputAiUnlockState);
            mechanicalBootState.AddTransition(inputAiUnlockState, cameraInputUnlockState);
            
            ((IHierarchicalFSMState)raceStartState).AddChildFsm(mechanicalBootState);
            
            #region Race state
            gameModeFsm.AddState(raceStartState);
            gameModeFsm.AddState(raceState);
            gameModeFsm.AddState(raceEndState);
            
            // RaceStart has an edge only to Race. Race can go to RaceEnd, or back to RaceStart for
            // a mid-race retry, and RaceEnd can go back to RaceStart for a retry after the end.
            gameModeFsm.AddTransition(raceStartState, raceState);
            gameModeFsm.AddTransition(raceState, raceEndState);
            gameModeFsm.AddTransition(raceState, raceStartState);
            gameModeFsm.AddTransition(raceEndState, raceStartState);
            #endregion
            
            ((IHierarchicalFSMState)raceLoopState).AddChildFsm(gameModeFsm);
        
            // The top machine has just two states and one edge; everything else runs inside
            // RaceLoop.
            var gameModeStateMachine = new FiniteStateMachine((int)States.Initialization);
            
            gameModeStateMachine.AddState(initializationState);
            gameModeStateMachine.AddState(raceLoopState);
            gameModeStateMachine.AddTransition(initializationState, raceLoopState);
            return gameModeStateMachine;
        }

        /// <summary>
        /// Does nothing unless the top machine is in RaceLoop. Otherwise it jumps straight to
        /// RaceEnd, skipping whatever start or race step is active.
        /// </summary>
        protected override void TransitionToGiveUpState()
        {
            if (FiniteStateMachine.ActiveState is not RaceLoopState raceLoopState) return;
            
            RequestState(raceLoopState, States.RaceEnd);
        }

        #endregion

        #region IWinRaceMode
        /// <summary>
        /// Returns false after a give-up, and also (with an error log) when no
        /// CountdownRaceModeModule was built. Otherwise it returns the module's HasWin.
        /// </summary>
        public override bool HasWinRaceMode()
        {
            if (HasGiveUp) return false;
            
            if (!TryGetFirstModuleOfType(out CountdownRaceModeModule raceModule))
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>("There is no [CountdownRaceModeModule] in this gamemode !");
                return false;
            }

            return raceModule.HasWin;
        }
        
        /// <summary>
        /// With a single scored outcome, a win counts as position 1 and anything else as
        /// int.MaxValue.
        /// </summary>
        public override int RacePosition()
        {
            if (!HasWinRaceMode()) return int.MaxValue;
            
            return 1;
        }
        #endregion
        
        #region Retry / GiveUp - IRetryHandler / IGiveUpHandler

        /// <summary>
        /// The base call runs first, so its effects happen even when the active state is not
        /// RaceLoop. Because &amp;&amp; short-circuits, no jump to RaceStart is requested when the
        /// base refuses.
        /// </summary>
        protected override bool TryTransitionToRetryState()
        {
            var canRetry = base.TryTransitionToRetryState();
            
            if (FiniteStateMachine.ActiveState is not RaceLoopState raceLoopState) return false;
            
            return canRetry && RequestState(raceLoopState, States.RaceStart);
        }

        /// <summary>
        /// CountdownRaceModeModule calls this when the timer runs out. It returns false if the top
        /// machine is not in RaceLoop or if the transition is refused.
        /// </summary>
        public override bool TryTransitionToRaceEndState()
        {
            if (FiniteStateMachine.ActiveState is not RaceLoopState raceLoopState) return false;
            
            return RequestState(raceLoopState, States.RaceEnd);
        }
        
        #endregion
        
        /// <summary>
        /// Child machine index 0 is the only child machine that BuildFiniteStateMachine attaches to
        /// RaceLoop. A refused transition is logged with the requested state's name.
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
    }
}
