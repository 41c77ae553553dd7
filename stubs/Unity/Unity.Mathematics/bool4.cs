// Stand-in for Unity.Mathematics (bool4): not the package; the members the game calls, with the same arithmetic, written for this build.
#pragma warning disable CS8981 // the package's type names are lower-case

using System;
using System.Runtime.CompilerServices;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct bool4 : IEquatable<bool4>, IFormattable
    {
        public bool x;
        public bool y;
        public bool z;
        public bool w;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool4(bool x, bool y, bool z, bool w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool4(bool x, bool y, bool2 zw) { this.x = x; this.y = y; this.z = zw.x; this.w = zw.y; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool4(bool x, bool2 yz, bool w) { this.x = x; this.y = yz.x; this.z = yz.y; this.w = w; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool4(bool x, bool3 yzw) { this.x = x; this.y = yzw.x; this.z = yzw.y; this.w = yzw.z; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool4(bool2 xy, bool z, bool w) { this.x = xy.x; this.y = xy.y; this.z = z; this.w = w; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool4(bool2 xy, bool2 zw) { this.x = xy.x; this.y = xy.y; this.z = zw.x; this.w = zw.y; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool4(bool3 xyz, bool w) { this.x = xyz.x; this.y = xyz.y; this.z = xyz.z; this.w = w; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool4(bool4 xyzw) { this.x = xyzw.x; this.y = xyzw.y; this.z = xyzw.z; this.w = xyzw.w; }
        public bool4(bool v) { this.x = v; this.y = v; this.z = v; this.w = v; }
        public static implicit operator bool4(bool v) { return new bool4(v); }
        public static bool4 operator ==(bool4 a, bool4 b) { return new bool4(a.x == b.x, a.y == b.y, a.z == b.z, a.w == b.w); }
        public static bool4 operator ==(bool4 a, bool b) { return new bool4(a.x == b, a.y == b, a.z == b, a.w == b); }
        public static bool4 operator ==(bool a, bool4 b) { return new bool4(a == b.x, a == b.y, a == b.z, a == b.w); }
        public static bool4 operator !=(bool4 a, bool4 b) { return new bool4(a.x != b.x, a.y != b.y, a.z != b.z, a.w != b.w); }
        public static bool4 operator !=(bool4 a, bool b) { return new bool4(a.x != b, a.y != b, a.z != b, a.w != b); }
        public static bool4 operator !=(bool a, bool4 b) { return new bool4(a != b.x, a != b.y, a != b.z, a != b.w); }
        public static bool4 operator &(bool4 a, bool4 b) { return new bool4(a.x & b.x, a.y & b.y, a.z & b.z, a.w & b.w); }
        public static bool4 operator &(bool4 a, bool b) { return new bool4(a.x & b, a.y & b, a.z & b, a.w & b); }
        public static bool4 operator &(bool a, bool4 b) { return new bool4(a & b.x, a & b.y, a & b.z, a & b.w); }
        public static bool4 operator |(bool4 a, bool4 b) { return new bool4(a.x | b.x, a.y | b.y, a.z | b.z, a.w | b.w); }
        public static bool4 operator |(bool4 a, bool b) { return new bool4(a.x | b, a.y | b, a.z | b, a.w | b); }
        public static bool4 operator |(bool a, bool4 b) { return new bool4(a | b.x, a | b.y, a | b.z, a | b.w); }
        public static bool4 operator ^(bool4 a, bool4 b) { return new bool4(a.x ^ b.x, a.y ^ b.y, a.z ^ b.z, a.w ^ b.w); }
        public static bool4 operator ^(bool4 a, bool b) { return new bool4(a.x ^ b, a.y ^ b, a.z ^ b, a.w ^ b); }
        public static bool4 operator ^(bool a, bool4 b) { return new bool4(a ^ b.x, a ^ b.y, a ^ b.z, a ^ b.w); }
        public static bool4 operator !(bool4 v) { return new bool4(!v.x, !v.y, !v.z, !v.w); }
        /// <summary>
        /// An index outside 0 to 3 always throws ArgumentOutOfRangeException in this stub;
        /// Unity.Mathematics checks the index only when its collection checks are compiled in, and
        /// then throws ArgumentException.
        /// </summary>
        public bool this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; case 2: return z; case 3: return w; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; case 3: w = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public bool Equals(bool4 rhs) { return x == rhs.x && y == rhs.y && z == rhs.z && w == rhs.w; }
        public override bool Equals(object o) { return o is bool4 v && Equals(v); }
        public override int GetHashCode() { return (int)math.hash(this); }
        public override string ToString() { return string.Format("bool4({0}, {1}, {2}, {3})", x, y, z, w); }
        public string ToString(string format, IFormatProvider formatProvider) { return ToString(); }
        public bool2 xx { get { return new bool2(x, x); } }
        public bool2 xy { get { return new bool2(x, y); } set { x = value.x; y = value.y; } }
        public bool2 xz { get { return new bool2(x, z); } set { x = value.x; z = value.y; } }
        public bool2 yy { get { return new bool2(y, y); } }
        public bool2 yz { get { return new bool2(y, z); } set { y = value.x; z = value.y; } }
        public bool2 zz { get { return new bool2(z, z); } }
        public bool2 zw { get { return new bool2(z, w); } set { z = value.x; w = value.y; } }
        public bool2 wx { get { return new bool2(w, x); } set { w = value.x; x = value.y; } }
        public bool2 wy { get { return new bool2(w, y); } set { w = value.x; y = value.y; } }
        public bool2 wz { get { return new bool2(w, z); } set { w = value.x; z = value.y; } }
        public bool2 ww { get { return new bool2(w, w); } }
        public bool3 xxx { get { return new bool3(x, x, x); } }
        public bool3 xyz { get { return new bool3(x, y, z); } set { x = value.x; y = value.y; z = value.z; } }
        public bool3 xzy { get { return new bool3(x, z, y); } set { x = value.x; z = value.y; y = value.z; } }
        public bool3 yzx { get { return new bool3(y, z, x); } set { y = value.x; z = value.y; x = value.z; } }
        public bool3 yzw { get { return new bool3(y, z, w); } set { y = value.x; z = value.y; w = value.z; } }
        public bool3 zxy { get { return new bool3(z, x, y); } set { z = value.x; x = value.y; y = value.z; } }
        public bool3 www { get { return new bool3(w, w, w); } }
        public bool4 xyzx { get { return new bool4(x, y, z, x); } }
        public bool4 xyzw { get { return new bool4(x, y, z, w); } set { x = value.x; y = value.y; z = value.z; w = value.w; } }
        public bool4 yyyy { get { return new bool4(y, y, y, y); } }
        public bool4 yzxy { get { return new bool4(y, z, x, y); } }
        public bool4 yzxz { get { return new bool4(y, z, x, z); } }
        public bool4 zxyy { get { return new bool4(z, x, y, y); } }
        public bool4 zxyz { get { return new bool4(z, x, y, z); } }
        public bool4 wwwx { get { return new bool4(w, w, w, x); } }
        public bool4 wwww { get { return new bool4(w, w, w, w); } }
    }
}
