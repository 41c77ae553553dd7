/*
 * Denoises a diffuse radiance texture with the RELAX or REBLUR diffuse denoisers exposed by
 * NRDDenoiserPlugin, recording all work into a caller-supplied CommandBuffer. Each call asks the
 * plugin for a denoiser instance and its textures. A compute kernel then packs the source, depth,
 * normal and motion inputs into the plugin's input textures, and the plugin's Denoise step runs on
 * them. RELAX copies the plugin output straight into the target, while REBLUR decodes it into the
 * target with a second kernel. Kernels are created lazily on first use and released by Dispose; if
 * no denoiser is acquired, the source is blitted to the target instead.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.Denoisers
{
    /// <summary>
    /// Holds one compute shader and up to three kernels from it. The kernel fields are shared
    /// across calls, so repeated Relax or Reblur calls reuse the same kernels.
    /// </summary>
    public class NRDDiffuseDenoiser
    {
        /// <summary>
        /// Passed together with the camera's hash code to every AcquireDenoiser call, so the plugin
        /// receives both values when choosing a denoiser instance.
        /// </summary>
        private int _denoiserHash;
        /// <summary>
        /// Looked up once, in the constructor; every kernel below is created from the shader with
        /// this name.
        /// </summary>
        private static readonly string _DefaultNRDDenoiserShaderName = "NRDEncoding";
        private ComputeShader _nrdDenoiserShader;
        /// <summary>
        /// These kernels start unset and are created on the first Relax or Reblur call that needs
        /// them, not in the constructor.
        /// </summary>
        private ComputeKernel _nrdRelaxPackKernel;
        private ComputeKernel _nrdReblurPackKernel;
        private ComputeKernel _nrdReblurUnpackKernel;


        /// <summary>
        /// Shader.PropertyToID is resolved once into static ints, so per-frame binding passes
        /// integer IDs instead of strings.
        /// </summary>
        private static class Uniforms
        {
            public static readonly int SourceTextureProperty = Shader.PropertyToID("_SourceTexture");
            public static readonly int DepthTextureProperty = Shader.PropertyToID("_DepthTexture");
            public static readonly int NormalRTProperty = Shader.PropertyToID("_NormalRT");
            public static readonly int MotionRTProperty = Shader.PropertyToID("_MotionRT");
            public static readonly int OutputRadianceHitDistTextureProperty = Shader.PropertyToID("_OutputRadianceHitDistTexture");
            public static readonly int OutputViewDepthTextureProperty = Shader.PropertyToID("_OutputViewDepthTexture");
            public static readonly int OutputNormalRoughnessTextureProperty = Shader.PropertyToID("_OutputNormalRoughnessTexture");
            public static readonly int OutputMotionTextureProperty = Shader.PropertyToID("_OutputMotionTexture");
            public static readonly int OutputRadianceTextureProperty = Shader.PropertyToID("_OutputRadianceTexture");
            public static readonly int InputRadianceTexelSizeProperty = Shader.PropertyToID("_InputRadianceTexelSize");
            public static readonly int InputGbufferTexelSizeProperty = Shader.PropertyToID("_InputGBufferTexelSize");
            public static readonly int ReblurHitDistParamsProperty = Shader.PropertyToID("_ReblurHitDistParams");
        }
        /// <summary>
        /// TryCreate looks up kernels by these names, so they must match the kernel names declared
        /// in the compute shader.
        /// </summary>
        private static class Kernel
        {
            public static readonly string NRDRelaxPack = "NRD_RELAX_DiffusePack";
            public static readonly string NRDReblurPack = "NRD_REBLUR_DiffusePack";
            public static readonly string NRDReblurUnpack = "NRD_REBLUR_Unpack";
        }


        /// <summary>
        /// Only resolves the shader; kernel creation is deferred to the denoise calls.
        /// </summary>
        public NRDDiffuseDenoiser(int denoiserHash)
        {
            _nrdDenoiserShader = DrasarioRenderPipeline.FindComputeShader(_DefaultNRDDenoiserShaderName);
            _denoiserHash = denoiserHash;
        }

        /// <summary>
        /// Disposes the three lazily created kernels. Each field is passed by ref, so the helper
        /// receives the field itself rather than a copy.
        /// </summary>
        public void Dispose()
        {
            ComputeKernel.Dispose(ref _nrdRelaxPackKernel);
            ComputeKernel.Dispose(ref _nrdReblurPackKernel);
            ComputeKernel.Dispose(ref _nrdReblurUnpackKernel);
        }

        /// <summary>
        /// Returns true when the plugin denoised into the target, and false when the source was
        /// blitted unchanged. In both cases the target receives an image. All work is only recorded
        /// into cmdBuffer and runs when that buffer is executed.
        /// </summary>
        public bool Relax(ScriptableRenderContext context, CommandBuffer cmdBuffer, IGraphicsModule module, DrasarioSRPCamera camera, RenderTextureData sourceRenderTexture, RenderTextureData targetRenderTexture,
            RenderTextureData depthRenderTexture, RenderTextureData normalRenderTexture, RenderTextureData motionRenderTexture, RELAXDenoiserSettings relaxSettings)
        {
            // Checked on every call, so a kernel that is not valid is requested again next time
            // instead of staying unset.
            if (!ComputeKernel.IsValid(in _nrdRelaxPackKernel))
            {
                _nrdRelaxPackKernel = ComputeKernel.TryCreate(_nrdDenoiserShader, Kernel.NRDRelaxPack);
            }

            // On success this yields the plugin instance, the resolution to dispatch at and the
            // plugin-owned textures; on failure control falls through to the plain blit below.
            if (NRDDenoiserPlugin.AcquireDenoiser(NRDDenoiserType.RELAX_DIFFUSE, targetRenderTexture.Descriptor, camera.GetHashCode(), _denoiserHash, out int denoiserInstance, out NRDDenoiserResolution dispatchResolution, out NRDTextures nrdTextures))
            {
                // Opens a profiler sample that is closed by the EndSample after the dispatch; the
                // two must stay paired.
                cmdBuffer.BeginSample("Encode inputs");
                // Encode inputs
                _nrdRelaxPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.MotionRTProperty, motionRenderTexture.RenderTargetID);
                // The four scene inputs bound here are read by the pack kernel, and the next four
                // bindings are the plugin textures it writes.
                _nrdRelaxPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.DepthTextureProperty, depthRenderTexture.RenderTargetID);
                _nrdRelaxPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.NormalRTProperty, normalRenderTexture.RenderTargetID);
                _nrdRelaxPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.SourceTextureProperty, sourceRenderTexture.RenderTargetID);
                // The same plugin textures are bound to the kernel through .rt and handed to
                // Denoise through .ptr, so the pack output becomes the denoiser input without a
                // copy.
                _nrdRelaxPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputNormalRoughnessTextureProperty, nrdTextures.normalRoughnessRT.rt);
                _nrdRelaxPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputViewDepthTextureProperty, nrdTextures.viewDepthRT.rt);
                _nrdRelaxPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputMotionTextureProperty, nrdTextures.motionVectorRT.rt);
                _nrdRelaxPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputRadianceHitDistTextureProperty, nrdTextures.radianceDiffHitDistInputRT.rt);

                // Two texel sizes are set because the inputs can differ in size. Radiance uses the
                // plugin's dispatch width and height, while the G-buffer uses the
                // dynamic-resolution size of the depth texture.
                cmdBuffer.SetComputeVectorParam(_nrdRelaxPackKernel.ComputeShader, Uniforms.InputRadianceTexelSizeProperty, TextureHelper.GetTextureTexelSize((int)dispatchResolution.currentWidth, (int)dispatchResolution.currentHeight));
                cmdBuffer.SetComputeVectorParam(_nrdRelaxPackKernel.ComputeShader, Uniforms.InputGbufferTexelSizeProperty, TextureHelper.GetTextureTexelSize(DynamicResolutionScaler.GetDRSSize(depthRenderTexture.Descriptor)));

                // Covers currentWidth × currentHeight of the dispatch resolution, one slice deep.
                _nrdRelaxPackKernel.CeilDispatch(cmdBuffer, (int)dispatchResolution.currentWidth, (int)dispatchResolution.currentHeight, 1);
                cmdBuffer.EndSample("Encode inputs");

                // Projection matrices are the unjittered ones converted with
                // GL.GetGPUProjectionMatrix for rendering into a texture, and jitter is passed
                // separately. Both the current and previous frame values are given.
                NRDDenoiserSettings denoiserSettings = new NRDDenoiserSettings
                {
                    projectionMatrix = GL.GetGPUProjectionMatrix(camera.UnjitteredProjectionMatrix, true),
                    previousProjectionMatrix = GL.GetGPUProjectionMatrix(camera.PreviousUnjitteredProjectionMatrix, true),
                    viewMatrix = camera.ViewMatrix,
                    previousViewMatrix = camera.PreviousViewMatrix,
                    cameraJitter = camera.ProjectionMatrixJitter,
                    previousCameraJitter = camera.PreviousProjectionMatrixJitter,

                    radianceDiffHitDistInput = nrdTextures.radianceDiffHitDistInputRT.ptr,
                    radianceDiffOutput = nrdTextures.radianceDiffHitDistOutputRT.ptr,
                    motionVectorRT = nrdTextures.motionVectorRT.ptr,
                    viewDepthRT = nrdTextures.viewDepthRT.ptr,
                    normalRoughnessRT = nrdTextures.normalRoughnessRT.ptr,
                    relaxSettings = relaxSettings.GetData(),
                    validationRT = System.IntPtr.Zero
                };
                // Denoise reads the packed input texture and writes radianceDiffHitDistOutputRT,
                // which is read back in the next step.
                NRDDenoiserPlugin.Denoise(cmdBuffer, denoiserInstance, denoiserSettings, camera);

                // Copy to target render texture
                Vector2Int drsSize = DynamicResolutionScaler.GetDRSSize(targetRenderTexture.Descriptor);
                // Only the dynamic-resolution region is copied from mip 0, slice 0, at origin
                // (0,0). If GetDRSSize returned 1440×810 for the target, just that 1440×810 corner
                // would be written and the rest of the target would be left as it was.
                cmdBuffer.CopyTexture(nrdTextures.radianceDiffHitDistOutputRT.rt, 0, 0, 0, 0, drsSize.x, drsSize.y, targetRenderTexture.RenderTargetID, 0, 0, 0, 0);

                // Reports that the target now holds denoised output rather than the source.
                return true;
            }

            // Fallback when no denoiser was acquired, so the target still holds the undenoised
            // source.
            cmdBuffer.Blit(sourceRenderTexture.RenderTargetID, targetRenderTexture.RenderTargetID);

            return false;
        }

        /// <summary>
        /// Follows the same flow as Relax, with REBLUR's extra hit-distance parameters. It also
        /// replaces the raw copy with an unpack kernel that writes into the target.
        /// </summary>
        public bool Reblur(ScriptableRenderContext context, CommandBuffer cmdBuffer, IGraphicsModule module, DrasarioSRPCamera camera, RenderTextureData sourceRenderTexture, RenderTextureData targetRenderTexture,
        RenderTextureData depthRenderTexture, RenderTextureData normalRenderTexture, RenderTextureData motionRenderTexture, REBLURDenoiserSettings reblurSettings)
        {
            if (!ComputeKernel.IsValid(in _nrdReblurPackKernel))
            {
                _nrdReblurPackKernel = ComputeKernel.TryCreate(_nrdDenoiserShader, Kernel.NRDReblurPack);
            }

            // The unpack kernel is created alongside the pack kernel, even though it is only
            // dispatched after Denoise.
            if (!ComputeKernel.IsValid(in _nrdReblurUnpackKernel))
            {
                _nrdReblurUnpackKernel = ComputeKernel.TryCreate(_nrdDenoiserShader, Kernel.NRDReblurUnpack);
            }

            // Requests the REBLUR_DIFFUSE type, keyed by the same camera hash and _denoiserHash as
            // Relax.
            if (NRDDenoiserPlugin.AcquireDenoiser(NRDDenoiserType.REBLUR_DIFFUSE, targetRenderTexture.Descriptor, camera.GetHashCode(), _denoiserHash, out int denoiserInstance, out NRDDenoiserResolution dispatchResolution, out NRDTextures nrdTextures))
            {
                cmdBuffer.BeginSample("Encode inputs");
                // Encode inputs
                _nrdReblurPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.MotionRTProperty, motionRenderTexture.RenderTargetID);
                _nrdReblurPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.DepthTextureProperty, depthRenderTexture.RenderTargetID);
                _nrdReblurPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.NormalRTProperty, normalRenderTexture.RenderTargetID);
                _nrdReblurPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.SourceTextureProperty, sourceRenderTexture.RenderTargetID);
                
                _nrdReblurPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputNormalRoughnessTextureProperty, nrdTextures.normalRoughnessRT.rt);
                _nrdReblurPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputViewDepthTextureProperty, nrdTextures.viewDepthRT.rt);
                _nrdReblurPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputMotionTextureProperty, nrdTextures.motionVectorRT.rt);
                _nrdReblurPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputRadianceHitDistTextureProperty, nrdTextures.radianceDiffHitDistInputRT.rt);
                
                cmdBuffer.SetComputeVectorParam(_nrdReblurPackKernel.ComputeShader, Uniforms.InputRadianceTexelSizeProperty, TextureHelper.GetTextureTexelSize((int)dispatchResolution.currentWidth, (int)dispatchResolution.currentHeight));
                cmdBuffer.SetComputeVectorParam(_nrdReblurPackKernel.ComputeShader, Uniforms.InputGbufferTexelSizeProperty, TextureHelper.GetTextureTexelSize(DynamicResolutionScaler.GetDRSSize(depthRenderTexture.Descriptor)));
                // The A, B and C hit-distance parameters go into x, y and z, with w fixed at 0,
                // for the pack kernel to use when encoding hit distance.
                cmdBuffer.SetComputeVectorParam(_nrdReblurPackKernel.ComputeShader, Uniforms.ReblurHitDistParamsProperty, new Vector4(reblurSettings.hitDistanceParameters.A, reblurSettings.hitDistanceParameters.B, reblurSettings.hitDistanceParameters.C, 0));

                // Dispatched at the plugin's dispatch resolution, as in Relax.
                _nrdReblurPackKernel.CeilDispatch(cmdBuffer, (int)dispatchResolution.currentWidth, (int)dispatchResolution.currentHeight, 1);
                cmdBuffer.EndSample("Encode inputs");

                NRDDenoiserSettings denoiserSettings = new NRDDenoiserSettings
                {
                    projectionMatrix = GL.GetGPUProjectionMatrix(camera.UnjitteredProjectionMatrix, true),
                    previousProjectionMatrix = GL.GetGPUProjectionMatrix(camera.PreviousUnjitteredProjectionMatrix, true),
                    viewMatrix = camera.ViewMatrix,
                    previousViewMatrix = camera.PreviousViewMatrix,
                    cameraJitter = camera.ProjectionMatrixJitter,
                    previousCameraJitter = camera.PreviousProjectionMatrixJitter,

                    radianceDiffHitDistInput = nrdTextures.radianceDiffHitDistInputRT.ptr,
                    radianceDiffOutput = nrdTextures.radianceDiffHitDistOutputRT.ptr,
                    motionVectorRT = nrdTextures.motionVectorRT.ptr,
                    viewDepthRT = nrdTextures.viewDepthRT.ptr,
                    normalRoughnessRT = nrdTextures.normalRoughnessRT.ptr,
                    reblurSettings = reblurSettings.GetData(),
                    validationRT = System.IntPtr.Zero
                };
                // Writes the REBLUR output into radianceDiffHitDistOutputRT, which the unpack
                // kernel reads next.
                NRDDenoiserPlugin.Denoise(cmdBuffer, denoiserInstance, denoiserSettings, camera);

                // The output is decoded by a kernel rather than copied. It is dispatched over the
                // dispatch resolution, not the target's dynamic-resolution size used by Relax.
                cmdBuffer.BeginSample("Decode outputs");
                _nrdReblurUnpackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.SourceTextureProperty, nrdTextures.radianceDiffHitDistOutputRT.rt);
                _nrdReblurUnpackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputRadianceTextureProperty, targetRenderTexture.RenderTargetID);
                
                _nrdReblurUnpackKernel.CeilDispatch(cmdBuffer, (int)dispatchResolution.currentWidth, (int)dispatchResolution.currentHeight, 1);
                cmdBuffer.EndSample("Decode outputs");

                return true;
            }

            // Same fallback as Relax: the source is blitted so the target is still filled, and
            // false tells the caller nothing was denoised.
            cmdBuffer.Blit(sourceRenderTexture.RenderTargetID, targetRenderTexture.RenderTargetID);

            return false;
        }
    }
}
