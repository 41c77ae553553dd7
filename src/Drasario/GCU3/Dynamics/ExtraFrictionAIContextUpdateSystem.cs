/*
 * Each frame, runs the extra-friction context update for every activated vehicle that has both the
 * context and vehicle dynamics and no player input controller, so that only AI vehicles receive
 * the speed-dependent friction. OnCreate builds the query and read-write type handles. OnUpdate
 * refreshes the handles, reads the fixed step length from a singleton and schedules a parallel
 * chunk job. The job copies each entity's two components, lets the native context update them
 * together, and writes both copies back.
 */
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;

using Drasario.DOTS;
using Drasario.Vehicle.DOTS;

namespace Drasario
{
    namespace GCU3
    {
        namespace Dynamics
        {
            [UpdateInGroup(typeof(PreDynamicsContextSystemGroup))]
            [BurstCompile]
            public partial struct ExtraFrictionAIContextUpdateSystem : ISystem
            {
                /// <summary>
                /// Matches entities with ActivateTag and both components, and excludes any entity
                /// carrying PlayerInputControllerComponentData.
                /// </summary>
                EntityQuery _vehicleQuery;
                ComponentTypeHandle<ExtraFrictionAIContextComponentData> _extraFrictionAIContextComponentDataTypeRW;
                ComponentTypeHandle<VehicleDynamicsComponentData> _vehicleDynamicsComponentDataTypeRW;

                public void OnCreate(ref SystemState state)
                {
                    _vehicleQuery = state.GetEntityQuery(
                        ComponentType.ReadOnly<ActivateTag>(),
                        ComponentType.ReadWrite<ExtraFrictionAIContextComponentData>(),
                        ComponentType.ReadWrite<VehicleDynamicsComponentData>(),
                        ComponentType.Exclude<Drasario.Vehicle.DOTS.PlayerInputControllerComponentData>());

                    // Passing false requests read-write access, which the job needs because it
                    // writes both components back.
                    _extraFrictionAIContextComponentDataTypeRW = state.GetComponentTypeHandle<ExtraFrictionAIContextComponentData>(false);
                    _vehicleDynamicsComponentDataTypeRW = state.GetComponentTypeHandle<VehicleDynamicsComponentData>(false);

                    // OnUpdate is skipped when no entity matches the query.
                    state.RequireForUpdate(_vehicleQuery);
                }

                [BurstCompile]
                public void OnUpdate(ref SystemState systemState)
                {
                    // Without the fixed delta time singleton, no job is scheduled and no context
                    // state advances that frame.
                    if (!SystemAPI.TryGetSingleton<FixedDeltaTimeComponentData>(out var fixedDeltaTimeComponentData))
                    {
                        return;
                    }

                    // Cached type handles have to be refreshed each update before a job uses them;
                    // otherwise they can refer to stale chunk layouts after structural changes.
                    _extraFrictionAIContextComponentDataTypeRW.Update(ref systemState);
                    _vehicleDynamicsComponentDataTypeRW.Update(ref systemState);

                    var extraFrictionAIContextUpdateJob = new ExtraFrictionAIContextUpdateJob()
                    {
                        ExtraFrictionAIContextComponentDataTypeRW = _extraFrictionAIContextComponentDataTypeRW,
                        VehicleDynamicsComponentDataTypeRW = _vehicleDynamicsComponentDataTypeRW,
                        DeltaTime = fixedDeltaTimeComponentData.DeltaTime
                    };

                    // Chained after the existing dependency; chunks run in parallel, and each
                    // entity touches only its own two components.
                    systemState.Dependency = extraFrictionAIContextUpdateJob.ScheduleParallel(_vehicleQuery, systemState.Dependency);
                }

                public struct ExtraFrictionAIContextUpdateJob : IJobChunk
                {
                    internal ComponentTypeHandle<ExtraFrictionAIContextComponentData> ExtraFrictionAIContextComponentDataTypeRW;
                    internal ComponentTypeHandle<VehicleDynamicsComponentData> VehicleDynamicsComponentDataTypeRW;
                    [ReadOnly]
                    internal float DeltaTime;

                    public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
                    {
                        NativeArray<ExtraFrictionAIContextComponentData> extraFrictionAIContextComponentDatas = chunk.GetNativeArray(ref ExtraFrictionAIContextComponentDataTypeRW);
                        NativeArray<VehicleDynamicsComponentData> vehicleDynamicsComponentDatas = chunk.GetNativeArray(ref VehicleDynamicsComponentDataTypeRW);

                        var chunkEntityCount = chunk.Count;
                        for (int i = 0; i < chunkEntityCount; i++)
                        {
                            // Indexing a NativeArray returns a copy of the struct, so changes are
                            // made on these locals.
                            ExtraFrictionAIContextComponentData extraFrictionAIContextComponentData = extraFrictionAIContextComponentDatas[i];
                            VehicleDynamicsComponentData vehicleDynamicsComponentData = vehicleDynamicsComponentDatas[i];

                            // May change the context's state and, when activated, the extra
                            // friction fields of the vehicle dynamics copy.
                            extraFrictionAIContextComponentData.NativeExtraFrictionAIContext.Update(ref vehicleDynamicsComponentData.NativeVehicleDynamics, DeltaTime);

                            // Both writes are needed; without them the state change and the
                            // friction values would be lost with the local copies.
                            extraFrictionAIContextComponentDatas[i] = extraFrictionAIContextComponentData;
                            vehicleDynamicsComponentDatas[i] = vehicleDynamicsComponentData;
                        }
                    }
                }
            }
        }
    }
}
