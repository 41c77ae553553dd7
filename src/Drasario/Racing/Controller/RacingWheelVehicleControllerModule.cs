/*
 * Connects one input device, taken from the player's input, to a vehicle through four racing wheel
 * handlers for steering, engine, brake and gearbox. Initialize builds the handlers and adds
 * matching vehicle action controllers to the caller's set. RegisterHandlers then attaches or
 * detaches each handler on the parent's controller of the same kind, and TryEnableModule switches
 * the handlers on or off. The current device and a stored device id are kept apart, and
 * ChangeDevice notifies DeviceChanged subscribers whenever the device is swapped. If Initialize
 * finds no device, no handlers exist and every handler-dependent call does nothing.
 */
using System;
using System.Collections.Generic;
using Drasario.Core.Inputs;
using Drasario.Game.Actor.Controller;
using Drasario.Racing.Controller;
using JetBrains.Annotations;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace Drasario.Racing.Controller
{
    public class RacingWheelVehicleControllerModule : IControllerModule, IRacingWheelVehicleControllerModule
    {
        /// <summary>
        /// Reads the id from the current device rather than from _deviceId, so after
        /// ChangeDevice(null, false) this returns -1 while HasDeviceId can still be true, because
        /// the stored id is kept.
        /// </summary>
        public int DeviceId => _inputDevice == null ? -1 : _inputDevice.deviceId;
        public bool HasDeviceId => _deviceId >= 0;
        public IRacingWheelSteeringControlHandler RacingWheelSteeringControlHandler => _racingWheelSteeringControlHandler;
        public RacingWheelVehicleControllerModuleSettings Settings => _settings;
        public InputDevice InputDevice => _inputDevice;

        /// <summary>
        /// Removing before adding keeps each delegate subscribed at most once: subscribing the same
        /// handler twice still gives a single call per device change, and one unsubscribe removes
        /// it.
        /// </summary>
        public event Action DeviceChanged
        {
            add
            {
                _deviceChangedEvent -= value;
                _deviceChangedEvent += value;
            }
            remove
            {
                _deviceChangedEvent -= value;
            }
        }

        private RacingWheelVehicleControllerModuleSettings _settings;

        private InputDevice _inputDevice;

        /// <summary>
        /// Stays -1 until Initialize finds a device; afterwards ChangeDevice overwrites it only
        /// when asked to and given a non-null device.
        /// </summary>
        private int _deviceId = -1;

        private RacingWheelSteeringControlHandler _racingWheelSteeringControlHandler;
        private RacingWheelEngineControlHandler _racingWheelEngineControlHandler;
        private RacingWheelBrakeControlHandler _racingWheelBrakeControlHandler;
        private RacingWheelGearboxControlHandler _racingWheelGearboxControlHandler;

        private Action _deviceChangedEvent;

        public RacingWheelVehicleControllerModule([NotNull] GameController parentGameController,
            RacingWheelVehicleControllerModuleSettings settings) : base(parentGameController)
        {
            _settings = settings;
        }

        /// <summary>
        /// Each existing handler is deleted and cleared before the event, settings and device state
        /// are reset; base.Delete runs last, once this module has released its own parts.
        /// </summary>
        public override void Delete()
        {
            if (_racingWheelSteeringControlHandler != null)
            {
                _racingWheelSteeringControlHandler.Delete();
                _racingWheelSteeringControlHandler = null;
            }
            
            if (_racingWheelEngineControlHandler != null)
            {
                _racingWheelEngineControlHandler.Delete();
                _racingWheelEngineControlHandler = null;
            }
            
            if (_racingWheelBrakeControlHandler != null)
            {
                _racingWheelBrakeControlHandler.Delete();
                _racingWheelBrakeControlHandler = null;
            }

            if (_racingWheelGearboxControlHandler != null)
            {
                _racingWheelGearboxControlHandler.Delete();
                _racingWheelGearboxControlHandler = null;
            }
            
            _deviceChangedEvent = null;
            _settings = null;
            _deviceId = -1;
            _inputDevice = null;
            
            base.Delete();
        }

        /// <summary>
        /// When the player input has no device this returns at once, adding no handlers and no
        /// action controllers, which leaves the module inert.
        /// </summary>
        public override void Initialize(GameController.ModulesInitializationParameters initializationParameters,
            ref HashSet<IActionController> actionControllers)
        {
            var inputDevice = initializationParameters.playerInput.GetDevice<InputDevice>();
            if (inputDevice == null)
            {
                return; 
            }

            _deviceId = inputDevice.deviceId;
            
            // Handlers are created before the device is set so that the steering handler already
            // exists to be reset inside ChangeDevice.
            AddControlHandlers(initializationParameters.playerInput);
            AddActionControllers(ref actionControllers);
            // Passing false keeps the id just stored; because _inputDevice is still null here, a
            // device found by the lookup counts as a change and raises DeviceChanged.
            ChangeDevice(InputSystem.GetDeviceById(_deviceId), false);
        }

        /// <summary>
        /// For each of the four kinds, a handler is attached or detached only when the parent has a
        /// controller of that kind and the handler exists; a missing controller is skipped without
        /// error.
        /// </summary>
        public override void RegisterHandlers(bool enable)
        {
            if (enable)
            {
                if (ParentGameController.TryGetActionController(out VehicleEngineController vehicleEngineController))
                {
                    if (_racingWheelEngineControlHandler != null)
                    {
                        vehicleEngineController.TryAddEngineControlHandler(_racingWheelEngineControlHandler);
                    }
                }
                
                if (ParentGameController.TryGetActionController(out VehicleBrakeController vehicleBrakeController))
                {
                    if (_racingWheelBrakeControlHandler != null)
                    {
                        vehicleBrakeController.TryAddBrakeControlHandler(_racingWheelBrakeControlHandler);
                    }
                }

                if (ParentGameController.TryGetActionController(out VehicleSteeringController vehicleSteeringController))
                {
                    if (_racingWheelSteeringControlHandler != null)
                    {
                        vehicleSteeringController.TryAddSteeringControlHandler(_racingWheelSteeringControlHandler);
                    }
                }

                if (ParentGameController.TryGetActionController(out VehicleGearBoxController vehicleGearBoxController))
                {
                    if (_racingWheelGearboxControlHandler != null)
                    {
                        vehicleGearBoxController.TryAddGearboxControlHandler(_racingWheelGearboxControlHandler);
                    }
                }
            }
            else
            {
                if (ParentGameController.TryGetActionController(out VehicleEngineController vehicleEngineController))
                {
                    if (_racingWheelEngineControlHandler != null)
                    {
                        vehicleEngineController.TryRemoveEngineControlHandler(_racingWheelEngineControlHandler);
                    }
                }
                
                if (ParentGameController.TryGetActionController(out VehicleBrakeController vehicleBrakeController))
                {
                    if (_racingWheelBrakeControlHandler != null)
                    {
                        vehicleBrakeController.TryRemoveBrakeControlHandler(_racingWheelBrakeControlHandler);
                    }
                }

                if (ParentGameController.TryGetActionController(out VehicleSteeringController vehicleSteeringController))
                {
                    if (_racingWheelSteeringControlHandler != null)
                    {
                        vehicleSteeringController.TryRemoveSteeringControlHandler(_racingWheelSteeringControlHandler);
                    }
                }
                
                if (ParentGameController.TryGetActionController(out VehicleGearBoxController vehicleGearBoxController))
                {
                    if (_racingWheelGearboxControlHandler != null)
                    {
                        vehicleGearBoxController.TryRemoveGearboxControlHandler(_racingWheelGearboxControlHandler);
                    }
                }
            }
        }

        /// <summary>
        /// Handlers that were never created are skipped, so this is safe to call before Initialize
        /// or after it returned early.
        /// </summary>
        public override void Reset()
        {
            _racingWheelEngineControlHandler?.Reset();
            _racingWheelBrakeControlHandler?.Reset();
            _racingWheelSteeringControlHandler?.Reset();
            _racingWheelGearboxControlHandler?.Reset();
        }
        
        /// <summary>
        /// Sets each existing handler's enabled flag before deferring to the base class, whose
        /// result is returned; the handler flags change even when the base reports failure.
        /// </summary>
        public override bool TryEnableModule(bool enable)
        {
            if (_racingWheelSteeringControlHandler != null)
            {
                _racingWheelSteeringControlHandler.IsSteeringHandlerEnabled = enable;
            }
            
            if (_racingWheelEngineControlHandler != null)
            {
                _racingWheelEngineControlHandler.IsEngineHandlerEnabled = enable;
            }
            
            if (_racingWheelBrakeControlHandler != null)
            {
                _racingWheelBrakeControlHandler.IsBrakeHandlerEnabled = enable;
            }
            
            if (_racingWheelGearboxControlHandler != null)
            {
                _racingWheelGearboxControlHandler.IsGearboxHandlerEnabled = enable;
            }

            return base.TryEnableModule(enable);
        }

        /// <summary>
        /// Does nothing when given the device already held, so there is no reset and no event. On a
        /// change, the steering handler is reset before the new device is stored, and subscribers
        /// are notified afterwards. With changeInputId false, or a null device, the stored id is
        /// left as it was: an id of 5 stays 5 after switching to null.
        /// </summary>
        public override void ChangeDevice([CanBeNull] InputDevice inputDevice, bool changeInputId)
        {
            if (_inputDevice != inputDevice)
            {
                _racingWheelSteeringControlHandler?.Reset();
                _inputDevice = inputDevice;
                if (changeInputId && inputDevice != null)
                {
                    _deviceId = inputDevice.deviceId;
                }

                _deviceChangedEvent?.Invoke();
            }
        }

        public override void ApplyConfig([NotNull] GameControllerConfig config)
        {
        }

        /// <summary>
        /// Lets a subclass substitute a handler; call it before RegisterHandlers so that the
        /// substitute is the one attached, since a handler registered earlier stays attached to its
        /// controller.
        /// </summary>
        protected void SetSteeringControlHandler(RacingWheelSteeringControlHandler steeringControlHandler)
        {
            _racingWheelSteeringControlHandler = steeringControlHandler;
        }
        
        protected void SetEngineControlHandler(RacingWheelEngineControlHandler engineControlHandler)
        {
            _racingWheelEngineControlHandler = engineControlHandler;
        }
        
        protected void SetBrakeControlHandler(RacingWheelBrakeControlHandler brakeControlHandler)
        {
            _racingWheelBrakeControlHandler = brakeControlHandler;
        }

        /// <summary>
        /// An override replaces the creation of all four handlers; any handler it leaves unassigned
        /// stays null and is skipped by every null-checked method in this class.
        /// </summary>
        protected virtual void AddControlHandlers(PlayerInput playerInput)
        {
            _racingWheelSteeringControlHandler = new RacingWheelSteeringControlHandler(playerInput, this);
            _racingWheelEngineControlHandler = new RacingWheelEngineControlHandler(playerInput, this);
            _racingWheelBrakeControlHandler = new RacingWheelBrakeControlHandler(playerInput, this);
            _racingWheelGearboxControlHandler = new RacingWheelGearboxControlHandler(playerInput, this);
        }

        /// <summary>
        /// Adds one action controller per handler kind to the caller's set; because it is a
        /// HashSet, an added controller is kept only when no equal one is already present.
        /// </summary>
        protected virtual void AddActionControllers(ref HashSet<IActionController> actionControllers)
        {
            actionControllers.Add(new VehicleSteeringController());
            actionControllers.Add(new VehicleEngineController());
            actionControllers.Add(new VehicleBrakeController());
            actionControllers.Add(new VehicleGearBoxController());
        }

        /// <summary>
        /// Reports success without subscribing to anything here; input is read by the handlers,
        /// each of which is built with the player input in AddControlHandlers.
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
