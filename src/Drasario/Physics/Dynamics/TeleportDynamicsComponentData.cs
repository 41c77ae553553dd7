using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Physics.Dynamics
{
    /// <summary>
    /// ECS component holding the target position, rotation, linear velocity and angular velocity
    /// for a teleport.
    /// </summary>
    public struct TeleportDynamicsComponentData : IComponentData
    {
        public float3 TargetPosition;
        public quaternion TargetRotation;
        public float3 TargetVelocity;
        public float3 TargetAngularVelocity;
    }
}
