using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Physics.Dynamics
{
    /// <summary>
    /// ECS component storing a single Entity reference named ParentEntity.
    /// </summary>
    public struct TeleportDynamicsParentComponentData : IComponentData
    {
        public Entity ParentEntity;
    }
}
