using Unity.Mathematics;
using UnityEngine.Rendering;
using System.Threading.Tasks;
using Drasario.Graphics;
using static Drasario.Graphics.NativeUnityResource;
using Drasario.Streaming.BigFile;
using UnityEngine.Experimental.Rendering;
using static Drasario.Graphics.NativeGraphics;
using System.Threading;

namespace Drasario.Terrain
{
public class TerrainNormalTextureBigFileData : TerrainTextureBigFileData
{
    static new public readonly string Identifier = typeof(TerrainNormalTextureBigFileData).Name;
    private bool _generatedOnGPU = false;
    public bool GeneratedOnGPU => _generatedOnGPU;
    public static class Uniforms
    {
        public static readonly int HeightTextureIndexProperty = UnityEngine.Shader.PropertyToID("_HeightTextureIndex");
        public static readonly int TexelSizeInMeterProperty = UnityEngine.Shader.PropertyToID("_TexelSizeInMeter");
        public static readonly int NormalMapOutputProperty = UnityEngine.Shader.PropertyToID("_NormalMapOutput");
    }

    public TerrainNormalTextureBigFileData(IBigFileTreeNode owner)
        : base(owner)
    {
    }

    private static int _curNormalMapsBuildThisFrame = 0;
    public static void ResetNormalMapsBuildCount()
    {
        _curNormalMapsBuildThisFrame = 0;
    }

    private static BCnCompresser _bcnCompresser = null;
    private static GraphicsBuffer _bcnCompressedBufferNative = default;
    private static TextureDescription _bcnCompressedBufferNativeDesc = new TextureDescription();
    public async Task BuildNormalMapOnGpuAtRuntime(TerrainLoader terrainLoader, TerrainHeightTextureBigFileData heightData, CommandBuffer cmd, CancellationToken loadCancellationToken)
    {
        bool bCompressOnGPU = true;
        int maxNormalMapsBuildOnGPU = 2;
        var terrainQuality = TrueSingleton<TerrainGlobals>.Instance.TerrainQuality;
        if (terrainQuality != null)
        {
            bCompressOnGPU = terrainQuality.CompressGPUGeneratedNormalMaps;
            maxNormalMapsBuildOnGPU = terrainQuality.MaxNormalMapsBuildPerFrame;
        }

        bCompressOnGPU &= NativeFallbackHelper.IsCopyBufferToTextureSupported();

        if (heightData != null)
        {
            if (_indexInTextureArray == -1)
                _indexInTextureArray = GetTextureArray(terrainLoader).GetNewEntry();

            if (_indexInTextureArray != -1)
            {
                while (_curNormalMapsBuildThisFrame >= maxNormalMapsBuildOnGPU)
                {
                    await Task.Yield();
                    if (loadCancellationToken.IsCancellationRequested)
                        return;
                }
                _curNormalMapsBuildThisFrame++;

                _generatedOnGPU = true;

                uint normalMapWidth = (uint)this.GetTextureArray(terrainLoader).TextureArray.width;
                uint normalMapHeight = (uint)this.GetTextureArray(terrainLoader).TextureArray.height;

                if (bCompressOnGPU)
                {
                    if (_bcnCompresser == null)
                    {
                        _bcnCompresser = new BCnCompresser(BCnCompresser.Quality.Default);
                        _bcnCompresser.InitGPUBuffers((normalMapWidth * normalMapHeight) / (16), 0);
                    }

                    if (!GraphicsBuffer.IsValid(in _bcnCompressedBufferNative))
                    {
                        _bcnCompressedBufferNative = GraphicsBuffer.Create(_bcnCompresser.FinalOutputBuffer);

                        _bcnCompressedBufferNativeDesc = new TextureDescription()
                        {
                            width = normalMapWidth,
                            height = normalMapHeight,
                            format = NativeGraphicsHelper.GetTextureFormat(this.GetTextureArray(terrainLoader).TextureArray.graphicsFormat),
                            mipCount = 1,
                            clear = default,
                            depthOrSlice = (uint)this.GetTextureArray(terrainLoader).TextureArray.depth,

                            #if !LIGHTWEIGHT_NATIVE
                            dimension = Graphics.NativeGraphics.TextureDimension.Tex2DArray,
                            #endif
                            flags = TextureFlags.None,
                            resourceFlags = ResourceFlags.None
                        };
                    }
                }

                if (loadCancellationToken.IsCancellationRequested)
                    return;

                cmd.BeginSample("BuildNormalMapOnGPU");

                UnityEngine.RenderTextureDescriptor heightDesc = new UnityEngine.RenderTextureDescriptor(
                    TerrainHelpers.GetMultipleUp(terrainLoader.TerrainBigFile.TextureSideSize, 4),
                    TerrainHelpers.GetMultipleUp(terrainLoader.TerrainBigFile.TextureSideSize, 4), UnityEngine.RenderTextureFormat.ARGB32, 0, 0)
                { enableRandomWrite = true, sRGB = false };

                RenderTextureAllocator.GetTemporaryRT(cmd, Identifier, Uniforms.NormalMapOutputProperty, heightDesc, false, UnityEngine.FilterMode.Trilinear);

                var buildNormalMapKernel = terrainLoader.BuildNormalMapKernel;

                buildNormalMapKernel.SetComputeTextureParam(cmd, Uniforms.NormalMapOutputProperty, Uniforms.NormalMapOutputProperty);
                cmd.SetComputeIntParam(buildNormalMapKernel.ComputeShader, Uniforms.HeightTextureIndexProperty, heightData.IndexInTextureArray);
                float texelSize = terrainLoader.TerrainBigFile.TileSizeInMeters / (terrainLoader.TerrainBigFile.TextureSideSize - 1) * (uint)(1 << ((TerrainBigFileQuadTreeNode)Owner).LODLevel);
                cmd.SetComputeFloatParam(buildNormalMapKernel.ComputeShader, Uniforms.TexelSizeInMeterProperty, texelSize);
                buildNormalMapKernel.CeilDispatch(cmd, terrainLoader.TerrainBigFile.TextureSideSize, terrainLoader.TerrainBigFile.TextureSideSize, 1);

                if (bCompressOnGPU)
                {
                    uint numBlocks = normalMapWidth * normalMapHeight / 16;
                    _bcnCompresser.GPUCompressCore(cmd, Uniforms.NormalMapOutputProperty, BCnCompresser.CompressionFormat.BC5, numBlocks, 1, (int)normalMapWidth);
                    CopyBCnBufferToTextureArray(cmd, terrainLoader, (uint)_indexInTextureArray);
                }
                else
                {
                    cmd.CopyTexture(Uniforms.NormalMapOutputProperty, 0, terrainLoader.NormalTextureArray.TextureArray, _indexInTextureArray);
                }

                RenderTextureAllocator.ReleaseTemporaryRT(cmd, Identifier, Uniforms.NormalMapOutputProperty);

                cmd.EndSample("BuildNormalMapOnGPU");

                terrainLoader.HasFrameCommandsToExecute = true;
            }
        }
    }

    protected override TerrainTextureArray GetTextureArray(TerrainLoader terrainLoader)
    {
        return terrainLoader.NormalTextureArray;
    }

    protected override bool TryAcquireTextureForLoad(int width, int height, bool forceLinear, ref TerrainUploadTexturesPool.IntermeditateLoadTextureEntry texture)
    {
        TerrainLoader loader = ((TerrainBigFile)_owner.Owner).TerrainLoader;
        return loader != null && loader.UploadTexturePool.TryAcquire(TerrainHelpers.GetMultipleUp(width, 4), TerrainHelpers.GetMultipleUp(height, 4), GraphicsFormat.RG_BC5_UNorm, ref texture);
    }

    private unsafe void CopyBCnBufferToTextureArray(CommandBuffer cmd, TerrainLoader terrainLoader, uint arraySliceIndex)
    {
        fixed (Graphics.NativeGraphics.Buffer* src = &_bcnCompressedBufferNative.native)
            fixed (Texture* dst = &terrainLoader._normalTextureArrayNative.native)
                NativeGraphicsPlugin.CopyBufferToTexture(cmd, src, 0, dst, 0, 1, arraySliceIndex, 1);
    }

    protected override BCnCompresser.CompressionFormat GetTextureCompressionFormat()
    {
        return BCnCompresser.CompressionFormat.BC5;
    }

    protected override float GetTextureTexelStride()
    {
        return 1;
    }
}
}
