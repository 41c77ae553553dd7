/*
 * Gives a vehicle actor its own countdown camera and switches the actor's camera frame between
 * that camera and the racing camera. A split-screen racer gets the frame named after its split
 * layer, with a cloned rendering camera culled to that layer, while other racers use the main
 * frame. The frame is disabled, then a countdown camera prefab is spawned under the actor,
 * registered to the frame and disabled. Start enables the frame and plays the timeline, Stop ends
 * it and hands the frame to the racing camera, and Delete tears the countdown camera down.
 */
using Cinemachine;
using Drasario.Common;
using Drasario.Game;
using Drasario.Game.Actor;
using Drasario.Game.Camera;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.CinemachineCamera;
using Drasario.Racing.Racer;
using UnityEngine;

namespace Drasario.GCU3.Camera
{
    public sealed class CountdownCameraActorModule : IActorModule, IDeletable
    {
        #region Field
        private CameraManagerFrame _frame;
        private CinemachineCountdownCamera _camera;

        public CinemachineCountdownCamera Camera => _camera;
        #endregion

        /// <summary>
        /// Stays the main frame's tag unless the racer is split-screen; it is also the tag the
        /// countdown camera registers under.
        /// </summary>
        private string _frameTag = "Main Frame";

        #region Methods
        public CountdownCameraActorModule(IVehicleActor actor, CountdownCameraActorModuleSettings settings)
        {
            var buildParams = actor.Builder.BuildRequest.BuildParameters as VehicleActorBuildParameters;
            if (buildParams != null && buildParams.RacerData is SplitscreenPlayerRacerData splitscreenPlayerData)
            {
                // RacerId indexes the split layer table, so it must be one of its keys.
                _frameTag = RacerView.LAYERS_BY_SPLIT[splitscreenPlayerData.RacerId];
                _frame = BaseSceneSingleton<CameraManager, SingletonNotAutoCreatable>.Instance.GetFrame(_frameTag, true);

                UnityEngine.Camera camera = BaseSceneSingleton<CameraManager, SingletonNotAutoCreatable>.Instance.DefaultCameraPrefab;
                Transform cameraHolder = BaseSceneSingleton<CameraManager, SingletonNotAutoCreatable>.Instance.transform;

                UnityEngine.Camera clonedFromCamera = UnityEngine.MonoBehaviour.Instantiate(camera, cameraHolder);
                clonedFromCamera.name = "RenderingCamera - " + _frameTag;
                // Adds this split's layer to the clone's culling mask, and the loop below removes
                // every other split's layer, so each split camera draws its own split layer but
                // not the others.
                clonedFromCamera.cullingMask |= (1 << LayerMask.NameToLayer(_frameTag));

                foreach (var kvp in RacerView.LAYERS_BY_SPLIT)
                {
                    if (kvp.Value != _frameTag)
                    {
                        clonedFromCamera.cullingMask &= ~(1 << LayerMask.NameToLayer(kvp.Value));
                    }
                }

                _frame.TrySetCamera(clonedFromCamera, true);
            }
            else
            {
                _frame = BaseSceneSingleton<CameraManager, SingletonNotAutoCreatable>.Instance.GetMainFrame();
            }

            // Kept disabled until Start, so the frame does not render before the countdown begins.
            _frame.Enable(false);

            _camera = UnityEngine.MonoBehaviour.Instantiate(settings.CameraPrefab, actor.transform);
            _camera.Initialize(_frameTag);
            _camera.DisableModule();
        }

        public void Delete()
        {
            _frame = null;

            if(_camera != null)
            {
                // The camera is unregistered from its frame before its GameObject is destroyed.
                _camera.Delete();
                UnityEngine.Object.Destroy(_camera.gameObject);
                _camera = null;
            }
        }

        public void Start()
        {
            _frame.Enable(true);

            if (_camera != null)
            {
                _frame.TrySwitchToModuleOfType(out CinemachineCountdownCamera cinemachineCountdownCamera);
                _camera.EnableModule();
                _camera.StartTimeline();
            }
            else
            {
                _frame.TrySwitchToModuleOfType(out CinemachineRacingCamera cinemachineRacingCamera);
            }
        }

        public void Stop()
        {
            if(_camera != null)
            { 
                _camera.StopTimeline();
                _camera.DisableModule();

                // Hands the frame back to the racing camera. When no countdown camera exists,
                // Start has already done this and Stop does nothing.
                _frame.TrySwitchToModuleOfType(out CinemachineRacingCamera cinemachineRacingCamera);
            }
        }
        public void Activate()
        {
        }
        public void Deactivate()
        {
        }
        public void OnModuleAttached()
        {
        }
        public void OnModuleDetached()
        {
        }
        public void OnModuleAdded(IActorModule addedModule)
        {}
        public void OnModuleRemoved(IActorModule removedModule)
        {}
        #endregion
    }
}
