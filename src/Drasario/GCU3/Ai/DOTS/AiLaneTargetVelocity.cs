/*
 * Stores one float per entity: the speed an AI vehicle should target in its lane.
 */
using Unity.Entities;

namespace Drasario.GCU3.Ai.DOTS
{
    public struct AiLaneTargetVelocity : IComponentData
    {
        public float value;

        public AiLaneTargetVelocity(float laneTargetSpeed)
        {
            value = laneTargetSpeed;
        }
    }
}
