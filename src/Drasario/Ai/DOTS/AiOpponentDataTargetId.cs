/*
 * A per-entity component that holds the AiBehaviourId of the target an opponent-data entity
 * describes. Equality and the hash depend only on that id.
 */
using System;
using Unity.Burst;
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct AiOpponentDataTargetId : IComponentData, IQueryTypeParameter, IEquatable<AiOpponentDataTargetId>
    {
        public AiBehaviourId value;
        
        public bool Equals(AiOpponentDataTargetId other)
        {
            return value.Equals(other.value);
        }

        public override int GetHashCode()
        {
            return -1584136870 + value.GetHashCode();
        }
    }
}
