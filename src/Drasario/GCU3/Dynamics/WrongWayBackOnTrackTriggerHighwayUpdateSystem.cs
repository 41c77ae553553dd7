/*
 * Advances the wrong-way back-on-track trigger on each update for every active vehicle that
 * carries dynamics and racing-line data. OnCreate builds the vehicle query and declares what the
 * system needs, OnUpdate reads the fixed delta time singleton, and a parallel job passes each
 * entity's trigger its back-on-track execution context by reference along with read-only car
 * dynamics, vehicle dynamics, racing line container and registration. The attributes place it
 * first in ContextSystemGroup, ahead of BackOnTrackExecutionUpdateSystem.
 */
using Drasario.DOTS;
using Drasario.RacingLine.DOTS;
using Drasario.Vehicle.DOTS;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;

namespace Drasario.GCU3.Dynamics
{
    [UpdateInGroup(typeof(ContextSystemGroup), OrderFirst = true)]
    [UpdateBefore(typeof(BackOnTrackExecutionUpdateSystem))]
    [BurstCompile]
    public partial struct WrongWayBackOnTrackTriggerHighwayUpdateSystem : ISystem
    {
        private EntityQuery _vehicleQuery;
        public void OnCreate(ref SystemState systemState) {
            // ActivateTag is in the query but not among Execute's parameters, so it only filters:
            // entities without it are skipped.
            _vehicleQuery = systemState.GetEntityQuery(
                ComponentType.ReadOnly<ActivateTag>(),
                ComponentType.ReadWrite<WrongWayBackOnTrackTriggerHighwayComponentData>(),
                ComponentType.ReadWrite<BackOnTrackExecutionContextComponentData>(),
                ComponentType.ReadOnly<CarDynamicsComponentData>(),
                ComponentType.ReadOnly<VehicleDynamicsComponentData>(),
                ComponentType.ReadOnly<RacingLineContainer>(),
                ComponentType.ReadOnly<RacingLineRegistration>()
            );
            // Until a matching vehicle and the delta time singleton both exist, OnUpdate does not
            // run, which lets GetSingleton below assume the singleton is present.
            systemState.RequireForUpdate(_vehicleQuery);
            systemState.RequireForUpdate<FixedDeltaTimeComponentData>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState systemState) {
            var fixedDeltaTimeComponentData = SystemAPI.GetSingleton<FixedDeltaTimeComponentData>();
            var wrongBackOnTrackTriggerHighwayUpdateJob = new WrongBackOnTrackTriggerHighwayUpdateJob {
                DeltaTime = fixedDeltaTimeComponentData.DeltaTime
            };
            // Chaining on Dependency makes the job wait for earlier jobs touching these
            // components, and later systems wait on it in turn.
            systemState.Dependency = wrongBackOnTrackTriggerHighwayUpdateJob.ScheduleParallel(_vehicleQuery, systemState.Dependency);
        }

        [BurstCompile]
        private partial struct WrongBackOnTrackTriggerHighwayUpdateJob : IJobEntity {
            /// <summary>
            /// Set once per update, so every entity steps by the same delta.
            /// </summary>
            [ReadOnly] internal float DeltaTime;

            [BurstCompile]
            public void Execute(
                ref WrongWayBackOnTrackTriggerHighwayComponentData wrongWayBackOnTrackTriggerHighwayComponentData,
                ref BackOnTrackExecutionContextComponentData backOnTrackExecutionContextComponentData,
                in CarDynamicsComponentData carDynamicsComponentData,
                in VehicleDynamicsComponentData vehicleDynamicsComponentData,
                in RacingLineContainer racingLineContainer,
                in RacingLineRegistration racingLineRegistration
            ) {
                wrongWayBackOnTrackTriggerHighwayComponentData.NativeBackOnTrackTriggerHighway.Update(
                    ref backOnTrackExecutionContextComponentData.NativeBackOnTrackExecutionContext,
                    in carDynamicsComponentData.NativeCarDynamics,
                    in vehicleDynamicsComponentData.NativeVehicleDynamics,
                    in racingLineContainer,
                    in racingLineRegistration.value,
                    DeltaTime
                );
            }
        }
    }
}
