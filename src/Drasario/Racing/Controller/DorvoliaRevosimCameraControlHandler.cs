/*
 * Turns change-camera and rear-camera input into camera notifications for one vehicle controller
 * module. The constructor resolves the module's configured action references against the player's
 * action asset. TryUpdate, called once per update, does three things in order: it raises
 * CameraChangedEvent when a change action was performed this frame, raises RearViewStartedEvent
 * and RearViewEndedEvent as the rear action starts and stops being held, and then raises
 * UpdateCamerasEvent. _isRearViewActive is shared by TryUpdate, Reset and the enabled setter, so
 * an ended notification only follows an active state. Delete releases the lists and subscribers,
 * and TryUpdate must not run afterwards.
 */
namespace Drasario.Racing.Controller
{

    using System.Collections.Generic;

    using UnityEngine.InputSystem;

    using Drasario.Common;
    using Drasario.Game.Actor.Controller;

    /// <summary>
    /// DorvoliaRevosim camera control handler.
    /// </summary>
    public sealed class DorvoliaRevosimCameraControlHandler : ICameraControlHandler
    {
        private DorvoliaRevosimVehicleControllerModule _dorvoliaRevosimVehicleController;
        private List<InputAction> _changeCameraActions = new List<InputAction>();
        private List<InputAction> _rearCameraActions = new List<InputAction>();

        /// <summary>
        /// Changes only on transitions, so the start and end events fire once per hold rather than
        /// every frame.
        /// </summary>
        private bool _isRearViewActive = false;
        private bool _isCameraHandlerEnabled = false;
        private int _changeCamTimer = 0;

        /// <summary>
        /// Private backing delegates, so the add accessors below can control how subscriptions are
        /// stored.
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
                _isCameraHandlerEnabled = value;
                // Toggling the handler either way first ends an active rear view, so disabling
                // mid-hold still delivers RearViewEndedEvent.
                DeactivateRearView();
            }
        }

        public event System.Action CameraChangedEvent
        {
            add
            {
                // Removing before adding keeps a given method subscribed at most once, even if it
                // is added twice.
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

        public DorvoliaRevosimCameraControlHandler(PlayerInput playerInput, DorvoliaRevosimVehicleControllerModule dorvoliaRevosimVehicleController)
        {
            _dorvoliaRevosimVehicleController = dorvoliaRevosimVehicleController;

            foreach (InputActionReference actionRef in dorvoliaRevosimVehicleController.Settings.Actions.ChangeCamera)
            {
                // Each configured reference is resolved by id in this PlayerInput's action asset.
                // The list follows the settings order.
                _changeCameraActions.Add(playerInput.actions.FindAction(actionRef.action.id));
            }

            foreach (InputActionReference actionRef in dorvoliaRevosimVehicleController.Settings.Actions.RearCamera)
            {
                _rearCameraActions.Add(playerInput.actions.FindAction(actionRef.action.id));
            }
        }

        /// <summary>
        /// Nulls both lists and every event delegate, which releases subscribers; a later TryUpdate
        /// would fail on the null lists.
        /// </summary>
        public void Delete()
        {
            _dorvoliaRevosimVehicleController = null;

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

        public IControllerModule GetParentModule()
        {
            return _dorvoliaRevosimVehicleController;
        }

        /// <summary>
        /// Reset the handler to its default state.
        /// </summary>
        public void Reset()
        {
            // Only ends an active rear view; the enabled flag and the subscriptions are kept.
            DeactivateRearView();
        }

        /// <summary>
        /// Try to update the handler.
        /// </summary>
        /// <returns>Prioritized result</returns>
        public bool TryUpdate()
        {
            bool geometryHasChanged = true;

            if (_changeCamTimer > 0)
            {
                // Counts down on every call, even while disabled, and stops at zero.
                _changeCamTimer--;
            }

            if (!IsCameraActionsHandlerEnabled)
            {
                // While disabled, no input is read, no event fires and UpdateCamerasEvent is
                // skipped.
                return false;
            }

            bool inputFound = false;

            if (_changeCameraActions.Count == 0)
            {
                // With no change-camera actions the method returns here. This also skips rear-view
                // handling and UpdateCamerasEvent.
                return inputFound;
            }

            //handle change cam state
            if (ControlHandlerHelper.RetrieveWasPerformedThisFrame(_changeCameraActions) && _cameraChangedEvent != null)
            {
                // Fires only in a frame where a change-camera action was performed, and only if
                // someone is subscribed.
                _cameraChangedEvent();
                // inputFound becomes true only when a listener was actually notified.
                inputFound |= geometryHasChanged;
            }

            if (_rearCameraActions.Count == 0)
            {
                return inputFound;
            }

            //handle rear cam state
            if (ControlHandlerHelper.RetrieveInProgress(_rearCameraActions) && !_isRearViewActive)
            {
                // The flag turns on even with no subscriber, so a later release still raises the
                // ended event.
                _isRearViewActive = true;
                if (_rearViewStartedEvent != null)
                {
                    _rearViewStartedEvent();
                    inputFound |= geometryHasChanged;
                }
            }

            // This is a second query rather than an else. After the start branch sets the flag,
            // this test is false while the action stays in progress, so one call raises at most
            // one of the two events.
            if (!ControlHandlerHelper.RetrieveInProgress(_rearCameraActions) && _isRearViewActive)
            {
                _isRearViewActive = false;
                if (_rearViewEndedEvent != null)
                {
                    _rearViewEndedEvent();
                    inputFound |= geometryHasChanged;
                }
            }

            // Raised on every enabled call that gets past both empty-list checks, whether or not
            // input was found.
            _updateCamerasEvent?.Invoke();

            return inputFound;
        }

        private void DeactivateRearView()
        {
            // Raises the ended event only when the view was active, so repeated Reset or toggle
            // calls send no duplicates.
            if (_isRearViewActive)
            {
                _isRearViewActive = false;
                _rearViewEndedEvent?.Invoke();
            }
        }
    }
}
