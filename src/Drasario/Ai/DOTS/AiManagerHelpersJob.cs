/*
 * Builds lookup tables from AI entities by gathering matching chunks asynchronously and then
 * running a single-threaded job over them. Each method in AiManagerHelpersJob creates a query,
 * starts chunk gathering, combines that gather handle into the caller's dependency, and schedules
 * or runs a fetch job that fills a caller-owned hash map. Disposal of the chunk list is then
 * chained on the resulting handle. The main-entity and opponent-owner variants also hand their job
 * a command buffer from AiBehavioursEndInitializationCommandBufferSystem and register the handle
 * with that system.
 */
using Drasario.Common;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Maps each behaviour id to one heatmap entity, using whichever chunk list it is given, so the
    /// same job serves both the first and the second heatmap queries.
    /// </summary>
    [BurstCompile]
    public struct FetchAiBehavioursHeatmapEntitiesJob : IJob
    {
        /// <summary>
        /// The scheduler chains chunks.Dispose on the returned handle, so the list is only
        /// released after this job has run.
        /// </summary>
        [ReadOnly]
        public NativeList<ArchetypeChunk> chunks;

        [ReadOnly]
        public ComponentTypeHandle<HeatmapIdentity> heatmapIdentityTypeRO;

        [ReadOnly]
        public EntityTypeHandle entityType;

        /// <summary>
        /// Rebuilt from scratch on every Execute, so after the job it holds only entities found in
        /// the current chunk list.
        /// </summary>
        public NativeParallelHashMap<AiBehaviourId, Entity> behaviourIdToAiHeatmapEntity;

        public void Execute()
        {
            // Clearing first drops heatmaps that no longer exist; without it, stale entities from
            // an earlier run would stay mapped.
            behaviourIdToAiHeatmapEntity.Clear();

            int chunksCount = chunks.Length;
            for (int i = 0; i < chunksCount; ++i)
            {
                ArchetypeChunk chunk = chunks[i];
                int chunkEntitiesCount = chunk.Count;
                // Both arrays are read with the same index j, so the identity at j belongs to the
                // entity at j.
                NativeArray<HeatmapIdentity> chunkHeatmapIdentities = chunk.GetNativeArray(ref heatmapIdentityTypeRO);
                NativeArray<Entity> chunkEntities = chunk.GetNativeArray(entityType);

                for (int j = 0; j < chunkEntitiesCount; j++)
                {
                    // TryAdd keeps the first entry for an id: if two heatmap entities share
                    // behaviour id 5, the one met first in chunk order stays and the later one is
                    // skipped without error.
                    behaviourIdToAiHeatmapEntity.TryAdd(chunkHeatmapIdentities[j].owner.aiBehaviourId, chunkEntities[j]);
                }
            }
        }
    }

    /// <summary>
    /// Builds a map from shared component index to AiOpponentDataOwnerId value, and records each
    /// newly seen pair once as an OpponentDataOwnerIndexToId buffer element on the management
    /// entity.
    /// </summary>
    public struct FetchAiOpponentDataOwnerIdIndexJob : IJob
    {
        [ReadOnly]
        public NativeList<ArchetypeChunk> Chunks;

        [ReadOnly]
        public SharedComponentTypeHandle<AiOpponentDataOwnerId> AiOpponentDataOwnerIdTypeRO;

        /// <summary>
        /// Managed shared component values are read through this EntityManager, so the job has to
        /// be run on the main thread of the same world.
        /// </summary>
        public EntityManager EntityManager;

        /// <summary>
        /// AppendToBuffer needs this entity to carry an OpponentDataOwnerIndexToId buffer when the
        /// command buffer plays back.
        /// </summary>
        public Entity AiManagementEntity;

        public EntityCommandBuffer EntityCommandBuffer;

        public NativeParallelHashMap<int, AiOpponentDataOwnerId> IndexToOpponentDataOwnerId;

        public void Execute()
        {
            IndexToOpponentDataOwnerId.Clear();

            int chunksCount = Chunks.Length;
            for (int i = 0; i < chunksCount; ++i)
            {
                ArchetypeChunk chunk = Chunks[i];

                // Chunks holding the same shared value report the same index, so the index
                // identifies the owner across chunks.
                int index = chunk.GetSharedComponentIndex(AiOpponentDataOwnerIdTypeRO);
                AiOpponentDataOwnerId ownerId = chunk.GetSharedComponentManaged(AiOpponentDataOwnerIdTypeRO, EntityManager);

                // TryAdd returns false for an index already seen, so chunks at indices 4, 4 and 7
                // append only two buffer elements.
                if (IndexToOpponentDataOwnerId.TryAdd(index, ownerId))
                {
                    EntityCommandBuffer.AppendToBuffer(AiManagementEntity, new OpponentDataOwnerIndexToId { SharedComponentIndex = index, OwnerId = ownerId });
                }
            }
        }
    }

    /// <summary>
    /// Each method returns a handle that covers the fetch work and the chunk list disposal; the
    /// filled map should only be read after that handle is complete.
    /// </summary>
    public static class AiManagerHelpersJob
    {
        // ======================================= Job Scheduler =======================================
        public static JobHandle ScheduleAiBehavioursMainEntitiesFetchingJob(World world, ref NativeParallelHashMap<AiBehaviourId, Entity> behaviourIdToAiMainEntity, in Entity aiManagementEntity, JobHandle dependency = default)
        {
            EntityManager entityManager = world.EntityManager;

            // ======================================= Query =======================================

            EntityQuery aiBehaviourEntityQuery = entityManager.CreateEntityQuery(ComponentType.ReadOnly<AiBehaviourIdContainer>());

            // ======================================= Cache =======================================

            NativeList<ArchetypeChunk> chunks = aiBehaviourEntityQuery.ToArchetypeChunkListAsync(Allocator.TempJob, out JobHandle gatherChunksJobHandle);

            // The job reads the chunk list, so it must wait for the asynchronous gather as well as
            // for the caller's dependency.
            dependency = JobHandle.CombineDependencies(dependency, gatherChunksJobHandle);

            ComponentTypeHandle<AiBehaviourIdContainer> aiBehaviourTypeRO = entityManager.GetComponentTypeHandle<AiBehaviourIdContainer>(true);
            EntityTypeHandle entityType = entityManager.GetEntityTypeHandle();

            // GetExistingSystemManaged does not create the system, so it must already exist in
            // this world before the method is called.
            AiBehavioursEndInitializationCommandBufferSystem knowledgeCommandBufferSystem = world.GetExistingSystemManaged<AiBehavioursEndInitializationCommandBufferSystem>();

            EntityCommandBuffer knowledgeCommandBuffer = knowledgeCommandBufferSystem.CreateCommandBuffer();

            // ======================================= Scheduled Job =======================================

            FetchAiBehavioursMainEntitiesJob fetchAiBehavioursMainEntitiesJob = new()
            {
                Chunks = chunks,
                AiBehaviourIdContainerTypeRO = aiBehaviourTypeRO,
                AiManagementEntity = aiManagementEntity,
                EntityType = entityType,
                EntityCommandBuffer = knowledgeCommandBuffer,
                BehaviourIdToAiMainEntity = behaviourIdToAiMainEntity
            };

            dependency = fetchAiBehavioursMainEntitiesJob.Schedule(dependency);

            // The command buffer system completes this handle before playback, so playback cannot
            // start while the job is still recording.
            knowledgeCommandBufferSystem.AddJobHandleForProducer(dependency);

            // ======================================= Dispose =======================================

            aiBehaviourEntityQuery.Dispose();

            // Disposal is scheduled after the job, so the list stays valid while the job reads it.
            dependency = chunks.Dispose(dependency);

            return dependency;
        }


        /// <summary>
        /// Fills the map with entities that have both HeatmapIdentity and FirstHeatmapTag; no
        /// command buffer is involved.
        /// </summary>
        public static JobHandle ScheduleAiBehavioursFirstHeatmapEntitiesFetchingJob(World world, ref NativeParallelHashMap<AiBehaviourId, Entity> behaviourIdToAiFirstHeatmapEntity, JobHandle dependency = default)
        {
            EntityManager entityManager = world.EntityManager;

            // ======================================= Query =======================================

            EntityQuery firstHeatmapEntityQuery = entityManager.CreateEntityQuery(ComponentType.ReadOnly<HeatmapIdentity>(), ComponentType.ReadOnly<FirstHeatmapTag>());

            // ======================================= Cache =======================================

            NativeList<ArchetypeChunk> firstHeatmapChunks = firstHeatmapEntityQuery.ToArchetypeChunkListAsync(Allocator.TempJob, out JobHandle gatherFirstHeatmapChunksJobHandle);

            dependency = JobHandle.CombineDependencies(dependency, gatherFirstHeatmapChunksJobHandle);

            ComponentTypeHandle<HeatmapIdentity> heatmapIdentityTypeRO = entityManager.GetComponentTypeHandle<HeatmapIdentity>(true);
            EntityTypeHandle entityType = entityManager.GetEntityTypeHandle();

            // ======================================= Scheduled Job =======================================

            JobHandle fetchAiBehavioursFirstHeatmapEntitiesJob = new FetchAiBehavioursHeatmapEntitiesJob
            {
                chunks = firstHeatmapChunks,
                heatmapIdentityTypeRO = heatmapIdentityTypeRO,
                entityType = entityType,
                behaviourIdToAiHeatmapEntity = behaviourIdToAiFirstHeatmapEntity
            }.Schedule(dependency);

            dependency = JobHandle.CombineDependencies(dependency, fetchAiBehavioursFirstHeatmapEntitiesJob);

            // ======================================= Dispose =======================================

            dependency = firstHeatmapChunks.Dispose(dependency);
            firstHeatmapEntityQuery.Dispose();

            return dependency;
        }


        /// <summary>
        /// Same flow as the first-heatmap method, but filtered on SecondHeatmapTag and writing into
        /// the second map.
        /// </summary>
        public static JobHandle ScheduleAiBehavioursSecondHeatmapEntitiesFetchingJob(World world, ref NativeParallelHashMap<AiBehaviourId, Entity> behaviourIdToAiSecondHeatmapEntity, JobHandle dependency = default)
        {
            EntityManager entityManager = world.EntityManager;

            // ======================================= Query =======================================

            EntityQuery secondHeatmapEntityQuery = entityManager.CreateEntityQuery(ComponentType.ReadOnly<HeatmapIdentity>(), ComponentType.ReadOnly<SecondHeatmapTag>());

            // ======================================= Cache =======================================

            NativeList<ArchetypeChunk> secondHeatmapChunks = secondHeatmapEntityQuery.ToArchetypeChunkListAsync(Allocator.TempJob, out JobHandle gatherSecondHeatmapChunksJobHandle);

            dependency = JobHandle.CombineDependencies(dependency, gatherSecondHeatmapChunksJobHandle);

            ComponentTypeHandle<HeatmapIdentity> heatmapIdentityTypeRO = entityManager.GetComponentTypeHandle<HeatmapIdentity>(true);
            EntityTypeHandle entityType = entityManager.GetEntityTypeHandle();
            // ======================================= Scheduled Job =======================================

            JobHandle fetchAiBehavioursSecondHeatmapEntitiesJob = new FetchAiBehavioursHeatmapEntitiesJob
            {
                chunks = secondHeatmapChunks,
                heatmapIdentityTypeRO = heatmapIdentityTypeRO,
                entityType = entityType,
                behaviourIdToAiHeatmapEntity = behaviourIdToAiSecondHeatmapEntity
            }.Schedule(dependency);

            dependency = JobHandle.CombineDependencies(dependency, fetchAiBehavioursSecondHeatmapEntitiesJob);

            // ======================================= Dispose =======================================

            dependency = secondHeatmapChunks.Dispose(dependency);
            secondHeatmapEntityQuery.Dispose();

            return dependency;
        }

        /// <summary>
        /// Unlike the other methods, this one completes the dependency and runs the job on the
        /// calling thread, because managed shared component reads go through the EntityManager; the
        /// map is already filled when it returns.
        /// </summary>
        public static JobHandle ScheduleAiOpponentDataOwnerIdIndexFetchingJob(World world, ref NativeParallelHashMap<int, AiOpponentDataOwnerId> indexToOpponentDataOwnerId, in Entity aiManagementEntity, JobHandle dependency = default)
        {
            EntityManager entityManager = world.EntityManager;

            // ======================================= Query =======================================

            EntityQuery entityQuery = entityManager.CreateEntityQuery(ComponentType.ReadOnly<AiOpponentDataOwnerId>());

            // ======================================= Cache =======================================

            NativeList<ArchetypeChunk> chunks = entityQuery.ToArchetypeChunkListAsync(Allocator.TempJob, out JobHandle gatherChunksJobHandle);

            dependency = JobHandle.CombineDependencies(dependency, gatherChunksJobHandle);

            SharedComponentTypeHandle<AiOpponentDataOwnerId> aiOpponentDataOwnerIdTypeRO = entityManager.GetSharedComponentTypeHandle<AiOpponentDataOwnerId>();

            AiBehavioursEndInitializationCommandBufferSystem knowledgeCommandBufferSystem = world.GetExistingSystemManaged<AiBehavioursEndInitializationCommandBufferSystem>();

            EntityCommandBuffer knowledgeCommandBuffer = knowledgeCommandBufferSystem.CreateCommandBuffer();

            // ======================================= Scheduled Job =======================================

            FetchAiOpponentDataOwnerIdIndexJob fetchAiOpponentDataOwnerIdIndexJob = new()
            {
                AiManagementEntity = aiManagementEntity,
                AiOpponentDataOwnerIdTypeRO = aiOpponentDataOwnerIdTypeRO,
                Chunks = chunks,
                EntityCommandBuffer = knowledgeCommandBuffer,
                EntityManager = entityManager,
                IndexToOpponentDataOwnerId = indexToOpponentDataOwnerId
            };

            // Run reads Chunks at once, so the caller's work and the chunk gathering must both be
            // finished first.
            dependency.Complete();
            fetchAiOpponentDataOwnerIdIndexJob.Run();

            // Recording has already finished on this thread, so the registered handle adds no
            // further wait before playback.
            knowledgeCommandBufferSystem.AddJobHandleForProducer(dependency);

            // ======================================= Dispose =======================================

            entityQuery.Dispose();

            // The returned handle still has one pending step: disposing the chunk list.
            dependency = chunks.Dispose(dependency);

            return dependency;
        }
    }
}
