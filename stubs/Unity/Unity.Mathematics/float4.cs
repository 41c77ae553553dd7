// Stand-in for Unity.Mathematics (float4): not the package; the same public shape and arithmetic, written for this build.
#pragma warning disable CS8981 // the package's type names are lower-case

using System;
using System.Runtime.CompilerServices;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct float4 : IEquatable<float4>, IFormattable
    {
        public float x;
        public float y;
        public float z;
        public float w;
        public static readonly float4 zero;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float4(float x, float y, float2 zw) { this.x = x; this.y = y; this.z = zw.x; this.w = zw.y; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float4(float x, float2 yz, float w) { this.x = x; this.y = yz.x; this.z = yz.y; this.w = w; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float4(float x, float3 yzw) { this.x = x; this.y = yzw.x; this.z = yzw.y; this.w = yzw.z; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float4(float2 xy, float z, float w) { this.x = xy.x; this.y = xy.y; this.z = z; this.w = w; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float4(float2 xy, float2 zw) { this.x = xy.x; this.y = xy.y; this.z = zw.x; this.w = zw.y; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float4(float3 xyz, float w) { this.x = xyz.x; this.y = xyz.y; this.z = xyz.z; this.w = w; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float4(float4 xyzw) { this.x = xyzw.x; this.y = xyzw.y; this.z = xyzw.z; this.w = xyzw.w; }
        public float4(float v) { this.x = v; this.y = v; this.z = v; this.w = v; }
        public float4(int v) { this.x = (float)v; this.y = (float)v; this.z = (float)v; this.w = (float)v; }
        public float4(int4 v) { this.x = (float)v.x; this.y = (float)v.y; this.z = (float)v.z; this.w = (float)v.w; }
        public float4(uint v) { this.x = (float)v; this.y = (float)v; this.z = (float)v; this.w = (float)v; }
        public float4(uint4 v) { this.x = (float)v.x; this.y = (float)v.y; this.z = (float)v.z; this.w = (float)v.w; }
        public float4(half v) { this.x = (float)v; this.y = (float)v; this.z = (float)v; this.w = (float)v; }
        public float4(half4 v) { this.x = (float)v.x; this.y = (float)v.y; this.z = (float)v.z; this.w = (float)v.w; }
        public float4(double v) { this.x = (float)v; this.y = (float)v; this.z = (float)v; this.w = (float)v; }
        public float4(double4 v) { this.x = (float)v.x; this.y = (float)v.y; this.z = (float)v.z; this.w = (float)v.w; }
        public float4(bool v) { this.x = (v ? 1f : 0f); this.y = (v ? 1f : 0f); this.z = (v ? 1f : 0f); this.w = (v ? 1f : 0f); }
        public float4(bool4 v) { this.x = (v.x ? 1f : 0f); this.y = (v.y ? 1f : 0f); this.z = (v.z ? 1f : 0f); this.w = (v.w ? 1f : 0f); }
        public static implicit operator float4(float v) { return new float4(v); }
        public static implicit operator float4(int v) { return new float4(v); }
        public static implicit operator float4(int4 v) { return new float4(v); }
        public static implicit operator float4(uint v) { return new float4(v); }
        public static implicit operator float4(uint4 v) { return new float4(v); }
        public static implicit operator float4(half v) { return new float4(v); }
        public static implicit operator float4(half4 v) { return new float4(v); }
        public static explicit operator float4(double v) { return new float4(v); }
        public static explicit operator float4(double4 v) { return new float4(v); }
        public static explicit operator float4(bool v) { return new float4(v); }
        public static explicit operator float4(bool4 v) { return new float4(v); }
        public static float4 operator +(float4 a, float4 b) { return new float4((a.x + b.x), (a.y + b.y), (a.z + b.z), (a.w + b.w)); }
        public static float4 operator +(float4 a, float b) { return new float4((a.x + b), (a.y + b), (a.z + b), (a.w + b)); }
        public static float4 operator +(float a, float4 b) { return new float4((a + b.x), (a + b.y), (a + b.z), (a + b.w)); }
        public static float4 operator -(float4 a, float4 b) { return new float4((a.x - b.x), (a.y - b.y), (a.z - b.z), (a.w - b.w)); }
        public static float4 operator -(float4 a, float b) { return new float4((a.x - b), (a.y - b), (a.z - b), (a.w - b)); }
        public static float4 operator -(float a, float4 b) { return new float4((a - b.x), (a - b.y), (a - b.z), (a - b.w)); }
        public static float4 operator *(float4 a, float4 b) { return new float4((a.x * b.x), (a.y * b.y), (a.z * b.z), (a.w * b.w)); }
        public static float4 operator *(float4 a, float b) { return new float4((a.x * b), (a.y * b), (a.z * b), (a.w * b)); }
        public static float4 operator *(float a, float4 b) { return new float4((a * b.x), (a * b.y), (a * b.z), (a * b.w)); }
        public static float4 operator /(float4 a, float4 b) { return new float4((a.x / b.x), (a.y / b.y), (a.z / b.z), (a.w / b.w)); }
        public static float4 operator /(float4 a, float b) { return new float4((a.x / b), (a.y / b), (a.z / b), (a.w / b)); }
        public static float4 operator /(float a, float4 b) { return new float4((a / b.x), (a / b.y), (a / b.z), (a / b.w)); }
        public static float4 operator %(float4 a, float4 b) { return new float4((a.x % b.x), (a.y % b.y), (a.z % b.z), (a.w % b.w)); }
        public static float4 operator %(float4 a, float b) { return new float4((a.x % b), (a.y % b), (a.z % b), (a.w % b)); }
        public static float4 operator %(float a, float4 b) { return new float4((a % b.x), (a % b.y), (a % b.z), (a % b.w)); }
        public static float4 operator ++(float4 v) { return new float4((v.x + 1), (v.y + 1), (v.z + 1), (v.w + 1)); }
        public static float4 operator --(float4 v) { return new float4((v.x - 1), (v.y - 1), (v.z - 1), (v.w - 1)); }
        public static float4 operator -(float4 v) { return new float4(-v.x, -v.y, -v.z, -v.w); }
        public static float4 operator +(float4 v) { return v; }
        public static bool4 operator <(float4 a, float4 b) { return new bool4(a.x < b.x, a.y < b.y, a.z < b.z, a.w < b.w); }
        public static bool4 operator <(float4 a, float b) { return new bool4(a.x < b, a.y < b, a.z < b, a.w < b); }
        public static bool4 operator <(float a, float4 b) { return new bool4(a < b.x, a < b.y, a < b.z, a < b.w); }
        public static bool4 operator <=(float4 a, float4 b) { return new bool4(a.x <= b.x, a.y <= b.y, a.z <= b.z, a.w <= b.w); }
        public static bool4 operator <=(float4 a, float b) { return new bool4(a.x <= b, a.y <= b, a.z <= b, a.w <= b); }
        public static bool4 operator <=(float a, float4 b) { return new bool4(a <= b.x, a <= b.y, a <= b.z, a <= b.w); }
        public static bool4 operator >(float4 a, float4 b) { return new bool4(a.x > b.x, a.y > b.y, a.z > b.z, a.w > b.w); }
        public static bool4 operator >(float4 a, float b) { return new bool4(a.x > b, a.y > b, a.z > b, a.w > b); }
        public static bool4 operator >(float a, float4 b) { return new bool4(a > b.x, a > b.y, a > b.z, a > b.w); }
        public static bool4 operator >=(float4 a, float4 b) { return new bool4(a.x >= b.x, a.y >= b.y, a.z >= b.z, a.w >= b.w); }
        public static bool4 operator >=(float4 a, float b) { return new bool4(a.x >= b, a.y >= b, a.z >= b, a.w >= b); }
        public static bool4 operator >=(float a, float4 b) { return new bool4(a >= b.x, a >= b.y, a >= b.z, a >= b.w); }
        public static bool4 operator ==(float4 a, float4 b) { return new bool4(a.x == b.x, a.y == b.y, a.z == b.z, a.w == b.w); }
        public static bool4 operator ==(float4 a, float b) { return new bool4(a.x == b, a.y == b, a.z == b, a.w == b); }
        public static bool4 operator ==(float a, float4 b) { return new bool4(a == b.x, a == b.y, a == b.z, a == b.w); }
        public static bool4 operator !=(float4 a, float4 b) { return new bool4(a.x != b.x, a.y != b.y, a.z != b.z, a.w != b.w); }
        public static bool4 operator !=(float4 a, float b) { return new bool4(a.x != b, a.y != b, a.z != b, a.w != b); }
        public static bool4 operator !=(float a, float4 b) { return new bool4(a != b.x, a != b.y, a != b.z, a != b.w); }
        public float this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; case 2: return z; case 3: return w; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; case 3: w = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public bool Equals(float4 rhs) { return x == rhs.x && y == rhs.y && z == rhs.z && w == rhs.w; }
        public override bool Equals(object o) { return o is float4 v && Equals(v); }
        public override int GetHashCode() { return (int)math.hash(this); }
        public override string ToString() { return string.Format("float4({0}f, {1}f, {2}f, {3}f)", x, y, z, w); }
        public string ToString(string format, IFormatProvider formatProvider) { return string.Format("float4({0}f, {1}f, {2}f, {3}f)", x.ToString(format, formatProvider), y.ToString(format, formatProvider), z.ToString(format, formatProvider), w.ToString(format, formatProvider)); }
        public float2 xx { get { return new float2(x, x); } }
        public float2 xy { get { return new float2(x, y); } set { x = value.x; y = value.y; } }
        public float2 xz { get { return new float2(x, z); } set { x = value.x; z = value.y; } }
        public float2 xw { get { return new float2(x, w); } set { x = value.x; w = value.y; } }
        public float2 yx { get { return new float2(y, x); } set { y = value.x; x = value.y; } }
        public float2 yy { get { return new float2(y, y); } }
        public float2 yz { get { return new float2(y, z); } set { y = value.x; z = value.y; } }
        public float2 yw { get { return new float2(y, w); } set { y = value.x; w = value.y; } }
        public float2 zx { get { return new float2(z, x); } set { z = value.x; x = value.y; } }
        public float2 zy { get { return new float2(z, y); } set { z = value.x; y = value.y; } }
        public float2 zz { get { return new float2(z, z); } }
        public float2 zw { get { return new float2(z, w); } set { z = value.x; w = value.y; } }
        public float2 wx { get { return new float2(w, x); } set { w = value.x; x = value.y; } }
        public float2 wy { get { return new float2(w, y); } set { w = value.x; y = value.y; } }
        public float2 wz { get { return new float2(w, z); } set { w = value.x; z = value.y; } }
        public float2 ww { get { return new float2(w, w); } }
        public float3 xxx { get { return new float3(x, x, x); } }
        public float3 xxy { get { return new float3(x, x, y); } }
        public float3 xxz { get { return new float3(x, x, z); } }
        public float3 xxw { get { return new float3(x, x, w); } }
        public float3 xyx { get { return new float3(x, y, x); } }
        public float3 xyy { get { return new float3(x, y, y); } }
        public float3 xyz { get { return new float3(x, y, z); } set { x = value.x; y = value.y; z = value.z; } }
        public float3 xyw { get { return new float3(x, y, w); } set { x = value.x; y = value.y; w = value.z; } }
        public float3 xzx { get { return new float3(x, z, x); } }
        public float3 xzy { get { return new float3(x, z, y); } set { x = value.x; z = value.y; y = value.z; } }
        public float3 xzz { get { return new float3(x, z, z); } }
        public float3 xzw { get { return new float3(x, z, w); } set { x = value.x; z = value.y; w = value.z; } }
        public float3 xwx { get { return new float3(x, w, x); } }
        public float3 xwy { get { return new float3(x, w, y); } set { x = value.x; w = value.y; y = value.z; } }
        public float3 xwz { get { return new float3(x, w, z); } set { x = value.x; w = value.y; z = value.z; } }
        public float3 xww { get { return new float3(x, w, w); } }
        public float3 yxx { get { return new float3(y, x, x); } }
        public float3 yxy { get { return new float3(y, x, y); } }
        public float3 yxz { get { return new float3(y, x, z); } set { y = value.x; x = value.y; z = value.z; } }
        public float3 yxw { get { return new float3(y, x, w); } set { y = value.x; x = value.y; w = value.z; } }
        public float3 yyx { get { return new float3(y, y, x); } }
        public float3 yyy { get { return new float3(y, y, y); } }
        public float3 yyz { get { return new float3(y, y, z); } }
        public float3 yyw { get { return new float3(y, y, w); } }
        public float3 yzx { get { return new float3(y, z, x); } set { y = value.x; z = value.y; x = value.z; } }
        public float3 yzy { get { return new float3(y, z, y); } }
        public float3 yzz { get { return new float3(y, z, z); } }
        public float3 yzw { get { return new float3(y, z, w); } set { y = value.x; z = value.y; w = value.z; } }
        public float3 ywx { get { return new float3(y, w, x); } set { y = value.x; w = value.y; x = value.z; } }
        public float3 ywy { get { return new float3(y, w, y); } }
        public float3 ywz { get { return new float3(y, w, z); } set { y = value.x; w = value.y; z = value.z; } }
        public float3 yww { get { return new float3(y, w, w); } }
        public float3 zxx { get { return new float3(z, x, x); } }
        public float3 zxy { get { return new float3(z, x, y); } set { z = value.x; x = value.y; y = value.z; } }
        public float3 zxz { get { return new float3(z, x, z); } }
        public float3 zxw { get { return new float3(z, x, w); } set { z = value.x; x = value.y; w = value.z; } }
        public float3 zyx { get { return new float3(z, y, x); } set { z = value.x; y = value.y; x = value.z; } }
        public float3 zyy { get { return new float3(z, y, y); } }
        public float3 zyz { get { return new float3(z, y, z); } }
        public float3 zyw { get { return new float3(z, y, w); } set { z = value.x; y = value.y; w = value.z; } }
        public float3 zzx { get { return new float3(z, z, x); } }
        public float3 zzy { get { return new float3(z, z, y); } }
        public float3 zzz { get { return new float3(z, z, z); } }
        public float3 zzw { get { return new float3(z, z, w); } }
        public float3 zwx { get { return new float3(z, w, x); } set { z = value.x; w = value.y; x = value.z; } }
        public float3 zwy { get { return new float3(z, w, y); } set { z = value.x; w = value.y; y = value.z; } }
        public float3 zwz { get { return new float3(z, w, z); } }
        public float3 zww { get { return new float3(z, w, w); } }
        public float3 wxx { get { return new float3(w, x, x); } }
        public float3 wxy { get { return new float3(w, x, y); } set { w = value.x; x = value.y; y = value.z; } }
        public float3 wxz { get { return new float3(w, x, z); } set { w = value.x; x = value.y; z = value.z; } }
        public float3 wxw { get { return new float3(w, x, w); } }
        public float3 wyx { get { return new float3(w, y, x); } set { w = value.x; y = value.y; x = value.z; } }
        public float3 wyy { get { return new float3(w, y, y); } }
        public float3 wyz { get { return new float3(w, y, z); } set { w = value.x; y = value.y; z = value.z; } }
        public float3 wyw { get { return new float3(w, y, w); } }
        public float3 wzx { get { return new float3(w, z, x); } set { w = value.x; z = value.y; x = value.z; } }
        public float3 wzy { get { return new float3(w, z, y); } set { w = value.x; z = value.y; y = value.z; } }
        public float3 wzz { get { return new float3(w, z, z); } }
        public float3 wzw { get { return new float3(w, z, w); } }
        public float3 wwx { get { return new float3(w, w, x); } }
        public float3 wwy { get { return new float3(w, w, y); } }
        public float3 wwz { get { return new float3(w, w, z); } }
        public float3 www { get { return new float3(w, w, w); } }
        public float4 xxxx { get { return new float4(x, x, x, x); } }
        public float4 xxxy { get { return new float4(x, x, x, y); } }
        public float4 xxxz { get { return new float4(x, x, x, z); } }
        public float4 xxxw { get { return new float4(x, x, x, w); } }
        public float4 xxyx { get { return new float4(x, x, y, x); } }
        public float4 xxyy { get { return new float4(x, x, y, y); } }
        public float4 xxyz { get { return new float4(x, x, y, z); } }
        public float4 xxyw { get { return new float4(x, x, y, w); } }
        public float4 xxzx { get { return new float4(x, x, z, x); } }
        public float4 xxzy { get { return new float4(x, x, z, y); } }
        public float4 xxzz { get { return new float4(x, x, z, z); } }
        public float4 xxzw { get { return new float4(x, x, z, w); } }
        public float4 xxwx { get { return new float4(x, x, w, x); } }
        public float4 xxwy { get { return new float4(x, x, w, y); } }
        public float4 xxwz { get { return new float4(x, x, w, z); } }
        public float4 xxww { get { return new float4(x, x, w, w); } }
        public float4 xyxx { get { return new float4(x, y, x, x); } }
        public float4 xyxy { get { return new float4(x, y, x, y); } }
        public float4 xyxz { get { return new float4(x, y, x, z); } }
        public float4 xyxw { get { return new float4(x, y, x, w); } }
        public float4 xyyx { get { return new float4(x, y, y, x); } }
        public float4 xyyy { get { return new float4(x, y, y, y); } }
        public float4 xyyz { get { return new float4(x, y, y, z); } }
        public float4 xyyw { get { return new float4(x, y, y, w); } }
        public float4 xyzx { get { return new float4(x, y, z, x); } }
        public float4 xyzy { get { return new float4(x, y, z, y); } }
        public float4 xyzz { get { return new float4(x, y, z, z); } }
        public float4 xyzw { get { return new float4(x, y, z, w); } set { x = value.x; y = value.y; z = value.z; w = value.w; } }
        public float4 xywx { get { return new float4(x, y, w, x); } }
        public float4 xywy { get { return new float4(x, y, w, y); } }
        public float4 xywz { get { return new float4(x, y, w, z); } set { x = value.x; y = value.y; w = value.z; z = value.w; } }
        public float4 xyww { get { return new float4(x, y, w, w); } }
        public float4 xzxx { get { return new float4(x, z, x, x); } }
        public float4 xzxy { get { return new float4(x, z, x, y); } }
        public float4 xzxz { get { return new float4(x, z, x, z); } }
        public float4 xzxw { get { return new float4(x, z, x, w); } }
        public float4 xzyx { get { return new float4(x, z, y, x); } }
        public float4 xzyy { get { return new float4(x, z, y, y); } }
        public float4 xzyz { get { return new float4(x, z, y, z); } }
        public float4 xzyw { get { return new float4(x, z, y, w); } set { x = value.x; z = value.y; y = value.z; w = value.w; } }
        public float4 xzzx { get { return new float4(x, z, z, x); } }
        public float4 xzzy { get { return new float4(x, z, z, y); } }
        public float4 xzzz { get { return new float4(x, z, z, z); } }
        public float4 xzzw { get { return new float4(x, z, z, w); } }
        public float4 xzwx { get { return new float4(x, z, w, x); } }
        public float4 xzwy { get { return new float4(x, z, w, y); } set { x = value.x; z = value.y; w = value.z; y = value.w; } }
        public float4 xzwz { get { return new float4(x, z, w, z); } }
        public float4 xzww { get { return new float4(x, z, w, w); } }
        public float4 xwxx { get { return new float4(x, w, x, x); } }
        public float4 xwxy { get { return new float4(x, w, x, y); } }
        public float4 xwxz { get { return new float4(x, w, x, z); } }
        public float4 xwxw { get { return new float4(x, w, x, w); } }
        public float4 xwyx { get { return new float4(x, w, y, x); } }
        public float4 xwyy { get { return new float4(x, w, y, y); } }
        public float4 xwyz { get { return new float4(x, w, y, z); } set { x = value.x; w = value.y; y = value.z; z = value.w; } }
        public float4 xwyw { get { return new float4(x, w, y, w); } }
        public float4 xwzx { get { return new float4(x, w, z, x); } }
        public float4 xwzy { get { return new float4(x, w, z, y); } set { x = value.x; w = value.y; z = value.z; y = value.w; } }
        public float4 xwzz { get { return new float4(x, w, z, z); } }
        public float4 xwzw { get { return new float4(x, w, z, w); } }
        public float4 xwwx { get { return new float4(x, w, w, x); } }
        public float4 xwwy { get { return new float4(x, w, w, y); } }
        public float4 xwwz { get { return new float4(x, w, w, z); } }
        public float4 xwww { get { return new float4(x, w, w, w); } }
        public float4 yxxx { get { return new float4(y, x, x, x); } }
        public float4 yxxy { get { return new float4(y, x, x, y); } }
        public float4 yxxz { get { return new float4(y, x, x, z); } }
        public float4 yxxw { get { return new float4(y, x, x, w); } }
        public float4 yxyx { get { return new float4(y, x, y, x); } }
        public float4 yxyy { get { return new float4(y, x, y, y); } }
        public float4 yxyz { get { return new float4(y, x, y, z); } }
        public float4 yxyw { get { return new float4(y, x, y, w); } }
        public float4 yxzx { get { return new float4(y, x, z, x); } }
        public float4 yxzy { get { return new float4(y, x, z, y); } }
        public float4 yxzz { get { return new float4(y, x, z, z); } }
        public float4 yxzw { get { return new float4(y, x, z, w); } set { y = value.x; x = value.y; z = value.z; w = value.w; } }
        public float4 yxwx { get { return new float4(y, x, w, x); } }
        public float4 yxwy { get { return new float4(y, x, w, y); } }
        public float4 yxwz { get { return new float4(y, x, w, z); } set { y = value.x; x = value.y; w = value.z; z = value.w; } }
        public float4 yxww { get { return new float4(y, x, w, w); } }
        public float4 yyxx { get { return new float4(y, y, x, x); } }
        public float4 yyxy { get { return new float4(y, y, x, y); } }
        public float4 yyxz { get { return new float4(y, y, x, z); } }
        public float4 yyxw { get { return new float4(y, y, x, w); } }
        public float4 yyyx { get { return new float4(y, y, y, x); } }
        public float4 yyyy { get { return new float4(y, y, y, y); } }
        public float4 yyyz { get { return new float4(y, y, y, z); } }
        public float4 yyyw { get { return new float4(y, y, y, w); } }
        public float4 yyzx { get { return new float4(y, y, z, x); } }
        public float4 yyzy { get { return new float4(y, y, z, y); } }
        public float4 yyzz { get { return new float4(y, y, z, z); } }
        public float4 yyzw { get { return new float4(y, y, z, w); } }
        public float4 yywx { get { return new float4(y, y, w, x); } }
        public float4 yywy { get { return new float4(y, y, w, y); } }
        public float4 yywz { get { return new float4(y, y, w, z); } }
        public float4 yyww { get { return new float4(y, y, w, w); } }
        public float4 yzxx { get { return new float4(y, z, x, x); } }
        public float4 yzxy { get { return new float4(y, z, x, y); } }
        public float4 yzxz { get { return new float4(y, z, x, z); } }
        public float4 yzxw { get { return new float4(y, z, x, w); } set { y = value.x; z = value.y; x = value.z; w = value.w; } }
        public float4 yzyx { get { return new float4(y, z, y, x); } }
        public float4 yzyy { get { return new float4(y, z, y, y); } }
        public float4 yzyz { get { return new float4(y, z, y, z); } }
        public float4 yzyw { get { return new float4(y, z, y, w); } }
        public float4 yzzx { get { return new float4(y, z, z, x); } }
        public float4 yzzy { get { return new float4(y, z, z, y); } }
        public float4 yzzz { get { return new float4(y, z, z, z); } }
        public float4 yzzw { get { return new float4(y, z, z, w); } }
        public float4 yzwx { get { return new float4(y, z, w, x); } set { y = value.x; z = value.y; w = value.z; x = value.w; } }
        public float4 yzwy { get { return new float4(y, z, w, y); } }
        public float4 yzwz { get { return new float4(y, z, w, z); } }
        public float4 yzww { get { return new float4(y, z, w, w); } }
        public float4 ywxx { get { return new float4(y, w, x, x); } }
        public float4 ywxy { get { return new float4(y, w, x, y); } }
        public float4 ywxz { get { return new float4(y, w, x, z); } set { y = value.x; w = value.y; x = value.z; z = value.w; } }
        public float4 ywxw { get { return new float4(y, w, x, w); } }
        public float4 ywyx { get { return new float4(y, w, y, x); } }
        public float4 ywyy { get { return new float4(y, w, y, y); } }
        public float4 ywyz { get { return new float4(y, w, y, z); } }
        public float4 ywyw { get { return new float4(y, w, y, w); } }
        public float4 ywzx { get { return new float4(y, w, z, x); } set { y = value.x; w = value.y; z = value.z; x = value.w; } }
        public float4 ywzy { get { return new float4(y, w, z, y); } }
        public float4 ywzz { get { return new float4(y, w, z, z); } }
        public float4 ywzw { get { return new float4(y, w, z, w); } }
        public float4 ywwx { get { return new float4(y, w, w, x); } }
        public float4 ywwy { get { return new float4(y, w, w, y); } }
        public float4 ywwz { get { return new float4(y, w, w, z); } }
        public float4 ywww { get { return new float4(y, w, w, w); } }
        public float4 zxxx { get { return new float4(z, x, x, x); } }
        public float4 zxxy { get { return new float4(z, x, x, y); } }
        public float4 zxxz { get { return new float4(z, x, x, z); } }
        public float4 zxxw { get { return new float4(z, x, x, w); } }
        public float4 zxyx { get { return new float4(z, x, y, x); } }
        public float4 zxyy { get { return new float4(z, x, y, y); } }
        public float4 zxyz { get { return new float4(z, x, y, z); } }
        public float4 zxyw { get { return new float4(z, x, y, w); } set { z = value.x; x = value.y; y = value.z; w = value.w; } }
        public float4 zxzx { get { return new float4(z, x, z, x); } }
        public float4 zxzy { get { return new float4(z, x, z, y); } }
        public float4 zxzz { get { return new float4(z, x, z, z); } }
        public float4 zxzw { get { return new float4(z, x, z, w); } }
        public float4 zxwx { get { return new float4(z, x, w, x); } }
        public float4 zxwy { get { return new float4(z, x, w, y); } set { z = value.x; x = value.y; w = value.z; y = value.w; } }
        public float4 zxwz { get { return new float4(z, x, w, z); } }
        public float4 zxww { get { return new float4(z, x, w, w); } }
        public float4 zyxx { get { return new float4(z, y, x, x); } }
        public float4 zyxy { get { return new float4(z, y, x, y); } }
        public float4 zyxz { get { return new float4(z, y, x, z); } }
        public float4 zyxw { get { return new float4(z, y, x, w); } set { z = value.x; y = value.y; x = value.z; w = value.w; } }
        public float4 zyyx { get { return new float4(z, y, y, x); } }
        public float4 zyyy { get { return new float4(z, y, y, y); } }
        public float4 zyyz { get { return new float4(z, y, y, z); } }
        public float4 zyyw { get { return new float4(z, y, y, w); } }
        public float4 zyzx { get { return new float4(z, y, z, x); } }
        public float4 zyzy { get { return new float4(z, y, z, y); } }
        public float4 zyzz { get { return new float4(z, y, z, z); } }
        public float4 zyzw { get { return new float4(z, y, z, w); } }
        public float4 zywx { get { return new float4(z, y, w, x); } set { z = value.x; y = value.y; w = value.z; x = value.w; } }
        public float4 zywy { get { return new float4(z, y, w, y); } }
        public float4 zywz { get { return new float4(z, y, w, z); } }
        public float4 zyww { get { return new float4(z, y, w, w); } }
        public float4 zzxx { get { return new float4(z, z, x, x); } }
        public float4 zzxy { get { return new float4(z, z, x, y); } }
        public float4 zzxz { get { return new float4(z, z, x, z); } }
        public float4 zzxw { get { return new float4(z, z, x, w); } }
        public float4 zzyx { get { return new float4(z, z, y, x); } }
        public float4 zzyy { get { return new float4(z, z, y, y); } }
        public float4 zzyz { get { return new float4(z, z, y, z); } }
        public float4 zzyw { get { return new float4(z, z, y, w); } }
        public float4 zzzx { get { return new float4(z, z, z, x); } }
        public float4 zzzy { get { return new float4(z, z, z, y); } }
        public float4 zzzz { get { return new float4(z, z, z, z); } }
        public float4 zzzw { get { return new float4(z, z, z, w); } }
        public float4 zzwx { get { return new float4(z, z, w, x); } }
        public float4 zzwy { get { return new float4(z, z, w, y); } }
        public float4 zzwz { get { return new float4(z, z, w, z); } }
        public float4 zzww { get { return new float4(z, z, w, w); } }
        public float4 zwxx { get { return new float4(z, w, x, x); } }
        public float4 zwxy { get { return new float4(z, w, x, y); } set { z = value.x; w = value.y; x = value.z; y = value.w; } }
        public float4 zwxz { get { return new float4(z, w, x, z); } }
        public float4 zwxw { get { return new float4(z, w, x, w); } }
        public float4 zwyx { get { return new float4(z, w, y, x); } set { z = value.x; w = value.y; y = value.z; x = value.w; } }
        public float4 zwyy { get { return new float4(z, w, y, y); } }
        public float4 zwyz { get { return new float4(z, w, y, z); } }
        public float4 zwyw { get { return new float4(z, w, y, w); } }
        public float4 zwzx { get { return new float4(z, w, z, x); } }
        public float4 zwzy { get { return new float4(z, w, z, y); } }
        public float4 zwzz { get { return new float4(z, w, z, z); } }
        public float4 zwzw { get { return new float4(z, w, z, w); } }
        public float4 zwwx { get { return new float4(z, w, w, x); } }
        public float4 zwwy { get { return new float4(z, w, w, y); } }
        public float4 zwwz { get { return new float4(z, w, w, z); } }
        public float4 zwww { get { return new float4(z, w, w, w); } }
        public float4 wxxx { get { return new float4(w, x, x, x); } }
        public float4 wxxy { get { return new float4(w, x, x, y); } }
        public float4 wxxz { get { return new float4(w, x, x, z); } }
        public float4 wxxw { get { return new float4(w, x, x, w); } }
        public float4 wxyx { get { return new float4(w, x, y, x); } }
        public float4 wxyy { get { return new float4(w, x, y, y); } }
        public float4 wxyz { get { return new float4(w, x, y, z); } set { w = value.x; x = value.y; y = value.z; z = value.w; } }
        public float4 wxyw { get { return new float4(w, x, y, w); } }
        public float4 wxzx { get { return new float4(w, x, z, x); } }
        public float4 wxzy { get { return new float4(w, x, z, y); } set { w = value.x; x = value.y; z = value.z; y = value.w; } }
        public float4 wxzz { get { return new float4(w, x, z, z); } }
        public float4 wxzw { get { return new float4(w, x, z, w); } }
        public float4 wxwx { get { return new float4(w, x, w, x); } }
        public float4 wxwy { get { return new float4(w, x, w, y); } }
        public float4 wxwz { get { return new float4(w, x, w, z); } }
        public float4 wxww { get { return new float4(w, x, w, w); } }
        public float4 wyxx { get { return new float4(w, y, x, x); } }
        public float4 wyxy { get { return new float4(w, y, x, y); } }
        public float4 wyxz { get { return new float4(w, y, x, z); } set { w = value.x; y = value.y; x = value.z; z = value.w; } }
        public float4 wyxw { get { return new float4(w, y, x, w); } }
        public float4 wyyx { get { return new float4(w, y, y, x); } }
        public float4 wyyy { get { return new float4(w, y, y, y); } }
        public float4 wyyz { get { return new float4(w, y, y, z); } }
        public float4 wyyw { get { return new float4(w, y, y, w); } }
        public float4 wyzx { get { return new float4(w, y, z, x); } set { w = value.x; y = value.y; z = value.z; x = value.w; } }
        public float4 wyzy { get { return new float4(w, y, z, y); } }
        public float4 wyzz { get { return new float4(w, y, z, z); } }
        public float4 wyzw { get { return new float4(w, y, z, w); } }
        public float4 wywx { get { return new float4(w, y, w, x); } }
        public float4 wywy { get { return new float4(w, y, w, y); } }
        public float4 wywz { get { return new float4(w, y, w, z); } }
        public float4 wyww { get { return new float4(w, y, w, w); } }
        public float4 wzxx { get { return new float4(w, z, x, x); } }
        public float4 wzxy { get { return new float4(w, z, x, y); } set { w = value.x; z = value.y; x = value.z; y = value.w; } }
        public float4 wzxz { get { return new float4(w, z, x, z); } }
        public float4 wzxw { get { return new float4(w, z, x, w); } }
        public float4 wzyx { get { return new float4(w, z, y, x); } set { w = value.x; z = value.y; y = value.z; x = value.w; } }
        public float4 wzyy { get { return new float4(w, z, y, y); } }
        public float4 wzyz { get { return new float4(w, z, y, z); } }
        public float4 wzyw { get { return new float4(w, z, y, w); } }
        public float4 wzzx { get { return new float4(w, z, z, x); } }
        public float4 wzzy { get { return new float4(w, z, z, y); } }
        public float4 wzzz { get { return new float4(w, z, z, z); } }
        public float4 wzzw { get { return new float4(w, z, z, w); } }
        public float4 wzwx { get { return new float4(w, z, w, x); } }
        public float4 wzwy { get { return new float4(w, z, w, y); } }
        public float4 wzwz { get { return new float4(w, z, w, z); } }
        public float4 wzww { get { return new float4(w, z, w, w); } }
        public float4 wwxx { get { return new float4(w, w, x, x); } }
        public float4 wwxy { get { return new float4(w, w, x, y); } }
        public float4 wwxz { get { return new float4(w, w, x, z); } }
        public float4 wwxw { get { return new float4(w, w, x, w); } }
        public float4 wwyx { get { return new float4(w, w, y, x); } }
        public float4 wwyy { get { return new float4(w, w, y, y); } }
        public float4 wwyz { get { return new float4(w, w, y, z); } }
        public float4 wwyw { get { return new float4(w, w, y, w); } }
        public float4 wwzx { get { return new float4(w, w, z, x); } }
        public float4 wwzy { get { return new float4(w, w, z, y); } }
        public float4 wwzz { get { return new float4(w, w, z, z); } }
        public float4 wwzw { get { return new float4(w, w, z, w); } }
        public float4 wwwx { get { return new float4(w, w, w, x); } }
        public float4 wwwy { get { return new float4(w, w, w, y); } }
        public float4 wwwz { get { return new float4(w, w, w, z); } }
        public float4 wwww { get { return new float4(w, w, w, w); } }
    }
}
