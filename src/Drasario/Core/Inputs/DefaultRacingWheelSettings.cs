/*
 * Holds the racing wheel default values edited in the inspector and serialized with the owning
 * component, exposed through read-only overrides of IRacingWheelSettings. RacingWheelManager
 * copies these into its runtime settings when it initializes.
 */
using UnityEngine;

namespace Drasario.Core.Inputs
{
    [System.Serializable]
    public sealed class DefaultRacingWheelSettings : IRacingWheelSettings
    {
        [SerializeField, Header("Steering")]
        private float _steeringDeadZone;
        [SerializeField]
        private float _maxWheelAngleInDeg = 1080.0f;
        [SerializeField]
        private bool _steeringCentering;
        [SerializeField]
        private AnimationCurve _steeringResponseCurve = new AnimationCurve(new Keyframe(0f, 0f, 1f, 1f), new Keyframe(1f, 1f, 1f, 1f));

        [SerializeField, Header("Braking")]
        private float _brakingDeadZone = 0.06f;
        [SerializeField]
        private float _brakingMaxValue = 1.0f;
        [SerializeField]
        private bool _brakingSmartInvert;

        [SerializeField, Header("Throttle")]
        private float _throttleDeadZone = 0.03f;
        [SerializeField]
        private float _throttleMaxValue = 1.0f;
        [SerializeField]
        private bool _throttleSmartInvert;

        [SerializeField, Header("Visuals"), Range(0.0f, 1.0f)]
        private float _minLEDRPMRatio = 0.6f;

        public override float SteeringDeadZone { get => _steeringDeadZone; }
        public override float MaxWheelAngleInDeg { get => _maxWheelAngleInDeg; }
        public override AnimationCurve SteeringResponseCurve { get => _steeringResponseCurve; }
        public override bool SteeringCentering { get => _steeringCentering; }
        public override float BrakingDeadZone { get => _brakingDeadZone; }
        public override float BrakingMaxValue { get => _brakingMaxValue; }
        public override bool BrakingSmartInvert { get => _brakingSmartInvert; }
        public override float ThrottleDeadZone { get => _throttleDeadZone; }
        public override float ThrottleMaxValue { get => _throttleMaxValue; }
        public override bool ThrottleSmartInvert { get => _throttleSmartInvert; }
        public override float MinLEDRPMRatio { get => _minLEDRPMRatio; }
    }
}
