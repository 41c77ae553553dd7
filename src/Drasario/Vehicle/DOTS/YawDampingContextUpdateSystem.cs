/*
 * Advances every active vehicle's yaw damping context once per fixed step. It runs inside
 * ContextSystemGroup before DriftContextUpdateSystem. It reads the fixed delta time singleton and
 * schedules a parallel job over entities that have ActivateTag, yaw damping context, car dynamics
 * and vehicle dynamics components. Removing ActivateTag from a vehicle therefore excludes it from
 * this update.
 */
using Drasario.DOTS;
using Drasario.Physics.DOTS;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;

namespace Drasario.Vehicle.DOTS
{
    [UpdateInGroup(typeof(ContextSystemGroup))]
    [UpdateBefore(typeof(DriftContextUpdateSystem))]
    [BurstCompile]
    internal partial struct YawDampingContextUpdateSystem : ISystem
    {
        private EntityQuery _vehicleQuery;

        #region Methods

        public void OnCreate(ref SystemState systemState)
        {
            _vehicleQuery = systemState.GetEntityQuery(
                ComponentType.ReadOnly<ActivateTag>(),
                ComponentType.ReadWrite<YawDampingContextComponentData>(),
                ComponentType.ReadOnly<CarDynamicsComponentData>(),
                ComponentType.ReadWrite<VehicleDynamicsComponentData>());

            // With these requirements OnUpdate is skipped when no vehicle matches or the delta
            // time singleton is absent, so GetSingleton always finds one.
            systemState.RequireForUpdate(_vehicleQuery);
            systemState.RequireForUpdate<FixedDeltaTimeComponentData>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState systemState)
        {
            // Retrieving fixed delta time singleton
            FixedDeltaTimeComponentData fixedDeltaTimeComponentData = SystemAPI.GetSingleton<FixedDeltaTimeComponentData>();

            YawDampingContextUpdateJob updateYawDampingContextJob = new()
            {
                DeltaTime = fixedDeltaTimeComponentData.DeltaTime
            };

            // Chaining on Dependency makes the job wait for earlier jobs touching these
            // components, and makes later systems wait for this job.
            systemState.Dependency = updateYawDampingContextJob.ScheduleParallel(_vehicleQuery, systemState.Dependency);
        }

        #endregion

        #region Jobs

        [BurstCompile]
        private partial struct YawDampingContextUpdateJob : IJobEntity
        {
            [ReadOnly]
            internal float DeltaTime;

            [BurstCompile]
            public void Execute(ref VehicleDynamicsComponentData vehicleDynamicsComponentData, ref YawDampingContextComponentData YawDampingContextComponentData, in CarDynamicsComponentData carDynamicsComponentData)
            {
                // Vehicle dynamics are passed by ref, so the context update can change them, while
                // car dynamics are only read.
                YawDampingContextComponentData.NativeYawDampingContext.Update(ref vehicleDynamicsComponentData.NativeVehicleDynamics, carDynamicsComponentData.NativeCarDynamics, DeltaTime);
            }
        }
        #endregion
    }
}
