using System;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;

namespace Drasario.Physics.DOTS
{
    /// <summary>
    /// One collision event of a frame, kept in each body's buffer with its colliding state
    /// (Enter, Stay or Exit) as worked out by CollisionEventConversionSystem. Ordering and equality
    /// use the body indices and collider keys, so the same contact on two frames compares equal.
    /// </summary>
    public struct StatefulCollisionEvent : IBufferElementData, IComparable<StatefulCollisionEvent>
    {
        internal BodyIndexPair BodyIndices;
        internal Unity.Physics.EntityPair Entities;
        internal ColliderKeyPair ColliderKeys;
        public EventCollidingState CollidingState;
        public float3 Normal;
        internal Details CollisionDetails;

        public StatefulCollisionEvent(Entity entityA, Entity entityB, int bodyIndexA, int bodyIndexB, ColliderKey colliderKeyA, ColliderKey colliderKeyB, float3 normal)
        {
            Entities = new Unity.Physics.EntityPair { EntityA = entityA, EntityB = entityB };
            BodyIndices = new BodyIndexPair { BodyIndexA = bodyIndexA, BodyIndexB = bodyIndexB };
            ColliderKeys = new ColliderKeyPair { ColliderKeyA = colliderKeyA, ColliderKeyB = colliderKeyB };
            CollidingState = EventCollidingState.Enter;
            Normal = normal;
            CollisionDetails = default;
        }

        public Entity EntityA => Entities.EntityA;
        public Entity EntityB => Entities.EntityB;
        public int BodyIndexA => BodyIndices.BodyIndexA;
        public int BodyIndexB => BodyIndices.BodyIndexB;
        public ColliderKey ColliderKeyA => ColliderKeys.ColliderKeyA;
        public ColliderKey ColliderKeyB => ColliderKeys.ColliderKeyB;

        /// <summary>
        /// EntityA for EntityB, otherwise EntityB.
        /// </summary>
        public Entity GetOtherEntity(Entity entity) => entity == EntityB ? EntityA : EntityB;

        public bool TryGetDetails(out Details details)
        {
            details = CollisionDetails;
            return CollisionDetails.IsValid;
        }

        public int CompareTo(StatefulCollisionEvent other)
        {
            int comparison = BodyIndexA.CompareTo(other.BodyIndexA);
            if (comparison != 0) return comparison;
            comparison = BodyIndexB.CompareTo(other.BodyIndexB);
            if (comparison != 0) return comparison;
            comparison = ColliderKeyA.Value.CompareTo(other.ColliderKeyA.Value);
            if (comparison != 0) return comparison;
            return ColliderKeyB.Value.CompareTo(other.ColliderKeyB.Value);
        }

        /// <summary>
        /// Contact details, filled only when the body's CollisionEventBuffer asks for them.
        /// </summary>
        public struct Details
        {
            internal bool IsValid;
            public int NumberOfContactPoints;
            public float EstimatedImpulse;
            public float3 AverageContactPointPosition;

            public Details(int numberOfContactPoints, float estimatedImpulse, float3 averageContactPointPosition)
            {
                IsValid = numberOfContactPoints > 0;
                NumberOfContactPoints = numberOfContactPoints;
                EstimatedImpulse = estimatedImpulse;
                AverageContactPointPosition = averageContactPointPosition;
            }
        }
    }
}
