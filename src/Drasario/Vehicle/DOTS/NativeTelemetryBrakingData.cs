/*
 * Measures stopping distances from a stream of velocity and distance samples: the distance reading
 * at which velocity first drops through 300, 200, 100 and 50 km/h and through the 60 mph constant.
 * Clear must run before sampling, because it seeds every result with the -1 that each test
 * requires. Each AddNextMeasure tests the new sample against the previous one held in the fields,
 * then stores it.
 */
using Drasario.Common;
using Drasario.DOTS;
using Unity.Mathematics;

namespace Drasario.Vehicle.DOTS
{
    public struct NativeTelemetryBrakingData
    {
        private float _velocityInKmph;
        private float _distanceAt300Kmph;
        private float _distanceAt200Kmph;
        private float _distanceAt100Kmph;
        private float _distanceAt50Kmph;

        private float _maxDistance;
        private float _distance;

        private float _distanceAt60Mph;

        public float DistanceAt300Kmph => _distanceAt300Kmph;
        public float DistanceAt200Kmph => _distanceAt200Kmph;
        public float DistanceAt100Kmph => _distanceAt100Kmph;
        public float DistanceAt50Kmph => _distanceAt50Kmph;

        public void Clear()
        {
            // Starting from 0 km/h means the first sample can never pass a "previous above the
            // mark" test; it only sets the starting speed and distance.
            _velocityInKmph = 0.0f;
            _distanceAt300Kmph = -1.0f;
            _distanceAt200Kmph = -1.0f;
            _distanceAt100Kmph = -1.0f;
            _distanceAt50Kmph = -1.0f;

            _maxDistance = -1.0f;
            _distance = -1.0f;

            _distanceAt60Mph = -1.0f;
        }

        /// <summary>
        /// A result is written once: when the previous speed is above the mark, the new one is at
        /// or below it, and the slot still holds -1. A drop from 320 to 180 km/h in one step
        /// records both the 300 and 200 results from that same pair. Rising back above a mark later
        /// changes nothing.
        /// </summary>
        public void AddNextMeasure(
            float velocityInKmph,
            float distance)
        {
            if (_velocityInKmph > 300.0f &&
                _distanceAt300Kmph == -1.0f &&
                velocityInKmph <= 300.0f)
            {
                // MathUtils.ClampedIntervalLerp gets the mark, the two velocities and the two
                // distance readings, and its result is stored as the distance for this mark.
                _distanceAt300Kmph = MathUtils.ClampedIntervalLerp(
                    300.0f,
                    _velocityInKmph,
                    velocityInKmph,
                    _distance,
                    distance);
            }

            if (_velocityInKmph > 200.0f &&
                _distanceAt200Kmph == -1.0f &&
                velocityInKmph <= 200.0f)
            {
                _distanceAt200Kmph = MathUtils.ClampedIntervalLerp(
                    200.0f,
                    _velocityInKmph,
                    velocityInKmph,
                    _distance,
                    distance);
            }

            if (_velocityInKmph > 100.0f &&
                _distanceAt100Kmph == -1.0f &&
                velocityInKmph <= 100.0f)
            {
                _distanceAt100Kmph = MathUtils.ClampedIntervalLerp(
                    100.0f,
                    _velocityInKmph,
                    velocityInKmph,
                    _distance,
                    distance);
            }

            if (_velocityInKmph > 50.0f &&
                _distanceAt50Kmph == -1.0f &&
                velocityInKmph <= 50.0f)
            {
                _distanceAt50Kmph = MathUtils.ClampedIntervalLerp(
                    50.0f,
                    _velocityInKmph,
                    velocityInKmph,
                    _distance,
                    distance);
            }

            if (_velocityInKmph > Constants.Us60MphInKmph &&
                _distanceAt60Mph == -1.0f &&
                velocityInKmph <= Constants.Us60MphInKmph)
            {
                _distanceAt60Mph = MathUtils.ClampedIntervalLerp(
                    Constants.Us60MphInKmph,
                    _velocityInKmph,
                    velocityInKmph,
                    _distance,
                    distance);
            }

            // Stored after every test, because the tests read these fields as the previous sample.
            _velocityInKmph = velocityInKmph;

            _maxDistance = math.max(_maxDistance, distance);
            _distance = distance;
        }
    }
}
