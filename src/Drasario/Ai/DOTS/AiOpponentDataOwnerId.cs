/*
 * A shared component that keys an opponent-data entity by its owner's AiBehaviourId, so entities
 * with the same owner share chunks. NULL wraps AiBehaviourId.NULL.
 */
using System;
using Unity.Burst;
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct AiOpponentDataOwnerId : ISharedComponentData, IQueryTypeParameter, IEquatable<AiOpponentDataOwnerId>
    {
        public static readonly AiOpponentDataOwnerId NULL = new AiOpponentDataOwnerId { value = AiBehaviourId.NULL };

        public AiBehaviourId value;
        
        public bool Equals(AiOpponentDataOwnerId other)
        {
            return value.Equals(other.value);
        }

        public override int GetHashCode()
        {
            return -1584136870 + value.GetHashCode();
        }
    }
}
