// Stand-in for Unity.Mathematics (float4): not the package; the members the game calls, with the same arithmetic, written for this build.
#pragma warning disable CS8981 // the package's type names are lower-case

using System;
using System.Runtime.CompilerServices;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct float4 : IEquatable<float4>, IFormattable
    {
        public float x;
        public float y;
        public float z;
        public float w;
        public static readonly float4 zero;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float4(float x, float y, float2 zw) { this.x = x; this.y = y; this.z = zw.x; this.w = zw.y; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float4(float x, float2 yz, float w) { this.x = x; this.y = yz.x; this.z = yz.y; this.w = w; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float4(float x, float3 yzw) { this.x = x; this.y = yzw.x; this.z = yzw.y; this.w = yzw.z; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float4(float2 xy, float z, float w) { this.x = xy.x; this.y = xy.y; this.z = z; this.w = w; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float4(float2 xy, float2 zw) { this.x = xy.x; this.y = xy.y; this.z = zw.x; this.w = zw.y; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float4(float3 xyz, float w) { this.x = xyz.x; this.y = xyz.y; this.z = xyz.z; this.w = w; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float4(float4 xyzw) { this.x = xyzw.x; this.y = xyzw.y; this.z = xyzw.z; this.w = xyzw.w; }
        public float4(float v) { this.x = v; this.y = v; this.z = v; this.w = v; }
        public float4(int v) { this.x = (float)v; this.y = (float)v; this.z = (float)v; this.w = (float)v; }
        public float4(int4 v) { this.x = (float)v.x; this.y = (float)v.y; this.z = (float)v.z; this.w = (float)v.w; }
        public float4(uint v) { this.x = (float)v; this.y = (float)v; this.z = (float)v; this.w = (float)v; }
        public float4(uint4 v) { this.x = (float)v.x; this.y = (float)v.y; this.z = (float)v.z; this.w = (float)v.w; }
        public float4(half v) { this.x = (float)v; this.y = (float)v; this.z = (float)v; this.w = (float)v; }
        public float4(half4 v) { this.x = (float)v.x; this.y = (float)v.y; this.z = (float)v.z; this.w = (float)v.w; }
        public float4(double v) { this.x = (float)v; this.y = (float)v; this.z = (float)v; this.w = (float)v; }
        public float4(double4 v) { this.x = (float)v.x; this.y = (float)v.y; this.z = (float)v.z; this.w = (float)v.w; }
        public float4(bool v) { this.x = (v ? 1f : 0f); this.y = (v ? 1f : 0f); this.z = (v ? 1f : 0f); this.w = (v ? 1f : 0f); }
        public float4(bool4 v) { this.x = (v.x ? 1f : 0f); this.y = (v.y ? 1f : 0f); this.z = (v.z ? 1f : 0f); this.w = (v.w ? 1f : 0f); }
        public static implicit operator float4(float v) { return new float4(v); }
        public static implicit operator float4(int v) { return new float4(v); }
        public static implicit operator float4(int4 v) { return new float4(v); }
        public static implicit operator float4(uint v) { return new float4(v); }
        public static implicit operator float4(uint4 v) { return new float4(v); }
        public static implicit operator float4(half v) { return new float4(v); }
        public static implicit operator float4(half4 v) { return new float4(v); }
        public static explicit operator float4(double v) { return new float4(v); }
        public static explicit operator float4(double4 v) { return new float4(v); }
        public static explicit operator float4(bool v) { return new float4(v); }
        public static explicit operator float4(bool4 v) { return new float4(v); }
        public static float4 operator +(float4 a, float4 b) { return new float4((a.x + b.x), (a.y + b.y), (a.z + b.z), (a.w + b.w)); }
        public static float4 operator +(float4 a, float b) { return new float4((a.x + b), (a.y + b), (a.z + b), (a.w + b)); }
        public static float4 operator +(float a, float4 b) { return new float4((a + b.x), (a + b.y), (a + b.z), (a + b.w)); }
        public static float4 operator -(float4 a, float4 b) { return new float4((a.x - b.x), (a.y - b.y), (a.z - b.z), (a.w - b.w)); }
        public static float4 operator -(float4 a, float b) { return new float4((a.x - b), (a.y - b), (a.z - b), (a.w - b)); }
        public static float4 operator -(float a, float4 b) { return new float4((a - b.x), (a - b.y), (a - b.z), (a - b.w)); }
        public static float4 operator *(float4 a, float4 b) { return new float4((a.x * b.x), (a.y * b.y), (a.z * b.z), (a.w * b.w)); }
        public static float4 operator *(float4 a, float b) { return new float4((a.x * b), (a.y * b), (a.z * b), (a.w * b)); }
        public static float4 operator *(float a, float4 b) { return new float4((a * b.x), (a * b.y), (a * b.z), (a * b.w)); }
        public static float4 operator /(float4 a, float4 b) { return new float4((a.x / b.x), (a.y / b.y), (a.z / b.z), (a.w / b.w)); }
        public static float4 operator /(float4 a, float b) { return new float4((a.x / b), (a.y / b), (a.z / b), (a.w / b)); }
        public static float4 operator /(float a, float4 b) { return new float4((a / b.x), (a / b.y), (a / b.z), (a / b.w)); }
        public static float4 operator %(float4 a, float4 b) { return new float4((a.x % b.x), (a.y % b.y), (a.z % b.z), (a.w % b.w)); }
        public static float4 operator %(float4 a, float b) { return new float4((a.x % b), (a.y % b), (a.z % b), (a.w % b)); }
        public static float4 operator %(float a, float4 b) { return new float4((a % b.x), (a % b.y), (a % b.z), (a % b.w)); }
        public static float4 operator ++(float4 v) { return new float4((v.x + 1), (v.y + 1), (v.z + 1), (v.w + 1)); }
        public static float4 operator --(float4 v) { return new float4((v.x - 1), (v.y - 1), (v.z - 1), (v.w - 1)); }
        public static float4 operator -(float4 v) { return new float4(-v.x, -v.y, -v.z, -v.w); }
        public static float4 operator +(float4 v) { return v; }
        public static bool4 operator <(float4 a, float4 b) { return new bool4(a.x < b.x, a.y < b.y, a.z < b.z, a.w < b.w); }
        public static bool4 operator <(float4 a, float b) { return new bool4(a.x < b, a.y < b, a.z < b, a.w < b); }
        public static bool4 operator <(float a, float4 b) { return new bool4(a < b.x, a < b.y, a < b.z, a < b.w); }
        public static bool4 operator <=(float4 a, float4 b) { return new bool4(a.x <= b.x, a.y <= b.y, a.z <= b.z, a.w <= b.w); }
        public static bool4 operator <=(float4 a, float b) { return new bool4(a.x <= b, a.y <= b, a.z <= b, a.w <= b); }
        public static bool4 operator <=(float a, float4 b) { return new bool4(a <= b.x, a <= b.y, a <= b.z, a <= b.w); }
        public static bool4 operator >(float4 a, float4 b) { return new bool4(a.x > b.x, a.y > b.y, a.z > b.z, a.w > b.w); }
        public static bool4 operator >(float4 a, float b) { return new bool4(a.x > b, a.y > b, a.z > b, a.w > b); }
        public static bool4 operator >(float a, float4 b) { return new bool4(a > b.x, a > b.y, a > b.z, a > b.w); }
        public static bool4 operator >=(float4 a, float4 b) { return new bool4(a.x >= b.x, a.y >= b.y, a.z >= b.z, a.w >= b.w); }
        public static bool4 operator >=(float4 a, float b) { return new bool4(a.x >= b, a.y >= b, a.z >= b, a.w >= b); }
        public static bool4 operator >=(float a, float4 b) { return new bool4(a >= b.x, a >= b.y, a >= b.z, a >= b.w); }
        public static bool4 operator ==(float4 a, float4 b) { return new bool4(a.x == b.x, a.y == b.y, a.z == b.z, a.w == b.w); }
        public static bool4 operator ==(float4 a, float b) { return new bool4(a.x == b, a.y == b, a.z == b, a.w == b); }
        public static bool4 operator ==(float a, float4 b) { return new bool4(a == b.x, a == b.y, a == b.z, a == b.w); }
        public static bool4 operator !=(float4 a, float4 b) { return new bool4(a.x != b.x, a.y != b.y, a.z != b.z, a.w != b.w); }
        public static bool4 operator !=(float4 a, float b) { return new bool4(a.x != b, a.y != b, a.z != b, a.w != b); }
        public static bool4 operator !=(float a, float4 b) { return new bool4(a != b.x, a != b.y, a != b.z, a != b.w); }
        public float this[int index]
        {
            // This switch always throws ArgumentOutOfRangeException for an index outside 0 to 3,
            // for both get and set. The package throws ArgumentException instead, and only when
            // collection checks are enabled.
            get { switch (index) { case 0: return x; case 1: return y; case 2: return z; case 3: return w; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; case 3: w = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public bool Equals(float4 rhs) { return x == rhs.x && y == rhs.y && z == rhs.z && w == rhs.w; }
        public override bool Equals(object o) { return o is float4 v && Equals(v); }
        public override int GetHashCode() { return (int)math.hash(this); }
        public override string ToString() { return string.Format("float4({0}f, {1}f, {2}f, {3}f)", x, y, z, w); }
        public string ToString(string format, IFormatProvider formatProvider) { return string.Format("float4({0}f, {1}f, {2}f, {3}f)", x.ToString(format, formatProvider), y.ToString(format, formatProvider), z.ToString(format, formatProvider), w.ToString(format, formatProvider)); }
        public float2 xx { get { return new float2(x, x); } }
        public float2 xy { get { return new float2(x, y); } set { x = value.x; y = value.y; } }
        public float2 xz { get { return new float2(x, z); } set { x = value.x; z = value.y; } }
        public float2 yy { get { return new float2(y, y); } }
        public float2 yz { get { return new float2(y, z); } set { y = value.x; z = value.y; } }
        public float2 zz { get { return new float2(z, z); } }
        public float2 zw { get { return new float2(z, w); } set { z = value.x; w = value.y; } }
        public float2 wx { get { return new float2(w, x); } set { w = value.x; x = value.y; } }
        public float2 wy { get { return new float2(w, y); } set { w = value.x; y = value.y; } }
        public float2 wz { get { return new float2(w, z); } set { w = value.x; z = value.y; } }
        public float2 ww { get { return new float2(w, w); } }
        public float3 xxx { get { return new float3(x, x, x); } }
        public float3 xyz { get { return new float3(x, y, z); } set { x = value.x; y = value.y; z = value.z; } }
        public float3 xzy { get { return new float3(x, z, y); } set { x = value.x; z = value.y; y = value.z; } }
        public float3 yzx { get { return new float3(y, z, x); } set { y = value.x; z = value.y; x = value.z; } }
        public float3 yzw { get { return new float3(y, z, w); } set { y = value.x; z = value.y; w = value.z; } }
        public float3 zxy { get { return new float3(z, x, y); } set { z = value.x; x = value.y; y = value.z; } }
        public float3 www { get { return new float3(w, w, w); } }
        public float4 xyzx { get { return new float4(x, y, z, x); } }
        public float4 xyzw { get { return new float4(x, y, z, w); } set { x = value.x; y = value.y; z = value.z; w = value.w; } }
        public float4 yyyy { get { return new float4(y, y, y, y); } }
        public float4 yzxy { get { return new float4(y, z, x, y); } }
        public float4 yzxz { get { return new float4(y, z, x, z); } }
        public float4 zxyy { get { return new float4(z, x, y, y); } }
        public float4 zxyz { get { return new float4(z, x, y, z); } }
        public float4 wwwx { get { return new float4(w, w, w, x); } }
        public float4 wwww { get { return new float4(w, w, w, w); } }
    }
}
