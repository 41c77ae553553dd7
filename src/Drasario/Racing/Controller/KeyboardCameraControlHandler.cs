/*
 * Turns change-camera and rear-camera input into camera notifications for one keyboard controller
 * module. The constructor resolves the configured references in the player's action asset. While
 * the handler is enabled, TryUpdate runs the change-camera step and then the rear-view step, each
 * of which skips only itself when its list is empty, and then raises UpdateCamerasEvent on every
 * call. _isRearViewActive links TryUpdate and Reset so that start and end events pair up per hold.
 * The lists and subscribers are released by Delete, after which updates must stop.
 */
namespace Drasario.Racing.Controller
{

    using System.Collections.Generic;

    using UnityEngine.InputSystem;

    using Drasario.Common;
    using Drasario.Game.Actor.Controller;

    /// <summary>
    /// Keyboard camera control handler.
    /// </summary>
    public sealed class KeyboardCameraControlHandler : ICameraControlHandler
    {
        private List<InputAction> _changeCameraActions = new List<InputAction>();
        private List<InputAction> _rearCameraActions = new List<InputAction>();
        private KeyboardVehicleControllerModule _keyboardVehicleController;

        /// <summary>
        /// Changes only on transitions, so each key hold yields one start event and one end event.
        /// </summary>
        private bool _isRearViewActive = false;
        private bool _isCameraHandlerEnabled = false;


        /// <summary>
        /// Private backing delegates for the custom accessors below.
        /// </summary>
        private System.Action _cameraChangedEvent;
        private System.Action _rearViewStartedEvent;
        private System.Action _rearViewEndedEvent;
        private System.Action _updateCamerasEvent;

        public bool IsCameraActionsHandlerEnabled
        {
            get
            {
                return _isCameraHandlerEnabled;
            }

            set
            {
                // Setting the flag here does not end an active rear view; only Reset or releasing
                // the action while enabled does.
                _isCameraHandlerEnabled = value;
            }
        }

        public event System.Action CameraChangedEvent
        {
            add
            {
                // Remove-then-add keeps a method subscribed at most once, even when added twice.
                _cameraChangedEvent -= value;
                _cameraChangedEvent += value;
            }

            remove
            {
                _cameraChangedEvent -= value;
            }
        }
        public event System.Action RearViewStartedEvent
        {
            add
            {
                _rearViewStartedEvent -= value;
                _rearViewStartedEvent += value;
            }

            remove
            {
                _rearViewStartedEvent -= value;
            }
        }
        public event System.Action RearViewEndedEvent
        {
            add
            {
                _rearViewEndedEvent -= value;
                _rearViewEndedEvent += value;
            }

            remove
            {
                _rearViewEndedEvent -= value;
            }
        }
        public event System.Action UpdateCamerasEvent
        {
            add
            {
                _updateCamerasEvent -= value;
                _updateCamerasEvent += value;
            }

            remove
            {
                _updateCamerasEvent -= value;
            }
        }

        /// <summary>
        /// Nulls the lists and all event delegates; any later TryUpdate would fail on the null
        /// lists.
        /// </summary>
        public void Delete()
        {

            _keyboardVehicleController = null;

            if (_changeCameraActions != null)
            {
                _changeCameraActions.Clear();
                _changeCameraActions = null;
            }

            if (_rearCameraActions != null)
            {
                _rearCameraActions.Clear();
                _rearCameraActions = null;
            }

            _cameraChangedEvent = null;
            _rearViewStartedEvent = null;
            _rearViewEndedEvent = null;
            _updateCamerasEvent = null;
        }

        public KeyboardCameraControlHandler(PlayerInput playerInput, KeyboardVehicleControllerModule keyboardVehicleController)
        {
            _keyboardVehicleController = keyboardVehicleController;

            foreach (InputActionReference actionRef in keyboardVehicleController.Settings.Actions.ChangeCamera)
            {
                // Resolved by id in this PlayerInput's action asset; the list keeps the settings
                // order.
                _changeCameraActions.Add(playerInput.actions.FindAction(actionRef.action.id));
            }

            foreach (InputActionReference actionRef in keyboardVehicleController.Settings.Actions.RearCamera)
            {
                _rearCameraActions.Add(playerInput.actions.FindAction(actionRef.action.id));
            }
        }

        public IControllerModule GetParentModule()
        {
            return _keyboardVehicleController;
        }

        /// <summary>
        /// Reset the handler to its default state.
        /// </summary>
        public void Reset()
        {
            // Ends an active rear view and raises RearViewEndedEvent if subscribed; subscriptions
            // are kept.
            DeactivateRearView();
        }

        /// <summary>
        /// Try to update the handler.
        /// </summary>
        /// <returns>Prioritized result</returns>
        public bool TryUpdate()
        {
            if (!IsCameraActionsHandlerEnabled)
            {
                // While disabled, no input is read and no event fires.
                return false;
            }

            bool inputFound = false;

            // inputFound is passed by ref so both steps can only raise it, never clear it.
            HandleChangeCamAction(ref inputFound);
            HandleRearViewAction(ref inputFound);

            // Raised on every enabled call, even when both action lists are empty.
            if (_updateCamerasEvent != null)
            {
                _updateCamerasEvent();
            }

            return inputFound;
        }

        private void HandleChangeCamAction(ref bool inputFound)
        {
            bool geometryHasChanged = true;

            if (_changeCameraActions.Count == 0)
            {
                // Skipping here does not affect the rear-view step that follows.
                return;
            }

            //handle change cam state
            if (ControlHandlerHelper.RetrieveTriggered(_changeCameraActions) && _cameraChangedEvent != null)
            {
                // Uses the triggered query; input is reported only when a listener was notified.
                _cameraChangedEvent();
                inputFound |= geometryHasChanged;
            }
        }

        private void HandleRearViewAction(ref bool inputFound)
        {
            bool geometryHasChanged = true;

            if (_rearCameraActions.Count == 0)
            {
                return;
            }

            //handle rear cam state
            if (ControlHandlerHelper.RetrieveInProgress(_rearCameraActions) && !_isRearViewActive)
            {
                // The flag turns on even with no subscriber, so releasing the key still raises the
                // ended event.
                _isRearViewActive = true;
                if (_rearViewStartedEvent != null)
                {
                    _rearViewStartedEvent();
                    inputFound |= geometryHasChanged;
                }
            }

            // A second query rather than an else: after the start branch sets the flag, this test
            // is false while the key is held, so a call raises at most one of the two events.
            if (!ControlHandlerHelper.RetrieveInProgress(_rearCameraActions) && _isRearViewActive)
            {
                _isRearViewActive = false;
                if (_rearViewEndedEvent != null)
                {
                    _rearViewEndedEvent();
                    inputFound |= geometryHasChanged;
                }
            }
        }

        private void DeactivateRearView()
        {
            if (_isRearViewActive)
            {
                // Guarded by the flag, so repeated Reset calls send no duplicate ended events.
                _isRearViewActive = false;
                _rearViewEndedEvent?.Invoke();
            }
        }
    }
}
