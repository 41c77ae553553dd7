// Stand-in for Unity.Mathematics (float4x3): not the package; the same public shape and arithmetic, written for this build.
#pragma warning disable CS8981 // the package's type names are lower-case

using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct float4x3 : IEquatable<float4x3>, IFormattable
    {
        public float4 c0;
        public float4 c1;
        public float4 c2;
        public float4x3(float4 c0, float4 c1, float4 c2) { this.c0 = c0; this.c1 = c1; this.c2 = c2; }
        public float4x3(float m00, float m01, float m02, float m10, float m11, float m12, float m20, float m21, float m22, float m30, float m31, float m32) { this.c0 = new float4(m00, m10, m20, m30); this.c1 = new float4(m01, m11, m21, m31); this.c2 = new float4(m02, m12, m22, m32); }
        public float4x3(float v) { this.c0 = v; this.c1 = v; this.c2 = v; }
        public float4x3(double4x3 v) { this.c0 = (float4)v.c0; this.c1 = (float4)v.c1; this.c2 = (float4)v.c2; }
        public static implicit operator float4x3(float v) { return new float4x3(v); }
        public static explicit operator float4x3(double4x3 v) { return new float4x3(v); }
        public static float4x3 operator +(float4x3 a, float4x3 b) { return new float4x3(a.c0 + b.c0, a.c1 + b.c1, a.c2 + b.c2); }
        public static float4x3 operator +(float4x3 a, float b) { return new float4x3(a.c0 + b, a.c1 + b, a.c2 + b); }
        public static float4x3 operator +(float a, float4x3 b) { return new float4x3(a + b.c0, a + b.c1, a + b.c2); }
        public static float4x3 operator -(float4x3 a, float4x3 b) { return new float4x3(a.c0 - b.c0, a.c1 - b.c1, a.c2 - b.c2); }
        public static float4x3 operator -(float4x3 a, float b) { return new float4x3(a.c0 - b, a.c1 - b, a.c2 - b); }
        public static float4x3 operator -(float a, float4x3 b) { return new float4x3(a - b.c0, a - b.c1, a - b.c2); }
        public static float4x3 operator *(float4x3 a, float4x3 b) { return new float4x3(a.c0 * b.c0, a.c1 * b.c1, a.c2 * b.c2); }
        public static float4x3 operator *(float4x3 a, float b) { return new float4x3(a.c0 * b, a.c1 * b, a.c2 * b); }
        public static float4x3 operator *(float a, float4x3 b) { return new float4x3(a * b.c0, a * b.c1, a * b.c2); }
        public static float4x3 operator /(float4x3 a, float4x3 b) { return new float4x3(a.c0 / b.c0, a.c1 / b.c1, a.c2 / b.c2); }
        public static float4x3 operator /(float4x3 a, float b) { return new float4x3(a.c0 / b, a.c1 / b, a.c2 / b); }
        public static float4x3 operator /(float a, float4x3 b) { return new float4x3(a / b.c0, a / b.c1, a / b.c2); }
        public static float4x3 operator %(float4x3 a, float4x3 b) { return new float4x3(a.c0 % b.c0, a.c1 % b.c1, a.c2 % b.c2); }
        public static float4x3 operator %(float4x3 a, float b) { return new float4x3(a.c0 % b, a.c1 % b, a.c2 % b); }
        public static float4x3 operator %(float a, float4x3 b) { return new float4x3(a % b.c0, a % b.c1, a % b.c2); }
        public static float4x3 operator -(float4x3 v) { return new float4x3(-v.c0, -v.c1, -v.c2); }
        public unsafe ref float4 this[int index]
        {
            // This indexer always throws ArgumentOutOfRangeException for an index outside 0 to 2.
            // The package throws ArgumentException instead, and only when collection checks are
            // enabled.
            get { if ((uint)index >= 3) throw new ArgumentOutOfRangeException(nameof(index)); fixed (float4x3* p = &this) { return ref ((float4*)p)[index]; } }
        }
        public bool Equals(float4x3 rhs) { return c0.Equals(rhs.c0) && c1.Equals(rhs.c1) && c2.Equals(rhs.c2); }
        public override bool Equals(object o) { return o is float4x3 v && Equals(v); }
        /// <summary>
        /// The hash here is built from the column hashes with 17 and 31. The package returns
        /// math.hash of the matrix, so the values differ.
        /// </summary>
        public override int GetHashCode() { int h = 17; h = h * 31 + c0.GetHashCode(); h = h * 31 + c1.GetHashCode(); h = h * 31 + c2.GetHashCode(); return h; }
        /// <summary>
        /// This nests the three columns' strings. The package prints the twelve elements row by
        /// row, each with an f suffix.
        /// </summary>
        public override string ToString() { return "float4x3(" + c0.ToString() + ", " + c1.ToString() + ", " + c2.ToString() + ")"; }
        public string ToString(string format, IFormatProvider formatProvider) { return "float4x3(" + c0.ToString(format, formatProvider) + ", " + c1.ToString(format, formatProvider) + ", " + c2.ToString(format, formatProvider) + ")"; }
    }
}
