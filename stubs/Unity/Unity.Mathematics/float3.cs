// Stand-in for Unity.Mathematics (float3): not the package; the members the game calls, with the same arithmetic, written for this build.
#pragma warning disable CS8981 // the package's type names are lower-case

using System;
using System.Runtime.CompilerServices;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct float3 : IEquatable<float3>, IFormattable
    {
        public float x;
        public float y;
        public float z;
        public static readonly float3 zero;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float3(float x, float2 yz) { this.x = x; this.y = yz.x; this.z = yz.y; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float3(float2 xy, float z) { this.x = xy.x; this.y = xy.y; this.z = z; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float3(float3 xyz) { this.x = xyz.x; this.y = xyz.y; this.z = xyz.z; }
        public float3(float v) { this.x = v; this.y = v; this.z = v; }
        public float3(int v) { this.x = (float)v; this.y = (float)v; this.z = (float)v; }
        public float3(int3 v) { this.x = (float)v.x; this.y = (float)v.y; this.z = (float)v.z; }
        public float3(uint v) { this.x = (float)v; this.y = (float)v; this.z = (float)v; }
        public float3(uint3 v) { this.x = (float)v.x; this.y = (float)v.y; this.z = (float)v.z; }
        public float3(half v) { this.x = (float)v; this.y = (float)v; this.z = (float)v; }
        public float3(half3 v) { this.x = (float)v.x; this.y = (float)v.y; this.z = (float)v.z; }
        public float3(double v) { this.x = (float)v; this.y = (float)v; this.z = (float)v; }
        public float3(double3 v) { this.x = (float)v.x; this.y = (float)v.y; this.z = (float)v.z; }
        public float3(bool v) { this.x = (v ? 1f : 0f); this.y = (v ? 1f : 0f); this.z = (v ? 1f : 0f); }
        public float3(bool3 v) { this.x = (v.x ? 1f : 0f); this.y = (v.y ? 1f : 0f); this.z = (v.z ? 1f : 0f); }
        public static implicit operator float3(float v) { return new float3(v); }
        public static implicit operator float3(int v) { return new float3(v); }
        public static implicit operator float3(int3 v) { return new float3(v); }
        public static implicit operator float3(uint v) { return new float3(v); }
        public static implicit operator float3(uint3 v) { return new float3(v); }
        public static implicit operator float3(half v) { return new float3(v); }
        public static implicit operator float3(half3 v) { return new float3(v); }
        public static explicit operator float3(double v) { return new float3(v); }
        public static explicit operator float3(double3 v) { return new float3(v); }
        public static explicit operator float3(bool v) { return new float3(v); }
        public static explicit operator float3(bool3 v) { return new float3(v); }
        public static float3 operator +(float3 a, float3 b) { return new float3((a.x + b.x), (a.y + b.y), (a.z + b.z)); }
        public static float3 operator +(float3 a, float b) { return new float3((a.x + b), (a.y + b), (a.z + b)); }
        public static float3 operator +(float a, float3 b) { return new float3((a + b.x), (a + b.y), (a + b.z)); }
        public static float3 operator -(float3 a, float3 b) { return new float3((a.x - b.x), (a.y - b.y), (a.z - b.z)); }
        public static float3 operator -(float3 a, float b) { return new float3((a.x - b), (a.y - b), (a.z - b)); }
        public static float3 operator -(float a, float3 b) { return new float3((a - b.x), (a - b.y), (a - b.z)); }
        public static float3 operator *(float3 a, float3 b) { return new float3((a.x * b.x), (a.y * b.y), (a.z * b.z)); }
        public static float3 operator *(float3 a, float b) { return new float3((a.x * b), (a.y * b), (a.z * b)); }
        public static float3 operator *(float a, float3 b) { return new float3((a * b.x), (a * b.y), (a * b.z)); }
        public static float3 operator /(float3 a, float3 b) { return new float3((a.x / b.x), (a.y / b.y), (a.z / b.z)); }
        public static float3 operator /(float3 a, float b) { return new float3((a.x / b), (a.y / b), (a.z / b)); }
        public static float3 operator /(float a, float3 b) { return new float3((a / b.x), (a / b.y), (a / b.z)); }
        public static float3 operator %(float3 a, float3 b) { return new float3((a.x % b.x), (a.y % b.y), (a.z % b.z)); }
        public static float3 operator %(float3 a, float b) { return new float3((a.x % b), (a.y % b), (a.z % b)); }
        public static float3 operator %(float a, float3 b) { return new float3((a % b.x), (a % b.y), (a % b.z)); }
        public static float3 operator ++(float3 v) { return new float3((v.x + 1), (v.y + 1), (v.z + 1)); }
        public static float3 operator --(float3 v) { return new float3((v.x - 1), (v.y - 1), (v.z - 1)); }
        public static float3 operator -(float3 v) { return new float3(-v.x, -v.y, -v.z); }
        public static float3 operator +(float3 v) { return v; }
        public static bool3 operator <(float3 a, float3 b) { return new bool3(a.x < b.x, a.y < b.y, a.z < b.z); }
        public static bool3 operator <(float3 a, float b) { return new bool3(a.x < b, a.y < b, a.z < b); }
        public static bool3 operator <(float a, float3 b) { return new bool3(a < b.x, a < b.y, a < b.z); }
        public static bool3 operator <=(float3 a, float3 b) { return new bool3(a.x <= b.x, a.y <= b.y, a.z <= b.z); }
        public static bool3 operator <=(float3 a, float b) { return new bool3(a.x <= b, a.y <= b, a.z <= b); }
        public static bool3 operator <=(float a, float3 b) { return new bool3(a <= b.x, a <= b.y, a <= b.z); }
        public static bool3 operator >(float3 a, float3 b) { return new bool3(a.x > b.x, a.y > b.y, a.z > b.z); }
        public static bool3 operator >(float3 a, float b) { return new bool3(a.x > b, a.y > b, a.z > b); }
        public static bool3 operator >(float a, float3 b) { return new bool3(a > b.x, a > b.y, a > b.z); }
        public static bool3 operator >=(float3 a, float3 b) { return new bool3(a.x >= b.x, a.y >= b.y, a.z >= b.z); }
        public static bool3 operator >=(float3 a, float b) { return new bool3(a.x >= b, a.y >= b, a.z >= b); }
        public static bool3 operator >=(float a, float3 b) { return new bool3(a >= b.x, a >= b.y, a >= b.z); }
        public static bool3 operator ==(float3 a, float3 b) { return new bool3(a.x == b.x, a.y == b.y, a.z == b.z); }
        public static bool3 operator ==(float3 a, float b) { return new bool3(a.x == b, a.y == b, a.z == b); }
        public static bool3 operator ==(float a, float3 b) { return new bool3(a == b.x, a == b.y, a == b.z); }
        public static bool3 operator !=(float3 a, float3 b) { return new bool3(a.x != b.x, a.y != b.y, a.z != b.z); }
        public static bool3 operator !=(float3 a, float b) { return new bool3(a.x != b, a.y != b, a.z != b); }
        public static bool3 operator !=(float a, float3 b) { return new bool3(a != b.x, a != b.y, a != b.z); }
        public float this[int index]
        {
            // An index outside 0..2 always throws ArgumentOutOfRangeException on get and on set,
            // unlike Unity, which throws ArgumentException, and only when collection checks are
            // enabled.
            get { switch (index) { case 0: return x; case 1: return y; case 2: return z; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public bool Equals(float3 rhs) { return x == rhs.x && y == rhs.y && z == rhs.z; }
        public override bool Equals(object o) { return o is float3 v && Equals(v); }
        public override int GetHashCode() { return (int)math.hash(this); }
        public override string ToString() { return string.Format("float3({0}f, {1}f, {2}f)", x, y, z); }
        public string ToString(string format, IFormatProvider formatProvider) { return string.Format("float3({0}f, {1}f, {2}f)", x.ToString(format, formatProvider), y.ToString(format, formatProvider), z.ToString(format, formatProvider)); }
        /// <summary>
        /// Only these swizzles exist here. Unity defines every two-, three- and four-letter
        /// combination of x, y and z, including yx, zx and zy with setters. Any other swizzle will
        /// not compile against this stub.
        /// </summary>
        public float2 xx { get { return new float2(x, x); } }
        public float2 xy { get { return new float2(x, y); } set { x = value.x; y = value.y; } }
        public float2 xz { get { return new float2(x, z); } set { x = value.x; z = value.y; } }
        public float2 yy { get { return new float2(y, y); } }
        public float2 yz { get { return new float2(y, z); } set { y = value.x; z = value.y; } }
        public float2 zz { get { return new float2(z, z); } }
        public float3 xxx { get { return new float3(x, x, x); } }
        public float3 xyz { get { return new float3(x, y, z); } set { x = value.x; y = value.y; z = value.z; } }
        public float3 xzy { get { return new float3(x, z, y); } set { x = value.x; z = value.y; y = value.z; } }
        public float3 yzx { get { return new float3(y, z, x); } set { y = value.x; z = value.y; x = value.z; } }
        public float3 zxy { get { return new float3(z, x, y); } set { z = value.x; x = value.y; y = value.z; } }
        public float4 xyzx { get { return new float4(x, y, z, x); } }
        public float4 yyyy { get { return new float4(y, y, y, y); } }
        public float4 yzxy { get { return new float4(y, z, x, y); } }
        public float4 yzxz { get { return new float4(y, z, x, z); } }
        public float4 zxyy { get { return new float4(z, x, y, y); } }
        public float4 zxyz { get { return new float4(z, x, y, z); } }
    }
}
