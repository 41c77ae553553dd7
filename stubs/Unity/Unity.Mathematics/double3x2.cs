// Stand-in for Unity.Mathematics (double3x2): not the package; the same public shape and arithmetic, written for this build.
#pragma warning disable CS8981 // the package's type names are lower-case

using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct double3x2 : IEquatable<double3x2>, IFormattable
    {
        public double3 c0;
        public double3 c1;
        public double3x2(double3 c0, double3 c1) { this.c0 = c0; this.c1 = c1; }
        public double3x2(double m00, double m01, double m10, double m11, double m20, double m21) { this.c0 = new double3(m00, m10, m20); this.c1 = new double3(m01, m11, m21); }
        public double3x2(double v) { this.c0 = v; this.c1 = v; }
        public double3x2(float3x2 v) { this.c0 = (double3)v.c0; this.c1 = (double3)v.c1; }
        public static implicit operator double3x2(double v) { return new double3x2(v); }
        public static implicit operator double3x2(float3x2 v) { return new double3x2(v); }
        public static double3x2 operator +(double3x2 a, double3x2 b) { return new double3x2(a.c0 + b.c0, a.c1 + b.c1); }
        public static double3x2 operator +(double3x2 a, double b) { return new double3x2(a.c0 + b, a.c1 + b); }
        public static double3x2 operator +(double a, double3x2 b) { return new double3x2(a + b.c0, a + b.c1); }
        public static double3x2 operator -(double3x2 a, double3x2 b) { return new double3x2(a.c0 - b.c0, a.c1 - b.c1); }
        public static double3x2 operator -(double3x2 a, double b) { return new double3x2(a.c0 - b, a.c1 - b); }
        public static double3x2 operator -(double a, double3x2 b) { return new double3x2(a - b.c0, a - b.c1); }
        public static double3x2 operator *(double3x2 a, double3x2 b) { return new double3x2(a.c0 * b.c0, a.c1 * b.c1); }
        public static double3x2 operator *(double3x2 a, double b) { return new double3x2(a.c0 * b, a.c1 * b); }
        public static double3x2 operator *(double a, double3x2 b) { return new double3x2(a * b.c0, a * b.c1); }
        public static double3x2 operator /(double3x2 a, double3x2 b) { return new double3x2(a.c0 / b.c0, a.c1 / b.c1); }
        public static double3x2 operator /(double3x2 a, double b) { return new double3x2(a.c0 / b, a.c1 / b); }
        public static double3x2 operator /(double a, double3x2 b) { return new double3x2(a / b.c0, a / b.c1); }
        public static double3x2 operator %(double3x2 a, double3x2 b) { return new double3x2(a.c0 % b.c0, a.c1 % b.c1); }
        public static double3x2 operator %(double3x2 a, double b) { return new double3x2(a.c0 % b, a.c1 % b); }
        public static double3x2 operator %(double a, double3x2 b) { return new double3x2(a % b.c0, a % b.c1); }
        public static double3x2 operator -(double3x2 v) { return new double3x2(-v.c0, -v.c1); }
        public unsafe ref double3 this[int index]
        {
            get { if ((uint)index >= 2) throw new ArgumentOutOfRangeException(nameof(index)); fixed (double3x2* p = &this) { return ref ((double3*)p)[index]; } }
        }
        public bool Equals(double3x2 rhs) { return c0.Equals(rhs.c0) && c1.Equals(rhs.c1); }
        public override bool Equals(object o) { return o is double3x2 v && Equals(v); }
        /// <summary>
        /// Combines the column hashes with a 17/31 multiply-add. Unity returns
        /// (int)math.hash(this), so hash values differ from the package.
        /// </summary>
        public override int GetHashCode() { int h = 17; h = h * 31 + c0.GetHashCode(); h = h * 31 + c1.GetHashCode(); return h; }
        /// <summary>
        /// Both ToString overloads nest each column's own text, column by column. Unity prints the
        /// six elements flat in row order: c0.x, c1.x, then c0.y, c1.y, then c0.z, c1.z.
        /// </summary>
        public override string ToString() { return "double3x2(" + c0.ToString() + ", " + c1.ToString() + ")"; }
        public string ToString(string format, IFormatProvider formatProvider) { return "double3x2(" + c0.ToString(format, formatProvider) + ", " + c1.ToString(format, formatProvider) + ")"; }
    }
}
