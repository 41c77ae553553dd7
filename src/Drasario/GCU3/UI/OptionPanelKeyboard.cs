/*
 * Runs the keyboard options panel. Initialize fetches the options save module and, when the
 * current game mode has an options menus container module, refreshes that menu's help bar.
 * OnDisable refreshes the help bar again, releases the module, then saves the options and clears
 * the save module reference.
 */
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.Save;
using Drasario.GCU3.Game.Save;
using UnityEngine;
using Drasario.Core;
using Drasario.Core.Game;
namespace Drasario.GCU3.UI
{
    public sealed class OptionPanelKeyboard: IOptionPanel
    {
        private OptionsMenusContainerModule _optionsMenusContainerModule;
        
        protected override void Initialize()
        {
            _optionsSaveModule = TrueSingleton<GCU3SaveStrategy>.Instance.GetModule<GCU3OptionsSaveModule>();
            if (BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode.TryGetFirstModuleOfType(out _optionsMenusContainerModule))
            {
                _optionsMenusContainerModule.PrefabInstance.OptionsMenu.RefreshHelpBar();
            }
        }

        private void OnDisable()
        {
            // The help bar is refreshed only when Initialize found the container module. The save
            // below happens either way.
            if (_optionsMenusContainerModule != null)
            {
                _optionsMenusContainerModule.PrefabInstance.OptionsMenu.RefreshHelpBar();
                _optionsMenusContainerModule = null;
            }

            _optionsSaveModule.TrySave();
            _optionsSaveModule = null;
        }
    }
}
