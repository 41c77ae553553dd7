/*
 * Keeps the vehicle's dashboard render camera, mirror controller and graphics module in step with
 * whether the camera hotspot is interior, applying that flag each time the extension is enabled.
 * The dashboard director or its rendering camera may not exist yet at Initialize. In that case it
 * subscribes to the dashboard module's connection event and then to the dashboard texture's
 * camera-instantiated event, filling in the camera when they fire. The per-frame camera update
 * does nothing.
 */
using Drasario.Common;
using Drasario.GCU3.Graphics;
using Drasario.GCU3.Vehicle;
using Drasario.Graphics;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.CinemachineCamera;
using Cinemachine;
using UnityEngine;

namespace Drasario.GCU3.CinemachineCamera
{
    using Camera = UnityEngine.Camera;
    public sealed class GCU3MirrorDashboardCamerasCinemachineExtension : IRacingCameraCinemachineExtension<GCU3MirrorDashboardCamerasComponentSettings>
    {
        private Camera _dashboardCamera;
        private VehicleActorDashboardModule _dashboardModule;
        private VehicleMirrorsController _mirrorController;
        private GraphicsActorModule _graphicsModule;
        /// <summary>
        /// Stored only while waiting for the rendering camera, so OnDestroy unsubscribes just the
        /// handlers that were actually added.
        /// </summary>
        private DashboardTexture _dashboardTexture;

        protected override void OnDestroy()
        {
            _dashboardCamera = null;
            _mirrorController = null;
            _graphicsModule = null;

            if (_dashboardModule != null)
            {
                _dashboardModule.DashboardDirectorConnected -= OnDashboardDirectorConnected;
                _dashboardModule = null;
            }
            
            if (_dashboardTexture != null)
            {
                _dashboardTexture.RenderingCameraInstantiated -= OnRenderingCameraInstantiated;
                _dashboardTexture = null;
            }

            base.OnDestroy();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // The dashboard camera is only switched here; a camera found after this runs keeps its
            // current enabled state until the next OnEnable.
            if (_dashboardCamera != null)
                _dashboardCamera.enabled = Hotspot.IsInteriorHotspot;

            if (_mirrorController != null)
                _mirrorController.CameraHotspotChanged(Hotspot.IsInteriorHotspot);

            _graphicsModule?.CameraHotspotChanged(Hotspot.IsInteriorHotspot);
        }

        public override void Initialize()
        {
            if (VehicleActor.TryGetFirstModule(out VehicleActorDashboardModule vehicleActorDashboardModule))
            {
                DashboardDirector dashboard = vehicleActorDashboardModule.Director;
                // A director that is already connected is registered at once; otherwise
                // registration waits for the connection event.
                if (dashboard != null && dashboard.IsConnected)
                {
                    RegisterDashboardCamera(dashboard);
                }
                else
                {
                    // The module is kept only in this branch, so OnDestroy knows whether there is
                    // a handler to remove.
                    _dashboardModule = vehicleActorDashboardModule;
                    _dashboardModule.DashboardDirectorConnected += OnDashboardDirectorConnected;
                }
            }

            if (VehicleActor.TryGetFirstModule(out GraphicsActorModule graphicsActorModule))
                _graphicsModule = graphicsActorModule;

            // The mirrors controller is looked up as a component on the vehicle, not as an actor
            // module.
            if (VehicleActor.TryGetComponent(out VehicleMirrorsController vehicleMirrorsController))
                _mirrorController = vehicleMirrorsController;
        }

        protected override void UpdateCameraState(CinemachineVirtualCameraBase vcam, ref CameraState state, float deltaTime)
        {

        }

        private void RegisterDashboardCamera(DashboardDirector director)
        {
            // With no DashboardTexture on the director, _dashboardCamera stays null and OnEnable
            // skips it.
            if (director.TryGetFirstComponent(out DashboardTexture dashboardTexture))
            {
                if (dashboardTexture.RenderingCamera != null)
                {
                    _dashboardCamera = dashboardTexture.RenderingCamera;
                }
                else
                {
                    _dashboardTexture = dashboardTexture;
                    _dashboardTexture.RenderingCameraInstantiated += OnRenderingCameraInstantiated;
                }
            }
        }

        private void OnDashboardDirectorConnected(DashboardDirector director, VehicleActor actor)
        {
            // The actor argument is not used; only the director is needed to find the camera.
            RegisterDashboardCamera(director);
        }

        private void OnRenderingCameraInstantiated(Camera renderingCamera)
        {
            _dashboardCamera = renderingCamera;
        }
    }
}
