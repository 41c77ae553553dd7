/*
 * Pairs a readback of a data buffer with a readback of its element count and fixes one backend per
 * instance. Create turns the flags into a fallback type and builds only that backend; the native
 * one uses triple frame buffering. Every later call checks type and forwards to that backend. A
 * caller records copies with CopyToReadback, reads the data and count between BeginRead and
 * EndRead, and releases everything with Dispose.
 */
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    /// <summary>
    /// Readback of a data buffer plus a separate element-count buffer, routed to the native or
    /// engine backend by type as in GraphicsReadback.
    /// </summary>
    public unsafe struct GraphicsReadbackWithCount<T> where T : unmanaged
    {
        /// <summary>
        /// Set once in Create; changing it later would send calls to a backend that was never
        /// built.
        /// </summary>
        public NativeFallbackType type;
        public NativeReadbackWithCount<T> native;
        public UnityReadbackWithCount<T> unity;


        public static GraphicsReadbackWithCount<T> Create(uint count, NativeFallbackFlags flags = NativeFallbackFlags.None)
        {
            NativeFallbackType fallbackType = NativeFallbackHelper.GetType(flags);
            GraphicsReadbackWithCount<T> readback = default;
            // Only the backend matching type is built; the other stays default.
            readback.native = fallbackType != NativeFallbackType.Native ?
                default : NativeReadbackWithCount<T>.Create(FrameBuffering.Triple, count);
            // The engine backend is built only for the Unity type, so a type that is neither
            // Native nor Unity leaves both backends default.
            readback.unity = fallbackType != NativeFallbackType.Unity ?
                default : UnityReadbackWithCount<T>.Create(count);
            readback.type = fallbackType;
            return readback;
        }

        public static void Dispose(ref GraphicsReadbackWithCount<T> readback)
        {
            // Any type other than Native goes to the engine backend here, even when Create left
            // that backend default.
            if (readback.type == NativeFallbackType.Native)
                NativeReadbackWithCount<T>.Dispose(ref readback.native);
            else
                UnityReadbackWithCount<T>.Dispose(ref readback.unity);
        }

        public static bool IsValid(in GraphicsReadbackWithCount<T> readback)
        {
            // Only the backend selected by type is checked; the unused default one has no effect
            // on the result.
            return readback.type == NativeFallbackType.Native ?
                NativeReadbackWithCount<T>.IsValid(readback.native) :
                UnityReadbackWithCount<T>.IsValid(readback.unity);
        }

        public static void CopyToReadback(ref GraphicsReadbackWithCount<T> readback, 
            in NativeUnityResource.GraphicsBuffer sourceData,
            in NativeUnityResource.GraphicsBuffer sourceCount,
            CommandBuffer cmdBuffer,
           NativeGraphics.ResourceStageFlags bufferState)
        {
            // The engine path takes just the unity handles of both buffers and drops bufferState,
            // which only the native call receives.
            if (readback.type == NativeFallbackType.Native)
                NativeReadbackWithCount<T>.CopyToReadback(ref readback.native, sourceData, sourceCount, cmdBuffer, bufferState);
            else
                UnityReadbackWithCount<T>.CopyToReadback(ref readback.unity, sourceData.unity, sourceCount.unity, cmdBuffer);
        }

        /// <summary>
        /// count receives the element count read back with the data; the pointer is valid until
        /// EndRead.
        /// </summary>
        public static T* BeginRead(in GraphicsReadbackWithCount<T> readback, out uint count)
        {
            // Both branches pass count as an out argument, so it is always assigned before this
            // returns.
            return readback.type == NativeFallbackType.Native ?
                NativeReadbackWithCount<T>.BeginRead(readback.native, out count) :
                UnityReadbackWithCount<T>.BeginRead(readback.unity, out count);
        }

        public static void EndRead(in GraphicsReadbackWithCount<T> readback)
        {
            if (readback.type == NativeFallbackType.Native)
                NativeReadbackWithCount<T>.EndRead(readback.native);
            else
                UnityReadbackWithCount<T>.EndRead(readback.unity);
        }

        public static void RefreshCount(ref GraphicsReadbackWithCount<T> readback, uint count, byte initialValue)
        {
            // Only the active backend is resized; the unused one stays default.
            if (readback.type == NativeFallbackType.Native)
                NativeReadbackWithCount<T>.RefreshCount(ref readback.native, count, initialValue);
            else
                UnityReadbackWithCount<T>.RefreshCount(ref readback.unity, count, initialValue);
        }
    }
}
