using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    /// <summary>
    /// Alias table for picking an index in constant time from a weighted distribution using a
    /// single random number.
    /// </summary>
    public struct AliasTableSampling
    {
        // NOTE: Only the simplified version of the theory is shown, so the indices are 32-bit.
        // It is perfectly valid to use 16-bit storage for optimisation purposes for sets smaller than 65536.
        // Given the use case for light sets, this is more than enough.
        public struct Bin
        {
            public float q;    // [0..1]
            public float p;    // [0..p_max], may be >= 1
            public int alias;
        };

        public struct Outcome
        {
            public float pHat; // [0..p_max], may be >= 1
            public uint index; // [0..n]
        }

        public NativeArray<Bin> bins;

        /// <summary>
        /// Builds the table from count non-negative weights (Vose's method): p is each weight over
        /// the total, q the share of a bin kept by its own index, and the rest of the bin goes to
        /// its alias. The bins are allocated Persistent; a zero total gives uniform bins.
        /// </summary>
        public static unsafe AliasTableSampling Create(float* weights, uint count)
        {
            var sampling = new AliasTableSampling { bins = new NativeArray<Bin>((int)count, Allocator.Persistent) };
            if (count == 0)
                return sampling;

            double total = 0.0;
            for (uint i = 0; i < count; i++)
                total += math.max(weights[i], 0.0f);

            var scaled = new NativeArray<double>((int)count, Allocator.Temp);
            var small = new NativeArray<int>((int)count, Allocator.Temp);
            var large = new NativeArray<int>((int)count, Allocator.Temp);
            int smallCount = 0, largeCount = 0;

            for (int i = 0; i < count; i++)
            {
                double p = total > 0.0 ? math.max(weights[i], 0.0f) / total : 1.0 / count;
                scaled[i] = p * count;
                sampling.bins[i] = new Bin { p = (float)p, q = 1.0f, alias = i };
                if (scaled[i] < 1.0)
                    small[smallCount++] = i;
                else
                    large[largeCount++] = i;
            }

            while (smallCount > 0 && largeCount > 0)
            {
                int s = small[--smallCount];
                int l = large[--largeCount];

                Bin bin = sampling.bins[s];
                bin.q = (float)scaled[s];
                bin.alias = l;
                sampling.bins[s] = bin;

                scaled[l] = scaled[l] + scaled[s] - 1.0;
                if (scaled[l] < 1.0)
                    small[smallCount++] = l;
                else
                    large[largeCount++] = l;
            }

            // Whatever is left keeps its whole bin (q = 1), up to rounding.
            scaled.Dispose();
            small.Dispose();
            large.Dispose();
            return sampling;
        }

        public static void Dispose(ref AliasTableSampling sampling)
        {
            if (sampling.bins.IsCreated)
                sampling.bins.Dispose();
            sampling.bins = default;
        }

        /// <summary>
        /// prng is expected in [0,1); the clamp keeps prng = 1 inside the last bin.
        /// </summary>
        public static uint Sample(in AliasTableSampling sampling, float prng)
        {
            uint binCount = (uint)sampling.bins.Length;

            // §4.1 Discrete Probability Distribution Sampling [Bri13] - stratification
            uint bin = math.min((uint)(prng * binCount), binCount - 1);
            // The fractional part inside the bin decides between the bin itself and its alias,
            // e.g. with 4 bins prng 0.6 gives bin 2 and remap 0.4.
            float prngRemap = math.min((prng * binCount) - bin, 0.9999999f); // remap inside the bin; add offset to avoid potential precision issues

            uint index = bin;
            if (prngRemap >= sampling.bins[(int)bin].q)
                index = (uint)sampling.bins[(int)bin].alias;

            return index;
        }

        public static float PMF(in AliasTableSampling sampling, uint index)
        {
            // The normalized PMF of a given event (light) is:
            return sampling.bins[(int)index].p;
        }

        /// <summary>
        /// Scales the per-bin probability by the bin count, e.g. p = 0.1 with 8 bins gives 0.8.
        /// </summary>
        public static float PDF(in AliasTableSampling sampling, uint index)
        {
            // The normalized PDF of a given event (light) is:
            return (sampling.bins[(int)index].p) * (uint)sampling.bins.Length;
        }
    }
}
