/*
 * Copies each frame's state from a linked dynamics entity onto every activated traffic AI entity,
 * so AI behaviours read one consistent snapshot. OnCreate builds the query and the read-only
 * component lookups once. OnUpdate refreshes the lookups and schedules a parallel job that follows
 * each AI's AiBehaviourDynamicsEntity reference. The job copies the transform, derives motion
 * values, and passes racing-line and route data through DataSynchronizationHelpers. The
 * update-order attributes place it after behaviour initialization and its command buffer, so
 * entities set up there are visible.
 */
using Drasario.DOTS;
using Drasario.Ai.DOTS;
using Drasario.RacingLine.DOTS;
using Drasario.Physics.Dynamics;
using Unity.Entities;
using Unity.Burst;
using Unity.Collections;
using Unity.Transforms;
using Unity.Mathematics;

namespace Drasario.GCU3.Ai.DOTS
{
    [UpdateInGroup(typeof(AiSynchronizationSystemGroup))]
    [UpdateAfter(typeof(AiBehavioursInitializationSystem))]
    [UpdateAfter(typeof(AiBehavioursEndInitializationCommandBufferSystem))]
    [BurstCompile]
    public partial struct TrafficAiDataSynchronizationSystem : ISystem
    {
        /// <summary>
        /// Matches only entities that carry both ActivateTag and TrafficAiTag plus the AI
        /// components the job writes and the link to the dynamics entity.
        /// </summary>
        EntityQuery _aiEntityQuery;
        
        /// <summary>
        /// These lookups are indexed with the linked dynamics entity, not with the AI entity that
        /// the query iterates.
        /// </summary>
        ComponentLookup<RacingLineContainer> _racingLineContainerFromEntityRO;
        ComponentLookup<RacingLineRegistration> _racingLineRegistrationFromEntityRO;
        ComponentLookup<RacingLineLateralDeviation> _racingLineLateralDeviationFromEntityRO;
        ComponentLookup<RacingLineRouteStatus> _racingLineRouteStatusFromEntityRO;
        ComponentLookup<DynamicsComponentData> _dynamicsComponentDataTypeRO;
        ComponentLookup<DynamicsInfosComponentData> _dynamicsInfosComponentDataTypeRO;
        ComponentLookup<DynamicsDataBlobContainer> _dynamicsDataBlobContainerTypeRO;
        ComponentLookup<LocalToWorld> _localToWorldFromEntityTypeRO;

        public void OnCreate(ref SystemState state)
        {
            _aiEntityQuery = state.GetEntityQuery(new EntityQueryDesc()
            {
                All = new[]
                {
                    ComponentType.ReadOnly<ActivateTag>(),
                    ComponentType.ReadOnly<TrafficAiTag>(),
                    ComponentType.ReadWrite<AiMotion>(),
                    ComponentType.ReadWrite<AiLocalToWorld>(),
                    ComponentType.ReadWrite<AiRouteStatus>(),
                    ComponentType.ReadWrite<AiRacingLineContainer>(),
                    ComponentType.ReadWrite<AiRacingLineRegistration>(),
                    ComponentType.ReadOnly<AiBehaviourDynamicsEntity>(),
                }
            });
            // Skips OnUpdate entirely on frames where no entity matches the query.
            state.RequireForUpdate(_aiEntityQuery);

            // Passing true makes each lookup read-only, which lets the job be scheduled in
            // parallel alongside other readers of these components.
            _racingLineContainerFromEntityRO = state.GetComponentLookup<RacingLineContainer>(true);
            _racingLineRegistrationFromEntityRO = state.GetComponentLookup<RacingLineRegistration>(true);
            _racingLineLateralDeviationFromEntityRO = state.GetComponentLookup<RacingLineLateralDeviation>(true);
            _racingLineRouteStatusFromEntityRO = state.GetComponentLookup<RacingLineRouteStatus>(true);
            _dynamicsComponentDataTypeRO = state.GetComponentLookup<DynamicsComponentData>(true);
            _dynamicsInfosComponentDataTypeRO = state.GetComponentLookup<DynamicsInfosComponentData>(true);
            _dynamicsDataBlobContainerTypeRO = state.GetComponentLookup<DynamicsDataBlobContainer>(true);
            _localToWorldFromEntityTypeRO = state.GetComponentLookup<LocalToWorld>(true);
        }

        /// <summary>
        /// Nothing to release here: the lookups and the query are owned through SystemState.
        /// </summary>
        public void OnDestroy(ref SystemState state)
        {
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Each lookup must be refreshed every update before it is handed to a job, because
            // structural changes since the last frame leave its cached type data stale.
            _racingLineContainerFromEntityRO.Update(ref state);
            _racingLineRegistrationFromEntityRO.Update(ref state);
            _racingLineLateralDeviationFromEntityRO.Update(ref state);
            _racingLineRouteStatusFromEntityRO.Update(ref state);
            _dynamicsComponentDataTypeRO.Update(ref state);
            _dynamicsInfosComponentDataTypeRO.Update(ref state);
            _dynamicsDataBlobContainerTypeRO.Update(ref state);
            _localToWorldFromEntityTypeRO.Update(ref state);

            // Scheduling over the stored query limits the job to matching entities, and assigning
            // the handle back to state.Dependency makes later systems wait for these writes.
            state.Dependency = new SynchronizeTrafficAiDataJob
            {
                RacingLineContainerFromEntityRO = _racingLineContainerFromEntityRO,
                RacingLineRegistrationFromEntityRO = _racingLineRegistrationFromEntityRO,
                RacingLineLateralDeviationFromEntityRO = _racingLineLateralDeviationFromEntityRO,
                RacingLineRouteStatusFromEntity = _racingLineRouteStatusFromEntityRO,
                DynamicsComponentDataTypeRO = _dynamicsComponentDataTypeRO,
                DynamicsInfosComponentDataTypeRO = _dynamicsInfosComponentDataTypeRO,
                DynamicsDataBlobContainerTypeRO = _dynamicsDataBlobContainerTypeRO,
                LocalToWorldFromEntityTypeRO = _localToWorldFromEntityTypeRO
            }.ScheduleParallel(_aiEntityQuery, state.Dependency);
        }

        [BurstCompile]
        private partial struct SynchronizeTrafficAiDataJob : IJobEntity
        {
            /// <summary>
            /// ReadOnly is required on every lookup for parallel scheduling, since many threads
            /// index them at once.
            /// </summary>
            [ReadOnly] public ComponentLookup<LocalToWorld> LocalToWorldFromEntityTypeRO;
            [ReadOnly] public ComponentLookup<DynamicsComponentData> DynamicsComponentDataTypeRO;
            [ReadOnly] public ComponentLookup<DynamicsInfosComponentData> DynamicsInfosComponentDataTypeRO;
            [ReadOnly] public ComponentLookup<DynamicsDataBlobContainer> DynamicsDataBlobContainerTypeRO;
            [ReadOnly] public ComponentLookup<RacingLineContainer> RacingLineContainerFromEntityRO;
            [ReadOnly] public ComponentLookup<RacingLineRegistration> RacingLineRegistrationFromEntityRO;
            [ReadOnly] public ComponentLookup<RacingLineLateralDeviation> RacingLineLateralDeviationFromEntityRO;
            [ReadOnly] public ComponentLookup<RacingLineRouteStatus> RacingLineRouteStatusFromEntity;

            /// <summary>
            /// Runs once per matching AI entity and overwrites its motion, transform, racing-line
            /// and route components from the linked dynamics entity.
            /// </summary>
            [BurstCompile]
            public void Execute(
                ref AiMotion aiMotion,
                ref AiLocalToWorld aiLocalToWorld,
                ref AiRacingLineContainer aiRacingLineContainer,
                ref AiRacingLineRegistration aiRacingLineRegistration,
                ref AiRouteStatus aiRouteStatus,
                in AiBehaviourDynamicsEntity aiBehaviourDynamicsEntity)
            {
                // Only RacingLineContainer is tested; the indexers below assume the linked entity
                // also has LocalToWorld, the three dynamics components, RacingLineRegistration,
                // RacingLineLateralDeviation and RacingLineRouteStatus.
                if (!RacingLineContainerFromEntityRO.HasComponent(aiBehaviourDynamicsEntity.value))
                {
                    // On this early exit the AI components keep whatever values they held from the
                    // previous frame.
                    return;
                }

                // Reads copies of the dynamics entity's transform, simulation state, derived infos
                // and shared blob reference.
                var localToWorld = LocalToWorldFromEntityTypeRO[aiBehaviourDynamicsEntity.value];
                var dynamicsComponentData = DynamicsComponentDataTypeRO[aiBehaviourDynamicsEntity.value];
                var dynamicsInfosComponentData = DynamicsInfosComponentDataTypeRO[aiBehaviourDynamicsEntity.value];
                var dynamicsDataBlobContainer = DynamicsDataBlobContainerTypeRO[aiBehaviourDynamicsEntity.value];

                // The out parameters replace aiLocalToWorld and aiMotion completely instead of
                // merging with their old values.
                SynchronizeMotionData(dynamicsComponentData.NativeDynamics, dynamicsInfosComponentData.NativeDynamicsInfos,
                    dynamicsDataBlobContainer, localToWorld, out aiLocalToWorld, out aiMotion);

                var racingLineContainer = RacingLineContainerFromEntityRO[aiBehaviourDynamicsEntity.value];
                var racingLineRegistration = RacingLineRegistrationFromEntityRO[aiBehaviourDynamicsEntity.value];
                var racingLineLateralDeviation = RacingLineLateralDeviationFromEntityRO[aiBehaviourDynamicsEntity.value];

                // Fills both AI racing-line components from the dynamics entity's container,
                // registration and lateral deviation.
                DataSynchronizationHelpers.SynchronizeRacingLineData(in racingLineContainer, in racingLineRegistration, in racingLineLateralDeviation,
                    out aiRacingLineContainer, out aiRacingLineRegistration);

                // The previous route status is copied into a separate local, so the helper reads
                // the old value from a variable other than the one it writes as aiRouteStatus.
                var tempAiRouteStatus = aiRouteStatus;
                var racingLineRouteStatus = RacingLineRouteStatusFromEntity[aiBehaviourDynamicsEntity.value];
                var racingLineTraveledDistance = new RacingLineTraveledDistance { value = 0f};
                AiRacingLineTraveledDistance _aiRacingLineTraveledDistance = new AiRacingLineTraveledDistance();
                DataSynchronizationHelpers.SynchronizeRouteData(in tempAiRouteStatus, in racingLineTraveledDistance, in racingLineRouteStatus, out aiRouteStatus, out _aiRacingLineTraveledDistance);
            }

            /// <summary>
            /// The longitudinal values are the z component of the velocity and of the linear
            /// acceleration after MathUtils.GetRelativeDirection takes them with the body's
            /// WorldToLocal. The full world-space vectors are stored beside them unchanged.
            /// </summary>
            private void SynchronizeMotionData(in NativeDynamics nativeDynamics, in NativeDynamicsInfos nativeDynamicsInfos, in DynamicsDataBlobContainer dynamicsDataBlobContainer,
                in LocalToWorld localToWorld, out AiLocalToWorld aiLocalToWorld, out AiMotion aiMotion)
            {
                // The transform matrix is copied as is, so later AI code sees the exact pose of
                // the dynamics entity for this frame.
                aiLocalToWorld = new AiLocalToWorld()
                {
                    value = localToWorld.Value
                };
                // maxVelocityScale is always set to 1 here. MaxHorizontalSpeed and InvMass come
                // from the blob asset, so every entity that shares a blob reference gets the same
                // limits.
                aiMotion = new AiMotion()
                {
                    longitudinalVelocity = MathUtils.GetRelativeDirection(nativeDynamics.WorldToLocal,nativeDynamics.Velocity).z,
                    longitudinalAcceleration = MathUtils.GetRelativeDirection(nativeDynamics.WorldToLocal,nativeDynamicsInfos.LinearAcceleration).z,
                    linearVelocity = nativeDynamics.Velocity,
                    linearAcceleration = nativeDynamicsInfos.LinearAcceleration,
                    angularVelocity = nativeDynamics.AngularVelocity,
                    angularAcceleration = nativeDynamicsInfos.AngularAcceleration,
                    slipAngle = nativeDynamics.SlipAngle,
                    maxVelocityScale = 1f,
                    maxHorizontalSpeed = dynamicsDataBlobContainer.BlobReference.Value.MaxHorizontalSpeed,
                    invMass = dynamicsDataBlobContainer.BlobReference.Value.InvMass,
                };
            }

        }
    }
}
