/*
 * Drives a vehicle from a joystick-type device. It creates steering, engine, brake and gearbox
 * handlers from the player's input, then plugs them into the parent game controller's action
 * controllers of matching type. Call order: Initialize finds the player's device, stores its id,
 * builds the handlers, adds the action controllers to the shared set, and finally resolves the
 * device through ChangeDevice. After that, RegisterHandlers attaches or detaches the handlers.
 * When the player has no device, Initialize stops early and the handlers remain null, and the
 * other methods guard against that before touching them.
 */
using Drasario.Core.Inputs;
using Drasario.Game.Actor.Controller;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.Racing.Controller
{
    public class JoystickVehicleControllerModule : IControllerModule
    {
        private JoystickVehicleControllerModuleSettings _settings;

        /// <summary>
        /// Id captured during Initialize. It stays -1 before that and after Delete.
        /// </summary>
        private int _deviceId = -1;
        /// <summary>
        /// Current device. Only ChangeDevice sets it, and Delete clears it.
        /// </summary>
        private InputDevice _inputDevice;

        private JoystickSteeringControlHandler _joystickSteeringControlHandler;
        private JoystickEngineControlHandler _joystickEngineControlHandler;
        private JoystickBrakeControlHandler _joystickBrakeControlHandler;
        private JoystickGearboxControlHandler _joystickGearboxControlHandler;

        /// <summary>
        /// Taken from the assigned device rather than _deviceId. It returns -1 whenever no device
        /// is set, even if HasDeviceId is true.
        /// </summary>
        public int DeviceId => (_inputDevice != null) ? _inputDevice.deviceId : -1;
        /// <summary>
        /// True once Initialize has stored a non-negative id, whether or not a device is assigned
        /// at present.
        /// </summary>
        public bool HasDeviceId => _deviceId >= 0;

        public JoystickVehicleControllerModuleSettings Settings => _settings;
        public InputDevice InputDevice => _inputDevice;


        public JoystickVehicleControllerModule(GameController parentGameController, JoystickVehicleControllerModuleSettings settings) : base(parentGameController)
        {
            _settings = settings;
        }

        /// <summary>
        /// Each existing handler is deleted and set to null. Then the settings, id and device are
        /// cleared, and the base Delete runs at the end.
        /// </summary>
        public override void Delete()
        {
            if (_joystickSteeringControlHandler != null)
            {
                _joystickSteeringControlHandler.Delete();
                _joystickSteeringControlHandler = null;
            }

            if (_joystickEngineControlHandler != null)
            {
                _joystickEngineControlHandler.Delete();
                _joystickEngineControlHandler = null;
            }

            if (_joystickBrakeControlHandler != null)
            {
                _joystickBrakeControlHandler.Delete();
                _joystickBrakeControlHandler = null;
            }

            if (_joystickGearboxControlHandler != null)
            {
                _joystickGearboxControlHandler.Delete();
                _joystickGearboxControlHandler = null;
            }

            _settings = null;
            _deviceId = -1;
            _inputDevice = null;

            base.Delete();
        }

        /// <summary>
        /// The id must be stored and the handlers built before the final ChangeDevice call, since a
        /// device change resets the steering handler.
        /// </summary>
        public override void Initialize(GameController.ModulesInitializationParameters initializationParameters, ref HashSet<IActionController> actionControllers)
        {
            var inputDevice = initializationParameters.playerInput.GetDevice<InputDevice>();
            // Returning here leaves the handlers null and adds no action controllers to the set.
            if (inputDevice == null) { return; }
            _deviceId = inputDevice.deviceId;
            AddControlHandlers(initializationParameters.playerInput);
            AddActionControllers(ref actionControllers);

            // Re-fetches the device by id from InputSystem. The first time, _inputDevice is null,
            // so a found device differs and gets stored, and false leaves _deviceId unchanged.
            ChangeDevice(InputSystem.GetDeviceById(_deviceId), false);
        }

        /// <summary>
        /// For each of the four vehicle action controllers the parent has, adds (enable true) or
        /// removes (enable false) the matching handler. A pair is skipped when the controller is
        /// absent or the handler is null.
        /// </summary>
        public override void RegisterHandlers(bool enable)
        {
            if(enable == true)
            {
                if(ParentGameController.TryGetActionController(out VehicleEngineController engineController) == true)
                {
                    if (_joystickEngineControlHandler != null) { engineController.TryAddEngineControlHandler(_joystickEngineControlHandler); }
                }

                if (ParentGameController.TryGetActionController(out VehicleBrakeController brakeController) == true)
                {
                    if (_joystickBrakeControlHandler != null) { brakeController.TryAddBrakeControlHandler(_joystickBrakeControlHandler); }
                }

                if (ParentGameController.TryGetActionController(out VehicleSteeringController steeringController) == true)
                {
                    if (_joystickSteeringControlHandler != null) { steeringController.TryAddSteeringControlHandler(_joystickSteeringControlHandler); }
                }

                if (ParentGameController.TryGetActionController(out VehicleGearBoxController gearboxController) == true)
                {
                    if (_joystickGearboxControlHandler != null) { gearboxController.TryAddGearboxControlHandler(_joystickGearboxControlHandler); }
                }
            }
            else
            {
                // Same pairing as above, using the Try-remove calls.
                if (ParentGameController.TryGetActionController(out VehicleEngineController engineController) == true)
                {
                    if (_joystickEngineControlHandler != null) { engineController.TryRemoveEngineControlHandler(_joystickEngineControlHandler); }
                }
                if (ParentGameController.TryGetActionController(out VehicleBrakeController brakeController) == true)
                {
                    if (_joystickBrakeControlHandler != null) { brakeController.TryRemoveBrakeControlHandler(_joystickBrakeControlHandler); }
                }

                if (ParentGameController.TryGetActionController(out VehicleSteeringController steeringController) == true)
                {
                    if (_joystickSteeringControlHandler != null) { steeringController.TryRemoveSteeringControlHandler(_joystickSteeringControlHandler); }
                }

                if (ParentGameController.TryGetActionController(out VehicleGearBoxController gearboxController) == true)
                {
                    if (_joystickGearboxControlHandler != null) { gearboxController.TryRemoveGearboxControlHandler(_joystickGearboxControlHandler); }
                }
            }
        }

        /// <summary>
        /// Uses null-conditional calls, so it is harmless when Initialize bailed out before
        /// creating handlers.
        /// </summary>
        public override void Reset()
        {
            _joystickEngineControlHandler?.Reset();
            _joystickBrakeControlHandler?.Reset();
            _joystickSteeringControlHandler?.Reset();
            _joystickGearboxControlHandler?.Reset();
        }

        /// <summary>
        /// Applies the flag to the handlers, then returns whatever the base TryEnableModule
        /// returns.
        /// </summary>
        public override bool TryEnableModule(bool enable)
        {
            if(_joystickEngineControlHandler != null) { _joystickSteeringControlHandler.IsSteeringHandlerEnabled = enable; }
            if (_joystickEngineControlHandler != null) { _joystickEngineControlHandler.IsEngineHandlerEnabled = enable; }
            if (_joystickBrakeControlHandler != null) { _joystickBrakeControlHandler.IsBrakeHandlerEnabled = enable; }
            if (_joystickGearboxControlHandler != null) { _joystickGearboxControlHandler.IsGearboxHandlerEnabled = enable; }

            return base.TryEnableModule(enable);
        }

        /// <summary>
        /// The same device again is a no-op. A new one first resets the steering handler, then
        /// replaces _inputDevice.
        /// </summary>
        public override void ChangeDevice(InputDevice inputDevice, bool changeInputId)
        {
            if (_inputDevice != inputDevice)
            {
                _joystickSteeringControlHandler?.Reset();

                _inputDevice = inputDevice;

                // The id is overwritten only with true and a non-null device, so
                // ChangeDevice(null, true) keeps the old id.
                if(changeInputId == true)
                {
                    if (inputDevice != null) { _deviceId = inputDevice.deviceId; }
                }
            }
        }

        /// <summary>
        /// Left empty, so this module takes nothing from a config.
        /// </summary>
        public override void ApplyConfig(GameControllerConfig config)
        {
            
        }

        /// <summary>
        /// Protected setters used by AddControlHandlers, available to subclasses that build their
        /// own handlers.
        /// </summary>
        protected void SetSteeringControlHandler(JoystickSteeringControlHandler steeringControlHandler)
        {
            _joystickSteeringControlHandler = steeringControlHandler;
        }

        protected void SetEngineControlHandler(JoystickEngineControlHandler engineControlHandler)
        {
            _joystickEngineControlHandler = engineControlHandler;
        }

        protected void SetBrakeControlHandler(JoystickBrakeControlHandler brakeControlHandler)
        {
            _joystickBrakeControlHandler = brakeControlHandler;
        }

        /// <summary>
        /// Virtual factory for the handlers. Each one is given the player's input and this module.
        /// </summary>
        protected virtual void AddControlHandlers(PlayerInput playerInput)
        {
            SetSteeringControlHandler(new JoystickSteeringControlHandler(playerInput, this));
            SetEngineControlHandler(new JoystickEngineControlHandler(playerInput, this));
            SetBrakeControlHandler(new JoystickBrakeControlHandler(playerInput, this));
            // The gearbox handler is assigned directly; there is no setter for it.
            _joystickGearboxControlHandler = new JoystickGearboxControlHandler(playerInput, this);
        }
        /// <summary>
        /// Puts new instances of the four vehicle action controllers into the caller's shared set.
        /// </summary>
        protected virtual void AddActionControllers(ref HashSet<IActionController> actionControllers)
        {
            actionControllers.Add(new VehicleSteeringController());
            actionControllers.Add(new VehicleEngineController());
            actionControllers.Add(new VehicleBrakeController());
            actionControllers.Add(new VehicleGearBoxController());
        }

        /// <summary>
        /// Both input hooks do no work and return true.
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
