/*
 * Copies each frame's vehicle state from every AI entity's linked dynamics entity into that AI
 * entity's own components, so AI code can read a per-entity copy. OnCreate builds a query of
 * activated, non-traffic AI entities and read-only lookups onto the dynamics side. OnUpdate
 * refreshes those lookups and schedules one parallel job over the query. For each entity the job
 * follows AiBehaviourDynamicsEntity to read transform, dynamics, racing line and route data, then
 * writes the AI components through SynchronizeMotionData and DataSynchronizationHelpers. Player
 * input data is copied too, but only when both entities carry the needed input components.
 */
using Drasario.DOTS;
using Drasario.GCU3.Ai;
using Drasario.Physics.Dynamics;
using Drasario.RacingLine.DOTS;
using Drasario.Vehicle.DOTS;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Drasario.Ai.DOTS
{
    [UpdateInGroup(typeof(AiSynchronizationSystemGroup))]
    [UpdateAfter(typeof(AiBehavioursInitializationSystem))]
    [UpdateBefore(typeof(AiBehavioursEndInitializationCommandBufferSystem))]
    [BurstCompile]
    public partial struct GCU3AiDataSynchronizationSystem : ISystem
    {
        /// <summary>
        /// Matches entities that have ActivateTag and every AI data component, excluding those
        /// tagged TrafficAiTag; built once in OnCreate and used both as the update requirement and
        /// as the job's iteration set.
        /// </summary>
        EntityQuery _aiEntityQuery;

        /// <summary>
        /// Read-only lookups onto the dynamics entity; they are created in OnCreate and must be
        /// refreshed in OnUpdate before the job is scheduled.
        /// </summary>
        ComponentLookup<VehicleDynamicsComponentData> _dynamicsComponentDataFromEntityRO;
        ComponentLookup<VehicleDynamicsInfosComponentData> _dynamicsInfosComponentDataFromEntityRO;
        ComponentLookup<DynamicsDataBlobContainer> _dynamicsDataBlobContainerFromEntityRO;
        ComponentLookup<LocalToWorld> _localToWorldFromEntityRO;
        // Route Update
        ComponentLookup<RacingLineContainer> _racingLineContainerFromEntityRO;
        /// <summary>
        /// Read-only racing line and route lookups, read from the dynamics entity and copied into
        /// the matching Ai* components.
        /// </summary>
        ComponentLookup<RacingLineRouteStatus> _racingLineRouteStatusFromEntityRO;
        ComponentLookup<RacingLineRegistration> _racingLineRegistrationFromEntityRO;
        ComponentLookup<RacingLineTraveledDistance> _racingLineTraveledDistanceFromEntityRO;
        // Player Inputs Only
        ComponentLookup<PlayerInputControllerComponentData> _playerInputControllerDataFromEntityRO;
        /// <summary>
        /// Read-only lateral deviation lookup, passed with the container and registration into
        /// SynchronizeRacingLineData.
        /// </summary>
        ComponentLookup<RacingLineLateralDeviation> _racingLineLateralDeviationFromEntityRO;

        /// <summary>
        /// Builds the query and all lookups once; every lookup is requested with the read-only
        /// flag, which the [ReadOnly] job fields depend on for parallel scheduling.
        /// </summary>
        public void OnCreate(ref SystemState state)
        {
            // Get only entities that are activated and has an AiMotion component.
            _aiEntityQuery = state.GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<ActivateTag>(),
                    ComponentType.ReadWrite<AiRacingLineContainer>(),
                    ComponentType.ReadWrite<AiRacingLineRegistration>(),
                    ComponentType.ReadWrite<AiRouteStatus>(),
                    ComponentType.ReadWrite<AiRacingLineTraveledDistance>(),
                    ComponentType.ReadWrite<AiLocalToWorld>(),
                    ComponentType.ReadWrite<AiMotion>(),
                    ComponentType.ReadOnly<AiBehaviourDynamicsEntity>()
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<TrafficAiTag>(),
                },
            });

            // OnUpdate is skipped on frames where no entity matches the query, so no empty job is
            // scheduled.
            state.RequireForUpdate(_aiEntityQuery);
            _dynamicsComponentDataFromEntityRO = state.GetComponentLookup<VehicleDynamicsComponentData>(true);
            _dynamicsInfosComponentDataFromEntityRO = state.GetComponentLookup<VehicleDynamicsInfosComponentData>(true);
            _dynamicsDataBlobContainerFromEntityRO = state.GetComponentLookup<DynamicsDataBlobContainer>(true);
            _localToWorldFromEntityRO = state.GetComponentLookup<LocalToWorld>(true);
            // Initialize RacingLine related lookup
            _racingLineContainerFromEntityRO = state.GetComponentLookup<RacingLineContainer>(true);
            _racingLineRouteStatusFromEntityRO = state.GetComponentLookup<RacingLineRouteStatus>(true);
            _racingLineRegistrationFromEntityRO = state.GetComponentLookup<RacingLineRegistration>(true);
            _racingLineLateralDeviationFromEntityRO = state.GetComponentLookup<RacingLineLateralDeviation>(true);
            _racingLineTraveledDistanceFromEntityRO = state.GetComponentLookup<RacingLineTraveledDistance>(true);
            // Initialize Player Only Inputs related lookup
            _playerInputControllerDataFromEntityRO = state.GetComponentLookup<PlayerInputControllerComponentData>(true);
        }

        /// <summary>
        /// Nothing to release: the lookups and query belong to the system state.
        /// </summary>
        public void OnDestroy(ref SystemState state)
        {
        }

        /// <summary>
        /// Lookups go stale between frames, so all ten are refreshed before being copied into the
        /// job.
        /// </summary>
        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Skipping an Update here would make the job use a lookup from an earlier frame, which
            // the Entities safety checks reject.
            _dynamicsComponentDataFromEntityRO.Update(ref state);
            _dynamicsInfosComponentDataFromEntityRO.Update(ref state);
            _dynamicsDataBlobContainerFromEntityRO.Update(ref state);
            _localToWorldFromEntityRO.Update(ref state);
            _racingLineContainerFromEntityRO.Update(ref state);
            _racingLineRouteStatusFromEntityRO.Update(ref state);
            _racingLineRegistrationFromEntityRO.Update(ref state);
            _racingLineLateralDeviationFromEntityRO.Update(ref state);
            _racingLineTraveledDistanceFromEntityRO.Update(ref state);
            _playerInputControllerDataFromEntityRO.Update(ref state);

            // The job is chained after the incoming dependency and stored back into
            // state.Dependency, so later systems in the group wait for it.
            state.Dependency = new SynchronizeAiDataJob
            {
                DynamicsComponentDataFromEntity = _dynamicsComponentDataFromEntityRO,
                DynamicsInfosComponentDataFromEntity = _dynamicsInfosComponentDataFromEntityRO,
                DynamicsDataBlobContainerFromEntityRO = _dynamicsDataBlobContainerFromEntityRO,
                LocalToWorldFromEntity = _localToWorldFromEntityRO,
                PlayerInputControllerDataFromEntity = _playerInputControllerDataFromEntityRO,
                RacingLineContainerFromEntity = _racingLineContainerFromEntityRO,
                RacingLineRegistrationFromEntity = _racingLineRegistrationFromEntityRO,
                RacingLineLateralDeviationFromEntityRO = _racingLineLateralDeviationFromEntityRO,
                RacingLineRouteStatusFromEntity = _racingLineRouteStatusFromEntityRO,
                RacingLineTraveledDistanceFromEntity = _racingLineTraveledDistanceFromEntityRO,

            }.ScheduleParallel(_aiEntityQuery, state.Dependency);
        }

        #region DOTS_Post_Integration
        readonly partial struct SynchronizeAiDataJobAspect : IAspect
        {
            /// <summary>
            /// Required field: the aspect only matches entities with ActivateTag, the same as the
            /// query.
            /// </summary>
            private readonly RefRO<ActivateTag> _activateTagRefRO;
            /// <summary>
            /// Optional, so entities without AiAssistedPlayerInputs still match the aspect; the
            /// reference is then invalid and must not be read or written.
            /// </summary>
            [Optional]
            private readonly RefRW<AiAssistedPlayerInputs> _aiAssistedPlayerInputsRefRW;

            /// <summary>
            /// True only when the entity actually has AiAssistedPlayerInputs; Execute checks it
            /// before using the setter.
            /// </summary>
            public bool HasAiAssistedPlayerInputsRefRO => _aiAssistedPlayerInputsRefRW.IsValid;

            public AiAssistedPlayerInputs AiAssistedPlayerInputs
            {
                // Reads through ValueRO and writes through ValueRW; both need the optional
                // component to exist.
                get => _aiAssistedPlayerInputsRefRW.ValueRO;
                set => _aiAssistedPlayerInputsRefRW.ValueRW = value;
            }
        }
        #endregion // DOTS_Post_Integration

        [BurstCompile]
        partial struct SynchronizeAiDataJob : IJobEntity
        {
            /// <summary>
            /// The job only reads from the dynamics entity, which is why all lookups can be
            /// [ReadOnly] under ScheduleParallel.
            /// </summary>
            [ReadOnly] public ComponentLookup<VehicleDynamicsComponentData> DynamicsComponentDataFromEntity;
            [ReadOnly] public ComponentLookup<VehicleDynamicsInfosComponentData> DynamicsInfosComponentDataFromEntity;
            [ReadOnly] public ComponentLookup<DynamicsDataBlobContainer> DynamicsDataBlobContainerFromEntityRO;
            [ReadOnly] public ComponentLookup<LocalToWorld> LocalToWorldFromEntity;
            // Route Update
            [ReadOnly] public ComponentLookup<RacingLineContainer> RacingLineContainerFromEntity;
            [ReadOnly] public ComponentLookup<RacingLineRouteStatus> RacingLineRouteStatusFromEntity;
            [ReadOnly] public ComponentLookup<RacingLineRegistration> RacingLineRegistrationFromEntity;
            [ReadOnly] public ComponentLookup<RacingLineTraveledDistance> RacingLineTraveledDistanceFromEntity;
            [ReadOnly] public ComponentLookup<RacingLineLateralDeviation> RacingLineLateralDeviationFromEntityRO;
            // Player Inputs Only
            [ReadOnly] public ComponentLookup<PlayerInputControllerComponentData> PlayerInputControllerDataFromEntity;

            /// <summary>
            /// Runs once per matched AI entity; aiBehaviourDynamicsEntity.value is the source
            /// entity for every lookup below.
            /// </summary>
            [BurstCompile]
            public void Execute
            (
                ref AiRacingLineContainer aiRacingLineContainer,
                ref AiRouteStatus aiRouteStatus,
                ref AiRacingLineRegistration aiRacingLineRegistration,
                ref AiRacingLineTraveledDistance aiRacingLineTraveledDistance,
                ref AiLocalToWorld aiLocalToWorld,
                ref AiMotion aiMotion,
                in AiBehaviourDynamicsEntity aiBehaviourDynamicsEntity,
                SynchronizeAiDataJobAspect synchronizeAiDataJobAspect
            )
            {
                // Only RacingLineContainer is checked; the indexers below expect the dynamics
                // entity to carry all the other looked-up components as well.
                if (!RacingLineContainerFromEntity.HasComponent(aiBehaviourDynamicsEntity.value))
                {
                    // On return the AI components keep the values from the last frame they were
                    // synchronized.
                    return;
                }

                // The previous route status is saved here because aiRouteStatus is an out argument
                // below and is overwritten there, yet SynchronizeRouteData still takes the old
                // value as input.
                var status = aiRouteStatus;

                var localToWorld = LocalToWorldFromEntity[aiBehaviourDynamicsEntity.value];
                var racingLineContainer = RacingLineContainerFromEntity[aiBehaviourDynamicsEntity.value];
                var racingLineRegistration = RacingLineRegistrationFromEntity[aiBehaviourDynamicsEntity.value];
                var racingLineLateralDeviation = RacingLineLateralDeviationFromEntityRO[aiBehaviourDynamicsEntity.value];
                var routeStatus = RacingLineRouteStatusFromEntity[aiBehaviourDynamicsEntity.value];
                var racingLineTraveledDistance = RacingLineTraveledDistanceFromEntity[aiBehaviourDynamicsEntity.value];
                var dynamicsComponentData = DynamicsComponentDataFromEntity[aiBehaviourDynamicsEntity.value];
                var dynamicsInfosComponentData = DynamicsInfosComponentDataFromEntity[aiBehaviourDynamicsEntity.value];
                // Motion and transform first, then racing line, then route, each writing straight
                // into the job's ref components.
                SynchronizeMotionData(dynamicsComponentData, dynamicsInfosComponentData.NativeVehicleDynamicsInfos, localToWorld, out aiLocalToWorld, out aiMotion);
                DataSynchronizationHelpers.SynchronizeRacingLineData(racingLineContainer, racingLineRegistration, racingLineLateralDeviation, out aiRacingLineContainer, out aiRacingLineRegistration);
                DataSynchronizationHelpers.SynchronizeRouteData(status, racingLineTraveledDistance, routeStatus, out aiRouteStatus, out aiRacingLineTraveledDistance);

                // Requires input data on the dynamics entity and the optional
                // AiAssistedPlayerInputs on the AI entity; if either is missing, the AI inputs are
                // left untouched.
                if (PlayerInputControllerDataFromEntity.HasComponent(aiBehaviourDynamicsEntity.value) && synchronizeAiDataJobAspect.HasAiAssistedPlayerInputsRefRO)
                {
                    var playerInputControllerData = PlayerInputControllerDataFromEntity[aiBehaviourDynamicsEntity.value];
                    var aiAssistedPlayerInputs = new AiAssistedPlayerInputs();
                    DataSynchronizationHelpers.SynchronizePlayerInputData(playerInputControllerData, out aiAssistedPlayerInputs);
                    // Written back through the aspect's setter, which stores into the entity's
                    // component via ValueRW.
                    synchronizeAiDataJobAspect.AiAssistedPlayerInputs = aiAssistedPlayerInputs;
                }
            }

            /// <summary>
            /// Fills AiLocalToWorld from the dynamics entity's LocalToWorld and builds AiMotion
            /// from world-space dynamics, plus forward components taken from the inverse transform.
            /// </summary>
            private void SynchronizeMotionData(in VehicleDynamicsComponentData nativeDynamics, in NativeVehicleDynamicsInfos nativeDynamicsInfos, in LocalToWorld localToWorld, out AiLocalToWorld aiLocalToWorld, out AiMotion aiMotion)
            {
                aiLocalToWorld = new AiLocalToWorld() { value = localToWorld.Value };
                // A fresh AiMotion each call, so any field not assigned below is left at its
                // default value.
                aiMotion = new AiMotion();

                // The inverse of the local-to-world matrix maps world vectors into the vehicle's
                // local frame; the z component of GetRelativeDirection's result is stored as
                // longitudinal velocity.
                var unscalledWorldToLocal = math.inverse(aiLocalToWorld.value);

                aiMotion.longitudinalVelocity = Drasario.DOTS.MathUtils.GetRelativeDirection(unscalledWorldToLocal,
                    nativeDynamics.NativeVehicleDynamics.Velocity).z;
                // The same inverse is computed again here and used the same way on the linear
                // acceleration.
                var worldToLocal = math.inverse(aiLocalToWorld.value);
                aiMotion.longitudinalAcceleration = Drasario.DOTS.MathUtils.GetRelativeDirection(worldToLocal,
                    nativeDynamicsInfos.LinearAcceleration).z;

                // These values are copied unchanged in world space, unlike the two longitudinal
                // values above.
                aiMotion.linearVelocity = nativeDynamics.NativeVehicleDynamics.Velocity;
                aiMotion.linearAcceleration = nativeDynamicsInfos.LinearAcceleration;
                aiMotion.angularVelocity = nativeDynamics.NativeVehicleDynamics.AngularVelocity;
                aiMotion.angularAcceleration = nativeDynamicsInfos.AngularAcceleration;
                aiMotion.slipAngle = nativeDynamics.NativeVehicleDynamics.SlipAngle;
                // Reset to 1.0 on every synchronization, so any other value set on AiMotion does
                // not outlast a frame.
                aiMotion.maxVelocityScale = 1.0f;
                aiMotion.maxHorizontalSpeed = nativeDynamics.NativeVehicleDynamics.MaxVelocity;
                aiMotion.invMass = nativeDynamics.NativeVehicleDynamics.InvMass;
            }
        }
    }
}
