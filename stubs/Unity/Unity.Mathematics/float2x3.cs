// Stand-in for Unity.Mathematics (float2x3): not the package; the same public shape and arithmetic, written for this build.
#pragma warning disable CS8981 // the package's type names are lower-case

using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct float2x3 : IEquatable<float2x3>, IFormattable
    {
        public float2 c0;
        public float2 c1;
        public float2 c2;
        public float2x3(float2 c0, float2 c1, float2 c2) { this.c0 = c0; this.c1 = c1; this.c2 = c2; }
        public float2x3(float m00, float m01, float m02, float m10, float m11, float m12) { this.c0 = new float2(m00, m10); this.c1 = new float2(m01, m11); this.c2 = new float2(m02, m12); }
        public float2x3(float v) { this.c0 = v; this.c1 = v; this.c2 = v; }
        public float2x3(double2x3 v) { this.c0 = (float2)v.c0; this.c1 = (float2)v.c1; this.c2 = (float2)v.c2; }
        public static implicit operator float2x3(float v) { return new float2x3(v); }
        public static explicit operator float2x3(double2x3 v) { return new float2x3(v); }
        public static float2x3 operator +(float2x3 a, float2x3 b) { return new float2x3(a.c0 + b.c0, a.c1 + b.c1, a.c2 + b.c2); }
        public static float2x3 operator +(float2x3 a, float b) { return new float2x3(a.c0 + b, a.c1 + b, a.c2 + b); }
        public static float2x3 operator +(float a, float2x3 b) { return new float2x3(a + b.c0, a + b.c1, a + b.c2); }
        public static float2x3 operator -(float2x3 a, float2x3 b) { return new float2x3(a.c0 - b.c0, a.c1 - b.c1, a.c2 - b.c2); }
        public static float2x3 operator -(float2x3 a, float b) { return new float2x3(a.c0 - b, a.c1 - b, a.c2 - b); }
        public static float2x3 operator -(float a, float2x3 b) { return new float2x3(a - b.c0, a - b.c1, a - b.c2); }
        public static float2x3 operator *(float2x3 a, float2x3 b) { return new float2x3(a.c0 * b.c0, a.c1 * b.c1, a.c2 * b.c2); }
        public static float2x3 operator *(float2x3 a, float b) { return new float2x3(a.c0 * b, a.c1 * b, a.c2 * b); }
        public static float2x3 operator *(float a, float2x3 b) { return new float2x3(a * b.c0, a * b.c1, a * b.c2); }
        public static float2x3 operator /(float2x3 a, float2x3 b) { return new float2x3(a.c0 / b.c0, a.c1 / b.c1, a.c2 / b.c2); }
        public static float2x3 operator /(float2x3 a, float b) { return new float2x3(a.c0 / b, a.c1 / b, a.c2 / b); }
        public static float2x3 operator /(float a, float2x3 b) { return new float2x3(a / b.c0, a / b.c1, a / b.c2); }
        public static float2x3 operator %(float2x3 a, float2x3 b) { return new float2x3(a.c0 % b.c0, a.c1 % b.c1, a.c2 % b.c2); }
        public static float2x3 operator %(float2x3 a, float b) { return new float2x3(a.c0 % b, a.c1 % b, a.c2 % b); }
        public static float2x3 operator %(float a, float2x3 b) { return new float2x3(a % b.c0, a % b.c1, a % b.c2); }
        /// <summary>
        /// Unity also defines ++, --, unary + and element-wise comparisons returning bool2x3; this
        /// stub has none.
        /// </summary>
        public static float2x3 operator -(float2x3 v) { return new float2x3(-v.c0, -v.c1, -v.c2); }
        public unsafe ref float2 this[int index]
        {
            // Any index outside 0..2 always throws ArgumentOutOfRangeException, unlike Unity,
            // which throws ArgumentException only with collection checks enabled.
            get { if ((uint)index >= 3) throw new ArgumentOutOfRangeException(nameof(index)); fixed (float2x3* p = &this) { return ref ((float2*)p)[index]; } }
        }
        public bool Equals(float2x3 rhs) { return c0.Equals(rhs.c0) && c1.Equals(rhs.c1) && c2.Equals(rhs.c2); }
        public override bool Equals(object o) { return o is float2x3 v && Equals(v); }
        /// <summary>
        /// Mixes the column hashes with 17 and 31, unlike Unity, which returns math.hash of the
        /// matrix.
        /// </summary>
        public override int GetHashCode() { int h = 17; h = h * 31 + c0.GetHashCode(); h = h * 31 + c1.GetHashCode(); h = h * 31 + c2.GetHashCode(); return h; }
        /// <summary>
        /// Prints column by column, unlike Unity, which prints the elements row by row with an f
        /// suffix.
        /// </summary>
        public override string ToString() { return "float2x3(" + c0.ToString() + ", " + c1.ToString() + ", " + c2.ToString() + ")"; }
        public string ToString(string format, IFormatProvider formatProvider) { return "float2x3(" + c0.ToString(format, formatProvider) + ", " + c1.ToString(format, formatProvider) + ", " + c2.ToString(format, formatProvider) + ")"; }
    }
}
