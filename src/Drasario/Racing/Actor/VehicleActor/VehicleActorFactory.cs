/*
 * Tracks each vehicle actor build request through several stages, from a pending request to a
 * finished actor. A request added with TryAddBuildRequest waits in the pending list. When it is
 * first used, a builder is created for it and it moves into the ongoing collections. Starting a
 * creation operation maps that operation back to its request, and OnActorCreated later drops the
 * request and builder bookkeeping and adds the finished actor to the built list. A separate set of
 * lazily created collections holds requests that only preload resources; this class only ever asks
 * their builders to preload. Deactivated actors stay in the built list and are also pooled in
 * their own list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Drasario.Common;
using Drasario.Racing.Vehicle.Save;

namespace Drasario.Racing.Actor.VehicleActor
{
	public class VehicleActorFactory : IVehicleActorFactory
	{
		/// <summary>
		/// Removing before adding makes a repeated subscription of the same handler leave a single
		/// entry, so the handler runs once per raise instead of twice.
		/// </summary>
		public event Action<IVehicleActorBuilder> VehicleInstanceCreatedEvent
		{
			add
			{
				_vehicleInstanceCreatedEvent -= value;
				_vehicleInstanceCreatedEvent += value;
			}
			remove { _vehicleInstanceCreatedEvent -= value; }
		}

		/// <summary>
		/// Reads 0 both before Initialize and after Delete, when the built list is null.
		/// </summary>
		public override int VehicleActorsCount => _builtActors?.Count ?? 0;
		/// <summary>
		/// The pool list is only created on the first DeactivateVehicleActor call, so this reads 0
		/// until then.
		/// </summary>
		public override int AvailableDeactivatedVehicleActorsCount => _availableDeactivatedActors?.Count ?? 0;

		public IVehicleActorReusabilityPolicy DefaultActorReusabilityPolicy
		{
			get => _defaultActorReusabilityPolicy;
			set => _defaultActorReusabilityPolicy = value;
		}

		/// <summary>
		/// Static, so ids are unique across every factory instance rather than per factory; the
		/// first id handed out is 0.
		/// </summary>
		private static int _lastBuildRequestId;

		private bool _isInitialized;
		/// <summary>
		/// Preloading-only requests live here and never move to the pending or ongoing lists.
		/// </summary>
		private List<IVehicleActorBuildRequest> _preloadingBuildRequests;
		private Dictionary<IVehicleActorBuildRequest, IVehicleActorBuilder> _buildersByPreloadingBuildRequest;
		private List<IVehicleActorBuildRequest> _pendingBuildRequests;
		/// <summary>
		/// Requests that already have a builder but whose actor has not been delivered by
		/// OnActorCreated yet; kept in step with _buildersByOngoingBuildRequest.
		/// </summary>
		private List<IVehicleActorBuildRequest> _ongoingBuildRequest;
		private List<IVehicleActorBuilder> _builders;
		private Dictionary<IVehicleActorBuildRequest, IVehicleActorBuilder> _buildersByOngoingBuildRequest;
		/// <summary>
		/// A key here marks a builder whose creation was started, which blocks a second start; the
		/// value may be null when the builder returned no operation.
		/// </summary>
		private Dictionary<IVehicleActorBuilder, IAsyncOperation> _creationOperationsByBuilder;
		private Dictionary<IAsyncOperation, IVehicleActorBuildRequest> _buildRequestsPerCreationOperation;
		private List<VehicleActor> _builtActors;
		private List<VehicleActor> _availableDeactivatedActors;

		private IVehicleActorReusabilityPolicy _defaultActorReusabilityPolicy;
		private Action<IVehicleActorBuilder> _vehicleInstanceCreatedEvent;

		/// <summary>
		/// Request lists are deleted before builders, and running creation operations are aborted.
		/// Built and pooled actors are only unlisted, not destroyed.
		/// </summary>
		public override void Delete()
		{
			_vehicleInstanceCreatedEvent = null;

			if (_preloadingBuildRequests != null)
			{
				foreach (IVehicleActorBuildRequest buildRequest in _preloadingBuildRequests)
				{
					buildRequest.Delete();
				}

				_preloadingBuildRequests.Clear();
				_preloadingBuildRequests = null;
			}

			if (_buildersByPreloadingBuildRequest != null)
			{
				foreach (KeyValuePair<IVehicleActorBuildRequest, IVehicleActorBuilder> builderByBuildRequest in _buildersByPreloadingBuildRequest)
				{
					builderByBuildRequest.Value.Delete();
				}

				_buildersByPreloadingBuildRequest.Clear();
				_buildersByPreloadingBuildRequest = null;
			}

			if (_pendingBuildRequests != null)
			{
				foreach (IVehicleActorBuildRequest buildRequest in _pendingBuildRequests)
				{
					buildRequest.Delete();
				}

				_pendingBuildRequests.Clear();
				_pendingBuildRequests = null;
			}

			if (_ongoingBuildRequest != null)
			{
				foreach (IVehicleActorBuildRequest buildRequest in _ongoingBuildRequest)
				{
					buildRequest.Delete();
				}

				_ongoingBuildRequest.Clear();
				_ongoingBuildRequest = null;
			}

			if (_builders != null)
			{
				foreach (IVehicleActorBuilder builder in _builders)
				{
					builder.Delete();
				}

				_builders.Clear();
				_builders = null;
			}

			if (_buildersByOngoingBuildRequest != null)
			{
				_buildersByOngoingBuildRequest.Clear();
				_buildersByOngoingBuildRequest = null;
			}

			// Aborting keeps an operation from finishing into OnActorCreated after the collections
			// below are gone.
			if (_creationOperationsByBuilder != null)
			{
				foreach (KeyValuePair<IVehicleActorBuilder, IAsyncOperation> creationOperationByBuilder in _creationOperationsByBuilder)
				{
					creationOperationByBuilder.Value.Abort();
				}

				_creationOperationsByBuilder.Clear();
				_creationOperationsByBuilder = null;
			}

			if (_buildRequestsPerCreationOperation != null)
			{
				_buildRequestsPerCreationOperation.Clear();
				_buildRequestsPerCreationOperation = null;
			}

			if (_builtActors != null)
			{
				_builtActors.Clear();
				_builtActors = null;
			}

			if (_availableDeactivatedActors != null)
			{
				_availableDeactivatedActors.Clear();
				_availableDeactivatedActors = null;
			}

			_defaultActorReusabilityPolicy = null;
		}

		/// <summary>
		/// Repeated calls are ignored through the flag. The preloading collections and the pool are
		/// not created here; they appear lazily when first used.
		/// </summary>
		public override void Initialize(int requestsInitialCapacity = 16)
		{
			if (_isInitialized)
			{
				return;
			}

			_pendingBuildRequests = new List<IVehicleActorBuildRequest>(requestsInitialCapacity);
			_ongoingBuildRequest = new List<IVehicleActorBuildRequest>(requestsInitialCapacity);
			_builders = new List<IVehicleActorBuilder>(requestsInitialCapacity);
			_buildersByOngoingBuildRequest = new Dictionary<IVehicleActorBuildRequest, IVehicleActorBuilder>(requestsInitialCapacity);
			_creationOperationsByBuilder = new Dictionary<IVehicleActorBuilder, IAsyncOperation>(requestsInitialCapacity);
			_buildRequestsPerCreationOperation = new Dictionary<IAsyncOperation, IVehicleActorBuildRequest>(requestsInitialCapacity);
			_builtActors = new List<VehicleActor>(requestsInitialCapacity);

			// Default policy for CreateBuildRequest; it stays null until this line runs.
			_defaultActorReusabilityPolicy = new VehicleActorReusabilityPolicy();

			_isInitialized = true;
		}

		/// <summary>
		/// Needs Initialize to have run. A request is refused if the same object or another request
		/// with the same Id is already pending; only the pending list is checked.
		/// </summary>
		public override bool TryAddBuildRequest(IVehicleActorBuildRequest buildRequest)
		{
			if (buildRequest == null)
			{
				return false;
			}

			if (!_pendingBuildRequests.Contains(buildRequest))
			{
				var buildRequestId = buildRequest.Id;
				bool alreadyAdded = false;
				// Catches a different object with an equal Id. For example, with A (Id 3) pending,
				// adding B (Id 3) returns false.
				foreach (IVehicleActorBuildRequest addedRequest in _pendingBuildRequests)
				{
					if (addedRequest.Id == buildRequestId)
					{
						alreadyAdded = true;
						break;
					}
				}

				if (!alreadyAdded)
				{
					_pendingBuildRequests.Add(buildRequest);
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// The request is only created and initialized here, not queued. Pass it to
		/// TryAddBuildRequest or TryAddPreloadingBuildRequest for the factory to track it.
		/// </summary>
		public override T CreateBuildRequest<T>(IVehicleActorBuildParameters buildParameters, IVehicleActorReusabilityPolicy reusabilityPolicy = null)
		{
			T request = new T();

			if (reusabilityPolicy == null)
			{
				reusabilityPolicy = _defaultActorReusabilityPolicy;
			}

			request.Initialize(buildParameters, GetFreeBuildRequestId(), reusabilityPolicy);
			return request;
		}

		/// <summary>
		/// Same dedup rule as TryAddBuildRequest, by reference and then by Id, but applied to the
		/// lazily created preloading list.
		/// </summary>
		public override bool TryAddPreloadingBuildRequest(IVehicleActorBuildRequest buildRequest)
		{
			if (_preloadingBuildRequests == null)
			{
				_preloadingBuildRequests = new List<IVehicleActorBuildRequest>();
			}

			if (!_preloadingBuildRequests.Contains(buildRequest))
			{
				var buildRequestId = buildRequest.Id;
				bool alreadyAdded = false;
				foreach (IVehicleActorBuildRequest addedRequest in _preloadingBuildRequests)
				{
					if (addedRequest.Id == buildRequestId)
					{
						alreadyAdded = true;
						break;
					}
				}

				if (!alreadyAdded)
				{
					_preloadingBuildRequests.Add(buildRequest);
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// A pending request is promoted to a builder first; otherwise an already existing builder
		/// is reused. An unknown id does nothing. No creation operation is started.
		/// </summary>
		public override void PreloadRequestedForBuildActorResources(int buildRequestId)
		{
			IVehicleActorBuildRequest buildRequest;
			IVehicleActorBuilder builder = null;

			if (TryRemovePendingBuildRequest(buildRequestId, out buildRequest))
			{
				builder = GetOrCreateVehicleActorBuilder(buildRequest);
			}
			else
			{
				TryGetVehicleActorBuilder(buildRequestId, out builder);
			}

			if (builder != null)
			{
				builder.PreloadResources();
			}
		}

		/// <summary>
		/// Promotes all pending requests first, then preloads every registered builder, including
		/// ones preloaded earlier or already creating.
		/// </summary>
		public override void PreloadAllRequestedForBuildActorsResources()
		{
			CreateAllBuildersFromPendingRequests();

			int buildersCount = _builders.Count;
			for (int i = 0; i < buildersCount; i++)
			{
				_builders[i].PreloadResources();
			}
		}

		/// <summary>
		/// Looks only in the preloading-only track. The builder is created on first use and reused
		/// on later calls for the same request.
		/// </summary>
		public override void PreloadNotBuildableActorResources(int buildRequestId)
		{
			if (TryGetPreloadingBuildRequest(buildRequestId, out IVehicleActorBuildRequest buildRequest))
			{
				if (!TryGetPreloadingActorBuilder(buildRequest, out IVehicleActorBuilder builder))
				{
					builder = CreateBuilderForPreloadingBuildRequest(buildRequest);
				}
				builder.PreloadResources();
			}
		}

		public override void PreloadAllNotBuildableActorResources()
		{
			if (_preloadingBuildRequests == null)
			{
				return;
			}

			foreach (IVehicleActorBuildRequest buildRequest in _preloadingBuildRequests)
			{
				PreloadNotBuildableActorResources(buildRequest.Id);
			}
		}

		/// <summary>
		/// Only VehicleActorBuildRequest entries can match, compared through Equals on their
		/// VehicleSaveData.
		/// </summary>
		public bool HasPreloadingOnlyBuildRequestForSaveData(VehicleSaveData vehicleSaveData)
		{
			if (_preloadingBuildRequests != null)
			{
				foreach (IVehicleActorBuildRequest buildRequest in _preloadingBuildRequests)
				{
					if (buildRequest is VehicleActorBuildRequest concreteBuildRequest && (concreteBuildRequest.BuildParameters as VehicleActorBuildParameters).VehicleSaveData.Equals(vehicleSaveData))
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Operations started here are mapped to their requests and handled by OnActorCreated, so
		/// their actors are added to the built list.
		/// </summary>
		public override IAsyncOperation CreateAllRequestedForBuildActorsAsyncOperation()
		{
			// Pending requests are promoted first so they are included. Builders already started
			// are skipped, so a second call starts nothing twice and its group holds only newly
			// started operations.
			CreateAllBuildersFromPendingRequests();

			ParallelAsyncOperations operations = new ParallelAsyncOperations();
			int actorsCount = _builders.Count;
			for (int i = 0; i < actorsCount; i++)
			{
				IVehicleActorBuilder builder = _builders[i];
				if (!_creationOperationsByBuilder.ContainsKey(builder))
				{
					var operation = builder.CreateInstanceAsyncOperation();
					_creationOperationsByBuilder.Add(builder, operation);
					// A builder that failed returns no operation; there is nothing to map or handle.
					if (operation != null)
					{
						_buildRequestsPerCreationOperation.Add(operation, builder.BuildRequest);
						operation.Done += OnActorCreated;
					}
					((IAsyncOperationGroup)operations).AddOperation(operation);
				}
			}

			return operations;
		}

		/// <summary>
		/// Three cases. A pending request is promoted and started. A request that has a builder but
		/// was never started is started. A request that was already started, or an unknown id,
		/// returns null.
		/// </summary>
		public override IAsyncOperation CreateActorAsyncOperation(int buildRequestId)
		{
			IVehicleActorBuildRequest buildRequest;
			IVehicleActorBuilder builder;

			if (TryRemovePendingBuildRequest(buildRequestId, out buildRequest))
			{
				builder = GetOrCreateVehicleActorBuilder(buildRequest);
			}
			else if (TryGetVehicleActorBuilder(buildRequestId, out builder))
			{
				if (!_creationOperationsByBuilder.ContainsKey(builder))
				{
					buildRequest = GetOngoingBuildRequest(buildRequestId);
				}
				else
				{
					return null;
				}
			}
			else
			{
				return null;
			}

			// Covers the first branch, where GetOrCreateVehicleActorBuilder can return an existing
			// builder that was already started.
			if (_creationOperationsByBuilder.ContainsKey(builder))
			{
				return null;
			}

			var creationOperation = builder.CreateInstanceAsyncOperation();
			_creationOperationsByBuilder.Add(builder, creationOperation);
			// This mapping is how OnActorCreated finds the request again to clear its bookkeeping.
			_buildRequestsPerCreationOperation.Add(creationOperation, buildRequest);

			creationOperation.Done += OnActorCreated;

			return creationOperation;
		}

		/// <summary>
		/// Pending is searched before ongoing. Requests already completed by OnActorCreated, and
		/// preloading-only requests, return null.
		/// </summary>
		public override IVehicleActorBuildRequest GetBuildRequest(int buildRequestId)
		{
			IVehicleActorBuildRequest buildRequest = GetPendingBuildRequest(buildRequestId);

			if (buildRequest == null)
			{
				buildRequest = GetOngoingBuildRequest(buildRequestId);
			}

			return buildRequest;
		}

		/// <summary>
		/// Linear search by ActorId. Deactivated actors remain in the built list, so they are found
		/// here too.
		/// </summary>
		public override IVehicleActor GetVehicleActor(int actorId)
		{
			if (_builtActors != null)
			{
				int actorsCount = _builtActors.Count;

				for (int i = 0; i < actorsCount; i++)
				{
					if (_builtActors[i].ActorId == actorId)
					{
						return _builtActors[i];
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Indexes follow the order in which OnActorCreated added actors.
		/// </summary>
		public override IVehicleActor GetVehicleActorByIndex(int actorIndex)
		{
			return _builtActors != null && actorIndex < _builtActors.Count ? _builtActors[actorIndex] : null;
		}

		/// <summary>
		/// The actor is pooled but stays in the built list. Deactivate is called after it is
		/// pooled.
		/// </summary>
		public override void DeactivateVehicleActor(IVehicleActor actor)
		{
			VehicleActor vehicleActor = actor as VehicleActor;
			if (vehicleActor == null)
			{
				Logger.LogError(GetType().Name, "This factory only handles VehicleActor instances");
				return;
			}

			if (_availableDeactivatedActors == null)
			{
				_availableDeactivatedActors = new List<VehicleActor>();
			}
			
			_availableDeactivatedActors.Add(vehicleActor);
			vehicleActor.Deactivate();
		}

		public override IVehicleActor GetAvailableVehicleActorByIndex(int actorIndex)
		{
			return _availableDeactivatedActors != null && actorIndex < _availableDeactivatedActors.Count ? _availableDeactivatedActors[actorIndex] : null;
		}

		/// <summary>
		/// Claiming a pooled actor only removes it from the pool; it is not reactivated here.
		/// Returns false when the actor was not pooled.
		/// </summary>
		public override bool UseAvailableDeactivatedVehicleActor(IVehicleActor actor)
		{
			if (_availableDeactivatedActors == null)
			{
				return false;
			}

			VehicleActor vehicleActor = actor as VehicleActor;
			if (vehicleActor == null)
			{
				return false;
			}

			if (!_availableDeactivatedActors.Remove(vehicleActor))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Removes only the first request whose Id matches.
		/// </summary>
		private bool TryRemovePendingBuildRequest(int buildRequestId, out IVehicleActorBuildRequest buildRequest)
		{
			buildRequest = null;
			int buildRequestIndex = -1;

			int reqsCount = _pendingBuildRequests.Count;
			for (int i = 0; i < reqsCount; i++)
			{
				if (_pendingBuildRequests[i].Id == buildRequestId)
				{
					buildRequest = _pendingBuildRequests[i];
					buildRequestIndex = i;
					break;
				}
			}

			if (buildRequestIndex >= 0)
			{
				_pendingBuildRequests.RemoveAt(buildRequestIndex);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Post-increment returns the current value, then advances the shared counter.
		/// </summary>
		protected override int GetFreeBuildRequestId()
		{
			return _lastBuildRequestId++;
		}

		/// <summary>
		/// The count is cached, which is sound because GetOrCreateVehicleActorBuilder does not
		/// touch the pending list; clearing afterwards completes the move to ongoing.
		/// </summary>
		private void CreateAllBuildersFromPendingRequests()
		{
			int requestsCount = _pendingBuildRequests.Count;
			for (int i = 0; i < requestsCount; i++)
			{
				GetOrCreateVehicleActorBuilder(_pendingBuildRequests[i]);
			}

			_pendingBuildRequests.Clear();
		}

		/// <summary>
		/// Keyed by the request object, not its Id. The three collections filled here must stay in
		/// step; OnActorCreated removes the request and builder from all three together.
		/// </summary>
		private IVehicleActorBuilder GetOrCreateVehicleActorBuilder(IVehicleActorBuildRequest buildRequest)
		{
			IVehicleActorBuilder builder;
			if (!_buildersByOngoingBuildRequest.TryGetValue(buildRequest, out builder))
			{
				builder = buildRequest.CreateVehicleActorBuilder(this);
				_ongoingBuildRequest.Add(buildRequest);
				_builders.Add(builder);
				_buildersByOngoingBuildRequest.Add(buildRequest, builder);
				return builder;
			}

			return builder;
		}

		private IVehicleActorBuildRequest GetPendingBuildRequest(int buildRequestId)
		{
			if (_pendingBuildRequests != null)
			{
				foreach (IVehicleActorBuildRequest buildRequest in _pendingBuildRequests)
				{
					if (buildRequest.Id == buildRequestId)
					{
						return buildRequest;
					}
				}
			}

			return null;
		}

		private IVehicleActorBuildRequest GetOngoingBuildRequest(int buildRequestId)
		{
			if (_ongoingBuildRequest != null)
			{
				foreach (IVehicleActorBuildRequest buildRequest in _ongoingBuildRequest)
				{
					if (buildRequest.Id == buildRequestId)
					{
						return buildRequest;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Two lookups: Id to request through the ongoing list, then request to builder through the
		/// map.
		/// </summary>
		private bool TryGetVehicleActorBuilder(int buildRequestId, out IVehicleActorBuilder builder)
		{
			var buildRequest = GetOngoingBuildRequest(buildRequestId);
			if (buildRequest != null)
			{
				return _buildersByOngoingBuildRequest.TryGetValue(buildRequest, out builder);
			}

			builder = null;
			return false;
		}

		/// <summary>
		/// Dropping the operation entry also clears the started mark for this builder.
		/// </summary>
		private void RemoveVehicleActorBuilder(IVehicleActorBuilder builder)
		{
			_builders.Remove(builder);
			_creationOperationsByBuilder.Remove(builder);
		}

		private void RemoveOngoingBuildRequest(IVehicleActorBuildRequest buildRequest)
		{
			_buildersByOngoingBuildRequest?.Remove(buildRequest);
			_ongoingBuildRequest?.Remove(buildRequest);
		}

		/// <summary>
		/// Unsubscribes first so each operation is handled once. The builder is only unregistered,
		/// not deleted. The actor is then listed and watched for destruction, and the operation
		/// mapping is dropped last.
		/// </summary>
		private void OnActorCreated(IAsyncOperation creationOperation)
		{
			creationOperation.Done -= OnActorCreated;

			IVehicleActorBuildRequest buildRequest;
			if (_buildRequestsPerCreationOperation.TryGetValue(creationOperation, out buildRequest))
			{
				if (_buildersByOngoingBuildRequest != null)
				{
					IVehicleActorBuilder builder;
					if (_buildersByOngoingBuildRequest.TryGetValue(buildRequest, out builder))
					{
						RemoveVehicleActorBuilder(builder);
					}
				}

				RemoveOngoingBuildRequest(buildRequest);
			}

			// Expects every creation operation to be a VehicleActorCreationAsyncOperation.
			var vehicleActor = (creationOperation as VehicleActorCreationAsyncOperation).VehicleActor;
			_builtActors.Add(vehicleActor);
			vehicleActor.DestructionRequested += OnActorDestructionRequested;

			_buildRequestsPerCreationOperation.Remove(creationOperation);
		}

		/// <summary>
		/// Does nothing after Delete. Unsubscribing makes this run once per actor, and the actor
		/// then leaves the built list.
		/// </summary>
		private void OnActorDestructionRequested(IVehicleActor actor)
		{
			if (_builtActors == null)
			{
				return;
			}

			actor.DestructionRequested -= OnActorDestructionRequested;

			VehicleActor vehicleActor = actor as VehicleActor;
			if (vehicleActor == null)
			{
				Logger.LogError(GetType().Name, "The destroyed vehicle actor is not of type VehicleActor");
				return;
			}

			if (!_builtActors.Remove(vehicleActor))
			{
				Logger.LogError(GetType().Name, "Unable to remove the actor " + vehicleActor.name);
			}
		}

		private bool TryGetPreloadingBuildRequest(int buildRequestId, out IVehicleActorBuildRequest buildRequest)
		{
			if (_preloadingBuildRequests == null)
			{
				buildRequest = null;
				return false;
			}

			foreach (IVehicleActorBuildRequest vehicleActorBuildRequest in _preloadingBuildRequests)
			{
				if (vehicleActorBuildRequest.Id == buildRequestId)
				{
					buildRequest = vehicleActorBuildRequest;
					return true;
				}
			}

			buildRequest = null;
			return false;
		}

		private bool TryGetPreloadingActorBuilder(IVehicleActorBuildRequest buildRequest, out IVehicleActorBuilder builder)
		{
			if (_buildersByPreloadingBuildRequest == null)
			{
				builder = null;
				return false;
			}

			return _buildersByPreloadingBuildRequest.TryGetValue(buildRequest, out builder);
		}

		/// <summary>
		/// Linear search over the dictionary keys by Id, unlike the overload above, which looks up
		/// by the request object.
		/// </summary>
		private bool TryGetPreloadingActorBuilder(int buildRequestId, out IVehicleActorBuilder builder)
		{
			if (_buildersByPreloadingBuildRequest == null)
			{
				builder = null;
				return false;
			}

			foreach (KeyValuePair<IVehicleActorBuildRequest, IVehicleActorBuilder> builderByRequest in _buildersByPreloadingBuildRequest)
			{
				if (builderByRequest.Key.Id == buildRequestId)
				{
					builder = builderByRequest.Value;
					return true;
				}
			}

			builder = null;
			return false;
		}

		/// <summary>
		/// Dictionary.Add throws on a duplicate request, so callers check
		/// TryGetPreloadingActorBuilder first.
		/// </summary>
		private IVehicleActorBuilder CreateBuilderForPreloadingBuildRequest(IVehicleActorBuildRequest buildRequest)
		{
			var builder = buildRequest.CreateVehicleActorBuilder(this);

			if (_buildersByPreloadingBuildRequest == null)
			{
				_buildersByPreloadingBuildRequest = new Dictionary<IVehicleActorBuildRequest, IVehicleActorBuilder>();
			}
			_buildersByPreloadingBuildRequest.Add(buildRequest, builder);

			return builder;
		}

		/// <summary>
		/// Calls to this method are compiled out unless DEBUG_ACTOR_FACTORY is defined where they
		/// are made.
		/// </summary>
		[Conditional("DEBUG_ACTOR_FACTORY")]
		private void LogError(string message)
		{
			Logger.LogError(GetType().Name, message);
		}
	}
}
