/*
 * Turns the avoidance data an AI keeps about nearby opponents into an overtaking decision.
 * Opponents are first filtered into candidates. Heatmap repulsion data becomes lateral index
 * ranges, ranges from two heatmaps are intersected, and each range is turned into a corridor along
 * the racing line. ComputeOvertakingTargets merges candidates into a persistent target buffer,
 * sorts it by priority and tries to start or keep an overtake through a corridor. It then steps
 * each target's status and drops invalid targets. The target buffer and OvertakingProgressionData
 * carry sub-state and corridor ranges from one call to the next.
 */
using System.Runtime.CompilerServices;
using Drasario.RacingLine.DOTS;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using static Unity.Entities.SystemAPI;

namespace Drasario.Ai.DOTS
{
	/// <summary>
	/// Contains methods related to overtaking systems or queries.
	/// </summary>
	public static class AiOvertakingRequests
	{
		/// <summary>
		/// Compute if an opponent is a valid overtaking candidate.
		/// </summary>
		/// <param name="aiBehaviourId"> The id of the ai behaviour of the request. </param>
		/// <param name="opponentAvoidanceData"> The opponent avoidance data. </param>
		/// <param name="overtakingSettingsBlobContainer"> The overtaking settings blob container. </param>
		/// <param name="overtakingCandidateData"> The resulting overtaking candidate data. </param>
		/// <returns> True if the opponent is a valid overtaking candidate, false otherwise. </returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool TryComputeOvertakingCandidates(in AiBehaviourId aiBehaviourId, in AiOpponentAvoidanceData opponentAvoidanceData,
			in OvertakingSettingsBlobContainer overtakingSettingsBlobContainer, out OvertakingCandidateData overtakingCandidateData)
		{
			// Compute valid overtaking candidate data.
			ref AiOvertakingSettingsBlob overtakingSettingsBlob = ref overtakingSettingsBlobContainer.blobReference.Value;
			// The distance range and the time-to-collision limit come from the shared overtaking
			// settings blob, so every AI using the same blob applies the same candidate filter.
			float2 pathRelativeCandidateDistanceRange = overtakingSettingsBlob.candidatesPathDistanceRange;
			float maxTtcForOvertakingCandidates = overtakingSettingsBlob.maxTtcForOvertakingCandidates;
			// The accept or reject decision is made entirely by the helper; this method only
			// packages the result.
			if (AiOvertakingHelpers.IsOpponentDataCandidateForOvertaking(in opponentAvoidanceData, maxTtcForOvertakingCandidates, pathRelativeCandidateDistanceRange))
			{
				// Copies the opponent's measured values into a candidate record and tags it with
				// the requesting behaviour's id, so later steps can match candidates to targets by
				// that id.
				overtakingCandidateData = new OvertakingCandidateData
				{
					id = aiBehaviourId,
					timeToCollision = opponentAvoidanceData.timeToCollision,
					clr = opponentAvoidanceData.clr,
					noseToTail = opponentAvoidanceData.noseToTail,
					pathRelativeDistance = opponentAvoidanceData.pathRelativeDistance,
					pathRelativeLateralDeviation = opponentAvoidanceData.pathRelativeLateralDeviation,
					isOpponentOnSide = opponentAvoidanceData.isOpponentOnSide,
					isOpponentOnSameLane = opponentAvoidanceData.isOpponentOnSameLane,
					vehicleHalfWidth = opponentAvoidanceData.vehicleHalfWidth,
					followSpeed = opponentAvoidanceData.followSpeed,
					longitudinalVelocity = opponentAvoidanceData.longitudinalVelocity,
					isEligibleForFollowSpeed = opponentAvoidanceData.isEligibleForFollowSpeed
				};

				// A true result means the out value holds real opponent data and can be added to
				// the candidate buffer.
				return true;
			}
			
			// On rejection the out value is the all-zero NULL record, so callers must test the
			// return value rather than the contents.
			overtakingCandidateData = OvertakingCandidateData.NULL;
			return false;
		}
		
		/// <summary>
		/// Compute the route ranges that indicate the map indexes where the ai has space to overtake.
		/// Based on AttractionMap and RepulsionMap heatmap data.
		/// </summary>
		/// <param name="overtakingRouteRanges"> The output overtaking route ranges buffer. </param>
		/// <param name="attractionMapElements"> The attraction map elements. </param>
		/// <param name="repulsionMapElements"> The repulsion map elements. </param>
		/// <param name="mapTrackData"> The current map track data. </param>
		/// <param name="aiBound"> The ai bound or aabb. </param>
		/// <param name="heatmapIdentity"> The heatmap identity or instance ids. </param>
		/// <param name="overtakingSettingsBlobContainer"> The overtake settings. </param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void ComputeOvertakingRouteRangeFromHeatmap(ref DynamicBuffer<OvertakingRouteRange> overtakingRouteRanges,
			in DynamicBuffer<AttractionMapElement> attractionMapElements,
			in DynamicBuffer<RepulsionMapElement> repulsionMapElements, in MapTrackData mapTrackData, in AiBound aiBound,
			in HeatmapIdentity heatmapIdentity, in OvertakingSettingsBlobContainer overtakingSettingsBlobContainer)
		{
			// Compute if possible to use the buffer for filling indexes.
			if (!heatmapIdentity.heatmapSettingsBlobReference.IsCreated)
			{
				// Without a settings blob the heatmap resolution is unknown, so the output buffer
				// is left exactly as it was, not cleared.
				return;
			}
			
			// The resolution is a byte, so a heatmap has at most 255 cells and every index range
			// fits in a byte.
			byte heatmapResolution = heatmapIdentity.heatmapSettingsBlobReference.Value.heatmapResolution;

			// Both maps must hold exactly one element per heatmap cell, otherwise indexes into
			// them would not line up with the resolution.
			if (!overtakingRouteRanges.IsCreated || !attractionMapElements.IsCreated || !repulsionMapElements.IsCreated
				|| attractionMapElements.Length != heatmapResolution
			    || repulsionMapElements.Length != heatmapResolution)
			{
				return;
			}
			
			// Compute min safety for validity check.
			float cellsPerMeter = heatmapResolution / mapTrackData.width;
			// Half the AI bound's width, rounded up to whole cells: with 4 cells per meter, an
			// extent of 0.9 m gives ceil(3.6) = 4 cells. Despite the name, the value is a cell
			// count.
			int clrMetersExtent = (int)math.ceil(aiBound.value.Extents.x * cellsPerMeter);
			
			// Builds the free intervals from the repulsion map alone and writes them into the
			// output buffer.
			AiOvertakingHelpers.ComputeAndFillRouteIntervals(ref overtakingRouteRanges, heatmapResolution, in repulsionMapElements, in overtakingSettingsBlobContainer);
			// Runs after the fill and passes the cell count from above as the minimum length,
			// removing intervals judged too narrow for the AI.
			AiOvertakingHelpers.FilterRouteRangesByMinLength(ref overtakingRouteRanges, clrMetersExtent);
		}
		
		/// <summary>
		/// Compute the final intersects.
		/// </summary>
		/// <param name="aiOvertakingRouteRanges"> The ai overtaking route ranges, output. </param>
		/// <param name="firstHeatmapOvertakingRouteRanges"> The route ranges computed from first heatmap. </param>
		/// <param name="secondHeatmapOvertakingRouteRanges"> The route ranges computed from the second heatmap. </param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void ComputeFinalIntersectedOvertakingRouteRange(ref DynamicBuffer<OvertakingRouteRange> aiOvertakingRouteRanges,
			in DynamicBuffer<OvertakingRouteRange> firstHeatmapOvertakingRouteRanges, in DynamicBuffer<OvertakingRouteRange> secondHeatmapOvertakingRouteRanges)
		{
			// With no output buffer there is nowhere to write, so nothing else runs.
			if (!aiOvertakingRouteRanges.IsCreated)
			{
				return;
			}
			
			// Clearing before the input checks means a missing input produces an empty result
			// instead of leaving last frame's ranges.
			aiOvertakingRouteRanges.Clear();

			// Both heatmaps must have produced ranges; if either buffer is missing the result
			// stays empty.
			if (!firstHeatmapOvertakingRouteRanges.IsCreated || !secondHeatmapOvertakingRouteRanges.IsCreated)
			{
				return;
			}

			// Every range of the first heatmap is compared with every range of the second, so the
			// cost grows with the product of the two counts.
			for (int i = 0; i < firstHeatmapOvertakingRouteRanges.Length; i++)
			{
				OvertakingRouteRange firstRange = firstHeatmapOvertakingRouteRanges[i];
				
				for (int k = 0; k < secondHeatmapOvertakingRouteRanges.Length; k++)
				{
					// Each overlapping pair adds its own entry, so one first-heatmap range can
					// yield several output ranges.
					OvertakingRouteRange secondRange = secondHeatmapOvertakingRouteRanges[k];
					
					// Early exit: skip non overlapping ranges
					if(!Drasario.DOTS.MathUtils.TryComputeRangeIntersection(firstRange.indexRange.Range, secondRange.indexRange.Range, out float2 rangeIntersect))
						continue;

					// The intersection comes back as floats and is cast back to byte cell indexes,
					// dropping any fractional part; for example an overlap of (3, 9) and (5, 12)
					// gives start 5 and end 9.
					aiOvertakingRouteRanges.Add(new OvertakingRouteRange
					{
						indexRange = new HeatmapIndexRange{startIndex = (byte)rangeIntersect.x, endIndex = (byte)rangeIntersect.y}
					});

				}
			}
		}
		
		/// <summary>
		/// Compute the route corridor that the ai has to overtake.
		/// </summary>
		/// <param name="overtakingRouteCorridors"> The resulting overtaking route corridors buffer. </param>
		/// <param name="overtakingRouteRanges"> The overtaking route ranges. </param>
		/// <param name="aiRacingLineContainer"> The ai racing line container. </param>
		/// <param name="aiRacingLineRegistration"> The ai racing line registration. </param>
		/// <param name="aiBound"> The ai boud or aabb. </param>
		/// <param name="heatmapIdentity"> The heatmap identity. </param>
		/// <param name="mapTrackData"> The map track data. </param>
		/// <param name="overtakingSettingsBlobContainer"> The overtaking settings. </param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void ComputeOvertakingRouteCorridor(ref DynamicBuffer<OvertakingRouteCorridor> overtakingRouteCorridors, in DynamicBuffer<OvertakingRouteRange> overtakingRouteRanges,
			in AiRacingLineContainer aiRacingLineContainer, in AiRacingLineRegistration aiRacingLineRegistration, in AiBound aiBound, 
			in HeatmapIdentity heatmapIdentity, in MapTrackData mapTrackData, in OvertakingSettingsBlobContainer overtakingSettingsBlobContainer)
		{
			// Clear previous data.
			overtakingRouteCorridors.Clear();

			// The corridor buffer has already been cleared, so with no ranges or no racing line
			// registration the AI ends up with no corridors.
			if (!overtakingRouteRanges.IsCreated || aiRacingLineRegistration.registration == RacingLineRegistrationData.NULL)
			{
				return;
			}

			// The heatmap resolution is needed to map range cell indexes back to lateral positions
			// on the track.
			byte heatmapResolution = heatmapIdentity.heatmapSettingsBlobReference.Value.heatmapResolution;
			
			// Total distance along the racing line to walk when sampling a corridor.
			float traversalDistance = overtakingSettingsBlobContainer.blobReference.Value.corridorTraversalDistance;
			// Sampling step for that walk, so the distance divided by the step gives the number of
			// samples per corridor.
			float traversalStep = overtakingSettingsBlobContainer.blobReference.Value.corridorTraversalDistanceStep;
			
			for (int i = 0; i < overtakingRouteRanges.Length; i++)
			{
				OvertakingRouteRange currentOvertakingRouteRange = overtakingRouteRanges[i];

				// Fixed extra side margin of 20 applied to every corridor computation, independent
				// of the overtaking settings blob.
				const float corridorAdditionalSideSafetyWidth = 20;
				
				// Each route range produces exactly one corridor, using the AI's half-width and
				// its racing line, so corridor i always comes from range i.
				OvertakingRouteCorridorData newRouteCorridor = AiOvertakingHelpers.ComputeRouteCorridorFromRouteRange(
					currentOvertakingRouteRange, aiBound.value.Extents.x, heatmapResolution,  in mapTrackData, in aiRacingLineRegistration.registration, in aiRacingLineContainer.racingLine,
					new AiOvertakingHelpers.CorridorComputationParameters(traversalDistance, traversalStep, corridorAdditionalSideSafetyWidth));
				
				// Corridors are appended in range order, keeping the one-to-one index match with
				// the range buffer.
				overtakingRouteCorridors.Add(new OvertakingRouteCorridor{ value = newRouteCorridor});
			}
		}

		/// <summary>
		/// Compute the possible overtaking targets.
		/// </summary>
		/// <param name="overtakingTargetDatas"> The overtaking target datas (buffer). </param>
		/// <param name="overtakingProgressionData"> The overtaking progression data. </param>
		/// <param name="aiMotion"> The ai motion. </param>
		/// <param name="overtakingCandidateDatas"> The overtaking candidate datas (buffer). </param>
		/// <param name="routeCorridors"> The route corridors. </param>
		/// <param name="pathLateralDeviation"> The path lateral deviation. </param>
		/// <param name="aiBounds"> The ai bounds. </param>
		/// <param name="safetyDistance"> The safety distance. </param>
		/// <param name="overtakingSettingsBlobContainer"> The overtaking settings. </param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void ComputeOvertakingTargets(ref DynamicBuffer<OvertakingTargetData> overtakingTargetDatas,
			ref OvertakingProgressionData overtakingProgressionData,
			in AiMotion aiMotion, in DynamicBuffer<OvertakingCandidateData> overtakingCandidateDatas,
			in DynamicBuffer<OvertakingRouteCorridor> routeCorridors, in PathLateralDeviation pathLateralDeviation,
			in AiBound aiBounds, in SafetyDistance safetyDistance, in OvertakingSettingsBlobContainer overtakingSettingsBlobContainer)
		{
			// A ref into the blob avoids copying the whole settings struct for the helpers below.
			ref var settingsRef = ref overtakingSettingsBlobContainer.blobReference.Value;

			// Must run first: it adds newly eligible candidates as targets and refreshes the data
			// of existing ones before anything is prioritised.
			KeepEligibleCandidateAsTarget(ref overtakingTargetDatas, in overtakingCandidateDatas, in settingsRef);

			int targetCount = overtakingTargetDatas.Length;
			// With no targets there is nothing to overtake, so the sub-state is reset to None and
			// corridor data is not touched this call.
			if (targetCount == 0)
			{
				overtakingProgressionData.ChangeSubState(OvertakingSubState.None);

				return;
			}
			// A fresh or cancelled attempt moves to Waiting as soon as at least one target exists,
			// so Cancelled lasts only until the next call with targets.
			if (overtakingProgressionData.overtakingSubState == OvertakingSubState.None || overtakingProgressionData.overtakingSubState == OvertakingSubState.Cancelled)
			{
				overtakingProgressionData.ChangeSubState(OvertakingSubState.Waiting);
			}
			
			//Compute or update target priorities first, this way we know what targets are more interesting.
			for(int i = 0; i < targetCount; i++)
			{
				// Priorities are recomputed every call from the freshly copied distance, lateral
				// deviation, time to collision and velocity.
				ref var targetData = ref overtakingTargetDatas.ElementAt(i);
						
				targetData.targetPriority = AiOvertakingHelpers.ComputeOvertakingTargetPriority(targetData.pathRelativeDistance,
					targetData.pathRelativeLateralDeviation, targetData.timeToCollision, targetData.longitudinalVelocity, in overtakingSettingsBlobContainer);
			}

			// Sorts in place, highest priority first; every later step treats element 0 as the
			// main target.
			overtakingTargetDatas.AsNativeArray().Sort(new OvertakingTargetPriorityDescComparer());
			
			// The lateral safety distance stands in as the vehicle width for corridor fitting.
			float vehicleWidth = safetyDistance.lateralDistance;
			
			// The AI bound's half-width serves as the side safety margin for corridors.
			float corridorSideSafetyWidth = aiBounds.value.Extents.x;
			
			// Records, for each target, which corridors or sides could be used to pass it, before
			// any overtake is started or continued.
			AiOvertakingHelpers.ComputePossibleOvertakingCorridorsForTargets(ref overtakingTargetDatas, in routeCorridors,
				pathLateralDeviation.value, vehicleWidth, corridorSideSafetyWidth);

			// The progression update runs before the status update, so the status handlers see the
			// sub-state and corridor range decided in this same call.
			UpdateOvertakingProgressionData(ref overtakingProgressionData, ref overtakingTargetDatas, in routeCorridors,
				in settingsRef, in pathLateralDeviation, in aiMotion, corridorSideSafetyWidth, vehicleWidth);
			// Steps each target's status, then removes targets marked Invalid.
			UpdateOvertakingTargetStatus(ref overtakingProgressionData, ref overtakingTargetDatas, in safetyDistance,
				in pathLateralDeviation, in settingsRef, in overtakingCandidateDatas, vehicleWidth, corridorSideSafetyWidth);
		}

		/// <summary>
		/// Merges the candidate buffer into the persistent target buffer; targets with no matching
		/// candidate are not removed here but later, in UpdateOvertakingTargetStatus.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static void KeepEligibleCandidateAsTarget(ref DynamicBuffer<OvertakingTargetData> overtakingTargetDatas,
			in DynamicBuffer<OvertakingCandidateData> overtakingCandidateDatas, in AiOvertakingSettingsBlob overtakingSettingsBlob)
		{
			for (int i = 0; i < overtakingCandidateDatas.Length; i++)
			{
				var candidate = overtakingCandidateDatas[i];
				// A negative index means no target with this candidate's id exists yet.
				int targetIndex = AiOvertakingHelpers.GetOvertakingTargetIndex(in candidate.id, in overtakingTargetDatas);

				if (targetIndex < 0)
				{
					// New targets use their own TTC limit and the same path distance range that
					// was used for candidates.
					float maxTtc = overtakingSettingsBlob.maxTtcForOvertakingTargets;
					float minCandidateDistance = overtakingSettingsBlob.candidatesPathDistanceRange.x;
					float maxCandidateDistance = overtakingSettingsBlob.candidatesPathDistanceRange.y;
						
					if (AiOvertakingHelpers.IsCandidateEligibleAsTarget(in candidate, maxTtc, minCandidateDistance, maxCandidateDistance))
					{
						// A newly accepted target starts in ComingCloserToTarget rather than
						// JustAdded.
						var status = OvertakingTargetStatus.ComingCloserToTarget;
						overtakingTargetDatas.Add(new OvertakingTargetData(candidate, status));
					}
				}
				else
				{
					// For an existing target only the measured values are refreshed; status,
					// priority, sides and cancel time are kept, so the state machine carries over
					// between calls.
					overtakingTargetDatas.ElementAt(targetIndex).CopyData(in candidate);
				}
			}
		}

		/// <summary>
		/// Chooses between starting a new overtake and continuing the current one, then writes the
		/// resulting corridor ranges back to the progression data.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static void UpdateOvertakingProgressionData(ref OvertakingProgressionData overtakingProgressionData,
			ref DynamicBuffer<OvertakingTargetData> overtakingTargetDatas, in DynamicBuffer<OvertakingRouteCorridor> routeCorridors,
			in AiOvertakingSettingsBlob overtakingSettingsBlob, in PathLateralDeviation pathLateralDeviation, in AiMotion aiMotion,
			float vehicleWidth, float corridorAdditionalSideSafetyWidth)
		{
			// Both ranges start at zero, so if no corridor is accepted the stored ranges become
			// zero for this call.
			var currentOvertakingLateralDeviationRange = float2.zero;
			var currentRefinedOvertakingLateralDeviationRange = float2.zero;

			// Not yet committed to a corridor means a new one must be found; otherwise the current
			// one must be continued.
			if (!overtakingProgressionData.isUsingOvertakingCorridor)
			{
				TryStartOvertaking(ref overtakingProgressionData, ref overtakingTargetDatas, in routeCorridors,
					in overtakingSettingsBlob, in pathLateralDeviation, in aiMotion,
					vehicleWidth, corridorAdditionalSideSafetyWidth,
					ref currentOvertakingLateralDeviationRange, ref currentRefinedOvertakingLateralDeviationRange);
			}
			else
			{
				TryUpdateOngoingOvertaking(ref overtakingProgressionData, ref overtakingTargetDatas, in routeCorridors,
					in pathLateralDeviation, in overtakingSettingsBlob, vehicleWidth, aiMotion.longitudinalVelocity, corridorAdditionalSideSafetyWidth,
					ref currentOvertakingLateralDeviationRange, ref currentRefinedOvertakingLateralDeviationRange);
			}

			// A cancelled overtake puts every target back to Following, so the AI stays behind
			// them until a new corridor is chosen.
			if (overtakingProgressionData.overtakingSubState == OvertakingSubState.Cancelled)
			{
				int targetCount = overtakingTargetDatas.Length;

				for (int i = 0; i < targetCount; i++)
				{
					overtakingTargetDatas.ElementAt(i).status = OvertakingTargetStatus.Following;
				}
			}

			// Overwritten on every call; the next continuation search starts from this range.
			overtakingProgressionData.overtakingCorridorLateralDeviationRange = currentOvertakingLateralDeviationRange;
			overtakingProgressionData.refinedOvertakingCorridorLateralDeviationRange = currentRefinedOvertakingLateralDeviationRange;
		}

		/// <summary>
		/// Looks for a corridor that fits as many targets as possible and accepts it only if it is
		/// wide or long enough for the top-priority target. If it is not accepted, the sub-state
		/// stays as it was.
		/// </summary>
		private static void TryStartOvertaking(ref OvertakingProgressionData overtakingProgressionData,
			ref DynamicBuffer<OvertakingTargetData> overtakingTargetDatas,
			in DynamicBuffer<OvertakingRouteCorridor> routeCorridors, in AiOvertakingSettingsBlob overtakingSettingsBlob,
			in PathLateralDeviation pathLateralDeviation, in AiMotion aiMotion, float vehicleWidth, float corridorAdditionalSideSafetyWidth,
			ref float2 currentOvertakingLateralDeviationRange, ref float2 currentRefinedOvertakingLateralDeviationRange)
		{
			// The caller returns early on an empty buffer, so element 0 exists and, after sorting,
			// is the highest-priority target.
			ref var topPriorityTarget = ref overtakingTargetDatas.ElementAt(0);

			if (AiOvertakingHelpers.TryComputeOvertakingCorridorFittingMaxTargets(overtakingTargetDatas, routeCorridors,
				    pathLateralDeviation.value, corridorAdditionalSideSafetyWidth, vehicleWidth,
				    out var corridor, out var preferredOvertakingSide))
			{
				// Car width plus side margin, used as the
				// minimum corridor width.
				float minCorridorWidth = vehicleWidth + corridorAdditionalSideSafetyWidth;
				// A target at or below the configured speed is treated as slow, which the helper
				// uses to set the minimum corridor distance.
				bool isTargetSlow = topPriorityTarget.longitudinalVelocity <= overtakingSettingsBlob.maxVelocityToBeConsideredSlow;
					
				float corridorDistanceToCheck = overtakingSettingsBlob.corridorAdditionalDistanceToCheck;
				// The required corridor length depends on the target's clearance, its nose-to-tail
				// gap, the AI's speed and whether the target is slow.
				float corridorMinDistance = AiOvertakingHelpers.ComputeCorridorMinDistance(topPriorityTarget.clr, topPriorityTarget.noseToTail, corridorDistanceToCheck,
					aiMotion.longitudinalVelocity, isTargetSlow, overtakingSettingsBlob.slowOpponentsMinValidCorridorDistance);
				
				// Either test is enough. For example, with a minimum width of 3.0 a corridor only
				// 2.5 wide is still accepted if its narrowest point is 40 ahead and the required
				// distance is 30.
				if (corridor.minWidth >= minCorridorWidth || corridor.minWidthDistance >= corridorMinDistance)
				{
					// The unrefined range is kept, so the next call can search for a continuation
					// of it.
					currentOvertakingLateralDeviationRange = corridor.startLateralDeviationRange;
					// Narrows the range using the minimum corridor width, giving the range that is
					// actually used for steering.
					currentRefinedOvertakingLateralDeviationRange =
						AiOvertakingHelpers.RefineOvertakingCorridor(currentOvertakingLateralDeviationRange, minCorridorWidth);

					// Clamps the refined range so it stays clear of the target on its preferred
					// side.
					UpdateLateralDeviationRangeToSideCorridor(ref currentRefinedOvertakingLateralDeviationRange,
						pathLateralDeviation.value, in topPriorityTarget,
						corridorAdditionalSideSafetyWidth);
					
					// Stores the side chosen by the corridor search on the main target.
					topPriorityTarget.preferredOvertakingSide = preferredOvertakingSide;

					// The sub-state moves to OnGoing, but committing to the corridor happens only
					// later, in the status handlers.
					overtakingProgressionData.ChangeSubState(OvertakingSubState.OnGoing);
				}
			}
		}
		
		/// <summary>
		/// Keeps an overtake that is already committed to a corridor going. Each call it looks for
		/// a corridor that continues the previous lateral range and checks it against the same
		/// width or distance test used to start. Failing the search cancels; failing the test falls
		/// back to Waiting.
		/// </summary>
		private static void TryUpdateOngoingOvertaking(ref OvertakingProgressionData overtakingProgressionData,
			ref DynamicBuffer<OvertakingTargetData> overtakingTargetDatas,
			in DynamicBuffer<OvertakingRouteCorridor> routeCorridors, in PathLateralDeviation pathLateralDeviation, 
			in AiOvertakingSettingsBlob overtakingSettingsBlob,
			float vehicleWidth, float longitudinalVelocity, float corridorAdditionalSideSafetyWidth,
			ref float2 currentOvertakingLateralDeviationRange, ref float2 currentRefinedOvertakingLateralDeviationRange)
		{
			// Try to update to obtain a similar preferred corridor but at different distance (distance along the route).
			if (!AiOvertakingHelpers.TryFindContinuousCorridorLateralDeviationRange(overtakingProgressionData.overtakingCorridorLateralDeviationRange,
				    routeCorridors, corridorAdditionalSideSafetyWidth, vehicleWidth, out currentOvertakingLateralDeviationRange, out var corridor))
			{
				// With no continuation the attempt is cancelled; the caller then sets all targets
				// to Following and the refined range stays zero.
				overtakingProgressionData.ChangeSubState(OvertakingSubState.Cancelled);
				return;
			}
			
			// The check uses the top-priority target, which after sorting may differ from the one
			// the overtake started on.
			ref var topPriorityTarget = ref overtakingTargetDatas.ElementAt(0);
			
			// Sum of the two widths passed in, used as the required corridor width; for example
			// 2.0 and 1.0 give 3.0.
			float minCorridorWidth = vehicleWidth + corridorAdditionalSideSafetyWidth;
			
			float maxVelocityToBeConsideredSlow = overtakingSettingsBlob.maxVelocityToBeConsideredSlow;
			float corridorDistanceToCheck = overtakingSettingsBlob.corridorAdditionalDistanceToCheck;
			
			// Same slow-target test as when starting, so the start and continuation checks use the
			// same rule.
			bool isTargetSlow = topPriorityTarget.longitudinalVelocity <= maxVelocityToBeConsideredSlow;
			float corridorMinDistance = AiOvertakingHelpers.ComputeCorridorMinDistance(topPriorityTarget.clr, topPriorityTarget.noseToTail,
				corridorDistanceToCheck, longitudinalVelocity, isTargetSlow,
				overtakingSettingsBlob.slowOpponentsMinValidCorridorDistance);
			
			// Either enough width or enough length ahead keeps the overtake alive.
			if (corridor.minWidth >= minCorridorWidth || corridor.minWidthDistance >= corridorMinDistance)
			{
				// Stores the continued raw range for the next search and refines it for steering.
				currentOvertakingLateralDeviationRange = corridor.startLateralDeviationRange;
				currentRefinedOvertakingLateralDeviationRange = 
					AiOvertakingHelpers.RefineOvertakingCorridor(currentOvertakingLateralDeviationRange, minCorridorWidth);

				// Keeps the refined range clear of the top target on its preferred side.
				UpdateLateralDeviationRangeToSideCorridor(ref currentRefinedOvertakingLateralDeviationRange,
					pathLateralDeviation.value, in topPriorityTarget, corridorAdditionalSideSafetyWidth);
			}
			else
			{
				// The corridor exists but is too tight or too short, so the attempt waits rather
				// than cancelling.
				overtakingProgressionData.ChangeSubState(OvertakingSubState.Waiting);
			}
		}

		/// <summary>
		/// Check the range of lateral deviation and update to make it compatible with target.
		/// </summary>
		/// <param name="lateralDeviationRange"> The input lateral deviation range (normally preferred by target). </param>
		/// <param name="overtakerLateralDeviation"> The overtaker lateral deviation. </param>
		/// <param name="overtakingTargetData"> The overtaking target data. </param>
		/// <param name="minExtraConsumedSpace"> The min extra side safety width. </param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static void UpdateLateralDeviationRangeToSideCorridor(ref float2 lateralDeviationRange, float overtakerLateralDeviation,
			in OvertakingTargetData overtakingTargetData, float minExtraConsumedSpace)
		{
			// Converts the target's path-relative lateral deviation into the same frame as the
			// range by adding the overtaker's own deviation.
			float targetOnPathLateralDeviation = overtakingTargetData.pathRelativeLateralDeviation + overtakerLateralDeviation;
			
			if (overtakingTargetData.preferredOvertakingSide == OvertakingSide.Left)
			{
				// Passing on the left means staying below this point: the target's position minus
				// its half-width and margin. For example 1.0 - 0.9 - 1.0 = -0.9.
				float leftControlPoint = targetOnPathLateralDeviation - overtakingTargetData.vehicleHalfWidth - minExtraConsumedSpace;
				
				// Clamps only if an end crosses the point; a range of (-3, 0.5) becomes (-3,
				// -0.9), and a range entirely past the point collapses to a single value.
				if(lateralDeviationRange.x > leftControlPoint || lateralDeviationRange.y > leftControlPoint)
				{
					lateralDeviationRange = new float2(math.min(lateralDeviationRange.x, leftControlPoint), math.min(lateralDeviationRange.y, leftControlPoint));
				}
			}
			else if (overtakingTargetData.preferredOvertakingSide == OvertakingSide.Right)
			{
				// Passing on the right is the mirror case: the range must stay at or above the
				// target's position plus its half-width and margin.
				float rightControlPoint = targetOnPathLateralDeviation + overtakingTargetData.vehicleHalfWidth + minExtraConsumedSpace;
				
				if(lateralDeviationRange.x < rightControlPoint || lateralDeviationRange.y < rightControlPoint)
				{
					// Raises any end below the control point up to it, leaving ends already beyond
					// it unchanged.
					lateralDeviationRange = new float2(math.max(lateralDeviationRange.x, rightControlPoint), math.max(lateralDeviationRange.y, rightControlPoint));
				}
			}
		}
		
		/// <summary>
		/// Steps each target's status after the progression update, then removes every target
		/// marked Invalid in one pass.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static void UpdateOvertakingTargetStatus(ref OvertakingProgressionData overtakingProgressionData,
			ref DynamicBuffer<OvertakingTargetData> overtakingTargetDatas, in SafetyDistance safetyDistance,
			in PathLateralDeviation pathLateralDeviation, in AiOvertakingSettingsBlob overtakingSettingsBlob,
			in DynamicBuffer<OvertakingCandidateData> overtakingCandidateDatas, float corridorAdditionalSideSafetyWidth,
			float vehicleWidth)
		{
			int targetCount = overtakingTargetDatas.Length;

			for (int i = 0; i < targetCount; i++)
			{
				ref var targetData = ref overtakingTargetDatas.ElementAt(i);
				// A target that no longer has a matching candidate this call is no longer tracked.
				int candidateDataIndex = AiOvertakingHelpers.GetOvertakingCandidateIndex(in targetData.id, in overtakingCandidateDatas);

				// After the priority sort, index 0 is the highest-priority target; only that
				// target may start or stop use of the corridor.
				bool isClosestTarget = i == 0;

				// Invalid targets are removed by the loop below.
				if (candidateDataIndex < 0)
					targetData.status = OvertakingTargetStatus.Invalid;
				else
					UpdateOvertakingTargetData(ref targetData, ref overtakingProgressionData, in safetyDistance, in pathLateralDeviation,
						in overtakingSettingsBlob, corridorAdditionalSideSafetyWidth, vehicleWidth, isClosestTarget);
			}

			// Removes from the end backwards so removals do not shift the indexes still to be
			// visited, and the sorted order of the remaining targets is kept.
			for (int i = targetCount - 1; i >= 0; i--)
			{
				if (overtakingTargetDatas[i].status == OvertakingTargetStatus.Invalid)
				{
					overtakingTargetDatas.RemoveAt(i);
				}
			}
		}
		
		/// <summary>
		/// Runs the status state machine for one target, then sets its follow-speed flag from the
		/// resulting status.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static void UpdateOvertakingTargetData(ref OvertakingTargetData overtakingTargetData, ref OvertakingProgressionData overtakingProgressionData,
			in SafetyDistance safetyDistance, in PathLateralDeviation pathLateralDeviation,
			in AiOvertakingSettingsBlob overtakingSettingsBlob, float corridorAdditionalSideSafetyWidth,
			float vehicleWidth, bool isClosestTarget)
		{
			float safeNoseToTail = safetyDistance.noseToTailDistance;
			
			// Compatibility is tested against the corridor range stored in the progression data,
			// using the target's lateral position in the overtaker's frame.
			bool isCorridorCompatible = AiOvertakingHelpers.IsOvertakingCorridorCompatibleWithTarget(in overtakingTargetData,
				corridorAdditionalSideSafetyWidth, overtakingTargetData.pathRelativeLateralDeviation + pathLateralDeviation.value,
				overtakingProgressionData.overtakingCorridorLateralDeviationRange, out var newPreferredOvertakingSide);
			
			// Status changes happen only while an overtake is OnGoing; under None or Cancelled the
			// status is left as it is.
			if (overtakingProgressionData.overtakingSubState == OvertakingSubState.OnGoing)
			{
				// JustAdded and Invalid have no case here and are left unchanged.
				switch (overtakingTargetData.status)
				{
					case OvertakingTargetStatus.ComingCloserToTarget:
						HandleComingCloserToTarget(ref overtakingTargetData, ref overtakingProgressionData, isClosestTarget, isCorridorCompatible, in overtakingSettingsBlob, safeNoseToTail);
						break;
					case OvertakingTargetStatus.Following:
						HandleFollowingTarget(ref overtakingTargetData, ref overtakingProgressionData, isClosestTarget, isCorridorCompatible, in overtakingSettingsBlob, safeNoseToTail);
						break;
					case OvertakingTargetStatus.Overtaking:
						HandleOvertakingTarget(ref overtakingTargetData, ref overtakingProgressionData, isClosestTarget, isCorridorCompatible, in overtakingSettingsBlob, safeNoseToTail, vehicleWidth);
						break;
					case OvertakingTargetStatus.Finishing:
						HandleFinishingTarget(ref overtakingTargetData);
						break;
				}
			}
			else if (overtakingProgressionData.overtakingSubState == OvertakingSubState.Waiting)
			{
				// While waiting for a usable corridor, every target is followed.
				overtakingTargetData.status = OvertakingTargetStatus.Following;
			}

			// Runs last so the follow-speed flag matches the status chosen in this call.
			UpdateOvertakingDataFollowSpeed(ref overtakingTargetData);
		}

		// --- Helpers below ---

		static void HandleComingCloserToTarget(ref OvertakingTargetData target, ref OvertakingProgressionData progression, bool isClosestTarget, bool isCorridorCompatible, in AiOvertakingSettingsBlob settings, float safeNoseToTail)
		{
			// Only the top target, with no corridor in use, a compatible corridor and the TTC and
			// gap conditions met, commits the AI to the corridor.
			if (isClosestTarget && !progression.isUsingOvertakingCorridor && isCorridorCompatible && AiOvertakingHelpers.CanStartOvertakeTarget(in target, settings.maxTtcToStartOvertaking, safeNoseToTail))
			{
				progression.StartUsingOvertakingCorridor();
			}
			// Checked after the start above, so a target can go from approaching to Overtaking in
			// the same call.
			if (progression.isUsingOvertakingCorridor && isCorridorCompatible)
			{
				target.status = OvertakingTargetStatus.Overtaking;
			}
			else if (!AiOvertakingHelpers.CanComeCloserSafely(in target, settings.minSafeTtc, safeNoseToTail))
			{
				// If it is not safe to keep closing in, the target falls back to Following.
				target.status = OvertakingTargetStatus.Following;
			}
		}

		/// <summary>
		/// A followed target can only move on if the corridor is compatible; otherwise it stays
		/// Following.
		/// </summary>
		static void HandleFollowingTarget(ref OvertakingTargetData target, ref OvertakingProgressionData progression, bool isClosestTarget, bool isCorridorCompatible, in AiOvertakingSettingsBlob settings, float safeNoseToTail)
		{
			if (isCorridorCompatible)
			{
				// A top target that is already alongside starts the overtake at once, skipping the
				// approach phase.
				if (isClosestTarget && !progression.isUsingOvertakingCorridor && target.isOpponentOnSide)
				{
					progression.StartUsingOvertakingCorridor();
					target.status = OvertakingTargetStatus.Overtaking;
					return;
				}
				// Otherwise it goes back to approaching as soon as closing in is safe again.
				if (AiOvertakingHelpers.CanComeCloserSafely(in target, settings.minSafeTtc, safeNoseToTail))
				{
					target.status = OvertakingTargetStatus.ComingCloserToTarget;
				}
			}
		}

		static void HandleOvertakingTarget(ref OvertakingTargetData target, ref OvertakingProgressionData progression, bool isClosestTarget, bool isCorridorCompatible, in AiOvertakingSettingsBlob settings, float safeNoseToTail, float vehicleWidth)
		{
			// A nose-to-tail gap at or below the finish threshold ends the pass; the target
			// becomes Invalid on the next status update and is removed.
			if (target.noseToTail <= settings.minNoseToTailToFinishOvertaking)
			{
				target.status = OvertakingTargetStatus.Finishing;
			}
			else if (!isCorridorCompatible)
			{
				// Once the corridor is lost, the target is approached again if that is safe,
				// otherwise followed.
				bool tryToApproachforExtendedConsideration = AiOvertakingHelpers.CanComeCloserSafely(in target, settings.minSafeTtc, safeNoseToTail);
				target.status = tryToApproachforExtendedConsideration ? OvertakingTargetStatus.ComingCloserToTarget : OvertakingTargetStatus.Following;
			}
			else if (math.abs(target.pathRelativeLateralDeviation) <= vehicleWidth * 0.5f && target.noseToTail < 0.3f)
			{
				target.status = OvertakingTargetStatus.Following;
				if (isClosestTarget)
				{
					// Only the top target releases the corridor, so a lower-priority target cannot
					// end the main overtake.
					progression.StopUsingOvertakingCorridor();
				}
			}
		}

		static void HandleFinishingTarget(ref OvertakingTargetData target)
		{
			// Marks the finished target for removal at the end of the same status update.
			target.status = OvertakingTargetStatus.Invalid;
		}

		private static void UpdateOvertakingDataFollowSpeed(ref OvertakingTargetData overtakingTargetData)
		{
			// Only Following uses the opponent's follow speed; every other status clears the flag.
			switch (overtakingTargetData.status)
			{
				case OvertakingTargetStatus.Following:
					overtakingTargetData.useFollowSpeed = true;
					return;
				case OvertakingTargetStatus.JustAdded:
				case OvertakingTargetStatus.ComingCloserToTarget:
				case OvertakingTargetStatus.Overtaking:
				case OvertakingTargetStatus.Finishing:
				case OvertakingTargetStatus.Invalid:
					overtakingTargetData.useFollowSpeed = false;
					return;
			}
		}
	}
}
