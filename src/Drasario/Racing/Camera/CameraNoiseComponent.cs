/*
 * Shakes the camera with Cinemachine noise, scaled by one driving signal chosen by the noise mode.
 * The signal is speed, rumble-strip contact, drifting, or turbulence from the actor's
 * camera-effects module. Each update advances a noise clock and picks the mode's ratio, then
 * smooths it. The smoothed ratio times the amplitude gain scales the position and orientation
 * noise, which are added to the state's corrections. Collision events write a ratio straight into
 * the smoothed value, giving a jolt that decays toward the mode's ratio. Serialization callbacks
 * convert old data stored as a km/h range into minimum and maximum speeds.
 */
using Cinemachine;
using System;
using Drasario.Common;
using Drasario.Common.Tools;
using Drasario.Core;
using Drasario.Physics.Dynamics;
using Drasario.Racing.Actor.VehicleActor;
using UnityEngine;

namespace Drasario.Racing.Camera
{
    /// <summary>
    /// Mirrors the noise tuning as serialized fields behind read-only properties; its
    /// `CreateRacingCameraComponent` returns null.
    /// </summary>
    [UseVisualElements, HelpURL("https://docs.example/wiki/Camera+Extensions")]
    public sealed class CameraNoiseComponentSettings : IRacingCameraComponentSettings
    {
        [SerializeField, Tooltip("The asset containing the Noise Profile.  Define the frequencies and amplitudes there to make a characteristic noise profile.  Make your own or just use one of the many presets.")]
        private NoiseSettings _noiseProfile;
        [SerializeField, Tooltip("Gain to apply to the amplitudes defined in the NoiseSettings asset.  1 is normal.  Setting this to 0 completely mutes the noise.")]
        private float _amplitudeGain = 1f;
        [SerializeField, Tooltip("Scale factor to apply to the frequencies defined in the NoiseSettings asset.  1 is normal.  Larger magnitudes will make the noise shake more rapidly.")]
        private float _frequencyGain = 1f;
        /// <summary>
        /// Both curves run from 0 to 300 km/h, and at the default value of 1 they leave amplitude
        /// and frequency unchanged.
        /// </summary>
        [SerializeField, Tooltip("Amplitude factor by speed in Km/h."), AnimationCurveBuilder]
        private AnimationCurve _amplitudeFactorBySpeed = AnimationCurve.Linear(0f, 1f, 300f, 1f);
        [SerializeField, Tooltip("Frequency factor by speed in Km/h."), AnimationCurveBuilder]
        private AnimationCurve _frequencyFactorBySpeed = AnimationCurve.Linear(0f, 1f, 300f, 1f);
        [SerializeField, Tooltip("Damping noise ratio smooth time.")]
        private float _noiseRatioSmoothTime = 0.05f;
        [SerializeField, Tooltip("Noise input/trigger selection.")]
        private NoiseMode _noiseMode;

        public NoiseSettings NoiseProfile => _noiseProfile;
        public float AmplitudeGain => _amplitudeGain;
        public float FrequencyGain => _frequencyGain;
        public AnimationCurve AmplitudeFactorBySpeed => _amplitudeFactorBySpeed;
        public AnimationCurve FrequencyFactorBySpeed => _frequencyFactorBySpeed;
        public float NoiseRatioSmoothTime => _noiseRatioSmoothTime;
        public NoiseMode NoiseMode => _noiseMode;

        public override IRacingCameraComponent CreateRacingCameraComponent(IRacingCamera vehicleCamera)=>null;
    }

    [UseVisualElements]
    public sealed class CameraNoiseComponent : IRacingCameraComponent<CameraNoiseComponentSettings>, ISerializationCallbackReceiver
    {
        [TooltipAttribute("The asset containing the Noise Profile.  Define the frequencies and amplitudes there to make a characteristic noise profile.  Make your own or just use one of the many presets.")]
        [SerializeField]
        private NoiseSettings _noiseProfile;

        [SerializeField]
        private NoiseMode _noiseMode;

        /// <summary>
        /// Stays 1 for data saved before version stamping; `OnBeforeSerialize` writes 2, which
        /// turns off the speed conversion on later loads.
        /// </summary>
        [SerializeField, HideInInspector] private int _serializationVersion = 1;

        /// <summary>
        /// Read two ways: as a km/h range when old data is converted, and as the impulse range that
        /// maps collisions to a noise ratio.
        /// </summary>
        [SerializeField, HideInInspector]
        private Vector2 _lerpRange = Vector2.one;

        [TooltipAttribute("Gain to apply to the amplitudes defined in the NoiseSettings asset.  1 is normal.  Setting this to 0 completely mutes the noise.")]
        [SerializeField]
        private float _amplitudeGain = 1f;

        [TooltipAttribute("Scale factor to apply to the frequencies defined in the NoiseSettings asset.  1 is normal.  Larger magnitudes will make the noise shake more rapidly.")]
        [SerializeField]
        private float _frequencyGain = 1f;

        [SerializeField]
        private Speed _minSpeed = Speed.Zero;

        [SerializeField]
        private Speed _maxSpeed = Speed.Zero;

        [SerializeField]
        private float _noiseRatioSmoothTime = .05f;

        /// <summary>
        /// `_noiseTime` is the clock used to sample the noise. `_noiseRatio` and
        /// `_noiseRatioVelocity` are the `SmoothDamp` state for the intensity.
        /// </summary>
        private float _noiseTime;
        private float _noiseRatio;
        private float _noiseRatioVelocity;

        private Vector3 _noiseOffsets = Vector3.zero;
        private Vector3 _deltaPosition = Vector3.zero;
        private Vector3 _deltaRotation = Vector3.zero;
        private IVehicleActorCameraEffectsModule _vehicleActorCameraEffectsModule;

        public CameraNoiseComponent(
            CameraNoiseComponentSettings settings,
            IRacingCamera racingCamera) : base(settings, racingCamera)
        {
        }

        public override void Initialize(RacingCameraState cameraState, Racer.IRacer racer, IVehicleActor targetVehicleActor, Transform racingCameraTransform)
        {
            base.Initialize(cameraState, racer, targetVehicleActor, racingCameraTransform);

            _noiseTime = 0f;

            // New seeds are drawn only while the offsets are zero, so offsets set earlier are kept
            // across re-initialization.
            if (_noiseOffsets == Vector3.zero)
            {
                ReSeed();
            }

            _vehicleActorCameraEffectsModule = Actor.CameraEffectsModule;

            // Without the module, only velocity mode produces noise; the other modes fall back to
            // a ratio of 0, and collisions are never received.
            if(_vehicleActorCameraEffectsModule != null)
            {
                _vehicleActorCameraEffectsModule.CollisionEvent += CollisionHandler;
            }
            else
            {
                Common.IDrasarioLogger.LogWarning<RacingTags.Camera>(GetType().Name, "Unable to retrieve CameraEffectsModule on Actor");
            }
        }

        public override void Dispose()
        {
            if(_vehicleActorCameraEffectsModule != null)
            {
                _vehicleActorCameraEffectsModule.CollisionEvent -= CollisionHandler;
                _vehicleActorCameraEffectsModule = null;
            }

            base.Dispose();
        }

        public override void UpdateCameraState(float deltaTime, ref RacingCameraState cameraState)
        {
            _deltaPosition = Vector3.zero;
            _deltaRotation = Vector3.zero;

            // The frequency gain scales how fast the noise clock runs: with a gain of 2, the noise
            // is sampled twice as far along per second.
            _noiseTime += ( deltaTime * _frequencyGain);

            // The ratio places the current speed between the minimum and maximum speeds.
            var speedRatio = Speed.InverseLerp(_minSpeed, _maxSpeed, Actor.DataModule.Speed);
            if (_vehicleActorCameraEffectsModule != null)
            {
                // Turbulence is computed only in turbulence mode, so the module can skip that work
                // in every other mode.
                _vehicleActorCameraEffectsModule.EnableTurbulenceComputing = _noiseMode == NoiseMode.Turbulence;
            }

            // A mode not listed in the switch leaves the ratio at 0, which fades the noise out.
            var noiseRatio = 0f;
            switch (_noiseMode)
            {
                case NoiseMode.Velocity:
                    noiseRatio = speedRatio;
                    break;
                case NoiseMode.Rumble:
                    noiseRatio = _vehicleActorCameraEffectsModule != null && _vehicleActorCameraEffectsModule.DrivingSurface == DrivingSurface.Rumble ? speedRatio : 0f;
                    break;
                case NoiseMode.Drift:
                    // Drift mode ignores speed: any drift gives full intensity.
                    noiseRatio = _vehicleActorCameraEffectsModule != null && _vehicleActorCameraEffectsModule.IsDrifting ? 1f : 0f;
                    break;
                case NoiseMode.Turbulence:
                    noiseRatio = _vehicleActorCameraEffectsModule != null ? _vehicleActorCameraEffectsModule.TurbulenceFactor * speedRatio : 0f;
                    break;
            }

            // Smoothing here also decays any jolt a collision wrote into `_noiseRatio`.
            _noiseRatio = Mathf.SmoothDamp(_noiseRatio, noiseRatio, ref _noiseRatioVelocity, _noiseRatioSmoothTime);
            // Example: an amplitude gain of 1 and a smoothed ratio of 0.5 play the profile at half
            // amplitude.
            var gain = _amplitudeGain * _noiseRatio;

            // Position and orientation noise use the same clock and offsets, so the two stay in
            // step.
            var newPos = NoiseSettings.GetCombinedFilterResults(_noiseProfile.PositionNoise, _noiseTime, _noiseOffsets);
            var newOrient = NoiseSettings.GetCombinedFilterResults(_noiseProfile.OrientationNoise, _noiseTime, _noiseOffsets);

            _deltaPosition = newPos * gain;
            _deltaRotation = newOrient * gain;

            // The position noise is expressed in camera space and rotated into world space before
            // it is added; the orientation noise is applied as Euler angles.
            cameraState.PositionCorrection += cameraState.CorrectedOrientation * _deltaPosition;
            cameraState.OrientationCorrection *= Quaternion.Euler(_deltaRotation);
        }

        private void ReSeed()
        {
            // A random offset per axis on each of the three axes, between -1000 and 1000, so
            // separate instances sample different stretches of the same noise.
            _noiseOffsets = new Vector3(
                UnityEngine.Random.Range(-1000f, 1000f),
                UnityEngine.Random.Range(-1000f, 1000f),
                UnityEngine.Random.Range(-1000f, 1000f));
        }

        public void CollisionHandler(CollisionEventArgs collisionsEventArgs)
        {            
            // Example: with a range of (2, 10), an impulse of 6 maps to 0.5; values below the
            // range give 0 and values above it give 1.
            var lerp = Mathf.InverseLerp(_lerpRange.x, _lerpRange.y, collisionsEventArgs.NormalImpulse);

            // Frontal wall hits add no shake: the ratio is forced to 0.
            if (collisionsEventArgs.CollisionType == CollisionType.WallFrontal)
                lerp = 0;

            lerp = Mathf.Clamp(lerp, 0f, 1f);
            // Overwrites the smoothed ratio directly, so the jolt shows on the next frame and then
            // eases back toward the mode's ratio.
            _noiseRatio = lerp;
        }

        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
            // Stamps the current format before saving, so the conversion below never runs on data
            // saved after this point.
            _serializationVersion = 2;
        }

        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
            // Old data kept the speed range in km/h in `_lerpRange`; this converts it into the
            // `Speed` fields.
            if (_serializationVersion == 1)
            {
                _minSpeed = Speed.FromKmh(_lerpRange.x);
                _maxSpeed = Speed.FromKmh(_lerpRange.y);
            }
        }

        public override Vector3 GetDeltaPosition(out bool enabled)
        {
            enabled = true;
            return _deltaPosition;
        }

        public override Vector3 GetDeltaRotation(out bool enabled)
        {
            enabled = true;
            return _deltaRotation;
        }
    }
}
