/*
 * Adds handling for the camera, orbital camera, cockpit camera, radio next and radio previous
 * actions on top of the base Dorvolia Revosim vehicle controller module. AddActionControllers puts
 * one action controller of each of these five kinds into the set. AddControlHandlers builds a
 * matching Dorvolia Revosim handler for each kind from the player's input. RegisterHandlers
 * attaches each handler to the action controller of its kind or detaches it again. TryEnableModule
 * switches the handlers on or off, Reset restarts them and Delete tears them down. The handler
 * fields stay null until AddControlHandlers runs, and Reset, TryEnableModule and Delete skip any
 * that are null.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Inputs;
using Drasario.Game.Actor.Controller;
using Drasario.Racing.Controller;
using UnityEngine.InputSystem;

namespace Drasario.GCU3.GameController
{
    public sealed class GCU3DorvoliaRevosimVehicleControllerModule : DorvoliaRevosimVehicleControllerModule
    {
        /// <summary>
        /// One handler per extra action kind, created in AddControlHandlers and set back to null by
        /// Delete.
        /// </summary>
        private ICameraControlHandler _cameraControlHandler;
        private IOrbitalCameraControlHandler _orbitalCameraControlHandler;
        private ICockpitCameraControlHandler _cockpitCameraControlHandler;
        private IRadioNextControlHandler _radioNextControlHandler;
        private IRadioPreviousControlHandler _radioPreviousControlHandler;

        /// <summary>
        /// The settings go straight to the base constructor and are not kept by this class.
        /// </summary>
        public GCU3DorvoliaRevosimVehicleControllerModule(Drasario.Game.Actor.Controller.GameController parentGameController, DorvoliaRevosimVehicleControllerModuleSettings settings) : base(parentGameController, settings)
        {
        }

        /// <summary>
        /// Each handler is deleted and nulled before base.Delete runs. A repeated Delete therefore
        /// finds nulls and does not delete any handler twice.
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
            // The base is reset first. The existing handlers are then reset in place rather than
            // rebuilt.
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

            // Both branches look up the same five controller types. A type the parent does not
            // hold is skipped without error, so that handler stays unattached.
            if (enable)
            {
                // The camera controller has its own camera-actions add and remove calls, while the
                // other four share TryAddControlHandler and TryRemoveControlHandler.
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
                // Removal looks each controller up again instead of caching it from the enable
                // branch, so it acts on the instance the parent holds now.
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
            // The caller receives the base result, but the handler switches below are set to
            // enable even when the base returns false.
            var returnValue = base.TryEnableModule(enable);
            if (_cameraControlHandler != null)
            {
                // Only the camera handler names its switch IsCameraActionsHandlerEnabled; the
                // other four use IsControlHandlerEnabled.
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
            // The base handlers are built first. Each field then gets a new instance built from
            // the same PlayerInput, with this module passed in.
            base.AddControlHandlers(playerInput);

            _cameraControlHandler = new DorvoliaRevosimCameraControlHandler(playerInput ,this);
            _orbitalCameraControlHandler = new DorvoliaRevosimOrbitalCameraControlHandler(playerInput, this);
            _cockpitCameraControlHandler = new DorvoliaRevosimCockpitCameraControlHandler(playerInput, this);
            _radioNextControlHandler = new DorvoliaRevosimRadioNextControlHandler(playerInput, this);
            _radioPreviousControlHandler = new DorvoliaRevosimRadioPreviousControlHandler(playerInput, this);
        }

        protected override void AddActionControllers(ref HashSet<IActionController> actionControllers)
        {
            // The base fills the set first. The five controllers added here are the types that
            // RegisterHandlers later asks ParentGameController for.
            base.AddActionControllers(ref actionControllers);
            actionControllers.Add(new VehicleCameraController());
            actionControllers.Add(new VehicleOrbitalCameraController());
            actionControllers.Add(new VehicleCockpitCameraController());
            actionControllers.Add(new VehicleRadioNextController());
            actionControllers.Add(new VehicleRadioPreviousController());
        }
    }
}
