/*
 * Keeps named camera frames in a dictionary keyed by tag, and on initialization can create a "Main
 * Frame" holding an instance of the serialized camera prefab. Each Unity Update forwards to every
 * frame's Update so frames can raise their blend events. Callers fetch, create, register or
 * dispose frames by tag, find which frame holds a module of a given type, and collect enabled
 * frames; modules add themselves through ICameraModule. On destroy the main camera object is
 * destroyed and every frame is disposed.
 */
using Cinemachine;
using System.Collections.Generic;
using UnityEngine;
using Drasario.Common;
using Drasario.Game;

namespace Drasario.Game.Camera
{
    public sealed class CameraManager : IGenericManager<CameraManager>
    {
        public const string MAIN_FRAME_TAG = "Main Frame";

        /// <summary>
        /// When false, no main frame or camera is created here and GetMainFrame returns null until
        /// a frame tagged MAIN_FRAME_TAG is created or registered.
        /// </summary>
        [SerializeField] bool _createMainFrameOnInitialization = true;

        [SerializeField] UnityEngine.Camera _defaultCameraPrefab = null;
        public UnityEngine.Camera DefaultCameraPrefab => _defaultCameraPrefab;

        /// <summary>
        /// Set only by CreateMainFrame; the same camera is also held by the main frame.
        /// </summary>
        UnityEngine.Camera _mainCamera = null;
        public UnityEngine.Camera MainCamera => _mainCamera;

        Dictionary<string, CameraManagerFrame> _cameraFrames = new Dictionary<string, CameraManagerFrame>();

        protected override void OnDestroy()
        {
            if (_mainCamera != null)
            {
                Destroy(_mainCamera.gameObject);
                _mainCamera = null;
            }

            if (_cameraFrames != null)
            {
                foreach (var pair in _cameraFrames)
                {
                    pair.Value.Dispose();
                }
            }
            base.OnDestroy();
        }

        protected override void Initialized()
        {
            if(_createMainFrameOnInitialization)
            {
                CreateMainFrame();
            }
            base.Initialized();
        }

        #region UNITY_MONOBEHAVIOUR_METHODS
        void Update()
        {
            foreach (var pair in _cameraFrames)
            {
                pair.Value.Update();
            }
        }
        #endregion

        #region PUBLIC_METHODS
        public CameraManagerFrame GetMainFrame()
        {
            _cameraFrames.TryGetValue(MAIN_FRAME_TAG, out CameraManagerFrame cameraManagerFrame);
            return cameraManagerFrame;
        }

        /// <summary>
        /// A missing tag gives null unless createIfNew is set, in which case a new, disabled frame
        /// is stored under that tag and returned.
        /// </summary>
        public CameraManagerFrame GetFrame(string frameTag, bool createIfNew = false)
        {
            if (_cameraFrames.TryGetValue(frameTag, out CameraManagerFrame cameraManagerFrame))
            {
                return cameraManagerFrame;
            }
            else if (createIfNew)
            {
                return CreateFrame(frameTag);
            }

            return null;
        }

        public bool TryRegisterFrame(string frameTag, CameraManagerFrame newFrame)
        {
            // TryAdd leaves an existing frame in place; the passed frame is then neither stored
            // nor disposed here.
            if (_cameraFrames.TryAdd(frameTag, newFrame))
            {
                return true;
            }
            IDrasarioLogger.LogError<GameTags.Camera>(GetType().Name, $"Frame {frameTag} already exist.");
            return false;
        }

        public bool TryGetFrameContainingModule<t_module>(out CameraManagerFrame cameraManagerFrame, out t_module cameraModule) where t_module : ICameraModule
        {
            foreach (var pair in _cameraFrames)
            {
                // Frames are tried in dictionary enumeration order and, within a frame, the first
                // module castable to the type wins, so with several matches the tag of the
                // returned frame is not fixed.
                if(pair.Value.TryGetFirstModuleOfType(out cameraModule))
                {
                    cameraManagerFrame = pair.Value;
                    return true;
                }
            }

            cameraManagerFrame = null;
            cameraModule = default;
            return false;
        }

        public bool TryGetActiveFrames(ref List<CameraManagerFrame> activeFrames)
        {
            // The list is cleared first and, though passed by ref, is never replaced, so the
            // caller's instance is reused.
            activeFrames.Clear();

            foreach (var pair in _cameraFrames)
            {
                if (pair.Value.IsEnabled)
                    activeFrames.Add(pair.Value);
            }
            return activeFrames.Count > 0;
        }

        public void DisposeCameraFrame(string frameTag)
        {
            if (!_cameraFrames.TryGetValue(frameTag, out CameraManagerFrame cameraManagerFrame))
            {
                IDrasarioLogger.LogWarning<GameTags.Camera>(GetType().Name, $"Frame {frameTag} don't exist.");
                return;
            }
            // Frames made by CreateFrame destroy their camera on Dispose, so disposing the main
            // frame also destroys the main camera, and GetMainFrame returns null afterward.
            cameraManagerFrame.Dispose();
            _cameraFrames.Remove(frameTag);
        }

        public void ExcludeFrameLayerFromOtherFramesCullingLayer(CameraManagerFrame referenceFrame)
        {
            foreach (var pair in _cameraFrames)
            {
                if (pair.Value != referenceFrame)
                {
                    UnityEngine.Camera camera = pair.Value.Camera;
                    if (camera != null)
                    {
                        // Clears one bit: for a reference layer of 8, ~(1 << 8) has every bit set
                        // except 256, so other frames stop rendering that layer but keep their
                        // other layers. The reference frame's own mask is untouched.
                        camera.cullingMask &= ~(1 << referenceFrame.CameraLayer);
                    }
                    else
                    {
                        IDrasarioLogger.LogError<GameTags.Camera>($"Camera frame {pair.Value.CameraFrameTag} does not have a valid camera");
                    }
                }
            }
        }
        #endregion

        #region PRIVATE_METHODS
        void CreateMainFrame()
        {
            // Checked up front so a second call does not instantiate another camera from the
            // prefab.
            if (_cameraFrames.ContainsKey(MAIN_FRAME_TAG))
            {
                IDrasarioLogger.LogError<GameTags.Camera>("Main Frame camera is already created.");
                return;
            }

            var mainFrame = CreateFrame(MAIN_FRAME_TAG);

            _mainCamera = Instantiate(_defaultCameraPrefab, transform);
            // New frames start disabled, so TrySetCamera deactivates the freshly instantiated
            // camera's GameObject until the frame is enabled.
            mainFrame.TrySetCamera(_mainCamera);
        }

        CameraManagerFrame CreateFrame(string frameTag)
        {
            if (!_cameraFrames.ContainsKey(frameTag))
            {
                var newCameraManagerFrame = new CameraManagerFrame(frameTag);
                _cameraFrames.Add(frameTag, newCameraManagerFrame);
                return newCameraManagerFrame;
            }

            // An existing tag returns the stored frame, so callers get the frame already
            // registered under that tag.
            IDrasarioLogger.Log<GameTags.Camera>("CreateFrame is being called with an already existing tag ! Returning the already existing one.");
            return _cameraFrames[frameTag];
        }
        #endregion
    }
}
