namespace Drasario.Racing.Controller
{
    using System.Collections.Generic;

    using UnityEngine.InputSystem;

    using Drasario.Common;
    using Drasario.Game.Actor.Controller;

    /// <summary>
    /// Gamepad engine control handler.
    /// </summary>
    public sealed class GamepadEngineControlHandler : IEngineControlHandler
    {

        private GamepadVehicleControllerModule _gamepadControllerModule;
        private List<InputAction> _accelerateActions = new List<InputAction>();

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

            protected set
            {
                _enginePedalPosition = value;
            }
        }

        public GamepadEngineControlHandler(PlayerInput playerInput, GamepadVehicleControllerModule gamepadControllerModule)
        {
            _gamepadControllerModule = gamepadControllerModule;

            // References are resolved by id in this player's own action asset.
            foreach (InputActionReference actionRef in gamepadControllerModule.Settings.Actions.Accelerate)
            {
                _accelerateActions.Add(playerInput.actions.FindAction(actionRef.action.id));
            }
        }

        /// <summary>
        /// The action list is nulled here, so TryUpdate must not be called after Delete.
        /// </summary>
        public void Delete()
        {
            _gamepadControllerModule = null;

            if (_accelerateActions != null)
            {
                _accelerateActions.Clear();
                _accelerateActions = null;
            }
        }


        /// <summary>
        /// Gets the parent module of this handler.
        /// </summary>
        /// <returns>The parent module</returns>
        public IControllerModule GetParentModule()
        {
            return _gamepadControllerModule;
        }

        /// <summary>
        /// Called when the handler is committed.
        /// </summary>
        /// <param name="committedHandler">Committed handler</param>
        public void OnEnginePedalPositionCommitted(IEngineControlHandler committedHandler, bool isEngineControlEnabled)
        {

        }

        /// <summary>
        /// Reset the handler to its default state.
        /// </summary>
        public void Reset()
        {
            // Reset is the only place the position is cleared. A disabled handler keeps its last
            // value.
            _enginePedalPosition = 0.0f;
        }

        /// <summary>
        /// Try to update the handler.
        /// </summary>
        /// <returns>Prioritized result</returns>
        public bool TryUpdate()
        {
            // While disabled, EnginePedalPosition is left as it was, not zeroed.
            if (!IsEngineHandlerEnabled)
            {
                return false;
            }

            _enginePedalPosition = RetrieveEnginePedalRawInput();

            // Only a nonzero pedal reports input, so a released pedal returns false even though
            // the position was updated to 0.
            return _enginePedalPosition != 0.0f;
        }

        /// <summary>
        /// Retrieve the engine pedal raw position.
        /// </summary>
        /// <returns>Value of the engine pedal raw position</returns>
        public float RetrieveEnginePedalRawInput()
        {
            return ControlHandlerHelper.RetrieveFloatValue(_accelerateActions);
        }
    }
}
