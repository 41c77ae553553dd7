/*
 * Motion snapshot for an AI entity: longitudinal speed and acceleration, 3D linear and angular
 * velocity and acceleration, slip angle, speed scale and limit, and mass stored as its inverse.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Ai.DOTS
{
    public struct AiMotion : IComponentData, IQueryTypeParameter
    {
        public float longitudinalVelocity;
        public float longitudinalAcceleration;
        public float3 linearVelocity;
        public float3 angularVelocity;
        public float3 linearAcceleration;
        public float3 angularAcceleration;
        public float slipAngle;
        public float maxVelocityScale;
        public float maxHorizontalSpeed;
        public float invMass;
    }
}
