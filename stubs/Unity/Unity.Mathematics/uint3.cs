// Stand-in for Unity.Mathematics (uint3): not the package; the members the game calls, with the same arithmetic, written for this build.
#pragma warning disable CS8981 // the package's type names are lower-case

using System;
using System.Runtime.CompilerServices;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct uint3 : IEquatable<uint3>, IFormattable
    {
        public uint x;
        public uint y;
        public uint z;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public uint3(uint x, uint y, uint z) { this.x = x; this.y = y; this.z = z; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public uint3(uint x, uint2 yz) { this.x = x; this.y = yz.x; this.z = yz.y; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public uint3(uint2 xy, uint z) { this.x = xy.x; this.y = xy.y; this.z = z; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public uint3(uint3 xyz) { this.x = xyz.x; this.y = xyz.y; this.z = xyz.z; }
        public uint3(uint v) { this.x = v; this.y = v; this.z = v; }
        public uint3(float v) { this.x = (uint)v; this.y = (uint)v; this.z = (uint)v; }
        public uint3(float3 v) { this.x = (uint)v.x; this.y = (uint)v.y; this.z = (uint)v.z; }
        public uint3(double v) { this.x = (uint)v; this.y = (uint)v; this.z = (uint)v; }
        public uint3(double3 v) { this.x = (uint)v.x; this.y = (uint)v.y; this.z = (uint)v.z; }
        public uint3(int v) { this.x = (uint)v; this.y = (uint)v; this.z = (uint)v; }
        public uint3(int3 v) { this.x = (uint)v.x; this.y = (uint)v.y; this.z = (uint)v.z; }
        public uint3(bool v) { this.x = (v ? 1u : 0u); this.y = (v ? 1u : 0u); this.z = (v ? 1u : 0u); }
        public uint3(bool3 v) { this.x = (v.x ? 1u : 0u); this.y = (v.y ? 1u : 0u); this.z = (v.z ? 1u : 0u); }
        public static implicit operator uint3(uint v) { return new uint3(v); }
        public static explicit operator uint3(float v) { return new uint3(v); }
        public static explicit operator uint3(float3 v) { return new uint3(v); }
        public static explicit operator uint3(double v) { return new uint3(v); }
        public static explicit operator uint3(double3 v) { return new uint3(v); }
        public static explicit operator uint3(int v) { return new uint3(v); }
        public static explicit operator uint3(int3 v) { return new uint3(v); }
        public static explicit operator uint3(bool v) { return new uint3(v); }
        public static explicit operator uint3(bool3 v) { return new uint3(v); }
        public static uint3 operator +(uint3 a, uint3 b) { return new uint3((a.x + b.x), (a.y + b.y), (a.z + b.z)); }
        public static uint3 operator +(uint3 a, uint b) { return new uint3((a.x + b), (a.y + b), (a.z + b)); }
        public static uint3 operator +(uint a, uint3 b) { return new uint3((a + b.x), (a + b.y), (a + b.z)); }
        public static uint3 operator -(uint3 a, uint3 b) { return new uint3((a.x - b.x), (a.y - b.y), (a.z - b.z)); }
        public static uint3 operator -(uint3 a, uint b) { return new uint3((a.x - b), (a.y - b), (a.z - b)); }
        public static uint3 operator -(uint a, uint3 b) { return new uint3((a - b.x), (a - b.y), (a - b.z)); }
        public static uint3 operator *(uint3 a, uint3 b) { return new uint3((a.x * b.x), (a.y * b.y), (a.z * b.z)); }
        public static uint3 operator *(uint3 a, uint b) { return new uint3((a.x * b), (a.y * b), (a.z * b)); }
        public static uint3 operator *(uint a, uint3 b) { return new uint3((a * b.x), (a * b.y), (a * b.z)); }
        public static uint3 operator /(uint3 a, uint3 b) { return new uint3((a.x / b.x), (a.y / b.y), (a.z / b.z)); }
        public static uint3 operator /(uint3 a, uint b) { return new uint3((a.x / b), (a.y / b), (a.z / b)); }
        public static uint3 operator /(uint a, uint3 b) { return new uint3((a / b.x), (a / b.y), (a / b.z)); }
        public static uint3 operator %(uint3 a, uint3 b) { return new uint3((a.x % b.x), (a.y % b.y), (a.z % b.z)); }
        public static uint3 operator %(uint3 a, uint b) { return new uint3((a.x % b), (a.y % b), (a.z % b)); }
        public static uint3 operator %(uint a, uint3 b) { return new uint3((a % b.x), (a % b.y), (a % b.z)); }
        public static uint3 operator ++(uint3 v) { return new uint3((v.x + 1), (v.y + 1), (v.z + 1)); }
        public static uint3 operator --(uint3 v) { return new uint3((v.x - 1), (v.y - 1), (v.z - 1)); }
        public static uint3 operator -(uint3 v) { return new uint3((uint)-v.x, (uint)-v.y, (uint)-v.z); }
        public static uint3 operator +(uint3 v) { return v; }
        public static bool3 operator <(uint3 a, uint3 b) { return new bool3(a.x < b.x, a.y < b.y, a.z < b.z); }
        public static bool3 operator <(uint3 a, uint b) { return new bool3(a.x < b, a.y < b, a.z < b); }
        public static bool3 operator <(uint a, uint3 b) { return new bool3(a < b.x, a < b.y, a < b.z); }
        public static bool3 operator <=(uint3 a, uint3 b) { return new bool3(a.x <= b.x, a.y <= b.y, a.z <= b.z); }
        public static bool3 operator <=(uint3 a, uint b) { return new bool3(a.x <= b, a.y <= b, a.z <= b); }
        public static bool3 operator <=(uint a, uint3 b) { return new bool3(a <= b.x, a <= b.y, a <= b.z); }
        public static bool3 operator >(uint3 a, uint3 b) { return new bool3(a.x > b.x, a.y > b.y, a.z > b.z); }
        public static bool3 operator >(uint3 a, uint b) { return new bool3(a.x > b, a.y > b, a.z > b); }
        public static bool3 operator >(uint a, uint3 b) { return new bool3(a > b.x, a > b.y, a > b.z); }
        public static bool3 operator >=(uint3 a, uint3 b) { return new bool3(a.x >= b.x, a.y >= b.y, a.z >= b.z); }
        public static bool3 operator >=(uint3 a, uint b) { return new bool3(a.x >= b, a.y >= b, a.z >= b); }
        public static bool3 operator >=(uint a, uint3 b) { return new bool3(a >= b.x, a >= b.y, a >= b.z); }
        public static bool3 operator ==(uint3 a, uint3 b) { return new bool3(a.x == b.x, a.y == b.y, a.z == b.z); }
        public static bool3 operator ==(uint3 a, uint b) { return new bool3(a.x == b, a.y == b, a.z == b); }
        public static bool3 operator ==(uint a, uint3 b) { return new bool3(a == b.x, a == b.y, a == b.z); }
        public static bool3 operator !=(uint3 a, uint3 b) { return new bool3(a.x != b.x, a.y != b.y, a.z != b.z); }
        public static bool3 operator !=(uint3 a, uint b) { return new bool3(a.x != b, a.y != b, a.z != b); }
        public static bool3 operator !=(uint a, uint3 b) { return new bool3(a != b.x, a != b.y, a != b.z); }
        public static uint3 operator &(uint3 a, uint3 b) { return new uint3(a.x & b.x, a.y & b.y, a.z & b.z); }
        public static uint3 operator &(uint3 a, uint b) { return new uint3(a.x & b, a.y & b, a.z & b); }
        public static uint3 operator &(uint a, uint3 b) { return new uint3(a & b.x, a & b.y, a & b.z); }
        public static uint3 operator |(uint3 a, uint3 b) { return new uint3(a.x | b.x, a.y | b.y, a.z | b.z); }
        public static uint3 operator |(uint3 a, uint b) { return new uint3(a.x | b, a.y | b, a.z | b); }
        public static uint3 operator |(uint a, uint3 b) { return new uint3(a | b.x, a | b.y, a | b.z); }
        public static uint3 operator ^(uint3 a, uint3 b) { return new uint3(a.x ^ b.x, a.y ^ b.y, a.z ^ b.z); }
        public static uint3 operator ^(uint3 a, uint b) { return new uint3(a.x ^ b, a.y ^ b, a.z ^ b); }
        public static uint3 operator ^(uint a, uint3 b) { return new uint3(a ^ b.x, a ^ b.y, a ^ b.z); }
        public static uint3 operator ~(uint3 v) { return new uint3(~v.x, ~v.y, ~v.z); }
        public static uint3 operator <<(uint3 a, int n) { return new uint3(a.x << n, a.y << n, a.z << n); }
        public static uint3 operator >>(uint3 a, int n) { return new uint3(a.x >> n, a.y >> n, a.z >> n); }
        /// <summary>
        /// An index outside 0..2 always throws ArgumentOutOfRangeException in this stub, unlike
        /// Unity.Mathematics, which reads the component through a pointer and checks the range,
        /// throwing ArgumentException, only when collection checks are enabled.
        /// </summary>
        public uint this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; case 2: return z; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public bool Equals(uint3 rhs) { return x == rhs.x && y == rhs.y && z == rhs.z; }
        public override bool Equals(object o) { return o is uint3 v && Equals(v); }
        public override int GetHashCode() { return (int)math.hash(this); }
        public override string ToString() { return string.Format("uint3({0}, {1}, {2})", x, y, z); }
        public string ToString(string format, IFormatProvider formatProvider) { return string.Format("uint3({0}, {1}, {2})", x.ToString(format, formatProvider), y.ToString(format, formatProvider), z.ToString(format, formatProvider)); }
        public uint2 xx { get { return new uint2(x, x); } }
        public uint2 xy { get { return new uint2(x, y); } set { x = value.x; y = value.y; } }
        public uint2 xz { get { return new uint2(x, z); } set { x = value.x; z = value.y; } }
        public uint2 yy { get { return new uint2(y, y); } }
        public uint2 yz { get { return new uint2(y, z); } set { y = value.x; z = value.y; } }
        public uint2 zz { get { return new uint2(z, z); } }
        public uint3 xxx { get { return new uint3(x, x, x); } }
        public uint3 xyz { get { return new uint3(x, y, z); } set { x = value.x; y = value.y; z = value.z; } }
        public uint3 xzy { get { return new uint3(x, z, y); } set { x = value.x; z = value.y; y = value.z; } }
        public uint3 yzx { get { return new uint3(y, z, x); } set { y = value.x; z = value.y; x = value.z; } }
        public uint3 zxy { get { return new uint3(z, x, y); } set { z = value.x; x = value.y; y = value.z; } }
        public uint4 xyzx { get { return new uint4(x, y, z, x); } }
        public uint4 yyyy { get { return new uint4(y, y, y, y); } }
        public uint4 yzxy { get { return new uint4(y, z, x, y); } }
        public uint4 yzxz { get { return new uint4(y, z, x, z); } }
        public uint4 zxyy { get { return new uint4(z, x, y, y); } }
        public uint4 zxyz { get { return new uint4(z, x, y, z); } }
    }
}
