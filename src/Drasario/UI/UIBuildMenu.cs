using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Assertions;
using Drasario.GCU3;
using Drasario.Core;
using Drasario.Core.UI;
using Drasario.Common;
using Drasario.GCU3.UI;
using Drasario.GCU3.Inputs;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Game;
using Drasario.Game.Save;
using TMPro;
using UnityEngine.Pool;

namespace Drasario.UI
{
    /// <summary>
    /// Exposes tabs, themes, blueprints and touch input to the build menu; the setters are internal
    /// to the assembly.
    /// </summary>
    public class UIBuildMenu : IMenu
    {
        public class UIBuildMenuItem
        {
            /// <summary>
            /// Raised when the item is asked to show its building's info panel.
            /// </summary>
            public event Action<UIBuildMenuItem> BuildingInfoPanelRequested;

            public void DisplayBuildingInfoPanel()
            {
                BuildingInfoPanelRequested?.Invoke(this);
            }
        }
        public class UIBuildMenuThemesContent
        {
          public Action<ThemeDescription> ThemeValidated { get;  internal set; }
          public Action<ThemeDescription> PreviewedThemeChanged { get; internal set; }
        }
        public class UIBuildMenuBlueprintsContent : UIBehaviour
        {
            /// <summary>
            /// Selects the first selectable item of the content, as a newly shown tab does.
            /// </summary>
            public void SelectItemAtTabInit()
            {
                Selectable firstItem = GetComponentInChildren<Selectable>();
                if (firstItem != null && EventSystem.current != null)
                {
                    EventSystem.current.SetSelectedGameObject(firstItem.gameObject);
                }
            }
        }

        /// <summary>
        /// None is the first value, so it is the default for an unset tab.
        /// </summary>
        public enum Tab
        {
          None,
          Workshops,
          Furnitures,
          Customization,
          Parks,
          Themes,
        };

        public Action<UIBuildMenu.Tab, bool> TabVisibilityChanged { get; internal set; }
        public UIBuildMenuThemesContent ThemesContent { get; internal set; }
        public TouchTranslator TouchTranslator { get; internal set; }
        public UIBuildMenuBlueprintsContent BlueprintsContent { get; internal set; }
        /// <summary>
        /// When set, the first item gets focus on the next frame instead of right away.
        /// </summary>
        public bool FocusFirstItemNextFrame { get; internal set; }

        private Tab _currentTab = Tab.Workshops;

        public Tab GetCurrentTab()
        {
            return _currentTab;
        }

        /// <summary>
        /// Tabs cycle through Workshops..Themes (None is never shown); the tab left is reported
        /// hidden, then the new one shown.
        /// </summary>
        public void GoToNextTab()
        {
            SetCurrentTab(_currentTab >= Tab.Themes ? Tab.Workshops : _currentTab + 1);
        }

        public void GoToPreviousTab()
        {
            SetCurrentTab(_currentTab <= Tab.Workshops ? Tab.Themes : _currentTab - 1);
        }

        private void SetCurrentTab(Tab tab)
        {
            Tab previousTab = _currentTab;
            _currentTab = tab;
            TabVisibilityChanged?.Invoke(previousTab, false);
            TabVisibilityChanged?.Invoke(tab, true);
        }

        /// <summary>
        /// A touch device opens the menu itself through the touch translator; any other device
        /// needs it forced open.
        /// </summary>
        public bool CanDeviceOpenBuildMenu()
        {
            return TouchTranslator != null;
        }

        public void ForceOpen()
        {
            Show();
        }

        public void ForceClose()
        {
            Hide();
        }
    }
}
