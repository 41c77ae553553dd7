/*
 * Narrows the culling mask of the racing camera's Unity camera to the layers set for the racer's
 * view type. The mask is applied once, on the first camera update after enabling, once SetRacer
 * has supplied a view, and the previous mask is restored on disable. Full-screen views use a
 * single layer mask, and two-way split views use a mask chosen by the view's layer name.
 */
using System;
using UnityEngine;
using Cinemachine;
using Drasario.Racing.Camera;
using Drasario.Racing.Racer;

namespace Drasario.Racing.CinemachineCamera
{
    public sealed class VehicleCameraLayerSetterCinemachineExtension :
            IRacingCameraCinemachineExtension<CameraLayerSetterComponentSettings>,
            IRacerDependentCinemachineExtension
    {
        UnityEngine.Camera _culledCamera = null;
        RacerView _view = null;
        /// <summary>
        /// Mask saved just before narrowing and written back in OnDisable.
        /// </summary>
        int _oldMask;

        protected override void OnDestroy()
        {
            _view = null;
            _culledCamera = null;
            base.OnDestroy();
        }

        /// <summary>
        /// Clearing the camera makes the next update read the mask again and reapply it after each
        /// re-enable.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();
            _culledCamera = null;
        }

        /// <summary>
        /// Restores only when a mask was applied since the last enable.
        /// </summary>
        void OnDisable()
        {
            if (_culledCamera != null) { _culledCamera.cullingMask = _oldMask; }
        }
        public override void Initialize()
        { }

        /// <summary>
        /// A null racer keeps the previously set view.
        /// </summary>
        public void SetRacer(Racer.IRacer racer)
        {
            if (racer != null)
            {
                _view = racer.View;
            }
        }

        protected override void UpdateCameraState(CinemachineVirtualCameraBase vcam, ref CameraState state, float deltaTime)
        {
            // Runs once per enable, and only after a racer's view is known. Later updates do
            // nothing.
            if(_culledCamera == null && _view != null)
            {
                _culledCamera = VehicleCamera.Camera;
                _oldMask = _culledCamera.cullingMask;
                switch (_view.ViewType)
                {
                    // The bitwise AND can only remove layers. Example: mask 0b1111 with settings
                    // 0b0101 gives 0b0101.
                    case RacerViewType.FullScreen:
                        //Only keep layers included in the layer mask
                        _culledCamera.cullingMask &= (int)Settings.CameraLayerMask;
                        break;

                    case RacerViewType.Split_2:
                        _culledCamera.cullingMask &= (int)Settings.GetLayerMaskBySplit(_view.LayerName);
                        break;
                    
                    // Any other view type throws on the first update, after the old mask has
                    // already been saved.
                    default: throw new NotImplementedException($"Trying to update a {nameof(VehicleCameraLayerSetterCinemachineExtension)} with a not handled view type : {_view.ViewType}");
                }
            }
        }
    }
}
