/*
 * Base for modules that place the racers' vehicles at the race start. A derived class starts the
 * placement in PlaceVehiclesForRaceStart and routes the placer's completion callback to
 * OnVehiclePlaced. OnVehiclePlaced runs the derived class's own action first and then raises
 * VehiclesPlaced with the success flag. The event stores its handlers in a private delegate, which
 * Delete clears.
 */
using Drasario.Core.Game;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Game.VehiclesPlacement;
using Drasario.Racing.Racer;
using UnityEngine;

namespace Drasario.Racing.Game
{
	public abstract class IRaceStartPlacingModule : IGameModeModule
	{
		//=====================================================================
		#region Member classes, enums and delegates
		//=====================================================================

		public delegate void VehiclePlacedEventHandler(IRaceStartPlacingModule sender, bool isPlacementSuccessful);

		#endregion

		//---------------------------------------------------------------------
		#region Members

		private VehiclePlacedEventHandler _vehiclesPlacedEvent; //!< Called once all vehicles are placed.

		#endregion

		//=====================================================================
		#region Construction/Destruction/Init
		//=====================================================================

		public IRaceStartPlacingModule(IGameMode gameMode) : base(gameMode) { }

		public override void Delete()
		{
			base.Delete();

			// Drops every subscriber so that a deleted module keeps no listeners alive.
			_vehiclesPlacedEvent = null;
		}

		#endregion

		//---------------------------------------------------------------------
		#region Events
		//---------------------------------------------------------------------

		public event VehiclePlacedEventHandler VehiclesPlaced
		{
			add
			{
				// Removing the handler before adding it means a handler registered twice is still
				// called only once per placement.
				_vehiclesPlacedEvent -= value;
				_vehiclesPlacedEvent += value;
			}
			remove { _vehiclesPlacedEvent -= value; }
		}

		#endregion

		//---------------------------------------------------------------------
		#region Methods
		//---------------------------------------------------------------------

		public abstract void PlaceVehiclesForRaceStart();
		public abstract void CancelVehiclePlacement();

		/// <summary>
		/// Gives the start position and rotation for one racer's placement data; returns false when
		/// no location is available.
		/// </summary>
		public abstract bool TryGetRaceStartSpawnLocation(RacerPlacementData racerPlacementData, out Vector3 spawnPosition, out Vector3 spawnEulerAngles);

		/// <summary>
		/// Lets a derived class run its own cleanup before subscribers hear about the result.
		/// </summary>
		protected abstract void OnVehiclesPlacedCustomAction(bool success);

		//---------------------------------------------------------------------
		#endregion

		//---------------------------------------------------------------------
		#region Methods
		//---------------------------------------------------------------------

		protected void OnVehiclePlaced(IRaceVehiclesPlacer sender, bool success)
		{
			// The custom action runs before the event, so the derived class has finished its
			// cleanup by the time listeners react.
			OnVehiclesPlacedCustomAction(success);
			FireVehiclesPlacedEvent(success);
		}

		protected void FireVehiclesPlacedEvent(bool success)
		{
			// Without subscribers there is nothing to invoke.
			if (_vehiclesPlacedEvent != null)
			{
				_vehiclesPlacedEvent.Invoke(this, success);
			}
		}

		#endregion
	}
}
