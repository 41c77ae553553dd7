/*
 * Adds handling for the camera, orbital camera, cockpit camera and radio next and previous actions
 * on top of the base gamepad vehicle controller module, using gamepad-specific handlers.
 * AddActionControllers registers one action controller of each of the five kinds.
 * AddControlHandlers creates the handlers from the player's input, and RegisterHandlers attaches
 * or detaches them by controller type. TryEnableModule, Reset and Delete then switch, restart and
 * dispose of the same five handlers. Reset and Delete skip null handlers, but TryEnableModule uses
 * all five directly.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Inputs;
using Drasario.Game.Actor.Controller;
using Drasario.Racing.Controller;
using UnityEngine.InputSystem;

namespace Drasario.GCU3.GameController
{
    public sealed class GCU3GamepadVehicleControllerModule : GamepadVehicleControllerModule
    {
        /// <summary>
        /// Each of the five handlers is null until AddControlHandlers and nulled again by Delete.
        /// </summary>
        private ICameraControlHandler _cameraControlHandler;
        private IOrbitalCameraControlHandler _orbitalCameraControlHandler;
        private ICockpitCameraControlHandler _cockpitCameraControlHandler;
        private IRadioNextControlHandler _radioNextControlHandler;
        private IRadioPreviousControlHandler _radioPreviousControlHandler;

        /// <summary>
        /// Takes only the GCU3 gamepad settings type, which its CreateModule supplies. The settings
        /// are handed to the base unchanged.
        /// </summary>
        public GCU3GamepadVehicleControllerModule(Drasario.Game.Actor.Controller.GameController parentGameController, GCU3GamepadVehicleControllerModuleSettings settings) : base(parentGameController, settings)
        {
        }

        /// <summary>
        /// Handlers are torn down and cleared before base.Delete, so calling Delete again skips
        /// them.
        /// </summary>
        public override void Delete()
        {
            if (_cameraControlHandler != null)
            {
                _cameraControlHandler.Delete();
                _cameraControlHandler = null;
            }

            if (_orbitalCameraControlHandler != null)
            {
                _orbitalCameraControlHandler.Delete();
                _orbitalCameraControlHandler = null;
            }

            if (_cockpitCameraControlHandler != null)
            {
                _cockpitCameraControlHandler.Delete();
                _cockpitCameraControlHandler = null;
            }

            if (_radioNextControlHandler != null)
            {
                _radioNextControlHandler.Delete();
                _radioNextControlHandler = null;
            }

            if (_radioPreviousControlHandler != null)
            {
                _radioPreviousControlHandler.Delete();
                _radioPreviousControlHandler = null;
            }

            base.Delete();
        }

        public override void Reset()
        {
            // Base state resets first, then each handler that exists is reset without being
            // replaced.
            base.Reset();
            
            if (_cameraControlHandler != null)
            {
                _cameraControlHandler.Reset();
            }

            if (_orbitalCameraControlHandler != null)
            {
                _orbitalCameraControlHandler.Reset();
            }

            if (_cockpitCameraControlHandler != null)
            {
                _cockpitCameraControlHandler.Reset();
            }

            if (_radioNextControlHandler != null)
            {
                _radioNextControlHandler.Reset();
            }

            if (_radioPreviousControlHandler != null)
            {
                _radioPreviousControlHandler.Reset();
            }
        }

        public override void RegisterHandlers(bool enable)
        {
            base.RegisterHandlers(enable);
            // Attach and detach use the same five type lookups. A missing controller type is
            // skipped, leaving that handler unregistered.
            if (enable)
            {
                // The camera controller takes its handler through the camera-actions add and
                // remove calls, while the others use the shared control-handler calls.
                if (ParentGameController.TryGetActionController(out VehicleCameraController cameraController))
                {
                    cameraController.TryAddCameraActionsControlHandler(_cameraControlHandler);
                }

                if (ParentGameController.TryGetActionController(out VehicleOrbitalCameraController orbitalController))
                {
                    orbitalController.TryAddControlHandler(_orbitalCameraControlHandler);
                }

                if (ParentGameController.TryGetActionController(out VehicleCockpitCameraController cockpitCameraController))
                {
                    cockpitCameraController.TryAddControlHandler(_cockpitCameraControlHandler);
                }

                if (ParentGameController.TryGetActionController(out VehicleRadioNextController radioNextController))
                {
                    radioNextController.TryAddControlHandler(_radioNextControlHandler);
                }

                if (ParentGameController.TryGetActionController(out VehicleRadioPreviousController radioPreviousController))
                {
                    radioPreviousController.TryAddControlHandler(_radioPreviousControlHandler);
                }
            }
            else
            {
                // Controllers are fetched again here, so detaching targets whatever instance the
                // parent currently holds.
                if (ParentGameController.TryGetActionController(out VehicleCameraController cameraController))
                {
                    cameraController.TryRemoveCameraActionsControlHandler(_cameraControlHandler);
                }

                if (ParentGameController.TryGetActionController(out VehicleOrbitalCameraController orbitalController))
                {
                    orbitalController.TryRemoveControlHandler(_orbitalCameraControlHandler);
                }

                if (ParentGameController.TryGetActionController(out VehicleCockpitCameraController cockpitCameraController))
                {
                    cockpitCameraController.TryRemoveControlHandler(_cockpitCameraControlHandler);
                }

                if (ParentGameController.TryGetActionController(out VehicleRadioNextController radioNextController))
                {
                    radioNextController.TryRemoveControlHandler(_radioNextControlHandler);
                }

                if (ParentGameController.TryGetActionController(out VehicleRadioPreviousController radioPreviousController))
                {
                    radioPreviousController.TryRemoveControlHandler(_radioPreviousControlHandler);
                }
            }
        }

        public override bool TryEnableModule(bool enable)
        {
            // The base result is returned unchanged, and the handler switches follow enable
            // whatever the base returns.
            var returnValue = base.TryEnableModule(enable);
            // There are no null checks here, so every handler must exist: AddControlHandlers must
            // have run and Delete must not have.
            _cameraControlHandler.IsCameraActionsHandlerEnabled = enable;
            _orbitalCameraControlHandler.IsControlHandlerEnabled = enable;
            _cockpitCameraControlHandler.IsControlHandlerEnabled = enable;
            _radioNextControlHandler.IsControlHandlerEnabled = enable;
            _radioPreviousControlHandler.IsControlHandlerEnabled = enable;
            return returnValue;
        }

        protected override void AddControlHandlers(PlayerInput playerInput)
        {
            // The base handlers come first. The five fields then get fresh gamepad handlers
            // sharing this PlayerInput and this module.
            base.AddControlHandlers(playerInput);

            _cameraControlHandler = new GamepadCameraControlHandler(playerInput ,this);
            _orbitalCameraControlHandler = new GamepadOrbitalCameraControlHandler(playerInput, this);
            _cockpitCameraControlHandler = new GamepadCockpitCameraControlHandler(playerInput, this);
            _radioNextControlHandler = new GamepadRadioNextControlHandler(playerInput, this);
            _radioPreviousControlHandler = new GamepadRadioPreviousControlHandler(playerInput, this);
        }

        protected override void AddActionControllers(ref HashSet<IActionController> actionControllers)
        {
            // After the base entries, one new controller per extra action kind is added;
            // RegisterHandlers later looks these types up.
            base.AddActionControllers(ref actionControllers);
            actionControllers.Add(new VehicleCameraController());
            actionControllers.Add(new VehicleOrbitalCameraController());
            actionControllers.Add(new VehicleCockpitCameraController());
            actionControllers.Add(new VehicleRadioNextController());
            actionControllers.Add(new VehicleRadioPreviousController());
        }
    }
}
