using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Vehicle.Save;
using System;
using System.Collections.Generic;

namespace Drasario.GCU3.Actor
{
    /// <summary>
    /// Mass producer of the <see cref="TrafficActor"/> instances.
    /// </summary>
    public class TrafficActorFactory : IActorFactory
    {
        #region Fields
        /// <summary>
        /// Static, so IDs keep growing across every factory instance and are not reset by Delete or
        /// Initialize.
        /// </summary>
        private static int _lastBuildRequestId = 0;

        /// <summary>
        /// Initialize returns early when this is true, so creating the collections happens only
        /// once per instance; Delete does not reset it.
        /// </summary>
        private bool                                                    _isInitialized = false;

        /// <summary>
        /// List of build requests only used to preload resources.
        /// </summary>
        private List<TrafficActorBuilderRequest>                        _preloadingBuildRequests;
        /// <summary>
        /// Created lazily by nobody shown here, so it may stay null; every read checks for null
        /// first.
        /// </summary>
        private Dictionary<TrafficActorBuilderRequest, TrafficActorBuilder>
                                                                        _buildersByPreloadingBuildRequest;


        /// <summary>
        /// List of build requests waiting to be processed.
        /// </summary>
        private List<TrafficActorBuilderRequest>                        _pendingBuildRequests;

        /// <summary>
        /// List of vehicle actor requests for creation that have not already finished the loading and initializing processes.
        /// </summary>
        private List<TrafficActorBuilderRequest>                        _ongoingBuildRequest;

        /// <summary>
        /// List of vehicle actors container and initializer classes.
        /// </summary>
        private List<TrafficActorBuilder>                               _builders;

        /// <summary>
        /// List of vehicle actors requests processing.
        /// </summary>
        private Dictionary<TrafficActorBuilderRequest, TrafficActorBuilder>    
                                                                        _buildersByOngoingBuildRequest;

        /// <summary>
        /// List of builders to their asynchronous vehicle actor creation operation, ongoing.
        /// </summary>
        private Dictionary<TrafficActorBuilder, IAsyncOperation>        _creationOperationsByBuilder;
        /// <summary>
        /// Filled by CreateActorAsyncOperation and CreateAllRequestedForBuildActorsAsyncOperation;
        /// each entry is removed when its operation is done.
        /// </summary>
        private Dictionary<IAsyncOperation, TrafficActorBuilderRequest> _buildRequestsPerCreationOperation;

        /// <summary>
        /// Vehicle actors lists, built, and currently instantiated.
        /// </summary>
        private List<TrafficActor>                                      _builtActors;
        /// <summary>
        /// Created lazily on the first deactivation, so it stays null until then.
        /// </summary>
        private List<TrafficActor>                                      _availableDeactivatedActors;

        /// <summary>
        /// Actor default re-usability policy.
        ///     Potentially still <c>null</c>.
        /// </summary>
        private IVehicleActorReusabilityPolicy                          _defaultActorReusabilityPolicy;
        #endregion

        #region Properties
        /// <summary>
        /// Number of <see cref="VehicleActor"/> actors instantiated and operational.
        /// </summary>
        public int TrafficActorsCount => _builtActors == null ? 0 : _builtActors.Count;
        /// <summary>
        /// Counts deactivated actors waiting for reuse; 0 when none was ever deactivated.
        /// </summary>
        public int AvailableDeactivatedTrafficActorsCount => _availableDeactivatedActors == null ? 0 : _availableDeactivatedActors.Count;

        /// <summary>
        /// Default reusability policy for the build requests and therefore actor instantions from here.
        /// </summary>
        public IVehicleActorReusabilityPolicy DefaultActorReusabilityPolicy { get { return _defaultActorReusabilityPolicy; } set { _defaultActorReusabilityPolicy = value; } }
        #endregion

        #region Events
        /// <summary>
        /// Subscription to the traffic actor instance creation notifications.
        /// </summary>
        public event Action<TrafficActorBuilder> TrafficActorInstanceCreatedEvent
        {
            // Removing before adding keeps one subscription per handler: adding the same handler
            // twice still invokes it only once.
            add
            {
                _trafficActorInstanceCreatedEvent -= value;
                _trafficActorInstanceCreatedEvent += value;
            }
            remove
            {
                _trafficActorInstanceCreatedEvent -= value;
            }
        }

        /// <summary>
        /// Traffic actor instance creation handlers.
        /// </summary>
        private Action<TrafficActorBuilder> _trafficActorInstanceCreatedEvent;
        #endregion

        #region Public methods - Inherited
        /// <summary>
        /// Clean-up this factory, also clean-up all its builders.
        /// </summary>
        public override void Delete()
        {
            // Dropping all handlers first means no creation notification can reach subscribers
            // while the collections are torn down.
            _trafficActorInstanceCreatedEvent = null;

            if (_preloadingBuildRequests != null)
            {
                foreach (TrafficActorBuilderRequest buildRequest in _preloadingBuildRequests)
                {
                    buildRequest.Delete();
                }

                _preloadingBuildRequests.Clear();
                _preloadingBuildRequests = null;
            }

            if (_buildersByPreloadingBuildRequest != null)
            {
                // Only the builders are deleted here; their keys were already deleted with the
                // preloading requests above.
                foreach (var buildRequestBuilderPair in _buildersByPreloadingBuildRequest)
                {
                    // The build requests were cleaned up earlier
                    buildRequestBuilderPair.Value.Delete();
                }

                _buildersByPreloadingBuildRequest.Clear();
                _buildersByPreloadingBuildRequest = null;
            }

            if (_pendingBuildRequests != null)
            {
                for (int i = 0; i < _pendingBuildRequests.Count; ++i)
                {
                    _pendingBuildRequests[i].Delete();
                }

                _pendingBuildRequests.Clear();
                _pendingBuildRequests = null;
            }
            if (_ongoingBuildRequest != null)
            {
                for (int i = 0; i < _ongoingBuildRequest.Count; ++i)
                {
                    _ongoingBuildRequest[i].Delete();
                }

                _ongoingBuildRequest.Clear();
                _ongoingBuildRequest = null;
            }
            if (_builders != null)
            {
                for (int i = 0; i < _builders.Count; ++i)
                {
                    _builders[i].Delete();
                }

                _builders.Clear();
                _builders = null;
            }
            if (_buildersByOngoingBuildRequest != null)
            {
                // Only cleared: its builders and requests were deleted through _builders and
                // _ongoingBuildRequest just above.
                _buildersByOngoingBuildRequest.Clear();
                _buildersByOngoingBuildRequest = null;
            }
            if (_creationOperationsByBuilder != null)
            {
                foreach (var entry in _creationOperationsByBuilder)
                {
                    // Running creation operations are aborted so no completion lands in a factory
                    // whose collections are now null.
                    entry.Value.Abort();
                }
                _creationOperationsByBuilder.Clear();
                _creationOperationsByBuilder = null;
            }
            if (_buildRequestsPerCreationOperation != null)
            {
                _buildRequestsPerCreationOperation.Clear();
                _buildRequestsPerCreationOperation = null;
            }
            // Built actors are only forgotten, not deleted; their DestructionRequested
            // subscription to this factory stays in place.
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
        #endregion

        #region Public methods
        /// <summary>
        /// The capacity only pre-sizes the collections; they still grow past it.
        /// </summary>
        public void Initialize(int requestsInitialCapacity = 16)
        {
            if (_isInitialized)
            {
                return;
            }

            // Most public methods use these collections without a null check, so Initialize must
            // run before them.
            _pendingBuildRequests = new List<TrafficActorBuilderRequest>(requestsInitialCapacity);
            _ongoingBuildRequest = new List<TrafficActorBuilderRequest>(requestsInitialCapacity);
            _builders = new List<TrafficActorBuilder>(requestsInitialCapacity);
            _buildersByOngoingBuildRequest = new Dictionary<TrafficActorBuilderRequest, TrafficActorBuilder>(requestsInitialCapacity);
            _creationOperationsByBuilder = new Dictionary<TrafficActorBuilder, IAsyncOperation>(requestsInitialCapacity);
            _buildRequestsPerCreationOperation = new Dictionary<IAsyncOperation, TrafficActorBuilderRequest>(requestsInitialCapacity);
            _builtActors = new List<TrafficActor>(requestsInitialCapacity);

            // Replaces any policy assigned before initialization.
            _defaultActorReusabilityPolicy = new VehicleActorReusabilityPolicy();

            _isInitialized = true;
        }

        /// <summary>
        /// Register a pending build request.
        ///     Requests sharing the ID of an already registered one are not considered.
        /// </summary>
        /// <param name="buildRequest">Build request to register.</param>
        /// <returns>True if the build request was added to the list of pending request, False otherwise</returns>
        public bool TryAddBuildRequest(TrafficActorBuilderRequest buildRequest)
        {
            if (buildRequest == null)
            {
                return false;
            }

            // A request already in the list is rejected as a duplicate and the method returns
            // false.
            if (_pendingBuildRequests.Contains(buildRequest) == false)
            {
                // Check if another build request with the same build request ID already exist.
                //      We could need further implementation to manage these identity conflict but for now
                //      We are transferring the responsibility
                int buildRequestIdToAdd = buildRequest.Id;
                // Requests with equal IDs but different instances are also rejected; only the
                // first one registered is kept.
                bool isUniqueBuildRequest = true;

                foreach (TrafficActorBuilderRequest i_registeredBuildRequest in _pendingBuildRequests)
                {
                    if (i_registeredBuildRequest.Id == buildRequestIdToAdd)
                    {
                        isUniqueBuildRequest = false;
                        break;
                    }
                }

                if (isUniqueBuildRequest)
                {
                    _pendingBuildRequests.Add(buildRequest);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Create a new <see cref="TrafficActorBuilderRequest"/> with the parameter <paramref name="buildParameters"/>. 
        ///     Asynchronous operation must be called for <see cref="VehicleActor"/> to be instantiated.
        /// </summary>
        /// <typeparam name="T"><see cref="TrafficActorBuilderRequest"/> implementation.</typeparam>
        /// <param name="buildParameters"><see cref="TrafficActorBuilderRequest"/> initialization values.</param>
        /// <param name="reusabilityPolicy">
        ///     [Optional] Instantiated <see cref="VehicleActor"/> from the build request will follow this policy.
        /// </param>
        /// <returns>The new <see cref="TrafficActorBuilderRequest"/> instance.</returns>
        public T CreateBuildRequest<T>(TrafficActorBuildParameters buildParameters, IVehicleActorReusabilityPolicy reusabilityPolicy = null) where T : TrafficActorBuilderRequest, new()
        {
            // The new() constraint lets the factory build any request subtype; the request is
            // returned unregistered and must still be passed to TryAddBuildRequest.
            T buildRequest = new T();

            // If no reusability policy defined, try to use the default one.
            if (reusabilityPolicy == null)
            {
                // The default may itself be null before Initialize has run.
                reusabilityPolicy = _defaultActorReusabilityPolicy;
            }

            // Each call consumes a fresh ID, even if the request is never registered.
            buildRequest.Initialize(buildParameters, GetFreeBuildRequestId(), reusabilityPolicy);

            return buildRequest;
        }

        /// <summary>
        /// Register the preloading ONLY build request.
        ///     This build request will not be "built", it will only be used to load resources and initialize the builder
        ///     
        ///     This could be used to initializing VehicleSaveData update and associated vehicle dynamics initialization,...
        /// </summary>
        /// <param name="buildRequest"><see cref="TrafficActorBuilderRequest"/> to register.</param>
        /// <returns>True if successfully registered, false otherwise.</returns>
        public bool TryAddPreloadingBuildRequest(TrafficActorBuilderRequest buildRequest)
        {
            // Created on first use, so preloading requests can be added before Initialize.
            if (_preloadingBuildRequests == null)
            {
                _preloadingBuildRequests = new List<TrafficActorBuilderRequest>();
            }

            // Unlike TryAddBuildRequest there is no null check; a null request throws when its Id
            // is read.
            if (_preloadingBuildRequests.Contains(buildRequest) == false)
            {
                // Check if another build request with the same build request ID already exist.
                //      We could need further implementation to manage these identity conflict but for now
                //      We are transferring the responsibility
                int buildRequestIdToAdd = buildRequest.Id;
                bool isUniqueBuildRequest = true;

                foreach (TrafficActorBuilderRequest i_registeredBuildRequest in _preloadingBuildRequests)
                {
                    if (i_registeredBuildRequest.Id == buildRequestIdToAdd)
                    {
                        isUniqueBuildRequest = false;
                        break;
                    }
                }

                if (isUniqueBuildRequest)
                {
                    _preloadingBuildRequests.Add(buildRequest);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Attempt to preload all resources to build a <see cref="VehicleActor"/> from the <see cref="TrafficActorBuilderRequest"/>,
        ///     identified by the ID parameter <paramref name="buildRequestId"/>.
        ///     Support only not ongoing build requests yet.
        ///     
        /// WARNING: Expect the build request already be added to the pending build request lists.
        /// 
        /// We remove the build request from the pending list to the ongoing.
        /// We create its builder
        /// </summary>
        public void PreloadRequestedForBuildActorResources(int buildRequestId)
        {
            TrafficActorBuilderRequest buildRequest;
            TrafficActorBuilder builder = null;
            // Moves a pending request to ongoing and creates its builder; an already ongoing
            // request reuses its builder instead.
            if (TryRemovePendingBuildRequest(buildRequestId, out buildRequest))
            {
                builder = GetOrCreateVehicleActorBuilder(buildRequest);
            }
            else if (TryGetVehicleActorBuilder(buildRequestId, out builder))
            {
                // No need to check if it is already in _buildersByOngoingBuildRequest, TryGetVehicleActorBuilder has done the work
            }

            // An ID that is neither pending nor ongoing does nothing.
            if (builder != null)
            {
                builder.PreloadResources();
            }
        }

        /// <summary>
        /// Request to create all not already created pending build request. 
        /// </summary>
        public void PreloadAllRequestedForBuildActorsResources()
        {
            // Move all pending build requests to ongoing, and create their builders
            CreateAllBuildersFromPendingRequests();

            // Load all builders resources
            int buildersCount = _builders.Count;
            // Preloads every builder, including ones preloaded earlier or already creating an
            // instance.
            for (int i = 0; i < buildersCount; ++i)
            {
                _builders[i].PreloadResources();
            }
        }

        /// <summary>
        /// Preload the resources of the preloading only build request identified by <paramref name="buildRequestId"/>.
        /// </summary>
        /// <param name="buildRequestId">ID of the preloading only build request.</param>
        public void PreloadNotBuildableActorResources(int buildRequestId)
        {
            TrafficActorBuilderRequest preloadingBuildRequest;
            if (TryGetPreloadingBuildRequest(buildRequestId, out preloadingBuildRequest))
            {
                TrafficActorBuilder builderToPreload;
                // Reaching the builder requires both lookups: first the request by ID, then its
                // builder by request.
                if (TryGetPreloadingActorBuilder(preloadingBuildRequest, out builderToPreload) == false)
                {
                    // This creation currently returns null, so the null check below skips
                    // preloading when no builder exists yet.
                    builderToPreload = CreateBuilderForPreloadingBuildRequest(preloadingBuildRequest);
                }

                if (builderToPreload != null)
                {
                    builderToPreload.PreloadResources();
                }
            }
        }

        /// <summary>
        /// Preload the resources of all preloading only build requests.
        /// </summary>
        public void PreloadAllNotBuildableActorResources()
        {
            if (_preloadingBuildRequests == null)
            {
                return;
            }

            foreach (TrafficActorBuilderRequest preloadingBuildRequest in _preloadingBuildRequests)
            {
                PreloadNotBuildableActorResources(preloadingBuildRequest.Id);
            }
        }

        /// <summary>
        /// Used to not proceed to double preloading due to saving (and end of race re-entering!).
        /// </summary>
        /// <param name="vehicleSaveData">Vehicle save data to look for.</param>
        /// <returns>True if the factory already as a preloader build request managing this <paramref name="vehicleSaveData"/>.</returns>
        public bool HasPreloadingOnlyBuildRequestForSaveData(VehicleSaveData vehicleSaveData)
        {
            if (_preloadingBuildRequests != null)
            {
                foreach (TrafficActorBuilderRequest buildRequest in _preloadingBuildRequests)
                {
                    // Null entries are skipped; a request with null BuildParameters or
                    // VehicleSaveData still throws here.
                    if (buildRequest != null
                        && buildRequest.BuildParameters.VehicleSaveData.Equals(vehicleSaveData))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Create all not already created pending build request asynchronous operations. 
        /// </summary>
        /// <returns>
        /// The wrapper for all asynchronous vehicle actor creation operation.
        /// </returns>
        public IAsyncOperation CreateAllRequestedForBuildActorsAsyncOperation()
        {
            // Move all pending build requests to ongoing, and create their builders
            CreateAllBuildersFromPendingRequests();

            ParallelAsyncOperations wrapperOperation = new ParallelAsyncOperations();

            // Builders that already have a creation operation are skipped, so calling this twice
            // does not start a second instance.
            List<TrafficActorBuilder> builders = new List<TrafficActorBuilder>(_builders);
            int buildersCount = builders.Count;
            for (int i = 0; i < buildersCount; ++i)
            {
                TrafficActorBuilder builder = builders[i];

                if (_creationOperationsByBuilder.ContainsKey(builder) == false)
                {
                    // OnActorCreated cleans up the builder and request and records the new actor.
                    IAsyncOperation creationOperation = builder.CreateInstanceAsyncOperation();
                    _creationOperationsByBuilder.Add(builder, creationOperation);
                    foreach (var buildRequestBuilderPair in _buildersByOngoingBuildRequest)
                    {
                        if (buildRequestBuilderPair.Value == builder)
                        {
                            _buildRequestsPerCreationOperation.Add(creationOperation, buildRequestBuilderPair.Key);
                            break;
                        }
                    }
                    wrapperOperation.AddOperation(creationOperation);
                    creationOperation.Done += OnActorCreated;
                }
            }

            return wrapperOperation;
        }

        /// <summary>
        /// Create the asynchronous operation creating a vehicle actor from the <see cref="TrafficActorBuilderRequest"/>,
        ///     identified by the ID parameter <paramref name="buildRequestId"/>.
        ///     Support only not ongoing build requests yet.
        /// </summary>
        /// <param name="buildRequestId">ID of the <see cref="TrafficActorBuilderRequest"/> to use for this creation.</param>
        /// <returns>The asynchronous operation creating the target vehicle actor.</returns>
        public IAsyncOperation CreateActorAsyncOperation(int buildRequestId)
        {
            TrafficActorBuilderRequest buildRequest;
            TrafficActorBuilder builder;
            if (TryRemovePendingBuildRequest(buildRequestId, out buildRequest))
            {
                builder = GetOrCreateVehicleActorBuilder(buildRequest);
            }
            else if (TryGetVehicleActorBuilder(buildRequestId, out builder))
            {
                // No need to check if it is already in _buildersByOngoingBuildRequest, TryGetVehicleActorBuilder has done the work
                if (_creationOperationsByBuilder.ContainsKey(builder))
                {
                    // A creation already running for this request returns null rather than a
                    // second operation.
                    return null;
                }
                buildRequest = GetOngoingBuildRequest(buildRequestId);
            }
            else
            {
                return null;
            }
            
            // Reached only through the pending branch; a request just moved from pending can still
            // map to a builder that already has an operation.
            if (_creationOperationsByBuilder.ContainsKey(builder))
            {
                // That should not occur
                return null;
            }

            IAsyncOperation creationOperation = builder.CreateInstanceAsyncOperation();
            _creationOperationsByBuilder.Add(builder, creationOperation);
            _buildRequestsPerCreationOperation.Add(creationOperation, buildRequest);

            // OnActorCreated removes the builder and request bookkeeping and records the new
            // actor.
            creationOperation.Done += OnActorCreated;

            return creationOperation;
        }

        /// <summary>
        /// Return the <see cref="TrafficActorBuilderRequest"/> identified by the ID parameter <paramref name="buildRequestId"/>,
        ///     if it is either pending or ongoing and null if not.
        /// </summary>
        /// <param name="buildRequestId">ID of the <see cref="TrafficActorBuilderRequest"/> to retrieve.</param>
        /// <returns>
        /// The <see cref="TrafficActorBuilderRequest"/> identified by the ID parameter <paramref name="buildRequestId"/>,
        /// if it is either pending or ongoing; The first one having the ID if built actor,
        /// and null if either not registered, built or deleted.
        /// </returns>
        public TrafficActorBuilderRequest GetBuildRequest(int buildRequestId)
        {
            // Pending requests are searched first, so an ID present in both lists resolves to the
            // pending one.
            TrafficActorBuilderRequest buildRequest = GetPendingBuildRequest(buildRequestId);

            if (buildRequest == null)
            {
                buildRequest = GetOngoingBuildRequest(buildRequestId);
            }

            return buildRequest;
        }

        /// <summary>
        /// Obtain the <see cref="TrafficActor"/> instances by ID from those instantiated.
        /// </summary>
        /// <param name="actorId">Actor ID to find.</param>
        /// <returns>
        ///     The <see cref="TrafficActor"/> instance with ID <paramref name="actorId"/>,
        ///     null if not registered or no actor were built yet.
        /// </returns>
        public TrafficActor GetVehicleActor(int actorId)
        {
            if (_builtActors == null)
            {
                return null;
            }

            int actorsCount = _builtActors.Count;
            for (int i = 0; i < actorsCount; ++i)
            {
                if (_builtActors[i].ActorId == actorId)
                {
                    return _builtActors[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Obtain the <see cref="TrafficActor"/> instances by index from those instantiated.
        /// </summary>
        /// <param name="actorIndex">Actor index to find.</param>
        /// <returns>The <see cref="TrafficActor"/> instance with index <paramref name="actorIndex"/>, null if not registered or no actor were built yet.</returns>
        public TrafficActor GetTrafficActorByIndex(int actorIndex)
        {
            // A negative index is not checked and throws.
            if (_builtActors != null && actorIndex < _builtActors.Count)
            {
                return _builtActors[actorIndex];
            }
            return null;
        }

        public void DeactivateTrafficActor(TrafficActor actor)
        {
            // The parameter is already a TrafficActor, so this cast fails only for null.
            var vehicleActor = actor as TrafficActor;

            if (vehicleActor == null)
            {
                Logger.LogError(GetType().Name, "This factory only handles VehicleActor instances");
                return;
            }

            if (_availableDeactivatedActors == null)
            {
                _availableDeactivatedActors = new List<TrafficActor>();
            }

            // The same actor can be added more than once; nothing checks for duplicates.
            _availableDeactivatedActors.Add(vehicleActor);

            vehicleActor.Deactivate();
        }

        public TrafficActor GetAvailableVehicleActorByIndex(int actorIndex)
        {
            // As with built actors, a negative index throws.
            if (_availableDeactivatedActors != null && actorIndex < _availableDeactivatedActors.Count)
            {
                return _availableDeactivatedActors[actorIndex];
            }
            return null;
        }

        /// <summary>
        /// Returns true only if the actor was in the deactivated list; it is removed but not
        /// reactivated here.
        /// </summary>
        public bool UseAvailableDeactivatedVehicleActor(TrafficActor actor)
        {
            if (_availableDeactivatedActors == null)
            {
                return false;
            }

            var vehicleActor = actor as TrafficActor;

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
        #endregion

        #region Private methods

        /// <summary>
        /// Removes only the first request with this ID; registration already prevents duplicates.
        /// </summary>
        private bool TryRemovePendingBuildRequest(int buildRequestId, out TrafficActorBuilderRequest buildRequest)
        {
            buildRequest = null;
            int entryToRemoveIndex = -1;

            int pendingBuildRequestsCount = _pendingBuildRequests.Count;

            for (int i = 0; i < pendingBuildRequestsCount; ++i)
            {
                if (_pendingBuildRequests[i].Id == buildRequestId)
                {
                    buildRequest = _pendingBuildRequests[i];
                    entryToRemoveIndex = i;
                    break;
                }
            }

            if (entryToRemoveIndex >= 0)
            {
                _pendingBuildRequests.RemoveAt(entryToRemoveIndex);
                return true;
            }

            return false;
        }

        /// <summary>
        /// As <see cref="TrafficActorBuilderRequest"/> ID needed to be unique, it is requested from this static getter.
        /// </summary>
        /// <returns>A new unique build request ID.</returns>
        protected int GetFreeBuildRequestId()
        {
            // Post-increment: the first ID handed out is 0. Not thread-safe, and wraps to negative
            // after int.MaxValue.
            return _lastBuildRequestId++;
        }

        /// <summary>
        /// Create all <see cref="TrafficActorBuilder"/> instances from all pending <see cref="TrafficActorBuilderRequest"/>.
        /// </summary>
        private void CreateAllBuildersFromPendingRequests()
        {
            // Every pending request is moved, then the whole list is cleared at once instead of
            // removing each entry.
            int buildRequestsCount = _pendingBuildRequests.Count;
            for (int i = 0; i < buildRequestsCount; ++i)
            {
                GetOrCreateVehicleActorBuilder(_pendingBuildRequests[i]);
            }
            _pendingBuildRequests.Clear();
        }

        /// <summary>
        /// Create or obtain and already registered <see cref="TrafficActorBuilder" /> from the specified
        /// <see cref="TrafficActorBuilderRequest"/> instance.
        /// For registered <see cref="TrafficActorBuilder" /> container is the only way to take them of the accounts.
        /// </summary>
        /// <param name="buildRequest"><see cref="TrafficActorBuilderRequest"/> to search in the registered requests.</param>
        /// <returns>The registered associated <see cref="TrafficActorBuilder" />, created if not yet exists.</returns>
        private TrafficActorBuilder GetOrCreateVehicleActorBuilder(TrafficActorBuilderRequest buildRequest)
        {
            TrafficActorBuilder builder;
            // Keyed by request instance, so a different instance with the same ID gets its own
            // builder.
            if (_buildersByOngoingBuildRequest.TryGetValue(buildRequest, out builder) == false)
            {
                // The ongoing request, builder list and map are updated together; the removal
                // helpers rely on all three staying in step.
                builder = buildRequest.CreateTrafficActorBuilder(this);

                _ongoingBuildRequest.Add(buildRequest);
                _builders.Add(builder);
                _buildersByOngoingBuildRequest.Add(buildRequest, builder);

                return builder;
            }
            return builder;
        }

        /// <summary>
        /// Obtain the registered <see cref="TrafficActorBuilderRequest"/> identified by the ID parameter <paramref name="buildRequestId"/>.
        ///     Return <c>null</c> if none matching is registered.
        /// </summary>
        /// <param name="buildRequestId">ID of the <see cref="TrafficActorBuilderRequest"/> to retrieve.</param>
        /// <returns>
        ///     The <see cref="TrafficActorBuilderRequest"/> identified by the ID parameter <paramref name="buildRequestId"/>,
        ///     <c>null</c> if none matching is registered.
        /// </returns>
        private TrafficActorBuilderRequest GetPendingBuildRequest(int buildRequestId)
        {
            if (_pendingBuildRequests == null)
            {
                return null;
            }

            foreach (TrafficActorBuilderRequest buildRequest in _pendingBuildRequests)
            {
                if (buildRequest.Id == buildRequestId)
                {
                    return buildRequest;
                }
            }
            return null;
        }

        /// <summary>
        /// Obtain the registered ongoing <see cref="TrafficActorBuilderRequest"/> identified by the ID parameter <paramref name="buildRequestId"/>.
        ///     Return <c>null</c> if none matching is registered.
        /// </summary>
        /// <param name="buildRequestId">ID of the <see cref="TrafficActorBuilderRequest"/> to retrieve.</param>
        /// <returns>
        ///     The <see cref="TrafficActorBuilderRequest"/> identified by the ID parameter <paramref name="buildRequestId"/>,
        ///     <c>null</c> if none matching is registered.
        /// </returns>
        private TrafficActorBuilderRequest GetOngoingBuildRequest(int buildRequestId)
        {
            if (_ongoingBuildRequest == null)
            {
                return null;
            }

            foreach (TrafficActorBuilderRequest buildRequest in _ongoingBuildRequest)
            {
                if (buildRequest.Id == buildRequestId)
                {
                    return buildRequest;
                }
            }
            return null;
        }

        /// <summary>
        /// Obtain the registered <see cref="TrafficActorBuilder"/> associated to the specified ID.
        ///     Return <c>false</c> if no <see cref="TrafficActorBuilder"/> instance could be found.
        /// </summary>
        /// <param name="buildRequestId">Actual build request ID.</param>
        /// <param name="builder">The matching <see cref="TrafficActorBuilder"/>.</param>
        /// <returns>
        ///     True if a matching <see cref="TrafficActorBuilder"/> has been found for the specified ID
        ///     false otherwise.
        /// </returns>
        private bool TryGetVehicleActorBuilder(int buildRequestId, out TrafficActorBuilder builder)
        {
            TrafficActorBuilderRequest buildRequestToHandle = GetOngoingBuildRequest(buildRequestId);

            if (buildRequestToHandle != null)
            {
                // Returns false if the request is ongoing but has no builder mapped.
                return _buildersByOngoingBuildRequest.TryGetValue(buildRequestToHandle, out builder);
            }

            builder = null;
            return false;
        }

        private void RemoveVehicleActorBuilder(TrafficActorBuilder builder)
        {
            _builders.Remove(builder);
            _creationOperationsByBuilder.Remove(builder);
        }

        private void RemoveOngoingBuildRequest(TrafficActorBuilderRequest buildRequest)
        {
            _buildersByOngoingBuildRequest.Remove(buildRequest);
            _ongoingBuildRequest.Remove(buildRequest);
        }

        private void OnActorCreated(IAsyncOperation creationOperation)
        {
            // Unsubscribing first keeps a repeated Done signal from running this cleanup twice.
            creationOperation.Done -= OnActorCreated;

            // If the build request associated to the creation operation is known, make clean from the builders.
            TrafficActorBuilderRequest buildRequestToCheck;
            if (_buildRequestsPerCreationOperation.TryGetValue(creationOperation, out buildRequestToCheck))
            {
                TrafficActorBuilder builder;
                if (_buildersByOngoingBuildRequest.TryGetValue(buildRequestToCheck, out builder))
                {
                    // Removing the builder also drops its creation operation entry, so the same
                    // request could later start a new creation.
                    RemoveVehicleActorBuilder(builder);
                }

                RemoveOngoingBuildRequest(buildRequestToCheck);
            }

            // Assumes every tracked operation is a TrafficActorCreationAsyncOperation; any other
            // type throws on the next line.
            TrafficActorCreationAsyncOperation actorCreationOperation = creationOperation as TrafficActorCreationAsyncOperation;
            TrafficActor newActor = actorCreationOperation.TrafficActor;
            _builtActors.Add(newActor);
            newActor.DestructionRequested += OnActorDestructionRequested;

            _buildRequestsPerCreationOperation.Remove(creationOperation);
        }

        private void OnActorDestructionRequested(TrafficActor actor)
        {
            // After Delete the factory ignores destruction notices and leaves the actor
            // subscribed.
            if (_builtActors == null)
            {
                return;
            }
            actor.DestructionRequested -= OnActorDestructionRequested;

            // The parameter is already a TrafficActor, so this cast fails only for null.
            TrafficActor vehicleActor = actor as TrafficActor;

            if (vehicleActor == null)
            {
                Logger.LogError(GetType().Name, "The destroyed vehicle actor is not of type VehicleActor");
                return;
            }

            // The actor stays in _availableDeactivatedActors if it was deactivated; only the built
            // list is updated.
            if (_builtActors.Remove(vehicleActor) == false)
            {
                Logger.LogError(GetType().Name, "Unable to remove the actor " + actor.name);
            }
        }

        private bool TryGetPreloadingBuildRequest(int buildRequestId, out TrafficActorBuilderRequest buildRequest)
        {
            if (_preloadingBuildRequests == null)
            {
                buildRequest = null;
                return false;
            }

            foreach (TrafficActorBuilderRequest preloadingBuildRequest in _preloadingBuildRequests)
            {
                if (preloadingBuildRequest.Id == buildRequestId)
                {
                    buildRequest = preloadingBuildRequest;
                    return true;
                }
            }

            buildRequest = null;
            return false;
        }

        private bool TryGetPreloadingActorBuilder(TrafficActorBuilderRequest buildRequest, out TrafficActorBuilder builder)
        {
            if (_buildersByPreloadingBuildRequest == null)
            {
                builder = null;
                return false;
            }

            return _buildersByPreloadingBuildRequest.TryGetValue(buildRequest, out builder);
        }

        private bool TryGetPreloadingActorBuilder(int buildRequestId, out TrafficActorBuilder builder)
        {
            if (_buildersByPreloadingBuildRequest == null)
            {
                builder = null;
                return false;
            }

            foreach (var kvPair in _buildersByPreloadingBuildRequest)
            {
                if (kvPair.Key.Id == buildRequestId)
                {
                    builder = kvPair.Value;
                    return true;
                }
            }

            builder = null;
            return false;
        }

        private TrafficActorBuilder CreateBuilderForPreloadingBuildRequest(TrafficActorBuilderRequest buildRequest)
        {
            return null;
        }

        /// <summary>
        /// Calls to this method are compiled out unless the DEBUG_ACTOR_FACTORY symbol is defined.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG_ACTOR_FACTORY")]
        private void LogError(string message)
        {
            Logger.LogError(GetType().Name, message);
        }
        #endregion
    }
}
