/*
 * A context for the workshops overview menu that turns both back and left-stick press into hiding
 * that menu, and leaves the decision on disabling UI when focus is lost to GCU3MenuHelper.
 */
using Drasario.Core.UI;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.UI.PerformanceShop
{
    /// <summary>
    /// Concrete specialization for <see cref="MenuContext"/> <see cref="WorkshopsOverviewMenu"/> objects.
    /// </summary>
    public sealed class WorkshopsOverviewMenuContext : MenuContext
    {
        public WorkshopsOverviewMenuContext(WorkshopsOverviewMenu handler, MenuContext ownerContext = null)
            : base(handler, ownerContext, ActionFlags.UseBack | ActionFlags.UseLeftStickPress)
        {
            IsUsingBack = true;
            IsUsingLeftStickPress = true;

            EnableUIOnlyWhenFocused = true;
        }

        protected override void _OnCancel(BaseEventData eventData)
        {
            // The type check lets any other handler fall through to the default cancel handling,
            // while for the overview menu hiding replaces it and base is skipped.
            if (Handler is WorkshopsOverviewMenu workshopOverview)
            {
                workshopOverview.Hide();
                return;
            }
            base._OnCancel(eventData);
        }

        protected override void _OnLeftStickPress(BaseEventData eventData)
        {
            // Left-stick press toggles the overview shut in the same way as back.
            if (Handler is WorkshopsOverviewMenu workshopOverview)
            {
                workshopOverview.Hide();
                return;
            }
            base._OnLeftStickPress(eventData);
        }

        /// <summary>
        /// The shared helper decides this rather than the base context.
        /// </summary>
        protected override bool AllowDisableUIOnLostFocus(MenuContextFocusInfos focusInfos)
        {
            return GCU3MenuHelper.AllowDisableUIOnLostFocus(focusInfos);
        }
    }
}
