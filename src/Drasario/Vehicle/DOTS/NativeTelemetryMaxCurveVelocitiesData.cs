/*
 * Records the velocity at three fixed curve radii from a sweep of radius and max-velocity samples
 * given in rising radius order. Each AddNextMeasure checks whether the step from the stored
 * previous sample to the new one passes a threshold radius and, if so, derives that radius's
 * velocity from the two samples. SetMaxCurveVelocities writes the three values directly instead.
 */
using Drasario.DOTS;

namespace Drasario.Vehicle.DOTS
{
    public struct NativeTelemetryMaxCurveVelocitiesData
    {
        /// <summary>
        /// Previous sample; the constructor starts it at radius 0 and velocity 0.
        /// </summary>
        private NativeMaxCurveVelocityData _curve;
        private NativeMaxCurveVelocityData _sharpCurve;
        private NativeMaxCurveVelocityData _mediumCurve;
        private NativeMaxCurveVelocityData _wideCurve;

        public NativeMaxCurveVelocityData SharpCurve => _sharpCurve;
        public NativeMaxCurveVelocityData MediumCurve => _mediumCurve;
        public NativeMaxCurveVelocityData WideCurve => _wideCurve;

        /// <summary>
        /// Use this constructor: a default struct has MaxVelocity 0 rather than the -1 that
        /// AddNextMeasure requires, so it would record nothing.
        /// </summary>
        public NativeTelemetryMaxCurveVelocitiesData(
            float sharpCurveRadius,
            float mediumCurveRadius,
            float wideCurveRadius)
        {
            _curve = new NativeMaxCurveVelocityData
            {
                CurveRadius = 0.0f,
                MaxVelocity = 0.0f
            };

            _sharpCurve.CurveRadius = sharpCurveRadius;
            _sharpCurve.MaxVelocity = -1.0f;

            _mediumCurve.CurveRadius = mediumCurveRadius;
            _mediumCurve.MaxVelocity = -1.0f;

            _wideCurve.CurveRadius = wideCurveRadius;
            _wideCurve.MaxVelocity = -1.0f;
        }

        /// <summary>
        /// A threshold fires once, when the previous radius is below it and the new one is at or
        /// above it. With radii 20, 50 and 100, samples at 10 then 60 fill both the 20 and 50
        /// entries from that same pair. A radius that later shrinks and grows again records nothing
        /// new.
        /// </summary>
        public void AddNextMeasure(
            float curveRadius,
            float maxVelocityInKmph)
        {
            if (curveRadius >= _sharpCurve.CurveRadius &&
                _sharpCurve.MaxVelocity == -1.0f &&
                _curve.CurveRadius < _sharpCurve.CurveRadius)
            {
                _sharpCurve.MaxVelocity = MathUtils.ClampedIntervalLerp(
                    _sharpCurve.CurveRadius,
                    _curve.CurveRadius,
                    curveRadius,
                    _curve.MaxVelocity,
                    maxVelocityInKmph);
            }

            if (curveRadius >= _mediumCurve.CurveRadius &&
                _mediumCurve.MaxVelocity == -1.0f &&
                _curve.CurveRadius < _mediumCurve.CurveRadius)
            {
                _mediumCurve.MaxVelocity = MathUtils.ClampedIntervalLerp(
                    _mediumCurve.CurveRadius,
                    _curve.CurveRadius,
                    curveRadius,
                    _curve.MaxVelocity,
                    maxVelocityInKmph);
            }

            if (curveRadius >= _wideCurve.CurveRadius &&
                _wideCurve.MaxVelocity == -1.0f &&
                _curve.CurveRadius < _wideCurve.CurveRadius)
            {
                _wideCurve.MaxVelocity = MathUtils.ClampedIntervalLerp(
                    _wideCurve.CurveRadius,
                    _curve.CurveRadius,
                    curveRadius,
                    _curve.MaxVelocity,
                    maxVelocityInKmph);
            }

            _curve.CurveRadius = curveRadius;
            _curve.MaxVelocity = maxVelocityInKmph;
        }

        public void SetMaxCurveVelocities(
            float sharpCurveVelocity,
            float mediumCurveVelocity,
            float wideCurveVelocity)
        {
            _sharpCurve.MaxVelocity = sharpCurveVelocity;
            _mediumCurve.MaxVelocity = mediumCurveVelocity;
            _wideCurve.MaxVelocity = wideCurveVelocity;
        }

        /// <summary>
        /// Only the three results are reset; the previous sample is kept, so the first sample after
        /// Clear is compared with the last one given before it.
        /// </summary>
        public void Clear()
        {
            _sharpCurve.MaxVelocity =
                _mediumCurve.MaxVelocity =
                _wideCurve.MaxVelocity = -1.0f;
        }
    }
}
