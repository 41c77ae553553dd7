/*
 * Connects one racing-wheel input device to a vehicle's controls. It builds steering, engine,
 * brake and gearbox handlers from the player's input and hooks them into the matching action
 * controllers of the parent game controller. Initialize must run first: it picks the player's
 * device, records its id, creates the handlers and adds the four action controllers to the shared
 * set. RegisterHandlers can then attach or detach the handlers. If the player has no device,
 * Initialize returns early and every handler stays null, which is why the later methods test the
 * handlers before using them. Delete deletes the handlers and clears the device state before the
 * base cleanup runs.
 */
using Drasario.Core.Inputs;
using Drasario.Game.Actor.Controller;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.Racing.Controller
{
    /// <summary>
    /// Besides the shared module members, it exposes its steering handler through
    /// RacingWheelSteeringControlHandler, typed as IRacingWheelSteeringControlHandler.
    /// </summary>
    public class DorvoliaRevosimVehicleControllerModule : IControllerModule, IRacingWheelVehicleControllerModule
    {
        /// <summary>
        /// Settings asset passed in at construction. Delete sets it to null, so Settings returns
        /// null after that.
        /// </summary>
        private DorvoliaRevosimVehicleControllerModuleSettings _settings;

        /// <summary>
        /// Device id recorded by Initialize. It is -1 until then and again after Delete.
        /// ChangeDevice overwrites it only when its changeInputId argument is true and the new
        /// device is not null.
        /// </summary>
        private int _deviceId = -1;
        /// <summary>
        /// Device in current use. Only ChangeDevice assigns it, and Delete clears it.
        /// </summary>
        private InputDevice _inputDevice;

        private DorvoliaRevosimSteeringControlHandler _dorvoliaRevosimSteeringControlHandler;
        private DorvoliaRevosimEngineControlHandler _dorvoliaRevosimEngineControlHandler;
        private DorvoliaRevosimBrakeControlHandler _dorvoliaRevosimBrakeControlHandler;
        private DorvoliaRevosimGearboxControlHandler _dorvoliaRevosimGearboxControlHandler;

        /// <summary>
        /// Reads the id from the live device, not from _deviceId. After ChangeDevice(null, true),
        /// this returns -1 while HasDeviceId still reports the id recorded earlier.
        /// </summary>
        public int DeviceId => (_inputDevice != null) ? _inputDevice.deviceId : -1;
        /// <summary>
        /// Based on the stored id only, so it does not show whether a device object is currently
        /// assigned.
        /// </summary>
        public bool HasDeviceId => _deviceId >= 0;

        public DorvoliaRevosimVehicleControllerModuleSettings Settings => _settings;
        public InputDevice InputDevice => _inputDevice;
        public IRacingWheelSteeringControlHandler RacingWheelSteeringControlHandler => _dorvoliaRevosimSteeringControlHandler;


        /// <summary>
        /// Stores the settings and creates nothing else. The handlers and the device come later,
        /// from Initialize.
        /// </summary>
        public DorvoliaRevosimVehicleControllerModule(GameController parentGameController, DorvoliaRevosimVehicleControllerModuleSettings settings) : base(parentGameController)
        {
            _settings = settings;
        }

        /// <summary>
        /// Deletes and drops each handler that exists, then resets the settings, the id and the
        /// device, and calls the base Delete last. A module that never initialized has null
        /// handlers, and they are skipped.
        /// </summary>
        public override void Delete()
        {
            if (_dorvoliaRevosimSteeringControlHandler != null)
            {
                _dorvoliaRevosimSteeringControlHandler.Delete();
                _dorvoliaRevosimSteeringControlHandler = null;
            }

            if (_dorvoliaRevosimEngineControlHandler != null)
            {
                _dorvoliaRevosimEngineControlHandler.Delete();
                _dorvoliaRevosimEngineControlHandler = null;
            }

            if (_dorvoliaRevosimBrakeControlHandler != null)
            {
                _dorvoliaRevosimBrakeControlHandler.Delete();
                _dorvoliaRevosimBrakeControlHandler = null;
            }

            if (_dorvoliaRevosimGearboxControlHandler != null)
            {
                _dorvoliaRevosimGearboxControlHandler.Delete();
                _dorvoliaRevosimGearboxControlHandler = null;
            }

            _settings = null;
            // Back to -1 so HasDeviceId turns false.
            _deviceId = -1;
            _inputDevice = null;

            base.Delete();
        }

        /// <summary>
        /// Order matters here. The device id must be known and the handlers created before
        /// ChangeDevice runs, because ChangeDevice resets the steering handler when the device
        /// changes.
        /// </summary>
        public override void Initialize(GameController.ModulesInitializationParameters initializationParameters, ref HashSet<IActionController> actionControllers)
        {
            var inputDevice = initializationParameters.playerInput.GetDevice<InputDevice>();
            // No device means no handlers and no action controllers from this module. The null
            // checks in the other methods rely on this.
            if (inputDevice == null) { return; }
            _deviceId = inputDevice.deviceId;
            AddControlHandlers(initializationParameters.playerInput);
            AddActionControllers(ref actionControllers);

            // Looks the device up again by its id through InputSystem. Because _inputDevice is
            // still null on the first call, any device found passes ChangeDevice's inequality test
            // and is stored. The false argument keeps the _deviceId value just recorded.
            ChangeDevice(InputSystem.GetDeviceById(_deviceId), false);
        }

        /// <summary>
        /// True attaches each existing handler to its action controller on the parent game
        /// controller, and false detaches it. When the parent has no controller of a given type, or
        /// the handler is null, that pair is skipped.
        /// </summary>
        public override void RegisterHandlers(bool enable)
        {
            if(enable == true)
            {
                if(ParentGameController.TryGetActionController(out VehicleEngineController engineController) == true)
                {
                    if (_dorvoliaRevosimEngineControlHandler != null) { engineController.TryAddEngineControlHandler(_dorvoliaRevosimEngineControlHandler); }
                }

                if (ParentGameController.TryGetActionController(out VehicleBrakeController brakeController) == true)
                {
                    if (_dorvoliaRevosimBrakeControlHandler != null) { brakeController.TryAddBrakeControlHandler(_dorvoliaRevosimBrakeControlHandler); }
                }

                if (ParentGameController.TryGetActionController(out VehicleSteeringController steeringController) == true)
                {
                    if (_dorvoliaRevosimSteeringControlHandler != null) { steeringController.TryAddSteeringControlHandler(_dorvoliaRevosimSteeringControlHandler); }
                }

                if (ParentGameController.TryGetActionController(out VehicleGearBoxController gearboxController) == true)
                {
                    if (_dorvoliaRevosimGearboxControlHandler != null) { gearboxController.TryAddGearboxControlHandler(_dorvoliaRevosimGearboxControlHandler); }
                }
            }
            else
            {
                // Mirrors the attach branch with the Try-remove calls, for the same four
                // controller types.
                if (ParentGameController.TryGetActionController(out VehicleEngineController engineController) == true)
                {
                    if (_dorvoliaRevosimEngineControlHandler != null) { engineController.TryRemoveEngineControlHandler(_dorvoliaRevosimEngineControlHandler); }
                }
                if (ParentGameController.TryGetActionController(out VehicleBrakeController brakeController) == true)
                {
                    if (_dorvoliaRevosimBrakeControlHandler != null) { brakeController.TryRemoveBrakeControlHandler(_dorvoliaRevosimBrakeControlHandler); }
                }

                if (ParentGameController.TryGetActionController(out VehicleSteeringController steeringController) == true)
                {
                    if (_dorvoliaRevosimSteeringControlHandler != null) { steeringController.TryRemoveSteeringControlHandler(_dorvoliaRevosimSteeringControlHandler); }
                }

                if (ParentGameController.TryGetActionController(out VehicleGearBoxController gearboxController) == true)
                {
                    if (_dorvoliaRevosimGearboxControlHandler != null) { gearboxController.TryRemoveGearboxControlHandler(_dorvoliaRevosimGearboxControlHandler); }
                }
            }
        }

        /// <summary>
        /// Null-conditional calls, so a module whose Initialize returned early can still be reset.
        /// </summary>
        public override void Reset()
        {
            _dorvoliaRevosimEngineControlHandler?.Reset();
            _dorvoliaRevosimBrakeControlHandler?.Reset();
            _dorvoliaRevosimSteeringControlHandler?.Reset();
            _dorvoliaRevosimGearboxControlHandler?.Reset();
        }

        /// <summary>
        /// Sets the enabled flag on the handlers first, then leaves the returned result to the base
        /// TryEnableModule.
        /// </summary>
        public override bool TryEnableModule(bool enable)
        {
            if(_dorvoliaRevosimEngineControlHandler != null) { _dorvoliaRevosimSteeringControlHandler.IsSteeringHandlerEnabled = enable; }
            if (_dorvoliaRevosimEngineControlHandler != null) { _dorvoliaRevosimEngineControlHandler.IsEngineHandlerEnabled = enable; }
            if (_dorvoliaRevosimBrakeControlHandler != null) { _dorvoliaRevosimBrakeControlHandler.IsBrakeHandlerEnabled = enable; }
            if (_dorvoliaRevosimGearboxControlHandler != null) { _dorvoliaRevosimGearboxControlHandler.IsGearboxHandlerEnabled = enable; }

            return base.TryEnableModule(enable);
        }

        /// <summary>
        /// Passing the device already in use does nothing. A real change resets the steering
        /// handler before the new device is stored.
        /// </summary>
        public override void ChangeDevice(InputDevice inputDevice, bool changeInputId)
        {
            if (_inputDevice != inputDevice)
            {
                _dorvoliaRevosimSteeringControlHandler?.Reset();

                _inputDevice = inputDevice;

                // With false, the stored id from Initialize is kept. A null device never
                // overwrites the id, even with true.
                if(changeInputId == true)
                {
                    if (inputDevice != null) { _deviceId = inputDevice.deviceId; }
                }
            }
        }

        /// <summary>
        /// The body is empty, so any config passed in has no effect on this module.
        /// </summary>
        public override void ApplyConfig(GameControllerConfig config)
        {
            
        }

        /// <summary>
        /// These protected setters let subclasses that override AddControlHandlers install their
        /// own handler instances.
        /// </summary>
        protected void SetSteeringControlHandler(DorvoliaRevosimSteeringControlHandler steeringControlHandler)
        {
            _dorvoliaRevosimSteeringControlHandler = steeringControlHandler;
        }

        protected void SetEngineControlHandler(DorvoliaRevosimEngineControlHandler engineControlHandler)
        {
            _dorvoliaRevosimEngineControlHandler = engineControlHandler;
        }

        protected void SetBrakeControlHandler(DorvoliaRevosimBrakeControlHandler brakeControlHandler)
        {
            _dorvoliaRevosimBrakeControlHandler = brakeControlHandler;
        }

        /// <summary>
        /// Virtual so subclasses can build different handlers. Each handler receives the player's
        /// input and this module.
        /// </summary>
        protected virtual void AddControlHandlers(PlayerInput playerInput)
        {
            SetSteeringControlHandler(new DorvoliaRevosimSteeringControlHandler(playerInput, this));
            SetEngineControlHandler(new DorvoliaRevosimEngineControlHandler(playerInput, this));
            SetBrakeControlHandler(new DorvoliaRevosimBrakeControlHandler(playerInput, this));
            // The gearbox handler has no setter and is assigned directly.
            _dorvoliaRevosimGearboxControlHandler = new DorvoliaRevosimGearboxControlHandler(playerInput, this);
        }
        /// <summary>
        /// Adds fresh instances of the four vehicle action controllers to the set shared by the
        /// caller. Whether another module's controllers of the same types count as duplicates
        /// depends on those types' equality.
        /// </summary>
        protected virtual void AddActionControllers(ref HashSet<IActionController> actionControllers)
        {
            actionControllers.Add(new VehicleSteeringController());
            actionControllers.Add(new VehicleEngineController());
            actionControllers.Add(new VehicleBrakeController());
            actionControllers.Add(new VehicleGearBoxController());
        }

        /// <summary>
        /// No work is done here, and both hooks report success to the base class.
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
