/*
 * Lists the passives of one ranked building and lets the player assign a free engineer to it.
 * Initialize turns the building's passive extension into a single page of PassiveItemDataElement
 * entries, takes their descriptions from the PassiveCatalog and fills the scroll container.
 * Previewing an item rewrites the title, description and state texts. Pressing a Buyable item
 * while at least one engineer is free opens the shared modal confirm menu. A confirmed choice
 * awaits the engineer assignment, refreshes every item button and plays the purchase animation on
 * the pressed button.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
    public class EngineersAssignementMenu : IModalEdgeBarsMenu<EngineersAssignementMenuContext>
    {
        [Header("List")]
        [SerializeField]
        private ScrollableItemsPanelsContainer _passivesScrollPanelsContainer;
        public ScrollableItemsPanelsContainer PassivesScrollPanelsContainer => _passivesScrollPanelsContainer;

        [Header("Description")]
        [SerializeField] private LocalizedTextMeshPro _passiveTitleText;
        [SerializeField] private LocalizedTextMeshPro _passiveDescriptionText;
        [SerializeField] private TextMeshProUGUI _passiveStateText;

        [Header("EdgeBar")]
        [SerializeField] private bool _isShowWalletMainCurrency = true;
        [SerializeField] private bool _isShowWalletResources = true;
        /// <summary>
        /// These values are returned by the wallet overrides, so each instance can choose which
        /// wallet parts the edge bar shows.
        /// </summary>
        public override bool IsShowWalletMainCurrency => _isShowWalletMainCurrency;
        public override bool IsShowWalletResources => _isShowWalletResources;

        [Header("Localization")]
        [SerializeField] private Drasario.Core.Localization.LocalizedString _unlockToolTipLocalizedString = new();

        private EngineersAssignementGamemodeModule _engineersGamemodeModule;
        private BuildingBlueprintRanked _buildingBlueprintRanked;

        /// <summary>
        /// Fetched from the ModalConfirmMenuModule during Initialize and kept until the menu is
        /// destroyed.
        /// </summary>
        private ModalConfirmMenu _modalConfirmMenu = null;

        protected override void OnDestroy()
        {
            _passivesScrollPanelsContainer = null;
            _passiveTitleText = null;
            _passiveDescriptionText = null;
            _engineersGamemodeModule = null;
            _buildingBlueprintRanked = null;

            // The confirmation handler is still attached if the menu is destroyed while a
            // confirmation is open.
            if (_modalConfirmMenu != null)
            {
                _modalConfirmMenu.ConfirmationChoosed -= OnAssignEngineerConfirmationChoosed;
                _modalConfirmMenu = null;
            }

            base.OnDestroy();
        }

        public void Initialize(BuildingBlueprintRanked buildingBlueprintRanked)
        {
            // Initializing again with the same building, compared by UniqueId, leaves the current
            // list and description untouched.
            if (_buildingBlueprintRanked != null && _buildingBlueprintRanked.UniqueId == buildingBlueprintRanked.UniqueId)
            {
                return;
            }

            BuildingBlueprintRanked previousBuildingBlueprintRanked = _buildingBlueprintRanked;
            EngineersAssignementGamemodeModule previousEngineersGamemodeModule = _engineersGamemodeModule;

            // Build the items data.
            ScrollableItemsData scrollableItemsData = CreatePassiveScrollableItemsData(buildingBlueprintRanked);
            // On failure the previous list and handlers stay in place, and the previous building
            // and module are restored.
            if (scrollableItemsData == null)
            {
                _buildingBlueprintRanked = previousBuildingBlueprintRanked;
                _engineersGamemodeModule = previousEngineersGamemodeModule;
                return;
            }

            // Removing before adding keeps exactly one subscription per handler across repeated
            // Initialize calls, because removing a handler that is not attached does nothing.
            UnsubscribeToNavigation();
            SubscribeToNavigation();

            _passivesScrollPanelsContainer.InitializeFromData(scrollableItemsData);

            // If the gamemode has no confirm module, the reference stays null and is looked up
            // again on the next rebuild.
            if (_modalConfirmMenu == null)
            {
                if (BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode.TryGetFirstModuleOfType<ModalConfirmMenuModule>(out var confirmMenuModule))
                {
                    _modalConfirmMenu = confirmMenuModule.PrefabInstance;
                }
            }

            // The description panel is filled from the first item so it matches the initial
            // selection. If every passive lacked a catalog description, there is no first item,
            // and the method stops here with an error.
            ItemButton firstPassiveItem = _passivesScrollPanelsContainer.GetFirstItemButton();
            if (firstPassiveItem == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.Passives>($"Can't get first item !");
                return;
            }

            RefreshDescription(firstPassiveItem);
        }

        /// <inheritdoc/>
        public override GameObject GetFirstSelectable()
        {
            if (_passivesScrollPanelsContainer != null)
            {
                Selectable firstItemButton = _passivesScrollPanelsContainer.GetFirstSelectable();
                if (firstItemButton != null)
                {
                    return firstItemButton.gameObject;
                }
            }

            // Falls back to the base selection when the container is missing or has no selectable
            // item.
            return base.GetFirstSelectable();
        }

        private ScrollableItemsData CreatePassiveScrollableItemsData(BuildingBlueprintRanked buildingBlueprintRanked)
        {
            // The building is stored before validation; the caller restores the previous one on
            // failure.
            _buildingBlueprintRanked = buildingBlueprintRanked;
            if (_buildingBlueprintRanked.PassivesExtension == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.Passives>($"This building don't have a passive extension !");
                return null;
            }

            if (!BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode.TryGetFirstModuleOfType(out _engineersGamemodeModule))
            {
                IDrasarioLogger.LogError<GCU3Tags.Passives>("There is no [EngineersGamemodeModule] in the gamemode !");
                return null;
            }

            IReadOnlyList<PassivesBlueprintExtension.PassiveData> passiveDatas = _buildingBlueprintRanked.PassivesExtension.PassiveDataList;

            PassiveCatalog catalog = BaseSceneSingleton<DatabaseManager>.Instance.GetCatalog<PassiveCatalog>();

            ScrollableItemsData data = new();
            const string passiveTitle = "";
            // All passives go on one page, whose title is the empty constant.
            var page = new ScrollableItemsDataPage(new GameModes.Modules.RaceSelectionData.LocalizedTitlePageData(passiveTitle));
            data.AddPage(page);

            foreach (var passiveData in passiveDatas)
            {
                var passiveDescription = catalog.GetDescription(passiveData.PassiveId);
                // Passives missing from the catalog are skipped with an error, so the list can
                // hold fewer items than PassiveDataList, down to none. The data is still returned
                // non-null in that case.
                if (passiveDescription == null)
                {
                    IDrasarioLogger.LogError<GCU3Tags.Passives>($"There is no description in the catalog for this id [{passiveData.PassiveId}]");
                    continue;
                }
                var element = new PassiveItemDataElement(_buildingBlueprintRanked, passiveData, _engineersGamemodeModule, passiveDescription, _unlockToolTipLocalizedString.Identifier);
                page.AddElement(element);
            }

            return data;
        }

        private void SubscribeToNavigation()
        {
            _passivesScrollPanelsContainer.ButtonPressed += OnPassiveItemButtonPressed;
            _passivesScrollPanelsContainer.ButtonPreviewed += OnPassiveItemButtonPreviewed;
        }

        private void UnsubscribeToNavigation()
        {
            _passivesScrollPanelsContainer.ButtonPressed -= OnPassiveItemButtonPressed;
            _passivesScrollPanelsContainer.ButtonPreviewed -= OnPassiveItemButtonPreviewed;
        }

        private void OnPassiveItemButtonPressed(ItemButton button)
        {
            if (button?.ItemButtonData is not PassiveItemDataElement passiveItemData)
            {
                IDrasarioLogger.LogError<GCU3Tags.Passives>($"This is not a PassiveItemDataElement !");
                return;
            }

            // Only Buyable items react to a press. Other lock states, and having no free engineer,
            // make the press do nothing.
            if (passiveItemData.LockStatus != PassiveItemDataElement.PassiveLockStatus.Buyable)
            {
                return;
            }

            if (!HasEnougthEngineer())
            {
                return;
            }

            // The pressed button is passed as the data argument. The confirmation handler casts it
            // back to ItemButton to play the animation.
            _modalConfirmMenu.Initialize(button.TopRightAnchorTransform, true, button, "", "", "");
            // The handler is subscribed on each press and removed as soon as the choice arrives,
            // so each confirmation is handled once.
            _modalConfirmMenu.ConfirmationChoosed += OnAssignEngineerConfirmationChoosed;
            _modalConfirmMenu.Show();
        }

        private bool HasEnougthEngineer()
        {
            if (_engineersGamemodeModule == null)
            {
                return false;
            }

            // At least one free engineer is required. Without a gamemode module the result is
            // false.
            return _engineersGamemodeModule.GetAllFreeEngineers().Count >= 1;
        }

        private async void OnAssignEngineerConfirmationChoosed(bool confirmed, object data)
        {
            // Detaching before checking the answer means a declined confirmation also releases the
            // handler.
            _modalConfirmMenu.ConfirmationChoosed -= OnAssignEngineerConfirmationChoosed;

            if (!confirmed)
            {
                return;
            }

            // The engineer goes to the building stored by Initialize. Item buttons are refreshed
            // only after the assignment task completes.
            await _engineersGamemodeModule.AssignEngineerOnGivenBuilding(_buildingBlueprintRanked.UniqueId);
            _passivesScrollPanelsContainer.RefreshAllItemButtonList();

            ((ItemButton)data).PlayPurchaseAnimation();
        }

        private void OnPassiveItemButtonPreviewed(ItemButton button)
        {
            RefreshDescription(button);
        }

        private void RefreshDescription(ItemButton button)
        {
            if (button?.ItemButtonData is not PassiveItemDataElement passiveItemData)
            {
                IDrasarioLogger.LogError<GCU3Tags.Passives>($"This is not a PassiveItemDataElement !");
                return;
            }

            _passiveTitleText.SetUniqueId(passiveItemData.PassiveDescription.Passive.GetLocalizedTitle().Identifier);

            // Without a localized description, the text falls back to a fixed placeholder and the
            // state text keeps its previous value.
            if (passiveItemData.PassiveDescription.Passive.GetLocalizedDescription() != null)
            {
                _passiveDescriptionText.SetUniqueId(passiveItemData.PassiveDescription.Passive.GetLocalizedDescription().Identifier);
                foreach (var keyValue in passiveItemData.PassiveDescription.Passive.GetReplacementStringKeys())
                {
                    _passiveDescriptionText.AddReplacementString(keyValue.Key, keyValue.Value);
                }

                _passiveStateText.text = passiveItemData.BottomText;
                return;
            }

            _passiveDescriptionText.TextMesh.text = "NO PASSIVE DESCRIPTION";
        }
    }
}
