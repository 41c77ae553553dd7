/*
 * Adds camera and rewind handling on top of the keyboard vehicle module. It does this in an
 * Initialize override. After the base initialization, it creates both handlers from the
 * initialization parameters and adds VehicleCameraController and VehicleRewindController to the
 * shared set, which RegisterHandlers later searches on the parent GameController. Reset and
 * TryEnableModule use the handlers without null checks, so they depend on Initialize having run.
 */
using System.Collections.Generic;
using Drasario.Core.Inputs;
using Drasario.Game.Actor.Controller;

namespace Drasario.Racing.Controller
{
    public class DefaultKeyboardControllerModule : KeyboardVehicleControllerModule
    {
        /// <summary>
        /// Created in Initialize and nulled in Delete.
        /// </summary>
        private KeyboardCameraControlHandler _keyboardCameraControlHandler = null;
        private KeyboardRewindControlHandler _keyboardRewindControlHandler = null;

        public DefaultKeyboardControllerModule(GameController parentGameController, KeyboardVehicleControllerModuleSettings settings) : base(parentGameController, settings)
        {
        }

        /// <summary>
        /// This class's handlers are deleted and nulled first, then base.Delete runs.
        /// </summary>
        public override void Delete()
        {
            if (_keyboardCameraControlHandler != null)
            {
                _keyboardCameraControlHandler.Delete();
                _keyboardCameraControlHandler = null;
            }

            if (_keyboardRewindControlHandler != null)
            {
                _keyboardRewindControlHandler.Delete();
                _keyboardRewindControlHandler = null;
            }

            base.Delete();
        }

        /// <summary>
        /// The base must finish first; the camera handler takes the PlayerInput from the same
        /// parameters.
        /// </summary>
        public override void Initialize(GameController.ModulesInitializationParameters initializationParameter, ref HashSet<IActionController> actionControllers)
        {
            base.Initialize(initializationParameter, ref actionControllers);

            _keyboardCameraControlHandler = new(initializationParameter.playerInput, this);
            _keyboardRewindControlHandler = new(this);

            // Without these two entries, RegisterHandlers finds no controller and leaves both
            // handlers unattached.
            actionControllers.Add(new VehicleCameraController());
            actionControllers.Add(new VehicleRewindController());
        }

        /// <summary>
        /// Attaching and detaching are skipped for any controller type the parent lacks.
        /// </summary>
        public override void RegisterHandlers(bool enable)
        {
            base.RegisterHandlers(enable);

            if (enable)
            {
                if (ParentGameController.TryGetActionController<VehicleCameraController>(out var cameraActionController))
                {
                    cameraActionController.TryAddCameraActionsControlHandler(_keyboardCameraControlHandler);
                }

                if (ParentGameController.TryGetActionController<VehicleRewindController>(out var rewindActionController))
                {
                    rewindActionController.TryAddRewindActionControlHandler(_keyboardRewindControlHandler);
                }
            }
            else
            {
                if (ParentGameController.TryGetActionController<VehicleCameraController>(out var cameraActionController))
                {
                    cameraActionController.TryRemoveCameraActionsControlHandler(_keyboardCameraControlHandler);
                }

                if (ParentGameController.TryGetActionController<VehicleRewindController>(out var rewindActionController))
                {
                    rewindActionController.TryRemoveRewindActionControlHandler(_keyboardRewindControlHandler);
                }
            }
        }

        public override void Reset()
        {
            base.Reset();

            // Throws NullReferenceException before Initialize or after Delete, because the fields
            // are null then.
            _keyboardCameraControlHandler.Reset();
            _keyboardRewindControlHandler.Reset();
        }

        public override bool TryEnableModule(bool enable)
        {
            // Set before the base call and independent of its result.
            _keyboardCameraControlHandler.IsCameraActionsHandlerEnabled = enable;
            _keyboardRewindControlHandler.IsRewindHandlerEnabled = enable;

            return base.TryEnableModule(enable);
        }
    }
}
