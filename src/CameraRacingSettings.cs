/*
 * Holds racing-camera tuning as a Unity asset made of two independent Data blocks, one for a near
 * camera and one for a far camera. Each block carries a full set of field-of-view, height, pitch,
 * distance, road-reading, slope, acceleration and racing-line values. Most of these values come as
 * low-speed/high-speed pairs, and VelocityForLowSpeed and VelocityForHighSpeed give the speed
 * bounds for those pairs. Nothing here blends between the two ends of a pair, so readers take both
 * ends and combine them themselves. A block gets its values from its field initializers, from
 * Unity deserialization, or from the long constructor, which also marks the block as imported.
 * Code only reads the blocks through getters, so values change through the inspector, stored asset
 * data or a newly built Data.
 */
using System;
using Drasario.Common;
using UnityEngine;

public class CameraRacingSettings : ScriptableObject, ISerializationCallbackReceiver
{
    /// <summary>
    /// Starts at int.MaxValue, and nothing in this class assigns it. An asset therefore reports
    /// that value unless serialized data supplies another one, and being hidden it cannot be edited
    /// in the default inspector.
    /// </summary>
    [HideInInspector][SerializeField] private int _uniqueID = int.MaxValue;
    [HideInInspector] public int UniqueID => _uniqueID;

    /// <summary>
    /// Every read calls CreateInstance and returns a brand-new Unity object whose near and far
    /// blocks hold Data's field defaults. Callers get separate objects rather than a shared one, so
    /// cache the result instead of reading this property repeatedly.
    /// </summary>
    [HideInInspector]
    public static CameraRacingSettings Default => CreateInstance<CameraRacingSettings>();

    /// <summary>
    /// These hidden serialized values repeat Data's field defaults one for one. NearCamera and
    /// FarCamera return values stored in the Data blocks, not these fields, so editing a default
    /// here leaves both blocks unchanged.
    /// </summary>
    [HideInInspector][SerializeField] private float _velocityForLowSpeed = 25f;
    [HideInInspector][SerializeField] private float _velocityForHighSpeed = 160f;
    [HideInInspector][SerializeField] private float _fovAtLowSpeed = 70f;
    [HideInInspector][SerializeField] private float _fovAtHighSpeed = 80f;
    [HideInInspector][SerializeField] private float _camHoodFovAtLowSpeed = 50f;
    [HideInInspector][SerializeField] private float _camHoodFovAtHighSpeed = 60f;
    [HideInInspector][SerializeField] private float _altitudeAtLowSpeed = 1.6f;
    [HideInInspector][SerializeField] private float _altitudeAtHighSpeed = 1.85f;
    [HideInInspector][SerializeField] private float _pitchAtLowSpeed = 10f;
    [HideInInspector][SerializeField] private float _pitchAtHighSpeed = 4.8f;
    [HideInInspector][SerializeField] private float _distanceAtLowSpeed = 3.75f;
    [HideInInspector][SerializeField] private float _distanceAtHighSpeed = 4.1f;
    [HideInInspector][SerializeField] private float _lookAtZOffset = 1f;
    [HideInInspector][SerializeField] private float _roadReadingDistanceAtLowSpeed = 10f;
    [HideInInspector][SerializeField] private float _roadReadingDistanceAtHighSpeed = 100f;
    [HideInInspector][SerializeField] private float _ascendingSlopeMaxAngle = 5.0f;
    [HideInInspector][SerializeField] private float _ascendingSlopeMaxPitchOffset = -1f;
    [HideInInspector][SerializeField] private float _ascendingSlopeCameraTargetYOffset = 0.5f;
    [HideInInspector][SerializeField] private float _descendingSlopeMaxAngle = 5.0f;
    [HideInInspector][SerializeField] private float _descendingSlopeMaxPitchOffset = -5f;
    [HideInInspector][SerializeField] private float _descendingSlopeCameraTargetYOffset = -0.5f;
    [HideInInspector][SerializeField] private float _maxAcceleration = 5f;
    [HideInInspector][SerializeField] private float _accelerationPitchOffset = 1f;
    [HideInInspector][SerializeField] private float _accelerationFovOffset = 2f;
    [HideInInspector][SerializeField] private float _accelerationDistanceToTargetOffset = .5f;
    [HideInInspector][SerializeField] private float _maxDeceleration = 5f;
    [HideInInspector][SerializeField] private float _decelerationPitchOffset = -1f;
    [HideInInspector][SerializeField] private float _decelerationFovOffset = -2f;
    [HideInInspector][SerializeField] private float _decelerationDistanceToTargetOffset = -.5f;
    [HideInInspector][SerializeField] private float _racingLineBackwardDrawDist = 1f;
    
    /// <summary>
    /// Holds one camera's full tuning set. The fields are private and serialized so the inspector
    /// and asset files can set them, while code only gets getters. The only way to build a Data
    /// with chosen values in code is the long constructor.
    /// </summary>
    [Serializable]
    public class Data
    {
        /// <summary>
        /// The field initializers run before this body, so every value is already at its default
        /// here. This constructor only marks the block as not imported.
        /// </summary>
        public Data()
        {
            _hasBeenImported = false;
        }

        /// <summary>
        /// Sets every tuning value at once. All parameters are positional floats, so swapped
        /// arguments still compile without warning. lookAtZOffset and racingLineBackwardDrawDist
        /// come last in the parameter list, even though the look-at value is stored between
        /// distance and road reading.
        /// </summary>
        public Data(float velocityForLowSpeed, float velocityForHighSpeed, float fovAtLowSpeed, float fovAtHighSpeed,
            float camHoodFovAtLowSpeed, float camHoodFovAtHighSpeed,
            float altitudeAtLowSpeed, float altitudeAtHighSpeed, float pitchAtLowSpeed, float pitchAtHighSpeed,
            float distanceAtLowSpeed, float distanceAtHighSpeed, float roadReadingDistanceAtLowSpeed, float roadReadingDistanceAtHighSpeed,
            float ascendingSlopeMaxAngle, float ascendingSlopeMaxPitchOffset, float ascendingSlopeCameraTargetYOffset,
            float descendingSlopeMaxAngle, float descendingSlopeMaxPitchOffset, float descendingSlopeCameraTargetYOffset,
            float maxAcceleration, float accelerationPitchOffset, float accelerationFovOffset, float accelerationDistanceToTargetOffset,
            float maxDeceleration, float decelerationPitchOffset, float decelerationFovOffset, float decelerationDistanceToTargetOffset, 
            float lookAtZOffset, float racingLineBackwardDrawDist)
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
            
            // Only this constructor sets the flag to true. HasBeenImported therefore separates a
            // block built from explicit values from one left at its defaults, unless stored data
            // already holds true.
            _hasBeenImported = true;
        }
        
        [Header("speed range")]
        [SerializeField] private float _velocityForLowSpeed = 25f;
        [SerializeField] private float _velocityForHighSpeed = 160f;
        [HideInInspector] public float VelocityForLowSpeed => _velocityForLowSpeed;
        /// <summary>
        /// Scales the stored value by Constants.MpsToKmph on every read and caches nothing, so
        /// editing the serialized field changes both getters together.
        /// </summary>
        [HideInInspector] public float VelocityForLowSpeedInKmph => _velocityForLowSpeed * Constants.MpsToKmph;
        [HideInInspector] public float VelocityForHighSpeed => _velocityForHighSpeed;
        [HideInInspector] public float VelocityForHighSpeedInKmph => _velocityForHighSpeed * Constants.MpsToKmph;

        [Header("fov")]
        [SerializeField] private float _fovAtLowSpeed = 70f;
        [SerializeField] private float _fovAtHighSpeed = 80f;
        [SerializeField] private float _camHoodFovAtLowSpeed = 50f;
        [SerializeField] private float _camHoodFovAtHighSpeed = 60f;
        [HideInInspector] public float FovAtLowSpeed => _fovAtLowSpeed;
        [HideInInspector] public float FovAtHighSpeed => _fovAtHighSpeed;
        [HideInInspector] public float CamHoodFovAtLowSpeed => _camHoodFovAtLowSpeed;
        [HideInInspector] public float CamHoodFovAtHighSpeed => _camHoodFovAtHighSpeed;

        [Header("height")]
        [SerializeField] private float _altitudeAtLowSpeed = 1.6f;
        [SerializeField] private float _altitudeAtHighSpeed = 1.85f;
        [HideInInspector] public float AltitudeAtLowSpeed => _altitudeAtLowSpeed;
        [HideInInspector] public float AltitudeAtHighSpeed => _altitudeAtHighSpeed;

        [Header("pitch")] 
        [SerializeField] private float _pitchAtLowSpeed = 10f;
        [SerializeField] private float _pitchAtHighSpeed = 4.8f;
        [HideInInspector] public float PitchAtLowSpeed => _pitchAtLowSpeed;
        [HideInInspector] public float PitchAtHighSpeed => _pitchAtHighSpeed;

        [Header("Distance")] 
        [SerializeField] private float _distanceAtLowSpeed = 3.75f;
        [SerializeField] private float _distanceAtHighSpeed = 4.1f;
        [HideInInspector] public float DistanceAtLowSpeed => _distanceAtLowSpeed;
        [HideInInspector] public float DistanceAtHighSpeed => _distanceAtHighSpeed;

        [Header("Target")] 
        [SerializeField] private float _lookAtZOffset = 1f;
        [HideInInspector] public float LookAtZOffset => _lookAtZOffset;
        
        [Header("Road reader")]
        [SerializeField] private float _roadReadingDistanceAtLowSpeed = 10f;
        [SerializeField] private float _roadReadingDistanceAtHighSpeed = 100f;
        [HideInInspector] public float RoadReadingDistanceAtLowSpeed => _roadReadingDistanceAtLowSpeed;
        [HideInInspector] public float RoadReadingDistanceAtHighSpeed => _roadReadingDistanceAtHighSpeed;

        [Header("Ascending slope parameters")]
        [Tooltip("Absolute angle, in degrees")]
        [SerializeField] private float _ascendingSlopeMaxAngle = 5.0f;
        [Tooltip("angle, in degrees")]
        [SerializeField] private float _ascendingSlopeMaxPitchOffset = -1f;
        [Tooltip("in meters")]
        [SerializeField] private float _ascendingSlopeCameraTargetYOffset = 0.5f;
        [HideInInspector] public float AscendingSlopeMaxAngle => _ascendingSlopeMaxAngle;
        [HideInInspector] public float AscendingSlopeMaxPitchOffset => _ascendingSlopeMaxPitchOffset;
        [HideInInspector] public float AscendingSlopeCameraTargetYOffset => _ascendingSlopeCameraTargetYOffset;
        
        [Header("Descending slope parameters")]
        [Tooltip("Absolute angle, in degrees")]
        [SerializeField] private float _descendingSlopeMaxAngle = 5.0f;
        [Tooltip("angle, in degrees")]
        [SerializeField] private float _descendingSlopeMaxPitchOffset = -5f;
        [Tooltip("in meters")]
        [SerializeField] private float _descendingSlopeCameraTargetYOffset = -0.5f;
        [HideInInspector] public float DescendingSlopeMaxAngle => _descendingSlopeMaxAngle;
        [HideInInspector] public float DescendingSlopeMaxPitchOffset => _descendingSlopeMaxPitchOffset;
        [HideInInspector] public float DescendingSlopeCameraTargetYOffset => _descendingSlopeCameraTargetYOffset;

        [Header("Accelerating parameters")] 
        [Tooltip("In meter per second, per second")]
        [SerializeField] private float _maxAcceleration = 5f;
        [Tooltip("angle, in degrees")]
        [SerializeField] private float _accelerationPitchOffset = 1f;
        [Tooltip("angle, in degrees")]
        [SerializeField] private float _accelerationFovOffset = 2f;
        [Tooltip("in meters")]
        [SerializeField] private float _accelerationDistanceToTargetOffset = .5f;
        [HideInInspector] public float MaxAcceleration => _maxAcceleration;
        [HideInInspector] public float AccelerationPitchOffset => _accelerationPitchOffset;
        [HideInInspector] public float AccelerationFovOffset => _accelerationFovOffset;
        [HideInInspector] public float AccelerationDistanceToTargetOffset => _accelerationDistanceToTargetOffset;
        
        [Header("Decelerating parameters")] 
        [Tooltip("In meter per second, per second")]
        [SerializeField] private float _maxDeceleration = 5f;
        [Tooltip("angle, in degrees")]
        [SerializeField] private float _decelerationPitchOffset = -1f;
        [Tooltip("angle, in degrees")]
        [SerializeField] private float _decelerationFovOffset = -2f;
        [Tooltip("in meters")]
        [SerializeField] private float _decelerationDistanceToTargetOffset = -.5f;
        [HideInInspector] public float MaxDeceleration => _maxDeceleration;
        [HideInInspector] public float DecelerationPitchOffset => _decelerationPitchOffset;
        [HideInInspector] public float DecelerationFovOffset => _decelerationFovOffset;
        [HideInInspector] public float DecelerationDistanceToTargetOffset => _decelerationDistanceToTargetOffset;

        [Header("racing line")] 
        [SerializeField] private float _racingLineBackwardDrawDist = 1f;
        /// <summary>
        /// The flag is hidden but serialized, so it is saved and loaded together with the values it
        /// describes. It has no inspector field, so only the long constructor or stored data can
        /// change it.
        /// </summary>
        [HideInInspector][SerializeField] private bool _hasBeenImported;
        [HideInInspector] public float RacingLineBackwardDrawDist => _racingLineBackwardDrawDist;
        [HideInInspector] public bool HasBeenImported => _hasBeenImported;
    }

    /// <summary>
    /// The near and far blocks are separate instances, each starting from Data's defaults, so
    /// tuning one never alters the other. Both initializers also run when CreateInstance builds an
    /// asset, including through Default.
    /// </summary>
    [SerializeField] private Data _nearCamera = new Data();
    [SerializeField] private Data _farCamera = new Data();
    
    /// <summary>
    /// Return the stored Data objects themselves rather than copies. Data has no setters, so
    /// callers can read these values but not change them.
    /// </summary>
    [HideInInspector] public Data NearCamera => _nearCamera;
    [HideInInspector] public Data FarCamera => _farCamera;

    /// <summary>
    /// Both callbacks are empty, so fields are stored and restored by Unity's normal serialization
    /// with no extra steps.
    /// </summary>
    public void OnBeforeSerialize() { }

    public void OnAfterDeserialize() { }
}
