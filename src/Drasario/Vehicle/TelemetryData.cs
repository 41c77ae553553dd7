/*
 * Keeps four Unity AnimationCurves of power, speed, speed change and distance, each keyed by
 * elapsed time. Derived recorders feed them through the protected Add, reset them with the
 * protected Clear and read them through the getters.
 */
using UnityEngine;

namespace Drasario.Vehicle
{
    public class TelemetryData
    {
        public AnimationCurve PowerInHpCurve => _powerInHpCurve;
        public AnimationCurve VelocityInKmphCurve => _velocityInKmphCurve;
        public AnimationCurve VelocityVariationCurve => _velocityVariationCurve;
        public AnimationCurve DistanceCurve => _distanceCurve;

        /// <summary>
        /// Each curve gets one key per Add call, with the elapsed time as the key's time.
        /// </summary>
        private AnimationCurve _powerInHpCurve = new AnimationCurve(),
            _velocityInKmphCurve = new AnimationCurve(),
            _velocityVariationCurve = new AnimationCurve(),
            _distanceCurve = new AnimationCurve();

        public TelemetryData() { }

        /// <summary>
        /// After this the curves are null, so any Add throws until Clear creates new ones.
        /// </summary>
        public void Destroy()
        {
            _powerInHpCurve = null;
            _velocityInKmphCurve = null;
            _velocityVariationCurve = null;
            _distanceCurve = null;
        }

        /// <summary>
        /// New curves are created rather than emptying the old ones, so any curve reference a
        /// caller already holds keeps the previous run's keys.
        /// </summary>
        protected void Clear()
        {
            _powerInHpCurve      = new AnimationCurve();
            _velocityInKmphCurve = new AnimationCurve();
            _velocityVariationCurve = new AnimationCurve();
            _distanceCurve          = new AnimationCurve();
        }

        protected void Add(
            float elapsedTime,
            float powerInHp,
            float velocityInKmph,
            float velocityVariation,
            float distance)
        {
            // AnimationCurve.AddKey does not add a key at a time the curve already has a key for,
            // so a repeated elapsed time leaves that curve unchanged.
            _powerInHpCurve.AddKey(elapsedTime, powerInHp);
            _velocityInKmphCurve.AddKey(elapsedTime, velocityInKmph);
            _velocityVariationCurve.AddKey(elapsedTime, velocityVariation);
            _distanceCurve.AddKey(elapsedTime, distance);
        }
    }
}
