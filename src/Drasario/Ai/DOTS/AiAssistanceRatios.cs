/*
 * Holds throttle, braking and steering assistance ratios as ECS component data that can also be
 * used directly as a query type parameter.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct AiAssistanceRatios : IComponentData, IQueryTypeParameter
    {
        public float throttleAssistanceRatio;
        public float brakingAssistanceRatio;
        public float steeringAssistanceRatio;

        /// <summary>
        /// Sets all three ratios at once; AssistancesHelper fills the fields through an object
        /// initializer instead.
        /// </summary>
        public AiAssistanceRatios(float throttleAssistanceRatio, float brakingAssistanceRatio, float steeringAssistanceRatio)
        {
            this.throttleAssistanceRatio = throttleAssistanceRatio;
            this.brakingAssistanceRatio = brakingAssistanceRatio;
            this.steeringAssistanceRatio = steeringAssistanceRatio;
        }
    }
}
