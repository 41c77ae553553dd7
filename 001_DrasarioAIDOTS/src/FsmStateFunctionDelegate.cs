using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// The state function that AiFsmSystem calls once per step for the current state of an FSM:
    /// it gets the FSM record and the entity's path data, and writes the lateral deviation target
    /// and its change speed.
    /// </summary>
    public delegate void FsmStateFunctionDelegate(
        ref AiFsmState aiFsmState,
        ref float pathLateralDeviationTarget,
        ref float maxPathLateralDeviationChangeSpeedCoef,
        in AiBehaviourId aiBehaviourId,
        in float pathLateralDeviation,
        in AiInputsPriority aiInputsPriority,
        in float trackCurvatureRadius,
        in AiBound aiBound,
        in AiBehaviourHeatmapEntities aiBehaviourHeatmapEntities,
        in LateralDeviationComputationStrategy lateralDeviationComputionStrategy,
        float deltaTime,
        ComponentLookup<AiElapsedTimeSinceStartup> aiElapsedTimeSinceStartupRO,
        BufferLookup<HeatmapElementRegistered> heatmapElementRegisteredFromEntityRW,
        PathAssistancesRatios? assistRatiosMultipliers);

    /// <summary>
    /// The path assistance of an assisted or modifiable FSM: the player's assistance ratio and the
    /// multipliers of the lateral deviation and of its change speed.
    /// </summary>
    public readonly struct PathAssistancesRatios
    {
        public readonly float PathAssistanceRatioInput;
        public readonly float PathLateralDeviationAssistCoef;
        public readonly float MaxPathLateralDeviationAssistChangeSpeedCoef;

        public PathAssistancesRatios(float pathAssistanceRatioInput, float pathLateralDeviationAssistCoef, float maxPathLateralDeviationAssistChangeSpeedCoef)
        {
            PathAssistanceRatioInput = pathAssistanceRatioInput;
            PathLateralDeviationAssistCoef = pathLateralDeviationAssistCoef;
            MaxPathLateralDeviationAssistChangeSpeedCoef = maxPathLateralDeviationAssistChangeSpeedCoef;
        }
    }
}
