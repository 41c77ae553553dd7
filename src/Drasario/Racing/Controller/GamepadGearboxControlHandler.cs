/*
 * Reports shift-up and shift-down requests for the gamepad module from Input System actions. The
 * constructor looks up the settings' shift actions by id in the player's action asset, one list
 * per direction. Each enabled TryUpdate overwrites both flags through the shared per-frame helper,
 * and the flags hold until the next update or Reset. After Delete, the lists are null and the
 * handler must not be updated.
 */
using Drasario.Game.Actor.Controller;
using Drasario.Common;
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace Drasario.Racing.Controller
{
    public sealed class GamepadGearboxControlHandler : IGearboxControlHandler
    {
        private GamepadVehicleControllerModule _gamepadControllerModule;
        private bool _isGearboxHandlerEnabled;

        private bool _shiftUp;
        private bool _shiftDown;

        public bool IsGearboxHandlerEnabled { get => _isGearboxHandlerEnabled; set => _isGearboxHandlerEnabled = value; }
        public bool ShiftUp { get => _shiftUp; }
        public bool ShiftDown { get => _shiftDown; }

        /// <summary>
        /// Filled in settings order. An id that FindAction cannot resolve leaves a null entry in
        /// the list.
        /// </summary>
        private List<InputAction> _shiftUpActions = new List<InputAction>();
        private List<InputAction> _shiftDownActions = new List<InputAction>();

        public GamepadGearboxControlHandler(PlayerInput playerInput, GamepadVehicleControllerModule gamepadControllerModule)
        {
            _gamepadControllerModule = gamepadControllerModule;

            // Resolving by id in the player's asset ties the lookups to this player's action
            // instances rather than to the settings asset.
            for (int i = 0; i < gamepadControllerModule.Settings.Actions.ShiftUp.Count; i++)
            {
                _shiftUpActions.Add(playerInput.actions.FindAction(gamepadControllerModule.Settings.Actions.ShiftUp[i].action.id));
            }
            for (int i = 0; i < gamepadControllerModule.Settings.Actions.ShiftDown.Count; i++)
            {
                _shiftDownActions.Add(playerInput.actions.FindAction(gamepadControllerModule.Settings.Actions.ShiftDown[i].action.id));
            }
        }

        public void Delete()
        {
            _gamepadControllerModule = null;
            if (_shiftDownActions != null) { _shiftDownActions.Clear(); _shiftDownActions = null; }
            if (_shiftUpActions != null) { _shiftUpActions.Clear(); _shiftUpActions = null; }
        }

        public IControllerModule GetParentModule()
        {
            return _gamepadControllerModule;
        }

        public void Reset()
        {
            // Clears both requests without polling, so a stale shift does not carry over past a
            // Reset.
            _shiftDown = false;
            _shiftUp = false;
        }

        public bool TryUpdate()
        {
            if (!IsGearboxHandlerEnabled)
            {
                return false;
            }

            // Both directions are polled on every enabled update, so both flags can be true
            // together.
            _shiftUp = ControlHandlerHelper.RetrieveWasPerformedThisFrame(_shiftUpActions);
            _shiftDown = ControlHandlerHelper.RetrieveWasPerformedThisFrame(_shiftDownActions);

            // True if either direction fired; the individual flags say which one.
            return _shiftUp || _shiftDown;
        }
    }
}
