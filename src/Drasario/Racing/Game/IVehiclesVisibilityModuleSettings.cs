using Drasario.Core.Game;
using UnityEngine;

namespace Drasario.Racing.Game
{
	/// <summary>
	/// Base data class that allows to instantiate a IVehiclesVisibilityModule.
	/// </summary>
	public abstract class IVehiclesVisibilityModuleSettings : ScriptableObject
	{
		/// <summary>
		/// Each settings asset makes its own visibility module type for the given game mode.
		/// </summary>
		public abstract IVehiclesVisibilityModule InstantiateModule(IGameMode gameMode);
	}
}
