/*
 * Baking-only ECS component that stores one Entity reference; BakingType keeps it out of the
 * runtime world.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.Authoring.Conversion;
using UnityEngine;

using static Unity.Physics.Math;
using Entity = Unity.Entities.Entity;

namespace Unity.Physics.Authoring
{
    [BakingType]
    public struct JointEntityBaking : IComponentData
    {
        public Entity Entity;
    }
}
