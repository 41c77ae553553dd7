/*
 * Steering target state: distance, current and previous target lateral deviation, angle, sign
 * coefficient and world position.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Ai.DOTS
{
    public struct SteeringTargetData : IComponentData, IQueryTypeParameter
    {
        public float distance;
        public float targetLateralDeviation;
        public float previousTargetLateralDeviation;
        public float angle;
        public float steeringSignCoefficient; // Between -1 and 1
        public float3 position;
    }
}
