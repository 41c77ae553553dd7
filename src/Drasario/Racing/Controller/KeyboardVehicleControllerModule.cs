/*
 * Lets a keyboard drive a vehicle by building steering, engine, brake and gearbox handlers from
 * the player's input and registering them with the matching action controllers of the parent game
 * controller. Unlike the device-bound modules, it tracks no device or id, and Initialize always
 * creates the handlers. Reset and TryEnableModule use the handlers without null checks, so they
 * must be called between Initialize and Delete. Subclasses can reach the handlers through the
 * protected properties, or replace them by overriding AddControlHandlers.
 */
using Drasario.Core.Inputs;
using Drasario.Game.Actor.Controller;
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace Drasario.Racing.Controller
{
    public class KeyboardVehicleControllerModule : IControllerModule
    {
        /// <summary>
        /// Settings given at construction. Delete sets it to null.
        /// </summary>
        private KeyboardVehicleControllerModuleSettings _settings;

        private KeyboardBrakeControlHandler _keyboardBrakeControlHandler;
        private KeyboardEngineControlHandler _keyboardEngineControlHandler;
        private KeyboardSteeringControlHandler _keyboardSteeringControlHandler;
        private KeyboardGearboxControlHandler _keyboardGearboxControlHandler;

        public KeyboardVehicleControllerModuleSettings Settings => _settings;
        /// <summary>
        /// Protected read access to the handlers for subclasses.
        /// </summary>
        protected KeyboardBrakeControlHandler KeyboardBrakeControlHandler => _keyboardBrakeControlHandler;
        protected KeyboardEngineControlHandler KeyboardEngineControlHandler => _keyboardEngineControlHandler;
        protected KeyboardSteeringControlHandler KeyboardSteeringControlHandler => _keyboardSteeringControlHandler;
        protected KeyboardGearboxControlHandler KeyboardGearboxControlHandler => _keyboardGearboxControlHandler;

        public KeyboardVehicleControllerModule(GameController parentGameController, KeyboardVehicleControllerModuleSettings settings) : base(parentGameController)
        {
            _settings = settings;
        }

        /// <summary>
        /// Calls the base Delete first, then deletes and clears each existing handler and drops the
        /// settings.
        /// </summary>
        public override void Delete()
        {
            base.Delete();

            if (_keyboardBrakeControlHandler != null) { _keyboardBrakeControlHandler.Delete(); _keyboardBrakeControlHandler = null; }
            if (_keyboardEngineControlHandler != null) { _keyboardEngineControlHandler.Delete(); _keyboardEngineControlHandler = null; }
            if (_keyboardSteeringControlHandler != null) { _keyboardSteeringControlHandler.Delete(); _keyboardSteeringControlHandler = null; }
            if (_keyboardGearboxControlHandler != null) { _keyboardGearboxControlHandler.Delete(); _keyboardGearboxControlHandler = null; }

            _settings = null;
        }

        /// <summary>
        /// No device lookup or early return. The handlers and the four action controllers are
        /// always created, in that order.
        /// </summary>
        public override void Initialize(GameController.ModulesInitializationParameters initializationParameters, ref HashSet<IActionController> actionControllers)
        {
            AddControlHandlers(initializationParameters.playerInput);
            AddActionControllers(ref actionControllers);
        }

        /// <summary>
        /// With enable true, each handler is added to the parent's action controller of the
        /// matching type; with false, each is removed. A type the parent lacks is skipped. The
        /// handlers are passed without a null check.
        /// </summary>
        public override void RegisterHandlers(bool enable)
        {
            if (enable == true)
            {
                if (ParentGameController.TryGetActionController(out VehicleEngineController engineController) == true)
                {
                    engineController.TryAddEngineControlHandler(_keyboardEngineControlHandler);
                }
                if (ParentGameController.TryGetActionController(out VehicleBrakeController brakeController) == true)
                {
                    brakeController.TryAddBrakeControlHandler(_keyboardBrakeControlHandler);
                }
                if (ParentGameController.TryGetActionController(out VehicleSteeringController steeringController) == true)
                {
                    steeringController.TryAddSteeringControlHandler(_keyboardSteeringControlHandler);
                }
                if (ParentGameController.TryGetActionController(out VehicleGearBoxController gearboxController) == true)
                {
                    gearboxController.TryAddGearboxControlHandler(_keyboardGearboxControlHandler);
                }
            }
            else
            {
                if (ParentGameController.TryGetActionController(out VehicleEngineController engineController) == true)
                {
                    engineController.TryRemoveEngineControlHandler(_keyboardEngineControlHandler);
                }
                if (ParentGameController.TryGetActionController(out VehicleBrakeController brakeController) == true)
                {
                    brakeController.TryRemoveBrakeControlHandler(_keyboardBrakeControlHandler);
                }
                if (ParentGameController.TryGetActionController(out VehicleSteeringController steeringController) == true)
                {
                    steeringController.TryRemoveSteeringControlHandler(_keyboardSteeringControlHandler);
                }
                if (ParentGameController.TryGetActionController(out VehicleGearBoxController gearboxController) == true)
                {
                    gearboxController.TryRemoveGearboxControlHandler(_keyboardGearboxControlHandler);
                }
            }
        }

        /// <summary>
        /// Dereferences every handler directly, so all four must exist, as they do after
        /// Initialize.
        /// </summary>
        public override void Reset()
        {
            _keyboardEngineControlHandler.Reset();
            _keyboardBrakeControlHandler.Reset();
            _keyboardSteeringControlHandler.Reset();
            _keyboardGearboxControlHandler.Reset();
        }

        /// <summary>
        /// Sets all four handler flags, then returns the base TryEnableModule result. All four
        /// handlers must exist here too.
        /// </summary>
        public override bool TryEnableModule(bool enable)
        {
            _keyboardSteeringControlHandler.IsSteeringHandlerEnabled = enable;
            _keyboardGearboxControlHandler.IsGearboxHandlerEnabled = enable;
            _keyboardEngineControlHandler.IsEngineHandlerEnabled = enable;
            _keyboardBrakeControlHandler.IsBrakeHandlerEnabled = enable;

            return base.TryEnableModule(enable);
        }

        /// <summary>
        /// A keyboard module has no device to swap, so this does nothing for any arguments.
        /// </summary>
        public override void ChangeDevice(InputDevice inputDevice, bool changeDeviceId = false)
        {
        }

        /// <summary>
        /// Returns this module itself.
        /// </summary>
        public IControllerModule GetParentModule()
        {
            return this;
        }

        /// <summary>
        /// Empty body: configs have no effect on this module.
        /// </summary>
        public override void ApplyConfig(GameControllerConfig config)
        {
            
        }

        /// <summary>
        /// Protected setters for subclasses that want to install their own handler instances.
        /// </summary>
        protected void SetSteeringControlHandler(KeyboardSteeringControlHandler steeringControlHandler)
        {
            _keyboardSteeringControlHandler = steeringControlHandler;
        }

        protected void SetEngineControlHandler(KeyboardEngineControlHandler engineControlHandler)
        {
            _keyboardEngineControlHandler = engineControlHandler;
        }

        protected void SetBrakeControlHandler(KeyboardBrakeControlHandler brakeControlHandler)
        {
            _keyboardBrakeControlHandler = brakeControlHandler;
        }

        /// <summary>
        /// Creates all four handlers directly, each with the player's input and this module.
        /// </summary>
        protected virtual void AddControlHandlers(PlayerInput playerInput)
        {
            _keyboardSteeringControlHandler = new KeyboardSteeringControlHandler(playerInput, this);
            _keyboardEngineControlHandler = new KeyboardEngineControlHandler(playerInput, this);
            _keyboardBrakeControlHandler = new KeyboardBrakeControlHandler(playerInput, this);
            _keyboardGearboxControlHandler = new KeyboardGearboxControlHandler(playerInput, this);
        }

        /// <summary>
        /// Adds new instances of the four vehicle action controllers to the caller's shared set.
        /// </summary>
        protected virtual void AddActionControllers(ref HashSet<IActionController> actionControllers)
        {
            actionControllers.Add(new VehicleSteeringController());
            actionControllers.Add(new VehicleEngineController());
            actionControllers.Add(new VehicleBrakeController());
            actionControllers.Add(new VehicleGearBoxController());
        }

        /// <summary>
        /// Neither hook does any work, and both report success.
        /// </summary>
        protected override bool TryConnectToInputs()
        {
            return true;
        }

        protected override bool TryDisconnectFromInputs()
        {
            return true;
        }
    }
}
