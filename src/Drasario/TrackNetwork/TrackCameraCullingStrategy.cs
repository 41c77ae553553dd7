/*
 * Hides and shows the track's renderers around each camera render by toggling
 * Renderer.forceRenderingOff. OnEnable looks up the track's visibility source and, only if one
 * exists, sets up pooled renderer lists keyed by root mesh index, landscape-area renderer lists
 * keyed by block index, and subscriptions to render-pipeline and block install events. At the
 * start of a render, a game camera with culling on gets hidden root meshes and billboards put into
 * a disable set and visible landscape blocks put into an enable set, while any other camera gets
 * all landscape renderers enabled. At the end of the render these changes are undone, so root
 * meshes return to shown and enable-set renderers return to hidden. A reflection render is handled
 * once across six faces.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.RoadGraph;
using Drasario.TrackCommon;
using Drasario.Graphics;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.TrackNetwork
{
    /// <summary>
    /// A strategy that cuts out the track's renderers not visible from the game camera.
    /// Reflection camera has its own projection and therefore culling will be represented as a bit weird.
    /// In case of reflection camera, we consider views via all 6 faces and then will render anything.
    /// 
    /// This culling uses TrackVisibilityGraph as a source providing visibility for both game camera and reflection camera.
    /// </summary>
    public class TrackCameraCullingStrategy
    {
        /// <summary>
        /// Turning this off sends game cameras down the non-culling path, which shows every
        /// landscape renderer and hides nothing.
        /// </summary>
        public bool CullingEnabled { get { return _cullingEnabled; } set { _cullingEnabled = value; } }
        private bool _cullingEnabled = true;

        // An estimate of renderers in a block. Less number of renderers will require extra allocation, more number will require additional clearing (memset), so let's make a little bigger estimate 
        private const int MaxEstimatedRendererListSize = 200;

        /// <summary>
        /// The code treats a reflection render as six consecutive begin/end pairs: the sets are
        /// built only at face 0's begin and undone only after the sixth end.
        /// </summary>
        private const int ReflectionFaceCount = 6;
        private const int FirstReflectionFace = 0;
        private readonly Track _track;
        private ICameraVisibilitySource _visibility;
        /// <summary>
        /// Supplies the renderer lists held in _rootMeshRenderers and _additionalBlockRenderers and
        /// takes them back on release.
        /// </summary>
        private ObjectPool<ResetableList<Renderer>> _renderersPool;
        /// <summary>
        /// Renderers under each root mesh, keyed by the root mesh index from BlocksMerger; blocks
        /// that map to the same index share one list.
        /// </summary>
        private Dictionary<int, ResetableList<Renderer>> _rootMeshRenderers;
        /// <summary>
        /// Landscape-area renderers keyed by block index, shown only for blocks the visibility
        /// source reports.
        /// </summary>
        private Dictionary<int, ResetableList<Renderer>> _additionalBlockRenderers;
        /// <summary>
        /// Every landscape-area renderer, shown as a whole for cameras that are not culled.
        /// </summary>
        private List<Renderer> _allAdditionalRenderers;
        /// <summary>
        /// Per-render working sets: begin applies _enabledRenderers first and _disabledRenderers
        /// second, so a renderer in both ends up hidden, and end reverses them.
        /// </summary>
        private HashSet<Renderer> _enabledRenderers;
        private HashSet<Renderer> _disabledRenderers;
        private HashSet<int> _additionalBlocks;
        private HashSet<int> _billboardBlocks;
        private BillboardTrackManager _billboardManager;
        /// <summary>
        /// Counts reflection faces ended since the last reset; it returns to zero after the sixth,
        /// and after any non-reflection camera's end.
        /// </summary>
        private int _processedReflectionFaces;

        public TrackCameraCullingStrategy(Track track)
        {
            _track = track;
        }

        public void OnEnable()
        {
            // Without a visibility source nothing is allocated or subscribed, and every other
            // handler returns at its null check.
            _visibility = _track.GetComponent(typeof(ICameraVisibilitySource)) as ICameraVisibilitySource;
            if (_visibility == null)
            {
                return;
            }
            _renderersPool = new ObjectPool<ResetableList<Renderer>>(MaxEstimatedRendererListSize);
            _renderersPool.Store(MaxEstimatedRendererListSize);
            _rootMeshRenderers = new Dictionary<int, ResetableList<Renderer>>();
            _additionalBlockRenderers = new Dictionary<int, ResetableList<Renderer>>();
            _allAdditionalRenderers = new List<Renderer>();
            _enabledRenderers = new HashSet<Renderer>();
            _disabledRenderers = new HashSet<Renderer>();
            _additionalBlocks = new HashSet<int>();
            _billboardBlocks = new HashSet<int>();
            _billboardManager = _track.GameObject.GetComponentNoAlloc<BillboardTrackManager>();
            // Removing before adding keeps a handler from being registered twice if OnEnable runs
            // again without OnDisable in between.
            RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
            RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
            RenderPipelineManager.endCameraRendering -= OnEndCameraRendering;
            RenderPipelineManager.endCameraRendering += OnEndCameraRendering;
            CurrentTrack.BlockPostInstallEvent -= OnBlockInstalled;
            CurrentTrack.BlockPostInstallEvent += OnBlockInstalled;
            CurrentTrack.BlockPreUninstallEvent -= OnBlockUninstalled;
            CurrentTrack.BlockPreUninstallEvent += OnBlockUninstalled;
            // Root meshes are gathered here for blocks already installed and later through
            // OnBlockInstalled; landscape areas are gathered only here, not in Refresh.
            GatherInstalledRootMeshRenderers();
            GatherLandscapeAreaRenderers();
        }

        public void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
            RenderPipelineManager.endCameraRendering -= OnEndCameraRendering;
            CurrentTrack.BlockPostInstallEvent -= OnBlockInstalled;
            CurrentTrack.BlockPreUninstallEvent -= OnBlockUninstalled;
            // Lists go back to the pool before the pool itself is cleared and dropped.
            ReleasePooledRenderers(_rootMeshRenderers);
            ReleasePooledRenderers(_additionalBlockRenderers);
            if (_renderersPool != null)
            {
                _renderersPool.Clear();
                _renderersPool = null;
            }
            _rootMeshRenderers = null;
            _additionalBlockRenderers = null;
            _allAdditionalRenderers = null;
            _enabledRenderers = null;
            _disabledRenderers = null;
            _billboardManager = null;
            _visibility = null;
        }

        public void Refresh()
        {
            if (_visibility == null)
            {
                return;
            }
            // Returns every root-mesh list to the pool and rebuilds them from the current block
            // list.
            GatherInstalledRootMeshRenderers();
        }

        public void OnBeginCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            if (_visibility == null)
            {
                return;
            }
            // For a reflection camera only face 0, with the counter still at zero, builds the
            // sets; faces 1 to 5 render with the state face 0 left.
            if (camera.cameraType == CameraType.Reflection && _processedReflectionFaces != FirstReflectionFace)
            {
                return;
            }
            using (new ProfilerMarker("TrackCameraCullingStrategy.OnBeginCameraRendering").Auto())
            {
                if (!camera.Is3DCamera())
                {
                    return;
                }
                // The sets are rebuilt for each render, and the end handler reads them to undo
                // exactly what this call changed.
                _enabledRenderers.Clear();
                _disabledRenderers.Clear();
                if (IsCullingCamera(camera))
                {
                    CullForCamera(camera);
                }
                else
                {
                    // Reflection cameras, and game cameras with culling off, see all landscape
                    // renderers.
                    _enabledRenderers.UnionWithNoAlloc(_allAdditionalRenderers); // always enable additional renderers
                }
                EnableRenderers(_enabledRenderers, true); // rendering candidates for Culling, Reflection, Shadows
                EnableRenderers(_disabledRenderers, false);
            }
        }

        public void OnEndCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            if (_visibility == null)
            {
                return;
            }
            // Worked count: face 0's end moves the counter to 1 and returns, and so on until face
            // 5's end moves it to 6, which falls through and resets it; a non-reflection camera
            // skips the increment and resets it directly.
            if (camera.cameraType == CameraType.Reflection && ++_processedReflectionFaces < ReflectionFaceCount)
            {
                return;
            }
            _processedReflectionFaces = FirstReflectionFace;
            using (new ProfilerMarker("TrackCameraCullingStrategy.OnEndCameraRendering").Auto())
            {
                if (!camera.Is3DCamera())
                {
                    return;
                }
                // Only the culling path fills _disabledRenderers, so only game cameras need them
                // shown again; with culling off the set is empty.
                if (IsGameCamera(camera))
                {
                    EnableRenderers(_disabledRenderers, true); // this means we disabled too much, let's enable some renderers back.
                }
                // Renderers shown at begin are hidden again, so landscape renderers stay visible
                // only while a camera that selected them renders.
                EnableRenderers(_enabledRenderers, false); // restore original state
            }
        }

        private void CullForCamera(Camera camera)
        {
            // If the source cannot prepare for this camera, both sets stay empty: nothing is
            // hidden and no landscape renderer is shown.
            if (!_visibility.PrepareCameraVisibility(camera))
            {
                return;
            }
            DisableHiddenRootMeshes();
            EnableAdditionalRenderers();
            CullBillboards();
        }

        private void DisableHiddenRootMeshes()
        {
            foreach (KeyValuePair<int, ResetableList<Renderer>> rootMeshAndRenderers in _rootMeshRenderers)
            {
                // All renderers gathered under a hidden root mesh are disabled together.
                if (!_visibility.IsRootMeshVisible(rootMeshAndRenderers.Key))
                {
                    _disabledRenderers.UnionWithNoAlloc(rootMeshAndRenderers.Value);
                }
            }
        }

        private void EnableAdditionalRenderers()
        {
            _additionalBlocks.Clear();
            // Reported block indices with no landscape list are skipped.
            _visibility.FillAdditionalRendererBlocks(_additionalBlocks);
            foreach (int additionalBlockIndex in _additionalBlocks)
            {
                if (_additionalBlockRenderers.TryGetValue(additionalBlockIndex, out ResetableList<Renderer> renderers))
                {
                    _enabledRenderers.UnionWithNoAlloc(renderers);
                }
            }
        }

        private void CullBillboards()
        {
            // With no BillboardTrackManager on the track, billboards are never culled.
            if (_billboardManager == null)
            {
                return;
            }
            _billboardBlocks.Clear();
            _visibility.FillBillboardVisibleBlocks(_billboardBlocks);
            DisableBillboards(_billboardBlocks);
        }

        private bool IsCullingCamera(Camera camera)
        {
            return _cullingEnabled && IsGameCamera(camera);
        }

        private static bool IsGameCamera(Camera camera)
        {
            return camera.cameraType == CameraType.Game;
        }

        private void OnBlockInstalled(int blockIndex)
        {
            GatherRootMeshRenderers(blockIndex);
        }

        private void OnBlockUninstalled(int blockIndex)
        {
            // The map is keyed by root mesh, so the whole list for this block's root mesh index
            // goes back to the pool, including renderers gathered through other blocks mapped to
            // that index.
            if (_rootMeshRenderers == null || !_track.BlocksMerger.IsBlockIndexValid(blockIndex))
            {
                return;
            }
            int rootMeshIndex = _track.BlocksMerger.GetRootMeshIndex(blockIndex);
            if (_rootMeshRenderers.TryGetValue(rootMeshIndex, out var renderers))
            {
                _renderersPool.Store(renderers);
                _rootMeshRenderers.Remove(rootMeshIndex);
            }
        }

        private void GatherInstalledRootMeshRenderers()
        {
            // Old lists go back to the pool first, so gathering starts from an empty map.
            ReleasePooledRenderers(_rootMeshRenderers);
            for (int i = 0, count = _track.Blocks.Count; i < count; ++i)
            {
                int blockIndex = _track.Blocks[i].Index;
                GatherRootMeshRenderers(blockIndex);
            }
        }

        private void GatherRootMeshRenderers(int blockIndex)
        {
            if (_rootMeshRenderers == null || !_track.BlocksMerger.IsBlockIndexValid(blockIndex))
            {
                return;
            }
            // A block without a root mesh gets no entry.
            var blockRoot = CurrentTrack.GetBlockRootMesh(BlockIndexer.FromWholeTrackIndex(blockIndex));
            if (blockRoot == null)
            {
                return;
            }
            var rootMeshIndex = _track.BlocksMerger.GetRootMeshIndex(blockIndex);
            // A block whose root mesh index is already mapped gathers into the existing list
            // rather than taking a new one from the pool.
            if (!_rootMeshRenderers.TryGetValue(rootMeshIndex, out var renderers))
            {
                renderers = _renderersPool.New();
                _rootMeshRenderers.Add(rootMeshIndex, renderers);
            }
            // Inactive children are included, so renderers under disabled objects are tracked too.
            blockRoot.GetComponentsInChildren(true, renderers);
        }

        private void GatherLandscapeAreaRenderers()
        {
            LandscapeAreaManager landscapeAreaManager = _track.GetComponent<LandscapeAreaManager>();
            if (landscapeAreaManager == null)
            {
                return;
            }
            // Each block gets its own pooled list holding the renderers, inactive ones included,
            // of all its landscape areas.
            foreach (KeyValuePair<Block, List<LandscapeArea>> blockAndLandscapeArea in landscapeAreaManager.BlocksToLandscapeAreas)
            {
                List<LandscapeArea> landscapeAreas = blockAndLandscapeArea.Value;
                ResetableList<Renderer> renderers = _renderersPool.New();
                renderers.Clear();
                for (int i = 0; i < landscapeAreas.Count; ++i)
                {
                    renderers.AddRange(landscapeAreas[i].gameObject.GetComponentsInChildren<Renderer>(true));
                }
                // If the block index is already mapped, the first list is kept, but this list's
                // renderers still join _allAdditionalRenderers.
                if (!_additionalBlockRenderers.ContainsKey(blockAndLandscapeArea.Key.Index))
                {
                    _additionalBlockRenderers.Add(blockAndLandscapeArea.Key.Index, renderers);
                }
                _allAdditionalRenderers.AddRange(renderers);
            }
        }

        private void ReleasePooledRenderers(Dictionary<int, ResetableList<Renderer>> renderers)
        {
            if (renderers == null)
            {
                return;
            }
            // Without a pool the lists are not stored anywhere; the map is cleared either way.
            if (_renderersPool != null)
            {
                foreach (KeyValuePair<int, ResetableList<Renderer>> pair in renderers)
                {
                    _renderersPool.Store(pair.Value);
                }
            }
            renderers.Clear();
        }

        private void EnableRenderers(HashSet<Renderer> renderers, bool enabled)
        {
            using (new ProfilerMarker("TrackCameraCullingStrategy.EnableRenderers").Auto())
            {
                foreach (Renderer renderer in renderers)
                {
                    // forceRenderingOff equal to enabled means the renderer is in the opposite
                    // state, so only those are written; destroyed renderers compare equal to null
                    // and are skipped.
                    if (renderer != null && renderer.forceRenderingOff == enabled)
                    {
                        renderer.forceRenderingOff = !enabled;
                    }
                }
            }
        }

        private void DisableBillboards(HashSet<int> visibleBlocks)
        {
            for (int i = 0; i < _billboardManager.BillboardsAreaCount; i++)
            {
                var billboardArea = _billboardManager.GetBillboardArea(i);
                // Missing areas are skipped, and an area's Renderer joins the disable set when
                // none of its blocks is visible.
                if (billboardArea == null)
                {
                    continue;
                }

                // disable billboards with no visible blocks
                if (!IsBillboardAreaVisible(billboardArea, visibleBlocks))
                {
                    _disabledRenderers.Add(billboardArea.Renderer);
                }
            }
        }

        /// <summary>
        /// An area whose Blocks array is empty or holds only nulls counts as not visible, so its
        /// renderer is hidden.
        /// </summary>
        private static bool IsBillboardAreaVisible(BillboardArea billboardArea, HashSet<int> visibleBlocks)
        {
            // billboard area is visible if any of the blocks is visible
            for (int j = 0; j < billboardArea.Blocks.Length; j++)
            {
                if (billboardArea.Blocks[j] == null)
                {
                    continue;
                }
                if (visibleBlocks.Contains(billboardArea.Blocks[j].BlockIndex))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
