/*
 * Collects, after the fixed step, one DynamicsExportInfos per active entity that carries the
 * export tag along with dynamics, collider, blob-container and infos components, into a hash map
 * keyed by entity. The map lives in a double-buffered container that holds two persistent maps.
 * OnUpdate takes the map to fill from PrepareDataBufferingScheduling, clears it and grows it to
 * the entity count, then schedules a parallel chunk job that writes into it. It then returns the
 * map with the job handle through EndDataBufferingScheduling. TryReadDynamicsInfos reads through
 * the same container, slot 0 for the current frame and slot 1 for the previous one, while the
 * three tag structs only mark which entities the dynamics systems pick up.
 */
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Drasario.DOTS;

namespace Drasario.Physics.Dynamics
{
    /// <summary>
    /// Marks a dynamics entity whose state is exported each fixed step by DynamicsExportSystem.
    /// </summary>
    public struct DynamicsInfosExportTag : IComponentData
    {
    }

    /// <summary>
    /// Marks a dynamics entity simulated by the constrained dynamics systems.
    /// </summary>
    public struct ConstrainedDynamicsTag : IComponentData
    {
    }

    /// <summary>
    /// Marks a carry collider that moves in the second pass, after the carry colliders it may be
    /// carried by.
    /// </summary>
    public struct AfterCarryColliderTag : IComponentData
    {
    }

    /// <summary>
    /// Gathers a DynamicsExportInfos per exported entity after the fixed step, double buffered so
    /// the main thread reads the current or the previous frame without waiting on the writer.
    /// </summary>
    [UpdateInGroup(typeof(ExportSystemGroup))]
    [RequireMatchingQueriesForUpdate]
    [BurstCompile]
    public partial struct DynamicsExportSystem : ISystem
    {
        /// <summary>
        /// Starting capacity of each of the two maps; OnUpdate raises it once the query matches
        /// more entities.
        /// </summary>
        private const int INITIAL_CAPACITY = 64;

        /// <summary>
        /// Built in OnCreate. The entity count that sizes the map and the chunks the job walks both
        /// come from this query, so they always cover the same entities.
        /// </summary>
        private EntityQuery _dynamicsInfosQuery;

        /// <summary>
        /// Owns both maps, allocated with Allocator.Persistent in OnCreate and released by Dispose
        /// in OnDestroy.
        /// </summary>
        private DoubleBufferedJobifiedDataContainer<UnsafeParallelHashMap<Entity, DynamicsExportInfos>> _bufferedDynamicsInfosPerEntityContainer;

        /// <summary>
        /// Read-only handles created once in OnCreate and refreshed at the top of every OnUpdate
        /// before the job receives them.
        /// </summary>
        private ComponentTypeHandle<DynamicsComponentData> _dynamicsComponentDataTypeRO;
        private ComponentTypeHandle<PhysicsCollider> _physicsColliderTypeRO;
        private ComponentTypeHandle<DynamicsDataBlobContainer> _dynamicsDataBlobContainerTypeRO;
        private ComponentTypeHandle<DynamicsInfosComponentData> _dynamicsInfosComponentDataTypeRO;

        /// <summary>
        /// Returns false with default infos when the container has no cached map for the requested
        /// slot or the entity was not exported in that frame; usePreviousFrame selects slot 1
        /// instead of 0.
        /// </summary>
        internal bool TryReadDynamicsInfos(Entity entity, out DynamicsExportInfos dynamicsInfos, bool usePreviousFrame)
        {
            if (_bufferedDynamicsInfosPerEntityContainer.TryReadCachedData(out UnsafeParallelHashMap<Entity, DynamicsExportInfos> infos, usePreviousFrame ? 1u : 0u))
            {
                return infos.TryGetValue(entity, out dynamicsInfos);
            }
            dynamicsInfos = default;
            return false;
        }

        public void OnCreate(ref SystemState state)
        {
            // Resets the container before the two maps are put into its buffers.
            _bufferedDynamicsInfosPerEntityContainer = default;
            _bufferedDynamicsInfosPerEntityContainer.CachedDataBuffer0 = new UnsafeParallelHashMap<Entity, DynamicsExportInfos>(INITIAL_CAPACITY, Allocator.Persistent);
            _bufferedDynamicsInfosPerEntityContainer.CachedDataBuffer1 = new UnsafeParallelHashMap<Entity, DynamicsExportInfos>(INITIAL_CAPACITY, Allocator.Persistent);

            _dynamicsInfosQuery = state.GetEntityQuery(
                ComponentType.ReadOnly<ActivateTag>(),
                ComponentType.ReadOnly<DynamicsComponentData>(),
                ComponentType.ReadOnly<PhysicsCollider>(),
                ComponentType.ReadOnly<DynamicsDataBlobContainer>(),
                ComponentType.ReadOnly<DynamicsInfosComponentData>(),
                ComponentType.ReadOnly<DynamicsInfosExportTag>());

            // Passing true requests read-only access, matching the ReadOnly query components and
            // the job's ReadOnly fields.
            _dynamicsComponentDataTypeRO = state.GetComponentTypeHandle<DynamicsComponentData>(true);
            _physicsColliderTypeRO = state.GetComponentTypeHandle<PhysicsCollider>(true);
            _dynamicsDataBlobContainerTypeRO = state.GetComponentTypeHandle<DynamicsDataBlobContainer>(true);
            _dynamicsInfosComponentDataTypeRO = state.GetComponentTypeHandle<DynamicsInfosComponentData>(true);
        }

        public void OnDestroy(ref SystemState state)
        {
            _bufferedDynamicsInfosPerEntityContainer.Dispose();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Type handles must be refreshed each update before scheduling, since structural
            // changes between frames leave them stale.
            _dynamicsComponentDataTypeRO.Update(ref state);
            _physicsColliderTypeRO.Update(ref state);
            _dynamicsDataBlobContainerTypeRO.Update(ref state);
            _dynamicsInfosComponentDataTypeRO.Update(ref state);

            _bufferedDynamicsInfosPerEntityContainer.PrepareDataBufferingScheduling(out UnsafeParallelHashMap<Entity, DynamicsExportInfos> infosPerEntity);

            // Clear drops the entries written the last time this buffer was filled, so entities
            // that left the query do not linger; the capacity is kept.
            infosPerEntity.Clear();
            int entityCount = _dynamicsInfosQuery.CalculateEntityCount();
            // The parallel writer cannot grow the map.
            if (entityCount > infosPerEntity.Capacity)
            {
                // Grows to at least double so that small increases do not resize every frame: with
                // capacity 64 and 100 entities the new capacity is max(100, 128) = 128, and with
                // 300 entities it is 300.
                infosPerEntity.Capacity = math.max(entityCount, infosPerEntity.Capacity * 2);
            }

            // The job's handle becomes the system dependency, so later systems touching these
            // components wait for it.
            state.Dependency = new DynamicsExportInfosJob
            {
                EntityTypeHandle = state.GetEntityTypeHandle(),
                DynamicsComponentDataTypeRO = _dynamicsComponentDataTypeRO,
                PhysicsColliderTypeRO = _physicsColliderTypeRO,
                DynamicsDataBlobContainerTypeRO = _dynamicsDataBlobContainerTypeRO,
                DynamicsInfosComponentDataTypeRO = _dynamicsInfosComponentDataTypeRO,
                DynamicsInfosPerEntity = infosPerEntity.AsParallelWriter(),
            }.ScheduleParallel(_dynamicsInfosQuery, state.Dependency);

            // The filled map is handed back together with the job's handle; the job may still be
            // writing into it when OnUpdate returns.
            _bufferedDynamicsInfosPerEntityContainer.EndDataBufferingScheduling(infosPerEntity, state.Dependency);
        }

        [BurstCompile]
        private struct DynamicsExportInfosJob : IJobChunk
        {
            [ReadOnly] public EntityTypeHandle EntityTypeHandle;
            [ReadOnly] public ComponentTypeHandle<DynamicsComponentData> DynamicsComponentDataTypeRO;
            [ReadOnly] public ComponentTypeHandle<PhysicsCollider> PhysicsColliderTypeRO;
            [ReadOnly] public ComponentTypeHandle<DynamicsDataBlobContainer> DynamicsDataBlobContainerTypeRO;
            [ReadOnly] public ComponentTypeHandle<DynamicsInfosComponentData> DynamicsInfosComponentDataTypeRO;

            public UnsafeParallelHashMap<Entity, DynamicsExportInfos>.ParallelWriter DynamicsInfosPerEntity;

            /// <summary>
            /// Copies the four components of each entity in the chunk into a new
            /// DynamicsExportInfos and adds it under that entity.
            /// </summary>
            public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
            {
                var entities = chunk.GetNativeArray(EntityTypeHandle);
                var dynamics = chunk.GetNativeArray(ref DynamicsComponentDataTypeRO);
                var colliders = chunk.GetNativeArray(ref PhysicsColliderTypeRO);
                var blobs = chunk.GetNativeArray(ref DynamicsDataBlobContainerTypeRO);
                var infos = chunk.GetNativeArray(ref DynamicsInfosComponentDataTypeRO);

                for (int i = 0, count = chunk.Count; i < count; i++)
                {
                    var dynamicsComponentData = dynamics[i];
                    var physicsCollider = colliders[i];
                    var blob = blobs[i];
                    var info = infos[i];
                    // TryAdd keeps any existing value for a key. Because the map was cleared and
                    // each entity appears once in the query, every entity is added exactly once.
                    DynamicsInfosPerEntity.TryAdd(entities[i], new DynamicsExportInfos(in dynamicsComponentData, in physicsCollider, in blob, in info));
                }
            }
        }
    }
}
