// Stand-in for Unity.Mathematics (int3): not the package; the members the game calls, with the same arithmetic, written for this build.
#pragma warning disable CS8981 // the package's type names are lower-case

using System;
using System.Runtime.CompilerServices;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct int3 : IEquatable<int3>, IFormattable
    {
        /// <summary>
        /// A three-int vector whose operators all work component by component; comparisons and ==
        /// give bool3 masks rather than one bool, and the swizzle properties copy or assign
        /// components in the order their names give.
        /// </summary>
        public int x;
        public int y;
        public int z;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int3(int x, int2 yz) { this.x = x; this.y = yz.x; this.z = yz.y; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int3(int2 xy, int z) { this.x = xy.x; this.y = xy.y; this.z = z; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int3(int3 xyz) { this.x = xyz.x; this.y = xyz.y; this.z = xyz.z; }
        public int3(int v) { this.x = v; this.y = v; this.z = v; }
        public int3(float v) { this.x = (int)v; this.y = (int)v; this.z = (int)v; }
        public int3(float3 v) { this.x = (int)v.x; this.y = (int)v.y; this.z = (int)v.z; }
        public int3(double v) { this.x = (int)v; this.y = (int)v; this.z = (int)v; }
        public int3(double3 v) { this.x = (int)v.x; this.y = (int)v.y; this.z = (int)v.z; }
        public int3(uint v) { this.x = (int)v; this.y = (int)v; this.z = (int)v; }
        public int3(uint3 v) { this.x = (int)v.x; this.y = (int)v.y; this.z = (int)v.z; }
        public int3(bool v) { this.x = (v ? 1 : 0); this.y = (v ? 1 : 0); this.z = (v ? 1 : 0); }
        public int3(bool3 v) { this.x = (v.x ? 1 : 0); this.y = (v.y ? 1 : 0); this.z = (v.z ? 1 : 0); }
        public static implicit operator int3(int v) { return new int3(v); }
        public static explicit operator int3(float v) { return new int3(v); }
        public static explicit operator int3(float3 v) { return new int3(v); }
        public static explicit operator int3(double v) { return new int3(v); }
        public static explicit operator int3(double3 v) { return new int3(v); }
        public static explicit operator int3(uint v) { return new int3(v); }
        public static explicit operator int3(uint3 v) { return new int3(v); }
        public static explicit operator int3(bool v) { return new int3(v); }
        public static explicit operator int3(bool3 v) { return new int3(v); }
        public static int3 operator +(int3 a, int3 b) { return new int3((a.x + b.x), (a.y + b.y), (a.z + b.z)); }
        public static int3 operator +(int3 a, int b) { return new int3((a.x + b), (a.y + b), (a.z + b)); }
        public static int3 operator +(int a, int3 b) { return new int3((a + b.x), (a + b.y), (a + b.z)); }
        public static int3 operator -(int3 a, int3 b) { return new int3((a.x - b.x), (a.y - b.y), (a.z - b.z)); }
        public static int3 operator -(int3 a, int b) { return new int3((a.x - b), (a.y - b), (a.z - b)); }
        public static int3 operator -(int a, int3 b) { return new int3((a - b.x), (a - b.y), (a - b.z)); }
        public static int3 operator *(int3 a, int3 b) { return new int3((a.x * b.x), (a.y * b.y), (a.z * b.z)); }
        public static int3 operator *(int3 a, int b) { return new int3((a.x * b), (a.y * b), (a.z * b)); }
        public static int3 operator *(int a, int3 b) { return new int3((a * b.x), (a * b.y), (a * b.z)); }
        public static int3 operator /(int3 a, int3 b) { return new int3((a.x / b.x), (a.y / b.y), (a.z / b.z)); }
        public static int3 operator /(int3 a, int b) { return new int3((a.x / b), (a.y / b), (a.z / b)); }
        public static int3 operator /(int a, int3 b) { return new int3((a / b.x), (a / b.y), (a / b.z)); }
        public static int3 operator %(int3 a, int3 b) { return new int3((a.x % b.x), (a.y % b.y), (a.z % b.z)); }
        public static int3 operator %(int3 a, int b) { return new int3((a.x % b), (a.y % b), (a.z % b)); }
        public static int3 operator %(int a, int3 b) { return new int3((a % b.x), (a % b.y), (a % b.z)); }
        public static int3 operator ++(int3 v) { return new int3((v.x + 1), (v.y + 1), (v.z + 1)); }
        public static int3 operator --(int3 v) { return new int3((v.x - 1), (v.y - 1), (v.z - 1)); }
        public static int3 operator -(int3 v) { return new int3(-v.x, -v.y, -v.z); }
        public static int3 operator +(int3 v) { return v; }
        public static bool3 operator <(int3 a, int3 b) { return new bool3(a.x < b.x, a.y < b.y, a.z < b.z); }
        public static bool3 operator <(int3 a, int b) { return new bool3(a.x < b, a.y < b, a.z < b); }
        public static bool3 operator <(int a, int3 b) { return new bool3(a < b.x, a < b.y, a < b.z); }
        public static bool3 operator <=(int3 a, int3 b) { return new bool3(a.x <= b.x, a.y <= b.y, a.z <= b.z); }
        public static bool3 operator <=(int3 a, int b) { return new bool3(a.x <= b, a.y <= b, a.z <= b); }
        public static bool3 operator <=(int a, int3 b) { return new bool3(a <= b.x, a <= b.y, a <= b.z); }
        public static bool3 operator >(int3 a, int3 b) { return new bool3(a.x > b.x, a.y > b.y, a.z > b.z); }
        public static bool3 operator >(int3 a, int b) { return new bool3(a.x > b, a.y > b, a.z > b); }
        public static bool3 operator >(int a, int3 b) { return new bool3(a > b.x, a > b.y, a > b.z); }
        public static bool3 operator >=(int3 a, int3 b) { return new bool3(a.x >= b.x, a.y >= b.y, a.z >= b.z); }
        public static bool3 operator >=(int3 a, int b) { return new bool3(a.x >= b, a.y >= b, a.z >= b); }
        public static bool3 operator >=(int a, int3 b) { return new bool3(a >= b.x, a >= b.y, a >= b.z); }
        public static bool3 operator ==(int3 a, int3 b) { return new bool3(a.x == b.x, a.y == b.y, a.z == b.z); }
        public static bool3 operator ==(int3 a, int b) { return new bool3(a.x == b, a.y == b, a.z == b); }
        public static bool3 operator ==(int a, int3 b) { return new bool3(a == b.x, a == b.y, a == b.z); }
        public static bool3 operator !=(int3 a, int3 b) { return new bool3(a.x != b.x, a.y != b.y, a.z != b.z); }
        public static bool3 operator !=(int3 a, int b) { return new bool3(a.x != b, a.y != b, a.z != b); }
        public static bool3 operator !=(int a, int3 b) { return new bool3(a != b.x, a != b.y, a != b.z); }
        public static int3 operator &(int3 a, int3 b) { return new int3(a.x & b.x, a.y & b.y, a.z & b.z); }
        public static int3 operator &(int3 a, int b) { return new int3(a.x & b, a.y & b, a.z & b); }
        public static int3 operator &(int a, int3 b) { return new int3(a & b.x, a & b.y, a & b.z); }
        public static int3 operator |(int3 a, int3 b) { return new int3(a.x | b.x, a.y | b.y, a.z | b.z); }
        public static int3 operator |(int3 a, int b) { return new int3(a.x | b, a.y | b, a.z | b); }
        public static int3 operator |(int a, int3 b) { return new int3(a | b.x, a | b.y, a | b.z); }
        public static int3 operator ^(int3 a, int3 b) { return new int3(a.x ^ b.x, a.y ^ b.y, a.z ^ b.z); }
        public static int3 operator ^(int3 a, int b) { return new int3(a.x ^ b, a.y ^ b, a.z ^ b); }
        public static int3 operator ^(int a, int3 b) { return new int3(a ^ b.x, a ^ b.y, a ^ b.z); }
        public static int3 operator ~(int3 v) { return new int3(~v.x, ~v.y, ~v.z); }
        public static int3 operator <<(int3 a, int n) { return new int3(a.x << n, a.y << n, a.z << n); }
        public static int3 operator >>(int3 a, int n) { return new int3(a.x >> n, a.y >> n, a.z >> n); }
        public int this[int index]
        {
            // Any index outside 0 to 2 always throws ArgumentOutOfRangeException here, unlike
            // Unity, which checks the range only when collections checks are enabled and then
            // throws ArgumentException.
            get { switch (index) { case 0: return x; case 1: return y; case 2: return z; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public bool Equals(int3 rhs) { return x == rhs.x && y == rhs.y && z == rhs.z; }
        public override bool Equals(object o) { return o is int3 v && Equals(v); }
        public override int GetHashCode() { return (int)math.hash(this); }
        public override string ToString() { return string.Format("int3({0}, {1}, {2})", x, y, z); }
        public string ToString(string format, IFormatProvider formatProvider) { return string.Format("int3({0}, {1}, {2})", x.ToString(format, formatProvider), y.ToString(format, formatProvider), z.ToString(format, formatProvider)); }
        public int2 xx { get { return new int2(x, x); } }
        public int2 xy { get { return new int2(x, y); } set { x = value.x; y = value.y; } }
        public int2 xz { get { return new int2(x, z); } set { x = value.x; z = value.y; } }
        public int2 yy { get { return new int2(y, y); } }
        public int2 yz { get { return new int2(y, z); } set { y = value.x; z = value.y; } }
        public int2 zz { get { return new int2(z, z); } }
        public int3 xxx { get { return new int3(x, x, x); } }
        public int3 xyz { get { return new int3(x, y, z); } set { x = value.x; y = value.y; z = value.z; } }
        public int3 xzy { get { return new int3(x, z, y); } set { x = value.x; z = value.y; y = value.z; } }
        public int3 yzx { get { return new int3(y, z, x); } set { y = value.x; z = value.y; x = value.z; } }
        public int3 zxy { get { return new int3(z, x, y); } set { z = value.x; x = value.y; y = value.z; } }
        public int4 xyzx { get { return new int4(x, y, z, x); } }
        public int4 yyyy { get { return new int4(y, y, y, y); } }
        public int4 yzxy { get { return new int4(y, z, x, y); } }
        public int4 yzxz { get { return new int4(y, z, x, z); } }
        public int4 zxyy { get { return new int4(z, x, y, y); } }
        public int4 zxyz { get { return new int4(z, x, y, z); } }
    }
}
