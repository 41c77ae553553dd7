// Stand-in for Unity.Mathematics (double4x2): not the package; the same public shape and arithmetic, written for this build.
#pragma warning disable CS8981 // the package's type names are lower-case

using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct double4x2 : IEquatable<double4x2>, IFormattable
    {
        public double4 c0;
        public double4 c1;
        public double4x2(double4 c0, double4 c1) { this.c0 = c0; this.c1 = c1; }
        public double4x2(double m00, double m01, double m10, double m11, double m20, double m21, double m30, double m31) { this.c0 = new double4(m00, m10, m20, m30); this.c1 = new double4(m01, m11, m21, m31); }
        public double4x2(double v) { this.c0 = v; this.c1 = v; }
        public double4x2(float4x2 v) { this.c0 = (double4)v.c0; this.c1 = (double4)v.c1; }
        public static implicit operator double4x2(double v) { return new double4x2(v); }
        public static implicit operator double4x2(float4x2 v) { return new double4x2(v); }
        public static double4x2 operator +(double4x2 a, double4x2 b) { return new double4x2(a.c0 + b.c0, a.c1 + b.c1); }
        public static double4x2 operator +(double4x2 a, double b) { return new double4x2(a.c0 + b, a.c1 + b); }
        public static double4x2 operator +(double a, double4x2 b) { return new double4x2(a + b.c0, a + b.c1); }
        public static double4x2 operator -(double4x2 a, double4x2 b) { return new double4x2(a.c0 - b.c0, a.c1 - b.c1); }
        public static double4x2 operator -(double4x2 a, double b) { return new double4x2(a.c0 - b, a.c1 - b); }
        public static double4x2 operator -(double a, double4x2 b) { return new double4x2(a - b.c0, a - b.c1); }
        public static double4x2 operator *(double4x2 a, double4x2 b) { return new double4x2(a.c0 * b.c0, a.c1 * b.c1); }
        public static double4x2 operator *(double4x2 a, double b) { return new double4x2(a.c0 * b, a.c1 * b); }
        public static double4x2 operator *(double a, double4x2 b) { return new double4x2(a * b.c0, a * b.c1); }
        public static double4x2 operator /(double4x2 a, double4x2 b) { return new double4x2(a.c0 / b.c0, a.c1 / b.c1); }
        public static double4x2 operator /(double4x2 a, double b) { return new double4x2(a.c0 / b, a.c1 / b); }
        public static double4x2 operator /(double a, double4x2 b) { return new double4x2(a / b.c0, a / b.c1); }
        public static double4x2 operator %(double4x2 a, double4x2 b) { return new double4x2(a.c0 % b.c0, a.c1 % b.c1); }
        public static double4x2 operator %(double4x2 a, double b) { return new double4x2(a.c0 % b, a.c1 % b); }
        public static double4x2 operator %(double a, double4x2 b) { return new double4x2(a % b.c0, a % b.c1); }
        /// <summary>
        /// Unlike the package, there is no unary plus, ++ or --, and no element-wise comparison or
        /// ==/!= returning bool4x2.
        /// </summary>
        public static double4x2 operator -(double4x2 v) { return new double4x2(-v.c0, -v.c1); }
        public unsafe ref double4 this[int index]
        {
            get { if ((uint)index >= 2) throw new ArgumentOutOfRangeException(nameof(index)); fixed (double4x2* p = &this) { return ref ((double4*)p)[index]; } }
        }
        public bool Equals(double4x2 rhs) { return c0.Equals(rhs.c0) && c1.Equals(rhs.c1); }
        public override bool Equals(object o) { return o is double4x2 v && Equals(v); }
        /// <summary>
        /// The hash mixes the two column hashes with 17 and 31, unlike Unity.Mathematics, which
        /// returns math.hash of the matrix, so hash values differ from the package's.
        /// </summary>
        public override int GetHashCode() { int h = 17; h = h * 31 + c0.GetHashCode(); h = h * 31 + c1.GetHashCode(); return h; }
        /// <summary>
        /// Prints each column through double4.ToString, giving nested text like
        /// double4x2(double4(...), double4(...)), unlike Unity.Mathematics, which lists the eight
        /// elements flat in row order.
        /// </summary>
        public override string ToString() { return "double4x2(" + c0.ToString() + ", " + c1.ToString() + ")"; }
        public string ToString(string format, IFormatProvider formatProvider) { return "double4x2(" + c0.ToString(format, formatProvider) + ", " + c1.ToString(format, formatProvider) + ")"; }
    }
}
