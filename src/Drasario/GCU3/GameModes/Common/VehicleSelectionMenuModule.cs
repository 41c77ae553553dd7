/*
 * UI module for VehicleSelectionMenu; it passes the prefab referenced by
 * VehicleSelectionMenuModuleParameters to the base module.
 */
using Drasario.Core.Game;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.GameModes.Common
{
	public sealed class VehicleSelectionMenuModule : IGameModeUIModule<VehicleSelectionMenu>
	{
		public VehicleSelectionMenuModule(IGameMode gameMode, VehicleSelectionMenuModuleParameters parameters, bool preload) : base(gameMode, parameters.VehicleSelectionMenuPrefabAsset, preload) { }
	}
}
