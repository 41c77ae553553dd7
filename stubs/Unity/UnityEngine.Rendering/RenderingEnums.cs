// Stand-in for the Unity engine (UnityEngine.Rendering enums and flags): not the engine; the values the game names.
using System;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum BlendOp { Add = 0, Subtract = 1, ReverseSubtract = 2, Min = 3, Max = 4 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum StencilOp { Keep = 0, Zero = 1, Replace = 2, IncrementSaturate = 3, DecrementSaturate = 4, Invert = 5, IncrementWrap = 6, DecrementWrap = 7 }
    [Flags] public enum ColorWriteMask { Alpha = 1, Blue = 2, Green = 4, Red = 8, All = 15 }
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }
    public enum VertexAttribute { Position = 0, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }
    public enum VertexAttributeFormat { Float32 = 0, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    [Flags] public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }
    public enum RenderBufferLoadAction { Load = 0, Clear = 1, DontCare = 2 }
    public enum RenderBufferStoreAction { Store = 0, Resolve = 1, StoreAndResolve = 2, DontCare = 3 }
    public enum BuiltinRenderTextureType
    {
        PropertyName = -4, BufferPtr = -3, RenderTexture = -2, BindableTexture = -1, None = 0, CurrentActive = 1, CameraTarget = 2,
        Depth = 3, DepthNormals = 4, ResolvedDepth = 5, PrepassNormalsSpec = 7, PrepassLight = 8, PrepassLightSpec = 9,
        GBuffer0 = 10, GBuffer1 = 11, GBuffer2 = 12, GBuffer3 = 13, Reflections = 14, MotionVectors = 15,
    }
    public enum GraphicsDeviceType
    {
        Direct3D11 = 2, Null = 4, OpenGLES2 = 8, OpenGLES3 = 11, PlayStation4 = 13, XboxOne = 14, Metal = 16, OpenGLCore = 17,
        Direct3D12 = 18, Switch = 19, Vulkan = 21, XboxOneD3D12 = 22, GameCoreXboxOne = 24, GameCoreXboxSeries = 25, PlayStation5 = 26, PlayStation5NGGC = 27, WebGPU = 28, Switch2 = 29,
    }
    [Flags] public enum CommandBufferExecutionFlags { None = 0, AsyncCompute = 2 }
    [Flags] public enum SynchronisationStageFlags { VertexProcessing = 1, PixelProcessing = 2, ComputeProcessing = 4, AllGPUOperations = 7 }
    public enum SynchronisationStage { VertexProcessing = 0, PixelProcessing = 1 }
    public enum GraphicsFenceType { AsyncQueueSynchronisation = 0, CPUSynchronisation = 1 }
    public enum ComputeQueueType { Default = 0, Background = 1, Urgent = 2 }
    public enum SinglePassStereoMode { None = 0, SideBySide, Instancing, Multiview }
    public enum ShadowSamplingMode { CompareDepths = 0, RawDepth = 1, None = 2 }
    [Flags] public enum PerObjectData
    {
        None = 0, LightProbe = 1, ReflectionProbes = 2, LightProbeProxyVolume = 4, Lightmaps = 8, LightData = 16, MotionVectors = 32,
        LightIndices = 64, ReflectionProbeData = 128, OcclusionProbe = 256, OcclusionProbeProxyVolume = 512, ShadowMask = 1024,
    }
    [Flags] public enum SortingCriteria
    {
        None = 0, SortingLayer = 1, RenderQueue = 2, BackToFront = 4, QuantizedFrontToBack = 8, OptimizeStateChanges = 16,
        CanvasOrder = 32, RendererPriority = 64, CommonOpaque = 59, CommonTransparent = 23,
    }
    [Flags] public enum RenderStateMask { Nothing = 0, Blend = 1, Raster = 2, Depth = 4, Stencil = 8, Everything = 15 }
    [Flags] public enum RTClearFlags { None = 0, Color = 1, Depth = 2, Stencil = 4, DepthStencil = 6, ColorDepth = 3, ColorStencil = 5, All = 7 }
    public enum CameraEvent { BeforeDepthTexture = 0, AfterDepthTexture, BeforeDepthNormalsTexture, AfterDepthNormalsTexture, BeforeGBuffer, AfterGBuffer, BeforeLighting, AfterLighting, BeforeFinalPass, AfterFinalPass, BeforeForwardOpaque, AfterForwardOpaque, BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeSkybox, AfterSkybox, BeforeForwardAlpha, AfterForwardAlpha, BeforeImageEffects, AfterImageEffects, AfterEverything }
    public enum OpaqueSortMode { Default = 0, FrontToBack = 1, NoDistanceSort = 2 }
    public enum ReflectionProbeMode { Baked = 0, Realtime = 1, Custom = 2 }
    public enum ReflectionProbeRefreshMode { OnAwake = 0, EveryFrame = 1, ViaScripting = 2 }
    public enum ReflectionProbeClearFlags { Skybox = 1, SolidColor = 2 }
    public enum ReflectionProbeTimeSlicingMode { AllFacesAtOnce = 0, IndividualFaces = 1, NoTimeSlicing = 2 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum DefaultReflectionMode { Skybox = 0, Custom = 1 }
    public enum LightShadowResolution { FromQualitySettings = -1, Low = 0, Medium = 1, High = 2, VeryHigh = 3 }
    public enum ComputeBufferMode { Immutable = 0, Dynamic = 1, Circular = 2, StreamOut = 3, SubUpdates = 4 }
    public enum BatchCullingProjectionType { Unknown = 0, Perspective = 1, Orthographic = 2 }
    public enum BatchCullingViewType { Unknown = 0, Camera = 1, Light = 2, Picking = 3, SelectionOutline = 4, Filtering = 5 }
    public enum CameraHDRMode { Default = 0, R16G16B16A16 = 1, R11G11B10 = 2 }
    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4, Int = 5 }
    public enum GizmoSubset { PreImageEffects = 0, PostImageEffects = 1 }
    public enum RenderTextureSubElement { Color = 0, Depth = 1, Stencil = 2, Default = 3 }
    public enum RayTracingMode { Off = 0, Static = 1, DynamicTransform = 2, DynamicGeometry = 3 }
    [Flags] public enum RayTracingSubMeshFlags { Disabled = 0, Enabled = 1, ClosestHitOnly = 2, UniqueAnyHitCalls = 4 }
    [Flags] public enum RayTracingAccelerationStructureBuildFlags { None = 0, PreferFastTrace = 1, PreferFastBuild = 2, MinimizeMemory = 4 }
    [Flags] public enum RayTracingInstanceCullingFlags { None = 0, EnableSphereCulling = 1, EnablePlaneCulling = 2, EnableLODCulling = 4, ComputeMaterialsCRC = 8, IgnoreReflectionProbes = 16 }
    [Flags] public enum CullingOptions { None = 0, ForceEvenIfCameraIsNotActive = 1, OcclusionCull = 2, NeedsLighting = 4, NeedsReflectionProbes = 8, Stereo = 16, DisablePerObjectCulling = 32, ShadowCasters = 64, DisableCulling = 128 }
    [Flags] public enum RenderingLayerMaskEnum { Nothing = 0 }
}

namespace UnityEngine
{
    // The game names it both as UnityEngine.ShadowObjectsFilter and unqualified next to UnityEngine.Rendering.
    public enum ShadowObjectsFilter { AllObjects = 0, DynamicOnly = 1, StaticOnly = 2, RenderersOnly = 3 }
}
