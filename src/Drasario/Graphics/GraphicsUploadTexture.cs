/*
 * Manages the destination texture of an upload behind the same two-backend dispatch as the texture
 * buffer. The Native backend pairs a plugin texture with a Texture2D made from it; BeginUpload and
 * EndUpload write transition barriers into a caller-owned array, into CopyWrite and back. The
 * Unity backend holds a CPU-side Texture2D; BeginUpload resets its job list, each AddUpload
 * (reached from UnityTextureBuffer.CopyBufferToTexture) schedules a block-copy job into a mip's
 * pixel data, and EndUpload waits for the jobs and calls Apply to send the pixels to the GPU.
 * Calls must go Begin, copies, then End.
 */
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public struct GraphicsUploadTexture
    {
        public NativeFallbackType type;
        public NativeUploadTexture native;
        public UnityUploadTexture unity;

        public static unsafe GraphicsUploadTexture Create(NativeGraphics.TextureDescription* desc, uint maxConcurrentUploadCount, NativeFallbackFlags fallbackFlags = NativeFallbackFlags.None)
        {
            // The backend is fixed at creation, and only the matching member is built.
            var type = NativeFallbackHelper.GetType(fallbackFlags);
            return new()
            {
                native = type == NativeFallbackType.Native ? NativeUploadTexture.Create(desc) : default,
                unity = type == NativeFallbackType.Unity ? UnityUploadTexture.Create(desc, maxConcurrentUploadCount) : default,
                type = type
            };
        }
        
        public static void Dispose(ref GraphicsUploadTexture textureUpload)
        {
            if (textureUpload.type == NativeFallbackType.Native)
            {
                NativeUploadTexture.Dispose(ref textureUpload.native);
                return;
            }

            UnityUploadTexture.Dispose(ref textureUpload.unity);
        }

        public static Texture2D GetUnityTexture(in GraphicsUploadTexture textureUpload)
        {
            if (textureUpload.type == NativeFallbackType.Native)
            {
                return NativeUploadTexture.GetUnityTexture(in textureUpload.native);
            }

            return UnityUploadTexture.GetUnityTexture(in textureUpload.unity);
        }

        /// <summary>
        /// On Native this writes one barrier into barriers[barrierIndex], and the caller must
        /// submit it. On Unity the barrier arguments are ignored.
        /// </summary>
        public static unsafe void BeginUpload(ref GraphicsUploadTexture textureUpload, NativeGraphics.ResourceStageFlags initialStage, NativeGraphics.ResourceBarrier* barriers, uint barrierIndex)
        {
            if (textureUpload.type == NativeFallbackType.Native)
            {
                NativeUploadTexture.BeginUpload(ref textureUpload.native, initialStage, barriers, barrierIndex);
                return;
            }
            UnityUploadTexture.BeginUpload(ref textureUpload.unity);
        }

        /// <summary>
        /// Must receive the same initialStage given to BeginUpload, so that the texture returns to
        /// its prior state.
        /// </summary>
        public static unsafe void EndUpload(ref GraphicsUploadTexture textureUpload, NativeGraphics.ResourceStageFlags initialStage, NativeGraphics.ResourceBarrier* barriers, uint barrierIndex)
        {
            if (textureUpload.type == NativeFallbackType.Native)
            {
                NativeUploadTexture.EndUpload(ref textureUpload.native, initialStage, barriers, barrierIndex);
                return;
            }
            
            UnityUploadTexture.EndUpload(ref textureUpload.unity);
        }

        public static uint GetTextureSize(in GraphicsUploadTexture textureUpload)
        {
            if (textureUpload.type == NativeFallbackType.Native)
            {
                return NativeUploadTexture.GetTextureSize(in textureUpload.native);
            }

            return UnityUploadTexture.GetTextureSize(in textureUpload.unity);
        }
    }

    public struct NativeUploadTexture
    {
        public NativeGraphics.Texture native;
        public Texture2D unity;

        public static unsafe NativeUploadTexture Create(NativeGraphics.TextureDescription* desc)
        {
            NativeUploadTexture textureUpload = default;
            // The texture starts in the Undefined stage. The caller's initialStage for the first
            // BeginUpload must therefore match it.
            textureUpload.native = NativeGraphicsPlugin.AllocateAndCreateTexture(desc, NativeGraphics.ResourceStageFlags.Undefined);
            // The Texture2D is built from the plugin texture, and Dispose releases both.
            textureUpload.unity = NativeGraphicsHelper.CreateTexture2D(in textureUpload.native);
            textureUpload.unity.name = "NativeUploadTexture";
            return textureUpload;
        }

        public static unsafe void Dispose(ref NativeUploadTexture textureUpload)
        {
            // A zero handle marks an uncreated or disposed texture. The reset to default below
            // keeps a repeated Dispose harmless.
            if ((nint)textureUpload.native.resource.handle.val != 0)
            {
                fixed (NativeGraphics.Texture* texture = &textureUpload.native)
                {
                    NativeResourceDisposer.Dispose(texture, DisposeResourceType.Texture, DisposeType.ImmediateWithPriorGPUFlush);
                }
                textureUpload.native = default;
            }

            if (textureUpload.unity != null)
            {
                Object.DestroyImmediate(textureUpload.unity);
            }
            textureUpload.unity = null;
        }

        public static Texture2D GetUnityTexture(in NativeUploadTexture textureUpload)
        {
            return textureUpload.unity;
        }
        
        public static unsafe void BeginUpload(ref NativeUploadTexture textureUpload, NativeGraphics.ResourceStageFlags initialStage, NativeGraphics.ResourceBarrier* barriers, uint barrierIndex)
        {
            // Transition from the caller's stage to CopyWrite, so that copy commands may write the
            // texture.
            barriers[barrierIndex] = new()
            {
                type = NativeGraphics.ResourceBarrierType.Transition,
                resource = textureUpload.native.resource,
                oldState = initialStage,
                newState = NativeGraphics.ResourceStageFlags.CopyWrite
            };
        }

        public static unsafe void EndUpload(ref NativeUploadTexture textureUpload, NativeGraphics.ResourceStageFlags initialStage, NativeGraphics.ResourceBarrier* barriers, uint barrierIndex)
        {
            barriers[barrierIndex] = new()
            {
                type = NativeGraphics.ResourceBarrierType.Transition,
                resource = textureUpload.native.resource,
                oldState = NativeGraphics.ResourceStageFlags.CopyWrite,
                newState = initialStage
            };
        }

        /// <summary>
        /// Pins the description because the plugin reads it through a pointer.
        /// </summary>
        public static unsafe uint GetTextureSize(in NativeUploadTexture textureUpload)
        {
            fixed (NativeGraphics.TextureDescription* desc = &textureUpload.native.desc)
            {
                return NativeGraphicsPlugin.GetTextureSize(desc);
            }
        }
    }
    
    /// <summary>
    /// Fallback texture filled on the CPU by jobs. `jobs` and `jobHdls` have a fixed capacity set
    /// at creation, while `jobCount` counts every AddUpload call, including those past capacity.
    /// </summary>
    public struct UnityUploadTexture
    {
        public Texture2D texture;

        public BlockCopyJob[] jobs;
        public JobHandle[] jobHdls;
        public uint jobCount;

        public static unsafe UnityUploadTexture Create(NativeGraphics.TextureDescription* desc, uint jobMaxCount)
        {
            // Pixels are neither initialized nor uploaded at creation, so the GPU copy stays
            // undefined until EndUpload calls Apply.
            var unityTexture = new Texture2D((int)desc->width, (int)desc->height, NativeGraphicsHelper.GetTextureFormat(desc->format), (int)desc->mipCount,
                TextureCreationFlags.DontInitializePixels | TextureCreationFlags.DontUploadUponCreate);
            unityTexture.name = "UploadTexture";
            return new()
            {
                texture = unityTexture,
                jobs = new BlockCopyJob[jobMaxCount],
                jobHdls = new JobHandle[jobMaxCount],
                jobCount = 0
            };
        }

        public static void Dispose(ref UnityUploadTexture textureUpload)
        {
            if (textureUpload.texture != null)
            {
                Object.DestroyImmediate(textureUpload.texture);
            }
            textureUpload.texture = null;
            textureUpload.jobs = null;
            textureUpload.jobHdls = null;
            textureUpload.jobCount = 0;
        }

        public static Texture2D GetUnityTexture(in UnityUploadTexture textureUpload)
        {
            return textureUpload.texture;
        }
        
        /// <summary>
        /// Reuses the job slots from index 0.
        /// </summary>
        public static void BeginUpload(ref UnityUploadTexture textureUpload)
        {
            textureUpload.jobCount = 0;
        }

        private static Unity.Profiling.ProfilerMarker UploadTextureProfileMarker = new("UnityUploadTexture.Upload");
        
        /// <summary>
        /// Copies blockCount strips of blocks, each srcWidth*blockHeight bytes. The source pointer
        /// advances by srcWidth*blockHeight and the destination by dstWidth*blockHeight. With
        /// blockCount 3, blockHeight 4, srcWidth 64 and dstWidth 256, it makes three 256-byte
        /// copies, and destination strips start 1024 bytes apart.
        /// </summary>
        public struct BlockCopyJob : IJob
        {
            /// <summary>
            /// Raw pointers in a job need this attribute, or the job system rejects them.
            /// </summary>
            [NativeDisableUnsafePtrRestriction]
            [ReadOnly] public unsafe void* src;
            [NativeDisableUnsafePtrRestriction]
            public unsafe void* dst;
            public uint dstOffset;
            public uint srcOffset;
            public uint blockCount;
            public uint blockHeight;
            public uint srcWidth;
            public uint dstWidth;
            
            public unsafe void Execute()
            {
                // The running offsets live in locals, so the job's fields keep their starting
                // values.
                var dstOffsetCopy = dstOffset;
                var srcOffsetCopy = srcOffset;
                for (uint b = 0; b < blockCount; b++)
                {
                    UnsafeUtility.MemCpy((byte*)dst + dstOffsetCopy, (byte*)src + srcOffsetCopy, srcWidth * blockHeight);
                    srcOffsetCopy += srcWidth * blockHeight;
                    dstOffsetCopy += dstWidth * blockHeight;
                }
            }
        }
        
        public static unsafe bool AddUpload(ref UnityUploadTexture textureUpload, void* src, uint srcOffset, uint dstOffsetX, uint dstOffsetY,
            uint dstMip, uint srcWidth, uint srcHeight, GraphicsFormat srcFormat)
        {
            // Post-increment raises jobCount even when the slots are full. That call returns
            // false, and EndUpload bounds its loop by the array length.
            var index = textureUpload.jobCount++;
            if (index < textureUpload.jobs.Length)
            {
                // Rows per compression block; non-block formats give 1.
                var srcBlockHeight = GraphicsFormatUtility.GetBlockHeight(srcFormat);
                // Integer division drops any partial block: a height of 66 with block height 4
                // gives 16 blocks.
                var blockCount = srcHeight / srcBlockHeight;
                // Width of the target mip, floored at 1: a 1024-wide texture at mip 3 gives 128.
                var mipWidth = (uint)Mathf.Max(1, textureUpload.texture.width >> (int)dstMip);
                // Y is scaled by the mip width and X by 4. With x 2, y 3 and mipWidth 128, this
                // gives 384 + 8 = 392.
                var dstOffset = dstOffsetY * mipWidth + dstOffsetX * 4;

                // The destination points into the texture's CPU pixel memory for this mip, so the
                // texture must outlive the job.
                textureUpload.jobs[index] = new()
                {
                    src = src,
                    dst = textureUpload.texture.GetPixelData<byte>((int)dstMip).GetUnsafePtr(),
                    srcOffset = srcOffset,
                    dstOffset = dstOffset,
                    blockCount = blockCount,
                    blockHeight = srcBlockHeight,
                    srcWidth = srcWidth,
                    dstWidth = mipWidth
                };
                
                // Each job is scheduled at once with no dependency on the others. Its handle is
                // kept so that EndUpload can wait on it.
                textureUpload.jobHdls[index] = textureUpload.jobs[index].Schedule();
                return true;
            }

            return false;
        }

        public static void EndUpload(ref UnityUploadTexture textureUpload)
        {
            // With no AddUpload since the last reset, nothing is completed and Apply is skipped.
            if (textureUpload.jobCount > 0)
            {
                for (int i = 0; i < textureUpload.jobCount && i < textureUpload.jobHdls.Length; i++)
                {
                    textureUpload.jobHdls[i].Complete();
                }
                // Apply sends the CPU pixels to the GPU without regenerating mips, and keeps the
                // texture readable so that later uploads can write its pixel data again.
                textureUpload.texture.Apply(false, false);
                textureUpload.jobCount = 0;
            }
        }

        public static uint GetTextureSize(in UnityUploadTexture textureUpload)
        {
            // Byte size of the whole mip chain, from the texture's own size, format and mip count.
            return GraphicsFormatUtility.ComputeMipChainSize(textureUpload.texture.width, textureUpload.texture.height, textureUpload.texture.graphicsFormat, textureUpload.texture.mipmapCount);
        }
    }
}
