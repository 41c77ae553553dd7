/*
 * Each fixed step, a parallel job runs for every active racing-line entity. It tests the vehicle's
 * checkpoint bounds first against its target checkpoint and then against its last checkpoint. From
 * the results it sets a ranking progress value, moves the last/target checkpoint pair forward or
 * back, updates the lap counters and appends a crossed-checkpoint event. The system shares two
 * things with CheckpointEventsSystem: the event list, filled through a parallel writer, and the
 * handle of the scheduled job, which it hands back after scheduling. OnUpdate first advances the
 * elapsed time of past events by the fixed delta, then schedules the job.
 */
using System.Runtime.CompilerServices;
using Drasario.DOTS;
using Unity.Burst;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Unity.Collections;
using Unity.Physics;

namespace Drasario.RacingLine.DOTS
{
    //Compute intersection with checkpoints and update last & target checkpoints
    [UpdateInGroup(typeof(RacingLineSystemGroup))]
    [UpdateAfter(typeof(RacingLineInitializationSystem))]
    public partial class CheckpointIntersectionsSystem : SystemBase
    {
        /// <summary>
        /// Fetched once in OnCreate from the same World. OnUpdate uses it for the elapsed-time
        /// update, for the event writer and for handing back the job handle.
        /// </summary>
        private CheckpointEventsSystem _checkpointEventsSystem;

        private EntityQuery _checkpointIntersectionQuery;

        protected override void OnCreate()
        {
            base.OnCreate();

            _checkpointEventsSystem = World.GetExistingSystemManaged<CheckpointEventsSystem>();

            // Built explicitly and passed to ScheduleParallel, so the job runs only on entities
            // that have all eleven components. That includes ActivateTag, even though Execute
            // never receives it as a parameter.
            _checkpointIntersectionQuery = GetEntityQuery(new EntityQueryDesc()
            {
                All = new[]
                {
                    ComponentType.ReadOnly<ActivateTag>(),
                    ComponentType.ReadWrite<CrossedCheckpoint>(),
                    ComponentType.ReadWrite<RacingLineLap>(),
                    ComponentType.ReadWrite<RacingLineNormalizedTraveledDistance>(),
                    ComponentType.ReadOnly<RacingLineContainer>(),
                    ComponentType.ReadOnly<CheckpointIntersectionBoundsContainer>(),
                    ComponentType.ReadOnly<RacingLineRegistration>(),
                    ComponentType.ReadOnly<LocalToWorld>(),
                    ComponentType.ReadOnly<LocalTransform>(),
                    ComponentType.ReadOnly<PhysicsVelocity>(),
                    ComponentType.ReadOnly<RacingLineLapCount>(),
                },
            });

            // With no matching entity, OnUpdate is skipped entirely, so past-event time does not
            // advance either.
            RequireForUpdate(_checkpointIntersectionQuery);
        }

        protected override void OnDestroy()
        {
            // Drops the reference to the events system when this system is destroyed.
            _checkpointEventsSystem = null;
            base.OnDestroy();
        }

        protected override void OnUpdate()
        {
            // Without the fixed delta-time singleton the whole update is skipped: no time
            // increment, no job and no events.
            if (!SystemAPI.TryGetSingleton(out FixedDeltaTimeComponentData fixedDeltaTimeComponent))
            {
                return;
            }

            // Runs before the writer is fetched and the job scheduled, so events written this step
            // start from their own elapsed time and are not aged by this increment.
            _checkpointEventsSystem.IncrementPastEventsElapsedTime(fixedDeltaTimeComponent.DeltaTime);

            var checkpointCrossedEventParallelWriter = _checkpointEventsSystem.GetCheckpointCrossedEventParallelWriter();

            var computeCheckpointsIntersectionJob = new ComputeCheckpointsIntersectionJob()
            {
                checkpointsIntersectionEventParallelWriter = checkpointCrossedEventParallelWriter
            };

            // Chains onto the current Dependency so the job waits for earlier writers of the same
            // components.
            Dependency = computeCheckpointsIntersectionJob.ScheduleParallel(_checkpointIntersectionQuery, Dependency);

            // The events system receives this handle, which covers the job that writes into its
            // list.
            _checkpointEventsSystem.AddJobHandleFromCheckpointIntersectionSystem(Dependency);
        }

        [BurstCompile]
        internal partial struct ComputeCheckpointsIntersectionJob : IJobEntity
        {
            /// <summary>
            /// Only AddNoResize is called on this writer, so the list must already have room for
            /// every event added during one step.
            /// </summary>
            public NativeList<CheckpointCrossedEventData>.ParallelWriter checkpointsIntersectionEventParallelWriter;

            [BurstCompile]
            public void Execute(   
                in Entity entity,
                ref CrossedCheckpoint crossedCheckpoint,
                ref RacingLineLap racingLineLap,
                ref RacingLineNormalizedTraveledDistance racingLineNormalizedTraveledDistance,
                in RacingLineContainer racingLineContainer,
                in CheckpointIntersectionBoundsContainer checkpointIntersectionBoundsContainer,
                in RacingLineRegistration racingLineRegistration,
                in LocalTransform localTransform,
                in LocalToWorld localToWorldComponent,
                in PhysicsVelocity physicsVelocity,
                in RacingLineLapCount racingLineLapCount)
            {
                // Unpacks the component values and forwards them to the static method below. That
                // method holds all the logic and can also be called outside the job.
                var racingLine = racingLineContainer.racingLine;
                var racingLineRegistrationData = racingLineRegistration.value;
                var checkpointIntersectionBounds = checkpointIntersectionBoundsContainer.bounds;

                var localToWorld = localToWorldComponent.Value;
                var translation = localTransform.Position;
                var linearVelocity = physicsVelocity.Linear;

                UpdateCheckpointIntersection(
                    ref racingLineLap,
                    ref crossedCheckpoint,
                    ref racingLineNormalizedTraveledDistance,
                    ref checkpointsIntersectionEventParallelWriter,
                    in entity,
                    in racingLineRegistrationData,
                    in checkpointIntersectionBounds,
                    in racingLine,
                    in racingLineLapCount,
                    in linearVelocity,
                    in localToWorld,
                    in translation);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            internal static void UpdateCheckpointIntersection(
                ref RacingLineLap racingLineLap,
                ref CrossedCheckpoint crossedCheckpoint,
                ref RacingLineNormalizedTraveledDistance racingLineNormalizedTraveledDistance,
                ref NativeList<CheckpointCrossedEventData>.ParallelWriter checkpointsIntersectionEventParallelWriter,
                in Entity currentEntity,
                in RacingLineRegistrationData racingLineRegistrationData,
                in CheckpointIntersectionBounds checkpointIntersectionBounds,
                in RacingLine racingLine,
                in RacingLineLapCount racingLineLapCount,
                in float3 linearVelocity, in float4x4 localToWorld, in float3 translation)
            {
                // Read once and used as the divisor for every normalised fraction below.
                var mainRouteLength = racingLine.GetMainRouteLength();

                // Baseline ranking is the normalised travelled distance plus the front of the
                // bounds expressed as a fraction of the route. For example, 0.40 + 2 / 1000 =
                // 0.402. It is set before the registration check, so unregistered entities still
                // get this value.
                racingLineNormalizedTraveledDistance.rankingNormalizedDistance = racingLineNormalizedTraveledDistance.normalizedDistance
                                                                                 + checkpointIntersectionBounds.LocalFrontCenter.z / mainRouteLength;

                // Unregistered entities keep only the baseline ranking, and their checkpoints and
                // laps stay unchanged.
                if (racingLineRegistrationData == RacingLineRegistrationData.NULL)
                {
                    return;
                }

                var targetCheckpointIndex = racingLine.GetCheckpointIndexFromId(crossedCheckpoint.TargetCheckpointId);
                // If the target checkpoint has no registration data, both checkpoint tests below
                // are skipped.
                if (!racingLine.TryGetCheckpointRegistrationData(targetCheckpointIndex, out var targetCheckpointRegistrationData))
                {
                    return;
                }

                // A constant speed of 50 is passed to the intersection request instead of a value
                // derived from linearVelocity.
                var currentSpeed = 50.0f;

                // Tests the bounds against the target checkpoint. The result holds a state
                // (Intersection, Behind or Ahead) and an estimated time since the crossing.
                if (CheckpointIntersectionRequests.TryComputeCheckpointIntersectionState(racingLineRegistrationData, crossedCheckpoint.TargetCheckpointId, checkpointIntersectionBounds,
                        localToWorld, racingLine, linearVelocity, out var checkpointIntersectionRequestResult, currentSpeed))
                {
                    // Uses 1.0 when there is no real last checkpoint (NULL or before start) or
                    // when the target is the start line. Otherwise it is the target's distance
                    // from start over the route length; for example, 300 / 1000 = 0.3.
                    var normalizedDistanceFromStart =
                        crossedCheckpoint.LastCheckpointId == CheckpointId.NULL_ID || crossedCheckpoint.LastCheckpointId == CheckpointId.BEFORE_START_ID
                        || racingLine.IsStartCheckpoint(crossedCheckpoint.TargetCheckpointId)
                            ? 1.0f
                            : racingLine.GetCheckpointDistanceFromStart(racingLine.GetCheckpointIndexFromId(crossedCheckpoint.TargetCheckpointId)) / mainRouteLength;

                    switch (checkpointIntersectionRequestResult.IntersectionState)
                    {
                        case CheckpointIntersectionState.Intersection:
                            // Touching the target snaps the ranking exactly to the target's
                            // fraction.
                            racingLineNormalizedTraveledDistance.rankingNormalizedDistance = normalizedDistanceFromStart;
                            break;
                        case CheckpointIntersectionState.Behind:
                            // Past the target, the ranking is raised to at least the target's
                            // fraction. For the start line the floor is 0, so the ranking is left
                            // as it is.
                            racingLineNormalizedTraveledDistance.rankingNormalizedDistance = math.max(racingLineNormalizedTraveledDistance.rankingNormalizedDistance,
                                racingLine.IsStartCheckpoint(crossedCheckpoint.TargetCheckpointId)
                                    ? 0.0f
                                    : normalizedDistanceFromStart);
                            break;
                        case CheckpointIntersectionState.Ahead:
                            // Short of the target, the ranking is capped at its fraction. For
                            // example, 0.35 with a target at 0.3 gives 0.3. For the start line the
                            // cap is 1.0.
                            racingLineNormalizedTraveledDistance.rankingNormalizedDistance = math.min(racingLineNormalizedTraveledDistance.rankingNormalizedDistance,
                                racingLine.IsStartCheckpoint(crossedCheckpoint.TargetCheckpointId)
                                    ? 1.0f
                                    : normalizedDistanceFromStart);
                            break;
                    }

                    // Target checkpoint update
                    if (checkpointIntersectionRequestResult.IntersectionState == CheckpointIntersectionState.Behind)
                    {
                        // Only becomes true on a finished lap whose RaceLapIndex has reached the
                        // lap count.
                        var isLastLap = false;

                        var isLapFinished =
                            CheckpointsHelper.IsLapFinished(crossedCheckpoint.LastCheckpointId, crossedCheckpoint.TargetCheckpointId, racingLine);

                        if (isLapFinished)
                        {
                            // RaceLapIndex records the highest lap reached, while CurrentLapIndex
                            // can fall back when the start is recrossed in reverse. If Current
                            // lags Race by more than one, it jumps straight to Race. For example,
                            // Race 3 and Current 0 become Current 3.
                            if (racingLineLap.CurrentLapIndex < racingLineLap.RaceLapIndex - 1)
                            {
                                //If a player locks the car during the lap it can cross the tresholds and increment the lap
                                //We secure the mecanic :
                                racingLineLap.CurrentLapIndex = racingLineLap.RaceLapIndex;
                            }
                            else
                            {
                                // Normal case. For example, Race 2 and Current 1 become Current 2
                                // with Race unchanged. Race 2 and Current 2 become Current 3,
                                // which also pushes Race to 3.
                                racingLineLap.CurrentLapIndex++;
                                if (racingLineLap.RaceLapIndex < racingLineLap.CurrentLapIndex)
                                {
                                    racingLineLap.RaceLapIndex++;
                                }
                            }

                            // For example, with a lap count of 3, the lap that brings RaceLapIndex
                            // to 3 flags the race as finished.
                            if (racingLineLap.RaceLapIndex >= racingLineLapCount.value)
                            {
                                isLastLap = true;
                            }
                        }

                        // Last must take the old target before the target is replaced, because the
                        // next id is derived from that old target.
                        crossedCheckpoint.LastCheckpointId = crossedCheckpoint.TargetCheckpointId;
                        var nextCheckpointId = racingLine.GetNextCheckpointId(crossedCheckpoint.TargetCheckpointId);
                        crossedCheckpoint.TargetCheckpointId = nextCheckpointId;

                        // The event carries the checkpoint just passed, the new target and the lap
                        // index after the update above.
                        var checkpointCrossedEventData = new CheckpointCrossedEventData()
                        {
                            entity = currentEntity,
                            checkpointId = crossedCheckpoint.LastCheckpointId,
                            nextCheckpointId = crossedCheckpoint.TargetCheckpointId,
                            elapsedTime = checkpointIntersectionRequestResult.EstimatedTimeSinceIntersection,
                            isLapFinished = isLapFinished,
                            isRaceFinished = isLastLap,
                            lapIndex = racingLineLap.CurrentLapIndex,
                            lapCount = racingLineLapCount.value,
                        };
                        // Each entity adds at most one event per step, and only on a forward
                        // crossing.
                        checkpointsIntersectionEventParallelWriter.AddNoResize(checkpointCrossedEventData);
                    }
                }

                // Second test against LastCheckpointId. If the block above just advanced, this is
                // the checkpoint crossed a moment ago, so both tests can act in one step.
                if (CheckpointIntersectionRequests.TryComputeCheckpointIntersectionState(racingLineRegistrationData, crossedCheckpoint.LastCheckpointId, checkpointIntersectionBounds,
                        localToWorld, racingLine, linearVelocity, out var nextCheckpointIntersectionRequestResult, currentSpeed))
                {
                    // Unlike the target case, there is no special value here, so the start
                    // checkpoint gives its own distance from start over the route length.
                    var normalizedDistanceFromStart = racingLine.GetCheckpointDistanceFromStart(racingLine.GetCheckpointIndexFromId(crossedCheckpoint.LastCheckpointId))
                                                      / mainRouteLength;

                    switch (nextCheckpointIntersectionRequestResult.IntersectionState)
                    {
                        case CheckpointIntersectionState.Intersection:
                            // Touching the last checkpoint snaps the ranking to its fraction. This
                            // overrides whatever the target test set.
                            racingLineNormalizedTraveledDistance.rankingNormalizedDistance = normalizedDistanceFromStart;
                            break;
                        case CheckpointIntersectionState.Behind:
                            // Just past the start line with the ranking within 0.02 of 1.0, the
                            // ranking wraps to 0. For example, 0.99 becomes 0.0 instead of being
                            // kept by max.
                            if (racingLine.IsStartCheckpoint(crossedCheckpoint.LastCheckpointId)
                                && math.abs(racingLineNormalizedTraveledDistance.rankingNormalizedDistance - 1.0f) <= 0.02f)
                            {
                                racingLineNormalizedTraveledDistance.rankingNormalizedDistance = 0.0f;
                            }
                            else
                            {
                                // Past the last checkpoint, the ranking is raised to at least its
                                // fraction.
                                racingLineNormalizedTraveledDistance.rankingNormalizedDistance = math.max(racingLineNormalizedTraveledDistance.rankingNormalizedDistance,
                                    normalizedDistanceFromStart);
                            }
                            break;
                        case CheckpointIntersectionState.Ahead:
                            // Still short of the last checkpoint, the ranking is capped at its
                            // fraction.
                            racingLineNormalizedTraveledDistance.rankingNormalizedDistance = math.min(racingLineNormalizedTraveledDistance.rankingNormalizedDistance,
                                normalizedDistanceFromStart);
                            break;
                    }

                    // Last checkpoint update
                    if (nextCheckpointIntersectionRequestResult.IntersectionState == CheckpointIntersectionState.Ahead)
                    {
                        // Being short of the last checkpoint means the vehicle went back over it.
                        // If that checkpoint is the start, one lap is removed and the value is
                        // clamped to -1 through the lap count. RaceLapIndex is untouched. For
                        // example, Race 2 and Current dropping from 2 to 1 returns to 2 on the
                        // next forward finish, without raising Race.
                        if (racingLine.IsStartCheckpoint(crossedCheckpoint.LastCheckpointId) && racingLineLap.CurrentLapIndex > -1)
                        {
                            racingLineLap.CurrentLapIndex--;
                            racingLineLap.CurrentLapIndex = (short)math.clamp(racingLineLap.CurrentLapIndex, -1, racingLineLapCount.value);
                        }

                        // Moves the pair one checkpoint backwards. No event is written for a
                        // reverse crossing.
                        crossedCheckpoint.TargetCheckpointId = crossedCheckpoint.LastCheckpointId;
                        var previousCheckpointId = racingLine.GetPreviousCheckpointId(crossedCheckpoint.LastCheckpointId);
                        crossedCheckpoint.LastCheckpointId = previousCheckpointId;
                    }
                }
            }
        }
    }
}
