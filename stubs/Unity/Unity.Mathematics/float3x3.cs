// Stand-in for Unity.Mathematics (float3x3): not the package; the same public shape and arithmetic, written for this build.
#pragma warning disable CS8981 // the package's type names are lower-case

using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct float3x3 : IEquatable<float3x3>, IFormattable
    {
        /// <summary>
        /// Unity's float3x3 also has identity, construction from a quaternion or float4x4, and
        /// factories such as Euler and Scale; this stub has none of them.
        /// </summary>
        public float3 c0;
        public float3 c1;
        public float3 c2;
        public float3x3(float3 c0, float3 c1, float3 c2) { this.c0 = c0; this.c1 = c1; this.c2 = c2; }
        public float3x3(float m00, float m01, float m02, float m10, float m11, float m12, float m20, float m21, float m22) { this.c0 = new float3(m00, m10, m20); this.c1 = new float3(m01, m11, m21); this.c2 = new float3(m02, m12, m22); }
        public float3x3(float v) { this.c0 = v; this.c1 = v; this.c2 = v; }
        public float3x3(double3x3 v) { this.c0 = (float3)v.c0; this.c1 = (float3)v.c1; this.c2 = (float3)v.c2; }
        public static implicit operator float3x3(float v) { return new float3x3(v); }
        public static explicit operator float3x3(double3x3 v) { return new float3x3(v); }
        public static float3x3 operator +(float3x3 a, float3x3 b) { return new float3x3(a.c0 + b.c0, a.c1 + b.c1, a.c2 + b.c2); }
        public static float3x3 operator +(float3x3 a, float b) { return new float3x3(a.c0 + b, a.c1 + b, a.c2 + b); }
        public static float3x3 operator +(float a, float3x3 b) { return new float3x3(a + b.c0, a + b.c1, a + b.c2); }
        public static float3x3 operator -(float3x3 a, float3x3 b) { return new float3x3(a.c0 - b.c0, a.c1 - b.c1, a.c2 - b.c2); }
        public static float3x3 operator -(float3x3 a, float b) { return new float3x3(a.c0 - b, a.c1 - b, a.c2 - b); }
        public static float3x3 operator -(float a, float3x3 b) { return new float3x3(a - b.c0, a - b.c1, a - b.c2); }
        public static float3x3 operator *(float3x3 a, float3x3 b) { return new float3x3(a.c0 * b.c0, a.c1 * b.c1, a.c2 * b.c2); }
        public static float3x3 operator *(float3x3 a, float b) { return new float3x3(a.c0 * b, a.c1 * b, a.c2 * b); }
        public static float3x3 operator *(float a, float3x3 b) { return new float3x3(a * b.c0, a * b.c1, a * b.c2); }
        public static float3x3 operator /(float3x3 a, float3x3 b) { return new float3x3(a.c0 / b.c0, a.c1 / b.c1, a.c2 / b.c2); }
        public static float3x3 operator /(float3x3 a, float b) { return new float3x3(a.c0 / b, a.c1 / b, a.c2 / b); }
        public static float3x3 operator /(float a, float3x3 b) { return new float3x3(a / b.c0, a / b.c1, a / b.c2); }
        public static float3x3 operator %(float3x3 a, float3x3 b) { return new float3x3(a.c0 % b.c0, a.c1 % b.c1, a.c2 % b.c2); }
        public static float3x3 operator %(float3x3 a, float b) { return new float3x3(a.c0 % b, a.c1 % b, a.c2 % b); }
        public static float3x3 operator %(float a, float3x3 b) { return new float3x3(a % b.c0, a % b.c1, a % b.c2); }
        public static float3x3 operator -(float3x3 v) { return new float3x3(-v.c0, -v.c1, -v.c2); }
        public unsafe ref float3 this[int index]
        {
            // Any index outside 0..2 always throws ArgumentOutOfRangeException, unlike Unity,
            // which throws ArgumentException only with collection checks enabled.
            get { if ((uint)index >= 3) throw new ArgumentOutOfRangeException(nameof(index)); fixed (float3x3* p = &this) { return ref ((float3*)p)[index]; } }
        }
        public bool Equals(float3x3 rhs) { return c0.Equals(rhs.c0) && c1.Equals(rhs.c1) && c2.Equals(rhs.c2); }
        public override bool Equals(object o) { return o is float3x3 v && Equals(v); }
        /// <summary>
        /// Mixes the column hashes with 17 and 31, unlike Unity, which returns math.hash of the
        /// matrix.
        /// </summary>
        public override int GetHashCode() { int h = 17; h = h * 31 + c0.GetHashCode(); h = h * 31 + c1.GetHashCode(); h = h * 31 + c2.GetHashCode(); return h; }
        /// <summary>
        /// Prints column by column, unlike Unity, which prints the elements row by row.
        /// </summary>
        public override string ToString() { return "float3x3(" + c0.ToString() + ", " + c1.ToString() + ", " + c2.ToString() + ")"; }
        public string ToString(string format, IFormatProvider formatProvider) { return "float3x3(" + c0.ToString(format, formatProvider) + ", " + c1.ToString(format, formatProvider) + ", " + c2.ToString(format, formatProvider) + ")"; }
    }
}
