/*
 * Snaps entities that carry a teleport request to a target position, rotation, linear and angular
 * velocity. The same values are written into the entity's NativeDynamics, LocalToWorld,
 * LocalTransform and PhysicsVelocity so they all agree. Two jobs run one after the other: one for
 * plain requests, and one for requests that also name a parent entity, whose current pose and
 * velocity adjust the target. Each request is removed through a command buffer played back by the
 * end-of-fixed-step system, so it is applied once. Updates are skipped while paused, and run only
 * when either query has matching entities.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Transforms;

namespace Drasario.Physics.Dynamics {
    [UpdateInGroup(typeof(DOTS.TeleportDynamicsSystemGroup))]
    [BurstCompile]
    public partial struct TeleportDynamicsSystem : ISystem, Common.IPausable {
        // The pause manager holds a boxed copy of this struct, so the flag is shared through a
        // static that both the copy and the running system can see.
        static readonly SharedStatic<bool> s_isPaused = SharedStatic<bool>.GetOrCreate<PausedKey>();
        /// <summary>
        /// Empty type whose only use is as the key that identifies the shared static pause flag.
        /// </summary>
        class PausedKey { }

        /// <summary>
        /// The None filter on the first query keeps the two queries disjoint, so no entity is
        /// teleported by both jobs in the same update.
        /// </summary>
        EntityQuery _teleportNoCarryQuery;
        EntityQuery _teleportCarryQuery;

        /// <summary>
        /// Writable lookups for the carry job, which must read the parent's transform and velocity
        /// as well as write the entity's own, something a plain Execute parameter cannot do.
        /// </summary>
        ComponentLookup<LocalTransform>  _localTransformFromEntityRW;
        ComponentLookup<PhysicsVelocity> _physicsVelocityFromEntityRW;

        /// <summary>
        /// Persistent array holding both queries for RequireAnyForUpdate; it is disposed in
        /// OnDestroy.
        /// </summary>
        NativeArray<EntityQuery> _entityQueryArray;

        public void OnCreate(ref SystemState state) {
            _teleportNoCarryQuery = state.GetEntityQuery(new EntityQueryDesc {
                All = new ComponentType[] {
                    ComponentType.ReadWrite<LocalToWorld>(),
                    ComponentType.ReadWrite<LocalTransform>(),
                    ComponentType.ReadWrite<PhysicsVelocity>(),
                    ComponentType.ReadWrite<DynamicsComponentData>(),
                    ComponentType.ReadOnly<Drasario.DOTS.ActivateTag>(),
                    ComponentType.ReadOnly<TeleportDynamicsComponentData>(),
                },
                None = new ComponentType[] {
                    ComponentType.ReadOnly<TeleportDynamicsParentComponentData>()
                }
            });
            _teleportCarryQuery = state.GetEntityQuery(new EntityQueryDesc {
                All = new ComponentType[] {
                    ComponentType.ReadWrite<LocalToWorld>(),
                    ComponentType.ReadWrite<LocalTransform>(),
                    ComponentType.ReadWrite<PhysicsVelocity>(),
                    ComponentType.ReadWrite<DynamicsComponentData>(),
                    ComponentType.ReadOnly<Drasario.DOTS.ActivateTag>(),
                    ComponentType.ReadOnly<TeleportDynamicsComponentData>(),
                    ComponentType.ReadOnly<TeleportDynamicsParentComponentData>()
                }
            });

            TrueSingleton<Common.PauseManager>.Instance.RegisterPausable(this);

            // Passing false makes the lookups read-write; they go stale between frames and must be
            // refreshed with Update in OnUpdate before any job uses them.
            _localTransformFromEntityRW  = state.GetComponentLookup<LocalTransform>(false);
            _physicsVelocityFromEntityRW = state.GetComponentLookup<PhysicsVelocity>(false);

            _entityQueryArray = new NativeArray<EntityQuery>(2, Allocator.Persistent);
            _entityQueryArray[0] = _teleportNoCarryQuery;
            _entityQueryArray[1] = _teleportCarryQuery;

            // The system is not updated at all unless at least one of the two queries matches an
            // entity.
            state.RequireAnyForUpdate(_entityQueryArray);
        }

        public void OnDestroy(ref SystemState state) {
            _entityQueryArray.Dispose();

            TrueSingleton<Common.PauseManager>.Instance.UnregisterPausable(this);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state) {
            // While paused the request components stay on their entities, so they are applied on
            // the first update after resuming.
            if(s_isPaused.Data) {
                return;
            }

            // Removals are recorded here and happen only when the end-of-fixed-step command buffer
            // system plays them back, after these jobs have finished.
            var entityCommandBufferSystemSingleton = SystemAPI.GetSingleton<EndFixedStepSimulationEntityCommandBufferSystem.Singleton>();
            var entityCommandBuffer                = entityCommandBufferSystemSingleton.CreateCommandBuffer(state.WorldUnmanaged);
            // One parallel writer is shared by both jobs; the chunk index passed with each command
            // is the sort key that keeps playback order deterministic.
            var entityCommandBufferParallelWriter  = entityCommandBuffer.AsParallelWriter();

            _localTransformFromEntityRW.Update(ref state);
            _physicsVelocityFromEntityRW.Update(ref state);

            var teleportDynamicsJob = new TeleportDynamicsJob {
                EntityCommandBufferParallelWriter = entityCommandBufferParallelWriter
            };
            // The carry job is chained on this handle, so the two jobs never run at the same time
            // even though both write transform and velocity components.
            state.Dependency = teleportDynamicsJob.ScheduleParallel(_teleportNoCarryQuery, state.Dependency);

            var teleportCarryDynamicsJob = new TeleportCarryDynamicsJob {
                EntityCommandBufferParallelWriter = entityCommandBufferParallelWriter,
                LocalTransformFromEntityRW        = _localTransformFromEntityRW,
                PhysicsVelocityFromEntityRW       = _physicsVelocityFromEntityRW
            };
            state.Dependency = teleportCarryDynamicsJob.ScheduleParallel(_teleportCarryQuery, state.Dependency);
        }

        public void OnGamePaused() => s_isPaused.Data = true;
        public void OnGameResumed() => s_isPaused.Data = false;

        [BurstCompile]
        partial struct TeleportDynamicsJob : IJobEntity {
            public EntityCommandBuffer.ParallelWriter EntityCommandBufferParallelWriter;

            [BurstCompile]
            public void Execute(Entity entity, ref DynamicsComponentData dynamicsComponentData, ref LocalToWorld localToWorld, ref LocalTransform localTransform, ref PhysicsVelocity physicsVelocity, in TeleportDynamicsComponentData teleportDynamicsComponentData, [ChunkIndexInQuery] int chunkIndex) {
                UpdateMotion(ref dynamicsComponentData.NativeDynamics, ref localToWorld, ref localTransform, ref physicsVelocity, teleportDynamicsComponentData.TargetPosition, teleportDynamicsComponentData.TargetRotation, teleportDynamicsComponentData.TargetVelocity, teleportDynamicsComponentData.TargetAngularVelocity);

                // Dropping the request component stops the entity matching the query, so it is not
                // teleported again next update.
                EntityCommandBufferParallelWriter.RemoveComponent<TeleportDynamicsComponentData>(chunkIndex, entity);
            }
        }

        [BurstCompile]
        partial struct TeleportCarryDynamicsJob : IJobEntity {
            /// <summary>
            /// The attribute lifts the parallel-for write restriction on these lookups; each
            /// Execute writes only its own entity through them.
            /// </summary>
            [NativeDisableParallelForRestriction] public ComponentLookup<LocalTransform>  LocalTransformFromEntityRW;
            [NativeDisableParallelForRestriction] public ComponentLookup<PhysicsVelocity> PhysicsVelocityFromEntityRW;
            public EntityCommandBuffer.ParallelWriter EntityCommandBufferParallelWriter;

            [BurstCompile]
            public void Execute(Entity entity, ref DynamicsComponentData dynamicsComponentData, ref LocalToWorld localToWorld, in TeleportDynamicsComponentData teleportDynamicsComponentData, in TeleportDynamicsParentComponentData teleportDynamicsCarryComponentData, [ChunkIndexInQuery] int chunkIndex) {
                // The entity's own transform and velocity are read through the lookups instead of
                // ref parameters, because the job already holds writable lookups of the same
                // types.
                var localTransform  = LocalTransformFromEntityRW[entity];
                var physicsVelocity = PhysicsVelocityFromEntityRW[entity];

                // These request values are used unchanged when the parent lookup below fails.
                float3     targetPosition        = teleportDynamicsComponentData.TargetPosition;
                quaternion targetRotation        = teleportDynamicsComponentData.TargetRotation;
                float3     targetVelocity        = teleportDynamicsComponentData.TargetVelocity;
                float3     targetAngularVelocity = teleportDynamicsComponentData.TargetAngularVelocity;

                // If the parent lacks a transform or a velocity, the target is applied as given,
                // exactly as in the plain job.
                if(LocalTransformFromEntityRW.TryGetComponent(teleportDynamicsCarryComponentData.ParentEntity, out var parentLocalTransform)
                && PhysicsVelocityFromEntityRW.TryGetComponent(teleportDynamicsCarryComponentData.ParentEntity, out var parentPhysicsVelocity)) {
                    // The helper takes the requested position and velocity plus the parent's pose
                    // and velocities and yields the position used here; its second output is
                    // discarded, so the velocity stays as in the request.
                    DynamicsCarryColliderUpdateSystemHelper.UpdatePositionAndVelocity(teleportDynamicsComponentData.TargetPosition, teleportDynamicsComponentData.TargetVelocity, parentLocalTransform.Position, parentLocalTransform.Rotation, parentPhysicsVelocity.Linear, parentPhysicsVelocity.Angular, out targetPosition, out _);
                    
                    // The parent rotation is multiplied on the left, so the requested rotation is
                    // taken as relative to the parent: a parent turned 90 degrees about Y with an
                    // identity target gives 90 degrees about Y.
                    targetRotation = math.mul(parentLocalTransform.Rotation, targetRotation);
                }

                UpdateMotion(ref dynamicsComponentData.NativeDynamics, ref localToWorld, ref localTransform, ref physicsVelocity, targetPosition, targetRotation, targetVelocity, targetAngularVelocity);

                // The values were modified as local copies, so they must be written back through
                // the lookups.
                LocalTransformFromEntityRW[entity]  = localTransform;
                PhysicsVelocityFromEntityRW[entity] = physicsVelocity;

                EntityCommandBufferParallelWriter.RemoveComponent<TeleportDynamicsComponentData>(chunkIndex, entity);
                // Both components are removed so the entity leaves the carry query as well.
                EntityCommandBufferParallelWriter.RemoveComponent<TeleportDynamicsParentComponentData>(chunkIndex, entity);
            }
        }

        /// <summary>
        /// Overwrites every representation of the motion with the target, then calls ClearImpulses
        /// on the dynamics so that any pending impulses are not applied after the jump.
        /// </summary>
        static void UpdateMotion(ref NativeDynamics nativeDynamics, ref LocalToWorld localToWorld, ref LocalTransform localTransform, ref PhysicsVelocity physicsVelocity, float3 targetPosition, quaternion targetRotation, float3 targetVelocity, float3 targetAngularVelocity) {
            nativeDynamics.Position        = targetPosition;
            nativeDynamics.Rotation        = targetRotation;
            nativeDynamics.Velocity        = targetVelocity;
            nativeDynamics.AngularVelocity = targetAngularVelocity;
            nativeDynamics.ClearImpulses();

            // Read only after the dynamics fields are set, so the matrix reflects the new pose.
            localToWorld.Value = nativeDynamics.LocalToWorld;

            // Only position and rotation are replaced; the existing scale is carried over.
            localTransform = new LocalTransform {
                Position = targetPosition,
                Rotation = targetRotation,
                Scale    = localTransform.Scale
            };

            physicsVelocity.Linear  = targetVelocity;
            physicsVelocity.Angular = targetAngularVelocity;
        }
    }
}
