/*
 * Root object of a road track. It holds serialized links to its part components, its environment
 * assets, settings and block factory, and a counter for block unique ids. OnPreCreate registers
 * the track as Current if no track is current, resolves its profile, creates a material pool and
 * caches the part components. OnDestroy unregisters the track, drops its references, clears the
 * Track-scoped frame pools and forces garbage collection and asset unloading. After
 * deserialization, Versionning adds missing components and gives unique ids to blocks from data
 * saved without them.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Dtd;
using Drasario.RoadGraph;
using Drasario.Serialization;
using Unity.Collections;
using UnityEngine;

namespace Drasario.TrackNetwork
{
    public class Track : TrackGraph, IAssetRefContainer
    {
        /// <summary>
        /// Set in OnPreCreate only while no track is current, and cleared in OnDestroy only by the
        /// track that holds it.
        /// </summary>
        private static Track _current;
        [HideInInspector]
        public static Track Current => _current;

        [DtdSerializeField] private AssetRef<TrackEnvironment> _refEnvironment;
        [DtdSerializeField] private AssetRef<TrackEnvironment> _refSubEnvironment;
        [DtdSerializeField] private TrackStreaming _streaming;
        [DtdSerializeField] private TrackMeshColliders _meshColliders;
        [DtdSerializeField] private TrackShadowMeshes _shadowMeshes;
        [DtdSerializeField] private TrackVisibility _visibility;
        [DtdSerializeField] private TrackBlocksMerger _blocksMerger;
        [DtdSerializeField] private TrackDeformer _deformer;
        [DtdSerializeField] private TrackRoadSignage _roadSignage;
        [DtdSerializeField] private TrackSettings _settings;
        /// <summary>
        /// Last id handed out. Zero means no id has been assigned yet, which Versionning uses to
        /// detect older data.
        /// </summary>
        [DtdSerializeField] private uint _currentUniqueId = 0;
        [DtdSerializeField] private BlockFactory _blockFactory;
        [DtdSerializeField] private Drasario.Common.Tools.MaterialPool _materialPool;
        [DtdSerializeField] private bool _overrideEnableInstancing;
        [DtdSerializeField] private bool _enableInstancing;

        /// <summary>
        /// Not serialized; it is filled by UpdateProfile. EnableInstancing reads it unless the
        /// override is on, so UpdateProfile must run first.
        /// </summary>
        private TrackProfile _profile;

        [HideInInspector]
        public Drasario.Common.Tools.MaterialPool MaterialPool => _materialPool;

        [ShowInDebug]
        public IEnumerable<UnityEngine.Object> AssetsOnLoad => ((DtdComponent)Component).DtdInstance.Objects;
        [ShowInDebug] 
        public NodeLinkCollection<Block> Blocks => BlockLinkGraph.Nodes;

        [HideInInspector]
        public TrackShadowMeshes ShadowMeshes => _shadowMeshes;

        public TrackMeshColliders MeshColliders => _meshColliders;

        public TrackDeformer Deformer => _deformer;


        [HideInInspector]
        public TrackEnvironment Environment => _refEnvironment.Asset;
        [HideInInspector]
        public TrackEnvironment SubEnvironment => _refSubEnvironment.Asset;

        [ShowInDebug]
        public TrackVisibility Visibility => _visibility;

        [ShowInDebug]
        public TrackBlocksMerger BlocksMerger => _blocksMerger;
        
        public TrackStreaming Streaming => _streaming;

        [HideInInspector]
        public BlockFactory BlockFactory => _blockFactory;


        [HideInInspector]
        public AssetRef<TrackEnvironment> RefEnvironment => _refEnvironment;

        [HideInInspector]
        public AssetRef<TrackEnvironment> RefSubEnvironment => _refSubEnvironment;
        
        [HideInInspector]
        public TrackSettings Settings => _settings;
        
        public TrackProfile Profile => _profile;

        /// <summary>
        /// True when the track is closed, or when it has more than two blocks and both end blocks
        /// are roundabouts. For example, three blocks with roundabouts at both ends give true, but
        /// two such blocks give false.
        /// </summary>
        [HideInInspector]
        public bool IsLooping
        {
            get
            {
                if(IsClosed)
                    return true;
                var blocksCount = Blocks.Count;
                return (blocksCount > 2 && Blocks[0].IsRoundAbout && Blocks[blocksCount - 1].IsRoundAbout);
            }
        }

        public bool OverrideEnableInstancing
        {
            get => _overrideEnableInstancing;
            set => _overrideEnableInstancing = value;
        }

        public bool EnableInstancing
        {
            // The stored value applies only while the override is on; otherwise the profile
            // decides. The setter stores the value without turning the override on.
            get => _overrideEnableInstancing ? _enableInstancing : _profile.EnableInstancing;
            set => _enableInstancing = value;
        }

        /// <summary>
        /// Environment references, settings and the block factory exist from construction, before
        /// any component lookup.
        /// </summary>
        public Track()
        {
            _refEnvironment = new AssetRef<TrackEnvironment>();
            _refSubEnvironment = new AssetRef<TrackEnvironment>();

            _settings = new TrackSettings(this);

            _blockFactory = new BlockFactory(this);
        }

        public void UpdateProfile()
        {
            _profile = FindProfile();
            _profile.UpdateTrack(this);
        }

        protected virtual TrackProfile FindProfile() => TrueSingleton<TrackProfileManager>.Instance.FindProfile(this);

        protected override void OnComponentAdded(IComponent component)
        {
            base.OnComponentAdded(component);

            // Gives each track part component a back-reference to this track; OnComponentRemoved
            // clears it again.
            if(component is TrackPartComponent trackPartComponent)
                trackPartComponent.Track = this;
        }

        protected override void OnComponentRemoved(IComponent component)
        {
            base.OnComponentRemoved(component);

            if(component is TrackPartComponent trackPartComponent)
                trackPartComponent.Track = null;
        }

        public uint GenerateNewUniqueId()
        {
            // Pre-increment, so the first id is 1 and 0 is never handed out.
            return ++_currentUniqueId;
        }

        /// <summary>
        /// Linear scan over the blocks; returns null when no block has the id.
        /// </summary>
        public Block FindBlockByUniqueId(uint uniqueId)
        {
            for(int i = 0; i < Blocks.Count; i++)
            {
                var block = Blocks[i];
                if(block.UniqueId == uniqueId)
                    return block;
            }
            return null;
        }

        protected override void OnPreCreate()
        {
            if(_current == null)
                _current = this;

            UpdateProfile();
            _materialPool = new Drasario.Common.Tools.MaterialPool();
            
            _meshColliders = GetComponent<TrackMeshColliders>();
            _streaming = GetComponent<TrackStreaming>();
            _blocksMerger = GetComponent<TrackBlocksMerger>();
            _deformer = GetComponent<TrackDeformer>();
            _shadowMeshes = GetComponent<TrackShadowMeshes>();
            _roadSignage = GetComponent<TrackRoadSignage>();
            _visibility = GetComponent<TrackVisibility>();

            base.OnPreCreate();

            // Outside play mode, the transform is hidden in the inspector, reset to identity and
            // the GameObject is tagged.
            if(!Application.isPlaying)
            {
                Transform.hideFlags = HideFlags.HideInInspector;
                Transform.localPosition = Vector3.zero;
                Transform.localRotation = Quaternion.identity;
                Transform.localScale = Vector3.one;

                GameObject.tag = DontSave.ReloadAfterSaveTagName;
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if(_current == this)
                _current = null;

            _materialPool = null;
            _refEnvironment = null;
            _refSubEnvironment = null;
            _streaming = null;
            _meshColliders = null;
            _shadowMeshes = null;
            _visibility = null;
            _deformer = null;
            _roadSignage = null;
            _blockFactory = null;
            _profile = null;
            MaterialsNames.Clear();
            DeformContext.Default.MeshData.Destroy();
            
            // These pools own the MeshData built by the submesh extractor, so clearing them
            // releases that data with the track.
            FrameObjectPool<MeshData, Track>.Instance?.Clear();
            FrameObjectPool<MeshCombineData, Track>.Instance?.Clear();
            FrameObjectPool<CombineGroup, Track>.Instance?.Clear();
            
            // Force free of large mesh later.
            GC.Collect();
            GC.Collect();
            Resources.UnloadUnusedAssets();
            GC.Collect();

            Resources.UnloadUnusedAssets();
        }

        public void ReindexBlocks(string undoCommand)
        {
            // The graph is reindexed first so that Blocks[n] is each block's new position. Each
            // block's BlockComponent then receives that index after an undo record is taken.
            // Blocks without a GameObject are skipped but still count toward n.
            BlockLinkGraph.Reindex();

            for(int n = 0; n < Blocks.Count; n++)
            {
                var block = Blocks[n];
                if(block.GameObject != null)
                {
                    TrackTools.UndoRecordObject(block.GameObject, undoCommand);
                    var component = block.GameObject.GetComponent<BlockComponent>();
                    TrackTools.UndoRecordObject(component, undoCommand);
                    component.BlockIndex = n;
                    block.UpdateName();
                }
            }
        }

        protected override void OnAfterDeserialize(int version)
        {
            base.OnAfterDeserialize(version);
            // Versioning runs after every deserialize, so data loaded from older saves is upgraded
            // before use.
            Versionning();
        }

        public void Versionning()
        {
            ComponentsVersioning();

            for(int i = 0; i < Blocks.Count; i++)
            {
                Blocks[i].Versionning();
            }

            // Update unique id for previous versions (no necessary for _blocks saved with unique id implementation)
            if(_currentUniqueId == 0)
            {
                // For example, old data with three blocks receives ids 1, 2 and 3, leaving the
                // counter at 3, so later blocks continue from 4.
                for(int i = 0; i < Blocks.Count; i++)
                {
                    Blocks[i].UniqueId = GenerateNewUniqueId();
                }
            }
        }

        /// <summary>
        /// Overridable. The default adds the shared components and passes BreadthTrackVisibility as
        /// a second type argument for the visibility component.
        /// </summary>
        protected virtual void ComponentsVersioning()
        {
            DefaultComponentsVersioning();
            _visibility = TryAddComponent<TrackVisibility, BreadthTrackVisibility>(_visibility);
        }

        protected void DefaultComponentsVersioning()
        {
            _meshColliders = TryAddComponent(_meshColliders);
            _streaming = TryAddComponent(_streaming);
            _blocksMerger = TryAddComponent(_blocksMerger);
            _deformer = TryAddComponent(_deformer);
            _shadowMeshes = TryAddComponent(_shadowMeshes);
            _roadSignage = TryAddComponent(_roadSignage);
        }
        
        /// <summary>
        /// Appends to the given list without clearing it: both environment references first, then
        /// each block's references in block order.
        /// </summary>
        public void GetAssetRefs(List<AssetRef> assetRefs)
        {
            assetRefs.Add(_refEnvironment);
            assetRefs.Add(_refSubEnvironment);
            for (int i = 0; i < Blocks.Count; ++i)
            {
                Blocks[i].GetAssetRefs(assetRefs);
            }
        }
    }
}
