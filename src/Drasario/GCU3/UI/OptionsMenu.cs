/*
 * Runs the in-game options menu: game-mode code sets flags through the Enable methods, and Show
 * then uses them to pick which action buttons appear and, through OptionsMenuHelper, whether the
 * game pauses and the pause sound filter starts. Hide passes the same flags back so that work is
 * undone. The return-to-title and return-to-performance-shop buttons share one cached modal
 * confirm menu, and each subscribes a handler that removes itself on the first answer. The
 * MyDorvolia button checks the stored token before starting the login flow. OptionsMenuContext
 * maps the cancel and menu inputs to hiding the menu, and the two alternative inputs to applying
 * or reverting the video panel's pending settings.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.CoreUI;
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
using Drasario.GCU3.Audio;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.Game.TitleScreen;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.GameModes.TitleScreen;
using Drasario.GCU3.Network;
using UnityEngine.SceneManagement;
using UnityEngine.Scripting;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Audio.FMOD;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.Graphics.PostProcessing;
using Drasario.Racing.Game;
using Drasario.GCU3.MyDorvolia;

namespace Drasario.GCU3.UI
{
    /// <summary>
    /// The Enable flags take effect only at the next Show, which copies them onto the button
    /// objects; changing them while the menu is open changes nothing on screen.
    /// </summary>
    public sealed class OptionsMenu : IRefreshableEdgeBarsMenu<OptionsMenuContext>,IToggleableUI, IMultiplayerMenu
    {
        [Header("Video Option Tab")]
        [SerializeField] private StateFulButton _videoOptionTabButton = null;
        [SerializeField] private ButtonUIHandler _videoOptionTabButtonUIHandler = null;
        
        [Header("Buttons")]
        [SerializeField] private TabGroup _tabGroup = null;
        [SerializeField] private GameObject _retryButton = null;
        [SerializeField] private GameObject _giveUpButton = null;
        [SerializeField] private GameObject _returnToTitleScreenButton = null;
        [SerializeField] private GameObject _returnToPerformanceShopButton = null;
        [SerializeField] private GameObject _buttonsSeparator = null;
        [SerializeField] private UIBlurComponent _uiBlurBackground = null;
        
        [SerializeField] private GameObject _myDorvoliaButtonObject = null;

        [SerializeField] private MyDorvoliaSettings _myDorvoliaSettings = null;
        
        /// <summary>
        /// All flags start false, so a menu that is shown without any Enable call does not pause,
        /// has no sound filter and hides every optional button.
        /// </summary>
        private bool _allowCloseMenuWithStart = false;
        private bool _pauseGameAtShow= false;
        private bool _useSoundFilter= false;
        private bool _showRaceButtons = false;
        private bool _showReturnToTitleScreenButton = false;
        private bool _showReturnToPerformanceShopButton = false;
        
        /// <summary>
        /// Resolved on the first return press from the current game mode's ModalConfirmMenuModule
        /// and then cached, so both confirmation flows reuse the same instance.
        /// </summary>
        private ModalConfirmMenu _modalConfirmMenu;
        
        public bool AllowCloseMenuWithStart => _allowCloseMenuWithStart;
        public bool PauseGameAtShow => _pauseGameAtShow;
        public bool UseSoundFilter => _useSoundFilter;
        public UIBlurComponent UIBlurBackground => _uiBlurBackground;
        
        /// <summary>
        /// The menu reports itself as single-player, owned by player 0.
        /// </summary>
        public bool IsMultiplayer => false;
        
        public int ResponsiblePlayerId => 0;

        /// <summary>
        /// Retry and give up close the menu right after the race-mode call, so Hide resumes the
        /// game and removes the input preventers if this menu was the one that paused it.
        /// </summary>
        [Preserve]
        public void OnRetryButtonPressed()
        {
            (GameModeManager.Instance.CurrentGameMode as IGCU3RaceMode).Retry();
            Hide();
        }

        [Preserve]
        public void OnGiveUpButtonPressed()
        {
            (GameModeManager.Instance.CurrentGameMode as IGCU3RaceMode).GiveUp();
            Hide();
        }

        [Preserve]
        public void OnReturnToTitleScreenButtonPressed()
        {
            // The module lookup runs only while no instance is cached; later presses reuse the
            // stored menu.
            if (_modalConfirmMenu == null)
            {
                if (GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType<ModalConfirmMenuModule>(out var modalConfirmMenuModule))
                {
                    _modalConfirmMenu = ((IGameModePrefabSpawnerModule<ModalConfirmMenu>)modalConfirmMenuModule).PrefabInstance;
                }
            }
            
            // Each press subscribes one handler, and that handler removes itself on the answer, so
            // a press followed by a choice leaves no subscription behind.
            _modalConfirmMenu.Initialize();
            _modalConfirmMenu.ConfirmationChoosed += OnReturnToTitleScreenChoosed;
            _modalConfirmMenu.Show();
        }

        /// <summary>
        /// Unsubscribes before reading the answer, so a later confirmation on the shared modal for
        /// the other flow does not trigger this one; a refusal leaves the options menu as it is.
        /// </summary>
        private void OnReturnToTitleScreenChoosed(bool confirmed, object data)
        {
            _modalConfirmMenu.ConfirmationChoosed -= OnReturnToTitleScreenChoosed;
            
            if (!confirmed)
            {
                return;
            }
            
            TitleScreenStarterHelper.StartGameMode();
        }

        [Preserve]
        public void OnReturnToPerformanceShopButtonPressed()
        {
            if (_modalConfirmMenu == null)
            {
                if (GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType<ModalConfirmMenuModule>(out var modalConfirmMenuModule))
                {
                    _modalConfirmMenu = ((IGameModePrefabSpawnerModule<ModalConfirmMenu>)modalConfirmMenuModule).PrefabInstance;
                }
            }
            
            _modalConfirmMenu.Initialize();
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
            
            // The country id is filled in by EnableReturnToPerformanceShopButton; while it is
            // still Invalid, confirming does nothing.
            if (_performanceShopCountryUid != UniqueId.Invalid)
            {
                PerformanceShopStarterHelper.StartGameMode(_performanceShopCountryUid);
            }
        }
        
        /// <summary>
        /// Waits for the whole MyDorvolia flow to finish before refreshing the title-screen
        /// reminder and the button, so both reflect the login state the flow leaves behind.
        /// </summary>
        [Preserve]
        public async void OnMyDorvoliaButtonPressed()
        {
            await OpenMyDorvoliaFlow();
            RefreshMyDorvoliaReminder();
            HandleMyDorvoliaButtonVisibility();
        }

        /// <summary>
        /// Removes both confirmation handlers in case the menu is destroyed while a dialog is still
        /// open; removing a delegate that was never added has no effect in C#.
        /// </summary>
        protected override void OnDestroy()
        {
            if (_modalConfirmMenu != null)
            {
                _modalConfirmMenu.ConfirmationChoosed -= OnReturnToTitleScreenChoosed;
                _modalConfirmMenu.ConfirmationChoosed -= OnReturnToPerformanceShopChoosed;
                _modalConfirmMenu = null;
            }

            base.OnDestroy();
        }

        public void EnableAllowCloseMenuWithStart(in bool enable)
        {
            _allowCloseMenuWithStart = enable;
        }

        /// <summary>
        /// These two setters can only turn their flag on; nothing in this class turns it off again.
        /// </summary>
        public void EnablePauseGameAtShow()
        {
            _pauseGameAtShow = true;
        }

        public void EnableUseSoundFilter()
        {
            _useSoundFilter = true;
        }

        public void EnableRaceButtons(in bool enable)
        {
            _showRaceButtons = enable;
        }

        public void EnableReturnToTitleScreenButton(in bool enable)
        {
            _showReturnToTitleScreenButton = enable;
        }

        /// <summary>
        /// The flag is reset first, so a disable request or a failed lookup hides the button. The
        /// race-mode lookup runs only when the car-dealer lookup fails, because &amp;&amp;
        /// short-circuits, and each lookup writes _performanceShopCountryUid through its out
        /// parameter.
        /// </summary>
        public void EnableReturnToPerformanceShopButton(in bool enable)
        {
            _showReturnToPerformanceShopButton = false;
            
            if (!enable)
            {
                return;
            }

            if (!GCU3StoryProgressionHelper.TryGetPerformanceShopCountryIdFromCarDealerGameMode(out _performanceShopCountryUid) && !GCU3StoryProgressionHelper.TryGetPerformanceShopCountryIdFromRaceGameMode(out _performanceShopCountryUid))
            {
                return;
            }
            
            _showReturnToPerformanceShopButton = true;
        }

        public override void Show()
        {
            // Pause and sound filter are applied before the buttons are set up and before
            // base.Show runs.
            OptionsMenuHelper.EnableOptionMenuPauseMode(this, _pauseGameAtShow, _useSoundFilter);
            
            _retryButton.SetActive(_showRaceButtons);
            _giveUpButton.SetActive(_showRaceButtons);
            _returnToTitleScreenButton.SetActive(_showReturnToTitleScreenButton);
            _returnToPerformanceShopButton.SetActive(_showReturnToPerformanceShopButton);
            // The separator appears when the race buttons or the return-to-title button are shown;
            // the return-to-shop button on its own does not turn it on.
            _buttonsSeparator.SetActive(_showRaceButtons || _showReturnToTitleScreenButton);
            
            HandleMyDorvoliaButtonVisibility();
            
            base.Show();
        }

        public override void Hide()
        {
            // Receives the same flag values Show used, so the helper undoes exactly the pause and
            // snapshot that Show started.
            OptionsMenuHelper.DisableOptionMenuPauseMode(this, _pauseGameAtShow, _useSoundFilter);
            
            base.Hide();
        }

        private async void HandleMyDorvoliaButtonVisibility()
        {
        }

        /// <summary>
        /// Returns true only when a non-empty JWT is stored and the token-info call succeeds with
        /// is_active set. An empty token returns false without any request, and a failed request
        /// logs its functional error code and returns false.
        /// </summary>
        private async Task<bool> IsConnectedToMyDorvolia()
        {
            var dorvoliaUniqueId = DorvoliaService.Instance.JwtToken;

            if (string.IsNullOrEmpty(dorvoliaUniqueId))
            {
                return false;
            }

            var validateTokenResponse = await DorvoliaService.Instance.TokenInfo(dorvoliaUniqueId);

            if (!validateTokenResponse.IsSuccess)
            {
                IDrasarioLogger.LogError<GCU3Tags.MyDorvolia>(GetType().Name, $"Failed to check token validity: {validateTokenResponse.FunctionalErrorCode}");
                
                return false;
            }

            return validateTokenResponse.Response.data.is_active;
        }

        private async Task OpenMyDorvoliaFlow()
        {
            // A new flow handler is created for each press from the serialized settings and
            // disposed once ProcessMyDorvolia has finished.
            var myDorvoliaFlowHandler = new MyDorvoliaFlowHandler(_myDorvoliaSettings);

            // An active token starts the flow in the LoggedIn state; otherwise it starts at the
            // Email step.
            var currentState = await IsConnectedToMyDorvolia() ? MyDorvoliaStates.LoggedIn : MyDorvoliaStates.Email;

            await myDorvoliaFlowHandler.ProcessMyDorvolia(currentState);

            myDorvoliaFlowHandler.Dispose();
        }

        /// <summary>
        /// The reminder belongs to the current game mode's TitleScreenModule; when that mode has
        /// none, an error is logged and nothing is refreshed.
        /// </summary>
        private void RefreshMyDorvoliaReminder()
        {
            var gameMode = GameModeManager.Instance.CurrentGameMode;
            
            if (!gameMode.TryGetFirstModuleOfType<TitleScreenModule>(out var titleScreenModule))
            {
                IDrasarioLogger.LogError<GCU3Tags.MyDorvolia>(GetType().Name, "There are no TitleScreenModule.");

                return;
            }
            
            titleScreenModule.RefreshMyDorvoliaReminder();
        }
        public void RefreshHelpBar()
        {
            RequestHelpBarRefresh();
        }

        /// <summary>
        /// Appends the help-bar ids of the first IOptionPanel found under this object to the base
        /// ids. For example, base [A, B] and panel [C] give a new list [A, B, C]. With no panel, or
        /// a panel with no ids, the base list is returned unchanged. The copy leaves the base list
        /// unmodified.
        /// </summary>
        public override IReadOnlyList<UniqueId> GetHelpBarElementUniqueIds()
        {
            var optionPanelsInChildren = GetComponentInChildren<IOptionPanel>();

            if (optionPanelsInChildren == null)
            {
                return base.GetHelpBarElementUniqueIds();
            }

            var panelHelpBarElements = optionPanelsInChildren.PanelHelpBarElements;

            if (panelHelpBarElements.Count == 0)
            {
                return base.GetHelpBarElementUniqueIds();
            }

            var list = new List<UniqueId>(base.GetHelpBarElementUniqueIds());

            list.AddRange(panelHelpBarElements);
            
            return list;
        }
        /// <summary>
        /// Apply and revert act only on an OptionPanelVideo found among the children; when there is
        /// none, both do nothing.
        /// </summary>
        public void ApplyActivePanelSettings()
        {
            var videoOptionPanel = GetComponentInChildren<OptionPanelVideo>();

            if (videoOptionPanel != null)
            {
                videoOptionPanel.ApplyPendingSettings();
            }
        }

        public void RevertActivePanelSettingsToDefault()
        {
            var videoOptionPanel = GetComponentInChildren<OptionPanelVideo>();

            if (videoOptionPanel != null)
            {
                videoOptionPanel.RevertPendingSettingsToDefault();
            }
        }

        /// <summary>
        /// Stays Invalid until EnableReturnToPerformanceShopButton finds a country id.
        /// </summary>
        private UniqueId _performanceShopCountryUid = UniqueId.Invalid;
    }

    public sealed class OptionsMenuContext : MultiplayerMenuContext
    {
        public OptionsMenuContext(OptionsMenu handler, MenuContext ownerContext = null)
            : base(handler, ownerContext)
        {
            // Turns on the four inputs this context handles: back, menu and the two alternative
            // menu actions.
            IsUsingMenu = true;
            IsUsingBack = true;
            IsUsingAlternativeMenu = true;
            IsUsingAlternativeMenu2 = true;
        }

        /// <summary>
        /// Back and menu both go through TryHideMenu, so either input closes the menu.
        /// </summary>
        protected override void _OnCancel(BaseEventData eventData)
        {
            TryHideMenu(eventData);
        }

        protected override void _OnMenu(BaseEventData eventData)
        {
            TryHideMenu(eventData);
        }

        protected override void _OnAlternativeMenu(BaseEventData eventData)
        {
            // The base handling runs first, and then the video panel's pending settings are
            // applied; the cast guards against a handler that is not an OptionsMenu.
            base._OnAlternativeMenu(eventData);

            var optionsMenu = Handler as OptionsMenu;

            if (optionsMenu != null)
            {
                optionsMenu.ApplyActivePanelSettings();
            }
        }

        protected override void _OnAlternativeMenu2(BaseEventData eventData)
        {
            // Same order as the apply input, but reverts the video panel's pending settings to
            // their defaults.
            base._OnAlternativeMenu2(eventData);

            var optionsMenu = Handler as OptionsMenu;

            if (optionsMenu != null)
            {
                optionsMenu.RevertActivePanelSettingsToDefault();
            }
        }

        /// <summary>
        /// Hides only when the menu is enabled and the event is null or not yet marked used by
        /// another handler. The base cancel runs before Hide. The result tells whether the menu was
        /// hidden, and both callers ignore it.
        /// </summary>
        private bool TryHideMenu(BaseEventData eventData)
        {
            var menu = Handler as IMenu;

            if (menu.Enabled)
            {
                if (eventData == null || !eventData.used)
                {
                    base._OnCancel(eventData);
                    menu.Hide();

                    return true;
                }
            }

            return false;
        }
    }
}
