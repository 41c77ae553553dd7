/*
 * Runs a one-on-one duel race as a hierarchy of finite state machines. BuildModules adds the
 * end-of-race UI, racer ordering and duel modules on top of the base ones. BuildFiniteStateMachine
 * nests an initialization state, a race loop, a start/race/end flow and two linear sub-flows for
 * race start and race end. Before the mode starts, opponent vehicle creation is queued so that the
 * mode waits for it. Give-up, race-end and retry requests act on the race loop's child machine
 * through RequestState, and only while the race loop is the active top-level state.
 */
using Drasario.GCU3.UI;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FiniteStateMachine;
using Drasario.Core.Game;
using Drasario.Game;
using Drasario.Store.Leaderboard;
using Drasario.GCU3.Game;
using Drasario.GCU3.Racing;
using Drasario.GCU3.RaceMode;
using Drasario.Racing.Game;
using Drasario.RacingLine;
using Drasario.Racing.Racer;
using Drasario.Streaming;
using Drasario.Vehicle;
using UnityEngine;

namespace Drasario.GCU3.Race
{
    public sealed class DuelRaceMode : IGCU3RaceMode
    {
        /// <summary>
        /// State ids for every level of the machine. The gaps group them by phase. Separate child
        /// machines reuse the same id, such as InputLock or CameraInputLock, so an id only needs to
        /// be unique within one machine.
        /// </summary>
        public enum States
        {
            Initialization = 0,
            VehiclePlacement = 1,
            TrackStreaming = 2,
            InputLock = 20,
            CameraInputLock = 22,
            CinematicIntro = 100,
            // Race Start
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
            // Race End,
            RaceEnd = 160,
            ScoreAssignment = 161,
            AcrossTheLine = 162,
            RaceEndUI = 170,
            PostRaceHandler = 171
        }

        /// <summary>
        /// Must be assigned in the inspector, since BuildModules reads EndRaceUI from it.
        /// </summary>
        [SerializeField]
        [Header("Duel")]
        private RaceEndUIModuleParameters _endUIParameters = null;
        /// <summary>
        /// Passed unchanged to the DuelRaceModeModule, which HasWinRaceMode later looks up to read
        /// the hero's duel result.
        /// </summary>
        [SerializeField]
        private DuelRaceModeModuleParameters _duelRaceModeModuleParameters = null;

        protected override void BuildModules()
        {
            // Base modules are added first, then the duel-specific ones.
            base.BuildModules();

            TryAddModule(new DuelRaceEndUIModule(this, _endUIParameters.EndRaceUI, true));
            TryAddModule(new RacersOrderingModule(this));
            // HasWinRaceMode depends on this module being found; without it the hero never counts
            // as a winner and an error is logged.
            TryAddModule(new DuelRaceModeModule(this, _duelRaceModeModuleParameters));
        }

        protected override FiniteStateMachine BuildFiniteStateMachine()
        {
            // Top level runs init, then the race loop. Init and the final camera unlock state pass
            // -1 in place of a next-state id.
            var init = new RaceInitializationState((int)States.Initialization, this, -1);
            var raceLoop = new RaceLoopState((int)States.RaceLoop, this);

            // raceFlow starts in RaceStart and is hosted by the race loop; RequestState switches
            // it to RaceEnd or back to RaceStart.
            var raceFlow = new FiniteStateMachine((int)States.RaceStart);
            GCU3RaceStartState raceStart = new GCU3RaceStartState((int)States.RaceStart, this, (int)States.Race);

            // The intro is skipped whenever the data isn't GCU3RaceModeData; otherwise its
            // SkipCinematicIntroOnRetry flag decides. For example, a GCU3RaceModeData with the
            // flag false gives false, so the intro plays.
            bool skipCinematicIntro = !(RaceModeData is GCU3RaceModeData) || ((GCU3RaceModeData)RaceModeData).SkipCinematicIntroOnRetry;

            {
                // Start sequence run inside RaceStart. Each state gets its successor id in its
                // constructor, and the same chain is registered again as transitions below, so
                // reordering means changing both.
                var raceLocalFlow = new FiniteStateMachine((int)States.InputLock);

                var inputLock = new GCU3RacersInputManagementState((int)States.InputLock, this, false, (int)States.TrackStreaming);
                var trackStreaming = new GCU3RaceTrackStreamingState((int)States.TrackStreaming, this, (int)States.CameraInputLock);
                var cameraInputLock = new GCU3CameraInputManagementState((int)States.CameraInputLock, this, false, (int)States.VehiclePlacement);
                var placement = new GCU3VehiclesPlacementState((int)States.VehiclePlacement, this, (int)States.CinematicIntro);
                var cinematicIntro = new GCU3RaceCinematicIntroState((int)States.CinematicIntro, this, skipCinematicIntro, HalfFadeToCountdownDuration, (int)States.RacersPreparation);
                var racePreparation = new RacePreparationState((int)States.RacersPreparation, this, (int)States.PhysicsTimeSync);
                var physicsSyncState = new GCU3PhysicsTimeSynchronizationState((int)States.PhysicsTimeSync, this, (int)States.InputUnlock);
                // Player input is unlocked before AI input, and both before the countdown. The
                // countdown then hands off to the camera unlock, which takes -1 and has no
                // outgoing transition.
                var inputUnlock = new GCU3RacersInputManagementState((int)States.InputUnlock, this, true, (int)States.InputAiUnlock, IRacersManagementModule.PreventerApplier.Player);
                var inputAiUnlock = new GCU3RacersInputManagementState((int)States.InputAiUnlock, this, true, (int)States.RaceCountdown, IRacersManagementModule.PreventerApplier.AI);
                var raceCountdown = new GCU3RaceCountdownState((int)States.RaceCountdown, this, (int)States.CameraInputUnlock);
                var cameraInputUnlock = new GCU3CameraInputManagementState((int)States.CameraInputUnlock, this, true, -1);

                raceLocalFlow.AddState(inputLock);
                raceLocalFlow.AddState(trackStreaming);
                raceLocalFlow.AddState(cameraInputLock);
                raceLocalFlow.AddState(placement);
                raceLocalFlow.AddState(cinematicIntro);
                raceLocalFlow.AddState(racePreparation);
                raceLocalFlow.AddState(physicsSyncState);
                raceLocalFlow.AddState(inputUnlock);
                raceLocalFlow.AddState(inputAiUnlock);
                raceLocalFlow.AddState(raceCountdown);
                raceLocalFlow.AddState(cameraInputUnlock);

                raceLocalFlow.AddTransition(inputLock, trackStreaming);
                raceLocalFlow.AddTransition(trackStreaming, cameraInputLock);
                raceLocalFlow.AddTransition(cameraInputLock, placement);
                raceLocalFlow.AddTransition(placement, cinematicIntro);
                raceLocalFlow.AddTransition(cinematicIntro, racePreparation);
                raceLocalFlow.AddTransition(racePreparation, physicsSyncState);
                raceLocalFlow.AddTransition(physicsSyncState, inputUnlock);
                raceLocalFlow.AddTransition(inputUnlock, inputAiUnlock);
                raceLocalFlow.AddTransition(inputAiUnlock, raceCountdown);
                raceLocalFlow.AddTransition(raceCountdown, cameraInputUnlock);

                raceStart.AddChildFsm(raceLocalFlow);
            }

            // Race leads to RaceEnd. Its extra transition back to RaceStart below lets a retry
            // from mid-race restart without passing through the end flow.
            GCU3DuelRaceState race = new GCU3DuelRaceState((int)States.Race, this, (int)States.RaceEnd);

            GCU3RaceEndState raceEnd = new GCU3RaceEndState((int)States.RaceEnd, this);
            {
                // End sequence inside RaceEnd: lock racer input, lock the camera, assign the hero
                // score, run the across-the-line step, show the duel end menu, then hand off to
                // the post-race handler, which is given no next id.
                var post = new FiniteStateMachine((int)States.InputLock);

                var inputRaceEndLock = new GCU3RacersInputManagementState((int)States.InputLock, this, false, (int)States.CameraInputLock);
                var cameraInputLock = new GCU3CameraInputManagementState((int)States.CameraInputLock, this, false, (int)States.ScoreAssignment);
                var scoreAssignment = new GCU3HeroScoreAssignmentState((int)States.ScoreAssignment, this, (int)States.AcrossTheLine);
                var acrossTheLine = new GCU3AcrossTheLineState((int)States.AcrossTheLine, this, (int)States.RaceEndUI);
                var raceEndUI = new GCU3RaceEndUIState<DuelRaceEndUIModule, DuelRaceEndMenu>((int)States.RaceEndUI, this, (int)States.PostRaceHandler);
                var postRaceHandler = new GCU3PostRaceHandlerState((int)States.PostRaceHandler, this);

                post.AddState(inputRaceEndLock);
                post.AddState(cameraInputLock);
                post.AddState(scoreAssignment);
                post.AddState(acrossTheLine);
                post.AddState(raceEndUI);
                post.AddState(postRaceHandler);

                post.AddTransition(inputRaceEndLock, cameraInputLock);
                post.AddTransition(cameraInputLock, scoreAssignment);
                post.AddTransition(scoreAssignment, acrossTheLine);
                post.AddTransition(acrossTheLine, raceEndUI);
                post.AddTransition(raceEndUI, postRaceHandler);

                raceEnd.AddChildFsm(post);
            }

            raceFlow.AddState(raceStart);
            raceFlow.AddState(race);
            raceFlow.AddState(raceEnd);

            raceFlow.AddTransition(raceStart, race);
            raceFlow.AddTransition(race, raceEnd);
            raceFlow.AddTransition(race, raceStart);
            // RaceEnd back to RaceStart serves retries after the race has finished, so a retry
            // request for RaceStart has a transition from both Race and RaceEnd.
            raceFlow.AddTransition(raceEnd, raceStart);

            raceLoop.AddChildFsm(raceFlow);

            var fsm = new FiniteStateMachine((int)States.Initialization);
            fsm.AddState(init);
            fsm.AddState(raceLoop);

            fsm.AddTransition(init, raceLoop);

            return fsm;
        }

        protected override void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
        {
            base.OnGameModePreStart(ref gameModeRequiredOperations);
            // Added to the required operations only when scheduling returns an operation; a null
            // result leaves the list as the base call set it.
            IAsyncOperation opponentCreationProcess = ScheduleOpponentRacerVehiclesCreation(_networkPrefab);
            if (opponentCreationProcess != null)
            {
                gameModeRequiredOperations.AddOperation(opponentCreationProcess);
            }
        }

        public override bool HasWinRaceMode()
        {
            // A give-up counts as a loss before the duel module is consulted.
            if (HasGiveUp)
            {
                return false;
            }
            IRacer hero = GCU3RaceModeHelpers.TryRetrieveHero();
            if (!TryGetFirstModuleOfType<DuelRaceModeModule>(out var raceModeModule))
            {
                IDrasarioLogger
                    .LogError<GCU3Tags.RaceModes.Duel>("There is no DuelRaceModeModule !");
                return false;
            }
            // The hero's win flag comes from the duel module's per-racer data, looked up by the
            // hero's id.
            RacerDuelDatas duelHero = raceModeModule.GetDuelRacerFromID(hero.Id);
            return duelHero.HasWin;
        }

        public override int RacePosition()
        {
            // A duel has only two outcomes: 1 for a win, and int.MaxValue otherwise, which sorts
            // after any real position.
            return HasWinRaceMode() ? 1 : int.MaxValue;
        }

        protected override void TransitionToGiveUpState()
        {
            // RaceEnd lives in the race loop's child machine, so the request is only made while
            // the race loop is active; otherwise the give-up does nothing here.
            if (FiniteStateMachine.ActiveState is RaceLoopState raceLoopState)
            {
                RequestState(raceLoopState, States.RaceEnd);
            }
        }

        public override bool TryTransitionToRaceEndState()
        {
            // Returns false if the race loop isn't active or the child machine refuses the
            // transition.
            return FiniteStateMachine.ActiveState is RaceLoopState raceLoopState
                   && RequestState(raceLoopState, States.RaceEnd);
        }

        protected override bool TryTransitionToRetryState()
        {
            // The base call runs before the checks below, so its effects happen even when no
            // RaceStart request is made. The request is only sent when the base reported a retry
            // and the race loop is active.
            bool wasRetryRequested = base.TryTransitionToRetryState();
            return FiniteStateMachine.ActiveState is RaceLoopState raceLoopState
                   && wasRetryRequested
                   && RequestState(raceLoopState, States.RaceStart);
        }


        // Utilitaire pour processus repetitif

        private bool RequestState(IHierarchicalFSMState currentState, States requestedState)
        {
            // Asks the given state's child machine for the transition. A refusal is logged with
            // the requested state's name and returned as false, so callers can return the result
            // directly.
            bool success = currentState.RequestChildFsmStateTransition(0 /*Priorité par défaut*/, (int)requestedState);
            if (!success)
            {
                Drasario.Common.Logger.LogError(GetType().Name,
                    $"Could not transition to state {requestedState.ToString()}");
                return false;
            }

            return true;
        }
    }
}
