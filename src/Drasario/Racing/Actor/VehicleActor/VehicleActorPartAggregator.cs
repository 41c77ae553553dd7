/*
 * Loads, instantiates, merges and LOD-groups the graphics of a vehicle actor's parts, reaching
 * every module and hierarchy object through the accessor given to the constructor. AsyncAggregate
 * runs the full pass: decals are refreshed, part references updated and their assets loaded, part
 * graphics instantiated, then meshes are merged per LOD and chunk when the merge domain and
 * rendering module permit, and the owned LODGroup is rebuilt. AsyncUpdateParts repeats the part
 * pass later and re-merges only an already merged actor. Each await is followed by a check of the
 * destroyed flag, so pending passes stop once Destroy has run.
 */
using Drasario.Common;
using Drasario.Core.AddressablesHelpers;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Quality;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Drasario.Racing.Actor.VehicleActor
{
	public class VehicleActorPartAggregator
	{
		private IRenderingAccessor _renderingAccessor;
		/// <summary>
		/// Set by Destroy and checked after the awaits of every async pass, so work still in flight
		/// leaves before touching a torn-down hierarchy.
		/// </summary>
		private bool _actorDestroyed;
		/// <summary>
		/// Destroy reads IsRunning on this queue to choose between tearing down at once and
		/// deferring itself through the queue's Done event.
		/// </summary>
		private QueuedAsyncOperations _asyncOperations = new QueuedAsyncOperations();
		/// <summary>
		/// Merged meshes keyed by LOD index, then by merge chunk; PostMergeLODMeshes replaces an
		/// entry and destroys the meshes it held, and UpdateLODGroup adds the stored renderers to
		/// the matching LOD.
		/// </summary>
		private Dictionary<int, Dictionary<VehicleActorMergeSettings.ActorMergeChunk, List<GameObject>>> _mergedObjects = new Dictionary<int, Dictionary<VehicleActorMergeSettings.ActorMergeChunk, List<GameObject>>>();
		/// <summary>
		/// UpdateLODGroup rebuilds the LODs of this group and destroys any other LODGroup it finds
		/// under the actor.
		/// </summary>
		private LODGroup _selfLodGroup;
		private ActorMergeStatus _currentMergeStatus;
		/// <summary>
		/// Stored by AsyncAggregate; when true, merge operations destroy the source children and
		/// parts drop their null graphics afterwards.
		/// </summary>
		private bool _destroyMergeableObjects;
		private Action<List<Transform>> _animatedPartsUpdatedEvent;

		public ActorMergeStatus CurrentMergeStatus
		{
			get { return _currentMergeStatus; }
			private set { _currentMergeStatus = value; }
		}

		public event Action<List<Transform>> AnimatedPartsUpdatedEvent
		{ 
			add
			{
				// Removing before adding keeps a delegate from being registered twice, so
				// subscribing the same handler repeatedly still gives one call per event.
				_animatedPartsUpdatedEvent -= value;
				_animatedPartsUpdatedEvent += value;
			}
			remove 
			{
				_animatedPartsUpdatedEvent -= value;
			} 
		}

		//======================================================================
		// Public Methods
		//======================================================================
		public VehicleActorPartAggregator ( IRenderingAccessor actor)
		{
			_renderingAccessor = actor;
			_asyncOperations.Name = "Actor aggregation operations";
			_selfLodGroup = _renderingAccessor.GetLODGroup();
		}

		/// <summary>
		/// With no queued operation running, marks the actor destroyed, unloads part and decal
		/// assets and drops its references. Otherwise it sets the flag, aborts the operations whose
		/// IsRunning is false and subscribes to the queue's Done so Destroy is called again when
		/// the queue finishes.
		/// </summary>
		public void Destroy () 
		{
			if (_asyncOperations.IsRunning == false)
			{
				_actorDestroyed = true;
				ReleaseAllBundleRefs();
			}
			else
			{
				for (int operationIndex = 0; operationIndex < _asyncOperations.OperationCount; operationIndex++)
				{
					var operation = _asyncOperations.GetOperation(operationIndex);
					if (operation.IsRunning == false)
					{
						operation.Abort();
					}
				}
				_actorDestroyed = true;
				_asyncOperations.Done += operation => Destroy();
				return;
			}

			// Reached only through the immediate branch; after this, methods that use the accessor
			// would throw, which is why pending passes test _actorDestroyed first.
			_renderingAccessor = null;
			_selfLodGroup = null;
			_mergedObjects.Clear();
			_mergedObjects = null;
			_animatedPartsUpdatedEvent = null;
		}

		public async Task AsyncAggregate(bool destroyMergeableObjects, VehicleActorResourcesModule resourcesModule)
		{
			// Stored before Aggregate runs so the merge step inside it reads the requested
			// setting.
			_destroyMergeableObjects = destroyMergeableObjects;
			await Aggregate(resourcesModule);
		}

		/// <summary>
		/// Returns early when there are no parts or no parts resources handler, and does nothing
		/// more if no part reports a changed reference. Cancellation is checked on each side of the
		/// asset load and throws OperationCanceledException; a merged actor is merged again, which
		/// also rebuilds the LODGroup, otherwise only the LODGroup is rebuilt.
		/// </summary>
		public async Task AsyncUpdateParts(CancellationToken cancellationToken)
		{
			var partsByType = GetPartsByType();
			if (partsByType == null)
				return;

			var vehicleActorResourcesModule = _renderingAccessor.GetVehicleActorResourcesModule();
			var partsResourcesHandler = vehicleActorResourcesModule?.PartsResourcesHandler;
			if (partsResourcesHandler == null)
				return;

			var modified = await UpdatePartsRefs(partsByType);
			if (modified)
			{
				cancellationToken.ThrowIfCancellationRequested();
				await partsResourcesHandler.LoadAllAssets();
				cancellationToken.ThrowIfCancellationRequested();
				if (_actorDestroyed)
					return;

				UpdateParts();
				if (CurrentMergeStatus == ActorMergeStatus.Merged)
					await AsyncMerge();
				else
					UpdateLODGroup();

				_renderingAccessor.GetActorRenderingModule().OnAllPartsGraphicsUpdated();
				_renderingAccessor.GetActorRenderingModule().UpdateChildrenGraphics();
			}
		}

		public async Task AsyncMerge()
		{
			await MergeMeshes();
		}

		/// <summary>
		/// Acts only when merged: parts are flagged unmerged and every merged object is
		/// deactivated, not destroyed, so _mergedObjects still holds them. Merged_Prevented makes a
		/// later AsyncUpdateParts rebuild the LODGroup instead of merging again.
		/// </summary>
		public void UnMerge()
		{
			if (CurrentMergeStatus == ActorMergeStatus.Merged)
			{
				var partsByType = GetPartsByType();
				if (partsByType == null)
					return;

				foreach (var partKVP in partsByType)
				{
					partKVP.Value.SetMerged(false);
				}

				foreach (var lodsKVP in _mergedObjects)
				{
					foreach (var mergedObjectsKVP in lodsKVP.Value)
					{
						foreach (var mergedObject in mergedObjectsKVP.Value)
						{
							mergedObject.SetActive(false);
						}
					}
				}

				CurrentMergeStatus = ActorMergeStatus.Merged_Prevented;
				_renderingAccessor.GetActorRenderingModule().UpdateChildrenGraphics();
			}
		}

		public void ChangeColors(VehicleActorPaintComposition paintComposition)
		{
			VehicleActorCustomizationHelper.ChangeMeshColor(_renderingAccessor.GetHierarchyObject(), paintComposition);
		}

		/// <summary>
		/// Runs only the decal step of the aggregation pass.
		/// </summary>
		public async Task _AsyncUpdateDecals()
		{
			await UpdateDecals();
		}

		//======================================================================
		// Private Methods
		//======================================================================

		private async Task Aggregate(VehicleActorResourcesModule resourcesModule)
		{
			// Decals are applied before parts are instantiated, and merging needs the part
			// graphics in place. With domain External meshes are not merged here but the LODGroup
			// is still rebuilt; with Nothing, or merging not allowed, only children graphics are
			// refreshed.
			await UpdateDecals();
			await UpdateAllPartsGraphics(resourcesModule);
			if (_actorDestroyed)
				return;

			var mergeDomain = _renderingAccessor.GetActorMergeDomain();
			if (mergeDomain != ActorMergeDomain.Nothing && _renderingAccessor.GetActorRenderingModule().IsMergeAllowed)
			{
				if (mergeDomain != ActorMergeDomain.External)
				{
					await MergeMeshes();
				}
				UpdateLODGroup();
			}
			else
				_renderingAccessor.GetActorRenderingModule().UpdateChildrenGraphics();
		}

		/// <summary>
		/// Returns whether any part reference changed. Assets load only then, yet graphics and the
		/// LODGroup are updated either way, so a pass with unchanged references still instantiates
		/// the parts.
		/// </summary>
		private async Task<bool> UpdateAllPartsGraphics(VehicleActorResourcesModule resourcesModule)
		{
			if (_actorDestroyed)
				return false;

			var partsResourcesHandler = resourcesModule.PartsResourcesHandler;
			var partsByType = GetPartsByType();
			if (partsResourcesHandler == null || partsByType == null)
				return false;

			var modified = await UpdatePartsRefs(partsByType);
			if (modified)
				await partsResourcesHandler.LoadAllAssets();

			if (_actorDestroyed)
				return false;

			UpdateParts();
			UpdateLODGroup();
			_renderingAccessor.GetActorRenderingModule().OnAllPartsGraphicsUpdated();
			return modified;
		}

		/// <summary>
		/// Starts UpdateRefs on every part at once, waits for all, then returns true if at least
		/// one reported a change. Example: three parts returning false, true, false give true; with
		/// no parts the array is empty and the result is false.
		/// </summary>
		private async Task<bool> UpdatePartsRefs(Dictionary<VehiclePartTypeDescription, VehicleActorPart> partsByType)
		{
			var vehicleActorResourcesModule = _renderingAccessor.GetVehicleActorResourcesModule();
			if (vehicleActorResourcesModule == null || vehicleActorResourcesModule.PartsResourcesHandler == null)
				return false;

			var updateRefsTasks = new Task<bool>[partsByType.Count];
			var partsResourcesHandler = vehicleActorResourcesModule.PartsResourcesHandler;
			int i = 0;
			foreach (var partPair in partsByType)
			{
				updateRefsTasks[i++] = partPair.Value.UpdateRefs(partsResourcesHandler);
			}
			await Task.WhenAll(updateRefsTasks);

			for (i = 0; i < updateRefsTasks.Length; ++i)
			{
				if (updateRefsTasks[i].Result)
					return true;
			}

			return false;
		}

		/// <summary>
		/// Gathers the graphic instances of visible parts per LOD index, merges each LOD, marks
		/// parts merged and rebuilds the LODGroup, but only when the rendering module is ready;
		/// children graphics are refreshed in both cases.
		/// </summary>
		private async Task MergeMeshes()
		{
			if (_renderingAccessor.GetVehicleActorQualityModule() == null)
				return;

			// The do-while yields at least one frame even when merging is already allowed, and
			// returns if the actor is destroyed while waiting.
			do
			{
				await Task.Yield();
				if (_actorDestroyed)
					return;
			}
			while (!_renderingAccessor.GetActorRenderingModule().IsMergeAllowed);

			if (_renderingAccessor.GetActorRenderingModule().IsReadyForMerge)
			{
				var partsByType = GetPartsByType();
				if (partsByType == null)
					return;

				List<VehicleActorPartLOD> currentVehiclePartLODs = new List<VehicleActorPartLOD>();
				var lodCount = _renderingAccessor.GetVehicleActorQualityModule().PartsLODQuality.LODCount;
				var allObjects = new Dictionary<int, List<GameObject>>(lodCount);

				// One list per LOD from 0 to LODCount-1; hidden parts or parts without graphics
				// add nothing, and an empty list leads to no merge operation for that LOD.
				for (int lodIndex = 0; lodIndex < lodCount; ++lodIndex)
				{
					allObjects[lodIndex] = new List<GameObject>();
					foreach (var partPair in partsByType)
					{
						var part = partPair.Value;
						if (part.PartGraphics != null && part.IsVisible)
						{
							part.RetrievePartLODs(lodIndex, ref currentVehiclePartLODs);
							for (int entryIndex = 0; entryIndex < currentVehiclePartLODs.Count; ++entryIndex)
								allObjects[lodIndex].AddRange(currentVehiclePartLODs[entryIndex].GraphicInstances);
						}
						// The shared scratch list is cleared after each part so RetrievePartLODs
						// fills it from empty for the next one.
						currentVehiclePartLODs.Clear();
					}
				}

				var mergeMeshesForLODTasks = new List<Task>(allObjects.Count);
				foreach (var lodMeshes in allObjects)
					mergeMeshesForLODTasks.Add(MergeMergesForLOD(lodMeshes.Key, lodMeshes.Value));
				
				await Task.WhenAll(mergeMeshesForLODTasks);
				if (_actorDestroyed)
					return;
				
				foreach (var partPair in partsByType)
				{
					var part = partPair.Value;
					if (_destroyMergeableObjects)
					{
						part.RemoveNullGraphics();
					}
					part.SetMerged(true);
				}
				CurrentMergeStatus = ActorMergeStatus.Merged;
				UpdateLODGroup();
				await Task.Yield();
			}
			_renderingAccessor.GetActorRenderingModule().UpdateChildrenGraphics();
		}

		/// <summary>
		/// Splits one LOD's objects among the merge chunks in list order; extraction removes each
		/// object it takes, so an object goes to the first chunk whose root contains it. Chunks are
		/// merged one after another, each operation polled every frame until done, and the result
		/// is stored for this LOD and chunk.
		/// </summary>
		private async Task MergeMergesForLOD(int lodIndex, List<GameObject> allObjects)
		{
			VehicleActorMergeSettings mergeSettings = _renderingAccessor.GetVehicleActorQualityModule().PartsMergeQuality.MergeSettings;
			if (mergeSettings != null)
			{
				List<VehicleActorMergeSettings.ActorMergeChunk> mergeChunks = mergeSettings.OrderedMergeChunks;
				Transform currentRoot = null;
				var animatedTransforms = _renderingAccessor.GetActorRenderingModule().GetAnimatedTransforms();
				// Each animated transform becomes its own chunk at the front of the list, so its
				// subtree is extracted before the static chunks can absorb it. Inserting at index
				// 0 reverses their order: animated transforms A then B yield a list starting B, A.
				if (animatedTransforms != null)
				{
					//Duplicating here because we cannot modify the content from the actorRenderingModule or from the chassis part resultsHandler, it's a cached shared object.
					mergeChunks = new List<VehicleActorMergeSettings.ActorMergeChunk>(mergeChunks);
					foreach (Transform animatedTransform in animatedTransforms)
					{
						if (animatedTransform != null)
						{
							// Example: a transform Hood under a parent Body gives the chunk name
							// Body_Hood; a transform without a parent gives just Hood.
							string newChunkName = animatedTransform.parent != null ? animatedTransform.parent.name + "_" + animatedTransform.name : animatedTransform.name;
							VehicleActorMergeSettings.ActorMergeChunk mergeChunk = new VehicleActorMergeSettings.ActorMergeChunk{ RootTransformName = animatedTransform.name, RootTransform = animatedTransform, ChunkName = newChunkName };
							mergeChunks.Insert(0, mergeChunk);
						}
					}
				}

				int chuncksCount = mergeChunks.Count;
				var chunkTasks = new List<Task>(chuncksCount);
				for (int i = 0; i < chuncksCount; ++i)
				{
					var chunk = mergeChunks[i];
					var mergeableObjects = ExtractMergeableObjectsInChunk(chunk, ref allObjects, out currentRoot);
					// A chunk whose root is not found gets a null list; the null root check skips
					// it before Count is read.
					if (currentRoot != null && mergeableObjects.Count > 0)
					{
						var mergeMeshesOperation = new MergeMeshesOperation(currentRoot.gameObject, mergeableObjects);
						mergeMeshesOperation.DestroyChildren = _destroyMergeableObjects;
						mergeMeshesOperation.Execute();
						while (!mergeMeshesOperation.IsDone)
							await Task.Yield();
						if (_actorDestroyed)
							return;
						PostMergeLODMeshes(lodIndex, chunk, mergeMeshesOperation.MergedMeshes);
					}
				}
				await Task.WhenAll(chunkTasks);
			}
		}

		/// <summary>
		/// Only when the resources module reports a decal change are decal assets loaded, each
		/// loaded texture applied across the bundle root hierarchy and children graphics refreshed.
		/// Returns whether anything changed, and false when destroyed or a module is missing.
		/// </summary>
		private async Task<bool> UpdateDecals()
		{
			if (_renderingAccessor.GetVehicleActorQualityModule() == null || _actorDestroyed)
				return false;

			var customizationModule = _renderingAccessor.GetVehicleActorCustomizationModule();
			var vehicleActorResourcesModule = _renderingAccessor.GetVehicleActorResourcesModule();
			if (vehicleActorResourcesModule == null || customizationModule == null)
				return false;

			var modified = vehicleActorResourcesModule.UpdateDecals(customizationModule);

			if (modified)
			{
				var decalsResourcesHandler = vehicleActorResourcesModule.DecalsResourcesHandler;
				await decalsResourcesHandler.LoadAllAssets();
				if (_actorDestroyed)
					return false;

				var root = _renderingAccessor.GetBundleRoot().gameObject;

				foreach (var decalData in decalsResourcesHandler.DecalsLoadingData)
				{
					VehicleActorCustomizationHelper.ChangeDecalTexture(root, decalData.Key, decalData.Value.GetLoadedAsset());
				}

				if (_renderingAccessor.GetActorRenderingModule() != null)
					_renderingAccessor.GetActorRenderingModule().UpdateChildrenGraphics();
			}
			return modified;
		}

		/// <summary>
		/// Called from Destroy to unload the part and decal assets, skipping any handler that is
		/// absent.
		/// </summary>
		private void ReleaseAllBundleRefs()
		{
			VehicleActorResourcesModule vehicleActorResourcesModule = _renderingAccessor.GetVehicleActorResourcesModule();

			if (vehicleActorResourcesModule != null)
			{
				if (vehicleActorResourcesModule.PartsResourcesHandler != null)
				{
					vehicleActorResourcesModule.PartsResourcesHandler.UnloadAllAssets();
				}

				if (vehicleActorResourcesModule.DecalsResourcesHandler != null)
				{
					vehicleActorResourcesModule.DecalsResourcesHandler.UnloadAllAssets();
				}
			}
		}

		/// <summary>
		/// Instantiates or refreshes each part's graphics under the hierarchy object, collecting
		/// new instances and animated transforms in one context. New instances receive the current
		/// paint and every loaded decal individually, since the hierarchy-wide decal pass ran
		/// before they existed. Subscribers are called only when animated transforms were found.
		/// </summary>
		private void UpdateParts()
		{
			PartGraphicsUpdateCoroutineContext context = new PartGraphicsUpdateCoroutineContext();
			var partsByType = GetPartsByType();
			if (partsByType != null)
			{
				var rootObject = _renderingAccessor.GetHierarchyObject();
				foreach (var partPair in partsByType)
				{
					partPair.Value.UpdateGraphics(rootObject.transform, context);
				}
			}

			int updateCount = context.UpdatedGraphicInstances.Count;
			var paintCustomization = _renderingAccessor.GetVehicleActorCustomizationModule();
			var vehicleActorResourcesModule = _renderingAccessor.GetVehicleActorResourcesModule();
			if (paintCustomization != null && vehicleActorResourcesModule != null)
			{
				var decalsResourcesHandler = vehicleActorResourcesModule.DecalsResourcesHandler;
				for (int i = 0; i < updateCount; ++i)
				{
					var instance = context.UpdatedGraphicInstances[i];

					VehicleActorCustomizationHelper.ChangeMeshColor(instance, paintCustomization.PaintComposition);

					foreach (var decalData in decalsResourcesHandler.DecalsLoadingData)
					{
						VehicleActorCustomizationHelper.ChangeDecalTexture(instance, decalData.Key, decalData.Value.GetLoadedAsset());
					}
				}
			}

			if (context.AnimatedTransforms != null && _animatedPartsUpdatedEvent != null)
				_animatedPartsUpdatedEvent(context.AnimatedTransforms);

			context.Delete();

			_renderingAccessor.GetActorRenderingModule().OnAllPartsGraphicsInstantiated();
		}

		/// <summary>
		/// Finds the chunk root: an explicit RootTransform first, then the hierarchy object when
		/// its name contains the root name, else a recursive child search. Walks allObjects
		/// backwards so RemoveAt skips no entry, moving each object under the root into the result.
		/// Returns null, leaving allObjects untouched, when no root is found.
		/// </summary>
		private List<GameObject> ExtractMergeableObjectsInChunk(VehicleActorMergeSettings.ActorMergeChunk chunk, ref List<GameObject> allObjects, out Transform chunkRoot)
		{
			List<GameObject> mergeableObjects = null;

			var rootObject = _renderingAccessor.GetHierarchyObject();
			if (chunk.RootTransform != null)
				chunkRoot = chunk.RootTransform;
			else if (rootObject.name.Contains(chunk.RootTransformName))
				chunkRoot = rootObject.transform;
			else
				chunkRoot = rootObject.transform.FindChildRecursively(chunk.RootTransformName, true);

			if (chunkRoot != null)
			{
				mergeableObjects = new List<GameObject>();
				for (int i = allObjects.Count - 1; i >= 0; --i)
				{
					var obj = allObjects[i];
					if (obj.transform.IsChildOf(chunkRoot))
					{
						mergeableObjects.Add(obj);
						allObjects.RemoveAt(i);
					}
				}
			}

			return mergeableObjects;
		}

		/// <summary>
		/// Appends the chunk name and, unless lod is -1, _RES plus the LOD index to each merged
		/// mesh name; chunk Body at LOD 1 appends Body_RES1. Meshes take the hierarchy object's
		/// layer, meshes stored earlier for this LOD and chunk are destroyed, and the new list is
		/// recorded.
		/// </summary>
		private void PostMergeLODMeshes(int lod, VehicleActorMergeSettings.ActorMergeChunk chunk, List<GameObject> mergedMeshes)
		{
			var layer = _renderingAccessor.GetHierarchyObject().layer;
			for (int i = 0; i < mergedMeshes.Count; ++i)
			{
				var mergedMesh = mergedMeshes[i];
				if (mergedMesh == null)
					continue;

				mergedMesh.name += chunk.ChunkName;

				if (lod != -1)
					mergedMesh.name += "_RES" + lod;

				mergedMesh.SetLayerRecursively(layer);
			}

			if (_mergedObjects.ContainsKey(lod) && _mergedObjects[lod].ContainsKey(chunk))
			{
				var objectsToDestroy = _mergedObjects[lod][chunk];
				for (var j = 0; j < objectsToDestroy.Count; ++j)
					GameObject.Destroy(objectsToDestroy[j]);
				_mergedObjects[lod].Remove(chunk);
			}
			if (!_mergedObjects.ContainsKey(lod))
				_mergedObjects[lod] = new Dictionary<VehicleActorMergeSettings.ActorMergeChunk, List<GameObject>>();
			_mergedObjects[lod][chunk] = mergedMeshes;
		}

		/// <summary>
		/// Destroys every LODGroup under the actor except its own, then builds one LOD per quality
		/// level from the renderers of each part's graphic instances at that level plus the merged
		/// objects stored for it. Logs an error and leaves the LODs unchanged when no LOD quality
		/// exists; a count of zero also leaves them unchanged.
		/// </summary>
		private void UpdateLODGroup()
		{
			var lodGroupsInChildren = _renderingAccessor.GetLODGroupsInChildren(true);
			foreach (var lodGroup in lodGroupsInChildren)
			{
				if (lodGroup != _selfLodGroup)
				{
					Debug.LogWarning("Remaining LODGroups : " + lodGroup + ". Please verify that parts have no LODx transforms containing renderers.");
					// DestroyImmediate removes the extra group within this call, not at frame end,
					// so it is gone before the LODs below are set.
					GameObject.DestroyImmediate(lodGroup);
				}
			}

			var partsLODQuality = _renderingAccessor.GetVehicleActorQualityModule()?.PartsLODQuality;
			if (partsLODQuality == null)
			{
				Logger.LogError(GetType().ToString(), "No VehiclePartsLODQuality found.");
				return;
			}

			var partsByType = GetPartsByType();
			var lodCount = partsLODQuality.LODCount;
			if (lodCount > 0)
			{
				LOD[] lodArray = new LOD[lodCount];
				List<Renderer> renderersList = new List<Renderer>();
				List<VehicleActorPartLOD> currentVehiclePartLODs = new List<VehicleActorPartLOD>();
				for (int i = 0; i < lodCount; ++i)
				{
					if (partsByType != null)
					{
						foreach (var partPair in partsByType)
						{
							var entry = partPair.Value;
							if (entry.PartGraphics != null)
							{
								entry.RetrievePartLODs(i, ref currentVehiclePartLODs);
								for (int entryIndex = 0; entryIndex < currentVehiclePartLODs.Count; ++entryIndex)
									AddRenderersRecursively(currentVehiclePartLODs[entryIndex].GraphicInstances, ref renderersList);
							}
							currentVehiclePartLODs.Clear();
						}
					}

					if (_mergedObjects.ContainsKey(i))
					{
						foreach (var objects in _mergedObjects[i].Values)
							AddRenderersRecursively(objects, ref renderersList);
					}

					// The screen ratio comes from the quality settings for level i; renderersList
					// is reused and cleared after each level so every LOD holds only its own
					// renderers.
					var lod = new LOD(partsLODQuality.GetLODSettings(i).OnScreenRatio, renderersList.ToArray());
					lodArray[i] = lod;

					renderersList.Clear();
				}
				_selfLodGroup.SetLODs(lodArray);
				_selfLodGroup.RecalculateBounds();
			}
		}

		private void AddRenderersRecursively(List<GameObject> objects, ref List<Renderer> renderers)
		{
			foreach (var gameObject in objects)
			{
				if (gameObject == null)
					continue;

				// Passing true includes renderers on inactive children, so disabled parts still
				// belong to their LOD.
				var childRenderers = gameObject.GetComponentsInChildren<Renderer>(true);
				renderers.AddRange(childRenderers);
			}
		}

		/// <summary>
		/// Returns null when the actor has no parts module; every caller treats null as nothing to
		/// do.
		/// </summary>
		private Dictionary<VehiclePartTypeDescription, VehicleActorPart> GetPartsByType()
		{
			var partsModule = _renderingAccessor.GetVehicleActorPartsModule();
			if (partsModule == null)
				return null;
			return partsModule.PartsByType;
		}
	}
}
