// Stand-in for Unity.Mathematics (float3): not the package; the same public shape and arithmetic, written for this build.
#pragma warning disable CS8981 // the package's type names are lower-case

using System;
using System.Runtime.CompilerServices;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct float3 : IEquatable<float3>, IFormattable
    {
        public float x;
        public float y;
        public float z;
        public static readonly float3 zero;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float3(float x, float2 yz) { this.x = x; this.y = yz.x; this.z = yz.y; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float3(float2 xy, float z) { this.x = xy.x; this.y = xy.y; this.z = z; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float3(float3 xyz) { this.x = xyz.x; this.y = xyz.y; this.z = xyz.z; }
        public float3(float v) { this.x = v; this.y = v; this.z = v; }
        public float3(int v) { this.x = (float)v; this.y = (float)v; this.z = (float)v; }
        public float3(int3 v) { this.x = (float)v.x; this.y = (float)v.y; this.z = (float)v.z; }
        public float3(uint v) { this.x = (float)v; this.y = (float)v; this.z = (float)v; }
        public float3(uint3 v) { this.x = (float)v.x; this.y = (float)v.y; this.z = (float)v.z; }
        public float3(half v) { this.x = (float)v; this.y = (float)v; this.z = (float)v; }
        public float3(half3 v) { this.x = (float)v.x; this.y = (float)v.y; this.z = (float)v.z; }
        public float3(double v) { this.x = (float)v; this.y = (float)v; this.z = (float)v; }
        public float3(double3 v) { this.x = (float)v.x; this.y = (float)v.y; this.z = (float)v.z; }
        public float3(bool v) { this.x = (v ? 1f : 0f); this.y = (v ? 1f : 0f); this.z = (v ? 1f : 0f); }
        public float3(bool3 v) { this.x = (v.x ? 1f : 0f); this.y = (v.y ? 1f : 0f); this.z = (v.z ? 1f : 0f); }
        public static implicit operator float3(float v) { return new float3(v); }
        public static implicit operator float3(int v) { return new float3(v); }
        public static implicit operator float3(int3 v) { return new float3(v); }
        public static implicit operator float3(uint v) { return new float3(v); }
        public static implicit operator float3(uint3 v) { return new float3(v); }
        public static implicit operator float3(half v) { return new float3(v); }
        public static implicit operator float3(half3 v) { return new float3(v); }
        public static explicit operator float3(double v) { return new float3(v); }
        public static explicit operator float3(double3 v) { return new float3(v); }
        public static explicit operator float3(bool v) { return new float3(v); }
        public static explicit operator float3(bool3 v) { return new float3(v); }
        public static float3 operator +(float3 a, float3 b) { return new float3((a.x + b.x), (a.y + b.y), (a.z + b.z)); }
        public static float3 operator +(float3 a, float b) { return new float3((a.x + b), (a.y + b), (a.z + b)); }
        public static float3 operator +(float a, float3 b) { return new float3((a + b.x), (a + b.y), (a + b.z)); }
        public static float3 operator -(float3 a, float3 b) { return new float3((a.x - b.x), (a.y - b.y), (a.z - b.z)); }
        public static float3 operator -(float3 a, float b) { return new float3((a.x - b), (a.y - b), (a.z - b)); }
        public static float3 operator -(float a, float3 b) { return new float3((a - b.x), (a - b.y), (a - b.z)); }
        public static float3 operator *(float3 a, float3 b) { return new float3((a.x * b.x), (a.y * b.y), (a.z * b.z)); }
        public static float3 operator *(float3 a, float b) { return new float3((a.x * b), (a.y * b), (a.z * b)); }
        public static float3 operator *(float a, float3 b) { return new float3((a * b.x), (a * b.y), (a * b.z)); }
        public static float3 operator /(float3 a, float3 b) { return new float3((a.x / b.x), (a.y / b.y), (a.z / b.z)); }
        public static float3 operator /(float3 a, float b) { return new float3((a.x / b), (a.y / b), (a.z / b)); }
        public static float3 operator /(float a, float3 b) { return new float3((a / b.x), (a / b.y), (a / b.z)); }
        public static float3 operator %(float3 a, float3 b) { return new float3((a.x % b.x), (a.y % b.y), (a.z % b.z)); }
        public static float3 operator %(float3 a, float b) { return new float3((a.x % b), (a.y % b), (a.z % b)); }
        public static float3 operator %(float a, float3 b) { return new float3((a % b.x), (a % b.y), (a % b.z)); }
        public static float3 operator ++(float3 v) { return new float3((v.x + 1), (v.y + 1), (v.z + 1)); }
        public static float3 operator --(float3 v) { return new float3((v.x - 1), (v.y - 1), (v.z - 1)); }
        public static float3 operator -(float3 v) { return new float3(-v.x, -v.y, -v.z); }
        public static float3 operator +(float3 v) { return v; }
        public static bool3 operator <(float3 a, float3 b) { return new bool3(a.x < b.x, a.y < b.y, a.z < b.z); }
        public static bool3 operator <(float3 a, float b) { return new bool3(a.x < b, a.y < b, a.z < b); }
        public static bool3 operator <(float a, float3 b) { return new bool3(a < b.x, a < b.y, a < b.z); }
        public static bool3 operator <=(float3 a, float3 b) { return new bool3(a.x <= b.x, a.y <= b.y, a.z <= b.z); }
        public static bool3 operator <=(float3 a, float b) { return new bool3(a.x <= b, a.y <= b, a.z <= b); }
        public static bool3 operator <=(float a, float3 b) { return new bool3(a <= b.x, a <= b.y, a <= b.z); }
        public static bool3 operator >(float3 a, float3 b) { return new bool3(a.x > b.x, a.y > b.y, a.z > b.z); }
        public static bool3 operator >(float3 a, float b) { return new bool3(a.x > b, a.y > b, a.z > b); }
        public static bool3 operator >(float a, float3 b) { return new bool3(a > b.x, a > b.y, a > b.z); }
        public static bool3 operator >=(float3 a, float3 b) { return new bool3(a.x >= b.x, a.y >= b.y, a.z >= b.z); }
        public static bool3 operator >=(float3 a, float b) { return new bool3(a.x >= b, a.y >= b, a.z >= b); }
        public static bool3 operator >=(float a, float3 b) { return new bool3(a >= b.x, a >= b.y, a >= b.z); }
        public static bool3 operator ==(float3 a, float3 b) { return new bool3(a.x == b.x, a.y == b.y, a.z == b.z); }
        public static bool3 operator ==(float3 a, float b) { return new bool3(a.x == b, a.y == b, a.z == b); }
        public static bool3 operator ==(float a, float3 b) { return new bool3(a == b.x, a == b.y, a == b.z); }
        public static bool3 operator !=(float3 a, float3 b) { return new bool3(a.x != b.x, a.y != b.y, a.z != b.z); }
        public static bool3 operator !=(float3 a, float b) { return new bool3(a.x != b, a.y != b, a.z != b); }
        public static bool3 operator !=(float a, float3 b) { return new bool3(a != b.x, a != b.y, a != b.z); }
        public float this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; case 2: return z; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public bool Equals(float3 rhs) { return x == rhs.x && y == rhs.y && z == rhs.z; }
        public override bool Equals(object o) { return o is float3 v && Equals(v); }
        public override int GetHashCode() { return (int)math.hash(this); }
        public override string ToString() { return string.Format("float3({0}f, {1}f, {2}f)", x, y, z); }
        public string ToString(string format, IFormatProvider formatProvider) { return string.Format("float3({0}f, {1}f, {2}f)", x.ToString(format, formatProvider), y.ToString(format, formatProvider), z.ToString(format, formatProvider)); }
        public float2 xx { get { return new float2(x, x); } }
        public float2 xy { get { return new float2(x, y); } set { x = value.x; y = value.y; } }
        public float2 xz { get { return new float2(x, z); } set { x = value.x; z = value.y; } }
        public float2 yx { get { return new float2(y, x); } set { y = value.x; x = value.y; } }
        public float2 yy { get { return new float2(y, y); } }
        public float2 yz { get { return new float2(y, z); } set { y = value.x; z = value.y; } }
        public float2 zx { get { return new float2(z, x); } set { z = value.x; x = value.y; } }
        public float2 zy { get { return new float2(z, y); } set { z = value.x; y = value.y; } }
        public float2 zz { get { return new float2(z, z); } }
        public float3 xxx { get { return new float3(x, x, x); } }
        public float3 xxy { get { return new float3(x, x, y); } }
        public float3 xxz { get { return new float3(x, x, z); } }
        public float3 xyx { get { return new float3(x, y, x); } }
        public float3 xyy { get { return new float3(x, y, y); } }
        public float3 xyz { get { return new float3(x, y, z); } set { x = value.x; y = value.y; z = value.z; } }
        public float3 xzx { get { return new float3(x, z, x); } }
        public float3 xzy { get { return new float3(x, z, y); } set { x = value.x; z = value.y; y = value.z; } }
        public float3 xzz { get { return new float3(x, z, z); } }
        public float3 yxx { get { return new float3(y, x, x); } }
        public float3 yxy { get { return new float3(y, x, y); } }
        public float3 yxz { get { return new float3(y, x, z); } set { y = value.x; x = value.y; z = value.z; } }
        public float3 yyx { get { return new float3(y, y, x); } }
        public float3 yyy { get { return new float3(y, y, y); } }
        public float3 yyz { get { return new float3(y, y, z); } }
        public float3 yzx { get { return new float3(y, z, x); } set { y = value.x; z = value.y; x = value.z; } }
        public float3 yzy { get { return new float3(y, z, y); } }
        public float3 yzz { get { return new float3(y, z, z); } }
        public float3 zxx { get { return new float3(z, x, x); } }
        public float3 zxy { get { return new float3(z, x, y); } set { z = value.x; x = value.y; y = value.z; } }
        public float3 zxz { get { return new float3(z, x, z); } }
        public float3 zyx { get { return new float3(z, y, x); } set { z = value.x; y = value.y; x = value.z; } }
        public float3 zyy { get { return new float3(z, y, y); } }
        public float3 zyz { get { return new float3(z, y, z); } }
        public float3 zzx { get { return new float3(z, z, x); } }
        public float3 zzy { get { return new float3(z, z, y); } }
        public float3 zzz { get { return new float3(z, z, z); } }
        public float4 xxxx { get { return new float4(x, x, x, x); } }
        public float4 xxxy { get { return new float4(x, x, x, y); } }
        public float4 xxxz { get { return new float4(x, x, x, z); } }
        public float4 xxyx { get { return new float4(x, x, y, x); } }
        public float4 xxyy { get { return new float4(x, x, y, y); } }
        public float4 xxyz { get { return new float4(x, x, y, z); } }
        public float4 xxzx { get { return new float4(x, x, z, x); } }
        public float4 xxzy { get { return new float4(x, x, z, y); } }
        public float4 xxzz { get { return new float4(x, x, z, z); } }
        public float4 xyxx { get { return new float4(x, y, x, x); } }
        public float4 xyxy { get { return new float4(x, y, x, y); } }
        public float4 xyxz { get { return new float4(x, y, x, z); } }
        public float4 xyyx { get { return new float4(x, y, y, x); } }
        public float4 xyyy { get { return new float4(x, y, y, y); } }
        public float4 xyyz { get { return new float4(x, y, y, z); } }
        public float4 xyzx { get { return new float4(x, y, z, x); } }
        public float4 xyzy { get { return new float4(x, y, z, y); } }
        public float4 xyzz { get { return new float4(x, y, z, z); } }
        public float4 xzxx { get { return new float4(x, z, x, x); } }
        public float4 xzxy { get { return new float4(x, z, x, y); } }
        public float4 xzxz { get { return new float4(x, z, x, z); } }
        public float4 xzyx { get { return new float4(x, z, y, x); } }
        public float4 xzyy { get { return new float4(x, z, y, y); } }
        public float4 xzyz { get { return new float4(x, z, y, z); } }
        public float4 xzzx { get { return new float4(x, z, z, x); } }
        public float4 xzzy { get { return new float4(x, z, z, y); } }
        public float4 xzzz { get { return new float4(x, z, z, z); } }
        public float4 yxxx { get { return new float4(y, x, x, x); } }
        public float4 yxxy { get { return new float4(y, x, x, y); } }
        public float4 yxxz { get { return new float4(y, x, x, z); } }
        public float4 yxyx { get { return new float4(y, x, y, x); } }
        public float4 yxyy { get { return new float4(y, x, y, y); } }
        public float4 yxyz { get { return new float4(y, x, y, z); } }
        public float4 yxzx { get { return new float4(y, x, z, x); } }
        public float4 yxzy { get { return new float4(y, x, z, y); } }
        public float4 yxzz { get { return new float4(y, x, z, z); } }
        public float4 yyxx { get { return new float4(y, y, x, x); } }
        public float4 yyxy { get { return new float4(y, y, x, y); } }
        public float4 yyxz { get { return new float4(y, y, x, z); } }
        public float4 yyyx { get { return new float4(y, y, y, x); } }
        public float4 yyyy { get { return new float4(y, y, y, y); } }
        public float4 yyyz { get { return new float4(y, y, y, z); } }
        public float4 yyzx { get { return new float4(y, y, z, x); } }
        public float4 yyzy { get { return new float4(y, y, z, y); } }
        public float4 yyzz { get { return new float4(y, y, z, z); } }
        public float4 yzxx { get { return new float4(y, z, x, x); } }
        public float4 yzxy { get { return new float4(y, z, x, y); } }
        public float4 yzxz { get { return new float4(y, z, x, z); } }
        public float4 yzyx { get { return new float4(y, z, y, x); } }
        public float4 yzyy { get { return new float4(y, z, y, y); } }
        public float4 yzyz { get { return new float4(y, z, y, z); } }
        public float4 yzzx { get { return new float4(y, z, z, x); } }
        public float4 yzzy { get { return new float4(y, z, z, y); } }
        public float4 yzzz { get { return new float4(y, z, z, z); } }
        public float4 zxxx { get { return new float4(z, x, x, x); } }
        public float4 zxxy { get { return new float4(z, x, x, y); } }
        public float4 zxxz { get { return new float4(z, x, x, z); } }
        public float4 zxyx { get { return new float4(z, x, y, x); } }
        public float4 zxyy { get { return new float4(z, x, y, y); } }
        public float4 zxyz { get { return new float4(z, x, y, z); } }
        public float4 zxzx { get { return new float4(z, x, z, x); } }
        public float4 zxzy { get { return new float4(z, x, z, y); } }
        public float4 zxzz { get { return new float4(z, x, z, z); } }
        public float4 zyxx { get { return new float4(z, y, x, x); } }
        public float4 zyxy { get { return new float4(z, y, x, y); } }
        public float4 zyxz { get { return new float4(z, y, x, z); } }
        public float4 zyyx { get { return new float4(z, y, y, x); } }
        public float4 zyyy { get { return new float4(z, y, y, y); } }
        public float4 zyyz { get { return new float4(z, y, y, z); } }
        public float4 zyzx { get { return new float4(z, y, z, x); } }
        public float4 zyzy { get { return new float4(z, y, z, y); } }
        public float4 zyzz { get { return new float4(z, y, z, z); } }
        public float4 zzxx { get { return new float4(z, z, x, x); } }
        public float4 zzxy { get { return new float4(z, z, x, y); } }
        public float4 zzxz { get { return new float4(z, z, x, z); } }
        public float4 zzyx { get { return new float4(z, z, y, x); } }
        public float4 zzyy { get { return new float4(z, z, y, y); } }
        public float4 zzyz { get { return new float4(z, z, y, z); } }
        public float4 zzzx { get { return new float4(z, z, z, x); } }
        public float4 zzzy { get { return new float4(z, z, z, y); } }
        public float4 zzzz { get { return new float4(z, z, z, z); } }
    }
}
