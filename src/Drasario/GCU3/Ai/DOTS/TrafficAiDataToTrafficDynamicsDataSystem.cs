/*
 * Each update, this system runs a parallel job over active traffic AI entities that have a
 * steering target and a lane target velocity. For each one, the job reads the position of the
 * linked dynamics entity and computes a unit direction toward the steering target. It then writes
 * that direction and the target longitudinal velocity into the dynamics entity's
 * TrafficDynamicsComponentData. The lookups are refreshed before the job is scheduled.
 */
using Drasario.Ai.DOTS;
using Drasario.DOTS;
using Drasario.GCU3.Dynamics;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Drasario.GCU3.Ai.DOTS
{
    [BurstCompile]
    [UpdateInGroup(typeof(AiTacticalLayerSystemGroup), OrderLast = true)]
    public partial struct TrafficAiDataToTrafficDynamicsDataSystem : ISystem
    {
        private EntityQuery _aiEntityQuery;
        private ComponentLookup<TrafficDynamicsComponentData> _trafficDynamicsComponentDataTypeRW;
        
        private ComponentLookup<LocalTransform> _localTransformDataTypeRO;
        
        public void OnCreate(ref SystemState state)
        {
            _aiEntityQuery = state.GetEntityQuery(
                ComponentType.ReadOnly<ActivateTag>(), 
                ComponentType.ReadOnly<TrafficAiTag>(),
                ComponentType.ReadOnly<AiBehaviourDynamicsEntity>(), 
                ComponentType.ReadOnly<SteeringTargetData>(), 
                ComponentType.ReadOnly<AiLaneTargetVelocity>());
            // The system skips its update while no entity carries all five queried components.
            state.RequireForUpdate(_aiEntityQuery);
            _trafficDynamicsComponentDataTypeRW = state.GetComponentLookup<TrafficDynamicsComponentData>();
            _localTransformDataTypeRO = state.GetComponentLookup<LocalTransform>(true);
        }
        
        public void OnDestroy(ref SystemState state)
        {
        }
        
        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Lookups must be refreshed each update before they are handed to a job, otherwise the
            // engine's safety checks reject them.
            _trafficDynamicsComponentDataTypeRW.Update(ref state);
            _localTransformDataTypeRO.Update(ref state);
            
            // Chaining on state.Dependency makes the job wait for earlier jobs touching these
            // components.
            state.Dependency = new TrafficAiDataToTrafficDynamicsDataSystem.TrafficAiDataToTrafficDynamicsDataJob
            {
                TrafficDynamicsComponentDataTypeRW = _trafficDynamicsComponentDataTypeRW,
                LocalTransformDataTypeRO = _localTransformDataTypeRO
            }.ScheduleParallel(_aiEntityQuery, state.Dependency);
        }
        
        [BurstCompile]
        private partial struct TrafficAiDataToTrafficDynamicsDataJob : IJobEntity
        {
            /// <summary>
            /// Writes go to the linked entity rather than the iterated one, so each dynamics entity
            /// must be referenced by at most one AI entity.
            /// </summary>
            [NativeDisableParallelForRestriction]
            public ComponentLookup<TrafficDynamicsComponentData> TrafficDynamicsComponentDataTypeRW;
            
            [ReadOnly]
            public ComponentLookup<LocalTransform> LocalTransformDataTypeRO;
            
            [BurstCompile]
            public void Execute(in AiBehaviourDynamicsEntity aiBehaviourDynamicsEntity, [ReadOnly] in SteeringTargetData steeringTargetData, [ReadOnly] in AiLaneTargetVelocity aiLaneTargetVelocity)
            {
                // The linked entity must carry both LocalTransform and
                // TrafficDynamicsComponentData.
                var localTransformData = LocalTransformDataTypeRO[aiBehaviourDynamicsEntity.value];
                var trafficDynamicsComponentData = TrafficDynamicsComponentDataTypeRW[aiBehaviourDynamicsEntity.value];
                // Example: target (3,0,4) from position (0,0,0) gives (0.6,0,0.8). A target at the
                // current position gives the zero vector.
                var direction = math.normalizesafe(steeringTargetData.position - localTransformData.Position, float3.zero);
                trafficDynamicsComponentData.NativeTrafficDynamics.TargetDirection = direction;
                trafficDynamicsComponentData.NativeTrafficDynamics.TargetLongitudinalVelocity = aiLaneTargetVelocity.value;
                // The component was read as a copy, so it has to be written back.
                TrafficDynamicsComponentDataTypeRW[aiBehaviourDynamicsEntity.value] = trafficDynamicsComponentData;
            }
        }
    }
}
