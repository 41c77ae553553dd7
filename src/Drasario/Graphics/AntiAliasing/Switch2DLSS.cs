/*
 * Runs DLSS upscaling through Switch2DLSSPlugin as an anti-aliasing step, in the same way as the
 * FSR path but without shader keywords. Create resolves the CopyInput and CopyOutput kernels, and
 * ExecuteInternal requires IsValid to pass first. After acquiring a viewport, ExecuteInternal
 * sends only depth through the CopyInput kernel, copies color and motion vectors straight into the
 * plugin textures, and records the plugin's work. It then moves the output into the temporary
 * _DLSSResult texture by a direct copy or by the CopyOutput kernel. False means the inputs were
 * unusable; true with bypass set means no viewport was acquired.
 */
using Drasario.Graphics.Switch2DLSS;
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.AntiAliasing
{
    public static class Switch2DLSS
    {
        public enum ResolutionMode
        {
            Minimum,
            Optimal
        }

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
            public static readonly int DLSSResult = Shader.PropertyToID("_DLSSResult");
        }

        private static class KernelNames
        {
            public static readonly string CopyInput = "CopyInput";
            public static readonly string CopyOutput = "CopyOutput";
        }

        private static readonly string _Identifier = "Switch2DLSS";

        [System.Serializable]
        public struct Quality
        {
            public ResolutionMode resolutionMode;
            public Switch2DLSSPlugin.NVNdlssMethod method;
            public Switch2DLSSPlugin.NVNdlssPreset preset;
            public bool useReactiveMask;

            /// <summary>
            /// Optimal resolution, the default 1x/2x method and preset, and no reactive mask.
            /// </summary>
            public static Quality Default => new Quality()
            {
                resolutionMode = ResolutionMode.Optimal,
                method = Switch2DLSSPlugin.NVNdlssMethod.NVN_DLSS_METHOD_DEFAULT_1X_2X,
                preset = Switch2DLSSPlugin.NVNdlssPreset.NVN_DLSS_PRESET_DEFAULT,
                useReactiveMask = false
            };
        }

        [System.Serializable]
        public struct Data
        {
            public ComputeShader shader;
            /// <summary>
            /// Built by Create and not serialized, so the kernels hold defaults after loading until
            /// Create runs again.
            /// </summary>
            [NonSerialized]
            public Kernels kernels;
        }

        public struct Kernels
        {
            public ComputeKernel CopyInput;
            public ComputeKernel CopyOutput;
        }

        /// <summary>
        /// False before Create, or when either kernel name was not found in the shader.
        /// </summary>
        public static bool IsValid(in Data data)
        {
            return data.shader != null &&
                    ComputeKernel.IsValid(in data.kernels.CopyInput) &&
                    ComputeKernel.IsValid(in data.kernels.CopyOutput);
        }

        public static bool Create(ref Data data)
        {
            data.kernels.CopyInput = ComputeKernel.TryCreate(data.shader, KernelNames.CopyInput);
            data.kernels.CopyOutput = ComputeKernel.TryCreate(data.shader, KernelNames.CopyOutput);
            // Both kernels are looked up even if the first one fails; the failure shows only in
            // this result.
            return IsValid(in data);
        }

        /// <summary>
        /// Disposes the kernels only; the shader reference stays on Data.
        /// </summary>
        public static void Destroy(ref Data data)
        {
            ComputeKernel.Dispose(ref data.kernels.CopyInput);
            ComputeKernel.Dispose(ref data.kernels.CopyOutput);
        }

        public static bool ExecuteInternal(
            int width,
           int height,
           in Data data,
           AntiAliasingQuality quality,
            ref GraphicsModuleParams moduleParams,
            CommandBuffer cmdBuffer,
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

            // Depth and motion vectors are required and must match color in size and dynamic-scale
            // flag; any mismatch returns false before anything is recorded.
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

            if (Switch2DLSSPlugin.AcquireViewport(cmdBuffer, width, height, colorRenderTexture.Descriptor, moduleParams.srpCamera, quality.Switch2Quality, out int viewport, out var resolution, out var resources))
            {
                // The temporal anti-aliasing feature is enabled on the camera only when a viewport
                // was acquired.
                moduleParams.srpCamera.EnableFeature(DrasarioSRPCamera.FeatureFlags.TemporalAntiAliasing);

                cmdBuffer.BeginSample("DLSS");

                // The texel size uses the render size reported by the plugin, matching the depth
                // copy dispatched below.
                cmdBuffer.SetComputeVectorParam(data.shader, Uniforms.TexelSize, TextureHelper.GetTextureTexelSize((int)resolution.currentWidth, (int)resolution.currentHeight));

                // Only depth goes through a compute kernel, sized to the current render
                // resolution.
                data.kernels.CopyInput.SetComputeTextureParam(cmdBuffer, Uniforms.InputDepth, depthRenderTexture.RenderTargetID);
                data.kernels.CopyInput.SetComputeTextureParam(cmdBuffer, Uniforms.OutputDepth, resources.depth.rt);
                data.kernels.CopyInput.CeilDispatch(cmdBuffer, (int)resolution.currentWidth, (int)resolution.currentHeight, 1);

                // Color and motion vectors are copied as a region starting at the origin with the
                // current render size. CopyTexture requires these sources to have formats
                // compatible with the plugin's textures.
                cmdBuffer.CopyTexture(colorRenderTexture.RenderTargetID, 0, 0, 0, 0, (int)resolution.currentWidth, (int)resolution.currentHeight, resources.colorIn.rt, 0, 0, 0, 0);
                cmdBuffer.CopyTexture(motionVectors.RenderTargetID, 0, 0, 0, 0, (int)resolution.currentWidth, (int)resolution.currentHeight, resources.mvec.rt, 0, 0, 0, 0);

                // Recorded after all three inputs are copied, so the plugin reads the filled
                // textures.
                Switch2DLSSPlugin.Execute(cmdBuffer, viewport);

                // The output keeps the color format but takes the plugin's output size, a fixed
                // scale, and random-write access for the CopyOutput kernel.
                var descriptor = colorRenderTexture.Descriptor;
                descriptor.width = (int)resolution.outputWidth;
                descriptor.height = (int)resolution.outputHeight;
                descriptor.useDynamicScale = false;
                descriptor.enableRandomWrite = true;

                RenderTextureAllocator.GetTemporaryRT(cmdBuffer, _Identifier, Uniforms.DLSSResult, descriptor, false, FilterMode.Trilinear); 

                // A direct copy is used when the formats match; otherwise the CopyOutput kernel
                // writes the result through the shader.
                if (descriptor.graphicsFormat == resources.colorOut.rt.graphicsFormat)
                {
                    cmdBuffer.CopyTexture(resources.colorOut.rt, 0, 0, 0, 0, (int)resolution.outputWidth, (int)resolution.outputHeight, Uniforms.DLSSResult, 0, 0, 0, 0);
                }
                else
                {
                    // Replacing TexelSize is harmless because the earlier depth dispatch already
                    // ran with the render-size value in command order.
                    cmdBuffer.SetComputeVectorParam(data.shader, Uniforms.TexelSize, TextureHelper.GetTextureTexelSize((int)resolution.outputWidth, (int)resolution.outputHeight));

                    data.kernels.CopyOutput.SetComputeTextureParam(cmdBuffer, Uniforms.InputColor, resources.colorOut.rt);
                    data.kernels.CopyOutput.SetComputeTextureParam(cmdBuffer, Uniforms.OutputColor, Uniforms.DLSSResult);
                    data.kernels.CopyOutput.CeilDispatch(cmdBuffer, (int)resolution.outputWidth, (int)resolution.outputHeight, 1); 
                }

                // The temporary texture is handed back and is not released here.
                aaColorRenderTexture = new RenderTextureData(Uniforms.DLSSResult, descriptor, false);

                cmdBuffer.EndSample("DLSS");
            }
            else
            {
                // No viewport was acquired, so nothing is recorded; the method still returns true
                // with an invalid output.
                bypass = true;
            }

            return true;
        }
    }
}
