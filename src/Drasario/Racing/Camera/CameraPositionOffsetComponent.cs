/*
 * Raises the camera and moves it back from its target by amounts that follow the vehicle's speed.
 * Each update maps the actor's speed to a fraction of the speed range and turns that fraction into
 * a height and a back-off distance between their bounds. The resulting offset, along the target's
 * up and backward axes, is added to the camera state's raw position and stored for
 * GetDeltaPosition. Both classes rebuild their typed Speed and Distance fields from hidden vector
 * ranges when Unity loads data stamped with version 1.
 */
using Drasario.Common;
using Drasario.Core;
using UnityEngine;

namespace Drasario.Racing.Camera
{
    /// <summary>
    /// Applies the speed-driven offset; as an ISerializationCallbackReceiver, Unity calls its
    /// version hooks around each save and load.
    /// </summary>
    [UseVisualElements]
    public sealed class CameraPositionOffsetComponent : IRacingCameraComponent<CameraPositionOffsetComponentSettings>, ISerializationCallbackReceiver
    {
        // Attributes
        // ===========================================================================

        // Fields ( Serialized )
        // ---------------------------------------------------------------------------

        [SerializeField, HideInInspector]
        private int _serializationVersion = 1;
        /// <summary>
        /// Hidden ranges with x as the lower and y as the upper bound, read only by the version-1
        /// migration through Speed.FromKmh and Distance.FromMeters.
        /// </summary>
        [SerializeField, HideInInspector]
        private Vector2 _speedRange = new Vector2(1.0f, 10.0f);
        [SerializeField, HideInInspector]
        private Vector2 _heightOffsetRange = new Vector2(0.5f, 2.0f);
        [SerializeField, HideInInspector]
        private Vector2 _distanceOffsetRange = new Vector2(0.5f, 2.0f);

        /// <summary>
        /// Speed bounds for the fraction: speeds between them move the height and distance from one
        /// end of their ranges to the other.
        /// </summary>
        [Header("Speed")]
        [SerializeField]
        private Speed _minSpeed = Speed.FromKmh(1.0f);
        [SerializeField]
        private Speed _maxSpeed = Speed.FromKmh(10.0f);

        /// <summary>
        /// Height added along the target's up axis; the minimum applies at the low end of the
        /// chosen fraction and the maximum at the high end.
        /// </summary>
        [Header("Height Offset")]
        [SerializeField]
        private Distance _minHeight = Distance.FromMeters(0.5f);
        [SerializeField]
        private Distance _maxHeight = Distance.FromMeters(2.0f);

        /// <summary>
        /// Distance subtracted along the target's forward axis, so larger values place the camera
        /// further back.
        /// </summary>
        [Header("Distance Offset")]
        [SerializeField]
        private Distance _minDistance = Distance.FromMeters(0.5f);
        [SerializeField]
        private Distance _maxDistance = Distance.FromMeters(2.0f);

        /// <summary>
        /// When true an offset grows with speed; when false its fraction becomes 1 - fraction, so
        /// the offset shrinks as the vehicle speeds up.
        /// </summary>
        [Header("Parameters")]
        [SerializeField]
        private bool _increasingHeightOffset = true;
        [SerializeField]
        private bool _increasingDistanceOffset = true;

        // Fields
        // ---------------------------------------------------------------------------

        private Vector3 _deltaPosition = Vector3.zero;

        // Constructor
        // ===========================================================================

        public CameraPositionOffsetComponent(CameraPositionOffsetComponentSettings settings,
                                             IRacingCamera racingCamera) :
            base(settings, racingCamera)
        {
        }

        // IRacingCameraComponent Methods
        // ===========================================================================

        public override void UpdateCameraState(float deltaTime, ref RacingCameraState cameraState)
        {
            _deltaPosition = Vector3.zero;

            // Fraction of the way the actor's speed lies between the bounds; with bounds of 1 and
            // 10, a speed of 5.5 gives (5.5 - 1) / (10 - 1) = 0.5.
            float speed = Speed.InverseLerp(_minSpeed, _maxSpeed, Actor.DataModule.Speed);
            // With the flag false, a fraction of 0.2 becomes 0.8, so low speeds get the larger
            // height.
            float heightLerp = _increasingHeightOffset ? speed : 1.0f - speed;
            // With the default bounds of 0.5 and 2, a lerp of 0.5 gives 0.5 + 0.5 × 1.5 = 1.25.
            Distance height = Distance.Lerp(_minHeight, _maxHeight, heightLerp);
            float distanceLerp = _increasingDistanceOffset ? speed : 1.0f - speed;
            Distance distance = Distance.Lerp(_minDistance, _maxDistance, distanceLerp);

            Transform target = cameraState.Target;
            // target.up and target.forward are world-space directions, so the offset turns with
            // the target: height lifts the camera and distance moves it backward.
            _deltaPosition = target.up * height - target.forward * distance;
            // Added rather than assigned, so it builds on the position that earlier steps
            // produced.
            cameraState.RawPosition += _deltaPosition;
        }

        // ISerializationCallbackReceiver
        // ===========================================================================

        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
            // Every typed field is rebuilt from the hidden vectors, overwriting any typed values
            // also loaded; data saved without a version keeps the field's default of 1 and takes
            // this path too.
            if (_serializationVersion == 1)
            {
                // If the serialization version is 1 it means that it comes from an old data and all distances values are still in meters.
                _minSpeed = Speed.FromKmh(_speedRange.x);
                _maxSpeed = Speed.FromKmh(_speedRange.y);
                _minHeight = Distance.FromMeters(_heightOffsetRange.x);
                _maxHeight = Distance.FromMeters(_heightOffsetRange.y);
                _minDistance = Distance.FromMeters(_distanceOffsetRange.x);
                _maxDistance = Distance.FromMeters(_distanceOffsetRange.y);
            }
        }

        /// <summary>
        /// Stamping 2 on each save means data written through this class is not migrated again on
        /// the next load.
        /// </summary>
        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
            _serializationVersion = 2;
        }

        /// <summary>
        /// Returns the offset from the latest update, zero before the first one, and always reports
        /// the component as enabled.
        /// </summary>
        public override Vector3 GetDeltaPosition(out bool enabled)
        {
            enabled = true;
            return _deltaPosition;
        }
    }

    /// <summary>
    /// Serialized settings with the same fields, defaults and migration as the component, exposed
    /// through read-only properties.
    /// </summary>
    [UseVisualElements]
    public sealed class CameraPositionOffsetComponentSettings : IRacingCameraComponentSettings, ISerializationCallbackReceiver
    {
        // Attributes
        // ===========================================================================

        // Properties
        // ---------------------------------------------------------------------------

        public Vector2 SpeedRange => _speedRange;
        public Vector2 HeightOffsetRange => _heightOffsetRange;
        public Vector2 DistanceOffsetRange => _distanceOffsetRange;

        public Speed MinSpeed => _minSpeed;
        public Speed MaxSpeed => _maxSpeed;

        public Distance MinHeight => _minHeight;
        public Distance MaxHeight => _maxHeight;

        public Distance MinDistance => _minDistance;
        public Distance MaxDistance => _maxDistance;

        public bool IncreasingHeightOffset => _increasingHeightOffset;
        public bool IncreasingDistanceOffset => _increasingDistanceOffset;

        // Fields ( Serialized )
        // ---------------------------------------------------------------------------

        [SerializeField, HideInInspector]
        private int _serializationVersion = 1;
        [SerializeField, HideInInspector]
        private Vector2 _speedRange = new Vector2(1.0f, 10.0f);
        [SerializeField, HideInInspector]
        private Vector2 _heightOffsetRange = new Vector2(0.5f, 2.0f);
        [SerializeField, HideInInspector]
        private Vector2 _distanceOffsetRange = new Vector2(0.5f, 2.0f);

        [Header("Speed")]
        [SerializeField]
        private Speed _minSpeed = Speed.FromKmh(1.0f);
        [SerializeField]
        private Speed _maxSpeed = Speed.FromKmh(10.0f);

        [Header("Height Offset")]
        [SerializeField]
        private Distance _minHeight = Distance.FromMeters(0.5f);
        [SerializeField]
        private Distance _maxHeight = Distance.FromMeters(2.0f);

        [Header("Distance Offset")]
        [SerializeField]
        private Distance _minDistance = Distance.FromMeters(0.5f);
        [SerializeField]
        private Distance _maxDistance = Distance.FromMeters(2.0f);

        [Header("Parameters")]
        [SerializeField]
        private bool _increasingHeightOffset = true;
        [SerializeField]
        private bool _increasingDistanceOffset = true;

        // IRacingCameraComponentSettings Methods
        // ===========================================================================

        public override IRacingCameraComponent CreateRacingCameraComponent(IRacingCamera vehicleCamera) => null;

        // ISerializationCallbackReceiver
        // ===========================================================================

        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
            // At version 1 the six typed bounds are rebuilt from the three hidden vectors, as in
            // the component.
            if (_serializationVersion == 1)
            {
                // If the serialization version is 1 it means that it comes from an old data and all distances values are still in meters.
                _minSpeed = Speed.FromKmh(_speedRange.x);
                _maxSpeed = Speed.FromKmh(_speedRange.y);
                _minHeight = Distance.FromMeters(_heightOffsetRange.x);
                _maxHeight = Distance.FromMeters(_heightOffsetRange.y);
                _minDistance = Distance.FromMeters(_distanceOffsetRange.x);
                _maxDistance = Distance.FromMeters(_distanceOffsetRange.y);
            }
        }

        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
            _serializationVersion = 2;
        }
    }
}
