// Stand-in for Unity.Mathematics (int4): not the package; the members the game calls, with the same arithmetic, written for this build.
#pragma warning disable CS8981 // the package's type names are lower-case

using System;
using System.Runtime.CompilerServices;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct int4 : IEquatable<int4>, IFormattable
    {
        /// <summary>
        /// A four-int vector whose operators all work component by component; comparisons and ==
        /// give bool4 masks rather than one bool, and the swizzle properties copy or assign
        /// components in the order their names give.
        /// </summary>
        public int x;
        public int y;
        public int z;
        public int w;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int4(int x, int y, int z, int w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int4(int x, int y, int2 zw) { this.x = x; this.y = y; this.z = zw.x; this.w = zw.y; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int4(int x, int2 yz, int w) { this.x = x; this.y = yz.x; this.z = yz.y; this.w = w; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int4(int x, int3 yzw) { this.x = x; this.y = yzw.x; this.z = yzw.y; this.w = yzw.z; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int4(int2 xy, int z, int w) { this.x = xy.x; this.y = xy.y; this.z = z; this.w = w; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int4(int2 xy, int2 zw) { this.x = xy.x; this.y = xy.y; this.z = zw.x; this.w = zw.y; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int4(int3 xyz, int w) { this.x = xyz.x; this.y = xyz.y; this.z = xyz.z; this.w = w; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int4(int4 xyzw) { this.x = xyzw.x; this.y = xyzw.y; this.z = xyzw.z; this.w = xyzw.w; }
        public int4(int v) { this.x = v; this.y = v; this.z = v; this.w = v; }
        public int4(float v) { this.x = (int)v; this.y = (int)v; this.z = (int)v; this.w = (int)v; }
        public int4(float4 v) { this.x = (int)v.x; this.y = (int)v.y; this.z = (int)v.z; this.w = (int)v.w; }
        public int4(double v) { this.x = (int)v; this.y = (int)v; this.z = (int)v; this.w = (int)v; }
        public int4(double4 v) { this.x = (int)v.x; this.y = (int)v.y; this.z = (int)v.z; this.w = (int)v.w; }
        public int4(uint v) { this.x = (int)v; this.y = (int)v; this.z = (int)v; this.w = (int)v; }
        public int4(uint4 v) { this.x = (int)v.x; this.y = (int)v.y; this.z = (int)v.z; this.w = (int)v.w; }
        public int4(bool v) { this.x = (v ? 1 : 0); this.y = (v ? 1 : 0); this.z = (v ? 1 : 0); this.w = (v ? 1 : 0); }
        public int4(bool4 v) { this.x = (v.x ? 1 : 0); this.y = (v.y ? 1 : 0); this.z = (v.z ? 1 : 0); this.w = (v.w ? 1 : 0); }
        public static implicit operator int4(int v) { return new int4(v); }
        public static explicit operator int4(float v) { return new int4(v); }
        public static explicit operator int4(float4 v) { return new int4(v); }
        public static explicit operator int4(double v) { return new int4(v); }
        public static explicit operator int4(double4 v) { return new int4(v); }
        public static explicit operator int4(uint v) { return new int4(v); }
        public static explicit operator int4(uint4 v) { return new int4(v); }
        public static explicit operator int4(bool v) { return new int4(v); }
        public static explicit operator int4(bool4 v) { return new int4(v); }
        public static int4 operator +(int4 a, int4 b) { return new int4((a.x + b.x), (a.y + b.y), (a.z + b.z), (a.w + b.w)); }
        public static int4 operator +(int4 a, int b) { return new int4((a.x + b), (a.y + b), (a.z + b), (a.w + b)); }
        public static int4 operator +(int a, int4 b) { return new int4((a + b.x), (a + b.y), (a + b.z), (a + b.w)); }
        public static int4 operator -(int4 a, int4 b) { return new int4((a.x - b.x), (a.y - b.y), (a.z - b.z), (a.w - b.w)); }
        public static int4 operator -(int4 a, int b) { return new int4((a.x - b), (a.y - b), (a.z - b), (a.w - b)); }
        public static int4 operator -(int a, int4 b) { return new int4((a - b.x), (a - b.y), (a - b.z), (a - b.w)); }
        public static int4 operator *(int4 a, int4 b) { return new int4((a.x * b.x), (a.y * b.y), (a.z * b.z), (a.w * b.w)); }
        public static int4 operator *(int4 a, int b) { return new int4((a.x * b), (a.y * b), (a.z * b), (a.w * b)); }
        public static int4 operator *(int a, int4 b) { return new int4((a * b.x), (a * b.y), (a * b.z), (a * b.w)); }
        public static int4 operator /(int4 a, int4 b) { return new int4((a.x / b.x), (a.y / b.y), (a.z / b.z), (a.w / b.w)); }
        public static int4 operator /(int4 a, int b) { return new int4((a.x / b), (a.y / b), (a.z / b), (a.w / b)); }
        public static int4 operator /(int a, int4 b) { return new int4((a / b.x), (a / b.y), (a / b.z), (a / b.w)); }
        public static int4 operator %(int4 a, int4 b) { return new int4((a.x % b.x), (a.y % b.y), (a.z % b.z), (a.w % b.w)); }
        public static int4 operator %(int4 a, int b) { return new int4((a.x % b), (a.y % b), (a.z % b), (a.w % b)); }
        public static int4 operator %(int a, int4 b) { return new int4((a % b.x), (a % b.y), (a % b.z), (a % b.w)); }
        public static int4 operator ++(int4 v) { return new int4((v.x + 1), (v.y + 1), (v.z + 1), (v.w + 1)); }
        public static int4 operator --(int4 v) { return new int4((v.x - 1), (v.y - 1), (v.z - 1), (v.w - 1)); }
        public static int4 operator -(int4 v) { return new int4(-v.x, -v.y, -v.z, -v.w); }
        public static int4 operator +(int4 v) { return v; }
        public static bool4 operator <(int4 a, int4 b) { return new bool4(a.x < b.x, a.y < b.y, a.z < b.z, a.w < b.w); }
        public static bool4 operator <(int4 a, int b) { return new bool4(a.x < b, a.y < b, a.z < b, a.w < b); }
        public static bool4 operator <(int a, int4 b) { return new bool4(a < b.x, a < b.y, a < b.z, a < b.w); }
        public static bool4 operator <=(int4 a, int4 b) { return new bool4(a.x <= b.x, a.y <= b.y, a.z <= b.z, a.w <= b.w); }
        public static bool4 operator <=(int4 a, int b) { return new bool4(a.x <= b, a.y <= b, a.z <= b, a.w <= b); }
        public static bool4 operator <=(int a, int4 b) { return new bool4(a <= b.x, a <= b.y, a <= b.z, a <= b.w); }
        public static bool4 operator >(int4 a, int4 b) { return new bool4(a.x > b.x, a.y > b.y, a.z > b.z, a.w > b.w); }
        public static bool4 operator >(int4 a, int b) { return new bool4(a.x > b, a.y > b, a.z > b, a.w > b); }
        public static bool4 operator >(int a, int4 b) { return new bool4(a > b.x, a > b.y, a > b.z, a > b.w); }
        public static bool4 operator >=(int4 a, int4 b) { return new bool4(a.x >= b.x, a.y >= b.y, a.z >= b.z, a.w >= b.w); }
        public static bool4 operator >=(int4 a, int b) { return new bool4(a.x >= b, a.y >= b, a.z >= b, a.w >= b); }
        public static bool4 operator >=(int a, int4 b) { return new bool4(a >= b.x, a >= b.y, a >= b.z, a >= b.w); }
        public static bool4 operator ==(int4 a, int4 b) { return new bool4(a.x == b.x, a.y == b.y, a.z == b.z, a.w == b.w); }
        public static bool4 operator ==(int4 a, int b) { return new bool4(a.x == b, a.y == b, a.z == b, a.w == b); }
        public static bool4 operator ==(int a, int4 b) { return new bool4(a == b.x, a == b.y, a == b.z, a == b.w); }
        public static bool4 operator !=(int4 a, int4 b) { return new bool4(a.x != b.x, a.y != b.y, a.z != b.z, a.w != b.w); }
        public static bool4 operator !=(int4 a, int b) { return new bool4(a.x != b, a.y != b, a.z != b, a.w != b); }
        public static bool4 operator !=(int a, int4 b) { return new bool4(a != b.x, a != b.y, a != b.z, a != b.w); }
        public static int4 operator &(int4 a, int4 b) { return new int4(a.x & b.x, a.y & b.y, a.z & b.z, a.w & b.w); }
        public static int4 operator &(int4 a, int b) { return new int4(a.x & b, a.y & b, a.z & b, a.w & b); }
        public static int4 operator &(int a, int4 b) { return new int4(a & b.x, a & b.y, a & b.z, a & b.w); }
        public static int4 operator |(int4 a, int4 b) { return new int4(a.x | b.x, a.y | b.y, a.z | b.z, a.w | b.w); }
        public static int4 operator |(int4 a, int b) { return new int4(a.x | b, a.y | b, a.z | b, a.w | b); }
        public static int4 operator |(int a, int4 b) { return new int4(a | b.x, a | b.y, a | b.z, a | b.w); }
        public static int4 operator ^(int4 a, int4 b) { return new int4(a.x ^ b.x, a.y ^ b.y, a.z ^ b.z, a.w ^ b.w); }
        public static int4 operator ^(int4 a, int b) { return new int4(a.x ^ b, a.y ^ b, a.z ^ b, a.w ^ b); }
        public static int4 operator ^(int a, int4 b) { return new int4(a ^ b.x, a ^ b.y, a ^ b.z, a ^ b.w); }
        public static int4 operator ~(int4 v) { return new int4(~v.x, ~v.y, ~v.z, ~v.w); }
        public static int4 operator <<(int4 a, int n) { return new int4(a.x << n, a.y << n, a.z << n, a.w << n); }
        public static int4 operator >>(int4 a, int n) { return new int4(a.x >> n, a.y >> n, a.z >> n, a.w >> n); }
        public int this[int index]
        {
            // Any index outside 0 to 3 always throws ArgumentOutOfRangeException here, unlike
            // Unity, which checks the range only when collections checks are enabled and then
            // throws ArgumentException.
            get { switch (index) { case 0: return x; case 1: return y; case 2: return z; case 3: return w; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; case 3: w = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public bool Equals(int4 rhs) { return x == rhs.x && y == rhs.y && z == rhs.z && w == rhs.w; }
        public override bool Equals(object o) { return o is int4 v && Equals(v); }
        public override int GetHashCode() { return (int)math.hash(this); }
        public override string ToString() { return string.Format("int4({0}, {1}, {2}, {3})", x, y, z, w); }
        public string ToString(string format, IFormatProvider formatProvider) { return string.Format("int4({0}, {1}, {2}, {3})", x.ToString(format, formatProvider), y.ToString(format, formatProvider), z.ToString(format, formatProvider), w.ToString(format, formatProvider)); }
        public int2 xx { get { return new int2(x, x); } }
        public int2 xy { get { return new int2(x, y); } set { x = value.x; y = value.y; } }
        public int2 xz { get { return new int2(x, z); } set { x = value.x; z = value.y; } }
        public int2 yy { get { return new int2(y, y); } }
        public int2 yz { get { return new int2(y, z); } set { y = value.x; z = value.y; } }
        public int2 zz { get { return new int2(z, z); } }
        public int2 zw { get { return new int2(z, w); } set { z = value.x; w = value.y; } }
        public int2 wx { get { return new int2(w, x); } set { w = value.x; x = value.y; } }
        public int2 wy { get { return new int2(w, y); } set { w = value.x; y = value.y; } }
        public int2 wz { get { return new int2(w, z); } set { w = value.x; z = value.y; } }
        public int2 ww { get { return new int2(w, w); } }
        public int3 xxx { get { return new int3(x, x, x); } }
        public int3 xyz { get { return new int3(x, y, z); } set { x = value.x; y = value.y; z = value.z; } }
        public int3 xzy { get { return new int3(x, z, y); } set { x = value.x; z = value.y; y = value.z; } }
        public int3 yzx { get { return new int3(y, z, x); } set { y = value.x; z = value.y; x = value.z; } }
        public int3 yzw { get { return new int3(y, z, w); } set { y = value.x; z = value.y; w = value.z; } }
        public int3 zxy { get { return new int3(z, x, y); } set { z = value.x; x = value.y; y = value.z; } }
        public int3 www { get { return new int3(w, w, w); } }
        public int4 xyzx { get { return new int4(x, y, z, x); } }
        public int4 xyzw { get { return new int4(x, y, z, w); } set { x = value.x; y = value.y; z = value.z; w = value.w; } }
        public int4 yyyy { get { return new int4(y, y, y, y); } }
        public int4 yzxy { get { return new int4(y, z, x, y); } }
        public int4 yzxz { get { return new int4(y, z, x, z); } }
        public int4 zxyy { get { return new int4(z, x, y, y); } }
        public int4 zxyz { get { return new int4(z, x, y, z); } }
        public int4 wwwx { get { return new int4(w, w, w, x); } }
        public int4 wwww { get { return new int4(w, w, w, w); } }
    }
}
