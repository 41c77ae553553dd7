/*
 * Each update, this system collects the racing-line state of every entity that also carries
 * traffic dynamics data into a hash map keyed by entity, and exposes it through a buffering
 * container. OnStartRunning gives the container its map and OnStopRunning disposes it, so the
 * cache exists only while the system runs. OnUpdate takes a buffer from the container, schedules a
 * job to fill it, and then returns the buffer with the job handle.
 * TryReadTrafficRacingLineDataCache looks an entity up in the container's cached map.
 */
using Drasario.GCU3.Dynamics;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Transforms;
using Drasario.RacingLine.DOTS;
using Drasario.DOTS;

namespace Drasario.GCU3.Ai.DOTS
{
    [UpdateInGroup(typeof(RacingLineSystemGroup), OrderLast = true)]
    [UpdateAfter(typeof(CheckpointIntersectionsSystem))]
    [RequireMatchingQueriesForUpdate]
    [BurstCompile]
    public partial struct TrafficRacingLineCacheSystem : ISystem, ISystemStartStop
    {
        SimpleBufferedJobifiedDataContainer<NativeParallelHashMap<Entity, TrafficRacingLineUserData>> _trafficRacingLineUserData;
        EntityQuery _dataCacheQuery;

        /// <summary>
        /// This is only the starting capacity: the non-parallel hash map grows as TryAdd inserts
        /// beyond it.
        /// </summary>
        const int BUFFERS_INITIAL_CAPACITY = 100;

        public bool TryReadTrafficRacingLineDataCache(Entity trafficDynamicEntity, out TrafficRacingLineUserData trafficRacingLineUserData)
        {
            // The out value is set to the NULL sentinel first so that every early return leaves it
            // defined.
            trafficRacingLineUserData = TrafficRacingLineUserData.NULL;

            _trafficRacingLineUserData.ReadCachedData(out NativeParallelHashMap<Entity, TrafficRacingLineUserData> dataCache);
            // If no cached map is created, the method returns false and the output stays NULL.
            if (!dataCache.IsCreated) return false;

            if (dataCache.TryGetValue(trafficDynamicEntity, out trafficRacingLineUserData)) return true;
            // A failed TryGetValue writes a default value, so the NULL sentinel is restored.
            trafficRacingLineUserData = TrafficRacingLineUserData.NULL;
            return false;
        }

        public void OnCreate(ref SystemState state)
        {
            // TrafficDynamicsComponentData is required although the job never reads it, so only
            // traffic entities are collected. RequireMatchingQueriesForUpdate skips OnUpdate when
            // no entity matches.
            _dataCacheQuery = state.GetEntityQuery
            (
                ComponentType.ReadOnly<LocalToWorld>(),
                ComponentType.ReadOnly<RacingLineRegistration>(),
                ComponentType.ReadOnly<RacingLineNormalizedTraveledDistance>(),
                ComponentType.ReadOnly<RacingLineLap>(),
                ComponentType.ReadOnly<RacingLineLateralDeviation>(),
                ComponentType.ReadOnly<RacingLineRouteStatus>(),
                ComponentType.ReadOnly<TrafficDynamicsComponentData>()
            );
        }

        public void OnDestroy(ref SystemState state)
        {
        }

        [BurstCompile]
        partial struct RetrieveTrafficRacingLineDataJob : IJobEntity
        {
            public NativeParallelHashMap<Entity, TrafficRacingLineUserData> TrafficRacingLineUserDataToFillRW;
            [BurstCompile]
            void Execute
            (
                in Entity trafficEntity,
                in LocalToWorld localToWorld,
                in RacingLineLap racingLineLap,
                in RacingLineNormalizedTraveledDistance racingLineNormalizedTraveledDistance,
                in RacingLineRegistration racingLineRegistration,
                in RacingLineLateralDeviation racingLineLateralDeviation,
                in RacingLineRouteStatus racingLineRouteStatus
            )
            {
                var currentLapIndex = racingLineLap.CurrentLapIndex;

                LocalToWorld worldTransform = localToWorld;

                TrafficRacingLineUserData trafficRacingLineUserData = new(
                currentLapIndex,
                worldTransform.Position,
                    racingLineLateralDeviation.Value,
                    racingLineNormalizedTraveledDistance.normalizedDistance,
                    racingLineNormalizedTraveledDistance.rankingNormalizedDistance,
                    racingLineRegistration.value,
                    racingLineRouteStatus);

                // If the buffer already holds this entity, TryAdd returns false and the indexer
                // overwrites the entry, so the entity keeps its latest values.
                if (!TrafficRacingLineUserDataToFillRW.TryAdd(trafficEntity, trafficRacingLineUserData))
                    TrafficRacingLineUserDataToFillRW[trafficEntity] = trafficRacingLineUserData;
            }
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            _trafficRacingLineUserData.PrepareDataBufferingScheduling(out NativeParallelHashMap<Entity, TrafficRacingLineUserData> dataBuffer);
            // Schedule runs the job on a single thread, which the plain, non-parallel map writer
            // needs.
            state.Dependency = new RetrieveTrafficRacingLineDataJob
            {
                TrafficRacingLineUserDataToFillRW = dataBuffer
            }.Schedule(_dataCacheQuery, state.Dependency);
            // The buffer goes back with the job handle so that the container can track when
            // filling finishes.
            _trafficRacingLineUserData.EndDataBufferingScheduling(dataBuffer, state.Dependency);
        }

        public void OnStartRunning(ref SystemState state)
        {
            // The Persistent allocator lets the map outlive single frames until OnStopRunning
            // disposes it.
            _trafficRacingLineUserData.Init(new NativeParallelHashMap<Entity, TrafficRacingLineUserData>(BUFFERS_INITIAL_CAPACITY, Allocator.Persistent));
        }

        public void OnStopRunning(ref SystemState state)
        {
            _trafficRacingLineUserData.Dispose();
        }
    }
}
