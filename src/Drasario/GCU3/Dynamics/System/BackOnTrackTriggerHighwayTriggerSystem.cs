namespace Drasario.GCU3.Dynamics.System
{
    using Drasario.Physics.DOTS;
    using Drasario.Vehicle.DOTS;

    using Unity.Burst;
    using Unity.Collections;
    using Unity.Entities;
    using Unity.Transforms;
    using Unity.Mathematics;

    using UnityEngine;

    [BurstCompile]
    [UpdateInGroup(typeof(TriggerSystemGroup))]
    public  partial struct BackOnTrackTriggerHighwayTriggerSystem : ISystem
    {
        #region Fields & properties
        
        private EntityQuery _highwayRestZoneEntities;
        private ComponentLookup<WrongWayBackOnTrackTriggerHighwayComponentData> _backOnTrackTriggerHighwayComponentDataFromEntityRW;
        #endregion
        #region ISystem implementation

        /// <summary>
        /// OnCreate
        /// </summary>
        /// <param name="state">SystemState</param>
        public void OnCreate(ref SystemState state)
        {
            _highwayRestZoneEntities = state
                                       .GetEntityQuery(ComponentType.ReadOnly<BackOnTrackIgnoreTag>(),
                                                       ComponentType.ReadOnly<StatefulTriggerEvent>());
            // Write access is required because the job sets the forbidden flag on vehicles.
            _backOnTrackTriggerHighwayComponentDataFromEntityRW = state.GetComponentLookup<WrongWayBackOnTrackTriggerHighwayComponentData>(false);
            // Skips the update entirely when no highway zone exists, so levels without branches
            // pay nothing.
            state.RequireForUpdate(_highwayRestZoneEntities);
        }

        [BurstCompile]
        public  void OnUpdate(ref SystemState state)
        {
           // Update Handles
            _backOnTrackTriggerHighwayComponentDataFromEntityRW.Update(ref state);
            
            var job = new BackOnTrackTriggerHighwayTriggerJob
                      {
                          BackOnTrackTriggerHighwayComponentDataFromEntityRW = _backOnTrackTriggerHighwayComponentDataFromEntityRW
                      };

            // Only zone entities carrying both the ignore tag and a trigger event buffer are
            // visited, one job instance per zone.
            state.Dependency = job.ScheduleParallel(_highwayRestZoneEntities, state.Dependency);
        }

#endregion

        #region Job

        [BurstCompile]
        private partial struct BackOnTrackTriggerHighwayTriggerJob : IJobEntity
        {
            /// <summary>
            /// Several zones can overlap the same vehicle in one pass, so writes go to other
            /// entities' components; each write only sets the flag to true, so concurrent writers
            /// agree on the value.
            /// </summary>
            [NativeDisableParallelForRestriction]
            public ComponentLookup<WrongWayBackOnTrackTriggerHighwayComponentData>
                BackOnTrackTriggerHighwayComponentDataFromEntityRW;

            [BurstCompile]
            public void Execute(Entity entity, in DynamicBuffer<StatefulTriggerEvent> statefulTriggerEventDynamicBuffer)
            {
                var length = statefulTriggerEventDynamicBuffer.Length;

                for (var i = 0; i < length; i++)
                {
                    var triggerEvent = statefulTriggerEventDynamicBuffer[i];

                    // A trigger pair can list the zone as either A or B, so the vehicle is
                    // whichever side is not this zone entity.
                    var otherEntity = triggerEvent.EntityA == entity ? 
                        triggerEvent.EntityB : 
                        triggerEvent.EntityA;

                    // This trigger should only be used for road with branches.
                    //
                    // The main goal is to prevent Ai and main player from being cheated by going the wrong way, instead of owing him an apology for a mistake, we rely 
                    // on the lower percentage of failure cases where the vehicle is technically behind the spliter but not on the right lane.
                    // General case is when the player/ai go in the highway, make a turn in reverse and go back the real way thinking they respected the road direction.
                    
                    if (BackOnTrackTriggerHighwayComponentDataFromEntityRW.TryGetComponent(otherEntity,
                            out var backOnTrackTriggerHighwayComponentData) && triggerEvent.State != EventOverlapState.Exit)
                    {
                        // The flag is only ever raised here, never cleared; resetting it is left
                        // to whatever consumes it.
                        backOnTrackTriggerHighwayComponentData.NativeBackOnTrackTriggerHighway.IsBackOnTrackForbidden = true;
                        
                        // TryGetComponent returns a copy, so the modified struct must be written
                        // back or the flag is lost.
                        BackOnTrackTriggerHighwayComponentDataFromEntityRW[otherEntity] = backOnTrackTriggerHighwayComponentData;
                    }
                }
            }
        }
        #endregion
    }
}
