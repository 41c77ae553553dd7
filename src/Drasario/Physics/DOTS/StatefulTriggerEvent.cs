using System;
using Unity.Entities;
using Unity.Physics;

namespace Drasario.Physics.DOTS
{
    /// <summary>
    /// One trigger overlap of a frame, kept in each body's buffer with its state (Enter, Stay or
    /// Exit) as worked out by TriggerEventConversionSystem. Ordering and equality use the body
    /// indices, so the same pair on two frames compares equal.
    /// </summary>
    public struct StatefulTriggerEvent : IBufferElementData, IComparable<StatefulTriggerEvent>, IEquatable<StatefulTriggerEvent>
    {
        internal BodyIndexPair BodyIndices;
        internal Unity.Physics.EntityPair Entities;
        public EventOverlapState State;

        public StatefulTriggerEvent(Entity entityA, Entity entityB, int bodyIndexA, int bodyIndexB)
        {
            Entities = new Unity.Physics.EntityPair { EntityA = entityA, EntityB = entityB };
            BodyIndices = new BodyIndexPair { BodyIndexA = bodyIndexA, BodyIndexB = bodyIndexB };
            State = EventOverlapState.Enter;
        }

        public Entity EntityA => Entities.EntityA;
        public Entity EntityB => Entities.EntityB;
        public int BodyIndexA => BodyIndices.BodyIndexA;
        public int BodyIndexB => BodyIndices.BodyIndexB;

        public Entity GetOtherEntity(Entity entity) => entity == EntityB ? EntityA : EntityB;

        public int CompareTo(StatefulTriggerEvent other)
        {
            int comparison = BodyIndexA.CompareTo(other.BodyIndexA);
            return comparison != 0 ? comparison : BodyIndexB.CompareTo(other.BodyIndexB);
        }

        public bool Equals(StatefulTriggerEvent other) => BodyIndexA == other.BodyIndexA && BodyIndexB == other.BodyIndexB;
    }
    /// <summary>
    /// An entity with this tag keeps its StatefulTriggerEvent buffer untouched by the conversion.
    /// </summary>
    public struct ExcludeFromTriggerEventConversion : IComponentData
    {
    }
}
