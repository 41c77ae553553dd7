/*
 * Uploads texture pages on Unity as a per-frame batch. BeginUpload advances a frame counter,
 * returns staging textures that are old enough to the pool and empties the batch. Each AddPage
 * takes a staging texture, schedules a job that copies the page bytes into its pixel data and
 * queues a copy into the destination. EndUpload waits for the jobs, uploads each staging texture,
 * records the copies into the cached command buffer, and moves the staging handles to the
 * in-flight list stamped with the current frame. Every array is sized once in Create, so the batch
 * never grows beyond those limits.
 */
using System;
using AOT;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using Unity.Profiling;

namespace Drasario.Graphics
{
    public struct PS5UnityUploadTexture
    {
        // Frames to wait before recycling a staging texture, giving the GPU time to finish reading it.
        private const uint StagingRecycleFrameDelay = 3;

        /// <summary>
        /// Destination texture; its contents change only through the CopyTexture calls recorded in
        /// EndUpload.
        /// </summary>
        public Texture2D texture;

        // Fixed-capacity staging pool + Apply batching.
        TextureCopyPool stagingPool;

        // Fixed-capacity job/copy arrays. Capacity is set at Create time.
        PageCopyJob[] jobs;
        /// <summary>
        /// jobHdls[i] is the scheduled handle of jobs[i]; jobCount counts entries in both arrays.
        /// </summary>
        JobHandle[] jobHdls;
        uint jobCount;

        /// <summary>
        /// One entry per successful AddPage; EndUpload turns each entry into one CopyTexture call.
        /// </summary>
        PendingCopy[] pendingCopies;
        uint pendingCount;

        // Pool handles for staging textures acquired this frame.
        TextureCopyPool.Handle[] usedThisFrame;
        uint usedThisFrameCount;

        // Pool handles awaiting GPU execution, released once recycle frame passes.
        InFlightStaging[] inFlight;
        /// <summary>
        /// inFlight is sized to the pool's capacity, since each entry holds one pool handle.
        /// </summary>
        uint inFlightCount;

        // Monotonically increasing per-BeginUpload call.
        uint frameCounter;

        // CommandBuffer cached from AddPage, needed in EndUpload to record CopyTexture.
        CommandBuffer pendingCmdBuffer;

        /// <summary>
        /// The staging pool holds four times the per-frame page limit, and at least 1. For
        /// jobMaxCount 8, the jobs, handle, pending and per-frame arrays get 8 slots, and the pool
        /// and in-flight list get 32. With jobMaxCount 0 the job array is empty, so AddPage always
        /// returns false.
        /// </summary>
        public static unsafe PS5UnityUploadTexture Create(NativeGraphics.TextureDescription* desc, uint jobMaxCount)
        {
            uint stagingCapacity = jobMaxCount * 4;
            if (stagingCapacity == 0)
                stagingCapacity = 1;

            PS5UnityUploadTexture textureUpload = new PS5UnityUploadTexture()
            {
                texture = new Texture2D((int)(*desc).width, (int)(*desc).height, NativeGraphicsHelper.GetTextureFormat((*desc).format), (int)(*desc).mipCount, UnityEngine.Experimental.Rendering.TextureCreationFlags.DontInitializePixels | UnityEngine.Experimental.Rendering.TextureCreationFlags.DontUploadUponCreate),

                stagingPool = TextureCopyPool.Create((int)stagingCapacity),

                jobs = new PageCopyJob[jobMaxCount],
                jobHdls = new JobHandle[jobMaxCount],
                jobCount = 0,

                pendingCopies = new PendingCopy[jobMaxCount],
                pendingCount = 0,

                usedThisFrame = new TextureCopyPool.Handle[jobMaxCount],
                usedThisFrameCount = 0,

                inFlight = new InFlightStaging[stagingCapacity],
                inFlightCount = 0,

                frameCounter = 0,

                pendingCmdBuffer = null,
            };

            // Uploads the uninitialised destination and drops its CPU copy (makeNoLongerReadable
            // true), since only GPU copies ever write into it.
            textureUpload.texture.Apply(false, true);
            return textureUpload;
        }

        /// <summary>
        /// The pool goes first, then the destination texture is destroyed at once, and the counters
        /// are zeroed so the struct reads as empty.
        /// </summary>
        public static void Dispose(ref PS5UnityUploadTexture textureUpload)
        {
            TextureCopyPool.Dispose(ref textureUpload.stagingPool);

            if (textureUpload.texture != null)
            {
                UnityEngine.Object.DestroyImmediate(textureUpload.texture);
            }
            textureUpload.texture = null;

            textureUpload.jobs = null;
            textureUpload.jobHdls = null;
            textureUpload.jobCount = 0;
            textureUpload.pendingCopies = null;
            textureUpload.pendingCount = 0;
            textureUpload.usedThisFrame = null;
            textureUpload.usedThisFrameCount = 0;
            textureUpload.inFlight = null;
            textureUpload.inFlightCount = 0;
            textureUpload.pendingCmdBuffer = null;
        }

        public static Texture2D GetUnityTexture(in PS5UnityUploadTexture textureUpload)
        {
            return textureUpload.texture;
        }

        /// <summary>
        /// Entries are compacted in place: released ones are skipped, and kept ones slide down to
        /// index `kept`. Unsigned subtraction keeps the age right even when the counter wraps.
        /// </summary>
        public static void BeginUpload(ref PS5UnityUploadTexture textureUpload)
        {
            textureUpload.frameCounter++;

            // Release staging textures whose GPU copy has been submitted long enough ago.
            uint kept = 0;
            for (uint i = 0; i < textureUpload.inFlightCount; ++i)
            {
                InFlightStaging item = textureUpload.inFlight[i];
                // For example, once the counter reaches 5, an entry stamped 2 (age 3) is released,
                // while one stamped 3 (age 2) is kept for a later frame.
                if (textureUpload.frameCounter - item.usedFrame >= StagingRecycleFrameDelay)
                {
                    TextureCopyPool.UnregisterTexture(ref textureUpload.stagingPool, item.handle);
                }
                else
                {
                    textureUpload.inFlight[kept++] = item;
                }
            }
            textureUpload.inFlightCount = kept;

            // Starts the frame with an empty batch; pages added before this call without an
            // EndUpload are dropped.
            textureUpload.jobCount = 0;
            textureUpload.pendingCount = 0;
            textureUpload.usedThisFrameCount = 0;
        }

        /// <summary>
        /// Returns false when the frame's job or copy slots are full, and also, with a logged
        /// error, when the staging pool has no texture. The command buffer is cached on every call,
        /// so EndUpload records all copies into the buffer given to the most recent call.
        /// </summary>
        public static unsafe bool AddPage(ref PS5UnityUploadTexture textureUpload, CommandBuffer cmdBuffer, void* src, uint srcOffset, uint physicalDstX, uint physicalDstY, uint dstMip, uint srcWidth, uint srcHeight, GraphicsFormat srcFormat)
        {
            uint slot = textureUpload.jobCount;
            if (slot >= textureUpload.jobs.Length || textureUpload.pendingCount >= textureUpload.pendingCopies.Length)
                return false;

            textureUpload.pendingCmdBuffer = cmdBuffer;

            // The staging texture gets a full mip count for its size, but only mip 0 is filled and
            // copied.
            uint mipCount = (uint)TextureHelper.GetTextureMipmapsCount((int)srcWidth, (int)srcHeight);
            Texture2D staging;
            TextureCopyPool.Handle handle = TextureCopyPool.RegisterTexture(ref textureUpload.stagingPool, srcWidth, srcHeight, mipCount, srcFormat, out staging);

            if (!TextureCopyPool.Handle.IsValid(in handle))
            {
                Debug.LogError("PS5UnityUploadTexture: staging pool exhausted");
                return false;
            }

            // usedThisFrame has the same length as jobs, and AddPage adds one entry to each per
            // page, so the slot check above bounds both.
            textureUpload.usedThisFrame[textureUpload.usedThisFrameCount++] = handle;

            // The job writes straight into the staging texture's CPU pixel memory for mip 0. Its
            // length fixes byteCount; a 128x128 RGBA8 page copies 65536 bytes from src +
            // srcOffset.
            NativeArray<byte> nativeData = staging.GetPixelData<byte>(mipLevel: 0);

            textureUpload.jobs[slot] = new PageCopyJob
            {
                src = src,
                dst = nativeData.GetUnsafePtr(),
                srcOffset = srcOffset,
                byteCount = (uint)nativeData.Length,
            };

            // The job may run on a worker thread; EndUpload completes it before anything reads the
            // staging texture.
            textureUpload.jobHdls[slot] = textureUpload.jobs[slot].Schedule();
            textureUpload.jobCount++;

            textureUpload.pendingCopies[textureUpload.pendingCount++] = new PendingCopy
            {
                staging = staging,
                srcX = 0,
                srcY = 0,
                width = (int)srcWidth,
                height = (int)srcHeight,
                dstX = (int)physicalDstX,
                dstY = (int)physicalDstY,
                dstMip = (int)dstMip,
            };

            return true;
        }

        /// <summary>
        /// The order matters. Jobs must finish before Apply reads the staging pixels, and Apply
        /// must push them to the GPU before the recorded CopyTexture runs. Nothing is recorded when
        /// no page was added or no command buffer was cached, but the counters are still reset.
        /// </summary>
        public static void EndUpload(ref PS5UnityUploadTexture textureUpload)
        {
            if (textureUpload.jobCount > 0 && textureUpload.pendingCmdBuffer != null)
            {
                for (uint i = 0; i < textureUpload.jobCount; ++i)
                    textureUpload.jobHdls[i].Complete();

                for (uint i = 0; i < textureUpload.usedThisFrameCount; ++i)
                {
                    Texture2D staging = TextureCopyPool.GetTexture(ref textureUpload.stagingPool, textureUpload.usedThisFrame[i]);
                    if (staging != null)
                    {
                        // The staging texture stays readable so that later AddPage calls can write
                        // its pixel data again after the pool hands it out.
                        staging.Apply(updateMipmaps: false, makeNoLongerReadable: false);
                    }
                }

                for (uint i = 0; i < textureUpload.pendingCount; ++i)
                {
                    PendingCopy pending = textureUpload.pendingCopies[i];
                    // Copies element 0, mip 0 of the staging texture into element 0 of the
                    // destination at dstMip and (dstX, dstY).
                    textureUpload.pendingCmdBuffer.CopyTexture(
                        pending.staging, 0, 0,
                        pending.srcX, pending.srcY,
                        pending.width, pending.height,
                        textureUpload.texture, 0, pending.dstMip,
                        pending.dstX, pending.dstY);
                }

                // The copies are only recorded, not executed, so each staging handle is kept until
                // BeginUpload finds it at least StagingRecycleFrameDelay frames old.
                for (uint i = 0; i < textureUpload.usedThisFrameCount; ++i)
                {
                    textureUpload.inFlight[textureUpload.inFlightCount++] = new InFlightStaging
                    {
                        handle = textureUpload.usedThisFrame[i],
                        usedFrame = textureUpload.frameCounter,
                    };
                }
            }

            textureUpload.jobCount = 0;
            textureUpload.pendingCount = 0;
            textureUpload.usedThisFrameCount = 0;
            textureUpload.pendingCmdBuffer = null;
        }

        /// <summary>
        /// Full mip-chain size of the destination. A 256x256 RGBA8 texture with 9 mips gives 262144
        /// + 65536 + ... + 4 = 349524 bytes.
        /// </summary>
        public static uint GetTextureSize(in PS5UnityUploadTexture textureUpload)
        {
            return GraphicsFormatUtility.ComputeMipChainSize(
                textureUpload.texture.width, textureUpload.texture.height,
                textureUpload.texture.graphicsFormat, textureUpload.texture.mipmapCount);
        }

        /// <summary>
        /// Copies byteCount bytes from src + srcOffset to dst. The source must stay alive until the
        /// job completes, and dst is the staging texture's pixel memory.
        /// NativeDisableUnsafePtrRestriction is what allows raw pointers in a job struct.
        /// </summary>
        public struct PageCopyJob : IJob
        {
            [NativeDisableUnsafePtrRestriction]
            [ReadOnly]
            public unsafe void* src;

            [NativeDisableUnsafePtrRestriction]
            public unsafe void* dst;

            public uint srcOffset;
            public uint byteCount;

            public unsafe void Execute()
            {
                UnsafeUtility.MemCpy(dst, (void*)((nuint)src + (nuint)srcOffset), (long)byteCount);
            }
        }

        /// <summary>
        /// Pairs a staging handle with the frame number it was used in; BeginUpload compares that
        /// number with the counter to decide release.
        /// </summary>
        struct InFlightStaging
        {
            public TextureCopyPool.Handle handle;
            public uint usedFrame;
        }

        /// <summary>
        /// One recorded region copy. AddPage always sets srcX and srcY to 0, so the whole staging
        /// mip 0 is copied.
        /// </summary>
        struct PendingCopy
        {
            public Texture2D staging;
            public int srcX;
            public int srcY;
            public int width;
            public int height;
            public int dstX;
            public int dstY;
            public int dstMip;
        }

        private static ProfilerMarker UploadTextureProfileMarker = new ProfilerMarker("PS5UnityUploadTexture.Upload");
    }
}
