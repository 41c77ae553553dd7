/*
 * Each update, a parallel job builds a GrazingContextInfos value from the
 * GrazingContextComponentData of every entity that matches the ActivateTag query, and stores it in
 * a hash map keyed by entity. Two persistent maps sit in a double-buffered container: OnUpdate
 * takes one map from it, clears and sizes it, schedules the job, and hands the map back with the
 * job handle. TryReadGrazingContextInfos looks entities up in a buffered map chosen by its flag.
 */
using Drasario.DOTS;
using Drasario.Vehicle.DOTS;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;

namespace Drasario.GCU3.Dynamics.System
{
    [UpdateInGroup(typeof(PostTransformSystemGroup))]
    [UpdateAfter(typeof(DynamicsExportUpdateSystem))]
    [BurstCompile]
    public partial struct GrazingContextExportSystem : ISystem
    {
        #region  Constants
        private const int BUFFERS_INITIAL_CAPACITY = 16;
        #endregion

        #region members
        private EntityQuery _grazingContextInfosQuery;

        private DoubleBufferedJobifiedDataContainer<UnsafeParallelHashMap<Entity, GrazingContextInfos>> _bufferedGrazingContextInfosPerEntityContainer;
        #endregion

        #region public functions
        public bool TryReadGrazingContextInfos(Entity entity, out GrazingContextInfos grazingContextInfos, bool usePreviousFrame = true)
        {
            UnsafeParallelHashMap<Entity, GrazingContextInfos> grazingContextInfosPerEntity = default;
            // The flag selects buffer index 1 when usePreviousFrame is true and 0 otherwise. If
            // the container cannot supply that map, the lookup is skipped and the method returns
            // false with a default value.
            if (_bufferedGrazingContextInfosPerEntityContainer.TryReadCachedData(out grazingContextInfosPerEntity, (uint)(usePreviousFrame ? 1 : 0)))
            {
                return grazingContextInfosPerEntity.TryGetValue(entity, out grazingContextInfos);
            }

            grazingContextInfos = default;
            return false;
        }
        #endregion

        #region public ISystem functions
        public void OnCreate(ref SystemState systemState)
        {
            // Both maps are Persistent, so they outlive individual frames and must be released by
            // the Dispose call in OnDestroy.
            _bufferedGrazingContextInfosPerEntityContainer = new DoubleBufferedJobifiedDataContainer<UnsafeParallelHashMap<Entity, GrazingContextInfos>>
            {
                CachedDataBuffer0 = new UnsafeParallelHashMap<Entity, GrazingContextInfos>(BUFFERS_INITIAL_CAPACITY, Allocator.Persistent),
                CachedDataBuffer1 = new UnsafeParallelHashMap<Entity, GrazingContextInfos>(BUFFERS_INITIAL_CAPACITY, Allocator.Persistent)
            };
            _grazingContextInfosQuery = systemState.GetEntityQuery(ComponentType.ReadOnly<ActivateTag>(),
                ComponentType.ReadOnly<GrazingContextComponentData>());
            // OnUpdate is skipped entirely while no entity matches, so the buffers are then not
            // swapped or cleared.
            systemState.RequireForUpdate(_grazingContextInfosQuery);
        }

        public void OnDestroy(ref SystemState systemState)
        {
            _bufferedGrazingContextInfosPerEntityContainer.Dispose();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState systemState)
        {
            _bufferedGrazingContextInfosPerEntityContainer.PrepareDataBufferingScheduling(out var grazingContextInfosPerEntity);
            // Clearing drops last use's entries, so entities that left the query do not linger in
            // this buffer.
            grazingContextInfosPerEntity.Clear();
            var grazingContextCount = _grazingContextInfosQuery.CalculateEntityCount();
            // A ParallelWriter cannot grow the map, so capacity must cover every entity before the
            // job runs. For example, with 40 entities and capacity 16 it becomes max(40, 32) = 40.
            // With 20 entities it becomes max(20, 32) = 32, leaving room to grow.
            if (grazingContextCount > grazingContextInfosPerEntity.Capacity)
            {
                var optimalCapacity = math.max(grazingContextCount, grazingContextInfosPerEntity.Capacity * 2);
                grazingContextInfosPerEntity.Capacity = optimalCapacity;
            }

            var grazingContextExportJob = new GrazingContextExportJob
            {
                GrazingContextInfosPerEntity = grazingContextInfosPerEntity.AsParallelWriter()
            };

            systemState.Dependency = grazingContextExportJob.ScheduleParallel(_grazingContextInfosQuery, systemState.Dependency);
            // The container receives the job handle, since the map is still being written when
            // OnUpdate returns.
            _bufferedGrazingContextInfosPerEntityContainer.EndDataBufferingScheduling(grazingContextInfosPerEntity, systemState.Dependency);
        }
        #endregion

        #region private structs
        [BurstCompile]
        public partial struct GrazingContextExportJob : IJobEntity
        {
            public UnsafeParallelHashMap<Entity, GrazingContextInfos>.ParallelWriter GrazingContextInfosPerEntity;

            [BurstCompile]
            public void Execute(Entity entity, in GrazingContextComponentData grazingContextComponentData)
            {
                // Each entity is visited once per run, so TryAdd never meets an existing key.
                GrazingContextInfosPerEntity.TryAdd(entity, new GrazingContextInfos(in grazingContextComponentData));
            }
        }
        #endregion
    }
}
