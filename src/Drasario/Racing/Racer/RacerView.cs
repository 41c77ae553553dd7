/*
 * Builds and tears down one racer's on-screen presentation in split-screen racing. SetupView
 * stores the view type and split slot, then computes the viewport and gets or creates a camera
 * frame. With a racer it then spawns the racing camera and HUD under the racer; without one it
 * spawns a driverless UI. The later steps read `_cameraFrame` and `_splitViewport`, so that order
 * must hold. Camera input from the racer's VehicleCameraController is routed back into the
 * camera-switch and rear-view methods. Delete undoes all of this and clears events, and the static
 * global UI object is shared by every view.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.Game.Camera;
using Drasario.Racing.Camera;
using Drasario.Racing.Catalogs;
using Drasario.Racing.CinemachineCamera;
using Drasario.Racing.Controller;
using Drasario.Racing.Game;
using Drasario.Racing.Race.UI;
using System;
using System.Collections.Generic;
using Cinemachine;
using UnityEngine;

namespace Drasario.Racing.Racer
{
    public sealed class RacerView : IDeletable
    {
        #region Datas

        /// <summary>
        /// Static, so one instance is shared by all views. It is created by the first PrepareUI
        /// call that receives a global prefab, and destroyed by the first Delete that sees it.
        /// </summary>
        private static GameObject _globalUIGameObject = null;

        private Racer _racer = null;
        private IRacingCamera _racingCamera = null;

        /// <summary>
        /// One-shot guard: when set, the next ResetCameras call clears it and skips the reset.
        /// </summary>
        private bool _areCamerasAlreadyReset = false;

        private GameObject _raceUIGameObject = null;

        private List<IRacerViewComponent> _racerViewUIs = new List<IRacerViewComponent>();

        private GameObject _racerlessUIGameObject = null;

        private RacerViewType _viewType = RacerViewType.UnRendered;
        private RacerViewSeparationType _separationType = RacerViewSeparationType.Vertical;
        /// <summary>
        /// Defaults to int.MaxValue, which LAYERS_BY_SPLIT maps to "Split#0", so layer and tag
        /// lookups resolve before SetupView assigns a real slot.
        /// </summary>
        private int _splitIndex = int.MaxValue;

        private CameraManagerFrame _cameraFrame = null;
        private string _cameraFrameTag = string.Empty;
        private Rect _splitViewport;

        private VehicleCameraController _cameraController;

        private IRacerDependentCinemachineExtension[] _racerDependentExtensions;

        /// <summary>
        /// Scratch list reused by every GetComponentsInChildren call in this class, to avoid
        /// allocating a new list each time.
        /// </summary>
        private List<UnityEngine.Camera> _cachedCameraList = new List<UnityEngine.Camera>();
        #endregion

        private Action<bool> _wrongWayEvent = null;
        /// <summary>
        /// Removing before adding means subscribing the same handler twice still leaves a single
        /// registration.
        /// </summary>
        public event Action<bool> WrongWayEvent { add { _wrongWayEvent -= value; _wrongWayEvent += value; } remove { _wrongWayEvent -= value; } }

        private static ViewTypeModifiedEventDelegate _viewTypeModifiedEvent = null;
        /// <summary>
        /// Static, so a listener hears type changes from every RacerView; the same dedupe on add
        /// applies.
        /// </summary>
        public static event ViewTypeModifiedEventDelegate ViewTypeModifiedEvent { add { _viewTypeModifiedEvent -= value; _viewTypeModifiedEvent += value; } remove { _viewTypeModifiedEvent -= value; } }
        public delegate void ViewTypeModifiedEventDelegate(RacerView view, RacerViewType viewType);

        private Action _cameraChangedEvent;
        /// <summary>
        /// Raised by ChangeCamera after the racing camera switches hotspot.
        /// </summary>
        public event Action OnCameraChanged { add { _cameraChangedEvent -= value; _cameraChangedEvent += value; } remove { _cameraChangedEvent -= value; } }

        #region Layers
        /// <summary>
        /// Maps a split slot to the name used as layer, camera tag and frame tag; the unset value
        /// int.MaxValue aliases slot 0. An index outside these keys makes every lookup through this
        /// table throw KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<int, string> LAYERS_BY_SPLIT = new Dictionary<int, string>()
        {
            {0, "Split#0"},
            {int.MaxValue, "Split#0"},
            {1, "Split#1"},
            {2, "Split#2"},
            {3, "Split#3"},
        };
        #endregion

        #region Accessors
        public Racer Racer
        {
            get
            {
                return _racer;
            }
        }
        public IRacingCamera RacingCamera
        {
            get
            {
                return _racingCamera;
            }
        }

        public CameraManagerFrame Frame
        {
            get
            {
                return _cameraFrame;
            }
        }

        /// <summary>
        /// Reads the camera manager's main frame, not this view's own split frame.
        /// </summary>
        public UnityEngine.Camera CurrentCamera
        {
            get
            {
                return CameraManager.Instance.GetMainFrame().Camera;
            }
        }

        public bool AreCamerasAlreadyReset
        {
            get
            {
                return _areCamerasAlreadyReset; 
            }
            set
            {
                _areCamerasAlreadyReset = value;
            }
        }
        public RacerViewType ViewType
        {
            get
            {
                return _viewType;
            }
        }

        public int SplitIndex
        {
            get
            {
                return _splitIndex;
            }
        }

        public Rect SplitViewport
        {
            get
            {
                return _splitViewport;
            }
        }

        public string LayerName
        {
            get
            {
                // Throws for split indices not listed in LAYERS_BY_SPLIT.
                return LAYERS_BY_SPLIT[_splitIndex];
            }
        }

        public int SplitLayer
        {
            get
            {
                return LayerMask.NameToLayer(LayerName);
            }
        }

        public GameObject RaceUIGameObject
        {
            get
            {
                return _raceUIGameObject;
            }
        }

        public GameObject GlobalUIGameObject
        {
            get
            {
                return _globalUIGameObject;
            }
        }
        #endregion

        #region Constructor / Info computing
        public RacerView(Racer racer)
        {
            _racer = racer;
        }

        /// <summary>
        /// Expects a RaceModeData. Opponent counts 0 to 3 give one to four viewports, and any other
        /// count falls back to full screen; for example, 2 opponents gives Split_3.
        /// </summary>
        public static RacerViewType ComputeViewType(IGameModeData modeData)
        {
            RaceModeData raceData = modeData as RaceModeData;
            return (raceData.GetMultiPlayerOpponentCount()) switch
            {
                0 => RacerViewType.FullScreen,
                1 => RacerViewType.Split_2,
                2 => RacerViewType.Split_3,
                3 => RacerViewType.Split_4,
                _ => RacerViewType.FullScreen,
            };
        }

        /// <summary>
        /// Returns a normalized viewport rectangle with (0,0) at bottom-left. For Split_2 vertical,
        /// index 1 gives left 0.5 and width 0.5, i.e. (0.5,0)-(1,1). For Split_3 and Split_4, slots
        /// 0 and 1 are the top-left and top-right quadrants and slots 2 and 3 the bottom ones; for
        /// example, index 2 gives (0,0)-(0.5,0.5). UnRendered and unknown types throw.
        /// </summary>
        public static Rect ComputeSplitViewport(RacerViewType viewType, RacerViewSeparationType separationType, int splitIndex)
        {
            float left = 0f;
            float bottom = 0f;
            float width = 1f;
            float height = 1f;
            switch (viewType)
            {
                case RacerViewType.FullScreen:
                    break;
                case RacerViewType.Split_2:
                    switch (separationType)
                    {
                        case RacerViewSeparationType.Horizontal:
                            height = 0.5f;
                            // Slot 0 takes the top half; any other index takes the bottom half.
                            bottom = (splitIndex == 0) ? 0.5f : 0;
                            break;
                        case RacerViewSeparationType.Vertical:
                            width = 0.5f;
                            left = (splitIndex == 0) ? 0f : 0.5f;
                            break;
                        default:
                            throw new NotImplementedException();
                    }
                    break;
                case RacerViewType.Split_3:
                case RacerViewType.Split_4:
                    width = height = 0.5f;
                    // Even indices go to the left column, odd ones to the right.
                    left = (splitIndex % 2 == 0) ? 0f : 0.5f;
                    bottom = (splitIndex < 2) ? 0.5f : 0;
                    break;
                case RacerViewType.UnRendered:
                default:
                    throw new NotImplementedException();
            }

            return Rect.MinMaxRect(left, bottom, left + width, bottom + height);
        }

        #endregion


        #region IDeletable Methods
        /// <summary>
        /// Tears down cameras, UI, driverless view and viewport in that order. Listeners are told
        /// the view became UnRendered only if it was rendered; with no listeners, `_viewType` keeps
        /// its old value. It then drops events and references and unhooks controller input.
        /// </summary>
        public void Delete()
        {
            CleanCameras();
            CleanUI();
            CleanRacerlessView();

            CleanViewport();

            if (_viewType != RacerViewType.UnRendered && _viewTypeModifiedEvent != null)
            {
                _viewType = RacerViewType.UnRendered;
                _viewTypeModifiedEvent.Invoke(this, RacerViewType.UnRendered);
            }

            _wrongWayEvent = null;

            _cameraFrame = null;
            _racer = null;

            if (_cachedCameraList != null)
            {
                _cachedCameraList.Clear();
                _cachedCameraList = null;
            }

            _cameraChangedEvent = null;

            if (_cameraController != null)
            {
                _cameraController.CleanupEventListeners();
                _cameraController = null;
            }

            // Destroys the static global UI shared with other views, so any other live view loses
            // it as well.
            if (_globalUIGameObject != null)
            {
                GameObject.Destroy(_globalUIGameObject);
                _globalUIGameObject = null;
            }

            if (_racerDependentExtensions != null)
            {
                Array.Clear(_racerDependentExtensions, 0, _racerDependentExtensions.Length);
                _racerDependentExtensions = null;
            }
        }

        #endregion

        /// <summary>
        /// The viewport must be prepared first, because PrepareCameras and PrepareUI read the frame
        /// and rectangle it sets. A null racer gets the driverless UI instead of a camera and HUD.
        /// The type-changed event fires on every call, even when the type is unchanged.
        /// </summary>
        public void SetupView(RacerViewSettings settings, RacerViewType viewType, int splitIndex)
        {
            _viewType = viewType;
            _separationType = settings.RacerViewUISettings.SeparationType;
            _splitIndex = splitIndex;

            PrepareViewport();
            if (_racer != null)
            {
                PrepareCameras(settings);
                PrepareUI(settings, viewType);
            }
            else
            {
                PrepareRacerlessView(settings);
            }

            if (_viewTypeModifiedEvent != null)
            {
                _viewTypeModifiedEvent.Invoke(this, _viewType);
            }
        }

        /// <summary>
        /// Fits a camera to this slot. It sets the viewport rectangle, adds the split layer bit to
        /// the culling mask (for example, layer 9 ORs in 1&lt;&lt;9), and tags the object with the
        /// split name.
        /// </summary>
        public void RegisterCamera(UnityEngine.Camera camera)
        {
            camera.rect = _splitViewport;

            camera.cullingMask |= 1 << SplitLayer;

            camera.gameObject.tag = LAYERS_BY_SPLIT[_splitIndex];
        }

        /// <summary>
        /// Returns the first match in the order PrepareUI collected components; the list is empty
        /// after CleanUI, so lookups then fail.
        /// </summary>
        public bool TryGetFirstComponent<T>(out T component) where T : class, IRacerViewComponent
        {
            foreach (var uiNavTarget in _racerViewUIs)
            {
                if (uiNavTarget is T)
                {
                    component = uiNavTarget as T;
                    return true;
                }
            }
            component = null;
            return false;
        }

        /// <summary>
        /// Toggles this view's HUD and the static global UI; the second affects every view sharing
        /// it.
        /// </summary>
        public void EnableRaceHUD(bool enable)
        {
            if (_raceUIGameObject != null)
            {
                _raceUIGameObject.SetActive(enable);
            }

            if (_globalUIGameObject != null)
            {
                _globalUIGameObject.SetActive(enable);
            }

        }

        /// <summary>
        /// If a reset was flagged as already done, this call only clears the flag, so the next call
        /// resets normally.
        /// </summary>
        public void ResetCameras(bool restart)
        {
            if (_areCamerasAlreadyReset)
            {
                _areCamerasAlreadyReset = false;
                return;
            }

            if (_racingCamera != null)
            {
                _racingCamera.ResetCamera(restart);
            }
        }

        /// <summary>
        /// Skips the update when the camera object is inactive in the hierarchy, as it is right
        /// after PrepareCameras.
        /// </summary>
        public void ForceUpdateActiveRacingCameras()
        {
            if (_racingCamera != null && _racingCamera.gameObject.activeInHierarchy)
            {
                _racingCamera.ForceUpdate();
            }
        }

        /// <summary>
        /// Only the two explicit values act. Any other value, including the parameter's default, is
        /// logged as unsupported and changes nothing.
        /// </summary>
        public void ToggleRearCamera(RearViewTogglingType togglingType = RearViewTogglingType.Toggle)
        {
            if (_racingCamera != null)
            {
                switch (togglingType)
                {
                    case RearViewTogglingType.Explicit_On:
                        _racingCamera.DisplayRearViewHotspot();
                        break;
                    case RearViewTogglingType.Explicit_Off:
                        _racingCamera.CancelCurrentHotSpot();
                        break;
                    default:
                        IDrasarioLogger.LogError<RacingTags.RacerView>(GetType().Name, $"ToggleRearCamera, RearViewTogglingType {togglingType.ToString()} not supported");
                        break;
                }
            }
        }

        /// <summary>
        /// The change event fires only when a racing camera exists and a switch was requested.
        /// </summary>
        public void ChangeCamera()
        {
            if (_racingCamera != null)
            {
                _racingCamera.SwitchToNextHotspot();
                _cameraChangedEvent?.Invoke();
            }
        }

        public void StartRearView()
        {
            ToggleRearCamera(RearViewTogglingType.Explicit_On);
        }

        public void EndRearView()
        {
            ToggleRearCamera(RearViewTogglingType.Explicit_Off);
        }

        public void UpdateCameraView()
        {
        }

        #region Camera View
        /// <summary>
        /// A full-screen view uses the "Main Frame" tag; split views use their split name. For
        /// example, slot 1 uses "Split#1".
        /// </summary>
        private void PrepareViewport()
        {
            _splitViewport = ComputeSplitViewport(_viewType, _separationType, _splitIndex);

            _cameraFrameTag = (_viewType == RacerViewType.FullScreen) ? "Main Frame" : LAYERS_BY_SPLIT[_splitIndex];
            _cameraFrame = CameraManager.Instance.GetFrame(_cameraFrameTag, true);

            // When the frame has no render camera yet, one is created from the default prefab
            // under the camera manager. Its frame-tag layer is removed from the culling mask, the
            // camera is attached to the frame, and the frame is disabled.
            if (_cameraFrame.Camera == null)
            {
                // frame doesn't have a render camera, so we create that camera
                var defaultCameraPrefab = CameraManager.Instance.DefaultCameraPrefab;
                var defaultParent = CameraManager.Instance.transform;
                var camera = GameObject.Instantiate(defaultCameraPrefab, defaultParent);
                camera.name = "RenderingCamera - " + _cameraFrameTag;
                camera.cullingMask = camera.cullingMask & ~(1 << LayerMask.NameToLayer(_cameraFrameTag));
                _cameraFrame.TrySetCamera(camera, false, true);
                _cameraFrame.Enable(false);
            }

            // Only two-way splits assign the frame's layer from its tag.
            if (_viewType == RacerViewType.Split_2)
            {
                _cameraFrame.SetLayerFromLayerName(_cameraFrameTag);
            }
        }

        /// <summary>
        /// Needs PrepareViewport to have run, because it uses `_cameraFrame`. The racing camera is
        /// spawned under the racer, registered under the frame tag and deactivated. Then every
        /// camera under the frame's camera gets the split viewport and mask, and the frame camera
        /// is handed to the racing camera.
        /// </summary>
        private void PrepareCameras(RacerViewSettings settings)
        {
            CleanCameras();

            _racingCamera = InstantiateCamera(settings.RacingCameraPrefab);
            _racingCamera.RegisterToCameraManager(_cameraFrameTag, false);
            _racingCamera.gameObject.SetActive(false);

            SetupViewportAndMask(_cameraFrame.Camera);

            _racingCamera.Camera = _cameraFrame.Camera;

            if (Racer != null && Racer.ControllerData != null && Racer.ControllerData.GameController != null)
            {
                if (Racer.ControllerData.GameController.TryGetActionController<VehicleCameraController>(out var controller))
                {
                    _cameraController = controller;

                    // Wires controller input to this view's handlers; Delete later calls
                    // CleanupEventListeners on the same controller.
                    controller.SetupEventListeners(ChangeCamera, StartRearView, EndRearView, UpdateCameraView);
                }
            }

            // The lookup includes inactive children because the camera object was deactivated just
            // above; without this the extensions would be missed and never receive the racer.
            _racerDependentExtensions = _racingCamera.GetComponentsInChildren<IRacerDependentCinemachineExtension>(true);

            if (_racerDependentExtensions != null && _racerDependentExtensions.Length > 0)
            {
                foreach (var extension in _racerDependentExtensions)
                {
                    extension.SetRacer(Racer);
                }
            }
        }

        /// <summary>
        /// Returns null when no prefab is given. The copy is parented to the racer with
        /// worldPositionStays false, so the prefab's local offset is kept relative to the racer.
        /// </summary>
        private IRacingCamera InstantiateCamera(IRacingCamera cameraPrefab)
        {
            if (cameraPrefab != null)
            {
                var racingCameraLogicObj = GameObject.Instantiate(cameraPrefab);
                var racingCameraParent = _racer.GetTransform();

                racingCameraLogicObj.transform.SetParent(racingCameraParent, false);
                racingCameraLogicObj.SetTargetRacer(_racer);
                return racingCameraLogicObj;
            }

            return null;
        }


        /// <summary>
        /// GetComponentsInChildren also returns the camera itself, so the root camera and any child
        /// cameras all get the viewport, mask and tag.
        /// </summary>
        private void SetupViewportAndMask(UnityEngine.Camera camera)
        {
            camera.GetComponentsInChildren(_cachedCameraList);

            int length = _cachedCameraList.Count;
            for (int i = 0; i < length; ++i)
            {
                RegisterCamera(_cachedCameraList[i]);
            }
        }

        private void CleanCameras()
        {
            if (_racingCamera != null)
            {
                GameObject.Destroy(_racingCamera.gameObject);
                _racingCamera = null;
            }

            if (_racerDependentExtensions != null)
            {
                Array.Clear(_racerDependentExtensions, 0, _racerDependentExtensions.Length);
                _racerDependentExtensions = null;
            }
        }

        /// <summary>
        /// Split frames are disposed by tag; the full-screen main frame is kept and only disabled.
        /// A view whose frame was never prepared just logs a warning.
        /// </summary>
        private void CleanViewport()
        {
            if (_cameraFrame == null)
            {
                IDrasarioLogger.LogWarning<RacingTags.RacerView>(GetType().Name, $"CameraFrame is null, can't clean viewport");
                return;
            }

            if (_viewType != RacerViewType.FullScreen)
            {
                CameraManager.Instance.DisposeCameraFrame(_cameraFrameTag);
            }
            else
            {
                _cameraFrame.Enable(false);
            }
        }
        #endregion

        #region HUD/UI
        /// <summary>
        /// The racer's Id is passed as the split index into the prefab lists. The global UI is
        /// created only if no view has made it yet; it lives under the game mode's UI root, and its
        /// components are initialized with a null view because they belong to no racer.
        /// </summary>
        private void PrepareUI(RacerViewSettings settings, RacerViewType viewType)
        {
            CleanUI();

            if (settings != null)
            {
                GameObject viewUIPrefab = settings.GetUIPrefabFromSplitIndex(_racer.Id, viewType, out var globalUIPrefab);
                
                if (_globalUIGameObject == null && globalUIPrefab != null)
                {
                    _globalUIGameObject = GameObject.Instantiate(globalUIPrefab, GameModeManager.Instance.CurrentGameMode.UIRoot);
                    var components = _globalUIGameObject.GetComponentsInChildren<IRacerViewComponent>();
                    if (components != null)
                    {
                        foreach (var view in components)
                        {
                            view.Initialize(null);
                        }
                    }
                }

                // The per-racer HUD is parented to the racer, and any cameras it contains are
                // fitted to this view's viewport.
                _raceUIGameObject = GameObject.Instantiate(viewUIPrefab, _racer.GetTransform(), false);
                _raceUIGameObject.GetComponentsInChildren(_cachedCameraList);
                int length = _cachedCameraList.Count;
                for (int i = 0; i < length; ++i)
                {
                    _cachedCameraList[i].rect = _splitViewport;
                }

                // The search includes inactive children, so hidden HUD parts are still registered
                // and initialized with this view.
                _raceUIGameObject.GetComponentsInChildren(true, _racerViewUIs);

                for (int i = 0; i < _racerViewUIs.Count; i++)
                {
                    _racerViewUIs[i].Initialize(this);
                }
            }
        }

        /// <summary>
        /// Clears the component list before destroying the HUD, so TryGetFirstComponent cannot
        /// return components of a destroyed object.
        /// </summary>
        private void CleanUI()
        {
            _racerViewUIs.Clear();
            if (_raceUIGameObject != null)
            {
                GameObject.Destroy(_raceUIGameObject);
                _raceUIGameObject = null;
            }
        }

        /// <summary>
        /// The driverless UI is spawned with no parent. Its cameras, including inactive ones, get
        /// this slot's viewport so it fills the empty player's quarter or half.
        /// </summary>
        private void PrepareRacerlessView(RacerViewSettings settings)
        {
            CleanRacerlessView();

            if (settings != null)
            {
                _racerlessUIGameObject = GameObject.Instantiate(settings.RacerViewUISettings.NoDriverUIPrefab);
                _racerlessUIGameObject.GetComponentsInChildren(true, _cachedCameraList);
                int length = _cachedCameraList.Count;
                for (int j = 0; j < length; ++j)
                {
                    _cachedCameraList[j].rect = _splitViewport;
                }
            }
        }

        private void CleanRacerlessView()
        {
            if (_racerlessUIGameObject != null)
            {
                GameObject.Destroy(_racerlessUIGameObject);
                _racerlessUIGameObject = null;
            }
        }
        #endregion

    }
}
