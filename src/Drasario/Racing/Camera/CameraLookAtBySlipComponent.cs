/*
 * Shifts the camera's look-at point sideways in proportion to the vehicle's slip angle, so the
 * view widens toward a slide. Each update scales the slip angle by an angle curve and a speed
 * curve, and caps its size. It smooths the result over time, with a smooth time that also comes
 * from a curve of the slip angle. The smoothed value is added to the look-at point along the
 * target's right axis. `Initialize` and `OnHotspotChanged` reset the stored angle state and
 * offset.
 */
using UnityEngine;

namespace Drasario.Racing.Camera
{
    public sealed class CameraLookAtBySlipComponent : IRacingCameraComponent
    {
        [SerializeField]
        private float _maxLookAtOffset = 3f;

        [SerializeField]
        private AnimationCurve _angleMultiplier = AnimationCurve.EaseInOut(0, 0, 1, 1);

        [SerializeField]
        private AnimationCurve _speedInfluence = AnimationCurve.EaseInOut(0, 1, 1, 0);

        [SerializeField]
        private AnimationCurve _dampingByAngle = AnimationCurve.EaseInOut(0, 0, 1, 1);

        private float _initCarAngle;
        private float _camAngle;
        private float _offset;
        private float _angleRatio;
        private bool _lock;
        private Vector3 _dampingVelocity = Vector3.zero;

        private Vector3 _deltaPosition = Vector3.zero;
        private Vector3 _deltaRotation = Vector3.zero;

        public float CameraAngle { get => _camAngle; set => _camAngle = value; }

        public float AngleRatio { get => _angleRatio; set => _angleRatio = value; }

        public float Offset { get => _offset; set => _offset = value; }

        public bool Lock { get => _lock; set => _lock = value; }

        public CameraLookAtBySlipComponent(IRacingCamera racingCamera) : base(racingCamera) { }

        public override void Initialize(RacingCameraState cameraState, Racer.IRacer racer, Actor.VehicleActor.IVehicleActor targetVehicleActor, Transform racingCameraTransform)
        {
            base.Initialize(cameraState, racer, targetVehicleActor, racingCameraTransform);

            // The target actor must be a Unity `Component`; otherwise this cast throws.
            _initCarAngle = ((Component)targetVehicleActor).transform.rotation.eulerAngles.y;
            _camAngle = 0;
            _angleRatio = 0;
            _offset = 0;

            // Keeps the cap non-negative so that the clamp further down cannot flip the offset's
            // sign.
            _maxLookAtOffset = Mathf.Max(0, _maxLookAtOffset);
        }

        /// <summary>
        /// Records the car's heading again and zeroes the offset, so a new hotspot starts centred
        /// instead of easing out of the old one.
        /// </summary>
        public override void OnHotspotChanged()
        {
            base.OnHotspotChanged();
            _initCarAngle = ((Component)Actor).transform.rotation.eulerAngles.y;
            _camAngle = 0;
            _angleRatio = 0;
            _offset = 0;
        }

        public override void UpdateCameraState(float deltaTime, ref RacingCameraState cameraState)
        {
            var target = cameraState.Target;
            var angle = Actor.DynamicsModule.Dynamics.SlipAngleInDeg;
            var absAngle = Mathf.Abs(angle);
            var speedMagnitude = Actor.DataModule.Speed.ToDefaultUnit();

            // The slip angle keeps its sign, so sliding one way or the other moves the look-at to
            // opposite sides.
            var lookatOffset = angle * _angleMultiplier.Evaluate(absAngle) * _speedInfluence.Evaluate(speedMagnitude);
            // Sets the smooth time from the slip size; a value of 0 is raised by Unity's
            // `SmoothDamp` to a tiny minimum, so the offset follows almost at once.
            var damping = _dampingByAngle.Evaluate(absAngle);
            // Caps the size but keeps the sign: with a cap of 3, a raw value of 5 becomes 3 and -5
            // becomes -3.
            var offset = Mathf.Sign(lookatOffset) * Mathf.Min(Mathf.Abs(lookatOffset), _maxLookAtOffset);

            //widening focus
            var smoothedOffset = Vector3.SmoothDamp(target.right * _offset, target.right * offset, ref _dampingVelocity, damping, Mathf.Infinity, deltaTime);
            // The smoothing runs on vectors along the right axis; the dot product turns the result
            // back into a signed scalar, so the stored offset follows the axis if it turns.
            _offset = Vector3.Dot(smoothedOffset, target.right);

            // Adds to whatever look-at earlier components left in the state rather than replacing
            // it.
            cameraState.LookAt = cameraState.LookAt + target.right * _offset;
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
