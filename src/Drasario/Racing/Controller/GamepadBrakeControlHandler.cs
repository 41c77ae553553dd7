/*
 * Reads brake and handbrake input for one gamepad controller module. The constructor resolves the
 * module's configured actions against the player's action set by id and, if the settings have a
 * braking setup, creates a braking strategy that this handler owns. Each enabled TryUpdate passes
 * the raw brake value through that strategy, or keeps it unchanged when there is none, and stores
 * the raw handbrake value. Reset zeroes both positions; Delete releases the action lists and
 * disposes the strategy.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Game.Actor.Controller;
using UnityEngine.InputSystem;

namespace Drasario.Racing.Controller
{
    /// <summary>
    /// Class for a standard Gamepad braking Handler.
    /// </summary>
    public sealed class GamepadBrakeControlHandler : IBrakeControlHandler
    {
        /// <summary>
        /// Parent module, returned by GetParentModule and cleared by Delete.
        /// </summary>
        private GamepadVehicleControllerModule _gamepadControllerModule;
        private bool _isBrakeHandlerEnabled;
        private float _brakePedalPosition;
        private float _handBrakePosition;
        /// <summary>
        /// Null without a braking setup in the settings, which makes the brake value pass through
        /// raw.
        /// </summary>
        private IControllerBrakingStrategy _controllerBrakingStrategy;
        
        #region Fields

        /// <summary>
        /// Built once in the constructor, in the order the settings list the actions.
        /// </summary>
        private List<InputAction> _brakeActions = new List<InputAction>();
        private List<InputAction> _handbrakeActions = new List<InputAction>();

        #endregion

        //=========================================

        #region Gets / Sets

        public bool IsBrakeHandlerEnabled
        {
            get => _isBrakeHandlerEnabled;
            // While false, TryUpdate returns false and leaves both positions at their last values.
            set => _isBrakeHandlerEnabled = value;
        }

        public float BrakePedalPosition
        {
            get => _brakePedalPosition;
            // Protected in a sealed class, so in practice only code inside this class can set it.
            protected set => _brakePedalPosition = value;
        }

        public float HandbrakePosition => _handBrakePosition;

        #endregion

        //=========================================

        /// <summary>
        /// Gamepad Controller constructor
        /// </summary>
        /// <param name="playerInput"></param>
        /// <param name="gamepadControllerModule"></param>
        public GamepadBrakeControlHandler(PlayerInput playerInput, GamepadVehicleControllerModule gamepadControllerModule)
        {
            _gamepadControllerModule = gamepadControllerModule;

            foreach (var action in gamepadControllerModule.Settings.Actions.Brake)
            {
                // Resolved by id in playerInput.actions; an id that is not found there adds a null
                // entry.
                _brakeActions.Add(playerInput.actions.FindAction(action.action.id));
            }
            foreach (var action in gamepadControllerModule.Settings.Actions.HandBrake)
            {
                _handbrakeActions.Add(playerInput.actions.FindAction(action.action.id));
            }
            
            // Create a new instance of controller braking strategy from VehicleBrakingSetup if the configuration has one assigned.
            _controllerBrakingStrategy = _gamepadControllerModule.Settings.BrakingSetup?.CreateControllerStrategy();
        }

        public void Delete()
        {
            _gamepadControllerModule = null;

            if (_brakeActions != null)
            {
                _brakeActions.Clear();
                _brakeActions = null;
            }

            if (_handbrakeActions != null)
            {
                _handbrakeActions.Clear();
                _handbrakeActions = null;
            }
            
            // The strategy was created by this handler, so it is disposed here.
            _controllerBrakingStrategy?.Dispose();
            _controllerBrakingStrategy = null;
        }

        public IControllerModule GetParentModule()
        {
            return _gamepadControllerModule;
        }

        /// <summary>
        /// Committed positions need no reaction from this handler.
        /// </summary>
        public void OnBrakingPedalPositionCommitted(IBrakeControlHandler committedHandler, bool isBrakingControlEnabled)
        {
            
        }

        public void OnHandbrakeCommitted(IBrakeControlHandler committedHandler, bool isBrakingControlEnabled)
        {
            
        }

        public void Reset()
        {
            _brakePedalPosition = 0;
            _handBrakePosition = 0;
        }

        public bool TryUpdate()
        {
            if (!IsBrakeHandlerEnabled)
            {
                return false;
            }

            // The strategy receives the last stored position together with the new raw reading.
            _brakePedalPosition = ProcessBrakePedalPosition(RetrieveBrakePedalRawValue(), _brakePedalPosition);
            // The handbrake value is taken raw.
            _handBrakePosition = RetrieveHandBrakeRawValue();

            // True only when the brake or the handbrake is non-zero.
            return _brakePedalPosition != 0 || _handBrakePosition != 0;
        }
        
        /// <summary>
        /// Raw reading that leaves the stored positions untouched.
        /// </summary>
        public float RetrieveBrakePedalRawValue()
        {
            return ControlHandlerHelper.RetrieveFloatValue(_brakeActions);
        }

        public float RetrieveHandBrakeRawValue()
        {
            return ControlHandlerHelper.RetrieveFloatValue(_handbrakeActions);
        }

        
        /// <summary>
        /// Without a strategy the result equals the raw input, for example 0.6 stays 0.6.
        /// </summary>
        private float ProcessBrakePedalPosition(float rawInput, float brakingPosition)
        {
            if (_controllerBrakingStrategy == null)
            {
                return rawInput;
            }
            return _controllerBrakingStrategy.ComputeBrakingPosition(rawInput, brakingPosition);
        }
        
    }
}
