/*
 * Creates, looks up and destroys the cameras for split-screen views, each registered as a
 * CameraManager frame under a tag. Split indices map to tags through GetFrameTag, with
 * FULLSCREEN_INDEX standing for the main frame. GetFrame either returns an existing frame or
 * registers one and instantiates a camera from the prefab. Cameras made under the game mode's
 * parent are kept in _splitCameras and destroyed in Delete. Persistent ones are parented under the
 * CameraManager and left out. The fullscreen frame can be built during pre-start.
 */
using Cinemachine;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Game.Camera;
using Drasario.Racing.Racer;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Racing.CinemachineCamera
{
    using Camera = UnityEngine.Camera;

    public sealed class CameraManagementGameModeModule : IGameModeModule
    {
        /// <summary>
        /// Sentinel index for the fullscreen frame; GetFrameTag checks for it before indexing the
        /// split layers.
        /// </summary>
        public const int FULLSCREEN_INDEX = int.MaxValue;
        /// <summary>
        /// Maps a frame tag to the camera this module instantiated for it; only the first camera
        /// per tag is recorded.
        /// </summary>
        private Dictionary<string, Camera> _splitCameras = new();

        private Camera _cameraPrefab;
        private Transform _cameraParent;
        private CameraManagementGameModeModuleParameters _cameraGameModeModuleParameters;
        private Action _fullScreenCameraCreatedEvent;
        public event Action FullScreenCameraCreated
        {
            add
            {
                // Removing before adding means a handler subscribed twice is still invoked once.
                _fullScreenCameraCreatedEvent -= value;
                _fullScreenCameraCreatedEvent += value;
            }
            remove
            {
                _fullScreenCameraCreatedEvent -= value;
            }
        }

        public CameraManagementGameModeModule(IGameMode gameMode, Camera cameraPrefab, Transform cameraParent = null, CameraManagementGameModeModuleParameters cameraGameModeModuleParameters = null) : base(gameMode)
        {
            _cameraPrefab = cameraPrefab;
            // Each missing argument falls back in turn: to the CameraManager's default prefab, the
            // game mode's root and default parameters.
            if (_cameraPrefab == null)
            {
                _cameraPrefab = CameraManager.Instance.DefaultCameraPrefab;
            }

            _cameraParent = cameraParent;
            if (_cameraParent == null)
            {
                _cameraParent = GameMode.GameObjectRoot;
            }

            _cameraGameModeModuleParameters = cameraGameModeModuleParameters;
            if (_cameraGameModeModuleParameters == null)
            {
                _cameraGameModeModuleParameters = new CameraManagementGameModeModuleParameters();
            }
        }

        public override void Delete()
        {
            foreach (KeyValuePair<string, Camera> camera in _splitCameras)
            {
                // Skips entries whose camera was already destroyed.
                if (camera.Value != null && camera.Value.gameObject != null)
                {
                    IDrasarioLogger.Log<RacingTags.CinemachineCamera>($"Destroyed Camera {camera.Value.gameObject.name} {camera.Value.gameObject.GetInstanceID()}");
                    UnityEngine.Object.Destroy(camera.Value.gameObject);
                }
            }
            _splitCameras.Clear();
            _splitCameras = null;
            _cameraParent = null;
            _fullScreenCameraCreatedEvent = null;
            base.Delete();
        }

        public override void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
        {
            base.OnGameModePreStart(ref gameModeRequiredOperations);

            if (_cameraGameModeModuleParameters.CreateFullscreenCameraOnPrestart)
            {
                CreateFullscreenFrame();
            }
        }

        public static CameraManagerFrame GetFullScreenFrame()
        {
            // Look-up only; this never creates the frame or its camera.
            return CameraManager.Instance.GetFrame(GetFrameTag(FULLSCREEN_INDEX));
        }

        public CameraManagerFrame GetFrame(int splitIndex, bool createIfNullOrOverwrite = false, bool createPersistantIfNull = false)
        {
            string frameTag = GetFrameTag(splitIndex);
            CameraManagerFrame frame = CameraManager.Instance.GetFrame(frameTag, createIfNullOrOverwrite && !createPersistantIfNull);
            // Without creation requested, the frame is returned as found, and it can be null. With
            // creation requested, an existing camera is kept unless OverwriteExisting is set.
            if (!createIfNullOrOverwrite || (frame?.Camera != null && !_cameraGameModeModuleParameters.OverwriteExisting))
            {
                IDrasarioLogger.Log<RacingTags.CinemachineCamera>($"Getting frame with Camera {frame?.Camera?.gameObject?.name} {frame?.Camera?.gameObject?.GetInstanceID()}");
                return frame;
            }

            if (frame == null && createIfNullOrOverwrite)
            {
                // New frames start with no camera and are registered with CameraManager before one
                // is assigned.
                frame = new CameraManagerFrame(frameTag, null, splitIndex);
                CameraManager.Instance.TryRegisterFrame(frameTag, frame);
            }

            Camera newCamera = frame.Camera;
            if (newCamera == null || _cameraGameModeModuleParameters.OverwriteExisting)
            {
                // Persistent cameras go under the CameraManager instead of the game mode parent
                // and are not recorded. Delete therefore does not destroy them, and the fullscreen
                // event is not raised for them.
                if (createPersistantIfNull)
                {
                    newCamera = UnityEngine.Object.Instantiate(_cameraPrefab, CameraManager.Instance.transform);
                }
                else
                {
                    newCamera = UnityEngine.Object.Instantiate(_cameraPrefab, _cameraParent);
                }

                if (!createPersistantIfNull)
                {
                    RegisterCamera(splitIndex, frame, newCamera);
                }

                frame.TrySetCamera(newCamera, !_cameraGameModeModuleParameters.OverwriteExisting, _cameraGameModeModuleParameters.OverwriteExisting);
            }

            return frame;
        }

        public void DeleteCamera(int splitIndex)
        {
            // Looks up without creating, destroys the frame's camera and forgets its entry; the
            // frame itself stays registered.
            CameraManagerFrame frame = GetFrame(splitIndex);
            if (frame.Camera != null)
            {
                IDrasarioLogger.Log<RacingTags.CinemachineCamera>($"Destroyed Camera {frame.Camera.gameObject.name} {frame.Camera.gameObject.GetInstanceID()}");
                UnityEngine.Object.Destroy(frame.Camera.gameObject);
            }

            if (_splitCameras.ContainsKey(frame.CameraFrameTag))
            {
                _splitCameras.Remove(frame.CameraFrameTag);
            }
        }

        private void CreateFullscreenFrame()
        {
            GetFrame(FULLSCREEN_INDEX, true, _cameraGameModeModuleParameters.IsFullscreenCameraPersistant);
        }

        private void RegisterCamera(int splitIndex, CameraManagerFrame frame, Camera camera)
        {
            string frameTag = GetFrameTag(splitIndex);
            // Keyed by the frame's own tag; a tag already present keeps its first camera.
            if (!_splitCameras.ContainsKey(frame.CameraFrameTag))
            {
                IDrasarioLogger.Log<RacingTags.CinemachineCamera>($"Instantiated Camera {camera.gameObject.name} {camera.gameObject.GetInstanceID()}");
                _splitCameras.Add(frame.CameraFrameTag, camera);
            }
            else
            {
                camera = _splitCameras[frame.CameraFrameTag];
            }

            // Fires only for the fullscreen index, and only on this non-persistent path.
            if (splitIndex == FULLSCREEN_INDEX)
            {
                _fullScreenCameraCreatedEvent?.Invoke();
            }
        }

        private static string GetFrameTag(int splitIndex)
        {
            if (splitIndex == FULLSCREEN_INDEX)
            {
                return "Main Frame";
            }
            // Indexes LAYERS_BY_SPLIT directly, so a split index must lie within it.
            return RacerView.LAYERS_BY_SPLIT[splitIndex];
        }
    }
}
