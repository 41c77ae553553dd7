/*
 * Allocates a temporary render texture each time the module runs and passes it on as its single
 * output; the one input is a command buffer. Creation caches the shader property ID for the
 * configured name and subscribes to quality changes, so the cached resolution-scaling and
 * anti-aliasing settings stay current until destruction unsubscribes and clears them. Execution
 * works out the size from those settings, the camera or XR pass and the serialized width and
 * height. It builds a descriptor from either the graphics format or the legacy texture format and
 * queues the allocation on the command buffer. When the module is bypassed, its output is an
 * invalid render texture record instead.
 */
#nullable enable

using UnityEngine;
using UnityEngine.Rendering;
using Drasario.Graphics.AntiAliasing;
using Drasario.Graphics.Quality;
using UnityEngine.Experimental.Rendering;

namespace Drasario.Graphics
{
    public class CreateRenderTextureModule : IGraphicsModule
    {
        /// <summary>
        /// Chooses which field builds the descriptor: true uses _graphicsFormat, false uses
        /// _textureFormat together with _depthBufferBits.
        /// </summary>
        [SerializeField]
        private bool _useGraphicsFormat = false;

        [SerializeField]
        private RenderTextureFormat _textureFormat = RenderTextureFormat.Default;

        [SerializeField]
        private GraphicsFormat _graphicsFormat = GraphicsFormat.R8G8B8A8_UNorm;

        [SerializeField]
        private bool _sRGB = false;

        [SerializeField]
        private bool _useMipMaps = false;

        [SerializeField]
        private bool _useDynamicScale = false;

        /// <summary>
        /// This flag, _cameraSizeScale, _width and _height are all passed to
        /// RenderTextureResolutionHandler.GetResolution, which returns the final size.
        /// </summary>
        [SerializeField]
        private bool _useCameraSize = true;

        [SerializeField]
        private float _cameraSizeScale = 1.0f;

        [SerializeField]
        private int _width = 512;

        [SerializeField]
        private int _height = 512;

        /// <summary>
        /// Used only for color formats; when _graphicsFormat is a depth format, the depth comes
        /// from that format and this value is ignored.
        /// </summary>
        [SerializeField]
        private int _depthBufferBits = 0;

        [SerializeField]
        private bool _enableRandomWrite = false;

        /// <summary>
        /// When true, the sample count comes from the cached anti-aliasing quality; otherwise the
        /// texture has one sample.
        /// </summary>
        [SerializeField]
        private bool _enableMSAA = false;

        [SerializeField]
        private bool _supportsAsync = false;

        [SerializeField]
        private string _name = "RenderTexture";

        private static readonly string Identifier = "RenderTexture/Create";

        /// <summary>
        /// Set in CreateInternal. It names the texture both when it is allocated and in the output
        /// record, so a later release can use the same ID.
        /// </summary>
        private int _nameID = 0;

        /// <summary>
        /// Refreshed by OnQualityChanged; null before CreateInternal and after DestroyInternal.
        /// </summary>
        private ResolutionScalingQuality? _resolutionScaling = null;

        private AntiAliasingQuality? _antiAliasingQuality = null;

        /// <summary>
        /// One command buffer input and one render texture output.
        /// </summary>
        private CreateRenderTextureModule()
            : base(inputCount: 1, 1)
        {
        }

        public override bool IsCreated()
        {
            return true;
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            _nameID = Shader.PropertyToID(_name);
            // Subscribing and then calling the handler once fills the cache right away instead of
            // waiting for the first quality change.
            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
            OnQualityChanged();
            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // The event is static, so without this it would keep referencing this instance and
            // would still call OnQualityChanged after destruction.
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
            _resolutionScaling = null;
            _antiAliasingQuality = null;
        }

        private void OnQualityChanged()
        {
            _resolutionScaling = GraphicsQuality.GetQuality<ResolutionScalingQuality>(null, true);
            _antiAliasingQuality = GraphicsQuality.GetQuality<AntiAliasingQuality>(null, true);
        }

        protected override bool ExecuteInternal(
            ref ScriptableRenderContext context,
            ref GraphicsCullingParams cullingParams,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs,
            ref GraphicsData[] outputs)
        {
            // inputs[0] is the command buffer declared in GetInputTypesInternal.
            var commandBufferData = GetCommandBuffer(in moduleParams, in inputs[0]);
            var cmdBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);
            // With no buffer, nothing is allocated and outputs[0] is left as it was.
            if (cmdBuffer == null)
            {
                return false;
            }

            var xrPass = moduleParams.xrPass;
            RenderTextureResolutionHandler.GetResolution(_antiAliasingQuality,
                                                         _resolutionScaling,
                                                         _useDynamicScale,
                                                         xrPass,
                                                         _useCameraSize,
                                                         _cameraSizeScale,
                                                         moduleParams.camera,
                                                         _width,
                                                         _height,
                                                         out var width,
                                                         out var height,
                                                         out var isXr);

            // The null-forgiving operator relies on an anti-aliasing quality being found whenever
            // MSAA is enabled.
            var multiSampleCount = _enableMSAA ? _antiAliasingQuality!.GetMSAASamplesCount(moduleParams.camera) : 1;

            RenderTextureDescriptor rtDescriptor;
            if (_useGraphicsFormat)
            {
                if (GraphicsFormatUtility.IsDepthFormat(_graphicsFormat))
                {
                    // A depth format goes into the depth-stencil slot and the color format is
                    // None, which gives a depth-only texture.
                    rtDescriptor = new RenderTextureDescriptor(width, height, GraphicsFormat.None, _graphicsFormat);
                }
                else
                {
                    rtDescriptor = new RenderTextureDescriptor(width, height, _graphicsFormat, _depthBufferBits);
                }
            }
            else
            {
                rtDescriptor = new RenderTextureDescriptor(width, height, _textureFormat, _depthBufferBits);
            }

            // For XR, the dimension, slice count and VR usage are copied from the XR pass target
            // so the texture matches its layout; otherwise it is a single-slice 2D texture.
            rtDescriptor.dimension = isXr ? xrPass.renderTargetDesc.dimension : TextureDimension.Tex2D;
            rtDescriptor.volumeDepth = isXr ? xrPass.renderTargetDesc.volumeDepth : 1;
            rtDescriptor.vrUsage = isXr ? xrPass.renderTargetDesc.vrUsage : VRTextureUsage.None;
            rtDescriptor.useMipMap = _useMipMaps;
            // Dynamic scaling needs both the serialized flag and the global scaler to be enabled.
            rtDescriptor.useDynamicScale = _useDynamicScale && DynamicResolutionScaler.Enabled;
            rtDescriptor.enableRandomWrite = _enableRandomWrite;
            // For example, 4 samples gives bindMS true and msaaSamples 4, while 1 sample gives an
            // ordinary non-multisampled texture.
            rtDescriptor.bindMS = multiSampleCount > 1;
            rtDescriptor.msaaSamples = multiSampleCount;
            rtDescriptor.sRGB = _sRGB;

            // The allocation is only queued on the buffer. The record below carries the same ID
            // and descriptor, so later modules can bind the texture or release it.
            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, _nameID, rtDescriptor, _supportsAsync, FilterMode.Bilinear);
            var data = new RenderTextureData(_nameID, rtDescriptor, _supportsAsync);
            outputs[0] = CreateData(in moduleParams, data, commandBufferData);

            return true;
        }

        protected override bool ByPassInternal(
            ref ScriptableRenderContext context,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs,
            ref GraphicsData[] outputs)
        {
            // A bypassed module emits an invalid record, which consumers can detect through
            // IsValid.
            outputs[0] = CreateData(in moduleParams, RenderTextureData.Invalid);

            return true;
        }

        protected override void GetInputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            // The single render texture output is written to outputs[0].
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
        }
    }
}
