/*
 * Asks each listed MenuPanel in array order for its first selectable and returns the first
 * non-null answer, or null when no panel gives one. Null entries are logged and skipped, and
 * panels inactive in the hierarchy are passed over. With panel A inactive and panel B active, B's
 * answer is returned.
 */
using Drasario.Common;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Logger = Drasario.Common.Logger;

namespace Drasario.Core.UI
{
    /// <summary>
    /// Handles a collection of menu panels and provides functionality to retrieve
    /// the first selectable UI element from active panels.
    /// </summary>
    public class MenuPanelsHandler : ISelectableHandler
    {
        [SerializeField] MenuPanel[] _menuPanelArray = new MenuPanel[]{};

        public override Selectable GetFirstSelectable()
        {
            for ( int i = 0, imax = _menuPanelArray.Length; i < imax; ++i )
            {
                MenuPanel menuPanel = _menuPanelArray[i];
                if ( menuPanel == null )
                {
                    Logger.LogError(GetType().Name, "MenuPanel at index " + i + " is null.");
                    continue;
                }

                if ( menuPanel.gameObject.activeInHierarchy == false )
                    continue;

                var t = menuPanel.GetFirstSelectable();
                if ( t != null )
                    return t;
            }

            return null;
        }
    }
}
