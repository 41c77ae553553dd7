/*
 * Keeps the highest velocity passed to AddNextMeasure since Clear and the elapsed time of the
 * sample that first reached it.
 */
namespace Drasario.Vehicle.DOTS
{
    public struct NativeTelemetryMaxVelocityData
    {
        private float _elapsedTime;
        private float _velocityInKmph;

        private float _maxVelocityInKmph;
        private float _elapsedTimeToMaxVelocity;

        public float MaxVelocityInKmph => _maxVelocityInKmph;

        public float ElapsedTimeToMaxVelocity => _elapsedTimeToMaxVelocity;

        public void Clear()
        {
            _elapsedTime = 0.0f;
            _velocityInKmph = 0.0f;

            _maxVelocityInKmph = -1.0f;
            _elapsedTimeToMaxVelocity = 0.0f;
        }

        public void AddNextMeasure(
            float elapsedTime,
            float velocityInKmph,
            float distance)
        {
            _velocityInKmph = velocityInKmph;
            // The strict comparison keeps the earliest time for a repeated peak. The -1 set by
            // Clear lets the first sample become the maximum, even at rest.
            if (_maxVelocityInKmph < velocityInKmph)
            {
                _maxVelocityInKmph = velocityInKmph;
                _elapsedTimeToMaxVelocity = elapsedTime;
            }

            _elapsedTime = elapsedTime;
        }
    }
}
