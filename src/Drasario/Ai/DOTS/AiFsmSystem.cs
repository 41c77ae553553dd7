/*
 * Advances every active AI behaviour's state machine once per update, in a Burst-compiled job
 * scheduled over all behaviour entities. The start, stop, pause and resume requests live in
 * buffers on a single management entity, which OnUpdate finds before scheduling the job. For each
 * behaviour, the job first applies and consumes the requests that match its id. It then commits
 * any pending target state, runs the step functions from its AiFsmFunctions buffer, and writes the
 * resulting strategy and multipliers back only while the behaviour is running. The lookups are
 * created once in OnCreate and must be refreshed on each update before the job uses them.
 */
using System.Runtime.CompilerServices;
using Drasario.DOTS;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    [UpdateInGroup(typeof(AiStrategicLayerSystemGroup))]
    [BurstCompile]
    public partial struct AiFsmSystem : ISystem
    {
        // Note: the field is not readonly because it's initialized in the OnCreate() method.
        private EntityQuery _aiBehavioursQuery;

        /// <summary>
        /// Lookups cached in OnCreate and refreshed at the start of every OnUpdate, so the job sees
        /// the current chunks; the four request buffers are writable because the job removes the
        /// requests it consumes.
        /// </summary>
        private ComponentLookup<AiElapsedTimeSinceStartup> _aiElapsedTimeSinceStartupFromEntityRO;
        private BufferLookup<AiBehaviourToStart>           _aiBehaviourToStartFromEntityRW;
        private BufferLookup<AiBehaviourToStop>            _aiBehaviourToStopFromEntityRW;
        private BufferLookup<AiBehaviourToPause>           _aiBehaviourToPauseFromEntityRW;
        private BufferLookup<AiBehaviourToResume>          _aiBehaviourToResumeFromEntityRW;

        /// <summary>
        /// Writable lookup passed through to the FSM step for heatmap registration.
        /// </summary>
        private BufferLookup<HeatmapElementRegistered> _heatmapElementRegisteredFromEntityRW;

        /// <summary>
        /// Part of the FSM, represented by a single AI behaviour entity, to control an AI subsystem.
        /// </summary>
        private readonly partial struct AiFsmSystemAspect : IAspect
        {
            /// <summary>
            /// Never read, but as a required aspect field it limits the aspect to entities carrying
            /// ActivateTag.
            /// </summary>
            private readonly RefRO<ActivateTag> _activateTagRefRO;

            public readonly Entity Entity;

            /// <summary>
            /// Read-write reference to the behaviour's status, current/target state ids and the
            /// values exchanged with the step functions.
            /// </summary>
            private readonly RefRW<AiFsmState> _aiFsmStateRefRW;

            // Optional components
            [Optional]
            private readonly RefRO<AiAssistedPlayerInputs> _aiAssistedPlayerInputsRefRO;
            /// <summary>
            /// Optional, so the aspect also matches entities without this component; the RefRW is
            /// then invalid and IsValid must be checked before access.
            /// </summary>
            [Optional]
            private readonly RefRW<AiAssistanceRatiosMultipliers> _aiAssistanceRatiosMultipliersRefRW;

            /// <summary>
            /// Returned by reference, so Execute and the management helpers modify the component in
            /// place rather than a copy.
            /// </summary>
            public ref AiFsmState AiFsmStateRW => ref _aiFsmStateRefRW.ValueRW;
            /// <summary>
            /// Exposed as the raw reference so the caller can test IsValid for this optional
            /// component.
            /// </summary>
            public RefRO<AiAssistedPlayerInputs> AiAssistedPlayerInputsRefRO => _aiAssistedPlayerInputsRefRO;
            public RefRW<AiAssistanceRatiosMultipliers> AiAssistanceRatiosMultipliersRefRW => _aiAssistanceRatiosMultipliersRefRW;
        }

        /// <summary>
        /// Job executed for all FSMs independently for each FSM.
        /// </summary>
        [BurstCompile]
        private partial struct UpdateFsmJob : IJobEntity
        {
            /// <summary>
            /// Step duration in seconds, computed in OnUpdate as the control period multiplied by
            /// the fixed delta time.
            /// </summary>
            public float DeltaTime;

            /// <summary>
            /// The single entity whose buffers hold the start, stop, pause and resume requests
            /// shared by all behaviours.
            /// </summary>
            [ReadOnly] public Entity AiManagementEntity;

            /// <summary>
            /// Every behaviour entity indexes the same buffers on the management entity, not its
            /// own; the job is scheduled single-threaded, so entities run one after another and a
            /// request removed by one is gone for the next.
            /// </summary>
            [NativeDisableParallelForRestriction]
            public BufferLookup<AiBehaviourToStart> AiBehaviourToStartFromEntityRW;
            [NativeDisableParallelForRestriction]
            public BufferLookup<AiBehaviourToStop> AiBehaviourToStopFromEntityRW;
            [NativeDisableParallelForRestriction]
            public BufferLookup<AiBehaviourToPause> AiBehaviourToPauseFromEntityRW;
            [NativeDisableParallelForRestriction]
            public BufferLookup<AiBehaviourToResume> AiBehaviourToResumeFromEntityRW;

            /// <summary>
            /// Read-only lookup that is forwarded unchanged to the FSM step.
            /// </summary>
            [ReadOnly]
            public ComponentLookup<AiElapsedTimeSinceStartup> AiElapsedTimeSinceStartupFromEntityRO;

            /// <summary>
            /// Forwarded to the FSM step so state functions can write heatmap registrations on
            /// other entities.
            /// </summary>
            [NativeDisableParallelForRestriction]
            public BufferLookup<HeatmapElementRegistered> HeatmapElementRegisteredFromEntityRW;

            /// <summary>
            /// Parameters mirror the query built in OnCreate; the ref parameters are outputs that
            /// are written back to the entity's components.
            /// </summary>
            private void Execute(
                ref PathLateralDeviationTarget                  pathLateralDeviationTarget,
                ref MaxPathLateralDeviationChangeSpeedCoef      maxPathLateralDeviationChangeSpeedCoef,
                ref LateralDeviationComputionStrategyContainer  lateralDeviationComputionStrategyContainer,
                in AiBehaviourIdContainer                       aiBehaviourIdContainer,
                in PathLateralDeviation                         pathLateralDeviation,
                in AiInputsPriority                             aiInputsPriority,
                in TrackCurvatureRadius                         trackCurvatureRadius,
                in AiBound                                      aiBound,
                in DynamicBuffer<AiFsmFunctions>                aiFsmFunctions,
                in AiBehaviourHeatmapEntities                   aiBehaviourHeatmapEntities,
                AiFsmSystemAspect                               aiFsmSystemAspect)
            {
                // State
                ref var aiFsmStateRef = ref aiFsmSystemAspect.AiFsmStateRW;

                // Get the buffer of AI behaviours to stop from the AI management entity
                var aiBehavioursToStop = AiBehaviourToStopFromEntityRW[AiManagementEntity];

                // Get the buffer of AI behaviours to start from the AI management entity
                var aiBehavioursToStart = AiBehaviourToStartFromEntityRW[AiManagementEntity];

                // Apply and remove any request to stop or to start the current AI behaviour.
                BeginAiFsmManagement(ref aiFsmStateRef, ref aiBehavioursToStop, ref aiBehavioursToStart, in aiBehaviourIdContainer);

                // Get the buffer of AI behaviours to pause from the AI management entity
                var aiBehavioursToPause = AiBehaviourToPauseFromEntityRW[AiManagementEntity];

                // Get the buffer of AI behaviours to resume from the AI management entity
                var aiBehavioursToResume = AiBehaviourToResumeFromEntityRW[AiManagementEntity];

                // Apply and remove any request to pause or to resume the current AI behaviour.
                EndAiFsmManagement(ref aiFsmStateRef, ref aiBehavioursToPause, ref aiBehavioursToResume, in aiBehaviourIdContainer);

                // Within a FSM child, change its state if possible (as long as the NONE state isn't involved)
                var previousStateId = aiFsmStateRef.CurrentStateId;
                // Commits the target chosen on an earlier update, or the start state set just
                // above; previousStateId keeps the id from before this commit so the step can tell
                // a state change happened.
                ChangeFsmState(ref aiFsmStateRef);

                // Execute
                var aiAssistedPlayerInputsRefRO = aiFsmSystemAspect.AiAssistedPlayerInputsRefRO;
                // Both optional components fall back to default when absent, which keeps the
                // values stored on the state well defined.
                var aiAssistanceRatiosMultipliersRefRW = aiFsmSystemAspect.AiAssistanceRatiosMultipliersRefRW;

                AiAssistedPlayerInputs aiAssistedPlayerInputs;
                bool assisted = aiAssistedPlayerInputsRefRO.IsValid;
                aiAssistedPlayerInputs = assisted ? aiAssistedPlayerInputsRefRO.ValueRO : default;

                AiAssistanceRatiosMultipliers multipliers;
                bool modifiable = aiAssistanceRatiosMultipliersRefRW.IsValid;
                multipliers = modifiable ? aiAssistanceRatiosMultipliersRefRW.ValueRO : default;

                // The step runs the functions of the buffer's states (its entries, one per state); the
                // assistance state reads the player's inputs and sets the multipliers and the strategy.
                aiFsmStateRef.AiAssistedPlayerInputs = aiAssistedPlayerInputs;
                // The step can change these fields; they are copied back to the components only if
                // the behaviour is still running afterwards.
                aiFsmStateRef.AssistanceRatioMultipliers = multipliers;
                // The ratios are null only when neither optional component exists; with just one
                // present, the other side takes a neutral value. For example, multipliers without
                // player inputs give a default input with the two stored coefficients, and inputs
                // without multipliers give the player's ratio with both coefficients at 1.
                new AiFsmStep(aiFsmFunctions, previousStateId, AiManagementEntity).Invoke(
                        ref aiFsmStateRef,
                        ref pathLateralDeviationTarget.Value,
                        ref maxPathLateralDeviationChangeSpeedCoef.Value,
                        in aiBehaviourIdContainer.id,
                        in pathLateralDeviation.Value,
                        in aiInputsPriority,
                        in trackCurvatureRadius.Value,
                        in aiBound,
                        in aiBehaviourHeatmapEntities,
                        in lateralDeviationComputionStrategyContainer.Value,
                        deltaTime: DeltaTime,
                        aiElapsedTimeSinceStartupRO: AiElapsedTimeSinceStartupFromEntityRO,
                        heatmapElementRegisteredFromEntityRW: HeatmapElementRegisteredFromEntityRW,
                        assistRatiosMultipliers: (assisted || modifiable) ? new PathAssistancesRatios(
                                assisted ? aiAssistedPlayerInputs.Value.PathAssistanceRatioInput : default,
                                modifiable ? multipliers.PathLateralDeviationAssistCoef : 1f,
                                modifiable ? multipliers.MaxPathLateralDeviationAssistChangeSpeedCoef : 1f
                            ) : (PathAssistancesRatios?)null);
                // A paused, stopped or not-running behaviour keeps its previous strategy and
                // multipliers, even if the step modified the copies on the state.
                if (aiFsmStateRef.CurrentStatus == AiFsmStatus.Running)
                {
                    // Writes into the ref parameter, so the job stores the new strategy on the
                    // entity's component.
                    lateralDeviationComputionStrategyContainer = aiFsmStateRef.LateralDeviationStrategyContainer;
                    // Skipped when the entity has no multipliers component, since writing through
                    // an invalid RefRW is not allowed.
                    if (modifiable) aiAssistanceRatiosMultipliersRefRW.ValueRW = aiFsmStateRef.AssistanceRatioMultipliers;
                }
            }

            /// <summary>
            /// Begins the AI FSM management, i.e. checks the stop/restart/start AI behaviour.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static void BeginAiFsmManagement(
                ref AiFsmState                          aiFsmState,
                ref DynamicBuffer<AiBehaviourToStop>    aiBehavioursToStop,
                ref DynamicBuffer<AiBehaviourToStart>   aiBehavioursToStart,
                in AiBehaviourIdContainer               aiBehaviourIdContainer)
            {
                { // Look for any AI behaviour to stop and remove it
                    // Caching the length is valid because each loop breaks right after its single
                    // RemoveAt. Only the first matching request is consumed, so a duplicate with
                    // the same id stays for a later update or another entity with that id.
                    var aiBehavioursToStopCount = aiBehavioursToStop.Length;
                    for (var i = 0; i < aiBehavioursToStopCount; i++)
                    {
                        // AI behaviour to stop found
                        if (aiBehaviourIdContainer.id.Equals(aiBehavioursToStop[i].AiBehaviourId))
                        {
                            // Inform the AI state that it is waiting to stop
                            switch (aiFsmState.CurrentStatus)
                            {
                                // Only an active behaviour moves to WaitingToStop; in any other
                                // status the request is still consumed without effect.
                                case AiFsmStatus.Running:
                                case AiFsmStatus.Paused:
                                    aiFsmState.CurrentStatus = AiFsmStatus.WaitingToStop;
                                    break;
                            }

                            // The request is removed even when it had no effect, so it is never
                            // retried.
                            aiBehavioursToStop.RemoveAt(i);
                            break;
                        }
                    }
                }

                { // Look for any AI behaviour to start and remove it
                    // Stop requests are handled first, so a stop followed by a start on a running
                    // behaviour gives a restart: Running becomes WaitingToStop, then
                    // WaitingToRestart, then Running again in EndAiFsmManagement, with the state
                    // reset to the start state.
                    var aiBehavioursToStartCount = aiBehavioursToStart.Length;
                    for (var i = 0; i < aiBehavioursToStartCount; i++)
                    {
                        var aiBehaviourToStart = aiBehavioursToStart[i];

                        // AI Behaviour to restart
                        if (aiBehaviourIdContainer.id.Equals(aiBehaviourToStart.AiBehaviourId))
                        {
                            switch (aiFsmState.CurrentStatus)
                            {
                                // A start request on a behaviour that is already running is
                                // consumed without resetting it.
                                case AiFsmStatus.Running:
                                    break;

                                // Paused, NotRunning and the waiting statuses all land here; only
                                // WaitingToStop becomes WaitingToRestart.
                                default:
                                    // Inform the AI state that it is waiting to restart or start
                                    aiFsmState.CurrentStatus = aiFsmState.CurrentStatus == AiFsmStatus.WaitingToStop ?
                                            AiFsmStatus.WaitingToRestart : AiFsmStatus.WaitingToStart;

                                    // Change the AI start state
                                    var startAiStateId = aiBehaviourToStart.StartStateId;
                                    // NONE in the request keeps the StartStateId already stored,
                                    // so a request can restart without choosing a state.
                                    if (startAiStateId != AiFsmStateId.NONE)
                                    {
                                        aiFsmState.StartStateId = startAiStateId;
                                    }
                                    // Change the current AI state to start the state machine
                                    aiFsmState.CurrentStateId = AiFsmStateId.NONE;
                                    // With the current state at NONE and the target at the start
                                    // state, ChangeFsmState in the same Execute enters the start
                                    // state, unless StartStateId is itself NONE.
                                    aiFsmState.TargetStateId = aiFsmState.StartStateId;
                                    aiFsmState.TargetUtilityScore = 0f;
                                    break;
                            }

                            // Consumed whatever the status, including the Running case that
                            // changed nothing.
                            aiBehavioursToStart.RemoveAt(i);
                            break;
                        }
                    }
                }
            }

            /// <summary>
            /// Ends the AI FSM management, i.e., checks the pause/resume AI behaviour.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static void EndAiFsmManagement(
                ref AiFsmState                           aiFsmState,
                ref DynamicBuffer<AiBehaviourToPause>    aiBehavioursToPause,
                ref DynamicBuffer<AiBehaviourToResume>   aiBehavioursToResume,
                in AiBehaviourIdContainer                aiBehaviourIdContainer)
            {
                // The waiting statuses set by BeginAiFsmManagement are resolved here in the same
                // Execute, so they never persist between updates and the step only ever sees
                // Running, Paused or NotRunning.
                switch (aiFsmState.CurrentStatus) {
                    case AiFsmStatus.WaitingToRestart:
                    case AiFsmStatus.WaitingToStart:
                        aiFsmState.CurrentStatus = AiFsmStatus.Running;
                        break;

                    case AiFsmStatus.WaitingToStop:
                        aiFsmState.CurrentStatus = AiFsmStatus.NotRunning;
                        break;
                }

                // Runs after the promotion above, so a start and a pause for the same id on one
                // update end in Paused.
                var aiBehavioursToPauseCount = aiBehavioursToPause.Length;
                for (var i = 0; i < aiBehavioursToPauseCount; i++)
                {
                    // AI behaviour to pause found
                    if (aiBehaviourIdContainer.id.Equals(aiBehavioursToPause[i].AiBehaviourId))
                    {
                        switch (aiFsmState.CurrentStatus)
                        {
                            // Only a running behaviour can be paused; the request is consumed in
                            // every other status.
                            case AiFsmStatus.Running:
                                // Inform the AI behaviour that it is paused
                                aiFsmState.CurrentStatus = AiFsmStatus.Paused;
                                break;
                        }

                        aiBehavioursToPause.RemoveAt(i);
                        break;
                    }
                }

                // Handled after pausing, so a pause and a resume on the same update leave a
                // running behaviour Running.
                var aiBehavioursToResumeCount = aiBehavioursToResume.Length;
                for (var i = 0; i < aiBehavioursToResumeCount; i++)
                {
                    // AI behaviour to resume found
                    if (aiBehaviourIdContainer.id.Equals(aiBehavioursToResume[i].AiBehaviourId))
                    {
                        switch (aiFsmState.CurrentStatus)
                        {
                            // Only a paused behaviour resumes; a resume of a running or stopped
                            // behaviour is consumed without effect.
                            case AiFsmStatus.Paused:
                                // Inform the AI behaviour that it is now running
                                aiFsmState.CurrentStatus = AiFsmStatus.Running;
                                break;
                        }

                        aiBehavioursToResume.RemoveAt(i);
                        break;
                    }
                }
            }

            /// <summary>
            /// Changes the FSM state if possible.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static void ChangeFsmState(ref AiFsmState aiFsmState)
            {
                // A NONE target means nothing was requested, and an equal target needs no change.
                if (aiFsmState.TargetStateId != AiFsmStateId.NONE &&
                    aiFsmState.CurrentStateId != aiFsmState.TargetStateId)
                {
                    aiFsmState.CurrentStateId = aiFsmState.TargetStateId;
                }

                // The target and its score are cleared on every call, so a target must be set
                // again for each transition.
                aiFsmState.TargetStateId = AiFsmStateId.NONE;
                aiFsmState.TargetUtilityScore = 0f;
            }
        }

        /// <summary>
        /// Builds the behaviour query and the cached lookups once; OnUpdate relies on both.
        /// </summary>
        public void OnCreate(ref SystemState state)
        {
            {
                // Lists the same components that UpdateFsmJob.Execute and its aspect take, with
                // matching access modes, so the query selects exactly the entities the job can
                // process.
                _aiBehavioursQuery = state.GetEntityQuery(
                       ComponentType.ReadOnly<ActivateTag>(),
                       ComponentType.ReadWrite<AiFsmState>(),
                       ComponentType.ReadWrite<PathLateralDeviationTarget>(),
                       ComponentType.ReadWrite<MaxPathLateralDeviationChangeSpeedCoef>(),
                       ComponentType.ReadWrite<LateralDeviationComputionStrategyContainer>(),
                       ComponentType.ReadOnly<PathLateralDeviation>(),
                       ComponentType.ReadOnly<AiInputsPriority>(),
                       ComponentType.ReadOnly<TrackCurvatureRadius>(),
                       ComponentType.ReadOnly<AiBound>(),
                       ComponentType.ReadOnly<AiFsmFunctions>(),
                       ComponentType.ReadOnly<AiBehaviourHeatmapEntities>(),
                       ComponentType.ReadOnly<AiBehaviourIdContainer>());

                // Together with the two singleton requirements below, the system skips updates
                // until behaviours and both timing singletons exist.
                state.RequireForUpdate(_aiBehavioursQuery);
            }

            // OnUpdate reads both with GetSingleton, which requires exactly one instance of each.
            state.RequireForUpdate<AiFixedStepUpdatePeriod>();
            state.RequireForUpdate<FixedDeltaTimeComponentData>();

            // Lookups taken here register the access types with the system, so scheduling can
            // track dependencies on these components and buffers.
            _aiElapsedTimeSinceStartupFromEntityRO = state.GetComponentLookup<AiElapsedTimeSinceStartup>(isReadOnly: true);
            _aiBehaviourToStartFromEntityRW        = state.GetBufferLookup<AiBehaviourToStart>(isReadOnly: false);
            _aiBehaviourToStopFromEntityRW         = state.GetBufferLookup<AiBehaviourToStop>(isReadOnly: false);
            _aiBehaviourToPauseFromEntityRW        = state.GetBufferLookup<AiBehaviourToPause>(isReadOnly: false);
            _aiBehaviourToResumeFromEntityRW       = state.GetBufferLookup<AiBehaviourToResume>(isReadOnly: false);

            _heatmapElementRegisteredFromEntityRW = state.GetBufferLookup<HeatmapElementRegistered>(isReadOnly: false);
        }

        public void OnDestroy(ref SystemState state)
        {
        }

        /// <summary>
        /// Finds the management entity, derives the step duration and schedules one job over all
        /// matching behaviours.
        /// </summary>
        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Without the management entity there are no request buffers to read, so the whole
            // update is skipped.
            if (!SystemAPI.TryGetSingletonEntity<AiManagementTag>(out var aiManagementEntity))
            {
                return;
            }

            var aiFixedStepUpdatePeriodRO = SystemAPI.GetSingleton<AiFixedStepUpdatePeriod>();
            var fixedDeltaTimeComponentDataRO = SystemAPI.GetSingleton<FixedDeltaTimeComponentData>();
            // One AI step spans several fixed steps; for example, a control period of 4 with a
            // fixed delta time of 0.02 gives 0.08 seconds.
            var deltaTime = aiFixedStepUpdatePeriodRO.ControlPeriod * fixedDeltaTimeComponentDataRO.DeltaTime;

            // Required every update before the lookups are copied into the job; stale lookups
            // would refer to outdated chunk data.
            _aiElapsedTimeSinceStartupFromEntityRO.Update(ref state);
            _aiBehaviourToStartFromEntityRW.Update(ref state);
            _aiBehaviourToStopFromEntityRW.Update(ref state);
            _aiBehaviourToPauseFromEntityRW.Update(ref state);
            _aiBehaviourToResumeFromEntityRW.Update(ref state);
            _heatmapElementRegisteredFromEntityRW.Update(ref state);

            // Schedule rather than ScheduleParallel runs all behaviour entities on one worker, and
            // the job handle is chained onto and replaces state.Dependency.
            state.Dependency = new UpdateFsmJob
            {
                DeltaTime = deltaTime,

                AiManagementEntity = aiManagementEntity,
                AiBehaviourToStartFromEntityRW = _aiBehaviourToStartFromEntityRW,
                AiBehaviourToStopFromEntityRW = _aiBehaviourToStopFromEntityRW,
                AiBehaviourToPauseFromEntityRW = _aiBehaviourToPauseFromEntityRW,
                AiBehaviourToResumeFromEntityRW = _aiBehaviourToResumeFromEntityRW,

                AiElapsedTimeSinceStartupFromEntityRO = _aiElapsedTimeSinceStartupFromEntityRO,

                HeatmapElementRegisteredFromEntityRW = _heatmapElementRegisteredFromEntityRW
            }.Schedule(_aiBehavioursQuery, state.Dependency);
        }
    }
}
