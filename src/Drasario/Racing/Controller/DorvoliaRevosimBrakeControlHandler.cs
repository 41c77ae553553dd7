/*
 * Reads brake and handbrake input for one DorvoliaRevosim controller module and stores it as
 * BrakePedalPosition and HandbrakePosition. The constructor resolves the module's configured brake
 * and handbrake actions against the player's action set by id. If the settings have a braking
 * setup, it also creates a braking strategy that this handler owns. TryUpdate sends the raw brake
 * value through the racing wheel manager when one exists, otherwise through the strategy,
 * otherwise unchanged, and takes the handbrake value as it is. Reset zeroes both positions; Delete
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
    /// Class for a standard DorvoliaRevosim braking Handler.
    /// </summary>
    public sealed class DorvoliaRevosimBrakeControlHandler : IBrakeControlHandler
    {
        /// <summary>
        /// Parent module, returned by GetParentModule and cleared by Delete.
        /// </summary>
        private DorvoliaRevosimVehicleControllerModule _dorvoliaRevosimControllerModule;
        private bool _isBrakeHandlerEnabled;
        private float _brakePedalPosition;
        private float _handBrakePosition;
        /// <summary>
        /// Null when the settings have no braking setup; ProcessBrakePedalPosition then passes the
        /// raw input through.
        /// </summary>
        private IControllerBrakingStrategy _controllerBrakingStrategy;
        
        #region Fields

        /// <summary>
        /// Filled once by the constructor, one entry per configured action and in settings order.
        /// </summary>
        private List<InputAction> _brakeActions = new List<InputAction>();
        private List<InputAction> _handbrakeActions = new List<InputAction>();

        #endregion

        //=========================================

        #region Gets / Sets

        public bool IsBrakeHandlerEnabled
        {
            get => _isBrakeHandlerEnabled;
            // Disabling only stops TryUpdate. Both positions keep their last values until Reset is
            // called.
            set => _isBrakeHandlerEnabled = value;
        }

        /// <summary>
        /// Processed value from the last enabled TryUpdate, not the raw input.
        /// </summary>
        public float BrakePedalPosition => _brakePedalPosition;

        public float HandbrakePosition => _handBrakePosition;

        #endregion

        //=========================================

        /// <summary>
        /// DorvoliaRevosim Controller constructor
        /// </summary>
        /// <param name="playerInput"></param>
        /// <param name="DorvoliaRevosimControllerModule"></param>
        public DorvoliaRevosimBrakeControlHandler(PlayerInput playerInput, DorvoliaRevosimVehicleControllerModule DorvoliaRevosimControllerModule)
        {
            _dorvoliaRevosimControllerModule = DorvoliaRevosimControllerModule;

            foreach (var action in DorvoliaRevosimControllerModule.Settings.Actions.Brake)
            {
                // FindAction resolves the configured action's id within playerInput.actions. An id
                // that is not found there adds a null entry.
                _brakeActions.Add(playerInput.actions.FindAction(action.action.id));
            }
            foreach (var action in DorvoliaRevosimControllerModule.Settings.Actions.HandBrake)
            {
                _handbrakeActions.Add(playerInput.actions.FindAction(action.action.id));
            }

            // Create a new instance of controller braking strategy from VehicleBrakingSetup if the configuration has one assigned.
            _controllerBrakingStrategy = _dorvoliaRevosimControllerModule.Settings.BrakingSetup?.CreateControllerStrategy();
        }

        public void Delete()
        {
            _dorvoliaRevosimControllerModule = null;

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
            
            // The handler created the strategy, so it disposes it here.
            _controllerBrakingStrategy?.Dispose();
            _controllerBrakingStrategy = null;
        }

        public IControllerModule GetParentModule()
        {
            return _dorvoliaRevosimControllerModule;
        }

        /// <summary>
        /// This handler ignores committed pedal positions.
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

            // The previous position is passed along so the strategy can base the new value on the
            // last one.
            _brakePedalPosition = ProcessBrakePedalPosition(RetrieveBrakePedalRawValue(), _brakePedalPosition);
            // The handbrake gets no processing; its raw value is stored directly.
            _handBrakePosition = RetrieveHandBrakeRawValue();

            // Returns true only when some braking input is non-zero. An enabled handler with both
            // values at 0 returns false.
            return _brakePedalPosition != 0 || _handBrakePosition != 0;
        }
        
        /// <summary>
        /// Reads the action values directly, without processing and without updating any state.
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
            // An existing racing wheel manager takes priority over the strategy. It receives only
            // the raw value, not the previous position.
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
