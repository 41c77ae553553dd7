/*
 * Holds one racing camera pose: a raw position and orientation with corrections for each, a field
 * of view, a look-at point and a target. Every setter for a raw value or a correction recomputes
 * the matching cached corrected value. As a result, CorrectedPosition and CorrectedOrientation
 * stay in step with the fields they come from and cost nothing to read.
 */
using UnityEngine;

namespace Drasario.Racing.Camera
{
    public struct RacingCameraState
    {
        private Vector3 _rawPosition;
        private Vector3 _positionCorrection;

        private Vector3 _correctedPositionCache;

        private Transform _target;


        private Quaternion _rawOrientation;
        private Quaternion _orientationCorrection;

        private Quaternion _correctedOrientationCache;

        private float _fov;

        private Vector3 _lookAt;

        /// <summary>
        /// Never assigned, so Default has every field at its zero value: no target, zero fov, and
        /// quaternions with all four components zero rather than identity.
        /// </summary>
        private static readonly RacingCameraState DEFAULT;

        public Vector3 RawPosition
        {
            get
            {
                return _rawPosition;
            }

            // Because this is a struct, setting the value on a copy, such as one returned from
            // another property, updates only that copy's field and cache.
            set
            {
                _rawPosition = value;
                UpdateCorrectedPostion();
            }
        }

        public Vector3 PositionCorrection
        {
            get
            {
                return _positionCorrection;
            }

            set
            {
                _positionCorrection = value;
                UpdateCorrectedPostion();
            }
        }

        public Quaternion RawOrientation
        {
            get
            {
                return _rawOrientation;
            }

            set
            {
                _rawOrientation = value;
                UpdateCorrectedOrientation();
            }
        }

        public Quaternion OrientationCorrection
        {
            get
            {
                return _orientationCorrection;
            }

            set
            {
                _orientationCorrection = value;
                UpdateCorrectedOrientation();
            }
        }

        public float Fov
        {
            get
            {
                return _fov;
            }

            set
            {
                _fov = value;
            }
        }

        public Vector3 LookAt
        {
            get
            {
                return _lookAt;
            }

            set
            {
                _lookAt = value;
            }
        }

        public Transform Target
        {
            get
            {
                return _target;
            }
        }

        public Vector3 CorrectedPosition
        {
            get
            {
                return _correctedPositionCache;
            }
        }

        public Quaternion CorrectedOrientation
        {
            get
            {
                return _correctedOrientationCache;
            }
        }

        public static RacingCameraState Default
        {
            get
            {
                return DEFAULT;
            }
        }

        public RacingCameraState(Vector3 rawPosition, Vector3 positionCorrection, Transform target, Quaternion rawOrientation, Quaternion orientationCorrection, float fov, Vector3 lookAt)
        {
            _rawPosition = rawPosition;
            _positionCorrection = positionCorrection;
            _target = target;

            _rawOrientation = rawOrientation;
            _orientationCorrection = orientationCorrection;

            _fov = fov;
            _lookAt = lookAt;

            // Both caches must be assigned before the struct constructor may call the instance
            // update methods below.
            _correctedPositionCache = Vector3.zero;
            _correctedOrientationCache = Quaternion.identity;

            UpdateCorrectedPostion();
            UpdateCorrectedOrientation();
        }

        public static bool operator ==(RacingCameraState a, RacingCameraState b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(RacingCameraState a, RacingCameraState b)
        {
            return !a.Equals(b);
        }

        /// <summary>
        /// base.Equals is ValueType.Equals, which compares every field, the caches included, so ==
        /// holds only when all pose values and the target match.
        /// </summary>
        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return base.ToString();
        }

        private void UpdateCorrectedPostion()
        {
            // Example: raw (0, 2, -5) plus correction (0, 0.5, 0) gives (0, 2.5, -5).
            _correctedPositionCache = _rawPosition + _positionCorrection;
        }

        private void UpdateCorrectedOrientation()
        {
            // The correction is multiplied on the right, so it applies in the raw orientation's
            // local frame: a 10 degree yaw correction turns relative to where the raw rotation
            // already faces.
            _correctedOrientationCache = _rawOrientation * _orientationCorrection;
        }
    }
}
