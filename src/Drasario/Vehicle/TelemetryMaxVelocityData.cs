/*
 * Records a run sample by sample, keeping only the top speed and the time it was reached on top of
 * the base curves. Clear resets the top speed to -1, so the first Add afterwards always sets it.
 */
using Drasario.Common;
using UnityEngine;

namespace Drasario.Vehicle
{
    public class TelemetryMaxVelocityData : TelemetryData
    {
        private float _elapsedTime;
        private float _velocityInKmph;

        private float _elapsedTimeToMaxVelocity;

        [HideInInspector]
        public float MaxVelocity
        {
            // The top speed is stored in km/h and returned in m/s.
            get => _maxVelocityInKmph * Constants.KmphToMps;
            private set => _maxVelocityInKmph = Mathf.Max(0f, value) * Constants.MpsToKmph;
        }

        public float MaxVelocityInKmph => Mathf.Round(_maxVelocityInKmph * 100f) / 100f;

        /// <summary>
        /// For example, a top speed reached at 8 s with the latest sample at 20 s gives 12.
        /// </summary>
        public float ElapsedTimeSinceMaxVelocity => _elapsedTime - _elapsedTimeToMaxVelocity;

        private float _maxVelocityInKmph = -1f;

        public TelemetryMaxVelocityData() { }

        /// <summary>
        /// This hides the protected base Clear and resets both the curves and the top-speed state.
        /// </summary>
        public new void Clear()
        {
            base.Clear();
            _elapsedTime    = 0f;
            _velocityInKmph = 0f;

            _maxVelocityInKmph        = -1f;
            _elapsedTimeToMaxVelocity = 0f;
        }

        public new void Add(
            float elapsedTime,
            float powerInHp,
            float velocityInKmph,
            float velocityVariation,
            float distance)
        {
            base.Add(elapsedTime, powerInHp, velocityInKmph, velocityVariation, distance);

            _velocityInKmph = velocityInKmph;

            // Because the comparison is strict, a later sample that only equals the top speed
            // leaves its time unchanged.
            if (_maxVelocityInKmph < velocityInKmph)
            {
                _maxVelocityInKmph        = velocityInKmph;
                _elapsedTimeToMaxVelocity = elapsedTime;
            }

            _elapsedTime = elapsedTime;
        }
    }
}
