/*
 * Drives the video options panel. It copies the graphics save data into pending fields, builds
 * every selector from those values and from what the display and GPU report, and writes the
 * pending fields to the save data, the screen and the quality settings only when
 * ApplyPendingSettings runs. Selector callbacks update the pending fields. Code that moves
 * selectors itself sets _stopUpdate first, so those callbacks return early and leave pending state
 * alone. The resolution list is rebuilt from Screen.resolutions on display-mode changes, window
 * resizes and monitor changes found by a half-second poll, and it can hold one extra entry for a
 * custom windowed size. OnDisable saves, drops the save references and unhooks the callbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Core.Localization;
using Drasario.Core.UI;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.Graphics;
using Drasario.GCU3.Save;
using Drasario.Graphics;
using Drasario.Graphics.FSR;
using Drasario.Graphics.Quality;
using Drasario.Graphics.Streamline;
using static Intel.XeSS;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Drasario.Game.Save;

namespace Drasario.GCU3.UI
{
    [UseVisualElements]
    public sealed partial class OptionPanelVideo : IOptionPanel
    {
        /// <summary>
        /// Upper end of the no-VSync frame limiter slider. Pending limits are divided by it to get
        /// the slider's normalized position, so 60 maps to 0.2.
        /// </summary>
        private const int MAX_FPS_SELECTION = 300;

        /// <summary>
        /// Pairs one selectable quality level with the label shown for it. A carousel's entry index
        /// is its position in the Options list.
        /// </summary>
        [Serializable]
        private struct QualityOption
        {
            public GCU3GraphicsPreset.GraphicsQualityLevel Level;
            public LocalizedString Label;
        }

        /// <summary>
        /// Binds one selector to one field of the graphics preset. Type picks the field through
        /// GetLevel and SetLevel, and Options gives the level behind each selector index.
        /// </summary>
        [Serializable]
        private class QualitySettingCarousel
        {
            public GCU3StandaloneQualityController.QualityType Type;
            public OptionSelector Selector;
            public List<QualityOption> Options;
        }

        #region Selectors

        /// <summary>
        /// Each carousel is filled in InitQualities, and every change routes through
        /// OnQualityChanged, which rebuilds the preset from all carousels at once.
        /// </summary>
        [SerializeField]
        private List<QualitySettingCarousel> _qualityCarousels = new List<QualitySettingCarousel>();

        [Header("Option Selectors")]

        [Header("Resolution Settings")]
        [SerializeField]
        private OptionSelector _fullscreenSelector;
        [SerializeField]
        private OptionSelector _resolutionSelector;
        [SerializeField]
        private OptionSelector _refreshRateSelector;
        [SerializeField]
        private OptionSelector _VsyncSelector;
        [SerializeField]
        private OptionSelector _fpsLimiterSelectorVsync;
        [SerializeField]
        private GCU3SliderValue _fpsLimiterSelectorNoVsync;
        [SerializeField]
        private OptionSelector _HDRSelector;

        [Header("Resolution Settings roots")]
        [SerializeField]
        private GameObject _fpsLimiterVsyncRoot;
        [SerializeField]
        private GameObject _fpsLimiterNoVsyncRoot;
        [SerializeField]
        private GameObject _hdrSelectorRoot;
        [SerializeField]
        private GameObject _hdrSettingsRoot;
        [SerializeField]
        private GameObject _refreshRateRoot;

        [Header("Graphics Settings")]
        [SerializeField]
        private bool _graphicsModeHasBalancedOption;
        [SerializeField]
        private OptionSelector _graphicsModeSelector;
        [SerializeField]
        private OptionSelector _handheldGraphicsModeSelector;
        [SerializeField]
        private OptionSelector _qualityPresetSelector;
        [SerializeField]
        private OptionSelector _pathTracingSelector;
        [SerializeField]
        private GameObject _pathTracingRoot;
        [SerializeField]
        private GameObject _pathTracingSeparatorRoot;
        [SerializeField]
        private OptionSelector _rayReconstructionSelector;
        [SerializeField]
        private GameObject _rayReconstructionRoot;

        [Header("Resolution Scaler")]
        [SerializeField]
        private OptionSelector _upscalerSelector;
        [SerializeField]
        private OptionSelector _DLSSSelector;
        [SerializeField]
        private OptionSelector _XeSSSelector;
        [SerializeField]
        private OptionSelector _FSRSelector;

        [Header("Resolution Scaler Roots")]
        [SerializeField]
        private GameObject _DLSSRoot;
        [SerializeField]
        private GameObject _XeSSRoot;
        [SerializeField]
        private GameObject _FSRRoot;

        #endregion // Selectors

        #region LocalizedStrings

        [Header("Localization")]

        [Header("Screen Params")]
        [SerializeField]
        private List<LocalizedString> _OnOffLocalizedStringsList = new List<LocalizedString>();

        [Header("Quality")]
        [SerializeField]
        private List<LocalizedString> _presetLocalizedStringsList = new List<LocalizedString>();

        [SerializeField]
        private List<LocalizedString> _fullscreenLocalizedStringsList = new List<LocalizedString>();
        [SerializeField]
        private List<LocalizedString> _graphicsModeLocalizedStringsList = new List<LocalizedString>();
        [SerializeField]
        private List<LocalizedString> _handheldGraphicsModeLocalizedStringsList = new List<LocalizedString>();
        [SerializeField]
        private List<LocalizedString> _rayReconstructionAutoOffLocalizedStringsList = new List<LocalizedString>();

        [Header("Resolution Scaler")]
        [SerializeField]
        private List<LocalizedString> _resolutionScalingStringsList = new List<LocalizedString>();
        [SerializeField]
        private List<LocalizedString> _DLSSLocalizedStringsList = new List<LocalizedString>();
        [SerializeField]
        private List<LocalizedString> _XeSSLocalizedStringsList = new List<LocalizedString>();
        [SerializeField]
        private List<LocalizedString> _FSRLocalizedStringsList = new List<LocalizedString>();

        #endregion // LocalizedStrings

        /// <summary>
        /// Sorted by width, then height. The resolution selector's index points straight into this
        /// list, so the list and the selector labels have to be rebuilt together.
        /// </summary>
        private List<Resolution> _availableResolution = new List<Resolution>();
        private List<RefreshRate> _availableRefreshRate = new List<RefreshRate>();
        /// <summary>
        /// Holds four frame rates, from a quarter of the refresh rate up to the full rate. Selector
        /// index i corresponds to a VSync count of 4 - i.
        /// </summary>
        private List<int> _availableVsyncCount = new List<int>();

        /// <summary>
        /// Support flags indexed by the integer value of the upscaler enum. InitResolutionScaling
        /// fills them, and the upscaler selector lists only the supported slots, so visible indexes
        /// and enum values differ once any slot is unsupported.
        /// </summary>
        private bool[] _UpscalerSupport = new bool[5];

        /// <summary>
        /// Converts a DLSS selector index to a mode. Indexes 0 to 4 run from UltraPerformance to
        /// DLAA, and any other index falls back to Balanced.
        /// </summary>
        private static StreamlinePlugin.DLSSMode LocToDLSSToQuality(int locIndex) => locIndex switch
        {
            0 => StreamlinePlugin.DLSSMode.UltraPerformance,
            1 => StreamlinePlugin.DLSSMode.MaxPerformance,
            2 => StreamlinePlugin.DLSSMode.Balanced,
            3 => StreamlinePlugin.DLSSMode.MaxQuality,
            4 => StreamlinePlugin.DLSSMode.DLAA,
            _ => StreamlinePlugin.DLSSMode.Balanced
        };

        /// <summary>
        /// Inverse of LocToDLSSToQuality. Modes outside the five listed map to index 2, the
        /// Balanced entry.
        /// </summary>
        private static int DLSSToLoc(StreamlinePlugin.DLSSMode dlssMode) => dlssMode switch
        {
            StreamlinePlugin.DLSSMode.UltraPerformance => 0,
            StreamlinePlugin.DLSSMode.MaxPerformance => 1,
            StreamlinePlugin.DLSSMode.Balanced => 2,
            StreamlinePlugin.DLSSMode.MaxQuality => 3,
            StreamlinePlugin.DLSSMode.DLAA => 4,
            _ => 2
        };

        /// <summary>
        /// XeSS selector indexes 0 to 6 run from ultra performance to AA. Anything else falls back
        /// to balanced, which sits at index 2.
        /// </summary>
        private static xess_quality_settings_t LocToXeSSQuality(int locIndex) => locIndex switch
        {
            0 => xess_quality_settings_t.XESS_QUALITY_SETTING_ULTRA_PERFORMANCE,
            1 => xess_quality_settings_t.XESS_QUALITY_SETTING_PERFORMANCE,
            2 => xess_quality_settings_t.XESS_QUALITY_SETTING_BALANCED,
            3 => xess_quality_settings_t.XESS_QUALITY_SETTING_QUALITY,
            4 => xess_quality_settings_t.XESS_QUALITY_SETTING_ULTRA_QUALITY,
            5 => xess_quality_settings_t.XESS_QUALITY_SETTING_ULTRA_QUALITY_PLUS,
            6 => xess_quality_settings_t.XESS_QUALITY_SETTING_AA,
            _ => xess_quality_settings_t.XESS_QUALITY_SETTING_BALANCED
        };

        private static int XeSSToLoc(xess_quality_settings_t xessQuality) => xessQuality switch
        {
            xess_quality_settings_t.XESS_QUALITY_SETTING_ULTRA_PERFORMANCE => 0,
            xess_quality_settings_t.XESS_QUALITY_SETTING_PERFORMANCE => 1,
            xess_quality_settings_t.XESS_QUALITY_SETTING_BALANCED => 2,
            xess_quality_settings_t.XESS_QUALITY_SETTING_QUALITY => 3,
            xess_quality_settings_t.XESS_QUALITY_SETTING_ULTRA_QUALITY => 4,
            xess_quality_settings_t.XESS_QUALITY_SETTING_ULTRA_QUALITY_PLUS => 5,
            xess_quality_settings_t.XESS_QUALITY_SETTING_AA => 6,
            _ => 2
        };

        /// <summary>
        /// FSR selector indexes 0 to 4 run from UltraPerformance to UltraQuality, with Balanced as
        /// the fallback. FSRToloc below maps back, using 2 for unlisted values.
        /// </summary>
        private static FSRPlugin.Quality LocToFSRQuality(int locIndex) => locIndex switch
        {
            0 => FSRPlugin.Quality.UltraPerformance,
            1 => FSRPlugin.Quality.Performance,
            2 => FSRPlugin.Quality.Balanced,
            3 => FSRPlugin.Quality.Quality,
            4 => FSRPlugin.Quality.UltraQuality,
            _ => FSRPlugin.Quality.Balanced
        };

        private static int FSRToloc(FSRPlugin.Quality fsrQuality) => fsrQuality switch
        {
            FSRPlugin.Quality.UltraPerformance => 0,
            FSRPlugin.Quality.Performance => 1,
            FSRPlugin.Quality.Balanced => 2,
            FSRPlugin.Quality.Quality => 3,
            FSRPlugin.Quality.UltraQuality => 4,
            _ => 2
        };

        /// <summary>
        /// Extra sizes offered in windowed mode when the monitor doesn't list them.
        /// AddCommonWindowedResolutions skips any size larger than the current display.
        /// </summary>
        private static readonly Vector2Int[] CommonWindowedResolutions = new Vector2Int[]
        {
            new Vector2Int(1280, 720),
            new Vector2Int(1600, 900),
            new Vector2Int(1920, 1080),
            new Vector2Int(2560, 1440),
            new Vector2Int(3840, 2160),
        };

        /// <summary>
        /// Position in _availableResolution of the entry added for a custom windowed size, or -1
        /// when there is none. It has to be reset whenever the list is rebuilt from scratch.
        /// </summary>
        private int _windowedCustomResolutionIndex = -1;

        /// <summary>
        /// Captured in Awake from whether the limiter root and upscaler selector are active. These
        /// flags gate the visibility toggles below.
        /// </summary>
        private bool _enableFrameLimiter = true;
        private bool _enableUpscaler = true;

        private GCU3GraphicsSaveData _saveData;
        private GCU3GraphicsSaveModule _graphicsSaveModule;
        /// <summary>
        /// While true, selector callbacks return at once. It is set around programmatic
        /// TryForceIndex calls so that forcing one selector doesn't write back into pending values
        /// or trigger preset matching.
        /// </summary>
        private bool _stopUpdate;

        // Pending values (mirror the save model's fields). Set on selector change,
        // persisted only on Apply.
        private int _pendingVSyncCount = 1;
        private int _pendingFpsLimiterNoVsync = 60;
        private GCU3GraphicsPreset.GraphicsUpscalerType _pendingUpscaler = GCU3GraphicsPreset.GraphicsUpscalerType.TAA;
        private StreamlinePlugin.DLSSMode _pendingDlssQuality = StreamlinePlugin.DLSSMode.Balanced;
        private xess_quality_settings_t _pendingXessQuality = xess_quality_settings_t.XESS_QUALITY_SETTING_BALANCED;
        private FSRPlugin.Quality _pendingFsrQuality = FSRPlugin.Quality.Balanced;
        private GCU3GraphicsPreset.GraphicsModeOption _pendingGraphicsMode = GCU3GraphicsPreset.GraphicsModeOption.Quality;
        private GCU3GraphicsPreset.GraphicsModeOption _pendingHandheldGraphicsMode = GCU3GraphicsPreset.GraphicsModeOption.Quality;

        /// <summary>
        /// Holds the per-feature quality levels plus the QualityPreset tag that the preset selector
        /// shows. OnQualityChanged and OnPresetChange replace it as a whole.
        /// </summary>
        private GCU3GraphicsPreset.GraphicsPreset _pendingPreset;
        private bool _pendingVSyncEnabled;
        private bool _pendingHDREnabled;
        private bool _pendingPathTracingEnabled;
        private bool _pendingRayReconstructionEnabled;
        private GCU3GraphicsPreset.DisplayOption _pendingDisplayOption;

        private OptionsHDRCalibrationMenu _hdrMenu;
        private Button _hdrSettingsButton;
        private ButtonUIHandler _hdrSettingsButtonUIHandler;
        private OptionsMenusContainerModule _optionsMenusContainerModule;

        /// <summary>
        /// Reads the authored activity of these objects before ActiveFPSLimiter and
        /// ActiveResolutionScalingCarroussel start switching them. Read later, the flags would
        /// reflect the panel's own toggling.
        /// </summary>
        private void Awake()
        {
            _enableFrameLimiter = _fpsLimiterVsyncRoot != null && _fpsLimiterVsyncRoot.activeInHierarchy;
            _enableUpscaler = _upscalerSelector != null && _upscalerSelector.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Shows only the quality carousel of the pending upscaler, and none when upscaling is
        /// disabled for this panel.
        /// </summary>
        private void ActiveResolutionScalingCarroussel()
        {
            _DLSSRoot.SetActive(_enableUpscaler && _pendingUpscaler == GCU3GraphicsPreset.GraphicsUpscalerType.DLSS);
            _XeSSRoot.SetActive(_enableUpscaler && _pendingUpscaler == GCU3GraphicsPreset.GraphicsUpscalerType.XESS);
            _FSRRoot.SetActive(_enableUpscaler && _pendingUpscaler == GCU3GraphicsPreset.GraphicsUpscalerType.FSR);

            // Ray reconstruction appears only with DLSS. Unlike the carousels above,
            // _enableUpscaler does not gate it.
            if (_rayReconstructionRoot != null)
            {
                bool isDlss = _pendingUpscaler == GCU3GraphicsPreset.GraphicsUpscalerType.DLSS;
                _rayReconstructionRoot.SetActive(isDlss);
            }
        }

        // Maps a pending upscaler enum value to its index inside the selector. Selectors
        // only list platform-supported upscalers, so the index shifts left by the count
        // of unsupported enum slots located before the pending value.
        private int UpscalerToSelectorIndex(GCU3GraphicsPreset.GraphicsUpscalerType upscaler)
        {
            // Counts the supported slots below the pending value. With support [T,T,F,T,T] and an
            // upscaler value of 3, slots 0 and 1 count and slot 2 is skipped, which gives selector
            // index 2.
            int selectorIndex = 0;
            for (int i = 0; i < (int)upscaler; i++)
            {
                if (_UpscalerSupport[i])
                    selectorIndex++;
            }
            return selectorIndex;
        }

        // Returns the quality-slot value the runtime should pass to SetUpscaling
        // for the current pending upscaler selection. TAA and the others have no
        // quality slot and pass 0.
        private int PendingUpscalerMode()
        {
            // Each quality enum is passed as its raw integer. TriggerUpscalerChanged receives this
            // value together with the upscaler type.
            return _pendingUpscaler switch
            {
                GCU3GraphicsPreset.GraphicsUpscalerType.DLSS => (int)_pendingDlssQuality,
                GCU3GraphicsPreset.GraphicsUpscalerType.XESS => (int)_pendingXessQuality,
                GCU3GraphicsPreset.GraphicsUpscalerType.FSR => (int)_pendingFsrQuality,
                _ => 0
            };
        }

        /// <summary>
        /// Keeps the current windowed size in the list. If it matches an existing entry, any
        /// earlier inserted entry other than that one is removed and the matching index is
        /// returned. Otherwise the new
        /// size replaces the previous inserted entry and the list is sorted again. Returns the
        /// index of the entry to select.
        /// </summary>
        private int InsertResolutionIfNeeded(int width, int height)
        {
            // Expects a non-empty list, since the nearest entry is read straight away. Example:
            // with [1280x720, 1920x1080] and a window of 1500x900, the distances are 400 and 600,
            // so index 0 is nearest but not exact.
            int nearestResolutionIndex = GetNearestResolutionIndex(width, height);
            Resolution nearestResolution = _availableResolution[nearestResolutionIndex];
            if (nearestResolution.width == width
                && nearestResolution.height == height)
            {
                // An exact match makes any earlier custom entry unnecessary. If that entry sat
                // before the match, removing it shifts the match down one. Example: custom at 1
                // and a 1920x1080 match at 2 give a return value of 1.
                if (_windowedCustomResolutionIndex != -1 && _windowedCustomResolutionIndex != nearestResolutionIndex)
                {
                    _availableResolution.RemoveAt(_windowedCustomResolutionIndex);

                    if (_windowedCustomResolutionIndex < nearestResolutionIndex)
                        nearestResolutionIndex--;

                    _windowedCustomResolutionIndex = -1;
                }

                return nearestResolutionIndex;
            }

            // The inserted entry takes the display's current refresh rate, since it has no mode of
            // its own.
            Resolution insertedResolution = new Resolution { width = width, height = height, refreshRateRatio = Screen.currentResolution.refreshRateRatio };
            if (_windowedCustomResolutionIndex != -1)
                _availableResolution.RemoveAt(_windowedCustomResolutionIndex);

            // Places the new size after its nearest neighbour when that neighbour is narrower. In
            // the 1500x900 example, index 0 (1280 wide) becomes 1, which gives [1280x720,
            // 1500x900, 1920x1080].
            if (nearestResolutionIndex < _availableResolution.Count)
            {
                Resolution nearestExistingResolution = _availableResolution[nearestResolutionIndex];
                nearestResolutionIndex = (nearestExistingResolution.width < width)
                    ? nearestResolutionIndex + 1
                    : nearestResolutionIndex;
            }

            _availableResolution.Insert(nearestResolutionIndex, insertedResolution);
            // The re-sort keeps width-then-height order even when the nearest neighbour by
            // distance was not the right insertion point. The new position is then looked up by
            // value.
            _availableResolution = _availableResolution
                .OrderBy(r => r.width)
                .ThenBy(r => r.height)
                .ToList();

            _windowedCustomResolutionIndex = _availableResolution.IndexOf(insertedResolution);
            return _windowedCustomResolutionIndex;
        }

        /// <summary>
        /// Replaces _availableResolution entirely. Callers have to reset
        /// _windowedCustomResolutionIndex or recompute the selection afterwards.
        /// </summary>
        private void GetAllowedResolution(bool windowed)
        {
            // Screen.resolutions lists each size once per refresh rate. Grouping keeps the first
            // entry of each width and height, so the selector shows every size once.
            List<Resolution> resolutions = Screen.resolutions
                .GroupBy(r => new { r.width, r.height })
                .Select(g => g.First())
                .ToList();

            if (windowed)
                AddCommonWindowedResolutions(resolutions);

            _availableResolution = resolutions
                .OrderBy(r => r.width)
                .ThenBy(r => r.height)
                .ToList();
        }

        /// <summary>
        /// Adds a common size only when it fits within the current display in both dimensions and
        /// isn't already present. For example, 3840x2160 is skipped on a 2560x1440 display.
        /// </summary>
        private void AddCommonWindowedResolutions(List<Resolution> resolutions)
        {
            int currentMaxWidth = Screen.currentResolution.width;
            int currentMaxHeight = Screen.currentResolution.height;
            RefreshRate currentRefreshRate = Screen.currentResolution.refreshRateRatio;

            for (int i = 0; i < CommonWindowedResolutions.Length; i++)
            {
                Vector2Int common = CommonWindowedResolutions[i];
                // Exists runs over the list being built, so a size the monitor reports keeps the
                // monitor's own entry and refresh rate.
                if (common.x <= currentMaxWidth
                    && common.y <= currentMaxHeight
                    && !resolutions.Exists(r => r.width == common.x && r.height == common.y))
                {
                    resolutions.Add(new Resolution
                    {
                        width = common.x,
                        height = common.y,
                        refreshRateRatio = currentRefreshRate
                    });
                }
            }
        }

        /// <summary>
        /// Nearness is the sum of the width and height differences. The strict comparison keeps the
        /// earliest entry on ties, and an empty list yields 0.
        /// </summary>
        private int GetNearestResolutionIndex(int width, int height)
        {
            int nearestIndex = 0;
            int minDiff = int.MaxValue;
            for (int i = 0; i < _availableResolution.Count; i++)
            {
                Resolution res = _availableResolution[i];
                int diff = Mathf.Abs(res.width - width) + Mathf.Abs(res.height - height);
                if (diff < minDiff)
                {
                    minDiff = diff;
                    nearestIndex = i;
                }
            }
            return nearestIndex;
        }

        /// <summary>
        /// Builds the four VSync targets as the refresh rate divided by 4, 3, 2 and 1, in that
        /// order. A rate of 144 gives [36, 48, 72, 144], and 60 gives [15, 20, 30, 60].
        /// </summary>
        private void GetVsyncFrameLimiter(RefreshRate rate)
        {
            // Fractional rates are rounded first, so 60000/1001 (about 59.94 Hz) is treated as 60.
            int maxRefreshRate = Mathf.RoundToInt((float)rate.numerator / rate.denominator);

            _availableVsyncCount.Clear();

            for (int i = 3; i >= 0; i--)
            {
                // The division is between integers, so the quotient is truncated before RoundToInt
                // sees it. A rate of 100 over 3 gives 33.
                int drateInterval = Mathf.RoundToInt(maxRefreshRate / (i + 1));
                _availableVsyncCount.Add(drateInterval);
            }
        }

        /// <summary>
        /// Collects the refresh rates the display offers at its current size, in ascending Hz
        /// order. InitScreen shows them in the refresh rate selector.
        /// </summary>
        private void GetAllowedRefreshRate()
        {
            List<Resolution> allResolution = new List<Resolution>();
            _availableRefreshRate.Clear();

            allResolution = Screen.resolutions.ToList();

            // Rates are compared as numerator over denominator, so ratios such as 60000/1001 sort
            // by their real value.
            allResolution = allResolution
                .Where(x => x.width == Screen.currentResolution.width && x.height == Screen.currentResolution.height)
                .OrderBy(x => (float)x.refreshRateRatio.numerator / x.refreshRateRatio.denominator)
                .ToList();

            _availableRefreshRate = allResolution.Select(x => x.refreshRateRatio).ToList();
        }

        private void ToggleRefreshRateSelector()
        {
            // Hidden for the moment, refresh rate follows the monitor refresh rate.
            if (_refreshRateRoot != null)
                _refreshRateRoot.SetActive(false);
        }

        /// <summary>
        /// The two limiter controls are exclusive: the VSync divider shows while VSync is pending
        /// on, the free slider while it is off, and neither shows when the limiter was inactive at
        /// Awake.
        /// </summary>
        private void ActiveFPSLimiter()
        {
            if (_fpsLimiterNoVsyncRoot != null)
                _fpsLimiterNoVsyncRoot.SetActive(_enableFrameLimiter && !_pendingVSyncEnabled);

            if (_fpsLimiterVsyncRoot != null)
                _fpsLimiterVsyncRoot.SetActive(_enableFrameLimiter && _pendingVSyncEnabled);
        }

        /// <summary>
        /// Handles a pick in the quality preset selector. A concrete preset replaces the pending
        /// preset, then the dependent selectors are forced to match under _stopUpdate.
        /// </summary>
        private void OnPresetChange(int id, string indexString)
        {
            if (_stopUpdate)
                return;

            // The selector index is cast straight to the preset enum, so the order of the preset
            // labels has to follow the enum.
            GCU3GraphicsPreset.GraphicsQualityPreset preset = (GCU3GraphicsPreset.GraphicsQualityPreset)id;
            if (preset != GCU3GraphicsPreset.GraphicsQualityPreset.Custom)
            {
                ActiveResolutionScalingCarroussel();
                _pendingPreset = GCU3GraphicsSharedAssets.Instance.GetGraphicsPreset(preset).Preset;

                // Without this guard, each forced carousel would raise OnQualityChanged, which
                // would rebuild the preset from half-updated selectors and could move the preset
                // selector again.
                _stopUpdate = true;
                _upscalerSelector.TryForceIndex(UpscalerToSelectorIndex(_pendingUpscaler));
                _DLSSSelector.TryForceIndex(DLSSToLoc(_pendingDlssQuality));
                _XeSSSelector.TryForceIndex(XeSSToLoc(_pendingXessQuality));
                _FSRSelector.TryForceIndex(FSRToloc(_pendingFsrQuality));

                GCU3GraphicsPreset.GraphicsPreset p = _pendingPreset;
                foreach (QualitySettingCarousel carousel in _qualityCarousels)
                {
                    carousel.Selector.TryForceIndex(
                        IndexOfLevel(carousel, GetLevel(in p, carousel.Type))
                    );
                }
                if (_pathTracingSelector != null)
                    _pathTracingSelector.TryForceIndex(_pendingPathTracingEnabled ? 1 : 0);
                if (_rayReconstructionSelector != null)
                    _rayReconstructionSelector.TryForceIndex(_pendingRayReconstructionEnabled ? 1 : 0);
                _stopUpdate = false;
            }
            else
            {
                // Choosing Custom directly loads no preset. Pending values stay as they are, and
                // only the preset selector is moved, to entry 1.
                _qualityPresetSelector.TryForceIndex(1);
            }
        }

        private void OnGraphicsModeChange(int id, string indexString)
        {
            if (_stopUpdate)
                return;

            GCU3GraphicsPreset.GraphicsModeOption graphicsMode = (GCU3GraphicsPreset.GraphicsModeOption)id;

            // Without a Balanced entry the selector holds only two items, so the raw index does
            // not match the enum. The second entry is stepped past Balanced to the following
            // mode.
            if (!_graphicsModeHasBalancedOption && graphicsMode == GCU3GraphicsPreset.GraphicsModeOption.Balanced)
                graphicsMode = graphicsMode + 1;

            // Only the pending value changes here. The mode reaches the save data on Apply.
            _pendingGraphicsMode = graphicsMode;
        }

        private void OnHandheldGraphicsModeChange(int id, string indexString)
        {
            // Handheld graphics mode is hidden and intentionally not restored.
        }

        /// <summary>
        /// Shared by the three quality carousels, so it reads all three of them whichever one
        /// raised the event. The indexes pass through the Loc-to-quality maps with their Balanced
        /// fallbacks.
        /// </summary>
        private void OnUpscalerModeChanged(int id, string indexString)
        {
            if (_stopUpdate)
                return;

            _pendingDlssQuality = LocToDLSSToQuality(_DLSSSelector.CurrentIndex);
            _pendingXessQuality = LocToXeSSQuality(_XeSSSelector.CurrentIndex);
            _pendingFsrQuality = LocToFSRQuality(_FSRSelector.CurrentIndex);
        }

        /// <summary>
        /// Converts a visible selector index into an upscaler enum value by walking the support
        /// table. With support [T,T,F,T,T], id 2 skips slot 2 and resolves to slot 3.
        /// </summary>
        private void OnUpscalerTypeChanged(int id, string indexString)
        {
            if (_stopUpdate)
                return;

            // Selectors address the visible carrousel index. Unsupported enum values
            // must be skipped before resolving the new pending upscaler.
            int visibleIndex = 0;
            // If id matches no supported slot, _pendingUpscaler keeps its old value.
            for (int i = 0; i < 5; i++)
            {
                if (!_UpscalerSupport[i])
                    continue;
                if (visibleIndex == id)
                {
                    _pendingUpscaler = (GCU3GraphicsPreset.GraphicsUpscalerType)i;
                    break;
                }
                visibleIndex++;
            }

            // Ray reconstruction is only kept with DLSS. Its selector is reset under _stopUpdate
            // so OnRayReconstructionChanged doesn't run for the forced change.
            if (_pendingUpscaler != GCU3GraphicsPreset.GraphicsUpscalerType.DLSS)
            {
                _pendingRayReconstructionEnabled = false;
                if (_rayReconstructionSelector != null)
                {
                    _stopUpdate = true;
                    _rayReconstructionSelector.TryForceIndex(0);
                    _stopUpdate = false;
                }
            }

            ActiveResolutionScalingCarroussel();
        }

        /// <summary>
        /// Index 1 means On, matching the On/Off order used when the selector is initialized.
        /// </summary>
        private void OnPathTracingChanged(int id, string indexString)
        {
            if (_stopUpdate)
                return;

            // The scaling carousels are refreshed after the change, though their visibility
            // depends only on the pending upscaler and _enableUpscaler.
            _pendingPathTracingEnabled = id == 1;
            ActiveResolutionScalingCarroussel();
        }

        /// <summary>
        /// Stores the choice only. OnUpscalerTypeChanged and InitQualities turn it off whenever the
        /// pending upscaler isn't DLSS.
        /// </summary>
        private void OnRayReconstructionChanged(int id, string indexString)
        {
            if (_stopUpdate)
                return;

            _pendingRayReconstructionEnabled = id == 1;
        }

        /// <summary>
        /// Rebuilds the preset from the current position of every quality carousel, then tags it
        /// with the first stock preset it equals, or Custom.
        /// </summary>
        private void OnQualityChanged(int id, string indexString)
        {
            if (_stopUpdate)
                return;

            // Starts from the pending preset so fields that no carousel covers keep their values.
            GCU3GraphicsPreset.GraphicsPreset candidate = _pendingPreset;
            candidate.Quality = GCU3GraphicsPreset.GraphicsQualityLevel.High;

            // Each selector index must fall within that carousel's Options list, because the level
            // is read by position.
            foreach (QualitySettingCarousel carousel in _qualityCarousels)
            {
                int index = carousel.Selector.CurrentIndex;
                SetLevel(ref candidate, carousel.Type, carousel.Options[index].Level);
            }

            // Matching reads the selectors rather than the candidate. The two hold the same levels
            // here, because the candidate was just built from those selectors.
            GCU3GraphicsPreset.GraphicsQualityPreset matchedPreset = TryMatchQualityPreset(out GCU3GraphicsPreset.GraphicsQualityPreset matched)
                ? matched
                : GCU3GraphicsPreset.GraphicsQualityPreset.Custom;

            candidate.QualityPreset = matchedPreset;

            // Forcing the preset selector without the guard would run OnPresetChange and replace
            // the user's custom levels with the stock preset.
            _stopUpdate = true;
            _qualityPresetSelector.TryForceIndex((int)matchedPreset);
            _stopUpdate = false;
            _pendingPreset = candidate;
        }

        // Compares the candidate quality vector against each known preset's stored
        // fields on the playing asset. Returns the first preset that matches all
        // candidate fields, or Custom if none match (or the shared asset is missing).
        private bool TryMatchQualityPreset(out GCU3GraphicsPreset.GraphicsQualityPreset matchedPreset)
        {
            matchedPreset = GCU3GraphicsPreset.GraphicsQualityPreset.Custom;
            if (GCU3GraphicsSharedAssets.Instance == null)
                return false;

            // Preset enum values 1 to 4 are tried in order, and the first match wins. An asset
            // missing for a value is skipped.
            for (int i = 1; i <= 4; i++)
            {
                GCU3GraphicsPreset.GraphicsQualityPreset candidate = (GCU3GraphicsPreset.GraphicsQualityPreset)i;
                GCU3GraphicsPreset asset = GCU3GraphicsSharedAssets.Instance.GetGraphicsPreset(candidate);
                if (asset == null)
                    continue;

                GCU3GraphicsPreset.GraphicsPreset preset = asset.Preset;
                bool matches = true;
                // Only fields that have a carousel are compared, so two presets differing only in
                // uncovered fields match the same selection.
                foreach (QualitySettingCarousel carousel in _qualityCarousels)
                {
                    GCU3GraphicsPreset.GraphicsQualityLevel expected = GetLevel(in preset, carousel.Type);
                    if (carousel.Options[carousel.Selector.CurrentIndex].Level != expected)
                    {
                        matches = false;
                        break;
                    }
                }
                if (matches)
                {
                    matchedPreset = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Shared handler for the display mode, resolution, refresh rate, VSync, VSync divider and
        /// HDR selectors. It re-reads all of them and updates the pending screen values together.
        /// </summary>
        private void OnScreenChange(int id, string indexString)
        {
            if (_stopUpdate)
                return;

            // The display option comes straight from the selector index, so the display mode
            // labels have to follow the DisplayOption order.
            GCU3GraphicsPreset.DisplayOption fullscreen = (GCU3GraphicsPreset.DisplayOption)_fullscreenSelector.CurrentIndex;
            _pendingVSyncEnabled = _VsyncSelector.CurrentIndex == 1;
            _pendingHDREnabled = _HDRSelector.CurrentIndex == 1;
            // Inverse of the 3 - (count - 1) mapping used when the divider selector is filled.
            // Index 3 gives a count of 1 (full rate), and index 0 gives 4.
            _pendingVSyncCount = 4 - _fpsLimiterSelectorVsync.CurrentIndex;

            // Skip the (expensive) display matching pass when the user only toggled
            // another pending screen setting, e.g. VSync or the vsync divider.
            if (_pendingDisplayOption != fullscreen)
            {
                // Captures the selected size before the list is rebuilt, because the rebuild
                // invalidates the current index.
                Resolution r = new Resolution
                {
                    width = _availableResolution[_resolutionSelector.CurrentIndex].width,
                    height = _availableResolution[_resolutionSelector.CurrentIndex].height,
                    refreshRateRatio = Screen.currentResolution.refreshRateRatio,
                };

                // Drop any session-inserted windowed entry before re-enumerating,
                // so switching mode resets the list and selects monitor's nearest resolution.
                if (_windowedCustomResolutionIndex != -1)
                {
                    _availableResolution.RemoveAt(_windowedCustomResolutionIndex);
                    _windowedCustomResolutionIndex = -1;
                }

                // Windowed mode keeps the exact previous size, inserting it if needed. Other modes
                // snap to the nearest size the monitor lists.
                bool isWindowed = fullscreen == GCU3GraphicsPreset.DisplayOption.Windowed;
                GetAllowedResolution(isWindowed);
                int indexResolution = isWindowed
                    ? InsertResolutionIfNeeded(r.width, r.height)
                    : GetNearestResolutionIndex(r.width, r.height);

                _resolutionSelector.Initialize(_availableResolution.Select(r => $"{r.width}x{r.height}").ToList(), indexResolution, false);
            }

            _pendingDisplayOption = fullscreen;
            ActiveFPSLimiter();
            ToggleRefreshRateSelector();
            RefreshHDRSettingsButton();
        }

        /// <summary>
        /// Enables the HDR calibration button only when HDR output is available and HDR is pending
        /// on. The root itself is always shown when present.
        /// </summary>
        private void RefreshHDRSettingsButton()
        {
            if (_hdrSettingsRoot == null)
                return;

            _hdrSettingsRoot.SetActive(true);

            bool selected = HDROutputUtility.IsHDROutputAvailable && _pendingHDREnabled;
            // The button and its handler are looked up once, including inactive children, and then
            // reused.
            if (_hdrSettingsButton == null)
            {
                _hdrSettingsButton = _hdrSettingsRoot.GetComponentInChildren<Button>(true);
                _hdrSettingsButtonUIHandler = _hdrSettingsRoot.GetComponentInChildren<ButtonUIHandler>(true);
            }

            if (_hdrSettingsButton != null)
                _hdrSettingsButton.interactable = selected;

            if (_hdrSettingsButtonUIHandler != null)
            {
                bool disabled = !selected;
                _hdrSettingsButtonUIHandler.SetDisabled(in disabled);
            }
        }

        /// <summary>
        /// Public and marked Preserve so the build's code stripping keeps it, since nothing in this
        /// class calls it directly.
        /// </summary>
        [UnityEngine.Scripting.Preserve]
        public void OnHDRCalibrationButtonPressed()
        {
            if (_hdrMenu == null)
            {
                // The calibration menu is fetched lazily from the options container module.
                // Without that module, the press does nothing.
                if (!GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out OptionsMenusContainerModule optionsMenusContainerModule))
                    return;

                _hdrMenu = optionsMenusContainerModule.PrefabInstance.OptionsHDRCalibrationMenu;
                _hdrMenu.Initialize(false);
                // Subscribed only on first creation, because _hdrMenu is cached afterwards, which
                // avoids stacking handlers. OnDestroy removes it.
                _hdrMenu.MenuHidden += OnHDROptionsChange;
            }

            _hdrMenu.Show();
        }

        /// <summary>
        /// Writes straight into the save data rather than into pending fields, so calibration is
        /// kept even without Apply. It is persisted by the next TrySave.
        /// </summary>
        private void OnHDROptionsChange()
        {
            _saveData.HDRDisplayMaxBrightness = HDROutputUtility.DisplayMaxBrightness;
            _saveData.HDRCurveTime = _hdrMenu.GetSliderValue();
        }

        /// <summary>
        /// Slider callback for the no-VSync limiter. It also re-reads the VSync selectors so the
        /// limiter roots reflect both controls.
        /// </summary>
        private void OnFPSChange(float newValue)
        {
            if (_stopUpdate)
                return;

            _pendingVSyncEnabled = _VsyncSelector.CurrentIndex == 1;
            // The cast truncates, so a slider value of 59.7 stores 59.
            _pendingFpsLimiterNoVsync = (int)newValue;
            _pendingVSyncCount = 4 - _fpsLimiterSelectorVsync.CurrentIndex;

            ActiveFPSLimiter();
        }

        /// <summary>
        /// Listens to the quality controller's resize event. In windowed mode, a new window size is
        /// inserted into the list and selected.
        /// </summary>
        private void OnWindowResolutionChange(int width, int height)
        {
            // We must do nothing when not windowed
            GCU3GraphicsPreset.DisplayOption fullscreen = GCU3GraphicsPreset.FullscreenModeToDisplayOption(Screen.fullScreenMode);
            if (fullscreen != GCU3GraphicsPreset.DisplayOption.Windowed)
                return;

            int indexResolution = InsertResolutionIfNeeded(width, height);
            _resolutionSelector.Initialize(_availableResolution.Select(r => $"{r.width}x{r.height}").ToList(), indexResolution, false);
        }

        // --- Real-time monitor change detection (refresh rates + monitor hot-swap) ---

        private IEnumerator PollDisplayChange()
        {
            // Uses real time, so polling continues when the game's time scale is zero, as in pause
            // menus.
            WaitForSecondsRealtime wait = new WaitForSecondsRealtime(0.5f);
            DisplayInfo currentDisplay = Screen.mainWindowDisplayInfo;
            while (true)
            {
                yield return wait;
                DisplayInfo newDisplay = Screen.mainWindowDisplayInfo;
                // Only a change of the main window's display triggers a rebuild.
                if (!newDisplay.Equals(currentDisplay))
                {
                    currentDisplay = newDisplay;
                    OnMonitorChanged();
                }
            }
        }

        /// <summary>
        /// Rebuilds the resolution, refresh rate and VSync lists for the new monitor while keeping
        /// the current display mode.
        /// </summary>
        private void OnMonitorChanged()
        {
            // The old custom index refers to the list about to be replaced, so it is cleared
            // before the rebuild.
            _windowedCustomResolutionIndex = -1;

            GCU3GraphicsPreset.DisplayOption displayOption = GCU3GraphicsPreset.FullscreenModeToDisplayOption(Screen.fullScreenMode);
            bool isWindowed = displayOption == GCU3GraphicsPreset.DisplayOption.Windowed;
            GetAllowedResolution(isWindowed);
            GetAllowedRefreshRate();

            int indexResolution = isWindowed
                ? InsertResolutionIfNeeded(Screen.width, Screen.height)
                : GetNearestResolutionIndex(Screen.currentResolution.width, Screen.currentResolution.height);
            _resolutionSelector.Initialize(_availableResolution.Select(r => $"{r.width}x{r.height}").ToList(), indexResolution, false);

            GetVsyncFrameLimiter(Screen.currentResolution.refreshRateRatio);

            // Keeps the divider selector's current position within the new four-entry list, so it
            // stays at the same slot even though the rates change.
            int nudgedVsyncIndex = Mathf.Clamp(_fpsLimiterSelectorVsync.CurrentIndex, 0, _availableVsyncCount.Count - 1);
            _fpsLimiterSelectorVsync.Initialize(_availableVsyncCount.Select(r => $"{r} Fps").ToList(), nudgedVsyncIndex, false);
        }

        /// <summary>
        /// Commits the pending values to the save data, then applies screen, VSync, frame rate and
        /// HDR settings to the engine, raises the change events and saves. It does nothing once
        /// OnDisable has cleared _saveData.
        /// </summary>
        public void ApplyPendingSettings()
        {
            if (_saveData == null)
                return;

            // Display mode and resolution are not copied into the save data.
            // ApplyPendingScreenSettings hands them to Screen instead.
            _saveData.Preset = _pendingPreset;
            _saveData.VSyncEnabled = _pendingVSyncEnabled;
            _saveData.VSyncCount = _pendingVSyncCount;
            _saveData.FpsLimiterNoVsync = _pendingFpsLimiterNoVsync;
            _saveData.Upscaler = _pendingUpscaler;
            _saveData.DlssQuality = _pendingDlssQuality;
            _saveData.XessQuality = _pendingXessQuality;
            _saveData.FsrQuality = _pendingFsrQuality;
            _saveData.HDREnabled = _pendingHDREnabled;
            _saveData.GraphicsMode = _pendingGraphicsMode;
            _saveData.HandheldGraphicsMode = _pendingHandheldGraphicsMode;
            _saveData.PathTracingEnabled = _pendingPathTracingEnabled;
            _saveData.RayReconstructionEnabled = _pendingRayReconstructionEnabled;

            ApplyPendingScreenSettings();

            // VSync count: 0 disables VSync.
            QualitySettings.vSyncCount = _pendingVSyncEnabled ? _pendingVSyncCount : 0;
            // Set whatever the VSync state. Unity ignores targetFrameRate on desktop while
            // vSyncCount is non-zero, so the slider only takes effect with VSync off.
            Application.targetFrameRate = _pendingFpsLimiterNoVsync;

            HDROutputUtility.SetDisplayHDROutput(_pendingHDREnabled);
            // The events fire after the save data is updated, so listeners read the new values.
            _saveData.TriggerSettingsChanged();
            _saveData.TriggerUpscalerChanged(_pendingUpscaler, PendingUpscalerMode());

            _graphicsSaveModule.TrySave();
        }

        /// <summary>
        /// Resets pending values to a fresh profile's defaults and updates the selectors. Nothing
        /// is written until Apply, and display mode and resolution are left untouched.
        /// </summary>
        public void RevertPendingSettingsToDefault()
        {
            if (_saveData == null)
                return;

            // A newly constructed profile serves as the source of default values.
            GCU3GraphicsSaveData.GCU3GraphicsSaveProfileData defaults = new GCU3GraphicsSaveData.GCU3GraphicsSaveProfileData();

            _pendingPreset = defaults.Preset;
            _pendingVSyncEnabled = defaults.VSyncEnabled;
            _pendingVSyncCount = defaults.VSyncCount;
            _pendingFpsLimiterNoVsync = defaults.FrameLimiterNoVsync;
            _pendingUpscaler = defaults.AntiAliasingQuality;

            // A default upscaler the hardware doesn't support would have no selector entry, so TAA
            // is used instead.
            if (!_UpscalerSupport[(int)_pendingUpscaler])
                _pendingUpscaler = GCU3GraphicsPreset.GraphicsUpscalerType.TAA;

            _pendingDlssQuality = defaults.DlssQuality;
            _pendingXessQuality = defaults.XessQuality;
            _pendingFsrQuality = defaults.FsrQuality;
            _pendingHDREnabled = defaults.HDREnabled;
            _pendingGraphicsMode = defaults.GraphicsMode;
            _pendingHandheldGraphicsMode = defaults.HandheldGraphicsMode;
            _pendingPathTracingEnabled = defaults.PathTracingEnabled;
            _pendingRayReconstructionEnabled = defaults.RayReconstructionEnabled;

            // Selectors are moved under _stopUpdate, so their callbacks don't overwrite the
            // defaults just loaded.
            RefreshSelectorsFromPending();
        }

        /// <summary>
        /// Applies the selected resolution and the pending display mode through
        /// Screen.SetResolution, unless they already match the screen.
        /// </summary>
        private void ApplyPendingScreenSettings()
        {
            Resolution r = new Resolution
            {
                width = _availableResolution[_resolutionSelector.CurrentIndex].width,
                height = _availableResolution[_resolutionSelector.CurrentIndex].height,
                refreshRateRatio = Screen.currentResolution.refreshRateRatio,
            };

            // Windowed requests are compared against MaximizedWindow below so that a maximized
            // window at the display's size stays maximized.
            FullScreenMode fullscreenMode = GCU3GraphicsPreset.DisplayOptionToFullscreenMode(_pendingDisplayOption);

            // Keep the maximized window when the requested windowed size already matches the display
            if (fullscreenMode == FullScreenMode.Windowed
                && Screen.fullScreenMode == FullScreenMode.MaximizedWindow
                && r.width == Screen.currentResolution.width
                && r.height == Screen.currentResolution.height)
            {
                fullscreenMode = FullScreenMode.MaximizedWindow;
            }

            // Because r carries the current refresh rate, only size and mode can differ here.
            // Skipping an unchanged call avoids resetting the window.
            if (r.width == Screen.currentResolution.width
                && r.height == Screen.currentResolution.height
                && r.refreshRateRatio.numerator == Screen.currentResolution.refreshRateRatio.numerator
                && r.refreshRateRatio.denominator == Screen.currentResolution.refreshRateRatio.denominator
                && fullscreenMode == Screen.fullScreenMode)
                return;

            Screen.SetResolution(r.width, r.height, fullscreenMode, r.refreshRateRatio);
        }

        /// <summary>
        /// Moves every selector to its pending value with callbacks muted, then refreshes
        /// visibility once the guard is lifted.
        /// </summary>
        private void RefreshSelectorsFromPending()
        {
            _stopUpdate = true;

            _VsyncSelector.TryForceIndex(_pendingVSyncEnabled ? 1 : 0);
            // A VSync count of 1 gives index 3 (full rate), and a count of 4 gives index 0, the
            // same mapping InitScreen uses.
            _fpsLimiterSelectorVsync.TryForceIndex(3 - (_pendingVSyncCount - 1));
            // The slider takes a normalized position, so 120 pending FPS is placed at 0.4.
            _fpsLimiterSelectorNoVsync.ComputeNormalizedValueForSlider(_pendingFpsLimiterNoVsync / (float)MAX_FPS_SELECTION);
            _HDRSelector.TryForceIndex(_pendingHDREnabled ? 1 : 0);
            _graphicsModeSelector.TryForceIndex((int)_pendingGraphicsMode);

            _qualityPresetSelector.TryForceIndex((int)_pendingPreset.QualityPreset);
            foreach (QualitySettingCarousel carousel in _qualityCarousels)
            {
                carousel.Selector.TryForceIndex(
                    IndexOfLevel(carousel, GetLevel(in _pendingPreset, carousel.Type))
                );
            }
            _upscalerSelector.TryForceIndex(UpscalerToSelectorIndex(_pendingUpscaler));
            _DLSSSelector.TryForceIndex(DLSSToLoc(_pendingDlssQuality));
            _XeSSSelector.TryForceIndex(XeSSToLoc(_pendingXessQuality));
            _FSRSelector.TryForceIndex(FSRToloc(_pendingFsrQuality));

            if (_pathTracingSelector != null)
                _pathTracingSelector.TryForceIndex(_pendingPathTracingEnabled ? 1 : 0);

            if (_rayReconstructionSelector != null)
                _rayReconstructionSelector.TryForceIndex(_pendingRayReconstructionEnabled ? 1 : 0);

            // The guard is cleared before the visibility refresh because those helpers read
            // pending state, not selectors.
            _stopUpdate = false;

            ActiveResolutionScalingCarroussel();
            ActiveFPSLimiter();
            RefreshHDRSettingsButton();
        }

        /// <summary>
        /// Builds the screen selectors from the current display and the pending values. It runs
        /// after ReadPendingFromSave, and callbacks are attached last so filling the selectors
        /// doesn't trigger OnScreenChange.
        /// </summary>
        private void InitScreen()
        {
            // Type screen
            _windowedCustomResolutionIndex = -1;
            GCU3GraphicsPreset.DisplayOption displayOption = GCU3GraphicsPreset.FullscreenModeToDisplayOption(Screen.fullScreenMode);
            // Windowed mode adds the common sizes, and the current window size may be inserted
            // below.
            GetAllowedResolution(displayOption == GCU3GraphicsPreset.DisplayOption.Windowed);

            GetAllowedRefreshRate();

            int indexResolution = 0;
            if (displayOption == GCU3GraphicsPreset.DisplayOption.Windowed)
                indexResolution = InsertResolutionIfNeeded(Screen.width, Screen.height);
            else
                indexResolution = GetNearestResolutionIndex(Screen.currentResolution.width, Screen.currentResolution.height);

            // The On/Off strings serve VSync and HDR, with index 1 as On.
            List<string> displayStrList = GCU3UIHelper.ComputeLocalizedTextsList(_fullscreenLocalizedStringsList);
            List<string> onOffStrList = GCU3UIHelper.ComputeLocalizedTextsList(_OnOffLocalizedStringsList);

            // Remove the first display mode option
            if (displayStrList.Count > 2)
                displayStrList.RemoveAt(0);

            _fullscreenSelector.Initialize(displayStrList, (int)displayOption, false);
            _resolutionSelector.Initialize(_availableResolution.Select(r => $"{r.width}x{r.height}").ToList(), indexResolution, false);

            ToggleRefreshRateSelector();

            // Falls back to the first rate when the current one isn't listed, since FindIndex
            // returns -1.
            int refreshRateIndex = _availableRefreshRate.FindIndex(r => r.numerator == Screen.currentResolution.refreshRateRatio.numerator && r.denominator == Screen.currentResolution.refreshRateRatio.denominator);
            refreshRateIndex = Mathf.Max(refreshRateIndex, 0);
            // Rates are shown rounded to two decimals, so 60000/1001 reads as 59.94 Hz.
            _refreshRateSelector.Initialize(_availableRefreshRate.Select(r => $"{Mathf.RoundToInt((float)r.numerator / r.denominator * 100) / 100f} Hz").ToList(), refreshRateIndex, false);

            _VsyncSelector.Initialize(onOffStrList, _pendingVSyncEnabled ? 1 : 0, false);

            GetVsyncFrameLimiter(Screen.currentResolution.refreshRateRatio);
            // Labels come from GetVsyncFrameLimiter. A pending count of 2 selects index 2, the
            // half-rate entry.
            _fpsLimiterSelectorVsync.Initialize(_availableVsyncCount.Select(r => $"{r} Fps").ToList(), 3 - (_pendingVSyncCount - 1), false);

            _fpsLimiterSelectorNoVsync.ComputeNormalizedValueForSlider(_pendingFpsLimiterNoVsync / (float)MAX_FPS_SELECTION);
            // The accelerator is added only if missing, so repeated initialization doesn't stack
            // components.
            if (_fpsLimiterSelectorNoVsync.Slider.GetComponent<SliderNavigationAccelerator>() == null)
                _fpsLimiterSelectorNoVsync.Slider.gameObject.AddComponent<SliderNavigationAccelerator>();

            _HDRSelector.Initialize(onOffStrList, _pendingHDREnabled ? 1 : 0, false);

            if (_hdrSelectorRoot != null)
                _hdrSelectorRoot.SetActive(HDROutputUtility.IsHDROutputAvailable);

            RefreshHDRSettingsButton();
            ActiveFPSLimiter();

            // Several selectors share OnScreenChange, which re-reads them all, so the order of
            // subscription doesn't matter.
            _fullscreenSelector.SelectionChanged += OnScreenChange;
            _resolutionSelector.SelectionChanged += OnScreenChange;
            _VsyncSelector.SelectionChanged += OnScreenChange;
            _fpsLimiterSelectorVsync.SelectionChanged += OnScreenChange;
            _fpsLimiterSelectorNoVsync.ValueModified += OnFPSChange;
            _HDRSelector.SelectionChanged += OnScreenChange;
            _refreshRateSelector.SelectionChanged += OnScreenChange;
        }

        /// <summary>
        /// Probes upscaler support, drops unsupported entries from the upscaler labels, and selects
        /// the visible index of the pending upscaler. The support table it fills is read by every
        /// later upscaler index mapping.
        /// </summary>
        private void InitResolutionScaling()
        {
            List<string> scalingStr = GCU3UIHelper.ComputeLocalizedTextsList(_resolutionScalingStringsList);
            List<string> dlssStr = GCU3UIHelper.ComputeLocalizedTextsList(_DLSSLocalizedStringsList);
            List<string> xessStr = GCU3UIHelper.ComputeLocalizedTextsList(_XeSSLocalizedStringsList);

            List<string> fsrStr = GCU3UIHelper.ComputeLocalizedTextsList(_FSRLocalizedStringsList);

            // Slots 0 and 1 are always available. Slots 2 to 4 depend on the XeSS, Streamline and
            // FSR runtime checks.
            _UpscalerSupport[0] = true;
            _UpscalerSupport[1] = true;
            _UpscalerSupport[2] = Intel.XeSS.IsFeatureSupported();
            _UpscalerSupport[3] = StreamlinePlugin.IsSupported();
            _UpscalerSupport[4] = FSRPlugin.IsSupported();

            // Converts the pending enum value to a visible index. With support [T,T,F,T,T] and a
            // saved value of 3, slot 2 is removed from the labels and the index drops to 2.
            int savedUpscaler = (int)_pendingUpscaler;
            int visibleIndex = savedUpscaler;
            int removedCount = 0;
            for (int i = 0; i < 5; i++)
            {
                if (!_UpscalerSupport[i])
                {
                    if (i < savedUpscaler)
                        visibleIndex--;

                    // Each removal shifts later labels left, so the removal position is corrected
                    // by the number already removed.
                    scalingStr.RemoveAt(i - removedCount);
                    removedCount++;
                }
            }

            _upscalerSelector.Initialize(scalingStr, visibleIndex, false);

            _DLSSSelector.Initialize(dlssStr, DLSSToLoc(_pendingDlssQuality), false);

            _XeSSSelector.Initialize(xessStr, XeSSToLoc(_pendingXessQuality), false);

            _FSRSelector.Initialize(fsrStr, FSRToloc(_pendingFsrQuality), false);

            ActiveResolutionScalingCarroussel();

            // Attached after Initialize, so the initial selection doesn't fire the upscaler
            // callbacks.
            _upscalerSelector.SelectionChanged += OnUpscalerTypeChanged;
            _DLSSSelector.SelectionChanged += OnUpscalerModeChanged;
            _XeSSSelector.SelectionChanged += OnUpscalerModeChanged;
            _FSRSelector.SelectionChanged += OnUpscalerModeChanged;
        }

        /// <summary>
        /// A null label becomes an empty string rather than being skipped, so label positions stay
        /// aligned with Options indexes.
        /// </summary>
        private static List<string> BuildLabels(QualitySettingCarousel carousel)
        {
            List<string> labels = new List<string>(carousel.Options.Count);
            for (int i = 0; i < carousel.Options.Count; i++)
            {
                LocalizedString label = carousel.Options[i].Label;
                // The label text is read when the list is built and is not refreshed afterwards.
                labels.Add(label == null ? string.Empty : label.Text);
            }
            return labels;
        }

        /// <summary>
        /// Returns the first option whose level matches.
        /// </summary>
        private static int IndexOfLevel(QualitySettingCarousel carousel, GCU3GraphicsPreset.GraphicsQualityLevel level)
        {
            for (int i = 0; i < carousel.Options.Count; i++)
            {
                if (carousel.Options[i].Level == level)
                    return i;
            }
            // A level missing from the carousel falls back to its first option instead of failing.
            return 0;
        }

        /// <summary>
        /// Reads the preset field that a carousel type controls. Types without a case report High.
        /// </summary>
        private static GCU3GraphicsPreset.GraphicsQualityLevel GetLevel(
            in GCU3GraphicsPreset.GraphicsPreset preset,
            GCU3StandaloneQualityController.QualityType type)
        {
            switch (type)
            {
                case GCU3StandaloneQualityController.QualityType.Shadow: return preset.ShadowQuality;
                case GCU3StandaloneQualityController.QualityType.Reflections: return preset.ReflectionsQuality;
                case GCU3StandaloneQualityController.QualityType.Atmosphere: return preset.AtmosphereQuality;
                case GCU3StandaloneQualityController.QualityType.Vehicles: return preset.VehiclesQuality;
                case GCU3StandaloneQualityController.QualityType.Environment: return preset.EnvironmentQuality;
                case GCU3StandaloneQualityController.QualityType.Textures: return preset.TexturesQuality;
                case GCU3StandaloneQualityController.QualityType.Particles: return preset.ParticlesQuality;
                case GCU3StandaloneQualityController.QualityType.PostProcessing: return preset.PostProcessingQuality;
                case GCU3StandaloneQualityController.QualityType.Lighting: return preset.LightingQuality;
                case GCU3StandaloneQualityController.QualityType.Mirrors: return preset.MirrorsQuality;
                default: return GCU3GraphicsPreset.GraphicsQualityLevel.High;
            }
        }

        /// <summary>
        /// Writes the level into the preset field for that type. Types without a case leave the
        /// preset unchanged.
        /// </summary>
        private static void SetLevel(
            ref GCU3GraphicsPreset.GraphicsPreset preset,
            GCU3StandaloneQualityController.QualityType type,
            GCU3GraphicsPreset.GraphicsQualityLevel level)
        {
            switch (type)
            {
                case GCU3StandaloneQualityController.QualityType.Shadow: preset.ShadowQuality = level; break;
                case GCU3StandaloneQualityController.QualityType.Reflections: preset.ReflectionsQuality = level; break;
                case GCU3StandaloneQualityController.QualityType.Atmosphere: preset.AtmosphereQuality = level; break;
                case GCU3StandaloneQualityController.QualityType.Vehicles: preset.VehiclesQuality = level; break;
                case GCU3StandaloneQualityController.QualityType.Environment: preset.EnvironmentQuality = level; break;
                case GCU3StandaloneQualityController.QualityType.Textures: preset.TexturesQuality = level; break;
                case GCU3StandaloneQualityController.QualityType.Particles: preset.ParticlesQuality = level; break;
                case GCU3StandaloneQualityController.QualityType.PostProcessing: preset.PostProcessingQuality = level; break;
                case GCU3StandaloneQualityController.QualityType.Lighting: preset.LightingQuality = level; break;
                case GCU3StandaloneQualityController.QualityType.Mirrors: preset.MirrorsQuality = level; break;
            }
        }

        /// <summary>
        /// Fills the graphics mode, preset, quality carousel, path tracing and ray reconstruction
        /// selectors from pending values and attaches their callbacks.
        /// </summary>
        private void InitQualities()
        {
            List<string> storedQualityStr = GCU3UIHelper.ComputeLocalizedTextsList(_presetLocalizedStringsList);
            List<string> onOffStr = GCU3UIHelper.ComputeLocalizedTextsList(_OnOffLocalizedStringsList);
            List<string> graphicsModeStr = GCU3UIHelper.ComputeLocalizedTextsList(_graphicsModeLocalizedStringsList);
            List<string> handheldGraphicsModeStr = GCU3UIHelper.ComputeLocalizedTextsList(_handheldGraphicsModeLocalizedStringsList);
            // Without a Balanced mode, the second label is dropped, which leaves two entries.
            // OnGraphicsModeChange maps index 1 past Balanced.
            if (!_graphicsModeHasBalancedOption)
            {
                graphicsModeStr.RemoveAt(1);
                handheldGraphicsModeStr.RemoveAt(1);
            }
            // Handheld graphics mode is kept as an override path, but hidden from the UI.
            handheldGraphicsModeStr.RemoveAt(1);

            _graphicsModeSelector.Initialize(graphicsModeStr, (int)_pendingGraphicsMode, false);

            _qualityPresetSelector.Initialize(storedQualityStr, (int)_pendingPreset.QualityPreset, false);

            GCU3GraphicsPreset.GraphicsPreset preset = _pendingPreset;
            foreach (QualitySettingCarousel carousel in _qualityCarousels)
            {
                carousel.Selector.Initialize(
                    BuildLabels(carousel),
                    IndexOfLevel(carousel, GetLevel(in preset, carousel.Type)),
                    false);
                carousel.Selector.SelectionChanged += OnQualityChanged;
            }

            // Without hardware ray tracing, both path tracing and ray reconstruction are forced
            // off and the row with its separator is hidden.
            if (_pathTracingSelector != null)
            {
                bool supported = SystemInfo.supportsRayTracing;
                if (!supported)
                {
                    _pendingPathTracingEnabled = false;
                    _pendingRayReconstructionEnabled = false;
                }

                if (_pathTracingRoot != null)
                    _pathTracingRoot.SetActive(supported);
                if (_pathTracingSeparatorRoot != null)
                    _pathTracingSeparatorRoot.SetActive(supported);

                _pathTracingSelector.Initialize(onOffStr, _pendingPathTracingEnabled ? 1 : 0, false);
                // Unsubscribing before subscribing keeps a single handler attached when this runs
                // more than once.
                _pathTracingSelector.SelectionChanged -= OnPathTracingChanged;
                _pathTracingSelector.SelectionChanged += OnPathTracingChanged;
            }

            if (_rayReconstructionSelector != null)
            {
                // RR is forced Off unless the DLSS upscaler is active.
                if (_pendingUpscaler != GCU3GraphicsPreset.GraphicsUpscalerType.DLSS)
                    _pendingRayReconstructionEnabled = false;

                // Uses dedicated labels when they are configured, and otherwise falls back to the
                // plain On/Off strings.
                List<string> rayRecStrings = GCU3UIHelper.ComputeLocalizedTextsList(_rayReconstructionAutoOffLocalizedStringsList);
                if (rayRecStrings == null || rayRecStrings.Count == 0)
                    rayRecStrings = onOffStr;

                _rayReconstructionSelector.Initialize(rayRecStrings, _pendingRayReconstructionEnabled ? 1 : 0, false);
                _rayReconstructionSelector.SelectionChanged -= OnRayReconstructionChanged;
                _rayReconstructionSelector.SelectionChanged += OnRayReconstructionChanged;
            }

            _graphicsModeSelector.SelectionChanged += OnGraphicsModeChange;
            _handheldGraphicsModeSelector.SelectionChanged += OnHandheldGraphicsModeChange;
            _qualityPresetSelector.SelectionChanged += OnPresetChange;
        }

        /// <summary>
        /// Detaches from the calibration menu, which belongs to the options container and can
        /// outlive this panel.
        /// </summary>
        private void OnDestroy()
        {
            if (_hdrMenu != null)
            {
                _hdrMenu.MenuHidden -= OnHDROptionsChange;
                _hdrMenu = null;
            }
        }

        /// <summary>
        /// Loads the save module and data, copies them into pending fields, then builds the screen,
        /// upscaler and quality selectors in that order. The quality step relies on the upscaler
        /// value read earlier.
        /// </summary>
        protected override void Initialize()
        {
            _graphicsSaveModule = GCU3SaveStrategy.Instance.GetModule<GCU3GraphicsSaveModule>();
            _saveData = _graphicsSaveModule.GraphicsSaveData;

            // Pending values must be set before any selector is initialized, since every initial
            // index comes from them.
            ReadPendingFromSave();
            InitScreen();
            InitResolutionScaling();
            InitQualities();

            // Static event, removed again in OnDisable.
            GCU3StandaloneQualityController.WindowsResized += OnWindowResolutionChange;

            // Poll for monitor change in real-time without updating the runtime pipeline
            StartCoroutine(PollDisplayChange());

            // The help bar is refreshed on opening and again in OnDisable, when the panel closes.
            if (GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out _optionsMenusContainerModule))
            {
                _optionsMenusContainerModule.PrefabInstance.OptionsMenu.RefreshHelpBar();
            }
        }

        /// <summary>
        /// Copies each saved setting into its pending field, so edits start from the stored
        /// profile.
        /// </summary>
        private void ReadPendingFromSave()
        {
            _pendingPreset = _saveData.Preset;
            _pendingVSyncEnabled = _saveData.VSyncEnabled;
            _pendingVSyncCount = _saveData.VSyncCount;
            _pendingFpsLimiterNoVsync = _saveData.FpsLimiterNoVsync;
            _pendingUpscaler = _saveData.Upscaler;
            _pendingDlssQuality = _saveData.DlssQuality;
            _pendingXessQuality = _saveData.XessQuality;
            _pendingFsrQuality = _saveData.FsrQuality;
            _pendingHDREnabled = _saveData.HDREnabled;
            _pendingGraphicsMode = _saveData.GraphicsMode;
            _pendingHandheldGraphicsMode = _saveData.HandheldGraphicsMode;
            _pendingPathTracingEnabled = _saveData.PathTracingEnabled;
            _pendingRayReconstructionEnabled = _saveData.RayReconstructionEnabled;

            // The display mode comes from the live screen rather than the save data, because it is
            // applied through Screen and not stored.
            _pendingDisplayOption = GCU3GraphicsPreset.FullscreenModeToDisplayOption(Screen.fullScreenMode);
        }

        /// <summary>
        /// Saves whatever the save data holds, so unapplied pending changes are not persisted. It
        /// then drops references and detaches every callback that Initialize and the init steps
        /// attached.
        /// </summary>
        private void OnDisable()
        {
            // Also persists HDR calibration that was written directly into the save data.
            _graphicsSaveModule.TrySave();
            _graphicsSaveModule = null;

            if (_optionsMenusContainerModule != null)
            {
                _optionsMenusContainerModule.PrefabInstance.OptionsMenu.RefreshHelpBar();
                _optionsMenusContainerModule = null;
            }

            if (_pathTracingSelector != null)
                _pathTracingSelector.SelectionChanged -= OnPathTracingChanged;
            if (_rayReconstructionSelector != null)
                _rayReconstructionSelector.SelectionChanged -= OnRayReconstructionChanged;

            // Once cleared, ApplyPendingSettings and RevertPendingSettingsToDefault return early
            // until Initialize runs again.
            _saveData = null;
            _fullscreenSelector.SelectionChanged -= OnScreenChange;
            _resolutionSelector.SelectionChanged -= OnScreenChange;
            _refreshRateSelector.SelectionChanged -= OnScreenChange;
            _VsyncSelector.SelectionChanged -= OnScreenChange;
            _fpsLimiterSelectorVsync.SelectionChanged -= OnScreenChange;
            _fpsLimiterSelectorNoVsync.ValueModified -= OnFPSChange;
            _HDRSelector.SelectionChanged -= OnScreenChange;

            _upscalerSelector.SelectionChanged -= OnUpscalerTypeChanged;
            _DLSSSelector.SelectionChanged -= OnUpscalerModeChanged;
            _XeSSSelector.SelectionChanged -= OnUpscalerModeChanged;
            _FSRSelector.SelectionChanged -= OnUpscalerModeChanged;

            _qualityPresetSelector.SelectionChanged -= OnPresetChange;
            foreach (QualitySettingCarousel carousel in _qualityCarousels)
                carousel.Selector.SelectionChanged -= OnQualityChanged;
            if (_pathTracingSelector != null)
                _pathTracingSelector.SelectionChanged -= OnPathTracingChanged;
            if (_rayReconstructionSelector != null)
                _rayReconstructionSelector.SelectionChanged -= OnRayReconstructionChanged;

            _graphicsModeSelector.SelectionChanged -= OnGraphicsModeChange;
            _handheldGraphicsModeSelector.SelectionChanged -= OnHandheldGraphicsModeChange;
            GCU3StandaloneQualityController.WindowsResized -= OnWindowResolutionChange;
        }
    }
}
