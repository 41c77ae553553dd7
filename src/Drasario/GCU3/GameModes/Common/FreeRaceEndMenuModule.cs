/*
 * UI module for FreeRaceEndMenu; it takes the prefab from
 * FreeRaceEndMenuModuleParameters.FreeRaceEndMenu and gives it to the base module.
 */
using Drasario.Core.Game;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.GameModes.Common
{
	public class FreeRaceEndMenuModule : IGameModeUIModule<FreeRaceEndMenu>
	{
		public FreeRaceEndMenuModule(IGameMode gameMode, FreeRaceEndMenuModuleParameters freeRaceEndMenuModuleParameters, bool preload) : base(gameMode, freeRaceEndMenuModuleParameters.FreeRaceEndMenu, preload) { }
	}
}
