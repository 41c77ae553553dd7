/*
 * Puts two upload-buffer backings behind one struct and routes every call by the type chosen at
 * creation. Create asks NativeFallbackHelper for the type, using the caller's fallback flags. It
 * builds only the matching backing and leaves the other at its default value. Each later method
 * checks type and forwards to NativeUploadBuffer or UnityUploadBuffer, including Map and Unmap
 * over the whole buffer or over an offset and size, CopyToVideo with a command buffer, and
 * GetVideoGraphicsBuffer.
 */
namespace Drasario.Graphics
{
    using Unity.Mathematics;
    using Unity.Burst.CompilerServices;
    using Unity.Collections;
    using Unity.Collections.LowLevel.Unsafe;
    using Unity.Jobs;
    using Unity.IO.LowLevel.Unsafe;
    using UnityEngine;
    using UnityEngine.Assertions;
    using UnityEngine.SceneManagement;
    using UnityEngine.Rendering;
    using System;
    using Drasario.Common;
    using Drasario.Core;
    using System.IO;

    public struct GraphicsUploadBuffer
    {
        /// <summary>
        /// Decides which backing is live; the other backing field holds a default value.
        /// </summary>
        public NativeFallbackType type;

        public NativeUploadBuffer native;
        public UnityUploadBuffer unity;

        public Flags flags;

        public enum Flags
        {
            None = 0,
            UseRAM = 1,
            /// <summary>
            /// -1 sets every bit, so Everything includes UseRAM.
            /// </summary>
            Everything = -1
        }

        public static GraphicsUploadBuffer Create(uint count, uint stride, Flags flags = Flags.None, NativeFallbackFlags fallbackFlags = NativeFallbackFlags.None)
        {
            // Use user defined fallback flag or task manager reported state.
            NativeFallbackType type = NativeFallbackHelper.GetType(fallbackFlags);

            // The Unity backing is always created with UseRAM whatever flags were passed; the
            // passed flags are still stored on the struct.
            return new GraphicsUploadBuffer
            {
                native = type == NativeFallbackType.Native ? NativeUploadBuffer.Create(count, stride, flags) : new NativeUploadBuffer(),
                unity = type == NativeFallbackType.Unity ? UnityUploadBuffer.Create(count, stride, Flags.UseRAM) : new UnityUploadBuffer(),
                type = type,
                flags = flags,
            };
        }

        public static void Dispose(ref GraphicsUploadBuffer upload)
        {
            // Any type other than Native is disposed as the Unity backing. Both fields are then
            // reset to defaults.
            if (upload.type == NativeFallbackType.Native)
                NativeUploadBuffer.Dispose(ref upload.native);
            else
                UnityUploadBuffer.Dispose(ref upload.unity);

            upload.native = new NativeUploadBuffer();
            upload.unity = new UnityUploadBuffer();
        }

        public static GraphicsBuffer GetVideoGraphicsBuffer(in GraphicsUploadBuffer upload)
        {
            return upload.type == NativeFallbackType.Native ? NativeUploadBuffer.GetVideoGraphicsBuffer(upload.native) : UnityUploadBuffer.GetVideoGraphicsBuffer(upload.unity);
        }

        public static void CopyToVideo(in GraphicsUploadBuffer upload, CommandBuffer cmdBuffer, NativeGraphics.ResourceStageFlags dstInitialState = NativeGraphics.ResourceStageFlags.ShaderRead)
        {
            // dstInitialState is passed only on the native path; the Unity path does not receive
            // it.
            if (upload.type == NativeFallbackType.Native)
                NativeUploadBuffer.CopyToVideo(upload.native, cmdBuffer, dstInitialState);
            else
                UnityUploadBuffer.CopyToVideo(upload.unity, cmdBuffer);
        }

        public unsafe static T* Map<T>(in GraphicsUploadBuffer upload) where T : unmanaged
        {
            // Map and Unmap must go to the same backing, which the stored type guarantees as long
            // as it is not changed between the two calls.
            return upload.type == NativeFallbackType.Native ? NativeUploadBuffer.Map<T>(in upload.native) : UnityUploadBuffer.Map<T>(in upload.unity);
        }

        public static void Unmap<T>(in GraphicsUploadBuffer upload) where T : unmanaged
        {
            if (upload.type == NativeFallbackType.Native)
                NativeUploadBuffer.Unmap<T>(in upload.native);
            else
                UnityUploadBuffer.Unmap<T>(in upload.unity);
        }

        public unsafe static T* Map<T>(in GraphicsUploadBuffer upload, uint offset, uint size) where T : unmanaged
        {
            return upload.type == NativeFallbackType.Native ? NativeUploadBuffer.Map<T>(in upload.native, offset, size) : UnityUploadBuffer.Map<T>(upload.unity, offset, size);
        }

        public static void Unmap<T>(in GraphicsUploadBuffer upload, uint offset, uint size) where T : unmanaged
        {
            if (upload.type == NativeFallbackType.Native)
                NativeUploadBuffer.Unmap<T>(in upload.native, offset, size);
            else
                UnityUploadBuffer.Unmap<T>(in upload.unity, offset, size);
        }
    }
}
