/*
 * Sorts up to maxEntryCount entries on the GPU with a radix sort of 4 bits per pass, starting from
 * the least significant digit. It reads keys from a structured buffer or a 2D texture and can
 * carry an indirection payload along. Create sizes the scratch buffers and writes the constant
 * buffer once. For each 4-bit digit chosen by the mask, Execute records Count, CountReduce, a
 * one-group Scan, ScanAdd and Scatter, then swaps source and destination so the next pass reads
 * the last output. With DispatchIndirect, a setup kernel first runs on a GPU counter, and the
 * passes then dispatch from the argument buffers it receives.
 */
using System;
using Drasario.Common;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

using static Drasario.Graphics.GraphicsHelper;

namespace Drasario.Graphics
{
    public struct GPURadixSort
    {
        /// <summary>
        /// Options combined with bitwise OR; Everything is -1, which sets every bit.
        /// </summary>
        [Flags]
        public enum Flags
        {
            None = 0,
            DispatchIndirect = 1 << 0,
            OutputIndirection = 1 << 1,
            UseTexture2D = 1 << 2,
            Everything = -1
        }

        /// <summary>
        /// Local shader keywords that Execute switches on or off from the flags to select kernel
        /// variants.
        /// </summary>
        public static class Keywords
        {
            public static readonly string OutputIndirection = "RADIX_SORT_OUTPUT_INDIRECTION";
            public static readonly string UseTexture2D = "RADIX_SORT_USE_TEXTURE2D";
        }

        /// <summary>
        /// Kernel names looked up by Create. Each sorting pass runs the first five in this order,
        /// and SetupIndirectBuffers runs once before the passes.
        /// </summary>
        public static class Kernels
        {
            public const string Count = "Count";
            public const string CountReduce = "CountReduce";
            public const string Scan = "Scan";
            public const string ScanAdd = "ScanAdd";
            public const string Scatter = "Scatter";
            public const string SetupIndirectBuffers = "SetupIndirectBuffers";
        }

        public static class Uniforms
        {
            public static readonly int RadixSortConstantProperty = Shader.PropertyToID("_RadixSortConstant");
            public static readonly int BinProperty = Shader.PropertyToID("_Bin");

            public static readonly int SrcBufferProperty = Shader.PropertyToID("_SrcBuffer");
            public static readonly int SrcTextureProperty = Shader.PropertyToID("_SrcTexture");
            public static readonly int SrcTexture_TexelSizeProperty = Shader.PropertyToID("_SrcTexture_TexelSize");

            public static readonly int DstBufferProperty = Shader.PropertyToID("_DstBuffer");
            public static readonly int DstTextureProperty = Shader.PropertyToID("_DstTexture");

            public static readonly int WriteIndirectionBufferProperty = Shader.PropertyToID("_WriteIndirectionBuffer");
            public static readonly int ReadIndirectionBufferProperty = Shader.PropertyToID("_ReadIndirectionBuffer");

            public static readonly int WriteIndirectionTexProperty = Shader.PropertyToID("_WriteIndirectionTex");
            public static readonly int ReadIndirectionTexProperty = Shader.PropertyToID("_ReadIndirectionTex");

            public static readonly int ScratchBufferProperty = Shader.PropertyToID("_ScratchBuffer");
            public static readonly int ReducedScratchBufferProperty = Shader.PropertyToID("_ReducedScratchBuffer");
            public static readonly int IndirectArgsBufferProperty = Shader.PropertyToID("_IndirectArgsBuffer");
            public static readonly int ReducedIndirectArgsBufferProperty = Shader.PropertyToID("_ReducedIndirectArgsBuffer");
            public static readonly int RadixSortConstantUAVBufferProperty = Shader.PropertyToID("_RadixSortConstantUAVBuffer");
            public static readonly int EntryCountBufferProperty = Shader.PropertyToID("_EntryCountBuffer");
            /// <summary>
            /// Receives ComputeParameters.counterBufferIndex.
            /// </summary>
            public static readonly int _EntryCountIndexProperty = Shader.PropertyToID("_EntryCountIndex");
        }

        /// <summary>
        /// Inputs to Execute. The buffer fields are read when UseTexture2D is off and the texture
        /// fields when it is on. The indirection pair is bound only with OutputIndirection.
        /// </summary>
        public struct ComputeParameters
        {
            public GraphicsBuffer srcBuffer;
            public GraphicsBuffer dstBuffer;
            public GraphicsBuffer indirectionBuffer;
            public GraphicsBuffer tmpIndirectionBuffer;

            public RenderTextureData srcTexture;
            public RenderTextureData dstTexture;
            public RenderTextureData indirectionTexture;
            public RenderTextureData tmpIndirectionTexture;

            /// <summary>
            /// Passed as _SrcTexture_TexelSize, only when UseTexture2D is set.
            /// </summary>
            public Vector4 textureSize;

            /// <summary>
            /// Required with DispatchIndirect; without it Execute logs an error and returns a
            /// default result.
            /// </summary>
            public GraphicsBuffer counterBuffer;
            public uint counterBufferIndex;
            /// <summary>
            /// Chooses which 4-bit digits are sorted: a pass runs only when the mask has a set bit
            /// inside that digit, e.g. 0x0000FFFF runs the passes at offsets 0, 4, 8 and 12.
            /// </summary>
            public uint mask;
        }

        /// <summary>
        /// Names which member of each ping-pong pair ended up holding the sorted data; the scratch
        /// fields name the other member.
        /// </summary>
        public struct ComputeResult
        {
            public GraphicsBuffer resultBuffer;
            public GraphicsBuffer resultIndirectionBuffer;
            public GraphicsBuffer scratchBuffer;
            public GraphicsBuffer scratchIndirectionBuffer;

            public RenderTextureData resultTexture;
            public RenderTextureData resultIndirectionTexture;
            public RenderTextureData scratchTexture;
            public RenderTextureData scratchIndirectionTexture;
        }

        /// <summary>
        /// Four uints written raw into the four-int constantBuffer, so their order sets the layout
        /// the shader reads.
        /// </summary>
        public struct ConstantBuffer
        {
            public uint entryCount;
            public uint threadGroupCount;
            public uint reducedThreadGroupTotalCount;
            public uint reducedThreadGroupPerBinCount;
        }

        public struct Description
        {
            public ComputeShader shader;
            public uint maxEntryCount;
            public Flags flags;
        }

        /// <summary>
        /// Group counts X, Y, Z of one indirect dispatch, 12 bytes; indirectArgs and
        /// reducedIndirectArgs each hold one.
        /// </summary>
        public struct IndirectDispatchArguments
        {
            public uint threadGroupX;
            public uint threadGroupY;
            public uint threadGroupZ;
        }

        public const string DefaultComputeShaderName = "GPURadixSort";

        /// <summary>
        /// Each group covers 128 threads * 4 entries = 512 entries; 4 bits per pass give 16 bins
        /// and at most 8 passes over 32 bits.
        /// </summary>
        public const int RadixSort_ThreadsPerGroup = 128;
        public const int RadixSort_BitPerPass = 4;

        public const int RadixSort_BinCount = 1 <<RadixSort_BitPerPass;
        public const int RadixSort_ElementPerThread = 4;
        public const int RadixSort_ElementPerGroup = RadixSort_ThreadsPerGroup * RadixSort_ElementPerThread;

        public ComputeShader shader;
        public ComputeKernel countKernel;
        public ComputeKernel countReduceKernel;
        public ComputeKernel scanKernel;
        public ComputeKernel scanAddKernel;
        public ComputeKernel scatterKernel;
        public ComputeKernel setupIndirectBuffersKernel;

        /// <summary>
        /// A constant-target buffer for direct dispatch, and structured with DispatchIndirect so it
        /// can also be bound as the writable _RadixSortConstantUAVBuffer.
        /// </summary>
        public GraphicsBuffer constantBuffer;
        public GraphicsBuffer scratchBuffer;
        public GraphicsBuffer reducedScratchBuffer;
        public GraphicsBuffer indirectArgs;
        public GraphicsBuffer reducedIndirectArgs;

        public Flags flags;
        public uint maxEntryCount;

        public LocalKeyword keywordOutputIndirection;
        public LocalKeyword keywordUseTexture2D;

        /// <summary>
        /// Sizes everything for maxEntryCount and writes the constants once. For example, 1,000,000
        /// entries give threadGroupCount = ceil(1,000,000 / 512) = 1954 and a reduced count of
        /// ceil(1954 / 512) = 4. That means scratch holds 1954 * 16 = 31,264 ints and reduced
        /// scratch holds 64.
        /// </summary>
        public static GPURadixSort Create(in Description desc)
        {
            uint threadGroupCount = (desc.maxEntryCount + RadixSort_ElementPerGroup - 1) / RadixSort_ElementPerGroup;
            uint reducedThreadGroupTotalCount = (threadGroupCount + RadixSort_ElementPerGroup - 1) / RadixSort_ElementPerGroup;

            uint scratchSize = threadGroupCount * RadixSort_BinCount;
            uint reducedScratchSize = reducedThreadGroupTotalCount * RadixSort_BinCount;

            // From here the value counts reduced groups over all 16 bins, e.g. 4 becomes 64, which
            // is the form the dispatches and constants use.
            reducedThreadGroupTotalCount *= RadixSort_BinCount;

            // The Scan kernel runs as a single group of 512 entries, so the bin-multiplied reduced
            // count may not exceed 512. That caps threadGroupCount at 16,384 and maxEntryCount at
            // 8,388,608. The default result leaves IsCreated false.
            if (reducedThreadGroupTotalCount > RadixSort_ElementPerGroup)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>("Too much entry to sort. Tbh real-time performance will be really poor anyway...");

                return default;
            }

            // Argument buffers are only allocated for indirect dispatch; otherwise they stay null.
            bool indirectDispatch = (desc.flags & Flags.DispatchIndirect) > 0;
            var constantBufferTarget = (desc.flags & Flags.DispatchIndirect) > 0 ?
                    GraphicsBuffer.Target.Structured : GraphicsBuffer.Target.Constant;

            var sort = new GPURadixSort()
            {
                shader = desc.shader,
                countKernel = ComputeKernel.TryCreate(desc.shader, Kernels.Count),
                countReduceKernel = ComputeKernel.TryCreate(desc.shader, Kernels.CountReduce),
                scanKernel = ComputeKernel.TryCreate(desc.shader, Kernels.Scan),
                scanAddKernel = ComputeKernel.TryCreate(desc.shader, Kernels.ScanAdd),
                scatterKernel = ComputeKernel.TryCreate(desc.shader, Kernels.Scatter),
                setupIndirectBuffersKernel = ComputeKernel.TryCreate(desc.shader, Kernels.SetupIndirectBuffers),
                constantBuffer = new GraphicsBuffer(constantBufferTarget, 4, sizeof(int)),
                scratchBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, (int)scratchSize, sizeof(int)),
                reducedScratchBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, (int)reducedScratchSize, sizeof(int)),
                indirectArgs = indirectDispatch ? new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments, 1, UnsafeUtility.SizeOf<IndirectDispatchArguments>()) : null,
                reducedIndirectArgs = indirectDispatch ? new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments, 1, UnsafeUtility.SizeOf<IndirectDispatchArguments>()) : null,
                flags = desc.flags,
                maxEntryCount = desc.maxEntryCount,
                keywordOutputIndirection = new LocalKeyword(desc.shader, Keywords.OutputIndirection),
                keywordUseTexture2D = new LocalKeyword(desc.shader, Keywords.UseTexture2D)
            };

            sort.constantBuffer.name = "RadixSortConstantBuffer";
            sort.scratchBuffer.name = "RadixSortScratchBuffer";
            sort.reducedScratchBuffer.name = "RadixSortReducedScratchBuffer";

            if (sort.indirectArgs != null)
                sort.indirectArgs.name = "RadixSortIndirectArgs";

            if (sort.reducedIndirectArgs != null)
                sort.reducedIndirectArgs.name = "RadixSortReducedIndirectArgs";

            {
                // reducedThreadGroupPerBinCount divides the bin-multiplied total back down, e.g.
                // 64 gives 4. entryCount starts as maxEntryCount. With DispatchIndirect the setup
                // kernel also receives this buffer as a writable binding on each Execute.
                ConstantBuffer cs = new ConstantBuffer()
                {
                    entryCount = desc.maxEntryCount,
                    threadGroupCount = threadGroupCount,
                    reducedThreadGroupTotalCount = reducedThreadGroupTotalCount,
                    reducedThreadGroupPerBinCount = (reducedThreadGroupTotalCount + RadixSort_BinCount - 1) / RadixSort_BinCount
                };

                // One-element temporary array used only to upload the struct through SetData.
                var nativeArray = new NativeArray<ConstantBuffer>(1, Allocator.Temp, NativeArrayOptions.UninitializedMemory);
                nativeArray[0] = cs;

                sort.constantBuffer.SetData(nativeArray);
            }

            return sort;
        }

        /// <summary>
        /// Records every pass into cmdBuffer and returns which buffers or textures hold the result.
        /// The work only runs when the command buffer executes, so the result names buffers rather
        /// than sorted data. A default result is returned when maxEntryCount is zero or when
        /// DispatchIndirect lacks a counter buffer.
        /// </summary>
        public static ComputeResult Execute(in GPURadixSort radixSort, in ComputeParameters computeParams, CommandBuffer cmdBuffer)
        {
            if (radixSort.maxEntryCount == 0)
                return default;

            ComputeResult computeResult = default;

            cmdBuffer.BeginSample("Radix Sort");

            bool dispatchIndirect = (radixSort.flags & Flags.DispatchIndirect) > 0;
            bool outputIndirection = (radixSort.flags & Flags.OutputIndirection) > 0;
            bool useTex2D = (radixSort.flags & Flags.UseTexture2D) > 0;

            if (dispatchIndirect)
            {
                if (computeParams.counterBuffer == null)
                {
                    IDrasarioLogger.LogError<GraphicsLogTag>(DefaultComputeShaderName, "Asking for DispatchIndirect but no countBuffer is set.");

                    return default;
                }

                // Binds the constants as a writable buffer, both argument buffers and the counter
                // buffer with its element index to the setup kernel. It is dispatched as one group
                // ahead of every pass that reads those buffers.
                radixSort.setupIndirectBuffersKernel.SetComputeBufferParam(cmdBuffer, Uniforms.RadixSortConstantUAVBufferProperty, radixSort.constantBuffer);
                radixSort.setupIndirectBuffersKernel.SetComputeBufferParam(cmdBuffer, Uniforms.IndirectArgsBufferProperty, radixSort.indirectArgs);
                radixSort.setupIndirectBuffersKernel.SetComputeBufferParam(cmdBuffer, Uniforms.ReducedIndirectArgsBufferProperty, radixSort.reducedIndirectArgs);

                radixSort.setupIndirectBuffersKernel.SetComputeBufferParam(cmdBuffer, Uniforms.EntryCountBufferProperty, computeParams.counterBuffer);

                cmdBuffer.SetComputeIntParam(radixSort.shader, Uniforms._EntryCountIndexProperty, (int)computeParams.counterBufferIndex);

                radixSort.setupIndirectBuffersKernel.Dispatch(cmdBuffer, 1, 1, 1);
            }

            // Same sizing as in Create, used only for the direct dispatches below.
            uint threadGroupCount = (radixSort.maxEntryCount + RadixSort_ElementPerGroup - 1) / RadixSort_ElementPerGroup;
            uint reducedThreadGroupTotalCount = (threadGroupCount + RadixSort_ElementPerGroup - 1) / RadixSort_ElementPerGroup;
            reducedThreadGroupTotalCount *= RadixSort_BinCount;

            // Binds the whole four-uint constant buffer for all kernels of the shader.
            cmdBuffer.SetComputeConstantBufferParam(radixSort.shader, Uniforms.RadixSortConstantProperty, radixSort.constantBuffer,
                                                    0, UnsafeUtility.SizeOf<ConstantBuffer>());

            GraphicsBuffer srcBuffer = computeParams.srcBuffer;
            GraphicsBuffer dstBuffer = computeParams.dstBuffer;

            // The indirection pair starts crossed. The first pass reads indirection from
            // computeParams.tmpIndirectionBuffer and writes into computeParams.indirectionBuffer,
            // and the textures follow the same pattern.
            GraphicsBuffer indirectionBuffer = computeParams.tmpIndirectionBuffer;
            GraphicsBuffer tmpIndirectionBuffer = computeParams.indirectionBuffer;

            RenderTextureData srcTexture = computeParams.srcTexture;
            RenderTextureData dstTexture = computeParams.dstTexture;

            RenderTextureData indirectionTexture = computeParams.tmpIndirectionTexture;
            RenderTextureData tmpIndirectionTexture = computeParams.indirectionTexture;

            // Scratch buffers are bound globally, so the counting, scanning and scatter kernels
            // all share them across passes.
            cmdBuffer.SetGlobalBuffer(Uniforms.ScratchBufferProperty, radixSort.scratchBuffer);
            cmdBuffer.SetGlobalBuffer(Uniforms.ReducedScratchBufferProperty, radixSort.reducedScratchBuffer);

            if (useTex2D)
            {
                cmdBuffer.SetComputeVectorParam(radixSort.shader, Uniforms.SrcTexture_TexelSizeProperty, computeParams.textureSize);
            }

            // Keywords are set on every call because the same shader may be shared by sorters with
            // different flags.
            cmdBuffer.SetKeyword(radixSort.shader, in radixSort.keywordOutputIndirection, outputIndirection);
            cmdBuffer.SetKeyword(radixSort.shader, in radixSort.keywordUseTexture2D, useTex2D);

            // Window over the current digit, 0xF at bitOffset 0, moved 4 bits left after each
            // iteration to follow bitOffset.
            uint mask = (1u << RadixSort_BitPerPass) - 1u;

            // Eight iterations with bitOffset 0, 4, ..., 28.
            for (uint bitOffset = 0; bitOffset < 32; bitOffset += RadixSort_BitPerPass)
            {
                // A digit outside the mask records nothing and leaves the current source and
                // destination as they are.
                if ((mask & computeParams.mask) > 0)
                {
                    // _Bin carries the bit offset of the digit this pass sorts.
                    cmdBuffer.SetComputeIntParam(radixSort.shader, Uniforms.BinProperty, (int)bitOffset);

                    // Source and destination are rebound every pass because they are swapped at
                    // its end.
                    if (useTex2D)
                    {
                        cmdBuffer.SetGlobalTexture(Uniforms.SrcTextureProperty, srcTexture.RenderTargetID);
                        cmdBuffer.SetGlobalTexture(Uniforms.DstTextureProperty, dstTexture.RenderTargetID);
                    }
                    else
                    {
                        cmdBuffer.SetGlobalBuffer(Uniforms.SrcBufferProperty, srcBuffer);
                        cmdBuffer.SetGlobalBuffer(Uniforms.DstBufferProperty, dstBuffer);
                    }

                    // Count uses the full group count and CountReduce uses the reduced,
                    // bin-multiplied count, either from the argument buffers or from the values
                    // computed above.
                    if (dispatchIndirect)
                    {
                        radixSort.countKernel.DispatchIndirect(cmdBuffer, radixSort.indirectArgs, 0);
                        radixSort.countReduceKernel.DispatchIndirect(cmdBuffer, radixSort.reducedIndirectArgs, 0);
                    }
                    else
                    {
                        radixSort.countKernel.Dispatch(cmdBuffer, (int)threadGroupCount, 1, 1);
                        radixSort.countReduceKernel.Dispatch(cmdBuffer, (int)reducedThreadGroupTotalCount, 1, 1);
                    }

                    // Scan always runs as a single group, which is why Create rejects sizes whose
                    // reduced count exceeds 512.
                    radixSort.scanKernel.Dispatch(cmdBuffer, 1, 1, 1);

                    // Indirection bindings are per-kernel and set again each pass because the pair
                    // is swapped after every pass.
                    if (outputIndirection)
                    {
                        if (useTex2D)
                        {
                            radixSort.scatterKernel.SetComputeTextureParam(cmdBuffer, Uniforms.ReadIndirectionTexProperty, indirectionTexture.RenderTargetID);
                            radixSort.scatterKernel.SetComputeTextureParam(cmdBuffer, Uniforms.WriteIndirectionTexProperty, tmpIndirectionTexture.RenderTargetID);
                        }
                        else
                        {
                            radixSort.scatterKernel.SetComputeBufferParam(cmdBuffer, Uniforms.ReadIndirectionBufferProperty, indirectionBuffer);
                            radixSort.scatterKernel.SetComputeBufferParam(cmdBuffer, Uniforms.WriteIndirectionBufferProperty, tmpIndirectionBuffer);
                        }
                    }

                    // ScanAdd follows the reduced count and Scatter the full count, mirroring the
                    // counting kernels.
                    if (dispatchIndirect)
                    {
                        radixSort.scanAddKernel.DispatchIndirect(cmdBuffer, radixSort.reducedIndirectArgs, 0);
                        radixSort.scatterKernel.DispatchIndirect(cmdBuffer, radixSort.indirectArgs, 0);
                    }
                    else
                    {
                        radixSort.scanAddKernel.Dispatch(cmdBuffer, (int)reducedThreadGroupTotalCount, 1, 1);
                        radixSort.scatterKernel.Dispatch(cmdBuffer, (int)threadGroupCount, 1, 1);
                    }

                    // This pass's destination becomes the next pass's source. Buffer and texture
                    // pairs are both swapped whatever the mode.
                    Swap(ref srcBuffer, ref dstBuffer);

                    Swap(ref indirectionBuffer, ref tmpIndirectionBuffer);

                    Swap(ref srcTexture, ref dstTexture);
                    Swap(ref indirectionTexture, ref tmpIndirectionTexture);
                }

                // Refreshed on every iteration, so after the loop it reflects the last pass that
                // ran. An even number of passes leaves the result in the original source, and an
                // odd number in the original destination. With a zero mask nothing is dispatched
                // and the result names the original source.
                computeResult = new ComputeResult()
                {
                    resultBuffer = srcBuffer,
                    resultIndirectionBuffer = indirectionBuffer,
                    scratchBuffer = dstBuffer,
                    scratchIndirectionBuffer = tmpIndirectionBuffer,

                    resultTexture = srcTexture,
                    resultIndirectionTexture = indirectionTexture,
                    scratchTexture = dstTexture,
                    scratchIndirectionTexture = tmpIndirectionTexture
                };

                // Moves the window onto the next digit in step with bitOffset.
                mask <<= RadixSort_BitPerPass;
            }

            cmdBuffer.EndSample("Radix Sort");

            return computeResult;
        }

        /// <summary>
        /// Releases the five buffers that Create allocated.
        /// </summary>
        public static void Dispose(ref GPURadixSort radixSort)
        {
            ReleaseGraphicsBuffer(ref radixSort.constantBuffer);
            ReleaseGraphicsBuffer(ref radixSort.scratchBuffer);
            ReleaseGraphicsBuffer(ref radixSort.reducedScratchBuffer);
            ReleaseGraphicsBuffer(ref radixSort.indirectArgs);
            ReleaseGraphicsBuffer(ref radixSort.reducedIndirectArgs);
        }

        /// <summary>
        /// False for the default value Create returns when it rejects the size, because its shader
        /// and buffers are null.
        /// </summary>
        public static bool IsCreated(ref GPURadixSort radixSort)
        {
            return radixSort.shader != null && radixSort.constantBuffer != null && radixSort.scratchBuffer != null;
        }
    }
}
