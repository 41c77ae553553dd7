/*
 * Menu context for the workshop upgrade menu that enables back handling and UI only while focused.
 * On cancel it hides the handler when the handler is an IContextualizedMenu of this context, and
 * otherwise uses the base cancel. The decision to disable the UI on lost focus is delegated to
 * GCU3MenuHelper.
 */
using Drasario.Core.UI;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.UI.PerformanceShop
{
    /// <summary>
    /// Concrete specialization for <see cref="MenuContext"/> <see cref="PerformanceShopWorkshopUpgradeMenu"/> objects.
    /// </summary>
    public sealed class PerformanceShopWorkshopUpgradeMenuContext : IPerformanceShopBuildingCarDockMenuContext
    {
        public PerformanceShopWorkshopUpgradeMenuContext(PerformanceShopWorkshopUpgradeMenu handler, MenuContext ownerContext = null)
            : base(handler, ownerContext)
        {
            IsUsingBack = true;
            EnableUIOnlyWhenFocused = true;
        }

        protected override void _OnCancel(BaseEventData eventData)
        {
            // The as cast yields null for any other handler type, which sends cancel to the base
            // behaviour instead.
            IContextualizedMenu<PerformanceShopWorkshopUpgradeMenuContext> baseBuildingCarCustomizationMenu = Handler as IContextualizedMenu<PerformanceShopWorkshopUpgradeMenuContext>;
            if (baseBuildingCarCustomizationMenu != null)
            {
                baseBuildingCarCustomizationMenu.Hide();
                return;
            }
            base._OnCancel(eventData);
        }

        protected override bool AllowDisableUIOnLostFocus(MenuContextFocusInfos focusInfos)
        {
            return GCU3MenuHelper.AllowDisableUIOnLostFocus(focusInfos);
        }
    }
}
