// Stand-in for Unity.Burst.Intrinsics (v128, X86, Arm, Common): not Burst; the 128-bit value type, seen through its
// two 64-bit halves (a chunk's enabled mask), the instruction-set classes that part files import, and the spin-wait hint.
using System.Runtime.InteropServices;

namespace Unity.Burst.Intrinsics
{
    [StructLayout(LayoutKind.Explicit)]
    public struct v128
    {
        [FieldOffset(0)] public ulong ULong0; [FieldOffset(8)] public ulong ULong1;

        public v128(ulong a, ulong b) : this() { ULong0 = a; ULong1 = b; }
    }

    public static class X86
    {
        public static class Sse2 { }
    }

    public static class Arm
    {
        public static class Neon { }
    }

    public static class Common
    {
        /// <summary>Spin-wait hint.</summary>
        public static void Pause() { System.Threading.Thread.SpinWait(1); }
    }
}
