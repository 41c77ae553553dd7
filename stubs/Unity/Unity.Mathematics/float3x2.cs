// Stand-in for Unity.Mathematics (float3x2): not the package; the same public shape and arithmetic, written for this build.
#pragma warning disable CS8981 // the package's type names are lower-case

using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct float3x2 : IEquatable<float3x2>, IFormattable
    {
        public float3 c0;
        public float3 c1;
        public float3x2(float3 c0, float3 c1) { this.c0 = c0; this.c1 = c1; }
        public float3x2(float m00, float m01, float m10, float m11, float m20, float m21) { this.c0 = new float3(m00, m10, m20); this.c1 = new float3(m01, m11, m21); }
        public float3x2(float v) { this.c0 = v; this.c1 = v; }
        public float3x2(double3x2 v) { this.c0 = (float3)v.c0; this.c1 = (float3)v.c1; }
        public static implicit operator float3x2(float v) { return new float3x2(v); }
        public static explicit operator float3x2(double3x2 v) { return new float3x2(v); }
        public static float3x2 operator +(float3x2 a, float3x2 b) { return new float3x2(a.c0 + b.c0, a.c1 + b.c1); }
        public static float3x2 operator +(float3x2 a, float b) { return new float3x2(a.c0 + b, a.c1 + b); }
        public static float3x2 operator +(float a, float3x2 b) { return new float3x2(a + b.c0, a + b.c1); }
        public static float3x2 operator -(float3x2 a, float3x2 b) { return new float3x2(a.c0 - b.c0, a.c1 - b.c1); }
        public static float3x2 operator -(float3x2 a, float b) { return new float3x2(a.c0 - b, a.c1 - b); }
        public static float3x2 operator -(float a, float3x2 b) { return new float3x2(a - b.c0, a - b.c1); }
        public static float3x2 operator *(float3x2 a, float3x2 b) { return new float3x2(a.c0 * b.c0, a.c1 * b.c1); }
        public static float3x2 operator *(float3x2 a, float b) { return new float3x2(a.c0 * b, a.c1 * b); }
        public static float3x2 operator *(float a, float3x2 b) { return new float3x2(a * b.c0, a * b.c1); }
        public static float3x2 operator /(float3x2 a, float3x2 b) { return new float3x2(a.c0 / b.c0, a.c1 / b.c1); }
        public static float3x2 operator /(float3x2 a, float b) { return new float3x2(a.c0 / b, a.c1 / b); }
        public static float3x2 operator /(float a, float3x2 b) { return new float3x2(a / b.c0, a / b.c1); }
        public static float3x2 operator %(float3x2 a, float3x2 b) { return new float3x2(a.c0 % b.c0, a.c1 % b.c1); }
        public static float3x2 operator %(float3x2 a, float b) { return new float3x2(a.c0 % b, a.c1 % b); }
        public static float3x2 operator %(float a, float3x2 b) { return new float3x2(a % b.c0, a % b.c1); }
        /// <summary>
        /// Unity also defines ++, --, unary + and element-wise comparisons returning bool3x2; this
        /// stub has none.
        /// </summary>
        public static float3x2 operator -(float3x2 v) { return new float3x2(-v.c0, -v.c1); }
        public unsafe ref float3 this[int index]
        {
            // Any index outside 0..1 always throws ArgumentOutOfRangeException, unlike Unity,
            // which throws ArgumentException only with collection checks enabled.
            get { if ((uint)index >= 2) throw new ArgumentOutOfRangeException(nameof(index)); fixed (float3x2* p = &this) { return ref ((float3*)p)[index]; } }
        }
        public bool Equals(float3x2 rhs) { return c0.Equals(rhs.c0) && c1.Equals(rhs.c1); }
        public override bool Equals(object o) { return o is float3x2 v && Equals(v); }
        /// <summary>
        /// Mixes the column hashes with 17 and 31, unlike Unity, which returns math.hash of the
        /// matrix.
        /// </summary>
        public override int GetHashCode() { int h = 17; h = h * 31 + c0.GetHashCode(); h = h * 31 + c1.GetHashCode(); return h; }
        /// <summary>
        /// Prints column by column, unlike Unity, which prints the elements row by row with an f
        /// suffix.
        /// </summary>
        public override string ToString() { return "float3x2(" + c0.ToString() + ", " + c1.ToString() + ")"; }
        public string ToString(string format, IFormatProvider formatProvider) { return "float3x2(" + c0.ToString(format, formatProvider) + ", " + c1.ToString(format, formatProvider) + ")"; }
    }
}
