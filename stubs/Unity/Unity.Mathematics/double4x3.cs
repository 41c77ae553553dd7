// Stand-in for Unity.Mathematics (double4x3): not the package; the same public shape and arithmetic, written for this build.
#pragma warning disable CS8981 // the package's type names are lower-case

using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct double4x3 : IEquatable<double4x3>, IFormattable
    {
        public double4 c0;
        public double4 c1;
        public double4 c2;
        public double4x3(double4 c0, double4 c1, double4 c2) { this.c0 = c0; this.c1 = c1; this.c2 = c2; }
        public double4x3(double m00, double m01, double m02, double m10, double m11, double m12, double m20, double m21, double m22, double m30, double m31, double m32) { this.c0 = new double4(m00, m10, m20, m30); this.c1 = new double4(m01, m11, m21, m31); this.c2 = new double4(m02, m12, m22, m32); }
        public double4x3(double v) { this.c0 = v; this.c1 = v; this.c2 = v; }
        public double4x3(float4x3 v) { this.c0 = (double4)v.c0; this.c1 = (double4)v.c1; this.c2 = (double4)v.c2; }
        public static implicit operator double4x3(double v) { return new double4x3(v); }
        public static implicit operator double4x3(float4x3 v) { return new double4x3(v); }
        public static double4x3 operator +(double4x3 a, double4x3 b) { return new double4x3(a.c0 + b.c0, a.c1 + b.c1, a.c2 + b.c2); }
        public static double4x3 operator +(double4x3 a, double b) { return new double4x3(a.c0 + b, a.c1 + b, a.c2 + b); }
        public static double4x3 operator +(double a, double4x3 b) { return new double4x3(a + b.c0, a + b.c1, a + b.c2); }
        public static double4x3 operator -(double4x3 a, double4x3 b) { return new double4x3(a.c0 - b.c0, a.c1 - b.c1, a.c2 - b.c2); }
        public static double4x3 operator -(double4x3 a, double b) { return new double4x3(a.c0 - b, a.c1 - b, a.c2 - b); }
        public static double4x3 operator -(double a, double4x3 b) { return new double4x3(a - b.c0, a - b.c1, a - b.c2); }
        public static double4x3 operator *(double4x3 a, double4x3 b) { return new double4x3(a.c0 * b.c0, a.c1 * b.c1, a.c2 * b.c2); }
        public static double4x3 operator *(double4x3 a, double b) { return new double4x3(a.c0 * b, a.c1 * b, a.c2 * b); }
        public static double4x3 operator *(double a, double4x3 b) { return new double4x3(a * b.c0, a * b.c1, a * b.c2); }
        public static double4x3 operator /(double4x3 a, double4x3 b) { return new double4x3(a.c0 / b.c0, a.c1 / b.c1, a.c2 / b.c2); }
        public static double4x3 operator /(double4x3 a, double b) { return new double4x3(a.c0 / b, a.c1 / b, a.c2 / b); }
        public static double4x3 operator /(double a, double4x3 b) { return new double4x3(a / b.c0, a / b.c1, a / b.c2); }
        public static double4x3 operator %(double4x3 a, double4x3 b) { return new double4x3(a.c0 % b.c0, a.c1 % b.c1, a.c2 % b.c2); }
        public static double4x3 operator %(double4x3 a, double b) { return new double4x3(a.c0 % b, a.c1 % b, a.c2 % b); }
        public static double4x3 operator %(double a, double4x3 b) { return new double4x3(a % b.c0, a % b.c1, a % b.c2); }
        /// <summary>
        /// Unlike the package, there is no unary plus, ++ or --, and no element-wise comparison or
        /// ==/!= returning bool4x3.
        /// </summary>
        public static double4x3 operator -(double4x3 v) { return new double4x3(-v.c0, -v.c1, -v.c2); }
        public unsafe ref double4 this[int index]
        {
            get { if ((uint)index >= 3) throw new ArgumentOutOfRangeException(nameof(index)); fixed (double4x3* p = &this) { return ref ((double4*)p)[index]; } }
        }
        public bool Equals(double4x3 rhs) { return c0.Equals(rhs.c0) && c1.Equals(rhs.c1) && c2.Equals(rhs.c2); }
        public override bool Equals(object o) { return o is double4x3 v && Equals(v); }
        /// <summary>
        /// The hash mixes the three column hashes with 17 and 31, unlike Unity.Mathematics, which
        /// returns math.hash of the matrix, so hash values differ from the package's.
        /// </summary>
        public override int GetHashCode() { int h = 17; h = h * 31 + c0.GetHashCode(); h = h * 31 + c1.GetHashCode(); h = h * 31 + c2.GetHashCode(); return h; }
        /// <summary>
        /// Prints each column through double4.ToString as nested text, unlike Unity.Mathematics,
        /// which lists the twelve elements flat in row order; the formatted overload below differs
        /// the same way.
        /// </summary>
        public override string ToString() { return "double4x3(" + c0.ToString() + ", " + c1.ToString() + ", " + c2.ToString() + ")"; }
        public string ToString(string format, IFormatProvider formatProvider) { return "double4x3(" + c0.ToString(format, formatProvider) + ", " + c1.ToString(format, formatProvider) + ", " + c2.ToString(format, formatProvider) + ")"; }
    }
}
