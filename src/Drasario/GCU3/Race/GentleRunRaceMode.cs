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
            FiniteStateMachine finiteStateMachine = new FiniteStateMachine(130);
            GCU3RaceStartState state = new GCU3RaceStartState(130, this, 150);
            GCU3RaceState gCU3RaceState = new GCU3RaceState(150, this, 160);
            GCU3RaceEndState gCU3RaceEndState = new GCU3RaceEndState(160, this);
            // Start sequence begins by locking racer input (20), then streams the track before
            // locking camera input and placing vehicles.
            FiniteStateMachine finiteStateMachine2 = new FiniteStateMachine(20);
            // Skipping the intro on retry defaults to true when the mode data is not
            // GCU3RaceModeData.
            bool skipCinematicIntroOnRetry = !(RaceModeData is GCU3RaceModeData gCU3RaceModeData) || gCU3RaceModeData.SkipCinematicIntroOnRetry;
            GCU3RacersInputManagementState iFSMState = new GCU3RacersInputManagementState(20, this, false, 2);
            GCU3RaceTrackStreamingState iFSMState2 = new GCU3RaceTrackStreamingState(2, this, 22);
            GCU3CameraInputManagementState iFSMState3 = new GCU3CameraInputManagementState(22, this, false, 1);
            GCU3VehiclesPlacementState iFSMState4 = new GCU3VehiclesPlacementState(1, this, 100);
            GCU3RaceCinematicIntroState iFSMState5 = new GCU3RaceCinematicIntroState(100, this, skipCinematicIntroOnRetry, HalfFadeToCountdownDuration, 121);
            RacePreparationState iFSMState6 = new RacePreparationState(121, this, 122);
            GCU3PhysicsTimeSynchronizationState iFSMState7 = new GCU3PhysicsTimeSynchronizationState(122, this, 140);
            // Racer input is unlocked (140) before the countdown (131), and camera input only
            // after the countdown (142), which is the last step with no next id.
            GCU3RacersInputManagementState iFSMState8 = new GCU3RacersInputManagementState(140, this, true, 131);
            GCU3RaceCountdownState iFSMState9 = new GCU3RaceCountdownState(131, this, 142);
            GCU3CameraInputManagementState iFSMState10 = new GCU3CameraInputManagementState(142, this, true);
            finiteStateMachine2.AddState(iFSMState);
            finiteStateMachine2.AddState(iFSMState2);
            finiteStateMachine2.AddState(iFSMState3);
            finiteStateMachine2.AddState(iFSMState4);
            finiteStateMachine2.AddState(iFSMState5);
            finiteStateMachine2.AddState(iFSMState6);
            finiteStateMachine2.AddState(iFSMState7);
            finiteStateMachine2.AddState(iFSMState8);
            finiteStateMachine2.AddState(iFSMState9);
            finiteStateMachine2.AddState(iFSMState10);
            finiteStateMachine2.AddTransition(iFSMState, iFSMState2);
            finiteStateMachine2.AddTransition(iFSMState2, iFSMState3);
            finiteStateMachine2.AddTransition(iFSMState3, iFSMState4);
            finiteStateMachine2.AddTransition(iFSMState4, iFSMState5);
            finiteStateMachine2.AddTransition(iFSMState5, iFSMState6);
            finiteStateMachine2.AddTransition(iFSMState6, iFSMState7);
            finiteStateMachine2.AddTransition(iFSMState7, iFSMState8);
            finiteStateMachine2.AddTransition(iFSMState8, iFSMState9);
            finiteStateMachine2.AddTransition(iFSMState9, iFSMState10);
            state.AddChildFsm(finiteStateMachine2);
            // End sequence reuses ids 20 and 22 in its own machine; ids only need to be unique
            // within one machine.
            FiniteStateMachine finiteStateMachine3 = new FiniteStateMachine(20);
            GCU3RacersInputManagementState iFSMState11 = new GCU3RacersInputManagementState(20, this, false, 22);
            GCU3CameraInputManagementState iFSMState12 = new GCU3CameraInputManagementState(22, this, false, 161);
            GCU3HeroScoreAssignmentState iFSMState13 = new GCU3HeroScoreAssignmentState(161, this, 162);
            GCU3AcrossTheLineState iFSMState14 = new GCU3AcrossTheLineState(162, this, 170);
            GCU3RaceEndUIState<GentleRunRaceEndUIModule, GentleRunRaceEndMenu> iFSMState15 = new GCU3RaceEndUIState<GentleRunRaceEndUIModule, GentleRunRaceEndMenu>(170, this, 171);
            GCU3PostRaceHandlerState iFSMState16 = new GCU3PostRaceHandlerState(171, this);
            finiteStateMachine3.AddState(iFSMState11);
            finiteStateMachine3.AddState(iFSMState12);
            finiteStateMachine3.AddState(iFSMState13);
            finiteStateMachine3.AddState(iFSMState14);
            finiteStateMachine3.AddState(iFSMState15);
            finiteStateMachine3.AddState(iFSMState16);
            finiteStateMachine3.AddTransition(iFSMState11, iFSMState12);
            finiteStateMachine3.AddTransition(iFSMState12, iFSMState13);
            finiteStateMachine3.AddTransition(iFSMState13, iFSMState14);
            finiteStateMachine3.AddTransition(iFSMState14, iFSMState15);
            finiteStateMachine3.AddTransition(iFSMState15, iFSMState16);
            gCU3RaceEndState.AddChildFsm(finiteStateMachine3);
            finiteStateMachine.AddState(state);
            finiteStateMachine.AddState(gCU3RaceState);
            finiteStateMachine.AddState(gCU3RaceEndState);
            finiteStateMachine.AddTransition(state, gCU3RaceState);
            finiteStateMachine.AddTransition(gCU3RaceState, gCU3RaceEndState);
            // Race and end both lead back to start, which is how retry restarts the run without
            // reinitializing.
            finiteStateMachine.AddTransition(gCU3RaceState, state);
            finiteStateMachine.AddTransition(gCU3RaceEndState, state);
            raceLoopState.AddChildFsm(finiteStateMachine);
            FiniteStateMachine finiteStateMachine4 = new FiniteStateMachine(0);
            finiteStateMachine4.AddState(raceInitializationState);
            finiteStateMachine4.AddState(raceLoopState);
            finiteStateMachine4.AddTransition(raceInitializationState, raceLoopState);
            return finiteStateMachine4;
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
