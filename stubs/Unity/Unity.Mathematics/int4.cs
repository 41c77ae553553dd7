// Stand-in for Unity.Mathematics (int4): not the package; the same public shape and arithmetic, written for this build.
#pragma warning disable CS8981 // the package's type names are lower-case

using System;
using System.Runtime.CompilerServices;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct int4 : IEquatable<int4>, IFormattable
    {
        public int x;
        public int y;
        public int z;
        public int w;
        public static readonly int4 zero;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int4(int x, int y, int z, int w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int4(int x, int y, int2 zw) { this.x = x; this.y = y; this.z = zw.x; this.w = zw.y; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int4(int x, int2 yz, int w) { this.x = x; this.y = yz.x; this.z = yz.y; this.w = w; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int4(int x, int3 yzw) { this.x = x; this.y = yzw.x; this.z = yzw.y; this.w = yzw.z; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int4(int2 xy, int z, int w) { this.x = xy.x; this.y = xy.y; this.z = z; this.w = w; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int4(int2 xy, int2 zw) { this.x = xy.x; this.y = xy.y; this.z = zw.x; this.w = zw.y; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int4(int3 xyz, int w) { this.x = xyz.x; this.y = xyz.y; this.z = xyz.z; this.w = w; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int4(int4 xyzw) { this.x = xyzw.x; this.y = xyzw.y; this.z = xyzw.z; this.w = xyzw.w; }
        public int4(int v) { this.x = v; this.y = v; this.z = v; this.w = v; }
        public int4(float v) { this.x = (int)v; this.y = (int)v; this.z = (int)v; this.w = (int)v; }
        public int4(float4 v) { this.x = (int)v.x; this.y = (int)v.y; this.z = (int)v.z; this.w = (int)v.w; }
        public int4(double v) { this.x = (int)v; this.y = (int)v; this.z = (int)v; this.w = (int)v; }
        public int4(double4 v) { this.x = (int)v.x; this.y = (int)v.y; this.z = (int)v.z; this.w = (int)v.w; }
        public int4(uint v) { this.x = (int)v; this.y = (int)v; this.z = (int)v; this.w = (int)v; }
        public int4(uint4 v) { this.x = (int)v.x; this.y = (int)v.y; this.z = (int)v.z; this.w = (int)v.w; }
        public int4(bool v) { this.x = (v ? 1 : 0); this.y = (v ? 1 : 0); this.z = (v ? 1 : 0); this.w = (v ? 1 : 0); }
        public int4(bool4 v) { this.x = (v.x ? 1 : 0); this.y = (v.y ? 1 : 0); this.z = (v.z ? 1 : 0); this.w = (v.w ? 1 : 0); }
        public static implicit operator int4(int v) { return new int4(v); }
        public static explicit operator int4(float v) { return new int4(v); }
        public static explicit operator int4(float4 v) { return new int4(v); }
        public static explicit operator int4(double v) { return new int4(v); }
        public static explicit operator int4(double4 v) { return new int4(v); }
        public static explicit operator int4(uint v) { return new int4(v); }
        public static explicit operator int4(uint4 v) { return new int4(v); }
        public static explicit operator int4(bool v) { return new int4(v); }
        public static explicit operator int4(bool4 v) { return new int4(v); }
        public static int4 operator +(int4 a, int4 b) { return new int4((a.x + b.x), (a.y + b.y), (a.z + b.z), (a.w + b.w)); }
        public static int4 operator +(int4 a, int b) { return new int4((a.x + b), (a.y + b), (a.z + b), (a.w + b)); }
        public static int4 operator +(int a, int4 b) { return new int4((a + b.x), (a + b.y), (a + b.z), (a + b.w)); }
        public static int4 operator -(int4 a, int4 b) { return new int4((a.x - b.x), (a.y - b.y), (a.z - b.z), (a.w - b.w)); }
        public static int4 operator -(int4 a, int b) { return new int4((a.x - b), (a.y - b), (a.z - b), (a.w - b)); }
        public static int4 operator -(int a, int4 b) { return new int4((a - b.x), (a - b.y), (a - b.z), (a - b.w)); }
        public static int4 operator *(int4 a, int4 b) { return new int4((a.x * b.x), (a.y * b.y), (a.z * b.z), (a.w * b.w)); }
        public static int4 operator *(int4 a, int b) { return new int4((a.x * b), (a.y * b), (a.z * b), (a.w * b)); }
        public static int4 operator *(int a, int4 b) { return new int4((a * b.x), (a * b.y), (a * b.z), (a * b.w)); }
        public static int4 operator /(int4 a, int4 b) { return new int4((a.x / b.x), (a.y / b.y), (a.z / b.z), (a.w / b.w)); }
        public static int4 operator /(int4 a, int b) { return new int4((a.x / b), (a.y / b), (a.z / b), (a.w / b)); }
        public static int4 operator /(int a, int4 b) { return new int4((a / b.x), (a / b.y), (a / b.z), (a / b.w)); }
        public static int4 operator %(int4 a, int4 b) { return new int4((a.x % b.x), (a.y % b.y), (a.z % b.z), (a.w % b.w)); }
        public static int4 operator %(int4 a, int b) { return new int4((a.x % b), (a.y % b), (a.z % b), (a.w % b)); }
        public static int4 operator %(int a, int4 b) { return new int4((a % b.x), (a % b.y), (a % b.z), (a % b.w)); }
        public static int4 operator ++(int4 v) { return new int4((v.x + 1), (v.y + 1), (v.z + 1), (v.w + 1)); }
        public static int4 operator --(int4 v) { return new int4((v.x - 1), (v.y - 1), (v.z - 1), (v.w - 1)); }
        public static int4 operator -(int4 v) { return new int4(-v.x, -v.y, -v.z, -v.w); }
        public static int4 operator +(int4 v) { return v; }
        public static bool4 operator <(int4 a, int4 b) { return new bool4(a.x < b.x, a.y < b.y, a.z < b.z, a.w < b.w); }
        public static bool4 operator <(int4 a, int b) { return new bool4(a.x < b, a.y < b, a.z < b, a.w < b); }
        public static bool4 operator <(int a, int4 b) { return new bool4(a < b.x, a < b.y, a < b.z, a < b.w); }
        public static bool4 operator <=(int4 a, int4 b) { return new bool4(a.x <= b.x, a.y <= b.y, a.z <= b.z, a.w <= b.w); }
        public static bool4 operator <=(int4 a, int b) { return new bool4(a.x <= b, a.y <= b, a.z <= b, a.w <= b); }
        public static bool4 operator <=(int a, int4 b) { return new bool4(a <= b.x, a <= b.y, a <= b.z, a <= b.w); }
        public static bool4 operator >(int4 a, int4 b) { return new bool4(a.x > b.x, a.y > b.y, a.z > b.z, a.w > b.w); }
        public static bool4 operator >(int4 a, int b) { return new bool4(a.x > b, a.y > b, a.z > b, a.w > b); }
        public static bool4 operator >(int a, int4 b) { return new bool4(a > b.x, a > b.y, a > b.z, a > b.w); }
        public static bool4 operator >=(int4 a, int4 b) { return new bool4(a.x >= b.x, a.y >= b.y, a.z >= b.z, a.w >= b.w); }
        public static bool4 operator >=(int4 a, int b) { return new bool4(a.x >= b, a.y >= b, a.z >= b, a.w >= b); }
        public static bool4 operator >=(int a, int4 b) { return new bool4(a >= b.x, a >= b.y, a >= b.z, a >= b.w); }
        public static bool4 operator ==(int4 a, int4 b) { return new bool4(a.x == b.x, a.y == b.y, a.z == b.z, a.w == b.w); }
        public static bool4 operator ==(int4 a, int b) { return new bool4(a.x == b, a.y == b, a.z == b, a.w == b); }
        public static bool4 operator ==(int a, int4 b) { return new bool4(a == b.x, a == b.y, a == b.z, a == b.w); }
        public static bool4 operator !=(int4 a, int4 b) { return new bool4(a.x != b.x, a.y != b.y, a.z != b.z, a.w != b.w); }
        public static bool4 operator !=(int4 a, int b) { return new bool4(a.x != b, a.y != b, a.z != b, a.w != b); }
        public static bool4 operator !=(int a, int4 b) { return new bool4(a != b.x, a != b.y, a != b.z, a != b.w); }
        public static int4 operator &(int4 a, int4 b) { return new int4(a.x & b.x, a.y & b.y, a.z & b.z, a.w & b.w); }
        public static int4 operator &(int4 a, int b) { return new int4(a.x & b, a.y & b, a.z & b, a.w & b); }
        public static int4 operator &(int a, int4 b) { return new int4(a & b.x, a & b.y, a & b.z, a & b.w); }
        public static int4 operator |(int4 a, int4 b) { return new int4(a.x | b.x, a.y | b.y, a.z | b.z, a.w | b.w); }
        public static int4 operator |(int4 a, int b) { return new int4(a.x | b, a.y | b, a.z | b, a.w | b); }
        public static int4 operator |(int a, int4 b) { return new int4(a | b.x, a | b.y, a | b.z, a | b.w); }
        public static int4 operator ^(int4 a, int4 b) { return new int4(a.x ^ b.x, a.y ^ b.y, a.z ^ b.z, a.w ^ b.w); }
        public static int4 operator ^(int4 a, int b) { return new int4(a.x ^ b, a.y ^ b, a.z ^ b, a.w ^ b); }
        public static int4 operator ^(int a, int4 b) { return new int4(a ^ b.x, a ^ b.y, a ^ b.z, a ^ b.w); }
        public static int4 operator ~(int4 v) { return new int4(~v.x, ~v.y, ~v.z, ~v.w); }
        public static int4 operator <<(int4 a, int n) { return new int4(a.x << n, a.y << n, a.z << n, a.w << n); }
        public static int4 operator >>(int4 a, int n) { return new int4(a.x >> n, a.y >> n, a.z >> n, a.w >> n); }
        public int this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; case 2: return z; case 3: return w; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; case 3: w = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public bool Equals(int4 rhs) { return x == rhs.x && y == rhs.y && z == rhs.z && w == rhs.w; }
        public override bool Equals(object o) { return o is int4 v && Equals(v); }
        public override int GetHashCode() { return (int)math.hash(this); }
        public override string ToString() { return string.Format("int4({0}, {1}, {2}, {3})", x, y, z, w); }
        public string ToString(string format, IFormatProvider formatProvider) { return string.Format("int4({0}, {1}, {2}, {3})", x.ToString(format, formatProvider), y.ToString(format, formatProvider), z.ToString(format, formatProvider), w.ToString(format, formatProvider)); }
        public int2 xx { get { return new int2(x, x); } }
        public int2 xy { get { return new int2(x, y); } set { x = value.x; y = value.y; } }
        public int2 xz { get { return new int2(x, z); } set { x = value.x; z = value.y; } }
        public int2 xw { get { return new int2(x, w); } set { x = value.x; w = value.y; } }
        public int2 yx { get { return new int2(y, x); } set { y = value.x; x = value.y; } }
        public int2 yy { get { return new int2(y, y); } }
        public int2 yz { get { return new int2(y, z); } set { y = value.x; z = value.y; } }
        public int2 yw { get { return new int2(y, w); } set { y = value.x; w = value.y; } }
        public int2 zx { get { return new int2(z, x); } set { z = value.x; x = value.y; } }
        public int2 zy { get { return new int2(z, y); } set { z = value.x; y = value.y; } }
        public int2 zz { get { return new int2(z, z); } }
        public int2 zw { get { return new int2(z, w); } set { z = value.x; w = value.y; } }
        public int2 wx { get { return new int2(w, x); } set { w = value.x; x = value.y; } }
        public int2 wy { get { return new int2(w, y); } set { w = value.x; y = value.y; } }
        public int2 wz { get { return new int2(w, z); } set { w = value.x; z = value.y; } }
        public int2 ww { get { return new int2(w, w); } }
        public int3 xxx { get { return new int3(x, x, x); } }
        public int3 xxy { get { return new int3(x, x, y); } }
        public int3 xxz { get { return new int3(x, x, z); } }
        public int3 xxw { get { return new int3(x, x, w); } }
        public int3 xyx { get { return new int3(x, y, x); } }
        public int3 xyy { get { return new int3(x, y, y); } }
        public int3 xyz { get { return new int3(x, y, z); } set { x = value.x; y = value.y; z = value.z; } }
        public int3 xyw { get { return new int3(x, y, w); } set { x = value.x; y = value.y; w = value.z; } }
        public int3 xzx { get { return new int3(x, z, x); } }
        public int3 xzy { get { return new int3(x, z, y); } set { x = value.x; z = value.y; y = value.z; } }
        public int3 xzz { get { return new int3(x, z, z); } }
        public int3 xzw { get { return new int3(x, z, w); } set { x = value.x; z = value.y; w = value.z; } }
        public int3 xwx { get { return new int3(x, w, x); } }
        public int3 xwy { get { return new int3(x, w, y); } set { x = value.x; w = value.y; y = value.z; } }
        public int3 xwz { get { return new int3(x, w, z); } set { x = value.x; w = value.y; z = value.z; } }
        public int3 xww { get { return new int3(x, w, w); } }
        public int3 yxx { get { return new int3(y, x, x); } }
        public int3 yxy { get { return new int3(y, x, y); } }
        public int3 yxz { get { return new int3(y, x, z); } set { y = value.x; x = value.y; z = value.z; } }
        public int3 yxw { get { return new int3(y, x, w); } set { y = value.x; x = value.y; w = value.z; } }
        public int3 yyx { get { return new int3(y, y, x); } }
        public int3 yyy { get { return new int3(y, y, y); } }
        public int3 yyz { get { return new int3(y, y, z); } }
        public int3 yyw { get { return new int3(y, y, w); } }
        public int3 yzx { get { return new int3(y, z, x); } set { y = value.x; z = value.y; x = value.z; } }
        public int3 yzy { get { return new int3(y, z, y); } }
        public int3 yzz { get { return new int3(y, z, z); } }
        public int3 yzw { get { return new int3(y, z, w); } set { y = value.x; z = value.y; w = value.z; } }
        public int3 ywx { get { return new int3(y, w, x); } set { y = value.x; w = value.y; x = value.z; } }
        public int3 ywy { get { return new int3(y, w, y); } }
        public int3 ywz { get { return new int3(y, w, z); } set { y = value.x; w = value.y; z = value.z; } }
        public int3 yww { get { return new int3(y, w, w); } }
        public int3 zxx { get { return new int3(z, x, x); } }
        public int3 zxy { get { return new int3(z, x, y); } set { z = value.x; x = value.y; y = value.z; } }
        public int3 zxz { get { return new int3(z, x, z); } }
        public int3 zxw { get { return new int3(z, x, w); } set { z = value.x; x = value.y; w = value.z; } }
        public int3 zyx { get { return new int3(z, y, x); } set { z = value.x; y = value.y; x = value.z; } }
        public int3 zyy { get { return new int3(z, y, y); } }
        public int3 zyz { get { return new int3(z, y, z); } }
        public int3 zyw { get { return new int3(z, y, w); } set { z = value.x; y = value.y; w = value.z; } }
        public int3 zzx { get { return new int3(z, z, x); } }
        public int3 zzy { get { return new int3(z, z, y); } }
        public int3 zzz { get { return new int3(z, z, z); } }
        public int3 zzw { get { return new int3(z, z, w); } }
        public int3 zwx { get { return new int3(z, w, x); } set { z = value.x; w = value.y; x = value.z; } }
        public int3 zwy { get { return new int3(z, w, y); } set { z = value.x; w = value.y; y = value.z; } }
        public int3 zwz { get { return new int3(z, w, z); } }
        public int3 zww { get { return new int3(z, w, w); } }
        public int3 wxx { get { return new int3(w, x, x); } }
        public int3 wxy { get { return new int3(w, x, y); } set { w = value.x; x = value.y; y = value.z; } }
        public int3 wxz { get { return new int3(w, x, z); } set { w = value.x; x = value.y; z = value.z; } }
        public int3 wxw { get { return new int3(w, x, w); } }
        public int3 wyx { get { return new int3(w, y, x); } set { w = value.x; y = value.y; x = value.z; } }
        public int3 wyy { get { return new int3(w, y, y); } }
        public int3 wyz { get { return new int3(w, y, z); } set { w = value.x; y = value.y; z = value.z; } }
        public int3 wyw { get { return new int3(w, y, w); } }
        public int3 wzx { get { return new int3(w, z, x); } set { w = value.x; z = value.y; x = value.z; } }
        public int3 wzy { get { return new int3(w, z, y); } set { w = value.x; z = value.y; y = value.z; } }
        public int3 wzz { get { return new int3(w, z, z); } }
        public int3 wzw { get { return new int3(w, z, w); } }
        public int3 wwx { get { return new int3(w, w, x); } }
        public int3 wwy { get { return new int3(w, w, y); } }
        public int3 wwz { get { return new int3(w, w, z); } }
        public int3 www { get { return new int3(w, w, w); } }
        public int4 xxxx { get { return new int4(x, x, x, x); } }
        public int4 xxxy { get { return new int4(x, x, x, y); } }
        public int4 xxxz { get { return new int4(x, x, x, z); } }
        public int4 xxxw { get { return new int4(x, x, x, w); } }
        public int4 xxyx { get { return new int4(x, x, y, x); } }
        public int4 xxyy { get { return new int4(x, x, y, y); } }
        public int4 xxyz { get { return new int4(x, x, y, z); } }
        public int4 xxyw { get { return new int4(x, x, y, w); } }
        public int4 xxzx { get { return new int4(x, x, z, x); } }
        public int4 xxzy { get { return new int4(x, x, z, y); } }
        public int4 xxzz { get { return new int4(x, x, z, z); } }
        public int4 xxzw { get { return new int4(x, x, z, w); } }
        public int4 xxwx { get { return new int4(x, x, w, x); } }
        public int4 xxwy { get { return new int4(x, x, w, y); } }
        public int4 xxwz { get { return new int4(x, x, w, z); } }
        public int4 xxww { get { return new int4(x, x, w, w); } }
        public int4 xyxx { get { return new int4(x, y, x, x); } }
        public int4 xyxy { get { return new int4(x, y, x, y); } }
        public int4 xyxz { get { return new int4(x, y, x, z); } }
        public int4 xyxw { get { return new int4(x, y, x, w); } }
        public int4 xyyx { get { return new int4(x, y, y, x); } }
        public int4 xyyy { get { return new int4(x, y, y, y); } }
        public int4 xyyz { get { return new int4(x, y, y, z); } }
        public int4 xyyw { get { return new int4(x, y, y, w); } }
        public int4 xyzx { get { return new int4(x, y, z, x); } }
        public int4 xyzy { get { return new int4(x, y, z, y); } }
        public int4 xyzz { get { return new int4(x, y, z, z); } }
        public int4 xyzw { get { return new int4(x, y, z, w); } set { x = value.x; y = value.y; z = value.z; w = value.w; } }
        public int4 xywx { get { return new int4(x, y, w, x); } }
        public int4 xywy { get { return new int4(x, y, w, y); } }
        public int4 xywz { get { return new int4(x, y, w, z); } set { x = value.x; y = value.y; w = value.z; z = value.w; } }
        public int4 xyww { get { return new int4(x, y, w, w); } }
        public int4 xzxx { get { return new int4(x, z, x, x); } }
        public int4 xzxy { get { return new int4(x, z, x, y); } }
        public int4 xzxz { get { return new int4(x, z, x, z); } }
        public int4 xzxw { get { return new int4(x, z, x, w); } }
        public int4 xzyx { get { return new int4(x, z, y, x); } }
        public int4 xzyy { get { return new int4(x, z, y, y); } }
        public int4 xzyz { get { return new int4(x, z, y, z); } }
        public int4 xzyw { get { return new int4(x, z, y, w); } set { x = value.x; z = value.y; y = value.z; w = value.w; } }
        public int4 xzzx { get { return new int4(x, z, z, x); } }
        public int4 xzzy { get { return new int4(x, z, z, y); } }
        public int4 xzzz { get { return new int4(x, z, z, z); } }
        public int4 xzzw { get { return new int4(x, z, z, w); } }
        public int4 xzwx { get { return new int4(x, z, w, x); } }
        public int4 xzwy { get { return new int4(x, z, w, y); } set { x = value.x; z = value.y; w = value.z; y = value.w; } }
        public int4 xzwz { get { return new int4(x, z, w, z); } }
        public int4 xzww { get { return new int4(x, z, w, w); } }
        public int4 xwxx { get { return new int4(x, w, x, x); } }
        public int4 xwxy { get { return new int4(x, w, x, y); } }
        public int4 xwxz { get { return new int4(x, w, x, z); } }
        public int4 xwxw { get { return new int4(x, w, x, w); } }
        public int4 xwyx { get { return new int4(x, w, y, x); } }
        public int4 xwyy { get { return new int4(x, w, y, y); } }
        public int4 xwyz { get { return new int4(x, w, y, z); } set { x = value.x; w = value.y; y = value.z; z = value.w; } }
        public int4 xwyw { get { return new int4(x, w, y, w); } }
        public int4 xwzx { get { return new int4(x, w, z, x); } }
        public int4 xwzy { get { return new int4(x, w, z, y); } set { x = value.x; w = value.y; z = value.z; y = value.w; } }
        public int4 xwzz { get { return new int4(x, w, z, z); } }
        public int4 xwzw { get { return new int4(x, w, z, w); } }
        public int4 xwwx { get { return new int4(x, w, w, x); } }
        public int4 xwwy { get { return new int4(x, w, w, y); } }
        public int4 xwwz { get { return new int4(x, w, w, z); } }
        public int4 xwww { get { return new int4(x, w, w, w); } }
        public int4 yxxx { get { return new int4(y, x, x, x); } }
        public int4 yxxy { get { return new int4(y, x, x, y); } }
        public int4 yxxz { get { return new int4(y, x, x, z); } }
        public int4 yxxw { get { return new int4(y, x, x, w); } }
        public int4 yxyx { get { return new int4(y, x, y, x); } }
        public int4 yxyy { get { return new int4(y, x, y, y); } }
        public int4 yxyz { get { return new int4(y, x, y, z); } }
        public int4 yxyw { get { return new int4(y, x, y, w); } }
        public int4 yxzx { get { return new int4(y, x, z, x); } }
        public int4 yxzy { get { return new int4(y, x, z, y); } }
        public int4 yxzz { get { return new int4(y, x, z, z); } }
        public int4 yxzw { get { return new int4(y, x, z, w); } set { y = value.x; x = value.y; z = value.z; w = value.w; } }
        public int4 yxwx { get { return new int4(y, x, w, x); } }
        public int4 yxwy { get { return new int4(y, x, w, y); } }
        public int4 yxwz { get { return new int4(y, x, w, z); } set { y = value.x; x = value.y; w = value.z; z = value.w; } }
        public int4 yxww { get { return new int4(y, x, w, w); } }
        public int4 yyxx { get { return new int4(y, y, x, x); } }
        public int4 yyxy { get { return new int4(y, y, x, y); } }
        public int4 yyxz { get { return new int4(y, y, x, z); } }
        public int4 yyxw { get { return new int4(y, y, x, w); } }
        public int4 yyyx { get { return new int4(y, y, y, x); } }
        public int4 yyyy { get { return new int4(y, y, y, y); } }
        public int4 yyyz { get { return new int4(y, y, y, z); } }
        public int4 yyyw { get { return new int4(y, y, y, w); } }
        public int4 yyzx { get { return new int4(y, y, z, x); } }
        public int4 yyzy { get { return new int4(y, y, z, y); } }
        public int4 yyzz { get { return new int4(y, y, z, z); } }
        public int4 yyzw { get { return new int4(y, y, z, w); } }
        public int4 yywx { get { return new int4(y, y, w, x); } }
        public int4 yywy { get { return new int4(y, y, w, y); } }
        public int4 yywz { get { return new int4(y, y, w, z); } }
        public int4 yyww { get { return new int4(y, y, w, w); } }
        public int4 yzxx { get { return new int4(y, z, x, x); } }
        public int4 yzxy { get { return new int4(y, z, x, y); } }
        public int4 yzxz { get { return new int4(y, z, x, z); } }
        public int4 yzxw { get { return new int4(y, z, x, w); } set { y = value.x; z = value.y; x = value.z; w = value.w; } }
        public int4 yzyx { get { return new int4(y, z, y, x); } }
        public int4 yzyy { get { return new int4(y, z, y, y); } }
        public int4 yzyz { get { return new int4(y, z, y, z); } }
        public int4 yzyw { get { return new int4(y, z, y, w); } }
        public int4 yzzx { get { return new int4(y, z, z, x); } }
        public int4 yzzy { get { return new int4(y, z, z, y); } }
        public int4 yzzz { get { return new int4(y, z, z, z); } }
        public int4 yzzw { get { return new int4(y, z, z, w); } }
        public int4 yzwx { get { return new int4(y, z, w, x); } set { y = value.x; z = value.y; w = value.z; x = value.w; } }
        public int4 yzwy { get { return new int4(y, z, w, y); } }
        public int4 yzwz { get { return new int4(y, z, w, z); } }
        public int4 yzww { get { return new int4(y, z, w, w); } }
        public int4 ywxx { get { return new int4(y, w, x, x); } }
        public int4 ywxy { get { return new int4(y, w, x, y); } }
        public int4 ywxz { get { return new int4(y, w, x, z); } set { y = value.x; w = value.y; x = value.z; z = value.w; } }
        public int4 ywxw { get { return new int4(y, w, x, w); } }
        public int4 ywyx { get { return new int4(y, w, y, x); } }
        public int4 ywyy { get { return new int4(y, w, y, y); } }
        public int4 ywyz { get { return new int4(y, w, y, z); } }
        public int4 ywyw { get { return new int4(y, w, y, w); } }
        public int4 ywzx { get { return new int4(y, w, z, x); } set { y = value.x; w = value.y; z = value.z; x = value.w; } }
        public int4 ywzy { get { return new int4(y, w, z, y); } }
        public int4 ywzz { get { return new int4(y, w, z, z); } }
        public int4 ywzw { get { return new int4(y, w, z, w); } }
        public int4 ywwx { get { return new int4(y, w, w, x); } }
        public int4 ywwy { get { return new int4(y, w, w, y); } }
        public int4 ywwz { get { return new int4(y, w, w, z); } }
        public int4 ywww { get { return new int4(y, w, w, w); } }
        public int4 zxxx { get { return new int4(z, x, x, x); } }
        public int4 zxxy { get { return new int4(z, x, x, y); } }
        public int4 zxxz { get { return new int4(z, x, x, z); } }
        public int4 zxxw { get { return new int4(z, x, x, w); } }
        public int4 zxyx { get { return new int4(z, x, y, x); } }
        public int4 zxyy { get { return new int4(z, x, y, y); } }
        public int4 zxyz { get { return new int4(z, x, y, z); } }
        public int4 zxyw { get { return new int4(z, x, y, w); } set { z = value.x; x = value.y; y = value.z; w = value.w; } }
        public int4 zxzx { get { return new int4(z, x, z, x); } }
        public int4 zxzy { get { return new int4(z, x, z, y); } }
        public int4 zxzz { get { return new int4(z, x, z, z); } }
        public int4 zxzw { get { return new int4(z, x, z, w); } }
        public int4 zxwx { get { return new int4(z, x, w, x); } }
        public int4 zxwy { get { return new int4(z, x, w, y); } set { z = value.x; x = value.y; w = value.z; y = value.w; } }
        public int4 zxwz { get { return new int4(z, x, w, z); } }
        public int4 zxww { get { return new int4(z, x, w, w); } }
        public int4 zyxx { get { return new int4(z, y, x, x); } }
        public int4 zyxy { get { return new int4(z, y, x, y); } }
        public int4 zyxz { get { return new int4(z, y, x, z); } }
        public int4 zyxw { get { return new int4(z, y, x, w); } set { z = value.x; y = value.y; x = value.z; w = value.w; } }
        public int4 zyyx { get { return new int4(z, y, y, x); } }
        public int4 zyyy { get { return new int4(z, y, y, y); } }
        public int4 zyyz { get { return new int4(z, y, y, z); } }
        public int4 zyyw { get { return new int4(z, y, y, w); } }
        public int4 zyzx { get { return new int4(z, y, z, x); } }
        public int4 zyzy { get { return new int4(z, y, z, y); } }
        public int4 zyzz { get { return new int4(z, y, z, z); } }
        public int4 zyzw { get { return new int4(z, y, z, w); } }
        public int4 zywx { get { return new int4(z, y, w, x); } set { z = value.x; y = value.y; w = value.z; x = value.w; } }
        public int4 zywy { get { return new int4(z, y, w, y); } }
        public int4 zywz { get { return new int4(z, y, w, z); } }
        public int4 zyww { get { return new int4(z, y, w, w); } }
        public int4 zzxx { get { return new int4(z, z, x, x); } }
        public int4 zzxy { get { return new int4(z, z, x, y); } }
        public int4 zzxz { get { return new int4(z, z, x, z); } }
        public int4 zzxw { get { return new int4(z, z, x, w); } }
        public int4 zzyx { get { return new int4(z, z, y, x); } }
        public int4 zzyy { get { return new int4(z, z, y, y); } }
        public int4 zzyz { get { return new int4(z, z, y, z); } }
        public int4 zzyw { get { return new int4(z, z, y, w); } }
        public int4 zzzx { get { return new int4(z, z, z, x); } }
        public int4 zzzy { get { return new int4(z, z, z, y); } }
        public int4 zzzz { get { return new int4(z, z, z, z); } }
        public int4 zzzw { get { return new int4(z, z, z, w); } }
        public int4 zzwx { get { return new int4(z, z, w, x); } }
        public int4 zzwy { get { return new int4(z, z, w, y); } }
        public int4 zzwz { get { return new int4(z, z, w, z); } }
        public int4 zzww { get { return new int4(z, z, w, w); } }
        public int4 zwxx { get { return new int4(z, w, x, x); } }
        public int4 zwxy { get { return new int4(z, w, x, y); } set { z = value.x; w = value.y; x = value.z; y = value.w; } }
        public int4 zwxz { get { return new int4(z, w, x, z); } }
        public int4 zwxw { get { return new int4(z, w, x, w); } }
        public int4 zwyx { get { return new int4(z, w, y, x); } set { z = value.x; w = value.y; y = value.z; x = value.w; } }
        public int4 zwyy { get { return new int4(z, w, y, y); } }
        public int4 zwyz { get { return new int4(z, w, y, z); } }
        public int4 zwyw { get { return new int4(z, w, y, w); } }
        public int4 zwzx { get { return new int4(z, w, z, x); } }
        public int4 zwzy { get { return new int4(z, w, z, y); } }
        public int4 zwzz { get { return new int4(z, w, z, z); } }
        public int4 zwzw { get { return new int4(z, w, z, w); } }
        public int4 zwwx { get { return new int4(z, w, w, x); } }
        public int4 zwwy { get { return new int4(z, w, w, y); } }
        public int4 zwwz { get { return new int4(z, w, w, z); } }
        public int4 zwww { get { return new int4(z, w, w, w); } }
        public int4 wxxx { get { return new int4(w, x, x, x); } }
        public int4 wxxy { get { return new int4(w, x, x, y); } }
        public int4 wxxz { get { return new int4(w, x, x, z); } }
        public int4 wxxw { get { return new int4(w, x, x, w); } }
        public int4 wxyx { get { return new int4(w, x, y, x); } }
        public int4 wxyy { get { return new int4(w, x, y, y); } }
        public int4 wxyz { get { return new int4(w, x, y, z); } set { w = value.x; x = value.y; y = value.z; z = value.w; } }
        public int4 wxyw { get { return new int4(w, x, y, w); } }
        public int4 wxzx { get { return new int4(w, x, z, x); } }
        public int4 wxzy { get { return new int4(w, x, z, y); } set { w = value.x; x = value.y; z = value.z; y = value.w; } }
        public int4 wxzz { get { return new int4(w, x, z, z); } }
        public int4 wxzw { get { return new int4(w, x, z, w); } }
        public int4 wxwx { get { return new int4(w, x, w, x); } }
        public int4 wxwy { get { return new int4(w, x, w, y); } }
        public int4 wxwz { get { return new int4(w, x, w, z); } }
        public int4 wxww { get { return new int4(w, x, w, w); } }
        public int4 wyxx { get { return new int4(w, y, x, x); } }
        public int4 wyxy { get { return new int4(w, y, x, y); } }
        public int4 wyxz { get { return new int4(w, y, x, z); } set { w = value.x; y = value.y; x = value.z; z = value.w; } }
        public int4 wyxw { get { return new int4(w, y, x, w); } }
        public int4 wyyx { get { return new int4(w, y, y, x); } }
        public int4 wyyy { get { return new int4(w, y, y, y); } }
        public int4 wyyz { get { return new int4(w, y, y, z); } }
        public int4 wyyw { get { return new int4(w, y, y, w); } }
        public int4 wyzx { get { return new int4(w, y, z, x); } set { w = value.x; y = value.y; z = value.z; x = value.w; } }
        public int4 wyzy { get { return new int4(w, y, z, y); } }
        public int4 wyzz { get { return new int4(w, y, z, z); } }
        public int4 wyzw { get { return new int4(w, y, z, w); } }
        public int4 wywx { get { return new int4(w, y, w, x); } }
        public int4 wywy { get { return new int4(w, y, w, y); } }
        public int4 wywz { get { return new int4(w, y, w, z); } }
        public int4 wyww { get { return new int4(w, y, w, w); } }
        public int4 wzxx { get { return new int4(w, z, x, x); } }
        public int4 wzxy { get { return new int4(w, z, x, y); } set { w = value.x; z = value.y; x = value.z; y = value.w; } }
        public int4 wzxz { get { return new int4(w, z, x, z); } }
        public int4 wzxw { get { return new int4(w, z, x, w); } }
        public int4 wzyx { get { return new int4(w, z, y, x); } set { w = value.x; z = value.y; y = value.z; x = value.w; } }
        public int4 wzyy { get { return new int4(w, z, y, y); } }
        public int4 wzyz { get { return new int4(w, z, y, z); } }
        public int4 wzyw { get { return new int4(w, z, y, w); } }
        public int4 wzzx { get { return new int4(w, z, z, x); } }
        public int4 wzzy { get { return new int4(w, z, z, y); } }
        public int4 wzzz { get { return new int4(w, z, z, z); } }
        public int4 wzzw { get { return new int4(w, z, z, w); } }
        public int4 wzwx { get { return new int4(w, z, w, x); } }
        public int4 wzwy { get { return new int4(w, z, w, y); } }
        public int4 wzwz { get { return new int4(w, z, w, z); } }
        public int4 wzww { get { return new int4(w, z, w, w); } }
        public int4 wwxx { get { return new int4(w, w, x, x); } }
        public int4 wwxy { get { return new int4(w, w, x, y); } }
        public int4 wwxz { get { return new int4(w, w, x, z); } }
        public int4 wwxw { get { return new int4(w, w, x, w); } }
        public int4 wwyx { get { return new int4(w, w, y, x); } }
        public int4 wwyy { get { return new int4(w, w, y, y); } }
        public int4 wwyz { get { return new int4(w, w, y, z); } }
        public int4 wwyw { get { return new int4(w, w, y, w); } }
        public int4 wwzx { get { return new int4(w, w, z, x); } }
        public int4 wwzy { get { return new int4(w, w, z, y); } }
        public int4 wwzz { get { return new int4(w, w, z, z); } }
        public int4 wwzw { get { return new int4(w, w, z, w); } }
        public int4 wwwx { get { return new int4(w, w, w, x); } }
        public int4 wwwy { get { return new int4(w, w, w, y); } }
        public int4 wwwz { get { return new int4(w, w, w, z); } }
        public int4 wwww { get { return new int4(w, w, w, w); } }
    }
}
