// Stand-in for Unity.Burst.Intrinsics (v128, X86, Arm, Common): not Burst; the 128-bit value type and the
// feature flags, which report no SIMD instruction set so callers take their portable path.
using System;
using System.Runtime.InteropServices;

namespace Unity.Burst.Intrinsics
{
    [StructLayout(LayoutKind.Explicit)]
    public struct v128 : IEquatable<v128>
    {
        [FieldOffset(0)] public byte Byte0; [FieldOffset(1)] public byte Byte1; [FieldOffset(2)] public byte Byte2; [FieldOffset(3)] public byte Byte3;
        [FieldOffset(4)] public byte Byte4; [FieldOffset(5)] public byte Byte5; [FieldOffset(6)] public byte Byte6; [FieldOffset(7)] public byte Byte7;
        [FieldOffset(8)] public byte Byte8; [FieldOffset(9)] public byte Byte9; [FieldOffset(10)] public byte Byte10; [FieldOffset(11)] public byte Byte11;
        [FieldOffset(12)] public byte Byte12; [FieldOffset(13)] public byte Byte13; [FieldOffset(14)] public byte Byte14; [FieldOffset(15)] public byte Byte15;
        [FieldOffset(0)] public ushort UShort0; [FieldOffset(2)] public ushort UShort1; [FieldOffset(4)] public ushort UShort2; [FieldOffset(6)] public ushort UShort3;
        [FieldOffset(8)] public ushort UShort4; [FieldOffset(10)] public ushort UShort5; [FieldOffset(12)] public ushort UShort6; [FieldOffset(14)] public ushort UShort7;
        [FieldOffset(0)] public int SInt0; [FieldOffset(4)] public int SInt1; [FieldOffset(8)] public int SInt2; [FieldOffset(12)] public int SInt3;
        [FieldOffset(0)] public uint UInt0; [FieldOffset(4)] public uint UInt1; [FieldOffset(8)] public uint UInt2; [FieldOffset(12)] public uint UInt3;
        [FieldOffset(0)] public long SLong0; [FieldOffset(8)] public long SLong1;
        [FieldOffset(0)] public ulong ULong0; [FieldOffset(8)] public ulong ULong1;
        [FieldOffset(0)] public float Float0; [FieldOffset(4)] public float Float1; [FieldOffset(8)] public float Float2; [FieldOffset(12)] public float Float3;
        [FieldOffset(0)] public double Double0; [FieldOffset(8)] public double Double1;

        public v128(byte b) : this() { for (int i = 0; i < 16; i++) SetByte(i, b); }
        public v128(int v) : this() { SInt0 = SInt1 = SInt2 = SInt3 = v; }
        public v128(uint v) : this() { UInt0 = UInt1 = UInt2 = UInt3 = v; }
        public v128(float f) : this() { Float0 = Float1 = Float2 = Float3 = f; }
        public v128(int a, int b, int c, int d) : this() { SInt0 = a; SInt1 = b; SInt2 = c; SInt3 = d; }
        public v128(uint a, uint b, uint c, uint d) : this() { UInt0 = a; UInt1 = b; UInt2 = c; UInt3 = d; }
        public v128(float a, float b, float c, float d) : this() { Float0 = a; Float1 = b; Float2 = c; Float3 = d; }
        public v128(long a, long b) : this() { SLong0 = a; SLong1 = b; }
        public v128(ulong a, ulong b) : this() { ULong0 = a; ULong1 = b; }
        public v128(ulong v) : this() { ULong0 = ULong1 = v; }
        unsafe void SetByte(int i, byte b) { fixed (byte* p = &Byte0) p[i] = b; }
        public bool Equals(v128 other) { return ULong0 == other.ULong0 && ULong1 == other.ULong1; }
        public override bool Equals(object obj) { return obj is v128 v && Equals(v); }
        public override int GetHashCode() { return (ULong0 ^ ULong1).GetHashCode(); }
    }

    public static partial class X86
    {
        public static partial class Sse { public static bool IsSseSupported => false; }
        public static partial class Sse2 { public static bool IsSse2Supported => false; }
        public static partial class Sse3 { public static bool IsSse3Supported => false; }
        public static partial class Ssse3 { public static bool IsSsse3Supported => false; }
        public static partial class Sse4_1 { public static bool IsSse41Supported => false; }
        public static partial class Sse4_2 { public static bool IsSse42Supported => false; }
        public static partial class Avx { public static bool IsAvxSupported => false; }
        public static partial class Avx2 { public static bool IsAvx2Supported => false; }
        public static partial class Popcnt { public static bool IsPopcntSupported => false; }
        public static partial class Bmi1 { public static bool IsBmi1Supported => false; }
    }

    public static partial class Arm
    {
        public static partial class Neon { public static bool IsNeonSupported => false; }
    }

    public static class Common
    {
        /// <summary>Spin-wait hint.</summary>
        public static void Pause() { System.Threading.Thread.SpinWait(1); }
    }
}
