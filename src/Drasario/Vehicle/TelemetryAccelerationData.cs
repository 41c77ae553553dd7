/*
 * Records an acceleration run sample by sample and works out the times at which it first reached
 * set speeds and distances. Each Add passes the sample to the base curves, then compares it with
 * the previous sample held in fields, records any threshold crossed for the first time, and
 * finally stores the sample as the new previous one. Every milestone is -1 until it is crossed and
 * is recorded only once per run. Clear resets everything for a new run.
 */
using System;
using Drasario.Common;
using UnityEngine;

namespace Drasario.Vehicle
{
    public class TelemetryAccelerationData : TelemetryData
    {
        /// <summary>
        /// Together with _velocityInKmph and _distance, this holds the previous sample, which Add
        /// needs in order to spot a threshold crossed between two samples.
        /// </summary>
        private float _elapsedTime;
        private float _velocityInKmph;

        private float _elapsedTimeToMaxVelocity;

        /// <summary>
        /// Rounds to two decimals: 3.456 becomes 345.6, then 346, then 3.46. An unset value of -1
        /// comes back as -1.
        /// </summary>
        public float TimeTo100Kmph => Mathf.Round(_timeTo100Kmph * 100f) / 100f;
        public float TimeTo150Kmph => Mathf.Round(_timeTo150Kmph * 100f) / 100f;
        public float TimeTo200Kmph => Mathf.Round(_timeTo200Kmph * 100f) / 100f;
        public float TimeTo250Kmph => Mathf.Round(_timeTo250Kmph * 100f) / 100f;
        public float TimeTo300Kmph => Mathf.Round(_timeTo300Kmph * 100f) / 100f;
        public float TimeTo350Kmph => Mathf.Round(_timeTo350Kmph * 100f) / 100f;
        public float TimeTo400Kmph => Mathf.Round(_timeTo400Kmph * 100f) / 100f;

        [HideInInspector]
        public float MaxVelocity
        {
            // The stored value is in km/h, and the getter converts it to m/s with
            // Constants.KmphToMps.
            get => _maxVelocityInKmph * Constants.KmphToMps;
            private set => _maxVelocityInKmph = Mathf.Max(0f, value) * Constants.MpsToKmph;
        }

        public float MaxVelocityInKmph => Mathf.Round(_maxVelocityInKmph * 100f) / 100f;
        /// <summary>
        /// This is the time from the sample that set the top speed to the latest sample. For
        /// example, a top speed at 12 s with the last sample at 15 s gives 3.
        /// </summary>
        public float ElapsedTimeSinceMaxVelocity => _elapsedTime - _elapsedTimeToMaxVelocity;

        public float TimeTo250m => Mathf.Round(_timeTo250m * 100f) / 100f;
        public float TimeTo400m => Mathf.Round(_timeTo400m * 100f) / 100f;
        public float TimeTo1Km => Mathf.Round(_timeTo1Km * 100f) / 100f;

        public float TimeTo60Mph => Mathf.Round(_timeTo60Mph * 100f) / 100f;
        public float TimeToQuarterMile => Mathf.Round(_timeToQuarterMile * 100f) / 100f;


        /// <summary>
        /// -1 means not reached yet. Add tests for it before recording, so each time is written
        /// once until Clear.
        /// </summary>
        private float _timeTo100Kmph = -1f,
            _timeTo150Kmph = -1f,
            _timeTo200Kmph = -1f,
            _timeTo250Kmph = -1f,
            _timeTo300Kmph = -1f,
            _timeTo350Kmph = -1f,
            _timeTo400Kmph = -1f;

        /// <summary>
        /// Starting at -1 means the first Add with any speed of zero or more sets the top speed.
        /// </summary>
        private float _maxVelocityInKmph = -1f;

        private float _timeTo250m = -1f,
            _timeTo400m = -1f,
            _timeTo1Km = -1f,
            _distance = -1f;

        private float _timeTo60Mph = -1f, _timeToQuarterMile = -1f;

        public TelemetryAccelerationData() { }

        /// <summary>
        /// This hides the protected base Clear and calls it, so the curves and every milestone are
        /// reset together. The previous speed and time go back to 0, and the previous distance goes
        /// back to -1.
        /// </summary>
        public new void Clear()
        {
            base.Clear    ();
            _elapsedTime  = 0f;
            _velocityInKmph  = 0f;
            _timeTo100Kmph = -1f;
            _timeTo150Kmph = -1f;
            _timeTo200Kmph = -1f;
            _timeTo250Kmph = -1f;
            _timeTo300Kmph = -1f;
            _timeTo350Kmph = -1f;
            _timeTo400Kmph = -1f;

            _maxVelocityInKmph        = -1f;
            _elapsedTimeToMaxVelocity = 0f;

            _timeTo250m = -1f;
            _timeTo400m = -1f;
            _timeTo1Km  = -1f;
            _distance   = -1f;

            _timeTo60Mph    = -1f;
            _timeToQuarterMile = -1f;
        }

        /// <summary>
        /// This hides the protected base Add. The speed checks must run before _velocityInKmph is
        /// overwritten, and the distance checks before _elapsedTime is overwritten, because both
        /// use the previous sample's values.
        /// </summary>
        public new void Add(
            float elapsedTime,
            float powerInHp,
            float velocityInKmph,
            float velocityVariation,
            float distance)
        {
            base.Add(elapsedTime, powerInHp, velocityInKmph, velocityVariation, distance);

            // A crossing needs the previous speed below 100 and the current speed at or above it,
            // with the milestone still unset. The Epsilon comparison checks whether the value is
            // still -1.
            if (velocityInKmph >= 100f
                && Math.Abs(_timeTo100Kmph - (-1f)) < Mathf.Epsilon
                && _velocityInKmph < 100f)
            {
                // Utils.ClampedIntervalLerp receives the threshold, the two bracketing speeds and
                // the two bracketing times, so the crossing time can fall between the two samples.
                _timeTo100Kmph = Utils.ClampedIntervalLerp(100f, _velocityInKmph, velocityInKmph,
                    _elapsedTime,
                    elapsedTime);
            }

            if (velocityInKmph >= 150f
                && Math.Abs(_timeTo150Kmph - (-1f)) < Mathf.Epsilon
                && _velocityInKmph < 150f)
            {
                _timeTo150Kmph = Utils.ClampedIntervalLerp(150f, _velocityInKmph, velocityInKmph,
                    _elapsedTime,
                    elapsedTime);
            }

            if (velocityInKmph >= 200f
                && Math.Abs(_timeTo200Kmph - (-1f)) < Mathf.Epsilon
                && _velocityInKmph < 200f)
            {
                _timeTo200Kmph =
                    Utils.ClampedIntervalLerp(200f, _velocityInKmph, velocityInKmph,
                        _elapsedTime,
                        elapsedTime);
            }

            if (velocityInKmph >= 250f
                && Math.Abs(_timeTo250Kmph - (-1f)) < Mathf.Epsilon
                && _velocityInKmph < 250f)
            {
                _timeTo250Kmph =
                    Utils.ClampedIntervalLerp(250f, _velocityInKmph, velocityInKmph,
                        _elapsedTime,
                        elapsedTime);
            }

            if (velocityInKmph >= 300f
                && Math.Abs(_timeTo300Kmph - (-1f)) < Mathf.Epsilon
                && _velocityInKmph < 300f)
            {
                _timeTo300Kmph =
                    Utils.ClampedIntervalLerp(300f, _velocityInKmph, velocityInKmph,
                        _elapsedTime,
                        elapsedTime);
            }

            if (velocityInKmph >= 350f
                && Math.Abs(_timeTo350Kmph - (-1f)) < Mathf.Epsilon
                && _velocityInKmph < 350f)
            {
                _timeTo350Kmph =
                    Utils.ClampedIntervalLerp(350f, _velocityInKmph, velocityInKmph,
                        _elapsedTime,
                        elapsedTime);
            }

            if (velocityInKmph >= 400f
                && Math.Abs(_timeTo400Kmph - (-1f)) < Mathf.Epsilon
                && _velocityInKmph < 400f)
            {
                _timeTo400Kmph =
                    Utils.ClampedIntervalLerp(400f, _velocityInKmph, velocityInKmph,
                        _elapsedTime,
                        elapsedTime);
            }

            // Same pattern as the km/h thresholds, using the Constants.Us60MphInKmph threshold.
            if (_velocityInKmph < Constants.Us60MphInKmph
                && velocityInKmph >= Constants.Us60MphInKmph
                && Math.Abs(_timeTo60Mph - (-1f)) < Mathf.Epsilon)
            {
                _timeTo60Mph =
                    Utils.ClampedIntervalLerp(Constants.Us60MphInKmph, _velocityInKmph, velocityInKmph,
                        _elapsedTime,
                        elapsedTime);
            }

            // From here on, the current speed becomes the previous speed for the next call.
            _velocityInKmph = velocityInKmph;

            // The strict less-than keeps the earliest time when a later sample only equals the top
            // speed.
            if (_maxVelocityInKmph < velocityInKmph)
            {
                _maxVelocityInKmph        = velocityInKmph;
                _elapsedTimeToMaxVelocity = elapsedTime;
            }

            // Distance milestones use the previous distance and the previous time, which has not
            // been updated yet at this point.
            if (distance >= 250f
                && Math.Abs(_timeTo250m - (-1f)) < Mathf.Epsilon
                && _distance < 250f)
            {
                _timeTo250m = Utils.ClampedIntervalLerp(250f, _distance, distance,
                    _elapsedTime,
                    elapsedTime);
            }

            if (distance >= 400f
                && Math.Abs(_timeTo400m - (-1f)) < Mathf.Epsilon
                && _distance < 400f)
            {
                _timeTo400m = Utils.ClampedIntervalLerp(400f, _distance, distance,
                    _elapsedTime,
                    elapsedTime);
            }

            if (distance >= 1000f
                && Math.Abs(_timeTo1Km - (-1f)) < Mathf.Epsilon
                && _distance < 1000f)
            {
                _timeTo1Km = Utils.ClampedIntervalLerp(1000f, _distance, distance,
                    _elapsedTime,
                    elapsedTime);
            }

            // Same pattern using Constants.Mile_4.
            if (_distance < Constants.Mile_4 && distance >= Constants.Mile_4
                                             && Math.Abs(_timeToQuarterMile - (-1f)) < Mathf.Epsilon)
            {
                _timeToQuarterMile =
                    Utils.ClampedIntervalLerp(Constants.Mile_4, _distance,
                        distance, _elapsedTime,
                        elapsedTime);
            }

            _distance    = distance;
            // The time is updated last because every distance crossing above needs the previous
            // sample's time.
            _elapsedTime = elapsedTime;
        }
    }
}
