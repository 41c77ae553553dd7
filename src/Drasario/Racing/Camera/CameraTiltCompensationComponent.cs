namespace Drasario.Racing.Camera
{
    using Drasario.Core.Inputs;
    using Drasario.Game.Actor.Controller;
    using Drasario.Racing.Actor.VehicleActor;
    using Drasario.Racing.Racer;
    using UnityEngine;

    /// <summary>
    /// Compensates z-axis rotation when device is rotated, by ease of use.
    /// </summary>
    public sealed class CameraTiltCompensationComponent : IRacingCameraComponent<CameraTiltCompensationComponentSettings>
    {
        // The maximum allowed tilt compensation.
        [SerializeField] private float _maxTiltCompensation = 40;
        // The smooth curve to control the transition between tilt compensations. Y value should be within [0 - 1].
        // Default value is an ease-in-out transition ([0,0] to [1,1]).
        [SerializeField] private AnimationCurve _smoothCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

        /// <summary>
        /// Stored but not read by the update.
        /// </summary>
        private Transform _cameraTransform;
        private GameController _gameController;

        private Vector3 _deltaRotation = Vector3.zero;

        public CameraTiltCompensationComponent(CameraTiltCompensationComponentSettings settings, IRacingCamera racingCamera) : base(settings, racingCamera) { }

        public override void Dispose()
        {
            _gameController = null;
            _cameraTransform = null;

            base.Dispose();
        }

        public override void Initialize(RacingCameraState cameraState, IRacer racer, IVehicleActor targetVehicleActor, Transform racingCameraTransform)
        {
            base.Initialize(cameraState, racer, targetVehicleActor, racingCameraTransform);

            // Without a racer the controller stays null and no compensation is applied.
            if (racer != null)
            {
                var controllerData = racer.ControllerData;
                _gameController = controllerData.GameController;
            }

            _cameraTransform = racingCameraTransform;
        }

        public override void UpdateCameraState(float deltaTime, ref RacingCameraState cameraState)
        {
            _deltaRotation = Vector3.zero;

            // Runs only when gyroscope steering is active; otherwise the rotation stays untouched
            // and the delta reports zero.
            if (!(_gameController is null) && _gameController.IsUsingConfigFlag<GyroscopeConfigFlag>())
            {
                // Gets the device roll rotation.
                float deviceRoll = TouchDeviceInputManager.GetDeviceRoll();

                // Gets the sign value of the device roll rotation.
                float sign = Mathf.Sign(deviceRoll);
                // Gets the absolute value of the device roll rotation.
                float deviceRollAbsolute = Mathf.Abs(deviceRoll);

                // Limits the tilt compensation to the maximum allowed value.
                var tiltCompensation = Mathf.Min(deviceRollAbsolute, _maxTiltCompensation);

                // Evaluates what amount of tilt compensation is allowed by the smooth curve.
                // Important: Smooth curve must have its values between 0 and 1 as it represent percentages.
                float tiltCompenstationCurveModifier = _smoothCurve.Evaluate(tiltCompensation / _maxTiltCompensation);
                // Gets the final compensation angle, opposite to the device roll.
                float finalTiltCompensation = -(sign * tiltCompenstationCurveModifier * _maxTiltCompensation);

                // Multiplied onto any earlier correction, so it composes with other components'
                // corrections.
                cameraState.OrientationCorrection *= Quaternion.AngleAxis(finalTiltCompensation, Vector3.forward);
                // Reports the whole accumulated correction, not only this component's part.
                _deltaRotation = cameraState.OrientationCorrection.eulerAngles;
            }
        }

        public override Vector3 GetDeltaRotation(out bool enabled)
        {
            enabled = true;
            return _deltaRotation;
        }
    }
}
