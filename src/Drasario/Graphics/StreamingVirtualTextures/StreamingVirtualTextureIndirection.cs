/*
 * Tracks, for each stack of streaming virtual texture pages, which pages are resident and where
 * each indirection entry points, and uploads changed indirection data to video memory. Each
 * IndirectionStack keeps a residency bitfield indexed by page pixel, an upload buffer of packed
 * IndirectionData words (slot x, slot y, mip) and a record of the textures changed since the last
 * upload. Per update, MapIndirections runs first, then writes go through mapIndirectionData with
 * AddModifiedTexture for each touched texture, then UnmapIndirections copies the modified ranges
 * or whole buffers and clears the records. Dispose releases each stack's buffer and native memory.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine.Experimental.Rendering;
using Unity.Burst;
using Unity.Collections;

namespace Drasario.Graphics.StreamingVirtualTextures
{
    public unsafe struct StreamingVirtualTextureIndirection
    {
        /// <summary>
        /// One 32-bit word of a bit array. The instance methods treat this word as the first of a
        /// contiguous run, so indices above 31 reach later words in memory, and the caller must use
        /// the first element of an array long enough for the index.
        /// </summary>
        public struct BoolArray32
        {
            public uint bitfield;

            /// <summary>
            /// Splits a bit index into a word and a bit within that word: index 37 gives binIndex 1
            /// (37 &gt;&gt; 5) and bitIndex 5 (37 - 32).
            /// </summary>
            public static void ComputeIndices(uint index, out uint binIndex, out uint bitIndex)
            {
                binIndex = index >> 5;
                bitIndex = index - (binIndex << 5);
            }

            /// <summary>
            /// Reads bit index of the array that starts at this word.
            /// </summary>
            public bool Get(uint index)
            {
                ComputeIndices(index, out uint binIndex, out uint bitIndex);
                // Pins this struct so it can be indexed as the start of the caller's array;
                // binIndex is not checked, so the caller keeps it inside that array.
                fixed (BoolArray32* words = &this)
                {
                    return (words[binIndex].bitfield & (1u << (int)bitIndex)) > 0;
                }
            }

            /// <summary>
            /// Sets bit index of the array that starts at this word; atomic, since the feedback
            /// jobs set bits of one array side by side.
            /// </summary>
            public void MakeResident(uint index)
            {
                ComputeIndices(index, out uint binIndex, out uint bitIndex);
                fixed (BoolArray32* words = &this)
                {
                    StreamingVirtualTextureProcessFeedbackWork.InterlockedOr(&words[binIndex].bitfield, 1u << (int)bitIndex);
                }
            }
        }

        /// <summary>
        /// A heap array of words holding one bit per entry, used for the set of textures modified
        /// since the last upload. Its static methods update words with a plain read-modify-write,
        /// unlike the interlocked BoolArray32.MakeResident.
        /// </summary>
        public struct BitfieldArray
        {
            public BoolArray32[] data;

            public static BitfieldArray Create(uint count)
            {
                // Rounds the bit count up to whole words: 100 bits give (100 + 31) >> 5 = 4 words,
                // and 0 bits give an empty array.
                return new BitfieldArray
                {
                    data = new BoolArray32[(count + 31) >> 5]
                };
            }

            public static void Dispose(ref BitfieldArray arr)
            {
                arr.data = null;
            }

            public static void Reset(ref BitfieldArray arr)
            {
                // Zeroes every word in one block write. data must have been created, because after
                // Dispose it is null and reading its Length throws.
                fixed(BoolArray32 *ptr = arr.data)
                {
                    UnsafeUtility.MemSet(ptr, 0, UnsafeUtility.SizeOf<BoolArray32>() * arr.data.Length);
                }
            }

            public static bool IsResident(in BitfieldArray arr, uint index)
            {
                BoolArray32.ComputeIndices(index, out uint binIndex, out uint bitIndex);
                // Reads the bit through the managed array, so an index past the end throws instead
                // of reading beyond it.
                return (arr.data[binIndex].bitfield & (1 << (int)bitIndex)) > 0; 
            }

            public static void MakeResident(ref BitfieldArray arr, uint pixelIndex)
            {
                BoolArray32.ComputeIndices(pixelIndex, out uint binIndex, out uint bitIndex);
                arr.data[binIndex].bitfield |= (1u << (int)bitIndex);
            }

            public static void Evict(ref BitfieldArray arr, uint pixelIndex)
            {
                BoolArray32.ComputeIndices(pixelIndex, out uint binIndex, out uint bitIndex);
                // Clears only the chosen bit and leaves the other 31 bits of the word as they
                // were.
                arr.data[binIndex].bitfield = arr.data[binIndex].bitfield & ~(1u << (int)bitIndex);
            }
        }

        /// <summary>
        /// One 32-bit indirection entry: bits 0-11 hold physical slot x, bits 12-23 slot y and bits
        /// 24-31 the mip.
        /// </summary>
        public struct IndirectionData
        {
            public const uint InvalidValue = 0xFFFFFFFF;
            public const uint MaxMipValue = 0xFF;
            /// <summary>
            /// The all-ones word marks an entry with no page behind it; IsValid compares against
            /// it.
            /// </summary>
            public static readonly IndirectionData Invalid = new IndirectionData {slotX_slotY_mip = InvalidValue };
            public uint slotX_slotY_mip;
            public static uint PackSlot(uint slotX, uint slotY)
            {
                // Masks each coordinate to 12 bits, so slots range over 0..4095 and larger values
                // lose their high bits: PackSlot(5, 3) = 5 | (3 << 12) = 0x3005.
                return (slotX & 0xFFF) | ((slotY & 0xFFF) << 12);
            }

            public static uint UnpackMip(uint packed)
            {
                return (packed >> 24) & MaxMipValue;
            }

            public static IndirectionData Pack(uint slotX, uint slotY, uint mip)
            {
                IndirectionData data;
                data.slotX_slotY_mip = PackSlot(slotX, slotY);
                // Puts the mip in the top byte above the slot bits: Pack(5, 3, 2) gives
                // 0x02003005.
                data.slotX_slotY_mip |= (mip & MaxMipValue) << 24;
                return data;
            }

            /// <summary>
            /// Reverses Pack through a pointer, so it can read straight from mapped indirection
            /// memory.
            /// </summary>
            public static void Unpack(IndirectionData* data, out uint slotX, out uint slotY, out uint mip)
            {
                uint packed = data->slotX_slotY_mip;
                slotX = packed & 0xFFF;
                slotY = (packed >> 12) & 0xFFF;
                mip = (packed >> 24) & MaxMipValue;
            }

            public static bool IsValid(IndirectionData* data)
            {
                return data->slotX_slotY_mip != IndirectionData.InvalidValue;
            }
        };

        /// <summary>
        /// Per-stack state: shader property IDs for binding, the page residency bits, the upload
        /// buffer with its layout and CPU mapping, and the textures modified since the last upload.
        /// </summary>
        public struct IndirectionStack
        {
            public string name;
            public int    propertyNameID;
            public int    sizePropertyNameID;
            public int    mipBiasPropertyNameID;

            public BoolArray32[]           stateBitfield;
            public IndirectionTextureBufferDescription bufferDesc;
            public GraphicsUploadBuffer    buffer;
            /// <summary>
            /// Non-null only between MapIndirections and UnmapIndirections, where it points into
            /// the mapped upload buffer.
            /// </summary>
            public IndirectionData*        mapIndirectionData;
            public byte*                   mipShadow;
            public uint                    lowResMipCount;
            public float                   mipBias;

            /// <summary>
            /// One bit per texture index, so AddModifiedTexture records each texture once per
            /// upload. The indices array keeps the recorded textures in insertion order and must
            /// have room for every distinct texture added.
            /// </summary>
            public BitfieldArray           frameModifiedTextureBitfield;
            public uint                    frameModifiedTextureCount;
            public uint[]                  frameModifiedTextureIndices;

            /// <summary>
            /// The same bit lookup as BitfieldArray.IsResident, applied to the stack's page
            /// residency words.
            /// </summary>
            public static bool IsPageResident(in IndirectionStack stack, uint pixelIndex)
            {
                BoolArray32.ComputeIndices(pixelIndex, out uint binIndex, out uint bitIndex);
                return (stack.stateBitfield[binIndex].bitfield & (1 << (int)bitIndex)) > 0;
            }

            public static void MakePageResident(ref IndirectionStack stack, uint pixelIndex)
            {
                BoolArray32.ComputeIndices(pixelIndex, out uint binIndex, out uint bitIndex);
                // Plain read-modify-write, unlike the interlocked BoolArray32.MakeResident.
                stack.stateBitfield[binIndex].bitfield |= (1u << (int)bitIndex);
            }

            public static void EvictPage(ref IndirectionStack stack, uint pixelIndex)
            {
                BoolArray32.ComputeIndices(pixelIndex, out uint binIndex, out uint bitIndex);
                stack.stateBitfield[binIndex].bitfield = stack.stateBitfield[binIndex].bitfield & ~(1u << (int)bitIndex);
            }
        };

        /// <summary>
        /// Layout of a stack's indirection buffer. Each texture owns a run of
        /// pageCountPerTextureMipChain entries starting at textureIndex times that count, and
        /// UnmapIndirections weighs the number of modified textures against sliceCount.
        /// </summary>
        public struct IndirectionTextureBufferDescription
        {
            public uint textureSize;
            public uint textureMipCount;
            public uint indirectionSize;
            public uint pageCountPerTextureMipChain;
            public uint textureCount;
            public uint sliceCount;
            public uint firstTextureIndex;
        }


        public struct TextureDescription
        {
            public AssetGUID guid;
            public GraphicsBindlessTextureHandle handle;
            public int width;
            public int height;
            public int mipCount;
            public uint arrayIndex;
            public uint stackIndex;
            public uint materialSetIndex;
        }

        public IndirectionStack[]      stacks;
        public GraphicsBindlessTextureDescription[] textures;
        public uint[]              textureIndices;

        public enum UploadType
        {
            None,
            PerTexture,
            All
        }

        /// <summary>
        /// Skips the loop when stacks is null. mipShadow is nulled after it is freed, so a second
        /// call does not free it again.
        /// </summary>
        public static unsafe void Dispose(ref StreamingVirtualTextureIndirection indirection)
        {
            if (indirection.stacks != null)
            {
                for (uint stackIndex = 0; stackIndex < indirection.stacks.Length; ++stackIndex)
                {
                    ref var stack = ref indirection.stacks[stackIndex];
                    GraphicsUploadBuffer.Dispose(ref stack.buffer);
                    if (stack.mipShadow != null)
                    {
                        GraphicsUnsafeUtility.Free(stack.mipShadow, Allocator.Persistent);
                        stack.mipShadow = null;
                    }
                    stack.stateBitfield = null;
                    stack.mapIndirectionData = null;
                    BitfieldArray.Dispose(ref stack.frameModifiedTextureBitfield);
                    stack.frameModifiedTextureIndices = null;
                    stack.frameModifiedTextureCount = 0;

                }
            }
            indirection.textures = null;
        }

        /// <summary>
        /// Clears the modified-texture records of every stack. UnmapIndirections calls it once
        /// uploads are recorded, so the next frame starts with an empty list.
        /// </summary>
        static void Reset(ref StreamingVirtualTextureIndirection indirection)
        {
            for (uint stackIndex = 0; stackIndex < indirection.stacks.Length; ++stackIndex)
            {
                ref var stack = ref indirection.stacks[stackIndex];
                BitfieldArray.Reset(ref stack.frameModifiedTextureBitfield);
                stack.frameModifiedTextureCount = 0;
            }
        }

        /// <summary>
        /// Records textureIndex as modified on the stack only once: the bitfield test skips
        /// duplicates, so adding texture 7 twice appends it to the index list only the first time.
        /// </summary>
        public static void AddModifiedTexture(ref StreamingVirtualTextureIndirection indirection, uint stackIndex, uint textureIndex)
        {
            ref var stack = ref indirection.stacks[stackIndex];
            if (!BitfieldArray.IsResident(in stack.frameModifiedTextureBitfield, textureIndex))
            {
                BitfieldArray.MakeResident(ref stack.frameModifiedTextureBitfield, textureIndex);
                stack.frameModifiedTextureIndices[stack.frameModifiedTextureCount++] = textureIndex;
            }
        }

        /// <summary>
        /// Map the indirection data of each stack that is not mapped yet
        /// Returns false if a mapping failed or if a stack was already mapped
        /// </summary>
        public static bool MapIndirections(ref StreamingVirtualTextureIndirection indirection)
        {
            bool success = true;

            for (uint stackIndex = 0; stackIndex < indirection.stacks.Length; ++stackIndex)
            {
                ref var stack = ref indirection.stacks[stackIndex];
                // Mapping is tried only on unmapped stacks, and the loop goes on after a failure,
                // so the other stacks still get mapped.
                if (stack.mapIndirectionData == null)
                {
                    stack.mapIndirectionData = GraphicsUploadBuffer.Map<IndirectionData>(in stack.buffer);
                    success &= stack.mapIndirectionData != null;
                }
                else
                {
                    success = false;
                }
            }

            return success;
        }
        
        /// <summary>
        /// For every mapped stack, drops the CPU pointer, unmaps the buffer and, depending on
        /// uploadType, records copies to video memory on cmdBuffer. None only unmaps and leaves the
        /// modified records to build up until a later upload.
        /// </summary>
        public static void UnmapIndirections(ref StreamingVirtualTextureIndirection indirection, CommandBuffer cmdBuffer = null, UploadType uploadType = UploadType.None)
        {
            for (uint stackIndex = 0; stackIndex < indirection.stacks.Length; ++stackIndex)
            {
                ref var stack = ref indirection.stacks[stackIndex];
                if (stack.mapIndirectionData != null)
                {
                    // The pointer is cleared along with the unmap, so the stack reads as unmapped
                    // and the next MapIndirections maps it again.
                    stack.mapIndirectionData = null;
                    GraphicsUploadBuffer.Unmap<IndirectionData>(in stack.buffer);

                    if (uploadType == UploadType.PerTexture)
                    {
                        if (stack.buffer.type == NativeFallbackType.Unity)
                        {
                        // When more than half the slices changed, one full copy replaces the
                        // per-texture ranges. With sliceCount 16, nine modified textures (18 > 16)
                        // copy the whole buffer, while eight (16) issue eight range copies.
                        if (stack.frameModifiedTextureCount * 2 > stack.bufferDesc.sliceCount)
                        {
                                GraphicsUploadBuffer.CopyToVideo(in stack.buffer, cmdBuffer, NativeGraphics.ResourceStageFlags.ShaderRead);
                            }
                            else
                            {
                                for (uint i = 0; i < stack.frameModifiedTextureCount; ++i)
                                {
                                    uint textureIndex = stack.frameModifiedTextureIndices[i];
                                    // A texture's mip chain pages are contiguous, so texture 3
                                    // with 85 pages per chain copies entries 255 to 339.
                                    uint offset = textureIndex * stack.bufferDesc.pageCountPerTextureMipChain;
                                    uint count = stack.bufferDesc.pageCountPerTextureMipChain;
                                    UnityUploadBuffer.CopyRangeToVideo<IndirectionData>(in stack.buffer.unity, cmdBuffer, offset, count);
                                }
                            }
                        }
                        else
                        {
                            for (uint i = 0; i < stack.frameModifiedTextureCount; ++i)
                            {
                                uint textureIndex = stack.frameModifiedTextureIndices[i];
                                uint offset = textureIndex * stack.bufferDesc.pageCountPerTextureMipChain;
                                uint count = stack.bufferDesc.pageCountPerTextureMipChain;
                                // Stage flags chain the copies: the first copy starts from
                                // shader-read, the last returns to shader-read, and the ones
                                // between stay in copy-write. A single modified texture gets
                                // shader-read on both sides.
                                var leadingFlags = i == 0 ? NativeGraphics.ResourceStageFlags.ShaderRead : NativeGraphics.ResourceStageFlags.CopyWrite;
                                var trailingFlags = i == (stack.frameModifiedTextureCount - 1) ? NativeGraphics.ResourceStageFlags.ShaderRead : NativeGraphics.ResourceStageFlags.CopyWrite;
                                NativeUploadBuffer.CopyToVideo(stack.buffer.native, cmdBuffer, offset, count, leadingFlags, trailingFlags);
                            }
                        }
                    }
                    else if (uploadType == UploadType.All)
                    {
                        GraphicsUploadBuffer.CopyToVideo(stack.buffer, cmdBuffer, NativeGraphics.ResourceStageFlags.ShaderRead);
                    }
                }
            }

            // Any upload clears the modified lists of all stacks, including stacks that were not
            // mapped in this call.
            if (uploadType != UploadType.None)
            {
                Reset(ref indirection);
            }
        }
    }
}
