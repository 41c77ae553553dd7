/*
 * Builds debug output for the streaming virtual texture system: on-screen draws of each stack's
 * physical textures, text reports of page and GPU memory statistics, and an optional coherency
 * check of indirection data against physical slots. Begin/EndDrawPhysicalTextures register and
 * release persistent draw commands, while Execute draws directly into a command buffer and runs
 * the coherency check when its flag is set. The two Format methods and CheckCoherency share one
 * static StringBuilder. Each clears it first and copies the text out with ToString, so a string
 * already returned is not changed by later calls.
 */
using System.Text;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.StreamingVirtualTextures
{
    public struct StreamingVirtualTextureDebug
    {
        /// <summary>
        /// Scratch buffer shared by every report method, preallocated at 1024 characters so that
        /// building a report does not usually grow it.
        /// </summary>
        private static readonly StringBuilder _reportBuilder = new StringBuilder(1024);

        /// <summary>
        /// Each value is its own bit so that several features can be enabled together, for example
        /// DrawPhysicalTexture | CheckPageCoherency equals 0x09.
        /// </summary>
        [System.Flags]
        public enum StreamingVirtualTextureDebugFlags
        {
            None = 0x00,
            DrawPhysicalTexture = 0x01,
            LogPageStatistics = 0x02,
            LogGPUMemoryStatistics = 0x04,
            // Enable this flag to output page coherency report
            CheckPageCoherency = 0x08,
        }

        /// <summary>
        /// Returns a default, uncreated array when DrawPhysicalTexture is not set, so the result
        /// must only be passed to EndDrawPhysicalTextures, which checks IsCreated. Otherwise it
        /// returns one registered command handle per physical texture.
        /// </summary>
        public static NativeArray<RenderTextureDebug.RenderTextureDebugCommandHandle> BeginDrawPhysicalTextures(ref StreamingVirtualTextureSystem system, StreamingVirtualTextureDebugFlags flags, int drawSize)
        {
            var renderTextureDebugCommandHandles = new NativeArray<RenderTextureDebug.RenderTextureDebugCommandHandle>();

            if ((flags & StreamingVirtualTextureDebugFlags.DrawPhysicalTexture) > 0)
            {
                // A first pass over all stacks gives the exact handle count, so the array can be
                // sized once before any command is added.
                int renderTextureCount = 0;
                for (int i = 0; i < system.stacks.Length; ++i)
                {
                    ref var stack = ref system.physical.stacks[i];
                    renderTextureCount += stack.textures.Length;
                }

                // Uninitialized memory is acceptable because the second loop writes every element,
                // visiting the same stacks and textures in the same order.
                renderTextureDebugCommandHandles = new NativeArray<RenderTextureDebug.RenderTextureDebugCommandHandle>(renderTextureCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
                
                int cmdIndex = 0;
                Vector2Int position = Vector2Int.zero;
                // Textures are laid out as a grid with one row per stack and one column per
                // texture. With drawSize 256, texture 2 of stack 1 lands at (512, 256).
                for (int i = 0; i < system.stacks.Length; ++i)
                {
                    position.x = 0;
                    ref var stack = ref system.physical.stacks[i];
                    for (int j = 0; j < stack.textures.Length; ++j)
                    {
                        renderTextureDebugCommandHandles[cmdIndex++] = RenderTextureDebug.AddDrawCommand(new RenderTargetIdentifier(GraphicsUploadTexture.GetUnityTexture(in stack.textures[j].tex2d)), 0, position, new Vector2Int(drawSize, drawSize));
                        position.x += drawSize;
                    }
                    position.y += drawSize;
                }
            }

            return renderTextureDebugCommandHandles;
        }

        /// <summary>
        /// Releases every handle from BeginDrawPhysicalTextures. An uncreated or empty array does
        /// nothing, so the result of a call made without the draw flag can be passed straight in.
        /// </summary>
        public static void EndDrawPhysicalTextures(in NativeArray<RenderTextureDebug.RenderTextureDebugCommandHandle> commands)
        {
            if (commands.IsCreated && commands.Length > 0)
            {
                for (int i = 0; i < commands.Length; ++i)
                    RenderTextureDebug.ReleaseDrawCommand(commands[i]);
            }
        }

        /// <summary>
        /// Records the same grid layout as BeginDrawPhysicalTextures, but as immediate draws into
        /// cmdBuffer for this frame only, so there are no handles to release.
        /// </summary>
        public static void Execute(ref StreamingVirtualTextureSystem system, CommandBuffer cmdBuffer, StreamingVirtualTextureDebugFlags flags, int drawSize)
        {
            if ((flags & StreamingVirtualTextureDebugFlags.DrawPhysicalTexture) > 0)
            {
                Vector2Int position = Vector2Int.zero;
                for (int i = 0; i < system.stacks.Length; ++i)
                {
                    position.x = 0;
                    ref var stack = ref system.physical.stacks[i];
                    for (int j = 0; j < stack.textures.Length; ++j)
                    {
                        RenderTextureDebug.Draw(cmdBuffer, new RenderTargetIdentifier(GraphicsUploadTexture.GetUnityTexture(in stack.textures[j].tex2d)), 0, position, new Vector2Int(drawSize, drawSize));
                        position.x += drawSize;
                    }
                    position.y += drawSize;
                }
            }

            // The coherency check runs on the CPU against mapped indirection data. Its result goes
            // to LastCoherencyReport instead of being returned.
            if ((flags & StreamingVirtualTextureDebugFlags.CheckPageCoherency) > 0)
            {
                CheckCoherency(ref system);
            }
        }

        /// <summary>
        /// Holds the most recent CheckCoherency output. It keeps this placeholder until the first
        /// check runs.
        /// </summary>
        public static string LastCoherencyReport = "(coherency check not yet run)";

        /// <summary>
        /// Multiply a byte count by one of these to get the larger unit. For example, 1572864 *
        /// BytesToMegabyte = 1.5.
        /// </summary>
        public const float BytesToGigabyte = 1 / (1024.0f * 1024.0f * 1024.0f);
        public const float BytesToMegabyte = 1 / (1024.0f * 1024.0f);
        public const float BytesToKilobyte = 1 / (1024.0f);

        /// <summary>
        /// The asked, in-slot and evicted values are running totals read from the system; the
        /// pending count comes from the request container at call time.
        /// </summary>
        public static string FormatPageStatistics(in StreamingVirtualTextureSystem system)
        {
            uint requestPageCount = ResourceRequestContainer<StreamingVirtualTexturePageRequestContainer.TexturePageRequest>.PendingRequestCount(in system.requestContainer.requests);

            var str = _reportBuilder;
            str.Clear();
            str.Append("Asked : ").Append(system.numberOfTotalAskedPages).Append('\n');
            str.Append("InSlot (Tot) : ").Append(system.numberOfTotalPagesInSlot).Append('\n');
            str.Append("Evicted (Tot) : ").Append(system.numberOfTotalEvictedPage).Append('\n');
            str.Append("Pending : ").Append(requestPageCount).Append('\n');
            // Pages still resident are the pages ever placed in a slot minus the pages ever
            // evicted. For example, 100 placed and 30 evicted gives 70.
            str.Append("InSlot (Cur) : ").Append(system.numberOfTotalPagesInSlot - system.numberOfTotalEvictedPage);
            return str.ToString();
        }

        /// <summary>
        /// Video memory sums the physical textures, the resolved feedback and count buffers, and
        /// the indirection buffers. Shared memory sums the IO texture buffer, the native readback
        /// buffers and the indirection figure. The text is built in the shared builder and returned
        /// as a new string.
        /// </summary>
        public static string FormatGPUMemoryStatistics(in StreamingVirtualTextureSystem system)
        {
            uint physicalTextureMemorySize = 0;
            for (int i = 0; i < system.physical.stacks.Length; ++i)
            {
                ref var stack = ref system.physical.stacks[i];
                for (int j = 0; j < stack.textures.Length; ++j)
                    physicalTextureMemorySize += GraphicsUploadTexture.GetTextureSize(in system.physical.stacks[i].textures[j].tex2d);
            }

            ulong feedbackVideoMemorySize = 0;
            ulong feedbackSharedMemorySize = 0;
            for (uint i = 0; i < system.stacks.Length; ++i)
            {
                ref var feedbackStack = ref system.feedback.stacks[i];
                // Readback buffers are counted as shared memory only when the readbacks use the
                // native path; other readback types add nothing here.
                if (feedbackStack.readbacks.type == NativeFallbackType.Native)
                {
                    for (uint j = 0; j < feedbackStack.readbacks.native.data.buffers.Length; j++)
                        feedbackSharedMemorySize += NativeGraphicsHelper.GetBufferSize(in feedbackStack.readbacks.native.data.buffers[(int)j].readbackBuffer);
                    for (uint j = 0; j < feedbackStack.readbacks.native.count.buffers.Length; j++)
                        feedbackSharedMemorySize += NativeGraphicsHelper.GetBufferSize(in feedbackStack.readbacks.native.count.buffers[(int)j].readbackBuffer);
                }

                // Buffer size is stride times element count. For example, a stride of 4 with 65536
                // entries adds 262144 bytes.
                feedbackVideoMemorySize += (ulong)(feedbackStack.resolvedDataBuffer.unity.stride * feedbackStack.resolvedDataBuffer.unity.count);
                feedbackVideoMemorySize += (ulong)(feedbackStack.countBuffer.unity.stride * feedbackStack.countBuffer.unity.count);
            }

            ulong indirectionSharedMemorySize = 0;
            ulong indirectionVideoMemorySize = 0;
            for (uint i = 0; i < system.stacks.Length; ++i)
            {
                ref var indirectionStack = ref system.indirection.stacks[i];
                indirectionSharedMemorySize += (ulong)(
                    ((GraphicsUploadBuffer.GetVideoGraphicsBuffer(in indirectionStack.buffer).stride) * GraphicsUploadBuffer.GetVideoGraphicsBuffer(in indirectionStack.buffer).count));
                indirectionVideoMemorySize += (ulong)(((GraphicsUploadBuffer.GetVideoGraphicsBuffer(in indirectionStack.buffer)).stride) * GraphicsUploadBuffer.GetVideoGraphicsBuffer(in indirectionStack.buffer).count);
            }

            ulong ioSharedMemorySize = GraphicsTextureBuffer.GetSharedMemorySize(in system.io.textureSharedBuffer);
            ulong totalVideoMemory = physicalTextureMemorySize + feedbackVideoMemorySize + indirectionVideoMemorySize;
            ulong totalSharedMemory = ioSharedMemorySize + feedbackSharedMemorySize + indirectionSharedMemorySize;

            var str = _reportBuilder;
            str.Clear();
            str.Append("VIDEO Physical Texture Memory : ").Append(MemoryToString(physicalTextureMemorySize)).Append('\n');
            str.Append("SHARED IO Memory : ").Append(MemoryToString(ioSharedMemorySize)).Append('\n');
            str.Append("VIDEO Feedback Memory : ").Append(MemoryToString(feedbackVideoMemorySize)).Append('\n');
            str.Append("SHARED/READBACK Feedback Memory : ").Append(MemoryToString(feedbackSharedMemorySize)).Append('\n');
            str.Append("VIDEO Indirection Memory : ").Append(MemoryToString(indirectionVideoMemorySize)).Append('\n');
            str.Append("SHARED/READBACK Indirection Memory : ").Append(MemoryToString(indirectionSharedMemorySize)).Append('\n');
            str.Append("Total VIDEO Memory : ").Append(MemoryToString(totalVideoMemory)).Append('\n');
            str.Append("Total SHARED Memory : ").Append(MemoryToString(totalSharedMemory));
            return str.ToString();
        }

        /// <summary>
        /// Picks the largest unit whose threshold the size strictly exceeds, so exactly 1 GB is
        /// printed in MB. For example, 1572864 bytes is above 1 MB and prints "1.5 MB"; the ###.##
        /// format keeps at most two decimals.
        /// </summary>
        private static string MemoryToString(ulong memorySize)
        {
            if (memorySize > (1024 * 1024 * 1024))
                return string.Format("{0:###.##} GB", (float)(memorySize) * BytesToGigabyte);
            if (memorySize > (1024 * 1024))
                return string.Format("{0:###.##} MB", (float)(memorySize) * BytesToMegabyte);
            return string.Format("{0:###.##} KB", (float)(memorySize) * BytesToKilobyte);
        }

        /// <summary>
        /// Runs three checks per indirection stack: indirection entries against slots, in-use slots
        /// back against their indirection entry, and the mip shadow against the stored indirection
        /// mip. Issue counts are written to LastCoherencyReport, and an empty builder produces the
        /// no-issue message.
        /// </summary>
        private static unsafe void CheckCoherency(ref StreamingVirtualTextureSystem system)
        {
            var str = _reportBuilder;
            str.Clear();

            // With no indirection stacks there is nothing to compare, so the report is set
            // straight to the no-issue message.
            if (system.indirection.stacks == null)
            {
                LastCoherencyReport = "No coherency issues detected this frame.";
                return;
            }

            // If any stack lacks CPU-mapped indirection data, all stacks are mapped here and
            // unmapped again at the end. This leaves the mapping state as it was found.
            bool needToUnmap = false;
            for (uint i = 0; i < system.indirection.stacks.Length; ++i)
            {
                ref var indStack = ref system.indirection.stacks[i];
                if (indStack.mapIndirectionData == null)
                {
                    needToUnmap = true;
                    break;
                }
            }

            if (needToUnmap)
            {
                StreamingVirtualTextureIndirection.MapIndirections(ref system.indirection);
            }

            for (uint i = 0; i < system.indirection.stacks.Length; ++i)
            {
                ref var ind = ref system.indirection.stacks[i];
                var indirectionData = ind.mapIndirectionData;
                if (indirectionData != null)
                {
                    // Counter slots: [0] indirection-to-slot mismatches, [1] slot-to-indirection
                    // mismatches, [2] mip shadow mismatches.
                    uint[] checkResult = new uint[] { 0, 0, 0 };

                    ref var physicalStack = ref system.physical.stacks[i];
                    ref var indDesc = ref ind.bufferDesc;

                    uint invalidMipSettings = 0;
                    // Walks every indirection entry, using the element count of the video buffer
                    // as the number of entries in the mapped data.
                    for (uint j = 0; j < GraphicsUploadBuffer.GetVideoGraphicsBuffer(in ind.buffer).count; ++j)
                    {
                        var pInd = (indirectionData + j);

                        var ptr = ind.mipShadow + j;
                        // The mip shadow is compared before the validity check, so invalid entries
                        // are also counted when their shadow differs.
                        if (*ptr != StreamingVirtualTextureIndirection.IndirectionData.UnpackMip(pInd->slotX_slotY_mip))
                            ++checkResult[2];

                        // Invalid entries have no slot to compare. They are counted as a problem
                        // only when the stack preloads its low-resolution mip.
                        if (!StreamingVirtualTextureIndirection.IndirectionData.IsValid(pInd))
                        {
                            if (system.stacks[(int)i].preloadLowResMip)
                                ++invalidMipSettings;
                            continue;
                        }

                        StreamingVirtualTextureIndirection.IndirectionData.Unpack(pInd, out uint indX, out uint indY, out uint indMip);
                        // Slots are stored row-major. With slotRowCount 16, an entry pointing at x
                        // = 3, y = 2 gives slot index 2 * 16 + 3 = 35.
                        uint slotIndex = indY * (uint)system.physical.stacks[i].slotRowCount + indX;

                        var slot = physicalStack.slots[slotIndex];
                        // A slot owned by another entry is reported only when it is in use
                        // (lastFrameIndex is not uint.MaxValue) and its owner lies in a different
                        // slice or mip. Sharing within the same slice and mip is accepted.
                        if (slot.indirectionHandle.pixelIndex != j)
                        {
                            // The slice is the entry index divided by the pages per mip chain. For
                            // example, with 1365 pages per chain, entry 2800 belongs to slice 2.
                            uint slotIndDataSlice = j / indDesc.pageCountPerTextureMipChain;
                            uint slotSlice = slot.indirectionHandle.pixelIndex / indDesc.pageCountPerTextureMipChain;
                            if (slot.lastFrameIndex != uint.MaxValue && (slotIndDataSlice != slotSlice || indMip != slot.indirectionHandle.mip))
                                ++checkResult[0];
                        }
                    }

                    if (invalidMipSettings > 0)
                        str.Append("Since we have preload low-res mip no indirection should be invalid but we found ").Append(invalidMipSettings).Append(" in stack ").Append(i).Append('\n');

                    // The reverse check skips slots whose lastFrameIndex is 0 or uint.MaxValue.
                    // Every other slot must be pointed back to by its own indirection entry.
                    for (uint j = 0; j < physicalStack.slotMaxCount; ++j)
                    {
                        var slot = physicalStack.slots[j];
                        if (slot.lastFrameIndex == 0 || slot.lastFrameIndex == uint.MaxValue)
                            continue;

                        // Query the indirection value it is pointing to
                        StreamingVirtualTextureIndirection.IndirectionData.Unpack((indirectionData + slot.indirectionHandle.pixelIndex), out uint ptexX, out uint ptexY, out uint mip);
                        if (ptexX != slot.x || ptexY != slot.y)
                            ++checkResult[1];
                    }

                    if (checkResult[0] > 0)
                        str.Append("Found ").Append(checkResult[0]).Append(" indirection incoherency in stack ").Append(i).Append(". Indirection point to a slot that it does not belong to.\n");
                    if (checkResult[1] > 0)
                        str.Append("Found ").Append(checkResult[1]).Append(" slot incoherency in stack ").Append(i).Append(". Slot does not have been update to the correct indirection.\n");
                    if (checkResult[2] > 0)
                        str.Append("Found ").Append(checkResult[2]).Append(" mip shadow incoherency in stack ").Append(i).Append(". Shadow mip does not match the indirection mip.\n");
                }
            }
            
            // Unmaps only when this method did the mapping. UploadType.None means the mapped data
            // is not uploaded back.
            if (needToUnmap)
            {
                StreamingVirtualTextureIndirection.UnmapIndirections(ref system.indirection, null, StreamingVirtualTextureIndirection.UploadType.None);
            }

            // An empty builder means no stack added a message.
            LastCoherencyReport = str.Length == 0 ? "No coherency issues detected this frame." : str.ToString();
        }
    }
}
