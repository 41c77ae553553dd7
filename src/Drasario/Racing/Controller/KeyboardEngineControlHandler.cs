/*
 * Reads the accelerate input for one keyboard controller module and keeps it as the engine pedal
 * position. The constructor resolves the module's accelerate references in the player's action
 * asset. Each enabled TryUpdate stores the first non-zero reading, taken through
 * ControlHandlerHelper, unchanged. EnginePedalPosition returns that stored value until the next
 * enabled update or Reset.
 */
namespace Drasario.Racing.Controller
{
    using System.Collections.Generic;

    using Drasario.Core.Inputs;
    using Drasario.Common;
    using UnityEngine.InputSystem;

    using Drasario.Game.Actor.Controller;

    /// <summary>
    /// Keyboard engine control handler.
    /// </summary>
    public sealed class KeyboardEngineControlHandler : IEngineControlHandler
    {

        private List<InputAction> _accelerateActions = new List<InputAction>();

        private KeyboardVehicleControllerModule _keyboardControllerModule;

        /// <summary>
        /// Disabling only stops updates; the last pedal position stays readable until Reset clears
        /// it.
        /// </summary>
        private bool _isEngineHandlerEnabled;
        private float _enginePedalPosition;

        public bool IsEngineHandlerEnabled
        {
            get
            {
                return _isEngineHandlerEnabled;
            }

            set
            {
                _isEngineHandlerEnabled = value;
            }
        }

        public float EnginePedalPosition
        {
            get
            {
                return _enginePedalPosition;
            }
        }

        public KeyboardEngineControlHandler(PlayerInput playerInput, KeyboardVehicleControllerModule keyboardControllerModule)
        {
            _keyboardControllerModule = keyboardControllerModule;

            foreach (InputActionReference actionRef in keyboardControllerModule.Settings.Actions.Accelerate)
            {
                // Settings order is the priority: an earlier action's non-zero reading hides later
                // ones.
                _accelerateActions.Add(playerInput.actions.FindAction(actionRef.action.id));
            }
        }

        /// <summary>
        /// Leaves the list null, so TryUpdate and raw reads must not run afterwards.
        /// </summary>
        public void Delete()
        {
            _keyboardControllerModule = null;
            if (_accelerateActions != null)
            {
                _accelerateActions.Clear();
                _accelerateActions = null;
            }
        }

        /// <summary>
        /// Reset the handler to its default state.
        /// </summary>
        public void Reset()
        {
            // Clears only the pedal value; the enabled flag is kept.
            _enginePedalPosition = 0.0f;
        }

        /// <summary>
        /// Try to update the handler.
        /// </summary>
        /// <returns>Prioritized result</returns>
        public bool TryUpdate()
        {
            if (!IsEngineHandlerEnabled)
            {
                // While disabled, the stored position is left as it was and no input is reported.
                return false;
            }

            _enginePedalPosition = RetrieveEnginePedalRawInput();

            // Any non-zero reading, negative included, counts as input.
            return _enginePedalPosition != 0.0f;
        }

        /// <summary>
        /// Retrieve the engine pedal raw position.
        /// </summary>
        /// <returns>Value of the engine pedal raw position</returns>
        public float RetrieveEnginePedalRawInput()
        {
            // Gives zero for an empty list or when every action reads zero.
            return ControlHandlerHelper.RetrieveFloatValue(_accelerateActions);
        }

        /// <summary>
        /// Called when the handler is committed.
        /// </summary>
        /// <param name="committedHandler">Committed handler</param>
        public void OnEnginePedalPositionCommitted(IEngineControlHandler committedHandler, bool isEngineControlEnabled)
        {

        }

        public IControllerModule GetParentModule()
        {
            return _keyboardControllerModule;
        }
    }
}
