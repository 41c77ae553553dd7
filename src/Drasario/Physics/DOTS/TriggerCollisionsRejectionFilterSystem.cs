/*
 * Runs a contacts job each physics step, after UpdateCollisionsRejectionFilterSystem and before
 * CreateJacobiansSystem, that can switch off the solver response for individual contacts. For each
 * contact, every participating entity that carries CollisionsRejectionFilterComponentData compares
 * its reject mask with the categories the other body belongs to. On an overlap the contact's
 * Jacobian is disabled and the overlapping categories are ORed into CollisionFilterToRejectNext.
 * When KeepCurrentCollisionFilter is false, a true result from RestoreCollisionPostFilter on the
 * other collider prevents the rejection.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Physics;
using Unity.Physics.Systems;

namespace Drasario.Physics.DOTS
{
    [UpdateInGroup(typeof(PhysicsCreateJacobiansGroup))]
    [UpdateAfter(typeof(UpdateCollisionsRejectionFilterSystem))]
    [UpdateBefore(typeof(CreateJacobiansSystem))]
    [BurstCompile]
    public partial struct TriggerCollisionsRejectionFilterSystem : ISystem
    {
        /// <summary>
        /// Writable lookup (read-only flag false) created once and refreshed every update before it
        /// is passed to the job.
        /// </summary>
        private ComponentLookup<CollisionsRejectionFilterComponentData> _collisionFilterComponentDataFromEntityRW;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            // jobs with any can potentially operate on the components so specify read write access in their declaration
            var componentType = ComponentType.ReadWrite<CollisionsRejectionFilterComponentData>();
            // The system does not update at all while no entity has the filter component.
            state.RequireForUpdate(state.GetEntityQuery(componentType));

            _collisionFilterComponentDataFromEntityRW = state.GetComponentLookup<CollisionsRejectionFilterComponentData>(false);
        }

        public void OnDestroy(ref SystemState state)
        {
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Without the physics world or simulation singletons nothing is scheduled this frame.
            if (!SystemAPI.TryGetSingleton<PhysicsWorldSingleton>(out var physicsWorldSingleton)) {
                return;
            }

            if (!SystemAPI.TryGetSingletonRW<SimulationSingleton>(out var simulationSingleton)) {
                return;
            }

            // Must run every update before the lookup is copied into the job, so it reflects the
            // current entity layout.
            _collisionFilterComponentDataFromEntityRW.Update(ref state);

            var simulation = simulationSingleton.ValueRW;
            // Returns for the NoPhysics simulation type.
            if (simulation.Type == SimulationType.NoPhysics) {
                return;
            }

            var physicsWorld = physicsWorldSingleton.PhysicsWorld;

            var updateCollisionsRejectionFilterJob = new UpdateCollisionsRejectionFilterJob
            {
                CollisionFilterComponentDataFromEntityRW = _collisionFilterComponentDataFromEntityRW,

                PhysicsWorld = physicsWorld
            };

            // Chains the contacts job onto the system's existing dependency so it runs after
            // earlier work on the same data.
            state.Dependency = updateCollisionsRejectionFilterJob.Schedule(
                simulation, ref physicsWorld, state.Dependency);
        }

        [BurstCompile]
        private struct UpdateCollisionsRejectionFilterJob : IContactsJob
        {
            public ComponentLookup<CollisionsRejectionFilterComponentData> CollisionFilterComponentDataFromEntityRW;

            [ReadOnly]
            public PhysicsWorld PhysicsWorld;

            public void Execute(ref ModifiableContactHeader contactHeader, ref ModifiableContactPoint contactPoint)
            {
                // A contact between an entity and itself is left untouched.
                if (contactHeader.EntityA == contactHeader.EntityB)
                {
                    return;
                }

                // Each side is handled independently, so when both entities carry the component
                // both may be updated and either can disable the contact. The struct is read as a
                // copy, changed, then written back.
                if (CollisionFilterComponentDataFromEntityRW.HasComponent(contactHeader.EntityA))
                {
                    var collisionFilterComponentData = CollisionFilterComponentDataFromEntityRW[contactHeader.EntityA];
                    // For EntityA the opposing body is the one at BodyIndexB; the second block
                    // mirrors this.
                    var otherRigidBody = PhysicsWorld.Bodies[contactHeader.BodyIndexB];
                    CheckAndUpdateCollisionFilter(ref contactHeader, ref collisionFilterComponentData, otherRigidBody);
                    CollisionFilterComponentDataFromEntityRW[contactHeader.EntityA] = collisionFilterComponentData;
                }

                if (CollisionFilterComponentDataFromEntityRW.HasComponent(contactHeader.EntityB))
                {
                    var collisionFilterComponentData = CollisionFilterComponentDataFromEntityRW[contactHeader.EntityB];
                    var otherRigidBody = PhysicsWorld.Bodies[contactHeader.BodyIndexA];
                    CheckAndUpdateCollisionFilter(ref contactHeader, ref collisionFilterComponentData, otherRigidBody);
                    CollisionFilterComponentDataFromEntityRW[contactHeader.EntityB] = collisionFilterComponentData;
                }
            }

            private unsafe void CheckAndUpdateCollisionFilter(ref ModifiableContactHeader contactHeader, ref CollisionsRejectionFilterComponentData collisionFilterComponentData, RigidBody otherRigidBody) {
                var allowedCollision = !collisionFilterComponentData.KeepCurrentCollisionFilter;

                var otherCollider = (Unity.Physics.Collider*)otherRigidBody.Collider.GetUnsafePtr();
                // The && short-circuits, so RestoreCollisionPostFilter is only called when
                // KeepCurrentCollisionFilter is false.
                var restoredCollision = allowedCollision && Dynamics.PhysicsHelper.RestoreCollisionPostFilter(otherCollider, CollisionResponsePolicy.RaiseTriggerEvents);
                
                var otherCollisionFilter = otherCollider->GetCollisionFilter().BelongsTo;
                // Keeps only the reject categories the other body belongs to; for example, a
                // reject mask of 0b0110 with BelongsTo 0b0011 gives 0b0010.
                var collisionFilterToReject = collisionFilterComponentData.CollisionFilterToReject & otherCollisionFilter;
                
                if (!restoredCollision && collisionFilterToReject != Unity.Physics.Authoring.PhysicsCategoryTags.Nothing.Value)
                {
                    // Once set, the Disabled flag stays on even if the other side of the contact
                    // does not reject.
                    contactHeader.JacobianFlags |= JacobianFlags.Disabled;
                    // Accumulates with OR into the Next mask; CollisionFilterToReject itself is
                    // not changed here.
                    collisionFilterComponentData.CollisionFilterToRejectNext |= collisionFilterToReject;
                }
            }
        }
    }
}
