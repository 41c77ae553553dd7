/*
 * Keeps each active AI entity's path of nodes in step with its racing line, then derives curve,
 * data point and closest-zone data from that path. Each frame OnUpdate reads the
 * registration-parameters singleton, refreshes the preferred-route lookup and schedules two
 * parallel jobs. The first job registers the entity on its racing line and either rebuilds the
 * path from scratch or trims and extends the current one, then re-registers the entity on the
 * result. The second job is scheduled after it on the system's dependency chain, so it reads the
 * PathNode and RacingLinePathNodeData buffers the first job rewrote. An entity without a PathNode
 * buffer gets only its lateral deviation updated against the racing line.
 */
using System;
using System.Runtime.CompilerServices;
using Drasario.Ai.DOTS;
using Drasario.DOTS;
using Drasario.RacingLine.DOTS;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Ai.DOTS {
	[UpdateInGroup( typeof( AiPathSystemGroup ) )]
	[BurstCompile]
	public partial struct UpdateAiPathSystem : ISystem, ISystemStartStop {
		public const int MIN_CROSSED_NODES_UPDATED_PATH = 1;
		/// <summary>
		/// Delta time of AiInitializationSystemGroup, read once in OnStartRunning and copied into
		/// every UpdateAiPathJob until the system stops and starts running again.
		/// </summary>
		private float _aiDeltaTime;
		/// <summary>
		/// Read-only lookup so a job can fetch the preferred-route buffer stored on another entity,
		/// the behaviour dynamics entity, rather than on the entity being processed.
		/// </summary>
		private BufferLookup<RacingLinePreferredRoute> _racingLinePreferredRouteTypeRO;

		public void OnCreate( ref SystemState state ) {
			// The lookup is created once here, but it must still be refreshed with Update in every
			// OnUpdate before the job uses it.
			_racingLinePreferredRouteTypeRO = state.GetBufferLookup<RacingLinePreferredRoute>( true );
			// The system does not update until this singleton exists, so GetSingleton in OnUpdate
			// does not fail on a missing entity.
			state.RequireForUpdate<RacingLineRegistrationParametersBlobContainer>();
		}

		public void OnDestroy( ref SystemState state ) {
		}

		[BurstCompile]
		public void OnUpdate( ref SystemState state ) {
			var registrationParameters = SystemAPI.GetSingleton<RacingLineRegistrationParametersBlobContainer>();
			// Refreshes the lookup's type handle for this frame, as ECS requires before any job is
			// scheduled with it.
			_racingLinePreferredRouteTypeRO.Update( ref state );

			new UpdateAiPathJob {
				AiDeltaTime = _aiDeltaTime,
				RacingLinePreferredRouteTypeRO = _racingLinePreferredRouteTypeRO,
				RegistrationParameters = registrationParameters
			}.ScheduleParallel();

			// Runs after UpdateAiPathJob, since both schedule on the system's Dependency and share
			// the path buffers.
			new UpdateCurveAndDataPointPathJob {}.ScheduleParallel();
		}

		/// <summary>
		/// The cached delta time reflects the group's value at start only; later changes to that
		/// group's delta time are not seen here.
		/// </summary>
		public void OnStartRunning( ref SystemState state ) {
			var aiSystemGroup = state.World.GetExistingSystemManaged<AiSystemGroup>();
			_aiDeltaTime = aiSystemGroup.GetSystemGroupDeltaTime<AiInitializationSystemGroup>();
		}

		public void OnStopRunning( ref SystemState state ) {
		}

		private readonly partial struct UpdateAiPathJobAspect : IAspect {
			private readonly RefRO<ActivateTag> _activateTagRefRO;
			/// <summary>
			/// Optional, so entities without a PathNode buffer still match the job;
			/// HasPathNodeBufferRW then returns false and Execute takes the racing-line-only
			/// branch.
			/// </summary>
			[Optional] private readonly DynamicBuffer<PathNode> _pathNodeBufferRW;

			/// <summary>
			/// Optional lane assignment; when it is absent, Execute keeps the
			/// AiLaneComponentData.DEFAULT values.
			/// </summary>
			[Optional] private readonly RefRO<AiLaneComponentData> _aiLaneComponentDataRefRO;
			internal bool HasPathNodeBufferRW => _pathNodeBufferRW.IsCreated;
			internal DynamicBuffer<PathNode> PathNodes => _pathNodeBufferRW;
			internal bool HasAiLaneComponentDataRefRO => _aiLaneComponentDataRefRO.IsValid;
			internal AiLaneComponentData AiLaneComponentData => _aiLaneComponentDataRefRO.ValueRO;
		}

		[WithAll( typeof( ActivateTag ),
				 typeof( RacingLinePathNodeData ),
				 typeof( IndexedPathRegistration ),
				 typeof( PathStatus ),
				 typeof( AiRouteStatus ),
				 typeof( PathLateralDeviation ),
				 typeof( AiBehaviourDynamicsEntity ),
				 typeof( AiBound ),
				 typeof( AiLocalToWorld ),
				 typeof( AiRacingLineContainer ),
				 typeof( AiRacingLineRegistration ),
				 typeof( RacingLineToPathParametersBlobContainer ) )]
		[BurstCompile]
		private partial struct UpdateAiPathJob : IJobEntity {
			public float AiDeltaTime;
			[ReadOnly] public BufferLookup<RacingLinePreferredRoute> RacingLinePreferredRouteTypeRO;
			[ReadOnly] public RacingLineRegistrationParametersBlobContainer RegistrationParameters;

			[BurstCompile]
			public void Execute( ref DynamicBuffer<RacingLinePathNodeData> racingLinePathNodeData,
				ref IndexedPathRegistration indexedPathRegistration, ref PathStatus pathStatus, ref AiRouteStatus aiRouteStatus,
				ref PathLateralDeviation pathLateralDeviation, in AiBehaviourDynamicsEntity aiBehaviourDynamics, in AiBound aiBound,
				in AiLocalToWorld aiLocalToWorld, in AiRacingLineContainer aiRacingLineContainer, in AiRacingLineRegistration aiRacingLineRegistration,
				in RacingLineToPathParametersBlobContainer racingLineToPathParametersBlobContainer, UpdateAiPathJobAspect updatePathJobAspect ) {
				var registrationParameters = RegistrationParameters.blobReference.Value;
				var shouldRegisterAbove = registrationParameters.ShouldRegisterAboveRacingLine;
				var lateralBoundsFactor = registrationParameters.LateralBoundsFactor;
				var maxRegistrationHeight = registrationParameters.MaxRegistrationHeight;
				var bottomOffset = registrationParameters.BottomOffset;
				// Combines fixed settings with the four values read from the registration
				// singleton; the literal arguments are kept exactly as they are.
				var gateLinkEligibility = new GateLinkEligibilityParameters(
					true,
					100.0f,
					100.0f,
					true,
					false,
					shouldRegisterAbove,
					lateralBoundsFactor,
					maxRegistrationHeight,
					bottomOffset
				);

				var registrationProjectParameters = RouteEligibilityParameters.NULL;
				var racingLineRegistrationParameters = new RacingLineRegistrationParameters( gateLinkEligibility, registrationProjectParameters, false );

				// With no path buffer there is no path to build, so the entity is registered on
				// the racing line only, its lateral deviation is measured against that
				// registration, and the job returns.
				if ( !updatePathJobAspect.HasPathNodeBufferRW ) {
					var position = aiLocalToWorld.Position;
					// Passes a default-constructed, unallocated array in place of the preferred
					// routes.
					if ( TryRegisterOnRacingLine( in position,
						in aiRacingLineContainer.racingLine,
						in aiRacingLineRegistration.registration,
						in registrationParameters,
						new NativeArray<RacingLinePreferredRoute>(),
						in racingLineRegistrationParameters,
						out var result ) ) {
						PathRequests.UpdatePathLateralDeviation( ref pathLateralDeviation,
							in aiRacingLineContainer.racingLine,
							in result,
							in aiLocalToWorld,
							in aiBound,
							in indexedPathRegistration );
					}

					return;
				}

				// Stays a default, unallocated array unless the behaviour dynamics entity
				// (aiBehaviourDynamics.value) has a RacingLinePreferredRoute buffer, in which case
				// that buffer is viewed directly.
				var preferredRoutes = new NativeArray<RacingLinePreferredRoute>();
				if ( RacingLinePreferredRouteTypeRO.HasBuffer( aiBehaviourDynamics.value ) ) {
					preferredRoutes = RacingLinePreferredRouteTypeRO[ aiBehaviourDynamics.value ].AsNativeArray();
				}

				// Only laneIndex and laneCount are copied from the entity; every other field keeps
				// its DEFAULT value.
				var aiLaneData = AiLaneComponentData.DEFAULT;
				if ( updatePathJobAspect.HasAiLaneComponentDataRefRO ) {
					aiLaneData.laneIndex = updatePathJobAspect.AiLaneComponentData.laneIndex;
					aiLaneData.laneCount = updatePathJobAspect.AiLaneComponentData.laneCount;
				}

				UpdateAiPathFromRacingLine( updatePathJobAspect.PathNodes,
					preferredRoutes,
					ref racingLinePathNodeData,
					ref indexedPathRegistration,
					ref pathStatus,
					ref aiRouteStatus,
					aiRacingLineRegistration.registration,
					aiLocalToWorld,
					aiRacingLineContainer,
					registrationParameters,
					racingLineRegistrationParameters,
					racingLineToPathParametersBlobContainer,
					aiLaneData );

				// Cleared after the path update has read it, so a preferred-route change
				// invalidates the path once and does not force a rebuild on every later frame.
				aiRouteStatus.PreferredRouteChanged = false;

				// An invalid or not yet generated path gives no deviation to measure, so the
				// deviation is reset to zero.
				if ( pathStatus.validityStatus != PathValidityStatus.Valid ) {
					pathLateralDeviation.value = 0.0f;
					return;
				}

				PathRequests.UpdatePathLateralDeviation( ref pathLateralDeviation,
					in aiLocalToWorld,
					in aiBound,
					in pathStatus,
					in indexedPathRegistration,
					updatePathJobAspect.PathNodes );
			}

			[MethodImpl( MethodImplOptions.AggressiveInlining )]
			private static void UpdateAiPathFromRacingLine( DynamicBuffer<PathNode> pathNodes, in NativeArray<RacingLinePreferredRoute> preferredRoutes,
				ref DynamicBuffer<RacingLinePathNodeData> racingLinePathNodeDatas, ref IndexedPathRegistration pathRegistration,
				ref PathStatus pathStatus, ref AiRouteStatus aiRouteStatus, in RacingLineRegistrationData currentRegistration, in AiLocalToWorld aiLocalToWorld,
				in AiRacingLineContainer aiRacingLineContainer, in RacingLineRegistrationParametersBlob racingLineRegistrationProjectParameters,
				in RacingLineRegistrationParameters racingLineRegistrationParameters,
				in RacingLineToPathParametersBlobContainer racingLineToPathParametersBlobContainer, in AiLaneComponentData aiLaneComponentData ) {
				// Request parameters for building and extending paths, taken from the entity's own
				// blob rather than from the singleton.
				var pathRequestParameters = racingLineToPathParametersBlobContainer.blobReference.Value.racingLinePathRequestParamaters;
				var position = aiLocalToWorld.Position;
				// A route or preferred-route change invalidates the path only while the entity is
				// on a route; otherwise the current status, including Valid, is kept.
				if ( ( aiRouteStatus.HasRouteChanged ) || ( aiRouteStatus.PreferredRouteChanged ) ) {
					if ( aiRouteStatus.IsOnRoute ) {
						pathStatus.validityStatus = PathValidityStatus.Invalid;
					}
				}

				switch ( pathStatus.validityStatus ) {
					// The three non-valid states share one full rebuild; if any step fails, the
					// status stays as it is and the rebuild is retried next frame.
					case PathValidityStatus.NotGeneratedYet:
					case PathValidityStatus.WasTeleported:
					case PathValidityStatus.Invalid:
						var racingLine = aiRacingLineContainer.racingLine;
						if ( !TryRegisterOnRacingLine( in position,
							in racingLine,
							in currentRegistration,
							in racingLineRegistrationProjectParameters,
							preferredRoutes,
							in racingLineRegistrationParameters,
							out var resultRegistrationData ) ) {
							break;
						}

						// For example, an offset of 2.0 with nodeCountBehind 3 gives 6.0, passed
						// to the traversal together with the new registration and the preferred
						// routes.
						var startDistance = pathRequestParameters.pathStartDistanceOffset * pathRequestParameters.nodeCountBehind;
						var traversalOutput = default( TraversalRequestOuput );
						if ( !RacingLineTraversalRequests.TraverseRacingLine( racingLine,
							new TraversalRequestInput( resultRegistrationData.racingLineRegistrationData, startDistance, preferredRoutes ),
							out traversalOutput ) ) {
							break;
						}

						// The new path is requested from the registration returned by the
						// traversal, not from the entity's own registration.
						PathRequests.RequestNewPathFromRacingLineRegistration( in racingLine,
							in preferredRoutes,
							in pathRequestParameters,
							in traversalOutput.racingLineRegistrationData,
							in aiLaneComponentData,
							out var newPathRW,
							out var newRacingLinePathNodeDatasRW );
						// Both buffers are replaced as a whole, so PathNode and
						// RacingLinePathNodeData stay the same length and aligned index for index.
						pathNodes.Clear();
						pathNodes.AddRange( newPathRW.AsArray() );

						racingLinePathNodeDatas.Clear();
						racingLinePathNodeDatas.AddRange( newRacingLinePathNodeDatasRW.AsArray() );

						pathStatus.wasPathUpdated = true;
						pathStatus.nodesAddedToPath = ( byte ) pathNodes.Length;

						var indexedPathRegistrationData = pathRegistration.value;
						// If no registration is found on the new path, the buffers are already
						// replaced and wasPathUpdated is set, but the status stays non-valid, so
						// the next frame rebuilds again.
						if ( !PathRequests.TryFindFirstRegistrationOnPath( position, pathNodes.AsNativeArray(), out indexedPathRegistrationData ) ) {
							break;
						}

						pathRegistration.value = indexedPathRegistrationData;
						pathStatus.validityStatus = PathValidityStatus.Valid;
						break;
					case PathValidityStatus.Valid:
						// Temp copies are edited and written back only when nodes are actually
						// removed; Temp memory is released when the job's frame ends.
						var newPath = new NativeList<PathNode>( pathNodes.Length, Allocator.Temp );
						newPath.AddRange( pathNodes.AsNativeArray() );
						var newRacingLinePathNodeDatas =
							new NativeList<RacingLinePathNodeData>( racingLinePathNodeDatas.Length, Allocator.Temp );
						newRacingLinePathNodeDatas.AddRange( racingLinePathNodeDatas.AsNativeArray() );

						var addedPathNodesCount = 0;
						// For example, crossedNodeIndex 5 with nodeCountBehind 2 gives 5 - 2 - 1 =
						// 2 nodes to remove. A result of zero or less leaves the path untouched,
						// and no nodes are added.
						var nodesCountToRemove = pathRegistration.value.crossedNodeIndex - pathRequestParameters.nodeCountBehind - 1;

						if ( nodesCountToRemove > 0 ) {
							PathRequests.RemoveNodesToPath( ref newPath, ref newRacingLinePathNodeDatas, nodesCountToRemove );
							PathRequests.AddNodesToPath( aiRacingLineContainer.racingLine,
								ref newPath,
								ref newRacingLinePathNodeDatas,
								preferredRoutes,
								in pathRequestParameters,
								in aiLaneComponentData,
								out addedPathNodesCount );

							// CopyFrom resizes each buffer to its list's length, so both buffers
							// match the trimmed and extended path.
							pathNodes.CopyFrom( newPath.AsArray() );
							racingLinePathNodeDatas.CopyFrom( newRacingLinePathNodeDatas.AsArray() );
						}

						// The flag and count report only nodes added this frame, so a frame
						// without trimming reports no update.
						pathStatus.wasPathUpdated = addedPathNodesCount > 0;
						pathStatus.nodesAddedToPath = ( byte ) addedPathNodesCount;

						var pathRegistrationUpdateParameters = racingLineToPathParametersBlobContainer.blobReference.Value.pathRegistrationUpdateParameters;
						var indexedPathRegistrationDataMutable = pathRegistration.value;
						// Limits the search to nodes within these backward and forward offsets of
						// the current registration, so a nearby registration is found first.
						var nodeSearchRange = new UnityEngine.Vector2Int( pathRegistrationUpdateParameters.MaxBackwardNodesIndexOffset, pathRegistrationUpdateParameters.MaxForwardNodesIndexOffset );
						if ( PathRequests.TryUpdateRegistrationInRangeWithRestriction( position, pathNodes, true, ref indexedPathRegistrationDataMutable, nodeSearchRange, in pathRegistrationUpdateParameters ) ) {
							pathRegistration.value = indexedPathRegistrationDataMutable;
							break;
						}

						// Fallback search over the whole path. If this also fails, the previous
						// registration is kept and the status stays Valid.
						if ( PathRequests.TryRegisterOnWithCustomRestriction( position, pathNodes, true, out indexedPathRegistrationDataMutable, in pathRegistrationUpdateParameters ) ) {
							pathRegistration.value = indexedPathRegistrationDataMutable;
						}

						break;
					default:
						// Any other enum value stops the job with an exception rather than leaving
						// the path in an unknown state.
						throw new NotImplementedException( $"This path validity status {pathStatus.validityStatus} is not handled yet." );
				}
			}

			[MethodImpl( MethodImplOptions.AggressiveInlining )]
			private static bool TryRegisterOnRacingLine( in float3 position, in RacingLine.DOTS.RacingLine racingLine,
				in RacingLineRegistrationData currentRegistration, in RacingLineRegistrationParametersBlob racingLineRegistrationProjectParameters,
				in NativeArray<RacingLinePreferredRoute> preferredRoutes, in RacingLineRegistrationParameters racingLineRegistrationParameters,
				out RacingLineRegistrationDataResult resultRegistrationData ) {
				resultRegistrationData = RacingLineRegistrationDataResult.NULL;
				// A default buffer, so the incremental update is given no overlapping-registration
				// storage.
				var overlappingRegistrations = default( DynamicBuffer<RacingLineOverlappingRegistration> );
				// Tries first to move the existing registration along the racing line. Only if
				// that fails does it fall back to a fresh registration that uses the eligibility
				// parameters, which ignores currentRegistration and the preferred routes.
				if ( !RacingLineRegistrationRequests.TryUpdateRacingLineRegistration( in position,
					in racingLine,
					in currentRegistration,
					in racingLineRegistrationProjectParameters,
					in preferredRoutes,
					ref overlappingRegistrations,
					out resultRegistrationData ) ) {
					return RacingLineRegistrationRequests.TryRegisterOnRacingLine( in position, in racingLine, in racingLineRegistrationParameters,
						out resultRegistrationData );
				}

				return true;
			}
		}

		[WithAll( typeof( ActivateTag ),
				 typeof( PathDataPointData ),
				 typeof( PathCurveData ),
				 typeof( ClosestZoneData ),
				 typeof( IndexedPathRegistration ),
				 typeof( AiRouteStatus ),
				 typeof( PathNode ),
				 typeof( RacingLinePathNodeData ),
				 typeof( AiRacingLineContainer ) )]
		[BurstCompile]
		private partial struct UpdateCurveAndDataPointPathJob : IJobEntity {
			/// <summary>
			/// Runs on every matching entity whatever its path status, rebuilding data points and
			/// curves from the path buffers and the route id held in AiRouteStatus.
			/// </summary>
			[BurstCompile]
			public void Execute( ref DynamicBuffer<PathDataPointData> pathDataPoints,
				ref DynamicBuffer<PathCurveData> pathCurvData, ref ClosestZoneData closestZoneData,
				in IndexedPathRegistration indexedPathRegistration, in AiRouteStatus aiRouteStatus, in DynamicBuffer<PathNode> pathNodes,
				in DynamicBuffer<RacingLinePathNodeData> rlPathNodes, in AiRacingLineContainer aiRacingLineContainer ) {
				var pathNodesNAs = pathNodes.AsNativeArray();
				var rlPathNodeDataNAs = rlPathNodes.AsNativeArray();

				PathRequests.AddDataPointFromRacingLine( in aiRacingLineContainer,
					in indexedPathRegistration,
					in pathNodesNAs,
					in rlPathNodeDataNAs,
					in aiRouteStatus.CurrentRouteId,
					ref pathDataPoints );
				PathRequests.UpdatePathCurvesFromRacingLine( in aiRacingLineContainer.racingLine,
					in pathNodesNAs,
					in rlPathNodeDataNAs,
					in aiRouteStatus.CurrentRouteId,
					ref pathCurvData );
				// The last argument is half the path's node count, rounded down by integer
				// division: 21 nodes give 10.
				closestZoneData = PathRequests.FindClosestZoneFromRegistration( pathCurvData,
					indexedPathRegistration,
					aiRacingLineContainer.racingLine.GatesPositionsCount,
					( ushort ) ( pathNodesNAs.Length / 2 ) );
			}
		}
	}
}
