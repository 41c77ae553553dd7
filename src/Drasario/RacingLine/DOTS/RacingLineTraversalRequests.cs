using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using static Unity.Mathematics.math;
using Unity.Profiling;
using Unity.Physics.Systems;

namespace Drasario.RacingLine.DOTS {
	/// <summary>
    /// Requests on a racing line: moving a registration (link + normalized position within the link) by a signed distance,
    /// and updating a registration from a world position, forward and/or backward along the routes.
    /// </summary>
    public static class RacingLineTraversalRequests {
		/// <summary>
		/// Convenience overload that pulls the link and link-length blob arrays from the racing
		/// line and forwards to the overload below.
		/// </summary>
		public static bool TraverseRacingLine(RacingLine racingLine, TraversalRequestInput requestInput, out TraversalRequestOuput requestOutput) {
			ref BlobArray<RacingLineGateLink> linksArray = ref racingLine.GetGateLinksArray();
			ref BlobArray<float> linksDistancesArray = ref racingLine.GetLinkDistancesArray();

			return TraverseRacingLine(in racingLine, in requestInput, out requestOutput, ref linksArray, ref linksDistancesArray);
		}

		public static bool TraverseRacingLine(
			in RacingLine racingLine,
			in TraversalRequestInput requestInput,
			out TraversalRequestOuput requestOutput,
			ref BlobArray<RacingLineGateLink> linksArray,
			ref BlobArray<float> linksDistancesArray) {

			// Zero distance goes forward, where it succeeds on the starting link as long as the
			// link length is not negative.
			if (requestInput.traversalDistance >= 0f)
				return TraverseRacingLineForward(in racingLine, in requestInput, out requestOutput, ref linksArray, ref linksDistancesArray);
			return TraverseRacingLineBackward(in racingLine, in requestInput, out requestOutput, ref linksArray, ref linksDistancesArray);
		}

		public static bool DoMultipleRacingLineTraversals(
			in RacingLine racingLine,
			in RacingLineRegistrationData initialRacingLineRegistrationData,
			in NativeArray<float> distances,
			ref NativeList<RacingLineRegistrationData> registrationDataArray) {

			// Each getter call works on a fresh local copy of the racing line, so the blob
			// references are taken from a copy instead of from the in parameter.
			RacingLine innerRacingLine = racingLine;
			ref BlobArray<RacingLineGateLink> linksArray = ref innerRacingLine.GetGateLinksArray();
			innerRacingLine = racingLine;
			ref BlobArray<float> linksDistancesArray = ref innerRacingLine.GetLinkDistancesArray();

			int count = distances.Length;
			RacingLineRegistrationData previousSuccessfulRegistrationData = initialRacingLineRegistrationData;
			TraversalRequestOuput requestOutput;
			// Each distance is applied to the last successful result, not to the initial
			// registration, so distances are steps that add up. For example, 10 then 5 ends 15
			// units past the start.
			for (int i = 0; i < count; i++) {
				float distance = distances[i];
				bool isForward = distance >= 0f;

				innerRacingLine = racingLine;
				// Always uses the main route as the preferred route for every step.
				RacingLineRouteId mainRouteId = innerRacingLine.GetMainRouteId();

				bool success = isForward
					? TraverseRacingLineForward(in racingLine, new TraversalRequestInput(previousSuccessfulRegistrationData, distance, mainRouteId), out requestOutput, ref linksArray, ref linksDistancesArray)
					: TraverseRacingLineBackward(in racingLine, new TraversalRequestInput(previousSuccessfulRegistrationData, distance, mainRouteId), out requestOutput, ref linksArray, ref linksDistancesArray);

				// Stops at the first failure and returns true only if at least one registration
				// was added. Results already in the list before the call also count toward that
				// Length.
				if (!success) {
					return registrationDataArray.Length > 0;
				}

				registrationDataArray.Add(requestOutput.racingLineRegistrationData);
				previousSuccessfulRegistrationData = requestOutput.racingLineRegistrationData;
			}

			return true;
		}

		/// <summary>
		/// Builds the route chain from the registration's route to the main route by following
		/// route connections. It stops after RoutesCount steps, so a cycle without the main route
		/// cannot loop forever.
		/// </summary>
		public static NativeArray<RacingLineRouteId> GetRouteSequenceFromRegistrationToMainRoute(
			in RacingLineRegistrationData registration,
			in RacingLine racingLine,
			out int reversedRouteSequenceToTargetLength,
			bool forward = true) {

			RacingLine racingLineCopy = racingLine;
			racingLineCopy.TryGetRouteIdFromLink(registration.linkId, out RacingLineRouteId currentRouteId);

			// The list is allocated with Allocator.Temp and returned through AsArray, so the
			// result is only valid within the current frame's temp scope.
			NativeList<RacingLineRouteId> routeSequence = new NativeList<RacingLineRouteId>(1, Allocator.Temp);
			// This out value is set to 1 and never updated, even when more routes are added.
			reversedRouteSequenceToTargetLength = 1;
			routeSequence.Add(currentRouteId);

			int iterationCount = 0;
			while (true) {
				racingLineCopy = racingLine;
				if (racingLineCopy.IsMainRoute(currentRouteId))
					break;

				racingLineCopy = racingLine;
				if (iterationCount >= racingLineCopy.RoutesCount)
					break;

				racingLineCopy = racingLine;
				RacingLineRouteConnection routeConnection = racingLineCopy.GetRouteConnection(currentRouteId);
				// Forward follows toRouteId and backward follows fromRouteId.
				currentRouteId = forward ? routeConnection.toRouteId : routeConnection.fromRouteId;
				routeSequence.Add(currentRouteId);
				iterationCount++;
			}

			return routeSequence.AsArray();
		}

		internal static readonly ProfilerMarker _forwardTraverseProfilerMarker = new ProfilerMarker(ProfilerCategory.Ai, "RacingLine.TraverseRacingLineForward");
		/// <summary>
		/// Moves forward link by link. The remaining distance is reduced by the unused part of each
		/// link until it fits inside a link. For example, a registration of 0.25 on a 40-unit link
		/// leaves 30 units. A request of 50 crosses it with 20 left, and on a 80-unit next link
		/// that gives 0.25.
		/// </summary>
		internal static bool TraverseRacingLineForward(
			in RacingLine racingLine,
			in TraversalRequestInput requestInput,
			out TraversalRequestOuput requestOutput,
			ref BlobArray<RacingLineGateLink> linksArray,
			ref BlobArray<float> linksDistancesArray) {

			float distance = requestInput.traversalDistance;

			RacingLineGateLinkId currentLinkId = requestInput.racingLineRegistrationData.linkId;
			RacingLineGateLinkId successfullyVisitedLink = RacingLineGateLinkId.NULL;

			float longitudinalRegistration = requestInput.racingLineRegistrationData.longitudinalRegistration;

			RacingLine racingLineCopy = racingLine;
			int currentLinkIndex = racingLineCopy.GetGateLinkIndex(currentLinkId);
			while (currentLinkId != RacingLineGateLinkId.NULL) {
				racingLineCopy = racingLine;
				racingLine.TryGetRouteIdFromLink(currentLinkId, out RacingLineRouteId currentGateLinkRouteId);
				RacingLineAnalysisHelpers.FillRouteData(in racingLine, currentGateLinkRouteId, out RouteData currentGateLinkRouteData);
				float currentGateLinkLength = linksDistancesArray[currentLinkIndex];
				// Only the part of the link ahead of the current registration counts on the first
				// link. After that the registration is reset to 0, so the whole link length is
				// used.
				float remainingLengthFromRequestedPoint = (1f - longitudinalRegistration) * currentGateLinkLength;
				RacingLineGateLink currentLink = linksArray[currentLinkIndex];

				// A strict comparison, so a distance that exactly reaches a link's end moves on to
				// the next link at registration 0 instead of stopping at 1.
				if (distance< remainingLengthFromRequestedPoint)
					break;

				distance -= remainingLengthFromRequestedPoint;

				successfullyVisitedLink = currentLinkId;
				longitudinalRegistration = 0f; //given that introductory part is over, the remaining registration is the standard 0 (start of the considered link);

				currentLinkIndex = FindNextGateLinkFromPreferredRoutes(racingLine,
																	   requestInput.preferredRoutes,
																	   currentGateLinkRouteId,
																	   ref linksArray,
																	   currentLink,
																	   currentLinkIndex,
																	   currentGateLinkRouteData);

				if (currentLinkIndex == -1) {
					currentLinkId = RacingLineGateLinkId.NULL;
					break;
				}

				racingLineCopy = racingLine;
				currentLinkId = racingLineCopy.GetGateLinkId(currentLinkIndex);
			}

			// On failure, the output points at the end (1) of the last fully crossed link and
			// keeps the distance that was not used. If the start link itself has no successor,
			// that is the start link.
			if (currentLinkId == RacingLineGateLinkId.NULL) {
				//early return
				requestOutput = new TraversalRequestOuput {
					isSuccess = false,
					remainingTraversalDistance = distance,
					racingLineRegistrationData = new RacingLineRegistrationData(successfullyVisitedLink, 1f),
				};
				return requestOutput.isSuccess;
			}

			racingLineCopy = racingLine;
			currentLinkIndex = racingLineCopy.GetGateLinkIndex(currentLinkId);
			float newLinkLength = linksDistancesArray[currentLinkIndex];
			float newLinkOffsetLength = linksDistancesArray[currentLinkIndex] * longitudinalRegistration;
			// A zero-length link gives registration 0 to avoid dividing by zero.
			float resultingLongitudinalRegistration = newLinkLength != 0f ? (newLinkOffsetLength + distance) / newLinkLength : 0f;

			requestOutput = new TraversalRequestOuput {
				isSuccess = true,
				remainingTraversalDistance = 0f,
				racingLineRegistrationData = new RacingLineRegistrationData(currentLinkId, resultingLongitudinalRegistration),
			};

			return requestOutput.isSuccess;
		}

		internal static readonly ProfilerMarker _backwardTraverseProfilerMarker = new ProfilerMarker(ProfilerCategory.Ai, "RacingLine.TraverseRacingLineBackward");
		/// <summary>
		/// Mirrors the forward traversal using the part of each link behind the registration. For
		/// example, 0.5 on a 40-unit link allows 20 units. A request of -30 crosses it with 10
		/// left, and on a 50-unit previous link that gives (50 - 10) / 50 = 0.8.
		/// </summary>
		internal static bool TraverseRacingLineBackward(in RacingLine racingLine,
														in TraversalRequestInput requestInput,
														out TraversalRequestOuput requestOutput,
														ref BlobArray<RacingLineGateLink> linksArray,
														ref BlobArray<float> linksDistancesArray) {

			// The distance is made positive here, and the remaining distance is negated again in
			// the outputs so the caller keeps the backward sign.
			float distance = -requestInput.traversalDistance;

			RacingLineGateLinkId currentLinkId = requestInput.racingLineRegistrationData.linkId;
			// An unknown link fails at once and returns the input registration and distance
			// unchanged.
			if (!racingLine.TryGetRouteIdFromLink(currentLinkId, out RacingLineRouteId route)) {
				requestOutput = new TraversalRequestOuput {
					isSuccess = false,
					remainingTraversalDistance = -distance,
					racingLineRegistrationData = requestInput.racingLineRegistrationData
				};

				return false;
			}
			int count = linksArray.Length;

			//each GateLink is a set of 2 racing line gates + one (or none in case of closed racing line) racing line route

			RacingLineAnalysisHelpers.FillRouteData(in racingLine, route, out var routeData);

			RacingLineGateLinkId lastSuccessfullyVisitedLinkId = RacingLineGateLinkId.NULL;

			float currentLongitudinalRegistration = requestInput.racingLineRegistrationData.longitudinalRegistration;

			while (currentLinkId != RacingLineGateLinkId.NULL) {
				RacingLine racingLineCopy = racingLine;
				int currentGateLinkIndex = racingLineCopy.GetGateLinkIndex(currentLinkId);

				float currentGateLinkTraversableLength = linksDistancesArray[currentGateLinkIndex] * currentLongitudinalRegistration;
				RacingLineGateLink currentLink = linksArray[currentGateLinkIndex];

				//if remaining traversal distance is shorter than beginning of that link, early out and resulting longitudinalRegistration is equal to [remaining traversal distance (current) / length of the link[
				if (distance < currentGateLinkTraversableLength) {
					break;
				}

				//if remaining traversal distance is shorter than the whole link
				//resulting longitudinal registration is equal to : [length of the whole link - remaining traversal distance (current)] / length of the link
				distance -= currentGateLinkTraversableLength;
				// After the first link the full link is behind the position, so the registration
				// becomes 1 (the end of the link).
				currentLongitudinalRegistration = 1f;
				lastSuccessfullyVisitedLinkId = currentLinkId;

				if (!RacingLineAnalysisHelpers.TryGetPreviousLinkOnRoute(currentGateLinkIndex,
																		 routeData.routeFirstLinkIndex,
																		 routeData.routeLastLinkIndex,
																		 routeData.isRouteLooping,
																		 out int previousGateLinkOnRouteIndex)) {
					//looping route, early case (empty route or one GateLink main route)
					//default routeData (empty or one GateLink) doesn't have any previous link
					//or, first link on route, but there (potentially) can be a previous route to follow
					//if there isn't any possible previous route to follow, early out

					if (RacingLineAnalysisHelpers.TryGetRacingLineRouteBackwardConnection(route, racingLine, out RacingLineRouteId previousRoute)) {
						//get next route (if it exists)
						//find the link, on the new route, that has the same GateLink.currentGate as currentGateLink
						//  - if no such gate is fount, early out toit. 
						//  - else (found that gate), set currentGateLink, route, previousGateLinkOnRouteIndex (currentLinkIndex is set at the end of the iteration)

						RacingLineGateId newGate = currentLink.currentGate;
						if (!RacingLineAnalysisHelpers.TryGetLinkInRouteToGateId(previousRoute,
																				 newGate,
																				 racingLine,
																				 out currentLinkId)) {
							currentLinkId = RacingLineGateLinkId.NULL;
							break;
						}

						// The link found on the previous route is processed on the next pass with
						// registration 1, so the whole of it is available.
						route = previousRoute;
						RacingLineAnalysisHelpers.FillRouteData(in racingLine, route, out routeData);
						continue;
					}
					else {
						currentLinkId = RacingLineGateLinkId.NULL;
						break;
					}
				}
				racingLineCopy = racingLine;
				currentLinkId = racingLineCopy.GetGateLinkId(previousGateLinkOnRouteIndex);
			}

			// On failure, the output points at the start (0) of the last fully crossed link, with
			// the unused distance as a negative value.
			if (currentLinkId == RacingLineGateLinkId.NULL) {
				//early return

				requestOutput = new TraversalRequestOuput {
					isSuccess = false,
					remainingTraversalDistance = -distance,
					racingLineRegistrationData = new RacingLineRegistrationData(lastSuccessfullyVisitedLinkId, 0f),
				};
				return requestOutput.isSuccess;
			}

			RacingLine racingLineCopy2 = racingLine;
			int currentLinkIndex = racingLineCopy2.GetGateLinkIndex(currentLinkId);
			float newLinkLength = linksDistancesArray[currentLinkIndex];
			float newLinkOffsetLength = linksDistancesArray[currentLinkIndex] * currentLongitudinalRegistration;
			float resultingLongitudinalRegistration = newLinkLength != 0f ? (newLinkOffsetLength - distance) / newLinkLength : 0f;

			requestOutput = new TraversalRequestOuput {
				isSuccess = true,
				remainingTraversalDistance = 0f,
				racingLineRegistrationData = new RacingLineRegistrationData(currentLinkId, resultingLongitudinalRegistration),
			};

			return requestOutput.isSuccess;
		}

		/// <summary>
		/// The direction is chosen by the sign of the velocity projected on the current link
		/// direction. A zero or perpendicular velocity searches forward.
		/// </summary>
		public static bool UpdateRacingLineRegistrationFromPosition(
			RacingLineRegistrationData from, float3 toPosition, RacingLine racingLine, float3 velocity, RacingLineRegistrationUpdateRequestParameters parameters,
			out RacingLineRegistrationUpdateRequestOutput output) {

			// A null registration cannot be updated, so the output is the null output and the
			// result is false.
			if(from == RacingLineRegistrationData.NULL) {
				output = RacingLineRegistrationUpdateRequestOutput.NULL;
				return false;
			}

			if (dot(racingLine.GetLinkDirection(from.linkId), velocity) >= 0f) {
				return ForwardUpdateRacingLineRegistrationFromPosition(from, toPosition, racingLine, parameters, out output);
			}
			return BackwardUpdateRacingLineRegistrationFromPosition(from, toPosition, racingLine, parameters, out output);
		}

		/// <summary>
		/// Tries forward first and only searches backward when forward fails. The output then holds
		/// the backward result.
		/// </summary>
		public static bool UpdateRacingLineRegistrationFromPositionInBothDirections(
			RacingLineRegistrationData from, float3 toPosition, RacingLine racingLine, RacingLineRegistrationUpdateRequestParameters parameters,
			out RacingLineRegistrationUpdateRequestOutput output) {

			if (from == RacingLineRegistrationData.NULL) {
				output = RacingLineRegistrationUpdateRequestOutput.NULL;
				return false;
			}
			return
				ForwardUpdateRacingLineRegistrationFromPosition(from, toPosition, racingLine, parameters, out output) ||
				BackwardUpdateRacingLineRegistrationFromPosition(from, toPosition, racingLine, parameters, out output);
		}

		/// <summary>
		/// Walks links forward from the registration until one accepts the position. The walk also
		/// stops on returning to the start link, at MaxRegistrationCrossedDistance, or at
		/// MaxTraversalIterationCount.
		/// </summary>
		private static bool ForwardUpdateRacingLineRegistrationFromPosition(
			RacingLineRegistrationData from, float3 toPosition, RacingLine racingLine, RacingLineRegistrationUpdateRequestParameters parameters,
			out RacingLineRegistrationUpdateRequestOutput requestOutput) {

			GateLinkEligibilityParameters rayCheckToNextGateParameters = parameters.GateLinkEligibilityParameters;

			ref BlobArray<RacingLineGateLink> linksArray = ref racingLine.GetGateLinksArray();
			ref BlobArray<float> distancesArray = ref racingLine.GetLinkDistancesArray();
			ref BlobArray<float3> gatePositionsArray = ref racingLine.GetGatePositionsArray();
			ref BlobArray<float3> gateUpArray = ref racingLine.GetGateUpDirectionsArray();
			ref BlobArray<float3> gateRightArray = ref racingLine.GetGateRightDirectionArray();
			ref BlobArray<float3> gateNormalsArray = ref racingLine.GetGateNormalsArray();
			ref BlobArray<RacingLineGateWaypoints> gateWaypoints = ref racingLine.GetGateWaypointsArray();

			RacingLineGateLinkId currentLinkId = from.linkId;
			if (!racingLine.TryGetRouteIdFromLink(currentLinkId, out RacingLineRouteId currentRouteId)) {
				requestOutput = RacingLineRegistrationUpdateRequestOutput.NULL;
				return false;
			}

			RacingLineAnalysisHelpers.FillRouteData(in racingLine, currentRouteId, out RouteData routeData);

			RacingLineGateLinkId lastSuccessfullyVisitedLink = RacingLineGateLinkId.NULL;
			// Starts negative by the part of the start link already behind the registration, so
			// the crossed distance is measured from the registration. For example, 0.5 on a
			// 40-unit link starts at -20.
			float currentCrossedDistance = -distancesArray[racingLine.GetGateLinkIndex(currentLinkId)] * from.longitudinalRegistration;
			RacingLineRegistrationData newRegistrationData = RacingLineRegistrationData.NULL;
			int iterationCount = 0;
			do {
				int currentLinkIndex = racingLine.GetGateLinkIndex(currentLinkId);
				RacingLineGateLink currentLink = linksArray[currentLinkIndex];

				int currentGateIndex = racingLine.GetGateIndex(currentLink.currentGate);
				int nextGateIndex = racingLine.GetGateIndex(currentLink.nextGate);

				if (RacingLineAnalysisHelpers.IsGateLinkEligible(toPosition,
																 gatePositionsArray[currentGateIndex], gatePositionsArray[nextGateIndex],
																 gateUpArray[currentGateIndex],gateUpArray[nextGateIndex],
																 gateRightArray[currentGateIndex], gateRightArray[nextGateIndex],
																 gateNormalsArray[currentGateIndex], gateNormalsArray[nextGateIndex],
																 gateWaypoints[currentGateIndex].RacingLimits, gateWaypoints[nextGateIndex].RacingLimits,
																 in rayCheckToNextGateParameters, out float longitudinalRegistration, out _)) {
					newRegistrationData = new RacingLineRegistrationData(currentLinkId, longitudinalRegistration);
					break;
				}
				lastSuccessfullyVisitedLink = currentLinkId;

				//vertical or horizontal crossing check
				if (!RacingLineAnalysisHelpers.TryGetNextLinkOnRoute(currentLinkIndex,
																	 routeData.routeFirstLinkIndex,
																	 routeData.routeLastLinkIndex,
																	 routeData.isRouteLooping,
																	 out int nextGateLinkOnRouteIndex)) {
					// routes change, two iterations :
					//		first find the racing line route the racing line route that would come after in the
					//		second find the gate link that has the same "current gate / previous gate" on that new route

					//early out if there is no route connection (Forward) for the current gate link route
					if (RacingLineAnalysisHelpers.TryGetRacingLineRouteForwardConnection(currentRouteId, racingLine, out RacingLineRouteId nextRouteId)) {
						//if route connection is the same as current route, and the current route is not looping, there is no route connection
						//it's the very limit of the racing line
						//else (route is maybe looping), we have a next route and we fill the initial route to it
						if (currentRouteId == nextRouteId && !racingLine.IsRouteLooping(currentRouteId)) {
							currentLinkId = RacingLineGateLinkId.NULL;
							break;
						}

						//find the link, on the new route, that has the same GateLink.nextGate as the current link
						//if found one, it shocould be the first valid link on the new route (if route is not looping, the closest one)
						//make that link current one, and fill new link data
						RacingLineGateId newGate = currentLink.nextGate;
						if (!RacingLineAnalysisHelpers.TryGetLinkInRouteFromGateId(nextRouteId,
																				   newGate,
																				   racingLine,
																				   out currentLinkId)) {
							currentLinkId = RacingLineGateLinkId.NULL;
							break;
						}

						currentRouteId = nextRouteId;
						RacingLineAnalysisHelpers.FillRouteData(in racingLine, currentRouteId, out routeData);
						// The length of the link just left is added on a route change, the same as
						// on a normal step.
						currentCrossedDistance += distancesArray[currentLinkIndex];
						iterationCount++;
						continue;
					}
					else {
						currentLinkId = RacingLineGateLinkId.NULL;
						break;
					}
				}

				currentLinkId = racingLine.GetGateLinkId(nextGateLinkOnRouteIndex);
				currentCrossedDistance += distancesArray[currentLinkIndex];

				iterationCount++;
			}
			// The start link ends the loop after a full looping lap, so a lap does not repeat.
			while (
				currentLinkId != RacingLineGateLinkId.NULL
				&& currentLinkId != from.linkId
				&& currentCrossedDistance < parameters.MaxRegistrationCrossedDistance
				&& iterationCount < parameters.MaxTraversalIterationCount);

			if (currentLinkId == RacingLineGateLinkId.NULL) {
				requestOutput = new RacingLineRegistrationUpdateRequestOutput(new RacingLineRegistrationData(lastSuccessfullyVisitedLink, 1f), currentCrossedDistance, false);
				return false;
			}

			// The loop ended on a limit without finding an eligible link. The crossed distance is
			// float.MaxValue to mark no match.
			if (newRegistrationData.linkId == RacingLineGateLinkId.NULL) {
				requestOutput = new RacingLineRegistrationUpdateRequestOutput(newRegistrationData, float.MaxValue, false);
				return false;
			}

			int linkIndex = racingLine.GetGateLinkIndex(currentLinkId);
			float linkLength = distancesArray[linkIndex];
			// Adds the distance into the matched link. With -20 at the start and a match at 0.75
			// on the same 40-unit link, the total is +10.
			currentCrossedDistance += linkLength * newRegistrationData.longitudinalRegistration;

			requestOutput = new RacingLineRegistrationUpdateRequestOutput(newRegistrationData, currentCrossedDistance, false);

			return true;
		}

		/// <summary>
		/// Backward version of the search above. The crossed distance decreases for each link
		/// passed and is bounded by -MaxRegistrationCrossedDistance.
		/// </summary>
		private static bool BackwardUpdateRacingLineRegistrationFromPosition(
			RacingLineRegistrationData from, float3 toPosition, RacingLine racingLine, RacingLineRegistrationUpdateRequestParameters parameters,
			out RacingLineRegistrationUpdateRequestOutput requestOutput) {

			GateLinkEligibilityParameters rayCheckToNextGateParameters = parameters.GateLinkEligibilityParameters;

			ref BlobArray<RacingLineGateLink> linksArray = ref racingLine.GetGateLinksArray();
			ref BlobArray<float> distancesArray = ref racingLine.GetLinkDistancesArray();
			ref BlobArray<float3> gatePositionsArray = ref racingLine.GetGatePositionsArray();
			ref BlobArray<float3> gateUpArray = ref racingLine.GetGateUpDirectionsArray();
			ref BlobArray<float3> gateRightArray = ref racingLine.GetGateRightDirectionArray();
			ref BlobArray<float3> gateNormalsArray = ref racingLine.GetGateNormalsArray();
			ref BlobArray<RacingLineGateWaypoints> gateWaypoints = ref racingLine.GetGateWaypointsArray();

			RacingLineGateLinkId currentLinkId = from.linkId;
			if (!racingLine.TryGetRouteIdFromLink(currentLinkId, out RacingLineRouteId currentRouteId)) {
				requestOutput = RacingLineRegistrationUpdateRequestOutput.NULL;
				return false;
			}

			RacingLineAnalysisHelpers.FillRouteData(in racingLine, currentRouteId, out RouteData routeData);

			RacingLineGateLinkId lastSuccessfullyVisitedLink = RacingLineGateLinkId.NULL;
			float currentCrossedDistance = -distancesArray[racingLine.GetGateLinkIndex(currentLinkId)] * from.longitudinalRegistration;
			RacingLineRegistrationData newRegistrationData = RacingLineRegistrationData.NULL;
			int iterationCount = 0;
			do {
				int currentLinkIndex = racingLine.GetGateLinkIndex(currentLinkId);
				RacingLineGateLink currentLink = linksArray[currentLinkIndex];

				// As in the forward search, the gate id values are mapped to indices into the gate
				// arrays.
				int currentGateIndex = racingLine.GetGateIndex(currentLink.currentGate);
				int nextGateIndex = racingLine.GetGateIndex(currentLink.nextGate);

				if (RacingLineAnalysisHelpers.IsGateLinkEligible(toPosition,
																 gatePositionsArray[currentGateIndex], gatePositionsArray[nextGateIndex],
																 gateUpArray[currentGateIndex], gateUpArray[nextGateIndex],
																 gateRightArray[currentGateIndex], gateRightArray[nextGateIndex],
																 gateNormalsArray[currentGateIndex], gateNormalsArray[nextGateIndex],
																 gateWaypoints[currentGateIndex].RacingLimits, gateWaypoints[nextGateIndex].RacingLimits,
																 rayCheckToNextGateParameters, out float longitudinalRegistration, out _)) {
					newRegistrationData = new RacingLineRegistrationData(currentLinkId, longitudinalRegistration);
					break;
				}
				lastSuccessfullyVisitedLink = currentLinkId;

				if (!RacingLineAnalysisHelpers.TryGetPreviousLinkOnRoute(currentLinkIndex,
																		 routeData.routeFirstLinkIndex,
																		 routeData.routeLastLinkIndex,
																		 routeData.isRouteLooping,
																		 out int nextGateLinkOnRouteIndex)) {
					// routes change, two iterations :
					//		first find the racing line route the racing line route that would come after in the
					//		in order to change current route to that one if any, and use it for next iteration, or return false otherwise;
					//		second find the link on that new route that has the same "next gate" as previous link ("next/current" gate link association is lost)

					//early out if there is no route connection (Backward) for the current gate link route
					//route connection search
					if (RacingLineAnalysisHelpers.TryGetRacingLineRouteBackwardConnection(currentRouteId, racingLine, out RacingLineRouteId nextRouteId)) {

						//if route connection is the same as current route, and the current route is not looping, there is no route connection
						//it's the very limit of the racing line
						//else (route is maybe looping), we have a next route and we fill the initial route to it
						if (currentRouteId == nextRouteId && !racingLine.IsRouteLooping(currentRouteId)) {
							currentLinkId = RacingLineGateLinkId.NULL;
							break;
						}

						//find the link, on the new route, that has the same GateLink.currentGate on the link on the previous route
						//if found one, it should be the most pertinent one, (if route is not looping, the closest one, or one in ideal race route)
						//make that link current one, and fill new link data
						RacingLineGateId gateId = currentLink.currentGate;
						if (!RacingLineAnalysisHelpers.TryGetLinkInRouteToGateId(nextRouteId,
																				   gateId,
																				   racingLine,
																				   out currentLinkId)) {
							currentLinkId = RacingLineGateLinkId.NULL;
							break;
						}

						currentRouteId = nextRouteId;
						RacingLineAnalysisHelpers.FillRouteData(in racingLine, currentRouteId, out routeData);
						// The length of the link entered is subtracted on a route change, the
						// same as on a normal step.
						currentCrossedDistance -= distancesArray[racingLine.GetGateLinkIndex(currentLinkId)];
						iterationCount++;
						continue;
					}
					else {
						currentLinkId = RacingLineGateLinkId.NULL;
						break;
					}
				}

				currentLinkId = racingLine.GetGateLinkId(nextGateLinkOnRouteIndex);
				currentCrossedDistance -= distancesArray[nextGateLinkOnRouteIndex];

				iterationCount++;
			}
			while (
				currentLinkId != RacingLineGateLinkId.NULL
				&& currentLinkId != from.linkId
				&& currentCrossedDistance > -parameters.MaxRegistrationCrossedDistance
				&& iterationCount < parameters.MaxTraversalIterationCount);

			if (currentLinkId == RacingLineGateLinkId.NULL) {
				requestOutput = new RacingLineRegistrationUpdateRequestOutput(new RacingLineRegistrationData(lastSuccessfullyVisitedLink, 0f), currentCrossedDistance, false);
				return false;
			}

			// The loop ended on a limit without finding an eligible link. The crossed distance is
			// float.MaxValue to mark no match.
			if (newRegistrationData.linkId == RacingLineGateLinkId.NULL) {
				requestOutput = new RacingLineRegistrationUpdateRequestOutput(newRegistrationData, float.MaxValue, false);
				return false;
			}

			int linkIndex = racingLine.GetGateLinkIndex(currentLinkId);
			float linkLength = distancesArray[linkIndex];
			currentCrossedDistance += linkLength * newRegistrationData.longitudinalRegistration;

			requestOutput = new RacingLineRegistrationUpdateRequestOutput(newRegistrationData, currentCrossedDistance, false);

			return true;
		}

		internal static readonly ProfilerMarker _findNextGateLinkFromPreferredRoutesPerfMarker = new ProfilerMarker(ProfilerCategory.Ai, "RacingLine.FindNextGateLinkFromPreferredRoutes");
		/// <summary>
		/// Returns the index of the link after the given one, trying each preferred route in order.
		/// The start route is used if none match. Returns -1 when there is no next link.
		/// </summary>
		private static int FindNextGateLinkFromPreferredRoutes(RacingLine racingLine, NativeArray<RacingLinePreferredRoute> preferredRoutes, RacingLineRouteId startRouteId, ref BlobArray<RacingLineGateLink> linksArray, RacingLineGateLink gateLink, int startLinkIndex, RouteData startRouteData) {
			int currentGateLinkIndex = 0;
			// With no preferred routes given, the main route is the only candidate. The temp array
			// is valid only within the current frame's temp scope.
			if (!preferredRoutes.IsCreated) {
				preferredRoutes = new NativeArray<RacingLinePreferredRoute>(1, Allocator.Temp, NativeArrayOptions.UninitializedMemory);
				preferredRoutes[0] = new RacingLinePreferredRoute { RouteId = racingLine.GetMainRouteId() };
			}

			bool success = false;
			int currentLinkIndex = startLinkIndex;
			for (int i = 0; i < preferredRoutes.Length && !success; i++) {
				RacingLineRouteId routeId = preferredRoutes[i].RouteId;
				RacingLineAnalysisHelpers.FillRouteData(in racingLine, routeId, out RouteData routeData);

				if (routeId != startRouteId) {
					var linkL0 = linksArray[routeData.routeFirstLinkIndex];
					// Another route is entered only when its first link starts at the gate where
					// the current link ends.
					if (gateLink.nextGate == linkL0.currentGate) {
						currentLinkIndex = routeData.routeFirstLinkIndex;
						success = RacingLineAnalysisHelpers.TryGetNextLinkOnRoute(racingLine, routeId, currentLinkIndex, out currentGateLinkIndex);
					}

					// At the last link of the start route, the next link is looked up across the
					// forward route connection by matching the gate.
					if (currentLinkIndex == startRouteData.routeLastLinkIndex) {
						//first route transition
						RacingLineAnalysisHelpers.TryGetRacingLineRouteForwardConnection(startRouteId, racingLine, out RacingLineRouteId nextRouteId);
						RacingLineGateId gateLinkCurrentGate = linksArray[currentLinkIndex].nextGate;
						RacingLineAnalysisHelpers.TryGetLinkInRouteFromGateId(nextRouteId, gateLinkCurrentGate, racingLine, out RacingLineGateLinkId gateLinkId);

						//next route : try to find the next gate link id, else, conclude that there is a problem with data/parameters...
						int targetLinkIndex = racingLine.GetGateLinkIndex(gateLinkId);
						if (RacingLineAnalysisHelpers.TryGetNextLinkOnRoute(racingLine, routeId, targetLinkIndex, out currentGateLinkIndex)) {
							success = true;
							currentLinkIndex = targetLinkIndex;
						}
					}
				}
				else {
					success = RacingLineAnalysisHelpers.TryGetNextLinkOnRoute(racingLine, routeId, currentLinkIndex, out currentGateLinkIndex);
				}
			}

			if (!success) {
				success = RacingLineAnalysisHelpers.TryGetNextLinkOnRoute(racingLine, startRouteId, startLinkIndex, out currentGateLinkIndex);
			}

			if (!success) {
				return -1;
			}
			return currentGateLinkIndex;
		}
	}
	/// <summary>
    /// A turn character data is meant to describe a turn on a racing line, either on main racing line, or on ideal race line. It is not really exclusive to one of them, it highly depends on its use in the code.
    /// 
    /// It contains :
    ///     - start RacingLineGateLinkId
    ///     - distance offset according to start RacingLineGateLinkId
    ///     - apex RacingLineGateLinkId
    ///     - end RacingLineGateLinkId (doesn't include it in the turn itself, end at the start of the link)
    ///     - minimum link abs curvature radius
    ///     - total length of the turn
    ///     - total angle of the turn (sum of links angles)
    /// </summary>
    public readonly struct RacingLineTurn {
		public readonly RacingLineGateLinkId firstLinkId;
		public readonly float curveDistanceOffset;
		public readonly RacingLineGateLinkId apexLinkId;
		public readonly float apexDistanceFromCurveStart;
		public readonly RacingLineGateLinkId lastLinkId;
		public readonly float minLinkAbsCurvatureRadius;
		public readonly float totalLength;
		public readonly float cumulatedAngleInDeg;

		/// <summary>
		/// Chord-like estimate length / (2 * angle in radians). For example, 100 units over 90
		/// degrees gives about 31.8. A zero length gives a large fixed radius instead.
		/// </summary>
		public float PseudoCurvatureRadius {
			get {
				if (totalLength == 0)
					return 100000f;
				return totalLength / (2f * math.radians(cumulatedAngleInDeg));
			}
		}

		public RacingLineTurn(RacingLineGateLinkId firstLinkId, float curveDistanceOffset, RacingLineGateLinkId apexLinkId, float apexDistanceFromCurveStart, RacingLineGateLinkId lastLinkId, float minLinkAbsCurvatureRadius, float totalLength, float cumulatedAngleInDeg) {
			this.firstLinkId = firstLinkId;
			this.curveDistanceOffset = curveDistanceOffset;
			this.apexLinkId = apexLinkId;
			this.apexDistanceFromCurveStart = apexDistanceFromCurveStart;
			this.lastLinkId = lastLinkId;
			this.minLinkAbsCurvatureRadius = minLinkAbsCurvatureRadius;
			this.totalLength = totalLength;
			this.cumulatedAngleInDeg = cumulatedAngleInDeg;
		}
	}
}
