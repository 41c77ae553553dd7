/*
 * Maps joystick steering actions straight to the steering position, with no strategy, curve or
 * device output. Each enabled update stores whatever value the actions report, and Delete drops
 * the module and action references.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Mathematics;
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Game.Actor.Controller;


namespace Drasario.Racing.Controller
{
    public sealed class JoystickSteeringControlHandler : IBaseSteeringControlHandler
    {
        private JoystickVehicleControllerModule _joystickControllerModule;
        private List<InputAction>               _steeringActions = new List<InputAction>();
        
        private bool      _isSteeringHandlerEnabled;
        private float     _steeringPosition;
        
        public override bool IsSteeringHandlerEnabled { get => _isSteeringHandlerEnabled; set => _isSteeringHandlerEnabled = value; }
        public override float SteeringPosition        { get => _steeringPosition;        protected set => _steeringPosition = value; }

        public JoystickSteeringControlHandler(PlayerInput playerInput, JoystickVehicleControllerModule joystickControllerModule)
        {
            _joystickControllerModule = joystickControllerModule;

            foreach (InputActionReference actionRef in joystickControllerModule.Settings.Actions.Steering)
            {
                // Each action is looked up by id in this player's action asset, so it reads this
                // player's bindings.
                _steeringActions.Add(playerInput.actions.FindAction(actionRef.action.id));
            }
        }

        public override void Delete()
        {
            _joystickControllerModule = null;

            if (_steeringActions != null)
            {
                _steeringActions.Clear();
                _steeringActions = null;
            }
        }

        public override IControllerModule GetParentModule()
        {
            return _joystickControllerModule;
        }

        /// <summary>
        /// Zeroes only the position; the actions and the enabled state are kept.
        /// </summary>
        public override void Reset()
        {
            _steeringPosition = 0;
        }

        public override void OnSteeringCommitted(ISteeringControlHandler committedHandler, bool isSteeringControlEnabled)
        {
        }

        /// <summary>
        /// A disabled handler returns false and keeps its last position. Otherwise the raw value is
        /// stored, and true means non-zero steering.
        /// </summary>
        protected override bool TryUpdate(Speed vehicleSpeed)
        {
            if (!IsSteeringHandlerEnabled)
            {
                return false;
            }

            float rawInput = RetrieveRawInput();            
            _steeringPosition = rawInput;
            
            return SteeringPosition != 0;
        }

        public override float RetrieveRawInput()
        {
            return ControlHandlerHelper.RetrieveFloatValue(_steeringActions);
        }
        
        protected override float GetDeviceSensitivity()
        {
            return _joystickControllerModule.Settings.DefaultSteeringSensitivityValue;
        }
    }
}
