/*
 * Builds the ordered list of deformers for a track and caches, per prefab object and deform
 * settings, how that object's model hierarchy splits into SubBlocks. A SubBlock holds one model
 * list per deformer, at the same index as BlockDeformers.Items, and SubBlocks finds them by part
 * and location slot. SubBlockCollection is the per-block form: it copies cached template models
 * into pooled BlockModels, places them with a matrix, grows bounds and computes side offsets. It
 * then runs each deformer's coroutine over every SubBlock. Create must run before caching, because
 * SubBlock lists are sized from the Items count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Drasario.Common;
using Unity.Mathematics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Drasario.TrackNetwork
{
    public struct DeformPartLocationModel
    {
        public DeformPart part;
        public DeformLocation location;
        public GameObject model;

        public DeformPartLocationModel(DeformPart part, DeformLocation location, GameObject model)
        {
            this.part = part;
            this.location = location;
            this.model = model;
        }
    }

    public class BlockDeformers
    {
        private Dictionary<BlockData, SubBlocks> _subBlockCache;
        private Dictionary<GameObject, BlockData> _gameObjectCache;

        /// <summary>
        /// A reused lookup key. Its fields are overwritten before each dictionary probe to avoid
        /// allocating, so on a miss a fresh BlockData copies it and is stored instead. Storing this
        /// instance would let later probes change a key already in the dictionary.
        /// </summary>
        private BlockData _blockDataCache = new BlockData();

        public List<BlockDeformer> Items;
        private Track _track;
        private DeformContext Context;

        public Material[] RoadMaterials;
        public Material[] RoadColMaterials;

        Dictionary<Material, Material> PatchedMaterials;

        public Track Track { get { return _track; } }
        public Dictionary<BlockData, SubBlocks> SubBlockCache { get { return _subBlockCache; } }

        public BlockDeformers()
        {
            Items = new List<BlockDeformer>();
            PatchedMaterials = new Dictionary<Material, Material>();

            _subBlockCache = new Dictionary<BlockData, SubBlocks>();
            _gameObjectCache = new Dictionary<GameObject, BlockData>();
        }

        void UpdateRoadMaterials()
        {
            Material roadMaterial = null;
            Material roadColMaterial = null;
            // The sub-environment's materials take precedence over the environment's. A missing
            // material leaves its array null rather than empty.
            if (Track.SubEnvironment != null)
            {
                roadMaterial = Track.SubEnvironment.RoadMaterial;
                roadColMaterial = Track.SubEnvironment.RoadColMaterial;
            }
            else if (Track.Environment != null)
            {
                roadMaterial = Track.Environment.RoadMaterial;
                roadColMaterial = Track.Environment.RoadColMaterial;
            }
            RoadMaterials = (roadMaterial != null) ? new Material[] { roadMaterial } : null;
            RoadColMaterials = (roadColMaterial != null) ? new Material[] { roadColMaterial } : null;
        }

        public void Create(Track track, DeformContext context)
        {
            _track = track;
            Context = context;
            Items.Clear();
            PatchedMaterials.Clear();
            UpdateRoadMaterials();
            // Order matters: SubBlock.AddModel offers each model to deformers in this order and
            // stops at the first TryAdd returning true. Each deformer's index here is also its
            // model-list index in every SubBlock. Debug collider mode uses only two deformers.
            if (track.MeshColliders.DebugMeshColliders)
            {
                this.Add<MeshCollidersDeformer>();
                this.Add<MeshesRendererDeformer>();
            }
            else
            {
                this.Add<ElectricalPolesDeformer>();
                this.Add<BillboardPivotDeformer>();
                this.Add<CollidersPivotDeformer>();
                this.Add<MeshCollidersDeformer>();
                this.Add<AnimationPivotDeformer>();
                this.Add<MeshesPivotDeformer>();
                this.Add<MeshesRendererDeformer>();
                this.Add<LodGroupPivotDeformer>();
                // Light deformers are added only in the editor, and audio deformers only outside
                // it.
                if (TrackTools.EditorMode)
                {
                    this.Add<LightPivotDeformer>();
                }
                else
                {
                    this.Add<AudioDeformer>();
                }
                this.Add<LocatorDeformer>();
            }
        }

        public void Destroy()
        {
            ClearReferences();
            ClearCache();
        }

        void Add<Type>() where Type : BlockDeformer, new()
        {
            // Context and Deformers are assigned before Create(Track), so Create can already read
            // them. Context is set in Create before any Add call.
            BlockDeformer deformer = new Type();
            deformer.Context = Context;
            deformer.Deformers = this;
            deformer.Create(Track);
            Items.Add(deformer);
        }

        public void ClearReferences()
        {
            for (int k = 0; k < Items.Count; k++)
            {
                Items[k].Destroy();
            }
            Items.Clear();
            PatchedMaterials.Clear();
            _track = null;
            RoadMaterials = null;
            RoadColMaterials = null;
        }

        public void ClearCache()
        {
            // A new key object replaces the old one, so nothing held from earlier probes is
            // reused.
            _subBlockCache.Clear();
            _gameObjectCache.Clear();
            _blockDataCache = new BlockData();
        }

        public SubBlocks GetCache(Track track, GameObject gameObject, BlockModel parentModel, bool isBridgeOrTunnel)
        {
            // The key starts from the parent model's deform settings, so the same object under
            // different parents gets its own entry. IsBridgeOrTunnel is set from the given flag.
            _blockDataCache._SetGameObject(gameObject);
            _blockDataCache.IsBridgeOrTunnel = isBridgeOrTunnel;
            if (parentModel != null)
            {
                _blockDataCache.DeformFlags = parentModel.DeformFlags;
                _blockDataCache.DeformLocation = parentModel.DeformLocation;
                _blockDataCache.DeformPart = parentModel.DeformPart;
            }
            else
            {
                _blockDataCache.DeformFlags = DeformFlags.None;
                _blockDataCache.DeformLocation = DeformLocation.Undefined;
                _blockDataCache.DeformPart = DeformPart.Undefined;
            }
            SubBlocks subBlocks;
            if (!_subBlockCache.TryGetValue(_blockDataCache, out subBlocks))
            {
                var blockData = new BlockData();
                // The fresh BlockData becomes the stored key. AddNewCache copies the probe's
                // fields into it.
                subBlocks = AddNewCache(track, blockData, gameObject, parentModel, isBridgeOrTunnel);
            }
            return subBlocks;
        }

        public SubBlocks GetCache(Track track, GameObject gameObject, DeformPart part, DeformLocation location, bool isBridgeOrTunnel)
        {
            // Unlike the parent-model overload, the flags are always cleared and the part and
            // location come straight from the arguments.
            _blockDataCache._SetGameObject(gameObject);
            _blockDataCache.DeformFlags = DeformFlags.None;
            _blockDataCache.DeformPart = part;
            _blockDataCache.DeformLocation = location;
            _blockDataCache.IsBridgeOrTunnel = isBridgeOrTunnel;
            SubBlocks subBlocks;
            if (!_subBlockCache.TryGetValue(_blockDataCache, out subBlocks))
            {
                var blockData = new BlockData();
                // The new key is also passed as the parent model, so the given part and location
                // are the root's settings.
                subBlocks = AddNewCache(track, blockData, gameObject, blockData, isBridgeOrTunnel);
            }
            return subBlocks;
        }

        public BlockData GetCache(BlockDeformers deformers, GameObject gameObject)
        {
            BlockData blockData;
            // A separate cache keyed only by GameObject, filled through BlockData.CreateCache on
            // first request.
            if (!_gameObjectCache.TryGetValue(gameObject, out blockData))
            {
                blockData = new BlockData();
                blockData.CreateCache(deformers, gameObject);
                _gameObjectCache.Add(gameObject, blockData);
            }
            return blockData;
        }

        SubBlocks AddNewCache(Track track, BlockData blockData, GameObject gameObject, BlockData parentModel, bool isBridgeOrTunnel)
        {
            blockData._SetGameObject(gameObject);
            blockData.DeformFlags = _blockDataCache.DeformFlags;
            blockData.DeformLocation = _blockDataCache.DeformLocation;
            blockData.DeformPart = _blockDataCache.DeformPart;
            blockData.IsBridgeOrTunnel = _blockDataCache.IsBridgeOrTunnel;

            var subBlocks = new SubBlocks(track.Deformer.BlockDeformers);
            gameObject = TrackTools.GetCompiledObject(gameObject);
            // The entry is stored before the hierarchy is walked. If GetCompiledObject returns
            // null, an empty SubBlocks stays cached for that key. The key keeps the original
            // object, not the compiled one.
            _subBlockCache.Add(blockData, subBlocks);
            if (gameObject != null)
            {
                AddModels(track, subBlocks, gameObject, parentModel, isBridgeOrTunnel);
            }
            return subBlocks;
        }

        static void AddModels(Track track, SubBlocks subBlocks, GameObject gameObject, BlockData parentModel, bool isBridgeOrTunnel)
        {
            // An inactive object is skipped together with its whole subtree, and so is one whose
            // BlockModel.Create fails.
            if (gameObject.activeSelf == false)
            {
                return;
            }

            BlockModel blockModel = new BlockModel();
            if (!blockModel.Create(track, gameObject, parentModel))
            {
                return;
            }

            Vector3 position = blockModel.Transform.position;
            Quaternion rotation = blockModel.Transform.rotation;
            Vector3 scale = blockModel.Transform.localScale;
            // World position and rotation are kept, but scale becomes uniform at the largest local
            // component. Example: localScale (1, 2, 0.5) gives a scale of 2 on every axis.
            float maxScale = math.max(scale.x, math.max(scale.y, scale.z));
            blockModel.LocalToWorldMatrix = Matrix4x4.TRS(position, rotation, new Vector3(maxScale, maxScale, maxScale));

            // A model is placed only when both part and location are defined. Its children are
            // still walked otherwise.
            if (blockModel.DeformPart != DeformPart.Undefined && blockModel.DeformLocation != DeformLocation.Undefined)
            {
                subBlocks.GetSubBlock(blockModel.DeformPart, blockModel.DeformLocation).AddModel(blockModel, track, isBridgeOrTunnel);
            }

            if (blockModel.NoChildren == false)
            {
                var t = gameObject.transform;
                var childCount = t.childCount;
                for (int j = 0; j < childCount; j++)
                {
                    AddModels(track, subBlocks, t.GetChild(j).gameObject, blockModel, isBridgeOrTunnel);
                }
            }

            // The shadow caster receives this object's local placement and is walked with a copy
            // of this object's parent model. It is therefore treated as a sibling of this object
            // rather than a child.
            if (track.Deformer.Context.ShadowCasters)
            {
                ShadowCasterReference shadowCasters = gameObject.GetComponent<ShadowCasterReference>();
                if (shadowCasters != null && shadowCasters.ShadowCaster != null)
                {
                    BlockModel shadowCastBlockModel = new BlockModel();
                    parentModel.CopyTo(shadowCastBlockModel);
                    var gameT = gameObject.transform;
                    shadowCasters.ShadowCaster.transform.localPosition = gameT.localPosition;
                    shadowCasters.ShadowCaster.transform.localRotation = gameT.localRotation;
                    shadowCasters.ShadowCaster.transform.localScale = gameT.localScale;
                    AddModels(track, subBlocks, shadowCasters.ShadowCaster, shadowCastBlockModel, isBridgeOrTunnel);
                }
            }
        }
    }

    [Serializable]
    public class SubBlock : IResetable
    {
        /// <summary>
        /// Outer index matches BlockDeformers.Items. Each inner list holds the models one deformer
        /// claimed.
        /// </summary>
        public List<List<BlockModel>> Models;
        public DeformPart Part;
        public DeformLocation Location;
        public Bounds BoundingBox;
        public Matrix4x4 Transform;
        public bool Dynamic;
        public BlockDeformers Deformers;

        public void Create(BlockDeformers deformers)
        {
            Deformers = deformers;
            Transform = Matrix4x4.identity;
            Models = new List<List<BlockModel>>(deformers.Items.Count);
            for (int i = 0; i < deformers.Items.Count; i++)
            {
                Models.Add(new List<BlockModel>());
            }
        }

        public virtual void Reset()
        {
            // The lists are kept and emptied so the object can be reused from a pool. The bounds
            // return to zero size at the origin.
            if (Models != null)
            {
                for (int i = 0; i < Models.Count; i++)
                {
                    Models[i].Clear();
                }
            }
            BoundingBox = new Bounds();
        }

        public void ClearReferences()
        {
            var largerCount = Models.Count;
            for (int i = 0; i < largerCount; i++)
            {
                var count = Models[i].Count;
                for (int j = 0; j < count; j++)
                {
                    var model = Models[i][j];
                    if (model != null)
                    {
                        model.Reset();
                    }
                }
                Models[i].Clear();
            }
        }

        public static Bounds Encapsulate(Bounds bounds1, Bounds bounds2)
        {
            // A box whose size has near-zero squared length counts as empty, so a default Bounds
            // is not stretched to include the origin. Example: an empty box plus a box centred at
            // (10,0,0) with size 2 returns the second box, not one spanning 0 to 11.
            if (bounds2.size.ComputeSqrMagnitude() < UnityEngine.Mathf.Epsilon)
            {
                return bounds1;
            }

            if (bounds1.size.ComputeSqrMagnitude() < UnityEngine.Mathf.Epsilon)
            {
                return bounds2;
            }

            bounds1.Encapsulate(bounds2);
            return bounds1;
        }

        public void AddModel(BlockModel model, Track track, bool isBridgeOrTunnel)
        {
            // Only renderable, non-object, non-collision models grow the bounding box.
            if (!model.Objects && model.GameObject != null && !model.Collision)
            {
                var r = model.Renderer;
                if (r != null)
                {
                    BoundingBox = Encapsulate(BoundingBox, r.bounds);
                }
            }

            var modelsCount = Models.Count;
            var deformers = Deformers.Items;
            for (int i = 0; i < modelsCount; i++)
            {
                var deformer = deformers[i];
                // Part and Location are set before TryAdd, so a deformer can decide based on them.
                // The add and stop flags are independent, so one model can be added to several
                // lists before a deformer stops the loop.
                deformer.Part = Part;
                deformer.Location = Location;
                bool add = false;
                var stop = deformer.TryAdd(model, track, ref add, isBridgeOrTunnel);
                if (add)
                {
                    Models[i].Add(model);
                }
                if (stop)
                {
                    break;
                }
            }
        }

        public static bool IsVisible(BlockModel model, Track track)
        {
            TrackSettings settings = track.Settings;
            var part = model.DeformPart;
            if (!settings.ShowRoad)
            {
                if (part == DeformPart.Road || part == DeformPart.RoadSide)
                {
                    return false;
                }
            }
            // ShowSide hides every part other than Road and RoadSide. ShowRoad hides those two,
            // and ShowObjects hides object models.
            if (!settings.ShowSide && part != DeformPart.Road && part != DeformPart.RoadSide)
            {
                return false;
            }
            if (!settings.ShowObjects && model.Objects)
            {
                return false;
            }
            return true;
        }

        public IEnumerator Deform(Block block, DeformContext context, bool fastMode, TrackStreamingElapsedTime streamingElapsedTime)
        {
            List<BlockDeformer> deformers = Deformers.Items;
            int modelsCount = deformers.Count;
            for (int i = 0; i < modelsCount; i++)
            {
                // The same deformer instances serve every SubBlock, so their fields are
                // overwritten here before each Deform. Each deformer's coroutine is yielded before
                // the next deformer is set up.
                var deformer = deformers[i];
                deformer.Models = Models[i];
                deformer.Block = block;
                deformer.Location = Location;
                deformer.Part = Part;
                deformer.Context = context;
                deformer.Dynamic = Dynamic;
                yield return deformer.Deform(fastMode, streamingElapsedTime);
            }
        }
    }

    [Serializable]
    public class SubBlocks
    {
        public bool Dynamic;
        public List<SubBlock> _items;
        public List<SubBlock> _cache;
        public BlockDeformers _deformers;

        public SubBlocks(BlockDeformers deformers)
        {
            _deformers = deformers;
            _items = new List<SubBlock>(8);
            _cache = new List<SubBlock>(12);
            // The slot list has 12 entries, indexed as part * 3 + location in GetSubBlock.
            ListExtensions.SetMaxSize(_cache, 12, null);
        }

        public int Count { get { return _items.Count; } }
        public SubBlock this[int index] { get { return _items[index]; } }

        public void Clear()
        {
            _items.Clear();
            for (int i = 0; i < _cache.Count; i++)
            {
                // Slots are set to null rather than removed, so the list keeps its length for
                // index lookups.
                _cache[i] = null;
            }
        }

        public SubBlock GetSubBlock(DeformPart part, DeformLocation location)
        {
            // Example: part 2 and location 1 give slot 7. Any combination must stay below the 12
            // slots.
            var index = (int)part * 3 + (int)location;
            var subBlock = _cache[index];
            if (subBlock != null) return subBlock;
            // Sub-blocks are taken from the frame pool with this collection's Dynamic flag, then
            // created against the shared deformer list.
            subBlock = FrameObjectPool<SubBlock, Track>.New(Dynamic);
            subBlock.Create(_deformers);
            subBlock.Part = part;
            subBlock.Location = location;
            subBlock.Dynamic = Dynamic;
            _items.Add(subBlock);
            _cache[index] = subBlock;
            return subBlock;
        }

        public List<BlockModel> GetLocatorModels()
        {
            var models = new List<BlockModel>();
            // The same model can sit in several deformer lists, so the HashSet keeps one entry
            // each, in order of first appearance.
            var found = new HashSet<BlockModel>();
            for (int i = 0; i < Count; i++)
            {
                var part = this[i];
                for (int j = 0; j < part.Models.Count; j++)
                {
                    var list = part.Models[j];
                    for (int k = 0; k < list.Count; k++)
                    {
                        var model = list[k];
                        if (model.IsLocator == true)
                        {
                            if (!found.Contains(model))
                            {
                                models.Add(model);
                                found.Add(model);
                            }
                        }
                    }
                }
            }
            return models;
        }
    }

    [Serializable]
    public class SubBlockCollection : SubBlocks
    {
        public Bounds BoundingBounds;
        private Block _block;

        public Block Block { get { return _block; } }

        public SubBlockCollection(Block block, bool dynamic) : base(block.Track.Deformer.BlockDeformers)
        {
            _block = block;
            this.Dynamic = dynamic;
        }

        public void ClearReferences()
        {
            var count = Count;
            for (int i = 0; i < count; i++)
            {
                this[i].ClearReferences();
            }
        }

        /// <summary>
        /// Only the x of the centre is moved by the sub-block transform. The y, z and size are
        /// kept. Example: a transform translating x by 5 turns centre (1,2,3) into (6,2,3).
        /// </summary>
        public Bounds GetBounds(DeformPart part, DeformLocation location)
        {
            SubBlock subBlock = GetSubBlock(part, location);
            var bounds = subBlock.BoundingBox;
            var center = bounds.center;
            center.x = subBlock.Transform.MultiplyPoint(center).x;
            return new Bounds(center, bounds.size);
        }

        public Bounds GetLocalBounds(DeformPart part, DeformLocation location)
        {
            // Asking for a part and location that have no sub-block yet creates an empty one.
            return GetSubBlock(part, location).BoundingBox;
        }

        public void ComputeBoundingBox()
        {
            BoundingBounds = new Bounds();
            var count = Count;
            for (int i = 0; i < count; i++)
            {
                var subBlock = this[i];
                BoundingBounds = SubBlock.Encapsulate(BoundingBounds, GetBounds(subBlock.Part, subBlock.Location));
            }
        }

        public void AddModels(GameObject gameObject, BlockModel parentModel, Matrix4x4 transform, BlockModel locator = null, List<BlockModel> models = null)
        {
            // The cached models are templates: each one is copied into a pooled BlockModel, and
            // its matrix is premultiplied by the given transform. The j index keeps each copy in
            // the matching deformer list.
            var blockData = _deformers.GetCache(Block.Track, gameObject, parentModel, Block.IsBridgeOrTunnel);
            var count = blockData.Count;
            for (int i = 0; i < count; i++)
            {
                var part = blockData[i];
                var subBlock = GetSubBlock(part.Part, part.Location);
                var blockDataModels = part.Models;
                for (int j = 0; j < blockDataModels.Count; j++)
                {
                    var blockModels = blockDataModels[j];
                    var blockModelsLength = blockModels.Count;
                    for (int k = 0; k < blockModelsLength; k++)
                    {
                        var model = FrameObjectPool<BlockModel, Track>.New(Dynamic);
                        blockModels[k].CopyTo(model);
                        model.LocalToWorldMatrix = transform * model.LocalToWorldMatrix;
                        model.Locator = locator;
                        if (locator != null)
                        {
                            model.LocatorIndex = locator.LocatorIndex;
                            model.BankName = locator.BankName;
                        }
                        if (models != null)
                        {
                            models.Add(model);
                        }
                        subBlock.Models[j].Add(model);
                    }
                }
                // Bounds grow from the cached, untransformed bounding box, not from the
                // transformed copies.
                subBlock.BoundingBox = SubBlock.Encapsulate(subBlock.BoundingBox, part.BoundingBox);
            }
        }

        public void AddModel(GameObject gameObject, DeformPart part, DeformLocation location)
        {
            var blockData = _deformers.GetCache(Block.Track, gameObject, part, location, Block.IsBridgeOrTunnel);
            var count = blockData.Count;
            for (int i = 0; i < count; i++)
            {
                var cachedPart = blockData[i];
                var subBlock = GetSubBlock(cachedPart.Part, cachedPart.Location);
                var blockDataModels = cachedPart.Models;
                for (int j = 0; j < blockDataModels.Count; j++)
                {
                    // The cached lists are assigned by reference, so the sub-block shares them
                    // with the cache rather than holding copies.
                    subBlock.Models[j] = blockDataModels[j];
                }
                subBlock.BoundingBox = SubBlock.Encapsulate(subBlock.BoundingBox, cachedPart.BoundingBox);
            }
        }

        public IEnumerator Deform(Block block, DeformContext context, bool fastMode, TrackStreamingElapsedTime streamingElapsedTime)
        {
            int count = Count;
            for (int i = 0; i < count; i++)
            {
                yield return this[i].Deform(block, context, fastMode, streamingElapsedTime);
            }
        }

        public Bounds RoadBounds
        {
            // The union of the Road bounds at LeftRight, Left and Right, local and untransformed.
            // Reading it creates any of those sub-blocks that are missing.
            get { return SubBlock.Encapsulate(SubBlock.Encapsulate(GetLocalBounds(DeformPart.Road, DeformLocation.LeftRight), GetLocalBounds(DeformPart.Road, DeformLocation.Left)), GetLocalBounds(DeformPart.Road, DeformLocation.Right)); }
        }

        public Matrix4x4 GetTransform(Matrix4x4 localToWorld, DeformPart part, DeformLocation location)
        {
            return GetSubBlock(part, location).Transform * localToWorld;
        }

        public void ComputeTransforms()
        {
            if (Block.Track.Environment == null)
            {
                return;
            }

            float extrasWidth = Block.Track.Environment.ExtrasWidth;
            for (int i = 0; i < this.Count; i++)
            {
                var subBlock = this[i];
                var part = subBlock.Part;
                var location = subBlock.Location;
                // Only blocks without a Model move their non-road parts. Everything else gets the
                // identity transform.
                if (Block.Model == null && part != DeformPart.Road)
                {
                    // x is the distance from the block axis to the road edge, on the right from
                    // max.x and on the left from -min.x. Non-RoadSide parts add that side's
                    // RoadSide width, and Extra also adds ExtrasWidth.
                    float x = location == DeformLocation.Right ? RoadBounds.max.x : -RoadBounds.min.x;
                    if (part != DeformPart.RoadSide)
                    {
                        x += GetLocalBounds(DeformPart.RoadSide, location).size.x;
                        if (part == DeformPart.Extra)
                        {
                            x += extrasWidth;
                        }
                    }

                    var translation = Matrix4x4.identity;
                    translation.SetPosition(new Vector3(x, 0, 0.0f));
                    // For non-right locations the part is mirrored. A point moves by x, turns 180
                    // degrees about Y, then shifts by LocalLength along z. Example: road min.x -4,
                    // left RoadSide width 2, ExtrasWidth 1 give x 7. The origin then maps to (-7,
                    // 0, LocalLength), with the part's direction along z reversed.
                    if (location != DeformLocation.Right)
                    {
                        var rotation = Matrix4x4.identity;
                        rotation.SetRotation(Quaternion.Euler(new Vector3(0.0f, 180.0f, 0.0f)));
                        var translationAfterRotation = Matrix4x4.identity;
                        translationAfterRotation.SetPosition(new Vector3(0.0f, 0.0f, Block.LocalLength));

                        subBlock.Transform = translationAfterRotation * rotation * translation;
                    }
                    else
                    {
                        subBlock.Transform = translation;
                    }
                }
                else
                {
                    subBlock.Transform = Matrix4x4.identity;
                }
            }
        }
    }

}
