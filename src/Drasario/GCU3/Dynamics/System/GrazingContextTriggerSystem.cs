/*
 * Turns the stateful trigger events of active grazing zones into per-vehicle grazing state.
 * OnCreate selects zones that carry a grazing trigger tag, a carried-collider link to a parent
 * entity and a stateful trigger event buffer. OnUpdate refreshes the lookups and schedules one job
 * over those zones. For each event the job finds the vehicle on the other side and reads its
 * GrazingContextComponentData. It updates that data from the overlap state, the relative velocity,
 * the vehicle's position in the zone's local space and the vehicle's collisions with the zone's
 * parent, then writes it back. Because zones run one after another, later events see earlier
 * writes to the same vehicle.
 */
using Drasario.DOTS;
using Drasario.Physics.DOTS;
using Drasario.Physics.Dynamics;
using Drasario.Vehicle.DOTS;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Transforms;

namespace Drasario.GCU3.Dynamics.System
{
    
    [UpdateInGroup(typeof(TriggerSystemGroup))]
    [BurstCompile]
    public partial struct GrazingContextTriggerSystem : ISystem
    {
        /// <summary>
        /// Zones that can feed grazing state; it also gates the whole system through
        /// RequireForUpdate.
        /// </summary>
        private EntityQuery _grazingZoneQuery;
        
        /// <summary>
        /// Writable lookup into the vehicle's grazing context, which is the only data this system
        /// changes.
        /// </summary>
        private ComponentLookup<GrazingContextComponentData> _grazingContextComponentDataFromEntityRW;
        /// <summary>
        /// The vehicle's own collision events, scanned to tell whether it touches the zone's
        /// parent.
        /// </summary>
        private BufferLookup<StatefulCollisionEvent> _statefulCollisionEventFromEntityRO;
        /// <summary>
        /// Positions and forward axes of both vehicle and zone, used for the direction tests and
        /// the world-to-local conversion.
        /// </summary>
        private ComponentLookup<LocalTransform> _localTransformFromEntityRO;
        /// <summary>
        /// Linear velocities of both vehicle and zone; the zone's velocity is subtracted to get a
        /// relative speed.
        /// </summary>
        private ComponentLookup<PhysicsVelocity> _physicsVelocityFromEntityRO;

        /// <summary>
        /// Read-only view of the back-on-track context; a vehicle whose context is not Disabled
        /// takes a shortened path.
        /// </summary>
        private ComponentLookup<BackOnTrackExecutionContextComponentData>
            _backOnTrackExecutionContextComponentDataFromEntityRO;
        
        public void OnCreate(ref SystemState state)
        {
            // A zone needs all four components to match; zones without the ActivateTag are never
            // iterated.
            _grazingZoneQuery = state.GetEntityQuery
            (
                ComponentType.ReadOnly<ActivateTag>(),
                ComponentType.ReadOnly<GrazingTriggerTag>(),
                // The vehicle collider belongs to a grazing crossable chunk
                ComponentType.ReadOnly<CarryColliderComponentData>(),
                // Take only the stateful events
                ComponentType.ReadOnly<StatefulTriggerEvent>()
            );
       
            // No read-only flag here, so the job can write grazing contexts through this lookup.
            _grazingContextComponentDataFromEntityRW = state.GetComponentLookup<GrazingContextComponentData>();
            _statefulCollisionEventFromEntityRO = state.GetBufferLookup<StatefulCollisionEvent>(true);
            _localTransformFromEntityRO = state.GetComponentLookup<LocalTransform>(true);
            _physicsVelocityFromEntityRO = state.GetComponentLookup<PhysicsVelocity>(true);
            _backOnTrackExecutionContextComponentDataFromEntityRO = state.GetComponentLookup<BackOnTrackExecutionContextComponentData>(true);
            
            // With no matching zone in the world, OnUpdate is skipped entirely.
            state.RequireForUpdate(_grazingZoneQuery);
        }
        
        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Lookups cached in OnCreate must be refreshed every frame before use, otherwise they
            // are stale after structural changes.
            _grazingContextComponentDataFromEntityRW.Update(ref state);
            _statefulCollisionEventFromEntityRO.Update(ref state);
            _localTransformFromEntityRO.Update(ref state);
            _physicsVelocityFromEntityRO.Update(ref state);
            _backOnTrackExecutionContextComponentDataFromEntityRO.Update(ref state);

            GrazingContextTriggerJob grazingContextTriggerJob = new GrazingContextTriggerJob()
            {
                GrazingContextComponentDataFromEntityRW = _grazingContextComponentDataFromEntityRW,
                StatefulCollisionEventFromEntityRO = _statefulCollisionEventFromEntityRO,
                LocalTransformFromEntityRO = _localTransformFromEntityRO,
                PhysicsVelocityFromEntityRO = _physicsVelocityFromEntityRO,
                BackOnTrackExecutionContextComponentDataFromEntityRO = _backOnTrackExecutionContextComponentDataFromEntityRO
            };
            
            // Schedule rather than ScheduleParallel runs the zones sequentially on one worker,
            // chained after state.Dependency so later systems wait for these writes.
            state.Dependency = grazingContextTriggerJob.Schedule(_grazingZoneQuery, state.Dependency);
        }

        /**
         * The crossable Zone must be a dynamic body as kinematic ones only overlap static ones
         */
        readonly partial struct GrazingContextTriggerAspect : IAspect
        {
            /// <summary>
            /// Optional lets zones without a crossable trigger match the aspect; the reference is
            /// then invalid and must not be read.
            /// </summary>
            [Optional] private readonly RefRO<GrazingCrossableTrigger> _grazingCrossableTriggerRefRO;
            private readonly RefRO<CarryColliderComponentData> _carryColliderComponentDataRefRO;

            // A zone is a crossable chunk when it carries the optional crossable trigger.
            public bool IsCrossableZoneChunk => _grazingCrossableTriggerRefRO.IsValid;
            /// <summary>
            /// Read only after IsCrossableZoneChunk is checked, since it is invalid on
            /// non-crossable zones.
            /// </summary>
            public GrazingCrossableTrigger GrazingCrossableTrigger => _grazingCrossableTriggerRefRO.ValueRO;
            /// <summary>
            /// Supplies ParentEntity, the body the zone is attached to and the target of the
            /// collision check.
            /// </summary>
            public CarryColliderComponentData CarryColliderComponentData => _carryColliderComponentDataRefRO.ValueRO;
        }
        
        [BurstCompile]
        private partial struct GrazingContextTriggerJob : IJobEntity
        {
            /// <summary>
            /// Vehicles are reached through their own entity, not the iterated zone entity, so
            /// several zones can write the same vehicle's context.
            /// </summary>
            [NativeDisableParallelForRestriction]
            public ComponentLookup<GrazingContextComponentData> GrazingContextComponentDataFromEntityRW;
            /// <summary>
            /// Read-only lookups may be shared freely, unlike the writable grazing context lookup.
            /// </summary>
            [ReadOnly] public BufferLookup<StatefulCollisionEvent> StatefulCollisionEventFromEntityRO;
            [ReadOnly] public ComponentLookup<LocalTransform> LocalTransformFromEntityRO;
            [ReadOnly] public ComponentLookup<PhysicsVelocity> PhysicsVelocityFromEntityRO;
            [ReadOnly] public ComponentLookup<BackOnTrackExecutionContextComponentData>
                BackOnTrackExecutionContextComponentDataFromEntityRO;
            
            /// <summary>
            /// Runs once per zone entity. For each trigger event it reads the vehicle's context,
            /// changes it by overlap state and writes it back before the next event, so two events
            /// naming the same vehicle build on each other.
            /// </summary>
            [BurstCompile]
            public void Execute(
                Entity grazingEntity,
                in DynamicBuffer<StatefulTriggerEvent> statefulTriggerEventDynamicBuffer,
                GrazingContextTriggerAspect grazingContextTriggerAspect
                )
            {
                // May be Entity.Null; then the crossable bookkeeping stores Null and the collision
                // scan is skipped.
                Entity parentOfGrazingZoneEntity = grazingContextTriggerAspect.CarryColliderComponentData.ParentEntity;
                
                // Iterate over the trigger events to detect now only OverlapState and which grazing zone is affected with respect to its contexts
                int statefulTriggerEventDynamicBufferLength = statefulTriggerEventDynamicBuffer.Length;
                
                // Stays true for the whole buffer; a vehicle being reset onto the track skips
                // only its own event.
                bool updateReferenceVelocityInGrazingContextComponentData = true;
                // Events are handled in buffer order; that order matters because the Enter count
                // and the crossed-entity slot depend on earlier writes.
                for(int statefulTriggerEventDynamicBufferIndex = 0; statefulTriggerEventDynamicBufferIndex < statefulTriggerEventDynamicBufferLength; statefulTriggerEventDynamicBufferIndex ++)
                {
                    // The buffer holds the zone's overlaps, so one of the two entities is the zone
                    // itself.
                    StatefulTriggerEvent statefulTriggerEvent = statefulTriggerEventDynamicBuffer[statefulTriggerEventDynamicBufferIndex];
                    
                    // Identify the vehicleEntity
                    Entity vehicleEntity = statefulTriggerEvent.EntityA == grazingEntity ? statefulTriggerEvent.EntityB : statefulTriggerEvent.EntityA;
                    
                    // Get the grazing context from the vehicle entity
                    if (!GrazingContextComponentDataFromEntityRW.TryGetComponent(vehicleEntity, out GrazingContextComponentData grazingContextComponentData))
                        continue;
                    
                    // Vehicle BackOnTrack vs GrazingZone
                    if (updateReferenceVelocityInGrazingContextComponentData)
                    {
                        // TryGetComponent fills this value; the State test only passes when the
                        // component exists.
                        BackOnTrackExecutionContextComponentData backOnTrackExecutionContextComponentData = default;
                        
                        // Check if vehicle is BackOnTrack
                        bool backOnTrackOnTrackVehicle = BackOnTrackExecutionContextComponentDataFromEntityRO.TryGetComponent(vehicleEntity, out backOnTrackExecutionContextComponentData) && backOnTrackExecutionContextComponentData.NativeBackOnTrackExecutionContext.NativeContext.State != ContextState.Disabled;
                        
                        // A back-on-track vehicle is marked as colliding with the parent and skips
                        // the velocity, inside and crossing updates for this event.
                        if (backOnTrackOnTrackVehicle)
                        {
                            grazingContextComponentData.NativeGrazingContext.IsTheVehicleCollidingTheParentOfGrazingZone = true;
                            GrazingContextComponentDataFromEntityRW[vehicleEntity] = grazingContextComponentData;
                            
                            // Only this event is skipped; later events in this zone's buffer are
                            // still processed.
                            continue;
                        }
                        else
                        {
                            // Get velocity and positions
                            PhysicsVelocity vehiclePhysicsVelocity = PhysicsVelocityFromEntityRO[vehicleEntity];
                            // The indexers assume both the vehicle and the zone have
                            // PhysicsVelocity and LocalTransform.
                            PhysicsVelocity grazingZonePhysicsVelocity = PhysicsVelocityFromEntityRO[grazingEntity];
                            
                            // Vehicle position and forward axis feed the relative speed, the
                            // approach test and the local-space point.
                            LocalTransform vehicleLocalTransform = LocalTransformFromEntityRO[vehicleEntity];
                            LocalTransform grazingLocalTransform = LocalTransformFromEntityRO[grazingEntity];
                            
                            // Relative velocity along the driving direction of the vehicle
                            float dotVehicleEnterZone = math.dot(vehiclePhysicsVelocity.Linear - grazingZonePhysicsVelocity.Linear, vehicleLocalTransform.Forward());
                            // True when the vehicle moves along the zone's forward axis. Example:
                            // vehicle velocity (0,0,10) with zone forward (0,0,1) gives 10, so
                            // true; driving backwards through it gives -10, so false.
                            bool enterOnForwardSide = math.dot(vehiclePhysicsVelocity.Linear, grazingLocalTransform.Forward()) > 0f;
                            
                            // World to Local
                            float3 positionVehicleInLocalSpaceOfGrazingZone = grazingLocalTransform.InverseTransformPoint(vehicleLocalTransform.Position);
                            
                            // Only Enter can start the grazed count or record a crossing; Stay and
                            // Exit work from what earlier events stored.
                            switch (statefulTriggerEvent.State)
                            {
                                // We just start overlapping i.e. first frame (enter mode)
                                case EventOverlapState.Enter:
                                    // Counts only when the vehicle moves with the zone's forward
                                    // axis and toward the zone's origin. Example: zone at z=10,
                                    // vehicle at z=0 with velocity (0,0,15) gives 150, so it
                                    // counts.
                                    if (enterOnForwardSide && math.dot(vehiclePhysicsVelocity.Linear, grazingLocalTransform.Position - vehicleLocalTransform.Position) > 0f)
                                    {
                                        // The first counted zone restarts the count, so a vehicle
                                        // entering one zone has 1 and a second zone entered while
                                        // still inside makes 2.
                                        if (!grazingContextComponentData.NativeGrazingContext.IsTheVehicleInsideAGrazingZone)
                                            grazingContextComponentData.NativeGrazingContext.NumberOfGrazedVehicles = 0;
                                        
                                        // This job only raises this flag; it never clears it.
                                        grazingContextComponentData.NativeGrazingContext.IsTheVehicleInsideAGrazingZone = true;
                                        
                                        // Pre-increment on the field; each counted Enter adds
                                        // exactly one.
                                        ++grazingContextComponentData.NativeGrazingContext.NumberOfGrazedVehicles;
                                    }
                                    
                                    // Update RelativeVelocity
                                    grazingContextComponentData.NativeGrazingContext.RelativeVelocityWithRespectToGrazingZone =  math.max(grazingContextComponentData.NativeGrazingContext.RelativeVelocityWithRespectToGrazingZone, dotVehicleEnterZone);
                                    
                                    // Zone crossable geometry
                                    if (grazingContextTriggerAspect.IsCrossableZoneChunk && grazingContextComponentData.NativeGrazingContext.LastGrazingCrossedEntity == Entity.Null)
                                    {
                                        // Strict bounds: a vehicle exactly on RearZ or FrontZ is
                                        // not recorded. The slot is only filled while it is Null,
                                        // so the first crossable zone entered holds it until its
                                        // own Exit.
                                        if (positionVehicleInLocalSpaceOfGrazingZone.z > grazingContextTriggerAspect.GrazingCrossableTrigger.RearZ && positionVehicleInLocalSpaceOfGrazingZone.z < grazingContextTriggerAspect.GrazingCrossableTrigger.FrontZ)
                                        {
                                            // Records the parent rather than the zone, so Exit
                                            // from any trigger of the same parent can match it.
                                            grazingContextComponentData.NativeGrazingContext.LastGrazingCrossedEntity = parentOfGrazingZoneEntity;
                                            // The sign of this local x is compared on Exit to
                                            // detect a side change.
                                            grazingContextComponentData.NativeGrazingContext.LastGrazingCrossedLocalPosition = positionVehicleInLocalSpaceOfGrazingZone;
                                        }
                                    }
                                    
                                    // The crossable record only needs the Enter frame; Stay never
                                    // reads or changes it.
                                    break;
                                // Stay cannot turn the inside flag on by itself; it only carries
                                // forward WasTheVehicleInsideAGrazingZone.
                                case EventOverlapState.Stay:
                                    // Stay means that we are overlapping i.e. in position to graze the parent of grazing
                                    grazingContextComponentData.NativeGrazingContext.IsTheVehicleInsideAGrazingZone |= grazingContextComponentData.NativeGrazingContext.WasTheVehicleInsideAGrazingZone;
                                    // Update RelativeVelocity
                                    grazingContextComponentData.NativeGrazingContext.RelativeVelocityWithRespectToGrazingZone =  math.max(grazingContextComponentData.NativeGrazingContext.RelativeVelocityWithRespectToGrazingZone, dotVehicleEnterZone);
                                    // Like Enter, keeps the largest relative speed seen; this job
                                    // never lowers it. Example: values 12 then 8 leave 12.
                                    break;
                                // Exit clears the crossed slot even when the vehicle leaves
                                // outside the z band, so no crossing is reported then.
                                case EventOverlapState.Exit:
                                    // Zone crossable geometry
                                    if (grazingContextTriggerAspect.IsCrossableZoneChunk && grazingContextComponentData.NativeGrazingContext.LastGrazingCrossedEntity == parentOfGrazingZoneEntity)
                                    {
                                        // Update LastGrazingCrossedEntity
                                        grazingContextComponentData.NativeGrazingContext.LastGrazingCrossedEntity = Entity.Null;
                                        
                                        // Check if vehicle had (just) crossed the crossable zone from one side to the other (IsGrazingCrossedZone = true)
                                        if (positionVehicleInLocalSpaceOfGrazingZone.z > grazingContextTriggerAspect.GrazingCrossableTrigger.RearZ && positionVehicleInLocalSpaceOfGrazingZone.z < grazingContextTriggerAspect.GrazingCrossableTrigger.FrontZ)
                                        {
                                            // A crossing means the local x sign flipped. Example:
                                            // recorded x=-1.2, exit x=0.8 gives -1 versus 1, so
                                            // crossed. Since math.sign(0) is 0, an x of exactly
                                            // zero at either end also counts as a change.
                                            if (math.sign(positionVehicleInLocalSpaceOfGrazingZone.x) != math.sign(grazingContextComponentData.NativeGrazingContext.LastGrazingCrossedLocalPosition.x))
                                                grazingContextComponentData.NativeGrazingContext.IsGrazingCrossedZone = true;
                                        }
                                    }
                                    // IsGrazingCrossedZone is only ever set true here; this job
                                    // never resets it.
                                    break;
                            }
                            
                            /*
                             * Check in the collision buffer of the vehicle whether the parent of the grazingZone is
                             * in this dynamic buffer (when flifloop is sliding on the grazing zone).
                             */
                            if (parentOfGrazingZoneEntity != Entity.Null)
                            {
                                // The indexer assumes every vehicle with a grazing context also
                                // has a StatefulCollisionEvent buffer.
                                DynamicBuffer<StatefulCollisionEvent> collisionVehicleEventDynamicBuffer = StatefulCollisionEventFromEntityRO[vehicleEntity];
                                // This scan runs for every non-skipped trigger event, whatever its
                                // overlap state.
                                int collisionDynamicBufferLength = collisionVehicleEventDynamicBuffer.Length;
                                // The flag is only raised, never cleared, so one matching event
                                // suffices; later matches change nothing.
                                for (int collisionDynamicBufferIndex = 0; collisionDynamicBufferIndex < collisionDynamicBufferLength; collisionDynamicBufferIndex++)
                                {
                                    // A matching entry is one whose other entity is the zone's
                                    // parent and whose state is Enter or Stay; Exit entries are
                                    // ignored.
                                    StatefulCollisionEvent statefulCollisionEvent = collisionVehicleEventDynamicBuffer[collisionDynamicBufferIndex];
                                    
                                    // Set here the ground parent entity if true
                                    if ((statefulCollisionEvent.EntityA == vehicleEntity? statefulCollisionEvent.EntityB : statefulCollisionEvent.EntityA) == parentOfGrazingZoneEntity && statefulCollisionEvent.CollidingState != EventCollidingState.Exit)
                                        grazingContextComponentData.NativeGrazingContext.IsTheVehicleCollidingTheParentOfGrazingZone = true;
                                    
                                }
                            }
                            
                            // Assign back the updated grazingContext
                            GrazingContextComponentDataFromEntityRW[vehicleEntity] = grazingContextComponentData;
                        }
                    }
                }
            }
        }
    }
}
