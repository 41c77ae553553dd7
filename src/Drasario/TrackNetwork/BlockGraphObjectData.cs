/*
 * Builds, deforms and culls the decorative objects attached to track blocks: hand-placed landmarks
 * and indexed locator models. BlockListDeformer drives a block list through several phases across
 * coroutine frames. It runs pre-deform, yields sub-block deformation, and waits on shared deform
 * tasks. Landmarks are created only after every block has deformed, and post-deform waits for each
 * instance's mesh data. BlockLocators keeps parallel per-locator lists plus a bit-packed
 * visibility set, read through a cursor that PreDeform resets and Next advances. In the editor it
 * records the locator models it spawns, and in game it replays them. The job structs copy computed
 * vertex streams into destination arrays.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Drasario.Dtd;
using UnityEngine;
using Drasario.TrackCommon;
using Drasario.RoadGraph;
using Drasario.TrackNetwork;
using Drasario.Serialization;
using Drasario.Common;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;

namespace Drasario.TrackNetwork
{
    /// <summary>
    /// Editor-side handle placed on a generated GameObject so that a landmark instance in the scene
    /// can be traced back to its block and landmark data.
    /// </summary>
    [ExecuteInEditMode]
    [AddComponentMenu(null)]
    public class BlockLandmarkComponent : DestroyableBehaviour
    {
        [HideInInspector]
        public Block Block
        {
            get { return _block; }
            set { _block = value; }
        }

        public BlockLandmark Landmark
        {
            get { return _landmark; }
            set { _landmark = value; }
        }

        /// <summary>
        /// Always returns false for this component type.
        /// </summary>
        public override bool RevertNotDestroyable()
        {
            return false;
        }

        /// <summary>
        /// Runs the base cleanup first, then drops both references so the destroyed component no
        /// longer points at the block or its landmark.
        /// </summary>
        public override void OnDestroy()
        {
            base.OnDestroy();
            _block = null;
            _landmark = null;
        }

        private Block _block;
        private BlockLandmark _landmark;
    }

    /// <summary>
    /// One hand-placed object on a block: a model reference plus a position, rotation and scale
    /// relative to the block's model space.
    /// </summary>
    [Serializable, StaticConstructor]
    public class BlockLandmark : IAssetRefContainer
    {
        [HideInInspector]
        public Quaternion Rotation
        {
            get { return _rotation; }
            set { _rotation = value; }
        }

        [HideInInspector]
        public Vector3 Position
        {
            get { return _position; }
            set { _position = value; }
        }

        [HideInInspector]
        public Vector3 Scale
        {
            get { return _scale; }
            set { _scale = value; }
        }

        [HideInInspector]
        public GameObject Model
        {
            get { return _refModel.Asset; }
        }

        [HideInInspector]
        public AssetRef<GameObject> RefModel
        {
            get { return _refModel; }
        }

        public bool LockBlock
        {
            get { return _lockBlock; }
            set { _lockBlock = value; }
        }

        [HideInInspector]
        public bool Selected
        {
            get { return _selected; }
            set { _selected = value; }
        }

        /// <summary>
        /// The getter composes position, rotation and scale into one matrix, and the setter splits
        /// a matrix back into those three fields, so the three properties and this one always
        /// describe the same placement.
        /// </summary>
        [HideInInspector]
        public Matrix4x4 Transform
        {
            get { return Matrix4x4.TRS(_position, _rotation, _scale); }
            set
            {
                _position = value.GetPosition();
                _rotation = value.GetRotation();
                _scale = value.GetScale();
            }
        }

        // Constructors
        public BlockLandmark()
        {
            _refModel = new AssetRef<GameObject>();
            _model = null;
        }

        /// <summary>
        /// Moves a legacy direct model reference into _refModel, then clears _model so a later call
        /// does nothing.
        /// </summary>
        public void Versionning()
        {
            if (_model != null)
            {
                _refModel.Versionning(_model);
                _model = null;
            }
        }

        public void GetAssetRefs(List<AssetRef> assetRefs)
        {
            assetRefs.Add(_refModel);
        }

        /// <summary>
        /// Copies placement, model reference and LockBlock into a fresh landmark; Selected is not
        /// copied, so the clone starts unselected.
        /// </summary>
        public BlockLandmark Clone()
        {
            BlockLandmark landmark = new BlockLandmark();
            landmark.Rotation = Rotation;
            landmark.Position = Position;
            landmark.Scale = Scale;
            landmark.RefModel.CopyFrom(RefModel);
            landmark.LockBlock = LockBlock;
            return landmark;
        }

        /// <summary>
        /// Spawns one pooled BlockModel per landmark of the block and adds it to the block's
        /// dynamic sub-blocks. Each model is marked as a non-deformable pivot object, so it keeps
        /// its authored shape instead of following the road.
        /// </summary>
        public static void CreateLandmarks(Block block, DeformContext context)
        {
            List<BlockLandmark> landmarks = block.LandMarks;
            SubBlockCollection subBlocks = block.DynamicSubBlocks;

            // A separate selectable scene object is built only in editor mode, when the block's
            // track is not merged and lightmaps are not being calculated.
            bool editorNotMergeable = TrackTools.EditorMode && !context.MergeBlock(block.Track);
            editorNotMergeable = editorNotMergeable && !context.CalculateLightmaps;

            Matrix4x4 localToWorld = BlockGraphUpdater.GetModelLocalToWorld(block);

            int count = landmarks.Count;
            for (int i = 0; i < count; ++i)
            {
                BlockLandmark landmark = landmarks[i];
                GameObject modelPrefab = landmark.Model;
                
                // In play mode a landmark with no model is skipped after the error is logged.
                // Outside play mode an empty hidden placeholder tagged DontSave stands in, so the
                // landmark still gets an entry.
                if (modelPrefab == null)
                {
                    Debug.LogError("Null landmark model found in block "+block.Name);
                    if (Application.isPlaying)
                        continue;

                    else
                    {
                        modelPrefab = new GameObject();
                        modelPrefab.name = "null";
                        modelPrefab.tag = DontSave.TagName;
                        modelPrefab.hideFlags = HideFlags.HideInHierarchy;
                    }
                }

                var model = FrameObjectPool<BlockModel, Track>.New();
                model.Create(block.Track, modelPrefab, null);
                model.EditorNotMergeable = editorNotMergeable;
            
                model.DeformPart = DeformPart.Road;
                model.DeformLocation = DeformLocation.LeftRight;
                model.NotDeformable = true;
                model.Pivot = true;
                model.Objects = true;
                model.DisableLandmarkVisibility = true;

                // The proxy object carries a BlockLandmarkComponent linking back to this block and
                // landmark, and is placed at the landmark transform mapped through the block's
                // model local-to-world matrix.
                if (editorNotMergeable)
                {
                    GameObject landmarkGameObject = new GameObject();
                    AutoSelectBlocks.CreateDontSave(landmarkGameObject);
                    BlockLandmarkComponent landmarkComponent = landmarkGameObject.AddComponent<BlockLandmarkComponent>();
                    landmarkComponent.Block = block;
                    landmarkComponent.Landmark = landmark;

                    landmarkGameObject.name = "Landmark_" + modelPrefab.name;

                    Matrix4x4 newTransform = localToWorld * landmark.Transform;
                    landmarkGameObject.transform.SetLocalMatrix(newTransform);

                    landmarkGameObject.transform.parent = block.Transform;

                    model.LandMarkInstance = landmarkGameObject;

                    // AddModels may produce several models from one prefab; each of them is
                    // pointed at the same proxy object, not just the root model.
                    List<BlockModel> models = new List<BlockModel>();
                    subBlocks.AddModels(modelPrefab, model, landmark.Transform, null, models);
                    for (int j = 0; j < models.Count; j++)
                        models[j].LandMarkInstance = landmarkGameObject;
                }

                else
                    subBlocks.AddModels(modelPrefab, model, landmark.Transform);
            }
        }

        /// <summary>
        /// Maps a world-space matrix into the block's model-local space by applying the inverse of
        /// the matrix used when landmarks are placed, so the result can be stored in a landmark's
        /// Transform.
        /// </summary>
        public static Matrix4x4 WorldToLocalMatrix(Block block, Matrix4x4 transform)
        {
            Matrix4x4 localToWorld = BlockGraphUpdater.GetModelLocalToWorld(block);
            return localToWorld.inverse * transform;
        }

        // Attributes
        [DtdSerializeField]
        private Quaternion _rotation;
        [DtdSerializeField]
        private Vector3 _position;
        [DtdSerializeField]
        private Vector3 _scale;
        [DtdSerializeField]
        private GameObject _model;
        [DtdSerializeField]
        private AssetRef<GameObject> _refModel;
        [DtdSerializeField]
        private bool _lockBlock;
        [DtdSerializeField]
        private bool _selected;
    }

    /// <summary>
    /// Runs the block deformation phases in order; the whole sequence is one coroutine, and each
    /// phase finishes for every block before the next phase starts.
    /// </summary>
    public static class BlockListDeformer
    {
        /// <summary>
        /// Phase order matters: initialize and pre-deform, then per-block sub-block deformation,
        /// then a wait on shared deform tasks, then landmark creation, then post-deform. Landmarks
        /// and post-deform steps may touch neighbouring blocks, so they run only after all blocks
        /// have deformed.
        /// </summary>
        public static IEnumerator Deform(Track track, NodeLinkCollection<Block> blocks, DeformContext context, bool blocksAreadyInitialized = false)
        {
            // With zone deformation in the editor, only blocks with a source or target node inside
            // the deformer bounds are kept. The others have their deformation cleared and are
            // marked valid, so they are not left pending.
            if (TrackTools.EditorMode && track.Profile.EnabledZoneDeformation && !context.LandmarkVisibility)
            {
                var bounds = track.Deformer.Bounds;
                var blocksList = new NodeLinkList<Block>();
                for (int i = 0; i < blocks.Count; ++i)
                {
                    Block block = blocks[i];
                    if (bounds.Contains(block.SourceNode.Position) || bounds.Contains(block.TargetNode.Position))
                        blocksList.Add(block);

                    else
                    {
                        block.ClearDeform();
                        block.SetValid();
                    }
                }

                blocks = blocksList;
            }

            for (int i = 0; i < blocks.Count; ++i)
            {
                // When calculating lightmaps, initialization and deform setup are skipped and only
                // PreDeform runs; blocksAreadyInitialized skips just the Initialize call.
                if (!context.CalculateLightmaps)
                {
                    if(!blocksAreadyInitialized)
                        blocks[i].Initialize();

                    blocks[i].InitializeDeform(context);
                }
                blocks[i].PreDeform(context);
            }

            // Allow deformers that do not need to interact with other roads.

            for (int i = 0; i < blocks.Count; ++i)
            {
                Block block = blocks[i];

                yield return block.SubBlocks.Deform(block, context, track.Settings.FastMode, new TrackStreamingElapsedTime(0f, true));
                yield return block.DynamicSubBlocks.Deform(block, context, track.Settings.FastMode, new TrackStreamingElapsedTime(0f, true));
            }

            // Perform joint deformations that need to access other blocks or roads 
            // (rails alignment, pillars intersections...).

            // Wait for end of all jobs from other blocks
            if (context.DeformTasks != null)
                context.DeformTasks.Wait();

            for (int i = 0; i < blocks.Count; ++i)
            {
                blocks[i].CreateLandMarks(context);
            }

            // Time slicing for post-deform. In edit mode outside play it yields once per block. In
            // play it yields only after the 8 ms budget is exceeded, e.g. start at 1.000 s and
            // check at 1.009 s gives 0.009 > 0.008, so it yields and restarts the clock.
            // SynchroneDeform disables this yielding.
            float postDeformFrameStart = Time.realtimeSinceStartup;
            for (int i = 0; i < blocks.Count; ++i)
            {
                Block block = blocks[i];

                if (!context.SynchroneDeform)
                {
                    if (!Application.isPlaying)
                        yield return null;

                    else if (Time.realtimeSinceStartup - postDeformFrameStart > _maxCoroutineTime)
                    {
                        yield return null;

                        postDeformFrameStart = Time.realtimeSinceStartup;
                    }
                }

                // Each instance's pending mesh data must be collected before PostDeform runs for
                // the block.
                for (int instanceIdx = 0; instanceIdx < block.Instances.Count; instanceIdx++)
                {
                    var instance = block.Instances[instanceIdx];
                    yield return WaitForMeshDataTask(instance);
                }

                block.PostDeform(context);

                block.SetValid();
            }
        }

        /// <summary>
        /// Polls the instance's mesh data task once per frame until it completes, then stores its
        /// result and clears the task; instances with no task finish at once.
        /// </summary>
        static IEnumerator WaitForMeshDataTask(BlockInstance instance)
        {
            var task = instance.MeshRendererData.MeshDataTask;
            if (task != null)
            {
                while (!task.IsCompleted)
                {
                    yield return null;
                }

                instance.MeshRendererData.MeshData = task.Result;
                instance.MeshRendererData.MeshDataTask = null;
            }
        }

        /// <summary>
        /// Per-frame time budget in seconds for the post-deform loop.
        /// </summary>
        static float _maxCoroutineTime = 0.008f;
    }

    /// <summary>
    /// Locator slots for a block. Entries at the same index in _refModels, _scales, _rotations and
    /// _positions describe one slot, and bit (index % 8) of byte (index / 8) in _hide holds its
    /// visibility.
    /// </summary>
    [Serializable]
    public class BlockLocators : IAssetRefContainer, Common.IDtdVersionable
    {
        static readonly string LocatorName = "_LOCATOR";
        public static readonly string BarriersName = "Barrier";
        public static readonly string ElectricalPolesName = "ElectricalPole";

        [DtdEditorSerializeField] 
        List<byte> _hide = null;
        [DtdEditorSerializeField]
        List<float> _scales = null;
        [DtdEditorSerializeField]
        List<float> _rotations = null;
        [DtdEditorSerializeField]
        List<Vector3> _positions = null; 

        [DtdEditorSerializeField]
        List<GameObject> _models = null;
        [DtdEditorSerializeField]
        List<AssetRef<GameObject>> _refModels = null;

        /// <summary>
        /// Models spawned from locators in the editor are recorded here, with their assets in
        /// _blockModelGameObjects at the same index, so they can be replayed in game without
        /// running locator placement again.
        /// </summary>
        [DtdSerializeField, DtdDontUndoRedo]
        List<BlockModel> _blockModels  = null;
        [DtdSerializeField, DtdDontUndoRedo]
        List<AssetRef<GameObject>> _blockModelGameObjects = null;

        // Barriers and electrical poles
        [DtdSerializeField]
        AssetRef<GameObject> _refLeftBarrier;
        [DtdSerializeField]
        AssetRef<GameObject> _refRightBarrier;
        [DtdEditorSerializeField]
        GameObject _leftBarrier;
        [DtdEditorSerializeField]
        GameObject _rightBarrier;

        Block _block;
        /// <summary>
        /// Cursor over locator slots, reset to 0 by PreDeform, advanced by Next and read by
        /// GetCurrentModel and GetCurrentMatrix.
        /// </summary>
        int _currentLocator;

        public BlockLocators(Block block)
        {
            _block = block;
            _models = new List<GameObject>();
            _refModels = new List<AssetRef<GameObject>>();
            _hide = new List<byte>();
            _scales = new List<float>();
            _rotations = new List<float>();
            _positions = new List<Vector3>();
            _blockModels = new List<BlockModel>();
            _blockModelGameObjects = new List<AssetRef<GameObject>>();
        }

        /// <summary>
        /// The slot count comes from _refModels; the other per-slot lists are expected to have the
        /// same length.
        /// </summary>
        public int Count
        {
            get { return _refModels.Count; }
        }

        public int CurrentLocator { get { return _currentLocator; } }

        public void Clear()
        {
            _hide.Clear();
            _scales.Clear();
            _rotations.Clear();
            _positions.Clear();
            _models.Clear();
            _refModels.Clear();
            _blockModels.Clear();
            _blockModelGameObjects.Clear();
        }

        /// <summary>
        /// Returns null when the index is past the end or the slot has no model reference.
        /// </summary>
        public GameObject GetModel(int index)
        {
            if (index >= _refModels.Count)
                return null;

            var refModel = _refModels[index];

            if (refModel == null)
                return null;

            return refModel.Asset;
        }

        public void SetModel(int index, GameObject gameObject)
        {
            _refModels[index] = AssetRef.FromAsset(gameObject);
        }

        /// <summary>
        /// In the editor, a landmark-visibility pass first marks every slot visible, so culling is
        /// computed again from scratch rather than building on earlier results.
        /// </summary>
        public void PreDeform(DeformContext context)
        {
            // Revert landmark culling when assembling roads
            if (TrackTools.EditorMode && !context.CalculateLightmaps && context.LandmarkVisibility)
            {
                for (int i = 0; i < _refModels.Count; ++i)
                    SetVisible(i, 1);
            }

            _currentLocator = 0;

            // The recorded locator models are cleared in the editor so this deform records them
            // afresh through AddModel.
            if (TrackTools.EditorMode && !context.CalculateLightmaps)
            {
                _blockModels.Clear();
                _blockModelGameObjects.Clear();
            }
        }

        /// <summary>
        /// Only in game or when calculating lightmaps: replays each recorded model by restoring its
        /// GameObject from the stored asset reference and adding it to the dynamic sub-blocks with
        /// its recorded matrix.
        /// </summary>
        public void Deform(DeformContext context)
        {
            bool isInGame = !TrackTools.EditorMode || context.CalculateLightmaps;

            if (isInGame)
            {
                bool needAudioModel = TrackCommon.TrackPlugin.Proxy.WooshEnabled;

                for (int i = 0; i < _blockModels.Count; ++i)
                {
                    BlockModel locatorModel = _blockModels[i];
                    locatorModel._SetGameObject(_blockModelGameObjects[i].Asset);
                    _block.DynamicSubBlocks.AddModels(locatorModel.GameObject, locatorModel, locatorModel.LocalToWorldMatrix, locatorModel);

                    // When woosh is enabled and the prefab yields an audio model, a pooled clone
                    // flagged as locator and audio is added to the same part and location
                    // sub-block, at the same matrix.
                    if (needAudioModel)
                    {
                        // Let's compute here from prefab
                        var audiomodel = AudioDeformer.GetAudioModel(locatorModel, _block.Track);
                        if (audiomodel != null)
                        {
                            var clone = FrameObjectPool<BlockModel, Track>.New();
                            clone._SetGameObject(audiomodel);
                            clone.DeformPart = locatorModel.DeformPart;
                            clone.DeformLocation = locatorModel.DeformLocation;
                            clone.LocalToWorldMatrix = locatorModel.LocalToWorldMatrix;
                            clone.IsLocator = true;
                            clone.Audio = true;

                            _block.DynamicSubBlocks.GetSubBlock(locatorModel.DeformPart, locatorModel.DeformLocation).AddModel(clone, _block.Track, _block.IsBridgeOrTunnel);
                        }
                    }
                }
            }
        }

#pragma warning disable CS0618

        /// <summary>
        /// Migrates legacy direct GameObject references into asset references. Null entries in
        /// _models become null entries in _refModels, so slot indexes stay aligned. Each step runs
        /// only when the new list is still empty.
        /// </summary>
        public void Versionning()
        {
            if (_leftBarrier != null)
            {
                _refLeftBarrier = new AssetRef<GameObject>();
                _refLeftBarrier.Versionning(_leftBarrier);
                _leftBarrier = null;
            }

            if (_rightBarrier != null)
            {
                _refRightBarrier = new AssetRef<GameObject>();
                _refRightBarrier.Versionning(_rightBarrier);
                _rightBarrier = null;
            }

            if (_models.Count > 0 && _refModels.Count == 0)
            {
                for (int i = 0; i < _models.Count; i++)
                    if (_models[i] != null)
                    {
                        var an = new AssetRef<GameObject>();
                        an.Versionning(_models[i]);
                        _refModels.Add(an);
                    }
                    else
                        _refModels.Add(null);
                _models.Clear();
            }

            if (_blockModels.Count > 0 && _blockModelGameObjects.Count == 0)
            {
                for (int i = 0; i < _blockModels.Count; i++)
                {
                    var an = new AssetRef<GameObject>();
                    an.Versionning(_blockModels[i].GameObject);
                    _blockModelGameObjects.Add(an);

                    _blockModels[i]._SetGameObject(null);
                }
            }
        }
#pragma warning restore CS0618

        /// <summary>
        /// Collects every non-null asset reference held by the locators: both barriers, the slot
        /// models and the recorded model assets.
        /// </summary>
        public void GetAssetRefs(List<AssetRef> assetRefs)
        {
            if (_refLeftBarrier != null)
                assetRefs.Add(_refLeftBarrier);

            if (_refRightBarrier != null)
                assetRefs.Add(_refRightBarrier);

            for (int i = 0; i < _refModels.Count; i++)
                if (_refModels[i] != null)
                    assetRefs.Add(_refModels[i]);

            for (int i = 0; i < _blockModelGameObjects.Count; i++)
                if (_blockModelGameObjects[i] != null)
                    assetRefs.Add(_blockModelGameObjects[i]);
        }

        /// <summary>
        /// In the editor, drops recorded models whose slot was culled during this deform. The loop
        /// walks backwards so each RemoveAt leaves unvisited indexes unchanged, and both parallel
        /// lists lose the same entry.
        /// </summary>
        public void PostDeform(DeformContext context)
        {
            bool isInEditor = TrackTools.EditorMode && !context.CalculateLightmaps;

            if (isInEditor)
            {
                // Remove models where landmark culling is true
                for (int i = _blockModels.Count - 1; i >= 0; --i)
                {
                    BlockModel model = _blockModels[i];
                    if (!IsVisible(model.LocatorIndex))
                    {
                        _blockModels.RemoveAt(i);
                        _blockModelGameObjects.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Records a spawned locator model and its asset at matching indexes. The model inherits
        /// its locator index from the parent model, which is how PostDeform later finds the slot's
        /// visibility bit.
        /// </summary>
        public void AddModel(AssetRef<GameObject> locator, BlockModel parentModel, Matrix4x4 transform)
        {
            var model = new BlockModel();
            model.Create(_block.Track, locator.Asset, parentModel);
            model.LocalToWorldMatrix = transform;
            model.LocatorIndex = parentModel.LocatorIndex;
            _blockModels.Add(model);

            _blockModelGameObjects.Add(locator);
        }

        /// <summary>
        /// Returns null once the cursor passes the last slot or when the current slot is hidden, so
        /// hidden slots spawn nothing.
        /// </summary>
        public AssetRef<GameObject> GetCurrentModel()
        {
            // Check if locator is visible
            if (_currentLocator < _refModels.Count && IsVisible(_currentLocator))
                return _refModels[_currentLocator];

            return null;
        }

        public void Next()
        {
            ++_currentLocator;
        }

        /// <summary>
        /// Builds the current slot's matrix: its position, a rotation in degrees about the up axis
        /// and a uniform scale. The cursor must be below Count.
        /// </summary>
        public Matrix4x4 GetCurrentMatrix()
        {
            var rotation = _rotations[_currentLocator];
            var scale = _scales[_currentLocator];
            return Matrix4x4.TRS(_positions[_currentLocator],
                Quaternion.AngleAxis(rotation, Vector3.up),
                new Vector3(scale, scale, scale));
        }

        public void SetRotation(int index, float rotation)
        {
            _rotations[index] = rotation;
        }

        /// <summary>
        /// Example: index 11 gives byte 1, bit 3, mask 8, and the slot is visible when that bit is
        /// 1.
        /// </summary>
        public bool IsVisible(int index)
        {
            int hideIndex = index >> 3;
            int localIndex = index & 7;
            int mask = 1 << localIndex;
            return (_hide[hideIndex] & mask) == mask;
        }

        /// <summary>
        /// Clears the slot's bit, then ORs in visible shifted to that bit. The argument is expected
        /// to be 0 or 1, since it is not masked before shifting.
        /// </summary>
        public void SetVisible(int index, int visible)
        {
            int hideIndex = index >> 3;
            int localIndex = index & 7;
            int mask = 1 << localIndex;
            int value = _hide[hideIndex];
            int clearedBits = value & ~mask;
            int visibleBit = (visible) << localIndex;
            _hide[hideIndex] = (byte)(clearedBits | visibleBit);
        }

        public void SetScale(int index, float scale)
        {
            _scales[index] = scale;
        }

        public void SetPosition(int index, Vector3 position)
        {
            _positions[index] = position;
        }

        /// <summary>
        /// Appends one slot with placeholder values, then fills them through the setters. A new
        /// visibility byte is added for indexes 0, 8, 16 and so on, and it starts at 0, so new
        /// slots begin hidden.
        /// </summary>
        public void Add(UnityEngine.GameObject model, float rotation = 0.0f, float scale = 1.0f, Vector3 position = default(Vector3))
        {
            int index = _refModels.Count;
            _refModels.Add(null);
            if ((index % 8) == 0)
                _hide.Add(0);
            _scales.Add(0.0f);
            _rotations.Add(0.0f);
            _positions.Add(Vector3.zero);
            SetModel(index, model);
            SetRotation(index, rotation);
            SetScale(index, scale);
            SetPosition(index, position);
        }

        /// <summary>
        /// Returns a random angle centred on zero and wrapped into positive degrees. With a bias of
        /// 20 the raw value lies between -10 and 10, and -4 becomes 356.
        /// </summary>
        public float GetRandomLocation(float rotationBias)
        {
            float rotation = 0.0f + UnityEngine.Random.Range(0.0f, rotationBias) - rotationBias * 0.5f;
            if (rotation < 0.0f)
                rotation = 360.0f + rotation;
            return rotation;
        }

        /// <summary>
        /// Returns a scale centred on 1; a bias of 0.4 gives a value between 0.8 and 1.2.
        /// </summary>
        public float GetRandomScale(float scaleBias)
        {
            return 1.0f + UnityEngine.Random.Range(0.0f, scaleBias) - scaleBias * 0.5f;
        }

        /// <summary>
        /// Tests whether a transformed mesh touches any physics collider outside the water layers.
        /// A coarse sphere test runs first, with radius half the diagonal of the world bounds: a
        /// bounds size of (2, 2, 1) has diagonal 3 and radius 1.5. onlyBoundingSphere stops after
        /// that coarse hit.
        /// </summary>
        bool Collide(MeshData mesh, Matrix4x4 localToWorld, bool onlyBoundingSphere)
        {
            var vertices = mesh.vertices;

            var bounds = TrackTools.InvalidBounds;
            TrackTools.Encapsulate(ref bounds, localToWorld, mesh);

            // Do first checks with unity bounds
            if (UnityEngine.Physics.CheckSphere(bounds.center, bounds.size.magnitude * 0.5f, ~(TrackMeshColliders.WaterLayerMask)))
            {
                // Exit when model has billboards
                if (onlyBoundingSphere)
                    return true;

                // Check per triangle
                
                var subMeshes = mesh.subMeshes;
                for (int j = 0; j < subMeshes.Length; ++j)
                {
                    var subMesh = subMeshes[j];
                    // Sub-mesh indices are read in triangle triples. Each triangle gets its own
                    // bounds sphere, and the first overlapping triangle returns true.
                    for (int i = 0; i < subMesh.Length; i += 3)
                    {
                        bounds = TrackTools.InvalidBounds;
                        bounds.Encapsulate(localToWorld.MultiplyPoint(vertices[subMesh[i]]));
                        bounds.Encapsulate(localToWorld.MultiplyPoint(vertices[subMesh[i + 1]]));
                        bounds.Encapsulate(localToWorld.MultiplyPoint(vertices[subMesh[i + 2]]));

                        // Just do a sphere test (more precise solution is too slow)
                        if (UnityEngine.Physics.CheckSphere(bounds.center, bounds.size.magnitude * 0.5f, ~(TrackMeshColliders.WaterLayerMask)))
                            return true;
                    }
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// First pass: hides each locator slot whose spawned mesh overlaps scene colliders. It
        /// skips ambient occluders, locators that disable landmark visibility, and slots whose
        /// model is one of the barriers.
        /// </summary>
        public void UpdateVisibiltyFromLandmarks(DeformContext context)
        {
            // Change visibility of locators depending intersection with landmarks
            Block block = _block;
            for (int i = 0; i < block.Instances.Count; ++i)
            {
                BlockInstance instance = block.Instances[i];
                if (!instance.Model.AmbiantOccluder && instance.Model.IsLocatorChild && !instance.Model.Locator.DisableLandmarkVisibility)
                {
                    int index = instance.Model.LocatorIndex;

                    // We don't want to check landmarks with barriers
                    if (GetModel(index) == GetBarrier(DeformLocation.Left) ||
                        GetModel(index) == GetBarrier(DeformLocation.Right))
                        continue;

                    var meshRenderData = instance.MeshRendererData;
                    if (meshRenderData != null)
                    {
                        // For LOD groups, every child mesh is tested with its own filter
                        // transform, and the first hit hides the slot.
                        if (instance.Model.LodGroup)
                        {
                            var filters = instance.Model.GameObject.GetComponentsInChildren<MeshFilter>();

                            foreach(MeshFilter filter in filters)
                            {
                                if (filter.sharedMesh == null) continue;
                                var lodData = context.MeshData.Get(filter.sharedMesh);

                                // Set visible of box intersect with landmark mesh
                                if (Collide(lodData, block.Transform.localToWorldMatrix * meshRenderData.LocalToWorld * filter.transform.localToWorldMatrix, false))
                                {
                                    SetVisible(instance.Model.LocatorIndex, 0);
                                    break;
                                }
                            }
                        }

                        var meshData = meshRenderData.MeshData;
                        if (meshData != null)
                        {
                            // Meshes with billboard children use only the coarse bounding-sphere
                            // test.
                            bool hasBillboards = instance.Model.GameObject.GetComponentsInChildren<BillboardMesh>(true).Length > 0;

                            // Set visible of box intersect with landmark mesh
                            if(Collide(meshData, block.Transform.localToWorldMatrix * meshRenderData.LocalToWorld, hasBillboards))
                            {
                                SetVisible(instance.Model.LocatorIndex, 0);
                            }
                        }
                    }
                }
            }

            // Second pass, after all slots are settled: every instance of a hidden slot is
            // flagged, including instances of the same slot processed before another instance hid
            // it.
            for (int i = 0; i < block.Instances.Count; ++i)
            {
                BlockInstance instance = block.Instances[i];
                if (instance.Model.IsLocatorChild)
                {
                    int index = instance.Model.LocatorIndex;
                    if (!IsVisible(index))
                        instance.Hidden = true; // Show / Hide will be done when processing culling
                }
            }

        }

        /// <summary>
        /// Returns the text before the locator marker, e.g. "Tree_LOCATOR01" gives "Tree". It
        /// returns false when the marker is missing or starts the name, since an index of 0 would
        /// leave an empty prefix.
        /// </summary>
        public static bool GetBankName(string modelName, out string name)
        {
            name = null;
            int index = modelName.IndexOf(LocatorName);
            if (index <= 0)
                return false;
            name = modelName.Substring(0, index);
            return true;
        }

        /// <summary>
        /// Returns the list positions of models at the given location whose bank name begins with
        /// bankName. Positions beyond the block's locator count are left out.
        /// </summary>
        public List<int> FindLocatorIndexes(DeformLocation location, string bankName, List<BlockModel> models)
        {
            var block = _block;
            var locatorIndexes = new List<int>();
            for (int i = 0; i < models.Count; ++i)
            {
                BlockModel model = models[i];
                if (model.DeformLocation == location)
                {
                    string modelBankName = model.BankName;
                    if (modelBankName != null && modelBankName.IndexOf(bankName) == 0 && i < block.Locators.Count)
                    {
                        //assert that i is the model index
                        locatorIndexes.Add(i);
                    }
                }
            }

            return locatorIndexes;
        }

        /// <summary>
        /// Any location other than Left selects the right barrier.
        /// </summary>
        public GameObject GetBarrier(DeformLocation location)
        {
            var assetRef = (location == DeformLocation.Left) ? _refLeftBarrier : _refRightBarrier;
            if (assetRef == null)
                return null;

            return assetRef.Asset;
        }

        /// <summary>
        /// Runs a synchronous landmark-visibility deform with editor mesh merging forced on, then
        /// restores the merge setting. It clears that deformation and starts a normal one, limited
        /// to the invalidated zone when zone deformation is on.
        /// </summary>
        static IEnumerator LandmarkVisibility(Track track)
        {
            DeformContext context = new DeformContext();
            context.LandmarkVisibility = true;
            context.SynchroneDeform = true;

            // Create the maximum aggregation possible in editor.
            bool mergeMesh = track.Profile.CanMergeMeshesInEditor;
            track.Profile.CanMergeMeshesInEditor = true;
            yield return track.Deformer.DeformCoroutine(context);
            track.Profile.CanMergeMeshesInEditor = mergeMesh;
            track.Deformer.ClearDeform();

            if (track.Profile.EnabledZoneDeformation)
                track.Deformer.InvalidateZone();
            else
                track.Deformer.Deform();

            TrackTools.SetDirty(track.GameObject);
        }

        public void OnBeforeSerialize()
        {
        }

        /// <summary>
        /// If the transform lists are missing or their length differs from the slot count, all
        /// three are rebuilt with defaults (rotation 0, scale 1, position zero), discarding the old
        /// values.
        /// </summary>
        public void OnAfterDeserialize(int version)
        {
            int count = _refModels.Count;
            if (_rotations == null || _rotations.Count != count)
            {
                _rotations = new List<float>(count);
                _scales = new List<float>(count);
                _positions = new List<Vector3>(count);
                for (int i = 0; i < count; ++i)
                {
                    _rotations.Add(0.0f);
                    _scales.Add(1.0f);
                    _positions.Add(Vector3.zero);
                }
            }

            // Visibility storage is rebuilt as count / 8 + 1 bytes with every bit set, e.g. 10
            // slots give 2 bytes, and all slots become visible.
            int visibilityCount = count/8 + 1;
            if (_hide == null || _hide.Count != visibilityCount)
            {
                _hide = new List<byte>(visibilityCount);
                for (int i = 0; i < visibilityCount; ++i)
                {
                    _hide.Add(255);
                }
            }
        }
    }

    /// <summary>
    /// Copies computed positions, normals and tangents into destination arrays through raw
    /// pointers.
    /// </summary>
    public struct CopyRoadSideTangentsJob : IJob
    {
        [ReadOnly]
        public NativeArray<Vector3> CurrentOutPositions;
        [ReadOnly]
        public NativeArray<Vector3> CurrentOutNormals;
        [ReadOnly]
        public NativeArray<Vector4> CurrentOutTangents;

        [NativeDisableUnsafePtrRestriction]
        public unsafe Vector3* OutPositions;
        [NativeDisableUnsafePtrRestriction]
        public unsafe Vector3* OutNormals;
        [NativeDisableUnsafePtrRestriction]
        public unsafe Vector4* OutTangents;

        public unsafe CopyRoadSideTangentsJob(NativeArray<Vector3> currentOutPositions, NativeArray<Vector3> currentOutNormals, NativeArray<Vector4> currentOutTangents, Vector3[] outPositions, Vector3[] outNormals, Vector4[] outTangents)
        {
            CurrentOutPositions = currentOutPositions;
            CurrentOutNormals = currentOutNormals;
            CurrentOutTangents = currentOutTangents;

            fixed (Vector3* o = outPositions)
                OutPositions = o;
            fixed (Vector3* o = outNormals)
                OutNormals = o;
            fixed (Vector4* o = outTangents)
                OutTangents = o;
        }

        /// <summary>
        /// The element count comes from CurrentOutPositions alone, so the normal and tangent
        /// sources and all three destinations must be at least that long.
        /// </summary>
        public unsafe void Execute()
        {
            int outVerticesCount = CurrentOutPositions.Length;
            for (int i = 0; i < outVerticesCount; ++i)
            {
                OutPositions[i] = CurrentOutPositions[i];
                OutNormals[i] = CurrentOutNormals[i];
                OutTangents[i] = CurrentOutTangents[i];
            }
        }
    }

    /// <summary>
    /// Same copy as the tangent job but without tangents.
    /// </summary>
    public struct CopyRoadSideNormalsJob : IJob
    {
        [ReadOnly]
        public NativeArray<Vector3> CurrentOutPositions;
        [ReadOnly]
        public NativeArray<Vector3> CurrentOutNormals;

        [NativeDisableUnsafePtrRestriction]
        public unsafe Vector3* OutPositions;
        [NativeDisableUnsafePtrRestriction]
        public unsafe Vector3* OutNormals;

        public unsafe CopyRoadSideNormalsJob(NativeArray<Vector3> currentOutPositions, NativeArray<Vector3> currentOutNormals, Vector3[] outPositions, Vector3[] outNormals)
        {
            CurrentOutPositions = currentOutPositions;
            CurrentOutNormals = currentOutNormals;

            fixed (Vector3* o = outPositions)
                OutPositions = o;
            fixed (Vector3* o = outNormals)
                OutNormals = o;
        }

        /// <summary>
        /// Copies as many elements as CurrentOutPositions holds; the normals and both destinations
        /// must be at least that long.
        /// </summary>
        public unsafe void Execute()
        {
            int outVerticesCount = CurrentOutPositions.Length;
            for (int i = 0; i < outVerticesCount; ++i)
            {
                OutPositions[i] = CurrentOutPositions[i];
                OutNormals[i] = CurrentOutNormals[i];
            }
        }
    }

    /// <summary>
    /// Pairs a scheduled job with the mesh renderer data and block model it works on, so the result
    /// can be matched back once the job completes.
    /// </summary>
    public struct DeformJobsHandle
    {
        public JobHandle JobHandle; 
        public MeshRendererData MeshRendererData;
        public BlockModel Model;

        public DeformJobsHandle(JobHandle jobHandle, MeshRendererData meshRenderer, BlockModel model)
        {
            JobHandle = jobHandle;
            MeshRendererData = meshRenderer;
            Model = model;
        }
    }
}
