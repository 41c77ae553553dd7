using Drasario.Common;
using Drasario.Graphics.Atmosphere;
using Drasario.Graphics.Quality;
using System;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    using Object = UnityEngine.Object;

    // Contains all the game logic relate to reflection probes (lifecycle, bindings, queries, etc.)
    public class ReflectionProbesManager : GraphicsObjectManager<ReflectionProbesManager, ReflectionProbeData, DrasarioReflectionProbe>
    {
        private static readonly string _GlobalReflectionProbeName = "GlobalReflectionProbe";
        private static readonly int _MaximumReferenceCameras = 4;
        private static readonly int _ReferenceCameraFrameValidityThreshold = 3;

        private struct Probe
        {
            public int handle;
            public uint weight;
        }

        private struct ReferenceCamera
        {
            public DrasarioSRPCamera camera;
            public int frameIndex;
        }

        private static ReflectionProbesQuality _quality = null;
        private static DrasarioSRPProfileMarker _marker = null;
        private static ReflectionProbesRenderer _renderer = null;
        private static Probe[] _sortedProbes = null;
        private static Probe[] _sortedProbesScratch = null;
        private static int[] _renderedProbes = null;
        private static int _renderedProbesCount = 0;
        private static CommandBuffer _commandBuffer = null;
        private static GraphicsBuffer _emptyBuffer = null;
        private static DrasarioReflectionProbe _globalReflectionProbe = null;
        private static Material _globalSkyboxMaterial = null;
        private static bool _isSkyModified = false;
        private static ReferenceCamera[] _referenceCameras = null;

        public static void NotifySkyModified()
        {
            CheckInitialized();

            _isSkyModified = true;
        }

        public static void SetReferenceCamera(CommandBuffer cmdBuffer, DrasarioSRPCamera camera)
        {
            CheckInitialized();

            if(_renderer != null)
            {
                // Fills the first free slot or refreshes this camera's slot. When all four slots
                // hold other cameras, the camera is silently ignored.
                for(int i = 0; i < _MaximumReferenceCameras; i++)
                {
                    if(_referenceCameras[i].camera == null || _referenceCameras[i].camera == camera)
                    {
                        _referenceCameras[i].camera = camera;
                        // Stored so a camera's frame can be compared with the current frame index.
                        _referenceCameras[i].frameIndex = DrasarioRenderPipeline.RenderedFrameIndex;
                        break;
                    }
                }
            }
        }

        public static bool IsRendered(int handle)
        {
            CheckInitialized();

            // ensure the renderer is created
            if (handle != GraphicsObjectHandle.Invalid && _renderer != null)
            {
                // get the GPU data
                ref ReflectionProbeData gpuData = ref Get(handle);

                // ask renderer
                return _renderer.IsRendered(in gpuData);
            }

            return false;
        }

        public static bool GetTexture(int handle, out RenderTexture texture, out RectInt viewport, out int gpuHandle)
        {
            CheckInitialized();

            // ensure the renderer is created
            if (handle != GraphicsObjectHandle.Invalid && _renderer != null)
            {
                return _renderer.GetTexture(handle, out texture, out viewport, out gpuHandle);
            }

            texture = null;
            viewport = new RectInt();
            gpuHandle = -1;

            return false;
        }

        public static void Render(int handle, in ReflectionProbeData data)
        {
            CheckInitialized();

            // ensure the renderer is created
            if (handle != GraphicsObjectHandle.Invalid && _renderer != null)
            {
                // update data
                Modify(handle, in data);

                // get the GPU data
                ref ReflectionProbeData gpuData = ref Get(handle);

                // don't put it on the base pass command buffer, it breaks the RenderTexture tracking
                // this can also be done externally, when doing async/concurrent rendering
                _renderer.Render(ref gpuData);
            }
        }

        public static void Clear(int handle)
        {
            CheckInitialized();

            // ensure the renderer is created
            if (handle != GraphicsObjectHandle.Invalid && _renderer != null)
            {
                // get the GPU data
                ref ReflectionProbeData gpuData = ref Get(handle);

                // release
                _renderer.Unregister(gpuData.rendererId);
            }
        }

        public static void ClearAtlas()
        {
            CheckInitialized();

            if(_renderer != null)
            {
                _renderer.ClearAtlas();
            }
        }

        public static void OnQualityChanged()
        {
            CheckInitialized();

            // fetch quality
            _quality = GraphicsQuality.GetQuality<ReflectionProbesQuality>(null, true);

            // disable or enable depending on quality
            if (_quality == null || !_quality.Enabled)
            {
                if(_renderer != null)
                {
                    // Quality was disabled while a renderer exists; recreating lets OnCreate skip
                    // renderer creation.
                    Recreate();
                }
            }
            else
            {
                // The rendered list is sized from AtlasMaximumNodeCount at creation, so a change
                // of atlas layout needs a full rebuild rather than a renderer notification.
                if(_renderer == null || _renderedProbes.Length != _quality.AtlasMaximumNodeCount)
                {
                    Refresh();
                }
                else
                {
                    // fetch atmosphere quality
                    AtmosphereQuality atmosphereQuality = GraphicsQuality.GetQuality<AtmosphereQuality>(null, true);

                    // notify renderer
                    _renderer.OnQualityChanged(_quality, atmosphereQuality);
                }
            }
        }

        public static void PreUpdate(ScriptableRenderContext context)
        {
            CheckInitialized();

            // When quality is enabled, _renderer is non-null, since OnCreate creates it whenever
            // quality is enabled. The shader still needs valid bindings with zero probes, so an
            // empty one-element buffer, zero count and empty atlas texture are bound.
            if (_quality == null || !_quality.Enabled || !_renderer.IsReady)
            {
                // nothing to render
                _commandBuffer.SetGlobalBuffer(ReflectionProbesGPUData.Uniforms.GlobalReflectionProbesData, _emptyBuffer);
                _commandBuffer.SetGlobalInteger(ReflectionProbesGPUData.Uniforms.GlobalReflectionProbesCount, 0);
                _commandBuffer.SetGlobalVector(ReflectionProbesRenderer.Uniforms.GlobalReflectionProbeViewport, Vector4.zero);
                ReflectionProbesAtlas.BindEmptyTexture(_commandBuffer);
                context.ExecuteCommandBuffer(_commandBuffer);
                // Cleared after execution so the next call does not replay these commands.
                _commandBuffer.Clear();
                return;
            }
        }

        /// <summary>
        /// After the cameras of the frame: keeps the sky probe current, picks the probes nearest
        /// to the reference cameras seen in the last frames (the sky probe first), as many as the
        /// atlas holds, and lets the renderer register and render them.
        /// </summary>
        public static void PostUpdate(ScriptableRenderContext context)
        {
            CheckInitialized();

            if (_quality == null || !_quality.Enabled || _renderer == null)
                return;

            bool isGlobalProbeUpToDate = UpdateGlobalReflectionProbe();

            int probeCount = Count;
            for (int i = 0; i < probeCount; i++)
            {
                int handle = GetHandle(i);
                ref ReflectionProbeData data = ref Get(handle);
                float3 position = data.localToWorldMatrix.c3.xyz;

                float nearest = float.MaxValue;
                for (int c = 0; c < _MaximumReferenceCameras; c++)
                {
                    ref ReferenceCamera reference = ref _referenceCameras[c];
                    if (reference.camera == null || reference.camera.Camera == null
                        || DrasarioRenderPipeline.RenderedFrameIndex - reference.frameIndex > _ReferenceCameraFrameValidityThreshold)
                        continue;
                    nearest = math.min(nearest, math.distancesq(position, (float3)reference.camera.Camera.transform.position));
                }

                _sortedProbes[i] = new Probe
                {
                    handle = handle,
                    weight = data.bindingMode == ReflectionProbeBindingMode.Global ? 0u : (uint)math.min(nearest, (float)(uint.MaxValue - 1)) + 1u,
                };
            }

            Array.Sort(_sortedProbes, 0, probeCount, ProbeWeightComparer.Instance);

            _renderedProbesCount = math.min(probeCount, _renderedProbes.Length);
            for (int i = 0; i < _renderedProbesCount; i++)
                _renderedProbes[i] = _sortedProbes[i].handle;

            _renderer.Update(context, _commandBuffer, _renderedProbes, _renderedProbesCount, isGlobalProbeUpToDate);
            context.ExecuteCommandBuffer(_commandBuffer);
            _commandBuffer.Clear();
        }

        private sealed class ProbeWeightComparer : System.Collections.Generic.IComparer<Probe>
        {
            public static readonly ProbeWeightComparer Instance = new ProbeWeightComparer();
            public int Compare(Probe a, Probe b) => a.weight.CompareTo(b.weight);
        }

        protected override void OnCreate(int size)
        {
            // create command buffer
            _commandBuffer = new CommandBuffer { name = "Reflection Probes Manager" };

            // create empty buffer
            _emptyBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, ReflectionProbesGPUData.Data.Stride) { name = "emptyBuffer" };

            // fetch quality
            _quality = GraphicsQuality.GetQuality<ReflectionProbesQuality>(null, false);

            // hardware must support quality level
            if (_quality == null || !_quality.Enabled)
            {
                // Renderer, marker and arrays stay null in this case; every entry point checks
                // _renderer before using them.
                return;
            }

            // create profile marker
            DrasarioSRPProfileMarker.Create(ref _marker, ReflectionProbeDebugger.MarkerName);

            // create renderer
            _renderer = new ReflectionProbesRenderer();
            _renderer.Create();

            // create sorted probes
            _sortedProbes = new Probe[size];

            // create sorted probes scratch
            _sortedProbesScratch = new Probe[size];

            // create rendered probes
            _renderedProbes = new int[_quality.AtlasMaximumNodeCount];
            _renderedProbesCount = 0;

            // reset global
            _globalReflectionProbe = null;
            _globalSkyboxMaterial = null;

            // create reference cameras
            _referenceCameras = new ReferenceCamera[_MaximumReferenceCameras];
        }

        protected override void OnDestroy()
        {
            // dispose global
            DestroyGlobalReflectionProbe();

            // dispose reference cameras
            _referenceCameras = null;

            if (_renderer != null)
            {
                _renderer.Destroy();
                _renderer = null;
            }

            if (_commandBuffer != null)
            {
                _commandBuffer.Release();
                _commandBuffer = null;
            }

            GraphicsHelper.ReleaseGraphicsBuffer(ref _emptyBuffer);

            // destroy profile marker
            DrasarioSRPProfileMarker.Destroy(ref _marker);

            // destroy sorted probes
            _sortedProbes = null;

            // destroy sorted probes scratch
            _sortedProbesScratch = null;

            // destroy rendered probes
            _renderedProbes = null;
            _renderedProbesCount = 0;
        }

        protected override void OnResize(int size)
        {
            // resize sorted probes
            _sortedProbes = new Probe[size];

            // resize sorted probes scratch
            _sortedProbesScratch = new Probe[size];
        }

        protected override void OnRegister(int handle)
        {
        }

        protected override void OnUnregister(int handle)
        {
            if (_renderer != null)
            {
                // get the GPU data
                ref ReflectionProbeData gpuData = ref Get(handle);

                // release
                _renderer.Unregister(gpuData.rendererId);
            }
        }

        protected override void OnTransform(int handle)
        {
        }

        protected override void OnModify(int handle, ref ReflectionProbeData previousState)
        {
            // transfer states
            Get(handle).rendererId = previousState.rendererId;
        }

        private static void CreateGlobalReflectionProbe()
        {
            // destroy previous
            DestroyGlobalReflectionProbe();

            // create object
            var go = new GameObject(_GlobalReflectionProbeName) { hideFlags = HideFlags.DontSave | HideFlags.NotEditable };
            // Inactive while configured, so the component's enable logic sees the final setup when
            // the object is activated.
            go.SetActive(false);
            go.transform.parent = _renderer.RootNode;

            // create data
            _globalReflectionProbe = go.AddComponent<DrasarioReflectionProbe>();
            // Both masks are zero so the sky probe renders only the skybox and affects no
            // renderers by layer.
            _globalReflectionProbe.Data.cullingMask = 0;
            _globalReflectionProbe.Data.renderingLayerMask = 0;
            _globalReflectionProbe.Setup(ReflectionProbeGenerationMode.Runtime, ReflectionProbeRefreshMode.OnStart, ReflectionProbeTimeSlicingMode.UseQualitySettings, ReflectionProbeTextureResolution.Full, "");
            _globalReflectionProbe.Data.bindingMode = ReflectionProbeBindingMode.Global;

            // activate object
            go.SetActive(true);

            // keep skybox material to track if it gets outdated
            _globalSkyboxMaterial = RenderSettings.skybox;
        }

        private static void DestroyGlobalReflectionProbe()
        {
            if (_globalReflectionProbe != null)
            {
                GameObject go = _globalReflectionProbe.gameObject;
                // Immediate destruction lets a new probe be created in the same frame without the
                // old one still registered.
                UnityEngine.Object.DestroyImmediate(_globalReflectionProbe);
                UnityEngine.Object.DestroyImmediate(go);
                _globalReflectionProbe = null;
            }

            _globalSkyboxMaterial = null;
        }

        /// <summary>
        /// Returns true only when the probe is rendered and up to date with the sky. Creating it or
        /// starting a re-render returns false for that call.
        /// </summary>
        private static bool UpdateGlobalReflectionProbe()
        {
            if (_globalReflectionProbe == null)
            {
                // create probe
                CreateGlobalReflectionProbe();

                // no need to update
                _isSkyModified = false;

                // not ready
                return false;
            }

            if (IsRendered(_globalReflectionProbe.Handle) == true)
            {
                // check if the sky material has changed
                bool skyModified = _isSkyModified;

                // check if the skybox material has changed
                Material skyboxMaterial = RenderSettings.skybox;

                if (_globalSkyboxMaterial != skyboxMaterial)
                {
                    // update global skybox material
                    _globalSkyboxMaterial = skyboxMaterial;

                    // modified
                    skyModified = true;
                }

                if(skyModified)
                {
                    // update probe to take the new sky into account
                    _globalReflectionProbe.Render();

                    // no need to update again
                    _isSkyModified = false;

                    // not ready
                    return false;
                }
                else
                {
                    // probe is rendered
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Fills _sortedProbes in handle order; _sortedProbes must hold at least Count entries,
        /// which OnCreate and OnResize keep by sizing it to the pool size.
        /// </summary>
        private static void UpdateWeights(out uint maximumProbesCount, out uint validProbesCount)
        {
            maximumProbesCount = 0;
            validProbesCount = 0;

            // update weights
            int count = Count;
            for (int i = 0; i < count; i++)
            {
                // get probe handle
                int handle = GetHandle(i);

                // get probe
                ref ReflectionProbeData probe = ref Get(handle);

                // save handle
                _sortedProbes[i].handle = handle;

                // in play-mode, we only render global probes and non-runtime
                if (Application.isPlaying == true && _quality.DisableRuntime == true && probe.generationMode == ReflectionProbeGenerationMode.Runtime && probe.bindingMode != ReflectionProbeBindingMode.Global)
                {
                    // uint.MaxValue marks the probe as excluded, so it sorts last and is not
                    // counted as valid below.
                    _sortedProbes[i].weight = uint.MaxValue;
                }
                else
                {
                    // compute weight
                    _sortedProbes[i].weight = ComputeWeight(in Get(handle));
                }

                // maximumProbesCount is one past the last valid index, not a count of valid
                // entries. With gaps it can be larger than validProbesCount, e.g. valid at 0 and 4
                // gives 5 and 2.
                if (_sortedProbes[i].weight != uint.MaxValue)
                {
                    maximumProbesCount = (uint)(i + 1);
                    ++validProbesCount;
                }
            }
        }

        private static uint ComputeWeight(in ReflectionProbeData probe)
        {
            // higher is more important

            // our current metric is the covered percentage of the screen from all the cameras that can see the probe
            // for now, we simplify project the probe as a sphere

            // compute weight
            float weight;

            // global probes
            if (probe.bindingMode == ReflectionProbeBindingMode.Global)
            {
                weight = 3.0f;
            }
            // custom probes
            else if (probe.bindingMode == ReflectionProbeBindingMode.Custom)
            {
                weight = 2.0f;
            }
            // dynamic probes
            else if (probe.generationMode == ReflectionProbeGenerationMode.Runtime && probe.refreshMode != ReflectionProbeRefreshMode.OnStart)
            {
                // nothing to cull / prefer for now
                weight = 2.0f;
            }
            // others are sorted by TOI
            else
            {
                // compute sphere from probe
                Vector3 center = (Vector3)probe.localToWorldMatrix.c3.xyz + ((Matrix4x4)probe.localToWorldMatrix).rotation * (Vector3)probe.center;
                // Uses the largest box extent as the sphere radius, so the sphere is never smaller
                // than the box along any axis.
                float radius = Mathf.Max(probe.size.x, Mathf.Max(probe.size.y, probe.size.z));

                // default at 0 (we prefer infinite probes)
                weight = 0.0f;

                // fetch probe layer flag
                int layerFlag = 1 << probe.layer;

                // check all camera
                for (int i = 0; i < _MaximumReferenceCameras; i++)
                {
                    // check validity and culling flags
                    if (_referenceCameras[i].camera != null && (_referenceCameras[i].camera.Camera.cullingMask & layerFlag) != 0)
                    {
                        // compute length (redundant with culling, but we've not computed it during culling and the culling is optimized for inclusion-only)
                        float viewportRatio = GraphicsHelper.ComputeViewportRatio(_referenceCameras[i].camera.transform.position, 1.0f, center, radius);

                        // fetch most important
                        weight = Mathf.Max(weight, Mathf.Min(1.0f, viewportRatio));
                    }
                }
            }

            // Weight bands: global 3, custom and dynamic 2, others 0 to 1 by screen coverage.
            // Inverting makes the most important probe the smallest key, so an ascending sort puts
            // it first. Example: a global probe gives 0, and a probe covering half the view gives
            // (3 - 0.5) / 3 of uint.MaxValue.
            float inverted = 3.0f - weight;
            // The scale is one less than uint.MaxValue so the product stays below it for weight
            // 0; uint.MaxValue itself is kept as the marker for skipped probes.
            return ( uint )( inverted / 3.0 * ( uint.MaxValue - 1 ) );
        }

        unsafe private static uint GetWeight(Probe* probe, ref CPURadixSort radixSort)
        {
            return probe->weight;
        }
    }
}
