/*
 * Fades a vignette image in as the vehicle speeds up. Initialize looks for a RacingCamera under
 * the actor and takes a RawImage under it as the vignette. Each update maps the actor's speed to a
 * fraction of the configured range, eases a stored alpha toward it with SmoothDamp and writes that
 * alpha to the image's color. Without a vignette the update does nothing. Typed speed bounds are
 * rebuilt from a hidden vector when Unity loads data stamped with version 1.
 */
using Drasario.Common;
using Drasario.Core;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.Racing.Camera
{
    [UseVisualElements]
    public sealed class CameraPostEffectsComponent : IRacingCameraComponent<CameraPostEffectsComponentSettings>, ISerializationCallbackReceiver
    {
        // Attributes
        // ===========================================================================

        // Fields ( Serialized )
        // ---------------------------------------------------------------------------

        [SerializeField, HideInInspector]
        private int _serializationVersion = 1;
        /// <summary>
        /// Hidden speed range, x lower and y upper, read only by the version-1 migration.
        /// </summary>
        [SerializeField, HideInInspector]
        private Vector2 _lerpRange = new Vector2(1.0f, 10.0f);

        /// <summary>
        /// Both default to Speed.Zero; data stamped with version 1 gets them from _lerpRange on
        /// load.
        /// </summary>
        [Header("Speed")]
        [SerializeField]
        private Speed _minSpeed = Speed.Zero;
        [SerializeField]
        private Speed _maxSpeed = Speed.Zero;

        /// <summary>
        /// Roughly the time SmoothDamp takes to reach the target alpha; smaller values follow speed
        /// changes more tightly.
        /// </summary>
        [SerializeField]
        private float _smoothTime = 0.1f;

        /// <summary>
        /// Replaced in Initialize when a RacingCamera is found, and cleared on Dispose.
        /// </summary>
        [Header("Parameters")]
        [SerializeField]
        private RawImage _vignette;

        // Fields
        // ---------------------------------------------------------------------------

        private float _alphaLerp = 0.0f;
        /// <summary>
        /// SmoothDamp reads and writes this velocity each call, so it must persist alongside
        /// _alphaLerp for the easing to stay continuous.
        /// </summary>
        private float _alphaLerpVelocity = 0.0f;

        // Constructor
        // ===========================================================================

        public CameraPostEffectsComponent(CameraPostEffectsComponentSettings settings,
                                          IRacingCamera racingCamera) :
            base(settings, racingCamera)
        {
        }

        // IRacingCameraComponent Methods
        // ===========================================================================

        public override void Dispose()
        {
            base.Dispose();
            // With the reference cleared, UpdateCameraState returns at its first check.
            _vignette = null;
        }

        public override void Initialize(RacingCameraState cameraState, Racer.IRacer racer, Actor.VehicleActor.IVehicleActor targetVehicleActor, Transform racingCameraTransform)
        {
            base.Initialize(cameraState, racer, targetVehicleActor, racingCameraTransform);

            RacingCamera racingCamera = Actor.GetComponentInChildren<RacingCamera>();
            // Unity's bool conversion also treats a destroyed RacingCamera as missing; if none is
            // found, the serialized vignette is kept.
            if (racingCamera)
            {
                // May assign null when the camera has no RawImage, which turns the update into a
                // no-op.
                _vignette = racingCamera.GetComponentInChildren<RawImage>();
            }
        }

        public override void UpdateCameraState(float deltaTime, ref RacingCameraState cameraState)
        {
            if (_vignette == null)
            {
                return;
            }

            // With bounds of 1 and 10, a speed of 10 gives 1, the target for a fully opaque
            // vignette.
            float speed = Speed.InverseLerp(_minSpeed, _maxSpeed, Actor.DataModule.Speed);

            // Eases toward the fraction instead of jumping, so a sudden speed change fades in over
            // about _smoothTime seconds.
            _alphaLerp = Mathf.SmoothDamp(_alphaLerp, speed, ref _alphaLerpVelocity, _smoothTime);
            // A white tint keeps the image's own colors, so only the alpha changes.
            _vignette.color = new Color(1, 1, 1, _alphaLerp);
        }

        // ISerializationCallbackReceiver
        // ===========================================================================

        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
            _serializationVersion = 2;
        }

        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
            // Overwrites both bounds from the hidden vector; data saved without a version keeps
            // the default 1 and is migrated too.
            if (_serializationVersion == 1)
            {
                // If the serialization version is 1 it means that it comes from an old data and all distances values are still in meters.
                _minSpeed = Speed.FromKmh(_lerpRange.x);
                _maxSpeed = Speed.FromKmh(_lerpRange.y);
            }
        }
    }

    /// <summary>
    /// Settings with the same speed bounds, smoothing time, hidden range and migration as the
    /// component, but no image reference.
    /// </summary>
    [UseVisualElements]
    public sealed class CameraPostEffectsComponentSettings : IRacingCameraComponentSettings, ISerializationCallbackReceiver
    {
        // Attributes
        // ===========================================================================

        // Properties
        // ---------------------------------------------------------------------------

        public Vector2 LerpRange => _lerpRange;
        public Speed MinSpeed => _minSpeed;
        public Speed MaxSpeed => _maxSpeed;
        public float SmoothTime => _smoothTime;

        // Fields ( Serialized )
        // ---------------------------------------------------------------------------

        [SerializeField, HideInInspector]
        private int _serializationVersion = 1;
        [SerializeField, HideInInspector]
        private Vector2 _lerpRange = new Vector2(1.0f, 10.0f);

        [Header("Speed")]
        [SerializeField]
        private Speed _minSpeed = Speed.Zero;
        [SerializeField]
        private Speed _maxSpeed = Speed.Zero;

        [Header("Parameters")]
        [SerializeField]
        private float _smoothTime = 0.1f;

        // IRacingCameraComponentSettings
        // ===========================================================================

        public override IRacingCameraComponent CreateRacingCameraComponent(IRacingCamera vehicleCamera) => null;

        // ISerializationCallbackReceiver
        // ===========================================================================

        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
            _serializationVersion = 2;
        }

        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
            if (_serializationVersion == 1)
            {
                // If the serialization version is 1 it means that it comes from an old data and all distances values are still in meters.
                _minSpeed = Speed.FromKmh(_lerpRange.x);
                _maxSpeed = Speed.FromKmh(_lerpRange.y);
            }
        }
    }
}
