/*
 * Advances the traffic vehicle dynamics once per fixed step for every activated traffic entity.
 * OnCreate builds the entity query and sets what must exist before the system runs. OnUpdate reads
 * the physics world and the fixed delta time from singletons and passes them to a job that runs
 * over the query in parallel. For each entity, the job calls PreUpdate, then Update and then
 * PostSimulate on its traffic dynamics.
 */
using Drasario.DOTS;
using Drasario.Physics.DOTS;
using Drasario.Physics.Dynamics;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Physics;
using Unity.Physics.Systems;

namespace Drasario.GCU3.Dynamics.System
{
    /// <summary>
    /// Responsible for running traffic vehicle dynamics simulation
    /// </summary>
    [UpdateInGroup(typeof(Drasario.Physics.Dynamics.DynamicsUpdateSystemGroup))]
    [UpdateAfter(typeof(Drasario.Physics.DOTS.ConstrainedDynamicsUpdateSystemGroup))]
    [RequireMatchingQueriesForUpdate]
    [BurstCompile]
    public partial struct TrafficDynamicsUpdateSystem : ISystem
    {
        /// <summary>
        /// Built once in OnCreate and used both as an update requirement and as the job's
        /// scheduling query, so ActivateTag limits which entities run even though Execute never
        /// takes it.
        /// </summary>
        EntityQuery _trafficEntityQuery;
        
        public void OnCreate(ref SystemState state)
        {
            _trafficEntityQuery = state.GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadWrite<DynamicsComponentData>(),
                    ComponentType.ReadWrite<TrafficDynamicsComponentData>(),
                    ComponentType.ReadOnly<DynamicsDataBlobContainer>(),
                    ComponentType.ReadOnly<TrafficDynamicsDataBlobContainer>(),
                    ComponentType.ReadOnly<ActivateTag>()
                }
            });
            
            // Together these three requirements keep OnUpdate from running while any is missing,
            // so the GetSingleton calls there always find their singleton.
            state.RequireForUpdate(_trafficEntityQuery);
            state.RequireForUpdate<PhysicsWorldSingleton>();
            state.RequireForUpdate<FixedDeltaTimeComponentData>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var physicsWorldSingleton = SystemAPI.GetSingleton<PhysicsWorldSingleton>();
            var deltaTimeContainer = SystemAPI.GetSingleton<FixedDeltaTimeComponentData>();
            
            // The job is chained after the incoming dependency, and its handle is stored back so
            // that later systems using these components wait for it.
            state.Dependency = new TrafficDynamicsUpdateJob
            {
                DeltaTime = deltaTimeContainer.DeltaTime,
                PhysicsWorld = physicsWorldSingleton.PhysicsWorld,
            }.ScheduleParallel(_trafficEntityQuery, state.Dependency);
        }
        
        [BurstCompile]
        private partial struct TrafficDynamicsUpdateJob : IJobEntity
        {
            /// <summary>
            /// Comes from the fixed-step singleton and is shared by every entity in one update.
            /// </summary>
            [ReadOnly] internal float DeltaTime;
            [ReadOnly] internal PhysicsWorld PhysicsWorld;
            
            [BurstCompile]
            public void Execute(
                [NoAlias] ref DynamicsComponentData dynamicsComponentData,
                [NoAlias] ref TrafficDynamicsComponentData trafficDynamicsComponentData,
                [NoAlias] in DynamicsDataBlobContainer dynamicsDataBlobContainer,
                [NoAlias] in TrafficDynamicsDataBlobContainer trafficDynamicsDataBlobContainer
                )
            {
                // PreUpdate runs even while the simulation is paused and is the only step given
                // the physics world.
                trafficDynamicsComponentData.NativeTrafficDynamics.PreUpdate(
                    ref dynamicsComponentData.NativeDynamics,
                    DeltaTime,
                    PhysicsWorld);
                
                // While paused, only the PreUpdate call above runs for this entity.
                if (!dynamicsComponentData.NativeDynamics.IsSimulationPaused)
                {
                    trafficDynamicsComponentData.NativeTrafficDynamics.Update(
                        ref dynamicsComponentData.NativeDynamics,
                        dynamicsDataBlobContainer.BlobReference,
                        trafficDynamicsDataBlobContainer.BlobReference,
                        DeltaTime);

                    // Runs after Update has changed the shared dynamics state in the same step.
                    trafficDynamicsComponentData.NativeTrafficDynamics.PostSimulate(
                        ref dynamicsComponentData.NativeDynamics,
                        DeltaTime,
                        dynamicsDataBlobContainer.BlobReference,
                        trafficDynamicsDataBlobContainer.BlobReference);
                }
            }
        }
    }
}
