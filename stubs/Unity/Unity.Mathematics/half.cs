// Stand-in for Unity.Mathematics (half, half2..4): not the package; 16-bit floats held as System.Half bits.
#pragma warning disable CS8981 // the package's type names are lower-case
using System;

namespace Unity.Mathematics
{
    /// <summary>
    /// Holds a 16-bit float as raw System.Half bits and converts through System.Half; half2 to
    /// half4 and the math helpers convert float vectors one component at a time.
    /// </summary>
    [Serializable]
    public struct half : IEquatable<half>, IFormattable
    {
        public ushort value;
        public half(half x) { value = x.value; }
        public half(float v) { value = BitConverter.HalfToUInt16Bits((System.Half)v); }
        public half(double v) { value = BitConverter.HalfToUInt16Bits((System.Half)v); }
        public static explicit operator half(float v) { return new half(v); }
        public static explicit operator half(double v) { return new half(v); }
        public static implicit operator float(half d) { return (float)BitConverter.UInt16BitsToHalf(d.value); }
        public static implicit operator double(half d) { return (double)BitConverter.UInt16BitsToHalf(d.value); }
        /// <summary>
        /// This compares the float values, so +0 and -0 are equal and NaN never equals itself,
        /// unlike Unity, which compares the raw bits.
        /// </summary>
        public static bool operator ==(half lhs, half rhs) { return (float)lhs == (float)rhs; }
        public static bool operator !=(half lhs, half rhs) { return !(lhs == rhs); }
        public bool Equals(half rhs) { return this == rhs; }
        public override bool Equals(object o) { return o is half h && Equals(h); }
        public override int GetHashCode() { return value; }
        public override string ToString() { return ((float)this).ToString(); }
        public string ToString(string format, IFormatProvider formatProvider) { return ((float)this).ToString(format, formatProvider); }
    }

    [Serializable]
    public struct half2
    {
        public half x, y;
        public half2(half x, half y) { this.x = x; this.y = y; }
        public half2(float2 v) { x = new half(v.x); y = new half(v.y); }
        public static explicit operator half2(float2 v) { return new half2(v); }
    }

    [Serializable]
    public struct half3
    {
        public half x, y, z;
        public half3(half x, half y, half z) { this.x = x; this.y = y; this.z = z; }
        public half3(float3 v) { x = new half(v.x); y = new half(v.y); z = new half(v.z); }
        public static explicit operator half3(float3 v) { return new half3(v); }
    }

    [Serializable]
    public struct half4
    {
        public half x, y, z, w;
        public half4(half x, half y, half z, half w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public half4(float4 v) { x = new half(v.x); y = new half(v.y); z = new half(v.z); w = new half(v.w); }
        public static explicit operator half4(float4 v) { return new half4(v); }
    }

    public static partial class math
    {
        public static half half(float v) { return new half(v); }
        public static half2 half2(float2 v) { return new half2(v); }
        public static half3 half3(float3 v) { return new half3(v); }
        public static half4 half4(float4 v) { return new half4(v); }
    }
}
