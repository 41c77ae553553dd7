/*
 * Attaches the three assistance components to an entity through a command buffer, so they exist
 * only after the buffer is played back.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public static class AssistancesHelper
    {
        /// <summary>
        /// Add all ai assistances components to an entity
        /// </summary>
        public static void AddAssistancesComponentsToEntity(
            EntityCommandBuffer entityCommandBuffer,
            Entity entity,
            float throttleRatio = 0.0f,
            float brakingRatio = 0.1f,
            float steeringRatio = 0.1f)
        {
            // By default there is no throttle assistance and braking and steering get 0.1; callers
            // can override each ratio through its argument.
            entityCommandBuffer.AddComponent<AiAssistanceRatios>(
                entity,
                new AiAssistanceRatios
                {
                    throttleAssistanceRatio = throttleRatio,
                    brakingAssistanceRatio = brakingRatio,
                    steeringAssistanceRatio = steeringRatio
                }
            );

            // The multipliers and the assisted inputs start zeroed as default values.
            entityCommandBuffer.AddComponent<AiAssistanceRatiosMultipliers>(
                entity,
                default(AiAssistanceRatiosMultipliers)
            );

            entityCommandBuffer.AddComponent<AiAssistedPlayerInputs>(
                entity,
                default(AiAssistedPlayerInputs)
            );
        }
    }
}
