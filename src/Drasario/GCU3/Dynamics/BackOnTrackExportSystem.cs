/*
 * Builds, each update after the dynamics export system, a per-entity snapshot of the back-on-track
 * context state, its ratio and whether a collision rejection filter is pending. OnUpdate asks the
 * double-buffered container for a writable hash map, clears and enlarges it, then schedules a
 * parallel job over the query to fill it. The map and the job handle are then handed back to the
 * container. TryReadBackOnTrackExportInfos reads one of the container's two cached maps, chosen by
 * index. OnCreate must allocate both maps before any update, and OnDestroy disposes the container.
 */
using Drasario.DOTS;
using Drasario.Physics.DOTS;
using Drasario.Vehicle.DOTS;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Drasario.GCU3.Dynamics
{
    public readonly struct BackOnTrackExportInfos
    {
        public readonly ContextState ContextState;
        public readonly float ContextRatio;
        public readonly bool IsColliderRejectionFilterActive;

        public BackOnTrackExportInfos(in BackOnTrackExecutionContextComponentData backOnTrackExecutionContextComponentData, in CollisionsRejectionFilterComponentData collisionsRejectionFilterComponentData)
        {
            ContextState = backOnTrackExecutionContextComponentData.NativeBackOnTrackExecutionContext.NativeContext.State;
            ContextRatio = backOnTrackExecutionContextComponentData.NativeBackOnTrackExecutionContext.NativeContext.GetRatio();
            // The flag is true for any non-zero CollisionFilterToRejectNext, not only for a
            // particular filter value.
            IsColliderRejectionFilterActive = collisionsRejectionFilterComponentData.CollisionFilterToRejectNext != 0;
        }
    }

    [UpdateInGroup(typeof(PostTransformSystemGroup))]
    [UpdateAfter(typeof(Drasario.Vehicle.DOTS.DynamicsExportUpdateSystem))]
    [BurstCompile]
    public partial struct BackOnTrackExportSystem : ISystem
    {
        /// <summary>
        /// Starting size of each of the two maps; OnUpdate raises a map's capacity when the query
        /// holds more entities.
        /// </summary>
        private const int BUFFERS_INITIAL_CAPACITY = 16; 
        
        private EntityQuery _backOnTrackContextInfosQuery;
        private DoubleBufferedJobifiedDataContainer<UnsafeParallelHashMap<Entity, BackOnTrackExportInfos>> _bufferedBackOnTrackExportInfosPerEntityContainer;

        /// <summary>
        /// Returns false with a default snapshot when the container yields no cached map, the map
        /// is not created, or the entity has no entry; usePreviousFrame true passes index 1 to the
        /// container, false passes index 0.
        /// </summary>
        public bool TryReadBackOnTrackExportInfos(Entity entity, out BackOnTrackExportInfos backOnTrackExportInfos, bool usePreviousFrame = true)
        {
            if (_bufferedBackOnTrackExportInfosPerEntityContainer.TryReadCachedData(out var contactsInfosPerEntity, (uint)(usePreviousFrame ? 1 : 0)) && contactsInfosPerEntity.IsCreated)
            {
                return contactsInfosPerEntity.TryGetValue(entity, out backOnTrackExportInfos);
            }

            backOnTrackExportInfos = default;
            return false;
        }
        
        public void OnCreate(ref SystemState systemState)
        {
            _bufferedBackOnTrackExportInfosPerEntityContainer = new DoubleBufferedJobifiedDataContainer<UnsafeParallelHashMap<Entity, BackOnTrackExportInfos>>();
            // Persistent allocation lets both maps live across frames rather than being freed at
            // frame end.
            _bufferedBackOnTrackExportInfosPerEntityContainer.CachedDataBuffer0 = new UnsafeParallelHashMap<Entity, BackOnTrackExportInfos>(BUFFERS_INITIAL_CAPACITY, Allocator.Persistent);
            _bufferedBackOnTrackExportInfosPerEntityContainer.CachedDataBuffer1 = new UnsafeParallelHashMap<Entity, BackOnTrackExportInfos>(BUFFERS_INITIAL_CAPACITY, Allocator.Persistent);

            _backOnTrackContextInfosQuery = systemState.GetEntityQuery(
                ComponentType.ReadOnly<ActivateTag>(),
                ComponentType.ReadOnly<BackOnTrackExecutionContextComponentData>(),
                ComponentType.ReadOnly<CollisionsRejectionFilterComponentData>());
            
            // The system does not update while no entity has all three components.
            systemState.RequireForUpdate(_backOnTrackContextInfosQuery);
        }

        public void OnDestroy(ref SystemState systemState)
        {
            _bufferedBackOnTrackExportInfosPerEntityContainer.Dispose();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState systemState)
        {
            // When the container provides no writable map, nothing is scheduled this frame.
            if (!_bufferedBackOnTrackExportInfosPerEntityContainer.PrepareDataBufferingScheduling(out var backOnTrackExportInfosPerEntity))
            {
                return;
            }
            
            // Clearing drops entries of entities that left the query, so the map holds only this
            // run's entities.
            backOnTrackExportInfosPerEntity.Clear();
            
            var entityCount = _backOnTrackContextInfosQuery.CalculateEntityCount();
            // Capacity must be set before scheduling because the parallel writer cannot grow the
            // map; at least doubling limits resizes, e.g. capacity 16 with 20 entities gives
            // max(20, 32) = 32, while 100 entities gives 100.
            if (entityCount > backOnTrackExportInfosPerEntity.Capacity)
            {
                var newCapacity = math.max(entityCount, backOnTrackExportInfosPerEntity.Capacity * 2);
                backOnTrackExportInfosPerEntity.Capacity = newCapacity;
            }
            
            var backOnTrackExportJob = new BackOnTrackExportJob()
            {
                BackOnTrackExportInfosPerEntity = backOnTrackExportInfosPerEntity.AsParallelWriter()
            };
            
            // The job runs over this query, so entities also need ActivateTag even though Execute
            // does not read it.
            systemState.Dependency = backOnTrackExportJob.ScheduleParallel(_backOnTrackContextInfosQuery, systemState.Dependency);

            // Passing systemState.Dependency ties the map to the job just scheduled to write it.
            _bufferedBackOnTrackExportInfosPerEntityContainer.EndDataBufferingScheduling(backOnTrackExportInfosPerEntity, systemState.Dependency);
        }
        
        [BurstCompile]
        public partial struct BackOnTrackExportJob : IJobEntity
        {
            public UnsafeParallelHashMap<Entity, BackOnTrackExportInfos>.ParallelWriter BackOnTrackExportInfosPerEntity;
            
            [BurstCompile]
            public void Execute(Entity entity, in BackOnTrackExecutionContextComponentData backOnTrackExecutionContextComponentData, in CollisionsRejectionFilterComponentData collisionsRejectionFilterComponentData)
            {
                // Each entity is visited once per run, so TryAdd finds no existing key; an entry
                // already present would be left unchanged.
                BackOnTrackExportInfosPerEntity.TryAdd(entity, new BackOnTrackExportInfos(backOnTrackExecutionContextComponentData, collisionsRejectionFilterComponentData));
            }
        }
    }
}
