/*
 * Runs a camera rig around a target that switches between user-controlled freelook and an idle
 * show of dolly cameras. On enable it registers with the camera manager's main frame, waiting for
 * the manager to load if needed, switches to itself and starts an inactivity countdown. When the
 * countdown runs out, the show cycles through the dollies one after another, hiding each switch
 * behind a canvas cross-fade when a fader is set. Touch or gamepad input stops the show and gives
 * the freelook axes a drag speed scaled by zoom; releasing the input restarts the countdown.
 * Registered preventers stop freelook from being re-enabled or dragged.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Inputs;
using Drasario.Common.Tools;
using Drasario.CoreUI.Fader;
using Drasario.Game.Camera;
using Cinemachine;
using Drasario.Racing.Vehicle;

namespace Drasario.Racing.Camera
{
    public class ShowCarCameraRig : ICameraModule, ICamTouchControl, ICamGamepadControl
    {
        [Header("Dollies")]
        [SerializeField]
        private float _inactivityTimeToStartShow = 10f;
        [SerializeField]
        private GameObject _dolliesRoot = null;
        [SerializeField]
        private List<DollyCam> _dollyCams = null;
        [SerializeField]
        private Transform _target = null;
        [SerializeField]
        private CinemachineBlendDefinition.Style _showTransitionStyle;

        [Header("Free Look")]
        [SerializeField]
        private CinemachineFreeLook _freeLook = null;
        [SerializeField]
        private Vector2 _touchSensitivity = new Vector2(15.0f, 15.0f);
        [SerializeField]
        private Vector2 _gamepadSensitivity = new Vector2(1.0f, 1.0f);
        [SerializeField]
        private Vector2 _rotationSpeed = new Vector2(3.0f, 2.0f);
        [SerializeField]
        private float _rotationSpeedFactorOnMaxZoom = 0.3f;

        [Header("Zoom")]
        [SerializeField]
        private CinemachineCameraOffset _offsetter = null;
        [SerializeField, MinMax(0.0f, 10.0f)]
        private Vector2 _zoomMinMax = new Vector2(0.1f, 5.0f);
        [SerializeField]
        private float _defaultZoomOffset = 1.5f;
        /// <summary>
        /// AddZoomOffset divides pinch and zoom deltas by this; because it is negative, a positive
        /// delta shrinks the offset.
        /// </summary>
        [SerializeField]
        private float _offsetForce = -300.0f;
        [SerializeField]
        private VehicleCameraCollider _vehicleCameraCollider = null;
        /// <summary>
        /// Zoom offsets that map to 0..1 for the collider radius; offsets outside this range clamp
        /// to its ends.
        /// </summary>
        [SerializeField, MinMax(0.0f, 10.0f)]
        private Vector2 _colliderSizeZoomRange = new Vector2(0.5f, 1.3f);

        [Header("Fader")]
        [SerializeField]
        private CanvasFader _fader = null;
        [SerializeField]
        private float _crossFadeDuration = 0.5f;

        private Coroutine _waitShowCoroutine;
        private CameraManagerFrame _frame;
        private DollyCam _currentDollyCam = null;
        private int _currentDollyCamIndex;
        private float _currentZoomOffset = 1.5f;
        /// <summary>
        /// Zoom position in 0..1 across _zoomMinMax, 0 at the closest offset; StartDrag scales
        /// rotation speed by it.
        /// </summary>
        private float _zoomOffsetRatio = 1.0f;
        private bool _isGamepadMoving = false;
        private Vector2 _lastGamepadMove = Vector2.zero;
        /// <summary>
        /// Objects currently blocking freelook; while any are present, EnableFreeLook and StartDrag
        /// return early.
        /// </summary>
        private Preventer<object> _freelookPreventer = new Preventer<object>();

        public VehicleCameraCollider VehicleCameraCollider { get { return _vehicleCameraCollider; } }
        public Vector2 DragSensitivity { get { return _touchSensitivity; } }
        public Vector2 GamepadSensitivity { get { return _gamepadSensitivity; } }

        private System.Action _showStartedEvent;
        public event System.Action ShowStarted
        {
            // Removing before adding keeps a handler from being subscribed twice, so each
            // subscriber is called once per show start.
            add
            {
                _showStartedEvent -= value;
                _showStartedEvent += value;
            }
            remove
            {
                _showStartedEvent -= value;
            }
        }

        private System.Action _showStoppedEvent;
        public event System.Action ShowStopped
        {
            add
            {
                _showStoppedEvent -= value;
                _showStoppedEvent += value;
            }
            remove
            {
                _showStoppedEvent -= value;
            }
        }

        protected void Start()
        {
            InitializeCameraRig();
        }

        /// <summary>
        /// Detaches both fader handlers, the frame registration and the manager-loaded callback,
        /// then deletes the preventer set.
        /// </summary>
        protected void OnDestroy()
        {
            if (_fader != null)
            {
                _fader.MidCrossFadeEvent -= SwitchDollyOnMidCrossFade;
                _fader.MidCrossFadeEvent -= StopDollyOnMidCrossFade;
            }
            UnregisterCameraModule();
            _target = null;
            _dolliesRoot = null;
            _dollyCams = null;
            _freeLook = null;
            _fader = null;
            _currentDollyCam = null;
            if (CameraManager.HasInstance)
            {
                CameraManager.ManagerLoaded -= OnCameraManagerLoaded;
            }
            if (_freelookPreventer != null)
            {
                _freelookPreventer.Delete();
                _freelookPreventer = null;
            }
            _frame = null;
        }

        protected void OnEnable()
        {
            StopDollySequence();
            DisableFreeLook();
            if (!CameraManager.HasInstance)
            {
                // With no manager yet, registration waits for ManagerLoaded, and that handler
                // unsubscribes itself before registering.
                CameraManager.ManagerLoaded += OnCameraManagerLoaded;
                return;
            }
            RegisterAndSwitch();
        }

        protected void OnDisable()
        {
            EnableFreeLook();
        }

        private void OnCameraManagerLoaded(CameraManager cameraManager)
        {
            CameraManager.ManagerLoaded -= OnCameraManagerLoaded;
            RegisterAndSwitch();
        }

        private void RegisterAndSwitch()
        {
            RegisterCameraModule("Main Frame", false);
            if (_frame != null)
            {
                _frame.TrySwitchToModule(this);
            }
        }

        public override void RegisterCameraModule(string frameTag = "Main Frame", bool createIfNew = false)
        {
            if (CameraManager.HasInstance)
            {
                // GetFrame may create the frame when createIfNew is true. The frame is kept for
                // switching, the transition style and later removal.
                _frame = CameraManager.Instance.GetFrame(frameTag, createIfNew);
                _frame.TryAddCameraModule(this);
            }
        }

        public override void UnregisterCameraModule()
        {
            if (CameraManager.HasInstance && _frame != null)
            {
                _frame.TryRemoveCameraModule(this);
            }
        }

        public void InitializeCameraRig()
        {
            InitializeDollies();
            InitializeFreeLook();
            SetZoomOffset(_defaultZoomOffset);
        }

        public void AddFreeLookPreventer(object obj)
        {
            // Only the first preventer stops dragging and restarts the inactivity countdown; later
            // ones just join the set. Removing a preventer does not re-enable freelook.
            bool isFirstPreventer = _freelookPreventer.IsEmpty();
            _freelookPreventer.Add(obj);
            if (isFirstPreventer)
            {
                StopDrag();
                DisableFreeLook();
            }
        }

        public void RemoveFreeLookPreventer(object obj)
        {
            if (_freelookPreventer != null)
            {
                _freelookPreventer.Remove(obj);
            }
        }

        IEnumerator WaitForShowToBegin()
        {
            float startShowIn = _inactivityTimeToStartShow;
            // Yields once per frame and subtracts that frame's time; stopping the coroutine from
            // EnableFreeLook or DisableFreeLook cancels the show.
            while (startShowIn > 0.0f)
            {
                startShowIn -= Time.deltaTime;
                yield return null;
            }
            StartShow();
        }

        public void StartShow()
        {
            StartDollySequence();
            if (Utils.IsActionValid(ref _showStartedEvent))
            {
                _showStartedEvent();
            }
        }

        public void StopShow()
        {
            // EnableFreeLook does nothing while a preventer is present, but ShowStopped still
            // fires.
            EnableFreeLook();
            if (Utils.IsActionValid(ref _showStoppedEvent))
            {
                _showStoppedEvent();
            }
        }

        protected void InitializeDollies()
        {
            // With no dollies, the current dolly stays null and the root is left in whatever state
            // it is in.
            if (_dollyCams == null || _dollyCams.Count <= 0)
            {
                return;
            }
            foreach (DollyCam dollyCam in _dollyCams)
            {
                dollyCam.Initialize();
                dollyCam.LookAt = _target;
                // Each dolly reports reaching its end to OnDollyReachTrigger, which moves the show
                // on to the next dolly.
                dollyCam.DollyReachedEndEvent += OnDollyReachTrigger;
            }
            // _currentDollyCamIndex starts at 0, so dolly 0 is current before any show, and the
            // first switch advances to index 1 when there are several dollies.
            _currentDollyCam = _dollyCams[_currentDollyCamIndex];
            _dolliesRoot.SetActive(false);
        }

        public void StartDollySequence()
        {
            StopDrag();
            if (_fader != null)
            {
                // Both mid-fade handlers are removed and only the switch handler is added back.
                // Each cross-fade midpoint then advances the dolly once, and any pending stop is
                // cancelled.
                _fader.MidCrossFadeEvent -= StopDollyOnMidCrossFade;
                _fader.MidCrossFadeEvent -= SwitchDollyOnMidCrossFade;
                _fader.MidCrossFadeEvent += SwitchDollyOnMidCrossFade;
            }
            _dolliesRoot.SetActive(true);

            if (_fader != null)
            {
                _fader.CrossFade(_crossFadeDuration);
            }
        }

        public void StopDollySequence()
        {
            // An inactive root with a known dolly only needs that dolly reset. An active root is
            // faded out and turned off at the fade midpoint, or at once when there is no fader.
            if (!_dolliesRoot.activeSelf && _currentDollyCam != null)
            {
                _currentDollyCam.Reset();
                _dolliesRoot.SetActive(false);
            }
            else if (_dolliesRoot.activeSelf)
            {
                if (_fader != null)
                {
                    _fader.MidCrossFadeEvent -= SwitchDollyOnMidCrossFade;
                    _fader.MidCrossFadeEvent -= StopDollyOnMidCrossFade;
                    _fader.MidCrossFadeEvent += StopDollyOnMidCrossFade;
                    // The stop fade always lasts half a second rather than _crossFadeDuration.
                    _fader.CrossFade(0.5f);
                }
                else
                {
                    _dolliesRoot.SetActive(false);
                }
            }
        }

        protected void StartDolly(DollyCam dollyCam)
        {
            if (dollyCam == null)
            {
                Drasario.Common.Logger.LogError(GetType().Name, "unable to start dolly, dolly is null, Abort!");
                return;
            }
            _currentDollyCam = dollyCam;
            _currentDollyCam.Enable();
        }

        protected void SwitchDolly()
        {
            if (_frame != null)
            {
                // The show's blend style is set on the frame before every switch.
                _frame.SetCinemachineTransitionStyle(_showTransitionStyle);
            }

            if (_currentDollyCam != null)
            {
                _currentDollyCam.Reset();
                _currentDollyCam.Disable();
                // Indices wrap: with three dollies, index 2 advances to 0. The finished dolly is
                // reset and disabled before the next one is enabled.
                _currentDollyCamIndex = (_currentDollyCamIndex + 1) % _dollyCams.Count;
            }
            else
            {
                _currentDollyCamIndex = 0;
            }
            DollyCam dollyCam = _dollyCams[_currentDollyCamIndex];
            StartDolly(dollyCam);
        }

        protected void SwitchDollyOnMidCrossFade()
        {
            SwitchDolly();
        }

        protected void OnDollyReachTrigger()
        {
            // With a fader, the switch happens at the cross-fade midpoint through
            // SwitchDollyOnMidCrossFade, which StartDollySequence subscribed; without a fader it
            // happens at once.
            if (_fader != null)
            {
                _fader.CrossFade(_crossFadeDuration);
            }
            else
            {
                SwitchDolly();
            }
        }

        protected void StopDollyOnMidCrossFade()
        {
            if (_fader != null)
            {
                // Unsubscribes itself so each StopDollySequence turns the root off only once.
                _fader.MidCrossFadeEvent -= StopDollyOnMidCrossFade;
            }
            _dolliesRoot.SetActive(false);
        }

        protected void InitializeFreeLook()
        {
            StopDrag();
            if (_freeLook != null)
            {
                // The freelook orbits and follows the same target the dollies look at.
                _freeLook.LookAt = _target;
                _freeLook.Follow = _target;
            }
        }

        public void EnableFreeLook()
        {
            if (!_freelookPreventer.IsEmpty())
            {
                return;
            }
            if (_waitShowCoroutine != null)
            {
                StopCoroutine(_waitShowCoroutine);
                _waitShowCoroutine = null;
            }
            StopDollySequence();
        }

        public void DisableFreeLook()
        {
            // Coroutines can only start on an active object, so an inactive rig neither restarts
            // the countdown nor changes the drag speed.
            if (gameObject.activeInHierarchy)
            {
                if (_waitShowCoroutine != null)
                {
                    StopCoroutine(_waitShowCoroutine);
                    _waitShowCoroutine = null;
                }
                // Any earlier countdown is stopped first, so only one runs and the idle time
                // restarts from its full value.
                _waitShowCoroutine = StartCoroutine(WaitForShowToBegin());
                StopDrag();
            }
        }

        public void StartDrag()
        {
            if (!_freelookPreventer.IsEmpty())
            {
                return;
            }
            if (_freeLook != null)
            {
                // Example: at zoom ratio 0.5 the factor is Lerp(0.3, 1, 0.5) = 0.65, so the
                // default speed (3, 2) becomes (1.95, 1.3); at the closest zoom the factor is 0.3.
                SetDragSpeed(_rotationSpeed * Mathf.Lerp(_rotationSpeedFactorOnMaxZoom, 1.0f, _zoomOffsetRatio));
            }
        }

        public void StopDrag()
        {
            if (_freeLook != null)
            {
                // A max speed of zero on both axes stops the freelook from turning with input.
                SetDragSpeed(Vector2.zero);
            }
        }

        public void SetDragSpeed(Vector2 dragSpeed)
        {
            if (_freeLook != null)
            {
                _freeLook.m_XAxis.m_MaxSpeed = dragSpeed.x;
                _freeLook.m_YAxis.m_MaxSpeed = dragSpeed.y;
            }
        }

        public void HandlePointerDown()
        {
            StopShow();
            StartDrag();
        }

        public void HandlePointerUp()
        {
            DisableFreeLook();
        }

        public void HandleStartPinch()
        {
            DisableFreeLook();
        }

        public void HandlePinch(float delta)
        {
            AddZoomOffset(delta);
        }

        public void AddZoomOffset(float zoomOffset)
        {
            if (_offsetForce == 0)
            {
                return;
            }
            // SetZoomOffset clamps the sum, so input pushed past a limit does not build up.
            // Example: offset 1.5 with delta 60 and force -300 becomes 1.5 - 0.2 = 1.3.
            _currentZoomOffset += zoomOffset / _offsetForce;
            SetZoomOffset(_currentZoomOffset);
        }

        protected void SetZoomOffset(float zoomOffset)
        {
            _currentZoomOffset = Mathf.Clamp(zoomOffset, _zoomMinMax.x, _zoomMinMax.y);
            // Both InverseLerp calls get the unclamped argument, but InverseLerp clamps its result
            // to 0..1. With limits 0.1..5, an offset of 2.55 gives a ratio of 0.5.
            _zoomOffsetRatio = Mathf.InverseLerp(_zoomMinMax.x, _zoomMinMax.y, zoomOffset);
            // A negative z pulls the camera back from the target by the current offset.
            _offsetter.m_Offset.z = -_currentZoomOffset;
            float normalizedOffset = Mathf.InverseLerp(_colliderSizeZoomRange.x, _colliderSizeZoomRange.y, zoomOffset);
            // Example: offset 0.9 gives (0.9 - 0.5) / 0.8 = 0.5, and any offset at or above 1.3
            // gives 1.
            _vehicleCameraCollider.SetRadiusOffset(normalizedOffset);
        }

        public void HandleMove(Vector2 moveVector)
        {
            // Only the first move of a gamepad gesture stops the show and starts dragging; later
            // moves just record the vector.
            if (!_isGamepadMoving)
            {
                _isGamepadMoving = true;
                StopShow();
                StartDrag();
            }
            _lastGamepadMove = moveVector;
        }

        public void HandleMoveStop()
        {
            _isGamepadMoving = false;
            _lastGamepadMove = Vector2.zero;
            DisableFreeLook();
        }

        public void HandleZoom(float delta)
        {
            AddZoomOffset(delta);
        }

        public Vector2 GetCurrentGamepadMovement()
        {
            // Reports no movement without an input manager or a main device, even when a vector
            // was recorded.
            if (!IInputManager.HasInstance)
            {
                return Vector2.zero;
            }
            if (!IInputManager.Instance.HasMainDevice)
            {
                return Vector2.zero;
            }
            return _lastGamepadMove;
        }
    }
}
