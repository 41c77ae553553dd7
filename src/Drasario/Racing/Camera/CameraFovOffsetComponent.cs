/*
 * Widens the field of view with vehicle speed and can dolly-zoom the camera so the look-at target
 * keeps the same framed height. Each UpdateCameraState maps the actor's speed, or a debug speed,
 * onto a FOV offset and smooths it over time. It adds the offset to the state's Fov and, with
 * dolly zoom on, moves RawPosition along the look direction. The smoothed offset and its velocity
 * persist between calls, and GetDeltaFOV and GetDeltaPosition report what the last update
 * produced.
 */
using Drasario.Common;
using Drasario.Core;
using UnityEngine;
using UnityEngine.Serialization;

namespace Drasario.Racing.Camera
{
    [UseVisualElements]
    public sealed class CameraFovOffsetComponent : IRacingCameraComponent<CameraFovOffsetComponentSettings>, ISerializationCallbackReceiver
    {
        #region serialized members

        [Header("FOV offset")]
        [SerializeField] private float _minFovOffset = default;

        [SerializeField, HideInInspector] private int _serializationVersion = 1;
        /// <summary>
        /// Legacy speed range in km/h and legacy FOV offset range, read only when migrating version
        /// 1 data.
        /// </summary>
        [SerializeField, HideInInspector] private Vector2 _lerpRange = new Vector2(1f, 10f);
        [SerializeField, HideInInspector] private Vector2 _fovOffsetRange = new Vector2(0f, 10f);

        [Header("Speed")]
        [SerializeField]
        private Speed _minSpeed = Speed.Zero;
        [SerializeField]
        private Speed _maxSpeed = Speed.Zero;

        [SerializeField]
        private float _maxFovOffset = 10f;

        [FormerlySerializedAs("_currentFovSmoothTime")]
        [SerializeField]
        private float _fovSmoothTime = 0.1f;

        [Header("Options")]
        [SerializeField]
        private bool _useDollyZoom = true;

        [Header("Debug")]
        [SerializeField] private bool _useDebugSpeed = false;
        [SerializeField]
        private Speed _debugSpeed = Speed.Zero;
        
        #endregion

        private float _currentFovOffset = default;

        /// <summary>
        /// SmoothDamp's running velocity. It must survive across frames for the damping to stay
        /// continuous.
        /// </summary>
        private float _currentFovVelocity = default;

        private Vector3 _deltaPosition = Vector3.zero;

        private float _deltaFOV = default;

        /// <summary>
        /// Degrees-to-radians factor, since Fov is in degrees and Mathf.Tan takes radians.
        /// </summary>
        private const float PI_DIV = Mathf.PI / 180f;

        public CameraFovOffsetComponent(CameraFovOffsetComponentSettings settings, IRacingCamera racingCamera) : base(settings, racingCamera)
        {
        }

        public override void UpdateCameraState(float deltaTime, ref RacingCameraState cameraState)
        {
            _deltaPosition = Vector3.zero;
            _deltaFOV = 0f;

            Vector3 cameraPosition = cameraState.RawPosition;
            Vector3 lookAt = cameraState.LookAt;
            
            var prevDir = lookAt - cameraPosition;
            // Height of the view frustum at the look-at distance, 2·d·tan(fov/2), taken before the
            // offset is applied. Dolly zoom keeps this height fixed. Example: d 10 and Fov 60 give
            // about 11.55.
            var yHeight = prevDir.magnitude * 2 * Mathf.Tan(cameraState.Fov * PI_DIV * .5f); //-V3099

            float t;

            if (_useDebugSpeed == false)
            {
                // Speed is placed within the min/max speed range and mapped onto the offset range.
                // Mathf.Lerp clamps its fraction to 0..1.
                t = Mathf.Lerp(_minFovOffset, _maxFovOffset, Speed.InverseLerp(_minSpeed, _maxSpeed, Actor.DataModule.Speed));
            }
            else
            {
                t = Mathf.Lerp(_minFovOffset, _maxFovOffset, Speed.InverseLerp(_minSpeed, _maxSpeed, _debugSpeed));
            }

            // Moves toward the target offset over _fovSmoothTime. This SmoothDamp overload uses
            // Time.deltaTime itself, not the deltaTime parameter.
            _currentFovOffset = Mathf.SmoothDamp(_currentFovOffset, t, ref _currentFovVelocity, _fovSmoothTime);

            _deltaFOV = _currentFovOffset;
            cameraState.Fov += _deltaFOV;

            if (_useDollyZoom)
            {
                float newFov = cameraState.Fov * PI_DIV;
                float demoniator = 2f * Mathf.Tan(newFov * .5f);
                // Distance at which the new FOV frames the same height. Continuing the example, an
                // offset of 10 gives Fov 70 and a denominator of 2·tan35 ≈ 1.40, so the distance
                // is ≈ 8.25 and the camera moves closer as the FOV widens.
                float newMagnitude = yHeight / demoniator;
                // Stores the new camera position itself, so GetDeltaPosition returns this position
                // while dolly zoom is on and zero otherwise.
                _deltaPosition = lookAt - (prevDir.normalized * newMagnitude);
                cameraState.RawPosition = _deltaPosition;
            }
        }

        #region Serialization
        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
            _serializationVersion = 2;
        }

        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
            // For version 1 data, the legacy km/h range becomes the two Speed values and the
            // legacy offset range becomes the min and max offsets. Saving stamps version 2, so
            // this runs only once.
            if (_serializationVersion == 1)
            {
                _minSpeed = Speed.FromKmh(_lerpRange.x);
                _maxSpeed = Speed.FromKmh(_lerpRange.y);
                _minFovOffset = _fovOffsetRange.x;
                _maxFovOffset = _fovOffsetRange.y;
            }
        }
        #endregion

        public override Vector3 GetDeltaPosition(out bool enabled)
        {
            enabled = true;
            return _deltaPosition;
        }

        public override float GetDeltaFOV(out bool enabled)
        {
            enabled = true;
            return _deltaFOV;
        }
    }
}
