/*
 * Turns keyboard steering actions into a steering position through an IControllerSteeringStrategy.
 * The strategy is created once, from the settings' default keyboard steering setup, and the raw
 * action value is used when no setup is set. The strategy lasts as long as the handler and is
 * disposed in Delete.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Mathematics;
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Game.Actor.Controller;


namespace Drasario.Racing.Controller
{
    public sealed class KeyboardSteeringControlHandler : IBaseSteeringControlHandler
    {
        private KeyboardVehicleControllerModule _keyboardControllerModule;
        private List<InputAction>               _steeringActions = new List<InputAction>();
        /// <summary>
        /// Null when the settings have no default keyboard setup; TryUpdate then uses the raw
        /// input.
        /// </summary>
        private IControllerSteeringStrategy     _controllerSteeringStrategy;
        
        private bool      _isSteeringHandlerEnabled;
        private float     _steeringPosition;
        
        public override bool IsSteeringHandlerEnabled { get => _isSteeringHandlerEnabled; set => _isSteeringHandlerEnabled = value; }
        public override float SteeringPosition        { get => _steeringPosition;        protected set => _steeringPosition = value; }

        public KeyboardSteeringControlHandler(PlayerInput playerInput, KeyboardVehicleControllerModule keyboardControllerModule)
        {
            _keyboardControllerModule = keyboardControllerModule;

            foreach (InputActionReference actionRef in keyboardControllerModule.Settings.Actions.Steering)
            {
                _steeringActions.Add(playerInput.actions.FindAction(actionRef.action.id));
            }

            // Without a default setup the constructor stops here and leaves no strategy.
            if (_keyboardControllerModule.Settings.DefaultKeyboardSteeringSetup == null)
            {
                return;
            }

            // Built for the controller's actor at construction and not rebuilt afterwards.
            _controllerSteeringStrategy = _keyboardControllerModule.Settings.DefaultKeyboardSteeringSetup.CreateControllerStrategy(keyboardControllerModule.ParentGameController.Actor);
        }

        public override void Delete()
        {
            _keyboardControllerModule = null;

            if (_steeringActions != null)
            {
                _steeringActions.Clear();
                _steeringActions = null;
            }

            // Disposed here because this handler created it.
            if (_controllerSteeringStrategy != null)
            {
                _controllerSteeringStrategy.Dispose();
                _controllerSteeringStrategy = null;
            }
        }

        public override IControllerModule GetParentModule()
        {
            return _keyboardControllerModule;
        }

        public override void Reset()
        {
            _steeringPosition = 0;
        }

        public override void OnSteeringCommitted(ISteeringControlHandler committedHandler, bool isSteeringControlEnabled)
        {
        }

        /// <summary>
        /// A disabled handler returns false and keeps its last position. Otherwise the strategy
        /// gets the previous position, speed and sensitivity along with the raw input, so its
        /// output can depend on the last frame. Returns true for non-zero steering.
        /// </summary>
        protected override bool TryUpdate(Speed vehicleSpeed)
        {
            if (!IsSteeringHandlerEnabled)
            {
                return false;
            }

            float rawInput = RetrieveRawInput();
            _steeringPosition = _controllerSteeringStrategy != null ? _controllerSteeringStrategy.ComputeSteeringPosition(rawInput, _steeringPosition, vehicleSpeed, GetDeviceSensitivity()) : rawInput;

            return SteeringPosition != 0;
        }

        public override float RetrieveRawInput()
        {
            return ControlHandlerHelper.RetrieveFloatValue(_steeringActions);
        }
        
        protected override float GetDeviceSensitivity()
        {
            return _keyboardControllerModule.Settings.DefaultSteeringSensitivityValue;
        }
    }
}
