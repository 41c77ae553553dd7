using Drasario.Graphics.Quality;
using UnityEngine;
using UnityEngine.Rendering;
#if UNITY_EDITOR
using UnityEditor;
#endif

namespace Drasario.Graphics
{
    public class ReprojectionValidityModule : IGraphicsModule
    {
        public static readonly string Identifier = "Camera/ReprojectionValidity";

        private static readonly string _MarkerName = "ReprojectionValidity";

        private static class HistoryTexture
        {
            public static readonly int PerObjectMotionMask = "ReprojectionValidityPerObjectMotionMask".GetHashCode();
        }

        private static class Uniforms
        {
            public static readonly int DepthTextureProperty = Shader.PropertyToID("_DepthTexture");
            public static readonly int MotionRTProperty = Shader.PropertyToID("_MotionRT");
            public static readonly int PreviousHiZProperty = Shader.PropertyToID("_PreviousHiZ");
            public static readonly int PerObjectMotionMaskProperty = Shader.PropertyToID("_PerObjectMotionMask");
            public static readonly int PreviousFramePerObjectMotionMaskProperty = Shader.PropertyToID("_PreviousFramePerObjectMotionMask");
            public static readonly int TexelSizeProperty = Shader.PropertyToID("_TexelSize");
            public static readonly int DepthToleranceProperty = Shader.PropertyToID("_DepthTolerance");
            public static readonly int PerObjectDepthToleranceProperty = Shader.PropertyToID("_PerObjectDepthTolerance");
            public static readonly int ValidityRWProperty = Shader.PropertyToID("_ValidityRW");
            public static readonly int StencilRef = Shader.PropertyToID("_StencilRef");
        }

        private static class Kernels
        {
            public static readonly string BuildValidity = "BuildValidity";
        }

        [SerializeField]
        private ComputeShader _computeShader;
        [SerializeField]
        private Shader _shader;

        private ComputeKernel _buildKernel;
        private ReprojectionValidityQuality _quality;
        private DrasarioSRPProfileMarker _marker;
        private Material _extractStencilMaterial;
        private Mesh _blitMesh;
        private LocalKeyword _usePreviousFrameMotionMaskKeyword;

        private ReprojectionValidityModule() : base(4, 1)
        {
        }

        public override bool IsCreated()
        {
            return _computeShader != null &&
                DrasarioSRPProfileMarker.IsValid(_marker);
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            if (_computeShader == null)
            {
                return false;
            }

            DrasarioSRPProfileMarker.Create(ref _marker, _MarkerName);

            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;

            OnQualityChanged();

            if (_shader != null)
            {
                _extractStencilMaterial = new Material(_shader);
            }

            _blitMesh = GraphicsHelper.GetBlitMesh();

            _usePreviousFrameMotionMaskKeyword = new LocalKeyword(_computeShader, "USE_PREVIOUS_FRAME_MOTION_MASK");

            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
            _quality = null;
            DrasarioSRPProfileMarker.Destroy(ref _marker);
            ComputeKernel.Dispose(ref _buildKernel);
            GraphicsHelper.DisposeMaterial(ref _extractStencilMaterial);
        }

        private void OnQualityChanged()
        {
            _quality = GraphicsQuality.GetQuality<ReprojectionValidityQuality>();
        }

        private bool LazyInit()
        {
            return ComputeKernel.Validate(ref _buildKernel, _computeShader, in Kernels.BuildValidity);
        }

        protected override bool ByPassInternal(
            ref ScriptableRenderContext context,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs,
            ref GraphicsData[] outputs)
        {
            outputs[0] = CreateData(in moduleParams, RenderTextureData.Invalid);

            return true;
        }

        protected override bool ExecuteInternal(
            ref ScriptableRenderContext context,
            ref GraphicsCullingParams cullingParams,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs,
            ref GraphicsData[] outputs)
        {
            if (_quality == null || !_quality.Enabled)
            {
                return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }

            var inputDepthTexture = GetData<RenderTextureData>(in moduleParams, in inputs[0]);
            var inputMotionRT = GetData<RenderTextureData>(in moduleParams, in inputs[1]);
            var inputPreviousHiZRt = GetData<RenderTextureData>(in moduleParams, in inputs[2]);
            var commandBufferData = GetCommandBuffer(in moduleParams, in inputs[3]);

            if (!inputPreviousHiZRt.IsValid)
            {
                return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }

            var cmdBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);
            if (cmdBuffer == null)
            {
                return false;
            }

            if (!this.LazyInit())
            {
                return false;
            }

            int width = inputDepthTexture.Descriptor.width / _quality.Downsample;
            int height = inputDepthTexture.Descriptor.height / _quality.Downsample;

            bool useDynamicScaledRendering = inputDepthTexture.Descriptor.useDynamicScale;

            Vector2Int drsSize = DynamicResolutionScaler.GetDRSSize(width, height, useDynamicScaledRendering);

            var perObjectMotionMaskDesc = new RenderTextureDescriptor(inputDepthTexture.Descriptor.width, inputDepthTexture.Descriptor.height, RenderTextureFormat.R8, 0)
            {
                useDynamicScale = useDynamicScaledRendering
            };

            int previousIndex = 0;
            var perObjectMotionMaskHistoryRT = moduleParams.srpCamera.UpdateHistoryTexture(HistoryTexture.PerObjectMotionMask, perObjectMotionMaskDesc, out previousIndex);

            DrasarioSRPProfileMarker.Begin(ref _marker, cmdBuffer);

            cmdBuffer.BeginSample("Extract Stencil");
            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, Uniforms.PerObjectMotionMaskProperty, perObjectMotionMaskDesc, false);
            cmdBuffer.SetRenderTarget(new RenderTargetIdentifier(Uniforms.PerObjectMotionMaskProperty));
            cmdBuffer.ClearRenderTarget(false, true, Color.clear);
            cmdBuffer.SetRenderTarget(new RenderTargetIdentifier(Uniforms.PerObjectMotionMaskProperty), inputDepthTexture.RenderTargetID);

            cmdBuffer.SetGlobalInt(Uniforms.StencilRef, 4);
            cmdBuffer.DrawMesh(_blitMesh, Matrix4x4.identity, _extractStencilMaterial, 0, 0);
            cmdBuffer.EndSample("Extract Stencil");

            var validityDesc = new RenderTextureDescriptor(width, height, RenderTextureFormat.R8, 0, 0)
            {
                enableRandomWrite = true,
                useDynamicScale = useDynamicScaledRendering
            };

            cmdBuffer.BeginSample("Reprojection Validity");

            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, Uniforms.ValidityRWProperty, validityDesc, false);

            cmdBuffer.SetComputeVectorParam(_computeShader, Uniforms.TexelSizeProperty, TextureHelper.GetTextureTexelSize(drsSize));
            cmdBuffer.SetComputeFloatParam(_computeShader, Uniforms.DepthToleranceProperty, _quality.DepthTolerance);
            cmdBuffer.SetComputeFloatParam(_computeShader, Uniforms.PerObjectDepthToleranceProperty, _quality.PerObjectDepthTolerance);

            bool usePreviousFrameMotionMask = (perObjectMotionMaskHistoryRT != null && previousIndex > 0 && perObjectMotionMaskHistoryRT.previous != null);
            cmdBuffer.SetKeyword(_computeShader, ref _usePreviousFrameMotionMaskKeyword, usePreviousFrameMotionMask);

            _buildKernel.SetComputeTextureParam(cmdBuffer, Uniforms.DepthTextureProperty, inputDepthTexture.RenderTargetID);
            _buildKernel.SetComputeTextureParam(cmdBuffer, Uniforms.MotionRTProperty, inputMotionRT.RenderTargetID);
            _buildKernel.SetComputeTextureParam(cmdBuffer, Uniforms.PreviousHiZProperty, inputPreviousHiZRt.RenderTargetID);
            _buildKernel.SetComputeTextureParam(cmdBuffer, Uniforms.PerObjectMotionMaskProperty, new RenderTargetIdentifier(Uniforms.PerObjectMotionMaskProperty));
            if (usePreviousFrameMotionMask)
            {
                _buildKernel.SetComputeTextureParam(cmdBuffer, Uniforms.PreviousFramePerObjectMotionMaskProperty, new RenderTargetIdentifier(perObjectMotionMaskHistoryRT.previous));
            }
            _buildKernel.SetComputeTextureParam(cmdBuffer, Uniforms.ValidityRWProperty, Uniforms.ValidityRWProperty);

            _buildKernel.CeilDispatch(cmdBuffer, drsSize);

            if (perObjectMotionMaskHistoryRT != null)
            {
                moduleParams.srpCamera.CopyHistoryTexture(cmdBuffer, new RenderTargetIdentifier(Uniforms.PerObjectMotionMaskProperty), perObjectMotionMaskHistoryRT);
            }

            RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, Uniforms.PerObjectMotionMaskProperty);

            cmdBuffer.EndSample("Reprojection Validity");

            DrasarioSRPProfileMarker.End(ref _marker, cmdBuffer);

            outputs[0] = CreateData(in moduleParams, new RenderTextureData(Uniforms.ValidityRWProperty, validityDesc, false), commandBufferData);

            return true;
        }

        protected override void GetInputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
        }
    }
}
