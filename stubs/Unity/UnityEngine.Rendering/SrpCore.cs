// Stand-in for the Unity render pipeline core package (UnityEngine.Rendering: volumes, adaptive probe volumes, debug
// manager, dynamic resolution, XR passes, profiling samplers): not the package; the managers hold what they are given,
// no probe data is ever loaded, no XR device is connected, dynamic resolution stays at full scale.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    // ---- volumes ----
    [Serializable]
    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
        public string displayName { get; protected set; } = "";
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        public bool TryGet<T>(out T component) where T : VolumeComponent => TryGet(typeof(T), out component);
        public bool TryGet<T>(Type type, out T component) where T : VolumeComponent
        {
            foreach (VolumeComponent c in components)
                if (c != null && c.GetType() == type) { component = (T)c; return true; }
            component = null;
            return false;
        }
    }

    public sealed class VolumeManager
    {
        static readonly VolumeManager s_Instance = new VolumeManager();
        public static VolumeManager instance => s_Instance;
        public bool isInitialized { get; private set; }
        public VolumeProfile globalDefaultProfile { get; private set; }
        /// <summary>
        /// Only the global profile and the initialized flag are kept. The quality profile is
        /// ignored, and no volume stack or component defaults are built, unlike the package, which
        /// sets these up here.
        /// </summary>
        public void Initialize(VolumeProfile globalDefaultVolumeProfile = null, VolumeProfile qualityDefaultVolumeProfile = null) { globalDefaultProfile = globalDefaultVolumeProfile; isInitialized = true; }
        public void Deinitialize() { globalDefaultProfile = null; isInitialized = false; }
    }

    // ---- adaptive probe volumes ----
    public enum ProbeVolumeSHBands { SphericalHarmonicsL1 = 1, SphericalHarmonicsL2 = 2 }
    public enum ProbeVolumeTextureMemoryBudget { MemoryBudgetMedium = 1024 }
    public enum ProbeVolumeBlendingTextureMemoryBudget { MemoryBudgetMedium = 256 }

    public interface IProbeVolumeEnabledRenderPipeline
    {
        bool supportProbeVolume { get; }
        ProbeVolumeSHBands maxSHBands { get; }
        ProbeVolumeSceneData probeVolumeSceneData { get; }
    }

    [Serializable]
    public class ProbeVolumeSceneData
    {
        [SerializeField] Object m_ParentAsset;
        public ProbeVolumeSceneData(Object parentAsset) { m_ParentAsset = parentAsset; }
        public void SetParentObject(Object parent) { m_ParentAsset = parent; }
    }

    public sealed class ProbeVolumeBakingSet : ScriptableObject { }

    public sealed class ProbeVolumesOptions : VolumeComponent { }

    public struct ProbeVolumeSystemParameters
    {
        public ProbeVolumeTextureMemoryBudget memoryBudget;
        public ProbeVolumeBlendingTextureMemoryBudget blendingMemoryBudget;
        public ProbeVolumeSHBands shBands;
        public bool supportGPUStreaming;
        public bool supportDiskStreaming;
        public bool supportScenarios;
        public bool supportScenarioBlending;
        public ProbeVolumeSceneData sceneData;
    }

    public sealed class ProbeReferenceVolume
    {
        static readonly ProbeReferenceVolume s_Instance = new ProbeReferenceVolume();
        public static ProbeReferenceVolume instance => s_Instance;
        public bool isInitialized { get; private set; }
        /// <summary>
        /// Always null in this stub, because no baking set is ever loaded.
        /// </summary>
        public ProbeVolumeBakingSet currentBakingSet => null;
        public bool enabledBySRP { get; private set; }
        /// <summary>
        /// The parameters are ignored. The package sizes its probe pools from the memory budgets
        /// and SH bands passed here.
        /// </summary>
        public void Initialize(in ProbeVolumeSystemParameters parameters) { isInitialized = true; enabledBySRP = true; }
        public void Cleanup() { isInitialized = false; enabledBySRP = false; }
        public void PerformPendingOperations() { }
        public void UpdateCellStreaming(CommandBuffer cmd, Camera camera) { }
        public void UpdateCellStreaming(CommandBuffer cmd, Camera camera, ProbeVolumesOptions options) { }
        public void BindAPVRuntimeResources(CommandBuffer cmdBuffer, bool isProbeVolumeEnabled) { }
        /// <summary>
        /// Always false, whatever the arguments, because there is no probe data to bind.
        /// </summary>
        public bool UpdateShaderVariablesProbeVolumes(CommandBuffer cmd, ProbeVolumesOptions probeVolumeOptions, int taaFrameIndex, bool supportRenderingLayers = false) => false;
        public void RenderDebug(Camera camera, ProbeVolumesOptions options, Texture exposureTexture) { }
    }

    // ---- debug ----
    public interface IDebugData
    {
        Action GetReset();
    }

    public sealed class DebugManager
    {
        static readonly DebugManager s_Instance = new DebugManager();
        public static DebugManager instance => s_Instance;
        public bool enableRuntimeUI { get; set; }
    }

    public class DebugUI
    {
        public abstract class Widget
        {
            public string displayName { get; set; }
        }
        public class Value : Widget
        {
            public Func<object> getter { get; set; }
            public float refreshRate = 0.1f;
            public virtual object GetValue() => getter?.Invoke();
        }
        public class ValueTuple : Widget
        {
            public Value[] values;
            public int numElements => values?.Length ?? 0;
        }
    }

    // ---- profiling ----
    public class ProfilingSampler
    {
        public ProfilingSampler(string name) { this.name = name; }
        public string name { get; }
        public void Begin(CommandBuffer cmd) { }
        public void End(CommandBuffer cmd) { }
    }

    // ---- dynamic resolution ----
    public enum DynamicResolutionType : byte { Software = 0, Hardware = 1 }
    public enum DynamicResUpscaleFilter : byte { CatmullRom = 0 }

    [Serializable]
    public struct GlobalDynamicResolutionSettings
    {
        public bool enabled;
        public float maxPercentage;
        public float minPercentage;
        public DynamicResolutionType dynResType;
        public bool forceResolution;
        public float forcedPercentage;
    }

    public class DynamicResolutionHandler
    {
        static readonly DynamicResolutionHandler s_Instance = new DynamicResolutionHandler();
        public static DynamicResolutionHandler instance => s_Instance;
        GlobalDynamicResolutionSettings m_Settings;
        float m_Scale = 1f;
        public DynamicResUpscaleFilter filter { get; set; }
        /// <summary>
        /// OnResolutionChange is never invoked in this stub, unlike the package, which calls it
        /// when the resolution changes.
        /// </summary>
        public void Update(GlobalDynamicResolutionSettings settings, Action OnResolutionChange = null)
        {
            m_Settings = settings;
            float pct = settings.enabled ? (settings.forceResolution ? settings.forcedPercentage : settings.maxPercentage) : 100f;
            m_Scale = Mathf.Clamp(pct / 100f, 0.01f, 1f);
        }
        /// <summary>
        /// Always false in this stub, even when RequestsHardwareDynamicResolution reports true.
        /// </summary>
        public bool HardwareDynamicResIsEnabled() => false;
        public bool RequestsHardwareDynamicResolution() => m_Settings.enabled && m_Settings.dynResType == DynamicResolutionType.Hardware;
        public Vector2 GetResolvedScale() { float s = m_Settings.enabled ? m_Scale : 1f; return new Vector2(s, s); }
        public Vector2Int ApplyScalesOnSize(Vector2Int size)
        {
            float s = GetResolvedScale().x;
            return new Vector2Int(Math.Max(1, Mathf.CeilToInt(size.x * s)), Math.Max(1, Mathf.CeilToInt(size.y * s)));
        }
    }
}

namespace UnityEngine
{
    public static class ScalableBufferManager
    {
        public static float widthScaleFactor { get; private set; } = 1f;
        public static float heightScaleFactor { get; private set; } = 1f;
        /// <summary>
        /// Only the two factors are stored in this stub; no render buffers are resized, unlike
        /// Unity.
        /// </summary>
        public static void ResizeBuffers(float widthScale, float heightScale) { widthScaleFactor = widthScale; heightScaleFactor = heightScale; }
    }
}
