// Stand-in for Unity.Mathematics (uint4): not the package; the members the game calls, with the same arithmetic, written for this build.
#pragma warning disable CS8981 // the package's type names are lower-case

using System;
using System.Runtime.CompilerServices;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct uint4 : IEquatable<uint4>, IFormattable
    {
        public uint x;
        public uint y;
        public uint z;
        public uint w;
        public static readonly uint4 zero;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public uint4(uint x, uint y, uint z, uint w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public uint4(uint x, uint y, uint2 zw) { this.x = x; this.y = y; this.z = zw.x; this.w = zw.y; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public uint4(uint x, uint2 yz, uint w) { this.x = x; this.y = yz.x; this.z = yz.y; this.w = w; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public uint4(uint x, uint3 yzw) { this.x = x; this.y = yzw.x; this.z = yzw.y; this.w = yzw.z; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public uint4(uint2 xy, uint z, uint w) { this.x = xy.x; this.y = xy.y; this.z = z; this.w = w; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public uint4(uint2 xy, uint2 zw) { this.x = xy.x; this.y = xy.y; this.z = zw.x; this.w = zw.y; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public uint4(uint3 xyz, uint w) { this.x = xyz.x; this.y = xyz.y; this.z = xyz.z; this.w = w; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public uint4(uint4 xyzw) { this.x = xyzw.x; this.y = xyzw.y; this.z = xyzw.z; this.w = xyzw.w; }
        public uint4(uint v) { this.x = v; this.y = v; this.z = v; this.w = v; }
        public uint4(float v) { this.x = (uint)v; this.y = (uint)v; this.z = (uint)v; this.w = (uint)v; }
        public uint4(float4 v) { this.x = (uint)v.x; this.y = (uint)v.y; this.z = (uint)v.z; this.w = (uint)v.w; }
        public uint4(double v) { this.x = (uint)v; this.y = (uint)v; this.z = (uint)v; this.w = (uint)v; }
        public uint4(double4 v) { this.x = (uint)v.x; this.y = (uint)v.y; this.z = (uint)v.z; this.w = (uint)v.w; }
        public uint4(int v) { this.x = (uint)v; this.y = (uint)v; this.z = (uint)v; this.w = (uint)v; }
        public uint4(int4 v) { this.x = (uint)v.x; this.y = (uint)v.y; this.z = (uint)v.z; this.w = (uint)v.w; }
        public uint4(bool v) { this.x = (v ? 1u : 0u); this.y = (v ? 1u : 0u); this.z = (v ? 1u : 0u); this.w = (v ? 1u : 0u); }
        public uint4(bool4 v) { this.x = (v.x ? 1u : 0u); this.y = (v.y ? 1u : 0u); this.z = (v.z ? 1u : 0u); this.w = (v.w ? 1u : 0u); }
        public static implicit operator uint4(uint v) { return new uint4(v); }
        public static explicit operator uint4(float v) { return new uint4(v); }
        public static explicit operator uint4(float4 v) { return new uint4(v); }
        public static explicit operator uint4(double v) { return new uint4(v); }
        public static explicit operator uint4(double4 v) { return new uint4(v); }
        public static explicit operator uint4(int v) { return new uint4(v); }
        public static explicit operator uint4(int4 v) { return new uint4(v); }
        public static explicit operator uint4(bool v) { return new uint4(v); }
        public static explicit operator uint4(bool4 v) { return new uint4(v); }
        public static uint4 operator +(uint4 a, uint4 b) { return new uint4((a.x + b.x), (a.y + b.y), (a.z + b.z), (a.w + b.w)); }
        public static uint4 operator +(uint4 a, uint b) { return new uint4((a.x + b), (a.y + b), (a.z + b), (a.w + b)); }
        public static uint4 operator +(uint a, uint4 b) { return new uint4((a + b.x), (a + b.y), (a + b.z), (a + b.w)); }
        public static uint4 operator -(uint4 a, uint4 b) { return new uint4((a.x - b.x), (a.y - b.y), (a.z - b.z), (a.w - b.w)); }
        public static uint4 operator -(uint4 a, uint b) { return new uint4((a.x - b), (a.y - b), (a.z - b), (a.w - b)); }
        public static uint4 operator -(uint a, uint4 b) { return new uint4((a - b.x), (a - b.y), (a - b.z), (a - b.w)); }
        public static uint4 operator *(uint4 a, uint4 b) { return new uint4((a.x * b.x), (a.y * b.y), (a.z * b.z), (a.w * b.w)); }
        public static uint4 operator *(uint4 a, uint b) { return new uint4((a.x * b), (a.y * b), (a.z * b), (a.w * b)); }
        public static uint4 operator *(uint a, uint4 b) { return new uint4((a * b.x), (a * b.y), (a * b.z), (a * b.w)); }
        public static uint4 operator /(uint4 a, uint4 b) { return new uint4((a.x / b.x), (a.y / b.y), (a.z / b.z), (a.w / b.w)); }
        public static uint4 operator /(uint4 a, uint b) { return new uint4((a.x / b), (a.y / b), (a.z / b), (a.w / b)); }
        public static uint4 operator /(uint a, uint4 b) { return new uint4((a / b.x), (a / b.y), (a / b.z), (a / b.w)); }
        public static uint4 operator %(uint4 a, uint4 b) { return new uint4((a.x % b.x), (a.y % b.y), (a.z % b.z), (a.w % b.w)); }
        public static uint4 operator %(uint4 a, uint b) { return new uint4((a.x % b), (a.y % b), (a.z % b), (a.w % b)); }
        public static uint4 operator %(uint a, uint4 b) { return new uint4((a % b.x), (a % b.y), (a % b.z), (a % b.w)); }
        public static uint4 operator ++(uint4 v) { return new uint4((v.x + 1), (v.y + 1), (v.z + 1), (v.w + 1)); }
        public static uint4 operator --(uint4 v) { return new uint4((v.x - 1), (v.y - 1), (v.z - 1), (v.w - 1)); }
        public static uint4 operator -(uint4 v) { return new uint4((uint)-v.x, (uint)-v.y, (uint)-v.z, (uint)-v.w); }
        public static uint4 operator +(uint4 v) { return v; }
        public static bool4 operator <(uint4 a, uint4 b) { return new bool4(a.x < b.x, a.y < b.y, a.z < b.z, a.w < b.w); }
        public static bool4 operator <(uint4 a, uint b) { return new bool4(a.x < b, a.y < b, a.z < b, a.w < b); }
        public static bool4 operator <(uint a, uint4 b) { return new bool4(a < b.x, a < b.y, a < b.z, a < b.w); }
        public static bool4 operator <=(uint4 a, uint4 b) { return new bool4(a.x <= b.x, a.y <= b.y, a.z <= b.z, a.w <= b.w); }
        public static bool4 operator <=(uint4 a, uint b) { return new bool4(a.x <= b, a.y <= b, a.z <= b, a.w <= b); }
        public static bool4 operator <=(uint a, uint4 b) { return new bool4(a <= b.x, a <= b.y, a <= b.z, a <= b.w); }
        public static bool4 operator >(uint4 a, uint4 b) { return new bool4(a.x > b.x, a.y > b.y, a.z > b.z, a.w > b.w); }
        public static bool4 operator >(uint4 a, uint b) { return new bool4(a.x > b, a.y > b, a.z > b, a.w > b); }
        public static bool4 operator >(uint a, uint4 b) { return new bool4(a > b.x, a > b.y, a > b.z, a > b.w); }
        public static bool4 operator >=(uint4 a, uint4 b) { return new bool4(a.x >= b.x, a.y >= b.y, a.z >= b.z, a.w >= b.w); }
        public static bool4 operator >=(uint4 a, uint b) { return new bool4(a.x >= b, a.y >= b, a.z >= b, a.w >= b); }
        public static bool4 operator >=(uint a, uint4 b) { return new bool4(a >= b.x, a >= b.y, a >= b.z, a >= b.w); }
        public static bool4 operator ==(uint4 a, uint4 b) { return new bool4(a.x == b.x, a.y == b.y, a.z == b.z, a.w == b.w); }
        public static bool4 operator ==(uint4 a, uint b) { return new bool4(a.x == b, a.y == b, a.z == b, a.w == b); }
        public static bool4 operator ==(uint a, uint4 b) { return new bool4(a == b.x, a == b.y, a == b.z, a == b.w); }
        public static bool4 operator !=(uint4 a, uint4 b) { return new bool4(a.x != b.x, a.y != b.y, a.z != b.z, a.w != b.w); }
        public static bool4 operator !=(uint4 a, uint b) { return new bool4(a.x != b, a.y != b, a.z != b, a.w != b); }
        public static bool4 operator !=(uint a, uint4 b) { return new bool4(a != b.x, a != b.y, a != b.z, a != b.w); }
        public static uint4 operator &(uint4 a, uint4 b) { return new uint4(a.x & b.x, a.y & b.y, a.z & b.z, a.w & b.w); }
        public static uint4 operator &(uint4 a, uint b) { return new uint4(a.x & b, a.y & b, a.z & b, a.w & b); }
        public static uint4 operator &(uint a, uint4 b) { return new uint4(a & b.x, a & b.y, a & b.z, a & b.w); }
        public static uint4 operator |(uint4 a, uint4 b) { return new uint4(a.x | b.x, a.y | b.y, a.z | b.z, a.w | b.w); }
        public static uint4 operator |(uint4 a, uint b) { return new uint4(a.x | b, a.y | b, a.z | b, a.w | b); }
        public static uint4 operator |(uint a, uint4 b) { return new uint4(a | b.x, a | b.y, a | b.z, a | b.w); }
        public static uint4 operator ^(uint4 a, uint4 b) { return new uint4(a.x ^ b.x, a.y ^ b.y, a.z ^ b.z, a.w ^ b.w); }
        public static uint4 operator ^(uint4 a, uint b) { return new uint4(a.x ^ b, a.y ^ b, a.z ^ b, a.w ^ b); }
        public static uint4 operator ^(uint a, uint4 b) { return new uint4(a ^ b.x, a ^ b.y, a ^ b.z, a ^ b.w); }
        public static uint4 operator ~(uint4 v) { return new uint4(~v.x, ~v.y, ~v.z, ~v.w); }
        public static uint4 operator <<(uint4 a, int n) { return new uint4(a.x << n, a.y << n, a.z << n, a.w << n); }
        public static uint4 operator >>(uint4 a, int n) { return new uint4(a.x >> n, a.y >> n, a.z >> n, a.w >> n); }
        /// <summary>
        /// An index outside 0..3 always throws ArgumentOutOfRangeException in this stub, unlike
        /// Unity.Mathematics, which reads the component through a pointer and checks the range,
        /// throwing ArgumentException, only when collection checks are enabled.
        /// </summary>
        public uint this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; case 2: return z; case 3: return w; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; case 3: w = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public bool Equals(uint4 rhs) { return x == rhs.x && y == rhs.y && z == rhs.z && w == rhs.w; }
        public override bool Equals(object o) { return o is uint4 v && Equals(v); }
        public override int GetHashCode() { return (int)math.hash(this); }
        public override string ToString() { return string.Format("uint4({0}, {1}, {2}, {3})", x, y, z, w); }
        public string ToString(string format, IFormatProvider formatProvider) { return string.Format("uint4({0}, {1}, {2}, {3})", x.ToString(format, formatProvider), y.ToString(format, formatProvider), z.ToString(format, formatProvider), w.ToString(format, formatProvider)); }
        public uint2 xx { get { return new uint2(x, x); } }
        public uint2 xy { get { return new uint2(x, y); } set { x = value.x; y = value.y; } }
        public uint2 xz { get { return new uint2(x, z); } set { x = value.x; z = value.y; } }
        public uint2 yy { get { return new uint2(y, y); } }
        public uint2 yz { get { return new uint2(y, z); } set { y = value.x; z = value.y; } }
        public uint2 zz { get { return new uint2(z, z); } }
        public uint2 zw { get { return new uint2(z, w); } set { z = value.x; w = value.y; } }
        public uint2 wx { get { return new uint2(w, x); } set { w = value.x; x = value.y; } }
        public uint2 wy { get { return new uint2(w, y); } set { w = value.x; y = value.y; } }
        public uint2 wz { get { return new uint2(w, z); } set { w = value.x; z = value.y; } }
        public uint2 ww { get { return new uint2(w, w); } }
        public uint3 xxx { get { return new uint3(x, x, x); } }
        public uint3 xyz { get { return new uint3(x, y, z); } set { x = value.x; y = value.y; z = value.z; } }
        public uint3 xzy { get { return new uint3(x, z, y); } set { x = value.x; z = value.y; y = value.z; } }
        public uint3 yzx { get { return new uint3(y, z, x); } set { y = value.x; z = value.y; x = value.z; } }
        public uint3 yzw { get { return new uint3(y, z, w); } set { y = value.x; z = value.y; w = value.z; } }
        public uint3 zxy { get { return new uint3(z, x, y); } set { z = value.x; x = value.y; y = value.z; } }
        public uint3 www { get { return new uint3(w, w, w); } }
        public uint4 xyzx { get { return new uint4(x, y, z, x); } }
        public uint4 xyzw { get { return new uint4(x, y, z, w); } set { x = value.x; y = value.y; z = value.z; w = value.w; } }
        public uint4 yyyy { get { return new uint4(y, y, y, y); } }
        public uint4 yzxy { get { return new uint4(y, z, x, y); } }
        public uint4 yzxz { get { return new uint4(y, z, x, z); } }
        public uint4 zxyy { get { return new uint4(z, x, y, y); } }
        public uint4 zxyz { get { return new uint4(z, x, y, z); } }
        public uint4 wwwx { get { return new uint4(w, w, w, x); } }
        public uint4 wwww { get { return new uint4(w, w, w, w); } }
    }
}
