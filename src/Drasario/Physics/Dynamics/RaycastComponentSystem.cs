/*
 * Runs last in RaycastSystemGroup and, for every active entity with raycast data, either casts
 * that entity's ray against the current physics world or clears its stored result. OnCreate
 * requires both matching entities and the physics world singleton, so OnUpdate runs only when both
 * exist. OnUpdate hands the world to a Burst-compiled parallel job.
 */
using Drasario.DOTS;
using Drasario.Physics.DOTS;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Physics;

namespace Drasario.Physics.Dynamics
{
    [UpdateInGroup(typeof(RaycastSystemGroup), OrderLast = true)]
    [BurstCompile]
    public partial struct RaycastComponentSystem : ISystem
    {
        private EntityQuery _raycastEntityQuery;

        public void OnCreate(ref SystemState state)
        {

            // Raycast data is writable because the job stores results or clears it. ActivateTag
            // limits the work to tagged entities.
            _raycastEntityQuery = state.GetEntityQuery(ComponentType.ReadWrite<RaycastComponentData>(),
                ComponentType.ReadOnly<ActivateTag>());
            
            state.RequireForUpdate(_raycastEntityQuery);
            state.RequireForUpdate<PhysicsWorldSingleton>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var physicsWorldSingleton = SystemAPI.GetSingleton<PhysicsWorldSingleton>();
            var job = new RaycastJob()
            {
                PhysicsWorld = physicsWorldSingleton.PhysicsWorld,
            };

            // Scheduling with the explicit query ties the job to the activate tag, and chaining on
            // Dependency orders it after earlier jobs.
            state.Dependency = job.ScheduleParallel(_raycastEntityQuery, state.Dependency);
        }

        [BurstCompile]
        private partial struct RaycastJob : IJobEntity
        {
            /// <summary>
            /// Read-only access lets parallel job instances share one physics world.
            /// </summary>
            [ReadOnly] internal PhysicsWorld PhysicsWorld;
                
            [BurstCompile]
            public void Execute(
                ref RaycastComponentData raycastComponentData)
            {
                // Entities not asking for a ray have their data cleared each update instead of
                // keeping an old result.
                if (raycastComponentData.NeedRaycast)
                {
                    // The cast uses the input stored on the component, and the resulting hit is
                    // passed straight to the component.
                    PhysicsWorld.CastRay(raycastComponentData.RaycastInput, out RaycastHit hit);
                    raycastComponentData.ApplyRaycastResult(hit);
                }
                else
                {
                    raycastComponentData.Clear();
                }
            }
        }
    }
}
