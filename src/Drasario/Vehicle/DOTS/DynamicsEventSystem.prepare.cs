/*
 * Gathers per-vehicle dynamics state after each fixed step into four event lists (aero, axle,
 * engine and gear box) held by DynamicsEventUpdateSystem. OnCreate looks that system up and builds
 * one query per event kind; each query requires ActivateTag plus the matching event component.
 * OnUpdate asks the event system for one parallel writer per kind, sized from that query's entity
 * count. It then schedules one Burst chunk job per kind, chained through Dependency, and each job
 * appends event args built from the entity's dynamics components. The final job handle is handed
 * back to the event system.
 */
using Drasario.DOTS;
using Drasario.Physics.Dynamics;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Physics.Systems;

namespace Drasario.Vehicle.DOTS
{
    /// <summary>
    /// Within each fixed simulation step, this system is ordered after DynamicsLateUpdateSystem and
    /// after the whole physics group, so it reads the dynamics components once both have run for
    /// that step.
    /// </summary>
    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
    [UpdateAfter(typeof(DynamicsLateUpdateSystem))]
    [UpdateAfter(typeof(PhysicsSystemGroup))]
    public class DynamicsPrepareEventSystem : SystemBase
    {
        /// <summary>
        /// Holds the event lists these jobs fill, and receives the job handle that covers the
        /// writes.
        /// </summary>
        private DynamicsEventUpdateSystem _dynamicsEventUpdateSystem;

        /// <summary>
        /// The four queries differ only in their event component. Aero alone omits
        /// CarDynamicsComponentData, because its job reads only vehicle dynamics.
        /// </summary>
        private EntityQuery _aeroEventEntityQuery;
        private EntityQuery _axleEventEntityQuery;
        private EntityQuery _engineEventEntityQuery;
        private EntityQuery _gearBoxEventEntityQuery;

        /// <summary>
        /// Read-only handles are created once and shared by all jobs that need them. They must be
        /// refreshed in every OnUpdate before use.
        /// </summary>
        private ComponentTypeHandle<CarDynamicsComponentData> _carDynamicsComponentDataTypeRO;
        private ComponentTypeHandle<VehicleDynamicsComponentData> _vehicleDynamicsComponentDataTypeRO;

        protected override void OnCreate()
        {
            base.OnCreate();

            // GetExistingSystemManaged returns null if the event update system does not exist in
            // this World yet. In that case OnUpdate would fail on its first call.
            _dynamicsEventUpdateSystem = World.GetExistingSystemManaged<DynamicsEventUpdateSystem>();

            _aeroEventEntityQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<VehicleDynamicsComponentData>(),
                    ComponentType.ReadOnly<AeroEventComponentData>(),
                    ComponentType.ReadOnly<ActivateTag>()
                }
            });

            _axleEventEntityQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<CarDynamicsComponentData>(),
                    ComponentType.ReadOnly<VehicleDynamicsComponentData>(),
                    ComponentType.ReadOnly<AxleEventComponentData>(),
                    ComponentType.ReadOnly<ActivateTag>()
                }
            });

            _engineEventEntityQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<CarDynamicsComponentData>(),
                    ComponentType.ReadOnly<VehicleDynamicsComponentData>(),
                    ComponentType.ReadOnly<EngineEventComponentData>(),
                    ComponentType.ReadOnly<ActivateTag>()
                }
            });

            _gearBoxEventEntityQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<CarDynamicsComponentData>(),
                    ComponentType.ReadOnly<VehicleDynamicsComponentData>(),
                    ComponentType.ReadOnly<GearBoxEventComponentData>(),
                    ComponentType.ReadOnly<ActivateTag>()
                }
            });

            // Passing true makes the handles read-only, matching the [ReadOnly] job fields. This
            // lets the jobs run alongside other readers of these components.
            _carDynamicsComponentDataTypeRO = GetComponentTypeHandle<CarDynamicsComponentData>(true);
            _vehicleDynamicsComponentDataTypeRO = GetComponentTypeHandle<VehicleDynamicsComponentData>(true);
        }

        protected override void OnUpdate()
        {
            // Handles cached in OnCreate go stale after structural changes. Update refreshes them
            // against the current chunk layout before they are copied into the jobs.
            _carDynamicsComponentDataTypeRO.Update(this);
            _vehicleDynamicsComponentDataTypeRO.Update(this);

            // The entity count is computed on the main thread when the job is scheduled and passed
            // as the size hint for the writer. The writer's capacity must then cover every
            // AddNoResize the job makes, because the list cannot grow from inside the job.
            var prepareAeroEventJob = new PrepareAeroEventJob
            {
                VehicleDynamicsComponentDataTypeRO = _vehicleDynamicsComponentDataTypeRO,
                EventArgsParallelWriter = _dynamicsEventUpdateSystem.GetOrCreateAeroEventArgsParallelWriter(_aeroEventEntityQuery.CalculateEntityCount()),
            };
            // Each ScheduleParallel takes the current Dependency and replaces it with the new
            // handle. The four jobs therefore run one after another, and the first also waits for
            // earlier work on these components.
            Dependency = prepareAeroEventJob.ScheduleParallel(_aeroEventEntityQuery, Dependency);

            var prepareAxleEventJob = new PrepareAxleEventJob
            {
                CarDynamicsComponentDataTypeRO = _carDynamicsComponentDataTypeRO,
                VehicleDynamicsComponentDataTypeRO = _vehicleDynamicsComponentDataTypeRO,
                EventArgsParallelWriter = _dynamicsEventUpdateSystem.GetOrCreateAxleEventArgsParallelWriter(_axleEventEntityQuery.CalculateEntityCount()),
            };
            // This job depends on the aero job through the reassigned Dependency, even though it
            // writes a different list.
            Dependency = prepareAxleEventJob.ScheduleParallel(_axleEventEntityQuery, Dependency);

            var prepareEngineEventJob = new PrepareEngineEventJob
            {
                CarDynamicsComponentDataTypeRO = _carDynamicsComponentDataTypeRO,
                VehicleDynamicsComponentDataTypeRO = _vehicleDynamicsComponentDataTypeRO,
                EventArgsParallelWriter = _dynamicsEventUpdateSystem.GetOrCreateEngineEventArgsParallelWriter(_engineEventEntityQuery.CalculateEntityCount()),
            };
            Dependency = prepareEngineEventJob.ScheduleParallel(_engineEventEntityQuery, Dependency);

            var prepareGearBoxEventJob = new PrepareGearBoxEventJob
            {
                CarDynamicsComponentDataTypeRO = _carDynamicsComponentDataTypeRO,
                VehicleDynamicsComponentDataTypeRO = _vehicleDynamicsComponentDataTypeRO,
                EventArgsParallelWriter = _dynamicsEventUpdateSystem.GetOrCreateGearBoxEventArgsParallelWriter(_gearBoxEventEntityQuery.CalculateEntityCount()),
            };
            Dependency = prepareGearBoxEventJob.ScheduleParallel(_gearBoxEventEntityQuery, Dependency);

            // Gives the event system the handle of the last job in the chain, which also covers
            // the earlier three. Any code that reads the four lists must complete this handle
            // first.
            _dynamicsEventUpdateSystem.AddInputDependency(Dependency);
        }

        /// <summary>
        /// Emits one AeroEventArgs per matching entity, tagged with the entity stored in its
        /// vehicle dynamics and filled from that same vehicle dynamics data.
        /// </summary>
        [BurstCompile]
        private struct PrepareAeroEventJob : IJobChunk
        {
            [ReadOnly]              internal ComponentTypeHandle<VehicleDynamicsComponentData>          VehicleDynamicsComponentDataTypeRO;
            
                                    public NativeList<AeroEventArgs>.ParallelWriter                     EventArgsParallelWriter;

            public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
            {
                var vehicleDynamicsComponentDatas = chunk.GetNativeArray(ref VehicleDynamicsComponentDataTypeRO);

                // entityId holds the chunk's entity count and serves as the loop bound. entityIt
                // indexes the component arrays, which line up entry for entry within one chunk.
                for (int entityId = chunk.Count, entityIt = 0; entityIt < entityId; entityIt++)
                {
                    var vehicleDynamicsComponentData = vehicleDynamicsComponentDatas[entityIt];

                    var eventArgs = new AeroEventArgs(vehicleDynamicsComponentData.NativeVehicleDynamics.EntityECS);

                    eventArgs.Fill(vehicleDynamicsComponentData.NativeVehicleDynamics);

                    // AddNoResize through a ParallelWriter lets chunks append from several threads
                    // at once. Entries from different chunks can land in any order, so consumers
                    // should identify events by their entity field, not by list position.
                    EventArgsParallelWriter.AddNoResize(eventArgs);
                }
            }
        }

        /// <summary>
        /// Emits two AxleEventArgs per matching entity, one for the front axle and one for the
        /// rear. Both are filled with the same engine data.
        /// </summary>
        [BurstCompile]
        private struct PrepareAxleEventJob : IJobChunk
        {
            [ReadOnly]              internal ComponentTypeHandle<CarDynamicsComponentData>              CarDynamicsComponentDataTypeRO;
            [ReadOnly]              internal ComponentTypeHandle<VehicleDynamicsComponentData>          VehicleDynamicsComponentDataTypeRO;

                                    public NativeList<AxleEventArgs>.ParallelWriter                     EventArgsParallelWriter;

            public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
            {
                var carDynamicsComponentDatas = chunk.GetNativeArray(ref CarDynamicsComponentDataTypeRO);
                var vehicleDynamicsComponentDatas = chunk.GetNativeArray(ref VehicleDynamicsComponentDataTypeRO);

                for (int entityId = chunk.Count, entityIt = 0; entityIt < entityId; entityIt++)
                {
                    var carDynamicsComponentData = carDynamicsComponentDatas[entityIt];
                    var vehicleDynamicsComponentData = vehicleDynamicsComponentDatas[entityIt];

                    // The car dynamics value is read once here. The engine and both axles are then
                    // read from the car dynamics component as sub-parts.
                    var nativeCarDynamics = carDynamicsComponentData.NativeCarDynamics;
                    var nativeEngine = carDynamicsComponentData.NativeCarDynamics.NativeEngine;
                    var nativeFrontAxle = carDynamicsComponentData.NativeCarDynamics.NativeFrontAxle;
                    var nativeRearAxle = carDynamicsComponentData.NativeCarDynamics.NativeRearAxle;

                    // Each axle's IsDriven flag goes into its own event. The airborne flag is
                    // computed from the car as a whole, so the front and rear events always carry
                    // the same value for it.
                    var frontEventArgs = new AxleEventArgs(vehicleDynamicsComponentData.NativeVehicleDynamics.EntityECS, nativeFrontAxle.IsDriven, nativeCarDynamics.IsInTheAir());
                    frontEventArgs.Fill(nativeFrontAxle, nativeEngine);

                    // The front event is appended before the rear is built. Other threads may
                    // append between the two, so the pair is not guaranteed to sit next to each
                    // other in the list.
                    EventArgsParallelWriter.AddNoResize(frontEventArgs);

                    var rearEventArgs = new AxleEventArgs(vehicleDynamicsComponentData.NativeVehicleDynamics.EntityECS, nativeRearAxle.IsDriven, nativeCarDynamics.IsInTheAir());
                    rearEventArgs.Fill(nativeRearAxle, nativeEngine);

                    EventArgsParallelWriter.AddNoResize(rearEventArgs);
                }
            }
        }

        /// <summary>
        /// Emits one EngineEventArgs per matching entity. It combines vehicle-level dynamics with
        /// the car's engine and gear box, so the event can carry data from all three.
        /// </summary>
        [BurstCompile]
        private struct PrepareEngineEventJob : IJobChunk
        {
            [ReadOnly]              internal ComponentTypeHandle<CarDynamicsComponentData>              CarDynamicsComponentDataTypeRO;
            [ReadOnly]              internal ComponentTypeHandle<VehicleDynamicsComponentData>          VehicleDynamicsComponentDataTypeRO;

                                    public NativeList<EngineEventArgs>.ParallelWriter                   EventArgsParallelWriter;

            public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
            {
                var carDynamicsComponentDatas = chunk.GetNativeArray(ref CarDynamicsComponentDataTypeRO);
                var vehicleDynamicsComponentDatas = chunk.GetNativeArray(ref VehicleDynamicsComponentDataTypeRO);

                for (int entityId = chunk.Count, entityIt = 0; entityIt < entityId; entityIt++)
                {
                    var carDynamicsComponentData = carDynamicsComponentDatas[entityIt];
                    var vehicleDynamicsComponentData = vehicleDynamicsComponentDatas[entityIt];

                    // This job keeps the whole vehicle dynamics value, not just its entity,
                    // because Fill below also takes it as input.
                    var nativeVehicleDynamics = vehicleDynamicsComponentData.NativeVehicleDynamics;
                    var nativeEngine = carDynamicsComponentData.NativeCarDynamics.NativeEngine;
                    var nativeGearBox = carDynamicsComponentData.NativeCarDynamics.NativeGearBox;

                    var eventArgs = new EngineEventArgs(nativeVehicleDynamics.EntityECS);

                    eventArgs.Fill(nativeVehicleDynamics, nativeEngine, nativeGearBox);

                    EventArgsParallelWriter.AddNoResize(eventArgs);
                }
            }
        }

        /// <summary>
        /// Emits one GearBoxEventArgs per matching entity, filled from the car's engine and gear
        /// box only. The vehicle dynamics component supplies just the entity tag.
        /// </summary>
        [BurstCompile]
        private struct PrepareGearBoxEventJob : IJobChunk
        {
            [ReadOnly]              internal ComponentTypeHandle<CarDynamicsComponentData>              CarDynamicsComponentDataTypeRO;
            [ReadOnly]              internal ComponentTypeHandle<VehicleDynamicsComponentData>          VehicleDynamicsComponentDataTypeRO;

                                    public NativeList<GearBoxEventArgs>.ParallelWriter                  EventArgsParallelWriter;

            public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
            {
                var carDynamicsComponentDatas = chunk.GetNativeArray(ref CarDynamicsComponentDataTypeRO);
                var vehicleDynamicsComponentDatas = chunk.GetNativeArray(ref VehicleDynamicsComponentDataTypeRO);

                for (int entityId = chunk.Count, entityIt = 0; entityIt < entityId; entityIt++)
                {
                    var carDynamicsComponentData = carDynamicsComponentDatas[entityIt];
                    var vehicleDynamicsComponentData = vehicleDynamicsComponentDatas[entityIt];

                    var nativeEngine = carDynamicsComponentData.NativeCarDynamics.NativeEngine;
                    var nativeGearBox = carDynamicsComponentData.NativeCarDynamics.NativeGearBox;

                    // As in the other jobs, the event is tagged with the entity stored inside
                    // NativeVehicleDynamics, not with the chunk's own entity.
                    var eventArgs = new GearBoxEventArgs(vehicleDynamicsComponentData.NativeVehicleDynamics.EntityECS);

                    eventArgs.Fill(nativeEngine, nativeGearBox);

                    EventArgsParallelWriter.AddNoResize(eventArgs);
                }
            }
        }

        [BurstCompile]
        private struct CopyStreamToNativeListEventJob<T> : IJob 
            where T : unmanaged, IEventArgs
        {
            internal                NativeList<T>                                       NativeList;
            [ReadOnly]              internal NativeStream.Reader                        NativeStreamEventReader;

            public void Execute()
            {
                for (int foreachIndex = 0; foreachIndex < NativeStreamEventReader.ForEachCount; ++foreachIndex)
                {
                    for (int itemCount = NativeStreamEventReader.BeginForEachIndex(foreachIndex), itemIt = 0; itemIt < itemCount; ++itemIt)
                    {
                        var eventArgs = NativeStreamEventReader.Read<T>();
                        NativeList.Add(in eventArgs);
                    }
                }

                NativeStreamEventReader.EndForEachIndex();
            }
        }
    }
}
