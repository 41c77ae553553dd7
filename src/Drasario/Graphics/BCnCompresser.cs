/*
 * Compresses a texture into 16-byte blocks on the GPU by recording a compute dispatch into a
 * command buffer. Callers size the output with GetNumOfBlocks, allocate it with InitGPUBuffers,
 * then record GPUCompressCore. The result stays in FinalOutputBuffer until Release or the next
 * InitGPUBuffers. The compute kernel is chosen by the name of the format enum member.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    /// <summary>
    /// GPU block compressor: a compute shader encodes 4x4 texel blocks of a texture into BCn
    /// blocks (16 bytes each) written to <see cref="FinalOutputBuffer"/>.
    /// </summary>
    public class BCnCompresser
    {
        public enum Quality
        {
            Fast,
            Default,
            High
        }

        public enum CompressionFormat
        {
            None,
            BC3_SRGB_RGBA_8Bit,
            BC5,
            BC6H_UF16,
            BC7,
            BC7_UNORM
        }

        private const  int    BLOCK_SIZE_IN_BYTES = 16;
        private const  int    THREAD_GROUP_SIZE   = 64;
        private static readonly string SHADER_PATH = "BCnCompress";

        private static readonly int SourceTextureId = Shader.PropertyToID("_BCnSource");
        private static readonly int OutputBufferId  = Shader.PropertyToID("_BCnOutput");
        private static readonly int BlockCountId    = Shader.PropertyToID("_BCnBlockCount");
        private static readonly int SliceCountId    = Shader.PropertyToID("_BCnSliceCount");
        private static readonly int TextureWidthId  = Shader.PropertyToID("_BCnTextureWidth");
        private static readonly int QualityId       = Shader.PropertyToID("_BCnQuality");

        private readonly Quality       _quality;
        private readonly ComputeShader _shader;

        public GraphicsBuffer FinalOutputBuffer { get; private set; }

        public BCnCompresser(Quality quality)
        {
            _quality = quality;
            _shader  = Resources.Load<ComputeShader>(SHADER_PATH);
        }

        /// <summary> Number of 4x4 blocks covering a width x height image. </summary>
        public uint GetNumOfBlocks(int width, int height)
        {
            // Rounds each side up to whole blocks: a 10x6 image gives (13/4)*(9/4) = 3*2 = 6
            // blocks.
            return (uint)(((width + 3) / 4) * ((height + 3) / 4));
        }

        /// <summary> (Re)creates the output buffer for blockCount blocks plus padding blocks. </summary>
        public void InitGPUBuffers(uint blockCount, int paddingBlocks)
        {
            // Frees any earlier buffer first, so a repeated call replaces the old allocation
            // instead of keeping both.
            Release();
            // Negative padding counts as zero. For example, 6 blocks plus 2 padding blocks give 8
            // * 16 = 128 bytes.
            int bytes = (int)(blockCount + (uint)Math.Max(0, paddingBlocks)) * BLOCK_SIZE_IN_BYTES;
            // Raw buffer of 4-byte elements, so the byte count is divided by 4 (128 bytes give 32
            // elements). At least one element is created even for zero blocks.
            FinalOutputBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Raw, Math.Max(1, bytes / 4), 4);
        }

        /// <summary> Records the compression of blockCount blocks of source into the output buffer. </summary>
        public void GPUCompressCore(CommandBuffer cmd, RenderTargetIdentifier source, CompressionFormat format, uint blockCount, int sliceCount, int textureWidth)
        {
            // Records nothing for None, for a shader that failed to load, or before InitGPUBuffers
            // has created the output.
            if (format == CompressionFormat.None || _shader == null || FinalOutputBuffer == null)
            {
                return;
            }
            // Kernel lookup uses the enum member's name; for example, BC7 looks for a kernel named
            // BC7.
            int kernel = _shader.FindKernel(format.ToString());
            if (kernel < 0)
            {
                return;
            }
            cmd.SetComputeIntParam(_shader, BlockCountId, (int)blockCount);
            cmd.SetComputeIntParam(_shader, SliceCountId, sliceCount);
            cmd.SetComputeIntParam(_shader, TextureWidthId, textureWidth);
            // Quality is passed as its ordinal: Fast 0, Default 1, High 2.
            cmd.SetComputeIntParam(_shader, QualityId, (int)_quality);
            cmd.SetComputeTextureParam(_shader, kernel, SourceTextureId, source);
            cmd.SetComputeBufferParam(_shader, kernel, OutputBufferId, FinalOutputBuffer);
            // One thread per block in groups of 64, rounded up; 100 blocks give 2 groups.
            int groups = (int)((blockCount + THREAD_GROUP_SIZE - 1) / THREAD_GROUP_SIZE);
            // Max(1, ...) keeps at least one group along x, and one along y per slice, even when a
            // count is zero.
            cmd.DispatchCompute(_shader, kernel, Math.Max(1, groups), Math.Max(1, sliceCount), 1);
        }

        public void Release()
        {
            FinalOutputBuffer?.Release();
            FinalOutputBuffer = null;
        }
    }
}
