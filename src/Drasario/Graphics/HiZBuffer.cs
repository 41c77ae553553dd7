/*
 * Builds a hierarchical depth pyramid on the GPU by recording compute dispatches into a command
 * buffer. HiZBuffer only holds three kernels looked up by name in one compute shader: Create fills
 * them, IsValid checks the main kernel, and Dispose releases all three. GenerateMipPyramid writes
 * several mips per dispatch in batches. It can first resample the depth input into mip 0 with
 * DownzsampleDepth when the input's scaled size differs from the target.
 * GenerateMipPyramidMipByMip writes one mip per dispatch and selects shader variants for odd
 * source sizes. Each step passes its state through keywords and compute parameters set on the
 * command buffer just before each dispatch, so the order of calls inside each method matters.
 */
#region

using UnityEngine;
using UnityEngine.Rendering;

#endregion

namespace Drasario.Graphics
{
    public struct HiZBuffer
    {
        public static class Uniforms
        {
            public static readonly int DepthSliceProperty = Shader.PropertyToID("_DepthSlice");
            public static readonly int SourceMipProperty = Shader.PropertyToID("_SourceMip");
            public static readonly int SourceMipIndexProperty = Shader.PropertyToID("_SourceMipIndex");
            public static readonly int DestMip1Property = Shader.PropertyToID("_DestMip1");
            public static readonly int DestMip2Property = Shader.PropertyToID("_DestMip2");
            public static readonly int DestMip3Property = Shader.PropertyToID("_DestMip3");
            public static readonly int DestMip4Property = Shader.PropertyToID("_DestMip4");
            public static readonly int Src_TexelSizeProperty = Shader.PropertyToID("_Src_TexelSize");
            public static readonly int Dst_TexelSizeProperty = Shader.PropertyToID("_Dst_TexelSize");
            public static readonly int TempDepthProperty = Shader.PropertyToID("_TempDepth");
        }

        public static class Keywords
        {
            public static readonly GlobalKeyword Texture2DArray = GlobalKeyword.Create("TEXTURE_2D_ARRAY");
            public static readonly GlobalKeyword HiZMipBatchSize_1 = GlobalKeyword.Create("HIZ_MIP_BATCH_SIZE_1");
            public static readonly GlobalKeyword HiZMipBatchSize_2 = GlobalKeyword.Create("HIZ_MIP_BATCH_SIZE_2");
            public static readonly GlobalKeyword HiZMipBatchSize_3 = GlobalKeyword.Create("HIZ_MIP_BATCH_SIZE_3");
            public static readonly GlobalKeyword InputDepth = GlobalKeyword.Create("INPUT_DEPTH");

            /// <summary>
            /// Indexed by ratio - 1. Ratio has bit 0 set for an odd source width and bit 1 for an
            /// odd source height, so 1 selects INPUT_ODD_X, 2 selects INPUT_ODD_Y and 3 selects
            /// INPUT_ODD_XY.
            /// </summary>
            public static readonly GlobalKeyword[] InputRatio =
            {
                GlobalKeyword.Create("INPUT_ODD_X"), GlobalKeyword.Create("INPUT_ODD_Y"),
                GlobalKeyword.Create("INPUT_ODD_XY")
            };
        }

        public static class Kernels
        {
            public const string BuildHiZMip = "BuildHiZMip";
            public const string BuildHiZMipByMip = "BuildHiZMipByMip";
            public const string BuildHiZGenericDownsampling = "BuildHiZGenericDownsampling";
        }

        /// <summary>
        /// Only batch sizes 1 to 3 have a keyword; a batch of MaxMipBatchSize mips runs with all
        /// three disabled.
        /// </summary>
        private static GlobalKeyword[] MipBatchSizeKeywords = new GlobalKeyword[]
        {
            Keywords.HiZMipBatchSize_1, Keywords.HiZMipBatchSize_2, Keywords.HiZMipBatchSize_3,
        };

        /// <summary>
        /// Upper bound on mips per dispatch, matching the four DestMip texture slots.
        /// </summary>
        public const int MaxMipBatchSize = 4;
        public ComputeKernel buildHiZMipKernel;
        public ComputeKernel buildHiZMipByMipKernel;
        public ComputeKernel buildHiZGenericDownsamplingKernel;

        public static HiZBuffer Create(ComputeShader shader)
        {
            var hiZBuffer = new HiZBuffer();
            // Every kernel is looked up by name in the same shader; IsValid later looks only at
            // the first of them.
            hiZBuffer.buildHiZMipKernel = ComputeKernel.TryCreate(shader, Kernels.BuildHiZMip);
            hiZBuffer.buildHiZMipByMipKernel = ComputeKernel.TryCreate(shader, Kernels.BuildHiZMipByMip);
            hiZBuffer.buildHiZGenericDownsamplingKernel =
                ComputeKernel.TryCreate(shader, Kernels.BuildHiZGenericDownsampling);
            return hiZBuffer;
        }

        public static bool IsValid(in HiZBuffer hiz) => ComputeKernel.IsValid(in hiz.buildHiZMipKernel);

        /// <param name="batchSize">The MIP batching size to use. 1 dispatch = 1 MIP, 4 dispatch = 4 MIPS. By example having 8 mip and a mip batch size = 4 means 2 dispatch.</param>
        public static void GenerateMipPyramid(in HiZBuffer hiz, CommandBuffer cmdBuffer,
            RenderTextureData inputDepth, RenderTargetIdentifier outputTexture,
            RenderTextureDescriptor descriptor, int batchSize = MaxMipBatchSize, bool downsampleDepth = true)
        {
            // Maps the descriptor's size and mip count onto the main overload with slice 0;
            // downsampleDepth becomes that overload's rescale flag.
            GenerateMipPyramid(hiz, cmdBuffer, inputDepth, outputTexture, descriptor.width, descriptor.height,
                descriptor.mipCount, 0, batchSize, downsampleDepth);
        }

        public static void GenerateMipPyramid(in HiZBuffer hiz, CommandBuffer cmdBuffer,
            RenderTextureData inputDepth, RenderTexture outputTexture)
        {
            // Uses the texture's own size and mip count with every default: slice 0, batches of
            // MaxMipBatchSize, and rescaling on.
            GenerateMipPyramid(hiz, cmdBuffer, inputDepth, outputTexture, outputTexture.width, outputTexture.height,
                outputTexture.mipmapCount);
        }

        public static void Dispose(ref HiZBuffer hiz)
        {
            ComputeKernel.Dispose(ref hiz.buildHiZMipKernel);
            ComputeKernel.Dispose(ref hiz.buildHiZMipByMipKernel);
            ComputeKernel.Dispose(ref hiz.buildHiZGenericDownsamplingKernel);
        }

        /// <param name="batchSize">The MIP batching size to use. 1 dispatch = 1 MIP, 4 dispatch = 4 MIPS. By example having 8 mip and a mip batch size = 4 means 2 dispatch.</param>
        public static void GenerateMipPyramid(in HiZBuffer hiz, CommandBuffer cmdBuffer,
            RenderTextureData inputDepth, RenderTargetIdentifier outputTexture,
            int width, int height, int mipCount, int depthSlice = 0, int batchSize = MaxMipBatchSize, bool rescale = true)
        {
            int currentWidth = width;
            int currentHeight = height;

            // Shader, thread-group size and dispatch all come from buildHiZMipKernel; only the
            // optional resample step uses the generic downsampling kernel.
            var shader = hiz.buildHiZMipKernel.ComputeShader;
            var kernelSize = hiz.buildHiZMipKernel;

            var threadX = hiz.buildHiZMipKernel.X;
            var threadY = hiz.buildHiZMipKernel.Y;

            if (threadX == 0 || threadY == 0)
            {
                Debug.LogError("Invalid thread count for HiZMipKernel: " + threadX + " x " + threadY);
            }
            
            // The keyword is set or cleared on every call, so the state from a previous recording
            // does not carry over.
            if (inputDepth.Descriptor.dimension == TextureDimension.Tex2DArray)
            {
                cmdBuffer.EnableKeyword(in Keywords.Texture2DArray);
            }
            else
            {
                cmdBuffer.DisableKeyword(in Keywords.Texture2DArray);
            }

            cmdBuffer.SetComputeIntParam(shader, Uniforms.DepthSliceProperty, depthSlice);

            // The source size is the dynamic-resolution scaled size of the depth input, not its
            // allocated size.
            var drs = DynamicResolutionScaler.GetDRSSize(inputDepth.Descriptor);
            int inputWidth = drs.x;
            int inputHeight = drs.y;

            int startOffset = 0;
            if (rescale)
            {
                // When the scaled depth does not match the target, the generic resample writes mip
                // 0 and the batched loop starts at mip 1, reading mip 0. Example: a scaled depth
                // of 1000x600 into a 512x256 target writes mip 0 at 512x256, and the loop then
                // begins at mip 1 at 256x128.
                if (inputWidth != currentWidth || inputHeight != currentHeight)
                {
                    DownzsampleDepth(hiz, cmdBuffer, inputDepth, outputTexture, inputWidth, inputHeight, currentWidth, currentHeight, depthSlice);
                    
                    inputWidth = currentWidth;
                    inputHeight = currentHeight;
                    
                    currentWidth >>= 1;
                    currentHeight >>= 1;
                    startOffset++;
                }
            }

            // Iterate over mips
            for (int currentMip = startOffset; currentMip < mipCount; currentMip += batchSize)
            {
                // Each pass writes mips srcMip to srcMip + mipCountBatch - 1, with the last batch
                // clipped to mipCount. Example with no resample, 10 mips and batch 4: mips 0-3,
                // then 4-7, then 8-9 as a batch of 2.
                int srcMip = currentMip;

                int dstMipEnd = Mathf.Min(mipCount, srcMip + batchSize);
                int mipCountBatch = dstMipEnd - srcMip;

                // Thread groups are sized for the batch's first and largest destination mip,
                // rounded up, with at least one per axis. For example, 512 wide with 8 threads
                // gives 64 groups, and 5 wide gives 1.
                int dispatchWidth = Mathf.Max(1, (currentWidth + threadX - 1) / threadX);
                int dispatchHeight = Mathf.Max(1, (currentHeight + threadY - 1) / threadY);

                // Only destination mip 0 reads the raw depth buffer; later batches read the
                // previous mip of the output.
                cmdBuffer.SetKeyword(in Keywords.InputDepth, srcMip == 0);

                // Exactly one batch keyword is on for batches of 1 to 3 mips, and none for a batch
                // of 4.
                for (int i = 0; i < MipBatchSizeKeywords.Length; ++i)
                {
                    cmdBuffer.SetKeyword(in MipBatchSizeKeywords[i], i + 1 == mipCountBatch);
                }

                cmdBuffer.SetComputeVectorParam(shader, Uniforms.Src_TexelSizeProperty,
                    TextureHelper.GetTextureTexelSize(inputWidth, inputHeight));
                cmdBuffer.SetComputeVectorParam(shader, Uniforms.Dst_TexelSizeProperty,
                    TextureHelper.GetTextureTexelSize(currentWidth, currentHeight));

                // For the first iteration, we sample from the depth buffer
                if (srcMip == 0)
                {
                    cmdBuffer.SetComputeTextureParam(shader, hiz.buildHiZMipKernel.Index, Uniforms.SourceMipProperty,
                        inputDepth.RenderTargetID);
                }
                else
                {
                    // The source is the mip just below the batch's first destination, which is the
                    // last mip written by the previous batch.
                    cmdBuffer.SetComputeTextureParam(shader, hiz.buildHiZMipKernel.Index, Uniforms.SourceMipProperty,
                        outputTexture, srcMip - 1);
                }

                cmdBuffer.SetComputeTextureParam(shader, hiz.buildHiZMipKernel.Index, Uniforms.DestMip1Property,
                    outputTexture, srcMip + 0);

                // Extra destinations are bound only for mips this batch actually writes.
                if (mipCountBatch > 1)
                {
                    cmdBuffer.SetComputeTextureParam(shader, hiz.buildHiZMipKernel.Index, Uniforms.DestMip2Property,
                        outputTexture, srcMip + 1);
                }

                if (mipCountBatch > 2)
                {
                    cmdBuffer.SetComputeTextureParam(shader, hiz.buildHiZMipKernel.Index, Uniforms.DestMip3Property,
                        outputTexture, srcMip + 2);
                }

                if (mipCountBatch > 3)
                {
                    cmdBuffer.SetComputeTextureParam(shader, hiz.buildHiZMipKernel.Index, Uniforms.DestMip4Property,
                        outputTexture, srcMip + 3);
                }

                kernelSize.Dispatch(cmdBuffer, dispatchWidth, dispatchHeight, 1);

                // The next source size is the batch's last written mip, so the current size is
                // shifted by one less than the batch length. For example, 512 with a batch of 4
                // gives 64 as the next source and 32 as the next first destination; neither drops
                // below 1.
                inputWidth = Mathf.Max(1, currentWidth >> (mipCountBatch - 1));
                inputHeight = Mathf.Max(1, currentHeight >> (mipCountBatch - 1));

                currentWidth = Mathf.Max(1, currentWidth >> mipCountBatch);
                currentHeight = Mathf.Max(1, currentHeight >> mipCountBatch);
            }
        }


        /// <summary>
        /// Writes one mip per dispatch with the mip-by-mip kernel. Unlike GenerateMipPyramid, it
        /// never resamples first and leaves the texture-array keyword as it is. It handles odd
        /// source sizes through the ratio keywords.
        /// </summary>
        public static void GenerateMipPyramidMipByMip(in HiZBuffer hiz,
            CommandBuffer cmdBuffer,
            RenderTextureData inputDepth, RenderTargetIdentifier outputTexture,
            int width, int height, int mipCount, int depthSlice = 0)
        {
            int currentWidth = width;
            int currentHeight = height;

            var shader = hiz.buildHiZMipByMipKernel.ComputeShader;
            cmdBuffer.SetComputeIntParam(shader, Uniforms.DepthSliceProperty, depthSlice);
            var drs = DynamicResolutionScaler.GetDRSSize(inputDepth.Descriptor);
            int inputWidth = drs.x;
            int inputHeight = drs.y;

            // Iterate over mips
            for (int currentMip = 0; currentMip < mipCount; currentMip++)
            {
                // True only for mip 0, which reads the depth buffer directly; every later mip
                // reads the previous output mip.
                cmdBuffer.SetKeyword(in Keywords.InputDepth, currentMip == 0);

                // Odd-size flags of the source: a 15x8 source gives 1 (INPUT_ODD_X), 15x9 gives 3
                // (INPUT_ODD_XY), and 16x8 gives 0, which sets no keyword.
                int ratio = ((inputWidth & 1) | (inputHeight & 1) << 1);

                if (ratio > 0)
                {
                    cmdBuffer.SetKeyword(in Keywords.InputRatio[ratio - 1], true);
                }

                // For the first iteration, we sample from the depth buffer
                if (currentMip == 0)
                {
                    hiz.buildHiZMipByMipKernel.SetComputeTextureParam(cmdBuffer, Uniforms.SourceMipProperty,
                        inputDepth.RenderTargetID);
                    hiz.buildHiZMipByMipKernel.SetComputeTextureParam(cmdBuffer, Uniforms.DestMip1Property,
                        outputTexture, currentMip);
                }
                else
                {
                    hiz.buildHiZMipByMipKernel.SetComputeTextureParam(cmdBuffer, Uniforms.SourceMipProperty,
                        outputTexture, currentMip - 1);
                    hiz.buildHiZMipByMipKernel.SetComputeTextureParam(cmdBuffer, Uniforms.DestMip1Property,
                        outputTexture, currentMip);
                }

                cmdBuffer.SetComputeVectorParam(shader, Uniforms.Src_TexelSizeProperty,
                    TextureHelper.GetTextureTexelSize(inputWidth, inputHeight));
                cmdBuffer.SetComputeVectorParam(shader, Uniforms.Dst_TexelSizeProperty,
                    TextureHelper.GetTextureTexelSize(currentWidth, currentHeight));

                hiz.buildHiZMipByMipKernel.CeilDispatch(cmdBuffer, currentWidth, currentHeight, 1);
                
                // Cleared right after its dispatch, so the next mip, whose source may be even,
                // starts without it.
                if (ratio > 0)
                {
                    cmdBuffer.SetKeyword(in Keywords.InputRatio[ratio - 1], false);
                }

                // This mip becomes the next source, and sizes halve by integer shift without
                // dropping below 1, so a width of 15 is followed by 7, 3 and then 1.
                inputWidth = currentWidth;
                inputHeight = currentHeight;

                currentWidth = Mathf.Max(1, currentWidth >> 1);
                currentHeight = Mathf.Max(1, currentHeight >> 1);
            }
        }

        /// <summary>
        /// Resamples the depth input from any source size into mip 0 of the output at the requested
        /// size in one dispatch. Afterwards it turns the depth-input and odd-size keywords back
        /// off. Only mip 0 is written, so GenerateMipPyramid continues from mip 1.
        /// </summary>
        public static void DownzsampleDepth(in HiZBuffer hiz,
            CommandBuffer cmdBuffer,
            RenderTextureData inputDepth, RenderTargetIdentifier outputTexture,
            int srcWidth, int srcHeight, int dstWidth, int dstHeight,
            int depthSlice = 0)
        {
            cmdBuffer.BeginSample("Downsample Depth");
            var shader = hiz.buildHiZGenericDownsamplingKernel.ComputeShader;
            cmdBuffer.SetComputeIntParam(shader, Uniforms.DepthSliceProperty, depthSlice);

            cmdBuffer.SetKeyword(in Keywords.InputDepth, true);

            int ratio = ((srcWidth & 1) | (srcHeight & 1) << 1);

            if (ratio > 0)
            {
                cmdBuffer.SetKeyword(in Keywords.InputRatio[ratio - 1], true);
            }

            hiz.buildHiZGenericDownsamplingKernel.SetComputeTextureParam(cmdBuffer, Uniforms.SourceMipProperty,
                inputDepth.RenderTargetID);
            hiz.buildHiZGenericDownsamplingKernel.SetComputeTextureParam(cmdBuffer, Uniforms.DestMip1Property,
                outputTexture, 0);

            cmdBuffer.SetComputeVectorParam(shader, Uniforms.Src_TexelSizeProperty,
                TextureHelper.GetTextureTexelSize(srcWidth, srcHeight));
            cmdBuffer.SetComputeVectorParam(shader, Uniforms.Dst_TexelSizeProperty,
                TextureHelper.GetTextureTexelSize(dstWidth, dstHeight));

            hiz.buildHiZGenericDownsamplingKernel.CeilDispatch(cmdBuffer, dstWidth, dstHeight, 1);
            
            if (ratio > 0)
            {
                cmdBuffer.SetKeyword(in Keywords.InputRatio[ratio - 1], false);
            }
            // Turned off so later dispatches on the same buffer are not compiled as reading depth
            // input.
            cmdBuffer.SetKeyword(in Keywords.InputDepth, false);
            cmdBuffer.EndSample("Downsample Depth");
        }
    }
}
