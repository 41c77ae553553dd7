/*
 * Manages per-camera viewports for a native upscaling plugin loaded from the "FSRPlugin" library,
 * which is enabled only on Direct3D 12 and never on the Xbox One or Xbox Series GameCore
 * platforms. Each frame, AcquireViewport finds or creates the viewport for a camera, and Execute
 * queues the native evaluation; both do this through plugin events on the caller's command buffer.
 * Each event receives a copy of the viewport written into the ring pool _gpuViewports, so it
 * carries the values from when it was queued. Update retires viewports that have not been seen
 * recently, submits the shared command buffer, and after a short countdown resizes the shared
 * texture set to the largest output size. Dispose destroys viewports at once and releases the
 * textures.
 */
using System.Runtime.InteropServices;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;
using static Drasario.Graphics.AntiAliasing.FSR;
using Drasario.Graphics.Streamline;

namespace Drasario.Graphics.FSR
{
    public static class FSRPlugin
    {
        private const string dllPath = "FSRPlugin";

        /// <summary>
        /// Number of rendered frames a viewport may go unseen before Update destroys it; for
        /// example, a viewport last seen at frame 100 is destroyed once the frame index reaches
        /// 130.
        /// </summary>
        static readonly int MAX_FRAME_WAITING = 30;

        /// <summary>
        /// Number of Updates to wait after a size change before the shared textures are recreated;
        /// AcquireViewport returns false during this time because _needReload stays set.
        /// </summary>
        static readonly int RELOAD_FRAME_WAIT = 6;

        /// <summary>
        /// AcquireViewport rejects any output narrower or shorter than this many pixels.
        /// </summary>
        static readonly int MINIMUM_RESOLUTION = 32;

        /// <summary>
        /// Capacity of _viewports; AcquireViewport returns false once all 12 slots hold live
        /// viewports.
        /// </summary>
        static readonly int MAXIMUM_VIEWPORT_COUNT = 12;

        static readonly string LOG_IDENTIFIER = "FSR";

        /// <summary>
        /// Number of snapshot slots in the ring; a slot is written again after 512 more plugin
        /// events, so the native side must have read each snapshot by then.
        /// </summary>
        static readonly int POOL_SIZE = 512; // Could be sized with MAXIMUM_VIEWPORT_COUNT, but in case we forget to update, it it's more safe holding some room

        /// <summary>
        /// Set only by Create and cleared by Dispose; while it is false, AcquireViewport, Update
        /// and Dispose return early, and GetResolution leaves sizes at the output size.
        /// </summary>
        static bool _isSupported = false;

        /// <summary>
        /// Live viewports, packed into indices [0, _viewportsCount); DestroyViewport shifts later
        /// entries down, so an index from AcquireViewport is valid only until the next removal.
        /// </summary>
        static FSRViewport[] _viewports = new FSRViewport[MAXIMUM_VIEWPORT_COUNT];

        /// <summary>
        /// Ring of viewport snapshots whose addresses are passed to plugin events; _poolId is the
        /// next slot to write.
        /// </summary>
        static FSRViewport[] _gpuViewports = new FSRViewport[POOL_SIZE]; // Those viewport are read onto GPU

        static int _viewportsCount = 0;

        /// <summary>
        /// Set when a viewport needs larger textures or the largest output size changes; while it
        /// is set, AcquireViewport returns false, and Update recreates the textures once
        /// _reloadWaitFrames reaches zero.
        /// </summary>
        static bool _needReload = false;

        static int _reloadWaitFrames = 0;

        static int _poolId = 0;

        /// <summary>
        /// Largest output width and height among live viewports as of the last Update; these are
        /// the sizes at which the shared textures are created.
        /// </summary>
        static uint _maxWidth = 0;

        static uint _maxHeight = 0;

        /// <summary>
        /// One texture set shared by every viewport and sized to _maxWidth by _maxHeight;
        /// AcquireViewport returns it, and Execute copies its native pointers into the viewport.
        /// </summary>
        static StreamlineTextures _textures = new StreamlineTextures();

        /// <summary>
        /// Created by Create on supported devices; destroy events for stale viewports are queued
        /// here by Update, which then submits and clears it.
        /// </summary>
        static CommandBuffer _cmdBuffer = null;

        /// <summary>
        /// Set by Create to the native version string, "unknown" if the query fails, or
        /// "unsupported".
        /// </summary>
        static string _version = null;

        /// <summary>
        /// Values are cast to integers and handed to the native side, in GetResolution and in the
        /// copied viewport bytes, so member order sets the numbers the plugin receives.
        /// </summary>
        public enum Quality
        {
            NativeAA,
            Quality,
            Balanced,
            Performance,
            UltraPerformance,
            UltraQuality
        }

        /// <summary>
        /// Output is the target size; current is this frame's dynamic-resolution render size, and
        /// previous is the render size from the prior acquisition.
        /// </summary>
        public struct FSRResolution
        {
            public uint outputWidth;
            public uint outputHeight;

            public uint previousWidth;
            public uint previousHeight;

            public uint currentWidth;
            public uint currentHeight;
        }

        /// <summary>
        /// Per-camera state copied bytewise into the pool and read through a pointer by the native
        /// plugin, so its field order and types make up the layout the native side receives.
        /// </summary>
        public struct FSRViewport
        {
            /// <summary>
            /// Rendered frame index of the latest AcquireViewport call for this camera; Update
            /// compares it with the current index to retire the viewport.
            /// </summary>
            public int lastSeenFrame;
            /// <summary>
            /// Lookup key taken from Camera.GetHashCode in AcquireViewport.
            /// </summary>
            public int cameraHash;

            public uint cameraFrameIndex;
            public float deltaTime;

            public float cameraNear;
            public float cameraFar;
            public float cameraFovAngleVertical;

            public FSRResolution resolution;

            public Vector2 jitterOffset;

            /// <summary>
            /// True for a newly created viewport; Execute clears it only after queuing the first
            /// snapshot, so the first evaluation still sees true.
            /// </summary>
            public bool reset;

            public Quality quality;

            public float sharpness; // [0,1]

            public System.IntPtr texColorIn; // Expected format: B10G11R11_UFloatPack32, immutable, clear 0  

            public System.IntPtr texColorOut; // Expected format: R11G11B10_UFloatPack32, immutable

            public System.IntPtr texDepth; // Expected format: R32_SFloat, immutable, clear 1

            public System.IntPtr texMvec; // Expected format: R16G16_SFloat, immutable

            public System.IntPtr texReactiveMask; // Expected format: R8_UNorm, immutable, clear 0
            /// <summary>
            /// Part of the key that AcquireViewport matches on, so it never changes for a live
            /// viewport; when it is false, texReactiveMask keeps its default zero pointer.
            /// </summary>
            public bool useReactiveMask;
        }

        /// <summary>
        /// Returns the native callback that IssuePluginEventAndData invokes on the render thread,
        /// receiving a pointer to a pool snapshot; the Destroy and Execute imports below work the
        /// same way.
        /// </summary>
        [DllImport(dllPath)]
        private static extern System.IntPtr FSRPlugin_CreateViewport();

        [DllImport(dllPath)]
        private static extern System.IntPtr FSRPlugin_DestroyViewport();

        /// <summary>
        /// Destroys a viewport synchronously from a pointer to the live managed entry, with no
        /// command buffer; only Dispose uses it.
        /// </summary>
        [DllImport(dllPath)]
        private static extern void FSRPlugin_DestroyViewportImmediate(System.IntPtr viewport);

        [DllImport(dllPath)]
        private static extern System.IntPtr FSRPlugin_Execute();

        /// <summary>
        /// The native side writes the render size for the given output size and quality value
        /// through the two pointers.
        /// </summary>
        [DllImport(dllPath)]
        private unsafe static extern void FSRPlugin_GetResolution(uint outputWidth, uint outputheight, uint quality, uint* renderWidth, uint* renderHeight);

        [DllImport(dllPath)]
        private unsafe static extern void FSRPlugin_GetJitterOffset(uint renderWidth, uint outputWidth, int frameIndex, float* jitterX, float* jitterY);

        /// <summary>
        /// The native side writes at most maximumSize characters into the buffer and returns false
        /// if it cannot report a version.
        /// </summary>
        [DllImport(dllPath)]
        private unsafe static extern bool FSRPlugin_GetVersion(char* version, int maximumSize);

        public static bool IsSupported()
        {
            return _isSupported;
        }

        public static string GetVersion()
        {
            return _version;
        }

        public static int GetViewportCount()
        {
            return _viewportsCount;
        }

        /// <summary>
        /// Asks the plugin for the render size that matches an output size and quality; when
        /// unsupported it returns false and leaves the input size equal to the output size.
        /// </summary>
        public unsafe static bool GetResolution(Drasario.Graphics.AntiAliasing.FSR.Quality quality, int outputWidth, int outputHeight, out int inputWidth, out int inputHeight)
        {
            inputWidth = outputWidth;
            inputHeight = outputHeight;

            if (_isSupported)
            {
                uint renderWidth, renderHeight;
                FSRPlugin_GetResolution((uint)outputWidth, (uint)outputHeight, (uint)quality.mode, &renderWidth, &renderHeight);

                inputWidth = (int)renderWidth;
                inputHeight = (int)renderHeight;

                return true;
            }

            return false;
        }
        /// <summary>
        /// Calls the native library directly, without checking _isSupported, and returns the jitter
        /// for frameIndex from the render and output widths.
        /// </summary>
        public unsafe static Vector2 GetJitterOffset(int renderWidth, int outputWidth, int frameIndex)
        {
            float jitterX, jitterY;
            FSRPlugin_GetJitterOffset((uint)renderWidth, (uint)outputWidth, frameIndex, &jitterX, &jitterY);

            return new Vector2(jitterX, jitterY);
        }

        /// <summary>
        /// Pins a 256-character buffer for the native call and reads it back as a null-terminated
        /// ANSI string, so its contents are treated as bytes, not UTF-16 characters.
        /// </summary>
        private unsafe static string GetVersionName()
        {
            if (_isSupported)
            {
                var chars = new char[256];
                fixed (char* pChars = chars)
                {
                    bool success = FSRPlugin_GetVersion(pChars, 256);
                    if (success)
                        return Marshal.PtrToStringAnsi((System.IntPtr)pChars);
                }
                return "unknown";
            }
            return "unsupported";
        }

        /// <summary>
        /// Resets the viewport count, decides support from the graphics device and platform,
        /// creates the shared command buffer, and caches the version. Until this runs, _isSupported
        /// is false and every other entry point does nothing.
        /// </summary>
        public static void Create()
        {
            _viewportsCount = 0;

            _isSupported = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Direct3D12;

            if (Application.platform == RuntimePlatform.GameCoreXboxOne || Application.platform == RuntimePlatform.GameCoreXboxSeries)
            {
                _isSupported = false;
            }

            if (_isSupported)
            {
                _cmdBuffer = new CommandBuffer();
                _cmdBuffer.name = "FSR";
            }

            // Runs after the support check because GetVersionName queries the plugin only when
            // support is set.
            _version = GetVersionName();
        }

        /// <summary>
        /// Destroys each live viewport at once through the native call rather than a command
        /// buffer, releases the textures, and clears the sizes and the support flag, so Create must
        /// run again before further use.
        /// </summary>
        public static void Dispose()
        {
            if (_isSupported == false)
            {
                return;
            }

            for (int i = 0; i < _viewportsCount; ++i)
            {
                DestroyViewportImmediate(i);
            }

            _viewportsCount = 0;

            StreamlineTextures.Destroy(ref _textures);
            _maxWidth = 0;
            _maxHeight = 0;

            _cmdBuffer = null;

            _isSupported = false;
        }

        /// <summary>
        /// Copies the viewport into the current pool slot, queues a create event on cmdBuffer with
        /// that slot's address, and advances the ring; for example, _poolId 511 wraps to 0.
        /// </summary>
        private unsafe static void CreateViewport(CommandBuffer cmdBuffer, int viewportId)
        {
            fixed (FSRViewport* viewport = &_viewports[viewportId])
            {
                fixed (FSRViewport* gpuViewport = &_gpuViewports[_poolId])
                {
                    System.IntPtr viewportPtr = (System.IntPtr)gpuViewport;
                    UnsafeUtility.MemCpy(gpuViewport, viewport, UnsafeUtility.SizeOf<FSRViewport>());
                    cmdBuffer.IssuePluginEventAndData(FSRPlugin_CreateViewport(),
                        NativeGraphicsHelper.UnityPluginEventID_FSR,
                        viewportPtr);
                    _poolId = (_poolId + 1) % POOL_SIZE;
                }
            }
        }

        /// <summary>
        /// Queues a destroy event with a snapshot, as CreateViewport does, then closes the gap by
        /// shifting later entries down one place. For example, with 4 viewports, removing index 1
        /// moves entries 2 and 3 to 1 and 2 and leaves a count of 3.
        /// </summary>
        private unsafe static void DestroyViewport(CommandBuffer cmdBuffer, int viewportId)
        {
            fixed (FSRViewport* viewport = &_viewports[viewportId])
            {
                fixed (FSRViewport* gpuViewport = &_gpuViewports[_poolId])
                {
                    System.IntPtr viewportPtr = (System.IntPtr)gpuViewport;
                    UnsafeUtility.MemCpy(gpuViewport, viewport, UnsafeUtility.SizeOf<FSRViewport>());
                    cmdBuffer.IssuePluginEventAndData(FSRPlugin_DestroyViewport(),
                        NativeGraphicsHelper.UnityPluginEventID_FSR,
                        viewportPtr);
                    _poolId = (_poolId + 1) % POOL_SIZE;
                }
            }

            // Remove swap back
            _viewportsCount--;
            for (int i = viewportId; i < _viewportsCount; i++)
            {
                _viewports[i] = _viewports[i + 1];
            }
        }

        /// <summary>
        /// Passes the address of the live entry directly, with no pool copy, because the native
        /// call runs at once instead of from a command buffer.
        /// </summary>
        private unsafe static void DestroyViewportImmediate(int viewportId)
        {
            fixed (FSRViewport* viewport = &_viewports[viewportId])
            {
                System.IntPtr viewportPtr = (System.IntPtr)viewport;
                FSRPlugin_DestroyViewportImmediate(viewportPtr);
            }
        }

        /// <summary>
        /// Looks up the camera's viewport by hash. If the stored quality, output size and
        /// reactive-mask flag still match, it refreshes the per-frame data; otherwise it queues a
        /// destroy and creates a new viewport. It returns true only when a viewport exists and the
        /// shared textures are ready; it returns false with viewportId -1 when unsupported, the
        /// output is too small, or all slots are full.
        /// </summary>
        public static bool AcquireViewport(CommandBuffer cmdBuffer, int outputWidth, int outputHeight, RenderTextureDescriptor descriptor, DrasarioSRPCamera srpCamera, Drasario.Graphics.AntiAliasing.FSR.Quality quality, out int viewportId, out FSRResolution resolution, out StreamlineTextures textures)
        {
            if (_isSupported == false || outputWidth < MINIMUM_RESOLUTION || outputHeight < MINIMUM_RESOLUTION)
            {
                viewportId = -1;
                resolution = default;
                textures = default;
                return false;
            }

            var camera = srpCamera.Camera;
            var cameraHash = camera.GetHashCode();

            for (int i = 0; i < _viewportsCount; ++i)
            {
                ref FSRViewport fsrViewport = ref _viewports[i];

                if (fsrViewport.cameraHash == cameraHash)
                {
                    // Quality mode, output size and the reactive-mask flag form the key; any
                    // change, such as a window resize, replaces the viewport with a new one whose
                    // reset flag is true.
                    if (fsrViewport.quality == quality.mode &&
                        fsrViewport.resolution.outputWidth == (uint)outputWidth &&
                        fsrViewport.resolution.outputHeight == (uint)outputHeight &&
                        fsrViewport.useReactiveMask == quality.useReactiveMask)
                    {
                        fsrViewport.lastSeenFrame = DrasarioRenderPipeline.RenderedFrameIndex;
                        fsrViewport.cameraFrameIndex = srpCamera.CameraFrameIndex;
                        fsrViewport.deltaTime = srpCamera.InternalCamera.deltaTime;

                        // Previous takes the last current size before current is updated, so the
                        // two differ whenever dynamic resolution changed between frames.
                        fsrViewport.resolution.previousWidth = fsrViewport.resolution.currentWidth;
                        fsrViewport.resolution.previousHeight = fsrViewport.resolution.currentHeight;

                        var drsSize = DynamicResolutionScaler.GetDRSSize(descriptor);
                        fsrViewport.resolution.currentWidth = (uint)drsSize.x;
                        fsrViewport.resolution.currentHeight = (uint)drsSize.y;

                        fsrViewport.cameraNear = camera.nearClipPlane;
                        fsrViewport.cameraFar = camera.farClipPlane;
                        // fieldOfView is in degrees; the plugin receives radians.
                        fsrViewport.cameraFovAngleVertical = Mathf.Deg2Rad * camera.fieldOfView;

                        fsrViewport.jitterOffset = new Vector2(srpCamera.ProjectionMatrixJitter.x, srpCamera.ProjectionMatrixJitter.y);

                        fsrViewport.sharpness = quality.sharpness;

                        viewportId = i;
                        resolution = fsrViewport.resolution;
                        textures = _textures;
                        // Returns false while a texture reload is pending, even though the
                        // viewport and the out values have been updated.
                        return _needReload ? false : true;
                    }
                    else
                    {
                        // Removal shifts the later entries, so the search stops here and falls
                        // through to create a replacement at the end of the array.
                        DestroyViewport(cmdBuffer, i);
                        break;
                    }
                }
            }

            // When the array is full, no viewport is created, and every out value is set to
            // invalid or default.
            if (_viewportsCount < MAXIMUM_VIEWPORT_COUNT)
            {
                // The new viewport is appended, taking the old count as its index.
                viewportId = _viewportsCount++;

                FSRViewport fsrViewport = new FSRViewport();
                fsrViewport.cameraHash = cameraHash;
                fsrViewport.lastSeenFrame = DrasarioRenderPipeline.RenderedFrameIndex;
                fsrViewport.cameraFrameIndex = srpCamera.CameraFrameIndex;
                fsrViewport.deltaTime = srpCamera.InternalCamera.deltaTime;

                fsrViewport.reset = true;

                fsrViewport.resolution.outputWidth = (uint)outputWidth;
                fsrViewport.resolution.outputHeight = (uint)outputHeight;

                var drsSize = DynamicResolutionScaler.GetDRSSize(descriptor);
                fsrViewport.resolution.currentWidth = (uint)drsSize.x;
                fsrViewport.resolution.currentHeight = (uint)drsSize.y;
                // On the first frame, previous equals current.
                fsrViewport.resolution.previousWidth = fsrViewport.resolution.currentWidth;
                fsrViewport.resolution.previousHeight = fsrViewport.resolution.currentHeight;

                fsrViewport.cameraNear = camera.nearClipPlane;
                fsrViewport.cameraFar = camera.farClipPlane;
                fsrViewport.cameraFovAngleVertical = Mathf.Deg2Rad * camera.fieldOfView;

                fsrViewport.jitterOffset = new Vector2(srpCamera.ProjectionMatrixJitter.x, srpCamera.ProjectionMatrixJitter.y);

                fsrViewport.quality = quality.mode;
                fsrViewport.sharpness = quality.sharpness;
                fsrViewport.useReactiveMask = quality.useReactiveMask;

                _viewports[viewportId] = fsrViewport;

                // Queued after the entry is fully filled in, so the snapshot carries every field.
                CreateViewport(cmdBuffer, viewportId);

                resolution = fsrViewport.resolution;
                textures = _textures;

                // If this output exceeds the current texture size in either axis, a reload starts
                // and false is returned. For example, with 1920x1080 textures, a new 2560x1440
                // viewport gets false until Update has recreated the textures.
                if (fsrViewport.resolution.outputWidth > _maxWidth || fsrViewport.resolution.outputHeight > _maxHeight)
                {
                    // An already pending countdown is not restarted.
                    if (_needReload == false)
                    {
                        _needReload = true;
                        _reloadWaitFrames = RELOAD_FRAME_WAIT;
                    }
                    return false;
                }

                return _needReload ? false : true;
            }

            viewportId = -1;
            resolution = default;
            textures = default;
            return false;
        }

        /// <summary>
        /// Copies the current shared-texture pointers into the viewport, snapshots it into the
        /// pool, queues an execute event on cmdBuffer, and clears reset. viewportId must come from
        /// this frame's AcquireViewport, since removals shift indices.
        /// </summary>
        public unsafe static void Execute(CommandBuffer cmdBuffer, int viewportId)
        {
            ref FSRViewport fsrViewport = ref _viewports[viewportId];

            fsrViewport.texColorIn = _textures.colorIn.ptr;
            fsrViewport.texColorOut = _textures.colorOut.ptr;
            fsrViewport.texDepth = _textures.depth.ptr;
            fsrViewport.texMvec = _textures.mvec.ptr;

            // Otherwise texReactiveMask stays at its default zero pointer.
            if (fsrViewport.useReactiveMask)
            {
                fsrViewport.texReactiveMask = _textures.reactiveMask.ptr;
            }

            fixed (FSRViewport* viewport = &_viewports[viewportId])
            {
                fixed (FSRViewport* gpuViewport = &_gpuViewports[_poolId])
                {
                    System.IntPtr viewportPtr = (System.IntPtr)gpuViewport;
                    UnsafeUtility.MemCpy(gpuViewport, viewport, UnsafeUtility.SizeOf<FSRViewport>());
                    cmdBuffer.IssuePluginEventAndData(FSRPlugin_Execute(),
                        NativeGraphicsHelper.UnityPluginEventID_FSR,
                        viewportPtr);
                    _poolId = (_poolId + 1) % POOL_SIZE;
                }
            }

            // Cleared after the snapshot is taken, so the queued evaluation still sees reset set
            // on the viewport's first frame.
            fsrViewport.reset = false;
        }

        /// <summary>
        /// Runs once per frame. It counts down the reload delay, retires stale viewports, submits
        /// queued events, tracks the largest output size, and recreates the textures when a reload
        /// is due.
        /// </summary>
        public static void Update(ref ScriptableRenderContext context)
        {
            if (_isSupported == false)
            {
                return;
            }

            // Use unsigned to take advantage of overflow
            uint renderedFrameIndex = (uint)DrasarioRenderPipeline.RenderedFrameIndex;

            // Decremented before any new countdown is started below, so a countdown set to 6 here
            // reaches 0, and reloads, on the sixth following Update.
            if (_reloadWaitFrames > 0)
            {
                _reloadWaitFrames--;
            }

            uint maxWidth = 0;
            uint maxHeight = 0;

            // Walks backward because DestroyViewport shifts later entries down; going from the end
            // means only already-visited entries move.
            for (int i = _viewportsCount - 1; i >= 0; --i)
            {
                // Computed in long so the subtraction cannot overflow; for example, 130 - 100 = 30
                // meets the limit and the viewport is destroyed.
                if ((long)renderedFrameIndex - _viewports[i].lastSeenFrame >= MAX_FRAME_WAITING)
                {
                    DestroyViewport(_cmdBuffer, i);
                }
                else
                {
                    var viewport = _viewports[i];
                    if (viewport.resolution.outputWidth > maxWidth)
                    {
                        maxWidth = viewport.resolution.outputWidth;
                    }
                    if (viewport.resolution.outputHeight > maxHeight)
                    {
                        maxHeight = viewport.resolution.outputHeight;
                    }
                }
            }

            // Submits only when events were queued, which here are destroy events from this loop,
            // then clears the buffer for reuse.
            if (_cmdBuffer.sizeInBytes > 0)
            {
                context.ExecuteCommandBuffer(_cmdBuffer);
                context.Submit();
                _cmdBuffer.Clear();
            }

            // Any change in the maximum, larger or smaller, starts a reload; for example, retiring
            // the only 4K viewport shrinks the textures.
            if (maxWidth != _maxWidth || maxHeight != _maxHeight)
            {
                _maxWidth = maxWidth;
                _maxHeight = maxHeight;
                if (_needReload == false)
                {
                    _needReload = true;
                    _reloadWaitFrames = RELOAD_FRAME_WAIT;
                }
            }

            if (_reloadWaitFrames <= 0 && _needReload)
            {
                // Textures are rebuilt only if they are missing or differ from the maximum size;
                // with no live viewports the maximum is 0, so they are destroyed and not
                // recreated.
                if(_textures.colorIn.rt == null || _textures.colorIn.rt.width != _maxWidth || _textures.colorIn.rt.height != _maxHeight)
                {
                    StreamlineTextures.Destroy(ref _textures);

                    if (_maxWidth > 0 && _maxHeight > 0)
                        StreamlineTextures.Create(ref _textures, (int)_maxWidth, (int)_maxHeight, false);
                }
                
                // Cleared even when the textures were left unchanged, so AcquireViewport can
                // return true again.
                _needReload = false;
            }
        }
    }
}
