// Stand-in for Unity.Mathematics (float2x4): not the package; the same public shape and arithmetic, written for this build.
#pragma warning disable CS8981 // the package's type names are lower-case

using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct float2x4 : IEquatable<float2x4>, IFormattable
    {
        public float2 c0;
        public float2 c1;
        public float2 c2;
        public float2 c3;
        public float2x4(float2 c0, float2 c1, float2 c2, float2 c3) { this.c0 = c0; this.c1 = c1; this.c2 = c2; this.c3 = c3; }
        public float2x4(float m00, float m01, float m02, float m03, float m10, float m11, float m12, float m13) { this.c0 = new float2(m00, m10); this.c1 = new float2(m01, m11); this.c2 = new float2(m02, m12); this.c3 = new float2(m03, m13); }
        public float2x4(float v) { this.c0 = v; this.c1 = v; this.c2 = v; this.c3 = v; }
        public float2x4(double2x4 v) { this.c0 = (float2)v.c0; this.c1 = (float2)v.c1; this.c2 = (float2)v.c2; this.c3 = (float2)v.c3; }
        public static implicit operator float2x4(float v) { return new float2x4(v); }
        public static explicit operator float2x4(double2x4 v) { return new float2x4(v); }
        public static float2x4 operator +(float2x4 a, float2x4 b) { return new float2x4(a.c0 + b.c0, a.c1 + b.c1, a.c2 + b.c2, a.c3 + b.c3); }
        public static float2x4 operator +(float2x4 a, float b) { return new float2x4(a.c0 + b, a.c1 + b, a.c2 + b, a.c3 + b); }
        public static float2x4 operator +(float a, float2x4 b) { return new float2x4(a + b.c0, a + b.c1, a + b.c2, a + b.c3); }
        public static float2x4 operator -(float2x4 a, float2x4 b) { return new float2x4(a.c0 - b.c0, a.c1 - b.c1, a.c2 - b.c2, a.c3 - b.c3); }
        public static float2x4 operator -(float2x4 a, float b) { return new float2x4(a.c0 - b, a.c1 - b, a.c2 - b, a.c3 - b); }
        public static float2x4 operator -(float a, float2x4 b) { return new float2x4(a - b.c0, a - b.c1, a - b.c2, a - b.c3); }
        public static float2x4 operator *(float2x4 a, float2x4 b) { return new float2x4(a.c0 * b.c0, a.c1 * b.c1, a.c2 * b.c2, a.c3 * b.c3); }
        public static float2x4 operator *(float2x4 a, float b) { return new float2x4(a.c0 * b, a.c1 * b, a.c2 * b, a.c3 * b); }
        public static float2x4 operator *(float a, float2x4 b) { return new float2x4(a * b.c0, a * b.c1, a * b.c2, a * b.c3); }
        public static float2x4 operator /(float2x4 a, float2x4 b) { return new float2x4(a.c0 / b.c0, a.c1 / b.c1, a.c2 / b.c2, a.c3 / b.c3); }
        public static float2x4 operator /(float2x4 a, float b) { return new float2x4(a.c0 / b, a.c1 / b, a.c2 / b, a.c3 / b); }
        public static float2x4 operator /(float a, float2x4 b) { return new float2x4(a / b.c0, a / b.c1, a / b.c2, a / b.c3); }
        public static float2x4 operator %(float2x4 a, float2x4 b) { return new float2x4(a.c0 % b.c0, a.c1 % b.c1, a.c2 % b.c2, a.c3 % b.c3); }
        public static float2x4 operator %(float2x4 a, float b) { return new float2x4(a.c0 % b, a.c1 % b, a.c2 % b, a.c3 % b); }
        public static float2x4 operator %(float a, float2x4 b) { return new float2x4(a % b.c0, a % b.c1, a % b.c2, a % b.c3); }
        /// <summary>
        /// Unity also defines ++, --, unary + and element-wise comparisons returning bool2x4; this
        /// stub has none of them.
        /// </summary>
        public static float2x4 operator -(float2x4 v) { return new float2x4(-v.c0, -v.c1, -v.c2, -v.c3); }
        public unsafe ref float2 this[int index]
        {
            // Any index outside 0..3 always throws ArgumentOutOfRangeException, unlike Unity,
            // which throws ArgumentException only when collection checks are enabled.
            get { if ((uint)index >= 4) throw new ArgumentOutOfRangeException(nameof(index)); fixed (float2x4* p = &this) { return ref ((float2*)p)[index]; } }
        }
        public bool Equals(float2x4 rhs) { return c0.Equals(rhs.c0) && c1.Equals(rhs.c1) && c2.Equals(rhs.c2) && c3.Equals(rhs.c3); }
        public override bool Equals(object o) { return o is float2x4 v && Equals(v); }
        /// <summary>
        /// Mixes the column hashes with 17 and 31, unlike Unity, which returns math.hash of the
        /// matrix, so hash values differ.
        /// </summary>
        public override int GetHashCode() { int h = 17; h = h * 31 + c0.GetHashCode(); h = h * 31 + c1.GetHashCode(); h = h * 31 + c2.GetHashCode(); h = h * 31 + c3.GetHashCode(); return h; }
        /// <summary>
        /// Prints column by column, unlike Unity, which prints the elements row by row with an f
        /// suffix.
        /// </summary>
        public override string ToString() { return "float2x4(" + c0.ToString() + ", " + c1.ToString() + ", " + c2.ToString() + ", " + c3.ToString() + ")"; }
        public string ToString(string format, IFormatProvider formatProvider) { return "float2x4(" + c0.ToString(format, formatProvider) + ", " + c1.ToString(format, formatProvider) + ", " + c2.ToString(format, formatProvider) + ", " + c3.ToString(format, formatProvider) + ")"; }
    }
}
