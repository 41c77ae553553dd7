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

        public static Random CreateFromIndex(uint index) { return new Random(WangHash(index + 62u)); }
        internal static uint WangHash(uint n)
        {
            unchecked
            {
                n = (n ^ 61u) ^ (n >> 16); n *= 9u; n = n ^ (n >> 4); n *= 0x27d4eb2du; n = n ^ (n >> 15);
                return n;
            }
        }

        public void InitState(uint seed = 0x6E624EB7u)
        {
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

        public bool NextBool() { return (NextState() & 1) == 1; }
        public bool2 NextBool2() { uint v = NextState(); return new bool2((v & 1) != 0, (v & 2) != 0); }
        public bool3 NextBool3() { uint v = NextState(); return new bool3((v & 1) != 0, (v & 2) != 0, (v & 4) != 0); }
        public bool4 NextBool4() { uint v = NextState(); return new bool4((v & 1) != 0, (v & 2) != 0, (v & 4) != 0, (v & 8) != 0); }

        public int NextInt() { return (int)NextState() ^ -2147483648; }
        public int NextInt(int max) { return (int)(((ulong)NextState() * (ulong)max) >> 32); }
        public int NextInt(int min, int max) { uint range = (uint)(max - min); return (int)(((ulong)NextState() * (ulong)range) >> 32) + min; }
        public int2 NextInt2() { return new int2(NextInt(), NextInt()); }
        public int2 NextInt2(int2 max) { return new int2(NextInt(max.x), NextInt(max.y)); }
        public int2 NextInt2(int2 min, int2 max) { return new int2(NextInt(min.x, max.x), NextInt(min.y, max.y)); }
        public int3 NextInt3(int3 min, int3 max) { return new int3(NextInt(min.x, max.x), NextInt(min.y, max.y), NextInt(min.z, max.z)); }

        public uint NextUInt() { return NextState() - 1u; }
        public uint NextUInt(uint max) { return (uint)(((ulong)NextState() * max) >> 32); }
        public uint NextUInt(uint min, uint max) { uint range = max - min; return (uint)(((ulong)NextState() * range) >> 32) + min; }

        public float NextFloat() { return math.asfloat(0x3f800000 | (NextState() >> 9)) - 1.0f; }
        public float NextFloat(float max) { return NextFloat() * max; }
        public float NextFloat(float min, float max) { return NextFloat() * (max - min) + min; }
        public float2 NextFloat2() { return new float2(NextFloat(), NextFloat()); }
        public float2 NextFloat2(float2 max) { return NextFloat2() * max; }
        public float2 NextFloat2(float2 min, float2 max) { return NextFloat2() * (max - min) + min; }
        public float3 NextFloat3() { return new float3(NextFloat(), NextFloat(), NextFloat()); }
        public float3 NextFloat3(float3 max) { return NextFloat3() * max; }
        public float3 NextFloat3(float3 min, float3 max) { return NextFloat3() * (max - min) + min; }
        public float4 NextFloat4() { return new float4(NextFloat(), NextFloat(), NextFloat(), NextFloat()); }
        public float4 NextFloat4(float4 min, float4 max) { return NextFloat4() * (max - min) + min; }

        public double NextDouble()
        {
            ulong sx = ((ulong)NextState() << 20) ^ NextState();
            return math.asdouble(0x3ff0000000000000 | sx) - 1.0;
        }
        public double NextDouble(double max) { return NextDouble() * max; }
        public double NextDouble(double min, double max) { return NextDouble() * (max - min) + min; }

        public float2 NextFloat2Direction() { float angle = NextFloat() * math.PI * 2f; math.sincos(angle, out float s, out float c); return new float2(c, s); }
        public float3 NextFloat3Direction()
        {
            float2 rnd = NextFloat2();
            float z = rnd.x * 2f - 1f;
            float r = math.sqrt(math.max(1f - z * z, 0f));
            float angle = rnd.y * math.PI * 2f;
            math.sincos(angle, out float s, out float c);
            return new float3(c * r, s * r, z);
        }
        public quaternion NextQuaternionRotation()
        {
            float3 rnd = NextFloat3(new float3(2f * math.PI, 2f * math.PI, 1f));
            float u1 = rnd.z;
            float2 theta_rho = rnd.xy;
            float i = math.sqrt(1f - u1);
            float j = math.sqrt(u1);
            math.sincos(theta_rho, out float2 sin_theta_rho, out float2 cos_theta_rho);
            quaternion q = new quaternion(i * sin_theta_rho.x, i * cos_theta_rho.x, j * sin_theta_rho.y, j * cos_theta_rho.y);
            return new quaternion(math.select(q.value, -q.value, q.value.w < 0f));
        }
    }
}
