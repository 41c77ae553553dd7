/*
 * Mutable runtime racing wheel settings backed by private fields. They are filled either one
 * property at a time, as RacingWheelManager does from the defaults, or all at once through
 * Initialize.
 */
namespace Drasario.Core.Inputs
{
    public sealed class RacingWheelSettings : IRacingWheelSettings
    {
        /// <summary>
        /// The backing fields start at 0 or false until something assigns them.
        /// </summary>
        private float _steeringDeadZone;
        private float _maxWheelAngleInDeg;
        private bool _steeringCentering;

        private float _brakingDeadZone;
        private float _brakingMaxValue;
        private bool _brakingSmartInvert;

        private float _throttleDeadZone;
        private float _throttleMaxValue;
        private bool _throttleSmartInvert;

        private float _minLEDRPMRatio;

        public override float SteeringDeadZone { get => _steeringDeadZone; set => _steeringDeadZone = value; }
        public override bool SteeringCentering { get => _steeringCentering; set => _steeringCentering = value; }
        /// <summary>
        /// SteeringResponseCurve is not overridden here, so the base class's auto-property stores
        /// it.
        /// </summary>
        public override float MaxWheelAngleInDeg { get => _maxWheelAngleInDeg; set => _maxWheelAngleInDeg = value; }
        
        public override float BrakingDeadZone { get => _brakingDeadZone; set => _brakingDeadZone = value; }
        public override float BrakingMaxValue { get => _brakingMaxValue; set => _brakingMaxValue = value; }
        public override bool BrakingSmartInvert { get => _brakingSmartInvert; set => _brakingSmartInvert = value; }

        public override float ThrottleDeadZone { get => _throttleDeadZone; set => _throttleDeadZone = value; }
        public override float ThrottleMaxValue { get => _throttleMaxValue; set => _throttleMaxValue = value; }
        public override bool ThrottleSmartInvert { get => _throttleSmartInvert; set => _throttleSmartInvert = value; }

        /// <summary>
        /// The defaults limit this ratio to 0 to 1 in the inspector, but nothing here clamps it.
        /// </summary>
        public override float MinLEDRPMRatio { get => _minLEDRPMRatio; set => _minLEDRPMRatio = value; }

        /// <summary>
        /// Sets every stored value in one call except the response curve, which has no parameter
        /// and must be set through its property; values are stored as given, with no range checks.
        /// </summary>
        public void Initialize(float steeringDeadZone, float maxWheelAngleInDeg, bool steeringCentering
            , float brakingDeadZone, float brakingMaxValue, bool brakingSmartInvert
            , float throttleDeadZone, float throttleMaxValue, bool throttleSmartInvert
            , float minLEDRPMRatio)
        {
            _steeringDeadZone = steeringDeadZone;
            _maxWheelAngleInDeg = maxWheelAngleInDeg;
            _steeringCentering = steeringCentering;

            _brakingDeadZone = brakingDeadZone;
            _brakingMaxValue = brakingMaxValue;
            _brakingSmartInvert = brakingSmartInvert;

            _throttleDeadZone = throttleDeadZone;
            _throttleMaxValue = throttleMaxValue;
            _throttleSmartInvert = throttleSmartInvert;

            _minLEDRPMRatio = minLEDRPMRatio;
        }
    }
}
