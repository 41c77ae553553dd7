// Stand-in for the Unity engine (UnityEngine.Rendering.ScriptableRenderContext, culling and renderer lists): not the
// engine; submitting draws nothing, culling finds no visible renderer, lights or probes.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.Rendering.RendererUtils;

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext : IEquatable<ScriptableRenderContext>
    {
        public void ExecuteCommandBuffer(CommandBuffer commandBuffer) { }
        public void ExecuteCommandBufferAsync(CommandBuffer commandBuffer, ComputeQueueType queueType) { }
        public void Submit() { }
        public CullingResults Cull(ref ScriptableCullingParameters parameters) => new CullingResults();
        public void SetupCameraProperties(Camera camera, bool stereoSetup = false) { }
        public void SetupCameraProperties(Camera camera, bool stereoSetup, int eye) { }
        public void DrawGizmos(Camera camera, GizmoSubset gizmoSubset) { }
        public void DrawUIOverlay(Camera camera) { }
        public void DrawShadows(ref ShadowDrawingSettings settings) { }
        /// <summary>
        /// Every renderer list is the default value, whose isValid is false, and its status always
        /// reads empty. Code that skips invalid lists therefore draws nothing.
        /// </summary>
        public RendererList CreateRendererList(RendererListDesc desc) => RendererList.nullRendererList;
        public RendererList CreateRendererList(ref RendererListParams param) => RendererList.nullRendererList;
        public RendererList CreateSkyboxRendererList(Camera camera) => RendererList.nullRendererList;
        public RendererList CreateSkyboxRendererList(Camera camera, Matrix4x4 projectionMatrix, Matrix4x4 viewMatrix) => RendererList.nullRendererList;
        public RendererList CreateSkyboxRendererList(Camera camera, Matrix4x4 projectionMatrixL, Matrix4x4 viewMatrixL, Matrix4x4 projectionMatrixR, Matrix4x4 viewMatrixR) => RendererList.nullRendererList;
        public RendererList CreateShadowRendererList(ref ShadowDrawingSettings settings) => RendererList.nullRendererList;
        public RendererList CreateUIOverlayRendererList(Camera camera) => RendererList.nullRendererList;
        public RendererList CreateUIOverlayRendererList(Camera camera, UISubset uiSubset) => RendererList.nullRendererList;
        public void PrepareRendererListsAsync(List<RendererList> rendererLists) { }
        public RendererListStatus QueryRendererListStatus(RendererList rendererList) => RendererListStatus.kRendererListEmpty;
        public void BeginRenderPass(int width, int height, int samples, NativeArray<AttachmentDescriptor> attachments, int depthAttachmentIndex = -1) { }
        public void BeginRenderPass(int width, int height, int volumeDepth, int samples, NativeArray<AttachmentDescriptor> attachments, int depthAttachmentIndex = -1) { }
        public void BeginSubPass(NativeArray<int> colors, bool isDepthReadOnly = false) { }
        public void BeginSubPass(NativeArray<int> colors, NativeArray<int> inputs, bool isDepthReadOnly = false) { }
        public void BeginSubPass(NativeArray<int> colors, NativeArray<int> inputs, bool isDepthReadOnly, bool isStencilReadOnly) { }
        public void EndSubPass() { }
        public void EndRenderPass() { }
        /// <summary>
        /// All contexts compare equal and hash to 0, unlike Unity, which compares the underlying
        /// native pointer.
        /// </summary>
        public bool Equals(ScriptableRenderContext other) => true;
        public override bool Equals(object obj) => obj is ScriptableRenderContext;
        public override int GetHashCode() => 0;
        public static bool operator ==(ScriptableRenderContext a, ScriptableRenderContext b) => true;
        public static bool operator !=(ScriptableRenderContext a, ScriptableRenderContext b) => false;
    }

    [Flags] public enum UISubset { LowLevel = 2, All = -1 }

    public enum RendererListStatus { kRendererListProcessing = -1, kRendererListEmpty = 0, kRendererListPopulated = 1 }

    public struct RendererList
    {
        public static readonly RendererList nullRendererList = default;
        public bool isValid => false;
    }

    public struct CullingResults : IEquatable<CullingResults>
    {
        /// <summary>
        /// Each read allocates a new empty Temp array rather than giving Unity's view of the culled
        /// lights.
        /// </summary>
        public NativeArray<VisibleLight> visibleLights => new NativeArray<VisibleLight>(0, Allocator.Temp);
        public NativeArray<int> GetLightIndexMap(Allocator allocator) => new NativeArray<int>(0, allocator);
        public void SetLightIndexMap(NativeArray<int> lightIndexMap) { }
        public bool GetShadowCasterBounds(int lightIndex, out Bounds outBounds) { outBounds = default; return false; }
        /// <summary>
        /// Both shadow setups return false with identity matrices and a default split, so callers
        /// that check the result skip the light.
        /// </summary>
        public bool ComputeDirectionalShadowMatricesAndCullingPrimitives(int activeLightIndex, int splitIndex, int splitCount, Vector3 splitRatio, int shadowResolution, float shadowNearPlaneOffset, out Matrix4x4 viewMatrix, out Matrix4x4 projMatrix, out ShadowSplitData shadowSplitData)
        { viewMatrix = Matrix4x4.identity; projMatrix = Matrix4x4.identity; shadowSplitData = default; return false; }
        public bool ComputeSpotShadowMatricesAndCullingPrimitives(int activeLightIndex, out Matrix4x4 viewMatrix, out Matrix4x4 projMatrix, out ShadowSplitData shadowSplitData)
        { viewMatrix = Matrix4x4.identity; projMatrix = Matrix4x4.identity; shadowSplitData = default; return false; }
        /// <summary>
        /// All culling results compare equal, since the struct holds no data.
        /// </summary>
        public bool Equals(CullingResults other) => true;
        public override bool Equals(object obj) => obj is CullingResults;
        public override int GetHashCode() => 0;
    }

    public struct VisibleLight : IEquatable<VisibleLight>
    {
        public Light light { get; set; }
        public LightType lightType { get; set; }
        public Color finalColor { get; set; }
        public Rect screenRect { get; set; }
        public Matrix4x4 localToWorldMatrix { get; set; }
        public float range { get; set; }
        public float spotAngle { get; set; }
        public VisibleLightFlags flags { get; set; }
        public bool Equals(VisibleLight other) => light == other.light && localToWorldMatrix == other.localToWorldMatrix;
        public override bool Equals(object obj) => obj is VisibleLight v && Equals(v);
        public override int GetHashCode() => light == null ? 0 : light.GetHashCode();
    }

    [Flags] public enum VisibleLightFlags { None = 0 }

    public struct ScriptableCullingParameters
    {
        public int cullingPlaneCount { get; set; }
        Plane[] m_Planes;
        public Plane GetCullingPlane(int index) => m_Planes == null ? default : m_Planes[index];
        public void SetCullingPlane(int index, Plane plane) { m_Planes ??= new Plane[10]; m_Planes[index] = plane; }
        public CullingOptions cullingOptions { get; set; }
        public int cullingMask { get; set; }
        public float shadowDistance { get; set; }
        public bool isOrthographic { get; set; }
        public float lodBias { get; set; }
        public int maximumLODLevel { get; set; }
        public Matrix4x4 cullingMatrix { get; set; }
        public Vector3 origin { get; set; }
        float[] m_LayerCullDistances;
    }

    public struct DrawingSettings
    {
        public const int maxShaderPasses = 16;
        ShaderTagId[] m_Passes;
        public DrawingSettings(ShaderTagId shaderPassName, SortingSettings sortingSettings) { this = default; this.sortingSettings = sortingSettings; SetShaderPassName(0, shaderPassName); enableInstancing = true; }
        public SortingSettings sortingSettings { get; set; }
        public bool enableDynamicBatching { get; set; }
        public bool enableInstancing { get; set; }
        public int overrideMaterialPassIndex { get; set; }
        public void SetShaderPassName(int index, ShaderTagId shaderPassName) { m_Passes ??= new ShaderTagId[maxShaderPasses]; m_Passes[index] = shaderPassName; }
    }

    public struct SortingSettings
    {
        /// <summary>
        /// The camera is ignored, so the matrix and position stay default, unlike Unity, which
        /// takes them from the camera. Only criteria is set, to CommonOpaque.
        /// </summary>
        public SortingSettings(Camera camera) { this = default; criteria = SortingCriteria.CommonOpaque; }
        public Matrix4x4 worldToCameraMatrix { get; set; }
        public Vector3 cameraPosition { get; set; }
        public SortingCriteria criteria { get; set; }
    }

    public struct FilteringSettings
    {
        public FilteringSettings(RenderQueueRange? renderQueueRange = null, int layerMask = -1, uint renderingLayerMask = uint.MaxValue, int excludeMotionVectorObjects = 0)
        {
            this = default;
            this.renderQueueRange = renderQueueRange ?? RenderQueueRange.all;
            this.layerMask = layerMask; this.renderingLayerMask = renderingLayerMask;
            this.excludeMotionVectorObjects = excludeMotionVectorObjects != 0;
            sortingLayerRange = SortingLayerRange.all;
        }
        public RenderQueueRange renderQueueRange { get; set; }
        public int layerMask { get; set; }
        public uint renderingLayerMask { get; set; }
        public bool excludeMotionVectorObjects { get; set; }
        public SortingLayerRange sortingLayerRange { get; set; }
    }

    public struct SortingLayerRange
    {
        public SortingLayerRange(short lowerBound, short upperBound) { this.lowerBound = lowerBound; this.upperBound = upperBound; }
        public short lowerBound { get; set; }
        public short upperBound { get; set; }
        public static SortingLayerRange all => new SortingLayerRange(short.MinValue, short.MaxValue);
    }

    public struct ShadowDrawingSettings
    {
        public ShadowDrawingSettings(CullingResults cullingResults, int lightIndex) { this = default; this.cullingResults = cullingResults; this.lightIndex = lightIndex; }
        public ShadowDrawingSettings(CullingResults cullingResults, int lightIndex, BatchCullingProjectionType projectionType) : this(cullingResults, lightIndex) { this.projectionType = projectionType; }
        public CullingResults cullingResults { get; set; }
        public int lightIndex { get; set; }
        public bool useRenderingLayerMaskTest { get; set; }
        public ShadowSplitData splitData { get; set; }
        public ShadowObjectsFilter objectsFilter { get; set; }
        public BatchCullingProjectionType projectionType { get; set; }
    }

    public struct RendererListParams
    {
        public RendererListParams(CullingResults cullingResults, DrawingSettings drawSettings, FilteringSettings filteringSettings)
        { this = default; this.cullingResults = cullingResults; this.drawSettings = drawSettings; this.filteringSettings = filteringSettings; }
        public CullingResults cullingResults;
        public DrawingSettings drawSettings;
        public FilteringSettings filteringSettings;
        public ShaderTagId tagName;
    }
}
