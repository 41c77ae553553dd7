/*
 * Base for marker meshes that fit themselves across the road at a spline time. Subclasses
 * implement PlaceMesh and can call the static helpers. These helpers find the current race mode's
 * racing line module, register the road-center point for that time on the racing line, and read
 * the interpolated left and right racing limits. The owning IRaceMarker comes from the parents in
 * Start, so RaceMarker is null until Start has run and again after OnDestroy.
 */
using Drasario.Common;
using Drasario.RacingLine.DOTS;
using Drasario.RoadGraph;
using Drasario.TrackCommon;
using Drasario.Racing.Game;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Racing.Markers
{
	public abstract class IRaceMarkerMesh : MonoBehaviour
	{
		public abstract void PlaceMesh(float splineTime);

		protected IRaceMarker RaceMarker
		{
			get
			{
				return _raceMarker;
			}
		}

		[SerializeField]
		protected RoadComponent _roadComponent;

		private IRaceMarker _raceMarker;

		protected virtual void Start()
		{
			_raceMarker = GetComponentInParent<IRaceMarker>();
		}

		protected virtual void OnDestroy()
		{
			_raceMarker = null;
		}

		/// <summary>
		/// Writes the racing limit points at the road center for the given time into left and
		/// right. Both stay zero when there is no race mode or registration fails. False is
		/// returned only when the race mode has no racing line module, which is also logged.
		/// </summary>
		protected static bool ComputeLeftAndRightPositions(RoadGraph.RoadGraph roadGraph, float time, bool roadSidesAsRoad, out Vector3 left, out Vector3 right)
		{
			left = Vector3.zero;
			right = Vector3.zero;

			var raceMode = BaseSceneSingleton<Core.Game.GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode as RaceMode;
			if (raceMode != null)
			{
				Matrix4x4 transform = RoadGraphTools.GetTransformRoadCenter(roadGraph, time);

				if (!raceMode.TryGetFirstModuleOfType(out Racing.Game.IRacingLineManagementModule racingLineModule))
				{
					IDrasarioLogger.LogError<RacingTags>("No RacingLineManagementModule found for the current race mode.");
					return false;
				}
				RacingLineDataContainer racingLineDataContainer = racingLineModule.GetRacingLineDataContainer();

				Drasario.RacingLine.DOTS.RacingLine racingLine = new Drasario.RacingLine.DOTS.RacingLine(racingLineDataContainer);

				GateLinkEligibilityParameters gateLinkEligibilityParameters = GateLinkEligibilityParameters.NULL;
				RacingLineRegistrationParameters racingLineRegistrationParameters = new RacingLineRegistrationParameters(gateLinkEligibilityParameters, RouteEligibilityParameters.NULL);
				if (RacingLineRegistrationRequests.TryRegisterOnRacingLine(
					transform.GetPosition(),
					racingLine,
					racingLineRegistrationParameters,
					out RacingLineRegistrationDataResult racingLineRegistrationDataResult))
				{
					float3x2 waypointRacingLimitPositions = RacingLineHelpers.GetLerpedWaypointRacingLimitPositions(racingLine, racingLineRegistrationDataResult.racingLineRegistrationData);
					left = waypointRacingLimitPositions.c0;
					right = waypointRacingLimitPositions.c1;
				}
			}

			return true;
		}

		/// <summary>
		/// Midpoint and distance of the two points: left (0,0,0) and right (10,0,0) give center
		/// (5,0,0) and width 10.
		/// </summary>
		protected static void ComputeRoadWidthAndCenter(Vector3 left, Vector3 right, ref float width, ref Vector3 center)
		{
			center = (right + left) * 0.5f;
			width = Vector3.Distance(left, right);
		}

		/// <summary>
		/// Same racing line lookup as ComputeLeftAndRightPositions, reduced to a center and a
		/// width. With no race mode it returns false and leaves width and center untouched. When
		/// registration fails it still returns true, with center at the origin and width 0; the
		/// stretched mesh screens this case out by checking width.
		/// </summary>
		protected static bool ComputeRoadWidthAndCenter(RoadGraph.RoadGraph roadGraph, float time, bool roadSidesAsRoad, ref float width, ref Vector3 center)
		{
			var raceMode = BaseSceneSingleton<Core.Game.GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode as RaceMode;
			if (raceMode != null)
			{
				Matrix4x4 transform = RoadGraphTools.GetTransformRoadCenter(roadGraph, time);

				if (!raceMode.TryGetFirstModuleOfType(out Racing.Game.IRacingLineManagementModule racingLineModule))
				{
					IDrasarioLogger.LogError<Actor.VehicleActor.ActorTags.RaceMarkers>("No RacingLineManagementModule found for the race mode.");
					return false;
				}
				RacingLineDataContainer racingLineDataContainer = racingLineModule.GetRacingLineDataContainer();

				Drasario.RacingLine.DOTS.RacingLine racingLine = new Drasario.RacingLine.DOTS.RacingLine(racingLineDataContainer);

				Vector3 left = Vector3.zero, right = Vector3.zero;
				GateLinkEligibilityParameters gateLinkEligibilityParameters = GateLinkEligibilityParameters.NULL;
				RacingLineRegistrationParameters racingLineRegistrationParameters = new RacingLineRegistrationParameters(gateLinkEligibilityParameters, RouteEligibilityParameters.NULL);
				if (RacingLineRegistrationRequests.TryRegisterOnRacingLine(
					transform.GetPosition(),
					racingLine,
					racingLineRegistrationParameters,
					out RacingLineRegistrationDataResult racingLineRegistrationDataResult))
				{
					float3x2 waypointRacingLimitPositions = RacingLineHelpers.GetLerpedWaypointRacingLimitPositions(racingLine, racingLineRegistrationDataResult.racingLineRegistrationData);
					// Swapping which column goes to right or left does not change the result,
					// since midpoint and distance are symmetric.
					right = waypointRacingLimitPositions.c0;
					left = waypointRacingLimitPositions.c1;
				}
				center = (right + left) * 0.5f;
				width = Vector3.Distance(right, left);
				return true;
			}
			return false;
		}
	}
}
