/*
 * Represents one named camera setup: an optional Unity camera, the layer applied to it and its
 * modules, a list of camera modules, and the Cinemachine brain found under the camera. Frames
 * start disabled; Enable toggles the camera GameObject and each module component together, while
 * TrySwitchToModule activates one module's root object and deactivates the others. The owning
 * manager calls Update every frame so changes in the brain's IsBlending raise blend started and
 * finished events. Dispose releases the modules and, by default, destroys the camera.
 */
using Cinemachine;
using System;
using System.Collections.Generic;
using Drasario.Common;
using UnityEngine;

namespace Drasario.Game.Camera
{
    public sealed class CameraManagerFrame : IDisposable
    {
        /// <summary>
        /// Unity layer index 0, used until a layer is passed in or set by name.
        /// </summary>
        const int DEFAULT_LAYER = 0;
        bool _isEnabled = true;
        public bool IsEnabled => _isEnabled;

        string _cameraFrameTag = string.Empty;
        public string CameraFrameTag => _cameraFrameTag;
        UnityEngine.Camera _camera = null;
        public UnityEngine.Camera Camera => _camera;
        List<ICameraModule> _cameraModules;
        /// <summary>
        /// Set from the constructor; when true, Dispose destroys the camera's GameObject.
        /// </summary>
        bool _destroyCameraOnDispose;

        CinemachineBrain _cinemachineBrain = null;

        int _cameraLayer = DEFAULT_LAYER;
        public int CameraLayer => _cameraLayer;

        /// <summary>
        /// Reports 0 after Dispose, which sets the list to null.
        /// </summary>
        public int CameraModulesCount => _cameraModules == null ? 0 : _cameraModules.Count;

        public bool IsBlending => _cinemachineBrain != null && _cinemachineBrain.IsBlending;

        public event System.Action<ICameraModule> CameraModuleAdded
        {
            // Removing before adding keeps a handler from being subscribed twice, so repeated
            // subscriptions still invoke it once per raise; the other three events follow the same
            // rule.
            add { _cameraModuleAddedEvent -= value; _cameraModuleAddedEvent += value; }
            remove { _cameraModuleAddedEvent -= value; }
        }
        System.Action<ICameraModule> _cameraModuleAddedEvent = null;

        public event System.Action<ICameraModule> CameraModuleChanged
        {
            add { _cameraModuleChangedEvent -= value; _cameraModuleChangedEvent += value; }
            remove { _cameraModuleChangedEvent -= value; }
        }
        System.Action<ICameraModule> _cameraModuleChangedEvent = null;

        public event System.Action CameraBlendingStartedEvent
        {
            add { _cameraBlendingStartedEvent -= value; _cameraBlendingStartedEvent += value; }
            remove { _cameraBlendingStartedEvent -= value; }
        }
        System.Action _cameraBlendingStartedEvent = null;

        public event System.Action CameraBlendingFinishedEvent
        {
            add { _cameraBlendingFinishedEvent -= value; _cameraBlendingFinishedEvent += value; }
            remove { _cameraBlendingFinishedEvent -= value; }
        }
        System.Action _cameraBlendingFinishedEvent = null;
        /// <summary>
        /// IsBlending as seen on the previous Update, used to detect transitions.
        /// </summary>
        bool _lastIsBlending = false;

        #region CONSTRUCTOR
        public CameraManagerFrame(string cameraFrameTag, UnityEngine.Camera camera = null, int cameraLayer = DEFAULT_LAYER, bool destroyCameraOnDispose = true)
        {
            _cameraFrameTag = cameraFrameTag;
            TrySetCamera(camera);
            _cameraLayer = cameraLayer;
            _cameraModules = new List<ICameraModule>();
            _destroyCameraOnDispose = destroyCameraOnDispose;
            // Every frame starts disabled, so a camera passed to the constructor has its
            // GameObject deactivated here.
            Enable(false);
        }


        #endregion

        #region DISPOSABLE
        public void Dispose()
        {
            if (_cameraModules != null)
            {
                _cameraModules.Clear();
                _cameraModules = null;
            }

            // The reference is dropped even when the camera is kept alive, so the frame no longer
            // touches it.
            if (_camera != null && _destroyCameraOnDispose)
            {
                GameObject.Destroy(_camera.gameObject);
            }
            _camera = null;

            _cinemachineBrain = null;

            _cameraModuleAddedEvent = null;
            _cameraModuleChangedEvent = null;
        }
        #endregion

        #region PUBLIC_METHODS
        public void Update()
        {
            if(_cinemachineBrain != null)
            {
                bool currentIsBlending = _cinemachineBrain.IsBlending;
                // An event fires only on the Update where the state flips: false then true raises
                // started once, true then false raises finished once, and steady states raise
                // nothing.
                if(!currentIsBlending && _lastIsBlending)
                {
                    _cameraBlendingFinishedEvent?.Invoke();
                }
                else if(currentIsBlending && !_lastIsBlending)
                {
                    _cameraBlendingStartedEvent?.Invoke();
                }

                _lastIsBlending = currentIsBlending;
            }
        }

        /// <summary>
        /// Returns false when the camera is already the current one. By default the camera is
        /// replaced only when none is set; pass changeOnlyIfCameraNotSet false to overwrite, and
        /// destroyOldCamera to also destroy the replaced camera's GameObject. A newly set camera
        /// and its children take the frame's layer, are deactivated if the frame is disabled, and
        /// are searched with GetComponentInChildren for the Cinemachine brain.
        /// </summary>
        public bool TrySetCamera(UnityEngine.Camera camera, bool changeOnlyIfCameraNotSet = true, bool destroyOldCamera = false)
        {
            if (_camera == camera)
            {
                return false;
            }

            if (!changeOnlyIfCameraNotSet || _camera == null)
            {
                if (_camera != null && destroyOldCamera)
                {
                    GameObject.Destroy(_camera.gameObject);
                }

                _camera = camera;
                if (_camera != null)
                {
                    _camera.gameObject.SetLayerRecursively(_cameraLayer);
                }

                if (!_isEnabled)
                {
                    EnableCamera(false);
                }

                // The brain is looked up again for each new camera.
                if (_camera != null)
                {
                    _cinemachineBrain = _camera.GetComponentInChildren<CinemachineBrain>();
                }
                if (camera != null)
                {
                    IDrasarioLogger.Log<GameTags.Camera>($"Set Camera {camera.gameObject.name} {camera.gameObject.GetInstanceID()}");
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets MonoBehaviour.enabled on each module rather than its root object's active state, so
        /// the active state chosen by TrySwitchToModule is left as it is.
        /// </summary>
        public void Enable(bool enable)
        {
            _isEnabled = enable;
            EnableCamera(enable);
            int modulesCount = _cameraModules == null ? 0 : _cameraModules.Count;
            for (int cameraModuleIndex = 0; cameraModuleIndex < modulesCount; cameraModuleIndex++)
            {
                if (_cameraModules[cameraModuleIndex] != null)
                {
                    EnableCameraModule(_cameraModules[cameraModuleIndex], _isEnabled);
                }
            }
        }

        public void SetLayerFromLayerName(string layerName)
        {
            // NameToLayer returns -1 for an unknown layer name. Modules already added keep their
            // layer; only the camera is relayered here.
            _cameraLayer = LayerMask.NameToLayer(layerName);
            if (_camera != null)
            {
                _camera.gameObject.SetLayerRecursively(_cameraLayer);
            }
        }

        public ICameraModule GetCameraModuleAtIndex(int cameraModuleIndex)
        {
            // No bounds check; valid indices are 0 to CameraModulesCount - 1.
            return _cameraModules[cameraModuleIndex];
        }

        public bool TryAddCameraModule(ICameraModule cameraModule)
        {
            if (!_cameraModules.Contains(cameraModule))
            {
                _cameraModules.Add(cameraModule);
                // Each added module and its children move to the frame's current layer.
                cameraModule.gameObject.SetLayerRecursively(_cameraLayer);

                if(Drasario.Common.Utils.IsActionValid(ref _cameraModuleAddedEvent))
                {
                    _cameraModuleAddedEvent.Invoke(cameraModule);
                }

                return true;
            }
            return false;
        }

        public bool TryRemoveCameraModule(ICameraModule removeModule)
        {
            return _cameraModules.Remove(removeModule);
        }

        public bool TryGetFirstModuleOfType<T>(out T foundModule) where T : ICameraModule
        {
            
            int modulesCount = _cameraModules.Count;
            for (int cameraModuleIndex = 0; cameraModuleIndex < modulesCount; cameraModuleIndex++)
            {
                // The first module castable to T in insertion order wins, including subclasses of
                // T.
                foundModule = _cameraModules[cameraModuleIndex] as T;
                if (foundModule != null)
                {
                    return true;
                }
            }

            foundModule = default;
            return false;
        }

        public bool TrySwitchToModuleOfType<T> (out T foundModule) where T : ICameraModule
        {
            if (!TryGetFirstModuleOfType(out foundModule))
            {
                IDrasarioLogger.Log<GameTags.Camera>($"No module found with type {typeof(T).Name} on frame : {_cameraFrameTag}");
                return false;
            }

            return TrySwitchToModule(foundModule);
        }

        /// <summary>
        /// Every other non-null module in the list has its root deactivated, then the target's root
        /// is activated even if it is not in this frame's list. A null target leaves all modules
        /// deactivated and returns false with no changed event.
        /// </summary>
        public bool TrySwitchToModule(ICameraModule cameraModule)
        {
            foreach (ICameraModule iCameraModule in _cameraModules)
            {
                if (iCameraModule != null && iCameraModule != cameraModule)
                {
                    iCameraModule.DisableModule();
                }
            }

            if (cameraModule != null)
            {
                cameraModule.EnableModule();

                if(Common.Utils.IsActionValid(ref _cameraModuleChangedEvent))
                {
                    _cameraModuleChangedEvent.Invoke(cameraModule);
                }
                return true;
            }

            return false;
        }

        public void EnableCinemachineBrain()
        {
            if(_cinemachineBrain != null)
            {
                _cinemachineBrain.enabled = true;
            }
            else
            {
                IDrasarioLogger.Log<GameTags.Camera>("No Cinemachine Brain found on Camera Frame " + _cameraFrameTag);
            }
        }

        public void DisableCinemachineBrain()
        {
            if (_cinemachineBrain != null)
            {
                _cinemachineBrain.enabled = false;
            }
            else
            {
                IDrasarioLogger.Log<GameTags.Camera>("No Cinemachine Brain found on Camera Frame " + _cameraFrameTag);
            }
        }

        public void SetCinemachineTransitionStyle(CinemachineBlendDefinition.Style transitionStyle)
        {
            if(_cinemachineBrain == null)
            {
                IDrasarioLogger.LogWarning<GameTags.Camera>(GetType().Name, $"Cinemachine Brain reference is null, you won't be able to use cinemachine with the Camera Manager");
                return;
            }

            // Only the brain's default blend is changed; this and the duration setter only log
            // when no brain was found on the camera.
            _cinemachineBrain.m_DefaultBlend.m_Style = transitionStyle;
        }

        public void SetCinemachineTransitionCut()
        {
            SetCinemachineTransitionStyle(CinemachineBlendDefinition.Style.Cut);
        }

        public void SetCinemachineTransitionEaseInOut()
        {
            SetCinemachineTransitionStyle(CinemachineBlendDefinition.Style.EaseInOut);
        }

        public void SetCinemachineTransitionDuration(float duration)
        {
            if (_cinemachineBrain == null)
            {
                Common.Logger.LogWarning(GetType().Name, "No Cinemachine Brain");
                return;
            }

            _cinemachineBrain.m_DefaultBlend.m_Time = duration;
        }
        #endregion

        #region PRIVATE_METHODS
        void EnableCamera(bool enable)
        {
            if (_camera != null)
            {
                // Toggles the whole camera GameObject, not just the Camera component.
                _camera.gameObject.SetActive(enable);
            }
        }

        void EnableCameraModule(ICameraModule cameraModule, bool enable)
        {
            cameraModule.enabled = enable;
        }
        #endregion
    }
}
