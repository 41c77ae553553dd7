/*
 * Widens the vertical field of view as the vehicle speeds up and writes the result straight to the
 * racer's frame camera. With dolly zoom on, it also moves the virtual camera so the look-at target
 * keeps its on-screen size. Initialize must run first to resolve that camera. UpdateCameraState
 * then maps forward speed to a smoothed offset each frame.
 */
using Cinemachine;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Game.Camera;
using Drasario.Racing.Camera;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using UnityEngine;

namespace Drasario.Racing.CinemachineCamera
{
    using Camera = UnityEngine.Camera;

    public sealed class CameraFovOffsetCinemachineExtension : IRacingCameraCinemachineExtension<CameraFovOffsetComponentSettings>
    {
        /// <summary>
        /// Degrees-to-radians factor, about pi over 180, needed because Mathf.Tan takes radians.
        /// </summary>
        private const float PI_DIV = 0.01745329251F;

        private Vector3 _deltaPosition = Vector3.zero;

        private Camera _frameCamera;
        /// <summary>
        /// Smoothed offset in degrees, carried across frames; _currentFovVelocity is the velocity
        /// state that SmoothDamp needs for it.
        /// </summary>
        private float _currentFovOffset;
        private float _currentFovVelocity;

        private float _deltaFOV;

        public override void Initialize()
        {
            // Prefers the camera of the racer driving this extension's vehicle, matched by actor
            // ID. The main frame camera is the fallback when no racer matches or when no game mode
            // or racers module exists.
            if (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.HasInstance
                && BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode != null
                && BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode.TryGetFirstModuleOfType(out RacersManagementModule racersGameModeModule))
            {
                int racersCount = racersGameModeModule.RacersCount;
                for (int i = 0; i < racersCount; i++)
                {
                    IRacer racer = racersGameModeModule.GetRacerAtIndex(i);
                    if (racer.VehicleActor.ActorId == VehicleActor.ActorId)
                    {
                        CameraManagerFrame frame = racer.View.Frame;
                        _frameCamera = frame.Camera;
                        break;
                    }
                }
            }

            if (_frameCamera == null && BaseSceneSingleton<CameraManager, SingletonNotAutoCreatable>.HasInstance)
            {
                CameraManagerFrame frame = BaseSceneSingleton<CameraManager, SingletonNotAutoCreatable>.Instance.GetMainFrame();
                _frameCamera = frame.Camera;
            }
        }

        protected override void UpdateCameraState(CinemachineVirtualCameraBase vcam, ref Cinemachine.CameraState state, float deltaTime)
        {
            _deltaPosition = Vector3.zero;
            _deltaFOV = 0f;

            Vector3 lookAt = vcam.LookAt.position;
            // The offset is added on top of the lens field of view from the camera state, and the
            // result is written to the frame camera.
            float vFov = state.Lens.FieldOfView;

            Vector3 offsetFromTarget = lookAt - state.RawPosition;
            float distance = offsetFromTarget.magnitude;
            // Height of the view at the target's distance, 2·d·tan(fov/2); with d = 10 and fov 60
            // this is about 11.55.
            float apparentDistanceSize = distance * 2f * Mathf.Tan(vFov * PI_DIV * 0.5f);

            float longitudalVelocity = VehicleActor.DynamicsModule.Dynamics.LongitudinalVelocity;

            float relativeSpeed = Drasario.Core.Speed.InverseLerp(Settings.MinSpeed, Settings.MaxSpeed, Speed.FromMs(longitudalVelocity));
            // Mathf.Lerp clamps its factor to 0..1, so the target always lies between MinFovOffset
            // and MaxFovOffset.
            float fovOffsetTarget = Mathf.Lerp(Settings.MinFovOffset, Settings.MaxFovOffset, relativeSpeed);
            // This SmoothDamp overload steps with Time.deltaTime rather than the deltaTime
            // argument.
            _currentFovOffset = Mathf.SmoothDamp(_currentFovOffset, fovOffsetTarget, ref _currentFovVelocity, Settings.FovSmoothTime);
            _deltaFOV = _currentFovOffset;

            vFov += _deltaFOV;
            _frameCamera.fieldOfView = vFov;

            if (Settings.UseDollyZoom)
            {
                float vFovRad = vFov * PI_DIV;
                // Distance at which the widened view shows the same height: with 11.55 and fov 70,
                // y = 11.55 / (2·tan 35°) ≈ 8.25, so the camera moves from 10 to about 8.25 units
                // away.
                float y = apparentDistanceSize / (2f * Mathf.Tan(vFovRad * 0.5f));

                _deltaPosition = lookAt - (offsetFromTarget.normalized * y);

                // Keeps the direction from target to camera and changes only the distance, so a
                // wider view pulls the camera in and a narrower one pushes it out.
                state.RawPosition = _deltaPosition;
            }
        }
    }
}
