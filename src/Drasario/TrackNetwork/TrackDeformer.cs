/*
 * Builds the deformed geometry of a track from its blocks, either all at once or a few blocks at a
 * time while editing. Deform wraps DeformCoroutine in an asynchronous operation that locks block
 * invalidation, creates and initializes every enabled block, then merges or deforms them.
 * Instance, static and coroutine events fire around each stage. In the editor a separate coroutine
 * repeatedly queues blocks that are not valid, plus their neighbours, sorts them by edit time and
 * deforms a few per frame. A square zone held in the bounds decides which blocks are invalidated
 * when the zone moves or a reload uses zone deformation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Drasario.Common;
using Drasario.Dtd;
using Drasario.RoadGraph;
using Drasario.Serialization;
using Drasario.TrackCommon;
using UnityEngine;

namespace Drasario.TrackNetwork
{
    [Serializable]
    public class TrackDeformer : TrackPartComponent
    {
        /// <summary>
        /// Orders queued blocks by ascending EditTime, so the earliest edits and the neighbours
        /// stamped just after them are rebuilt first. Equal times keep no guaranteed order, because
        /// List.Sort is unstable.
        /// </summary>
        public class InvalidBlockComparer : IComparer<Block>
        {
            public int Compare(Block x, Block y)
            {
                return x.EditTime.CompareTo(y.EditTime);
            }
        }

        /// <summary>
        /// Instance-level callback that receives only the track; used by PreDeformEvent and
        /// PostDeformEvent.
        /// </summary>
        public delegate void TrackDelegate(Track track);

        /// <summary>
        /// Callback that also receives the working deform context; used by the static synchronous
        /// events.
        /// </summary>
        public delegate void TrackContextDelegate(Track track, DeformContext context);

        /// <summary>
        /// Coroutine-style callback whose returned enumerator is yielded by InvokeEventCoroutine,
        /// so a subscriber can spread its work over frames before the deform continues.
        /// </summary>
        public delegate IEnumerator TrackContextAsyncDelegate(Track track, DeformContext context);

        /// <summary>
        /// Deform on enable.
        /// </summary>
        public static bool DeformOnEnable = true;

        /// <summary>
        /// Static Pre Deform Event.
        /// </summary>
        private static TrackDeformer.TrackContextDelegate _staticPreDeformEvent;

        /// <summary>
        /// Static Pre Deform Event.
        /// </summary>
        public static TrackDeformer.TrackContextDelegate StaticPreDeformEvent
        {
            get
            {
                return _staticPreDeformEvent;
            }
            // The field is static, so this handler fires for every TrackDeformer instance;
            // assigning replaces the whole invocation list. It runs after the instance
            // PreDeformEvent.
            set
            {
                _staticPreDeformEvent = value;
            }
        }

        /// <summary>
        /// Pre Deform Blocks Async Event.
        /// </summary>
        private static TrackDeformer.TrackContextAsyncDelegate _preDeformBlocksAsyncEvent;

        /// <summary>
        /// Pre Deform Blocks Async Event.
        /// </summary>
        public static TrackDeformer.TrackContextAsyncDelegate PreDeformBlocksAsyncEvent
        {
            get
            {
                return _preDeformBlocksAsyncEvent;
            }
            // Runs after both synchronous pre-deform events and before any block is created; each
            // subscriber is yielded in turn.
            set
            {
                _preDeformBlocksAsyncEvent = value;
            }
        }

        /// <summary>
        /// Static Post Deform Event.
        /// </summary>
        private static TrackDeformer.TrackContextDelegate _staticPostDeformEvent;

        /// <summary>
        /// Static Post Deform Event.
        /// </summary>
        public static TrackDeformer.TrackContextDelegate StaticPostDeformEvent
        {
            get
            {
                return _staticPostDeformEvent;
            }
            // Fires last among the deform events, after PostDeformEvent, when Deformed is already
            // true.
            set
            {
                _staticPostDeformEvent = value;
            }
        }

        /// <summary>
        /// Post Deform Blocks Event.
        /// </summary>
        private static TrackDeformer.TrackContextDelegate _postDeformBlocksEvent;

        /// <summary>
        /// Post Deform Blocks Event.
        /// </summary>
        public static TrackDeformer.TrackContextDelegate PostDeformBlocksEvent
        {
            get
            {
                return _postDeformBlocksEvent;
            }
            // Fires synchronously once blocks are merged or deformed and track visibility is
            // initialized.
            set
            {
                _postDeformBlocksEvent = value;
            }
        }

        /// <summary>
        /// Post Deform Blocks Async Event.
        /// </summary>
        private static TrackDeformer.TrackContextAsyncDelegate _postDeformBlocksAsyncEvent;

        /// <summary>
        /// Post Deform Blocks Async Event.
        /// </summary>
        public static TrackDeformer.TrackContextAsyncDelegate PostDeformBlocksAsyncEvent
        {
            get
            {
                return _postDeformBlocksAsyncEvent;
            }
            // Runs after PostDeformBlocksEvent and before references are cleared and Deformed is
            // set.
            set
            {
                _postDeformBlocksAsyncEvent = value;
            }
        }

        /// <summary>
        /// Post Create Blocks Async Event.
        /// </summary>
        private static TrackDeformer.TrackContextAsyncDelegate _postCreateBlocksAsyncEvent;

        /// <summary>
        /// Post Create Blocks Async Event.
        /// </summary>
        public static TrackDeformer.TrackContextAsyncDelegate PostCreateBlocksAsyncEvent
        {
            get
            {
                return _postCreateBlocksAsyncEvent;
            }
            // Runs after every enabled block is created and initialized, and before blocks are
            // marked valid and merged or deformed.
            set
            {
                _postCreateBlocksAsyncEvent = value;
            }
        }

        /// <summary>
        /// Serialized bounds.
        /// </summary>
        [DtdSerializeField]
        private Bounds _bounds;

        /// <summary>
        /// Lock square to avoid differences between size X and Z.
        /// </summary>
        [DtdSerializeField]
        private bool _lockSquare;

        /// <summary>
        /// Auto deform while edition.
        /// </summary>
        [DtdSerializeField]
        private bool _editorAutoDeform = true;

        /// <summary>
        /// Temp deform on play.
        /// </summary>
        [DtdSerializeField]
        private bool _tempDeformOnPlay = true;

        /// <summary>
        /// Editor multithreaded.
        /// </summary>
        [DtdSerializeField]
        private bool _editorMultithreaded;

        /// <summary>
        /// HideRoadAndRoadSide.
        /// </summary>
        [DtdSerializeField]
        private bool _hideRoadAndRoadSide;

        /// <summary>
        /// Pre Deform Event.
        /// </summary>
        private TrackDeformer.TrackDelegate _preDeformEvent;

        /// <summary>
        /// Pre Deform Event.
        /// </summary>
        [HideInInspector]
        public TrackDeformer.TrackDelegate PreDeformEvent
        {
            get
            {
                return _preDeformEvent;
            }
            // Fires before the static pre-deform event. OnDestroy clears it.
            set
            {
                _preDeformEvent = value;
            }
        }

        /// <summary>
        /// Post Deform Event.
        /// </summary>
        private TrackDeformer.TrackDelegate _postDeformEvent;

        /// <summary>
        /// Post Deform Event.
        /// </summary>
        [HideInInspector]
        public TrackDeformer.TrackDelegate PostDeformEvent
        {
            get
            {
                return _postDeformEvent;
            }
            // Fires after Deformed is set to true and before the static post-deform event.
            set
            {
                _postDeformEvent = value;
            }
        }

        /// <summary>
        /// Invalid blocks.
        /// </summary>
        private List<Block> _invalidBlocks;

        /// <summary>
        /// Invalid blocks.
        /// </summary>
        private HashSet<Block> _invalidBlockSet;

        /// <summary>
        /// Editor auto deform coroutine.
        /// </summary>
        private CoroutineEx _editorAutoDeformCoroutine;

        /// <summary>
        /// Current deform operation.
        /// </summary>
        private IAsyncOperation _currentDeformOperation;

        /// <summary>
        /// Is the track deformed?
        /// </summary>
        private bool _deformed;

        /// <summary>
        /// Current deform context.
        /// </summary>
        private DeformContext _context;

        /// <summary>
        /// Block deformers.
        /// </summary>
        private BlockDeformers _blockDeformers;

        /// <summary>
        /// Invalid block comparer.
        /// </summary>
        private InvalidBlockComparer _invalidBlockComparer;

        /// <summary>
        /// Bounds of the deformed track.
        /// </summary>
        [HideInInspector]
        public Bounds Bounds
        {
            get
            {
                return _bounds;
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public TrackDeformer()
            : base()
        {
            // The list keeps queue order for sorting and front removal, while the set gives fast
            // duplicate checks; both are meant to hold the same blocks.
            _invalidBlocks = new List<Block>();
            _invalidBlockSet = new HashSet<Block>();
            _blockDeformers = new BlockDeformers();
            // The centre keeps its default of zero, so the default zone covers x and z from -2000
            // to 2000. The Y size of float.MaxValue keeps height from excluding any block.
            _bounds.size = new Vector3(4000, float.MaxValue, 4000);
            _invalidBlockComparer = new InvalidBlockComparer();
        }

        /// <summary>
        /// Lock square to avoid differences between size X and Z.
        /// </summary>
        public bool LockSquare
        {
            get
            {
                return _lockSquare;
            }
            set
            {
                _lockSquare = value;
            }
        }

        /// <summary>
        /// HideRoadAndRoadSide.
        /// </summary>
        public bool HideRoadAndRoadSide
        {
            get
            {
                return _hideRoadAndRoadSide;
            }
            set
            {
                _hideRoadAndRoadSide = value;
            }
        }

        /// <summary>
        /// Square size of the track.
        /// </summary>
        public float SquareSize
        {
            get
            {
                // Only the X size is read; the setter always writes the same value to X and Z.
                return _bounds.size.x;
            }
            set
            {
                // Keeps the current centre. SetBounds then invalidates the blocks that enter or
                // leave the square.
                Bounds bounds = _bounds;
                bounds.size = new Vector3(value, float.MaxValue, value);
                SetBounds(bounds);
            }
        }

        /// <summary>
        /// Deform track on play mode?
        /// </summary>
        public bool DeformOnPlay
        {
            get
            {
                return _tempDeformOnPlay;
            }
            set
            {
                _tempDeformOnPlay = value;
            }
        }

        /// <summary>
        /// Is the track deformed?
        /// </summary>
        [HideInInspector]
        public bool Deformed
        {
            get
            {
                return _deformed;
            }
            set
            {
                _deformed = value;
            }
        }

        /// <summary>
        /// Editor Multithreaded
        /// </summary>
        public bool EditorMultithreaded
        {
            get
            {
                return _editorMultithreaded;
            }
            set
            {
                _editorMultithreaded = value;
            }
        }

        /// <summary>
        /// Editor Auto Deform
        /// </summary>
        public bool EditorAutoDeform
        {
            get
            {
                return _editorAutoDeform;
            }
            set
            {
                _editorAutoDeform = value;

                // Starting does nothing if the coroutine already runs. Stopping also empties the
                // invalid-block queue.
                if (value)
                {
                    StartEditorAutoDeform();
                }
                else
                {
                    StopEditorAutoDeform();
                }
            }
        }

        /// <summary>
        /// Current deform context.
        /// </summary>
		[HideInInspector]
        public DeformContext Context
        {
            get
            {
                return _context;
            }
        }

        /// <summary>
        /// BlockDeformers.
        /// </summary>
        [HideInInspector]
        public BlockDeformers BlockDeformers
        {
            get
            {
                return _blockDeformers;
            }
        }

        /// <summary>
        /// Start hook
        /// </summary>
        protected override void Start()
        {
            // Base setup runs before the first deform attempt.
            base.Start();
            TryDeformOnActivation();
        }

        /// <summary>
        /// TryDeformOnActivation
        /// </summary>
        private void TryDeformOnActivation()
        {
            // In play mode the automatic deform is skipped when DeformOnPlay is off; outside play
            // mode it always proceeds to the next check.
            if (!DeformOnPlay && Application.isPlaying)
            {
                return;
            }

            // Skips tracks already deformed and does not restart a deform in progress, which
            // Deform would otherwise abort.
            if (_currentDeformOperation == null && !Deformed)
            {
                Deform();
            }
        }

        /// <summary>
        /// Reload
        /// </summary>
        protected override void Reload()
        {
            base.Reload();
            // Run through CoroutineManager so the rebuild can wait a frame after the base reload.
            CoroutineManager.Start(ReloadCoroutine());
        }

        /// <summary>
        /// ReloadCoroutine
        /// </summary>
        /// <returns>The coroutine.</returns>
        private IEnumerator ReloadCoroutine()
        {
            yield return null;

            // With zone deformation, only blocks in the current square are invalidated; otherwise
            // the whole track is rebuilt.
            if (_track.Profile.EnabledZoneDeformation)
            {
                InvalidateZone();
            }
            else
            {
                Deform();
            }
        }

        /// <summary>
        /// OnLevelLoaded
        /// </summary>
        protected override void OnLevelLoaded()
        {
            base.OnLevelLoaded();
            // A level load gets the same checks as Start.
            TryDeformOnActivation();
        }

        /// <summary>
        /// Destroy hook
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Stopped first, so no running deform keeps using the context and block deformers
            // destroyed below.
            StopCurrentDeform();

            if (TrackTools.EditorMode)
            {
                StopEditorAutoDeform();
            }

            if (_context != null)
            {
                _context.MeshData.Destroy();
                _context = null;
            }

            _preDeformEvent = null;
            _postDeformEvent = null;

            _blockDeformers.Destroy();
            _blockDeformers = null;
        }

        /// <summary>
        /// Update hook
        /// </summary>
        protected override void Update()
        {
            base.Update();

            // Brings editor auto-deform back after a full deform. DeformCoroutine stops it at its
            // start, and this restarts it once Deformed is true, no coroutine runs and the current
            // operation has been cleared.
            if (_editorAutoDeform && TrackTools.EditorMode && _track.Deformer.Deformed && _editorAutoDeformCoroutine == null && _currentDeformOperation == null)
            {
                StartEditorAutoDeform();
            }
        }

        /// <summary>
        /// Enable hook
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();
        }

        /// <summary>
        /// Add an invalid block.
        /// </summary>
        /// <param name="block">The block.</param>
        private void AddInvalidBlock(Block block)
        {
            // Disabled blocks are never queued, and the set check keeps each block in the queue at
            // most once.
            if (Enabled(block) && !_invalidBlockSet.Contains(block))
            {
                _invalidBlocks.Add(block);
                _invalidBlockSet.Add(block);
            }
        }

        /// <summary>
        /// Deform invalid blocks.
        /// </summary>
        public IEnumerator DeformInvalidBlocks(DeformContext context, int maxBlockCount)
        {
            // Create invalide blocks.
            for (int i = 0; i < _track.BlockLinkGraph.Nodes.Count; i++)
            {
                // Each block that is not valid and not yet queued is queued along with its valid
                // neighbours up to two links away, so the blocks around an edit are rebuilt too.
                Block block = _track.BlockLinkGraph.Nodes[i];

                if (!block.IsValid && !_invalidBlockSet.Contains(block))
                {
                    // A disabled block is rejected by AddInvalidBlock, but its neighbours are
                    // still visited below.
                    AddInvalidBlock(block);

                    for (int k = 0; k < block.Links.Count; k++)
                    {
                        Block block2 = block.Links[k];

                        if (block2.IsValid)
                        {
                            // Neighbours are stamped one step later than the block they were
                            // reached from, so they sort after it. An edited block at EditTime 10
                            // gives its direct neighbours 11 and their valid neighbours 12.
                            block2.EditTime = block.EditTime + 1;
                            AddInvalidBlock(block2);
                        }

                        // The second ring is visited whether or not block2 was valid.
                        for (int l = 0; l < block2.Links.Count; l++)
                        {
                            Block block3 = block2.Links[l];

                            if (block3.IsValid)
                            {
                                block3.EditTime = block2.EditTime + 1;
                                AddInvalidBlock(block3);
                            }
                        }
                    }
                }
            }

            // The sort runs on every pass, so blocks left over from earlier passes compete by
            // EditTime with newly queued ones.
            _invalidBlocks.Sort(_invalidBlockComparer);

            NodeLinkList<Block> blocks = new NodeLinkList<Block>();

            try
            {
                // Creating blocks must not trigger invalidation while the batch is built. The
                // finally block releases the lock even if Create throws.
                BlockNode<Block>.LockInvalidate = true;

                // Takes at most maxBlockCount blocks from the front of the sorted queue. With the
                // editor's limit of 3 and 7 queued blocks, three passes drain it: 3, 3, then 1.
                for (int i = 0; i < maxBlockCount && _invalidBlocks.Count != 0; i++)
                {
                    Block block = _invalidBlocks[0];

                    block.Create(false, false);
                    // Marked valid before leaving the queue, so the next scan does not queue it
                    // again.
                    block.SetValid();
                    blocks.Add(block);

                    _invalidBlockSet.Remove(block);
                    _invalidBlocks.RemoveAt(0);
                }
            }
            finally
            {
                BlockNode<Block>.LockInvalidate = false;
            }

            // Deform blocks
            yield return BlockListDeformer.Deform(Track, blocks, context, false);

            BlockNode<Block>.ResetEditCount();
        }

        /// <summary>
        /// Editor auto deform coroutine.
        /// </summary>
        private IEnumerator EditorAutoDeformCoroutine()
        {
            // Works on a clone, so the shared default context is not changed.
            DeformContext context = DeformContext.Default.Clone();

            context.SynchroneDeform = true;
            context.Multithreaded = EditorMultithreaded;
            // Landmark visibility can only be added by the profile, and the AND below keeps mesh
            // merging only if both the context and the profile allow it.
            context.LandmarkVisibility |= _track.Profile.LandmarkVisibility;

            TrackProfile profile = Track.Profile;
            context.MergeMeshes &= TrackTools.EditorMode ? profile.CanMergeMeshesInEditor : profile.CanMergeMeshes;

            // Waits one frame before the first pass.
            yield return null;

            // Loops until StopEditorAutoDeform sets the field to null; each pass deforms up to
            // three blocks and then yields a frame.
            while (_editorAutoDeformCoroutine != null)
            {
                yield return DeformInvalidBlocks(context, 3);
                yield return null;
            }
        }

        /// <summary>
        /// Start editor seamless deform.
        /// </summary>
        public void StartEditorAutoDeform()
        {
            if (_editorAutoDeformCoroutine == null)
            {
                // The null check keeps a single auto-deform coroutine per instance.
                _editorAutoDeformCoroutine = CoroutineManager.Start(EditorAutoDeformCoroutine());
            }
        }

        /// <summary>
        /// Stop auto deform.
        /// </summary>
        public void StopEditorAutoDeform()
        {
            if (_editorAutoDeformCoroutine != null)
            {
                CoroutineManager.Stop(_editorAutoDeformCoroutine);
                _editorAutoDeformCoroutine = null;
            }

            // The queue is emptied even when no coroutine was running; queued blocks come back
            // only if they are still not valid at the next scan.
            _invalidBlocks.Clear();
            _invalidBlockSet.Clear();
        }

        /// <summary>
        /// When packaging: build track blocks from nodes and links.
        /// </summary>
        [ShowMethod]
        public void Deform()
        {
            var dtdInstance = DtdInstance.BuildPostProcessing;

            // Stop Current deformation.
            StopCurrentDeform();

            // Any running operation has just been aborted. DeformCoroutine clears
            // _currentDeformOperation when it completes.
            _currentDeformOperation = new IAsyncOperation(DeformCoroutine(), string.Empty);
            _currentDeformOperation.Execute();
        }

        /// <summary>
        /// Clear deform.
        /// </summary>
        [ShowMethod]
        public void ClearDeform()
        {
            for (int i = 0; i < _track.Blocks.Count; i++)
            {
                // Every block, enabled or not, has its previous deform cleared.
                _track.Blocks[i].ClearDeform();
            }
        }

        /// <summary>
        /// Stop current deform.
        /// </summary>
        public void StopCurrentDeform()
        {
            if (_currentDeformOperation != null)
            {
                _currentDeformOperation.Abort();
                _currentDeformOperation = null;
                // The abort stops DeformCoroutine before its last line, so the invalidation lock
                // it set is released here.
                BlockNode<Block>.LockInvalidate = false;
            }
        }

        /// <summary>
        /// Is the block enabled?
        /// </summary>
        /// <param name="block">The block.</param>
        /// <returns>True if the block is enabled.</returns>
        public bool Enabled(Block block)
        {
            // A single test shared by AddInvalidBlock and GetEnabledBlocks.
            return block.Enabled;
        }

        /// <summary>
        /// Deform track
        /// </summary>
        public IEnumerator DeformCoroutine()
        {
            // The default context is passed as is; the overload clones it before changing any
            // flag.
            yield return DeformCoroutine(DeformContext.Default);
        }

        /// <summary>
        /// Deform track
        /// </summary>
        /// <param name="context">The context. Will be updated with context informations.</param>
        public IEnumerator DeformCoroutine(DeformContext context)
        {
            // Invalidation is locked for the whole build and released on the last line. If
            // the operation is aborted, StopCurrentDeform releases the lock.
            BlockNode<Block>.LockInvalidate = true;

            if (!UnityEngine.Application.isPlaying)
            {
                // Outside play mode the Track frame pool is switched off.
                FramePoolManager<Track>.Enabled = false;
            }

            BillboardTrackManager.EditorMode = TrackTools.EditorMode;

            TrackProfile profile = _track.Profile;

            // Cloned so the caller's context, such as DeformContext.Default, is not altered; the
            // clone is what Context exposes afterwards.
            context = context.Clone();

            context.Streaming = _track.Streaming.Active;
            // The profile or editor setting can only add multithreading and landmark visibility
            // and can only remove merging. Instancing and shadow casters are on only in play mode.
            context.Multithreaded |= TrackTools.EditorMode ? EditorMultithreaded : profile.Multithreaded;
            context.LandmarkVisibility |= profile.LandmarkVisibility;
            context.MergeMeshes &= TrackTools.EditorMode ? profile.CanMergeMeshesInEditor : profile.CanMergeMeshes;
            context.UseInstancing = Application.isPlaying && _track.EnableInstancing;
            context.ShadowCasters = Application.isPlaying && profile.EnableShadowCasters;
            _context = context;

            // The cache is cleared before the deformers are rebuilt for this track and context,
            // and cleared again at the end.
            _blockDeformers.ClearCache();
            _blockDeformers.Create(_track, context);

            if (TrackTools.EditorMode)
            {
                // A full rebuild replaces the incremental queue, so auto-deform is stopped and its
                // queue emptied; Update restarts it afterwards.
                StopEditorAutoDeform();
            }

            if (UnityEngine.Application.isEditor || TrackTools.EditorMode)
            {
                // Earlier deform output is cleared before rebuilding whenever running in the
                // editor.
                ClearDeform();
            }

            if (_preDeformEvent != null)
            {
                _preDeformEvent(_track);
            }

            if (_staticPreDeformEvent != null)
            {
                _staticPreDeformEvent(_track, context);
            }

            if (_preDeformBlocksAsyncEvent != null)
            {
                yield return InvokeEventCoroutine(_preDeformBlocksAsyncEvent, _track, context);
            }

            NodeLinkList<Block> blocks = new NodeLinkList<Block>();
            // Only enabled blocks are created and deformed.
            _track.Deformer.GetEnabledBlocks(_track.Blocks, blocks);

            for (int i = 0; i < blocks.Count; i++)
            {
                // While streaming, a frame is yielded before blocks 0, 16, 32 and so on, so 40
                // blocks yield three times.
                if (context.Streaming && (i % 16) == 0)
                {
                    yield return null;
                }

                blocks[i].Create(false, false);
                blocks[i].Initialize();

                if (context.Streaming || context.CalculateLightmaps)
                {
                    // Per-block deform initialization runs here only for streaming or lightmap
                    // calculation.
                    blocks[i].InitializeDeform(context);
                }
            }

            if (context.Streaming)
            {
                yield return null;
            }

            if (_postCreateBlocksAsyncEvent != null)
            {
                yield return InvokeEventCoroutine(_postCreateBlocksAsyncEvent, _track, context);
            }

            // Every node of the block link graph, enabled or not, is marked valid, so the editor
            // scan will not queue any of them.
            SetValid();

            _track.BlocksMerger.CreateTopology();

            // Merged tracks go through the merger. Otherwise blocks are deformed, except in editor
            // mode with auto-deform off, where they are created but not deformed here.
            if (context.MergeBlock(_track))
            {
                yield return _track.BlocksMerger.MergeBlocks(context, true);
            }
            else if (EditorAutoDeform || !TrackTools.EditorMode)
            {
                yield return BlockListDeformer.Deform(_track, blocks, context, true);
            }

            _track.Visibility.Initialize();

            if (_postDeformBlocksEvent != null)
            {
                _postDeformBlocksEvent(_track, context);
            }

            if (_postDeformBlocksAsyncEvent != null)
            {
                yield return InvokeEventCoroutine(_postDeformBlocksAsyncEvent, _track, context);
            }

            ClearReferencesAndUnloadUnusedAssets();
            // Set before the post-deform events, so their handlers see Deformed as true.
            _deformed = true;

            if (_postDeformEvent != null)
            {
                _postDeformEvent(_track);
            }

            if (_staticPostDeformEvent != null)
            {
                _staticPostDeformEvent(_track, context);
            }

            // Instance lists of the processed blocks are cleared only after every event has run.
            for (int i = 0; i < blocks.Count; i++)
            {
                var instances = blocks[i].Instances;
                if (instances != null)
                {
                    instances.Clear();
                }
            }

            context.MeshData.PostDeform(Track, context);

            // Mesh data is kept while streaming and cleared otherwise.
            if (!context.Streaming)
            {
                context.MeshData.Clear(false);
            }

            _blockDeformers.ClearCache();

            System.GC.Collect();
            // The asset unload is yielded, so the operation finishes only after it completes.
            yield return Resources.UnloadUnusedAssets();

            // Clearing the operation lets TryDeformOnActivation and Update act again; the lock is
            // released last.
            _currentDeformOperation = null;

            BlockNode<Block>.LockInvalidate = false;
        }

        /// <summary>
        /// InvokeEventCoroutine
        /// </summary>
        /// <param name="asyncDelegate">The delegate.</param>
        /// <param name="objects">The objects.</param>
        /// <returns>The sequence.</returns>
        private static IEnumerator InvokeEventCoroutine(Delegate asyncDelegate, params object[] objects)
        {
            // Invoking a multicast delegate directly would return only the last subscriber's
            // enumerator. So each subscriber is called on its own, and its enumerator is yielded
            // in subscription order.
            Delegate[] delegateArray = asyncDelegate.GetInvocationList();
            int delegatesCount = delegateArray.Length;

            for (int delegateIndex = 0; delegateIndex < delegatesCount; ++delegateIndex)
            {
                Delegate del = delegateArray[delegateIndex];

                // DynamicInvoke uses the objects array as the argument list, so it has to match
                // the delegate parameters: track, then context.
                yield return del.DynamicInvoke(objects);
            }
        }

        /// <summary>
        /// Set blocks valid parameter.
        /// </summary>
        public void SetValid()
        {
            for (int i = 0; i < _track.BlockLinkGraph.Nodes.Count; i++)
            {
                // Covers every graph node, not only enabled blocks.
                _track.BlockLinkGraph.Nodes[i].SetValid();
            }
        }

        /// <summary>
        /// Clear references and call unity garbage.
        /// </summary>
        public void ClearReferencesAndUnloadUnusedAssets()
        {
            // Does nothing in editor mode. Block and deformer references are kept while streaming
            // is active.
            if (!TrackTools.EditorMode)
            {
                if (!_track.Streaming.Active)
                {
                    for (int i = 0; i < _track.Blocks.Count; i++)
                    {
                        _track.Blocks[i].ClearReferences();
                    }

                    _blockDeformers.ClearReferences();
                }

                System.GC.Collect();

                // Not waited on here, unlike the unload at the end of DeformCoroutine.
                Resources.UnloadUnusedAssets();
            }
        }

        /// <summary>
        /// Get enabled blocks.
        /// </summary>
        /// <param name="blocks">The Blocks</param>
        /// <param name="enabledBlocks">enabled blocks</param>
        public void GetEnabledBlocks(NodeLinkCollection<Block> blocks, NodeLinkList<Block> enabledBlocks)
        {
            // The output list is cleared first so it can be reused; the input order is kept.
            enabledBlocks.Clear();

            for (int i = 0; i < blocks.Count; i++)
            {
                Block block = blocks[i];

                if (Enabled(block))
                {
                    enabledBlocks.Add(block);
                }
            }
        }

        /// <summary>
        /// Invalidate the current zone.
        /// </summary>
        public void InvalidateZone()
        {
            // Every block with an end node inside the current square is invalidated.
            Invalidate(FindBlock(Bounds));
        }

        /// <summary>
        /// Move the track to the zone.
        /// </summary>
        /// <param name="bounds">The bounds.</param>
        private void SetBounds(Bounds bounds)
        {
            // Both lists are built before _bounds changes, because FindBlock uses whichever bounds
            // it is given.
            List<Block> previousBlocks = FindBlock(_bounds);
            List<Block> newBlocks = FindBlock(bounds);

            _bounds = bounds;

            // Only the symmetric difference is invalidated. An old zone holding A and B and a new
            // one holding B and C invalidate A and C, leaving B untouched.
            foreach (Block block in previousBlocks.Except(newBlocks).Concat(newBlocks.Except(previousBlocks)))
            {
                block.Invalidate();
            }
        }

        /// <summary>
        /// Invalidate the blocks.
        /// </summary>
        /// <param name="blocks">The blocks.</param>
        private void Invalidate(List<Block> blocks)
        {
            for (int i = 0; i < blocks.Count; i++)
            {
                Block block = blocks[i];
                block.Invalidate();
            }
        }

        /// <summary>
        /// Find blocks whose source or target node lies in the bounds.
        /// </summary>
        /// <param name="bounds">The bounds.</param>
        /// <returns>The list of blocks.</returns>
        private List<Block> FindBlock(Bounds bounds)
        {
            List<Block> blocks = new List<Block>();

            for (int i = 0; i < Track.Blocks.Count; i++)
            {
                Block block = Track.Blocks[i];
                // A block counts if either end node is inside, so a block crossing the edge is
                // included. With the default zone, a block from x 1500 to x 2500 is found.
                if (bounds.Contains(block.SourceNode.Position) || bounds.Contains(block.TargetNode.Position))
                {
                    blocks.Add(block);
                }
            }

            return blocks;
        }
    }
}
