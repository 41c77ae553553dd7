/*
 * Turns GPU feedback entries, each a packed slice, mip and page index, into page load requests,
 * and marks the physical slots of already mapped pages as recently seen. A frame runs Begin, then
 * ProcessFeedbackDatas once per feedback batch, then End, which also waits on the jobs. Begin maps
 * every stack's indirection data and, outside main-thread mode, reserves every free request of the
 * container up front. Parallel work items claim those reserved requests through an atomic counter,
 * and End hands back the unclaimed ones before unmapping. In main-thread mode,
 * ProcessFeedbackDatasSingle launches requests straight into the container instead.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;

using static Drasario.Graphics.StreamingVirtualTextures.StreamingVirtualTexturePhysical;
using static Drasario.Graphics.StreamingVirtualTextures.StreamingVirtualTexturePhysical.PhysicalTextureSlot;
using static Drasario.Graphics.StreamingVirtualTextures.StreamingVirtualTextureIndirection;
using static Drasario.Graphics.StreamingVirtualTextures.StreamingVirtualTextureFeedback;
using Unity.Profiling.LowLevel.Unsafe;


namespace Drasario.Graphics.StreamingVirtualTextures
{
    [BurstCompile]
    public partial struct StreamingVirtualTextureProcessFeedbackWork
    {
        /// <summary>
        /// Advanced with Interlocked.Increment by every claim, including failed ones, so it can end
        /// a frame above frameRequestMaxCount. Each reader compares it against the maximum.
        /// </summary>
        public int frameRequestCount;
        public int frameRequestMaxCount;
        /// <summary>
        /// Handles of the requests reserved in Begin. Create sizes this array to count, and Begin
        /// fills as many entries as the container reports free, so that free count must not exceed
        /// count.
        /// </summary>
        public unsafe ResourceRequestContainer<StreamingVirtualTexturePageRequestContainer.TexturePageRequest>.ResourceRequest** requests;

        /// <summary>
        /// Incremented for every batch, even one that gets no job, so it can pass frameJobMaxCount
        /// (twice the stack count). Complete clamps it with min.
        /// </summary>
        public uint frameJobCount;
        public uint frameJobMaxCount;
        public unsafe JobHandle* jobs;

        public uint stackCount;
        /// <summary>
        /// One counter per stack, cleared in Begin and added to that stack's lowResMipCount in End.
        /// </summary>
        public unsafe uint* lowResRequestCount;
        /// <summary>
        /// Per-stack pointers to the mapped indirection data. They are valid from Begin until End,
        /// which nulls them before unmapping.
        /// </summary>
        public unsafe IndirectionData** mappedData;
        public bool useMainThreadOnly;


        /// <summary>
        /// Compiles ProcessFeedbackDataMulti into a Burst function pointer on first use and caches
        /// it in Pointer. The compile sits in a [BurstDiscard] method, which Burst removes from
        /// Burst-compiled callers. So GetFunctionPointer yields IntPtr.Zero there, and the compiled
        /// pointer only when called from managed code.
        /// </summary>
        internal static class ProcessFeedbackDataMultiFunction
        {
            static IntPtr Pointer;


            [BurstDiscard]
            static unsafe void GetFunctionPointerDiscard(ref IntPtr ptr)
            {
                if(Pointer == IntPtr.Zero)
                {
                    // Compiled only while Pointer is still zero; later calls return the cached
                    // value.
                    Pointer = BurstCompiler.CompileFunctionPointer<ProcessFeedbackDataMultiHandler>(ProcessFeedbackDataMulti).Value;
                }
                ptr = Pointer;
            }


            static IntPtr GetFunctionPointer()
            {
                IntPtr ptr = IntPtr.Zero;
                GetFunctionPointerDiscard(ref ptr);
                return ptr;
            }
        }


        static ProfilerMarker ProcessFeedbackProfiling = new ProfilerMarker("SVTSystem.ProcessFeedback");


        /// <summary>
        /// count sizes the reserved request array. jobs gets two handles per stack, so up to two
        /// batches per stack can be scheduled in one frame before further batches are dropped.
        /// </summary>
        public static unsafe StreamingVirtualTextureProcessFeedbackWork Create(uint count, uint stackCount)
        {
            StreamingVirtualTextureProcessFeedbackWork works = new StreamingVirtualTextureProcessFeedbackWork
            {
                frameRequestCount = 0,
                frameRequestMaxCount = (int)count,
                requests = GraphicsUnsafeUtility.MallocPtr<ResourceRequestContainer<StreamingVirtualTexturePageRequestContainer.TexturePageRequest>.ResourceRequest>(count, Allocator.Persistent),

                frameJobCount = 0,
                frameJobMaxCount = stackCount * 2,
                jobs = GraphicsUnsafeUtility.Malloc<JobHandle>(stackCount * 2, Allocator.Persistent),

                stackCount = stackCount,

                lowResRequestCount = GraphicsUnsafeUtility.Malloc<uint>(stackCount, Allocator.Persistent),

                mappedData = GraphicsUnsafeUtility.MallocPtr<IndirectionData>(stackCount, Allocator.Persistent),
            };
            return works;
        }


        /// <summary>
        /// Every pointer is checked and nulled and the counters are zeroed, so repeating the call
        /// frees nothing twice.
        /// </summary>
        public static unsafe void Dispose(ref StreamingVirtualTextureProcessFeedbackWork works)
        {
            if(works.requests != null)
            {
                GraphicsUnsafeUtility.Free(works.requests, Allocator.Persistent);
                works.requests = null;
            }
            works.frameRequestCount = 0;
            works.frameRequestMaxCount = 0;

            if(works.jobs != null)
            {
                GraphicsUnsafeUtility.Free(works.jobs, Allocator.Persistent);
                works.jobs = null;
            }
            works.frameJobCount = 0;
            works.frameJobMaxCount = 0;

            if(works.lowResRequestCount != null)
            {
                GraphicsUnsafeUtility.Free(works.lowResRequestCount, Allocator.Persistent);
                works.lowResRequestCount = null;
            }

            if(works.mappedData != null)
            {
                GraphicsUnsafeUtility.Free(works.mappedData, Allocator.Persistent);
                works.mappedData = null;
            }
        }


        public static unsafe void Begin(ref StreamingVirtualTextureProcessFeedbackWork works, ref ResourceRequestContainer<StreamingVirtualTexturePageRequestContainer.TexturePageRequest> requests, ref StreamingVirtualTextureIndirection indirection, bool useMainThreadOnly = false)
        {
            // reserve requests
            uint reservedRequestCount = ResourceRequestContainer<StreamingVirtualTexturePageRequestContainer.TexturePageRequest>.FreeRequestCount(requests);
            // The usable maximum follows the container's free count each frame, not the count
            // passed to Create.
            works.frameRequestMaxCount = (int)reservedRequestCount;
            if(!useMainThreadOnly)
            {
                // Launching a default request for each free entry reserves it and keeps its
                // handle. Work items later fill a handle through TryLaunchRequest on that handle,
                // and End resolves the handles no work item claimed. Main-thread mode reserves
                // nothing, and End skips the unwind to match.
                for(int i = 0; i < reservedRequestCount; ++i)
                {
                     ResourceRequestContainer<StreamingVirtualTexturePageRequestContainer.TexturePageRequest>.TryLaunchRequest(ref requests, default(StreamingVirtualTexturePageRequestContainer.TexturePageRequest), out var request);
                     works.requests[i] = request;
                }
            }

            // map indirections and reset request counts
            MapIndirections(ref indirection);
            // Gives jobs and the single-threaded path one pointer per stack into the freshly
            // mapped data, and clears the low-res counters End will accumulate.
            for(uint i = 0; i < works.stackCount; ++i)
            {
                var stack = indirection.stacks[i];

                works.mappedData[(int)i] = indirection.stacks[i].mapIndirectionData;
                works.lowResRequestCount[(int)i] = 0;
            }

            // Job slots and request claims both restart at index 0. This reset must come before
            // any ProcessFeedbackDatas call of the frame.
            works.frameJobCount = 0;
            works.frameRequestCount = 0;
            works.useMainThreadOnly = useMainThreadOnly;
        }


        /// <summary>
        /// Waits only on handles that were scheduled. With 4 stacks frameJobMaxCount is 8; if 10
        /// batches arrived, frameJobCount is 10 but only jobs 0 to 7 exist. Resetting the count
        /// makes a second call wait on nothing, and main-thread mode has no jobs to wait on.
        /// </summary>
        public static unsafe void Complete(ref StreamingVirtualTextureProcessFeedbackWork works)
        {
            // wait for job completion
            if(!works.useMainThreadOnly)
            {
                for(int i = 0; i < math.min(works.frameJobCount, works.frameJobMaxCount); ++i)
                {
                    works.jobs[i].Complete();
                }
                works.frameJobCount = 0;
            }
        }


        /// <summary>
        /// Ends the frame in a fixed order: accumulate the per-stack counters and wait on the jobs,
        /// then resolve unclaimed reservations, then unmap. Jobs read and write through the mapped
        /// pointers, so they are completed before UnmapIndirections.
        /// </summary>
        public static unsafe void End(ref StreamingVirtualTextureProcessFeedbackWork works, ref ResourceRequestContainer<StreamingVirtualTexturePageRequestContainer.TexturePageRequest> requests, ref StreamingVirtualTextureIndirection indirection)
        {
            // accumulate low mip request counts && complete jobs
            if(!works.useMainThreadOnly)
            {
                for(uint i = 0; i < works.stackCount; ++i)
                {
                    indirection.stacks[i].lowResMipCount += works.lowResRequestCount[i];
                }
                Complete(ref works);
            }

            // single threaded version doesn't need to unwind requests
            if(!works.useMainThreadOnly)
            {
                // resolve unused requests
                for(int i = works.frameRequestCount; i < works.frameRequestMaxCount; ++i)
                {
                    // Entries from frameRequestCount up to frameRequestMaxCount were reserved but
                    // never claimed: with 8 reserved and 5 claimed, entries 5 to 7 are resolved.
                    // Once claims reach the maximum, the loop starts at or past it and resolves
                    // nothing.
                    ResourceRequestContainer<StreamingVirtualTexturePageRequestContainer.TexturePageRequest>.ResolveRequest(ref requests, works.requests[i]);
                }
            }

            // unmap indirections
            for(uint i = 0; i < works.stackCount; ++i)
            {
                var stack = indirection.stacks[i];

                // Clears each stored pointer first, so no stale pointer into the mapped data
                // remains after unmapping.
                works.mappedData[i] = null;
            }
            UnmapIndirections(ref indirection);
        }


        /// <summary>
        /// Dispatches one feedback batch for one stack. Main-thread mode processes the batch at
        /// once and, for a low-res batch, adds the launched count to lowResMipCount. Otherwise it
        /// schedules a parallel job with one work item per entry. The job gets a copy of this
        /// stack's settings in JobParams, plus raw pointers to works and to the state bitfield,
        /// both taken inside the fixed block.
        /// </summary>
        public static unsafe void ProcessFeedbackDatas(ref StreamingVirtualTextureSystem system, uint stackIndex, FeedbackData* feedbackDatas, uint feedbackDataCount, bool lowResMip)
        {
            ref var indirection = ref system.indirection.stacks[stackIndex];
            fixed(StreamingVirtualTextureProcessFeedbackWork* works = &system.processFeedbackWorks)
            fixed(BoolArray32* indirectionStates = indirection.stateBitfield)
            {
                if(works->useMainThreadOnly)
                {
                    uint requestCount = ProcessFeedbackDatasSingle(ref system, stackIndex, feedbackDatas, feedbackDataCount);
                    if(lowResMip)
                    {
                        indirection.lowResMipCount += requestCount;
                    }
                }
                else
                {
                    // The counter advances before the bound check. A batch that finds no free job
                    // handle is not processed at all this frame.
                    uint jobIndex = works->frameJobCount++;
                    if(jobIndex < works->frameJobMaxCount)
                    {
                        Job job = new Job
                        {
                            feedbackDatas = feedbackDatas,
                            parameters = new JobParams
                            {
                                stackIndirectionCount = (uint)GraphicsUploadBuffer.GetVideoGraphicsBuffer(in indirection.buffer).count,
                                mappedIndirections = works->mappedData[stackIndex],
                                bufferDesc = indirection.bufferDesc,

                                physicalSlots = system.physical.stacks[stackIndex].slots,

                                loadOnlyAskedMip = system.stacks[stackIndex].loadOnlyAskedMip,
                                pageSize = system.stacks[stackIndex].pageSize,
                                slotRowCount = system.physical.stacks[stackIndex].slotRowCount,
                                remainingMipCount = system.stacks[stackIndex].remainingMipCount,
                                frameIndex = system.frameIndex,
                                indirectionStates = indirectionStates,

                                stackIndex = stackIndex,
                                lowResMip = lowResMip
                            },
                            works = works
                        };
                        // Batch size 1 and no dependency: each feedback entry is its own work
                        // item, and jobs from different batches are not ordered against each
                        // other. Complete waits on all of them.
                        works->jobs[jobIndex] = job.ScheduleParallel((int)feedbackDataCount, 1, default);
                    }
                }
            }
        }


        /// <summary>
        /// Processes a batch on the calling thread and returns how many page requests it launched.
        /// An entry is skipped when the container has no space or when its packed value is
        /// uint.MaxValue. For a valid entry, it either requests every non-resident page from the
        /// asked mip up the chain, or, when the mapped mip is not above the asked one, only
        /// refreshes the slots mapped along the chain.
        /// </summary>
        public static unsafe uint ProcessFeedbackDatasSingle(ref StreamingVirtualTextureSystem system, uint stackIndex, FeedbackData* feedbackDatas, uint feedbackDataCount)
        {
            uint pageRequestCount = 0;
            ref var indirection = ref system.indirection.stacks[stackIndex];
            var indirectionData = system.processFeedbackWorks.mappedData[stackIndex];
            ref var physicalStack = ref system.physical.stacks[stackIndex];

            for(uint feedbackDataIndex = 0; feedbackDataIndex < feedbackDataCount; ++feedbackDataIndex)
            {
                // Copied by value. The container space check is repeated for every entry, so a
                // batch stops producing requests as soon as the container fills.
                var data = feedbackDatas[feedbackDataIndex];

                // launch any new page request if resource container is not full
                if(ResourceRequestContainer<StreamingVirtualTexturePageRequestContainer.TexturePageRequest>.HasSpace(in system.requestContainer.requests) && data.slice_mip_pageIndexInMip != uint.MaxValue)
                {
                    FeedbackData.Unpack(data, out uint feedbackSlice, out uint feedbackMip, out uint feedbackPageIndex);
                    // Side length of the asked mip's indirection grid. With indirectionSize 64 and
                    // mip 2 it is 16, so page indices 0 to 255 are accepted below.
                    uint writableMipCount = indirection.bufferDesc.indirectionSize >> (int)feedbackMip;

                    if(feedbackSlice < indirection.bufferDesc.sliceCount && feedbackPageIndex < writableMipCount * writableMipCount)
                    {
                        // Each slice owns pageCountPerTextureMipChain consecutive entries, so
                        // slice 3 starts at three times that count.
                        uint indirectionStackSliceOffset = indirection.bufferDesc.pageCountPerTextureMipChain * feedbackSlice;
                        var indirections = indirectionData + indirectionStackSliceOffset;

                        uint mipTexelOffset = StreamingVirtualTextureHelper.GetMipTexelOffset(indirection.bufferDesc.indirectionSize, feedbackMip);
                        uint indirectionOffset = mipTexelOffset + feedbackPageIndex;

                        // Checks the full index (slice offset plus mip offset plus page index)
                        // against the buffer length before any entry is read.
                        if(indirectionStackSliceOffset + indirectionOffset < GraphicsUploadBuffer.GetVideoGraphicsBuffer(in indirection.buffer).count)
                        {
                            uint remainingMipCount = system.stacks[stackIndex].remainingMipCount;

                            var indirection_ptr = indirections + indirectionOffset;
                            uint pageSize = system.stacks[stackIndex].pageSize;
                            float slotRowCount = system.physical.stacks[stackIndex].slotRowCount;
                            // Row-major page coordinates within the mip: page 37 on a 16-wide grid
                            // gives x = 5, y = 2. The request's texel offsets are pageSize times
                            // these.
                            uint x = writableMipCount > 0 ? feedbackPageIndex % writableMipCount : 0;
                            uint y = writableMipCount > 0 ? feedbackPageIndex / writableMipCount : 0;
                            // Exclusive upper bound of the mip walk. With loadOnlyAskedMip it is
                            // min(mip + 1, textureMipCount + 1), so only the asked mip is visited.
                            // Otherwise it is textureMipCount - remainingMipCount + 1: with 10
                            // mips and remainingMipCount 3 the bound is 8, and an ask at mip 2
                            // visits mips 2 to 7.
                            uint adjustedMipCount = system.stacks[stackIndex].loadOnlyAskedMip ? math.min(feedbackMip + 1, indirection.bufferDesc.textureMipCount + 1) : indirection.bufferDesc.textureMipCount - remainingMipCount + 1;

                            // Reads which physical slot and mip the asked page's entry currently
                            // maps. A mip above the asked one sends the entry down the request
                            // branch.
                            IndirectionData.Unpack(indirection_ptr, out uint slotX, out uint slotY, out uint currentMip);
                            if(currentMip > feedbackMip)
                            {
                                // request mip chain until minimal resident mip
                                uint pixelIndex = indirectionStackSliceOffset + indirectionOffset;
                                for(uint reqMip = feedbackMip; reqMip < adjustedMipCount; ++reqMip)
                                {
                                    // Slices sit textureCount textures apart: with first texture 4
                                    // and 3 textures per slice, slice 2 starts at texture 10.
                                    uint firstTextureIndex = indirection.bufferDesc.firstTextureIndex + (feedbackSlice * indirection.bufferDesc.textureCount);

                                    // Pages already marked resident are not requested again. The
                                    // mark is set only after a successful launch, so a rejected
                                    // launch leaves the page free to be asked again by later
                                    // feedback.
                                    if(!IndirectionStack.IsPageResident(in indirection, pixelIndex))
                                    {
                                        StreamingVirtualTexturePageRequestContainer.TexturePageRequest request = new StreamingVirtualTexturePageRequestContainer.TexturePageRequest
                                        {
                                            firstTexture = firstTextureIndex,
                                            textureCount = indirection.bufferDesc.textureCount,
                                            stackIndex = stackIndex,
                                            mip = reqMip,
                                            offsetX = pageSize * x,
                                            offsetY = pageSize * y,
                                            frameIndex = system.frameIndex,
                                            pixelIndex = pixelIndex
                                        };

                                        if(ResourceRequestContainer<StreamingVirtualTexturePageRequestContainer.TexturePageRequest>.TryLaunchRequest(ref system.requestContainer.requests, in request))
                                        {
                                            IndirectionStack.MakePageResident(ref indirection, pixelIndex);
                                            // The system total keeps growing across batches and is
                                            // not reset here; pageRequestCount is the per-batch
                                            // figure this method returns.
                                            system.numberOfTotalAskedPages++;

                                            pageRequestCount++;
                                        }
                                    }
                                    else
                                    {
                                        // if not mip 0, update low res
                                        if(currentMip < 255)
                                        {
                                            // Refreshes the slot the current entry maps, using the
                                            // same row-major formula Create used, skipping entries
                                            // whose mip reads 255. Writing frameIndex + 1 keeps a
                                            // touched slot from reading as unused, and reserved
                                            // slots keep their value.
                                            uint physicalIndex = slotY * (uint)slotRowCount + slotX;
                                            PhysicalTextureSlot* slot = physicalStack.slots + physicalIndex;
                                            if(slot->lastFrameIndex != ReservedFrameIndex)
                                            {
                                                slot->lastFrameIndex = system.frameIndex + 1;
                                            }
                                        }
                                    }

                                    // next
                                    mipTexelOffset += writableMipCount * writableMipCount;
                                    // Steps one mip up: the offset has skipped the previous mip's
                                    // w by w block, and coordinates and width halve, so x = 5, y =
                                    // 2, w = 16 become 2, 1, 8.
                                    x >>= 1;
                                    y >>= 1;
                                    writableMipCount >>= 1;
                                    uint newOffset = mipTexelOffset + (y * writableMipCount) + x;

                                    pixelIndex = indirectionStackSliceOffset + newOffset;
                                    // The walk stops at the end of the buffer. Otherwise the next
                                    // mip's entry is unpacked, and the following iteration checks
                                    // it.
                                    if(pixelIndex >= GraphicsUploadBuffer.GetVideoGraphicsBuffer(in indirection.buffer).count)
                                        break;
                                    IndirectionData.Unpack(indirections + mipTexelOffset + (y * writableMipCount) + x, out slotX, out slotY, out currentMip);
                                }
                            }
                            else
                            {
                                // fill in low res mips
                                for(uint reqMip = feedbackMip; reqMip < adjustedMipCount; ++reqMip)
                                {
                                    // The asked mip or a lower one is already mapped, so nothing
                                    // is requested. The walk only refreshes the slots along the
                                    // chain, starting with the asked page's own mapping.
                                    if(currentMip < 255)
                                    {
                                        uint physicalIndex = slotY * (uint)slotRowCount + slotX;
                                        PhysicalTextureSlot* slot = physicalStack.slots + physicalIndex;
                                        if(slot->lastFrameIndex != ReservedFrameIndex)
                                        {
                                            slot->lastFrameIndex = system.frameIndex + 1;
                                        }
                                    }

                                    // next
                                    mipTexelOffset += writableMipCount * writableMipCount;
                                    x >>= 1;
                                    y >>= 1;
                                    writableMipCount >>= 1;
                                    uint pixelIndex = indirectionStackSliceOffset + mipTexelOffset + (y * writableMipCount) + x;
                                    // Same end-of-buffer stop as the request branch.
                                    if(pixelIndex >= GraphicsUploadBuffer.GetVideoGraphicsBuffer(in indirection.buffer).count)
                                        break;
                                    IndirectionData.Unpack(indirections + mipTexelOffset + (y * writableMipCount) + x, out slotX, out slotY, out currentMip);
                                }
                            }
                        }
                    }
                }
            }

            return pageRequestCount;
        }
        
        
         /// <summary>
         /// Reinterprets the uint location and operand as int bit patterns for the int-based
         /// intrinsic and casts the result back, so values such as 0x80000000 round-trip unchanged
         /// as int.MinValue.
         /// </summary>
         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         public static unsafe uint InterlockedOr(uint* location, uint value)
         {
             ref var location_int = ref UnsafeUtility.AsRef<int>(location);
             int value_int = math.asint(value);
             return (uint)GraphicsIntrinsics.InterlockedOr(ref location_int, value_int);
         }

         /// <summary>
         /// Same reinterpretation as InterlockedOr, for a bitwise AND.
         /// </summary>
         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         public static unsafe uint InterlockedAnd(uint* location, uint value)
         {
             ref var location_int = ref UnsafeUtility.AsRef<int>(location);
             int value_int = math.asint(value);
             return (uint)GraphicsIntrinsics.InterlockedAnd(ref location_int, value_int);
         }


        [BurstCompile(CompileSynchronously = true)]
        public partial struct Job : IJobFor
        {
            /// <summary>
            /// The parameters are copied in at scheduling time. works points at the shared
            /// StreamingVirtualTextureProcessFeedbackWork, whose request counter and reserved
            /// handles every work item of every job uses. [NativeDisableUnsafePtrRestriction] lets
            /// the job hold these raw pointers.
            /// </summary>
            [NativeDisableUnsafePtrRestriction] public JobParams parameters;
            [NativeDisableUnsafePtrRestriction] public unsafe StreamingVirtualTextureProcessFeedbackWork* works;
            [NativeDisableUnsafePtrRestriction]
            public unsafe FeedbackData* feedbackDatas;
        }


        /// <summary>
        /// Per-stack snapshot filled by ProcessFeedbackDatas. mappedIndirections points into data
        /// that End unmaps, so jobs must finish before End unmaps it.
        /// </summary>
        public struct JobParams
        {
            public uint stackIndirectionCount;
            public unsafe IndirectionData* mappedIndirections;
            public IndirectionTextureBufferDescription bufferDesc;

            public unsafe PhysicalTextureSlot* physicalSlots;
            public bool loadOnlyAskedMip;
            public uint pageSize;
            public float slotRowCount;
            public uint remainingMipCount;
            public uint frameIndex;
            public uint stackIndex;
            public bool lowResMip;
            public unsafe BoolArray32 *indirectionStates;
        }


        /// <summary>
        /// Cdecl delegate type from which ProcessFeedbackDataMultiFunction compiles its Burst
        /// function pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        unsafe internal delegate void ProcessFeedbackDataMultiHandler(in JobParams* jobParams, in StreamingVirtualTextureProcessFeedbackWork* works, FeedbackData* feedbackDatas, uint feedbackDataIndex);
        /// <summary>
        /// Per-entry counterpart of ProcessFeedbackDatasSingle for the multi-threaded path. It
        /// applies the same slice, mip and page checks and the same mip walk, with three
        /// differences: residency is read from the indirectionStates bitfield, requests go into
        /// handles reserved in Begin, and there is no container space check, since each claim is
        /// bounded by frameRequestMaxCount instead. Nothing is returned; results show only in the
        /// bitfield and the request handles.
        /// </summary>
        static unsafe void ProcessFeedbackDataMulti(in JobParams* jobParams, in StreamingVirtualTextureProcessFeedbackWork* works, FeedbackData* feedbackDatas, uint feedbackDataIndex)
        {
            var data = feedbackDatas[feedbackDataIndex];

            // launch any new page request if resource container is not full

            if(data.slice_mip_pageIndexInMip != uint.MaxValue)
            {
                FeedbackData.Unpack(data, out uint feedbackSlice, out uint feedbackMip, out uint feedbackPageIndex);
                uint writableMipCount = jobParams->bufferDesc.indirectionSize >> (int)feedbackMip;

                // Same bounds as the single path: slice below sliceCount, and page index below the
                // mip grid's area (256 for a 16-wide grid).
                if(feedbackSlice < jobParams->bufferDesc.sliceCount && feedbackPageIndex < (writableMipCount * writableMipCount))
                {
                    uint indirectionStackSliceOffset = jobParams->bufferDesc.pageCountPerTextureMipChain * feedbackSlice;
                    var indirections = jobParams->mappedIndirections + indirectionStackSliceOffset;

                    uint mipTexelOffset = StreamingVirtualTextureHelper.GetMipTexelOffset(jobParams->bufferDesc.indirectionSize, feedbackMip);
                    uint indirectionOffset = mipTexelOffset + feedbackPageIndex;

                    // stackIndirectionCount is the buffer length captured when the job was
                    // scheduled.
                    if(indirectionStackSliceOffset + indirectionOffset < jobParams->stackIndirectionCount)
                    {
                        var indirection_ptr = indirections + indirectionOffset;

                        var pageSize = jobParams->pageSize;
                        float slotRowCount = jobParams->slotRowCount;
                        uint x = writableMipCount > 0 ? feedbackPageIndex % writableMipCount : 0;
                        uint y = writableMipCount > 0 ? feedbackPageIndex / writableMipCount : 0;
                        // Same exclusive walk bound as in the single path: only the asked mip with
                        // loadOnlyAskedMip, otherwise up to textureMipCount - remainingMipCount.
                        var adjustedMipCount = jobParams->loadOnlyAskedMip ? math.min(feedbackMip + 1, jobParams->bufferDesc.textureMipCount + 1) : jobParams->bufferDesc.textureMipCount - jobParams->remainingMipCount + 1;

                        IndirectionData.Unpack(indirection_ptr, out uint slotX, out uint slotY, out uint currentMip);
                        if(currentMip > feedbackMip)
                        {
                            // request mip chain until minimal resident mip
                            uint pixelIndex = indirectionStackSliceOffset + indirectionOffset;
                            for(uint reqMip = feedbackMip; reqMip < adjustedMipCount; ++reqMip)
                            {
                                // The state bit takes the place that IsPageResident has in the
                                // single path.
                                if (!jobParams->indirectionStates->Get(pixelIndex))
                                {
                                    uint firstTextureIndex = (jobParams->bufferDesc.firstTextureIndex) + (feedbackSlice * jobParams->bufferDesc.textureCount);

                                    StreamingVirtualTexturePageRequestContainer.TexturePageRequest request = new StreamingVirtualTexturePageRequestContainer.TexturePageRequest
                                    {
                                        firstTexture = firstTextureIndex,
                                        textureCount = jobParams->bufferDesc.textureCount,
                                        stackIndex = jobParams->stackIndex,
                                        mip = reqMip,
                                        offsetX = pageSize * x,
                                        offsetY = pageSize * y,
                                        frameIndex = jobParams->frameIndex,
                                        pixelIndex = pixelIndex
                                    };

                                    // Takes the next reserved request with an atomic
                                    // increment, so work items running at once get different
                                    // slots, and only inside the reserved range.
                                    int requestIndex = Interlocked.Increment(ref works->frameRequestCount) - 1;
                                    // A claim at or past the maximum is used up without launching
                                    // anything, and a failed TryLaunchRequest leaves the page
                                    // unmarked.
                                    if(requestIndex < works->frameRequestMaxCount && works->requests[requestIndex]->TryLaunchRequest(request))
                                    {
                                        // Two bits are set on success: the page's own bit, and one
                                        // offset by stackIndirectionCount. The bitfield therefore
                                        // has to span more than twice the indirection count.
                                        jobParams->indirectionStates->MakeResident(pixelIndex);
                                        jobParams->indirectionStates->MakeResident(jobParams->stackIndirectionCount + pixelIndex);
                                    }
                                }
                                else
                                {
                                    if (currentMip < 255)
                                    {
                                        // Same slot refresh as the single path: row-major index
                                        // from the mapped slot coordinates, frameIndex + 1, and
                                        // reserved slots left alone.
                                        uint physicalIndex = slotY * (uint)slotRowCount + slotX;
                                        var slot = jobParams->physicalSlots + physicalIndex;
                                        if(slot->lastFrameIndex != ReservedFrameIndex)
                                        {
                                            slot->lastFrameIndex = jobParams->frameIndex + 1;
                                        }
                                    }
                                   
                                }

                                // next
                                mipTexelOffset += writableMipCount * writableMipCount;
                                // Same one-mip step as the single path; x + y * w is the same
                                // index there written as y * w + x.
                                x >>= 1;
                                y >>= 1;
                                writableMipCount >>= 1;
                                indirectionOffset = mipTexelOffset + x + y * writableMipCount;
                                pixelIndex = indirectionStackSliceOffset + indirectionOffset;
                                // Stops at the buffer length captured in the parameters instead of
                                // reading past the mapped data.
                                if(pixelIndex >= jobParams->stackIndirectionCount)
                                    break;
                                IndirectionData.Unpack(indirections + mipTexelOffset + (y * writableMipCount) + x, out slotX, out slotY, out currentMip);
                            }
                        }
                        else
                        {
                            // fill in low res mips
                            for(uint reqMip = currentMip; reqMip < adjustedMipCount; ++reqMip)
                            {
                                // The counter starts at currentMip, so with currentMip 1 and bound
                                // 8 there are at most seven refresh steps. The coordinates still
                                // begin at the asked page and halve each step.
                                if(currentMip < 255)
                                {
                                    uint physicalIndex = slotY * (uint)slotRowCount + slotX;
                                    var slot = jobParams->physicalSlots + physicalIndex;
                                    if(slot->lastFrameIndex != ReservedFrameIndex)
                                    {
                                        slot->lastFrameIndex = jobParams->frameIndex + 1;
                                    }
                                }

                                // next
                                mipTexelOffset += writableMipCount * writableMipCount;
                                x >>= 1;
                                y >>= 1;
                                writableMipCount >>= 1;
                                uint pixelIndex = indirectionStackSliceOffset + mipTexelOffset + (y * writableMipCount) + x;
                                // Same end-of-buffer stop as the request branch.
                                if(pixelIndex >= jobParams->stackIndirectionCount)
                                    break;
                                IndirectionData.Unpack(indirections + mipTexelOffset + (y * writableMipCount) + x, out slotX, out slotY, out currentMip);
                            }
                        }
                
                      
                    }
                }
            }
        }
    }
}
