/*
 * Swings the camera's raw position around the target's local up axis by an offset that follows the
 * vehicle's slip angle. Each UpdateCameraState reads the slip angle and speed from the actor. It
 * scales the slip by curves over its magnitude and over the speed, then eases the offset toward
 * that goal at a rate taken from a third curve. The offset is capped at plus or minus
 * _maxRotationAngle and rotates the position in the target's local space. Initialize and
 * OnHotspotChanged zero the offset, and Lock freezes it while the last offset still applies.
 */
namespace Drasario.Racing.Camera
{
    using Drasario.Racing.Actor.VehicleActor;
    using Drasario.Racing.Racer;
    using UnityEngine;

    /// <summary>
    ///  Enables the horizontal movement around the player
    ///  
    ///  Description:
    ///  
    ///  1) Calculates the slip angle between the camera and the player and its angle, speed and damp contributions.
    /// 
    ///  2) Rotates the camera around the player
    /// </summary>
    public sealed class CameraYawSlipComponent : IRacingCameraComponent<CameraYawSlipComponentSettings>
    {
        // Damping settings
        [SerializeField, Tooltip("Max angle offset apply to the yaw."), Range(1f, 360f)]
        private float _maxRotationAngle = 360f;
        [SerializeField, Tooltip("Curve of slip angle multiplication by slip angle value.")]
        private AnimationCurve _angleMultiplier = AnimationCurve.EaseInOut(0, 0, 1, 1);
        [SerializeField, Tooltip("Curve of angle multiplication by speed value.")]
        private AnimationCurve _speedInfluence = AnimationCurve.EaseInOut(0, 1, 1, 0);
        [SerializeField, Tooltip("Curve of damping value by angle value.")]
        private AnimationCurve _dampingByAngle = AnimationCurve.EaseInOut(0, 0, 1, 1);

        // Internal
        private float _initCarAngle;

        private float _camAngle;
        private float _carAngle;
        private float _offset;
        private float _angleRatio;
        private bool _lock;

        public float CameraAngle { get => _camAngle; set => _camAngle = value; }
        public float AngleRatio { get => _angleRatio; set => _angleRatio = value; }
        public float Offset { get => _offset; set => _offset = value; }
        public bool Lock { get => _lock; set => _lock = value; }


        private Vector3 _deltaPosition = Vector3.zero;
        private Vector3 _deltaRotation = Vector3.zero;

        public CameraYawSlipComponent(CameraYawSlipComponentSettings settings, IRacingCamera racingCamera) : base(settings, racingCamera) { }


        public override void Initialize(RacingCameraState cameraState, IRacer racer, IVehicleActor targetVehicleActor, Transform racingCameraTransform)
        {
            base.Initialize(cameraState, racer, targetVehicleActor, racingCameraTransform);
            // The vehicle actor must be a Unity Component for this cast.
            _initCarAngle = ((Component)targetVehicleActor).transform.rotation.eulerAngles.y;
            _camAngle = 0.0f;
            _angleRatio = 0.0f;
            _offset = 0.0f;
            // A floor of 1 keeps the range that ClampMaxAngle allows from collapsing to zero or
            // inverting.
            _maxRotationAngle = Mathf.Max(1f, _maxRotationAngle);
        }

        public override void OnHotspotChanged()
        {
            base.OnHotspotChanged();

            // Relies on the Actor stored by Initialize, so it must follow that call.
            _initCarAngle = ((Component)Actor).transform.rotation.eulerAngles.y;
            _camAngle = 0.0f;
            _angleRatio = 0.0f;
            _offset = 0.0f;
        }

        public override void UpdateCameraState(float deltaTime, ref RacingCameraState cameraState)
        {
            _deltaPosition = Vector3.zero;
            _deltaRotation = Vector3.zero;

            Vector3 position = cameraState.RawPosition;
            var target = cameraState.Target;

            // 1) Rotation angle of car
            var carAngle = target.rotation.eulerAngles.y;

            _carAngle = _initCarAngle - carAngle;

            // 2) Get slip angle.
            var slipAngle = Actor.DynamicsModule.Dynamics.SlipAngleInDeg;
            // 3) Get absolute slip angle value.
            var absoluteSlipAngle = Mathf.Abs(slipAngle);
            // 4) Get speed in the default unit.
            var speed = Actor.DataModule.Speed.ToDefaultUnit();

            // The curves are evaluated on degrees and on speed directly, and the sign of the slip
            // survives because only the multipliers use its absolute value. Example: a slip of -12
            // with a multiplier of 0.5 and a speed influence of 0.25 gives a goal of -1.5.
            if (!_lock)
            {
                // 5) Calclulate offset
                var angle = slipAngle * _angleMultiplier.Evaluate(absoluteSlipAngle) * _speedInfluence.Evaluate(speed);
                // The damping rate comes from the slip magnitude, so the speed at which the offset
                // moves toward its goal depends on how far the car is sliding.
                var currentDamping = _dampingByAngle.Evaluate(absoluteSlipAngle);
                _offset = Damp(_offset, angle, currentDamping, deltaTime);
                // Example: with a cap of 30, an offset of 42 becomes 30.
                _offset = ClampMaxAngle(_offset, _maxRotationAngle);
            }
            // Offset is also writable through its property, so the wrap still applies while
            // locked.
            _camAngle = Clamp360(_offset);

            // 6) Rotate
            Quaternion rotation = Quaternion.AngleAxis(_camAngle, Vector3.up);
            // The position goes into the target's local space, is rotated there and is converted
            // back to world space.
            var newPos = target.InverseTransformPoint(position);
            newPos = rotation * newPos;
            _deltaPosition = target.TransformPoint(newPos);
            cameraState.RawPosition = _deltaPosition;
        }

        /// <summary>
        /// tForce = 1 - e^(-rate * deltaTime), so a rate of 0 leaves the value unchanged and larger
        /// rates move it toward the destination faster.
        /// </summary>
        private float Damp(float value, float destination, float damperForce, float deltaTime)
        {
            var tForce = 1f - Mathf.Exp(-damperForce * deltaTime);
            return Mathf.Lerp(value, destination, tForce);
        }

        // Wraps the value once by 360 degrees when it leaves the (-360, 360] range
        private float Clamp360(in float angle)
        {
            var euler = angle;
            if (euler > 360f)
            {
                euler = euler - 360f;
            }
            if (euler <= -360f)
            {
                euler = euler + 360f;
            }
            return euler;
        }

        /// <summary>
        /// The result lies in [-maxAngle, maxAngle]; a value of exactly -maxAngle maps to itself.
        /// </summary>
        private float ClampMaxAngle(in float angle, in float maxAngle)
        {
            var euler = angle;
            if (euler > maxAngle)
            {
                euler = maxAngle;
            }
            if (euler <= -maxAngle)
            {
                euler = -maxAngle;
            }
            return euler;
        }

        /// <summary>
        /// Returns the world position from the last update and always reports enabled.
        /// </summary>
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

        /// <summary>
        /// A negative value is reset to 1, while 0 is kept; Initialize still raises anything below
        /// 1 to 1.
        /// </summary>
        protected void OnValidate()
        {
            // Check for minimum value
            if (_maxRotationAngle < 0)
            {
                _maxRotationAngle = 1f;
            }
        }
    }
}
