/*
 * Inputs and entity links for opponent data. A compute bundle holds the owner's world transform,
 * velocity, acceleration and lateral deviation, and the target's world position, velocity,
 * acceleration and deviation. Two components each name one entity, the owner and the target.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Ai.DOTS
{
    public struct AiOpponentDataComputeParameters
    {
        public float4x4 ownerLocalToWorld;
        public float3 worldOwnerVelocity;
        public float3 worldOwnerAcceleration;
        public float ownerLateralDeviation;

        public float3 worldTargetPosition;
        public float3 worldTargetVelocity;
        public float3 worldTargetAcceleration;
        public float targetLateralDeviation;
    }

    public struct AiOpponentDataOwnerEntity : IComponentData, IQueryTypeParameter
    {
        public Entity value;
    }

    public struct AiOpponentDataTargetEntity : IComponentData, IQueryTypeParameter
    {
        public Entity value;
    }
}
