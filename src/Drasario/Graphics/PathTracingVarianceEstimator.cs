using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
namespace Drasario.Graphics
{
/// <summary>
/// Estimates per-pixel variance of path-traced radiance and builds an error map with mips for
/// adaptive sampling.
/// </summary>
public struct PathTracingVarianceEstimator
{
    /// <summary>
    /// Default name of the associated Compute Shader.
    /// </summary>
    public const string DefaultComputeShaderName = "PathTracingVarianceEstimator";
    public Type type;
    public RenderTexture varianceTexture;

    public RenderTexture adaptativeErrorTexture;
    public GenerateMipMaps generateMipMaps;
    public LocalKeyword typeKeyword;
    public ComputeKernel computeVariance;
    public ComputeKernel buildAdaptativeError;
    /// <summary>
    /// Creates the PathTracingValiance Data Structure used on the GPU.
    /// </summary>
    /// <returns>A <see cref="PathTracingVarianceEstimator"/> data structure.</returns>
    public static PathTracingVarianceEstimator Create(ComputeShader shader, ComputeShader generatMipMapsShader, Type type)
    {
        var estimator = new PathTracingVarianceEstimator();
        estimator.type = type;
        estimator.adaptativeErrorTexture = null;
        estimator.varianceTexture = null;

        estimator.generateMipMaps = GenerateMipMaps.Create(generatMipMapsShader);
        estimator.computeVariance = ComputeKernel.TryCreate(shader, "ComputeVariance");
        estimator.buildAdaptativeError = ComputeKernel.TryCreate(shader, "BuildAdaptativeError");
        estimator.typeKeyword = new LocalKeyword(shader, "USE_PBRT");
        return estimator;
    }
    /// <summary>
    /// Disposes the PathTracingValiance.
    /// </summary>
    /// <param name="estimator">The given PathTracingValiance data structure.</param>
    public static void Dispose(ref PathTracingVarianceEstimator estimator)
    {
        GraphicsHelper.DisposeRenderTexture(ref estimator.varianceTexture);
        GraphicsHelper.DisposeRenderTexture(ref estimator.adaptativeErrorTexture);
        GenerateMipMaps.Dispose(ref estimator.generateMipMaps);
        ComputeKernel.Dispose(ref estimator.computeVariance);
        ComputeKernel.Dispose(ref estimator.buildAdaptativeError);
    }

    

    /// <summary>
    /// Execute the pass given a PathTracingVarianceEstimator, a cmd buffer, and its related textures and buffers.
    /// </summary>
    /// <param name="estimator">The given PathTracingVarianceEstimator data structure.</param>
    /// <param name="cmdBuffer">The given command buffer.</param>
    /// <param name="settings">The settings required to execute.</param>
    /// <param name="sampleRadiance">The radiance samples used to compute the variance.</param>
    /// <param name="meanRadiance">The mean radiance (average among the samples).</param>
    /// <param name="frameCount">The frame count.</param>
    public static void Execute(ref PathTracingVarianceEstimator estimator,
        CommandBuffer cmdBuffer, in Settings settings,
        in RenderTextureData sampleRadiance,
        in RenderTextureData meanRadiance,
        int frameCount)
    {
        int pixWidth = sampleRadiance.Descriptor.width;
        int pixHeighth = sampleRadiance.Descriptor.height;
       
        // The textures are resized to match the input on every call before they are bound below.
        Refresh(ref estimator, pixWidth, pixHeighth);
        
        
        // Mean/Variance computation
        cmdBuffer.BeginSample("Compute Variance");
        var computeVariance = estimator.computeVariance;
        cmdBuffer.SetKeyword(computeVariance.ComputeShader, estimator.typeKeyword, estimator.type == Type.Pbrt);
        computeVariance.SetComputeTextureParam(cmdBuffer, 
            PathTracingVarianceEstimator.Uniforms.InputTexture, sampleRadiance.RenderTargetID);
        computeVariance.SetComputeTextureParam(cmdBuffer, 
            PathTracingVarianceEstimator.Uniforms.MeanTextureProperty, meanRadiance.RenderTargetID);
        computeVariance.SetComputeTextureParam(cmdBuffer, 
            PathTracingVarianceEstimator.Uniforms.OutputTexture, estimator.varianceTexture);
        cmdBuffer.SetComputeIntParam(computeVariance.ComputeShader, 
            PathTracingVarianceEstimator.Uniforms.FrameCountProperty, frameCount);
        cmdBuffer.SetComputeVectorParam(computeVariance.ComputeShader, 
            PathTracingVarianceEstimator.Uniforms.InputTextureSize,
            TextureHelper.GetTextureTexelSize(pixWidth, pixHeighth));
        // Variance must be written before its mips are built, because the error kernel reads the
        // mip chain within the first and last used mip.
        computeVariance.CeilDispatch(cmdBuffer, pixWidth, pixHeighth, 1);
        var tempDesc = estimator.varianceTexture.descriptor;
        // The descriptor does not carry the real mip count, so it is copied from the texture so
        // that the mip pass covers the full chain.
        tempDesc.mipCount = estimator.varianceTexture.mipmapCount;
        GenerateMipMaps.Execute(in estimator.generateMipMaps, cmdBuffer, new RenderTextureData(estimator.varianceTexture, tempDesc));
        
        var buildAdaptativeError = estimator.buildAdaptativeError;
        buildAdaptativeError.SetComputeTextureParam(cmdBuffer, 
            PathTracingVarianceEstimator.Uniforms.InputTexture, estimator.varianceTexture);
        buildAdaptativeError.SetComputeTextureParam(cmdBuffer, 
            PathTracingVarianceEstimator.Uniforms.MeanTextureProperty, meanRadiance.RenderTargetID);
        buildAdaptativeError.SetComputeTextureParam(cmdBuffer, 
            PathTracingVarianceEstimator.Uniforms.OutputTexture, estimator.adaptativeErrorTexture);
        cmdBuffer.SetComputeIntParam(buildAdaptativeError.ComputeShader, 
            PathTracingVarianceEstimator.Uniforms.FrameCountProperty, frameCount);
        cmdBuffer.SetComputeIntParam(buildAdaptativeError.ComputeShader, 
            PathTracingVarianceEstimator.Uniforms.FirstUsedMipProperty, settings.firstUsedMip);
        cmdBuffer.SetComputeIntParam(buildAdaptativeError.ComputeShader, 
            PathTracingVarianceEstimator.Uniforms.LastUsedMipProperty, settings.lastUsedMip);
        cmdBuffer.SetComputeVectorParam(buildAdaptativeError.ComputeShader, 
            PathTracingVarianceEstimator.Uniforms.InputTextureSize,
            TextureHelper.GetTextureTexelSize(pixWidth, pixHeighth));
        cmdBuffer.SetComputeFloatParam(buildAdaptativeError.ComputeShader, 
            PathTracingVarianceEstimator.Uniforms.AdaptiveSamplingErrorThresholdProperty, settings.adaptiveSamplingErrorThreshold);
        // The error map reuses the same mip pass so that adaptive sampling can read coarser
        // levels.
        buildAdaptativeError.CeilDispatch(cmdBuffer, pixWidth, pixHeighth, 1);
        var tempDesc2 = estimator.adaptativeErrorTexture.descriptor;
        tempDesc2.mipCount = estimator.adaptativeErrorTexture.mipmapCount;
        GenerateMipMaps.Execute(in estimator.generateMipMaps, cmdBuffer, new RenderTextureData(estimator.adaptativeErrorTexture, tempDesc2));
        cmdBuffer.EndSample("Compute Variance");
    }

    public static void Refresh(ref PathTracingVarianceEstimator estimator, int pixelWidth, int pixelHeight)
    {
        // Both textures share this descriptor: full-resolution float4 with mips that this code
        // fills itself rather than generating them automatically.
        RenderTextureDescriptor desc = new(pixelWidth, pixelHeight)
        {
            enableRandomWrite = true,
            autoGenerateMips = false,
            useMipMap = true,
            graphicsFormat = GraphicsFormat.R32G32B32A32_SFloat,
            depthStencilFormat = GraphicsFormat.None,
        };
        estimator.varianceTexture = TextureHelper.UpdateTexture(ref estimator.varianceTexture, desc, HideFlags.HideAndDontSave);
        estimator.adaptativeErrorTexture = TextureHelper.UpdateTexture(ref estimator.adaptativeErrorTexture, desc, HideFlags.HideAndDontSave);
    }
    /// <summary>
    /// List of Uniform properties for GPU PathTracingVarianceEstimator.
    /// </summary>
    public static class Uniforms
    {
        /// <summary>
        /// Uniform property for the texture size of the input.
        /// </summary>
        public static readonly int InputTextureSize = Shader.PropertyToID("_InputTextureSize");
        /// <summary>
        /// Uniform property for the input texture.
        /// </summary>
        public static readonly int InputTexture = Shader.PropertyToID("_InputTexture");
        
        public static readonly int OutputTexture = Shader.PropertyToID("_OutputTexture");
        /// <summary>
        /// Uniform property for the Mean texture.
        /// </summary>
        public static readonly int MeanTextureProperty = Shader.PropertyToID("_MeanTexture");
        /// <summary>
        /// Uniform property for the number of frames accumulated.
        /// </summary>
        public static readonly int FrameCountProperty = Shader.PropertyToID("_FrameCount");
        /// <summary>
        /// Uniform property for the error threshold used by adaptive sampling.
        /// </summary>
        public static readonly int AdaptiveSamplingErrorThresholdProperty = Shader.PropertyToID("_AdaptiveSamplingErrorThreshold");
        /// <summary>
        /// Uniform property for the first mip to sample during adaptive sampling.
        /// </summary>
        public static readonly int FirstUsedMipProperty = Shader.PropertyToID("_FirstUsedMip");
        /// <summary>
        /// Uniform property for the last mip to sample during adaptive sampling.
        /// </summary>
        public static readonly int LastUsedMipProperty = Shader.PropertyToID("_LastUsedMip");
    }
    
    /// <summary>
    /// List of Kernel names for GPU PathTracingVarianceEstimator.
    /// </summary>
    public static class Kernels
    {
        /// <summary>
        /// Name of the ComputeVariance kernel of GPU PathTracingVarianceEstimator.
        /// </summary>
        public const string ComputeVariance = "ComputeVariance";
        
        /// <summary>
        /// Name of the BuildAdaptativeMap kernel of GPU PathTracingVarianceEstimator.
        /// </summary>
        public const string BuildAdaptativeError = "BuildAdaptativeError";
    }

    /// <summary>
    /// Keywords for GPU PathTracingVarianceEstimator.
    /// </summary>
    public static class Keywords
    {
        /// <summary>
        /// Name of the keyword used to indicate to the compute that the type is PBRT.
        /// </summary>
        public const string UsePbrt = "USE_PBRT";
    }

    /// <summary>
    /// PathTracingVarianceEstimator settings.
    /// </summary>
    [Serializable]
    public struct Settings
    {
        /// <summary>Threshold above which a pixel should be path-traced progressively.</summary>
        public float adaptiveSamplingErrorThreshold;
        /// <summary>The first mip used by the adaptive sampling.</summary>
        public int firstUsedMip;
        /// <summary>The last mip used by the adaptive sampling.</summary>
        public int lastUsedMip;
    }

    /// <summary>
    /// Kind of path tracer whose samples are estimated.
    /// </summary>
    public enum Type
    {
        Unreal = 0,
        Pbrt = 1,
    }
}

}
