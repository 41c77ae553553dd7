/*
 * Reads brake and handbrake input for one racing wheel controller module. The constructor resolves
 * the configured actions in the player's action set by id and, when the settings have a braking
 * setup, creates a braking strategy that this handler owns. On each enabled TryUpdate the raw
 * brake value goes to the racing wheel manager if one exists, otherwise to the strategy, otherwise
 * it is kept unchanged. The handbrake value is stored raw. Reset zeroes both positions, and Delete
 * drops the lists and disposes the strategy.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Inputs;
using Drasario.Game.Actor.Controller;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.Racing.Controller
{
    /// <summary>
    /// Class for a standard RacingWheel braking Handler.
    /// </summary>
    public sealed class RacingWheelBrakeControlHandler : IBrakeControlHandler
    {
        /// <summary>
        /// Parent module, returned by GetParentModule and cleared by Delete.
        /// </summary>
        private RacingWheelVehicleControllerModule _racingWheelControllerModule;
        private bool _isBrakeHandlerEnabled;
        private float _brakePedalPosition;
        private float _handBrakePosition;
        /// <summary>
        /// Null when the settings have no braking setup. It is used only when no racing wheel
        /// manager exists.
        /// </summary>
        private IControllerBrakingStrategy _controllerBrakingStrategy;
        
        #region Fields

        /// <summary>
        /// Filled once in the constructor, one entry per configured action.
        /// </summary>
        private List<InputAction> _brakeActions = new List<InputAction>();
        private List<InputAction> _handbrakeActions = new List<InputAction>();

        #endregion

        //=========================================

        #region Gets / Sets

        public bool IsBrakeHandlerEnabled
        {
            get => _isBrakeHandlerEnabled;
            // While false, TryUpdate returns false and the stored positions stay unchanged.
            set => _isBrakeHandlerEnabled = value;
        }

        public float BrakePedalPosition => _brakePedalPosition;

        public float HandbrakePosition => _handBrakePosition;

        #endregion

        //=========================================

        /// <summary>
        /// RacingWheel Controller constructor
        /// </summary>
        /// <param name="playerInput"></param>
        /// <param name="racingWheelControllerModule"></param>
        public RacingWheelBrakeControlHandler(PlayerInput playerInput, RacingWheelVehicleControllerModule racingWheelControllerModule)
        {
            _racingWheelControllerModule = racingWheelControllerModule;

            foreach (var action in racingWheelControllerModule.Settings.Actions.Brake)
            {
                // Resolved by id in playerInput.actions; an id that is not found there adds a null
                // entry.
                _brakeActions.Add(playerInput.actions.FindAction(action.action.id));
            }
            foreach (var action in racingWheelControllerModule.Settings.Actions.HandBrake)
            {
                _handbrakeActions.Add(playerInput.actions.FindAction(action.action.id));
            }

            // Create a new instance of controller braking strategy from VehicleBrakingSetup if the configuration has one assigned.
            _controllerBrakingStrategy = _racingWheelControllerModule.Settings.BrakingSetup?.CreateControllerStrategy();
        }

        public void Delete()
        {
            _racingWheelControllerModule = null;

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
            
            // Created by this handler, so disposed by it.
            _controllerBrakingStrategy?.Dispose();
            _controllerBrakingStrategy = null;
        }

        public IControllerModule GetParentModule()
        {
            return _racingWheelControllerModule;
        }

        /// <summary>
        /// This handler ignores committed positions.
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

            // The previous position reaches only the strategy branch; the manager branch ignores
            // it.
            _brakePedalPosition = ProcessBrakePedalPosition(RetrieveBrakePedalRawValue(), _brakePedalPosition);
            // The handbrake goes through neither the manager nor the strategy.
            _handBrakePosition = RetrieveHandBrakeRawValue();

            // True only when the brake or the handbrake is non-zero.
            return _brakePedalPosition != 0 || _handBrakePosition != 0;
        }
        
        /// <summary>
        /// Unprocessed reading; it does not update the stored positions.
        /// </summary>
        public float RetrieveBrakePedalRawValue()
        {
            return ControlHandlerHelper.RetrieveFloatValue(_brakeActions);
        }

        public float RetrieveHandBrakeRawValue()
        {
            return ControlHandlerHelper.RetrieveFloatValue(_handbrakeActions);
        }

        private float ProcessBrakePedalPosition(float rawInput, float brakingPosition)
        {
            // The manager takes priority whenever an instance exists, even when a strategy was
            // created.
            if (RacingWheelManager.HasInstance)
            {
                return RacingWheelManager.Instance.ProcessBrakingInput(rawInput);
            }
            
            if (_controllerBrakingStrategy == null)
            {
                return rawInput;
            }
            return _controllerBrakingStrategy.ComputeBrakingPosition(rawInput, brakingPosition);
        }
    }
}
