/*
 * UI module showing EngineersAssignementMenu; it reads the prefab asset from
 * EngineersManagementModuleParameters and hands it, with the preload flag, to the base module.
 */
using Drasario.Core.Game;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.GameModes.Common
{
	public class EngineersAssignementMenuModule : IGameModeUIModule<EngineersAssignementMenu>
	{
		public EngineersAssignementMenuModule(IGameMode gameMode, EngineersManagementModuleParameters parameters, bool preload) : base(gameMode, parameters.EngineersAssignementMenuPrefabAsset, preload) { }
	}
}
