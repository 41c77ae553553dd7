using Unity.Burst;
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// One step of an FSM as AiFsmSystem runs it, over the functions that the factory builder put in
    /// the entity's buffer (one entry per state: enter, exit, update, utility score): the entity's data
    /// goes on the FSM record that the state functions read; while the FSM runs, a state change exits
    /// the previous state and enters the current one, the current state updates, and every state scores
    /// itself, the best becoming the target that the next step's ChangeFsmState applies.
    /// </summary>
    public readonly struct AiFsmStep
    {
        private readonly DynamicBuffer<AiFsmFunctions> _functions;
        private readonly AiFsmStateId _previousStateId;
        private readonly Entity _aiManagementEntity;

        public AiFsmStep(DynamicBuffer<AiFsmFunctions> functions, AiFsmStateId previousStateId, Entity aiManagementEntity)
        {
            _functions = functions;
            _previousStateId = previousStateId;
            _aiManagementEntity = aiManagementEntity;
        }

        public unsafe void Invoke(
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
            PathAssistancesRatios? assistRatiosMultipliers)
        {
            if (aiFsmState.CurrentStatus != AiFsmStatus.Running) return;

            aiFsmState.DeltaTime = deltaTime;
            aiFsmState.RaceElapsedTime = aiElapsedTimeSinceStartupRO[_aiManagementEntity].Value;
            aiFsmState.PathLateralDeviationTarget.value = pathLateralDeviationTarget;
            aiFsmState.MaxPathLateralDeviationChangeSpeedCoef.value = maxPathLateralDeviationChangeSpeedCoef;
            aiFsmState.PathLateralDeviation.value = pathLateralDeviation;
            aiFsmState.AiInputsPriority = aiInputsPriority;
            aiFsmState.TrackCurvatureRadius.targetCurvatureRadius = trackCurvatureRadius;
            aiFsmState.AiBound = aiBound;
            aiFsmState.LateralDeviationStrategyContainer.value = lateralDeviationComputionStrategy;

            fixed (AiFsmState* state = &aiFsmState)
            {
                if (_previousStateId != aiFsmState.CurrentStateId)
                {
                    Run(state, _previousStateId, f => f.ExitFunction);
                    Run(state, aiFsmState.CurrentStateId, f => f.EnterFunction);
                }
                Run(state, aiFsmState.CurrentStateId, f => f.UpdateFunction);
                Run(state, default, f => f.UtilityFunction, true);
            }

            pathLateralDeviationTarget = aiFsmState.PathLateralDeviationTarget.value;
            maxPathLateralDeviationChangeSpeedCoef = aiFsmState.MaxPathLateralDeviationChangeSpeedCoef.value;
        }

        /// <summary>The function that each entry of the state (or of every state) holds, where it is set.</summary>
        private unsafe void Run(AiFsmState* state, AiFsmStateId stateId, System.Func<AiFsmFunctions, FunctionPointer<FsmStateDelegate>> function, bool everyState = false)
        {
            for (int i = 0; i < _functions.Length; i++)
            {
                FunctionPointer<FsmStateDelegate> pointer = function(_functions[i]);
                if ((everyState || _functions[i].StateId == stateId) && pointer.IsCreated) pointer.Invoke(state);
            }
        }
    }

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
