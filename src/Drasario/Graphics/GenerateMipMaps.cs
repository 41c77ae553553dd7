using System;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    /// <summary>
    /// Builds a mip chain with one compute kernel that writes up to four mips per dispatch.
    /// </summary>
    public struct GenerateMipMaps
{
    /// <summary>
    /// Default name of the associated Compute Shader.
    /// </summary>
    public const string DefaultComputeShaderName = "GenerateMipMaps";
    public ComputeKernel generateMipsKernel;
    public LocalKeyword widthIsNotPow2, heightIsNotPow2, convertToSrgb;
    
    public static GenerateMipMaps Create(ComputeShader shader)
    {
        var output = new GenerateMipMaps();
        output.generateMipsKernel = ComputeKernel.TryCreate(shader, "GenerateMips");
        output.widthIsNotPow2 = new LocalKeyword(shader, GenerateMipMaps.Keywords.WidthIsNotPow2);
        output.heightIsNotPow2 = new LocalKeyword(shader, GenerateMipMaps.Keywords.HeightIsNotPow2);
        output.convertToSrgb = new LocalKeyword(shader, GenerateMipMaps.Keywords.ConvertToSrgb);
        return output;
    }
    
    /// <summary>
    /// Disposes the <see cref="GenerateMipMaps"/>.
    /// </summary>
    /// <param name="generateMipMaps">The given generate mip maps data structure.</param>
    public static void Dispose(ref GenerateMipMaps generateMipMaps)
    {
        ComputeKernel.Dispose(ref generateMipMaps.generateMipsKernel);
        
        // The fields are reset so that using the struct after Dispose does not keep stale kernel
        // or keyword handles.
        generateMipMaps.generateMipsKernel = default;
        generateMipMaps.widthIsNotPow2 = default;
        generateMipMaps.heightIsNotPow2 = default;
        generateMipMaps.convertToSrgb = default;
    }

    /// <summary>
    /// Executes the Generate Mips compute pass.
    /// </summary>
    /// <param name="generateMipMaps">Input <see cref="GenerateMipMaps"/>.</param>
    /// <param name="cmdBuffer">Given CommandBuffer.</param>
    /// <param name="texture">Given SRGB texture.</param>
    /// <param name="depthSlice">Given depth slice of texture.</param>
    public static void Execute(in GenerateMipMaps generateMipMaps, CommandBuffer cmdBuffer, RenderTextureData texture, int depthSlice = 0)
    {
        int mipCount = texture.Descriptor.mipCount;
        int width = texture.Descriptor.width;
        int height = texture.Descriptor.height;
        bool widthIsPow2 = math.ispow2(width);
        bool heightIsPow2 = math.ispow2(height);
        var computeShader = generateMipMaps.generateMipsKernel.ComputeShader;
        var kernel = generateMipMaps.generateMipsKernel;
        
        cmdBuffer.BeginSample("Generate Mips");
        cmdBuffer.SetKeyword(computeShader, in generateMipMaps.widthIsNotPow2, !widthIsPow2);
        cmdBuffer.SetKeyword(computeShader, in generateMipMaps.heightIsNotPow2, !heightIsPow2);
        // sRGB conversion is always turned off here.
        cmdBuffer.SetKeyword(computeShader, in generateMipMaps.convertToSrgb, false);
        
        // Each batch reads mip firstInputMip and writes up to MaxMipBatchSize mips below it. With
        // 10 mips, batches start at 0, 4 and 8 and write 4, 4 and 1 mips.
        for (int srcMip = 0; srcMip < mipCount; srcMip += GenerateMipMaps.MaxMipBatchSize)
        {
            int firstInputMip = srcMip;
            // This is capped at the last mip, so the number of mips to write never goes past the
            // chain.
            int lastInputMip = math.min(mipCount - 1, firstInputMip + GenerateMipMaps.MaxMipBatchSize);
            int mipCountToRun = lastInputMip - firstInputMip;
            // When only the last mip remains there is nothing to write, which also covers textures
            // that have a single mip.
            if (mipCountToRun == 0)
            {
                break;
            }
            
            // The texel size is that of the first destination mip, which is half the current
            // source size. Integer halving rounds odd sizes down, so 7 becomes 3.
            float4 texelSize = new float4(1f / (float)(width / 2), 1f / (float)(height / 2), (float)(width / 2), (float)(height / 2));
            
            cmdBuffer.SetComputeIntParam(computeShader, GenerateMipMaps.Uniforms.MipLevelCountProperty, mipCountToRun);
            cmdBuffer.SetComputeIntParam(computeShader, GenerateMipMaps.Uniforms.SrcMipLevelProperty, firstInputMip);
            cmdBuffer.SetComputeVectorParam(computeShader, GenerateMipMaps.Uniforms.TexelSizeProperty, texelSize);
            
            // The source is bound at mip 0 while the SrcMipLevel uniform carries firstInputMip, so
            // the shader is expected to choose the level.
            cmdBuffer.SetComputeTextureParam(computeShader, kernel.Index, GenerateMipMaps.Uniforms.SourceMipProperty, texture.RenderTargetID, 0);
            cmdBuffer.SetComputeTextureParam(computeShader, kernel.Index, GenerateMipMaps.Uniforms.DestMip1Property, texture.RenderTargetID, firstInputMip + 1);
            // Only as many destination mips are bound as this batch writes.
            if (mipCountToRun > 1)
            {
                cmdBuffer.SetComputeTextureParam(computeShader, kernel.Index, GenerateMipMaps.Uniforms.DestMip2Property, texture.RenderTargetID, firstInputMip + 2);
            }
            if (mipCountToRun > 2)
            {
                cmdBuffer.SetComputeTextureParam(computeShader, kernel.Index, GenerateMipMaps.Uniforms.DestMip3Property, texture.RenderTargetID, firstInputMip + 3);
            }
            if (mipCountToRun > 3)
            {
                cmdBuffer.SetComputeTextureParam(computeShader, kernel.Index, GenerateMipMaps.Uniforms.DestMip4Property, texture.RenderTargetID, firstInputMip + 4);
            }
            
            // There is one thread per texel of the first destination mip, rounded up to whole
            // groups.
            kernel.CeilDispatch(cmdBuffer, width / 2, height / 2, 1);
            
            // The size is advanced to the last mip written, which becomes the source of the next
            // batch.
            for (int mipLevel = 0; mipLevel < mipCountToRun; mipLevel++)
            {
                width /= 2;
                height /= 2;
            }
        }
        cmdBuffer.EndSample("Generate Mips");
    }

    public static class Uniforms
    {
        /// <summary>
        /// Uniform property for the destination texture for mip 1.
        /// </summary>
        public static readonly int DestMip1Property = Shader.PropertyToID("_DestMip1");
        /// <summary>
        /// Uniform property for the destination texture for mip 2.
        /// </summary>
        public static readonly int DestMip2Property = Shader.PropertyToID("_DestMip2");
        /// <summary>
        /// Uniform property for the destination texture for mip 3.
        /// </summary>
        public static readonly int DestMip3Property = Shader.PropertyToID("_DestMip3");
        /// <summary>
        /// Uniform property for the destination texture for mip 4.
        /// </summary>
        public static readonly int DestMip4Property = Shader.PropertyToID("_DestMip4");
        /// <summary>
        /// Uniform property for the source texture mip.
        /// </summary>
        public static readonly int SourceMipProperty = Shader.PropertyToID("_SourceMip");
        /// <summary>
        /// Uniform property for the source texture mip level.
        /// </summary>
        public static readonly int SrcMipLevelProperty = Shader.PropertyToID("_SrcMipLevel");
        /// <summary>
        /// Uniform property for the number of mip levels to compute.
        /// </summary>
        public static readonly int MipLevelCountProperty = Shader.PropertyToID("_MipLevelCount");
        /// <summary>
        /// Uniform property for the source texture texel size.
        /// </summary>
        public static readonly int TexelSizeProperty = Shader.PropertyToID("_TexelSize");
    }

    /// <summary>
    /// List of kernel names for generate mip maps.
    /// </summary>
    public static class Kernels
    {
        /// <summary>
        /// Name of the Generate Mip Maps kernel.
        /// </summary>
        public const string GenerateMips = "GenerateMips";
    }

    /// <summary>
    /// Material keywords for GenerateMipMaps.
    /// </summary>
    public static class Keywords
    {
        /// <summary>
        /// Name of the keyword used to avoid sampling out of bounds of the texture on the width.
        /// </summary>
        public const string WidthIsNotPow2 = "WIDTH_IS_NOT_POW2";
        /// <summary>
        /// Name of the keyword used to avoid sampling out of bounds of the texture on the height.
        /// </summary>
        public const string HeightIsNotPow2 = "HEIGHT_IS_NOT_POW2";
        /// <summary>
        /// Name of the keyword used to convert the output of the generation to sRGB 
        /// (when the output of the pass and the input of the pass are different).
        /// </summary>
        public const string ConvertToSrgb = "CONVERT_TO_SRGB";
    }
    public const int MaxMipBatchSize = 4;
}

}
