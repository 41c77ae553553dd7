/*
 * Each frame, for every activated AI entity, recomputes a skill level that moves around its
 * initial value along a looping pace curve, then turns that level into braking, reaction-time,
 * path-following and safety-distance modifiers. OnCreate builds the query and a read-only lookup.
 * OnUpdate finds the singleton AI management entity, refreshes the lookup and schedules one
 * parallel job. The job reads the elapsed time from that entity, updates the skill level,
 * interpolates or resets the modifiers depending on input priority, and scales the base safety
 * distances by the result.
 */
using Drasario.DOTS;
using Unity.Entities;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Profiling;

namespace Drasario.Ai.DOTS
{
    [BurstCompile]
    [UpdateInGroup(typeof(AiInitializationSystemGroup), OrderFirst = true)]
    [UpdateBefore(typeof(AiPathSystemGroup))]
    public partial struct AiSkillsModifiersSystem : ISystem
    {
        #region Private Fields

        /// <summary>
        /// Matches only entities that carry every listed component, so every parameter of the job's
        /// Execute is guaranteed to exist on each processed entity.
        /// </summary>
        private EntityQuery _aiEntityQuery;
        /// <summary>
        /// Read-only lookup used to fetch the shared elapsed time from the management entity rather
        /// than from each AI entity.
        /// </summary>
        private ComponentLookup<AiElapsedTimeSinceStartup> _aiElapsedTimeSinceStartupFromEntityRO;

        #endregion

        #region System States

        /// <summary>
        /// RequireForUpdate makes the system skip OnUpdate entirely while no entity matches the
        /// query.
        /// </summary>
        public void OnCreate(ref SystemState state)
        {
            // Build query
            _aiEntityQuery = state.GetEntityQuery(
                ComponentType.ReadOnly<ActivateTag>(),
                ComponentType.ReadWrite<SkillProfile>(),
                ComponentType.ReadWrite<SkillPaceData>(),
                ComponentType.ReadWrite<UseSkillModifiers>(),
                ComponentType.ReadWrite<SafetyDistance>(),
                ComponentType.ReadWrite<BrakingPointSkillModifiersCurrentValues>(),
                ComponentType.ReadWrite<ReactionTimeSkillModifierCurrentValues>(),
                ComponentType.ReadWrite<PathFollowingSkillModifierCurrentValues>(),
                ComponentType.ReadWrite<SafetyDistanceSkillModifiersCurrentValues>(),
                ComponentType.ReadOnly<AiInputsPriority>(),
                ComponentType.ReadOnly<SkillModifierBlobContainer>(),
                ComponentType.ReadOnly<AiAvoidanceSettingsBlobContainer>(),
                ComponentType.ReadOnly<SkillPaceBlobContainer>()
            );

            // Processing only if those queries are not empty
            state.RequireForUpdate(_aiEntityQuery);
          
            // Lookups
            _aiElapsedTimeSinceStartupFromEntityRO = state.GetComponentLookup<AiElapsedTimeSinceStartup>(isReadOnly: true);
        }

        public void OnDestroy(ref SystemState state)
        {
        }

        /// <summary>
        /// Returns early, scheduling nothing, when there is not exactly one entity tagged
        /// AiManagementTag.
        /// </summary>
        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Get Ai management entity
            if (!SystemAPI.TryGetSingletonEntity<AiManagementTag>(out var aiManagementEntity)) return;

            // Update Lookups
            _aiElapsedTimeSinceStartupFromEntityRO.Update(ref state);

            // Update Ai skills States and modifiers
            var updateSkillsModifiers = new UpdateSkillsModifiersJob
            {
                AiManagementEntity = aiManagementEntity,
                AiElapsedTimeSinceStartupFromEntityRO = _aiElapsedTimeSinceStartupFromEntityRO
            };
            // Chaining on state.Dependency keeps the job ordered after earlier jobs touching the
            // same components and hands this job on to later systems.
            state.Dependency = updateSkillsModifiers.ScheduleParallel(_aiEntityQuery, state.Dependency);
        }

        #endregion


        #region Job

        [BurstCompile]
        private partial struct UpdateSkillsModifiersJob : IJobEntity
        {
            /// <summary>
            /// Every entity in the job reads from this one entity, which is why the lookup can stay
            /// read-only while the job runs in parallel.
            /// </summary>
            [ReadOnly] public Entity AiManagementEntity;
            [ReadOnly] public ComponentLookup<AiElapsedTimeSinceStartup> AiElapsedTimeSinceStartupFromEntityRO;


            /// <summary>
            /// Static markers are shared by all job instances; each Auto() scope below is timed
            /// under its name in the profiler.
            /// </summary>
            private static readonly ProfilerMarker _updateSkillLevelPerfMarker =
                new ProfilerMarker(ProfilerCategory.Ai, "UpdateSkillsModifiersJob.UpdateSkillLevel");

            private static readonly ProfilerMarker _updateSkillsModifierPerfMarker =
                new ProfilerMarker(ProfilerCategory.Ai, "UpdateSkillsModifiersJob.UpdateSkillModifier");

            // Execute function
            [BurstCompile]
            public void Execute(
                ref SkillProfile skillProfile,
                ref SkillPaceData skillPaceData,
                ref UseSkillModifiers useSkillModifiers,
                ref SafetyDistance safetyDistance,
                ref BrakingPointSkillModifiersCurrentValues brakingPointSkillModifiersCurrentValues,
                ref ReactionTimeSkillModifierCurrentValues reactionTimeSkillModifierCurrentValues,
                ref PathFollowingSkillModifierCurrentValues pathFollowingSkillModifierCurrentValues,
                ref SafetyDistanceSkillModifiersCurrentValues safetyDistanceSkillModifierCurrentValues,
                in AiInputsPriority aiInputsPriority, in SkillPaceBlobContainer skillPaceBlobContainer,
                in SkillModifierBlobContainer skillModifierBlobContainer,
                in AiAvoidanceSettingsBlobContainer aiAvoidanceSettingsBlobContainer
            )
            {
                // Get time
                var elapsedTimeSinceStartup = AiElapsedTimeSinceStartupFromEntityRO[AiManagementEntity];

                // Update skill level
                var skillLevel = 0f;
                {
                    // The marker scope ends when the using block closes, so only the skill-level
                    // update is timed here.
                    using (_updateSkillLevelPerfMarker.Auto())
                    {
                        ref var skillPaceBlob = ref skillPaceBlobContainer.skillPaceBlob.Value;
                        UpdateSkillLevel(ref skillProfile, ref skillPaceData,
                            in skillPaceBlobContainer.paceCurveBlobReference, elapsedTimeSinceStartup.Value,
                            in skillPaceBlob);
                        // Read from the profile after the update, so when the pace curve is not
                        // created the level kept from the previous frame is used unchanged.
                        skillLevel = skillProfile.currentSkillLevel;
                    }
                }

                // Update skill modifier
                useSkillModifiers = new UseSkillModifiers
                {
                    value = aiInputsPriority.areAiInputsPrioritary
                };

                using (_updateSkillsModifierPerfMarker.Auto())
                {
                    // When inputs are not prioritary, no interpolation happens and all four
                    // modifier sets go back to their defaults.
                    if (useSkillModifiers.value)
                    {
                        ref var skillModifierBlob = ref skillModifierBlobContainer.value.Value;
                        // All four modifier sets are driven by the same skill level, which
                        // UpdateSkillLevel has already clamped to the 0 to 1 range.
                        UpdateSkillModifier(ref brakingPointSkillModifiersCurrentValues,
                            ref reactionTimeSkillModifierCurrentValues,
                            ref pathFollowingSkillModifierCurrentValues, ref safetyDistanceSkillModifierCurrentValues,
                            in skillModifierBlob,
                            skillLevel);
                    }
                    else
                    {
                        brakingPointSkillModifiersCurrentValues.value.SetDefaultValues();
                        reactionTimeSkillModifierCurrentValues.value.SetDefaultValues();
                        pathFollowingSkillModifierCurrentValues.value.SetDefaultValues();
                        safetyDistanceSkillModifierCurrentValues.value.SetDefaultValues();
                    }
                }
                
                // The safety distance has not any modifiers in any other cases, only when the value is prioritary
                ref var aiAvoidanceSettingsBlob = ref aiAvoidanceSettingsBlobContainer.blobReference.Value;
                
                // Computed on both branches; with default modifiers the result depends only on the
                // default values SetDefaultValues writes.
                safetyDistance = new SafetyDistance
                {
                    lateralDistance = aiAvoidanceSettingsBlob.lateralSafetyDistance *
                                  safetyDistanceSkillModifierCurrentValues.value.lateralDistanceModifier,
                    noseToTailDistance = aiAvoidanceSettingsBlob.noseToTailSafetyDistance *
                                     safetyDistanceSkillModifierCurrentValues.value.noseToTailDistanceModifier
                };
            }

            /// <summary>
            /// Each current-value component is replaced by a new struct, so any field not set in
            /// the initializer resets to its default.
            /// </summary>
            private void UpdateSkillModifier(ref BrakingPointSkillModifiersCurrentValues brakingPointCurrentValues,
                ref ReactionTimeSkillModifierCurrentValues reactionTimeCurrentValues,
                ref PathFollowingSkillModifierCurrentValues pathFollowingCurrentValues,
                ref SafetyDistanceSkillModifiersCurrentValues safetyDistanceCurrentValues,
                in SkillModifiersBlob skillModifiersBlob,
                float currentSkillLevel)
            {
                // Lerp braking point skill modifiers
                var brakingPointSkillModifiersSettings = skillModifiersBlob.brakingPointSkillModifiersSettings;
                brakingPointCurrentValues.value = new BrakingPointSkillModifiersData
                {
                    brakingPointCurvatureRadiusModifier =
                        brakingPointSkillModifiersSettings.LerpCurvatureRadiusModifier(currentSkillLevel),
                    brakingPointVelocityModifier = brakingPointSkillModifiersSettings.LerpVelocityModifier(currentSkillLevel)
                };

                // Lerp reaction time skill modifier
                var reactionTimeSkillModifiersSettings = skillModifiersBlob.reactionTimeSkillModifiersSettings;
                reactionTimeCurrentValues.value = new ReactionTimeSkillModifiersData
                {
                    reactionTimeModifier = reactionTimeSkillModifiersSettings.LerpReactionTimeModifier(currentSkillLevel)
                };

                // Lerp path following skill modifier
                var pathFollowingSkillModifiersSettings = skillModifiersBlob.pathFollowingSkillModifiersSettings;
                pathFollowingCurrentValues.value = new PathFollowingSkillModifiersData
                {
                    pathFollowingVelocityModifier =
                        pathFollowingSkillModifiersSettings.LerpVelocityModifier(currentSkillLevel)
                };

                // Lerp safety distance skill modifier
                var safetyDistanceSkillModifiersSettings = skillModifiersBlob.safetyDistanceSkillModifiersSettings;
                safetyDistanceCurrentValues.value = new SafetyDistanceSkillModifiersData
                {
                    lateralDistanceModifier =
                        safetyDistanceSkillModifiersSettings.LerpLateralDistanceModifier(currentSkillLevel),
                    noseToTailDistanceModifier =
                        safetyDistanceSkillModifiersSettings.LerpNoseToTailModifier(currentSkillLevel)
                };
            }

            /// <summary>
            /// Writes nothing when the pace curve blob is not created, leaving skill level, offset
            /// and normalized time as they were.
            /// </summary>
            private void UpdateSkillLevel(
                ref SkillProfile skillProfile,
                ref SkillPaceData skillPaceData,
                in BlobAssetReference<AnimationCurveBlob> paceCurve,
                float currentTime,
                in SkillPaceBlob skillPaceBlob)
            {
                if (paceCurve.IsCreated)
                {
                    // Modulo and division bind left to right: with time 25, phase 5 and duration
                    // 20, (30 % 20) / 20 gives 0.5; the phase shifts each entity's position on the
                    // shared curve. A zero duration turns this value into NaN.
                    var normalizedCurveTime = (currentTime + skillPaceData.pacePhase) %
                                              skillPaceBlob.paceCurveDuration /
                                              skillPaceBlob.paceCurveDuration;
                    var currentCurveValue = AnimationCurveEvaluator.Evaluate(normalizedCurveTime, paceCurve);
                    float currentSkillLevelOffset;
                    // A positive curve value scales the upper range component (y); zero or
                    // negative values use the absolute value times the lower component (x).
                    if (currentCurveValue > 0)
                    {
                        currentSkillLevelOffset = currentCurveValue * skillPaceBlob.paceCurveRange.y;
                    }
                    else
                    {
                        // Because the absolute value is taken, the sign of the offset comes from
                        // paceCurveRange.x: a curve value of -0.5 with x of -0.4 gives an offset
                        // of -0.2.
                        currentSkillLevelOffset = math.abs(currentCurveValue) * skillPaceBlob.paceCurveRange.x;
                    }

                    var newSkillLevel = skillProfile.initialSkillLevel + currentSkillLevelOffset;
                    // With an initial level of 0.6 and that offset of -0.2 the level becomes 0.4;
                    // any sum outside 0 to 1 is clamped to the nearer bound.
                    newSkillLevel = math.clamp(newSkillLevel, 0f, 1f);

                    skillProfile.currentSkillLevel = newSkillLevel;
                    // Stores the unclamped offset, so it can differ from currentSkillLevel minus
                    // initialSkillLevel when clamping applied.
                    skillPaceData.skillLevelOffset = currentSkillLevelOffset;

                    // Update other volatile data
                    skillPaceData.normalizedCurveTime = normalizedCurveTime;
                }
            }
        }
        #endregion
    }
}
