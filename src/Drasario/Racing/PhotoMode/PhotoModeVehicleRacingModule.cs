/*
 * Switches a running race into photo mode and back. Init acts only when the current game mode is a
 * RaceMode. It pauses the game, subscribes to the prefab events of the UI, vehicle UI and camera
 * modules, and points the vehicle and environment loaders at the player's vehicle transform. It
 * then swaps the racer camera for the main frame's camera and hides the race HUD and racing line,
 * after recording whether the line was visible. Dispose undoes these steps through ResumeRace only
 * when Init found a race mode, then clears the references.
 */
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.Game.Camera;
using Drasario.Game.PhotoMode;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Game;
using Drasario.Racing.RacingLine;
using Drasario.Racing.Racer;
using UnityEngine;

namespace Drasario.Racing.PhotoMode
{
    public class PhotoModeVehicleRacingModule : IPhotoModeModule
    {
        private RaceMode _raceMode;
        private IRacer _racer;
        private IVehicleActor _vehicleActorPlayer;
        private IMenu _raceHUDMenu;
        private RacingLineViewComponent _racingLineViewComponent;

        private bool _isRacingLineShown;

        private UnityEngine.Camera _racerCamera;
        private UnityEngine.Camera _photoModeCamera;

        public PhotoModeVehicleRacingModule(Drasario.Game.PhotoMode.PhotoMode photoMode) : base(photoMode) { }

        public RaceMode RaceMode { get => _raceMode; }
        public IMenu RaceHUDMenu { get => _raceHUDMenu; }
        public RacingLineViewComponent RacingLineViewComponent { get => _racingLineViewComponent; }
        public bool IsRacingLineShown { get => _isRacingLineShown; }

        public override void Init()
        {
            base.Init();

            _raceMode = BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode as RaceMode;

            if (_raceMode != null)
            {
                Common.PauseManager pauseManager = TrueSingleton<Common.PauseManager>.Instance;
                pauseManager.PauseGame(false);

                // subscribes to get pointer to UI managers instantiation
                _photoMode.TryGetModuleOfType(out PhotoModeUIModule photoModeUIModule);
                // None of these module lookups is checked, so each module must be registered with
                // the photo mode before Init runs.
                photoModeUIModule.PrefabInstantiated += OnUIManagerPrefabLoaded;

                // subscribes to get pointer to UI vehicle manager instantiation
                _photoMode.TryGetModuleOfType(out PhotoModeUIVehicleModule photoModeUIVehicleModule);
                photoModeUIVehicleModule.PrefabInstantiated += OnUIVehicleManagerPrefabLoaded;

                // subscribe to camera controller to parent it to the vehicle when handling it to player
                _photoMode.TryGetModuleOfType(out PhotoModeCameraModule photoModeCameraModule);
                photoModeCameraModule.PrefabInstantiated += OnCameraControllerPrefabLoaded;

                // get pointer to race racer and vehicle actor to parent camera on it
                _raceMode.TryGetFirstModuleOfType(out RacersManagementModule managementModule);
                // The race must contain a RacePlayer racer; its vehicle anchors the camera and the
                // spawned content.
                _racer = managementModule.GetFirstRacer(ActorType.RacePlayer);
                _vehicleActorPlayer = _racer.VehicleActor;

                // pass the transform to spawn on vehicle & env loading modules (to parent directly to the vehicle actor)
                _photoMode.TryGetModuleOfType(out PhotoModeVehicleLoaderModule vehicleLoaderModule);
                // Parenting spawned vehicles and environments to the player's vehicle keeps them
                // aligned with where the race stopped.
                vehicleLoaderModule.SpawnTransform = _vehicleActorPlayer.transform;

                _photoMode.TryGetModuleOfType(out PhotoModeEnvironmentLoaderModule environmentLoaderModule);
                environmentLoaderModule.SpawnTransform = _vehicleActorPlayer.transform;

                // disable racer camera to have only the photomode camera
                _racerCamera = _racer.View.CurrentCamera;
                _racerCamera.enabled = false;

                // automatically takes photomode camera
                CameraManager cameraManager = BaseSceneSingleton<CameraManager>.Instance;
                _photoModeCamera = cameraManager.GetMainFrame().Camera;
                _photoModeCamera.gameObject.SetActive(true);

                // hide race hud
                MenuContextManager menuContextManager = BaseSceneSingleton<MenuContextManager>.Instance;
                // The most recent menu context is treated as the race HUD, and its handler must
                // carry an IMenu component.
                MenuContext raceHudMenuContext = menuContextManager.GetLastContext();
                _raceHUDMenu = raceHudMenuContext.Handler.GetComponent<IMenu>();
                _raceHUDMenu.IsInteractable = false;

                // hide racing line
                _racer.View.TryGetFirstComponent(out _racingLineViewComponent);
                // The visibility is captured before hiding, so ResumeRace can restore it as it
                // was.
                _isRacingLineShown = _racingLineViewComponent.RacingLineRenderer.IsShown;

                _raceHUDMenu.Hide();
                _racingLineViewComponent.RacingLineRenderer.ShowMeshInstant(false);
            }
        }

        public override void Dispose()
        {
            if (_raceMode != null)
            {
                ResumeRace();
            }

            _raceMode = null;
            _raceHUDMenu = null;
        }

        /// <summary>
        /// Restores each item that Init changed, and resumes the game last.
        /// </summary>
        private void ResumeRace()
        {
            _racerCamera.enabled = true;
            _photoModeCamera.gameObject.SetActive(false);

            _racingLineViewComponent.RacingLineRenderer.ShowMeshInstant(_isRacingLineShown);

            _raceHUDMenu.Show();
            _raceHUDMenu.IsInteractable = true;

            Common.PauseManager pauseManager = TrueSingleton<Common.PauseManager>.Instance;
            pauseManager.ResumeGame();
        }

        private void OnCameraControllerPrefabLoaded(PhotoModeCameraController cameraController)
        {
            // The world pose is captured before parenting and reapplied as a local pose. A
            // controller at world (0, 2, -5) therefore ends up 2 above and 5 behind the vehicle,
            // in the vehicle's own frame.
            Vector3 position = cameraController.transform.position;
            Quaternion rotation = cameraController.transform.rotation;

            cameraController.transform.SetParent(_vehicleActorPlayer.transform);

            cameraController.transform.localPosition = position;
            cameraController.transform.localRotation = rotation;
        }

        private void OnUIManagerPrefabLoaded(PhotoModeUIManager uiManager)
        {
            // The main photo mode UI is shown with its visual aids hidden.
            uiManager.Show();
            uiManager.VisualAidUI.Hide();
        }

        private void OnUIVehicleManagerPrefabLoaded(PhotoModeUIVehicleManager uiVehicleManager)
        {
            uiVehicleManager.Show();
        }
    }
}
