/*
 * Creates AI entities through an entity command buffer, gives each one a behaviour id from a
 * static counter, and then links them to a racing-line entity and a dynamics entity. It also
 * provides linear lookups over dynamic buffers that map dynamics entities to behaviour ids,
 * behaviour ids to main entities, and shared-component indices to opponent owner ids. Other
 * helpers change the activation status of a behaviour's main entity, its heatmap entities and the
 * opponent entities it owns. They can do this as scheduled jobs or synchronously with Run.
 * CreateAIEntity must come first, and AddRacingLineEntity and AddDynamicsComponents must use the
 * same command buffer, because the returned entity is a deferred placeholder that only that buffer
 * can resolve.
 */
using Drasario.Common;
using Drasario.DOTS;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;

namespace Drasario.Ai.DOTS
{
    public static class AiManagerHelpers
    {
        /// <summary>
        /// Component set for every AI entity. The later SetComponent calls for
        /// AiBehaviourIdContainer, AiBehaviourDynamicsEntity and AiBehaviourRacingLineEntity rely
        /// on those types being here, because the buffer can only set components the entity already
        /// has when it plays back.
        /// </summary>
        internal static ComponentType[] AiArchetypes = new ComponentType[]
     {
            typeof(ActivateTag),
         typeof(AiBehaviourIdContainer),
         typeof(AiBehaviourDynamicsEntity),
         typeof(AiBehaviourRacingLineEntity),
         typeof(AiLocalToWorld),
         typeof(AiMotion),
         typeof(AiBound),
     };

        /// <summary>
        /// Uses the default injection world and asks its AiBehavioursEntityCommandBufferSystem for
        /// a new buffer, so that system must already exist in that world. The buffer is handed back
        /// through ecb so the caller can keep recording on the same deferred entity; nothing is
        /// created until that system plays the buffer back.
        /// </summary>
        public static Entity CreateAIEntity(out EntityCommandBuffer ecb, out World world, out AiBehaviourId aiBehaviourId)
        {
            world = World.DefaultGameObjectInjectionWorld;

            AiBehavioursEntityCommandBufferSystem aiBehavioursEntityCommandBufferSystem = world.GetExistingSystemManaged<AiBehavioursEntityCommandBufferSystem>();

            ecb = aiBehavioursEntityCommandBufferSystem.CreateCommandBuffer();
            // The world is read again from DefaultGameObjectInjectionWorld, which is the same
            // world assigned to the out parameter above.
            return CreateAIEntity(
            world: World.DefaultGameObjectInjectionWorld,
            entityCommandBuffer: ecb,
            out aiBehaviourId,
            types: AiArchetypes);
        }

        /// <summary>
        /// Overload for callers that already own a world and a buffer. The buffer's owner decides
        /// when the entity actually comes into existence.
        /// </summary>
        public static Entity CreateAIEntity(World world, EntityCommandBuffer ecb, out AiBehaviourId aiBehaviourId)
        {
            return CreateAIEntity(
            world: world,
            entityCommandBuffer: ecb,
            out aiBehaviourId,
            types: AiArchetypes);
        }

        /// <summary>
        /// Shared by every CreateAIEntity call and advanced only by TryGetNextBehaviourId. Starting
        /// at 0, the first entity gets id 0 and the next gets id 1.
        /// </summary>
        private static ushort _nextAiBehaviourId = 0;

        /// <summary>
        /// Only the archetype is created immediately, through the EntityManager. The entity and all
        /// of its components are recorded in the buffer. The result of TryGetNextBehaviourId is not
        /// checked, so when ids run out the entity still receives the NULL-valued id that the call
        /// returns.
        /// </summary>
        internal static Entity CreateAIEntity(World world, EntityCommandBuffer entityCommandBuffer, out AiBehaviourId aiBehaviourId, params ComponentType[] types)
        {
            EntityManager entityManager = world.EntityManager;
            EntityArchetype archetype = entityManager.CreateArchetype(types);
            Entity aiEntity = entityCommandBuffer.CreateEntity(archetype);

            TryGetNextBehaviourId(out aiBehaviourId);

            entityCommandBuffer.SetComponent(aiEntity, new AiBehaviourIdContainer { id = aiBehaviourId });

            // These components are added on top of the archetype. The lateral strategy starts as
            // FollowPathCenter, and the throttle, braking and steering positions start at their
            // default values.
            entityCommandBuffer.AddComponent(aiEntity, new LateralDeviationComputionStrategyContainer { value = LateralDeviationComputationStrategy.FollowPathCenter });
            entityCommandBuffer.AddComponent<AiThrottlePosition>(aiEntity);
            entityCommandBuffer.AddComponent<AiBrakingPosition>(aiEntity);
            entityCommandBuffer.AddComponent<AiSteeringPosition>(aiEntity);

            return aiEntity;
        }

        public static void AddRacingLineEntity(Entity aiEntity, EntityCommandBuffer entityCommandBuffer, Entity racingLine)
        {
            entityCommandBuffer.SetComponent(aiEntity, new AiBehaviourRacingLineEntity { value = racingLine });
        }

        /// <summary>
        /// Records the dynamics link through the buffer, but reads the collider right away through
        /// the EntityManager, so dynamicsEntity must be a real entity and not a deferred one from a
        /// buffer.
        /// </summary>
        public static void AddDynamicsComponents(Entity aiEntity, World world, EntityCommandBuffer entityCommandBuffer, Entity dynamicsEntity)
        {
            // Dynamics datas
            entityCommandBuffer.SetComponent(aiEntity, new AiBehaviourDynamicsEntity { value = dynamicsEntity });

            // Computed AiBound
            EntityManager entityManager = world.EntityManager;

            // Stays AiBound.NULL if the dynamics entity has no PhysicsCollider, if the collider is
            // invalid, or if its blob is not created.
            AiBound computedAiBoundComponentData = AiBound.NULL;
            if (entityManager.HasComponent<Unity.Physics.PhysicsCollider>(dynamicsEntity))
            {
                Unity.Physics.PhysicsCollider drivenVehiclePhysicsCollider = entityManager.GetComponentData<Unity.Physics.PhysicsCollider>(dynamicsEntity);
                if (drivenVehiclePhysicsCollider.IsValid)
                {
                    BlobAssetReference<Unity.Physics.Collider> drivenVehicleBlob = drivenVehiclePhysicsCollider.Value;
                    if (drivenVehicleBlob.IsCreated)
                    {
                        ref Unity.Physics.Collider drivenVehicleBlobValue = ref drivenVehicleBlob.Value;
                        // CalculateAabb with no transform gives the box in the collider's own
                        // space, not in world space.
                        computedAiBoundComponentData.value = drivenVehicleBlobValue.CalculateAabb();
                    }
                }
            }
            // AiBound is already part of AiArchetypes, so this AddComponent only records the
            // computed value for playback.
            entityCommandBuffer.AddComponent(aiEntity, computedAiBoundComponentData);
        }

        /// <summary>
        /// Hands out the current counter value and then increments it. With a counter of 5, the
        /// result is id 5, true, and a counter of 6. Once the counter equals
        /// AiBehaviourId.NULL.value, it logs an error, returns that NULL-valued id with false and
        /// stops incrementing, so every later call also fails.
        /// </summary>
        internal static bool TryGetNextBehaviourId(out AiBehaviourId aiBehaviourId)
        {
            if (_nextAiBehaviourId == AiBehaviourId.NULL.value)
            {
                IDrasarioLogger.LogError<AiLoggerTag.FactoryTag>(message: "This is the last behaviour id available!");
                aiBehaviourId = new AiBehaviourId(_nextAiBehaviourId);
                return false;
            }
            aiBehaviourId = new AiBehaviourId(_nextAiBehaviourId);
            _nextAiBehaviourId++;
            return true;
        }

        /// <summary>
        /// Linear scan that returns the first entry whose DynamicsEntity matches. If the buffer is
        /// uncreated, empty or has no match, the result is AiBehaviourId.NULL and false.
        /// </summary>
        public static bool TryGetAiBehaviourId(in DynamicBuffer<DynamicsEntityToAiBehaviourId> dynamicsEntityToAiBehaviourIdBuffer,
            in Entity dynamicsEntity,
            out AiBehaviourId aiBehaviourId)
        {
            if (dynamicsEntityToAiBehaviourIdBuffer.IsCreated && !dynamicsEntityToAiBehaviourIdBuffer.IsEmpty)
            {
                foreach (DynamicsEntityToAiBehaviourId dynamicsEntityToAiBehaviourId in dynamicsEntityToAiBehaviourIdBuffer)
                {
                    if (dynamicsEntityToAiBehaviourId.DynamicsEntity == dynamicsEntity)
                    {
                        aiBehaviourId = dynamicsEntityToAiBehaviourId.AiBehaviourId;
                        return true;
                    }
                }
            }
            aiBehaviourId = AiBehaviourId.NULL;
            return false;
        }

        /// <summary>
        /// Same first-match linear scan, here by behaviour id, producing Entity.Null and false when
        /// nothing is found.
        /// </summary>
        public static bool TryGetAiMainEntity(in DynamicBuffer<AiBehaviourIdToMainEntity> aiBehaviourIdToMainEntityBuffer,
            in AiBehaviourId aiBehaviourId,
            out Entity aiMainEntity)
        {
            if (aiBehaviourIdToMainEntityBuffer.IsCreated && !aiBehaviourIdToMainEntityBuffer.IsEmpty)
            {
                foreach (AiBehaviourIdToMainEntity aiBehaviourIdToMainEntity in aiBehaviourIdToMainEntityBuffer)
                {
                    if (aiBehaviourIdToMainEntity.AiBehaviourId == aiBehaviourId)
                    {
                        aiMainEntity = aiBehaviourIdToMainEntity.AiMainEntity;
                        return true;
                    }
                }
            }
            aiMainEntity = Entity.Null;
            return false;
        }

        /// <summary>
        /// Unlike the two lookups above, an uncreated buffer is logged as an error. The loop does
        /// not stop at a match, so if an index appears more than once the last entry wins, and the
        /// result is NULL when no entry matches.
        /// </summary>
        public static AiOpponentDataOwnerId GetAiOpponentDataOwnerId(in DynamicBuffer<OpponentDataOwnerIndexToId> opponentDataOwnerIndexToIdBuffer,
            int opponentDataOwnerIndex)
        {
            if (!opponentDataOwnerIndexToIdBuffer.IsCreated)
            {
                UnityEngine.Debug.LogError(message: "opponentDataOwnerIndexToIdBuffer structure is not created yet. Make sure it is before calling this method.");
                return AiOpponentDataOwnerId.NULL;
            }
            AiOpponentDataOwnerId aiOpponentDataOwnerId = AiOpponentDataOwnerId.NULL;

            foreach (OpponentDataOwnerIndexToId opponentDataOwnerIndexToId in opponentDataOwnerIndexToIdBuffer)
            {
                if (opponentDataOwnerIndexToId.SharedComponentIndex == opponentDataOwnerIndex)
                {
                    aiOpponentDataOwnerId = opponentDataOwnerIndexToId.OwnerId;
                }
            }
            return aiOpponentDataOwnerId;
        }
        /// <summary>
        /// Builds a query over entities that have both the strategy and id components, then
        /// schedules a parallel chunk job that depends on the given handle. The query is created on
        /// every call and disposed once the job has been scheduled with it.
        /// </summary>
        public static JobHandle ScheduleSetLateralDeviationComputationStrategy(AiBehaviourId aiBehaviourId,
            LateralDeviationComputationStrategy lateralDeviationComputationStrategy,
            EntityManager entityManager,
            JobHandle dependency = new JobHandle())
        {
            EntityQuery query = entityManager.CreateEntityQuery(ComponentType.ReadWrite<LateralDeviationComputionStrategyContainer>(),
    ComponentType.ReadOnly<AiBehaviourIdContainer>());

            JobHandle jobHandle = new SetLateralDeviationComputationStrategyJob
            {
                // Params
                AiBehaviourId = aiBehaviourId,
                LateralDeviationComputationStrategy = lateralDeviationComputationStrategy,

                // Type handles
                LateralDeviationComputationStrategyTypeRW = entityManager.GetComponentTypeHandle<LateralDeviationComputionStrategyContainer>(isReadOnly: false),
                AiBehaviourIdContainerTypeRO = entityManager.GetComponentTypeHandle<AiBehaviourIdContainer>(isReadOnly: true)
            }.ScheduleParallel(query, dependency);

            query.Dispose();
            return jobHandle;
        }

        /// <summary>
        /// Runs once per matching chunk. In each chunk it writes the new strategy to the first
        /// entity carrying the target id and then stops scanning that chunk, while other chunks are
        /// still processed.
        /// </summary>
        [BurstCompile]
        private struct SetLateralDeviationComputationStrategyJob : IJobChunk 
        {
            public AiBehaviourId AiBehaviourId;
            public LateralDeviationComputationStrategy LateralDeviationComputationStrategy;

            /// <summary>
            /// A writable handle, so fetching its array marks the chunk's strategy component as
            /// changed.
            /// </summary>
            public ComponentTypeHandle<LateralDeviationComputionStrategyContainer> LateralDeviationComputationStrategyTypeRW;

            [ReadOnly] public ComponentTypeHandle<AiBehaviourIdContainer> AiBehaviourIdContainerTypeRO;
    
            /// <summary>
            /// Both arrays are read with the same index because they come from the same chunk, so
            /// index i refers to the same entity in each.
            /// </summary>
            public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
            {
                NativeArray<LateralDeviationComputionStrategyContainer> lateralDeviationComputationStrategyArray = chunk.GetNativeArray(ref LateralDeviationComputationStrategyTypeRW);
                NativeArray<AiBehaviourIdContainer> aiBehaviourIdContainerArray = chunk.GetNativeArray(ref AiBehaviourIdContainerTypeRO);

                int entityCount = chunk.Count;
                for (int index = 0; index < entityCount; index++)
                {
                    AiBehaviourIdContainer aiBehaviourIdContainer = aiBehaviourIdContainerArray[index];
                    if (aiBehaviourIdContainer.id.Equals(AiBehaviourId))
                    {
                        lateralDeviationComputationStrategyArray[index] = new LateralDeviationComputionStrategyContainer
                        {
                            value = LateralDeviationComputationStrategy
                        };
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Asynchronous activation change. It schedules one job for the behaviour's main entity,
        /// another for its heatmaps if it has any, and a third for its opponent entities, each
        /// recording into its own buffer from the given system. If the main entity cannot be
        /// resolved, it logs an error and returns the incoming dependency untouched.
        /// </summary>
        public static JobHandle ScheduleChangeBehaviourIdActivationStatus(
            AiBehaviourId aiBehaviourId,
            bool activate,
            EntityCommandBufferSystem entityCommandBufferSystem,
            IAiManager aiManager,
            EntityQuery opponentQuery,
            JobHandle dependency = new JobHandle())
        {
            if (!aiManager.TryGetAiBehaviourMainEntity(aiBehaviourId,
                out Entity aiBehaviourMainEntity))
            {
                IDrasarioLogger.LogError<AiLoggerTag.ManagerTag>(message: "Could not change the activation status of Ai behaviour : " + aiBehaviourId.value);
                return dependency; 
            }


            // This starting value is replaced before it is ever read.
            JobHandle jobHandle = new JobHandle();

            // Behaviour to be active
            JobHandle changeBehaviourJobHandle = ScheduleBehaviourActivationStatusJob(
                    activate: activate,
                    entityCommandBufferSystem: entityCommandBufferSystem,
                    aiBehaviourMainEntity: aiBehaviourMainEntity,
                    dependency: dependency);
            // Registering each producer makes the buffer system wait for that job before it plays
            // back the commands the job recorded.
            entityCommandBufferSystem.AddJobHandleForProducer(changeBehaviourJobHandle);
            // The behaviour job and the heatmap job each depend only on the incoming handle and
            // not on each other. They record into separate buffers.
            jobHandle = JobHandle.CombineDependencies(dependency, changeBehaviourJobHandle);

            // The lookup is taken from the system and checked here on the main thread, so the
            // heatmap job is scheduled only when the main entity has AiBehaviourHeatmapEntities,
            // which that job reads without checking.
            ComponentLookup<AiBehaviourHeatmapEntities> heatmapEntitiesFromEntityRO = entityCommandBufferSystem.GetComponentLookup<AiBehaviourHeatmapEntities>(isReadOnly: true);
            if (heatmapEntitiesFromEntityRO.HasComponent(aiBehaviourMainEntity))
            {
                // Heatmaps entities to be active / inactive
                JobHandle changeHeatmapsEntitiesJobHandle = ScheduleHeatmapsActivationStatusJob(
                   activate: activate,
                   entityCommandBufferSystem: entityCommandBufferSystem,
                   aiBehaviourMainEntity: aiBehaviourMainEntity,
                   heatmapEntitiesFromEntityRO: heatmapEntitiesFromEntityRO,
                   dependency: dependency);
                entityCommandBufferSystem.AddJobHandleForProducer(changeHeatmapsEntitiesJobHandle);
                jobHandle = JobHandle.CombineDependencies(jobHandle, changeHeatmapsEntitiesJobHandle);
            }
            
            // Opponents entities to be active / inactive
            if (!aiManager.TryGetIndexToOpponentDataOwnerIdHashMap(out NativeParallelHashMap<int, AiOpponentDataOwnerId> indexToOpponentDataOwnerId, out JobHandle indexToOpponentDataOwnerIdHandle))
            {
                // No opponent to control
                return jobHandle;
            }
            // Reassigning dependency here only affects the opponent job, which must also wait for
            // whatever job is producing the index-to-owner map.
            dependency = JobHandle.CombineDependencies(dependency, indexToOpponentDataOwnerIdHandle);
            JobHandle changeOpponentsEntitiesJobHandle = ScheduleOpponentDataActivationStatusJob(
                   activate: activate,
                   aiBehaviourId: aiBehaviourId,
                   entityCommandBufferSystem: entityCommandBufferSystem,
                   opponentQuery: opponentQuery,
                   indexToOpponentDataOwnerId: indexToOpponentDataOwnerId,
                   dependency: dependency);

            entityCommandBufferSystem.AddJobHandleForProducer(changeOpponentsEntitiesJobHandle);

            jobHandle = JobHandle.CombineDependencies(jobHandle, changeOpponentsEntitiesJobHandle);
            // On this path everything is completed before returning, so the returned handle is
            // already finished. The earlier return, taken when there is no map, hands back handles
            // that may still be running.
            jobHandle.Complete();

            return jobHandle;
        }

        /// <summary>
        /// Each call creates a new command buffer. The caller registers the returned handle as its
        /// producer.
        /// </summary>
        private static JobHandle ScheduleBehaviourActivationStatusJob(
                    bool activate,
                    EntityCommandBufferSystem entityCommandBufferSystem,
                    Entity aiBehaviourMainEntity,
                    JobHandle dependency = new JobHandle())
        {
            EntityCommandBuffer entityCommandBuffer = entityCommandBufferSystem.CreateCommandBuffer();
            return new ChangeAiBehaviourActivationStatusJob
            {
                Activate = activate,
                EntityCommandBuffer = entityCommandBuffer,
                AiBehaviourMainEntity = aiBehaviourMainEntity
            }.Schedule(dependency);
        }

        /// <summary>
        /// Single-entity job that records the activation change for the main entity through
        /// ECSUtils.ActivateEntity into its buffer.
        /// </summary>
        [BurstCompile]
        private struct ChangeAiBehaviourActivationStatusJob : IJob
        {
            public bool Activate;
            public EntityCommandBuffer EntityCommandBuffer;
            public Entity AiBehaviourMainEntity;

            public void Execute()
            {
                ECSUtils.ActivateEntity(Activate, AiBehaviourMainEntity, EntityCommandBuffer);
            }
        }

        /// <summary>
        /// Schedules the heatmap job with its own new buffer. The lookup passed in must come from
        /// the same system, so the job's reads are tracked.
        /// </summary>
        private static JobHandle ScheduleHeatmapsActivationStatusJob(
           bool activate,
           EntityCommandBufferSystem entityCommandBufferSystem,
           Entity aiBehaviourMainEntity,
           ComponentLookup<AiBehaviourHeatmapEntities> heatmapEntitiesFromEntityRO,
           JobHandle dependency = new JobHandle())
        {
            EntityCommandBuffer entityCommandBuffer = entityCommandBufferSystem.CreateCommandBuffer();
            return new ChangeAiHeatmapsEntitiesActivationStatusJob
            {
                Activate = activate,
                EntityCommandBuffer = entityCommandBuffer,
                AiBehaviourMainEntity = aiBehaviourMainEntity,
                HeatmapEntitiesFromEntityRO = heatmapEntitiesFromEntityRO
            }.Schedule(dependency);
        }

        /// <summary>
        /// The opponent chunk list is gathered asynchronously into TempJob memory, so the job waits
        /// on both the caller's dependency and that gathering handle.
        /// </summary>
        private static JobHandle ScheduleOpponentDataActivationStatusJob(
           bool activate,
           AiBehaviourId aiBehaviourId,
           EntityCommandBufferSystem entityCommandBufferSystem,
           EntityQuery opponentQuery,
           NativeParallelHashMap<int, AiOpponentDataOwnerId> indexToOpponentDataOwnerId,
           JobHandle dependency = new JobHandle())
        {
            EntityTypeHandle entityTypeHandle = entityCommandBufferSystem.GetEntityTypeHandle();
            SharedComponentTypeHandle<AiOpponentDataOwnerId> ownerIdType = entityCommandBufferSystem.GetSharedComponentTypeHandle<AiOpponentDataOwnerId>();

            NativeList<ArchetypeChunk> opponentChunks = opponentQuery.ToArchetypeChunkListAsync(Allocator.TempJob, out JobHandle opponentChunksHandle);
            JobHandle opponentDependency = JobHandle.CombineDependencies(dependency, opponentChunksHandle);

            EntityCommandBuffer entityCommandBuffer = entityCommandBufferSystem.CreateCommandBuffer();
            JobHandle jobHandle = new ChangeAiOpponentsEntitiesActivationStatusJob
            {
                Activate = activate,
                AiBehaviourId = aiBehaviourId,
                EntityCommandBuffer = entityCommandBuffer,
                OpponentChunks = opponentChunks,
                EntityTypeHandle = entityTypeHandle,
                OwnerIdType = ownerIdType,
                IndexToOpponentDataOwnerId = indexToOpponentDataOwnerId
            }.Schedule(opponentDependency);

            // The list is disposed in a job chained after the opponent job, so it stays alive
            // until that job has read it.
            jobHandle = opponentChunks.Dispose(jobHandle);
            return jobHandle;
        }

        /// <summary>
        /// Synchronous counterpart of ScheduleChangeBehaviourIdActivationStatus. Here, a missing
        /// index-to-owner map counts as a failure: it logs an error and changes nothing, whereas
        /// the scheduled version simply skips the opponents in that case.
        /// </summary>
        public static void ChangeBehaviourIdActivationStatus(
            AiBehaviourId aiBehaviourId,
            bool activate,
            EntityCommandBufferSystem entityCommandBufferSystem,
            IAiManager aiManager,
            EntityQuery opponentQuery)
        {
            if (!aiManager.TryGetAiBehaviourMainEntity(aiBehaviourId, out Entity aiBehaviourMainEntity)
                || !aiManager.TryGetIndexToOpponentDataOwnerIdHashMap(out NativeParallelHashMap<int, AiOpponentDataOwnerId> indexToOpponentDataOwnerId, out JobHandle indexToOpponentDataOwnerIdHandle))
            {
                IDrasarioLogger.LogError<AiLoggerTag.ManagerTag>(message: "Could not change the activation status of Ai behaviour : " + aiBehaviourId.value);
                return;
            }

            EntityCommandBuffer entityCommandBuffer = entityCommandBufferSystem.CreateCommandBuffer();
            ComponentLookup<AiBehaviourHeatmapEntities> heatmapEntitiesFromEntityRO = entityCommandBufferSystem.GetComponentLookup<AiBehaviourHeatmapEntities>(isReadOnly: true);
            EntityTypeHandle entityTypeHandle = entityCommandBufferSystem.GetEntityTypeHandle();
            SharedComponentTypeHandle<AiOpponentDataOwnerId> ownerIdType = entityCommandBufferSystem.GetSharedComponentTypeHandle<AiOpponentDataOwnerId>();

            NativeList<ArchetypeChunk> opponentChunks = opponentQuery.ToArchetypeChunkListAsync(Allocator.TempJob, out JobHandle opponentChunksHandle);
            // Both the map producer and the chunk gathering must be finished before the jobs below
            // Run on the main thread and read their results.
            JobHandle.CombineDependencies(indexToOpponentDataOwnerIdHandle, opponentChunksHandle).Complete();

            // Behaviour to be active
            new ChangeAiBehaviourActivationStatusJob
            {
                // All three jobs record into the same buffer, which the system plays back later,
                // so the changes take effect then and not immediately.
                Activate = activate,
                EntityCommandBuffer = entityCommandBuffer,
                AiBehaviourMainEntity = aiBehaviourMainEntity
            }.Run();

            // Heatmaps entities to be active / inactive
            if (heatmapEntitiesFromEntityRO.HasComponent(aiBehaviourMainEntity))
            {
                // Runs only when the main entity has AiBehaviourHeatmapEntities, because the job
                // indexes the lookup without checking.
                new ChangeAiHeatmapsEntitiesActivationStatusJob
                {
                    Activate = activate,
                    EntityCommandBuffer = entityCommandBuffer,
                    AiBehaviourMainEntity = aiBehaviourMainEntity,
                    HeatmapEntitiesFromEntityRO = heatmapEntitiesFromEntityRO
                }.Run();
            }

            // Opponents entities to be active / inactive
            new ChangeAiOpponentsEntitiesActivationStatusJob
            {
                // Opponent entities are grouped into chunks by their AiOpponentDataOwnerId shared
                // component, which lets the job accept or skip a whole chunk at once.
                Activate = activate,
                AiBehaviourId = aiBehaviourId,
                EntityCommandBuffer = entityCommandBuffer,
                OpponentChunks = opponentChunks,
                EntityTypeHandle = entityTypeHandle,
                OwnerIdType = ownerIdType,
                IndexToOpponentDataOwnerId = indexToOpponentDataOwnerId
            }.Run();

            // Nothing is scheduled here, so the list can be freed at once after the Run calls.
            opponentChunks.Dispose();
        }

        /// <summary>
        /// Goes through every gathered opponent chunk and maps the chunk's shared-component index
        /// to an owner id through the map. Every entity in a chunk whose owner matches the
        /// behaviour id gets its activation change recorded.
        /// </summary>
        [BurstCompile]
        private struct ChangeAiOpponentsEntitiesActivationStatusJob : IJob
        {
            public bool Activate;
            public AiBehaviourId AiBehaviourId;
            public EntityCommandBuffer EntityCommandBuffer;
            [ReadOnly] public NativeList<ArchetypeChunk> OpponentChunks;
            [ReadOnly] public EntityTypeHandle EntityTypeHandle;
            [ReadOnly] public SharedComponentTypeHandle<AiOpponentDataOwnerId> OwnerIdType;
            [ReadOnly] public NativeParallelHashMap<int, AiOpponentDataOwnerId> IndexToOpponentDataOwnerId;

            public void Execute()
            {
                int chunkCount = OpponentChunks.Length;
                for (int i = 0; i < chunkCount; i++)
                {
                    ArchetypeChunk chunk = OpponentChunks[i];
                    int sharedComponentIndex = chunk.GetSharedComponentIndex(OwnerIdType);
                    // If the index is not in the map, TryGetValue leaves the owner id at its
                    // default value, and that default value is what gets compared below.
                    IndexToOpponentDataOwnerId.TryGetValue(sharedComponentIndex, out AiOpponentDataOwnerId opponentDataOwnerId);
                    if (opponentDataOwnerId.value.Equals(AiBehaviourId))
                    {
                        // All entities in a chunk share one owner value, so once the chunk
                        // matches, every entity in it is affected.
                        NativeArray<Entity> entityArray = chunk.GetNativeArray(EntityTypeHandle);

                        int entityCount = chunk.Count;

                        // Activate all opponent entities related to the vehicle we are controlling
                        for (int entityIndex = 0; entityIndex < entityCount; entityIndex++)
                        {
                            // Get entity
                            ECSUtils.ActivateEntity(Activate, entityArray[entityIndex], EntityCommandBuffer);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the heatmap pair stored on the main entity and records the activation change for
        /// each slot that is not Entity.Null. Either slot, both slots, or neither may be set.
        /// </summary>
        [BurstCompile]
        private struct ChangeAiHeatmapsEntitiesActivationStatusJob : IJob
        {
            public bool Activate;
            public EntityCommandBuffer EntityCommandBuffer;
            public Entity AiBehaviourMainEntity;
            [ReadOnly] public ComponentLookup<AiBehaviourHeatmapEntities> HeatmapEntitiesFromEntityRO;
            public void Execute()
            {
                // Indexing the lookup fails if the component is missing, so callers must check
                // HasComponent first, as both activation helpers do.
                AiBehaviourHeatmapEntities heatmapEntities = HeatmapEntitiesFromEntityRO[AiBehaviourMainEntity];

                // Change activation status
                if (heatmapEntities.firstHeatmapEntity != Entity.Null)
                {
                    ECSUtils.ActivateEntity(Activate, heatmapEntities.firstHeatmapEntity, EntityCommandBuffer);
                }

                if (heatmapEntities.secondHeatmapEntity != Entity.Null)
                {
                    ECSUtils.ActivateEntity(Activate, heatmapEntities.secondHeatmapEntity, EntityCommandBuffer);
                }
            }
        }

        /// <summary>
        /// Toggles whether a behaviour's inputs take priority. In each chunk, the first entity
        /// carrying the target id is handled and the rest of the chunk is skipped. When the stored
        /// priority already equals AiInputNewState, nothing is written.
        /// </summary>
        [BurstCompile]
        internal struct ToggleAiInputModeJob : IJobChunk
        {
            public AiBehaviourId AiBehaviourId;

            // AiInput
            public ComponentTypeHandle<AiInputsPriority> AiInputsPriorityTypeRW;

            // Deviation strategy
            public ComponentTypeHandle<LateralDeviationComputionStrategyContainer> LateralDeviationComputationStrategyTypeRW;

            [ReadOnly] public ComponentTypeHandle<AiBehaviourIdContainer> AiBehaviourIdContainerTypeRO;
            [ReadOnly] public ComponentTypeHandle<AiBehaviourDynamicsEntity> AiBehaviourDynamicsEntityTypeRO;

            [ReadOnly] public bool AiInputNewState;
            /// <summary>
            /// Writes go to the linked dynamics entity, not the AI entity. The chunk index is used
            /// as the sort key so playback order does not depend on thread scheduling.
            /// </summary>
            public EntityCommandBuffer.ParallelWriter EntityCommandBufferParallelWriter;

            public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
            {
                NativeArray<AiInputsPriority> aiInputsPriorityArray = chunk.GetNativeArray(ref AiInputsPriorityTypeRW);
                NativeArray<LateralDeviationComputionStrategyContainer> lateralDeviationComputationStrategyArray = chunk.GetNativeArray(ref LateralDeviationComputationStrategyTypeRW);
                NativeArray<AiBehaviourIdContainer> aiBehaviourIdContainerArray = chunk.GetNativeArray(ref AiBehaviourIdContainerTypeRO);
                NativeArray<AiBehaviourDynamicsEntity> aiBehaviourDynamicsEntityArray = chunk.GetNativeArray(ref AiBehaviourDynamicsEntityTypeRO);

                int entityCount = chunk.Count;
                for (int entityIndex = 0; entityIndex < entityCount; entityIndex++)
                {
                    AiBehaviourDynamicsEntity aiBehaviourDynamicsEntity = aiBehaviourDynamicsEntityArray[entityIndex];
                    AiBehaviourIdContainer aiBehaviourIdContainer = aiBehaviourIdContainerArray[entityIndex];

                    if (aiBehaviourIdContainer.id.Equals(AiBehaviourId))
                    {
                        // This early return also leaves the strategy and the dynamics entity
                        // untouched.
                        if (aiInputsPriorityArray[entityIndex].areAiInputsPrioritary == AiInputNewState)
                        {
                            // Nothing to change
                            return;
                        }

                        // Change AiInputs priority
                        aiInputsPriorityArray[entityIndex] = new AiInputsPriority
                        {
                            areAiInputsPrioritary = AiInputNewState
                        };


                        // Change LateralDeviationComputionStrategy
                        lateralDeviationComputationStrategyArray[entityIndex] = new LateralDeviationComputionStrategyContainer
                        {
                            value = LateralDeviationComputationStrategy.AvoidObstacles
                        };

                        // Synchronization
                        AiInputsPriority aiInputsPriority = aiInputsPriorityArray[entityIndex];
                        // The strategy is set to AvoidObstacles whether the new state is true or
                        // false. The priority that was just written is then converted into the
                        // bypass component for the dynamics entity.
                        DataSynchronizationHelpers.SynchronizePlayerInputBypassData(in aiInputsPriority,
                            out Vehicle.DOTS.ShouldBypassPlayerInputsComponentData shouldBypassPlayerInputsComponentData);

                        // The bypass value reaches the dynamics entity only when the buffer plays
                        // back, while the priority and strategy changes above are written straight
                        // into the chunk.
                        EntityCommandBufferParallelWriter.SetComponent(unfilteredChunkIndex,
                                    aiBehaviourDynamicsEntity.value,
                                    shouldBypassPlayerInputsComponentData);
                        // Stops after the first match in this chunk, like the early return above.
                        return;
                    }
                }
            }
        }
    }
}
