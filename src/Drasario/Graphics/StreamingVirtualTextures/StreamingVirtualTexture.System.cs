/*
 * Drives the streaming virtual texture system each frame: feedback becomes page requests, loaded
 * pages are copied into physical textures, and indirection tables are kept pointing at the right
 * mip. ProcessFeedback runs a feedback work between Begin and End, first injecting synthetic
 * low-resolution mip requests, then reading each stack's GPU readback while the frame's request
 * budget allows. RefreshTexturePages maps the indirection, moves finished reads to uploading up to
 * maxCopyPerFrame, waits some frames before updating indirection and freeing each element, then
 * unmaps and advances frameIndex. ReleasePhysicalSlot evicts a page and redirects finer entries to
 * the next coarser mip.
 */
using Drasario.Streaming;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Drasario.Graphics.StreamingVirtualTextures
{
    public partial struct StreamingVirtualTextureSystem
    {
        public const int MaximumTextureStackCount = 8;

        public StreamingVirtualTextureStack[] stacks;
        public GraphicsBuffer constantBuffer;
        /// <summary>
        /// Advanced once at the end of each RefreshTexturePages call; request ages and slot
        /// lastFrameIndex are measured against it in unsigned arithmetic, so wrap-around still
        /// gives correct differences.
        /// </summary>
        public uint frameIndex;
        /// <summary>
        /// Caps how many ready pages RefreshTexturePages moves from Loading to Uploading in one
        /// call; extra ready pages wait for a later call.
        /// </summary>
        public uint maxCopyPerFrame;
        public uint numberOfTotalAskedPages;
        public uint numberOfTotalPagesInSlot;
        public uint numberOfTotalEvictedPage;
        public StreamingVirtualTexturePageIO io;
        public StreamingVirtualTextureFeedback feedback;
        public StreamingVirtualTexturePageRequestContainer requestContainer;
        public StreamingVirtualTextureIndirection indirection;
        public StreamingVirtualTexturePhysical physical;
        public StreamingVirtualTextureProcessFeedbackWork processFeedbackWorks;
        /// <summary>
        /// Drops the stack array, releases the constant buffer and resets frameIndex, then disposes
        /// the sub-parts in a fixed order; the null check and nulling of constantBuffer let a
        /// repeated call skip it.
        /// </summary>
        public static void Dispose(ref StreamingVirtualTextureSystem system)
        {
            system.stacks = null;
            if (system.constantBuffer != null)
            {
                system.constantBuffer.Dispose();
                system.constantBuffer = null;
            }

            system.frameIndex = 0;

            StreamingVirtualTexturePageIO.Dispose(ref system.io);
            StreamingVirtualTextureFeedback.Dispose(ref system.feedback);
            StreamingVirtualTexturePageRequestContainer.Dispose(ref system.requestContainer);
            StreamingVirtualTextureIndirection.Dispose(ref system.indirection);
            StreamingVirtualTexturePhysical.Dispose(ref system.physical);
            StreamingVirtualTextureProcessFeedbackWork.Dispose(ref system.processFeedbackWorks);
        }
        /// <summary>
        /// The loops in this type index stacks and feedback.stacks with the same stackIndex, so
        /// both must exist, be non-empty and have equal length.
        /// </summary>
        public static bool IsValid(in StreamingVirtualTextureSystem system)
        {
            return system.stacks != null && system.stacks.Length > 0 && system.feedback.stacks != null && system.feedback.stacks.Length == system.stacks.Length;
        }
        public static unsafe void PreloadLowResMipTexture(ref StreamingVirtualTextureSystem system)
        {
            // One request budget shared by all stacks; each preloading stack subtracts what it
            // used before the next stack is visited.
            int maximumRequestCount = system.processFeedbackWorks.frameRequestMaxCount;

            for (uint stackIndex = 0; stackIndex < system.stacks.Length; ++stackIndex)
            {
                if (system.stacks[(int)stackIndex].preloadLowResMip)
                {
                    ref StreamingVirtualTextureIndirection.IndirectionStack indirectionStack = ref system.indirection.stacks[(int)stackIndex];
                    uint lowResMipCount = indirectionStack.lowResMipCount;
                    uint slicesPerTexture = indirectionStack.bufferDesc.sliceCount;
                    // Skipped when every slice of the stack is already counted in lowResMipCount
                    // or when the budget is spent.
                    if (lowResMipCount < slicesPerTexture && maximumRequestCount > 0)
                    {
                        // If this frame is expected to exceed the maximum number of virtual texture request, ignore the preloading.
                        uint sliceCount = math.min(slicesPerTexture - lowResMipCount, (uint)maximumRequestCount);

                        uint oldLowResMipCount = lowResMipCount;
                        // Example: 10 slices, 4 already covered, budget 100 gives sliceCount 6
                        // and newLowResMipCount 10, so 6 entries are filled below.
                        uint newLowResMipCount = math.min(oldLowResMipCount + sliceCount, slicesPerTexture);
                        // The mip level used for preloading: with textureMipCount 12 and
                        // remainingMipCount 4 this is mip 8. The same expression at the upload
                        // step picks out these pages.
                        uint mipToLoad = indirectionStack.bufferDesc.textureMipCount - system.stacks[(int)stackIndex].remainingMipCount;

                        // Generate artificial feedback datas.
                        var feedbackDatas = new NativeArray<StreamingVirtualTextureFeedback.FeedbackData>((int)sliceCount, Allocator.Temp, NativeArrayOptions.UninitializedMemory);

                        // newLowResMipCount - oldLowResMipCount entries are written, which is
                        // sliceCount, the array's size.
                        for (uint textureIndex = oldLowResMipCount; textureIndex < newLowResMipCount; ++textureIndex)
                            feedbackDatas[(int)(textureIndex - oldLowResMipCount)] = StreamingVirtualTextureFeedback.FeedbackData.Pack(textureIndex, mipToLoad, 0);

                        // The temp array is disposed right after this call, so the pointer given
                        // here is valid only during it; the readback path passes false as the last
                        // argument where this passes true.
                        StreamingVirtualTextureProcessFeedbackWork.ProcessFeedbackDatas(
                            ref system, 
                            stackIndex, 
                            (StreamingVirtualTextureFeedback.FeedbackData*)NativeArrayUnsafeUtility.GetUnsafePtr(feedbackDatas),
                            sliceCount,
                            true
                        );
                        feedbackDatas.Dispose();
                        // With a budget of 100 and 6 slices requested here, the next stack may
                        // request at most 94.
                        maximumRequestCount -= (int)sliceCount;
                    }
                }
            }
        }
        public static unsafe void ProcessFeedback(ref StreamingVirtualTextureSystem system)
        {
            // Begin opens the frame's work, so every ProcessFeedbackDatas call below, preload
            // included, happens between Begin and End.
            StreamingVirtualTextureProcessFeedbackWork.Begin(
                ref system.processFeedbackWorks,
                ref system.requestContainer.requests,
                ref system.indirection,
                false
            );

            PreloadLowResMipTexture(ref system);

            // Complete runs between the preload and the budget check below; readbacks are only
            // read when the frame's request count is still under its maximum.
            StreamingVirtualTextureProcessFeedbackWork.Complete(ref system.processFeedbackWorks);

            // When the budget is already reached, no readback is opened this frame, so BeginRead
            // and EndRead are skipped for every stack.
            if (system.processFeedbackWorks.frameRequestCount < system.processFeedbackWorks.frameRequestMaxCount)
            {
                for (uint stackIndex = 0; stackIndex < system.stacks.Length; ++stackIndex)
                {
                    if (GraphicsReadbackWithCount<StreamingVirtualTextureFeedback.FeedbackData>.IsValid(in system.feedback.stacks[(int)stackIndex].readbacks))
                    {
                        var feedbackDatas = GraphicsReadbackWithCount<StreamingVirtualTextureFeedback.FeedbackData>.BeginRead(in system.feedback.stacks[(int)stackIndex].readbacks, out var feedbackCount);
                        if (feedbackCount > 0 && feedbackDatas != null)
                        {
                            StreamingVirtualTextureProcessFeedbackWork.ProcessFeedbackDatas(
                                ref system,
                                stackIndex,
                                feedbackDatas,
                                feedbackCount,
                                false
                            );
                        }
                        // EndRead follows every BeginRead, even when the read gave no data or a
                        // zero count.
                        GraphicsReadbackWithCount<StreamingVirtualTextureFeedback.FeedbackData>.EndRead(in system.feedback.stacks[(int)stackIndex].readbacks);
                    }
                }
            }

            StreamingVirtualTextureProcessFeedbackWork.End(ref system.processFeedbackWorks,
                ref system.requestContainer.requests,
                ref system.indirection);
        }
        /// <summary>
        /// A frameIndex of uint.MaxValue marks a request with no age, which is always valid.
        /// Otherwise the request expires after 300 frames, and the unsigned subtraction stays right
        /// across wrap-around: with frameIndex 5 and a request stamped 4294967290 the age is 11.
        /// </summary>
        public static unsafe bool IsRequestStillValid(
            ref StreamingVirtualTextureSystem system,
            ResourceRequestContainer<StreamingVirtualTexturePageRequestContainer.TexturePageRequest>.ResourceRequest* request)
        {
            bool isValid = true;
            if (request->data.frameIndex != uint.MaxValue)
            {
                isValid = system.frameIndex - (request->data.frameIndex) < 300u;

                // The page is not valid anymore, eviction is postponed to be safe with the GPU.
                if (!isValid)
                {
                    // An expired request evicts its page from the indirection and is resolved in
                    // the container before false is returned.
                    StreamingVirtualTextureIndirection.IndirectionStack.EvictPage(
                        ref system.indirection.stacks[(int)request->data.stackIndex],
                        request->data.pixelIndex
                    );

                    ResourceRequestContainer<StreamingVirtualTexturePageRequestContainer.TexturePageRequest>.ResolveRequest(
                        ref system.requestContainer.requests,
                        request
                    );
                }
            }
            return isValid;
        }
        /// <summary>
        /// Everything but the frameIndex increment depends on MapIndirections succeeding; when it
        /// fails no page moves and the frame still advances.
        /// </summary>
        public static unsafe void RefreshTexturePages(ref StreamingVirtualTextureSystem system, CommandBuffer cmdBuffer)
        {
            if (StreamingVirtualTextureIndirection.MapIndirections(ref system.indirection))
            {
                if (system.io.loadingElementCount > 0)
                {
                    uint numberOfBarriers = 0;
                    for (uint streamingStackIndex = 0; streamingStackIndex < system.physical.stacks.Length; ++streamingStackIndex)
                    {
                        ref StreamingVirtualTexturePhysical.PhysicalTextureStack stack = ref system.physical.stacks[(int)streamingStackIndex];

                        // One barrier slot per physical texture across all stacks, indexed by the
                        // post-incremented count, so system.physical.barriers must hold the total
                        // texture count.
                        for (uint textureIndex = 0; textureIndex < stack.textures.Length; ++textureIndex)
                            GraphicsUploadTexture.BeginUpload(ref stack.textures[textureIndex].tex2d, NativeGraphics.ResourceStageFlags.Common, system.physical.barriers, numberOfBarriers++);
                    }

                    if (numberOfBarriers > 0 && NativeFallbackHelper.IsNativeSupported())
                        NativeGraphicsPlugin.ResourceBarrier(cmdBuffer, system.physical.barriers, numberOfBarriers);

                    uint numberOfCopiesThisFrame = 0;
                    var ptr = system.io.elements.memory;
                    // Walks every slot up to the pool's count; the state check skips slots that
                    // are not Loading.
                    for (int iElement = 0; iElement < system.io.elements.allocator.count; ++iElement)
                    {
                        StreamingVirtualTexturePageIO.CopyPageToPhysicalElement* readbackPageElement = ptr + iElement;
                        if (readbackPageElement->state == StreamingVirtualTexturePageIO.CopyPageToPhysicalElementState.Loading)
                        {
                            bool isPageDataAvailable = true;

                            // A page is ready only when every source read has completed; &= keeps
                            // the flag false once any source is pending.
                            for (uint iSource = 0; iSource < readbackPageElement->sourceCount; ++iSource)
                                isPageDataAvailable &= AsyncReadCommandBuffer.IsComplete(readbackPageElement->cmdBuffers + iSource);

                            if (isPageDataAvailable)
                            {
                                // The counter is compared before it increments: with
                                // maxCopyPerFrame 2, the first two ready pages are copied, and the
                                // third sees 2 < 2 fail and stays Loading until a later call.
                                if (numberOfCopiesThisFrame++ < system.maxCopyPerFrame)
                                {
                                    var physicalSlotHandle = (StreamingVirtualTexturePhysical.PhysicalTextureSlot*)readbackPageElement->slotHandle.ptr;
                                    CopyPageToPhysical(ref system, cmdBuffer, readbackPageElement, in readbackPageElement->page, physicalSlotHandle);

                                    for (uint iSource = 0; iSource < readbackPageElement->sourceCount; ++iSource)
                                        AsyncReadCommandBuffer.Clear(readbackPageElement->cmdBuffers + iSource);

                                    readbackPageElement->state = StreamingVirtualTexturePageIO.CopyPageToPhysicalElementState.Uploading;
                                    // uploadingTime now counts the passes the element spends in
                                    // Uploading, starting from this frame.
                                    readbackPageElement->uploadingTime = 0;

                                    --system.io.loadingElementCount;
                                    ++system.io.uploadingElementCount;
                                }
                            }
                        }
                    }

                    // EndUpload reuses the same barrier indices, so the count restarts at 0 and
                    // visits textures in the same order as BeginUpload.
                    numberOfBarriers = 0;
                    for (uint streamingStackIndex = 0; streamingStackIndex < system.physical.stacks.Length; ++streamingStackIndex)
                    {
                        ref StreamingVirtualTexturePhysical.PhysicalTextureStack stack = ref system.physical.stacks[(int)streamingStackIndex];

                        for (uint textureIndex = 0; textureIndex < stack.textures.Length; ++textureIndex)
                            GraphicsUploadTexture.EndUpload(ref stack.textures[textureIndex].tex2d, NativeGraphics.ResourceStageFlags.Common, system.physical.barriers, numberOfBarriers++);
                    }

                    if (numberOfBarriers > 0 && NativeFallbackHelper.IsNativeSupported())
                        NativeGraphicsPlugin.ResourceBarrier(cmdBuffer, system.physical.barriers, numberOfBarriers);
                }
                // This block also sees elements moved to Uploading earlier in the same call, whose
                // first pass starts at uploadingTime 0.
                if (system.io.uploadingElementCount > 0)
                {
                    uint swapChainBufferCount = StreamingVirtualTextureHelper.GetSwapChainBufferCount();
                    var ptr = system.io.elements.memory;
                    // fixed pins the allocator field because Free takes a raw pointer and system
                    // is reached by ref, so it may live in movable managed memory.
                    fixed (GraphicsOffsetAllocator* pTextureAllocator = &system.io.textureAllocator)
                    {
                        for (uint iElement = 0; iElement < system.io.elements.allocator.count; ++iElement)
                        {
                            StreamingVirtualTexturePageIO.CopyPageToPhysicalElement* readbackPageElement = ptr + iElement;
                            if (readbackPageElement->state == StreamingVirtualTexturePageIO.CopyPageToPhysicalElementState.Uploading)
                            {
                                // Compared before incrementing: with a swap chain of 3 buffers the
                                // passes read 0, 1, 2, 3, and only the fourth pass, counting the
                                // one in the frame of the copy, finishes the upload.
                                bool isLastUploadingFrame = readbackPageElement->uploadingTime++ == swapChainBufferCount;

                                if (isLastUploadingFrame)
                                {
                                    var physicalSlotHandle = (StreamingVirtualTexturePhysical.PhysicalTextureSlot*)readbackPageElement->slotHandle.ptr;
                                    // The indirection starts pointing at the new slot only after
                                    // that wait, never in the frame the copy was recorded.
                                    UpdatePageIndirection(ref system, in readbackPageElement->sources, readbackPageElement->sourceCount, in readbackPageElement->page, physicalSlotHandle);
                                }

                                if (isLastUploadingFrame)
                                {
                                    // The pool handle is rebuilt from the loop index, since an
                                    // element's position in memory is its allocation index.
                                    GraphicsIndexAllocator.AllocationHandle allocationHandle = new GraphicsIndexAllocator.AllocationHandle { index = iElement };

                                    readbackPageElement->state = StreamingVirtualTexturePageIO.CopyPageToPhysicalElementState.Available;
                                    readbackPageElement->uploadingTime = 0;

                                    var physicalSlot = (StreamingVirtualTexturePhysical.PhysicalTextureSlot*)readbackPageElement->slotHandle.ptr;
                                    // Preloaded pages, whose mip equals textureMipCount minus
                                    // remainingMipCount, get no stamp; others get frameIndex + 1,
                                    // the value frameIndex takes after the increment at the end of
                                    // this call.
                                    if (readbackPageElement->page.mip != system.indirection.stacks[(int)readbackPageElement->page.stackIndex].bufferDesc.textureMipCount - system.stacks[(int)readbackPageElement->page.stackIndex].remainingMipCount)
                                        physicalSlot->lastFrameIndex = system.frameIndex + 1;
                                    
                                    GraphicsOffsetAllocator.Free(pTextureAllocator, in readbackPageElement->allocation);
                                    GraphicsPoolAllocator<StreamingVirtualTexturePageIO.CopyPageToPhysicalElement>.Free(ref system.io.elements, in allocationHandle);

                                    --system.io.uploadingElementCount;
                                }
                            }
                        }
                    }
                }

                // Unmapping happens only inside the branch where MapIndirections succeeded,
                // keeping the two paired.
                StreamingVirtualTextureIndirection.UnmapIndirections(ref system.indirection, cmdBuffer, StreamingVirtualTextureIndirection.UploadType.PerTexture);
            }

            system.frameIndex++;
        }
        /// <summary>
        /// Evicts the page held in a physical slot and rewrites the indirection entries of its mip
        /// and of every finer mip under its footprint to the next coarser mip's entry.
        /// </summary>
        public static unsafe void ReleasePhysicalSlot(ref StreamingVirtualTextureSystem system, uint stackIndex, StreamingVirtualTexturePhysical.PhysicalTextureSlot* slot)
        {
            StreamingVirtualTexturePhysical.IndirectionHandle indirectionHandle = slot->indirectionHandle;

            ref  StreamingVirtualTextureStack virtualTextureStack = ref system.stacks[(int)stackIndex];
            ref  StreamingVirtualTextureIndirection.IndirectionStack indirectionStack = ref system.indirection.stacks[(int)stackIndex];
            StreamingVirtualTextureIndirection.IndirectionData* indirectionData = indirectionStack.mapIndirectionData;

            // Saves the page datas in the indirection structure.
            StreamingVirtualTextureIndirection.IndirectionStack.EvictPage(ref indirectionStack, indirectionHandle.pixelIndex);
            // Each texture owns a contiguous run of pageCountPerTextureMipChain entries: with 85
            // entries per chain, pixel 200 lies in texture 2.
            uint textureIndex = indirectionHandle.pixelIndex / indirectionStack.bufferDesc.pageCountPerTextureMipChain;
            StreamingVirtualTextureIndirection.AddModifiedTexture(ref system.indirection, stackIndex, textureIndex);

            // Gathers all the informations for fast update.
            uint mipChainOffset = indirectionHandle.pixelIndex - indirectionHandle.pageIndexInMip;
            // Pages per side at this mip: maxTextureSize 1024 at mip 3 is 128 texels, which over a
            // page size of 128 gives 1; a mip smaller than one page gives 0.
            uint pageCountPerSideForMip = (virtualTextureStack.maxTextureSize >> (int)indirectionHandle.mip) / virtualTextureStack.pageSize;
            uint pageIndexMipMapX = pageCountPerSideForMip == 0 ? 0 : (indirectionHandle.pageIndexInMip % pageCountPerSideForMip);
            uint pageIndexMipMapY = pageCountPerSideForMip == 0 ? 0 : (indirectionHandle.pageIndexInMip / pageCountPerSideForMip);

            // Tries saving the result for the update.
            StreamingVirtualTextureIndirection.IndirectionData indirectionCorrection;

            if (pageCountPerSideForMip > 0)
            {
                // With 4 pages per side and the page at (3, 2), the coarser entry is 16 past the
                // mip start plus (1 * 2 + 1), so offset 19.
                uint updatingDataIndex = mipChainOffset +
                    pageCountPerSideForMip * pageCountPerSideForMip + // Skips current mip.
                        ((pageIndexMipMapY / 2) * (pageCountPerSideForMip / 2) + (pageIndexMipMapX / 2)); // Gets the data of the next mip, each pixel is twice as big.

                indirectionCorrection = indirectionData[updatingDataIndex];
            }
            else
            {
                // When this mip is already smaller than one page there is no coarser entry to
                // copy, so Invalid is written instead.
                indirectionCorrection = StreamingVirtualTextureIndirection.IndirectionData.Invalid;
            }

            // mipShadow records which mip each indirection entry currently shows; only entries
            // still showing the evicted mip are rewritten, so finer pages that are still present
            // keep their own data.
            byte* mipShadow = indirectionStack.mipShadow;
            byte mipToCheck = (byte)indirectionHandle.mip;
            byte mipToInsert = (byte)StreamingVirtualTextureIndirection.IndirectionData.UnpackMip(indirectionCorrection.slotX_slotY_mip);

            int sideMipOffset = 0;
            // Walks from the evicted mip down to mip 0, each finer level having twice the pages
            // per side: evicting one page at a mip with 2 per side touches a 2x2 block at the next
            // finer mip and a 4x4 block after that.
            for (int mipBase = (int)indirectionHandle.mip; mipBase >= 0; --mipBase)
            {
                uint currentSize = 1u << sideMipOffset;
                uint inMipMapX = pageIndexMipMapX << sideMipOffset;
                uint inMipMapY = pageIndexMipMapY << sideMipOffset;

                for (uint y = 0; y < currentSize; ++y)
                {
                    for (uint x = 0; x < currentSize; ++x)
                    {
                        uint updatingDataIndex = (inMipMapY + y) * pageCountPerSideForMip + (inMipMapX + x);
                        uint updatingIndirectionIndex = mipChainOffset + updatingDataIndex;

                        if (mipShadow[updatingIndirectionIndex] == mipToCheck)
                        {
                            indirectionData[updatingIndirectionIndex] = indirectionCorrection;
                            mipShadow[updatingIndirectionIndex] = mipToInsert;
                        }
                    }
                }

                // A side of 0 becomes 1 rather than doubling, and sideMipOffset grows only once
                // the side exceeds 1, so a mip smaller than one page maps to a single entry.
                // Subtracting the finer mip's entry count steps backward, since finer mips precede
                // coarser ones in the chain.
                pageCountPerSideForMip = pageCountPerSideForMip == 0 ? 1 : (pageCountPerSideForMip << 1);
                mipChainOffset -= pageCountPerSideForMip * pageCountPerSideForMip;
                sideMipOffset = pageCountPerSideForMip == 1 ? sideMipOffset : sideMipOffset + 1;
            }
        }
        /// <summary>
        /// The pool's free count, i.e. how many more page copy elements can be taken before the
        /// pool is full.
        /// </summary>
        public static uint GetFreeCopyPageElementCount(in StreamingVirtualTextureSystem system)
        {
            return system.io.elements.allocator.freeCount;
        }
        /// <summary>
        /// Describes a square, single-slice 2D page texture with one mip, converting the Unity
        /// GraphicsFormat to the native texture format.
        /// </summary>
        public static NativeGraphics.TextureDescription GetPageDescription(uint size, GraphicsFormat format)
        {
            return new NativeGraphics.TextureDescription
            {
                width = size,
                height = size,
                format = NativeGraphicsHelper.GetTextureFormat(format),
                mipCount = 1,
                clear = new NativeGraphics.ClearDescription(),
                depthOrSlice = 1,
                dimension = NativeGraphics.TextureDimension.Tex2D,
                flags = NativeGraphics.TextureFlags.UseMips,
                resourceFlags = NativeGraphics.ResourceFlags.None
            };
        }
    }
}
