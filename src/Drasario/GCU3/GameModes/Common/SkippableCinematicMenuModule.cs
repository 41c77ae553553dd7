/*
 * UI module for SkippableCinematicMenu; it passes the prefab reference from
 * SkippableCinematicMenuModuleParameters and the preload flag to the base module.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.GameModes.Common
{
	public sealed class SkippableCinematicMenuModule : IGameModeUIModule<SkippableCinematicMenu>
	{
		public SkippableCinematicMenuModule(IGameMode gameMode, SkippableCinematicMenuModuleParameters parameters, bool preload) : base(gameMode, parameters.SkippableCinematicMenuModulePrefabAsset, preload) { }
	}
}
