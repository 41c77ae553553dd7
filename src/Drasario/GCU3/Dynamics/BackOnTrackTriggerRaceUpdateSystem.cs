/*
 * For each active vehicle with back-on-track trigger and execution state, car and vehicle dynamics
 * and a registered racing line, runs the trigger's Update in a Burst-compiled parallel job. The
 * job updates the trigger and writes into the same entity's execution context. The system is first
 * in its context group and runs before the back-on-track execution system, so that system reads
 * the context after the trigger has written it this frame.
 */
using Drasario.DOTS;
using Drasario.RacingLine.DOTS;
using Drasario.Vehicle.DOTS;
using Unity.Burst;
using Unity.Entities;
using Unity.Collections;

namespace Drasario.GCU3.Dynamics
{
    [UpdateInGroup(typeof(ContextSystemGroup), OrderFirst = true)]
    [UpdateBefore(typeof(BackOnTrackExecutionUpdateSystem))]
    [BurstCompile]
    public partial struct BackOnTrackTriggerRaceUpdateSystem : ISystem
    {
        /// <summary>
        /// Built once in OnCreate and used for both RequireForUpdate and ScheduleParallel, so the
        /// job runs only on entities that have every listed component.
        /// </summary>
        EntityQuery _vehicleQuery;

        public void OnCreate(ref SystemState systemState)
        {
            // Trigger and execution context are requested read-write because the job changes both
            // through ref; the other components are only read.
            _vehicleQuery = systemState.GetEntityQuery(new EntityQueryBuilder(Allocator.Temp)
                .WithAll<ActivateTag>()
                .WithAllRW<BackOnTrackTriggerRaceComponentData>()
                .WithAllRW<BackOnTrackExecutionContextComponentData>()
                .WithAll<CarDynamicsComponentData>()
                .WithAll<VehicleDynamicsComponentData>()
                .WithAll<RacingLineContainer>()
                .WithAll<RacingLineRegistration>()
                .Build(ref systemState));
            systemState.RequireForUpdate(_vehicleQuery);
            // GetSingleton in OnUpdate would throw without this singleton, so the system does not
            // update until one exists.
            systemState.RequireForUpdate<FixedDeltaTimeComponentData>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState systemState)
        {
            var fixedDeltaTimeComponentData = SystemAPI.GetSingleton<FixedDeltaTimeComponentData>();
            var backOnTrackTriggerRaceUpdateJob = new BackOnTrackTriggerRaceUpdateJob
            {
                DeltaTime = fixedDeltaTimeComponentData.DeltaTime,
            };
            // Chaining on the existing Dependency makes this job wait for earlier jobs on these
            // components, and makes later systems wait for it.
            systemState.Dependency = backOnTrackTriggerRaceUpdateJob.ScheduleParallel(_vehicleQuery, systemState.Dependency);
        }

        [BurstCompile]
        private partial struct BackOnTrackTriggerRaceUpdateJob : IJobEntity
        {
            [ReadOnly]
            internal float DeltaTime;

            public void Execute(ref BackOnTrackTriggerRaceComponentData backOnTrackTriggerRaceComponentData,
                ref BackOnTrackExecutionContextComponentData backOnTrackExecutionContextComponentData,
                in CarDynamicsComponentData carDynamicsComponentData,
                in VehicleDynamicsComponentData vehicleDynamicsComponentData,
                in RacingLineContainer racingLineContainer,
                in RacingLineRegistration racingLineRegistration)
            {
                backOnTrackTriggerRaceComponentData.NativeBackOnTrackTriggerRace.Update(
                    ref backOnTrackExecutionContextComponentData.NativeBackOnTrackExecutionContext,
                    in carDynamicsComponentData.NativeCarDynamics,
                    in vehicleDynamicsComponentData.NativeVehicleDynamics,
                    in racingLineContainer,
                    in racingLineRegistration.value,
                    DeltaTime);
            }
        }
    }
}
