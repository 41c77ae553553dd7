/*
 * Pause menu that opens the options menu and offers retry, give up, return to title screen and
 * return to performance shop. Callers first set flags through the Enable methods. Show then enters
 * pause mode with those flags and activates only the buttons they allow, and Hide leaves pause
 * mode with the same flags. The four action buttons share one confirmation modal taken lazily from
 * the current game mode. Each press initializes the modal, subscribes its own handler and shows
 * it, and each handler unsubscribes itself before acting, so only a confirmed choice runs.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.GCU3.Game;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.UI;
using Drasario.CoreUI;

using FMODUnity;

using UnityEngine;
using UnityEngine.Scripting;

using static Drasario.GCU3.Game.PerformanceShop.PerformanceShopStarterHelper;
using static Drasario.GCU3.Game.TitleScreen.TitleScreenStarterHelper;
using static Drasario.GCU3.UI.OptionsMenuHelper;

using Object = UnityEngine.Object;
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;

namespace Drasario.GCU3.UI
{
    public sealed class OptionsPauseMenu : IEdgeBarsMenu<OptionsPauseMenuContext>, IToggleableUI, IMultiplayerMenu
    {
        [SerializeField]
        private GameObject _retryButton = default;
        [SerializeField]
        private GameObject _giveUpButton = default;
        [SerializeField]
        private GameObject _returnToTitleScreenButton = default;
        [SerializeField]
        private GameObject _returnToPerformanceShopButton = default;

        /// <summary>
        /// Read by both Show and Hide, so changing it while the menu is shown makes Hide undo a
        /// different pause setup than the one Show applied.
        /// </summary>
        bool _pauseGameAtShow = false;
        bool _useSoundFilter = false;
        bool _showRaceButtons = false;
        bool _showReturnToTitleScreenButton = false;
        bool _showReturnToPerformanceShopButton = false;
        ModalConfirmMenu _modalConfirmMenu = null;
        /// <summary>
        /// Stays Invalid until a performance shop lookup succeeds; while it is Invalid, a confirmed
        /// return does nothing.
        /// </summary>
        UniqueId _performanceShopCountryUid = UniqueId.Invalid;

        public bool PauseGameAtShow => _pauseGameAtShow;

        /// <summary>
        /// Always single-player, with player 0 as the responsible player.
        /// </summary>
        public bool IsMultiplayer => false;
        public int ResponsiblePlayerId => 0;

        #region Boutons Options

        [PreserveAttribute]
        public void OnSettingsButtonPressed()
        {
            // Looks up the options menus container module of the running game mode and shows its
            // options menu.
            BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode.TryGetFirstModuleOfType<OptionsMenusContainerModule>(out OptionsMenusContainerModule optionsMenusContainerModule);
            optionsMenusContainerModule.PrefabInstance.OptionsMenu.Show();
        }

        [PreserveAttribute]
        public void OnRetryButtonPressed()
        {
            // Récupération de la menu modal de confirmation
            if (_modalConfirmMenu == null && BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode.TryGetFirstModuleOfType<ModalConfirmMenuModule>(out ModalConfirmMenuModule modalConfirmMenuModule))
            {
                _modalConfirmMenu = modalConfirmMenuModule.PrefabInstance;
            }

            // Passes no payload; the confirmation handlers ignore their data argument.
            _modalConfirmMenu.Initialize(null);
            // Removed again by OnRetryConfirmationChoosed on either answer, so a later use of the
            // shared modal by another button does not trigger a retry.
            _modalConfirmMenu.ConfirmationChoosed += OnRetryConfirmationChoosed;
            _modalConfirmMenu.Show();
        }

        private void OnRetryConfirmationChoosed(bool confirmed, object data)
        {
            // Unsubscribing before checking the answer keeps a cancel from leaving the handler
            // attached.
            _modalConfirmMenu.ConfirmationChoosed -= OnRetryConfirmationChoosed;

            if (!confirmed)
            {
                return;
            }

            (BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode as IGCU3RaceMode).Retry();

            // Hides after the retry call so pause mode is released with the same flags used when
            // showing.
            Hide();

        }

        [PreserveAttribute]
        public void OnGiveUpButtonPressed()
        {
            if (_modalConfirmMenu == null && BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode.TryGetFirstModuleOfType<ModalConfirmMenuModule>(out ModalConfirmMenuModule modalConfirmMenuModule))
            {
                _modalConfirmMenu = modalConfirmMenuModule.PrefabInstance;
            }

            _modalConfirmMenu.Initialize(null);
            _modalConfirmMenu.ConfirmationChoosed += OnGiveUpConfirmationChoosed;
            _modalConfirmMenu.Show();
        }

        private void OnGiveUpConfirmationChoosed(bool confirmed, object data)
        {
            _modalConfirmMenu.ConfirmationChoosed -= OnGiveUpConfirmationChoosed;

            if (!confirmed)
            {
                return;
            }

            (BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode as IGCU3RaceMode).GiveUp();

            // Leaves pause mode after giving up, mirroring the retry path.
            Hide();

        }

        [PreserveAttribute]
        public void OnReturnToTitleScreenButtonPressed()
        {
            if (_modalConfirmMenu == null && BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode.TryGetFirstModuleOfType<ModalConfirmMenuModule>(out ModalConfirmMenuModule modalConfirmMenuModule))
            {
                _modalConfirmMenu = modalConfirmMenuModule.PrefabInstance;
            }

            _modalConfirmMenu.Initialize(null);
            _modalConfirmMenu.ConfirmationChoosed += OnReturnToTitleScreenChoosed;
            _modalConfirmMenu.Show();
        }

        private void OnReturnToTitleScreenChoosed(bool confirmed, object data)
        {
            _modalConfirmMenu.ConfirmationChoosed -= OnReturnToTitleScreenChoosed;

            if (!confirmed)
            {
                return;
            }

            // Retour à l'écran titre
            StartGameMode();

        }

        [PreserveAttribute]
        public void OnReturnToPerformanceShopButtonPressed()
        {
            if (_modalConfirmMenu == null && BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode.TryGetFirstModuleOfType<ModalConfirmMenuModule>(out ModalConfirmMenuModule modalConfirmMenuModule))
            {
                _modalConfirmMenu = modalConfirmMenuModule.PrefabInstance;
            }

            _modalConfirmMenu.Initialize(null);
            _modalConfirmMenu.ConfirmationChoosed += OnReturnToPerformanceShopChoosed;
            _modalConfirmMenu.Show();
        }

        private void OnReturnToPerformanceShopChoosed(bool confirmed, object data)
        {
            _modalConfirmMenu.ConfirmationChoosed -= OnReturnToPerformanceShopChoosed;

            if (!confirmed)
            {
                return;
            }

            // Retour au performance shop
            if (_performanceShopCountryUid != UniqueId.Invalid)
            {
                // Only reached when EnableReturnToPerformanceShopButton found a country; otherwise
                // a confirmed choice has no effect here.
                StartGameMode(_performanceShopCountryUid);
            }
        }

        #endregion

        protected override void OnDestroy() {
            if (_modalConfirmMenu != null) {
                // Detaches the retry and give-up handlers so a modal still holding them does not
                // call into a destroyed menu.
                _modalConfirmMenu.ConfirmationChoosed -= OnGiveUpConfirmationChoosed;
                _modalConfirmMenu.ConfirmationChoosed -= OnRetryConfirmationChoosed;

                _modalConfirmMenu = null;
            }

            base.OnDestroy();
        }

        #region Inits

        /// <summary>
        /// These setters only store flags; the flags take effect at the next Show.
        /// </summary>
        public void EnablePauseGameAtShow() => _pauseGameAtShow = true;

        public void EnableUseSoundFilter() => _useSoundFilter = true;

        public void EnableRaceButtons(bool enable)
        {
            _showRaceButtons = enable;
        }

        public void EnableReturnToPerformanceShopButton(in bool enable)
        {
            // Reset first, so the button stays hidden when it is disabled or when no country is
            // found.
            _showReturnToPerformanceShopButton = false;

            if (!enable)
            {
                return;
            }

            // The race game mode lookup runs only when the car dealer lookup fails; either one
            // fills _performanceShopCountryUid.
            if (!GCU3StoryProgressionHelper.TryGetPerformanceShopCountryIdFromCarDealerGameMode(out _performanceShopCountryUid) && !GCU3StoryProgressionHelper.TryGetPerformanceShopCountryIdFromRaceGameMode(out _performanceShopCountryUid))
            {
                return;
            }

            _showReturnToPerformanceShopButton = true;
        }

        public void EnableReturnToTitleScreenButton(bool enable)
        {
            _showReturnToTitleScreenButton = enable;
        }

        public override void Show()
        {
            // Pause mode is entered before the buttons are set and before base Show, using the
            // flags chosen by the Enable calls.
            EnableOptionMenuPauseMode(this, _pauseGameAtShow, _useSoundFilter);

            // Retry and give up are shown or hidden together.
            _retryButton.SetActive(_showRaceButtons);
            _giveUpButton.SetActive(_showRaceButtons);
            _returnToTitleScreenButton.SetActive(_showReturnToTitleScreenButton);
            _returnToPerformanceShopButton.SetActive(_showReturnToPerformanceShopButton);

            base.Show();
        }

        public override void Hide()
        {
            // Uses the same flags as Show, so pause and sound filter are undone symmetrically.
            DisableOptionMenuPauseMode(this, _pauseGameAtShow, _useSoundFilter);

            base.Hide();

        }

        #endregion

    }
}
