/*
 * Orbits the camera's raw position around the target's local up axis so that the view trails
 * changes in the car's heading. Initialize and OnHotspotChanged store the car's yaw as a reference
 * and zero the offset. Each UpdateCameraState measures how far the target's yaw has moved from
 * that reference, eases an offset toward it with an exponential damp, and rotates the position by
 * whatever part the offset has not yet absorbed. Lock freezes the offset while the rotation is
 * still applied.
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
    ///  1) Calculates the rotation angle between the camera and the player and its speed factor per angle.
    ///  This element isolates only the y axis
    ///  
    ///  2) Rotates the camera around the player
    /// 
    /// </summary>
    public sealed class CameraYawComponent : IRacingCameraComponent<CameraYawComponentSettings>
    {
        [SerializeField] private float _maxRotationAngle = 360f;
        [SerializeField] private float _damperForce = 0.6f;
        [SerializeField] private AnimationCurve _forceByAngleRatio = AnimationCurve.EaseInOut(0, 0, 1, 1);

        private float _initCarAngle;

        private float _camAngle;
        private float _carAngle;
        private float _offset;
        private float _angleRatio;
        private float _finalDamperForce;
        private bool _lock;

        public float CameraAngle { get => _camAngle; set => _camAngle = value; }
        public float AngleRatio { get => _angleRatio; set => _angleRatio = value; }
        public float Offset { get => _offset; set => _offset = value; }
        public bool Lock { get => _lock; set => _lock = value; }

        private Vector3 _deltaPosition = Vector3.zero;
        private Vector3 _deltaRotation = Vector3.zero;

        public CameraYawComponent(CameraYawComponentSettings settings, IRacingCamera racingCamera) : base(settings, racingCamera) { }


        public override void Initialize(RacingCameraState cameraState, IRacer racer, IVehicleActor targetVehicleActor, Transform racingCameraTransform)
        {
            base.Initialize(cameraState, racer, targetVehicleActor, racingCameraTransform);
            // The vehicle actor must be a Unity Component for this cast; eulerAngles.y lies in [0,
            // 360).
            _initCarAngle = ((Component)targetVehicleActor).transform.rotation.eulerAngles.y;
            _camAngle = 0.0f;
            _angleRatio = 0.0f;
            _offset = 0.0f;
            // A floor of 1 stops the angle ratio below from dividing by zero.
            _maxRotationAngle = Mathf.Max(1f, _maxRotationAngle);
        }

        public override void OnHotspotChanged()
        {
            base.OnHotspotChanged();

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

            // Example: a reference yaw of 10 and a current yaw of 40 give a car angle of -30.
            _carAngle = _initCarAngle - carAngle;

            // The ratio uses the camera angle left by the previous update, wrapped to at most 180,
            // so 90 against the default 360 gives 0.25; the goal adds the shortest signed
            // difference, so offset 350 and car angle -5 give 355, not a swing back.
            if (!_lock)
            {
                // 2) Distance Ratio
                _angleRatio = Mathf.Abs(Mathf.DeltaAngle(_camAngle, 0)) / _maxRotationAngle;

                // 3) Converting ratio to force damper
                _finalDamperForce = _forceByAngleRatio.Evaluate(_angleRatio) * _damperForce;

                // 4) Calculating offset
                var valueDestination = _offset + Mathf.DeltaAngle(_offset, _carAngle);
                _offset = Damp(_offset, valueDestination, _finalDamperForce, deltaTime);
                _offset = Clamp360(_offset);
            }
            // While the offset is still 0, a car angle of -30 rotates the position by -30; as the
            // offset reaches -30, the rotation falls back to 0.
            _camAngle = Clamp360(_carAngle + -_offset);

            Quaternion rotation = Quaternion.AngleAxis(_camAngle, Vector3.up);

            // The rotation is applied in the target's local space, and _deltaPosition keeps the
            // resulting world position itself rather than a difference.
            var newPos = target.InverseTransformPoint(position);
            newPos = rotation * newPos;
            _deltaPosition = target.TransformPoint(newPos);

            cameraState.RawPosition = _deltaPosition;
        }


        private float Damp(float value, float destination, float damperForce, float deltaTime)
        {
            // With a rate of 0.6 and a 0.02 s frame, tForce is 1 - e^-0.012, about 0.012, so the
            // offset closes about 1.2% of the gap; splitting the same time into more frames gives
            // the same total.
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
    }
}
