/*
 * UI module for PerformanceShopVehicleSelectionMenu; it passes the prefab named by
 * PerformanceShopVehicleSelectionMenuModuleParameters and the preload flag to the base module.
 */
using Drasario.Core.Game;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.GameModes.Common
{
	public sealed class PerformanceShopVehicleSelectionMenuModule : IGameModeUIModule<PerformanceShopVehicleSelectionMenu>
	{
		public PerformanceShopVehicleSelectionMenuModule(IGameMode gameMode, PerformanceShopVehicleSelectionMenuModuleParameters parameters, bool preload) : base(gameMode, parameters.VehicleSelectionMenuPrefabAsset, preload) { }
	}
}
