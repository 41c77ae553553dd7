/*
 * Gives the camera a short push along the direction of travel when a gear change completes, then
 * eases it back. Each frame UpdateCameraState caches the dynamics module if needed.
 * UpdateClutchInfo then decides from the clutch state and gear ratios whether a pulse starts. The
 * compress curve plays over CompressSmoothTime, followed by the release curve until the offset is
 * negligible. The offset in meters is scaled by a speed curve and added to the raw position.
 */
using Drasario.Racing.Actor.VehicleActor;
using Cinemachine;
using Drasario.Common;
using Drasario.Game;
using Drasario.Racing.Actor;
using Drasario.Racing.Camera;
using Drasario.Vehicle;
using UnityEngine;

namespace Drasario.Racing.CinemachineCamera
{
    [HelpURL("https://wiki.example/pages/Camera+Extensions")]
    public sealed class CameraGearShiftCinemachineExtension : IRacingCameraCinemachineExtension<CameraGearShiftComponentSettings>
    {
        private IVehicleActorDynamicsModule _dynamicsModule;

        private float _offset;
        private Vector3 _deltaPosition = Vector3.zero;

        /// <summary>
        /// Starting at Engaging means the first frame cannot look like a Disengaged-to-Engaging
        /// transition.
        /// </summary>
        private ClutchState _previousClutchState = ClutchState.Engaging;

        /// <summary>
        /// True while the compress curve plays; _compressTime and _releaseTime count seconds into
        /// each phase, and _targetOffset holds the meters chosen at the last trigger.
        /// </summary>
        private bool _compress;
        private float _releaseTime;
        private float _compressTime;
        private float _targetOffset;

        protected override void OnDestroy()
        {
            base.OnDestroy();
            _dynamicsModule = null;
        }

        public override void Initialize()
        {
            if (_dynamicsModule == null && VehicleActor.DynamicsModule.Dynamics != null)
            {
                _dynamicsModule = VehicleActor.DynamicsModule;
            }
            // Resets the displacement only; a pulse in progress keeps its phase flag and timers.
            _offset = 0f;
        }

        private void UpdateClutchInfo()
        {
            ClutchState currentClutchState = _dynamicsModule.Dynamics.ClutchControlState;
            // && binds tighter than ||, so this triggers on every Engaged frame, or on
            // Engaging right after Disengaged.
            bool shouldCompress = currentClutchState == ClutchState.Engaged
                                    || currentClutchState == ClutchState.Engaging
                                    && _previousClutchState == ClutchState.Disengaged;

            // A target ratio above the selected one counts as an upshift; equal ratios count as
            // neither, so no pulse starts.
            bool isShiftingUp = _dynamicsModule.Dynamics.TargetRatio > _dynamicsModule.Dynamics.SelectedRatio;
            bool isShiftingDown = _dynamicsModule.Dynamics.TargetRatio < _dynamicsModule.Dynamics.SelectedRatio;

            if (shouldCompress)
            {
                // Each trigger resets _compressTime, so while the condition keeps holding, the
                // pulse restarts at the start of the curve every frame.
                if (isShiftingUp && Settings.CompressOnGearUp)
                {
                    _targetOffset = Settings.GearUpDeltaMeters;
                    _compressTime = 0f;
                    _compress = true;
                }
                if (isShiftingDown && Settings.CompressOnGearDown)
                {
                    _targetOffset = Settings.GearDownDeltaMeters;
                    _compressTime = 0f;
                    _compress = true;
                }
            }

            // Stored so the next call can spot the Disengaged-to-Engaging transition.
            _previousClutchState = currentClutchState;
        }

        protected override void UpdateCameraState(CinemachineVirtualCameraBase vcam, ref Cinemachine.CameraState state, float deltaTime)
        {
            // Without dynamics the state is left untouched and no timers advance.
            if (VehicleActor.DynamicsModule.Dynamics == null)
            {
                return;
            }

            // Covers the case where Initialize ran before the dynamics existed.
            if (_dynamicsModule == null && VehicleActor.DynamicsModule.Dynamics != null)
            {
                _dynamicsModule = VehicleActor.DynamicsModule;
            }

            UpdateClutchInfo();

            Vector3 rawPosition = state.RawPosition;
            // Unity returns a zero vector when normalizing a near-zero vector, so a stationary car
            // gets no displacement.
            Vector3 velocityForward = _dynamicsModule.Dynamics.VelocityFiltered.normalized;

            float speed = VehicleActor.DataModule.Speed.ToDefaultUnit();
            float influenceSpeed = Settings.SpeedInfluence.Evaluate(speed);

            if (_compress)
            {
                // Time is divided by the smooth time once, in the evaluate call, so the curve is
                // sampled at elapsed/smooth. The pulse ends when the smooth time has passed.
                _compressTime += deltaTime;
                float compressRatio = Settings.CompressCurve.Evaluate(_compressTime / Settings.CompressSmoothTime);
                _offset = compressRatio * _targetOffset;
                if (_compressTime >= Settings.CompressSmoothTime)
                {
                    // The release phase starts from zero time as soon as the compress phase ends.
                    _releaseTime = 0f;
                    _compress = false;
                }
            }
            else
            {
                if (_offset != 0f)
                {
                    _releaseTime += deltaTime;
                    // Release runs while _offset is non-zero. Once its magnitude drops below
                    // MinOffsetRatio it snaps to zero. For example, a 0.5 m target with a curve
                    // value of 0.01 gives 0.005, which a threshold of 0.01 clears.
                    float releaseRatio = Settings.ReleaseCurve.Evaluate(_releaseTime / Settings.ReleaseSmoothTime);
                    _offset = releaseRatio * _targetOffset;

                    if (Mathf.Abs(_offset) < Settings.MinOffsetRatio)
                    {
                        _offset = 0f;
                    }
                }
            }

            // For example, an offset of 0.3 m with influence 0.5 moves the camera 0.15 m along the
            // travel direction.
            _deltaPosition = _offset * influenceSpeed * velocityForward;
            state.RawPosition = rawPosition + _deltaPosition;
        }
    }
}
