/*
 * Loads the options menus container prefab and configures its two menus from flags copied at
 * construction. Once the prefab is loaded, the pause-at-show flag, the race, title-screen and
 * performance-shop buttons and the sound filter go to the pause menu when UsePauseMenuFirst is
 * set, and to the options menu otherwise. GetFirstLevelMenuAndContextType then reports that same
 * first menu together with its context type.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.GCU3.UI;
using System;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Drasario.GCU3.GameModes.Common
{
	public sealed class OptionsMenusContainerModule : IGameModeUIModule<OptionsMenusContainer>
	{
		#region Fields
		private bool _usePauseMenuFirst                 = false;
		private bool _pauseGameAtShow                   = false;
		private bool _showRaceButtons                   = false;
		private bool _showReturnToTitleScreenButton     = false;
		private bool _showReturnToPerformanceShopButton = false;
		#endregion Fields

		/// <summary>
		/// Flags are copied here, so later changes to the parameters object do not reach this
		/// module.
		/// </summary>
		public OptionsMenusContainerModule(IGameMode gameMode, OptionsMenuModuleParameters parameters, bool preload) : base(gameMode, parameters.OptionsMenuPrefabAsset, preload) 
		{
			_usePauseMenuFirst                 = parameters.UsePauseMenuFirst;
			_pauseGameAtShow                   = parameters.PauseGameAtShow;
			_showRaceButtons                   = parameters.ShowRaceButtons;
			_showReturnToTitleScreenButton     = parameters.ShowReturnToTitleScreenButton;
			_showReturnToPerformanceShopButton = parameters.ShowReturnToPerformanceShopButton;
		}

		protected override void OnPrefabLoaded(AsyncOperationHandle<UnityEngine.GameObject> loadingOperationHandle, bool autoInstantiate)
		{
			base.OnPrefabLoaded(loadingOperationHandle, autoInstantiate);

			OptionsMenusContainer optionsMenusContainer = PrefabInstance;
			if (optionsMenusContainer == null)
			{
				return;
			}

			OptionsMenu      optionsMenu      = optionsMenusContainer.OptionsMenu;
			OptionsPauseMenu optionsPauseMenu = optionsMenusContainer.OptionsPauseMenu;

			if (_pauseGameAtShow)
			{
				if (_usePauseMenuFirst)
				{
					optionsPauseMenu.EnablePauseGameAtShow();
				}
				else
				{
					optionsMenu.EnablePauseGameAtShow();
				}
			}

			// Example: with UsePauseMenuFirst true, PauseGameAtShow true and ShowRaceButtons
			// false, the game pauses when the pause menu shows, its race buttons are hidden, and
			// Start no longer closes the options menu.
			if (_usePauseMenuFirst)
			{
				optionsMenu.EnableAllowCloseMenuWithStart(false);
				optionsPauseMenu.EnableRaceButtons(_showRaceButtons);
				optionsPauseMenu.EnableReturnToTitleScreenButton(_showReturnToTitleScreenButton);
				optionsPauseMenu.EnableReturnToPerformanceShopButton(_showReturnToPerformanceShopButton);
				optionsPauseMenu.EnableUseSoundFilter();
			}
			else
			{
				optionsMenu.EnableAllowCloseMenuWithStart(true);
				optionsMenu.EnableRaceButtons(_showRaceButtons);
				optionsMenu.EnableReturnToTitleScreenButton(_showReturnToTitleScreenButton);
				optionsMenu.EnableReturnToPerformanceShopButton(_showReturnToPerformanceShopButton);
				optionsMenu.EnableUseSoundFilter();
			}
		}

		/// <summary>
		/// Reads PrefabInstance without a null check, so call it only after the prefab has loaded
		/// and been instantiated.
		/// </summary>
		public void GetFirstLevelMenuAndContextType(out Drasario.Core.UI.IMenu firstLevelMenu, out Type firstLevelMenuContextType)
		{
			OptionsMenusContainer optionsMenusContainer = PrefabInstance;

			if (_usePauseMenuFirst)
			{
				firstLevelMenu = optionsMenusContainer.OptionsPauseMenu;
				firstLevelMenuContextType = typeof(OptionsPauseMenuContext);
			}
			else
			{
				firstLevelMenu = optionsMenusContainer.OptionsMenu;
				firstLevelMenuContextType = typeof(OptionsMenuContext);
			}
		}
	}
}
