// Stand-in for Unity.Mathematics (float2): not the package; the members the game calls, with the same arithmetic, written for this build.
#pragma warning disable CS8981 // the package's type names are lower-case

using System;
using System.Runtime.CompilerServices;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct float2 : IEquatable<float2>, IFormattable
    {
        public float x;
        public float y;
        public static readonly float2 zero;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float2(float x, float y) { this.x = x; this.y = y; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float2(float2 xy) { this.x = xy.x; this.y = xy.y; }
        public float2(float v) { this.x = v; this.y = v; }
        public float2(int v) { this.x = (float)v; this.y = (float)v; }
        public float2(int2 v) { this.x = (float)v.x; this.y = (float)v.y; }
        public float2(uint v) { this.x = (float)v; this.y = (float)v; }
        public float2(uint2 v) { this.x = (float)v.x; this.y = (float)v.y; }
        public float2(half v) { this.x = (float)v; this.y = (float)v; }
        public float2(half2 v) { this.x = (float)v.x; this.y = (float)v.y; }
        public float2(double v) { this.x = (float)v; this.y = (float)v; }
        public float2(double2 v) { this.x = (float)v.x; this.y = (float)v.y; }
        public float2(bool v) { this.x = (v ? 1f : 0f); this.y = (v ? 1f : 0f); }
        public float2(bool2 v) { this.x = (v.x ? 1f : 0f); this.y = (v.y ? 1f : 0f); }
        public static implicit operator float2(float v) { return new float2(v); }
        public static implicit operator float2(int v) { return new float2(v); }
        public static implicit operator float2(int2 v) { return new float2(v); }
        public static implicit operator float2(uint v) { return new float2(v); }
        public static implicit operator float2(uint2 v) { return new float2(v); }
        public static implicit operator float2(half v) { return new float2(v); }
        public static implicit operator float2(half2 v) { return new float2(v); }
        public static explicit operator float2(double v) { return new float2(v); }
        public static explicit operator float2(double2 v) { return new float2(v); }
        public static explicit operator float2(bool v) { return new float2(v); }
        public static explicit operator float2(bool2 v) { return new float2(v); }
        public static float2 operator +(float2 a, float2 b) { return new float2((a.x + b.x), (a.y + b.y)); }
        public static float2 operator +(float2 a, float b) { return new float2((a.x + b), (a.y + b)); }
        public static float2 operator +(float a, float2 b) { return new float2((a + b.x), (a + b.y)); }
        public static float2 operator -(float2 a, float2 b) { return new float2((a.x - b.x), (a.y - b.y)); }
        public static float2 operator -(float2 a, float b) { return new float2((a.x - b), (a.y - b)); }
        public static float2 operator -(float a, float2 b) { return new float2((a - b.x), (a - b.y)); }
        public static float2 operator *(float2 a, float2 b) { return new float2((a.x * b.x), (a.y * b.y)); }
        public static float2 operator *(float2 a, float b) { return new float2((a.x * b), (a.y * b)); }
        public static float2 operator *(float a, float2 b) { return new float2((a * b.x), (a * b.y)); }
        public static float2 operator /(float2 a, float2 b) { return new float2((a.x / b.x), (a.y / b.y)); }
        public static float2 operator /(float2 a, float b) { return new float2((a.x / b), (a.y / b)); }
        public static float2 operator /(float a, float2 b) { return new float2((a / b.x), (a / b.y)); }
        public static float2 operator %(float2 a, float2 b) { return new float2((a.x % b.x), (a.y % b.y)); }
        public static float2 operator %(float2 a, float b) { return new float2((a.x % b), (a.y % b)); }
        public static float2 operator %(float a, float2 b) { return new float2((a % b.x), (a % b.y)); }
        public static float2 operator ++(float2 v) { return new float2((v.x + 1), (v.y + 1)); }
        public static float2 operator --(float2 v) { return new float2((v.x - 1), (v.y - 1)); }
        public static float2 operator -(float2 v) { return new float2(-v.x, -v.y); }
        public static float2 operator +(float2 v) { return v; }
        public static bool2 operator <(float2 a, float2 b) { return new bool2(a.x < b.x, a.y < b.y); }
        public static bool2 operator <(float2 a, float b) { return new bool2(a.x < b, a.y < b); }
        public static bool2 operator <(float a, float2 b) { return new bool2(a < b.x, a < b.y); }
        public static bool2 operator <=(float2 a, float2 b) { return new bool2(a.x <= b.x, a.y <= b.y); }
        public static bool2 operator <=(float2 a, float b) { return new bool2(a.x <= b, a.y <= b); }
        public static bool2 operator <=(float a, float2 b) { return new bool2(a <= b.x, a <= b.y); }
        public static bool2 operator >(float2 a, float2 b) { return new bool2(a.x > b.x, a.y > b.y); }
        public static bool2 operator >(float2 a, float b) { return new bool2(a.x > b, a.y > b); }
        public static bool2 operator >(float a, float2 b) { return new bool2(a > b.x, a > b.y); }
        public static bool2 operator >=(float2 a, float2 b) { return new bool2(a.x >= b.x, a.y >= b.y); }
        public static bool2 operator >=(float2 a, float b) { return new bool2(a.x >= b, a.y >= b); }
        public static bool2 operator >=(float a, float2 b) { return new bool2(a >= b.x, a >= b.y); }
        public static bool2 operator ==(float2 a, float2 b) { return new bool2(a.x == b.x, a.y == b.y); }
        public static bool2 operator ==(float2 a, float b) { return new bool2(a.x == b, a.y == b); }
        public static bool2 operator ==(float a, float2 b) { return new bool2(a == b.x, a == b.y); }
        public static bool2 operator !=(float2 a, float2 b) { return new bool2(a.x != b.x, a.y != b.y); }
        public static bool2 operator !=(float2 a, float b) { return new bool2(a.x != b, a.y != b); }
        public static bool2 operator !=(float a, float2 b) { return new bool2(a != b.x, a != b.y); }
        public float this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public bool Equals(float2 rhs) { return x == rhs.x && y == rhs.y; }
        public override bool Equals(object o) { return o is float2 v && Equals(v); }
        public override int GetHashCode() { return (int)math.hash(this); }
        public override string ToString() { return string.Format("float2({0}f, {1}f)", x, y); }
        public string ToString(string format, IFormatProvider formatProvider) { return string.Format("float2({0}f, {1}f)", x.ToString(format, formatProvider), y.ToString(format, formatProvider)); }
        /// <summary>
        /// Only these five swizzles exist, unlike Unity.Mathematics, which generates every
        /// combination of x and y for two-, three- and four-component results. Code that reads a
        /// missing one does not compile against this stub. Examples are yx (which the package can
        /// also set), xyxy or yxx.
        /// </summary>
        public float2 xx { get { return new float2(x, x); } }
        public float2 xy { get { return new float2(x, y); } set { x = value.x; y = value.y; } }
        public float2 yy { get { return new float2(y, y); } }
        public float3 xxx { get { return new float3(x, x, x); } }
        public float4 yyyy { get { return new float4(y, y, y, y); } }
    }
}
