// Stand-in for the Unity engine (UnityEngine.Rendering render pipeline hooks: RenderPipeline, RenderPipelineAsset,
// RenderPipelineManager, GraphicsSettings, SupportedRenderingFeatures): not the engine; no pipeline renders a frame
// unless something calls into it; settings are held as set.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public abstract class RenderPipeline
    {
        /// <summary>
        /// Nothing in this stub ever sets disposed to true, unlike Unity, which sets it once the
        /// pipeline has been disposed.
        /// </summary>
        public bool disposed { get; private set; }
        protected abstract void Render(ScriptableRenderContext context, Camera[] cameras);
        protected virtual void Render(ScriptableRenderContext context, List<Camera> cameras) => Render(context, cameras.ToArray());
        protected static void BeginContextRendering(ScriptableRenderContext context, List<Camera> cameras) => RenderPipelineManager.RaiseBeginContext(context, cameras);
        protected static void EndContextRendering(ScriptableRenderContext context, List<Camera> cameras) => RenderPipelineManager.RaiseEndContext(context, cameras);
        protected static void BeginCameraRendering(ScriptableRenderContext context, Camera camera) => RenderPipelineManager.RaiseBeginCamera(context, camera);
        protected static void EndCameraRendering(ScriptableRenderContext context, Camera camera) => RenderPipelineManager.RaiseEndCamera(context, camera);
        protected virtual void Dispose(bool disposing) { }
        public virtual RenderPipelineGlobalSettings defaultSettings => null;
    }

    public abstract class RenderPipelineAsset : ScriptableObject
    {
        /// <summary>
        /// Nothing in this stub calls CreatePipeline, unlike Unity, where the engine calls it to
        /// make the pipeline for the active render pipeline asset.
        /// </summary>
        protected abstract RenderPipeline CreatePipeline();
        protected virtual void EnsureGlobalSettings() { }
        protected virtual void OnValidate() { }
        protected virtual void OnDisable() { }
        public virtual Type pipelineType => null;
        public virtual Material defaultMaterial => null;
        public virtual Shader autodeskInteractiveShader => null;
        public virtual Shader autodeskInteractiveTransparentShader => null;
        public virtual Shader autodeskInteractiveMaskedShader => null;
        public virtual Material defaultTerrainMaterial => null;
        public virtual Material defaultUIMaterial => null;
        public virtual Shader defaultShader => null;
    }

    public abstract class RenderPipelineAsset<TRenderPipeline> : RenderPipelineAsset where TRenderPipeline : RenderPipeline
    {
        public override Type pipelineType => typeof(TRenderPipeline);
    }

    public static class RenderPipelineManager
    {
        static RenderPipeline s_Current;
        /// <summary>
        /// currentPipeline stays null here until the internal setter is called, unlike Unity, which
        /// holds the pipeline made from the active asset.
        /// </summary>
        public static RenderPipeline currentPipeline { get => s_Current; internal set => s_Current = value; }
#pragma warning disable CS0067 // the game's pipeline does not call BeginFrameRendering: never raised
        public static event Action<ScriptableRenderContext, Camera[]> beginFrameRendering;
#pragma warning restore CS0067
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
        internal static void RaiseBeginContext(ScriptableRenderContext c, List<Camera> cams) => beginContextRendering?.Invoke(c, cams);
        internal static void RaiseEndContext(ScriptableRenderContext c, List<Camera> cams) => endContextRendering?.Invoke(c, cams);
        internal static void RaiseBeginCamera(ScriptableRenderContext c, Camera cam) => beginCameraRendering?.Invoke(c, cam);
        internal static void RaiseEndCamera(ScriptableRenderContext c, Camera cam) => endCameraRendering?.Invoke(c, cam);
    }

    public interface IRenderPipelineGraphicsSettings
    {
        int version { get; }
        bool isAvailableInPlayerBuild => false;
        void Reset() { }
    }

    [Serializable]
    public class RenderPipelineGraphicsSettingsContainer
    {
        [SerializeReference] List<IRenderPipelineGraphicsSettings> m_SettingsList = new List<IRenderPipelineGraphicsSettings>();
        public List<IRenderPipelineGraphicsSettings> settingsList => m_SettingsList;
    }

    public abstract class RenderPipelineGlobalSettings : ScriptableObject
    {
        protected virtual List<IRenderPipelineGraphicsSettings> settingsList => null;
        public virtual void Initialize(RenderPipelineGlobalSettings source = null) { }
        protected virtual void EnsureGlobalSettings() { }
        internal bool TryGet(Type type, out IRenderPipelineGraphicsSettings settings)
        {
            settings = null;
            List<IRenderPipelineGraphicsSettings> list = settingsList;
            if (list == null) return false;
            foreach (IRenderPipelineGraphicsSettings s in list)
                if (s != null && type.IsInstanceOfType(s)) { settings = s; return true; }
            return false;
        }
    }

    public abstract class RenderPipelineGlobalSettings<TGlobalRenderPipelineSettings, TRenderPipeline> : RenderPipelineGlobalSettings
        where TGlobalRenderPipelineSettings : RenderPipelineGlobalSettings
        where TRenderPipeline : RenderPipeline
    {
        public static TGlobalRenderPipelineSettings instance => GraphicsSettings.currentGlobalSettings as TGlobalRenderPipelineSettings;
    }

    public static class GraphicsSettings
    {
        public static bool lightsUseColorTemperature { get; set; }
        public static bool lightsUseLinearIntensity { get; set; }
        public static bool useScriptableRenderPipelineBatching { get; set; }
        internal static RenderPipelineGlobalSettings currentGlobalSettings { get; set; }
        public static T GetRenderPipelineSettings<T>() where T : class, IRenderPipelineGraphicsSettings
            => TryGetRenderPipelineSettings(out T s) ? s : null;
        public static bool TryGetRenderPipelineSettings<T>(out T settings) where T : class, IRenderPipelineGraphicsSettings
        {
            settings = null;
            if (currentGlobalSettings == null || !currentGlobalSettings.TryGet(typeof(T), out IRenderPipelineGraphicsSettings s)) return false;
            settings = s as T;
            return settings != null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class SupportedOnRenderPipelineAttribute : Attribute
    {
        public SupportedOnRenderPipelineAttribute(Type renderPipeline) { renderPipelineTypes = new[] { renderPipeline }; }
        public Type[] renderPipelineTypes { get; }
    }

    public class SupportedRenderingFeatures
    {
        static SupportedRenderingFeatures s_Active = new SupportedRenderingFeatures();
        public static SupportedRenderingFeatures active { get => s_Active; set => s_Active = value ?? new SupportedRenderingFeatures(); }

        [Flags] public enum ReflectionProbeModes { None = 0, Rotation = 1 }
        [Flags] public enum LightmapMixedBakeModes { None = 0, IndirectOnly = 1, Subtractive = 2, Shadowmask = 4 }

        public ReflectionProbeModes reflectionProbeModes { get; set; }
        public LightmapMixedBakeModes defaultMixedLightingModes { get; set; }
        public LightmapMixedBakeModes mixedLightingModes { get; set; } = LightmapMixedBakeModes.IndirectOnly | LightmapMixedBakeModes.Subtractive | LightmapMixedBakeModes.Shadowmask;
        public bool enlighten { get; set; } = true;
        public bool lightProbeProxyVolumes { get; set; } = true;
        public bool motionVectors { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public bool reflectionProbes { get; set; } = true;
        public bool reflectionProbesBlendDistance { get; set; } = true;
        public bool rendersUIOverlay { get; set; }
        public bool overridesFog { get; set; }
        public bool overridesRealtimeReflectionProbes { get; set; }
        public bool overridesOtherLightingSettings { get; set; }
        public bool overridesEnableLODCrossFade { get; set; }
        public bool rendererProbes { get; set; } = true;
        public bool ambientProbeBaking { get; set; } = true;
        public bool defaultReflectionProbeBaking { get; set; } = true;
        public bool overridesLightProbeSystem { get; set; }
        public bool supportsHDR { get; set; }
        public bool skyOcclusion { get; set; }
    }
}
