// Stand-in for Unity.Mathematics (double2): not the package; the members the game calls, with the same arithmetic, written for this build.
#pragma warning disable CS8981 // the package's type names are lower-case

using System;
using System.Runtime.CompilerServices;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct double2 : IEquatable<double2>, IFormattable
    {
        public double x;
        public double y;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double2(double x, double y) { this.x = x; this.y = y; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double2(double2 xy) { this.x = xy.x; this.y = xy.y; }
        public double2(double v) { this.x = v; this.y = v; }
        public double2(float v) { this.x = (double)v; this.y = (double)v; }
        public double2(float2 v) { this.x = (double)v.x; this.y = (double)v.y; }
        public double2(int v) { this.x = (double)v; this.y = (double)v; }
        public double2(int2 v) { this.x = (double)v.x; this.y = (double)v.y; }
        public double2(uint v) { this.x = (double)v; this.y = (double)v; }
        public double2(uint2 v) { this.x = (double)v.x; this.y = (double)v.y; }
        public double2(half v) { this.x = (double)v; this.y = (double)v; }
        public double2(half2 v) { this.x = (double)v.x; this.y = (double)v.y; }
        public double2(bool v) { this.x = (v ? 1.0 : 0.0); this.y = (v ? 1.0 : 0.0); }
        public double2(bool2 v) { this.x = (v.x ? 1.0 : 0.0); this.y = (v.y ? 1.0 : 0.0); }
        public static implicit operator double2(double v) { return new double2(v); }
        public static implicit operator double2(float v) { return new double2(v); }
        public static implicit operator double2(float2 v) { return new double2(v); }
        public static implicit operator double2(int v) { return new double2(v); }
        public static implicit operator double2(int2 v) { return new double2(v); }
        public static implicit operator double2(uint v) { return new double2(v); }
        public static implicit operator double2(uint2 v) { return new double2(v); }
        public static implicit operator double2(half v) { return new double2(v); }
        public static implicit operator double2(half2 v) { return new double2(v); }
        public static explicit operator double2(bool v) { return new double2(v); }
        public static explicit operator double2(bool2 v) { return new double2(v); }
        public static double2 operator +(double2 a, double2 b) { return new double2((a.x + b.x), (a.y + b.y)); }
        public static double2 operator +(double2 a, double b) { return new double2((a.x + b), (a.y + b)); }
        public static double2 operator +(double a, double2 b) { return new double2((a + b.x), (a + b.y)); }
        public static double2 operator -(double2 a, double2 b) { return new double2((a.x - b.x), (a.y - b.y)); }
        public static double2 operator -(double2 a, double b) { return new double2((a.x - b), (a.y - b)); }
        public static double2 operator -(double a, double2 b) { return new double2((a - b.x), (a - b.y)); }
        public static double2 operator *(double2 a, double2 b) { return new double2((a.x * b.x), (a.y * b.y)); }
        public static double2 operator *(double2 a, double b) { return new double2((a.x * b), (a.y * b)); }
        public static double2 operator *(double a, double2 b) { return new double2((a * b.x), (a * b.y)); }
        public static double2 operator /(double2 a, double2 b) { return new double2((a.x / b.x), (a.y / b.y)); }
        public static double2 operator /(double2 a, double b) { return new double2((a.x / b), (a.y / b)); }
        public static double2 operator /(double a, double2 b) { return new double2((a / b.x), (a / b.y)); }
        public static double2 operator %(double2 a, double2 b) { return new double2((a.x % b.x), (a.y % b.y)); }
        public static double2 operator %(double2 a, double b) { return new double2((a.x % b), (a.y % b)); }
        public static double2 operator %(double a, double2 b) { return new double2((a % b.x), (a % b.y)); }
        public static double2 operator ++(double2 v) { return new double2((v.x + 1), (v.y + 1)); }
        public static double2 operator --(double2 v) { return new double2((v.x - 1), (v.y - 1)); }
        public static double2 operator -(double2 v) { return new double2(-v.x, -v.y); }
        public static double2 operator +(double2 v) { return v; }
        public static bool2 operator <(double2 a, double2 b) { return new bool2(a.x < b.x, a.y < b.y); }
        public static bool2 operator <(double2 a, double b) { return new bool2(a.x < b, a.y < b); }
        public static bool2 operator <(double a, double2 b) { return new bool2(a < b.x, a < b.y); }
        public static bool2 operator <=(double2 a, double2 b) { return new bool2(a.x <= b.x, a.y <= b.y); }
        public static bool2 operator <=(double2 a, double b) { return new bool2(a.x <= b, a.y <= b); }
        public static bool2 operator <=(double a, double2 b) { return new bool2(a <= b.x, a <= b.y); }
        public static bool2 operator >(double2 a, double2 b) { return new bool2(a.x > b.x, a.y > b.y); }
        public static bool2 operator >(double2 a, double b) { return new bool2(a.x > b, a.y > b); }
        public static bool2 operator >(double a, double2 b) { return new bool2(a > b.x, a > b.y); }
        public static bool2 operator >=(double2 a, double2 b) { return new bool2(a.x >= b.x, a.y >= b.y); }
        public static bool2 operator >=(double2 a, double b) { return new bool2(a.x >= b, a.y >= b); }
        public static bool2 operator >=(double a, double2 b) { return new bool2(a >= b.x, a >= b.y); }
        public static bool2 operator ==(double2 a, double2 b) { return new bool2(a.x == b.x, a.y == b.y); }
        public static bool2 operator ==(double2 a, double b) { return new bool2(a.x == b, a.y == b); }
        public static bool2 operator ==(double a, double2 b) { return new bool2(a == b.x, a == b.y); }
        public static bool2 operator !=(double2 a, double2 b) { return new bool2(a.x != b.x, a.y != b.y); }
        public static bool2 operator !=(double2 a, double b) { return new bool2(a.x != b, a.y != b); }
        public static bool2 operator !=(double a, double2 b) { return new bool2(a != b.x, a != b.y); }
        /// <summary>
        /// An index other than 0 or 1 always throws ArgumentOutOfRangeException in this stub;
        /// Unity.Mathematics checks the index only when its collection checks are compiled in, and
        /// then throws ArgumentException.
        /// </summary>
        public double this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public bool Equals(double2 rhs) { return x == rhs.x && y == rhs.y; }
        public override bool Equals(object o) { return o is double2 v && Equals(v); }
        public override int GetHashCode() { return (int)math.hash(this); }
        public override string ToString() { return string.Format("double2({0}, {1})", x, y); }
        public string ToString(string format, IFormatProvider formatProvider) { return string.Format("double2({0}, {1})", x.ToString(format, formatProvider), y.ToString(format, formatProvider)); }
        public double2 xx { get { return new double2(x, x); } }
        public double2 xy { get { return new double2(x, y); } set { x = value.x; y = value.y; } }
        public double2 yy { get { return new double2(y, y); } }
        public double3 xxx { get { return new double3(x, x, x); } }
        public double4 yyyy { get { return new double4(y, y, y, y); } }
    }
}
