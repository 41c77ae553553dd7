/*
 * Graph module that turns the camera depth texture into a HiZ mip pyramid and outputs it as a
 * render texture. It works from the depth's dynamic-resolution size and the configured generation
 * mode. It then picks either a power-of-two texture filled in batches, or a half-resolution
 * texture filled mip by mip. The destination is the camera's history texture when a history index
 * input is present, and a temporary render target otherwise. The dispatches are recorded through
 * HiZBuffer, whose kernels CreateInternal builds from the serialized compute shader and
 * DestroyInternal disposes.
 */
#region

using Drasario.Common;
using Drasario.Graphics.Quality;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

#endregion

namespace Drasario.Graphics
{
    public class HiZGenerateMipPyramidModule : IGraphicsModule
    {
        public const string DefaultShaderName = "HiZMipPyramidGeneration";

        private static readonly string Identifier = "HiZ/GenerateMipPyramid";
        private static readonly int _HizRTProperty = Shader.PropertyToID("_HiZ");

        private enum HiZGenerationMode
        {
            Pow2, // only generation MIPs for power of two downsampling
            NonPow2, // only generate MIPs for non power of two downsampling
            Auto, // automitacally decide what to do
            Pow2MipByMip // always downsampling down to pow2 the MIP by MIP
        }

        [SerializeField] private ComputeShader _hiZMipPyramidShader;

        [SerializeField] private HiZGenerationMode _hiZGenerationMode = HiZGenerationMode.Auto;

        private HiZBuffer _hiZBuffer;
        private DrasarioSRPProfileMarker _marker;

        /// <summary>
        /// The values 3 and 1 match the three inputs and the single output declared below.
        /// </summary>
        HiZGenerateMipPyramidModule() : base(3, 1)
        {
        }

        protected override void GetInputTypesInternal(
            ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions,
            ref int count)
        {
            // Order matters: ExecuteInternal reads depth from index 0, the history index from 1
            // and the command buffer from 2.
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.SignedInteger, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes,
            ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
        }

        /// <summary>
        /// Requires the shader, a valid main HiZ kernel and a valid profile marker.
        /// </summary>
        public override bool IsCreated() => _hiZMipPyramidShader != null && HiZBuffer.IsValid(in _hiZBuffer) &&
                                            DrasarioSRPProfileMarker.IsValid(_marker);

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // Without a shader nothing is built and creation fails.
            if (_hiZMipPyramidShader == null)
            {
                return false;
            }

            _hiZBuffer = HiZBuffer.Create(_hiZMipPyramidShader);
            DrasarioSRPProfileMarker.Create(ref _marker, HiZDebugger.MarkerName);

            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            DrasarioSRPProfileMarker.Destroy(ref _marker);
            HiZBuffer.Dispose(ref _hiZBuffer);
        }

        protected override bool ExecuteInternal(ref ScriptableRenderContext context,
            ref GraphicsCullingParams cullingParams,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // 1. get inputs
            var cameraDepth = GetData<RenderTextureData>(in moduleParams, in inputs[0]);
            var commandBufferData = GetCommandBuffer(in moduleParams, in inputs[2]);
            var cmd = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, commandBufferData);

            // validate command buffer
            if (cmd == null)
            {
                return false;
            }

            DrasarioSRPProfileMarker.Begin(ref _marker, cmd);

            var desc = cameraDepth.Descriptor;

            var drsSize =
                DynamicResolutionScaler.GetDRSSize(desc.width, desc.height, desc.useDynamicScale);

            // Pow2 and Pow2MipByMip always take the power-of-two path. Auto and NonPow2 take it
            // too when both scaled dimensions already equal their previous power of two.
            bool isPow2Dimension =
                _hiZGenerationMode == HiZGenerationMode.Pow2 ||
                _hiZGenerationMode == HiZGenerationMode.Pow2MipByMip ||
                (drsSize.x == TextureHelper.ComputePreviousPowerOfTwo(drsSize.x) &&
                 drsSize.y == TextureHelper.ComputePreviousPowerOfTwo(drsSize.y));

            Vector2Int size;
            int mipCount;

            Vector2Int npot = Vector2Int.zero;
            int npotMipCount = 0;


            if (isPow2Dimension)
            {
                // Power-of-two path: the texture is the scaled size rounded down on each axis,
                // with a full mip chain for that size.
                size = TextureHelper.ComputePreviousPowerOfTwo(drsSize.x, drsSize.y);
                mipCount = TextureHelper.GetTextureMipmapsCount(size.x, size.y);
            }
            else
            {
                // Other path: the texture is half the allocated depth size, so 1920x1080 gives
                // 960x540. Generation covers only the scaled half size npot with its own mip
                // count, which is why useDynamicScale below is set only on this path.
                size = new Vector2Int(desc.width / 2, desc.height / 2);
                mipCount = TextureHelper.GetTextureMipmapsCount(size.x, size.y);

                npot = DynamicResolutionScaler.GetDRSSize(desc.width / 2, desc.height / 2, desc.useDynamicScale);
                npotMipCount = TextureHelper.GetTextureMipmapsCount(npot.x, npot.y);
            }

            // Two half-float channels with random write, so the compute kernels can write each
            // mip; automatic mip generation is off because every level is written explicitly.
            RenderTextureDescriptor hiZDescriptor = new RenderTextureDescriptor(size.x, size.y)
            {
                useMipMap = true,
                autoGenerateMips = false,
                mipCount = mipCount,
                enableRandomWrite = true,
                depthBufferBits = 0,
                colorFormat = RenderTextureFormat.RGHalf,
                volumeDepth = 1,
                msaaSamples = 1,
                dimension = TextureDimension.Tex2D,
                stencilFormat = UnityEngine.Experimental.Rendering.GraphicsFormat.None,
                shadowSamplingMode = ShadowSamplingMode.None,
                useDynamicScale = !isPow2Dimension && DynamicResolutionScaler.Enabled
            };

            RenderTargetIdentifier destinationRT;

            GraphicsData hiZData;

            // With a history index, the pyramid goes into the camera's persistent history texture,
            // updated to this descriptor. Otherwise it goes into a temporary target named by _HiZ,
            // whose data is created together with the command buffer data.
            if (inputs[1].valid)
            {
                var cameraHistoryIndex = GetData<int>(in moduleParams, in inputs[1]);

                var historyData =
                    moduleParams.srpCamera.UpdateHistoryTexture(cameraHistoryIndex, hiZDescriptor);

                destinationRT = historyData.current;
                hiZData = CreateData(in moduleParams,
                    new RenderTextureData(historyData.current, hiZDescriptor));
            }
            else
            {
                RenderTextureAllocator.GetTemporaryRT(cmd, Identifier, _HizRTProperty, hiZDescriptor, true,
                    FilterMode.Trilinear);
                destinationRT = RenderTextureAllocator.RenderTargetID(_HizRTProperty);
                hiZData = CreateData(in moduleParams,
                    new RenderTextureData(_HizRTProperty, hiZDescriptor, true), commandBufferData);
            }

            // Pow2, and Auto or NonPow2 with power-of-two input, use batches of four with
            // rescaling on. A scaled depth that differs from the target is therefore resampled
            // into mip 0 first.
            if (isPow2Dimension)
            {
                // Pow2MipByMip uses the batched routine with batches of 1 and no resample, so mip
                // 0 is read straight from depth even when the sizes differ.
                if (_hiZGenerationMode == HiZGenerationMode.Pow2MipByMip)
                {
                    // generate the HiZ chain
                    HiZBuffer.GenerateMipPyramid(in _hiZBuffer, cmd, cameraDepth, destinationRT, hiZDescriptor, 1,
                        false);
                }
                else
                {
                    // generate the HiZ chain
                    HiZBuffer.GenerateMipPyramid(in _hiZBuffer, cmd, cameraDepth, destinationRT, size.x, size.y, mipCount,
                        0,
                        HiZBuffer.MaxMipBatchSize);
                }
            }
            else
            {
                // Non-power-of-two sizes go mip by mip, where odd source sizes get their own
                // shader variants.
                HiZBuffer.GenerateMipPyramidMipByMip(in _hiZBuffer, cmd, cameraDepth,
                    destinationRT,
                    npot.x, npot.y, npotMipCount,
                    0);
            }

            // The output wraps the destination, history or temporary, which was created before the
            // dispatches were recorded.
            outputs[0] = hiZData;

            DrasarioSRPProfileMarker.End(ref _marker, cmd);

            return true;
        }
    }
}
