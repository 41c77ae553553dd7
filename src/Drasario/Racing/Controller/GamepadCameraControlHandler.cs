/*
 * Turns a gamepad module's change-camera and rear-camera actions into camera events. Each enabled
 * TryUpdate fires CameraChangedEvent when a change action triggers. It fires RearViewStartedEvent
 * and RearViewEndedEvent when the rear action starts and stops being held, then raises
 * UpdateCamerasEvent. Each event's add accessor removes the handler before adding it, so
 * subscribing the same delegate twice leaves a single subscription. Setting the enabled flag, or
 * calling Reset, ends an active rear view and raises its end event.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Game.Actor.Controller;
using UnityEngine.InputSystem;

namespace Drasario.Racing.Controller
{
	/// <summary>
    /// Class for a standard Gamepad camera control Handler.
    /// </summary>
	public sealed class GamepadCameraControlHandler : ICameraControlHandler
	{
		private GamepadVehicleControllerModule _gamepadVehicleController;

		/// <summary>
		/// True between a raised start and end of the rear view. Only HandleRearViewAction and
		/// DeactivateRearView change it.
		/// </summary>
		private bool _isRearViewActive = false;
		private bool _isCameraHandlerEnabled;
		/// <summary>
		/// Counts down by one on each TryUpdate while above 0, whether or not the handler is
		/// enabled.
		/// </summary>
		private int _changeCamTimer;

		#region Gets / Sets

		public bool IsCameraActionsHandlerEnabled 
		{ 
			get => _isCameraHandlerEnabled;
			// Any assignment, even true while already enabled, ends an active rear view so it does
			// not stay on across a toggle.
			set
			{
				_isCameraHandlerEnabled = value;
				DeactivateRearView();
            }
		}

		public bool IsRearViewActive => _isRearViewActive;
        
        #endregion

        #region Events

        private Action _cameraChangedEvent;
        public event Action CameraChangedEvent
        {
            add
            {
                // Removing first makes adding idempotent. Adding handler H twice still invokes H
                // once per event.
                _cameraChangedEvent -= value;
                _cameraChangedEvent += value;
            }
            remove => _cameraChangedEvent -= value;
        }

        private Action _rearViewStartedEvent;
        public event Action RearViewStartedEvent
        {
            add
            {
                _rearViewStartedEvent -= value;
                _rearViewStartedEvent += value;
            }
            remove => _rearViewStartedEvent -= value;
        }
        
        private Action _rearViewEndedEvent;
        public event Action RearViewEndedEvent
        {
            add
            {
                _rearViewEndedEvent -= value;
                _rearViewEndedEvent += value;
            }
            remove => _rearViewEndedEvent -= value;
        }
        
        private Action _updateCamerasEvent;
        public event Action UpdateCamerasEvent
        {
            add
            {
                _updateCamerasEvent -= value;
                _updateCamerasEvent += value;
            }
            remove => _updateCamerasEvent -= value;
        }

        #endregion

        /// <summary>
        /// Filled once by the constructor from the settings' ChangeCamera and RearCamera actions.
        /// </summary>
        private List<InputAction> _changeCameraActions = new List<InputAction>();
        private List<InputAction> _rearCameraActions = new List<InputAction>();

		/// <summary>
		/// Gamepad Camera Control Constructor
		/// </summary>
		/// <param name="playerInput"></param>
		/// <param name="gamepadVehicleController"></param>
        public GamepadCameraControlHandler(PlayerInput playerInput, GamepadVehicleControllerModule gamepadVehicleController)
        {
        	_gamepadVehicleController = gamepadVehicleController;
        	foreach (var action in gamepadVehicleController.Settings.Actions.ChangeCamera)
			{
				// Resolved by id in playerInput.actions; an id that is not found there adds a null
				// entry.
				_changeCameraActions.Add(playerInput.actions.FindAction(action.action.id));
			}
			foreach (var action in gamepadVehicleController.Settings.Actions.RearCamera)
			{
				_rearCameraActions.Add(playerInput.actions.FindAction(action.action.id));
			}
        }

        public void Delete()
        {
        	_gamepadVehicleController = null;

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

			// Dropping the delegates releases every subscriber. Later invocations find null and do
			// nothing.
			_cameraChangedEvent = null;
			_rearViewStartedEvent = null;
			_rearViewEndedEvent = null;
			_updateCamerasEvent = null;
        }

        public IControllerModule GetParentModule()
        {
        	return _gamepadVehicleController;
        }

        public void Reset()
        {
        	// Reset only ends an active rear view; the timer is not reset.
        	DeactivateRearView();
        }

        public bool TryUpdate()
        {
        	// Ticked before the enabled check, so it keeps counting down while the handler is
        	// disabled.
        	if (_changeCamTimer > 0)
			{
				_changeCamTimer--;
			}

        	if (!IsCameraActionsHandlerEnabled)
			{
				return false;
			}

            bool inputFound = false;
            
            // Camera change is handled before the rear view, so within one update
            // CameraChangedEvent fires before any start or end event.
            HandleChangeCamAction(ref inputFound);
            HandleRearViewAction(ref inputFound);

            // Raised on every enabled update, even when no input was found, and it does not affect
            // the return value.
            _updateCamerasEvent?.Invoke();

            return inputFound;
        }

        private void HandleChangeCamAction(ref bool inputFound)
        {
            // Always true, so inputFound becomes true whenever the event actually fires.
            bool currentInputFound = true;

            // The lists are null only after Delete.
            if (_changeCameraActions == null) {  return; }
            
            // Input counts as found only when there is a subscriber; a trigger with no subscriber
            // returns false.
            if (ControlHandlerHelper.RetrieveTriggered(_changeCameraActions) && _cameraChangedEvent != null) {
                _cameraChangedEvent();
                inputFound = inputFound || currentInputFound;
            }
        }

        private void HandleRearViewAction(ref bool inputFound)
        {
            bool currentInputFound = true;

            if (_rearCameraActions.Count == 0) { return; }

            // Rising edge: held now but not yet active. The flag is set even when nobody is
            // subscribed, but only a subscriber makes inputFound true.
            if (ControlHandlerHelper.RetrieveInProgress(_rearCameraActions) && _isRearViewActive == false)
            {
                _isRearViewActive = true;
                if (_rearViewStartedEvent != null)
                {
                    _rearViewStartedEvent.Invoke();
                    inputFound = inputFound || currentInputFound;
                }
            }

            // Falling edge: released while active. This clears the flag so the next press can
            // start the rear view again.
            if (!ControlHandlerHelper.RetrieveInProgress(_rearCameraActions) && _isRearViewActive == true)
            {
                _isRearViewActive = false;
                if (_rearViewEndedEvent != null)
                {
                    _rearViewEndedEvent.Invoke();
                    inputFound = inputFound || currentInputFound;
                }
            }
        }

        /// <summary>
        /// Raises the end event only when a rear view is active, so repeated calls raise it at most
        /// once.
        /// </summary>
        private void DeactivateRearView()
        {
            if(_isRearViewActive)
            {
                _isRearViewActive = false;
                _rearViewEndedEvent?.Invoke();
            }
        }

	}
}
