/*
 * Runs Intel XeSS upscaling for up to twelve cameras at once, each with its own XeSS context,
 * while one shared set of input and output textures serves them all. Create must run first: it
 * builds a shared context used for resolution queries and driver checks, and every other entry
 * point does nothing or fails until it succeeds. Each frame, a camera calls AcquireViewport to
 * find or build its viewport, then Execute with the returned id to record the upscale. Update runs
 * once per frame to evict viewports no camera has used lately, submit deferred context
 * destruction, and resize the shared textures to the largest live output. The textures are resized
 * only after a short countdown. Dispose tears everything down.
 */
using System;
using Unity.Mathematics;
using Unity.Mathematics.Geometry;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using Drasario.Common;
using static Drasario.Graphics.AntiAliasing.XESS;
using Drasario.Graphics.Streamline;
using Intel;
using static Intel.XeSS;
namespace Drasario.Graphics.XESS
{
    public static class XESSPlugin
    {
        /// <summary>
        /// Update destroys any viewport that AcquireViewport has not refreshed for at least this
        /// many rendered frames.
        /// </summary>
        private static readonly int MAX_FRAME_WAITING = 30;
        /// <summary>
        /// This is the countdown before the shared textures are rebuilt. Because an active
        /// countdown is never restarted, several size changes within it lead to a single rebuild.
        /// </summary>
        private static readonly int RELOAD_FRAME_WAIT = 6;
        /// <summary>
        /// AcquireViewport rejects an output narrower or shorter than this.
        /// </summary>
        private static readonly int MINIMUM_RESOLUTION = 32;
        /// <summary>
        /// This is the capacity of _viewports; once it is full, AcquireViewport fails for any
        /// camera that has no entry yet.
        /// </summary>
        private static readonly int MAXIMUM_VIEWPORT_COUNT = 12;
        private static readonly string LOG_IDENTIFIER = nameof(XeSS);
        private static readonly string XEFX_UNSUPPORTED_VERSION = "0.0.0.0";

        private static bool _isSupported = false;
        /// <summary>
        /// Live entries sit at indices 0 to _viewportsCount - 1. DestroyViewport keeps them packed
        /// by shifting later entries down.
        /// </summary>
        private static XESSViewport[] _viewports = new XESSViewport[MAXIMUM_VIEWPORT_COUNT];
        private static int _viewportsCount = 0;
        /// <summary>
        /// This is set while the shared textures do not match the largest viewport output. While it
        /// is set, AcquireViewport returns false so callers skip upscaling.
        /// </summary>
        private static bool _needReload = false;
        private static int _reloadWaitFrames = 0;
        /// <summary>
        /// This is the largest output size among live viewports as of the last Update; the shared
        /// textures are rebuilt to match it.
        /// </summary>
        private static uint _maxWidth = 0;
        private static uint _maxHeight = 0;
        /// <summary>
        /// This is one texture set shared by every viewport, sized to _maxWidth by _maxHeight
        /// rather than to any single viewport.
        /// </summary>
        private static StreamlineTextures _textures = new StreamlineTextures();
        /// <summary>
        /// This receives the context destructions that Update performs during eviction. Update
        /// submits it and then clears it.
        /// </summary>
        private static CommandBuffer _cmdBuffer = null;

        /// <summary>
        /// The output size is fixed for a viewport's lifetime. The current size is this frame's
        /// dynamic-resolution input, and the previous size is the current size as it stood before
        /// the latest acquire.
        /// </summary>
        public struct XESSResolution
        {
            public uint outputWidth;
            public uint outputHeight;
            public uint previousWidth;
            public uint previousHeight;
            public uint currentWidth;
            public uint currentHeight;
        }

        /// <summary>
        /// Holds one camera's upscaling state. Its quality, output size and reactive-mask choice
        /// are fixed when its context is initialized.
        /// </summary>
        public struct XESSViewport
        {
            public int lastSeenFrame;
            public int cameraHash;
            public uint cameraFrameIndex;

            public XESSResolution resolution;
            public xess_quality_settings_t quality;
            public xess_context_handle_t contextHandle;
            public Vector2 jitterOffset;
            /// <summary>
            /// This is true for a new viewport so that its first Execute clears the XeSS history;
            /// Execute then clears the flag.
            /// </summary>
            public bool reset;
            public bool useReactiveMask;
        }
        public static bool IsSupported() => _isSupported;
        /// <summary>
        /// This shared context answers resolution and driver queries and is separate from the
        /// per-viewport contexts that perform the upscaling.
        /// </summary>
        private static xess_context_handle_t _context = null;
        private static string _sdkVersion = null;
        private static string _intelXeFXVersion = null;

        public static string GetSdkVersion() => _sdkVersion;
        public static string GetIntelXeFXVersion() => _intelXeFXVersion;
        /// <summary>
        /// When support is missing, Create assigns the version string this same sentinel, so the
        /// result is also false in that case.
        /// </summary>
        public static bool IsXeFXSupported() => _isSupported && _intelXeFXVersion != XEFX_UNSUPPORTED_VERSION;
        public static bool IsOptimalDriver()
        {
            return _isSupported && XeSS.xessIsOptimalDriver(_context) == xess_result_t.XESS_RESULT_SUCCESS;
        }
        public static int GetViewportCount() => _viewportsCount;

        /// <summary>
        /// When XeSS is unsupported or the query fails, the input size stays equal to the output
        /// size and the method returns false.
        /// </summary>
        public static bool GetResolution(AntiAliasing.XESS.Quality quality, int outputWidth, int outputHeight, out int inputWidth, out int inputHeight)
        {
            inputWidth = outputWidth;
            inputHeight = outputHeight;

            if (_isSupported)
            {
                var result = XeSS.xessGetInputResolution(_context, new xess_2d_t((uint)outputWidth, (uint)outputHeight), quality.mode, out var res);
                if (result == xess_result_t.XESS_RESULT_SUCCESS)
                {
                    inputWidth = (int)res.x;
                    inputHeight = (int)res.y;
                    return true;
                }
            }
            return false;
        }

        
        /// <summary>
        /// Resets the support flag and the viewport count, then tries to build the shared context.
        /// If any step fails, both version strings receive the sentinel that IsXeFXSupported
        /// compares against.
        /// </summary>
        public static void Create()
        {
            _isSupported = false;
            _viewportsCount = 0;

            if (XeSS.IsFeatureSupported())
            {
                _context = new xess_context_handle_t(SystemInfo.graphicsDeviceType);

                if (XeSS.xessCreateContext(ref _context) == xess_result_t.XESS_RESULT_SUCCESS)
                {
                    _isSupported = true;
                    _cmdBuffer = new CommandBuffer() { name = "XeSS" };
                    _sdkVersion = XeSS.xessGetVersion();
                    _intelXeFXVersion = XeSS.xessGetIntelXeFXVersion(_context);
                }
                else
                {
                    IDrasarioLogger.LogError<GraphicsLogTag>(LOG_IDENTIFIER, "Failed to create context.");
                }
            }

            if (!_isSupported)
            {
                _sdkVersion = _intelXeFXVersion = "0.0.0.0";
            }
        }

        /// <summary>
        /// Unlike DestroyViewport, this destroys each viewport context immediately with no command
        /// buffer and does not shift the array. The count is then reset once, after the loop.
        /// </summary>
        public static void Dispose()
        {
            if (!_isSupported) return;

            for (int i = 0; i < _viewportsCount; i++)
            {
                DestroyViewportImmediate(i);
            }
            _viewportsCount = 0;

            StreamlineTextures.Destroy(ref _textures);
            _maxWidth = 0;
            _maxHeight = 0;

            var result = XeSS.xessDestroyContext(_context, false, null);

            if (result != xess_result_t.XESS_RESULT_SUCCESS)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(LOG_IDENTIFIER, "Failed to destroy context.");
            }

            _context = null;
            _cmdBuffer = null;
            _isSupported = false;
        }

        /// <summary>
        /// Creates and initializes the context for the entry that is already stored at viewportId,
        /// recording the initialization into the caller's command buffer. Any failure is logged,
        /// but the slot stays counted as live.
        /// </summary>
        private static void CreateViewport(CommandBuffer cmdBuffer, int viewportId)
        {
            ref var viewport = ref _viewports[viewportId];

            viewport.contextHandle = new xess_context_handle_t(SystemInfo.graphicsDeviceType);

            var result = XeSS.xessCreateContext(ref viewport.contextHandle);

            if (result != xess_result_t.XESS_RESULT_SUCCESS)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(LOG_IDENTIFIER, "Failed to destroy context");
            }

            var outputResolution = new xess_2d_t(viewport.resolution.outputWidth, viewport.resolution.outputHeight);
            var inputResolution = new xess_2d_t();

            result = XeSS.xessGetInputResolution(_context, outputResolution, viewport.quality, out inputResolution);
            if (result != xess_result_t.XESS_RESULT_SUCCESS)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(LOG_IDENTIFIER, "Failed to get resolution");
            }

            var createParams = new xess_init_params_t();
            createParams.outputResolution = outputResolution;
            createParams.qualitySetting = viewport.quality;
            createParams.creationNodeMask = createParams.visibleNodeMask = 0u;
            createParams.initFlags = 0u;

            // The responsive-pixel-mask flag must match useReactiveMask, because Execute binds the
            // reactive mask texture only under the same condition.
            if (viewport.useReactiveMask)
            {
                createParams.initFlags |= (uint)xess_init_flags_t.XESS_INIT_FLAG_RESPONSIVE_PIXEL_MASK;
            }

            // Sets inverted depth when the platform uses a reversed Z buffer, so that XeSS reads
            // depth the same way Unity writes it.
            if (SystemInfo.usesReversedZBuffer)
            {
                createParams.initFlags |= (uint)xess_init_flags_t.XESS_INIT_FLAG_INVERTED_DEPTH;
            }

            result = XeSS.xessInitialize(viewport.contextHandle, cmdBuffer, createParams);

            if (result != xess_result_t.XESS_RESULT_SUCCESS)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(LOG_IDENTIFIER, "Failed to create viewport");
            }
        }

        /// <summary>
        /// Records the context destruction into cmdBuffer and removes the entry. For example, with
        /// a count of 3, destroying index 0 leaves a count of 2 and copies [1] to [0] and [2] to
        /// [1]; the stale slot 2 lies beyond the count.
        /// </summary>
        private static void DestroyViewport(CommandBuffer cmdBuffer, int viewportId)
        {
            var result = XeSS.xessDestroyContext(_viewports[viewportId].contextHandle, true, cmdBuffer);
            if (result != xess_result_t.XESS_RESULT_SUCCESS)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(LOG_IDENTIFIER, "Failed to destroy context.");
            }

            // Decrementing first makes the loop stop before it reads past the last live entry.
            _viewportsCount--;

            for (int i = viewportId; i < _viewportsCount; i++)
            {
                _viewports[i] = _viewports[i + 1];
            }
        }

        private static void DestroyViewportImmediate(int viewportId)
        {
            var result = XeSS.xessDestroyContext(_viewports[viewportId].contextHandle, false, null);
            if (result != xess_result_t.XESS_RESULT_SUCCESS)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(LOG_IDENTIFIER, "Failed to destroy context.");
            }
        }

        /// <summary>
        /// Returns true only when the viewport is ready and the shared textures are current. A
        /// false result with viewportId of 0 or more means the viewport exists but the textures are
        /// still pending a reload.
        /// </summary>
        public static bool AcquireViewport(CommandBuffer cmdBuffer, int outputWidth, int outputHeight, RenderTextureDescriptor descriptor, 
            DrasarioSRPCamera srpCamera, AntiAliasing.XESS.Quality quality, out int viewportId, out XESSResolution resolution, 
            out StreamlineTextures textures) 
        {
            if (!_isSupported || outputWidth < MINIMUM_RESOLUTION || outputHeight < MINIMUM_RESOLUTION)
            {
                viewportId = -1;
                resolution = default;
                textures = default;
                return false;
            }
            // A camera is matched to its viewport solely by the hash of its Camera object.
            var cameraHash = srpCamera.Camera.GetHashCode();

            for (int i = 0; i < _viewportsCount; i++)
            {
                ref var viewport = ref _viewports[i];

                if (viewport.cameraHash == cameraHash)
                {
                    // All four values must match for reuse, because quality, output size and the
                    // reactive flag are baked in when the context is initialized.
                    if (
                        viewport.quality == quality.mode &&
                        viewport.resolution.outputWidth == outputWidth &&
                        viewport.resolution.outputHeight == outputHeight &&
                        viewport.useReactiveMask == quality.useReactiveMask
                        )
                    {
                        viewport.lastSeenFrame = DrasarioRenderPipeline.RenderedFrameIndex;
                        viewport.cameraFrameIndex = srpCamera.CameraFrameIndex;

                        // The current size is copied into previous before it is overwritten, so
                        // both this frame's size and the last one's are available.
                        viewport.resolution.previousWidth = viewport.resolution.currentWidth;
                        viewport.resolution.previousHeight = viewport.resolution.currentHeight;

                        // Update current
                        Vector2Int drsSize = DynamicResolutionScaler.GetDRSSize(descriptor);
                        viewport.resolution.currentWidth = (uint)drsSize.x;
                        viewport.resolution.currentHeight = (uint)drsSize.y;

                        // Update jitter
                        viewport.jitterOffset = new Vector2(srpCamera.ProjectionMatrixJitter.x, srpCamera.ProjectionMatrixJitter.y);

                        viewportId = i;
                        resolution = viewport.resolution;
                        textures = _textures;
                        return !_needReload;
                    }
                    else
                    {
                        // Each hash has at most one entry, so the search stops here. A replacement
                        // is then built below, at the end of the array.
                        DestroyViewport(cmdBuffer, i);

                        break;
                    }
                }
            }

            if (_viewportsCount < MAXIMUM_VIEWPORT_COUNT)
            {
                // The new entry takes the first free slot, directly after the live ones.
                viewportId = _viewportsCount++;

                XESSViewport newViewport = new XESSViewport();
                newViewport.cameraHash = cameraHash;
                newViewport.lastSeenFrame = DrasarioRenderPipeline.RenderedFrameIndex;
                newViewport.cameraFrameIndex = srpCamera.CameraFrameIndex;
                newViewport.reset = true;

                newViewport.resolution.outputWidth = (uint)outputWidth;
                newViewport.resolution.outputHeight = (uint)outputHeight;

                // Previous is set equal to current, so a new viewport starts with no apparent
                // resolution change.
                Vector2Int drsSize = DynamicResolutionScaler.GetDRSSize(descriptor);
                newViewport.resolution.currentWidth = (uint)drsSize.x;
                newViewport.resolution.currentHeight = (uint)drsSize.y;
                newViewport.resolution.previousWidth = newViewport.resolution.currentWidth;
                newViewport.resolution.previousHeight = newViewport.resolution.currentHeight;
                newViewport.jitterOffset = new Vector2(srpCamera.ProjectionMatrixJitter.x, srpCamera.ProjectionMatrixJitter.y);
                newViewport.quality = quality.mode;
                newViewport.useReactiveMask = quality.useReactiveMask;

                _viewports[viewportId] = newViewport;

                CreateViewport(cmdBuffer, viewportId);
                resolution = newViewport.resolution;
                textures = _textures;

                // For example, if the textures are 1920x1080 and this viewport needs 2560x1440, a
                // reload is flagged and false is returned. Update then raises _maxWidth and
                // _maxHeight and rebuilds the textures once the countdown ends.
                if (newViewport.resolution.outputWidth > _maxWidth || newViewport.resolution.outputHeight > _maxHeight)
                {
                    // Only the first trigger starts the countdown, so further triggers do not
                    // postpone the rebuild.
                    if (!_needReload)
                    {
                        _needReload = true;
                        _reloadWaitFrames = RELOAD_FRAME_WAIT;
                    }

                    return false;
                }
                
                return !_needReload;
            }
            // The array is full, so this camera gets no viewport.
            viewportId = -1;
            resolution = default;
            textures = default;
            return false;
        }

        /// <summary>
        /// Expects an id from an AcquireViewport call made this frame and reads the shared
        /// textures, so those textures must already hold this camera's inputs.
        /// </summary>
        public static void Execute(CommandBuffer cmdBuffer, int viewportId)
        {
            ref var viewport = ref _viewports[viewportId];

            var executeParams = new xess_execute_params_t();
            executeParams.colorTexture = _textures.colorIn.ptr;
            executeParams.depthTexture = _textures.depth.ptr;
            executeParams.velocityTexture = _textures.mvec.ptr;
            if (viewport.useReactiveMask)
            {
                executeParams.responsivePixelMaskTexture = _textures.reactiveMask.ptr;
            }
            executeParams.exposureScaleTexture = System.IntPtr.Zero;
            executeParams.outputTexture = _textures.colorOut.ptr;
            // The jitter is passed with the opposite sign to the camera's projection jitter.
            executeParams.jitterOffsetX = -viewport.jitterOffset.x;
            executeParams.jitterOffsetY = -viewport.jitterOffset.y;
            executeParams.exposureScale = 1.0f;
            executeParams.resetHistory = (uint)(viewport.reset ? 1 : 0);
            viewport.reset = false;
            // The input extent is this frame's dynamic-resolution size, which can be smaller than
            // the shared textures because those are sized to the largest output.
            executeParams.inputWidth = viewport.resolution.currentWidth;
            executeParams.inputHeight = viewport.resolution.currentHeight;

            var result = XeSS.xessExecute(viewport.contextHandle, cmdBuffer, executeParams);

            if (result != xess_result_t.XESS_RESULT_SUCCESS)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(LOG_IDENTIFIER, "Failed to execute.");
            }
        }

        /// <summary>
        /// Steps run in a fixed order: count down, evict stale viewports while finding the largest
        /// remaining output, flush deferred commands, detect a size change, then rebuild the
        /// textures when due.
        /// </summary>
        public static void Update(ref ScriptableRenderContext context)
        {
            if (!_isSupported) return;

            var renderFrameIndex = (uint)DrasarioRenderPipeline.RenderedFrameIndex;

            if (_reloadWaitFrames > 0)
            {
                _reloadWaitFrames--;
            }

            uint maxWidth = 0;
            uint maxHeight = 0;
            // Walking backwards means each shift done by DestroyViewport moves only entries that
            // have already been visited, so no entry is skipped.
            for (int i = _viewportsCount - 1; i >= 0; i--)
            {
                if ((renderFrameIndex - _viewports[i].lastSeenFrame) >= MAX_FRAME_WAITING)
                {
                    DestroyViewport(_cmdBuffer, i);
                }
                else
                {
                    if (_viewports[i].resolution.outputWidth > maxWidth)
                    {
                        maxWidth = _viewports[i].resolution.outputWidth;
                    }
                    if (_viewports[i].resolution.outputHeight > maxHeight)
                    {
                        maxHeight = _viewports[i].resolution.outputHeight;
                    }
                }
            }
            // Submits only when something was recorded, such as the destructions from the eviction
            // loop above.
            if (_cmdBuffer.sizeInBytes > 0)
            {
                context.ExecuteCommandBuffer(_cmdBuffer);
                context.Submit();
                _cmdBuffer.Clear();
            }

            // For example, if the only 2560x1440 viewport was evicted and a 1920x1080 one remains,
            // the maximum shrinks, the stored size updates and a reload is flagged.
            if (maxWidth != _maxWidth || maxHeight != _maxHeight)
            {
                _maxWidth = maxWidth;
                _maxHeight = maxHeight;
                if (!_needReload)
                {
                    _needReload = true;
                    _reloadWaitFrames = RELOAD_FRAME_WAIT;
                }
            }

            if (_reloadWaitFrames <= 0 && _needReload)
            {
                // The textures are rebuilt only when their size differs. If no viewports remain,
                // the maximum is zero, so the textures are destroyed and not recreated.
                if (_textures.colorIn.rt == null || _textures.colorIn.rt.width != _maxWidth || _textures.colorIn.rt.height != _maxHeight)
                {
                    StreamlineTextures.Destroy(ref _textures);
                    if (_maxWidth > 0 && _maxHeight > 0)
                    {
                        StreamlineTextures.Create(ref _textures, (int)_maxWidth, (int)_maxHeight, false);
                    }
                }
                _needReload = false;
            }
        }
    }
}
