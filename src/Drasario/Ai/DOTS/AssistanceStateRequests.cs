#region DEPENDENCIES

using System.Runtime.CompilerServices;
using AOT;
using Unity.Burst;
using Unity.Mathematics;

#endregion

namespace Drasario.Ai.DOTS
{
    #region STRUCTS

    // The AI implemented in this architecture is a "Utility AI agent" really similar to what is documented here:
    // https://www.gdcvault.com/play/1021848/Utility-Theory-for-Game-Agents
    // https://www.gdcvault.com/play/1012410/Improving-AI-Decision-Modelling-Through
    // https://www.gdcvault.com/play/1025278/Building-a-Better-Centaur-AI-at

    #endregion

    #region BURST_FUNCTIONS

    [BurstCompile]
    public static class AssistanceStateRequests
    {
        #region Burst Functions

        //* These functions are needed to mark the functions pointers as burst compatible. All other functions called within these 
        //* need to be marked as burst compatible as well for this to work at runtime.

        //* For setting the AssistanceState of FSM as target, if all conditions are met (and it is not superceded by any other FSM behaviour)
        [BurstCompile]
        [MonoPInvokeCallbackAttribute(typeof(FsmStateDelegate))]
        public static unsafe void ComputeAssistanceUtilityScore(AiFsmState* aiFsmState)
        {
            // Bids for the assistance state only when it is already active or reachable, and only
            // while player inputs have priority.
            ref AssistanceStateSettingsBlob assistanceStateSettingsBlob = ref aiFsmState->AssistanceBlobAssetReference.Value;
            AiFsmStateId assistanceAiFsmStateId = assistanceStateSettingsBlob.commonStateSettingsData.aiFsmStateId;

            if (aiFsmState->CurrentStateId == assistanceAiFsmStateId
               || aiFsmState->TransitionsBlobAssetReference.Value.CanTransitionTo(aiFsmState->CurrentStateId, assistanceAiFsmStateId))
            {
                if (!aiFsmState->AiInputsPriority.areAiInputsPrioritary)
                {
                    float assistanceActiveStateUtilityBonus = assistanceStateSettingsBlob.commonStateSettingsData.activeStateUtilityBonus;
                    // Scores are compared against whatever the other states have already bid, so
                    // the assistance state wins only with a strictly higher bonus. On a tie, the
                    // earlier state keeps the target.
                    if (aiFsmState->TargetUtilityScore < assistanceActiveStateUtilityBonus)
                    {
                        aiFsmState->TargetUtilityScore = assistanceActiveStateUtilityBonus;
                        aiFsmState->TargetStateId = assistanceAiFsmStateId;
                    }
                }
            }
        }

        [BurstCompile]
        [MonoPInvokeCallbackAttribute(typeof(FsmStateDelegate))]
        public static unsafe void UpdateAssistanceState(AiFsmState* aiFsmState)
        {
            ref AssistanceStateSettingsBlob assistanceStateSettingsBlob = ref aiFsmState->AssistanceBlobAssetReference.Value;
            float assistedThrottle = assistanceStateSettingsBlob.ThrottleAssistanceRatioMultiplier;
            float assistedBraking = assistanceStateSettingsBlob.BrakingAssistanceRatioMultiplier;
            float assistedSteering = assistanceStateSettingsBlob.SteeringAssistanceRatioMultiplier;

            // Steering help keeps its base value on tight curves; only radii above
            // ValueForMinMultiplier rescale it.
            float computedSteeringMultiplier = assistedSteering;

            //* Throttle assistance only applies while the throttle pedal is pressed and the brake pedal is not
            if (aiFsmState->AiAssistedPlayerInputs.braking > 0)
            {
                assistedThrottle = 0.0f;
            }
            else if (aiFsmState->AiAssistedPlayerInputs.throttle == 0.0f)
            {
                assistedThrottle = 0.0f;
            }

            //* Change assisted values according to current track curvature radius
            float absCurvatureRadius = math.abs(aiFsmState->TrackCurvatureRadius.targetCurvatureRadius);
            if (absCurvatureRadius > assistanceStateSettingsBlob.CurvatureRadiusSteeringMultiplierRange.ValueForMinMultiplier)
            {
                // For example, with a radius range of 50 to 200, multipliers 1 to 0.5 and a base
                // of 0.8, a radius of 125 gives 0.75 and 0.6, and a radius of 300 clamps to 0.5
                // and gives 0.4.
                computedSteeringMultiplier = assistanceStateSettingsBlob.CurvatureRadiusSteeringMultiplierRange.ClampedIntervalLerp(absCurvatureRadius) * assistedSteering;
            }

            // While assisting, the car targets the centre of the path rather than a racing line
            // offset.
            aiFsmState->LateralDeviationStrategyContainer.value = LateralDeviationComputationStrategy.FollowPathCenter;
            aiFsmState->AssistanceRatioMultipliers.throttleAssistanceRatioMultiplier = assistedThrottle;
            aiFsmState->AssistanceRatioMultipliers.brakingAssistanceRatioMultiplier = assistedBraking;
            aiFsmState->AssistanceRatioMultipliers.steeringAssistanceRatioMultiplier = computedSteeringMultiplier;
        }

        /// <summary>
        /// Burst compiles these once; the returned pointers are what AddStateToFSM stores.
        /// </summary>
        public static unsafe FunctionPointer<FsmStateDelegate> CompileAssistanceUtilityScoreFunctionPointer()
        {
            return BurstCompiler.CompileFunctionPointer<FsmStateDelegate>(ComputeAssistanceUtilityScore);
        }

        public static unsafe FunctionPointer<FsmStateDelegate> CompileUpdateAssistanceFunctionPointer()
        {
            return BurstCompiler.CompileFunctionPointer<FsmStateDelegate>(UpdateAssistanceState);
        }

        #endregion
    }

    #endregion
}
