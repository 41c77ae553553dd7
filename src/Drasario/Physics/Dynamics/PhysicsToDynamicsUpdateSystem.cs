/*
 * Copies state each fixed step between Unity Physics bodies and the entity's custom dynamics
 * component, running after the physics group and before the post-physics group. Three parallel
 * jobs are chained through state.Dependency. The first feeds physics velocities into the dynamics
 * LateUpdate and writes the resulting matrix to LocalToWorld, for entities whose dynamics reports
 * CanApplyDynamicsToRigidBody. The second pushes dynamics position, rotation and velocities into
 * the physics components for the remaining entities that are not in Record mode. The third
 * subtracts carry velocities from the dynamics velocities.
 */
using Drasario.DOTS;
using Drasario.Physics;
using Drasario.Physics.Dynamics;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics.Extensions;
using Unity.Physics.Systems;
using Unity.Transforms;

namespace Drasario.Physics.Dynamics
{
    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
    [UpdateAfter(typeof(PhysicsSystemGroup))]
    [UpdateBefore(typeof(PostPhysicsUpdateSystemGroup))]
    [BurstCompile]
    public partial struct PhysicsToDynamicsUpdateSystem : ISystem
    {
        /// <summary>
        /// Queries are built once in OnCreate and reused every update; only the first one decides
        /// whether the system runs at all.
        /// </summary>
        EntityQuery _physicsToDynamicsUpdateQuery;
        EntityQuery _dynamicsToPhysicsUpdateQuery;
        EntityQuery _physicsToDynamicsUpdateWithVelocityCarryQuery;

        /// <summary>
        ///     Called when the system is created.
        /// </summary>
        /// <param name="state">The system state.</param>
        public void OnCreate(ref SystemState state)
        {
            _physicsToDynamicsUpdateQuery = state.GetEntityQuery(new EntityQueryDesc[]
            {
                new EntityQueryDesc
                {
                    // Transform, velocity and mass are read-only here because this job only feeds
                    // them into the dynamics and writes LocalToWorld. Entities with
                    // ControlFromLocalTransformComponentData are excluded from all three queries.
                    All = new ComponentType[]
                    {
                        ComponentType.ReadWrite<LocalToWorld>(),
                        ComponentType.ReadWrite<DynamicsComponentData>(),
                        ComponentType.ReadWrite<DynamicsInfosComponentData>(),
                        ComponentType.ReadOnly<LocalTransform>(),
                        ComponentType.ReadOnly<Unity.Physics.PhysicsVelocity>(),
                        ComponentType.ReadOnly<Unity.Physics.PhysicsMass>(),
                        ComponentType.ReadOnly<ActivateTag>()
                    },
                    None = new ComponentType[]
                    {
                        ComponentType.ReadWrite<ControlFromLocalTransformComponentData>()
                    }
                }
            });

            _dynamicsToPhysicsUpdateQuery = state.GetEntityQuery(new EntityQueryDesc[]
            {
                new EntityQueryDesc
                {
                    // Transform and velocity are writable here because this job overwrites them
                    // from the dynamics state.
                    All = new ComponentType[]
                    {
                        ComponentType.ReadWrite<LocalToWorld>(),
                        ComponentType.ReadWrite<LocalTransform>(),
                        ComponentType.ReadWrite<Unity.Physics.PhysicsVelocity>(),
                        ComponentType.ReadWrite<DynamicsComponentData>(),
                        ComponentType.ReadWrite<DynamicsInfosComponentData>(),
                        ComponentType.ReadOnly<Unity.Physics.PhysicsMass>(),
                        ComponentType.ReadOnly<ActivateTag>()
                    },
                    None = new ComponentType[]
                    {
                        ComponentType.ReadOnly<ControlFromLocalTransformComponentData>(),
                    }
                }
            });

            _physicsToDynamicsUpdateWithVelocityCarryQuery = state.GetEntityQuery(new EntityQueryDesc[]
            {
                new EntityQueryDesc
                {
                    // Needs no transform or physics components, so it matches carry entities with
                    // or without a rigid body.
                    All = new ComponentType[]
                    {
                        ComponentType.ReadWrite<DynamicsComponentData>(),
                        ComponentType.ReadOnly<VelocityCarryComponentData>(),
                        ComponentType.ReadOnly<ActivateTag>()
                    },
                    None = new ComponentType[]
                    {
                        ComponentType.ReadOnly<ControlFromLocalTransformComponentData>(),
                    }
                }
            });

            // The system updates only when this first query matches something. In a frame where it
            // is empty, the second and third jobs are not scheduled either, even if their queries
            // match entities.
            state.RequireForUpdate(_physicsToDynamicsUpdateQuery);

            // GetSingleton in OnUpdate throws if this singleton is absent, so the system waits for
            // it.
            state.RequireForUpdate<Drasario.DOTS.FixedDeltaTimeComponentData>();
        }

        /// <summary>
        ///     Called every simulation frame.
        /// </summary>
        /// <param name="state">The system state.</param>
        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // The step length comes from the project's own fixed-delta singleton and is passed
            // unchanged to both LateUpdate calls.
            float fixedDelta = SystemAPI.GetSingleton<Drasario.DOTS.FixedDeltaTimeComponentData>().DeltaTime;

            var physicsToDynamicsUpdateJob = new PhysicsToDynamicsUpdateJob
            {
                DeltaTime = fixedDelta        
            };
            // Each schedule takes the previous handle as its input dependency, so the three jobs
            // run one after another rather than contending for write access to
            // DynamicsComponentData.
            state.Dependency = physicsToDynamicsUpdateJob.ScheduleParallel(_physicsToDynamicsUpdateQuery, state.Dependency);

            var dynamicsToPhysicsUpdateJob = new DynamicsToPhysicsUpdateJob
            {
                DeltaTime = fixedDelta         
            };
            state.Dependency = dynamicsToPhysicsUpdateJob.ScheduleParallel(_dynamicsToPhysicsUpdateQuery, state.Dependency);

            var physicsToDynamicsUpdateWithVelocityCarryJob = new PhysicsToDynamicsUpdateWithVelocityCarryJob
            {
            };
            // Runs last, so it works on the dynamics velocities as they stand after the first two
            // jobs.
            state.Dependency = physicsToDynamicsUpdateWithVelocityCarryJob.ScheduleParallel(_physicsToDynamicsUpdateWithVelocityCarryQuery, state.Dependency);
        }

        [BurstCompile]
        partial struct PhysicsToDynamicsUpdateJob : IJobEntity
        {
            [ReadOnly]
            public float DeltaTime;
            [BurstCompile]
            public void Execute(ref LocalToWorld localToWorld, ref DynamicsComponentData dynamicsComponentData, ref DynamicsInfosComponentData dynamicsInfosComponentData, in LocalTransform localTransform,
                in Unity.Physics.PhysicsVelocity physicsVelocity, in Unity.Physics.PhysicsMass physicsMass)
            {
                if (dynamicsComponentData.NativeDynamics.CanApplyDynamicsToRigidBody())
                {
                    // Unity Physics keeps angular velocity in the body's inertia space. Converting
                    // it with the mass and the current rotation gives LateUpdate both velocities
                    // in world space.
                    float3 pv = physicsVelocity.Linear; 
                    float3 av = physicsVelocity.GetAngularVelocityWorldSpace(in physicsMass, in localTransform.Rotation);

                    // LateUpdate receives the step, transform and velocities and updates the infos
                    // component. Its LocalToWorld then replaces whatever matrix the transform
                    // system produced for this frame.
                    dynamicsComponentData.NativeDynamics.LateUpdate(ref dynamicsInfosComponentData.NativeDynamicsInfos, DeltaTime, in localTransform, pv, av);
                    localToWorld.Value = dynamicsComponentData.NativeDynamics.LocalToWorld;
                }
            }
        }

        [BurstCompile]
        partial struct DynamicsToPhysicsUpdateJob : IJobEntity
        {
            [ReadOnly]
            public float DeltaTime;
            [BurstCompile]
            public void Execute(ref LocalToWorld localToWorld, ref DynamicsComponentData dynamicsComponentData, ref DynamicsInfosComponentData dynamicsInfosComponentData, ref LocalTransform localTransform,
                ref Unity.Physics.PhysicsVelocity physicsVelocity, in Unity.Physics.PhysicsMass physicsMass)
            {
                // This is the complement of the first job's condition, so an entity is handled by
                // at most one of the two. Entities in Record mode are left untouched by this job.
                if (!dynamicsComponentData.NativeDynamics.CanApplyDynamicsToRigidBody() && dynamicsComponentData.NativeDynamics.ControlMode != ControlMode.Record)
                {
                    // The world-space angular velocity is converted back to inertia space using
                    // the dynamics rotation rather than the transform's. The transform is
                    // overwritten with that same rotation just below, so the two stay consistent.
                    physicsVelocity.SetAngularVelocityWorldSpace(in physicsMass, dynamicsComponentData.NativeDynamics.Rotation, dynamicsComponentData.NativeDynamics.AngularVelocity);
                    physicsVelocity.Linear = dynamicsComponentData.NativeDynamics.Velocity;

                    localTransform.Position = dynamicsComponentData.NativeDynamics.Position;
                    localTransform.Rotation = dynamicsComponentData.NativeDynamics.Rotation;

                    localToWorld.Value = dynamicsComponentData.NativeDynamics.LocalToWorld;
                    // LateUpdate is given the transform just written and the dynamics' own
                    // velocities, so it sees the same state that was pushed into physics.
                    dynamicsComponentData.NativeDynamics.LateUpdate(ref dynamicsInfosComponentData.NativeDynamicsInfos, DeltaTime, in localTransform, dynamicsComponentData.NativeDynamics.Velocity, dynamicsComponentData.NativeDynamics.AngularVelocity);
                }
            }
        }

        [BurstCompile]
        partial struct PhysicsToDynamicsUpdateWithVelocityCarryJob : IJobEntity
        {
            [BurstCompile]
            public void Execute(ref DynamicsComponentData dynamicsComponentData, in VelocityCarryComponentData velocityCarryComponentData)
            {
                if (dynamicsComponentData.NativeDynamics.CanApplyDynamicsToRigidBody())
                {
                    // The carry velocity is removed component-wise. For example, a dynamics
                    // velocity of (5,0,0) with a carry of (2,0,0) is forced to (3,0,0). The same
                    // applies to the angular velocity.
                    dynamicsComponentData.NativeDynamics.ForceAngularVelocity(dynamicsComponentData.NativeDynamics.AngularVelocity - velocityCarryComponentData.NativeVelocityCarry.AngularVelocity);
                    dynamicsComponentData.NativeDynamics.ForceVelocity(dynamicsComponentData.NativeDynamics.Velocity - velocityCarryComponentData.NativeVelocityCarry.Velocity);
                }
            }
        }
    }
}
