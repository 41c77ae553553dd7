/*
 * Streams the track's merged root block meshes in and out at play time, following which children
 * of the merger's RootBlockMeshes transform are active. A driver coroutine started by Start builds
 * the renderer and mesh pools, waits for the deformer to finish, and then each frame sorts child
 * indexes into a load queue and an unload queue. LoadBlocks drains the load queue by deforming,
 * merging and activating one root block at a time. UnloadBlocks drains the other queue, returning
 * meshes, renderers and materials to their pools, and it waits while a load is running. Stop tears
 * all of this down.
 */
using Drasario.Common;
using Drasario.Dtd;
using Drasario.RoadGraph;
using Drasario.Serialization;
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Drasario.TrackNetwork
{
	[Serializable]
	public class TrackStreaming : TrackPartComponent
	{
		/// <summary>
		/// Per-root-block state. Loading and Unloading mark an index that is already queued, so
		/// UpdateQueues never enqueues it a second time.
		/// </summary>
		public enum StreamingStatus
		{
			// Statuses if the blocks of root mesh.
			Notloaded,
			Loaded,
			Loading,
			Unloading
		}

		[DtdSerializeField]
		bool _enabled = false;
		[DtdSerializeField]
		int _bufferedMeshCount = 10000;
		[DtdSerializeField]
		bool _isAsynchrone = true;
		[DtdSerializeField]
		float _timeBudgetInSeconds;
		/// <summary>
		/// Indexed by child index under RootBlockMeshes. UpdateStreaming sizes it from the child
		/// count with Notloaded as the fill value, because UpdateQueues reads one entry per child.
		/// </summary>
		List<StreamingStatus> _streamingStatus = new List<StreamingStatus>();
		GameObjectPool _rendererPool;
		IMeshAllocator _meshAllocator;
		CoroutineEx _updateStreamingCoroutine;
		CoroutineEx _loadBlocksCoroutine;
		CoroutineEx _unloadBlocksCoroutine;
		Queue<int> _blocksToLoad = new Queue<int>();
		Queue<int> _blocksToUnload = new Queue<int>();
		bool _synchroneStart;
		/// <summary>
		/// Set while LoadBlocks is processing a root block. UnloadBlocks waits while it is set, and
		/// UpdateQueues passes it to the saturate event.
		/// </summary>
		bool _loading;
		DeformContext _context;
		/// <summary>
		/// Merged renderer objects created by loading. UnloadBlocks pools only the children of a
		/// root block that are found here.
		/// </summary>
		Dictionary<GameObject, bool> _mergedGameObjects;
		MultithreadMerger<Track> _merger;
		Action<bool> _streamingSaturateEvent;
		TrackStreamingElapsedTime _streamingElapsedTime;

		public bool Enabled { get => _enabled; set => _enabled = value; }

		[DtdSerializeField]
		int BufferedMeshCount { get => _bufferedMeshCount; set => _bufferedMeshCount = value; }

		[ShowInDebug]
		public bool IsAsynchrone { get => _isAsynchrone; set => _isAsynchrone = value; }


		[ShowInDebug]
		public bool Active { get => _enabled && Application.isPlaying; }

		/// <summary>
		/// True while a load is running or either queue still holds indexes.
		/// </summary>
		public bool IsLoadingOrUnloading => Active && (_loading || _blocksToLoad.Count != 0 || _blocksToUnload.Count != 0);

		public event Action<bool> StreamingSaturateEvent
		{
			// Removing the handler before adding it means a handler subscribed twice is still
			// called only once.
			add { _streamingSaturateEvent -= value; _streamingSaturateEvent += value; }
			remove { _streamingSaturateEvent -= value; }
		}

		public float TimeBudgetInSeconds
		{
			get => _timeBudgetInSeconds;
			// Negative budgets become 0. With a budget of 0, every CheckYield outside a
			// synchronous start yields, because any elapsed time is at least 0.
			set => _timeBudgetInSeconds = (value >= 0 ? value : 0);
		}

		/// <summary>
		/// Does nothing when there is no Camera.main. Otherwise it enables visibility and starts
		/// synchronously from that camera.
		/// </summary>
		[ShowMethod]
		public void ManualStart()
		{
			Camera cameraRef = Camera.main;
			if (cameraRef != null)
			{
				_track.Visibility.Enabled = true;
				Start(cameraRef.transform.position, cameraRef.transform.forward, true);
			}
		}

		/// <summary>
		/// The first call only launches the driver coroutine. Later calls, once the load coroutine
		/// exists, rescan the queues right away. Calls made while the driver is still waiting on
		/// deformation only update the camera location.
		/// </summary>
		public void Start(Vector3 position, Vector3 forward, bool synchroneStart)
		{
			if (!_enabled)
			{
				return;
			}
			_synchroneStart = synchroneStart;
			_track.Visibility.Update(position, forward);
			if (_updateStreamingCoroutine == null)
			{
				_updateStreamingCoroutine = CoroutineManager.Start(UpdateStreaming());
				return;
			}
			if (_loadBlocksCoroutine == null)
			{
				return;
			}

			UpdateQueues(_track.BlocksMerger.RootBlockMeshes);
			// Steps both worker coroutines from here while the synchronous flag is set, so their
			// waits and CheckYield calls skip frame yields. The flag is cleared afterwards.
			if (_synchroneStart)
			{
				_loadBlocksCoroutine.Update();
				_unloadBlocksCoroutine.Update();
				_synchroneStart = false;
			}
		}

		/// <summary>
		/// Each reference is nulled after it is stopped or destroyed, so a later Start builds
		/// everything anew. The coroutines are stopped before the allocator, merger and mesh data
		/// they use are destroyed.
		/// </summary>
		public void Stop()
		{
			if (_updateStreamingCoroutine != null)
			{
				CoroutineManager.Stop(_updateStreamingCoroutine);
				_updateStreamingCoroutine = null;
			}
			if (_loadBlocksCoroutine != null)
			{
				CoroutineManager.Stop(_loadBlocksCoroutine);
				_loadBlocksCoroutine = null;

			}
			if (_unloadBlocksCoroutine != null)
			{
				CoroutineManager.Stop(_unloadBlocksCoroutine);
				_unloadBlocksCoroutine = null;

			}
			_streamingElapsedTime = null;
			if (_mergedGameObjects != null)
			{
				_mergedGameObjects.Clear();
				_mergedGameObjects = null;
			}
			if (_meshAllocator != null)
			{
				_meshAllocator.Destroy();
				_meshAllocator = null;

			}
			if (_merger != null)
			{
				_merger.Stop();
				_merger = null;
			}
			if (_context != null)
			{
				_context.MeshData.Destroy();
				_context = null;
			}
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			// Active requires both the enabled flag and play mode, so nothing runs in edit mode.
			if (Active)
			{
				Stop();
			}
		}

		/// <summary>
		/// Creates 256 pooled objects, each with a MeshFilter and a MeshRenderer, under a
		/// RendererPool object parented to the track. Merged meshes are rendered through these
		/// objects.
		/// </summary>
		void CreateRenderPool()
		{
			GameObject rendererPoolGo = new GameObject();
			rendererPoolGo.name = "RendererPool";
			rendererPoolGo.transform.parent = _track.Transform;
			GameObject prefab = new GameObject();
			prefab.name = "Prefab";
			prefab.AddComponent<MeshFilter>();
			prefab.AddComponent<MeshRenderer>();
			prefab.transform.parent = rendererPoolGo.transform;
			_rendererPool = new GameObjectPool(prefab, rendererPoolGo.transform, 256);
			_rendererPool.Store(256);
		}

		void CreateColliderPool()
		{
			GameObject meshColliderPoolGo = new GameObject();
			meshColliderPoolGo.name = "ColliderPool";
			meshColliderPoolGo.transform.parent = _track.Transform;
			GameObject prefab = new GameObject() { name = "Prefab" };
			prefab.AddComponent<MeshCollider>();
			prefab.transform.parent = meshColliderPoolGo.transform;
		}

		/// <summary>
		/// The track profile chooses a fixed-size buffered allocator sized by _bufferedMeshCount,
		/// or a pool allocator created with 128.
		/// </summary>
		void CreateMeshPool()
		{
			if (Track.Profile.BufferedMeshAllocator)
			{
				_meshAllocator = new BufferedMeshAllocator(_bufferedMeshCount);
			}
			else
			{
				_meshAllocator = new PoolMeshAllocator(128);
			}
		}

		IEnumerator UpdateStreaming()
		{
			Track track = _track;
			CreateRenderPool();
			CreateColliderPool();
			CreateMeshPool();
			_context = track.Deformer.Context;
			// Waiting here matters because queue processing needs a finished deformation and the
			// merger's root block meshes.
			while (!track.Deformer.Deformed)
			{
				yield return null;
			}
			FramePoolManager<Track>.Enabled = this.Track.Profile.EnabledPools;
			FrameArrayPool<Vector3, Track>.MaxSize = 1024;
			_mergedGameObjects = new Dictionary<GameObject, bool>(1024);
			Transform rootBlockMeshes = track.BlocksMerger.RootBlockMeshes;
			_streamingStatus = new List<StreamingStatus>();

			_streamingStatus.SetMaxSize(rootBlockMeshes.transform.childCount, StreamingStatus.Notloaded);
			UpdateQueues(rootBlockMeshes);

			if (track.Profile.Multithreaded)
			{
				_merger = new MultithreadMerger<Track>(64);
				_merger.Start();
			}
			_loadBlocksCoroutine = CoroutineManager.Start(LoadBlocks());
			_unloadBlocksCoroutine = CoroutineManager.Start(UnloadBlocks());
			// In asynchronous mode, a synchronous request made before the workers existed is
			// dropped, so loading is time-sliced from then on.
			if (_isAsynchrone)
			{
				_synchroneStart = false;
			}
			// Rescans every frame until the track component is disabled, which also ends the
			// worker loops.
			while (track != null && track.Component.enabled)
			{
				UpdateQueues(rootBlockMeshes);
				yield return null;
			}
		}

		/// <summary>
		/// An active child whose status is Notloaded is queued for loading and marked Loading. An
		/// inactive child whose status is Loaded is queued for unloading and marked Unloading. For
		/// example, child 3 activated while Notloaded is queued once; on the next frame its status
		/// is Loading, so it is skipped.
		/// </summary>
		void UpdateQueues(Transform rootBlockMeshes)
		{
			using (new ProfilerMarker("TrackStreaming.UpdateQueues").Auto())
			{
				_track.Visibility.UpdateMultiCameraVisibility();

				for (int i = 0; i < rootBlockMeshes.childCount; i++)
				{
					GameObject child = rootBlockMeshes.GetChild(i).gameObject;
					StreamingStatus status = _streamingStatus[i];
					if (child.activeSelf)
					{
						if (status == StreamingStatus.Notloaded)
						{
							// The event is raised with true when a new block is queued while
							// another load is still running.
							_streamingSaturateEvent?.Invoke(_loading);
							_blocksToLoad.Enqueue(i);
							_streamingStatus[i] = StreamingStatus.Loading;
							if (_loading)
							{
								IDrasarioLogger.Log<TrackNetworkLoggerTags.Streaming>($"Streaming saturate on block #{i}, Queued element {_blocksToLoad.Count}");
							}
						}
					}
					else if (status == StreamingStatus.Loaded)
					{
						_blocksToUnload.Enqueue(i);
						_streamingStatus[i] = StreamingStatus.Unloading;
					}
				}
			}
		}

		/// <summary>
		/// Resolves each game object in the instance to its compiled object and passes every
		/// non-null shared mesh of its filters and colliders, including those on inactive children,
		/// to context.MeshData.Get. Plain Mesh objects are passed directly. Objects with no
		/// compiled object are logged and skipped.
		/// </summary>
		void PreCacheMeshData(DtdInstance dtdInstance, DeformContext context)
        {
            foreach (UnityEngine.Object deformableObject in dtdInstance.Objects)
            {
                GameObject deformableGameObject = deformableObject as GameObject;

                if (deformableGameObject != null)
                {
                    GameObject compiledObject = TrackTools.GetCompiledObject(deformableGameObject);
                    if (compiledObject == null)
                    {
						IDrasarioLogger.LogError<TrackNetworkLoggerTags.Streaming>($"Null Compiled Nested Prefab on: {deformableGameObject}");
                        continue;
                    }

                    deformableGameObject = compiledObject;

					MeshFilter[] meshFilters = deformableGameObject.GetComponentsInChildren<MeshFilter>(true);
                    foreach (MeshFilter mf in meshFilters)
                    {
                        if (mf.sharedMesh != null)
                        {
                            context.MeshData.Get(mf.sharedMesh);
                        }
                    }

                    MeshCollider[] meshColliders = deformableGameObject.GetComponentsInChildren<MeshCollider>(true);
                    foreach (MeshCollider mc in meshColliders)
                    {
                        if (mc.sharedMesh != null)
                        {
                            context.MeshData.Get(mc.sharedMesh);
                        }
                    }
                }
                else
                {
                    Mesh deformableMesh = deformableObject as Mesh;
                    if (deformableMesh != null)
					{
						context.MeshData.Get(deformableMesh);
					}
				}
            }
        }

		/// <summary>
		/// Handles one root block index per pass: deform its blocks, merge their meshes, merge
		/// colliders, activate the children, then mark it Loaded. When the queue is empty it clears
		/// _loading and waits a frame.
		/// </summary>
		IEnumerator LoadBlocks()
		{
			Track track = _track;
			NodeLinkList<Block> allBlocks = new NodeLinkList<Block>();
			TrackBlocksMerger blocksMerger = track.BlocksMerger;
			List<NodeLinkList<Block>> topologies = blocksMerger.Topologies;
			BlockMergeMeshesOperations mergeGroup = new StreamingBlockMergeMeshesOperations(_rendererPool, _meshAllocator);
			mergeGroup.GenerateName = Debug.isDebugBuild || Application.isEditor;
			mergeGroup.AutoClearMaterialsNames = false;
			bool multithreaded = track.Profile.Multithreaded;
			DeformContext context = _context;
			NodeLinkList<Block> disabledBlocks = new NodeLinkList<Block>();
			while (track != null && track.Component.enabled)
			{
				if (_blocksToLoad.Count == 0)
				{
					_loading = false;
					yield return null;
					continue;
				}
				_loading = true;
				if (_streamingElapsedTime == null)
				{
					_streamingElapsedTime = new TrackStreamingElapsedTime(_timeBudgetInSeconds, _synchroneStart);
				}
				// The budget is measured again from the start of each root block.
				_streamingElapsedTime.Reset(_timeBudgetInSeconds, _synchroneStart);
				int rootBlockIndex = _blocksToLoad.Dequeue();
				// Fills disabledBlocks from this root block's topology, and the steps below
				// operate on that list.
				_track.Deformer.GetEnabledBlocks(topologies[rootBlockIndex], disabledBlocks);
				int blockCount = disabledBlocks.Count;
				using (new ProfilerMarker("PreDeforms").Auto())
				{
					// Every block gets PreDeform before any block is deformed.
					for (int i = 0; i < blockCount; ++i)
					{
						disabledBlocks[i].PreDeform(context);
					}
				}
				for (int i = 0; i < blockCount; ++i)
				{
					Block block = disabledBlocks[i];
                    yield return (block.SubBlocks.Deform(block, context, track.Settings.FastMode, _streamingElapsedTime));
					yield return _streamingElapsedTime.CheckYield();
					yield return block.DynamicSubBlocks.Deform(block, context, track.Settings.FastMode, _streamingElapsedTime);

					// Waits for background deform tasks, checking every 2 seconds per frame.
					// During a synchronous start it keeps waiting without yielding before
					// PostDeform.
					while (context.DeformTasks != null)
					{
						if (context.DeformTasks.WaitIsDone(2f))
						{
							break;
						}
						if (!_synchroneStart)
						{
							yield return null;
						}
					}

					// Runs only after the background deform tasks report done, or after a
					// synchronous wait.
					block.PostDeform(context);
                    allBlocks.Add(block);
					yield return _streamingElapsedTime.CheckYield();
				}
				
				GameObject mergedGameObject = track.BlocksMerger.RootBlockMeshes.transform.GetChild(rootBlockIndex).gameObject;
				using (new ProfilerMarker("MergeBlocks").Auto())
				{
					track.BlocksMerger.MergeBlocks(mergeGroup, allBlocks, mergedGameObject, context);
				}

				// In multithreaded mode, a synchronous start merges every group on this thread.
				// Otherwise the groups go to _merger, which is polled once per budget slice until
				// Update returns false.
				if (multithreaded)
				{
					if (_synchroneStart)
					{
						for (int i = 0; i < mergeGroup.MergeGroupCount; i++)
						{
							mergeGroup.MergeGroup(i);
						}
					}
					else
					{
						_merger.Merge(mergeGroup);
						while (_merger.Update())
						{
							yield return _streamingElapsedTime.CheckYield();
						}
					}
				}
				else
				{
					for (int i = 0; i < mergeGroup.MergeGroupCount; i++)
					{
						mergeGroup.MergeGroup(i);

						yield return _streamingElapsedTime.CheckYield();
					}
				}
				
				// Materials are applied and the merged objects recorded before Clear, so
				// mergeGroup can be reused for the next root block.
				mergeGroup.ApplyMaterials();
				for (int i = 0; i < mergeGroup.MergedMeshes.Count; ++i)
				{
					// Dictionary.Add throws if an object is already present, so each merged object
					// must be new to the dictionary.
					_mergedGameObjects.Add(mergeGroup.MergedMeshes[i], false);
				}
				mergeGroup.Clear();

				int meshColliderGroupCount = track.MeshColliders.MergeGroupCount;
				// Colliders are merged with the root index attached, which lets UnloadBlocks
				// remove them later by that index.
				for (int i = 0; i < meshColliderGroupCount; i++)
				{
					track.MeshColliders.MergeGroup(i, rootBlockIndex);
					yield return _streamingElapsedTime.CheckYield();
				}
				// Cleared before activation, so the unload coroutine can resume.
				_loading = false;
				track.MeshColliders.Clear();
				for (int i = 0; i < allBlocks.Count; i++)
				{
					allBlocks[i].Instances.Clear();
				}
				allBlocks.Clear();

				using (new ProfilerMarker("Activation").Auto())
				{
					Transform childTransform = mergedGameObject.transform;
					// Children are shown only after the meshes and colliders are complete.
					for (int childIndex = 0; childIndex < childTransform.childCount; childIndex++)
					{
						childTransform.GetChild(childIndex).gameObject.SetActive(true);
					}
				}
				using (new ProfilerMarker("PostInstall").Auto())
				{
					Block.PostInstall(disabledBlocks, context);
				}

				FramePoolManager<Track>.Instance.Reset();
				// Set last. If the root was deactivated during loading, the next UpdateQueues sees
				// Loaded on an inactive child and queues it for unloading.
				_streamingStatus[rootBlockIndex] = StreamingStatus.Loaded;
				mergedGameObject = null;
			}
		}

		IEnumerator UnloadBlocks()
		{
			Track track = _track;
			List<GameObject> rootBlockMeshes = new List<GameObject>(256);
			TrackBlocksMerger blocksMerger = track.BlocksMerger;
			List<NodeLinkList<Block>> topologies = blocksMerger.Topologies;
			while (track != null && track.Component.enabled)
			{
				if (_blocksToUnload.Count == 0)
				{
					yield return null;
					continue;
				}
				// Outside a synchronous start, each unload is delayed by 0.25 seconds of game
				// time. The delay ends early if a synchronous start begins.
				if (!_synchroneStart)
				{
					float startTime = Time.time;
					while (Time.time - startTime < 0.25f)
					{
						if (_synchroneStart) break;
						yield return null;
					}
				}
				if (_loading) // pause unloading while we loading blocks
				{
					yield return null;
					continue;
				}
				int rootBlockIndex = _blocksToUnload.Dequeue();
				NodeLinkCollection<Block> allBlocks = track.Blocks;
				GameObject rootBlockMesh = track.BlocksMerger.RootBlockMeshes.transform.GetChild(rootBlockIndex).gameObject;
				// A root block reactivated while queued is left intact, and its status returns to
				// Loaded.
				if (rootBlockMesh.activeSelf)
				{
					// was reactivated, don't unload
					_streamingStatus[rootBlockIndex] = StreamingStatus.Loaded;
					continue;
				}
				track.MeshColliders.UnloadRootBlockIndex(rootBlockIndex);
				NodeLinkCollection<Block> blocks = topologies[rootBlockIndex];
				Transform rootBlockMeshTransform = rootBlockMesh.transform;
				int blockCount = blocks.Count;
				for (int blockIndex = 0; blockIndex < blockCount; blockIndex++)
				{
					Block.PreUninstall(blocks[blockIndex], _context);
				}
				
				for (int childIndex = 0; childIndex < rootBlockMeshTransform.childCount; childIndex++)
				{
					rootBlockMeshes.Add(rootBlockMeshTransform.GetChild(childIndex).gameObject);
				}

				int rootBlockMeshCount = rootBlockMeshes.Count;
				for (int mergedGameObjectIndex = 0; mergedGameObjectIndex < rootBlockMeshCount; ++mergedGameObjectIndex)
				{
					GameObject mergedGameObject = rootBlockMeshes[mergedGameObjectIndex];
					bool isUsed;

					// For each recorded object that has a MeshFilter, the mesh goes back to the
					// allocator, the object goes to the renderer pool, and the renderer's cached
					// materials go to the material pool.
					if (_mergedGameObjects.TryGetValue(mergedGameObject, out isUsed))
					{
						_mergedGameObjects.Remove(mergedGameObject);
						MeshFilter meshFilter = mergedGameObject.GetComponentNoAlloc<MeshFilter>();
						if (meshFilter != null)
						{
							_meshAllocator.Store(meshFilter.sharedMesh);
							meshFilter.sharedMesh = null;
							_rendererPool.Store(mergedGameObject);
							MeshRenderer meshRenderer = mergedGameObject.GetComponentNoAlloc<MeshRenderer>();
							if (meshRenderer != null)
							{
								Material[] materials = _track.MaterialPool.MaterialArrayCache.GetMaterials(meshRenderer);
								for (int materialIndex = 0; materialIndex < materials.Length; ++materialIndex)
								{
									_track.MaterialPool.Store(materials[materialIndex]);
								}
							}
						}
					}
				}
				// The scratch list is emptied for the next root block.
				rootBlockMeshes.Clear();
                for (int blockIndex = 0; blockIndex < blockCount; blockIndex++)
				{
                    Block block = blocks[blockIndex];
					block.DisposeMeshData();
					block.ClearDeform();
				}

				_streamingStatus[rootBlockIndex] = StreamingStatus.Notloaded;
			}
		}
	}

	/// <summary>
	/// Wall-clock time slicer based on realtimeSinceStartup. For example, with a 0.005 s budget and
	/// 6 ms elapsed, CheckYield waits one frame and then restarts the timer. During a synchronous
	/// start it never yields.
	/// </summary>
	public class TrackStreamingElapsedTime
	{
		float _startTime;
		float _timeBudgetInSeconds;
		bool _synchroneStart;

		public TrackStreamingElapsedTime(float timeBudgetInSeconds, bool synchroneStart)
		{
			Reset(timeBudgetInSeconds, synchroneStart);
		}

		public void Reset(float timeBudgetInSeconds, bool synchroneStart)
		{
			_startTime = Time.realtimeSinceStartup;
			_timeBudgetInSeconds = timeBudgetInSeconds;
			_synchroneStart = synchroneStart;
		}

		public IEnumerator CheckYield()
		{
			if (!_synchroneStart && Time.realtimeSinceStartup - _startTime >= _timeBudgetInSeconds)
			{
				yield return null;
				_startTime = Time.realtimeSinceStartup;
			}
		}
	}
}
