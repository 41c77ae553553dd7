/*
 * Records a temporal anti-aliasing pass into a command buffer. Create builds a material and three
 * quality keywords from a shader. ExecuteInternal first checks that depth and motion vectors match
 * the color input. It then draws one full-screen pass into a color target and a depth target at
 * once, and copies both into the camera's history textures, whose previous textures are what the
 * draw samples. The tuning constants and a history-validity flag reach the shader as packed
 * vectors, and Destroy releases the material. Create must succeed before ExecuteInternal, which
 * otherwise returns false without recording anything.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.AntiAliasing {

public static class TAA {
    /// <summary>
    /// Tag passed to RenderTextureAllocator with each temporary target this class allocates or
    /// releases.
    /// </summary>
    private static readonly string _Identifier = "TAA";

    /// <summary>
    /// These tuning values are not used on the CPU side; ExecuteInternal packs them into
    /// _TAAParams2 and _TAAParams3, so changing them only changes what the shader receives.
    /// </summary>
    private const float _MinFeedback = 0.06f;
    private const float _MaxFeedback = 1.0f;
    private const float _DisocclusionThreshold = 0.12f;
    /// <summary>
    /// Equals 0.03125 and is sent as the x component of _TAAParams3.
    /// </summary>
    private const float _MotionResponseScale = 1.0f / 32.0f;
    private const float _MotionGateSlope = 0.5f;
    private const float _VarianceGamma = 1.25f;

    /// <summary>
    /// A two-slot array reused by every call to hold the color and depth result targets for the
    /// multiple-render-target bind, so no array is allocated per call.
    /// </summary>
    private static readonly RenderTargetIdentifier[] _MrtCache = new RenderTargetIdentifier[2];

    #region Uniforms
    /// <summary>
    /// Shader property IDs are resolved once, when this nested class is first used, and then reused
    /// for binding textures, vectors and temporary targets.
    /// </summary>
    private static class Uniforms {
        public static readonly int CurrentTexProperty = Shader.PropertyToID("_CurrentTex");
        public static readonly int HistoryTexProperty = Shader.PropertyToID("_HistoryTex");
        public static readonly int HistoryTexTexelSizeProperty = Shader.PropertyToID("_HistoryTex_TexelSize");
        public static readonly int HistoryDepthTexProperty = Shader.PropertyToID("_HistoryDepthTex");
        public static readonly int ReactiveTexProperty = Shader.PropertyToID("_TAAReactiveTex");
        public static readonly int MotionRenderTargetProperty = Shader.PropertyToID("_MotionBuffer");
        public static readonly int DepthTexProperty = Shader.PropertyToID("_DepthTex");
        public static readonly int TAAResultProperty = Shader.PropertyToID("_TAAResult");
        public static readonly int TAAResultDepthProperty = Shader.PropertyToID("_TAAResultDepth");
        public static readonly int TAAParamsProperty = Shader.PropertyToID("_TAAParams");
        public static readonly int TAAParams2Property = Shader.PropertyToID("_TAAParams2");
        public static readonly int TAAParams3Property = Shader.PropertyToID("_TAAParams3");
    }
    #endregion

    #region Keywords
    /// <summary>
    /// Names of the shader's quality variants; Create turns each one into a LocalKeyword bound to
    /// the shader.
    /// </summary>
    private static class Keywords {
        public static readonly string TAAQualityHigh = "TAA_QUALITY_HIGH";
        public static readonly string TAAQualityMedium = "TAA_QUALITY_MEDIUM";
        public static readonly string TAAQualityLow = "TAA_QUALITY_LOW";
    }
    #endregion

    #region Passes
    private static class Passes {
        /// <summary>
        /// This field has no initializer, so it holds the default 0 and the draw uses the
        /// material's first pass.
        /// </summary>
        public static readonly int TAA;
    }
    #endregion

    #region Data
    /// <summary>
    /// Only the shader is serialized; the material and keywords are rebuilt by Create and hold
    /// nothing usable until it runs.
    /// </summary>
    [System.Serializable]
    public struct Data {
        public Shader shader;
        [System.NonSerialized]
        public Material material;

        [System.NonSerialized]
        public LocalKeywords localKeywords;
    }

    public struct LocalKeywords {
        public LocalKeyword qualityHigh;
        public LocalKeyword qualityMedium;
        public LocalKeyword qualityLow;
    }
    #endregion

    /// <summary>
    /// Validity rests on the material alone, which Create sets only when a shader is assigned.
    /// </summary>
    public static bool IsValid(in Data data) => data.material != null;

    /// <summary>
    /// Returns false and leaves the material null when no shader is assigned, so IsValid stays
    /// false and ExecuteInternal refuses to run.
    /// </summary>
    public static bool Create(ref Data data) {
        if (data.shader == null) {
            return false;
        }

        data.material = new Material(data.shader);
        // The keyword handles are looked up by name on the shader and are switched on or off per
        // draw in ExecuteInternal.
        data.localKeywords = new LocalKeywords {
            qualityHigh = new LocalKeyword(data.shader, Keywords.TAAQualityHigh),
            qualityMedium = new LocalKeyword(data.shader, Keywords.TAAQualityMedium),
            qualityLow = new LocalKeyword(data.shader, Keywords.TAAQualityLow),
        };
        return true;
    }

    /// <summary>
    /// The Material object created in Create is destroyed here and the reference cleared.
    /// </summary>
    public static void Destroy(ref Data data) {
        GraphicsHelper.DisposeMaterial(ref data.material);
    }

    /// <summary>
    /// width and height give the size of the result and of its history, while the inputs carry
    /// their own sizes in their descriptors. Returns false, with aaColorRenderTexture left invalid,
    /// when Create has not run or the inputs disagree. Returns true once the pass is recorded, with
    /// aaColorRenderTexture naming the color result.
    /// </summary>
    public static bool ExecuteInternal(int width, int height, in Data data, AntiAliasingQuality.TAAQualityMode quality, 
        ref GraphicsModuleParams moduleParams, CommandBuffer cmdBuffer, 
        RenderTextureData colorRenderTexture, RenderTextureData depthRenderTexture,
        RenderTextureData motionVectors, out RenderTextureData aaColorRenderTexture) {
        aaColorRenderTexture = RenderTextureData.Invalid;
        if (!IsValid(in data)) {
            return false;
        }
        // Depth and motion vectors must match the color input in width, height and dynamic-scale
        // flag. Any mismatch rejects the frame before a sample or target is opened, so no
        // BeginSample is left unbalanced.
        if (!depthRenderTexture.IsValid || depthRenderTexture.Descriptor.useDynamicScale != colorRenderTexture.Descriptor.useDynamicScale ||
            depthRenderTexture.Descriptor.width != colorRenderTexture.Descriptor.width ||
            depthRenderTexture.Descriptor.height != colorRenderTexture.Descriptor.height ||
            !motionVectors.IsValid || motionVectors.Descriptor.useDynamicScale != colorRenderTexture.Descriptor.useDynamicScale ||
            motionVectors.Descriptor.width != colorRenderTexture.Descriptor.width ||
            motionVectors.Descriptor.height != colorRenderTexture.Descriptor.height) {
            return false;
        }
        cmdBuffer.BeginSample("Temporal Anti Aliasing");
        var colorFormat = colorRenderTexture.Descriptor.colorFormat;
        // Both results are addressed by property ID with depth slice -1, so every slice of an XR
        // array target is bound.
        var taaTarget = new RenderTargetIdentifier(Uniforms.TAAResultProperty, 0, CubemapFace.Unknown, -1);
        var taaDepthTarget = new RenderTargetIdentifier(Uniforms.TAAResultDepthProperty, 0, CubemapFace.Unknown, -1);
        // A plain 2D descriptor at the result size. It sizes the history texture and gives the
        // result's dynamic-resolution size, while mainDesc below adds the XR layout for the actual
        // target.
        var resultDesc = new RenderTextureDescriptor(width, height, colorFormat);
        var historyTex = moduleParams.srpCamera.UpdateHistoryTexture(DrasarioSRPCamera.HistoryTexture.AntiAliasing, resultDesc, out var historyState);
        // A history state of 0 marks the history as unusable, and is forwarded to the shader as
        // _TAAParams2.x = 1.
        bool historyInvalid = historyState == 0;
        // Depth history is single-channel half float, matching the depth result written by the
        // same draw.
        var depthDesc = new RenderTextureDescriptor(width, height, RenderTextureFormat.RHalf) {
            graphicsFormat = UnityEngine.Experimental.Rendering.GraphicsFormat.R16_SFloat,
        };
        var historyDepth = moduleParams.srpCamera.UpdateHistoryTexture(DrasarioSRPCamera.HistoryTexture.AntiAliasingDepth, depthDesc);
        moduleParams.srpCamera.EnableFeature(DrasarioSRPCamera.FeatureFlags.TemporalAntiAliasing);
        // In XR the target copies its dimension, slice count and VR usage from the XR pass;
        // otherwise it is a single 2D texture.
        var mainDesc = new RenderTextureDescriptor(width, height, colorFormat) {
            dimension = moduleParams.xrPass.enabled ? moduleParams.xrPass.renderTargetDesc.dimension : TextureDimension.Tex2D,
            volumeDepth = moduleParams.xrPass.enabled ? moduleParams.xrPass.renderTargetDesc.volumeDepth : 1,
            vrUsage = moduleParams.xrPass.enabled ? moduleParams.xrPass.renderTargetDesc.vrUsage : VRTextureUsage.None,
        };
        RenderTextureAllocator.GetTemporaryRT(cmdBuffer, _Identifier, Uniforms.TAAResultProperty, mainDesc, false, FilterMode.Trilinear);
        var depthOut = new RenderTextureDescriptor(width, height, RenderTextureFormat.RHalf, 0) {
            graphicsFormat = UnityEngine.Experimental.Rendering.GraphicsFormat.R16_SFloat,
            dimension = moduleParams.xrPass.enabled ? moduleParams.xrPass.renderTargetDesc.dimension : TextureDimension.Tex2D,
            volumeDepth = moduleParams.xrPass.enabled ? moduleParams.xrPass.renderTargetDesc.volumeDepth : 1,
            vrUsage = moduleParams.xrPass.enabled ? moduleParams.xrPass.renderTargetDesc.vrUsage : VRTextureUsage.None,
        };
        RenderTextureAllocator.GetTemporaryRT(cmdBuffer, _Identifier, Uniforms.TAAResultDepthProperty, depthOut, false, FilterMode.Trilinear);
        // Each quality keyword is set on or off explicitly, so switching quality between frames
        // clears the variant that was active before.
        cmdBuffer.SetKeyword(data.material, in data.localKeywords.qualityHigh, quality == AntiAliasingQuality.TAAQualityMode.High);
        cmdBuffer.SetKeyword(data.material, in data.localKeywords.qualityMedium, quality == AntiAliasingQuality.TAAQualityMode.Medium);
        cmdBuffer.SetKeyword(data.material, in data.localKeywords.qualityLow, quality == AntiAliasingQuality.TAAQualityMode.Low);
        cmdBuffer.BeginSample("Compute TAA");
        _MrtCache[0] = taaTarget;
        _MrtCache[1] = taaDepthTarget;
        // Color and depth results are bound as two render targets with no depth buffer, so the
        // single draw writes both.
        cmdBuffer.SetRenderTarget(_MrtCache, BuiltinRenderTextureType.None);
        cmdBuffer.SetGlobalTexture(Uniforms.HistoryTexProperty, new RenderTargetIdentifier(historyTex.previous, 0, CubemapFace.Unknown, -1));
        cmdBuffer.SetGlobalTexture(Uniforms.HistoryDepthTexProperty, new RenderTargetIdentifier(historyDepth.previous, 0, CubemapFace.Unknown, -1));
        cmdBuffer.SetGlobalTexture(Uniforms.MotionRenderTargetProperty, motionVectors.RenderTargetID);
        cmdBuffer.SetGlobalTexture(Uniforms.DepthTexProperty, depthRenderTexture.RenderTargetID);
        cmdBuffer.SetGlobalTexture(Uniforms.CurrentTexProperty, colorRenderTexture.RenderTargetID);
        // The reactive input is always bound to the built-in black texture.
        cmdBuffer.SetGlobalTexture(Uniforms.ReactiveTexProperty, Texture2D.blackTexture);
        // The history texel size is derived from width and height, the same size the history was
        // requested with.
        cmdBuffer.SetGlobalVector(Uniforms.HistoryTexTexelSizeProperty, TextureHelper.GetTextureTexelSize(width, height));
        var colorDrsSize = DynamicResolutionScaler.GetDRSSize(colorRenderTexture.Descriptor);
        var resultDrsSize = DynamicResolutionScaler.GetDRSSize(resultDesc);
        // _TAAParams holds the dynamic-resolution size of the color input in xy and of the result
        // in zw.
        cmdBuffer.SetGlobalVector(Uniforms.TAAParamsProperty, new Vector4(colorDrsSize.x, colorDrsSize.y, resultDrsSize.x, resultDrsSize.y));
        // _TAAParams2 = (history-invalid flag, min feedback, max feedback, disocclusion
        // threshold); on a call with historyState 0 it becomes (1, 0.06, 1, 0.12).
        cmdBuffer.SetGlobalVector(Uniforms.TAAParams2Property, new Vector4(historyInvalid ? 1.0f : 0.0f, _MinFeedback, _MaxFeedback, _DisocclusionThreshold));
        // _TAAParams3 = (0.03125, 0.5, 1.25, 0); its w component is always 0.
        cmdBuffer.SetGlobalVector(Uniforms.TAAParams3Property, new Vector4(_MotionResponseScale, _MotionGateSlope, _VarianceGamma, 0.0f));
        // One full-screen draw using the blit mesh with the identity matrix, submesh 0 and pass
        // Passes.TAA.
        cmdBuffer.DrawMesh(GraphicsHelper.GetBlitMesh(true), Matrix4x4.identity, data.material, 0, Passes.TAA);
        cmdBuffer.EndSample("Compute TAA");
        cmdBuffer.BeginSample("Copy to history");
        // The copies follow the draw so the history receives this frame's finished result rather
        // than an unwritten target.
        moduleParams.srpCamera.CopyHistoryTexture(cmdBuffer, taaTarget, historyTex);
        moduleParams.srpCamera.CopyHistoryTexture(cmdBuffer, taaDepthTarget, historyDepth);
        cmdBuffer.EndSample("Copy to history");
        // Only the depth result is released; the color result stays allocated because it is
        // returned as aaColorRenderTexture.
        RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, _Identifier, Uniforms.TAAResultDepthProperty);
        aaColorRenderTexture = new RenderTextureData(Uniforms.TAAResultProperty, mainDesc, false);
        cmdBuffer.EndSample("Temporal Anti Aliasing");
        return true;
    }
}
}
