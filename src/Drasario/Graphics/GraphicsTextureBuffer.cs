/*
 * Provides a CPU-writable staging buffer for texture data, with every operation dispatched to one
 * of two backends chosen once at creation: a plugin buffer in upload memory, or a persistent
 * NativeArray of bytes. Only the member that matches `type` is ever created, and the other stays
 * default. Callers write mip data with UploadTextureData at a byte offset, then call
 * CopyBufferToTexture to move it into a GraphicsUploadTexture. Dispose and GetSharedMemorySize
 * follow the same dispatch.
 */
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    /// <summary>
    /// Tagged pair of backends, where `type` selects which member is live. Every non-Native type
    /// takes the Unity path in each method below.
    /// </summary>
    public struct GraphicsTextureBuffer
    {
        public NativeFallbackType type;
        public NativeTextureBuffer native;
        public UnityTextureBuffer unity;

        public static GraphicsTextureBuffer Create(uint sizeInBytes, NativeFallbackFlags fallbackFlags = NativeFallbackFlags.None)
        {
            // The backend is fixed here. Later calls branch on `type`, so the unused member must
            // stay default and is never touched.
            var type = NativeFallbackHelper.GetType(fallbackFlags);
            return new()
            {
                native = type == NativeFallbackType.Native ? NativeTextureBuffer.Create(sizeInBytes) : default,
                unity = type == NativeFallbackType.Unity ? UnityTextureBuffer.Create(sizeInBytes) : default,
                type = type
            };
        }

        public static void Dispose(ref GraphicsTextureBuffer textureBuffer)
        {
            if (textureBuffer.type == NativeFallbackType.Native)
            {
                NativeTextureBuffer.Dispose(ref textureBuffer.native);
                return;
            }

            UnityTextureBuffer.Dispose(ref textureBuffer.unity);
        }

        /// <summary>
        /// Reports bytes held in plugin memory. The Unity backend always reports 0.
        /// </summary>
        public static uint GetSharedMemorySize(in GraphicsTextureBuffer textureBuffer)
        {
            if (textureBuffer.type == NativeFallbackType.Native)
            {
                return NativeTextureBuffer.GetSharedMemorySize(in textureBuffer.native);
            }

            return UnityTextureBuffer.GetSharedMemorySize(in textureBuffer.unity);
        }

        public static unsafe void UploadTextureData(ref GraphicsTextureBuffer textureBuffer, uint offset, NativeGraphics.TextureDescription* desc, uint firstMip, uint mipCount, void* data)
        {
            if (textureBuffer.type == NativeFallbackType.Native)
            {
                NativeTextureBuffer.UploadTextureData(ref textureBuffer.native, offset, desc, firstMip, mipCount, data);
                return;
            }

            UnityTextureBuffer.UploadTextureData(ref textureBuffer.unity, offset, desc, firstMip, mipCount, data);
        }

        public static unsafe void CopyBufferToTexture(CommandBuffer cmdBuffer, ref GraphicsTextureBuffer buffer,
            uint srcOffset, NativeGraphics.TextureDescription* srcDesc, ref GraphicsUploadTexture texture, uint dstLayer, uint dstMip, uint dstOffsetX, uint dstOffsetY, uint dstOffsetZ)
        {
            // A type mismatch is only logged. The copy below still runs on the buffer's backend.
            if (buffer.type != texture.type)
            {
                Debug.LogError("NOT SUPPORTED");
            }
            
            if (buffer.type == NativeFallbackType.Native)
            {
                NativeTextureBuffer.CopyBufferToTexture(cmdBuffer, ref buffer.native, srcOffset, srcDesc, ref texture.native,
                    dstLayer, dstMip, dstOffsetX, dstOffsetY, dstOffsetZ);
                return;
            }

            UnityTextureBuffer.CopyBufferToTexture(cmdBuffer, ref buffer.unity, srcOffset, srcDesc, ref texture.unity,
                dstLayer, dstMip, dstOffsetX, dstOffsetY, dstOffsetZ);
        }
    }

    /// <summary>
    /// Backend that owns one plugin buffer created with Texture usage in Upload memory.
    /// </summary>
    public struct NativeTextureBuffer
    {
        private NativeGraphics.Buffer buffer;

        public static NativeTextureBuffer Create(uint sizeInBytes)
        {
            return new()
            {
                buffer = NativeGraphicsPlugin.AllocateAndCreateBuffer(1, sizeInBytes, NativeGraphics.BufferUsageFlags.Texture,
                    NativeGraphics.ResourceFlags.None, NativeGraphics.MemoryType.Upload,
                    NativeGraphics.ResourceStageFlags.Common)
            };
        }

        public static unsafe void Dispose(ref NativeTextureBuffer textureBuffer)
        {
            // A count of zero marks an uncreated or disposed buffer. Resetting to default after
            // disposal makes a second Dispose a no-op.
            if (textureBuffer.buffer.count > 0)
            {
                // The plugin takes a pointer, and the struct arrives by ref and may sit in a
                // movable managed object, so the field is pinned for the call.
                fixed (NativeGraphics.Buffer* buffer = &textureBuffer.buffer)
                {
                    NativeResourceDisposer.Dispose(buffer, DisposeResourceType.Buffer, DisposeType.ImmediateWithPriorGPUFlush);
                }
                textureBuffer.buffer = new();
            }
        }

        public static unsafe void UploadTextureData(ref NativeTextureBuffer textureBuffer, uint offset, NativeGraphics.TextureDescription* desc, uint firstMip, uint mipCount, void* data)
        {
            fixed (NativeGraphics.Buffer* buffer = &textureBuffer.buffer)
            {
                NativeGraphicsPlugin.UploadTextureData(buffer, offset, desc, firstMip, mipCount, data);
            }
        }

        public static unsafe void CopyBufferToTexture(CommandBuffer cmdBuffer, ref NativeTextureBuffer buffer, uint srcOffset, NativeGraphics.TextureDescription* srcDesc, ref NativeUploadTexture texture,
            uint dstLayer, uint dstMip, uint dstOffsetX, uint dstOffsetY, uint dstOffsetZ)
        {
            fixed (NativeGraphics.Buffer* src = &buffer.buffer)
            {
                fixed (NativeGraphics.Texture* dst = &texture.native)
                {
                    NativeGraphicsPlugin.CopyBufferToTexture(cmdBuffer, src, srcOffset, srcDesc, dst, dstLayer, dstMip, dstOffsetX, dstOffsetY, dstOffsetZ);
                }
            }
        }

        /// <summary>
        /// Size in bytes is count times stride.
        /// </summary>
        public static uint GetSharedMemorySize(in NativeTextureBuffer textureBuffer)
        {
            return textureBuffer.buffer.count * textureBuffer.buffer.stride;
        }
    }

    /// <summary>
    /// Backend that keeps the staged bytes in a NativeArray, which later copies read through a raw
    /// pointer.
    /// </summary>
    public struct UnityTextureBuffer
    {
        public NativeArray<byte> data;
        
        public static UnityTextureBuffer Create(uint sizeInBytes)
        {
            return new()
            {
                data = new NativeArray<byte>((int)sizeInBytes, Allocator.Persistent, NativeArrayOptions.ClearMemory)
            };
        }

        public static void Dispose(ref UnityTextureBuffer textureBuffer)
        {
            // The IsCreated check and the reset to default together let Dispose be called twice.
            if (textureBuffer.data.IsCreated)
                textureBuffer.data.Dispose();
            textureBuffer.data = default;
        }

        public static uint GetSharedMemorySize(in UnityTextureBuffer textureBuffer)
        {
            return 0;
        }

        public static unsafe void UploadTextureData(ref UnityTextureBuffer textureBuffer, uint offset, NativeGraphics.TextureDescription* desc, uint firstMip, uint mipCount, void* data)
        {
            // The chain starts at mip firstMip, so each dimension is shifted right by it. For
            // example, a 1024x512 description with firstMip 2 measures a 256x128 chain of mipCount
            // levels.
            var size = GraphicsFormatUtility.ComputeMipChainSize((int)desc->width >> (int)firstMip, (int)desc->height >> (int)firstMip,
                NativeGraphicsHelper.GetTextureFormat(desc->format), (int)mipCount);
            // The sum is done in ulong so that offset plus size cannot wrap around in uint before
            // the comparison.
            if ((ulong)offset + size > (ulong)textureBuffer.data.Length)
            {
                Debug.LogError("OVERFLOW SIZE");
                // Clamps the copy to the bytes left after offset. With length 1000, offset 900 and
                // size 200, it copies 100 bytes; an offset at or past the end copies 0.
                size = (uint)textureBuffer.data.Length > offset ? (uint)textureBuffer.data.Length - offset : 0;
            }

            UnsafeUtility.MemCpy((byte*)NativeArrayUnsafeUtility.GetUnsafePtr(textureBuffer.data) + offset, data, size);
        }

        public static unsafe void CopyBufferToTexture(CommandBuffer cmdBuffer, ref UnityTextureBuffer buffer,
            uint srcOffset, NativeGraphics.TextureDescription* srcDesc, ref UnityUploadTexture texture, uint dstLayer, uint dstMip, uint dstOffsetX,
            uint dstOffsetY, uint dstOffsetZ)
        {
            // No command is recorded here. AddUpload schedules CPU jobs that copy from this array
            // into the Texture2D's pixel data, so the array must stay alive until the texture's
            // EndUpload completes them.
            var srcTextureFormat = NativeGraphicsHelper.GetTextureFormat(srcDesc->format);
            UnityUploadTexture.AddUpload(ref texture, NativeArrayUnsafeUtility.GetUnsafePtr(buffer.data), srcOffset, dstOffsetX, dstOffsetY, dstMip, srcDesc->width, srcDesc->height, srcTextureFormat);
        }
    }
}
