/*
 * Keeps a fixed table of reflection probe slots in step with the list of probe handles passed to
 * Update each frame. It also fills every probe's result, either in a shared octahedral atlas or in
 * a per-probe custom texture. Offline probes are blitted from a given or streamed cubemap. Runtime
 * probes are rendered by six pooled face cameras, whose begin and end callbacks position them and
 * count finished faces. When the last face of a pass finishes, the cubemap is convolved into its
 * destination, the time-slicing state moves forward, and a global probe is registered with the GPU
 * data. Create must succeed, with quality enabled, before any other member is used.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Graphics.Atmosphere;
using Drasario.Graphics.Quality;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;

namespace Drasario.Graphics
{
    /// <summary>
    /// Only one instance is tracked at a time: the one whose Create most recently succeeded. The
    /// static statistics read from it and return 0 when there is none.
    /// </summary>
    public class ReflectionProbesRenderer
    {
        /// <summary>
        /// Replaced by OnQualityChanged. Create reloads it from GraphicsQuality, so a rebuild uses
        /// that value and not the argument.
        /// </summary>
        private ReflectionProbesQuality _quality;
        private AtmosphereQuality _atmosphereQuality;
        /// <summary>
        /// Copied at Create. OnQualityChanged compares these copies against the new settings to
        /// decide whether a full rebuild is needed.
        /// </summary>
        private int _qualityBouncesCount;
        private bool _qualityUsePrefilter;
        private DrasarioSRPProfileMarker _marker;
        private ReflectionProbesAtlas _atlas;
        private Transform _rootNode;
        /// <summary>
        /// One entry per possible probe, sized to AtlasMaximumNodeCount. A probe's slot index is
        /// what ReflectionProbeData.rendererId holds, and a slot is free when used is false.
        /// </summary>
        private Probe[] _probes;
        /// <summary>
        /// Slot of the one probe with Global binding, or -1. Register refuses a second global probe
        /// while this is set.
        /// </summary>
        private int _globalProbeId = -1;
        /// <summary>
        /// Scratch lists rebuilt by every Update. They hold slot indices, split by queue and by
        /// whether a renderer is already attached. All four share the length of _probes, so every
        /// slot fits.
        /// </summary>
        private int[] _activeRealtimeProbeIds;
        private int[] _realtimeProbeIds;
        private int[] _activeOnStartProbeIds;
        private int[] _onStartProbeIds;
        /// <summary>
        /// Maps each face camera of an acquired renderer to its probe slot, so the camera callbacks
        /// can find the probe. Entries are written in UpdateRuntimeProbe and removed in
        /// ClearRenderer.
        /// </summary>
        private Dictionary<DrasarioSRPCamera, int> _cameraLinks;
        private ReflectionProbesGPUData _data;
        /// <summary>
        /// Receives commands recorded outside Update: convolutions from camera callbacks, and
        /// custom-binding resets from Unregister. OnEndProbeRendering executes and clears it, and
        /// Destroy flushes anything left.
        /// </summary>
        private CommandBuffer _commandBuffer;
        /// <summary>
        /// Set when a probe that affects OnStart probes is added, removed or re-requested, or when
        /// the atmosphere is out of date. UpdateRuntimeProbe then resets OnStart probes. Update
        /// clears it once all queues have been visited.
        /// </summary>
        private bool _refreshAllRuntimeOnStartProbes;
        /// <summary>
        /// Probes that still have faces in flight, and the total number of faces in flight. The
        /// probe count is checked against the per-frame render budget.
        /// </summary>
        private int _renderingProbesCount;
        private int _renderingFacesCount;
        /// <summary>
        /// Offline probes filled during the current Update, capped by MaximumUploadPerFrame.
        /// </summary>
        private int _uploadedProbesCount;
        private ReflectionProbesRendererPool _rendererPool;
        /// <summary>
        /// Rotating start offsets for the realtime and OnStart queues. Each one goes up by one when
        /// a probe in that queue finishes a pass, so a limited budget does not always favour the
        /// same probes.
        /// </summary>
        private int _realtimeProbesRenderBounceOffset;
        private int _onStartProbesRenderBounceOffset;
        private UploadFileToReflectionProbe _streamer;
        /// <summary>
        /// One precomputed convolution per resolution, filled in Quarter, Half, Full order by
        /// PrecomputeConvolutions.
        /// </summary>
        private ImageBasedLightingHelper.PrecomputedConvolution[] _convolutions;

        public Transform RootNode { get { return _rootNode; } }
        public bool IsReady { get { return _data.IsReady; } }
        public Texture AtlasTexture { get { return _atlas.Texture; } }
        /// <summary>
        /// Each static statistic returns 0 when no enabled instance exists, for example before
        /// Create or after Destroy.
        /// </summary>
        public static int AtlasProbeCount
        {
            get
            {
                if (_Instance != null) return _Instance._atlas.Count;
                return 0;
            }
        }
        public static int GPUProbeCount
        {
            get
            {
                if (_Instance != null) return _Instance._data.ProbeCount;
                return 0;
            }
        }
        public static int RenderingProbesCount
        {
            get
            {
                if (_Instance != null) return _Instance._renderingProbesCount;
                return 0;
            }
        }
        public static int RenderingFacesCount
        {
            get
            {
                if (_Instance != null) return _Instance._renderingFacesCount;
                return 0;
            }
        }
        public static int RendererCount
        {
            get
            {
                if (_Instance != null) return _Instance._rendererPool.RendererCount;
                return 0;
            }
        }
        public static ulong TotalMemory
        {
            get
            {
                if (_Instance != null) return _Instance._atlas.TotalMemory + _Instance._data.TotalMemory + _Instance._rendererPool.TotalMemory;
                return 0;
            }
        }

        /// <summary>
        /// Reports where a probe's result lives. For a custom binding it is the probe's own
        /// texture, with its full size as the viewport and no GPU handle. Otherwise it is the
        /// shared atlas, with the probe's viewport and its GPU handle, which stays -1 unless
        /// registered as global. Returns false when the probe has no slot, or when its custom
        /// texture has not been created yet.
        /// </summary>
        public bool GetTexture(int handle, out RenderTexture texture, out RectInt viewport, out int gpuHandle)
        {
            ref ReflectionProbeData data = ref GraphicsObjectManager<ReflectionProbesManager, ReflectionProbeData, DrasarioReflectionProbe>.Get(handle);
            if (data.rendererId != -1)
            {
                if (data.bindingMode == ReflectionProbeBindingMode.Custom)
                {
                    // A custom texture exists only after a first convolution and is destroyed on
                    // unbind, so a registered custom probe can still return false here.
                    if (_probes[data.rendererId].customBinding.runtimeTexture != null)
                    {
                        texture = _probes[data.rendererId].customBinding.runtimeTexture;
                        viewport = new RectInt(0, 0, texture.width, texture.height);
                        gpuHandle = -1;
                        return true;
                    }
                }
                else
                {
                    texture = _atlas.Texture;
                    viewport = _probes[data.rendererId].atlasViewport;
                    gpuHandle = _probes[data.rendererId].gpuHandle;
                    return true;
                }
            }

            texture = null;
            viewport = new RectInt();
            gpuHandle = -1;
            return false;
        }
        /// <summary>
        /// True once the probe has completed at least one pass since its last refresh or
        /// registration.
        /// </summary>
        public bool IsRendered(in ReflectionProbeData data)
        {
            return data.rendererId != -1 && _probes[data.rendererId].IsRendered;
        }
        /// <summary>
        /// Asks for a probe to be produced again. Offline probes are re-uploaded, and OnStart
        /// probes start their bounces again.
        /// </summary>
        public void Render(ref ReflectionProbeData data)
        {
            if (data.rendererId != -1)
            {
                // This can unregister and re-register the probe, which may move it to another slot
                // or leave rendererId at -1, so the id is checked again below.
                CheckMismatchingSettings(data.rendererId);

                if (data.rendererId != -1)
                {
                    ref Probe probe = ref _probes[data.rendererId];

                    if (probe.IsImpactingOnStartProbes)
                    {
                        _refreshAllRuntimeOnStartProbes = true;
                    }
                    // If faces are still in flight, -1 makes the finishing pass raise the counter
                    // only to 0. That pass then does not count, and the probe renders again. An
                    // idle probe drops to 0 directly.
                    probe.bounceCounter = probe.IsRendering ? -1 : 0;
                }
            }
        }

        /// <summary>
        /// Returns before setting anything when quality is missing or disabled, so _Instance stays
        /// unset. The atlas must exist before the streamer and the convolutions, which ask it for
        /// resolutions. The root node must exist before the renderer pool that uses it.
        /// </summary>
        public void Create()
        {
            _quality = GraphicsQuality.GetQuality<ReflectionProbesQuality>();
            if (_quality == null || !_quality.Enabled) return;

            _Instance = this;
            _atmosphereQuality = GraphicsQuality.GetQuality<AtmosphereQuality>();

            DrasarioSRPProfileMarker.Create(ref _marker, ReflectionProbeDebugger.MarkerName);

            ImageBasedLightingHelper.InitializeConvolutionCubeMesh();

            _qualityBouncesCount = _quality.BouncesCount;
            _qualityUsePrefilter = _quality.UsePrefilter;

            _commandBuffer = new CommandBuffer { name = "Reflection Probes Renderer" };
            // Every per-slot array gets the same length, so slot indices from _probes are valid in
            // all of them.
            _probes = new Probe[_quality.AtlasMaximumNodeCount];
            _globalProbeId = -1;

            _activeRealtimeProbeIds = new int[_quality.AtlasMaximumNodeCount];
            _realtimeProbeIds = new int[_quality.AtlasMaximumNodeCount];
            _activeOnStartProbeIds = new int[_quality.AtlasMaximumNodeCount];
            _onStartProbeIds = new int[_quality.AtlasMaximumNodeCount];

            _cameraLinks = new Dictionary<DrasarioSRPCamera, int>();
            _data = new ReflectionProbesGPUData();
            _data.Create(_quality);
            CreateRootNode();
            _atlas = new ReflectionProbesAtlas();
            _atlas.Create(_quality);
            _rendererPool = new ReflectionProbesRendererPool();
            _rendererPool.Create(_rootNode);

            _renderingProbesCount = 0;
            _renderingFacesCount = 0;
            _refreshAllRuntimeOnStartProbes = false;
            _streamer = UploadFileToReflectionProbe.Create(_atlas.GetCubemapResolution(ReflectionProbeTextureResolution.Full), (uint)_quality.MaximumStreamingQueries);

            // Three entries, one per texture resolution. Destroy disposes exactly these three.
            _convolutions = new ImageBasedLightingHelper.PrecomputedConvolution[3];
            PrecomputeConvolutions();

            // Face cameras are moved and counted through these pipeline callbacks. Destroy removes
            // them.
            RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
            RenderPipelineManager.endCameraRendering += OnEndCameraRendering;
        }
        /// <summary>
        /// Every used slot is unregistered before the pool and the atlas are destroyed, because
        /// Unregister releases renderers and atlas entries. The command buffer is released last,
        /// after running any custom-binding resets that Unregister recorded into it.
        /// </summary>
        public void Destroy()
        {
            _Instance = null;

            RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
            RenderPipelineManager.endCameraRendering -= OnEndCameraRendering;

            DrasarioSRPProfileMarker.Destroy(ref _marker);

            if (_convolutions != null)
            {
                for (int i = 0; i < 3; i++)
                {
                    ImageBasedLightingHelper.DisposeSpecularConvolution(ref _convolutions[i]);
                }
            }
            UploadFileToReflectionProbe.Dispose(ref _streamer);
            if (_probes != null)
            {
                int maximumCount = _probes.Length;
                for (int i = 0; i < maximumCount; i++)
                {
                    if (_probes[i].used)
                    {
                        Unregister(i);
                    }
                }
                _probes = null;
            }
            if (_rendererPool != null)
            {
                _rendererPool.Destroy();
                _rendererPool = null;
            }
            if (_atlas != null)
            {
                _atlas.Destroy();
                _atlas = null;
            }
            _globalProbeId = -1;
            _activeRealtimeProbeIds = null;
            _realtimeProbeIds = null;
            _activeOnStartProbeIds = null;
            _onStartProbeIds = null;

            DestroyRootNode();
            if (_data != null)
            {
                _data.Destroy();
                _data = null;
            }
            _cameraLinks = null;
            if (_commandBuffer != null)
            {
                if (_commandBuffer.sizeInBytes > 0)
                {
                    UnityEngine.Graphics.ExecuteCommandBuffer(_commandBuffer);
                }
                _commandBuffer.Release();
                _commandBuffer = null;
            }
            _quality = null;
            _atmosphereQuality = null;
        }
        /// <summary>
        /// A rebuild unregisters every probe, and the next Update registers them again because
        /// their rendererId is back to -1. Smaller changes only refresh the convolutions, which
        /// depend on sample counts.
        /// </summary>
        public void OnQualityChanged(ReflectionProbesQuality quality, AtmosphereQuality atmosphereQuality)
        {
            _quality = quality;
            _atmosphereQuality = atmosphereQuality;

            if (_probes == null || _probes.Length != _quality.AtlasMaximumNodeCount || _qualityBouncesCount != _quality.BouncesCount ||
                _qualityUsePrefilter != _quality.UsePrefilter || _data.NeedRecreate(_quality) || _atlas.NeedRecreate(_quality))
            {
                Destroy();
                Create();
            }
            else
            {
                PrecomputeConvolutions();
            }
        }
        /// <summary>
        /// Frees every slot. The next Update registers each listed handle again, so all probes are
        /// re-uploaded or re-rendered from scratch.
        /// </summary>
        public void ClearAtlas()
        {
            int maximumCount = _probes.Length;
            for (int i = 0; i < maximumCount; i++)
            {
                if (_probes[i].used)
                {
                    Unregister(i);
                }
            }
            _data.IsReady = false;
        }
        /// <summary>
        /// The handles[0..count) list is the full set of probes wanted this frame. Slots whose
        /// handle is missing are freed, and new handles are registered. A failed Register leaves
        /// rendererId at -1, so it is tried again on the next call. The surviving slots are then
        /// sorted into an offline path and four runtime queues, and the runtime queues are visited
        /// in a fixed order.
        /// </summary>
        public void Update(ScriptableRenderContext context, CommandBuffer cmdBuffer, int[] handles, int count, bool isGlobalProbeUpToDate)
        {
            _atlas.Update(cmdBuffer);

            int maximumCount = _probes.Length;
            for (int i = 0; i < maximumCount; i++)
            {
                if (_probes[i].used)
                {
                    // Linear search of the handle list, so this step costs up to slot count times
                    // count comparisons.
                    bool has = false;
                    for (int j = 0; j < count; j++)
                    {
                        if (_probes[i].handle == handles[j])
                        {
                            has = true;
                            break;
                        }
                    }
                    if (!has)
                    {
                        Unregister(i);
                    }
                }
            }
            for (int i = 0; i < count; i++)
            {
                ref ReflectionProbeData data = ref GraphicsObjectManager<ReflectionProbesManager, ReflectionProbeData, DrasarioReflectionProbe>.Get(handles[i]);
                if (data.rendererId == -1)
                {
                    Register(handles[i], ref data);
                }
            }

            UploadFileToReflectionProbe.Execute(ref _streamer, cmdBuffer);

            maximumCount = _probes.Length;
            _uploadedProbesCount = 0;

            int activeRealtimeProbeCount = 0, realtimeProbeCount = 0;
            int activeOnStartProbeCount = 0, onStartProbeCount = 0;
            for (int i = 0; i < maximumCount; i++)
            {
                if (_probes[i].used)
                {
                    ref Probe probe = ref _probes[i];
                    ref ReflectionProbeData data = ref probe.Data;

                    // Anything not generated at runtime takes the upload path. A
                    // MaximumUploadPerFrame of 0 or less means no per-frame cap.
                    if (data.generationMode != ReflectionProbeGenerationMode.Runtime)
                    {
                        if (_quality.MaximumUploadPerFrame <= 0 || _uploadedProbesCount < _quality.MaximumUploadPerFrame)
                        {
                            UpdateOfflineProbe(context, cmdBuffer, i);
                        }
                    }
                    else if (data.bindingMode == ReflectionProbeBindingMode.Global || probe.IsRealtime)
                    {
                        if (probe.rendererHandle != -1)
                        {
                            _activeRealtimeProbeIds[activeRealtimeProbeCount++] = i;
                        }
                        else
                        {
                            _realtimeProbeIds[realtimeProbeCount++] = i;
                        }
                    }
                    else
                    {
                        if (probe.rendererHandle != -1)
                        {
                            _activeOnStartProbeIds[activeOnStartProbeCount++] = i;
                        }
                        else
                        {
                            _onStartProbeIds[onStartProbeCount++] = i;
                        }
                    }
                }
            }

            bool isAtmosphereUpToDate = false;
            if (_globalProbeId != -1)
            {
                // With a dynamic atmosphere, the global probe counts as current once it has
                // finished a pass. Otherwise the caller's flag decides. With no global probe this
                // stays false, so OnStart probes that draw more than the sky wait.
                if (SkyPrepareModule.IsAtmosphereDynamic(_atmosphereQuality))
                {
                    isAtmosphereUpToDate = _probes[_globalProbeId].totalBounceCounter > 0;
                }
                else
                {
                    isAtmosphereUpToDate = isGlobalProbeUpToDate;
                }

                if (!isAtmosphereUpToDate)
                {
                    // Need to update OnStart probes as well once the atmosphere is updated
                    _refreshAllRuntimeOnStartProbes = true;
                }
            }

            // Update ActiveOnStart probes next
            for (int i = 0; i < activeOnStartProbeCount; i++)
            {
                // Active probes come first, so they can finish their current cycle before new
                // probes use up the budget.
                UpdateRuntimeProbe(cmdBuffer, _activeOnStartProbeIds[i], isAtmosphereUpToDate);
            }

            // Update OnStart probes next
            for (int i = 0; i < onStartProbeCount; i++)
            {
                // Start position rotates with the offset. For example, 3 probes and an offset of 4
                // give the order 1, 2, 0.
                int index = (i + _onStartProbesRenderBounceOffset) % onStartProbeCount;
                int probeId = _onStartProbeIds[index];
                UpdateRuntimeProbe(cmdBuffer, probeId, isAtmosphereUpToDate);
            }

            // Update ActiveRealtime probes next
            for (int i = 0; i < activeRealtimeProbeCount; i++)
            {
                // Realtime probes always pass true, so they never wait for the atmosphere.
                UpdateRuntimeProbe(cmdBuffer, _activeRealtimeProbeIds[i], true);
            }

            // Update Realtime probes next
            for (int i = 0; i < realtimeProbeCount; i++)
            {
                int index = (i + _realtimeProbesRenderBounceOffset) % realtimeProbeCount;
                int probeId = _realtimeProbeIds[index];
                UpdateRuntimeProbe(cmdBuffer, probeId, true);
            }

            // Unset _refreshAllRuntimeOnStartProbes
            _refreshAllRuntimeOnStartProbes = false;

            // Update reflection probes GPU data
            _data.Update(context, cmdBuffer);

            _rendererPool.ReleaseUnusedRenderers(_ReleaseRendererUnusedFramesThreshold);

            // The shader gets a zero viewport until the global probe has completed at least one
            // pass.
            cmdBuffer.SetGlobalVector(Uniforms.GlobalReflectionProbeViewport, _globalProbeId == -1 || _probes[_globalProbeId].totalBounceCounter <= 0 ? Vector4.zero : new Vector4(
                _probes[_globalProbeId].atlasViewport.x,
                _probes[_globalProbeId].atlasViewport.y,
                _probes[_globalProbeId].atlasViewport.width,
                _probes[_globalProbeId].atlasViewport.height));
        }

        /// <summary>
        /// Returns without a slot, leaving rendererId at -1, when any of these holds: a global
        /// probe already exists; a custom binding has no name; a non-runtime probe has neither a
        /// streaming hash nor a texture; no slot is free; or the atlas cannot bind. The first free
        /// slot found in index order is taken.
        /// </summary>
        private void Register(int handle, ref ReflectionProbeData data)
        {
            if (_globalProbeId != -1 && data.bindingMode == ReflectionProbeBindingMode.Global)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "There is already a bound global reflection probe");
                return;
            }
            if (data.bindingMode == ReflectionProbeBindingMode.Custom)
            {
                if (data.customBindingName == null || data.customBindingName.Length <= 0)
                {
                    return;
                }
            }
            if (data.generationMode != ReflectionProbeGenerationMode.Runtime && !data.customTextureAsyncInfo.hash.isValid && data.customTexture == null)
            {
                return;
            }

            int probeId = -1, probeCount = _probes.Length;
            for (int i = 0; i < probeCount; i++)
            {
                if (_probes[i].used == false)
                {
                    probeId = i;
                    break;
                }
            }
            if (probeId == -1)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "This should not happen, reached maximum reflection probes count");
                return;
            }

            int atlasHandle = -1;
            RectInt atlasViewport = new RectInt();
            if (data.bindingMode != ReflectionProbeBindingMode.Custom)
            {
                // Custom probes write to their own texture and take no atlas space. Everything
                // else needs an atlas entry and viewport.
                if (!_atlas.Bind(in data, out atlasHandle, out atlasViewport))
                {
                    return;
                }
            }

            Probe probeData = new Probe();
            probeData.used = true;
            probeData.handle = handle;
            probeData.atlasHandle = atlasHandle;
            probeData.atlasViewport = atlasViewport;
            probeData.rendererHandle = -1;
            probeData.bounceCounter = 0;
            probeData.totalBounceCounter = 0;
            probeData.timesliceCounter = 0;
            probeData.asyncHandle = GraphicsIndexAllocator.AllocationHandle.Invalid;
            probeData.gpuHandle = -1;
            if (data.bindingMode == ReflectionProbeBindingMode.Custom)
            {
                probeData.customBinding.Initialize(data.customBindingName);
            }

            if (data.bindingMode == ReflectionProbeBindingMode.Global)
            {
                _globalProbeId = probeId;
            }
            // The Probe is built as a copy and stored whole. Its handle is set before
            // IsImpactingOnStartProbes runs, and that property looks the data up by handle.
            _probes[probeId] = probeData;
            data.rendererId = probeId;

            if (probeData.IsImpactingOnStartProbes)
            {
                _refreshAllRuntimeOnStartProbes = true;
            }
        }
        /// <summary>
        /// Public, and also used by resync, rebuild and mismatch handling. An id of -1 is ignored.
        /// The in-flight counters are settled here first, so the same check inside ClearRenderer
        /// finds 0 and does not subtract a second time.
        /// </summary>
        public void Unregister(int probeId)
        {
            if (probeId == -1) return;

            if (probeId == _globalProbeId)
            {
                _globalProbeId = -1;
            }

            ref Probe probeData = ref _probes[probeId];
            if (probeData.IsImpactingOnStartProbes)
            {
                _refreshAllRuntimeOnStartProbes = true;
            }

            if (probeData.renderCounter > 0)
            {
                _renderingFacesCount -= probeData.renderCounter;
                probeData.renderCounter = 0;
                _renderingProbesCount--;
            }
            probeData.bounceCounter = 0;
            probeData.totalBounceCounter = 0;
            probeData.timesliceCounter = 0;

            ClearRenderer(ref probeData);

            ref ReflectionProbeData data = ref GraphicsObjectManager<ReflectionProbesManager, ReflectionProbeData, DrasarioReflectionProbe>.Get(probeData.handle);
            if (data.bindingMode == ReflectionProbeBindingMode.Custom)
            {
                // Recorded into the shared command buffer: the global texture is cleared, the
                // enabled flag is set to 0 and the runtime texture is destroyed.
                probeData.customBinding.Enable(_commandBuffer, false);
            }
            else
            {
                _atlas.Unbind(probeData.atlasHandle);
                probeData.atlasHandle = -1;
            }
            if (probeData.gpuHandle != -1)
            {
                _data.Unregister(probeData.gpuHandle);
                probeData.gpuHandle = -1;
            }
            // With rendererId back at -1, the next Update registers the probe again if its handle
            // is still listed.
            data.rendererId = -1;
            probeData.handle = -1;
            probeData.used = false;
            if (probeData.asyncHandle.index != GraphicsIndexAllocator.AllocationHandle.Invalid.index)
            {
                UploadFileToReflectionProbe.Cancel(ref _streamer, ref probeData.asyncHandle);
            }
        }
        /// <summary>
        /// Returns the renderer to the pool and drops its six camera links, so later callbacks for
        /// those cameras are ignored. The counter block matters only when faces are still pending.
        /// When called after a finished pass, renderCounter is already 0.
        /// </summary>
        private void ClearRenderer(ref Probe probeData)
        {
            if (probeData.renderCounter > 0)
            {
                _renderingFacesCount -= probeData.renderCounter;
                probeData.renderCounter = 0;
                _renderingProbesCount--;
            }
            if (_rendererPool != null && probeData.rendererHandle != -1)
            {
                DrasarioSRPCamera[] cameras = _rendererPool.GetCameras(probeData.rendererHandle);
                for (int i = 0; i < ReflectionProbesAtlas.CubemapFaceCount; i++)
                {
                    _cameraLinks.Remove(cameras[i]);
                }
                _rendererPool.Release(probeData.rendererHandle);
            }
            probeData.rendererHandle = -1;
        }
        /// <summary>
        /// Fills a non-runtime probe once, from a given or streamed cubemap. Afterwards IsRendered
        /// stops further work until Render or a new registration resets bounceCounter.
        /// </summary>
        private void UpdateOfflineProbe(ScriptableRenderContext context, CommandBuffer cmdBuffer, int probeId)
        {
            // Check if mismatching, if so, it gets unregistered and registered again
            if (CheckMismatchingSettings(probeId))
            {
                return;
            }

            ref Probe probeData = ref _probes[probeId];
            if (probeData.IsRendered)
            {
                return;
            }

            Texture customTexture = null;
            int availableMipCount;
            ref ReflectionProbeData data = ref GraphicsObjectManager<ReflectionProbesManager, ReflectionProbeData, DrasarioReflectionProbe>.Get(probeData.handle);
            int resolution = _atlas.GetCubemapResolution(data.resolution);
            int expectedMipCount = TextureHelper.GetTextureMipmapsCount(resolution);
            int textureMipCount = data.customTextureAsyncInfo.hash.isValid ? data.customTextureAsyncInfo.description.mipCount : data.customTexture.mipmapCount;
            // Difference between the source mip count and the count expected for the target
            // cubemap size, floored at 0. For example, 11 source mips against 9 expected gives 2,
            // and a source with fewer mips gives 0.
            availableMipCount = Mathf.Max(textureMipCount - expectedMipCount, 0);

            if (data.customTextureAsyncInfo.hash.isValid)
            {
                // Check if we already registered a request for the given texture, we don't wanna process it twice
                if (probeData.asyncHandle.index == GraphicsIndexAllocator.AllocationHandle.Invalid.index)
                {
                    // The first call only queues the streaming request and returns. Later calls
                    // poll it until IsCompleted hands back the texture and its own mip value.
                    UploadFileToReflectionProbe.RegisterTextureUpload(ref _streamer, in data.customTextureAsyncInfo.description, ref data.customTextureAsyncInfo.fileHandle.asyncHandle,
                        data.customTextureAsyncInfo.fileHandle.path, data.customTextureAsyncInfo.fileOffset,
                        data.customTextureAsyncInfo.closeFile, availableMipCount, out probeData.asyncHandle);
                    return;
                }
                else
                {
                    if (!UploadFileToReflectionProbe.IsCompleted(ref _streamer, in probeData.asyncHandle, out customTexture, out availableMipCount))
                    {
                        return;
                    }
                    // Cleared once done, so Unregister has no request to cancel and a later
                    // refresh queues a new one.
                    probeData.asyncHandle = GraphicsIndexAllocator.AllocationHandle.Invalid;
                }
            }
            else
            {
                customTexture = data.customTexture;
            }

            if (customTexture != null)
            {
                bool usePrefilter = _quality.UsePrefilter;
                GraphicsFormat format = ReflectionProbesAtlas.GetGraphicsFormat(_quality.Format);
                RenderTextureDescriptor descriptor = GetRenderTextureDescriptor(resolution, format, false, usePrefilter);

                // Cube texture
                RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, Uniforms.OfflineTemporaryCubemap, descriptor);
                RenderTargetIdentifier rtId = new RenderTargetIdentifier(Uniforms.OfflineTemporaryCubemap);

                ImageBasedLightingHelper.BlitCubemap(cmdBuffer, customTexture, rtId, data.customIlluminance, data.customRotation, availableMipCount, 0);

                // Offline uploads always convolve all 8 mips and all 6 faces.
                probeData.mipmapsMask = 0xFF;
                probeData.facesMask = 0x3F;

                ApplyConvolution(context, cmdBuffer, ref probeData, rtId, descriptor, out RectInt dstViewport);
                RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, Uniforms.OfflineTemporaryCubemap);

                // Counts as a full pass: IsRendered becomes true, and the upload counts toward
                // this frame's cap.
                probeData.bounceCounter++;
                probeData.totalBounceCounter++;
                _uploadedProbesCount++;

                // UpdateBinding records into cmdBuffer, alongside the blits above.
                UpdateBinding(context, cmdBuffer, ref probeData, dstViewport);
            }
        }
        /// <summary>
        /// Decides whether a runtime probe starts a pass this frame. If so, it gets a renderer,
        /// chooses the mip and face masks for this step of the time-slicing cycle, and enables the
        /// matching face cameras. The pass finishes later, in the camera end callbacks.
        /// </summary>
        private void UpdateRuntimeProbe(CommandBuffer cmdBuffer, int probeId, bool isGlobalProbeUpToDate)
        {
            // Check if mismatching, if so, it gets unregistered and registered again
            if (CheckMismatchingSettings(probeId))
            {
                return;
            }

            ref Probe probeData = ref _probes[probeId];

            ref ReflectionProbeData data = ref GraphicsObjectManager<ReflectionProbesManager, ReflectionProbeData, DrasarioReflectionProbe>.Get(probeData.handle);
            bool needUpdate = false;
            if (data.refreshMode == ReflectionProbeRefreshMode.EveryFrame)
            {
                needUpdate = true;
            }
            else if (data.refreshMode == ReflectionProbeRefreshMode.OnStart)
            {
                // Global probes are not reset by the refresh flag. A probe still rendering is
                // marked -1 so that its current pass does not count.
                if (data.bindingMode != ReflectionProbeBindingMode.Global && _refreshAllRuntimeOnStartProbes)
                {
                    if (probeData.IsRendering)
                    {
                        probeData.bounceCounter = -1;
                        return;
                    }
                    probeData.bounceCounter = 0;
                }

                // OnStart probes render until they have completed BouncesCount passes, or a single
                // pass when only the sky is drawn. With BouncesCount 3, passes are started while
                // the counter is 0, 1 and 2.
                if (probeData.bounceCounter < (data.IsOnlyRenderingSky ? 1 : _quality.BouncesCount))
                {
                    needUpdate = true;
                }
            }
            // No new pass starts while the frame debugger is on, or while this probe still has
            // faces in flight.
            if (!needUpdate || FrameDebugger.enabled || probeData.IsRendering) return;

            bool isSkippingGlobal = !isGlobalProbeUpToDate;
            if (isSkippingGlobal && !data.IsOnlyRenderingSky) return;

            if (_quality.MaximumRenderPerFrame > 0)
            {
                int maximumRenderCount = _quality.MaximumRenderPerFrame;
                if (_quality.MaximumOnStartRenderPerFrame > 0 && data.bindingMode != ReflectionProbeBindingMode.Global && data.refreshMode == ReflectionProbeRefreshMode.OnStart)
                {
                    maximumRenderCount = _quality.MaximumOnStartRenderPerFrame;
                }
                // The OnStart limit, when set, replaces the general limit for those probes. Both
                // are checked against the same shared count of probes in flight.
                if (_renderingProbesCount >= maximumRenderCount) return;
            }

            ReflectionProbeTimeSlicingMode timeslicingMode = GetTimeslicingMode(in probeData);
            // A renderer is acquired once per time-slicing cycle and kept until
            // OnEndProbeTimeslicing releases it.
            if (probeData.rendererHandle == -1)
            {
                int resolution = _atlas.GetCubemapResolution(data.resolution);
                GraphicsFormat format = ReflectionProbesAtlas.GetGraphicsFormat(_quality.Format);
                bool useMipmaps = _quality.UsePrefilter;
                bool needDepth = !data.IsOnlyRenderingSky;
                RenderTextureDescriptor descriptor = GetRenderTextureDescriptor(resolution, format, needDepth, useMipmaps);
                probeData.rendererHandle = _rendererPool.Acquire(descriptor);

                if (timeslicingMode == ReflectionProbeTimeSlicingMode.IndividualFaces)
                {
                    RenderTexture cubemap = _rendererPool.GetCubemap(probeData.rendererHandle);

                    // Pre-fill everything
                    ImageBasedLightingHelper.BlitOctahedralToCubemap(cmdBuffer, _atlas.Texture, probeData.atlasViewport, cubemap, 1, 0b111111);
                }
            }

            int mipmapsMask = 0xFF, facesMask = 0x3F;
            switch (timeslicingMode)
            {
                case ReflectionProbeTimeSlicingMode.DispatchConvolution:
                    {
                        // Always render the first mipmap, the remaining ones at staggered intervals.
                        mipmapsMask = 1;
                        for (int i = 1; i < 8; i++)
                        {
                            // Bit i is set when the counter mod (i+1) equals i. Counter 0 gives
                            // 0b1, 1 gives 0b11, 2 gives 0b101 and 3 gives 0b1011. Each mip i is
                            // written at least when the counter equals i, so 8 steps cover them
                            // all.
                            int value = (probeData.timesliceCounter % (i + 1)) == i ? 1 : 0;
                            mipmapsMask |= (value << i);
                        }
                    }
                    break;
                case ReflectionProbeTimeSlicingMode.IndividualFaces:
                    {
                        int maximumFacesCount = GetIndividualFacesPerFrame(in probeData);

                        facesMask = 0x0;
                        for (int i = 0; i < maximumFacesCount; i++)
                        {
                            // Takes the next faces in order and wraps past 5. For example, 2 faces
                            // per frame at counter 4 select faces 4 and 5, which is 0x30.
                            int face = (probeData.timesliceCounter + i) % ReflectionProbesAtlas.CubemapFaceCount;
                            facesMask |= (1 << face);
                        }
                    }
                    break;
            }

            probeData.mipmapsMask = mipmapsMask;
            probeData.facesMask = facesMask;
            probeData.renderCounter = 0;

            DrasarioSRPCamera[] cameras = _rendererPool.GetCameras(probeData.rendererHandle);
            RenderTexture renderTexture = _rendererPool.GetCubemap(probeData.rendererHandle);
            for (int i = 0; i < ReflectionProbesAtlas.CubemapFaceCount; i++)
            {
                // All six cameras are linked and configured, but only the masked faces are
                // enabled. renderCounter ends up equal to the number of enabled faces.
                _cameraLinks[cameras[i]] = data.rendererId;

                ApplyCameraSettings(in data, cameras[i], renderTexture);

                bool enabled = (facesMask & (1 << i)) != 0;
                cameras[i].Camera.enabled = enabled;
                if (enabled)
                {
                    probeData.renderCounter++;
                }
            }
            _renderingFacesCount += probeData.renderCounter;
            _renderingProbesCount++;
        }
        /// <summary>
        /// For a linked face camera, puts it at the probe's position (the translation column of its
        /// matrix) with unit scale and the fixed rotation for its face.
        /// </summary>
        private void OnBeginCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            if (camera.cameraType == CameraType.Reflection)
            {
                DrasarioSRPCamera srpCamera = camera.GetComponent<DrasarioSRPCamera>();
                if (_cameraLinks.TryGetValue(srpCamera, out int probeId))
                {
                    ref ReflectionProbeData data = ref GraphicsObjectManager<ReflectionProbesManager, ReflectionProbeData, DrasarioReflectionProbe>.Get(_probes[probeId].handle);

                    // Update Transform
                    Transform transform = camera.transform;
                    transform.localPosition = data.localToWorldMatrix.c3.xyz;
                    transform.localScale = Vector3.one;
                    transform.localRotation = _CubemapRotations[(int)srpCamera.CubemapFace];
                }
            }
        }
        /// <summary>
        /// Each linked face disables its camera after one render and lowers the counters. The last
        /// pending face of the probe triggers the pass completion.
        /// </summary>
        private void OnEndCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            if (camera.cameraType == CameraType.Reflection)
            {
                DrasarioSRPCamera srpCamera = camera.GetComponent<DrasarioSRPCamera>();
                if (_cameraLinks.TryGetValue(srpCamera, out int probeId))
                {
                    camera.enabled = false;

                    ref Probe probeData = ref _probes[probeId];
                    if (probeData.renderCounter <= 0)
                    {
                        IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "It shouldnt be rendering");
                        return;
                    }

                    _renderingFacesCount--;
                    if ((--probeData.renderCounter) == 0)
                    {
                        OnEndProbeRendering(context, ref _probes[probeId]);
                    }
                }
            }
        }
        /// <summary>
        /// Runs inside a camera callback, so its work is recorded into the class's own buffer and
        /// executed on the given context right away. The convolution is recorded before
        /// UpdateTimeslicing can release the renderer that owns the cubemap. Binding comes after,
        /// so a global probe sees the updated totalBounceCounter.
        /// </summary>
        private void OnEndProbeRendering(ScriptableRenderContext context, ref Probe probe)
        {
            DrasarioSRPProfileMarker.BeginSafe(ref _marker, _commandBuffer);

            _renderingProbesCount--;

            ref ReflectionProbeData data = ref GraphicsObjectManager<ReflectionProbesManager, ReflectionProbeData, DrasarioReflectionProbe>.Get(probe.handle);

            RenderTexture cubemapTexture = _rendererPool.GetCubemap(probe.rendererHandle);

            ReflectionProbeTimeSlicingMode timeslicingMode = GetTimeslicingMode(probe);
            if (data.refreshMode != ReflectionProbeRefreshMode.EveryFrame && timeslicingMode == ReflectionProbeTimeSlicingMode.IndividualFaces)
            {
                // Ignore pure faces timeslicing until 5 frames have been rendered
                if (probe.timesliceCounter >= 5)
                {
                    probe.facesMask = 0x3F;
                }
            }
            ApplyConvolution(context, _commandBuffer, ref probe, cubemapTexture, cubemapTexture.descriptor, out RectInt dstViewport);

            UpdateTimeslicing(ref probe, timeslicingMode);
            UpdateBinding(context, _commandBuffer, ref probe, dstViewport);

            DrasarioSRPProfileMarker.EndSafe(ref _marker, _commandBuffer);

            context.ExecuteCommandBuffer(_commandBuffer);
            _commandBuffer.Clear();
        }
        /// <summary>
        /// Convolves the selected mips and faces of a source cubemap into a temporary mipmapped
        /// cubemap. It then writes the result as octahedral data into the custom texture or the
        /// atlas viewport, and returns the viewport it wrote.
        /// </summary>
        private void ApplyConvolution(ScriptableRenderContext context, CommandBuffer cmdBuffer, ref Probe probe, RenderTargetIdentifier rtId,
            RenderTextureDescriptor descriptor, out RectInt dstViewport)
        {
            bool usePrefilter = _quality.UsePrefilter;

            if (usePrefilter)
            {
                cmdBuffer.GenerateMips(rtId);
            }

            ref ReflectionProbeData data = ref GraphicsObjectManager<ReflectionProbesManager, ReflectionProbeData, DrasarioReflectionProbe>.Get(probe.handle);
            int resolution = _atlas.GetCubemapResolution(data.resolution);
            GraphicsFormat format = ReflectionProbesAtlas.GetGraphicsFormat(_quality.Format);
            int sampleCount = GetSampleCount(data.resolution);
            RenderTextureDescriptor descriptorTemporary = GetRenderTextureDescriptor(resolution, format, false, true);

            // Cube texture
            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, Uniforms.TemporaryCubemap, descriptorTemporary);

            RenderTargetIdentifier tempCubemap = new RenderTargetIdentifier(Uniforms.TemporaryCubemap);

            int mipMask = probe.mipmapsMask;
            // With prefiltering, mip 0 is copied straight from the source and left out of the
            // convolution mask. For example, mask 0xFF convolves 0xFE, and mip 0 is blitted
            // separately.
            bool isDummyMip = usePrefilter && ((mipMask & 1) != 0);
            if (isDummyMip) mipMask = (mipMask - 1);
            ImageBasedLightingHelper.ApplyCubemapSpecularConvolution(cmdBuffer, rtId, descriptor, tempCubemap, descriptorTemporary,
                mipMask, probe.facesMask, ImageBasedLightingHelper.CubemapConvolutionMode.Precalculated, usePrefilter, (uint)sampleCount,
                _convolutions[(int)(data.resolution) / 2]);

            RenderTexture renderTexture;
            if (data.bindingMode == ReflectionProbeBindingMode.Custom)
            {
                // Creates or resizes the custom texture before it is written.
                UpdateCustomTexture(ref probe);

                renderTexture = probe.customBinding.runtimeTexture;
                dstViewport = new RectInt(0, 0, probe.customBinding.runtimeTexture.width, probe.customBinding.runtimeTexture.height);
            }
            else
            {
                renderTexture = _atlas.Texture;
                dstViewport = probe.atlasViewport;
            }

            if (isDummyMip)
            {
                ImageBasedLightingHelper.BlitCubemapToOctahedral(cmdBuffer, rtId, renderTexture, dstViewport, 1, probe.facesMask);
            }
            ImageBasedLightingHelper.BlitCubemapToOctahedral(cmdBuffer, tempCubemap, renderTexture, dstViewport, mipMask, probe.facesMask);

            RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, Uniforms.TemporaryCubemap);

            // Restores the camera target after the octahedral blits.
            cmdBuffer.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
        }
        /// <summary>
        /// Custom probes publish their texture and set the enabled flag. Global probes register or
        /// update their viewport in the GPU data and keep the returned handle. Other binding modes
        /// record nothing here.
        /// </summary>
        private void UpdateBinding(ScriptableRenderContext context, CommandBuffer cmdBuffer, ref Probe probe, RectInt dstViewport)
        {
            ref ReflectionProbeData data = ref GraphicsObjectManager<ReflectionProbesManager, ReflectionProbeData, DrasarioReflectionProbe>.Get(probe.handle);
            if (data.bindingMode == ReflectionProbeBindingMode.Custom)
            {
                probe.customBinding.Enable(cmdBuffer, true);
            }
            else if (data.bindingMode == ReflectionProbeBindingMode.Global)
            {
                bool needBinding = true;
                // A time-sliced global probe is bound only after its first complete cycle, so a
                // partly rendered cycle is not published as the global probe.
                if (data.generationMode == ReflectionProbeGenerationMode.Runtime && GetTimeslicingMode(probe) != ReflectionProbeTimeSlicingMode.None)
                {
                    needBinding = probe.totalBounceCounter > 0;
                }

                if (needBinding)
                {
                    probe.gpuHandle = _data.Register(context, cmdBuffer, in data, probe.gpuHandle,
                        new Vector4(dstViewport.x, dstViewport.y, dstViewport.width, dstViewport.height));
                }
            }
        }
        private void UpdateCustomTexture(ref Probe probe)
        {
            ref ReflectionProbeData data = ref GraphicsObjectManager<ReflectionProbesManager, ReflectionProbeData, DrasarioReflectionProbe>.Get(probe.handle);

            GraphicsFormat format = ReflectionProbesAtlas.GetGraphicsFormat(_quality.Format);
            // Octahedral size rounded up to a power of two, matching the 8-mip texture created
            // below.
            int resolution = TextureHelper.ComputeNextPowerOfTwo(_atlas.GetOctahedralResolution(data.resolution));
            // The texture is rebuilt only when it is missing, or when its size or format no longer
            // matches the settings. The old one is destroyed first.
            if (probe.customBinding.runtimeTexture == null || probe.customBinding.runtimeTexture.width != resolution ||
                probe.customBinding.runtimeTexture.graphicsFormat != format)
            {
                if (probe.customBinding.runtimeTexture != null)
                {
                    Object.Destroy(probe.customBinding.runtimeTexture);
                }
                RenderTexture renderTexture = new RenderTexture(resolution, resolution, 0, format, 8);
                renderTexture.name = "ReflectionProbeRuntimeTexture";
                renderTexture.autoGenerateMips = false;
                renderTexture.useMipMap = true;
                renderTexture.filterMode = FilterMode.Trilinear;
                renderTexture.hideFlags = HideFlags.HideAndDontSave;
                renderTexture.useDynamicScale = false;
                renderTexture.Create();
                probe.customBinding.runtimeTexture = renderTexture;
            }
        }
        /// <summary>
        /// None ends the cycle after every pass. DispatchConvolution ends after 8 passes, one per
        /// mip. IndividualFaces ends once the faces-per-frame total reaches 6; with 4 per frame,
        /// the counter goes 0, 4, 8, so it takes two passes.
        /// </summary>
        private void UpdateTimeslicing(ref Probe probe, ReflectionProbeTimeSlicingMode timeslicingMode)
        {
            switch (timeslicingMode)
            {
                case ReflectionProbeTimeSlicingMode.None:
                    OnEndProbeTimeslicing(ref probe);
                    break;
                case ReflectionProbeTimeSlicingMode.DispatchConvolution:
                    // We have 8 mipmaps, we need 8 itterations before rendering again
                    probe.timesliceCounter++;
                    if (probe.timesliceCounter >= 8)
                    {
                        OnEndProbeTimeslicing(ref probe);
                    }
                    break;
                case ReflectionProbeTimeSlicingMode.IndividualFaces:
                    int perFrame = GetIndividualFacesPerFrame(in probe);
                    probe.timesliceCounter += perFrame;
                    if (probe.timesliceCounter >= ReflectionProbesAtlas.CubemapFaceCount)
                    {
                        OnEndProbeTimeslicing(ref probe);
                    }
                    break;
            }
        }
        /// <summary>
        /// Records a completed bounce and moves the rotation offset of the queue the probe belongs
        /// to, using the same split as Update. It then releases the renderer, so the next pass
        /// acquires one again.
        /// </summary>
        private void OnEndProbeTimeslicing(ref Probe probe)
        {
            probe.timesliceCounter = 0;
            probe.bounceCounter++;
            probe.totalBounceCounter++;

            if (probe.Data.bindingMode == ReflectionProbeBindingMode.Global || probe.IsRealtime)
            {
                _realtimeProbesRenderBounceOffset++;
            }
            else
            {
                _onStartProbesRenderBounceOffset++;
            }

            ClearRenderer(ref probe);
        }
        /// <summary>
        /// Returns true when the probe's settings no longer match its atlas viewport or its
        /// renderer's cubemap, in which case the probe has been unregistered and registered again.
        /// After true, callers must not use the old slot: the probe may have moved to another slot
        /// or may have no slot at all.
        /// </summary>
        private bool CheckMismatchingSettings(int probeId)
        {
            ref Probe probeData = ref _probes[probeId];
            ref ReflectionProbeData data = ref GraphicsObjectManager<ReflectionProbesManager, ReflectionProbeData, DrasarioReflectionProbe>.Get(probeData.handle);
            if (probeData.rendererHandle == -1)
            {
                // With no renderer, only the atlas size can be compared. Custom probes have no
                // atlas viewport, so they are not compared here.
                if (data.bindingMode != ReflectionProbeBindingMode.Custom && _atlas.GetOctahedralResolution(data.resolution) != probeData.atlasViewport.width)
                {
                    int handle = probeData.handle;
                    Unregister(probeId);
                    Register(handle, ref data);
                    return true;
                }
                return false;
            }

            int resolution = _atlas.GetCubemapResolution(data.resolution);
            GraphicsFormat format = ReflectionProbesAtlas.GetGraphicsFormat(_quality.Format);
            bool useMipmaps = _quality.UsePrefilter;
            bool needDepth = !data.IsOnlyRenderingSky;
            RenderTextureDescriptor descriptor = GetRenderTextureDescriptor(resolution, format, needDepth, useMipmaps);

            RenderTextureDescriptor currentDescriptor = _rendererPool.GetCubemap(probeData.rendererHandle).descriptor;
            // Size, color format, depth bits and mip use are compared. Any difference needs a
            // renderer built with the new descriptor.
            if (currentDescriptor.width != descriptor.width || currentDescriptor.colorFormat != descriptor.colorFormat ||
                currentDescriptor.depthBufferBits != descriptor.depthBufferBits || currentDescriptor.useMipMap != descriptor.useMipMap)
            {
                int handle = probeData.handle;
                Unregister(probeId);
                Register(handle, ref data);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Copies the probe's camera parameters onto one face camera and points it at the
        /// renderer's cubemap. HDR is always on. The very low depth value orders these cameras
        /// before cameras with higher depth values.
        /// </summary>
        private static void ApplyCameraSettings(in ReflectionProbeData data, DrasarioSRPCamera srpCamera, RenderTexture renderTarget)
        {
            // Base components
            Camera camera = srpCamera.Camera;
            camera.clearFlags = data.clearFlags;
            camera.backgroundColor = data.backgroundColor;
            camera.cullingMask = data.cullingMask;
            camera.farClipPlane = data.farClipPlane;
            camera.nearClipPlane = data.nearClipPlane;
            camera.allowHDR = true;
            camera.targetTexture = renderTarget;
            camera.depth = _CameraRenderOrder;

            // SRP components
            srpCamera.RenderingLayerMask = data.renderingLayerMask;
        }

        private void CreateRootNode()
        {
            if (_rootNode == null)
            {
                GameObject gameObject = new GameObject(_RootGameObjectName);
                gameObject.hideFlags = HideFlags.HideAndDontSave;
                // The second assignment replaces the first, so the object ends with DontSave and
                // NotEditable.
                gameObject.hideFlags = HideFlags.DontSave | HideFlags.NotEditable;
                _rootNode = gameObject.transform;
                _rootNode.parent = GraphicsGameObjectContainer.Root;
            }
        }
        private void DestroyRootNode()
        {
            if (_rootNode != null)
            {
                Object.DestroyImmediate(_rootNode.gameObject);
                _rootNode = null;
            }
        }

        /// <summary>
        /// Any resolution value not listed falls back to the Quarter sample counts.
        /// </summary>
        private int GetSampleCount(ReflectionProbeTextureResolution resolution)
        {
            switch (resolution)
            {
                default:
                case ReflectionProbeTextureResolution.Quarter:
                    return _quality.UsePrefilter ? _quality.PrefilteredSampleCountQuarter : _quality.BaseSampleCountQuarter;
                case ReflectionProbeTextureResolution.Half:
                    return _quality.UsePrefilter ? _quality.PrefilteredSampleCountHalf : _quality.BaseSampleCountHalf;
                case ReflectionProbeTextureResolution.Full:
                    return _quality.UsePrefilter ? _quality.PrefilteredSampleCountFull : _quality.BaseSampleCountFull;
            }
        }

        /// <summary>
        /// A per-probe mode other than None wins. Otherwise the quality setting for the probe's
        /// kind applies (global, OnStart or every frame), so a per-probe None cannot override a
        /// quality mode.
        /// </summary>
        private ReflectionProbeTimeSlicingMode GetTimeslicingMode(in Probe probe)
        {
            ref ReflectionProbeData data = ref probe.Data;
            if (data.timeSlicingMode != ReflectionProbeTimeSlicingMode.None)
            {
                return data.timeSlicingMode;
            }

            ReflectionProbesQuality.TimeSlicingMode timeSlicingMode;
            if (data.bindingMode == ReflectionProbeBindingMode.Global)
            {
                timeSlicingMode = _quality.TimeSlicingGlobal;
            }
            else
            {
                timeSlicingMode = data.refreshMode == ReflectionProbeRefreshMode.OnStart ? _quality.TimeSlicingOnStart : _quality.TimeSlicingEveryFrame;
            }

            switch (timeSlicingMode)
            {
                default:
                case ReflectionProbesQuality.TimeSlicingMode.None:
                    return ReflectionProbeTimeSlicingMode.None;
                case ReflectionProbesQuality.TimeSlicingMode.DispatchConvolution:
                    return ReflectionProbeTimeSlicingMode.DispatchConvolution;
                case ReflectionProbesQuality.TimeSlicingMode.IndividualFaces:
                    return ReflectionProbeTimeSlicingMode.IndividualFaces;
            }
        }
        /// <summary>
        /// Per-probe values are clamped to between 1 and 6 faces. Quality values are returned as
        /// they are.
        /// </summary>
        private int GetIndividualFacesPerFrame(in Probe probe)
        {
            ref ReflectionProbeData data = ref probe.Data;
            if (data.timeSlicingMode == ReflectionProbeTimeSlicingMode.IndividualFaces)
            {
                return Mathf.Clamp(data.individualFacesPerFrame, 1, ReflectionProbesAtlas.CubemapFaceCount);
            }
            else if (data.bindingMode == ReflectionProbeBindingMode.Global)
            {
                return _quality.IndividualFacesPerFrameGlobal;
            }
            else if (data.refreshMode == ReflectionProbeRefreshMode.OnStart)
            {
                return _quality.IndividualFacesPerFrameOnStart;
            }
            return _quality.IndividualFacesPerFrameEveryFrame;
        }
        /// <summary>
        /// Fills slots 0, 1 and 2 with Quarter, Half and Full, using the atlas cubemap resolution
        /// and the sample count for each. The atlas must already exist.
        /// </summary>
        private void PrecomputeConvolutions()
        {
            for (int i = 0; i < 3; i++)
            {
                ReflectionProbeTextureResolution textureResolution;
                switch (i)
                {
                    default:
                    case 0:
                        textureResolution = ReflectionProbeTextureResolution.Quarter;
                        break;
                    case 1:
                        textureResolution = ReflectionProbeTextureResolution.Half;
                        break;
                    case 2:
                        textureResolution = ReflectionProbeTextureResolution.Full;
                        break;
                }

                int resolution = _atlas.GetCubemapResolution(textureResolution);
                ImageBasedLightingHelper.PrecomputeSpecularConvolution(ref _convolutions[i], (uint)GetSampleCount(textureResolution), _quality.UsePrefilter, (uint)resolution);
            }
        }

        /// <summary>
        /// Builds a square cube-map descriptor with no MSAA and manual mips. The depth buffer is 24
        /// bits when requested, and mipmapped textures get 8 mips, which matches the 8-bit mip mask
        /// and the 8-step convolution cycle. With allowVerticalFlip false, a default descriptor is
        /// used as the base instead of the sized constructor.
        /// </summary>
        public static RenderTextureDescriptor GetRenderTextureDescriptor(int resolution, GraphicsFormat format, bool needDepth, bool useMipmaps, bool allowVerticalFlip = true)
        {
            RenderTextureDescriptor descriptor = allowVerticalFlip ? new RenderTextureDescriptor(resolution, resolution) : new RenderTextureDescriptor();
            descriptor.width = resolution;
            descriptor.height = resolution;
            descriptor.graphicsFormat = format;
            descriptor.depthBufferBits = needDepth ? 24 : 0;
            descriptor.msaaSamples = 1;
            descriptor.volumeDepth = 1;
            descriptor.bindMS = false;
            descriptor.dimension = TextureDimension.Cube;
            descriptor.useDynamicScale = false;
            descriptor.useMipMap = useMipmaps;
            descriptor.autoGenerateMips = false;
            if (useMipmaps) descriptor.mipCount = 8;

            return descriptor;
        }

        /// <summary>
        /// Shader property IDs, looked up once.
        /// </summary>
        static public class Uniforms
        {
            static public readonly int GlobalReflectionProbeViewport = Shader.PropertyToID("drasario_GlobalReflectionProbeViewport");
            static public readonly int OfflineTemporaryCubemap = Shader.PropertyToID("_OfflineTemporaryCubemap");
            static public readonly int TemporaryCubemap = Shader.PropertyToID("_TemporaryCubemap");
        }

        private static readonly string Identifier = "ReflectionProbesRenderer";
        private static readonly int _ReleaseRendererUnusedFramesThreshold = 1000;
        private static readonly string _RootGameObjectName = "ReflectionProbesRenderer";
        private static readonly float _CameraRenderOrder = -10000.0f;
        /// <summary>
        /// Indexed by each face camera's CubemapFace value in OnBeginCameraRendering.
        /// </summary>
        private static readonly Quaternion[] _CubemapRotations = new Quaternion[]
        {
            Quaternion.Euler(new Vector3(0, 90, 0)), Quaternion.Euler(new Vector3(0, -90, 0)),
            Quaternion.Euler(new Vector3(90, 0, 0)), Quaternion.Euler(new Vector3(-90, 0, 0)),
            Quaternion.Euler(new Vector3(0, 0, 0)), Quaternion.Euler(new Vector3(0, 180, 0)),
        };
        private static ReflectionProbesRenderer _Instance = null;

        /// <summary>
        /// The output of a custom-bound probe: a runtime texture exposed as a global shader
        /// texture, plus a global float named after it with an _Enabled suffix.
        /// </summary>
        struct CustomBinding
        {
            public int enabledUniform;
            public int textureUniform;
            public RenderTexture runtimeTexture;

            public void Initialize(string name)
            {
                textureUniform = Shader.PropertyToID(name);
                enabledUniform = Shader.PropertyToID(name + "_Enabled");
            }
            /// <summary>
            /// Setting enable to false clears the global texture and destroys the runtime texture,
            /// so UpdateCustomTexture must create a new one before the next write.
            /// </summary>
            public void Enable(CommandBuffer cmdBuffer, bool enable)
            {
                cmdBuffer.SetGlobalFloat(enabledUniform, enable ? 1.0f : 0.0f);
                cmdBuffer.SetGlobalTexture(textureUniform, enable ? runtimeTexture : null);
                if (!enable && runtimeTexture != null)
                {
                    Object.Destroy(runtimeTexture);
                    runtimeTexture = null;
                }
            }
        }
        /// <summary>
        /// State of one slot. It is valid only while used is true, and handle links back to the
        /// probe data.
        /// </summary>
        struct Probe
        {
            public bool used;
            public int handle;
            public int atlasHandle;
            public RectInt atlasViewport;
            public int gpuHandle;
            public int rendererHandle;
            /// <summary>
            /// Enabled faces of the current pass still waiting for their end callback.
            /// </summary>
            public int renderCounter;
            /// <summary>
            /// Passes completed since the last refresh. -1 means a refresh arrived during a pass,
            /// so that pass is not counted.
            /// </summary>
            public int bounceCounter;
            public int timesliceCounter;
            /// <summary>
            /// Passes completed since registration. Reset only by Unregister.
            /// </summary>
            public int totalBounceCounter;
            public int mipmapsMask;
            public int facesMask;
            public GraphicsIndexAllocator.AllocationHandle asyncHandle;
            public CustomBinding customBinding;

            /// <summary>
            /// Looked up by handle on every access, so it refers to the right data only while the
            /// slot is in use.
            /// </summary>
            public ref ReflectionProbeData Data { get { return ref GraphicsObjectManager<ReflectionProbesManager, ReflectionProbeData, DrasarioReflectionProbe>.Get(handle); } }
            public bool IsRendered { get { return bounceCounter > 0; } }
            public bool IsRendering { get { return renderCounter > 0; } }
            public bool IsRealtime
            {
                get
                {
                    ref ReflectionProbeData data = ref Data;
                    return data.generationMode == ReflectionProbeGenerationMode.Runtime && data.refreshMode == ReflectionProbeRefreshMode.EveryFrame;
                }
            }
            /// <summary>
            /// True for atlas-bound probes that are not realtime. Adding, removing or re-requesting
            /// such a probe makes OnStart probes render again.
            /// </summary>
            public bool IsImpactingOnStartProbes { get { return Data.bindingMode != ReflectionProbeBindingMode.Custom && !IsRealtime; } }
        }
    }
}
