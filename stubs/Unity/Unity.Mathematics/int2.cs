// Stand-in for Unity.Mathematics (int2): not the package; the members the game calls, with the same arithmetic, written for this build.
#pragma warning disable CS8981 // the package's type names are lower-case

using System;
using System.Runtime.CompilerServices;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct int2 : IEquatable<int2>, IFormattable
    {
        /// <summary>
        /// A two-int vector whose operators all work component by component; comparisons and ==
        /// give bool2 masks rather than one bool, and the swizzle properties copy components into
        /// new vectors.
        /// </summary>
        public int x;
        public int y;
        public static readonly int2 zero;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int2(int x, int y) { this.x = x; this.y = y; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int2(int2 xy) { this.x = xy.x; this.y = xy.y; }
        public int2(int v) { this.x = v; this.y = v; }
        public int2(float v) { this.x = (int)v; this.y = (int)v; }
        public int2(float2 v) { this.x = (int)v.x; this.y = (int)v.y; }
        public int2(double v) { this.x = (int)v; this.y = (int)v; }
        public int2(double2 v) { this.x = (int)v.x; this.y = (int)v.y; }
        public int2(uint v) { this.x = (int)v; this.y = (int)v; }
        public int2(uint2 v) { this.x = (int)v.x; this.y = (int)v.y; }
        public int2(bool v) { this.x = (v ? 1 : 0); this.y = (v ? 1 : 0); }
        public int2(bool2 v) { this.x = (v.x ? 1 : 0); this.y = (v.y ? 1 : 0); }
        public static implicit operator int2(int v) { return new int2(v); }
        public static explicit operator int2(float v) { return new int2(v); }
        public static explicit operator int2(float2 v) { return new int2(v); }
        public static explicit operator int2(double v) { return new int2(v); }
        public static explicit operator int2(double2 v) { return new int2(v); }
        public static explicit operator int2(uint v) { return new int2(v); }
        public static explicit operator int2(uint2 v) { return new int2(v); }
        public static explicit operator int2(bool v) { return new int2(v); }
        public static explicit operator int2(bool2 v) { return new int2(v); }
        public static int2 operator +(int2 a, int2 b) { return new int2((a.x + b.x), (a.y + b.y)); }
        public static int2 operator +(int2 a, int b) { return new int2((a.x + b), (a.y + b)); }
        public static int2 operator +(int a, int2 b) { return new int2((a + b.x), (a + b.y)); }
        public static int2 operator -(int2 a, int2 b) { return new int2((a.x - b.x), (a.y - b.y)); }
        public static int2 operator -(int2 a, int b) { return new int2((a.x - b), (a.y - b)); }
        public static int2 operator -(int a, int2 b) { return new int2((a - b.x), (a - b.y)); }
        public static int2 operator *(int2 a, int2 b) { return new int2((a.x * b.x), (a.y * b.y)); }
        public static int2 operator *(int2 a, int b) { return new int2((a.x * b), (a.y * b)); }
        public static int2 operator *(int a, int2 b) { return new int2((a * b.x), (a * b.y)); }
        public static int2 operator /(int2 a, int2 b) { return new int2((a.x / b.x), (a.y / b.y)); }
        public static int2 operator /(int2 a, int b) { return new int2((a.x / b), (a.y / b)); }
        public static int2 operator /(int a, int2 b) { return new int2((a / b.x), (a / b.y)); }
        public static int2 operator %(int2 a, int2 b) { return new int2((a.x % b.x), (a.y % b.y)); }
        public static int2 operator %(int2 a, int b) { return new int2((a.x % b), (a.y % b)); }
        public static int2 operator %(int a, int2 b) { return new int2((a % b.x), (a % b.y)); }
        public static int2 operator ++(int2 v) { return new int2((v.x + 1), (v.y + 1)); }
        public static int2 operator --(int2 v) { return new int2((v.x - 1), (v.y - 1)); }
        public static int2 operator -(int2 v) { return new int2(-v.x, -v.y); }
        public static int2 operator +(int2 v) { return v; }
        public static bool2 operator <(int2 a, int2 b) { return new bool2(a.x < b.x, a.y < b.y); }
        public static bool2 operator <(int2 a, int b) { return new bool2(a.x < b, a.y < b); }
        public static bool2 operator <(int a, int2 b) { return new bool2(a < b.x, a < b.y); }
        public static bool2 operator <=(int2 a, int2 b) { return new bool2(a.x <= b.x, a.y <= b.y); }
        public static bool2 operator <=(int2 a, int b) { return new bool2(a.x <= b, a.y <= b); }
        public static bool2 operator <=(int a, int2 b) { return new bool2(a <= b.x, a <= b.y); }
        public static bool2 operator >(int2 a, int2 b) { return new bool2(a.x > b.x, a.y > b.y); }
        public static bool2 operator >(int2 a, int b) { return new bool2(a.x > b, a.y > b); }
        public static bool2 operator >(int a, int2 b) { return new bool2(a > b.x, a > b.y); }
        public static bool2 operator >=(int2 a, int2 b) { return new bool2(a.x >= b.x, a.y >= b.y); }
        public static bool2 operator >=(int2 a, int b) { return new bool2(a.x >= b, a.y >= b); }
        public static bool2 operator >=(int a, int2 b) { return new bool2(a >= b.x, a >= b.y); }
        public static bool2 operator ==(int2 a, int2 b) { return new bool2(a.x == b.x, a.y == b.y); }
        public static bool2 operator ==(int2 a, int b) { return new bool2(a.x == b, a.y == b); }
        public static bool2 operator ==(int a, int2 b) { return new bool2(a == b.x, a == b.y); }
        public static bool2 operator !=(int2 a, int2 b) { return new bool2(a.x != b.x, a.y != b.y); }
        public static bool2 operator !=(int2 a, int b) { return new bool2(a.x != b, a.y != b); }
        public static bool2 operator !=(int a, int2 b) { return new bool2(a != b.x, a != b.y); }
        public static int2 operator &(int2 a, int2 b) { return new int2(a.x & b.x, a.y & b.y); }
        public static int2 operator &(int2 a, int b) { return new int2(a.x & b, a.y & b); }
        public static int2 operator &(int a, int2 b) { return new int2(a & b.x, a & b.y); }
        public static int2 operator |(int2 a, int2 b) { return new int2(a.x | b.x, a.y | b.y); }
        public static int2 operator |(int2 a, int b) { return new int2(a.x | b, a.y | b); }
        public static int2 operator |(int a, int2 b) { return new int2(a | b.x, a | b.y); }
        public static int2 operator ^(int2 a, int2 b) { return new int2(a.x ^ b.x, a.y ^ b.y); }
        public static int2 operator ^(int2 a, int b) { return new int2(a.x ^ b, a.y ^ b); }
        public static int2 operator ^(int a, int2 b) { return new int2(a ^ b.x, a ^ b.y); }
        public static int2 operator ~(int2 v) { return new int2(~v.x, ~v.y); }
        public static int2 operator <<(int2 a, int n) { return new int2(a.x << n, a.y << n); }
        public static int2 operator >>(int2 a, int n) { return new int2(a.x >> n, a.y >> n); }
        public int this[int index]
        {
            // Any index other than 0 or 1 always throws ArgumentOutOfRangeException here, unlike
            // Unity, which checks the range only when collections checks are enabled and then
            // throws ArgumentException.
            get { switch (index) { case 0: return x; case 1: return y; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public bool Equals(int2 rhs) { return x == rhs.x && y == rhs.y; }
        public override bool Equals(object o) { return o is int2 v && Equals(v); }
        public override int GetHashCode() { return (int)math.hash(this); }
        public override string ToString() { return string.Format("int2({0}, {1})", x, y); }
        public string ToString(string format, IFormatProvider formatProvider) { return string.Format("int2({0}, {1})", x.ToString(format, formatProvider), y.ToString(format, formatProvider)); }
        public int2 xx { get { return new int2(x, x); } }
        public int2 xy { get { return new int2(x, y); } set { x = value.x; y = value.y; } }
        public int2 yy { get { return new int2(y, y); } }
        public int3 xxx { get { return new int3(x, x, x); } }
        public int4 yyyy { get { return new int4(y, y, y, y); } }
    }
}
