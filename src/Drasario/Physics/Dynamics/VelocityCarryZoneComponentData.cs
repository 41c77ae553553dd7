using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.Authoring;

namespace Drasario.Physics.Dynamics
{
    /// <summary>
    /// ECS component for a velocity carry zone: three option flags, plus extra linear and angular
    /// velocities stored as float3.
    /// </summary>
    public struct VelocityCarryZoneComponentData : IComponentData
    {
        public bool ApplyIfOnlyTouchingGround;
        public bool AreCarrierVelocitiesUsed;
        public bool AreVelocitiesGivenLocally;

        public float3 ExtraLinearVelocity;
        public float3 ExtraAngularVelocity;
    }
}
