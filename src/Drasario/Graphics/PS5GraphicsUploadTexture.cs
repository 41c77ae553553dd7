/*
 * Chooses, once per object, between a native backing and a Unity-based backing for upload textures
 * and staging texture buffers. Create asks NativeFallbackHelper.GetType for the kind and builds
 * only the matching member, leaving the other at default. Every later method branches on the
 * stored type, and any type other than Native takes the Unity branch. On the Unity path a frame
 * runs BeginUpload, then UploadTextureData into the buffer, then CopyBufferToTexture for each
 * page, then EndUpload, which records the queued GPU copies.
 */
using AOT;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;

namespace Drasario.Graphics
{
    public struct PS5GraphicsUploadTexture
    {
        public NativeFallbackType type;
        public NativeUploadTexture native;
        public PS5UnityUploadTexture unity;

        /// <summary>
        /// maxConcurrentUploadCount matters only on the Unity path, where it caps pages per frame.
        /// A value of 8 allows 8 AddPage calls per frame and a 32-texture staging pool.
        /// </summary>
        public static unsafe PS5GraphicsUploadTexture Create(NativeGraphics.TextureDescription* desc, uint maxConcurrentUploadCount, NativeFallbackFlags fallbackFlags = NativeFallbackFlags.None)
        {
            var type = NativeFallbackHelper.GetType(fallbackFlags);

            PS5GraphicsUploadTexture ut = new PS5GraphicsUploadTexture
            {
                native = (type != NativeFallbackType.Native) ? new NativeUploadTexture() : NativeUploadTexture.Create(desc),
                unity = (type != NativeFallbackType.Unity) ? new PS5UnityUploadTexture() : PS5UnityUploadTexture.Create(desc, maxConcurrentUploadCount),
                type = type,
            };

            return ut;
        }

        public static void Dispose(ref PS5GraphicsUploadTexture textureUpload)
        {
            if (textureUpload.type == NativeFallbackType.Native)
            {
                NativeUploadTexture.Dispose(ref textureUpload.native);
            }
            else
            {
                PS5UnityUploadTexture.Dispose(ref textureUpload.unity);
            }
        }

        /// <summary>
        /// Returns the destination texture that callers sample, from whichever backing was created.
        /// </summary>
        public static Texture2D GetUnityTexture(in PS5GraphicsUploadTexture textureUpload)
        {
            if (textureUpload.type == NativeFallbackType.Native)
            {
                return NativeUploadTexture.GetUnityTexture(in textureUpload.native);
            }
            else
            {
                return PS5UnityUploadTexture.GetUnityTexture(in textureUpload.unity);
            }
        }

        /// <summary>
        /// The stage and barrier arguments reach only the native backing. The Unity backing instead
        /// recycles staging textures held for enough frames and empties the frame's batch.
        /// </summary>
        public static unsafe void BeginUpload(ref PS5GraphicsUploadTexture textureUpload, NativeGraphics.ResourceStageFlags initialStage, NativeGraphics.ResourceBarrier* barriers, uint barrierIndex)
        {
            if (textureUpload.type == NativeFallbackType.Native)
            {
                NativeUploadTexture.BeginUpload(ref textureUpload.native, initialStage, barriers, barrierIndex);
            }
            else
            {
                PS5UnityUploadTexture.BeginUpload(ref textureUpload.unity);
            }
        }

        /// <summary>
        /// On the Unity path this waits for the frame's copy jobs, uploads the staging textures and
        /// records their copies into the command buffer passed to AddPage.
        /// </summary>
        public static unsafe void EndUpload(ref PS5GraphicsUploadTexture textureUpload, NativeGraphics.ResourceStageFlags initialStage, NativeGraphics.ResourceBarrier* barriers, uint barrierIndex)
        {
            if (textureUpload.type == NativeFallbackType.Native)
            {
                NativeUploadTexture.EndUpload(ref textureUpload.native, initialStage, barriers, barrierIndex);
            }
            else
            {
                PS5UnityUploadTexture.EndUpload(ref textureUpload.unity);
            }
        }

        public static uint GetTextureSize(in PS5GraphicsUploadTexture textureUpload)
        {
            if (textureUpload.type == NativeFallbackType.Native)
            {
                return NativeUploadTexture.GetTextureSize(in textureUpload.native);
            }
            else
            {
                return PS5UnityUploadTexture.GetTextureSize(in textureUpload.unity);
            }
        }
    }

    public struct PS5GraphicsTextureBuffer
    {
        public NativeFallbackType type;
        public NativeTextureBuffer native;
        public UnityTextureBuffer unity;


        /// <summary>
        /// Only the selected backing allocates sizeInBytes; the other member stays default.
        /// </summary>
        public static PS5GraphicsTextureBuffer Create(uint sizeInBytes, NativeFallbackFlags fallbackFlags = NativeFallbackFlags.None)
        {
            var type = NativeFallbackHelper.GetType(fallbackFlags);

            PS5GraphicsTextureBuffer tb = new PS5GraphicsTextureBuffer
            {
                native = (type != NativeFallbackType.Native) ? new NativeTextureBuffer() : NativeTextureBuffer.Create(sizeInBytes),
                unity = (type != NativeFallbackType.Unity) ? new UnityTextureBuffer() : UnityTextureBuffer.Create(sizeInBytes),
                type = type,
            };

            return tb;
        }



        public static void Dispose(ref PS5GraphicsTextureBuffer textureBuffer)
        {
            if (textureBuffer.type == NativeFallbackType.Native)
            {
                NativeTextureBuffer.Dispose(ref textureBuffer.native);
            }
            else
            {
                UnityTextureBuffer.Dispose(ref textureBuffer.unity);
            }
        }

        public static uint GetSharedMemorySize(in PS5GraphicsTextureBuffer textureBuffer)
        {
            if (textureBuffer.type == NativeFallbackType.Native)
            {
                return NativeTextureBuffer.GetSharedMemorySize(in textureBuffer.native);
            }
            else
            {
                return UnityTextureBuffer.GetSharedMemorySize(in textureBuffer.unity);
            }
        }

        /// <summary>
        /// Both backings take the same offset, mip range and data pointer, so callers fill the
        /// buffer the same way whichever backing is used.
        /// </summary>
        public static unsafe void UploadTextureData(ref PS5GraphicsTextureBuffer textureBuffer, uint offset, NativeGraphics.TextureDescription* desc, uint firstMip, uint mipCount, void* data)
        {
            if (textureBuffer.type == NativeFallbackType.Native)
            {
                NativeTextureBuffer.UploadTextureData(ref textureBuffer.native, offset, desc, firstMip, mipCount, data);
            }
            else
            {
                UnityTextureBuffer.UploadTextureData(ref textureBuffer.unity, offset, desc, firstMip, mipCount, data);
            }
        }

        /// <summary>
        /// A type mismatch between buffer and texture is only logged; the dispatch still follows
        /// the buffer's type.
        /// </summary>
        public static unsafe void CopyBufferToTexture(CommandBuffer cmdBuffer, ref PS5GraphicsTextureBuffer buffer, uint srcOffset, NativeGraphics.TextureDescription* srcDesc, ref PS5GraphicsUploadTexture texture, uint dstLayer, uint dstMip, uint dstOffsetX, uint dstOffsetY, uint dstOffsetZ)
        {
            if (buffer.type != texture.type)
            {
                Debug.LogError("NOT SUPPORTED");
            }

            if (buffer.type == NativeFallbackType.Native)
            {
                NativeTextureBuffer.CopyBufferToTexture(cmdBuffer, ref buffer.native, srcOffset, srcDesc, ref texture.native, dstLayer, dstMip, dstOffsetX, dstOffsetY, dstOffsetZ);
            }
            else
            {
                // The native format in the source description is turned back into an engine
                // GraphicsFormat so the staging texture matches the page's layout.
                GraphicsFormat fmt = NativeGraphicsHelper.GetTextureFormat((*srcDesc).format);
                // dstLayer and dstOffsetZ are not used on this path. The page lands in layer 0 at
                // (dstOffsetX, dstOffsetY) of dstMip, and its bytes are read from the buffer's
                // data starting at srcOffset.
                PS5UnityUploadTexture.AddPage(ref texture.unity, cmdBuffer, buffer.unity.data.GetUnsafePtr(), srcOffset, dstOffsetX, dstOffsetY, dstMip, (*srcDesc).width, (*srcDesc).height, fmt);
            }
        }
    }
}
