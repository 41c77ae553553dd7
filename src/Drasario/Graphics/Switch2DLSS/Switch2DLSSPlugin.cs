/*
 * Keeps a registry of up to twelve per-camera DLSS viewports for the Switch 2 path and turns their
 * lifecycle into plugin events queued on command buffers. AcquireViewport finds a camera's slot by
 * hash or registers a new one, refreshing the dynamic-resolution sizes, the minimum-size clamp and
 * the jitter and motion-vector constants. Execute then queues a create event on first use,
 * followed by an execute event. Each event carries a byte copy of the viewport taken from a
 * 128-slot ring, so later edits to _viewports do not alter queued work. Update expires idle
 * viewports, flushes the shared command buffer and resizes the shared textures after a short wait.
 */
using System;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using Drasario.Common;
using static Drasario.Graphics.AntiAliasing.Switch2DLSS;
using Drasario.Graphics.Streamline;
namespace Drasario.Graphics.Switch2DLSS
{
    /// <summary>
    /// Switch 2 DLSS counterpart of the XeSS registry. Native work is passed to the render thread
    /// as plugin events that carry a pointer to a viewport snapshot.
    /// </summary>
    public static class Switch2DLSSPlugin
    {
        /// <summary>
        /// Supplies the callback pointer that CreateViewport passes to IssuePluginEventAndData; as
        /// written it returns IntPtr.Zero.
        /// </summary>
        private static IntPtr DLSS_CreateViewport() => IntPtr.Zero;

        private static IntPtr DLSS_DestroyViewport() => IntPtr.Zero;

        private static IntPtr DLSS_Execute() => IntPtr.Zero;

        /// <summary>
        /// Expected to fill the struct behind outInfos; as written it returns false without
        /// writing, so the caller's resolution stays default.
        /// </summary>
        private static bool DLSS_GetDLSSResolution(int mode, int width, int height, IntPtr outInfos) => false;

        /// <summary>
        /// Create treats any result above zero as support; zero leaves the plugin unsupported.
        /// </summary>
        private static int DLSS_GetSupportedViewportCount() => 0;

        /// <summary>
        /// Stored per viewport and compared in AcquireViewport, so switching method replaces the
        /// camera's viewport; it is also cast to int for the resolution query.
        /// </summary>
        public enum NVNdlssMethod : int
        {
            NVN_DLSS_METHOD_DEFAULT_1X_2X = 0,
            NVN_DLSS_METHOD_DEFAULT_3X = 1,
            NVN_DLSS_METHOD_DEFAULT_DLAA = 2,
        }

        /// <summary>
        /// Values are explicit and not contiguous; like the method, a preset change makes
        /// AcquireViewport destroy and recreate the camera's viewport.
        /// </summary>
        public enum NVNdlssPreset : int
        {
            NVN_DLSS_PRESET_DEFAULT = 0,
            NVN_DLSS_PRESET_D = 4,
            NVN_DLSS_PRESET_E = 5,
            NVN_DLSS_PRESET_F = 6,
            NVN_DLSS_PRESET_H = 8,
            NVN_DLSS_PRESET_I = 9
        }

        /// <summary>
        /// Update destroys a viewport once this many frames pass without an acquire. Example: last
        /// seen at frame 100, it survives frame 129 (difference 29) and is destroyed at frame 130
        /// (difference 30).
        /// </summary>
        private static readonly int MAX_FRAME_WAITING = 30;
        /// <summary>
        /// Counted down once per Update; the texture rebuild runs only after it reaches zero.
        /// </summary>
        private static readonly int RELOAD_FRAME_WAIT = 2;
        /// <summary>
        /// Every create, destroy and execute event consumes one ring slot.
        /// </summary>
        private static readonly int POOL_SIZE = 128;
        /// <summary>
        /// Outputs narrower or shorter than this are rejected before any viewport lookup.
        /// </summary>
        private static readonly int MINIMUM_DLSS_RESOLUTION = 32;
        /// <summary>
        /// Capacity of _viewports; Create also caps _maxViewportsCount to it.
        /// </summary>
        private static readonly int MAXIMUM_VIEWPORT_COUNT = 12;

        /// <summary>
        /// Gates every public entry point; Update returns at once while it is false.
        /// </summary>
        private static bool _isSupported = false;
        /// <summary>
        /// Kept dense: live entries sit at indices 0 to _viewportsCount-1, and DestroyViewport
        /// shifts later entries down.
        /// </summary>
        private static Switch2DLSSViewport[] _viewports = new Switch2DLSSViewport[MAXIMUM_VIEWPORT_COUNT];
        /// <summary>
        /// Ring of viewport copies whose addresses are handed to the render thread. Each event
        /// takes the next slot, so a copy stays unchanged until 128 more events are issued.
        /// </summary>
        private static Switch2DLSSViewport[] _gpuViewports = new Switch2DLSSViewport[POOL_SIZE];
        /// <summary>
        /// Number of live entries in _viewports; every loop over viewports is bounded by it.
        /// </summary>
        private static int _viewportsCount = 0;
        /// <summary>
        /// Set when the shared textures must be resized; while set, AcquireViewport returns false
        /// even for a valid slot.
        /// </summary>
        private static bool _needReload = false;
        private static int _reloadWaitFrames = 0;
        /// <summary>
        /// Next free slot in _gpuViewports; it wraps modulo POOL_SIZE, so 127 is followed by 0.
        /// </summary>
        private static int _poolId = 0;
        /// <summary>
        /// Effective slot limit used by AcquireViewport; zero until Create succeeds, so no viewport
        /// can be registered before then.
        /// </summary>
        private static int _maxViewportsCount = 0;
        /// <summary>
        /// Largest output size among live viewports as of the last Update, and the size the shared
        /// textures are rebuilt to.
        /// </summary>
        private static uint _maxWidth = 0;
        private static uint _maxHeight = 0;
        /// <summary>
        /// One set of textures shared by every viewport and sized to _maxWidth by _maxHeight.
        /// </summary>
        private static Switch2DLSSTextures _textures = new Switch2DLSSTextures();
        /// <summary>
        /// Collects destroy events from Update expiry and from Dispose; AcquireViewport and Execute
        /// write to the caller's buffer instead.
        /// </summary>
        private static CommandBuffer _cmdBuffer = null;

        /// <summary>
        /// Single-entry cache of the last resolution query, keyed by width, height and method.
        /// </summary>
        private static int _chachedWidth = -1;
        /// <summary>
        /// Starting at -1 means the first query with any non-negative size misses the cache.
        /// </summary>
        private static int _chachedHeight = -1;
        private static StreamlineDLSSResolution _chachedResolution = default;
        private static NVNdlssMethod _chachedMethod = NVNdlssMethod.NVN_DLSS_METHOD_DEFAULT_DLAA;

        private static string _streamlineVersion = null;
        private static string _ngxVersion = null;

        public struct Switch2DLSSResolution
        {
            public uint outputWidth;
            public uint outputHeight;
            public uint previousWidth;
            public uint previousHeight;
            public uint currentWidth;
            public uint currentHeight;
        }

        /// <summary>
        /// Per-frame values sent with each snapshot; reset also doubles as the flag that the native
        /// viewport has not been created yet.
        /// </summary>
        public struct Switch2DLSSConstants
        {
            public float2 jitterOffset;
            public float2 mvecScale;
            public bool reset;
        }

        /// <summary>
        /// The whole struct is copied bytewise into _gpuViewports and its address handed to the
        /// render thread, so its field order and types define what that consumer reads.
        /// </summary>
        public struct Switch2DLSSViewport
        {
            /// <summary>
            /// Refreshed on every matching acquire and compared by Update against the frame counter
            /// to expire idle viewports.
            /// </summary>
            public int lastSeenFrame;
            /// <summary>
            /// Lookup key: AcquireViewport matches cameras only by this hash.
            /// </summary>
            public int cameraHash;
            public uint cameraFrameIndex;

            public StreamlineResolution resolution;
            public Switch2DLSSConstants constants;

            public NVNdlssMethod method;
            public NVNdlssPreset preset;
            /// <summary>
            /// The texture pointers are refreshed from _textures on every Execute; texReactiveMask
            /// is written only when useReactiveMask is set, so it otherwise stays zero from
            /// construction.
            /// </summary>
            public IntPtr texColorIn;
            public IntPtr texColorOut;
            public IntPtr texDepth;
            public IntPtr texMvec;
            public IntPtr texReactiveMask;
            public bool useReactiveMask;
        }
        public static bool IsSupported() => _isSupported;
        public static string GetStreamlineVersion() => _streamlineVersion;
        public static string GetNGXVersion() => _ngxVersion;
        public static int GetViewportCount() => _viewportsCount;
        public static int GetVRAMUsageInBytes()
        {
            return 0;
        }
        /// <summary>
        /// On a cache hit it reports success even if the original query failed, because the failed
        /// result was cached too.
        /// </summary>
        public static unsafe bool GetDLSSResolution(NVNdlssMethod method, int width, int height, out StreamlineDLSSResolution resolution)
        {
            // When unsupported the method returns false with a default resolution and leaves the
            // cache untouched.
            bool isSuccess = false;
            resolution = default;

            if (_isSupported)
            {
                if (width != _chachedWidth || height != _chachedHeight || method != _chachedMethod)
                {
                    // Pins the out parameter so the query can write through a raw pointer.
                    fixed (StreamlineDLSSResolution* pRes = &resolution)
                    {
                        isSuccess = DLSS_GetDLSSResolution((int)method, width, height, (IntPtr)pRes);
                    }
                    // The cache is updated whether or not the query succeeded; repeating the same
                    // width, height and method returns the stored result without another query.
                    _chachedWidth = width;
                    _chachedHeight = height;
                    _chachedResolution = resolution;
                    _chachedMethod = method;
                }
                else
                {
                    resolution = _chachedResolution;

                    isSuccess = true;
                }
            }
            return isSuccess;
        }

        public static void Create()
        {
            _isSupported = false;
            _viewportsCount = 0;

            if (IsPlatformSupported())
            {
                // Native support is required twice over: the platform check must pass and the
                // native side must report at least one viewport.
                var supportedViewportCount = DLSS_GetSupportedViewportCount();

                if (supportedViewportCount > 0)
                {
                    _isSupported = true;

                    // Slot count is the smaller of what the native side supports and the array
                    // capacity, so indices never exceed either.
                    _maxViewportsCount = math.min(supportedViewportCount, MAXIMUM_VIEWPORT_COUNT);

                    // Created only on success; Update and Dispose use this buffer, and Update is
                    // skipped while unsupported.
                    _cmdBuffer = new CommandBuffer() { name = "Switch2DLSSPlugin" };
                }
            }
        }

        public static void Dispose()
        {
            if (_viewportsCount > 0)
            {
                // Destroying from the last index down means each call removes the tail, so
                // DestroyViewport's shift loop never runs.
                for (int i = _viewportsCount - 1; i >= 0; i--)
                {
                    DestroyViewport(_cmdBuffer, i);
                }
                // Executes immediately through Graphics rather than waiting for Update, because
                // _cmdBuffer is dropped below.
                UnityEngine.Graphics.ExecuteCommandBuffer(_cmdBuffer);
                _cmdBuffer.Clear();
                _viewportsCount = 0;
            }

            // Textures are released even when no viewport was live.
            Switch2DLSSTextures.Destroy(ref _textures);
            _maxWidth = 0;
            _maxHeight = 0;

            _cmdBuffer = null;
            _isSupported = false;
            _maxViewportsCount = 0;
        }

        private static bool IsPlatformSupported()
        {
            return false;
        }

        private static unsafe void CreateViewport(CommandBuffer cmdBuffer, int viewportId)
        {
            // The struct is copied into a pool slot rather than pointing at _viewports, because
            // DestroyViewport shifts that array before the event runs.
            fixed (Switch2DLSSViewport* pViewport = &_viewports[viewportId])
            fixed (Switch2DLSSViewport* pGPUViewport = &_gpuViewports[_poolId])
            {
                // The copy includes constants.reset, which is still true here, so the create event
                // sees a fresh viewport.
                UnsafeUtility.MemCpy(pGPUViewport, pViewport, UnsafeUtility.SizeOf<Switch2DLSSViewport>());

                cmdBuffer.IssuePluginEventAndData(DLSS_CreateViewport(), NativeGraphicsHelper.UnityPluginEventID_Streamline, (IntPtr)pGPUViewport);
                _poolId = (_poolId + 1) % POOL_SIZE;
            }
        }

        /// <summary>
        /// Compaction runs whether or not a destroy event was queued.
        /// </summary>
        private static unsafe void DestroyViewport(CommandBuffer cmdBuffer, int viewportId)
        {
            // A viewport with reset still set has never executed, so no native viewport was
            // created for it and there is nothing to destroy.
            if (_viewports[viewportId].constants.reset == false)
            {
                fixed (Switch2DLSSViewport* pViewport = &_viewports[viewportId])
                fixed (Switch2DLSSViewport* pGPUViewport = &_gpuViewports[_poolId])
                {
                    UnsafeUtility.MemCpy(pGPUViewport, pViewport, UnsafeUtility.SizeOf<Switch2DLSSViewport>());

                    cmdBuffer.IssuePluginEventAndData(DLSS_DestroyViewport(), NativeGraphicsHelper.UnityPluginEventID_Streamline, (IntPtr)pGPUViewport);
                    _poolId = (_poolId + 1) % POOL_SIZE;
                }
            }

            _viewportsCount--;

            // Any viewport index a caller holds past viewportId shifts down by one after this.
            for (int i = viewportId; i < _viewportsCount; i++)
            {
                _viewports[i] = _viewports[i + 1];
            }
        }

        /// <summary>
        /// Reads the viewport's current size, so callers must apply the minimum-size clamp first or
        /// mvecScale would use the unclamped size.
        /// </summary>
        private static void SetConstants(in Switch2DLSSViewport viewport, ref Switch2DLSSConstants constants, DrasarioSRPCamera camera)
        {
            // The camera's projection jitter is negated before being stored.
            constants.jitterOffset = -new float2(camera.ProjectionMatrixJitter.x, camera.ProjectionMatrixJitter.y);
            // Motion vectors are scaled by the negative render size. Example: 1280x720 input gives
            // (-1280,-720).
            constants.mvecScale = new float2(-(int)viewport.resolution.currentWidth, -(int)viewport.resolution.currentHeight);
        }

        /// <summary>
        /// Registers or refreshes the camera's slot but never creates the native viewport; that
        /// happens on the first Execute. viewportId can be valid while the method returns false.
        /// </summary>
        public static bool AcquireViewport(CommandBuffer cmdBuffer, 
            int outputWidth, int outputHeight, RenderTextureDescriptor descriptor,
            DrasarioSRPCamera srpCamera, AntiAliasing.Switch2DLSS.Quality quality, out int viewportId, out StreamlineResolution resolution, out Switch2DLSSTextures textures)
        {
            if (!_isSupported || outputWidth < MINIMUM_DLSS_RESOLUTION || outputHeight < MINIMUM_DLSS_RESOLUTION)
            {
                viewportId = -1;
                resolution = default;
                textures = default;
                return false;
            }

            var cameraHash = srpCamera.Camera.GetHashCode();

            for (int i = 0; i < _viewportsCount; i++)
            {
                ref var viewport = ref _viewports[i];

                if (viewport.cameraHash == cameraHash)
                {
                    // Method, preset, output size and reactive mask must all match; any difference
                    // means the old slot is destroyed and a new one with reset set is built below.
                    if (
                        viewport.method == quality.method &&
                        viewport.preset == quality.preset &&
                        viewport.resolution.outputWidth == outputWidth &&
                        viewport.resolution.outputHeight == outputHeight &&
                        viewport.useReactiveMask == quality.useReactiveMask
                        )
                    {
                        viewport.lastSeenFrame = DrasarioRenderPipeline.RenderedFrameIndex;
                        viewport.cameraFrameIndex = srpCamera.CameraFrameIndex;

                        // Previous is taken before current is overwritten, so both sizes are known
                        // when dynamic resolution changes between frames.
                        viewport.resolution.previousWidth = viewport.resolution.currentWidth;
                        viewport.resolution.previousHeight = viewport.resolution.currentHeight;

                        // Update current
                        Vector2Int drsSize = DynamicResolutionScaler.GetDRSSize(descriptor);
                        viewport.resolution.currentWidth = (uint)drsSize.x;
                        viewport.resolution.currentHeight = (uint)drsSize.y;

                        // Ensure min resolution is not exceeded due to dynamic resolution scaling request
                        GetDLSSResolution(quality.method, outputWidth, outputHeight, out var res);
                        if (viewport.resolution.currentWidth < res.minimumRenderWidth ||
                            viewport.resolution.currentHeight < res.minimumRenderHeight)
                        {
                            viewport.resolution.currentWidth = (uint)res.minimumRenderWidth;
                            viewport.resolution.currentHeight = (uint)res.minimumRenderHeight;
                        }

                        // Update constants
                        SetConstants(viewport, ref viewport.constants, srpCamera);

                        viewportId = i;
                        resolution = viewport.resolution;
                        textures = _textures;
                        // A matching slot is still valid while a texture rebuild is pending, but
                        // the caller is told to skip upscaling.
                        return !_needReload;
                    }
                    else
                    {
                        // The loop stops here because the array has just shifted and each camera
                        // has at most one slot.
                        DestroyViewport(cmdBuffer, i);

                        break;
                    }
                }
            }

            // When all slots are in use the request fails until Update expires an idle one.
            if (_viewportsCount < _maxViewportsCount)
            {
                viewportId = _viewportsCount++;

                Switch2DLSSViewport newViewport = new Switch2DLSSViewport();
                newViewport.cameraHash = cameraHash;
                newViewport.lastSeenFrame = DrasarioRenderPipeline.RenderedFrameIndex;
                newViewport.cameraFrameIndex = srpCamera.CameraFrameIndex;

                newViewport.resolution.outputWidth = (uint)outputWidth;
                newViewport.resolution.outputHeight = (uint)outputHeight;

                Vector2Int drsSize = DynamicResolutionScaler.GetDRSSize(descriptor);
                newViewport.resolution.currentWidth = (uint)drsSize.x;
                newViewport.resolution.currentHeight = (uint)drsSize.y;
                // On the first frame previous equals current because no earlier size exists.
                newViewport.resolution.previousWidth = newViewport.resolution.currentWidth;
                newViewport.resolution.previousHeight = newViewport.resolution.currentHeight;

                newViewport.method = quality.method;
                newViewport.preset = quality.preset;
                newViewport.useReactiveMask = quality.useReactiveMask;

                // Ensure min resolution is not exceeded due to dynamic resolution scaling request
                GetDLSSResolution(quality.method, outputWidth, outputHeight, out var res);
                if (newViewport.resolution.currentWidth < res.minimumRenderWidth ||
                    newViewport.resolution.currentHeight < res.minimumRenderHeight)
                {
                    newViewport.resolution.currentWidth = (uint)res.minimumRenderWidth;
                    newViewport.resolution.currentHeight = (uint)res.minimumRenderHeight;
                }

                // Set Constants
                SetConstants(newViewport, ref newViewport.constants, srpCamera);
                // reset marks the viewport as not yet created natively; Execute creates it on
                // first use, and it also clears history.
                newViewport.constants.reset = true;

                // The struct is stored by value, so later edits must go through _viewports rather
                // than newViewport.
                _viewports[viewportId] = newViewport;
                resolution = newViewport.resolution;
                textures = _textures;

                // Example: with textures at 1920x1080, a new 2560x1440 viewport starts a delayed
                // rebuild and returns false until Update reallocates.
                if (newViewport.resolution.outputWidth > _maxWidth || newViewport.resolution.outputHeight > _maxHeight)
                {
                    if (!_needReload)
                    {
                        _needReload = true;
                        _reloadWaitFrames = RELOAD_FRAME_WAIT;
                    }

                    // Same rule as XeSS: a larger output must wait for the shared textures to be
                    // rebuilt.
                    return false;
                }

                return !_needReload;
            }
            // Reached when the registry is full.
            viewportId = -1;
            resolution = default;
            textures = default;
            return false;
        }

        /// <summary>
        /// Texture pointers are written into the viewport before the snapshot so that the native
        /// side receives the current shared textures.
        /// </summary>
        public static unsafe void Execute(CommandBuffer cmdBuffer, int viewportId)
        {
            // Works on the array entry by reference so the texture pointers and the reset clear
            // persist.
            ref var viewport = ref _viewports[viewportId];

            viewport.texColorIn = _textures.colorIn.ptr;
            viewport.texColorOut = _textures.colorOut.ptr;
            viewport.texDepth = _textures.depth.ptr;
            viewport.texMvec = _textures.mvec.ptr;
            if (viewport.useReactiveMask)
            {
                viewport.texReactiveMask = _textures.reactiveMask.ptr;
            }

            // Creation is deferred to the first Execute, so viewports that never execute are never
            // created natively.
            if (viewport.constants.reset)
            {
                CreateViewport(cmdBuffer, viewportId);
            }
            
            // Taken after any create event has been queued, so in the buffer creation precedes
            // execution; a first frame therefore uses two ring slots.
            fixed(Switch2DLSSViewport* pViewport = &_viewports[viewportId])
            fixed (Switch2DLSSViewport* pGPUViewport = &_gpuViewports[_poolId])
            {
                UnsafeUtility.MemCpy(pGPUViewport, pViewport, UnsafeUtility.SizeOf<Switch2DLSSViewport>());
                
                cmdBuffer.IssuePluginEventAndData(DLSS_Execute(), NativeGraphicsHelper.UnityPluginEventID_Streamline, (IntPtr)pGPUViewport);
                _poolId = (_poolId + 1) % POOL_SIZE;
            }                        
            // Cleared after the snapshot, so the native execute still sees reset set on the first
            // frame.
            viewport.constants.reset = false;
        }

        /// <summary>
        /// Same per-frame expiry, flush and delayed rebuild as the XeSS Update, with a shorter wait
        /// of RELOAD_FRAME_WAIT frames.
        /// </summary>
        public static void Update(ref ScriptableRenderContext context)
        {
            if (!_isSupported) return;

            // Read once so every viewport is compared against the same frame.
            var renderFrameIndex = (uint)DrasarioRenderPipeline.RenderedFrameIndex;

            // Decremented before any new reload request below, so a wait started in this Update is
            // not shortened by it.
            if (_reloadWaitFrames > 0)
            {
                _reloadWaitFrames--;
            }

            uint maxWidth = 0;
            uint maxHeight = 0;
            // Iterates backwards because DestroyViewport shifts later entries down, which would
            // skip elements in a forward loop.
            for (int i = _viewportsCount - 1; i >= 0; i--)
            {
                // The unsigned subtraction makes a lastSeenFrame ahead of the counter count as
                // expired.
                if ((renderFrameIndex - _viewports[i].lastSeenFrame) >= MAX_FRAME_WAITING)
                {
                    DestroyViewport(_cmdBuffer, i);
                }
                else
                {
                    // Only surviving viewports contribute to the new maximum size.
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
            // Submits the destroy events queued by expiry through the render context before any
            // texture reallocation below.
            if (_cmdBuffer.sizeInBytes > 0)
            {
                context.ExecuteCommandBuffer(_cmdBuffer);
                context.Submit();
                _cmdBuffer.Clear();
            }

            // A pending reload is not restarted, so its wait keeps counting down rather than being
            // reset to RELOAD_FRAME_WAIT.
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
                // Reallocation happens only when the size actually differs; when no viewport
                // remains the maximum is zero, so the textures are freed and not recreated.
                if (_textures.colorIn.rt == null || _textures.colorIn.rt.width != _maxWidth || _textures.colorIn.rt.height != _maxHeight)
                {
                    Switch2DLSSTextures.Destroy(ref _textures);
                    if (_maxWidth > 0 && _maxHeight > 0)
                    {
                        Switch2DLSSTextures.Create(ref _textures, (int)_maxWidth, (int)_maxHeight);
                    }
                }
                // Cleared even when no reallocation was needed, so AcquireViewport returns true
                // again.
                _needReload = false;
            }
        }
    }
}
