/*
 * Each frame, advances the grazing context on each entity that has both the activation tag and the
 * grazing context component by one fixed time step. OnUpdate reads the step from the fixed delta
 * time singleton. It then schedules a parallel entity job that calls Update on each matching
 * component's context.
 */
using Drasario.DOTS;
using Drasario.Vehicle.DOTS;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.GCU3.Dynamics.System
{
    [UpdateInGroup(typeof(ContextSystemGroup))]
    [BurstCompile]
    public partial struct GrazingContextUpdateSystem : ISystem
    {
        private EntityQuery _vehicleQuery;

        public void OnCreate(ref SystemState state)
        {
            _vehicleQuery = state.GetEntityQuery(ComponentType.ReadOnly<ActivateTag>(),
                ComponentType.ReadWrite<GrazingContextComponentData>());
            state.RequireForUpdate(_vehicleQuery);
            // Update is skipped when the singleton is missing, so GetSingleton in OnUpdate has a
            // value to read.
            state.RequireForUpdate<FixedDeltaTimeComponentData>();
        }
        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var fixedDeltaTimeComponentData = SystemAPI.GetSingleton<FixedDeltaTimeComponentData>();
            var contextUpdateJob = new GrazingContextUpdateJob()
            {
                DeltaTime = fixedDeltaTimeComponentData.DeltaTime
            };
            // Chaining onto and storing state.Dependency orders this job after earlier writers and
            // before later readers of these components.
            state.Dependency = contextUpdateJob.ScheduleParallel(_vehicleQuery, state.Dependency);
            
        }

        [BurstCompile]
        partial struct GrazingContextUpdateJob : IJobEntity
        {
            [ReadOnly]
            internal float DeltaTime;

            [BurstCompile]
            public void Execute(ref GrazingContextComponentData grazingContextComponentData)
            {
                grazingContextComponentData.NativeGrazingContext.Update(DeltaTime);
            }
        }
    }
}
