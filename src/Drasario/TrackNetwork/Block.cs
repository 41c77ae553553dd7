/*
 * Turns a block's compiled model into deformed, rendered track geometry and keeps its serialized
 * asset references. Create calls UpdateSubBlocks to rebuild the sub-block collections from the
 * compiled model or from the stored sub-block models. Initialize then creates the game object,
 * takes an instance list from a frame pool and builds three vertex deformer caches, filled
 * synchronously or by tasks that WaitForVerticeDeformerTasksEnds collects. InitializeDeform,
 * PreDeform and PostDeform run landmarks, locators and the static hook events, and PostDeform
 * builds renderers through CreateMeshInstance and ApplyMaterials, which copy source materials into
 * pooled ones, then merges meshes. ClearReferences and OnDestroy release mesh data and references.
 */
using System.IO;
using UnityEngine;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Serialization;
using Drasario.RoadGraph;
using Drasario.Common.Tools;
using UnityEngine.Rendering;
using System;
using Unity.Mathematics;
using System.Linq;
using Drasario.TrackCommon;
using System.Collections;
using System.Threading.Tasks;
using UnityEngine.Experimental.Rendering;

namespace Drasario.TrackNetwork {
    public class Block : BlockNode<Block>, IAssetRefContainer, IParentContainer {
        public delegate void DeformBlockDelegate(Block block, DeformContext context);
        public delegate void DeformBlocksDelegate(NodeLinkList<Block> blocks, DeformContext context);

        static readonly bool VERTICES_DEFORMER_ASYNC = true;

        /// <summary>
        /// Removing before adding means a handler subscribed twice stays registered once, so it
        /// fires once per raise; removing an absent handler does nothing.
        /// </summary>
        static public event DeformBlockDelegate PreDeformEvent { add { _preDeformEvent -= value; _preDeformEvent += value; } remove { _preDeformEvent -= value; } }
        static public event DeformBlockDelegate PostDeformEvent { add { _postDeformEvent -= value; _postDeformEvent += value; } remove { _postDeformEvent -= value; } }
        static public event DeformBlockDelegate PreUninstallEvent { add { _preUninstallEvent -= value; _preUninstallEvent += value; } remove { _preUninstallEvent -= value; } }
        static public event DeformBlocksDelegate PostInstallsEvent { add { _postInstallsEvent -= value; _postInstallsEvent += value; } remove { _postInstallsEvent -= value; } }
        static public event DeformBlockDelegate PostInstallEvent { add { _postInstallEvent -= value; _postInstallEvent += value; } remove { _postInstallEvent -= value; } }

        /// <summary>
        /// These public backing delegates are what PreUninstall and PostInstall invoke; assigning
        /// one directly replaces every subscriber and skips the duplicate check of the event
        /// accessors.
        /// </summary>
        static public DeformBlockDelegate _preDeformEvent;
        static public DeformBlockDelegate _postDeformEvent;
        static public DeformBlocksDelegate _postInstallsEvent;
        static public DeformBlockDelegate _postInstallEvent;
        static public DeformBlockDelegate _preUninstallEvent;

        /// <summary>
        /// Compared against the lowercased model name with Contains in UpdateSubBlocks, so a model
        /// named "Big_Roundabout" sets the flag.
        /// </summary>
        public static readonly string RoundAboutName = "roundabout";

        [DtdSerializeField]
        private BlockLocators _locators;

        [DtdSerializeField]
        private List<BlockLandmark> _landMarks;

        [DtdSerializeField]
        private BlockBounds _bounds;

        [DtdSerializeField]
        private BlockModels _models;

        [DtdSerializeField]
        private AssetRef<GameObject> _refModel;

        [DtdSerializeField]
        private bool _versionned;

        [DtdSerializeField]
        private GameObject _model;

        [DtdSerializeField]
        private SubBlockModels _subBlockModels;

        [DtdSerializeField]
        private uint _uniqueId;

        [DtdSerializeField]
        private Vector3 _signageOffset;

        [DtdSerializeField]
        private bool _isBridgeOrTunnel;

        /// <summary>
        /// Built in UpdateSubBlocks together with _dynamicSubBlocks, the non-dynamic one here and
        /// the dynamic one below; both are null until then.
        /// </summary>
        private SubBlockCollection _subBlocks;

        private SubBlockCollection _dynamicSubBlocks;

        private bool _isRoundAbout;

        /// <summary>
        /// Taken from FrameObjectPool in Initialize and null before that; methods that loop over
        /// instances require Initialize to have run.
        /// </summary>
        private ResetableList<BlockInstance> _instances;

        /// <summary>
        /// Three caches indexed by casting a DeformLocation to int; created by
        /// CreateVerticesDeformers, so GetVerticesDeformer needs that call first.
        /// </summary>
        private VerticesDeformerCache[] _verticesDeformerCaches;

        private bool _enabled;

        int IParentContainer.Index { get => base.Index; }

        public static void PreUninstall(Block block, DeformContext context)
        {
            if (_preUninstallEvent != null)
                _preUninstallEvent(block, context);
        }

        /// <summary>
        /// The per-block event runs for every block in list order first, then the list-wide event
        /// runs once with the whole list.
        /// </summary>
        public static void PostInstall(NodeLinkList<Block> blocks, DeformContext context)
        {
            if (_postInstallEvent != null)
            {
                for (int i = 0; i < blocks.Count; i++)
                {
                    _postInstallEvent(blocks[i], context);
                }
            }
            if (_postInstallsEvent != null)
            {
                _postInstallsEvent(blocks, context);
            }
        }
        [HideInInspector]
        public bool Versionned { get => _versionned; set { _versionned = value; } }

        [HideInInspector]
        public BlockBounds Bounds { get => _bounds; set => _bounds = value; }

        [HideInInspector]
        public GameObject Model { get => _refModel.Asset; }

        public BlockModels SubBlockModels { get => _models; }

        [HideInInspector]
        public AssetRef<GameObject> RefModel { get => _refModel; }

        [HideInInspector]
        public Bounds RoadBounds { get => _subBlocks.RoadBounds; }

        /// <summary>
        /// Uses the depth of the road bounds over both sides; a block with no road geometry gets
        /// zero there and falls back to the depth of the whole bounding box.
        /// </summary>
        [HideInInspector]
        public float LocalLength {
            get
            {
                var length = _subBlocks.GetLocalBounds(DeformPart.Road, DeformLocation.LeftRight).size.z;
                if (length != 0f)
                    return length;
                return _subBlocks.BoundingBounds.size.z;
            }
        }

        [HideInInspector]
        public BlockLocators Locators { get => _locators; }

        [HideInInspector]
        public SubBlockCollection SubBlocks { get => _subBlocks; }

        [HideInInspector]
        public SubBlockCollection DynamicSubBlocks { get => _dynamicSubBlocks; }

        [HideInInspector]
        public List<BlockInstance> Instances { get => _instances; }

        [HideInInspector]
        public List<BlockLandmark> LandMarks { get => _landMarks; }

        [HideInInspector]
        public bool IsRoundAbout { get => _isRoundAbout; }

        /// <summary>
        /// Recomputed from Model on every access through TrackTools, not cached.
        /// </summary>
        [HideInInspector]
        public GameObject CompiledModel { get { return TrackTools.GetCompiledObject(Model); } }

        /// <summary>
        /// Looked up in the track's merger by this block's Index on every access.
        /// </summary>
        [HideInInspector]
        public GameObject RootMesh { get { return Track.BlocksMerger.GetBlockRootMesh(Index); } }

        [HideInInspector]
        public bool IsVisible { get { return RootMesh.activeSelf; } }

        [ShowInDebug]
        public uint UniqueId { get => _uniqueId; set => _uniqueId = value; }

        [HideInInspector]
        public Vector3 SignageOffset { get => _signageOffset; set => _signageOffset = value; }

        public bool Enabled {
            get => _enabled;
            set
            {
                _enabled = value;
            }
        }

        /// <summary>
        /// Counts links: a plain road with two links is not an intersection, a three-way junction
        /// is.
        /// </summary>
        public bool IsIntersection { get => Links.Count > 2; }

        public bool IsBridgeOrTunnel {
            get {
                return _isBridgeOrTunnel;
            }
            set {
                _isBridgeOrTunnel = value;
            }
        }

        /// <summary>
        /// Averages connection positions: connections at (0,0,0) and (10,0,4) give (5,0,2). With no
        /// connections the division is 0/0 and every component is NaN.
        /// </summary>
        public Vector3 GetPivotPosition()
        {
            Vector3 pos = Vector3.zero;
            var connections = Connections;
            for (int i = 0; i < connections.Count; i++)
            {
                pos += connections[i].Position;
            }
            return pos / connections.Count;
        }

        public Block() : base()
        {
            // Locators are bound to this block at construction; the model and sub-block
            // collections are filled later by UpdateSubBlocks and Versionning.
            _locators = new BlockLocators(this);
            _landMarks = new List<BlockLandmark>();
            _models = new BlockModels();
            _refModel = new AssetRef<GameObject>();
            _enabled = true;
        }

        public override void OnDestroy()
        {
            base.OnDestroy();

            // Must run before _instances is nulled below, since DisposeMeshData walks the instance
            // list.
            DisposeMeshData();

            _locators = null;
            _landMarks = null;
            _models = null;
            _refModel = null;
            _model = null;
            _subBlockModels = default(SubBlockModels);
            _subBlocks = null;
            _dynamicSubBlocks = null;
            _instances = null;
            _verticesDeformerCaches = null;
        }

        /// <summary>
        /// Moves legacy serialized references into AssetRef form. Landmarks are converted on every
        /// call; the sub-block game objects, the direct model and the locators are converted only
        /// once, guarded by _versionned.
        /// </summary>
        public void Versionning()
        {
            for (int i = 0; i < _landMarks.Count; i++)
            {
                _landMarks[i].Versionning();
            }
            if (!_versionned)
            {
                for (int i = 0; i < _subBlockModels.Count; i++)
                {
                    // Each legacy sub-block game object is handed to _models at the same index
                    // before the legacy collection is reset.
                    _models.Versionning(i, _subBlockModels.GetGameObject(i));
                }

                _subBlockModels = default(SubBlockModels);

                if (_model != null)
                {
                    _refModel.Versionning(_model);
                    _model = null;
                }
                _versionned = true;
                _locators.Versionning();
            }
        }

        /// <summary>
        /// Appends in a fixed order: the model ref, then locator refs, sub-block model refs and
        /// finally each landmark's refs.
        /// </summary>
        public void GetAssetRefs(List<AssetRef> assetRefs)
        {
            assetRefs.Add(RefModel);
            Locators.GetAssetRefs(assetRefs);
            SubBlockModels.GetAssetRefs(assetRefs);
            for (int i = 0; i < _landMarks.Count; i++)
            {
                _landMarks[i].GetAssetRefs(assetRefs);
            }
        }

        public VerticesDeformerCache GetVerticesDeformer(DeformLocation location)
        {
            return _verticesDeformerCaches[(int)location];
        }

        /// <summary>
        /// Only mergeable instances have their MeshData disposed; non-mergeable ones keep theirs.
        /// </summary>
        public void DisposeMeshData()
        {
            if (_instances != null)
            {
                for (int i = 0; i < _instances.Count; i++)
                {
                    var instance = _instances[i];
                    if (instance.Model.Mergeable)
                    {
                        if (instance.MeshRendererData != null && instance.MeshRendererData.MeshData != null)
                        {
                            instance.MeshRendererData.MeshData.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Detaches assets from the block while keeping the instance list itself. Each instance
        /// loses its game objects, mergeable instances also lose their mesh data and mesh, and
        /// landmark refs are reset through Versionning(null). _landMarks is read here and must
        /// still be set.
        /// </summary>
        public void ClearReferences()
        {
            _model = null;
            _locators = null;
            _models = null;
            _refModel = null;
            _subBlockModels = default(SubBlockModels);
            if (_subBlocks != null)
            {
                _subBlocks.ClearReferences();
            }
            if (_instances != null)
            {
                for (int i = 0; i < _instances.Count; i++)
                {
                    var instance = _instances[i];

                    instance.Model._SetGameObject(null);
                    instance.GameObject = null;

                    if (instance.Model.Mergeable)
                    {
                        if (instance.MeshRendererData != null)
                        {
                            instance.MeshRendererData.MeshData?.Dispose();
                            instance.MeshRendererData.Mesh = null;
                        }
                    }
                }
            }
            for (int i = 0; i < _landMarks.Count; i++)
            {
                var landMark = _landMarks[i];

                var assetRef = landMark.RefModel;
                if (assetRef != null)
                {
                    assetRef.Versionning(null);
                }
            }

            if (_dynamicSubBlocks != null)
            {
                _dynamicSubBlocks.ClearReferences();
            }
        }

        /// <summary>
        /// Returns null when there is no model or the model has no RoadComponent.
        /// </summary>
        public RoadGraph.RoadGraph GetRoadGraphModel()
        {
            if (Model == null)
                return null;
            RoadGraph.RoadComponent component = Model.GetComponent<RoadGraph.RoadComponent>();
            if (component == null)
                return null;
            return component.RoadGraph;
        }

        /// <summary>
        /// One third of the length: a 30-unit span gives tangents of 10.
        /// </summary>
        public static float ComputeTangentLength(float length)
        {
            return length / 3f;
        }

        public void ResetTransformation()
        {
        }

        /// <summary>
        /// Rebuilds both sub-block collections from scratch. With a compiled model the sub-blocks
        /// come from its hierarchy and Deformable follows the first collected BlockModel's
        /// NotDeformable flag, true when none was collected. Without one, the stored sub-block
        /// models are added with their part and location and the block is always deformable.
        /// Transforms and then the bounding box are computed in both cases.
        /// </summary>
        public void UpdateSubBlocks()
        {
            var model = CompiledModel;
            _subBlocks = new SubBlockCollection(this, false);
            _dynamicSubBlocks = new SubBlockCollection(this, true);
            _isRoundAbout = false;
            if (model != null)
            {
                var blockModels = new List<BlockModel>();
                SubBlocks.AddModels(model, null, Matrix4x4.identity, null, blockModels);
                Deformable = blockModels.Count == 0 ? true : !blockModels[0].NotDeformable;
                if (this.Model.name.ToLower().Contains(RoundAboutName))
                {
                    _isRoundAbout = true;
                }
            }
            else
            {
                Deformable = true;
                for (int i = 0; i < _models.Count; i++)
                {
                    var subblock = _models.GetSubBlock(i);
                    SubBlocks.AddModel(subblock.model, subblock.part, subblock.location);
                }
            }
            SubBlocks.ComputeTransforms();
            SubBlocks.ComputeBoundingBox();
        }

        /// <summary>
        /// With editor set the road graph is fully rebuilt. Otherwise, in editor mode only the
        /// spline arc transform is refreshed. Invalidate runs only when both the editor flag and
        /// editor mode hold.
        /// </summary>
        public void Create(bool editor, bool forceRebuildLocators = false)
        {
            UpdateSubBlocks();

            if (editor)
            {
                BlockGraphUpdater updater = new BlockGraphUpdater(this);
                updater.UpdateRoadGraph();
            }
            else if (TrackTools.EditorMode)
            {
                BlockGraphUpdater.UpdateArcTransform(SplineArc);//Update arc 
            }

            if(TrackTools.EditorMode && editor)
            {
                Invalidate();
            }
        }

        public void CreateVerticesDeformers()
        {
            _verticesDeformerCaches = new VerticesDeformerCache[3];
            for (int i = 0; i < _verticesDeformerCaches.Length; i++)
            {
                _verticesDeformerCaches[i] = new VerticesDeformerCache();
            }
            var leftDeformer = GetVerticesDeformer(DeformLocation.Left);
            var rightDeformer = GetVerticesDeformer(DeformLocation.Right);
            var bothDeformer = GetVerticesDeformer(DeformLocation.LeftRight);

            // In fast mode only tasks are stored and Data is filled later by
            // WaitForVerticeDeformerTasksEnds; otherwise all three caches are filled before
            // returning.
            if (Track.Settings.FastMode)
            {
                leftDeformer.CreateVerticeDeformerDataTask = leftDeformer.Data.CreateAsync(this, DeformLocation.Left);
                rightDeformer.CreateVerticeDeformerDataTask = rightDeformer.Data.CreateAsync(this, DeformLocation.Right);
                bothDeformer.CreateVerticeDeformerDataTask = bothDeformer.Data.CreateAsync(this, DeformLocation.LeftRight);
            }
            else
            {
                leftDeformer.Data = leftDeformer.Data.CreateSync(this, DeformLocation.Left);
                rightDeformer.Data = rightDeformer.Data.CreateSync(this, DeformLocation.Right);
                bothDeformer.Data = bothDeformer.Data.CreateSync(this, DeformLocation.LeftRight);
            }
        }

        /// <summary>
        /// Coroutine that polls each cache's task once per frame, one cache after another. It
        /// copies the finished result into Data and clears the task so a later run skips that
        /// cache; a faulted task rethrows when Result is read.
        /// </summary>
        public IEnumerator WaitForVerticeDeformerTasksEnds()
        {
            if (_verticesDeformerCaches != null)
            {
                for (int i = 0; i < _verticesDeformerCaches.Length; i++)
                {
                    var deformerCache = _verticesDeformerCaches[i];
                    var deformerTask = deformerCache.CreateVerticeDeformerDataTask;
                    if (deformerTask != null)
                    {
                        while (!deformerTask.IsCompleted)
                            yield return null;

                        deformerCache.Data = deformerTask.Result;
                        deformerCache.CreateVerticeDeformerDataTask = null;
                    }
                }
            }
        }

        /// <summary>
        /// Drops hidden or not visible instances from the list. It then waits for mesh data tasks
        /// that were still running on removed instances and clears them, discarding their results.
        /// Being async void, it returns to its caller at the first await that is not yet complete.
        /// </summary>
        public async void RemoveInvisibleInstances()
        {
            // Update visible objects
            var pendingInstances = new List<BlockInstance>();
            for (int indexInstance = 0; indexInstance < _instances.Count; indexInstance++)
            {
                var instance = _instances[indexInstance];
                if (instance.Hidden || !SubBlock.IsVisible(instance.Model, Track))
                {
                    if (instance.MeshRendererData.MeshDataTask != null)
                    {
                        pendingInstances.Add(instance);
                    }
                    // The post-decrement steps back after removal so the loop's increment revisits
                    // the same index, which now holds the next instance; removing index 2 of 5
                    // makes index 2 the old index 3.
                    _instances.RemoveAt(indexInstance--);
                }
            }
            for (int i = 0; i < pendingInstances.Count; i++)
            {
                await pendingInstances[i].MeshRendererData.MeshDataTask;
                pendingInstances[i].MeshRendererData.MeshDataTask = null;
            }
        }

        public void ClearDeform()
        {
            // Children are destroyed from last to first because destroying one shifts the indices
            // of those after it.
            if (GameObject != null)
            {
                // Destroy block
                for (int childIndex = Transform.childCount - 1; childIndex >= 0; childIndex--)
                {
                    UnityEngine.Object.DestroyImmediate(Transform.GetChild(childIndex).gameObject);
                }
            }
        }

        public void Initialize()
        {
            if (GameObject == null)
            {
                CreateGameObject();
            }
            if (TrackTools.EditorMode)
            {
                if (Transform != null)
                    Transform.DestroyChildren();
                // In editor mode the block object is placed halfway between its in and out
                // vertices.
                GameObject.transform.position = (VertexIn.Position + VertexOut.Position) * 0.5f;
                ComputeSmoothTangents();
            }
            // Capacity 256 is set up front so instance lists rarely grow during deformation.
            _instances = FrameObjectPool<ResetableList<BlockInstance>, Track>.New(true);
            _instances.Capacity = 256;
            CreateVerticesDeformers();
        }

        /// <summary>
        /// Order matters: landmarks are created, locators pre-deform, the pre-deform event sees
        /// that state, and only then do the locators deform.
        /// </summary>
        public void InitializeDeform(DeformContext context)
        {
            if (GameObject == null)
            {
                CreateGameObject();
            }
            BlockLandmark.CreateLandmarks(this, context);
            _locators.PreDeform(context);
            if (_preDeformEvent != null)
                _preDeformEvent(this, context);
            _locators.Deform(context);
        }

        public void PreDeform(DeformContext context)
        {
            if (GameObject == null)
            {
                CreateGameObject();
            }
            if (TrackTools.EditorMode)
            {
                GameObject.transform.position = (VertexIn.Position + VertexOut.Position) * 0.5f;
                GameObject.isStatic = true;
                ComputeSmoothTangents();
            }
        }

        /// <summary>
        /// Runs after deformation: removes invisible instances in editor mode unless lightmaps are
        /// being computed, finishes the locators, builds renderers, merges meshes, then raises the
        /// post-deform event.
        /// </summary>
        public void PostDeform(DeformContext context)
        {
            if (TrackTools.EditorMode && !context.CalculateLightmaps)
            {
                RemoveInvisibleInstances();
            }
            _locators.PostDeform(context);
            // CreateRenderers is async void, so an instance whose mesh data task is still running
            // gets its game object after this method has moved on.
            CreateRenderers(context);

            // When the context's own merge did not take this block and mesh merging is on, this
            // block alone is merged into its game object.
            bool merged = context.MergeBlock(this.Track);
            if (!merged && context.MergeMeshes)
            {

                var blocks = new NodeLinkList<Block>();
                blocks.Add(this);
                Track.BlocksMerger.MergeBlocks(blocks, GameObject, context);
            }
            if (_postDeformEvent != null)
                _postDeformEvent(this, context);
        }

        /// <summary>
        /// Gives the renderer pooled copies of the source materials instead of the sources
        /// themselves. Each non-null source gets a material for its shader from the track's pool,
        /// takes the source's properties and has instancing turned off. The array written into is
        /// the shared one from MaterialArrayCache for that length. The renderer is also set up for
        /// static ray tracing, camera motion vectors and static shadow casting.
        /// </summary>
        public static void ApplyMaterials(Track track, Material[] sourceMaterials, Vector4 lightmapTileOffset, int lightmapIndex, MeshRenderer meshRenderer, Block block = null, int instanceIndex = 0)
        {
            var materialPool = track.MaterialPool;
            var materials = materialPool.MaterialArrayCache.GetMaterialArray(sourceMaterials.Length);
            for (int i = 0; i < sourceMaterials.Length; i++)
            {
                var material = sourceMaterials[i];
                if (material != null)
                {
                    var newMaterial = materialPool.New(material.shader);
                    newMaterial.CopyPropertiesFromMaterial(material);
                    materials[i] = newMaterial;
                    newMaterial.enableInstancing = false;
                }
            }
            meshRenderer.sharedMaterials = materials;
            meshRenderer.rayTracingMode = RayTracingMode.Static;
#pragma warning disable CS0612 // Type or member is obsolete
            meshRenderer.motionVectorGenerationMode = MotionVectorGenerationMode.Camera;
#pragma warning restore CS0612 // Type or member is obsolete
            meshRenderer.staticShadowCaster = true;
        }

        /// <summary>
        /// Builds a game object for one instance. A model with an LOD group is cloned whole, and
        /// every MeshRenderer in the clone gets the instance's shadow mode and pooled materials.
        /// Otherwise a new object gets a MeshRenderer and a MeshFilter, with blended light probes
        /// only when the profile has light probes and the source renderer uses them; such an object
        /// is made non-static.
        /// </summary>
        public async Task<GameObject> CreateMeshInstance(int instanceIndex, DeformContext context)
        {
            var instance = _instances[instanceIndex];
            var meshRendererData = instance.MeshRendererData;
            var model = instance.Model;

            if (model.LodGroup)
            {
                var copy = UnityEngine.Object.Instantiate(model.GameObject);
                foreach (var component in copy.GetComponentsInChildren<MeshRenderer>())
                {
                    component.shadowCastingMode = meshRendererData.ShadowCastingMode;
                    ApplyMaterials(Track, component.sharedMaterials, meshRendererData.LightmapTilingOffset, meshRendererData.LightmapIndex, component, this, instanceIndex);
                }
                copy.isStatic = true;
                if (Application.isEditor)
                {
                    copy.transform.hideFlags = HideFlags.NotEditable;
                    AutoSelectBlocks.CreateDontSave(copy);
                }
                return copy;
            }
            else
            {
                var gameObjectInstance = BlockDeformer.CreateNewGameObject();
                gameObjectInstance.name = model.Name;
                var renderer = gameObjectInstance.AddComponent<MeshRenderer>();

                var meshFilter = gameObjectInstance.AddComponent<MeshFilter>();

                if (model.Renderer != null)
                {
                    bool inEditor = TrackTools.EditorMode;
                    if (Track.Profile.HaveLightprobes && model.Renderer.lightProbeUsage == LightProbeUsage.BlendProbes)
                    {
                        renderer.lightProbeUsage = LightProbeUsage.BlendProbes;
                        gameObjectInstance.isStatic = false;
                    }
                }
                ApplyMaterials(Track, meshRendererData.Materials, meshRendererData.LightmapTilingOffset, meshRendererData.LightmapIndex, renderer, this, instanceIndex);

                Mesh mesh;
                // The awaited result is stored and the task cleared, so a later call for this
                // instance reuses the MeshData without waiting again.
                if (meshRendererData.MeshDataTask != null)
                {
                    meshRendererData.MeshData = await meshRendererData.MeshDataTask;
                    meshRendererData.MeshDataTask = null;
                }
                // MeshData produces a new Mesh each call; without it the prebuilt shared Mesh is
                // used as is.
                if (meshRendererData.MeshData != null)
                {
                    mesh = new Mesh();
                    mesh.name = gameObjectInstance.name;
                    meshRendererData.MeshData.ToMesh(mesh);
                }
                else
                {
                    mesh = meshRendererData.Mesh;
                }
                meshFilter.sharedMesh = mesh;

                return gameObjectInstance;
            }
        }

        public async void CreateLandMarks(DeformContext context)
        {
            // The double negation reads as instancing enabled and playing at once; only then does
            // the method return without creating anything.
            if (!(!Track.EnableInstancing || !Application.isPlaying))
            {
                return;
            }
            for (int instanceIndex = 0; instanceIndex < _instances.Count; instanceIndex++)
            {
                var instance = _instances[instanceIndex];
                if (instance.Model.LandMarkInstance != null)
                {
                    // Ambient occluders are skipped in editor mode, and animated models are
                    // skipped while animations are enabled.
                    if (instance.Model.AmbiantOccluder && TrackTools.EditorMode)
                        continue;
                    if (instance.Model.Animated && AnimationPivotDeformer.AnimationsEnabled)
                        continue;
                    var meshRendererData = instance.MeshRendererData;
                    if (meshRendererData != null)
                    {
                        var meshObject = await CreateMeshInstance(instanceIndex, context);
                        var landmark = instance.Model.LandMarkInstance.transform;
                        meshObject.transform.parent = landmark;
                        // The local matrix is the inverse of the landmark's local matrix times the
                        // instance's LocalToWorld, so the landmark's local matrix times it gives
                        // back LocalToWorld.
                        meshObject.transform.SetLocalMatrix(landmark.GetLocalMatrix().inverse * meshRendererData.LocalToWorld);
                        if (context.LandmarkVisibility)
                            meshObject.AddComponent<MeshCollider>();
                    }
                }
            }
            // Because each instance is awaited in turn, this visibility update runs only after
            // every landmark instance of the loop has been built.
            if (TrackTools.EditorMode && !context.CalculateLightmaps)
            {
                if (context.LandmarkVisibility)
                    _locators.UpdateVisibiltyFromLandmarks(context);
            }
        }

        private async void CreateRenderers(DeformContext context)
        {
            var track = this.Track;
            bool mergeMeshes = context.MergeMeshes;
            for (int instanceIndex = 0; instanceIndex < _instances.Count; instanceIndex++)
            {
                var instance = _instances[instanceIndex];
                // When instancing is enabled in play mode, instances with a prebuilt mesh, an LOD
                // group or the Barrier flag get no renderer here.
                if (this.Track.EnableInstancing && Application.isPlaying && (instance.MeshRendererData.Mesh != null || instance.Model.LodGroup || instance.Model.HasFlag(DeformFlags.Barrier)))
                    continue;
                if (instance.Model.LandMarkInstance != null)
                    continue;
                if (instance.Model.Animated && AnimationPivotDeformer.AnimationsEnabled)
                    continue;
                // Mergeable models are left to the mesh merger when merging is on.
                if (mergeMeshes && instance.Model.Mergeable)
                    continue;

                var meshRendererData = instance.MeshRendererData;
                if (meshRendererData != null)
                {
                    // By operator precedence this reads as not an occluder, or else outside editor
                    // mode, not streaming and with shadow meshes present. Non-occluders always get
                    // an object; occluders only when all three conditions hold.
                    if (!instance.Model.AmbiantOccluder || !TrackTools.EditorMode && !context.Streaming && track.ShadowMeshes != null)
                    {
                        // The matrix is taken before the await, so it reflects the block transform
                        // at this moment.
                        var matrix = this.Transform.localToWorldMatrix * meshRendererData.LocalToWorld;
                        var meshObject = await CreateMeshInstance(instanceIndex, context);
                        meshObject.transform.SetLocalMatrix(matrix);
                        // Occluders go under the track's shadow mesh object; everything else goes
                        // under this block's root mesh.
                        if (instance.Model.AmbiantOccluder)
                        {
                            meshObject.isStatic = false; // meshObject is using setlocalmatrix so it will not be updated until manual update of localmatrix
                            meshObject.transform.parent = track.ShadowMeshes.GameObject.transform;
                        }
                        else
                        {
                            meshObject.transform.parent = this.RootMesh.transform;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only a block with exactly two connections is reversed: the arc is reversed, the two
        /// connections swap, and the block is rebuilt with the editor path.
        /// </summary>
        public void Reverse()
        {
            if (this.Connections.Count == 2)
            {
                this.SplineArc.Reverse();
                var temp = this.Connections[0];
                this.Connections[0] = this.Connections[1];
                this.Connections[1] = temp;
                this.Create(true);
            }
        }

        /// <summary>
        /// One list shared by every block, filled and cleared inside ComputeRootMeshBoundingBox so
        /// no list is allocated per call.
        /// </summary>
        static List<Renderer> _getRenderersCache = new List<Renderer>();
        /// <summary>
        /// Returns empty bounds when there is no root mesh or it has no renderers; otherwise the
        /// union of the renderers' world bounds, starting from the first one.
        /// </summary>
        public Bounds ComputeRootMeshBoundingBox()
        {
            if (RootMesh == null)
                return new Bounds();
            var renderers = _getRenderersCache;
            // This overload leaves out renderers on inactive objects.
            RootMesh.GetComponentsInChildren<Renderer>(renderers);
            var renderersCount = renderers.Count;
            if (renderersCount == 0)
                return new Bounds();
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderersCount; i++)
            {
                Bounds indexbounds = renderers[i].bounds;
                bounds.Encapsulate(indexbounds);
                
            }
            renderers.Clear();
            return bounds;
        }
    }
}
