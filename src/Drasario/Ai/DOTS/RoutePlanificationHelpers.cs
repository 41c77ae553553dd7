/*
 * Sets up the route planning components on an entity and picks steering target cells from
 * one-dimensional heat maps. The component helpers only record commands in an EntityCommandBuffer,
 * so nothing reaches the entity until that buffer plays back. FindSteeringTargetCandidates walks
 * outward from a reference cell and keeps each cell whose surrounding window passes
 * HasRouteObstacle, pairing it with its attraction value.
 */
namespace Drasario.Ai.DOTS
{
    using Unity.Collections;
    using Unity.Entities;
    using System.Runtime.CompilerServices;
    using Drasario.DOTS;

    using SteeringTargetCandidate = RoutePlanificationRequests.SteeringTargetCandidate;

    public static class RoutePlanificationHelpers
    {
        public static void AddRoutePlanificationComponentsToEntity
        (
            EntityCommandBuffer entityCommandBuffer,
            Entity entity,
            BlobAssetReference<AiRoutePlanificationParametersBlob> parameters,
            BlobAssetReference<SteeringTargetSettingsBlob> steeringTargetSettingsBlob,
            BlobAssetReference<SteeringAngleComputationSettingsBlob> steeringAngleComputationSettingsBlob,
            BlobAssetReference<AnimationCurveBlob> steeringTargetDistanceFromCurvatureRadiusCurveBlob
        )
        {
            entityCommandBuffer.AddComponent(entity, new RoutePlanificationParametersBlobContainer { blobReference = parameters });
            entityCommandBuffer.AddComponent(entity, new SteeringTargetSettingsBlobContainer { blobReference = steeringTargetSettingsBlob });
            entityCommandBuffer.AddComponent(entity, new SteeringAngleComputationSettingsBlobContainer { blobReference = steeringAngleComputationSettingsBlob });
            
            // The distance curve blob is first bound to an AnimationCurve, and the container
            // component stores that curve rather than the raw blob reference.
            AnimationCurve steeringTargetDistanceFromCurvatureRadiusCurveAnimationCurve = new AnimationCurve();
            steeringTargetDistanceFromCurvatureRadiusCurveAnimationCurve.SetAnimationCurveBlobAssetRef(steeringTargetDistanceFromCurvatureRadiusCurveBlob);
            entityCommandBuffer.AddComponent(entity, new SteeringTargetCoefFromCurvatureRadiusCurveContainer { curve = steeringTargetDistanceFromCurvatureRadiusCurveAnimationCurve });
        }

        public static void SetLateralDeviationStategy(EntityCommandBuffer entityCommandBuffer, Entity entity, LateralDeviationComputationStrategy strategy)
        {
            // SetComponent rather than AddComponent, so the entity must already carry
            // LateralDeviationComputionStrategyContainer when the buffer plays back.
            entityCommandBuffer.SetComponent(entity, new LateralDeviationComputionStrategyContainer { value = strategy });
        }

        #region Selecting steering target

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static NativeList<SteeringTargetCandidate> FindSteeringTargetCandidates
        (
            int referenceIndex,
            int halfRouteMapWidth,
            byte mapResolution,
            NativeArray<ushort> attractionMaps,
            NativeArray<ushort> repulsionMaps,
            float minRepulsionRatioForObstacles = 1.0f
        )
        {
            // Allocated with Allocator.Temp and handed to the caller; a capacity of mapResolution
            // covers the case where every cell qualifies.
            NativeList<SteeringTargetCandidate> steeringTargetCandidates = new((int)mapResolution, Allocator.Temp);
            // Candidates come out in search order, not index order: with referenceIndex 3,
            // mapResolution 6 and no obstacles the list is 3, 2, 1, 0, 4, 5.
            for (int backIndex = referenceIndex; backIndex > -1; backIndex--)
            {
                if (HasRouteObstacle(backIndex, halfRouteMapWidth, mapResolution, repulsionMaps, minRepulsionRatioForObstacles) == false)
                {
                    // Attraction is read at the candidate cell itself, while the obstacle test
                    // looked at the whole window around it.
                    ushort attraction = attractionMaps[backIndex];
                    SteeringTargetCandidate steeringTargetCandidate = new(backIndex, attraction);
                    steeringTargetCandidates.Add(steeringTargetCandidate);
                }
            }
            for (int forwardIndex = referenceIndex + 1; forwardIndex < mapResolution; forwardIndex++)
            {
                if (HasRouteObstacle(forwardIndex, halfRouteMapWidth, mapResolution, repulsionMaps, minRepulsionRatioForObstacles) == false)
                {
                    ushort attraction = attractionMaps[forwardIndex];
                    SteeringTargetCandidate steeringTargetCandidate = new(forwardIndex, attraction);
                    steeringTargetCandidates.Add(steeringTargetCandidate);
                }
            }

            return steeringTargetCandidates;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool HasRouteObstacle
        (
            int mapIndex,
            int halfRouteMapWidth,
            byte mapResolution,
            NativeArray<ushort> repulsionMaps,
            float minRepulsionRatioConsideredAnObstacle
        )
        {
            // The window spans 2 * halfRouteMapWidth + 1 cells centred on mapIndex, both ends
            // inclusive.
            int leftIndex = mapIndex - halfRouteMapWidth;
            int rightIndex = mapIndex + halfRouteMapWidth;
            // With halfRouteMapWidth 2 and mapResolution 16, index 2 gives leftIndex 0 and counts
            // as blocked, index 3 scans cells 1 to 5, index 13 scans 11 to 15, and index 14 gives
            // rightIndex 16 and counts as blocked.
            if (leftIndex <= 0 || rightIndex >= mapResolution)
            {
                return true;
            }

            // The ratio becomes a heat map value once per call, after the bounds test; any single
            // cell at or above it blocks the whole window.
            ushort obstacleThreshold = HeatMapHelpers.ComputeHeatmapValueFromRatio(minRepulsionRatioConsideredAnObstacle);
            for (int index = leftIndex; index <= rightIndex; index++)
            {
                if (repulsionMaps[index] >= obstacleThreshold)
                {
                    return true;
                }
            }

            return false;
        }

        #endregion Selecting steering target
    }
}
