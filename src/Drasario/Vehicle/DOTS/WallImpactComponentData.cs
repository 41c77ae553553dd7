/*
 * ECS component holding a single float Value for an entity.
 */
using Unity.Entities;

namespace Drasario.Vehicle.DOTS
{
    public struct WallImpactComponentData : IComponentData
    {
        public float Value;
    }
}
