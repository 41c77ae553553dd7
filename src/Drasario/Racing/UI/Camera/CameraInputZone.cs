/*
 * Turns touch, pinch and gamepad stick input into camera control for the active camera module of
 * the main camera frame. Once the CameraManager exists, either immediately or after its
 * ManagerLoaded event, it subscribes to the main frame and picks the first active module that
 * supports touch control, taking drag and gamepad sensitivities from it. Start installs a delegate
 * as Cinemachine's global input-axis source, which answers the "Mouse X" and "Mouse Y" axes from
 * the first finger's drag or the stick. Start also creates a Pincher that Update advances each
 * frame and whose pinches are forwarded when enabled. Touch began and ended events become pointer
 * down and up calls.
 */
using Cinemachine;
using Drasario.Core.Inputs;
using Drasario.Game.Camera;
using Drasario.Racing.Camera;
using UnityEngine;

namespace Drasario.Racing.UI.Camera
{
    using ICameraManager = Common.IGenericManager<CameraManager>;
    using TouchDeviceManager = Core.Inputs.TouchDeviceInputManager;

    public sealed class CameraInputZone : MonoBehaviour
    {
        /// <summary>
        /// Per-axis lower bound for the drag divisor: UpdateDragSensitivity keeps the larger of
        /// this and the module's own value.
        /// </summary>
        [SerializeField]
        private float _maxSensibilityX = 1f;

        [SerializeField]
        private float _maxSensibilityY = 1f;

        /// <summary>
        /// When false, OnPinch ignores every pinch.
        /// </summary>
        [SerializeField]
        private bool _canUsePincher = false;

        private Vector2 _dragOffset = Vector2.zero;
        /// <summary>
        /// The touch delta is divided by this, so larger values mean slower rotation. It stays (1,
        /// 1) until a touch-capable module is chosen.
        /// </summary>
        private Vector2 _dragSensitivity = Vector2.one;
        /// <summary>
        /// The stick movement is multiplied by this; it stays (1, 1) when the chosen module has no
        /// gamepad support.
        /// </summary>
        private Vector2 _gamepadSensitivity = Vector2.one;

        private ICamTouchControl _camTouchControl;
        private ICamGamepadControl _camGamepadControl;
        private ICameraModule _cameraModule;

        private const string INPUT_HORIZONTAL = "Mouse X";
        private const string INPUT_VERTICAL = "Mouse Y";

        private Pincher _pincher;
        private CameraManagerFrame _frame;

        //--------------------------------------------------------------------------------

        #region Unity

        protected void Start()
        {
            InitializeDrag();
            InitializePincher();
        }

        protected void OnDestroy()
        {
            _camTouchControl = null;
            _pincher = null;
            _frame = null;
        }

        protected void OnEnable()
        {
            if (!CameraManager.HasInstance)
            {
                ICameraManager.ManagerLoaded += OnCameraManagerLoaded;
            }
            else
            {
                RegisterToCameraManager();
            }

            if (TouchDeviceManager.HasInstance)
            {
                // Removing the handler before adding it keeps a single subscription even if
                // OnEnable runs more than once.
                TouchDeviceManager.Instance.TouchEvent -= OnTouch;
                TouchDeviceManager.Instance.TouchEvent += OnTouch;
            }
        }

        protected void OnDisable()
        {
            ICameraManager.ManagerLoaded -= OnCameraManagerLoaded;
            if (_frame != null)
            {
                _frame.CameraModuleChanged -= OnCameraModuleChanged;
            }

            if (TouchDeviceManager.HasInstance)
            {
                TouchDeviceManager.Instance.TouchEvent -= OnTouch;
            }
        }

        protected void Update()
        {
            // The pincher is created in Start, which Unity runs before this object's first Update.
            _pincher.Update();
        }

        private void OnTouch(Vector2 position, Vector2 deltaPosition, TouchPhase phase)
        {
            switch (phase)
            {
                // Only the start and end of a touch are forwarded; other phases do nothing here,
                // and the drag itself is read through the Cinemachine axis delegate.
                case TouchPhase.Began:
                    _camTouchControl?.HandlePointerDown();
                    break;

                case TouchPhase.Ended:
                    _camTouchControl?.HandlePointerUp();
                    break;
            }
        }

        private bool TrySetCameraControl(ICameraModule cameraModule)
        {
            // The module must implement ICamTouchControl and its GameObject must be active in the
            // hierarchy. The cast to Component assumes every camera module is a Unity component.
            if (cameraModule is ICamTouchControl &&
                ((Component)cameraModule).gameObject.activeInHierarchy)
            {
                _cameraModule = cameraModule;
                _camTouchControl = cameraModule as ICamTouchControl;
                // The as-cast yields null when the module has no gamepad support, and
                // RetrieveGamepadSensitivity then falls back to (1, 1).
                _camGamepadControl = cameraModule as ICamGamepadControl;
                _dragSensitivity = UpdateDragSensitivity(_camTouchControl);
                _gamepadSensitivity = RetrieveGamepadSensitivity(_camGamepadControl);

                return true;
            }

            return false;
        }

        private Vector2 RetrieveGamepadSensitivity(ICamGamepadControl control)
        {
            if (control == null)
                return Vector2.one;

            return control.GamepadSensitivity;
        }

        private Vector2 UpdateDragSensitivity(ICamTouchControl cam)
        {
            Vector2 defaultSensitivity = Vector2.one;
            if (cam == null)
            {
                return defaultSensitivity;
            }

            _dragSensitivity = cam.DragSensitivity;
            // Each axis takes the larger of the serialized floor and the module's value. For
            // example, a floor of 1 with a module value of 0.5 gives 1, and a module value of 3
            // gives 3. The field is also written here as a side effect, and the caller stores the
            // same result again.
            _dragSensitivity.x = Mathf.Max(_maxSensibilityX, cam.DragSensitivity.x);
            _dragSensitivity.y = Mathf.Max(_maxSensibilityY, cam.DragSensitivity.y);

            return _dragSensitivity;
        }

        #endregion

        #region Drag

        private void InitializeDrag()
        {
            // CinemachineCore.GetInputAxis is a single static delegate, so the last instance to
            // run Start supplies axis input for every Cinemachine camera.
            CinemachineCore.GetInputAxis = HandleAxisInputDelegate;
        }

        private float HandleAxisInputDelegate(string axisName)
        {
            // Polled once per axis request; without a gamepad control the stick reads as zero.
            Vector2 stickMovement = _camGamepadControl != null ? _camGamepadControl.GetCurrentGamepadMovement() : Vector2.zero;

            switch (axisName)
            {
                case INPUT_HORIZONTAL:
                    float dragHValue = 0f;
                    // A touch takes priority over the stick, and only finger 0 is read.
                    if (TouchDeviceManager.IsTouching())
                    {
                        // For example, a horizontal touch delta of 20 pixels with a sensitivity of
                        // 2 gives 10, returned below as -10.
                        dragHValue = TouchDeviceManager.GetTouchDeltaPositionByFingerId(0).x / _dragSensitivity.x;
                    }
                    else if (stickMovement != Vector2.zero)
                    {
                        dragHValue = stickMovement.x * _gamepadSensitivity.x;
                    }
                    // Both axes are negated, so dragging right or pushing the stick right returns
                    // a negative value to Cinemachine.
                    return dragHValue * -1;

                case INPUT_VERTICAL:
                    float dragVValue = 0f;
                    if (TouchDeviceManager.IsTouching())
                    {
                        dragVValue = TouchDeviceManager.GetTouchDeltaPositionByFingerId(0).y / _dragSensitivity.y;
                    }
                    else if (stickMovement != Vector2.zero)
                    {
                        dragVValue = stickMovement.y * _gamepadSensitivity.y;
                    }
                    return dragVValue * -1;
            }

            // Axis names other than the two handled above read as zero.
            return 0.0f;
        }

        #endregion

        #region Pincher

        private void InitializePincher()
        {
            _pincher = new Pincher();
            _pincher.SetPinchCallback(OnPinch);
        }

        private void OnCameraManagerLoaded(CameraManager cameraManager)
        {
            // One-shot handler: it unsubscribes before registering so a later load does not
            // register again.
            ICameraManager.ManagerLoaded -= OnCameraManagerLoaded;
            RegisterToCameraManager();
        }

        private void RegisterToCameraManager()
        {
            _frame = CameraManager.Instance.GetMainFrame();
            _frame.CameraModuleChanged += OnCameraModuleChanged;
            // The count is read once, and the first active touch-capable module wins.
            for (int i = _frame.CameraModulesCount, index = 0; index < i; ++index)
            {
                ICameraModule cameraModule = _frame.GetCameraModuleAtIndex(index);
                bool valid = TrySetCameraControl(cameraModule);
                if (valid)
                {
                    break;
                }
            }
        }

        private void OnCameraModuleChanged(ICameraModule cameraModule)
        {
            // A new module replaces the current controls only if it passes the same touch-control
            // and active checks.
            TrySetCameraControl(cameraModule);
        }

        private void OnPinch(Pinch pinch)
        {
            if (!_canUsePincher)
                return;

            // Relies on a module having been selected by TrySetCameraControl before pinching is
            // enabled.
            if (_cameraModule.IsEnabled)
            {
                if (pinch.phase == Pinch.PinchPhase.Began)
                {
                    // Began starts the pinch and Hold passes the change in finger distance each
                    // frame; other phases are not forwarded.
                    _camTouchControl.HandleStartPinch();
                }

                if (pinch.phase == Pinch.PinchPhase.Hold)
                {
                    _camTouchControl.HandlePinch(pinch.deltaMagnitude);
                }
            }
        }

        #endregion
    }
}
