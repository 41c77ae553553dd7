/*
 * Traces ray-traced shadows for a directional light into a screen-space mask, then denoises it
 * into a single-channel shadow target. A caller first gets an instance through GetOrCreate, which
 * only reports true when the ray tracing shader, Hi-Z buffer, tile classification kernel and
 * denoiser are all valid. RenderScreenSpaceShadow then records everything on the given command
 * buffer in order: allocate the mask, bind inputs, dispatch rays, denoise against the camera's
 * history texture, and release the raw mask. The denoised temporary target is returned, so the
 * caller owns it and must release it.
 */
using Drasario.Graphics.Denoisers;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Drasario.Graphics.Shadow
{
    public class HybridRayTracedDirectionalShadowRenderer
    {
        private RayTracingShader _rtShadowShader;

        /// <summary>
        /// Kernel that receives the camera-relative shadow view matrix in
        /// UpdateCascadeScaleAndOffset.
        /// </summary>
        private ComputeKernel _tileClassificationKernel;

        /// <summary>
        /// Turns the noisy traced mask into the returned result, using the per-camera history
        /// texture.
        /// </summary>
        private ShadowsDenoiser _shadowDenoise;

        /// <summary>
        /// Owner tag passed to every temporary allocation and release, so a get and its release
        /// must use the same value.
        /// </summary>
        private static readonly string Identifier = "HybridRayTracedDirectionalShadowRenderer";

        private static readonly int HybridShadowsTileSize = 16;

        /// <summary>
        /// Per-cascade diagonal of the view-to-shadow transform, filled by
        /// UpdateCascadeScaleAndOffset; it holds four entries, so at most four cascades fit.
        /// </summary>
        private Vector4[] _cascadeScale = new Vector4[4];

        /// <summary>
        /// Per-cascade translation column of the same transform, indexed the same way as
        /// _cascadeScale.
        /// </summary>
        private Vector4[] _cascadeOffset = new Vector4[4];

        private HiZBuffer _hiZBuffer;

        /// <summary>
        /// Kernel creation uses TryCreate, so a missing kernel is not thrown here but shows up
        /// later as IsCreated returning false.
        /// </summary>
        public HybridRayTracedDirectionalShadowRenderer(ComputeShader classificationShader, ComputeShader hiZMipPyramidShader, RayTracingShader rtShadowShader)
        {
            _tileClassificationKernel = ComputeKernel.TryCreate(classificationShader, Kernel.ClassifyHybridShadowTiles);

            _shadowDenoise = new ShadowsDenoiser();

            _hiZBuffer = HiZBuffer.Create(hiZMipPyramidShader);

            _rtShadowShader = rtShadowShader;
        }

        public bool IsCreated()
        {
            
            // Any one missing resource makes the renderer unusable, because
            // RenderScreenSpaceShadow uses the shader and denoiser without further checks.
            if (_rtShadowShader == null || !HiZBuffer.IsValid(in _hiZBuffer) || !ComputeKernel.IsValid(in _tileClassificationKernel) || !_shadowDenoise.IsCreated())
            {
                return false;
            }

            return true;
        }

        public static bool GetOrCreate(ref HybridRayTracedDirectionalShadowRenderer renderer, ComputeShader classificationShader, ComputeShader hiZMipPyramidShader, RayTracingShader rtShadowShader)
        {
            // Only a null reference is replaced; an existing instance that failed to create is
            // kept and checked again, not rebuilt.
            if (renderer == null)
                renderer = new HybridRayTracedDirectionalShadowRenderer(classificationShader, hiZMipPyramidShader, rtShadowShader);

            return renderer.IsCreated();
        }
        /// <summary>
        /// Records ray tracing and denoising into cmdBuffer and returns the denoised mask, which
        /// stays allocated until the caller releases HybridShadowsDenoisedRTProperty under
        /// Identifier.
        /// </summary>
        public RenderTextureData RenderScreenSpaceShadow(CommandBuffer cmdBuffer, Camera camera,
            DrasarioSRPCamera srpCamera,RenderTextureData depthRenderTexture,RenderTextureData normalRenderTexture,RenderTextureData motionRenderTexture,
            DirectionalShadowRenderer directionalShadowRenderer, RayTracingAccelerationStructure accelerationStructure)
        {
            RenderTextureData shadowMaskRenderTarget = RenderTextureData.Invalid;

            int width = depthRenderTexture.Descriptor.width;

            int height = depthRenderTexture.Descriptor.height;

            // The dynamic-resolution flag is read from the depth texture, so tracing follows
            // whatever scaling the depth pass used.
            bool isDRSEnabled = depthRenderTexture.Descriptor.useDynamicScale;
            
            Vector2Int downSampledSize = DynamicResolutionScaler.GetDRSSize(width, height, isDRSEnabled);
            
            // The mask is full width and height and needs random write, because the ray generation
            // shader writes it directly.
            var maskRTDesc = new RenderTextureDescriptor(width, height, GraphicsFormat.B10G11R11_UFloatPack32, 0)
            {
                dimension = TextureDimension.Tex2D,
                enableRandomWrite = true
            };

            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier,
                Uniforms.HybridShadowsMaskRTProperty, maskRTDesc);
            
            RenderTargetIdentifier shadowMaskRT = new RenderTargetIdentifier(Uniforms.HybridShadowsMaskRTProperty);
            
            cmdBuffer.BeginSample("Trace Shadow Rays");

            cmdBuffer.SetRayTracingTextureParam(_rtShadowShader, Uniforms.DepthTextureProperty, depthRenderTexture.RenderTargetID);

            cmdBuffer.SetRayTracingTextureParam(_rtShadowShader, Uniforms.NormalRTProperty, normalRenderTexture.RenderTargetID);

            cmdBuffer.SetRayTracingTextureParam(_rtShadowShader, Uniforms.HybridShadowsMaskRTProperty, shadowMaskRT);

            cmdBuffer.SetRayTracingAccelerationStructure(_rtShadowShader, Uniforms.AccelerationStructureProperty, accelerationStructure);
            
            cmdBuffer.SetRayTracingShaderPass(_rtShadowShader, "RTShadows");
            
            // Rays are dispatched over the size from GetDRSSize, while the mask stays at full
            // size, so with scaling on only part of the mask is traced.
            cmdBuffer.DispatchRays(_rtShadowShader, "GenerateShadows", (uint) downSampledSize.x, (uint) downSampledSize.y, 1, camera);
            
            cmdBuffer.EndSample("Trace Shadow Rays");

            cmdBuffer.BeginSample("Denoise");

            // Wraps the same property id and descriptor so the denoiser can read the traced mask.
            RenderTextureData maskRTData = new RenderTextureData(Uniforms.HybridShadowsMaskRTProperty,maskRTDesc);
            
            var renderTextureDescriptor = new RenderTextureDescriptor(width, height, RenderTextureFormat.R8);
            
            // The descriptor is passed before random write is enabled, so the history texture is
            // requested without it; the out value is discarded.
            var shadowMaskHistory = srpCamera.UpdateHistoryTexture(HistoryTexture.ShadowMask, renderTextureDescriptor, out _);

            // The denoised target needs random write because the denoiser writes it.
            renderTextureDescriptor.enableRandomWrite = true;
            
            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier,Uniforms.HybridShadowsDenoisedRTProperty, renderTextureDescriptor);

            RenderTextureData denoisedShadowMaskRT = new RenderTextureData(Uniforms.HybridShadowsDenoisedRTProperty,renderTextureDescriptor);

            _shadowDenoise.DenoiseDirectional(cmdBuffer, camera.projectionMatrix,
                maskRTData, denoisedShadowMaskRT, shadowMaskHistory
                , depthRenderTexture, normalRenderTexture, motionRenderTexture);

            // The raw mask is released only after the denoise commands are recorded, since the
            // command buffer runs in recorded order.
            RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, Uniforms.HybridShadowsMaskRTProperty);


            shadowMaskRenderTarget = denoisedShadowMaskRT;

            cmdBuffer.EndSample("Denoise");

            return shadowMaskRenderTarget;
        }

        /// <summary>
        /// Sends the camera-relative shadow view matrix to the classification kernel and stores,
        /// per cascade, a scale and offset that take camera-relative view space into that cascade's
        /// shadow space.
        /// </summary>
        private void UpdateCascadeScaleAndOffset(CommandBuffer cmdBuffer, Camera camera, DirectionalShadowRenderer directionalShadowRenderer)
        {
            // Camera-relative space keeps coordinates small near the camera, and must match the
            // space the shader works in.
            Matrix4x4 realtiveViewMatrix = GraphicsHelper.WorldToCameraRelativeSpace(directionalShadowRenderer.ShadowViewMatrix, camera);
            
            cmdBuffer.SetComputeMatrixParam(_tileClassificationKernel.ComputeShader, Uniforms.DirectionalShadowViewMatrixProperty, realtiveViewMatrix);
            
            // Cascade count comes from the projection matrices but indexes ShadowMatrices too, so
            // both arrays must be at least this long.
            int cascadeCount =  directionalShadowRenderer.ShadowProjectionMatrices.Length;
                
            for (int i = 0; i < cascadeCount; i++)
            {
                // Multiplying by the inverse gives a single transform from camera-relative view
                // space to cascade space.
                Matrix4x4 transformationMatrix = directionalShadowRenderer.ShadowMatrices[i] * realtiveViewMatrix.inverse;

                // Only the diagonal is kept, so this holds for axis-aligned transforms: with x
                // scale 0.5 and x offset 0.5, x = -1 maps to 0 and x = 1 maps to 1.
                _cascadeScale[i] = new Vector4(transformationMatrix.GetColumn(0).x, 
                    transformationMatrix.GetColumn(1).y,
                    transformationMatrix.GetColumn(2).z, 1);
                    
                _cascadeOffset[i] = new Vector4(transformationMatrix.GetColumn(3).x,
                    transformationMatrix.GetColumn(3).y,
                    transformationMatrix.GetColumn(3).z, 1);
            }
        }

        /// <summary>
        /// Shader property ids are looked up once per type load and shared by every instance.
        /// </summary>
        static class Uniforms
        {
            public static readonly int AccelerationStructureProperty = Shader.PropertyToID("_AccelerationStructure");
            
            public static readonly int DepthTextureProperty = Shader.PropertyToID("_DepthTexture");
            
            public static readonly int NormalRTProperty = Shader.PropertyToID("_NormalRT");
            
            public static readonly int MotionRTProperty = Shader.PropertyToID("_MotionRT");
            
            public static readonly int HybridShadowsClassificationTilesProperty = Shader.PropertyToID("_HybridShadowsClassificationTiles");

            public static readonly int DirectionalShadowViewMatrixProperty = Shader.PropertyToID("_CascadeViewMatrix");
            
            public static readonly int DirectionalShadowProjectionMatricesProperty = Shader.PropertyToID("_CascadeProjectionMatrices");
                
            public static readonly int CascadeScaleProperty = Shader.PropertyToID("_CascadeScale");
            
            public static readonly int CascadeOffsetProperty = Shader.PropertyToID("_CascadeOffset");
            
            public static readonly int DirectionalShadowMapHiZProperty = Shader.PropertyToID("_DirectionalShadowMapHiZ");

            public static readonly int ShadowResultProperty = Shader.PropertyToID("_ShadowResult");
            
            public static readonly int HybridShadowsMaskRTProperty = Shader.PropertyToID("_HybridShadowsMaskRT");
            
            public static readonly int HybridShadowsDenoisedRTProperty = Shader.PropertyToID("_RTDirectionalShadowsDenoisedRT");
            
            public static readonly int TexelSizeProperty = Shader.PropertyToID("_TexelSize");
            
            public static readonly int SourceTextureProperty = Shader.PropertyToID("_SourceTexture");

            public static readonly int OutputTextureProperty = Shader.PropertyToID("_OutputTexture");

            public static readonly int HistoryTextureProperty = Shader.PropertyToID("_HistoryTexture");
            
        }

        static class Kernel
        {
            public static readonly string ClassifyHybridShadowTiles = "ClassifyHybridShadowTiles";
        }

        /// <summary>
        /// Key for the denoiser's shadow-mask history slot on the camera, taken from the hash of a
        /// fixed string.
        /// </summary>
        public static class HistoryTexture
        {
            public static readonly int ShadowMask = "HybridRayTracedDirectionalShadows".GetHashCode();
        }
    }
}
