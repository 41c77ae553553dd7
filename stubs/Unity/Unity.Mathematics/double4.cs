// Stand-in for Unity.Mathematics (double4): not the package; the members the game calls, with the same arithmetic, written for this build.
#pragma warning disable CS8981 // the package's type names are lower-case

using System;
using System.Runtime.CompilerServices;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct double4 : IEquatable<double4>, IFormattable
    {
        /// <summary>
        /// Unlike the package's double4, this stub declares no static readonly zero field, so
        /// double4.zero does not compile here.
        /// </summary>
        public double x;
        public double y;
        public double z;
        public double w;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double4(double x, double y, double z, double w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double4(double x, double y, double2 zw) { this.x = x; this.y = y; this.z = zw.x; this.w = zw.y; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double4(double x, double2 yz, double w) { this.x = x; this.y = yz.x; this.z = yz.y; this.w = w; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double4(double x, double3 yzw) { this.x = x; this.y = yzw.x; this.z = yzw.y; this.w = yzw.z; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double4(double2 xy, double z, double w) { this.x = xy.x; this.y = xy.y; this.z = z; this.w = w; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double4(double2 xy, double2 zw) { this.x = xy.x; this.y = xy.y; this.z = zw.x; this.w = zw.y; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double4(double3 xyz, double w) { this.x = xyz.x; this.y = xyz.y; this.z = xyz.z; this.w = w; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double4(double4 xyzw) { this.x = xyzw.x; this.y = xyzw.y; this.z = xyzw.z; this.w = xyzw.w; }
        public double4(double v) { this.x = v; this.y = v; this.z = v; this.w = v; }
        public double4(float v) { this.x = (double)v; this.y = (double)v; this.z = (double)v; this.w = (double)v; }
        public double4(float4 v) { this.x = (double)v.x; this.y = (double)v.y; this.z = (double)v.z; this.w = (double)v.w; }
        public double4(int v) { this.x = (double)v; this.y = (double)v; this.z = (double)v; this.w = (double)v; }
        public double4(int4 v) { this.x = (double)v.x; this.y = (double)v.y; this.z = (double)v.z; this.w = (double)v.w; }
        public double4(uint v) { this.x = (double)v; this.y = (double)v; this.z = (double)v; this.w = (double)v; }
        public double4(uint4 v) { this.x = (double)v.x; this.y = (double)v.y; this.z = (double)v.z; this.w = (double)v.w; }
        public double4(half v) { this.x = (double)v; this.y = (double)v; this.z = (double)v; this.w = (double)v; }
        public double4(half4 v) { this.x = (double)v.x; this.y = (double)v.y; this.z = (double)v.z; this.w = (double)v.w; }
        public double4(bool v) { this.x = (v ? 1.0 : 0.0); this.y = (v ? 1.0 : 0.0); this.z = (v ? 1.0 : 0.0); this.w = (v ? 1.0 : 0.0); }
        public double4(bool4 v) { this.x = (v.x ? 1.0 : 0.0); this.y = (v.y ? 1.0 : 0.0); this.z = (v.z ? 1.0 : 0.0); this.w = (v.w ? 1.0 : 0.0); }
        public static implicit operator double4(double v) { return new double4(v); }
        public static implicit operator double4(float v) { return new double4(v); }
        public static implicit operator double4(float4 v) { return new double4(v); }
        public static implicit operator double4(int v) { return new double4(v); }
        public static implicit operator double4(int4 v) { return new double4(v); }
        public static implicit operator double4(uint v) { return new double4(v); }
        public static implicit operator double4(uint4 v) { return new double4(v); }
        public static implicit operator double4(half v) { return new double4(v); }
        public static implicit operator double4(half4 v) { return new double4(v); }
        public static explicit operator double4(bool v) { return new double4(v); }
        public static explicit operator double4(bool4 v) { return new double4(v); }
        public static double4 operator +(double4 a, double4 b) { return new double4((a.x + b.x), (a.y + b.y), (a.z + b.z), (a.w + b.w)); }
        public static double4 operator +(double4 a, double b) { return new double4((a.x + b), (a.y + b), (a.z + b), (a.w + b)); }
        public static double4 operator +(double a, double4 b) { return new double4((a + b.x), (a + b.y), (a + b.z), (a + b.w)); }
        public static double4 operator -(double4 a, double4 b) { return new double4((a.x - b.x), (a.y - b.y), (a.z - b.z), (a.w - b.w)); }
        public static double4 operator -(double4 a, double b) { return new double4((a.x - b), (a.y - b), (a.z - b), (a.w - b)); }
        public static double4 operator -(double a, double4 b) { return new double4((a - b.x), (a - b.y), (a - b.z), (a - b.w)); }
        public static double4 operator *(double4 a, double4 b) { return new double4((a.x * b.x), (a.y * b.y), (a.z * b.z), (a.w * b.w)); }
        public static double4 operator *(double4 a, double b) { return new double4((a.x * b), (a.y * b), (a.z * b), (a.w * b)); }
        public static double4 operator *(double a, double4 b) { return new double4((a * b.x), (a * b.y), (a * b.z), (a * b.w)); }
        public static double4 operator /(double4 a, double4 b) { return new double4((a.x / b.x), (a.y / b.y), (a.z / b.z), (a.w / b.w)); }
        public static double4 operator /(double4 a, double b) { return new double4((a.x / b), (a.y / b), (a.z / b), (a.w / b)); }
        public static double4 operator /(double a, double4 b) { return new double4((a / b.x), (a / b.y), (a / b.z), (a / b.w)); }
        public static double4 operator %(double4 a, double4 b) { return new double4((a.x % b.x), (a.y % b.y), (a.z % b.z), (a.w % b.w)); }
        public static double4 operator %(double4 a, double b) { return new double4((a.x % b), (a.y % b), (a.z % b), (a.w % b)); }
        public static double4 operator %(double a, double4 b) { return new double4((a % b.x), (a % b.y), (a % b.z), (a % b.w)); }
        public static double4 operator ++(double4 v) { return new double4((v.x + 1), (v.y + 1), (v.z + 1), (v.w + 1)); }
        public static double4 operator --(double4 v) { return new double4((v.x - 1), (v.y - 1), (v.z - 1), (v.w - 1)); }
        public static double4 operator -(double4 v) { return new double4(-v.x, -v.y, -v.z, -v.w); }
        public static double4 operator +(double4 v) { return v; }
        public static bool4 operator <(double4 a, double4 b) { return new bool4(a.x < b.x, a.y < b.y, a.z < b.z, a.w < b.w); }
        public static bool4 operator <(double4 a, double b) { return new bool4(a.x < b, a.y < b, a.z < b, a.w < b); }
        public static bool4 operator <(double a, double4 b) { return new bool4(a < b.x, a < b.y, a < b.z, a < b.w); }
        public static bool4 operator <=(double4 a, double4 b) { return new bool4(a.x <= b.x, a.y <= b.y, a.z <= b.z, a.w <= b.w); }
        public static bool4 operator <=(double4 a, double b) { return new bool4(a.x <= b, a.y <= b, a.z <= b, a.w <= b); }
        public static bool4 operator <=(double a, double4 b) { return new bool4(a <= b.x, a <= b.y, a <= b.z, a <= b.w); }
        public static bool4 operator >(double4 a, double4 b) { return new bool4(a.x > b.x, a.y > b.y, a.z > b.z, a.w > b.w); }
        public static bool4 operator >(double4 a, double b) { return new bool4(a.x > b, a.y > b, a.z > b, a.w > b); }
        public static bool4 operator >(double a, double4 b) { return new bool4(a > b.x, a > b.y, a > b.z, a > b.w); }
        public static bool4 operator >=(double4 a, double4 b) { return new bool4(a.x >= b.x, a.y >= b.y, a.z >= b.z, a.w >= b.w); }
        public static bool4 operator >=(double4 a, double b) { return new bool4(a.x >= b, a.y >= b, a.z >= b, a.w >= b); }
        public static bool4 operator >=(double a, double4 b) { return new bool4(a >= b.x, a >= b.y, a >= b.z, a >= b.w); }
        public static bool4 operator ==(double4 a, double4 b) { return new bool4(a.x == b.x, a.y == b.y, a.z == b.z, a.w == b.w); }
        public static bool4 operator ==(double4 a, double b) { return new bool4(a.x == b, a.y == b, a.z == b, a.w == b); }
        public static bool4 operator ==(double a, double4 b) { return new bool4(a == b.x, a == b.y, a == b.z, a == b.w); }
        public static bool4 operator !=(double4 a, double4 b) { return new bool4(a.x != b.x, a.y != b.y, a.z != b.z, a.w != b.w); }
        public static bool4 operator !=(double4 a, double b) { return new bool4(a.x != b, a.y != b, a.z != b, a.w != b); }
        public static bool4 operator !=(double a, double4 b) { return new bool4(a != b.x, a != b.y, a != b.z, a != b.w); }
        public double this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; case 2: return z; case 3: return w; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; case 3: w = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public bool Equals(double4 rhs) { return x == rhs.x && y == rhs.y && z == rhs.z && w == rhs.w; }
        public override bool Equals(object o) { return o is double4 v && Equals(v); }
        public override int GetHashCode() { return (int)math.hash(this); }
        public override string ToString() { return string.Format("double4({0}, {1}, {2}, {3})", x, y, z, w); }
        public string ToString(string format, IFormatProvider formatProvider) { return string.Format("double4({0}, {1}, {2}, {3})", x.ToString(format, formatProvider), y.ToString(format, formatProvider), z.ToString(format, formatProvider), w.ToString(format, formatProvider)); }
        /// <summary>
        /// Only this subset of swizzles exists, unlike Unity.Mathematics, which generates every
        /// combination of x, y, z and w for two-, three- and four-component results. Where the
        /// package gives a combination with no repeated component a setter, the stub follows the
        /// same rule for the ones it keeps. Code that reads a missing swizzle does not compile
        /// against this stub. Examples are xw, zy, wzyx or xyww.
        /// </summary>
        public double2 xx { get { return new double2(x, x); } }
        public double2 xy { get { return new double2(x, y); } set { x = value.x; y = value.y; } }
        public double2 xz { get { return new double2(x, z); } set { x = value.x; z = value.y; } }
        public double2 yy { get { return new double2(y, y); } }
        public double2 yz { get { return new double2(y, z); } set { y = value.x; z = value.y; } }
        public double2 zz { get { return new double2(z, z); } }
        public double2 zw { get { return new double2(z, w); } set { z = value.x; w = value.y; } }
        public double2 wx { get { return new double2(w, x); } set { w = value.x; x = value.y; } }
        public double2 wy { get { return new double2(w, y); } set { w = value.x; y = value.y; } }
        public double2 wz { get { return new double2(w, z); } set { w = value.x; z = value.y; } }
        public double2 ww { get { return new double2(w, w); } }
        public double3 xxx { get { return new double3(x, x, x); } }
        public double3 xyz { get { return new double3(x, y, z); } set { x = value.x; y = value.y; z = value.z; } }
        public double3 xzy { get { return new double3(x, z, y); } set { x = value.x; z = value.y; y = value.z; } }
        public double3 yzx { get { return new double3(y, z, x); } set { y = value.x; z = value.y; x = value.z; } }
        public double3 yzw { get { return new double3(y, z, w); } set { y = value.x; z = value.y; w = value.z; } }
        public double3 zxy { get { return new double3(z, x, y); } set { z = value.x; x = value.y; y = value.z; } }
        public double3 www { get { return new double3(w, w, w); } }
        public double4 xyzx { get { return new double4(x, y, z, x); } }
        public double4 xyzw { get { return new double4(x, y, z, w); } set { x = value.x; y = value.y; z = value.z; w = value.w; } }
        public double4 yyyy { get { return new double4(y, y, y, y); } }
        public double4 yzxy { get { return new double4(y, z, x, y); } }
        public double4 yzxz { get { return new double4(y, z, x, z); } }
        public double4 zxyy { get { return new double4(z, x, y, y); } }
        public double4 zxyz { get { return new double4(z, x, y, z); } }
        public double4 wwwx { get { return new double4(w, w, w, x); } }
        public double4 wwww { get { return new double4(w, w, w, w); } }
    }
}
