/*
 * Drives the top bar from the menu on screen: context changes, language changes and per-menu
 * refresh requests all end in RefreshElementStates. That method reads the last menu context,
 * treats its handler as ITopBarContent, and switches the title, decoration, secondary title, info
 * and wallet parts to match. Only one menu's refresh event is subscribed at a time;
 * OnContextChange moves that subscription, and OnDestroy removes it together with the manager
 * events. A snapshot of the last applied content lets a change of title layout be detected.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using Drasario.Core;
using Drasario.Core.UI;
using Drasario.CoreUI;
using Drasario.Core.Game;
using Drasario.Common;
using Drasario.Core.Localization;
using TMPro;

namespace Drasario.GCU3.UI
{
    public sealed class TopBarPanel : IEdgeBarsPanel
    {
        [SerializeField] LocalizedTextMeshPro _titleLocalizedText = default;
        [SerializeField] LocalizedTextMeshPro _titleDecorationLocalizedText = default;
        [SerializeField] LocalizedTextMeshPro _titleOutlineLocalizedText = default;
        [SerializeField] LocalizedTextMeshPro _secondaryTitleLocalizedText = default;
        [SerializeField] LocalizedTextMeshPro _infoLocalizedText = default;
        [SerializeField] TopBarElementHandler _titleHandler = new TopBarElementHandler();
        [SerializeField] TopBarElementHandler _titleDecorationHandler = new TopBarElementHandler();
        [SerializeField] TopBarElementHandler _walleHandler = new TopBarElementHandler();
        [SerializeField] TopBarElementHandler _walletMainCurrencyHandler = new TopBarElementHandler();
        [SerializeField] TopBarElementHandler _walletResourcesHandler = new TopBarElementHandler();
        [SerializeField] UnityEvent _onElementsChanged = new UnityEvent();

        private ITopBarRefresh _currentTopBarRefreshMenu = null;
        /// <summary>
        /// Snapshot of the content last applied, compared with the next content to decide whether
        /// the title parts must be reset first; null while the bar is empty.
        /// </summary>
        private RuntimeTopBarContent _lastRuntimeTopBarContent = null;

        private void OnContextChange(MenuContext changedMenuContext)
        {
            // Waiter contexts leave both the bar and the refresh subscription untouched.
            if (changedMenuContext is WaiterMenuContext)
            {
                return;
            }

            if (_currentTopBarRefreshMenu != null)
            {
                // Detaching first means a menu left behind no longer triggers refreshes, and
                // re-entering the same menu does not subscribe twice.
                _currentTopBarRefreshMenu.TopBarRefreshRequested -= OnTopBarRefreshRequested;
            }

            // A null context, or a handler that does not implement ITopBarRefresh, leaves no menu
            // subscribed.
            _currentTopBarRefreshMenu = changedMenuContext?.Handler as ITopBarRefresh;
            if (_currentTopBarRefreshMenu != null)
            {
                _currentTopBarRefreshMenu.TopBarRefreshRequested += OnTopBarRefreshRequested;
            }

            RefreshElementStates();
        }

        private void OnNonBackableListChanged()
        {
            RefreshElementStates();
        }

        private void OnLanguageChanged(string languageCode)
        {
            RefreshElementStates();
        }

        private void OnGameModeLoadingStarted(GameModeInfo gameModeInfo)
        {
        }

        private void OnTopBarRefreshRequested(IMenu menu)
        {
            RefreshElementStates();
        }

        private void Awake()
        {
            MenuContextManager.Instance.ContextChange += OnContextChange;
            MenuContextManager.Instance.NonBackableListChanged += OnNonBackableListChanged;
            LanguageManager.Instance.LanguageChangedEvent += OnLanguageChanged;
            GameModeManager.Instance.GameModeLoadingStarted += OnGameModeLoadingStarted;

            // Starts with the title and wallet hidden until a context provides content.
            RefreshElementStates(null);
        }

        protected override sealed void OnDestroy()
        {
            // Clean runs first so the menu refresh handler is removed even when the managers no
            // longer exist; each manager is only reached when its HasInstance is true.
            Clean();

            if (MenuContextManager.HasInstance)
            {
                MenuContextManager.Instance.ContextChange -= OnContextChange;
                MenuContextManager.Instance.NonBackableListChanged -= OnNonBackableListChanged;
            }

            if (LanguageManager.HasInstance)
            {
                LanguageManager.Instance.LanguageChangedEvent -= OnLanguageChanged;
            }

            if (GameModeManager.HasInstance)
            {
                GameModeManager.Instance.GameModeLoadingStarted -= OnGameModeLoadingStarted;
            }

            base.OnDestroy();
        }

        private void RefreshElementStates()
        {
            if (!MenuContextManager.HasInstance)
            {
                return;
            }
            // A missing context empties the bar; game-driven or modal contexts are skipped, so the
            // bar keeps what the previous menu set.
            MenuContext lastContext = MenuContextManager.Instance.GetLastContext(null);
            if (lastContext == null)
            {
                RefreshElementStates(null);
            }
            else if (!(lastContext.IsGameDriven || lastContext._IsModal))
            {
                // A handler that is not ITopBarContent becomes null here, which empties the bar
                // just like a missing context.
                ITopBarContent topBarContent = lastContext.Handler as ITopBarContent;
                RefreshElementStates(topBarContent);
                // Listeners are notified only on this branch; emptying the bar for a missing
                // context does not raise _onElementsChanged.
                _onElementsChanged?.Invoke();
            }
        }

        private void Clean()
        {
            if (_currentTopBarRefreshMenu != null)
            {
                _currentTopBarRefreshMenu.TopBarRefreshRequested -= OnTopBarRefreshRequested;
                _currentTopBarRefreshMenu = null;
            }
            _lastRuntimeTopBarContent = null;
        }

        private void RefreshElementStates(ITopBarContent topBarContent)
        {
            // Empty content switches off only the title and wallet containers and reports the bar
            // inactive; decoration, secondary title and info are not touched.
            if (topBarContent == null)
            {
                _titleHandler.RefreshActivation(false);
                _walleHandler.RefreshActivation(false);
                _lastRuntimeTopBarContent = null;

                NotifyElementActivation(false);
                return;
            }

            // When the new content has a different title UI from the snapshot, title and
            // decoration are first switched off so the activations below start from inactive.
            if (_lastRuntimeTopBarContent != null && !_lastRuntimeTopBarContent.IsSameTitleUI(topBarContent))
            {
                _titleHandler.RefreshActivation(false);
                _titleDecorationHandler.RefreshActivation(false);
            }

            //-- Title
            bool isShowTitle = (topBarContent != null && !string.IsNullOrEmpty(topBarContent.TitleLocalizedTextKey));
            // The title shows only for a non-empty key, and that same key feeds both the main and
            // the outline text.
            _titleHandler.RefreshActivation(isShowTitle);
            if (isShowTitle)
            {
                InitializeText(_titleLocalizedText, topBarContent.TitleLocalizedTextKey);
                InitializeText(_titleOutlineLocalizedText, topBarContent.TitleLocalizedTextKey);
            }

            //-- Title decoration

            bool isShowDecoratorTitle = (topBarContent != null && topBarContent.ShowDecorativeTitle);
            _titleDecorationHandler.RefreshActivation(isShowDecoratorTitle);
            if (isShowDecoratorTitle)
            {
                // The decoration reuses the title key; with an empty key its handler can still be
                // activated while InitializeText hides its text object.
                InitializeText(_titleDecorationLocalizedText, topBarContent.TitleLocalizedTextKey);
            }

            //-- Secondary title

            InitializeText(_secondaryTitleLocalizedText, topBarContent.SecondaryTitleLocalizedTextKey);

            //-- Info

            InitializeText(_infoLocalizedText, topBarContent.InfoLocalizedTextKey);

            //-- Wallet

            bool isShowMainCurrencyHandler = (topBarContent != null && topBarContent.IsShowWalletMainCurrency);
            _walletMainCurrencyHandler.RefreshActivation(isShowMainCurrencyHandler);

            bool isShowResourcesHandler = (topBarContent != null && topBarContent.IsShowWalletResources);
            _walletResourcesHandler.RefreshActivation(isShowResourcesHandler);

            bool isWalletDisplayed = isShowMainCurrencyHandler || isShowResourcesHandler;
            // The wallet container is shown when either part is, so content with resources only
            // still shows it.
            _walleHandler.RefreshActivation(isWalletDisplayed);

            // The snapshot is taken after every part is applied, so the next call compares against
            // what is now on screen.
            _lastRuntimeTopBarContent = new RuntimeTopBarContent(topBarContent);

            // Only the title or the main currency count as an active bar; content with just wallet
            // resources reports false.
            NotifyElementActivation(isShowTitle || isShowMainCurrencyHandler);
        }

        /// <summary>
        /// Hides the text object for a null or empty key; otherwise shows it and points it at the
        /// key.
        /// </summary>
        private static void InitializeText(in LocalizedTextMeshPro localizedTextMeshPro, in string localizedTextKey)
        {
            if (string.IsNullOrEmpty(localizedTextKey))
            {
                localizedTextMeshPro.gameObject.SetActive(false);
            }
            else
            {
                localizedTextMeshPro.gameObject.SetActive(true);
                localizedTextMeshPro.SetUniqueId(localizedTextKey);
            }
        }
    }
}
