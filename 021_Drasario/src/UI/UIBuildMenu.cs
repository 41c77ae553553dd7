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
        }
        public class UIBuildMenuThemesContent
        {
          public Action<ThemeDescription> ThemeValidated { get;  internal set; }
          public Action<ThemeDescription> PreviewedThemeChanged { get; internal set; }
        }
        public class UIBuildMenuBlueprintsContent : UIBehaviour
        {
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
    }
}
