// Stand-in for Unity.Mathematics (Random): not the package; a deterministic xorshift generator seeded by a non-zero uint.
#pragma warning disable CS8981 // the package's type names are lower-case
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct Random
    {
        public uint state;

        public Random(uint seed) { state = seed; InitState(seed); }

        public void InitState(uint seed = 0x6E624EB7u)
        {
            // A zero seed always throws here; the Unity.Mathematics package checks the seed only
            // when its safety checks are compiled in.
            if (seed == 0) throw new ArgumentException("Seed must be non-zero");
            state = seed;
            NextState();
        }

        uint NextState()
        {
            uint t = state;
            state ^= state << 13; state ^= state >> 17; state ^= state << 5;
            return t;
        }

        public float NextFloat() { return math.asfloat(0x3f800000 | (NextState() >> 9)) - 1.0f; }
        public float NextFloat(float max) { return NextFloat() * max; }
        public float NextFloat(float min, float max) { return NextFloat() * (max - min) + min; }

        public double NextDouble()
        {
            ulong sx = ((ulong)NextState() << 20) ^ NextState();
            return math.asdouble(0x3ff0000000000000 | sx) - 1.0;
        }
        public double NextDouble(double max) { return NextDouble() * max; }
        public double NextDouble(double min, double max) { return NextDouble() * (max - min) + min; }
    }
}
