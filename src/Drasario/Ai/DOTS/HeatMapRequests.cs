/*
 * Builds the lateral heatmaps an AI driver uses at a point on its path: where the track lies
 * across the map, how attractive each cell is, and which cells opponents make repulsive.
 * ComputeMapBaseData reads the path registration and produces track data (width, left limit,
 * center cell) and plane data (origin, normal, right axis). The first and second heatmap variants
 * add the owner's cell and half-width. The attraction fill and the opponent projection both
 * consume that track data. Opponent influences are gathered into OpponentRepulsionData and then
 * written into the repulsion map. Both map writers build on what each cell already holds, so the
 * Reset methods are what give a fresh map.
 */
using System.Runtime.CompilerServices;
using Drasario.AI.Physics.DOTS;
using Drasario.DOTS;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Transforms;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Read-only copy of the attraction settings used by the band fill. DEFAULT holds center 0.35,
    /// half-width 1.3, racing limits 0.2, road side 0.06 and no decrease.
    /// </summary>
    public readonly struct AttractionMapParameters
    {
        public static readonly AttractionMapParameters DEFAULT = new AttractionMapParameters(.35f, 1.3f, .2f, .06f, 0);
        public readonly float pathCenterAttractionRatio, pathCenterHalfWidth, racingLimitsAttractionRatio, roadSideAttractionRatio, attractionDecreaseRateRatio;

        public AttractionMapParameters(float pathCenterAttraction, float pathCenterHalfWidth, float racingLimitsAttraction, float roadSideAttraction,
            float attractionDecreaseRate)
        {
            this.pathCenterAttractionRatio = pathCenterAttraction;
            this.pathCenterHalfWidth = pathCenterHalfWidth;
            this.racingLimitsAttractionRatio = racingLimitsAttraction;
            this.roadSideAttractionRatio = roadSideAttraction;
            this.attractionDecreaseRateRatio = attractionDecreaseRate;
        }
    }

    /// <summary>
    /// Pairs the track layout across the map with the plane it lies on, so one out parameter or job
    /// output carries both.
    /// </summary>
    public struct MapBaseData
    {
        public MapTrackData mapTrackData;
        public MapPlaneData mapPlaneData;

        public MapBaseData(MapTrackData mapTrackData, MapPlaneData mapPlaneData)
        {
            this.mapTrackData = mapTrackData;
            this.mapPlaneData = mapPlaneData;
        }
    }

    public static class HeatMapRequests
    {
        /// <summary>
        /// Builds the map at the owner's own path registration and places the owner on it using its
        /// lateral deviation from the path.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void ComputeFirstHeatmapBaseData(in DynamicBuffer<PathNode> pathNodes, in IndexedPathRegistration indexedPathRegistration,
            in AiBound aiBound, in PathLateralDeviation pathLateralDeviation, byte mapResolution,
            out MapPlaneData mapPlaneData, out MapTrackData mapTrackData, out HeatMapOwnerLocationData heatMapOwnerLocationData,
            bool isSteeringClampToRacingLimits = true)
        {
            ComputeMapBaseData(in pathNodes, in indexedPathRegistration.value, mapResolution, out MapBaseData mapBaseData, 0, isSteeringClampToRacingLimits);
            mapPlaneData = mapBaseData.mapPlaneData;
            mapTrackData = mapBaseData.mapTrackData;

            // Unity Physics Aabb.Extents is the full box size (Max - Min), so halving the x extent
            // gives the owner's half width.
            ComputeOwnerLocationData(aiBound.value.Extents.x * 0.5f, mapResolution, mapBaseData.mapTrackData, pathLateralDeviation.value,
                out int centerIndex, out int halfWidthOffset);
            heatMapOwnerLocationData = new HeatMapOwnerLocationData(centerIndex, halfWidthOffset);
        }

        /// <summary>
        /// Builds the map heatMapDistance further along the path than the owner's registration.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void ComputeSecondHeatmapBaseData(in DynamicBuffer<PathNode> pathNodes, in HeatMapDistance heatMapDistance,
            in IndexedPathRegistration indexedPathRegistration, in AiBound aiBound, in PathLateralDeviation pathLateralDeviation,
            byte mapResolution,
            out MapPlaneData mapPlaneData, out MapTrackData mapTrackData, out HeatMapOwnerLocationData heatMapOwnerLocationData,
            bool isSteeringClampToRacingLimits = true)
        {
            if (PathTraversalRequests.TryTraversePath(indexedPathRegistration.value, heatMapDistance.value, pathNodes,
                    out IndexedPathRegistrationData secondHeatmapRegistration, false))
            {
                ComputeMapBaseData(in pathNodes, in secondHeatmapRegistration, mapResolution, out MapBaseData mapBaseData, 0, isSteeringClampToRacingLimits);
                mapPlaneData = mapBaseData.mapPlaneData;
                mapTrackData = mapBaseData.mapTrackData;

                ComputeOwnerLocationData(aiBound.value.Extents.x * 0.5f, mapResolution, mapBaseData.mapTrackData, pathLateralDeviation.value,
                    out int centerIndex, out int halfWidthOffset);

                heatMapOwnerLocationData = new HeatMapOwnerLocationData(centerIndex, halfWidthOffset);
            }
            else
            {
                // If the path cannot be traversed that far, the map falls back to the owner's own
                // registration. The owner location is then fixed at cell 0 with no half-width
                // instead of being computed.
                ComputeMapBaseData(in pathNodes, in indexedPathRegistration.value, mapResolution, out MapBaseData mapBaseData, 0, isSteeringClampToRacingLimits);
                mapPlaneData = mapBaseData.mapPlaneData;
                mapTrackData = mapBaseData.mapTrackData;

                heatMapOwnerLocationData = new HeatMapOwnerLocationData(0, 0);
            }
        }

        /// <summary>
        /// Uses resolution / width cells per unit: resolution 32 over width 10 gives 3.2, so a half
        /// width of 0.9 floors to 2 cells. The center cell is the path center cell shifted by the
        /// rounded lateral deviation.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void ComputeOwnerLocationData(float ownerHalfWidth, byte mapResolution, in MapTrackData mapTrackData,
            float lateralDeviation, out int centerIndex, out int halfWidthOffset)
        {
            //Set collider half width
            float inverseDistanceRatio = mapResolution / mapTrackData.width;
            halfWidthOffset = (int)math.floor(ownerHalfWidth * inverseDistanceRatio);

            //Set collider Center index
            centerIndex = HeatMapHelpers.GetHeatmapIndexFromDistanceToOrigin(lateralDeviation, mapTrackData.pathCenterIndex,
                inverseDistanceRatio,
                mapResolution);
        }

        /// <summary>
        /// limits.x is the left limit and limits.y the right, both as offsets from the interpolated
        /// path point. The map spans their difference, starting at the left limit.
        /// </summary>
        public static void ComputeMapBaseData(in DynamicBuffer<PathNode> pathNodes, in IndexedPathRegistrationData pathRegistrationData,
            byte mapResolution, out MapBaseData mapBaseData, float additionalBorderWidth = 0,
            bool isSteeringClampToRacingLimits = true)
        {
            // Racing limits by default, track limits when steering is not clamped to racing
            // limits.
            float2 limits = isSteeringClampToRacingLimits
                ? PathHelpers.GetLerpedRacingLimit(pathNodes, pathRegistrationData)
                : PathHelpers.GetLerpedTrackLimit(pathNodes, pathRegistrationData);

            // Example: limits (-4, 6) give a width of 10, with 4 units of it to the left of the
            // path.
            float mapWidth = -limits.x + limits.y;

            // The center cell is the path's distance from the left edge, plus any extra border,
            // converted to cells.
            byte centerIndex = ComputeCenterIndex(mapWidth, mapResolution, -limits.x, additionalBorderWidth);
            // Map Track Data
            mapBaseData.mapTrackData = new MapTrackData(mapWidth, limits.x, centerIndex);
            // Map Plane Data
            var planeData = new MapPlaneData(PathHelpers.GetLerpedPosition(pathNodes, pathRegistrationData),
                PathHelpers.GetLerpedNormal(pathNodes, pathRegistrationData),
                PathHelpers.GetLerpedRightDirection(pathNodes, pathRegistrationData));
            // Origin, normal and right axis are interpolated at the registration point. Opponent
            // projection later measures signed distances along this right axis from this origin.
            mapBaseData.mapPlaneData = planeData;
        }

        /// <summary>
        /// Uses (resolution - 1) / width so the full width maps onto cells 0..resolution - 1. With
        /// width 10, resolution 32 and 4 units to the left, 4 × 3.1 = 12.4 rounds to cell 12.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static byte ComputeCenterIndex(float width, byte mapResolution, float absLeftWidth, float additionalBorderWidth = 0)
        {
            float inverseRatio = (mapResolution - 1) / width;
            return (byte)math.round((absLeftWidth + additionalBorderWidth) * inverseRatio);
        }

        // ReSharper disable once UnusedMember.Global
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static HeatMapDistance ComputeHeatmapDistanceFromSteeringTargetSystem(float steeringTargetDistance)
        {
            return new HeatMapDistance
            {
                value = steeringTargetDistance
            };
        }

        /// <summary>
        /// Zeroes the first mapResolution cells in place through ElementAt; the buffer must hold at
        /// least that many cells, as CreateHeatmapEntity provides.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void ResetAttractionMaps(ref DynamicBuffer<AttractionMapElement> attractionMap, byte mapResolution)
        {
            for (byte i = 0; i < mapResolution; i++)
            {
                attractionMap.ElementAt(i).attractionValue = 0;
            }
        }

        /// <summary>
        /// Converts the settings into AttractionMapParameters and fills with no extra border. The
        /// road-side bands then cover only the cells between the map edges and the limit cells.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void AddPathAttractionToHeatmap(ref DynamicBuffer<AttractionMapElement> attractionMapElements,
            in AiAttractionMapSettings aiAttractionMapSettings, in MapTrackData mapTrackData, byte mapResolution)
        {
            var aiAttractionMapParameters = new AttractionMapParameters(aiAttractionMapSettings.pathCenterAttraction,
                aiAttractionMapSettings.pathCenterHalfWidth, aiAttractionMapSettings.racingLimitsAttraction,
                aiAttractionMapSettings.roadSideAttraction,
                aiAttractionMapSettings.attractionDecreaseRate);

            const float additionalBorderWidth = 0.0f;
            ComputeBaseAttractionMapFromPath(ref attractionMapElements, mapTrackData, mapResolution, aiAttractionMapParameters, additionalBorderWidth);
        }

        /// <summary>
        /// Paints seven bands from left to right: left road side, left racing limits, left center
        /// half, the center cell, right center half, right racing limits and right road side. Each
        /// band peaks next to its inner neighbour and loses about attractionDecreaseRate across its
        /// width toward the outside.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ComputeBaseAttractionMapFromPath(ref DynamicBuffer<AttractionMapElement> mapToFill, in MapTrackData mapTrackData,
            byte mapResolution, in AttractionMapParameters attractionMapParameters, float additionalBorderWidth = 0)
        {
            // The scale here is (resolution - 1) / width, matching ComputeCenterIndex.
            float inverseRatio = (mapResolution - 1) / mapTrackData.width;
            int maxIndex = mapResolution - 1;
            byte centerIndex = mapTrackData.pathCenterIndex;
            // Example with width 10, left limit -4 and resolution 32: the ratio is 3.1 and the
            // center is cell 12. A half width of 1.3 gives floor(4.03) = 4 cells, so the center
            // band spans cells 8..16.
            int hWidth = (int) math.floor(attractionMapParameters.pathCenterHalfWidth * inverseRatio);
            int leftHalfCenterIndex = centerIndex - hWidth;
            leftHalfCenterIndex = math.max(0, leftHalfCenterIndex);
            int rightHalfCenterIndex = centerIndex + hWidth;
            rightHalfCenterIndex = math.min(rightHalfCenterIndex, maxIndex);
            // leftLimit is applied as a signed offset from the center, so in the example 12 +
            // ceil(-12.4) = cell 0. The right limit lies 6 units right of the path, giving 12 +
            // floor(18.6) = cell 30.
            int leftBorderIndex = centerIndex + (int)math.ceil(mapTrackData.leftLimit * inverseRatio);
            float rightBorderWidth = mapTrackData.width + mapTrackData.leftLimit;
            int rightBorderIndex = centerIndex + (int)math.floor(rightBorderWidth * inverseRatio);
            // Clamping keeps the limit cells outside the center band and inside the map, so the
            // bands neither overlap nor invert.
            leftBorderIndex = math.clamp(leftBorderIndex, 0, leftHalfCenterIndex);
            rightBorderIndex = math.clamp(rightBorderIndex, rightHalfCenterIndex, maxIndex);
            
            // The extra border is measured inward from each map edge; with no extra border these
            // are cells 0 and 31. They are then clamped to stay outside the limit cells.
            int leftAdditionalBorderIndex = (int) math.ceil(additionalBorderWidth * inverseRatio);
            int rightAdditionalBorderIndex = maxIndex - (int)math.floor(additionalBorderWidth * inverseRatio);
            leftAdditionalBorderIndex = math.clamp(leftAdditionalBorderIndex, 0, leftBorderIndex);
            rightAdditionalBorderIndex = math.clamp(rightAdditionalBorderIndex, rightBorderIndex, maxIndex);

            float decreaseRateRatio = attractionMapParameters.attractionDecreaseRateRatio;
            // Each divider is the band's cell count minus one, so the step spreads the decrease
            // across the band. A zero divider (a one-cell band) uses no step. The road-side step
            // is also dropped when road-side attraction is zero.
            int divider = leftBorderIndex - 1 - leftAdditionalBorderIndex;
            float roadSideDecreaseValue = divider == 0 || attractionMapParameters.roadSideAttractionRatio == 0.0f ? 0.0f : decreaseRateRatio / (leftBorderIndex - 1 - leftAdditionalBorderIndex);
            for (int i = leftAdditionalBorderIndex; i < leftBorderIndex; i++)
            {
                // The cell just outside the left limit gets the full road-side value, and the
                // outermost cell gets roadSide - decreaseRate.
                float attraction = attractionMapParameters.roadSideAttractionRatio - (roadSideDecreaseValue * (leftBorderIndex - i - 1));
                AddPathAttraction(i, attraction, ref mapToFill);
            }

            divider = leftHalfCenterIndex - 1 - leftBorderIndex;
            float racingLimitDecreaseValue = divider == 0 ? 0.0f : decreaseRateRatio / divider;
            for (int i = leftBorderIndex; i < leftHalfCenterIndex; i++)
            {
                // Highest at leftHalfCenterIndex - 1 and falling to racingLimits - decreaseRate at
                // leftBorderIndex. In the example these are cells 7 down to 0, with a step of rate
                // / 7.
                float attraction = attractionMapParameters.racingLimitsAttractionRatio - racingLimitDecreaseValue * (leftHalfCenterIndex - 1 - i);
                AddPathAttraction(i, attraction, ref mapToFill);
            }

            divider = centerIndex - 1 - leftHalfCenterIndex;
            float centerDecreaseValue = divider == 0 ? 0.0f : decreaseRateRatio / divider;
            for (int i = leftHalfCenterIndex; i < centerIndex; i++)
            {
                // Starts one step below the center value at centerIndex - 1, so values drop as
                // soon as the center cell is left, unless the step is zero.
                float attraction = attractionMapParameters.pathCenterAttractionRatio - centerDecreaseValue * (centerIndex - i);
                AddPathAttraction(i, attraction, ref mapToFill);
            }

            // The center cell alone gets the full path-center value.
            AddPathAttraction(centerIndex, attractionMapParameters.pathCenterAttractionRatio, ref mapToFill);

            divider = (rightHalfCenterIndex - centerIndex - 1);
            centerDecreaseValue = divider == 0 ? 0.0f : decreaseRateRatio / divider;
            // Mirrors the left center half: in the example cells 13..16, each one step of rate / 3
            // further below the center value.
            for (int i = centerIndex + 1; i <= rightHalfCenterIndex; i++)
            {
                float attraction = attractionMapParameters.pathCenterAttractionRatio - centerDecreaseValue * (i - centerIndex);
                AddPathAttraction(i, attraction, ref mapToFill);
            }
            
            divider = rightBorderIndex - rightHalfCenterIndex - 1;
            racingLimitDecreaseValue = divider == 0 ? 0.0f : decreaseRateRatio / divider;
            // The right racing band starts at full value just after the center band (cell 17 in
            // the example) and decreases outward to cell 30.
            for (int i = rightHalfCenterIndex + 1; i <= rightBorderIndex; i++)
            {
                float attraction = attractionMapParameters.racingLimitsAttractionRatio - racingLimitDecreaseValue * (i - rightHalfCenterIndex - 1);
                AddPathAttraction(i, attraction, ref mapToFill);
            }

            divider = rightAdditionalBorderIndex - rightBorderIndex - 1;
            roadSideDecreaseValue = divider == 0 || attractionMapParameters.roadSideAttractionRatio == 0.0f ? 0.0f : decreaseRateRatio / divider;
            // In the example only cell 31 remains; its divider is 0, so it gets the full road-side
            // value.
            for (int i = rightBorderIndex + 1; i <= rightAdditionalBorderIndex; i++)
            {
                float attraction = attractionMapParameters.roadSideAttractionRatio - roadSideDecreaseValue * (i - rightBorderIndex - 1);
                AddPathAttraction(i, attraction, ref mapToFill);
            }
        }

        /// <summary>
        /// Buffer elements are structs returned by value, so the cell is copied, changed and
        /// written back. The change starts from whatever the cell already held.
        /// </summary>
        private static void AddPathAttraction(int index, float value, ref DynamicBuffer<AttractionMapElement> mapToFill)
        {
            var element = mapToFill[index];
            element.AddNormalizedAttraction(value);
            mapToFill[index] = element;
        }

        /// <summary>
        /// Predicts the opponent's pose after the time the owner needs to cover its steering target
        /// distance. The resulting matrix is used to project the opponent onto the map.
        /// </summary>
        internal static ExtrapolationMatrixData ComputeExtrapolationMatrix(in float heatmapDistance, in AiOpponentMapParameters opponentParameters,
            in AiRepulsionMapSettings repulsionMapSettings)
        {
            // For a non-positive heatmap distance no extrapolation happens; the opponent's current
            // transform is returned with its bound.
            if (heatmapDistance <= 0)
            {
                return new ExtrapolationMatrixData
                {
                    bounds = opponentParameters.opponentBound,
                    extrapolatedMatrix = opponentParameters.opponentLocalToWorld.value
                };
            }

            var opponentExtrapolationData = new MatrixExtrapolationParameters
            {
                position = opponentParameters.opponentLocalToWorld.Position,
                linearVelocity = opponentParameters.opponentLinearVelocity,
                linearAcceleration = opponentParameters.opponentLinearAcceleration,
                rotation = opponentParameters.opponentLocalToWorld.Rotation,
                angularVelocity = opponentParameters.opponentAngularVelocity,
                angularAcceleration = opponentParameters.opponentAngularAcceleration
            };

            // The time is the owner's steering target distance over its longitudinal speed, capped
            // by opponentMaxExtrapolationTime. For example, 20 at speed 10 gives 2, capped to 1.5
            // if that is the maximum. Zero speed leaves the time at 0, avoiding a division by
            // zero.
            float aiTimeToTravelHeatmapDistance = 0.0f;
            if (opponentParameters.ownerLongitudinalVelocity != 0)
            {
                aiTimeToTravelHeatmapDistance = opponentParameters.ownerSteeringTargetDistance / opponentParameters.ownerLongitudinalVelocity;
                aiTimeToTravelHeatmapDistance = math.min(repulsionMapSettings.opponentMaxExtrapolationTime, aiTimeToTravelHeatmapDistance);
            }

            AiExtrapolationHelper.ExtrapolateMatrixNoAcceleration(repulsionMapSettings.opponentExtrapolationTimeStep,
                aiTimeToTravelHeatmapDistance, ref opponentExtrapolationData);
            // Only the extrapolated position and rotation are kept; the scale is set to 1.
            float4x4 extrapolatedMatrix = float4x4.TRS(opponentExtrapolationData.position,
                opponentExtrapolationData.rotation,
                new float3(1.0f));
            return new ExtrapolationMatrixData
            {
                bounds = opponentParameters.opponentBound,
                extrapolatedMatrix = extrapolatedMatrix
            };
        }

        /// <summary>
        /// Turns one opponent into a cell range plus three separate influences, which the repulsion
        /// fill later adds one by one.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static OpponentRepulsionData ComputeHeatmapOpponentRepulsionData(in MapParameters mapParameters,
            in AiOpponentMapParameters opponentParameters, in AiRepulsionMapSettings repulsionMapSettings,
            in ExtrapolationMatrixData extrapolatedMatrix)
        {
            HeatmapIndexRange heatmapIndexRange = ProjectAiOnHeatmap(opponentParameters.opponentBound.value,
                extrapolatedMatrix.extrapolatedMatrix,
                mapParameters.mapPlaneData, mapParameters.mapResolution, mapParameters.mapTrackData);
            AiOpponentAvoidanceData opponentParametersOpponentAvoidanceData = opponentParameters.opponentAvoidanceData;

            float ttcInfluence = ComputeTtcRepulsion(opponentParametersOpponentAvoidanceData.timeToCollision,
                opponentParametersOpponentAvoidanceData.isOpponentInFront, repulsionMapSettings);
            float sideInfluence = ComputeSideRepulsion(opponentParameters.opponentAvoidanceData.isOpponentOnSide, repulsionMapSettings);
            // The overlapping-bound flag is what feeds the same-lane parameter of
            // ComputeDistanceRepulsion.
            float distanceInfluence = ComputeDistanceRepulsion(opponentParametersOpponentAvoidanceData.isOpponentBoundOverlaping,
                opponentParameters.opponentAvoidanceData.noseToTail, repulsionMapSettings);

            return new OpponentRepulsionData
            {
                behaviourId = opponentParameters.opponentBehaviourId,
                repulsionIndexRange = heatmapIndexRange,
                ttcRepulsionInfluence = ttcInfluence,
                sideRepulsionInfluence = sideInfluence,
                distanceRepulsionInfluence = distanceInfluence,
                isOpponentOnSide = opponentParameters.opponentAvoidanceData.isOpponentOnSide
            };
        }

        /// <summary>
        /// Takes the bound's two extreme points along the map's right axis and drops them onto the
        /// map plane. Their signed right offsets are then converted to cells around the path
        /// center, at resolution / width cells per unit.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static HeatmapIndexRange ProjectAiOnHeatmap(in Aabb aiBound, in float4x4 aiLocalToWorld, in MapPlaneData mapPlaneData,
            byte mapResolution, in MapTrackData mapTrackData)
        {
            float3 planeRight = mapPlaneData.right;
            float3 planeOrigin = mapPlaneData.origin;
            float3 planeNormal = mapPlaneData.normal;

            float3x2 boundFarthestPositions = BoundsUtils.GetBoundFarthestPositions(planeRight, aiBound, aiLocalToWorld);

            float3 aiMaxPositionOnPlane = MathUtils.GetProjectionOnPlane(boundFarthestPositions.c1, planeNormal, planeOrigin);
            float3 aiMinPositionOnPlane = MathUtils.GetProjectionOnPlane(boundFarthestPositions.c0, planeNormal, planeOrigin);

            float distanceFromHeatmapMaxOriginToAiMaxPos = GetRightDistanceFromHeatmapOrigin(aiMaxPositionOnPlane, planeOrigin, planeRight);
            float distanceFromHeatmapMaxOriginToAiMinPos = GetRightDistanceFromHeatmapOrigin(aiMinPositionOnPlane, planeOrigin, planeRight);

            float inverseDistanceRatio = mapResolution / mapTrackData.width;
            byte mapCenterIndex = mapTrackData.pathCenterIndex;
            // startIndex comes from column c1 and endIndex from column c0. The fill covers [start,
            // end), so a range whose start is not below its end marks no cells in that pass.
            var heatmapIndexRange = new HeatmapIndexRange
            {
                startIndex = HeatMapHelpers.GetHeatmapIndexFromDistanceToOrigin(distanceFromHeatmapMaxOriginToAiMaxPos, mapCenterIndex,
                    inverseDistanceRatio,
                    mapResolution),
                endIndex = HeatMapHelpers.GetHeatmapIndexFromDistanceToOrigin(distanceFromHeatmapMaxOriginToAiMinPos, mapCenterIndex,
                    inverseDistanceRatio,
                    mapResolution)
            };
            return heatmapIndexRange;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static float GetRightDistanceFromHeatmapOrigin(float3 target, float3 planeOrigin, float3 planeRight)
        {
            // Signed offset along planeRight: positive to the right of the origin, negative to the
            // left.
            return math.dot(planeRight, target - planeOrigin);
        }

        /// <summary>
        /// Overwrites each of the first mapResolution cells with an all-zero element, so the
        /// strength comparison in the fill starts from nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void ResetRepulsionMaps(ref DynamicBuffer<RepulsionMapElement> repulsionMap, byte mapResolution)
        {
            for (byte i = 0; i < mapResolution; i++)
            {
                repulsionMap.ElementAt(i) = new RepulsionMapElement(0.0f, 0.0f, 0.0f, 0.0f);
            }
        }

        /// <summary>
        /// Writes each opponent's repulsion into the cells it covers, skipping cells that are
        /// already at least as strong. For opponents on the side, it also repels the whole stretch
        /// beyond the opponent, away from the owner.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void FillRepulsionMapWithOpponentRepulsion(ref DynamicBuffer<RepulsionMapElement> repulsionMap,
            in DynamicBuffer<OpponentRepulsionData> opponentRepulsions, byte mapResolution, byte ownerMapIndex)
        {
            DynamicBuffer<OpponentRepulsionData> opponents = opponentRepulsions;
            // An uncreated buffer carries no opponent data, so the map is left unchanged.
            if (!opponents.IsCreated)
                return;
            for (int i = 0; i < opponentRepulsions.Length; i++)
            {
                opponents = opponentRepulsions;
                OpponentRepulsionData opponentData = opponents[i];
                HeatmapIndexRange indexRange = opponentData.repulsionIndexRange;
                var isOpponentOnSide = opponentData.isOpponentOnSide;

                for (int j = indexRange.startIndex; j < indexRange.endIndex; j++)
                {
                    // The combined value is the clamped sum of the three influences. For example,
                    // 0.25 + 0.25 + 0 gives 32768: a cell already at 40000 is skipped, while one
                    // at 10000 gets all three influences added.
                    ushort value = HeatMapHelpers.ComputeHeatmapValue(opponentData.ttcRepulsionInfluence, opponentData.sideRepulsionInfluence,
                        opponentData.distanceRepulsionInfluence);
                    if (repulsionMap[j].value >= value)
                        continue;

                    RepulsionMapElement repulsionMapElement = repulsionMap[j];
                    repulsionMapElement.AddNormalizedRepulsion(opponentData.ttcRepulsionInfluence);
                    repulsionMapElement.AddNormalizedRepulsion(opponentData.sideRepulsionInfluence);
                    repulsionMapElement.AddNormalizedRepulsion(opponentData.distanceRepulsionInfluence);
                    repulsionMap[j] = repulsionMapElement;
                }

                // Opponents not on the side affect only their own range.
                if (!isOpponentOnSide)
                    continue;

                // Owner left of the range: the cells from endIndex to the right map edge are added
                // too, without the strength comparison. Owner right of endIndex: cells 0 to
                // startIndex - 1 are added. An owner inside the range adds nothing more.
                if (ownerMapIndex < indexRange.startIndex)
                {
                    for (int j = indexRange.endIndex; j < mapResolution; j++)
                    {
                        RepulsionMapElement repulsionMapElement = repulsionMap[j];
                        repulsionMapElement.AddNormalizedRepulsion(opponentData.ttcRepulsionInfluence);
                        repulsionMapElement.AddNormalizedRepulsion(opponentData.sideRepulsionInfluence);
                        repulsionMapElement.AddNormalizedRepulsion(opponentData.distanceRepulsionInfluence);
                        repulsionMap[j] = repulsionMapElement;
                    }
                }
                else if (ownerMapIndex > indexRange.endIndex)
                {
                    for (int j = 0; j < indexRange.startIndex; j++)
                    {
                        RepulsionMapElement repulsionMapElement = repulsionMap[j];
                        repulsionMapElement.AddNormalizedRepulsion(opponentData.ttcRepulsionInfluence);
                        repulsionMapElement.AddNormalizedRepulsion(opponentData.sideRepulsionInfluence);
                        repulsionMapElement.AddNormalizedRepulsion(opponentData.distanceRepulsionInfluence);
                        repulsionMap[j] = repulsionMapElement;
                    }
                }
            }
        }

        /// <summary>
        /// Negative time-to-collision gives no repulsion. Otherwise the value falls linearly from 1
        /// at minTtc to 0 at maxTtc, clamped, then scaled by the front or not-in-front modifier.
        /// Example: ttc 2 with a 0..5 window gives 0.6, and a 0.5 modifier makes it 0.3.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static float ComputeTtcRepulsion(float timeToCollision, bool isOpponentInFront, in AiRepulsionMapSettings repulsionMapSettings)
        {
            if (timeToCollision < 0)
                return 0.0f;

            float timeToCollisionRepulsion = math.clamp(
                (repulsionMapSettings.maxTtcForRepulsion - timeToCollision) /
                (repulsionMapSettings.maxTtcForRepulsion - repulsionMapSettings.minTtcForRepulsion), 0.0f, 1.0f);
            if (isOpponentInFront)
                timeToCollisionRepulsion *= repulsionMapSettings.ttcFrontRepulsionRatioModifier;
            else
                timeToCollisionRepulsion *= repulsionMapSettings.ttcNotInFrontRepulsionRatioModifier;
            return timeToCollisionRepulsion;
        }

        /// <summary>
        /// Side opponents get the constant side repulsion; all others get none.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static float ComputeSideRepulsion(bool isOpponentOnSide, in AiRepulsionMapSettings repulsionMapSettings)
        {
            if (!isOpponentOnSide)
                return 0;

            return repulsionMapSettings.sideOpponentRepulsion;
        }

        /// <summary>
        /// Applies only when the bounds overlap and noseToTail is non-negative. The value falls
        /// linearly from 1 at minDistance to 0 at maxDistance, e.g. 12 in a 0..30 window gives 18 /
        /// 30 = 0.6. Anything past 30 clamps to 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static float ComputeDistanceRepulsion(bool isOpponentOnSameLane, float noseToTail, in AiRepulsionMapSettings repulsionMapSettings)
        {
            float distanceRepulsion = 0;
            if (isOpponentOnSameLane && noseToTail >= 0)
            {
                float absDistance = math.abs(noseToTail);
                distanceRepulsion = math.clamp((repulsionMapSettings.maxDistanceForRepulsion - absDistance) /
                                               (repulsionMapSettings.maxDistanceForRepulsion - repulsionMapSettings.minDistanceForRepulsion),
                    0.0f, 1.0f);
            }

            return distanceRepulsion;
        }
    }


    /// <summary>
    /// Burst-compiled job wrapper around ComputeMapBaseData using racing limits (the default flag).
    /// It writes its single result to element 0, so the output array needs at least one element.
    /// </summary>
    [BurstCompile]
    public struct ComputeMapBaseDataJob : IJob
    {
        public DynamicBuffer<PathNode> pathNodes;
        public NativeArray<MapBaseData> mapBaseDataOutput;
        public IndexedPathRegistrationData pathRegistrationData;
        public float additionalBorderWidth;
        public byte mapResolution;

        public void Execute()
        {
            HeatMapRequests.ComputeMapBaseData(pathNodes, pathRegistrationData, mapResolution, out MapBaseData mapBaseData,
                additionalBorderWidth);
            mapBaseDataOutput[0] = mapBaseData;
        }
    }
}
