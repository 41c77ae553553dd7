/*
 * Runs a classic race as nested finite state machines: an initialization state leads to a race
 * loop, and the race loop's child machine cycles through race start, the race itself and race end.
 * The start and end states each drive their own child machine of sequential steps. The modules
 * added in BuildModules supply the end screen, racer ordering and the time leaderboard, and the
 * win and position queries read that leaderboard against the ClassicRaceModeSetup. Give up and
 * retry are requests sent to the race loop's child machine, so they only act while the race loop
 * is the active top-level state.
 */
using UnityEngine;
using Drasario.GCU3.Game;
using Drasario.Core.FiniteStateMachine;
using Drasario.Racing.Game;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Racing;

namespace Drasario.GCU3.RaceMode
{
    #region Classic RaceMode

    public sealed class ClassicRaceMode
        : IGCU3RaceMode
    {
        /// <summary>
        /// Ids for every state in the mode; InputLock and CameraInputLock are used in both the
        /// race-start and race-end child machines, which hold separate states under the same id.
        /// </summary>
        public enum States : int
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

            PostRaceHandler = 171
        }

        [Header("Classic")]
        [SerializeField] private Drasario.Racing.Game.RaceEndUIModuleParameters _endUIParameters;

        /// <summary>
        /// Delay in seconds between the last local player finishing and the race state ending;
        /// ClassicRaceState only waits on it when several local players race.
        /// </summary>
        [SerializeField] private float _endRaceDelayInS = 2.5f;

        /// <summary>
        /// Adds the modules the rest of the mode relies on: the end UI module type matches the one
        /// GCU3RaceEndUIState is built with below, and GCU3TimeScoreModule is the leaderboard read
        /// by HasWinRaceMode and RacePosition.
        /// </summary>
        protected override void BuildModules()
        {
            base.BuildModules();
            TryAddModule(new UI.ClassicRaceEndUIModule(this, _endUIParameters.EndRaceUI, true));
            TryAddModule(new RacersOrderingModule(this));
            TryAddModule(new GCU3TimeScoreModule(this));
        }

        protected override Drasario.Core.FiniteStateMachine.FiniteStateMachine BuildFiniteStateMachine()
        {
            // Top-level machine starts in Initialization, and the only transition added to it
            // leads into the race loop.
            Drasario.Core.FiniteStateMachine.FiniteStateMachine raceModeFSM
                = new
                Drasario.Core.FiniteStateMachine.FiniteStateMachine((int)States.Initialization, 8);

            #region Classic Race Mode states

            #region Initialization

            RaceInitializationState initializationState
                = new RaceInitializationState((int)States.Initialization, this, -1);

            #endregion

            #region Race Loop

            RaceLoopState raceLoopState
                = new RaceLoopState((int)States.RaceLoop, this, int.MinValue);

            // Child machine of the race loop, starting at RaceStart; it is the only child added to
            // raceLoopState, which is why RequestState targets child index 0.
            Drasario.Core.FiniteStateMachine.FiniteStateMachine raceLoopFSM
                = new Core.FiniteStateMachine.FiniteStateMachine((int)States.RaceStart, 8);

            #region Race Start

            GCU3RaceStartState raceStartState
                = new GCU3RaceStartState((int)States.RaceStart, this, (int)States.Race);

            // Steps run in strict sequence before the race begins: lock all racer input, stream
            // the track, lock the camera, place vehicles, play the intro, prepare racers, sync
            // physics time, unlock player input and then AI input, count down, and finally unlock
            // the camera.
            Core.FiniteStateMachine.FiniteStateMachine raceInitFSM
                = new Core.FiniteStateMachine.FiniteStateMachine((int)States.InputLock, 8);

            // Falls back to skipping the intro on retry when the race mode data is not
            // GCU3RaceModeData.
            bool skipCinematicIntroOnRetry
                = (this.RaceModeData is Racing.GCU3RaceModeData raceModeData) ? raceModeData.SkipCinematicIntroOnRetry : true;

            GCU3RacersInputManagementState raceInitLockInputState
               = new GCU3RacersInputManagementState((int)States.InputLock, this, false, (int)States.TrackStreaming,
                   Drasario.Racing.Game.IRacersManagementModule.PreventerApplier.All);

            GCU3RaceTrackStreamingState raceInitStreamingTrackState
                   = new GCU3RaceTrackStreamingState((int)States.TrackStreaming, this, (int)States.CameraInputLock);

            GCU3CameraInputManagementState raceInitCameraLockInputState
                   = new GCU3CameraInputManagementState((int)States.CameraInputLock, this, false, (int)States.VehiclePlacement);

            GCU3VehiclesPlacementState vehiclesPlacementState
                = new GCU3VehiclesPlacementState((int)States.VehiclePlacement, this, (int)States.CinematicIntro);

            var cinematicIntroState
                = new GCU3RaceCinematicIntroState((int)States.CinematicIntro, this, 
                    skipCinematicIntroOnRetry,
                    HalfFadeToCountdownDuration, (int)States.RacersPreparation);

            var racersPreparationState
                = new RacePreparationState((int)States.RacersPreparation, this, (int)States.PhysicsTimeSync);

            var physicsTimeSyncState
                = new GCU3PhysicsTimeSynchronizationState((int)States.PhysicsTimeSync, this, (int)States.InputUnlock);

            // Player and AI inputs are unlocked in two separate states, each with its own
            // PreventerApplier, and both before the countdown runs.
            GCU3RacersInputManagementState raceStartUnlockInputState
              = new GCU3RacersInputManagementState((int)States.InputUnlock, this, true, (int)States.InputAiUnlock,
                  Drasario.Racing.Game.IRacersManagementModule.PreventerApplier.Player);

            GCU3RacersInputManagementState aiUnlockInputState
                = new GCU3RacersInputManagementState((int)States.InputAiUnlock, this, true, (int)States.RaceCountdown,
                 Drasario.Racing.Game.IRacersManagementModule.PreventerApplier.AI);

            GCU3RaceCountdownState countdownState
                = new GCU3RaceCountdownState((int)States.RaceCountdown, this, (int)States.CameraInputUnlock);

            // Last step of the start sequence; it is passed -1 as its next id, and no transition
            // leaves it.
            GCU3CameraInputManagementState cameraUnlockInputState
                = new GCU3CameraInputManagementState((int)States.CameraInputUnlock, this, true, -1);

            raceInitFSM.AddState(raceInitLockInputState);
            raceInitFSM.AddState(raceInitStreamingTrackState);
            raceInitFSM.AddState(raceInitCameraLockInputState);
            raceInitFSM.AddState(vehiclesPlacementState);
            raceInitFSM.AddState(cinematicIntroState);
            raceInitFSM.AddState(racersPreparationState);
            raceInitFSM.AddState(physicsTimeSyncState);
            raceInitFSM.AddState(raceStartUnlockInputState);
            raceInitFSM.AddState(aiUnlockInputState);
            raceInitFSM.AddState(countdownState);
            raceInitFSM.AddState(cameraUnlockInputState);

            // Transitions mirror the next ids passed to each constructor, forming a single chain
            // with no branches.
            raceInitFSM.AddTransition(raceInitLockInputState, raceInitStreamingTrackState);
            raceInitFSM.AddTransition(raceInitStreamingTrackState, raceInitCameraLockInputState);
            raceInitFSM.AddTransition(raceInitCameraLockInputState, vehiclesPlacementState);
            raceInitFSM.AddTransition(vehiclesPlacementState, cinematicIntroState);
            raceInitFSM.AddTransition(cinematicIntroState, racersPreparationState);
            raceInitFSM.AddTransition(racersPreparationState, physicsTimeSyncState);
            raceInitFSM.AddTransition(physicsTimeSyncState, raceStartUnlockInputState);
            raceInitFSM.AddTransition(raceStartUnlockInputState, aiUnlockInputState);
            raceInitFSM.AddTransition(aiUnlockInputState, countdownState);
            raceInitFSM.AddTransition(countdownState, cameraUnlockInputState);

            // Attaching the sequence as a child of raceStartState makes the race start step
            // contain this whole chain.
            raceStartState.AddChildFsm(raceInitFSM);

            #endregion

            #region Race

            // End delay is converted with Constants.SToMS and rounded to an int, which
            // ClassicRaceState later passes to Task.Delay.
            ClassicRaceState raceState
                = new ClassicRaceState((int)States.Race, this, UnityEngine.Mathf.RoundToInt(_endRaceDelayInS * Common.Constants.SToMS), (int)States.RaceEnd);

            #endregion

            #region Race End

            GCU3RaceEndState raceEndState
                = new GCU3RaceEndState((int)States.RaceEnd, this, int.MinValue);

            // Race-end sequence: lock all racer input, lock the camera, assign scores, show the
            // across-the-line screen, show the end UI, then hand off to the post-race handler.
            Core.FiniteStateMachine.FiniteStateMachine finishRaceFSM
                = new Core.FiniteStateMachine.FiniteStateMachine((int)States.InputLock, 8);

            GCU3RacersInputManagementState raceEndLockInputState
                = new GCU3RacersInputManagementState((int)States.InputLock, this, false, (int)States.CameraInputLock,
                    Drasario.Racing.Game.IRacersManagementModule.PreventerApplier.All);

            GCU3CameraInputManagementState finishCameraLockInputState
                = new GCU3CameraInputManagementState((int)States.CameraInputLock, this, false, (int)States.ScoreAssignment);

            // Score assignment comes before the across-the-line state, which calls HasWinRaceMode
            // on entry.
            GCU3HeroScoreAssignmentState scoreAssignmentState
                = new GCU3HeroScoreAssignmentState((int)States.ScoreAssignment, this, (int)States.AcrossTheLine);

            GCU3AcrossTheLineState acrossTheLineState
                = new GCU3AcrossTheLineState((int)States.AcrossTheLine, this, (int)States.RaceEndUI);

            var raceEndUIState
                = new Race.GCU3RaceEndUIState<UI.ClassicRaceEndUIModule, ClassicRaceEndMenu>((int)States.RaceEndUI, this, (int)States.PostRaceHandler);

            GCU3PostRaceHandlerState postRaceHandlerState
                = new GCU3PostRaceHandlerState((int)States.PostRaceHandler, this, int.MinValue);

            finishRaceFSM.AddState(raceEndLockInputState);
            finishRaceFSM.AddState(finishCameraLockInputState);
            finishRaceFSM.AddState(scoreAssignmentState);
            finishRaceFSM.AddState(acrossTheLineState);
            finishRaceFSM.AddState(raceEndUIState);
            finishRaceFSM.AddState(postRaceHandlerState);

            finishRaceFSM.AddTransition(raceEndLockInputState, finishCameraLockInputState);
            finishRaceFSM.AddTransition(finishCameraLockInputState, scoreAssignmentState);
            finishRaceFSM.AddTransition(scoreAssignmentState, acrossTheLineState);
            finishRaceFSM.AddTransition(acrossTheLineState, raceEndUIState);
            finishRaceFSM.AddTransition(raceEndUIState, postRaceHandlerState);

            raceEndState.AddChildFsm(finishRaceFSM);

            #endregion

            #endregion

            #region Race loop children state machine 

            // All children state machines of a state are executed simultaneously,
            // Adding 3 children FSMs will lead to 3 FSMs executed simultaneously in the one on top,
            // if we want to wait to be done with a FSM or the other, use hierarchization,
            // e.g. raceStart > initialization

            raceLoopFSM.AddState(raceStartState);
            // Race goes on to RaceEnd or back to RaceStart on retry; RaceEnd also returns to
            // RaceStart, so a retry from the end screen restarts the whole start sequence.
            raceLoopFSM.AddState(raceState);
            raceLoopFSM.AddState(raceEndState);

            raceLoopFSM.AddTransition(raceStartState, raceState);
            raceLoopFSM.AddTransition(raceState, raceEndState);
            raceLoopFSM.AddTransition(raceState, raceStartState);
            raceLoopFSM.AddTransition(raceEndState, raceStartState);

            #endregion

            raceLoopState.AddChildFsm(raceLoopFSM);

            #endregion

            #region Game mode finite state machine

            raceModeFSM.AddState(initializationState);
            raceModeFSM.AddState(raceLoopState);

            // From initialization to race loop
            raceModeFSM.AddTransition(initializationState, raceLoopState);

            #endregion

            return raceModeFSM;
        }

        /// <summary>
        /// If scheduling opponent vehicle creation yields an operation, it is added to the
        /// operations the game mode collects before starting; a null result adds nothing.
        /// </summary>
        protected override void OnGameModePreStart(ref Common.QueuedAsyncOperations gameModeRequiredOperations)
        {
            base.OnGameModePreStart(ref gameModeRequiredOperations);

            if (ScheduleOpponentRacerVehiclesCreation(_networkPrefab) is { } opponentRacerCreationOperation)
            {
                gameModeRequiredOperations.AddOperation(opponentRacerCreationOperation);
            }
        }

        /// <summary>
        /// A give up counts as a loss before any lookup. Otherwise the hero's leaderboard rank,
        /// stored in heroRacerId, is compared with the setup's MinimumRankingToWin: with a minimum
        /// of 3, rank 2 or 3 wins and rank 4 loses. Each missing piece (score module, hero rank,
        /// setup, or a setup that is not ClassicRaceModeSetup) logs an error and counts as a loss.
        /// </summary>
        public override bool HasWinRaceMode()
        {
            if (HasGiveUp)
                return false;

            if (!TryGetFirstModuleOfType<GCU3TimeScoreModule>(out var scoreModule))
            {
                Common.IDrasarioLogger.LogError<GCU3Tags.RaceModes.Classic>($"There is no {nameof(GCU3TimeScoreModule)} !");
                return false;
            }

            var hero = Race.GCU3RaceModeHelpers.TryRetrieveHero();

            if (!scoreModule.Leaderboard.TryGetRacerRank(hero.Id, out int heroRacerId))
            {
                Common.IDrasarioLogger.LogError<GCU3Tags.RaceModes.Classic>("There is no score for the main player !");
                return false;
            }

            if (!Race.GCU3RaceModeHelpers.TryGetCurrentRaceModeSetup(out var raceModeSetup))
            {
                Common.IDrasarioLogger.LogError<GCU3Tags.RaceModes.Classic>($"There is no {nameof(IRaceModeSetup)} !");
                return false;
            }

            if (raceModeSetup is not ClassicRaceModeSetup classicRaceModeSetup)
            {
                Common.IDrasarioLogger.LogError<GCU3Tags.RaceModes.Classic>($"There is no {nameof(ClassicRaceModeSetup)}s !");
                return false;
            }

            return heroRacerId <= classicRaceModeSetup.MinimumRankingToWin;
        }

        /// <summary>
        /// Returns the hero's rank. A give up or a hero missing from the leaderboard instead yields
        /// the leaderboard's item count, for example 8 with eight entries, and a missing score
        /// module yields int.MaxValue. The rank lookup runs before the give-up check, so a hero
        /// without a rank logs an error even after giving up.
        /// </summary>
        public override int RacePosition()
        {
            if (!TryGetFirstModuleOfType<GCU3TimeScoreModule>(out var scoreModule))
            {
                Common.IDrasarioLogger.LogError<GCU3Tags.RaceModes.Classic>($"There is no {nameof(GCU3TimeScoreModule)} !");
                return int.MaxValue;
            }

            var hero = Race.GCU3RaceModeHelpers.TryRetrieveHero();

            if (!scoreModule.Leaderboard.TryGetRacerRank(hero.Id, out int racerRank))
            {
                Common.IDrasarioLogger.LogError<GCU3Tags.RaceModes.Classic>("There is no score for the main player !");
                return scoreModule.Leaderboard.GetItemCount();
            }

            if (HasGiveUp)
                return scoreModule.Leaderboard.GetItemCount();

            return racerRank;
        }

        /// <summary>
        /// Only acts while the race loop is the active top-level state, asking its child machine to
        /// move to RaceEnd; a refused request is logged by RequestState.
        /// </summary>
        protected override void TransitionToGiveUpState()
        {
            if (FiniteStateMachine.ActiveState is RaceLoopState raceLoopState)
            {
                RequestState(raceLoopState, States.RaceEnd);
            }
        }

        /// <summary>
        /// The base check runs first and can veto the retry; then the race loop's child machine is
        /// asked to go back to RaceStart, which both Race and RaceEnd have transitions to. Returns
        /// false when the race loop is not active.
        /// </summary>
        protected override bool TryTransitionToRetryState()
        {
            if (!base.TryTransitionToRetryState())
                return false;

            if (FiniteStateMachine.ActiveState is RaceLoopState raceLoopState)
            {
                return RequestState(raceLoopState, States.RaceStart);
            }

            return false;
        }
        
        /// <summary>
        /// Child index 0 is raceLoopFSM, the only child machine attached to the race loop; a
        /// refused transition is logged with the requested state's name and reported as false.
        /// </summary>
        private bool RequestState(IHierarchicalFSMState currentState, States requestedState)
        {
            if (!currentState.RequestChildFsmStateTransition(0, (int)requestedState))
            {
                Common.Logger.LogError(GetType().Name, $"Could not transition to state {requestedState.ToString()}");
                return false;
            }

            return true;
        }
    }
    #endregion
}
