/*
 * On each fixed step, schedules a parallel job over active entities that hold drift context, car
 * dynamics and vehicle dynamics data. For each entity the job calls the drift context's native
 * Update, passing both dynamics and the fixed delta time. The system runs only when such entities
 * exist and the fixed delta time singleton is present.
 */
using Drasario.DOTS;

using Unity.Burst;
using Unity.Collections;
using Unity.Entities;

namespace Drasario.Vehicle.DOTS
{
    /// <summary>
    /// Advances the drift context of each active vehicle on the fixed step; runs after yaw damping
    /// and before the air context, as those systems ask.
    /// </summary>
    [UpdateInGroup(typeof(ContextSystemGroup))]
    [BurstCompile]
    partial struct DriftContextUpdateSystem : ISystem
    {
        private EntityQuery _vehicleQuery;

        public void OnCreate(ref SystemState systemState)
        {
            // All three data components are requested read-write because the job passes them by
            // ref into Update.
            _vehicleQuery = systemState.GetEntityQuery(
                ComponentType.ReadOnly<ActivateTag>(),
                ComponentType.ReadWrite<DriftContextComponentData>(),
                ComponentType.ReadWrite<CarDynamicsComponentData>(),
                ComponentType.ReadWrite<VehicleDynamicsComponentData>());

            systemState.RequireForUpdate(_vehicleQuery);
            // Ensures that GetSingleton in OnUpdate finds the singleton instead of throwing.
            systemState.RequireForUpdate<FixedDeltaTimeComponentData>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState systemState)
        {
            var job = new DriftContextUpdateJob
            {
                DeltaTime = SystemAPI.GetSingleton<FixedDeltaTimeComponentData>().DeltaTime
            };
            // Runs over _vehicleQuery, so only entities with ActivateTag are updated, and it is
            // chained after earlier jobs through the system dependency.
            systemState.Dependency = job.ScheduleParallel(_vehicleQuery, systemState.Dependency);
        }

        [BurstCompile]
        partial struct DriftContextUpdateJob : IJobEntity
        {
            /// <summary>
            /// Read once from the singleton when the job is built, so every entity advances by the
            /// same step.
            /// </summary>
            [ReadOnly] internal float DeltaTime;

            public void Execute(
                ref CarDynamicsComponentData carDynamicsComponentData,
                ref VehicleDynamicsComponentData vehicleDynamicsComponentData,
                ref DriftContextComponentData driftContextComponentData)
            {
                driftContextComponentData.NativeDriftContext.Update(
                    ref carDynamicsComponentData.NativeCarDynamics,
                    ref vehicleDynamicsComponentData.NativeVehicleDynamics,
                    DeltaTime);
            }
        }
    }
}
