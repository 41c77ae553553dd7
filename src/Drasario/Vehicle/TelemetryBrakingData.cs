/*
 * Records a braking run sample by sample and measures how far the vehicle travels from certain
 * speeds to the end of the run. Each Add passes the sample to the base curves, then looks for
 * downward crossings of set speeds between the previous and current sample. It stores the distance
 * at which each speed was first crossed and keeps the largest distance seen. The public getters
 * subtract each crossing distance from that largest distance and round to two decimals, or return
 * -1 for a speed never crossed.
 */
using System;
using Drasario.Common;
using UnityEngine;

namespace Drasario.Vehicle
{
    public class TelemetryBrakingData : TelemetryData
    {
        /// <summary>
        /// The previous speed starts at 0, so the first sample after construction or Clear can
        /// never register a crossing.
        /// </summary>
        private float _velocityInKmph;

        /// <summary>
        /// Example: if 300 km/h was crossed at 40 m and the largest distance recorded is 75 m, this
        /// returns 35.
        /// </summary>
        public float DistanceFrom300Kmph =>
            Math.Abs(_distanceAt300Kmph - (-1f)) < Mathf.Epsilon
                ? -1f
                : Mathf.Round((_maxDistance - _distanceAt300Kmph) * 100f) / 100f;

        public float DistanceFrom200Kmph =>
            Math.Abs(_distanceAt200Kmph - (-1f)) < Mathf.Epsilon
                ? -1f
                : Mathf.Round((_maxDistance - _distanceAt200Kmph) * 100f) / 100f;

        public float DistanceFrom100Kmph =>
            Math.Abs(_distanceAt100Kmph - (-1f)) < Mathf.Epsilon
                ? -1f
                : Mathf.Round((_maxDistance - _distanceAt100Kmph) * 100f) / 100f;

        public float DistanceFrom50Kmph =>
            Math.Abs(_distanceAt50Kmph - (-1f)) < Mathf.Epsilon
                ? -1f
                : Mathf.Round((_maxDistance - _distanceAt50Kmph) * 100f) / 100f;

        public float DistanceFrom60Mph => Math.Abs(_distanceAt60Mph - (-1f)) < Mathf.Epsilon
            ? -1f
            : Mathf.Round((_maxDistance - _distanceAt60Mph) * 100f) / 100f;

        private float _distanceAt300Kmph = -1f,
            _distanceAt200Kmph       = -1f,
            _distanceAt100Kmph       = -1f,
            _distanceAt50Kmph        = -1f;

        private float _maxDistance    = -1f,
            _distance    = -1f;
        

        public TelemetryBrakingData() { }

        /// <summary>
        /// This hides the protected base Clear and resets every crossing, including the 60 mph one.
        /// </summary>
        public new void Clear()
        {
            base.Clear  ();
            _velocityInKmph = 0f;

            _distanceAt300Kmph = -1f;
            _distanceAt200Kmph = -1f;
            _distanceAt100Kmph = -1f;
            _distanceAt50Kmph  = -1f;

            _maxDistance = -1f;
            _distance    = -1f;
            _distanceAt60Mph    = -1f;
        }
        private float _distanceAt60Mph    = -1f;
        
        /// <summary>
        /// Crossings are downward: the previous speed must be above the threshold and the current
        /// speed at or below it. The previous values are overwritten only after every check.
        /// </summary>
        public new void Add(
            float elapsedTime,
            float powerInHp,
            float velocityInKmph,
            float velocityVariation,
            float distance)
        {
            base.Add(elapsedTime, powerInHp, velocityInKmph, velocityVariation, distance);

            if (_velocityInKmph > 300f && Math.Abs(_distanceAt300Kmph - (-1f)) < Mathf.Epsilon
                                       && velocityInKmph <= 300f)
            {
                // Utils.ClampedIntervalLerp receives the threshold, the two bracketing speeds and
                // the two bracketing distances, so the crossing distance can fall between the two
                // samples.
                _distanceAt300Kmph =
                    Utils.ClampedIntervalLerp(300f, _velocityInKmph, velocityInKmph, _distance, distance);
            }

            if (_velocityInKmph > 200f && Math.Abs(_distanceAt200Kmph - (-1f)) < Mathf.Epsilon
                                       && velocityInKmph <= 200f)
            {
                _distanceAt200Kmph =
                    Utils.ClampedIntervalLerp(200f, _velocityInKmph, velocityInKmph, _distance, distance);
            }

            if (_velocityInKmph > 100f && Math.Abs(_distanceAt100Kmph - (-1f)) < Mathf.Epsilon
                                       && velocityInKmph <= 100f)
            {
                _distanceAt100Kmph =
                    Utils.ClampedIntervalLerp(100f, _velocityInKmph, velocityInKmph, _distance, distance);
            }

            if (_velocityInKmph > 50f && Math.Abs(_distanceAt50Kmph - (-1f)) < Mathf.Epsilon
                                      && velocityInKmph <= 50f)
            {
                _distanceAt50Kmph = Utils.ClampedIntervalLerp(50f, _velocityInKmph, velocityInKmph, _distance,
                    distance);
            }
            
            // Same downward test, using the Constants.Us60MphInKmph threshold.
            if (_velocityInKmph > Constants.Us60MphInKmph
                && Math.Abs(_distanceAt60Mph - (-1f)) < Mathf.Epsilon && velocityInKmph <= Constants.Us60MphInKmph)
            {
                _distanceAt60Mph = Utils.ClampedIntervalLerp(Constants.Us60MphInKmph, _velocityInKmph, velocityInKmph, _distance,
                    distance);
            }


            _velocityInKmph = velocityInKmph;
            // Using Mathf.Max keeps the largest distance seen even if a later sample reports less.
            _maxDistance    = Mathf.Max(_maxDistance, distance);
            _distance       = distance;
        }
    }
}
