/*
 * Turns the standalone graphics save settings into contextual quality tags. OnEnable waits for the
 * save strategy to start, then Init reads the graphics save data and subscribes to its preset and
 * upscaler change events. Init also applies the window, vsync and frame-rate settings and resolves
 * the preset. It then pushes each quality category, the upscaler, path tracing and ray
 * reconstruction as tags through the handler that Register stored. Each tag change first clears
 * the tag's whole set and then toggles the tag. After Init, Update polls the window size and
 * raises a static resize event.
 */
using UnityEngine;
using Drasario.Graphics.PostProcessing;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Common.Quality;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Graphics;
using Drasario.GCU3.Inputs;
using Drasario.Graphics;
using static Drasario.GCU3.Graphics.GCU3GraphicsPreset;
using Drasario.Game.Save;
using Drasario.GCU3.Save;
using Drasario.GCU3.UI;
using Drasario.Graphics.Streamline;
using Unity.Mathematics;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Cinemachine;
using UnityEngine.Assertions;

namespace Drasario.Graphics.Quality
{
    [UseVisualElements]
    public class GCU3StandaloneQualityController : QualityController
    {
        /// <summary>
        /// OnGraphicsSettingsChanged pushes every category here except OldQuality.
        /// </summary>
        [System.Serializable]
        public enum QualityType
        {
            Shadow,
            OldQuality,
            Reflections,
            Atmosphere,
            Vehicles,
            Environment,
            Particles,
            PostProcessing,
            Lighting,
            Mirrors,
            Textures
        }

        /// <summary>
        /// Each entry maps one category and level to a tag. Lookups take the first matching entry,
        /// so a later duplicate is never used.
        /// </summary>
        [System.Serializable]
        private struct QualityTagMapping
        {
            public QualityType Type;
            public GraphicsQualityLevel Quality;
            public ContextualTag Tag;
        }

        /// <summary>
        /// Entries are keyed by upscaler and preset id; Init always asks for TAA with preset 2.
        /// </summary>
        [System.Serializable]
        private struct AntiAliasingMapping
        {
            public GraphicsUpscalerType Type;
            public int PresetId;
            public ContextualTag Tag;
        }

        [System.Serializable]
        private struct FeatureToggleMapping
        {
            public bool Enabled;
            public ContextualTag Tag;
        }

        /// <summary>
        /// These lists are searched linearly each time a setting changes.
        /// </summary>
        [SerializeField] private List<QualityTagMapping> _qualityMapping = new List<QualityTagMapping>();
        [SerializeField] private List<AntiAliasingMapping> _antiAliasingMapping = new List<AntiAliasingMapping>();
        [SerializeField] private List<FeatureToggleMapping> _pathTracingMapping = new List<FeatureToggleMapping>();
        [SerializeField] private List<FeatureToggleMapping> _rayReconstructionMapping = new List<FeatureToggleMapping>();

        private QualityManager.TagToggledEventHandler _tagToggledEventHandler;

        /// <summary>
        /// Compares the level as an int. For example, Shadow at level 2 matches the entry whose
        /// Type is Shadow and whose Quality casts to 2. It returns null when no entry matches, and
        /// callers then log and skip the change.
        /// </summary>
        private ContextualTag GetQualityTag(QualityType qualityType, int qualityValue)
        {
            foreach (var mapping in _qualityMapping)
            {
                if (mapping.Type == qualityType && (int)mapping.Quality == qualityValue)
                    return mapping.Tag;
            }
            return null;
        }
        
        private ContextualTag GetAntiAliasingTag(GraphicsUpscalerType type, int presetId)
        {
            foreach (var mapping in _antiAliasingMapping)
            {
                if (mapping.Type == type && mapping.PresetId == presetId)
                    return mapping.Tag;
            }
            return null;
        }
        
        /// <summary>
        /// Null until Init runs, and reset to null in OnDisable.
        /// </summary>
        private GCU3GraphicsSaveData _saveData;
        
        public override void Register(QualityManager.TagToggledEventHandler tagToggledEventHandler)
        {
            _tagToggledEventHandler = tagToggledEventHandler;
        }
        
        public void ChangeQuality(QualityType qualityType, GraphicsQualityLevel quality)
        {
            var tag = GetQualityTag(qualityType, (int)quality);
            if (tag == null)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>($"No tag found for {qualityType} quality {quality}");
                return;
            }

            ChangeTag(tag);
        }
        
        public void ChangeAntiAliasing(GraphicsUpscalerType type, int presetId)
        {
            var tag = GetAntiAliasingTag(type,presetId);
            if (tag == null)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>($"No tag found for {type} Mode {presetId}");
                return;
            }

            ChangeTag(tag);
        }
        
        /// <summary>
        /// Clearing the tag's set first leaves only the new tag of that set active. Both calls
        /// report this controller as the source. A null tag, or a tag with no set, is ignored.
        /// </summary>
        public void ChangeTag(ContextualTag tag)
        {
            if (tag == null || tag.TagSet == null)
                return;

            // This needs Register to have been called first; the private callers check for that,
            // but public callers do not.
            _tagToggledEventHandler.Invoke(ContextualTag.ClearTag(tag.TagSet), this);
            _tagToggledEventHandler.Invoke(tag, this);
        }

        /// <summary>
        /// Applies the first entry whose Enabled value matches, and logs an error only when no
        /// entry matches.
        /// </summary>
        public void ChangePathTracing(bool enabled)
        {
            foreach (var mapping in _pathTracingMapping)
            {
                if (mapping.Enabled == enabled)
                {
                    ChangeTag(mapping.Tag);
                    return;
                }
            }
            IDrasarioLogger.LogError<GraphicsLogTag>($"No tag found for PathTracing Enabled {enabled}");
        }

        public void ChangeRayReconstruction(bool enabled)
        {
            foreach (var mapping in _rayReconstructionMapping)
            {
                if (mapping.Enabled == enabled)
                {
                    ChangeTag(mapping.Tag);
                    return;
                }
            }
            IDrasarioLogger.LogError<GraphicsLogTag>($"No tag found for RayReconstruction Enabled {enabled}");
        }

        private void OnUpscalerChanged(GraphicsUpscalerType upscaler, int qualityMode)
        {
            // Settings can change before the quality manager has registered, and those changes are
            // dropped here.
            if (_tagToggledEventHandler == null)
                return;

            ChangeAntiAliasing(upscaler, qualityMode);
        }

        private void OnGraphicsSettingsChanged(GraphicsPreset preset)
        {
            if (_tagToggledEventHandler == null)
                return;

            ChangeQuality(QualityType.Shadow, preset.ShadowQuality);
            ChangeQuality(QualityType.Reflections, preset.ReflectionsQuality);
            ChangeQuality(QualityType.Atmosphere, preset.AtmosphereQuality);
            ChangeQuality(QualityType.Vehicles, preset.VehiclesQuality);
            ChangeQuality(QualityType.Environment, preset.EnvironmentQuality);
            ChangeQuality(QualityType.Particles, preset.ParticlesQuality);
            ChangeQuality(QualityType.PostProcessing, preset.PostProcessingQuality);
            ChangeQuality(QualityType.Lighting, preset.LightingQuality);
            ChangeQuality(QualityType.Mirrors, preset.MirrorsQuality);
            ChangeQuality(QualityType.Textures, preset.TexturesQuality);
            // Path tracing needs both the saved preference and hardware ray tracing support. For
            // example, a saved true on a GPU without ray tracing pushes the "disabled" tag. Ray
            // reconstruction likewise needs DLSS as the saved upscaler.
            bool isPathTracingEnabled = _saveData.PathTracingEnabled && SystemInfo.supportsRayTracing;
            bool isRayReconstructionEnabled = _saveData.RayReconstructionEnabled && _saveData.Upscaler == GraphicsUpscalerType.DLSS;
            ChangePathTracing(isPathTracingEnabled);
            ChangeRayReconstruction(isRayReconstructionEnabled);
        }
        /// <summary>
        /// A one-shot handler: it initialises on the first Started state and then unsubscribes
        /// itself.
        /// </summary>
        private void OnSaveStateChanged(SaveStrategy.State newState, SaveStrategy.State previousState)
        {
            if (newState != SaveStrategy.State.Started)
                return;

            Init();
            RefreshHDR();

            GCU3SaveStrategy.Instance.StateChanged -= OnSaveStateChanged;
        }

        /// <summary>
        /// Always true here, so the platform checks in Init and Update never stop them.
        /// </summary>
        private bool IsStandalonePlatform()
        {
            return true;
        }
        
        private void Init()
        {
            // The save data is assigned before the platform check, so RefreshHDR can use it either
            // way.
            var saveModule = GCU3SaveStrategy.Instance.GetModule<GCU3GraphicsSaveModule>();
            _saveData = saveModule.GraphicsSaveData;

            if (!IsStandalonePlatform())
                return;

            if (_saveData == null)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>("GCU3VideoSaveData is null");
                return;
            }
            
            // Subscribed once per Init and removed in OnDisable.
            _saveData.QualitySettingsChanged += OnGraphicsSettingsChanged;
            _saveData.UpscalerChanged += OnUpscalerChanged;
            
            if (_saveData != null)
            {
                // Exclusive fullscreen is swapped for a fullscreen window of the same size.
                if (Screen.fullScreenMode == FullScreenMode.ExclusiveFullScreen)
                {
                    Screen.SetResolution(Screen.width, Screen.height, FullScreenMode.FullScreenWindow);
                }
                
                //Graphics Setting
                QualitySettings.vSyncCount = _saveData.VSyncEnabled ? _saveData.VSyncCount : 0;
                // The frame-rate limit is applied whether or not vsync is on.
                Application.targetFrameRate = _saveData.FpsLimiterNoVsync;
                // This is the baseline for Update's comparison. Update checks it against
                // Screen.width and Screen.height, so a window smaller than the monitor's
                // resolution raises WindowsResized on the first Update.
                _screenWidth = Screen.currentResolution.width;
                _screenHeight = Screen.currentResolution.height;
                _isInitialized = true;
                
                // A named preset is reloaded from the shared assets, replacing its saved
                // per-category levels; only Custom keeps the saved values.
                if (_saveData.Preset.QualityPreset != GraphicsQualityPreset.Custom)
                {
                    _saveData.Preset = GCU3GraphicsSharedAssets.Instance.GetGraphicsPreset(_saveData.Preset.QualityPreset).Preset;
                } 
                
                // The quality, path tracing and ray reconstruction tags are pushed here, using the
                // saved upscaler and flags as they were before the fallback and corrections below.
                OnGraphicsSettingsChanged(_saveData.Preset);
                // Each upscaler uses its own quality setting cast to int, such as FsrQuality for
                // FSR. TAA is fixed at preset 2, and any other upscaler uses 0.
                int upscalerQualityMode = _saveData.Upscaler switch
                {
                    GraphicsUpscalerType.DLSS => (int)_saveData.DlssQuality,
                    GraphicsUpscalerType.XESS => (int)_saveData.XessQuality,
                    GraphicsUpscalerType.FSR  => (int)_saveData.FsrQuality,
                    GraphicsUpscalerType.TAA  => 2,
                    _ => 0
                };
                
                // XeSS support is asked of the Intel plugin and DLSS support of the Streamline
                // plugin.
                if (((_saveData.Upscaler == GraphicsUpscalerType.XESS) && !Intel.XeSS.IsFeatureSupported()) ||
                    ((_saveData.Upscaler == GraphicsUpscalerType.XESS) && !Intel.XeSS.IsFeatureSupported()) ||
                    ((_saveData.Upscaler == GraphicsUpscalerType.DLSS) && !global::Drasario.Graphics.Streamline.StreamlinePlugin.IsSupported()))
                {
                    // An unsupported upscaler falls back to TAA with preset 2, and that choice is
                    // written back to the save.
                    _saveData.Upscaler = GraphicsUpscalerType.TAA;
                    upscalerQualityMode = 2;
                }
                
                // The upscaler tag is pushed after any fallback, so it matches the upscaler
                // actually in use.
                OnUpscalerChanged(_saveData.Upscaler, upscalerQualityMode);

                // These corrections change only the save data, because the tags for these features
                // were already pushed above.
                if (!SystemInfo.supportsRayTracing && _saveData.PathTracingEnabled)
                {
                    _saveData.PathTracingEnabled = false;
                }
                if(_saveData.Upscaler != GraphicsUpscalerType.DLSS && _saveData.RayReconstructionEnabled)
                {
                    _saveData.RayReconstructionEnabled = false;
                }
            }
        }

        /// <summary>
        /// HDR output is turned on only when it is both saved as enabled and available. The maximum
        /// brightness is floored, so 999.7 becomes 999.
        /// </summary>
        private void RefreshHDR()
        {
            HDROutputUtility.SetDisplayHDROutput(_saveData.HDREnabled && HDROutputUtility.IsHDROutputAvailable);
            HDROutputUtility.DisplayMaxBrightness = Mathf.FloorToInt(_saveData.HDRDisplayMaxBrightness);
        }

        private void OnEnable()
        {
            if (_saveData == null)
            {
                if (GCU3SaveStrategy.Instance.CurrentState != SaveStrategy.State.Started)
                {
                    GCU3SaveStrategy.Instance.StateChanged += OnSaveStateChanged;
                }
                else 
                {
                    Init();
                    RefreshHDR();
                }
            }
        }
        
        /// <summary>
        /// Clearing the save data here lets the next OnEnable run Init again, which subscribes the
        /// handlers afresh.
        /// </summary>
        private void OnDisable()
        {
            if (_saveData != null)
            {
                _saveData.QualitySettingsChanged -= OnGraphicsSettingsChanged;
                _saveData.UpscalerChanged -= OnUpscalerChanged;
            }

            _saveData = null;
        }

        void OnDestroy()
        {
            _tagToggledEventHandler = null;
        }

        #region Window Resized
            /// <summary>
            /// Removing the handler before adding it means a handler subscribed twice is held only
            /// once.
            /// </summary>
            public static event System.Action<int, int> WindowsResized
            {
                add
                {
                    _windowResized -= value;
                    _windowResized += value;
                }
                remove
                {
                    _windowResized -= value;
                }
            }
            /// <summary>
            /// Static, so the event is shared by every instance of the controller.
            /// </summary>
            private static event System.Action<int,int> _windowResized;
            private int _screenWidth;
            private int _screenHeight;
            private bool _isInitialized;
            /// <summary>
            /// Polled every frame because this code has no resize callback; nothing happens until
            /// Init sets _isInitialized.
            /// </summary>
            private void Update()
            {
                if (!_isInitialized || !IsStandalonePlatform())
                    return;
                
                if (_screenWidth != Screen.width || _screenHeight != Screen.height)
                {
                    _screenWidth = Screen.width;
                    _screenHeight = Screen.height;
                    _windowResized?.Invoke(_screenWidth, _screenHeight);
                }
            }
        #endregion
    }
}
