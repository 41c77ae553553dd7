/*
 * Builds the streaming virtual texture system and moves one requested page from file into a
 * physical slot and then into the indirection. Create sizes each stack's indirection from the
 * textures given to it, marks every entry unmapped, sends that to the GPU, and then builds the
 * stack constants and the IO, feedback, request, physical and work parts. RegisterTexturePage
 * reserves a slot and staging memory and schedules the asynchronous reads for one request. Later,
 * CopyPageToPhysical records copies of the staged bytes into each physical atlas, and
 * UpdatePageIndirection writes the slot into the mapped indirection data. All three walk the
 * sources in the same order and advance by the same aligned page size, so their staging offsets
 * line up.
 */
using Drasario.Streaming;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.StreamingVirtualTextures
{
    public partial struct StreamingVirtualTextureSystem
    {
        /// <summary>
        /// Builds every stack from its description and the textures given to it. Each material
        /// set of a stack is one slice of the stack's indirection: the slice holds one texture per
        /// physical texture of the stack, at firstTextureIndex + slice * textureCount + index.
        /// Every indirection entry starts unmapped (invalid, mip shadow 0xFF).
        /// </summary>
        public static unsafe StreamingVirtualTextureSystem Create(in StreamingVirtualTextureSettings settings, in StreamingVirtualTextureStackDescription[] stackDescs, in StreamingVirtualTextureIndirection.TextureDescription[] textureDescs)
        {
            uint stackCount = (uint)stackDescs.Length;
            var system = new StreamingVirtualTextureSystem
            {
                stacks = new StreamingVirtualTextureStack[stackCount],
                frameIndex = 0,
                maxCopyPerFrame = settings.maxCopyPerFrame,
                indirection = new StreamingVirtualTextureIndirection
                {
                    stacks = new StreamingVirtualTextureIndirection.IndirectionStack[stackCount],
                    textureIndices = new uint[textureDescs.Length],
                },
            };

            var constants = new StreamingVirtualTextureStackConstantBuffer[stackCount];
            uint textureTotalCount = 0;
            // Starts at 1 so the page IO is sized for at least one texture, even when every stack
            // lists none.
            uint maxTextureCountPerStack = 1;
            for (uint s = 0; s < stackCount; ++s)
            {
                var desc = stackDescs[s];
                // Starts at the page size so the indirection is at least one entry wide; a
                // 3000x1000 texture raises it to NextPowerOfTwo(3000) = 4096.
                uint maxTextureSize = desc.pageSize;
                uint sliceCount = 0;
                foreach (var texture in textureDescs)
                {
                    if (texture.stackIndex != s)
                        continue;
                    maxTextureSize = math.max(maxTextureSize, (uint)Mathf.NextPowerOfTwo(Mathf.Max(texture.width, texture.height)));
                    // The slice count is the highest material set index plus one, so a gap in the
                    // indices still gets an empty slice. A stack with no textures gets 0 slices.
                    sliceCount = math.max(sliceCount, texture.materialSetIndex + 1);
                }

                // Pages per side at mip 0; for example 4096 / 128 gives a 32x32 grid.
                uint indirectionSize = maxTextureSize / desc.pageSize;
                uint textureCount = (uint)desc.textures.Length;
                maxTextureCountPerStack = math.max(maxTextureCountPerStack, textureCount);

                ref var stack = ref system.stacks[s];
                stack.pageSize = desc.pageSize;
                stack.border = desc.border;
                stack.maxTextureSize = maxTextureSize;
                stack.remainingMipCount = StreamingVirtualTextureHelper.GetMipCount(desc.pageSize);
                stack.preloadLowResMip = desc.preloadLowResMip;
                stack.loadOnlyAskedMip = desc.loadOnlyAskedMip;
                uint indirectionMipCount = StreamingVirtualTextureHelper.GetMipCount(indirectionSize);
                // The loop stops at 32 levels, which bounds the writes into mipOffsets.values
                // whatever the indirection's mip count is.
                for (uint mip = 0; mip < indirectionMipCount && mip < 32; ++mip)
                    stack.mipOffsets.values[mip] = StreamingVirtualTextureHelper.GetMipTexelOffset(indirectionSize, mip);

                var bufferDesc = new StreamingVirtualTextureIndirection.IndirectionTextureBufferDescription
                {
                    textureSize = maxTextureSize,
                    textureMipCount = StreamingVirtualTextureHelper.GetMipCount(maxTextureSize),
                    indirectionSize = indirectionSize,
                    pageCountPerTextureMipChain = StreamingVirtualTextureHelper.GetMipChainTexelCount(indirectionSize),
                    textureCount = textureCount,
                    sliceCount = sliceCount,
                    firstTextureIndex = textureTotalCount,
                };
                // Stacks take consecutive ranges of the shared texture table: a stack with 3
                // textures and 2 slices takes 6 entries that start at the running total.
                textureTotalCount += textureCount * sliceCount;

                // There is one indirection entry for each page of each mip of each slice, and at
                // least 1, so no buffer is created empty.
                uint pixelCount = math.max(1u, bufferDesc.pageCountPerTextureMipChain * sliceCount);
                ref var indirectionStack = ref system.indirection.stacks[s];
                indirectionStack.name = desc.name;
                indirectionStack.propertyNameID = Shader.PropertyToID(desc.name);
                indirectionStack.sizePropertyNameID = Shader.PropertyToID(desc.name + "_Size");
                indirectionStack.mipBiasPropertyNameID = Shader.PropertyToID(desc.name + "_MipBias");
                // One bit per entry, rounded up to whole 32-bit words: 100 entries need (100 + 31)
                // >> 5 = 4 words.
                indirectionStack.stateBitfield = new StreamingVirtualTextureIndirection.BoolArray32[(pixelCount + 31) >> 5];
                indirectionStack.bufferDesc = bufferDesc;
                indirectionStack.buffer = GraphicsUploadBuffer.Create(pixelCount, (uint)UnsafeUtility.SizeOf<StreamingVirtualTextureIndirection.IndirectionData>());
                // mipShadow is a CPU copy of the mip that each entry maps. UpdatePageIndirection
                // tests it to decide whether an entry may be overwritten.
                indirectionStack.mipShadow = GraphicsUnsafeUtility.Malloc<byte>(pixelCount, Allocator.Persistent);
                // Filling it with MaxMipValue marks every entry unmapped, so any real mip passes
                // the >= test in UpdatePageIndirection.
                UnsafeUtility.MemSet(indirectionStack.mipShadow, (byte)StreamingVirtualTextureIndirection.IndirectionData.MaxMipValue, pixelCount);
                indirectionStack.lowResMipCount = 0;
                indirectionStack.mipBias = desc.mipBias;
                // Tracking of modified slices is sized to at least one slice, even for a stack
                // without textures.
                indirectionStack.frameModifiedTextureBitfield = StreamingVirtualTextureIndirection.BitfieldArray.Create(math.max(1u, sliceCount));
                indirectionStack.frameModifiedTextureCount = 0;
                indirectionStack.frameModifiedTextureIndices = new uint[math.max(1u, sliceCount)];

                // The entries are filled while the buffer is mapped and unmapped before the upload
                // below copies them to video memory.
                var data = GraphicsUploadBuffer.Map<StreamingVirtualTextureIndirection.IndirectionData>(in indirectionStack.buffer);
                for (uint i = 0; i < pixelCount; ++i)
                    data[i] = StreamingVirtualTextureIndirection.IndirectionData.Invalid;
                GraphicsUploadBuffer.Unmap<StreamingVirtualTextureIndirection.IndirectionData>(in indirectionStack.buffer);

                // Dividing by a float keeps these UV terms fractional; for example, a border of 4
                // over a 4096 atlas gives about 0.00098.
                float physicalTextureSize = desc.physicalTextureSize;
                constants[s] = new StreamingVirtualTextureStackConstantBuffer
                {
                    pageSize = desc.pageSize,
                    remainingMipCount = stack.remainingMipCount,
                    anisoLog2 = math.log2(math.max(1u, desc.anisoLevel)),
                    physicalPageTiling = StreamingVirtualTextureHelper.GetPageSize(desc.pageSize, desc.border) / physicalTextureSize,
                    physicalPageOffset = desc.border / physicalTextureSize,
                    physicalPageUVSize = desc.pageSize / physicalTextureSize,
                    mipOffsets = StreamingVirtualTextureMipOffsets.Copy(stack.mipOffsets),
                };
            }

            // Every table entry starts invalid; entries for slices with no texture stay that way.
            system.indirection.textures = new GraphicsBindlessTextureDescription[textureTotalCount];
            for (uint i = 0; i < textureTotalCount; ++i)
                system.indirection.textures[i] = new GraphicsBindlessTextureDescription { handle = GraphicsBindlessTextureHandle.Invalid, texture = GraphicsBindlessTexture.Invalid };

            for (int i = 0; i < textureDescs.Length; ++i)
            {
                var texture = textureDescs[i];
                var bufferDesc = system.indirection.stacks[texture.stackIndex].bufferDesc;
                // Example: with firstTextureIndex 6, textureCount 3, material set 1 and array
                // index 2, the index is 6 + 3 + 2 = 11. A later description for the same place
                // overwrites an earlier one.
                uint index = bufferDesc.firstTextureIndex + texture.materialSetIndex * bufferDesc.textureCount + texture.arrayIndex;
                system.indirection.textures[index] = new GraphicsBindlessTextureDescription
                {
                    guid = texture.guid,
                    handle = texture.handle,
                    texture = GraphicsBindlessTexture.Pack(texture.arrayIndex, texture.stackIndex, (int)texture.materialSetIndex),
                };
                // Keeps, for each input description in order, where it landed in the table.
                system.indirection.textureIndices[i] = index;
            }

            // The unmapped entries reach the GPU before the first page.
            var cmdBuffer = new CommandBuffer { name = "SVT Indirection Init" };
            for (uint s = 0; s < stackCount; ++s)
                GraphicsUploadBuffer.CopyToVideo(in system.indirection.stacks[s].buffer, cmdBuffer);
            UnityEngine.Graphics.ExecuteCommandBuffer(cmdBuffer);
            cmdBuffer.Release();

            // At least one element, so the structured buffer has a valid count even with zero
            // stacks.
            system.constantBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, (int)math.max(1u, stackCount), UnsafeUtility.SizeOf<StreamingVirtualTextureStackConstantBuffer>());
            system.constantBuffer.name = "SVT.StackConstants";
            system.constantBuffer.SetData(constants);

            // The IO is created from the finished stacks array, so this call must follow the loop
            // that fills it.
            system.io = StreamingVirtualTexturePageIO.Create(in system.stacks, settings.uploadMemorySize, settings.maxConcurrentUploadCount, maxTextureCountPerStack);
            system.feedback = StreamingVirtualTextureFeedback.Create(stackDescs, settings.feedbackResolutionFactor, settings.maxFeedbackPerFrame, settings.clearBufferShader, settings.resolveFeedbackShader);
            system.requestContainer = StreamingVirtualTexturePageRequestContainer.Create(math.max(1u, settings.maxFeedbackPerFrame));
            system.physical = StreamingVirtualTexturePhysical.Create(in stackDescs, settings.frameCountThreshold, settings.maxConcurrentUploadCount);
            system.processFeedbackWorks = StreamingVirtualTextureProcessFeedbackWork.Create(math.max(1u, settings.maxFeedbackPerFrame), stackCount);

            return system;
        }

        /// <summary>
        /// Starts loading the page of a request into a physical slot: the least important slot of
        /// the stack is taken (its page evicted) unless it was seen within the last
        /// frameCountThreshold frames, and one read per texture of the file cache fills the
        /// staging memory. The slot stays reserved until the page is published. False, with
        /// nothing changed, when no copy element, staging memory or slot is free.
        /// </summary>
        public static unsafe bool RegisterTexturePage(ref StreamingVirtualTextureSystem system, in StreamingVirtualTexturePageRequestContainer.TexturePageRequest request)
        {
            uint fileCount = system.io.fileCache.count;
            // A page needs at least one file to read and a free copy element. Without them the
            // method returns false before anything changes.
            if (fileCount == 0 || !GraphicsPoolAllocator<StreamingVirtualTexturePageIO.CopyPageToPhysicalElement>.HasSpace(in system.io.elements))
                return false;

            ref var stack = ref system.stacks[request.stackIndex];
            ref var physicalStack = ref system.physical.stacks[request.stackIndex];
            // Every slot is already used or reserved in this pass, so there is no candidate.
            if (physicalStack.sortedSlotUsedCount >= physicalStack.slotMaxCount)
                return false;

            // Slots taken in a pass are counted from the end of sortedSlots, so the next candidate
            // is at slotMaxCount - 1 - sortedSlotUsedCount; with 64 slots and 5 used, that is
            // entry 58.
            var slot = physicalStack.slots + physicalStack.sortedSlots[physicalStack.slotMaxCount - 1 - physicalStack.sortedSlotUsedCount].index;
            // A reserved slot is still loading. A used slot is kept while lastFrameIndex +
            // threshold > frameIndex + FrameIndexOffset; with a threshold of 8, a slot stamped 100
            // stays protected until the right side reaches 108.
            if (slot->lastFrameIndex == StreamingVirtualTexturePhysical.PhysicalTextureSlot.ReservedFrameIndex
                || (slot->lastFrameIndex != StreamingVirtualTexturePhysical.PhysicalTextureSlot.UnusedFrameIndex
                    && slot->lastFrameIndex + system.physical.frameCountThreshold > system.frameIndex + StreamingVirtualTexturePhysical.PhysicalTextureSlot.FrameIndexOffset))
                return false;

            // The staging size is the sum of the aligned page sizes of every file's texture. The
            // fill loop below and CopyPageToPhysical advance by the same amounts.
            uint stagingSize = 0;
            for (uint i = 0; i < fileCount; ++i)
            {
                GraphicsBindlessTexture.Unpack(system.io.fileCache.files[i].texture, out uint physicalTextureIndex, out _, out _);
                stagingSize += StreamingVirtualTextureHelper.Align(physicalStack.textures[physicalTextureIndex].pageSizeInBytes, system.io.sharedBufferAlignment);
            }

            GraphicsOffsetAllocator.AllocationHandle allocation;
            fixed (GraphicsOffsetAllocator* textureAllocator = &system.io.textureAllocator)
            {
                allocation = GraphicsOffsetAllocator.Allocate(textureAllocator, stagingSize);
            }
            // An offset of uint.MaxValue means the allocation failed. The method returns before
            // the slot or any counter is touched, so the caller can retry later.
            if (allocation.offset == uint.MaxValue)
                return false;

            // All failure checks are done at this point; the slot is now consumed for this pass.
            ++physicalStack.sortedSlotUsedCount;
            if (slot->lastFrameIndex != StreamingVirtualTexturePhysical.PhysicalTextureSlot.UnusedFrameIndex)
            {
                // The slot still held an older page, which is released before the slot is reused.
                ReleasePhysicalSlot(ref system, request.stackIndex, slot);
                ++system.numberOfTotalEvictedPage;
            }

            var indirectionDesc = system.indirection.stacks[request.stackIndex].bufferDesc;
            uint mipTexelOffset = StreamingVirtualTextureHelper.GetMipTexelOffset(indirectionDesc.indirectionSize, request.mip);
            slot->indirectionHandle = new StreamingVirtualTexturePhysical.IndirectionHandle
            {
                pixelIndex = request.pixelIndex,
                mip = request.mip,
                pageIndexInMip = request.pixelIndex % indirectionDesc.pageCountPerTextureMipChain - mipTexelOffset,
            };
            // Marking the slot reserved makes the check above skip it until the page is published.
            slot->lastFrameIndex = StreamingVirtualTexturePhysical.PhysicalTextureSlot.ReservedFrameIndex;

            GraphicsPoolAllocator<StreamingVirtualTexturePageIO.CopyPageToPhysicalElement>.Allocate(ref system.io.elements, out var element);
            uint destOffset = allocation.offset;
            for (uint i = 0; i < fileCount; ++i)
            {
                var file = system.io.fileCache.files[i];
                GraphicsBindlessTexture.Unpack(file.texture, out uint physicalTextureIndex, out _, out _);

                // A texture smaller than the stack's largest starts its mips further down.
                uint mipDelta = (uint)math.max(0, (int)StreamingVirtualTextureHelper.GetMipCount(stack.maxTextureSize) - (int)file.mipmapCount);
                // Request mip 5 then reads source mip 3 with no shift, while request mip 1 reads
                // source mip 0.
                uint sourceMip = request.mip > mipDelta ? request.mip - mipDelta : 0;
                // For request mip 1 the shift is 1, so the page offsets are halved to land inside
                // the smaller texture.
                uint shift = request.mip > mipDelta ? 0 : mipDelta - request.mip;

                // The file is opened on demand, and the reads below are submitted on the same
                // handle.
                if (AsyncFileHandle.IsClosed(in file.handle.asyncHandle))
                    AsyncFileHandle.ScheduleOpenFile(ref file.handle.asyncHandle, file.handle.path, DrasarioAsyncReadManager.ThreadIndex.AutoAssign);

                ref var cmdBuffer = ref element->cmdBuffers[i];
                StreamingVirtualTexturePageIO.ComputePageReadCommands(ref cmdBuffer, file.offset, (byte*)system.io.textureCPUMemory, destOffset,
                    stack.pageSize, stack.border, file.format, file.width, sourceMip, request.offsetX >> (int)shift, request.offsetY >> (int)shift);
                AsyncReadCommandBuffer.Submit(ref cmdBuffer, ref file.handle.asyncHandle, false);

                element->sources[i] = new StreamingVirtualTexturePageIO.CopyPageSourceTexture
                {
                    texture = file.texture,
                    format = file.format,
                    width = file.width,
                    height = file.height,
                };
                // This uses the same aligned step as the staging size sum, so each texture's bytes
                // stay in their own part of the allocation.
                destOffset += StreamingVirtualTextureHelper.Align(physicalStack.textures[physicalTextureIndex].pageSizeInBytes, system.io.sharedBufferAlignment);
            }

            // The element enters the loading state with its allocation, sources, page and slot
            // recorded so it can be completed later.
            element->state = StreamingVirtualTexturePageIO.CopyPageToPhysicalElementState.Loading;
            element->uploadingTime = 0;
            element->allocation = allocation;
            element->sourceCount = fileCount;
            element->page = new StreamingVirtualTexturePageIO.CopyPageDescription { stackIndex = request.stackIndex, mip = request.mip, offsetX = request.offsetX, offsetY = request.offsetY };
            element->slotHandle = new StreamingVirtualTexturePageIO.CopyPageToPhysicalSlotHandle { ptr = slot };
            ++system.io.loadingElementCount;
            ++system.numberOfTotalPagesInSlot;
            return true;
        }

        /// <summary>
        /// Copies each texture's staged page (with its border) into the slot's place in that
        /// texture's physical atlas.
        /// </summary>
        private static unsafe void CopyPageToPhysical(ref StreamingVirtualTextureSystem system, CommandBuffer cmdBuffer,
            StreamingVirtualTexturePageIO.CopyPageToPhysicalElement* element, in StreamingVirtualTexturePageIO.CopyPageDescription page,
            StreamingVirtualTexturePhysical.PhysicalTextureSlot* slot)
        {
            ref var stack = ref system.stacks[page.stackIndex];
            ref var physicalStack = ref system.physical.stacks[page.stackIndex];
            // This is the page size with its border, that is, the stride of one slot in the atlas;
            // slot->x * pageSize gives the slot's texel origin.
            uint pageSize = StreamingVirtualTextureHelper.GetPageSize(stack.pageSize, stack.border);

            uint offset = element->allocation.offset;
            for (uint i = 0; i < element->sourceCount; ++i)
            {
                var source = element->sources[i];
                GraphicsBindlessTexture.Unpack(source.texture, out uint physicalTextureIndex, out _, out _);
                ref var physicalTexture = ref physicalStack.textures[physicalTextureIndex];

                var pageDesc = GetPageDescription(pageSize, source.format);
                // The staged bytes at this offset in CPU memory go into the shared buffer at the
                // same offset and are then copied into the atlas at the slot.
                GraphicsTextureBuffer.UploadTextureData(ref system.io.textureSharedBuffer, offset, &pageDesc, 0, 1, (byte*)system.io.textureCPUMemory + offset);
                GraphicsTextureBuffer.CopyBufferToTexture(cmdBuffer, ref system.io.textureSharedBuffer, offset, &pageDesc, ref physicalTexture.tex2d,
                    0, 0, slot->x * pageSize, slot->y * pageSize, 0);

                // This matches the step in RegisterTexturePage, so each source reads the bytes
                // staged for it.
                offset += StreamingVirtualTextureHelper.Align(physicalTexture.pageSizeInBytes, system.io.sharedBufferAlignment);
            }
        }

        /// <summary>
        /// Points the page's indirection entry, and every finer entry it covers that resolves to
        /// a coarser mip (or none), at the slot; the slice is uploaded with the next unmap.
        /// </summary>
        private static unsafe void UpdatePageIndirection(ref StreamingVirtualTextureSystem system,
            in StreamingVirtualTexturePageIO.CopyPageSourceTexture* sources, uint sourceCount,
            in StreamingVirtualTexturePageIO.CopyPageDescription page, StreamingVirtualTexturePhysical.PhysicalTextureSlot* slot)
        {
            ref var indirectionStack = ref system.indirection.stacks[page.stackIndex];
            var indirectionData = indirectionStack.mapIndirectionData;
            byte* mipShadow = indirectionStack.mipShadow;
            var handle = slot->indirectionHandle;
            uint indirectionSize = indirectionStack.bufferDesc.indirectionSize;

            // This recovers where the slice's mip chain starts, by removing the in-mip index and
            // the mip offset from the stored pixel index.
            uint sliceOffset = handle.pixelIndex - handle.pageIndexInMip - StreamingVirtualTextureHelper.GetMipTexelOffset(indirectionSize, handle.mip);
            // The grid side at the page's mip is at least 1, so coarse mips of small grids don't
            // collapse to 0.
            uint sideAtMip = math.max(1u, indirectionSize >> (int)handle.mip);
            uint pageX = handle.pageIndexInMip % sideAtMip;
            uint pageY = handle.pageIndexInMip / sideAtMip;

            var data = StreamingVirtualTextureIndirection.IndirectionData.Pack(slot->x, slot->y, handle.mip);
            // Each finer level covers a 2^levelShift square. For example, a page at mip 2 with
            // pageX 3 covers x 12 to 15, a 4x4 block, at mip 0.
            for (int mip = (int)handle.mip; mip >= 0; --mip)
            {
                int levelShift = (int)handle.mip - mip;
                uint side = math.max(1u, indirectionSize >> mip);
                uint size = 1u << levelShift;
                uint mipOffset = sliceOffset + StreamingVirtualTextureHelper.GetMipTexelOffset(indirectionSize, (uint)mip);
                for (uint y = 0; y < size; ++y)
                {
                    for (uint x = 0; x < size; ++x)
                    {
                        uint index = mipOffset + ((pageY << levelShift) + y) * side + (pageX << levelShift) + x;
                        // An entry is overwritten only when it is unmapped or maps this mip or a
                        // coarser one, so finer pages already in place keep their entries.
                        if (mipShadow[index] >= handle.mip)
                        {
                            indirectionData[index] = data;
                            mipShadow[index] = (byte)handle.mip;
                        }
                    }
                }
            }

            // The slice index is pixelIndex divided by the entries per chain; marking that slice
            // queues it for the next upload.
            StreamingVirtualTextureIndirection.AddModifiedTexture(ref system.indirection, page.stackIndex, handle.pixelIndex / indirectionStack.bufferDesc.pageCountPerTextureMipChain);
        }
    }
}
