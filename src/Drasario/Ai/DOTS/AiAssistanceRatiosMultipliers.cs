using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Single Entity component used to shared AI Assistance ratios multipliers for all the AI.
    /// </summary>
    public struct AiAssistanceRatiosMultipliers : IComponentData
    {
        /// <summary>
        /// Ratio modifier for AI throttle assistance
        /// </summary>
        public float throttleAssistanceRatioMultiplier;
        /// <summary>
        /// Ratio modifier for AI braking assistance
        /// </summary>
        public float brakingAssistanceRatioMultiplier;
        /// <summary>
        /// Ratio modifier for AI steering assistance
        /// </summary>
        public float steeringAssistanceRatioMultiplier;
        /// <summary>
        /// Coefficient applied to the AI path lateral deviation assistance
        /// </summary>
        public float PathLateralDeviationAssistCoef;
        /// <summary>
        /// Coefficient applied to the max change speed of the AI path lateral deviation assistance
        /// </summary>
        public float MaxPathLateralDeviationAssistChangeSpeedCoef;
    }
}
