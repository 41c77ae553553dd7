/*
 * Layers a camera handler and a rewind handler over the racing wheel vehicle controller module.
 * The handlers come from AddControlHandlers. AddActionControllers adds the VehicleCameraController
 * and VehicleRewindController that RegisterHandlers later fetches from the parent GameController
 * to attach or detach them. Delete, RegisterHandlers, Reset and TryEnableModule all test the
 * handler fields for null first, so calling them before AddControlHandlers or after Delete only
 * affects the base.
 */
using System.Collections.Generic;
using Drasario.Core.Inputs;

namespace Drasario.Racing.Controller
{
    public sealed class DefaultRacingWheelControllerModule : RacingWheelVehicleControllerModule
    {
        /// <summary>
        /// Stays null until AddControlHandlers runs and is nulled again by Delete.
        /// </summary>
        private RacingWheelCameraControlHandler _racingWheelCameraControlHandler = null;
        private RacingWheelRewindControlHandler _racingWheelRewindControlHandler = null;

        public DefaultRacingWheelControllerModule(Drasario.Game.Actor.Controller.GameController parentGameController, RacingWheelVehicleControllerModuleSettings settings) : base(parentGameController, settings)
        {
        }

        /// <summary>
        /// This class's handlers are released before base.Delete; the null checks keep a repeated
        /// Delete from calling Delete on a handler twice.
        /// </summary>
        public override void Delete()
        {
            if (_racingWheelCameraControlHandler != null)
            {
                _racingWheelCameraControlHandler.Delete();
                _racingWheelCameraControlHandler = null;
            }

            if (_racingWheelRewindControlHandler != null)
            {
                _racingWheelRewindControlHandler.Delete();
                _racingWheelRewindControlHandler = null;
            }

            base.Delete();
        }

        /// <summary>
        /// The base registration has already run. When a controller lookup fails or a handler is
        /// null, that handler is left as it is and no error is raised.
        /// </summary>
        public override void RegisterHandlers(bool enable)
        {
            base.RegisterHandlers(enable);

            if (enable)
            {
                if (ParentGameController.TryGetActionController<VehicleCameraController>(out var cameraActionController) && _racingWheelCameraControlHandler != null)
                {
                    cameraActionController.TryAddCameraActionsControlHandler(_racingWheelCameraControlHandler);
                }

                if (ParentGameController.TryGetActionController<VehicleRewindController>(out var rewindActionController) && _racingWheelRewindControlHandler != null)
                {
                    rewindActionController.TryAddRewindActionControlHandler(_racingWheelRewindControlHandler);
                }
            }
            else
            {
                if (ParentGameController.TryGetActionController<VehicleCameraController>(out var cameraActionController) && _racingWheelCameraControlHandler != null)
                {
                    cameraActionController.TryRemoveCameraActionsControlHandler(_racingWheelCameraControlHandler);
                }

                if (ParentGameController.TryGetActionController<VehicleRewindController>(out var rewindActionController) && _racingWheelRewindControlHandler != null)
                {
                    rewindActionController.TryRemoveRewindActionControlHandler(_racingWheelRewindControlHandler);
                }
            }
        }

        /// <summary>
        /// Nothing happens for a null handler.
        /// </summary>
        public override void Reset()
        {
            base.Reset();

            _racingWheelCameraControlHandler?.Reset();
            _racingWheelRewindControlHandler?.Reset();
        }

        /// <summary>
        /// The requested flag is applied first and is kept even if the base call returns false.
        /// </summary>
        public override bool TryEnableModule(bool enable)
        {
            if (_racingWheelCameraControlHandler != null)
            {
                _racingWheelCameraControlHandler.IsCameraActionsHandlerEnabled = enable;
            }

            if (_racingWheelRewindControlHandler != null)
            {
                _racingWheelRewindControlHandler.IsRewindHandlerEnabled = enable;
            }

            return base.TryEnableModule(enable);
        }

		/// <summary>
		/// Base handlers come first; the camera handler reads the PlayerInput, while the rewind
		/// handler only needs this module.
		/// </summary>
		protected override void AddControlHandlers(UnityEngine.InputSystem.PlayerInput playerInput)
		{
			base.AddControlHandlers(playerInput);

            _racingWheelCameraControlHandler = new(playerInput, this);
            _racingWheelRewindControlHandler = new(this);
		}

		/// <summary>
		/// Fills the caller's set in place with the types that RegisterHandlers asks the parent
		/// for.
		/// </summary>
		protected override void AddActionControllers(ref HashSet<IActionController> actionControllers)
        {
            base.AddActionControllers(ref actionControllers);

            actionControllers.Add(new VehicleCameraController());
            actionControllers.Add(new VehicleRewindController());
        }
	}
}
