/*
 * Stores per-frame values with their frame durations in a ring buffer sized for 60 frames per
 * second over the scan range. The mean averages the latest values covering that time.
 */
using System;

namespace Drasario.Common {
    /// <summary>
    /// Ring buffer that computes its mean each time a value is pushed.
    /// </summary>
    public class TimeRangeMean : RingBufferInternals.RingBuffer<TimeRangeMean.ValuePerFrame> {
        private const float MAX_FRAMES_PER_SECOND = 60;
        private float _scanTimeRange;

        //------------------------------------------------------
        // Structures
        //------------------------------------------------------

        public struct ValuePerFrame {
            public float _value;
            public float _deltaTime;

            public ValuePerFrame(float value, float deltaTime) {
                _value = value;
                _deltaTime = deltaTime;
            }
        }

        //------------------------------------------------------
        // Constructor
        //------------------------------------------------------

        public TimeRangeMean(float scanTimeRange) : base((int)(scanTimeRange * MAX_FRAMES_PER_SECOND)) {
            this._scanTimeRange = scanTimeRange;
        }

        //------------------------------------------------------
        // Mean method
        //------------------------------------------------------

        protected override float ComputeMean() {
            float totalTime = 0.0f;

            float sum = 0.0f;
            int index = BufferIndex;
            int iterationCount = 0;
            // Walks backward from the slot before BufferIndex, wrapping to the end, until the
            // summed delta times reach the range or the walk returns to BufferIndex. The visited
            // values are averaged by count, not weighted by time.
            do {
                index--;
                if (index < 0)
                    index = Length - 1;

                sum += Buffer[index]._value;
                totalTime += Buffer[index]._deltaTime;
                iterationCount++;
            } while (totalTime < _scanTimeRange && index != BufferIndex);
            sum /= iterationCount;

            return sum;
        }

        /// <summary>
        /// Only values and Mean are overwritten; stored delta times stay as they were.
        /// </summary>
        public void Reset(float value) {
            for (int i = 0; i < Length; ++i)
                Buffer[i]._value = value;
            Mean = value;
        }
    }
} //end of namespace Drasario.Common
