/*
 * ECS component holding one int field, CalculateDetails, with no behavior.
 */
using Unity.Entities;

namespace Drasario.Physics.DOTS
{
    public struct CollisionEventBuffer : IComponentData
    {
        public int CalculateDetails;
    }
}
