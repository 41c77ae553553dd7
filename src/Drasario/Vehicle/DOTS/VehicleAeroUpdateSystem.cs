/*
 * Each update rebuilds a per-entity map of vehicle aero wakes, then gives each car the strongest
 * drag reduction from drafting in any other vehicle's wake. The wake job refreshes each active
 * wake from that vehicle's dynamics and writes it into the shared map. The drag-reduction job then
 * reads that map for each active car. Both jobs are chained through state.Dependency, so every
 * read waits for all writes, and the whole step runs before DynamicsUpdateSystem uses the result.
 */
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Physics.Dynamics;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;

namespace Drasario.Vehicle.DOTS
{
    /// <summary>
    /// Updates the state of the vehicle's drafting.
    /// </summary>
    [UpdateInGroup(typeof(DynamicsUpdateSystemGroup))]
    [UpdateBefore(typeof(DynamicsUpdateSystem))]
    [BurstCompile]
    public partial struct VehicleAeroUpdateSystem : ISystem
    {
        /// <summary>
        /// Shared between the two jobs: cleared and refilled every update, and read only after the
        /// fill. It is persistent, so OnDestroy must dispose it.
        /// </summary>
        private NativeParallelHashMap<Entity, AeroWakeComponentData> _aeroWakes;
        private EntityQuery _aeroWakeEntityQuery;
        private EntityQuery _vehicleEntityQuery;

        #region System methods

        public void OnCreate(ref SystemState state)
        {
            // aero wake
            _aeroWakes = new NativeParallelHashMap<Entity, AeroWakeComponentData>(16, Allocator.Persistent);
            // ActivateTag limits wake casting to active vehicles that also carry dynamics data.
            _aeroWakeEntityQuery = state.GetEntityQuery(
                new EntityQueryDesc
                {
                    All = new[]
                    {
                        ComponentType.ReadWrite<AeroWakeComponentData>(),
                        ComponentType.ReadOnly<VehicleDynamicsComponentData>(),
                        ComponentType.ReadOnly<ActivateTag>()
                    }
                }
            );

            // drag reduction
            _vehicleEntityQuery = state.GetEntityQuery(
                new EntityQueryDesc
                {
                    All = new[]
                    {
                        ComponentType.ReadWrite<CarDynamicsComponentData>(),
                        ComponentType.ReadOnly<VehicleDynamicsComponentData>(),
                        ComponentType.ReadOnly<ActivateTag>()
                    }
                }
            );

            // require
            state.RequireForUpdate(_aeroWakeEntityQuery);
            // The system updates only while both queries match at least one entity.
            state.RequireForUpdate(_vehicleEntityQuery);
        }

        public void OnDestroy(ref SystemState state)
        {
            // Frees the persistent allocation made in OnCreate.
            _aeroWakes.Dispose();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // aero wake
            _aeroWakes.Clear();
            var wakeCount = _aeroWakeEntityQuery.CalculateEntityCount();
            // Grows capacity to the wake count so parallel TryAdd calls have room; capacity never
            // shrinks.
            if (_aeroWakes.Capacity < wakeCount) _aeroWakes.Capacity = wakeCount;
            var aeroWakeUpdateJob = new AeroWakeUpdateJob
            {
                AeroWakeWriter = _aeroWakes.AsParallelWriter()
            };
            // Wake writing is chained after earlier work on this system's dependency.
            state.Dependency = aeroWakeUpdateJob.ScheduleParallel(_aeroWakeEntityQuery, state.Dependency);

            // drag reduction
            var dragReductionUpdateJob = new DragReductionUpdateJob
            {
                AeroWakes = _aeroWakes
            };
            // Passing the wake job's handle means this job starts only after every wake has been
            // added to the map.
            state.Dependency = dragReductionUpdateJob.ScheduleParallel(_vehicleEntityQuery, state.Dependency);
        }

        #endregion

        #region Jobs

        [BurstCompile]
        private partial struct AeroWakeUpdateJob : IJobEntity
        {
            /// <summary>
            /// Lets the parallel writer be used from all worker threads at once.
            /// </summary>
            [NativeDisableParallelForRestriction]
            internal NativeParallelHashMap<Entity, AeroWakeComponentData>.ParallelWriter AeroWakeWriter;
            
            [BurstCompile]
            public void Execute(
                Entity entity,
                ref AeroWakeComponentData aeroWakeComponentData,
                in VehicleDynamicsComponentData vehicleDynamicsComponentData)
            {
                var vehicleDynamics = vehicleDynamicsComponentData.NativeVehicleDynamics;
                var position = vehicleDynamics.Position;
                var forward = vehicleDynamics.GetAxis(Axis.Z);
                var upward = vehicleDynamics.GetAxis(Axis.Y);
                // Longitudinal velocity is converted by Constants.MpsToKmph before it goes into
                // the wake update.
                var speedInKmph = vehicleDynamics.LongitudinalVelocity * Constants.MpsToKmph;
                
                // Position, up and forward axes and speed together define the wake for this frame.
                aeroWakeComponentData.Update(position, upward, forward, speedInKmph);
                
                // Each entity is added once per frame on a cleared map, so TryAdd succeeds. The
                // map is sized for every wake entity before this job is scheduled.
                AeroWakeWriter.TryAdd(entity, aeroWakeComponentData);
            }
        }

        [BurstCompile]
        private partial struct DragReductionUpdateJob : IJobEntity
        {
            /// <summary>
            /// Marked read-only so many threads can read the map in parallel.
            /// </summary>
            [ReadOnly]
            internal NativeParallelHashMap<Entity, AeroWakeComponentData> AeroWakes;
            
            [BurstCompile]
            public void Execute(
                Entity entity,
                ref CarDynamicsComponentData carDynamicsComponentData,
                in VehicleDynamicsComponentData vehicleDynamicsComponentData)
            {
                // Copies every wake into temporary arrays for each car, so the work grows with
                // cars times wakes.
                var aeroWakes = AeroWakes.GetKeyValueArrays(Allocator.Temp);
                var maxDragReductionRatio = 0.0f;
                for (int i = 0, length = aeroWakes.Length; i < length; ++i)
                {
                    // A vehicle never drafts in its own wake.
                    if (aeroWakes.Keys[i] == entity) continue;
                    
                    var aeroWake = aeroWakes.Values[i].NativeAeroWake;
                    var vehicleDynamics = vehicleDynamicsComponentData.NativeVehicleDynamics;
                    // Wakes that don't contain this vehicle's position are skipped, and their
                    // ratio output is ignored.
                    if (!NativeAeroWake.CheckIsDrafting(vehicleDynamics.Position, aeroWake, out var dragReductionRatio))
                        continue;

                    // Keeps only a strictly larger ratio. The start value of 0 means that with no
                    // drafting, zero is stored.
                    if (dragReductionRatio <= maxDragReductionRatio) 
                        continue;
                        
                    maxDragReductionRatio = dragReductionRatio;
                }
                // Scaled by 0.01 before storing, so a best ratio of 30 becomes 0.3.
                carDynamicsComponentData.SetDragReductionRatio(maxDragReductionRatio * 0.01f);
                // Frees the temporary arrays allocated for this entity.
                aeroWakes.Dispose();
            }
        }

        #endregion
    }
}
