/*
 * Turns each active vehicle's stateful collision events into CollisionEventArgs during the
 * fixed-step simulation, after DynamicsLateUpdateSystem. OnUpdate refreshes the type handles and
 * lookups, sizes the shared collision list in DynamicsEventUpdateSystem for the current entity
 * count, and schedules a parallel chunk job over entities that have both
 * VehicleDynamicsComponentData and ActivateTag. The job writes every built event twice: into the
 * vehicle's own CollisionEventArgs buffer, which is rebuilt from empty on each run, and into the
 * shared list. The job handle is then registered with DynamicsEventUpdateSystem, which completes
 * it before delivering the events on the main thread.
 */
using Drasario.DOTS;
using Drasario.Physics.DOTS;
using Drasario.Physics.Dynamics;
using Drasario.Vehicle.DOTS;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Entities.Conversion;
using Unity.Mathematics;
using UnityEngine.Scripting;

namespace Drasario.Vehicle.DOTS
{
    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
    [UpdateAfter(typeof(DynamicsLateUpdateSystem))]
    public class DynamicsPrepareCollisionEventSystem : SystemBase
    {
        /// <summary>
        /// Owner of the shared collision list; it is fetched rather than created, so that system
        /// must already exist in the World when OnCreate runs.
        /// </summary>
        private DynamicsEventUpdateSystem _dynamicsEventUpdateSystem;
        /// <summary>
        /// RequireForUpdate skips OnUpdate while this query matches nothing, and its entity count
        /// sizes the shared list.
        /// </summary>
        private EntityQuery _eventEntityQuery;

        [Preserve]
        protected override void OnCreate()
        {
            _dynamicsEventUpdateSystem = World.GetExistingSystemManaged<DynamicsEventUpdateSystem>();
            _eventEntityQuery = GetEntityQuery(new EntityQueryDesc { All = new [] { ComponentType.ReadOnly<VehicleDynamicsComponentData>(), ComponentType.ReadOnly<ActivateTag>() } });
            _dynamicsComponentDataHandleRO = GetComponentTypeHandle<VehicleDynamicsComponentData>(true);
            _collisionEventArgsBufferFromEntityRW = GetBufferLookup<CollisionEventArgs>();
            _statefulCollisionEventBufferFromEntityRO = GetBufferLookup<StatefulCollisionEvent>(true);
            _dynamicsComponentDataFromEntityRO = GetComponentLookup<VehicleDynamicsComponentData>(true);
            _physicsMaterialExtraInfosComponentDataFromEntityRO = GetComponentLookup<PhysicsMaterialExtraInfosComponentData>(true);
            
            RequireForUpdate(_eventEntityQuery);
        }

        [BurstCompile]
        private struct PrepareCollisionEventJob : IJobChunk
        {
            /// <summary>
            /// Written through a lookup from parallel chunks; the restriction is lifted because
            /// each iteration touches only the buffer of its own entity.
            /// </summary>
            [NativeDisableParallelForRestriction] internal BufferLookup<CollisionEventArgs> CollisionEventArgsBufferFromEntityRW;
            [ReadOnly] internal ComponentLookup<VehicleDynamicsComponentData> DynamicsComponentDataFromEntityRO;
            [ReadOnly] internal ComponentLookup<PhysicsMaterialExtraInfosComponentData> PhysicsMaterialExtraInfosComponentDataFromEntityRO;
            [ReadOnly] internal ComponentTypeHandle<VehicleDynamicsComponentData> DynamicsComponentDataHandleRO;
            [ReadOnly] internal BufferLookup<StatefulCollisionEvent> StatefulCollisionEventBufferFromEntityRO;
            [ReadOnly] internal EntityTypeHandle EntityTypeHandle;
            
            public NativeList<CollisionEventArgs>.ParallelWriter EventArgsParallelWriter;

            /// <summary>
            /// useEnabledMask and chunkEnabledMask are not read, so every entity in a matched chunk
            /// is processed.
            /// </summary>
            public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
            {
                NativeArray<VehicleDynamicsComponentData> vehicleDynamicsComponentDatas = chunk.GetNativeArray(ref DynamicsComponentDataHandleRO);
                NativeArray<Entity> entities = chunk.GetNativeArray(EntityTypeHandle);
                
                for (int i = 0, j = chunk.Count; i < j; i++)
                {
                    var entity = entities[i];
                    // The lookups are indexed directly, so each matched entity must also carry
                    // StatefulCollisionEvent and CollisionEventArgs buffers.
                    var statefulCollisionEventDynamicBuffer = StatefulCollisionEventBufferFromEntityRO[entity];
                    var collisionEventArgsDynamicBuffer = CollisionEventArgsBufferFromEntityRW[entity];
                    // Clearing first means the per-entity buffer holds only this run's events, not
                    // those of earlier fixed steps.
                    collisionEventArgsDynamicBuffer.Clear();

                    var data = vehicleDynamicsComponentDatas[i];
                    // At most NbCollisionEventByVehicle events are taken; with 6 stateful events
                    // only the first 4 are used, keeping the shared-list writes within the
                    // reserved capacity.
                    for (int k = 0, l = math.min(statefulCollisionEventDynamicBuffer.Length, DynamicsEventUpdateSystem.NbCollisionEventByVehicle); k < l; k++)
                    {
                        var statefulCollisionEvent = statefulCollisionEventDynamicBuffer[k];
                        
                        // The vehicle's own entity, as stored in its native dynamics, decides
                        // which side of the collision pair counts as the other body.
                        var otherEntity = statefulCollisionEvent.GetOtherEntity(data.NativeVehicleDynamics.EntityECS);
                        
                        // Default values stand in when there is no other entity or it lacks the
                        // component, so the helper always receives both structs.
                        VehicleDynamicsComponentData otherVehicleData = new VehicleDynamicsComponentData();
                        PhysicsMaterialExtraInfosComponentData otherExtraInfos = new PhysicsMaterialExtraInfosComponentData();
                        if (otherEntity != Entity.Null)
                        {
                            if (DynamicsComponentDataFromEntityRO.HasComponent(otherEntity))
                            {
                                otherVehicleData = DynamicsComponentDataFromEntityRO[otherEntity];
                            }
                            if (PhysicsMaterialExtraInfosComponentDataFromEntityRO.HasComponent(otherEntity))
                            {
                                otherExtraInfos = PhysicsMaterialExtraInfosComponentDataFromEntityRO[otherEntity];
                            }
                        }
                        CollisionEventArgsHelper.FillFromStatefulCollisionEvent(statefulCollisionEvent, data.NativeVehicleDynamics
                            , otherExtraInfos, otherVehicleData.NativeVehicleDynamics, out var collisionEventArgs);

                        collisionEventArgsDynamicBuffer.Add(collisionEventArgs);

                        // AddNoResize never grows the list, so room must already exist;
                        // GetOrCreateCollisionEventArgsParallelWriter sized the list before this
                        // job was scheduled.
                        EventArgsParallelWriter.AddNoResize(collisionEventArgs);
                    }
                }
            }
        }

        [Preserve]
        protected override void OnUpdate()
        {
            // Handles and lookups cached in OnCreate must be refreshed on each update before a job
            // uses them.
            _dynamicsComponentDataHandleRO.Update(this);
            
            _collisionEventArgsBufferFromEntityRW.Update(this);
            _statefulCollisionEventBufferFromEntityRO.Update(this);
            
            _dynamicsComponentDataFromEntityRO.Update(this);
            _physicsMaterialExtraInfosComponentDataFromEntityRO.Update(this);
            
            // The entity count is computed on the main thread before scheduling, to size the
            // shared list, and the job chains after the incoming Dependency.
            Dependency = new PrepareCollisionEventJob
            {
                CollisionEventArgsBufferFromEntityRW = _collisionEventArgsBufferFromEntityRW,
                DynamicsComponentDataFromEntityRO = _dynamicsComponentDataFromEntityRO,
                PhysicsMaterialExtraInfosComponentDataFromEntityRO = _physicsMaterialExtraInfosComponentDataFromEntityRO,
                DynamicsComponentDataHandleRO = _dynamicsComponentDataHandleRO,
                StatefulCollisionEventBufferFromEntityRO = _statefulCollisionEventBufferFromEntityRO,
                EntityTypeHandle = GetEntityTypeHandle(),
                EventArgsParallelWriter = _dynamicsEventUpdateSystem.GetOrCreateCollisionEventArgsParallelWriter(_eventEntityQuery.CalculateEntityCount())
            }.ScheduleParallel(_eventEntityQuery, Dependency);
            
            // Without this registration, DynamicsEventUpdateSystem could read the shared list
            // while the job is still writing to it.
            _dynamicsEventUpdateSystem.AddInputDependency(Dependency);
        }
        
        #region JobComponent

        /// <summary>
        /// Cached in OnCreate and refreshed in OnUpdate; the RO suffix marks those requested as
        /// read-only.
        /// </summary>
        private ComponentTypeHandle<VehicleDynamicsComponentData> _dynamicsComponentDataHandleRO;
        private BufferLookup<CollisionEventArgs> _collisionEventArgsBufferFromEntityRW;
        private BufferLookup<StatefulCollisionEvent> _statefulCollisionEventBufferFromEntityRO;
        private ComponentLookup<VehicleDynamicsComponentData> _dynamicsComponentDataFromEntityRO;
        private ComponentLookup<PhysicsMaterialExtraInfosComponentData> _physicsMaterialExtraInfosComponentDataFromEntityRO;

        #endregion
    }
}
