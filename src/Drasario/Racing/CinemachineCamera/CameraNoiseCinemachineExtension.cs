/*
 * Shakes the camera with a Cinemachine noise profile whose strength depends on the selected
 * NoiseMode. Each frame the noise time advances at a speed-dependent rate. A target factor is
 * chosen per mode and smoothed into _noiseRatio. The profile's position and orientation channels
 * are then sampled and scaled by AmplitudeGain times that ratio. Shock mode takes its factor from
 * the collision event instead, which sets the ratio directly. Initialize subscribes to that event
 * and OnDestroy unsubscribes.
 */
using Drasario.Racing.Actor.VehicleActor;
using Cinemachine;
using Drasario.Common;
using Drasario.Game;
using Drasario.Physics.Dynamics;
using Drasario.Racing.Actor;
using Drasario.Racing.Camera;
using UnityEngine;

namespace Drasario.Racing.CinemachineCamera
{
    [HelpURL("https://wiki.example/pages/Camera+Extensions")]
    public sealed class CameraNoiseCinemachineExtension : IRacingCameraCinemachineExtension<CameraNoiseComponentSettings>
    {
        /// <summary>
        /// Per-axis range for the random noise offsets, so separate instances sample different
        /// parts of the noise.
        /// </summary>
        private const float SEED_AMPLITUDE = 1000f;

        /// <summary>
        /// Scaled by the speed-dependent frequency, so it is noise time rather than seconds.
        /// </summary>
        private float _noiseTime;
        private Vector3 _noiseOffsets = Vector3.zero;
        private float _noiseRatio;
        private float _noiseRatioVelocity;

        private IVehicleActorCameraEffectsModule _vehicleActorCameraEffectsModule;

        protected override void OnDestroy()
        {
            if (_vehicleActorCameraEffectsModule != null)
            {
                _vehicleActorCameraEffectsModule.CollisionEvent -= CollisionHandler;
                _vehicleActorCameraEffectsModule = null;
            }
        }

        public override void Initialize()
        {
            _noiseTime = 0f;

            // Reseeds only while the offsets are still zero, so reinitializing keeps the same
            // seed.
            if (_noiseOffsets == Vector3.zero)
            {
                ReSeed();
            }

            _vehicleActorCameraEffectsModule = VehicleActor.CameraEffectsModule;
            if (_vehicleActorCameraEffectsModule != null)
            {
                _vehicleActorCameraEffectsModule.CollisionEvent += CollisionHandler;
            }
            else
            {
                IDrasarioLogger.LogWarning<RacingTags.CinemachineCamera>(GetType().Name, "Unable to retrieve CameraEffectsModule on Actor");
            }
        }

        protected override void UpdateCameraState(CinemachineVirtualCameraBase vcam, ref Cinemachine.CameraState state, float deltaTime)
        {
            if (_vehicleActorCameraEffectsModule == null)
            {
                return;
            }

            // While the simulation is paused, noise time and ratio freeze and no shake is added.
            if (VehicleActor.DynamicsModule.HasDynamics && VehicleActor.DynamicsModule.Dynamics.IsSimulationPaused)
            {
                return;
            }

            float noiseFrequencyFromSpeed = Settings.FrequencyGain * Settings.FrequencyFactorBySpeed.Evaluate(VehicleActor.DataModule.Speed.ToKmh());
            // With FrequencyGain 2 and a curve value of 0.5, noise time advances at the real-time
            // rate.
            _noiseTime += deltaTime * noiseFrequencyFromSpeed;

            float noiseAmplitudeFromSpeed = Settings.AmplitudeFactorBySpeed.Evaluate(VehicleActor.DataModule.Speed.ToKmh());

            // Set every frame, so the effects module computes turbulence only while this mode is
            // selected.
            _vehicleActorCameraEffectsModule.EnableTurbulenceComputing = Settings.NoiseMode == NoiseMode.Turbulence;

            float noiseFactor = 0f;
            switch (Settings.NoiseMode)
            {
                case NoiseMode.Velocity:
                    {
                        noiseFactor = noiseAmplitudeFromSpeed;
                        break;
                    }
                case NoiseMode.Rumble:
                    {
                        noiseFactor = _vehicleActorCameraEffectsModule.DrivingSurface == DrivingSurface.Rumble ? noiseAmplitudeFromSpeed : 0f;
                        break;
                    }
                case NoiseMode.Drift:
                    {
                        // Drift ignores speed: the factor is 1 whenever the vehicle drifts.
                        noiseFactor = _vehicleActorCameraEffectsModule.IsDrifting ? 1f : 0f;
                        break;
                    }
                case NoiseMode.Turbulence:
                    {
                        noiseFactor = _vehicleActorCameraEffectsModule.TurbulenceFactor * noiseAmplitudeFromSpeed;
                        break;
                    }
                // Shock lands here, so its target is 0 and a ratio set by CollisionHandler decays
                // back to 0 over NoiseRatioSmoothTime.
                default:
                    break;
            }

            // Time.deltaTime is zero when the time scale is zero, and the ratio then holds its
            // value.
            if (Time.deltaTime > 0f)
            {
                _noiseRatio = Mathf.SmoothDamp(_noiseRatio, noiseFactor, ref _noiseRatioVelocity, Settings.NoiseRatioSmoothTime);
            }

            float amplitudeGain = Settings.AmplitudeGain * _noiseRatio;

            NoiseSettings noiseProfile = Settings.NoiseProfile;
            Vector3 posNoise = NoiseSettings.GetCombinedFilterResults(noiseProfile.PositionNoise, _noiseTime, _noiseOffsets);
            Vector3 orientationNoise = NoiseSettings.GetCombinedFilterResults(noiseProfile.OrientationNoise, _noiseTime, _noiseOffsets);

            Vector3 noisePositionDelta = posNoise * amplitudeGain;
            Vector3 noiseRotationDelta = orientationNoise * amplitudeGain;

            // Position noise is rotated by the corrected orientation so its axes follow the
            // camera.
            state.PositionCorrection += state.CorrectedOrientation * noisePositionDelta;
            // Orientation noise is read as Euler angles in degrees and applied after any earlier
            // correction.
            state.OrientationCorrection = state.OrientationCorrection * Quaternion.Euler(noiseRotationDelta);
        }

        private void ReSeed()
        {
            _noiseOffsets = new Vector3(Random.Range(-SEED_AMPLITUDE, SEED_AMPLITUDE), Random.Range(-SEED_AMPLITUDE, SEED_AMPLITUDE), Random.Range(-SEED_AMPLITUDE, SEED_AMPLITUDE));
        }

        public void CollisionHandler(CollisionEventArgs collisionsEventArgs)
        {
            if (Settings.NoiseMode == NoiseMode.Shock)
            {
                float factor = 1f;
                // Corner contacts and rollovers set the ratio to 0 and every other collision sets
                // it to 1, so a rollover during a shake cuts it at once.
                if (collisionsEventArgs.CollisionType == CollisionType.CornerContact
                    || collisionsEventArgs.CollisionType == CollisionType.RollOver)
                {
                    factor = 0f;
                }

                factor = Mathf.Clamp(factor, 0f, 1f);

                _noiseRatio = factor;
            }
        }
    }
}
