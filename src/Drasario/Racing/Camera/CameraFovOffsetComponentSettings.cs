/*
 * Serializable settings for the FOV offset component, exposed through read-only properties: the
 * speed range, the FOV offset range, the smoothing time and the dolly zoom option. It also keeps
 * the legacy km/h and offset ranges and a serialization version, and on load converts version 1
 * data into the newer fields. Unlike the component, it has no debug speed fields.
 */
using Drasario.Common;
using Drasario.Core;
using UnityEngine;
using UnityEngine.Serialization;

namespace Drasario.Racing.Camera
{
    [UseVisualElements]
    public sealed class CameraFovOffsetComponentSettings : IRacingCameraComponentSettings, ISerializationCallbackReceiver
    {
        #region serialized members

        [Header("FOV offset")]
        [SerializeField] private float _minFovOffset = default;

        [SerializeField, HideInInspector] private int _serializationVersion = 1;
        /// <summary>
        /// The legacy ranges stay readable after migration; x is the low end and y the high end.
        /// </summary>
        public Vector2 LerpRange => _lerpRange;
        [SerializeField, HideInInspector] private Vector2 _lerpRange = new Vector2(1f, 10f);
        public Vector2 FovOffsetRange => _fovOffsetRange;
        [SerializeField, HideInInspector] private Vector2 _fovOffsetRange = new Vector2(0f, 10f);

        [Header("Speed")]
        [SerializeField]
        private Speed _minSpeed = Speed.Zero;
        public Speed MinSpeed => _minSpeed;
        [SerializeField]
        private Speed _maxSpeed = Speed.Zero;
        public Speed MaxSpeed => _maxSpeed;

        [SerializeField]
        private float _maxFovOffset = 10f;
        public float MinFovOffset => _minFovOffset;
        public float MaxFovOffset => _maxFovOffset;

        [FormerlySerializedAs("_currentFovSmoothTime")]
        [SerializeField]
        private float _fovSmoothTime = 0.1f;
        public float FovSmoothTime => _fovSmoothTime;

        [Header("Options")]
        [SerializeField]
        private bool _useDollyZoom = true;
        public bool UseDollyZoom => _useDollyZoom;
        #endregion

        public override IRacingCameraComponent CreateRacingCameraComponent(IRacingCamera vehicleCamera)
        {
            return null;
        }

        #region Serialization
        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
            _serializationVersion = 2;
        }

        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
            // For version 1 data, lerpRange x and y (km/h) become the min and max speeds, and
            // fovOffsetRange x and y become the min and max offsets. With the default legacy
            // ranges, that gives 1 to 10 km/h and offsets of 0 to 10.
            if (_serializationVersion == 1)
            {
                _minSpeed = Speed.FromKmh(_lerpRange.x);
                _maxSpeed = Speed.FromKmh(_lerpRange.y);
                _minFovOffset = _fovOffsetRange.x;
                _maxFovOffset = _fovOffsetRange.y;
            }
        }
        #endregion
    }
}
