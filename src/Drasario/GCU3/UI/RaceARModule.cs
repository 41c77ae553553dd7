/*
 * Sets up augmented-reality overlays for a race. As racers are generated, the HUD overlay of each
 * player-controlled racer is collected; the overlays are switched to LateUpdate at game mode start
 * and turned off at stop. When checkpoint AR is enabled, the module waits for the race chrono to
 * initialise. It then instantiates the configured start, checkpoint and finish models and adds
 * each one to every collected HUD overlay under the checkpoint group. Only the overlay display
 * mode is handled; any other mode logs a warning.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Game.UI.ARSystem;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using UnityEngine;
using Drasario.GCU3.Race.UI;
using Drasario.GCU3.RaceSettings;

namespace Drasario.GCU3.UI
{
    public sealed class RaceARModule : IGameModeModule
    {
        private const string RACER_GROUP_NAME = "Racers";
        private const string CHECKPOINT_GROUP_NAME = "Checkpoints";

        private Drasario.Racing.Game.RaceMode _raceMode;
        private RaceARModuleParameters _arModuleParameters;

        private RaceModeSettings _raceModeSettings;

        private List<AROverlay> _raceHudAROverlay;

        private AROverlay _raceIntroCinematicAROverlay;

        private ICheckpointARTextModule _checkpointARTextModule;

        private IRacersManagementModule _racersManagement;
        private LiveRanking _liveRanking;

        private IRacer _hero;

        /// <summary>
        /// Returns false once Delete has cleared the parameters.
        /// </summary>
        public override bool HasUpdate { get => _arModuleParameters != null && _arModuleParameters.AREnabled; }

        public RaceARModule(Drasario.Racing.Game.RaceMode raceMode, RaceARModuleParameters arModuleParameters) : base(raceMode)
        {
            _raceMode = raceMode;
            _arModuleParameters = arModuleParameters;

            // Overlays are only collected through the racer events, so without a racers module no
            // overlay is ever registered.
            if (!_raceMode.TryGetFirstModuleOfType(out _racersManagement))
            {
                Logger.LogError(GetType().Name, "No IRacersManagementModule");
                return;
            }

            _racersManagement.RacerGenerated += OnRacerGenerated;
        }

        public override void OnGameModeStart()
        {
            base.OnGameModeStart();

            if (_raceMode == null || !_arModuleParameters.AREnabled)
                return;

            // Overlays were registered as racers were generated, which happens before start, so
            // they can be switched to LateUpdate here.
            if (_arModuleParameters.DisplayMode == ARDisplayMode.Overlay && _raceHudAROverlay != null)
            {
                foreach (AROverlay raceHudAROverlay in _raceHudAROverlay)
                {
                    raceHudAROverlay.SetAutoUpdateMode(AROverlay.UpdateMode.LateUpdate);
                }
            }

            if (_arModuleParameters.CheckpointAREnabled)
            {
                _raceModeSettings = _raceMode.RaceModeSettings;
                if (_raceModeSettings == null)
                {
                    Logger.LogError(GetType().Name, "No RaceModeSettings");
                    return;
                }

                // The chrono may already be initialised at start. Otherwise the handler runs when
                // the event fires, and it unsubscribes itself so that it runs only once.
                if (_raceModeSettings.IsChronoInitialized())
                {
                    OnChronoInitialized();
                }
                else
                {
                    _raceModeSettings.ChronoInitialized += OnChronoInitialized;
                }
            }
        }

        public override void OnGameModeStop()
        {
            if (_raceHudAROverlay != null)
            {
                foreach (AROverlay raceHudAROverlay in _raceHudAROverlay)
                {
                    raceHudAROverlay.SetAutoUpdateMode(AROverlay.UpdateMode.None);
                }
            }

            if (_arModuleParameters.AREnabledDuringIntro && _raceIntroCinematicAROverlay != null)
            {
                _raceIntroCinematicAROverlay.SetAutoUpdateMode(AROverlay.UpdateMode.None);
            }
        }

        public override void Delete()
        {
            _raceMode = null;

            _arModuleParameters = null;

            if (_raceHudAROverlay != null)
            {
                _raceHudAROverlay.Clear();
                _raceHudAROverlay = null;
            }

            _raceIntroCinematicAROverlay = null;

            _checkpointARTextModule = null;
            _hero = null;

            // Unsubscribing here covers the case where the chrono never initialised before Delete.
            if (_raceModeSettings != null)
            {
                _raceModeSettings.ChronoInitialized -= OnChronoInitialized;
                _raceModeSettings = null;
            }

            if (_racersManagement != null)
            {
                _racersManagement.RacerGenerated -= OnRacerGenerated;
                _racersManagement = null;
            }

            base.Delete();
        }

        private void OnRacerGenerated(IRacer racer)
        {
            // Only player-controlled racers get an overlay, and only in overlay display mode;
            // other racers are skipped.
            if (racer.VehicleActor.IsControlledByPlayer && _arModuleParameters.DisplayMode == ARDisplayMode.Overlay)
            {
                InitializePlayerOverlay(racer);
            }
        }

        private void InitializePlayerOverlay(IRacer racer)
        {
            // The racer's UI must carry a GCU3RaceHudMenu that has an AROverlay. If either is
            // missing, the problem is logged and that racer gets no AR overlay.
            GCU3RaceHudMenu hudMenu = racer.View.RaceUIGameObject.GetComponent<GCU3RaceHudMenu>();
            if (hudMenu == null)
            {
                Logger.LogError(GetType().Name, "No HUD on racer " + racer.Data.Nickname);
                return;
            }

            if (hudMenu.ArOverlay == null)
            {
                Logger.LogError(GetType().Name, "Try to use AR Overlay display mode but racer HUD does not contain an AROverlay");
                return;
            }

            // The list is created with the first valid player overlay, so it stays null if none
            // was found, and later steps check for that.
            _raceHudAROverlay ??= new List<AROverlay>();
            
            _raceHudAROverlay.Add(hudMenu.ArOverlay);
            
            // Each overlay projects through its own racer's racing camera.
            hudMenu.ArOverlay.SetCamera(racer.View.RacingCamera.Camera);
        }

        private void OnChronoInitialized()
        {
            _raceModeSettings.ChronoInitialized -= OnChronoInitialized;

            var raceMarkers = _raceModeSettings.Chrono.CheckpointSequence;
            // An empty checkpoint sequence creates no elements. The result of
            // TryGetFirstModuleOfType is not checked; whatever it leaves in
            // _checkpointARTextModule is passed on to each element.
            if (raceMarkers.Length > 0)
            {
                _raceMode.TryGetFirstModuleOfType(out _checkpointARTextModule);

                // Each of the three models is optional and yields at most one instance, which is
                // then added to every player overlay.
                if (_arModuleParameters.StartCheckpointElementModel != null)
                {
                    var checkpointElement = CreateARCheckpointItem(_raceModeSettings.Chrono, _checkpointARTextModule, _arModuleParameters.StartCheckpointElementModel);
                    AddARCheckpointToDisplay(checkpointElement);
                }

                if (_arModuleParameters.CheckpointElementModel != null)
                {
                    var checkpointElement = CreateARCheckpointItem(_raceModeSettings.Chrono, _checkpointARTextModule, _arModuleParameters.CheckpointElementModel);
                    AddARCheckpointToDisplay(checkpointElement);
                }

                if (_arModuleParameters.CheckpointFinishElementModel != null)
                {
                    var checkpointElement = CreateARCheckpointItem(_raceModeSettings.Chrono, _checkpointARTextModule, _arModuleParameters.CheckpointFinishElementModel);
                    AddARCheckpointToDisplay(checkpointElement);
                }
            }
        }

        private ICheckpointARElement CreateARCheckpointItem(Drasario.Racing.Markers.RaceChrono raceChrono, ICheckpointARTextModule checkpointARTextModule, ICheckpointARElement elementModel)
        {
            // The clone is initialised with the chrono and the text module before it is added to
            // any overlay.
            var checkpoint = GameObject.Instantiate(elementModel);
            checkpoint.Initialize(raceChrono, checkpointARTextModule);
            return checkpoint;
        }

        private void AddARCheckpointToDisplay(ICheckpointARElement checkpointElement)
        {
            if (_arModuleParameters.DisplayMode == ARDisplayMode.Overlay)
            {
                if (_raceHudAROverlay != null)
                {
                    foreach (var raceHudAROverlay in _raceHudAROverlay)
                    {
                        var overlayElement = raceHudAROverlay.AddARElement(checkpointElement.GetUI(), checkpointElement.GetTargetTransform(), CHECKPOINT_GROUP_NAME);
                        checkpointElement.SetOverlayElement(overlayElement);
                    }
                }
            }
            else
                Logger.LogWarning(this.GetType().Name, $"AR display mode World is not yet implemented");
        }
    }
}
