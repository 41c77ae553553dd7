/*
 * Keeps the billboards of a track in a list of BillboardArea objects, each holding up to
 * BLOCK_COUNT_BY_AREA BillboardBlocks that share one material and render-queue offset. It also
 * lends pooled game objects, meshes, mesh data, billboards, blocks, areas and typed arrays to
 * those objects and takes them back. Track events reach the instance through static handlers that
 * look the component up on the current track's GameObject. Before a deform the root object and
 * pools are rebuilt and all areas released; after it areas are finalized and shown. Streamed
 * blocks are finalized or uninstalled one by one. In TimeSliced mode a coroutine sorts the areas
 * and updates blocks across frames, and block events can interrupt that pass.
 */
namespace Drasario.TrackCommon
{
    using Drasario.Common;

    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using UnityEngine;

    /// <summary>
    /// Attached to the track's GameObject: the static event handlers find it there with
    /// GetComponent, and if it is absent they do nothing.
    /// </summary>
    [AddComponentMenu("TrackCommon/BillboardTrackManager(TrackCommon)")]
    public class BillboardTrackManager : MonoBehaviour
    {
        //STATIC
        //-----------------------

        public const int BLOCK_COUNT_BY_AREA = 8;

        public const string DEFAULT_SHADER_NAME = "Drasario/3D/Standard";

        /// <summary>
        /// Set from Application.isPlaying in StaticConstructor. When true, the update coroutine
        /// does no work, stats are collected after a deform, and the billboard pool is not
        /// prefilled.
        /// </summary>
        public static bool EditorMode;

		/// <summary>
		/// Reset to zero on every pre- and post-deform. It is static, so all instances share it.
		/// </summary>
		public static int CurrentMesh;

        /// <summary>
        /// Recomputed in OnTrackPostDeformEvent as the sum of BillboardsCount over every non-null
        /// block of every area.
        /// </summary>
        public static int MeshCount;

		/// <summary>
		/// Records whether the editor is not playing. When TrackPlugin.Proxy is set, it also
		/// subscribes the four static handlers below to CurrentTrack's deform and block events.
		/// </summary>
		private static void StaticConstructor()
        {
            EditorMode = !Application.isPlaying;

			if (TrackPlugin.Proxy != null)
            {
                CurrentTrack.StaticPostDeformEvent += OnStaticTrackPostDeformEvent;
                CurrentTrack.StaticPreDeformEvent += OnStaticTrackPreDeformEvent;
                CurrentTrack.BlockPreUninstallEvent += OnStaticPreUninstallBlock;
                CurrentTrack.BlockPostDeformEvent += OnStaticPostDeformBlock;
            }
        }
        
        //UNIFORMS
        //-----------------------

        public static class Uniforms
        {
            public static readonly int UnityLightmapSTId = Shader.PropertyToID("unity_LightmapST");
            public static readonly int LightmapChannelMaskId = Shader.PropertyToID("lightmapChannelMask");
            public static readonly int TangentPositionPropertyId = Shader.PropertyToID("_tangentPosition");
        }

        //EVENTS
        //-----------------------

        public static void OnStaticTrackPreDeformEvent()
        {
            // The instance is looked up on each event rather than cached, so the handler follows
            // whichever GameObject CurrentTrack points to at that moment.
            BillboardTrackManager instace = CurrentTrack.GameObject.GetComponent<BillboardTrackManager>();
            if (instace != null)
            {
                instace.OnTrackPreDeformEvent();
            }
        }

        public static void OnStaticTrackPostDeformEvent()
        {
            BillboardTrackManager instace = CurrentTrack.GameObject.GetComponent<BillboardTrackManager>();
            if (instace != null)
            {
                instace.OnTrackPostDeformEvent();
            }
        }

        public static void OnStaticPreUninstallBlock(int blockIndex)
        {
            BillboardTrackManager instace = CurrentTrack.GameObject.GetComponent<BillboardTrackManager>();
            if (instace != null)
            {
                instace.OnPreUninstallBlock(blockIndex);
            }
        }

        public static void OnStaticPostDeformBlock(int blockIndex)
        {
            BillboardTrackManager instace = CurrentTrack.GameObject.GetComponent<BillboardTrackManager>();
            if (instace != null)
            {
                instace.OnPostDeformBlock(blockIndex);
            }
        }

        //ENUMS
        //-----------------------

        public enum SortMode
        {
            BackToFront,
            FrontToBack
        }
        public enum BillboardRenderType
        {
            Transparent,
            Opaque
        }

        /// <summary>
        /// TimeSliced runs the UpdateBillboards coroutine from Start and Update. Direct shows and
        /// sorts everything in OnPreRender. With None, areas are shown immediately when a block is
        /// installed or uninstalled.
        /// </summary>
        public enum UpdateMode
        {
            TimeSliced,
            Direct,
            None
        }

        //PROPERTIES
        //-----------------------

        public bool SafeSort { get { return _safeSort; } }
        public SortMode BillboardSortMode { get { return _sortMode; } }

        public BillboardRenderType RenderType { get { return _renderType; } }

        public Vector3 CameraPosition { get { return _cameraPosition; } }
        public int CameraCurrentBlockIndex { get { return _cameraCurrentBlockIndex; } }

        public int BillboardsAreaCount { get { return _billboardsArea.Count; } }
        /// <summary>
        /// Returns a read-only wrapper around the live list, so later additions, removals and
        /// sorting show through it.
        /// </summary>
        public IList<BillboardArea> BillboardsArea { get { return _billboardsArea.AsReadOnly(); } }

        public Transform BillboardRoot { get { return _billboardRoot; } }
        public Texture2D Lightmap
        {
            get { return _lightmap; }
            set
            {
                _lightmap = value;
            }
        }

        public BillboardsStats BillboardStats { get { return _billboardStats; } }

        public BillboardMeshCache MeshCache { get { return _meshCache; } }
        
        // 카메라 거리별로 빌보드 정렬을 구하기 위해 나누는 분모.
        // 이 분모를 기준으로 몇 개로 블럭을 나눌 것인지 확인 가능
        public int SortDimension
        {
            // The proxy may overwrite the default of 1 metre. Truncation then applies: a
            // resolution of 1 gives 64, 0.5 gives 128, and 2.5 gives 25.6, which truncates to 25.
            get
            {
                float resolution = 1f;
                TrackPlugin.Proxy.GetBillboardSortResolutionInMeter(ref resolution);
                return (int)(64f / resolution);
            }
        }

        public bool DebugSort { get { return _debugSort; } }
        public bool DebugInstallation { get { return _debugInstallation; } }
        public bool DebugAllocation { get { return _debugAllocation; } }
        public bool AllBlocksVisible { get { return _allBlocksVisibles; } set { _allBlocksVisibles = value; } }
        public bool ForceLightmap { get { return _forceLightmap; } set { _forceLightmap = value; } }

		/// <summary>
		/// The add accessor removes the handler before adding it, so subscribing the same delegate
		/// twice still leaves a single registration.
		/// </summary>
		public event Action<BillboardArea> AddAreaEvent
        {
            add {
                _addAreaEvent -= value;
                _addAreaEvent += value;
            }
            remove {
                _addAreaEvent -= value;
            }
        }
        /// <summary>
        /// Uses the same remove-then-add pattern as AddAreaEvent. It is raised just before an
        /// emptied area is released to the pool.
        /// </summary>
        public event Action<BillboardArea> RemoveAreaEvent 
        {
            add {
                _removeAreaEvent -= value;
                _removeAreaEvent += value;
            }
            remove {
                _removeAreaEvent -= value;
            }
        }        

        //FIELDS
        //-----------------------

        [SerializeField]
        private bool _safeSort = false;
        [SerializeField]
        private SortMode _sortMode = SortMode.BackToFront;

        [SerializeField]
        private BillboardRenderType _renderType = BillboardRenderType.Transparent;

        [SerializeField]
        private UpdateMode _updateMode = UpdateMode.TimeSliced;

        [SerializeField]
        private BillboardsStats _billboardStats = new BillboardsStats();

        [SerializeField]
        private Texture2D _lightmap;

        [SerializeField]
        private Vector4 _lightmapScaleOffset = new Vector4(1f, 1f, 0f, 0f);

        //All Areas on Track
        private List<BillboardArea> _billboardsArea = new List<BillboardArea>();

        private Transform _billboardRoot;

        /// <summary>
        /// Stays at -1 until SortAreas first stores the track's nearest block to the camera target.
        /// </summary>
        private int _cameraCurrentBlockIndex = -1;
        private Vector3 _cameraPosition;
        /// <summary>
        /// Chooses the camera source in GetCameraMain: Camera.main when true,
        /// TrackPlugin.Proxy.CameraMain when false.
        /// </summary>
        private bool _cameraDirectAccess = false;

        private Transform _poolRoot;
        private GameObjectPool _gameObjectPool;
        private MeshPool _meshPool;
        private ObjectPool<BillboardMeshData> _meshDataPool;
        private ObjectPool<Billboard> _billboardPool;
        private ObjectPool<BillboardBlock> _billboardBlockPool;
        private ObjectPool<BillboardArea> _billboardAreaPool;
        
        private AlignedArrayPool<int> _bigIntArrayPool;
        private AlignedArrayPool<int> _smallIntArrayPool;
        private AlignedArrayPool<Vector2> _bigVector2ArrayPool;
        private AlignedArrayPool<Vector2> _smallVector2ArrayPool;
        private AlignedArrayPool<Vector3> _vector3ArrayPool;
        private AlignedArrayPool<Vector4> _vector4ArrayPool;
        private AlignedArrayPool<Color> _colorArrayPool;
        private AlignedArrayPool<Billboard> _billboardArrayPool;
        private AlignedArrayPool<BillboardBlock> _billboardBlockArrayPool;

        private MaterialPropertyBlock _materialPropertyBlock;

        private BillboardMeshCache _meshCache = new BillboardMeshCache();                
        private bool _allBlocksVisibles = false;
        private bool _forceLightmap = false;

        [SerializeField]
        private bool _debugSort = false;
        [SerializeField]
        private bool _debugInstallation = false;
        [SerializeField]
        private bool _debugAllocation = false;

        /// <summary>
        /// Set by the pre-deform handler and cleared by the post-deform handler. The coroutine
        /// skips its work while this is set.
        /// </summary>
        private bool _isDeforming;
        /// <summary>
        /// Goes true only at the end of OnTrackPostDeformEvent. Until then the coroutine idles even
        /// after it has started.
        /// </summary>
        private bool _isDeformed;

        private bool _stopUpdate;
        /// <summary>
        /// Set by block events while the coroutine exists. The coroutine checks it after each
        /// yield, drops the current pass and starts again from the first area.
        /// </summary>
        private bool _interruptUpdate;

        /// <summary>
        /// Non-null while the time-sliced coroutine is running. StopUpdateCoroutine nulls it so
        /// that Update can start a fresh one.
        /// </summary>
        private IEnumerator _updateCoroutine;

        /// <summary>
        /// Set at the end of OnDestroy. It ends the coroutine's outer while loop.
        /// </summary>
        private bool _destroyed;

        private Action<BillboardArea> _addAreaEvent;
        private Action<BillboardArea> _removeAreaEvent;

         //UNITY EVENTS
        //-----------------------

        public void Awake()
        {
            CreateMaterialPropertyBlock();
        }

        public void Start()
        {
            // The null check stops Start from launching a second coroutine if one already exists.
            if (_updateMode == UpdateMode.TimeSliced && _updateCoroutine == null)
            {
                _updateCoroutine = UpdateBillboards();
                StartCoroutine(_updateCoroutine);
            }
        }

        public void Update()
        {
            // Restarts the coroutine after it has been stopped, for example by ShowAllBillboards.
            // This needs a track instance, a camera, at least one area and StopUpdate not set. The
            // camera position is refreshed every frame here as well.
            if (_updateMode == UpdateMode.TimeSliced && CurrentTrack.HasInstance && !_stopUpdate)
            {
                Camera camera = GetCameraMain();
                if (camera != null && _billboardsArea.Count > 0)
                {
                    _cameraPosition = camera.transform.position;
                    if (_updateCoroutine == null)
                    {
                        _updateCoroutine = UpdateBillboards();
                        StartCoroutine(_updateCoroutine);
                    }
                }
            }
        }
        
        /// <summary>
        /// Unity calls OnPreRender on scripts attached to a camera. In Direct mode this object's
        /// own Camera position is used, and areas are sorted every render.
        /// </summary>
        protected void OnPreRender()
        {
            if (_updateMode == UpdateMode.Direct)
            {
                bool cullingInDirectMode = true;
                TrackPlugin.Proxy.GetBillboardVisibilityCullingInDirectMode(ref cullingInDirectMode);
				ShowAllBillboards(GetComponent<Camera>().transform.position, /*sort = */ true);
            }
        }

        public void OnDestroy()
        {
            // Clear runs first so that areas are released into the pools before ClearPools
            // discards them. Then the billboard root is destroyed, and _destroyed lets a
            // still-running coroutine leave its loop.
            Clear();

            ClearPools();
            _materialPropertyBlock = null;
            _meshCache = null;
            _billboardStats.Clear();
            _billboardStats = null;
            _lightmap = null;            
            _billboardsArea.Clear();
            _billboardsArea = null;                       

            if (_billboardRoot != null)
            {
                DestroyImmediate(_billboardRoot.gameObject);
                _billboardRoot = null;
            }

            _destroyed = true;
        }

        //METHODS
        //-----------------------


        public void CreateMaterialPropertyBlock() {    _materialPropertyBlock = new MaterialPropertyBlock();  }

        public void UpdateLightmap(GameObject instance)
        {
        }

        //Retrives the Billboard Area Object by index
        public BillboardArea GetBillboardArea(int index) { return _billboardsArea[index]; }

        public void ShowAllBillboards(Vector3 cameraPosition, bool sort = true)
        {
            // Stops the time-sliced coroutine so it cannot interleave with this full pass. In
            // TimeSliced mode Update starts a new one on a later frame.
            StopUpdateCoroutine();

            _cameraPosition = cameraPosition;
            if(sort) {
                SortAreas(_cameraPosition);
            }
            for (int i = 0, max = _billboardsArea.Count; i < max; ++i)
            {
                float sortThreshold = 64f;
                TrackPlugin.Proxy.GetBillboardSortThreshold(ref sortThreshold);

                // When sort is false, -1 is passed in place of the proxy's threshold. The
                // threshold defaults to 64 if the proxy leaves it unchanged.
                _billboardsArea[i].ShowAllBillboards(_cameraPosition, sort ? sortThreshold : -1f);
            }
        }

        public void HideAllBillboards()
        {
            StopUpdateCoroutine();

            for (int i = 0, max = _billboardsArea.Count; i < max; ++i) { _billboardsArea[i].HideAllBillboards(); }
        }

        public void ApplyLayerToBillboards(int layer)
        {
            for (int i = 0, max = _billboardsArea.Count; i < max; ++i)
            {
                if (_billboardsArea[i] != null) { _billboardsArea[i].SetLayer(layer); }
            }
        }

        /// <summary>
        /// Besides stopping the running coroutine, true also blocks Update from restarting it.
        /// Passing false lets it restart on the next frame.
        /// </summary>
        public void StopUpdate(bool stopped)
        {
            _stopUpdate = stopped;
            StopUpdateCoroutine();
        }

        public void DumpState()
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine("Billboards State : ");
            for (int i = 0, max = _billboardsArea.Count; i < max; ++i)
            {
                text.AppendLine("\t " + _billboardsArea[i].Name);
                text.AppendLine("\t Material " + _billboardsArea[i].Material.name);

                for (int j = 0; j < _billboardsArea[i].Blocks.Length; ++j)
                {
                    if (_billboardsArea[i].Blocks[j] != null)
                    {
                        text.AppendLine("\t\t Block_" + _billboardsArea[i].Blocks[j].BlockIndex.ToString());
                        text.AppendLine("\t\t\t Hidden : " + _billboardsArea[i].Blocks[j].Disabled.ToString());
                        text.AppendLine("\t\t\t Finalized : " + _billboardsArea[i].Blocks[j].IsFinalized.ToString());
                        text.AppendLine("\t\t\t Area : " + _billboardsArea[i].Blocks[j].Area.Name);
                    }
                }
            }
            IDrasarioLogger.Log<CommonRuntimeTags>(text.ToString());
        }

        /// <summary>
        /// Negates a comparison result in FrontToBack mode, so a 1 becomes -1 and the order
        /// reverses. In BackToFront mode the value passes through unchanged.
        /// </summary>
        public int _ApplySortOrder(int sortResult)
        {
            if (_sortMode == SortMode.FrontToBack)
            {
                return sortResult * -1;
            }
            return sortResult;
        }

        /// <summary>
        /// Only non-null, finalized areas count. The first one seeds the bounds so that the default
        /// zero-size box at the origin is not encapsulated. If no area qualifies, the default
        /// Bounds is returned.
        /// </summary>
        public Bounds ComputeBounds()
        {
            Bounds bounds = new Bounds();
            bool needInit = true;
            for (int i = 0, max = _billboardsArea.Count; i < max; ++i)
            {
                BillboardArea area = _billboardsArea[i];
                if (area != null && area.Finalized)
                {
                    if (needInit)
                    {
                        needInit = false;
                        bounds = area.Bounds;
                    }
                    else
                    {
                        bounds.Encapsulate(area.Bounds);
                    }
                }
            }
            return bounds;
        }

        /// <summary>
        /// Returns the first existing area that accepts a block for this material and offset.
        /// Otherwise it takes a new pooled area parented under _billboardRoot, appends it to the
        /// list and raises AddAreaEvent.
        /// </summary>
        public BillboardArea GetFreeBillboardArea(Material material, int renderQueueOffset)
        {
            int areasCount = _billboardsArea.Count;

            for (int y = 0; y < areasCount; ++y)
            {
                if (_billboardsArea[y] != null && _billboardsArea[y].CanAddBillboardBlock(material, renderQueueOffset))
                {
                    return _billboardsArea[y];
                }
            }

            BillboardArea area = GetBillboardArea(material, renderQueueOffset, _billboardRoot);
            _billboardsArea.Add(area);
            if( Utils.IsActionValid(ref _addAreaEvent) ) { _addAreaEvent(area); }
            return area;
        }


        /// <summary>
        /// Matches both material and render-queue offset exactly, and returns the first area's
        /// block found for that index, or null.
        /// </summary>
        public BillboardBlock GetBillboardBlock(int blockIndex, Material material, int renderQueueOffset)
        {
            for (int i = 0, max = _billboardsArea.Count; i < max; ++i)
            {
          
                if (_billboardsArea[i] != null && _billboardsArea[i].Material == material && _billboardsArea[i].RenderQueueOffset == renderQueueOffset)
                {
                    BillboardBlock block = _billboardsArea[i].GetBillboardBlock(blockIndex);
                    if (block != null)
                    {
                        return block;
                    }
                }
            }

            return null;
        }


        /// <summary>
        /// Reuses an existing block when there is one. Otherwise it adds the block to a free or
        /// newly created area, so one block index can appear in several areas with different
        /// materials.
        /// </summary>
        public BillboardBlock GetOrCreateBillboardBlock(int blockIndex, Material material, int renderQueueOffset)
        {
            BillboardBlock block = GetBillboardBlock(blockIndex, material, renderQueueOffset);
            if (block != null)
            {
                return block;
            }

            return GetFreeBillboardArea(material, renderQueueOffset).AddBillboardBlock(blockIndex);
        }


        /// <summary>
        /// Unlike GetBillboardBlock, this ignores the render-queue offset, so any area with the
        /// same material counts.
        /// </summary>
        public bool ContainsBillboardBlock(int blockIndex, Material material)
        {
            for (int i = 0, max = _billboardsArea.Count; i < max; ++i)
            {
                if (_billboardsArea[i] != null && _billboardsArea[i].Material == material && _billboardsArea[i].ContainsBillboardBlock(blockIndex))
                {
                    return true;
                }
            }
            return false;
        }


        public GameObject GetGameObject(string name)
        {
            // The object getters and releasers call CheckPools first. That lets them work before
            // the first deform, provided _billboardRoot is set.
            CheckPools();
            GameObject gameObj = _gameObjectPool.New();
            gameObj.name = name;
            return gameObj;
        }

        public void ReleaseGameObject(GameObject gameObject)
        {
            CheckPools();
            _gameObjectPool.Store(gameObject);
        }

        public Mesh GetMesh(string name)
        {
            CheckPools();
            Mesh mesh = _meshPool.New();
            mesh.name = name;
            return mesh;
        }

        /// <summary>
        /// The mesh goes back to the pool and is not destroyed, so callers must not keep using it
        /// after release.
        /// </summary>
        public void ReleaseMesh(Mesh mesh)
        {
            CheckPools();
            _meshPool.Store(mesh);
        }


        public BillboardMeshData GetMeshData()
        {
            CheckPools();
            BillboardMeshData meshData = _meshDataPool.New();
            meshData.Manager = this;
            return meshData;
        }

        /// <summary>
        /// Clears the data before pooling, so the next GetMeshData caller receives an emptied
        /// object with Manager reassigned.
        /// </summary>
        public void ReleaseMeshData(BillboardMeshData data)
        {
            CheckPools();
            data.Clear();
            _meshDataPool.Store(data);
        }


        public Billboard GetBillboard(BillboardBlock block)
        {
            CheckPools();
            Billboard billboard = _billboardPool.New();
            billboard.BillboardBlock = block;
            return billboard;
        }

        /// <summary>
        /// A null argument is ignored. Otherwise the billboard is Reset before it is stored, so
        /// pooled billboards carry no block reference.
        /// </summary>
        public void ReleaseBillboard(Billboard data)
        {
            if (data != null)
            {
                CheckPools();
                data.Reset();
                _billboardPool.Store(data);
            }
        }


        /// <summary>
        /// Overloads the lookup of the same name. This one always takes a fresh block from the pool
        /// and initializes it with the index and owning area, without searching.
        /// </summary>
        public BillboardBlock GetBillboardBlock(int blockIndex, BillboardArea area)
        {
            CheckPools();
            BillboardBlock block = _billboardBlockPool.New();
            block.Initialize(blockIndex, area);
            return block;
        }

        public void ReleaseBillboardBlock(BillboardBlock data)
        {
            if (data != null)
            {
                CheckPools();
                data.Reset();
                _billboardBlockPool.Store(data);
            }
        }


        /// <summary>
        /// Each area handed out is sized for BLOCK_COUNT_BY_AREA blocks and then bound to its
        /// material, queue offset and parent transform.
        /// </summary>
        public BillboardArea GetBillboardArea(Material material, int renderQueueOffset, Transform root)
        {
            CheckPools();
            BillboardArea area = _billboardAreaPool.New();
            area.AllocateMemory(this, BLOCK_COUNT_BY_AREA);
            area.Initialize(material, renderQueueOffset, root);
            return area;
        }

        public void ReleaseBillboardArea(BillboardArea data)
        {
            if (data != null)
            {
                CheckPools();
                data.Reset();
                _billboardAreaPool.Store(data);
            }
        }

        /// <summary>
        /// The array getters do not call CheckPools. They depend on the pools having been built by
        /// a pre-deform or an earlier object getter.
        /// </summary>
        public int[] GetBigIntArray(int size) {         return _bigIntArrayPool.New(size); }

        /// <summary>
        /// Returns null so callers can write field = ReleaseBigIntArray(field) and drop their
        /// reference in one step. A null array is ignored.
        /// </summary>
        public int[] ReleaseBigIntArray(int[] array)
        {
            if (array != null) {
                _bigIntArrayPool.Store(array);
            }
            return null;
        }

        public int[] GetSmallIntArray(int size) { return _smallIntArrayPool.New(size); }
        public int[] ReleaseSmallIntArray(int[] array)
        {
            if (array != null) {
                _smallIntArrayPool.Store(array);
            }
            return null;
        }

        public Vector2[] GetBigVector2Array(int size) { return _bigVector2ArrayPool.New(size); }
        public Vector2[] ReleaseBigVector2Array(Vector2[] array)
        {
            if (array != null) {
                _bigVector2ArrayPool.Store(array);
            }
            return null;
        }

        public Vector2[] GetSmallVector2Array(int size) { return _smallVector2ArrayPool.New(size); }

        public Vector2[] ReleaseSmallVector2Array(Vector2[] array)
        {
            if (array != null) {
                _smallVector2ArrayPool.Store(array);
            }
            return null;
        }

        public Vector3[] GetVector3Array(int size) { return _vector3ArrayPool.New(size); }
        /// <summary>
        /// The ReleaseArray overloads choose the pool by element type. Big and small int or Vector2
        /// arrays have separate named methods because they share an element type.
        /// </summary>
        public Vector3[] ReleaseArray(Vector3[] array)
        {
            if (array != null) {
                _vector3ArrayPool.Store(array);
            }
            return null;
        }
        
        public Vector4[] GetVector4Array(int size) { return _vector4ArrayPool.New(size); }
        public Vector4[] ReleaseArray(Vector4[] array)
        {
            if (array != null) {
                _vector4ArrayPool.Store(array);
            }
            return null;
        }

        public Color[] GetColorsArray(int size) { return _colorArrayPool.New(size); }
        public Color[] ReleaseArray(Color[] array)
        {
            if (array != null) {
                _colorArrayPool.Store(array);
            }
            return null;
        }
        public Billboard[] GetBillboardArray(int size) { return _billboardArrayPool.New(size); }

        public Billboard[] ReleaseArray(Billboard[] array)
        {
            if (array != null) {
                _billboardArrayPool.Store(array);
            }
            return null;
        }

        public BillboardBlock[] GetBillboardBlockArray(int size) { return _billboardBlockArrayPool.New(size); }
        public BillboardBlock[] ReleaseArray(BillboardBlock[] array)
        {
            if (array != null) {
                _billboardBlockArrayPool.Store(array);
            }
            return null;
        }


        //PRIVATE METHODS
        //-----------------------

        private IEnumerator UpdateBillboards()
        {
            // Runs until OnDestroy, at least one yield per iteration, so the work is spread across
            // frames.
            while (_destroyed == false)
            {
                _interruptUpdate = false;

                // Work happens only at runtime, once the track has finished deforming, while the
                // component is enabled and updates are not stopped.
                if (enabled && !_stopUpdate && !_isDeforming && _isDeformed && EditorMode == false)
                {
                    float billboardSortThresold = 64f;
                    TrackPlugin.Proxy.GetBillboardSortThreshold(ref billboardSortThresold);

                    Camera camera = GetCameraMain();
                    if (camera != null)
                    {
                        _cameraPosition = camera.transform.position;

                        // The visible-block list is handed to every area's PreUpdate along with
                        // the camera position and threshold.
                        List<int> visibleBlocks = GetVisibleBlocks();

                        // Sorting once per pass also reassigns each area's render queue by its new
                        // position in the list.
                        SortAreas(_cameraPosition);

                        for (int i = 0; i < _billboardsArea.Count; ++i)
                        {
                            // Rechecked because OnPreUninstallBlock can remove areas during a
                            // yield, shrinking the list under this loop.
                            if (i < _billboardsArea.Count)
                            {
                                BillboardArea currentArea = _billboardsArea[i];
                                currentArea.PreUpdate (visibleBlocks, _cameraPosition, billboardSortThresold);

                                for (int indexBlock = 0; indexBlock < currentArea.Blocks.Length; ++indexBlock)
                                {
                                    if (indexBlock < currentArea.Blocks.Length)
                                    {
                                        // A frame is yielded only when UpdateBlock reports true,
                                        // so blocks with nothing to do cost no extra frame.
                                        if (currentArea.UpdateBlock(indexBlock, _cameraPosition, billboardSortThresold))
                                        {
                                            yield return null;
                                            // After the yield, block events may have changed the
                                            // areas, so an interrupt abandons the rest of this
                                            // area.
                                            if (_interruptUpdate)
                                            {
                                                break;
                                            }
                                        }
                                    }
                                }

                                if (_interruptUpdate)
                                {
                                    break;
                                }

                                // Runs only when every block of the area was visited without an
                                // interrupt.
                                currentArea.PostUpdate();

                                yield return null;
                                if (_interruptUpdate)
                                {
                                    break;
                                }

                            }
                        }

                        // An interrupt restarts the pass from the first area without the trailing
                        // yield, since a yield has just happened.
                        if (_interruptUpdate)
                        {
                            continue;
                        }
                    } // camera

                }//isDeforming 

                yield return null;
            }//while
        }


        /// <summary>
        /// The list is ordered by BillboardArea's own comparison, then ApplyRenderQueue receives
        /// each area's index. The first area gets 0, the second 1, and so on.
        /// </summary>
        private void SortAreas(Vector3 cameraPosition)
        {
            _cameraCurrentBlockIndex = GetCameraCurrentBlockIndex();

            _billboardsArea.Sort();

            for (int i = 0, max = _billboardsArea.Count; i < max; ++i)
            {
                _billboardsArea[i].ApplyRenderQueue(i);
            }
        }

        private List<int> GetVisibleBlocks()
        {
            return null; 
        }

        private int GetCameraCurrentBlockIndex()
        {
            return CurrentTrack.GetCameraTargetNearestBlockIndex();
        }

        //EVENTS
        //-----------------------

        private void OnTrackPreDeformEvent()
        {
            // These flags keep the coroutine idle until OnTrackPostDeformEvent marks the track as
            // deformed again.
            _isDeformed = false;
            _isDeforming = true;

            if (_billboardRoot != null)
            {
                DestroyImmediate(_billboardRoot.gameObject);
                _billboardRoot = null;
            }
            // After its own root is destroyed, an existing object named Billboards in the scene is
            // reused if present; otherwise a new one is made.
            GameObject root = GameObject.Find("Billboards");

            if (root == null)
            {
                root = new GameObject("Billboards");
            }

            // Marked DontSave by flag and by tag so that the generated billboard hierarchy is not
            // written into the scene.
            root.hideFlags = HideFlags.DontSave;
            root.tag = DontSave.TagName;

            // Becomes a sibling of this object, keeping its world position.
            root.transform.SetParent(transform.parent, true);
            _billboardRoot = root.transform;

            // The pools are rebuilt under the new root before Clear, so the old areas are released
            // into the fresh area pool.
            CreateObjectPools(_billboardRoot);
			
			CurrentMesh = 0;

            Clear();
        }

        private void OnTrackPostDeformEvent()
        {
			// Counts billboards in every area, including areas that are not finalized here because
			// the track is streaming.
			MeshCount = 0;
			CurrentMesh = 0;

            // mesh 데이터를 GPU로 로드하고 렌더링될 빌보드의 빌보드 블록 스트밍 데이터를 정리
            for(int i = 0, max = _billboardsArea.Count; i < max; ++i)
            {
                BillboardArea area = _billboardsArea[i];

                for (int j = 0; j < area.Blocks.Length; j++)
                {
                    if (area.Blocks[j] != null)
                    {
                        MeshCount += area.Blocks[j].BillboardsCount;
                    }
                }

                // When streaming, areas are finalized block by block in OnPostDeformBlock instead
                // of all at once here.
                if (!CurrentTrack.IsStreaming)
				{
                    area.FinalizeArea();
                }
            }

            if (EditorMode)
            {
                // The stats gathered here supply MaxBillboardsByBlock and IsReady, which size and
                // prefill the billboard pool the next time pools are created.
                _billboardStats.CollectData(this);
            }

            _isDeformed = true;
            _isDeforming = false;

            _meshCache.ClearMeshData();

            // Shows everything from the origin without sorting. This also stops the coroutine,
            // which Update restarts in TimeSliced mode.
            ShowAllBillboards(Vector3.zero, /* sort */ false);
        }

        private void OnPostDeformBlock(int blockIndex)
        {
            // Flags the running pass before the areas change, so it starts over with the newly
            // finalized block.
            InterruptUpdateCoroutine();

            for (int i = 0, max = _billboardsArea.Count; i < max; ++i)
            {
                BillboardArea area = _billboardsArea[i];
                
                // Finalized areas are skipped. Only areas still integrating streamed blocks take
                // the new block.
                if (area != null && area.Finalized == false)
                {
                    BillboardBlock block = area.GetBillboardBlock(blockIndex);
                    if (block != null)
                    {
                        // The block's finalization sits between the area's pre- and
                        // post-integration calls. That order is kept for each area holding the
                        // block.
                        area.PreBlockIntegration();
                        block.FinalizeBlock();
                        area.PostBlockIntegration();

                        if (_updateMode == UpdateMode.None)
                        {
                            var camera = CurrentTrack.CameraMain;
                            // Falls back to the area's bounds centre when the track has no main
                            // camera. Passing -1 means no sorting.
                            area.ShowAllBillboards(camera != null ? camera.transform.position: area.Bounds.center, -1f); // show all on block installation (TrackPlugin)                            
                        }
                    }
                }
            }
        }

        private void OnPreUninstallBlock(int blockIndex)
        {
            for (int i = 0, max = _billboardsArea.Count; i < max; ++i)
            {
                if (_billboardsArea[i] != null && _billboardsArea[i].ContainsBillboardBlock(blockIndex))
                {
                    // UninstallBlock returning true leads to the area being removed: listeners
                    // hear of it first, then it is released and dropped from the list.
                    if (_billboardsArea[i].UninstallBlock(blockIndex))
                    {
                        BillboardArea areaToDestroy = _billboardsArea[i];

                        if (Utils.IsActionValid(ref _removeAreaEvent)) {
                            _removeAreaEvent(areaToDestroy);
                        }
                        
                        ReleaseBillboardArea(areaToDestroy);
                        _billboardsArea.RemoveAt(i);
                        // Decrementing i and max keeps the loop on the element that shifted into
                        // the removed slot.
                        --i;
                        --max;

                        InterruptUpdateCoroutine();
                    }
                    else if (_updateMode == UpdateMode.None)
                    {
                        // In None mode an area that still holds blocks is shown again with a
                        // threshold of 0.
                        _billboardsArea[i].ShowAllBillboards(_cameraPosition, 0f);
                    }
                }
            }
        }

        //METHODS
        //-----------------------

        private void InterruptUpdateCoroutine()
        {
            // Only sets the flag and leaves the coroutine running. The coroutine notices after its
            // next yield and restarts its pass.
            if (_updateCoroutine != null)
            {
                _interruptUpdate = true;
            }            
        }

        private void StopUpdateCoroutine()
        {
            if (_updateCoroutine != null)
            {
                StopCoroutine(_updateCoroutine);
                _updateCoroutine = null;
            }
        }

        /// <summary>
        /// Stops the coroutine before releasing areas so it cannot touch them mid-release. The list
        /// itself is emptied, not nulled.
        /// </summary>
        private void Clear()
        {
            StopUpdateCoroutine();

            //Clean all BillboardAreas
            for (int i = 0, max = _billboardsArea.Count; i < max; ++i)
            {
                ReleaseBillboardArea(_billboardsArea[i]);
            }

            _billboardsArea.Clear();          
        }

        private Camera GetCameraMain()
        {
            if (_cameraDirectAccess)
            {
                return Camera.main;
            }
            return TrackPlugin.Proxy.CameraMain;
        }

        private void CheckPools()
        {
            // If any pool is missing, all of them are discarded and rebuilt together, so the pools
            // never come from different builds.
            if (_gameObjectPool == null || _meshDataPool == null || _billboardPool == null ||
                _billboardBlockPool == null || _billboardBlockArrayPool == null || _billboardAreaPool == null
                || _meshPool == null || _bigIntArrayPool == null || _smallIntArrayPool == null
                || _bigVector2ArrayPool == null || _smallVector2ArrayPool == null
                || _vector3ArrayPool == null || _vector4ArrayPool == null  || _colorArrayPool == null
                || _billboardArrayPool == null)
            {
                ClearPools();
                // The pool root is parented under _billboardRoot, so this relies on
                // OnTrackPreDeformEvent having set it.
                CreateObjectPools(_billboardRoot);
            }
        }
        private void CreateObjectPools(Transform root)
        {
            ClearPools();

            BillboardPoolsSettings settings = BillboardPoolsSettings.Instance;

            GameObject poolRoot = new GameObject("BillboardPools");
            poolRoot.hideFlags = HideFlags.DontSave;
            poolRoot.tag = DontSave.TagName;

            poolRoot.transform.SetParent(root.transform, true);
            _poolRoot = poolRoot.transform;

            // The mesh, mesh-data and game-object pools are sized to MaxEstimatedLoadedArea and
            // filled up front. The game objects come with a MeshRenderer and a MeshFilter.
            _meshPool = new MeshPool(settings.MaxEstimatedLoadedArea);
            _meshPool.Store(settings.MaxEstimatedLoadedArea);

            _meshDataPool = new ObjectPool<BillboardMeshData>(settings.MaxEstimatedLoadedArea);
            _meshDataPool.Store(settings.MaxEstimatedLoadedArea);

            _gameObjectPool = new GameObjectPool(_poolRoot, settings.MaxEstimatedLoadedArea
                , new Type[] { typeof(MeshRenderer), typeof(MeshFilter) });
            _gameObjectPool.Store(settings.MaxEstimatedLoadedArea);

            // Capacity is MaxBillboardsByBlock times MaxEstimatedLoadedBlock, so 200 billboards
            // per block and 16 blocks give 3200.
            _billboardPool = new ObjectPool<Billboard>(_billboardStats.MaxBillboardsByBlock * settings.MaxEstimatedLoadedBlock);

            _billboardArrayPool = settings.BillboardArray.CreatePool<Billboard>();
            _bigIntArrayPool = settings.BigIntArray.CreatePool<int>();
            _smallIntArrayPool = settings.SmallIntArray.CreatePool<int>();
            _bigVector2ArrayPool = settings.BigVector2Array.CreatePool<Vector2>();
            _smallVector2ArrayPool = settings.SmallVector2Array.CreatePool<Vector2>();
            _vector3ArrayPool = settings.Vector3Array.CreatePool<Vector3>();
            _vector4ArrayPool = settings.Vector4Array.CreatePool<Vector4>();
            _colorArrayPool = settings.ColorsArray.CreatePool<Color>();

            // The billboard pool is prefilled only at runtime, and only once the stats report
            // ready. Otherwise billboards are created on demand.
            if (!EditorMode && _billboardStats.IsReady())
            {
                _billboardPool.Store(settings.MaxEstimatedLoadedBlock * _billboardStats.MaxBillboardsByBlock);
            }

            _billboardBlockArrayPool = settings.BillboardBlockArray.CreatePool<BillboardBlock>();

            _billboardBlockPool = new ObjectPool<BillboardBlock>(settings.MaxEstimatedLoadedBlock);
            _billboardBlockPool.Store(settings.MaxEstimatedLoadedBlock);

            _billboardAreaPool = new ObjectPool<BillboardArea>(settings.MaxEstimatedLoadedArea);
            // Every prefilled area gets its block storage allocated now, instead of when it is
            // first handed out.
            _billboardAreaPool.Store(settings.MaxEstimatedLoadedArea, (instance) =>
            {
                instance.AllocateMemory(this, BLOCK_COUNT_BY_AREA);
            });
        }
        /// <summary>
        /// Each pool is cleared and then nulled, so CheckPools sees the pools as missing
        /// afterwards. The pool root object is destroyed last.
        /// </summary>
        private void ClearPools()
        {
            if (_gameObjectPool != null)
            {
                _gameObjectPool.Clear();
                _gameObjectPool = null;
            }

            if (_meshPool != null)
            {
                _meshPool.Clear();
                _meshPool = null;
            }

            if (_meshDataPool != null)
            {
                _meshDataPool.Clear();
                _meshDataPool = null;
            }

            if (_billboardPool != null)
            {
                _billboardPool.Clear();
                _billboardPool = null;
            }

            if (_billboardBlockPool != null)
            {
                _billboardBlockPool.Clear();
                _billboardBlockPool = null;
            }

            if (_billboardAreaPool != null)
            {
                _billboardAreaPool.Clear();
                _billboardAreaPool = null;
            }

            if (_bigIntArrayPool != null)
            {
                _bigIntArrayPool.Clear();
                _bigIntArrayPool = null;
            }

            if (_smallIntArrayPool != null)
            {
                _smallIntArrayPool.Clear();
                _smallIntArrayPool = null;
            }

            if (_bigVector2ArrayPool != null)
            {
                _bigVector2ArrayPool.Clear();
                _bigVector2ArrayPool = null;
            }

            if (_smallVector2ArrayPool != null)
            {
                _smallVector2ArrayPool.Clear();
                _smallVector2ArrayPool = null;
            }

            if (_vector3ArrayPool != null)
            {
                _vector3ArrayPool.Clear();
                _vector3ArrayPool = null;
            }

            if (_vector4ArrayPool != null)
            {
                _vector4ArrayPool.Clear();
                _vector4ArrayPool = null;
            }

            if (_colorArrayPool != null)
            {
                _colorArrayPool.Clear();
                _colorArrayPool = null;
            }

            if (_billboardArrayPool != null)
            {
                _billboardArrayPool.Clear();
                _billboardArrayPool = null;
            }

            if (_billboardBlockArrayPool != null)
            {
                _billboardBlockArrayPool.Clear();
                _billboardBlockArrayPool = null;
            }

            if (_poolRoot != null)
            {
                DestroyImmediate(_poolRoot.gameObject);
                _poolRoot = null;
            }
        }
    }
}
