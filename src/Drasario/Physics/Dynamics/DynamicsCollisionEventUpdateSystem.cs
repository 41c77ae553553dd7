/*
 * Turns stateful physics collision events into per-entity CollisionEventArgs records holding the
 * contact normal, contact position, the relative normal and sliding speeds in km/h, and a slowdown
 * ratio, each in both world and local space. Producers fill records with one of the two
 * FillFromStatefulCollisionEvent overloads and append them through the parallel writer from
 * GetOrCreateCollisionEventArgsParallelWriter, registering their job handles with
 * AddInputDependency. On its next update, after the post fixed-step group, the system completes
 * those handles, hands each record to the Dynamics object registered for its entity, and empties
 * the list. The list is persistent and is reused across updates.
 */
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine.Assertions;
using Unity.Collections;
using Unity.Burst.Intrinsics;
using Unity.Transforms;
using Unity.Physics;
using Unity.Jobs;
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Physics.DOTS;


namespace Drasario.Physics.Dynamics
{

    /// <summary>
    /// An ordered pair: (A, B) and (B, A) are different keys, because both Equals and the hash
    /// combine the fields in a fixed order.
    /// </summary>
    public struct EntityPair : System.IEquatable<EntityPair>
    {
        public Entity EntityB;
        public Entity EntityA;
        public bool Equals(EntityPair other)
        {
            return EntityA.Equals(other.EntityA) && EntityB.Equals(other.EntityB);
        }
        public override int GetHashCode()
        {
            // Each entity hash is folded into a running value by a multiply followed by an XOR;
            // unchecked lets the products wrap around instead of throwing.
            unchecked
            {
                int hash = (int)2166136261;
                hash = (hash * 16777619) ^ EntityA.GetHashCode();
                hash = (hash * 16777619) ^ EntityB.GetHashCode();
                return hash;
            }
        }
    }

    /// <summary>
    /// One collision seen from one entity's side. Its fields are blittable so it can live in a
    /// NativeList or a dynamic buffer, and the properties convert float3 to UnityEngine.Vector3 for
    /// managed consumers.
    /// </summary>
    public struct CollisionEventArgs : IEventArgs, System.IEquatable<CollisionEventArgs>, IBufferElementData
    {
        /// <summary>
        /// Produces the same empty state that Clear leaves, but binds the owning entity; IsValid
        /// stays false until a Fill method runs.
        /// </summary>
        internal CollisionEventArgs(Entity entity)
        {
            _isValid                            = false;
            _entity                             = entity;
            _collisionType                      = CollisionType.Invalid;
            _otherEntity                        = Entity.Null;
            _otherPhysicsMaterialExtraInfosBlob = new PhysicsMaterialExtraInfosBlob();
            _position                           = float3.zero;
            _localPosition                      = float3.zero;
            _normal                             = float3.zero;
            _localNormal                        = float3.zero;
            _normalImpulse                      = 0;
            _normalVelocityInKmph               = 0;
            _tangent                            = float3.zero;
            _localTangent                       = float3.zero;
            _tangentialVelocityInKmph           = 0;
            _slowdownCoefficient                = 0;
            _colliderKeyB                       = ColliderKey.Empty;
            _colliderKeyA                       = ColliderKey.Empty;
        }

        private bool _isValid;
        public bool IsValid => _isValid;


        private Entity _entity;

        private CollisionType _collisionType;
        public CollisionType CollisionType => _collisionType;

        public Entity Entity => _entity;
        /// <summary>
        /// Resolved through the singleton on every read and never cached, so it can be null if
        /// nothing is registered for the entity; OnUpdate checks for that.
        /// </summary>
        public Dynamics Dynamics => DynamicsSingleton.Instance.GetDynamicsByEntity(_entity);

        private Entity _otherEntity;
        public Entity OtherEntity => _otherEntity;
        public Dynamics OtherDynamics => DynamicsSingleton.Instance.GetDynamicsByEntity(_otherEntity);

        private PhysicsMaterialExtraInfosBlob _otherPhysicsMaterialExtraInfosBlob;
        public System.Guid OtherPhysicsMaterialExtraInfosGuid => GetPhysicsMaterialExtraInfosGUID();

        public bool IsCollidingDynamics => OtherDynamics != null;
        public bool IsCollidingGround => _otherPhysicsMaterialExtraInfosBlob.IsGround();
        public bool IsCollidingWall => _otherPhysicsMaterialExtraInfosBlob.IsWall();

        private float3 _position;
        public UnityEngine.Vector3 Position => _position;

        private float3 _localPosition;
        public UnityEngine.Vector3 LocalPosition => _localPosition;

        private float3 _normal;
        public UnityEngine.Vector3 Normal => _normal;

        private float3 _localNormal;
        public UnityEngine.Vector3 LocalNormal => _localNormal;


        private float _normalImpulse;
        public float NormalImpulse => _normalImpulse;

        private float _normalVelocityInKmph;
        public float NormalVelocityInKmph => _normalVelocityInKmph;

        private float3 _tangent;
        public UnityEngine.Vector3 Tangent => _tangent;

        private float3 _localTangent;
        public UnityEngine.Vector3 LocalTangent => _localTangent;

        private float _tangentialVelocityInKmph;
        public float TangentialVelocityInKmph => _tangentialVelocityInKmph;

        private float _slowdownCoefficient;
        public float SlowdownCoefficient => _slowdownCoefficient;

        private ColliderKey _colliderKeyB;
        private ColliderKey _colliderKeyA;


        /// <summary>
        /// Resets everything except _entity, so the record can be reused for the same owner.
        /// </summary>
        public void Clear()
        {
            _isValid                            = false;
            _collisionType                      = CollisionType.Invalid;
            _otherEntity                        = Entity.Null;
            _otherPhysicsMaterialExtraInfosBlob = new PhysicsMaterialExtraInfosBlob();
            _position                           = float3.zero;
            _localPosition                      = float3.zero;
            _normal                             = float3.zero;
            _localNormal                        = float3.zero;
            _normalImpulse                      = 0;
            _normalVelocityInKmph               = 0;
            _tangent                            = float3.zero;
            _localTangent                       = float3.zero;
            _tangentialVelocityInKmph           = 0;
            _slowdownCoefficient                = 0;
            _colliderKeyB                       = ColliderKey.Empty;
            _colliderKeyA                       = ColliderKey.Empty;
        }


        public void DebugDraw(NativeList<DebugDrawSystem.Segment>.ParallelWriter parallelWriter, in NativeDynamics nativeDynamics, in BlobAssetReference<DynamicsDataBlob> dynamicsDataBlobReference)
        {
        }

        /// <summary>
        /// Fills the record from live components. The normal is recomputed from both colliders when
        /// it can be, and the velocities come from NativeDynamics sampled at the contact point. The
        /// other entity is subtracted only when it is active and has a data blob.
        /// </summary>
        public void FillFromStatefulCollisionEvent(
            in StatefulCollisionEvent                     statefulCollisionEvent,                   in ComponentLookup<PhysicsCollider> physicsColliderFromEntityRO,
            in PhysicsCollider                            physicsColliderBodyA, in PhysicsCollider physicsColliderBodyB,
            in NativeDynamics                             nativeDynamics,
            in BlobAssetReference<DynamicsDataBlob>       dynamicsDataBlobReference,
            in PhysicsMaterialExtraInfosComponentData     otherEntityPhysicsMaterialExtraInfosComponentData,
            in NativeDynamics                             otherNativeDynamics,
            in BlobAssetReference<DynamicsDataBlob> otherDynamicsDataBlobReference
        )
        {
            _isValid = true;
            _otherEntity = statefulCollisionEvent.GetOtherEntity(_entity);
            // A partner without a PhysicsCollider is stored as Entity.Null, so equality,
            // OtherDynamics and ToString treat it as having no partner.
            if (physicsColliderFromEntityRO.HasComponent(_otherEntity) == false)
                _otherEntity = Entity.Null;
            _colliderKeyA = statefulCollisionEvent.ColliderKeyA;
            _colliderKeyB = statefulCollisionEvent.ColliderKeyB;
            // Any other state leaves _collisionType unchanged: Invalid after construction or
            // Clear, otherwise whatever an earlier fill set.
            switch(statefulCollisionEvent.CollidingState)
            {
                case EventCollidingState.Enter:
                    _collisionType = CollisionType.Impact;
                break;
                case EventCollidingState.Stay:
                    _collisionType = CollisionType.Friction;
                break;
                case EventCollidingState.Exit:
                    _collisionType = CollisionType.Exit;
                break;
            }

            _otherPhysicsMaterialExtraInfosBlob = otherEntityPhysicsMaterialExtraInfosComponentData.PhysicsMaterialExtraInfosBlob;
            
            // The recomputed normal needs both collider blobs; if either one is missing, the
            // event's own normal is used as it is.
            if (physicsColliderBodyA.Value.IsCreated && physicsColliderBodyB.Value.IsCreated)
            {
                _normal = ModifyCollisionContactHelper.ComputeCollisionNormal(ref  physicsColliderBodyA.Value.Value,                                               ref physicsColliderBodyB.Value.Value, statefulCollisionEvent.Normal);
            }
            else
            {
                _normal = statefulCollisionEvent.Normal;
            }
            _localNormal = nativeDynamics.GetLocalVector(_normal);


            // Without details, the position, impulse, speeds, tangent and slowdown keep their
            // earlier values, which are zero after construction or Clear.
            if (statefulCollisionEvent.TryGetDetails(out StatefulCollisionEvent.Details details))
            {
                Assert.IsTrue(details.NumberOfContactPoints > 0);

                // this may be absolute largest estimated impulse which may not be that appropriate for all the calculations
                _normalImpulse = details.EstimatedImpulse;


                _position = details.AverageContactPointPosition;
                _localPosition = nativeDynamics.GetLocalPoint(_position);
                // Own velocity at the contact point; if the other body is not subtracted below, it
                // is treated as static.
                var velocity = nativeDynamics.GetVelocityAtPosition(in dynamicsDataBlobReference, _position);
                if (otherNativeDynamics.IsActive && otherDynamicsDataBlobReference.IsCreated)
                {
                    velocity -= otherNativeDynamics.GetVelocityAtPosition(in otherDynamicsDataBlobReference, _position);
                }

                // Projection onto the normal; taking the absolute value makes approaching and
                // separating contacts both positive. Example: relative velocity (3,0,4) m/s and
                // normal (0,0,1) give normalSpeed 4, tangential part (3,0,0), sliding speed 3 and
                // tangent (1,0,0).
                float normalSpeed = math.dot(velocity, _normal);
                float speed = math.abs(normalSpeed);

                float speedInKmph = speed * Common.Constants.MpsToKmph;

                _normalVelocityInKmph = speedInKmph;


                float3 tangentialSpeed = velocity - (_normal * normalSpeed);
                float  tangentialSpeedInMps = math.length(tangentialSpeed);
                // Below Epsilon the sliding direction is undefined, so the tangent is zeroed
                // instead of dividing by a near-zero length.
                if (tangentialSpeedInMps > Common.Constants.Epsilon)
                {
                    _tangentialVelocityInKmph = tangentialSpeedInMps * Constants.MpsToKmph;
                    var tangentDir = tangentialSpeed / tangentialSpeedInMps;
                    _tangent = tangentDir;
                    _localTangent = nativeDynamics.GetLocalVector(tangentDir);
                }
                else
                {
                    _tangentialVelocityInKmph = 0;
                    _tangent = float3.zero;
                    _localTangent = float3.zero;
                }

                // Relative normal speed over the magnitude of the body's own velocity: a speed of
                // 4 with a velocity of length 5 gives 0.8. The result can exceed 1 when the other
                // body closes in, and a stationary body gives 0 instead of dividing by zero.
                float velocityNorm = math.length(nativeDynamics.Velocity);
                float slowdownCoefficient  = velocityNorm > 0 ? speed / velocityNorm : 0f;

                _slowdownCoefficient = slowdownCoefficient;
            }
        }

        /// <summary>
        /// Same derivation from values the caller has already sampled: there are no lookups, the
        /// entity is set here, and the event's normal is used without recomputation. The other body
        /// is subtracted when the flag says it is active. The slowdown ratio uses the given
        /// velocity, and a partner without a collider is not nulled.
        /// </summary>
        public void FillFromStatefulCollisionEvent(
            StatefulCollisionEvent                        statefulCollisionEvent,
            PhysicsMaterialExtraInfosComponentData        otherEntityPhysicsMaterialExtraInfosComponentData,
            Entity                                        dynamicsEntity,
            float4x4                                      worldToLocal,
            float3                                        localPosition,
            float3                                        dynamicsVelocityAtCollisionPosition,
            bool                                          isOtherDynamicsActive,
            float3                                        otherDynamicsVelocityAtCollisionPosition,
            float3                                        velocity
        )
        {
            _isValid = true;
            _entity = dynamicsEntity;
            _otherEntity = statefulCollisionEvent.GetOtherEntity(dynamicsEntity);
            _colliderKeyA = statefulCollisionEvent.ColliderKeyA;
            _colliderKeyB = statefulCollisionEvent.ColliderKeyB;
            switch(statefulCollisionEvent.CollidingState)
            {
                case EventCollidingState.Enter:
                    _collisionType = CollisionType.Impact;
                break;
                case EventCollidingState.Stay:
                    _collisionType = CollisionType.Friction;
                break;
                case EventCollidingState.Exit:
                    _collisionType = CollisionType.Exit;
                break;
            }

            _otherPhysicsMaterialExtraInfosBlob = otherEntityPhysicsMaterialExtraInfosComponentData.PhysicsMaterialExtraInfosBlob;
            
            _normal = statefulCollisionEvent.Normal;
            // With a float4x4, math.rotate applies only the upper 3x3 part, so directions are not
            // translated; the point below uses math.transform, which also applies the translation.
            _localNormal = math.rotate(worldToLocal, _normal);


            if (statefulCollisionEvent.TryGetDetails(out StatefulCollisionEvent.Details details))
            {
                Assert.IsTrue(details.NumberOfContactPoints > 0);
                _normalImpulse = details.EstimatedImpulse;
                

                _position = details.AverageContactPointPosition;
                _localPosition = math.transform(worldToLocal, _position);
                var relativeVelocity = dynamicsVelocityAtCollisionPosition;
                if (isOtherDynamicsActive)
                {
                    relativeVelocity -= otherDynamicsVelocityAtCollisionPosition;
                }

                float normalSpeed = math.dot(relativeVelocity, _normal);
                float speed = math.abs(normalSpeed);

                float speedInKmph = speed * Common.Constants.MpsToKmph;

                _normalVelocityInKmph = speedInKmph;

                float3 tangentialSpeed = relativeVelocity - (_normal * normalSpeed);
                float  tangentialSpeedInMps = math.length(tangentialSpeed);
                if (tangentialSpeedInMps > Common.Constants.Epsilon)
                {
                    _tangentialVelocityInKmph = tangentialSpeedInMps * Constants.MpsToKmph;
                    var tangentDir = tangentialSpeed / tangentialSpeedInMps;
                    _tangent = tangentDir;
                    _localTangent = math.rotate(worldToLocal, tangentDir);
                }
                else
                {
                    _tangentialVelocityInKmph = 0;
                    _tangent = float3.zero;
                    _localTangent = float3.zero;
                }

                float velocityNorm = math.length(velocity);
                float slowdownCoefficient  = velocityNorm > 0 ?  speed / velocityNorm : 0f;
                _slowdownCoefficient = slowdownCoefficient;
            }
        }

        public System.Guid GetPhysicsMaterialExtraInfosGUID()
        {
            return _otherPhysicsMaterialExtraInfosBlob.GUID;
        }
        /// <summary>
        /// Uses the stored tangent, which is zero when the sliding speed was below Epsilon or when
        /// no details were available.
        /// </summary>
        public float GetLongitudinalImpactRatioByAngleInDegCurve(float3 dynamicsForward)
        {
            return _otherPhysicsMaterialExtraInfosBlob.GetLongitudinalImpactRatioByAngleInDegCurve(_tangent, dynamicsForward);
        }
        public float GetLongitudinalImpactRatioFromVelocityInKmph(float longitudinalVelocity)
        {
            return _otherPhysicsMaterialExtraInfosBlob.GetLongitudinalImpactRatioFromVelocityInKmph(longitudinalVelocity);
        }
        public float GetLateralImpactCoefficientRatioFromVelocity(float lateralVelocity)
        {
            return _otherPhysicsMaterialExtraInfosBlob.GetLateralImpactCoefficientRatioFromVelocity(lateralVelocity);
        }
        public float GetLongitudinalDampingRatioFromVelocity(float longitudinalVelocity)
        {
            return _otherPhysicsMaterialExtraInfosBlob.GetLongitudinalDampingRatioFromVelocity(longitudinalVelocity);
        }
        public float GetLateralDampingRatioFromVelocity(float lateralVelocity)
        {
            return _otherPhysicsMaterialExtraInfosBlob.GetLateralDampingRatioFromVelocity(lateralVelocity);
        }

        public override string ToString()
        {
            if (_isValid)
            {
                return $"_collisionType {_collisionType.ToString()}, _materialCategory {_otherPhysicsMaterialExtraInfosBlob.MaterialCategory.ToString()}, _entity : {_entity.ToString()}, _otherEntity : {_otherEntity.ToString()}\n, _colliderKeyA : {_colliderKeyA.Value.ToString()}, _colliderKeyB : {_colliderKeyB.Value.ToString()},\n _normalImpulse : {_normalImpulse.ToString()}, _normalVelocityInKmph : {_normalVelocityInKmph.ToString()}, _tangentialVelocityInKmph : {_tangentialVelocityInKmph.ToString()}"; ;
            }
            return "Invalid";
        }


        /// <summary>
        /// Identity covers only the owner, the partner and both collider keys; the type and the
        /// measured values are ignored, so Impact, Friction and Exit records for the same contact
        /// compare equal.
        /// </summary>
        public bool Equals(CollisionEventArgs other)
        {
            if (this._entity != other._entity ||
                this._otherEntity != other._otherEntity ||
                this._colliderKeyA.Value != other._colliderKeyA.Value ||
                this._colliderKeyB.Value != other._colliderKeyB.Value
            )
                return false;
            return true;
        }
    }


    [UpdateInGroup(typeof(PostFixedStepSimulationSystemGroup))]
    public partial struct DynamicsCollisionEventUpdateSystem : ISystem
    {
        /// <summary>
        /// Records allowed per fixed frame per entity; together with the maximum number of fixed
        /// frames per update, this sets the list capacity.
        /// </summary>
        internal const int NbCollisionEventByVehicle = 4;

        EntityQuery _dynamicsQuery;
        JobHandle _inputDependency;

        /// <summary>
        /// Created lazily by GetOrCreateCollisionEventArgsParallelWriter and drained in OnUpdate.
        /// </summary>
        NativeList<CollisionEventArgs> _collisionEventArgs;

        /// <summary>
        /// Per-entity capacity; it stays 0 until the MaxFixedFrameByDeltaTime singleton has been
        /// seen once.
        /// </summary>
        int _numCollisionEvents;

        public void OnCreate(ref SystemState state)
        {
            _dynamicsQuery = state.GetEntityQuery
            (
                new EntityQueryDesc
                {
                    All = new ComponentType[]
                    {
                        ComponentType.ReadOnly<DynamicsComponentData>(),
                        ComponentType.ReadOnly<ActivateTag>(),
                    },
                }
            );
            // The system updates only while at least one entity has both DynamicsComponentData and
            // ActivateTag.
            state.RequireForUpdate(_dynamicsQuery);
        }

        public void OnDestroy(ref SystemState state)
        {
            // The list may never have been created if no writer was requested.
            if (_collisionEventArgs.IsCreated)
            {
                _collisionEventArgs.Dispose();
            }
        }

        public void OnUpdate(ref SystemState state)
        {
            // Writers registered since the last update must finish before the main thread reads
            // the list; the handle is then reset so that new registrations start a fresh chain.
            _inputDependency.Complete();
            _inputDependency = new JobHandle();

            MaxFixedFrameByDeltaTimeComponentData maxFixedFrameByDeltaTimeComponentData;
            // Without the singleton nothing is dispatched or cleared, so records stay in the list
            // until it appears.
            if (SystemAPI.TryGetSingleton<MaxFixedFrameByDeltaTimeComponentData>(out maxFixedFrameByDeltaTimeComponentData))
            {
                // For example, a Value of 3 gives 3 × 4 = 12 records per entity.
                _numCollisionEvents = maxFixedFrameByDeltaTimeComponentData.Value * NbCollisionEventByVehicle;

                if (_collisionEventArgs.IsCreated)
                {
                    for (int i = _collisionEventArgs.Length, j = 0; j < i; j++)
                    {
                        var collisionEventArgs = _collisionEventArgs[j];
                        Dynamics dynamics = collisionEventArgs.Dynamics;
                        // Records whose entity has no registered Dynamics are logged and dropped;
                        // they are still cleared below.
                        if (dynamics != null)
                        {
                            dynamics.SendCollisionEvent(collisionEventArgs);
                        }
                        else
                        {
                            IDrasarioLogger.LogError<PhysicsRuntimeTags.DynamicsLoggerTag>($"CollisionEventArgs has not found the dynamics registred with EntityId {collisionEventArgs.Entity}");
                        }
                    }
                    // Clear keeps the capacity, so the next round of writes does not reallocate.
                    _collisionEventArgs.Clear();
                }
            }
        }

        internal void AddInputDependency(JobHandle inputDep)
        {
            // Combining lets several producers register, and all of them are completed together in
            // OnUpdate.
            _inputDependency = JobHandle.CombineDependencies(_inputDependency, inputDep);
        }

        /// <summary>
        /// A parallel writer cannot grow the list, so the capacity has to cover every write before
        /// the writer is handed out. For example, 10 entities × 12 gives 120. The capacity only
        /// grows and never shrinks.
        /// </summary>
        internal NativeList<CollisionEventArgs>.ParallelWriter GetOrCreateCollisionEventArgsParallelWriter(int entityCount)
        {
            int capacity = entityCount * _numCollisionEvents;
            if (_collisionEventArgs.IsCreated == false)
            {
                _collisionEventArgs = new NativeList<CollisionEventArgs>(capacity, Allocator.Persistent);
            }
            else
            {
                if (_collisionEventArgs.Capacity < capacity)
                {
                    _collisionEventArgs.Capacity = capacity;
                }
            }
            return _collisionEventArgs.AsParallelWriter();
        }
    }
}
