/*
 * Drives a gamepad-controlled sight on a UI canvas and pans a free-roam camera when the sight
 * pushes into a band near the screen edges. InitAtGameModeStart measures the canvas and takes
 * priority, and CheckInitOrUninit then calls Initialize once priority is held and no activation
 * preventer is registered. Each Update counts down the touch lock, reads the stick, accelerates
 * the sight, turns how far it sits past the inner ellipse into a camera velocity, then moves,
 * clamps and aims. Positions are in canvas units centred on the canvas middle, and
 * ComputeCameraSpeed refreshes the coefficients that convert them to world offsets along the
 * camera's right and up axes. Menu context, travel, preventer and camera events route through
 * CheckVisibility, which shows or hides the sight and raises MustUpdateSelection.
 */
namespace Drasario.GearClubCommon.UI
{
    using Drasario.Common;
    using Drasario.Core.Game;
    using Drasario.Core.Inputs;
    using Drasario.Core.Maths;
    using Drasario.Core.UI;
    using Drasario.GCU3.Game;
    using Drasario.GCU3.Game.PerformanceShop;
    using Drasario.GCU3.GameModes;
    using Drasario.Game.Camera;
    using Drasario.Store;
    using System;
    using UnityEngine;
    using UnityEngine.InputSystem;

    public class CursorNavigator : ICursorNavigator
    {
        /// <summary>
        /// Inset in canvas units from each canvas edge, used to build the rectangle that the sight
        /// is clamped to while camera movement is prevented.
        /// </summary>
        [SerializeField]
        private RectOffset _screenPadding = new RectOffset();
        /// <summary>
        /// Inset from each canvas edge that defines the outer ellipse; the sight never goes past it
        /// while the camera may move.
        /// </summary>
        [SerializeField]
        private RectOffset _screenBase = new RectOffset();
        /// <summary>
        /// Extra inset inside the padding rectangle that places the inner ellipse; camera panning
        /// starts once the sight crosses it.
        /// </summary>
        [SerializeField]
        private Vector2 _sreenMoveMargin = new Vector2(500f, 500f);

        /// <summary>
        /// Evaluated at the stick magnitude and multiplied by _cursorMaxSpeed to give the speed cap
        /// for the current tilt.
        /// </summary>
        [SerializeField]
        private AnimationCurve _curveCursorMaxSpeedByDelta = new AnimationCurve();
        /// <summary>
        /// Evaluated at the stick magnitude and multiplied by _cursorMaxAcceleration to give the
        /// per-second speed gain.
        /// </summary>
        [SerializeField]
        private AnimationCurve _curveCursorAccelerationByDelta = new AnimationCurve();
        [SerializeField]
        private float _cursorMaxSpeed = 3000.0f;
        [SerializeField]
        private float _cursorMaxAcceleration = 1000.0f;
        /// <summary>
        /// Dead zone: a camera velocity under this value on both axes produces no aim change in
        /// UpdateCameraMove.
        /// </summary>
        [SerializeField]
        private float _cameraMinVelocityForMove = 10.0f;

        /// <summary>
        /// Each of these three flags turns on one correction in ComputeCameraSpeed; when a flag is
        /// off its coefficient is left at or reset to 1.
        /// </summary>
        [SerializeField]
        private bool _adaptSpeedWithSurface = true;
        [SerializeField]
        private bool _adaptSpeedWithPitch = true;
        [SerializeField]
        private bool _adaptSpeedWithCursorPos = true;

        [SerializeField]
        protected float _cameraAcceleration = 50.0f;

        [SerializeField]
        private InputActionReference _uiPrimaryMoveActionreference;

        [SerializeField]
        private RectTransform _sigthParent;
        [SerializeField]
        private Canvas _sigthCanvas;
        [SerializeField]
        private RectTransform _cursorBaseRoot;

        [SerializeField]
        private CanvasGroup _sightFader;
        [SerializeField]
        private RectTransform _sightRoot;

        /// <summary>
        /// When true, MoveAndClampCursorPosition pulls the sight back toward the ellipse centre
        /// instead of subtracting the camera velocity.
        /// </summary>
        [SerializeField]
        private bool _useSpring = false;

        /// <summary>
        /// Canvas-space rectangles derived in ComputeClampValues from _screenBase and
        /// _screenPadding.
        /// </summary>
        private RectOffset _clampValuesBase = new RectOffset();
        private RectOffset _clampValuesPadding = new RectOffset();

        private CameraFreeRoam _currentCameraFreeRoam = null;

        /// <summary>
        /// World units per canvas unit along the camera's right and up axes, recomputed by
        /// ComputeCameraSpeed from a screen projection.
        /// </summary>
        private Vector2 _cameraMoveSpeedCoef = new Vector2(1.0f, 1.0f);
        /// <summary>
        /// Only the y part can differ from 1; it scales upward sight motion and the camera's
        /// vertical pull on the sight.
        /// </summary>
        private Vector2 _cursorPosCameraSpeedCoef = new Vector2(1.0f, 1.0f);
        /// <summary>
        /// Sine factors from camera pitch and surface angle that shrink the world offset; 1 when
        /// both adaptations are off.
        /// </summary>
        private Vector2 _angleAdjustCoef = new Vector2(1.0f, 1.0f);
        private Vector2 _canvasSize = Vector2.zero;

        /// <summary>
        /// Sight position in canvas units relative to the canvas centre, mirrored into
        /// _sightRoot.localPosition.
        /// </summary>
        private Vector3 _sightPosition;

        /// <summary>
        /// Scalar speed; the stick direction is applied later, so turning the stick keeps the speed
        /// built up so far.
        /// </summary>
        private float _sightVelocity;
        private Vector2 _cameraVelocity;

        private bool _interactable = false;
        private bool _initialized = false;
        private bool _canUpdate = false;
        private bool _havePriority = false;

        /// <summary>
        /// A non-empty preventer blocks the matching feature: camera panning, activation of the
        /// whole navigator, or stick-driven sight movement.
        /// </summary>
        private Preventer<object> _moveCameraPreventer = new Preventer<object>();
        private Preventer<object> _activationPreventer = new Preventer<object>();
        private Preventer<object> _gamepadControlPreventer = new Preventer<object>();

        /// <summary>
        /// Last frame's aimed point and distance, compared with the new values to detect camera
        /// motion that should refresh the selection.
        /// </summary>
        private Vector3 _cameraOldTarget = new Vector3();
        private Vector3 _cameraNewTarget = new Vector3();
        private float _camerOldDistance = -1.0f;
        private float _cameraNewDistance = -1.0f;


        /// <summary>
        /// Both ellipses share one centre; penetration is measured from the inner (begin) ellipse
        /// to the outer (end) one.
        /// </summary>
        private Ellipse _ellipseBorderBegin = new Ellipse();
        private Ellipse _ellipseBorderEnd = new Ellipse();
        private float _lockedByTouchDuration = 5.0f;
        /// <summary>
        /// While above zero and the navigator is not interactable, this counts down and keeps the
        /// sight hidden through MustBeVisible.
        /// </summary>
        private float _touchedGripTimer;

        private GamePriorityContext _gamePriorityContext;
        private CameraHandler _cameraHandler = null;

        private System.Action _userMovedCursorEvent = null;
        private System.Action _mustUpdateSelectionEvent = null;
        private System.Action<bool> _activationChangeEvent = null;
        private System.Action<bool> _interactableChangeEvent = null;

        [HideInInspector]
        public override event System.Action UserMovedCursor
        {
            // Removing before adding keeps each handler registered at most once, so subscribing
            // twice still calls it once per raise.
            add
            {
                _userMovedCursorEvent -= value;
                _userMovedCursorEvent += value;
            }

            remove
            {
                _userMovedCursorEvent -= value;
            }
        }

        [HideInInspector]
        public override event System.Action MustUpdateSelection
        {
            add
            {
                _mustUpdateSelectionEvent -= value;
                _mustUpdateSelectionEvent += value;
            }

            remove
            {
                _mustUpdateSelectionEvent -= value;
            }
        }

        [HideInInspector]
        public override event System.Action<bool> ActivationChange
        {
            add
            {
                _activationChangeEvent -= value;
                _activationChangeEvent += value;
            }
            remove
            {
                _activationChangeEvent -= value;
            }
        }

        [HideInInspector]
        public override event System.Action<bool> InteractableChange
        {
            add
            {
                _interactableChangeEvent -= value;
                _interactableChangeEvent += value;
            }
            remove
            {
                _interactableChangeEvent -= value;
            }
        }

        [HideInInspector]
        public override Preventer<object> MoveCameraPreventer
        {
            get { return _moveCameraPreventer; }
        }

        [HideInInspector]
        public Preventer<object> GamepadControlPreventer
        {
            get { return _gamepadControlPreventer; }
        }

        [HideInInspector]
        public override RectTransform SightRoot { get { return _sightRoot; } }

        /// <summary>
        /// Must run after the canvas is known: it reads the canvas size, then builds both
        /// rectangles and both ellipses and refreshes camera speed.
        /// </summary>
        void ComputeClampValues()
        {
            // base
            RefreshCanvasSize();

            // The canvas origin is its centre, so each edge sits at plus or minus half the size;
            // e.g. width 1920 with left 40 gives left -920.
            _clampValuesBase.left = (int)(-_canvasSize.x * 0.5f) + _screenBase.left;
            _clampValuesBase.right = (int)(_canvasSize.x * 0.5f) - _screenBase.right;
            _clampValuesBase.bottom = (int)(-_canvasSize.y * 0.5f) + _screenBase.bottom;
            _clampValuesBase.top = (int)(_canvasSize.y * 0.5f) - _screenBase.top;

            // padding
            _clampValuesPadding.left = (int)(-_canvasSize.x * 0.5f) + _screenPadding.left;
            _clampValuesPadding.right = (int)(_canvasSize.x * 0.5f) - _screenPadding.right;
            _clampValuesPadding.bottom = (int)(-_canvasSize.y * 0.5f) + _screenPadding.bottom;
            _clampValuesPadding.top = (int)(_canvasSize.y * 0.5f) - _screenPadding.top;

            // Example: canvas 1920x1080, padding 40 on all sides and margin (200, 200) give an
            // outer ellipse with radii 920 and 500 and an inner one with radii 720 and 300, both
            // centred on (0, 0).
            _ellipseBorderEnd = GetEllipseFromBorder(_clampValuesPadding.left, _clampValuesPadding.right, _clampValuesPadding.bottom, _clampValuesPadding.top);
            _ellipseBorderBegin = GetEllipseFromBorder(_clampValuesPadding.left + _sreenMoveMargin.x, _clampValuesPadding.right - _sreenMoveMargin.x, _clampValuesPadding.bottom + _sreenMoveMargin.y, _clampValuesPadding.top - _sreenMoveMargin.y);

            ComputeCameraSpeed();
            DebugUpdatePaddingAndMarginDraw();
        }

        /// <summary>
        /// The centre is the midpoint of the borders and the radii are half the width and half the
        /// height; Abs keeps the radii non-negative if the borders cross.
        /// </summary>
        private Ellipse GetEllipseFromBorder(float left, float right, float bottom, float top)
        {
            Vector2 center = new Vector2((right + left) * 0.5f, (top + bottom) * 0.5f);
            float majorRadius = Mathf.Abs(right - left) * 0.5f;
            float minorRadius = Mathf.Abs(top - bottom) * 0.5f;

            return new Ellipse(majorRadius, minorRadius, center);
        }

        /// <summary>
        /// Handlers that are gated on _initialized ignore events arriving before Initialize or
        /// after an uninit.
        /// </summary>
        private void OnContextChange(MenuContext context)
        {
            if (_initialized == false)
                return;

            CheckVisibility(true);
            UpdateSelection();
        }

        private void OnTravelStarted()
        {
            if (_initialized == false)
                return;

            CheckVisibility(false);
        }

        private void OnTravelEnded()
        {
            if (_initialized == false)
                return;

            CheckVisibility(true);
            UpdateSelection();
        }

        /// <summary>
        /// Gaining priority may satisfy CanUseCursor, so the init check runs before the selection
        /// refresh.
        /// </summary>
        private void OnPriority()
        {
            _havePriority = true;
            CheckInitOrUninit();
            UpdateSelection();
        }

        private void OnPreventerChanged()
        {
            CheckVisibility(false);
            UpdateSelection();
        }

        private void OnGauthiconInteractableChanged(bool enable)
        {
            CheckVisibility(false);
            UpdateSelection();
        }

        private void OnShopInteractableChanged(bool enable)
        {
            CheckVisibility(false);
            UpdateSelection();
        }

        /// <summary>
        /// Only interpolation of the main camera frame affects visibility; changes on other frames
        /// are ignored.
        /// </summary>
        private void OnCameraInterpolationChanged(CameraManagerFrame frame)
        {
            if (frame == CameraManager.Instance.GetMainFrame())
            {
                CheckVisibility(false);
                UpdateSelection();
            }
        }

        private void OnMainCameraChanged(Camera camera)
        {
            CheckVisibility(false);
            UpdateSelection();
        }

        public override bool IsInteractable()
        {
            return this._interactable;
        }

        public override bool IsPriorityConsumed()
        {
            return _havePriority;
        }

        public override Vector3 GetSightPosition()
        {
            return _sightPosition;
        }

        public override Vector3 GetCursorAimedDirection()
        {
            return GetCursorAimedDirection(_sightPosition);
        }

        /// <summary>
        /// Offsets the camera's aimed point by the sight position converted to world units along
        /// the camera's right and up axes, then returns the unit direction from the camera to that
        /// point; zero when there is no free-roam camera.
        /// </summary>
        public override Vector3 GetCursorAimedDirection(Vector2 sightPosition)
        {
            if (_currentCameraFreeRoam == null)
                return Vector3.zero;

            // Uses whatever coefficients ComputeCameraSpeed last stored, so callers needing fresh
            // values refresh them first as GetCursorAimedPoint does.
            Vector3 pos = _currentCameraFreeRoam.GetCurrentlyAimedPoint() + _currentCameraFreeRoam.Camera.transform.right * (sightPosition.x * _cameraMoveSpeedCoef.x * _angleAdjustCoef.x) + _currentCameraFreeRoam.Camera.transform.up * (sightPosition.y * _cameraMoveSpeedCoef.y * _angleAdjustCoef.y);
            Vector3 camPos = _currentCameraFreeRoam.transform.position;

            Vector3 dir = pos - camPos;
            dir.Normalize();

            return dir;
        }

        public Vector3 GetCursorAimedPoint()
        {
            return GetCursorAimedPoint(_sightPosition);
        }

        /// <summary>
        /// Refreshes the coefficients, then casts the aimed direction from the camera position
        /// against the grip collider and returns what that call returns.
        /// </summary>
        public Vector3 GetCursorAimedPoint(Vector2 sightPosition)
        {
            if (_currentCameraFreeRoam == null)
                return Vector3.zero;

            ComputeCameraSpeed();

            Vector3 dir = GetCursorAimedDirection(sightPosition);

            return _currentCameraFreeRoam.GetRaycastPointAgainstGripCollider(_currentCameraFreeRoam.transform.position, dir);
        }

        /// <summary>
        /// Maps canvas units to pixels; e.g. canvas width 1920, screen width 3840 and sight x 480
        /// give (0.5 + 0.25) * 3840 = 2880. Returns zero until the canvas size is known or after it
        /// is reset by UninitCommon.
        /// </summary>
        public override Vector2 GetCursorScreenPosition()
        {
            if (Screen.width <= 0 || Screen.height <= 0 || _canvasSize.x <= 0 || _canvasSize.y <= 0)
                return Vector3.zero;

            float x = (0.5f + _sightPosition.x / _canvasSize.x) * Screen.width;
            float y = (0.5f + _sightPosition.y / _canvasSize.y) * Screen.height;

            return new Vector3(x, y, 0);
        }

        public override Vector3 GetCameraPosition()
        {
            if (_currentCameraFreeRoam == null)
                return Vector3.zero;

            return _currentCameraFreeRoam.transform.position;
        }

        /// <summary>
        /// Every change re-runs the init check, so the first preventer added shuts the navigator
        /// down and removing the last one may start it again.
        /// </summary>
        public override void AddActivationPreventer(object obj)
        {
            _activationPreventer.Add(obj);
            CheckInitOrUninit();
        }

        public override void RemoveActivationPreventer(object obj)
        {
            _activationPreventer.Remove(obj);
            CheckInitOrUninit();
        }

        /// <summary>
        /// Used when the sight is inside the panning band: the sight is snapped back to its clamp
        /// and the camera aims further by the cut-off offset, so the sight stays over roughly the
        /// same world point.
        /// </summary>
        public override void AdjustCameraToCursorPosition()
        {
            if (_currentCameraFreeRoam == null)
                return;

            // Zero penetration means the sight is inside the inner ellipse and no adjustment is
            // needed.
            if (GetEllipsePenetration(_sightPosition) <= 0.0f)
            {
                return;
            }

            ComputeCameraSpeed();

            Vector2 dir = new Vector2(_sightPosition.x, _sightPosition.y) - _ellipseBorderBegin.Position;
            Vector2 normalizedSightPosition = GetSigthClampedPosition(_sightPosition);

            _sightPosition = normalizedSightPosition;
            _sightRoot.localPosition = _sightPosition;

            // The part of the sight offset removed by clamping, in canvas units, converted to a
            // world shift below.
            Vector2 f = dir - normalizedSightPosition;

            Vector3 ideal = _currentCameraFreeRoam.GetCurrentlyAimedPoint();
            ideal += _currentCameraFreeRoam.Camera.transform.right * (f.x * _cameraMoveSpeedCoef.x * _angleAdjustCoef.x);
            ideal += _currentCameraFreeRoam.Camera.transform.up * (f.y * _cameraMoveSpeedCoef.y * _angleAdjustCoef.y);

            _currentCameraFreeRoam.AimAt(ideal);
        }

        /// <summary>
        /// The clamp values are computed before OnPriority so that Initialize and visibility checks
        /// see a valid canvas size; the sight starts at the canvas centre.
        /// </summary>
        public override void InitAtGameModeStart(GamePriorityContext gamePriorityContext)
        {
            ComputeClampValues();
            _sightPosition = new Vector3(0.0f, 0.0f, 0.0f);
            _gamePriorityContext = gamePriorityContext;
            OnPriority();
        }

        /// <summary>
        /// Subscribers are cleared first, so the interactable and activation changes raised by the
        /// later steps reach no listeners.
        /// </summary>
        public override void UnInitAtGameModeStop()
        {
            UninitForGameModeStop();
            UninitCommon();
            UninitForRestart();
        }

        public override bool IsInitialized()
        {
            return _initialized;
        }

        /// <summary>
        /// Reparents the sight under the menu's parent, enables the input asset, raises
        /// ActivationChange(true) and then evaluates visibility.
        /// </summary>
        private void Initialize()
        {
            MenuContextManager.Instance.ContextChange += OnContextChange;
            var gameMode = GameModeManager.Instance.CurrentGameMode;

            RectTransform sigthParent = _sigthParent;

            if (sigthParent != null)
                _sightRoot.SetParent(sigthParent, false);
            else
                Drasario.Common.Logger.LogError("CursorNavigator", "no sigth parent");

            _sightRoot.localPosition = _sightPosition;
            _sightRoot.localScale = new Vector3(1.0f, 1.0f, 1.0f);
            _sightRoot.gameObject.SetActive(true);

            // Update does nothing until both _canUpdate and _initialized are set here.
            _canUpdate = true;

            if (_currentCameraFreeRoam != null)
            {
                _currentCameraFreeRoam.AllowRemoteMoveControl = false;
            }

            if (GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType<CameraHandlerModule>(out var cameraHandlerModule))
            {
                _cameraHandler = cameraHandlerModule.PrefabInstance;
            }

            ComputeClampValues();

            _initialized = true;
            _uiPrimaryMoveActionreference.asset.Enable();

            if (_activationChangeEvent != null)
                _activationChangeEvent(true);

            CheckVisibility();
        }

        /// <summary>
        /// These references feed Initialize and RefreshCanvasSize, so they are set before the
        /// navigator initializes for a menu.
        /// </summary>
        public override void SetMenuInfos(RectTransform sightParent, Canvas sightCanvas)
        {
            _sigthParent = sightParent;
            _sigthCanvas = sightCanvas;
        }

        /// <summary>
        /// Deleting the preventers and dropping the priority flag means the next game mode starts
        /// with no blockers and must be given priority again.
        /// </summary>
        private void UninitForGameModeStop()
        {
            _havePriority = false;

            _moveCameraPreventer.Delete();
            _activationPreventer.Delete();
            _gamepadControlPreventer.Delete();

            _userMovedCursorEvent = null;
            _mustUpdateSelectionEvent = null;
            _activationChangeEvent = null;
            _interactableChangeEvent = null;
        }

        private void UninitCommon()
        {

            _initialized = false;
            _canUpdate = false;

            SetInteractable(false);
            _canvasSize = Vector2.zero;

            if (_currentCameraFreeRoam != null)
            {
                _currentCameraFreeRoam = null;
            }

            if (MenuContextManager.HasInstance)
            {
                MenuContextManager.Instance.ContextChange -= OnContextChange;
            }
        }

        /// <summary>
        /// Returns the sight to its base root at the canvas centre so a later Initialize starts
        /// from a known place.
        /// </summary>
        private void UninitForRestart()
        {
            _sightRoot.SetParent(_cursorBaseRoot, false);
            _sightRoot.localScale = new Vector3(1.0f, 1.0f, 1.0f);
            SetSightLocalPosition(Vector3.zero);

            _initialized = false;
            _canUpdate = false;

            if (_activationChangeEvent != null)
                _activationChangeEvent(false);
        }

        private void SetSightLocalPosition(Vector3 pos)
        {
            _sightPosition = pos;
            _sightRoot.localPosition = _sightPosition;
        }

        /// <summary>
        /// Acts only on a state change: it uninitializes when the cursor may no longer be used and
        /// initializes when it may, so repeated calls do nothing extra.
        /// </summary>
        private void CheckInitOrUninit()
        {
            if (CanUseCursor() == false)
            {
                if (_initialized == true)
                {
                    UninitCommon();
                    UninitForRestart();
                }
            }
            else
            {
                if (_initialized == false)
                    Initialize();
            }

            CheckHighlighterVisibility();
        }

        /// <summary>
        /// Both an empty activation preventer and held priority are needed.
        /// </summary>
        private bool CanUseCursor()
        {
            return _activationPreventer.IsEmpty() && _havePriority;
        }

        protected void Awake()
        {
            _sightRoot.gameObject.SetActive(true);
        }

        /// <summary>
        /// Common teardown runs before subscribers are cleared, so SetInteractable(false) still
        /// notifies current listeners here.
        /// </summary>
        protected void OnDestroy()
        {
            UninitCommon();
            UninitForGameModeStop();


            _ellipseBorderBegin = null;
            _ellipseBorderEnd = null;

            if (_cameraHandler != null)
            {
                _cameraHandler = null;
            }
        }

        /// <summary>
        /// The touch-lock countdown runs even while not interactable, because it is what can bring
        /// the sight back.
        /// </summary>
        protected void Update()
        {
            if (!_canUpdate || !_initialized)
                return;

            CheckTouchUsedActivation();

            if (!_interactable)
                return;

            UpdateCursorAndCamera();
        }

        public void FadeIn(bool allowSighChangePosition)
        {
            _sightFader.alpha = 1.0f;
        }

        public void FadeOut()
        {
            _sightFader.alpha = 0.0f;
        }

        /// <summary>
        /// Visible only in a cursor-navigation context and once the touch lock has run out.
        /// </summary>
        private bool MustBeVisible()
        {
            return IsInCorrectContextOrFocus() && _touchedGripTimer <= 0.0f;
        }

        private void CheckHighlighterVisibility()
        {
            if (!MenuContextManager.HasInstance)
                return;

            if (_initialized)
                IsInCorrectContextOrFocus();
        }

        /// <summary>
        /// The visible branch clears the touch timer and recomputes clamp values, since the canvas
        /// size may have changed while the sight was hidden.
        /// </summary>
        private void CheckVisibility(bool allowSighChangePosition = false)
        {
            if (MustBeVisible())
            {
                FadeIn(allowSighChangePosition);
                SetInteractable(true);
                _touchedGripTimer = 0;
                UpdateSelection();

                ComputeClampValues();
            }
            else
            {
                FadeOut();
                SetInteractable(false);
                UpdateSelection();
            }

            CheckHighlighterVisibility();
        }

        /// <summary>
        /// While the sight is hidden with the touch lock running, the sight returns to the centre
        /// and visibility is rechecked either when the timer expires or as soon as the main input
        /// device reports any activity.
        /// </summary>
        private void CheckTouchUsedActivation()
        {
            if (_currentCameraFreeRoam == null)
                return;

            if (_interactable == false)
            {
                if (_touchedGripTimer > 0.0f)
                {
                    _touchedGripTimer -= Time.deltaTime;

                    if (_touchedGripTimer <= 0.0f)
                    {
                        _touchedGripTimer = 0.0f;
                        SetSightLocalPosition(Vector3.zero);

                        CheckVisibility();
                    }
                    else
                    {
                        InputDevice inputDevice = InputManager.Instance.MainDevice;

                        if (inputDevice != null && OneInputUsed(inputDevice))
                        {
                            _touchedGripTimer = 0.0f;
                            SetSightLocalPosition(Vector3.zero);

                            CheckVisibility();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks every control's magnitude rather than specific buttons and stops at the first one
        /// above 0.05.
        /// </summary>
        private bool OneInputUsed(InputDevice inputDevice)
        {
            bool inputUsed = false;

            // safe use of magnitude instead of specific controls
            for (int i = 0; i < inputDevice.allControls.Count; ++i)
            {
                InputControl control = inputDevice.allControls[i];

                if (control != null && control.magnitude > 0.05f)
                {
                    inputUsed = true;
                    break;
                }
            }

            return inputUsed;
        }

        /// <summary>
        /// Activates or deactivates the sight object and raises InteractableChange on every call,
        /// even when the value does not change.
        /// </summary>
        private void SetInteractable(bool enable)
        {
            _interactable = enable;

            _sightRoot.gameObject.SetActive(_interactable);

            if (_interactableChangeEvent != null)
                _interactableChangeEvent(_interactable);
        }

        /// <summary>
        /// A missing manager counts as not focused; a missing last context counts as focused, and
        /// only a context with IsUsingCursorNavigation false rejects the cursor.
        /// </summary>
        public override bool IsInCorrectContextOrFocus()
        {
            if (!MenuContextManager.HasInstance)
                return false;

            MenuContext context = MenuContextManager.Instance.GetLastContext();

            if (context != null && !context.IsUsingCursorNavigation) return false;

            return true;
        }

        /// <summary>
        /// Camera movement allowed means the outer limit is the inner ellipse; otherwise the base
        /// rectangle applies.
        /// </summary>
        public Vector3 GetSigthClampedPosition(Vector3 position)
        {
            if (_moveCameraPreventer.IsEmpty())
            {
                return ClampPositionToEllispe(position, _ellipseBorderBegin);
            }
            else
            {
                return ClampPositionToBaseScreen(position);
            }
        }

        public override void ForceSightPosition(Vector3 pos)
        {
            SetSightLocalPosition(pos);
            UpdateSelection();
        }

        /// <summary>
        /// Example: with _cursorMaxSpeed 3000 and a curve returning 0.5 at full tilt, the cap is
        /// 1500 canvas units per second.
        /// </summary>
        private float GetMaxAbsSpeedFromStick(Vector2 stick)
        {
            float stickValue = stick.magnitude;

            return _curveCursorMaxSpeedByDelta.Evaluate(stickValue) * _cursorMaxSpeed;
        }

        private float GetAccelerationFromStick(Vector2 stick)
        {
            float stickValue = stick.magnitude;

            return _curveCursorAccelerationByDelta.Evaluate(stickValue) * _cursorMaxAcceleration;
        }

        /// <summary>
        /// Inverse of GetCursorScreenPosition; e.g. x 2880 on a 3840-pixel screen with a 1920
        /// canvas gives (0.75 - 0.5) * 1920 = 480.
        /// </summary>
        public override Vector2 GetCursorPositionFromScreenPoint(Vector3 screenPoint)
        {
            if (Screen.width <= 0 || Screen.height <= 0 || _canvasSize.x <= 0 || _canvasSize.y <= 0)
                return Vector2.zero;

            Vector2 res = new Vector2();
            res.x = ((screenPoint.x / Screen.width) - 0.5f) * _canvasSize.x;
            res.y = ((screenPoint.y / Screen.height) - 0.5f) * _canvasSize.y;

            return res;
        }

        public override float GetPenetrationFromScreenPoint(Vector2 screenPoint)
        {
            Vector2 p = GetCursorPositionFromScreenPoint(screenPoint);

            return GetEllipsePenetration(p);
        }

        private void UpdateCursorAndCamera()
        {
            if (_interactable == false)
                return;

            // The camera counts as moved when its aimed point or distance differs from the
            // previous frame, even with no stick input.
            bool cameraMoved = false;

            if (_currentCameraFreeRoam != null)
            {
                _cameraNewTarget = _currentCameraFreeRoam.GetCurrentlyAimedPoint();
                _cameraNewDistance = _currentCameraFreeRoam.CurrentDistance;
                cameraMoved = (_cameraOldTarget != _cameraNewTarget || _camerOldDistance != _cameraNewDistance) ? true : false;

                _cameraOldTarget = _cameraNewTarget;
                _camerOldDistance = _cameraNewDistance;
            }

            bool canMoveCursor = CanMoveCursor();

            // get new data
            _sightPosition = _sightRoot.localPosition;

            bool canMoveCamera = _moveCameraPreventer.IsEmpty();
            float ellipsPenCoef = GetEllipsePenetration(_sightPosition);

            Vector2 stickValue = _uiPrimaryMoveActionreference.action.ReadValue<Vector2>();
            Vector2 normalizedStickValue = stickValue.normalized;
            Vector2 sightVelocityVector = new Vector2();

            if (canMoveCursor)
            {
                float maxAbsSpeedFromStick = GetMaxAbsSpeedFromStick(stickValue);
                float accelerationFromStick = GetAccelerationFromStick(stickValue);

                // The speed grows by the curve acceleration each frame and is capped by the curve
                // speed for the current tilt; if the speed curve yields zero at zero tilt,
                // releasing the stick drops the speed to zero.
                _sightVelocity += accelerationFromStick * Time.deltaTime;
                _sightVelocity = Mathf.Clamp(_sightVelocity, 0.0f, maxAbsSpeedFromStick);

                sightVelocityVector = normalizedStickValue * _sightVelocity;

                // Only upward motion is scaled by the position coefficient, which
                // ComputeCursorPosCameraSpeedCoef keeps at or below 1.
                if (normalizedStickValue.y > 0.0f)
                    sightVelocityVector.y *= _cursorPosCameraSpeedCoef.y;
            }
            else
            {
                _sightVelocity = 0.0f;
            }

            // Unit direction from the shared ellipse centre to the sight, used both as the camera
            // push direction and for the spring pull.
            Vector2 normalizedSightPosition = new Vector2(_sightPosition.x, _sightPosition.y) - _ellipseBorderBegin.Position;
            normalizedSightPosition.Normalize();

            if (canMoveCamera)
            {
                _cameraVelocity = ComputeCameraVelocity(ellipsPenCoef, normalizedSightPosition, sightVelocityVector, _cursorMaxSpeed);
            }
            else
            {
                _cameraVelocity = Vector2.zero;
            }

            if (canMoveCursor)
            {
                // Camera velocity is passed by reference, but this method's default implementation
                // only reads it.
                bool hasMoved = MoveAndClampCursorPosition(canMoveCamera, ref _sightPosition, ref sightVelocityVector, ref _cameraVelocity, normalizedSightPosition, _ellipseBorderEnd, ellipsPenCoef);

                if (_userMovedCursorEvent != null && hasMoved) _userMovedCursorEvent();
            }

            if (canMoveCamera)
                UpdateCameraMove(_cameraVelocity);
            else
            {
                ComputeCameraSpeed();
            }

            _sightRoot.localPosition = _sightPosition;

            // Selection is refreshed only when the sight had velocity or the camera moved, not on
            // idle frames.
            if (sightVelocityVector.x != 0.0f || sightVelocityVector.y != 0.0f || cameraMoved)
            {
                UpdateSelection();
            }
        }
        private bool CanMoveCursor()
        {
            return _gamepadControlPreventer.IsEmpty();
        }

        /// <summary>
        /// Steps velocity toward the target by at most acceleration * deltaTime; e.g. from (0, 0)
        /// toward (100, 0) with acceleration 1000 and a 0.016 s frame gives (16, 0), and a gap
        /// smaller than the step snaps to the target.
        /// </summary>
        private static Vector2 TargetVelocity(Vector2 velocity, Vector2 targetVelocity, float acceleration)
        {
            Vector2 diff = targetVelocity - velocity;
            float diffMagn = diff.magnitude;

            if (diffMagn <= 0.0f)
                return velocity;

            diff.Normalize();
            float accell = acceleration * Time.deltaTime;

            if (diffMagn <= accell)
                return targetVelocity;

            return velocity + diff * accell;
        }

        /// <summary>
        /// True on or beyond any edge of the padding rectangle.
        /// </summary>
        private bool IsCursorInBorder(Vector3 pos)
        {
            return (pos.x <= _clampValuesPadding.left || pos.x >= _clampValuesPadding.right || pos.y <= _clampValuesPadding.bottom || pos.y >= _clampValuesPadding.top);
        }

        /// <summary>
        /// True on or beyond any edge of the padding rectangle inset by the move margin, meaning
        /// the rectangular counterpart of the panning band.
        /// </summary>
        private bool IsCursorInCameraZone(Vector3 pos)
        {
            return (pos.x <= (_clampValuesPadding.left + _sreenMoveMargin.x) || pos.x >= (_clampValuesPadding.right - _sreenMoveMargin.x) || pos.y <= (_clampValuesPadding.bottom + _sreenMoveMargin.y) || pos.y >= (_clampValuesPadding.top - _sreenMoveMargin.y));
        }

        private Vector3 ClampPositionToPadding(Vector3 pos)
        {
            pos.x = Mathf.Clamp(pos.x, _clampValuesPadding.left, _clampValuesPadding.right);
            pos.y = Mathf.Clamp(pos.y, _clampValuesPadding.bottom, _clampValuesPadding.top);

            return pos;
        }

        protected Vector3 ClampPositionToBaseScreen(Vector3 pos)
        {
            pos.x = Mathf.Clamp(pos.x, _clampValuesBase.left, _clampValuesBase.right);
            pos.y = Mathf.Clamp(pos.y, _clampValuesBase.bottom, _clampValuesBase.top);

            return pos;
        }

        /// <summary>
        /// Returns 0 inside the inner ellipse and grows linearly along the ray from the centre,
        /// reaching 1 at the outer ellipse and exceeding 1 beyond it; e.g. inner radius 720, outer
        /// 920 and distance 820 give (820 - 720) / 200 = 0.5.
        /// </summary>
        protected virtual float GetEllipsePenetration(Vector2 position)
        {
            Vector2 dir = position - _ellipseBorderBegin.Position;
            float distance = dir.magnitude;
            float outerRadius = _ellipseBorderBegin.GetRadiusFromPoint(position);
            
            // A non-positive radius, such as when the inner ellipse has collapsed, also yields
            // zero penetration.
            if (outerRadius <= 0.0f || outerRadius > distance)
            {
                return 0.0f;
            }

            float innerRadius = _ellipseBorderEnd.GetRadiusFromPoint(position) - outerRadius;

            // When the outer ellipse is not wider than the inner one in this direction, any point
            // past the inner one counts as fully penetrated.
            if (innerRadius <= 0.0f)
            {
                return 1.0f;
            }

            return (distance - outerRadius) / (innerRadius);
        }

        /// <summary>
        /// return the clamped position.
        /// </summary>
        protected virtual Vector3 ClampPositionToEllispe(Vector3 position, Ellipse ellipse)
        {
            Vector2 positionXY = new Vector2(position.x, position.y);
            Vector2 dir = positionXY - ellipse.Position;
            float distance = dir.magnitude;
            // A point inside the ellipse is returned unchanged except that z becomes 0; a point
            // outside is pulled back along the ray from the centre onto the ellipse.
            float outerRadius = ellipse.GetRadiusFromPoint(positionXY);

            if (outerRadius <= 0.0f || outerRadius > distance)
            {
                return positionXY;
            }

            position = ellipse.Position + dir.normalized * outerRadius;

            return position;
        }

        /// <summary>
        /// Skipped while the main camera frame is blending, so listeners are not asked to re-pick a
        /// target mid-transition.
        /// </summary>
        public override void UpdateSelection()
        {
            if (CameraManager.Instance.GetMainFrame().IsBlending)
                return;

            if (_mustUpdateSelectionEvent != null)
                _mustUpdateSelectionEvent();
        }

        /// <summary>
        /// Converts a canvas-unit velocity to a per-frame world shift along the camera's right and
        /// up axes and aims at the shifted point.
        /// </summary>
        private void UpdateCameraMove(Vector2 cameraVelocity)
        {
            if (_currentCameraFreeRoam == null)
                return;

            if (Mathf.Abs(cameraVelocity.x) < _cameraMinVelocityForMove && Mathf.Abs(cameraVelocity.y) < _cameraMinVelocityForMove)
                return;

            ComputeCameraSpeed();

            Vector3 ideal = _currentCameraFreeRoam.GetCurrentlyAimedPoint();
            ideal += _currentCameraFreeRoam.Camera.transform.right * (cameraVelocity.x * Time.deltaTime * _cameraMoveSpeedCoef.x * _angleAdjustCoef.x);
            ideal += _currentCameraFreeRoam.Camera.transform.up * (cameraVelocity.y * Time.deltaTime * _cameraMoveSpeedCoef.y * _angleAdjustCoef.y);

            _currentCameraFreeRoam.AimAt(ideal);
        }

        /// <summary>
        /// Projects the hit normal onto two vertical planes and measures each against
        /// Vector2.right; a flat floor with normal (0, 1, 0) gives angles of 0 and 0.
        /// </summary>
        private static Vector2 GetSurfaceAngle(CameraFreeRoam cameraFreeRoam, Vector3 direction)
        {
            RaycastHit raycastHit = cameraFreeRoam.GetRaycastAgainstAimCollider(cameraFreeRoam.transform.position, direction);

            Vector2 ground = new Vector2(raycastHit.normal.y, raycastHit.normal.x);
            Vector2 side = new Vector2(raycastHit.normal.y, raycastHit.normal.z);

            ground.Normalize();
            side.Normalize();

            return new Vector2(Vector2Extensions.GetSignedAngle(ground, Vector2.right), Vector2Extensions.GetSignedAngle(side, Vector2.right));
        }

        private void RefreshCanvasSize()
        {
            RectTransform canvasTransform = _sigthCanvas.GetComponent<RectTransform>();

            _canvasSize.x = canvasTransform.sizeDelta.x;
            _canvasSize.y = canvasTransform.sizeDelta.y;
        }

        /// <summary>
        /// Projects the point one world unit right and up of the aimed point, converts its screen
        /// offset from the centre to canvas units and inverts it; e.g. a projection at (1060, 640)
        /// on a 1920x1080 screen and canvas gives 100 canvas units, so 0.01 world units per canvas
        /// unit.
        /// </summary>
        private void ComputeCameraSpeed()
        {
            if (_currentCameraFreeRoam == null)
                return;

            if (Screen.width <= 0 || Screen.height <= 0)
                return;

            Vector3 point = _currentCameraFreeRoam.GetCurrentlyAimedPoint() + _currentCameraFreeRoam.Camera.transform.right + _currentCameraFreeRoam.Camera.transform.up;
            _cameraMoveSpeedCoef = _currentCameraFreeRoam.Camera.WorldToScreenPoint(point);

            // Raw screen coordinates of zero stop the update and keep the previous coefficients.
            if (_cameraMoveSpeedCoef.x == 0 || _cameraMoveSpeedCoef.y == 0)
                return;

            if (_canvasSize == Vector2.zero)
                RefreshCanvasSize();

            _cameraMoveSpeedCoef.x = ((_cameraMoveSpeedCoef.x / Screen.width) - 0.5f) * _canvasSize.x;
            _cameraMoveSpeedCoef.y = ((_cameraMoveSpeedCoef.y / Screen.height) - 0.5f) * _canvasSize.y;

            _cameraMoveSpeedCoef.x = 1.0f / _cameraMoveSpeedCoef.x;
            _cameraMoveSpeedCoef.y = 1.0f / _cameraMoveSpeedCoef.y;

            if (_adaptSpeedWithCursorPos)
            {
                ComputeCursorPosCameraSpeedCoef();
            }
            else
            {
                _cursorPosCameraSpeedCoef.x = 1.0f;
                _cursorPosCameraSpeedCoef.y = 1.0f;
            }

            if (!_adaptSpeedWithPitch && !_adaptSpeedWithSurface)
            {
                _angleAdjustCoef.x = 1.0f;
                _angleAdjustCoef.y = 1.0f;
                return;
            }

            // Starting at 90 degrees makes each sine 1 when no adaptation alters the angle; with
            // pitch adaptation a pitch of 30 gives a y factor of sin 30 = 0.5.
            float deltaOrthogonalAngle = 90.0f;
            float deltaHorizontalRefAngle = 90.0f;

            if (_adaptSpeedWithPitch)
            {
                deltaHorizontalRefAngle = _currentCameraFreeRoam.GetPitchForDistance(_currentCameraFreeRoam.CurrentDistance);
            }

            if (_adaptSpeedWithSurface)
            {
                // This direction is built from the coefficients that existed before this call.
                Vector3 aimAtDir = GetCursorAimedDirection();
                Vector2 sufraceAngles = GetSurfaceAngle(_currentCameraFreeRoam, aimAtDir);
                deltaOrthogonalAngle += sufraceAngles.x;
                deltaHorizontalRefAngle += sufraceAngles.y;
            }

            _angleAdjustCoef.x = Mathf.Abs((float)Math.Sin(deltaOrthogonalAngle * Mathf.Deg2Rad));
            _angleAdjustCoef.y = Mathf.Abs((float)Math.Sin(deltaHorizontalRefAngle * Mathf.Deg2Rad));
        }

        /// <summary>
        /// Models the camera from the side at its height above the aimed point and compares the
        /// ground span covered by 10 canvas units near the centre with the span at the sight's
        /// current height.
        /// </summary>
        private void ComputeCursorPosCameraSpeedCoef()
        {
            if (_currentCameraFreeRoam == null)
                return;

            if (_cameraMoveSpeedCoef.x == 0 && _cameraMoveSpeedCoef.y == 0)
            {
                _cursorPosCameraSpeedCoef.x = 1;
                _cursorPosCameraSpeedCoef.y = 1;
                return;
            }

            float deltaTestInPixel = 10.0f;

            Vector3 aimedPoint = _currentCameraFreeRoam.GetCurrentlyAimedPoint();
            float cameraHeight = Mathf.Abs(_currentCameraFreeRoam.transform.position.y - aimedPoint.y);
            float cameraPitch = 90.0f - _currentCameraFreeRoam.GetPitchForDistance(_currentCameraFreeRoam.CurrentDistance);
            float init = Mathf.Tan(cameraPitch * Mathf.Deg2Rad) * cameraHeight;

            Vector2 dirRef = Vector2.down;
            dirRef = dirRef.Rotate((cameraPitch + 90.0f) * Mathf.Deg2Rad);

            Vector2 basePos1 = new Vector2(init, 0.0f);
            Vector2 basePos2 = basePos1 + (dirRef * deltaTestInPixel * _cameraMoveSpeedCoef.y);

            Vector2 currentPos1 = basePos1 + (dirRef * _sightPosition.y * _cameraMoveSpeedCoef.y);
            Vector2 currentPos2 = basePos1 + (dirRef * (_sightPosition.y + deltaTestInPixel) * _cameraMoveSpeedCoef.y);

            _cursorPosCameraSpeedCoef.x = 1.0f;
            // Only the vertical coefficient is adjusted; the horizontal one stays 1.
            _cursorPosCameraSpeedCoef.y = GetCoef(cameraHeight, basePos1, basePos2, currentPos1, currentPos2);
        }

        /// <summary>
        /// Measures angles from the camera at (0, cameraHeight) relative to straight down, converts
        /// them to ground distances with tan * height, and divides the span at the current position
        /// by the span at the base.
        /// </summary>
        private float GetCoef(float cameraHeight, Vector2 basePos1, Vector2 basePos2, Vector2 currentPos1, Vector2 currentPos2)
        {
            Vector2 origin = new Vector2(0.0f, cameraHeight);
            float delta = Vector2Extensions.GetSignedAngle(Vector2.down, (basePos2 - origin).normalized);
            if (delta == 0.0f)
            {
                return 1.0f;
            }

            float deltaPitch1 = Vector2Extensions.GetSignedAngle(Vector2.down, (currentPos1 - origin).normalized);
            float deltaPitch2 = Vector2Extensions.GetSignedAngle(Vector2.down, (currentPos2 - origin).normalized);

            float oldPitchDelta = Mathf.Abs((Mathf.Tan(delta * Mathf.Deg2Rad) * cameraHeight) - Mathf.Abs(basePos1.x - origin.x));
            if (oldPitchDelta <= 0.0f)
            {
                return 1.0f;
            }

            float coeff = Mathf.Abs(Mathf.Tan(deltaPitch2 * Mathf.Deg2Rad) * cameraHeight - Mathf.Tan(deltaPitch1 * Mathf.Deg2Rad) * cameraHeight) / oldPitchDelta;

            // Spans no wider than the base leave speed unchanged; a span twice as wide gives 0.5,
            // so the result never exceeds 1.
            if (coeff <= 1.0f)
                return 1.0f;

            return 1.0f / coeff;
        }

        /// <summary>
        /// Return if position has moved
        /// </summary>
        protected virtual bool MoveAndClampCursorPosition(bool canMoveCamera, ref Vector3 position, ref Vector2 sightVelocityVector, ref Vector2 camVelocityVector, Vector3 normalizedSightPosition, Ellipse ellipse, float ellipsPenCoef)
        {
            float x = 0;
            float y = 0;

            if (_useSpring)
            {
                x = (sightVelocityVector.x * Time.deltaTime) - normalizedSightPosition.x * ellipsPenCoef * _cursorMaxSpeed * Time.deltaTime;
                y = (sightVelocityVector.y * Time.deltaTime) - normalizedSightPosition.y * ellipsPenCoef * _cursorMaxSpeed * Time.deltaTime;
            }
            else
            {
                // Subtracting the camera velocity makes the sight drift back toward the centre
                // while the camera pans; e.g. no stick, camera velocity (1500, 0) and a 0.02 s
                // frame move the sight by -30 on x.
                x = (sightVelocityVector.x - camVelocityVector.x) * Time.deltaTime;
                y = (sightVelocityVector.y - camVelocityVector.y * _cursorPosCameraSpeedCoef.y) * Time.deltaTime;
            }

            position.x = position.x + x;
            position.y = position.y + y;

            if (canMoveCamera)
                position = ClampPositionToEllispe(position, ellipse);
            else
                position = ClampPositionToBaseScreen(position);

            // Reports motion from the computed offset, so it returns true even when clamping
            // cancels the move.
            return x != 0 || y != 0;
        }

        /// <summary>
        /// Inside the inner ellipse the camera stays still; in the band the speed scales with
        /// penetration, e.g. 0.5 toward (1, 0) with max speed 3000 gives (1500, 0), and
        /// Vector2.Lerp clamps penetration above 1 to full speed.
        /// </summary>
        protected virtual Vector2 ComputeCameraVelocity(float ellipsPenCoef, Vector3 normalizedSightPosition, Vector2 sightVelocityVector, float cursorMaxSpeed)
        {
            if (ellipsPenCoef > 0.0f)
            {
                Vector2 camSwitchSpeed = normalizedSightPosition * cursorMaxSpeed;
                return Vector2.Lerp(Vector2.zero, camSwitchSpeed, ellipsPenCoef);
            }
            
            return Vector2.zero;
        }

        private void DebugUpdatePaddingAndMarginDraw()
        {
        }
    }
}
