/*
 * Pushes the camera along the vehicle's direction of travel for a moment after each gear change. A
 * gear-box event sets a target offset and starts a compress phase. Each `UpdateCameraState` then
 * ramps the offset up along a curve, and once the compress time has passed it eases the offset
 * back to zero. The offset is scaled by a speed curve and added to the raw camera position.
 * `Initialize` must run first to subscribe to the dynamics module; `Dispose` unsubscribes and
 * clears the offset.
 */
using System;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Vehicle;
using UnityEngine;

namespace Drasario.Racing.Camera
{
    /// <summary>
    /// Holds gear-shift tuning as serialized fields behind read-only properties; its
    /// `CreateRacingCameraComponent` returns null.
    /// </summary>
    [HelpURL("https://docs.example/wiki/Camera+Extensions")]
    public sealed class CameraGearShiftComponentSettings : IRacingCameraComponentSettings
    {
        [Header("Camera Gear Shift")]
        [SerializeField]
        private bool _compressOnGearUp = true;

        [SerializeField, Tooltip("Exaggerate vehicle velocity on gear up")]
        private float _gearUpDeltaMeters = 1f;

        [SerializeField]
        private bool _compressOnGearDown;

        [SerializeField, Tooltip("Exaggerate vehicle velocity on gear down")]
        private float _gearDownDeltaMeters = 1f;

        [SerializeField, Tooltip("Minimum offset distance.")]
        private float _minOffsetRatio = 0.00001f;

        [SerializeField, Range(.01f, 5f), Tooltip("Smooth time of the compress.")]
        private float _compressSmoothTime = .1f;

        [SerializeField]
        private AnimationCurve _compressCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

        [SerializeField, Range(.01f, 5f), Tooltip("Smooth time of the release.")]
        private float _releaseSmoothTime = .25f;

        [SerializeField]
        private AnimationCurve _releaseCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

        /// <summary>
        /// Keys at speed 0 (factor 1) and speed 200 (factor 0), so the push fades out as speed
        /// approaches 200 in the speed's default unit.
        /// </summary>
        [SerializeField, Tooltip("Curve of offset multiplication by speed value.")]
        private AnimationCurve _speedInfluence = AnimationCurve.EaseInOut(0, 1, 200, 0);

        public bool CompressOnGearUp => _compressOnGearUp;
        public float GearUpDeltaMeters => _gearUpDeltaMeters;
        public bool CompressOnGearDown => _compressOnGearDown;
        public float GearDownDeltaMeters => _gearDownDeltaMeters;
        public float MinOffsetRatio => _minOffsetRatio;
        public float CompressSmoothTime => _compressSmoothTime;
        public float ReleaseSmoothTime => _releaseSmoothTime;
        public AnimationCurve CompressCurve => _compressCurve;
        public AnimationCurve ReleaseCurve => _releaseCurve;
        public AnimationCurve SpeedInfluence => _speedInfluence;

        public override IRacingCameraComponent CreateRacingCameraComponent(IRacingCamera racingCamera)
            =>null;
    }

    public sealed class CameraGearShiftComponent : IRacingCameraComponent<CameraGearShiftComponentSettings>
    {
        /// <summary>
        /// Supplies both the gear-box events and the filtered velocity; while it is null,
        /// `UpdateCameraState` leaves the camera untouched.
        /// </summary>
        private IVehicleActorDynamicsModule m_DynamicsModule;

        [SerializeField]
        private float _offset;
        /// <summary>
        /// `SmoothDamp` state for the release phase, carried between frames; `_releaseMaxSpeed`
        /// caps how fast the offset may shrink.
        /// </summary>
        private float _dampVelocity;
        private float _releaseMaxSpeed = 20f;

        /// <summary>
        /// The compress phase runs while `_compress` is true: `_compressTime` counts seconds since
        /// the shift, toward `_targetOffset` metres.
        /// </summary>
        private bool _compress;
        private float _compressTime;
        private float _targetOffset;

        [SerializeField, Tooltip("Exaggerate vehicle velocity on gear up")]
        private float _gearUpDeltaMeters = 1f;

        [SerializeField, Tooltip("Exaggerate vehicle velocity on gear down")]
        private float _gearDownDeltaMeters = 1f;

        [SerializeField, Range(.01f, 5f)]
        private float _compressSmoothTime = .1f;

        [SerializeField, Range(.01f, 5f)]
        private float _releaseSmoothTime = .25f;

        [SerializeField]
        private AnimationCurve _compressCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

        [SerializeField]
        private AnimationCurve _speedInfluence = AnimationCurve.EaseInOut(0, 1, 200, 0);

        /// <summary>
        /// The last gear ratio reported, compared with each new event to tell an upshift from a
        /// downshift.
        /// </summary>
        [SerializeField]
        private Drasario.Vehicle.GearBoxRatio _previousGearBoxRatio = Drasario.Vehicle.GearBoxRatio.Neutral;

        /// <summary>
        /// Recomputed every update; `_deltaRotation` is only ever reset to zero here, so
        /// `GetDeltaRotation` reports zero.
        /// </summary>
        private Vector3 _deltaPosition = Vector3.zero;
        private Vector3 _deltaRotation = Vector3.zero;

        public CameraGearShiftComponent(
            CameraGearShiftComponentSettings settings,
            IRacingCamera racingCamera) : base(settings, racingCamera)
        {
        }

        public override void Initialize(RacingCameraState cameraState, Racer.IRacer racer, IVehicleActor targetVehicleActor, Transform racingCameraTransform)
        {
            base.Initialize(cameraState, racer, targetVehicleActor, racingCameraTransform);

            // Unsubscribe from any earlier module before taking the new one, so calling
            // `Initialize` again never leaves a second handler attached.
            if (null != m_DynamicsModule)
            {
                m_DynamicsModule.UnregisterToGearBoxEvent(OnGearBoxEvent);
            }

            // A null racer gives a null module, which turns the component into a no-op until it is
            // initialized with a racer.
            m_DynamicsModule = racer?.VehicleActor.DynamicsModule;

            if (null != m_DynamicsModule)
            {
                m_DynamicsModule.RegisterToGearBoxEvent(OnGearBoxEvent);
            }

            _offset = 0f;
        }

        public override void Dispose()
        {
            if (m_DynamicsModule != null)
            {
                m_DynamicsModule.UnregisterToGearBoxEvent(OnGearBoxEvent);
                m_DynamicsModule = null;
            }

            _offset = 0f;

            base.Dispose();
        }

        public override void UpdateCameraState(float deltaTime, ref RacingCameraState cameraState)
        {
            _deltaPosition = Vector3.zero;
            _deltaRotation = Vector3.zero;

            // Returning here leaves both deltas at the zero they were just reset to.
            if (m_DynamicsModule == null)
            {
                return;
            }

            var degOrigin = cameraState.RawPosition;
            var degTarget = cameraState.Target;

            var velocityNormalized = m_DynamicsModule.Dynamics.VelocityFiltered.normalized;

            var actor = Actor;
            var speedMagnitude = actor.DataModule.Speed.ToDefaultUnit();
            // With the default curve, a speed of 100 gives a factor of 0.5, and 200 or more gives
            // 0.
            var speedRatio = _speedInfluence.Evaluate(speedMagnitude);

            // Compress phase: with a 0.1 s smooth time, 0.05 s after the shift the ease-in-out
            // curve gives 0.5, so a 1 m target yields a 0.5 m offset.
            if (_compress)
            {
                _compressTime += deltaTime;

                var ratio = _compressCurve.Evaluate(_compressTime / _compressSmoothTime);
                _offset = ratio * _targetOffset;

                // The phase ends on the first frame at or past the smooth time, and the release
                // branch takes over the next frame.
                if (_compressTime >= _compressSmoothTime)
                {
                    _compress = false;
                }
            }
            else if (_offset != 0)
            {
                // Any offset left over, including one cut short by a new shift, decays smoothly
                // toward zero.
                _offset = Mathf.SmoothDamp(_offset, 0f, ref _dampVelocity, _releaseSmoothTime, _releaseMaxSpeed);

                // Snap to exactly zero below 1 cm, so the release branch stops running once the
                // offset is negligible.
                if (Mathf.Abs(_offset) < .01f)
                {
                    _offset = 0f;
                }
            }

            // Example: an offset of 0.5 m at a speed ratio of 0.5 moves the camera 0.25 m along
            // the unit velocity direction.
            _deltaPosition = _offset * speedRatio * velocityNormalized;
            cameraState.RawPosition = degOrigin + _deltaPosition;
        }

        private void OnGearBoxEvent(GearBoxEventArgs eventArgs)
        {
            // Both checks run on every event; if both were to report true, the downshift settings
            // win because they are applied second.
            if (eventArgs.HasShiftedUp(_previousGearBoxRatio))
            {
                _targetOffset = _gearUpDeltaMeters;
                _compressTime = 0f;
                _compress = true;
            }

            if (eventArgs.HasShiftedDown(_previousGearBoxRatio))
            {
                _targetOffset = _gearDownDeltaMeters;
                _compressTime = 0f;
                _compress = true;
            }

            // The ratio is stored on every event, even when no shift is detected, so the next
            // comparison uses the latest gear.
            _previousGearBoxRatio = eventArgs.Ratio;
        }

        public void OnValidate()
        {
            // Keeps the compress smooth time positive, because it divides the elapsed time in the
            // compress phase.
            if (_compressSmoothTime <= 0)
            {
                _compressSmoothTime = .01f;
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
