/*
 * Adds camera and rewind handling on top of the Dorvolia Revosim vehicle controller module.
 * AddControlHandlers creates the two handlers, and AddActionControllers puts a
 * VehicleCameraController and a VehicleRewindController into the shared set so that
 * RegisterHandlers can later find them on the parent GameController by type. Delete,
 * RegisterHandlers, Reset and TryEnableModule each check the handler fields for null. Before
 * AddControlHandlers or after Delete, those calls only reach the base.
 */
using System.Collections.Generic;
using Drasario.Core.Inputs;

namespace Drasario.Racing.Controller
{
    public sealed class DefaultDorvoliaRevosimControllerModule : DorvoliaRevosimVehicleControllerModule
    {
        /// <summary>
        /// Null until AddControlHandlers runs and again after Delete.
        /// </summary>
        private DorvoliaRevosimCameraControlHandler _dorvoliaRevosimCameraControlHandler = null;
        private DorvoliaRevosimRewindControlHandler _dorvoliaRevosimRewindControlHandler = null;

        public DefaultDorvoliaRevosimControllerModule(Drasario.Game.Actor.Controller.GameController parentGameController, DorvoliaRevosimVehicleControllerModuleSettings settings) : base(parentGameController, settings)
        {
        }

        /// <summary>
        /// This class's handlers are deleted before base.Delete, and each field is nulled so a
        /// second Delete skips it.
        /// </summary>
        public override void Delete()
        {
            if (_dorvoliaRevosimCameraControlHandler != null)
            {
                _dorvoliaRevosimCameraControlHandler.Delete();
                _dorvoliaRevosimCameraControlHandler = null;
            }

            if (_dorvoliaRevosimRewindControlHandler != null)
            {
                _dorvoliaRevosimRewindControlHandler.Delete();
                _dorvoliaRevosimRewindControlHandler = null;
            }

            base.Delete();
        }

        /// <summary>
        /// The base handlers are attached or detached first. A handler is skipped without error
        /// when its controller type is not on the parent or the handler was never created.
        /// </summary>
        public override void RegisterHandlers(bool enable)
        {
            base.RegisterHandlers(enable);

            if (enable)
            {
                if (ParentGameController.TryGetActionController<VehicleCameraController>(out var cameraActionController) && _dorvoliaRevosimCameraControlHandler != null)
                {
                    cameraActionController.TryAddCameraActionsControlHandler(_dorvoliaRevosimCameraControlHandler);
                }

                if (ParentGameController.TryGetActionController<VehicleRewindController>(out var rewindActionController) && _dorvoliaRevosimRewindControlHandler != null)
                {
                    rewindActionController.TryAddRewindActionControlHandler(_dorvoliaRevosimRewindControlHandler);
                }
            }
            else
            {
                if (ParentGameController.TryGetActionController<VehicleCameraController>(out var cameraActionController) && _dorvoliaRevosimCameraControlHandler != null)
                {
                    cameraActionController.TryRemoveCameraActionsControlHandler(_dorvoliaRevosimCameraControlHandler);
                }

                if (ParentGameController.TryGetActionController<VehicleRewindController>(out var rewindActionController) && _dorvoliaRevosimRewindControlHandler != null)
                {
                    rewindActionController.TryRemoveRewindActionControlHandler(_dorvoliaRevosimRewindControlHandler);
                }
            }
        }

        /// <summary>
        /// Base state is reset first, then the handlers; the ?. operator turns each call into a
        /// no-op while the handler is null.
        /// </summary>
        public override void Reset()
        {
            base.Reset();

            _dorvoliaRevosimCameraControlHandler?.Reset();
            _dorvoliaRevosimRewindControlHandler?.Reset();
        }

        /// <summary>
        /// The flags change before the base call, whatever that call returns.
        /// </summary>
        public override bool TryEnableModule(bool enable)
        {
            if (_dorvoliaRevosimCameraControlHandler != null)
            {
                _dorvoliaRevosimCameraControlHandler.IsCameraActionsHandlerEnabled = enable;
            }

            if (_dorvoliaRevosimRewindControlHandler != null)
            {
                _dorvoliaRevosimRewindControlHandler.IsRewindHandlerEnabled = enable;
            }

            return base.TryEnableModule(enable);
        }

		/// <summary>
		/// The camera handler needs the PlayerInput; the rewind handler is built from this module
		/// alone.
		/// </summary>
		protected override void AddControlHandlers(UnityEngine.InputSystem.PlayerInput playerInput)
		{
			base.AddControlHandlers(playerInput);

            _dorvoliaRevosimCameraControlHandler = new(playerInput, this);
            _dorvoliaRevosimRewindControlHandler = new(this);
		}

		/// <summary>
		/// The set is filled in place, and these are the controller types that RegisterHandlers
		/// looks up.
		/// </summary>
		protected override void AddActionControllers(ref HashSet<IActionController> actionControllers)
        {
            base.AddActionControllers(ref actionControllers);

            actionControllers.Add(new VehicleCameraController());
            actionControllers.Add(new VehicleRewindController());
        }
	}
}
