/*
 * Keeps one static AI manager that creates AI behaviour entities for vehicle dynamics entities
 * through a factory that a subclass supplies, and tracks them across a race. Each created
 * behaviour id is stored in an ordered native list, in hash maps in both directions with its
 * dynamics entity, and in a buffer on a management entity. Race events passed to RaiseEvent create
 * the behaviours, deactivate them, or invalidate their paths. After the last creation command,
 * callbacks registered with AiBehavioursInitializationSystem fill the behaviour-to-main-entity and
 * opponent-index maps in jobs and then raise InitializationCompleted. Lookups complete the filling
 * handle before reading, and FetchAiBehavioursMainEntitiesJob rebuilds the main-entity map from
 * entity chunks.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.DOTS;
using Drasario.RacingLine.DOTS;
using Drasario.Vehicle.DOTS;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    ///     The Drasario AI Manager that will handle the creation and destruction of AI entities for each dynamics entity in the current race.
    ///     Implement this base abstract <see cref="IAiManager" /> class to handle different AI creation patterns for different races
    ///     on different levels.
    /// </summary>
    public abstract class IAiManager
    {
        // Events the Ai Manager is subscribed to
        public enum EventType
        {
            /// <summary>
            /// TryHandleEvent handles only RaceInit, RaceStopped, RaceRetried and
            /// VehiclesPlacedForRaceStart. The other values fall to its default branch and return
            /// false unless a subclass override handles them. The values have gaps, and RaiseEvent
            /// takes a plain int.
            /// </summary>
            RaceInit = 0,
            RaceStopped = 1,
            RaceRetryIntent = 5,
            RaceRetried = 6,

            VehiclesPlacedForRaceStart = 10,

            RaceBegin = 20,
            RollingStartBegin = 30,
            RollingStartEnd = 31,
        }

        /// <summary>
        /// CreateAiEntities uses this capacity for every container the first time it finds them
        /// uncreated. SetAiContainersCapacity can later grow the containers but never shrinks them.
        /// </summary>
        public const int CONTAINERS_INITIAL_CAPACITY = 20;

        /// <summary>
        /// Holds the first manager constructed. A later constructor logs an error and returns
        /// early, leaving that object without a factory or management entity. Delete clears this
        /// field only when called on the stored instance.
        /// </summary>
        private static IAiManager _instance = null;

        /// <summary>
        ///     Instance Getter
        ///     Take care of only using it AFTER an instance has been created.
        ///     Make sure there is at least one created prior to using it.
        /// </summary>
        public static IAiManager Instance => _instance;

        /// <summary>
        /// Returns null both when no instance exists and when the instance has no factory, because
        /// the World property reads its world from the factory.
        /// </summary>
        public static World InstanceWorld
        {
            get
            {
                if (_instance == null)
                {
                    return null;
                }

                return _instance.World;
            }
        }

        /// <summary>
        /// Returns false for a missing world and also for a world that is still referenced but
        /// already disposed.
        /// </summary>
        public static bool IsInstanceWorldCreated
        {
            get
            {
                if (InstanceWorld == null)
                {
                    return false;
                }

                return InstanceWorld.IsCreated;
            }
        }

        /// <summary>
        /// Sets world to null on failure, so callers can use the out value without checking it
        /// first.
        /// </summary>
        public static bool TryGetCreatedInstanceWorld(out World world)
        {
            world = null;
            if (IsInstanceWorldCreated)
            {
                world = InstanceWorld;
                return true;
            }

            return false;
        }

        /// <summary>
        /// The factory comes from the subclass CreateAiFactory during construction. Its World is
        /// the AI world used by almost every method here, and Delete sets it back to null.
        /// </summary>
        private AiBehaviourFactory _aiBehaviourFactory;
        private AiFsmManagementModule _aiFsmManagementModule;

        /// <summary>
        /// Keeps behaviour ids in creation order. This order decides the wrap-around of
        /// TryGetNextBehaviourId and TryGetPreviousBehaviourId and the indices from
        /// GetAiBehaviourIndex. The list stays uncreated until SetAiContainersCapacity runs.
        /// </summary>
        private NativeList<AiBehaviourId> _aiBehaviourIds;

        // [AiBehaviourId, IAiCreationParameters]
        private Dictionary<AiBehaviourId, IAiCreationParameters> _aiBehaviourIdToCreationParameters;

        // [AiBehaviourId, DynamicsEntity]
        private NativeParallelHashMap<AiBehaviourId, Entity> _aiBehaviourIdToDynamicsEntity;

        /// <summary>
        /// Returns the handle of the map this manager owns, so it becomes invalid once Delete
        /// disposes the map.
        /// </summary>
        public NativeParallelHashMap<AiBehaviourId, Entity> AiBehaviourIdToDynamicsEntity => _aiBehaviourIdToDynamicsEntity;

        // [DynamicsEntity, AIBehaviourId]
        private NativeParallelHashMap<Entity, AiBehaviourId> _dynamicsEntityToAiBehaviourId;

        public NativeParallelHashMap<Entity, AiBehaviourId> DynamicsEntityToAiBehaviourId => _dynamicsEntityToAiBehaviourId;

        // [AiBehaviourId, AiMainEntity]
        private NativeParallelHashMap<AiBehaviourId, Entity> _behaviourIdToAiMainEntity;

        /// <summary>
        /// The filling job writes this map. Main-thread readers should complete
        /// _behaviourIdToAiMainEntityFillingHandle first; job code should depend on the handle from
        /// TryGetAiBehaviourMainEntityHashMap.
        /// </summary>
        public NativeParallelHashMap<AiBehaviourId, Entity> BehaviourIdToAiMainEntity => _behaviourIdToAiMainEntity;

        // [OpponentDataOwnerIndex, OpponentDataOwnerId]
        private NativeParallelHashMap<int, AiOpponentDataOwnerId> _indexToOpponentDataOwnerId;

        /// <summary>
        /// These handles are stored when the initialization callbacks schedule the filling jobs, so
        /// later readers can wait on them.
        /// </summary>
        private JobHandle _behaviourIdToAiMainEntityFillingHandle;
        private JobHandle _indexToOpponentDataOwnerIdFillingHandle;

        /// <summary>
        /// Other code in the assembly can swap this list through
        /// CachedClampedVelocityDataCommandList. Delete disposes whatever list is held here if it
        /// is created.
        /// </summary>
        private NativeList<SetClampedVelocityDataCommand> _cachedClampedVelocityDataCommandList; // Cache used while moving the entities

        /// <summary>
        /// Returns 0 before the containers exist, so the navigation helpers below treat that state
        /// as empty.
        /// </summary>
        public int AiBehavioursCount
        {
            get
            {
                if (!_aiBehaviourIds.IsCreated)
                {
                    return 0;
                }

                return _aiBehaviourIds.Length;
            }
        }

        /// <summary>
        /// Returns null before the factory exists, in the duplicate-instance case, and after
        /// Delete.
        /// </summary>
        public World World
        {
            get
            {
                if (_aiBehaviourFactory == null)
                {
                    return null;
                }

                return _aiBehaviourFactory.World;
            }
        }

        internal NativeList<SetClampedVelocityDataCommand> CachedClampedVelocityDataCommandList { get => _cachedClampedVelocityDataCommandList; set => _cachedClampedVelocityDataCommandList = value; }

        /// <summary>
        /// ActivateAiBehaviourAsync or ActivateAiBehaviour creates this query the first time it is
        /// needed, and later calls reuse it. Delete disposes it only while the world is still
        /// created.
        /// </summary>
        private EntityQuery _opponentsEntityQuery;

        /// <summary>
        /// In the AI world this entity carries the management tag, a disabled elapsed-time
        /// component, and three buffers that mirror the manager's mappings for code running inside
        /// the world.
        /// </summary>
        private Entity _aiManagementEntity = Entity.Null;
        public Entity AiManagementEntity => _aiManagementEntity;

        protected AiBehaviourFactory Factory => _aiBehaviourFactory;
        protected NativeList<AiBehaviourId> AiBehaviourIds => _aiBehaviourIds;
        protected Dictionary<AiBehaviourId, IAiCreationParameters> AiBehaviourIdToCreationParameters => _aiBehaviourIdToCreationParameters;

        /// <summary>
        /// The add accessor removes the handler before adding it, so subscribing the same delegate
        /// twice still gives one call per raise.
        /// </summary>
        private Action<JobHandle> _initializationCompletedEvent;
        public event Action<JobHandle> InitializationCompleted
        {
            add
            {
                _initializationCompletedEvent -= value;
                _initializationCompletedEvent += value;
            }
            remove => _initializationCompletedEvent -= value;
        }

        public IAiManager(World world)
        {
            // Manage Instance
            if (_instance == null)
            {
                _instance = this;
            }
            else
            {
                // Returning here skips the creation of the factory, the management entity and the
                // FSM module, so this object has a null World.
                IDrasarioLogger.LogError<AiLoggerTag.ManagerTag>("There should not be multiple IAI Manager instances");
                return;
            }

            _cachedClampedVelocityDataCommandList = new NativeList<SetClampedVelocityDataCommand>();

            // This abstract call runs before the subclass constructor body. The factory can
            // therefore rely only on the world argument and on subclass field initializers.
            _aiBehaviourFactory = CreateAiFactory(world);

            EntityManager entityManager = world.EntityManager;
            _aiManagementEntity = entityManager.CreateEntity();
            entityManager.AddComponent<AiManagementTag>(_aiManagementEntity);
            entityManager.AddComponent<AiElapsedTimeSinceStartup>(_aiManagementEntity);
            // The elapsed-time component exists from the start but stays disabled until
            // EnableElapsedTimeComponent turns it on and resets it.
            entityManager.SetComponentEnabled<AiElapsedTimeSinceStartup>(_aiManagementEntity, false);
            entityManager.AddBuffer<DynamicsEntityToAiBehaviourId>(_aiManagementEntity);
            entityManager.AddBuffer<AiBehaviourIdToMainEntity>(_aiManagementEntity);
            entityManager.AddBuffer<OpponentDataOwnerIndexToId>(_aiManagementEntity);

            // Created last because it receives this manager, which by this point has its factory
            // and management entity.
            _aiFsmManagementModule = new AiFsmManagementModule(this);
        }

        /// <summary>
        /// Releases resources in a set order. The world-dependent cleanup must come before the
        /// factory is disposed, because World returns null once _aiBehaviourFactory is null, and
        /// the entity and query would then be left behind.
        /// </summary>
        public virtual void Delete()
        {
            if (_aiFsmManagementModule != null)
            {
                _aiFsmManagementModule.Dispose();
                _aiFsmManagementModule = null;
            }

            if (World != null && World.IsCreated)
            {
                // If the world was already disposed, this destroy and the query disposal are
                // skipped.
                World.EntityManager.DestroyEntity(_aiManagementEntity);

                if (_opponentsEntityQuery != default)
                {
                    _opponentsEntityQuery.Dispose();
                }
            }

            _initializationCompletedEvent = null;

            if (_aiBehaviourFactory != null)
            {
                _aiBehaviourFactory.Dispose();
                _aiBehaviourFactory = null;
            }

            if (_aiBehaviourIds.IsCreated)
            {
                _aiBehaviourIds.Dispose();
            }

            if (_aiBehaviourIdToCreationParameters != null)
            {
                foreach (KeyValuePair<AiBehaviourId, IAiCreationParameters> pair in _aiBehaviourIdToCreationParameters)
                {
                    // The manager owns the creation parameters given to CreateAiEntities and
                    // disposes every one of them here.
                    pair.Value.Dispose();
                }

                _aiBehaviourIdToCreationParameters = null;
            }

            if (_aiBehaviourIdToDynamicsEntity.IsCreated)
            {
                _aiBehaviourIdToDynamicsEntity.Dispose();
            }

            if (_dynamicsEntityToAiBehaviourId.IsCreated)
            {
                _dynamicsEntityToAiBehaviourId.Dispose();
            }

            if (_behaviourIdToAiMainEntity.IsCreated)
            {
                _behaviourIdToAiMainEntity.Dispose();
            }

            if (_indexToOpponentDataOwnerId.IsCreated)
            {
                _indexToOpponentDataOwnerId.Dispose();
            }

            // Only the registered instance clears the static field, so deleting a rejected
            // duplicate leaves the real instance in place.
            if (_instance == this)
            {
                _instance = null;
            }

            if (_cachedClampedVelocityDataCommandList.IsCreated)
            {
                _cachedClampedVelocityDataCommandList.Dispose();
            }
        }

        #region Initialization

        /// <summary>
        /// Has no body. Setup happens in the constructor and when the RaceInit event arrives.
        /// </summary>
        public void Initialize()
        {
        }

        /// <summary>
        /// Subclasses build the factory here. Its World sets which world all AI entities live in.
        /// </summary>
        protected abstract AiBehaviourFactory CreateAiFactory(World world);

        #endregion

        #region Event Callback register and handling

        /// <summary>
        /// Ignores the bool from TryHandleEvent, so an event type nobody handles is dropped without
        /// notice.
        /// </summary>
        public void RaiseEvent(int eventType, object data = null)
        {
            TryHandleEvent(eventType, data);
        }

        /// <summary>
        /// Overrides can handle their own event types and call this base for the four shared ones,
        /// using false to see that nothing matched.
        /// </summary>
        protected virtual bool TryHandleEvent(int eventType, object data = null)
        {
            switch (eventType)
            {
                case (int)EventType.RaceInit:
                    OnRaceInitialized(data);
                    break;
                case (int)EventType.RaceStopped:
                    OnRaceStopped(data);
                    break;
                case (int)EventType.RaceRetried:
                    OnRaceRetry(data);
                    break;
                case (int)EventType.VehiclesPlacedForRaceStart:
                    OnVehiclesPlacedForRaceStart(data);
                    break;
                default:
                    return false;
            }

            return true;
        }

        #endregion

        #region Ai Logic Configuration

        /// <summary>
        /// Sets the lateral deviation computation strategy to the provided one
        /// for a given dynamicsEntity
        /// </summary>
        /// <param name="dynamicsEntity">The vehicle dynamics entity.</param>
        /// <param name="lateralDeviationComputationStrategy">The new lateral deviation computation strategy.</param>
        /// <returns>True if the backing AI Behaviour Id has been found</returns>
        public bool SetLateralDeviationComputationStrategy(
            Entity dynamicsEntity,
            LateralDeviationComputationStrategy lateralDeviationComputationStrategy)
        {
            World world = _aiBehaviourFactory.World;
            if (world.IsCreated)
            {
                EntityManager entityManager = world.EntityManager;

                // Returns false both when the AI world is disposed and when the dynamics entity
                // has no behaviour.
                if (_dynamicsEntityToAiBehaviourId.TryGetValue(dynamicsEntity, out AiBehaviourId aiBehaviourId))
                {
                    // Completing the main entity fetching job is needed to be able to access this value.
                    world.EntityManager.CompleteAllTrackedJobs();

                    // Completing the handle right away means the scheduled work has finished when
                    // the method returns true.
                    JobHandle dependency = AiManagerHelpers.ScheduleSetLateralDeviationComputationStrategy(aiBehaviourId, lateralDeviationComputationStrategy, entityManager);
                    dependency.Complete();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the current AvoidOpponents value now but writes the flipped value through a
        /// factory command buffer. The component changes only when that buffer plays back, so
        /// reading it before then still gives the old value.
        /// </summary>
        public bool TryToggleIsAvoidingOpponents(Entity dynamicsEntity)
        {
            World world = _aiBehaviourFactory.World;
            if (world.IsCreated
                && TryGetAiBehaviourMainEntityFromDynamicsEntity(dynamicsEntity, out Entity aiBehaviourEntity))
            {
                EntityManager entityManager = world.EntityManager;

                EntityCommandBuffer utilityEcb = _aiBehaviourFactory.CreateDefaultEntityCommandBuffer();
                AvoidOpponents avoidOpponentsComponent = entityManager.GetComponentData<AvoidOpponents>(aiBehaviourEntity);
                avoidOpponentsComponent.enabled = !avoidOpponentsComponent.enabled;
                utilityEcb.SetComponent(aiBehaviourEntity, avoidOpponentsComponent);

                return true;
            }

            return false;
        }

        #endregion

        #region API

        /// <summary>
        /// For a given dynamics entity, attempts to return the main entity of the attach AI Behaviour container.
        /// </summary>
        /// <returns>True if the AI behaviour main entity is found.</returns>
        public bool TryGetAiBehaviourMainEntityFromDynamicsEntity(Entity dynamicsEntity, out Entity aiBehaviourEntity)
        {
            // The filling job may still be writing _behaviourIdToAiMainEntity, so it is completed
            // before the map is read.
            if (!_behaviourIdToAiMainEntityFillingHandle.IsCompleted)
            {
                _behaviourIdToAiMainEntityFillingHandle.Complete();
            }

            // Looks up in two steps, dynamics entity to behaviour id and then behaviour id to main
            // entity. The second step fails until the fetch job has filled the map after
            // initialization.
            if (_dynamicsEntityToAiBehaviourId.TryGetValue(dynamicsEntity, out AiBehaviourId aiBehaviourId)
                && _behaviourIdToAiMainEntity.TryGetValue(aiBehaviourId, out aiBehaviourEntity))
            {
                return true;
            }

            aiBehaviourEntity = Entity.Null;
            return false;
        }

        public bool TryGetAiBehaviourIdFromDynamicsEntity(Entity dynamicsEntity, out AiBehaviourId aiBehaviourId)
        {
            if (!_behaviourIdToAiMainEntityFillingHandle.IsCompleted)
            {
                _behaviourIdToAiMainEntityFillingHandle.Complete();
            }

            if (_dynamicsEntityToAiBehaviourId.TryGetValue(dynamicsEntity, out aiBehaviourId))
            {
                return true;
            }

            // Writes AiBehaviourId.NULL on failure, which the navigation helpers below treat as
            // "start from the first".
            aiBehaviourId = AiBehaviourId.NULL;
            return false;
        }

        public bool TryGetAiBehaviourMainEntity(AiBehaviourId aiBehaviourId, out Entity aiBehaviourEntity)
        {
            if (!_behaviourIdToAiMainEntityFillingHandle.IsCompleted)
            {
                _behaviourIdToAiMainEntityFillingHandle.Complete();
            }

            // Before the containers exist, the map is not created, so this returns false instead
            // of reading it.
            if (!_behaviourIdToAiMainEntity.IsCreated)
            {
                aiBehaviourEntity = Entity.Null;
                return false;
            }

            return _behaviourIdToAiMainEntity.TryGetValue(aiBehaviourId, out aiBehaviourEntity);
        }

        /// <summary>
        /// Returns the filling handle without completing it, so a caller scheduling jobs can use it
        /// as a dependency instead of blocking the main thread.
        /// </summary>
        public bool TryGetAiBehaviourMainEntityHashMap(
            out NativeParallelHashMap<AiBehaviourId, Entity> behaviourIdToAiMainEntity,
            out JobHandle fillingDependency)
        {
            if (!_behaviourIdToAiMainEntity.IsCreated)
            {
                behaviourIdToAiMainEntity = default;
                fillingDependency = default;
                return false;
            }

            behaviourIdToAiMainEntity = _behaviourIdToAiMainEntity;
            fillingDependency = _behaviourIdToAiMainEntityFillingHandle;
            return true;
        }

        /// <summary>
        /// Works like TryGetAiBehaviourMainEntityHashMap for the opponent-data-owner index map and
        /// its filling job.
        /// </summary>
        public bool TryGetIndexToOpponentDataOwnerIdHashMap(
            out NativeParallelHashMap<int, AiOpponentDataOwnerId> indexToOpponentDataOwnerId,
            out JobHandle fillingDependency)
        {
            if (!_indexToOpponentDataOwnerId.IsCreated)
            {
                indexToOpponentDataOwnerId = default;
                fillingDependency = default;
                return false;
            }

            indexToOpponentDataOwnerId = _indexToOpponentDataOwnerId;
            fillingDependency = _indexToOpponentDataOwnerIdFillingHandle;
            return true;
        }

        /// <summary>
        /// Walks the creation-order list with wrap-around. NULL gives the first id. With three ids
        /// and the current one at index 2, (2 + 1) % 3 = 0 gives the first again. An id that is not
        /// in the list gives false and NULL, and IndexOf scans the list linearly.
        /// </summary>
        public bool TryGetNextBehaviourId(AiBehaviourId aiBehaviourId, out AiBehaviourId nextAiBehaviourId)
        {
            int count = AiBehavioursCount;
            if (count > 0)
            {
                // Using AIBehaviourId.NULL as value for getting the first behaviourId 
                if (aiBehaviourId.Equals(AiBehaviourId.NULL))
                {
                    nextAiBehaviourId = _aiBehaviourIds[0];
                    return true;
                }

                int currentIndex = _aiBehaviourIds.IndexOf(aiBehaviourId);
                if (currentIndex >= 0)
                {
                    nextAiBehaviourId = _aiBehaviourIds[(currentIndex + 1) % count];
                    return true;
                }
            }

            nextAiBehaviourId = AiBehaviourId.NULL;
            return false;
        }

        /// <summary>
        /// Adds count before the modulo so the index stays positive. With three ids and the current
        /// one at index 0, (0 - 1 + 3) % 3 = 2 gives the last. NULL still gives the first id, not
        /// the last.
        /// </summary>
        public bool TryGetPreviousBehaviourId(AiBehaviourId aiBehaviourId, out AiBehaviourId nextAiBehaviourId)
        {
            int count = AiBehavioursCount;
            if (count > 0)
            {
                // Using AIBehaviourId.NULL as value for getting the first behaviourId 
                if (aiBehaviourId.Equals(AiBehaviourId.NULL))
                {
                    nextAiBehaviourId = _aiBehaviourIds[0];
                    return true;
                }

                int currentIndex = _aiBehaviourIds.IndexOf(aiBehaviourId);
                if (currentIndex >= 0)
                {
                    nextAiBehaviourId = _aiBehaviourIds[(currentIndex - 1 + count) % count];
                    return true;
                }
            }

            nextAiBehaviourId = AiBehaviourId.NULL;
            return false;
        }

        /// <summary>
        /// Returns -1 both when the list is not created and when the id is not in it.
        /// </summary>
        public int GetAiBehaviourIndex(AiBehaviourId aiBehaviourId)
        {
            if (_aiBehaviourIds.IsCreated)
            {
                return _aiBehaviourIds.IndexOf(aiBehaviourId);
            }

            return -1;
        }

        /// <summary>
        /// Bounds-checks against the current length and returns NULL on failure instead of
        /// throwing.
        /// </summary>
        public bool TryGetAiBehaviourAtIndex(int index, out AiBehaviourId aiBehaviourId)
        {
            if (_aiBehaviourIds.IsCreated && index > -1 && index < _aiBehaviourIds.Length)
            {
                aiBehaviourId = _aiBehaviourIds[index];
                return true;
            }

            aiBehaviourId = AiBehaviourId.NULL;
            return false;
        }

        /// <summary>
        /// Each call enables the component and also resets its Value to 0.
        /// </summary>
        public void EnableElapsedTimeComponent()
        {
            if (World != null && World.IsCreated)
            {
                EntityManager entityManager = World.EntityManager;
                entityManager.SetComponentEnabled<AiElapsedTimeSinceStartup>(_aiManagementEntity, true);
                entityManager.SetComponentData(_aiManagementEntity, new AiElapsedTimeSinceStartup
                {
                    Value = 0f
                });
            }
        }

        public void DisableElapsedTimeComponent()
        {
            if (World != null && World.IsCreated)
            {
                World.EntityManager.SetComponentEnabled<AiElapsedTimeSinceStartup>(_aiManagementEntity, false);
            }
        }

        #endregion

        #region AiManager Specific Implementation
        
        protected virtual void OnRaceInitialized(object data = null)
        {
            // Aggregating vehicle data occurs after the big structural change, as far as I could see.
            // As AI entities creation is based on this aggregation, when the AiManager is enabled,
            // all the required data has already been computed.
            CreateAiEntitiesForAllDynamicsInRace();
        }

        /// <summary>
        /// Deactivates every behaviour that has a main entity, taking the keys from the filled map
        /// rather than from _aiBehaviourIds. The filling job is completed first so the map can be
        /// read.
        /// </summary>
        protected virtual void OnRaceStopped(object data = null)
        {
            // Disable all the Ai
            _behaviourIdToAiMainEntityFillingHandle.Complete();
            if (!BehaviourIdToAiMainEntity.IsCreated)
            {
                return;
            }

            // The key array is a Temp allocation, so it is disposed within this call.
            NativeArray<AiBehaviourId> behaviourIds = BehaviourIdToAiMainEntity.GetKeyArray(Allocator.Temp);
            for (int i = 0; i < behaviourIds.Length; ++i)
            {
                ActivateAiBehaviourAsync(behaviourIds[i], false);
            }
            behaviourIds.Dispose();
        }

        /// <summary>
        /// Vehicles have just been moved to their start positions, so the AI path data is
        /// invalidated through ResetAiComponentsData.
        /// </summary>
        protected virtual void OnVehiclesPlacedForRaceStart(object data = null)
        {
            ResetAiComponentsData();
        }
        
        /// <summary>
        /// Does nothing in the base class, so a retry only does what a subclass adds here.
        /// </summary>
        protected virtual void OnRaceRetry(object data = null) { }

        /// <summary>
        /// Subclasses call CreateAiEntities here. The fetch callbacks are registered only when one
        /// of those calls passes isLastCommandInBuffer as true.
        /// </summary>
        protected abstract void CreateAiEntitiesForAllDynamicsInRace();

        /// <summary>
        /// Records a new behaviour when the factory hands out an id, and calls
        /// OnEntityCommandBufferFilled when the flag is set even if no id was available. The
        /// entities are created through the command buffer, but the managed and native mappings are
        /// updated right away.
        /// </summary>
        protected void CreateAiEntities(
            IAiCreationParameters aiCreationParameters,
            EntityCommandBuffer entityCommandBuffer,
            bool isLastCommandInBuffer = false)
        {
            if (_aiBehaviourFactory.TryGetNextBehaviourId(out AiBehaviourId aiBehaviourId))
            {
                _aiBehaviourFactory.CreateAiBehaviourEntitiesFromDynamics(
                    aiCreationParameters,
                    entityCommandBuffer,
                    aiBehaviourId);

                // If not created, it means that this is the first time something is added to AI container
                // so we can use defaults because we don't know how many are there to do an initial count,
                // but this will be rarely the case
                if (!_aiBehaviourIdToDynamicsEntity.IsCreated)
                {
                    CreateAiContainersWithDefaultCapacity();
                }

                AiBehaviourId aiBehaviourIdRef = aiBehaviourId;
                _aiBehaviourIds.Add(aiBehaviourIdRef);
                // Storing the parameters here gives them to the manager, which disposes them in
                // Delete.
                _aiBehaviourIdToCreationParameters.Add(aiBehaviourId, aiCreationParameters);
                _aiBehaviourIdToDynamicsEntity.Add(aiBehaviourId, aiCreationParameters.DynamicsEntity);
                _dynamicsEntityToAiBehaviourId.Add(aiCreationParameters.DynamicsEntity, aiBehaviourId);

                // The pair reaches the management entity's buffer only when the command buffer
                // plays back, after this method has returned.
                entityCommandBuffer.AppendToBuffer(_aiManagementEntity, new DynamicsEntityToAiBehaviourId
                {
                    AiBehaviourId = aiBehaviourId,
                    DynamicsEntity = aiCreationParameters.DynamicsEntity
                });

                // The FSM starts right away for the new id, before the command buffer has created
                // the behaviour entities.
                _aiFsmManagementModule.StartFsm(aiBehaviourId);
            }

            if (isLastCommandInBuffer)
            {
                OnEntityCommandBufferFilled();
            }
        }

        protected EntityCommandBuffer CreateDefaultAiFactoryEntityCommandBuffer()
        {
            return _aiBehaviourFactory.CreateDefaultEntityCommandBuffer();
        }

        /// <summary>
        /// Registers three callbacks with the initialization system: fill the main-entity map, fill
        /// the opponent index map, then raise the completion event. Each callback takes a JobHandle
        /// and returns one.
        /// </summary>
        protected void OnEntityCommandBufferFilled()
        {
            World world = _aiBehaviourFactory.World;
            AiBehavioursInitializationSystem system = world.GetExistingSystemManaged<AiBehavioursInitializationSystem>();
            system.AddJobsCallback(ScheduleAiBehavioursMainEntitiesFetchingJob,
                new Func<JobHandle, JobHandle>(ScheduleAiOpponentDataOwnerIdIndexFetchingJob),
                new Func<JobHandle, JobHandle>(TriggerInitializationCompletedEvent));
        }

        private JobHandle ScheduleAiBehavioursMainEntitiesFetchingJob(JobHandle dependency)
        {
            World world = _aiBehaviourFactory.World;
            // Stores the returned handle so the lookup methods can complete it before reading the
            // map.
            return _behaviourIdToAiMainEntityFillingHandle = AiManagerHelpersJob.ScheduleAiBehavioursMainEntitiesFetchingJob(world,
                ref _behaviourIdToAiMainEntity,
                in _aiManagementEntity);
        }

        private JobHandle ScheduleAiOpponentDataOwnerIdIndexFetchingJob(JobHandle dependency)
        {
            World world = _aiBehaviourFactory.World;
            // Stores the handle so TryGetIndexToOpponentDataOwnerIdHashMap can pass it to callers
            // as a dependency.
            return _indexToOpponentDataOwnerIdFillingHandle = AiManagerHelpersJob.ScheduleAiOpponentDataOwnerIdIndexFetchingJob(world,
                ref _indexToOpponentDataOwnerId,
                in _aiManagementEntity);
        }

        /// <summary>
        /// Completes the incoming handle on the main thread before raising the event, so
        /// subscribers receive a handle that is already complete and can read the filled maps.
        /// </summary>
        private JobHandle TriggerInitializationCompletedEvent(JobHandle dependency)
        {
            dependency.Complete();
            _initializationCompletedEvent?.Invoke(dependency);
            return dependency;
        }
        
        protected virtual void ResetAiComponentsData()
        {
            // Every tracked job in the AI world is completed before the invalidation job is
            // scheduled, and that job is completed too, so the reset has finished when the method
            // returns.
            World.EntityManager.CompleteAllTrackedJobs();
            JobHandle dependency = PathHelpers.SchedulePathInvalidationJob(World, _aiBehaviourIds);
            dependency.Complete();
        }

        /// <summary>
        /// Creates any missing containers with the given capacity. Existing native containers only
        /// grow, so a current capacity of 20 and a request of 8 keeps 20. The managed dictionary is
        /// created once and never resized here.
        /// </summary>
        protected void SetAiContainersCapacity(int capacity)
        {
            if (!_aiBehaviourIds.IsCreated)
            {
                _aiBehaviourIds = new NativeList<AiBehaviourId>(capacity, Allocator.Persistent);
            }
            else
            {
                _aiBehaviourIds.Capacity = math.max(capacity, _aiBehaviourIds.Capacity);
            }

            if (_aiBehaviourIdToCreationParameters == null)
            {
                _aiBehaviourIdToCreationParameters = new Dictionary<AiBehaviourId, IAiCreationParameters>(capacity);
            }

            if (!_aiBehaviourIdToDynamicsEntity.IsCreated)
            {
                _aiBehaviourIdToDynamicsEntity =
                    new NativeParallelHashMap<AiBehaviourId, Entity>(capacity, Allocator.Persistent);
            }
            else
            {
                _aiBehaviourIdToDynamicsEntity.Capacity = math.max(capacity, _aiBehaviourIdToDynamicsEntity.Capacity);
            }

            if (!_dynamicsEntityToAiBehaviourId.IsCreated)
            {
                _dynamicsEntityToAiBehaviourId =
                    new NativeParallelHashMap<Entity, AiBehaviourId>(capacity, Allocator.Persistent);
            }
            else
            {
                _dynamicsEntityToAiBehaviourId.Capacity = math.max(capacity, _dynamicsEntityToAiBehaviourId.Capacity);
            }

            if (!_behaviourIdToAiMainEntity.IsCreated)
            {
                _behaviourIdToAiMainEntity =
                    new NativeParallelHashMap<AiBehaviourId, Entity>(capacity, Allocator.Persistent);
            }
            else
            {
                _behaviourIdToAiMainEntity.Capacity = math.max(capacity, _behaviourIdToAiMainEntity.Capacity);
            }

            if (!_indexToOpponentDataOwnerId.IsCreated)
            {
                _indexToOpponentDataOwnerId = new NativeParallelHashMap<int, AiOpponentDataOwnerId>(capacity, Allocator.Persistent);
            }
            else
            {
                _indexToOpponentDataOwnerId.Capacity = math.max(capacity, _indexToOpponentDataOwnerId.Capacity);
            }
        }

        private void CreateAiContainersWithDefaultCapacity()
        {
            SetAiContainersCapacity(CONTAINERS_INITIAL_CAPACITY);
        }

        /// <summary>
        /// Lets AiManagerHelpers.ScheduleChangeBehaviourIdActivationStatus schedule the status
        /// change with the fixed-step command buffer system. The non-async overload below calls
        /// ChangeBehaviourIdActivationStatus instead, with the same arguments.
        /// </summary>
        public virtual void ActivateAiBehaviourAsync(AiBehaviourId aiBehaviourId, bool activate)
        {
            if (World.IsCreated)
            {
                EntityCommandBufferSystem ecbs = World.GetExistingSystemManaged<BeginFixedStepSimulationEntityCommandBufferSystem>();

                // The opponents query is built once and shared by both activation methods.
                if (_opponentsEntityQuery == default)
                {
                    _opponentsEntityQuery = World.EntityManager.CreateEntityQuery(new ComponentType[]
                    {
                        ComponentType.ReadOnly<AiOpponentDataOwnerId>()
                    });
                }

                AiManagerHelpers.ScheduleChangeBehaviourIdActivationStatus(aiBehaviourId, activate, ecbs, this, _opponentsEntityQuery);
            }
        }

        public virtual void ActivateAiBehaviour(AiBehaviourId aiBehaviourId, bool activate)
        {
            if (World.IsCreated)
            {
                EntityCommandBufferSystem ecbs = World.GetExistingSystemManaged<BeginFixedStepSimulationEntityCommandBufferSystem>();

                if (_opponentsEntityQuery == default)
                {
                    _opponentsEntityQuery = World.EntityManager.CreateEntityQuery(new ComponentType[]
                    {
                        ComponentType.ReadOnly<AiOpponentDataOwnerId>()
                    });
                }

                AiManagerHelpers.ChangeBehaviourIdActivationStatus(aiBehaviourId, activate, ecbs, this, _opponentsEntityQuery);
            }
        }

        /// <summary>
        /// Passes true to SetAiInput, which takes one of two paths depending on whether the main
        /// entity is already known.
        /// </summary>
        public void ActivateAiInput(Entity entity)
        {
            SetAiInput(entity, true);
        }

        public void DeactivateAiInput(Entity entity)
        {
            SetAiInput(entity, false);
        }

        /// <summary>
        /// If the main entity is known, only ShouldBypassPlayerInputsComponentData is set on the
        /// dynamics entity in the main world. Otherwise a parallel job in the AI world changes the
        /// input-mode components of the entities that match the behaviour id.
        /// </summary>
        private void SetAiInput(Entity entity, bool newState)
        {
            if (TryGetAiBehaviourMainEntityFromDynamicsEntity(entity, out Entity mainEntity))
            {
                EntityManager entityManager = CommonDOTSManager.Instance.GetMainWorld().EntityManager;
                entityManager.SetComponentData(entity, new ShouldBypassPlayerInputsComponentData
                {
                    value = newState
                });
                return;
            }
            
            AiBehaviourId aiBehaviourId;
            // If the entity is unknown, aiBehaviourId keeps the default value that TryGetValue
            // writes.
            _dynamicsEntityToAiBehaviourId.TryGetValue(entity, out aiBehaviourId);

            World world = _aiBehaviourFactory.World;
            
            if (!world.IsCreated)
            {
                UnityEngine.Debug.LogWarning("World is not created. Cannot toggle automatic mode.");
                return;
            }
            
            EntityManager aiWorldEntityManager = world.EntityManager;
            EntityQuery query = aiWorldEntityManager.CreateEntityQuery(new ComponentType[]
            {
                ComponentType.ReadWrite<AiInputsPriority>(),
                ComponentType.ReadWrite<LateralDeviationComputionStrategyContainer>(),
                ComponentType.ReadOnly<AiBehaviourIdContainer>(),
                ComponentType.ReadOnly<AiBehaviourDynamicsEntity>(),
            });

            AiBehavioursEntityCommandBufferSystem aiSystem = world.GetExistingSystemManaged<AiBehavioursEntityCommandBufferSystem>();
            // The job writes through this system's command buffer, so its changes are applied when
            // that system plays the buffer back.
            EntityCommandBuffer newEcb = aiSystem.CreateCommandBuffer();
            EntityCommandBuffer.ParallelWriter ecb = newEcb.AsParallelWriter();

            ComponentTypeHandle<AiInputsPriority> aiInputsPriorityTypeRW = aiSystem.GetComponentTypeHandle<AiInputsPriority>();
            ComponentTypeHandle<LateralDeviationComputionStrategyContainer> lateralDeviationComputationStrategyTypeRW = aiSystem.GetComponentTypeHandle<LateralDeviationComputionStrategyContainer>();
            ComponentTypeHandle<AiBehaviourIdContainer> aiBehaviourIdContainerTypeRO = aiSystem.GetComponentTypeHandle<AiBehaviourIdContainer>(true);
            ComponentTypeHandle<AiBehaviourDynamicsEntity> aiBehaviourDynamicsEntityTypeRO = aiSystem.GetComponentTypeHandle<AiBehaviourDynamicsEntity>(true);

            AiManagerHelpers.ToggleAiInputModeJob job = new AiManagerHelpers.ToggleAiInputModeJob
            {
                AiBehaviourId = aiBehaviourId,
                AiInputsPriorityTypeRW = aiInputsPriorityTypeRW,
                LateralDeviationComputationStrategyTypeRW = lateralDeviationComputationStrategyTypeRW,
                AiBehaviourIdContainerTypeRO = aiBehaviourIdContainerTypeRO,
                AiBehaviourDynamicsEntityTypeRO = aiBehaviourDynamicsEntityTypeRO,
                EntityCommandBufferParallelWriter = ecb,
                AiInputNewState = newState
            };

            // Schedules the job with no input dependency. The query is disposed right after
            // scheduling because a new one is built on every call.
            JobHandle jobHandle = job.ScheduleParallel(query, default(JobHandle));
            query.Dispose();

            // Registering the handle makes the command buffer system wait for the job before it
            // plays back the buffer the job writes into.
            aiSystem.AddJobHandleForProducer(jobHandle);
        }
        #endregion

        #region Logging

        /// <summary>
        /// Calls to these methods, including evaluation of their arguments, are removed unless
        /// DEBUG_AI is defined; the constructor logs through IDrasarioLogger directly, so its error
        /// is always reported.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG_AI")]
        protected void Log(string message)
        {
            IDrasarioLogger.Log<AiLoggerTag.ManagerTag>(message);
        }

        [System.Diagnostics.Conditional("DEBUG_AI")]
        protected void LogWarning(string message)
        {
            IDrasarioLogger.LogWarning<AiLoggerTag.ManagerTag>(message);
        }

        [System.Diagnostics.Conditional("DEBUG_AI")]
        protected void LogError(string message)
        {
            IDrasarioLogger.LogError<AiLoggerTag.ManagerTag>(message);
        }

        #endregion
    }

    /// <summary>
    /// Rebuilds the behaviour-to-main-entity map and its mirror buffer on the management entity
    /// from the given chunks, running as one Burst job. Chunks must hold entities that carry
    /// AiBehaviourIdContainer.
    /// </summary>
    [BurstCompile]
    public struct FetchAiBehavioursMainEntitiesJob : IJob
    {
        [ReadOnly]
        public NativeList<ArchetypeChunk> Chunks;

        [ReadOnly]
        public ComponentTypeHandle<AiBehaviourIdContainer> AiBehaviourIdContainerTypeRO;

        [ReadOnly]
        public EntityTypeHandle EntityType;

        public Entity AiManagementEntity;
        /// <summary>
        /// The job records its buffer changes here instead of writing to the entity directly, so
        /// they appear only after playback.
        /// </summary>
        public EntityCommandBuffer EntityCommandBuffer;

        /// <summary>
        /// The manager keeps this map, and the job overwrites its contents completely on every run.
        /// </summary>
        public NativeParallelHashMap<AiBehaviourId, Entity> BehaviourIdToAiMainEntity;

        public void Execute()
        {
            // Both outputs are cleared first so behaviours removed since the last run do not
            // remain.
            BehaviourIdToAiMainEntity.Clear();
            // SetBuffer is recorded before every append, so at playback the buffer is replaced and
            // emptied first and then receives all the pairs appended below, in order.
            EntityCommandBuffer.SetBuffer<AiBehaviourIdToMainEntity>(AiManagementEntity).Clear();

            int count = Chunks.Length;

            for (int chunkIndex = 0; chunkIndex < count; ++chunkIndex)
            {
                ArchetypeChunk chunk = Chunks[chunkIndex];

                int innerCount = chunk.Count;

                NativeArray<AiBehaviourIdContainer> aiBehaviourIds =
                    chunk.GetNativeArray(ref AiBehaviourIdContainerTypeRO);
                NativeArray<Entity> entities = chunk.GetNativeArray(EntityType);

                for (int entityIndexInChunk = 0; entityIndexInChunk < innerCount; ++entityIndexInChunk)
                {
                    AiBehaviourIdContainer aiBehaviourIdContainer = aiBehaviourIds[entityIndexInChunk];
                    Entity mainEntity = entities[entityIndexInChunk];

                    // TryAdd keeps the first main entity found for an id. A second entity with the
                    // same id is left out of the map, though it is still appended to the buffer.
                    BehaviourIdToAiMainEntity.TryAdd(
                        aiBehaviourIdContainer.id,
                        mainEntity);

                    EntityCommandBuffer.AppendToBuffer<AiBehaviourIdToMainEntity>(AiManagementEntity,
                        new AiBehaviourIdToMainEntity
                        {
                            AiBehaviourId = aiBehaviourIdContainer.id,
                            AiMainEntity = mainEntity
                        });
                }
            }
        }
    }
}
