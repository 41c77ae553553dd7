/*
 * Static helpers for an AI driver's overtaking logic in Unity DOTS. They set up overtaking
 * components through an EntityCommandBuffer, and they filter opponent avoidance data into
 * candidates and targets. They turn heatmap repulsion and attraction values into lateral route
 * ranges. They widen each range into a corridor by walking the racing line's main route, then pick
 * a corridor and side that let the attacker pass targets. They also score target priority. Lateral
 * deviations mix two frames: target data is relative to the attacker, and corridor ranges are
 * path-relative, so target values are shifted by the attacker's deviation before comparison. The
 * two comparers at the end order target buffers by distance or by priority.
 */
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;

using Drasario;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.DOTS;
using Drasario.Physics.DOTS;
using Drasario.RacingLine.DOTS;
using Drasario.Vehicle.DOTS;
using Drasario.Vehicle;


namespace Drasario.Ai.DOTS
{
    public static class AiOvertakingHelpers
    {
        /// <summary>
        /// Changes are queued on the command buffer and only exist after playback. With
        /// onlyDefaultComponents set, only the settings container and AiBehaviourHeatmapEntities
        /// are added. Otherwise the entity also gets progression data with overtaking allowed and
        /// four empty buffers for ranges, corridors, candidates and targets.
        /// </summary>
        public static void AddOvertakingComponentsToEntity(EntityCommandBuffer  entityCommandBuffer, Entity entity, BlobAssetReference<AiOvertakingSettingsBlob> overtakingSettingsBlob = default, bool onlyDefaultComponents = false)
        {
            // The container is added even when the blob reference is left at its default.
            // ComputeOvertakingTargetPriority, ComputeAndFillRouteIntervals and
            // FilterRouteRangesByScore read blobReference.Value, so they need a created blob here.
            entityCommandBuffer.AddComponent(entity, new OvertakingSettingsBlobContainer{blobReference = overtakingSettingsBlob});
            entityCommandBuffer.AddComponent<AiBehaviourHeatmapEntities>(entity);

            if (!onlyDefaultComponents)
            {
                entityCommandBuffer.AddComponent(entity, new OvertakingProgressionData() { isOvertakingAllowed = true });
                entityCommandBuffer.AddBuffer<OvertakingRouteRange>(entity);
                entityCommandBuffer.AddBuffer<OvertakingRouteCorridor>(entity);
                entityCommandBuffer.AddBuffer<OvertakingCandidateData>(entity);
                entityCommandBuffer.AddBuffer<OvertakingTargetData>(entity);
            }
        }

        /// <summary>
        /// A heatmap entity only needs the route range buffer, which ComputeAndFillRouteIntervals
        /// clears and refills.
        /// </summary>
        public static void AddOvertakingComponentsToHeatmapEntity(EntityCommandBuffer  entityCommandBuffer, Entity heatmapEntity)
        {
            entityCommandBuffer.AddBuffer<OvertakingRouteRange>(heatmapEntity);
        }

        /// <summary>
        /// Returns the UniqueId of the first AiOvertakingSettings found in the order of
        /// AiSettings.Settings. Returns UniqueId.Invalid when the database has no AiSettings, which
        /// is also logged as an error, or when no entry is of that type.
        /// </summary>
        public static UniqueId GetFirstAiOvertakingSettings()
        {
            UniqueId overtakingSettingsAfterFiltering = UniqueId.Invalid;
            AiSettings aiSettings = DatabaseManager.Instance.GetScriptableObject<AiSettings>();
            if (aiSettings == null)
            {
                IDrasarioLogger.LogError<VehicleRuntimeTags>(
                    nameof(AiOvertakingHelpers),
                    "Can't retrieve the AiSettings in the database manager. Please make sure to a a reference to it.",
                    null);
                return overtakingSettingsAfterFiltering;
            }

            foreach (IAISettings aiSetting in aiSettings.Settings)
            {
                if (aiSetting is AiOvertakingSettings overtakingSettings)
                {
                    overtakingSettingsAfterFiltering = overtakingSettings.UniqueId;
                    break;
                }
            }

            return overtakingSettingsAfterFiltering;
        }

        /// <summary>
        /// An opponent qualifies only if it is beside or ahead, and also either closing within
        /// maxTtc or inside the inclusive distance window. For example, with maxTtc 3 and
        /// distanceRange (0,20), ttc 2 passes. Ttc 5 at distance 25 fails. A negative ttc still
        /// passes when the distance lies in the window.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsOpponentDataCandidateForOvertaking(in AiOpponentAvoidanceData avoidanceData,
            float maxTtc, float2 distanceRange)
        {
            float ttc = avoidanceData.timeToCollision;

            if ((avoidanceData.isOpponentOnSide || avoidanceData.isOpponentAhead) &&  
                ((ttc >= 0.0f && ttc <= maxTtc) ||
                       (avoidanceData.pathRelativeDistance >= distanceRange.x &&
                        avoidanceData.pathRelativeDistance <= distanceRange.y)))
            {
                return true;
            }

            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int GetOvertakingCandidateIndex(in AiBehaviourId id, in DynamicBuffer<OvertakingCandidateData> overtakingCandidates)
        {
            for (int i = 0, count = overtakingCandidates.Length; i < count; i++)
            {
                if (overtakingCandidates[i].id ==  id)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Eligible only when timeToCollision lies in the inclusive range [0, maxTTC]; a negative
        /// value is rejected.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsCandidateEligibleAsTarget(in OvertakingCandidateData overtakingCandidateData, float maxTTC)
        {
            if ( overtakingCandidateData.timeToCollision >= 0 && overtakingCandidateData.timeToCollision <= maxTTC)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The result is decided by timeToCollision alone: outside [0, maxTTC] gives false,
        /// anything inside gives true.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsCandidateEligibleAsTarget(in OvertakingCandidateData candidateData, float maxTTC, float minDistance, float maxDistance)
        {
            if (candidateData.timeToCollision < 0 || candidateData.timeToCollision > maxTTC)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same scan as GetOvertakingCandidateIndex but over targets; returns -1 when the id is not
        /// found.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int GetOvertakingTargetIndex(in AiBehaviourId id, in DynamicBuffer<OvertakingTargetData> overtakingTargets)
        {
            for (int i = 0, count = overtakingTargets.Length; i < count; i++)
            {
                if (overtakingTargets[i].id == id)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Continuity holds only when MathUtils.TryComputeRangeIntersection reports an overlap and
        /// that overlap is at least vehicleWidth wide. A failed intersection returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool CheckCorridorContinuityForClosestTarget(float2 currentCorridorRange, float2 previousCorridorRange, float vehicleWidth)
        {
            if (MathUtils.TryComputeRangeIntersection(previousCorridorRange, currentCorridorRange, out float2 intersection) &&
                intersection.y - intersection.x >= vehicleWidth)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Scans every route corridor whose start range intersects currentCorridor and whose full
        /// start width is at least vehicleWidth plus the side safety width.
        /// previousPickedCorridorWidth stays 0 in this loop, so any positive intersection qualifies
        /// and a later qualifying corridor replaces an earlier one. The result is therefore the
        /// last qualifying corridor in buffer order. With no match, the method returns false with a
        /// zero range and OvertakingRouteCorridorData.NULL.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryFindContinuousCorridorLateralDeviationRange(float2 currentCorridor, in DynamicBuffer<OvertakingRouteCorridor> routeCorridors,
            float corridorAdditionalSideSafetyWidth, float vehicleWidth, out float2 foundCorridorLateralDeviationRange, out OvertakingRouteCorridorData usedRouteCorridorData)
        {
            int routeCorridorCount = routeCorridors.Length;

            float previousPickedCorridorWidth = 0;
            foundCorridorLateralDeviationRange = float2.zero;
            bool foundValidCorridor = false;
            usedRouteCorridorData = OvertakingRouteCorridorData.NULL;

            for (int i = 0; i < routeCorridorCount; i++)
            {
                float2 routeCorridor = routeCorridors[i].value.startLateralDeviationRange;

                if (MathUtils.TryComputeRangeIntersection(currentCorridor, routeCorridor, out float2 intersection))
                {
                    float intersectionWidth = intersection.y - intersection.x;

                    float minSafeCorridorWidth = vehicleWidth + corridorAdditionalSideSafetyWidth;

                    // The width test uses the route corridor's whole start range, not the overlap
                    // with currentCorridor.
                    if (routeCorridor.y - routeCorridor.x >= minSafeCorridorWidth && intersectionWidth > previousPickedCorridorWidth)
                    {
                        usedRouteCorridorData = routeCorridors[i].value;
                        foundCorridorLateralDeviationRange = routeCorridor;
                        foundValidCorridor = true;
                    }
                }
            }
            return foundValidCorridor;
        }

        /// <summary>
        /// For each target, sets possibleOvertakingSides to the union of sides offered by all
        /// corridors. Each side needs vehicleWidth plus the safety width on both sides; for
        /// example, a width of 2 with 0.5 safety requires 3.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ComputePossibleOvertakingCorridorsForTargets(ref DynamicBuffer<OvertakingTargetData> overtakingTargetDatas,
            in DynamicBuffer<OvertakingRouteCorridor> routeCorridors,
            float attackerLateralDeviation, float safetyAdditionalCorridorWidth, float vehicleWidth)
        {
            int targetCount = overtakingTargetDatas.Length;
            int corridorCount = routeCorridors.Length;
            for (int i = 0; i < targetCount; i++)
            {
                ref var overtakingTargetData = ref overtakingTargetDatas.ElementAt(i);
                // Reset first because sides are accumulated with OR below; otherwise sides from
                // the previous call would persist.
                overtakingTargetData.possibleOvertakingSides = OvertakingSide.None;
                // The target's deviation is relative to the attacker, while corridor ranges are
                // path-relative. For example, an attacker at 1.5 with a target at -2 relative puts
                // the opponent at -0.5.
                float opponentLateralDeviation = attackerLateralDeviation + overtakingTargetData.pathRelativeLateralDeviation;

                for (int j = 0; j < corridorCount; j++)
                {
                    OvertakingRouteCorridorData routeCorridorData = routeCorridors[j].value;

                    float overtakingCorridorWidth = vehicleWidth + safetyAdditionalCorridorWidth * 2;

                    if (IsOvertakingCorridorCompatibleWithTarget(in overtakingTargetData,
                        overtakingCorridorWidth, opponentLateralDeviation, routeCorridorData.startLateralDeviationRange,
                        out var overtakingSide))
                    {
                        overtakingTargetData.possibleOvertakingSides |= overtakingSide;
                    }
                }
            }
        }

        /// <summary>
        /// Rejects corridors whose total width is below minCorridorWidth before testing each side
        /// of the opponent. overtakingSide is None whenever false is returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsOvertakingCorridorCompatibleWithTarget(in OvertakingTargetData overtakingTargetData, float minCorridorWidth, float opponentLateralDeviation, float2 overtakingCorridorLateralDeviationRange, out OvertakingSide overtakingSide)
        {
            float overtakingCorridorWidth = overtakingCorridorLateralDeviationRange.y - overtakingCorridorLateralDeviationRange.x;
            if (overtakingCorridorWidth >= minCorridorWidth)
            {
                return TryComputeCorridorOvertakingSide(overtakingCorridorLateralDeviationRange, opponentLateralDeviation, overtakingTargetData.vehicleHalfWidth, minCorridorWidth, out overtakingSide);
            }
            overtakingSide = OvertakingSide.None;
            return false;
        }

        /// <summary>
        /// The Left sub-range runs from the corridor start to the opponent's lower edge. The Right
        /// sub-range runs from the opponent's upper edge to the corridor end. Each side must be at
        /// least minCorridorWidth wide, and both can be set. Example: corridor (-4,4), opponent at
        /// 0 with half-width 1, min 3 gives Left (-4,-1) and Right (1,4), so Left|Right. With the
        /// opponent at 2 instead, Right is only 1 wide, so the result is Left only.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryComputeCorridorOvertakingSide(float2 corridorLateralDeviationRange, float opponentLateralDeviation, float opponentHalfWidth, float minCorridorWidth,
          out OvertakingSide overtakingSide)
        {
            overtakingSide = OvertakingSide.None;

            float leftBoxSideLatDeviation = opponentLateralDeviation - opponentHalfWidth;

            // The min keeps the left sub-range inside the corridor when the opponent's edge lies
            // past the corridor's upper end.
            float maxOvertakingCorridorLatDeviationOnLeft = math.min(corridorLateralDeviationRange.y, leftBoxSideLatDeviation);
            if (maxOvertakingCorridorLatDeviationOnLeft - corridorLateralDeviationRange.x >= minCorridorWidth)
            {
                overtakingSide |= OvertakingSide.Left;
            }

            float rightBoxSideLatDeviation = opponentLateralDeviation + opponentHalfWidth;

            // The max keeps the right sub-range inside the corridor when the opponent's edge lies
            // below the corridor start.
            float minOvertakingCorridorLatDeviationOnRight = math.max(corridorLateralDeviationRange.x, rightBoxSideLatDeviation);
            if (corridorLateralDeviationRange.y - minOvertakingCorridorLatDeviationOnRight >= minCorridorWidth)
            {
                overtakingSide |= OvertakingSide.Right;
            }

            return overtakingSide != OvertakingSide.None;
        }

        /// <summary>
        /// Per corridor, counts how many targets in buffer order can be passed, stopping at the
        /// first target with no side free, so buffer order decides the count. The corridor with the
        /// longest such run wins. Each target is tested against the corridor's own start bounds,
        /// because only the bound next to the target is replaced. The side is the one chosen for
        /// the last counted target of the winning corridor.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryComputeOvertakingCorridorFittingMaxTargets(in DynamicBuffer<OvertakingTargetData> overtakingTargetDatas,
                 in DynamicBuffer<OvertakingRouteCorridor> routeCorridors, float attackerLateralDeviation,
            float safetyAdditionalCorridorWidth, float vehicleWidth,
            out OvertakingRouteCorridorData finalOvertakingRouteCorridor, out OvertakingSide finalOvertakingSide)
        {
            int targetCount = overtakingTargetDatas.Length;
            int routeCorridorCount = routeCorridors.Length;

            //search the corridor that has the maximum number of possible overtaking.
            int overtakingCorridorIndex = -1;
            int maximumPossibleOvertaking = 0;
            OvertakingSide selectedOvertakingSide = OvertakingSide.None;

            for (int i = 0; i < routeCorridorCount; i++)
            {
                var route = routeCorridors[i].value;
                float2 overtakingCorridorLeftRange = route.startLateralDeviationRange;
                float2 overtakingCorridorRightRange = route.startLateralDeviationRange;

                int possibleOvertakingCount = 0;
                for (int j = 0; j < targetCount; j++)
                {
                    OvertakingTargetData overtakingTargetData = overtakingTargetDatas[j];

                    // The safety width is added once here, unlike the doubled margin in
                    // ComputePossibleOvertakingCorridorsForTargets.
                    float minCorridorWidthWithSafetyMargin = vehicleWidth + safetyAdditionalCorridorWidth;
                    bool leftOvertakingPossible = TryComputeCorridorRangeForLeftOvertaking(in overtakingTargetData,
                        overtakingCorridorLeftRange.x, attackerLateralDeviation, minCorridorWidthWithSafetyMargin,
                        out overtakingCorridorLeftRange);

                    bool rightOvertakingPossible = TryComputeCorridorRangeForRightOvertaking(in overtakingTargetData,
                        overtakingCorridorRightRange.y, attackerLateralDeviation, minCorridorWidthWithSafetyMargin,
                        out overtakingCorridorRightRange);

                    if (!leftOvertakingPossible && !rightOvertakingPossible)
                    {
                        // Ends this corridor's count; later targets are not considered even if
                        // they could be passed.
                        break;
                    }

                    possibleOvertakingCount++;

                    // Strictly greater, so on a tie the earlier corridor in the buffer is kept.
                    if (possibleOvertakingCount > maximumPossibleOvertaking)
                    {
                        maximumPossibleOvertaking = possibleOvertakingCount;
                        overtakingCorridorIndex = i;

                        //take the closest middle of corridor for overtaking in order to stay the most middle as possible because it can help for next corridors
                        float leftOvertakingSideMiddle = float.MaxValue;
                        if (leftOvertakingPossible)
                        {
                            leftOvertakingSideMiddle = math.abs((overtakingCorridorLeftRange.y + overtakingCorridorLeftRange.x) * 0.5f - attackerLateralDeviation);

                            selectedOvertakingSide = OvertakingSide.Left;
                        }

                        // Right replaces Left only when its middle is strictly closer to the
                        // attacker. If Left is impossible, leftOvertakingSideMiddle stays
                        // float.MaxValue, so any possible Right is taken.
                        if (rightOvertakingPossible && math.abs((overtakingCorridorRightRange.y + overtakingCorridorRightRange.x) * 0.5f - attackerLateralDeviation) < leftOvertakingSideMiddle)
                        {
                            selectedOvertakingSide = OvertakingSide.Right;
                        }
                    }
                }
            }

            // Stays -1 when either buffer is empty or no corridor can pass even its first target.
            if (overtakingCorridorIndex > -1)
            {
                finalOvertakingRouteCorridor = routeCorridors[overtakingCorridorIndex].value;
                finalOvertakingSide = selectedOvertakingSide;
                return true;
            }

            finalOvertakingRouteCorridor = OvertakingRouteCorridorData.NULL;
            finalOvertakingSide = OvertakingSide.None;
            return false;
        }

        /// <summary>
        /// Outputs the range from minLateralDeviation to the opponent's lower edge even when it is
        /// too narrow, and requires its width to be strictly above minCorridorWidth. Example: min
        /// -5, attacker 1, target -2 relative with half-width 1 gives edge -2 and width 3, so false
        /// for a min of 3.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryComputeCorridorRangeForLeftOvertaking(in OvertakingTargetData overtakingTargetData, 
            float minLateralDeviation, float attackerLateralDeviation, float minCorridorWidth, out float2 corridorRange)
        {
            float opponentLeftBoxSideDeviation =
                attackerLateralDeviation + overtakingTargetData.pathRelativeLateralDeviation - overtakingTargetData.vehicleHalfWidth;

            float width = opponentLeftBoxSideDeviation - minLateralDeviation;

            corridorRange = new float2(minLateralDeviation, opponentLeftBoxSideDeviation);

            return width > minCorridorWidth;
        }

        /// <summary>
        /// Mirror of the left case: the range runs from the opponent's upper edge to
        /// maxLateralDeviation. The width must be strictly above minCorridorWidth, and the range is
        /// output regardless.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryComputeCorridorRangeForRightOvertaking(in OvertakingTargetData overtakingTargetData,
            float maxLateralDeviation, float attackerLateralDeviation, float minCorridorWidth, out float2 corridorRange)
        {
            float opponentRightBoxSideDeviation =
                attackerLateralDeviation + overtakingTargetData.pathRelativeLateralDeviation + overtakingTargetData.vehicleHalfWidth;

            float width = maxLateralDeviation - opponentRightBoxSideDeviation;

            corridorRange = new float2(opponentRightBoxSideDeviation, maxLateralDeviation);

            return width > minCorridorWidth;
        }

        /// <summary>
        /// Clips the corridor's start range to values at or below the reference and accepts it when
        /// the clipped width is at least minCorridorWidth. Example: range (-3,4) with reference 1
        /// gives (-3,1), width 4. A reference below the range start gives a negative width and
        /// false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsCorridorOnLeftOf(in OvertakingRouteCorridorData overtakingRouteCorridor,
            float referenceLateralDeviation, float minCorridorWidth, out float2 corridorRange)
        {
            float2 lateralDeviationRange = overtakingRouteCorridor.startLateralDeviationRange;
            float leftMaxLateraldeviation =
                math.min(lateralDeviationRange.y, referenceLateralDeviation);

            float corridorWidth = leftMaxLateraldeviation - lateralDeviationRange.x;
            corridorRange = new float2(lateralDeviationRange.x, leftMaxLateraldeviation);

            return corridorWidth >= minCorridorWidth;
        }

        /// <summary>
        /// Clips the start range to values at or above the reference, using an inclusive width
        /// test. Example: range (-3,4) with reference 1 gives (1,4), width 3.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsCorridorOnRightOf(in OvertakingRouteCorridorData overtakingRouteCorridor,
            float referenceLateralDeviation, float minCorridorWidth, out float2 corridorRange)
        {
            float2 lateralDeviationRange = overtakingRouteCorridor.startLateralDeviationRange;
            float rightMinLateralDeviation =
                math.max(lateralDeviationRange.x, referenceLateralDeviation);

            float corridorWidth = lateralDeviationRange.y - rightMinLateralDeviation;
            corridorRange = new float2(rightMinLateralDeviation, lateralDeviationRange.y);

            return corridorWidth >= minCorridorWidth;
        }

        /// <summary>
        /// Cuts a window of desiredWidth from the wide range, anchored at the end nearest lateral
        /// deviation 0, or centred on 0 when the range straddles 0. Examples with width 2: (-5,-1)
        /// gives (-3,-1); (1,6) gives (1,3); (-4,4) gives (-1,1). The result is not clipped when
        /// the wide range is narrower than desiredWidth: (-5,-4) gives (-6,-4).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float2 RefineOvertakingCorridor(float2 wideOvertakingCorridorRange, float desiredWidth)
        {
            if (wideOvertakingCorridorRange.y <= 0)
            {
                //corridor total range if on the right of the lateral deviation 0.
                return new float2(wideOvertakingCorridorRange.y - desiredWidth, wideOvertakingCorridorRange.y);
            }
            else if (wideOvertakingCorridorRange.x >= 0)
            {
                //corridor total range if on the left of the lateral deviation 0.
                return new float2(wideOvertakingCorridorRange.x, wideOvertakingCorridorRange.x + desiredWidth);
            }
            else
            {
                float halfDesiredWidth = desiredWidth * 0.5f;
                // Both halves fit around 0, so the window is centred on 0.
                if (wideOvertakingCorridorRange.x <= -halfDesiredWidth && wideOvertakingCorridorRange.y >= halfDesiredWidth)
                {
                    return new float2(-halfDesiredWidth, halfDesiredWidth);
                }
                else if(wideOvertakingCorridorRange.x > -halfDesiredWidth)
                {
                    return new float2(wideOvertakingCorridorRange.x, wideOvertakingCorridorRange.x + desiredWidth);
                }
                else
                {
                    // Here the upper end is the short one: (-4,0.5) with width 2 gives (-1.5,0.5).
                    return new float2(wideOvertakingCorridorRange.y - desiredWidth, wideOvertakingCorridorRange.y);
                }
            }
        }

        /// <summary>
        /// Requires TTC at most maxTtcToOvertake and a nose-to-tail gap at least the safe distance.
        /// There is no lower TTC bound here, so a negative TTC passes the first test.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool CanStartOvertakeTarget(in OvertakingTargetData overtakingTargetData, float maxTtcToOvertake, float safeNoseToTailDistance)
        {
            return overtakingTargetData.timeToCollision <= maxTtcToOvertake &&
                overtakingTargetData.noseToTail >= safeNoseToTailDistance;
        }

        /// <summary>
        /// Requires TTC at least minSafeTtc and the same minimum nose-to-tail gap; a smaller TTC
        /// means closing in is refused.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool CanComeCloserSafely(in OvertakingTargetData overtakingTargetData, float minSafeTtc, float safeNoseToTailDistance)
        {
            return overtakingTargetData.timeToCollision >= minSafeTtc &&
                overtakingTargetData.noseToTail >= safeNoseToTailDistance;
        }
        /// <summary>
        /// Slow opponents use the fixed distance; other opponents get a distance derived from
        /// closing rate and speed.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ComputeCorridorMinDistance(float clr,
            float noseToTail, float additionalDistanceToCheck, float longitudinalVelocity, bool isOpponentSlow, float minDistanceForSlowOpponents)
        {
            if (isOpponentSlow)
            {
                return minDistanceForSlowOpponents;
            }

            return ComputeMinDistanceToOvertake(clr, noseToTail, additionalDistanceToCheck, longitudinalVelocity);
        }

        /// <summary>
        /// Time to overtake is the gap plus the extra distance divided by clr, and the result is
        /// that time multiplied by longitudinalVelocity. Example: gap 10, extra 5, clr 3 gives 5 s;
        /// at 40 that is 200. With clr at or below 0 the time is float.MaxValue. A velocity above 1
        /// then overflows to infinity, and a velocity of 0 gives 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ComputeMinDistanceToOvertake(float clr,
            float noseToTail, float additionalDistanceToCheck, float longitudinalVelocity)
        {
            float timeToOvertake = clr > 0 ? (noseToTail + additionalDistanceToCheck) / clr : float.MaxValue;

            return longitudinalVelocity * timeToOvertake;
        }

        /// <summary>
        /// Combines four scores, each clamped to [0,1], as a weighted sum scaled by
        /// maxScoreForOvertakingTargetPriority. Example: maxDistance 50 and distance 10 give 0.8.
        /// With all weights 0.25 and scores 0.8, 0.5, 1 and 0, the sum is 0.575, which becomes 57.5
        /// for a max score of 100.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ComputeOvertakingTargetPriority(float pathRelativeDistance, float pathRelativeLateralDeviation,
            float timeToCollision, float longitudinalVelocity,
            in OvertakingSettingsBlobContainer overtakingSettingsBlobContainer)
        {
            // Read by ref from the blob, which must have been created.
            ref OvertakingTargetPriorityScoreSettings overtakingTargetPriorityScoreSettings =
                    ref overtakingSettingsBlobContainer.blobReference.Value.overtakingTargetPriorityScoreSettings;

            float weightDistance = overtakingTargetPriorityScoreSettings.weightDistanceScore;
            float weightTtc = overtakingTargetPriorityScoreSettings.weightTTCScore;
            float weightLateralDeviation = overtakingTargetPriorityScoreSettings.weightLateralDeviationScore;
            float weightDeltaVelocity = overtakingTargetPriorityScoreSettings.weightDeltaVelocityScore;

            //avoid values that can produce division by 0.
            float maxDistance = math.max(0.01f, overtakingTargetPriorityScoreSettings.maxDistanceScore);
            float maxTtc = math.max(0.01f, overtakingTargetPriorityScoreSettings.maxTtcScore);
            float maxLateralDeviation = math.max(0.01f, overtakingTargetPriorityScoreSettings.maxLateralDeviation);
            float maxDeltaVelocity = math.max(0.01f, overtakingTargetPriorityScoreSettings.maxDeltaVelocity);

            // Nearer targets score higher: 0 at or beyond maxDistance, and 1 for distances at or
            // below 0.
            float distanceScore = math.clamp(1 - (pathRelativeDistance / maxDistance), 0.0f, 1.0f);

            // A non-positive TTC gets the full score of 1 instead of being scaled.
            float ttcScore = timeToCollision > 0 ? math.clamp(1 - (timeToCollision / maxTtc), 0.0f, 1.0f) : 1;

            float lateralDeviationScore = math.clamp(1 - math.abs(pathRelativeLateralDeviation) / maxLateralDeviation, 0.0f, 1.0f);

            // Scores 1 at a velocity of 0 or below and falls to 0 at maxDeltaVelocity and above.
            float deltaVelocityScore = math.clamp((maxDeltaVelocity - longitudinalVelocity) / maxDeltaVelocity, 0.0f, 1.0f);

            float priorityScore = distanceScore * weightDistance + ttcScore * weightTtc +
                lateralDeviationScore * weightLateralDeviation + deltaVelocityScore * weightDeltaVelocity;

            return priorityScore * overtakingTargetPriorityScoreSettings.maxScoreForOvertakingTargetPriority;
        }

        /// <summary>
        /// Clears the buffer and rebuilds it from the first mapResolution repulsion elements. Each
        /// maximal run of consecutive elements at or below the threshold becomes one inclusive
        /// index range. Example: with resolution 6 and values low, low, high, low, low, low, the
        /// ranges are (0,1) and (3,5). A resolution of 0 leaves the buffer empty, and the repulsion
        /// buffer must hold at least mapResolution elements.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ComputeAndFillRouteIntervals(ref DynamicBuffer<OvertakingRouteRange> routeRanges,
            byte mapResolution, in DynamicBuffer<RepulsionMapElement> repulsionMapElements,
            in OvertakingSettingsBlobContainer overtakingSettingsBlobContainer)
        {
            routeRanges.Clear();

            // The settings store a ratio; it is converted to the heatmap's value scale before
            // comparison.
            float maxValueForValidOvertakingRouteRanges = HeatMapHelpers.ComputeHeatmapValueFromRatio(
                overtakingSettingsBlobContainer.blobReference.Value.maxRepulsionForOvertakingRouteRange);

            bool isPreviousElementBehindRangeThreshold = false;
            int startIndex = 0;
            for (int i = 0; i < mapResolution; i++)
            {
                RepulsionMapElement repulsionMapElement = repulsionMapElements[i];
                // Despite the wording, "behind" here means at or below the threshold, which marks
                // a usable cell.
                bool isIndexBehindRangeThreshold = repulsionMapElement.value <= maxValueForValidOvertakingRouteRanges;
                if (isIndexBehindRangeThreshold && !isPreviousElementBehindRangeThreshold)
                {
                    isPreviousElementBehindRangeThreshold = true;
                    //start building an interval
                    startIndex = i;
                }
                else if (!isIndexBehindRangeThreshold & isPreviousElementBehindRangeThreshold)
                {
                    //add complete range
                    routeRanges.Add(new OvertakingRouteRange
                    {
                        indexRange = new HeatmapIndexRange
                        {
                            startIndex = (byte)startIndex,
                            endIndex = (byte)(i - 1)
                        }
                    });

                    isPreviousElementBehindRangeThreshold = false;
                    continue;
                }
            }

            // A run that reaches the last cell is never closed inside the loop, so it is added
            // here, ending at mapResolution - 1.
            if (isPreviousElementBehindRangeThreshold)
            {
                //add complete range
                routeRanges.Add(new OvertakingRouteRange
                {
                    indexRange = new HeatmapIndexRange
                    {
                        startIndex = (byte)startIndex,
                        endIndex = (byte)(mapResolution - 1)
                    }
                });
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift elements that are still to be visited.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void FilterRouteRangesByMinLength(ref DynamicBuffer<OvertakingRouteRange> routeRanges, int filterMinLength)
        {
            for (var i = routeRanges.Length - 1; i > -1; i--)
            {
                OvertakingRouteRange routeRange = routeRanges[i];

                if (routeRange.indexRange.Length < filterMinLength)
                {
                    routeRanges.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Scores each range as the integer average of attraction minus repulsion over its
        /// inclusive cells and removes ranges below the threshold. Example: cells 2..4 with
        /// attraction sum 60 and repulsion sum 15 give 45 / 3 = 15. If everything is removed, the
        /// best-scoring range is re-added.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void FilterRouteRangesByScore(ref DynamicBuffer<OvertakingRouteRange> routeRanges,
            in DynamicBuffer<AttractionMapElement> attractionMapElements,
            in DynamicBuffer<RepulsionMapElement> repulsionMapElements, in OvertakingSettingsBlobContainer overtakingSettingsBlobContainer)
        {
            float minRouteScore = HeatMapHelpers.ComputeHeatmapValueFromRatio(
                overtakingSettingsBlobContainer.blobReference.Value.minScoreForValidOvertakingRouteRange);

            int routeRangesCount = routeRanges.Length;
            OvertakingRouteRange maxScoreRouteCandidate = default;
            // Starting at -1, a range with a score of -1 or lower never becomes the candidate. If
            // all ranges score that low and are removed, or the buffer starts empty, a
            // default-valued range is added at the end.
            int maxScore = -1;
            for (var i = routeRangesCount -1 ; i > -1; i--)
            {
                OvertakingRouteRange routeRange = routeRanges[i];
                int attractionSum = 0;
                int repulsionSum = 0;
                for (int j = routeRange.indexRange.startIndex; j <= routeRange.indexRange.endIndex; j++)
                {
                    attractionSum += attractionMapElements[j].value;
                    repulsionSum += repulsionMapElements[j].value;
                }

                // Integer division truncates toward zero; the divisor is the inclusive cell count,
                // so it is at least 1 for ordered ranges.
                int score = (attractionSum - repulsionSum) / (routeRange.indexRange.endIndex - routeRange.indexRange.startIndex + 1);

                // Strictly less-than while walking backwards, so on a tie the range with the
                // higher index is kept.
                if (maxScore < score)
                {
                    maxScore = score;
                    maxScoreRouteCandidate = routeRange;
                }

                if (score < minRouteScore)
                {
                    routeRanges.RemoveAt(i);
                }
            }

            if (routeRanges.IsEmpty)
            {
                routeRanges.Add(maxScoreRouteCandidate);
            }
        }

        /// <summary>
        /// Converts heatmap indices to lateral deviation and clamps them to the current racing
        /// limits. It then walks the main route in steps up to traversalMaxDistance, reading the
        /// racing limits at each step. Within maxDistanceToReduceWidth the corridor is clipped to
        /// those limits. Beyond it, the width is estimated from the limits minus the starting side
        /// offsets. The walk stops on a failed traversal or once the width drops below
        /// vehicleWidth, and length holds the distance actually covered.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static OvertakingRouteCorridorData ComputeRouteCorridorFromRouteRange(in OvertakingRouteRange routeRange, float vehicleWidth,
            byte mapResolution, in MapTrackData mapTrackData, in RacingLineRegistrationData racingLineRegistrationData, in RacingLine.DOTS.RacingLine racingLine, in CorridorComputationParameters corridorComputationParameters)
        {
            // Example: track width 20 at resolution 10 gives cells 2 wide. With pathCenterIndex 5,
            // indices 3 and 6 map to -4 and 2.
            float overtakingSectorWidth = mapTrackData.width / mapResolution;
            float overtakingSectorLateralDeviationStart = (routeRange.indexRange.startIndex - mapTrackData.pathCenterIndex) * overtakingSectorWidth;
            float overtakingSectorLateralDeviationEnd = (routeRange.indexRange.endIndex - mapTrackData.pathCenterIndex) * overtakingSectorWidth;

            float2 routeRacingLimits = RacingLineHelpers.GetWaypointRacingLimits(racingLine, racingLineRegistrationData);

            overtakingSectorLateralDeviationStart = math.max(routeRacingLimits.x, overtakingSectorLateralDeviationStart);
            overtakingSectorLateralDeviationEnd = math.min(routeRacingLimits.y, overtakingSectorLateralDeviationEnd);

            // The gaps between the clamped corridor and each racing limit at the start are reused
            // past maxDistanceToReduceWidth to estimate the width there.
            float lateralDeviationOffsetLeft = overtakingSectorLateralDeviationStart - routeRacingLimits.x;
            float lateralDeviationOffsetRight = routeRacingLimits.y - overtakingSectorLateralDeviationEnd;

            float2 firstReducedCorridorLateralDeviationRange = new float2(overtakingSectorLateralDeviationStart, overtakingSectorLateralDeviationEnd);
            float2 smallestCorridorRange = firstReducedCorridorLateralDeviationRange;

            float minWidth = firstReducedCorridorLateralDeviationRange.y - firstReducedCorridorLateralDeviationRange.x;
            float minWidthDistance = 0;
            float lookupDistance = overtakingSectorLateralDeviationStart;
            float lookdownDistance = overtakingSectorLateralDeviationEnd;

            float accumulatedRoutedDistance = 0;
            float mainRouteTraversalDistanceStep = corridorComputationParameters.traversalDistanceStep;
            // Rounds the step count up. Example: max 50 with step 20 gives 2 full steps plus a
            // remainder of 10, so 3 steps, and the last step is shortened to 10 below.
            // traversalDistanceStep must be positive.
            int traversalStepCount = (int)math.floor(corridorComputationParameters.traversalMaxDistance / mainRouteTraversalDistanceStep);

            if (corridorComputationParameters.traversalMaxDistance % mainRouteTraversalDistanceStep > 0)
            {
                traversalStepCount += 1;
            }

            // A copy is advanced, so each traversal starts where the previous one ended and the
            // caller's registration is left untouched.
            RacingLineRegistrationData racingLineRegistrationForTraversals = racingLineRegistrationData;
            for (int i = 0; i < traversalStepCount; i++)
            {
                float remainingDistanceToTraverse = corridorComputationParameters.traversalMaxDistance - accumulatedRoutedDistance;

                if (remainingDistanceToTraverse < mainRouteTraversalDistanceStep)
                {
                    mainRouteTraversalDistanceStep = remainingDistanceToTraverse;
                }

                // Either a rejected request or an unsuccessful output ends the walk, keeping
                // everything measured up to the previous step.
                if (!RacingLineTraversalRequests.TraverseRacingLine(racingLine,
                    new TraversalRequestInput(racingLineRegistrationForTraversals, mainRouteTraversalDistanceStep, racingLine.GetMainRouteId()), out TraversalRequestOuput requestOutput))
                {
                    //traversal failed
                    break;
                }

                if (!requestOutput.isSuccess)
                {
                    //overtaking at this distance is not possible due to failed traversal
                    break;
                }

                racingLineRegistrationForTraversals = requestOutput.racingLineRegistrationData;
                routeRacingLimits = RacingLineHelpers.GetWaypointRacingLimits(racingLine, racingLineRegistrationForTraversals);

                // lookdownCorridorLookdownRange is the corridor's lower bound clipped by the
                // racing limits at this step, and lookupCorridorLookdownRange is its upper bound.
                float lookdownCorridorLookdownRange = math.max(routeRacingLimits.x, overtakingSectorLateralDeviationStart);
                float lookupCorridorLookdownRange = math.min(routeRacingLimits.y, overtakingSectorLateralDeviationEnd);

                float corridorRacingLimitsDifferentialWidth;

                // The distance is not yet incremented here, so this compares the distance reached
                // before the current step.
                if (accumulatedRoutedDistance <= corridorComputationParameters.maxDistanceToReduceWidth)
                {
                    // lookupDistance only rises and lookdownDistance only falls, so together they
                    // track the tightest bounds seen within the reduction distance. The result
                    // stores them as extremumLateralDeviationRange.
                    lookupDistance = math.max(lookupDistance, lookdownCorridorLookdownRange);
                    lookdownDistance = math.min(lookdownDistance, lookupCorridorLookdownRange);
                    corridorRacingLimitsDifferentialWidth = lookupCorridorLookdownRange - lookdownCorridorLookdownRange;
                }
                else
                {
                    // Example: limits (-6,6) with starting offsets 1 and 2 give 12 - 3 = 9.
                    corridorRacingLimitsDifferentialWidth = routeRacingLimits.y - routeRacingLimits.x - lateralDeviationOffsetLeft - lateralDeviationOffsetRight;
                }

                // Breaking before the distance is added means length excludes the step where the
                // corridor got too narrow.
                if (corridorRacingLimitsDifferentialWidth < vehicleWidth)
                {
                    //the corridor is not wide enough anymore at this distance
                    break;
                }

                accumulatedRoutedDistance += mainRouteTraversalDistanceStep;

                // minWidth and minWidthDistance update at any distance. smallestCorridorRange only
                // updates when the distance after this step is within maxDistanceToReduceWidth,
                // which is checked after the increment, unlike the test above.
                if (corridorRacingLimitsDifferentialWidth < minWidth)
                {
                    if (accumulatedRoutedDistance <= corridorComputationParameters.maxDistanceToReduceWidth)
                    {
                        smallestCorridorRange = new float2(lookdownCorridorLookdownRange, lookupCorridorLookdownRange);
                    }

                    minWidth = corridorRacingLimitsDifferentialWidth;
                    minWidthDistance = accumulatedRoutedDistance;
                }
            }

            // The start range is the clamped range at the origin; length is the distance covered
            // before the walk stopped.
            OvertakingRouteCorridorData routeCorridor = new OvertakingRouteCorridorData
            {
                startLateralDeviationRange = firstReducedCorridorLateralDeviationRange,
                smallestLateralDeviationRange = smallestCorridorRange,
                extremumLateralDeviationRange = new float2(lookupDistance, lookdownDistance),
                minWidth = minWidth,
                minWidthDistance = minWidthDistance,
                length = accumulatedRoutedDistance
            };

            return routeCorridor;
        }

        /// <summary>
        /// Immutable inputs for ComputeRouteCorridorFromRouteRange: the total distance to walk, the
        /// step size, and the distance up to which the corridor is clipped to the racing limits.
        /// </summary>
        public readonly struct CorridorComputationParameters
        {
            public readonly float traversalMaxDistance;
            public readonly float traversalDistanceStep;
            public readonly float maxDistanceToReduceWidth;

            public CorridorComputationParameters(float traversalMaxDistance, float traversalDistanceStep, float maxDistanceToReduceWidth)
            {
                this.traversalMaxDistance = traversalMaxDistance;
                this.traversalDistanceStep = traversalDistanceStep;
                this.maxDistanceToReduceWidth = maxDistanceToReduceWidth;
            }
        }
    }

    /// <summary>
    /// Sorts targets by path-relative distance, nearest first.
    /// </summary>
    struct OvertakingTargetDistanceAscComparer : IComparer<OvertakingTargetData>
    {
        public int Compare(OvertakingTargetData x, OvertakingTargetData y)
        {
            return x.pathRelativeDistance.CompareTo(y.pathRelativeDistance);
        }
    }

    /// <summary>
    /// Negates the ascending comparison so that targets with a higher priority sort first.
    /// </summary>
    struct OvertakingTargetPriorityDescComparer : IComparer<OvertakingTargetData>
    {
        public int Compare(OvertakingTargetData x, OvertakingTargetData y)
        {
            return -x.targetPriority.CompareTo(y.targetPriority);
        }
    }
}
