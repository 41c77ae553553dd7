/*
 * Records one collision event per pair of entities as a dynamic buffer element, keeping the two
 * entities, their body indices in the physics world, and a colliding state. Ordering and equality
 * use only the two entities, so body indices and state never affect sorting or matching.
 * GetOtherEntity returns the partner of a given entity in the pair.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;

namespace Drasario.Physics.DOTS
{
    public struct StatefulCollisionEventPerEntityPair : IBufferElementData, IComparable<StatefulCollisionEventPerEntityPair>, IEquatable<StatefulCollisionEventPerEntityPair>
    {
        internal BodyIndexPair BodyIndices;
        internal EntityPair Entities;
        public EventCollidingState CollidingState;
        /// <summary>
        /// A new pair always starts in the Enter state, whatever the caller later learns about
        /// earlier frames.
        /// </summary>
        public StatefulCollisionEventPerEntityPair(Entity entityA, Entity entityB, int bodyIndexA, int bodyIndexB)
        {
            Entities = new EntityPair { EntityA = entityA, EntityB = entityB };
            BodyIndices = new BodyIndexPair { BodyIndexA = bodyIndexA, BodyIndexB = bodyIndexB };
            CollidingState = EventCollidingState.Enter;
        }
        public Entity EntityA => Entities.EntityA;
        public Entity EntityB => Entities.EntityB;
        public int BodyIndexA => BodyIndices.BodyIndexA;
        public int BodyIndexB => BodyIndices.BodyIndexB;
        public Entity GetOtherEntity(Entity entity)
        {
            // math.select returns its second argument when the condition holds, so passing EntityB
            // yields EntityA; any other entity, including one not in the pair, yields EntityB.
            int2 indexAndVersion = math.select(new int2(EntityB.Index, EntityB.Version), new int2(EntityA.Index, EntityA.Version), entity == EntityB);
            return new Entity { Index = indexAndVersion[0], Version = indexAndVersion[1] };
        }
        /// <summary>
        /// Orders by EntityA first and by EntityB only on a tie; body indices and CollidingState
        /// are ignored.
        /// </summary>
        public int CompareTo(StatefulCollisionEventPerEntityPair other)
        {
            int comparison = EntityA.CompareTo(other.EntityA);
            if (comparison != 0) return comparison;

            comparison = EntityB.CompareTo(other.EntityB);
            if (comparison != 0) return comparison;

            return 0;
        }

        /// <summary>
        /// Matches on both entities in order, so a pair (A, B) is not equal to (B, A).
        /// </summary>
        public bool Equals(StatefulCollisionEventPerEntityPair other)
        {
            if (EntityA.Equals(other.EntityA))
            {
                return EntityB.Equals(other.EntityB);
            }
            return false;
        }
    }
}
