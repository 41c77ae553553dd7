/*
 * Visibility module base for single-player races that picks one hero racer: when the race starts,
 * it takes the first racer of type RacePlayer from the racers management module. Derived classes
 * read it through Hero to measure other racers against it. The hero is kept until Delete clears
 * it.
 */
using Drasario.Common;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Racer;
using UnityEngine;

namespace Drasario.Racing.Game
{
	/// <summary>
	/// Vehicle visibility module designed for a single-player mode. The module simply gets the first RacePlayer found.
	/// </summary>
	public abstract class ISinglePlayerVehiclesVisibilityModule : IVehiclesVisibilityModule
	{
		//=====================================================================
		#region Member variables
		//=====================================================================

		private IRacer _hero;

		#endregion

		//---------------------------------------------------------------------
		#region Construction/Destruction/Init
		//---------------------------------------------------------------------

		public ISinglePlayerVehiclesVisibilityModule(RaceMode raceMode) : base(raceMode) { }

		public override void Delete()
		{
			// The hero is cleared before the base Delete runs its own teardown.
			_hero = null;
			base.Delete();
		}

		#endregion

		//---------------------------------------------------------------------
		#region Event handlers
		//---------------------------------------------------------------------

		protected override void OnRaceStarted()
		{
			base.OnRaceStarted();

			// A hero found earlier is kept, so a later race start does not look it up again.
			if (_hero == null)
			{
				_hero = RacersManagementModule.GetFirstRacer(ActorType.RacePlayer);
				if (_hero == null)
				{
					// Hero stays null in this case, and the distance-based module returns early
					// from UpdateRacer without changing any racer.
					Drasario.Common.Logger.LogError(GetType().Name, "No hero was found in this race.");   
				}
			}
		}

		#endregion

		//---------------------------------------------------------------------
		#region Properties
		//---------------------------------------------------------------------

		protected IRacer Hero => _hero;

		#endregion
	}
}
