/*
 * Connects a gamepad to a vehicle through steering, engine, brake and gearbox control handlers.
 * Initialize records the device from the PlayerInput, then lets the virtual AddControlHandlers
 * build the handlers and AddActionControllers add matching vehicle action controllers to a shared
 * set. RegisterHandlers later finds those controllers on the parent GameController by type to
 * attach or detach each handler. TryEnableModule, Reset and Delete act on the same handlers, and
 * ChangeDevice swaps the stored device and notifies DeviceChangedEvent subscribers.
 */
using System;
using System.Collections.Generic;
using Drasario.Core.Inputs;
using Drasario.Game.Actor.Controller;
using Drasario.Vehicle;
using UnityEngine.InputSystem;

namespace Drasario.Racing.Controller
{
    public class GamepadVehicleControllerModule : IControllerModule
    {
        /// <summary>
        /// Both are nulled by Delete; before Initialize and after Delete, DeviceId and HasDeviceId
        /// throw because the device is null.
        /// </summary>
        private GamepadVehicleControllerModuleSettings _settings = null;
        private InputDevice _inputDevice = null;

        /// <summary>
        /// Created by AddControlHandlers in Initialize. Reset, TryEnableModule, ChangeDevice and
        /// SetGearBoxType use them without null checks.
        /// </summary>
        private GamepadSteeringControlHandler _gamepadSteeringControlHandler = null;
        private GamepadEngineControlHandler _gamepadEngineControlHandler = null;
        private GamepadBrakeControlHandler _gamepadBrakeControlHandler = null;
        private GamepadGearboxControlHandler _gamepadGearboxControlHandler = null;

        public int DeviceId => _inputDevice.deviceId;
        /// <summary>
        /// A negative deviceId counts as having no id.
        /// </summary>
        public bool HasDeviceId => DeviceId >= 0;
        public GamepadVehicleControllerModuleSettings Settings => _settings;
        public InputDevice InputDevice => _inputDevice;

        protected GamepadSteeringControlHandler GamepadSteeringControlHandler => _gamepadSteeringControlHandler;
        protected GamepadEngineControlHandler GamepadEngineControlHandler => _gamepadEngineControlHandler;
        protected GamepadBrakeControlHandler GamepadBrakeControlHandler => _gamepadBrakeControlHandler;
        protected GamepadGearboxControlHandler GamepadGearboxControlHandler => _gamepadGearboxControlHandler;

        /// <summary>
        /// Removing before adding keeps each delegate subscribed at most once, so subscribing the
        /// same handler twice still gives one call per device change.
        /// </summary>
        public event Action DeviceChangedEvent
        {
            add
            {
                _deviceChangedEvent -= value;
                _deviceChangedEvent += value;
            }
            remove => _deviceChangedEvent -= value;
        }

        private Action _deviceChangedEvent = null;

        public GamepadVehicleControllerModule(GameController parentGameController, GamepadVehicleControllerModuleSettings settings) : base(parentGameController)
        {
            _settings = settings;
        }

        /// <summary>
        /// Each handler is deleted and its field nulled, so a repeated Delete skips it; base.Delete
        /// runs after this module's references are released.
        /// </summary>
        public override void Delete()
        {
            if (_gamepadSteeringControlHandler != null)
            {
                _gamepadSteeringControlHandler.Delete();
                _gamepadSteeringControlHandler = null;
            }

            if (_gamepadEngineControlHandler != null)
            {
                _gamepadEngineControlHandler.Delete();
                _gamepadEngineControlHandler = null;
            }

            if (_gamepadBrakeControlHandler != null)
            {
                _gamepadBrakeControlHandler.Delete();
                _gamepadBrakeControlHandler = null;
            }

            if (_gamepadGearboxControlHandler != null)
            {
                _gamepadGearboxControlHandler.Delete();
                _gamepadGearboxControlHandler = null;
            }

            _settings = null;
            _inputDevice = null;

            base.Delete();
        }

        public override void Initialize(GameController.ModulesInitializationParameters initializationParameters, ref HashSet<IActionController> actionControllers)
        {
            // Stored before the Add calls, so handlers built there can already read InputDevice.
            _inputDevice = initializationParameters.playerInput.GetDevice<InputDevice>();

            // The handlers must exist before action controllers are added and before ChangeDevice,
            // which may reset the steering handler.
            AddControlHandlers(initializationParameters.playerInput);
            AddActionControllers(ref actionControllers);

            // The device just stored is passed in, so ChangeDevice's equality check returns at
            // once: there is no steering reset and no DeviceChangedEvent during Initialize.
            ChangeDevice(_inputDevice, false);
        }

        /// <summary>
        /// Each handler goes only to the action controller of its own type; if
        /// TryGetActionController fails, that handler is left unregistered without error. The false
        /// branch repeats the same lookups to detach.
        /// </summary>
        public override void RegisterHandlers(bool enable)
        {
            if (enable)
            {
                if (ParentGameController.TryGetActionController<VehicleEngineController>(out var engineActionController))
                {
                    engineActionController.TryAddEngineControlHandler(_gamepadEngineControlHandler);
                }

                if (ParentGameController.TryGetActionController<VehicleBrakeController>(out var brakeActionController))
                {
                    brakeActionController.TryAddBrakeControlHandler(_gamepadBrakeControlHandler);
                }

                if (ParentGameController.TryGetActionController<VehicleSteeringController>(out var steeringActionController))
                {
                    steeringActionController.TryAddSteeringControlHandler(_gamepadSteeringControlHandler);
                }

                if (ParentGameController.TryGetActionController<VehicleGearBoxController>(out var gearboxActionController))
                {
                    gearboxActionController.TryAddGearboxControlHandler(_gamepadGearboxControlHandler);
                }
            }
            else
            {
                if (ParentGameController.TryGetActionController<VehicleEngineController>(out var engineActionController))
                {
                    engineActionController.TryRemoveEngineControlHandler(_gamepadEngineControlHandler);
                }

                if (ParentGameController.TryGetActionController<VehicleBrakeController>(out var brakeActionController))
                {
                    brakeActionController.TryRemoveBrakeControlHandler(_gamepadBrakeControlHandler);
                }

                if (ParentGameController.TryGetActionController<VehicleSteeringController>(out var steeringActionController))
                {
                    steeringActionController.TryRemoveSteeringControlHandler(_gamepadSteeringControlHandler);
                }

                if (ParentGameController.TryGetActionController<VehicleGearBoxController>(out var gearboxActionController))
                {
                    gearboxActionController.TryRemoveGearboxControlHandler(_gamepadGearboxControlHandler);
                }
            }
        }

        /// <summary>
        /// Throws before Initialize or after Delete, because the handler fields are then null.
        /// </summary>
        public override void Reset()
        {
            _gamepadEngineControlHandler.Reset();
            _gamepadBrakeControlHandler.Reset();
            _gamepadSteeringControlHandler.Reset();
            _gamepadGearboxControlHandler.Reset();
        }

        /// <summary>
        /// All four flags take the requested value before the base call, whatever it returns.
        /// </summary>
        public override bool TryEnableModule(bool enable)
        {
            _gamepadSteeringControlHandler.IsSteeringHandlerEnabled = enable;
            _gamepadEngineControlHandler.IsEngineHandlerEnabled = enable;
            _gamepadBrakeControlHandler.IsBrakeHandlerEnabled = enable;
            _gamepadGearboxControlHandler.IsGearboxHandlerEnabled = enable;

            return base.TryEnableModule(enable);
        }

        /// <summary>
        /// Only the steering handler is reset on a switch; the engine, brake and gearbox handlers
        /// keep their state.
        /// </summary>
        public override void ChangeDevice(InputDevice inputDevice, bool changeInputId)
        {
            // A matching reference, including null to null, means nothing is reset and the event
            // does not fire.
            if(_inputDevice == inputDevice)
            {
                return;
            }

            // The reset comes before the swap, so subscribers run with the steering handler
            // already reset.
            _gamepadSteeringControlHandler.Reset();

            _inputDevice = inputDevice;

            if (changeInputId)
            {
                _inputDevice = inputDevice;
            }

            _deviceChangedEvent?.Invoke();
        }

        /// <summary>
        /// Only acts while the gearbox handler is enabled. For example, an enabled handler followed
        /// by Automatic ends up disabled. A later non-Automatic call then hits the early return,
        /// and the handler stays disabled until TryEnableModule(true) sets the flag again.
        /// </summary>
        public void SetGearBoxType(GearBoxType gearboxType)
        {
            if (!_gamepadGearboxControlHandler.IsGearboxHandlerEnabled)
            {
                return;
            }

            if (gearboxType == GearBoxType.Automatic)
            {
                _gamepadGearboxControlHandler.IsGearboxHandlerEnabled = false;
            }
            else
            {
                _gamepadGearboxControlHandler.IsGearboxHandlerEnabled = true;
            }
        }

        /// <summary>
        /// Enables or disables the current gyroscope according to GyroscopeConfigFlag; with no
        /// device assigned or no gyroscope present, the gyroscope's state is left unchanged.
        /// </summary>
        public override void ApplyConfig(GameControllerConfig config)
        {
            if(_inputDevice != null && Gyroscope.current != null)
            {
                if (config.HasConfigFlag<GyroscopeConfigFlag>())
                {
                    // Gyroscope.current is the Input System's global device, so this affects it
                    // for every consumer, not just this module.
                    InputSystem.EnableDevice(Gyroscope.current);
                }
                else
                {
                    InputSystem.DisableDevice(Gyroscope.current);
                }
            }
        }

        /// <summary>
        /// Lets a subclass substitute a handler; set it before RegisterHandlers(true) so that the
        /// same instance is later detached, reset and deleted. The gearbox handler has no such
        /// setter.
        /// </summary>
        protected void SetSteeringControlHandler(GamepadSteeringControlHandler steeringControlHandler)
        {
            _gamepadSteeringControlHandler = steeringControlHandler;
        }

        protected void SetEngineControlHandler(GamepadEngineControlHandler engineControlHandler)
        {
            _gamepadEngineControlHandler = engineControlHandler;
        }

        protected void SetBrakeControlHandler(GamepadBrakeControlHandler brakeControlHandler)
        {
            _gamepadBrakeControlHandler = brakeControlHandler;
        }

        /// <summary>
        /// Overrides should call this first, since these handlers are used elsewhere without null
        /// checks.
        /// </summary>
        protected virtual void AddControlHandlers(PlayerInput playerInput)
        {
            _gamepadSteeringControlHandler = new GamepadSteeringControlHandler(playerInput, this);
            _gamepadEngineControlHandler = new GamepadEngineControlHandler(playerInput, this);
            _gamepadBrakeControlHandler = new GamepadBrakeControlHandler(playerInput, this);
            _gamepadGearboxControlHandler = new GamepadGearboxControlHandler(playerInput, this);
        }

        /// <summary>
        /// Fills the caller's set in place; RegisterHandlers can only attach a handler whose
        /// controller type was added here or by an override.
        /// </summary>
        protected virtual void AddActionControllers(ref HashSet<IActionController> actionControllers)
        {
            actionControllers.Add(new VehicleSteeringController());
            actionControllers.Add(new VehicleEngineController());
            actionControllers.Add(new VehicleBrakeController());
            actionControllers.Add(new VehicleGearBoxController());
        }

        /// <summary>
        /// There is nothing to connect, because the handlers receive the PlayerInput in their
        /// constructors, so both methods report success.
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
