/*
 * Keeps a table of up to _MaximumDenoisersCount denoiser entries, each keyed by a camera hash and
 * a denoiser type, plus one shared texture set sized to the largest entry, and passes per-frame
 * work to a native plugin. AcquireDenoiser finds or adds an entry and reports whether it may be
 * used this frame. Denoise copies the whole table into a ring of native snapshots and queues a
 * plugin event on a command buffer. Update expires idle entries, recomputes the shared size and
 * rebuilds the textures. A new entry, a removed entry, a size increase or a change in the shared
 * size sets a reload flag and a wait counter, and AcquireDenoiser returns false until that counter
 * runs out.
 */
using System;
using System.Runtime.InteropServices;
using Drasario.Common;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.Denoisers
{
    public static class NRDDenoiserPlugin
    {
        /// <summary>
        /// Update removes an entry once the current frame is this many frames or more past its
        /// lastSeenFrame.
        /// </summary>
        private static readonly int MAX_FRAME_WAITING = 30;
        /// <summary>
        /// AcquireDenoiser returns false for this many Update calls after a reload is requested.
        /// </summary>
        private static readonly int RELOAD_FRAME_WAIT = 8;
        /// <summary>
        /// Number of table snapshots in the native ring. A snapshot written by Denoise is not
        /// reused until POOL_SIZE further Denoise calls have run.
        /// </summary>
        private static readonly int POOL_SIZE = 256;
        /// <summary>
        /// Capacity of _denoisers and the entry count of each snapshot. Once the table holds this
        /// many entries, FindAndUpdateDenoiser returns -1.
        /// </summary>
        private static readonly int _MaximumDenoisersCount = 16;

        private const string dllPath = "NRDDenoiserPlugin";

        /// <summary>
        /// Returns the native callback that IssuePluginEventAndData queues on the command buffer.
        /// The callback receives a pointer into _gpuDenoisers.
        /// </summary>
        [DllImport(dllPath, EntryPoint = "NRD_Denoise")]
        private static extern IntPtr NRD_Denoise();

        /// <summary>
        /// Allocates POOL_SIZE snapshots of _MaximumDenoisersCount entries each, which is 256 × 16
        /// = 4096 entries of persistent native memory. Static field initializers run before this
        /// body, so the null initializer of _gpuDenoisers does not overwrite the allocation.
        /// </summary>
        static unsafe NRDDenoiserPlugin()
        {
            _gpuDenoisers = (NRDDenoiser*)UnsafeUtility.Malloc(_MaximumDenoisersCount * POOL_SIZE * UnsafeUtility.SizeOf<NRDDenoiser>(), UnsafeUtility.AlignOf<NRDDenoiser>(), Unity.Collections.Allocator.Persistent);
        }
        
        /// <summary>
        /// Only indices below _denoisersCount are live. A removal shifts later entries down, so
        /// each live entry's id stays equal to its index.
        /// </summary>
        private static NRDDenoiser[] _denoisers = new NRDDenoiser[_MaximumDenoisersCount];
        /// <summary>
        /// Slot k of the ring starts at element k * _MaximumDenoisersCount.
        /// </summary>
        private static unsafe NRDDenoiser* _gpuDenoisers = null;

        private static int _denoisersCount = 0;
        /// <summary>
        /// Denoise sends this flag in the next snapshot and then clears it.
        /// </summary>
        private static bool _needPluginReload = false;
        private static int _pluginReloadWaitFrames = 0;
        /// <summary>
        /// Next ring slot for Denoise, advanced modulo POOL_SIZE.
        /// </summary>
        private static int _poolId = 0;

        /// <summary>
        /// Largest maxWidth and maxHeight over live entries, as last computed by Update. The shared
        /// textures are built at this size, and AcquireDenoiser returns false while either value is
        /// zero.
        /// </summary>
        private static uint _maxWidth = 0;
        private static uint _maxHeight = 0;

        /// <summary>
        /// AcquireDenoiser returns a copy of this struct, so a caller holds the native pointers
        /// that were current when it acquired.
        /// </summary>
        private static NRDTextures _textures = new NRDTextures();

        /// <summary>
        /// Returns true only for Direct3D 12. The GameCore Xbox platforms return false even when
        /// they report Direct3D 12.
        /// </summary>
        public static bool IsPlatformSupported()
        {
            bool platformSupported = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Direct3D12;
            if (Application.platform == RuntimePlatform.GameCoreXboxOne || Application.platform == RuntimePlatform.GameCoreXboxSeries)
            {
                platformSupported = false;
            }
            return platformSupported;
        }

        /// <summary>
        /// Releases the textures and zeroes the cached size but keeps the table. If live entries
        /// remain, the next Update sees a size change, requests a reload and rebuilds the textures
        /// once the wait has run out.
        /// </summary>
        public static void Dispose()
        {
            NRDTextures.Destroy(ref _textures);
            _maxWidth = 0;
            _maxHeight = 0;
        }

        /// <summary>
        /// Looks up the entry under cameraHash + denoiserHash and returns true only if it exists,
        /// no reload wait is running and the shared size is nonzero. Adding an entry starts the
        /// wait, so a new entry is refused for several frames. The returned id is an index that
        /// stays valid only until Update removes an entry before it.
        /// </summary>
        public static bool AcquireDenoiser(NRDDenoiserType type, RenderTextureDescriptor descriptor, int cameraHash, int denoiserHash, out int denoiserId, out NRDDenoiserResolution resolution, out NRDTextures textures)
        {
            // The texture copy is taken before the lookup. The lookup never touches textures; only
            // Update and Dispose do.
            textures = _textures;
            denoiserId = FindAndUpdateDenoiser(descriptor, cameraHash + denoiserHash, type, out resolution);
            // Return false if a plugin reload is needed. This avoids crashes.
            if (denoiserId < 0 || _pluginReloadWaitFrames > 0)
            {
                return false;
            }
            return _maxWidth > 0 && _maxHeight > 0;
        }

        /// <summary>
        /// denoiserId must come from a successful AcquireDenoiser call made since the last Update.
        /// The method stores settings in the managed table and copies the whole table into the
        /// current ring slot. It then fills globals on the copied entry only and queues the plugin
        /// event with a pointer to that entry.
        /// </summary>
        public static unsafe void Denoise(CommandBuffer cmdBuffer, int denoiserId, NRDDenoiserSettings settings, DrasarioSRPCamera srpCamera)
        {
            _denoisers[denoiserId].settings = settings;
            // Pins the managed array so its address stays fixed for MemCpy.
            fixed (NRDDenoiser* srcPtr = _denoisers)
            {
                NRDDenoiser* dstPtr = &_gpuDenoisers[_poolId * _MaximumDenoisersCount];
                // The whole table is copied because globals.denoisers gives the plugin the full
                // snapshot. The slot is not overwritten while the queued event may still read it
                // after this method returns.
                UnsafeUtility.MemCpy(
                    dstPtr,
                    srcPtr,
                    UnsafeUtility.SizeOf<NRDDenoiser>() * _MaximumDenoisersCount
                );

                // globals is written only into the snapshot, so the managed table never holds a
                // pointer into native memory.
                NRDDenoiser* dataPtr = &dstPtr[denoiserId];
                (*dataPtr).globals = new NRDDenoiserGlobals
                {
                    maxWidth = _maxWidth,
                    maxHeight = _maxHeight,
                    maxQueuedFrames = 8u,
                    frameId = (uint)DrasarioRenderPipeline.RenderedFrameIndex,
                    deltaTime = srpCamera.InternalCamera.deltaTime,
                    needPluginReload = _needPluginReload,
                    denoisers = (IntPtr)dstPtr,
                };

                cmdBuffer.BeginSample("NRD_Denoise");
                // The plugin receives the entry being denoised. It reaches the other entries
                // through globals.denoisers.
                cmdBuffer.IssuePluginEventAndData(NRD_Denoise(), NativeGraphicsHelper.UnityPluginEventID_NRD, (IntPtr)dataPtr);
                cmdBuffer.EndSample("NRD_Denoise");

                // The reload request goes out in this one snapshot. Later calls send false until
                // Update or FindAndUpdateDenoiser sets the flag again.
                if (_needPluginReload)
                {
                    _needPluginReload = false;
                }
            }

            // For example, after slot 255 the next call writes slot 0.
            _poolId = (_poolId + 1) % POOL_SIZE;
        }

        /// <summary>
        /// First counts down the reload wait, then removes idle entries and recomputes the shared
        /// size. Once the wait is over and a reload is pending, it rebuilds the textures in the
        /// same call.
        /// </summary>
        public static void Update()
        {
            // Age is frameIndex minus lastSeenFrame. For example, frame 140 minus a last-seen
            // frame of 110 gives 30, which reaches MAX_FRAME_WAITING and removes the entry.
            uint frameIndex = (uint)DrasarioRenderPipeline.RenderedFrameIndex;

            if (_pluginReloadWaitFrames > 0)
            {
                _pluginReloadWaitFrames--;
            }

            bool forceDllUpdate = false;
            uint maxWidth = 0;
            uint maxHeight = 0;

            // Clean denoisers.
            for (int i = _denoisersCount - 1; i >= 0; --i)
            {
                // Remove denoisers that have not been used for a while.
                if (frameIndex - _denoisers[i].lastSeenFrame >= MAX_FRAME_WAITING)
                {
                    // The loop walks backwards, so entries shifted down by this removal have
                    // already been checked and counted. Shifting renumbers ids, so an id handed
                    // out before this Update may now name a different entry.
                    _denoisersCount--;
                    for (int j = i; j < _denoisersCount; ++j)
                    {
                        _denoisers[j] = _denoisers[j + 1];
                        _denoisers[j].id = j;
                    }
                    // The vacated last slot is marked dead and lies outside _denoisersCount.
                    _denoisers[_denoisersCount].alive = false;

                    forceDllUpdate = true;
                }
                else
                {
                    // Only surviving entries count. For example, entries at 1920×1080 and 1280×720
                    // give 1920×1080. If the 1920 entry expires, the maximum drops to 1280×720,
                    // which no longer matches _maxWidth and so requests a reload.
                    if (_denoisers[i].resolution.maxWidth > maxWidth)
                    {
                        maxWidth = _denoisers[i].resolution.maxWidth;
                    }
                    if (_denoisers[i].resolution.maxHeight > maxHeight)
                    {
                        maxHeight = _denoisers[i].resolution.maxHeight;
                    }
                }
            }

            // Check if textures need to be resized.
            if (maxWidth != _maxWidth || maxHeight != _maxHeight)
            {
                _maxWidth = maxWidth;
                _maxHeight = maxHeight;

                forceDllUpdate = true;
            }

            // Trigger a reload of the DLL if needed.
            if (forceDllUpdate)
            {
                // Restarts the full wait even if a wait is already running.
                _needPluginReload = true;
                _pluginReloadWaitFrames = RELOAD_FRAME_WAIT;
            }

            // Check for resources to be resized or created.
            if (_pluginReloadWaitFrames <= 0 && _needPluginReload)
            {
                // Resize textures.
                if (_textures.viewDepthRT.rt == null || _textures.viewDepthRT.rt.width != _maxWidth || _textures.viewDepthRT.rt.height != _maxHeight)
                {
                    // viewDepthRT is checked for all seven textures because they are always built
                    // together at one size. The old set is released before the new one is made,
                    // and nothing is rebuilt at size zero. _needPluginReload stays set, so the
                    // next Denoise still sends it.
                    NRDTextures.Destroy(ref _textures);
                    if (_maxWidth > 0 && _maxHeight > 0)
                    {
                        NRDTextures.Create(ref _textures, (int)_maxWidth, (int)_maxHeight);
                    }
                }
            }
        }

        /// <summary>
        /// Searches linearly on hash and type. A hit refreshes lastSeenFrame and the sizes. A miss
        /// appends a new entry unless the table is full. The return value is the entry's index in
        /// _denoisers.
        /// </summary>
        private static int FindAndUpdateDenoiser(RenderTextureDescriptor descriptor, int cameraHash, NRDDenoiserType denoiserType, out NRDDenoiserResolution resolution)
        {
            // First, find existing denoiser.
            for (int i = 0; i < _denoisersCount; ++i)
            {
                ref NRDDenoiser denoiser = ref _denoisers[i];
                if (denoiser.cameraHash == cameraHash && denoiser.denoiserType == denoiserType)
                {
                    denoiser.lastSeenFrame = (uint)DrasarioRenderPipeline.RenderedFrameIndex;

                    // max* takes the full descriptor size and current* takes the
                    // dynamic-resolution size. previous* is copied before current* is overwritten,
                    // so it holds the previous call's size and a resize between frames shows up.
                    denoiser.resolution.maxWidth = (uint)descriptor.width;
                    denoiser.resolution.maxHeight = (uint)descriptor.height;

                    denoiser.resolution.previousWidth = denoiser.resolution.currentWidth;
                    denoiser.resolution.previousHeight = denoiser.resolution.currentHeight;

                    Vector2Int drsSize = DynamicResolutionScaler.GetDRSSize(descriptor);
                    denoiser.resolution.currentWidth = (uint)drsSize.x;
                    denoiser.resolution.currentHeight = (uint)drsSize.y;

                    // Only growth beyond the shared size requests a reload here. Shrinking is
                    // caught when Update recomputes the maximum.
                    if (denoiser.resolution.maxWidth > _maxWidth || denoiser.resolution.maxHeight > _maxHeight)
                    {
                        _needPluginReload = true;
                        _pluginReloadWaitFrames = RELOAD_FRAME_WAIT;
                    }

                    resolution = denoiser.resolution;
                    return i;
                }
            }

            // No need to create a new denoiser if the pool is full.
            if (_denoisersCount >= _MaximumDenoisersCount)
            {
                // Returns -1 with an all-zero resolution, and AcquireDenoiser then returns false.
                resolution = new NRDDenoiserResolution();
                return -1;
            }

            // Create a new denoiser.
            NRDDenoiser newDenoiser = new NRDDenoiser
            {
                id = _denoisersCount,
                alive = true,
                cameraHash = cameraHash,
                denoiserType = denoiserType,
                lastSeenFrame = (uint)DrasarioRenderPipeline.RenderedFrameIndex,
            };
            newDenoiser.resolution.maxWidth = (uint)descriptor.width;
            newDenoiser.resolution.maxHeight = (uint)descriptor.height;
            Vector2Int drsSize2 = DynamicResolutionScaler.GetDRSSize(descriptor);
            newDenoiser.resolution.currentWidth = (uint)drsSize2.x;
            newDenoiser.resolution.currentHeight = (uint)drsSize2.y;
            // previous* equals current* on the first call, so a new entry starts with no size
            // change.
            newDenoiser.resolution.previousWidth = newDenoiser.resolution.currentWidth;
            newDenoiser.resolution.previousHeight = newDenoiser.resolution.currentHeight;

            _denoisers[_denoisersCount++] = newDenoiser;

            // Every new entry requests a reload and starts the wait.
            _needPluginReload = true;
            _pluginReloadWaitFrames = RELOAD_FRAME_WAIT;

            resolution = newDenoiser.resolution;

            return newDenoiser.id;
        }
    }
}
