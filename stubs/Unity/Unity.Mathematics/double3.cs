// Stand-in for Unity.Mathematics (double3): not the package; the members the game calls, with the same arithmetic, written for this build.
#pragma warning disable CS8981 // the package's type names are lower-case

using System;
using System.Runtime.CompilerServices;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct double3 : IEquatable<double3>, IFormattable
    {
        public double x;
        public double y;
        public double z;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double3(double x, double2 yz) { this.x = x; this.y = yz.x; this.z = yz.y; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double3(double2 xy, double z) { this.x = xy.x; this.y = xy.y; this.z = z; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double3(double3 xyz) { this.x = xyz.x; this.y = xyz.y; this.z = xyz.z; }
        public double3(double v) { this.x = v; this.y = v; this.z = v; }
        public double3(float v) { this.x = (double)v; this.y = (double)v; this.z = (double)v; }
        public double3(float3 v) { this.x = (double)v.x; this.y = (double)v.y; this.z = (double)v.z; }
        public double3(int v) { this.x = (double)v; this.y = (double)v; this.z = (double)v; }
        public double3(int3 v) { this.x = (double)v.x; this.y = (double)v.y; this.z = (double)v.z; }
        public double3(uint v) { this.x = (double)v; this.y = (double)v; this.z = (double)v; }
        public double3(uint3 v) { this.x = (double)v.x; this.y = (double)v.y; this.z = (double)v.z; }
        public double3(half v) { this.x = (double)v; this.y = (double)v; this.z = (double)v; }
        public double3(half3 v) { this.x = (double)v.x; this.y = (double)v.y; this.z = (double)v.z; }
        public double3(bool v) { this.x = (v ? 1.0 : 0.0); this.y = (v ? 1.0 : 0.0); this.z = (v ? 1.0 : 0.0); }
        public double3(bool3 v) { this.x = (v.x ? 1.0 : 0.0); this.y = (v.y ? 1.0 : 0.0); this.z = (v.z ? 1.0 : 0.0); }
        public static implicit operator double3(double v) { return new double3(v); }
        public static implicit operator double3(float v) { return new double3(v); }
        public static implicit operator double3(float3 v) { return new double3(v); }
        public static implicit operator double3(int v) { return new double3(v); }
        public static implicit operator double3(int3 v) { return new double3(v); }
        public static implicit operator double3(uint v) { return new double3(v); }
        public static implicit operator double3(uint3 v) { return new double3(v); }
        public static implicit operator double3(half v) { return new double3(v); }
        public static implicit operator double3(half3 v) { return new double3(v); }
        public static explicit operator double3(bool v) { return new double3(v); }
        public static explicit operator double3(bool3 v) { return new double3(v); }
        public static double3 operator +(double3 a, double3 b) { return new double3((a.x + b.x), (a.y + b.y), (a.z + b.z)); }
        public static double3 operator +(double3 a, double b) { return new double3((a.x + b), (a.y + b), (a.z + b)); }
        public static double3 operator +(double a, double3 b) { return new double3((a + b.x), (a + b.y), (a + b.z)); }
        public static double3 operator -(double3 a, double3 b) { return new double3((a.x - b.x), (a.y - b.y), (a.z - b.z)); }
        public static double3 operator -(double3 a, double b) { return new double3((a.x - b), (a.y - b), (a.z - b)); }
        public static double3 operator -(double a, double3 b) { return new double3((a - b.x), (a - b.y), (a - b.z)); }
        public static double3 operator *(double3 a, double3 b) { return new double3((a.x * b.x), (a.y * b.y), (a.z * b.z)); }
        public static double3 operator *(double3 a, double b) { return new double3((a.x * b), (a.y * b), (a.z * b)); }
        public static double3 operator *(double a, double3 b) { return new double3((a * b.x), (a * b.y), (a * b.z)); }
        public static double3 operator /(double3 a, double3 b) { return new double3((a.x / b.x), (a.y / b.y), (a.z / b.z)); }
        public static double3 operator /(double3 a, double b) { return new double3((a.x / b), (a.y / b), (a.z / b)); }
        public static double3 operator /(double a, double3 b) { return new double3((a / b.x), (a / b.y), (a / b.z)); }
        public static double3 operator %(double3 a, double3 b) { return new double3((a.x % b.x), (a.y % b.y), (a.z % b.z)); }
        public static double3 operator %(double3 a, double b) { return new double3((a.x % b), (a.y % b), (a.z % b)); }
        public static double3 operator %(double a, double3 b) { return new double3((a % b.x), (a % b.y), (a % b.z)); }
        public static double3 operator ++(double3 v) { return new double3((v.x + 1), (v.y + 1), (v.z + 1)); }
        public static double3 operator --(double3 v) { return new double3((v.x - 1), (v.y - 1), (v.z - 1)); }
        public static double3 operator -(double3 v) { return new double3(-v.x, -v.y, -v.z); }
        public static double3 operator +(double3 v) { return v; }
        public static bool3 operator <(double3 a, double3 b) { return new bool3(a.x < b.x, a.y < b.y, a.z < b.z); }
        public static bool3 operator <(double3 a, double b) { return new bool3(a.x < b, a.y < b, a.z < b); }
        public static bool3 operator <(double a, double3 b) { return new bool3(a < b.x, a < b.y, a < b.z); }
        public static bool3 operator <=(double3 a, double3 b) { return new bool3(a.x <= b.x, a.y <= b.y, a.z <= b.z); }
        public static bool3 operator <=(double3 a, double b) { return new bool3(a.x <= b, a.y <= b, a.z <= b); }
        public static bool3 operator <=(double a, double3 b) { return new bool3(a <= b.x, a <= b.y, a <= b.z); }
        public static bool3 operator >(double3 a, double3 b) { return new bool3(a.x > b.x, a.y > b.y, a.z > b.z); }
        public static bool3 operator >(double3 a, double b) { return new bool3(a.x > b, a.y > b, a.z > b); }
        public static bool3 operator >(double a, double3 b) { return new bool3(a > b.x, a > b.y, a > b.z); }
        public static bool3 operator >=(double3 a, double3 b) { return new bool3(a.x >= b.x, a.y >= b.y, a.z >= b.z); }
        public static bool3 operator >=(double3 a, double b) { return new bool3(a.x >= b, a.y >= b, a.z >= b); }
        public static bool3 operator >=(double a, double3 b) { return new bool3(a >= b.x, a >= b.y, a >= b.z); }
        public static bool3 operator ==(double3 a, double3 b) { return new bool3(a.x == b.x, a.y == b.y, a.z == b.z); }
        public static bool3 operator ==(double3 a, double b) { return new bool3(a.x == b, a.y == b, a.z == b); }
        public static bool3 operator ==(double a, double3 b) { return new bool3(a == b.x, a == b.y, a == b.z); }
        public static bool3 operator !=(double3 a, double3 b) { return new bool3(a.x != b.x, a.y != b.y, a.z != b.z); }
        public static bool3 operator !=(double3 a, double b) { return new bool3(a.x != b, a.y != b, a.z != b); }
        public static bool3 operator !=(double a, double3 b) { return new bool3(a != b.x, a != b.y, a != b.z); }
        /// <summary>
        /// An index outside 0 to 2 always throws ArgumentOutOfRangeException here, while the
        /// package throws ArgumentException only when collection checks are enabled.
        /// </summary>
        public double this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; case 2: return z; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public bool Equals(double3 rhs) { return x == rhs.x && y == rhs.y && z == rhs.z; }
        public override bool Equals(object o) { return o is double3 v && Equals(v); }
        public override int GetHashCode() { return (int)math.hash(this); }
        public override string ToString() { return string.Format("double3({0}, {1}, {2})", x, y, z); }
        public string ToString(string format, IFormatProvider formatProvider) { return string.Format("double3({0}, {1}, {2})", x.ToString(format, formatProvider), y.ToString(format, formatProvider), z.ToString(format, formatProvider)); }
        /// <summary>
        /// Only some of the package's swizzles exist here: six of the nine two-component, five of
        /// the twenty-seven three-component and six of the eighty-one four-component ones, where
        /// the package declares every combination.
        /// </summary>
        public double2 xx { get { return new double2(x, x); } }
        public double2 xy { get { return new double2(x, y); } set { x = value.x; y = value.y; } }
        public double2 xz { get { return new double2(x, z); } set { x = value.x; z = value.y; } }
        public double2 yy { get { return new double2(y, y); } }
        public double2 yz { get { return new double2(y, z); } set { y = value.x; z = value.y; } }
        public double2 zz { get { return new double2(z, z); } }
        public double3 xxx { get { return new double3(x, x, x); } }
        public double3 xyz { get { return new double3(x, y, z); } set { x = value.x; y = value.y; z = value.z; } }
        public double3 xzy { get { return new double3(x, z, y); } set { x = value.x; z = value.y; y = value.z; } }
        public double3 yzx { get { return new double3(y, z, x); } set { y = value.x; z = value.y; x = value.z; } }
        public double3 zxy { get { return new double3(z, x, y); } set { z = value.x; x = value.y; y = value.z; } }
        public double4 xyzx { get { return new double4(x, y, z, x); } }
        public double4 yyyy { get { return new double4(y, y, y, y); } }
        public double4 yzxy { get { return new double4(y, z, x, y); } }
        public double4 yzxz { get { return new double4(y, z, x, z); } }
        public double4 zxyy { get { return new double4(z, x, y, y); } }
        public double4 zxyz { get { return new double4(z, x, y, z); } }
    }
}
