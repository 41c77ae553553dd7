/*
 * Keeps a CPU array of per-decal GPU records in step with a structured GraphicsBuffer. Each frame
 * it uploads that array, runs a pre-sort compute kernel and a GPU radix sort, then binds the
 * results as global shader buffers. The base manager's callbacks (OnRegister, OnModify,
 * OnTransform, OnUnregister, OnResize) edit the shared static state and set _modified, and Update
 * later consumes that flag in UploadIfRequired. Decals whose textures are still streaming wait in
 * _loadingDecals without a mesh until NotifyAsyncTextureLoaded reports each texture and
 * UpdateStreamedDecals acquires the mesh. When decal quality is disabled most state stays null,
 * and Update only publishes a zero decal count.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;

namespace Drasario.Graphics
{
	using Common;
	using Quality;

    /// <summary>
    /// All state is static, so every method works on one shared set of buffers. The handle passed
    /// to the callbacks is also used directly as the index into _decalsData and _decalsBuffer.
    /// </summary>
    public class DecalManager : GraphicsObjectManager<DecalManager, DecalData, DrasarioDecal>
    {
        /// <summary>
        /// Property IDs are resolved once. The first four are bound as global buffers, and the rest
        /// are parameters of the PreSortDecals compute kernel.
        /// </summary>
        private static class Uniforms
        {
            public static readonly int GlobalDecalsProperty = Shader.PropertyToID("drasario_GlobalDecals");
            public static readonly int GlobalDecalIDsProperty = Shader.PropertyToID("drasario_GlobalDecalIDs");
            public static readonly int GlobalDecalCountProperty = Shader.PropertyToID("drasario_GlobalDecalCount");
            public static readonly int GlobalDecalSortIndirectionIDsProperty = Shader.PropertyToID("drasario_GlobalDecalSortIndirectionIDs");
            
            // Compute shader
            public static readonly int MaximumDecalCountProperty = Shader.PropertyToID("_MaximumDecalCount");
            public static readonly int DecalIDsProperty = Shader.PropertyToID("_DecalIDs");
            public static readonly int DecalWeightsProperty = Shader.PropertyToID("_DecalWeights");
            public static readonly int DecalCountProperty = Shader.PropertyToID("_DecalCount");
        }

        /// <summary>
        /// Describes where one channel's texture sits. scaleOffset packs the channel offset in xy
        /// and the tiling in zw, viewport holds the UVs returned by DecalTextures, and maxMip is
        /// filled by RegisterTexture.
        /// </summary>
        private struct TextureData
        {
            public Vector4 scaleOffset;
            public Vector4 viewport;
            public int maxMip;
        }

        /// <summary>
        /// CPU copy of one element of _decalsBuffer, indexed by decal handle. The whole array is
        /// copied to the GPU as raw bytes, so field order and sizes define the element layout.
        /// </summary>
        private struct DecalGPUData
        {
            public Vector3 min; public Vector3 max; public Matrix4x4 worldToLocalMatrix;
            public TextureData opacity; public TextureData baseColor; public TextureData mrao; public TextureData normalMap;
            public uint flags; // Used | FadeBorders | FadeNotFacing | Registered
            public uint renderQueue;
            public float fadeBordersPower;
            public float fadeNotFacingPower; public float fadeNotFacingOffset;
            public float baseColorOpacity; public float mraoOpacity; public float normalOpacity;

            public static ref TextureData GetTextureData(ref DecalGPUData data, int channelId)
            {
                switch (channelId)
                {
                    // Any channel other than BaseColor, MRAO and NormalMap falls back to the opacity texture.
                    default: return ref data.opacity;
                    case (int)DecalMaterialData.ChannelType.BaseColor: return ref data.baseColor;
                    case (int)DecalMaterialData.ChannelType.MRAO: return ref data.mrao;
                    case (int)DecalMaterialData.ChannelType.NormalMap: return ref data.normalMap;
                }
            }

            /// <summary>
            /// Byte size of the struct, used as the element stride when _decalsBuffer is created in
            /// OnCreate and OnResize.
            /// </summary>
            public static readonly int Stride = UnsafeUtility.SizeOf<DecalGPUData>();
        }

        /// <summary>
        /// Records that a streamed texture finished loading. UpdateStreamedDecals matches it
        /// against waiting decals by channel and hash.
        /// </summary>
        private struct LoadedTexture
        {
            public Hash128 hash;
            public int channel; // In (0, 3)
        }

        /// <summary>
        /// Bit values for DecalGPUData.flags. OnRegister sets only Registered, UpdateDecal adds
        /// Used and toggles the two fade bits, and OnUnregister clears everything to 0.
        /// </summary>
        private static readonly uint _FlagUsed = 1;
        private static readonly uint _FlagFadeBorders = 2;
        private static readonly uint _FlagFadeNotFacing = 4;
        private static readonly uint _FlagRegistered = 8;
        
        private static readonly string _PreSortDecalsKernelName = "PreSortDecals";
        
        /// <summary>
        /// A single zero uint, written into _decalCountBuffer to reset the decal count to zero.
        /// </summary>
        private static readonly uint[] _EmptyBuffer = new uint[1];
        /// <summary>
        /// Number of frames a decal mesh stays hidden in Cull after its renderer frame index
        /// changes.
        /// </summary>
        private static readonly int _BufferingFramesCount = 3;
        
        private static bool _modified = false; // Tells whether the manager has been modified in the OnX functions (to make refreshing more efficient)

        /// <summary>
        /// Indexed by handle. Its length is the manager's capacity, not the number of live decals.
        /// </summary>
        private static DecalGPUData[] _decalsData = null;
        private static GraphicsBuffer _decalsBuffer = null;

        private static DecalQuality _quality = null;
        private static DecalTextures _textures = null;
        private static DecalRenderer _renderer = null;

        private static CommandBuffer _commandBuffer = null;
        private static ComputeKernel _preSortDecalsKernel = new ComputeKernel();
        private static GraphicsBuffer _decalIDs = null; // Handles of decals (sorted in PreSortDecals kernel)
        private static GraphicsBuffer _decalWeights = null; // Sorting keys
        private static GraphicsBuffer _decalCountBuffer = null;
        private static GraphicsBuffer _indirectionBuffer = null; // Cache between 'Sort' and 'PreSortDecals' passes
        private static GraphicsBuffer _tmpIndirectionBuffer = null;
        private static GraphicsBuffer _scratchBuffer = null;
        private static GPURadixSort _sortDecals = new GPURadixSort();

        /// <summary>
        /// Sparse list of handles waiting for streamed textures. Free slots hold
        /// GraphicsObjectHandle.Invalid, and _loadingDecalsCount counts the used slots, so scans
        /// can stop after that many valid entries.
        /// </summary>
        private static int[] _loadingDecals = null;
        private static int _loadingDecalsCount = 0; // Number of decals waiting for a streamed texture
        /// <summary>
        /// Filled by NotifyAsyncTextureLoaded and emptied by UpdateStreamedDecals. It is sized to
        /// capacity times channel count.
        /// </summary>
        private static LoadedTexture[] _loadedTextures = null;
        private static int _loadedTexturesCount = 0; // Number of decal textures that have been streamed since the last update

        private static DrasarioSRPProfileMarker _markerCull = null;
        private static DrasarioSRPProfileMarker _markerUpdate = null;

        public static int LoadingDecalsCount
        {
            get
            {
                CheckInitialized();
                return _loadingDecalsCount;
            }
        }

        public static int LoadedTexturesCount
        {
            get
            {
                CheckInitialized();
                return _loadedTexturesCount;
            }
        }

        public static int TextureChannelCount
        {
            get
            {
                CheckInitialized();
                return (int)DecalMaterialData.ChannelType.Count;
            }
        }

        /// <summary>
        /// Largest per-channel resolution across all channels of the current quality settings.
        /// </summary>
        public static int TextureMaxResolution
        {
            get
            {
                CheckInitialized();
                int maxResolution = 0;
                for (int c = 0, count = TextureChannelCount; c < count; ++c)
                    maxResolution = Mathf.Max(maxResolution, _quality.ChannelSettings[c].resolution);
                return maxResolution;
            }
        }

        public static ulong BufferSize
        {
            get
            {
                CheckInitialized();
                return GraphicsHelper.GetGraphicsBufferSize(_decalsBuffer);
            }
        }

        /// <summary>
        /// Capacity of the CPU array, which matches the element count of _decalsBuffer.
        /// </summary>
        public static int BufferCount
        {
            get
            {
                CheckInitialized();
                return _decalsData.Length;
            }
        }

        /// <summary>
        /// Walks every decal but only touches those that use this material. A texture change goes
        /// through Refresh. A value-only change copies the material values into the decal's own
        /// materialData and rewrites its GPU record through UpdateDecal.
        /// </summary>
        public static void OnModifyMaterial(DrasarioDecalMaterial material, bool textureChanged)
        {
            CheckInitialized();
            for (int i = 0, count = Count; i < count; ++i)
            {
                var handle = GetHandle(i);
                if (Get(handle).material == material)
                {
                    if (textureChanged)
                    {
                        // Refresh decal for its textures
                        Refresh(handle);
                    }
                    else
                    {
                        ref var decal = ref Get(handle);
                        decal.materialData.CopyValuesFrom(ref decal.material.Data);
                        UpdateDecal(handle);
                    }
                }
            }
        }

        /// <summary>
        /// Only queues the event; affected decals are updated on the next Update through
        /// UpdateStreamedDecals. The queue holds one entry per channel of every decal slot.
        /// </summary>
        public static void NotifyAsyncTextureLoaded(Hash128 hash, int channelId)
        {
            _loadedTextures[_loadedTexturesCount++] = new DecalManager.LoadedTexture { hash = hash, channel = channelId };
        }

        /// <summary>
        /// Sets forceRenderingOff on each decal mesh renderer instead of skipping draws, so the
        /// decision persists until the next Cull. Decals still waiting for textures have meshId -1
        /// and are skipped. Returns early when the renderer was never created because quality is
        /// disabled.
        /// </summary>
        public static void Cull(Camera camera, CommandBuffer cmdBuffer)
		{
            if (_renderer == null)
                return;
            
			DrasarioSRPProfileMarker.Begin(ref _markerCull, cmdBuffer);

            float cullingRatio = _quality.CullingRatio;
			Vector3 cameraPosition = camera.transform.position;
			float cameraFovY = camera.fieldOfView;

			for (int c = 0, count = Count; c < count; ++c)
			{
				ref DecalData decal = ref GetAt(c);

				int meshId = decal.meshId;
				if (meshId == -1)
					continue;

				Renderer renderer = _renderer.GetRenderer(meshId);
				Vector3 center = renderer.bounds.center;
				Vector3 size = renderer.bounds.size;
				float radius = Mathf.Max(size.x, Mathf.Max(size.y, size.z)) * 1.2f; // Bounds isn't accurate at all

				int frameIndex = _renderer.GetFrameIndex(meshId);
                // Hides a mesh for _BufferingFramesCount frames after its update. With frameIndex
                // 100, rendered frame 102 passes the test (102 < 103) and stays hidden, while
                // frame 103 renders it again.
                bool recentlyUpdated = DrasarioRenderPipeline.RenderedFrameIndex < (frameIndex + _BufferingFramesCount);
				// A decal is also hidden when its on-screen ratio, computed from a sphere of the
				// enlarged radius, falls below the quality's CullingRatio.
				renderer.forceRenderingOff = recentlyUpdated || GraphicsHelper.GetViewportRatio(cameraPosition, cameraFovY, center, radius) < cullingRatio;
			}

            DrasarioSRPProfileMarker.End(ref _markerCull, cmdBuffer);
        }

        /// <summary>
        /// Reloads the quality settings. If decals were turned off while textures exist, the
        /// manager goes through Recreate. If the manager was created while disabled (_decalsBuffer
        /// null), or the texture set reports a change, every decal is refreshed.
        /// </summary>
        public static void OnQualityChanged()
        {
            CheckInitialized();
            _quality = GraphicsQuality.GetQuality<DecalQuality>(null, true);
            if (_quality == null || !_quality.Enabled)
            {
                if (_textures != null)
                    Recreate();
                return;
            }

            if (_decalsBuffer == null || _textures.OnQualityChanged(_quality))
				Refresh();
        }

		/// <summary>
		/// Applies streamed texture arrivals, uploads textures and decal data, and updates meshes.
		/// All of it is recorded into _commandBuffer and submitted on the given context.
		/// </summary>
		public static void Update(ScriptableRenderContext context)
		{
            CheckInitialized();
            // With decals disabled, only a zero count is published so shaders see no decals. The
            // command buffer is then submitted and cleared immediately.
            if (_quality == null || !_quality.Enabled)
            {
                _commandBuffer.SetBufferData(_decalCountBuffer, _EmptyBuffer);
                _commandBuffer.SetGlobalBuffer(Uniforms.GlobalDecalCountProperty, _decalCountBuffer);
                context.ExecuteCommandBuffer(_commandBuffer);
                context.Submit();
                _commandBuffer.Clear();
                return;
            }

			GraphicsModuleDebugger<DecalDebugger>.IsEnabled();

            // Runs before the uploads so that decals finishing their load this frame are included
            // in this frame's upload. Those decals reach UpdateDecal without the Used flag, which
            // sets _modified.
            UpdateStreamedDecals();

            DrasarioSRPProfileMarker.BeginSafe(ref _markerUpdate, _commandBuffer);
            _textures.UploadIfRequired(_commandBuffer);
            UploadIfRequired();
            _renderer.Update();
            DrasarioSRPProfileMarker.EndSafe(ref _markerUpdate, _commandBuffer);
            // Skips submission when nothing was recorded.
            if (_commandBuffer.sizeInBytes > 0)
            {
                context.ExecuteCommandBuffer(_commandBuffer);
                context.Submit();
                _commandBuffer.Clear();
            }
        }

        /// <summary>
        /// First binds the zero-count buffer to every global decal slot, so these globals are bound
        /// even when quality is disabled and the early return below leaves the rest uncreated.
        /// Later calls test _textures, _decalsBuffer or _renderer for null to detect that disabled
        /// state.
        /// </summary>
        protected override void OnCreate(int size)
        {
            _decalCountBuffer = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments, 1, sizeof(uint));
            _decalCountBuffer.SetData(_EmptyBuffer);
            _decalCountBuffer.name = "_decalCountBuffer";
            Shader.SetGlobalBuffer(Uniforms.GlobalDecalCountProperty, _decalCountBuffer);
            Shader.SetGlobalBuffer(Uniforms.GlobalDecalsProperty, _decalCountBuffer);
            Shader.SetGlobalBuffer(Uniforms.GlobalDecalIDsProperty, _decalCountBuffer);
            Shader.SetGlobalBuffer(Uniforms.GlobalDecalSortIndirectionIDsProperty, _decalCountBuffer);

            // Let's bind the empty textures
            DecalTextures.BindEmptyResources();

            _commandBuffer = new CommandBuffer() { name = "Decal Manager" };

            _quality = GraphicsQuality.GetQuality<DecalQuality>(null, false);
            if (_quality == null || !_quality.Enabled)
                return;

            _textures = new DecalTextures();
            _textures.Create(_quality, _commandBuffer);

            // Every per-decal array and GPU buffer is sized to the manager capacity, so any handle
            // indexes within them.
            _decalsData = new DecalGPUData[size];
            _decalsBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, size, DecalGPUData.Stride);
            _decalsBuffer.name = "_decalsBuffer";

            _loadingDecals = new int[size];
            _loadingDecalsCount = 0;
            // Room for one notification per channel of every decal.
            _loadedTextures = new DecalManager.LoadedTexture[size * (int)DecalMaterialData.ChannelType.Count];
            _loadedTexturesCount = 0;

            // Marks all slots free so RegisterLoadingStreamedDecal can use them.
            for (int i = 0; i < size; ++i)
                _loadingDecals[i] = GraphicsObjectHandle.Invalid;

            _renderer = new DecalRenderer();
            _renderer.Create();

            _preSortDecalsKernel = ComputeKernel.TryCreate(_quality.DecalManagerShader, _PreSortDecalsKernelName);
            _decalIDs = new GraphicsBuffer(GraphicsBuffer.Target.Structured, size, sizeof(uint));
            _decalIDs.name = "_decalIDs";
            _decalWeights = new GraphicsBuffer(GraphicsBuffer.Target.Structured, size, sizeof(uint));
            _decalWeights.name = "_decalWeights";
            // The sort reads its entry count from a counter buffer when dispatched
            // (DispatchIndirect) and is asked to output an indirection buffer.
            var sortDesc = new GPURadixSort.Description
            {
                shader = _quality.RadixSortShader,
                maxEntryCount = (uint)size,
                flags = GPURadixSort.Flags.DispatchIndirect | GPURadixSort.Flags.OutputIndirection,
            };
            _sortDecals = GPURadixSort.Create(sortDesc);
            _indirectionBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, size, sizeof(uint));
            _indirectionBuffer.name = "_indirectionBuffer";
            _tmpIndirectionBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, size, sizeof(uint));
            _tmpIndirectionBuffer.name = "_tmpIndirectionBuffer";
            _scratchBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, size, sizeof(uint));
            _scratchBuffer.name = "_scratchBuffer";

            // Executes any setup work that DecalTextures.Create recorded right away, through
            // UnityEngine.Graphics, since no render context is passed in here.
            if (_commandBuffer.sizeInBytes > 0)
            {
                UnityEngine.Graphics.ExecuteCommandBuffer(_commandBuffer);
                _commandBuffer.Clear();
            }

            DrasarioSRPProfileMarker.Create(ref _markerCull, DecalDebugger.MarkerDecalManagerCullName);
            DrasarioSRPProfileMarker.Create(ref _markerUpdate, DecalDebugger.MarkerManagerName);
        }

        /// <summary>
        /// _textures, _renderer and _commandBuffer are null-checked because a create with disabled
        /// quality never sets the first two.
        /// </summary>
        protected override void OnDestroy()
        {
            DrasarioSRPProfileMarker.Destroy(ref _markerCull);
            DrasarioSRPProfileMarker.Destroy(ref _markerUpdate);

            ComputeKernel.Dispose(ref _preSortDecalsKernel);
            GraphicsHelper.ReleaseGraphicsBuffer(ref _decalIDs);
            GraphicsHelper.ReleaseGraphicsBuffer(ref _decalWeights);
            GraphicsHelper.ReleaseGraphicsBuffer(ref _indirectionBuffer);
            GraphicsHelper.ReleaseGraphicsBuffer(ref _tmpIndirectionBuffer);
            GraphicsHelper.ReleaseGraphicsBuffer(ref _scratchBuffer);
            GPURadixSort.Dispose(ref _sortDecals);

            if (_textures != null)
            {
                _textures.Destroy();
                _textures = null;
            }

            _decalsData = null;
            GraphicsHelper.ReleaseGraphicsBuffer(ref _decalsBuffer);
            GraphicsHelper.ReleaseGraphicsBuffer(ref _decalCountBuffer);

            _loadingDecals = null;
            _loadingDecalsCount = 0;
            _loadedTextures = null;
            _loadedTexturesCount = 0;

            if (_renderer != null)
            {
                _renderer.Destroy();
                _renderer = null;
            }

            if (_commandBuffer != null)
            {
                _commandBuffer.Dispose();
                _commandBuffer = null;
            }
        }

        /// <summary>
        /// Does nothing when quality is disabled. Otherwise ResizeArray carries the CPU arrays
        /// over, while every GPU buffer and the radix sorter are rebuilt empty at the new size.
        /// _modified is set so the next Update does a full upload and re-sort.
        /// </summary>
        protected override void OnResize(int size)
        {
            if (_textures == null)
                return;

            ResizeArray(ref _decalsData, size);

            _decalsBuffer.Dispose();
            _decalsBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, size, DecalGPUData.Stride);
            _decalsBuffer.name = "_decalsBuffer";

            int oldLoadingDecalCount = _loadingDecals.Length;
            ResizeArray(ref _loadingDecals, size);
            // New slots must hold Invalid so RegisterLoadingStreamedDecal sees them as free.
            for (int i = oldLoadingDecalCount; i < size; ++i)
                _loadingDecals[i] = GraphicsObjectHandle.Invalid;

            ResizeArray(ref _loadedTextures, size * (int)DecalMaterialData.ChannelType.Count);

            _decalIDs.Dispose();
            _decalIDs = new GraphicsBuffer(GraphicsBuffer.Target.Structured, size, sizeof(uint));
            _decalIDs.name = "_decalIDs";
            _decalWeights.Dispose();
            _decalWeights = new GraphicsBuffer(GraphicsBuffer.Target.Structured, size, sizeof(uint));
            _decalWeights.name = "_decalWeights";
            GPURadixSort.Dispose(ref _sortDecals);
            var sortDesc = new GPURadixSort.Description
            {
                shader = _quality.RadixSortShader,
                maxEntryCount = (uint)size,
                flags = GPURadixSort.Flags.DispatchIndirect | GPURadixSort.Flags.OutputIndirection,
            };
            _sortDecals = GPURadixSort.Create(sortDesc);
            _indirectionBuffer.Dispose();
            _indirectionBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, size, sizeof(uint));
            _indirectionBuffer.name = "_indirectionBuffer";
            _tmpIndirectionBuffer.Dispose();
            _tmpIndirectionBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, size, sizeof(uint));
            _tmpIndirectionBuffer.name = "_tmpIndirectionBuffer";
            _scratchBuffer.Dispose();
            _scratchBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, size, sizeof(uint));
            _scratchBuffer.name = "_scratchBuffer";

            _modified = true;
        }

        /// <summary>
        /// Builds a decal's GPU record: it picks the material data, registers one texture per
        /// channel, and then either attaches a mesh at once or parks the decal until its streamed
        /// textures arrive. Skipped when quality is disabled.
        /// </summary>
        protected override void OnRegister(int handle)
        {
            if (_quality == null || _decalsBuffer == null)
                return;

            ref var decal = ref Get(handle);

            // A live material wins. Without one, streamed material data already on the decal is
            // kept; otherwise the defaults are used.
            if ((bool)decal.material)
                decal.materialData = decal.material.Data;
            else if (!decal.materialData.IsStreamed())
                decal.materialData = DecalMaterialData.Default;

            ref var gpu = ref _decalsData[handle];

            uint loadingTextures = 0;
            for (int c = 0, count = (int)DecalMaterialData.ChannelType.Count; c < count; ++c)
            {
                ref var textureData = ref DecalGPUData.GetTextureData(ref gpu, c);
                ref var channel = ref DecalMaterialData.GetChannel(ref decal.materialData, c);

                Vector4 viewport;
                bool isStreamed;
                // A slot of -1 means this channel has no texture. Its viewport is then zeroed, and
                // the -1 is stored for later UpdateDecal and UnregisterTexture calls.
                int slotId = _textures.RegisterTexture(c, channel.texture, ref channel.asyncTextureInfo, out isStreamed, out viewport, out textureData.maxMip);
                if (slotId != -1)
                {
                    Vector2 tiling = channel.tiling;
                    Vector2 offset = channel.offset;
                    textureData.scaleOffset = new Vector4(offset.x, offset.y, tiling.x, tiling.y);

                    textureData.viewport = viewport;

                    // Each streamed channel sets bit c. For example, streamed channels 0 and 2
                    // give the mask 0b101.
                    if (isStreamed)
                        loadingTextures |= (1U << c);
                }
                else
                {
                    textureData.viewport = Vector4.zero;
                }

                channel.slotId = slotId;
            }

            // Assigning instead of OR-ing clears Used. The next UpdateDecal therefore treats this
            // decal as new, sets Used and forces a full upload and re-sort.
            gpu.flags = _FlagRegistered;

            // meshId -1 makes Cull skip this decal and marks it meshless until
            // UpdateStreamedDecals acquires a mesh.
            decal.loadingTextures = loadingTextures;
            if (loadingTextures > 0)
            {
                // Waiting for some textures to load
                decal.meshId = -1;
                RegisterLoadingStreamedDecal(handle);
            }
            else
            {
                decal.meshId = _renderer.AcquireMesh(handle, _quality);
                UpdateDecal(handle);
            }
        }

        /// <summary>
        /// Reverses OnRegister. It releases the mesh and drops the handle from the loading list if
        /// it was still waiting. It then zeroes the flags so the GPU record reads as unused and
        /// frees each channel's texture slot. _modified makes the next Update upload the cleared
        /// record and re-sort.
        /// </summary>
        protected override void OnUnregister(int handle)
        {
            if (_renderer == null)
                return;

            ref var decal = ref Get(handle);

            _renderer.ReleaseMesh(decal.meshId);

            if (decal.loadingTextures > 0)
                UnregisterLoadingStreamedDecal(handle);

            ref var gpu = ref _decalsData[handle];
            gpu.flags = 0;

            for (int c = 0, count = (int)DecalMaterialData.ChannelType.Count; c < count; ++c)
            {
                ref var channel = ref DecalMaterialData.GetChannel(ref decal.materialData, c);
                _textures.UnregisterTexture(c, channel.slotId);
            }

            _modified = true;
        }

        protected override void OnTransform(int handle)
        {
            if (_renderer != null)
                UpdateDecal(handle);
        }

        /// <summary>
        /// The three restored fields are state owned by the manager. They are copied back from
        /// previousState so texture slots, mesh and loading bits survive the modification. A
        /// changed material goes through Refresh; otherwise only the GPU record is rewritten.
        /// </summary>
        protected override void OnModify(int handle, ref DecalData previousState)
        {
            if (_renderer == null)
                return;

            ref var decal = ref Get(handle);
            bool hasMaterialChanged = decal.material != previousState.material;
            decal.materialData = previousState.materialData;
            decal.meshId= previousState.meshId;
            decal.loadingTextures = previousState.loadingTextures;

            if (hasMaterialChanged)
            {
                Refresh(handle);
                return;
            }

            UpdateDecal(handle);
        }

        /// <summary>
        /// For each queued texture, clears its channel bit on every waiting decal whose channel
        /// hash matches. A decal whose mask reaches zero leaves the list, gets a mesh and is
        /// written by UpdateDecal. Example: mask 0b101 and a matching channel-2 texture leave
        /// 0b001, so the decal keeps waiting for channel 0.
        /// </summary>
        private static void UpdateStreamedDecals()
        {
            for (int c = 0; c < _loadedTexturesCount; ++c)
            {
                var loadedTexture = _loadedTextures[c];
                uint bitMask = 1u << loadedTexture.channel;

                for (int i = 0, count = _loadingDecalsCount; count > 0; ++i)
                {
                    var handle = _loadingDecals[i];
                    if (handle == GraphicsObjectHandle.Invalid)
                        continue;
                    ref var decal = ref Get(handle);
                    --count; // No need to iterate on decals that haven't been set yet

                    if ((decal.loadingTextures & bitMask) > 0
                        && DecalMaterialData.GetChannel(ref decal.materialData, loadedTexture.channel).asyncTextureInfo.hash == loadedTexture.hash)
                    {
                        decal.loadingTextures &= ~bitMask;
                        if (decal.loadingTextures == 0)
                        {
                            // All textures have been loaded, register mesh and update
                            _loadingDecals[i] = GraphicsObjectHandle.Invalid;
                            --_loadingDecalsCount;
                            decal.meshId = _renderer.AcquireMesh(handle, _quality);
                            UpdateDecal(handle);
                        }
                    }
                }
            }
            // Every queued notice has now been applied, so the queue is emptied. A notice that
            // matched no waiting decal is simply dropped.
            _loadedTexturesCount = 0;
        }

        /// <summary>
        /// Takes the first free slot. The array has one slot per capacity entry, so a free slot is
        /// expected as long as each handle waits at most once.
        /// </summary>
        private static void RegisterLoadingStreamedDecal(int handle)
        {
            for (int i = 0, count = _loadingDecals.Length; i < count; ++i)
            {
                if (_loadingDecals[i] == GraphicsObjectHandle.Invalid)
                {
                    _loadingDecals[i] = handle;
                    ++_loadingDecalsCount;
                    return;
                }
            }

            IDrasarioLogger.LogError<GraphicsLogTag>("DecalManager", "This should not happen");
        }
        

        /// <summary>
        /// Scans only as many valid entries as _loadingDecalsCount, and logs an error if the handle
        /// isn't found.
        /// </summary>
        private static void UnregisterLoadingStreamedDecal(int handle)
        {
            for (int i = 0, count = _loadingDecalsCount; count > 0; ++i)
            {
                var value = _loadingDecals[i];
                if (value == GraphicsObjectHandle.Invalid)
                    continue;
                if (handle == value)
                {
                    _loadingDecals[i] = GraphicsObjectHandle.Invalid;
                    --_loadingDecalsCount;
                    return;
                }
                --count;
            }

            IDrasarioLogger.LogError<GraphicsLogTag>("Decal Manager", "This should not happen");
        }

        /// <summary>
        /// Does nothing unless _modified was set. Otherwise it uploads the whole _decalsData array
        /// and dispatches PreSortDecals with the IDs, weights and count buffers bound. It then
        /// radix-sorts the weights using that count and binds IDs, count and the sort's indirection
        /// result as globals. Returns whether any work was recorded.
        /// </summary>
        private static bool UploadIfRequired()
        {
            if (!_modified)
                return false;

            _modified = false;
            _commandBuffer.BeginSample("DecalManager.Refresh");

            _commandBuffer.BeginSample("Upload");
            _commandBuffer.SetBufferData(_decalsBuffer, _decalsData);
            _commandBuffer.SetGlobalBuffer(Uniforms.GlobalDecalsProperty, _decalsBuffer);
            _commandBuffer.EndSample("Upload");

            _commandBuffer.BeginSample("PreSort");
            _commandBuffer.SetComputeIntParam(_quality.DecalManagerShader, Uniforms.MaximumDecalCountProperty, _decalsData.Length);
            _preSortDecalsKernel.SetComputeBufferParam(_commandBuffer, Uniforms.DecalIDsProperty, _decalIDs);
            _preSortDecalsKernel.SetComputeBufferParam(_commandBuffer, Uniforms.DecalWeightsProperty, _decalWeights);
            // The count is reset to zero before the kernel runs, because the kernel and the sort
            // both use this buffer as the decal counter.
            _commandBuffer.SetBufferData(_decalCountBuffer, _EmptyBuffer, 0, 0, _EmptyBuffer.Length);
            _preSortDecalsKernel.SetComputeBufferParam(_commandBuffer, Uniforms.DecalCountProperty, _decalCountBuffer);
            // The thread-group count comes from capacity. For example, 1000 slots give (1000/32 +
            // 1)/8 + 1 = (31 + 1)/8 + 1 = 5 groups.
            _preSortDecalsKernel.Dispatch(_commandBuffer, (_decalsData.Length / 32 + 1) / 8 + 1, 1, 1);
            _commandBuffer.EndSample("PreSort");

            _commandBuffer.BeginSample("Sort");
            var sortParams = new GPURadixSort.ComputeParameters
            {
                counterBuffer = _decalCountBuffer,
                counterBufferIndex = 0,
                indirectionBuffer = _indirectionBuffer,
                tmpIndirectionBuffer = _tmpIndirectionBuffer,
                dstBuffer = _scratchBuffer,
                srcBuffer = _decalWeights,
                mask = uint.MaxValue,
            };
            // A mask of uint.MaxValue sorts on all 32 key bits. The indirection buffer in the
            // result, not _scratchBuffer, is what gets published below.
            var sortResult = GPURadixSort.Execute(_sortDecals, sortParams, _commandBuffer);
            _commandBuffer.EndSample("Sort");

            _commandBuffer.SetGlobalBuffer(Uniforms.GlobalDecalIDsProperty, _decalIDs);
            _commandBuffer.SetGlobalBuffer(Uniforms.GlobalDecalCountProperty, _decalCountBuffer);
            _commandBuffer.SetGlobalBuffer(Uniforms.GlobalDecalSortIndirectionIDsProperty, sortResult.resultIndirectionBuffer);
            
            _commandBuffer.EndSample("DecalManager.Refresh");

            return true;
        }

        /// <summary>
        /// Rewrites one decal's GPU record from its transform and material data. That covers the
        /// world AABB, the world-to-box matrix, opacities, texture viewports and fade settings; the
        /// record is then pushed to the GPU and the mesh is updated.
        /// </summary>
        private static void UpdateDecal(int handle)
        {
            ref var decal = ref Get(handle);
            ref var gpu = ref _decalsData[handle];

            Matrix4x4 localToWorldMatrix = decal.localToWorldMatrix;
            OBBtoAABB(decal.offset, decal.size, localToWorldMatrix, out gpu.min, out gpu.max);
            // The inverse of localToWorld gives world-to-local, and the box matrix then maps the
            // decal box onto the unit cube.
            gpu.worldToLocalMatrix = ComputeWorldToLocalMatrixFromOBB(decal.offset, decal.size, localToWorldMatrix.inverse);

            gpu.baseColorOpacity = decal.materialData.baseColorOpacity;
            gpu.mraoOpacity = decal.materialData.mraoOpacity;
            gpu.normalOpacity = decal.materialData.normalOpacity;

            for (int c = 0; c < (int)DecalMaterialData.ChannelType.Count; ++c)
            {
                ref var channel = ref DecalMaterialData.GetChannel(ref decal.materialData, c);
                ref var textureData = ref DecalGPUData.GetTextureData(ref gpu, c);

                var viewport = _textures.GetViewportUVs(c, channel.slotId);
                Vector2 tiling = channel.tiling;
                Vector2 offset = channel.offset;
                textureData.scaleOffset = new Vector4(offset.x, offset.y, tiling.x, tiling.y);
                textureData.viewport = viewport;
            }

            EnableDecalFlag(ref gpu, _FlagFadeBorders, decal.fadeBorders);
            gpu.fadeBordersPower = decal.fadeBordersPower;
            EnableDecalFlag(ref gpu, _FlagFadeNotFacing, decal.fadeNotFacing);
            gpu.fadeNotFacingPower = decal.fadeNotFacingPower;
            gpu.fadeNotFacingOffset = decal.fadeNotFacingOffset;

            if (!IsDecalFlagEnabled(ref gpu, _FlagUsed) || gpu.renderQueue != decal.renderQueue)
            {
                // That case happens only when the decal isn't registered (because of texture streaming), or with RenderQueue modification.
                // Note that we set _modified to true so that sorted data is recomputed
                EnableDecalFlag(ref gpu, _FlagUsed, true);
                gpu.renderQueue = (uint)decal.renderQueue;
                _modified = true;
            }
            else if (!_modified) // Doesn't really do anything if _modified is on since we're uploading everything
            {
                // Writes only this element, directly to the buffer rather than through the command
                // buffer, when no full upload is pending.
                _decalsBuffer.SetData(_decalsData, handle, handle, 1);
            }

            // Passes the same matrix and render queue as the GPU record, so the mesh agrees with
            // the data in _decalsBuffer.
            _renderer.UpdateMesh(decal.meshId, gpu.worldToLocalMatrix, (int)gpu.renderQueue);
        }

		/// <summary>
		/// Copies the old array's bytes into a new array of the given size. Elements past the old
		/// length start zeroed.
		/// </summary>
		static unsafe void ResizeArray<T>(ref T[] array, int size) where T : unmanaged
		{
			int count = array.Length;
			var result = new T[size];
			fixed (T* dst = result)
			fixed (T* src = array)
				UnsafeUtility.MemCpy(dst, src, count * UnsafeUtility.SizeOf<T>());
			array = result;
		}

        static bool IsDecalFlagEnabled(ref DecalGPUData data, uint flag)
		{
			return (data.flags & flag) != 0;
		}

        /// <summary>
        /// Sets or clears the given flag bits in place, depending on enabled.
        /// </summary>
        static void EnableDecalFlag(ref DecalGPUData data, uint flag, bool enabled)
        {
            if (enabled)
                data.flags |= flag;
            else
                data.flags &= ~flag;
        }

        /// <summary>
        /// Applies the box-to-unit-cube matrix after the world-to-local transform, so world points
        /// are first brought into the decal's local space.
        /// </summary>
        private static Matrix4x4 ComputeWorldToLocalMatrixFromOBB(Vector3 center, Vector3 size, Matrix4x4 worldToLocal)
        {
            return ComputeWorldToLocalMatrixFromAABB(center, size) * worldToLocal;
        }

        /// <summary>
        /// Builds a scale-and-translate matrix that maps the box from center - size/2 to center +
        /// size/2 onto [0,1] on each axis. Example: center 0 and size (2,4,2) give scale
        /// (0.5,0.25,0.5) and translation (0.5,0.5,0.5), so x = -1 maps to 0 and x = 1 maps to 1.
        /// </summary>
        private static Matrix4x4 ComputeWorldToLocalMatrixFromAABB(Vector3 center, Vector3 size)
        {
            var scale = new Vector3(1.0f / size.x, 1.0f / size.y, 1.0f / size.z);
            var offset = center - size * 0.5f;
            var i = Vector3.right * scale.x;
            var j = Vector3.up * scale.y;
            var k = Vector3.forward * scale.z;

            float ox = -Vector3.Dot(i, offset);
            float oy = -Vector3.Dot(j, offset);
            float oz = -Vector3.Dot(k, offset);

            var v = new Vector4(ox, oy, oz, 1.0f);

            var m = Matrix4x4.zero;
            // The columns hold the rows of the scaled basis. Because i, j and k are axis-aligned,
            // this works out to a diagonal scale.
            m.SetColumn(0, new Vector4(i.x, j.x, k.x, 0.0f));
            m.SetColumn(1, new Vector4(i.y, j.y, k.y, 0.0f));
            m.SetColumn(2, new Vector4(i.z, j.z, k.z, 0.0f));
            m.SetColumn(3, v);
            return m;
        }

        /// <summary>
        /// Turns the local box into its min and max corners, then into a world-space AABB.
        /// </summary>
        private static void OBBtoAABB(Vector3 center, Vector3 size, Matrix4x4 localToWorld, out Vector3 min, out Vector3 max)
        {
            min = center - size * 0.5f;
            max = center + size * 0.5f;
            OBBtoAABB(ref min, ref max, localToWorld);
        }

        /// <summary>
        /// For each matrix entry, the smaller of the two products is added to min and the larger to
        /// max, which gives the tight AABB of the transformed box. Example: translation (5,0,0), x
        /// scale -1 and a box from -1 to 1 give products 1 and -1 on x, so x spans 4 to 6.
        /// </summary>
        private static void OBBtoAABB(ref Vector3 min, ref Vector3 max, Matrix4x4 localToWorld)
        {
            // Accumulates the transformed extents of each local axis around the translation
            Vector3 t_a = min, t_b = max;
            min = max = localToWorld.GetPosition();
            float a, b;

            for (int i = 0; i < 3; ++i)
            {
                for (int j = 0; j < 3; ++j)
                {
                    a = localToWorld[j, i] * t_a[i];
                    b = localToWorld[j, i] * t_b[i];
                    if (a < b)
                    {
                        min[j] += a;
                        max[j] += b;
                    }
                    else
                    {
                        min[j] += b;
                        max[j] += a;
                    }
                }
            }
        }
    }
}
