/*
 * Builds a paged list of the buildings the player owns, can buy, or sees as locked, and drives
 * buying and placing them in the performance shop. Initialize reads the player and shop save
 * modules and the building catalog, finds the blueprints that have reached their instance limit,
 * then rebuilds the pages through SetupBuildingItemsData and AddBuildingsToPage. Pressing an item
 * does nothing when it is locked, opens a purchase confirmation when it is buyable, and starts a
 * placement sequence when it is owned. A confirmed purchase spends currency, adds the building to
 * the owned stock, saves, then starts placement. When the placement sequence finishes, the
 * building is either committed to the shop save or, on cancel, the menu is rebuilt; both paths
 * call Initialize again, and _currentBuildingItemData carries the previewed item across these
 * rebuilds.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Audio;
using Drasario.Core.Audio.FMOD;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.Core.Localization;
using Drasario.Core.UI;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Currency;
using Drasario.GCU3.Game.Building;
using Drasario.GCU3.Game.BuildingPreview;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.GameModes.Modules.RaceSelectionData;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using Drasario.GCU3.Save;
using Drasario.GCU3.UI;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.Game.PerformanceShop
{
    public sealed class BuildingSelectionMenu : IEdgeBarsMenu<BuildingSelectionMenuContext>, IFullScreenMenu
    {
        /// <summary>
        /// Panel whose press, preview and selection-regained events are attached in
        /// SetupBuildingItemsData and detached in OnDestroy.
        /// </summary>
        [SerializeField] private ScrollableItemsPanelsContainer _itemsPanel = null;
        [SerializeField] private BuildingPreviewHandler _previewHanler = null;
        [SerializeField] private GameObject _contentPanel = null;
        [SerializeField] private GameObject _noContentPanel = null;
        [SerializeField] private LocalizedString _purchaseConfirmationPopupTitle = null;

        EditionSequence _editionSequence = null;
        BuildingSpawner _buildingSpawner = null;
        GCU3OwnedBuildingSaveData _ownedBuildingsSaveData = null;
        BuildingPlacementSequence _buildingPlacementSequence = null;
        ModalConfirmMenu _modalConfirmMenu = null;
        /// <summary>
        /// Blueprints whose combined count of placed and owned instances is at or above
        /// BuildingInstancesLimit; rebuilt on every Initialize and used to hide their buy entries.
        /// </summary>
        List<BuildingBlueprint> _maxInstanceReachedBuildings = null;
        /// <summary>
        /// Last previewed item; on a rebuild, the new element with the same blueprint id is flagged
        /// IsFirstSelectedOverride and replaces it, so the selection follows the rebuilt list.
        /// </summary>
        BuildingItemDataElement _currentBuildingItemData = null;

        /// <summary>
        /// Deletes the spawner and detaches every handler attached to the panel, the placement
        /// sequence and the confirm menu, so no callback reaches a destroyed menu.
        /// </summary>
        protected override void OnDestroy()
        {
            if (_buildingSpawner != null)
            {
                _buildingSpawner.Delete();
                _buildingSpawner = null;
            }

            _ownedBuildingsSaveData = null;
            _editionSequence = null;
            _currentBuildingItemData = null;

            if (_itemsPanel != null)
            {
                _itemsPanel.ButtonPressed -= OnButtonPressed;
                _itemsPanel.ButtonPreviewed -= OnButtonPreviewed;
                _itemsPanel.ButtonSelectionRegained -= OnButtonPreviewed;
            }

            if (_buildingPlacementSequence != null)
            {
                _buildingPlacementSequence.PlacementOK -= OnBuildingPlaced;
                _buildingPlacementSequence.PlacementActionOccured -= OnActionOccured;
                _buildingPlacementSequence = null;
            }

            if (_modalConfirmMenu != null)
            {
                _modalConfirmMenu.ConfirmationChoosed -= OnBuyBuildingConfirmation;
                _modalConfirmMenu = null;
            }
            base.OnDestroy();
        }

        /// <summary>
        /// Called on setup and again after each placement or cancelled placement, so every step
        /// here must be repeatable; save data, confirm menu and spawner are only resolved while
        /// still null.
        /// </summary>
        public void Initialize()
        {
            if (_ownedBuildingsSaveData == null)
            {
                var gcu3Save = GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>();
                _ownedBuildingsSaveData = gcu3Save.PlayerSaveData.OwnedBuildings;
            }

            if (_maxInstanceReachedBuildings == null)
            {
                _maxInstanceReachedBuildings = new List<BuildingBlueprint>();
            }

            var buildingCatalog = Core.FileSystem.DatabaseManager.Instance.GetCatalog<BuildingCatalog>();
            // Cleared so limits from an earlier call don't linger after buildings are sold or
            // placed.
            _maxInstanceReachedBuildings.Clear();

            var perfShopSave = GCU3SaveStrategy.Instance.GetModule<GCU3EditablePerformanceShopSaveModule>().PerfShopSaveData;
            // Counts instances per blueprint across both the placed shop layout and the owned
            // stock; save entries whose id isn't in the catalog are skipped.
            var buildingsInPerfShopCount = new Dictionary<BuildingBlueprint, int>();
            foreach (var building in perfShopSave.Buildings)
            {
                if (!buildingCatalog.TryGetBlueprintOfId(building.BlueprintUID, out var buildingBlueprint))
                {
                    continue;
                }

                if (buildingsInPerfShopCount.ContainsKey(buildingBlueprint))
                {
                    buildingsInPerfShopCount[buildingBlueprint]++;
                }
                else
                {
                    buildingsInPerfShopCount.Add(buildingBlueprint, 1);
                }
            }

            foreach (var ownedBuilding in _ownedBuildingsSaveData.OwnedBuildings)
            {
                if (!buildingCatalog.TryGetBlueprintOfId(ownedBuilding.BlueprintUID, out var buildingBlueprint))
                {
                    continue;
                }

                if (buildingsInPerfShopCount.ContainsKey(buildingBlueprint))
                {
                    buildingsInPerfShopCount[buildingBlueprint]++;
                }
                else
                {
                    buildingsInPerfShopCount.Add(buildingBlueprint, 1);
                }
            }

            // Example: a blueprint with limit 2, one placed and one in stock, counts 2, and 2 <= 2
            // marks it as at its limit.
            foreach (var buildingCountPair in buildingsInPerfShopCount)
            {
                if (buildingCountPair.Key.BuildingInstancesLimit <= buildingCountPair.Value)
                {
                    _maxInstanceReachedBuildings.Add(buildingCountPair.Key);
                }
            }

            // Looked up again on each Initialize while it is still null, for example when the
            // current game mode has no such module.
            if (_modalConfirmMenu == null &&
                GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out ModalConfirmMenuModule modalConfimModule))
            {
                _modalConfirmMenu = modalConfimModule.PrefabInstance;
            }

            _contentPanel.SetActive(true);
            _noContentPanel.SetActive(false);

            if (_buildingSpawner == null)
            {
                _buildingSpawner = new BuildingSpawner();
            }

            SetupBuildingItemsData();
            _previewHanler.Initialize(0);

            // The edition sequence is fetched and prepared again on each call.
            _editionSequence = PerformanceShopGameMode.Current.GetSequence<EditionSequence>();
            _editionSequence.InitBeforeStart();
        }

        /// <summary>
        /// Page requests arrive from BuildingSelectionMenuContext and move the panel one page.
        /// </summary>
        public void RequestNextPage()
        {
            _itemsPanel.TrySelectNext();
        }

        public void RequestPreviousPage()
        {
            _itemsPanel.TrySelectPrevious();
        }

        /// <summary>
        /// Produces one page per entry of the catalog's InventoryDisplayOrder, using only the
        /// building groups whose VisibilityConditions pass. The page title is the entry's tab
        /// title, or the first visible group's category name when it has none. Entries with no
        /// visible group, and pages that end up with no elements, are left out.
        /// </summary>
        private void SetupBuildingItemsData()
        {
            var data = new ScrollableItemsData();

            var pricesData = Core.FileSystem.DatabaseManager.Instance.GetScriptableObject<ItemPricesData>();

            // Counts only the owned stock, not placed buildings; the count becomes the quantity
            // shown on owned items.
            var ownedBuildingsCountPerId = new Dictionary<UniqueId, int>();
            foreach (var b in _ownedBuildingsSaveData.OwnedBuildings)
            {
                UniqueId uniqueId = b.BlueprintUID;
                if (ownedBuildingsCountPerId.ContainsKey(uniqueId))
                {
                    ownedBuildingsCountPerId[uniqueId]++;
                }
                else
                {
                    ownedBuildingsCountPerId.Add(uniqueId, 1);
                }
            }

            var buildingCatalog = Core.FileSystem.DatabaseManager.Instance.GetCatalog<BuildingCatalog>();

            foreach (var buildingData in buildingCatalog.Data.Configuration.InventoryDisplayOrder)
            {
                var orderedVisibleElements = new List<BuildingGroupDescription>();
                foreach (var buildingGroupId in buildingData.BuildingGroupsList)
                {
                    var buildingGroupDesc = buildingCatalog.GetDescription(buildingGroupId);
                    if (buildingGroupDesc.VisibilityConditions.Evaluate())
                    {
                        orderedVisibleElements.Add(buildingGroupDesc);
                    }
                }

                if (orderedVisibleElements.Count > 0)
                {
                    string pageTitle = string.Empty;
                    if (buildingData.LocalizedTabTitle != null)
                    {
                        pageTitle = buildingData.LocalizedTabTitle.Identifier;
                    }
                    else
                    {
                        pageTitle = orderedVisibleElements[0].CategoryLocalizedName.Identifier;
                    }

                    IPageData pageDataDescription = new LocalizedTitlePageData(pageTitle);

                    var itemsPageData = new ScrollableItemsDataPage(pageDataDescription);

                    foreach (var buildingGroupDescription in orderedVisibleElements)
                    {
                        AddBuildingsToPage(itemsPageData, buildingGroupDescription, ownedBuildingsCountPerId, pricesData);
                    }
                    if (itemsPageData.ElementsList.Count > 0)
                    {
                        data.AddPage(itemsPageData);
                    }
                }
            }

            _itemsPanel.ButtonPressed += OnButtonPressed;
            _itemsPanel.ButtonPreviewed += OnButtonPreviewed;
            _itemsPanel.ButtonSelectionRegained += OnButtonPreviewed;
            _itemsPanel.InitializeFromData(data);
        }

        /// <summary>
        /// Turns each blueprint of a group into one item or none. An owned blueprint is always
        /// listed as Equip, with its stock count. An unowned blueprint is skipped if invisible, and
        /// listed as Locked when the group or the building fails its constructability check.
        /// Otherwise it is listed as Buyable, but only below its instance limit and when a price
        /// exists for its first rank.
        /// </summary>
        private void AddBuildingsToPage(ScrollableItemsDataPage pageData, BuildingGroupDescription buildingGroupDescription, IReadOnlyDictionary<UniqueId, int> ownedBuildingsCountPerId, ItemPricesData pricesData)
        {
            // True when the group's ConstructabilityConditions fail, which makes every unowned
            // visible blueprint in the group Locked.
            bool groupIsVisible = !buildingGroupDescription.ConstructabilityConditions.Evaluate();
            foreach (var buildingBlueprint in buildingGroupDescription.BuildingBlueprints)
            {
                int quantity = 0;
                IReadOnlyList<GCU3Currency> prices = new List<GCU3Currency>();
                string localizedName = buildingBlueprint.GetLocalizedName();
                if (ownedBuildingsCountPerId.ContainsKey(buildingBlueprint.UniqueId))
                {
                    quantity = ownedBuildingsCountPerId[buildingBlueprint.UniqueId];

                    // The item wraps the first owned building of this blueprint, so pressing it
                    // places that instance.
                    var firstOwnedBuilding = _ownedBuildingsSaveData.GetFirstBuildingOfId(buildingBlueprint.UniqueId);
                    // Matches by blueprint id against the last previewed item, so a rebuilt list
                    // re-selects the same entry.
                    var isFirstSelectedOverride = _currentBuildingItemData != null && _currentBuildingItemData.BuildingSaveData.BlueprintUID == firstOwnedBuilding.BlueprintUID;
                    var dataElement = new BuildingItemDataElement(firstOwnedBuilding, localizedName, quantity, prices, BuildingItemDataElement.BuildingLockStatus.Equip, string.Empty, isFirstSelectedOverride);
                    if (isFirstSelectedOverride)
                    {
                        _currentBuildingItemData = dataElement;
                    }

                    pageData.AddElement(dataElement);
                }
                else
                {
                    bool buildingIsVisible = buildingBlueprint.VisibilityConditions.Evaluate();
                    if (!buildingIsVisible)
                    {
                        continue;
                    }

                    if (groupIsVisible || !buildingBlueprint.ConstructabilityConditions.Evaluate())
                    {
                        // Unowned entries get fresh save data for the blueprint, since no instance
                        // exists yet.
                        var buildingSaveData = new GCU3BuildingSaveData(buildingBlueprint.UniqueId, 0);
                        var isFirstSelectedOverride = _currentBuildingItemData != null && _currentBuildingItemData.BuildingSaveData.BlueprintUID == buildingSaveData.BlueprintUID;
                        var dataElement = new BuildingItemDataElement(buildingSaveData,
                            localizedName, quantity, prices, BuildingItemDataElement.BuildingLockStatus.Locked, ToolTipsBlueprintExtension.GetUnlockConditionsToolTipIdentifier(buildingBlueprint), isFirstSelectedOverride);
                        if (isFirstSelectedOverride)
                        {
                            _currentBuildingItemData = dataElement;
                        }

                        pageData.AddElement(dataElement);
                    }
                    else if (!_maxInstanceReachedBuildings.Contains(buildingBlueprint))
                    {
                        var buildingSaveData = new GCU3BuildingSaveData(buildingBlueprint.UniqueId, 0);
                        // Price is looked up for the first rank; when none is found, the building
                        // is not listed at all.
                        var buildingRankId = buildingBlueprint.RanksArray[0].UniqueId;
                        if (pricesData.TryGetBuildingRankPrice(buildingRankId, out BuildingRankCurrency buildingPrice))
                        {
                            var isFirstSelectedOverride = _currentBuildingItemData != null && _currentBuildingItemData.BuildingSaveData.BlueprintUID == buildingSaveData.BlueprintUID;
                            prices = buildingPrice.RankPrice;
                            var dataElement = new BuildingItemDataElement(buildingSaveData, localizedName, quantity, prices, BuildingItemDataElement.BuildingLockStatus.Buyable, ToolTipsBlueprintExtension.GetBuyInfosToolTipIdentifier(buildingBlueprint), isFirstSelectedOverride);
                            if (isFirstSelectedOverride)
                            {
                                _currentBuildingItemData = dataElement;
                            }

                            if (!pageData.ElementsList.Contains(dataElement))
                            {
                                pageData.AddElement(dataElement);
                            }
                        }
                    }
                }
            }
        }

        protected override void _OnFocusEnter()
        {
            base._OnFocusEnter();
            UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.Popup);
        }

        /// <summary>
        /// async void: spawns the building, marks it as Preview, pushes the placement sequence and
        /// only then attaches its completion and action handlers. Failures here are not reported to
        /// the caller.
        /// </summary>
        private async void StartPlacingBuilding(GCU3BuildingSaveData buildingSaveData)
        {
            IBuilding building = await _buildingSpawner.SpawnBuilding(buildingSaveData);
            building.BuildingSaveData.Phase = BuildingPhase.Preview;

            _buildingPlacementSequence = PerformanceShopGameMode.Current.GetSequence<BuildingPlacementSequence>();
            _buildingPlacementSequence.InitBeforeStart(building);
            PerformanceShopGameMode.Current.Sequencer.PushSequence(_buildingPlacementSequence);

            _buildingPlacementSequence.PlacementOK += OnBuildingPlaced;
            _buildingPlacementSequence.PlacementActionOccured += OnActionOccured;
        }

        /// <summary>
        /// Only Cancel is handled; the handlers are detached and the menu rebuilt, and any other
        /// action leaves the placement running.
        /// </summary>
        private void OnActionOccured(PlacementAction action)
        {
            if (action != PlacementAction.Cancel)
            {
                return;
            }

            _buildingPlacementSequence.PlacementOK -= OnBuildingPlaced;
            _buildingPlacementSequence.PlacementActionOccured -= OnActionOccured;
            Initialize();
        }

        /// <summary>
        /// Dispatches on the item's state: Locked is ignored, Buyable opens the confirmation unless
        /// it is a negative button, and anything else (an owned Equip item) starts placement
        /// directly.
        /// </summary>
        private void OnButtonPressed(ItemButton button)
        {
            BuildingItemDataElement item = button.ItemButtonData as BuildingItemDataElement;

            if (item == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Building>(typeof(BuildingSelectionMenu).Name, "Button is not BuildingItemElement");
                return;
            }

            if (item.LockStatus == BuildingItemDataElement.BuildingLockStatus.Locked)
            {
                return;
            }
            else if (item.IsBuyable)
            {
                if (item.IsNegativeButton)
                {
                    return;
                }

                // The item is passed as customData and comes back as the data argument of
                // OnBuyBuildingConfirmation.
                _modalConfirmMenu.Initialize(button.TopRightAnchorTransform, isTransformTopLeftAnchor: true, customData: item, _purchaseConfirmationPopupTitle.Identifier);
                _modalConfirmMenu.ConfirmationChoosed += OnBuyBuildingConfirmation;
                // hack : since the loaded context is context base of the ModalConfirmMenu + 1 ( the actual context created for it in the gamemode of perf shop), we need to only push the context.
                (_modalConfirmMenu as IMenu).Show();
            }
            else
            {
                StartPlacingBuilding(item.BuildingSaveData);
            }
        }

        /// <summary>
        /// Detaching first means each popup shown delivers exactly one answer here; a refusal ends
        /// with nothing changed.
        /// </summary>
        private async void OnBuyBuildingConfirmation(bool confirmed, object data)
        {
            _modalConfirmMenu.ConfirmationChoosed -= OnBuyBuildingConfirmation;

            if (confirmed)
            {
                BuildingItemDataElement item = data as BuildingItemDataElement;
                // The grouped currencies produced by TryBuyItem are written into the wallet per
                // currency type.
                GCU3CurrencyHelper.TryBuyItem(item.Price, out var groupedCurrencies);

                var walletModule = GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>();
                var wallet = walletModule.PlayerSaveData.Wallet;
                foreach (var currency in groupedCurrencies)
                {
                    //first, set the money to player wallet
                    wallet.SetCurrencyToWallet(currency.CurrencyTypeId, currency.Credits);
                }

                // The bought building enters the owned stock and the wallet module is saved before
                // placement starts with the same save data.
                _ownedBuildingsSaveData.AddBuildingSaveData(item.BuildingSaveData, bought: true);
                await walletModule.TrySave();

                StartPlacingBuilding(item.BuildingSaveData);
            }
        }

        /// <summary>
        /// Commits a placed building: handlers are detached, the phase is set to Idle, the building
        /// is added to the game mode and the shop save, and it is removed from the owned stock. The
        /// three save modules are written only when that removal succeeds, and the menu is rebuilt
        /// either way.
        /// </summary>
        private async void OnBuildingPlaced(IBuilding placedBuilding, PlacementIntention placementIntention)
        {
            _buildingPlacementSequence = PerformanceShopGameMode.Current.GetSequence<BuildingPlacementSequence>();
            _buildingPlacementSequence.PlacementOK -= OnBuildingPlaced;
            _buildingPlacementSequence.PlacementActionOccured -= OnActionOccured;

            placedBuilding.BuildingSaveData.Phase = BuildingPhase.Idle;
            PerformanceShopGameMode.Current.AddBuilding(placedBuilding);
            PerformanceShopGameMode.Current.PerformanceShopSaveData.Buildings.Add(placedBuilding.BuildingSaveData);
            bool saveOk = false;
            if (!BuildingHelper.RemoveOwnedBuildingFromSave(placedBuilding))
            {
                IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Building>(this.GetType().Name, $"Something went wrong when trying to remove {((UnityEngine.Object)placedBuilding).name} from save");
            }
            else
            {
                // Sets saveOk to true; it only records that the removal succeeded.
                saveOk |= true;
            }

            if (saveOk)
            {
                await GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().TrySave();
                await GCU3SaveStrategy.Instance.GetModule<GCU3EditablePerformanceShopSaveModule>().TrySave();
                await GCU3SaveStrategy.Instance.GetModule<GCU3StaticPerformanceShopSaveModule>().TrySave();
            }

            Initialize();
        }

        /// <summary>
        /// Also runs when selection is regained; moves the override flag from the previous item to
        /// this one and requests its 3D preview.
        /// </summary>
        private void OnButtonPreviewed(ItemButton button)
        {
            BuildingItemDataElement item = button.ItemButtonData as BuildingItemDataElement;

            if (item == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Building>(this.GetType().Name, "Button is not BuildingItemElement");
                return;
            }

            if (_currentBuildingItemData != null)
            {
                _currentBuildingItemData.IsFirstSelectedOverride = false;
            }

            _currentBuildingItemData = item;
            _currentBuildingItemData.IsFirstSelectedOverride = true;
            _previewHanler.RequestPreview(item.BuildingSaveData);
        }

        /// <summary>
        /// Stops the building preview when the UI is disabled, for example on losing focus.
        /// </summary>
        public override void EnableUI(bool enable)
        {
            base.EnableUI(enable);

            if (!enable && _previewHanler != null)
            {
                _previewHanler.StopPreview();
            }
        }
    }
}
