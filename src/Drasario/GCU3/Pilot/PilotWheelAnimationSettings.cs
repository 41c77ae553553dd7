using UnityEngine;

namespace Drasario.GCU3.Pilot
{
    public sealed class PilotWheelAnimationSettings: ScriptableObject
    {
        public string WheelDirectionParameterName => _wheelDirectionParameterName;
        public string SteeringWheelTransformName => _steeringWheelTransformName;
        public float SteeringWheelMaxLeftAngle => _steeringWheelMaxLeftAngle;
        public float DampSmoothTime => _dampSmoothTime;
        public float DampMaxVelocity => _dampMaxVelocity;
        public float MaxWheelSteeringAngle => _maxWheelSteeringAngle;
        /// <summary>
        /// Its output is clamped to [-1, 1] when read; the input is the front wheel steering angle
        /// in degrees.
        /// </summary>
        public AnimationCurve SteeringWheelAngleByWheelDegreeAngle => _steeringWheelAngleByWheelDegreeAngle;
        public AnimationCurve SteeringNoiseAmplitudeOverTime => _steeringNoiseAmplitudeOverTime;
        public AnimationCurve SteeringWheelNoiseByVelocity => _steeringWheelNoiseByVelocity;
        public AnimationCurve SteeringWheelNoiseByAngle => _steeringWheelNoiseByWheelAngle;

        [SerializeField]
        private string _wheelDirectionParameterName = "Steering";

        [SerializeField]
        private string _steeringWheelTransformName = "H_SteeringWheel";

        /// <summary>
        /// Multiplied by the smoothed position in [-1, 1]; the negative sign makes a positive
        /// position turn the wheel left.
        /// </summary>
        [SerializeField]
        private float _steeringWheelMaxLeftAngle = -90.0f;

        /// <summary>
        /// SmoothDamp time in seconds; larger values make the wheel lag further behind the
        /// steering.
        /// </summary>
        [SerializeField]
        private float _dampSmoothTime = 0.25f;

        /// <summary>
        /// Caps the SmoothDamp speed in normalized units per second; with 5, a full -1 to 1 swing
        /// takes at least 0.4 seconds.
        /// </summary>
        [SerializeField]
        private float _dampMaxVelocity = 5;

        [SerializeField]
        private float _maxWheelSteeringAngle = 0.8f;

        /// <summary>
        /// The angle steering value from [-1, 1] in function of the front wheels Y euler angle.
        /// </summary>
        [Header("Steering Wheel")]
        [Tooltip("The angle steering value from [-1, 1] in function of the front wheels Y euler angle.")]
        [SerializeField]
        private AnimationCurve _steeringWheelAngleByWheelDegreeAngle = null;

        /// <summary>
        /// The aplitude of the noise over time.
        /// </summary>
        [Header("Noise")]
        [Tooltip("The amplitude of the noise over time.")]
        [SerializeField]
        private AnimationCurve _steeringNoiseAmplitudeOverTime = null;

        /// <summary>
        /// Noise applied to the steering wheel angle using the vehicle velocity.
        /// </summary>
        [Tooltip("Noise applied to the steering wheel angle using the vehicle velocity.")]
        [SerializeField]
        private AnimationCurve _steeringWheelNoiseByVelocity = null;

        /// <summary>
        /// Noise applied to the steering wheel angle using the current vehicle steering wheel angle.
        /// </summary>
        [Tooltip("Noise applied to the steering wheel angle using the current vehicle steering wheel angle.")]
        [SerializeField]
        private AnimationCurve _steeringWheelNoiseByWheelAngle = null;
    }
}
