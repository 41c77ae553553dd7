/*
 * Records one compute pass that scans a virtual texture feedback render target and writes results
 * into caller-owned GPU buffers: a data buffer, a global counter and a bitfield state buffer.
 * Create looks up the kernel by name in a supplied shader, Execute binds parameters and records a
 * dispatch into a command buffer without running anything itself, and Dispose releases the kernel.
 * Create must come before Execute, and Dispose ends its use; the kernel is the only state kept
 * between calls.
 */
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.StreamingVirtualTextures
{
    public struct StreamingVirtualTextureResolveFeedback
    {
        /// <summary>
        /// Property IDs are hashed once at type initialization so each Execute binds by integer
        /// rather than by string.
        /// </summary>
        public static class Uniforms
        {
            public static readonly int RWGlobalCountProperty = Shader.PropertyToID("_RWGlobalCount");
            public static readonly int RWDestProperty = Shader.PropertyToID("_RWDest");
            public static readonly int MaxCountProperty = Shader.PropertyToID("_MaxCount");
            public static readonly int MaxBitfieldCountProperty = Shader.PropertyToID("_MaxBitfieldCount");
            public static readonly int FeedbackDataProperty = Shader.PropertyToID("_FeedbackData");
            public static readonly int RWBitfieldStateProperty = Shader.PropertyToID("_RWBitfieldState");
            public static readonly int FeedbackData_TexelSizeProperty = Shader.PropertyToID("_FeedbackData_TexelSize");
            public static readonly int PageCountPerTextureMipChainProperty = Shader.PropertyToID("_PageCountPerTextureMipChain");
            public static readonly int IndirectionSizeProperty = Shader.PropertyToID("_IndirectionSize");
        }
        public static class Kernels
        {
            /// <summary>
            /// Must match the kernel name declared in the compute shader passed to Create.
            /// </summary>
            public const string ResolveFeedbackTexture = "ResolveFeedbackTexture";
        }

        public struct SourceDescription
        {
            public RenderTextureData feedbackRT;
            public uint indirectionSize;
            public uint pageCountPerTextureMipChain;
        }
        public struct DestDescription
        {
            public GraphicsBuffer dataBuffer;
            public GraphicsBuffer countBuffer;
            public GraphicsBuffer bitfieldStateBuffer;
        }

        public const string DefaultComputeShaderName = "SVTResolveFeedback";
        public ComputeKernel resolveFeedbackTextureKernel;

        public static StreamingVirtualTextureResolveFeedback Create(ComputeShader shader)
        {
            StreamingVirtualTextureResolveFeedback resolveFeedback = new StreamingVirtualTextureResolveFeedback()
            {
                resolveFeedbackTextureKernel = ComputeKernel.TryCreate(shader, Kernels.ResolveFeedbackTexture)
            };
            return resolveFeedback;
        }
        public static void Execute(in StreamingVirtualTextureResolveFeedback resolveFeedback, CommandBuffer cmdBuffer, in SourceDescription src, in DestDescription dst)
        {
            ComputeKernel kernel = resolveFeedback.resolveFeedbackTextureKernel;

            // Without a bitfield state buffer nothing is recorded; dataBuffer and countBuffer are
            // not checked here and must be non-null, since dataBuffer.count is read below.
            if (dst.bitfieldStateBuffer == null)
                return;

            // The uint sizes are cast because SetComputeIntParam takes int; values above
            // int.MaxValue would arrive negative.
            cmdBuffer.SetComputeIntParam(kernel.ComputeShader, Uniforms.PageCountPerTextureMipChainProperty, (int)src.pageCountPerTextureMipChain);
            cmdBuffer.SetComputeIntParam(kernel.ComputeShader, Uniforms.IndirectionSizeProperty, (int)src.indirectionSize);
            // The limits passed are element counts of the buffers, not byte sizes.
            cmdBuffer.SetComputeIntParam(kernel.ComputeShader, Uniforms.MaxCountProperty, dst.dataBuffer.count);
            cmdBuffer.SetComputeIntParam(kernel.ComputeShader, Uniforms.MaxBitfieldCountProperty, dst.bitfieldStateBuffer.count);

            // Uses the size scaled by dynamic resolution rather than the descriptor's full size,
            // so the texel size and the dispatch below both follow the scaled region.
            var feedbackResolution = DynamicResolutionScaler.GetDRSSize(src.feedbackRT.Descriptor);
            cmdBuffer.SetComputeVectorParam(kernel.ComputeShader, Uniforms.FeedbackData_TexelSizeProperty, TextureHelper.GetTextureTexelSize(feedbackResolution));
            kernel.SetComputeTextureParam(cmdBuffer, Uniforms.FeedbackDataProperty, src.feedbackRT.RenderTargetID);

            kernel.SetComputeBufferParam(cmdBuffer, Uniforms.RWGlobalCountProperty, dst.countBuffer);
            kernel.SetComputeBufferParam(cmdBuffer, Uniforms.RWDestProperty, dst.dataBuffer);
            kernel.SetComputeBufferParam(cmdBuffer, Uniforms.RWBitfieldStateProperty, dst.bitfieldStateBuffer);
            // Work size is given in texels of the scaled feedback, with a single layer in z.
            kernel.CeilDispatch(cmdBuffer, feedbackResolution.x, feedbackResolution.y, 1);
        }
        public static void Dispose(ref StreamingVirtualTextureResolveFeedback resolveFeedback)
        {
            // Taken by ref so the kernel stored in the caller's struct is the one handed to
            // ComputeKernel.Dispose, not a copy.
            ComputeKernel.Dispose(ref resolveFeedback.resolveFeedbackTextureKernel);
        }
    }
}
