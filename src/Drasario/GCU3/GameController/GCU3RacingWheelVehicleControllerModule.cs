/*
 * Adds handling for the camera, orbital camera, cockpit camera and radio next and previous actions
 * on top of the base racing wheel vehicle controller module, using wheel-specific handlers.
 * AddActionControllers contributes one action controller per extra action, and AddControlHandlers
 * builds the matching handlers from the player's input. RegisterHandlers adds or removes each
 * handler on the controller of its type. TryEnableModule toggles the handlers, Reset restarts them
 * and Delete disposes of them. Until AddControlHandlers runs the handler fields are null, and
 * TryEnableModule, Reset and Delete skip null handlers.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Inputs;
using Drasario.Game.Actor.Controller;
using Drasario.Racing.Controller;
using UnityEngine.InputSystem;

namespace Drasario.GCU3.GameController
{
    public sealed class GCU3RacingWheelVehicleControllerModule : RacingWheelVehicleControllerModule
    {
        /// <summary>
        /// Five handlers, one per extra action, set in AddControlHandlers and nulled in Delete.
        /// </summary>
        private ICameraControlHandler _cameraControlHandler;
        private IOrbitalCameraControlHandler _orbitalCameraControlHandler;
        private ICockpitCameraControlHandler _cockpitCameraControlHandler;
        private IRadioNextControlHandler _radioNextControlHandler;
        private IRadioPreviousControlHandler _radioPreviousControlHandler;
        
        /// <summary>
        /// Accepts the base racing wheel settings type rather than the GCU3 subclass. It only
        /// forwards the settings to the base constructor.
        /// </summary>
        public GCU3RacingWheelVehicleControllerModule(Drasario.Game.Actor.Controller.GameController parentGameController, RacingWheelVehicleControllerModuleSettings settings) : base(parentGameController, settings)
        {
        }

        /// <summary>
        /// Handlers are deleted and nulled ahead of base.Delete. A second Delete then finds nulls
        /// and leaves them alone.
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
            // The base resets first. Existing handlers are reset in place; none are rebuilt.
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
            // Both branches look up the same five controller types. When the parent lacks a type,
            // that handler is skipped.
            if (enable)
            {
                // The camera controller's own camera-actions methods are used here, while the
                // other four controllers share TryAddControlHandler and TryRemoveControlHandler.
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
                // Controllers are looked up again for removal, so this uses the parent's current
                // instances.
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
            // The base result is returned as is. The handler switches are set to enable even if
            // the base reports failure.
            var returnValue = base.TryEnableModule(enable);
            if (_cameraControlHandler != null)
            {
                // The camera handler's switch is IsCameraActionsHandlerEnabled; the others use
                // IsControlHandlerEnabled.
                _cameraControlHandler.IsCameraActionsHandlerEnabled = enable;
            }

            if (_orbitalCameraControlHandler != null)
            {
                _orbitalCameraControlHandler.IsControlHandlerEnabled = enable;
            }

            if (_cockpitCameraControlHandler != null)
            {
                _cockpitCameraControlHandler.IsControlHandlerEnabled = enable;
            }

            if (_radioNextControlHandler != null)
            {
                _radioNextControlHandler.IsControlHandlerEnabled = enable;
            }

            if (_radioPreviousControlHandler != null)
            {
                _radioPreviousControlHandler.IsControlHandlerEnabled = enable;
            }
            return returnValue;
        }

        protected override void AddControlHandlers(PlayerInput playerInput)
        {
            // The base handlers are built first. Each field then receives a new racing wheel
            // handler built from the same PlayerInput, with this module passed in.
            base.AddControlHandlers(playerInput);

            _cameraControlHandler = new RacingWheelCameraControlHandler(playerInput ,this);
            _orbitalCameraControlHandler = new RacingWheelOrbitalCameraControlHandler(playerInput, this);
            _cockpitCameraControlHandler = new RacingWheelCockpitCameraControlHandler(playerInput, this);
            _radioNextControlHandler = new RacingWheelRadioNextControlHandler(playerInput, this);
            _radioPreviousControlHandler = new RacingWheelRadioPreviousControlHandler(playerInput, this);
        }

        protected override void AddActionControllers(ref HashSet<IActionController> actionControllers)
        {
            // The base fills the set first. The five controllers added here are what
            // RegisterHandlers later finds by type on the parent.
            base.AddActionControllers(ref actionControllers);
            actionControllers.Add(new VehicleCameraController());
            actionControllers.Add(new VehicleOrbitalCameraController());
            actionControllers.Add(new VehicleCockpitCameraController());
            actionControllers.Add(new VehicleRadioNextController());
            actionControllers.Add(new VehicleRadioPreviousController());
        }
    }
}
