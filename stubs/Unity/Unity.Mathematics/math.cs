// Stand-in for Unity.Mathematics (math): not the package; the members the game calls, with the same arithmetic, written for this build.
#pragma warning disable CS8981 // the package's type names are lower-case
using System;
using System.Runtime.CompilerServices;

namespace Unity.Mathematics
{
    public static partial class math
    {
        public const double E_DBL = 2.71828182845904523536;
        public const double PI_DBL = 3.14159265358979323846;
        public const double PI2_DBL = PI_DBL * 2.0;
        public const double TORADIANS_DBL = 0.017453292519943296;
        public const double SQRT2_DBL = 1.41421356237309504880;
        public const double INV_PI_DBL = 1.0 / PI_DBL;
        public const float E = (float)E_DBL;
        public const float PI = (float)PI_DBL;
        public const float PI2 = (float)PI2_DBL;
        public const float TORADIANS = (float)TORADIANS_DBL;
        public const float SQRT2 = (float)SQRT2_DBL;
        public const float INV_PI = (float)INV_PI_DBL;
        public const float EPSILON = 1.1920928955078125e-7f;
        public const float INFINITY = float.PositiveInfinity;
        public const float NAN = float.NaN;
        public const float FLT_MIN_NORMAL = 1.175494351e-38F;

        public enum RotationOrder : byte { XYZ, XZY, YXZ, YZX, ZXY, ZYX, Default = ZXY }

        public static long abs(long x) { return x < 0 ? -x : x; }
        public static long min(long x, long y) { return x < y ? x : y; }
        public static long max(long x, long y) { return x > y ? x : y; }
        public static ulong min(ulong x, ulong y) { return x < y ? x : y; }
        public static ulong max(ulong x, ulong y) { return x > y ? x : y; }
        public static long clamp(long x, long a, long b) { return max(a, min(b, x)); }
        public static long select(long a, long b, bool c) { return c ? b : a; }
        public static ulong select(ulong a, ulong b, bool c) { return c ? b : a; }
        public static int countbits(ulong x) { return System.Numerics.BitOperations.PopCount(x); }
        public static int countbits(long x) { return System.Numerics.BitOperations.PopCount((ulong)x); }
        public static int lzcnt(ulong x) { return System.Numerics.BitOperations.LeadingZeroCount(x); }
        public static int lzcnt(long x) { return System.Numerics.BitOperations.LeadingZeroCount((ulong)x); }
        public static int tzcnt(ulong x) { return x == 0 ? 64 : System.Numerics.BitOperations.TrailingZeroCount(x); }
        public static int tzcnt(long x) { return tzcnt((ulong)x); }
        public static bool ispow2(long x) { return x > 0 && (x & (x - 1)) == 0; }
        public static bool ispow2(ulong x) { return x > 0 && (x & (x - 1)) == 0; }
        public static long ceilpow2(long x) { x -= 1; x |= x >> 1; x |= x >> 2; x |= x >> 4; x |= x >> 8; x |= x >> 16; x |= x >> 32; return x + 1; }
        public static ulong ceilpow2(ulong x) { x -= 1; x |= x >> 1; x |= x >> 2; x |= x >> 4; x |= x >> 8; x |= x >> 16; x |= x >> 32; return x + 1; }

        public static uint asuint(int x) { return (uint)x; }
        public static uint asuint(float x) { return BitConverter.SingleToUInt32Bits(x); }
        public static int asint(uint x) { return (int)x; }
        public static int asint(float x) { return BitConverter.SingleToInt32Bits(x); }
        public static float asfloat(int x) { return BitConverter.Int32BitsToSingle(x); }
        public static float asfloat(uint x) { return BitConverter.UInt32BitsToSingle(x); }
        public static ulong asulong(long x) { return (ulong)x; }
        public static ulong asulong(double x) { return BitConverter.DoubleToUInt64Bits(x); }
        public static double asdouble(long x) { return BitConverter.Int64BitsToDouble(x); }
        public static double asdouble(ulong x) { return BitConverter.UInt64BitsToDouble(x); }

        public static uint f32tof16(float x) { return BitConverter.HalfToUInt16Bits((System.Half)x); }
        public static float f16tof32(uint x) { return (float)BitConverter.UInt16BitsToHalf((ushort)x); }

        public static uint hash(int x) { return hash((uint)x); }
        public static uint hash(uint x) { unchecked { x ^= x >> 16; x *= 0x7feb352dU; x ^= x >> 15; x *= 0x846ca68bU; x ^= x >> 16; return x; } }
        public static uint hash(float x) { return hash(asuint(x)); }
        public static uint hash(double x) { return hash((uint)(asulong(x) ^ (asulong(x) >> 32))); }
        public static uint hash(quaternion q) { return hash(q.value); }
        public static uint hash(RigidTransform t) { return hash(t.rot.value) ^ hash(t.pos); }
        /// <summary>
        /// Unlike the Unity.Mathematics package, this stub hashes the bytes with FNV-1a and then
        /// runs the 32-bit finalizer above, which is a different algorithm from the package's. The
        /// same buffer and seed therefore give a different value here than in Unity, so hashes
        /// saved by one cannot be looked up or compared with hashes made by the other.
        /// </summary>
        public static unsafe uint hash(void* pBuffer, int numBytes, uint seed = 0)
        {
            unchecked
            {
                byte* p = (byte*)pBuffer;
                uint h = 2166136261u ^ seed;
                for (int i = 0; i < numBytes; i++) { h ^= p[i]; h *= 16777619u; }
                return hash(h);
            }
        }

        public static float3 cross(float3 x, float3 y) { return (x * y.yzx - x.yzx * y).yzx; }
        public static double3 cross(double3 x, double3 y) { return (x * y.yzx - x.yzx * y).yzx; }

        public static float3 up() { return new float3(0f, 1f, 0f); }
        public static float3 down() { return new float3(0f, -1f, 0f); }
        public static float3 forward() { return new float3(0f, 0f, 1f); }
        public static float3 back() { return new float3(0f, 0f, -1f); }
        public static float3 left() { return new float3(-1f, 0f, 0f); }
        public static float3 right() { return new float3(1f, 0f, 0f); }

        // ---- matrices
        public static float determinant(float2x2 m) { return m.c0.x * m.c1.y - m.c1.x * m.c0.y; }
        public static float determinant(float3x3 m)
        {
            float3 c0 = m.c0, c1 = m.c1, c2 = m.c2;
            float m00 = c1.y * c2.z - c1.z * c2.y;
            float m01 = c0.y * c2.z - c0.z * c2.y;
            float m02 = c0.y * c1.z - c0.z * c1.y;
            return c0.x * m00 - c1.x * m01 + c2.x * m02;
        }
        /// <summary>
        /// The package computes the 4x4 determinant in single precision. This stub widens the
        /// matrix to double, computes there and rounds once at the end, so its results can differ
        /// from Unity's in the last bits, most visibly for nearly singular matrices.
        /// </summary>
        public static float determinant(float4x4 m) { return (float)determinant((double4x4)m); }
        public static double determinant(double4x4 m)
        {
            double[,] a = ToArray(m);
            return Det4(a);
        }
        static double[,] ToArray(double4x4 m)
        {
            var a = new double[4, 4];
            for (int c = 0; c < 4; c++) for (int r = 0; r < 4; r++) a[r, c] = m[c][r];
            return a;
        }
        static double Det4(double[,] a)
        {
            double s0 = a[0, 0] * a[1, 1] - a[1, 0] * a[0, 1];
            double s1 = a[0, 0] * a[1, 2] - a[1, 0] * a[0, 2];
            double s2 = a[0, 0] * a[1, 3] - a[1, 0] * a[0, 3];
            double s3 = a[0, 1] * a[1, 2] - a[1, 1] * a[0, 2];
            double s4 = a[0, 1] * a[1, 3] - a[1, 1] * a[0, 3];
            double s5 = a[0, 2] * a[1, 3] - a[1, 2] * a[0, 3];
            double c5 = a[2, 2] * a[3, 3] - a[3, 2] * a[2, 3];
            double c4 = a[2, 1] * a[3, 3] - a[3, 1] * a[2, 3];
            double c3 = a[2, 1] * a[3, 2] - a[3, 1] * a[2, 2];
            double c2 = a[2, 0] * a[3, 3] - a[3, 0] * a[2, 3];
            double c1 = a[2, 0] * a[3, 2] - a[3, 0] * a[2, 2];
            double c0 = a[2, 0] * a[3, 1] - a[3, 0] * a[2, 1];
            return s0 * c5 - s1 * c4 + s2 * c3 + s3 * c2 - s4 * c1 + s5 * c0;
        }
        public static float2x2 inverse(float2x2 m)
        {
            float a = m.c0.x, b = m.c1.x, c = m.c0.y, d = m.c1.y;
            float r = 1f / (a * d - b * c);
            return new float2x2(d * r, -b * r, -c * r, a * r);
        }
        public static float3x3 inverse(float3x3 m)
        {
            float3 c0 = m.c0, c1 = m.c1, c2 = m.c2;
            float3 t0 = new float3(c1.x, c2.x, c0.x);
            float3 t1 = new float3(c1.y, c2.y, c0.y);
            float3 t2 = new float3(c1.z, c2.z, c0.z);
            float3 m0 = t1 * t2.yzx - t1.yzx * t2;
            float3 m1 = t0.yzx * t2 - t0 * t2.yzx;
            float3 m2 = t0 * t1.yzx - t0.yzx * t1;
            float rcpDet = 1.0f / csum(t0.zxy * m0);
            return new float3x3(m0, m1, m2) * rcpDet;
        }
        /// <summary>
        /// As with the determinant, this stub inverts in double and narrows the result, while the
        /// package works in float throughout, so entries can differ from Unity's in the last bits.
        /// </summary>
        public static float4x4 inverse(float4x4 m) { return (float4x4)inverse((double4x4)m); }
        public static double4x4 inverse(double4x4 m)
        {
            double[,] a = ToArray(m);
            double[] inv = new double[16];
            double[] x = new double[16];
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) x[r * 4 + c] = a[r, c];
            inv[0] = x[5] * x[10] * x[15] - x[5] * x[11] * x[14] - x[9] * x[6] * x[15] + x[9] * x[7] * x[14] + x[13] * x[6] * x[11] - x[13] * x[7] * x[10];
            inv[4] = -x[4] * x[10] * x[15] + x[4] * x[11] * x[14] + x[8] * x[6] * x[15] - x[8] * x[7] * x[14] - x[12] * x[6] * x[11] + x[12] * x[7] * x[10];
            inv[8] = x[4] * x[9] * x[15] - x[4] * x[11] * x[13] - x[8] * x[5] * x[15] + x[8] * x[7] * x[13] + x[12] * x[5] * x[11] - x[12] * x[7] * x[9];
            inv[12] = -x[4] * x[9] * x[14] + x[4] * x[10] * x[13] + x[8] * x[5] * x[14] - x[8] * x[6] * x[13] - x[12] * x[5] * x[10] + x[12] * x[6] * x[9];
            inv[1] = -x[1] * x[10] * x[15] + x[1] * x[11] * x[14] + x[9] * x[2] * x[15] - x[9] * x[3] * x[14] - x[13] * x[2] * x[11] + x[13] * x[3] * x[10];
            inv[5] = x[0] * x[10] * x[15] - x[0] * x[11] * x[14] - x[8] * x[2] * x[15] + x[8] * x[3] * x[14] + x[12] * x[2] * x[11] - x[12] * x[3] * x[10];
            inv[9] = -x[0] * x[9] * x[15] + x[0] * x[11] * x[13] + x[8] * x[1] * x[15] - x[8] * x[3] * x[13] - x[12] * x[1] * x[11] + x[12] * x[3] * x[9];
            inv[13] = x[0] * x[9] * x[14] - x[0] * x[10] * x[13] - x[8] * x[1] * x[14] + x[8] * x[2] * x[13] + x[12] * x[1] * x[10] - x[12] * x[2] * x[9];
            inv[2] = x[1] * x[6] * x[15] - x[1] * x[7] * x[14] - x[5] * x[2] * x[15] + x[5] * x[3] * x[14] + x[13] * x[2] * x[7] - x[13] * x[3] * x[6];
            inv[6] = -x[0] * x[6] * x[15] + x[0] * x[7] * x[14] + x[4] * x[2] * x[15] - x[4] * x[3] * x[14] - x[12] * x[2] * x[7] + x[12] * x[3] * x[6];
            inv[10] = x[0] * x[5] * x[15] - x[0] * x[7] * x[13] - x[4] * x[1] * x[15] + x[4] * x[3] * x[13] + x[12] * x[1] * x[7] - x[12] * x[3] * x[5];
            inv[14] = -x[0] * x[5] * x[14] + x[0] * x[6] * x[13] + x[4] * x[1] * x[14] - x[4] * x[2] * x[13] - x[12] * x[1] * x[6] + x[12] * x[2] * x[5];
            inv[3] = -x[1] * x[6] * x[11] + x[1] * x[7] * x[10] + x[5] * x[2] * x[11] - x[5] * x[3] * x[10] - x[9] * x[2] * x[7] + x[9] * x[3] * x[6];
            inv[7] = x[0] * x[6] * x[11] - x[0] * x[7] * x[10] - x[4] * x[2] * x[11] + x[4] * x[3] * x[10] + x[8] * x[2] * x[7] - x[8] * x[3] * x[6];
            inv[11] = -x[0] * x[5] * x[11] + x[0] * x[7] * x[9] + x[4] * x[1] * x[11] - x[4] * x[3] * x[9] - x[8] * x[1] * x[7] + x[8] * x[3] * x[5];
            inv[15] = x[0] * x[5] * x[10] - x[0] * x[6] * x[9] - x[4] * x[1] * x[10] + x[4] * x[2] * x[9] + x[8] * x[1] * x[6] - x[8] * x[2] * x[5];
            double det = x[0] * inv[0] + x[1] * inv[4] + x[2] * inv[8] + x[3] * inv[12];
            double rd = 1.0 / det;
            return new double4x4(
                inv[0] * rd, inv[1] * rd, inv[2] * rd, inv[3] * rd,
                inv[4] * rd, inv[5] * rd, inv[6] * rd, inv[7] * rd,
                inv[8] * rd, inv[9] * rd, inv[10] * rd, inv[11] * rd,
                inv[12] * rd, inv[13] * rd, inv[14] * rd, inv[15] * rd);
        }
        /// <summary>Inverse of a matrix made of a rotation and a translation only.</summary>
        public static float4x4 fastinverse(float4x4 m)
        {
            float3x3 r = transpose(new float3x3(m));
            float3 t = -mul(r, m.c3.xyz);
            return new float4x4(r, t);
        }
        public static float3 rotate(float4x4 a, float3 b) { return (a.c0 * b.x + a.c1 * b.y + a.c2 * b.z).xyz; }
        public static float3 transform(float4x4 a, float3 b) { return (a.c0 * b.x + a.c1 * b.y + a.c2 * b.z + a.c3).xyz; }
        public static float4x4 float4x4(quaternion rotation, float3 translation) { return new float4x4(rotation, translation); }
        public static float4x4 float4x4(float3x3 rotation, float3 translation) { return new float4x4(rotation, translation); }
        public static float4x4 float4x4(RigidTransform transform) { return new float4x4(transform); }
        public static float3x3 float3x3(quaternion q) { return new float3x3(q); }
        public static float3x3 float3x3(float4x4 m) { return new float3x3(m); }

        // ---- quaternions
        public static quaternion quaternion(float x, float y, float z, float w) { return new quaternion(x, y, z, w); }
        public static quaternion quaternion(float4 value) { return new quaternion(value); }
        public static quaternion quaternion(float3x3 m) { return new quaternion(m); }
        public static quaternion quaternion(float4x4 m) { return new quaternion(m); }
        public static quaternion conjugate(quaternion q) { return new quaternion(q.value * new float4(-1f, -1f, -1f, 1f)); }
        public static quaternion inverse(quaternion q) { float4 x = q.value; return new quaternion(rcp(dot(x, x)) * x * new float4(-1f, -1f, -1f, 1f)); }
        public static float dot(quaternion a, quaternion b) { return dot(a.value, b.value); }
        public static float length(quaternion q) { return sqrt(dot(q.value, q.value)); }
        public static float lengthsq(quaternion q) { return dot(q.value, q.value); }
        public static quaternion normalize(quaternion q) { float4 x = q.value; return new quaternion(rsqrt(dot(x, x)) * x); }
        public static quaternion normalizesafe(quaternion q) { float4 x = q.value; float len = dot(x, x); return len > FLT_MIN_NORMAL ? new quaternion(x * rsqrt(len)) : Mathematics.quaternion.identity; }
        public static quaternion normalizesafe(quaternion q, quaternion defaultvalue) { float4 x = q.value; float len = dot(x, x); return len > FLT_MIN_NORMAL ? new quaternion(x * rsqrt(len)) : defaultvalue; }
        public static quaternion exp(quaternion q) { float vRcpLen = rsqrt(dot(q.value.xyz, q.value.xyz)); float vLen = rcp(vRcpLen); sincos(vLen, out float s, out float c); return new quaternion(new float4(q.value.xyz * vRcpLen * s, c) * exp(q.value.w)); }
        public static quaternion log(quaternion q) { float v_len_sq = dot(q.value.xyz, q.value.xyz); float q_len_sq = v_len_sq + q.value.w * q.value.w; float s = acos(clamp(q.value.w * rsqrt(q_len_sq), -1f, 1f)) * rsqrt(v_len_sq); return new quaternion(new float4(q.value.xyz * s, 0.5f * log(q_len_sq))); }
        public static quaternion mul(quaternion a, quaternion b)
        {
            return new quaternion(a.value.wwww * b.value + (a.value.xyzx * b.value.wwwx + a.value.yzxy * b.value.zxyy) * new float4(1f, 1f, 1f, -1f) - a.value.zxyz * b.value.yzxz);
        }
        public static float3 mul(quaternion q, float3 v)
        {
            float3 t = 2 * cross(q.value.xyz, v);
            return v + q.value.w * t + cross(q.value.xyz, t);
        }
        public static float3 rotate(quaternion q, float3 v) { return mul(q, v); }
        public static quaternion nlerp(quaternion q1, quaternion q2, float t)
        {
            float dt = dot(q1, q2);
            if (dt < 0f) q2.value = -q2.value;
            return normalize(new quaternion(lerp(q1.value, q2.value, t)));
        }
        public static quaternion slerp(quaternion q1, quaternion q2, float t)
        {
            float dt = dot(q1, q2);
            if (dt < 0f) { dt = -dt; q2.value = -q2.value; }
            if (dt < 0.9995f)
            {
                float angle = acos(dt);
                float s = rsqrt(1f - dt * dt);
                float w1 = sin(angle * (1f - t)) * s;
                float w2 = sin(angle * t) * s;
                return new quaternion(q1.value * w1 + q2.value * w2);
            }
            return nlerp(q1, q2, t);
        }
        public static float angle(quaternion q1, quaternion q2)
        {
            float diff = asin(length(normalize(mul(conjugate(q1), q2)).value.xyz));
            return diff + diff;
        }
        public static float3 forward(quaternion q) { return mul(q, new float3(0f, 0f, 1f)); }
        public static float3 up(quaternion q) { return mul(q, new float3(0f, 1f, 0f)); }
        public static float3 right(quaternion q) { return mul(q, new float3(1f, 0f, 0f)); }
        /// <summary>Euler angles (radians) of a rotation for the given order; the inverse of quaternion.Euler.</summary>
        public static float3 Euler(quaternion q, RotationOrder order = RotationOrder.Default)
        {
            float3x3 m = new float3x3(q);
            int i, j, k;
            switch (order)
            {
                case RotationOrder.XYZ: i = 0; j = 1; k = 2; break;
                case RotationOrder.XZY: i = 0; j = 2; k = 1; break;
                case RotationOrder.YXZ: i = 1; j = 0; k = 2; break;
                case RotationOrder.YZX: i = 1; j = 2; k = 0; break;
                case RotationOrder.ZYX: i = 2; j = 1; k = 0; break;
                default: i = 2; j = 0; k = 1; break;
            }
            bool even = (j - i + 3) % 3 == 1;
            float s = even ? 1f : -1f;
            float b = asin(clamp(-s * m[i][k], -1f, 1f));
            float a, c;
            if (abs(m[i][k]) < 0.99999f)
            {
                a = atan2(s * m[j][k], m[k][k]);
                c = atan2(s * m[i][j], m[i][i]);
            }
            else
            {
                a = atan2(-s * m[k][j], m[j][j]);
                c = 0f;
            }
            float3 r = default;
            r[i] = a; r[j] = b; r[k] = c;
            return r;
        }
        public static quaternion select(quaternion a, quaternion b, bool c) { return c ? b : a; }

        // ---- rigid transforms
        public static RigidTransform RigidTransform(quaternion rot, float3 pos) { return new RigidTransform(rot, pos); }
        public static RigidTransform RigidTransform(float3x3 rotation, float3 translation) { return new RigidTransform(rotation, translation); }
        public static RigidTransform RigidTransform(float4x4 transform) { return new RigidTransform(transform); }
        public static RigidTransform inverse(RigidTransform t) { quaternion invRotation = inverse(t.rot); float3 invTranslation = mul(invRotation, -t.pos); return new RigidTransform(invRotation, invTranslation); }
        public static RigidTransform mul(RigidTransform a, RigidTransform b) { return new RigidTransform(mul(a.rot, b.rot), mul(a.rot, b.pos) + a.pos); }
        public static float4 mul(RigidTransform a, float4 pos) { return new float4(mul(a.rot, pos.xyz) + a.pos * pos.w, pos.w); }
        public static float3 rotate(RigidTransform a, float3 dir) { return mul(a.rot, dir); }
        public static float3 transform(RigidTransform a, float3 pos) { return mul(a.rot, pos) + a.pos; }
    }
}
