/*
 * Each frame, this system picks a steering target point a short distance ahead of every active
 * traffic AI on its racing line, then computes the steering angle and sign toward that point.
 * OnUpdate refreshes two read-only lookups and schedules a parallel job over the query built in
 * OnCreate. The job asks the racing line to traverse forward from the AI's registration, following
 * either the preferred route buffer or, when leaving the main road for an exit, the selected
 * target route. Route-transition helpers then adjust the lane count, and the target is offset
 * sideways to the center of the AI's lane. It runs after TrafficAiSelectPreferredRouteSystem,
 * whose target route it reads.
 */
using Drasario.Ai.DOTS;
using Drasario.DOTS;
using Drasario.RacingLine.DOTS;

using Unity.Burst;
using Unity.Entities;
using Unity.Transforms;
using Unity.Mathematics;
using Unity.Collections;

namespace Drasario.GCU3.Ai.DOTS
{
	[UpdateInGroup(typeof(AiStrategicLayerSystemGroup))]
	[BurstCompile]
	[UpdateAfter(typeof(TrafficAiSelectPreferredRouteSystem))]
	public partial struct TrafficAiRoutePlanificationSystem : ISystem
	{
		/// <summary>
		/// Look-ahead distance in normal driving, also used to push the target forward when
		/// traversal fails.
		/// </summary>
		const float STEERING_TARGET_DISTANCE = 15f;
		/// <summary>
		/// Longer look-ahead used while the AI is in a route transition.
		/// </summary>
		const float STEERING_TARGET_TRANSITION_DISTANCE = 30f;

		[BurstCompile]
		partial struct UpdateRoutePlanificationJob : IJobEntity
		{
			/// <summary>
			/// Keyed by the AI's behaviour dynamics entity, not by the entity the job iterates.
			/// </summary>
			[ReadOnly]
			public BufferLookup<RacingLinePreferredRoute> RacingLinePreferredRouteFromEntityRO;
			[ReadOnly]
			public ComponentLookup<RacingLineRouteStatus> RacingLineRouteStatusFromEntityRO;

			[BurstCompile]
			public void Execute(
				ref SteeringTargetData steeringTargetData,
				ref TrafficAiRouteTransition trafficAiRouteTransition,
                ref AiLaneComponentData aiLaneComponentData,
				in AiLocalToWorld aiLocalToWorld,
				in AiRacingLineContainer racingLineContainer,
				in AiRacingLineRegistration aiRacingLineRegistration,
                in AiBehaviourDynamicsEntity aiBehaviourDynamicsEntity,
                in TrafficAiRouteSelection trafficAiRouteSelection)
			{
				// World properties
				float3 aiPos = aiLocalToWorld.Position;
				float3 currentUp = aiLocalToWorld.value.GetRelativeDirection(new float3(0, 1, 0));
				float3 currentForward = aiLocalToWorld.value.GetRelativeDirection(new float3(0, 0, 1));
				var racingLine = racingLineContainer.racingLine;

				// registration at planification time
				var preferredRouteBuffer = RacingLinePreferredRouteFromEntityRO[aiBehaviourDynamicsEntity.value];
				var routeStatus = RacingLineRouteStatusFromEntityRO[aiBehaviourDynamicsEntity.value];
				RacingLineGateLinkId currentGateLinkId = aiRacingLineRegistration.registration.linkId;
				GateLinkGatesIds currentLinkGateIds = racingLine.GetGateLinkGatesIds(currentGateLinkId);
				RacingLineRouteId targetRouteId = trafficAiRouteSelection.targetRouteId;

				// steering processing
				float distance = trafficAiRouteTransition.isInTransition ? STEERING_TARGET_TRANSITION_DISTANCE : STEERING_TARGET_DISTANCE;
				// By default the traversal starts at the AI's own registration and follows its
				// preferred route buffer.
				TraversalRequestInput traversalRequest = new TraversalRequestInput(aiRacingLineRegistration.registration, distance, preferredRouteBuffer);
				// When moving from main to exit, the traversal restarts from the stored transition
				// registration and aims for the selected target route instead.
				if (trafficAiRouteTransition.transitionMainToExit)
					traversalRequest = new TraversalRequestInput(trafficAiRouteTransition.transitionRegistrationData, distance, targetRouteId);
				
				TraversalRequestOuput result = new TraversalRequestOuput();
				// The computed target is used only when the call returns true and the result also
				// reports success; otherwise the fallback below runs.
				if (RacingLineTraversalRequests.TraverseRacingLine(racingLine, traversalRequest, out result) && result.isSuccess)
				{
					ref var gatePositionArray = ref racingLine.GetGatePositionsArray();
					ref var gateRightDirectionArray = ref racingLine.GetGateRightDirectionArray();
					ref var gateLinksArray = ref racingLine.GetGateLinksArray();
					ref var gateWaypointsArray = ref racingLine.GetGateWaypointsArray();
					ref var gateNormalsArray = ref racingLine.GetGateNormalsArray();
				
					// Taken from the AI's current link, not from the traversal result, so
					// IsInRouteTransition can compare where the AI is with where the look-ahead
					// lands.
					var currentGateWP = gateWaypointsArray[racingLine.GetGateWaypointIndex(currentLinkGateIds.fromGateId)]; //Needed for IsInTransition

					var racingLineRegistrationData = result.racingLineRegistrationData;
					var gateLinkId = racingLineRegistrationData.linkId;
					var longitudinalRegistration = racingLineRegistrationData.longitudinalRegistration;
					var linkGateIds = racingLine.GetGateLinkGatesIds(gateLinkId);
					var fromGateWP = gateWaypointsArray[racingLine.GetGateWaypointIndex(linkGateIds.fromGateId)];
					var toGateWP = gateWaypointsArray[ racingLine.GetGateWaypointIndex(linkGateIds.toGateId)];
				
					// Its out flags feed UpdateLaneCount, which must run before the lane offset
					// below reads laneCount and laneIndex.
					var isInRouteTransition = TrafficRoutePlanificationHelpers.IsInRouteTransition(ref toGateWP, ref gateLinkId, in racingLine, in racingLineRegistrationData, in currentGateWP, in targetRouteId, in preferredRouteBuffer, out var wasInTransition, out var enteredTransition, out var exitingTransition);
					TrafficRoutePlanificationHelpers.UpdateLaneCount(ref aiLaneComponentData, ref trafficAiRouteTransition, in routeStatus, in racingLine, in currentGateLinkId, in racingLineRegistrationData, in targetRouteId, toGateWP.flags, isInRouteTransition, wasInTransition, enteredTransition, exitingTransition);

					var gateLinkIndex = racingLine.GetGateLinkIndex(gateLinkId);
					var gateLink =  gateLinksArray[gateLinkIndex];
				
					var currentGateIndex = racingLine.GetGateIndex(gateLink.currentGate);
					var nextGateIndex = racingLine.GetGateIndex(gateLink.nextGate);
				
					// In a route transition the target snaps to the next gate instead of
					// interpolating along the link's quadratic Bezier curve.
					var position = isInRouteTransition ? racingLine.GetGatePosition(gateLink.nextGate) : RacingLineHelpers.GetSimpleQuadraticBezierPosition(
						gatePositionArray[currentGateIndex],
						gateNormalsArray[currentGateIndex],
						gatePositionArray[nextGateIndex],
						gateNormalsArray[nextGateIndex],
						longitudinalRegistration);
				
					var rightDirection = RacingLineHelpers.GetRightDirection(
						gateRightDirectionArray[currentGateIndex],
						gateRightDirectionArray[nextGateIndex],
						longitudinalRegistration);
						
					// Lane limits follow the same rule: the to-gate's limits in a transition,
					// otherwise interpolated by the longitudinal registration.
					var waypointLimits = isInRouteTransition ? toGateWP.RacingLimits : RacingLineHelpers.GetLerpedWaypointLimits(
						fromGateWP.RacingLimits,
						toGateWP.RacingLimits,
						longitudinalRegistration);
					
					// Overrides the traversal result so the target stays on the main road's next
					// gate with the from-gate's limits.
					if (trafficAiRouteTransition.transitionMainToExit && trafficAiRouteTransition.isInTransition)
					{
						//use the full length of the main behind. Don't go into the exit.
						var transitionGateLinkIndex = racingLine.GetGateLinkIndex(trafficAiRouteTransition.transitionRegistrationData.linkId);
						var transitionGateLink = gateLinksArray[transitionGateLinkIndex];
						position = racingLine.GetGatePosition(transitionGateLink.nextGate);
						waypointLimits = fromGateWP.RacingLimits;
					}

					// Lane offsets are measured from limit x across the full span. With x=-6, y=6
					// and 3 lanes, the width is 4, so lane 0 sits at -4, lane 1 at 0 and lane 2 at
					// 4.
					var currentLaneMagnitude = math.abs(waypointLimits.x) + waypointLimits.y;
					// Clamping to at least one lane keeps the width division from dividing by
					// zero.
					var laneCountFloat = math.max(aiLaneComponentData.laneCount, 1u);
					var currentLanWidth = currentLaneMagnitude / laneCountFloat;
					var halfLaneWidthFloat = currentLanWidth / 2f;
					var localSteeringOffset = waypointLimits.x + halfLaneWidthFloat + aiLaneComponentData.laneIndex * currentLanWidth;
					var targetPos = position + rightDirection * localSteeringOffset;
						
					steeringTargetData.position = targetPos;
				}
				else
				{
					//move steeringtarget forward
					var normal = racingLine.GetGateNormal(currentLinkGateIds.toGateId);
					// Fallback target: straight ahead of the AI along the normal of its current
					// link's to-gate.
					var newTargetPos = aiPos + normal * STEERING_TARGET_DISTANCE;
					steeringTargetData.position = newTargetPos;
				}
									
				// steering computation
				var angleData = SteeringComputationHelpers.ComputeSteeringData(aiPos, steeringTargetData.position,currentForward, currentUp);
				steeringTargetData.angle = angleData.angle;
				steeringTargetData.steeringSignCoefficient = angleData.signCoef;
			}
		}

		EntityQuery _aiEntityQuery;
		BufferLookup<RacingLinePreferredRoute> _racingLinePreferredRouteFromEntityRO;
		ComponentLookup<RacingLineRouteStatus> _racingLineRouteStatusFromEntityRO;

		public void OnCreate(ref SystemState state)
		{
			// The job's Execute parameters must match the component access declared in this query.
			_aiEntityQuery = state.GetEntityQuery(new EntityQueryDesc {
				All = new [] {
					ComponentType.ReadOnly<ActivateTag>(),
					ComponentType.ReadOnly<TrafficAiTag>(),
					ComponentType.ReadWrite<SteeringTargetData>(),
					ComponentType.ReadWrite<TrafficAiRouteTransition>(),
					ComponentType.ReadWrite<AiLaneComponentData>(),
					ComponentType.ReadOnly<AiRacingLineContainer>(),
					ComponentType.ReadOnly<AiLocalToWorld>(),
					ComponentType.ReadOnly<AiRacingLineRegistration>(),
					ComponentType.ReadOnly<AiBehaviourDynamicsEntity>(),
					ComponentType.ReadOnly<TrafficAiRouteSelection>()
				}
			});
			// The system skips its update while no entity matches the query.
			state.RequireForUpdate(_aiEntityQuery);
			// Passing true makes both lookups read-only, which allows them in a parallel job.
			_racingLinePreferredRouteFromEntityRO = state.GetBufferLookup<RacingLinePreferredRoute>(true);
			_racingLineRouteStatusFromEntityRO = state.GetComponentLookup<RacingLineRouteStatus>(true);
		}

		public void OnDestroy(ref SystemState state)
		{
		}

		[BurstCompile]
		public void OnUpdate(ref SystemState state)
		{
			// Lookups must be refreshed every update before the job uses them, or their type
			// handles are stale.
			_racingLinePreferredRouteFromEntityRO.Update(ref state);
			_racingLineRouteStatusFromEntityRO.Update(ref state);
			var job = new UpdateRoutePlanificationJob()
			{
				RacingLinePreferredRouteFromEntityRO = _racingLinePreferredRouteFromEntityRO,
				RacingLineRouteStatusFromEntityRO = _racingLineRouteStatusFromEntityRO
			};
			// The job is chained after earlier work, and the new handle is stored so later systems
			// wait for it.
			state.Dependency = job.ScheduleParallel(_aiEntityQuery, state.Dependency);
		}
	}
}
