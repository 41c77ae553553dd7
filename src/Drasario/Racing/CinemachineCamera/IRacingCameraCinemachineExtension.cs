using UnityEngine;
using Cinemachine;
using Drasario.Common;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Camera;

namespace Drasario.Racing.CinemachineCamera
{
    /// <summary>
    /// IRacingCameraCinemachineExtension work like every cinemachine extension with the limitation of
    /// am IRacingCamera.
    /// 
    /// The extension needs to be under a cinemachine virtual camera but NOT directly under the camera.
    ///
    /// So the correct hierarchy is :
    ///                       => My Cinemachine Virtual Camera
    ///              IRacingCamera
    ///                       => My IRacingCameraCinemachineExtension
    /// </summary>
    [UseVisualElements]
    public abstract class IRacingCameraCinemachineExtension<t_settings> : CinemachineExtension, IVehicleCameraCinemachineExtension
        where t_settings : IRacingCameraComponentSettings
    {
        /// <summary>
        /// The extension runs once per pipeline pass, only after this stage.
        /// </summary>
        [SerializeField, Tooltip("Cineamchine Component Stage after which this extension is applied.")]
        CinemachineCore.Stage _extensionStage;
        [SerializeField]
        t_settings _settings;

        IRacingCamera _racingCamera = null;
        IVehicleActor _vehicleActor = null;
        VehicleCinemachineHotspot _vehicleHotspot;
        protected t_settings Settings => _settings;
        protected CinemachineCore.Stage ExtensionStage => _extensionStage;
        protected IVehicleActor VehicleActor
        {
            get{
                // Resolved lazily and cached; it stays cached until destroy, even if the camera's
                // target changes.
                if(_vehicleActor == null)
                {
                    _vehicleActor = VehicleCamera.TargetVehicleActor;
                }
                return _vehicleActor;
            }
        }

        /// <summary>
        /// Return the racing camera handling this cinemachine extension
        /// </summary>
        protected IRacingCamera VehicleCamera
        {
            get{
                if(_racingCamera == null)
                {
                    // The racing camera must sit on the direct parent of this object, as in the
                    // hierarchy above; any other layout leaves this null.
                    _racingCamera = transform.parent.GetComponent<IRacingCamera>();
                }
                return _racingCamera;
            }
        }
        /// <summary>
        /// Return the racing camera hotspot handling this cinemachine extension
        /// </summary>
        protected VehicleCinemachineHotspot Hotspot
        {
            get{
                if(_vehicleHotspot == null)
                {
                    // Looked up on the virtual camera this extension is attached to, not on the
                    // parent.
                    _vehicleHotspot = VirtualCamera.GetComponent<VehicleCinemachineHotspot>();
                }
                return _vehicleHotspot;
            }
        }
        /// <summary>
        /// Called by VehicleCinemachineHotspot.Initialize after the follow and look-at targets are
        /// set.
        /// </summary>
        public abstract void Initialize();

        protected override void OnDestroy()
        {
            _racingCamera = null;
            _vehicleActor = null;
            base.OnDestroy();
        }

        protected override void PostPipelineStageCallback(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime)
        {
            if(stage != ExtensionStage) { return; }
            // Disabled settings skip the update entirely, so the extension leaves the state
            // untouched rather than resetting it.
            if(!_settings.IsEnabled) { return; }
            UpdateCameraState(vcam, ref state, deltaTime);
        }
        
        protected abstract void UpdateCameraState(CinemachineVirtualCameraBase vcam, ref CameraState state, float deltaTime);
    }
}
