using UnityEngine;

namespace Drasario.Graphics
{
    public static class HaltonSequence
    {
        /// <summary>
        /// The Halton sequence is a quasi-random sequence that does not repeat, different from random numbers which can repeat.
        /// Performance may be faster, and the pattern may be more evenly distributed, when using Halton instead of Random.Range.
        /// Adapted from: https://en.wikipedia.org/wiki/Halton_sequence
        /// From TAA implementation in Unity HDRP.
        /// </summary>
        /// <param name="index">The current index of iteration of the Halton sequence.</param>
        /// <param name="radix">Must be a prime number, e.g., 2, 3, 5, 7, 11 ...</param>
        public static float Get(int index, int radix)
        {
            // Radical inverse: reverses index's base-radix digits after the point. For example,
            // index 6 in radix 2 is 110, which becomes 0.011 in binary, or 0.375.
            float result = 0f;
            float fraction = 1f / (float)radix;

            // Index 0 and negative indices return 0, so callers usually start at 1 to skip the
            // origin.
            while (index > 0)
            {
                result += (float)(index % radix) * fraction;
                index /= radix;
                fraction /= (float)radix;
            }

            return result;
        }
    }
}
