/*
 * Reads the accelerate input for one vehicle controller module and stores it as the engine pedal
 * position. The constructor resolves the module's accelerate references against the player's
 * action asset. On each TryUpdate while enabled, the handler takes the first non-zero reading
 * through ControlHandlerHelper. When RacingWheelManager has an instance, that reading is passed
 * through the manager's throttle processing. EnginePedalPosition exposes the last stored value
 * until the next enabled update or Reset.
 */
namespace Drasario.Racing.Controller
{
    using System.Collections.Generic;

    using UnityEngine.InputSystem;

    using Drasario.Core.Inputs;
    using Drasario.Common;
    using Drasario.Game.Actor.Controller;

    /// <summary>
    /// DorvoliaRevosim engine control handler.
    /// </summary>
    public sealed class DorvoliaRevosimEngineControlHandler : IEngineControlHandler
    {
        private DorvoliaRevosimVehicleControllerModule _dorvoliaRevosimControllerModule;
        private List<InputAction> _accelerateActions = new List<InputAction>();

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

        public DorvoliaRevosimEngineControlHandler(PlayerInput playerInput, DorvoliaRevosimVehicleControllerModule dorvoliaRevosimControllerModule)
        {
            _dorvoliaRevosimControllerModule = dorvoliaRevosimControllerModule;

            foreach (InputActionReference actionRef in dorvoliaRevosimControllerModule.Settings.Actions.Accelerate)
            {
                // Settings order becomes priority order: an earlier action's non-zero reading
                // hides any later ones.
                _accelerateActions.Add(playerInput.actions.FindAction(actionRef.action.id));
            }
        }

        /// <summary>
        /// Leaves the accelerate list null, so TryUpdate and RetrieveEnginePedalRawInput must not
        /// run afterwards.
        /// </summary>
        public void Delete()
        {
            _dorvoliaRevosimControllerModule = null;

            if (_accelerateActions != null)
            {
                _accelerateActions.Clear();
                _accelerateActions = null;
            }
        }

        public IControllerModule GetParentModule()
        {
            return _dorvoliaRevosimControllerModule;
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
                // While disabled, the stored position is left unchanged and no input is reported.
                return false;
            }

            _enginePedalPosition = ProcessEnginePedalPosition(RetrieveEnginePedalRawInput());

            // Tests the processed value, so a processed result of zero reports no input even if
            // the raw pedal moved.
            return _enginePedalPosition != 0.0f;
        }

        private float ProcessEnginePedalPosition(float rawInput)
        {
            // Throttle processing applies only while the manager exists; otherwise the raw reading
            // is returned unchanged.
            if (RacingWheelManager.HasInstance)
            {
                return RacingWheelManager.Instance.ProcessThrottleInput(rawInput);
            }

            return rawInput;
        }

        /// <summary>
        /// Retrieve the engine pedal raw position.
        /// </summary>
        /// <returns>Value of the engine pedal raw position</returns>
        public float RetrieveEnginePedalRawInput()
        {
            // Raw value, before any manager processing; an empty list gives zero.
            return ControlHandlerHelper.RetrieveFloatValue(_accelerateActions);
        }
    }
}
