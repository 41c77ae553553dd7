/*
 * Runtime copy of RandomMultiplierData that draws multipliers from a caller-owned
 * Unity.Mathematics random generator.
 */
using UnityEngine;
using Unity.Mathematics;
using Drasario.Common;
using Random = Unity.Mathematics.Random;

namespace Drasario.DOTS
{   
    public struct NativeRandomMultiplier
    {
        public bool IsRandomized;
        public float RandomizedMinMultiplier;
        public float RandomizedMaxMultiplier;
        public float CurrentRandomizedMultiplier;

        public NativeRandomMultiplier(RandomMultiplierData randomizer)
        {
            this.IsRandomized = randomizer.IsRandomized;
            this.RandomizedMinMultiplier = randomizer.RandomizedMinMultiplier;
            this.RandomizedMaxMultiplier = randomizer.RandomizedMaxMultiplier;
            // Starts at the midpoint of the range; for example, 0.5 and 1.5 give 1.0.
            this.CurrentRandomizedMultiplier = 0.5f * (RandomizedMinMultiplier + RandomizedMaxMultiplier);
        }

        /// <summary>
        /// The generator is passed by reference, so the caller's generator advances with each draw.
        /// </summary>
        public float GenerateNextRandomizedMultiplier(ref Random randomGenerator)
        {
            if (IsRandomized)
            {
                // NextFloat is in [0, 1), so the result lies between min and max. The draw is
                // returned, not stored in CurrentRandomizedMultiplier.
                return math.lerp(this.RandomizedMinMultiplier, RandomizedMaxMultiplier, randomGenerator.NextFloat());
            }
            return 1.0f;
        }
    }
}
