using System;
using Unity.Entities;

namespace Drasario.Physics.DOTS
{
    /// <summary>
    /// One trigger overlap of a frame, kept in each body's buffer with its overlap state (Enter,
    /// Stay or Exit) as worked out by TriggerEventConversionSystem. Ordering and equality use the
    /// entities and body indices, so the same overlap on two frames compares equal.
    /// </summary>
    public struct StatefulTriggerEvent : IBufferElementData, IComparable<StatefulTriggerEvent>, IEquatable<StatefulTriggerEvent>
    {
        public Entity EntityA;
        public Entity EntityB;
        public int BodyIndexA;
        public int BodyIndexB;
        public EventOverlapState State;

        public StatefulTriggerEvent(Entity entityA, Entity entityB, int bodyIndexA, int bodyIndexB)
        {
            EntityA = entityA;
            EntityB = entityB;
            BodyIndexA = bodyIndexA;
            BodyIndexB = bodyIndexB;
            State = EventOverlapState.Enter;
        }

        /// <summary>
        /// EntityA for EntityB, otherwise EntityB.
        /// </summary>
        public Entity GetOtherEntity(Entity entity) => entity == EntityB ? EntityA : EntityB;

        public int CompareTo(StatefulTriggerEvent other)
        {
            int comparison = EntityA.CompareTo(other.EntityA);
            if (comparison != 0) return comparison;
            comparison = EntityB.CompareTo(other.EntityB);
            if (comparison != 0) return comparison;
            comparison = BodyIndexA.CompareTo(other.BodyIndexA);
            if (comparison != 0) return comparison;
            return BodyIndexB.CompareTo(other.BodyIndexB);
        }

        public bool Equals(StatefulTriggerEvent other) => CompareTo(other) == 0;
        public override bool Equals(object obj) => obj is StatefulTriggerEvent other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(EntityA, EntityB, BodyIndexA, BodyIndexB);
    }

    /// <summary>
    /// An entity with this tag keeps its StatefulTriggerEvent buffer untouched by the conversion.
    /// </summary>
    public struct ExcludeFromTriggerEventConversion : IComponentData
    {
    }
}
