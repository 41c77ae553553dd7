// Stand-in for Unity.Mathematics (float4x2): not the package; the same public shape and arithmetic, written for this build.
#pragma warning disable CS8981 // the package's type names are lower-case

using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct float4x2 : IEquatable<float4x2>, IFormattable
    {
        public float4 c0;
        public float4 c1;
        public float4x2(float4 c0, float4 c1) { this.c0 = c0; this.c1 = c1; }
        public float4x2(float m00, float m01, float m10, float m11, float m20, float m21, float m30, float m31) { this.c0 = new float4(m00, m10, m20, m30); this.c1 = new float4(m01, m11, m21, m31); }
        public float4x2(float v) { this.c0 = v; this.c1 = v; }
        public float4x2(double4x2 v) { this.c0 = (float4)v.c0; this.c1 = (float4)v.c1; }
        public static implicit operator float4x2(float v) { return new float4x2(v); }
        public static explicit operator float4x2(double4x2 v) { return new float4x2(v); }
        public static float4x2 operator +(float4x2 a, float4x2 b) { return new float4x2(a.c0 + b.c0, a.c1 + b.c1); }
        public static float4x2 operator +(float4x2 a, float b) { return new float4x2(a.c0 + b, a.c1 + b); }
        public static float4x2 operator +(float a, float4x2 b) { return new float4x2(a + b.c0, a + b.c1); }
        public static float4x2 operator -(float4x2 a, float4x2 b) { return new float4x2(a.c0 - b.c0, a.c1 - b.c1); }
        public static float4x2 operator -(float4x2 a, float b) { return new float4x2(a.c0 - b, a.c1 - b); }
        public static float4x2 operator -(float a, float4x2 b) { return new float4x2(a - b.c0, a - b.c1); }
        public static float4x2 operator *(float4x2 a, float4x2 b) { return new float4x2(a.c0 * b.c0, a.c1 * b.c1); }
        public static float4x2 operator *(float4x2 a, float b) { return new float4x2(a.c0 * b, a.c1 * b); }
        public static float4x2 operator *(float a, float4x2 b) { return new float4x2(a * b.c0, a * b.c1); }
        public static float4x2 operator /(float4x2 a, float4x2 b) { return new float4x2(a.c0 / b.c0, a.c1 / b.c1); }
        public static float4x2 operator /(float4x2 a, float b) { return new float4x2(a.c0 / b, a.c1 / b); }
        public static float4x2 operator /(float a, float4x2 b) { return new float4x2(a / b.c0, a / b.c1); }
        public static float4x2 operator %(float4x2 a, float4x2 b) { return new float4x2(a.c0 % b.c0, a.c1 % b.c1); }
        public static float4x2 operator %(float4x2 a, float b) { return new float4x2(a.c0 % b, a.c1 % b); }
        public static float4x2 operator %(float a, float4x2 b) { return new float4x2(a % b.c0, a % b.c1); }
        public static float4x2 operator -(float4x2 v) { return new float4x2(-v.c0, -v.c1); }
        public unsafe ref float4 this[int index]
        {
            // This indexer always throws ArgumentOutOfRangeException for an index other than 0 or
            // 1. The package throws ArgumentException instead, and only when collection checks are
            // enabled.
            get { if ((uint)index >= 2) throw new ArgumentOutOfRangeException(nameof(index)); fixed (float4x2* p = &this) { return ref ((float4*)p)[index]; } }
        }
        public bool Equals(float4x2 rhs) { return c0.Equals(rhs.c0) && c1.Equals(rhs.c1); }
        public override bool Equals(object o) { return o is float4x2 v && Equals(v); }
        /// <summary>
        /// The hash here is built from the column hashes with 17 and 31. The package returns
        /// math.hash of the matrix, so the values differ.
        /// </summary>
        public override int GetHashCode() { int h = 17; h = h * 31 + c0.GetHashCode(); h = h * 31 + c1.GetHashCode(); return h; }
        /// <summary>
        /// This nests the two columns' strings. The package prints the eight elements row by row,
        /// each with an f suffix.
        /// </summary>
        public override string ToString() { return "float4x2(" + c0.ToString() + ", " + c1.ToString() + ")"; }
        public string ToString(string format, IFormatProvider formatProvider) { return "float4x2(" + c0.ToString(format, formatProvider) + ", " + c1.ToString(format, formatProvider) + ")"; }
    }
}
