// Stand-in for Unity.Mathematics (uint2): not the package; the members the game calls, with the same arithmetic, written for this build.
#pragma warning disable CS8981 // the package's type names are lower-case

using System;
using System.Runtime.CompilerServices;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct uint2 : IEquatable<uint2>, IFormattable
    {
        public uint x;
        public uint y;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public uint2(uint x, uint y) { this.x = x; this.y = y; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public uint2(uint2 xy) { this.x = xy.x; this.y = xy.y; }
        public uint2(uint v) { this.x = v; this.y = v; }
        public uint2(float v) { this.x = (uint)v; this.y = (uint)v; }
        public uint2(float2 v) { this.x = (uint)v.x; this.y = (uint)v.y; }
        public uint2(double v) { this.x = (uint)v; this.y = (uint)v; }
        public uint2(double2 v) { this.x = (uint)v.x; this.y = (uint)v.y; }
        public uint2(int v) { this.x = (uint)v; this.y = (uint)v; }
        public uint2(int2 v) { this.x = (uint)v.x; this.y = (uint)v.y; }
        public uint2(bool v) { this.x = (v ? 1u : 0u); this.y = (v ? 1u : 0u); }
        public uint2(bool2 v) { this.x = (v.x ? 1u : 0u); this.y = (v.y ? 1u : 0u); }
        public static implicit operator uint2(uint v) { return new uint2(v); }
        public static explicit operator uint2(float v) { return new uint2(v); }
        public static explicit operator uint2(float2 v) { return new uint2(v); }
        public static explicit operator uint2(double v) { return new uint2(v); }
        public static explicit operator uint2(double2 v) { return new uint2(v); }
        public static explicit operator uint2(int v) { return new uint2(v); }
        public static explicit operator uint2(int2 v) { return new uint2(v); }
        public static explicit operator uint2(bool v) { return new uint2(v); }
        public static explicit operator uint2(bool2 v) { return new uint2(v); }
        public static uint2 operator +(uint2 a, uint2 b) { return new uint2((a.x + b.x), (a.y + b.y)); }
        public static uint2 operator +(uint2 a, uint b) { return new uint2((a.x + b), (a.y + b)); }
        public static uint2 operator +(uint a, uint2 b) { return new uint2((a + b.x), (a + b.y)); }
        public static uint2 operator -(uint2 a, uint2 b) { return new uint2((a.x - b.x), (a.y - b.y)); }
        public static uint2 operator -(uint2 a, uint b) { return new uint2((a.x - b), (a.y - b)); }
        public static uint2 operator -(uint a, uint2 b) { return new uint2((a - b.x), (a - b.y)); }
        public static uint2 operator *(uint2 a, uint2 b) { return new uint2((a.x * b.x), (a.y * b.y)); }
        public static uint2 operator *(uint2 a, uint b) { return new uint2((a.x * b), (a.y * b)); }
        public static uint2 operator *(uint a, uint2 b) { return new uint2((a * b.x), (a * b.y)); }
        public static uint2 operator /(uint2 a, uint2 b) { return new uint2((a.x / b.x), (a.y / b.y)); }
        public static uint2 operator /(uint2 a, uint b) { return new uint2((a.x / b), (a.y / b)); }
        public static uint2 operator /(uint a, uint2 b) { return new uint2((a / b.x), (a / b.y)); }
        public static uint2 operator %(uint2 a, uint2 b) { return new uint2((a.x % b.x), (a.y % b.y)); }
        public static uint2 operator %(uint2 a, uint b) { return new uint2((a.x % b), (a.y % b)); }
        public static uint2 operator %(uint a, uint2 b) { return new uint2((a % b.x), (a % b.y)); }
        public static uint2 operator ++(uint2 v) { return new uint2((v.x + 1), (v.y + 1)); }
        public static uint2 operator --(uint2 v) { return new uint2((v.x - 1), (v.y - 1)); }
        public static uint2 operator -(uint2 v) { return new uint2((uint)-v.x, (uint)-v.y); }
        public static uint2 operator +(uint2 v) { return v; }
        public static bool2 operator <(uint2 a, uint2 b) { return new bool2(a.x < b.x, a.y < b.y); }
        public static bool2 operator <(uint2 a, uint b) { return new bool2(a.x < b, a.y < b); }
        public static bool2 operator <(uint a, uint2 b) { return new bool2(a < b.x, a < b.y); }
        public static bool2 operator <=(uint2 a, uint2 b) { return new bool2(a.x <= b.x, a.y <= b.y); }
        public static bool2 operator <=(uint2 a, uint b) { return new bool2(a.x <= b, a.y <= b); }
        public static bool2 operator <=(uint a, uint2 b) { return new bool2(a <= b.x, a <= b.y); }
        public static bool2 operator >(uint2 a, uint2 b) { return new bool2(a.x > b.x, a.y > b.y); }
        public static bool2 operator >(uint2 a, uint b) { return new bool2(a.x > b, a.y > b); }
        public static bool2 operator >(uint a, uint2 b) { return new bool2(a > b.x, a > b.y); }
        public static bool2 operator >=(uint2 a, uint2 b) { return new bool2(a.x >= b.x, a.y >= b.y); }
        public static bool2 operator >=(uint2 a, uint b) { return new bool2(a.x >= b, a.y >= b); }
        public static bool2 operator >=(uint a, uint2 b) { return new bool2(a >= b.x, a >= b.y); }
        public static bool2 operator ==(uint2 a, uint2 b) { return new bool2(a.x == b.x, a.y == b.y); }
        public static bool2 operator ==(uint2 a, uint b) { return new bool2(a.x == b, a.y == b); }
        public static bool2 operator ==(uint a, uint2 b) { return new bool2(a == b.x, a == b.y); }
        public static bool2 operator !=(uint2 a, uint2 b) { return new bool2(a.x != b.x, a.y != b.y); }
        public static bool2 operator !=(uint2 a, uint b) { return new bool2(a.x != b, a.y != b); }
        public static bool2 operator !=(uint a, uint2 b) { return new bool2(a != b.x, a != b.y); }
        public static uint2 operator &(uint2 a, uint2 b) { return new uint2(a.x & b.x, a.y & b.y); }
        public static uint2 operator &(uint2 a, uint b) { return new uint2(a.x & b, a.y & b); }
        public static uint2 operator &(uint a, uint2 b) { return new uint2(a & b.x, a & b.y); }
        public static uint2 operator |(uint2 a, uint2 b) { return new uint2(a.x | b.x, a.y | b.y); }
        public static uint2 operator |(uint2 a, uint b) { return new uint2(a.x | b, a.y | b); }
        public static uint2 operator |(uint a, uint2 b) { return new uint2(a | b.x, a | b.y); }
        public static uint2 operator ^(uint2 a, uint2 b) { return new uint2(a.x ^ b.x, a.y ^ b.y); }
        public static uint2 operator ^(uint2 a, uint b) { return new uint2(a.x ^ b, a.y ^ b); }
        public static uint2 operator ^(uint a, uint2 b) { return new uint2(a ^ b.x, a ^ b.y); }
        public static uint2 operator ~(uint2 v) { return new uint2(~v.x, ~v.y); }
        public static uint2 operator <<(uint2 a, int n) { return new uint2(a.x << n, a.y << n); }
        public static uint2 operator >>(uint2 a, int n) { return new uint2(a.x >> n, a.y >> n); }
        /// <summary>
        /// An index outside 0..1 always throws ArgumentOutOfRangeException in this stub, unlike
        /// Unity.Mathematics, which reads the component through a pointer and checks the range,
        /// throwing ArgumentException, only when collection checks are enabled.
        /// </summary>
        public uint this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public bool Equals(uint2 rhs) { return x == rhs.x && y == rhs.y; }
        public override bool Equals(object o) { return o is uint2 v && Equals(v); }
        public override int GetHashCode() { return (int)math.hash(this); }
        public override string ToString() { return string.Format("uint2({0}, {1})", x, y); }
        public string ToString(string format, IFormatProvider formatProvider) { return string.Format("uint2({0}, {1})", x.ToString(format, formatProvider), y.ToString(format, formatProvider)); }
        public uint2 xx { get { return new uint2(x, x); } }
        public uint2 xy { get { return new uint2(x, y); } set { x = value.x; y = value.y; } }
        public uint2 yy { get { return new uint2(y, y); } }
        public uint3 xxx { get { return new uint3(x, x, x); } }
        public uint4 yyyy { get { return new uint4(y, y, y, y); } }
    }
}
