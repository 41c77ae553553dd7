using Drasario.Common;

using Drasario.Core.Game;

using Drasario.GCU3.Race;
using Drasario.GCU3.UI;

using Drasario.Racing;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using static Drasario.Racing.RacingTags;

using Drasario.RoadGraph;

using Drasario.TrackNetwork;

using UnityEngine;

namespace Drasario.GCU3.RaceMode
{
    using Track = Drasario.TrackNetwork.Track;
    /// <summary>
    /// Vehicle placement state used with GCU3-specific behaviors when a retry begins.
    /// Places the vehicles for the race start, then restarts the streaming around the hero's
    /// new position so that the surroundings at the start get loaded.
    /// </summary>
    public sealed class GCU3VehiclesPlacementStateAtRetry : IGameModeFsmState
    {
        private IRaceStartPlacingModule _raceStartPlacingModule;

        private BlackFadeMenu _blackFadeMenu; // Used to hide the current frame to streamline the retry placement.

        // Custom pause tracking to cover the entire placement step.
        private bool _pauseRequested;

        // Set while the state waits for the streamed blocks to install.
        private bool _waitingForInstalls;

        public GCU3VehiclesPlacementStateAtRetry(int stateId, IVehicleGameMode gameMode, int nextStateId = int.MinValue) : base(stateId, gameMode, nextStateId)
        {
            // A missing module is logged but construction goes on, so every later use of the field
            // has to tolerate null.
            if (!gameMode.TryGetFirstModuleOfType(out _raceStartPlacingModule))
            {
                IDrasarioLogger.LogError<RaceModeModuleTag>(GetType().Name, "No IRaceStartPlacingModule found in the game mode: " + gameMode.GetType().Name, null);
            }
        }

        #region Placing Logic

        private void OnVehiclesPlaced(IRaceStartPlacingModule raceStartPlacingModule, bool success)
        {
            // On failure the handler stays subscribed, the pause stays requested and the state
            // never ends by itself.
            if (!success)
            {
                IDrasarioLogger.LogError<RaceModeModuleTag>(GetType().Name, "The placing module failed to place the vehicles", null);
                return;
            }
            
            if (_raceStartPlacingModule != null)
            {
                // Unsubscribe first so a second placement callback cannot finalize the state
                // twice.
                _raceStartPlacingModule.VehiclesPlaced -= OnVehiclesPlaced;
            }

            Track core = Track.Current;
            // Without streaming there is nothing to reload around the new start, so the state can
            // finish right away.
            if (!core.Streaming.Enabled)
            {
                FinalizePlacementAndExit();
                return;
            }

            // Re-start a streaming Update() cycle to ensure all surroundings get streamed in around the new placement, since the initial
            // cycle of the mode might have streamed them around a different position.
            IRacer hero = GCU3RaceModeHelpers.TryRetrieveHero();
            Vector3 startPos = hero.VehicleActor.DynamicsModule.Dynamics.Position;
            Vector3 startFwd = hero.VehicleActor.DynamicsModule.Dynamics.ForwardVector;
            // Streaming has to restart at the hero's placed position and heading, because the
            // mode's first streaming cycle may have used a different position.
            _waitingForInstalls = true;
            Block.PostInstallsEvent += OnBlockPostInstallsEvent;
            core.Streaming.Start(startPos, startFwd, true);

            // Wait for the streamed blocks to install before placing again and finalizing.
        }

        private void OnVehiclesPlacedAfterStreaming(IRaceStartPlacingModule raceStartPlacingModule, bool success)
        {
            if (_raceStartPlacingModule != null)
            {
                _raceStartPlacingModule.VehiclesPlaced -= OnVehiclesPlacedAfterStreaming;
            }

            FinalizePlacementAndExit();
        }

        private void OnBlockPostInstallsEvent(NodeLinkList<Block> blocks, DeformContext context)
        {
            _waitingForInstalls = false;
            Block.PostInstallsEvent -= OnBlockPostInstallsEvent;

            if (_raceStartPlacingModule != null)
            {
                // Placement runs again only after streamed blocks finish installing, so that
                // vehicles sit on geometry that has been loaded.
                _raceStartPlacingModule.VehiclesPlaced += OnVehiclesPlacedAfterStreaming;
                _raceStartPlacingModule.PlaceVehiclesForRaceStart();
            }
        }

        private void OnBlackFadeMenuShowed()
        {
            if (_blackFadeMenu != null)
            {
                _blackFadeMenu.FadeInFinished -= OnBlackFadeMenuShowed;
            }

            // Placement runs while the game is resumed; the pause was only requested to cover the
            // time before it.
            RemovePause();

            // Subscribe before the call so that a synchronous placement result is not missed.
            _raceStartPlacingModule.VehiclesPlaced += OnVehiclesPlaced;
            _raceStartPlacingModule.PlaceVehiclesForRaceStart();
        }

        #endregion

        #region IGameModeFsmState as Initialisation/Uninitialisation

        public override void Delete()
        {
            // Same cleanup as on exit, so that a state deleted mid-placement leaves no handlers,
            // pause or fade behind.
            BaseUninit();

            _raceStartPlacingModule = null;

            base.Delete();
        }

        public override void OnFsmStopped()
        {
            BaseUninit();

            if (_raceStartPlacingModule != null)
            {
                // Cancelling after the unsubscribe in BaseUninit means a late placement result
                // cannot reach this stopped state.
                _raceStartPlacingModule.CancelVehiclePlacement();
            }

            base.OnFsmStopped();
        }

        public override void OnEnterState()
        {
            base.OnEnterState();

            // Place vehicles on retry start.
            RequestPause();
            // Called straight away rather than waiting for a fade, so placement starts as soon as
            // the state is entered.
            OnBlackFadeMenuShowed();
        }

        public override void OnExitState()
        {
            BaseUninit();
            base.OnExitState();
        }

        public override void OnUpdate(float deltaTime)
        {
            base.OnUpdate(deltaTime);

            // Blocks already loaded around the start install nothing, so once streaming is idle
            // the vehicles are placed again without waiting for an install.
            if (_waitingForInstalls && !Track.Current.Streaming.IsLoadingOrUnloading)
            {
                OnBlockPostInstallsEvent(null, null);
            }
        }

        private void FinalizePlacementAndExit()
        {
            // The AI module, when present, is told placements are final before the pause lifts and
            // the state ends.
            if (GameMode.TryGetFirstModuleOfType(out IRaceAiManagementModule module))
            {
                module.OnVehiclesPlaced();
            }

            RemovePause();
            // Called last, after the pause is lifted, so the next state starts unpaused.
            RequestStateEnd();
        }
        
        private void BaseUninit()
        {
            if (_raceStartPlacingModule != null)
            {
                _raceStartPlacingModule.VehiclesPlaced -= OnVehiclesPlaced;
                _raceStartPlacingModule.VehiclesPlaced -= OnVehiclesPlacedAfterStreaming;
            }

            // Runs before the fade cleanup; RemovePause does nothing when no pause was requested,
            // so calling it more than once is harmless.
            RemovePause();

            if (_blackFadeMenu != null)
            {
                _blackFadeMenu.FadeInFinished -= OnBlackFadeMenuShowed;

                if (_blackFadeMenu.Enabled)
                {
                    _blackFadeMenu.StartHide();
                }

                _blackFadeMenu = null;
            }

            _waitingForInstalls = false;
            // Removing a handler that was never added does nothing, so this is fine on every exit
            // path.
            Block.PostInstallsEvent -= OnBlockPostInstallsEvent;
        }

        // Pause helpers using the PauseManager directly.
        private void RequestPause()
        {
            // The flag keeps a single pause request per state, so repeated calls never stack
            // pauses in the PauseManager.
            if (!_pauseRequested)
            {
                _pauseRequested = true;
                PauseManager.Instance.PauseGame(false);
            }
        }

        private void RemovePause()
        {
            // The HasInstance check lets this run during shutdown, after the PauseManager may
            // already be gone.
            if (_pauseRequested && PauseManager.HasInstance)
            {
                _pauseRequested = false;
                PauseManager.Instance.ResumeGame();
            }
        }

        #endregion
    }
}
