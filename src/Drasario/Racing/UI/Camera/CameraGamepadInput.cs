/*
 * Routes gamepad move and zoom UI events to the first enabled camera module of the main camera
 * frame that supports gamepad control. If the CameraManager does not exist yet it waits for
 * ManagerLoaded, then subscribes to the main frame's module changes and scans its modules once.
 * Until a qualifying module is found, the event handlers do nothing.
 */
using Drasario.Common;
using Drasario.Core.UI;
using Drasario.Game.Camera;
using Drasario.Racing.Camera;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Drasario.Racing.UI.Camera
{
    using ICameraManager = IGenericManager<CameraManager>;

    [RequireComponent(typeof(CameraInputZone))]
    public sealed class CameraGamepadInput : MonoBehaviour, IMoveHandler, IZoomHandler
    {
        [SerializeField]
        private float _gamePadZoomSensitivity;

        private CameraManagerFrame _frame;
        private ICamGamepadControl _camControl;

        //--------------------------------------------------------------------------------

        #region Unity

        protected void OnDestroy()
        {
            _camControl = null;
        }

        protected void OnEnable()
        {
            if (!CameraManager.HasInstance)
            {
                ICameraManager.ManagerLoaded += OnCameraManagerLoaded;
                return;
            }

            RegisterToCameraManager();
        }

        protected void OnDisable()
        {
            // Both subscriptions are removed here, so re-enabling subscribes again through
            // OnEnable without piling up handlers.
            ICameraManager.ManagerLoaded -= OnCameraManagerLoaded;
            if (_frame != null)
            {
                _frame.CameraModuleChanged -= OnCameraModuleChanged;
            }
        }

        private bool TrySetCameraControl(ICameraModule cameraModule)
        {
            // A module qualifies only if it is enabled and implements ICamGamepadControl. A module
            // that does not qualify leaves the current control in place.
            if (cameraModule.IsEnabled && cameraModule is ICamGamepadControl control)
            {
                _camControl = cameraModule as ICamGamepadControl;
                return true;
            }

            return false;
        }

        #endregion

        #region IZoomHandler implementation

        public void OnZoom(AxisEventData eventData)
        {
            _camControl?.HandleZoom(eventData.moveVector.y * _gamePadZoomSensitivity);
        }

        #endregion

        #region IMoveHandler implementation

        public void OnMove(AxisEventData eventData)
        {
            // The stick vector is negated before it reaches the camera, which inverts both axes.
            _camControl?.HandleMove(-eventData.moveVector);
        }

        public void OnMoveEnd()
        {
            _camControl?.HandleMoveStop();
        }

        #endregion

        private void OnCameraManagerLoaded(CameraManager cameraManager)
        {
            // Unsubscribes first, so this one-shot handler runs only once per load.
            ICameraManager.ManagerLoaded -= OnCameraManagerLoaded;
            RegisterToCameraManager();
        }

        private void RegisterToCameraManager()
        {
            _frame = CameraManager.Instance.GetMainFrame();
            _frame.CameraModuleChanged += OnCameraModuleChanged;
            // The module count is read once at the start. The loop stops at the first qualifying
            // module, so earlier modules take priority.
            for (int i = _frame.CameraModulesCount, index = 0; index < i; ++index)
            {
                ICameraModule cameraModule = _frame.GetCameraModuleAtIndex(index);
                bool valid = TrySetCameraControl(cameraModule);
                if (valid)
                {
                    break;
                }
            }
        }

        private void OnCameraModuleChanged(ICameraModule cameraModule)
        {
            // Later module changes switch control only when the new module qualifies; otherwise
            // the previous control stays.
            TrySetCameraControl(cameraModule);
        }
    }
}
