/*
 * Converts Unity meshes into reusable MeshData and, when mesh unloading is switched on during
 * play, strips mesh references from the source objects a track was deformed from once deformation
 * is done. It also holds the per-block model slots and bounds that deformation reads.
 * MeshDataCache memoises MeshData per mesh, and per component only while unloading is enabled.
 * PostDeform then clears the cache and protects every mesh still assigned under the track's root.
 * It walks the track's asset and instance GameObjects, nulling any other mesh. BlockModels and
 * SubBlockModels share one index order for seven sub-block slots, and BlockBounds turns a block's
 * sub-block bounds into start and end road extents that can be interpolated.
 */
using Drasario.Common;
using System.Collections.Generic;
using Drasario.Serialization;
using Drasario.Dtd;
using Drasario.TrackCommon;
using UnityEngine;

namespace Drasario.TrackNetwork
{
    /// <summary>
    /// Holds state shared by every Get overload and PostDeform, so one instance should serve a
    /// whole deform pass; the static UnloadMeshEnabled switch changes how every instance behaves.
    /// </summary>
    public class MeshDataCache
    {
        /// <summary>
        /// Keyed by Mesh, so every filter or collider sharing one mesh receives the same MeshData
        /// instance.
        /// </summary>
        private Dictionary<Mesh, MeshData> _meshToData;
        /// <summary>
        /// Filled only while unloading is enabled; filters and colliders share it because the key
        /// is Object. A null entry is stored for a component without a mesh, so that component
        /// keeps returning null until the map is cleared, even if a mesh is assigned later.
        /// </summary>
        private Dictionary<Object, MeshData> _objectToMeshData;
        /// <summary>
        /// Meshes that UnloadMesh must leave assigned. Only Destroy empties it, so entries survive
        /// Clear and later PostDeform calls.
        /// </summary>
        private HashSet<Mesh> _dontUnloads;
        private static bool _unloadMeshEnabled = false;

        public MeshDataCache()
        {
            _meshToData = new Dictionary<Mesh, MeshData>();
            _objectToMeshData = new Dictionary<Object, MeshData>();
            _dontUnloads = new HashSet<Mesh>();
        }

        public static bool UnloadMeshEnabled { get { return _unloadMeshEnabled; } set { _unloadMeshEnabled = value; } }
        public IEnumerable<MeshData> MeshesData { get { return _meshToData.Values; } }

        /// <summary>
        /// Builds the MeshData on first request, with tangents ignored, and returns the same
        /// instance on later calls until Clear or Destroy drops it.
        /// </summary>
        public MeshData Get(Mesh mesh)
        {
            MeshData meshData;
            if (!_meshToData.TryGetValue(mesh, out meshData))
            {
                meshData = new MeshData();
                meshData.FromMesh(mesh, DeformContext.IgnoreTangents());
                _meshToData.Add(mesh, meshData);
            }
            return meshData;
        }

        /// <summary>
        /// With unloading off, the data is looked up through the filter's current mesh every time.
        /// With it on, the first answer is memoised per filter. After PostDeform has nulled the
        /// filter's mesh, a later call can still return the data found earlier, as long as the
        /// component map was kept.
        /// </summary>
        public MeshData Get(MeshFilter meshFilter, bool clearMesh = true)
        {
            if (!_unloadMeshEnabled)
            {
                if (meshFilter.sharedMesh == null)
                {
                    return null;
                }
                return Get(meshFilter.sharedMesh);
            }

            MeshData meshData;
            if (!_objectToMeshData.TryGetValue(meshFilter, out meshData))
            {
                Mesh mesh = meshFilter.sharedMesh;
                if (mesh != null)
                {
                    meshData = Get(mesh);
                    // Passing clearMesh false in play mode protects this mesh from unloading.
                    // Outside play mode nothing is recorded, and PostDeform's unloading branch
                    // does not run there either.
                    if (!clearMesh && Application.isPlaying)
                    {
                        _dontUnloads.Add(mesh);
                    }
                }
                else
                {
                    meshData = null;
                }
                _objectToMeshData.Add(meshFilter, meshData);
            }
            return meshData;
        }

        /// <summary>
        /// Same flow as the MeshFilter overload, applied to a collider's shared mesh.
        /// </summary>
        public MeshData Get(MeshCollider meshCollider, bool clearMesh = true)
        {
            if (!_unloadMeshEnabled)
            {
                if (meshCollider.sharedMesh == null)
                {
                    return null;
                }
                return Get(meshCollider.sharedMesh);
            }

            MeshData meshData;
            if (!_objectToMeshData.TryGetValue(meshCollider, out meshData))
            {
                Mesh mesh = meshCollider.sharedMesh;
                if (mesh != null)
                {
                    meshData = Get(mesh);
                    if (!clearMesh && Application.isPlaying)
                    {
                        _dontUnloads.Add(mesh);
                    }
                }
                else
                {
                    meshData = null;
                }
                _objectToMeshData.Add(meshCollider, meshData);
            }
            return meshData;
        }

        /// <summary>
        /// Each MeshData is reset before the map is emptied, so instances still referenced from the
        /// component map (when keepObjectToMeshData is true) or held by callers are reset as well.
        /// The keep set is left untouched.
        /// </summary>
        public void Clear(bool keepObjectToMeshData = false)
        {
            foreach (KeyValuePair<Mesh, MeshData> pair in _meshToData)
            {
                MeshData md = pair.Value;
                if (md != null)
                {
                    md.Reset();
                }
            }
            _meshToData.Clear();

            if (!keepObjectToMeshData)
            {
                _objectToMeshData.Clear();
            }
        }

        /// <summary>
        /// Does what Clear(false) does and also empties the keep set, returning the cache to its
        /// freshly constructed state.
        /// </summary>
        public void Destroy()
        {
            foreach (KeyValuePair<Mesh, MeshData> pair in _meshToData)
            {
                MeshData md = pair.Value;
                if (md != null)
                {
                    md.Reset();
                }
            }
            _meshToData.Clear();
            _objectToMeshData.Clear();
            _dontUnloads.Clear();
        }

        /// <summary>
        /// Runs after a track has been deformed. The unloading branch needs both the static switch
        /// and play mode; otherwise only a non-streaming deform clears the cache, so streamed
        /// deforms keep reusing the converted mesh data.
        /// </summary>
        public void PostDeform(Track track, DeformContext context)
        {
            if (_unloadMeshEnabled && Application.isPlaying)
            {
                // In streaming, the per-component map survives, so components whose meshes are
                // about to be nulled can still be answered by Get.
                Clear(context.Streaming);
                DtdComponentUndoHandler undoHandler = track.Component.GetComponent<DtdComponentUndoHandler>();
                if (undoHandler != null)
                {
                    // Undo handler objects are cleared before meshes are removed from the objects.
                    undoHandler.UndoRedo.ClearObjects();
                }

                // Every mesh currently assigned anywhere under the track's root, inactive objects
                // included, joins the keep set. Unloading below can then only null meshes that are
                // not used in this hierarchy.
                foreach (MeshFilter meshFilter in track.Transform.root.GetComponentsInChildren<MeshFilter>(true))
                {
                    Mesh mesh = meshFilter.sharedMesh;
                    if (mesh != null)
                    {
                        _dontUnloads.Add(mesh);
                    }
                }

                foreach (MeshCollider meshCollider in track.Transform.root.GetComponentsInChildren<MeshCollider>(true))
                {
                    Mesh mesh = meshCollider.sharedMesh;
                    if (mesh != null)
                    {
                        _dontUnloads.Add(mesh);
                    }
                }

                // Source GameObjects come from the track's asset references and from the objects
                // of the component, environment and sub-environment instances; the set drops
                // duplicates so each root is listed once.
                HashSet<GameObject> gameObjects = new HashSet<GameObject>();
                List<AssetRef> assetRefs = new List<AssetRef>();
                track.GetAssetRefs(assetRefs);
                List<DtdInstance> dtdInstances = new List<DtdInstance>();
                dtdInstances.Add(track.Component.DtdInstance);
                if (track.Environment != null)
                {
                    dtdInstances.Add(track.Environment.DtdInstance);
                }
                if (track.SubEnvironment != null)
                {
                    dtdInstances.Add(track.SubEnvironment.DtdInstance);
                }
                foreach (AssetRef assetRef in assetRefs)
                {
                    GameObject go = assetRef.Asset as GameObject;
                    if (go != null)
                    {
                        gameObjects.Add(go);
                    }
                }
                foreach (DtdInstance instance in dtdInstances)
                {
                    foreach (Object o in instance.Objects)
                    {
                        GameObject go = o as GameObject;
                        if (go != null)
                        {
                            gameObjects.Add(go);
                        }
                    }
                }

                // One visited set is shared across every root and its compiled object, so a
                // GameObject reachable from several roots is processed only once.
                var done = new HashSet<GameObject>();
                foreach (GameObject gameObject in gameObjects)
                {
                    UnloadMeshs(gameObject, done);
                    // A compiled counterpart, when present and distinct, is stripped too, using
                    // the same visited set.
                    GameObject compiledObject = TrackTools.GetCompiledObject(gameObject);
                    if (compiledObject != null && compiledObject != gameObject)
                    {
                        UnloadMeshs(compiledObject, done);
                    }
                }

                // The component instance's object list is emptied after its objects have been
                // stripped.
                track.Component.DtdInstance.ClearObjects();
            }
            else
            {
                if (!context.Streaming)
                {
                    Clear();
                }
            }
        }

        /// <summary>
        /// Nulls the filter's mesh unless that mesh is in the keep set.
        /// </summary>
        private void UnloadMesh(MeshFilter meshFilter)
        {
            Mesh mesh = meshFilter.sharedMesh;
            if (_dontUnloads.Contains(mesh))
            {
                return;
            }
            meshFilter.sharedMesh = null;
        }
        /// <summary>
        /// Collider counterpart of the MeshFilter overload: nulls the collider's mesh unless it is
        /// in the keep set.
        /// </summary>
        private void UnloadMesh(MeshCollider meshCollider)
        {
            Mesh mesh = meshCollider.sharedMesh;
            if (_dontUnloads.Contains(mesh))
            {
                return;
            }
            meshCollider.sharedMesh = null;
        }

        /// <summary>
        /// The second argument is the visited set. GetComponentsInChildren includes the object
        /// itself, so the first recursive call for a component on the root returns at once. Calls
        /// for descendants walk their own subtrees, and the visited check stops any object from
        /// being processed twice.
        /// </summary>
        private void UnloadMeshs(GameObject gameObject, HashSet<GameObject> gameObjects)
        {
            if (gameObjects.Contains(gameObject))
            {
                return;
            }
            gameObjects.Add(gameObject);

            foreach (MeshFilter mf in gameObject.GetComponentsInChildren<MeshFilter>(true))
            {
                UnloadMeshs(mf.gameObject, gameObjects);
                // Objects carrying a BillboardMesh keep their filter mesh, but the collider loop
                // below does not check for it, so their collider meshes are still unloaded.
                if (!mf.gameObject.GetComponent<BillboardMesh>())
                {
                    UnloadMesh(mf);

                    // When a ShadowCasterReference is present, the MeshFilter found on the
                    // reference's GameObject is walked and unloaded as well.
                    ShadowCasterReference shadowCasterReference = mf.gameObject.GetComponent<ShadowCasterReference>();
                    if(shadowCasterReference!=null)
                    {
                        MeshFilter shadowMeshFilter = shadowCasterReference.GetComponent<MeshFilter>();
                        if(shadowMeshFilter!=null)
                        {
                            UnloadMeshs(shadowMeshFilter.gameObject, gameObjects);
                            UnloadMesh(shadowMeshFilter);
                        }
                    }
                }
            }

            foreach (MeshCollider mc in gameObject.GetComponentsInChildren<MeshCollider>(true))
            {
                UnloadMeshs(mc.gameObject, gameObjects);
                UnloadMesh(mc);
            }
        }
    }

    /// <summary>
    /// Seven asset-reference slots in a fixed index order: 0 road, 1 to 3 left roadside, side and
    /// extra, 4 to 6 right roadside, side and extra. Every index-based method uses this order.
    /// </summary>
    [System.Serializable]
    public class BlockModels : IAssetRefContainer 
    {
        public GameObject Road { get { return _road.Asset; } }
        public GameObject LeftRoadSide { get { return _leftRoadSide.Asset; } }
        public GameObject LeftSide { get { return _leftSide.Asset; } }
        public GameObject LeftExtra { get { return _leftExtra.Asset; } }
        public GameObject RightRoadSide { get { return _rightRoadSide.Asset; } }
        public GameObject RightSide { get { return _rightSide.Asset; } }
        public GameObject RightExtra { get { return _rightExtra.Asset; } }

        [DtdSerializeField] private AssetRef<GameObject> _road = new AssetRef<GameObject>();
        [DtdSerializeField] private AssetRef<GameObject> _leftRoadSide = new AssetRef<GameObject>();
        [DtdSerializeField] private AssetRef<GameObject> _leftSide = new AssetRef<GameObject>();
        [DtdSerializeField] private AssetRef<GameObject> _leftExtra = new AssetRef<GameObject>();
        [DtdSerializeField] private AssetRef<GameObject> _rightRoadSide = new AssetRef<GameObject>();
        [DtdSerializeField] private AssetRef<GameObject> _rightSide = new AssetRef<GameObject>();
        [DtdSerializeField] private AssetRef<GameObject> _rightExtra = new AssetRef<GameObject>();

        /// <summary>
        /// Fixed at seven to match the switch statements; GetAssetRefs loops up to this value.
        /// </summary>
        public int Count { get { return 7; } }
        /// <summary>
        /// Any index outside 0 to 5 falls to the default, so 6, 9 or -1 all return the right extra
        /// slot.
        /// </summary>
        public DeformPartLocationModel GetSubBlock(int i)
        {
            switch(i)
            {
                case 0: return new DeformPartLocationModel(DeformPart.Road, DeformLocation.LeftRight, Road);
                case 1: return new DeformPartLocationModel(DeformPart.RoadSide, DeformLocation.Left, LeftRoadSide);
                case 2: return new DeformPartLocationModel(DeformPart.Side, DeformLocation.Left, LeftSide);
                case 3: return new DeformPartLocationModel(DeformPart.Extra, DeformLocation.Left, LeftExtra);
                case 4: return new DeformPartLocationModel(DeformPart.RoadSide, DeformLocation.Right, RightRoadSide);
                case 5: return new DeformPartLocationModel(DeformPart.Side, DeformLocation.Right, RightSide);
                default: return new DeformPartLocationModel(DeformPart.Extra, DeformLocation.Right, RightExtra);

            }
        }

        /// <summary>
        /// Appends all seven references, including slots with no asset assigned, which PostDeform
        /// filters out by testing for a GameObject.
        /// </summary>
        public void GetAssetRefs(List<AssetRef> assetRefs)
        {
            for(int i=0;i<Count;i++)
            {
                assetRefs.Add(GetGameObject(i));
            }
        }

        /// <summary>
        /// Unlike the getters, an index outside 0 to 6 does nothing here.
        /// </summary>
        public void Versionning(int i, GameObject gameObject)
        {
            switch(i)
            {
                case 0: _road.Versionning(gameObject); break;
                case 1: _leftRoadSide.Versionning(gameObject); break;
                case 2: _leftSide.Versionning(gameObject); break;
                case 3: _leftExtra.Versionning(gameObject); break;
                case 4: _rightRoadSide.Versionning(gameObject); break;
                case 5: _rightSide.Versionning(gameObject); break;
                case 6: _rightExtra.Versionning(gameObject); break;
            }
        }

        /// <summary>
        /// Returns the stored reference object itself, with the same default fallback as
        /// GetSubBlock, so index 9 yields the right extra slot.
        /// </summary>
        public AssetRef<GameObject> GetGameObject(int i)
        {
            switch (i)
            {
                case 0: return _road;
                case 1: return _leftRoadSide;
                case 2: return _leftSide;
                case 3: return _leftExtra;
                case 4: return _rightRoadSide;
                case 5: return _rightSide;
                default: return _rightExtra;
            }
        }

        /// <summary>
        /// Copies into the existing AssetRef instead of replacing it, so references handed out
        /// earlier by GetGameObject remain the stored ones; out-of-range indices are ignored.
        /// </summary>
        public void SetGameObject(int i, AssetRef<GameObject> gameObject)
        {
            switch (i)
            {
                case 0: _road.CopyFrom(gameObject); break; 
                case 1: _leftRoadSide.CopyFrom(gameObject); break; 
                case 2: _leftSide.CopyFrom(gameObject); break; 
                case 3: _leftExtra.CopyFrom(gameObject); break; 
                case 4: _rightRoadSide.CopyFrom(gameObject); break; 
                case 5: _rightSide.CopyFrom(gameObject); break; 
                case 6: _rightExtra.CopyFrom(gameObject); break; 
            }
        }

        /// <summary>
        /// Copies slot by slot into this instance's own AssetRef objects, so the two BlockModels
        /// never end up sharing field instances.
        /// </summary>
        public void CopyFrom(BlockModels models)
        {
            _road.CopyFrom(models._road);
            _leftRoadSide.CopyFrom(models._leftRoadSide);
            _leftSide.CopyFrom(models._leftSide);
            _leftExtra.CopyFrom(models._leftExtra);
            _rightRoadSide.CopyFrom(models._rightRoadSide);
            _rightSide.CopyFrom(models._rightSide);
            _rightExtra.CopyFrom(models._rightExtra);
        }
    }

    /// <summary>
    /// Same slot order as BlockModels but holding GameObjects directly. Because this is a struct,
    /// SetGameObject on a copy, such as one read from a property or array element, leaves the
    /// original unchanged.
    /// </summary>
    [System.Serializable]
    public struct SubBlockModels
    {
        [DtdSerializeField] private GameObject road;
        [DtdSerializeField] private GameObject leftRoadSide;
        [DtdSerializeField] private GameObject leftSide;
        [DtdSerializeField] private GameObject leftExtra;
        [DtdSerializeField] private GameObject rightRoadSide;
        [DtdSerializeField] private GameObject rightSide;
        [DtdSerializeField] private GameObject rightExtra;

        public GameObject Road { get { return road; } }
        public GameObject LeftRoadSide { get { return leftRoadSide; } }
        public GameObject LeftSide { get { return leftSide; } }
        public GameObject LeftExtra { get { return leftExtra; } }
        public GameObject RightRoadSide { get { return rightRoadSide; } }
        public GameObject RightSide { get { return rightSide; } }
        public GameObject RightExtra { get { return rightExtra; } }

        public int Count { get { return 7; } }
        public DeformPartLocationModel GetSubBlock(int i)
        {
            switch (i)
            {
                case 0: return new DeformPartLocationModel(DeformPart.Road, DeformLocation.LeftRight, road);
                case 1: return new DeformPartLocationModel(DeformPart.RoadSide, DeformLocation.Left, leftRoadSide);
                case 2: return new DeformPartLocationModel(DeformPart.Side, DeformLocation.Left, leftSide);
                case 3: return new DeformPartLocationModel(DeformPart.Extra, DeformLocation.Left, leftExtra);
                case 4: return new DeformPartLocationModel(DeformPart.RoadSide, DeformLocation.Right, rightRoadSide);
                case 5: return new DeformPartLocationModel(DeformPart.Side, DeformLocation.Right, rightSide);
                default: return new DeformPartLocationModel(DeformPart.Extra, DeformLocation.Right, rightExtra);

            }
        }

        /// <summary>
        /// Any index outside 0 to 5 returns the right extra object, matching GetSubBlock.
        /// </summary>
        public GameObject GetGameObject(int i)
        {
            switch (i)
            {
                case 0: return road;
                case 1: return leftRoadSide;
                case 2: return leftSide;
                case 3: return leftExtra;
                case 4: return rightRoadSide;
                case 5: return rightSide;
                default: return rightExtra;
            }
        }

        /// <summary>
        /// An index outside 0 to 6 changes nothing.
        /// </summary>
        public void SetGameObject(int i, GameObject gameObject)
        {
            switch (i)
            {
                case 0: road = gameObject; break;
                case 1: leftRoadSide = gameObject; break;
                case 2: leftSide = gameObject; break;
                case 3: leftExtra = gameObject; break;
                case 4: rightRoadSide = gameObject; break;
                case 5: rightSide = gameObject; break;
                case 6: rightExtra = gameObject; break;
            }
        }
    }

    [System.Serializable]
    public struct BlockBounds
    {
        //Bounds corners and sides AABB for each sub models (model can be a block or one for a patch
        public Bounds road0;
        /// <summary>
        /// road0 is the road extent at the block start and road1 at the end; GetRoadLeft and
        /// GetRoadRight interpolate between them.
        /// </summary>
        public Bounds road1;
        public Bounds roadBounds;

        /// <summary>
        /// Stored negated, so the left width is zero or negative, while the right width stays zero
        /// or positive.
        /// </summary>
        public float leftRoadSideWidth;
        public float rightRoadSideWidth;

        /// <summary>
        /// Only the sign is used: positive widens road1 with that side's road bounds, negative
        /// widens road0, and zero leaves both alone.
        /// </summary>
        public int leftTransition;
        public int rightTransition;

        /// <summary>
        /// Fallback road width used when the block's road bounds have no width.
        /// </summary>
        private const float DefaultRoadSize=10;

        /// <summary>
        /// Linear interpolation of the left edge. For example, road0.min.x -4 and road1.min.x -6 at
        /// time 0.5 give -5. Time is not clamped, so values outside 0 to 1 extrapolate.
        /// </summary>
        public float GetRoadLeft(float time)
        {
            return road0.min.x + (road1.min.x - road0.min.x) * time;
        }

        /// <summary>
        /// Same interpolation as GetRoadLeft, applied to the right edge (max.x).
        /// </summary>
        public float GetRoadRight(float time)
        {
            return road0.max.x + (road1.max.x - road0.max.x) * time;
        }

        /// <summary>
        /// Transitions must be computed before road0 and road1 are widened, because their signs
        /// choose which end receives each side's bounds.
        /// </summary>
        public void ComputeBound(Block block, string roadName)
        {
            roadBounds = block.RoadBounds;

            leftRoadSideWidth = -block.SubBlocks.GetBounds(DeformPart.RoadSide, DeformLocation.Left).size.x;
            rightRoadSideWidth = block.SubBlocks.GetBounds(DeformPart.RoadSide, DeformLocation.Right).size.x;

            ComputeTransitions(block, roadName);

            Bounds roadLocalBounds = block.SubBlocks.GetBounds(DeformPart.Road, DeformLocation.LeftRight);
            road0 = roadLocalBounds;
            road1 = roadLocalBounds;

            if (leftTransition > 0)
            {
                road1 = SubBlock.Encapsulate(road1, block.SubBlocks.GetLocalBounds(DeformPart.Road, DeformLocation.Left));
            }
            else if (leftTransition < 0)
            {
                road0 = SubBlock.Encapsulate(road0, block.SubBlocks.GetLocalBounds(DeformPart.Road, DeformLocation.Left));
            }

            if (rightTransition > 0)
            {
                road1 = SubBlock.Encapsulate(road1, block.SubBlocks.GetLocalBounds(DeformPart.Road, DeformLocation.Right));
            }
            else if (rightTransition < 0)
            {
                road0 = SubBlock.Encapsulate(road0, block.SubBlocks.GetLocalBounds(DeformPart.Road, DeformLocation.Right));
            }

            // A zero-width road replaces all three bounds with a 10-wide box centred on the origin
            // (x from -5 to 5), discarding any transition widening.
            if(roadBounds.size.x<Mathf.Epsilon)
            {
                road0 = road1 = roadBounds = new Bounds(Vector3.zero, new Vector3(DefaultRoadSize, 0, 0));
            }
        }

        /// <summary>
        /// Name-based parsing is tried first; if it reports failure, both transitions are set to
        /// zero.
        /// </summary>
        private void ComputeTransitions(Block block, string roadName)
        {
            if(!ComputeTransitionsFromSubBlocks(block, roadName))
            {
                ComputeTransitionsFromBounds(block);
            }
        }

        /// <summary>
        /// Only used when the block has no Model and a name is given. The loop bound keeps i+9
        /// inside the string, so a name needs at least ten characters from the underscore onward.
        /// The first underscore followed by a digit is taken, and later offsets are not checked for
        /// digits.
        /// </summary>
        private bool ComputeTransitionsFromSubBlocks(Block block, string roadName)
        {
            if (block.Model!=null || string.IsNullOrEmpty(roadName))
            {
                return false;
            }

            for(int i=0;i< roadName.Length-9;i++)
            {
                if(roadName[i]=='_' && roadName[i+1]>= '0' && roadName[i + 1] <= '9')
                {
                    // Comparing neighbouring characters gives the sign. For example, '1' then '2'
                    // at offsets 1 and 2 makes leftTransition positive, while '3','3' at offsets 8
                    // and 9 make rightTransition zero.
                    leftTransition = roadName[i + 2].CompareTo(roadName[i + 1]);
                    rightTransition = roadName[i + 9].CompareTo(roadName[i + 8]);

                    if (leftTransition == 0 && rightTransition == 0)
                    {
                        // When both sides compare equal, the characters at offsets 4 and 5 set one
                        // shared transition for both sides.
                        leftTransition = rightTransition = roadName[i + 5].CompareTo(roadName[i + 4]);
                    }
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Both transitions become zero, so road0 and road1 stay equal to the block's road part
        /// bounds.
        /// </summary>
        private void ComputeTransitionsFromBounds(Block block)
        {
            leftTransition = 0;
            rightTransition = 0;
        }
    }

    /// <summary>
    /// Pairs a VerticesDeformer with the task that produces it.
    /// </summary>
    public class VerticesDeformerCache
    {
        public VerticesDeformer Data;
        public System.Threading.Tasks.Task<VerticesDeformer> CreateVerticeDeformerDataTask;
    }
}
