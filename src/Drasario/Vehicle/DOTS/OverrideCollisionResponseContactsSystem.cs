/*
 * Runs last in the physics contact-creation group and rewrites the friction and restitution of
 * each contact pair in which at least one entity has PhysicsMaterialExtraInfosComponentData.
 * OnUpdate refreshes two read-only lookups and schedules a contacts job over the simulation's
 * contacts, chaining it into state.Dependency. For each contact point, the job builds one material
 * per entity, taken from the blob data when present and otherwise from the entity's collider. It
 * then writes the combined coefficients into the contact header.
 */
using Drasario.Physics.DOTS;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Physics;
using Unity.Physics.Systems;

namespace Drasario.Vehicle.DOTS
{
    [UpdateInGroup(typeof(PhysicsCreateContactsGroup), OrderFirst = false, OrderLast = true)]
    [BurstCompile]
    public partial struct OverrideCollisionResponseContactsSystem : ISystem
    {
        /// <summary>
        /// These read-only lookups are created once in OnCreate and refreshed in every OnUpdate
        /// before being handed to the job.
        /// </summary>
        private ComponentLookup<Unity.Physics.PhysicsCollider> _physicsColliderFromEntityRO;
        private ComponentLookup<PhysicsMaterialExtraInfosComponentData> _physicsMaterialExtraInfosComponentDataFromEntityRO;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            _physicsColliderFromEntityRO = state.GetComponentLookup<Unity.Physics.PhysicsCollider>(true);
            _physicsMaterialExtraInfosComponentDataFromEntityRO = state.GetComponentLookup<PhysicsMaterialExtraInfosComponentData>(true);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Without the physics world singleton or the simulation singleton there is nothing to
            // schedule against, so the frame is skipped.
            if (!SystemAPI.TryGetSingleton<Unity.Physics.PhysicsWorldSingleton>(out var world))
            {
                return;
            }
            if (!SystemAPI.TryGetSingletonRW<Unity.Physics.SimulationSingleton>(out var simulationSingletonRW))
            {
                return;
            }
            // Lookups must be refreshed for the current frame before a job uses them.
            _physicsColliderFromEntityRO.Update(ref state);
            _physicsMaterialExtraInfosComponentDataFromEntityRO.Update(ref state);

            var simulationSingleton = simulationSingletonRW.ValueRW;
            // With SimulationType.NoPhysics there are no contacts to modify, so no job is
            // scheduled.
            if (simulationSingleton.Type == SimulationType.NoPhysics)
            {
                return;
            }
            var physicsWorld = world.PhysicsWorld;

            // Scheduling an IContactsJob runs Execute once for each contact point of the current
            // simulation step, after state.Dependency completes.
            var jobHandle = new OverrideCollisionResponseContactsJob
            {
                PhysicsColliderFromEntityRO = _physicsColliderFromEntityRO,
                PhysicsMaterialExtraInfosComponentDataFromEntityRO = _physicsMaterialExtraInfosComponentDataFromEntityRO,
            }.Schedule(simulationSingleton, ref physicsWorld, state.Dependency);

            // Storing the handle makes later systems that depend on this one wait for the contact
            // changes.
            state.Dependency = jobHandle;
        }

        [BurstCompile]
        private struct OverrideCollisionResponseContactsJob : IContactsJob
        {
            [ReadOnly]
            public ComponentLookup<Unity.Physics.PhysicsCollider> PhysicsColliderFromEntityRO;
            [ReadOnly]
            public ComponentLookup<PhysicsMaterialExtraInfosComponentData> PhysicsMaterialExtraInfosComponentDataFromEntityRO;

            [BurstCompile]
            public void Execute(ref Unity.Physics.ModifiableContactHeader contactHeader, ref Unity.Physics.ModifiableContactPoint contactPoint)
            {
                var entityA = contactHeader.EntityA;
                var entityB = contactHeader.EntityB;

                // The && chain stops early. If neither entity has the extra-infos component, or if
                // either material cannot be found, the contact keeps the coefficients it already
                // had.
                if (IsPhysicsMaterialExtraInfosComponentDataPresent(entityA, entityB, PhysicsMaterialExtraInfosComponentDataFromEntityRO) &&
                    TryGetMaterial(entityA, PhysicsColliderFromEntityRO, PhysicsMaterialExtraInfosComponentDataFromEntityRO, out var materialA) &&
                    TryGetMaterial(entityB, PhysicsColliderFromEntityRO, PhysicsMaterialExtraInfosComponentDataFromEntityRO, out var materialB)
                   )
                {
                    // All points of a pair share one header, so it is rewritten once per point
                    // with the same values.
                    UpdateFrictionAndRestitutionCoefficients(ref contactHeader, materialA, materialB);
                }
            }

            private bool IsPhysicsMaterialExtraInfosComponentDataPresent(Entity entityA, Entity entityB, in ComponentLookup<PhysicsMaterialExtraInfosComponentData> physicsMaterialExtraInfosComponentDataFromEntityRO)
            {
                return physicsMaterialExtraInfosComponentDataFromEntityRO.HasComponent(entityA) || physicsMaterialExtraInfosComponentDataFromEntityRO.HasComponent(entityB);
            }

            /// <summary>
            /// Prefers the blob-backed coefficients and combine policies and otherwise falls back
            /// to the collider's own material, read with ColliderKey.Empty. Example: entity A with
            /// extra infos against entity B with only a collider combines A's blob values with B's
            /// collider material. When the entity has neither component, it returns false and the
            /// material stays Material.Default.
            /// </summary>
            private bool TryGetMaterial(Entity entity, in ComponentLookup<Unity.Physics.PhysicsCollider> physicsColliderFromEntityRO, in ComponentLookup<PhysicsMaterialExtraInfosComponentData> physicsMaterialExtraInfosComponentDataFromEntityRO, out Unity.Physics.Material physicsMaterial)
            {
                physicsMaterial = Unity.Physics.Material.Default;
                if (physicsMaterialExtraInfosComponentDataFromEntityRO.TryGetComponent(entity, out var physicsMaterialExtraInfosComponentData))
                {
                    // Only friction, restitution and their two combine policies are filled in; the
                    // other Material fields keep their default values.
                    physicsMaterial = new Unity.Physics.Material
                    {
                        Friction = physicsMaterialExtraInfosComponentData.PhysicsMaterialExtraInfosBlob.FrictionCoefficient,
                        FrictionCombinePolicy = physicsMaterialExtraInfosComponentData.PhysicsMaterialExtraInfosBlob.FrictionCombinePolicy,
                        Restitution = physicsMaterialExtraInfosComponentData.PhysicsMaterialExtraInfosBlob.RestitutionCoefficient,
                        RestitutionCombinePolicy = physicsMaterialExtraInfosComponentData.PhysicsMaterialExtraInfosBlob.RestitutionCombinePolicy,
                    };
                    return true;
                }
                else if (physicsColliderFromEntityRO.TryGetComponent(entity, out var physicsCollider))
                {
                    physicsMaterial = physicsCollider.Value.Value.GetMaterial(Unity.Physics.ColliderKey.Empty);
                    return true;
                }
                return false;
            }

            private void UpdateFrictionAndRestitutionCoefficients(ref Unity.Physics.ModifiableContactHeader contactHeader, Unity.Physics.Material materialA, Unity.Physics.Material materialB)
            {
                // Each coefficient is merged from both materials according to their combine
                // policies, using the combining rules of Unity.Physics.
                contactHeader.CoefficientOfFriction = Unity.Physics.Material.GetCombinedFriction(materialA, materialB);
                contactHeader.CoefficientOfRestitution = Unity.Physics.Material.GetCombinedRestitution(materialA, materialB);
            }
        }
    }
}
