// Stand-in for Unity.Mathematics (double3): not the package; the same public shape and arithmetic, written for this build.
#pragma warning disable CS8981 // the package's type names are lower-case

using System;
using System.Runtime.CompilerServices;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct double3 : IEquatable<double3>, IFormattable
    {
        public double x;
        public double y;
        public double z;
        public static readonly double3 zero;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double3(double x, double2 yz) { this.x = x; this.y = yz.x; this.z = yz.y; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double3(double2 xy, double z) { this.x = xy.x; this.y = xy.y; this.z = z; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double3(double3 xyz) { this.x = xyz.x; this.y = xyz.y; this.z = xyz.z; }
        public double3(double v) { this.x = v; this.y = v; this.z = v; }
        public double3(float v) { this.x = (double)v; this.y = (double)v; this.z = (double)v; }
        public double3(float3 v) { this.x = (double)v.x; this.y = (double)v.y; this.z = (double)v.z; }
        public double3(int v) { this.x = (double)v; this.y = (double)v; this.z = (double)v; }
        public double3(int3 v) { this.x = (double)v.x; this.y = (double)v.y; this.z = (double)v.z; }
        public double3(uint v) { this.x = (double)v; this.y = (double)v; this.z = (double)v; }
        public double3(uint3 v) { this.x = (double)v.x; this.y = (double)v.y; this.z = (double)v.z; }
        public double3(half v) { this.x = (double)(float)v; this.y = (double)(float)v; this.z = (double)(float)v; }
        public double3(half3 v) { this.x = (double)(float)v.x; this.y = (double)(float)v.y; this.z = (double)(float)v.z; }
        public double3(bool v) { this.x = (v ? 1.0 : 0.0); this.y = (v ? 1.0 : 0.0); this.z = (v ? 1.0 : 0.0); }
        public double3(bool3 v) { this.x = (v.x ? 1.0 : 0.0); this.y = (v.y ? 1.0 : 0.0); this.z = (v.z ? 1.0 : 0.0); }
        public static implicit operator double3(double v) { return new double3(v); }
        public static implicit operator double3(float v) { return new double3(v); }
        public static implicit operator double3(float3 v) { return new double3(v); }
        public static implicit operator double3(int v) { return new double3(v); }
        public static implicit operator double3(int3 v) { return new double3(v); }
        public static implicit operator double3(uint v) { return new double3(v); }
        public static implicit operator double3(uint3 v) { return new double3(v); }
        public static implicit operator double3(half v) { return new double3(v); }
        public static implicit operator double3(half3 v) { return new double3(v); }
        public static explicit operator double3(bool v) { return new double3(v); }
        public static explicit operator double3(bool3 v) { return new double3(v); }
        public static double3 operator +(double3 a, double3 b) { return new double3((a.x + b.x), (a.y + b.y), (a.z + b.z)); }
        public static double3 operator +(double3 a, double b) { return new double3((a.x + b), (a.y + b), (a.z + b)); }
        public static double3 operator +(double a, double3 b) { return new double3((a + b.x), (a + b.y), (a + b.z)); }
        public static double3 operator -(double3 a, double3 b) { return new double3((a.x - b.x), (a.y - b.y), (a.z - b.z)); }
        public static double3 operator -(double3 a, double b) { return new double3((a.x - b), (a.y - b), (a.z - b)); }
        public static double3 operator -(double a, double3 b) { return new double3((a - b.x), (a - b.y), (a - b.z)); }
        public static double3 operator *(double3 a, double3 b) { return new double3((a.x * b.x), (a.y * b.y), (a.z * b.z)); }
        public static double3 operator *(double3 a, double b) { return new double3((a.x * b), (a.y * b), (a.z * b)); }
        public static double3 operator *(double a, double3 b) { return new double3((a * b.x), (a * b.y), (a * b.z)); }
        public static double3 operator /(double3 a, double3 b) { return new double3((a.x / b.x), (a.y / b.y), (a.z / b.z)); }
        public static double3 operator /(double3 a, double b) { return new double3((a.x / b), (a.y / b), (a.z / b)); }
        public static double3 operator /(double a, double3 b) { return new double3((a / b.x), (a / b.y), (a / b.z)); }
        public static double3 operator %(double3 a, double3 b) { return new double3((a.x % b.x), (a.y % b.y), (a.z % b.z)); }
        public static double3 operator %(double3 a, double b) { return new double3((a.x % b), (a.y % b), (a.z % b)); }
        public static double3 operator %(double a, double3 b) { return new double3((a % b.x), (a % b.y), (a % b.z)); }
        public static double3 operator ++(double3 v) { return new double3((v.x + 1), (v.y + 1), (v.z + 1)); }
        public static double3 operator --(double3 v) { return new double3((v.x - 1), (v.y - 1), (v.z - 1)); }
        public static double3 operator -(double3 v) { return new double3(-v.x, -v.y, -v.z); }
        public static double3 operator +(double3 v) { return v; }
        public static bool3 operator <(double3 a, double3 b) { return new bool3(a.x < b.x, a.y < b.y, a.z < b.z); }
        public static bool3 operator <(double3 a, double b) { return new bool3(a.x < b, a.y < b, a.z < b); }
        public static bool3 operator <(double a, double3 b) { return new bool3(a < b.x, a < b.y, a < b.z); }
        public static bool3 operator <=(double3 a, double3 b) { return new bool3(a.x <= b.x, a.y <= b.y, a.z <= b.z); }
        public static bool3 operator <=(double3 a, double b) { return new bool3(a.x <= b, a.y <= b, a.z <= b); }
        public static bool3 operator <=(double a, double3 b) { return new bool3(a <= b.x, a <= b.y, a <= b.z); }
        public static bool3 operator >(double3 a, double3 b) { return new bool3(a.x > b.x, a.y > b.y, a.z > b.z); }
        public static bool3 operator >(double3 a, double b) { return new bool3(a.x > b, a.y > b, a.z > b); }
        public static bool3 operator >(double a, double3 b) { return new bool3(a > b.x, a > b.y, a > b.z); }
        public static bool3 operator >=(double3 a, double3 b) { return new bool3(a.x >= b.x, a.y >= b.y, a.z >= b.z); }
        public static bool3 operator >=(double3 a, double b) { return new bool3(a.x >= b, a.y >= b, a.z >= b); }
        public static bool3 operator >=(double a, double3 b) { return new bool3(a >= b.x, a >= b.y, a >= b.z); }
        public static bool3 operator ==(double3 a, double3 b) { return new bool3(a.x == b.x, a.y == b.y, a.z == b.z); }
        public static bool3 operator ==(double3 a, double b) { return new bool3(a.x == b, a.y == b, a.z == b); }
        public static bool3 operator ==(double a, double3 b) { return new bool3(a == b.x, a == b.y, a == b.z); }
        public static bool3 operator !=(double3 a, double3 b) { return new bool3(a.x != b.x, a.y != b.y, a.z != b.z); }
        public static bool3 operator !=(double3 a, double b) { return new bool3(a.x != b, a.y != b, a.z != b); }
        public static bool3 operator !=(double a, double3 b) { return new bool3(a != b.x, a != b.y, a != b.z); }
        public double this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; case 2: return z; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public bool Equals(double3 rhs) { return x == rhs.x && y == rhs.y && z == rhs.z; }
        public override bool Equals(object o) { return o is double3 v && Equals(v); }
        public override int GetHashCode() { return (int)math.hash(this); }
        public override string ToString() { return string.Format("double3({0}, {1}, {2})", x, y, z); }
        public string ToString(string format, IFormatProvider formatProvider) { return string.Format("double3({0}, {1}, {2})", x.ToString(format, formatProvider), y.ToString(format, formatProvider), z.ToString(format, formatProvider)); }
        public double2 xx { get { return new double2(x, x); } }
        public double2 xy { get { return new double2(x, y); } set { x = value.x; y = value.y; } }
        public double2 xz { get { return new double2(x, z); } set { x = value.x; z = value.y; } }
        public double2 yx { get { return new double2(y, x); } set { y = value.x; x = value.y; } }
        public double2 yy { get { return new double2(y, y); } }
        public double2 yz { get { return new double2(y, z); } set { y = value.x; z = value.y; } }
        public double2 zx { get { return new double2(z, x); } set { z = value.x; x = value.y; } }
        public double2 zy { get { return new double2(z, y); } set { z = value.x; y = value.y; } }
        public double2 zz { get { return new double2(z, z); } }
        public double3 xxx { get { return new double3(x, x, x); } }
        public double3 xxy { get { return new double3(x, x, y); } }
        public double3 xxz { get { return new double3(x, x, z); } }
        public double3 xyx { get { return new double3(x, y, x); } }
        public double3 xyy { get { return new double3(x, y, y); } }
        public double3 xyz { get { return new double3(x, y, z); } set { x = value.x; y = value.y; z = value.z; } }
        public double3 xzx { get { return new double3(x, z, x); } }
        public double3 xzy { get { return new double3(x, z, y); } set { x = value.x; z = value.y; y = value.z; } }
        public double3 xzz { get { return new double3(x, z, z); } }
        public double3 yxx { get { return new double3(y, x, x); } }
        public double3 yxy { get { return new double3(y, x, y); } }
        public double3 yxz { get { return new double3(y, x, z); } set { y = value.x; x = value.y; z = value.z; } }
        public double3 yyx { get { return new double3(y, y, x); } }
        public double3 yyy { get { return new double3(y, y, y); } }
        public double3 yyz { get { return new double3(y, y, z); } }
        public double3 yzx { get { return new double3(y, z, x); } set { y = value.x; z = value.y; x = value.z; } }
        public double3 yzy { get { return new double3(y, z, y); } }
        public double3 yzz { get { return new double3(y, z, z); } }
        public double3 zxx { get { return new double3(z, x, x); } }
        public double3 zxy { get { return new double3(z, x, y); } set { z = value.x; x = value.y; y = value.z; } }
        public double3 zxz { get { return new double3(z, x, z); } }
        public double3 zyx { get { return new double3(z, y, x); } set { z = value.x; y = value.y; x = value.z; } }
        public double3 zyy { get { return new double3(z, y, y); } }
        public double3 zyz { get { return new double3(z, y, z); } }
        public double3 zzx { get { return new double3(z, z, x); } }
        public double3 zzy { get { return new double3(z, z, y); } }
        public double3 zzz { get { return new double3(z, z, z); } }
        public double4 xxxx { get { return new double4(x, x, x, x); } }
        public double4 xxxy { get { return new double4(x, x, x, y); } }
        public double4 xxxz { get { return new double4(x, x, x, z); } }
        public double4 xxyx { get { return new double4(x, x, y, x); } }
        public double4 xxyy { get { return new double4(x, x, y, y); } }
        public double4 xxyz { get { return new double4(x, x, y, z); } }
        public double4 xxzx { get { return new double4(x, x, z, x); } }
        public double4 xxzy { get { return new double4(x, x, z, y); } }
        public double4 xxzz { get { return new double4(x, x, z, z); } }
        public double4 xyxx { get { return new double4(x, y, x, x); } }
        public double4 xyxy { get { return new double4(x, y, x, y); } }
        public double4 xyxz { get { return new double4(x, y, x, z); } }
        public double4 xyyx { get { return new double4(x, y, y, x); } }
        public double4 xyyy { get { return new double4(x, y, y, y); } }
        public double4 xyyz { get { return new double4(x, y, y, z); } }
        public double4 xyzx { get { return new double4(x, y, z, x); } }
        public double4 xyzy { get { return new double4(x, y, z, y); } }
        public double4 xyzz { get { return new double4(x, y, z, z); } }
        public double4 xzxx { get { return new double4(x, z, x, x); } }
        public double4 xzxy { get { return new double4(x, z, x, y); } }
        public double4 xzxz { get { return new double4(x, z, x, z); } }
        public double4 xzyx { get { return new double4(x, z, y, x); } }
        public double4 xzyy { get { return new double4(x, z, y, y); } }
        public double4 xzyz { get { return new double4(x, z, y, z); } }
        public double4 xzzx { get { return new double4(x, z, z, x); } }
        public double4 xzzy { get { return new double4(x, z, z, y); } }
        public double4 xzzz { get { return new double4(x, z, z, z); } }
        public double4 yxxx { get { return new double4(y, x, x, x); } }
        public double4 yxxy { get { return new double4(y, x, x, y); } }
        public double4 yxxz { get { return new double4(y, x, x, z); } }
        public double4 yxyx { get { return new double4(y, x, y, x); } }
        public double4 yxyy { get { return new double4(y, x, y, y); } }
        public double4 yxyz { get { return new double4(y, x, y, z); } }
        public double4 yxzx { get { return new double4(y, x, z, x); } }
        public double4 yxzy { get { return new double4(y, x, z, y); } }
        public double4 yxzz { get { return new double4(y, x, z, z); } }
        public double4 yyxx { get { return new double4(y, y, x, x); } }
        public double4 yyxy { get { return new double4(y, y, x, y); } }
        public double4 yyxz { get { return new double4(y, y, x, z); } }
        public double4 yyyx { get { return new double4(y, y, y, x); } }
        public double4 yyyy { get { return new double4(y, y, y, y); } }
        public double4 yyyz { get { return new double4(y, y, y, z); } }
        public double4 yyzx { get { return new double4(y, y, z, x); } }
        public double4 yyzy { get { return new double4(y, y, z, y); } }
        public double4 yyzz { get { return new double4(y, y, z, z); } }
        public double4 yzxx { get { return new double4(y, z, x, x); } }
        public double4 yzxy { get { return new double4(y, z, x, y); } }
        public double4 yzxz { get { return new double4(y, z, x, z); } }
        public double4 yzyx { get { return new double4(y, z, y, x); } }
        public double4 yzyy { get { return new double4(y, z, y, y); } }
        public double4 yzyz { get { return new double4(y, z, y, z); } }
        public double4 yzzx { get { return new double4(y, z, z, x); } }
        public double4 yzzy { get { return new double4(y, z, z, y); } }
        public double4 yzzz { get { return new double4(y, z, z, z); } }
        public double4 zxxx { get { return new double4(z, x, x, x); } }
        public double4 zxxy { get { return new double4(z, x, x, y); } }
        public double4 zxxz { get { return new double4(z, x, x, z); } }
        public double4 zxyx { get { return new double4(z, x, y, x); } }
        public double4 zxyy { get { return new double4(z, x, y, y); } }
        public double4 zxyz { get { return new double4(z, x, y, z); } }
        public double4 zxzx { get { return new double4(z, x, z, x); } }
        public double4 zxzy { get { return new double4(z, x, z, y); } }
        public double4 zxzz { get { return new double4(z, x, z, z); } }
        public double4 zyxx { get { return new double4(z, y, x, x); } }
        public double4 zyxy { get { return new double4(z, y, x, y); } }
        public double4 zyxz { get { return new double4(z, y, x, z); } }
        public double4 zyyx { get { return new double4(z, y, y, x); } }
        public double4 zyyy { get { return new double4(z, y, y, y); } }
        public double4 zyyz { get { return new double4(z, y, y, z); } }
        public double4 zyzx { get { return new double4(z, y, z, x); } }
        public double4 zyzy { get { return new double4(z, y, z, y); } }
        public double4 zyzz { get { return new double4(z, y, z, z); } }
        public double4 zzxx { get { return new double4(z, z, x, x); } }
        public double4 zzxy { get { return new double4(z, z, x, y); } }
        public double4 zzxz { get { return new double4(z, z, x, z); } }
        public double4 zzyx { get { return new double4(z, z, y, x); } }
        public double4 zzyy { get { return new double4(z, z, y, y); } }
        public double4 zzyz { get { return new double4(z, z, y, z); } }
        public double4 zzzx { get { return new double4(z, z, z, x); } }
        public double4 zzzy { get { return new double4(z, z, z, y); } }
        public double4 zzzz { get { return new double4(z, z, z, z); } }
    }
}
