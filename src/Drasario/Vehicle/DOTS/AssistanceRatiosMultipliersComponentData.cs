/*
 * ECS component holding three multipliers, one each for the throttle, braking and steering
 * assistance ratios; the constructor stores the values as given, with no clamping or validation.
 */
using Unity.Entities;

namespace Drasario.Vehicle.DOTS
{
    public struct AssistanceRatiosMultipliersComponentData : IComponentData
    {
        public float throttleAssistanceRatioMultiplier;
        public float brakingAssistanceRatioMultiplier;
        public float steeringAssistanceRatioMultiplier;

        public AssistanceRatiosMultipliersComponentData(float throttleAssistanceRatioMultiplier, float brakingAssistanceRatioMultiplier, float steeringAssistanceRatioMultiplier)
        {
            this.throttleAssistanceRatioMultiplier = throttleAssistanceRatioMultiplier;
            this.brakingAssistanceRatioMultiplier = brakingAssistanceRatioMultiplier;
            this.steeringAssistanceRatioMultiplier = steeringAssistanceRatioMultiplier;
        }
    }
}
