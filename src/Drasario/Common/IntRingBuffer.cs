namespace Drasario.Common {
    /// <summary>
    /// Ring buffer that computes its mean each time a value is pushed.
    /// </summary>
    public class IntRingBuffer : RingBufferInternals.RingBuffer<int> {
        public IntRingBuffer(int length) : base(length) { }

        protected override float ComputeMean() {
            float sum = 0;
            int filledCells = FilledCells;
            // Before the buffer fills, only filled cells are averaged; zero filled cells gives a
            // NaN result.
            int length = filledCells < Buffer.Length ? filledCells : Buffer.Length;
            for (int i = 0; i < length; ++i)
                sum += Buffer[i];
            return sum / length;
        }
    }
} //end of namespace Drasario.Common
