/*
 * Measures how far each active entity registered on a racing line sits sideways from the line, and
 * whether it faces against the line's direction. OnCreate builds the entity query and makes the
 * system update only when that query matches something. OnUpdate schedules one parallel job over
 * the query, chained on the system's dependency. The job writes each entity's lateral deviation,
 * and for entities that also carry a wrong-way status it moves the last flag into the previous
 * slot before computing a new one.
 */
using Drasario.DOTS;
using Unity.Entities;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Profiling;
using Unity.Transforms;

namespace Drasario.RacingLine.DOTS
{
    [UpdateInGroup(typeof(RacingLineSystemGroup))]
    [UpdateAfter(typeof(UpdateRegistrationSystem))]
    [BurstCompile]
    public partial struct RacingLineAnalysisSystem : ISystem
    {
        /// <summary>
        /// Built once in OnCreate and reused both as the update requirement and as the set of
        /// entities the job is scheduled over.
        /// </summary>
        private EntityQuery _updateRacingLineDataDuringWriteQuery;

        public void OnCreate(ref SystemState state)
        {
            _updateRacingLineDataDuringWriteQuery = state.GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<ActivateTag>(),

                    ComponentType.ReadOnly<LocalToWorld>(),
                    ComponentType.ReadOnly<RacingLineContainer>(),
                    ComponentType.ReadWrite<RacingLineRegistration>(),
                    ComponentType.ReadWrite<RacingLineLateralDeviation>(),
                    ComponentType.ReadWrite<RacingLineNormalizedTraveledDistance>()
                }
            }); ;
            // OnUpdate is skipped entirely while no entity matches the query.
            state.RequireAnyForUpdate(_updateRacingLineDataDuringWriteQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Storing the returned handle back in state.Dependency makes later systems wait for
            // this job before they touch the same components.
            state.Dependency = new UpdateGlobalRacingLineDataDuringWriteJob()
                .ScheduleParallel(_updateRacingLineDataDuringWriteQuery, state.Dependency);
        }

        public void OnDestroy(ref SystemState state)
        {
        }

        private readonly partial struct UpdateGlobalRacingLineAspect : IAspect
        {
            readonly RefRO<ActivateTag> _activateTagRefRO;
            /// <summary>
            /// Optional lets entities without a wrong-way status still match; for them the
            /// reference is invalid and the status branch in Execute is skipped.
            /// </summary>
            [Optional]
            readonly RefRW<RacingLineWrongWayStatus> _racingLineWrongWayStatusRefRW;

            internal bool HasRacingLineWrongWayStatusRefRW => _racingLineWrongWayStatusRefRW.IsValid;
            internal RacingLineWrongWayStatus RacingLineWrongWayStatus { get => _racingLineWrongWayStatusRefRW.ValueRO; set => _racingLineWrongWayStatusRefRW.ValueRW = value; }
        }

        [BurstCompile]
        [WithAll(typeof(RacingLineRegistration), typeof(RacingLineContainer), typeof(LocalToWorld))]
        private partial struct UpdateGlobalRacingLineDataDuringWriteJob : IJobEntity
        {
            [BurstCompile]
            public void Execute(ref RacingLineLateralDeviation racingLineLateralDeviation,
                in RacingLineRegistration racingLineRegistration,
                in RacingLineContainer racingLineContainer,
                in LocalToWorld localToWorld,
                UpdateGlobalRacingLineAspect updateGlobalRacingLineAspect)
            {

                var position = localToWorld.Position;
                var newDeviation = ComputeLateralDeviation(racingLineContainer.racingLine, racingLineRegistration.value, position);
                racingLineLateralDeviation = new RacingLineLateralDeviation { Value = newDeviation };

                if (updateGlobalRacingLineAspect.HasRacingLineWrongWayStatusRefRW)
                {
                    var racingLineWrongWayStatus = updateGlobalRacingLineAspect.RacingLineWrongWayStatus;
                    // The old flag is copied before recomputing, so both the last and the current
                    // result are kept and a change between frames can be detected; swapping the
                    // two lines would make them always equal.
                    racingLineWrongWayStatus.wasPreviouslyOnWrongWay = racingLineWrongWayStatus.isOnWrongWay;
                    racingLineWrongWayStatus.isOnWrongWay = IsOnWrongWay(racingLineContainer.racingLine, racingLineRegistration.value, localToWorld.Forward);
                    updateGlobalRacingLineAspect.RacingLineWrongWayStatus = racingLineWrongWayStatus;
                }
            }

            static readonly ProfilerMarker _computeLateralDeviationPerfMarker = new ProfilerMarker(ProfilerCategory.Ai, ("RacingLineAnalysisSystem.ComputeLateralDeviation"));
            static readonly ProfilerMarker _computeWrongWayPerfMarker = new ProfilerMarker(ProfilerCategory.Ai, ("RacingLineAnalysisSystem.ComputeWrongWay"));

            /// <summary>
            /// Projects the entity's offset from an interpolated point on its current gate link
            /// onto an interpolated right direction. The point lies between the from and to gates
            /// according to the longitudinal registration, and the right direction is blended
            /// between the two gates' right directions by the same value. For an offset of (2, 0,
            /// 1) and a right direction of (1, 0, 0) the result is 2. Positive values lie along the
            /// right direction, negative values opposite it, and zero is on the line.
            /// </summary>
            private float ComputeLateralDeviation(in RacingLine racingLine, in RacingLineRegistrationData registrationData, in float3 position)
            {
                var linkIndex = racingLine.GetGateLinkIndex(registrationData.linkId);
                var gateLinkPositions = racingLine.GetGateLinkPositionsFromIndex(linkIndex);
                var gatePosition = RacingLineHelpers.GetApproximateGatePosition(gateLinkPositions.fromGatePosition, gateLinkPositions.toGatePosition, registrationData.longitudinalRegistration);

                var positionRelativeToLink = position - gatePosition;
                var gateLinkGatesIds = racingLine.GetGateLinkGatesIdsFromIndex(linkIndex);
                ref var gateRightDirectionArray = ref racingLine.GetGateRightDirectionArray();
                var fromGateRightDirection = RacingLine.GetGateRightDirectionFromIndex(racingLine.GetGateIndex(gateLinkGatesIds.fromGateId), ref gateRightDirectionArray);
                var toGateRightDirection = RacingLine.GetGateRightDirectionFromIndex(racingLine.GetGateIndex(gateLinkGatesIds.toGateId), ref gateRightDirectionArray);

                var rightDirection = RacingLineHelpers.GetRightDirection(fromGateRightDirection, toGateRightDirection, registrationData.longitudinalRegistration);

                return math.dot(positionRelativeToLink, rightDirection);
            }

            private bool IsOnWrongWay(RacingLine racingLine, RacingLineRegistrationData racingLineRegistrationData, float3 direction)
            {
                var linkDirection = racingLine.GetLinkDirection(racingLineRegistrationData.linkId);
                // Counts as wrong way only when the dot product is below minus the smallest normal
                // float, so a perpendicular heading (dot 0) is not wrong way; a link direction of
                // (0, 0, 1) with a forward of (0, 0, -1) gives -1, which is wrong way.
                var isOnWrongWay = math.dot(linkDirection, direction) < -math.FLT_MIN_NORMAL;
                return isOnWrongWay;
            }
        }
    }
}
