/*
 * UI module for RaceSelectionMenusContainer; its prefab reference comes from
 * RaceSelectionMenusContainerModuleParameters and is passed with the preload flag to the base
 * module.
 */
using Drasario.Core.Game;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.GameModes.Common
{
	public sealed class RaceSelectionMenusContainerModule : IGameModeUIModule<RaceSelectionMenusContainer>
	{
		public RaceSelectionMenusContainerModule(IGameMode gameMode, RaceSelectionMenusContainerModuleParameters parameters, bool preload) : base(gameMode, parameters.RaceSelectionMenusContainerPrefabAsset, preload) { }
	}
}
