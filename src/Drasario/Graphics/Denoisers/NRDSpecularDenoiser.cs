/*
 * Runs a specular reflection signal through an NRD denoiser in either RELAX or REBLUR mode,
 * recording all GPU work onto a command buffer the caller supplies. Both paths follow the same
 * order. First they lazily create the pack and unpack kernels from one compute shader and acquire
 * a denoiser instance and its shared textures from NRDDenoiserPlugin. Next they pack the G-buffer
 * and noisy radiance into those shared textures and hand per-frame camera data to the plugin's
 * Denoise. Finally they unpack the denoised result into the target. If no denoiser can be
 * acquired, the noisy source is copied straight to the target and false is returned, and Dispose
 * releases the kernels created along the way.
 */
using System;

using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.Denoisers
{
    public class NRDSpecularDenoiser
    {
        /// <summary>
        /// Name of the one compute shader that holds all four pack and unpack kernels; it is
        /// resolved in the constructor.
        /// </summary>
        private static readonly string _DefaultNRDDenoiserShaderName = "NRDEncoding";
        /// <summary>
        /// Supplied by the owner and passed, together with the camera's hash, to every
        /// AcquireDenoiser call alongside the denoiser type and target descriptor.
        /// </summary>
        private int _denoiserHash;
        private ComputeShader _nrdDenoiserShader;
        /// <summary>
        /// Kernel fields start unset and are created on the first call of their algorithm, so a
        /// caller using only RELAX never builds the REBLUR pair, and the other way round.
        /// </summary>
        private ComputeKernel _nrdRelaxPackKernel;
        private ComputeKernel _nrdRelaxUnpackKernel;
        private ComputeKernel _nrdReblurPackKernel;
        private ComputeKernel _nrdReblurUnpackKernel;

        /// <summary>
        /// Only looks up the shader; no kernel or plugin resource is created until one of the
        /// denoise methods runs.
        /// </summary>
        public NRDSpecularDenoiser(int denoiserHash)
        {
            _nrdDenoiserShader = DrasarioRenderPipeline.FindComputeShader(_DefaultNRDDenoiserShaderName);
            _denoiserHash = denoiserHash;
        }

        public void Dispose()
        {
            // Each kernel field is passed by ref to ComputeKernel.Dispose, including fields for an
            // algorithm that was never used.
            ComputeKernel.Dispose(ref _nrdRelaxPackKernel);
            ComputeKernel.Dispose(ref _nrdRelaxUnpackKernel);
            ComputeKernel.Dispose(ref _nrdReblurPackKernel);
            ComputeKernel.Dispose(ref _nrdReblurUnpackKernel);
        }

        /// <summary>
        /// Denoise using the RELAX algorithm
        /// <param name="context">Scriptable Render Context</param>
        /// <param name="cmdBuffer">CommandBuffer to execute</param>
        /// <param name="camera">Source Camera</param>
        /// <param name="sourceRenderTexture">Noisy input signal</param>
        /// <param name="targetRenderTexture">Denoised Output</param>
        /// <param name="depthRenderTexture">Depth Buffer</param>
        /// <param name="normalRenderTexture">Normal RT</param>
        /// <param name="materialRenderTexture">Material RT</param>
        /// <param name="motionRenderTexture">Motion RT</param>
        /// <returns>Success</returns>
        public bool ReflectionsDenoise_RELAX(ScriptableRenderContext context, CommandBuffer cmdBuffer, IGraphicsModule module, DrasarioSRPCamera camera,
            RenderTextureData sourceRenderTexture, RenderTextureData targetRenderTexture,
            RenderTextureData depthRenderTexture, RenderTextureData normalRenderTexture, RenderTextureData materialRenderTexture,
            RenderTextureData motionRenderTexture, RELAXDenoiserSettings relaxSettings)
        {
            // Checked on every call, so a kernel that is not valid is created again on the next
            // call instead of only once.
            if (!ComputeKernel.IsValid(in _nrdRelaxPackKernel))
            {
                _nrdRelaxPackKernel = ComputeKernel.TryCreate(_nrdDenoiserShader, Kernel.NRDRelaxPack);
            }

            if (!ComputeKernel.IsValid(in _nrdRelaxUnpackKernel))
            {
                _nrdRelaxUnpackKernel = ComputeKernel.TryCreate(_nrdDenoiserShader, Kernel.NRDRelaxUnpack);
            }

            // Requests a RELAX specular denoiser sized from the target descriptor and keyed with
            // the camera hash and this object's hash. On success it yields the instance ID, the
            // resolution to work at, and the shared textures that the pack kernel writes and the
            // plugin reads.
            if (!NRDDenoiserPlugin.AcquireDenoiser(NRDDenoiserType.RELAX_SPECULAR, targetRenderTexture.Descriptor,
                    camera.GetHashCode(), _denoiserHash,
                    out int denoiserID, out var resolution, out var nrdShare))
            {
                // Keeps the frame usable when no denoiser is available: the target receives the
                // undenoised source, and false tells the caller no denoising was recorded.
                cmdBuffer.Blit(sourceRenderTexture.RenderTargetID, targetRenderTexture.RenderTargetID);
                return false;
            }

            // setup constant data
            // each individual shader param needs to be configured here.

            // Need dispatch size -- don't use RTHandle scaling because we scale and give the API an explicit size
            cmdBuffer.BeginSample("Encode inputs");

            // PackKernel
            _nrdRelaxPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.MotionRTProperty, motionRenderTexture.RenderTargetID);
            // Inputs come first: the G-buffer depth, normals, material and motion plus the noisy
            // source, all read by the pack kernel.
            _nrdRelaxPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.DepthTextureProperty, depthRenderTexture.RenderTargetID);
            _nrdRelaxPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.NormalRTProperty, normalRenderTexture.RenderTargetID);
            _nrdRelaxPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.MaterialRTProperty, materialRenderTexture.RenderTargetID);
            _nrdRelaxPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.SourceTextureProperty, sourceRenderTexture.RenderTargetID);

            // Outputs are the plugin's shared textures, bound through their rt handles. The same
            // textures go to the plugin below through their ptr handles, so the pack kernel writes
            // exactly what Denoise reads.
            _nrdRelaxPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputNormalRoughnessTextureProperty, nrdShare.normalRoughnessRT.rt);
            _nrdRelaxPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputViewDepthTextureProperty, nrdShare.viewDepthRT.rt);
            _nrdRelaxPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputMotionTextureProperty, nrdShare.motionVectorRT.rt);
            _nrdRelaxPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputRadianceHitDistTextureProperty, nrdShare.radianceSpecHitDistInputRT.rt);

            // Radiance is processed at the plugin's current resolution, while the G-buffer texel
            // size comes from the dynamic-resolution size of the depth descriptor. Because the two
            // can differ, the kernel receives each one separately.
            cmdBuffer.SetComputeVectorParam(_nrdRelaxPackKernel.ComputeShader, Uniforms.InputRadianceTexelSizeProperty, TextureHelper.GetTextureTexelSize((int)resolution.currentWidth, (int)resolution.currentHeight));
            // Both vectors are set on the shader as a whole through the command buffer, so they
            // apply to whichever of its kernels is dispatched next.
            cmdBuffer.SetComputeVectorParam(_nrdRelaxPackKernel.ComputeShader, Uniforms.InputGbufferTexelSizeProperty, TextureHelper.GetTextureTexelSize(DynamicResolutionScaler.GetDRSSize(depthRenderTexture.Descriptor)));
            // Covers the plugin's current width and height rather than the target's full size,
            // matching the explicit size the plugin was given.
            _nrdRelaxPackKernel.CeilDispatch(cmdBuffer, (int)resolution.currentWidth, (int)resolution.currentHeight, 1);
            cmdBuffer.EndSample("Encode inputs");

            // Compose the per frame denoiser data and issue the Denoise on the underlying NRD renderer
            NRDDenoiserSettings settings = new NRDDenoiserSettings()
            {
                projectionMatrix = GL.GetGPUProjectionMatrix(camera.UnjitteredProjectionMatrix, true),
                previousProjectionMatrix = GL.GetGPUProjectionMatrix(camera.PreviousUnjitteredProjectionMatrix, true),
                viewMatrix = camera.ViewMatrix,
                previousViewMatrix = camera.PreviousViewMatrix,
                cameraJitter = camera.ProjectionMatrixJitter,
                previousCameraJitter = camera.PreviousProjectionMatrixJitter,

                radianceSpecHitDistInput = nrdShare.radianceSpecHitDistInputRT.ptr,
                radianceSpecOutput = nrdShare.radianceSpecHitDistOutputRT.ptr,
                motionVectorRT = nrdShare.motionVectorRT.ptr,
                viewDepthRT = nrdShare.viewDepthRT.ptr,
                normalRoughnessRT = nrdShare.normalRoughnessRT.ptr,

                relaxSettings = relaxSettings.GetData(),
                validationRT = IntPtr.Zero
            };

            // Projection matrices are the unjittered ones converted with GL.GetGPUProjectionMatrix
            // for rendering into a texture, with the current and previous jitter passed
            // separately. validationRT is IntPtr.Zero, so no validation texture is supplied.
            // Recording Denoise after the pack dispatch and before the unpack on the same command
            // buffer is what orders the three GPU steps.
            NRDDenoiserPlugin.Denoise(cmdBuffer, denoiserID, settings, camera);

            // UnpackKernel
            cmdBuffer.BeginSample("Decode outputs");

            // The RELAX unpack reads the original noisy source as well as the denoised output,
            // binding the source under _InputTexture.
            _nrdRelaxUnpackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.InputTextureProperty, sourceRenderTexture.RenderTargetID);
            // Denoised radiance is read from the plugin's output texture, which is separate from
            // the input texture the pack kernel filled.
            _nrdRelaxUnpackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.SourceTextureProperty, nrdShare.radianceSpecHitDistOutputRT.rt);
            // The target is written only here, so on success its contents come entirely from this
            // unpack dispatch.
            _nrdRelaxUnpackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputRadianceTextureProperty, targetRenderTexture.RenderTargetID);

            // Uses the same dispatch size as the pack, so every pixel the plugin processed is
            // written into the target.
            _nrdRelaxUnpackKernel.CeilDispatch(cmdBuffer, (int)resolution.currentWidth, (int)resolution.currentHeight, 1);
            cmdBuffer.EndSample("Decode outputs");

            // true only means the work was recorded onto the command buffer; nothing has executed
            // on the GPU yet.
            return true;
        }

        /// <summary>
        /// Denoise using the REBLUR algorithm
        /// <param name="context">Scriptable Render Context</param>
        /// <param name="cmdBuffer">CommandBuffer to execute</param>
        /// <param name="camera">Source Camera</param>
        /// <param name="sourceRenderTexture">Noisy input signal</param>
        /// <param name="targetRenderTexture">Denoised Output</param>
        /// <param name="depthRenderTexture">Depth Buffer</param>
        /// <param name="normalRenderTexture">Normal RT</param>
        /// <param name="materialRenderTexture">Material RT</param>
        /// <param name="motionRenderTexture">Motion RT</param>
        /// <returns>Success</returns>
        public bool ReflectionsDenoise_REBLUR(ScriptableRenderContext context, CommandBuffer cmdBuffer, IGraphicsModule module, DrasarioSRPCamera camera,
            RenderTextureData sourceRenderTexture, RenderTextureData targetRenderTexture,
            RenderTextureData depthRenderTexture, RenderTextureData normalRenderTexture, RenderTextureData materialRenderTexture,
            RenderTextureData motionRenderTexture, REBLURDenoiserSettings reblurSettings)
        {
            // Same lazy, re-validating creation as the RELAX path, applied to the REBLUR kernel
            // pair.
            if (!ComputeKernel.IsValid(in _nrdReblurPackKernel))
            {
                _nrdReblurPackKernel = ComputeKernel.TryCreate(_nrdDenoiserShader, Kernel.NRDReblurPack);
            }

            if (!ComputeKernel.IsValid(in _nrdReblurUnpackKernel))
            {
                _nrdReblurUnpackKernel = ComputeKernel.TryCreate(_nrdDenoiserShader, Kernel.NRDReblurUnpack);
            }

            // Same acquisition as the RELAX path, but requesting REBLUR_SPECULAR instead of
            // RELAX_SPECULAR.
            if (!NRDDenoiserPlugin.AcquireDenoiser(NRDDenoiserType.REBLUR_SPECULAR, targetRenderTexture.Descriptor,
                    camera.GetHashCode(), _denoiserHash,
                    out int denoiserID, out var resolution, out var nrdShare))
            {
                // Same fallback as RELAX: the noisy source is copied to the target and the caller
                // sees false.
                cmdBuffer.Blit(sourceRenderTexture.RenderTargetID, targetRenderTexture.RenderTargetID);
                return false;
            }

            // setup constant data
            // each individual shader param needs to be configured here.

            // Need dispatch size -- don't use RTHandle scaling because we scale and give the API an explicit size
            cmdBuffer.BeginSample("Encode inputs");
            // PackKernel
            _nrdReblurPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.MotionRTProperty, motionRenderTexture.RenderTargetID);
            _nrdReblurPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.DepthTextureProperty, depthRenderTexture.RenderTargetID);
            _nrdReblurPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.NormalRTProperty, normalRenderTexture.RenderTargetID);
            _nrdReblurPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.MaterialRTProperty, materialRenderTexture.RenderTargetID);
            _nrdReblurPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.SourceTextureProperty, sourceRenderTexture.RenderTargetID);

            _nrdReblurPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputNormalRoughnessTextureProperty, nrdShare.normalRoughnessRT.rt);
            _nrdReblurPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputViewDepthTextureProperty, nrdShare.viewDepthRT.rt);
            _nrdReblurPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputMotionTextureProperty, nrdShare.motionVectorRT.rt);
            // Like the RELAX path, the packed radiance goes into the plugin's input texture, and
            // the plugin's output texture is left for Denoise to fill.
            _nrdReblurPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputRadianceHitDistTextureProperty, nrdShare.radianceSpecHitDistInputRT.rt);

            cmdBuffer.SetComputeVectorParam(_nrdReblurPackKernel.ComputeShader, Uniforms.InputRadianceTexelSizeProperty, TextureHelper.GetTextureTexelSize((int)resolution.currentWidth, (int)resolution.currentHeight));
            cmdBuffer.SetComputeVectorParam(_nrdReblurPackKernel.ComputeShader, Uniforms.InputGbufferTexelSizeProperty, TextureHelper.GetTextureTexelSize(DynamicResolutionScaler.GetDRSSize(depthRenderTexture.Descriptor)));
            // Only the REBLUR pack receives hit-distance parameters: A, B and C from the settings
            // go into x, y and z, and w is fixed at 0.
            cmdBuffer.SetComputeVectorParam(_nrdReblurPackKernel.ComputeShader, Uniforms.ReblurHitDistParamsProperty, new Vector4(reblurSettings.hitDistanceParameters.A, reblurSettings.hitDistanceParameters.B, reblurSettings.hitDistanceParameters.C, 0.0f));
            _nrdReblurPackKernel.CeilDispatch(cmdBuffer, (int)resolution.currentWidth, (int)resolution.currentHeight, 1);
            cmdBuffer.EndSample("Encode inputs");

            // Compose the per frame denoiser data and issue the Denoise on the underlying NRD renderer
            NRDDenoiserSettings settings = new NRDDenoiserSettings()
            {
                projectionMatrix = GL.GetGPUProjectionMatrix(camera.UnjitteredProjectionMatrix, true),
                previousProjectionMatrix = GL.GetGPUProjectionMatrix(camera.PreviousUnjitteredProjectionMatrix, true),
                viewMatrix = camera.ViewMatrix,
                previousViewMatrix = camera.PreviousViewMatrix,
                cameraJitter = camera.ProjectionMatrixJitter,
                previousCameraJitter = camera.PreviousProjectionMatrixJitter,

                radianceSpecHitDistInput = nrdShare.radianceSpecHitDistInputRT.ptr,
                radianceSpecOutput = nrdShare.radianceSpecHitDistOutputRT.ptr,
                motionVectorRT = nrdShare.motionVectorRT.ptr,
                viewDepthRT = nrdShare.viewDepthRT.ptr,
                normalRoughnessRT = nrdShare.normalRoughnessRT.ptr,

                reblurSettings = reblurSettings.GetData(),
                validationRT = IntPtr.Zero
            };

            // Recorded between pack and unpack exactly as in the RELAX path, with reblurSettings
            // in place of relaxSettings.
            NRDDenoiserPlugin.Denoise(cmdBuffer, denoiserID, settings, camera);

            // UnpackKernel
            cmdBuffer.BeginSample("Decode outputs");

            // The REBLUR unpack binds only the plugin output and the target, so unlike the RELAX
            // unpack it does not read the noisy source.
            _nrdReblurUnpackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.SourceTextureProperty, nrdShare.radianceSpecHitDistOutputRT.rt);
            _nrdReblurUnpackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputRadianceTextureProperty, targetRenderTexture.RenderTargetID);

            // Dispatched over the same plugin resolution as the REBLUR pack.
            _nrdReblurUnpackKernel.CeilDispatch(cmdBuffer, (int)resolution.currentWidth, (int)resolution.currentHeight, 1);
            cmdBuffer.EndSample("Decode outputs");

            return true;
        }

        /// <summary>
        /// Shader property IDs are computed once through Shader.PropertyToID, so each bind uses an
        /// integer ID instead of hashing a name every frame.
        /// </summary>
        private static class Uniforms
        {
            /// <summary>
            /// Bound only by the RELAX unpack kernel.
            /// </summary>
            public static readonly int InputTextureProperty = Shader.PropertyToID("_InputTexture");
            public static readonly int SourceTextureProperty = Shader.PropertyToID("_SourceTexture");
            public static readonly int DepthTextureProperty = Shader.PropertyToID("_DepthTexture");
            public static readonly int NormalRTProperty = Shader.PropertyToID("_NormalRT");
            public static readonly int MaterialRTProperty = Shader.PropertyToID("_MaterialRT");
            public static readonly int MotionRTProperty = Shader.PropertyToID("_MotionRT");

            /// <summary>
            /// These four names receive the plugin's shared textures from both pack kernels.
            /// </summary>
            public static readonly int OutputRadianceHitDistTextureProperty = Shader.PropertyToID("_OutputRadianceHitDistTexture");
            public static readonly int OutputViewDepthTextureProperty = Shader.PropertyToID("_OutputViewDepthTexture");
            public static readonly int OutputNormalRoughnessTextureProperty = Shader.PropertyToID("_OutputNormalRoughnessTexture");
            public static readonly int OutputMotionTextureProperty = Shader.PropertyToID("_OutputMotionTexture");

            public static readonly int OutputRadianceTextureProperty = Shader.PropertyToID("_OutputRadianceTexture");
            /// <summary>
            /// Set at the plugin's current resolution; the G-buffer entry below is set from the
            /// dynamic-resolution depth size.
            /// </summary>
            public static readonly int InputRadianceTexelSizeProperty = Shader.PropertyToID("_InputRadianceTexelSize");
            public static readonly int InputGbufferTexelSizeProperty = Shader.PropertyToID("_InputGBufferTexelSize");

            /// <summary>
            /// Set only on the REBLUR path, before its pack dispatch.
            /// </summary>
            public static readonly int ReblurHitDistParamsProperty = Shader.PropertyToID("_ReblurHitDistParams");
        }

        /// <summary>
        /// Kernel names passed with the shader to ComputeKernel.TryCreate; each algorithm uses one
        /// pack and one unpack entry.
        /// </summary>
        private static class Kernel
        {
            public static readonly string NRDRelaxPack = "NRD_RELAX_Pack";
            public static readonly string NRDRelaxUnpack = "NRD_RELAX_Unpack";

            public static readonly string NRDReblurPack = "NRD_REBLUR_Pack";
            public static readonly string NRDReblurUnpack = "NRD_REBLUR_Unpack";
        }
    }
}
