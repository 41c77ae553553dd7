/*
 * Owns the physical side of streaming virtual textures: for each stack, a set of square upload
 * textures that share one size, and a grid of page-sized slots covering them. Create builds every
 * stack's textures. It fills each slot grid in row-major order with every slot marked unused, and
 * allocates one barrier entry per physical texture across all stacks. SortPhysicalSlots ranks each
 * stack's slots by a weight built from the slot's last frame index and mip, and writes that
 * ranking into sortedSlots. Dispose frees the native buffers and the textures.
 */
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using Unity.Profiling;
using Unity.Profiling.LowLevel;
using Unity.Profiling.LowLevel.Unsafe;
using UnityEngine;

using Debug = UnityEngine.Debug;
using static Drasario.Graphics.NativeGraphics;
using static Drasario.Graphics.NativeGraphicsHelper;
using static Drasario.Graphics.NativeFallbackHelper;


namespace Drasario.Graphics.StreamingVirtualTextures
{
    public struct StreamingVirtualTexturePhysical
    {
        /// <summary>
        /// Pairs one upload texture with the byte size of a single page in that texture's format.
        /// </summary>
        public struct PhysicalTexture
        {
            public GraphicsUploadTexture tex2d;
            public uint pageSizeInBytes;


            /// <summary>
            /// Passes maxConcurrentUploadCount through to GraphicsUploadTexture.Create, then
            /// configures the underlying Unity texture. The page byte size is only stored here, not
            /// used.
            /// </summary>
            public static unsafe PhysicalTexture Create(TextureDescription* desc, uint pageSizeInBytes, uint anisoLevel, uint maxConcurrentUploadCount)
            {
                PhysicalTexture result = default;

                result.tex2d = GraphicsUploadTexture.Create(desc, maxConcurrentUploadCount);
                var texture2d = GraphicsUploadTexture.GetUnityTexture(in result.tex2d);
                // Clamp stops bilinear taps at the texture's outer edge from wrapping around to
                // the opposite side.
                texture2d.wrapMode = TextureWrapMode.Clamp;
                texture2d.filterMode = FilterMode.Bilinear;
                texture2d.anisoLevel = (int)(anisoLevel);
                result.pageSizeInBytes = pageSizeInBytes;

                return result;
            }


            /// <summary>
            /// Clears the field after releasing it, so the struct no longer holds the released
            /// handle.
            /// </summary>
            public static void Dispose(ref PhysicalTexture texture)
            {
                GraphicsUploadTexture.Dispose(ref texture.tex2d);
                texture.tex2d = default;
            }


            /// <summary>
            /// Describes a square 2D texture of textureSize texels per side, with one slice and no
            /// mip chain, in the engine format matching the Unity format.
            /// </summary>
            public static TextureDescription GetDescription(uint textureSize, UnityEngine.Experimental.Rendering.GraphicsFormat format)
            {
                TextureDescription desc;
                desc = default;
                desc.width = textureSize;
                desc.height = textureSize;
                desc.depthOrSlice = 1;
                desc.dimension = TextureDimension.Tex2D;
                desc.flags = TextureFlags.None;
                desc.mipCount = 1;
                desc.format = NativeGraphicsHelper.GetTextureFormat(format);
                desc.resourceFlags = ResourceFlags.None;
                desc.clear = default;
                return desc;
            }
        }
        
        /// <summary>
        /// Slot grid and textures of one stack. slots holds slotMaxCount entries in row-major
        /// order, sortedSlots receives the weight ranking, and tmpSortedSlots is scratch space for
        /// the sort. All textures of a stack share the same size and the same grid.
        /// </summary>
        public struct PhysicalTextureStack
        {
            public uint slotMaxCount;
            public unsafe PhysicalTextureSlot* slots;


            public uint sortedSlotUsedCount;
            public unsafe StreamingVirtualTextureHelper.SortEntry* sortedSlots;
            public unsafe StreamingVirtualTextureHelper.SortEntry* tmpSortedSlots;


            /// <summary>
            /// Kept as the unrounded ratio textureSize / pageSize, and cast to uint wherever it is
            /// used, which truncates. A 4096 texture with 136-texel pages stores about 30.12 here
            /// and gets a 30 by 30 grid of 900 slots.
            /// </summary>
            public float slotRowCount;
            public uint textureSize;
            public PhysicalTexture[] textures;


            /// <summary>
            /// Sizes all three slot buffers at (uint)slotRowCount squared and creates one physical
            /// texture per description. The slot contents are written by the outer Create after
            /// this returns.
            /// </summary>
            public static unsafe PhysicalTextureStack Create(uint textureSize, uint pageSize, in StreamingVirtualTexturePhysicalDescription[] textures, uint anisoLevel, float slotRowCount, uint maxConcurrentUploadCount)
            {
                uint slotCount = (uint)slotRowCount * (uint)slotRowCount;

                PhysicalTextureStack result = new PhysicalTextureStack
                {
                    slotRowCount = slotRowCount,

                    slotMaxCount = slotCount,
                    textureSize = textureSize,

                    slots = GraphicsUnsafeUtility.Malloc<PhysicalTextureSlot>(slotCount, Allocator.Persistent),

                    sortedSlots = GraphicsUnsafeUtility.Malloc<StreamingVirtualTextureHelper.SortEntry>(slotCount, Allocator.Persistent),
                    tmpSortedSlots = GraphicsUnsafeUtility.Malloc<StreamingVirtualTextureHelper.SortEntry>(slotCount, Allocator.Persistent),
                    sortedSlotUsedCount = 0,

                    textures = new PhysicalTexture[textures.Length]
                };

                for(uint i = 0; i < textures.Length; ++i)
                {
                    var texture = textures[i];

                    // Each description carries its own format, so page byte sizes can differ
                    // between textures of one stack even though they share the page texel size.
                    var format = UnityEngine.Experimental.Rendering.GraphicsFormatUtility.GetGraphicsFormat(texture.format.format, texture.format.srgb);
                    // The byte size is measured on a single page-sized description in this format,
                    // not on the whole physical texture.
                    var pageDesc = StreamingVirtualTextureSystem.GetPageDescription(pageSize, format);
                    uint pageSizeInBytes = NativeFallbackHelper.GetTextureSize(&pageDesc);
                    {
                        TextureDescription tex2dDesc = PhysicalTexture.GetDescription(textureSize, format);
                        result.textures[i] = PhysicalTexture.Create(&tex2dDesc, pageSizeInBytes, anisoLevel, maxConcurrentUploadCount);
                    }
                }

                return result;
            }


            /// <summary>
            /// Each pointer is checked and then nulled, and textures is set to null, so a second
            /// call, or a call on a default stack, frees nothing twice.
            /// </summary>
            public static unsafe void Dispose(ref PhysicalTextureStack stack)
            {
                if(stack.sortedSlots != null)
                {
                    GraphicsUnsafeUtility.Free(stack.sortedSlots, Allocator.Persistent);
                    stack.sortedSlots = null;
                }

                if(stack.tmpSortedSlots != null)
                {
                    GraphicsUnsafeUtility.Free(stack.tmpSortedSlots, Allocator.Persistent);
                    stack.tmpSortedSlots = null;
                }

                if(stack.slots != null)
                {
                    GraphicsUnsafeUtility.Free(stack.slots, Allocator.Persistent);
                    stack.slots = null;
                }

                stack.slotMaxCount = 0;
                stack.slotRowCount = 0;
                stack.textureSize = 0;
                stack.sortedSlotUsedCount = 0;

                if(stack.textures != null)
                {
                    for(uint i = 0; i < stack.textures.Length; ++i)
                    {
                        PhysicalTexture.Dispose(ref stack.textures[i]);
                    }
                    stack.textures = null;
                }
            }
        }


        /// <summary>
        /// Four uints stored in each slot. Of these, only mip is read in this code, by
        /// ComputeWeight.
        /// </summary>
        public struct IndirectionHandle
        {
            public uint pixelIndex;
            public uint mip;
            public uint pageIndexInMip;
            public uint _pad;
        }


        /// <summary>
        /// One page-sized cell of the physical grid, at column x and row y. lastFrameIndex starts
        /// as UnusedFrameIndex. Feedback processing later writes frameIndex + 1 into it, so a
        /// touched slot never reads as unused, even at frame 0. That refresh skips slots holding
        /// ReservedFrameIndex.
        /// </summary>
        public struct PhysicalTextureSlot
        {
            public const uint ReservedFrameIndex = 0xffffffffu;
            public const uint UnusedFrameIndex = 0x00000000u;
            public const uint FrameIndexOffset = 0x00000001u;

            public uint x;
            public uint y;
            public IndirectionHandle indirectionHandle;
            public uint lastFrameIndex;


            /// <summary>
            /// Reserved slots get 0xffffffff, the largest uint, which puts them at one end of the
            /// ranking. Otherwise the weight is lastFrameIndex * 4 + mip: a slot with stored frame
            /// 10 holding mip 2 weighs 42. For mips 0 to 3, the frame dominates and the mip orders
            /// slots from the same frame.
            /// </summary>
            public static uint ComputeWeight(in PhysicalTextureSlot slot)
            {
                if(slot.lastFrameIndex == ReservedFrameIndex)
                    return slot.lastFrameIndex;
                return (slot.lastFrameIndex * 4u) + slot.indirectionHandle.mip;
            }
        }


        public PhysicalTextureStack[] stacks;
        public uint frameCountThreshold;
        /// <summary>
        /// One entry per physical texture summed over all stacks. Allocated at the end of Create
        /// and freed in Dispose.
        /// </summary>
        public unsafe ResourceBarrier* barriers;


        public static unsafe StreamingVirtualTexturePhysical Create(in StreamingVirtualTextureStackDescription[] stacks, uint frameCountThreshold, uint maxConcurrentUploadCount)
        {
            {
                uint stackCount = (uint)stacks.Length;

                for(uint s = 0; s < stackCount; ++s)
                {
                    ref var stack = ref stacks[s];

                    for(int texIndex = 0; texIndex < stack.textures.Length; ++texIndex)
                    {
                        var physicalTexDesc = stack.textures[texIndex];
                        var format = UnityEngine.Experimental.Rendering.GraphicsFormatUtility.GetGraphicsFormat(physicalTexDesc.format.format, physicalTexDesc.format.srgb);
                        PhysicalTexture.GetDescription(stack.physicalTextureSize, format);
                    }
                }
            }


            uint totalStackCount = (uint)stacks.Length;
            StreamingVirtualTexturePhysical physical = default;
            physical.stacks = new PhysicalTextureStack[totalStackCount];
            physical.frameCountThreshold = frameCountThreshold;


            uint barrierCount = 0;
            for(uint s = 0; s < totalStackCount; ++s)
            {
                ref var stack = ref stacks[s];
                // The page size is derived from the stack's pageSize and border together, and
                // slotRowCount divides the physical size by that result.
                uint pageSize = StreamingVirtualTextureHelper.GetPageSize(stack.pageSize, stack.border);
                float slotRowCount = stack.physicalTextureSize / (float)pageSize;

                physical.stacks[s] = PhysicalTextureStack.Create(stack.physicalTextureSize, pageSize, in stack.textures, stack.anisoLevel, slotRowCount, maxConcurrentUploadCount);

                // Counts physical textures across every stack, so the single barrier allocation
                // below covers them all.
                barrierCount += (uint)stack.textures.Length;

                // Slots are written row-major: index = row * rows + column, with x = column and y
                // = row. Feedback processing finds a slot with the same formula, slotY * rows +
                // slotX.
                uint index = 0;
                for(uint row = 0; row < (uint)slotRowCount; ++row)
                {
                    for(uint column = 0; column < (uint)slotRowCount; ++column)
                    {
                        PhysicalTextureSlot slot = default;
                        slot.x = column;
                        slot.y = row;
                        slot.lastFrameIndex = PhysicalTextureSlot.UnusedFrameIndex;
                        physical.stacks[s].slots[index++] = slot;
                    }
                }
            }

            physical.barriers = GraphicsUnsafeUtility.Malloc<ResourceBarrier>(barrierCount, Allocator.Persistent);

            return physical;
        }


        /// <summary>
        /// Orders the slots of every stack by weight, most important first, so pages are loaded
        /// into the slots at the end of sortedSlots (never used, then least recently seen) first;
        /// sortedSlotUsedCount counts the slots handed out since.
        /// </summary>
        public static unsafe void SortPhysicalSlots(ref StreamingVirtualTexturePhysical physical)
        {
            // Each entry pairs a slot's weight with its index into slots. After sorting,
            // sortedSlots maps rank to slot, while slots itself stays in grid order.
            for (uint s = 0; s < physical.stacks.Length; ++s)
            {
                ref var stack = ref physical.stacks[s];
                for (uint i = 0; i < stack.slotMaxCount; ++i)
                {
                    stack.sortedSlots[i] = new StreamingVirtualTextureHelper.SortEntry
                    {
                        weight = PhysicalTextureSlot.ComputeWeight(in stack.slots[i]),
                        index = i
                    };
                }

                // tmpSortedSlots is the sort's scratch buffer, and both buffers hold slotMaxCount
                // entries. Resetting the used count makes every ranked slot available again after
                // each sort.
                StreamingVirtualTextureHelper.Sort(stack.slotMaxCount, stack.sortedSlots, stack.tmpSortedSlots);
                stack.sortedSlotUsedCount = 0;
            }
        }


        /// <summary>
        /// Disposes every stack first, then frees the shared barrier array and nulls its pointer.
        /// </summary>
        public static unsafe void Dispose(ref StreamingVirtualTexturePhysical physical)
        {
            if(physical.stacks != null)
            {
                uint stackCount = (uint)physical.stacks.Length;
                for(uint s = 0; s < stackCount; ++s)
                {
                    PhysicalTextureStack.Dispose(ref physical.stacks[s]);
                }
            }
            if(physical.barriers != null)
            {
                GraphicsUnsafeUtility.Free(physical.barriers, Allocator.Persistent);
                physical.barriers = null;
            }
        }
    }
}
