// Stand-in for Unity.Mathematics (bool3): not the package; the same public shape and arithmetic, written for this build.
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
        public bool2 yx { get { return new bool2(y, x); } set { y = value.x; x = value.y; } }
        public bool2 yy { get { return new bool2(y, y); } }
        public bool2 yz { get { return new bool2(y, z); } set { y = value.x; z = value.y; } }
        public bool2 zx { get { return new bool2(z, x); } set { z = value.x; x = value.y; } }
        public bool2 zy { get { return new bool2(z, y); } set { z = value.x; y = value.y; } }
        public bool2 zz { get { return new bool2(z, z); } }
        public bool3 xxx { get { return new bool3(x, x, x); } }
        public bool3 xxy { get { return new bool3(x, x, y); } }
        public bool3 xxz { get { return new bool3(x, x, z); } }
        public bool3 xyx { get { return new bool3(x, y, x); } }
        public bool3 xyy { get { return new bool3(x, y, y); } }
        public bool3 xyz { get { return new bool3(x, y, z); } set { x = value.x; y = value.y; z = value.z; } }
        public bool3 xzx { get { return new bool3(x, z, x); } }
        public bool3 xzy { get { return new bool3(x, z, y); } set { x = value.x; z = value.y; y = value.z; } }
        public bool3 xzz { get { return new bool3(x, z, z); } }
        public bool3 yxx { get { return new bool3(y, x, x); } }
        public bool3 yxy { get { return new bool3(y, x, y); } }
        public bool3 yxz { get { return new bool3(y, x, z); } set { y = value.x; x = value.y; z = value.z; } }
        public bool3 yyx { get { return new bool3(y, y, x); } }
        public bool3 yyy { get { return new bool3(y, y, y); } }
        public bool3 yyz { get { return new bool3(y, y, z); } }
        public bool3 yzx { get { return new bool3(y, z, x); } set { y = value.x; z = value.y; x = value.z; } }
        public bool3 yzy { get { return new bool3(y, z, y); } }
        public bool3 yzz { get { return new bool3(y, z, z); } }
        public bool3 zxx { get { return new bool3(z, x, x); } }
        public bool3 zxy { get { return new bool3(z, x, y); } set { z = value.x; x = value.y; y = value.z; } }
        public bool3 zxz { get { return new bool3(z, x, z); } }
        public bool3 zyx { get { return new bool3(z, y, x); } set { z = value.x; y = value.y; x = value.z; } }
        public bool3 zyy { get { return new bool3(z, y, y); } }
        public bool3 zyz { get { return new bool3(z, y, z); } }
        public bool3 zzx { get { return new bool3(z, z, x); } }
        public bool3 zzy { get { return new bool3(z, z, y); } }
        public bool3 zzz { get { return new bool3(z, z, z); } }
        public bool4 xxxx { get { return new bool4(x, x, x, x); } }
        public bool4 xxxy { get { return new bool4(x, x, x, y); } }
        public bool4 xxxz { get { return new bool4(x, x, x, z); } }
        public bool4 xxyx { get { return new bool4(x, x, y, x); } }
        public bool4 xxyy { get { return new bool4(x, x, y, y); } }
        public bool4 xxyz { get { return new bool4(x, x, y, z); } }
        public bool4 xxzx { get { return new bool4(x, x, z, x); } }
        public bool4 xxzy { get { return new bool4(x, x, z, y); } }
        public bool4 xxzz { get { return new bool4(x, x, z, z); } }
        public bool4 xyxx { get { return new bool4(x, y, x, x); } }
        public bool4 xyxy { get { return new bool4(x, y, x, y); } }
        public bool4 xyxz { get { return new bool4(x, y, x, z); } }
        public bool4 xyyx { get { return new bool4(x, y, y, x); } }
        public bool4 xyyy { get { return new bool4(x, y, y, y); } }
        public bool4 xyyz { get { return new bool4(x, y, y, z); } }
        public bool4 xyzx { get { return new bool4(x, y, z, x); } }
        public bool4 xyzy { get { return new bool4(x, y, z, y); } }
        public bool4 xyzz { get { return new bool4(x, y, z, z); } }
        public bool4 xzxx { get { return new bool4(x, z, x, x); } }
        public bool4 xzxy { get { return new bool4(x, z, x, y); } }
        public bool4 xzxz { get { return new bool4(x, z, x, z); } }
        public bool4 xzyx { get { return new bool4(x, z, y, x); } }
        public bool4 xzyy { get { return new bool4(x, z, y, y); } }
        public bool4 xzyz { get { return new bool4(x, z, y, z); } }
        public bool4 xzzx { get { return new bool4(x, z, z, x); } }
        public bool4 xzzy { get { return new bool4(x, z, z, y); } }
        public bool4 xzzz { get { return new bool4(x, z, z, z); } }
        public bool4 yxxx { get { return new bool4(y, x, x, x); } }
        public bool4 yxxy { get { return new bool4(y, x, x, y); } }
        public bool4 yxxz { get { return new bool4(y, x, x, z); } }
        public bool4 yxyx { get { return new bool4(y, x, y, x); } }
        public bool4 yxyy { get { return new bool4(y, x, y, y); } }
        public bool4 yxyz { get { return new bool4(y, x, y, z); } }
        public bool4 yxzx { get { return new bool4(y, x, z, x); } }
        public bool4 yxzy { get { return new bool4(y, x, z, y); } }
        public bool4 yxzz { get { return new bool4(y, x, z, z); } }
        public bool4 yyxx { get { return new bool4(y, y, x, x); } }
        public bool4 yyxy { get { return new bool4(y, y, x, y); } }
        public bool4 yyxz { get { return new bool4(y, y, x, z); } }
        public bool4 yyyx { get { return new bool4(y, y, y, x); } }
        public bool4 yyyy { get { return new bool4(y, y, y, y); } }
        public bool4 yyyz { get { return new bool4(y, y, y, z); } }
        public bool4 yyzx { get { return new bool4(y, y, z, x); } }
        public bool4 yyzy { get { return new bool4(y, y, z, y); } }
        public bool4 yyzz { get { return new bool4(y, y, z, z); } }
        public bool4 yzxx { get { return new bool4(y, z, x, x); } }
        public bool4 yzxy { get { return new bool4(y, z, x, y); } }
        public bool4 yzxz { get { return new bool4(y, z, x, z); } }
        public bool4 yzyx { get { return new bool4(y, z, y, x); } }
        public bool4 yzyy { get { return new bool4(y, z, y, y); } }
        public bool4 yzyz { get { return new bool4(y, z, y, z); } }
        public bool4 yzzx { get { return new bool4(y, z, z, x); } }
        public bool4 yzzy { get { return new bool4(y, z, z, y); } }
        public bool4 yzzz { get { return new bool4(y, z, z, z); } }
        public bool4 zxxx { get { return new bool4(z, x, x, x); } }
        public bool4 zxxy { get { return new bool4(z, x, x, y); } }
        public bool4 zxxz { get { return new bool4(z, x, x, z); } }
        public bool4 zxyx { get { return new bool4(z, x, y, x); } }
        public bool4 zxyy { get { return new bool4(z, x, y, y); } }
        public bool4 zxyz { get { return new bool4(z, x, y, z); } }
        public bool4 zxzx { get { return new bool4(z, x, z, x); } }
        public bool4 zxzy { get { return new bool4(z, x, z, y); } }
        public bool4 zxzz { get { return new bool4(z, x, z, z); } }
        public bool4 zyxx { get { return new bool4(z, y, x, x); } }
        public bool4 zyxy { get { return new bool4(z, y, x, y); } }
        public bool4 zyxz { get { return new bool4(z, y, x, z); } }
        public bool4 zyyx { get { return new bool4(z, y, y, x); } }
        public bool4 zyyy { get { return new bool4(z, y, y, y); } }
        public bool4 zyyz { get { return new bool4(z, y, y, z); } }
        public bool4 zyzx { get { return new bool4(z, y, z, x); } }
        public bool4 zyzy { get { return new bool4(z, y, z, y); } }
        public bool4 zyzz { get { return new bool4(z, y, z, z); } }
        public bool4 zzxx { get { return new bool4(z, z, x, x); } }
        public bool4 zzxy { get { return new bool4(z, z, x, y); } }
        public bool4 zzxz { get { return new bool4(z, z, x, z); } }
        public bool4 zzyx { get { return new bool4(z, z, y, x); } }
        public bool4 zzyy { get { return new bool4(z, z, y, y); } }
        public bool4 zzyz { get { return new bool4(z, z, y, z); } }
        public bool4 zzzx { get { return new bool4(z, z, z, x); } }
        public bool4 zzzy { get { return new bool4(z, z, z, y); } }
        public bool4 zzzz { get { return new bool4(z, z, z, z); } }
    }
}
