// Stand-in for Unity.Mathematics (float4x4): not the package; the same public shape and arithmetic, written for this build.
#pragma warning disable CS8981 // the package's type names are lower-case

using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct float4x4 : IEquatable<float4x4>, IFormattable
    {
        public float4 c0;
        public float4 c1;
        public float4 c2;
        public float4 c3;
        public static readonly float4x4 zero;
        public static readonly float4x4 identity = new float4x4(new float4(1f, 0f, 0f, 0f), new float4(0f, 1f, 0f, 0f), new float4(0f, 0f, 1f, 0f), new float4(0f, 0f, 0f, 1f));
        public float4x4(float4 c0, float4 c1, float4 c2, float4 c3) { this.c0 = c0; this.c1 = c1; this.c2 = c2; this.c3 = c3; }
        public float4x4(float m00, float m01, float m02, float m03, float m10, float m11, float m12, float m13, float m20, float m21, float m22, float m23, float m30, float m31, float m32, float m33) { this.c0 = new float4(m00, m10, m20, m30); this.c1 = new float4(m01, m11, m21, m31); this.c2 = new float4(m02, m12, m22, m32); this.c3 = new float4(m03, m13, m23, m33); }
        public float4x4(float v) { this.c0 = v; this.c1 = v; this.c2 = v; this.c3 = v; }
        public float4x4(double4x4 v) { this.c0 = (float4)v.c0; this.c1 = (float4)v.c1; this.c2 = (float4)v.c2; this.c3 = (float4)v.c3; }
        public static implicit operator float4x4(float v) { return new float4x4(v); }
        public static explicit operator float4x4(double4x4 v) { return new float4x4(v); }
        public static float4x4 operator +(float4x4 a, float4x4 b) { return new float4x4(a.c0 + b.c0, a.c1 + b.c1, a.c2 + b.c2, a.c3 + b.c3); }
        public static float4x4 operator +(float4x4 a, float b) { return new float4x4(a.c0 + b, a.c1 + b, a.c2 + b, a.c3 + b); }
        public static float4x4 operator +(float a, float4x4 b) { return new float4x4(a + b.c0, a + b.c1, a + b.c2, a + b.c3); }
        public static float4x4 operator -(float4x4 a, float4x4 b) { return new float4x4(a.c0 - b.c0, a.c1 - b.c1, a.c2 - b.c2, a.c3 - b.c3); }
        public static float4x4 operator -(float4x4 a, float b) { return new float4x4(a.c0 - b, a.c1 - b, a.c2 - b, a.c3 - b); }
        public static float4x4 operator -(float a, float4x4 b) { return new float4x4(a - b.c0, a - b.c1, a - b.c2, a - b.c3); }
        public static float4x4 operator *(float4x4 a, float4x4 b) { return new float4x4(a.c0 * b.c0, a.c1 * b.c1, a.c2 * b.c2, a.c3 * b.c3); }
        public static float4x4 operator *(float4x4 a, float b) { return new float4x4(a.c0 * b, a.c1 * b, a.c2 * b, a.c3 * b); }
        public static float4x4 operator *(float a, float4x4 b) { return new float4x4(a * b.c0, a * b.c1, a * b.c2, a * b.c3); }
        public static float4x4 operator /(float4x4 a, float4x4 b) { return new float4x4(a.c0 / b.c0, a.c1 / b.c1, a.c2 / b.c2, a.c3 / b.c3); }
        public static float4x4 operator /(float4x4 a, float b) { return new float4x4(a.c0 / b, a.c1 / b, a.c2 / b, a.c3 / b); }
        public static float4x4 operator /(float a, float4x4 b) { return new float4x4(a / b.c0, a / b.c1, a / b.c2, a / b.c3); }
        public static float4x4 operator %(float4x4 a, float4x4 b) { return new float4x4(a.c0 % b.c0, a.c1 % b.c1, a.c2 % b.c2, a.c3 % b.c3); }
        public static float4x4 operator %(float4x4 a, float b) { return new float4x4(a.c0 % b, a.c1 % b, a.c2 % b, a.c3 % b); }
        public static float4x4 operator %(float a, float4x4 b) { return new float4x4(a % b.c0, a % b.c1, a % b.c2, a % b.c3); }
        public static float4x4 operator -(float4x4 v) { return new float4x4(-v.c0, -v.c1, -v.c2, -v.c3); }
        public unsafe ref float4 this[int index]
        {
            // This indexer always throws ArgumentOutOfRangeException for an index outside 0 to 3.
            // The package throws ArgumentException instead, and only when collection checks are
            // enabled.
            get { if ((uint)index >= 4) throw new ArgumentOutOfRangeException(nameof(index)); fixed (float4x4* p = &this) { return ref ((float4*)p)[index]; } }
        }
        public bool Equals(float4x4 rhs) { return c0.Equals(rhs.c0) && c1.Equals(rhs.c1) && c2.Equals(rhs.c2) && c3.Equals(rhs.c3); }
        public override bool Equals(object o) { return o is float4x4 v && Equals(v); }
        /// <summary>
        /// The hash here is built from the column hashes with 17 and 31. The package returns
        /// math.hash of the matrix, so the values differ.
        /// </summary>
        public override int GetHashCode() { int h = 17; h = h * 31 + c0.GetHashCode(); h = h * 31 + c1.GetHashCode(); h = h * 31 + c2.GetHashCode(); h = h * 31 + c3.GetHashCode(); return h; }
        /// <summary>
        /// This nests the four columns' strings. The package prints the sixteen elements row by
        /// row, each with an f suffix.
        /// </summary>
        public override string ToString() { return "float4x4(" + c0.ToString() + ", " + c1.ToString() + ", " + c2.ToString() + ", " + c3.ToString() + ")"; }
        public string ToString(string format, IFormatProvider formatProvider) { return "float4x4(" + c0.ToString(format, formatProvider) + ", " + c1.ToString(format, formatProvider) + ", " + c2.ToString(format, formatProvider) + ", " + c3.ToString(format, formatProvider) + ")"; }
    }
}
