/*
 * Runs FSR upscaling as an anti-aliasing step recorded into a command buffer. Create resolves two
 * compute kernels and the reactive-mask keyword from the shader, and ExecuteInternal does nothing
 * unless IsValid passes. ExecuteInternal asks FSRPlugin for a viewport and its resource textures.
 * It then copies color, motion vectors and depth into those textures with the CopyInput kernel and
 * records the plugin's work. Finally it moves the plugin output into the temporary _FSRResult
 * texture, either by a direct copy or with the CopyOutput kernel. A false return means the inputs
 * were unusable; true with bypass set means no viewport was acquired and no output texture exists.
 */
using Drasario.Graphics.FSR;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.AntiAliasing
{
    public static class FSR
    {
        /// <summary>
        /// Property IDs are resolved once and shared by both kernels, so each name must match a
        /// property in the compute shader.
        /// </summary>
        private static class Uniforms
        {
            public static readonly int TexelSize = Shader.PropertyToID("_TexelSize");
            public static readonly int InputColor = Shader.PropertyToID("_InputColor");
            public static readonly int OutputColor = Shader.PropertyToID("_OutputColor");
            public static readonly int InputMotionVectors = Shader.PropertyToID("_InputMotionVectors");
            public static readonly int OutputMotionVectors = Shader.PropertyToID("_OutputMotionVectors");
            public static readonly int InputDepth = Shader.PropertyToID("_InputDepth");
            public static readonly int OutputDepth = Shader.PropertyToID("_OutputDepth");
            public static readonly int OutputReactiveMask = Shader.PropertyToID("_OutputReactiveMask");
            public static readonly int FSRResult = Shader.PropertyToID("_FSRResult");
        }
        
        private static class KernelNames
        {
            public static readonly string CopyInput = "CopyInput";
            public static readonly string CopyOutput = "CopyOutput";
        }

        /// <summary>
        /// A class rather than a struct, so Create allocates one per Data and IsValid can treat a
        /// null instance as not yet created.
        /// </summary>
        public class Keywords
        {
            public ShaderLocalKeyword EnableReactiveMask = new ShaderLocalKeyword("ENABLE_REACTIVE_MASK");
        }

        /// <summary>
        /// Tag passed to RenderTextureAllocator with the temporary result texture.
        /// </summary>
        private static readonly string _Identifier = "FSR";

        [System.Serializable]
        public struct Quality
        {
            public FSRPlugin.Quality mode;
            [Range(0f, 1f)]
            public float sharpness;
            public bool useReactiveMask;

            /// <summary>
            /// Balanced mode, no sharpening and no reactive mask.
            /// </summary>
            public static Quality Default => new Quality()
            {
                mode = FSRPlugin.Quality.Balanced,
                sharpness = 0f,
                useReactiveMask = false
            };
        }

        [System.Serializable]
        public struct Data
        {
            public ComputeShader shader;
            /// <summary>
            /// Kernels and keywords are runtime state built by Create; they are not serialized, so
            /// they hold defaults after loading until Create runs again.
            /// </summary>
            [System.NonSerialized]
            public Kernels kernels;
            [System.NonSerialized]
            public Keywords keywords;
        }

        public struct Kernels
        {
            public ComputeKernel CopyInput;
            public ComputeKernel CopyOutput;
        }

        /// <summary>
        /// False before Create, or after a Create in which either kernel name was not found in the
        /// shader.
        /// </summary>
        public static bool IsValid(in Data data)
        {
            return  data.shader != null &&
                    ComputeKernel.IsValid(in data.kernels.CopyInput) &&
                    ComputeKernel.IsValid(in data.kernels.CopyOutput) &&
                    data.keywords != null;
        }

        public static bool Create(ref Data data)
        {
            // TryCreate can return an invalid kernel; Create carries on and reports the failure
            // only through the final IsValid.
            data.kernels.CopyInput = ComputeKernel.TryCreate(data.shader, KernelNames.CopyInput);
            data.kernels.CopyOutput = ComputeKernel.TryCreate(data.shader, KernelNames.CopyOutput);
            data.keywords = new Keywords();
            ShaderLocalKeyword.Create(ref data.keywords.EnableReactiveMask, data.shader);
            return IsValid(in data);
        }

        /// <summary>
        /// Only the kernels are disposed; the keywords instance and the shader reference stay on
        /// Data.
        /// </summary>
        public static void Destroy(ref Data data)
        {
            ComputeKernel.Dispose(ref data.kernels.CopyInput);
            ComputeKernel.Dispose(ref data.kernels.CopyOutput);
        }
        
        public static bool ExecuteInternal(
            ref ScriptableRenderContext context,
            CommandBuffer cmdBuffer,
            int width,
            int height,
            in Data data,
            AntiAliasingQuality quality,
            ref GraphicsModuleParams moduleParams,
            RenderTextureData colorRenderTexture,
            RenderTextureData depthRenderTexture,
            RenderTextureData motionVectors,
            out RenderTextureData aaColorRenderTexture,
            out bool bypass)
        {
            // The out values are set first, so every early return yields an invalid texture and
            // bypass false.
            aaColorRenderTexture = RenderTextureData.Invalid;
            bypass = false;

            if (!IsValid(in data))
            {
                return false;
            }

            // Depth and motion vectors are both required and must match color in width, height and
            // dynamic-scale flag; a 1920x1080 color target with 960x540 motion vectors returns
            // false before anything is recorded.
            if (!depthRenderTexture.IsValid ||
                depthRenderTexture.Descriptor.useDynamicScale != colorRenderTexture.Descriptor.useDynamicScale ||
                depthRenderTexture.Descriptor.width != colorRenderTexture.Descriptor.width ||
                depthRenderTexture.Descriptor.height != colorRenderTexture.Descriptor.height ||
                !motionVectors.IsValid ||
                motionVectors.Descriptor.useDynamicScale != colorRenderTexture.Descriptor.useDynamicScale ||
                motionVectors.Descriptor.width != colorRenderTexture.Descriptor.width ||
                motionVectors.Descriptor.height != colorRenderTexture.Descriptor.height)
            {
                return false;
            }

            // On success the plugin supplies a viewport handle, the current render size and output
            // size, and the textures it reads from and writes to.
            if (FSRPlugin.AcquireViewport(cmdBuffer, width, height, colorRenderTexture.Descriptor, moduleParams.srpCamera, quality.FSRQuality, out int viewport, out var resolution, out var resources))
            {
                // The temporal anti-aliasing feature is enabled on the camera only when a viewport
                // was acquired.
                moduleParams.srpCamera.EnableFeature(DrasarioSRPCamera.FeatureFlags.TemporalAntiAliasing);

                cmdBuffer.BeginSample("FSR");

                // The keyword is set on or off on every call, so a value left on the shared shader
                // by an earlier call does not carry over.
                cmdBuffer.SetKeyword(data.shader, data.keywords.EnableReactiveMask, quality.FSRQuality.useReactiveMask);

                if (quality.FSRQuality.useReactiveMask)
                {
                    data.kernels.CopyInput.SetComputeTextureParam(cmdBuffer, Uniforms.OutputReactiveMask, resources.reactiveMask.rt);
                }

                // The copy covers the render size reported by the plugin rather than the input
                // descriptor size, so the texel size and the dispatch both use currentWidth and
                // currentHeight.
                cmdBuffer.SetComputeVectorParam(data.shader, Uniforms.TexelSize, TextureHelper.GetTextureTexelSize((int)resolution.currentWidth, (int)resolution.currentHeight));

                data.kernels.CopyInput.SetComputeTextureParam(cmdBuffer, Uniforms.InputColor, colorRenderTexture.RenderTargetID);
                data.kernels.CopyInput.SetComputeTextureParam(cmdBuffer, Uniforms.OutputColor, resources.colorIn.rt);
                data.kernels.CopyInput.SetComputeTextureParam(cmdBuffer, Uniforms.InputMotionVectors, motionVectors.RenderTargetID);
                data.kernels.CopyInput.SetComputeTextureParam(cmdBuffer, Uniforms.OutputMotionVectors, resources.mvec.rt);
                data.kernels.CopyInput.SetComputeTextureParam(cmdBuffer, Uniforms.InputDepth, depthRenderTexture.RenderTargetID);
                data.kernels.CopyInput.SetComputeTextureParam(cmdBuffer, Uniforms.OutputDepth, resources.depth.rt);
                data.kernels.CopyInput.CeilDispatch(cmdBuffer, (int)resolution.currentWidth, (int)resolution.currentHeight, 1);

                // Recorded after the input copy, so the plugin reads the textures that were just
                // filled.
                FSRPlugin.Execute(cmdBuffer, viewport);

                // The output keeps the color format but takes the plugin's output size, a fixed
                // scale, and random-write access so the CopyOutput kernel can write to it.
                var descriptor = colorRenderTexture.Descriptor;
                descriptor.width = (int)resolution.outputWidth;
                descriptor.height = (int)resolution.outputHeight;
                descriptor.useDynamicScale = false;
                descriptor.enableRandomWrite = true;

                RenderTextureAllocator.GetTemporaryRT(cmdBuffer, _Identifier, Uniforms.FSRResult, descriptor, false, FilterMode.Trilinear);

                // CopyTexture needs compatible formats; when the formats differ, the CopyOutput
                // kernel writes the result instead, converting through the shader.
                if (descriptor.graphicsFormat == resources.colorOut.rt.graphicsFormat)
                {
                    cmdBuffer.CopyTexture(resources.colorOut.rt, 0, 0, 0, 0, (int)resolution.outputWidth, (int)resolution.outputHeight, Uniforms.FSRResult, 0, 0, 0, 0);
                }
                else
                {
                    // Overwriting TexelSize here is harmless because command-buffer commands run
                    // in order, so the earlier CopyInput dispatch already used the render-size
                    // value.
                    cmdBuffer.SetComputeVectorParam(data.shader, Uniforms.TexelSize, TextureHelper.GetTextureTexelSize((int)resolution.outputWidth, (int)resolution.outputHeight));

                    data.kernels.CopyOutput.SetComputeTextureParam(cmdBuffer, Uniforms.InputColor, resources.colorOut.rt);
                    data.kernels.CopyOutput.SetComputeTextureParam(cmdBuffer, Uniforms.OutputColor, Uniforms.FSRResult);
                    data.kernels.CopyOutput.CeilDispatch(cmdBuffer, (int)resolution.outputWidth, (int)resolution.outputHeight, 1);
                }

                // The temporary texture is handed back and is not released here.
                aaColorRenderTexture = new RenderTextureData(Uniforms.FSRResult, descriptor, false);

                cmdBuffer.EndSample("FSR");
            }
            else
            {
                // The plugin gave no viewport, so nothing is recorded; the method still returns
                // true with an invalid output.
                bypass = true;
            }

            return true;
        }
    }
}
