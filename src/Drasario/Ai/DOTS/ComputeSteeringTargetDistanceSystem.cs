/*
 * Each update, schedules a parallel job that writes a steering target distance for every active AI
 * entity. The distance is derived from the entity's steering settings blob, its target track
 * curvature radius and its longitudinal velocity.
 */
using Drasario.DOTS;
using Unity.Burst;
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    [UpdateInGroup(typeof(AiInitializationSystemGroup))]
    [BurstCompile]
    public partial struct ComputeSteeringTargetDistanceSystem : ISystem
    {
        EntityQuery _aiEntityQuery;

        public void OnCreate(ref SystemState state)
        {
            // ActivateTag is not a parameter of Execute, but the job is scheduled with this query,
            // so only entities that carry the tag are processed.
            _aiEntityQuery = state.GetEntityQuery(
                ComponentType.ReadOnly<ActivateTag>(),
                ComponentType.ReadWrite<SteeringTargetData>(),
                ComponentType.ReadWrite<SteeringTargetCoefFromCurvatureRadiusCurveContainer>(),
                ComponentType.ReadOnly<SteeringTargetSettingsBlobContainer>(),
                ComponentType.ReadOnly<AiMotion>(),
                ComponentType.ReadOnly<TrackCurvatureRadius>()
            );

            // The system skips its update entirely while no entity matches the query.
            state.RequireForUpdate(_aiEntityQuery);
        }

        public void OnDestroy(ref SystemState state) {}

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Chaining onto state.Dependency makes the job wait for earlier writers of these
            // components, and makes later systems wait for this job.
            state.Dependency = new ComputeSteeringTargetDistanceJob().ScheduleParallel(_aiEntityQuery, state.Dependency);
        }

        [BurstCompile]
        partial struct ComputeSteeringTargetDistanceJob : IJobEntity
        {
            [BurstCompile]
            public void Execute
            (
                ref SteeringTargetData steeringTargetData,
                ref SteeringTargetCoefFromCurvatureRadiusCurveContainer steeringTargetCoefFromCurvatureRadiusCurveContainer,
                in SteeringTargetSettingsBlobContainer steeringTargetSettingsBlobContainer,
                in AiMotion aiMotion,
                in TrackCurvatureRadius trackCurvatureRadius
            )
            {
                // The blob settings are read by reference instead of being copied out of the blob.
                ref var steeringTargetSettings = ref steeringTargetSettingsBlobContainer.blobReference.Value;

                var distance = SteeringComputationHelpers.ComputeSteeringTargetDistance
                (
                    in steeringTargetSettings,
                    trackCurvatureRadius.targetCurvatureRadius,
                    aiMotion.longitudinalVelocity,
                    ref steeringTargetCoefFromCurvatureRadiusCurveContainer.curve
                );

                // Only the distance field of SteeringTargetData is written; its other fields keep
                // their values.
                steeringTargetData.distance = distance;
            }
        }
    }
}
