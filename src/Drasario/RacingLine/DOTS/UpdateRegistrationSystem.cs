using Drasario.DOTS;
using System;
using Unity.Assertions;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Profiling;
using Unity.Transforms;
using Random = Unity.Mathematics.Random;

namespace Drasario.RacingLine.DOTS
{
	[UpdateInGroup (typeof (RacingLineSystemGroup))]
	[UpdateAfter (typeof (RacingLineAnalysisEventsSystem))]
	[BurstCompile]
	public partial struct UpdateRegistrationSystem : ISystem
	{
		private EntityQuery _updateRacingLineDataDuringWriteQuery;

		public void OnCreate (ref SystemState state)
		{
			_updateRacingLineDataDuringWriteQuery = state.GetEntityQuery (
				new EntityQueryDesc
				{
					All = new ComponentType[]
					{
						ComponentType.ReadOnly<ActivateTag>(),
						ComponentType.ReadOnly<LocalToWorld>(),
						ComponentType.ReadOnly<RacingLineContainer>(),
						ComponentType.ReadWrite<RacingLineRegistration> (),
						ComponentType.ReadWrite<RacingLineLateralDeviation> (),
						ComponentType.ReadWrite<RacingLineNormalizedTraveledDistance> (),
						ComponentType.ReadWrite<RacingLineRouteStatus> (),
						ComponentType.ReadWrite<RacingLineOverlappingRegistration> ()
					}
				}
			);

			// The system also waits for the registration parameters singleton, since the job reads
			// its blob every frame.
			state.RequireAnyForUpdate (_updateRacingLineDataDuringWriteQuery);
			state.RequireForUpdate<RacingLineRegistrationParametersBlobContainer>();
		}

		[BurstCompile]
		public void OnUpdate (ref SystemState state)
		{
			var registrationParameters = SystemAPI.GetSingleton<RacingLineRegistrationParametersBlobContainer>();

			state.Dependency = new UpdateRegistrationJob
			{
				RegistrationParameters = registrationParameters
			}.ScheduleParallel (_updateRacingLineDataDuringWriteQuery, state.Dependency);
		}

		public void OnDestroy (ref SystemState state)
		{
		}

		[BurstCompile]
		private partial struct UpdateRegistrationJob : IJobEntity
		{
			[ReadOnly]
			public RacingLineRegistrationParametersBlobContainer RegistrationParameters;

			private static readonly ProfilerMarker _tryUpdateRacingLineRegistrationPerfMarker = new ProfilerMarker (ProfilerCategory.Ai, "UpdateRacingLineRegistration.TryUpdateRegistration");
			private static readonly ProfilerMarker _tryRegisterOnRacingLinePerfMarker = new ProfilerMarker (ProfilerCategory.Ai, "UpdateRacingLineRegistration.TryRegister");
			private static readonly ProfilerMarker _updateRoutesPerfMarker = new ProfilerMarker (ProfilerCategory.Ai, "UpdateRacingLineRegistration.UpdateRoutes");
			private static readonly ProfilerMarker _updateNormalizeDistancePerfMarker = new ProfilerMarker (ProfilerCategory.Ai, "UpdateRacingLineRegistration.UpdateNormalizeDistances");


			[BurstCompile]
			public void Execute (
				ref RacingLineRegistration racingLineRegistration,
				ref RacingLineRouteStatus racingLineRouteStatus,
				ref RacingLineNormalizedTraveledDistance racingLineNormalizedTraveledDistance,
				ref DynamicBuffer<RacingLineOverlappingRegistration> racingLineOverlappingRouteElements,
				in RacingLineContainer racingLineContainer,
				in LocalToWorld localToWorld,

				UpdateRegistrationAspect updateRegistrationAspect
			)
			{
				// Left default when the entity has no preferred route buffer; the registration
				// calls receive an empty array then.
				NativeArray<RacingLinePreferredRoute> preferredRoutes = default;
				if (updateRegistrationAspect.HasRacingLinePreferredRoute)
				{
					preferredRoutes = updateRegistrationAspect.RacingLinePreferredRoute.AsNativeArray ();
				}

				// Overlap results are rebuilt from scratch each frame; the registration calls only
				// append to this buffer.
				racingLineOverlappingRouteElements.Clear ();

				// Registration
				bool isRegistered;
				RacingLineRegistrationDataResult registrationResult;

				{
					isRegistered = RacingLineRegistrationRequests.TryUpdateRacingLineRegistration (
						localToWorld.Position,
						racingLineContainer.racingLine,
						racingLineRegistration.value,
						RegistrationParameters.blobReference.Value,
						preferredRoutes,
						ref racingLineOverlappingRouteElements,
						out registrationResult
					);
				}

				{
					// A full registration is the fallback when updating from the stored
					// registration fails, for example on the first frame or after leaving the
					// line.
					if (!isRegistered)
					{

						isRegistered = RacingLineRegistrationRequests.TryRegisterOnRacingLine (
							localToWorld.Position,
							racingLineContainer.racingLine,
							RegistrationParameters.blobReference.Value,
							preferredRoutes,
							ref racingLineOverlappingRouteElements,
							out registrationResult
						);
					}
				}

				// Updating data in entity

				{
					if (isRegistered)
					{
						racingLineRegistration = new RacingLineRegistration { value = registrationResult.racingLineRegistrationData };

						// A forced change reruns the reordering even when the route did not
						// change, and records no previous route so the history starts fresh.
						if (racingLineRouteStatus.CurrentRouteId != registrationResult.RacingLineRouteId || racingLineRouteStatus.ForceRouteChange)
						{
							// very important: we take the saved histoty index or previous Id
							racingLineRouteStatus.PreviousRouteId =
								racingLineRouteStatus.ForceRouteChange
									? RacingLineRouteId.NULL
									: racingLineRouteStatus.CurrentRouteId;
							racingLineRouteStatus.CurrentRouteId = registrationResult.RacingLineRouteId;

							// on force route change we take the first(most recent) route. basically the current route
							var previousRouteId = racingLineRouteStatus.ForceRouteChange && preferredRoutes.IsCreated && preferredRoutes.Length > 0 ? preferredRoutes[0].RouteId : racingLineRouteStatus.PreviousRouteId;

							// we swap the previous route id with the newly choosen route id in the array
							bool hasAlreadyShifted = false;
							// The buffer is written through its native array view, so the
							// reordering is stored on the entity without copying back.
							for (int i = 0; i < preferredRoutes.Length; i++)
							{
								// Only the first match is overwritten; later entries equal to the
								// previous route stay as they are, so duplicates are not
								// collapsed.
								if (preferredRoutes[i].RouteId == previousRouteId && !hasAlreadyShifted)
								{
									// previous route is currently stored we can put the new one replace it
									preferredRoutes[i] = new RacingLinePreferredRoute
									{
										RouteId = racingLineRouteStatus.CurrentRouteId
									};
									// its now been shifted and done
									hasAlreadyShifted = true;
								}
								else if (preferredRoutes[i].RouteId == racingLineRouteStatus.CurrentRouteId)
								{
									// we found the new route id in the array.
									// if we already shifted we need to restore the previous route id back to the old one
									if (hasAlreadyShifted)
									{
										preferredRoutes[i] = new RacingLinePreferredRoute { RouteId = previousRouteId };
									}
									// no further shifting is needed
									hasAlreadyShifted = true;
								}
							}
						}
						// same route and the previous route isn't initialized yet
						else if (racingLineRouteStatus.PreviousRouteId == RacingLineRouteId.NULL)
						{
							// we affect the current id so that it's not null
							racingLineRouteStatus.PreviousRouteId = racingLineRouteStatus.CurrentRouteId;
						}
					}
					else
					{
						// Losing registration keeps the last route as the previous one; the check
						// stops a second lost frame from overwriting it with the null id.
						if (racingLineRouteStatus.CurrentRouteId != RacingLineRouteId.NULL)
						{
							racingLineRouteStatus.PreviousRouteId = racingLineRouteStatus.CurrentRouteId;
							racingLineRouteStatus.CurrentRouteId = RacingLineRouteId.NULL;
						}
					}
					// A forced change applies for a single frame only.
					racingLineRouteStatus.ForceRouteChange = false;
				}

				{
					// Updating normalized distance in entity
					var computedNormalizedDistance = RacingLineHelpers.GetNormalizedDistance (racingLineRegistration.value, racingLineContainer.racingLine);
					
					// NOTE: This won't automatically adapt/wrapp the traveled offset for you,
					//       instead we'll save an offset and at the end of the tick check if we hit the finish line, 
					//       if we do then wrapp the traveledoffset so that we're sure the newly computed normalized distance is always complete
					var newTraveledDistance = RacingLineHelpers.AddNormalizedDistance(computedNormalizedDistance, racingLineNormalizedTraveledDistance.offset);
					
					// Rounding to a millionth keeps tiny float jitter from appearing as progress
					// or regress between frames.
					racingLineNormalizedTraveledDistance.normalizedDistance = RacingLineAnalysisHelpers.RoundNormalizedDistance(newTraveledDistance, 1000000);
				}
			}
		}

		private readonly partial struct UpdateRegistrationAspect : IAspect
		{
			/// <summary>
			/// The buffer is optional on the aspect, so its presence must be checked before it is
			/// read.
			/// </summary>
			internal bool HasRacingLinePreferredRoute => _racingLinePreferredRouteBuffer.IsCreated;
			internal DynamicBuffer<RacingLinePreferredRoute> RacingLinePreferredRoute => _racingLinePreferredRouteBuffer;

			readonly RefRO<ActivateTag>         _activateTagRefRO;
			[Optional]
			readonly DynamicBuffer<RacingLinePreferredRoute>         _racingLinePreferredRouteBuffer;
		}
	}
}
