// Stand-in for Unity.Mathematics (math, generated overloads): not the package; the members the game calls, with the same arithmetic, written for this build.
#pragma warning disable CS8981 // the package's type names are lower-case

using System;
using System.Numerics;

namespace Unity.Mathematics
{
    public static partial class math
    {
        public static float2 float2(float x, float y) { return new float2(x, y); }
        public static float2 float2(float2 xy) { return new float2(xy); }
        public static float2 float2(float v) { return new float2(v); }
        public static float2 float2(int v) { return new float2(v); }
        public static float2 float2(int2 v) { return new float2(v); }
        public static float2 float2(uint v) { return new float2(v); }
        public static float2 float2(uint2 v) { return new float2(v); }
        public static float2 float2(half v) { return new float2(v); }
        public static float2 float2(half2 v) { return new float2(v); }
        public static float2 float2(double v) { return new float2(v); }
        public static float2 float2(double2 v) { return new float2(v); }
        public static float2 float2(bool v) { return new float2(v); }
        public static float2 float2(bool2 v) { return new float2(v); }
        public static float3 float3(float x, float y, float z) { return new float3(x, y, z); }
        public static float3 float3(float x, float2 yz) { return new float3(x, yz); }
        public static float3 float3(float2 xy, float z) { return new float3(xy, z); }
        public static float3 float3(float3 xyz) { return new float3(xyz); }
        public static float3 float3(float v) { return new float3(v); }
        public static float3 float3(int v) { return new float3(v); }
        public static float3 float3(int3 v) { return new float3(v); }
        public static float3 float3(uint v) { return new float3(v); }
        public static float3 float3(uint3 v) { return new float3(v); }
        public static float3 float3(half v) { return new float3(v); }
        public static float3 float3(half3 v) { return new float3(v); }
        public static float3 float3(double v) { return new float3(v); }
        public static float3 float3(double3 v) { return new float3(v); }
        public static float3 float3(bool v) { return new float3(v); }
        public static float3 float3(bool3 v) { return new float3(v); }
        public static float4 float4(float x, float y, float z, float w) { return new float4(x, y, z, w); }
        public static float4 float4(float x, float y, float2 zw) { return new float4(x, y, zw); }
        public static float4 float4(float x, float2 yz, float w) { return new float4(x, yz, w); }
        public static float4 float4(float x, float3 yzw) { return new float4(x, yzw); }
        public static float4 float4(float2 xy, float z, float w) { return new float4(xy, z, w); }
        public static float4 float4(float2 xy, float2 zw) { return new float4(xy, zw); }
        public static float4 float4(float3 xyz, float w) { return new float4(xyz, w); }
        public static float4 float4(float4 xyzw) { return new float4(xyzw); }
        public static float4 float4(float v) { return new float4(v); }
        public static float4 float4(int v) { return new float4(v); }
        public static float4 float4(int4 v) { return new float4(v); }
        public static float4 float4(uint v) { return new float4(v); }
        public static float4 float4(uint4 v) { return new float4(v); }
        public static float4 float4(half v) { return new float4(v); }
        public static float4 float4(half4 v) { return new float4(v); }
        public static float4 float4(double v) { return new float4(v); }
        public static float4 float4(double4 v) { return new float4(v); }
        public static float4 float4(bool v) { return new float4(v); }
        public static float4 float4(bool4 v) { return new float4(v); }
        public static double2 double2(double x, double y) { return new double2(x, y); }
        public static double2 double2(double2 xy) { return new double2(xy); }
        public static double2 double2(double v) { return new double2(v); }
        public static double2 double2(float v) { return new double2(v); }
        public static double2 double2(float2 v) { return new double2(v); }
        public static double2 double2(int v) { return new double2(v); }
        public static double2 double2(int2 v) { return new double2(v); }
        public static double2 double2(uint v) { return new double2(v); }
        public static double2 double2(uint2 v) { return new double2(v); }
        public static double2 double2(half v) { return new double2(v); }
        public static double2 double2(half2 v) { return new double2(v); }
        public static double2 double2(bool v) { return new double2(v); }
        public static double2 double2(bool2 v) { return new double2(v); }
        public static double3 double3(double x, double y, double z) { return new double3(x, y, z); }
        public static double3 double3(double x, double2 yz) { return new double3(x, yz); }
        public static double3 double3(double2 xy, double z) { return new double3(xy, z); }
        public static double3 double3(double3 xyz) { return new double3(xyz); }
        public static double3 double3(double v) { return new double3(v); }
        public static double3 double3(float v) { return new double3(v); }
        public static double3 double3(float3 v) { return new double3(v); }
        public static double3 double3(int v) { return new double3(v); }
        public static double3 double3(int3 v) { return new double3(v); }
        public static double3 double3(uint v) { return new double3(v); }
        public static double3 double3(uint3 v) { return new double3(v); }
        public static double3 double3(half v) { return new double3(v); }
        public static double3 double3(half3 v) { return new double3(v); }
        public static double3 double3(bool v) { return new double3(v); }
        public static double3 double3(bool3 v) { return new double3(v); }
        public static double4 double4(double x, double y, double z, double w) { return new double4(x, y, z, w); }
        public static double4 double4(double x, double y, double2 zw) { return new double4(x, y, zw); }
        public static double4 double4(double x, double2 yz, double w) { return new double4(x, yz, w); }
        public static double4 double4(double x, double3 yzw) { return new double4(x, yzw); }
        public static double4 double4(double2 xy, double z, double w) { return new double4(xy, z, w); }
        public static double4 double4(double2 xy, double2 zw) { return new double4(xy, zw); }
        public static double4 double4(double3 xyz, double w) { return new double4(xyz, w); }
        public static double4 double4(double4 xyzw) { return new double4(xyzw); }
        public static double4 double4(double v) { return new double4(v); }
        public static double4 double4(float v) { return new double4(v); }
        public static double4 double4(float4 v) { return new double4(v); }
        public static double4 double4(int v) { return new double4(v); }
        public static double4 double4(int4 v) { return new double4(v); }
        public static double4 double4(uint v) { return new double4(v); }
        public static double4 double4(uint4 v) { return new double4(v); }
        public static double4 double4(half v) { return new double4(v); }
        public static double4 double4(half4 v) { return new double4(v); }
        public static double4 double4(bool v) { return new double4(v); }
        public static double4 double4(bool4 v) { return new double4(v); }
        public static int2 int2(int x, int y) { return new int2(x, y); }
        public static int2 int2(int2 xy) { return new int2(xy); }
        public static int2 int2(int v) { return new int2(v); }
        public static int2 int2(float v) { return new int2(v); }
        public static int2 int2(float2 v) { return new int2(v); }
        public static int2 int2(double v) { return new int2(v); }
        public static int2 int2(double2 v) { return new int2(v); }
        public static int2 int2(uint v) { return new int2(v); }
        public static int2 int2(uint2 v) { return new int2(v); }
        public static int2 int2(bool v) { return new int2(v); }
        public static int2 int2(bool2 v) { return new int2(v); }
        public static int3 int3(int x, int y, int z) { return new int3(x, y, z); }
        public static int3 int3(int x, int2 yz) { return new int3(x, yz); }
        public static int3 int3(int2 xy, int z) { return new int3(xy, z); }
        public static int3 int3(int3 xyz) { return new int3(xyz); }
        public static int3 int3(int v) { return new int3(v); }
        public static int3 int3(float v) { return new int3(v); }
        public static int3 int3(float3 v) { return new int3(v); }
        public static int3 int3(double v) { return new int3(v); }
        public static int3 int3(double3 v) { return new int3(v); }
        public static int3 int3(uint v) { return new int3(v); }
        public static int3 int3(uint3 v) { return new int3(v); }
        public static int3 int3(bool v) { return new int3(v); }
        public static int3 int3(bool3 v) { return new int3(v); }
        public static int4 int4(int x, int y, int z, int w) { return new int4(x, y, z, w); }
        public static int4 int4(int x, int y, int2 zw) { return new int4(x, y, zw); }
        public static int4 int4(int x, int2 yz, int w) { return new int4(x, yz, w); }
        public static int4 int4(int x, int3 yzw) { return new int4(x, yzw); }
        public static int4 int4(int2 xy, int z, int w) { return new int4(xy, z, w); }
        public static int4 int4(int2 xy, int2 zw) { return new int4(xy, zw); }
        public static int4 int4(int3 xyz, int w) { return new int4(xyz, w); }
        public static int4 int4(int4 xyzw) { return new int4(xyzw); }
        public static int4 int4(int v) { return new int4(v); }
        public static int4 int4(float v) { return new int4(v); }
        public static int4 int4(float4 v) { return new int4(v); }
        public static int4 int4(double v) { return new int4(v); }
        public static int4 int4(double4 v) { return new int4(v); }
        public static int4 int4(uint v) { return new int4(v); }
        public static int4 int4(uint4 v) { return new int4(v); }
        public static int4 int4(bool v) { return new int4(v); }
        public static int4 int4(bool4 v) { return new int4(v); }
        public static uint2 uint2(uint x, uint y) { return new uint2(x, y); }
        public static uint2 uint2(uint2 xy) { return new uint2(xy); }
        public static uint2 uint2(uint v) { return new uint2(v); }
        public static uint2 uint2(float v) { return new uint2(v); }
        public static uint2 uint2(float2 v) { return new uint2(v); }
        public static uint2 uint2(double v) { return new uint2(v); }
        public static uint2 uint2(double2 v) { return new uint2(v); }
        public static uint2 uint2(int v) { return new uint2(v); }
        public static uint2 uint2(int2 v) { return new uint2(v); }
        public static uint2 uint2(bool v) { return new uint2(v); }
        public static uint2 uint2(bool2 v) { return new uint2(v); }
        public static uint3 uint3(uint x, uint y, uint z) { return new uint3(x, y, z); }
        public static uint3 uint3(uint x, uint2 yz) { return new uint3(x, yz); }
        public static uint3 uint3(uint2 xy, uint z) { return new uint3(xy, z); }
        public static uint3 uint3(uint3 xyz) { return new uint3(xyz); }
        public static uint3 uint3(uint v) { return new uint3(v); }
        public static uint3 uint3(float v) { return new uint3(v); }
        public static uint3 uint3(float3 v) { return new uint3(v); }
        public static uint3 uint3(double v) { return new uint3(v); }
        public static uint3 uint3(double3 v) { return new uint3(v); }
        public static uint3 uint3(int v) { return new uint3(v); }
        public static uint3 uint3(int3 v) { return new uint3(v); }
        public static uint3 uint3(bool v) { return new uint3(v); }
        public static uint3 uint3(bool3 v) { return new uint3(v); }
        public static uint4 uint4(uint x, uint y, uint z, uint w) { return new uint4(x, y, z, w); }
        public static uint4 uint4(uint x, uint y, uint2 zw) { return new uint4(x, y, zw); }
        public static uint4 uint4(uint x, uint2 yz, uint w) { return new uint4(x, yz, w); }
        public static uint4 uint4(uint x, uint3 yzw) { return new uint4(x, yzw); }
        public static uint4 uint4(uint2 xy, uint z, uint w) { return new uint4(xy, z, w); }
        public static uint4 uint4(uint2 xy, uint2 zw) { return new uint4(xy, zw); }
        public static uint4 uint4(uint3 xyz, uint w) { return new uint4(xyz, w); }
        public static uint4 uint4(uint4 xyzw) { return new uint4(xyzw); }
        public static uint4 uint4(uint v) { return new uint4(v); }
        public static uint4 uint4(float v) { return new uint4(v); }
        public static uint4 uint4(float4 v) { return new uint4(v); }
        public static uint4 uint4(double v) { return new uint4(v); }
        public static uint4 uint4(double4 v) { return new uint4(v); }
        public static uint4 uint4(int v) { return new uint4(v); }
        public static uint4 uint4(int4 v) { return new uint4(v); }
        public static uint4 uint4(bool v) { return new uint4(v); }
        public static uint4 uint4(bool4 v) { return new uint4(v); }
        public static bool2 bool2(bool x, bool y) { return new bool2(x, y); }
        public static bool2 bool2(bool2 xy) { return new bool2(xy); }
        public static bool2 bool2(bool v) { return new bool2(v); }
        public static bool3 bool3(bool x, bool y, bool z) { return new bool3(x, y, z); }
        public static bool3 bool3(bool x, bool2 yz) { return new bool3(x, yz); }
        public static bool3 bool3(bool2 xy, bool z) { return new bool3(xy, z); }
        public static bool3 bool3(bool3 xyz) { return new bool3(xyz); }
        public static bool3 bool3(bool v) { return new bool3(v); }
        public static bool4 bool4(bool x, bool y, bool z, bool w) { return new bool4(x, y, z, w); }
        public static bool4 bool4(bool x, bool y, bool2 zw) { return new bool4(x, y, zw); }
        public static bool4 bool4(bool x, bool2 yz, bool w) { return new bool4(x, yz, w); }
        public static bool4 bool4(bool x, bool3 yzw) { return new bool4(x, yzw); }
        public static bool4 bool4(bool2 xy, bool z, bool w) { return new bool4(xy, z, w); }
        public static bool4 bool4(bool2 xy, bool2 zw) { return new bool4(xy, zw); }
        public static bool4 bool4(bool3 xyz, bool w) { return new bool4(xyz, w); }
        public static bool4 bool4(bool4 xyzw) { return new bool4(xyzw); }
        public static bool4 bool4(bool v) { return new bool4(v); }
        public static float2x2 float2x2(float2 c0, float2 c1) { return new float2x2(c0, c1); }
        public static float2x2 float2x2(float m00, float m01, float m10, float m11) { return new float2x2(m00, m01, m10, m11); }
        public static float2x2 float2x2(float v) { return new float2x2(v); }
        public static float2x3 float2x3(float2 c0, float2 c1, float2 c2) { return new float2x3(c0, c1, c2); }
        public static float2x3 float2x3(float m00, float m01, float m02, float m10, float m11, float m12) { return new float2x3(m00, m01, m02, m10, m11, m12); }
        public static float2x3 float2x3(float v) { return new float2x3(v); }
        public static float2x4 float2x4(float2 c0, float2 c1, float2 c2, float2 c3) { return new float2x4(c0, c1, c2, c3); }
        public static float2x4 float2x4(float m00, float m01, float m02, float m03, float m10, float m11, float m12, float m13) { return new float2x4(m00, m01, m02, m03, m10, m11, m12, m13); }
        public static float2x4 float2x4(float v) { return new float2x4(v); }
        public static float3x2 float3x2(float3 c0, float3 c1) { return new float3x2(c0, c1); }
        public static float3x2 float3x2(float m00, float m01, float m10, float m11, float m20, float m21) { return new float3x2(m00, m01, m10, m11, m20, m21); }
        public static float3x2 float3x2(float v) { return new float3x2(v); }
        public static float3x3 float3x3(float3 c0, float3 c1, float3 c2) { return new float3x3(c0, c1, c2); }
        public static float3x3 float3x3(float m00, float m01, float m02, float m10, float m11, float m12, float m20, float m21, float m22) { return new float3x3(m00, m01, m02, m10, m11, m12, m20, m21, m22); }
        public static float3x3 float3x3(float v) { return new float3x3(v); }
        public static float3x4 float3x4(float3 c0, float3 c1, float3 c2, float3 c3) { return new float3x4(c0, c1, c2, c3); }
        public static float3x4 float3x4(float m00, float m01, float m02, float m03, float m10, float m11, float m12, float m13, float m20, float m21, float m22, float m23) { return new float3x4(m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23); }
        public static float3x4 float3x4(float v) { return new float3x4(v); }
        public static float4x2 float4x2(float4 c0, float4 c1) { return new float4x2(c0, c1); }
        public static float4x2 float4x2(float m00, float m01, float m10, float m11, float m20, float m21, float m30, float m31) { return new float4x2(m00, m01, m10, m11, m20, m21, m30, m31); }
        public static float4x2 float4x2(float v) { return new float4x2(v); }
        public static float4x3 float4x3(float4 c0, float4 c1, float4 c2) { return new float4x3(c0, c1, c2); }
        public static float4x3 float4x3(float m00, float m01, float m02, float m10, float m11, float m12, float m20, float m21, float m22, float m30, float m31, float m32) { return new float4x3(m00, m01, m02, m10, m11, m12, m20, m21, m22, m30, m31, m32); }
        public static float4x3 float4x3(float v) { return new float4x3(v); }
        public static float4x4 float4x4(float4 c0, float4 c1, float4 c2, float4 c3) { return new float4x4(c0, c1, c2, c3); }
        public static float4x4 float4x4(float m00, float m01, float m02, float m03, float m10, float m11, float m12, float m13, float m20, float m21, float m22, float m23, float m30, float m31, float m32, float m33) { return new float4x4(m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33); }
        public static float4x4 float4x4(float v) { return new float4x4(v); }
        public static double2x2 double2x2(double2 c0, double2 c1) { return new double2x2(c0, c1); }
        public static double2x2 double2x2(double m00, double m01, double m10, double m11) { return new double2x2(m00, m01, m10, m11); }
        public static double2x2 double2x2(double v) { return new double2x2(v); }
        public static double2x3 double2x3(double2 c0, double2 c1, double2 c2) { return new double2x3(c0, c1, c2); }
        public static double2x3 double2x3(double m00, double m01, double m02, double m10, double m11, double m12) { return new double2x3(m00, m01, m02, m10, m11, m12); }
        public static double2x3 double2x3(double v) { return new double2x3(v); }
        public static double2x4 double2x4(double2 c0, double2 c1, double2 c2, double2 c3) { return new double2x4(c0, c1, c2, c3); }
        public static double2x4 double2x4(double m00, double m01, double m02, double m03, double m10, double m11, double m12, double m13) { return new double2x4(m00, m01, m02, m03, m10, m11, m12, m13); }
        public static double2x4 double2x4(double v) { return new double2x4(v); }
        public static double3x2 double3x2(double3 c0, double3 c1) { return new double3x2(c0, c1); }
        public static double3x2 double3x2(double m00, double m01, double m10, double m11, double m20, double m21) { return new double3x2(m00, m01, m10, m11, m20, m21); }
        public static double3x2 double3x2(double v) { return new double3x2(v); }
        public static double3x3 double3x3(double3 c0, double3 c1, double3 c2) { return new double3x3(c0, c1, c2); }
        public static double3x3 double3x3(double m00, double m01, double m02, double m10, double m11, double m12, double m20, double m21, double m22) { return new double3x3(m00, m01, m02, m10, m11, m12, m20, m21, m22); }
        public static double3x3 double3x3(double v) { return new double3x3(v); }
        public static double3x4 double3x4(double3 c0, double3 c1, double3 c2, double3 c3) { return new double3x4(c0, c1, c2, c3); }
        public static double3x4 double3x4(double m00, double m01, double m02, double m03, double m10, double m11, double m12, double m13, double m20, double m21, double m22, double m23) { return new double3x4(m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23); }
        public static double3x4 double3x4(double v) { return new double3x4(v); }
        public static double4x2 double4x2(double4 c0, double4 c1) { return new double4x2(c0, c1); }
        public static double4x2 double4x2(double m00, double m01, double m10, double m11, double m20, double m21, double m30, double m31) { return new double4x2(m00, m01, m10, m11, m20, m21, m30, m31); }
        public static double4x2 double4x2(double v) { return new double4x2(v); }
        public static double4x3 double4x3(double4 c0, double4 c1, double4 c2) { return new double4x3(c0, c1, c2); }
        public static double4x3 double4x3(double m00, double m01, double m02, double m10, double m11, double m12, double m20, double m21, double m22, double m30, double m31, double m32) { return new double4x3(m00, m01, m02, m10, m11, m12, m20, m21, m22, m30, m31, m32); }
        public static double4x3 double4x3(double v) { return new double4x3(v); }
        public static double4x4 double4x4(double4 c0, double4 c1, double4 c2, double4 c3) { return new double4x4(c0, c1, c2, c3); }
        public static double4x4 double4x4(double m00, double m01, double m02, double m03, double m10, double m11, double m12, double m13, double m20, double m21, double m22, double m23, double m30, double m31, double m32, double m33) { return new double4x4(m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33); }
        public static double4x4 double4x4(double v) { return new double4x4(v); }
        public static float abs(float x) { return MathF.Abs(x); }
        public static float sqrt(float x) { return MathF.Sqrt(x); }
        public static float rsqrt(float x) { return 1f / MathF.Sqrt(x); }
        public static float rcp(float x) { return 1f / x; }
        public static float floor(float x) { return MathF.Floor(x); }
        public static float ceil(float x) { return MathF.Ceiling(x); }
        public static float round(float x) { return MathF.Round(x, MidpointRounding.ToEven); }
        public static float frac(float x) { return x - MathF.Floor(x); }
        public static float sin(float x) { return MathF.Sin(x); }
        public static float cos(float x) { return MathF.Cos(x); }
        public static float tan(float x) { return MathF.Tan(x); }
        public static float asin(float x) { return MathF.Asin(x); }
        public static float acos(float x) { return MathF.Acos(x); }
        public static float atan(float x) { return MathF.Atan(x); }
        public static float exp(float x) { return MathF.Exp(x); }
        public static float log(float x) { return MathF.Log(x); }
        public static float log2(float x) { return MathF.Log2(x); }
        public static float radians(float x) { return x * TORADIANS; }
        public static float degrees(float x) { return x * 57.295779513f; }
        public static float saturate(float x) { return clamp(x, 0f, 1f); }
        public static float square(float x) { return x * x; }
        public static float sign(float x) { return (x > 0 ? 1f : (x < 0 ? -1f : 0f)); }
        public static float atan2(float x, float y) { return MathF.Atan2(x, y); }
        public static float pow(float x, float y) { return MathF.Pow(x, y); }
        public static float fmod(float x, float y) { return x % y; }
        public static float step(float x, float y) { return (y >= x ? 1f : 0f); }
        public static bool isnan(float x) { return float.IsNaN(x); }
        public static bool isinf(float x) { return float.IsInfinity(x); }
        public static bool isfinite(float x) { return float.IsFinite(x); }
        public static float lerp(float x, float y, float s) { return x + s * (y - x); }
        public static float unlerp(float a, float b, float x) { return (x - a) / (b - a); }
        public static float remap(float a, float b, float c, float d, float x) { return lerp(c, d, unlerp(a, b, x)); }
        public static void sincos(float x, out float s, out float c) { s = sin(x); c = cos(x); }
        public static float length(float x) { return abs(x); }
        public static float lengthsq(float x) { return x * x; }
        public static float distance(float x, float y) { return abs(y - x); }
        public static float distancesq(float x, float y) { return (y - x) * (y - x); }
        public static float2 abs(float2 x) { return new float2(MathF.Abs(x.x), MathF.Abs(x.y)); }
        public static float2 sqrt(float2 x) { return new float2(MathF.Sqrt(x.x), MathF.Sqrt(x.y)); }
        public static float2 rsqrt(float2 x) { return new float2(1f / MathF.Sqrt(x.x), 1f / MathF.Sqrt(x.y)); }
        public static float2 rcp(float2 x) { return new float2(1f / x.x, 1f / x.y); }
        public static float2 floor(float2 x) { return new float2(MathF.Floor(x.x), MathF.Floor(x.y)); }
        public static float2 ceil(float2 x) { return new float2(MathF.Ceiling(x.x), MathF.Ceiling(x.y)); }
        public static float2 round(float2 x) { return new float2(MathF.Round(x.x, MidpointRounding.ToEven), MathF.Round(x.y, MidpointRounding.ToEven)); }
        public static float2 frac(float2 x) { return new float2(x.x - MathF.Floor(x.x), x.y - MathF.Floor(x.y)); }
        public static float2 sin(float2 x) { return new float2(MathF.Sin(x.x), MathF.Sin(x.y)); }
        public static float2 cos(float2 x) { return new float2(MathF.Cos(x.x), MathF.Cos(x.y)); }
        public static float2 tan(float2 x) { return new float2(MathF.Tan(x.x), MathF.Tan(x.y)); }
        public static float2 asin(float2 x) { return new float2(MathF.Asin(x.x), MathF.Asin(x.y)); }
        public static float2 acos(float2 x) { return new float2(MathF.Acos(x.x), MathF.Acos(x.y)); }
        public static float2 atan(float2 x) { return new float2(MathF.Atan(x.x), MathF.Atan(x.y)); }
        public static float2 exp(float2 x) { return new float2(MathF.Exp(x.x), MathF.Exp(x.y)); }
        public static float2 log(float2 x) { return new float2(MathF.Log(x.x), MathF.Log(x.y)); }
        public static float2 log2(float2 x) { return new float2(MathF.Log2(x.x), MathF.Log2(x.y)); }
        public static float2 radians(float2 x) { return new float2(x.x * TORADIANS, x.y * TORADIANS); }
        public static float2 degrees(float2 x) { return new float2(x.x * 57.295779513f, x.y * 57.295779513f); }
        public static float2 saturate(float2 x) { return new float2(clamp(x.x, 0f, 1f), clamp(x.y, 0f, 1f)); }
        public static float2 square(float2 x) { return new float2(x.x * x.x, x.y * x.y); }
        public static float2 sign(float2 x) { return new float2((x.x > 0 ? 1f : (x.x < 0 ? -1f : 0f)), (x.y > 0 ? 1f : (x.y < 0 ? -1f : 0f))); }
        public static float2 atan2(float2 x, float2 y) { return new float2(MathF.Atan2(x.x, y.x), MathF.Atan2(x.y, y.y)); }
        public static float2 pow(float2 x, float2 y) { return new float2(MathF.Pow(x.x, y.x), MathF.Pow(x.y, y.y)); }
        public static float2 fmod(float2 x, float2 y) { return new float2(x.x % y.x, x.y % y.y); }
        public static float2 step(float2 x, float2 y) { return new float2((y.x >= x.x ? 1f : 0f), (y.y >= x.y ? 1f : 0f)); }
        public static bool2 isnan(float2 x) { return new bool2(float.IsNaN(x.x), float.IsNaN(x.y)); }
        public static bool2 isinf(float2 x) { return new bool2(float.IsInfinity(x.x), float.IsInfinity(x.y)); }
        public static bool2 isfinite(float2 x) { return new bool2(float.IsFinite(x.x), float.IsFinite(x.y)); }
        public static float2 lerp(float2 x, float2 y, float s) { return x + s * (y - x); }
        public static float2 lerp(float2 x, float2 y, float2 s) { return x + s * (y - x); }
        public static float2 unlerp(float2 a, float2 b, float2 x) { return (x - a) / (b - a); }
        public static float2 remap(float2 a, float2 b, float2 c, float2 d, float2 x) { return lerp(c, d, unlerp(a, b, x)); }
        public static void sincos(float2 x, out float2 s, out float2 c) { s = sin(x); c = cos(x); }
        public static float length(float2 x) { return MathF.Sqrt(dot(x, x)); }
        public static float lengthsq(float2 x) { return dot(x, x); }
        public static float distance(float2 x, float2 y) { return length(y - x); }
        public static float distancesq(float2 x, float2 y) { return lengthsq(y - x); }
        public static float2 normalize(float2 x) { return rsqrt(dot(x, x)) * x; }
        public static float2 normalizesafe(float2 x, float2 defaultvalue = default) { float len = dot(x, x); return len > FLT_MIN_NORMAL ? x * rsqrt(len) : defaultvalue; }
        public static float2 reflect(float2 i, float2 n) { return i - 2 * n * dot(i, n); }
        public static float2 project(float2 a, float2 ontoB) { return (dot(a, ontoB) / dot(ontoB, ontoB)) * ontoB; }
        public static float3 abs(float3 x) { return new float3(MathF.Abs(x.x), MathF.Abs(x.y), MathF.Abs(x.z)); }
        public static float3 sqrt(float3 x) { return new float3(MathF.Sqrt(x.x), MathF.Sqrt(x.y), MathF.Sqrt(x.z)); }
        public static float3 rsqrt(float3 x) { return new float3(1f / MathF.Sqrt(x.x), 1f / MathF.Sqrt(x.y), 1f / MathF.Sqrt(x.z)); }
        public static float3 rcp(float3 x) { return new float3(1f / x.x, 1f / x.y, 1f / x.z); }
        public static float3 floor(float3 x) { return new float3(MathF.Floor(x.x), MathF.Floor(x.y), MathF.Floor(x.z)); }
        public static float3 ceil(float3 x) { return new float3(MathF.Ceiling(x.x), MathF.Ceiling(x.y), MathF.Ceiling(x.z)); }
        public static float3 round(float3 x) { return new float3(MathF.Round(x.x, MidpointRounding.ToEven), MathF.Round(x.y, MidpointRounding.ToEven), MathF.Round(x.z, MidpointRounding.ToEven)); }
        public static float3 frac(float3 x) { return new float3(x.x - MathF.Floor(x.x), x.y - MathF.Floor(x.y), x.z - MathF.Floor(x.z)); }
        public static float3 sin(float3 x) { return new float3(MathF.Sin(x.x), MathF.Sin(x.y), MathF.Sin(x.z)); }
        public static float3 cos(float3 x) { return new float3(MathF.Cos(x.x), MathF.Cos(x.y), MathF.Cos(x.z)); }
        public static float3 tan(float3 x) { return new float3(MathF.Tan(x.x), MathF.Tan(x.y), MathF.Tan(x.z)); }
        public static float3 asin(float3 x) { return new float3(MathF.Asin(x.x), MathF.Asin(x.y), MathF.Asin(x.z)); }
        public static float3 acos(float3 x) { return new float3(MathF.Acos(x.x), MathF.Acos(x.y), MathF.Acos(x.z)); }
        public static float3 atan(float3 x) { return new float3(MathF.Atan(x.x), MathF.Atan(x.y), MathF.Atan(x.z)); }
        public static float3 exp(float3 x) { return new float3(MathF.Exp(x.x), MathF.Exp(x.y), MathF.Exp(x.z)); }
        public static float3 log(float3 x) { return new float3(MathF.Log(x.x), MathF.Log(x.y), MathF.Log(x.z)); }
        public static float3 log2(float3 x) { return new float3(MathF.Log2(x.x), MathF.Log2(x.y), MathF.Log2(x.z)); }
        public static float3 radians(float3 x) { return new float3(x.x * TORADIANS, x.y * TORADIANS, x.z * TORADIANS); }
        public static float3 degrees(float3 x) { return new float3(x.x * 57.295779513f, x.y * 57.295779513f, x.z * 57.295779513f); }
        public static float3 saturate(float3 x) { return new float3(clamp(x.x, 0f, 1f), clamp(x.y, 0f, 1f), clamp(x.z, 0f, 1f)); }
        public static float3 square(float3 x) { return new float3(x.x * x.x, x.y * x.y, x.z * x.z); }
        public static float3 sign(float3 x) { return new float3((x.x > 0 ? 1f : (x.x < 0 ? -1f : 0f)), (x.y > 0 ? 1f : (x.y < 0 ? -1f : 0f)), (x.z > 0 ? 1f : (x.z < 0 ? -1f : 0f))); }
        public static float3 atan2(float3 x, float3 y) { return new float3(MathF.Atan2(x.x, y.x), MathF.Atan2(x.y, y.y), MathF.Atan2(x.z, y.z)); }
        public static float3 pow(float3 x, float3 y) { return new float3(MathF.Pow(x.x, y.x), MathF.Pow(x.y, y.y), MathF.Pow(x.z, y.z)); }
        public static float3 fmod(float3 x, float3 y) { return new float3(x.x % y.x, x.y % y.y, x.z % y.z); }
        public static float3 step(float3 x, float3 y) { return new float3((y.x >= x.x ? 1f : 0f), (y.y >= x.y ? 1f : 0f), (y.z >= x.z ? 1f : 0f)); }
        public static bool3 isnan(float3 x) { return new bool3(float.IsNaN(x.x), float.IsNaN(x.y), float.IsNaN(x.z)); }
        public static bool3 isinf(float3 x) { return new bool3(float.IsInfinity(x.x), float.IsInfinity(x.y), float.IsInfinity(x.z)); }
        public static bool3 isfinite(float3 x) { return new bool3(float.IsFinite(x.x), float.IsFinite(x.y), float.IsFinite(x.z)); }
        public static float3 lerp(float3 x, float3 y, float s) { return x + s * (y - x); }
        public static float3 lerp(float3 x, float3 y, float3 s) { return x + s * (y - x); }
        public static float3 unlerp(float3 a, float3 b, float3 x) { return (x - a) / (b - a); }
        public static float3 remap(float3 a, float3 b, float3 c, float3 d, float3 x) { return lerp(c, d, unlerp(a, b, x)); }
        public static void sincos(float3 x, out float3 s, out float3 c) { s = sin(x); c = cos(x); }
        public static float length(float3 x) { return MathF.Sqrt(dot(x, x)); }
        public static float lengthsq(float3 x) { return dot(x, x); }
        public static float distance(float3 x, float3 y) { return length(y - x); }
        public static float distancesq(float3 x, float3 y) { return lengthsq(y - x); }
        public static float3 normalize(float3 x) { return rsqrt(dot(x, x)) * x; }
        public static float3 normalizesafe(float3 x, float3 defaultvalue = default) { float len = dot(x, x); return len > FLT_MIN_NORMAL ? x * rsqrt(len) : defaultvalue; }
        public static float3 reflect(float3 i, float3 n) { return i - 2 * n * dot(i, n); }
        public static float3 project(float3 a, float3 ontoB) { return (dot(a, ontoB) / dot(ontoB, ontoB)) * ontoB; }
        public static float4 abs(float4 x) { return new float4(MathF.Abs(x.x), MathF.Abs(x.y), MathF.Abs(x.z), MathF.Abs(x.w)); }
        public static float4 sqrt(float4 x) { return new float4(MathF.Sqrt(x.x), MathF.Sqrt(x.y), MathF.Sqrt(x.z), MathF.Sqrt(x.w)); }
        public static float4 rsqrt(float4 x) { return new float4(1f / MathF.Sqrt(x.x), 1f / MathF.Sqrt(x.y), 1f / MathF.Sqrt(x.z), 1f / MathF.Sqrt(x.w)); }
        public static float4 rcp(float4 x) { return new float4(1f / x.x, 1f / x.y, 1f / x.z, 1f / x.w); }
        public static float4 floor(float4 x) { return new float4(MathF.Floor(x.x), MathF.Floor(x.y), MathF.Floor(x.z), MathF.Floor(x.w)); }
        public static float4 ceil(float4 x) { return new float4(MathF.Ceiling(x.x), MathF.Ceiling(x.y), MathF.Ceiling(x.z), MathF.Ceiling(x.w)); }
        public static float4 round(float4 x) { return new float4(MathF.Round(x.x, MidpointRounding.ToEven), MathF.Round(x.y, MidpointRounding.ToEven), MathF.Round(x.z, MidpointRounding.ToEven), MathF.Round(x.w, MidpointRounding.ToEven)); }
        public static float4 frac(float4 x) { return new float4(x.x - MathF.Floor(x.x), x.y - MathF.Floor(x.y), x.z - MathF.Floor(x.z), x.w - MathF.Floor(x.w)); }
        public static float4 sin(float4 x) { return new float4(MathF.Sin(x.x), MathF.Sin(x.y), MathF.Sin(x.z), MathF.Sin(x.w)); }
        public static float4 cos(float4 x) { return new float4(MathF.Cos(x.x), MathF.Cos(x.y), MathF.Cos(x.z), MathF.Cos(x.w)); }
        public static float4 tan(float4 x) { return new float4(MathF.Tan(x.x), MathF.Tan(x.y), MathF.Tan(x.z), MathF.Tan(x.w)); }
        public static float4 asin(float4 x) { return new float4(MathF.Asin(x.x), MathF.Asin(x.y), MathF.Asin(x.z), MathF.Asin(x.w)); }
        public static float4 acos(float4 x) { return new float4(MathF.Acos(x.x), MathF.Acos(x.y), MathF.Acos(x.z), MathF.Acos(x.w)); }
        public static float4 atan(float4 x) { return new float4(MathF.Atan(x.x), MathF.Atan(x.y), MathF.Atan(x.z), MathF.Atan(x.w)); }
        public static float4 exp(float4 x) { return new float4(MathF.Exp(x.x), MathF.Exp(x.y), MathF.Exp(x.z), MathF.Exp(x.w)); }
        public static float4 log(float4 x) { return new float4(MathF.Log(x.x), MathF.Log(x.y), MathF.Log(x.z), MathF.Log(x.w)); }
        public static float4 log2(float4 x) { return new float4(MathF.Log2(x.x), MathF.Log2(x.y), MathF.Log2(x.z), MathF.Log2(x.w)); }
        public static float4 radians(float4 x) { return new float4(x.x * TORADIANS, x.y * TORADIANS, x.z * TORADIANS, x.w * TORADIANS); }
        public static float4 degrees(float4 x) { return new float4(x.x * 57.295779513f, x.y * 57.295779513f, x.z * 57.295779513f, x.w * 57.295779513f); }
        public static float4 saturate(float4 x) { return new float4(clamp(x.x, 0f, 1f), clamp(x.y, 0f, 1f), clamp(x.z, 0f, 1f), clamp(x.w, 0f, 1f)); }
        public static float4 square(float4 x) { return new float4(x.x * x.x, x.y * x.y, x.z * x.z, x.w * x.w); }
        public static float4 sign(float4 x) { return new float4((x.x > 0 ? 1f : (x.x < 0 ? -1f : 0f)), (x.y > 0 ? 1f : (x.y < 0 ? -1f : 0f)), (x.z > 0 ? 1f : (x.z < 0 ? -1f : 0f)), (x.w > 0 ? 1f : (x.w < 0 ? -1f : 0f))); }
        public static float4 atan2(float4 x, float4 y) { return new float4(MathF.Atan2(x.x, y.x), MathF.Atan2(x.y, y.y), MathF.Atan2(x.z, y.z), MathF.Atan2(x.w, y.w)); }
        public static float4 pow(float4 x, float4 y) { return new float4(MathF.Pow(x.x, y.x), MathF.Pow(x.y, y.y), MathF.Pow(x.z, y.z), MathF.Pow(x.w, y.w)); }
        public static float4 fmod(float4 x, float4 y) { return new float4(x.x % y.x, x.y % y.y, x.z % y.z, x.w % y.w); }
        public static float4 step(float4 x, float4 y) { return new float4((y.x >= x.x ? 1f : 0f), (y.y >= x.y ? 1f : 0f), (y.z >= x.z ? 1f : 0f), (y.w >= x.w ? 1f : 0f)); }
        public static bool4 isnan(float4 x) { return new bool4(float.IsNaN(x.x), float.IsNaN(x.y), float.IsNaN(x.z), float.IsNaN(x.w)); }
        public static bool4 isinf(float4 x) { return new bool4(float.IsInfinity(x.x), float.IsInfinity(x.y), float.IsInfinity(x.z), float.IsInfinity(x.w)); }
        public static bool4 isfinite(float4 x) { return new bool4(float.IsFinite(x.x), float.IsFinite(x.y), float.IsFinite(x.z), float.IsFinite(x.w)); }
        public static float4 lerp(float4 x, float4 y, float s) { return x + s * (y - x); }
        public static float4 lerp(float4 x, float4 y, float4 s) { return x + s * (y - x); }
        public static float4 unlerp(float4 a, float4 b, float4 x) { return (x - a) / (b - a); }
        public static float4 remap(float4 a, float4 b, float4 c, float4 d, float4 x) { return lerp(c, d, unlerp(a, b, x)); }
        public static void sincos(float4 x, out float4 s, out float4 c) { s = sin(x); c = cos(x); }
        public static float length(float4 x) { return MathF.Sqrt(dot(x, x)); }
        public static float lengthsq(float4 x) { return dot(x, x); }
        public static float distance(float4 x, float4 y) { return length(y - x); }
        public static float distancesq(float4 x, float4 y) { return lengthsq(y - x); }
        public static float4 normalize(float4 x) { return rsqrt(dot(x, x)) * x; }
        public static float4 normalizesafe(float4 x, float4 defaultvalue = default) { float len = dot(x, x); return len > FLT_MIN_NORMAL ? x * rsqrt(len) : defaultvalue; }
        public static float4 reflect(float4 i, float4 n) { return i - 2 * n * dot(i, n); }
        public static float4 project(float4 a, float4 ontoB) { return (dot(a, ontoB) / dot(ontoB, ontoB)) * ontoB; }
        public static double abs(double x) { return Math.Abs(x); }
        public static double sqrt(double x) { return Math.Sqrt(x); }
        public static double rsqrt(double x) { return 1.0 / Math.Sqrt(x); }
        public static double rcp(double x) { return 1.0 / x; }
        public static double floor(double x) { return Math.Floor(x); }
        public static double ceil(double x) { return Math.Ceiling(x); }
        public static double round(double x) { return Math.Round(x, MidpointRounding.ToEven); }
        public static double frac(double x) { return x - Math.Floor(x); }
        public static double sin(double x) { return Math.Sin(x); }
        public static double cos(double x) { return Math.Cos(x); }
        public static double tan(double x) { return Math.Tan(x); }
        public static double asin(double x) { return Math.Asin(x); }
        public static double acos(double x) { return Math.Acos(x); }
        public static double atan(double x) { return Math.Atan(x); }
        public static double exp(double x) { return Math.Exp(x); }
        public static double log(double x) { return Math.Log(x); }
        public static double log2(double x) { return Math.Log2(x); }
        public static double radians(double x) { return x * TORADIANS_DBL; }
        public static double degrees(double x) { return x * 57.295779513082320876798154814105; }
        public static double saturate(double x) { return clamp(x, 0.0, 1.0); }
        public static double square(double x) { return x * x; }
        public static double sign(double x) { return (x > 0 ? 1.0 : (x < 0 ? -1.0 : 0.0)); }
        public static double atan2(double x, double y) { return Math.Atan2(x, y); }
        public static double pow(double x, double y) { return Math.Pow(x, y); }
        public static double fmod(double x, double y) { return x % y; }
        public static double step(double x, double y) { return (y >= x ? 1.0 : 0.0); }
        public static bool isnan(double x) { return double.IsNaN(x); }
        public static bool isinf(double x) { return double.IsInfinity(x); }
        public static bool isfinite(double x) { return double.IsFinite(x); }
        public static double lerp(double x, double y, double s) { return x + s * (y - x); }
        public static double unlerp(double a, double b, double x) { return (x - a) / (b - a); }
        public static double remap(double a, double b, double c, double d, double x) { return lerp(c, d, unlerp(a, b, x)); }
        public static void sincos(double x, out double s, out double c) { s = sin(x); c = cos(x); }
        public static double length(double x) { return abs(x); }
        public static double lengthsq(double x) { return x * x; }
        public static double distance(double x, double y) { return abs(y - x); }
        public static double distancesq(double x, double y) { return (y - x) * (y - x); }
        public static double2 abs(double2 x) { return new double2(Math.Abs(x.x), Math.Abs(x.y)); }
        public static double2 sqrt(double2 x) { return new double2(Math.Sqrt(x.x), Math.Sqrt(x.y)); }
        public static double2 rsqrt(double2 x) { return new double2(1.0 / Math.Sqrt(x.x), 1.0 / Math.Sqrt(x.y)); }
        public static double2 rcp(double2 x) { return new double2(1.0 / x.x, 1.0 / x.y); }
        public static double2 floor(double2 x) { return new double2(Math.Floor(x.x), Math.Floor(x.y)); }
        public static double2 ceil(double2 x) { return new double2(Math.Ceiling(x.x), Math.Ceiling(x.y)); }
        public static double2 round(double2 x) { return new double2(Math.Round(x.x, MidpointRounding.ToEven), Math.Round(x.y, MidpointRounding.ToEven)); }
        public static double2 frac(double2 x) { return new double2(x.x - Math.Floor(x.x), x.y - Math.Floor(x.y)); }
        public static double2 sin(double2 x) { return new double2(Math.Sin(x.x), Math.Sin(x.y)); }
        public static double2 cos(double2 x) { return new double2(Math.Cos(x.x), Math.Cos(x.y)); }
        public static double2 tan(double2 x) { return new double2(Math.Tan(x.x), Math.Tan(x.y)); }
        public static double2 asin(double2 x) { return new double2(Math.Asin(x.x), Math.Asin(x.y)); }
        public static double2 acos(double2 x) { return new double2(Math.Acos(x.x), Math.Acos(x.y)); }
        public static double2 atan(double2 x) { return new double2(Math.Atan(x.x), Math.Atan(x.y)); }
        public static double2 exp(double2 x) { return new double2(Math.Exp(x.x), Math.Exp(x.y)); }
        public static double2 log(double2 x) { return new double2(Math.Log(x.x), Math.Log(x.y)); }
        public static double2 log2(double2 x) { return new double2(Math.Log2(x.x), Math.Log2(x.y)); }
        public static double2 radians(double2 x) { return new double2(x.x * TORADIANS_DBL, x.y * TORADIANS_DBL); }
        public static double2 degrees(double2 x) { return new double2(x.x * 57.295779513082320876798154814105, x.y * 57.295779513082320876798154814105); }
        public static double2 saturate(double2 x) { return new double2(clamp(x.x, 0.0, 1.0), clamp(x.y, 0.0, 1.0)); }
        public static double2 square(double2 x) { return new double2(x.x * x.x, x.y * x.y); }
        public static double2 sign(double2 x) { return new double2((x.x > 0 ? 1.0 : (x.x < 0 ? -1.0 : 0.0)), (x.y > 0 ? 1.0 : (x.y < 0 ? -1.0 : 0.0))); }
        public static double2 atan2(double2 x, double2 y) { return new double2(Math.Atan2(x.x, y.x), Math.Atan2(x.y, y.y)); }
        public static double2 pow(double2 x, double2 y) { return new double2(Math.Pow(x.x, y.x), Math.Pow(x.y, y.y)); }
        public static double2 fmod(double2 x, double2 y) { return new double2(x.x % y.x, x.y % y.y); }
        public static double2 step(double2 x, double2 y) { return new double2((y.x >= x.x ? 1.0 : 0.0), (y.y >= x.y ? 1.0 : 0.0)); }
        public static bool2 isnan(double2 x) { return new bool2(double.IsNaN(x.x), double.IsNaN(x.y)); }
        public static bool2 isinf(double2 x) { return new bool2(double.IsInfinity(x.x), double.IsInfinity(x.y)); }
        public static bool2 isfinite(double2 x) { return new bool2(double.IsFinite(x.x), double.IsFinite(x.y)); }
        public static double2 lerp(double2 x, double2 y, double s) { return x + s * (y - x); }
        public static double2 lerp(double2 x, double2 y, double2 s) { return x + s * (y - x); }
        public static double2 unlerp(double2 a, double2 b, double2 x) { return (x - a) / (b - a); }
        public static double2 remap(double2 a, double2 b, double2 c, double2 d, double2 x) { return lerp(c, d, unlerp(a, b, x)); }
        public static void sincos(double2 x, out double2 s, out double2 c) { s = sin(x); c = cos(x); }
        public static double length(double2 x) { return Math.Sqrt(dot(x, x)); }
        public static double lengthsq(double2 x) { return dot(x, x); }
        public static double distance(double2 x, double2 y) { return length(y - x); }
        public static double distancesq(double2 x, double2 y) { return lengthsq(y - x); }
        public static double2 normalize(double2 x) { return rsqrt(dot(x, x)) * x; }
        public static double2 normalizesafe(double2 x, double2 defaultvalue = default) { double len = dot(x, x); return len > FLT_MIN_NORMAL ? x * rsqrt(len) : defaultvalue; }
        public static double2 reflect(double2 i, double2 n) { return i - 2 * n * dot(i, n); }
        public static double2 project(double2 a, double2 ontoB) { return (dot(a, ontoB) / dot(ontoB, ontoB)) * ontoB; }
        public static double3 abs(double3 x) { return new double3(Math.Abs(x.x), Math.Abs(x.y), Math.Abs(x.z)); }
        public static double3 sqrt(double3 x) { return new double3(Math.Sqrt(x.x), Math.Sqrt(x.y), Math.Sqrt(x.z)); }
        public static double3 rsqrt(double3 x) { return new double3(1.0 / Math.Sqrt(x.x), 1.0 / Math.Sqrt(x.y), 1.0 / Math.Sqrt(x.z)); }
        public static double3 rcp(double3 x) { return new double3(1.0 / x.x, 1.0 / x.y, 1.0 / x.z); }
        public static double3 floor(double3 x) { return new double3(Math.Floor(x.x), Math.Floor(x.y), Math.Floor(x.z)); }
        public static double3 ceil(double3 x) { return new double3(Math.Ceiling(x.x), Math.Ceiling(x.y), Math.Ceiling(x.z)); }
        public static double3 round(double3 x) { return new double3(Math.Round(x.x, MidpointRounding.ToEven), Math.Round(x.y, MidpointRounding.ToEven), Math.Round(x.z, MidpointRounding.ToEven)); }
        public static double3 frac(double3 x) { return new double3(x.x - Math.Floor(x.x), x.y - Math.Floor(x.y), x.z - Math.Floor(x.z)); }
        public static double3 sin(double3 x) { return new double3(Math.Sin(x.x), Math.Sin(x.y), Math.Sin(x.z)); }
        public static double3 cos(double3 x) { return new double3(Math.Cos(x.x), Math.Cos(x.y), Math.Cos(x.z)); }
        public static double3 tan(double3 x) { return new double3(Math.Tan(x.x), Math.Tan(x.y), Math.Tan(x.z)); }
        public static double3 asin(double3 x) { return new double3(Math.Asin(x.x), Math.Asin(x.y), Math.Asin(x.z)); }
        public static double3 acos(double3 x) { return new double3(Math.Acos(x.x), Math.Acos(x.y), Math.Acos(x.z)); }
        public static double3 atan(double3 x) { return new double3(Math.Atan(x.x), Math.Atan(x.y), Math.Atan(x.z)); }
        public static double3 exp(double3 x) { return new double3(Math.Exp(x.x), Math.Exp(x.y), Math.Exp(x.z)); }
        public static double3 log(double3 x) { return new double3(Math.Log(x.x), Math.Log(x.y), Math.Log(x.z)); }
        public static double3 log2(double3 x) { return new double3(Math.Log2(x.x), Math.Log2(x.y), Math.Log2(x.z)); }
        public static double3 radians(double3 x) { return new double3(x.x * TORADIANS_DBL, x.y * TORADIANS_DBL, x.z * TORADIANS_DBL); }
        public static double3 degrees(double3 x) { return new double3(x.x * 57.295779513082320876798154814105, x.y * 57.295779513082320876798154814105, x.z * 57.295779513082320876798154814105); }
        public static double3 saturate(double3 x) { return new double3(clamp(x.x, 0.0, 1.0), clamp(x.y, 0.0, 1.0), clamp(x.z, 0.0, 1.0)); }
        public static double3 square(double3 x) { return new double3(x.x * x.x, x.y * x.y, x.z * x.z); }
        public static double3 sign(double3 x) { return new double3((x.x > 0 ? 1.0 : (x.x < 0 ? -1.0 : 0.0)), (x.y > 0 ? 1.0 : (x.y < 0 ? -1.0 : 0.0)), (x.z > 0 ? 1.0 : (x.z < 0 ? -1.0 : 0.0))); }
        public static double3 atan2(double3 x, double3 y) { return new double3(Math.Atan2(x.x, y.x), Math.Atan2(x.y, y.y), Math.Atan2(x.z, y.z)); }
        public static double3 pow(double3 x, double3 y) { return new double3(Math.Pow(x.x, y.x), Math.Pow(x.y, y.y), Math.Pow(x.z, y.z)); }
        public static double3 fmod(double3 x, double3 y) { return new double3(x.x % y.x, x.y % y.y, x.z % y.z); }
        public static double3 step(double3 x, double3 y) { return new double3((y.x >= x.x ? 1.0 : 0.0), (y.y >= x.y ? 1.0 : 0.0), (y.z >= x.z ? 1.0 : 0.0)); }
        public static bool3 isnan(double3 x) { return new bool3(double.IsNaN(x.x), double.IsNaN(x.y), double.IsNaN(x.z)); }
        public static bool3 isinf(double3 x) { return new bool3(double.IsInfinity(x.x), double.IsInfinity(x.y), double.IsInfinity(x.z)); }
        public static bool3 isfinite(double3 x) { return new bool3(double.IsFinite(x.x), double.IsFinite(x.y), double.IsFinite(x.z)); }
        public static double3 lerp(double3 x, double3 y, double s) { return x + s * (y - x); }
        public static double3 lerp(double3 x, double3 y, double3 s) { return x + s * (y - x); }
        public static double3 unlerp(double3 a, double3 b, double3 x) { return (x - a) / (b - a); }
        public static double3 remap(double3 a, double3 b, double3 c, double3 d, double3 x) { return lerp(c, d, unlerp(a, b, x)); }
        public static void sincos(double3 x, out double3 s, out double3 c) { s = sin(x); c = cos(x); }
        public static double length(double3 x) { return Math.Sqrt(dot(x, x)); }
        public static double lengthsq(double3 x) { return dot(x, x); }
        public static double distance(double3 x, double3 y) { return length(y - x); }
        public static double distancesq(double3 x, double3 y) { return lengthsq(y - x); }
        public static double3 normalize(double3 x) { return rsqrt(dot(x, x)) * x; }
        public static double3 normalizesafe(double3 x, double3 defaultvalue = default) { double len = dot(x, x); return len > FLT_MIN_NORMAL ? x * rsqrt(len) : defaultvalue; }
        public static double3 reflect(double3 i, double3 n) { return i - 2 * n * dot(i, n); }
        public static double3 project(double3 a, double3 ontoB) { return (dot(a, ontoB) / dot(ontoB, ontoB)) * ontoB; }
        public static double4 abs(double4 x) { return new double4(Math.Abs(x.x), Math.Abs(x.y), Math.Abs(x.z), Math.Abs(x.w)); }
        public static double4 sqrt(double4 x) { return new double4(Math.Sqrt(x.x), Math.Sqrt(x.y), Math.Sqrt(x.z), Math.Sqrt(x.w)); }
        public static double4 rsqrt(double4 x) { return new double4(1.0 / Math.Sqrt(x.x), 1.0 / Math.Sqrt(x.y), 1.0 / Math.Sqrt(x.z), 1.0 / Math.Sqrt(x.w)); }
        public static double4 rcp(double4 x) { return new double4(1.0 / x.x, 1.0 / x.y, 1.0 / x.z, 1.0 / x.w); }
        public static double4 floor(double4 x) { return new double4(Math.Floor(x.x), Math.Floor(x.y), Math.Floor(x.z), Math.Floor(x.w)); }
        public static double4 ceil(double4 x) { return new double4(Math.Ceiling(x.x), Math.Ceiling(x.y), Math.Ceiling(x.z), Math.Ceiling(x.w)); }
        public static double4 round(double4 x) { return new double4(Math.Round(x.x, MidpointRounding.ToEven), Math.Round(x.y, MidpointRounding.ToEven), Math.Round(x.z, MidpointRounding.ToEven), Math.Round(x.w, MidpointRounding.ToEven)); }
        public static double4 frac(double4 x) { return new double4(x.x - Math.Floor(x.x), x.y - Math.Floor(x.y), x.z - Math.Floor(x.z), x.w - Math.Floor(x.w)); }
        public static double4 sin(double4 x) { return new double4(Math.Sin(x.x), Math.Sin(x.y), Math.Sin(x.z), Math.Sin(x.w)); }
        public static double4 cos(double4 x) { return new double4(Math.Cos(x.x), Math.Cos(x.y), Math.Cos(x.z), Math.Cos(x.w)); }
        public static double4 tan(double4 x) { return new double4(Math.Tan(x.x), Math.Tan(x.y), Math.Tan(x.z), Math.Tan(x.w)); }
        public static double4 asin(double4 x) { return new double4(Math.Asin(x.x), Math.Asin(x.y), Math.Asin(x.z), Math.Asin(x.w)); }
        public static double4 acos(double4 x) { return new double4(Math.Acos(x.x), Math.Acos(x.y), Math.Acos(x.z), Math.Acos(x.w)); }
        public static double4 atan(double4 x) { return new double4(Math.Atan(x.x), Math.Atan(x.y), Math.Atan(x.z), Math.Atan(x.w)); }
        public static double4 exp(double4 x) { return new double4(Math.Exp(x.x), Math.Exp(x.y), Math.Exp(x.z), Math.Exp(x.w)); }
        public static double4 log(double4 x) { return new double4(Math.Log(x.x), Math.Log(x.y), Math.Log(x.z), Math.Log(x.w)); }
        public static double4 log2(double4 x) { return new double4(Math.Log2(x.x), Math.Log2(x.y), Math.Log2(x.z), Math.Log2(x.w)); }
        public static double4 radians(double4 x) { return new double4(x.x * TORADIANS_DBL, x.y * TORADIANS_DBL, x.z * TORADIANS_DBL, x.w * TORADIANS_DBL); }
        public static double4 degrees(double4 x) { return new double4(x.x * 57.295779513082320876798154814105, x.y * 57.295779513082320876798154814105, x.z * 57.295779513082320876798154814105, x.w * 57.295779513082320876798154814105); }
        public static double4 saturate(double4 x) { return new double4(clamp(x.x, 0.0, 1.0), clamp(x.y, 0.0, 1.0), clamp(x.z, 0.0, 1.0), clamp(x.w, 0.0, 1.0)); }
        public static double4 square(double4 x) { return new double4(x.x * x.x, x.y * x.y, x.z * x.z, x.w * x.w); }
        public static double4 sign(double4 x) { return new double4((x.x > 0 ? 1.0 : (x.x < 0 ? -1.0 : 0.0)), (x.y > 0 ? 1.0 : (x.y < 0 ? -1.0 : 0.0)), (x.z > 0 ? 1.0 : (x.z < 0 ? -1.0 : 0.0)), (x.w > 0 ? 1.0 : (x.w < 0 ? -1.0 : 0.0))); }
        public static double4 atan2(double4 x, double4 y) { return new double4(Math.Atan2(x.x, y.x), Math.Atan2(x.y, y.y), Math.Atan2(x.z, y.z), Math.Atan2(x.w, y.w)); }
        public static double4 pow(double4 x, double4 y) { return new double4(Math.Pow(x.x, y.x), Math.Pow(x.y, y.y), Math.Pow(x.z, y.z), Math.Pow(x.w, y.w)); }
        public static double4 fmod(double4 x, double4 y) { return new double4(x.x % y.x, x.y % y.y, x.z % y.z, x.w % y.w); }
        public static double4 step(double4 x, double4 y) { return new double4((y.x >= x.x ? 1.0 : 0.0), (y.y >= x.y ? 1.0 : 0.0), (y.z >= x.z ? 1.0 : 0.0), (y.w >= x.w ? 1.0 : 0.0)); }
        public static bool4 isnan(double4 x) { return new bool4(double.IsNaN(x.x), double.IsNaN(x.y), double.IsNaN(x.z), double.IsNaN(x.w)); }
        public static bool4 isinf(double4 x) { return new bool4(double.IsInfinity(x.x), double.IsInfinity(x.y), double.IsInfinity(x.z), double.IsInfinity(x.w)); }
        public static bool4 isfinite(double4 x) { return new bool4(double.IsFinite(x.x), double.IsFinite(x.y), double.IsFinite(x.z), double.IsFinite(x.w)); }
        public static double4 lerp(double4 x, double4 y, double s) { return x + s * (y - x); }
        public static double4 lerp(double4 x, double4 y, double4 s) { return x + s * (y - x); }
        public static double4 unlerp(double4 a, double4 b, double4 x) { return (x - a) / (b - a); }
        public static double4 remap(double4 a, double4 b, double4 c, double4 d, double4 x) { return lerp(c, d, unlerp(a, b, x)); }
        public static void sincos(double4 x, out double4 s, out double4 c) { s = sin(x); c = cos(x); }
        public static double length(double4 x) { return Math.Sqrt(dot(x, x)); }
        public static double lengthsq(double4 x) { return dot(x, x); }
        public static double distance(double4 x, double4 y) { return length(y - x); }
        public static double distancesq(double4 x, double4 y) { return lengthsq(y - x); }
        public static double4 normalize(double4 x) { return rsqrt(dot(x, x)) * x; }
        public static double4 normalizesafe(double4 x, double4 defaultvalue = default) { double len = dot(x, x); return len > FLT_MIN_NORMAL ? x * rsqrt(len) : defaultvalue; }
        public static double4 reflect(double4 i, double4 n) { return i - 2 * n * dot(i, n); }
        public static double4 project(double4 a, double4 ontoB) { return (dot(a, ontoB) / dot(ontoB, ontoB)) * ontoB; }
        public static float min(float x, float y) { return float.IsNaN(y) || x < y ? x : y; }
        public static float max(float x, float y) { return float.IsNaN(y) || x > y ? x : y; }
        public static float clamp(float x, float a, float b) { return max(a, min(b, x)); }
        public static float mad(float a, float b, float c) { return a * b + c; }
        public static float select(float a, float b, bool c) { return c ? b : a; }
        public static float mul(float a, float b) { return a * b; }
        public static float dot(float x, float y) { return x * y; }
        public static float2 min(float2 x, float2 y) { return new float2(min(x.x, y.x), min(x.y, y.y)); }
        public static float2 max(float2 x, float2 y) { return new float2(max(x.x, y.x), max(x.y, y.y)); }
        public static float2 clamp(float2 x, float2 a, float2 b) { return max(a, min(b, x)); }
        public static float2 mad(float2 a, float2 b, float2 c) { return a * b + c; }
        public static float2 select(float2 a, float2 b, bool c) { return c ? b : a; }
        public static float2 select(float2 a, float2 b, bool2 c) { return new float2(c.x ? b.x : a.x, c.y ? b.y : a.y); }
        public static float dot(float2 x, float2 y) { return x.x * y.x + x.y * y.y; }
        public static float mul(float2 x, float2 y) { return dot(x, y); }
        public static float cmin(float2 x) { return min(x.x, x.y); }
        public static float cmax(float2 x) { return max(x.x, x.y); }
        public static float csum(float2 x) { return (float)(x.x + x.y); }
        public static bool any(float2 x) { return x.x != 0 || x.y != 0; }
        public static bool all(float2 x) { return x.x != 0 && x.y != 0; }
        public static float3 min(float3 x, float3 y) { return new float3(min(x.x, y.x), min(x.y, y.y), min(x.z, y.z)); }
        public static float3 max(float3 x, float3 y) { return new float3(max(x.x, y.x), max(x.y, y.y), max(x.z, y.z)); }
        public static float3 clamp(float3 x, float3 a, float3 b) { return max(a, min(b, x)); }
        public static float3 mad(float3 a, float3 b, float3 c) { return a * b + c; }
        public static float3 select(float3 a, float3 b, bool c) { return c ? b : a; }
        public static float3 select(float3 a, float3 b, bool3 c) { return new float3(c.x ? b.x : a.x, c.y ? b.y : a.y, c.z ? b.z : a.z); }
        public static float dot(float3 x, float3 y) { return x.x * y.x + x.y * y.y + x.z * y.z; }
        public static float mul(float3 x, float3 y) { return dot(x, y); }
        public static float cmin(float3 x) { return min(min(x.x, x.y), x.z); }
        public static float cmax(float3 x) { return max(max(x.x, x.y), x.z); }
        public static float csum(float3 x) { return (float)(x.x + x.y + x.z); }
        public static bool any(float3 x) { return x.x != 0 || x.y != 0 || x.z != 0; }
        public static bool all(float3 x) { return x.x != 0 && x.y != 0 && x.z != 0; }
        public static float4 min(float4 x, float4 y) { return new float4(min(x.x, y.x), min(x.y, y.y), min(x.z, y.z), min(x.w, y.w)); }
        public static float4 max(float4 x, float4 y) { return new float4(max(x.x, y.x), max(x.y, y.y), max(x.z, y.z), max(x.w, y.w)); }
        public static float4 clamp(float4 x, float4 a, float4 b) { return max(a, min(b, x)); }
        public static float4 mad(float4 a, float4 b, float4 c) { return a * b + c; }
        public static float4 select(float4 a, float4 b, bool c) { return c ? b : a; }
        public static float4 select(float4 a, float4 b, bool4 c) { return new float4(c.x ? b.x : a.x, c.y ? b.y : a.y, c.z ? b.z : a.z, c.w ? b.w : a.w); }
        public static float dot(float4 x, float4 y) { return x.x * y.x + x.y * y.y + x.z * y.z + x.w * y.w; }
        public static float mul(float4 x, float4 y) { return dot(x, y); }
        public static float cmin(float4 x) { return min(min(min(x.x, x.y), x.z), x.w); }
        public static float cmax(float4 x) { return max(max(max(x.x, x.y), x.z), x.w); }
        public static float csum(float4 x) { return (float)(x.x + x.y + x.z + x.w); }
        public static bool any(float4 x) { return x.x != 0 || x.y != 0 || x.z != 0 || x.w != 0; }
        public static bool all(float4 x) { return x.x != 0 && x.y != 0 && x.z != 0 && x.w != 0; }
        public static double min(double x, double y) { return double.IsNaN(y) || x < y ? x : y; }
        public static double max(double x, double y) { return double.IsNaN(y) || x > y ? x : y; }
        public static double clamp(double x, double a, double b) { return max(a, min(b, x)); }
        public static double mad(double a, double b, double c) { return a * b + c; }
        public static double select(double a, double b, bool c) { return c ? b : a; }
        public static double mul(double a, double b) { return a * b; }
        public static double dot(double x, double y) { return x * y; }
        public static double2 min(double2 x, double2 y) { return new double2(min(x.x, y.x), min(x.y, y.y)); }
        public static double2 max(double2 x, double2 y) { return new double2(max(x.x, y.x), max(x.y, y.y)); }
        public static double2 clamp(double2 x, double2 a, double2 b) { return max(a, min(b, x)); }
        public static double2 mad(double2 a, double2 b, double2 c) { return a * b + c; }
        public static double2 select(double2 a, double2 b, bool c) { return c ? b : a; }
        public static double2 select(double2 a, double2 b, bool2 c) { return new double2(c.x ? b.x : a.x, c.y ? b.y : a.y); }
        public static double dot(double2 x, double2 y) { return x.x * y.x + x.y * y.y; }
        public static double mul(double2 x, double2 y) { return dot(x, y); }
        public static double cmin(double2 x) { return min(x.x, x.y); }
        public static double cmax(double2 x) { return max(x.x, x.y); }
        public static double csum(double2 x) { return (double)(x.x + x.y); }
        public static bool any(double2 x) { return x.x != 0 || x.y != 0; }
        public static bool all(double2 x) { return x.x != 0 && x.y != 0; }
        public static double3 min(double3 x, double3 y) { return new double3(min(x.x, y.x), min(x.y, y.y), min(x.z, y.z)); }
        public static double3 max(double3 x, double3 y) { return new double3(max(x.x, y.x), max(x.y, y.y), max(x.z, y.z)); }
        public static double3 clamp(double3 x, double3 a, double3 b) { return max(a, min(b, x)); }
        public static double3 mad(double3 a, double3 b, double3 c) { return a * b + c; }
        public static double3 select(double3 a, double3 b, bool c) { return c ? b : a; }
        public static double3 select(double3 a, double3 b, bool3 c) { return new double3(c.x ? b.x : a.x, c.y ? b.y : a.y, c.z ? b.z : a.z); }
        public static double dot(double3 x, double3 y) { return x.x * y.x + x.y * y.y + x.z * y.z; }
        public static double mul(double3 x, double3 y) { return dot(x, y); }
        public static double cmin(double3 x) { return min(min(x.x, x.y), x.z); }
        public static double cmax(double3 x) { return max(max(x.x, x.y), x.z); }
        public static double csum(double3 x) { return (double)(x.x + x.y + x.z); }
        public static bool any(double3 x) { return x.x != 0 || x.y != 0 || x.z != 0; }
        public static bool all(double3 x) { return x.x != 0 && x.y != 0 && x.z != 0; }
        public static double4 min(double4 x, double4 y) { return new double4(min(x.x, y.x), min(x.y, y.y), min(x.z, y.z), min(x.w, y.w)); }
        public static double4 max(double4 x, double4 y) { return new double4(max(x.x, y.x), max(x.y, y.y), max(x.z, y.z), max(x.w, y.w)); }
        public static double4 clamp(double4 x, double4 a, double4 b) { return max(a, min(b, x)); }
        public static double4 mad(double4 a, double4 b, double4 c) { return a * b + c; }
        public static double4 select(double4 a, double4 b, bool c) { return c ? b : a; }
        public static double4 select(double4 a, double4 b, bool4 c) { return new double4(c.x ? b.x : a.x, c.y ? b.y : a.y, c.z ? b.z : a.z, c.w ? b.w : a.w); }
        public static double dot(double4 x, double4 y) { return x.x * y.x + x.y * y.y + x.z * y.z + x.w * y.w; }
        public static double mul(double4 x, double4 y) { return dot(x, y); }
        public static double cmin(double4 x) { return min(min(min(x.x, x.y), x.z), x.w); }
        public static double cmax(double4 x) { return max(max(max(x.x, x.y), x.z), x.w); }
        public static double csum(double4 x) { return (double)(x.x + x.y + x.z + x.w); }
        public static bool any(double4 x) { return x.x != 0 || x.y != 0 || x.z != 0 || x.w != 0; }
        public static bool all(double4 x) { return x.x != 0 && x.y != 0 && x.z != 0 && x.w != 0; }
        public static int min(int x, int y) { return x < y ? x : y; }
        public static int max(int x, int y) { return x > y ? x : y; }
        public static int clamp(int x, int a, int b) { return max(a, min(b, x)); }
        public static int mad(int a, int b, int c) { return a * b + c; }
        public static int select(int a, int b, bool c) { return c ? b : a; }
        public static int mul(int a, int b) { return a * b; }
        public static int dot(int x, int y) { return x * y; }
        public static int abs(int x) { return x < 0 ? -x : x; }
        public static int sign(int x) { return x > 0 ? 1 : (x < 0 ? -1 : 0); }
        public static int countbits(int x) { return BitOperations.PopCount((uint)x); }
        public static int lzcnt(int x) { return BitOperations.LeadingZeroCount((uint)x); }
        public static int tzcnt(int x) { return x == 0 ? 32 : BitOperations.TrailingZeroCount((uint)x); }
        public static bool ispow2(int x) { return x > 0 && (x & (x - 1)) == 0; }
        public static int ceilpow2(int x) { x -= 1; x |= x >> 1; x |= x >> 2; x |= x >> 4; x |= x >> 8; x |= x >> 16; return x + 1; }
        public static int2 min(int2 x, int2 y) { return new int2(min(x.x, y.x), min(x.y, y.y)); }
        public static int2 max(int2 x, int2 y) { return new int2(max(x.x, y.x), max(x.y, y.y)); }
        public static int2 clamp(int2 x, int2 a, int2 b) { return max(a, min(b, x)); }
        public static int2 mad(int2 a, int2 b, int2 c) { return a * b + c; }
        public static int2 select(int2 a, int2 b, bool c) { return c ? b : a; }
        public static int2 select(int2 a, int2 b, bool2 c) { return new int2(c.x ? b.x : a.x, c.y ? b.y : a.y); }
        public static int dot(int2 x, int2 y) { return x.x * y.x + x.y * y.y; }
        public static int mul(int2 x, int2 y) { return dot(x, y); }
        public static int cmin(int2 x) { return min(x.x, x.y); }
        public static int cmax(int2 x) { return max(x.x, x.y); }
        public static int csum(int2 x) { return (int)(x.x + x.y); }
        public static bool any(int2 x) { return x.x != 0 || x.y != 0; }
        public static bool all(int2 x) { return x.x != 0 && x.y != 0; }
        public static int2 abs(int2 x) { return new int2(abs(x.x), abs(x.y)); }
        public static int2 sign(int2 x) { return new int2(sign(x.x), sign(x.y)); }
        public static int2 countbits(int2 x) { return new int2(countbits(x.x), countbits(x.y)); }
        public static int2 lzcnt(int2 x) { return new int2(lzcnt(x.x), lzcnt(x.y)); }
        public static int2 tzcnt(int2 x) { return new int2(tzcnt(x.x), tzcnt(x.y)); }
        public static bool2 ispow2(int2 x) { return new bool2(ispow2(x.x), ispow2(x.y)); }
        public static int2 ceilpow2(int2 x) { return new int2(ceilpow2(x.x), ceilpow2(x.y)); }
        public static int3 min(int3 x, int3 y) { return new int3(min(x.x, y.x), min(x.y, y.y), min(x.z, y.z)); }
        public static int3 max(int3 x, int3 y) { return new int3(max(x.x, y.x), max(x.y, y.y), max(x.z, y.z)); }
        public static int3 clamp(int3 x, int3 a, int3 b) { return max(a, min(b, x)); }
        public static int3 mad(int3 a, int3 b, int3 c) { return a * b + c; }
        public static int3 select(int3 a, int3 b, bool c) { return c ? b : a; }
        public static int3 select(int3 a, int3 b, bool3 c) { return new int3(c.x ? b.x : a.x, c.y ? b.y : a.y, c.z ? b.z : a.z); }
        public static int dot(int3 x, int3 y) { return x.x * y.x + x.y * y.y + x.z * y.z; }
        public static int mul(int3 x, int3 y) { return dot(x, y); }
        public static int cmin(int3 x) { return min(min(x.x, x.y), x.z); }
        public static int cmax(int3 x) { return max(max(x.x, x.y), x.z); }
        public static int csum(int3 x) { return (int)(x.x + x.y + x.z); }
        public static bool any(int3 x) { return x.x != 0 || x.y != 0 || x.z != 0; }
        public static bool all(int3 x) { return x.x != 0 && x.y != 0 && x.z != 0; }
        public static int3 abs(int3 x) { return new int3(abs(x.x), abs(x.y), abs(x.z)); }
        public static int3 sign(int3 x) { return new int3(sign(x.x), sign(x.y), sign(x.z)); }
        public static int3 countbits(int3 x) { return new int3(countbits(x.x), countbits(x.y), countbits(x.z)); }
        public static int3 lzcnt(int3 x) { return new int3(lzcnt(x.x), lzcnt(x.y), lzcnt(x.z)); }
        public static int3 tzcnt(int3 x) { return new int3(tzcnt(x.x), tzcnt(x.y), tzcnt(x.z)); }
        public static bool3 ispow2(int3 x) { return new bool3(ispow2(x.x), ispow2(x.y), ispow2(x.z)); }
        public static int3 ceilpow2(int3 x) { return new int3(ceilpow2(x.x), ceilpow2(x.y), ceilpow2(x.z)); }
        public static int4 min(int4 x, int4 y) { return new int4(min(x.x, y.x), min(x.y, y.y), min(x.z, y.z), min(x.w, y.w)); }
        public static int4 max(int4 x, int4 y) { return new int4(max(x.x, y.x), max(x.y, y.y), max(x.z, y.z), max(x.w, y.w)); }
        public static int4 clamp(int4 x, int4 a, int4 b) { return max(a, min(b, x)); }
        public static int4 mad(int4 a, int4 b, int4 c) { return a * b + c; }
        public static int4 select(int4 a, int4 b, bool c) { return c ? b : a; }
        public static int4 select(int4 a, int4 b, bool4 c) { return new int4(c.x ? b.x : a.x, c.y ? b.y : a.y, c.z ? b.z : a.z, c.w ? b.w : a.w); }
        public static int dot(int4 x, int4 y) { return x.x * y.x + x.y * y.y + x.z * y.z + x.w * y.w; }
        public static int mul(int4 x, int4 y) { return dot(x, y); }
        public static int cmin(int4 x) { return min(min(min(x.x, x.y), x.z), x.w); }
        public static int cmax(int4 x) { return max(max(max(x.x, x.y), x.z), x.w); }
        public static int csum(int4 x) { return (int)(x.x + x.y + x.z + x.w); }
        public static bool any(int4 x) { return x.x != 0 || x.y != 0 || x.z != 0 || x.w != 0; }
        public static bool all(int4 x) { return x.x != 0 && x.y != 0 && x.z != 0 && x.w != 0; }
        public static int4 abs(int4 x) { return new int4(abs(x.x), abs(x.y), abs(x.z), abs(x.w)); }
        public static int4 sign(int4 x) { return new int4(sign(x.x), sign(x.y), sign(x.z), sign(x.w)); }
        public static int4 countbits(int4 x) { return new int4(countbits(x.x), countbits(x.y), countbits(x.z), countbits(x.w)); }
        public static int4 lzcnt(int4 x) { return new int4(lzcnt(x.x), lzcnt(x.y), lzcnt(x.z), lzcnt(x.w)); }
        public static int4 tzcnt(int4 x) { return new int4(tzcnt(x.x), tzcnt(x.y), tzcnt(x.z), tzcnt(x.w)); }
        public static bool4 ispow2(int4 x) { return new bool4(ispow2(x.x), ispow2(x.y), ispow2(x.z), ispow2(x.w)); }
        public static int4 ceilpow2(int4 x) { return new int4(ceilpow2(x.x), ceilpow2(x.y), ceilpow2(x.z), ceilpow2(x.w)); }
        public static uint min(uint x, uint y) { return x < y ? x : y; }
        public static uint max(uint x, uint y) { return x > y ? x : y; }
        public static uint clamp(uint x, uint a, uint b) { return max(a, min(b, x)); }
        public static uint mad(uint a, uint b, uint c) { return a * b + c; }
        public static uint select(uint a, uint b, bool c) { return c ? b : a; }
        public static uint mul(uint a, uint b) { return a * b; }
        public static uint dot(uint x, uint y) { return x * y; }
        public static int countbits(uint x) { return BitOperations.PopCount((uint)x); }
        public static int lzcnt(uint x) { return BitOperations.LeadingZeroCount((uint)x); }
        public static int tzcnt(uint x) { return x == 0 ? 32 : BitOperations.TrailingZeroCount((uint)x); }
        public static bool ispow2(uint x) { return x > 0 && (x & (x - 1)) == 0; }
        public static uint ceilpow2(uint x) { x -= 1; x |= x >> 1; x |= x >> 2; x |= x >> 4; x |= x >> 8; x |= x >> 16; return x + 1; }
        public static uint2 min(uint2 x, uint2 y) { return new uint2(min(x.x, y.x), min(x.y, y.y)); }
        public static uint2 max(uint2 x, uint2 y) { return new uint2(max(x.x, y.x), max(x.y, y.y)); }
        public static uint2 clamp(uint2 x, uint2 a, uint2 b) { return max(a, min(b, x)); }
        public static uint2 mad(uint2 a, uint2 b, uint2 c) { return a * b + c; }
        public static uint2 select(uint2 a, uint2 b, bool c) { return c ? b : a; }
        public static uint2 select(uint2 a, uint2 b, bool2 c) { return new uint2(c.x ? b.x : a.x, c.y ? b.y : a.y); }
        public static uint dot(uint2 x, uint2 y) { return x.x * y.x + x.y * y.y; }
        public static uint mul(uint2 x, uint2 y) { return dot(x, y); }
        public static uint cmin(uint2 x) { return min(x.x, x.y); }
        public static uint cmax(uint2 x) { return max(x.x, x.y); }
        public static uint csum(uint2 x) { return (uint)(x.x + x.y); }
        public static bool any(uint2 x) { return x.x != 0 || x.y != 0; }
        public static bool all(uint2 x) { return x.x != 0 && x.y != 0; }
        public static int2 countbits(uint2 x) { return new int2(countbits(x.x), countbits(x.y)); }
        public static int2 lzcnt(uint2 x) { return new int2(lzcnt(x.x), lzcnt(x.y)); }
        public static int2 tzcnt(uint2 x) { return new int2(tzcnt(x.x), tzcnt(x.y)); }
        public static bool2 ispow2(uint2 x) { return new bool2(ispow2(x.x), ispow2(x.y)); }
        public static uint2 ceilpow2(uint2 x) { return new uint2(ceilpow2(x.x), ceilpow2(x.y)); }
        public static uint3 min(uint3 x, uint3 y) { return new uint3(min(x.x, y.x), min(x.y, y.y), min(x.z, y.z)); }
        public static uint3 max(uint3 x, uint3 y) { return new uint3(max(x.x, y.x), max(x.y, y.y), max(x.z, y.z)); }
        public static uint3 clamp(uint3 x, uint3 a, uint3 b) { return max(a, min(b, x)); }
        public static uint3 mad(uint3 a, uint3 b, uint3 c) { return a * b + c; }
        public static uint3 select(uint3 a, uint3 b, bool c) { return c ? b : a; }
        public static uint3 select(uint3 a, uint3 b, bool3 c) { return new uint3(c.x ? b.x : a.x, c.y ? b.y : a.y, c.z ? b.z : a.z); }
        public static uint dot(uint3 x, uint3 y) { return x.x * y.x + x.y * y.y + x.z * y.z; }
        public static uint mul(uint3 x, uint3 y) { return dot(x, y); }
        public static uint cmin(uint3 x) { return min(min(x.x, x.y), x.z); }
        public static uint cmax(uint3 x) { return max(max(x.x, x.y), x.z); }
        public static uint csum(uint3 x) { return (uint)(x.x + x.y + x.z); }
        public static bool any(uint3 x) { return x.x != 0 || x.y != 0 || x.z != 0; }
        public static bool all(uint3 x) { return x.x != 0 && x.y != 0 && x.z != 0; }
        public static int3 countbits(uint3 x) { return new int3(countbits(x.x), countbits(x.y), countbits(x.z)); }
        public static int3 lzcnt(uint3 x) { return new int3(lzcnt(x.x), lzcnt(x.y), lzcnt(x.z)); }
        public static int3 tzcnt(uint3 x) { return new int3(tzcnt(x.x), tzcnt(x.y), tzcnt(x.z)); }
        public static bool3 ispow2(uint3 x) { return new bool3(ispow2(x.x), ispow2(x.y), ispow2(x.z)); }
        public static uint3 ceilpow2(uint3 x) { return new uint3(ceilpow2(x.x), ceilpow2(x.y), ceilpow2(x.z)); }
        public static uint4 min(uint4 x, uint4 y) { return new uint4(min(x.x, y.x), min(x.y, y.y), min(x.z, y.z), min(x.w, y.w)); }
        public static uint4 max(uint4 x, uint4 y) { return new uint4(max(x.x, y.x), max(x.y, y.y), max(x.z, y.z), max(x.w, y.w)); }
        public static uint4 clamp(uint4 x, uint4 a, uint4 b) { return max(a, min(b, x)); }
        public static uint4 mad(uint4 a, uint4 b, uint4 c) { return a * b + c; }
        public static uint4 select(uint4 a, uint4 b, bool c) { return c ? b : a; }
        public static uint4 select(uint4 a, uint4 b, bool4 c) { return new uint4(c.x ? b.x : a.x, c.y ? b.y : a.y, c.z ? b.z : a.z, c.w ? b.w : a.w); }
        public static uint dot(uint4 x, uint4 y) { return x.x * y.x + x.y * y.y + x.z * y.z + x.w * y.w; }
        public static uint mul(uint4 x, uint4 y) { return dot(x, y); }
        public static uint cmin(uint4 x) { return min(min(min(x.x, x.y), x.z), x.w); }
        public static uint cmax(uint4 x) { return max(max(max(x.x, x.y), x.z), x.w); }
        public static uint csum(uint4 x) { return (uint)(x.x + x.y + x.z + x.w); }
        public static bool any(uint4 x) { return x.x != 0 || x.y != 0 || x.z != 0 || x.w != 0; }
        public static bool all(uint4 x) { return x.x != 0 && x.y != 0 && x.z != 0 && x.w != 0; }
        public static int4 countbits(uint4 x) { return new int4(countbits(x.x), countbits(x.y), countbits(x.z), countbits(x.w)); }
        public static int4 lzcnt(uint4 x) { return new int4(lzcnt(x.x), lzcnt(x.y), lzcnt(x.z), lzcnt(x.w)); }
        public static int4 tzcnt(uint4 x) { return new int4(tzcnt(x.x), tzcnt(x.y), tzcnt(x.z), tzcnt(x.w)); }
        public static bool4 ispow2(uint4 x) { return new bool4(ispow2(x.x), ispow2(x.y), ispow2(x.z), ispow2(x.w)); }
        public static uint4 ceilpow2(uint4 x) { return new uint4(ceilpow2(x.x), ceilpow2(x.y), ceilpow2(x.z), ceilpow2(x.w)); }
        public static bool any(bool2 x) { return x.x || x.y; }
        public static bool all(bool2 x) { return x.x && x.y; }
        public static bool2 select(bool2 a, bool2 b, bool c) { return c ? b : a; }
        public static bool2 select(bool2 a, bool2 b, bool2 c) { return new bool2(c.x ? b.x : a.x, c.y ? b.y : a.y); }
        public static bool any(bool3 x) { return x.x || x.y || x.z; }
        public static bool all(bool3 x) { return x.x && x.y && x.z; }
        public static bool3 select(bool3 a, bool3 b, bool c) { return c ? b : a; }
        public static bool3 select(bool3 a, bool3 b, bool3 c) { return new bool3(c.x ? b.x : a.x, c.y ? b.y : a.y, c.z ? b.z : a.z); }
        public static bool any(bool4 x) { return x.x || x.y || x.z || x.w; }
        public static bool all(bool4 x) { return x.x && x.y && x.z && x.w; }
        public static bool4 select(bool4 a, bool4 b, bool c) { return c ? b : a; }
        public static bool4 select(bool4 a, bool4 b, bool4 c) { return new bool4(c.x ? b.x : a.x, c.y ? b.y : a.y, c.z ? b.z : a.z, c.w ? b.w : a.w); }
        public static uint2 asuint(float2 x) { return new uint2(asuint(x.x), asuint(x.y)); }
        public static uint2 asuint(int2 x) { return new uint2(asuint(x.x), asuint(x.y)); }
        public static int2 asint(float2 x) { return new int2(asint(x.x), asint(x.y)); }
        public static int2 asint(uint2 x) { return new int2(asint(x.x), asint(x.y)); }
        public static float2 asfloat(int2 x) { return new float2(asfloat(x.x), asfloat(x.y)); }
        public static float2 asfloat(uint2 x) { return new float2(asfloat(x.x), asfloat(x.y)); }
        public static uint2 f32tof16(float2 x) { return new uint2(f32tof16(x.x), f32tof16(x.y)); }
        public static float2 f16tof32(uint2 x) { return new float2(f16tof32(x.x), f16tof32(x.y)); }
        /// <summary>
        /// The vector hashes here use one shared set of multipliers for float, int, uint and bool
        /// vectors of the same width, so int2(1, 2) and uint2(1, 2) hash alike in this stub.
        /// Unity's package uses its own constants for each type, so these values generally differ
        /// from the package's and must not be persisted or compared against hashes Unity produced.
        /// </summary>
        public static uint hash(float2 x) { unchecked { return asuint(x.x) * 0x6E624EB7u + asuint(x.y) * 0x7383ED49u + 0x91919077u; } }
        public static uint hash(double2 x) { unchecked { return (uint)(BitConverter.DoubleToUInt64Bits(x.x) ^ (BitConverter.DoubleToUInt64Bits(x.x) >> 32)) * 0x6E624EB7u + (uint)(BitConverter.DoubleToUInt64Bits(x.y) ^ (BitConverter.DoubleToUInt64Bits(x.y) >> 32)) * 0x7383ED49u + 0x91919077u; } }
        public static uint hash(int2 x) { unchecked { return (uint)x.x * 0x6E624EB7u + (uint)x.y * 0x7383ED49u + 0x91919077u; } }
        public static uint hash(uint2 x) { unchecked { return (uint)x.x * 0x6E624EB7u + (uint)x.y * 0x7383ED49u + 0x91919077u; } }
        public static uint hash(bool2 x) { unchecked { return (x.x ? 1u : 0u) * 0x6E624EB7u + (x.y ? 1u : 0u) * 0x7383ED49u + 0x91919077u; } }
        public static uint3 asuint(float3 x) { return new uint3(asuint(x.x), asuint(x.y), asuint(x.z)); }
        public static uint3 asuint(int3 x) { return new uint3(asuint(x.x), asuint(x.y), asuint(x.z)); }
        public static int3 asint(float3 x) { return new int3(asint(x.x), asint(x.y), asint(x.z)); }
        public static int3 asint(uint3 x) { return new int3(asint(x.x), asint(x.y), asint(x.z)); }
        public static float3 asfloat(int3 x) { return new float3(asfloat(x.x), asfloat(x.y), asfloat(x.z)); }
        public static float3 asfloat(uint3 x) { return new float3(asfloat(x.x), asfloat(x.y), asfloat(x.z)); }
        public static uint3 f32tof16(float3 x) { return new uint3(f32tof16(x.x), f32tof16(x.y), f32tof16(x.z)); }
        public static float3 f16tof32(uint3 x) { return new float3(f16tof32(x.x), f16tof32(x.y), f16tof32(x.z)); }
        public static uint hash(float3 x) { unchecked { return asuint(x.x) * 0x6E624EB7u + asuint(x.y) * 0x7383ED49u + asuint(x.z) * 0xDD49C23Bu + 0x91919077u; } }
        public static uint hash(double3 x) { unchecked { return (uint)(BitConverter.DoubleToUInt64Bits(x.x) ^ (BitConverter.DoubleToUInt64Bits(x.x) >> 32)) * 0x6E624EB7u + (uint)(BitConverter.DoubleToUInt64Bits(x.y) ^ (BitConverter.DoubleToUInt64Bits(x.y) >> 32)) * 0x7383ED49u + (uint)(BitConverter.DoubleToUInt64Bits(x.z) ^ (BitConverter.DoubleToUInt64Bits(x.z) >> 32)) * 0xDD49C23Bu + 0x91919077u; } }
        public static uint hash(int3 x) { unchecked { return (uint)x.x * 0x6E624EB7u + (uint)x.y * 0x7383ED49u + (uint)x.z * 0xDD49C23Bu + 0x91919077u; } }
        public static uint hash(uint3 x) { unchecked { return (uint)x.x * 0x6E624EB7u + (uint)x.y * 0x7383ED49u + (uint)x.z * 0xDD49C23Bu + 0x91919077u; } }
        public static uint hash(bool3 x) { unchecked { return (x.x ? 1u : 0u) * 0x6E624EB7u + (x.y ? 1u : 0u) * 0x7383ED49u + (x.z ? 1u : 0u) * 0xDD49C23Bu + 0x91919077u; } }
        public static uint4 asuint(float4 x) { return new uint4(asuint(x.x), asuint(x.y), asuint(x.z), asuint(x.w)); }
        public static uint4 asuint(int4 x) { return new uint4(asuint(x.x), asuint(x.y), asuint(x.z), asuint(x.w)); }
        public static int4 asint(float4 x) { return new int4(asint(x.x), asint(x.y), asint(x.z), asint(x.w)); }
        public static int4 asint(uint4 x) { return new int4(asint(x.x), asint(x.y), asint(x.z), asint(x.w)); }
        public static float4 asfloat(int4 x) { return new float4(asfloat(x.x), asfloat(x.y), asfloat(x.z), asfloat(x.w)); }
        public static float4 asfloat(uint4 x) { return new float4(asfloat(x.x), asfloat(x.y), asfloat(x.z), asfloat(x.w)); }
        public static uint4 f32tof16(float4 x) { return new uint4(f32tof16(x.x), f32tof16(x.y), f32tof16(x.z), f32tof16(x.w)); }
        public static float4 f16tof32(uint4 x) { return new float4(f16tof32(x.x), f16tof32(x.y), f16tof32(x.z), f16tof32(x.w)); }
        public static uint hash(float4 x) { unchecked { return asuint(x.x) * 0x6E624EB7u + asuint(x.y) * 0x7383ED49u + asuint(x.z) * 0xDD49C23Bu + asuint(x.w) * 0xEBD0D005u + 0x91919077u; } }
        public static uint hash(double4 x) { unchecked { return (uint)(BitConverter.DoubleToUInt64Bits(x.x) ^ (BitConverter.DoubleToUInt64Bits(x.x) >> 32)) * 0x6E624EB7u + (uint)(BitConverter.DoubleToUInt64Bits(x.y) ^ (BitConverter.DoubleToUInt64Bits(x.y) >> 32)) * 0x7383ED49u + (uint)(BitConverter.DoubleToUInt64Bits(x.z) ^ (BitConverter.DoubleToUInt64Bits(x.z) >> 32)) * 0xDD49C23Bu + (uint)(BitConverter.DoubleToUInt64Bits(x.w) ^ (BitConverter.DoubleToUInt64Bits(x.w) >> 32)) * 0xEBD0D005u + 0x91919077u; } }
        public static uint hash(int4 x) { unchecked { return (uint)x.x * 0x6E624EB7u + (uint)x.y * 0x7383ED49u + (uint)x.z * 0xDD49C23Bu + (uint)x.w * 0xEBD0D005u + 0x91919077u; } }
        public static uint hash(uint4 x) { unchecked { return (uint)x.x * 0x6E624EB7u + (uint)x.y * 0x7383ED49u + (uint)x.z * 0xDD49C23Bu + (uint)x.w * 0xEBD0D005u + 0x91919077u; } }
        public static uint hash(bool4 x) { unchecked { return (x.x ? 1u : 0u) * 0x6E624EB7u + (x.y ? 1u : 0u) * 0x7383ED49u + (x.z ? 1u : 0u) * 0xDD49C23Bu + (x.w ? 1u : 0u) * 0xEBD0D005u + 0x91919077u; } }
        /// <summary>
        /// This stub hashes a matrix by chaining the column hashes with a multiply-and-add. The
        /// package instead mixes all elements with constants of its own for each matrix type, so
        /// the same matrix hashes differently here than in Unity.
        /// </summary>
        public static uint hash(float2x2 m) { unchecked { uint h = 0x9E3779B9u; h = h * 0x01000193u + hash(m.c0); h = h * 0x01000193u + hash(m.c1); return h; } }
        public static float2 mul(float2x2 a, float2 v) { return a.c0 * v.x + a.c1 * v.y; }
        public static float2 mul(float2 v, float2x2 a) { return new float2(dot(v, a.c0), dot(v, a.c1)); }
        public static float2x2 mul(float2x2 a, float2x2 b) { return new float2x2(mul(a, b.c0), mul(a, b.c1)); }
        public static float2x3 mul(float2x2 a, float2x3 b) { return new float2x3(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2)); }
        public static float2x4 mul(float2x2 a, float2x4 b) { return new float2x4(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2), mul(a, b.c3)); }
        public static float2x2 transpose(float2x2 a) { return new float2x2(a.c0.x, a.c0.y, a.c1.x, a.c1.y); }
        public static uint hash(float2x3 m) { unchecked { uint h = 0x9E3779B9u; h = h * 0x01000193u + hash(m.c0); h = h * 0x01000193u + hash(m.c1); h = h * 0x01000193u + hash(m.c2); return h; } }
        public static float2 mul(float2x3 a, float3 v) { return a.c0 * v.x + a.c1 * v.y + a.c2 * v.z; }
        public static float3 mul(float2 v, float2x3 a) { return new float3(dot(v, a.c0), dot(v, a.c1), dot(v, a.c2)); }
        public static float2x2 mul(float2x3 a, float3x2 b) { return new float2x2(mul(a, b.c0), mul(a, b.c1)); }
        public static float2x3 mul(float2x3 a, float3x3 b) { return new float2x3(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2)); }
        public static float2x4 mul(float2x3 a, float3x4 b) { return new float2x4(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2), mul(a, b.c3)); }
        public static float3x2 transpose(float2x3 a) { return new float3x2(a.c0.x, a.c0.y, a.c1.x, a.c1.y, a.c2.x, a.c2.y); }
        public static uint hash(float2x4 m) { unchecked { uint h = 0x9E3779B9u; h = h * 0x01000193u + hash(m.c0); h = h * 0x01000193u + hash(m.c1); h = h * 0x01000193u + hash(m.c2); h = h * 0x01000193u + hash(m.c3); return h; } }
        public static float2 mul(float2x4 a, float4 v) { return a.c0 * v.x + a.c1 * v.y + a.c2 * v.z + a.c3 * v.w; }
        public static float4 mul(float2 v, float2x4 a) { return new float4(dot(v, a.c0), dot(v, a.c1), dot(v, a.c2), dot(v, a.c3)); }
        public static float2x2 mul(float2x4 a, float4x2 b) { return new float2x2(mul(a, b.c0), mul(a, b.c1)); }
        public static float2x3 mul(float2x4 a, float4x3 b) { return new float2x3(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2)); }
        public static float2x4 mul(float2x4 a, float4x4 b) { return new float2x4(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2), mul(a, b.c3)); }
        public static float4x2 transpose(float2x4 a) { return new float4x2(a.c0.x, a.c0.y, a.c1.x, a.c1.y, a.c2.x, a.c2.y, a.c3.x, a.c3.y); }
        public static uint hash(float3x2 m) { unchecked { uint h = 0x9E3779B9u; h = h * 0x01000193u + hash(m.c0); h = h * 0x01000193u + hash(m.c1); return h; } }
        public static float3 mul(float3x2 a, float2 v) { return a.c0 * v.x + a.c1 * v.y; }
        public static float2 mul(float3 v, float3x2 a) { return new float2(dot(v, a.c0), dot(v, a.c1)); }
        public static float3x2 mul(float3x2 a, float2x2 b) { return new float3x2(mul(a, b.c0), mul(a, b.c1)); }
        public static float3x3 mul(float3x2 a, float2x3 b) { return new float3x3(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2)); }
        public static float3x4 mul(float3x2 a, float2x4 b) { return new float3x4(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2), mul(a, b.c3)); }
        public static float2x3 transpose(float3x2 a) { return new float2x3(a.c0.x, a.c0.y, a.c0.z, a.c1.x, a.c1.y, a.c1.z); }
        public static uint hash(float3x3 m) { unchecked { uint h = 0x9E3779B9u; h = h * 0x01000193u + hash(m.c0); h = h * 0x01000193u + hash(m.c1); h = h * 0x01000193u + hash(m.c2); return h; } }
        public static float3 mul(float3x3 a, float3 v) { return a.c0 * v.x + a.c1 * v.y + a.c2 * v.z; }
        public static float3 mul(float3 v, float3x3 a) { return new float3(dot(v, a.c0), dot(v, a.c1), dot(v, a.c2)); }
        public static float3x2 mul(float3x3 a, float3x2 b) { return new float3x2(mul(a, b.c0), mul(a, b.c1)); }
        public static float3x3 mul(float3x3 a, float3x3 b) { return new float3x3(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2)); }
        public static float3x4 mul(float3x3 a, float3x4 b) { return new float3x4(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2), mul(a, b.c3)); }
        public static float3x3 transpose(float3x3 a) { return new float3x3(a.c0.x, a.c0.y, a.c0.z, a.c1.x, a.c1.y, a.c1.z, a.c2.x, a.c2.y, a.c2.z); }
        public static uint hash(float3x4 m) { unchecked { uint h = 0x9E3779B9u; h = h * 0x01000193u + hash(m.c0); h = h * 0x01000193u + hash(m.c1); h = h * 0x01000193u + hash(m.c2); h = h * 0x01000193u + hash(m.c3); return h; } }
        public static float3 mul(float3x4 a, float4 v) { return a.c0 * v.x + a.c1 * v.y + a.c2 * v.z + a.c3 * v.w; }
        public static float4 mul(float3 v, float3x4 a) { return new float4(dot(v, a.c0), dot(v, a.c1), dot(v, a.c2), dot(v, a.c3)); }
        public static float3x2 mul(float3x4 a, float4x2 b) { return new float3x2(mul(a, b.c0), mul(a, b.c1)); }
        public static float3x3 mul(float3x4 a, float4x3 b) { return new float3x3(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2)); }
        public static float3x4 mul(float3x4 a, float4x4 b) { return new float3x4(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2), mul(a, b.c3)); }
        public static float4x3 transpose(float3x4 a) { return new float4x3(a.c0.x, a.c0.y, a.c0.z, a.c1.x, a.c1.y, a.c1.z, a.c2.x, a.c2.y, a.c2.z, a.c3.x, a.c3.y, a.c3.z); }
        public static uint hash(float4x2 m) { unchecked { uint h = 0x9E3779B9u; h = h * 0x01000193u + hash(m.c0); h = h * 0x01000193u + hash(m.c1); return h; } }
        public static float4 mul(float4x2 a, float2 v) { return a.c0 * v.x + a.c1 * v.y; }
        public static float2 mul(float4 v, float4x2 a) { return new float2(dot(v, a.c0), dot(v, a.c1)); }
        public static float4x2 mul(float4x2 a, float2x2 b) { return new float4x2(mul(a, b.c0), mul(a, b.c1)); }
        public static float4x3 mul(float4x2 a, float2x3 b) { return new float4x3(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2)); }
        public static float4x4 mul(float4x2 a, float2x4 b) { return new float4x4(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2), mul(a, b.c3)); }
        public static float2x4 transpose(float4x2 a) { return new float2x4(a.c0.x, a.c0.y, a.c0.z, a.c0.w, a.c1.x, a.c1.y, a.c1.z, a.c1.w); }
        public static uint hash(float4x3 m) { unchecked { uint h = 0x9E3779B9u; h = h * 0x01000193u + hash(m.c0); h = h * 0x01000193u + hash(m.c1); h = h * 0x01000193u + hash(m.c2); return h; } }
        public static float4 mul(float4x3 a, float3 v) { return a.c0 * v.x + a.c1 * v.y + a.c2 * v.z; }
        public static float3 mul(float4 v, float4x3 a) { return new float3(dot(v, a.c0), dot(v, a.c1), dot(v, a.c2)); }
        public static float4x2 mul(float4x3 a, float3x2 b) { return new float4x2(mul(a, b.c0), mul(a, b.c1)); }
        public static float4x3 mul(float4x3 a, float3x3 b) { return new float4x3(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2)); }
        public static float4x4 mul(float4x3 a, float3x4 b) { return new float4x4(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2), mul(a, b.c3)); }
        public static float3x4 transpose(float4x3 a) { return new float3x4(a.c0.x, a.c0.y, a.c0.z, a.c0.w, a.c1.x, a.c1.y, a.c1.z, a.c1.w, a.c2.x, a.c2.y, a.c2.z, a.c2.w); }
        public static uint hash(float4x4 m) { unchecked { uint h = 0x9E3779B9u; h = h * 0x01000193u + hash(m.c0); h = h * 0x01000193u + hash(m.c1); h = h * 0x01000193u + hash(m.c2); h = h * 0x01000193u + hash(m.c3); return h; } }
        public static float4 mul(float4x4 a, float4 v) { return a.c0 * v.x + a.c1 * v.y + a.c2 * v.z + a.c3 * v.w; }
        public static float4 mul(float4 v, float4x4 a) { return new float4(dot(v, a.c0), dot(v, a.c1), dot(v, a.c2), dot(v, a.c3)); }
        public static float4x2 mul(float4x4 a, float4x2 b) { return new float4x2(mul(a, b.c0), mul(a, b.c1)); }
        public static float4x3 mul(float4x4 a, float4x3 b) { return new float4x3(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2)); }
        public static float4x4 mul(float4x4 a, float4x4 b) { return new float4x4(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2), mul(a, b.c3)); }
        public static float4x4 transpose(float4x4 a) { return new float4x4(a.c0.x, a.c0.y, a.c0.z, a.c0.w, a.c1.x, a.c1.y, a.c1.z, a.c1.w, a.c2.x, a.c2.y, a.c2.z, a.c2.w, a.c3.x, a.c3.y, a.c3.z, a.c3.w); }
        public static uint hash(double2x2 m) { unchecked { uint h = 0x9E3779B9u; h = h * 0x01000193u + hash(m.c0); h = h * 0x01000193u + hash(m.c1); return h; } }
        public static double2 mul(double2x2 a, double2 v) { return a.c0 * v.x + a.c1 * v.y; }
        public static double2 mul(double2 v, double2x2 a) { return new double2(dot(v, a.c0), dot(v, a.c1)); }
        public static double2x2 mul(double2x2 a, double2x2 b) { return new double2x2(mul(a, b.c0), mul(a, b.c1)); }
        public static double2x3 mul(double2x2 a, double2x3 b) { return new double2x3(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2)); }
        public static double2x4 mul(double2x2 a, double2x4 b) { return new double2x4(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2), mul(a, b.c3)); }
        public static double2x2 transpose(double2x2 a) { return new double2x2(a.c0.x, a.c0.y, a.c1.x, a.c1.y); }
        public static uint hash(double2x3 m) { unchecked { uint h = 0x9E3779B9u; h = h * 0x01000193u + hash(m.c0); h = h * 0x01000193u + hash(m.c1); h = h * 0x01000193u + hash(m.c2); return h; } }
        public static double2 mul(double2x3 a, double3 v) { return a.c0 * v.x + a.c1 * v.y + a.c2 * v.z; }
        public static double3 mul(double2 v, double2x3 a) { return new double3(dot(v, a.c0), dot(v, a.c1), dot(v, a.c2)); }
        public static double2x2 mul(double2x3 a, double3x2 b) { return new double2x2(mul(a, b.c0), mul(a, b.c1)); }
        public static double2x3 mul(double2x3 a, double3x3 b) { return new double2x3(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2)); }
        public static double2x4 mul(double2x3 a, double3x4 b) { return new double2x4(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2), mul(a, b.c3)); }
        public static double3x2 transpose(double2x3 a) { return new double3x2(a.c0.x, a.c0.y, a.c1.x, a.c1.y, a.c2.x, a.c2.y); }
        public static uint hash(double2x4 m) { unchecked { uint h = 0x9E3779B9u; h = h * 0x01000193u + hash(m.c0); h = h * 0x01000193u + hash(m.c1); h = h * 0x01000193u + hash(m.c2); h = h * 0x01000193u + hash(m.c3); return h; } }
        public static double2 mul(double2x4 a, double4 v) { return a.c0 * v.x + a.c1 * v.y + a.c2 * v.z + a.c3 * v.w; }
        public static double4 mul(double2 v, double2x4 a) { return new double4(dot(v, a.c0), dot(v, a.c1), dot(v, a.c2), dot(v, a.c3)); }
        public static double2x2 mul(double2x4 a, double4x2 b) { return new double2x2(mul(a, b.c0), mul(a, b.c1)); }
        public static double2x3 mul(double2x4 a, double4x3 b) { return new double2x3(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2)); }
        public static double2x4 mul(double2x4 a, double4x4 b) { return new double2x4(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2), mul(a, b.c3)); }
        public static double4x2 transpose(double2x4 a) { return new double4x2(a.c0.x, a.c0.y, a.c1.x, a.c1.y, a.c2.x, a.c2.y, a.c3.x, a.c3.y); }
        public static uint hash(double3x2 m) { unchecked { uint h = 0x9E3779B9u; h = h * 0x01000193u + hash(m.c0); h = h * 0x01000193u + hash(m.c1); return h; } }
        public static double3 mul(double3x2 a, double2 v) { return a.c0 * v.x + a.c1 * v.y; }
        public static double2 mul(double3 v, double3x2 a) { return new double2(dot(v, a.c0), dot(v, a.c1)); }
        public static double3x2 mul(double3x2 a, double2x2 b) { return new double3x2(mul(a, b.c0), mul(a, b.c1)); }
        public static double3x3 mul(double3x2 a, double2x3 b) { return new double3x3(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2)); }
        public static double3x4 mul(double3x2 a, double2x4 b) { return new double3x4(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2), mul(a, b.c3)); }
        public static double2x3 transpose(double3x2 a) { return new double2x3(a.c0.x, a.c0.y, a.c0.z, a.c1.x, a.c1.y, a.c1.z); }
        public static uint hash(double3x3 m) { unchecked { uint h = 0x9E3779B9u; h = h * 0x01000193u + hash(m.c0); h = h * 0x01000193u + hash(m.c1); h = h * 0x01000193u + hash(m.c2); return h; } }
        public static double3 mul(double3x3 a, double3 v) { return a.c0 * v.x + a.c1 * v.y + a.c2 * v.z; }
        public static double3 mul(double3 v, double3x3 a) { return new double3(dot(v, a.c0), dot(v, a.c1), dot(v, a.c2)); }
        public static double3x2 mul(double3x3 a, double3x2 b) { return new double3x2(mul(a, b.c0), mul(a, b.c1)); }
        public static double3x3 mul(double3x3 a, double3x3 b) { return new double3x3(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2)); }
        public static double3x4 mul(double3x3 a, double3x4 b) { return new double3x4(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2), mul(a, b.c3)); }
        public static double3x3 transpose(double3x3 a) { return new double3x3(a.c0.x, a.c0.y, a.c0.z, a.c1.x, a.c1.y, a.c1.z, a.c2.x, a.c2.y, a.c2.z); }
        public static uint hash(double3x4 m) { unchecked { uint h = 0x9E3779B9u; h = h * 0x01000193u + hash(m.c0); h = h * 0x01000193u + hash(m.c1); h = h * 0x01000193u + hash(m.c2); h = h * 0x01000193u + hash(m.c3); return h; } }
        public static double3 mul(double3x4 a, double4 v) { return a.c0 * v.x + a.c1 * v.y + a.c2 * v.z + a.c3 * v.w; }
        public static double4 mul(double3 v, double3x4 a) { return new double4(dot(v, a.c0), dot(v, a.c1), dot(v, a.c2), dot(v, a.c3)); }
        public static double3x2 mul(double3x4 a, double4x2 b) { return new double3x2(mul(a, b.c0), mul(a, b.c1)); }
        public static double3x3 mul(double3x4 a, double4x3 b) { return new double3x3(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2)); }
        public static double3x4 mul(double3x4 a, double4x4 b) { return new double3x4(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2), mul(a, b.c3)); }
        public static double4x3 transpose(double3x4 a) { return new double4x3(a.c0.x, a.c0.y, a.c0.z, a.c1.x, a.c1.y, a.c1.z, a.c2.x, a.c2.y, a.c2.z, a.c3.x, a.c3.y, a.c3.z); }
        public static uint hash(double4x2 m) { unchecked { uint h = 0x9E3779B9u; h = h * 0x01000193u + hash(m.c0); h = h * 0x01000193u + hash(m.c1); return h; } }
        public static double4 mul(double4x2 a, double2 v) { return a.c0 * v.x + a.c1 * v.y; }
        public static double2 mul(double4 v, double4x2 a) { return new double2(dot(v, a.c0), dot(v, a.c1)); }
        public static double4x2 mul(double4x2 a, double2x2 b) { return new double4x2(mul(a, b.c0), mul(a, b.c1)); }
        public static double4x3 mul(double4x2 a, double2x3 b) { return new double4x3(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2)); }
        public static double4x4 mul(double4x2 a, double2x4 b) { return new double4x4(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2), mul(a, b.c3)); }
        public static double2x4 transpose(double4x2 a) { return new double2x4(a.c0.x, a.c0.y, a.c0.z, a.c0.w, a.c1.x, a.c1.y, a.c1.z, a.c1.w); }
        public static uint hash(double4x3 m) { unchecked { uint h = 0x9E3779B9u; h = h * 0x01000193u + hash(m.c0); h = h * 0x01000193u + hash(m.c1); h = h * 0x01000193u + hash(m.c2); return h; } }
        public static double4 mul(double4x3 a, double3 v) { return a.c0 * v.x + a.c1 * v.y + a.c2 * v.z; }
        public static double3 mul(double4 v, double4x3 a) { return new double3(dot(v, a.c0), dot(v, a.c1), dot(v, a.c2)); }
        public static double4x2 mul(double4x3 a, double3x2 b) { return new double4x2(mul(a, b.c0), mul(a, b.c1)); }
        public static double4x3 mul(double4x3 a, double3x3 b) { return new double4x3(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2)); }
        public static double4x4 mul(double4x3 a, double3x4 b) { return new double4x4(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2), mul(a, b.c3)); }
        public static double3x4 transpose(double4x3 a) { return new double3x4(a.c0.x, a.c0.y, a.c0.z, a.c0.w, a.c1.x, a.c1.y, a.c1.z, a.c1.w, a.c2.x, a.c2.y, a.c2.z, a.c2.w); }
        public static uint hash(double4x4 m) { unchecked { uint h = 0x9E3779B9u; h = h * 0x01000193u + hash(m.c0); h = h * 0x01000193u + hash(m.c1); h = h * 0x01000193u + hash(m.c2); h = h * 0x01000193u + hash(m.c3); return h; } }
        public static double4 mul(double4x4 a, double4 v) { return a.c0 * v.x + a.c1 * v.y + a.c2 * v.z + a.c3 * v.w; }
        public static double4 mul(double4 v, double4x4 a) { return new double4(dot(v, a.c0), dot(v, a.c1), dot(v, a.c2), dot(v, a.c3)); }
        public static double4x2 mul(double4x4 a, double4x2 b) { return new double4x2(mul(a, b.c0), mul(a, b.c1)); }
        public static double4x3 mul(double4x4 a, double4x3 b) { return new double4x3(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2)); }
        public static double4x4 mul(double4x4 a, double4x4 b) { return new double4x4(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2), mul(a, b.c3)); }
        public static double4x4 transpose(double4x4 a) { return new double4x4(a.c0.x, a.c0.y, a.c0.z, a.c0.w, a.c1.x, a.c1.y, a.c1.z, a.c1.w, a.c2.x, a.c2.y, a.c2.z, a.c2.w, a.c3.x, a.c3.y, a.c3.z, a.c3.w); }
    }
}
