/*
 * Shows the CGU menu once on the title screen. On game mode start it stops if the platform is
 * excluded or the save data records the CGU as already displayed. Otherwise it asks
 * TitleScreenModule to fade out its menus and queues a priority request. When the priority manager
 * runs that request, ShowMenuWhenAuthorized opens the menu and awaits a completion source, which
 * OnMenuHidden completes when the menu is destroyed; then the fade request is released.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.CoreUI;
using Drasario.GCU3.Game.PriorityManagement;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.GameModes.TitleScreen;
using Drasario.GCU3.Save;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.Game.TitleScreen
{
    public sealed class CGUModule : IGameModeModule
    {
        public CGUModule(IGameMode gameMode, CGUModuleParameters cguModuleParameters) : base(gameMode)
        {
            _cguModuleParameters = cguModuleParameters;
        }

        /// <summary>
        /// Detaches from the menu loader before dropping references, so a later MenuDestroyed no
        /// longer reaches this module.
        /// </summary>
        public override void Delete()
        {
            if (_cguMenuLoader != null)
            {
                _cguMenuLoader.MenuDestroyed -= OnMenuHidden;
                _cguMenuLoader = null;
            }

            _menuHiddenCompletionSource = null;

            _cguModuleParameters = null;
            _titleScreenModule = null;

            base.Delete();
        }

        public override void OnGameModeStart()
        {
            base.OnGameModeStart();

            if (!ShouldDisplayCGUs())
            {
                return;
            }
            
            GCU3DisplayedElementsSaveModule displayedElementsSaveModule = GCU3SaveStrategy.Instance.GetModule<GCU3DisplayedElementsSaveModule>();
            if (displayedElementsSaveModule.DisplayedElementsSaveData.CGUDisplayed)
            {
                return;
            }
            // TRC : On a déjà affiché le cgu une fois, heureusement c'est sauvegardé !
            //       nous n'allons pas l'afficher deux fois.

            if (!IGameManager.Instance.GameSettingsContainer.TryGetSettings(out GCU3PriorityManagerSettings priorityManagerSettings))
            {
                // Missing priority settings throw out of OnGameModeStart instead of logging, and
                // this check comes after the display checks have passed.
                throw new Exception("Couldn't find priorityManagerSettings in the gameSettingsContainer.");
            }
            
            
            // HIDE MENUS BEFORE IT SHOWS CGU
            if(!GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out _titleScreenModule))
            {
                IDrasarioLogger.LogError<GCU3Tags.MyDorvolia>(GetType().Name, $"There are no {nameof(TitleScreenModule)}.");
                return;
            }
            
            // Registered before the priority request, so the title menus fade out while the CGU
            // waits its turn; it is released in ShowMenuWhenAuthorized once the menu closes.
            _titleScreenModule.RegisterFadoutMenuRequest(this);
            
            // PRIORITY REQUEST SHOW CGU
            PriorityManager.Instance.RequestTaskExecution(new PriorityRequest(priorityManagerSettings.ShowCGUPriorityParameters,
                                                                              (token) => ShowMenuWhenAuthorized(token)));
        }

        private bool ShouldDisplayCGUs()
        {
            // An empty exclusion list shows the CGU on every platform.
            if (_cguModuleParameters.ExcludedPlatforms.Contains(UnityEngine.Application.platform))
            {
                return false;
            }
            return true;
        }
        
        private void OnMenuHidden()
        {
            // TrySetResult fails when the source has already completed, for example when the menu
            // is destroyed again; this is logged instead of thrown.
            if (!_menuHiddenCompletionSource.TrySetResult(true))
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, "Couldn't set MenuHidenCompletionSource to true");
            }
        }

        private async Task ShowMenuWhenAuthorized(CancellationToken token)
        {
            // Created before subscribing and showing the menu, so OnMenuHidden finds a source to
            // complete.
            _menuHiddenCompletionSource = new TaskCompletionSource<bool>();

            _cguMenuLoader = CommonMenusManager.Instance.CguMenuLoader;

            _cguMenuLoader.MenuDestroyed += OnMenuHidden;
            _cguMenuLoader.RequestShow();

            await _menuHiddenCompletionSource.Task;
            
            _titleScreenModule.UnregisterFadoutMenuRequest(this);
        }

        private CGUModuleParameters _cguModuleParameters;
        private MenuLoader<CGUMenu> _cguMenuLoader;
        private TaskCompletionSource<bool> _menuHiddenCompletionSource;
        private TitleScreenModule _titleScreenModule;
    }
}
