/*
 * Stores the hide and show distances for the distance-based vehicle visibility module as
 * inspector-serialized fields and builds that module from them. The module receives this settings
 * object and reads both distances once, in its constructor.
 */
using Drasario.Core.Game;
using UnityEngine;

namespace Drasario.Racing.Game
{
	public class DistanceBasedVehiclesVisibilityModuleSettings : IVehiclesVisibilityModuleSettings
	{
		//---------------------------------------------------------------------
		#region Inspector serialized members
		//---------------------------------------------------------------------

		[SerializeField]
		private float _hideDistance = 10.0f;

		/// <summary>
		/// The show distance is kept larger than the hide distance, which leaves a band where a
		/// racer keeps its current state. With 10 and 12, a racer ahead of the hero at 11 units
		/// stays hidden if it was hidden and stays shown if it was shown.
		/// </summary>
		[SerializeField]
		private float _showDistance = 12.0f;

		//---------------------------------------------------------------------
		#endregion
		#region Properties
		//---------------------------------------------------------------------

		public float HideDistance => _hideDistance;
		public float ShowDistance => _showDistance;

		#endregion

		//---------------------------------------------------------------------
		#region IVehiclesVisibilityModuleSettings methods implementation
		//---------------------------------------------------------------------

		public override IVehiclesVisibilityModule InstantiateModule(IGameMode gameMode)
		{
			// The cast to RaceMode yields null for any other game mode type.
			return new DistanceBasedVehiclesVisibilityModule(gameMode as RaceMode, this);
		}

		#endregion
	}
}
