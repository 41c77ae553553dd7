/*
 * Drives upscaling through a native Streamline plugin for Direct3D 12 on Windows with an NVIDIA
 * adapter. Create probes support and sets the viewport limit. Each frame the pipeline calls
 * AcquireViewport per camera to find or register a viewport keyed by the camera's hash, then calls
 * Execute to queue plugin events on a command buffer, and calls Update once to retire stale
 * viewports, flush the shared command buffer and resize the one texture set that all viewports
 * share. Every queued event carries a snapshot of the viewport copied into a ring pool, because
 * the command buffer runs after the managed state has moved on. Texture rebuilds wait for a short
 * countdown, and AcquireViewport reports false while a rebuild is pending.
 */
using Drasario.Common;
using System.Runtime.InteropServices;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.Streamline
{
    public static unsafe class StreamlinePlugin
    {
        const string dllPath = "StreamlinePlugin";

#region DLL METHODS

        /// <summary>
        /// The plugin reports how many viewports it can run at once; Create treats zero or less as
        /// no support.
        /// </summary>
        [DllImport(dllPath)]
        static extern int Streamline_GetSupportedViewportCount();

        /// <summary>
        /// The create, destroy, execute and frame-end entries return a native function pointer that
        /// is passed to CommandBuffer.IssuePluginEventAndData, so the work runs when the buffer
        /// executes, with a pooled viewport snapshot as its data.
        /// </summary>
        [DllImport(dllPath)]
        static extern nint Streamline_CreateViewport();

        [DllImport(dllPath)]
        static extern nint Streamline_DestroyViewport();

        /// <summary>
        /// Runs destruction at once on the calling thread with a pointer to the live entry in
        /// _viewports rather than a pooled copy; Dispose is the only caller.
        /// </summary>
        [DllImport(dllPath)]
        static extern void Streamline_DestroyViewportImmediate(nint viewport);

        [DllImport(dllPath)]
        static extern nint Streamline_Execute();

        [DllImport(dllPath)]
        static extern nint Streamline_FrameEnd();

        /// <summary>
        /// Per-viewport memory reported by the plugin, summed by GetVRAMUsageInBytes.
        /// </summary>
        [DllImport(dllPath)]
        static extern int Streamline_GetVRAMUsageInBytes(nint viewport);

        /// <summary>
        /// Fills a StreamlineDLSSResolution at outInfos for the given mode and output size; the D
        /// variant below serves the Ray Reconstruction presets.
        /// </summary>
        [DllImport(dllPath)]
        static extern bool Streamline_GetDLSSResolution(int mode, int width, int height, nint outInfos);

        [DllImport(dllPath)]
        static extern bool Streamline_GetDLSSDResolution(int mode, int width, int height, nint outInfos);

        /// <summary>
        /// Writes the Streamline and NGX version triples through the six pointers; Create formats
        /// them as major.minor.build strings.
        /// </summary>
        [DllImport(dllPath)]
        static extern bool Streamline_GetDLSSVersion(
            uint* slVersionMajor,
            uint* slVersionMinor,
            uint* slVersionBuild,
            uint* ngxVersionMajor,
            uint* ngxVersionMinor,
            uint* ngxVersionBuild);

        [DllImport(dllPath)]
        static extern bool Streamline_GetDLSSDVersion(
            uint* slVersionMajor,
            uint* slVersionMinor,
            uint* slVersionBuild,
            uint* ngxVersionMajor,
            uint* ngxVersionMinor,
            uint* ngxVersionBuild);

#endregion

#region DLSS FUNCTIONS

        /// <summary>
        /// UseRayReconstruction splits these presets into two groups: the three RR_ members select
        /// the denoising path, and every other member selects the plain upscaler.
        /// </summary>
        public enum DLSSPreset
        {
            Default,
            CNN_PresetF,
            Transformer_PresetJ,
            Transformer_PresetK,
            RR_Default,
            RR_Transformer_PresetD,
            RR_Transformer_PresetE,
            Transformer_PresetL,
            Transformer_PresetM
        }

        /// <summary>
        /// Cast to int and passed to the plugin unchanged, so the numeric values matter; no member
        /// uses 5, and DLAA is 6.
        /// </summary>
        public enum DLSSMode
        {
            MaxPerformance = 1,
            Balanced,
            MaxQuality,
            UltraPerformance,
            DLAA = 6
        }

        /// <summary>
        /// Returns true only for RR_Default, RR_Transformer_PresetD and RR_Transformer_PresetE.
        /// This one test chooses the resolution query, decides which texture pointers Execute sets
        /// and decides whether the shared texture set needs the four extra denoiser targets.
        /// </summary>
        public static bool UseRayReconstruction(DLSSPreset dlssPreset)
        {
            bool rr = false;
            switch (dlssPreset)
            {
                case DLSSPreset.RR_Default:
                case DLSSPreset.RR_Transformer_PresetD:
                case DLSSPreset.RR_Transformer_PresetE:
                    rr = true;
                    break;
                default:
                    break;
            }

            return rr;
        }

        /// <summary>
        /// Returns 0 when unsupported or when no viewport is live; otherwise sums the plugin figure
        /// for each of the first _viewportsCount entries, passing the address of the live entry.
        /// </summary>
        public static int GetVRAMUsageInBytes()
        {
            int amount = 0;
            if (_isSupported)
            {
                for (int i = 0; i < _viewportsCount; ++i)
                {
                    fixed (StreamlineViewport* viewport = &_viewports[i])
                    {
                        amount += Streamline_GetVRAMUsageInBytes((nint)viewport);
                    }
                }
            }

            return amount;
        }

        /// <summary>
        /// Zeroes resolution first, so callers get an all-zero struct and false when unsupported;
        /// otherwise the preset picks which plugin query fills the struct in place through its
        /// pinned address.
        /// </summary>
        public static bool GetDLSSResolution(
            DLSSMode mode,
            DLSSPreset preset,
            int width,
            int height,
            out StreamlineDLSSResolution resolution)
        {
            bool success = false;
            resolution = new StreamlineDLSSResolution();

            if (_isSupported)
            {
                fixed (StreamlineDLSSResolution* res = &resolution)
                {
                    if (UseRayReconstruction(preset)) // DLSS - Ray Reconstruction (Denoiser)
                    {
                        success = Streamline_GetDLSSDResolution((int)mode, width, height, (nint)res);
                    }
                    else
                    {
                        success = Streamline_GetDLSSResolution((int)mode, width, height, (nint)res);
                    }
                }
            }

            return success;
        }

#endregion

#region PLUGIN FUNCTIONS

        public static bool IsSupported()
        {
            return _isSupported;
        }

        /// <summary>
        /// Both version strings stay null until Create finds a supported device.
        /// </summary>
        public static string GetStreamlineVersion()
        {
            return _streamlineVersion;
        }

        public static string GetNGXVersion()
        {
            return _ngxVersion;
        }

        public static int GetViewportCount()
        {
            return _viewportsCount;
        }

        /// <summary>
        /// A viewport that goes this many frames without being acquired is destroyed by Update;
        /// with frame 100 and lastSeenFrame 70 the difference is 30, so it is removed.
        /// </summary>
        static readonly int MAX_FRAME_WAITING = 30;
        /// <summary>
        /// Update waits this many frames after a rebuild is requested, so further size or preset
        /// changes within that window merge into one rebuild.
        /// </summary>
        static readonly int RELOAD_FRAME_WAIT = 6;
        /// <summary>
        /// Number of slots in the _gpuViewports ring; a slot is overwritten after 512 more events
        /// have been queued.
        /// </summary>
        static readonly int POOL_SIZE = 512;

        /// <summary>
        /// AcquireViewport rejects any output smaller than 32 pixels on either axis.
        /// </summary>
        static readonly int MINIMUM_DLSS_RESOLUTION = 32;
        /// <summary>
        /// Hard cap on live viewports and the length of _viewports; Create lowers the effective
        /// limit to the plugin's count when that is smaller.
        /// </summary>
        static readonly int MAXIMUM_VIEWPORT_COUNT = 12;

        static bool _isSupported = false;
        /// <summary>
        /// Live viewports are packed in [0, _viewportsCount); DestroyViewport shifts later entries
        /// down, so an index stays valid only until the next removal.
        /// </summary>
        static StreamlineViewport[] _viewports = new StreamlineViewport[MAXIMUM_VIEWPORT_COUNT];
        /// <summary>
        /// Snapshots handed to queued plugin events; _poolId is the next slot to write.
        /// </summary>
        static StreamlineViewport[] _gpuViewports = new StreamlineViewport[POOL_SIZE];
        static int _viewportsCount = 0;
        /// <summary>
        /// _needReload marks a pending texture rebuild and _reloadWaitFrames counts it down; every
        /// site that sets one sets both, and only when no rebuild is already pending.
        /// </summary>
        static bool _needReload = false;
        static int _reloadWaitFrames = 0;
        static int _poolId = 0;

        /// <summary>
        /// _maxWidth and _maxHeight are the size the shared textures were requested at, and
        /// _useRayReconstruction says whether the set includes the denoiser targets;
        /// AcquireViewport compares each new viewport against them.
        /// </summary>
        static int _maxViewportsCount = 0;
        static uint _maxWidth = 0;
        static uint _maxHeight = 0;
        static bool _useRayReconstruction = false;
        static StreamlineTextures _textures = new StreamlineTextures();

        /// <summary>
        /// Shared buffer for the destroy and frame-end events issued by Update, which executes,
        /// submits and clears it.
        /// </summary>
        static CommandBuffer _cmdBuffer = null;

        static string _streamlineVersion = null;
        static string _ngxVersion = null;

        /// <summary>
        /// Resets the support state, then enables the plugin only on a supported platform whose
        /// plugin reports at least one viewport; a report of 16 gives a limit of 12. _cmdBuffer
        /// exists only after a Create that found support.
        /// </summary>
        public static void Create()
        {
            _isSupported = false;
            _viewportsCount = 0;

            if (IsPlatformSupported())
            {
                int maxViewports = Streamline_GetSupportedViewportCount();
                if (maxViewports > 0)
                {
                    _isSupported = true;
                    _maxViewportsCount = Mathf.Min(maxViewports, MAXIMUM_VIEWPORT_COUNT);
                    _cmdBuffer = new CommandBuffer()
                    {
                        name = "Streamline"
                    };

                    uint slVersionMajor, slVersionMinor, slVersionBuild, ngxVersionMajor, ngxVersionMinor, ngxVersionBuild;
                    // The plugin writes the six values, which are then formatted as
                    // major.minor.build.
                    Streamline_GetDLSSVersion(
                        &slVersionMajor,
                        &slVersionMinor,
                        &slVersionBuild,
                        &ngxVersionMajor,
                        &ngxVersionMinor,
                        &ngxVersionBuild);
                    _streamlineVersion = $"{slVersionMajor}.{slVersionMinor}.{slVersionBuild}";
                    _ngxVersion = $"{ngxVersionMajor}.{ngxVersionMinor}.{ngxVersionBuild}";
                }
            }
        }

        /// <summary>
        /// Tears everything down without using the command buffer: each live viewport is destroyed
        /// at once, then the shared textures are released and the limits cleared, so IsSupported
        /// reports false until Create runs again.
        /// </summary>
        public static void Dispose()
        {
            if (_viewportsCount > 0)
            {
                for (int i = 0; i < _viewportsCount; ++i)
                {
                    DestroyViewportImmediate(i);
                }
                _viewportsCount = 0;
            }

            StreamlineTextures.Destroy(ref _textures);

            _cmdBuffer = null;
            _isSupported = false;
            _maxViewportsCount = 0;
            _maxWidth = 0;
            _maxHeight = 0;
            _useRayReconstruction = false;
        }

        /// <summary>
        /// Requires Direct3D 12 on a Windows editor or player and an adapter vendor string that
        /// contains nvidia in any letter case; the vendor test runs whatever the first result was.
        /// </summary>
        static bool IsPlatformSupported()
        {
            bool support = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Direct3D12 &&
                        (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer);

            if (!SystemInfo.graphicsDeviceVendor.ToLowerInvariant().Contains("nvidia"))
                return false;

            return support;
        }

        /// <summary>
        /// Queues the plugin's create event with a snapshot of the entry; Execute calls this only
        /// while the viewport's reset flag is still set, which is its first execution after
        /// AcquireViewport registered it.
        /// </summary>
        static void CreateViewport(CommandBuffer cmdBuffer, int viewportId)
        {
            fixed (StreamlineViewport* src = &_viewports[viewportId])
            {
                fixed (StreamlineViewport* dst = &_gpuViewports[_poolId])
                {
                    UnsafeUtility.MemCpy(dst, src, UnsafeUtility.SizeOf<StreamlineViewport>());
                    cmdBuffer.IssuePluginEventAndData(Streamline_CreateViewport(), NativeGraphicsHelper.UnityPluginEventID_Streamline, (nint)dst);
                    _poolId = (_poolId + 1) % POOL_SIZE;
                }
            }
        }

        /// <summary>
        /// Removes entry viewportId. A destroy event is queued only when reset is false, because
        /// reset stays true until Execute has queued the create event, so a viewport that was never
        /// executed has nothing on the native side. Later entries then shift down by one: with 3
        /// live entries, removing 0 moves entry 1 to 0 and entry 2 to 1.
        /// </summary>
        static void DestroyViewport(CommandBuffer cmdBuffer, int viewportId)
        {
            if (!_viewports[viewportId].constants.reset)
            {
                fixed (StreamlineViewport* src = &_viewports[viewportId])
                {
                    fixed (StreamlineViewport* dst = &_gpuViewports[_poolId])
                    {
                        UnsafeUtility.MemCpy(dst, src, UnsafeUtility.SizeOf<StreamlineViewport>());
                        cmdBuffer.IssuePluginEventAndData(Streamline_DestroyViewport(), NativeGraphicsHelper.UnityPluginEventID_Streamline, (nint)dst);
                        _poolId = (_poolId + 1) % POOL_SIZE;
                    }
                }
            }

            _viewportsCount--;
            for (int i = viewportId; i < _viewportsCount; ++i)
            {
                _viewports[i] = _viewports[i + 1];
            }
        }

        /// <summary>
        /// Skips viewports never created natively, for the same reason as DestroyViewport, and
        /// leaves the array and count unchanged; Dispose resets the count afterwards.
        /// </summary>
        static void DestroyViewportImmediate(int viewportId)
        {
            if (_viewports[viewportId].constants.reset)
                return;

            fixed (StreamlineViewport* src = &_viewports[viewportId])
            {
                Streamline_DestroyViewportImmediate((nint)src);
            }
        }

        /// <summary>
        /// Fills the per-frame camera constants. clipToCameraView is derived from cameraViewToClip
        /// before either is transposed; deriving it after the transpose block and then transposing
        /// again would leave it untransposed.
        /// </summary>
        static void SetConstants(in StreamlineViewport viewport, ref StreamlineConstants constants, DrasarioSRPCamera camera)
        {
            // GPU projection for rendering into a texture, built from the unjittered matrix; the
            // jitter is passed separately below.
            constants.cameraViewToClip = GL.GetGPUProjectionMatrix(camera.UnjitteredProjectionMatrix, true);
            constants.clipToCameraView = ((Matrix4x4)constants.cameraViewToClip).inverse;
            constants.clipToLensClip = Matrix4x4.identity;
            constants.clipToPrevClip = camera.UnjitteredReprojectionMatrix;
            constants.prevClipToClip = camera.UnjitteredReprojectionMatrix.inverse;

            constants.worldToCameraView = camera.Camera.worldToCameraMatrix;
            constants.cameraViewToWorld = camera.Camera.cameraToWorldMatrix;

            constants.cameraViewToClip = ((Matrix4x4)constants.cameraViewToClip).transpose;
            constants.clipToCameraView = ((Matrix4x4)constants.clipToCameraView).transpose;
            constants.clipToLensClip = ((Matrix4x4)constants.clipToLensClip).transpose;
            constants.clipToPrevClip = ((Matrix4x4)constants.clipToPrevClip).transpose;
            constants.prevClipToClip = ((Matrix4x4)constants.prevClipToClip).transpose;

            constants.worldToCameraView = ((Matrix4x4)constants.worldToCameraView).transpose;
            constants.cameraViewToWorld = ((Matrix4x4)constants.cameraViewToWorld).transpose;

            // Both the jitter and the motion-vector scale flip sign on each axis.
            constants.jitterOffset = new float2(
                -camera.ProjectionMatrixJitter.x,
                -camera.ProjectionMatrixJitter.y);

            constants.mvecScale = new float2(-1, -1);
            constants.cameraPinholeOffset = 0.0f;

            constants.cameraPos = camera.transform.position;
            constants.cameraUp = camera.transform.up;
            constants.cameraRight = camera.transform.right;
            constants.cameraFwd = camera.transform.forward;
            constants.cameraNear = camera.Camera.nearClipPlane;
            constants.cameraFar = camera.Camera.farClipPlane;
            // The field of view is converted from Unity's vertical angle to a horizontal one using
            // the camera aspect; 60 degrees vertical at 16:9 gives about 91.5 degrees.
            constants.cameraFOV = Camera.VerticalToHorizontalFieldOfView(camera.Camera.fieldOfView, camera.Camera.aspect);
            // The aspect ratio comes from the output size, not from the camera: 2560 by 1440 gives
            // about 1.778.
            constants.cameraAspectRatio = viewport.resolution.outputWidth / (float)viewport.resolution.outputHeight;

            constants.depthInverted = true;
            constants.cameraMotionIncluded = true;
            constants.motionVectors3D = false;

            constants.orthographicProjection = camera.Camera.orthographic;
            constants.motionVectorsDilated = false;
            constants.motionVectorsJittered = false;
            constants.minRelativeLinearDepthObjectSeparation = 40.0f;
        }

        /// <summary>
        /// Finds or registers this camera's viewport and returns true only when it can be executed
        /// this frame. The outputs are -1 and empty structs when the plugin is unsupported, when
        /// either output axis is below 32 or when no slot is free. A returned viewportId stays
        /// valid only until the next removal, so Execute should follow before Update runs.
        /// </summary>
        public static bool AcquireViewport(
            CommandBuffer cmdBuffer,
            int outputWidth,
            int outputHeight,
            RenderTextureDescriptor descriptor,
            DrasarioSRPCamera srpCamera,
            Drasario.Graphics.AntiAliasing.DLSS.Quality quality,
            out int viewportId,
            out StreamlineResolution resolution,
            out StreamlineTextures textures)
        {
            if (!_isSupported || outputWidth < MINIMUM_DLSS_RESOLUTION || outputHeight < MINIMUM_DLSS_RESOLUTION)
            {
                viewportId = -1;
                resolution = new StreamlineResolution();
                textures = new StreamlineTextures();
                return false;
            }

            // Viewports are keyed by the camera's hash code.
            int cameraHash = srpCamera.Camera.GetHashCode();

            // Check if the viewport already exists
            for (int i = 0; i < _viewportsCount; ++i)
            {
                ref StreamlineViewport viewport = ref _viewports[i];
                if (viewport.cameraHash == cameraHash)
                {
                    // A match needs the same mode, preset, output size and reactive-mask setting;
                    // any difference destroys the viewport and falls through to create a fresh
                    // one.
                    if (viewport.mode == quality.mode &&
                        viewport.preset == quality.preset &&
                        viewport.resolution.outputWidth == outputWidth &&
                        viewport.resolution.outputHeight == outputHeight &&
                        viewport.useReactiveMask == quality.useReactiveMask)
                    {
                        viewport.lastSeenFrame = DrasarioRenderPipeline.RenderedFrameIndex;
                        viewport.cameraFrameIndex = srpCamera.CameraFrameIndex;

                        // The previous frame's render size is saved before the new dynamic
                        // resolution size is read.
                        viewport.resolution.previousWidth = viewport.resolution.currentWidth;
                        viewport.resolution.previousHeight = viewport.resolution.currentHeight;

                        Vector2Int drsSize = DynamicResolutionScaler.GetDRSSize(descriptor);
                        viewport.resolution.currentWidth = (uint)drsSize.x;
                        viewport.resolution.currentHeight = (uint)drsSize.y;

                        // Only the minimum render size is used from this query; if the query fails
                        // the result stays zeroed and the clamp below does nothing.
                        GetDLSSResolution(
                            quality.mode,
                            quality.preset,
                            outputWidth,
                            outputHeight,
                            out StreamlineDLSSResolution dlssResolution);

                        // Workaround for the negative resolution issue
                        if (viewport.resolution.currentWidth < dlssResolution.minimumRenderWidth ||
                            viewport.resolution.currentHeight < dlssResolution.minimumRenderHeight)
                        {
                            // If either axis is under the DLSS minimum, both axes are replaced: a
                            // current size of 300 by 200 with a minimum of 320 by 180 becomes 320
                            // by 180, even though the height was large enough.
                            viewport.resolution.currentWidth = (uint)dlssResolution.minimumRenderWidth;
                            viewport.resolution.currentHeight = (uint)dlssResolution.minimumRenderHeight;
                        }

                        // The constants are rebuilt every frame, in place on the stored entry.
                        SetConstants(in viewport, ref viewport.constants, srpCamera);

                        viewportId = i;
                        resolution = viewport.resolution;

                        // All viewports share one texture set, sized to the largest output.
                        textures = _textures;

                        // While a texture rebuild is pending, the viewport is still updated but is
                        // reported as unusable.
                        return !_needReload;
                    }
                    else
                    {
                        // The break is required: the removal shifts the array, so continuing the
                        // loop would read shifted entries.
                        DestroyViewport(cmdBuffer, i);
                        break;
                    }
                }
            }

            // Check if we can create for this frame
            if (_viewportsCount < _maxViewportsCount)
            {
                // The new entry takes the first free slot at the end of the packed array.
                viewportId = _viewportsCount++;
                StreamlineViewport viewport = new StreamlineViewport
                {
                    cameraHash = cameraHash,
                    lastSeenFrame = DrasarioRenderPipeline.RenderedFrameIndex,
                    cameraFrameIndex = srpCamera.CameraFrameIndex,
                };

                viewport.resolution.outputWidth = (uint)outputWidth;
                viewport.resolution.outputHeight = (uint)outputHeight;

                Vector2Int drsSize = DynamicResolutionScaler.GetDRSSize(descriptor);
                viewport.resolution.currentWidth = (uint)drsSize.x;
                viewport.resolution.currentHeight = (uint)drsSize.y;

                // A new viewport starts with its previous size equal to its current size.
                viewport.resolution.previousWidth = viewport.resolution.currentWidth;
                viewport.resolution.previousHeight = viewport.resolution.currentHeight;

                viewport.mode = quality.mode;
                viewport.preset = quality.preset;
                viewport.useReactiveMask = quality.useReactiveMask;

                GetDLSSResolution(
                    quality.mode,
                    quality.preset,
                    outputWidth,
                    outputHeight,
                    out StreamlineDLSSResolution dlssResolution);

                // Workaround for the negative resolution issue
                if (viewport.resolution.currentWidth < dlssResolution.minimumRenderWidth ||
                    viewport.resolution.currentHeight < dlssResolution.minimumRenderHeight)
                {
                    viewport.resolution.currentWidth = (uint)dlssResolution.minimumRenderWidth;
                    viewport.resolution.currentHeight = (uint)dlssResolution.minimumRenderHeight;
                }

                SetConstants(in viewport, ref viewport.constants, srpCamera);
                // reset marks the viewport as not yet created natively; Execute queues the create
                // event and then clears the flag.
                viewport.constants.reset = true;

                _viewports[viewportId] = viewport;

                resolution = viewport.resolution;

                textures = _textures;

                // If the shared textures are too small for this output, or lack the denoiser
                // targets, a rebuild is scheduled and false is returned. The viewport stays
                // registered, so Update counts it when sizing the new textures and a later frame
                // can use it.
                bool useRayReconstruction = UseRayReconstruction(viewport.preset);
                if (viewport.resolution.outputWidth > _maxWidth ||
                    viewport.resolution.outputHeight > _maxHeight ||
                    (useRayReconstruction && !_useRayReconstruction))
                {
                    if (!_needReload)
                    {
                        _needReload = true;
                        _reloadWaitFrames = RELOAD_FRAME_WAIT;
                    }

                    // Not enough rendering resolution, need to create the viewport for future frames
                    return false;
                }

                return !_needReload;
            }

            // Reached when every slot is in use; nothing is registered.
            viewportId = -1;
            resolution = new StreamlineResolution();
            textures = new StreamlineTextures();

            return false;
        }

        /// <summary>
        /// Points the viewport at the shared textures' native pointers, queues the create event
        /// first on its first execution, then queues the execute event with a fresh snapshot. The
        /// reactive-mask pointer and the four denoiser pointers are written only when the viewport
        /// uses them.
        /// </summary>
        public static void Execute(CommandBuffer cmdBuffer, int viewportId)
        {
            ref StreamlineViewport viewport = ref _viewports[viewportId];

            viewport.texColorIn = _textures.colorIn.ptr;
            viewport.texColorOut = _textures.colorOut.ptr;
            viewport.texDepth = _textures.depth.ptr;
            viewport.texMvec = _textures.mvec.ptr;

            if (viewport.useReactiveMask)
            {
                viewport.texReactiveMask = _textures.reactiveMask.ptr;
            }

            if (UseRayReconstruction(viewport.preset))
            {
                viewport.texAlbedo = _textures.albedo.ptr;
                viewport.texSpecularAlbedo = _textures.specularAlbedo.ptr;
                viewport.texNormalRoughness = _textures.normalRoughness.ptr;
                viewport.texSpecularHitDistance = _textures.specularHitDistance.ptr;
            }

            if (viewport.constants.reset)
            {
                CreateViewport(cmdBuffer, viewportId);
            }

            // The snapshot is taken after the texture pointers are set, so the queued event sees
            // this frame's targets.
            fixed (StreamlineViewport* src = &_viewports[viewportId])
            {
                fixed (StreamlineViewport* dst = &_gpuViewports[_poolId])
                {
                    UnsafeUtility.MemCpy(dst, src, UnsafeUtility.SizeOf<StreamlineViewport>());
                    cmdBuffer.IssuePluginEventAndData(Streamline_Execute(), NativeGraphicsHelper.UnityPluginEventID_Streamline, (nint)dst);
                    _poolId = (_poolId + 1) % POOL_SIZE;
                }
            }

            // Cleared only after the snapshot, so both the create event and this execute event
            // carry reset set to true.
            viewport.constants.reset = false;
        }

        /// <summary>
        /// Runs once per frame after the cameras have rendered. It counts down a pending rebuild,
        /// removes viewports not acquired for 30 frames, finds the largest surviving output and
        /// whether any needs Ray Reconstruction, queues frame end and submits the shared buffer,
        /// then schedules or performs the texture rebuild.
        /// </summary>
        public static void Update(ref ScriptableRenderContext context)
        {
            if (!_isSupported)
                return;

            uint frame = (uint)DrasarioRenderPipeline.RenderedFrameIndex;
            if (_reloadWaitFrames > 0)
            {
                --_reloadWaitFrames;
            }

            // Destroy unused viewport
            uint maxWidth = 0, maxHeight = 0;

            bool useRayReconstruction = false;
            // Iterating from the end visits every entry once, because DestroyViewport shifts only
            // entries above i, and those were already visited.
            for (int i = _viewportsCount - 1; i >= 0; --i)
            {
                if (frame - _viewports[i].lastSeenFrame >= MAX_FRAME_WAITING)
                {
                    DestroyViewport(_cmdBuffer, i);
                }
                else
                {
                    if (_viewports[i].resolution.outputWidth > maxWidth)
                        maxWidth = _viewports[i].resolution.outputWidth;
                    if (_viewports[i].resolution.outputHeight > maxHeight)
                        maxHeight = _viewports[i].resolution.outputHeight;

                    useRayReconstruction |= UseRayReconstruction(_viewports[i].preset);
                }
            }

            // Frame end carries no viewport data, so a null pointer is passed.
            _cmdBuffer.IssuePluginEventAndData(Streamline_FrameEnd(), NativeGraphicsHelper.UnityPluginEventID_Streamline, System.IntPtr.Zero);

            if (_cmdBuffer.sizeInBytes > 0)
            {
                context.ExecuteCommandBuffer(_cmdBuffer);
                context.Submit();
                _cmdBuffer.Clear();
            }

            // Recreate textures to have the maximum resolution
            if (maxWidth != _maxWidth ||
                maxHeight != _maxHeight)
            {
                // A change in either maximum, including a drop to 0 when no viewports remain,
                // schedules a rebuild; a countdown already running is not restarted.
                _maxWidth = maxWidth;
                _maxHeight = maxHeight;

                if (!_needReload)
                {
                    _needReload = true;
                    _reloadWaitFrames = RELOAD_FRAME_WAIT;
                }
            }

            if ((useRayReconstruction != _useRayReconstruction) &&
                !_needReload)
            {
                _needReload = true;
                _reloadWaitFrames = RELOAD_FRAME_WAIT;
            }

            // Once the countdown has run out, the textures are rebuilt only if their size or
            // denoiser set differs. With no viewports the maximum is 0, so the old textures are
            // released and not replaced. The pending flag is cleared either way.
            if (_reloadWaitFrames <= 0 && _needReload)
            {
                if (_textures.colorIn.rt == null ||
                    _textures.colorIn.rt.width != _maxWidth ||
                    _textures.colorIn.rt.height != _maxHeight ||
                    useRayReconstruction != _useRayReconstruction)
                {
                    _useRayReconstruction = useRayReconstruction;
                    StreamlineTextures.Destroy(ref _textures);
                    if (_maxWidth > 0 && _maxHeight > 0)
                    {
                        StreamlineTextures.Create(ref _textures, (int)_maxWidth, (int)_maxHeight, _useRayReconstruction);
                    }
                }

                _needReload = false;
            }
        }

#endregion
    }
}
