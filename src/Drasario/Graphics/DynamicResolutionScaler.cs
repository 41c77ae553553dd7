/*
 * Drives a uniform render scale from measured GPU frame time and passes it to Unity's
 * ScalableBufferManager and DynamicResolutionHandler. Create subscribes OnQualityChanged to
 * GraphicsQuality and runs it once; that loads the scaler and anti-aliasing quality, rebuilds the
 * two timing ring buffers and configures the handler whenever the enabled flag flips. Dispose
 * removes the subscription. Update, called once per frame, averages recent GPU times over two
 * windows, runs a Stable/Dropping/Increasing state machine and moves the scale in 0.05 steps
 * within the minimum scale and 1. The GetDRSSize overloads and ApplyDynamicViewport then apply the
 * handler's current scale to pixel sizes.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Evolution;

using Drasario.Graphics.Quality;
using Drasario.Graphics.AntiAliasing;

using Drasario.Common;

namespace Drasario.Graphics
{
    public static class DynamicResolutionScaler
    {
        public enum DRSState
        {
            Stable,
            Dropping,
            Increasing
        }

        public static class Uniforms
        {
            /// <summary>
            /// Property ID looked up once; ApplyDynamicViewport writes the scaled texel size to it
            /// as a global vector.
            /// </summary>
            public static readonly int TargetTexelSize = Shader.PropertyToID("drasario_GlobalTargetTexelSize");
        }

        /// <summary>
        /// Value that ScaleFactor reports; after each enabled Update it holds the handler's
        /// resolved scale, not the raw _currentScaling.
        /// </summary>
        static Vector2                      _scaleFactor                    = Vector2.one;
        static Vector2                      _previousScaleFactor            = Vector2.one;

        /// <summary>
        /// _enabled mirrors the quality's Enabled flag as last applied by OnQualityChanged;
        /// _isHardwareSupported goes false when enabling finds hardware dynamic resolution
        /// unavailable.
        /// </summary>
        static bool                         _enabled                        = false;
        static bool                         _isHardwareSupported            = true;
        static DynamicResolutionScalerQuality   _drsQuality                 = null;
        static AntiAliasingQuality          _antiAliasingQuality            = null;

        /// <summary>
        /// The two buffers have separate sizes, so the drop decision and the raise decision average
        /// over different numbers of frames.
        /// </summary>
        static FloatRingBuffer              _gpuTimeDescending              = null;
        static FloatRingBuffer              _gpuTimeAscending               = null;
        /// <summary>
        /// Raw scale before clamping and handler resolution; Reset leaves it alone, so it carries
        /// across quality changes.
        /// </summary>
        static float                        _currentScaling                 = 1.0f;
        /// <summary>
        /// Frame countdowns that gate each 0.05 step; both restart from the buffer sizes after any
        /// step, so the buffers can refill with frames rendered at the new scale.
        /// </summary>
        static int                          _currentSamplingFrameDelayDescending    = 0;
        static int                          _currentSamplingFrameDelayAscending     = 0;
        static DRSState                     _currentDRSState                = DRSState.Stable;

        /// <summary>
        /// A single settings object is reused: OnQualityChanged configures it and Update only
        /// rewrites forcedPercentage.
        /// </summary>
        static GlobalDynamicResolutionSettings _unitySettings = new GlobalDynamicResolutionSettings();

        public static bool  Enabled
        {
            get
            {
                // All four must hold, so the property stays false before Create finds a quality,
                // when that quality disables scaling, or after a failed hardware check.
                return _drsQuality != null && _drsQuality.Enabled && _enabled && _isHardwareSupported;
            }
        }

        public static Vector2   ScaleFactor
        {
            get
            {
                return _scaleFactor;
            }
        }

        /// <summary>
        /// Creates the DynamicResolutionScaler.
        /// </summary>
        public static void Create()
        {
            // Clearing _enabled makes OnQualityChanged see a flip and run the full handler setup
            // whenever the quality enables scaling.
            _enabled                    = false;
            _isHardwareSupported        = true;
            _drsQuality                 = null;
            _antiAliasingQuality        = null;

            // Calling Create again without Dispose adds the handler a second time, so each quality
            // change would run it twice.
            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;

            // Applies the current quality now instead of waiting for the first change event.
            OnQualityChanged();
        }

        /// <summary>
        /// Releases all resources tied to the DynamicResolutionScaler.
        /// </summary>
        public static void Dispose()
        {
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
        }

        static void Reset()
        {
            // Only the reported scale factors return to 1; _currentScaling, the state and the
            // countdowns keep their values.
            _scaleFactor = _previousScaleFactor = Vector2.one;
        }

        public static void Update()
        {
            // While disabled, no samples go into the buffers and the scale does not move.
            if (!Enabled)
            {
                return;
            }
            // The lower bound depends on both the scaler and the anti-aliasing quality; 1 is the
            // upper bound.
            float minScale = RenderTextureResolutionHandler.GetMinimumDRSScale(_drsQuality, _antiAliasingQuality);
            float defaultScale = 1.0f;
            float renderingTime = FrameTiming.GPUFrameTime * 0.001f; // In ms
            // Buffers are normally built by OnQualityChanged; these checks cover Update running
            // while they are still null.
            if (_gpuTimeDescending == null)
            {
                _gpuTimeDescending = new FloatRingBuffer(_drsQuality.RingBufferSizeDescending);
            }
            if (_gpuTimeAscending == null)
            {
                _gpuTimeAscending = new FloatRingBuffer(_drsQuality.RingBufferSizeAscending);
            }
            // Samples of 10 or more are not added to either buffer, so a single long frame, say
            // 12, leaves both means unchanged.
            if (renderingTime < 10.0f)
            {
                _gpuTimeDescending.Add(renderingTime);
                _gpuTimeAscending.Add(renderingTime);
            }

            float averageGPUTimeDescending = _gpuTimeDescending.Mean;
            float averageGPUTimeAscending = _gpuTimeAscending.Mean;

            // Sitting at or past either bound forces Stable, so dropping ends at the minimum and
            // increasing ends at 1.
            if (_currentScaling >= defaultScale || _currentScaling <= minScale)
            {
                _currentDRSState = DRSState.Stable;
            }
            // Only Stable can start a move, and dropping is checked first; a move ends once its
            // own average reaches the target. Example with Max 16, Target 14 and Min 10: a
            // descending mean of 17 at scale 1 enters Dropping, and the state stays there until
            // that mean falls to 14 or less.
            if (_currentDRSState == DRSState.Stable && averageGPUTimeDescending >= _drsQuality.MaxGPUFrametime &&
                _currentScaling > minScale)
            {
                _currentDRSState = DRSState.Dropping;
            }
            else if (_currentDRSState == DRSState.Stable && averageGPUTimeAscending <= _drsQuality.MinGPUFrametime &&
                     _currentScaling < defaultScale)
            {
                _currentDRSState = DRSState.Increasing;
            }
            else if ((_currentDRSState == DRSState.Dropping && averageGPUTimeDescending <= _drsQuality.TargetGPUFrametime) ||
                     (_currentDRSState == DRSState.Increasing && averageGPUTimeAscending >= _drsQuality.TargetGPUFrametime))
            {
                _currentDRSState = DRSState.Stable;
            }

            // Steps apply in the same Update as the state change. With a descending size of 20,
            // the counter is reset to 20, decremented to 19 below, and reaches 0 at the check
            // twenty Updates later.
            if (_currentSamplingFrameDelayDescending <= 0 && _currentDRSState == DRSState.Dropping)
            {
                _currentScaling -= 0.05f;
                _currentSamplingFrameDelayDescending = _drsQuality.RingBufferSizeDescending;
                _currentSamplingFrameDelayAscending = _drsQuality.RingBufferSizeAscending;
            }
            else if (_currentSamplingFrameDelayAscending <= 0 && _currentDRSState == DRSState.Increasing)
            {
                _currentScaling += 0.05f;
                _currentSamplingFrameDelayAscending = _drsQuality.RingBufferSizeAscending;
                _currentSamplingFrameDelayDescending = _drsQuality.RingBufferSizeDescending;
            }
            // The counters keep falling while Stable and go negative, so after a long stable spell
            // the next step is taken at once.
            _currentSamplingFrameDelayDescending--;
            _currentSamplingFrameDelayAscending--;
            // The clamp undoes overshoot; for example, with a minimum of 0.5, a scale of 0.52
            // steps to 0.47 and is clamped back to 0.5.
            _currentScaling = Mathf.Clamp(_currentScaling, minScale, defaultScale);
            ScalableBufferManager.ResizeBuffers(_currentScaling, _currentScaling);

            _previousScaleFactor = _scaleFactor;
            // Dividing by a defaultScale of 1 leaves the value unchanged, and the factor is the
            // same on x and y.
            _scaleFactor = Vector2.one * _currentScaling / defaultScale;

            _unitySettings.forcedPercentage = _scaleFactor.x;
            // The handler gets the scale as a forced percentage, and its resolved scale then
            // replaces the value just computed.
            DynamicResolutionHandler.instance.Update(_unitySettings);
            _scaleFactor = DynamicResolutionHandler.instance.GetResolvedScale();
        }

        static void OnQualityChanged()
        {
            // Either quality may come back null; a null scaler quality keeps the Enabled property
            // false.
            _drsQuality = GraphicsQuality.GetQuality<DynamicResolutionScalerQuality>();
            _antiAliasingQuality = GraphicsQuality.GetQuality<AntiAliasingQuality>();
            if (_drsQuality != null)
            {
                // The buffers are rebuilt on every quality change, even when their sizes are the
                // same, so all timing history is discarded.
                _gpuTimeDescending = new FloatRingBuffer(_drsQuality.RingBufferSizeDescending);
                _gpuTimeAscending = new FloatRingBuffer(_drsQuality.RingBufferSizeAscending);
            }
            Reset();

            // The handler is reconfigured only when the enabled flag actually changes; a null
            // quality leaves _enabled as it was.
            if (_drsQuality != null && _enabled != _drsQuality.Enabled)
            {
                _enabled = _drsQuality.Enabled;
                _unitySettings.enabled = _enabled;
                // forceResolution with forcedPercentage 1 starts at full size, and Update later
                // drives the scale through forcedPercentage.
                _unitySettings.dynResType = _enabled ? DynamicResolutionType.Hardware : DynamicResolutionType.Software;
                _unitySettings.forcedPercentage = 1.0f;
                _unitySettings.forceResolution = true;
                _unitySettings.minPercentage = 0.01f;
                _unitySettings.maxPercentage = 1.0f;

                // Buffers go back to full size on every flip, in both directions.
                ScalableBufferManager.ResizeBuffers(1.0f, 1.0f);
                DynamicResolutionHandler.instance.Update(_unitySettings);

                if (_enabled)
                {
                    // Both handler checks must pass. If either fails, the code logs a warning and
                    // falls back to disabled software settings, and the false flag keeps Enabled
                    // off until Create resets it.
                    _isHardwareSupported = DynamicResolutionHandler.instance.HardwareDynamicResIsEnabled() && 
                                           DynamicResolutionHandler.instance.RequestsHardwareDynamicResolution();
                    if (!_isHardwareSupported)
                    {
                        IDrasarioLogger.LogWarning<GraphicsLogTag>(nameof(DynamicResolutionScaler), "Hardware dynamic resolution is unsupported.");
                        _unitySettings.enabled = false;
                        _unitySettings.dynResType = DynamicResolutionType.Software;
                        DynamicResolutionHandler.instance.Update(_unitySettings);
                    }
                }
            }
        }

        /// <summary>
        /// Applies dynamic scaling to a viewport rectangle,
        /// such as that of a <see cref="RTHandle"/> or <see cref="RenderTexture"/>,
        /// using dimensions rounded down to nearest integer.
        /// </summary>
        /// <param name="width">Source width</param>
        /// <param name="height">Source height</param>
        /// <param name="commandBuffer">Used to set <see cref="Uniforms.TargetTexelSize"/> for texel shifting.</param>
        /// <param name="useDynamicScale">If true, enables dynamic viewport scaling.</param>
        public static void ApplyDynamicViewport(int width, int height, CommandBuffer commandBuffer, bool useDynamicScale)
        {
            var size = GetDRSSize(new Vector2Int(width, height), useDynamicScale);
            // The texel size comes from the scaled size, not from the width and height passed in.
            commandBuffer.SetGlobalVector(Uniforms.TargetTexelSize, TextureHelper.GetTextureTexelSize(size));
        }

        /// <summary>
        /// Returns viewport size from a pixel size after applying dynamic resolution scaling.
        /// </summary>
        /// <param name="size">Input size</param>
        /// <param name="useDynamicScale">If true, dynamic scale is applied.
        /// When false, original size is returned. Use it to simplify calling code.</param>
        public static Vector2Int GetDRSSize(Vector2Int size, bool useDynamicScale)
        {
            if (useDynamicScale)
            {
                // Uses the handler's current scales, so a size can still be scaled while this
                // class's Enabled is false.
                return DynamicResolutionHandler.instance.ApplyScalesOnSize(size);
            }
            return size;
        }

        /// <summary>
        /// Returns viewport size from a pixel size after applying dynamic resolution scaling.
        /// </summary>
        /// <param name="width">Input width</param>
        /// <param name="height">Input height</param>
        /// <param name="useDynamicScale">If true, dynamic scale is applied.
        /// When false, original Size is returned. Use it to simplify calling code.</param>
        public static Vector2Int GetDRSSize(int width, int height, bool useDynamicScale)
        {
            return GetDRSSize(new Vector2Int(width, height), useDynamicScale);
        }

        /// <summary>
        /// Returns viewport size from a descriptor after applying dynamic resolution scaling.
        /// </summary>
        /// <param name="descriptor">Input descriptor</param>
        public static Vector2Int GetDRSSize(RenderTextureDescriptor descriptor)
        {
            // Either dynamic-scale flag on the descriptor turns scaling on.
            return GetDRSSize(descriptor.width, descriptor.height, 
                              descriptor.useDynamicScale || descriptor.useDynamicScaleExplicit);
        }

    }

}
