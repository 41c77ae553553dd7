/*
 * Casts a collider for each entity that has ColliderCastComponentData and ActivateTag, in
 * parallel, after the group's other systems. The job writes each hit back into the component, or
 * clears it when no cast is requested. The system updates only when such entities and the physics
 * world singleton both exist.
 */
using Drasario.DOTS;
using Drasario.Physics.DOTS;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Physics;
using Unity.Physics.Systems;

namespace Drasario.Physics.Dynamics
{
    [UpdateInGroup(typeof(RaycastSystemGroup), OrderLast = true)]
    [BurstCompile]
    public partial struct ColliderCastComponentSystem : ISystem
    {
        EntityQuery _colliderCastEntityQuery;

        [BurstCompile]
        partial struct ColliderCastJob : IJobEntity
        {
            /// <summary>
            /// Read-only, so parallel job instances can share one physics world.
            /// </summary>
            [ReadOnly]internal PhysicsWorld PhysicsWorld;
            
            [BurstCompile]
            public void Execute(ref ColliderCastComponentData colliderCastComponentData)
            {
                if (colliderCastComponentData.NeedColliderCast)
                {
                    ColliderCastHit hit;
                    // The boolean result is ignored; the component receives the hit struct either
                    // way.
                    PhysicsWorld.CastCollider(colliderCastComponentData.ColliderCastInput, out hit);
                    colliderCastComponentData.ApplyColliderCastResult(hit);
                }
                else
                {
                    // Clearing keeps earlier results out of components whose cast is switched off.
                    colliderCastComponentData.Clear();
                }
            }
        }
        
        public void OnCreate(ref SystemState state)
        {
            _colliderCastEntityQuery = state.GetEntityQuery(new EntityQueryDesc
            {
                All= new ComponentType[]
                {
                    ComponentType.ReadWrite<ColliderCastComponentData>(),
                    ComponentType.ReadOnly<ActivateTag>(),
                },
            });
            state.RequireForUpdate(_colliderCastEntityQuery);
            state.RequireForUpdate<PhysicsWorldSingleton>();
        }

        public void OnUpdate(ref SystemState state)
        {
            var physicsWorldSingleton = SystemAPI.GetSingleton<PhysicsWorldSingleton>();
            
            var colliderCastJob = new ColliderCastJob
            {
                PhysicsWorld = physicsWorldSingleton.PhysicsWorld,
            };
            // Chaining on state.Dependency orders this job after earlier jobs and lets later
            // systems wait on it.
            state.Dependency = colliderCastJob.ScheduleParallel(_colliderCastEntityQuery,state.Dependency);
        }
    }
}
