/*
 * Advances the air context of every active vehicle once per fixed step in a parallel job. OnCreate
 * builds a query over vehicles that carry the activation tag and the air, car and vehicle dynamics
 * components. OnUpdate reads the fixed delta time singleton, copies it into the job and chains the
 * job onto the system's dependency. The attributes place the system in the context group, after
 * the drift context system.
 */
using Drasario.DOTS;

using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;

namespace Drasario.Vehicle.DOTS
{
    [UpdateInGroup(typeof(ContextSystemGroup))]
    [UpdateAfter(typeof(DriftContextUpdateSystem))]
    [BurstCompile]
    partial struct AirContextUpdateSystem : ISystem
    {
        private EntityQuery _vehicleQuery;
        
        /// <summary>
        /// Called when the system is created.
        /// </summary>
        /// <param name="systemState">The system state of the current system being created.</param>
        public void OnCreate(ref SystemState systemState)
        {
            // ActivateTag is only read, so it filters the query to tagged vehicles. The three data
            // components are read-write because the job passes them by ref.
            _vehicleQuery = systemState.GetEntityQuery(
                ComponentType.ReadOnly<ActivateTag>(),
                ComponentType.ReadWrite<AirContextComponentData>(),
                ComponentType.ReadWrite<CarDynamicsComponentData>(),
                ComponentType.ReadWrite<VehicleDynamicsComponentData>());

            // With these two requirements the system skips its update when no vehicle matches or
            // no fixed delta time singleton exists, so GetSingleton in OnUpdate always finds one.
            systemState.RequireForUpdate(_vehicleQuery);
            systemState.RequireForUpdate<FixedDeltaTimeComponentData>();
        }

        /// <summary>
        /// Called when the system is updated.
        /// </summary>
        /// <param name="systemState">The system state of the current system being updated.</param>
        [BurstCompile]
        public void OnUpdate(ref SystemState systemState)
        {
            var job = new AirContextUpdateJob
            {
                DeltaTime = SystemAPI.GetSingleton<FixedDeltaTimeComponentData>().DeltaTime
            };

            // Writing the handle back into Dependency makes later systems that touch these
            // components wait for this job.
            systemState.Dependency = job.ScheduleParallel(_vehicleQuery, systemState.Dependency);
        }
        
        /// <summary>
        /// Job for updating <see cref="AirContextUpdateSystem"/>
        /// </summary>
        [BurstCompile]
        partial struct AirContextUpdateJob : IJobEntity
        {
            [ReadOnly] internal float DeltaTime;

            [BurstCompile]
            public void Execute(
                ref CarDynamicsComponentData carDynamicsComponentData,
                ref VehicleDynamicsComponentData vehicleDynamicsComponentData,
                ref AirContextComponentData airContextComponentData)
            {
                // The car and vehicle dynamics are passed by ref, so Update can change them as
                // well as the air context.
                airContextComponentData.NativeAirContext.Update(
                    ref carDynamicsComponentData.NativeCarDynamics,
                    ref vehicleDynamicsComponentData.NativeVehicleDynamics, 
                    DeltaTime);
            }
        }
    }
}
