// Stand-in for Unity.Mathematics (bool2): not the package; the members the game calls, with the same arithmetic, written for this build.
#pragma warning disable CS8981 // the package's type names are lower-case

using System;
using System.Runtime.CompilerServices;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct bool2 : IEquatable<bool2>, IFormattable
    {
        public bool x;
        public bool y;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool2(bool x, bool y) { this.x = x; this.y = y; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool2(bool2 xy) { this.x = xy.x; this.y = xy.y; }
        public bool2(bool v) { this.x = v; this.y = v; }
        public static implicit operator bool2(bool v) { return new bool2(v); }
        public static bool2 operator ==(bool2 a, bool2 b) { return new bool2(a.x == b.x, a.y == b.y); }
        public static bool2 operator ==(bool2 a, bool b) { return new bool2(a.x == b, a.y == b); }
        public static bool2 operator ==(bool a, bool2 b) { return new bool2(a == b.x, a == b.y); }
        public static bool2 operator !=(bool2 a, bool2 b) { return new bool2(a.x != b.x, a.y != b.y); }
        public static bool2 operator !=(bool2 a, bool b) { return new bool2(a.x != b, a.y != b); }
        public static bool2 operator !=(bool a, bool2 b) { return new bool2(a != b.x, a != b.y); }
        public static bool2 operator &(bool2 a, bool2 b) { return new bool2(a.x & b.x, a.y & b.y); }
        public static bool2 operator &(bool2 a, bool b) { return new bool2(a.x & b, a.y & b); }
        public static bool2 operator &(bool a, bool2 b) { return new bool2(a & b.x, a & b.y); }
        public static bool2 operator |(bool2 a, bool2 b) { return new bool2(a.x | b.x, a.y | b.y); }
        public static bool2 operator |(bool2 a, bool b) { return new bool2(a.x | b, a.y | b); }
        public static bool2 operator |(bool a, bool2 b) { return new bool2(a | b.x, a | b.y); }
        public static bool2 operator ^(bool2 a, bool2 b) { return new bool2(a.x ^ b.x, a.y ^ b.y); }
        public static bool2 operator ^(bool2 a, bool b) { return new bool2(a.x ^ b, a.y ^ b); }
        public static bool2 operator ^(bool a, bool2 b) { return new bool2(a ^ b.x, a ^ b.y); }
        public static bool2 operator !(bool2 v) { return new bool2(!v.x, !v.y); }
        /// <summary>
        /// An index other than 0 or 1 always throws ArgumentOutOfRangeException in this stub;
        /// Unity.Mathematics checks the index only when its collection checks are compiled in, and
        /// then throws ArgumentException.
        /// </summary>
        public bool this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public bool Equals(bool2 rhs) { return x == rhs.x && y == rhs.y; }
        public override bool Equals(object o) { return o is bool2 v && Equals(v); }
        public override int GetHashCode() { return (int)math.hash(this); }
        public override string ToString() { return string.Format("bool2({0}, {1})", x, y); }
        public string ToString(string format, IFormatProvider formatProvider) { return ToString(); }
        public bool2 xx { get { return new bool2(x, x); } }
        public bool2 xy { get { return new bool2(x, y); } set { x = value.x; y = value.y; } }
        public bool2 yy { get { return new bool2(y, y); } }
        public bool3 xxx { get { return new bool3(x, x, x); } }
        public bool4 yyyy { get { return new bool4(y, y, y, y); } }
    }
}
