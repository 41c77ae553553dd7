/*
 * Reads brake and handbrake input for one keyboard controller module. The constructor resolves the
 * module's configured brake and handbrake actions in the player's action set by id. This handler
 * has no braking strategy, so each enabled TryUpdate stores both raw action values directly. Reset
 * zeroes both positions, and Delete releases the action lists and the module.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Game.Actor.Controller;
using UnityEngine.InputSystem;

namespace Drasario.Racing.Controller
{
    /// <summary>
    /// Class for a standard keyboard braking Handler.
    /// </summary>
    public sealed class KeyboardBrakeControlHandler : IBrakeControlHandler
    {
        /// <summary>
        /// Parent module, returned by GetParentModule and cleared by Delete.
        /// </summary>
        private KeyboardVehicleControllerModule _keyboardControllerModule;
        private bool _isBrakeHandlerEnabled;
        private float _brakePedalPosition;
        private float _handBrakePosition;
        
        #region Fields

        /// <summary>
        /// Filled once in the constructor, in settings order.
        /// </summary>
        private List<InputAction> _brakeActions = new List<InputAction>();
        private List<InputAction> _handbrakeActions = new List<InputAction>();

        #endregion

        //=========================================

        #region Gets / Sets

        public bool IsBrakeHandlerEnabled
        {
            get => _isBrakeHandlerEnabled;
            // While false, TryUpdate returns false and the positions keep their last values until
            // Reset is called.
            set => _isBrakeHandlerEnabled = value;
        }

        /// <summary>
        /// Equals the raw brake reading from the last enabled update, because nothing processes it.
        /// </summary>
        public float BrakePedalPosition => _brakePedalPosition;

        public float HandbrakePosition => _handBrakePosition;

        #endregion

        //=========================================

        /// <summary>
        /// Keyboard Controller constructor
        /// </summary>
        /// <param name="playerInput"></param>
        /// <param name="keyboardControllerModule"></param>
        public KeyboardBrakeControlHandler(PlayerInput playerInput, KeyboardVehicleControllerModule keyboardControllerModule)
        {
            _keyboardControllerModule = keyboardControllerModule;

            foreach (var action in keyboardControllerModule.Settings.Actions.Brake)
            {
                // Resolved by id in playerInput.actions; an id that is not found there adds a null
                // entry.
                _brakeActions.Add(playerInput.actions.FindAction(action.action.id));
            }
            foreach (var action in keyboardControllerModule.Settings.Actions.HandBrake)
            {
                _handbrakeActions.Add(playerInput.actions.FindAction(action.action.id));
            }
        }

        public void Delete()
        {
            _keyboardControllerModule = null;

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

            // Stored unprocessed; nothing smooths or reshapes it for the keyboard.
            _brakePedalPosition = RetrieveBrakePedalRawValue();
            _handBrakePosition = RetrieveHandBrakeRawValue();

            // True only when some braking input is non-zero.
            return _brakePedalPosition != 0 || _handBrakePosition != 0;
        }
        
        /// <summary>
        /// Raw reading that leaves the stored positions unchanged.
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
        /// Committed positions need no reaction from this handler.
        /// </summary>
        public void OnBrakingPedalPositionCommitted(IBrakeControlHandler committedHandler, bool isBrakingControlEnabled)
        {
            
        }

        public void OnHandbrakeCommitted(IBrakeControlHandler committedHandler, bool isBrakingControlEnabled)
        {
            
        }

        public IControllerModule GetParentModule()
        {
            return _keyboardControllerModule;
        }
    }
}
