/*
 * A ScriptableObject asset of speed-dependent camera tuning for two profiles, near and far, each a
 * Data instance. Data holds paired low-speed and high-speed values for FOV, hood FOV, height,
 * pitch, distance and road-reading distance, the two speed thresholds that bound them, plus slope,
 * acceleration and deceleration offsets and a racing-line draw distance. Each value is exposed
 * read-only, and the thresholds also in km/h. The asset itself also carries a set of fields with
 * the same names and defaults as Data, which nothing shown here reads.
 */
using System;
using Drasario.Common;
using UnityEngine;

namespace Drasario.Racing.Camera
{



public class RacingCameraSettings : ScriptableObject, ISerializationCallbackReceiver
{
    #region Nested types

    /// <summary>
    /// One camera profile; Unity serializes it inline within the asset and groups its fields under
    /// the Header labels in the inspector.
    /// </summary>
    [Serializable]
    public class Data
    {

        public float VelocityForLowSpeed => _velocityForLowSpeed;
        /// <summary>
        /// The threshold is stored in metres per second, so it is multiplied by
        /// Constants.MpsToKmph; at the standard factor of 3.6, the default 25 m/s reads as 90 km/h
        /// and 160 m/s as 576 km/h.
        /// </summary>
        public float VelocityForLowSpeedInKmph => _velocityForLowSpeed * Constants.MpsToKmph;
        public float VelocityForHighSpeed => _velocityForHighSpeed;
        public float VelocityForHighSpeedInKmph => _velocityForHighSpeed * Constants.MpsToKmph;
        /// <summary>
        /// Each low/high pair gives a value at the low-speed threshold and one at the high-speed
        /// threshold.
        /// </summary>
        public float FovAtLowSpeed => _fovAtLowSpeed;
        public float FovAtHighSpeed => _fovAtHighSpeed;
        /// <summary>
        /// A second FOV pair, lower by default (50 to 60 against 70 to 80).
        /// </summary>
        public float CamHoodFovAtLowSpeed => _camHoodFovAtLowSpeed;
        public float CamHoodFovAtHighSpeed => _camHoodFovAtHighSpeed;
        public float AltitudeAtLowSpeed => _altitudeAtLowSpeed;
        public float AltitudeAtHighSpeed => _altitudeAtHighSpeed;
        public float PitchAtLowSpeed => _pitchAtLowSpeed;
        public float PitchAtHighSpeed => _pitchAtHighSpeed;
        public float DistanceAtLowSpeed => _distanceAtLowSpeed;
        public float DistanceAtHighSpeed => _distanceAtHighSpeed;
        public float LookAtZOffset => _lookAtZOffset;
        public float RoadReadingDistanceAtLowSpeed => _roadReadingDistanceAtLowSpeed;
        public float RoadReadingDistanceAtHighSpeed => _roadReadingDistanceAtHighSpeed;

        /// <summary>
        /// Slope limits in degrees with the pitch and target-height offsets paired with them; the
        /// defaults give ascent -1 degree and +0.5 m, descent -5 degrees and -0.5 m.
        /// </summary>
        public float AscendingSlopeMaxAngle => _ascendingSlopeMaxAngle;
        public float AscendingSlopeMaxPitchOffset => _ascendingSlopeMaxPitchOffset;
        public float AscendingSlopeCameraTargetYOffset => _ascendingSlopeCameraTargetYOffset;
        public float DescendingSlopeMaxAngle => _descendingSlopeMaxAngle;
        public float DescendingSlopeMaxPitchOffset => _descendingSlopeMaxPitchOffset;
        public float DescendingSlopeCameraTargetYOffset => _descendingSlopeCameraTargetYOffset;

        /// <summary>
        /// Acceleration in metres per second squared, paired with pitch, FOV and distance offsets
        /// that are positive by default.
        /// </summary>
        public float MaxAcceleration => _maxAcceleration;
        public float AccelerationPitchOffset => _accelerationPitchOffset;
        public float AccelerationFovOffset => _accelerationFovOffset;
        public float AccelerationDistanceToTargetOffset => _accelerationDistanceToTargetOffset;

        /// <summary>
        /// Deceleration mirrors acceleration, with offsets negative by default: -1 degree, -2 FOV
        /// and -0.5 m.
        /// </summary>
        public float MaxDeceleration => _maxDeceleration;
        public float DecelerationPitchOffset => _decelerationPitchOffset;
        public float DecelerationFovOffset => _decelerationFovOffset;
        public float DecelerationDistanceToTargetOffset => _decelerationDistanceToTargetOffset;

        public float RacingLineBackwardDrawDist => _racingLineBackwardDrawDist;

        /// <summary>
        /// False after the parameterless constructor and true after the full one; a serialized
        /// value overwrites it when the asset loads.
        /// </summary>
        public bool HasBeenImported => _hasBeenImported;

        #region Fields

        /// <summary>
        /// The initializers are the defaults for a new profile and for the parameterless
        /// constructor.
        /// </summary>
        [Header("speed range")]
        [SerializeField]
        private float _velocityForLowSpeed = 25f;
        [SerializeField]
        private float _velocityForHighSpeed = 160f;
        
        [Header("fov")]
        [SerializeField]
        private float _fovAtLowSpeed = 70f;
        [SerializeField]
        private float _fovAtHighSpeed = 80f;
        [SerializeField]
        private float _camHoodFovAtLowSpeed = 50f;
        [SerializeField]
        private float _camHoodFovAtHighSpeed = 60f;

        [Header("height")]
        [SerializeField]
        private float _altitudeAtLowSpeed = 1.6f;
        [SerializeField]
        private float _altitudeAtHighSpeed = 1.85f;

        [Header("pitch")]
        [SerializeField]
        private float _pitchAtLowSpeed = 10f;
        [SerializeField]
        private float _pitchAtHighSpeed = 4.8f;

        [Header("Distance")]
        [SerializeField]
        private float _distanceAtLowSpeed = 3.75f;
        [SerializeField]
        private float _distanceAtHighSpeed = 4.1f;

        [Header("Target")]
        [SerializeField]
        private float _lookAtZOffset = 1.0f;

        [Header("Road reader")]
        [SerializeField]
        private float _roadReadingDistanceAtLowSpeed = 10f;
        [SerializeField]
        private float _roadReadingDistanceAtHighSpeed = 100f;

        /// <summary>
        /// By the tooltip this is an absolute angle in degrees, so the descending limit is positive
        /// like this one.
        /// </summary>
        [Header("Ascending slope parameters")]
        [Tooltip("Absolute angle, in degrees")]
        [SerializeField]
        private float _ascendingSlopeMaxAngle = 5.0f;
        [Tooltip("angle, in degrees")]
        [SerializeField]
        private float _ascendingSlopeMaxPitchOffset = -1.0f;
        [Tooltip("in meters")]
        [SerializeField]
        private float _ascendingSlopeCameraTargetYOffset = 0.5f;

        [Header("Descending slope parameters")]
        [Tooltip("Absolute angle, in degrees")]
        [SerializeField]
        private float _descendingSlopeMaxAngle = 5.0f;
        [Tooltip("angle, in degrees")]
        [SerializeField]
        private float _descendingSlopeMaxPitchOffset = -5.0f;
        [Tooltip("in meters")]
        [SerializeField]
        private float _descendingSlopeCameraTargetYOffset = -0.5f;

        [Header("Accelerating parameters")]
        
        [Tooltip("In meter per second, per second")]
        [SerializeField]
        private float _maxAcceleration = 5.0f;
        [Tooltip("angle, in degrees")]
        [SerializeField]
        private float _accelerationPitchOffset = 1.0f;
        [Tooltip("angle, in degrees")]
        [SerializeField]
        private float _accelerationFovOffset = 2.0f;
        [Tooltip("in meters")]
        [SerializeField]
        private float _accelerationDistanceToTargetOffset = 0.5f;

        [Header("Decelerating parameters")]
        
        [Tooltip("In meter per second, per second")]
        [SerializeField]
        private float _maxDeceleration = 5.0f;
        [Tooltip("angle, in degrees")]
        [SerializeField]
        private float _decelerationPitchOffset = -1.0f;
        [Tooltip("angle, in degrees")]
        [SerializeField]
        private float _decelerationFovOffset = -2.0f;
        [Tooltip("in meters")]
        [SerializeField]
        private float _decelerationDistanceToTargetOffset = -0.5f;

        [Header("racing line")]
        [SerializeField]
        private float _racingLineBackwardDrawDist = 1f;

        #endregion
        
        /// <summary>
        /// Leaves every field at its initializer and marks the profile as not imported.
        /// </summary>
        public Data()
        {
            _hasBeenImported = false;
        }

        /// <summary>
        /// Argument order differs from field order: lookAtZOffset and racingLineBackwardDrawDist
        /// come last, after the deceleration values, so positional callers must follow this
        /// signature and not the field layout.
        /// </summary>
        public Data(float velocityForLowSpeed, float velocityForHighSpeed, float fovAtLowSpeed,
            float fovAtHighSpeed, float camHoodFovAtLowSpeed, float camHoodFovAtHighSpeed,
            float altitudeAtLowSpeed, float altitudeAtHighSpeed, float pitchAtLowSpeed,
            float pitchAtHighSpeed, float distanceAtLowSpeed, float distanceAtHighSpeed,
            float roadReadingDistanceAtLowSpeed, float roadReadingDistanceAtHighSpeed,
            float ascendingSlopeMaxAngle, float ascendingSlopeMaxPitchOffset, float ascendingSlopeCameraTargetYOffset,
            float descendingSlopeMaxAngle, float descendingSlopeMaxPitchOffset, float descendingSlopeCameraTargetYOffset,
            float maxAcceleration, float accelerationPitchOffset, float accelerationFovOffset,
            float accelerationDistanceToTargetOffset, float maxDeceleration, float decelerationPitchOffset,
            float decelerationFovOffset, float decelerationDistanceToTargetOffset, float lookAtZOffset, float racingLineBackwardDrawDist)
        {
            _velocityForLowSpeed = velocityForLowSpeed;
            _velocityForHighSpeed = velocityForHighSpeed;
            _fovAtLowSpeed = fovAtLowSpeed;
            _fovAtHighSpeed = fovAtHighSpeed;
            
            _camHoodFovAtLowSpeed = camHoodFovAtLowSpeed;
            _camHoodFovAtHighSpeed = camHoodFovAtHighSpeed;

            _altitudeAtLowSpeed = altitudeAtLowSpeed;
            _altitudeAtHighSpeed = altitudeAtHighSpeed;

            _pitchAtLowSpeed = pitchAtLowSpeed;
            _pitchAtHighSpeed = pitchAtHighSpeed;

            _distanceAtLowSpeed = distanceAtLowSpeed;
            _distanceAtHighSpeed = distanceAtHighSpeed;
            _lookAtZOffset = lookAtZOffset; 
            _roadReadingDistanceAtLowSpeed = roadReadingDistanceAtLowSpeed;
            _roadReadingDistanceAtHighSpeed = roadReadingDistanceAtHighSpeed;
            
            _ascendingSlopeMaxAngle = ascendingSlopeMaxAngle;
            _ascendingSlopeMaxPitchOffset = ascendingSlopeMaxPitchOffset;
            _ascendingSlopeCameraTargetYOffset = ascendingSlopeCameraTargetYOffset;

            _descendingSlopeMaxAngle = descendingSlopeMaxAngle;
            _descendingSlopeMaxPitchOffset = descendingSlopeMaxPitchOffset;
            _descendingSlopeCameraTargetYOffset = descendingSlopeCameraTargetYOffset;
            
            _maxAcceleration = maxAcceleration;
            _accelerationPitchOffset = accelerationPitchOffset;
            _accelerationFovOffset = accelerationFovOffset;
            _accelerationDistanceToTargetOffset = accelerationDistanceToTargetOffset;

            _maxDeceleration = maxDeceleration;
            _decelerationPitchOffset = decelerationPitchOffset;
            _decelerationFovOffset = decelerationFovOffset;
            _decelerationDistanceToTargetOffset = decelerationDistanceToTargetOffset;
            _racingLineBackwardDrawDist = racingLineBackwardDrawDist;
            // Only this constructor sets the flag, so HasBeenImported tells profiles filled from
            // explicit values apart from ones left at the defaults.
            _hasBeenImported = true;
        }

        [SerializeField]
        private bool _hasBeenImported;
    }

    #endregion
    #region Properties

    /// <summary>
    /// Hidden from the inspector; read-only to callers.
    /// </summary>
    [HideInInspector]
    public int UniqueID => _uniqueID;


    /// <summary>
    /// Defaults to int.MaxValue until the asset stores another ID.
    /// </summary>
    [SerializeField]
    private int _uniqueID = int.MaxValue;
    
    #endregion
    
    /// <summary>
    /// Both profiles start from the Data defaults, so a new asset has near and far identical until
    /// edited.
    /// </summary>
    [SerializeField]
    private Data _nearCamera = new Data();
    [SerializeField]
    private Data _farCamera = new Data();

    /// <summary>
    /// Each read calls CreateInstance, so every access returns a new instance with default field
    /// values rather than a shared one.
    /// </summary>
    [HideInInspector]
    public static RacingCameraSettings Default => CreateInstance<RacingCameraSettings>();

    [HideInInspector]
    public Data NearCamera => _nearCamera;

    [HideInInspector]
    public Data FarCamera => _farCamera;

    #region Fields

    /// <summary>
    /// Asset-level copies with the same defaults as Data; neither the properties nor the callbacks
    /// here read them.
    /// </summary>
    [SerializeField]
    private float _velocityForLowSpeed = 25f;
    [SerializeField]
    private float _velocityForHighSpeed = 160f;
    [SerializeField]
    private float _fovAtLowSpeed = 70f;
    [SerializeField]
    private float _fovAtHighSpeed = 80f;
    [SerializeField]
    private float _camHoodFovAtLowSpeed = 50f;
    [SerializeField]
    private float _camHoodFovAtHighSpeed = 60f;
    [SerializeField]
    private float _altitudeAtLowSpeed = 1.6f;
    [SerializeField]
    private float _altitudeAtHighSpeed = 1.85f;
    [SerializeField]
    private float _pitchAtLowSpeed = 10f;
    [SerializeField]
    private float _pitchAtHighSpeed = 4.8f;
    [SerializeField]
    private float _distanceAtLowSpeed = 3.75f;
    [SerializeField]
    private float _distanceAtHighSpeed = 4.1f;
    [SerializeField]
    private float _lookAtZOffset = 1.0f;
    [SerializeField]
    private float _roadReadingDistanceAtLowSpeed = 10f;
    [SerializeField]
    private float _roadReadingDistanceAtHighSpeed = 100f;

    [SerializeField]
    private float _ascendingSlopeMaxAngle = 5.0f;
    [SerializeField]
    private float _ascendingSlopeMaxPitchOffset = -1.0f;
    [SerializeField]
    private float _ascendingSlopeCameraTargetYOffset = 0.5f;

    [SerializeField]
    private float _descendingSlopeMaxAngle = 5.0f;
    [SerializeField]
    private float _descendingSlopeMaxPitchOffset = -5.0f;
    [SerializeField]
    private float _descendingSlopeCameraTargetYOffset = -0.5f;

    [SerializeField]
    private float _maxAcceleration = 5.0f;
    [SerializeField]
    private float _accelerationPitchOffset = 1.0f;
    [SerializeField]
    private float _accelerationFovOffset = 2.0f;
    [SerializeField]
    private float _accelerationDistanceToTargetOffset = 0.5f;
    
    [SerializeField]
    private float _maxDeceleration = 5.0f;
    [SerializeField]
    private float _decelerationPitchOffset = -1.0f;
    [SerializeField]
    private float _decelerationFovOffset = -2.0f;
    [SerializeField]
    private float _decelerationDistanceToTargetOffset = -0.5f;

    [SerializeField]
    private float _racingLineBackwardDrawDist = 1f;
    #endregion

    /// <summary>
    /// Has an empty body, as does OnAfterDeserialize, so fields go through Unity's normal
    /// serialization unchanged.
    /// </summary>
    public void OnBeforeSerialize()
    {
    }

    public void OnAfterDeserialize()
    {
    }
}
}
