// Stand-in for the Unity engine (UnityEngine.Rendering.RendererUtils): not the engine; descriptions of renderer lists,
// held as set; the lists they make draw nothing.
using UnityEngine.Rendering;

namespace UnityEngine.Rendering.RendererUtils
{
    /// <summary>
    /// Stores the settings as given, defaulting to every render queue, layer and rendering layer;
    /// IsValid checks only the camera.
    /// </summary>
    public struct RendererListDesc
    {
        public RendererListDesc(ShaderTagId passName, CullingResults cullingResult, Camera camera) : this(new[] { passName }, cullingResult, camera) { }
        public RendererListDesc(ShaderTagId[] passNames, CullingResults cullingResult, Camera camera)
        {
            this = default;
            this.passNames = passNames; this.cullingResult = cullingResult; this.camera = camera;
            renderQueueRange = RenderQueueRange.all; layerMask = -1; renderingLayerMask = uint.MaxValue; overrideMaterialPassIndex = 0;
        }
        public SortingCriteria sortingCriteria;
        public PerObjectData rendererConfiguration;
        public RenderQueueRange renderQueueRange;
        public RenderStateBlock? stateBlock;
        public bool excludeObjectMotionVectors;
        public int layerMask;
        public uint renderingLayerMask;
        public int overrideMaterialPassIndex;
        public CullingResults cullingResult { get; set; }
        public Camera camera { get; set; }
        public ShaderTagId passName { get; set; }
        public ShaderTagId[] passNames { get; set; }
        public bool IsValid() => camera != null;
    }
}
