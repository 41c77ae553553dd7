/*
 * Blurs a source texture on the GPU into the mip chain of a target, running one compute kernel
 * twice per mip: first with the HORIZONTAL_BLUR keyword into a temporary texture, then without it
 * back into the target. Create looks up the shader, kernel and keyword, IsCreated tells whether
 * the kernel and keyword resolved, Execute records every dispatch into a command buffer, and
 * Release drops the shader and disposes the kernel. Release and Execute take the struct by ref, so
 * Release clears the caller's copy and not a local one. Mip 0 reads the source, and each later mip
 * reads the target's previous mip, so the levels are built in order.
 */
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using Drasario.Graphics.Quality;
using Drasario.Common;

namespace Drasario.Graphics.PostProcessing
{
    public struct BlurCompute
    {
        /// <summary>
        /// Passed with every temporary-texture allocation and release that Execute makes through
        /// RenderTextureAllocator.
        /// </summary>
        public static readonly string Identifier = "Tools/BlurCompute";
        private static readonly int _MipCount = 5;
        private static readonly string  _DefaultComputeShaderName = "Blur";
        private static readonly string _TwoPassKernelName = "TwoPassBlurKernel";

        private ComputeKernel _twoPassKernel;
        private ComputeShader _computeShader;
        /// <summary>
        /// Keyword handle bound to the loaded shader; Execute enables it around each horizontal
        /// dispatch and disables it after.
        /// </summary>
        private LocalKeywords _localKeywords;

        public static class Uniforms
        {
            // Shader Property needs to match CBUFFER !
            public static readonly int OutputTexProperty = Shader.PropertyToID("_Output");
            public static readonly int OutputTexelSizeProperty = Shader.PropertyToID("_OutputTexelSize");
            public static readonly int InputTexProperty = Shader.PropertyToID("_InputTex");
            public static readonly int InputTexelSizeProperty = Shader.PropertyToID("_InputTexelSize");
            public static readonly int InputMipIDProperty = Shader.PropertyToID("_InputMipID");
            public static readonly int TemporaryTexProperty = Shader.PropertyToID("_Temporary");
        }

        private struct LocalKeywords
        {
            public LocalKeyword HorizontalBlur;
        }

        /// <summary>
        /// Execute uses the kernel handle and the keyword without checking them, so both have to be
        /// valid for this to return true.
        /// </summary>
        public bool IsCreated()
        {
            if (!ComputeKernel.IsValid(in _twoPassKernel) || _localKeywords.HorizontalBlur.isValid == false)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Finds the shader by name through the render pipeline asset of the current quality
        /// settings. A missing shader is only logged and a struct is still returned, so IsCreated
        /// is how a caller learns whether setup worked.
        /// </summary>
        public static BlurCompute Create()
        {
            ComputeShader computeShader = GraphicsQuality.renderPipelineAsset.FindComputeShader(_DefaultComputeShaderName);
            if (computeShader == null)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(nameof(BlurCompute), "Impossible to find compute shader \"" + _DefaultComputeShaderName + "\" !");
            }

            return new BlurCompute
            {
                _computeShader = computeShader,
                _twoPassKernel = ComputeKernel.TryCreate(computeShader, _TwoPassKernelName),
                _localKeywords = new LocalKeywords
                {
                    HorizontalBlur = new LocalKeyword(computeShader, "HORIZONTAL_BLUR")
                }
            };
        }

        /// <summary>
        /// The shader reference is dropped and the kernel handle is disposed through
        /// ComputeKernel.Dispose.
        /// </summary>
        public static void Release(ref BlurCompute uiBlur)
        {
            uiBlur._computeShader = null;
            ComputeKernel.Dispose(ref uiBlur._twoPassKernel);
        }

        /// <summary>
        /// Records the blur for mipsCount levels. blurDescriptor supplies only the mip 0 size and
        /// format, temporaryBackBufferRTID is the source and is read only for mip 0, and target
        /// receives each blurred level. With mipsCount of 1 or less the loop never runs and only
        /// mip 0 is blurred. The temporary texture is allocated at the start and released at the
        /// end of this same command buffer.
        /// </summary>
        public static void Execute(
            CommandBuffer cmdBuffer,
            ref BlurCompute uiBlur,
            RenderTargetIdentifier target,
            RenderTargetIdentifier temporaryBackBufferRTID,
            RenderTextureDescriptor blurDescriptor,
            int mipsCount
        )
        {
            int resolutionWidth = blurDescriptor.width;
            int resolutionHeight = blurDescriptor.height;

            RenderTextureDescriptor uiBlurDescriptor = new RenderTextureDescriptor(resolutionWidth, resolutionHeight, blurDescriptor.graphicsFormat, 0)
            {
                useMipMap = true,
                mipCount = mipsCount,
                autoGenerateMips = false,
                enableRandomWrite = true,
            };

            cmdBuffer.BeginSample("UIBlur");
            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, Uniforms.TemporaryTexProperty, uiBlurDescriptor, false, FilterMode.Trilinear);

            // Mip 0 BLUR H
            cmdBuffer.BeginSample("Blur Mip 0");
            {
                cmdBuffer.BeginSample("Horizontal Pass");
                // The keyword selects the horizontal variant; it is disabled right after the
                // dispatch so the vertical pass below runs the other variant.
                cmdBuffer.EnableKeyword(uiBlur._computeShader, ref uiBlur._localKeywords.HorizontalBlur);
                uiBlur._twoPassKernel.SetComputeTextureParam(cmdBuffer, Uniforms.InputTexProperty, temporaryBackBufferRTID);
                cmdBuffer.SetComputeIntParam(uiBlur._computeShader, Uniforms.InputMipIDProperty, 0);
                // At mip 0 the input and the output have the same full resolution, so both texel
                // sizes describe the same size.
                cmdBuffer.SetComputeVectorParam(uiBlur._computeShader, Uniforms.InputTexelSizeProperty, TextureHelper.GetTextureTexelSize(uiBlurDescriptor.width, uiBlurDescriptor.height));
                cmdBuffer.SetComputeVectorParam(uiBlur._computeShader, Uniforms.OutputTexelSizeProperty, TextureHelper.GetTextureTexelSize(resolutionWidth, resolutionHeight));
                uiBlur._twoPassKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputTexProperty, Uniforms.TemporaryTexProperty, 0);
                uiBlur._twoPassKernel.CeilDispatch(cmdBuffer, resolutionWidth, resolutionHeight, 1);
                cmdBuffer.DisableKeyword(uiBlur._computeShader, ref uiBlur._localKeywords.HorizontalBlur);
                cmdBuffer.EndSample("Horizontal Pass");
            }

            // Mip 0 BLUR V
            {
                cmdBuffer.BeginSample("Vertical Pass");
                // The vertical pass keeps the mip ID and texel sizes set for the horizontal pass,
                // which still hold because both mip 0 passes run at full size; it reads temporary
                // mip 0 and writes target mip 0.
                uiBlur._twoPassKernel.SetComputeTextureParam(cmdBuffer, Uniforms.InputTexProperty, Uniforms.TemporaryTexProperty, 0);

                uiBlur._twoPassKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputTexProperty, target, 0);
                uiBlur._twoPassKernel.CeilDispatch(cmdBuffer, resolutionWidth, resolutionHeight, 1);
                cmdBuffer.EndSample("Vertical Pass");
            }
            cmdBuffer.EndSample("Blur Mip 0");

            //Mips 1..n H & V
            for (int i = 1; i < mipsCount; ++i)
            {
                cmdBuffer.BeginSample("Blur Mip");

                cmdBuffer.BeginSample("Horizontal Pass");
                cmdBuffer.EnableKeyword(uiBlur._computeShader, ref uiBlur._localKeywords.HorizontalBlur);
                uiBlur._twoPassKernel.SetComputeTextureParam(cmdBuffer, Uniforms.InputTexProperty, target);
                // The input is the target's previous mip, already blurred in both directions, so
                // each level blurs a downsampled copy of the level above it. The input texel size
                // is set before halving, so it describes mip i-1.
                cmdBuffer.SetComputeIntParam(uiBlur._computeShader, Uniforms.InputMipIDProperty, i - 1);
                cmdBuffer.SetComputeVectorParam(uiBlur._computeShader, Uniforms.InputTexelSizeProperty, TextureHelper.GetTextureTexelSize(resolutionWidth, resolutionHeight));
                // Each dimension is halved with a floor and clamped at 1: 1920x1080 gives 960x540
                // at mip 1 and 480x270 at mip 2, and a height of 5 goes 2, then 1, then 1.
                resolutionWidth = Mathf.Max(resolutionWidth >> 1, 1);
                resolutionHeight = Mathf.Max(resolutionHeight >> 1, 1);
                cmdBuffer.SetComputeVectorParam(uiBlur._computeShader, Uniforms.OutputTexelSizeProperty, TextureHelper.GetTextureTexelSize(resolutionWidth, resolutionHeight));
                uiBlur._twoPassKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputTexProperty, Uniforms.TemporaryTexProperty, i);
                uiBlur._twoPassKernel.CeilDispatch(cmdBuffer, resolutionWidth, resolutionHeight, 1);
                cmdBuffer.DisableKeyword(uiBlur._computeShader, ref uiBlur._localKeywords.HorizontalBlur);
                cmdBuffer.EndSample("Horizontal Pass");

                cmdBuffer.BeginSample("Vertical Pass");
                // The vertical pass reads temporary mip i through the mip ID, and its input now
                // has the same halved size as its output.
                uiBlur._twoPassKernel.SetComputeTextureParam(cmdBuffer, Uniforms.InputTexProperty, Uniforms.TemporaryTexProperty);
                cmdBuffer.SetComputeIntParam(uiBlur._computeShader, Uniforms.InputMipIDProperty, i);
                cmdBuffer.SetComputeVectorParam(uiBlur._computeShader, Uniforms.InputTexelSizeProperty, TextureHelper.GetTextureTexelSize(resolutionWidth, resolutionHeight));

                uiBlur._twoPassKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputTexProperty, target, i);
                uiBlur._twoPassKernel.CeilDispatch(cmdBuffer, resolutionWidth, resolutionHeight, 1);
                cmdBuffer.EndSample("Vertical Pass");
                cmdBuffer.EndSample("Blur Mip");
            }

            // The temporary texture lives only within this command buffer, between the allocation
            // above and this release.
            RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, Uniforms.TemporaryTexProperty);
            cmdBuffer.EndSample("UIBlur");
        }
    }
}
