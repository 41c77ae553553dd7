/*
 * Extends the joystick vehicle controller module with a camera handler and a rewind handler.
 * AddControlHandlers creates them, and AddActionControllers contributes VehicleCameraController
 * and VehicleRewindController to the shared set. RegisterHandlers then uses the parent
 * GameController's lookup by type to attach or detach each handler. Both fields stay null until
 * AddControlHandlers and are nulled again by Delete, so every method that touches them first
 * checks for null.
 */
using System.Collections.Generic;
using Drasario.Core.Inputs;

namespace Drasario.Racing.Controller
{
    public sealed class DefaultJoystickControllerModule : JoystickVehicleControllerModule
    {
        private JoystickCameraControlHandler _joystickCameraControlHandler = null;
        private JoystickRewindControlHandler _joystickRewindControlHandler = null;

        public DefaultJoystickControllerModule(Drasario.Game.Actor.Controller.GameController parentGameController, JoystickVehicleControllerModuleSettings settings) : base(parentGameController, settings)
        {
        }

        /// <summary>
        /// The handlers are deleted and released before base.Delete; nulling the fields means a
        /// repeated call does nothing here.
        /// </summary>
        public override void Delete()
        {
            if (_joystickCameraControlHandler != null)
            {
                _joystickCameraControlHandler.Delete();
                _joystickCameraControlHandler = null;
            }

            if (_joystickRewindControlHandler != null)
            {
                _joystickRewindControlHandler.Delete();
                _joystickRewindControlHandler = null;
            }

            base.Delete();
        }

        /// <summary>
        /// Base registration runs first. Enabling adds each handler to its controller and disabling
        /// removes it; either step is skipped when the controller is absent or the handler is null.
        /// </summary>
        public override void RegisterHandlers(bool enable)
        {
            base.RegisterHandlers(enable);

            if (enable)
            {
                if (ParentGameController.TryGetActionController<VehicleCameraController>(out var cameraActionController) && _joystickCameraControlHandler != null)
                {
                    cameraActionController.TryAddCameraActionsControlHandler(_joystickCameraControlHandler);
                }

                if (ParentGameController.TryGetActionController<VehicleRewindController>(out var rewindActionController) && _joystickRewindControlHandler != null)
                {
                    rewindActionController.TryAddRewindActionControlHandler(_joystickRewindControlHandler);
                }
            }
            else
            {
                if (ParentGameController.TryGetActionController<VehicleCameraController>(out var cameraActionController) && _joystickCameraControlHandler != null)
                {
                    cameraActionController.TryRemoveCameraActionsControlHandler(_joystickCameraControlHandler);
                }

                if (ParentGameController.TryGetActionController<VehicleRewindController>(out var rewindActionController) && _joystickRewindControlHandler != null)
                {
                    rewindActionController.TryRemoveRewindActionControlHandler(_joystickRewindControlHandler);
                }
            }
        }

        /// <summary>
        /// The ?. operator skips handlers that do not exist yet or were already deleted.
        /// </summary>
        public override void Reset()
        {
            base.Reset();

            _joystickCameraControlHandler?.Reset();
            _joystickRewindControlHandler?.Reset();
        }

        /// <summary>
        /// Each flag follows the request even when base.TryEnableModule then returns false.
        /// </summary>
        public override bool TryEnableModule(bool enable)
        {
            if (_joystickCameraControlHandler != null)
            {
                _joystickCameraControlHandler.IsCameraActionsHandlerEnabled = enable;
            }

            if (_joystickRewindControlHandler != null)
            {
                _joystickRewindControlHandler.IsRewindHandlerEnabled = enable;
            }

            return base.TryEnableModule(enable);
        }

		/// <summary>
		/// The base builds its handlers first; then the camera handler gets the PlayerInput and the
		/// rewind handler gets only this module.
		/// </summary>
		protected override void AddControlHandlers(UnityEngine.InputSystem.PlayerInput playerInput)
		{
			base.AddControlHandlers(playerInput);

            _joystickCameraControlHandler = new(playerInput, this);
            _joystickRewindControlHandler = new(this);
		}

		/// <summary>
		/// Adds the two controller types that RegisterHandlers searches for; without them, neither
		/// handler would ever be attached.
		/// </summary>
		protected override void AddActionControllers(ref HashSet<IActionController> actionControllers)
        {
            base.AddActionControllers(ref actionControllers);

            actionControllers.Add(new VehicleCameraController());
            actionControllers.Add(new VehicleRewindController());
        }
	}
}
