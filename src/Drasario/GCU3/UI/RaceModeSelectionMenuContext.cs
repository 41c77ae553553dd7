/*
 * Input context for the race mode menu: it turns on menu and back handling, keeps the UI enabled
 * only while focused, and on cancel hides the menu if the menu is enabled and the cancel event was
 * not already consumed.
 */
using Drasario.Core.UI;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.UI
{
    public sealed class RaceModeSelectionMenuContext : MultiplayerMenuContext
    {
        #region Constructor

        public RaceModeSelectionMenuContext(RaceModeSelectionMenu handler, MenuContext ownerContext = null) : base(handler,
            ownerContext)
        {
            IsUsingMenu = true;
            IsUsingBack = true;
            EnableUIOnlyWhenFocused = true;
        }

        #endregion

        #region Base Class Implementation

        protected override void _OnCancel(BaseEventData eventData)
        {
            RaceModeSelectionMenu raceModeSelectionMenu = (RaceModeSelectionMenu)Handler;

            if (raceModeSelectionMenu.Enabled)
            {
                // A null event is treated as unconsumed.
                if (eventData == null || eventData.used == false)
                {
                    base._OnCancel(eventData);
                    raceModeSelectionMenu.Hide();
                }
            }
        }

        #endregion
    }
}
