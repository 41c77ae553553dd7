/*
 * Turns a vehicle actor's parts into graphics. It does this either through a part aggregator that
 * can merge meshes, or by loading each part's resources and instantiating them directly. Merging
 * can be blocked by registering preventer objects. In the External merge domain those calls go to
 * an external merger instead of the local list. The module follows whichever customization module
 * is attached and forwards its paint and decal changes to the aggregator. It also keeps a copy of
 * the animated transforms that the aggregator reports. Each event accessor removes before adding,
 * so the same handler is never registered twice.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Racing.Catalogs;
using UnityEngine;
using Logger = Drasario.Common.Logger;
using Object = UnityEngine.Object;

namespace Drasario
{
	namespace Racing.Actor.VehicleActor
	{
		public class VehicleActorRenderingModule : global::Drasario.Racing.Actor.VehicleActor.IVehicleActorRenderingModule
		{
			private Racing.Actor.IRenderingAccessor _renderingAccessor;
			private GameObject _shadowObject;

			public ActorMergeDomain MergeDomain => _mergeDomain;
			private ActorMergeDomain _mergeDomain;

			private VehicleActorPartAggregator _partAggregator;
			/// <summary>
			/// Holds the preventers registered in the local merge domain only. Any entry blocks
			/// merging.
			/// </summary>
			private List<Object> _mergePreventers;
			
			/// <summary>
			/// Preventers sent to an external merger are not counted here, because they never enter
			/// the local list.
			/// </summary>
			public bool HasMergePreventers => _mergePreventers.Count > 0;

			public override bool IsMergeAllowed => !HasMergePreventers;

			public override bool IsReadyForMerge => _renderingAccessor.GetIsHierarchyCreated();
			

			/// <summary>
			/// Reports NotMerged while no aggregator exists.
			/// </summary>
			public ActorMergeStatus CurrentMergeStatus
			{
				get
				{
					if (_partAggregator == null)
					{
						return ActorMergeStatus.NotMerged;
					}
					return _partAggregator.CurrentMergeStatus;
				}
			}

			private IVehicleActorExternalMerger _externalMerger;

			private List<Transform> _animatedTransforms;
			
			private VehicleActorCustomizationModule _customizationModule;
			private System.Action _graphicsUpdatedEvent;
			private System.Action _allPartsGraphicsInstantiatedEvent;
			private System.Action _allPartsGraphicsUpdatedEvent;

			public override event System.Action GraphicsUpdatedEvent
			{
				// Removing the handler first means that subscribing the same delegate twice leaves
				// a single registration. Removing an absent handler does nothing.
				add
				{
					_graphicsUpdatedEvent -= value;
					_graphicsUpdatedEvent += value;
				}
				remove
				{
					_graphicsUpdatedEvent -= value;
				}
			}

			/// <summary>
			/// This event will be fired after all the parts have been instantiated.
			/// This means this event will be fired for each switch of parts (thus constantly when in the garage).
			/// </summary>
			public override event System.Action AllPartsGraphicsInstantiated
			{
				add
				{
					_allPartsGraphicsInstantiatedEvent -= value;
					_allPartsGraphicsInstantiatedEvent += value;
				}
				remove
				{
					_allPartsGraphicsInstantiatedEvent -= value;
				}
			}
			
			public event System.Action AllPartsGraphicsUpdatedEvent
			{
				add
				{
					_allPartsGraphicsUpdatedEvent -= value;
					_allPartsGraphicsUpdatedEvent += value;
				}
				remove
				{
					_allPartsGraphicsUpdatedEvent -= value;
				}
			}

			/// <summary>
			/// The aggregator is created and subscribed before the external-merger checks, so the
			/// early returns for a missing or disabled merger still leave it working.
			/// OnRenderingModuleCreated is called only when the merger exists and is not disabled.
			/// </summary>
			public VehicleActorRenderingModule(Racing.Actor.IRenderingAccessor renderingAccessor)
			{
				_mergePreventers = new List<Object>();
				
				_renderingAccessor = renderingAccessor;

				_mergeDomain = _renderingAccessor.GetActorMergeDomain();
				
				_partAggregator = new VehicleActorPartAggregator(_renderingAccessor);
				
				_partAggregator.AnimatedPartsUpdatedEvent += OnAnimatedPartsUpdated;
				if (_mergeDomain == ActorMergeDomain.External)
				{
					_externalMerger = _renderingAccessor.GetVehicleActorExternalMerger();
					if (_externalMerger == null)
					{
						Logger.LogError(this.GetType().ToString(),
							"Actor merge domain set to external but no external merger found! Expect problems.");
						return;
					}

					// For a merger that is not a MonoBehaviour the cast yields null, and null
					// compared with false is false, so such a merger counts as enabled.
					if ((_externalMerger as MonoBehaviour)?.enabled == false)
					{
						Logger.LogWarning(this.GetType().ToString(),
							"Actor merge domain set to external but the external merger is disabled.");
						return;
					}
					
					_externalMerger.OnRenderingModuleCreated();
				}
			}

			/// <summary>
			/// The customization module is released first, while the reference is still valid, so
			/// its paint and decal handlers are removed. The aggregator's handler is removed before
			/// the aggregator is destroyed.
			/// </summary>
			public override void Delete()
			{
				SetCustomizationModule(null);
				_renderingAccessor = null;
				_shadowObject = null;

				if (_partAggregator != null)
				{
					_partAggregator.AnimatedPartsUpdatedEvent -= OnAnimatedPartsUpdated;
					_partAggregator.Destroy();
					_partAggregator = null;
				}

				_externalMerger = null;
				
				if (_animatedTransforms != null)
				{
					_animatedTransforms.Clear();
					_animatedTransforms = null;
				}
				
				_graphicsUpdatedEvent = null;
				_allPartsGraphicsInstantiatedEvent = null;
				_allPartsGraphicsUpdatedEvent = null;
				if (_mergePreventers != null)
				{
					_mergePreventers.Clear();
					_mergePreventers = null;
				}
			}

			public override void Deactivate()
			{

			}

			public override void Activate()
			{

			}

			public override void OnModuleAttached()
			{
				VehicleActorCustomizationModule actorCustomizationModule = _renderingAccessor.GetVehicleActorCustomizationModule();
				if (actorCustomizationModule != null)
				{
					SetCustomizationModule(actorCustomizationModule);
				}
			}

			public override void OnModuleDetached()
			{
				SetCustomizationModule(null);
			}

			public override void OnModuleAdded(global::Drasario.Game.Actor.IActorModule addedModule)
			{
				VehicleActorCustomizationModule customizationModule = addedModule as VehicleActorCustomizationModule;
				if (customizationModule != null)
				{
					SetCustomizationModule(customizationModule);
				}
			}

			public override void OnModuleRemoved(global::Drasario.Game.Actor.IActorModule removedModule)
			{
				// Only the currently followed customization module is released. Removing some
				// other instance leaves the subscription in place.
				if (removedModule is VehicleActorCustomizationModule && removedModule == _customizationModule)
				{
					SetCustomizationModule(null);
				}
			}

			/// <summary>
			/// Starts from zero-size bounds at the actor's world position and grows them over the
			/// renderers under the bundle root, including inactive ones, whose names match either
			/// filter. Example: actor at (0,0,5), unrotated and unscaled, with one matching
			/// renderer centred at (0,1,5) and of size (2,1,4). The box covers (-1,0,3) to
			/// (1,1.5,7), which gives centre (0,0.75,5) and size (2,1.5,4), and the local centre
			/// becomes (0,0.75,0). If nothing matches, the size stays zero and the method returns
			/// false.
			/// </summary>
			public override bool TryGetBodyRenderersBounds(out Bounds bounds)
			{
				Transform transform = _renderingAccessor.GetTransform();
				Renderer[] renderers = _renderingAccessor.GetBundleRoot().GetComponentsInChildren<Renderer>(true);
				bounds = new Bounds(transform.position, Vector3.zero);
				for (int i = 0; i < renderers.Length; ++i)
				{
					if ((renderers[i].name.Contains("MergedMesh Car_osp_") && renderers[i].name.Contains("_RES0")) ||
					    renderers[i].name.Contains("cap_"))
					{
						bounds.Encapsulate(renderers[i].bounds);
					}
				}

				if (bounds.size != Vector3.zero)
				{
					// Only the centre is converted to local space. The size stays measured along
					// the world axes.
					bounds.center = transform.InverseTransformPoint(bounds.center);
					return true;
				}
				return false;
			}

			public override void UpdateChildrenGraphics()
			{
				// Subscribers are invoked only when Utils.IsActionValid accepts the delegate
				// field, which it receives by reference.
				if(Utils.IsActionValid(ref _graphicsUpdatedEvent))
					_graphicsUpdatedEvent();
			}

			public override void OnAllPartsGraphicsInstantiated()
			{
				if(Utils.IsActionValid(ref _allPartsGraphicsInstantiatedEvent))
					_allPartsGraphicsInstantiatedEvent();
			}

			public override void OnAllPartsGraphicsUpdated()
			{
				if(Utils.IsActionValid(ref _allPartsGraphicsUpdatedEvent))
					_allPartsGraphicsUpdatedEvent();
			}
			
			/// <summary>
			/// Returns true without doing anything if a shadow already exists. On success the
			/// shadow keeps its local transform under the parent, because worldPositionStays is
			/// false, and the layer is applied to all of its children.
			/// </summary>
			public bool TryCreateShadow(VehicleActorShadowResourcesHandler shadowResourcesHandler, Transform parent, int layer)
			{
				// If shadow already exists: no need to re instantiate it.
				if (_shadowObject != null)
				{
					return true;
				}

				if (shadowResourcesHandler.TryInstantiateShadowInstance(out _shadowObject))
				{
					_shadowObject.name = "ShadowBundled";
					_shadowObject.transform.SetParent(parent, false);

					_shadowObject.SetLayerRecursively(layer);
					
					return true;
				}

				return false;
			}

			public void AddMergePreventer(UnityEngine.Object preventer)
			{
				// Set the preventer in the merger
				// The external does its job by adding the given preventer to the merge system.
				if (_mergeDomain == ActorMergeDomain.External)
				{
					_externalMerger.AddMergePreventer(preventer);
					return;
				}
				
				// Duplicates are ignored, so a single RemoveMergePreventer call always clears a
				// preventer.
				if (!_mergePreventers.Contains(preventer))
				{
					_mergePreventers.Add(preventer);
				}
				
				
				// Trigger the unmerging if the merging was already done (which means the part have not been updated since)
				if (!IsMergeAllowed && CurrentMergeStatus == ActorMergeStatus.Merged)
				{
					_partAggregator.UnMerge();
				}
			}

			public void RemoveMergePreventer(Object preventer)
			{
				// Remove the preventer from the merger
				// The external does its job by removing the given preventer from the merge system.
				if (_mergeDomain == ActorMergeDomain.External)
				{
					_externalMerger.RemoveMergePreventer(preventer);
					return;
				}
				
				// Removing a preventer that is not registered is a no-op.
				_mergePreventers.Remove(preventer);
				
				// Trigger the merging if it can happen.
				if (IsMergeAllowed && CurrentMergeStatus == ActorMergeStatus.Merged_Prevented)
				{
					_partAggregator.AsyncMerge();
				}
			}
			
			/// <summary>
			/// With an aggregator, destroyMergedMeshes is passed on. Otherwise the direct path runs
			/// with no cancellation token, and any cancellation exception is swallowed.
			/// </summary>
			public async Task UpdatePartsRendering(VehicleActorResourcesModule resourcesModule, bool destroyMergedMeshes)
			{
				if (_partAggregator != null)
				{
					await _partAggregator.AsyncAggregate(destroyMergedMeshes, resourcesModule);
				}
				else
				{
					// In this case the merge is never activated. This function just make a default instantiation of all
					// the materials & the gameObjects.
					try
					{
						await UpdatePartsRenderingWithoutAggregation(resourcesModule, CancellationToken.None);
					}
					catch (OperationCanceledException)
					{

					}
				}
			}

			/// <summary>
			/// Update vehicle actor rendering.
			/// This function instantiates resources for the new part to add then call <see cref="InstantiatePartsRendering"/>.
			/// It is generally used when adding new parts without any merge.
			/// </summary>
			public async Task UpdatePartsRenderingWithoutAggregation(VehicleActorResourcesModule resourcesModule, CancellationToken cancellationToken)
			{
				// Without a quality module the method returns quietly and nothing is loaded or
				// instantiated.
				if (_renderingAccessor.GetVehicleActorQualityModule() == null)
				{
					return;
				}
				
				// resource creation: happening async.
				VehicleActorPartsModule partsModule = _renderingAccessor.GetVehicleActorPartsModule();
				if (partsModule != null)
				{
					await UpdatePartsResources(partsModule.PartsByType, resourcesModule.PartsResourcesHandler, cancellationToken);
					cancellationToken.ThrowIfCancellationRequested();
				}
				
				// materials are instantiated using AssetLoadOperationHandles, not immediately ready to use: awaiting them.
				await resourcesModule.PartsResourcesHandler.LoadAllAssets();
				cancellationToken.ThrowIfCancellationRequested();
				
				// instantiation of the gameObjects using the newly created materials. This process happens entirely in
				// the main thread and cannot be cancelled.
				if (partsModule != null)
				{
					InstantiatePartsRendering(partsModule.PartsByType, _renderingAccessor.GetBuilderHierarchyTransform());
				}
			}
			
			public async Task UpdatePartsResources(Dictionary<VehiclePartTypeDescription, VehicleActorPart> partsByType,
				VehicleActorPartsResourcesHandler partsResourceHandler, CancellationToken cancellationToken)
			{
				// UpdateRefs is started for every part at once and the tasks are awaited together.
				// The token is not passed to them, so cancellation is checked only after all of
				// them finish.
				List<Task> updateAssetsTasks = new List<Task>(partsByType.Count);
				foreach (KeyValuePair<VehiclePartTypeDescription,VehicleActorPart> keyValuePair in partsByType)
				{
					updateAssetsTasks.Add(keyValuePair.Value.UpdateRefs(partsResourceHandler));
				}

				await Task.WhenAll(updateAssetsTasks);
				cancellationToken.ThrowIfCancellationRequested();
			}
			
			public void InstantiatePartsRendering(Dictionary<VehiclePartTypeDescription, VehicleActorPart> partsByType, Transform rootTransform)
			{
				// One context is shared by all parts in this pass.
				PartGraphicsUpdateCoroutineContext coroutineContext =new PartGraphicsUpdateCoroutineContext();
				
				foreach (KeyValuePair<VehiclePartTypeDescription,VehicleActorPart> keyValuePair in partsByType)
				{
					keyValuePair.Value.UpdateGraphics(rootTransform,coroutineContext);
				}
				
				// Fires once, after every part has been given its graphics update.
				OnAllPartsGraphicsInstantiated();
			}
			
			/// <summary>
			/// Update vehicle actor rendering.
			/// This function either handle default instantiation or a more complex merging.
			/// </summary>
			public override async Task UpdatePartsRenderingAsync(CancellationToken cancellationToken)
			{
				if (_partAggregator != null)
				{
					try
					{
						await _partAggregator.AsyncUpdateParts(cancellationToken);
					}
					catch (OperationCanceledException)
					{

					}
				}
				else
				{
					VehicleActorResourcesModule resourcesModule = _renderingAccessor.GetVehicleActorResourcesModule();
					if (resourcesModule != null)
					{
						await UpdatePartsRenderingWithoutAggregation(resourcesModule, cancellationToken);
						cancellationToken.ThrowIfCancellationRequested();
					}
				}
			}

			public override bool HasAnimatedTransforms()
			{
				return _animatedTransforms != null && _animatedTransforms.Count > 0;
			}

			/// <summary>
			/// Returns the internal list itself. It is null until the aggregator first reports, and
			/// later reports refill this same instance.
			/// </summary>
			public override List<Transform> GetAnimatedTransforms()
			{
				return _animatedTransforms;
			}

			/* 'Private' functions */
			private void SetCustomizationModule(VehicleActorCustomizationModule customizationModule)
			{
				// The identity check prevents subscribing twice to the same module, and the old
				// module is unsubscribed before the new one is hooked.
				if (_customizationModule != customizationModule)
				{
					if (_customizationModule != null)
					{
						_customizationModule.VehiclePaintChangedEvent -= ApplyPaint;
						_customizationModule.DecalsSwitched -= OnDecalsSwitched;
					}

					_customizationModule = customizationModule;
					if (_customizationModule != null)
					{
						_customizationModule.VehiclePaintChangedEvent += ApplyPaint;
						_customizationModule.DecalsSwitched += OnDecalsSwitched;
					}
				}
			}
			
			/// <summary>
			/// The incoming list is copied, so later changes to the caller's list do not affect
			/// this module, and references handed out by GetAnimatedTransforms stay current.
			/// </summary>
			private void OnAnimatedPartsUpdated(List<Transform> animatedTranforms)
			{
				if (_animatedTransforms == null)
				{
					_animatedTransforms = new List<Transform>(animatedTranforms);
					return;
				}
				_animatedTransforms.Clear();
				_animatedTransforms.AddRange(animatedTranforms);
			}

			/// <summary>
			/// Only the paint composition is forwarded. applyToSave is not used here, and nothing
			/// happens without an aggregator.
			/// </summary>
			private void ApplyPaint(VehicleActorPaintComposition paintComposition, bool applyToSave)
			{
				if (_partAggregator != null)
				{
					_partAggregator.ChangeColors(paintComposition);
				}
			}

			private void OnDecalsSwitched(bool applyToSave)
			{
				if (_partAggregator != null)
				{
					_partAggregator._AsyncUpdateDecals();
				}
			}
		}
	}
}
