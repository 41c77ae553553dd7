// Stand-in for Unity.Mathematics (bool3): not the package; the members the game calls, with the same arithmetic, written for this build.
#pragma warning disable CS8981 // the package's type names are lower-case

using System;
using System.Runtime.CompilerServices;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct bool3 : IEquatable<bool3>, IFormattable
    {
        public bool x;
        public bool y;
        public bool z;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool3(bool x, bool y, bool z) { this.x = x; this.y = y; this.z = z; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool3(bool x, bool2 yz) { this.x = x; this.y = yz.x; this.z = yz.y; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool3(bool2 xy, bool z) { this.x = xy.x; this.y = xy.y; this.z = z; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool3(bool3 xyz) { this.x = xyz.x; this.y = xyz.y; this.z = xyz.z; }
        public bool3(bool v) { this.x = v; this.y = v; this.z = v; }
        public static implicit operator bool3(bool v) { return new bool3(v); }
        public static bool3 operator ==(bool3 a, bool3 b) { return new bool3(a.x == b.x, a.y == b.y, a.z == b.z); }
        public static bool3 operator ==(bool3 a, bool b) { return new bool3(a.x == b, a.y == b, a.z == b); }
        public static bool3 operator ==(bool a, bool3 b) { return new bool3(a == b.x, a == b.y, a == b.z); }
        public static bool3 operator !=(bool3 a, bool3 b) { return new bool3(a.x != b.x, a.y != b.y, a.z != b.z); }
        public static bool3 operator !=(bool3 a, bool b) { return new bool3(a.x != b, a.y != b, a.z != b); }
        public static bool3 operator !=(bool a, bool3 b) { return new bool3(a != b.x, a != b.y, a != b.z); }
        public static bool3 operator &(bool3 a, bool3 b) { return new bool3(a.x & b.x, a.y & b.y, a.z & b.z); }
        public static bool3 operator &(bool3 a, bool b) { return new bool3(a.x & b, a.y & b, a.z & b); }
        public static bool3 operator &(bool a, bool3 b) { return new bool3(a & b.x, a & b.y, a & b.z); }
        public static bool3 operator |(bool3 a, bool3 b) { return new bool3(a.x | b.x, a.y | b.y, a.z | b.z); }
        public static bool3 operator |(bool3 a, bool b) { return new bool3(a.x | b, a.y | b, a.z | b); }
        public static bool3 operator |(bool a, bool3 b) { return new bool3(a | b.x, a | b.y, a | b.z); }
        public static bool3 operator ^(bool3 a, bool3 b) { return new bool3(a.x ^ b.x, a.y ^ b.y, a.z ^ b.z); }
        public static bool3 operator ^(bool3 a, bool b) { return new bool3(a.x ^ b, a.y ^ b, a.z ^ b); }
        public static bool3 operator ^(bool a, bool3 b) { return new bool3(a ^ b.x, a ^ b.y, a ^ b.z); }
        public static bool3 operator !(bool3 v) { return new bool3(!v.x, !v.y, !v.z); }
        /// <summary>
        /// An index outside 0 to 2 always throws ArgumentOutOfRangeException in this stub;
        /// Unity.Mathematics checks the index only when its collection checks are compiled in, and
        /// then throws ArgumentException.
        /// </summary>
        public bool this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; case 2: return z; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public bool Equals(bool3 rhs) { return x == rhs.x && y == rhs.y && z == rhs.z; }
        public override bool Equals(object o) { return o is bool3 v && Equals(v); }
        public override int GetHashCode() { return (int)math.hash(this); }
        public override string ToString() { return string.Format("bool3({0}, {1}, {2})", x, y, z); }
        public string ToString(string format, IFormatProvider formatProvider) { return ToString(); }
        public bool2 xx { get { return new bool2(x, x); } }
        public bool2 xy { get { return new bool2(x, y); } set { x = value.x; y = value.y; } }
        public bool2 xz { get { return new bool2(x, z); } set { x = value.x; z = value.y; } }
        public bool2 yy { get { return new bool2(y, y); } }
        public bool2 yz { get { return new bool2(y, z); } set { y = value.x; z = value.y; } }
        public bool2 zz { get { return new bool2(z, z); } }
        public bool3 xxx { get { return new bool3(x, x, x); } }
        public bool3 xyz { get { return new bool3(x, y, z); } set { x = value.x; y = value.y; z = value.z; } }
        public bool3 xzy { get { return new bool3(x, z, y); } set { x = value.x; z = value.y; y = value.z; } }
        public bool3 yzx { get { return new bool3(y, z, x); } set { y = value.x; z = value.y; x = value.z; } }
        public bool3 zxy { get { return new bool3(z, x, y); } set { z = value.x; x = value.y; y = value.z; } }
        public bool4 xyzx { get { return new bool4(x, y, z, x); } }
        public bool4 yyyy { get { return new bool4(y, y, y, y); } }
        public bool4 yzxy { get { return new bool4(y, z, x, y); } }
        public bool4 yzxz { get { return new bool4(y, z, x, z); } }
        public bool4 zxyy { get { return new bool4(z, x, y, y); } }
        public bool4 zxyz { get { return new bool4(z, x, y, z); } }
    }
}
