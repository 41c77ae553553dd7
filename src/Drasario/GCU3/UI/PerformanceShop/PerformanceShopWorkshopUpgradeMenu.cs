/*
 * Builds a one-page scrollable list of a part workshop's upgrade ranks and relays previews and
 * purchase requests to listeners. Initialize reads each rank's price from the database's
 * ItemPricesData. It then marks each priced rank as Equipped, the single next Buyable one, or
 * Locked, and fills the container. Show and Hide attach and detach the container's press and
 * preview handlers. Pressing a Buyable entry opens the game mode's confirm modal with the button
 * as custom data, and a confirmed choice raises WorkshopUpgradeBuyingAsked. RefreshUI reruns
 * Initialize on the stored workshop, so it relies on an earlier Initialize call.
 */
using System;
using Drasario.Core.UI;
using Drasario.Core.Localization;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.GCU3.Currency;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using Drasario.GCU3.GameModes.Common;
using UnityEngine;
using UnityEngine.UI;
using Drasario.GCU3.Localization;

namespace Drasario.GCU3.UI.PerformanceShop
{
    /// <summary>
    /// Concrete implementation of an <see cref="IEdgeBarsMenu"/>.
    /// </summary>
    /// <remarks>Where GCU3-specific view item will be linked to the driver.</remarks>
    public sealed class PerformanceShopWorkshopUpgradeMenu : IEdgeBarsMenu<PerformanceShopWorkshopUpgradeMenuContext>
    {
        #region SERIALIZABLE_MEMBERS
        /// <summary>
        /// List of upgrade entries. Initialize hides it when given a null workshop and shows it
        /// only after filling it.
        /// </summary>
        [SerializeField]
        private ScrollableItemsPanelsContainer _upgradeScrollableItemPanelContainer;

        [Header("Description")]
        [SerializeField] private LocalizedTextMeshPro _titleDescriptionText;
        [SerializeField] private LocalizedTextMeshPro _descriptionText;

        /// <summary>
        /// The identifier of this string is passed to Locked entries only; Equipped and Buyable
        /// entries get an empty string instead.
        /// </summary>
        [Header("Localization")]
        [SerializeField]
        private LocalizedString _unlockToolTipLocalizedString = new LocalizedString();

        #endregion

        #region MEMBERS

        /// <summary>
        /// The workshop from the last Initialize call. RefreshUI rebuilds from it and the
        /// confirmation handler passes it to purchase listeners.
        /// </summary>
        private PartWorkshop _partWorkshop = null;
        /// <summary>
        /// Found lazily in the current game mode on the first Initialize that finds a
        /// ModalConfirmMenuModule, then kept for later calls.
        /// </summary>
        private ModalConfirmMenu _modalConfirmMenu = null;

        private Action<WorkshopUpgradeDataElement> _workshopUpgradeDataElementPreviewedEvent;
        private Action<PartWorkshop, WorkshopUpgradeDataElement, ItemButton> _workshopUpgradeBuyingAskedEvent;
        #endregion

        public event Action<WorkshopUpgradeDataElement> OnWorkshopUpgradeDataElementPreviewed
        {
            add
            {
                // Removing before adding means a handler subscribed twice is held once; removing a
                // delegate that is not present does nothing in C#.
                _workshopUpgradeDataElementPreviewedEvent -= value;
                _workshopUpgradeDataElementPreviewedEvent += value;
            }
            remove
            {
                _workshopUpgradeDataElementPreviewedEvent -= value;
            }
        }
        /// <summary>
        /// Uses the same remove-then-add pattern, so each purchase listener is called once per
        /// confirmed purchase.
        /// </summary>
        public event Action<PartWorkshop, WorkshopUpgradeDataElement, ItemButton> WorkshopUpgradeBuyingAsked
        {
            add
            {
                _workshopUpgradeBuyingAskedEvent -= value;
                _workshopUpgradeBuyingAskedEvent += value;
            }
            remove
            {
                _workshopUpgradeBuyingAskedEvent -= value;
            }
        }

        #region Initialize

        /// <summary>
        /// Drops both listener lists and the workshop, and detaches from the modal in case a
        /// confirmation was still pending when the menu was destroyed.
        /// </summary>
        protected override void OnDestroy()
        {
            _workshopUpgradeDataElementPreviewedEvent = null;
            _workshopUpgradeBuyingAskedEvent = null;
            _partWorkshop = null;

            if (_modalConfirmMenu != null)
            {
                _modalConfirmMenu.ConfirmationChoosed -= OnUpgradeConfirmationChoosed;
                _modalConfirmMenu = null;
            }

            base.OnDestroy();
        }

        public void Initialize(PartWorkshop partWorkshop)
        {
            DatabaseManager catalogManager = DatabaseManager.Instance;
            ItemPricesData itemPricesData = catalogManager.GetScriptableObject<ItemPricesData>();
            _partWorkshop = partWorkshop;

            // Get Modal
            if (_modalConfirmMenu == null)
            {
                ModalConfirmMenuModule module = null;
                // Runs before the null-workshop check, so the modal is fetched even when the list
                // ends up hidden.
                if (GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out module))
                {
                    _modalConfirmMenu = module.PrefabInstance;
                }
            }

            if (partWorkshop == null)
            {
                _upgradeScrollableItemPanelContainer.gameObject.SetActive(false);
                return;
            }       

            ScrollableItemsData scrollableItemsData = new ScrollableItemsData();

            ScrollableItemsDataPage scrollableItemsDataPage = new ScrollableItemsDataPage();
            
            // Future upgrade won't be buyable either untill the needed XP is reached.
            bool isFirstBuyable = false;
            // Ranks are walked in array order, so the first priced rank above the profile's rank
            // becomes Buyable. For example, with price ranks 0,1,2,3 and profile rank 1: ranks 0
            // and 1 are Equipped, rank 2 is Buyable and rank 3 is Locked.
            foreach (Catalogs.BuildingBlueprintRank upgradeBlueprint in partWorkshop.ProfileBlueprint.RanksArray)
            {
                // Get cost of blueprint
                if (!itemPricesData.TryGetBuildingRankPrice(upgradeBlueprint.UniqueId, out Currency.BuildingRankCurrency blueprintPrice))
                {
                    continue; // no corresponding price, move on to the next.
                }

                var upgradeData = new WorkshopUpgradeDataElement.WorkshopUpgradeData()
                {
                    UpgradeLocalizedStringDescriptionTitleKey = upgradeBlueprint.LocalizedName,
                    UpgradeLocalizedStringDescriptionSecundaryKey = upgradeBlueprint.LocalizedUpgradeText,
                    UpgradeLevel = upgradeBlueprint.RankIndex,
                };

                // Compares the price's RankIndex, not the blueprint's. Because of <=, the
                // profile's current rank itself counts as Equipped.
                if (blueprintPrice.RankIndex <= partWorkshop.ProfileRankCommon.RankIndex)
                {
                    scrollableItemsDataPage.AddElement(new WorkshopUpgradeDataElement(upgradeData, VehiclePartItemDataElement.VehiclePartLockStatus.Equipped, blueprintPrice.RankPrice, ""));
                }
                else if (!isFirstBuyable)
                {
                    scrollableItemsDataPage.AddElement(new WorkshopUpgradeDataElement(upgradeData, VehiclePartItemDataElement.VehiclePartLockStatus.Buyable, blueprintPrice.RankPrice, ""));
                    isFirstBuyable = true;
                }
                else
                {
                    scrollableItemsDataPage.AddElement(new WorkshopUpgradeDataElement(upgradeData, VehiclePartItemDataElement.VehiclePartLockStatus.Locked, blueprintPrice.RankPrice, _unlockToolTipLocalizedString.Identifier));
                }               
            }

            scrollableItemsData.AddPage(scrollableItemsDataPage);

            _upgradeScrollableItemPanelContainer.InitializeFromData(scrollableItemsData);
            _upgradeScrollableItemPanelContainer.gameObject.SetActive(true);

            // Previews the first entry straight away, so the description texts and preview
            // listeners match the new list without any input; an empty list skips this.
            ItemButton firstItemButton = _upgradeScrollableItemPanelContainer.GetFirstItemButton();
            if(firstItemButton != null)
            {
                OnUpgradePreviewed(firstItemButton);
            }
        }

        /// <summary>
        /// Falls back to the base selectable when the container is unset or has no selectable item.
        /// </summary>
        public override GameObject GetFirstSelectable()
        {
            if(_upgradeScrollableItemPanelContainer != null)
            {
                Selectable selectable = _upgradeScrollableItemPanelContainer.GetFirstSelectable();
                if (selectable != null)
                {
                    return selectable.gameObject;
                }
            }

            return base.GetFirstSelectable();
        }

        #endregion


        #region Show/Hide

        /// <summary>
        /// Handlers are active only between Show and Hide, so presses and previews while hidden
        /// reach nothing here.
        /// </summary>
        public override void Show()
        {
            base.Show();

            _upgradeScrollableItemPanelContainer.ButtonPressed += OnUpgradePressed;
            _upgradeScrollableItemPanelContainer.ButtonPreviewed += OnUpgradePreviewed;
        }

        public override void Hide()
        {
            _upgradeScrollableItemPanelContainer.ButtonPressed -= OnUpgradePressed;
            _upgradeScrollableItemPanelContainer.ButtonPreviewed -= OnUpgradePreviewed;

            base.Hide();
        }

        #endregion


        #region UIRefresh

        /// <summary>
        /// Refresh the panel content. Call it after the SaveData has been updated through a purchase or unlock of a Lvl.
        /// </summary>
        public void RefreshUI()
        {
            // Rebuilds every entry from scratch, which recomputes the Equipped, Buyable and Locked
            // states from the workshop's current profile rank.
            Initialize(_partWorkshop);
        }

        #endregion


        #region SCROLLABLE_ITEM_BUTTONS


        /// <summary>
        /// When the button has no data, the texts are left as they were and listeners are still
        /// invoked with null, so they must accept a null element.
        /// </summary>
        private void OnUpgradePreviewed(ItemButton itemButton)
        {
            WorkshopUpgradeDataElement workshopUpgradeSubDataElementView = null;
            if (itemButton.ItemButtonData != null)
            {
                workshopUpgradeSubDataElementView = itemButton.ItemButtonData as WorkshopUpgradeDataElement;
                _titleDescriptionText.SetUniqueId(workshopUpgradeSubDataElementView.TitleLocalizedKey);
                _descriptionText.SetUniqueId(workshopUpgradeSubDataElementView.DescriptionLocalizedKey);
            }

            _workshopUpgradeDataElementPreviewedEvent?.Invoke(workshopUpgradeSubDataElementView);
        }

        /// <summary>
        /// Only Buyable entries open the modal; a null button, other data types, and Equipped or
        /// Locked entries are ignored.
        /// </summary>
        private void OnUpgradePressed(ItemButton itemButton)
        {
            WorkshopUpgradeDataElement upgradeDataElement = itemButton?.ItemButtonData as WorkshopUpgradeDataElement;
            if (upgradeDataElement == null || upgradeDataElement.LockStatus != VehiclePartItemDataElement.VehiclePartLockStatus.Buyable)
            {
                return;
            }

            // Show modal
            _modalConfirmMenu.Initialize(itemButton.TopRightAnchorTransform, isTransformTopLeftAnchor: true, customData: itemButton);
            // Subscribes on each press and unsubscribes in the handler, so each modal answer is
            // handled exactly once.
            _modalConfirmMenu.ConfirmationChoosed += OnUpgradeConfirmationChoosed;
            _modalConfirmMenu.Show();
        }

        private void OnUpgradeConfirmationChoosed(bool confirmed, object data)
        {
            _modalConfirmMenu.ConfirmationChoosed -= OnUpgradeConfirmationChoosed; // Done at handle, as we don't know if Cancel or Confirmation were triggered.

            if (!confirmed)
            {
                return;
            }

            // Trigger event
            ItemButton itemButton = data as ItemButton;
            // The button was handed to the modal as customData and comes back as data, so the
            // element is read again from it.
            WorkshopUpgradeDataElement upgradeDataElement = itemButton.ItemButtonData as WorkshopUpgradeDataElement;
            // Listeners receive the workshop stored by Initialize, not one taken from the button.
            _workshopUpgradeBuyingAskedEvent?.Invoke(_partWorkshop, upgradeDataElement, itemButton);
        }
        #endregion
    }
}
