/*
 * Component that ties an entity to ParentEntity with a placement offset and a rotation offset;
 * DEFAULT gives a null parent, zero offset and identity rotation.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Physics.Dynamics
{
    public struct CarryColliderComponentData : IComponentData
    {
        public Entity ParentEntity;
        public float3 PlacementOffset;
        public quaternion RotationOffset;
        public static readonly CarryColliderComponentData DEFAULT = new CarryColliderComponentData
        {
            ParentEntity = Entity.Null,
            PlacementOffset = float3.zero,
            RotationOffset = quaternion.identity
        };
    }
}
