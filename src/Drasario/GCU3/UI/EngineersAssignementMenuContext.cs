/*
 * Handles back input for the engineers assignment menu. It enables menu, back and both alternative
 * axes. Cancel hides the menu when the menu is enabled and the event has not been used yet.
 */
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.GCU3.Inputs;
using Drasario.GCU3.UI.PerformanceShop;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.UI
{
    /// <summary>
    /// The context for the engineers assignment menu
    /// </summary>
    public class EngineersAssignementMenuContext : IPerformanceShopCameraCloseUpMenuContext
    {
        public EngineersAssignementMenuContext(EngineersAssignementMenu handler, MenuContext ownerContext = null) : base(handler, ownerContext)
        {
            IsUsingMenu = true;
            IsUsingBack = true;
            EnableUIOnlyWhenFocused = true;

            IsUsingAlternativeAxisLeft = true;
            IsUsingAlternativeAxisRight = true;
        }

        /// <inheritdoc/>
        protected override bool AllowDisableUIOnLostFocus(MenuContextFocusInfos focusInfos)
        {
            // The focus-loss rule is delegated to GCU3MenuHelper, instead of being written inline
            // as in the play mode and device attribution contexts.
            return GCU3MenuHelper.AllowDisableUIOnLostFocus(focusInfos);
        }

        protected override void _OnCancel(BaseEventData eventData)
        {
            // Unlike those contexts, cancel here goes straight to hiding the menu, without calling
            // base._OnCancel.
            TryHideMenu(eventData);
        }

        private bool TryHideMenu(BaseEventData eventData)
        {
            var menuHandler = Handler as IMenu;

            if (!menuHandler.Enabled)
            {
                return false;
            }

            if (eventData != null && eventData.used)
            {
                return false;
            }

            menuHandler.Hide();
            return true;

        }
    }
}
