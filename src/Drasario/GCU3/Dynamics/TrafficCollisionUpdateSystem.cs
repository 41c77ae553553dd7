/*
 * Records when each active traffic car last touched another vehicle. For every entity in the
 * query, the job walks its stateful collision events and, for any event that is not an exit and
 * whose other entity has VehicleDynamicsComponentData, writes the car's current dynamics
 * ElapsedTime into LastVehicleCollisionTime. OnCreate builds the query and the type handles once.
 * OnUpdate refreshes them and schedules the chunk job in parallel, chained on state.Dependency.
 */
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

using Drasario.DOTS;
using Drasario.Physics.Dynamics;
using Drasario.Physics.DOTS;
using Drasario.Vehicle.DOTS;

namespace Drasario.GCU3.Dynamics
{
    [UpdateInGroup(typeof(CollisionSystemGroup))]
    [BurstCompile]
    public partial struct TrafficCollisionUpdateSystem : ISystem
    {
        /// <summary>
        /// Matches only entities that have all four components; ActivateTag is listed as a filter
        /// and its data is never read.
        /// </summary>
        private EntityQuery _trafficCarQuery;
        public ComponentTypeHandle<TrafficDynamicsComponentData> _trafficDynamicsComponentDataTypeRW;
        public BufferTypeHandle<StatefulCollisionEvent> _statefulCollisionEventTypeRO;
        public ComponentTypeHandle<DynamicsComponentData> _dynamicsComponentDataTypeRO;
        public ComponentLookup<VehicleDynamicsComponentData> _vehicleDynamicsComponentDataFromEntityRO;

        public void OnCreate(ref SystemState state)
        {
            _trafficCarQuery = state.GetEntityQuery(new EntityQueryDesc[]
            {
                new()
                {
                    All = new ComponentType[]
                    {
                        ComponentType.ReadWrite<TrafficDynamicsComponentData>(),
                        ComponentType.ReadOnly<StatefulCollisionEvent>(),
                        ComponentType.ReadOnly<DynamicsComponentData>(),
                        ComponentType.ReadOnly<ActivateTag>(),
                    }
                }
            });

            // Passing false requests write access, which the job needs to store the collision
            // time; the other handles and the lookup pass true for read-only.
            _trafficDynamicsComponentDataTypeRW = state.GetComponentTypeHandle<TrafficDynamicsComponentData>(false);
            _statefulCollisionEventTypeRO = state.GetBufferTypeHandle<StatefulCollisionEvent>(true);
            _dynamicsComponentDataTypeRO = state.GetComponentTypeHandle<DynamicsComponentData>(true);
            _vehicleDynamicsComponentDataFromEntityRO = state.GetComponentLookup<VehicleDynamicsComponentData>(true);

            // OnUpdate is skipped entirely while no entity matches the query.
            state.RequireForUpdate(_trafficCarQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Handles and the lookup cached in OnCreate must be refreshed every update before
            // being copied into the job; structural changes since the last frame would otherwise
            // leave them stale.
            _trafficDynamicsComponentDataTypeRW.Update(ref state);
            _statefulCollisionEventTypeRO.Update(ref state);
            _dynamicsComponentDataTypeRO.Update(ref state);
            _vehicleDynamicsComponentDataFromEntityRO.Update(ref state);

            var jobHandle = new TrafficCollisionUpdateJob
            {
                TrafficDynamicsComponentDataTypeRW = _trafficDynamicsComponentDataTypeRW,
                EntityTypeHandle = state.GetEntityTypeHandle(),
                StatefulCollisionEventTypeRO = _statefulCollisionEventTypeRO,
                DynamicsComponentDataTypeRO = _dynamicsComponentDataTypeRO,
                VehicleDynamicsComponentDataFromEntityRO = _vehicleDynamicsComponentDataFromEntityRO,
                
            }.ScheduleParallel(_trafficCarQuery, state.Dependency);
            
            // Publishing the job handle makes later systems that touch the same components wait
            // for this job.
            state.Dependency = jobHandle;
        }

        private struct TrafficCollisionUpdateJob : IJobChunk
        {
            /// <summary>
            /// Each chunk writes only the elements of its own entities, so parallel chunk
            /// executions write disjoint data.
            /// </summary>
            [NativeDisableParallelForRestriction]
            public ComponentTypeHandle<TrafficDynamicsComponentData> TrafficDynamicsComponentDataTypeRW;

            [ReadOnly]
            public EntityTypeHandle EntityTypeHandle;

            [ReadOnly]
            public BufferTypeHandle<StatefulCollisionEvent> StatefulCollisionEventTypeRO;

            [ReadOnly]
            public ComponentTypeHandle<DynamicsComponentData> DynamicsComponentDataTypeRO;

            [ReadOnly]
            public ComponentLookup<VehicleDynamicsComponentData> VehicleDynamicsComponentDataFromEntityRO;
            /// <summary>
            /// Runs once per matching chunk and iterates over every entity in it; the enabled mask
            /// is not consulted.
            /// </summary>
            public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
            {
                NativeArray<TrafficDynamicsComponentData> ncaTrafficDynamicsComponentData = chunk.GetNativeArray(ref TrafficDynamicsComponentDataTypeRW);
                NativeArray<Entity> ncaEntity = chunk.GetNativeArray(EntityTypeHandle);
                BufferAccessor<StatefulCollisionEvent> ncaStatefulCollisionEvent = chunk.GetBufferAccessor(ref StatefulCollisionEventTypeRO);
                NativeArray<DynamicsComponentData> ncaDynamicsComponentData = chunk.GetNativeArray(ref DynamicsComponentDataTypeRO);

                int chunkEntityCount = chunk.Count;
                for (int entityIndex = 0; entityIndex < chunkEntityCount; entityIndex++)
                {
                    // This is a local copy; changes reach the chunk only through the write-back
                    // after the event loop.
                    var trafficDynamicsComponentData = ncaTrafficDynamicsComponentData[entityIndex];
                    var entity = ncaEntity[entityIndex];
                    var aStatefulCollisionEvent = ncaStatefulCollisionEvent[entityIndex];
                    var dynamicsComponentData = ncaDynamicsComponentData[entityIndex];

                    int collisionCount = aStatefulCollisionEvent.Length;
                    for (int collisionIndex = 0; collisionIndex < collisionCount; ++collisionIndex)
                    {
                        var collision = aStatefulCollisionEvent[collisionIndex];

                        // A collision event can list this car as either EntityA or EntityB, so
                        // whichever side is not the car is the other participant.
                        Entity collidingEntity = collision.EntityA == entity ? collision.EntityB : collision.EntityA;

                        // Entered and ongoing contacts both refresh the timestamp, so it keeps
                        // advancing while two vehicles stay in contact. Several matching events in
                        // one frame all write the same ElapsedTime, so their order does not
                        // matter.
                        if (VehicleDynamicsComponentDataFromEntityRO.HasComponent(collidingEntity) && collision.CollidingState != EventCollidingState.Exit)
                        {
                            // This holds an absolute elapsed time; the time
                            // since the hit is the current elapsed time minus this value.
                            trafficDynamicsComponentData.NativeTrafficDynamics.LastVehicleCollisionTime = dynamicsComponentData.NativeDynamics.ElapsedTime;
                        }
                    }
                    // The write-back is unconditional, so entities with no qualifying collision
                    // get their unchanged value stored again.
                    ncaTrafficDynamicsComponentData[entityIndex] = trafficDynamicsComponentData;
                }
            }
        }
    }
}
