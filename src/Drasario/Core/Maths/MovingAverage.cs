using System.Collections.Generic;
using Drasario.Common;
using UnityEngine;

namespace Drasario.Core.Maths
{
    /// <summary>
    /// Keeps samples whose sum stays within the duration and reports the count divided by that sum.
    /// For frame durations this is frames per second; for example, 60 samples totalling 1 s give
    /// 60.
    /// </summary>
    public class MovingAverage
    {
        private float _duration = 1.0f;
        private float _mean;
        private float _totalTime;
        List<float> _samples;

        public float Mean => _mean;

        public MovingAverage(float duration)
        {
            _duration = duration;

            // Arrays are expensive to grow and shrink because they must reallocate a new array and copy all values into it.
            // Therefore, we allocate a sufficient default size depending on the duration of this MovingAverage.
            int defaultSize = Mathf.CeilToInt(duration) * 61; // Using VSync target frame rate of 61 (60hz + 1) to be safe
            _samples = new List<float>(defaultSize);
        }
        
        private MovingAverage() {}

        public void AddSample(float sample)
        {
            _totalTime += sample;
            _samples.Add(sample);

            // Samples are dropped oldest first. A single sample longer than the duration empties
            // the list and leaves the total at 0.
            while (_totalTime > _duration)
            {
                float dropped = _samples.RemoveFirst();
                _totalTime -= dropped;
            }

            _mean = _samples.Count / _totalTime;
        }

        public void Reset()
        {
            _mean = 0.0f;
            // Reset also puts the duration back to 1 s, whatever was passed to the constructor.
            _duration = 1.0f;
            _totalTime = 0.0f;
            _samples.Clear();
        }
    }
}
