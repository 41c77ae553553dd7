/*
 * Reads brake and handbrake input for one joystick controller module. The constructor resolves the
 * configured brake and handbrake actions in the player's action set by id, and it creates a
 * braking strategy when the settings provide a braking setup. On each enabled TryUpdate the raw
 * brake value goes through that strategy, or stays unchanged without one, and the handbrake value
 * is stored raw. Reset clears both positions; Delete drops the lists and disposes the strategy.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Game.Actor.Controller;
using UnityEngine.InputSystem;

namespace Drasario.Racing.Controller
{
    /// <summary>
    /// Class for a standard Joystick braking Handler.
    /// </summary>
    public sealed class JoystickBrakeControlHandler : IBrakeControlHandler
    {
        /// <summary>
        /// Parent module, returned by GetParentModule and cleared by Delete.
        /// </summary>
        private JoystickVehicleControllerModule _joystickControllerModule;
        private bool _isBrakeHandlerEnabled;
        private float _brakePedalPosition;
        private float _handBrakePosition;
        /// <summary>
        /// Owned by this handler and disposed in Delete. It is null when the settings have no
        /// braking setup.
        /// </summary>
        private IControllerBrakingStrategy _controllerBrakingStrategy;

        #region Fields

        /// <summary>
        /// One resolved action per configured entry, filled once in the constructor.
        /// </summary>
        private List<InputAction> _brakeActions = new List<InputAction>();
        private List<InputAction> _handbrakeActions = new List<InputAction>();

        #endregion

        //=========================================

        #region Gets / Sets

        public bool IsBrakeHandlerEnabled
        {
            get => _isBrakeHandlerEnabled;
            // When false, TryUpdate does nothing and the last positions remain readable.
            set => _isBrakeHandlerEnabled = value;
        }

        public float BrakePedalPosition => _brakePedalPosition;

        public float HandbrakePosition => _handBrakePosition;

        #endregion

        //=========================================

        /// <summary>
        /// Joystick Controller constructor
        /// </summary>
        /// <param name="playerInput"></param>
        /// <param name="joystickControllerModule"></param>
        public JoystickBrakeControlHandler(PlayerInput playerInput, JoystickVehicleControllerModule joystickControllerModule)
        {
            _joystickControllerModule = joystickControllerModule;

            foreach (var action in joystickControllerModule.Settings.Actions.Brake)
            {
                // FindAction matches the configured action's id in playerInput.actions; an id that
                // is not found there adds a null entry.
                _brakeActions.Add(playerInput.actions.FindAction(action.action.id));
            }
            foreach (var action in joystickControllerModule.Settings.Actions.HandBrake)
            {
                _handbrakeActions.Add(playerInput.actions.FindAction(action.action.id));
            }
            
            // Create a new instance of controller braking strategy from VehicleBrakingSetup if the configuration has one assigned.
            _controllerBrakingStrategy = _joystickControllerModule.Settings.BrakingSetup?.CreateControllerStrategy();
        }

        public void Delete()
        {
            _joystickControllerModule = null;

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

            // Disposed here because the constructor created it.
            _controllerBrakingStrategy?.Dispose();
            _controllerBrakingStrategy = null;
        }

        public IControllerModule GetParentModule()
        {
            return _joystickControllerModule;
        }

        /// <summary>
        /// No reaction to committed positions is needed here.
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

            // The previous position goes to the strategy along with the new raw value.
            _brakePedalPosition = ProcessBrakePedalPosition(RetrieveBrakePedalRawValue(), _brakePedalPosition);
            // The handbrake is not processed.
            _handBrakePosition = RetrieveHandBrakeRawValue();

            // False whenever both stored values are 0, even while enabled.
            return _brakePedalPosition != 0 || _handBrakePosition != 0;
        }
        
        /// <summary>
        /// Reads the action values without processing and without changing state.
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
        /// With no strategy the raw reading is returned as it is.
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
