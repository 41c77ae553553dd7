// Stand-in for the Unity engine (UnityEngine.Rendering enums and flags): not the engine; the values the game names.
using System;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    /// <summary>
    /// Unity also defines GreaterEqual as 7. The stub leaves that number unnamed, so a cast of 7
    /// gives no named member here.
    /// </summary>
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, Always = 8 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum StencilOp { Keep = 0, Zero = 1, Replace = 2, Invert = 5 }
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }
    public enum VertexAttribute { Position = 0, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }
    public enum VertexAttributeFormat { Float32 = 0, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    [Flags] public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }
    public enum RenderBufferLoadAction { Load = 0, Clear = 1, DontCare = 2 }
    public enum RenderBufferStoreAction { Store = 0, Resolve = 1, StoreAndResolve = 2, DontCare = 3 }
    public enum BuiltinRenderTextureType
    {
        PropertyName = -4,
        BufferPtr = -3,
        RenderTexture = -2,
        BindableTexture = -1,
        None = 0,
        CameraTarget = 2,
        Depth = 3,
        Reflections = 14,
        MotionVectors = 15,
}
    public enum GraphicsDeviceType
    {
        Null = 4,
        XboxOne = 14,
        Direct3D12 = 18,
        Switch = 19,
        Vulkan = 21,
        GameCoreXboxOne = 24,
        GameCoreXboxSeries = 25,
        PlayStation5 = 26,
        Switch2 = 29,
}
    [Flags] public enum CommandBufferExecutionFlags { None = 0, AsyncCompute = 2 }
    [Flags] public enum SynchronisationStageFlags { PixelProcessing = 2, AllGPUOperations = 7 }
    public enum SynchronisationStage { PixelProcessing = 1 }
    public enum GraphicsFenceType { AsyncQueueSynchronisation = 0 }
    public enum ComputeQueueType { Default = 0, Background = 1 }
    public enum SinglePassStereoMode { None = 0, SideBySide, Instancing, Multiview }
    public enum ShadowSamplingMode { None = 2 }
    [Flags] public enum PerObjectData
    {
        None = 0,
        LightProbe = 1,
        ReflectionProbes = 2,
        Lightmaps = 8,
        LightData = 16,
        MotionVectors = 32,
        LightIndices = 64,
        ReflectionProbeData = 128,
        ShadowMask = 1024,
}
    [Flags] public enum SortingCriteria
    {
        None = 0,
        RenderQueue = 2,
        BackToFront = 4,
        OptimizeStateChanges = 16,
        CanvasOrder = 32,
        /// <summary>
        /// CommonOpaque and CommonTransparent keep Unity's combined numbers. Those include bits 1
        /// and 8, which no member here names, so testing only against the listed flags does not
        /// cover the whole value.
        /// </summary>
        CommonOpaque = 59,
        CommonTransparent = 23,
}
    /// <summary>
    /// Everything is 15, as in Unity, where bit 2 is named Raster. That bit has no member here.
    /// </summary>
    [Flags] public enum RenderStateMask { Nothing = 0, Blend = 1, Depth = 4, Stencil = 8, Everything = 15 }
    [Flags] public enum RTClearFlags { None = 0, Color = 1, Depth = 2, Stencil = 4, DepthStencil = 6, All = 7 }
    public enum CameraEvent { BeforeDepthTexture = 0, AfterDepthTexture, BeforeDepthNormalsTexture, AfterDepthNormalsTexture, BeforeGBuffer, AfterGBuffer, BeforeLighting, AfterLighting, BeforeFinalPass, AfterFinalPass, BeforeForwardOpaque, AfterForwardOpaque, BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeSkybox, AfterSkybox, BeforeForwardAlpha, AfterForwardAlpha, BeforeImageEffects, AfterImageEffects, AfterEverything }
    public enum ReflectionProbeRefreshMode { OnAwake = 0, EveryFrame = 1 }
    public enum ReflectionProbeTimeSlicingMode { IndividualFaces = 1 }
    public enum LightShadowResolution { FromQualitySettings = -1, Low = 0, Medium = 1, High = 2, VeryHigh = 3 }
    public enum ComputeBufferMode { Immutable = 0, Dynamic = 1 }
    public enum BatchCullingProjectionType { Unknown = 0, Perspective = 1, Orthographic = 2 }
    public enum GizmoSubset { PreImageEffects = 0 }
    public enum RenderTextureSubElement { Color = 0, Depth = 1, Stencil = 2, Default = 3 }
    public enum RayTracingMode { Off = 0, Static = 1, DynamicTransform = 2 }
    [Flags] public enum RayTracingSubMeshFlags { Disabled = 0, Enabled = 1, ClosestHitOnly = 2 }
    [Flags] public enum RayTracingAccelerationStructureBuildFlags { None = 0, PreferFastTrace = 1, PreferFastBuild = 2, MinimizeMemory = 4 }
    [Flags] public enum RayTracingInstanceCullingFlags { None = 0, EnableSphereCulling = 1, IgnoreReflectionProbes = 16 }
    [Flags] public enum CullingOptions { None = 0, OcclusionCull = 2, NeedsLighting = 4, NeedsReflectionProbes = 8, Stereo = 16, ShadowCasters = 64, DisableCulling = 128 }
}

namespace UnityEngine
{
    // The game names it both as UnityEngine.ShadowObjectsFilter and unqualified next to UnityEngine.Rendering.
    public enum ShadowObjectsFilter { AllObjects = 0, DynamicOnly = 1, StaticOnly = 2, RenderersOnly = 3 }
}
