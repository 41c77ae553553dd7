/*
 * Opens the career race selection menu when the building is selected, and ends the selection once
 * that menu hides. The menu comes from the current game mode's CareerRaceSelectionDataModule. The
 * MenuHidden handler is detached on hide or on destroy, so it is not left subscribed.
 */
using Drasario.GCU3.GameModes.Modules.RaceSelectionData;
using Drasario.GCU3.UI;
using Drasario.Core.Audio;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.Common;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.Game.PerformanceShop {
	public class BuildingRaceSelection : IBuilding {
		private RaceSelectionMenu _raceSelectionMenu;

		private void OnRaceSelectionMenuHidden() {
			// Unsubscribes before ending the selection, so a later hide of the same menu does not
			// end it again.
			_raceSelectionMenu.MenuHidden -= OnRaceSelectionMenuHidden;
			_raceSelectionMenu = null;

			EndSelection();
		}

		#region IBuilding API

		public override bool CanBeDisassembled() {
			return false;
		}

		protected override void OnBuildingSelectionStarted() {
			CareerRaceSelectionDataModule raceSelectionDataModule;
			GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out raceSelectionDataModule);
			_raceSelectionMenu = raceSelectionDataModule.RaceSelectionMenu;
			_raceSelectionMenu.MenuHidden += OnRaceSelectionMenuHidden;
			raceSelectionDataModule.ShowRaceSelectionMenu();
		}

		public override void OnDestroy() {
			if (_raceSelectionMenu != null) {
				_raceSelectionMenu.MenuHidden -= OnRaceSelectionMenuHidden;
				_raceSelectionMenu = null;
			}

			base.OnDestroy();
		}
	}
	#endregion
}
