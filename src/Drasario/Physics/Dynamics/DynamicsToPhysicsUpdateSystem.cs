/*
 * Each fixed step, before the physics group runs, copies per-entity dynamics state into Unity
 * Physics velocities. OnUpdate refreshes two read-only component lookups, then schedules two
 * parallel jobs. The first job applies impulses and optional speed limits, then overwrites
 * PhysicsVelocity. The second job adds a carried velocity, which can include a parent's motion, on
 * top of the velocity already stored. The second job is chained through state.Dependency, and its
 * query overlaps the first, so an entity with a velocity carry gets the dynamics velocity first
 * and the carry added after it.
 */
using Drasario.DOTS;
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
    [UpdateBefore(typeof(PhysicsSystemGroup))]
    [RequireMatchingQueriesForUpdate]
    [BurstCompile]
    public partial struct DynamicsToPhysicsUpdateSystem : ISystem
    {
        [BurstCompile]
        private partial struct DynamicsToPhysicsUpdateJob : IJobEntity
        {
            /// <summary>
            /// Does nothing unless CanApplyDynamicsToRigidBody passes, in which case
            /// PhysicsVelocity keeps its previous value. Impulses come before the limits, so the
            /// limits act on a velocity that already includes this step's impulses.
            /// </summary>
            [BurstCompile]
            public void Execute(ref DynamicsComponentData dynamicsComponentData,
                                ref Unity.Physics.PhysicsVelocity physicsVelocity,
                                in DynamicsDataBlobContainer dynamicsDataBlobContainer,
                                in Unity.Physics.PhysicsMass physicsMass)
            {
                if (dynamicsComponentData.NativeDynamics.CanApplyDynamicsToRigidBody())
                {
                    dynamicsComponentData.NativeDynamics.ApplyImpulse(in dynamicsDataBlobContainer.BlobReference);
                    dynamicsComponentData.NativeDynamics.ApplyAngularImpulse(in dynamicsDataBlobContainer.BlobReference);

                    // Both limits are skipped when HasMaxVelocity is false. The minimum-velocity
                    // cut runs after the maximum clamp, with its thresholds taken from the same
                    // blob.
                    if (dynamicsComponentData.NativeDynamics.HasMaxVelocity)
                    {
                        dynamicsComponentData.NativeDynamics.ApplyMaxVelocityLimitation(
                            dynamicsDataBlobContainer.BlobReference.Value.MaxHorizontalSpeed,
                            dynamicsDataBlobContainer.BlobReference.Value.MaxVerticalSpeed,
                            dynamicsDataBlobContainer.BlobReference.Value.MaxRotationSpeed);
                        dynamicsComponentData.NativeDynamics.ApplyCutMinVelocityLimitation(
                            dynamicsDataBlobContainer.BlobReference.Value.MaxNotMovingSpeed,
                            dynamicsDataBlobContainer.BlobReference.Value.MaxVerySlowRotationSpeedSquare);
                    }

                    // The rotation comes from NativeDynamics, not from LocalTransform. The
                    // extension uses the mass and that rotation to convert the world-space angular
                    // velocity into the inertia space PhysicsVelocity.Angular is stored in.
                    physicsVelocity.SetAngularVelocityWorldSpace(
                        in physicsMass,
                        dynamicsComponentData.NativeDynamics.Rotation,
                        dynamicsComponentData.NativeDynamics.AngularVelocity);
                    // Assigned, not added, so any linear velocity left by the previous physics
                    // step is replaced by the dynamics value.
                    physicsVelocity.Linear = dynamicsComponentData.NativeDynamics.Velocity;
                }
            }
        }

        [BurstCompile]
        private partial struct DynamicsToPhysicsUpdateWithVelocityCarryJob : IJobEntity
        {
            /// <summary>
            /// Lookups, rather than Execute parameters, are needed because the parent entity's
            /// components must also be read. They are marked read-only, and the entity's own
            /// DynamicsComponentData writes happen in the earlier chained job.
            /// </summary>
            [ReadOnly]
            internal ComponentLookup<DynamicsComponentData> DynamicsComponentDataFromEntityRO;
            [ReadOnly]
            internal ComponentLookup<DynamicsDataBlobContainer> DynamicsDataBlobContainerFromEntityRO;
            /// <summary>
            /// Filled from the FixedDeltaTimeComponentData singleton in OnUpdate.
            /// </summary>
            [ReadOnly]
            internal float DeltaTime;

            [BurstCompile]
            public void Execute(Entity entity,
                                ref VelocityCarryComponentData velocityCarryComponentData,
                                ref Unity.Physics.PhysicsVelocity physicsVelocity,
                                in Unity.Physics.PhysicsMass physicsMass)
            {
                // The query requires both components on the entity, so these direct reads have a
                // value to return.
                var dynamicsComponentData = DynamicsComponentDataFromEntityRO[entity];
                var dynamicsDataBlobContainer = DynamicsDataBlobContainerFromEntityRO[entity];
                if (dynamicsComponentData.NativeDynamics.CanApplyDynamicsToRigidBody())
                {
                    var parentEntity = velocityCarryComponentData.NativeVelocityCarry.ParentEntity;
                    // A null parent, or a parent lacking either component, skips only the parent
                    // contribution. The carry update below still runs.
                    if (parentEntity != Entity.Null &&
                        DynamicsComponentDataFromEntityRO.TryGetComponent(parentEntity, out var parentDynamicsComponentData) &&
                        DynamicsDataBlobContainerFromEntityRO.TryGetComponent(parentEntity, out var parentDynamicsDataBlobContainer))
                    {
                        velocityCarryComponentData.NativeVelocityCarry.TargetAngularVelocity +=
                            parentDynamicsComponentData.NativeDynamics.AngularVelocity;
                        // The parent's velocity is sampled at the child's position, so the
                        // parent's rotation about its own body contributes through its blob data.
                        velocityCarryComponentData.NativeVelocityCarry.TargetVelocity +=
                            parentDynamicsComponentData.NativeDynamics.GetVelocityAtPosition(
                                parentDynamicsDataBlobContainer.BlobReference,
                                dynamicsComponentData.NativeDynamics.Position);
                    }
                    // Advances the carry by DeltaTime using the child's own blob and produces the
                    // Velocity and AngularVelocity added below.
                    NativeVelocityCarryHelper.Update(ref velocityCarryComponentData.NativeVelocityCarry,
                                                     DeltaTime,
                                                     dynamicsDataBlobContainer.BlobReference.Value);

                    // Reads back the world-space angular velocity currently in PhysicsVelocity,
                    // then writes it with the carry added. A carry-only entity keeps the velocity
                    // from the last physics step, and the carry stacks on it.
                    var angularVelocity = physicsVelocity.GetAngularVelocityWorldSpace(in physicsMass, dynamicsComponentData.NativeDynamics.Rotation);
                    physicsVelocity.SetAngularVelocityWorldSpace(in physicsMass,
                                                                 dynamicsComponentData.NativeDynamics.Rotation,
                                                                 angularVelocity + velocityCarryComponentData.NativeVelocityCarry.AngularVelocity);
                    // Additive like the angular part, so the carry builds on the linear velocity
                    // the first job just assigned.
                    physicsVelocity.Linear = physicsVelocity.Linear + velocityCarryComponentData.NativeVelocityCarry.Velocity;
                }
            }
        }

        /// <summary>
        /// Stored as fields so they are created once in OnCreate and only refreshed in OnUpdate.
        /// </summary>
        private ComponentLookup<DynamicsComponentData> _dynamicsComponentDataFromEntityRO;
        private ComponentLookup<DynamicsDataBlobContainer> _dynamicsDataBlobContainerFromEntityRO;
        private EntityQuery _dynamicsToPhysicsEntityQuery;
        private EntityQuery _dynamicsToPhysicsEntityWithVelocityCarryQuery;

        public void OnCreate(ref SystemState state)
        {
            _dynamicsComponentDataFromEntityRO = state.GetComponentLookup<DynamicsComponentData>(true);
            _dynamicsDataBlobContainerFromEntityRO = state.GetComponentLookup<DynamicsDataBlobContainer>(true);
            // Only entities with ActivateTag are matched, and those driven by
            // ControlFromLocalTransformComponentData are excluded.
            _dynamicsToPhysicsEntityQuery = state.GetEntityQuery(
                new EntityQueryDesc
                {
                    All = new ComponentType[]
                    {
                        ComponentType.ReadWrite<DynamicsComponentData>(),
                        ComponentType.ReadWrite<Unity.Physics.PhysicsVelocity>(),
                        ComponentType.ReadOnly<DynamicsDataBlobContainer>(),
                        ComponentType.ReadOnly<Unity.Physics.PhysicsMass>(),
                        ComponentType.ReadOnly<ActivateTag>()
                    },
                    None = new ComponentType[]
                    {
                        ComponentType.ReadOnly<ControlFromLocalTransformComponentData>()
                    }
                });

            // Has the same filters plus VelocityCarryComponentData. Every entity here also matches
            // the first query.
            _dynamicsToPhysicsEntityWithVelocityCarryQuery = state.GetEntityQuery(
                new EntityQueryDesc
                {
                    All = new ComponentType[]
                    {
                        ComponentType.ReadWrite<VelocityCarryComponentData>(),
                        ComponentType.ReadWrite<Unity.Physics.PhysicsVelocity>(),
                        ComponentType.ReadOnly<DynamicsComponentData>(),
                        ComponentType.ReadOnly<DynamicsDataBlobContainer>(),
                        ComponentType.ReadOnly<Unity.Physics.PhysicsMass>(),
                        ComponentType.ReadOnly<ActivateTag>()
                    },
                    None = new ComponentType[]
                    {
                        ComponentType.ReadOnly<ControlFromLocalTransformComponentData>()
                    }
                });

            // The system updates when either query has entities, not only when both do.
            state.RequireAnyForUpdate(new EntityQuery[]
            {
                _dynamicsToPhysicsEntityQuery,
                _dynamicsToPhysicsEntityWithVelocityCarryQuery
            });
            // Guarantees the GetSingleton call in OnUpdate finds the delta-time singleton.
            state.RequireForUpdate<FixedDeltaTimeComponentData>();
        }

        [BurstCompile]
        public void OnDestroy(ref SystemState state)
        {
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var fixedDeltaTimeComponentData = SystemAPI.GetSingleton<FixedDeltaTimeComponentData>();
            // Lookups must be refreshed every update before a job uses them.
            _dynamicsComponentDataFromEntityRO.Update(ref state);
            _dynamicsDataBlobContainerFromEntityRO.Update(ref state);
            // This job needs no fields, and its explicit query supplies the ActivateTag and
            // exclusion filters that its Execute signature cannot express.
            state.Dependency = new DynamicsToPhysicsUpdateJob().ScheduleParallel(_dynamicsToPhysicsEntityQuery, state.Dependency);
            var dynamicsToPhysicsUpdateWithVelocityCarryJob = new DynamicsToPhysicsUpdateWithVelocityCarryJob
            {
                DynamicsComponentDataFromEntityRO = _dynamicsComponentDataFromEntityRO,
                DynamicsDataBlobContainerFromEntityRO = _dynamicsDataBlobContainerFromEntityRO,
                DeltaTime = fixedDeltaTimeComponentData.DeltaTime
            };
            // Takes the first job's handle as its dependency, so it starts only after the first
            // job's writes to the shared PhysicsVelocity components are done.
            state.Dependency = dynamicsToPhysicsUpdateWithVelocityCarryJob.ScheduleParallel(
                _dynamicsToPhysicsEntityWithVelocityCarryQuery, state.Dependency);
        }
    }
}
