/*
 * Adds handling for the camera, orbital camera, cockpit camera and radio next and previous actions
 * on top of the base keyboard vehicle controller module, using keyboard-specific handlers.
 * AddActionControllers adds the five action controllers, and AddControlHandlers builds the five
 * handlers from the player's input. RegisterHandlers pairs each handler with the controller of its
 * type or unpairs it. TryEnableModule, Reset and Delete switch, restart and dispose of the same
 * five handlers. Reset and Delete check each handler for null, while TryEnableModule does not.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Inputs;
using Drasario.Game.Actor.Controller;
using Drasario.Racing.Controller;
using UnityEngine.InputSystem;

namespace Drasario.GCU3.GameController
{
    public sealed class GCU3KeyboardVehicleControllerModule : KeyboardVehicleControllerModule
    {
        /// <summary>
        /// Handler per extra action, assigned in AddControlHandlers and set back to null in Delete.
        /// </summary>
        private ICameraControlHandler _cameraControlHandler;
        private IOrbitalCameraControlHandler _orbitalCameraControlHandler;
        private ICockpitCameraControlHandler _cockpitCameraControlHandler;
        private IRadioNextControlHandler _radioNextControlHandler;
        private IRadioPreviousControlHandler _radioPreviousControlHandler;

        /// <summary>
        /// Only the GCU3 keyboard settings type is accepted here. It is passed straight to the
        /// base.
        /// </summary>
        public GCU3KeyboardVehicleControllerModule(Drasario.Game.Actor.Controller.GameController parentGameController, GCU3KeyboardVehicleControllerModuleSettings settings) : base(parentGameController, settings)
        {
        }

        /// <summary>
        /// Handlers are disposed and cleared before base.Delete, which also makes a second Delete a
        /// no-op for them.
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
            // The base resets first. Handlers keep their instances and are only reset.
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

            // Enable attaches and disable detaches, each through a by-type lookup on the parent.
            // Any controller type the parent lacks is skipped.
            if (enable)
            {
                // The camera controller has its own camera-actions add and remove methods, while
                // the other four controllers share one pair of methods.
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
                // Each controller is looked up afresh for removal rather than reused from the
                // enable call.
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
            // The base result goes back to the caller, while the handler switches below follow
            // enable either way.
            bool returnValue = base.TryEnableModule(enable);
            // Each handler is used without a null check, so this needs AddControlHandlers to have
            // run first and Delete not yet.
            _cameraControlHandler.IsCameraActionsHandlerEnabled = enable;
            _orbitalCameraControlHandler.IsControlHandlerEnabled = enable;
            _cockpitCameraControlHandler.IsControlHandlerEnabled = enable;
            _radioNextControlHandler.IsControlHandlerEnabled = enable;
            _radioPreviousControlHandler.IsControlHandlerEnabled = enable;
            return returnValue;
        }

        protected override void AddControlHandlers(PlayerInput playerInput)
        {
            // After the base handlers, five new keyboard handlers are built from the same
            // PlayerInput with this module passed in.
            base.AddControlHandlers(playerInput);

            _cameraControlHandler = new KeyboardCameraControlHandler(playerInput, this);
            _orbitalCameraControlHandler = new KeyboardOrbitalCameraControlHandler(playerInput, this);
            _cockpitCameraControlHandler = new KeyboardCockpitCameraControlHandler(playerInput, this);
            _radioNextControlHandler = new KeyboardRadioNextControlHandler(playerInput, this);
            _radioPreviousControlHandler = new KeyboardRadioPreviousControlHandler(playerInput, this);
        }

        protected override void AddActionControllers(ref HashSet<IActionController> actionControllers)
        {
            // The base entries come first. These five additions are the controller types that
            // RegisterHandlers later requests by type.
            base.AddActionControllers(ref actionControllers);
            actionControllers.Add(new VehicleCameraController());
            actionControllers.Add(new VehicleOrbitalCameraController());
            actionControllers.Add(new VehicleCockpitCameraController());
            actionControllers.Add(new VehicleRadioNextController());
            actionControllers.Add(new VehicleRadioPreviousController());
        }
    }
}
