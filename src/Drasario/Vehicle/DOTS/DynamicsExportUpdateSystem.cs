/*
 * Each update, this system snapshots the car dynamics components of every activated vehicle into
 * three entity-keyed maps. It then copies each vehicle entity's LocalToWorld position and rotation
 * onto the transform of the matching object in DynamicsSingleton's list, and calls ExportUpdate on
 * every listed object. The maps are filled by a parallel job. The transform copy runs as a
 * transform job over an array whose slots follow the vehicle query's entity order. Both jobs are
 * completed inside OnUpdate, so the buffers and transforms are final before ExportUpdate runs and
 * before the internal getters read them.
 */
using Drasario.DOTS;
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Jobs;
using UnityEngine.Scripting;

namespace Drasario.Vehicle.DOTS
{
    [UpdateInGroup(typeof(PostTransformSystemGroup))]
    public partial class DynamicsExportUpdateSystem : SystemBase
    {

        /// <summary>
        /// Returns the system's Dependency handle, which OnUpdate completes before it returns.
        /// </summary>
        public JobHandle FinalDependencies { get { return Dependency; } }

        /// <summary>
        /// Needs the tag, both vehicle components and LocalToWorld; CarDynamicsComponentData is the
        /// only Any type, so it is effectively required as well. Its entity order decides both the
        /// transform slots and the LocalToWorld array order, so the two stay aligned.
        /// </summary>
        EntityQuery _vehicleGroup;
        /// <summary>
        /// Has the same component set as the ForEach in OnUpdate and is used only to size the maps
        /// before the parallel fill.
        /// </summary>
        EntityQuery _activeVehicleQuery;
        /// <summary>
        /// Per-update snapshots keyed by entity, cleared and refilled every update and read through
        /// the Get methods below; OnDestroy disposes them.
        /// </summary>
        NativeParallelHashMap<Entity, CarDynamicsComponentData> _bufferCarDynamicsComponentData;
        NativeParallelHashMap<Entity, VehicleDynamicsComponentData> _bufferDynamicsComponentData;
        NativeParallelHashMap<Entity, VehicleDynamicsInfosComponentData> _bufferDynamicsInfosComponentData;

        /// <summary>
        /// Slot i holds the transform for entity i of _vehicleGroup, or null when no dynamics
        /// object matches that entity.
        /// </summary>
        TransformAccessArray _dynamicsTransformAccessArray;

        /// <summary>
        /// Cached in OnCreate; OnUpdate reads the count through Instance but calls ExportUpdate
        /// through this cached reference.
        /// </summary>
        DynamicsSingleton _dynamicsSingleton;


        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();
            _vehicleGroup = GetEntityQuery(
                new EntityQueryDesc
                {
                    All = new ComponentType[] {
                    ComponentType.ReadOnly<ActivateTag>(),
                    ComponentType.ReadOnly<VehicleDynamicsComponentData>(),
                    ComponentType.ReadOnly<VehicleDynamicsInfosComponentData>(),
                    ComponentType.ReadOnly<LocalToWorld>(),
                    },
                    Any = new ComponentType[] {
                    ComponentType.ReadOnly<CarDynamicsComponentData>()
                    }
                });

            _activeVehicleQuery = GetEntityQuery(
                ComponentType.ReadOnly<ActivateTag>(),
                ComponentType.ReadOnly<CarDynamicsComponentData>(),
                ComponentType.ReadOnly<VehicleDynamicsComponentData>(),
                ComponentType.ReadOnly<VehicleDynamicsInfosComponentData>());

            // Starts at 16 entries; OnUpdate raises the capacity when more vehicles are active.
            _bufferCarDynamicsComponentData = new NativeParallelHashMap<Entity, CarDynamicsComponentData>(16, Allocator.Persistent);
            _bufferDynamicsComponentData = new NativeParallelHashMap<Entity, VehicleDynamicsComponentData>(16, Allocator.Persistent);
            _bufferDynamicsInfosComponentData = new NativeParallelHashMap<Entity, VehicleDynamicsInfosComponentData>(16, Allocator.Persistent);

            _dynamicsTransformAccessArray = new TransformAccessArray(16);

            _dynamicsSingleton = DynamicsSingleton.Instance;
        }

        [Preserve]
        protected override void OnDestroy()
        {
            if (_bufferCarDynamicsComponentData.IsCreated)
            {
                _bufferCarDynamicsComponentData.Dispose();
            }

            if (_bufferDynamicsComponentData.IsCreated)
            {
                _bufferDynamicsComponentData.Dispose();
            }

            if (_bufferDynamicsInfosComponentData.IsCreated)
            {
                _bufferDynamicsInfosComponentData.Dispose();
            }

            if (_dynamicsTransformAccessArray.isCreated)
            {
                _dynamicsTransformAccessArray.Dispose();
            }
        }

        [Preserve]
        protected override void OnUpdate()
        {
            // Cleared first so entities deactivated since the last update are not returned by the
            // getters.
            _bufferCarDynamicsComponentData.Clear();
            _bufferDynamicsComponentData.Clear();
            _bufferDynamicsInfosComponentData.Clear();

            // Parallel writers cannot grow the maps, so capacity is raised to the active count first.
            var activeCount = _activeVehicleQuery.CalculateEntityCount();
            if (_bufferCarDynamicsComponentData.Capacity < activeCount)
            {
                _bufferCarDynamicsComponentData.Capacity = activeCount;
            }
            if (_bufferDynamicsComponentData.Capacity < activeCount)
            {
                _bufferDynamicsComponentData.Capacity = activeCount;
            }
            if (_bufferDynamicsInfosComponentData.Capacity < activeCount)
            {
                _bufferDynamicsInfosComponentData.Capacity = activeCount;
            }

            var bufferCarDynamicsComponentDataWriter = _bufferCarDynamicsComponentData.AsParallelWriter();
            var bufferDynamicsComponentDataWriter = _bufferDynamicsComponentData.AsParallelWriter();
            var bufferDynamicsInfosComponentDataWriter = _bufferDynamicsInfosComponentData.AsParallelWriter();

            Entities
                .WithName("ExportBufferUpdate")
                .WithAll<ActivateTag>()
                .ForEach((Entity entity, in CarDynamicsComponentData carDynamicsComponentData, in VehicleDynamicsComponentData dynamicsComponentData, in VehicleDynamicsInfosComponentData dynamicsInfosComponentData) =>
                {
                    // TryAdd ignores a duplicate key, but each entity appears once in the ForEach,
                    // so every active entity is stored.
                    bufferCarDynamicsComponentDataWriter.TryAdd(entity, carDynamicsComponentData);
                    bufferDynamicsComponentDataWriter.TryAdd(entity, dynamicsComponentData);
                    bufferDynamicsInfosComponentDataWriter.TryAdd(entity, dynamicsInfosComponentData);
                }).ScheduleParallel();

            // Gathered synchronously into Temp memory, which is disposed once the transform slots
            // are set.
            var vehicleArray = _vehicleGroup.ToEntityArray(Allocator.Temp);

            var dynamicsCount = DynamicsSingleton.Instance.DynamicsList.Count;

            var vehicleCount = vehicleArray.Length;
            for (int i = 0; i < vehicleCount; i++)
            {
                Transform transform = null;
                // Scans the whole list for each vehicle without stopping at a match, so if two
                // objects share an entity the later one wins; the cost grows as vehicles times
                // dynamics objects.
                for (int j = 0; j < dynamicsCount; j++)
                {
                    var dynamics = DynamicsSingleton.Instance.DynamicsList[j];
                    if (vehicleArray[i] == dynamics.EntityECS)
                    {
                        transform = dynamics.transform;
                    }
                }

                // Reuses existing slots and appends only past the end: with 3 slots and 5
                // vehicles, indices 0 to 2 are overwritten and 3 and 4 are added.
                if (_dynamicsTransformAccessArray.length <= i)
                {
                    _dynamicsTransformAccessArray.Add(transform);
                }
                else
                {
                    _dynamicsTransformAccessArray[i] = transform;
                }
            }

            // Drops surplus slots from the end: with 5 slots and 3 vehicles, index 4 and then 3
            // are removed; removing the last index involves no swap, so the order is kept.
            while (_dynamicsTransformAccessArray.length > vehicleArray.Length)
            {
                _dynamicsTransformAccessArray.RemoveAtSwapBack(_dynamicsTransformAccessArray.length - 1);
            }

            vehicleArray.Dispose();

            // The LocalToWorld array comes from the same query, so its order matches the slots;
            // the job waits on the async gather, and the array is freed when the job finishes.
            var copyTransformsJobHandle = new CopyTransformsJob
            {
                LocalToWorlds = _vehicleGroup.ToComponentDataArrayAsync<LocalToWorld>(Allocator.TempJob, out var jobHandle),
            }.Schedule(_dynamicsTransformAccessArray, jobHandle);

            // Combining with Dependency makes the completion also cover the map-filling job, so
            // the maps and transforms are ready on the main thread before ExportUpdate.
            Dependency = JobHandle.CombineDependencies(copyTransformsJobHandle, Dependency);
            Dependency.Complete();

            var dynamicsList = _dynamicsSingleton.DynamicsList;
            // Uses the count taken before the jobs ran.
            for (int i = 0; i < dynamicsCount; i++)
            {
                dynamicsList[i].ExportUpdate();
            }
        }

        /// <summary>
        /// Returns false for an entity that was not active, or lacked one of the components, at the
        /// last update.
        /// </summary>
        internal bool GetBufferedCarDynamicsComponentData(Entity key, out CarDynamicsComponentData CarDynamicsComponentData)
        {
            return _bufferCarDynamicsComponentData.TryGetValue(key, out CarDynamicsComponentData);
        }

        internal bool GetBufferedDynamicsComponentData(Entity key, out VehicleDynamicsComponentData dynamicsComponentData)
        {
            return _bufferDynamicsComponentData.TryGetValue(key, out dynamicsComponentData);
        }

        internal bool GetBufferedDynamicsInfosComponentData(Entity key, out VehicleDynamicsInfosComponentData dynamicsInfosComponentData)
        {
            return _bufferDynamicsInfosComponentData.TryGetValue(key, out dynamicsInfosComponentData);
        }

        [BurstCompile]
        partial struct CopyTransformsJob : IJobParallelForTransform
        {
            [ReadOnly]
            [DeallocateOnJobCompletion]
            public NativeArray<LocalToWorld> LocalToWorlds;
            public void Execute(int index, TransformAccess transform)
            {
                // The job index equals the slot index, which equals the entity's position in
                // _vehicleGroup.
                var localToWorld = LocalToWorlds[index];
                transform.position = localToWorld.Position;
                // The rotation comes from the matrix's 3x3 part; scale is not copied to the
                // transform.
                transform.rotation = new quaternion(localToWorld.Value);
            }
        }
    }
}
