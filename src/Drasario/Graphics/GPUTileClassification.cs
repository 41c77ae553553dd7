using System.Collections.Generic;
using Unity.Burst.Intrinsics;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
namespace Drasario.Graphics
{
    /// <summary>
    /// Sorts screen tiles into classification categories on the GPU. It writes indirect arguments
    /// and a per-class tile indirection texture so that each category can be drawn indirectly.
    /// </summary>
    public struct GPUTileClassification
{
    private const int MaxTilePerThread = 8;
    private const string Identifier = "GPUClassification";
    public ComputeKernel initializeKernel;
    public ComputeKernel classifyKernel;
    public ComputeKernel prefixSumTileIndexKernel;
    public bool perPixelClassify;
    
    /// <summary>
    /// Constructs a <see cref="GPUTileClassification"/>.
    /// </summary>
    /// <param name="shader">Associated Compute Shader.</param>
    /// <param name="perPixelClassify">Perform per-pixel classification (required for indirect rendering).</param>
    /// <returns></returns>
    public static GPUTileClassification Create(ComputeShader shader, bool perPixelClassify = false)
    {
        GPUTileClassification tileClassification;
        tileClassification.initializeKernel = ComputeKernel.TryCreate(shader, GPUTileClassification.KernelNames.Initialize);
        tileClassification.classifyKernel = ComputeKernel.TryCreate(shader, GPUTileClassification.KernelNames.Classify);
        tileClassification.prefixSumTileIndexKernel = ComputeKernel.TryCreate(shader, GPUTileClassification.KernelNames.PrefixSumTileIndex);
        tileClassification.perPixelClassify = perPixelClassify;
        return tileClassification;
    }

    /// <summary>
    /// Returns whether the <see cref="GPUTileClassification"/> is valid.
    /// </summary>
    /// <param name="classification">Given tile classification.</param>
    /// <returns>Whether the supplied <see cref="GPUTileClassification"/> is valid.</returns>
    public static bool IsValid(in GPUTileClassification classification)
    {
        // All three kernels must resolve, because Execute dispatches every one of them.
        return ComputeKernel.IsValid(classification.classifyKernel) && ComputeKernel.IsValid(classification.initializeKernel) && ComputeKernel.IsValid(classification.prefixSumTileIndexKernel);
    }
    
    /// <summary>
    /// Gives a square array texture, one slice per classification, that is large enough to list
    /// every tile. For example, 40x23 tiles = 920, and the square root rounded up gives 31, so the
    /// texture is 31x31 = 961 ≥ 920.
    /// </summary>
    public static RenderTextureDescriptor GetIndirectionDesc(Vector2Int tileCount, int classificationCount)
    {
        int newSize = (int)math.ceil(math.sqrt(tileCount.x * tileCount.y));
        RenderTextureDescriptor tileIndirectionTexDesc = new RenderTextureDescriptor(newSize, newSize)
        {
            graphicsFormat = GraphicsFormat.R32_UInt,
            useMipMap = false,
            useDynamicScale = false,
            msaaSamples = 1,
            volumeDepth = classificationCount,
            autoGenerateMips = false,
            depthBufferBits = 0,
            dimension = TextureDimension.Tex2DArray,
            enableRandomWrite = true,
            mipCount = 1
        };
        return tileIndirectionTexDesc;
    }

    /// <summary>
    /// Method used to execute the tile based classification on the GPU.
    /// </summary>
    /// <param name="classification">The classification data structure.</param>
    /// <param name="cmdBuffer">The given command buffer.</param>
    /// <param name="tileCount">The given tile counts (horizontal and vertical).</param>
    /// <param name="classificationCount">The number of classifications.</param>
    /// <param name="outIndirectArgsBuffer">Outputted indirect args buffer.</param>
    /// <param name="outIndirectionTex">Outputted classification tile indirection texture.</param>
    /// <returns></returns>
    public static Result Execute(
        ref GPUTileClassification classification, CommandBuffer cmdBuffer, Vector2Int tileCount,  
        int classificationCount, GraphicsBuffer outIndirectArgsBuffer,
        in RenderTextureData outIndirectionTex)
    {
        // All kernels share the same uniforms that are set on one shader, so a mismatched shader
        // returns a default Result with tileRowCount 0 and records no work.
        var computeShader = classification.initializeKernel.ComputeShader;
        if (computeShader != classification.classifyKernel.ComputeShader ||
            computeShader != classification.prefixSumTileIndexKernel.ComputeShader)
        {
            return default;
        }

        // One bit per tile, packed 32 per texel and rounded up, so 920 tiles need 29 texels per
        // row. Each row is one classification.
        int outBitFieldWidth = ((tileCount.x * tileCount.y) + 31) >> 5;
        // The number of 32-bit bins needed to hold one bit per classification, so 5
        // classifications use 1 bin.
        int outBitFieldBinCount = (classificationCount + 31) >> 5;
        int outBitFieldHeight = classificationCount;
        RenderTextureDescriptor outClassifiedBitFieldTexDesc = new RenderTextureDescriptor(outBitFieldWidth, outBitFieldHeight)
        {
            graphicsFormat = GraphicsFormat.R32_UInt,
            useMipMap = false,
            useDynamicScale = false,
            msaaSamples = 1,
            volumeDepth = 1,
            autoGenerateMips = false,
            depthBufferBits = 0,
            dimension = TextureDimension.Tex2D,
            enableRandomWrite = true,
            mipCount = 1
        };
        
        // The bit field exists only for this pass and is released after the prefix-sum dispatch
        // below.
        RenderTextureAllocator.GetTemporaryRT(cmdBuffer, GPUTileClassification.Identifier, TextureIDs.ClassifiedTile, outClassifiedBitFieldTexDesc, true);
        var outClassifiedBitFieldTex = RenderTextureAllocator.RenderTargetID(TextureIDs.ClassifiedTile);
        cmdBuffer.SetComputeVectorParam(computeShader, 
            GPUTileClassification.Uniforms.RWClassificationTileBitField_TexelSizeProperty,
            TextureHelper.GetTextureTexelSize(outBitFieldWidth, outBitFieldHeight));
        cmdBuffer.SetComputeIntParam(computeShader, 
            GPUTileClassification.Uniforms.ClassificationCountProperty, 
            classificationCount);
        cmdBuffer.SetComputeIntParam(computeShader, 
            GPUTileClassification.Uniforms.ClassificationBinCountProperty, 
            outBitFieldBinCount);
        cmdBuffer.SetComputeIntParam(computeShader, 
            GPUTileClassification.Uniforms.TileRowCountProperty, 
            tileCount.x);

        
        // Initialize runs first so the bit field and the indirect arguments are reset before
        // Classify sets bits in them.
        cmdBuffer.BeginSample("Initialize");
        {
            ref var kernel = ref classification.initializeKernel;
            Vector3Int groupCounts = new Vector3Int
            {
                x = (classificationCount + kernel.X - 1) / kernel.X,
                y = 1,
                z = 1
            };

            kernel.SetComputeBufferParam(cmdBuffer, GPUTileClassification.Uniforms.RWClassificationIndirectArgsProperty, outIndirectArgsBuffer);
            kernel.SetComputeTextureParam(cmdBuffer, GPUTileClassification.Uniforms.RWClassificationTileBitFieldProperty, outClassifiedBitFieldTex);
            kernel.Dispatch(cmdBuffer, groupCounts);
        }
        cmdBuffer.EndSample("Initialize");

        cmdBuffer.BeginSample("Classify");
        {
            ref var kernel = ref classification.classifyKernel;
            
            // In per-pixel mode there is one group per tile. Otherwise each group covers kernel.X
            // by kernel.Y tiles, rounded up.
            Vector3Int groupCounts = classification.perPixelClassify
                ? new Vector3Int(tileCount.x, tileCount.y, 1)
                : new Vector3Int
                {
                    x = (tileCount.x + kernel.X - 1) / kernel.X,
                    y = (tileCount.y + kernel.Y - 1) / kernel.Y,
                    z = 1
                };

            kernel.SetComputeTextureParam(cmdBuffer, GPUTileClassification.Uniforms.RWClassificationTileBitFieldProperty, outClassifiedBitFieldTex);
            kernel.SetComputeBufferParam(cmdBuffer, GPUTileClassification.Uniforms.RWClassificationIndirectArgsProperty, outIndirectArgsBuffer);
            kernel.Dispatch(cmdBuffer, groupCounts);
        }
        cmdBuffer.EndSample("Classify");
        
        cmdBuffer.BeginSample("Prefix-sum");
        {
            ref var kernel = ref classification.prefixSumTileIndexKernel;
            // The number of bit-field texels each thread scans, rounded up. With 29 texels and X =
            // 16 this gives 2.
            int tilePerThread = (outBitFieldWidth + kernel.X - 1) / kernel.X;

            // Exactly one keyword, for a value from 2 to 8, is enabled and all the others are
            // cleared, so a value from an earlier frame is not left on. A tilePerThread of 1, or
            // of more than 8, enables none of them.
            for (var i = 0; i < GPUTileClassification.Keywords.TilePerThread.Length; i++)
            {
                cmdBuffer.SetKeyword(GPUTileClassification.Keywords.TilePerThread[i],
                    tilePerThread == i + 2);
            }

            cmdBuffer.SetComputeVectorParam(computeShader, 
                GPUTileClassification.Uniforms.ClassificationTileBitField_TexelSizeProperty,
                TextureHelper.GetTextureTexelSize(outBitFieldWidth, classificationCount));
            cmdBuffer.SetComputeIntParam(computeShader, 
                GPUTileClassification.Uniforms.IndirectionSizeProperty, outIndirectionTex.Descriptor.width);

            kernel.SetComputeTextureParam(cmdBuffer, GPUTileClassification.Uniforms.ClassificationTileBitFieldProperty,
                outClassifiedBitFieldTex);
            kernel.SetComputeTextureParam(cmdBuffer, GPUTileClassification.Uniforms.RWClassificationTileIndirectionProperty,
                outIndirectionTex.RenderTargetID);
            // One group per classification, so each group builds one slice of the indirection
            // texture.
            kernel.Dispatch(cmdBuffer, classificationCount, 1, 1);

            // The release is recorded after the dispatch that reads the texture, so it stays valid
            // for every kernel in this pass.
            RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, GPUTileClassification.Identifier, TextureIDs.ClassifiedTile);
        }
        cmdBuffer.EndSample("Prefix-sum");
        
        Result result;
        result.tileRowCount = tileCount.x;
        return result;
    }

    /// <summary>
    /// Method used to dispose the tile classification data structure.
    /// </summary>
    /// <param name="classification"></param>
    public static void Dispose(ref GPUTileClassification classification)
    {
        // The kernels are released in the reverse order of creation.
        ComputeKernel.Dispose(ref classification.prefixSumTileIndexKernel);
        ComputeKernel.Dispose(ref classification.classifyKernel);
        ComputeKernel.Dispose(ref classification.initializeKernel);
    }
    
    /// <summary>
    /// List of kernel names for GPU Tile Classification.
    /// </summary>
    public static class KernelNames
    {
        /// <summary>
        /// Name of the Initialize kernel.
        /// </summary>
        public const string Initialize = "Initialize";
        /// <summary>
        /// Name of the Classify kernel.
        /// </summary>
        public const string Classify = "Classify";
        /// <summary>
        /// Name of the Prefix-sum for tile indexing kernel.
        /// </summary>
        public const string PrefixSumTileIndex = "PrefixSumTileIndex";
    }

    /// <summary>
    /// Shader Keywords for tile classification.
    /// </summary>
    public static class Keywords
    {
        /// <summary>
        /// Index i stands for i + 2 tiles per thread and must match the check in Execute.
        /// </summary>
        public static readonly GlobalKeyword[] TilePerThread =
        {
            GlobalKeyword.Create("CLASSIFY_TILE_PER_THREAD_2"),
            GlobalKeyword.Create("CLASSIFY_TILE_PER_THREAD_3"),
            GlobalKeyword.Create("CLASSIFY_TILE_PER_THREAD_4"),
            GlobalKeyword.Create("CLASSIFY_TILE_PER_THREAD_5"),
            GlobalKeyword.Create("CLASSIFY_TILE_PER_THREAD_6"),
            GlobalKeyword.Create("CLASSIFY_TILE_PER_THREAD_7"),
            GlobalKeyword.Create("CLASSIFY_TILE_PER_THREAD_8")
        };
    }

    /// <summary>
    /// Uniform properties for tile classification.
    /// </summary>
    public static class Uniforms
    {
        /// <summary>
        /// Uniform property of the classification bit field.
        /// </summary>
        public static readonly int RWClassificationTileBitFieldProperty = Shader.PropertyToID("_RWClassificationTileBitField");
        /// <summary>
        /// Uniform property of the classification indirect args.
        /// </summary>
        public static readonly int RWClassificationIndirectArgsProperty = Shader.PropertyToID("_RWClassificationIndirectArgs");
        /// <summary>
        /// Uniform property for the classification bit field texel size.
        /// </summary>
        public static readonly int RWClassificationTileBitField_TexelSizeProperty = Shader.PropertyToID("_RWClassificationTileBitField_TexelSize");
        /// <summary>
        /// Uniform property for the classification bin count.
        /// </summary>
        public static readonly int ClassificationBinCountProperty = Shader.PropertyToID("_ClassificationBinCount");
        /// <summary>
        /// Uniform property for the classification count.
        /// </summary>
        public static readonly int ClassificationCountProperty = Shader.PropertyToID("_ClassificationCount");
        /// <summary>
        /// Uniform property for the tile row count.
        /// </summary>
        public static readonly int TileRowCountProperty = Shader.PropertyToID("_TileRowCount");
        /// <summary>
        /// Uniform property for the classification bit field.
        /// </summary>
        public static readonly int ClassificationTileBitFieldProperty = Shader.PropertyToID("_ClassificationTileBitField");
        /// <summary>
        /// Uniform property for the classification indirection.
        /// </summary>
        public static readonly int RWClassificationTileIndirectionProperty = Shader.PropertyToID("_RWClassificationTileIndirection");
        /// <summary>
        /// Uniform property for the classification bit field texel size.
        /// </summary>
        public static readonly int ClassificationTileBitField_TexelSizeProperty = Shader.PropertyToID("_ClassificationTileBitField_TexelSize");
        /// <summary>
        /// Uniform property for the indirection size.
        /// </summary>
        public static readonly int IndirectionSizeProperty = Shader.PropertyToID("_IndirectionSize");
    }
    
    public static class TextureIDs
    {
        public static readonly int ClassifiedTile = Shader.PropertyToID("_ClassifiedTile");
    }
    
    /// <summary>
    /// Gather required data for tile classification.
    /// </summary>
    public struct Result
    {
        /// <summary>Tile row count.</summary>
        public int tileRowCount;
    }
}

}
