/*
 * Copies per-entity vehicle state from managed Dynamics objects into ECS components at the start
 * of each simulation frame, ahead of fixed-step simulation. Each update clears three entity-keyed
 * hash maps and has every Dynamics in the singleton's list fill them through the Add methods. It
 * then schedules a parallel job that writes the buffered values into the components. A second,
 * chained job copies position and rotation from the vehicle dynamics component into
 * LocalTransform. Components of entities that nothing buffered this frame keep their earlier
 * values.
 */
using System.Collections.Generic;
using Drasario.DOTS;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Transforms;
using UnityEngine.Scripting;

namespace Drasario.Vehicle.DOTS
{
    [UpdateInGroup(typeof(SimulationSystemGroup), OrderFirst = true)]
    [UpdateBefore(typeof(FixedStepSimulationSystemGroup))]
    [UpdateAfter(typeof(BeginSimulationEntityCommandBufferSystem))]
    public partial class DynamicsImportUpdateSystem : SystemBase
    {
        EntityQuery _carVehicleGroup;
        EntityQuery _vehicleGroup;
        /// <summary>
        /// Persistent maps reused across frames, starting at capacity 16. They are filled on the
        /// main thread during OnUpdate and only read by the jobs afterwards.
        /// </summary>
        NativeHashMap<Entity, NativeCarDynamics> _bufferNativeCarDynamics;
        NativeHashMap<Entity, NativeVehicleDynamics> _bufferNativeVehicleDynamics;
        NativeHashMap<Entity, NativeVehicleDynamicsInfos> _bufferNativeVehicleDynamicsInfos;
        DynamicsSingleton _dynamicsSingleton;
        /// <summary>
        /// Exposes the handle of the last scheduled job, so other code can complete it or chain
        /// work after the imports.
        /// </summary>
        public JobHandle FinalDependency => Dependency;

        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();

            _carVehicleGroup = GetEntityQuery(new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<ActivateTag>(),
                    ComponentType.ReadWrite<VehicleDynamicsComponentData>(),
                    ComponentType.ReadWrite<VehicleDynamicsInfosComponentData>(),
                    ComponentType.ReadWrite<CarDynamicsComponentData>(),
                }
            });
            _vehicleGroup = GetEntityQuery(new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<ActivateTag>(),
                    ComponentType.ReadOnly<VehicleDynamicsComponentData>(),
                    ComponentType.ReadWrite<LocalTransform>(),
                }
            });
            _bufferNativeCarDynamics = new NativeHashMap<Entity, NativeCarDynamics>(16, Allocator.Persistent);
            _bufferNativeVehicleDynamics = new NativeHashMap<Entity, NativeVehicleDynamics>(16, Allocator.Persistent);
            _bufferNativeVehicleDynamicsInfos = new NativeHashMap<Entity, NativeVehicleDynamicsInfos>(16, Allocator.Persistent);
            // The singleton is fetched once here, but its DynamicsList is read anew on every
            // update, so later registrations are still seen.
            _dynamicsSingleton = TrueSingleton<DynamicsSingleton>.Instance;

            // Both queries must match at least one entity, or OnUpdate is skipped entirely.
            RequireForUpdate(_carVehicleGroup);
            RequireForUpdate(_vehicleGroup);
        }

        [Preserve]
        protected override void OnDestroy()
        {
            // Each map is disposed only if it was allocated, so teardown does not touch a map that
            // never existed.
            if (_bufferNativeCarDynamics.IsCreated)
            {
                _bufferNativeCarDynamics.Dispose();
            }
            if (_bufferNativeVehicleDynamics.IsCreated)
            {
                _bufferNativeVehicleDynamics.Dispose();
            }
            if (_bufferNativeVehicleDynamicsInfos.IsCreated)
            {
                _bufferNativeVehicleDynamicsInfos.Dispose();
            }
        }

        [Preserve]
        protected override void OnUpdate()
        {
            // Clearing first means only data added in this update is applied. Entries from earlier
            // frames, including entities since destroyed, are not copied again.
            _bufferNativeCarDynamics.Clear();
            _bufferNativeVehicleDynamics.Clear();
            _bufferNativeVehicleDynamicsInfos.Clear();

            List<Dynamics> dynamicsList = _dynamicsSingleton.DynamicsList;

            int count = dynamicsList.Count;
            // The callbacks run synchronously and must finish adding before the jobs below are
            // scheduled, since those jobs read the maps.
            for (int i = 0; i < count; ++i)
            {
                dynamicsList[i].ImportUpdateSystemUpdateCallback(this);
            }

            DynamicsImportBufferUpdateJob importBufferUpdateJob = new DynamicsImportBufferUpdateJob
            {
                BufferNativeCarDynamics = _bufferNativeCarDynamics,
                BufferNativeVehicleDynamics = _bufferNativeVehicleDynamics,
                BufferNativeVehicleDynamicsInfos = _bufferNativeVehicleDynamicsInfos,
            };
            // Waits on the incoming Dependency so it does not race earlier jobs that use these
            // components.
            Dependency = importBufferUpdateJob.ScheduleParallel(_carVehicleGroup, Dependency);
            DynamicsImportTransformUpdateJob importTransformUpdateJob = new DynamicsImportTransformUpdateJob
            {
                BufferNativeVehicleDynamics = _bufferNativeVehicleDynamics,
            };
            // Chained after the buffer job, so it reads the NativeVehicleDynamics that job just
            // wrote. For example, if E is buffered with position (1,2,3) and E also matches the
            // car query, the first job stores it and this job sets LocalTransform.Position to
            // (1,2,3).
            Dependency = importTransformUpdateJob.ScheduleParallel(_vehicleGroup, Dependency);
        }

         /// <summary>
         /// Called from ImportUpdateSystemUpdateCallback during OnUpdate. NativeHashMap.Add rejects
         /// a key already present, so each entity may be added at most once per map per update.
         /// </summary>
         internal void AddNativeCarDynamics(Entity entity, in NativeCarDynamics nativeCarDynamics)
        {
            _bufferNativeCarDynamics.Add(entity, nativeCarDynamics);
        }

        internal void AddNativeDynamics(Entity entity, in NativeVehicleDynamics nativeDynamics)
        {
            _bufferNativeVehicleDynamics.Add(entity, nativeDynamics);
        }

        internal void AddNativeDynamicsInfos(Entity entity, in NativeVehicleDynamicsInfos nativeDynamicsInfos)
        {
            _bufferNativeVehicleDynamicsInfos.Add(entity, nativeDynamicsInfos);
        }

        [BurstCompile]
        partial struct DynamicsImportBufferUpdateJob : IJobEntity
        {
            /// <summary>
            /// Read-only access lets the parallel workers read the shared maps at the same time.
            /// </summary>
            [ReadOnly]
            internal NativeHashMap<Entity, NativeCarDynamics> BufferNativeCarDynamics;
            [ReadOnly]
            internal NativeHashMap<Entity, NativeVehicleDynamics> BufferNativeVehicleDynamics;
            [ReadOnly]
            internal NativeHashMap<Entity, NativeVehicleDynamicsInfos> BufferNativeVehicleDynamicsInfos;

            [BurstCompile]
            public void Execute(Entity entity,
                ref CarDynamicsComponentData carDynamicsComponentData,
                ref VehicleDynamicsComponentData vehicleDynamicsComponentData,
                ref VehicleDynamicsInfosComponentData vehicleDynamicsInfosComponentData)
            {
                // Each map is checked on its own, so an entity can receive any subset of the three
                // values in one frame.
                if (BufferNativeCarDynamics.ContainsKey(entity))
                {
                    carDynamicsComponentData.NativeCarDynamics = BufferNativeCarDynamics[entity];
                }
                if (BufferNativeVehicleDynamics.ContainsKey(entity))
                {
                    vehicleDynamicsComponentData.NativeVehicleDynamics = BufferNativeVehicleDynamics[entity];
                }
                if (BufferNativeVehicleDynamicsInfos.ContainsKey(entity))
                {
                    vehicleDynamicsInfosComponentData.NativeVehicleDynamicsInfos = BufferNativeVehicleDynamicsInfos[entity];
                }
            }
        }

        [BurstCompile]
        partial struct DynamicsImportTransformUpdateJob : IJobEntity
        {
            [ReadOnly]
            internal NativeHashMap<Entity, NativeVehicleDynamics> BufferNativeVehicleDynamics;

            [BurstCompile]
            public void Execute(Entity entity,
                ref LocalTransform localTransform,
                in VehicleDynamicsComponentData vehicleDynamicsComponentData)
            {
                // Only the key's presence is checked here. Position and rotation come from the
                // component, not from the map's stored value.
                if (BufferNativeVehicleDynamics.ContainsKey(entity))
                {
                    localTransform.Position = vehicleDynamicsComponentData.NativeVehicleDynamics.Position;
                    localTransform.Rotation = vehicleDynamicsComponentData.NativeVehicleDynamics.Rotation;
                }
            }
        }
    }
}
