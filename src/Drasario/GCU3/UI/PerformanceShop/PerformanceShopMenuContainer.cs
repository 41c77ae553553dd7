/*
 * Holds inspector references to each performance shop menu and exposes them as read-only
 * properties, for code that needs to reach a given menu. Show and Hide toggle this component's own
 * GameObject. IsShown uses activeInHierarchy, so it also reports false whenever a parent object is
 * inactive.
 */
using Drasario.Common;
using Drasario.CoreUI;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.UI.PerformanceShop;
using UnityEngine;

namespace Drasario.GCU3.UI.PerformanceShop
{
    public sealed class PerformanceShopMenuContainer : MonoBehaviour, IToggleableUI
    {
        /// <summary>
        /// Each reference is set in the inspector. Its getter returns it without a check, so a
        /// field left unassigned reads as null.
        /// </summary>
        [SerializeField] private FreeRoamMenu _freeRoamMenu;
        [SerializeField] private PerformanceShopWorkshopMenu _workshopMenu;
        [SerializeField] private PerformanceShopCloseUpCarMenu _closeUpCarMenu;
        [SerializeField] private CarDragMenu _carDragMenu;
        [SerializeField] private EditionMenu _editionMenu;
        [SerializeField] private BuildingPlacementMenu _buildingPlacementMenu;
        [SerializeField] private FurniturePlacementMenu _furniturePlacementMenu;
        [SerializeField] private BuildingSelectionMenu _buildingSelectionMenu;
        [SerializeField] private CarDealerBuildingMenu _carDealerBuildingMenu;
        [SerializeField] private PerformanceShopWorkshopUpgradeMenu _performanceShopWorkshopUpgradeMenu;
        [SerializeField] private ItemClaimMenu _itemClaimMenu;
        [SerializeField] private WorkshopsOverviewMenu _workshopsOverviewMenu;

        #region Getters
        /// <summary>
        /// activeInHierarchy is false when any parent is inactive, so this can still be false right
        /// after Show.
        /// </summary>
        public bool IsShown => gameObject.activeInHierarchy;
        public FreeRoamMenu FreeRoamMenu => _freeRoamMenu;
        public PerformanceShopWorkshopMenu WorkshopMenu => _workshopMenu;
        public PerformanceShopCloseUpCarMenu CloseUpCarMenu => _closeUpCarMenu;
        public CarDragMenu CarDragMenu => _carDragMenu;
        public EditionMenu EditionMenu => _editionMenu;
        public BuildingPlacementMenu BuildingPlacementMenu => _buildingPlacementMenu;
        public FurniturePlacementMenu FurniturePlacementMenu => _furniturePlacementMenu;
        public BuildingSelectionMenu BuildingSelectionMenu => _buildingSelectionMenu;
        public CarDealerBuildingMenu CarDealerBuildingMenu => _carDealerBuildingMenu;
        public PerformanceShopWorkshopUpgradeMenu PerformanceShopWorkshopUpgradeMenu => _performanceShopWorkshopUpgradeMenu;
        public ItemClaimMenu ItemClaimMenu => _itemClaimMenu;
        public WorkshopsOverviewMenu WorkshopsOverviewMenu => _workshopsOverviewMenu;
        #endregion
        #region IToggleableUI
        /// <summary>
        /// Show and Hide set only this GameObject's own active flag. The menus above are affected
        /// only if they sit under it in the hierarchy.
        /// </summary>
        public void Show() => gameObject.SetActive(true);
        public void Hide() => gameObject.SetActive(false);
        #endregion
    }
}
