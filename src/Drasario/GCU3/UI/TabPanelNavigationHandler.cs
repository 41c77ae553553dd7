/*
 * Splits a menu into a tab group and a panel group, each a SelectableGroupHandler, and keeps
 * navigation active in only one of them. A mode switch enables one group, disables the other and
 * raises the matching UnityEvent. Pointer-down in the inactive group, cancel in panel mode and the
 * public setters all switch modes; tab is the default.
 */
using Drasario.Core;
using Drasario.Core.Inputs;
using Drasario.Core.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
    public sealed class TabPanelNavigationHandler : MenuPanelsHandler, ICancelHandler
    {
        /// <summary>
        /// None means no mode has been applied yet; SetMode is only ever called with Tab or Panel.
        /// </summary>
        private enum Mode
        {
            None = 0,
            Tab = 1,
            Panel = 2
        }

        [Header("This component Must be before the IMenu Monobehaviour in same GameObject to catch the Cancel")]
        [SerializeField] private SelectableGroupHandler _tabNavigationHandler;
        [SerializeField] private SelectableGroupHandler _panelNavigationHandler;
        [SerializeField] private MenuPanel _tabMenuPanel;

        [SerializeField] private UnityEvent _onTabModeSelected;
        [SerializeField] private UnityEvent _onPanelModeSelected;

        private Mode _currentMode = Mode.None;

        private void OnTabSelectableClicked(Selectable selectable)
        {
            // In the mode that is already active, the click is left to normal event handling.
            if (_currentMode != Mode.Tab)
            {
                SetMode(Mode.Tab);
                EventSystem.current.SetSelectedGameObject(selectable.gameObject);
            }
        }

        private void OnPanelSelectableClicked(Selectable selectable)
        {
            if (_currentMode != Mode.Panel)
            {
                SetMode(Mode.Panel);
                EventSystem.current.SetSelectedGameObject(selectable.gameObject);
            }
        }

        private void OnTabModeSelected()
        {
            _onTabModeSelected?.Invoke();
        }

        private void OnPanelModeSelected()
        {
            _onPanelModeSelected?.Invoke();
        }

        public override Selectable GetFirstSelectable()
        {
            // May switch to tab mode as a side effect, toggling navigation and raising the tab
            // event.
            SetDefaultModeIfNeeded(ref _currentMode);

            if (_currentMode == Mode.Tab && _tabMenuPanel != null)
            {
                return _tabMenuPanel.GetFirstSelectable();
            }

            return base.GetFirstSelectable();
        }

        public void SetModeTabAndSetSelectable()
        {
            SetModeAndSetSelectable(Mode.Tab);
        }

        public void SetModePanelAndSetSelectable()
        {
            SetModeAndSetSelectable(Mode.Panel);
        }

        public void OnCancel(BaseEventData eventData)
        {
            // Handled only in panel mode with a main device; the event is marked used so handlers
            // that check that flag can skip it.
            if (_currentMode == Mode.Panel && IInputManager.HasInstance && IInputManager.Instance.HasMainDevice)
            {
                SetModeTabAndSetSelectable();
                eventData.Use();
            }
        }

        private void SetModeAndSetSelectable(Mode mode)
        {
            // The mode is set first so GetFirstSelectable answers for the new mode; if nothing is
            // found, the current selection is cleared.
            SetMode(mode);

            GameObject firstSelectableGameObject = null;
            Selectable firstSelectable = GetFirstSelectable();
            if (firstSelectable != null)
            {
                firstSelectableGameObject = firstSelectable.gameObject;
            }
            EventSystem.current.SetSelectedGameObject(firstSelectableGameObject);
        }

        private void SetMode(Mode mode)
        {
            // Returning early on the same mode keeps the events and navigation toggles from
            // repeating.
            if (mode == _currentMode) return;

            this._currentMode = mode;

            if (mode == Mode.Tab)
            {
                // Example: from Panel, SetMode(Tab) restores the tab group's recorded modes, sets
                // every panel Selectable to None, then raises _onTabModeSelected.
                _tabNavigationHandler.EnableNavigation();
                _panelNavigationHandler.DisableNavigation();

                OnTabModeSelected();
            }
            else if (mode == Mode.Panel)
            {
                _panelNavigationHandler.EnableNavigation();
                _tabNavigationHandler.DisableNavigation();

                OnPanelModeSelected();
            }
        }

        private void SetDefaultModeIfNeeded(ref Mode currentMode)
        {
            if (currentMode == Mode.None)
            {
                SetMode(Mode.Tab);
            }
        }

        private void OnEnable()
        {
            if (_tabNavigationHandler != null)
            {
                _tabNavigationHandler.SelectablePointerDownListen += OnTabSelectableClicked;
            }

            if (_panelNavigationHandler != null)
            {
                _panelNavigationHandler.SelectablePointerDownListen += OnPanelSelectableClicked;
            }

            // Runs after subscribing, so a re-enabled menu starts in tab mode again.
            SetDefaultModeIfNeeded(ref _currentMode);
        }

        private void OnDisable()
        {
            // Resetting to None makes the next enable reapply tab mode even if tab mode was
            // active, since SetMode would otherwise return early.
            _currentMode = Mode.None;

            if (_tabNavigationHandler != null)
            {
                _tabNavigationHandler.SelectablePointerDownListen -= OnTabSelectableClicked;
            }

            if (_panelNavigationHandler != null)
            {
                _panelNavigationHandler.SelectablePointerDownListen -= OnPanelSelectableClicked;
            }
        }
    }
}
