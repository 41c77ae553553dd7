/*
 * Runs the title screen at game mode start. It finds the menus container and queues the press
 * start menu and the title menu as priority tasks. It tracks menu context changes to show, blur or
 * hide the animated background, and fills the account reminder on both menus from a Dorvolia token
 * check. Menus register fadeout request tokens, and the fader request is released when that list
 * empties.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.GCU3.Game.PriorityManagement;
using Drasario.GCU3.Network;
using Drasario.GCU3.UI;
using UnityEngine;
using IDrasarioLogger = Drasario.Common.IDrasarioLogger;

namespace Drasario.GCU3.GameModes.TitleScreen
{
    public sealed class TitleScreenModule : IGameModeModule
    {
        /// <summary>
        /// Static, so every instance shares it: only the first OnGameModeStart after the type loads
        /// queues the press start menu.
        /// </summary>
        private static bool _firstInitialization = true;

        /// <summary>
        /// Maps the exact runtime type of a menu context to its background state (display, blur,
        /// logo). Example: OptionsMenuContext maps to (true, true, false), which gives a shown,
        /// blurred background with no logo; RaceSelectionMenuContext hides the background. Unlisted
        /// types, subclasses of listed types included, leave the background untouched.
        /// </summary>
        private readonly Dictionary<Type, AnimatedBackggroundState> _animatedBackgroundStates;
        /// <summary>
        /// Each press start task creates a fresh source, the menu's MenuHidden event completes it,
        /// and the task awaits it.
        /// </summary>
        private TaskCompletionSource<bool> _pressStartMenuHiddenCompletionSource;
        private TitleScreenMenusContainer _titleScreenMenusContainer;
        /// <summary>
        /// Duplicate tokens are allowed, and List.Remove drops one occurrence per call, so a token
        /// added twice needs two removals.
        /// </summary>
        private List<object> _registeredFadoutMenu;

        public TitleScreenModule(IGameMode gameMode) : base(gameMode)
        {
            _animatedBackgroundStates = new Dictionary<Type, AnimatedBackggroundState> {
                { typeof(PressStartMenuContext), new AnimatedBackggroundState(true, false, true)},
                { typeof(TitleScreenMenuContext), new AnimatedBackggroundState(true, false, false)},
                { typeof(OptionsMenuContext), new AnimatedBackggroundState(true, true, false)},
                { typeof(PlayModeSelectionMenuContext), new AnimatedBackggroundState(true, true, false)},
                { typeof(DeviceAttributionMenuContext), new AnimatedBackggroundState(true, true, false)},
                { typeof(RaceModeSelectionMenuContext), new AnimatedBackggroundState(true, true, false)},
                { typeof(RaceSelectionMenuContext), new AnimatedBackggroundState(false, false, false)},
                { typeof(StoreContentItemClaimMenuContext), new AnimatedBackggroundState(true, true, false)},
                { typeof(CGUMenuContext), new AnimatedBackggroundState(true, true, false)},
                { typeof(GraphicsModeSelectionMenuContext), new AnimatedBackggroundState(true, true, false)},
            };

            _registeredFadoutMenu = new List<object>();
        }

        public override void Delete()
        {
            if (_titleScreenMenusContainer != null)
            {
                _titleScreenMenusContainer.PressStartMenu.MenuHidden -= OnPressStartMenuHidden;
                _titleScreenMenusContainer = null;
            }

            _pressStartMenuHiddenCompletionSource = null;
            _registeredFadoutMenu?.Clear();
            _registeredFadoutMenu = null;

            base.Delete();
        }

        public override void OnGameModeStart()
        {
            base.OnGameModeStart();

            // Missing priority settings abort the start with an exception before any subscription
            // or request is made.
            if (false == BaseSceneSingleton<IGameManager, SingletonNotAutoCreatable>.Instance.GameSettingsContainer.TryGetSettings(out GCU3PriorityManagerSettings priorityManagerSettings))
            {
                throw new Exception("Couldn't find priorityManagerSettings in the gameSettingsContainer.");
            }

            GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out TitleScreenMenusContainerModule titleScreenMenusContainerModule);
            _titleScreenMenusContainer = titleScreenMenusContainerModule.PrefabInstance;

            MenuContextManager.Instance.ContextChange += OnMenuContextChange;

            // The flag is cleared before the request is made, so a later start never queues
            // another press start task.
            if (TitleScreenModule._firstInitialization)
            {
                TitleScreenModule._firstInitialization = false;

                PriorityManager.Instance.RequestTaskExecution(
                    new PriorityRequest(
                        priorityManagerSettings.ShowTitleScreenStartGamePriorityParameters,
                        (CancellationToken token) => ShowPressStartMenuWhenAuthorized(token)
                    )
                );
            }

            // This request is made on every start and carries its own priority parameters from the
            // settings.
            PriorityManager.Instance.RequestTaskExecution(
                new PriorityRequest(
                    priorityManagerSettings.GoBackToTitleScreenPriorityParameters,
                    (CancellationToken token) => ShowTitleScreeMenuWhenAuthorized(token)
                )
            );

            DisplayMyDorvoliaReminder();
        }

        public override void OnGameModeStop()
        {
            base.OnGameModeStop();

            // This check keeps the code from reaching for Instance when no MenuContextManager
            // exists.
            if (MenuContextManager.HasInstance)
            {
                MenuContextManager.Instance.ContextChange -= OnMenuContextChange;
            }
        }

        public void RefreshMyDorvoliaReminder()
        {
            DisplayMyDorvoliaReminder();
        }

        internal void RegisterFadoutMenuRequest(object token)
        {
            _registeredFadoutMenu.Add(token);
        }

        /// <summary>
        /// Removing a token that was never registered changes nothing, but if the list is then
        /// empty the fader is still released.
        /// </summary>
        internal void UnregisterFadoutMenuRequest(object token)
        {
            _registeredFadoutMenu.Remove(token);

            // Release the fader once no menu requests the fadeout anymore
            if (_registeredFadoutMenu.Count == 0)
            {
                GCU3FadeManager.Instance.UnregisterFaderRequest(this, 0.3f);
            }
        }

        private void OnPressStartMenuHidden()
        {
            // TrySetResult returns false when the source is already complete, for example when the
            // menu hides a second time while the handler is still subscribed; that case is logged,
            // not thrown.
            if (false == _pressStartMenuHiddenCompletionSource.TrySetResult(true))
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, "Couldn't set MenuHidenCompletionSource to true", null);
            }
        }

        private async Task ShowPressStartMenuWhenAuthorized(CancellationToken token)
        {
            // The source is assigned before subscribing, so the handler always finds one. The
            // returned task stays incomplete until the press start menu hides.
            _pressStartMenuHiddenCompletionSource = new TaskCompletionSource<bool>();

            _titleScreenMenusContainer.PressStartMenu.MenuHidden += OnPressStartMenuHidden;
            _titleScreenMenusContainer.PressStartMenu.Show();

            await _pressStartMenuHiddenCompletionSource.Task;
        }

        private Task ShowTitleScreeMenuWhenAuthorized(CancellationToken token)
        {
            _titleScreenMenusContainer.TitleScreenMenu.Show();

            return Task.CompletedTask;
        }

        private void OnMenuContextChange(MenuContext newMenuContext)
        {
            if ((object)newMenuContext == null)
            {
                return;
            }

            TitleScreenAnimatedBackground titleScreenAnimatedBackground = _titleScreenMenusContainer?.AnimatedBackground;

            if (titleScreenAnimatedBackground != null &&
                _animatedBackgroundStates.TryGetValue(newMenuContext.GetType(), out AnimatedBackggroundState state))
            {
                // A hidden state returns at once, which skips the blur, logo and options steps
                // below.
                if (false == state.Diplay)
                {
                    titleScreenAnimatedBackground.Hide();
                    return;
                }
                else
                {
                    // Show is called only when the background is not already shown, while blur and
                    // logo are reapplied on every matching change.
                    if (false == titleScreenAnimatedBackground.IsShown)
                    {
                        titleScreenAnimatedBackground.Show();
                    }

                    titleScreenAnimatedBackground.ActivateBlurredBackground(state.Blur);
                    titleScreenAnimatedBackground.ShowLogo(state.Logo);
                }

                // For options the animated background supplies the blur (Blur is true), and the
                // menu's own UIBlurBackground object is switched off. The null-conditional skips a
                // menu that has none.
                if (newMenuContext is OptionsMenuContext optionsMenuContext)
                {
                    ((OptionsMenu)optionsMenuContext.Handler).UIBlurBackground?.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Because this is async void, OnGameModeStart and RefreshMyDorvoliaReminder return before
        /// the token check finishes, and its exceptions are not passed back to them.
        /// </summary>
        private async void DisplayMyDorvoliaReminder()
        {
            string token = DorvoliaService.Instance.JwtToken;

            // With no token, both reminders are disabled without calling the service.
            if (string.IsNullOrEmpty(token))
            {
                _titleScreenMenusContainer.PressStartMenu.DisableMyDorvoliaReminder();
                _titleScreenMenusContainer.TitleScreenMenu.DisableMyDorvoliaReminder();
                return;
            }

            ServiceResponse<ValidateTokenResponseDTO, TokenInfoRequest.TokenInfoError> response = await DorvoliaService.Instance.TokenInfo(token);

            // On a failed check the error code is logged, and both reminders keep whatever they
            // showed before.
            if (false == response.IsSuccess)
            {
                IDrasarioLogger.LogError<GCU3Tags.MyDorvolia>(GetType().Name, $"Failed to check token validity: {response.FunctionalErrorCode}", null);
                return;
            }

            // An active token shows the username on both menus; an inactive one disables both
            // reminders.
            if (response.Response.data.is_active)
            {
                _titleScreenMenusContainer.PressStartMenu.SetMyDorvoliaReminder(response.Response.data.username);
                _titleScreenMenusContainer.TitleScreenMenu.SetMyDorvoliaReminder(response.Response.data.username);
            }
            else
            {
                _titleScreenMenusContainer.PressStartMenu.DisableMyDorvoliaReminder();
                _titleScreenMenusContainer.TitleScreenMenu.DisableMyDorvoliaReminder();
            }
        }

        /// <summary>
        /// Per-context background flags for whether the background is displayed, blurred and shows
        /// the logo, in the constructor's parameter order.
        /// </summary>
        private struct AnimatedBackggroundState
        {
            public bool Diplay;
            public bool Blur;
            public bool Logo;

            public AnimatedBackggroundState(bool display, bool blur, bool logo)
            {
                this.Diplay = display;
                this.Blur = blur;
                this.Logo = logo;
            }
        }
    }
}
