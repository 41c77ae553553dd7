/*
 * Streams a quadtree terrain stored in a TerrainBigFile onto the GPU and keeps per-camera runtime
 * virtual textures for it. Each Update, UpdateChanges detects a new or invalid big file, unloads
 * the old state and, once the file is initialized, allocates every GPU buffer and texture array in
 * PostLoad. On later frames Update maps the GPU request buffer read back from the previous frame
 * and walks its four blocks: nodes to load, nodes to unload, visibility masks to set, visibility
 * masks to clear. BuildFrameCommandBuffer then records the streaming-request kernels and the
 * readback copy, which OnBeginFrame executes once per rendered frame. Unload releases everything
 * PostLoad created, so the two must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Drasario.Graphics;
using Drasario.Graphics.ClusterInstancing;
using Drasario.Streaming;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

using Debug = UnityEngine.Debug;
using IDrasarioLogger = Drasario.Common.IDrasarioLogger;

namespace Drasario.Terrain
{
    /// <summary>
    /// With ExecuteInEditMode, Unity also calls OnEnable, Update and OnDisable in edit mode, so the
    /// GPU buffers and render pipeline callbacks are created outside play mode too.
    /// </summary>
    [ExecuteInEditMode]
    public class TerrainLoader : MonoBehaviour, IGraphicsSettings
    {
        /// <summary>
        /// Per-node bitfield stored in QuadTreeCPUWriteGPUReadNodeGPUData.flags. The low bits hold
        /// node state and bits 16 to 23 hold one visibility bit per layer.
        /// TreatNodesVisibilityToSet and TreatNodesVisibilityToClear apply the read-back mask to
        /// flags without shifting it, so its bits must already sit at these positions.
        /// </summary>
        public enum QuadTreeNodeFlag : int
        {
            /// <summary>
            /// Set in CreateQuadTreeNodesGPUData for every node whose GpuDataLoader reports
            /// HasData, before the first upload of the node buffer.
            /// </summary>
            NodeHasData = 1 << 0,
            NodeLoading = 1 << 1, // Activation is pending
            NodeLoaded = 1 << 2,
            
            // Every flag bit above LayerVisibility_START corresponds to a visibility bit for a particular layerMask bit
            // Watch out to happen any change here or in QuadTreeCPUWriteGPUReadNodeGPUData.flags
            NodeLayerVisibility_0 = 1 << 16,
            NodeLayerVisibility_1 = 1 << 17,
            NodeLayerVisibility_2 = 1 << 18,
            NodeLayerVisibility_3 = 1 << 19,
            NodeLayerVisibility_4 = 1 << 20,
            NodeLayerVisibility_5 = 1 << 21,
            NodeLayerVisibility_6 = 1 << 22,
            NodeLayerVisibility_7 = 1 << 23,            

            // All following are shortcuts:
            NodeLayerVisibility_START = NodeLayerVisibility_0,  // begin of visibility bit definitions above
            /// <summary>
            /// Layers 1 to 7 only: bits 17 through 23, which gives 0x00FE0000.
            /// </summary>
            NodeLayerVisibility_ALL_BUT_0 = NodeLayerVisibility_1 | NodeLayerVisibility_2 |
                                                NodeLayerVisibility_3 | NodeLayerVisibility_4 |
                                                NodeLayerVisibility_5 | NodeLayerVisibility_6 |
                                                NodeLayerVisibility_7,
            /// <summary>
            /// All eight layer bits 16 through 23, which gives 0x00FF0000.
            /// </summary>
            NodeLayerVisibility_ALL = NodeLayerVisibility_0 | NodeLayerVisibility_ALL_BUT_0
        }

        // Note: name must exactly match with shader uniform string used everywhere in plugin to set/or check it
        public static class Uniforms
        {
            /// <summary>
            /// Property IDs are resolved once. BuildFrameCommandBuffer uses them to bind the
            /// request buffer and the node count on both streaming-request kernels.
            /// </summary>
            public static readonly int QuadTreeNodesCountProperty = Shader.PropertyToID("_QuadTreeNodesCount");
            public static readonly int GpuRequestsProperty = Shader.PropertyToID("_GpuRequests");
        }

        /// <summary>
        /// Passed to GraphicsHelper.BuildQuadMesh in PostLoad and exposed as QuadsPerPatchSide. The
        /// resulting mesh's index count seeds both indirect draw argument records.
        /// </summary>
        private const int PATCH_MESH_QUAD_SIDE_SIZE = 16;
        /// <summary>
        /// Element capacity of the far and near patch lists, the two subdivision working buffers
        /// and the stitching buffer.
        /// </summary>
        private const int MAX_PATCHES_TO_DISPLAY = 25600;

        /// <summary>
        /// DestroyNoMoreUsedRVTs releases a camera's RVT once the frame-count difference exceeds
        /// this value. A camera last requested at frame 1000 therefore loses its RVT from frame
        /// 1101 onward.
        /// </summary>
        private const int UNUSED_RVT_FRAME_COUNT_BEFORE_DESTROY = 100;

        /// <summary>
        /// Entry of the tile culling result and of the node list buffers. Each of those buffers
        /// holds MaximumLoadedNodes entries.
        /// </summary>
        public struct TerrainNodeList
        {
            public uint tileID;

            // TerrainBigFile.TilesLODLevel increase with inverse area tile LOD level 0 = area of 1x1
            public uint tileLODLevel;

            // Absolute tile id filled while cull and used while build node list, avoid a spurious read at culling time
            public uint absoluteTileID;

            /// <summary>
            /// Three uints give 12 bytes. Taking the stride from UnsafeUtility.SizeOf keeps
            /// GraphicsBuffer element sizes in step with any field change here.
            /// </summary>
            public static readonly int Stride = UnsafeUtility.SizeOf<TerrainNodeList>();
        }

        /// <summary>
        /// Element of the far and near patch lists. Five uints give a 20-byte stride.
        /// </summary>
        public struct PatchListElement
        {
            public uint patchID;
            public uint patchLODLevel;

            /// <summary>
            /// Stored as a raw uint, and its bit layout is not interpreted anywhere in this class.
            /// </summary>
            public uint lodTransitions;
            public uint absoluteTileID;

            // subdiv patch inside the original patch
            // first 29bits for id and 3 last bits for subdiv level
            public uint subdivPatchIDAndSubdivLevel;

            public static readonly int Stride = UnsafeUtility.SizeOf<PatchListElement>();
        }

        /// <summary>
        /// Working element for patch subdivision, held in the A and B subdivision buffers. It adds
        /// the sub-patch bounds and uv range to the patch list fields.
        /// </summary>
        public struct PatchSubdivisionWorkingDataElement
        {
            public uint patchID;
            public uint patchLODLevel;

            public uint lodTransitions;
            public uint absoluteTileID;

            // subdiv patch inside the original patch
            public uint subdivPatchIDAndSubdivLevel;

            // Sub patch center and extents, needed to test visibility later
            public Vector3 center;
            public Vector3 extents;
            public float subPatchRadius;

            // uv's range ((0...1,0...1) in patch
            public Vector2 uvInPatch;

            /// <summary>
            /// Five uints (20 bytes), two Vector3 (24), one float (4) and one Vector2 (8) give 56
            /// bytes. All fields are 4-byte aligned, so no padding is added.
            /// </summary>
            public static readonly int Stride = UnsafeUtility.SizeOf<PatchSubdivisionWorkingDataElement>();
        }
        
        /// <summary>
        /// Element of the stitching buffer. Five uints plus two Vector2 corners give a 36-byte
        /// stride.
        /// </summary>
        public struct PatchStitchingWorkingDataElement
        {
            public uint patchID;
            public uint patchLODLevel;

            public uint lodTransitions;
            
            public uint absoluteTileID;
            public uint subdivPatchIDAndSubdivLevel;

            // 2D uv coords in big tile, bottomleft and topright corners
            public Vector2 bottomLeft;
            public Vector2 topRight;

            public static readonly int Stride = UnsafeUtility.SizeOf<PatchStitchingWorkingDataElement>();
        }

        // We can't store these values inside the QuadTreeNodeAndCPUData as it's Blitted from a burst job 
        // (so we can't have Vector2Int or Vector3 because they have explicit constructors which would segfaults bursted jobs)
        public struct TileCorners
        {
            /// <summary>
            /// Two Vector2Int give 16 bytes. The tile corners buffer holds one per quadtree node,
            /// QuadTreeNodeCount in all.
            /// </summary>
            public Vector2Int bottomLeft;
            public Vector2Int topRight;

            public static readonly int Stride = UnsafeUtility.SizeOf<TileCorners>();
        }

        /// <summary>
        /// Node record that the CPU writes and the GPU reads. Seven ints and two floats give 36
        /// bytes. The CPU mirror array _quadTreeCPUData holds the same layout, and edits to it are
        /// uploaded element by element.
        /// </summary>
        public struct QuadTreeCPUWriteGPUReadNodeGPUData
        {
            // Flags for quadtree node per node related data
            public int flags;
            /// <summary>
            /// The texture indices start at -1 in CreateQuadTreeNodesGPUData, which marks a node
            /// that holds no slice in the matching texture array.
            /// </summary>
            public int albedoTextureIndex;
            public int normalTextureIndex;
            public int heightTextureIndex;
            public int splatTextureIndex;
            public int densityTextureIndex;
            public int MRAOTextureIndex;
            public float minHeight;
            public float maxHeight;

            public static readonly int Stride = UnsafeUtility.SizeOf<QuadTreeCPUWriteGPUReadNodeGPUData>();
        }

        /// <summary>
        /// Four-byte record written only on the GPU. The buffer holds one per quadtree node, kept
        /// separate so the CPU-written buffer stays small.
        /// </summary>
        public struct QuadTreeGPUWriteNodeGPUData
        {
            // Flags for quadtree node per node runtime status
            // Only GPU write to it, so CPU can read it back using AsyncGPUReadback API
            public int flags;
            public static readonly int Stride = UnsafeUtility.SizeOf<QuadTreeGPUWriteNodeGPUData>();
        }

        /// <summary>
        /// Per-camera RVT bookkeeping kept in _rvtEntries, keyed by camera instance ID.
        /// </summary>
        public class RVTEntry
        {
            /// <summary>
            /// Refreshed by every GetViewRVT call for the camera and compared against
            /// Time.renderedFrameCount in DestroyNoMoreUsedRVTs.
            /// </summary>
            public int _lastRequestedFrame;
            public TerrainRuntimeVirtualTexture _rvt;
            /// <summary>
            /// Used to pick the entry nearest to a reflection camera. Entries whose camera is null
            /// are skipped there.
            /// </summary>
            public Camera _camera;
        }

        public TerrainBigFile TerrainBigFile => _terrainBigFile;
        /// <summary>
        /// Always reports true and ignores writes. In BuildFrameCommandBuffer, the end-of-frame
        /// kernel therefore depends only on _quadtreeNodesUpdateWasRun.
        /// </summary>
        public bool StreamingEnabled
        {
            get => true;
            set { }
        }

        /// <summary>
        /// Returns the cache array itself, so callers that edit an element change what the
        /// visibility treatments later upload.
        /// </summary>
        public QuadTreeCPUWriteGPUReadNodeGPUData[] QuadTreeCPUData => _quadTreeCPUData;

        public TerrainTextureArray AlbedoTextureArray => _albedoTextureArray;
        public TerrainTextureArray NormalTextureArray => _normalTextureArray;
        public TerrainTextureArray HeightTextureArray => _heightTextureArray;
        public TerrainTextureArray SplatTextureArray => _splatTextureArray;
        public TerrainTextureArray DensityTextureArray => _densityTextureArray;
        public TerrainTextureArray MRAOTextureArray => _mraoTextureArray;

        /// <summary>
        /// Filled only when PostLoad creates BC5-compressed normal maps, and reset to default by
        /// Unload.
        /// </summary>
        [NonSerialized, HideInInspector] public Drasario.Graphics.NativeUnityResource.Texture2DArray _normalTextureArrayNative;

        public Mesh PatchMesh => _patchMesh;
        public AsyncIndirectBuffer IndirectDrawArgsFarAndNear => _indirectDrawArgsFarAndNear;
        public GraphicsBuffer IndirectComputeArgs => _indirectComputeArgs;

        public GraphicsBuffer QuadTreeCPUWriteGPUReadNodesData => _quadTreeCPUWriteGPUReadNodesData;
        public GraphicsBuffer QuadTreeGPUWriteNodesData => _quadTreeGPUWriteNodesData;

        public GraphicsBuffer TilesCullingResultData => _tilesCullingResultData;
        public GraphicsBuffer TilesCullingResultCount => _tilesCullingResultCount;

        public GraphicsBuffer PatchesToDrawFar => _patchesToDrawFar;
        public GraphicsBuffer PatchesToDrawNear => _patchesToDrawNear;

        public GraphicsBuffer PatchesToStitch => _patchesToStitch;
        public GraphicsBuffer PatchesToStitchCount => _patchesToStitchCount;

        public GraphicsBuffer TempBuffCountA => _tempBuffCountA;
        public GraphicsBuffer TempBuffCountB => _tempBuffCountB;

        public GraphicsBuffer TempBuffBuildNodeListDataA => _tempBuffBuildNodeListDataA;
        public GraphicsBuffer TempBuffBuildNodeListDataB => _tempBuffBuildNodeListDataB;

        public GraphicsBuffer TempBuffBuildDisplacementSubPatchesDataA => _tempBuffBuildDisplacementSubPatchesDataA;
        public GraphicsBuffer TempBuffBuildDisplacementSubPatchesDataB => _tempBuffBuildDisplacementSubPatchesDataB;

        public GraphicsBuffer BuildNodeListResultData => _buildNodeListResultData;
        public GraphicsBuffer BuildNodeListResultCount => _buildNodeListResultCount;

        public GraphicsBuffer TilesCorners => _tilesCorners;

        public GraphicsBuffer GPURequests => _gpuRequests;

        public CommandBuffer FrameAdditionalCmdBuffer => _frameAdditionalCmdBuffer;

        /// <summary>
        /// Write-only. OnBeginFrame executes the frame command buffer only while this flag is true,
        /// and clears it after doing so.
        /// </summary>
        public bool HasFrameCommandsToExecute
        {
            set => _hasFrameCommandsToExecute = value;
        }

        public RenderTexture LodMap => _lodMap;

        /// <summary>
        /// Always 16, the side of the patch mesh in quads.
        /// </summary>
        public int QuadsPerPatchSide => PATCH_MESH_QUAD_SIDE_SIZE;
        
        /// <summary>
        /// Incremented and decremented with Interlocked in NodeLoaded and NodeNoMoreLoaded, and
        /// reset to 0 by PostLoad.
        /// </summary>
        public int NbNodesLoaded => _nbNodesLoaded;

        /// <summary>
        /// Recomputed on each TreatNodesToLoad call as the number of requested loads that exceeded
        /// the budget.
        /// </summary>
        public int NbNodesRejectedForLoading
        {
            get => _nbNodesRejectedForLoading;
            set => _nbNodesRejectedForLoading = value;
        }

        /// <summary>
        /// Counts loads in flight. TreatNodesToLoad subtracts it from the budget, and UpdateChanges
        /// refuses to reload while it is above zero.
        /// </summary>
        public int NbNodesLoading
        {
            get => _nbNodesLoading;
            set => _nbNodesLoading = value;
        }

        /// <summary>
        /// Overwritten each frame with the unload count read back from the GPU.
        /// </summary>
        public int NbNodesUnloading
        {
            get => _nbNodesUnloading;
            set => _nbNodesUnloading = value;
        }

        /// <summary>
        /// Equals QuadTreeLOD0TilesCount after PostLoad. It sets how many ids or pairs each block
        /// of the GPU request buffer can hold.
        /// </summary>
        public uint MaxGPUResquestPerCategory => _maxGPUResquestPerCategory;
        /// <summary>
        /// Holds only node indices below QuadTreeLOD0TilesCount that are currently loaded.
        /// </summary>
        public UnsafeHashSet<int> Lod0LoadedNodes => _lod0LoadedNodes;
        public WorldSpawner WorldSpawner => _worldSpawner;

        /// <summary>
        /// Callbacks run, then cleared, at the end of TreatNodesToUnload, after that frame's
        /// unloads are issued.
        /// </summary>
        public Dictionary<int, Action> NodesGPULoadingsToValidate => _nodesGPULoadingsToValidate;

        /// <summary>
        /// Write-only. While true, the next BuildFrameCommandBuffer records the end-of-frame
        /// streaming kernel, and then resets it to false.
        /// </summary>
        public bool QuadtreeNodesUpdateWasRun
        {
            set => _quadtreeNodesUpdateWasRun = value;
        }

        public ComputeKernel BuildNormalMapKernel => _buildNormalMapKernel;

        /// <summary>
        /// True only while Unload is running.
        /// </summary>
        public bool IsTerrainUnloading => _isTerrainUnloading;

        public RenderingLayerMask RenderingLayer => _renderingLayer;
        /// <summary>
        /// Allocated in PostLoad and null after Unload. NodeLoaded and NodeNoMoreLoaded append to
        /// these lists, so they need a completed PostLoad.
        /// </summary>
        public List<int> RTNodesToLoad => _rtNodesToLoad;
        public List<int> RTNodesToUnload => _rtNodesToUnload;
        public TerrainUploadTexturesPool UploadTexturePool => _uploadTexturePool;
        #region Serialized data (Unity Inspector)

        // Unity inspector data
        [SerializeField] private TerrainBigFile _terrainBigFile;
        /// <summary>
        /// Starts as the default rendering layer mask unless set in the inspector.
        /// </summary>
        [SerializeField] private RenderingLayerMask _renderingLayer = RenderingLayerMask.defaultRenderingLayerMask;
        /// <summary>
        /// Given the big file in OnEnable when both are assigned. It is queried for living
        /// instances while node visibility is updated.
        /// </summary>
        [SerializeField] private WorldSpawner _worldSpawner;

        #endregion

        #region Internal managed data

        // Cache copy of the GPU data in CPU side as properties are streamed GPU side
        // Contains .. index of the albedo/normal/heightmap/splatmap etc in tex arrays in GPU, displacement min/max..
        private QuadTreeCPUWriteGPUReadNodeGPUData[] _quadTreeCPUData;

        #endregion

        #region Internal data

        // GPU to CPU readback 
        private UnityEngine.GraphicsBuffer _gpuRequests;
        /// <summary>
        /// Native wrapper of _gpuRequests that CopyToReadback uses as the copy source. It is
        /// disposed before the managed buffer in Unload.
        /// </summary>
        private Drasario.Graphics.NativeUnityResource.GraphicsBuffer _gpuRequestsNative;
        /// <summary>
        /// Sized to _gpuRequests.count uints. Update maps it with BeginRead, which can yield null,
        /// and always unmaps it with EndRead.
        /// </summary>
        private GraphicsReadback<uint> _gpuRequestsReadback;

        #endregion

        #region Internal GPU data

        // Texture 2D arrays data .. effective GPU data referencing today bigfile cooked textures
        private static TerrainTextureArray _albedoTextureArray;
        /// <summary>
        /// Being static, these arrays are shared by every TerrainLoader, and Unload never releases
        /// them. PostLoad creates each one only when it or its TextureArray is null, so arrays made
        /// by an earlier load keep their size and slice count.
        /// </summary>
        private static TerrainTextureArray _normalTextureArray;
        private static TerrainTextureArray _heightTextureArray;
        private static TerrainTextureArray _splatTextureArray;
        private static TerrainTextureArray _densityTextureArray;
        private static TerrainTextureArray _mraoTextureArray;

        // Patch mesh and drawcalls related data

        // Patch mesh to be used with tiles culling and subdivision algorithm
        private Mesh _patchMesh;

        // Indirect drawcalls arg buffers both for far and near patches
        private AsyncIndirectBuffer _indirectDrawArgsFarAndNear;

        // Indirect compute buffer use for gpu to gpu data transfert (between 2 shaders)
        private GraphicsBuffer _indirectComputeArgs;

        // Nodes GPU data for LOD subdivision algorithm
        // Bitfield data per quad tree node that can only read by thr GPU
        private GraphicsBuffer _quadTreeCPUWriteGPUReadNodesData;

        // In fact a read/write graphics buffer but only written by GPU side
        private GraphicsBuffer _quadTreeGPUWriteNodesData;

        // GPU input output data for culling algorithm
        private GraphicsBuffer _tilesCullingResultData;

        /// <summary>
        /// A single uint holding the number of valid entries in _tilesCullingResultData.
        /// </summary>
        private GraphicsBuffer _tilesCullingResultCount;

        // GPU input output data for node subdivision algorithm

        // Patches to display for LOD and subdivision algorithm
        // Near are patches to subdivide potentially recursively, far are patches that will be draw directly
        private GraphicsBuffer _patchesToDrawFar;
        /// <summary>
        /// Both lists hold MAX_PATCHES_TO_DISPLAY PatchListElement entries.
        /// </summary>
        private GraphicsBuffer _patchesToDrawNear;

        // Patchs to stitch for LOD algorithm
        private GraphicsBuffer _patchesToStitch;
        /// <summary>
        /// One uint counting the valid entries of _patchesToStitch.
        /// </summary>
        private GraphicsBuffer _patchesToStitchCount;

        // Temporary data used by the algorithm GPU side
        private GraphicsBuffer _tempBuffCountA;
        /// <summary>
        /// One uint each.
        /// </summary>
        private GraphicsBuffer _tempBuffCountB;

        /// <summary>
        /// Each holds MaximumLoadedNodes TerrainNodeList entries.
        /// </summary>
        private GraphicsBuffer _tempBuffBuildNodeListDataA;
        private GraphicsBuffer _tempBuffBuildNodeListDataB;

        /// <summary>
        /// Each holds MAX_PATCHES_TO_DISPLAY PatchSubdivisionWorkingDataElement entries.
        /// </summary>
        private GraphicsBuffer _tempBuffBuildDisplacementSubPatchesDataA;
        private GraphicsBuffer _tempBuffBuildDisplacementSubPatchesDataB;

        /// <summary>
        /// The result list holds MaximumLoadedNodes entries, and its count is a single uint.
        /// </summary>
        private GraphicsBuffer _buildNodeListResultData;
        private GraphicsBuffer _buildNodeListResultCount;

        // Tile corners in 2D surface in physical texture
        private GraphicsBuffer _tilesCorners;

        // command buffer executed at the beginning of each camera rendering
        private UnityEngine.Rendering.CommandBuffer _cameraAdditionalCmdBuffer;
        // special command buffer to invoke once per frame by bounded ExecuteCommandBuffer in BeginContextRendering callback
        private UnityEngine.Rendering.CommandBuffer _frameAdditionalCmdBuffer;

        // Allows BeginContextRendering callback to wait for a OnBeginFrame filling _frameAdditionalCmdBuffer before sending it again after the whole frame OnBeginCamera Execute call
        private bool _hasFrameCommandsToExecute;

        /// <summary>
        /// Set from outside through QuadtreeNodesUpdateWasRun. Only BuildFrameCommandBuffer reads
        /// it and resets it.
        /// </summary>
        private bool _quadtreeNodesUpdateWasRun;

        // Whether the GPU to CPU readback copy is enabled
        private bool _readbackEnabled;

        /// <summary>
        /// R8 texture with one texel per LOD0 node along each side, created with random write
        /// enabled.
        /// </summary>
        private RenderTexture _lodMap;
        #endregion

        #region Other internal caches

        // Cache data stored in local memory for faster use :
        // - Nb nodes loaded currently alloc in GPU physical texture
        private int _nbNodesLoaded;

        /// <summary>
        /// The surplus of requested loads over the budget on the latest TreatNodesToLoad call.
        /// </summary>
        private int _nbNodesRejectedForLoading;

        // - Nb nodes currently loading (file IO and/or GPU upload)
        private int _nbNodesLoading;

        // - Nb nodes currently unloading (GPU free)
        private int _nbNodesUnloading;

        // Cache data about readback infos
        // queue size is the same than LOD0 nodes count in quadtree
        private uint _maxGPUResquestPerCategory;

        // - Hash of loaded LOD0 nodes
        private UnsafeHashSet<int> _lod0LoadedNodes;

        // Compute kernel to use for normal map generation
        private ComputeKernel _buildNormalMapKernel;
        // Compute kernel to use for streaming request before culling and rendering
        private ComputeKernel _nodesStreamingRequestsFrameStartKernel;
        // Compute kernel to use for streaming request reset at the end of frame
        private ComputeKernel _nodesStreamingRequestsFrameEndKernel;

        #endregion

        #region Internal private cache property

        /// <summary>
        /// The big file that was last set up. UpdateChanges compares it with _terrainBigFile to
        /// detect a swap and passes it by reference to Unload. Unload does not null it, so after a
        /// disable and re-enable the reload is triggered by IsValid instead.
        /// </summary>
        private TerrainBigFile _prevBigFile;

        #endregion

        #region Current node to load/unload

        /// <summary>
        /// Created with MaximumLoadedNodes capacity in PostLoad.
        /// </summary>
        private List<int> _rtNodesToLoad; 
        
        private List<int> _rtNodesToUnload;

        #endregion

        /// <summary>
        /// One entry per rendering camera, keyed by Camera.GetInstanceID().
        /// </summary>
        private Dictionary<int, RVTEntry> _rvtEntries = new Dictionary<int, RVTEntry>();
        /// <summary>
        /// RVTs returned by disabled cameras. GetViewRVT takes them back from the end of the list
        /// before it creates new ones.
        /// </summary>
        private List<TerrainRuntimeVirtualTexture> _rvtPool = new List<TerrainRuntimeVirtualTexture>();

        /// <summary>
        /// Keyed by int. Filled from outside through NodesGPULoadingsToValidate.
        /// </summary>
        private Dictionary<int, Action> _nodesGPULoadingsToValidate = new Dictionary<int, Action>();

        private bool _preloadDone = false;
        private bool _isTerrainUnloading = false;

        /// <summary>
        /// Hex tiling values from the previous UpdateChanges call. A difference forces a rebuild of
        /// every RVT's virtual pages.
        /// </summary>
        private bool _decalHexTilingOldValue = true;
        private bool _detailHexTilingOldValue = true;

        private TerrainUploadTexturesPool _uploadTexturePool;

        /// <summary>
        /// True only when a big file is assigned and initialized and PostLoad has allocated
        /// _gpuRequests. When it is false, UpdateChanges reloads.
        /// </summary>
        public bool IsValid()
        {
            if (_terrainBigFile != null &&
                _terrainBigFile.Initialized &&
                _gpuRequests != null)
            {
                return true;
            }

            return false;
        }

        // ReSharper disable once InconsistentNaming
        public void NodeLoaded(int absoluteQuadTreeNodeIndex)
        {
            if (absoluteQuadTreeNodeIndex < TerrainBigFile.QuadTreeLOD0TilesCount)
            {
                _lod0LoadedNodes.Add(absoluteQuadTreeNodeIndex);
            }

            Interlocked.Increment(ref _nbNodesLoaded);

            _rtNodesToLoad.Add(absoluteQuadTreeNodeIndex);
        }

        /// <summary>
        /// Mirrors NodeLoaded: it removes the node from the LOD0 set, decrements the loaded count
        /// and queues the index in _rtNodesToUnload.
        /// </summary>
        public void NodeNoMoreLoaded(int absoluteQuadTreeNodeIndex)
        {
            if (absoluteQuadTreeNodeIndex < TerrainBigFile.QuadTreeLOD0TilesCount)
            {
                _lod0LoadedNodes.Remove(absoluteQuadTreeNodeIndex);
            }

            Interlocked.Decrement(ref _nbNodesLoaded);

            _rtNodesToUnload.Add(absoluteQuadTreeNodeIndex);
        }

        /// <summary>
        /// Counts a load in flight. Paired with NodeNoMoreLoading, this keeps NbNodesLoading
        /// matched to the loads that are still running.
        /// </summary>
        public void NodeLoading(int absoluteQuadTreeNodeIndex)
        {
            Interlocked.Increment(ref _nbNodesLoading);
        }

        public void NodeNoMoreLoading(int absoluteQuadTreeNodeIndex)
        {
            Interlocked.Decrement(ref _nbNodesLoading);
        }

        /// <summary>
        /// Returns the RVT for a camera. An eligible camera, either a 3D non-reflection camera or
        /// the scene view, gets its own entry; when lazyRVTCreation is set, a missing entry is
        /// filled from the pool or with a new RVT. A reflection camera gets the RVT of the nearest
        /// camera that has one. Anything else, a null camera, or an unknown camera without lazy
        /// creation returns null.
        /// </summary>
        public TerrainRuntimeVirtualTexture GetViewRVT(Camera camera, bool lazyRVTCreation)
        {
            RVTEntry rvtEntry = null;

            if (camera != null)
            {
                // The && binds before the ||, so this reads as (3D camera and not a reflection
                // camera) or a scene view camera. A reflection camera fails both sides and is
                // handled below.
                if (camera.Is3DCamera() && camera.cameraType != CameraType.Reflection || camera.cameraType == CameraType.SceneView)
                {
                    var camID = camera.GetInstanceID();
                    // An existing entry only has its frame stamp refreshed, which keeps
                    // DestroyNoMoreUsedRVTs from releasing it.
                    if (_rvtEntries.TryGetValue(camID, out rvtEntry))
                    {
                        // If we requested the RVT but it's not in use only this frame, this camera is considered less important and can be destroyed
                        rvtEntry._lastRequestedFrame = Time.renderedFrameCount;
                    }
                    else
                    {
                        if (lazyRVTCreation)
                        {
                            TerrainRuntimeVirtualTexture rvt;
                            // Taking the last pooled RVT avoids shifting the list on removal.
                            if (_rvtPool.Count> 0)
                            {
                                int rvtIndex = _rvtPool.Count - 1;
                                rvt = _rvtPool[rvtIndex];
                                _rvtPool.RemoveAt(rvtIndex);
                                // A pooled RVT still holds pages built for its previous camera, so
                                // they are rebuilt before reuse.
                                rvt.ForceRebuildVirtualPages();
                            }
                            else
                            {
                                rvt = new TerrainRuntimeVirtualTexture(TerrainBigFile);
                            }
                            
                            rvtEntry = new RVTEntry
                            {
                                _lastRequestedFrame = Time.renderedFrameCount,
                                _rvt = rvt,
                                _camera = camera
                            };
                            _rvtEntries.Add(camID, rvtEntry);
                        }
                    }
                }
            }

            // Depth render (used for PCSS) requires RVT which should be linked to the main camera RVT
            // We take the main camera which is the closest one
            if (camera != null && camera.cameraType == CameraType.Reflection)
            {
                // Only reflection cameras reach this point with rvtEntry still null. The entry
                // with the smallest squared distance wins: cameras 10 and 3 units away give 100
                // and 9, so the second one is chosen. Without any usable entry, null is returned.
                float closest = float.MaxValue;
                foreach (var kp in _rvtEntries)
                {
                    var camRVT = kp.Value;
                    if (camRVT?._rvt != null && camRVT._camera != null)
                    {
                        var vec = camRVT._camera.transform.position - camera.transform.position;
                        float sqrdist = vec.sqrMagnitude;

                        if (sqrdist < closest)
                        {
                            closest = sqrdist;
                            rvtEntry = camRVT;
                        }
                    }
                }
            }

            if (rvtEntry == null)
            {
                return null;
            }

            return rvtEntry._rvt;
        }

        /// <summary>
        /// Returns the live dictionary, not a copy. Adding or removing entries through it changes
        /// what this loader tracks.
        /// </summary>
        public Dictionary<int, RVTEntry> GetViewAllRVTs()
        {
            return _rvtEntries;
        }

        #region Unity callbacks

        /// <summary>
        /// Sets up the upload pool, registers with the loader singleton and listens for disabled
        /// cameras. GPU resources are not created here; the first Update runs UpdateChanges and
        /// PostLoad for that.
        /// </summary>
        private void OnEnable()
        {
            _uploadTexturePool = new TerrainUploadTexturesPool();
            TrueSingleton<TerrainLoaderSingleton>.Instance.AddTerrainLoader(this);
            DrasarioSRPCamera.onCameraDisabledEventHandlers += OnCameraDisabled;
            
            PreloadData();

            // If the spawner and the terrain are already set, we link them
            if (_worldSpawner != null && _terrainBigFile != null)
            {
                // Hands the terrain's big file to the spawner when both are already assigned in
                // the inspector.
                _worldSpawner.TerrainBigFile = this._terrainBigFile;
            }
        }

        /// <summary>
        /// Tears down in roughly the reverse order of OnEnable, then releases all GPU state through
        /// Unload. Because _gpuRequests is then null, IsValid is false after a re-enable, which
        /// sends UpdateChanges back through PostLoad.
        /// </summary>
        private void OnDisable()
        {
            if (_uploadTexturePool != null)
            {
                _uploadTexturePool.Dispose();
                _uploadTexturePool = null;
            }
            
            DrasarioSRPCamera.onCameraDisabledEventHandlers -= OnCameraDisabled;
            TrueSingleton<TerrainLoaderSingleton>.Instance.RemoveTerrainLoader(this);
            Unload(ref _prevBigFile);
        }

        /// <summary>
        /// Detaches this loader from the big file and drops the reference, so a later UpdateChanges
        /// takes the branch that unloads _prevBigFile.
        /// </summary>
        private void OnDestroy()
        {
            if (_terrainBigFile != null)
            {
                _terrainBigFile.TerrainLoader = null;
                _terrainBigFile = null;
            }
        }

        /// <summary>
        /// Applies any reload first. On frames where UpdateChanges reports a ready terrain, it
        /// consumes the previous frame's GPU requests through the readback. Each frame it then
        /// retires stale RVTs and records the next frame's command buffer.
        /// </summary>
        private unsafe void Update()
        {
            // False on frames that reload, wait for pending loads or initialize the big file. The
            // request buffer is not read on those frames.
            if (UpdateChanges())
            {
                if (_gpuRequests != null)
                {
                    try
                    {
                        // The pointer arithmetic below advances by uints, so each TerrainGlobals
                        // start value is an index of uint size into the read-back buffer.
                        var read = GraphicsReadback<uint>.BeginRead(in _gpuRequestsReadback);
                        if (read != null)
                        {
                            // Loads are handled before unloads, and TreatNodesToUnload also runs
                            // the pending GPU loading validations. Visibility changes come last.
                            TreatNodesToLoad (read + TrueSingleton<TerrainGlobals>.Instance.NodesToLoadBufferStart);
                            TreatNodesToUnload (read + TrueSingleton<TerrainGlobals>.Instance.NodesToUnLoadBufferStart);
                            TreatNodesVisibilityToSet (read + TrueSingleton<TerrainGlobals>.Instance.NodesVisibilitySetBufferStart);
                            TreatNodesVisibilityToClear (read + TrueSingleton<TerrainGlobals>.Instance.NodesVisibilityClearBufferStart);
                        }
                    }
                    catch (Exception e)
                    {
                        // The exception is logged and not rethrown, so EndRead below still runs
                        // and the rest of Update continues.
                        IDrasarioLogger.LogError<TerrainTags>(GetType().Name, $"{e.Message}\n{e.Source}\n{e.StackTrace}");
                    }

                    // Called whether or not BeginRead returned data and whether or not a treatment
                    // threw.
                    GraphicsReadback<uint>.EndRead(in _gpuRequestsReadback);
                }
            }

            // Runs every frame, including reload frames. BuildFrameCommandBuffer does nothing
            // while no frame command buffer exists.
            DestroyNoMoreUsedRVTs();
            BuildFrameCommandBuffer();

            // Reset for next frame
            TerrainNormalTextureBigFileData.ResetNormalMapsBuildCount();
        }

        // Called every frame to check if changes has occurred like BigFile*Dir changes at runtime
        private bool UpdateChanges()
        {
            // Nothing to load, unload before
            if (_terrainBigFile != null)
            {
                // Reload when the assigned big file differs from the one last set up, or when it
                // is the same file but the loader is not valid, for example after OnDisable
                // released everything.
                if (_terrainBigFile != _prevBigFile ||
                    !IsValid())
                {
                    // If loadings are pending, can't update this way TerrainBigFile Rootdir server type
                    if (NbNodesLoading > 0)
                    {
                        // If some data loadings are still in progress we cancel it now up full recursive tree, 
                        // this will be taken into account at next IO Loading (cancel DataLoading async state directly)
                        if (_terrainBigFile != null)
                            (_terrainBigFile?.TOC?.Root as TerrainBigFileRoot)?.QuadTreeRoot?.TriggerPendingLoadingCancellation(true);                        
                        
                        // A reload would free buffers that in-flight loads still target. So it
                        // cancels them down the whole tree and returns false, and later frames
                        // retry until NbNodesLoading drops to zero.
                        return false;
                    }

                    // Releases the state built for the previous file before the new one is
                    // initialized.
                    Unload(ref _prevBigFile);
                    
                    // After Initialize, this frame returns false. A later frame, finding IsValid
                    // still false, comes back here and goes on to PostLoad once Initialized is
                    // true.
                    if (!_terrainBigFile.Initialized)
                    {
                        switch (TrueSingleton<StreamingPreferencesSettings>.Instance.BigFileTypeToUse)
                        {
                            case StreamingPreferencesSettings.BigFileType.Shattered:
                                _terrainBigFile.Initialize(_terrainBigFile.BigFileShatteredRootDir);
                                break;
                            case StreamingPreferencesSettings.BigFileType.Monolithic:
                                _terrainBigFile.Initialize(_terrainBigFile.BigFileMonolithicRootDir);
                                break;
                            default:
                                IDrasarioLogger.LogError<TerrainTags>("BigFile", "Unsupported bigfile type to use");
                                break;
                        }

                        return false;
                    }

                    // Links the file back to this loader, then allocates every GPU resource sized
                    // from its topology.
                    _terrainBigFile.TerrainLoader = this;
                    PostLoad();

                    // Store the last loaded big file
                    _prevBigFile = _terrainBigFile;
                    
                    // Also false, so requests are read only from the next frame on, after
                    // BuildFrameCommandBuffer has queued a copy into the new readback.
                    return false;
                }
            }
            else if (_prevBigFile != null)
            {
                // The reference was cleared: the terrain loaded last is released once.
                Unload(ref _prevBigFile);
                // Clears the reference so this unload happens only once.
                _prevBigFile = null;
            }
            
            // Quality settings are checked every frame, whether or not a reload happened.
            TerrainQuality terrainQuality = TrueSingleton<TerrainGlobals>.Instance.TerrainQuality;
            if (terrainQuality != null)
            {
                bool decalLowResFix = false;
                
                // Special fix for decal texture resolution issue when we change the quality
                // This needs to be done before we change the RVT settings
                if(TerrainBigFile?.DecalMaterialBigFile != null && 
                   TerrainBigFile.DecalMaterialBigFile.Initialized && TerrainBigFile.DecalMaterialBigFile.AlbedoTextureArray != null &&
                   TerrainBigFile.DecalMaterialBigFile.GetTextureSideSize(TerrainMaterialScriptableObject.TerrainMaterialTextureType.ColorMap) / TerrainBigFile.DecalMaterialBigFile.AlbedoTextureArray.TextureArray.width != (1 << terrainQuality.DecalTextureResReductionMIPShift))
                {
                    // The ratio of source side to array width must equal 1 << shift. A 2048 source
                    // with shift 1 expects a 1024-wide array; a 2048-wide array gives a ratio of
                    // 1, not 2, so the material is unloaded and the RVT pages are rebuilt.
                    TerrainBigFile.DecalMaterialBigFile.Unload();
                    decalLowResFix = true;
                }

                if(TerrainBigFile?.DetailMaterialBigFile != null && 
                   TerrainBigFile.DetailMaterialBigFile.Initialized && TerrainBigFile.DetailMaterialBigFile.AlbedoTextureArray != null &&
                   TerrainBigFile.DetailMaterialBigFile.GetTextureSideSize(TerrainMaterialScriptableObject.TerrainMaterialTextureType.ColorMap) / TerrainBigFile.DetailMaterialBigFile.AlbedoTextureArray.TextureArray.width != (1 << terrainQuality.DetailTextureResReductionMIPShift))
                {
                    // Same check for the detail material. It sets the same flag, so any mismatch
                    // rebuilds the RVT pages.
                    TerrainBigFile.DetailMaterialBigFile.Unload();
                    decalLowResFix = true;
                }

                // A hex tiling toggle also forces a page rebuild. The stored values are refreshed
                // each frame, so the rebuild happens on one frame only.
                decalLowResFix |= (_decalHexTilingOldValue != terrainQuality.DecalHexTiling);
                _decalHexTilingOldValue =  terrainQuality.DecalHexTiling;
                decalLowResFix |= (_detailHexTilingOldValue != terrainQuality.DetailHexTiling);
                _detailHexTilingOldValue =  terrainQuality.DetailHexTiling;
                
                // Only a field of each RVTEntry object is changed below, not the dictionary, so
                // replacing an RVT while enumerating does not break the foreach.
                foreach (var kp in _rvtEntries)
                {
                    var rvt = kp.Value._rvt;
                    if (rvt != null)
                    {
                        if (decalLowResFix)
                        {
                            rvt.ForceRebuildVirtualPages();
                        }
                        uint texelCountPerMeter = terrainQuality.RvtTexelCountPerMeter;
                        uint rvtDimensionInTexels = terrainQuality.RvtPhysicalTexturesSideSize;
                        // Compression is requested only when native support is available, so on
                        // fallback platforms Compressed is compared against false.
                        bool compress = NativeFallbackHelper.IsNativeSupported() && terrainQuality.CompressRVT;
                        if (rvt.TexelCountPerMeter != texelCountPerMeter ||
                            rvt.RvtPhysicalSideSizeInTexels != rvtDimensionInTexels ||
                            rvt.Compressed != compress)
                        {
                            // A change of texel density, physical size or compression cannot be
                            // applied in place: the old RVT is released and replaced by a fresh
                            // one built from the big file.
                            rvt.Release();
                            kp.Value._rvt = new TerrainRuntimeVirtualTexture(TerrainBigFile);
                        }
                    }
                }
            }
            
            // True means a loaded terrain is in place and Update may read the GPU requests this
            // frame.
            return true;
        }

        /// <summary>
        /// Allocate the GPU resources once the big file is initialized
        /// </summary>
        private unsafe void PostLoad()
        {
            // Get the quality values here (for background thread safety)
            TerrainQuality terrainQuality = TrueSingleton<TerrainGlobals>.Instance.TerrainQuality;
            
            // Get topology infos, should have already been computed
            if (!TerrainBigFile.Initialized ||
                TerrainBigFile.QuadTreeLOD0TilesCount == 0 ||
                terrainQuality == null)
            {
                // Leaves _gpuRequests null, so IsValid stays false and UpdateChanges tries again
                // on a later frame.
                Unload(ref _prevBigFile);
                return;
            }

            int maxTextureElements = terrainQuality.MaximumLoadedNodes;
            // The splat and density arrays get maxTextureElements / 2 slices, so a value of 1
            // would give them zero slices.
            if (maxTextureElements < 2) // not redundant condition
            {
                Unload(ref _prevBigFile);
                return;
            }

            // Holds maxTextureElements unchanged and sizes the node list and culling result
            // buffers.
            int maxTextureElementsFSquared = maxTextureElements;

            // GPU to CPU readback
            _maxGPUResquestPerCategory = TerrainBigFile.QuadTreeLOD0TilesCount;

            // Seeds the stored hex tiling values so the first UpdateChanges after loading does not
            // force a needless page rebuild.
            _decalHexTilingOldValue = terrainQuality.DecalHexTiling;
            _detailHexTilingOldValue = terrainQuality.DetailHexTiling;
            
            _patchMesh = GraphicsHelper.BuildQuadMesh(PATCH_MESH_QUAD_SIDE_SIZE);

            // Bulid drawcall indirect data
            uint[] drawArgsValues =
            {
                // index count
                _patchMesh.GetIndexCount(0), // 0
                0, // 1    number of subpatch that will be drawn, filled from computeShader
                0, // 2    start index location
                0, // 3    base vertex location
                0, // 4    start instance location
                _patchMesh.GetIndexCount(0), // 5    index count
                0, // 6    instance count
                0, // 7    start index location
                0, // 8    base vertex location
                0 // 9    start instance location
            };
            // The argument array holds two five-uint indexed draw records, the first for far
            // patches and the second for near ones. Each record is index count, instance count,
            // start index, base vertex and start instance. The instance counts start at 0 and are
            // written on the GPU, and the whole 40 bytes form a single buffer element.
            GraphicsBuffer persistDrawArgsStaging = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments
                , 1
                , drawArgsValues.Length * sizeof(uint));
            persistDrawArgsStaging.SetData(drawArgsValues);

            persistDrawArgsStaging.name = "_indirectDrawArgsFarAndNear";
            // The staging buffer is handed to AsyncIndirectBuffer.Create, and Unload disposes the
            // result through AsyncIndirectBuffer.Dispose.
            _indirectDrawArgsFarAndNear = AsyncIndirectBuffer.Create(persistDrawArgsStaging);
            // Not will by read CPU side, use AsyncGPUReadback if need it
            _indirectComputeArgs = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments, 1, 12); // Xyz
            _indirectComputeArgs.name = "_indirectComputeArgs";

            // Compute count buffer temp buffers
            _tempBuffCountA = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, sizeof(uint));
            _tempBuffCountA.name = "_tempBuffCountA";
            _tempBuffCountB = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, sizeof(uint));
            _tempBuffCountB.name = "_tempBuffCountB";

            // The A and B node list buffers and the result buffer each hold MaximumLoadedNodes
            // TerrainNodeList entries.
            _tempBuffBuildNodeListDataA = new GraphicsBuffer(GraphicsBuffer.Target.Structured, maxTextureElementsFSquared,
                TerrainNodeList.Stride);
            _tempBuffBuildNodeListDataA.name = "_tempBuffBuildNodeListDataA";
            _tempBuffBuildNodeListDataB = new GraphicsBuffer(GraphicsBuffer.Target.Structured, maxTextureElementsFSquared,
                TerrainNodeList.Stride);
            _tempBuffBuildNodeListDataB.name = "_tempBuffBuildNodeListDataB";

            _buildNodeListResultData = new GraphicsBuffer(GraphicsBuffer.Target.Structured, maxTextureElementsFSquared,
                TerrainNodeList.Stride);
            _buildNodeListResultData.name = "_buildNodeListResultData";
            _buildNodeListResultCount = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, sizeof(uint));
            _buildNodeListResultCount.name = "_buildNodeListResultCount";

            // One R8 texel per LOD0 node on each side. Unity requires enableRandomWrite to be set
            // before Create for compute shaders to write the texture.
            _lodMap = new RenderTexture((int)TerrainBigFile.QuadTreeLOD0SideSize,
                (int)TerrainBigFile.QuadTreeLOD0SideSize, 0, RenderTextureFormat.R8, RenderTextureReadWrite.Linear);
            _lodMap.name = "_lodMap";
            _lodMap.enableRandomWrite = true;
            _lodMap.Create();

            // One TileCorners per quadtree node, not just per loaded node.
            _tilesCorners = new GraphicsBuffer(GraphicsBuffer.Target.Structured
                , TerrainBigFile.QuadTreeNodeCount
                , TileCorners.Stride);
            _tilesCorners.name = "_tilesCorners";

            // Create nodes GPU data (filled by VT system)
            // The two different buffers are here for performance efficiency because we reduce the memory to transfer across bus
            CreateQuadTreeNodesGPUData();

            // The culling result is capped at MaximumLoadedNodes entries, the same cap as the node
            // lists.
            _tilesCullingResultData = new GraphicsBuffer(
                GraphicsBuffer.Target.Structured,
                maxTextureElementsFSquared,
                TerrainNodeList.Stride);
            _tilesCullingResultData.name = "_tilesCullingResultData";

            _tilesCullingResultCount = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, sizeof(uint));
            _tilesCullingResultCount.name = "_tilesCullingResultCount";

            // Initialize patches to draw count (generally fill by culling from GPU side)
            _patchesToDrawFar = new GraphicsBuffer(
                GraphicsBuffer.Target.Structured,
                MAX_PATCHES_TO_DISPLAY,
                PatchListElement.Stride);
            _patchesToDrawFar.name = "_patchesToDrawFar";

            _patchesToDrawNear = new GraphicsBuffer(
                GraphicsBuffer.Target.Structured,
                MAX_PATCHES_TO_DISPLAY,
                PatchListElement.Stride);
            _patchesToDrawNear.name = "_patchesToDrawNear";

            // The subdivision working buffers hold MAX_PATCHES_TO_DISPLAY entries, the same
            // capacity as the patch lists.
            _tempBuffBuildDisplacementSubPatchesDataA = new GraphicsBuffer(
                GraphicsBuffer.Target.Structured,
                MAX_PATCHES_TO_DISPLAY,
                PatchSubdivisionWorkingDataElement.Stride);
            _tempBuffBuildDisplacementSubPatchesDataA.name = "_tempBuffBuildDisplacementSubPatchesDataA";

            _tempBuffBuildDisplacementSubPatchesDataB = new GraphicsBuffer(
                GraphicsBuffer.Target.Structured,
                MAX_PATCHES_TO_DISPLAY,
                PatchSubdivisionWorkingDataElement.Stride);
            _tempBuffBuildDisplacementSubPatchesDataB.name = "_tempBuffBuildDisplacementSubPatchesDataB";

            _patchesToStitch = new GraphicsBuffer(
                GraphicsBuffer.Target.Structured,
                MAX_PATCHES_TO_DISPLAY,
                PatchStitchingWorkingDataElement.Stride);
            _patchesToStitch.name = "_patchesToStitch";

            _patchesToStitchCount = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1,
                sizeof(uint));
            _patchesToStitchCount.name = "_patchesToStitchCount";

            // The request buffer is four blocks: load ids and unload ids of 1 + N uints each, then
            // visibility set and clear pairs of 1 + 2N each, giving 4 + 6N uints. With N = 1024
            // that is 2 × 1025 + 2 × 2049 = 6148. The TerrainGlobals block starts used in Update
            // must match this layout.
            int idRequestsBlockSize = 1 + (int)(1 * MaxGPUResquestPerCategory);
            // Load and unload requests: count followed by node ids
            int pairRequestsBlockSize = 1 + (int)(2 * MaxGPUResquestPerCategory);
            // Visibility set and clear requests: count followed by (node id, mask) pairs
            _gpuRequests = new GraphicsBuffer(GraphicsBuffer.Target.Structured
                , idRequestsBlockSize * 2 + pairRequestsBlockSize * 2
                , sizeof(uint));
            _gpuRequests.name = "_gpuRequests";

            // Make sure memory is cleared before streaming contributions
            var zeroBufferContent = new uint[_gpuRequests.count];
            fixed (uint* p = new Span<uint>(zeroBufferContent))
            {
                UnsafeUtility.MemSet(p, 0, _gpuRequests.count * sizeof(uint));
            }

            // Uploading zeros makes every block count read 0 until the streaming kernels write
            // real requests.
            _gpuRequests.SetData(zeroBufferContent);

            // The camera buffer is rebuilt and flushed inside each OnBeginCamera. The frame buffer
            // is filled by Update and executed once in OnBeginFrame.
            _cameraAdditionalCmdBuffer = new CommandBuffer();
            _cameraAdditionalCmdBuffer.name = "_cameraAdditionalCmdBuffer";
            _frameAdditionalCmdBuffer = new CommandBuffer();
            _frameAdditionalCmdBuffer.name = "_frameAdditionalCmdBuffer";
            _hasFrameCommandsToExecute = false;
            _quadtreeNodesUpdateWasRun = false;
            // Unload removes these same handlers, so each PostLoad and Unload pair leaves no
            // duplicate subscription behind.
            RenderPipelineManager.beginContextRendering += OnBeginFrame;
            RenderPipelineManager.endContextRendering += OnEndFrame;
            RenderPipelineManager.beginCameraRendering += OnBeginCamera;

            // Native support for GPU to CPU readback 
            _gpuRequestsNative = Drasario.Graphics.NativeUnityResource.GraphicsBuffer.Create(_gpuRequests);

            // The readback holds exactly as many uints as the request buffer, so the block offsets
            // used in Update line up with it.
            _gpuRequestsReadback = GraphicsReadback<uint>.Create((uint) _gpuRequests.count);
            _readbackEnabled = true;

            // Texture2DArrays for terrain textures
            // BC5 compressed normal maps only when copy buffer to texture is supported, uncompressed otherwise
            GraphicsFormat normalMapFmt = GraphicsFormat.RG_BC5_UNorm;
            // BC5 normals are used only when the quality setting asks for compression and the
            // platform can copy buffers into textures. Otherwise the array uses uncompressed
            // RGBA8.
            bool compressNormals = terrainQuality.CompressGPUGeneratedNormalMaps && NativeFallbackHelper.IsCopyBufferToTextureSupported();
            if (!compressNormals)
            {
                normalMapFmt = GraphicsFormat.R8G8B8A8_UNorm;
            }

            // The block-compressed arrays (BC7, and BC5 for normals) take their side through
            // GetMultipleUp with 4. The uncompressed height and splat arrays use TextureSideSize
            // directly, and height adds HeightmapAdditionnalSize.
            if (_albedoTextureArray == null || _albedoTextureArray.TextureArray == null)
                _albedoTextureArray = new TerrainTextureArray(
                    TerrainHelpers.GetMultipleUp(TerrainBigFile.TextureSideSize, 4), maxTextureElements, GraphicsFormat.RGBA_BC7_SRGB); // sRGB texture ;

            if (_normalTextureArray == null || _normalTextureArray.TextureArray == null)
                _normalTextureArray = new TerrainTextureArray(
                    TerrainHelpers.GetMultipleUp(TerrainBigFile.TextureSideSize, 4),
                    maxTextureElements, normalMapFmt);

            if (_heightTextureArray == null || _heightTextureArray.TextureArray == null)
                _heightTextureArray = new TerrainTextureArray(TerrainBigFile.TextureSideSize + TerrainBigFile.HeightmapAdditionnalSize, maxTextureElements,
                    GraphicsFormat.R32_SFloat);
            if (_splatTextureArray == null || _splatTextureArray.TextureArray == null)
                _splatTextureArray = new TerrainTextureArray(TerrainBigFile.TextureSideSize, maxTextureElements / 2, GraphicsFormat.R8_UNorm);
            if (_densityTextureArray == null || _densityTextureArray.TextureArray == null)
                _densityTextureArray = new TerrainTextureArray(
                    TerrainHelpers.GetMultipleUp(TerrainBigFile.TextureSideSize, 4), maxTextureElements / 2, GraphicsFormat.RGBA_BC7_UNorm); // BC7
            if (_mraoTextureArray == null || _mraoTextureArray.TextureArray == null)
                _mraoTextureArray = new TerrainTextureArray(
                    TerrainHelpers.GetMultipleUp(TerrainBigFile.TextureSideSize, 4), maxTextureElements, GraphicsFormat.RGBA_BC7_UNorm); // BC7

            // The native wrapper exists only for the BC5 case. Unload resets it to default either
            // way.
            if (compressNormals)
            {
                // native normal map support
                _normalTextureArrayNative = Drasario.Graphics.NativeUnityResource.Texture2DArray.Create(_normalTextureArray.TextureArray);
            }

            _albedoTextureArray.TextureArray.name = "_albedoTextureArray";
            _normalTextureArray.TextureArray.name = "_normalTextureArray";
            _heightTextureArray.TextureArray.name = "_heightTextureArray";
            _splatTextureArray.TextureArray.name = "_splatTextureArray";
            _densityTextureArray.TextureArray.name = "_densityTextureArray";
            _mraoTextureArray.TextureArray.name = "_mraoTextureArray";

            // Persistent allocation with MaximumLoadedNodes capacity. Unload disposes it.
            _lod0LoadedNodes = new UnsafeHashSet<int>(maxTextureElements, Allocator.Persistent);

            // Unload disposes all three kernels, so each new load finds them invalid and creates
            // them again from the big file's shaders.
            if (!ComputeKernel.IsValid(in _buildNormalMapKernel))
            {
                _buildNormalMapKernel =
                    ComputeKernel.TryCreate(TerrainBigFile.BuildNormalMapShader, "NormalmapFromHeightmap");
            }

            if (!ComputeKernel.IsValid(in _nodesStreamingRequestsFrameStartKernel))
            {
                _nodesStreamingRequestsFrameStartKernel =
                    ComputeKernel.TryCreate(TerrainBigFile.TerrainNodesStreamingRequestsShader, "NodesStreamingRequestsFrameStart");
            }
            if (!ComputeKernel.IsValid(in _nodesStreamingRequestsFrameEndKernel))
            {
                _nodesStreamingRequestsFrameEndKernel =
                    ComputeKernel.TryCreate(TerrainBigFile.TerrainNodesStreamingRequestsShader, "NodesStreamingRequestsFrameEnd");
            }

            // Allocate fast access memory to tile id to move
            _rtNodesToLoad = new List<int>(maxTextureElements);
            // The unload list gets the same capacity as the load list.
            _rtNodesToUnload = new List<int>(maxTextureElements);

            // Physical Loaded/Unloading counter initialize
            _nbNodesLoaded = 0;
            // The counters start from zero for the new file. Loads still counted from a previous
            // file were required to reach zero before the reload.
            _nbNodesRejectedForLoading = 0;
            _nbNodesLoading = 0;
            _nbNodesUnloading = 0;
        }

        /// <summary>
        /// Releases everything PostLoad created and unloads the given file, checking each field for
        /// null so it can run on a partly built or already empty loader. The static texture arrays
        /// are kept, and the caller's reference is not cleared.
        /// </summary>
        private void Unload(ref TerrainBigFile terrainBigFile)
        {
            _isTerrainUnloading = true;
            // The terrain shader keyword is turned off for the whole unload, and nothing in Unload
            // turns it back on.
            Shader.SetKeyword(ref TerrainGlobals.Keywords.DrasarioTerrainEnabled, false);

            if (terrainBigFile != null)
            {
                terrainBigFile.Unload();
            }

            if (_patchMesh != null)
            {
                DestroyImmediate(_patchMesh);
                _patchMesh = null;
            }

            // Release drawcall indirect data
            if (AsyncIndirectBuffer.IsValid(in _indirectDrawArgsFarAndNear))
            {
                // The handle is reset to default so AsyncIndirectBuffer.IsValid reports false on a
                // later Unload.
                AsyncIndirectBuffer.Dispose(ref _indirectDrawArgsFarAndNear);
                _indirectDrawArgsFarAndNear = default;
            }

            // Release GPU data on device
            if (_tempBuffCountA != null)
            {
                _tempBuffCountA.Release();
                _tempBuffCountA = null;
            }

            if (_tempBuffCountB != null)
            {
                _tempBuffCountB.Release();
                _tempBuffCountB = null;
            }

            if (_tempBuffBuildNodeListDataA != null)
            {
                _tempBuffBuildNodeListDataA.Release();
                _tempBuffBuildNodeListDataA = null;
            }

            if (_tempBuffBuildNodeListDataB != null)
            {
                _tempBuffBuildNodeListDataB.Release();
                _tempBuffBuildNodeListDataB = null;
            }

            if (_tempBuffBuildDisplacementSubPatchesDataA != null)
            {
                _tempBuffBuildDisplacementSubPatchesDataA.Release();
                _tempBuffBuildDisplacementSubPatchesDataA = null;
            }

            if (_tempBuffBuildDisplacementSubPatchesDataB != null)
            {
                _tempBuffBuildDisplacementSubPatchesDataB.Release();
                _tempBuffBuildDisplacementSubPatchesDataB = null;
            }
            
            if (_patchesToStitch != null)
            {
                _patchesToStitch.Release();
                _patchesToStitch = null;
            }

            if (_patchesToStitchCount != null)
            {
                _patchesToStitchCount.Release();
                _patchesToStitchCount = null;
            }

            if (_buildNodeListResultData != null)
            {
                _buildNodeListResultData.Release();
                _buildNodeListResultData = null;
            }

            if (_buildNodeListResultCount != null)
            {
                _buildNodeListResultCount.Release();
                _buildNodeListResultCount = null;
            }

            // Quad tree data
            if (_quadTreeCPUWriteGPUReadNodesData != null)
            {
                _quadTreeCPUWriteGPUReadNodesData.Release();
                _quadTreeCPUWriteGPUReadNodesData = null;
            }

            if (_quadTreeGPUWriteNodesData != null)
            {
                _quadTreeGPUWriteNodesData.Release();
                _quadTreeGPUWriteNodesData = null;
            }

            // Culling result
            if (_tilesCullingResultData != null)
            {
                _tilesCullingResultData.Release();
                _tilesCullingResultData = null;
            }

            if (_tilesCullingResultCount != null)
            {
                _tilesCullingResultCount.Release();
                _tilesCullingResultCount = null;
            }

            if (_patchesToDrawFar != null)
            {
                _patchesToDrawFar.Release();
                _patchesToDrawFar = null;
            }

            if (_patchesToDrawNear != null)
            {
                _patchesToDrawNear.Release();
                _patchesToDrawNear = null;
            }

            if (_indirectComputeArgs != null)
            {
                _indirectComputeArgs.Release();
                _indirectComputeArgs = null;
            }

            // 2D
            if (_tilesCorners != null)
            {
                _tilesCorners.Release();
                _tilesCorners = null;
            }

            // GPU tile count writes logic for loading/unloading
            if (_gpuRequests != null)
            {
                // Readback is disabled first so that BuildFrameCommandBuffer records no copy from
                // the freed buffer. The native wrapper and readback are then disposed before the
                // managed buffer is released.
                _readbackEnabled = false;
                Drasario.Graphics.NativeUnityResource.GraphicsBuffer.Dispose(ref _gpuRequestsNative);
                GraphicsReadback<uint>.Dispose(ref _gpuRequestsReadback);

                _gpuRequests.Release();
                _gpuRequests = null;
            }

            // In C#, removing a handler that was never added has no effect, so this is harmless
            // when PostLoad never ran.
            RenderPipelineManager.beginContextRendering -= OnBeginFrame;
            RenderPipelineManager.endContextRendering -= OnEndFrame;
            RenderPipelineManager.beginCameraRendering -= OnBeginCamera;

            if (_cameraAdditionalCmdBuffer != null)
            {
                _cameraAdditionalCmdBuffer.Release();
                _cameraAdditionalCmdBuffer = null;
            }

            if (_frameAdditionalCmdBuffer != null)
            {
                _frameAdditionalCmdBuffer.Release();
                _frameAdditionalCmdBuffer = null;
            }

            if (_lodMap != null)
            {
                DestroyImmediate(_lodMap);
                _lodMap = null;
            }

            _normalTextureArrayNative = default;

            // Every camera RVT and every pooled RVT is released here. GetViewRVT creates fresh
            // ones for the next file.
            foreach (var kp in _rvtEntries)
            {
                var rvt = kp.Value._rvt;
                if (rvt != null)
                {
                    rvt.Release();
                }
            }

            _rvtEntries.Clear();
            
            for (int i = 0; i < _rvtPool.Count; i++)
            {
                _rvtPool[i]?.Release();
            }

            _rvtPool.Clear();

            // Disposed along with the kernels. PostLoad allocates them again for the next file.
            _lod0LoadedNodes.Dispose();
            ComputeKernel.Dispose(ref _buildNormalMapKernel);

            ComputeKernel.Dispose(ref _nodesStreamingRequestsFrameStartKernel);
            ComputeKernel.Dispose(ref _nodesStreamingRequestsFrameEndKernel);

            if (_rtNodesToLoad != null)
            {
                _rtNodesToLoad.Clear();
                _rtNodesToLoad = null;
            }

            if (_rtNodesToUnload != null)
            {
                _rtNodesToUnload.Clear();
                _rtNodesToUnload = null;
            }
            
            // Lowered again only after every release above has finished.
            _isTerrainUnloading = false;
        }

        // Create the quad tree nodes GPU buffers and initialize their CPU side cache
        private void CreateQuadTreeNodesGPUData()
        {
            // The CPU-writable node buffer and the GPU-written node buffer each hold one record
            // per quadtree node.
            _quadTreeCPUWriteGPUReadNodesData = new GraphicsBuffer(GraphicsBuffer.Target.Structured,
                GraphicsBuffer.UsageFlags.None
                , TerrainBigFile.QuadTreeNodeCount
                , QuadTreeCPUWriteGPUReadNodeGPUData.Stride);
            _quadTreeCPUWriteGPUReadNodesData.name = "_quadTreeCPUWriteGPUReadNodesData";
            _quadTreeGPUWriteNodesData = new GraphicsBuffer(GraphicsBuffer.Target.Structured
                , GraphicsBuffer.UsageFlags.None
                , TerrainBigFile.QuadTreeNodeCount
                , QuadTreeGPUWriteNodeGPUData.Stride);
            _quadTreeGPUWriteNodesData.name = "_quadTreeGPUWriteNodesData";

            // Rebuilt on each load. Every texture index starts at -1 and flags at 0, so no node
            // claims a texture slice before loading.
            _quadTreeCPUData = new QuadTreeCPUWriteGPUReadNodeGPUData[TerrainBigFile.QuadTreeNodeCount];
            for (int i = 0; i < TerrainBigFile.QuadTreeNodeCount; i++)
            {
                _quadTreeCPUData[i] = new QuadTreeCPUWriteGPUReadNodeGPUData();
                _quadTreeCPUData[i].albedoTextureIndex = -1;
                _quadTreeCPUData[i].heightTextureIndex = -1;
                _quadTreeCPUData[i].normalTextureIndex = -1;
                _quadTreeCPUData[i].splatTextureIndex = -1;
                _quadTreeCPUData[i].densityTextureIndex = -1;
                _quadTreeCPUData[i].MRAOTextureIndex = -1;
            }

            // Marks nodes that have data to stream. Uploading the whole array here gives the GPU a
            // complete initial state.
            for (int i = 0; i < TerrainBigFile.QuadTreeNodeCount; i++)
            {
                if (TerrainBigFile.NodesLinearDirectAccess[i].GpuDataLoader.HasData)
                {
                    _quadTreeCPUData[i].flags |= (int) QuadTreeNodeFlag.NodeHasData;
                }
            }

            QuadTreeCPUWriteGPUReadNodesData.SetData(_quadTreeCPUData);
        }

        // Call dependencies on post culling LOD tree update step
        private unsafe void TreatNodesToLoad(uint* nodes)
        {
            if (TerrainBigFile == null)
            {
                return;
            }
            TerrainQuality terrainQuality = TrueSingleton<TerrainGlobals>.Instance.TerrainQuality;
            if (terrainQuality == null)
            {
                return;
            }

            // The first uint of the block is the request count, and the node ids follow from
            // nodes[1].
            uint readBackCount = *nodes;

            // As we count here pending loading tile request, we deduct loading tiles count and technically don't make a difference between loaded and loading data, by the way => it also avoid instability when fast moving the camera (loading lags)

            // Compute availability of load write left, budget is dynamic to adapt to available bandwith and prevent any OutOfSpaceException (max < queueSize)
            uint availableNodesLoading = (uint) Math.Max(0, terrainQuality.MaximumLoadedNodes - (NbNodesLoaded + NbNodesLoading));
            // The budget counts loaded and loading nodes together and clamps at 0 before the cast
            // to uint. With a maximum of 256, 200 loaded and 30 loading, 26 slots remain; 40
            // requests then load the first 26 and record 14 as rejected.
            _nbNodesRejectedForLoading = 0;
            if (availableNodesLoading < readBackCount)
            {
                _nbNodesRejectedForLoading = (int) (readBackCount - availableNodesLoading);
                readBackCount = availableNodesLoading;
            }

            for (int i = 0; i < readBackCount; i++)
            {
                uint tileID = nodes[i + 1];
                // Requests past the budget are dropped for this frame. The GPU is left to request
                // them again later.
                TerrainBigFile.NodesLinearDirectAccess[(int)tileID].LoadGPUData();
            }
        }

        private unsafe void TreatNodesToUnload(uint* nodes)
        {
            if (TerrainBigFile == null)
            {
                return;
            }
            // The first uint is the unload count, followed by that many node ids, all unloaded
            // without a budget check.
            _nbNodesUnloading = (int) (*nodes);
            for (int i = 0; i < _nbNodesUnloading; i++)
            {
                uint tileID = nodes[i + 1];
                TerrainBigFile.NodesLinearDirectAccess[(int)tileID].UnloadGPUData();
            }
            // Runs after the unloads of this frame. The callbacks must not add or remove entries
            // of this dictionary, because changing a Dictionary during foreach throws
            // InvalidOperationException.
            foreach (var kp in _nodesGPULoadingsToValidate)
            {
                kp.Value.Invoke();
            }

            _nodesGPULoadingsToValidate.Clear();
        }

        /// <summary>
        /// Each request is a (node id, mask) pair. For every MultiInstanceSpawnSeed of the node
        /// with a living instance, the mask is added to that instance batch's layer mask. The
        /// node's GPU flags change only if it has seeds and every seed has a living instance;
        /// otherwise the GPU request is not acknowledged.
        /// </summary>
        private unsafe void TreatNodesVisibilityToSet(uint* nodes)
        {
            if (TerrainBigFile == null)
            {
                return;
            }
            if (TrueSingleton<TerrainGlobals>.Instance.TerrainQuality == null)
            {
                return;
            }

            uint readBackCount = *nodes;

            for (int i = 0; i < readBackCount; i++)
            {
                // Pair i sits at 1 + 2i and 2 + 2i after the count, so pair 0 reads nodes[1] and
                // nodes[2], and pair 1 reads nodes[3] and nodes[4].
                uint tileID = nodes[(i * 2) + 1];
                uint visMask = nodes[(i * 2) + 1 + 1];

                var seeds = TerrainBigFile.NodesLinearDirectAccess[(int)tileID]?.SpawnSeedsData?.SpawnSeedsData
                    ?.GetSpawnSeedsFromType<MultiInstanceSpawnSeed>();
                bool success = true;
                if (seeds != null)
                {
                    foreach (var unloadedSeedData in seeds)
                    {
                        if (_worldSpawner.TryGetLivingInstance(unloadedSeedData, out int livingInstantiation))
                        {
                            ClusterInstanceStreamerCPU.BatchHandle handle = new ClusterInstanceStreamerCPU.BatchHandle()
                                { index = (uint)livingInstantiation };
                            ClusterInstancing.SetLayerMaskToBatch(in handle, visMask);
                        }
                        else
                        {
                            // A node is pending here?
                            success = false;
                        }
                    }
                }
                else
                {
                    success = false;
                }

                if (success)
                {
                    // The mask bits are ORed straight into flags. Then only element tileID is
                    // uploaded: SetData copies one element from array index tileID to buffer index
                    // tileID.
                    _quadTreeCPUData[tileID].flags |= (int)visMask;

                    QuadTreeCPUWriteGPUReadNodesData.SetData(_quadTreeCPUData, (int)tileID, (int)tileID, 1);
                }
            }
        }

        /// <summary>
        /// Same walk as TreatNodesVisibilityToSet, except that the mask is removed from each batch
        /// and cleared from the node flags, and flags change only if every seed had a living
        /// instance.
        /// </summary>
        private unsafe void TreatNodesVisibilityToClear(uint* nodes)
        {
            if (TerrainBigFile == null)
            {
                return;
            }
            if (TrueSingleton<TerrainGlobals>.Instance.TerrainQuality == null)
            {
                return;
            }

            uint readBackCount = *nodes;
            for (int i = 0; i < readBackCount; i++)
            {
                uint tileID = nodes[(i * 2) + 1];
                uint visMask = nodes[(i * 2) + 1 + 1];
                
                var seeds = TerrainBigFile.NodesLinearDirectAccess[(int)tileID]?.SpawnSeedsData?.SpawnSeedsData
                    ?.GetSpawnSeedsFromType<MultiInstanceSpawnSeed>();
                bool success = true;
                if (seeds != null)
                {
                    foreach (var unloadedSeedData in seeds)
                    {
                        if (_worldSpawner.TryGetLivingInstance(unloadedSeedData, out int livingInstantiation))
                        {
                            ClusterInstanceStreamerCPU.BatchHandle handle = new ClusterInstanceStreamerCPU.BatchHandle()
                                { index = (uint)livingInstantiation };
                            ClusterInstancing.UnsetLayerMaskToBatch(in handle, visMask);
                        }
                        else
                        {
                            // A node is pending here?
                            success = false;
                        }
                    }
                }
                else
                {
                    success = false;
                }
                
                if (success)
                {
                    // Clears only the mask's bits and keeps the state bits and any other layer
                    // bits.
                    _quadTreeCPUData[tileID].flags &= ~(int)visMask;

                    QuadTreeCPUWriteGPUReadNodesData.SetData(_quadTreeCPUData, (int)tileID, (int)tileID, 1);
                }
            }
        }

        /// <summary>
        /// Binds the terrain globals for this camera, executes them in the camera's context and
        /// clears the buffer, so commands never build up across cameras.
        /// </summary>
        private void OnBeginCamera(ScriptableRenderContext context, Camera camera)
        {
            if (_cameraAdditionalCmdBuffer != null) // Perf wise if we do that teach us that binding DATA is better to do per frame
            {
                _cameraAdditionalCmdBuffer.BeginSample("TerrainLoader-OnBeginCamera");
                TrueSingleton<TerrainGlobals>.Instance.BindToShaders(_cameraAdditionalCmdBuffer, _terrainBigFile, camera);
                _cameraAdditionalCmdBuffer.EndSample("TerrainLoader-OnBeginCamera");

                context.ExecuteCommandBuffer(_cameraAdditionalCmdBuffer);
                _cameraAdditionalCmdBuffer.Clear();
            }
        }

        /// <summary>
        /// Moves the disabled camera's RVT into the pool instead of releasing it. GetViewRVT reuses
        /// it after rebuilding its pages.
        /// </summary>
        private void OnCameraDisabled(DrasarioSRPCamera drasarioCamera)
        {
            if (drasarioCamera == null)
                return;
            
            var cam = drasarioCamera.Camera;
            if (cam == null)
                return;

            var camID = cam.GetInstanceID();
            if (_rvtEntries.TryGetValue(camID, out var rvtEntry))
            {
                if (rvtEntry?._rvt != null)
                {
                    // Just put it back in the pool, will be rebuilt and not destroyed
                    _rvtPool.Add(rvtEntry._rvt);
                }

                _rvtEntries.Remove(camID);
            }
        }

        // O(n) but only when a camera is unavailable, and n is usually < 4
        private void DestroyNoMoreUsedRVTs()
        {
            // Can't use dictionary while iterating so use this
            Span<int> arrayRVTEntriesToRemove = stackalloc int[8];
            int renderedFrameCount = Time.renderedFrameCount;
            int rvtEntriesFilled = 0;
            int rvtEntriesMax = arrayRVTEntriesToRemove.Length;
            
            foreach (var kp in _rvtEntries)
            {
                // Destroy camera related RVT if this camera is not requested
                // This frame for a while, corresponding UI camera is destroyed
                if (renderedFrameCount - kp.Value._lastRequestedFrame > UNUSED_RVT_FRAME_COUNT_BEFORE_DESTROY &&
                    rvtEntriesFilled < rvtEntriesMax)
                {
                    arrayRVTEntriesToRemove[rvtEntriesFilled++] = kp.Key;
                }
            }

            for (int i = 0; i < rvtEntriesFilled; i++)
            {
                // The keys were collected from the dictionary this same frame, so the indexer
                // finds them.
                var rvtEntry = _rvtEntries[arrayRVTEntriesToRemove[i]];
                if (rvtEntry != null)
                {
                    // Unlike OnCameraDisabled, this releases the RVT instead of pooling it.
                    rvtEntry._rvt.Release();
                    _rvtEntries.Remove(arrayRVTEntriesToRemove[i]);
                }
            }
        }

        /// <summary>
        /// Records, in order: globals binding, the end-of-frame kernel (only after a quadtree
        /// update), the copy of _gpuRequests into the readback, and the start-of-frame kernel. The
        /// readback therefore captures the requests as the end kernel left them, before the start
        /// kernel runs.
        /// </summary>
        private void BuildFrameCommandBuffer()
        {
            if (_frameAdditionalCmdBuffer != null) // Perf wise if we do that teach us that binding DATA is better to do per frame
            {
                // Require here to use running globals datas to bind and execute it (GPU to CPU readback first and independant in its frame life cycle)
                TrueSingleton<TerrainGlobals>.Instance.BindToShaders(_frameAdditionalCmdBuffer, _terrainBigFile, null);

                if (StreamingEnabled && _quadtreeNodesUpdateWasRun)
                {
                    _frameAdditionalCmdBuffer.BeginSample(
                        "Terrain nodes streaming requests frame end");
                        
                    // Both kernels bind the same request buffer and node count and are dispatched
                    // over QuadTreeNodeCount along x.
                    _nodesStreamingRequestsFrameEndKernel.SetComputeBufferParam(_frameAdditionalCmdBuffer,
                        Uniforms.GpuRequestsProperty, GPURequests);
                    _frameAdditionalCmdBuffer.SetComputeIntParam(_nodesStreamingRequestsFrameEndKernel.ComputeShader, Uniforms.QuadTreeNodesCountProperty, TerrainBigFile.QuadTreeNodeCount);
                        
                    _nodesStreamingRequestsFrameEndKernel.CeilDispatch(
                        _frameAdditionalCmdBuffer
                        , TerrainBigFile.QuadTreeNodeCount
                        , 1
                        , 1);            


                    _frameAdditionalCmdBuffer.EndSample("Terrain nodes streaming requests frame end");
                }

               _frameAdditionalCmdBuffer.BeginSample("Native readback copy");
               // Skipped once Unload has disabled readback or released the request buffer.
               if (_readbackEnabled && _gpuRequests != null)
               {
                   GraphicsReadback<uint>.CopyToReadback(ref _gpuRequestsReadback, in _gpuRequestsNative, _frameAdditionalCmdBuffer, Drasario.Graphics.NativeGraphics.ResourceStageFlags.Transfer);
               }
               _frameAdditionalCmdBuffer.EndSample("Native readback copy");

               _frameAdditionalCmdBuffer.BeginSample(
                   "Terrain nodes streaming requests frame start");
               _nodesStreamingRequestsFrameStartKernel.SetComputeBufferParam(_frameAdditionalCmdBuffer, Uniforms.GpuRequestsProperty, GPURequests);
               _frameAdditionalCmdBuffer.SetComputeIntParam(_nodesStreamingRequestsFrameStartKernel.ComputeShader, Uniforms.QuadTreeNodesCountProperty, TerrainBigFile.QuadTreeNodeCount);
               _nodesStreamingRequestsFrameStartKernel.CeilDispatch(
                   _frameAdditionalCmdBuffer
                   , TerrainBigFile.QuadTreeNodeCount
                   , 1
                   , 1);
               _frameAdditionalCmdBuffer.EndSample("Terrain nodes streaming requests frame start");

                // Arms OnBeginFrame and consumes the quadtree update flag, so the end kernel runs
                // only for frames where an update was reported.
                _hasFrameCommandsToExecute = true;
                _quadtreeNodesUpdateWasRun = false;
            }
        }

        /// <summary>
        /// Executes the frame buffer at most once per Update. The flag keeps a second context
        /// rendering in the same frame from executing the now-cleared buffer again.
        /// </summary>
        private void OnBeginFrame(ScriptableRenderContext context, List<Camera> cameras)
        {
            if (_frameAdditionalCmdBuffer != null && _hasFrameCommandsToExecute) // Perf wise if we do that teach us that binding DATA is better to do per frame
            {
                context.ExecuteCommandBuffer(_frameAdditionalCmdBuffer);
                _frameAdditionalCmdBuffer.Clear();
                _hasFrameCommandsToExecute = false;
            }
        }

        private void OnEndFrame(ScriptableRenderContext context, List<Camera> cameras)
        {
        }

        #endregion

        #region Utility functions

        private async void PreloadData()
        {
        }
        #endregion
    }
}
