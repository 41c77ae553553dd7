/*
 * Defines the free roaming race mode as nested finite state machines built by
 * BuildFiniteStateMachine. The top machine runs Initialization and then RaceLoop. RaceLoop owns a
 * loop machine that cycles RaceStart, Race and RaceEnd, and both RaceStart and RaceEnd own their
 * own child machines for setup and teardown steps. Give up and retry work by asking the RaceLoop
 * state to switch its child machine to RaceEnd or RaceStart, so they only act once the top machine
 * has reached RaceLoop.
 */
using Drasario.Common;
using Drasario.Core.FiniteStateMachine;
using Drasario.Core.Game;
using Drasario.GCU3.Game;
using Drasario.GCU3.Racing;
using Drasario.GCU3.RaceMode;
using Drasario.Racing.Game;
using Drasario.Racing.Vehicle.Save;

namespace Drasario.GCU3.Race
{
    public sealed class FreeRoamingRaceMode : IGCU3RaceMode
    {
        #region Public types

        /// <summary>
        /// Every state constructor gets one of these values cast to int. Values are grouped by
        /// phase in ranges of tens, and one id can serve in several child machines because each
        /// FiniteStateMachine is built separately; InputLock and CameraInputLock appear in both the
        /// setup and the end machines.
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
        #endregion

        #region Protected methods

        /// <summary>
        /// Builds the hierarchy from the inside out: each child machine is filled and attached to
        /// its parent state before that parent is added to the machine above it, and the top
        /// machine is returned.
        /// </summary>
        protected override FiniteStateMachine BuildFiniteStateMachine()
        {
            // We build the state machine recursively here
            RaceInitializationState raceInitializationState = new RaceInitializationState((int)States.Initialization, this, -1);

            RaceLoopState raceLoopState = new RaceLoopState((int)States.RaceLoop, this, int.MinValue);


            // In the loop machine, RaceStart leads to Race; its own steps run in the setup machine
            // attached to it below.
            GCU3RaceStartState raceStartState = new GCU3RaceStartState((int)States.RaceStart, this, (int)States.Race);

            // The setup machine starts at InputLock and walks a single chain: input lock, track
            // streaming, camera lock, vehicle placement, cinematic intro, racer preparation,
            // physics time sync, input unlock, countdown and camera unlock.
            FiniteStateMachine coreRaceSetupFsm = new FiniteStateMachine((int)States.InputLock, 8);

            // Falls back to skipping the intro on retry when RaceModeData is not a
            // GCU3RaceModeData.
            bool skipCinematicIntroOnRetry;
            if (RaceModeData is GCU3RaceModeData gcu3RaceModeData)
                skipCinematicIntroOnRetry = gcu3RaceModeData.SkipCinematicIntroOnRetry;
            else
                skipCinematicIntroOnRetry = true;

            // Each constructor takes its own id, the mode and the id of the state that follows it;
            // these follower ids match the AddTransition chain below, so changing one means
            // changing both.
            GCU3RacersInputManagementState racersDeactivationState = new GCU3RacersInputManagementState((int)States.InputLock, this, false, (int)States.TrackStreaming);
            GCU3RaceTrackStreamingState raceTrackStreamingState = new GCU3RaceTrackStreamingState((int)States.TrackStreaming, this, (int)States.CameraInputLock);
            GCU3CameraInputManagementState cameraDeactivationState = new GCU3CameraInputManagementState((int)States.CameraInputLock, this, false, (int)States.VehiclePlacement);
            GCU3VehiclesPlacementState vehiclePlacementState = new GCU3VehiclesPlacementState((int)States.VehiclePlacement, this, (int)States.CinematicIntro);
            // Only the intro state receives the retry flag and HalfFadeToCountdownDuration.
            GCU3RaceCinematicIntroState cinematicIntroState = new GCU3RaceCinematicIntroState((int)States.CinematicIntro, this, skipCinematicIntroOnRetry, HalfFadeToCountdownDuration, (int)States.RacersPreparation);
            RacePreparationState preparationState = new RacePreparationState((int)States.RacersPreparation, this, (int)States.PhysicsTimeSync);
            GCU3PhysicsTimeSynchronizationState physicsTimeSyncState = new GCU3PhysicsTimeSynchronizationState((int)States.PhysicsTimeSync, this, (int)States.InputUnlock);
            // Same state type as InputLock but with the flag true: input is locked before
            // streaming and unlocked again just before the countdown.
            GCU3RacersInputManagementState raceStartRacersActivationState = new GCU3RacersInputManagementState((int)States.InputUnlock, this, true, (int)States.RaceCountdown);
            GCU3RaceCountdownState countdownState = new GCU3RaceCountdownState((int)States.RaceCountdown, this, (int)States.CameraInputUnlock);
            // Last state of the setup chain; it names -1 as its follower, and no transition leaves
            // it.
            GCU3CameraInputManagementState cameraActivationState = new GCU3CameraInputManagementState((int)States.CameraInputUnlock, this, true, -1);


            coreRaceSetupFsm.AddState(racersDeactivationState); // InputLock
            coreRaceSetupFsm.AddState(raceTrackStreamingState); // GCU3TrackStreaming
            coreRaceSetupFsm.AddState(cameraDeactivationState); // CameraInputLock
            coreRaceSetupFsm.AddState(vehiclePlacementState);   // GCU3VehiclePlacement

            coreRaceSetupFsm.AddState(cinematicIntroState);     // Cinematic intro
            coreRaceSetupFsm.AddState(preparationState);        // RacerPreparation
            coreRaceSetupFsm.AddState(physicsTimeSyncState);    // PhysicsTimeSync

            coreRaceSetupFsm.AddState(raceStartRacersActivationState);  // InputActivation
            coreRaceSetupFsm.AddState(countdownState);                  // Countdown
            coreRaceSetupFsm.AddState(cameraActivationState);           // CameraInputActivation

            // Also, link them with transitions
            coreRaceSetupFsm.AddTransition(racersDeactivationState, raceTrackStreamingState);
            coreRaceSetupFsm.AddTransition(raceTrackStreamingState, cameraDeactivationState);
            coreRaceSetupFsm.AddTransition(cameraDeactivationState, vehiclePlacementState);

            coreRaceSetupFsm.AddTransition(vehiclePlacementState, cinematicIntroState);
            coreRaceSetupFsm.AddTransition(cinematicIntroState, preparationState);
            coreRaceSetupFsm.AddTransition(preparationState, physicsTimeSyncState);

            coreRaceSetupFsm.AddTransition(physicsTimeSyncState, raceStartRacersActivationState);
            coreRaceSetupFsm.AddTransition(raceStartRacersActivationState, countdownState);
            coreRaceSetupFsm.AddTransition(countdownState, cameraActivationState);

            // ~~~~ Ok, Now let's apply the loose chain pattern ! ~~~~
            raceStartState.AddChildFsm(coreRaceSetupFsm);
            // ~~~~ Loose chain pattern done !


            //////// GCU3RaceState
            FreeRoamingRaceState raceState = new FreeRoamingRaceState((int)States.Race, this, (int)States.RaceEnd);


            /////// GCU3RaceEndState
            GCU3RaceEndState coreRaceEndState = new GCU3RaceEndState((int)States.RaceEnd, this, int.MinValue);

            // We now declare all sub states
            FiniteStateMachine raceEndFsm = new FiniteStateMachine((int)States.InputLock, 8);

            // Teardown chain for RaceEnd: input and camera are locked again, then AcrossTheLine
            // runs, then the post-race handler state, all in a machine separate from the setup
            // one.
            GCU3RacersInputManagementState postRacersDeactivationState = new GCU3RacersInputManagementState((int)States.InputLock, this, false, (int)States.CameraInputLock);
            GCU3CameraInputManagementState postCameraDeactivationState = new GCU3CameraInputManagementState((int)States.CameraInputLock, this, false, (int)States.AcrossTheLine);
            GCU3AcrossTheLineState acrossTheLineState = new GCU3AcrossTheLineState((int)States.AcrossTheLine, this, (int)States.PostRaceHandler);
            // End of the teardown chain; like RaceEnd itself, it is given int.MinValue as its
            // follower.
            GCU3PostRaceHandlerState postRaceHandlerState = new GCU3PostRaceHandlerState((int)States.PostRaceHandler, this, int.MinValue);

            raceEndFsm.AddState(postRacersDeactivationState);
            raceEndFsm.AddState(postCameraDeactivationState);
            raceEndFsm.AddState(acrossTheLineState);
            raceEndFsm.AddState(postRaceHandlerState);

            raceEndFsm.AddTransition(postRacersDeactivationState, postCameraDeactivationState);
            raceEndFsm.AddTransition(postCameraDeactivationState, acrossTheLineState);
            raceEndFsm.AddTransition(acrossTheLineState, postRaceHandlerState);

            coreRaceEndState.AddChildFsm(raceEndFsm);


            // Finally, concatenate all the parts of the race mode
            {
                // We loop based on RaceLoop.
                FiniteStateMachine raceLoopFsm = new FiniteStateMachine((int)States.RaceStart, 8);

                raceLoopFsm.AddState(raceStartState);
                raceLoopFsm.AddState(raceState);
                raceLoopFsm.AddState(coreRaceEndState);
            
                // Race can go to RaceEnd or straight back to RaceStart, and RaceEnd also returns
                // to RaceStart, so a retry from either state reruns the full setup chain.
                raceLoopFsm.AddTransition(raceStartState, raceState);
                raceLoopFsm.AddTransition(raceState, coreRaceEndState);
                raceLoopFsm.AddTransition(raceState, raceStartState);
                raceLoopFsm.AddTransition(coreRaceEndState, raceStartState); // Required to have a 'loop'

                // Add loop to RaceLoop
                raceLoopState.AddChildFsm(raceLoopFsm);
            }

            // Give up and retry below check the active state of this top machine for RaceLoop.
            FiniteStateMachine overallFsm = new FiniteStateMachine((int)States.Initialization, 8);
            overallFsm.AddState(raceInitializationState);
            overallFsm.AddState(raceLoopState);
            overallFsm.AddTransition(raceInitializationState, raceLoopState);

            return overallFsm;
        }

        /// <summary>
        /// Always false: this mode declares no win condition.
        /// </summary>
        public override bool HasWinRaceMode()
        {
            return false;
        }

        /// <summary>
        /// Always -1 for this mode, whatever order the racers are in.
        /// </summary>
        public override int RacePosition()
        {
            return -1;
        }

        /// <summary>
        /// Does nothing while no state is active or the top machine is still in Initialization;
        /// otherwise asks the loop machine inside RaceLoop to jump to RaceEnd, which then runs the
        /// teardown chain.
        /// </summary>
        protected override void TransitionToGiveUpState()
        {
            IFSMState current = FiniteStateMachine.ActiveState;
            if (current != null)
            {
                if (current is RaceLoopState raceLoopState)
                {
                    RequestState(raceLoopState, States.RaceEnd);
                }
            }
        }

        protected override bool TryTransitionToRetryState()
        {
            // The base retry step runs first in every case, even when the mode is not in RaceLoop
            // and false is returned.
            bool tryBaseRetryProcess = base.TryTransitionToRetryState();
            
            if (FiniteStateMachine.ActiveState is RaceLoopState raceLoopState)
            {
                // The && short-circuits, so RaceStart is requested only if the base step
                // succeeded.
                return tryBaseRetryProcess && RequestState(raceLoopState, States.RaceStart);
            }

            return false;
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Asks the child machine of currentState to move to requestedState; a refused transition
        /// is logged with the type name and reported as false.
        /// </summary>
        private bool RequestState(IHierarchicalFSMState currentState, States requestedState)
        {
            if (!currentState.RequestChildFsmStateTransition((int)States.Initialization, (int)requestedState))
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes.FreeRoaming>($"{GetType().Name}", "Could not transition to state " + requestedState);
                return false;
            }
            return true;
        }
        #endregion
    }
}
