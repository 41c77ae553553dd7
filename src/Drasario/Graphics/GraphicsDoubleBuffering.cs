/*
 * Double-buffered GPU buffer backed by either a native implementation or a Unity one, chosen once
 * in Create. Each static method checks the stored type and forwards to the matching
 * NativeDoubleBuffering or UnityDoubleBuffering method. The struct is passed by ref or in, so the
 * active backend's state stays inside the caller's value. Callers create it, issue Barrier and
 * copy calls on a command buffer, fetch the Unity GraphicsBuffer when needed, and finish with
 * Dispose.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;

namespace Drasario.Graphics
{
    public struct GraphicsDoubleBuffering<T> where T : unmanaged
    {
        /// <summary>
        /// Any value other than Native sends every call to the unity member.
        /// </summary>
        public NativeFallbackType type;
        /// <summary>
        /// Only the member that matches type is created; the other one stays default.
        /// </summary>
        public NativeDoubleBuffering<T> native;
        public UnityDoubleBuffering<T> unity;
        /// <summary>
        /// Only the Unity backend's copy calls receive this flag; when it is false, Create also
        /// forces the Unity backend.
        /// </summary>
        public bool canUseCopy;

        public static GraphicsDoubleBuffering<T> Create(uint count,
                                                            ComputeShader copyShader,
                                                            bool canUseCopy,
                                                            NativeFallbackFlags flags = NativeFallbackFlags.None)
        {
            // The flags pick a backend, but a false canUseCopy overrides that choice with Unity,
            // so the native backend is only used when copying is allowed.
            var type = NativeFallbackHelper.GetType(flags);
            if (!canUseCopy)
                type = NativeFallbackType.Unity;

            var value = new GraphicsDoubleBuffering<T>();
            
            value.native = type == NativeFallbackType.Native ? NativeDoubleBuffering<T>.Create((int)count) : default;
            value.unity = type == NativeFallbackType.Unity ? UnityDoubleBuffering<T>.Create((int)count, copyShader) : default;
            value.type = type;
            value.canUseCopy = canUseCopy;
            
            return value;
        }
        /// <summary>
        /// Passes copyToVideo unchanged to the active backend, which decides what the barrier
        /// covers.
        /// </summary>
        public static void Barrier(ref GraphicsDoubleBuffering<T> buffer, CommandBuffer cmdBuffer, bool copyToVideo)
        {
            if (buffer.type == NativeFallbackType.Native)
				NativeDoubleBuffering<T>.Barrier(ref buffer.native, cmdBuffer, copyToVideo);
            else
                UnityDoubleBuffering<T>.Barrier(ref buffer.unity, cmdBuffer, copyToVideo);
        }
        /// <summary>
        /// Overload that takes an explicit resource stage instead of the copy direction flag.
        /// </summary>
        public static void Barrier(ref GraphicsDoubleBuffering<T> buffer, CommandBuffer cmdBuffer, NativeGraphics.ResourceStageFlags resourceStage)
        {
            if (buffer.type == NativeFallbackType.Native)
				NativeDoubleBuffering<T>.Barrier(ref buffer.native, cmdBuffer, resourceStage);
            else
                UnityDoubleBuffering<T>.Barrier(ref buffer.unity, cmdBuffer, resourceStage);
        }
        /// <summary>
        /// The native path is called without canUseCopy, and the Unity path gets the flag stored at
        /// creation.
        /// </summary>
        public static void CopyToShared(in GraphicsDoubleBuffering<T> buffer,
                                        CommandBuffer cmdBuffer,
                                        uint sourceOffset,
                                        uint destOffset,
                                        uint count)
        {
            if (buffer.type == NativeFallbackType.Native)
				NativeDoubleBuffering<T>.CopyToShared(in buffer.native, cmdBuffer, sourceOffset, destOffset, count);
            else
                UnityDoubleBuffering<T>.CopyToShared(in buffer.unity, cmdBuffer, sourceOffset, destOffset, count, buffer.canUseCopy);
        }
        /// <summary>
        /// The native backend receives the whole source resource, while the Unity backend receives
        /// only its unity member.
        /// </summary>
        public static void CopyToVideo(in GraphicsDoubleBuffering<T> buffer,
                                       CommandBuffer cmdBuffer,
                                       in NativeUnityResource.GraphicsBuffer source,
                                       uint sourceOffset,
                                       uint destOffset,
                                       uint count)
        {
            if (buffer.type == NativeFallbackType.Native)
				NativeDoubleBuffering<T>.CopyToVideo(in buffer.native, cmdBuffer, in source, sourceOffset, destOffset, count);
            else
				UnityDoubleBuffering<T>.CopyToVideo(in buffer.unity, cmdBuffer, in source.unity, sourceOffset, destOffset, count, buffer.canUseCopy);
        }
        /// <summary>
        /// Overload without a source resource, leaving the choice of source to the backend.
        /// </summary>
        public static void CopyToVideo(in GraphicsDoubleBuffering<T> buffer,
                                       CommandBuffer cmdBuffer,
                                       uint sourceOffset,
                                       uint destOffset,
                                       uint count)
        {
            if (buffer.type == NativeFallbackType.Native)
				NativeDoubleBuffering<T>.CopyToVideo(in buffer.native, cmdBuffer, sourceOffset, destOffset, count);
            else
				UnityDoubleBuffering<T>.CopyToVideo(in buffer.unity, cmdBuffer, sourceOffset, destOffset, count, buffer.canUseCopy);
        }
        /// <summary>
        /// value starts as null, but both branches overwrite it with whatever GraphicsBuffer the
        /// active backend returns.
        /// </summary>
        public static GraphicsBuffer GetUnityVideoBuffer(in GraphicsDoubleBuffering<T> buffer)
        {
            var value = (GraphicsBuffer)null;

            if (buffer.type == NativeFallbackType.Native)
                value = NativeDoubleBuffering<T>.GetUnityVideoBuffer(in buffer.native);
            else
                value = UnityDoubleBuffering<T>.GetUnityVideoBuffer(in buffer.unity);
            
            return value;
        }
        public static void Dispose(ref GraphicsDoubleBuffering<T> buffer)
        {
            if (buffer.type == NativeFallbackType.Native)
				NativeDoubleBuffering<T>.Dispose(ref buffer.native);
            else
                UnityDoubleBuffering<T>.Dispose(ref buffer.unity);
            // Both members are reset after disposal, so the struct no longer holds the released
            // backend's state; type and canUseCopy are left as they were.
            buffer.native = default;
            buffer.unity = default;
        }
    }
}
