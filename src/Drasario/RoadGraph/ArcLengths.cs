/*
 * Approximates the length of a cubic Bezier by sampling it at evenly spaced t values and storing
 * the running sum of chord lengths at each sample. GetLinearTime inverts that table, turning a
 * distance along the curve into the t where that distance is reached, which gives constant-speed
 * movement. The table is filled once in the constructor and never changed afterwards.
 */
using UnityEngine;

namespace Drasario.RoadGraph
{
    public class ArcLengths
    {
        private float[] _lengths;
        private float _length;

        public float Length { get { return _length; } }

        public ArcLengths(CubicBezier bezier, int resolution = 100)
        {
            float[] lengths = new float[resolution];
            float length = 0;

            int resolutionCount = lengths.Length;
            // Resolution must be at least 2, because the step divides by resolution minus one;
            // with 100 samples the step is 1/99 and the last sample falls at t = 1.
            float delta = 1.0f / (resolutionCount - 1);

            Vector3 lastPosition = bezier.GetPosition(0);
            lengths[0] = 0;

            for (int i = 1; i < resolutionCount; i++)
            {
                float t = i * delta;
                Vector3 position = bezier.GetPosition(t);

                length += (position - lastPosition).magnitude;
                lengths[i] = length;

                lastPosition = position;
            }

            _lengths = lengths;
            _length = length;
        }

        // Retruns Arc specific LinearT, not Path specific
        public float GetLinearTime(float distance)
        {
            int startIndex = 0;
            int endIndex = 0;
            int count = _lengths.Length;
            int lastIndex = count - 1;
            float arcDistance = 0;

            // Binary search for the first sample whose cumulative length is not below distance;
            // the last midpoint probed is left in startIndex and arcDistance.
            while (endIndex < lastIndex)
            {
                startIndex = (endIndex + lastIndex) / 2;
                arcDistance = _lengths[startIndex];

                if (arcDistance < distance)
                {
                    endIndex = startIndex + 1;
                }
                else
                {
                    lastIndex = startIndex;
                }
            }

            // If the last probe overshot, step back one sample so that samples startIndex and
            // startIndex+1 bracket distance, then interpolate between them. Example: table 0,1,2,3
            // and distance 1.5 probe index 1, then index 2, step back to 1, arcT = 0.5, and the
            // result is 1.5 * 1/3 = 0.5.
            if (arcDistance > distance)
            {
                startIndex--;
            }

            float start = _lengths[startIndex];
            float end = _lengths[startIndex + 1];

            float arcT = (distance - start) / (end - start);
            float delta = 1.0f / (count - 1);

            return (startIndex + arcT) * delta;
        }
    }
}
