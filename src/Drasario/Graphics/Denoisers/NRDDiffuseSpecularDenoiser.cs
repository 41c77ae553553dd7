/*
 * Records denoising of a diffuse and a specular radiance texture into a command buffer through an
 * external denoiser plugin, in either a RELAX or a REBLUR variant. Each variant gets a denoiser
 * instance and its working textures from NRDDenoiserPlugin.AcquireDenoiser, runs a pack compute
 * kernel that writes the pipeline's G-buffer and radiance into those textures, then records the
 * plugin's denoise call. RELAX results are copied into the target textures, while REBLUR results
 * go through an unpack kernel that writes the targets. Kernels are created on the first call that
 * needs them, from the one compute shader found in the constructor, and are released by Dispose.
 * If acquisition fails, the source textures are copied to the targets unchanged and the method
 * returns false.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.Denoisers
{
    public class NRDDiffuseSpecularDenoiser
    {
        /// <summary>
        /// Name of the compute shader that holds every pack and unpack kernel; the constructor
        /// looks it up once.
        /// </summary>
        private static readonly string _DefaultNRDDenoiserShaderName = "NRDEncoding";

        /// <summary>
        /// Passed to every AcquireDenoiser call together with the camera's hash code.
        /// </summary>
        private int _denoiserHash;
        /// <summary>
        /// Source shader for all three kernels. It is resolved in the constructor, but no kernels
        /// are built there.
        /// </summary>
        private ComputeShader _nrdDenoiserShader;

        /// <summary>
        /// These start unset and are created by the Denoise methods when IsValid reports them
        /// invalid, so each one exists only after its variant has run.
        /// </summary>
        private ComputeKernel _nrdRelaxPackKernel;
        private ComputeKernel _nrdReblurPackKernel;
        private ComputeKernel _nrdReblurUnpackKernel;

        public NRDDiffuseSpecularDenoiser(int denoiserHash)
        {
            _nrdDenoiserShader = DrasarioRenderPipeline.FindComputeShader(_DefaultNRDDenoiserShaderName);
            _denoiserHash = denoiserHash;
        }

        /// <summary>
        /// Releases the kernels through their ref fields; the shader found in the constructor is
        /// not released here.
        /// </summary>
        public void Dispose()
        {
            ComputeKernel.Dispose(ref _nrdRelaxPackKernel);
            ComputeKernel.Dispose(ref _nrdReblurPackKernel);
            ComputeKernel.Dispose(ref _nrdReblurUnpackKernel);
        }

        /// <summary>
        /// Records all work into cmdBuffer, so nothing runs until that buffer is executed. Returns
        /// true when the plugin denoiser was acquired and its work recorded, and false when the
        /// targets only received copies of the noisy sources.
        /// </summary>
        public bool Denoise_RELAX(ScriptableRenderContext context, CommandBuffer cmdBuffer, DrasarioSRPCamera camera,
            RenderTextureData sourceDiffuseRenderTexture, RenderTextureData sourceSpecularRenderTexture,
            RenderTextureData targetDiffuseRenderTexture, RenderTextureData targetSpecularRenderTexture,
            RenderTextureData depthRenderTexture, RenderTextureData normalRenderTexture,
            RenderTextureData materialRenderTexture, RenderTextureData motionRenderTexture,
            RELAXDenoiserSettings relaxSettings)
        {
            // The kernel is created on first use and again whenever IsValid rejects the stored
            // one.
            if (!ComputeKernel.IsValid(in _nrdRelaxPackKernel))
            {
                _nrdRelaxPackKernel = ComputeKernel.TryCreate(_nrdDenoiserShader, Kernel.NRDRelaxPack);
            }

            // The request carries the denoiser type, the source diffuse descriptor, the camera
            // hash and this object's hash. On success it returns the denoiser id, the current
            // input size and the plugin-owned textures that the pack kernel writes and the plugin
            // reads.
            bool validResult = NRDDenoiserPlugin.AcquireDenoiser(NRDDenoiserType.RELAX_DIFFUSE_SPECULAR,
                sourceDiffuseRenderTexture.Descriptor, camera.GetHashCode(), _denoiserHash, out var denoiserID,
                out var inputSize, out var textures);

            // On failure the raw sources are copied to the targets, so later passes still read
            // this frame's image, only without denoising.
            if (!validResult)
            {
                cmdBuffer.CopyTexture(sourceDiffuseRenderTexture.RenderTargetID, targetDiffuseRenderTexture.RenderTargetID);
                cmdBuffer.CopyTexture(sourceSpecularRenderTexture.RenderTargetID, targetSpecularRenderTexture.RenderTargetID);
                return false;
            }

            cmdBuffer.BeginSample("Encode inputs");

            // Inputs are the pipeline's own render targets, and outputs are the plugin's textures
            // (.rt). After this pass, the plugin's inputs hold data in the layout the pack kernel
            // writes.
            _nrdRelaxPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.MotionRTProperty, motionRenderTexture.RenderTargetID);
            _nrdRelaxPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.DepthTextureProperty, depthRenderTexture.RenderTargetID);
            _nrdRelaxPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.NormalRTProperty, normalRenderTexture.RenderTargetID);
            _nrdRelaxPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.MaterialRTProperty, materialRenderTexture.RenderTargetID);
            _nrdRelaxPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.RadianceDiffHitDistInputRTProperty, sourceDiffuseRenderTexture.RenderTargetID);
            _nrdRelaxPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.RadianceSpecHitDistInputRTProperty, sourceSpecularRenderTexture.RenderTargetID);
            _nrdRelaxPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputNormalRoughnessTextureProperty, textures.normalRoughnessRT.rt);
            _nrdRelaxPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputViewDepthTextureProperty, textures.viewDepthRT.rt);
            _nrdRelaxPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputMotionTextureProperty, textures.motionVectorRT.rt);
            _nrdRelaxPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputRadianceDiffHitDistTextureProperty, textures.radianceDiffHitDistInputRT.rt);
            _nrdRelaxPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputRadianceSpecHitDistTextureProperty, textures.radianceSpecHitDistInputRT.rt);

            // The two texel sizes come from different sources: radiance uses the plugin's reported
            // current size, and the G-buffer uses the dynamic-resolution size of the depth
            // descriptor.
            cmdBuffer.SetComputeVectorParam(_nrdRelaxPackKernel.ComputeShader, Uniforms.InputRadianceTexelSizeProperty,
                TextureHelper.GetTextureTexelSize((int)inputSize.currentWidth, (int)inputSize.currentHeight));
            cmdBuffer.SetComputeVectorParam(_nrdRelaxPackKernel.ComputeShader, Uniforms.InputGbufferTexelSizeProperty,
                TextureHelper.GetTextureTexelSize(DynamicResolutionScaler.GetDRSSize(depthRenderTexture.Descriptor)));

            // The dispatch covers the plugin's current input size, not the source descriptor's
            // size.
            _nrdRelaxPackKernel.CeilDispatch(cmdBuffer, (int)inputSize.currentWidth, (int)inputSize.currentHeight, 1);

            cmdBuffer.EndSample("Encode inputs");

            // The plugin receives native texture pointers (.ptr) rather than RenderTexture
            // objects. The projections go through GL.GetGPUProjectionMatrix with renderIntoTexture
            // set to true. Current and previous matrices and jitter are given as pairs, and
            // validationRT is left as a zero pointer.
            var denoiserSettings = new NRDDenoiserSettings
            {
                projectionMatrix = GL.GetGPUProjectionMatrix(camera.UnjitteredProjectionMatrix, true),
                previousProjectionMatrix = GL.GetGPUProjectionMatrix(camera.PreviousUnjitteredProjectionMatrix, true),
                viewMatrix = camera.ViewMatrix,
                previousViewMatrix = camera.PreviousViewMatrix,
                cameraJitter = camera.ProjectionMatrixJitter,
                previousCameraJitter = camera.PreviousProjectionMatrixJitter,
                radianceDiffHitDistInput = textures.radianceDiffHitDistInputRT.ptr,
                radianceSpecHitDistInput = textures.radianceSpecHitDistInputRT.ptr,
                radianceDiffOutput = textures.radianceDiffHitDistOutputRT.ptr,
                radianceSpecOutput = textures.radianceSpecHitDistOutputRT.ptr,
                motionVectorRT = textures.motionVectorRT.ptr,
                viewDepthRT = textures.viewDepthRT.ptr,
                normalRoughnessRT = textures.normalRoughnessRT.ptr,
                relaxSettings = relaxSettings.GetData(),
                validationRT = IntPtr.Zero
            };

            // The denoise call is recorded after the pack dispatch because it reads the textures
            // that pack just wrote.
            NRDDenoiserPlugin.Denoise(cmdBuffer, denoiserID, denoiserSettings, camera);

            // RELAX output is copied straight into the targets without a decode kernel, unlike the
            // REBLUR path.
            cmdBuffer.CopyTexture(textures.radianceDiffHitDistOutputRT.rt, targetDiffuseRenderTexture.RenderTargetID);
            cmdBuffer.CopyTexture(textures.radianceSpecHitDistOutputRT.rt, targetSpecularRenderTexture.RenderTargetID);

            return true;
        }

        /// <summary>
        /// Follows the same acquire, pack and denoise flow as Denoise_RELAX with these differences:
        /// it needs a second kernel, it passes hit-distance parameters to the pack pass, and it
        /// decodes the plugin output with an unpack dispatch instead of a copy. The return value
        /// means the same as in Denoise_RELAX.
        /// </summary>
        public bool Denoise_REBLUR(ScriptableRenderContext context, CommandBuffer cmdBuffer, DrasarioSRPCamera camera,
            RenderTextureData sourceDiffuseRenderTexture, RenderTextureData sourceSpecularRenderTexture,
            RenderTextureData targetDiffuseRenderTexture, RenderTextureData targetSpecularRenderTexture,
            RenderTextureData depthRenderTexture, RenderTextureData normalRenderTexture,
            RenderTextureData materialRenderTexture, RenderTextureData motionRenderTexture,
            REBLURDenoiserSettings reblurSettings)
        {
            // The pack and unpack kernels are checked and created independently, so one being
            // valid does not imply the other is.
            if (!ComputeKernel.IsValid(_nrdReblurPackKernel))
            {
                _nrdReblurPackKernel = ComputeKernel.TryCreate(_nrdDenoiserShader, Kernel.NRDReblurPack);
            }

            if (!ComputeKernel.IsValid(_nrdReblurUnpackKernel))
            {
                _nrdReblurUnpackKernel = ComputeKernel.TryCreate(_nrdDenoiserShader, Kernel.NRDReblurUnpack);
            }

            bool validResult = NRDDenoiserPlugin.AcquireDenoiser(NRDDenoiserType.REBLUR_DIFFUSE_SPECULAR,
                sourceDiffuseRenderTexture.Descriptor, camera.GetHashCode(), _denoiserHash, out var denoiserID,
                out var inputSize, out var textures);

            // The fallback matches the RELAX one: the raw sources are copied, and no pack or
            // unpack work is recorded.
            if (!validResult)
            {
                cmdBuffer.CopyTexture(sourceDiffuseRenderTexture.RenderTargetID, targetDiffuseRenderTexture.RenderTargetID);
                cmdBuffer.CopyTexture(sourceSpecularRenderTexture.RenderTargetID, targetSpecularRenderTexture.RenderTargetID);
                return false;
            }

            cmdBuffer.BeginSample("Encode inputs");

            _nrdReblurPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.MotionRTProperty, motionRenderTexture.RenderTargetID);
            _nrdReblurPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.DepthTextureProperty, depthRenderTexture.RenderTargetID);
            _nrdReblurPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.NormalRTProperty, normalRenderTexture.RenderTargetID);
            _nrdReblurPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.MaterialRTProperty, materialRenderTexture.RenderTargetID);
            _nrdReblurPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.RadianceDiffHitDistInputRTProperty, sourceDiffuseRenderTexture.RenderTargetID);
            _nrdReblurPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.RadianceSpecHitDistInputRTProperty, sourceSpecularRenderTexture.RenderTargetID);
            _nrdReblurPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputNormalRoughnessTextureProperty, textures.normalRoughnessRT.rt);
            _nrdReblurPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputViewDepthTextureProperty, textures.viewDepthRT.rt);
            _nrdReblurPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputMotionTextureProperty, textures.motionVectorRT.rt);
            _nrdReblurPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputRadianceDiffHitDistTextureProperty, textures.radianceDiffHitDistInputRT.rt);
            _nrdReblurPackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputRadianceSpecHitDistTextureProperty, textures.radianceSpecHitDistInputRT.rt);

            cmdBuffer.SetComputeVectorParam(_nrdReblurPackKernel.ComputeShader, Uniforms.InputRadianceTexelSizeProperty,
                TextureHelper.GetTextureTexelSize((int)inputSize.currentWidth, (int)inputSize.currentHeight));
            cmdBuffer.SetComputeVectorParam(_nrdReblurPackKernel.ComputeShader, Uniforms.InputGbufferTexelSizeProperty,
                TextureHelper.GetTextureTexelSize(DynamicResolutionScaler.GetDRSSize(depthRenderTexture.Descriptor)));
            // The A, B and C hit-distance parameters from the settings are packed into xyz with w
            // set to 0. Only the REBLUR pack pass receives them.
            cmdBuffer.SetComputeVectorParam(_nrdReblurPackKernel.ComputeShader, Uniforms.ReblurHitDistParamsProperty,
                new Vector4(reblurSettings.hitDistanceParameters.A, reblurSettings.hitDistanceParameters.B, reblurSettings.hitDistanceParameters.C, 0.0f));

            _nrdReblurPackKernel.CeilDispatch(cmdBuffer, (int)inputSize.currentWidth, (int)inputSize.currentHeight, 1);

            cmdBuffer.EndSample("Encode inputs");

            var denoiserSettings = new NRDDenoiserSettings
            {
                projectionMatrix = GL.GetGPUProjectionMatrix(camera.UnjitteredProjectionMatrix, true),
                previousProjectionMatrix = GL.GetGPUProjectionMatrix(camera.PreviousUnjitteredProjectionMatrix, true),
                viewMatrix = camera.ViewMatrix,
                previousViewMatrix = camera.PreviousViewMatrix,
                cameraJitter = camera.ProjectionMatrixJitter,
                previousCameraJitter = camera.PreviousProjectionMatrixJitter,
                radianceDiffHitDistInput = textures.radianceDiffHitDistInputRT.ptr,
                radianceSpecHitDistInput = textures.radianceSpecHitDistInputRT.ptr,
                radianceDiffOutput = textures.radianceDiffHitDistOutputRT.ptr,
                radianceSpecOutput = textures.radianceSpecHitDistOutputRT.ptr,
                motionVectorRT = textures.motionVectorRT.ptr,
                viewDepthRT = textures.viewDepthRT.ptr,
                normalRoughnessRT = textures.normalRoughnessRT.ptr,
                reblurSettings = reblurSettings.GetData(),
                validationRT = IntPtr.Zero
            };

            NRDDenoiserPlugin.Denoise(cmdBuffer, denoiserID, denoiserSettings, camera);

            // The decode has to follow the denoise call in the buffer because it reads the
            // plugin's output textures.
            cmdBuffer.BeginSample("Decode outputs");

            // Unpack reads the plugin outputs and writes directly into the caller's target
            // textures, taking the place of the copy used by RELAX.
            _nrdReblurUnpackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.RadianceDiffHitDistInputRTProperty, textures.radianceDiffHitDistOutputRT.rt);
            _nrdReblurUnpackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.RadianceSpecHitDistInputRTProperty, textures.radianceSpecHitDistOutputRT.rt);
            _nrdReblurUnpackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputRadianceDiffHitDistTextureProperty, targetDiffuseRenderTexture.RenderTargetID);
            _nrdReblurUnpackKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputRadianceSpecHitDistTextureProperty, targetSpecularRenderTexture.RenderTargetID);
            // The dispatch uses the same input size as the pack pass.
            _nrdReblurUnpackKernel.CeilDispatch(cmdBuffer, (int)inputSize.currentWidth, (int)inputSize.currentHeight, 1);

            cmdBuffer.EndSample("Decode outputs");
            
            return true;
        }

        /// <summary>
        /// Shader property ids are computed once with Shader.PropertyToID. The strings must match
        /// the property names declared in the compute shader, or the bindings will not reach the
        /// kernels.
        /// </summary>
        private static class Uniforms
        {
            public static readonly int RadianceDiffHitDistInputRTProperty = Shader.PropertyToID("_RadianceDiffHitDistInputRT");
            public static readonly int RadianceSpecHitDistInputRTProperty = Shader.PropertyToID("_RadianceSpecHitDistInputRT");
            public static readonly int DepthTextureProperty = Shader.PropertyToID("_DepthTexture");
            public static readonly int NormalRTProperty = Shader.PropertyToID("_NormalRT");
            public static readonly int MaterialRTProperty = Shader.PropertyToID("_MaterialRT");
            public static readonly int MotionRTProperty = Shader.PropertyToID("_MotionRT");
            public static readonly int OutputRadianceDiffHitDistTextureProperty = Shader.PropertyToID("_OutputRadianceDiffHitDistTexture");
            public static readonly int OutputRadianceSpecHitDistTextureProperty = Shader.PropertyToID("_OutputRadianceSpecHitDistTexture");
            public static readonly int OutputViewDepthTextureProperty = Shader.PropertyToID("_OutputViewDepthTexture");
            public static readonly int OutputNormalRoughnessTextureProperty = Shader.PropertyToID("_OutputNormalRoughnessTexture");
            public static readonly int OutputMotionTextureProperty = Shader.PropertyToID("_OutputMotionTexture");
            public static readonly int InputRadianceTexelSizeProperty = Shader.PropertyToID("_InputRadianceTexelSize");
            public static readonly int InputGbufferTexelSizeProperty = Shader.PropertyToID("_InputGBufferTexelSize");
            public static readonly int ReblurHitDistParamsProperty = Shader.PropertyToID("_ReblurHitDistParams");
        }

        /// <summary>
        /// Kernel names are looked up in the shader when the kernels are created, so they must
        /// match the kernel names declared there.
        /// </summary>
        private static class Kernel
        {
            // RELAX Diff/Spec kernel names
            public static readonly string NRDRelaxPack = "NRD_RELAX_DiffSpec_Pack";

            // REBLUR_DIFFUSE_SPECULAR Diff/Spec kernel names
            public static readonly string NRDReblurPack = "NRD_REBLUR_DiffSpec_Pack";
            public static readonly string NRDReblurUnpack = "NRD_REBLUR_DiffSpec_Unpack";

            // Debug kernel names
            public static readonly string NRDDebugValidation = "NRD_DebugValidation";
        }
    }
}
