/*
 * Sets up Unity Physics components on an entity from a GameObject transform and collider settings,
 * builds PhysicsMass values from box-shaped mass distributions, and adds zone velocities to bodies
 * that overlap trigger zones. The three setup overloads do the same work through a command buffer,
 * a baker or an entity manager, and each relies on the mass helpers further down to choose a
 * dynamic or kinematic body. RestoreCollisionPostFilter reads collider blobs through raw pointers
 * to match a collision response policy. ApplyVelocityCarryFromStatefulTrigger walks each zone's
 * trigger events and writes into the bodies' VelocityCarryComponentData. It relies on
 * AddIfNotContaining and a caller-owned pair list so that no zone adds to the same body twice;
 * nothing here clears that list.
 */
using Drasario.DOTS;
using Drasario.Physics.DOTS;
using System;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Transforms;
using UnityEngine;
using EventOverlapState = Drasario.Physics.DOTS.EventOverlapState;

namespace Drasario.Physics.Dynamics
{
    using Collider = Unity.Physics.Collider;
    public static partial class PhysicsHelper
    {
        // -------------------------------------------------------------------------------------------------------------

        public static void AddBasePhysicsComponentsToEntity(EntityCommandBuffer entityCommandBuffer, Entity entity, BaseColliderData baseColliderData, Transform transform, float3 localCenterOfMass, float mass, float3 inertiaTensorScale, float linearDamping, float angularDamping, Aabb localColliderAabb)
        {
            // The three AddBasePhysicsComponentsToEntity overloads set up the same component set
            // through a command buffer, a baker or an entity manager; keep them in step.
            entityCommandBuffer.AddComponent(entity, new LocalToWorld { Value = transform.localToWorldMatrix });

            // Scale is fixed at 1, so any scale in the transform is dropped from LocalTransform
            // while LocalToWorld still carries it.
            LocalTransform localTransformComponentData = new LocalTransform
            {
                Position = transform.position,
                Rotation = transform.rotation,
                Scale = 1.0f
            };

            entityCommandBuffer.AddComponent(entity, localTransformComponentData);
            // The default PhysicsVelocity has zero linear and angular velocity, so every body
            // starts at rest.
            entityCommandBuffer.AddComponent(entity, default(PhysicsVelocity));

            // float.MaxValue as mass selects a kinematic body, which gets no damping.
            PhysicsMass physicsMassComponentData = mass != float.MaxValue
                ? CreateDynamicsPhysicMassComponent(localColliderAabb, localCenterOfMass, mass, inertiaTensorScale)
                : CreateKinematicPhysicMassComponent(localColliderAabb);

            if (mass != float.MaxValue) entityCommandBuffer.AddComponent(entity, new PhysicsDamping { Linear = linearDamping, Angular = angularDamping });

            entityCommandBuffer.AddComponent(entity, physicsMassComponentData);
            // Gravity factor 0 turns off the engine's own gravity for every body set up here.
            entityCommandBuffer.AddComponent(entity, new PhysicsGravityFactor { Value = 0.0f });

            switch (baseColliderData.MaterialCollisionResponsePolicy)
            {
                case CollisionResponsePolicy.Collide:
                case CollisionResponsePolicy.CollideRaiseCollisionEvents:
                    {
                        // Colliding bodies request contact details and get collision event
                        // buffers; trigger bodies get only trigger events; other policies add no
                        // event buffer.
                        CollisionEventBuffer collisionEventBufferComponentData = new CollisionEventBuffer { CalculateDetails = 1 };

                        entityCommandBuffer.AddComponent(entity, collisionEventBufferComponentData);
                        // With these policies the entity gets the raw CollisionEventArgs buffer
                        // and the StatefulCollisionEvent buffer together, next to the
                        // CollisionEventBuffer component.
                        entityCommandBuffer.AddBuffer<CollisionEventArgs>(entity);

                        entityCommandBuffer.AddBuffer<StatefulCollisionEvent>(entity);

                        // Per-entity-pair collision events are kept only when the collider data
                        // asks for them.
                        if (baseColliderData.IsCollisionEventPerEntityPairActivated)
                            entityCommandBuffer.AddBuffer<StatefulCollisionEventPerEntityPair>(entity);

                        break;
                    }

                case CollisionResponsePolicy.RaiseTriggerEvents: entityCommandBuffer.AddBuffer<StatefulTriggerEvent>(entity); break;
            }

            // Both rejection masks start at 0 and KeepCurrentCollisionFilter at false, so every
            // body starts with no bits set in either mask.
            entityCommandBuffer.AddComponent(entity, new CollisionsRejectionFilterComponentData { CollisionFilterToReject = 0, CollisionFilterToRejectNext = 0, KeepCurrentCollisionFilter = false });
            entityCommandBuffer.AddComponent(entity, default(Unity.Physics.GraphicsIntegration.PhysicsGraphicalSmoothing));
            // ActivateTag is added to every body, whatever its mass or response policy.
            entityCommandBuffer.AddComponent(entity, default(ActivateTag));

            // The default PhysicsWorldIndex has value 0, which places the body in the default
            // physics world.
            entityCommandBuffer.AddSharedComponent(entity, default(PhysicsWorldIndex));
        }

        /// <summary>
        /// Same steps in the same order as the command-buffer overload, but written through the
        /// baker during baking.
        /// </summary>
        public static void AddBasePhysicsComponentsToEntity(IBaker baker, Entity entity, BaseColliderData baseColliderData, Transform transform, float3 localCenterOfMass, float mass, float3 inertiaTensorScale, float linearDamping, float angularDamping, Aabb localColliderAabb)
        {
            baker.AddComponent(entity, new LocalToWorld { Value = transform.localToWorldMatrix });

            LocalTransform localTransformComponentData = new LocalTransform
            {
                Position = transform.position,
                Rotation = transform.rotation,
                Scale = 1.0f
            };

            baker.AddComponent(entity, localTransformComponentData);
            baker.AddComponent(entity, default(PhysicsVelocity));

            // For example, a mass of 10 gives a dynamic body plus a PhysicsDamping component,
            // while float.MaxValue gives a kinematic body and skips damping.
            PhysicsMass physicsMassComponentData = mass != float.MaxValue
                ? CreateDynamicsPhysicMassComponent(localColliderAabb, localCenterOfMass, mass, inertiaTensorScale)
                : CreateKinematicPhysicMassComponent(localColliderAabb);

            if (mass != float.MaxValue) baker.AddComponent(entity, new PhysicsDamping { Linear = linearDamping, Angular = angularDamping });

            baker.AddComponent(entity, physicsMassComponentData);
            baker.AddComponent(entity, new PhysicsGravityFactor { Value = 0.0f });

            switch (baseColliderData.MaterialCollisionResponsePolicy)
            {
                case CollisionResponsePolicy.Collide:
                case CollisionResponsePolicy.CollideRaiseCollisionEvents:
                    {
                        CollisionEventBuffer collisionEventBufferComponentData = new CollisionEventBuffer { CalculateDetails = 1 };

                        baker.AddComponent(entity, collisionEventBufferComponentData);
                        baker.AddBuffer<CollisionEventArgs>(entity);

                        baker.AddBuffer<StatefulCollisionEvent>(entity);

                        if (baseColliderData.IsCollisionEventPerEntityPairActivated)
                            baker.AddBuffer<StatefulCollisionEventPerEntityPair>(entity);

                        break;
                    }

                case CollisionResponsePolicy.RaiseTriggerEvents: baker.AddBuffer<StatefulTriggerEvent>(entity); break;
            }

            baker.AddComponent(entity, new CollisionsRejectionFilterComponentData { CollisionFilterToReject = 0, CollisionFilterToRejectNext = 0, KeepCurrentCollisionFilter = false });
            baker.AddComponent(entity, default(Unity.Physics.GraphicsIntegration.PhysicsGraphicalSmoothing));
            baker.AddComponent(entity, default(ActivateTag));

            baker.AddSharedComponent(entity, default(PhysicsWorldIndex));
        }

        /// <summary>
        /// CalculateAabb is called without a transform, so the box is in the collider's own local
        /// space, the same kind of box that the mass and realign helpers take.
        /// </summary>
        public static Aabb ComputeAabbFromCollider(PhysicsCollider physicsCollider)
        {
            // A collider blob that was never created yields an empty box.
            return physicsCollider.Value.IsCreated ? physicsCollider.Value.Value.CalculateAabb() : Aabb.Empty;
        }

        /// <summary>
        /// Unlike the other overloads, this one sets PhysicsMass when it is already present instead
        /// of adding it again.
        /// </summary>
        public static void AddBasePhysicsComponentsToEntity(EntityManager entityManager, Entity entity, BaseColliderData baseColliderData, Transform transform, float3 localCenterOfMass, float mass, float3 inertiaTensorScale, float linearDamping, float angularDamping, Aabb localColliderAabb)
        {
            // Entity manager calls take effect at once, unlike the command-buffer overload, whose
            // changes wait until the buffer is played back.
            entityManager.AddComponentData(entity, new LocalToWorld { Value = transform.localToWorldMatrix });

            LocalTransform localTransformComponentData = new LocalTransform
            {
                Position = transform.position,
                Rotation = transform.rotation,
                Scale = 1.0f
            };

            entityManager.AddComponentData(entity, localTransformComponentData);
            entityManager.AddComponentData(entity, default(PhysicsVelocity));

            PhysicsMass physicsMassComponentData = mass != float.MaxValue
                ? CreateDynamicsPhysicMassComponent(localColliderAabb, localCenterOfMass, mass, inertiaTensorScale)
                : CreateKinematicPhysicMassComponent(localColliderAabb);

            if (mass != float.MaxValue) entityManager.AddComponentData(entity, new PhysicsDamping { Linear = linearDamping, Angular = angularDamping });

            // Checking first lets this overload run on an entity that already carries PhysicsMass
            // without adding a second one.
            if (entityManager.HasComponent<PhysicsMass>(entity)) entityManager.SetComponentData(entity, physicsMassComponentData);
            else entityManager.AddComponentData(entity, physicsMassComponentData);

            entityManager.AddComponentData(entity, new PhysicsGravityFactor { Value = 0.0f });

            switch (baseColliderData.MaterialCollisionResponsePolicy)
            {
                case CollisionResponsePolicy.Collide:
                case CollisionResponsePolicy.CollideRaiseCollisionEvents:
                    {
                        CollisionEventBuffer collisionEventBufferComponentData = new CollisionEventBuffer { CalculateDetails = 1 };

                        entityManager.AddComponentData(entity, collisionEventBufferComponentData);
                        entityManager.AddBuffer<CollisionEventArgs>(entity);

                        entityManager.AddBuffer<StatefulCollisionEvent>(entity);

                        if (baseColliderData.IsCollisionEventPerEntityPairActivated)
                            entityManager.AddBuffer<StatefulCollisionEventPerEntityPair>(entity);

                        break;
                    }

                case CollisionResponsePolicy.RaiseTriggerEvents: entityManager.AddBuffer<StatefulTriggerEvent>(entity); break;
            }

            entityManager.AddComponentData(entity, new CollisionsRejectionFilterComponentData { CollisionFilterToReject = 0, CollisionFilterToRejectNext = 0, KeepCurrentCollisionFilter = false });
            entityManager.AddComponentData(entity, default(Unity.Physics.GraphicsIntegration.PhysicsGraphicalSmoothing));
            entityManager.AddComponentData(entity, default(ActivateTag));

            // This adds the same default world index as the other overloads, through the managed
            // shared-component call.
            entityManager.AddSharedComponentManaged(entity, default(PhysicsWorldIndex));
        }

        // -------------------------------------------------------------------------------------------------------------

        [BurstCompile]
        public static unsafe bool RestoreCollisionPostFilter(
            [NoAlias] Unity.Physics.Collider* collider,
            CollisionResponsePolicy collisionResponsePolicy = CollisionResponsePolicy.RaiseTriggerEvents)
        {
            // The collider's type decides the test. Compound and terrain colliders are handled
            // specially, and every other type compares its own material response with the
            // requested one. Because the default argument is RaiseTriggerEvents, calling this
            // without a policy asks whether the collider is a trigger.
            switch (collider->Type)
            {
                case ColliderType.Compound:
                    {
                        // The cast is valid only because Type was checked to be Compound.
                        CompoundCollider* compoundCollider = (CompoundCollider*)collider;

                        // Composite compounds and terrain always pass; other compounds pass if any
                        // child has the requested policy.
                        if (compoundCollider->CollisionType == Unity.Physics.CollisionType.Composite)
                            return true;
                        
                        bool isValid = false;

                        // The loop does not stop at the first match, but the result is the same as
                        // an any-match test. For example, children with Collide and
                        // RaiseTriggerEvents, tested for RaiseTriggerEvents, give true; a compound
                        // with no children gives false.
                        for (int i = 0; i < compoundCollider->Children.Length; i++)
                        {
                            if (GetCollisionResponsePolicy(compoundCollider->Children[i].Collider) == collisionResponsePolicy)
                                isValid = true;
                        }

                        return isValid;
                    }

                case ColliderType.Terrain:
                    return true;
            }

            // All other collider types fall through to here and are compared directly.
            return GetCollisionResponsePolicy(collider) == collisionResponsePolicy;
        }

        /// <summary>
        /// The collision response of the collider's material.
        /// </summary>
        static unsafe CollisionResponsePolicy GetCollisionResponsePolicy(Unity.Physics.Collider* collider) => collider->GetCollisionResponse();

        /// <summary>
        /// Unity Physics Aabb.Extents is the full size of the box (Max - Min), not its half-size.
        /// The box inertia is therefore that of a solid box as large as the collider's bounds.
        /// </summary>
        public static PhysicsMass CreateDynamicsPhysicMassComponent(Aabb localAabb, float3 localCenterOfMass, float mass, float3 intertiaTensorScale)
        {
            // The inertia comes from a solid box of the collider's extents, with the centre of
            // mass then moved and the tensor scaled per axis.
            MassProperties massProperties = MassProperties.CreateBox(localAabb.Extents);

            // Only the position of the mass frame is replaced. The identity rotation from
            // CreateBox is kept, so the inertia axes stay aligned with the collider's local axes.
            massProperties.MassDistribution.Transform.pos = localCenterOfMass;
            // InertiaTensor is a diagonal float3, so this scales each axis separately. For
            // example, a scale of (2, 1, 1) doubles the x term and leaves y and z as they were.
            massProperties.MassDistribution.InertiaTensor *= intertiaTensorScale;

            // CreateBox gives inertia per unit mass; CreateDynamic combines it with the given mass
            // to build the body's inverse mass and inverse inertia.
            return PhysicsMass.CreateDynamic(massProperties, mass);
        }

        /// <summary>
        /// A kinematic PhysicsMass has infinite mass, so the box only supplies its mass
        /// distribution; no mass, centre of mass or inertia scale is applied.
        /// </summary>
        public static PhysicsMass CreateKinematicPhysicMassComponent(Aabb localAabb) => PhysicsMass.CreateKinematic(MassProperties.CreateBox(localAabb.Extents));
        /// <summary>
        /// Same steps as the Aabb overload, but the box size is passed directly instead of being
        /// read from a bounding box.
        /// </summary>
        public static PhysicsMass CreateDynamicsPhysicMassComponent(float3 inertiaTensorSize, float3 localCenterOfMass, float mass, float3 intertiaTensorScale)
        {
            MassProperties massProperties = MassProperties.CreateBox(inertiaTensorSize);

            massProperties.MassDistribution.Transform.pos = localCenterOfMass;
            massProperties.MassDistribution.InertiaTensor *= intertiaTensorScale;

            return PhysicsMass.CreateDynamic(massProperties, mass);
        }

        /// <summary>
        /// Kinematic counterpart of the size-based overload, with no centre-of-mass or inertia
        /// adjustments.
        /// </summary>
        public static PhysicsMass CreateKinematicPhysicMassComponent(float3 inertiaTensorSize) => PhysicsMass.CreateKinematic(MassProperties.CreateBox(inertiaTensorSize));

        /// <summary>
        /// Each flagged axis snaps the centre of mass onto the box centre on that axis; unflagged
        /// axes keep their value.
        /// </summary>
        public static void RealignCenterOfMass(ref float3 localCenterOfMass, Aabb localAabb, RealignCenterOfMassStrategy realignCenterOfMassStrategy)
        {
            // For example, a box from (0,0,0) to (2,4,2) has centre (1,2,1); with X and Z flagged,
            // a centre of mass of (0.5,0,0.3) becomes (1,0,1).
            if (realignCenterOfMassStrategy.HasFlag(RealignCenterOfMassStrategy.XAxis)) localCenterOfMass.x = localAabb.Center.x;
            if (realignCenterOfMassStrategy.HasFlag(RealignCenterOfMassStrategy.YAxis)) localCenterOfMass.y = localAabb.Center.y;
            if (realignCenterOfMassStrategy.HasFlag(RealignCenterOfMassStrategy.ZAxis)) localCenterOfMass.z = localAabb.Center.z;
        }

        // -------------------------------------------------------------------------------------------------------------

        public static void ApplyVelocityCarryFromStatefulTrigger(
            int entityCount,
            [ReadOnly][NoAlias] in NativeArray<Entity> entityArray,
            [ReadOnly][NoAlias] in NativeArray<VelocityCarryZoneComponentData> velocityCarryZoneComponentDataArrayRO,
            [ReadOnly][NoAlias] in BufferAccessor<StatefulTriggerEvent> statefulTriggerEventBufferAccessorRO,
            [ReadOnly][NoAlias] in ComponentLookup<LocalToWorld> localToWorldFromEntityRO,
            [ReadOnly][NoAlias] in ComponentLookup<DynamicsComponentData> dynamicsComponentDataFromEntityRO,
            [ReadOnly][NoAlias] in ComponentLookup<CarryColliderComponentData> carryColliderComponentDataFromEntityRO,
            [NoAlias] ref ComponentLookup<VelocityCarryComponentData> velocityCarryComponentDataFromEntityRW,
            [NoAlias] ref UnsafeListReference<EntityPair> entityPairListToFillRW,
            bool averaging = true)
        {
            // Each zone i is read from entityArray, the data array and the buffer accessor at the
            // same index, so entityCount must not exceed the length of any of them.
            for (int i = 0; i < entityCount; i++)
            {
                Entity entity = entityArray[i];
                DynamicBuffer<StatefulTriggerEvent> statefulTriggerEventDynamicBuffer = statefulTriggerEventBufferAccessorRO[i];
                VelocityCarryZoneComponentData velocityCarryZoneComponentData = velocityCarryZoneComponentDataArrayRO[i];

                int statefulTriggerEventBufferLength = statefulTriggerEventDynamicBuffer.Length;

                for (int j = 0; j < statefulTriggerEventBufferLength; j++)
                {
                    StatefulTriggerEvent statefulTriggerEvent = statefulTriggerEventDynamicBuffer[j];
                    // The zone can be on either side of the event, so the other side is the
                    // carried body.
                    Entity otherEntity = statefulTriggerEvent.EntityA == entity ? statefulTriggerEvent.EntityB : statefulTriggerEvent.EntityA;
                    // Exit events, and any state other than Enter or Stay, add nothing, so a body
                    // that leaves a zone stops receiving that zone's velocity.
                    bool isValidState = statefulTriggerEvent.State == EventOverlapState.Enter || statefulTriggerEvent.State == EventOverlapState.Stay;

                    // The pair is ordered zone first and body second, which is the order
                    // AddIfNotContaining compares.
                    EntityPair entityPair = new EntityPair { EntityA = entity, EntityB = otherEntity };

                    // Bodies without DynamicsComponentData are skipped completely, and no pair is
                    // recorded for them.
                    if (dynamicsComponentDataFromEntityRO.HasComponent(otherEntity))
                    {
                        DynamicsComponentData dynamicsComponentData = dynamicsComponentDataFromEntityRO[otherEntity];

                        // With ApplyIfOnlyTouchingGround set, a body in the air is not carried.
                        isValidState = isValidState && (!velocityCarryZoneComponentData.ApplyIfOnlyTouchingGround || !dynamicsComponentData.NativeDynamics.IsInTheAir);

                        // The pair list stops a zone from adding to the same body twice in one
                        // pass; the pair is recorded even when the state is invalid, which still
                        // blocks later duplicates.
                        if (velocityCarryComponentDataFromEntityRW.HasComponent(otherEntity) && AddIfNotContaining(ref entityPairListToFillRW, entityPair) && isValidState)
                        {
                            // Because of short-circuiting, a body without
                            // VelocityCarryComponentData leaves the pair list untouched. The list
                            // is only added to after that check, and this block runs only for a
                            // new pair in a valid state.
                            VelocityCarryComponentData velocityCarryComponentData = velocityCarryComponentDataFromEntityRW[otherEntity];

                            float3 linearVelocity, angularVelocity;

                            // Local velocities are mapped onto the zone's axes: x along Right, y
                            // along Up, z along Forward.
                            if (velocityCarryZoneComponentData.AreVelocitiesGivenLocally)
                            {
                                // The zone's own LocalToWorld is used here, not the body's. For
                                // example, a local linear velocity of (0,0,5) on a zone turned 90
                                // degrees about Up, so that Forward points along world +X, becomes
                                // (5,0,0).
                                LocalToWorld localToWorld = localToWorldFromEntityRO[entity];

                                linearVelocity = velocityCarryZoneComponentData.ExtraLinearVelocity.x * localToWorld.Right + velocityCarryZoneComponentData.ExtraLinearVelocity.y * localToWorld.Up + velocityCarryZoneComponentData.ExtraLinearVelocity.z * localToWorld.Forward;
                                angularVelocity = velocityCarryZoneComponentData.ExtraAngularVelocity.x * localToWorld.Right + velocityCarryZoneComponentData.ExtraAngularVelocity.y * localToWorld.Up + velocityCarryZoneComponentData.ExtraAngularVelocity.z * localToWorld.Forward;
                            }
                            else
                            {
                                linearVelocity = velocityCarryZoneComponentData.ExtraLinearVelocity;
                                angularVelocity = velocityCarryZoneComponentData.ExtraAngularVelocity;
                            }

                            // The carry-collider check is made on the zone entity, not on the
                            // carried body.
                            if (carryColliderComponentDataFromEntityRO.HasComponent(entity))
                            {
                                Entity otherParentEntity = carryColliderComponentDataFromEntityRO[entity].ParentEntity;

                                // A zone belonging to a carry collider whose parent has dynamics
                                // passes no velocity and only records the parent.
                                if (dynamicsComponentDataFromEntityRO.HasComponent(otherParentEntity))
                                {
                                    // The zeroed contribution still raises NumberTriggers and sets
                                    // the parent, so it counts as one trigger in the totals.
                                    angularVelocity = float3.zero;
                                    linearVelocity = float3.zero;
                                    velocityCarryComponentData.NativeVelocityCarry.ParentEntity = otherParentEntity;
                                }
                            }
                            
                            // Without averaging the count stays 1, so the targets of all zones add
                            // up instead of being averaged.
                            if (averaging) velocityCarryComponentData.NativeVelocityCarry.NumberTriggers++;
                            else velocityCarryComponentData.NativeVelocityCarry.NumberTriggers = 1;
                            
                            // Contributions add up across zones and events. For example, two zones
                            // giving (0,0,4) and (0,0,2) with averaging on add (0,0,6) to the
                            // target and raise NumberTriggers by 2 in one pass.
                            velocityCarryComponentData.NativeVelocityCarry.TargetVelocity += linearVelocity;
                            velocityCarryComponentData.NativeVelocityCarry.TargetAngularVelocity += angularVelocity;
                            
                            // The component was read as a copy, so the lookup must be written back
                            // or the changes are lost.
                            velocityCarryComponentDataFromEntityRW[otherEntity] = velocityCarryComponentData;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Linear scan, so the cost grows with the list length; the pair is ordered, so (A, B) and
        /// (B, A) are different pairs.
        /// </summary>
        public static bool AddIfNotContaining(ref UnsafeListReference<EntityPair> entityPairList, in EntityPair newEntityPair)
        {
            // The length is read once before the scan; the list only grows after the scan has
            // finished.
            int count = entityPairList.Length;

            for (int i = 0; i < count; i++)
            {
                EntityPair entityPair = entityPairList[i];

                if (entityPair.EntityA == newEntityPair.EntityA && entityPair.EntityB == newEntityPair.EntityB)
                    return false;
            }

            // The pair is appended only after a full scan finds no match; true tells the caller
            // that the pair was new and has now been recorded.
            entityPairList.Add(newEntityPair);
            return true;
        }
    }
}
