/*
 * Cdecl delegate that state functions match; it takes AiFsmState by pointer so the function edits
 * it in place.
 */
using System.Runtime.InteropServices;

namespace Drasario.Ai.DOTS
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate void FsmStateDelegate(AiFsmState* aiFsmState);
}
