/*
 * Collects four kinds of telemetry (top speed, acceleration, braking and top speed per curve
 * radius) by forwarding each AddNext call to the matching data member, which the read-only
 * properties expose. Because this is a struct, measures are recorded only on the instance the
 * methods are called on, so a copy must be stored back.
 */
using Unity.Mathematics;

namespace Drasario.Vehicle.DOTS
{
    public struct TelemetryGenerationComponent
    {
        private NativeTelemetryMaxVelocityData _nativeTelemetryMaxVelocityData;

        private NativeTelemetryAccelerationData _nativeTelemetryAccelerationData;

        private NativeTelemetryBrakingData _nativeTelemetryBrakingData;

        private NativeTelemetryMaxCurveVelocitiesData _nativeTelemetryMaxCurveVelocitiesData;

        public NativeTelemetryMaxVelocityData NativeTelemetryMaxVelocityData => _nativeTelemetryMaxVelocityData;
        public NativeTelemetryAccelerationData NativeTelemetryAccelerationData => _nativeTelemetryAccelerationData;
        public NativeTelemetryBrakingData NativeTelemetryBrakingData => _nativeTelemetryBrakingData;
        public NativeTelemetryMaxCurveVelocitiesData NativeTelemetryMaxCurveVelocitiesData => _nativeTelemetryMaxCurveVelocitiesData;

        /// <summary>
        /// Only the curve data receives the three radii, and the others start from default; with
        /// clearData set, Clear runs on all four, including the curve data that already holds the
        /// radii.
        /// </summary>
        public TelemetryGenerationComponent(bool clearData, float sharpCurveRadius, float mediumCurveRadius, float wideCurveRadius)
        {
            _nativeTelemetryMaxVelocityData = default;
            _nativeTelemetryAccelerationData = default;
            _nativeTelemetryBrakingData = default;
            _nativeTelemetryMaxCurveVelocitiesData = new NativeTelemetryMaxCurveVelocitiesData(sharpCurveRadius, mediumCurveRadius, wideCurveRadius);
            if (clearData)
            {
                _nativeTelemetryMaxVelocityData.Clear();
                _nativeTelemetryAccelerationData.Clear();
                _nativeTelemetryBrakingData.Clear();
                _nativeTelemetryMaxCurveVelocitiesData.Clear();
            }
        }

        public void AddNextMaxVelocityMeasure(float elapsedTime, float velocityInKmph, float distance)
        {
            _nativeTelemetryMaxVelocityData.AddNextMeasure(elapsedTime, velocityInKmph, distance);
        }

        /// <summary>
        /// fakeRatio scales only the recorded time: with 0.5, a measure taken at 8 s is stored as 4
        /// s, while the other values pass through unchanged.
        /// </summary>
        public void AddNextAccelerationMeasure(float elapsedTime, float velocityInKmph, float powerInHp, float distance, float mass, float fakeRatio = 1f)
        {
            _nativeTelemetryAccelerationData.AddNextMeasure(elapsedTime * fakeRatio, velocityInKmph, powerInHp, distance, mass);
        }

        public void AddNextBrakingMeasure(float velocityInKmph, float distance)
        {
            _nativeTelemetryBrakingData.AddNextMeasure(velocityInKmph, distance);
        }

        public void AddNextMaxCurveVelocityMeasure(float curveRadius, float maxVelocityInKmph)
        {
            _nativeTelemetryMaxCurveVelocitiesData.AddNextMeasure(curveRadius, maxVelocityInKmph);
        }
    }
}
