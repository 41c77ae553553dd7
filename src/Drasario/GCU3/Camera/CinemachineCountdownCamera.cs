/*
 * Drives a countdown camera sequence, which is a timeline played by a PlayableDirector whose
 * Cinemachine tracks are bound at play time to the CinemachineBrain on a camera-manager frame's
 * camera. Initialize registers the module with a frame and caches that frame's camera. If the
 * frame has no camera, it falls back to the manager's main camera and assigns that camera to the
 * frame. StartTimeline binds and then plays, while StopTimeline stops and then clears the
 * bindings, so Initialize must run before StartTimeline for the brain lookup to find a camera.
 * TryGetStartCameraPosition separately computes a world pose for the camera from the racer's
 * race-start spawn location.
 */
using Cinemachine;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Game;
using Drasario.Game.Camera;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Racer;
using Drasario.GCU3.Game;
using Drasario.GCU3.UI;
using Drasario.Racing.Game;
using Drasario.Racing.Vehicle;
using FMOD;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Drasario.GCU3.Camera
{
    public sealed class CinemachineCountdownCamera : ICameraModule, IDeletable
    {
        #region Fields
        [SerializeField] private PlayableDirector _director;
        /// <summary>
        /// Camera searched for the CinemachineBrain when binding; it stays null if Initialize finds
        /// no frame, and binding then logs an error and returns.
        /// </summary>
        private UnityEngine.Camera _camera;
        #endregion

        #region Methods
        public void Delete()
        {
            UnregisterCameraModule();
            _camera = null; // no need to delete it, because it is done by CameraManager!
        }
        public void Initialize(string frameTag = "Main Frame", bool createIfNew = false)
        {
            // Registration happens before the frame lookup, so the module is registered even when
            // no frame is found and _camera stays null.
            RegisterCameraModule(frameTag, true);

            CameraManagerFrame frame;
            if (TryGetCameraFrame(frameTag, createIfNew, out frame))
            {
                _camera = frame.Camera;
                // A frame without a camera adopts the manager's main camera, so the timeline still
                // has a brain to bind to.
                if (frame.Camera == null)
                {
                    _camera = CameraManager.Instance.MainCamera;
                    frame.TrySetCamera(_camera, true);
                }
            }
        }

        public void StartTimeline()
        {
            if(_director != null)
            {
                BindCinemachineBrainToCinemachineTrack();
                _director.Play();
            }
        }

        public void StopTimeline()
        {
            if(_director != null)
            {
                _director.Stop();
                UnbindCinemachineBrainFromCinemachineTrack();
            }
        }

        public bool TryGetStartCameraPosition(IRacer racer, IGCU3RaceMode raceMode, out Vector3 worldPosition, out Quaternion worldRotation)
        {
            // Fixed camera pose expressed in the local space of the racer's start spawn location;
            // the values are used as given.
            var localPosition = new Vector3(-0.27067f, 1.3721f, 4.234f);
            var localRotation = Quaternion.Euler(4.517f, 178.26f, -26.703f);

            // Falls back to the vehicle's current pose and returns false when the race mode has no
            // RaceStartPlacingModule or the placer has no spawn location for this racer's
            // placement data.
            if(!raceMode.TryGetFirstModuleOfType<RaceStartPlacingModule>(out var raceStartPlacingModule) ||
                !raceStartPlacingModule.RaceVehiclesPlacer.TryGetRaceStartSpawnLocation(racer.Data.RacerPlacementData, out var referencePosition, out var referenceEulerAngles))
            {
                worldPosition = racer.VehicleActor.transform.position;
                worldRotation = racer.VehicleActor.transform.rotation;
                return false;
            }

            Quaternion referenceRotation = Quaternion.Euler(referenceEulerAngles);
            // The local offset is rotated by the spawn rotation before being added, so the camera
            // keeps the same placement relative to the slot whichever way it faces. For example,
            // with an identity spawn rotation at (10, 0, 0) the camera lands at (9.72933, 1.3721,
            // 4.234).
            worldPosition = referencePosition + referenceRotation * localPosition;
            worldRotation = referenceRotation * localRotation;
            return true;
        }
        /// <summary>
        /// Checks the camera, then the brain, then the playable asset, logging and returning at the
        /// first one missing. It then binds every Cinemachine output track of the timeline to the
        /// brain; other tracks keep whatever binding they had.
        /// </summary>
        private void BindCinemachineBrainToCinemachineTrack()
        {
            if(_camera == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("There is no [Camera] ! Please investigate.");
                return;
            }

            if (!_camera.TryGetComponent(out CinemachineBrain cinemachineBrain))
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("There is no [CinemachineBrain] ! Please investigate.");
                return;
            }

            if(_director.playableAsset == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("There is no [playableAsset] on this playable director ! Please investigate.");
                return;
            }

            var tracks = (_director.playableAsset as TimelineAsset).GetOutputTracks() as TrackAsset[];
            var count = tracks.Length;
            for(var i = 0; i < count; ++i)
            {
                if (tracks[i] is CinemachineTrack cinemachineTrack)
                {
                    _director.SetGenericBinding(cinemachineTrack, cinemachineBrain);
                }
            }
        }

        /// <summary>
        /// Mirror of the binding step: clears the binding of each Cinemachine output track and
        /// leaves other tracks alone. It does not need the camera, so it still works after Delete
        /// has released it.
        /// </summary>
        private void UnbindCinemachineBrainFromCinemachineTrack()
        {
            if (_director.playableAsset == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("There is no [playableAsset] on this playable director ! Please investigate.");
                return;
            }

            var tracks = (_director.playableAsset as TimelineAsset).GetOutputTracks() as TrackAsset[];
            var count = tracks.Length;
            for (var i = 0; i < count; ++i)
            {
                if (tracks[i] is CinemachineTrack cinemachineTrack)
                {
                    _director.ClearGenericBinding(cinemachineTrack);
                }
            }
        }
        #endregion
    }
}
