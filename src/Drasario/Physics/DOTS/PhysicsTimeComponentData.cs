/*
 * ECS component carrying a single float, TimeAhead, with no logic.
 */
using Unity.Entities;
using UnityEngine;

namespace Drasario.Physics.DOTS
{
    public struct PhysicsTimeComponentData : IComponentData
    {
        public float TimeAhead;
    }
}
