// Stand-in for Unity.Mathematics (int3): not the package; the same public shape and arithmetic, written for this build.
#pragma warning disable CS8981 // the package's type names are lower-case

using System;
using System.Runtime.CompilerServices;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct int3 : IEquatable<int3>, IFormattable
    {
        public int x;
        public int y;
        public int z;
        public static readonly int3 zero;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int3(int x, int2 yz) { this.x = x; this.y = yz.x; this.z = yz.y; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int3(int2 xy, int z) { this.x = xy.x; this.y = xy.y; this.z = z; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int3(int3 xyz) { this.x = xyz.x; this.y = xyz.y; this.z = xyz.z; }
        public int3(int v) { this.x = v; this.y = v; this.z = v; }
        public int3(float v) { this.x = (int)v; this.y = (int)v; this.z = (int)v; }
        public int3(float3 v) { this.x = (int)v.x; this.y = (int)v.y; this.z = (int)v.z; }
        public int3(double v) { this.x = (int)v; this.y = (int)v; this.z = (int)v; }
        public int3(double3 v) { this.x = (int)v.x; this.y = (int)v.y; this.z = (int)v.z; }
        public int3(uint v) { this.x = (int)v; this.y = (int)v; this.z = (int)v; }
        public int3(uint3 v) { this.x = (int)v.x; this.y = (int)v.y; this.z = (int)v.z; }
        public int3(bool v) { this.x = (v ? 1 : 0); this.y = (v ? 1 : 0); this.z = (v ? 1 : 0); }
        public int3(bool3 v) { this.x = (v.x ? 1 : 0); this.y = (v.y ? 1 : 0); this.z = (v.z ? 1 : 0); }
        public static implicit operator int3(int v) { return new int3(v); }
        public static explicit operator int3(float v) { return new int3(v); }
        public static explicit operator int3(float3 v) { return new int3(v); }
        public static explicit operator int3(double v) { return new int3(v); }
        public static explicit operator int3(double3 v) { return new int3(v); }
        public static explicit operator int3(uint v) { return new int3(v); }
        public static explicit operator int3(uint3 v) { return new int3(v); }
        public static explicit operator int3(bool v) { return new int3(v); }
        public static explicit operator int3(bool3 v) { return new int3(v); }
        public static int3 operator +(int3 a, int3 b) { return new int3((a.x + b.x), (a.y + b.y), (a.z + b.z)); }
        public static int3 operator +(int3 a, int b) { return new int3((a.x + b), (a.y + b), (a.z + b)); }
        public static int3 operator +(int a, int3 b) { return new int3((a + b.x), (a + b.y), (a + b.z)); }
        public static int3 operator -(int3 a, int3 b) { return new int3((a.x - b.x), (a.y - b.y), (a.z - b.z)); }
        public static int3 operator -(int3 a, int b) { return new int3((a.x - b), (a.y - b), (a.z - b)); }
        public static int3 operator -(int a, int3 b) { return new int3((a - b.x), (a - b.y), (a - b.z)); }
        public static int3 operator *(int3 a, int3 b) { return new int3((a.x * b.x), (a.y * b.y), (a.z * b.z)); }
        public static int3 operator *(int3 a, int b) { return new int3((a.x * b), (a.y * b), (a.z * b)); }
        public static int3 operator *(int a, int3 b) { return new int3((a * b.x), (a * b.y), (a * b.z)); }
        public static int3 operator /(int3 a, int3 b) { return new int3((a.x / b.x), (a.y / b.y), (a.z / b.z)); }
        public static int3 operator /(int3 a, int b) { return new int3((a.x / b), (a.y / b), (a.z / b)); }
        public static int3 operator /(int a, int3 b) { return new int3((a / b.x), (a / b.y), (a / b.z)); }
        public static int3 operator %(int3 a, int3 b) { return new int3((a.x % b.x), (a.y % b.y), (a.z % b.z)); }
        public static int3 operator %(int3 a, int b) { return new int3((a.x % b), (a.y % b), (a.z % b)); }
        public static int3 operator %(int a, int3 b) { return new int3((a % b.x), (a % b.y), (a % b.z)); }
        public static int3 operator ++(int3 v) { return new int3((v.x + 1), (v.y + 1), (v.z + 1)); }
        public static int3 operator --(int3 v) { return new int3((v.x - 1), (v.y - 1), (v.z - 1)); }
        public static int3 operator -(int3 v) { return new int3(-v.x, -v.y, -v.z); }
        public static int3 operator +(int3 v) { return v; }
        public static bool3 operator <(int3 a, int3 b) { return new bool3(a.x < b.x, a.y < b.y, a.z < b.z); }
        public static bool3 operator <(int3 a, int b) { return new bool3(a.x < b, a.y < b, a.z < b); }
        public static bool3 operator <(int a, int3 b) { return new bool3(a < b.x, a < b.y, a < b.z); }
        public static bool3 operator <=(int3 a, int3 b) { return new bool3(a.x <= b.x, a.y <= b.y, a.z <= b.z); }
        public static bool3 operator <=(int3 a, int b) { return new bool3(a.x <= b, a.y <= b, a.z <= b); }
        public static bool3 operator <=(int a, int3 b) { return new bool3(a <= b.x, a <= b.y, a <= b.z); }
        public static bool3 operator >(int3 a, int3 b) { return new bool3(a.x > b.x, a.y > b.y, a.z > b.z); }
        public static bool3 operator >(int3 a, int b) { return new bool3(a.x > b, a.y > b, a.z > b); }
        public static bool3 operator >(int a, int3 b) { return new bool3(a > b.x, a > b.y, a > b.z); }
        public static bool3 operator >=(int3 a, int3 b) { return new bool3(a.x >= b.x, a.y >= b.y, a.z >= b.z); }
        public static bool3 operator >=(int3 a, int b) { return new bool3(a.x >= b, a.y >= b, a.z >= b); }
        public static bool3 operator >=(int a, int3 b) { return new bool3(a >= b.x, a >= b.y, a >= b.z); }
        public static bool3 operator ==(int3 a, int3 b) { return new bool3(a.x == b.x, a.y == b.y, a.z == b.z); }
        public static bool3 operator ==(int3 a, int b) { return new bool3(a.x == b, a.y == b, a.z == b); }
        public static bool3 operator ==(int a, int3 b) { return new bool3(a == b.x, a == b.y, a == b.z); }
        public static bool3 operator !=(int3 a, int3 b) { return new bool3(a.x != b.x, a.y != b.y, a.z != b.z); }
        public static bool3 operator !=(int3 a, int b) { return new bool3(a.x != b, a.y != b, a.z != b); }
        public static bool3 operator !=(int a, int3 b) { return new bool3(a != b.x, a != b.y, a != b.z); }
        public static int3 operator &(int3 a, int3 b) { return new int3(a.x & b.x, a.y & b.y, a.z & b.z); }
        public static int3 operator &(int3 a, int b) { return new int3(a.x & b, a.y & b, a.z & b); }
        public static int3 operator &(int a, int3 b) { return new int3(a & b.x, a & b.y, a & b.z); }
        public static int3 operator |(int3 a, int3 b) { return new int3(a.x | b.x, a.y | b.y, a.z | b.z); }
        public static int3 operator |(int3 a, int b) { return new int3(a.x | b, a.y | b, a.z | b); }
        public static int3 operator |(int a, int3 b) { return new int3(a | b.x, a | b.y, a | b.z); }
        public static int3 operator ^(int3 a, int3 b) { return new int3(a.x ^ b.x, a.y ^ b.y, a.z ^ b.z); }
        public static int3 operator ^(int3 a, int b) { return new int3(a.x ^ b, a.y ^ b, a.z ^ b); }
        public static int3 operator ^(int a, int3 b) { return new int3(a ^ b.x, a ^ b.y, a ^ b.z); }
        public static int3 operator ~(int3 v) { return new int3(~v.x, ~v.y, ~v.z); }
        public static int3 operator <<(int3 a, int n) { return new int3(a.x << n, a.y << n, a.z << n); }
        public static int3 operator >>(int3 a, int n) { return new int3(a.x >> n, a.y >> n, a.z >> n); }
        public int this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; case 2: return z; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public bool Equals(int3 rhs) { return x == rhs.x && y == rhs.y && z == rhs.z; }
        public override bool Equals(object o) { return o is int3 v && Equals(v); }
        public override int GetHashCode() { return (int)math.hash(this); }
        public override string ToString() { return string.Format("int3({0}, {1}, {2})", x, y, z); }
        public string ToString(string format, IFormatProvider formatProvider) { return string.Format("int3({0}, {1}, {2})", x.ToString(format, formatProvider), y.ToString(format, formatProvider), z.ToString(format, formatProvider)); }
        public int2 xx { get { return new int2(x, x); } }
        public int2 xy { get { return new int2(x, y); } set { x = value.x; y = value.y; } }
        public int2 xz { get { return new int2(x, z); } set { x = value.x; z = value.y; } }
        public int2 yx { get { return new int2(y, x); } set { y = value.x; x = value.y; } }
        public int2 yy { get { return new int2(y, y); } }
        public int2 yz { get { return new int2(y, z); } set { y = value.x; z = value.y; } }
        public int2 zx { get { return new int2(z, x); } set { z = value.x; x = value.y; } }
        public int2 zy { get { return new int2(z, y); } set { z = value.x; y = value.y; } }
        public int2 zz { get { return new int2(z, z); } }
        public int3 xxx { get { return new int3(x, x, x); } }
        public int3 xxy { get { return new int3(x, x, y); } }
        public int3 xxz { get { return new int3(x, x, z); } }
        public int3 xyx { get { return new int3(x, y, x); } }
        public int3 xyy { get { return new int3(x, y, y); } }
        public int3 xyz { get { return new int3(x, y, z); } set { x = value.x; y = value.y; z = value.z; } }
        public int3 xzx { get { return new int3(x, z, x); } }
        public int3 xzy { get { return new int3(x, z, y); } set { x = value.x; z = value.y; y = value.z; } }
        public int3 xzz { get { return new int3(x, z, z); } }
        public int3 yxx { get { return new int3(y, x, x); } }
        public int3 yxy { get { return new int3(y, x, y); } }
        public int3 yxz { get { return new int3(y, x, z); } set { y = value.x; x = value.y; z = value.z; } }
        public int3 yyx { get { return new int3(y, y, x); } }
        public int3 yyy { get { return new int3(y, y, y); } }
        public int3 yyz { get { return new int3(y, y, z); } }
        public int3 yzx { get { return new int3(y, z, x); } set { y = value.x; z = value.y; x = value.z; } }
        public int3 yzy { get { return new int3(y, z, y); } }
        public int3 yzz { get { return new int3(y, z, z); } }
        public int3 zxx { get { return new int3(z, x, x); } }
        public int3 zxy { get { return new int3(z, x, y); } set { z = value.x; x = value.y; y = value.z; } }
        public int3 zxz { get { return new int3(z, x, z); } }
        public int3 zyx { get { return new int3(z, y, x); } set { z = value.x; y = value.y; x = value.z; } }
        public int3 zyy { get { return new int3(z, y, y); } }
        public int3 zyz { get { return new int3(z, y, z); } }
        public int3 zzx { get { return new int3(z, z, x); } }
        public int3 zzy { get { return new int3(z, z, y); } }
        public int3 zzz { get { return new int3(z, z, z); } }
        public int4 xxxx { get { return new int4(x, x, x, x); } }
        public int4 xxxy { get { return new int4(x, x, x, y); } }
        public int4 xxxz { get { return new int4(x, x, x, z); } }
        public int4 xxyx { get { return new int4(x, x, y, x); } }
        public int4 xxyy { get { return new int4(x, x, y, y); } }
        public int4 xxyz { get { return new int4(x, x, y, z); } }
        public int4 xxzx { get { return new int4(x, x, z, x); } }
        public int4 xxzy { get { return new int4(x, x, z, y); } }
        public int4 xxzz { get { return new int4(x, x, z, z); } }
        public int4 xyxx { get { return new int4(x, y, x, x); } }
        public int4 xyxy { get { return new int4(x, y, x, y); } }
        public int4 xyxz { get { return new int4(x, y, x, z); } }
        public int4 xyyx { get { return new int4(x, y, y, x); } }
        public int4 xyyy { get { return new int4(x, y, y, y); } }
        public int4 xyyz { get { return new int4(x, y, y, z); } }
        public int4 xyzx { get { return new int4(x, y, z, x); } }
        public int4 xyzy { get { return new int4(x, y, z, y); } }
        public int4 xyzz { get { return new int4(x, y, z, z); } }
        public int4 xzxx { get { return new int4(x, z, x, x); } }
        public int4 xzxy { get { return new int4(x, z, x, y); } }
        public int4 xzxz { get { return new int4(x, z, x, z); } }
        public int4 xzyx { get { return new int4(x, z, y, x); } }
        public int4 xzyy { get { return new int4(x, z, y, y); } }
        public int4 xzyz { get { return new int4(x, z, y, z); } }
        public int4 xzzx { get { return new int4(x, z, z, x); } }
        public int4 xzzy { get { return new int4(x, z, z, y); } }
        public int4 xzzz { get { return new int4(x, z, z, z); } }
        public int4 yxxx { get { return new int4(y, x, x, x); } }
        public int4 yxxy { get { return new int4(y, x, x, y); } }
        public int4 yxxz { get { return new int4(y, x, x, z); } }
        public int4 yxyx { get { return new int4(y, x, y, x); } }
        public int4 yxyy { get { return new int4(y, x, y, y); } }
        public int4 yxyz { get { return new int4(y, x, y, z); } }
        public int4 yxzx { get { return new int4(y, x, z, x); } }
        public int4 yxzy { get { return new int4(y, x, z, y); } }
        public int4 yxzz { get { return new int4(y, x, z, z); } }
        public int4 yyxx { get { return new int4(y, y, x, x); } }
        public int4 yyxy { get { return new int4(y, y, x, y); } }
        public int4 yyxz { get { return new int4(y, y, x, z); } }
        public int4 yyyx { get { return new int4(y, y, y, x); } }
        public int4 yyyy { get { return new int4(y, y, y, y); } }
        public int4 yyyz { get { return new int4(y, y, y, z); } }
        public int4 yyzx { get { return new int4(y, y, z, x); } }
        public int4 yyzy { get { return new int4(y, y, z, y); } }
        public int4 yyzz { get { return new int4(y, y, z, z); } }
        public int4 yzxx { get { return new int4(y, z, x, x); } }
        public int4 yzxy { get { return new int4(y, z, x, y); } }
        public int4 yzxz { get { return new int4(y, z, x, z); } }
        public int4 yzyx { get { return new int4(y, z, y, x); } }
        public int4 yzyy { get { return new int4(y, z, y, y); } }
        public int4 yzyz { get { return new int4(y, z, y, z); } }
        public int4 yzzx { get { return new int4(y, z, z, x); } }
        public int4 yzzy { get { return new int4(y, z, z, y); } }
        public int4 yzzz { get { return new int4(y, z, z, z); } }
        public int4 zxxx { get { return new int4(z, x, x, x); } }
        public int4 zxxy { get { return new int4(z, x, x, y); } }
        public int4 zxxz { get { return new int4(z, x, x, z); } }
        public int4 zxyx { get { return new int4(z, x, y, x); } }
        public int4 zxyy { get { return new int4(z, x, y, y); } }
        public int4 zxyz { get { return new int4(z, x, y, z); } }
        public int4 zxzx { get { return new int4(z, x, z, x); } }
        public int4 zxzy { get { return new int4(z, x, z, y); } }
        public int4 zxzz { get { return new int4(z, x, z, z); } }
        public int4 zyxx { get { return new int4(z, y, x, x); } }
        public int4 zyxy { get { return new int4(z, y, x, y); } }
        public int4 zyxz { get { return new int4(z, y, x, z); } }
        public int4 zyyx { get { return new int4(z, y, y, x); } }
        public int4 zyyy { get { return new int4(z, y, y, y); } }
        public int4 zyyz { get { return new int4(z, y, y, z); } }
        public int4 zyzx { get { return new int4(z, y, z, x); } }
        public int4 zyzy { get { return new int4(z, y, z, y); } }
        public int4 zyzz { get { return new int4(z, y, z, z); } }
        public int4 zzxx { get { return new int4(z, z, x, x); } }
        public int4 zzxy { get { return new int4(z, z, x, y); } }
        public int4 zzxz { get { return new int4(z, z, x, z); } }
        public int4 zzyx { get { return new int4(z, z, y, x); } }
        public int4 zzyy { get { return new int4(z, z, y, y); } }
        public int4 zzyz { get { return new int4(z, z, y, z); } }
        public int4 zzzx { get { return new int4(z, z, z, x); } }
        public int4 zzzy { get { return new int4(z, z, z, y); } }
        public int4 zzzz { get { return new int4(z, z, z, z); } }
    }
}
