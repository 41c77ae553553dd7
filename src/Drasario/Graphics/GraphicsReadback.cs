/*
 * Puts two readback backends behind one struct and picks one at creation from the fallback flags.
 * Each method branches on the stored type, sending the Native type to NativeReadback and every
 * other type to UnityReadback. Callers record a copy into a command buffer with CopyToReadback,
 * read through the pointer from BeginRead, call EndRead afterwards, and finish with Dispose.
 * RefreshCount forwards a new element count and fill byte to the active backend.
 */
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public unsafe struct GraphicsReadback<T> where T : unmanaged
    {
        public NativeFallbackType type;
        public NativeReadback<T> native;
        public UnityReadback<T> unity;

        public static GraphicsReadback<T> Create(uint count, NativeFallbackFlags flags = NativeFallbackFlags.None)
        {
            NativeFallbackType fallbackType = NativeFallbackHelper.GetType(flags);
            GraphicsReadback<T> readback = default;
            // Only the backend selected by fallbackType is created; the other field stays default.
            readback.native = fallbackType != NativeFallbackType.Native ?
                default : NativeReadback<T>.Create(FrameBuffering.Triple, count, true);
            // When fallbackType is neither Native nor Unity, both backends stay default.
            readback.unity = fallbackType != NativeFallbackType.Unity ?
                default : UnityReadback<T>.Create(count);
            readback.type = fallbackType;
            return readback;
        }

        public static void Dispose(ref GraphicsReadback<T> readback)
        {
            // Any type other than Native is routed to the engine backend here, but Create only
            // builds that backend for the Unity type.
            if (readback.type == NativeFallbackType.Native)
                NativeReadback<T>.Dispose(ref readback.native);
            else
                UnityReadback<T>.Dispose(ref readback.unity);
        }

        /// <summary>
        /// The native path takes the whole resource with its current stage flags, while the engine
        /// path needs only the unity buffer handle and ignores bufferState.
        /// </summary>
        public static void CopyToReadback(ref GraphicsReadback<T> readback, 
            in NativeUnityResource.GraphicsBuffer source, 
            CommandBuffer cmdBuffer, 
            NativeGraphics.ResourceStageFlags bufferState)
        {
            if (readback.type == NativeFallbackType.Native)
                NativeReadback<T>.CopyToReadback(ref readback.native, source, cmdBuffer, bufferState);
            else
                UnityReadback<T>.CopyToReadback(ref readback.unity, source.unity, cmdBuffer);
        }

        public static void CopyToReadback(ref GraphicsReadback<T> readback,
            in NativeUnityResource.GenericTexture source,
            CommandBuffer cmdBuffer,
           uint mip, uint firstLayer, uint layerCount,
            NativeGraphics.ResourceStageFlags textureState)
        {
            // The native path is given a fixed mip count of 1 after mip, matching the single mip
            // level passed to the engine path.
            if (readback.type == NativeFallbackType.Native)
                NativeReadback<T>.CopyToReadback(ref readback.native, source, cmdBuffer, mip, 1, firstLayer, layerCount, textureState);
            else
                UnityReadback<T>.CopyToReadback(ref readback.unity, source.unity, cmdBuffer, mip, firstLayer, layerCount);
        }

        /// <summary>
        /// Returns a pointer to T elements from whichever backend the stored type selects.
        /// </summary>
        public static T* BeginRead(in GraphicsReadback<T> readback)
        {
            return readback.type == NativeFallbackType.Native ?
                NativeReadback<T>.BeginRead(readback.native) :
                UnityReadback<T>.BeginRead(readback.unity);
        }

        public static void EndRead(in GraphicsReadback<T> readback)
        {
            if (readback.type == NativeFallbackType.Native)
                NativeReadback<T>.EndRead(readback.native);
            else
                UnityReadback<T>.EndRead(readback.unity);
        }

        /// <summary>
        /// Forwards the new element count and the fill byte to the active backend.
        /// </summary>
        public static void RefreshCount(ref GraphicsReadback<T> readback, uint count, byte initialValue)
        {
            if (readback.type == NativeFallbackType.Native)
                NativeReadback<T>.RefreshCount(ref readback.native, count, initialValue);
            else
                UnityReadback<T>.RefreshCount(ref readback.unity, count, initialValue);
        }
    }
}
