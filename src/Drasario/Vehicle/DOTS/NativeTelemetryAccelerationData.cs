/*
 * Turns a time-ordered stream of samples into acceleration benchmarks: when velocity first crosses
 * each km/h mark and the 60 mph constant, when distance first crosses 250 m, 400 m, 1 km and the
 * Constants.Mile_4 mark, and the peak velocity and power. Each AddNextMeasure compares the new
 * sample with the previous one kept in the private fields, then stores it. Clear must run first,
 * because every crossing test requires its slot to hold -1 and a default struct holds 0.
 */
using Drasario.Common;
using Drasario.DOTS;
using Unity.Mathematics;

namespace Drasario.Vehicle.DOTS
{
    public struct NativeTelemetryAccelerationData
    {
        /// <summary>
        /// Previous sample; each crossing is resolved between these values and the incoming ones.
        /// </summary>
        private float _elapsedTime;
        private float _velocityInKmph;

        /// <summary>
        /// A value of -1 means the mark has not been crossed since Clear.
        /// </summary>
        private float _timeTo100Kmph;
        private float _timeTo150Kmph;
        private float _timeTo200Kmph;
        private float _timeTo250Kmph;
        private float _timeTo300Kmph;
        private float _timeTo350Kmph;
        private float _timeTo400Kmph;

        private float _maxVelocityInKmph;
        private float _elapsedTimeToMaxVelocity;

        private float _timeTo250m;
        private float _timeTo400m;
        private float _timeTo1Km;

        /// <summary>
        /// Starts at -1 after Clear, so a first sample at 0 m still counts as below every distance
        /// mark.
        /// </summary>
        private float _distance;

        private float _maxPowerInHp;
        private float _maxSpecificPowerInHp;

        private float _timeTo60Mph;
        private float _timeToQuarterMile;

        public float TimeTo100Kmph => _timeTo100Kmph;
        public float TimeTo150Kmph => _timeTo150Kmph;
        public float TimeTo200Kmph => _timeTo200Kmph;
        public float TimeTo250Kmph => _timeTo250Kmph;
        public float TimeTo300Kmph => _timeTo300Kmph;
        public float TimeTo350Kmph => _timeTo350Kmph;
        public float TimeTo400Kmph => _timeTo400Kmph;

        public float TimeTo250m => _timeTo250m;
        public float TimeTo400m => _timeTo400m;
        public float TimeTo1Km => _timeTo1Km;

        public float MaxPowerInHp => _maxPowerInHp;
        public float MaxSpecificPowerInHp => _maxSpecificPowerInHp;

        public void Clear()
        {
            // The previous sample starts at time 0 and at rest, so if the first sample is already
            // past a mark, its crossing is derived from that starting point.
            _elapsedTime = 0.0f;
            _velocityInKmph = 0.0f;

            _timeTo100Kmph = -1.0f;
            _timeTo150Kmph = -1.0f;
            _timeTo200Kmph = -1.0f;
            _timeTo250Kmph = -1.0f;
            _timeTo300Kmph = -1.0f;
            _timeTo350Kmph = -1.0f;
            _timeTo400Kmph = -1.0f;

            _maxVelocityInKmph = -1.0f;
            _elapsedTimeToMaxVelocity = 0;

            _timeTo250m = -1.0f;
            _timeTo400m = -1.0f;
            _timeTo1Km = -1.0f;

            _distance = -1.0f;

            _maxPowerInHp = -1.0f;
            _maxSpecificPowerInHp = -1.0f;

            _timeTo60Mph = -1.0f;
            _timeToQuarterMile = -1.0f;
        }

        /// <summary>
        /// Each block fires once: the previous value is below the mark, the new value is at or
        /// above it, and the slot still holds -1. A jump from 90 to 160 km/h sets both the 100 and
        /// 150 results from the same sample pair. Falling below a mark and rising again records
        /// nothing.
        /// </summary>
        public void AddNextMeasure(
            float elapsedTime,
            float velocityInKmph,
            float powerInHp,
            float distance,
            float mass)
        {            
            if (velocityInKmph >= 100.0f && _timeTo100Kmph == -1.0f && _velocityInKmph < 100.0f)
            {
                // MathUtils.ClampedIntervalLerp receives the mark, the previous and current
                // velocities and the previous and current times, and its result is stored as the
                // crossing time.
                _timeTo100Kmph = MathUtils.ClampedIntervalLerp(
                    100.0f,
                    _velocityInKmph,
                    velocityInKmph,
                    _elapsedTime,
                    elapsedTime);
            }

            if (velocityInKmph >= 150.0f && _timeTo150Kmph == -1.0f && _velocityInKmph < 150.0f)
            {
                _timeTo150Kmph = MathUtils.ClampedIntervalLerp(
                    150.0f,
                    _velocityInKmph,
                    velocityInKmph,
                    _elapsedTime,
                    elapsedTime);
            }

            if (velocityInKmph >= 200.0f && _timeTo200Kmph == -1.0f && _velocityInKmph < 200.0f)
            {
                _timeTo200Kmph = MathUtils.ClampedIntervalLerp(
                    200.0f,
                    _velocityInKmph,
                    velocityInKmph,
                    _elapsedTime,
                    elapsedTime);
            }

            if (velocityInKmph >= 250.0f && _timeTo250Kmph == -1.0f && _velocityInKmph < 250.0f)
            {
                _timeTo250Kmph = MathUtils.ClampedIntervalLerp(
                    250.0f,
                    _velocityInKmph,
                    velocityInKmph,
                    _elapsedTime,
                    elapsedTime);
            }

            if (velocityInKmph >= 300.0f && _timeTo300Kmph == -1.0f && _velocityInKmph < 300.0f)
            {
                _timeTo300Kmph = MathUtils.ClampedIntervalLerp(
                    300.0f,
                    _velocityInKmph,
                    velocityInKmph,
                    _elapsedTime,
                    elapsedTime);
            }

            if (velocityInKmph >= 350.0f && _timeTo350Kmph == -1.0f && _velocityInKmph < 350.0f)
            {
                _timeTo350Kmph = MathUtils.ClampedIntervalLerp(
                    350.0f,
                    _velocityInKmph,
                    velocityInKmph,
                    _elapsedTime,
                    elapsedTime);
            }

            if (velocityInKmph >= 400.0f && _timeTo400Kmph == -1.0f && _velocityInKmph < 400.0f)
            {
                _timeTo400Kmph = MathUtils.ClampedIntervalLerp(
                    400.0f,
                    _velocityInKmph,
                    velocityInKmph,
                    _elapsedTime,
                    elapsedTime);
            }

            if (_velocityInKmph < Constants.Us60MphInKmph &&
                velocityInKmph >= Constants.Us60MphInKmph &&
                _timeTo60Mph == -1.0f)
            {
                _timeTo60Mph = MathUtils.ClampedIntervalLerp(
                    Constants.Us60MphInKmph,
                    _velocityInKmph,
                    velocityInKmph,
                    _elapsedTime,
                    elapsedTime);
            }

            // Written only after all velocity tests, because they read this field as the previous
            // velocity.
            _velocityInKmph = velocityInKmph;
            // Strictly greater, so an equal later peak keeps the earlier time.
            if (_maxVelocityInKmph < velocityInKmph)
            {
                _maxVelocityInKmph = velocityInKmph;
                _elapsedTimeToMaxVelocity = elapsedTime;
            }

            // Distance marks use the same once-only test, with the time resolved from the previous
            // and current distances.
            if (distance >= 250.0f && _timeTo250m == -1.0f && _distance < 250.0f)
            {
                _timeTo250m = MathUtils.ClampedIntervalLerp(
                    250.0f,
                    _distance,
                    distance,
                    _elapsedTime,
                    elapsedTime);
            }

            if (distance >= 400.0f && _timeTo400m == -1.0f && _distance < 400.0f)
            {
                _timeTo400m = MathUtils.ClampedIntervalLerp(
                    400.0f,
                    _distance,
                    distance,
                    _elapsedTime,
                    elapsedTime);
            }

            if (distance >= 1000.0f && _timeTo1Km == -1.0f && _distance < 1000.0f)
            {
                _timeTo1Km = MathUtils.ClampedIntervalLerp(
                    1000.0f,
                    _distance,
                    distance,
                    _elapsedTime,
                    elapsedTime);
            }

            if (_distance < Constants.Mile_4 &&
                distance >= Constants.Mile_4 &&
                _timeToQuarterMile == -1.0f)
            {
                _timeToQuarterMile = MathUtils.ClampedIntervalLerp(
                    Constants.Mile_4,
                    _distance,
                    distance,
                    _elapsedTime,
                    elapsedTime);
            }

            _distance = distance;

            // Running peak power; any non-negative first value replaces the -1 start.
            _maxPowerInHp = math.max(_maxPowerInHp, powerInHp);
            // Recomputed on each call from the peak and the mass passed now; a mass of 0 gives a
            // non-finite float.
            _maxSpecificPowerInHp = _maxPowerInHp / mass;

            // Written last because both the velocity and the distance tests use the old time as
            // the start of their interval; storing it earlier would collapse each interval to the
            // new time alone.
            _elapsedTime = elapsedTime;
        }
    }
}
