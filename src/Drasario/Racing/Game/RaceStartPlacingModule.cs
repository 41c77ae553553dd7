/*
 * Places the racers' vehicles at the race start using a placer created by the race mode's
 * placement provider. Initialize creates and initializes that placer and finds the racers
 * management module. PlaceVehiclesForRaceStart reorders the racers, computes their initial ranks
 * and runs the placer's PlaceVehicles coroutine with OnVehiclePlaced as its callback. When the
 * callback arrives, the stored coroutine is stopped and forgotten, and then VehiclesPlaced is
 * raised. Cancelling or deleting the module also stops the coroutine.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Game.VehiclesPlacement;
using Drasario.Racing.Racer;
using System;
using UnityEngine;

namespace Drasario.Racing.Game
{
	public sealed class RaceStartPlacingModule : IRaceStartPlacingModule
	{
		//---------------------------------------------------------------------
		#region Member variables
		//---------------------------------------------------------------------

		private IRacersManagementModule _racersManagementModule;
		private IRaceVehiclesPlacer _raceVehiclePlacer;

		/// <summary>
		/// Null whenever no placement is running.
		/// </summary>
		private CoroutineEx _vehiclePlacementCoroutine = null;

		public IRaceVehiclesPlacer RaceVehiclesPlacer => _raceVehiclePlacer;

		#endregion

		//---------------------------------------------------------------------
		#region Construction
		//---------------------------------------------------------------------

		public RaceStartPlacingModule(IGameMode gameMode) : base(gameMode) { }

		#endregion

		//---------------------------------------------------------------------
		#region Init / Update
		//---------------------------------------------------------------------

		public override void Delete()
		{
			base.Delete();

			// The coroutine is stopped before the placer it runs on is deleted.
			StopVehiclePlacementCoroutine();

			if (_raceVehiclePlacer != null)
			{
				_raceVehiclePlacer.Delete();
				_raceVehiclePlacer = null;
			}
		}

		protected override void Initialize()
		{
			base.Initialize();

			// Create the RaceVehiclesPlacer
			CreateVehiclePlacer();

			if (_raceVehiclePlacer != null)
			{
				// The placer is initialized before the management module lookup.
				_raceVehiclePlacer.Initialize(GameMode as RaceMode);
			}
			else
			{
				// Only logged; placement and spawn lookups then do nothing or fail.
				Drasario.Common.Logger.LogError(GetType().Name, "The vehicle placer is null");
			}

			if (!GameMode.TryGetFirstModuleOfType<IRacersManagementModule>(out _racersManagementModule))
			{
				Drasario.Common.Logger.LogError(GetType().Name, "No IRacersManagementModule found");
			}
		}

		#endregion

		//---------------------------------------------------------------------
		#region IRaceStartPlacingModule Overrides
		//---------------------------------------------------------------------

		public override void PlaceVehiclesForRaceStart()
		{
			// With no placer nothing starts, and VehiclesPlaced is not raised.
			if (_raceVehiclePlacer != null)
			{
				_racersManagementModule.ReorderRacersBeforeGrid();
				// Ranks are computed after the reorder, so they follow the new order.
				_raceVehiclePlacer.ComputeRacersInitialRank();

				// The placer reports completion through OnVehiclePlaced, which ends in
				// OnVehiclesPlacedCustomAction and then the event.
				_vehiclePlacementCoroutine = CoroutineManager.Start(_raceVehiclePlacer.PlaceVehicles(OnVehiclePlaced));
			}
		}

		public override void CancelVehiclePlacement()
		{
			// Stops without raising VehiclesPlaced.
			StopVehiclePlacementCoroutine();
		}

		public override bool TryGetRaceStartSpawnLocation(RacerPlacementData racerPlacementData, out Vector3 spawnPosition, out Vector3 spawnEulerAngles)
		{
			// Delegate to the vehicle placer
			if (_raceVehiclePlacer == null || !_raceVehiclePlacer.TryGetRaceStartSpawnLocation(racerPlacementData, out spawnPosition, out spawnEulerAngles))
			{
				// Both outputs are zeroed whenever the result is false.
				spawnPosition = Vector3.zero;
				spawnEulerAngles = Vector3.zero;
				return false;
			}

			return true;
		}

		protected override void OnVehiclesPlacedCustomAction(bool success)
		{
			// Runs inside the completion callback, before subscribers are told, so the stored
			// coroutine is already cleared when they react.
			StopVehiclePlacementCoroutine();
		}

		#endregion

		//---------------------------------------------------------------------
		#region Private methods
		//---------------------------------------------------------------------

		private void StopVehiclePlacementCoroutine()
		{
			// A coroutine that is already done is not stopped again; the reference is cleared
			// either way.
			if (_vehiclePlacementCoroutine != null && !_vehiclePlacementCoroutine.IsDone)
			{
				CoroutineManager.Stop(_vehiclePlacementCoroutine);
			}
			_vehiclePlacementCoroutine = null;
		}

		private void CreateVehiclePlacer()
		{
			IRaceVehiclesPlacerProvider placementProvider = (GameMode as RaceMode).GetPlacementProvider();

			// Null when the race mode has no provider, which Initialize then logs.
			_raceVehiclePlacer = placementProvider?.CreatePlacer();
		}

		#endregion
	}
}
