/*
 * Records an XeSS pass into a command buffer through XESSPlugin. After checking that depth and
 * motion vectors match the color input, it acquires a plugin viewport. The CopyInput compute
 * kernel then copies color, motion vectors, depth and, optionally, a reactive mask into the
 * plugin's textures, the plugin runs, and its color output is moved into a temporary _XESSResult
 * target. That output is copied directly when the formats match and through the CopyOutput kernel
 * when they differ. Create must resolve both kernels and the keyword first; when no viewport can
 * be acquired, the call reports a bypass instead of a result.
 */
using System;
using Drasario.Graphics.Streamline;
using Drasario.Graphics.XESS;
using static Intel.XeSS;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.AntiAliasing {

public static class XESS {
    private static readonly string _Identifier = "XESS";

    #region Uniforms
    private static class Uniforms {
        public static readonly int TexelSize = Shader.PropertyToID("_TexelSize");
        public static readonly int InputColor = Shader.PropertyToID("_InputColor");
        public static readonly int OutputColor = Shader.PropertyToID("_OutputColor");
        public static readonly int InputMotionVectors = Shader.PropertyToID("_InputMotionVectors");
        public static readonly int OutputMotionVectors = Shader.PropertyToID("_OutputMotionVectors");
        public static readonly int InputDepth = Shader.PropertyToID("_InputDepth");
        public static readonly int OutputDepth = Shader.PropertyToID("_OutputDepth");
        public static readonly int OutputReactiveMask = Shader.PropertyToID("_OutputReactiveMask");
        public static readonly int XESSResult = Shader.PropertyToID("_XESSResult");
    }
    #endregion

    private static class KernelNames {
        public static readonly string CopyInput = "CopyInput";
        public static readonly string CopyOutput = "CopyOutput";
    }

    /// <summary>
    /// A class rather than a struct, so Data holds a reference that IsValid can test against null.
    /// </summary>
    public class Keywords {
        public ShaderLocalKeyword EnableReactiveMask = new ShaderLocalKeyword("ENABLE_REACTIVE_MASK");
    }

    /// <summary>
    /// The default is Balanced mode with the reactive mask off.
    /// </summary>
    [Serializable]
    public struct Quality {
        public xess_quality_settings_t mode;
        public bool useReactiveMask;
        public static Quality Default => new() {
            mode = xess_quality_settings_t.Balanced,
            useReactiveMask = false,
        };
    }

    [Serializable]
    public struct Data {
        public ComputeShader shader;

        [NonSerialized]
        public Kernels kernels;
        [NonSerialized]
        public Keywords keywords;
    }

    public struct Kernels {
        public ComputeKernel CopyInput;
        public ComputeKernel CopyOutput;
    }

    /// <summary>
    /// Requires the shader, both kernels and the keywords object; Create returns this same check.
    /// </summary>
    public static bool IsValid(in Data data) {
        return data.shader != null && ComputeKernel.IsValid(in data.kernels.CopyInput) && ComputeKernel.IsValid(in data.kernels.CopyOutput) && data.keywords != null;
    }

    /// <summary>
    /// Create returns IsValid, so a kernel that fails to resolve makes it return false.
    /// </summary>
    public static bool Create(ref Data data) {
        data.kernels.CopyInput = ComputeKernel.TryCreate(data.shader, KernelNames.CopyInput);
        data.kernels.CopyOutput = ComputeKernel.TryCreate(data.shader, KernelNames.CopyOutput);
        data.keywords = new();
        ShaderLocalKeyword.Create(ref data.keywords.EnableReactiveMask, data.shader);
        return IsValid(in data);
    }

    public static void Destroy(ref Data data) {
        ComputeKernel.Dispose(ref data.kernels.CopyInput);
        ComputeKernel.Dispose(ref data.kernels.CopyOutput);
    }

    /// <summary>
    /// Three outcomes. It returns false when Create has not succeeded or the inputs disagree. It
    /// returns true with bypass set and aaColorRenderTexture invalid when the plugin gives no
    /// viewport. It returns true with aaColorRenderTexture naming _XESSResult at the plugin's
    /// output size when the pass ran. width and height are only passed on to the plugin.
    /// </summary>
    public static bool ExecuteInternal(ref ScriptableRenderContext context, CommandBuffer cmdBuffer, int width, int height, in Data data, 
        AntiAliasingQuality quality, ref GraphicsModuleParams moduleParams,
        RenderTextureData colorRenderTexture, RenderTextureData depthRenderTexture,
        RenderTextureData motionVectors, out RenderTextureData aaColorRenderTexture, out bool bypass) {
        aaColorRenderTexture = RenderTextureData.Invalid;
        bypass = false;
        if (!IsValid(in data)) {
            return false;
        }
        // Depth and motion vectors must share the color input's width, height and dynamic-scale
        // flag; otherwise nothing is recorded.
        if (!depthRenderTexture.IsValid || depthRenderTexture.Descriptor.useDynamicScale != colorRenderTexture.Descriptor.useDynamicScale ||
            depthRenderTexture.Descriptor.width != colorRenderTexture.Descriptor.width ||
            depthRenderTexture.Descriptor.height != colorRenderTexture.Descriptor.height ||
            !motionVectors.IsValid || motionVectors.Descriptor.useDynamicScale != colorRenderTexture.Descriptor.useDynamicScale ||
            motionVectors.Descriptor.width != colorRenderTexture.Descriptor.width ||
            motionVectors.Descriptor.height != colorRenderTexture.Descriptor.height) {
            return false;
        }
        // The plugin reports the viewport to execute, the current and output resolutions, and the
        // textures it reads from and writes to.
        if (XESSPlugin.AcquireViewport(
            cmdBuffer,
            width,
            height,
            colorRenderTexture.Descriptor,
            moduleParams.srpCamera,
            quality.XESSQuality,
            out var viewportID,
            out var xessResolution,
            out var streamlineTextures)) {
            moduleParams.srpCamera.EnableFeature(DrasarioSRPCamera.FeatureFlags.TemporalAntiAliasing);
            cmdBuffer.BeginSample("XeSS");
            var enableReactiveMask = (LocalKeyword)data.keywords.EnableReactiveMask;
            // The keyword is set every call to follow useReactiveMask, and the reactive-mask
            // target is bound only when it is on.
            cmdBuffer.SetKeyword(data.shader, in enableReactiveMask, quality.XESSQuality.useReactiveMask);
            if (quality.XESSQuality.useReactiveMask) {
                data.kernels.CopyInput.SetComputeTextureParam(cmdBuffer, Uniforms.OutputReactiveMask, streamlineTextures.reactiveMask.rt);
            }
            // TexelSize first describes the plugin's current resolution for CopyInput. It is set
            // again below for CopyOutput, and the command buffer applies each value to the
            // dispatches recorded after it.
            cmdBuffer.SetComputeVectorParam(data.shader, Uniforms.TexelSize, TextureHelper.GetTextureTexelSize((int)xessResolution.currentWidth, (int)xessResolution.currentHeight));
            data.kernels.CopyInput.SetComputeTextureParam(cmdBuffer, Uniforms.InputColor, colorRenderTexture.RenderTargetID);
            data.kernels.CopyInput.SetComputeTextureParam(cmdBuffer, Uniforms.OutputColor, streamlineTextures.colorIn.rt);
            data.kernels.CopyInput.SetComputeTextureParam(cmdBuffer, Uniforms.InputMotionVectors, motionVectors.RenderTargetID);
            data.kernels.CopyInput.SetComputeTextureParam(cmdBuffer, Uniforms.OutputMotionVectors, streamlineTextures.mvec.rt);
            data.kernels.CopyInput.SetComputeTextureParam(cmdBuffer, Uniforms.InputDepth, depthRenderTexture.RenderTargetID);
            data.kernels.CopyInput.SetComputeTextureParam(cmdBuffer, Uniforms.OutputDepth, streamlineTextures.depth.rt);
            // CopyInput runs over currentWidth × currentHeight, as reported by the plugin, rather
            // than over the color input's descriptor size.
            data.kernels.CopyInput.CeilDispatch(cmdBuffer, (int)xessResolution.currentWidth, (int)xessResolution.currentHeight, 1);
            // Execute is recorded after the copies, so the plugin reads this frame's inputs.
            XESSPlugin.Execute(cmdBuffer, viewportID);
            // The result copies the color input's descriptor but takes the output size, turns off
            // dynamic scaling and allows random writes, since CopyOutput writes it from a compute
            // kernel.
            var desc = colorRenderTexture.Descriptor;
            desc.width = (int)xessResolution.outputWidth;
            desc.height = (int)xessResolution.outputHeight;
            desc.useDynamicScale = false;
            desc.enableRandomWrite = true;
            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, _Identifier, Uniforms.XESSResult, desc, false, FilterMode.Trilinear);
            // When the graphics formats are equal, a region copy of outputWidth × outputHeight is
            // enough; otherwise CopyOutput reads the plugin output and writes it in the result's
            // format.
            if (desc.graphicsFormat == streamlineTextures.colorOut.rt.graphicsFormat) {
                cmdBuffer.CopyTexture(streamlineTextures.colorOut.rt, 0, 0, 0, 0, (int)xessResolution.outputWidth, (int)xessResolution.outputHeight, Uniforms.XESSResult, 0, 0, 0, 0);
            } else {
                cmdBuffer.SetComputeVectorParam(data.shader, Uniforms.TexelSize, TextureHelper.GetTextureTexelSize((int)xessResolution.outputWidth, (int)xessResolution.outputHeight));
                data.kernels.CopyOutput.SetComputeTextureParam(cmdBuffer, Uniforms.InputColor, streamlineTextures.colorOut.rt);
                data.kernels.CopyOutput.SetComputeTextureParam(cmdBuffer, Uniforms.OutputColor, Uniforms.XESSResult);
                data.kernels.CopyOutput.CeilDispatch(cmdBuffer, (int)xessResolution.outputWidth, (int)xessResolution.outputHeight, 1);
            }
            // The temporary _XESSResult is not released here; it is handed back as the result.
            aaColorRenderTexture = new RenderTextureData(Uniforms.XESSResult, desc, false);
            cmdBuffer.EndSample("XeSS");
        } else {
            // Without a viewport nothing beyond the checks was recorded, and bypass marks that no
            // result exists even though the call returns true.
            bypass = true;
        }
        return true;
    }
}
}
