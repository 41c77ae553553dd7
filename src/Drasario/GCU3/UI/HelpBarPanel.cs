/*
 * Shows the help bar for the current menu context. It takes the element ids the context's handler
 * supplies, resolves them through HelpBarSettings and shows them in a left and a right button
 * container according to each element's Position. Awake registers the single instance and
 * subscribes to context changes, non-backable list changes, language changes, game mode loading
 * and button presses; each of these ends in a refresh, and OnDestroy removes the subscriptions
 * again. The parameterless refresh reads the last context and skips game-driven, modal and popup
 * contexts, while the overload rebuilds the buttons or hides them on null content. A pending
 * highlight set by SetHighlightedHelpBarElement is reapplied after every rebuild and cleared when
 * its button's action is performed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.Core.Localization;
using Drasario.Core.UI;
using Drasario.CoreUI;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.GCU3.UI
{
    public sealed class HelpBarPanel : IEdgeBarsPanel
    {
        // =============================== Methods ===================================

        private void OnHelpBarRefreshRequested(IMenu menu)
        {
            RefreshElementStates();
        }

        /// <summary>
        /// Moves the refresh subscription from the previous handler to the new context's handler,
        /// so only the current handler can request help bar refreshes. Unsubscribing first stops a
        /// replaced handler from still triggering refreshes. A null context, or a handler that does
        /// not implement IHelpBarRefresh, leaves no subscription at all.
        /// </summary>
        private void OnContextChange(MenuContext changedMenuContext)
        {
            if (_currentHelpBarRefreshMenu != null)
            {
                _currentHelpBarRefreshMenu.HelpBarRefreshRequested -= OnHelpBarRefreshRequested;
            }

            _currentHelpBarRefreshMenu = changedMenuContext?.Handler as IHelpBarRefresh;

            if (_currentHelpBarRefreshMenu != null)
            {
                _currentHelpBarRefreshMenu.HelpBarRefreshRequested += OnHelpBarRefreshRequested;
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

        /// <summary>
        /// Null content hides both button groups and reports the panel inactive as soon as a game
        /// mode starts loading, whatever menu is open.
        /// </summary>
        private void OnGameModeLoadingStarted(GameModeInfo gameModeInfo)
        {
            IHelpBarContent helpBarContent = null;
            RefreshElementStates(helpBarContent);
        }

        /// <summary>
        /// Only the highlighted element's own button clears the highlight: the stored info is
        /// deleted and dropped, and the highlight is turned off in both containers. A press on any
        /// other button, or a press while no highlight is pending, changes nothing.
        /// </summary>
        private void OnButtonActionJustPerformed(HelpBarButton helpBarButton)
        {
            if (helpBarButton != null && _helpBarHighlightInfos != null && _helpBarHighlightInfos.HelpBarElementUniqueId == helpBarButton.HelpBarElementUniqueId)
            {
                _helpBarHighlightInfos.Delete();
                _helpBarHighlightInfos = null;
                EnableActionHighlight(helpBarButton.HelpBarElementUniqueId, false);
            }
        }

        /// <summary>
        /// The old info is deleted before the new one is stored, and the new element is then
        /// highlighted in both containers. Because every rebuild first disables all highlights and
        /// then re-enables only this stored id, the highlight survives later refreshes.
        /// </summary>
        public void SetHighlightedHelpBarElement(in UniqueId helpBarElementUniqueId, in Type menuContextType)
        {
            if (_helpBarHighlightInfos != null)
            {
                _helpBarHighlightInfos.Delete();
            }

            _helpBarHighlightInfos = new HelpBarHighlightInfos(helpBarElementUniqueId, menuContextType);
            EnableActionHighlight(_helpBarHighlightInfos.HelpBarElementUniqueId, true);
        }
        
        // =============================== MonoBehaviours ============================

        private void Awake()
        {
            // A second panel logs an error and returns before subscribing to anything, so only the
            // first instance reacts to events. Its OnDestroy leaves _instance alone because of the
            // _instance == this check.
            if (_instance != null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, "Can't have multiple instance of HelpBarPanel");
                return;
            }

            _instance = this;

            MenuContextManager.Instance.ContextChange += OnContextChange;
            MenuContextManager.Instance.NonBackableListChanged += OnNonBackableListChanged;
            LanguageManager.Instance.LanguageChangedEvent += OnLanguageChanged;
            GameModeManager.Instance.GameModeLoadingStarted += OnGameModeLoadingStarted;
            _leftButtonsContainer.ButtonActionJustPerformed += OnButtonActionJustPerformed;
            _rightButtonsContainer.ButtonActionJustPerformed += OnButtonActionJustPerformed;

            // The bar starts hidden, with the panel reported inactive, until a context change or
            // refresh supplies content.
            IHelpBarContent helpBarContent = null;
            RefreshElementStates(helpBarContent);
        }

        protected override void OnDestroy()
        {
            if (_currentHelpBarRefreshMenu != null)
            {
                _currentHelpBarRefreshMenu.HelpBarRefreshRequested -= OnHelpBarRefreshRequested;
                _currentHelpBarRefreshMenu = null;
            }

            // Each manager is checked with HasInstance before unsubscribing, so the panel can be
            // destroyed whether or not the managers still exist. base.OnDestroy runs last and
            // drops the activation listeners.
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

            if (_helpBarHighlightInfos != null)
            {
                _helpBarHighlightInfos.Delete();
                _helpBarHighlightInfos = null;
            }

            if (_instance == this)
            {
                _instance = null;
            }

            if (_leftButtonsContainer != null)
            {
                _leftButtonsContainer.ButtonActionJustPerformed -= OnButtonActionJustPerformed;
            }

            if (_rightButtonsContainer != null)
            {
                _rightButtonsContainer.ButtonActionJustPerformed -= OnButtonActionJustPerformed;
            }

            base.OnDestroy();
        }
        
        // =============================== Statics ===================================

        public static HelpBarPanel GetInstance()
        {
            return _instance;
        }

        // =============================== Privates ==================================

        private void RefreshElementStates()
        {
            // Without a MenuContextManager, nothing on the bar changes.
            if (!MenuContextManager.HasInstance)
            {
                return;
            }

            MenuContext context = MenuContextManager.Instance.GetLastContext(null);

            // With no context at all, the bar is hidden.
            if (context == null)
            {
                IHelpBarContent helpBarContent = null;
                RefreshElementStates(helpBarContent);
                return;
            }

            // Game-driven, modal and popup contexts return without touching the bar, so it keeps
            // whatever it showed before.
            if (context.IsGameDriven || context._IsModal || context is IPopupMenuContext)
            {
                return;
            }

            // A handler that does not implement IHelpBarContent yields null, which hides the bar.
            IHelpBarContent newHelpBarContent = context.Handler as IHelpBarContent;
            RefreshElementStates(newHelpBarContent);
        }

        /// <summary>
        /// Example: content ids A (Left), B (Right) and X (not in settings) give left = [A], right
        /// = [B], and activation is true. An empty id list, or one where no id resolves, passes
        /// empty lists to both containers and reports activation false; the buttons are not hidden
        /// in that case.
        /// </summary>
        private void RefreshElementStates(in IHelpBarContent helpBarContent)
        {
            DisableAllActionHighlights();

            if (helpBarContent == null)
            {
                _leftButtonsContainer.HideButtons();
                _rightButtonsContainer.HideButtons();
                NotifyElementActivation(false);
                return;
            }

            IReadOnlyList<HelpBarElement> helpBarElements = ConstructHelpBarElements(helpBarContent.GetHelpBarElementUniqueIds());
            IReadOnlyList<HelpBarElement> leftElements = ConstructHelpBarElementsListForPosition(helpBarElements, HelpBarElement.ElementPosition.Left);
            IReadOnlyList<HelpBarElement> rightElements = ConstructHelpBarElementsListForPosition(helpBarElements, HelpBarElement.ElementPosition.Right);
            NotifyElementActivation(leftElements.Count > 0 || rightElements.Count > 0);

            _leftButtonsContainer.ShowButtons(leftElements);
            _rightButtonsContainer.ShowButtons(rightElements);

            if (_helpBarHighlightInfos != null)
            {
                EnableActionHighlight(_helpBarHighlightInfos.HelpBarElementUniqueId, true);
            }
        }

        /// <summary>
        /// Keeps the input order and always returns a new list, which is empty when no element has
        /// this position.
        /// </summary>
        private IReadOnlyList<HelpBarElement> ConstructHelpBarElementsListForPosition(in IReadOnlyList<HelpBarElement> helpBarElementsList, in HelpBarElement.ElementPosition position)
        {
            List<HelpBarElement> resultList = new List<HelpBarElement>();

            for (int index = 0, cachedCount = helpBarElementsList.Count; index < cachedCount; ++index)
            {
                HelpBarElement currentHelpBarElement = helpBarElementsList[index];

                if (currentHelpBarElement.Position == position)
                {
                    resultList.Add(currentHelpBarElement);
                }
            }

            return resultList;
        }

        /// <summary>
        /// Ids that HelpBarSettings cannot resolve are skipped without notice. A repeated id
        /// appears again in the result, because each id is looked up on its own.
        /// </summary>
        private static IReadOnlyList<HelpBarElement> ConstructHelpBarElements(in IReadOnlyList<UniqueId> helpBarElementUniqueIds)
        {
            HelpBarSettings helpBarSettings = DatabaseManager.Instance.GetScriptableObject<HelpBarSettings>();
            List<HelpBarElement> resultList = new List<HelpBarElement>();

            for (int index = 0, cachedCount = helpBarElementUniqueIds.Count; index < cachedCount; ++index)
            {
                if (helpBarSettings.TryGetHelpBarElement(helpBarElementUniqueIds[index], out HelpBarElement helpBarElement))
                {
                    resultList.Add(helpBarElement);
                }
            }

            return resultList;
        }

        /// <summary>
        /// The id goes to both containers, because the panel does not track which side shows that
        /// element.
        /// </summary>
        private void EnableActionHighlight(in UniqueId helpBarElementUniqueId, bool enable)
        {
            _leftButtonsContainer.EnableActionHighlight(helpBarElementUniqueId, enable);
            _rightButtonsContainer.EnableActionHighlight(helpBarElementUniqueId, enable);
        }

        /// <summary>
        /// Public, and also the first step of every rebuild.
        /// </summary>
        public void DisableAllActionHighlights()
        {
            _leftButtonsContainer.DisableAllActionHighlights();
            _rightButtonsContainer.DisableAllActionHighlights();
        }

        // =============================== Fields ====================================

        [SerializeField]
        private HelpBarButtonsContainer _leftButtonsContainer;
        [SerializeField]
        private HelpBarButtonsContainer _rightButtonsContainer;

        /// <summary>
        /// The current context's handler that can request refreshes, held so it can be unsubscribed
        /// on the next context change or on destroy.
        /// </summary>
        private IHelpBarRefresh _currentHelpBarRefreshMenu;

        /// <summary>
        /// Set by the first Awake and cleared only by that panel's OnDestroy; GetInstance returns
        /// null before that Awake and after that OnDestroy.
        /// </summary>
        private static HelpBarPanel _instance;

        /// <summary>
        /// Null when no highlight is pending. The panel calls Delete on it before replacing or
        /// dropping it.
        /// </summary>
        private HelpBarHighlightInfos _helpBarHighlightInfos;
    }
}
