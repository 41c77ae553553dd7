/*
 * Adds camera and rewind handling on top of the gamepad vehicle module. The base Initialize calls
 * AddControlHandlers and then AddActionControllers. These overrides therefore build the two
 * handlers and add VehicleCameraController and VehicleRewindController to the set before
 * RegisterHandlers looks them up on the parent. Reset and TryEnableModule dereference the handlers
 * without a null check, so they need Initialize to have run and Delete not yet.
 */
using System.Collections.Generic;
using Drasario.Core.Inputs;

namespace Drasario.Racing.Controller
{
    public sealed class DefaultGamepadControllerModule : GamepadVehicleControllerModule
    {
        private GamepadCameraControlHandler _gamepadCameraControlHandler = null;
        private GamepadRewindControlHandler _gamepadRewindControlHandler = null;

        public DefaultGamepadControllerModule(Drasario.Game.Actor.Controller.GameController parentGameController, GamepadVehicleControllerModuleSettings settings) : base(parentGameController, settings)
        {

        }

        /// <summary>
        /// This class's handlers go first; base.Delete then clears the four driving handlers, the
        /// settings and the device.
        /// </summary>
        public override void Delete()
        {
            if (_gamepadCameraControlHandler != null)
            {
                _gamepadCameraControlHandler.Delete();
                _gamepadCameraControlHandler = null;
            }

            if(_gamepadRewindControlHandler != null)
            {
                _gamepadRewindControlHandler.Delete();
                _gamepadRewindControlHandler = null;
            }

            base.Delete();
        }

        /// <summary>
        /// If a controller type is missing from the parent, its handler is skipped without error.
        /// </summary>
        public override void RegisterHandlers(bool enable)
        {
            base.RegisterHandlers(enable);

            if (enable)
            {
                if (ParentGameController.TryGetActionController<VehicleCameraController>(out var cameraActionController))
                {
                    cameraActionController.TryAddCameraActionsControlHandler(_gamepadCameraControlHandler);
                }

                if (ParentGameController.TryGetActionController<VehicleRewindController>(out var rewindActionController))
                {
                    rewindActionController.TryAddRewindActionControlHandler(_gamepadRewindControlHandler);
                }
            }
            else
            {
                if (ParentGameController.TryGetActionController<VehicleCameraController>(out var cameraActionController))
                {
                    cameraActionController.TryRemoveCameraActionsControlHandler(_gamepadCameraControlHandler);
                }

                if (ParentGameController.TryGetActionController<VehicleRewindController>(out var rewindActionController))
                {
                    rewindActionController.TryRemoveRewindActionControlHandler(_gamepadRewindControlHandler);
                }
            }
        }

        public override void Reset()
        {
            base.Reset();

            // Runs after the base reset of the steering, engine, brake and gearbox handlers.
            _gamepadCameraControlHandler.Reset();
            _gamepadRewindControlHandler.Reset();
        }

        public override bool TryEnableModule(bool enable)
        {
            // Set before the base call, so the flags change even if it returns false.
            _gamepadCameraControlHandler.IsCameraActionsHandlerEnabled = enable;
            _gamepadRewindControlHandler.IsRewindHandlerEnabled = enable;

            return base.TryEnableModule(enable);
        }

		protected override void AddControlHandlers(UnityEngine.InputSystem.PlayerInput playerInput)
		{
			// Called from the base Initialize after the device is stored; the base handlers are
			// created before these two.
			base.AddControlHandlers(playerInput);

            _gamepadCameraControlHandler = new(playerInput, this);
            _gamepadRewindControlHandler = new(this);
		}

		protected override void AddActionControllers(ref HashSet<IActionController> actionControllers)
        {
            // The base controllers are added first, then these two, all into the caller's set.
            base.AddActionControllers(ref actionControllers);

            actionControllers.Add(new VehicleCameraController());
            actionControllers.Add(new VehicleRewindController());
        }
	}
}
