/*
 * UI module for ModalConfirmMenu; it passes the prefab reference from
 * ModalConfirmMenuModuleParameters and the preload flag to the base module.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.GameModes.Common
{
	public sealed class ModalConfirmMenuModule : IGameModeUIModule<ModalConfirmMenu>
	{
		public ModalConfirmMenuModule(IGameMode gameMode, ModalConfirmMenuModuleParameters parameters, bool preload) : base(gameMode, parameters.ModalConfirmMenuModulePrefabAsset, preload) { }
	}
}
