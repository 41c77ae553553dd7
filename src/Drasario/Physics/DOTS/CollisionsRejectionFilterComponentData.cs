/*
 * ECS component holding two uint filter values, the current one and the next one, plus a flag
 * named KeepCurrentCollisionFilter.
 */
using Unity.Entities;

namespace Drasario.Physics.DOTS
{
    public struct CollisionsRejectionFilterComponentData : IComponentData
    {
        public uint CollisionFilterToReject;
        public uint CollisionFilterToRejectNext;
        public bool KeepCurrentCollisionFilter;
    }
}
