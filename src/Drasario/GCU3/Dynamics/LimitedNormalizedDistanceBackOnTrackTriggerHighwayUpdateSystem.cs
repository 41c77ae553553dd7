/*
 * Once per frame, for each entity with an ActivateTag and the listed components, a parallel job
 * calls Update on the entity's limited normalized-distance trigger highway. The call gets the
 * vehicle's back-on-track execution context, its dynamics and its racing-line container,
 * registration, lap and normalized traveled distance. The attributes run it first in
 * ContextSystemGroup, after the distance and wrong-way highway systems and before
 * BackOnTrackExecutionUpdateSystem.
 */
using System.Diagnostics.CodeAnalysis;
using Unity.Assertions;
using Unity.Burst;
using Unity.Entities;
using Unity.Physics;
using Unity.Mathematics;
using Unity.Burst.Intrinsics;
using Drasario.DOTS;
using Drasario.Vehicle.DOTS;
using Drasario.RacingLine.DOTS;

using RaycastHit = UnityEngine.RaycastHit;

namespace Drasario.GCU3.Dynamics
{
    [UpdateInGroup(typeof(ContextSystemGroup), OrderFirst = true)]
    [UpdateBefore(typeof(BackOnTrackExecutionUpdateSystem))]
    // Runs after the highway triggers, so it limits the requests they raise this frame.
    [UpdateAfter(typeof(DistanceBackOnTrackTriggerHighwayUpdateSystem))]
    [UpdateAfter(typeof(WrongWayBackOnTrackTriggerHighwayUpdateSystem))]
    [BurstCompile]
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public partial struct LimitedNormalizedDistanceBackOnTrackTriggerHighwayUpdateSystem : ISystem
    {
        /// <summary>
        /// Built once in OnCreate. It is both the update requirement and the job's entity filter,
        /// so ActivateTag limits which entities are processed even though Execute never reads it.
        /// </summary>
        private EntityQuery _vehicleQuery;

        public void OnCreate(ref SystemState systemState)
        {
            _vehicleQuery = systemState.GetEntityQuery(
                ComponentType.ReadOnly<ActivateTag>(),
                ComponentType.ReadWrite<LimitedNormalizedDistanceBackOnTrackTriggerHighwayComponentData>(),
                ComponentType.ReadWrite<BackOnTrackExecutionContextComponentData>(),
                ComponentType.ReadOnly<VehicleDynamicsComponentData>(),
                ComponentType.ReadOnly<RacingLineContainer>(),
                ComponentType.ReadOnly<RacingLineRegistration>(),
                ComponentType.ReadOnly<RacingLineLap>(),
                ComponentType.ReadOnly<RacingLineNormalizedTraveledDistance>()
            );
            // OnUpdate is skipped on frames where no entity matches all eight components.
            systemState.RequireForUpdate(_vehicleQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState systemState)
        {
            // Passing the incoming Dependency makes the job wait for earlier jobs on these
            // components, and storing the result makes later systems wait for it. With
            // [WithoutDefaultQuery], the job uses _vehicleQuery, whose components must cover every
            // Execute parameter.
            systemState.Dependency = new LimitedNormalizedDistanceBackOnTrackTriggerHighwayUpdateJob().ScheduleParallel(_vehicleQuery, systemState.Dependency);
        }

        [BurstCompile]
        [WithoutDefaultQuery]
        [SuppressMessage("ReSharper", "InconsistentNaming")]
        private partial struct LimitedNormalizedDistanceBackOnTrackTriggerHighwayUpdateJob : IJobEntity
        {
            [BurstCompile]
            public void Execute(
                ref LimitedNormalizedDistanceBackOnTrackTriggerHighwayComponentData LimitedNormalizedDistanceBackOnTrackTriggerHighwayComponentData,
                ref BackOnTrackExecutionContextComponentData backOnTrackExecutionContextComponentData,
                in VehicleDynamicsComponentData vehicleDynamicsComponentData,
                in RacingLineContainer racingLineContainer,
                in RacingLineRegistration racingLineRegistration,
                in RacingLineLap racingLineLap,
                in RacingLineNormalizedTraveledDistance racingLineNormalizedTraveled
            )
            {
                // The highway and the context are both ref parameters, so state changed by Update
                // stays in that entity's own components. Entities never share them, so parallel
                // chunks don't contend.
                LimitedNormalizedDistanceBackOnTrackTriggerHighwayComponentData.NativeLimitedNormalizedDistanceBackOnTrackTriggerHighway.Update(
                    ref backOnTrackExecutionContextComponentData.NativeBackOnTrackExecutionContext,
                    vehicleDynamicsComponentData.NativeVehicleDynamics,
                    racingLineContainer,
                    racingLineRegistration.value,
                    racingLineLap,
                    racingLineNormalizedTraveled
                );
            }
        }
    }
}
