using System;

namespace Drasario.Common {
    /// <summary>
    /// Ring buffer that computes its mean each time a value is pushed.
    /// </summary>
    public class FloatRingBuffer : RingBufferInternals.RingBuffer<float> {
        public FloatRingBuffer(int length) : base(length) { }

        protected override float ComputeMean() {
            float sum = 0.0f;
            int filledCells = FilledCells;
            // Before the buffer fills, only filled cells are averaged; zero filled cells gives a
            // NaN result.
            int length = filledCells < Buffer.Length ? filledCells : Buffer.Length;
            for (int i = 0; i < length; ++i)
                sum += Buffer[i];
            return sum / length;
        }

        public float ComputeMax() {
            // Returns float.MinValue when no cell is filled.
            float max = float.MinValue;
            int filledCells = FilledCells;
            int length = filledCells < Buffer.Length ? filledCells : Buffer.Length;
            for (int i = 0; i < length; ++i)
                max = Math.Max(max, Buffer[i]);
            return max;

        }
    }
} //end of namespace Drasario.Common
