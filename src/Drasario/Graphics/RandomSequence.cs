/*
 * Generates low-discrepancy 2D points: a 32-bit van der Corput radical inverse paired with
 * i/count.
 */
using Unity.Burst;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Graphics
{
    public struct RandomSequence
    {
        public static float RadicalInverseVanDerCorpus(uint bits)
        {
            bits = (bits << 16) | (bits >> 16);
            bits = ((bits & 0x55555555) << 1) | ((bits & 0xAAAAAAAA) >> 1);
            bits = ((bits & 0x33333333) << 2) | ((bits & 0xCCCCCCCC) >> 2);
            bits = ((bits & 0x0F0F0F0F) << 4) | ((bits & 0xF0F0F0F0) >> 4);
            bits = ((bits & 0x00FF00FF) << 8) | ((bits & 0xFF00FF00) >> 8);
            // The bits are reversed, then scaled by 2^-32 into [0, 1); for example 1 gives 0.5, 2
            // gives 0.25 and 3 gives 0.75.
            return (float)((float)bits * 2.3283064365386963E-10d);
        }

        public static float2 Hammersley(uint i, uint count)
        {
            float2 result;
            result.x = (float)i / (float)count;
            result.y = RadicalInverseVanDerCorpus(i);
            return result;
        }
    }
}
