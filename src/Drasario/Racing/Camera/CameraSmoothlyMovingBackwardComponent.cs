/*
 * Moves the camera to a pose mirrored along the vehicle's forward axis while the gearbox is in
 * reverse, and back when it leaves reverse. Initialize records the camera's height and forward
 * offset and the look-at's forward offset in the target's local space. Each update rebuilds both
 * poses from those numbers and the target's current transform. It then blends between them with a
 * factor that a coroutine on the actor moves toward 1 in reverse and toward 0 otherwise. During a
 * swing the camera is pushed sideways, most at the midpoint. Initialize must run before the first
 * update, which reads the dynamics it caches.
 */
using UnityEngine;

namespace Drasario.Racing.Camera
{
    public sealed class CameraSmoothlyMovingBackwardComponent : IRacingCameraComponent<CameraSmoothlyMovingBackwardComponentSettings>
    {
        // Field
        // ---------------------------------------------------------------------------

        [SerializeField]
        private float _backForwardSwitchTime = 1.5f;
        /// <summary>
        /// Largest sideways push, reached when the blend factor is 0.5.
        /// </summary>
        [SerializeField]
        private float _lateralMaximumOffset = 4.0f;

        /// <summary>
        /// Blend factor: 0 selects positionBackwardPosOffset and lookAtBackwardPosOffset, 1 the
        /// Forward ones; only SwitchSide changes it.
        /// </summary>
        private float _currentBackForwardLerpFactor = 0;
        /// <summary>
        /// Running swing, kept so a gear change can stop it before starting another.
        /// </summary>
        private Coroutine _inversionCoroutine = null;
        private bool _isReverseGear = false;

        /// <summary>
        /// Local height and z offset of the camera and z offset of the look-at, captured once in
        /// Initialize.
        /// </summary>
        private float _baseCameraHeight;

        private float _baseCameraDistance;

        private float _lookAtForwardOffset;

        private Drasario.Vehicle.Dynamics _dynamics;

        // Constructor
        // ===========================================================================

        public CameraSmoothlyMovingBackwardComponent(CameraSmoothlyMovingBackwardComponentSettings settings,
                                                     IRacingCamera racingCamera) :
            base(settings, racingCamera)
        {
        }

        // IRacingCameraComponent Methods
        // ===========================================================================

        public override void Dispose()
        {
            _dynamics = null;
            base.Dispose();
        }

        public override void Initialize(RacingCameraState cameraState, Racer.IRacer racer, Actor.VehicleActor.IVehicleActor targetVehicleActor, Transform racingCameraTransform)
        {
            base.Initialize(cameraState, racer, targetVehicleActor, racingCameraTransform);
            _dynamics = this.Actor.DynamicsModule.Dynamics;

            // Working in the target's local space makes the recorded offsets independent of where
            // the vehicle stood during Initialize.
            var localSpaceCameraOffset = cameraState.Target.transform.InverseTransformPoint(cameraState.RawPosition);
            _baseCameraDistance = localSpaceCameraOffset.z;
            _baseCameraHeight = localSpaceCameraOffset.y;

            var localSpaceLookAtOffset = cameraState.Target.transform.InverseTransformPoint(cameraState.LookAt);
            _lookAtForwardOffset = localSpaceLookAtOffset.z;
        }

        public override void UpdateCameraState(float deltaTime, ref RacingCameraState cameraState)
        {
            // True when the camera lies more than 0.01 along the target's right axis from the
            // look-at point; this picks the direction of the sideways push, so the camera keeps
            // leaning the way it already does.
            var isLeft = Vector3.Dot(cameraState.RawPosition - cameraState.LookAt, cameraState.Target.right) > 0.01f;

            var targetPosition = cameraState.Target.position;
            var targetForward = cameraState.Target.forward;
            var up = targetPosition + cameraState.Target.up * _baseCameraHeight;
            var positionOffsetDirection = targetForward * _baseCameraDistance;
            // The two poses mirror the recorded forward offset, one subtracting it along forward
            // and the other adding it, both at the recorded height.
            var positionForwardPosOffset = up - positionOffsetDirection;
            var positionBackwardPosOffset = up + positionOffsetDirection;

            var lookAtOffsetDirection = targetForward * _lookAtForwardOffset;
            var lookAtForwardPosOffset = targetPosition + lookAtOffsetDirection;
            var lookAtBackwardPosOffset = targetPosition - lookAtOffsetDirection;

            var goingBackward = _dynamics.NativeGearBox.IsAtReverseState;
            // Acts only on the frame the gear state changes; any running swing is stopped first so
            // that two coroutines never write the factor at once.
            if (goingBackward != _isReverseGear)
            {
                if (goingBackward)
                {
                    if (_inversionCoroutine != null)
                    {
                        Actor.StopCoroutine(_inversionCoroutine);
                        _inversionCoroutine = null;
                    }
                    _inversionCoroutine = Actor.StartCoroutine(SwitchSide(_backForwardSwitchTime, false));
                }
                else
                {
                    if (_inversionCoroutine != null)
                    {
                        Actor.StopCoroutine(_inversionCoroutine);
                        _inversionCoroutine = null;
                    }
                    _inversionCoroutine = Actor.StartCoroutine(SwitchSide(_backForwardSwitchTime, true));
                }
            }

            _isReverseGear = goingBackward;

            float positionOffsetFactor = _currentBackForwardLerpFactor;
            var lookAtOffsetFactor = _currentBackForwardLerpFactor;

            // Triangle wave peaking at the midpoint: a factor of 0 or 1 gives 0, 0.5 gives 1, and
            // 0.25 gives 0.5.
            float factor = 1 - Mathf.Abs(0.5f - _currentBackForwardLerpFactor) * 2.0f;
            factor = Mathf.Clamp(factor, 0.0f, 1.0f);

            // (1 - cos(πx)) / 2 eases the push in and out; at x = 0.5 it gives 0.5, so with a
            // maximum of 4 the camera moves 2 units sideways.
            var lateralOffset = cameraState.Target.right * (1 - Mathf.Cos(factor * Mathf.PI)) / 2 * _lateralMaximumOffset * (isLeft ? 1 : -1);

            cameraState.RawPosition = Vector3.Lerp(positionBackwardPosOffset, positionForwardPosOffset, positionOffsetFactor) + lateralOffset;
            cameraState.LookAt = Vector3.Lerp(lookAtBackwardPosOffset, lookAtForwardPosOffset, lookAtOffsetFactor);
        }

        // Private methods
        // ===========================================================================

        private System.Collections.IEnumerator SwitchSide(float switchDuration, bool switchToDrivingForwardPosition)
        {
            float min;
            float max;
            float time;
            if (switchToDrivingForwardPosition)
            {
                min = 1.0f;
                max = 0.0f;
                // The start time makes the first value resume from the current factor: going
                // forward from 0.4 over 1.5 s, time starts at 0.9 and Lerp(1, 0, 0.6) gives 0.4.
                time = switchDuration * (1.0f - _currentBackForwardLerpFactor);
            }
            else
            {
                min = 0.0f;
                max = 1.0f;
                time = switchDuration * _currentBackForwardLerpFactor;
            }

            // If the factor already sits at the target, time starts at switchDuration and the loop
            // ends at once; Mathf.Lerp clamps, so the last step lands exactly on max.
            while (time < switchDuration)
            {
                yield return null;
                // Uses Unity's frame delta, not the deltaTime passed to UpdateCameraState.
                time += Time.deltaTime;
                _currentBackForwardLerpFactor = Mathf.Lerp(min, max, time / switchDuration);
            }

            _inversionCoroutine = null;
        }
    }

    public sealed class CameraSmoothlyMovingBackwardComponentSettings : IRacingCameraComponentSettings
    {
        // Properties
        // ===========================================================================

        public float BackForwardSwitchTime => _backForwardSwitchTime;
        public float LateralMaximumOffset => _lateralMaximumOffset;

        // Fields
        // ---------------------------------------------------------------------------

        [SerializeField]
        private float _backForwardSwitchTime = 1.5f;
        [SerializeField]
        private float _lateralMaximumOffset = 4.0f;

        // IRacingCameraComponentSettings Methods
        // ===========================================================================

        public override IRacingCameraComponent CreateRacingCameraComponent(IRacingCamera vehicleCamera) => null;
    }
}
